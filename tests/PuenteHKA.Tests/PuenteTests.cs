/*
 * Runs the built bridge program under mono as a child process, writes JSON orders to its standard
 * input and parses each output line as JSON. Each test reads replies by index: index 0 is the
 * ready event, index n is the reply to the n-th order, and the last reply answers the «salir»
 * order that Sesion appends. Each session is a new process, so the stub printer's static memory
 * starts empty every time. The expected totals follow from the stub's tax rates and its
 * fixed-width line format.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace PuenteHKA.Tests;

public class PuenteTests
{
    // Arranca PuenteHKA.exe bajo mono, le escribe las órdenes y «salir», y devuelve sus líneas:
    // la primera es «listo», luego una respuesta por orden.
    private static JsonNode[] Sesion(params string[] ordenes)
    {
        // The path climbs from the test output folder to the Debug net48 build of the bridge, so
        // that build must exist before the tests run.
        string exe = Path.Combine(AppContext.BaseDirectory, "../../../../../src/VE/Dev/Cinta/PuenteHKA/bin/Debug/net48/PuenteHKA.exe");
        ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false)
        };
        using Process p = Process.Start(inicio)!;
        // «salir» is always appended last; without it the bridge would keep waiting on standard
        // input and the WaitForExit below would fail.
        foreach (string orden in ordenes.Append("""{"id":"fin","op":"salir"}""")) p.StandardInput.WriteLine(orden);
        p.StandardInput.Flush();
        Assert.True(p.WaitForExit(30000), "«salir» no terminó el programa");
        Assert.Equal(0, p.ExitCode);
        // Output is read only after the process exits, and every non-empty line must be valid JSON
        // or Parse throws.
        return p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToArray();
    }

    private const string Abrir = """{"op":"abrir","puerto":"COM1"}""";
    /// <summary>
    /// Rate mark '!' is rate 1 (16%), price 0000010000 is 100.00 and quantity 00002000 is 2.000,
    /// giving base 200.00 and tax 32.00.
    /// </summary>
    private const string Harina = """{"op":"enviar","cmd":"!000001000000002000Harina"}""";
    /// <summary>
    /// Rate mark '"' is rate 2 (8%), price 0000005000 is 50.00 and quantity 00001000 is 1.000,
    /// giving base 50.00 and tax 4.00.
    /// </summary>
    private const string Pan = """{"op":"enviar","cmd":"\"000000500000001000Pan"}""";
    /// <summary>
    /// A three-character payment command starting with '1'; the stub accepts it only while items
    /// are open, and it moves the invoice into the day totals.
    /// </summary>
    private const string Pagar = """{"op":"enviar","cmd":"101"}""";

    private static string Motivo(JsonNode r) => (string)r["reason"]!;

    [Fact]
    public void ArrancaYAtiendeLaSesion()
    {
        // "hola" is not JSON, so r[1] is json-invalido; the reply to ping echoes id 7, and r[4]
        // answers the appended «salir».
        JsonNode[] r = Sesion("hola", """{"id":7,"op":"ping"}""", """{"id":8,"op":"volar"}""");
        Assert.Equal("listo", (string?)r[0]["evento"]);
        Assert.Equal("1.0.0", (string?)r[0]["version"]);
        Assert.Equal("json-invalido", Motivo(r[1]));
        Assert.True((bool)r[2]["ok"]!);
        Assert.Equal(7, (int)r[2]["id"]!);
        Assert.Equal("orden-desconocida", Motivo(r[3]));
        Assert.Equal("salir", (string?)r[4]["op"]);
        Assert.True((bool)r[4]["ok"]!);
    }

    [Fact]
    public void AbreVerificaYCierraElPuerto()
    {
        // Replies are expected in order: no port gives puerto-vacio; COM3 does not open; COM1 at
        // 19200 opens but the stub does not answer; then abrir, verificar and cerrar succeed.
        // Finally, verificar after cerrar reports an exception.
        JsonNode[] r = Sesion("""{"op":"abrir"}""", """{"op":"abrir","puerto":"COM3"}""",
            """{"op":"abrir","puerto":"COM1","baudios":19200}""", Abrir, """{"op":"verificar"}""", """{"op":"cerrar"}""", """{"op":"verificar"}""");
        Assert.Equal("puerto-vacio", Motivo(r[1]));
        Assert.Equal("puerto-no-abre", Motivo(r[2]));
        Assert.Equal("no-responde", Motivo(r[3]));
        Assert.False((bool)r[3]["conectada"]!);
        Assert.Equal("COM1", (string?)r[4]["puerto"]);
        Assert.True((bool)r[4]["conectada"]!);
        Assert.True((bool)r[5]["conectada"]!);
        Assert.True((bool)r[6]["ok"]!);
        Assert.Equal("excepcion", Motivo(r[7]));
        Assert.Contains("Puerto cerrado", (string)r[7]["mensaje"]!);
    }

    [Fact]
    public void EstadoDistingueEsperaDeFacturaAbierta()
    {
        // With no items the stub reports status 1, and after Harina it reports 2, so the two
        // readings must differ.
        JsonNode[] r = Sesion(Abrir, """{"op":"estado"}""", Harina, """{"op":"estado"}""");
        JsonNode espera = r[2]["estado"]!, abierta = r[4]["estado"]!;
        Assert.NotEqual((int)espera["status"]!, (int)abierta["status"]!);
        Assert.Equal(0, (int)abierta["error"]!);
        Assert.NotNull(abierta["statusTexto"]);
        Assert.NotNull(abierta["errorTexto"]);
        Assert.True((bool)abierta["errorValido"]!);
    }

    [Fact]
    public void EnviaComandos()
    {
        // "zz" is neither an item line nor a payment, so the stub rejects it and flags an error;
        // the empty command is answered with comando-vacio.
        JsonNode[] r = Sesion(Abrir, """{"op":"enviar","cmd":"!000001000000002000Harina","conEstado":true}""",
            """{"op":"enviar","cmd":"zz"}""", """{"op":"enviar","cmd":""}""");
        Assert.True((bool)r[2]["ok"]!);
        Assert.NotNull(r[2]["estado"]);
        Assert.Equal("rechazado", Motivo(r[3]));
        Assert.NotEqual(0, (int)r[3]["estado"]!["error"]!);
        Assert.Equal("comando-vacio", Motivo(r[4]));
    }

    [Fact]
    public void S1CuentaLaFacturaPagada()
    {
        // Index 5 answers s1, after abrir, Harina, Pan and Pagar; ventasDia is 286 = bases 250 +
        // tax 36, summed into the day totals when the payment closes the invoice.
        JsonNode s1 = Sesion(Abrir, Harina, Pan, Pagar, """{"op":"s1"}""")[5];
        Assert.Equal(1, (int)s1["ultimaFactura"]!);
        Assert.Equal(1, (int)s1["facturasDia"]!);
        Assert.Equal(286m, (decimal)s1["ventasDia"]!);
        Assert.Equal(0, (int)s1["contadorZ"]!);
        Assert.Equal("J-00000000-0", (string?)s1["rif"]);
        Assert.NotNull(s1["fechaHora"]);
    }

    [Fact]
    public void S2MuestraLaFacturaAbierta()
    {
        // The invoice is still open here: bases are 200 + 50 = 250, tax is 32 + 4 = 36, and 250 +
        // 36 gives porPagar 286.
        JsonNode s2 = Sesion(Abrir, Harina, Pan, """{"op":"s2"}""")[4];
        Assert.Equal(250m, (decimal)s2["subtotalBases"]!);
        Assert.Equal(36m, (decimal)s2["subtotalIva"]!);
        Assert.Equal(286m, (decimal)s2["porPagar"]!);
        Assert.Equal(2, (int)s2["articulos"]!);
    }

    [Fact]
    public void S3DaLasTasas()
    {
        JsonNode s3 = Sesion(Abrir, """{"op":"s3"}""")[2];
        Assert.Equal(16m, (decimal)s3["tasa1"]!);
        Assert.Equal(8m, (decimal)s3["tasa2"]!);
        Assert.Equal(31m, (decimal)s3["tasa3"]!);
        Assert.Equal(3m, (decimal)s3["tasaIgtf"]!);
        Assert.NotNull(s3["banderas"]);
    }

    [Fact]
    public void SvDaModeloYPais()
    {
        JsonNode sv = Sesion(Abrir, """{"op":"sv"}""")[2];
        Assert.Equal("SUPLENTE", (string?)sv["modelo"]);
        Assert.Equal("Venezuela", (string?)sv["pais"]);
    }

    [Fact]
    public void ImprimeReportesSinFacturaAbierta()
    {
        // reporteX passes with no open invoice; reporteZ after Harina is refused while that
        // invoice is open, and it passes once Pagar closes it.
        JsonNode[] r = Sesion(Abrir, """{"op":"reporteX"}""", Harina, """{"op":"reporteZ"}""", Pagar, """{"op":"reporteZ"}""");
        Assert.True((bool)r[2]["ok"]!);
        Assert.Equal("rechazo-impresora", Motivo(r[4]));
        Assert.NotNull(r[4]["estado"]);
        Assert.True((bool)r[6]["ok"]!);
    }

    [Fact]
    public void LeeLosDatosDeXYZ()
    {
        // Index 5 is leerX before any Z, so fechaZ is expected to be absent. Index 7 reads the
        // totals captured by reporteZ, and index 8 reads zeros because Z clears the day totals.
        JsonNode[] r = Sesion(Abrir, Harina, Pan, Pagar, """{"op":"leerX"}""", """{"op":"reporteZ"}""", """{"op":"leerZ"}""", """{"op":"leerX"}""");
        Assert.Null(r[5]["fechaZ"]);
        JsonNode z = r[7], x = r[8];
        Assert.Equal(1, (int)z["ultimaFactura"]!);
        Assert.Equal(1, (int)z["ultimoZ"]!);
        Assert.NotNull(z["fechaZ"]);
        Assert.Equal(200m, (decimal)z["baseGeneral"]!);
        Assert.Equal(32m, (decimal)z["ivaGeneral"]!);
        Assert.Equal(50m, (decimal)z["baseReducida"]!);
        Assert.Equal(4m, (decimal)z["ivaReducida"]!);
        Assert.Equal(0m, (decimal)x["baseGeneral"]!);
        Assert.Equal(0m, (decimal)x["ivaReducida"]!);
    }
}
