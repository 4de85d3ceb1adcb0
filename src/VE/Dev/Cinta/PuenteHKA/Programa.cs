/*
 * Runs a line-based JSON bridge between standard input and output and a fiscal printer driver.
 * Main announces readiness, then reads one JSON object per line and passes its op and dictionary
 * to Atender, which calls the driver and builds a reply with Ok or Fallo; Main then stamps id and
 * op on the reply and writes it as one line. The static impresora field holds the single open
 * connection that all orders share: abrir must come first, because Exigir throws for the printer
 * orders that need it, and Cerrar clears it. Exceptions become failure replies, with printer
 * status attached when a connection exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using TfhkaNet.IF;
using TfhkaNet.IF.VE;

/// <summary>
/// Puente HKA: recibe órdenes JSON, una por línea, por la entrada estándar y responde con
/// líneas JSON por la salida estándar (abrir, cerrar, verificar, estado, enviar, s1/s2/s3/sv,
/// reporteX/Z, leerX/Z, salir).
/// </summary>
internal static class HkaPuente
{
    /// <summary>
    /// Reported to the caller in the ready event.
    /// </summary>
    private const string VERSION = "1.0.0";

    /// <summary>
    /// One serializer is shared for parsing orders and writing replies.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Null means no connection; each abrir replaces it, and Cerrar resets it.
    /// </summary>
    private static Tfhka impresora;
    /// <summary>
    /// Set only after a successful open and cleared by Cerrar.
    /// </summary>
    private static string puertoAbierto;

    private static int Main()
    {
        // Codificador SIN BOM.
        UTF8Encoding utf8 = new UTF8Encoding(false);
        // AutoFlush pushes each reply out immediately instead of waiting for the buffer, and
        // NewLine "\n" ends every reply with a single LF on any platform.
        StreamWriter salida = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true, NewLine = "\n" };
        StreamReader entrada = new StreamReader(Console.OpenStandardInput(), utf8);

        // Sent before any input is read; bits is pointer size times 8, so 4 gives 32 and 8 gives
        // 64.
        Escribir(salida, new Dictionary<string, object>
        {
            { "evento", "listo" },
            { "version", VERSION },
            { "libreria", typeof(Tfhka).Assembly.GetName().Version.ToString() },
            { "bits", IntPtr.Size * 8 }
        });

        string linea;
        // ReadLine returns null at end of input, which ends the loop just as salir does.
        while ((linea = entrada.ReadLine()) != null)
        {
            // Blank lines get no reply at all.
            if (linea.Trim().Length == 0) continue;
            Dictionary<string, object> orden;
            // A malformed line produces a json-invalido reply that has no id or op, and the loop
            // keeps reading.
            try { orden = Json.Deserialize<Dictionary<string, object>>(linea); }
            catch (Exception ex) { Escribir(salida, Fallo("json-invalido", ex.Message)); continue; }

            // The id is echoed back as received so the caller can pair replies with orders; if it
            // is absent, null is echoed.
            object id = orden.ContainsKey("id") ? orden["id"] : null;
            string op = Texto(orden, "op");
            Dictionary<string, object> respuesta;
            // A PrinterException maps to rechazo-impresora; any other exception maps to excepcion
            // with its type name, for example "InvalidOperationException: Puerto cerrado..." when
            // Exigir fails.
            try { respuesta = Atender(op, orden); }
            catch (PrinterException ex) { respuesta = Fallo("rechazo-impresora", ex.Message); AnadirEstado(respuesta); }
            catch (Exception ex) { respuesta = Fallo("excepcion", ex.GetType().Name + ": " + ex.Message); AnadirEstado(respuesta); }
            // These keys are written after Atender returns, so they override any same-named keys a
            // handler set.
            respuesta["id"] = id;
            respuesta["op"] = op;
            Escribir(salida, respuesta);
            // The loop breaks only after the salir reply has been written, so the caller sees it
            // confirmed.
            if (op == "salir") break;
        }
        // The port is closed whether the loop ended on salir or at end of input.
        Cerrar();
        return 0;
    }

    /// <summary>
    /// Validation problems come back as Fallo replies, while driver exceptions propagate to Main's
    /// handlers.
    /// </summary>
    private static Dictionary<string, object> Atender(string op, Dictionary<string, object> o)
    {
        switch (op)
        {
            case "ping":
                return Ok();

            case "abrir":
            {
                string puerto = Texto(o, "puerto");
                if (string.IsNullOrEmpty(puerto)) return Fallo("puerto-vacio", "Falta el puerto (COM1, COM3...).");
                // Any previous connection is closed first, so abrir on the same port or a
                // different one replaces it.
                Cerrar();
                impresora = new Tfhka();
                // An absent, zero or unconvertible baud rate selects the driver overload that
                // takes no speed.
                int baudios = Entero(o, "baudios", 0);
                bool ok = baudios > 0 ? impresora.OpenFpCtrl(puerto, baudios) : impresora.OpenFpCtrl(puerto);
                if (!ok)
                {
                    // Resetting the field makes later orders report a closed port instead of using
                    // a driver that never opened.
                    impresora = null;
                    return Fallo("puerto-no-abre", "Windows no dejó abrir " + puerto + ". ¿Existe, o lo tiene otro programa?");
                }
                puertoAbierto = puerto;
                int espera = Entero(o, "esperaSegundos", 0);
                // The wait is applied only between 5 and 180 seconds; a value of 3 or 300 leaves
                // the driver's own timeout.
                if (espera >= 5 && espera <= 180) impresora.SerialPortReceiveTimeout = espera;
                bool responde = impresora.CheckFPrinter();
                // If the printer does not answer, the reply has ok false but impresora stays set,
                // so later orders can still try.
                Dictionary<string, object> a = responde ? Ok() : Fallo("no-responde", "El puerto abrió pero la impresora no contesta: revisa que esté encendida y el cable.");
                a["puerto"] = puerto;
                a["conectada"] = responde;
                return a;
            }

            case "cerrar":
                Cerrar();
                return Ok();

            case "verificar":
                Exigir();
                { Dictionary<string, object> r = Ok(); r["conectada"] = impresora.CheckFPrinter(); return r; }

            case "estado":
                Exigir();
                { Dictionary<string, object> r = Ok(); AnadirEstado(r); return r; }

            case "enviar":
            {
                Exigir();
                string cmd = Texto(o, "cmd");
                if (string.IsNullOrEmpty(cmd)) return Fallo("comando-vacio", "Orden sin comando.");
                // A rejected command always gets status attached; a success gets it only when
                // conEstado is the JSON literal true.
                bool bien = impresora.SendCmd(cmd);
                Dictionary<string, object> r = bien ? Ok() : Fallo("rechazado", "La impresora no aceptó el comando.");
                if (!bien || Logico(o, "conEstado")) AnadirEstado(r);
                return r;
            }

            case "s1":
            {
                Exigir();
                S1PrinterData s1 = impresora.GetS1PrinterData();
                Dictionary<string, object> r = Ok();
                r["cajero"] = s1.CashierNumber;
                r["ventasDia"] = s1.TotalDailySales;
                r["ultimaFactura"] = s1.LastInvoiceNumber;
                r["facturasDia"] = s1.QuantityOfInvoicesToday;
                r["ultimaNotaCredito"] = s1.LastCreditNoteNumber;
                r["notasCreditoDia"] = s1.QuantityOfCreditNotesToday;
                r["ultimaNotaDebito"] = s1.LastDebitNoteNumber;
                r["notasDebitoDia"] = s1.QuantityOfDebitNotesToday;
                r["ultimoNoFiscal"] = s1.LastNonFiscalDocNumber;
                r["noFiscalesDia"] = s1.QuantityNonFiscalDocuments;
                r["contadorZ"] = s1.DailyClosureCounter;
                r["contadorAuditoria"] = s1.AuditReportsCounter;
                // Driver strings pass through Limpio, which removes surrounding whitespace and
                // trailing NULs.
                r["rif"] = Limpio(s1.RIF);
                r["serial"] = Limpio(s1.RegisteredMachineNumber);
                r["fechaHora"] = Fecha(s1.CurrentPrinterDateTime);
                return r;
            }

            case "s2":
            {
                Exigir();
                S2PrinterData s2 = impresora.GetS2PrinterData();
                Dictionary<string, object> r = Ok();
                r["subtotalBases"] = s2.SubTotalBases;
                r["subtotalIva"] = s2.SubTotalTax;
                r["porPagar"] = s2.AmountPayable;
                r["pagosHechos"] = s2.NumberPaymentsMade;
                r["articulos"] = s2.QuantityArticles;
                r["tipoDocumento"] = s2.TypeDocument;
                r["condicion"] = s2.Condition;
                return r;
            }

            case "s3":
            {
                Exigir();
                S3PrinterData s3 = impresora.GetS3PrinterData();
                Dictionary<string, object> r = Ok();
                r["tasa1"] = s3.Tax1;
                r["tipoTasa1"] = s3.TypeTax1;
                r["tasa2"] = s3.Tax2;
                r["tipoTasa2"] = s3.TypeTax2;
                r["tasa3"] = s3.Tax3;
                r["tipoTasa3"] = s3.TypeTax3;
                r["tasaIgtf"] = s3.TaxIGTF;
                r["tipoTasaIgtf"] = s3.TypeTaxIGTF;
                r["banderas"] = s3.AllSystemFlags;
                return r;
            }

            case "sv":
            {
                Exigir();
                SVPrinterData sv = impresora.GetSVPrinterData();
                Dictionary<string, object> r = Ok();
                // Enum values are sent as their names rather than as numbers.
                r["modelo"] = sv.Model.ToString();
                r["pais"] = sv.Country.ToString();
                return r;
            }

            case "reporteX":
                // The reply is Ok unless the driver throws.
                Exigir(); impresora.PrintXReport(); return Ok();

            case "reporteZ":
                Exigir(); impresora.PrintZReport(); return Ok();

            case "leerX":
                Exigir(); return Reporte(impresora.GetXReport());

            case "leerZ":
                Exigir(); return Reporte(impresora.GetZReport());

            case "salir":
                return Ok();

            default:
                return Fallo("orden-desconocida", "Orden desconocida: " + op);
        }
    }

    /// <summary>
    /// Flattens a ReportData into one reply; the leerX and leerZ orders use it.
    /// </summary>
    private static Dictionary<string, object> Reporte(ReportData d)
    {
        Dictionary<string, object> r = Ok();
        r["ultimaFactura"] = d.NumberOfLastInvoice;
        r["ultimaNotaCredito"] = d.NumberOfLastCreditNote;
        r["ultimaNotaDebito"] = d.NumberOfLastDebitNote;
        r["ultimoNoFiscal"] = d.NumberOfLastNonFiscal;
        r["ultimoZ"] = d.NumberOfLastZReport;
        r["fechaUltimaFactura"] = Fecha(d.LastInvoiceDate);
        r["fechaZ"] = Fecha(d.ZReportDate);
        r["exento"] = d.FreeSalesTax;
        r["baseGeneral"] = d.GeneralRate1Sale;
        r["ivaGeneral"] = d.GeneralRate1Tax;
        r["baseReducida"] = d.ReducedRate2Sale;
        r["ivaReducida"] = d.ReducedRate2Tax;
        r["baseAdicional"] = d.AdditionalRate3Sale;
        r["ivaAdicional"] = d.AdditionalRate3Tax;
        return r;
    }

    /// <summary>
    /// Does nothing when no printer is open. A failing status query is recorded under estadoError
    /// instead of throwing, so Main's catch handlers can call this without losing the original
    /// failure.
    /// </summary>
    private static void AnadirEstado(Dictionary<string, object> r)
    {
        if (impresora == null) return;
        try
        {
            PrinterStatus e = impresora.GetPrinterStatus();
            r["estado"] = new Dictionary<string, object>
            {
                { "status", e.PrinterStatusCode },
                { "statusTexto", Limpio(e.PrinterStatusDescription) },
                { "error", e.PrinterErrorCode },
                { "errorTexto", Limpio(e.PrinterErrorDescription) },
                { "errorValido", e.ErrorValidity }
            };
        }
        catch (Exception ex) { r["estadoError"] = ex.Message; }
    }

    private static void Exigir()
    {
        // Every printer order except abrir runs this check before it touches impresora.
        if (impresora == null) throw new InvalidOperationException("Puerto cerrado: primero la orden «abrir».");
    }

    private static void Cerrar()
    {
        if (impresora == null) return;
        // Errors while closing are swallowed, so both fields are always cleared.
        try { impresora.CloseFpCtrl(); } catch { }
        impresora = null;
        puertoAbierto = null;
    }

    /// <summary>
    /// Every reply carries ok; a failure also adds reason and mensaje.
    /// </summary>
    private static Dictionary<string, object> Ok() { Dictionary<string, object> r = new Dictionary<string, object>(); r["ok"] = true; return r; }
    private static Dictionary<string, object> Fallo(string motivo, string mensaje)
    {
        Dictionary<string, object> r = new Dictionary<string, object>();
        r["ok"] = false; r["reason"] = motivo; r["mensaje"] = mensaje;
        return r;
    }

    private static string Texto(Dictionary<string, object> o, string k)
    {
        object v;
        // Any non-null value is converted with the invariant culture, for example the number 3
        // becomes "3"; a missing key or null value gives null.
        return o != null && o.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
    }
    private static int Entero(Dictionary<string, object> o, string k, int defecto)
    {
        object v;
        if (o == null || !o.TryGetValue(k, out v) || v == null) return defecto;
        // A string "115200" converts to 115200, while "abc" or an out-of-range number falls back
        // to defecto.
        try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return defecto; }
    }
    private static bool Logico(Dictionary<string, object> o, string k)
    {
        object v;
        // Only a real JSON boolean true counts; the string "true" or the number 1 gives false.
        return o != null && o.TryGetValue(k, out v) && v is bool && (bool)v;
    }
    private static string Fecha(DateTime d)
    {
        // DateTime.MinValue means the driver gave no date, so null is sent; other dates are
        // formatted without an offset.
        return d == DateTime.MinValue ? null : d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Trim does not remove NUL characters, so TrimEnd('\0') handles them; for example "ABC\0\0"
    /// becomes "ABC".
    /// </summary>
    private static string Limpio(string s) { return s == null ? null : s.Trim().TrimEnd('\0'); }

    private static void Escribir(StreamWriter salida, Dictionary<string, object> datos)
    {
        // Each reply is serialized as one JSON object and written as one line.
        salida.WriteLine(Json.Serialize(datos));
    }
}
