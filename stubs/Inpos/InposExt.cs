// Stand-in for the register vendor's library (namespace Inpos) and the fiscal register behind it,
// written from the calls in src/inposClass.cs alone. It is not the vendor's code. One register is
// kept in memory for the life of the process; it answers at once, so the timeouts are not used,
// and it prints a line on standard output (its paper roll) for each receipt, slip, invoice and report.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Inpos
{
    public static class InposExt
    {
        public delegate void EcrStateChangeCallback(int ecrState, int saleState);

        /// <summary>
        /// The register's per-receipt limit in hundredths: 1500.00.
        /// </summary>
        public static ulong SaleLimitAmount = 150000;

        /// <summary>
        /// The bank that takes the stand-in's bank card payments.
        /// </summary>
        const Acquirer OwnBank = Acquirer.Garanti;

        /// <summary>
        /// VAT rate in percent by department.
        /// </summary>
        static readonly Dictionary<byte, ulong> VatRates = new Dictionary<byte, ulong> { { 1, 20 }, { 2, 10 }, { 3, 1 }, { 4, 0 } };

        class Payment
        {
            public PaymentType type;
            public Acquirer acquirer;
            public ulong amount;
        }

        class Receipt
        {
            public uint receiptNo;
            public uint zNo;
            public InposSaleType type;
            public uint itemCount;
            public ulong total;
            public ulong vat;
            public ulong change;
            public readonly List<Payment> payments = new List<Payment>();
            public InposInvoiceData invoice;
            public string printedAs;    // null while the sale is open

            public ulong Paid { get { return Sum(payments, p => p.amount); } }
        }

        static bool connected;
        static string serialNo = "";
        static bool cashierLoggedIn;
        static string cashierName = "";
        static int lastZTime;
        static uint zNo = 1;
        static uint lastReceiptNo;
        static readonly List<Receipt> receipts = new List<Receipt>();
        static Receipt current;         // the open or last receipt of this Z period
        static InposExtErrorDetail detail;
        static EcrStateChangeCallback stateCallback;
        static int notifiedEcrState = -1, notifiedSaleState = -1;

        static Receipt OpenSale { get { return current != null && current.printedAs == null ? current : null; } }

        static int Now()
        {
            return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static InposEcrState State()
        {
            if (!cashierLoggedIn)
                return InposEcrState.LimitReached;
            Receipt sale = OpenSale;
            if (sale != null)
                return sale.type == InposSaleType.Invoice && sale.itemCount > 0 && sale.Paid >= sale.total ? InposEcrState.InvoiceRecord : InposEcrState.SaleInProgress;
            if (lastZTime == 0 || Now() - lastZTime >= 24 * 60 * 60)
                return InposEcrState.ZNeeded;
            return InposEcrState.SaleProcessed;
        }

        static InposEcrSaleState SaleStateNow()
        {
            if (current == null || current.printedAs == "IPTAL")
                return InposEcrSaleState.NoSaleInProgress;
            return current.printedAs == null ? InposEcrSaleState.SaleStarted : InposEcrSaleState.SaleCompleted;
        }

        /// <summary>
        /// Clears the error detail and tells the registered callback of a change of state.
        /// </summary>
        static InposExtError Ok()
        {
            detail = InposExtErrorDetail.None;
            int ecrState = (int)State(), saleState = (int)SaleStateNow();
            if ((ecrState != notifiedEcrState || saleState != notifiedSaleState) && stateCallback != null)
                stateCallback(ecrState, saleState);
            notifiedEcrState = ecrState;
            notifiedSaleState = saleState;
            return InposExtError.Success;
        }

        static InposExtError Refuse(InposExtErrorDetail why)
        {
            detail = why;
            return InposExtError.Responce;
        }

        static string Money(ulong hundredths)
        {
            return String.Format("{0:0.00}", hundredths / 100m);
        }

        public static InposExtError Initialize(ushort applicationNo, string ecrSerialNo, string listenIP, ushort listenPort, uint timeout)
        {
            serialNo = ecrSerialNo;
            connected = true;
            return Ok();
        }

        public static void Close()
        {
            connected = false;
        }

        public static InposExtError ActiveDevice(out string deviceName)
        {
            deviceName = connected ? "Stand-in register " + serialNo : "";
            return connected ? Ok() : InposExtError.Comm;
        }

        public static void SetEcrStateCallback(EcrStateChangeCallback callback)
        {
            stateCallback = callback;
        }

        public static InposExtErrorDetail ErrorDetail()
        {
            return detail;
        }

        public static DateTime FromUnixTime(int unixTime)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;
        }

        public static InposExtError SaleLimit(uint timeout, ref ulong limit)
        {
            if (!connected) return InposExtError.Comm;
            limit = SaleLimitAmount;
            return Ok();
        }

        /// <summary>
        /// 0 until the first Z report.
        /// </summary>
        public static InposExtError LastZDateTime(uint timeout, ref int unixTime)
        {
            if (!connected) return InposExtError.Comm;
            unixTime = lastZTime;
            return Ok();
        }

        public static InposExtError EcrDateTime(uint timeout, ref int unixTime)
        {
            if (!connected) return InposExtError.Comm;
            unixTime = Now();
            return Ok();
        }

        public static InposExtError Login(uint timeout)
        {
            if (!connected) return InposExtError.Comm;
            cashierLoggedIn = true;
            return Ok();
        }

        public static InposExtError SetCashierName(uint timeout, string name)
        {
            if (!connected) return InposExtError.Comm;
            if (String.IsNullOrEmpty(name))
                return Refuse(InposExtErrorDetail.EmptyCashierName);
            cashierName = name;
            return Ok();
        }

        public static InposExtError EcrState(uint timeout, out InposEcrState ecrState)
        {
            ecrState = connected ? State() : InposEcrState.Null;
            return connected ? Ok() : InposExtError.Comm;
        }

        public static InposExtError EcrSaleState(uint timeout, out InposEcrState ecrState, out InposEcrSaleState saleState)
        {
            saleState = SaleStateNow();
            return EcrState(timeout, out ecrState);
        }

        /// <summary>
        /// Fills the totals, receipt number and Z number of the open or last receipt.
        /// </summary>
        public static InposExtError SaleState(uint timeout, out InposEcrSaleState saleState, ref InposEcrSaleTotals totals, ref InposSaleReceipt receipt)
        {
            saleState = SaleStateNow();
            if (!connected) return InposExtError.Comm;
            totals = Totals(current);
            receipt.receiptNo = current == null ? 0 : current.receiptNo;
            receipt.zNo = zNo;
            return Ok();
        }

        public static InposExtError SaleType(uint timeout, ref InposSaleType saleType)
        {
            if (!connected) return InposExtError.Comm;
            if (OpenSale == null)
                return Refuse(InposExtErrorDetail.NoSaleOpen);
            saleType = OpenSale.type;
            return Ok();
        }

        public static InposExtError StartSale(uint timeout)
        {
            return Start(InposSaleType.Normal);
        }

        public static InposExtError StartSaleWithInvoice(uint timeout)
        {
            return Start(InposSaleType.Invoice);
        }

        static InposExtError Start(InposSaleType type)
        {
            if (!connected) return InposExtError.Comm;
            if (OpenSale != null)
                return Refuse(InposExtErrorDetail.SaleOpen);
            if (!cashierLoggedIn)
                return Refuse(InposExtErrorDetail.CashierNotLoggedIn);
            if (State() == InposEcrState.ZNeeded)
                return Refuse(InposExtErrorDetail.ZReportNeeded);
            current = new Receipt { receiptNo = ++lastReceiptNo, zNo = zNo, type = type };
            receipts.Add(current);
            return Ok();
        }

        /// <summary>
        /// The line amount is unitPrice (hundredths) x multiplier (thousandths) / 1000, and its VAT
        /// is taken out of it at the department's rate.
        /// </summary>
        public static InposExtError AddSaleItem(uint timeout, ref InposEcrSaleItem item, ref InposEcrSaleTotals totals)
        {
            if (!connected) return InposExtError.Comm;
            Receipt sale = OpenSale;
            if (sale == null)
                return Refuse(InposExtErrorDetail.NoSaleOpen);
            if (sale.payments.Count > 0)
                return Refuse(InposExtErrorDetail.PaymentStarted);
            ulong rate;
            if (!VatRates.TryGetValue(item.section, out rate))
                return Refuse(InposExtErrorDetail.UnknownDepartment);
            ulong amount = item.unitPrice * item.multiplier / 1000;
            if (sale.total + amount > SaleLimitAmount)
                return Refuse(InposExtErrorDetail.SaleLimitExceeded);
            sale.itemCount++;
            sale.total += amount;
            sale.vat += amount * rate / (100 + rate);
            totals = Totals(sale);
            return Ok();
        }

        public static InposExtError AddMultipleSaleItems(uint timeout, ref InposEcrMultipleSaleItems saleItems, ref InposEcrSaleTotals totals)
        {
            InposExtError result = InposExtError.Success;
            for (int i = 0; i < saleItems.count && result == InposExtError.Success; i++)
                result = AddSaleItem(timeout, ref saleItems.items[i], ref totals);
            return result;
        }

        public static InposExtError CancelSale(uint timeout)
        {
            if (!connected) return InposExtError.Comm;
            if (OpenSale == null)
                return Refuse(InposExtErrorDetail.NoSaleOpen);
            Print(current, "IPTAL");
            return Ok();
        }

        public static InposExtError AddPayment(PaymentType type, ulong amount)
        {
            return AddPayment(type, amount, default(Acquirer), default(Acquirer));
        }

        /// <summary>
        /// Cash may exceed what is still due (the rest is change); other types may not. Bank card
        /// payments go to the stand-in's own bank, so the last acquirer is not used.
        /// </summary>
        public static InposExtError AddPayment(PaymentType type, ulong amount, Acquirer mealCardAcquirer, Acquirer otherAcquirer)
        {
            if (!connected) return InposExtError.Comm;
            Receipt sale = OpenSale;
            InposExtErrorDetail why = PaymentRefusal(sale, type);
            if (why != InposExtErrorDetail.None)
                return Refuse(why);
            if (amount == 0)
                return Refuse(InposExtErrorDetail.InvalidAmount);
            if (type == PaymentType.YemekKart && (int)mealCardAcquirer <= 10000)
                return Refuse(InposExtErrorDetail.InvalidAcquirer);
            ulong due = sale.total - sale.Paid;
            if (amount > due && (type != PaymentType.Nakit || due == 0))
                return Refuse(InposExtErrorDetail.AmountAboveDue);
            Acquirer acquirer = type == PaymentType.BankaKart ? OwnBank : type == PaymentType.YemekKart ? mealCardAcquirer : default(Acquirer);
            sale.payments.Add(new Payment { type = type, acquirer = acquirer, amount = Math.Min(amount, due) });
            if (amount >= due)
            {
                sale.change = amount - due;
                if (sale.type != InposSaleType.Invoice)
                    Print(sale, "FIS");
            }
            return Ok();
        }

        /// <summary>
        /// Why the open sale can't be paid by this type, or None: shared by payments and slips.
        /// </summary>
        static InposExtErrorDetail PaymentRefusal(Receipt sale, PaymentType type)
        {
            if (sale == null)
                return InposExtErrorDetail.NoSaleOpen;
            if (sale.itemCount == 0)
                return InposExtErrorDetail.NoItems;
            if (!Enum.IsDefined(typeof(PaymentType), type))
                return InposExtErrorDetail.InvalidPaymentType;
            return InposExtErrorDetail.None;
        }

        public static InposExtError EndSaleWithInvoice(ref InposInvoiceData invoiceData)
        {
            if (!connected) return InposExtError.Comm;
            if (State() != InposEcrState.InvoiceRecord)
                return Refuse(InposExtErrorDetail.NotWaitingForInvoice);
            if (String.IsNullOrEmpty(invoiceData.customerNo))
                return Refuse(InposExtErrorDetail.EmptyCustomerNo);
            current.invoice = invoiceData;
            Print(current, "FATURA");
            return Ok();
        }

        /// <summary>
        /// Finishes the open sale, with its items, as a returned-items slip paid by the given type.
        /// </summary>
        public static InposExtError EndSaleWithReturnedItemsSlip(PaymentType type)
        {
            if (!connected) return InposExtError.Comm;
            Receipt sale = OpenSale;
            InposExtErrorDetail why = PaymentRefusal(sale, type);
            if (why != InposExtErrorDetail.None)
                return Refuse(why);
            sale.payments.Add(new Payment { type = type, acquirer = type == PaymentType.BankaKart ? OwnBank : default(Acquirer), amount = sale.total - sale.Paid });
            Print(sale, "GIDER PUSULASI");
            return Ok();
        }

        /// <summary>
        /// The extended totals of a receipt of any Z period, open or finished.
        /// </summary>
        public static InposExtError ReceiptData(uint timeout, ref InposSaleReceipt receipt, ref InposEcrSaleTotalsExt totals)
        {
            if (!connected) return InposExtError.Comm;
            uint receiptNo = receipt.receiptNo, receiptZNo = receipt.zNo;
            Receipt found = receipts.Find(r => r.receiptNo == receiptNo && r.zNo == receiptZNo);
            if (found == null)
            {
                detail = InposExtErrorDetail.ReceiptNotFound;
                return InposExtError.NotFound;
            }
            totals.itemCount = found.itemCount;
            totals.totalAmount = found.total;
            totals.totalVat = found.vat;
            totals.cashPaymentAmount = PaidBy(found, PaymentType.Nakit);
            totals.creditCardPayment = Cards(found, PaymentType.BankaKart);
            totals.mealCardPayment = Cards(found, PaymentType.YemekKart);
            totals.others = found.payments.Where(p => p.type > PaymentType.YemekKart).GroupBy(p => p.type)
                .Select(g => new InposEcrPaymentOther { type = g.Key, totalAmount = PaidBy(found, g.Key) }).ToArray();
            return Ok();
        }

        /// <summary>
        /// The bank acquirer ids of the open or last sale. size goes in as the capacity of ids and
        /// comes back as the count, or as -1 with NotFound when they don't fit.
        /// </summary>
        public static InposExtError AcquirersOfSale(uint timeout, int[] ids, ref int size)
        {
            if (!connected) return InposExtError.Comm;
            int[] banks = current == null ? new int[0] : current.payments.Where(p => p.type == PaymentType.BankaKart).Select(p => (int)p.acquirer).Distinct().ToArray();
            if (banks.Length > size)
            {
                size = -1;
                return InposExtError.NotFound;
            }
            banks.CopyTo(ids, 0);
            size = banks.Length;
            return Ok();
        }

        /// <summary>
        /// Prints the totals of this Z period without closing it.
        /// </summary>
        public static InposExtError XReport()
        {
            return Report("X RAPORU");
        }

        /// <summary>
        /// Closes the Z period: the Z number goes up and receipt numbers start again.
        /// </summary>
        public static InposExtError ZReport()
        {
            InposExtError result = Report("Z RAPORU");
            if (result != InposExtError.Success)
                return result;
            zNo++;
            lastReceiptNo = 0;
            current = null;
            lastZTime = Now();
            return Ok();
        }

        /// <summary>
        /// Refused while a sale is open.
        /// </summary>
        static InposExtError Report(string title)
        {
            if (!connected) return InposExtError.Comm;
            if (OpenSale != null)
                return Refuse(InposExtErrorDetail.SaleOpen);
            Console.WriteLine(title + " " + PeriodTotals());
            return Ok();
        }

        static string PeriodTotals()
        {
            List<Receipt> period = receipts.Where(r => r.zNo == zNo).ToList();
            List<Receipt> sales = period.Where(r => r.printedAs == "FIS" || r.printedAs == "FATURA").ToList();
            List<Receipt> slips = period.Where(r => r.printedAs == "GIDER PUSULASI").ToList();
            return "Z NO " + zNo + " SATIS " + sales.Count + " TOPLAM " + Money(Sum(sales, r => r.total))
                + " KDV " + Money(Sum(sales, r => r.vat))
                + " NAKIT " + Money(Sum(sales, r => PaidBy(r, PaymentType.Nakit)))
                + " KART " + Money(Sum(sales, r => PaidBy(r, PaymentType.BankaKart)))
                + " GIDER PUSULASI " + slips.Count + " TUTAR " + Money(Sum(slips, r => r.total))
                + " IPTAL " + period.Count(r => r.printedAs == "IPTAL");
        }

        static ulong PaidBy(Receipt receipt, PaymentType type)
        {
            return Sum(receipt.payments.Where(p => p.type == type), p => p.amount);
        }

        static ulong Sum<T>(IEnumerable<T> items, Func<T, ulong> amount)
        {
            return items.Aggregate(0UL, (sum, item) => sum + amount(item));
        }

        static InposEcrCardPayment Cards(Receipt receipt, PaymentType type)
        {
            InposEcrAcquirerPayment[] acquires = receipt.payments.Where(p => p.type == type)
                .Select(p => new InposEcrAcquirerPayment { id = (int)p.acquirer, amount = p.amount }).ToArray();
            return new InposEcrCardPayment { totalCount = (uint)acquires.Length, totalAmount = PaidBy(receipt, type), acquires = acquires };
        }

        static InposEcrSaleTotals Totals(Receipt receipt)
        {
            InposEcrSaleTotals totals = new InposEcrSaleTotals();
            if (receipt == null)
                return totals;
            totals.itemCount = receipt.itemCount;
            totals.totalAmount = receipt.total;
            totals.totalVat = receipt.vat;
            totals.amountToPay = receipt.total - receipt.Paid;
            totals.cashPaymentAmount = PaidBy(receipt, PaymentType.Nakit);
            totals.creditCardPaymentAmount = PaidBy(receipt, PaymentType.BankaKart);
            return totals;
        }

        /// <summary>
        /// Finishes the receipt and prints it on the paper roll.
        /// </summary>
        static void Print(Receipt receipt, string printedAs)
        {
            receipt.printedAs = printedAs;
            string line = printedAs + " NO " + receipt.receiptNo + " Z NO " + receipt.zNo + " KASIYER " + cashierName
                + " KALEM " + receipt.itemCount + " TOPLAM " + Money(receipt.total) + " KDV " + Money(receipt.vat);
            foreach (Payment p in receipt.payments)
                line += " " + p.type + (p.acquirer == default(Acquirer) ? "" : " " + p.acquirer) + " " + Money(p.amount);
            if (receipt.change > 0)
                line += " PARA USTU " + Money(receipt.change);
            if (printedAs == "FATURA")
                line += " FATURA NO " + receipt.invoice.invoiceNo + " " + receipt.invoice.noType + " " + receipt.invoice.customerNo
                    + " TUR " + (int)receipt.invoice.invoiceType + " IRSALIYE " + receipt.invoice.printDeliveryNote;
            Console.WriteLine(line);
        }
    }
}
