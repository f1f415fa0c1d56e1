/*
 * Drives a sales device that prints receipts and X and Z reports, through the InposExt library. It
 * returns results either as plain messages or as strings of paired tags such as <TOPLAM>…<TOPLAM>
 * for the caller to parse. inposconnect must succeed first: it stores the serial number, listen
 * address and port that reconnect reuses whenever a library call reports a Comm error. A sale runs
 * as NormalSatisBaslat or FaturaliSatisBaslat, then one or more AddSaleItem calls, then OdemeEkle,
 * which adds the payment, waits for printing and closes an invoice sale from the public okcfatura
 * fields. The closing flag is shared by the connect loop, inposclose and reconnect, while the
 * receipt field and the public fisno and zno carry the current receipt and Z numbers between
 * status queries and payments.
 */
using System;
using Inpos;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Fenrotia  
{
    /// <summary>
    /// Holds one connection's settings and the state of the sale in progress. inposconnect and
    /// GiderPusulasiSonlandir call Application.DoEvents while they wait, so other UI handlers,
    /// including one that calls inposclose, can run in the middle of those calls.
    /// </summary>
    public class inposClass
    {
        /// <summary>
        /// Shared by NormalSatisBaslat, AddSaleItem, internalCheckSaleStatus and Satisdurumu;
        /// SaleState writes the current receipt and Z numbers into it, and those are then copied to
        /// fisno and zno. OdemeEkle and FisBilgisi declare their own local receipt instead of using
        /// this one.
        /// </summary>
        private InposSaleReceipt receipt;
        /// <summary>
        /// Set only by StateHandlerRegister; inposconnect hands it to SetEcrStateCallback after
        /// connecting, so StateHandlerRegister has to run first for StateHandler to be the delegate
        /// passed.
        /// </summary>
        InposExt.EcrStateChangeCallback StateCallback;
        /// <summary>
        /// Created with count 0; AddSaleItem sends it through AddMultipleSaleItems only when its
        /// count is non-zero, and both AddSaleItem and Satisiptal set the count back to 0.
        /// </summary>
        InposEcrMultipleSaleItems saleItems = new InposEcrMultipleSaleItems(0);
        /// <summary>
        /// Passed as the timeout to most InposExt calls; Initialize gets its own fixed value
        /// instead.
        /// </summary>
        private uint timeout = 5000; //miliseconds
        /// <summary>
        /// Set true to stop inposconnect's retry loop and to mark a finished connect; inposclose
        /// calls Close only when it finds this already true.
        /// </summary>
        private bool closing = false;

        /// <summary>
        /// Filled by inposconnect with either an error message or the &lt;CONNECTOK&gt; tag string.
        /// </summary>
        public string ErrorText = "";
        private string EcrSerialNo = "";
        private string ListenIP = "";
        private ushort ListenPort = 0;
        /// <summary>
        /// Default sent to Initialize until inposconnect overwrites it with the caller's value.
        /// </summary>
        private ushort uygulamaNo = 29245;

        /// <summary>
        /// Refreshed from the receipt field each time a SaleState query succeeds, and used by
        /// OdemeEkle to pick the receipt whose totals it reads.
        /// </summary>
        public uint fisno = 0;
        public uint zno = 0;

        /// <summary>
        /// Invoice inputs read by OdemeEkle when the device reports InvoiceRecord after payment;
        /// okcfaturaturu is cast to InvoiceType and okcfaturairsflag to uint for printDeliveryNote.
        /// </summary>
        public int okcfaturaturu = 0; //  enum
        public String okcfaturafatuurano = "";
        public String okcfaturacaritcno = "";
        public String okcfaturacarivergino = "";
        public String okcfaturatarihi = "";//YYYY-MM-DD  2019-07-11
        public String okcfaturaemail = "";
        public int okcfaturairsflag = 0; //  0 veya 1
       
        public void StateHandlerRegister()
        {
            StateCallback = new InposExt.EcrStateChangeCallback(StateHandler);
        }

        /// <summary>
        /// Receives the device state and sale state as ints; the body does nothing with them.
        /// </summary>
        void StateHandler(int ecrState, int saleState)
        {
        }

        /// <summary>
        /// When closing is false, the first call only sets the flag, which is how a UI handler ends
        /// inposconnect's wait loop during one of its DoEvents calls. After inposconnect returns,
        /// closing is already true, so a single call reaches Close.
        /// </summary>
        public void inposclose()
        {
            bool wasClosing = closing;
            closing = true;
            if (wasClosing)
                InposExt.Close();
        }

        /// <summary>
        /// Returns false only for a missing or non-12-character serial number or for an Initialize
        /// error other than Comm. Every other path returns true, including one where inposclose
        /// ended the wait, so ErrorText is what shows whether the follow-up queries succeeded (it
        /// then starts with &lt;CONNECTOK&gt;).
        /// </summary>
        public bool inposconnect(ushort uygulamaNo_, string EcrSerialNo_, string ListenIP_, ushort ListenPort_)
        {
            uygulamaNo = uygulamaNo_;
            EcrSerialNo = EcrSerialNo_;
            ListenIP = ListenIP_;
            ListenPort = ListenPort_;


            if (String.IsNullOrEmpty(EcrSerialNo))
            {
                ErrorText = "Cihaz sicil no girilmemiş.";
                return false;
            }
            // Length is the only format check here; the serial is upper-cased when sent to
            // Initialize, so letter case does not matter.
            if (EcrSerialNo.Length != 12)
            {
                ErrorText = "Cihaz sicil no geçerli değil.";
                return false;
            }

            InposExtError Res = InposExtError.Excep;

            // The waiting message is set and pending UI messages are processed before the blocking
            // loop starts.
            ErrorText = "Cihaz bağlantısı bekleniyor...";
            Application.DoEvents();
            closing = false;

            // A Comm error means no device has answered yet, so Initialize is retried with no
            // delay, one DoEvents per round, until it succeeds or inposclose sets closing.
            while (!closing)
            {
                Res = InposExt.Initialize(uygulamaNo, EcrSerialNo.ToUpper(), ListenIP.Replace(" ", ""), ListenPort, 700);
                if (Res != InposExtError.Success)
                {
                    if (Res != InposExtError.Comm)
                    {
                        closing = true;
                        // ErrorText still starts with the waiting message, so the error code and
                        // detail are appended after it.
                        ErrorText = ErrorText + "Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
                        return false;
                    }
                }
                else
                    break;

                Application.DoEvents();
            }

            // Skipped when inposclose ended the wait; then no queries run and ErrorText keeps the
            // waiting message.
            if (!closing)
            {
                ulong saleLimit = 0;
                int lastZTime = 0;
                int ecrTime = 0;

                // The three queries run in order, each only if the previous one succeeded, so Res
                // ends with the first failure or with Success.
                Res = InposExt.SaleLimit(timeout, ref saleLimit);
                if (Res == InposExtError.Success)
                {
                    Res = InposExt.LastZDateTime(timeout, ref lastZTime);
                    if (Res == InposExtError.Success)
                    {
                        Res = InposExt.EcrDateTime(timeout, ref ecrTime);
                    }
                }

                if (Res != InposExtError.Success)
                {
                    InposExtErrorDetail detail = InposExt.ErrorDetail();
                    ErrorText = "Bağlı. Detay: " + detail.ToString();
                }
                else
                {
                    string DeviceName = "";
                    InposExt.ActiveDevice(out DeviceName);
                    // The limit arrives in hundredths and is printed with two decimals, so 1234567
                    // becomes 12345.67. The last Z time and the device clock are Unix times shown
                    // as day.month.year hours:minutes:seconds. Each value sits between two copies
                    // of its tag.
                    ErrorText = "<CONNECTOK>" + "<LIMIT>" + String.Format("{0:0.00}", (double)saleLimit / 100) + "<LIMIT><SONZ>" + InposExt.FromUnixTime(lastZTime).ToString("dd.MM.yyyy HH:mm:ss") + "<SONZ><OKCSAAT>" + InposExt.FromUnixTime(ecrTime).ToString("dd.MM.yyyy HH:mm:ss") + "<OKCSAAT><CIHAZ>" + DeviceName + "<CIHAZ>";
                }


                InposExt.SetEcrStateCallback(StateCallback);
            }
            // Leaves closing true so that a single later inposclose call reaches Close.
            closing = true;
            return true;
        }

        /// <summary>
        /// Returns an empty string when the library reports no detail, so callers can append the
        /// result unconditionally.
        /// </summary>
        public String ErrorDetailString()
        {
            InposExtErrorDetail detail = InposExt.ErrorDetail();
            if (detail == InposExtErrorDetail.None)
                return "";
            return "Hata Detayı: " + (int)detail + " (" + detail + ")";
        }

        /// <summary>
        /// Returns an empty string on success, whereas the sale-start and cashier methods return
        /// "ok"; each caller must test for the marker of the method it called.
        /// </summary>
        public String ZReport()
        {
            InposExtError Res = InposExt.ZReport();
            if (Res != InposExtError.Success)
                return "Z raporu komutu gönderme başarısız. Hata: " + (int)Res + " (" + Res + ")\n" + ErrorDetailString();
            return "";
        }

        public String XReport()
        {
            InposExtError Res = InposExt.XReport();
            if (Res != InposExtError.Success)
                return "X raporu komutu gönderme başarısız. Hata: " + (int)Res + " (" + Res + ")\n" + ErrorDetailString();
            return "";
        }

        /// <summary>
        /// Clears the shared receipt's numbers before starting a normal sale; the next successful
        /// SaleState query fills them again.
        /// </summary>
        public String NormalSatisBaslat()
        {
            receipt.receiptNo = 0;
            receipt.zNo = 0;
            InposExtError Res = InposExt.StartSale(timeout);
            if (Res != InposExtError.Success)
                return "Satış başlatılamadı. Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
            return "ok";
        }

        public String FaturaliSatisBaslat()
        {
            InposExtError Res = InposExt.StartSaleWithInvoice(timeout);
            if (Res != InposExtError.Success)
                return "Faturalı satış başlatılamadı. Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
            return "ok";
        }
        
        /// <summary>
        /// Lists the names of Acquirer members whose numeric value is above 10000. OdemeEkle's
        /// yemekkarti argument expects one of these names, since it turns the name back into an
        /// Acquirer with Enum.Parse.
        /// </summary>
        public List<String> yemekarti()
        {
            List<String> list = new List<string>();
            foreach (var value in Enum.GetValues(typeof(Acquirer)))
            {
                if(Convert.ToInt32( value) > 10000)
                {
                    list.Add(value.ToString());
                }
            }  
            return list; 
        }

        /// <summary>
        /// Adds one item, or the pending saleItems batch when its count is non-zero, to the current
        /// sale. Before adding, it checks sale and device state, reconnecting on Comm errors, logs
        /// in and runs a Z report when the state calls for it, and starts a new sale if the last
        /// one is processed, so it works without a prior NormalSatisBaslat. It returns the
        /// &lt;ITEMOK&gt; tag string with the new totals or an error text.
        /// </summary>
        public String AddSaleItem(String urun, String departman, Double miktar, Double fiyat, String birim)
        {
            uint urunsayisi = 0;

            InposExtError eObj = InposExtError.Success;
            InposEcrState ecrState = InposEcrState.Null;
            bool isConnected = false;
            int errorCount = 0;
            InposEcrSaleState saleState = InposEcrSaleState.SaleStarted;
            InposSaleType saleType = InposSaleType.Normal;
            // The result is ignored; if the query fails, saleType stays Normal and the sale limit
            // check below applies.
            InposExt.SaleType(timeout, ref saleType);
            String StrResp = "";
            bool IstekYapildi= false;
         
                                         
            // Both checks share errorCount, so Comm failures counted in the first leave fewer
            // reconnect attempts for the second.
            eObj = internalCheckSaleStatus(eObj, ref saleState, ref errorCount);
            eObj = internalCheckEcrStatus(eObj, ref ecrState, ref errorCount);

           if (eObj == InposExtError.Comm) 
            {
                reconnect(isConnected, ref eObj, ref errorCount);
            }

            // Reset so later reconnects get a fresh budget of ten Comm failures.
            errorCount = 0;

            // kasa kapakk açık durumda satış yapılamıyor login oluyoruz
            if (ecrState == InposEcrState.LimitReached)
            {
                // After logging in again, the state is re-read after each step: a Z report runs if
                // the state is ZNeeded, and a sale starts if the state is SaleProcessed.
                eObj = InposExt.Login(timeout);
                System.Threading.Thread.Sleep(100);
                if (eObj == InposExtError.Comm)
                    reconnect(isConnected, ref eObj, ref errorCount);
                else
                {
                    eObj = internalCheckEcrStatus(eObj, ref ecrState, ref errorCount);
                    if (ecrState == InposEcrState.ZNeeded)
                    {
                        eObj = InposExt.ZReport();
                        
                    }
                    eObj = internalCheckEcrStatus(eObj, ref ecrState, ref errorCount);
                    if (ecrState == InposEcrState.SaleProcessed)
                    {
                        eObj = InposExt.StartSale(timeout);
                        if (eObj == InposExtError.Comm)
                            reconnect(isConnected, ref eObj, ref errorCount);
                    }
                    eObj = internalCheckEcrStatus(eObj, ref ecrState, ref errorCount);
                }
                errorCount = 0;
            }


            // This check runs on every call, so a fresh sale is opened whenever the previous one
            // has been completed.
            eObj = internalCheckEcrStatus(eObj, ref ecrState, ref errorCount);
            if (ecrState == InposEcrState.SaleProcessed)
            {
                eObj = InposExt.StartSale(timeout);
                if (eObj == InposExtError.Comm)
                    reconnect(isConnected, ref eObj, ref errorCount);
            }

            InposEcrSaleTotals saleTotals = new InposEcrSaleTotals();

            eObj = internalCheckSaleStatus(eObj, ref saleState, ref errorCount);
            int okcurunsayisi = 0;

            /************************************** Satis Itemi Gönderme ********************************************/
            if (saleItems.count == 0)
            {
                ulong SaleLimit = 0;
                InposEcrSaleItem saleItem = new InposEcrSaleItem();
                saleItem.name = urun;
                // Price goes in hundredths and quantity in thousandths. For example, fiyat 12.5
                // formats as 12.50 and becomes 1250, and miktar 1.5 formats as 1.500 and becomes
                // 1500. Both comma and dot are stripped, so the result does not depend on the
                // culture's decimal separator. A negative value leaves a leading minus sign, which
                // the unsigned conversion rejects with an exception.
                saleItem.unitPrice = Convert.ToUInt64(fiyat.ToString("#0.00").Replace(",", "").Replace(".", ""));
                saleItem.multiplier = Convert.ToUInt32(miktar.ToString("#0.000").Replace(",", "").Replace(".", ""));
                saleItem.discountRate = 0;
                saleItem.discountAmount = 0;
                // departman must parse as an integer; the cast to byte keeps only the low eight
                // bits, so 257 becomes section 1.
                saleItem.section = (byte)Convert.ToInt32(departman);
                // Unit names are matched after lower-casing; a name not listed here leaves unit at
                // its default value.
                if (birim.ToLower().Equals("adet"))
                    saleItem.unit = Unit.Piece;
                if (birim.ToLower().Equals("gram"))
                    saleItem.unit = Unit.Gram;

                if (birim.ToLower().Equals("kilogram"))
                    saleItem.unit = Unit.Kilogram;

                if (birim.ToLower().Equals("ton"))
                    saleItem.unit = Unit.Ton;

                if (birim.ToLower().Equals("mililitre"))
                    saleItem.unit = Unit.Millilitre;

                if (birim.ToLower().Equals("litre"))
                    saleItem.unit = Unit.Litre;

                if (birim.ToLower().Equals("metre"))
                    saleItem.unit = Unit.Metre;

                if (birim.ToLower().Equals("kilometre"))
                    saleItem.unit = Unit.Kilometre;

                if (birim.ToLower().Equals("porsiyon"))
                    saleItem.unit = Unit.Portion;

                // Taksimformu sales are sent directly, with no sale limit check.
                if (saleType== InposSaleType.Taksimformu)
                {
                    eObj = InposExt.AddSaleItem(timeout, ref saleItem, ref saleTotals);
                    IstekYapildi = true;
                }
                else
                {
                    InposExt.SaleLimit(timeout, ref SaleLimit);
                    InposExt.SaleState(timeout, out saleState, ref saleTotals, ref receipt);
                    // The item amount in hundredths is unitPrice times multiplier divided by 1000,
                    // for example 1250 × 1500 / 1000 = 1875. That amount plus the running total is
                    // compared with SaleLimit, and a sum exactly equal to the limit is still
                    // accepted.
                    if (!((saleItem.unitPrice * saleItem.multiplier / 1000 + saleTotals.totalAmount) > SaleLimit))
                    {                    
                            eObj = InposExt.AddSaleItem(timeout, ref saleItem, ref saleTotals);
                            IstekYapildi = true;
                            urunsayisi++;
                    }
                    else
                    {
                        // The limit message is added only when eObj is not Responce. IstekYapildi
                        // stays false either way, so the generic failure text below is appended as
                        // well, carrying whatever eObj last held.
                        if(eObj != InposExtError.Responce )
                        {
                            IstekYapildi = false;
                            StrResp += System.Environment.NewLine;
                            StrResp += "Satış limitini aştınız ürünler eklenemedi. Lütfen Bu ürünler için fatura düzenleyin. ";
                            StrResp += System.Environment.NewLine;

                        }                      
                    }
                    
                }              
                if(eObj ==InposExtError.Success)
                    okcurunsayisi = 1;
            }
            else
            {
                // Sends the whole pending batch in one call; the item count is taken from
                // saleItems only when that call succeeds.
                eObj = InposExt.AddMultipleSaleItems(timeout, ref saleItems, ref saleTotals);
                if(eObj == InposExtError.Success)
                {
                    okcurunsayisi = saleItems.count;
                    IstekYapildi = true;
                    urunsayisi+= saleItems.count;
                }
                                      
            }

            // The batch is cleared after every call, whether or not it was sent.
            saleItems.count = 0;
            if (eObj == InposExtError.Success && IstekYapildi)
            {
                // Totals are written as the raw integers from saleTotals, each between two copies
                // of its tag.
                StrResp = "<ITEMOK>" + "<TOPLAM>" + saleTotals.totalAmount + "<TOPLAM>" + "<KDV>" + saleTotals.totalVat + "<KDV>" + "<TAHSILAT>" + saleTotals.amountToPay + "<TAHSILAT>" + "<KALEM>" + saleTotals.itemCount + "<KALEM>";
            }
            else
            {
                StrResp += "Satış kalemleri eklenemedi. Hata: " + (int)eObj + " (" + eObj + ")\n" + this.ErrorDetailString();
            }
            return StrResp; 
        }

        /// <summary>
        /// Uses the same conversion as AddSaleItem's price, so 7.5 gives "750" and 1234.567 rounds
        /// to "123457"; a negative amount makes Convert.ToUInt64 throw an OverflowException.
        /// </summary>
        public string TutarDoubletoUint64Tostring(double tutar)
        {
            return Convert.ToUInt64(tutar.ToString("#0.00").Replace(",", "").Replace(".", "")).ToString();
        }

        /// <summary>
        /// Each Comm failure adds one to the caller's shared errorCount and sets closing, so
        /// retries stop once ten failures have been counted; any other error stops them at once.
        /// isConnected is passed by value, so
        /// only the return value tells the caller whether Initialize succeeded. The closing flag it
        /// leaves behind also decides whether the next inposclose calls Close.
        /// </summary>
        bool reconnect(bool isConnected, ref InposExtError error, ref int errorCount)
        {
            closing = false;
            // Because closing starts false, the first attempt always runs, even when errorCount is
            // already 10 or more; after a Comm failure only errorCount keeps the loop going.
            // Entering with errorCount 7 allows three Comm failures (8, 9, then 10 stops it), with
            // no delay between attempts.
            while (!closing || errorCount < 10)
            {
                error = InposExt.Initialize(uygulamaNo, EcrSerialNo.ToUpper(), ListenIP.Replace(" ", ""), ListenPort, 700);
                if (error != InposExtError.Success)
                {
                    isConnected = false;
                    if (error == InposExtError.Comm)
                    {
                        errorCount++;
                        closing = true;
                    }
                    else
                        break;
                }
                else
                {
                    isConnected = true;
                    break;
                }
            }
            return isConnected;
        }

        /// <summary>
        /// The errorEcr argument is always overwritten. On a Comm error with fewer than ten counted
        /// failures, it reconnects and returns without re-reading ecrState.
        /// </summary>
        InposExtError internalCheckEcrStatus(InposExtError errorEcr, ref InposEcrState ecrState, ref int errorCount)
        {
            bool isConnected = false;
            errorEcr = InposExt.EcrState(timeout, out ecrState);
            if (errorEcr == InposExtError.Success)
            {
                isConnected = true;
                return errorEcr;
            }
            // Returns the reconnect result, so a caller sees Success after a good reconnect even
            // though the state query itself failed.
            if (errorEcr == InposExtError.Comm && errorCount < 10)
            {
                isConnected = reconnect(isConnected, ref errorEcr, ref errorCount);
                return errorEcr;
            }
            // Reached on non-Comm errors, or on Comm errors once errorCount is 10 or more. Only
            // when EcrState left the state Null does it reconnect and query once more.
            if (ecrState == InposEcrState.Null)
            {
                isConnected = reconnect(isConnected, ref errorEcr, ref errorCount);
                if (isConnected)
                {
                    errorEcr = InposExt.EcrState(timeout, out ecrState);
                    return errorEcr;
                }
            }
            return errorEcr;
        }
        
        /// <summary>
        /// On success, copies the shared receipt's receipt and Z numbers into fisno and zno. On a
        /// Comm error with fewer than ten counted failures, it reconnects and returns the reconnect
        /// result, leaving saleState as SaleState wrote it. The totals are read into a local and
        /// dropped.
        /// </summary>
        InposExtError internalCheckSaleStatus(InposExtError errorSale, ref InposEcrSaleState saleState, ref int errorCount)
        {
            bool isConnected = false;
            InposEcrSaleTotals saleTotals = new InposEcrSaleTotals();

            errorSale = InposExt.SaleState(timeout, out saleState, ref saleTotals, ref receipt);
            if (errorSale == InposExtError.Success)
            {
                isConnected = true;
                fisno = receipt.receiptNo;
                zno = receipt.zNo;
                return errorSale;
            }
            if (errorSale == InposExtError.Comm && errorCount < 10)
            {
                isConnected = reconnect(isConnected, ref errorSale, ref errorCount);
                return errorSale;
            }
            return errorSale;
        }

        /// <summary>
        /// Zeroing the batch count means AddSaleItem will not send old batch items into the next
        /// sale. The method returns "Satisiptalok" on success.
        /// </summary>
        public String Satisiptal()
        {
            saleItems.count = 0;
            InposExtError Res = InposExt.CancelSale(timeout);
            if (Res == InposExtError.Success)
                return "Satisiptalok";
            return "Satış iptal edilemedi. Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
        }

        /// <summary>
        /// Returns true and refreshes fisno and zno when SaleState succeeds; on false they keep
        /// their previous values.
        /// </summary>
        public bool Satisdurumu()
        {
            InposEcrSaleState saleState;
            InposEcrSaleTotals saleTotals = new InposEcrSaleTotals();

            InposExtError Res = InposExt.SaleState(timeout, out saleState, ref saleTotals, ref receipt);
            if (Res == InposExtError.Success)
            {
                fisno = receipt.receiptNo;
                zno = receipt.zNo;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The success text is "ok:-" followed by the device state as number and name, then the
        /// sale state name, joined by '-'.
        /// </summary>
        public string Yazarkadurumu()
        {
            InposEcrState ecrState;
            InposEcrSaleState saleState;
            InposExtError Res = InposExt.EcrSaleState(timeout, out ecrState, out saleState);
            if (Res == InposExtError.Success)
                return "ok:-" + (int)ecrState + "-" + ecrState + "-" + saleState;
            return "Hata:-" + (int)Res + "-" + Res + "-" + this.ErrorDetailString();
        }

        /// <summary>
        /// The login result is overwritten by the state check, so the return value reflects that
        /// query, or the Z report run when the state is ZNeeded.
        /// </summary>
        public string KasiyerGiris() // açık olan kasiyere her zaman bağlanır
        {
            InposEcrState ecrState = InposEcrState.Null;
            InposExtError eObj = InposExtError.Success;
            int errorCount = 0;

            eObj = InposExt.Login(timeout);
            eObj = internalCheckEcrStatus(eObj, ref ecrState, ref errorCount);
            if (ecrState == InposEcrState.ZNeeded)
                eObj = InposExt.ZReport();
          
            if (eObj == InposExtError.Success)
                return "ok";
            return "Hata:-" + (int)eObj + "-" + eObj + "-" + this.ErrorDetailString();
        }

        public string KasiyerName(string bilgi)
        {
            InposExtError Res = InposExt.SetCashierName(timeout, bilgi);
            if (Res == InposExtError.Success)
                return "ok";
            return "Hata:-" + (int)Res + "-" + Res + "-" + this.ErrorDetailString();
        }

        /// <summary>
        /// The buffer holds ten ids; acquiersSize goes in as that capacity and comes back as the
        /// count. Ids are tagged from 0, as &lt;BANKA0&gt;id&lt;BANKA0&gt;. A successful call with
        /// no ids returns "Hata:-", and NotFound with size -1 is reported as the buffer being too
        /// small.
        /// </summary>
        public string BankaBilgileriSonSatis()
        {
            string bankaids = "";
            int[] acquiersOfSale = new int[10];
            int acquiersSize = acquiersOfSale.Length;
            InposExtError eObj = InposExt.AcquirersOfSale(timeout, acquiersOfSale, ref acquiersSize);
            if (eObj == InposExtError.Success)
            {
                if (acquiersSize == 0)
                {
                    return "Hata:-";
                }
                for (int i = 0; i < acquiersSize; i++)
                    bankaids += "<BANKA" + i + ">" + acquiersOfSale[i] + "<BANKA" + i + ">";
                return bankaids;
            }
            if (eObj == InposExtError.NotFound && acquiersSize == -1)
            {
                return "Hata:-Banka ID dizisinin kapasitesi yetersiz.";
            }
            return "Hata:-" + (int)eObj + "-" + eObj + "-" + ErrorDetailString();
        }

        /// <summary>
        /// Adds one payment of tutar, sent in hundredths, of type odemetip to the open sale, then
        /// waits for the device to finish; it returns the same text it writes through LogKayit.
        /// That text has SATISOK when the sale completed, ODEMEOK when the payment went through but
        /// the sale stays open, or FATSATISOK after an invoice sale was closed, each followed by
        /// DumpReceipt's totals; otherwise it holds "Hata:" messages. A call that fails with Comm
        /// gets one reconnect and one retry.
        /// </summary>
        public string OdemeEkle(int odemetip, Double tutar, string yemekkarti)
        {
            String logstring = "";
            int errorCount = 0;
            bool IstekYapildi;
            bool IsSaleSuccess;
            bool IsPrinterOn = true;
            InposExtError Res = InposExtError.Success;
            InposEcrSaleState saleState = InposEcrSaleState.NoSaleInProgress;
            InposEcrState ecrState = InposEcrState.Null;
            InposEcrSaleTotalsExt saleTotalsBeforePayment = new InposEcrSaleTotalsExt();

            // Comm failures in these opening checks are logged, and errorCount is reset after each
            // logged failure.
            Res = internalCheckEcrStatus(Res, ref ecrState, ref errorCount);
            if (Res == InposExtError.Comm)
            {
                logstring = logstring + "Hata: Yazarkasa durumu sorgulanırken hata oluştu: " + Res.ToString() + "Tekrar deneme sayısı: " + errorCount.ToString() + "Bağlantıları kontrol ediniz";
                errorCount = 0;
            }
            Res = internalCheckSaleStatus(Res, ref saleState, ref errorCount);
            if (Res == InposExtError.Comm)
            {
                logstring = logstring + "Hata: Satış durumu sorgulanırken hata oluştu: " + Res.ToString() + "Tekrar deneme sayısı: " + errorCount.ToString() + "Bağlantıları kontrol ediniz";
                errorCount = 0;
            }
            // Uses fisno and zno as just refreshed by internalCheckSaleStatus; this local receipt
            // hides the field of the same name.
            InposSaleReceipt receipt = new InposSaleReceipt(this.fisno, this.zno, 0, 0); //Fiş no ve Z bilgileri ekran bilgilerinden alınmalı
            // The totals read before payment are kept for comparison with those read after it.
            Res = InposExt.ReceiptData(timeout, ref receipt, ref saleTotalsBeforePayment);
            if (Res == InposExtError.Comm)
            {
                IsPrinterOn = reconnect(IsPrinterOn, ref Res, ref errorCount);
                if (!IsPrinterOn)
                {
                    logstring = logstring + "Hata: Fiş bilgisi sorgulanırken hata oluştu: " + Res.ToString() + "  Tekrar deneme sayısı: " + errorCount.ToString() + "  Bağlantıları kontrol ediniz";
                    errorCount = 0;
                }
                else
                    Res = InposExt.ReceiptData(timeout, ref receipt, ref saleTotalsBeforePayment);
            }
            if (!yemekkarti.Equals(""))
            {
                // yemekkarti must be an Acquirer member name, as returned by yemekarti, and
                // Enum.Parse throws for any other non-empty value; an empty string takes the plain
                // payment path.
                Acquirer mealCardAcquirer = (Acquirer)Enum.Parse(typeof(Acquirer), yemekkarti);
                Res = InposExt.AddPayment((PaymentType)odemetip, Convert.ToUInt64(tutar.ToString("#0.00").Replace(",", "").Replace(".", "")), mealCardAcquirer, default(Acquirer));
                if (Res == InposExtError.Comm)
                {
                    IsPrinterOn = reconnect(IsPrinterOn, ref Res, ref errorCount);
                    if (!IsPrinterOn)
                    {
                        logstring = logstring + "Hata: Ödeme eklenirken hata oluştu: " + Res.ToString() + "Tekrar deneme sayısı: " + errorCount.ToString() + "Bağlantıları kontrol ediniz";
                        errorCount = 0;
                    }
                    else
                        Res = InposExt.AddPayment((PaymentType)odemetip, Convert.ToUInt64(tutar.ToString("#0.00").Replace(",", "").Replace(".", "")), mealCardAcquirer, default(Acquirer));
                }
            }
            else
            {
                Res = InposExt.AddPayment((PaymentType)odemetip, Convert.ToUInt64(tutar.ToString("#0.00").Replace(",", "").Replace(".", "")));
                if (Res == InposExtError.Comm)
                {
                    IsPrinterOn = reconnect(IsPrinterOn, ref Res, ref errorCount);
                    if (!IsPrinterOn)
                    {
                        logstring = logstring + "Hata: Ödeme eklenirken hata oluştu: " + Res.ToString() + "Tekrar deneme sayısı: " + errorCount.ToString() + "Bağlantıları kontrol ediniz";
                        errorCount = 0;
                    }
                    else
                        Res = InposExt.AddPayment((PaymentType)odemetip, Convert.ToUInt64(tutar.ToString("#0.00").Replace(",", "").Replace(".", "")));
                }
            }

            Res = internalCheckEcrStatus(Res, ref ecrState, ref errorCount); //Satışın tamamlanıp tamamlanmadığını kontrol eder
            if (Res == InposExtError.Comm)
            {
                logstring = logstring + "Hata: Ödeme sonrası yazarkasa durumu sorgulanırken hata oluştu: " + Res.ToString() + "Tekrar deneme sayısı: " + errorCount.ToString() + "Bağlantıları kontrol ediniz";
                errorCount = 0;
            }

            // Polls every 500 ms while the printer reports an error, appending the printer message
            // on each pass, so the log repeats it until the state changes.
            while (ecrState == InposEcrState.PrinterError)
            {
                Res = internalCheckEcrStatus(Res, ref ecrState, ref errorCount);
                logstring += "Hata: Yazıcı hatası. Yazıcıda kağıt olmayabilir.";
                System.Threading.Thread.Sleep(500);
            }

            // Res here comes from the last state query, not from AddPayment; whether the payment
            // took effect is judged below by comparing totals.
            if (Res == InposExtError.Success)
            {
                errorCount = 0;
                InposEcrSaleTotalsExt saleTotals = new InposEcrSaleTotalsExt();
                Res = internalCheckSaleStatus(Res, ref saleState, ref errorCount);
                errorCount = 0;
                // Waits in one-second steps while the device is still taking the payment,
                // reconnecting on Comm errors.
                while (saleState == InposEcrSaleState.AmountPaymentForItemsInProgress)
                {
                    System.Threading.Thread.Sleep(1000);
                    Res = internalCheckSaleStatus(Res, ref saleState, ref errorCount);
                    if (Res == InposExtError.Comm)
                    {
                        reconnect(IsPrinterOn, ref Res, ref errorCount);
                        errorCount = 0;
                    }
                }
                // Reads the receipt totals again after payment, for the comparison below.
                Res = InposExt.ReceiptData(timeout, ref receipt, ref saleTotals); //Fiş verisinin düzgün yazılıp yazılmadığını kontrol edebilmek
                if (Res == InposExtError.Comm)
                {
                    IsPrinterOn = false;
                    IsPrinterOn = reconnect(IsPrinterOn, ref Res, ref errorCount);
                    if (IsPrinterOn)
                    {
                        Res = InposExt.ReceiptData(timeout, ref receipt, ref saleTotals);
                        errorCount = 0;
                        // After a reconnect, NotFound is retried up to ten more times and then
                        // treated as Success, so the totals comparison still runs.
                        while (Res == InposExtError.NotFound && errorCount < 10)
                        {
                            Res = InposExt.ReceiptData(timeout, ref receipt, ref saleTotals);
                            errorCount++;
                        }
                        if (Res == InposExtError.NotFound)
                        {
                            Res = InposExtError.Success;
                        }
                    }
                    else
                    {
                        logstring = logstring + "Hata: Fiş verisi sorgulanırken bağlantı hatası oluştu. Lütfen bağlantıları kontrol edin. Hata Sayısı: " + errorCount.ToString();
                        errorCount = 0;
                    }

                }
                if (Res == InposExtError.Success)
                {
                    // Totals equal to those read before payment mean the device recorded no
                    // payment.
                    if (saleTotalsBeforePayment == saleTotals)
                    {
                        logstring += "Hata: Ödeme alınamadı. ";
                        logstring += DumpReceipt(saleTotals);
                        IsSaleSuccess = false;
                    }
                    else
                    {
                        Res = internalCheckEcrStatus(Res, ref ecrState, ref errorCount); //Satışın tamamlanıp tamamlanmadığını kontrol eder
                        // Invoice data come from the public okcfatura fields. A non-empty
                        // okcfaturacaritcno takes precedence over okcfaturacarivergino, and when
                        // both are empty, noType and customerNo keep their defaults.
                        if (ecrState == InposEcrState.InvoiceRecord) //fatura ise
                        {
                            InposInvoiceData invoiceData = new InposInvoiceData();
                            invoiceData.invoiceType = (InvoiceType)okcfaturaturu;
                            invoiceData.slipCount = 1; //Fatura kartonları üzerinde tek fiş basılacağını bildirir. 
                            invoiceData.printDeliveryNote = (uint)okcfaturairsflag; //Sipariş urun irsaliye flag
                            if (!okcfaturacaritcno.Equals(""))
                            {
                                invoiceData.noType = CustomerNoType.Ticari;
                                invoiceData.customerNo = okcfaturacaritcno;
                            }
                            else if (!okcfaturacarivergino.Equals(""))
                            {
                                invoiceData.noType = CustomerNoType.VergiKimlik;
                                invoiceData.customerNo = okcfaturacarivergino;
                            }
                            invoiceData.invoiceNo = okcfaturafatuurano;
                            Res = InposExt.EndSaleWithInvoice(ref invoiceData);
                            if (Res == InposExtError.Success)
                            {
                                // Keeps querying, logging every failed query, until the device
                                // reports SaleProcessed; nothing else ends this loop.
                                while (ecrState != InposEcrState.SaleProcessed)
                                {
                                    Res = internalCheckEcrStatus(Res, ref ecrState, ref errorCount); //Satışın tamamlanıp tamamlanmadığını kontrol eder
                                    if (Res != InposExtError.Success)
                                        logstring += "Hata: Faturalı satış sonlanırken hata oluştu: " + Res.ToString();
                                }
                                logstring += "FATSATISOK";
                                logstring += DumpReceipt(saleTotals);
                                IstekYapildi = true;
                            }
                            else
                                logstring += "Hata: Faturalı satış sonlandırma komutu gönderilemedi. Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
                        }
                        else
                        {
                            // Completion counts if the device state or the sale state shows it;
                            // otherwise ODEMEOK reports a payment accepted with the sale still
                            // open.
                            Res = internalCheckEcrStatus(Res, ref ecrState, ref errorCount);
                            Res = internalCheckSaleStatus(Res, ref saleState, ref errorCount);
                            if (ecrState == InposEcrState.SaleProcessed || saleState == InposEcrSaleState.SaleCompleted || saleState == InposEcrSaleState.NoSaleInProgress)
                            {
                                logstring += "SATISOK";
                                logstring += DumpReceipt(saleTotals);
                                IstekYapildi = true;
                            }
                            else
                            {
                                logstring += "ODEMEOK";
                                logstring += DumpReceipt(saleTotals);
                                IsSaleSuccess = true;
                            }
                        }
                    }
                }
            }
            else
            {
                logstring += "Hata: Ödeme bilgisi gönderme başarısız. Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
            }
            LogKayit(logstring);
            return logstring;
        }

        /// <summary>
        /// Both arguments must parse as unsigned integers or Convert.ToUInt32 throws; the method
        /// returns DumpReceipt's tags or an error message.
        /// </summary>
        public String FisBilgisi(String fisNo, string ZNo)
        {
            string fisbilgisiokctan = "";
            InposSaleReceipt receipt = new InposSaleReceipt(Convert.ToUInt32(fisNo), Convert.ToUInt32(ZNo), 0, 0);
            InposEcrSaleTotalsExt saleTotals = new InposEcrSaleTotalsExt();
            InposExtError Res = InposExt.ReceiptData(timeout, ref receipt, ref saleTotals);
            if (Res == InposExtError.Success)
            {
                fisbilgisiokctan = DumpReceipt(saleTotals);
            }
            if (Res != InposExtError.Success)
            {
                fisbilgisiokctan = "Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
             }
            return fisbilgisiokctan;
        }

        /// <summary>
        /// Bank entries are numbered from 1 and meal-card entries from 0; meal-card entries past
        /// index 7 get a fixed out-of-range marker instead of their values. Of the other payment
        /// types, only Havale, AcikHesap, Veresiye and Kredili produce tags, and the string ends
        /// with a newline.
        /// </summary>
        string DumpReceipt(InposEcrSaleTotalsExt totals)
        {
            string Response = "<KALEM>" + totals.itemCount + "<KALEM>" + "<TOPLAM>" + totals.totalAmount + "<TOPLAM>" + "<KDV>" + totals.totalVat + "<KDV>" + "<NAKIT>" + totals.cashPaymentAmount + "<NAKIT>" + "<BANKACOUNT>" + totals.creditCardPayment.totalCount + "<BANKACOUNT>"
              + "<BANKATOPLAM>" + totals.creditCardPayment.totalAmount + "<BANKATOPLAM>";

            if (totals.creditCardPayment.totalCount != 0)
            {
                Response += " -> ";
                for (uint i = 0; i < totals.creditCardPayment.totalCount; i++)
                    Response += "<BANKA" + (i + 1) + ">" + "<NO>" + totals.creditCardPayment.acquires[i].id + "<NO>" + "<TUTAR>" + totals.creditCardPayment.acquires[i].amount + "<TUTAR>" + "<BANKA" + (i + 1) + ">";
            }
            Response += "<YEMEKCOUNT>" + totals.mealCardPayment.totalCount + "<YEMEKCOUNT>";
            Response += "<YEMEKTOPLAM>" + totals.mealCardPayment.totalAmount + "<YEMEKTOPLAM>";

            if (totals.mealCardPayment.totalCount != 0)
            {
                Response += " -> ";
                for (uint i = 0; i < totals.mealCardPayment.totalCount; i++)
                    if (i < 8)
                        Response += "<YEMEK" + i + ">" + "<NO>" + totals.mealCardPayment.acquires[i].id + "<NO>" + "<TUTAR>" + totals.mealCardPayment.acquires[i].amount + "<TUTAR>" + "<YEMEK" + i + ">";
                    else
                        Response += " [Acquier out of range]";
            }

            for (uint i = 0; i < InposEcrPaymentOther.Count(totals.others); i++)
            {
                if (totals.others[i].type == PaymentType.Havale)
                {
                    Response += "<HAVALEEFT>" + totals.others[i].totalAmount + "<HAVALEEFT>";
                }
                if (totals.others[i].type == PaymentType.AcikHesap)
                {
                    Response += "<ACIKHESAP>" + totals.others[i].totalAmount + "<ACIKHESAP>";
                }
                if (totals.others[i].type == PaymentType.Veresiye)
                {
                    Response += "<VERESIYE>" + totals.others[i].totalAmount + "<VERESIYE>";
                }
                if (totals.others[i].type == PaymentType.Kredili)
                {
                    Response += "<KREDILI>" + totals.others[i].totalAmount + "<KREDILI>";
                }
            }
            Response += Environment.NewLine;

            return Response;
        }

        /// <summary>
        /// Shorter form for the plain totals type: a single bank total with no per-bank entries and
        /// no trailing newline.
        /// </summary>
        string DumpReceipt(InposEcrSaleTotals totals)
        {
            return "<KALEM>" + totals.itemCount + "<KALEM>" + "<TOPLAM>" + totals.totalAmount + "<TOPLAM>" + "<KDV>" + totals.totalVat + "<KDV>" + "<NAKIT>" + totals.cashPaymentAmount + "<NAKIT>"
              + "<BANKATOPLAM>" + totals.creditCardPaymentAmount + "<BANKATOPLAM>";
        }        

        /// <summary>
        /// Maps each listed payment type to a display label.
        /// </summary>
        private static readonly Dictionary<PaymentType, String> PaymentTypeNames =
         new Dictionary<PaymentType, String>{
             {PaymentType.Nakit, "Nakit" },
             {PaymentType.BankaKart, "Banka/Kredi Kartı" },
             {PaymentType.YemekKart, "Yemek Kartı" },
             {PaymentType.Kredili, "Kredili" },
             {PaymentType.Veresiye, "Veresiye" },
             {PaymentType.AcikHesap, "Açık Hesap" },
             {PaymentType.Havale, "Havale/EFT" }
         };

        /// <summary>
        /// Ends the sale with a returned-items slip paid as odemetip, then waits for SaleProcessed,
        /// calling DoEvents on each pass. err_count only rises when reconnect meets Comm errors, so
        /// the wait ends at SaleProcessed or after ten counted failures. The method returns
        /// &lt;GIDERPUSULASIOK&gt; on completion and otherwise the last message it set.
        /// </summary>
        public String GiderPusulasiSonlandir(int odemetip)
        {
            string IadeErrData = "";
            InposEcrState ecrState = InposEcrState.Null;
            InposExtError Res = InposExtError.Success;

            int err_count = 0;

            // The result is ignored; this call only refreshes ecrState before the slip command.
            internalCheckEcrStatus(Res, ref ecrState,ref err_count);
            
            Res = InposExt.EndSaleWithReturnedItemsSlip((PaymentType)odemetip);
            if (Res == InposExtError.Success)
            {
                IadeErrData = "Gider pusulası sonlandırma komutu gönderildi.";
                System.Threading.Thread.Sleep(200);
                internalCheckEcrStatus(Res, ref ecrState, ref err_count);
                err_count = 0;
                while (ecrState != InposEcrState.SaleProcessed)
                {
                    Application.DoEvents();
                    internalCheckEcrStatus(Res, ref ecrState, ref err_count);
                    if (err_count >= 10)
                    {
                        IadeErrData = "Satış tamamlanma bilgisi alınırken bir sorun oluştu. Oluşan hata: " + Res.ToString() + "\nHata öncesi tespit edilen son yazarkasa durumu: " + ecrState.ToString() +
                            "\nSatış tamamlanma sorgusu sonlandırılıyor. Fişin bitip bitmediğinden emin olmak için fiş bilgisi\nmetodunu kullanın.";
                        break;
                    }
                }
                if (ecrState == InposEcrState.SaleProcessed)
                {
                    IadeErrData = "<GIDERPUSULASIOK>";
                }
            }
            else
                IadeErrData = "Gider pusulası sonlandırma komutu gönderilemedi. Hata: " + (int)Res + " (" + Res + ")\n" + this.ErrorDetailString();
            return IadeErrData;
        }

        /// <summary>
        /// Appends to one file per day, named after the current culture's short date (with any '/'
        /// made a '.') and placed next to the assembly.
        /// </summary>
        void LogKayit(String log)
        {
            // The directory is that of the running assembly, and the file name is joined to it
            // with a backslash.
            string pat = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            File.AppendAllText(pat + "\\" + DateTime.Now.ToShortDateString().Replace("/", ".") + "_InposLog.txt", DateTime.Now.ToShortDateString()+" "+DateTime.Now.ToShortTimeString() + ": " + log + Environment.NewLine);
        }

        /// <summary>
        /// Validates a ten-digit number by recomputing its last digit from the first nine. Those
        /// digits are taken left to right with weight i running from 9 down to 1; anything not ten
        /// numeric characters returns false before the computation.
        /// </summary>
        public bool VergiKontrol(String kno)
        {
            if (kno.Length != 10)
                return false;
            if (!kno.All(n => Char.IsNumber(n)))
                return false;
            int lastDigit = Convert.ToInt32(kno[9].ToString());
            int calculatedLastDigit = 0;
            for (int i = 9; i >= 1; i--)
            {
                int Ai = Convert.ToInt32(kno[9 - i].ToString());
                if (Ai < 0)
                    return false;
                int tmp1 = (Ai + i) % 10;
                // Example: a first digit 5 with i = 9 gives tmp1 = 14 mod 10 = 4 and tmp2 = 4 ×
                // 512 = 2048 mod 9 = 5. A digit 0 with i = 9 gives tmp1 = 9 and 9 × 512 mod 9 = 0,
                // which the next line turns into 9.
                int tmp2 = (int)(tmp1 * Math.Pow(2, i)) % 9;
                if (tmp1 != 0 && tmp2 == 0)
                    tmp2 = 9;
                calculatedLastDigit += tmp2;
            }
            // The expected digit is the distance from the sum up to the next multiple of ten: a
            // sum of 23 gives 7 and a sum of 30 gives 0. For 1234567890, every digit plus its
            // weight is 10, so each tmp1 is 0, the sum is 0 and the last digit must be 0.
            if (calculatedLastDigit % 10 == 0)
                calculatedLastDigit = 0;
            else
                calculatedLastDigit = 10 - (calculatedLastDigit % 10);
            if (calculatedLastDigit == lastDigit)
                return true;
            else
                return false;
        }
    }
}
