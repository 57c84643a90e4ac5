/*
 * Runs the built host executable under mono as a child process and checks what it writes to
 * stdout, its exit code and the files it leaves under a fresh temporary HOME. Ejecutar feeds
 * stdin, collects stdout and strips inherited variables so each run sees only this test's HOME
 * and, optionally, a base URL. Servir and ServirMuestra start a local python3 HTTP server, read
 * its address from stdout and keep the process in the shared servidor field, which Dispose kills.
 * Enmarcar and Desenmarcar build and check the length-prefixed messages used in native messaging
 * mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Pruebas de zensadex-chat.exe arrancado como lo arrancan sus usuarios: mono, argumentos y stdin,
/// con HOME en una carpeta temporal nueva (ahi viven LocalApplicationData y el HKCU de Mono) y sin DISPLAY.
/// </summary>
public class PruebasHost : IDisposable
{
    static readonly string DirBuild = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four levels above the build output folder; the sample extension and server script are read
    /// from there.
    /// </summary>
    static readonly string DirRepo = Path.GetFullPath(Path.Combine(DirBuild, "..", "..", "..", ".."));

    /// <summary>
    /// xUnit makes a new instance for each test, so every Fact gets its own empty HOME and nothing
    /// carries over between tests.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "zensadex-prueba-" + Guid.NewGuid().ToString("N"));
    Process servidor;

    public PruebasHost()
    {
        Directory.CreateDirectory(home);
    }

    public void Dispose()
    {
        // Only the last server started is tracked, because Servir overwrites servidor; errors are
        // swallowed so cleanup never fails a test.
        try { if (servidor != null) servidor.Kill(); } catch { }
        try { Directory.Delete(home, true); } catch { }
    }

    string DirApp { get { return Path.Combine(home, ".local", "share", "Zensadex"); } }

    class Resultado
    {
        public int codigo;
        public byte[] salida;
        public string texto { get { return Encoding.UTF8.GetString(salida); } }
    }

    Resultado Ejecutar(string exe, string args, byte[] entrada = null, string urlBase = null)
    {
        // The exe path is quoted so spaces survive, while args is appended unchanged.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        psi.EnvironmentVariables["HOME"] = home;
        // These variables are removed so settings from the outer environment cannot leak into the
        // host; the base URL is set again only when the caller passes one.
        psi.EnvironmentVariables.Remove("DISPLAY");
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables.Remove("ZENSADEX_URL_BASE");
        if (urlBase != null) psi.EnvironmentVariables["ZENSADEX_URL_BASE"] = urlBase;
        using (var p = Process.Start(psi))
        {
            if (entrada != null) p.StandardInput.BaseStream.Write(entrada, 0, entrada.Length);
            // Closing stdin signals end of input, even when nothing was written, so a host that
            // reads stdin does not wait forever.
            p.StandardInput.Close();
            var ms = new MemoryStream();
            // Stdout is drained before WaitForExit so a full pipe cannot block the child while the
            // test waits on it.
            p.StandardOutput.BaseStream.CopyTo(ms);
            // Two minutes at most; if the host is still running, the assertion fails the test.
            Assert.True(p.WaitForExit(120000));
            return new Resultado { codigo = p.ExitCode, salida = ms.ToArray() };
        }
    }

    Resultado Ejecutar(string args, byte[] entrada = null, string urlBase = null)
    {
        return Ejecutar(Path.Combine(DirBuild, "zensadex-chat.exe"), args, entrada, urlBase);
    }

    /// <summary>Arranca un servidor de python3 en un puerto libre y devuelve su direccion.</summary>
    string Servir(string args)
    {
        var psi = new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true };
        servidor = Process.Start(psi);
        string linea;
        // Lines are read until one holds a loopback URL, and only the matched part is returned,
        // without any trailing path. If stdout ends first, the server is taken to have failed.
        while ((linea = servidor.StandardOutput.ReadLine()) != null)
        {
            Match m = Regex.Match(linea, "http://127\\.0\\.0\\.1:\\d+");
            if (m.Success) return m.Value;
        }
        throw new Exception("el servidor no arranco");
    }

    /// <summary>Copia la extension de muestra a una carpeta propia de la prueba y la sirve con el stand-in.</summary>
    string ServirMuestra(out string carpeta)
    {
        // The files are copied so a test can change the served extension without touching the
        // repository.
        carpeta = Path.Combine(home, "servida");
        Directory.CreateDirectory(carpeta);
        foreach (string f in Directory.GetFiles(Path.Combine(DirRepo, "stubs", "extension")))
            File.Copy(f, Path.Combine(carpeta, Path.GetFileName(f)));
        return Servir("\"" + Path.Combine(DirRepo, "stubs", "servidor_extension.py") + "\" \"" + carpeta + "\" 0");
    }

    static byte[] Enmarcar(string json)
    {
        byte[] cuerpo = Encoding.UTF8.GetBytes(json);
        var ms = new MemoryStream();
        // A 4-byte length in BitConverter's machine byte order comes before the UTF-8 body. For
        // example, {"tipo":"ping"} is 15 bytes, so on a little-endian machine the prefix is 0F 00
        // 00 00.
        ms.Write(BitConverter.GetBytes(cuerpo.Length), 0, 4);
        ms.Write(cuerpo, 0, cuerpo.Length);
        return ms.ToArray();
    }

    static string Desenmarcar(byte[] salida)
    {
        Assert.True(salida.Length >= 4);
        // The prefix must equal the remaining byte count, so the output holds exactly one frame.
        Assert.Equal(salida.Length - 4, BitConverter.ToInt32(salida, 0));
        return Encoding.UTF8.GetString(salida, 4, salida.Length - 4);
    }

    [Fact]
    public void PingImprimeLaVersionYUnComandoDesconocidoElUso()
    {
        // Given as a command-line argument, ping answers in plain text with no frame.
        Assert.Equal("{\"ok\":true,\"versionHost\":\"1.1.0\"}", Ejecutar("ping").texto.Trim());
        Assert.StartsWith("Uso: zensadex-chat.exe [instalar|actualizar|ping]", Ejecutar("otra-cosa").texto);
    }

    [Fact]
    public void NativeMessagingRespondeUnMensajeEnmarcado()
    {
        const string origen = "chrome-extension://abc/";
        // An origin as the only argument puts the host in native messaging mode, where it reads a
        // frame from stdin.
        Resultado r = Ejecutar(origen, Enmarcar("{\"tipo\":\"ping\"}"));
        Assert.Equal(0, r.codigo);
        Assert.Equal("{\"ok\":true,\"versionHost\":\"1.1.0\"}", Desenmarcar(r.salida));

        r = Ejecutar(origen, Enmarcar("{\"tipo\":\"borrar\"}"));
        Assert.Equal("{\"ok\":false,\"error\":\"Tipo de mensaje desconocido: borrar\"}", Desenmarcar(r.salida));

        // stdin se cierra antes de un marco completo: sin respuesta y codigo 0
        byte[] corto = Enmarcar("{\"tipo\":\"ping\"}");
        // Five bytes are sent: the whole 4-byte length plus only the first byte of the body.
        r = Ejecutar(origen, new[] { corto[0], corto[1], corto[2], corto[3], corto[4] });
        Assert.Equal(0, r.codigo);
        Assert.Empty(r.salida);
    }

    [Fact]
    public void InstalarDespliegaLaExtensionYRegistraLosTresNavegadores()
    {
        string carpeta;
        string url = ServirMuestra(out carpeta);
        Resultado r = Ejecutar("instalar", null, url);
        Assert.Equal(0, r.codigo);
        Assert.Contains("Zensadex instalado.", r.texto);

        string ext = Path.Combine(DirApp, "Extension");
        Assert.Equal(File.ReadAllText(Path.Combine(carpeta, "fondo.js")), File.ReadAllText(Path.Combine(ext, "fondo.js")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(ext, "version.txt")));
        Assert.Contains("\"urlBase\":\"" + url + "\"", File.ReadAllText(Path.Combine(DirApp, "Host", "config.json")));
        string manifest = Path.Combine(DirApp, "Host", "com.zensadex.actualizador.json");
        Assert.Contains("\"path\":\"" + Path.Combine(DirApp, "Host", "zensadex-chat.exe") + "\"", File.ReadAllText(manifest));
        // Each browser key is a values.xml file under the registry folder inside HOME, and each
        // must name the manifest path.
        foreach (string navegador in new[] { "google/chrome", "microsoft/edge", "bravesoftware/brave" })
        {
            string valores = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", navegador,
                "nativemessaginghosts", "com.zensadex.actualizador", "values.xml");
            Assert.Contains(manifest, File.ReadAllText(valores));
        }
    }

    [Fact]
    public void ActualizarAplicaUnaVersionNuevaYLuegoNoCambiaNada()
    {
        string carpeta;
        string url = ServirMuestra(out carpeta);
        Assert.Equal(0, Ejecutar("instalar", null, url).codigo);
        // The served copy is changed after installing, so the next update finds version 2.0.0 and
        // a new file.
        File.WriteAllText(Path.Combine(carpeta, "manifest.json"), "{\"version\":\"2.0.0\"}");
        File.WriteAllText(Path.Combine(carpeta, "nuevo.js"), "// 2.0.0");

        string hostExe = Path.Combine(DirApp, "Host", "zensadex-chat.exe");
        // The deployed copy of the host is run, not the build output.
        Assert.Equal("{\"ok\":true,\"aplicada\":true,\"version\":\"2.0.0\",\"anterior\":\"1.0.0\"}", Ejecutar(hostExe, "actualizar").texto.Trim());
        Assert.True(File.Exists(Path.Combine(DirApp, "Extension", "nuevo.js")));
        Assert.False(Directory.Exists(Path.Combine(DirApp, "Extension.backup")));
        // A second run with nothing newer reports no changes.
        Assert.Contains("\"motivo\":\"sin-cambios\"", Ejecutar(hostExe, "actualizar").texto);
    }

    [Fact]
    public void UnZipConOtroSha256NoTocaLaExtension()
    {
        string carpeta;
        Assert.Equal(0, Ejecutar("instalar", null, ServirMuestra(out carpeta)).codigo);
        // The first server is killed before Servir replaces servidor, since Dispose only kills the
        // last one.
        servidor.Kill();

        string malo = Path.Combine(home, "malo");
        Directory.CreateDirectory(Path.Combine(malo, "extension"));
        File.WriteAllText(Path.Combine(malo, "extension", "extension.zip"), "no es el zip anunciado");
        // -u turns off output buffering so the startup line with the address reaches the pipe
        // right away.
        string url = Servir("-u -m http.server 0 --bind 127.0.0.1 --directory \"" + malo + "\"");
        // version.json is written after the server starts because it must contain the server's own
        // URL.
        File.WriteAllText(Path.Combine(malo, "extension", "version.json"),
            "{\"version\":\"9.9.9\",\"sha256\":\"" + new string('0', 64) + "\",\"zip\":{\"url\":\"" + url + "/extension/extension.zip\"}}");

        // instalar de nuevo hacia ese servicio: la descarga falla y el instalador termina con 1
        Resultado r = Ejecutar("instalar", null, url);
        Assert.Equal(1, r.codigo);
        Assert.Contains("{\"ok\":false,\"error\":\"El ZIP descargado no supera la validacion sha256", r.texto);
        string ext = Path.Combine(DirApp, "Extension");
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(ext, "version.txt")));
        // The sorted names must match exactly, so the failed update may leave no stray files in
        // the extension folder.
        string[] archivos = Array.ConvertAll(Directory.GetFiles(ext), Path.GetFileName);
        Array.Sort(archivos, StringComparer.Ordinal);
        Assert.Equal(new[] { "fondo.js", "manifest.json", "version.txt" }, archivos);
    }

    [Fact]
    public void ActualizarSinConfigJsonInformaHostSinConfiguracion()
    {
        // The new HOME has no config.json, because nothing was installed in it.
        Assert.Contains("Host sin configuracion", Ejecutar("actualizar").texto);
    }
}
