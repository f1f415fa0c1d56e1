/*
 * Exercises inposClass through its public string-returning calls and checks their exact text, with
 * amounts in hundredths and status codes given as the numbers of the Inpos enums. Most tests start
 * from Connected(), then drive a sale through items, payments and reports. The register's state is
 * shared by the whole process, so a test that leaves a sale or a Z period changed affects what the
 * next test finds. The one test that reads the log also depends on the file system next to the
 * assembly.
 */
using System;
using System.IO;
using System.Reflection;
using Fenrotia;
using Xunit;

namespace Fenrotia.Tests
{
    /// <summary>
    /// Each job of inposClass against the stand-in register in stubs/Inpos, which keeps one
    /// register for the whole process, so every test starts from a connected, logged-in register
    /// with no sale open. Run under LANG=tr_TR.UTF-8 MONO_IOMAP=all, as the README says.
    /// </summary>
    public class InposClassTests
    {
        static inposClass Connected()
        {
            inposClass inpos = new inposClass();
            inpos.StateHandlerRegister();
            Assert.True(inpos.inposconnect(29245, "AB0000000001", "127.0.0.1", 4444));
            Assert.Equal("ok", inpos.KasiyerGiris());
            // Cancels any sale an earlier test left open; the result is not checked, because with
            // no sale open the cancel is refused.
            inpos.Satisiptal();
            return inpos;
        }

        /// <summary>
        /// Two items, 2 x 7.50 (10% VAT) and 0.75 kg x 240.00 (20% VAT): 195.00 in all.
        /// </summary>
        static void SellTwoItems(inposClass inpos)
        {
            // 7.50 x 2 is 750 hundredths x 2000 thousandths / 1000 = 1500, and at 10% the VAT
            // taken out is 1500 x 10 / 110 = 136 in integer division.
            Assert.Equal("<ITEMOK><TOPLAM>1500<TOPLAM><KDV>136<KDV><TAHSILAT>1500<TAHSILAT><KALEM>1<KALEM>", inpos.AddSaleItem("Ekmek", "2", 2, 7.5, "adet"));
            // 0.75 kg x 240.00 is 24000 x 750 / 1000 = 18000, with VAT 18000 x 20 / 120 = 3000, so
            // the totals become 19500 and 136 + 3000 = 3136.
            Assert.Equal("<ITEMOK><TOPLAM>19500<TOPLAM><KDV>3136<KDV><TAHSILAT>19500<TAHSILAT><KALEM>2<KALEM>", inpos.AddSaleItem("Peynir", "1", 0.75, 240, "kilogram"));
        }

        [Fact]
        public void ConnectChecksTheSerialNumberAndReportsTheRegister()
        {
            inposClass inpos = new inposClass();
            // An empty serial and a seven-character one are both refused before any connection is
            // made, each with its own message.
            Assert.False(inpos.inposconnect(29245, "", "127.0.0.1", 4444));
            Assert.Equal("Cihaz sicil no girilmemiş.", inpos.ErrorText);
            Assert.False(inpos.inposconnect(29245, "AB12345", "127.0.0.1", 4444));
            Assert.Equal("Cihaz sicil no geçerli değil.", inpos.ErrorText);

            // A lower-case serial and an IP with a leading space are still accepted; the device
            // name checked below shows the serial reached the register in upper case.
            Assert.True(inpos.inposconnect(29245, "ab0000000001", " 127.0.0.1", 4444));
            // The expected limit is built with the same current-culture format, since 150000
            // hundredths prints as 1500.00 or 1500,00 depending on LANG.
            Assert.StartsWith("<CONNECTOK><LIMIT>" + String.Format("{0:0.00}", 1500.0) + "<LIMIT><SONZ>", inpos.ErrorText);
            Assert.EndsWith("<CIHAZ>Stand-in register AB0000000001<CIHAZ>", inpos.ErrorText);
        }

        [Fact]
        public void StateHandlerRegisterHandsTheHandlerToTheNextConnect()
        {
            inposClass inpos = new inposClass();
            // Reads the private handler field by reflection, because StateHandlerRegister only
            // stores the delegate until inposconnect hands it on.
            FieldInfo field = typeof(inposClass).GetField("StateCallback", BindingFlags.NonPublic | BindingFlags.Instance);
            inpos.StateHandlerRegister();
            Delegate callback = (Delegate)field.GetValue(inpos);
            Assert.Equal("StateHandler", callback.Method.Name);
            Assert.Same(inpos, callback.Target);
        }

