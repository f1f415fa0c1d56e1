using System;
using Fenrotia;

namespace Example
{
    /// <summary>
    /// Does the calling point-of-sale program's part: connects to the register, logs the cashier
    /// in, sells two items paid in cash and by bank card, then prints the receipt and the reports.
    /// Arguments: application number, 12-character serial number, listen IP, listen port.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ushort applicationNo = args.Length > 0 ? ushort.Parse(args[0]) : (ushort)29245;
            string serialNo = args.Length > 1 ? args[1] : "AB0000000001";
            string listenIP = args.Length > 2 ? args[2] : "127.0.0.1";
            ushort listenPort = args.Length > 3 ? ushort.Parse(args[3]) : (ushort)4444;

            inposClass inpos = new inposClass();
            inpos.StateHandlerRegister();
            inpos.inposconnect(applicationNo, serialNo, listenIP, listenPort);
            Console.WriteLine(inpos.ErrorText);
            Console.WriteLine(inpos.KasiyerGiris());
            Console.WriteLine(inpos.KasiyerName("Ayşe Yılmaz"));
            Console.WriteLine(inpos.AddSaleItem("Ekmek", "2", 2, 7.5, "adet"));
            Console.WriteLine(inpos.AddSaleItem("Peynir", "1", 0.75, 240, "kilogram"));
            Console.WriteLine(inpos.OdemeEkle(1, 100, ""));
            Console.WriteLine(inpos.OdemeEkle(2, 95, ""));
            Console.WriteLine(inpos.FisBilgisi(inpos.fisno.ToString(), inpos.zno.ToString()));
            Console.WriteLine(inpos.BankaBilgileriSonSatis());
            Console.WriteLine(inpos.XReport());
            Console.WriteLine(inpos.ZReport());
        }
    }
}
