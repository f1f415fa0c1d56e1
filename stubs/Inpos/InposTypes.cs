// Stand-in for the register vendor's library (namespace Inpos): the types that
// src/inposClass.cs uses, written from its calls alone. It is not the vendor's code.
using System.Linq;

namespace Inpos
{
    public enum InposExtError { Success, Excep, Comm, Responce, NotFound }

    /// <summary>
    /// Why the register refused the last call. None after a success.
    /// </summary>
    public enum InposExtErrorDetail
    {
        None, CashierNotLoggedIn, ZReportNeeded, SaleOpen, NoSaleOpen, PaymentStarted, SaleLimitExceeded,
        UnknownDepartment, NoItems, InvalidAmount, InvalidPaymentType, InvalidAcquirer, AmountAboveDue,
        NotWaitingForInvoice, EmptyCustomerNo, EmptyCashierName, ReceiptNotFound
    }

    /// <summary>
    /// SaleInProgress is the stand-in's own state for an open sale.
    /// </summary>
    public enum InposEcrState { Null, LimitReached, ZNeeded, SaleProcessed, SaleInProgress, InvoiceRecord, PrinterError }

    public enum InposEcrSaleState { NoSaleInProgress, SaleStarted, AmountPaymentForItemsInProgress, SaleCompleted }

    public enum InposSaleType { Normal, Invoice, Taksimformu }

    public enum Unit { Piece, Gram, Kilogram, Ton, Millilitre, Litre, Metre, Kilometre, Portion }

    public enum PaymentType { Nakit = 1, BankaKart, YemekKart, Kredili, Veresiye, AcikHesap, Havale }

    /// <summary>
    /// Banks below 10000, meal card issuers above it.
    /// </summary>
    public enum Acquirer
    {
        Ziraat = 10, Halkbank = 12, Vakifbank = 15, Akbank = 46, Garanti = 62, IsBankasi = 64, YapiKredi = 67,
        Sodexo = 10001, Multinet, Setcard, Ticket, Metropol
    }

    /// <summary>
    /// The caller's invoice type number; the stand-in only keeps and prints it.
    /// </summary>
    public enum InvoiceType { }

    public enum CustomerNoType { Ticari, VergiKimlik }

    public struct InposSaleReceipt
    {
        public uint receiptNo;
        public uint zNo;

        /// <summary>
        /// The stand-in has one register and finds a receipt by its number and Z number alone,
        /// so the last two numbers are not kept.
        /// </summary>
        public InposSaleReceipt(uint receiptNo, uint zNo, uint ekuNo, uint dateTime)
        {
            this.receiptNo = receiptNo;
            this.zNo = zNo;
        }
    }

    public struct InposEcrSaleItem
    {
        public string name;
        public ulong unitPrice;     // hundredths
        public uint multiplier;     // thousandths
        public uint discountRate;
        public ulong discountAmount;
        public byte section;        // department
        public Unit unit;
    }

    public struct InposEcrMultipleSaleItems
    {
        public ushort count;
        public InposEcrSaleItem[] items;

        public InposEcrMultipleSaleItems(int count)
        {
            this.count = (ushort)count;
            items = new InposEcrSaleItem[count];
        }
    }

    public struct InposEcrSaleTotals
    {
        public uint itemCount;
        public ulong totalAmount;
        public ulong totalVat;
        public ulong amountToPay;
        public ulong cashPaymentAmount;
        public ulong creditCardPaymentAmount;
    }

    public struct InposEcrAcquirerPayment
    {
        public int id;
        public ulong amount;
    }

    public struct InposEcrCardPayment
    {
        public uint totalCount;
        public ulong totalAmount;
        public InposEcrAcquirerPayment[] acquires;
    }

    public struct InposEcrPaymentOther
    {
        public PaymentType type;
        public ulong totalAmount;

        /// <summary>
        /// Counts the filled entries.
        /// </summary>
        public static int Count(InposEcrPaymentOther[] others)
        {
            return others == null ? 0 : others.Count(o => o.type != 0);
        }
    }

    public struct InposEcrSaleTotalsExt
    {
        public uint itemCount;
        public ulong totalAmount;
        public ulong totalVat;
        public ulong cashPaymentAmount;
        public InposEcrCardPayment creditCardPayment;
        public InposEcrCardPayment mealCardPayment;
        public InposEcrPaymentOther[] others;

        public static bool operator ==(InposEcrSaleTotalsExt a, InposEcrSaleTotalsExt b)
        {
            return a.itemCount == b.itemCount && a.totalAmount == b.totalAmount && a.totalVat == b.totalVat
                && a.cashPaymentAmount == b.cashPaymentAmount && Same(a.creditCardPayment, b.creditCardPayment)
                && Same(a.mealCardPayment, b.mealCardPayment) && Same(a.others, b.others);
        }

        public static bool operator !=(InposEcrSaleTotalsExt a, InposEcrSaleTotalsExt b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is InposEcrSaleTotalsExt && this == (InposEcrSaleTotalsExt)obj;
        }

        public override int GetHashCode()
        {
            return totalAmount.GetHashCode();
        }

        static bool Same(InposEcrCardPayment a, InposEcrCardPayment b)
        {
            return a.totalCount == b.totalCount && a.totalAmount == b.totalAmount && Same(a.acquires, b.acquires);
        }

        static bool Same<T>(T[] a, T[] b)
        {
            return (a ?? new T[0]).SequenceEqual(b ?? new T[0]);
        }
    }

    public struct InposInvoiceData
    {
        public InvoiceType invoiceType;
        public uint slipCount;
        public uint printDeliveryNote;
        public CustomerNoType noType;
        public string customerNo;
        public string invoiceNo;
    }
}