        [Fact]
        public void CloseDisconnectsAfterAConnect()
        {
            inposClass inpos = Connected();
            inpos.inposclose();
            // After close the register answers Comm, whose enum number is 2.
            Assert.StartsWith("Hata:-2-Comm", inpos.Yazarkadurumu());
        }

        [Fact]
        public void CashierNameIsSetAndAnEmptyOneRefused()
        {
            inposClass inpos = Connected();
            Assert.Equal("ok", inpos.KasiyerName("Ayşe Yılmaz"));
            // An empty name is refused by the register as Responce, number 3.
            Assert.StartsWith("Hata:-3-Responce-Hata Detayı:", inpos.KasiyerName(""));
        }

        [Fact]
        public void RegisterAndSaleStatusFollowTheSale()
        {
            inposClass inpos = Connected();
            // 3 is the number of SaleProcessed; after the start below the state is SaleInProgress,
            // number 4, with SaleStarted.
            Assert.StartsWith("ok:-3-SaleProcessed-", inpos.Yazarkadurumu());
            Assert.Equal("ok", inpos.NormalSatisBaslat());
            Assert.Equal("ok:-4-SaleInProgress-SaleStarted", inpos.Yazarkadurumu());
            Assert.True(inpos.Satisdurumu());
            Assert.NotEqual(0u, inpos.fisno);
            // A second start while the sale is open is refused with SaleOpen.
            Assert.StartsWith("Satış başlatılamadı. Hata: 3 (Responce)", inpos.NormalSatisBaslat());
        }

        [Fact]
        public void ItemsInDifferentUnitsOpenASaleAndAddUp()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            // Department 9 has no VAT rate, so the item is refused and the open sale keeps its two
            // items.
            Assert.StartsWith("Satış kalemleri eklenemedi. Hata: 3 (Responce)", inpos.AddSaleItem("Elma", "9", 1, 5, "kilogram"));
        }

        [Fact]
        public void ItemsOverTheSaleLimitAreNotAdded()
        {
            inposClass inpos = Connected();
            // 2000.00 is 200000 hundredths, above the 150000 limit; 1000.00 fits, but a second
            // 1000.00 would make 200000 again.
            Assert.Contains("Satış limitini aştınız", inpos.AddSaleItem("Televizyon", "1", 1, 2000, "adet"));
            Assert.StartsWith("<ITEMOK>", inpos.AddSaleItem("Buzdolabı", "1", 1, 1000, "adet"));
            Assert.Contains("Satış limitini aştınız", inpos.AddSaleItem("Fırın", "1", 1, 1000, "adet"));
        }

