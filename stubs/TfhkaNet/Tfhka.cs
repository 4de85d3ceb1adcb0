// SUPLENTE: no es la librería TfhkaNet de The Factory HKA ni su código. Hace las veces de ella y de la
// impresora fiscal que hay detrás, escrita a partir de lo que Puente HKA (Programa.cs) le pide. La
// impresora está en COM1 a 9600 baudios y guarda su memoria mientras dure el proceso.
using System;
using System.Globalization;

namespace TfhkaNet.IF
{
    public class PrinterException : Exception
    {
        public PrinterException(string mensaje) : base(mensaje) { }
    }

    public class PrinterStatus
    {
        public int PrinterStatusCode;
        public string PrinterStatusDescription;
        public int PrinterErrorCode;
        public string PrinterErrorDescription;
        public bool ErrorValidity;
    }
}

namespace TfhkaNet.IF.VE
{
    public class S1PrinterData
    {
        public int CashierNumber, LastInvoiceNumber, QuantityOfInvoicesToday, LastCreditNoteNumber, QuantityOfCreditNotesToday;
        public int LastDebitNoteNumber, QuantityOfDebitNotesToday, LastNonFiscalDocNumber, QuantityNonFiscalDocuments;
        public int DailyClosureCounter, AuditReportsCounter;
        public decimal TotalDailySales;
        public string RIF, RegisteredMachineNumber;
        public DateTime CurrentPrinterDateTime;
    }

    public class S2PrinterData
    {
        public decimal SubTotalBases, SubTotalTax, AmountPayable;
        public int NumberPaymentsMade, QuantityArticles, TypeDocument, Condition;
    }

    public class S3PrinterData
    {
        public decimal Tax1, Tax2, Tax3, TaxIGTF;
        public int TypeTax1, TypeTax2, TypeTax3, TypeTaxIGTF;
        public int[] AllSystemFlags;
    }

    public class SVPrinterData
    {
        public string Model, Country;
    }

    public class ReportData
    {
        public int NumberOfLastInvoice, NumberOfLastCreditNote, NumberOfLastDebitNote, NumberOfLastNonFiscal, NumberOfLastZReport;
        public DateTime LastInvoiceDate, ZReportDate;
        public decimal FreeSalesTax, GeneralRate1Sale, GeneralRate1Tax, ReducedRate2Sale, ReducedRate2Tax, AdditionalRate3Sale, AdditionalRate3Tax;
    }

    public class Tfhka
    {
        // Exento, tasa 1 (general), tasa 2 (reducida), tasa 3 (adicional), marcadas con ' ', '!', '"' y '#'.
        private const string MARCAS = " !\"#";
        private static readonly decimal[] Tasas = { 0m, 16m, 8m, 31m };

        // Memoria de la impresora: bases e impuestos por tasa de la factura abierta y del día.
        private static decimal[] baseFactura = new decimal[4], ivaFactura = new decimal[4];
        private static decimal[] baseDia = new decimal[4], ivaDia = new decimal[4];
        private static int articulos, ultimaFactura, facturasDia, contadorZ;
        private static DateTime fechaFactura, fechaZ;
        private static ReportData ultimoZ = new ReportData();
        private static bool conError;

        private bool responde;
        public int SerialPortReceiveTimeout;

        public bool OpenFpCtrl(string puerto)
        {
            return OpenFpCtrl(puerto, 9600);
        }

        public bool OpenFpCtrl(string puerto, int baudios)
        {
            if (!string.Equals(puerto, "COM1", StringComparison.OrdinalIgnoreCase)) return false;
            responde = baudios == 9600;
            return true;
        }

        public void CloseFpCtrl()
        {
            responde = false;
        }

        public bool CheckFPrinter()
        {
            return responde;
        }

        public bool SendCmd(string cmd)
        {
            if (!responde) return false;
            conError = !(Renglon(cmd) || Pago(cmd));
            return !conError;
        }

        private static bool Renglon(string cmd)
        {
            long precio, cantidad;
            int tasa = cmd.Length > 19 ? MARCAS.IndexOf(cmd[0]) : -1;
            if (tasa < 0 || !long.TryParse(cmd.Substring(1, 10), NumberStyles.None, CultureInfo.InvariantCulture, out precio)
                || !long.TryParse(cmd.Substring(11, 8), NumberStyles.None, CultureInfo.InvariantCulture, out cantidad)) return false;
            decimal monto = Math.Round(precio / 100m * (cantidad / 1000m), 2);
            baseFactura[tasa] += monto;
            ivaFactura[tasa] += Math.Round(monto * Tasas[tasa] / 100m, 2);
            articulos++;
            return true;
        }

