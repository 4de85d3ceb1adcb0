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
        string exe = Path.Combine(AppContext.BaseDirectory, "../../../../../src/VE/Dev/Cinta/PuenteHKA/bin/Debug/net48/PuenteHKA.exe");
        ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + exe + "\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false)
        };
        using Process p = Process.Start(inicio)!;
        foreach (string orden in ordenes.Append("""{"id":"fin","op":"salir"}""")) p.StandardInput.WriteLine(orden);
        p.StandardInput.Flush();
        Assert.True(p.WaitForExit(30000), "«salir» no terminó el programa");
        Assert.Equal(0, p.ExitCode);
        return p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToArray();
    }

    [Fact]
    public void ArrancaYAtiendeLaSesion()
    {
        JsonNode[] r = Sesion("""{"id":7,"op":"ping"}""");
        Assert.Equal("listo", (string?)r[0]["evento"]);
        Assert.Equal("1.0.0", (string?)r[0]["version"]);
        Assert.True((bool)r[1]["ok"]!);
        Assert.Equal(7, (int)r[1]["id"]!);
        Assert.Equal("salir", (string?)r[2]["op"]);
        Assert.True((bool)r[2]["ok"]!);
    }
}