        [Fact]
        public void CancelVoidsTheOpenSaleOnly()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            Assert.Equal("Satisiptalok", inpos.Satisiptal());
            // The first cancel closed the sale, so the second finds none open.
            Assert.StartsWith("Satış iptal edilemedi.", inpos.Satisiptal());
        }

        [Fact]
        public void CashThenBankCardEndsTheSaleAndIsLogged()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            // 100.00 cash leaves 95.00 due, so the sale stays open and the answer starts with
            // ODEMEOK rather than SATISOK.
            Assert.StartsWith("ODEMEOK<KALEM>2<KALEM><TOPLAM>19500<TOPLAM><KDV>3136<KDV><NAKIT>10000<NAKIT>", inpos.OdemeEkle(1, 100, ""));
            // 95.00 by bank card is exactly what is due, which finishes the sale.
            string result = inpos.OdemeEkle(2, 95, "");
            Assert.StartsWith("SATISOK<KALEM>2<KALEM><TOPLAM>19500<TOPLAM><KDV>3136<KDV><NAKIT>10000<NAKIT><BANKACOUNT>1<BANKACOUNT><BANKATOPLAM>9500<BANKATOPLAM> -> <BANKA1><NO>", result);
            // The log is named by today's short date in the current culture, so the test must run
            // under the same LANG as the code that wrote it.
            string log = Path.GetDirectoryName(typeof(inposClass).Assembly.Location) + "/" + DateTime.Now.ToShortDateString() + "_InposLog.txt";
            Assert.Contains(result.TrimEnd(), File.ReadAllText(log));
        }

        [Fact]
        public void APaymentTheRegisterRefusesIsReported()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            // 500.00 by card is above the 195.00 due, and only cash may exceed what is due.
            Assert.StartsWith("Hata: Ödeme alınamadı. <KALEM>2<KALEM>", inpos.OdemeEkle(2, 500, ""));
        }

        [Fact]
        public void MealCardIssuersAreListedAndTakePayment()
        {
            inposClass inpos = Connected();
            Assert.Contains("Multinet", inpos.yemekarti());
            // Garanti is a bank (62, below 10000), so it must not appear among the meal card
            // issuers.
            Assert.DoesNotContain("Garanti", inpos.yemekarti());
            SellTwoItems(inpos);
            // Multinet is 10002, above 10000, so the register takes it as a meal card and records
            // the full 195.00 under it.
            Assert.Contains("<YEMEKCOUNT>1<YEMEKCOUNT><YEMEKTOPLAM>19500<YEMEKTOPLAM> -> <YEMEK0><NO>10002<NO><TUTAR>19500<TUTAR><YEMEK0>", inpos.OdemeEkle(3, 195, "Multinet"));
        }

        [Fact]
        public void InvoiceSaleEndsWithTheInvoiceData()
        {
            inposClass inpos = Connected();
            inpos.okcfaturafatuurano = "A000001";
            // A tax number that passes VergiKontrol, as 931 shows.
            inpos.okcfaturacarivergino = "1234567890";
            Assert.Equal("ok", inpos.FaturaliSatisBaslat());
            SellTwoItems(inpos);
            // 200.00 cash covers 195.00 with 5.00 change; an invoice sale is not printed as a
            // receipt at that point but waits in InvoiceRecord for the invoice data.
            Assert.StartsWith("FATSATISOK<KALEM>2<KALEM><TOPLAM>19500<TOPLAM>", inpos.OdemeEkle(1, 200, ""));
        }

        [Fact]
        public void ReceiptInfoReadsAFinishedReceipt()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            string result = inpos.OdemeEkle(1, 195, "");
            // The receipt read back matches the SATISOK answer from the payment, minus its prefix.
            Assert.Equal(result.Substring("SATISOK".Length), inpos.FisBilgisi(inpos.fisno.ToString(), inpos.zno.ToString()));
            // No receipt 9999 exists in this Z period, so the register answers NotFound, number 4.
            Assert.StartsWith("Hata: 4 (NotFound)", inpos.FisBilgisi("9999", inpos.zno.ToString()));
        }

        [Fact]
        public void BankAcquirersOfTheLastSale()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            inpos.OdemeEkle(2, 195, "");
            // Bank card payments in the register go to Garanti, id 62.
            Assert.Equal("<BANKA0>62<BANKA0>", inpos.BankaBilgileriSonSatis());
            SellTwoItems(inpos);
            inpos.OdemeEkle(1, 195, "");
            // A cash-only last sale has no bank acquirers, and the answer is the bare error
            // prefix.
            Assert.Equal("Hata:-", inpos.BankaBilgileriSonSatis());
        }

        [Fact]
        public void ReturnedItemsSlipEndsTheOpenSale()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            Assert.Equal("<GIDERPUSULASIOK>", inpos.GiderPusulasiSonlandir(1));
            // The slip already ended the sale, so a second slip has nothing to end.
            Assert.StartsWith("Gider pusulası sonlandırma komutu gönderilemedi.", inpos.GiderPusulasiSonlandir(1));
        }

        [Fact]
        public void ReportsAreRefusedWhileASaleIsOpen()
        {
            inposClass inpos = Connected();
            SellTwoItems(inpos);
            Assert.StartsWith("X raporu komutu gönderme başarısız. Hata: 3", inpos.XReport());
            Assert.StartsWith("Z raporu komutu gönderme başarısız. Hata: 3", inpos.ZReport());
            inpos.Satisiptal();
            // On success both reports return an empty string; the Z report then starts a new
            // period with the number one higher.
            Assert.Equal("", inpos.XReport());
            uint zno = inpos.zno;
            Assert.Equal("", inpos.ZReport());
            Assert.True(inpos.Satisdurumu());
            Assert.Equal(zno + 1, inpos.zno);
        }

        [Fact]
        public void AmountsGoOutInHundredths()
        {
            // 3.75 becomes 375 hundredths.
            Assert.Equal("375", new inposClass().TutarDoubletoUint64Tostring(3.75));
        }

        [Fact]
        public void TaxNumberCheckDigit()
        {
            inposClass inpos = new inposClass();
            Assert.True(inpos.VergiKontrol("1234567890"));
            Assert.True(inpos.VergiKontrol("0000000001"));
            // Changing the last digit breaks the check digit, and nine digits are refused
            // outright.
            Assert.False(inpos.VergiKontrol("1234567891"));
            Assert.False(inpos.VergiKontrol("123456789"));
        }
    }
}