        private static bool Pago(string cmd)
        {
            int medio;
            if (articulos == 0 || cmd.Length != 3 || cmd[0] != '1' || !int.TryParse(cmd.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out medio)) return false;
            for (int i = 0; i < 4; i++)
            {
                baseDia[i] += baseFactura[i];
                ivaDia[i] += ivaFactura[i];
            }
            baseFactura = new decimal[4];
            ivaFactura = new decimal[4];
            articulos = 0;
            ultimaFactura++;
            facturasDia++;
            fechaFactura = DateTime.Now;
            return true;
        }

        private void Exigir()
        {
            if (!responde) throw new PrinterException("La impresora no contesta.");
        }

        private static decimal Suma(decimal[] montos)
        {
            decimal total = 0m;
            foreach (decimal m in montos) total += m;
            return total;
        }

        public PrinterStatus GetPrinterStatus()
        {
            Exigir();
            return new PrinterStatus
            {
                PrinterStatusCode = articulos > 0 ? 2 : 1,
                PrinterStatusDescription = articulos > 0 ? "Factura abierta" : "En espera",
                PrinterErrorCode = conError ? 1 : 0,
                PrinterErrorDescription = conError ? "Comando rechazado" : "Sin error",
                ErrorValidity = true
            };
        }

        public S1PrinterData GetS1PrinterData()
        {
            Exigir();
            return new S1PrinterData
            {
                CashierNumber = 1,
                TotalDailySales = Suma(baseDia) + Suma(ivaDia),
                LastInvoiceNumber = ultimaFactura,
                QuantityOfInvoicesToday = facturasDia,
                DailyClosureCounter = contadorZ,
                RIF = "J-00000000-0",
                RegisteredMachineNumber = "SUPLENTE01",
                CurrentPrinterDateTime = DateTime.Now
            };
        }

        public S2PrinterData GetS2PrinterData()
        {
            Exigir();
            bool abierta = articulos > 0;
            return new S2PrinterData
            {
                SubTotalBases = Suma(baseFactura),
                SubTotalTax = Suma(ivaFactura),
                AmountPayable = Suma(baseFactura) + Suma(ivaFactura),
                QuantityArticles = articulos,
                TypeDocument = abierta ? 1 : 0,
                Condition = abierta ? 1 : 0
            };
        }

        public S3PrinterData GetS3PrinterData()
        {
            Exigir();
            return new S3PrinterData { Tax1 = Tasas[1], Tax2 = Tasas[2], Tax3 = Tasas[3], TaxIGTF = 3m, TypeTax1 = 1, TypeTax2 = 1, TypeTax3 = 1, TypeTaxIGTF = 1, AllSystemFlags = new int[64] };
        }

        public SVPrinterData GetSVPrinterData()
        {
            Exigir();
            return new SVPrinterData { Model = "SUPLENTE", Country = "Venezuela" };
        }

        public void PrintXReport()
        {
            Exigir();
            if (articulos > 0) throw new PrinterException("Hay una factura abierta.");
        }

        public void PrintZReport()
        {
            PrintXReport();
            contadorZ++;
            fechaZ = DateTime.Now;
            ultimoZ = GetXReport();
            baseDia = new decimal[4];
            ivaDia = new decimal[4];
            facturasDia = 0;
        }

        public ReportData GetXReport()
        {
            Exigir();
            return new ReportData
            {
                NumberOfLastInvoice = ultimaFactura,
                NumberOfLastZReport = contadorZ,
                LastInvoiceDate = fechaFactura,
                ZReportDate = fechaZ,
                FreeSalesTax = baseDia[0],
                GeneralRate1Sale = baseDia[1],
                GeneralRate1Tax = ivaDia[1],
                ReducedRate2Sale = baseDia[2],
                ReducedRate2Tax = ivaDia[2],
                AdditionalRate3Sale = baseDia[3],
                AdditionalRate3Tax = ivaDia[3]
            };
        }

        public ReportData GetZReport()
        {
            Exigir();
            return ultimoZ;
        }
    }
}
