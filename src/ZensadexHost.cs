/*
 * Installs and runs a browser native-messaging host that keeps an unpacked extension folder up to
 * date. Main picks a mode from its first argument. A browser-origin argument reads one
 * length-prefixed JSON message from stdin, passes it to Procesar and writes one framed reply.
 * "instalar", or no argument at all, runs Instalar, while "actualizar" and "ping" feed a fixed
 * JSON message to Procesar and print the reply. Instalar copies the executable into a per-user
 * Host folder, writes config.json and the host manifest beside it, registers the manifest under
 * three browser registry keys, then launches that copy with "actualizar" so the first download
 * runs through the same update path. JSON is built by string concatenation and read back with
 * regular expressions, not with a parser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// zensadex-chat.exe — actualizador y host nativo de la extensión Zensadex.
///
/// Modos de uso (auto-detectados):
///   1. zensadex-chat.exe chrome-extension://ID/   → modo NATIVE MESSAGING.
///      chrome.runtime.connectNative lanza el exe con eso en args y habla
///      por stdin/stdout con framing de 4 bytes (uint32 LE + JSON UTF-8).
///   2. zensadex-chat.exe instalar (o sin argumentos) → instala exe + manifest + registro de navegadores.
///   3. zensadex-chat.exe actualizar → descarga zip y versión, reemplaza la carpeta, imprime JSON a stdout.
///   4. zensadex-chat.exe ping → imprime la versión del host.
/// </summary>
public static class ZensadexHost
{
    /// <summary>
    /// Reported by ping and appended to the User-Agent of every HTTP request this host makes.
    /// </summary>
    const string VERSION_HOST = "1.1.0";
    const string NOMBRE_APP = "Zensadex";
    const string NOMBRE_EXE = "zensadex-chat.exe";
    /// <summary>
    /// Base timeout for fetching version.json; the zip download uses six times this value, 120000
    /// ms.
    /// </summary>
    const int TIMEOUT_MS = 20000;

    // ── constantes propias del producto
    const string HOST_NAME = "com.zensadex.actualizador";
    /// <summary>
    /// Written into the manifest's allowed_origins, which limits which extension origin the browser
    /// will let launch this host.
    /// </summary>
    const string EXTENSION_ID = "__EXTENSION_ID__";
    /// <summary>
    /// Fallback used by Instalar only when ZENSADEX_URL_BASE is unset or empty; the chosen value is
    /// stored in config.json at install time and read from there afterwards.
    /// </summary>
    const string URL_BASE_DEFAULT = "https://extension.example";

    /// <summary>
    /// Every install path derives from the per-user LocalApplicationData folder, so nothing here
    /// needs elevation and each Windows user gets a separate copy.
    /// </summary>
    static string DirApp()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NOMBRE_APP);
    }

    /// <summary>
    /// Host holds the executable, config.json and the manifest; Extension (below) is the unpacked
    /// extension folder that the update replaces as a whole.
    /// </summary>
    static string DirHost()
    {
        return Path.Combine(DirApp(), "Host");
    }

    static string DirExtension()
    {
        return Path.Combine(DirApp(), "Extension");
    }

    /// <summary>
    /// STA is required because Instalar can show a WinForms dialog and that dialog calls
    /// Clipboard.SetText.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // forzar TLS 1.2 para que HttpWebRequest no caiga a protocolos viejos
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The origin prefix is checked first, case-insensitively, so a browser launch is never
            // read as a CLI command; only args[0] is inspected and any further arguments are
            // ignored.
            if (args.Length > 0 && args[0].StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
            {
                // El navegador pasa 'chrome-extension://ID/' como primer argumento.
                // Se procesa un solo mensaje y se responde.
                string mensaje = LeerMensaje();
                // A closed stdin, a short read or an out-of-range length gives null, and the
                // process exits 0 without writing any reply.
                if (mensaje == null) return 0;
                // Only one message is handled per process, so each browser connection gets exactly
                // one framed reply.
                string respuesta = Procesar(mensaje);
                EscribirMensaje(respuesta);
                return 0;
            }
            else if (args.Length > 0)
            {
                if (args[0] == "instalar") { return Instalar(true); }
                // CLI modes reuse Procesar with a hand-built message, so the printed JSON has the
                // same shape as the native reply but goes out as plain text without a length
                // prefix.
                if (args[0] == "actualizar") { Console.WriteLine(Procesar("{\"tipo\":\"actualizar\"}")); return 0; }
                if (args[0] == "ping") { Console.WriteLine(Procesar("{\"tipo\":\"ping\"}")); return 0; }
                Console.WriteLine("Uso: zensadex-chat.exe [instalar|actualizar|ping]");
                Console.WriteLine("Sin argumentos instala (doble clic).");
                return 0;
            }
            // Reached with no arguments at all, for example on a double-click, and installs with
            // the result dialog.
            return Instalar(true);
        }
        catch (Exception ex)
        {
            // The error goes out through EscribirMensaje, so it carries the 4-byte length prefix
            // in every mode, and the process returns 1.
            EscribirMensaje(Json("ok", false) + ",\"error\":\"" + Escape(ex.Message) + "\"}");
            return 1;
        }
    }

    // ───────────────────────── INSTALAR ─────────────────────────

    /// <param name="conDialogo">Si es true muestra una ventana de resultado con botón para abrir el navegador.
    ///  Con false se abre directamente la página de extensiones del navegador.</param>
    static int Instalar(bool conDialogo)
    {
        // Besides holding the dialog text, a value starting with "ERROR" is how algoFallo later
        // recognises an exception during installation.
        string dialogoMsg = "";   // texto para el dialogo que ve el cliente
        // Set only when the child "actualizar" run reports ok:false; a non-empty value switches
        // the dialog to the failure text.
        string errDescarga = "";

        try
        {
            // 1. carpetas
            Directory.CreateDirectory(DirHost());
            Directory.CreateDirectory(DirExtension());

            // 2. copiar este exe a Host\zensadex-chat.exe (ruta estable para el registro)
            // Asi el registro no depende de la carpeta donde el cliente bajo el .exe (Descargas, Escritorio, etc.)
            string origen = Assembly.GetExecutingAssembly().Location;
            string destino = Path.Combine(DirHost(), NOMBRE_EXE);
            // The full-path comparison skips the copy when the installed Host copy is itself being
            // rerun, so the file is never copied onto itself.
            if (!string.Equals(Path.GetFullPath(origen), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            {
                // If the copy fails, destino falls back to the running file, so the manifest and
                // the child process point at an executable that exists.
                try { File.Copy(origen, destino, true); } catch { destino = origen; }
            }
            // borra el exe antiguo 'zensadex-host.exe' si quedó de una instalación anterior
            try
            {
                string legacy = Path.Combine(DirHost(), "zensadex-host.exe");
                if (File.Exists(legacy)) File.Delete(legacy);
            }
            catch { }

            // 3. config.json
            string cfgPath = Path.Combine(DirHost(), "config.json");
            // Backslashes are doubled so the Windows path is a valid JSON string, e.g. C:\Users\a
            // becomes C:\\Users\\a; Campo later returns it in that doubled form.
            string carpetaEsc = DirExtension().Replace("\\", "\\\\");
            // la direccion del servicio sale de ZENSADEX_URL_BASE si esta definida
            string urlBase = Environment.GetEnvironmentVariable("ZENSADEX_URL_BASE");
            if (string.IsNullOrEmpty(urlBase)) urlBase = URL_BASE_DEFAULT;
            string cfg = "{\"urlBase\":\"" + urlBase + "\",\"carpetaExtension\":\"" + carpetaEsc + "\"}";
            // config.json is rewritten on every install, so changing ZENSADEX_URL_BASE and
            // reinstalling changes the service address the updater uses.
            File.WriteAllText(cfgPath, cfg, Encoding.UTF8);

            // 4. manifest + registro (3 navegadores, HKCU = no necesita admin)
            string manifestPath = Path.Combine(DirHost(), HOST_NAME + ".json");
            string exeEsc = destino.Replace("\\", "\\\\");
            // The manifest names the installed executable as a stdio host; its path gets the same
            // backslash doubling as the config.
            string manifest = "{\"name\":\"" + HOST_NAME + "\",\"description\":\"Actualizador de la extension " + NOMBRE_APP + "\",\"path\":\"" + exeEsc +
                              "\",\"type\":\"stdio\",\"allowed_origins\":[\"chrome-extension://" + EXTENSION_ID + "/\"]}";
            File.WriteAllText(manifestPath, manifest, Encoding.UTF8);
            // Each registration swallows its own failure, so installation continues even if no
            // browser key could be written.
            RegistrarHostNativo("Google", "Chrome", manifestPath);
            RegistrarHostNativo("Microsoft", "Edge", manifestPath);
            RegistrarHostNativo("BraveSoftware", "Brave", manifestPath);

            // 5. descargar y desplegar la extensión una vez, al instalar, ejecutando el exe instalado con 'actualizar'.
            //    No es fatal: si falla, se informa en el dialogo.
            try
            {
                // The child reads config.json from its own directory (see CargarConfig), so
                // launching the copy in Host is what lets it find the file just written; stdout is
                // redirected to capture its JSON reply.
                var psi = new ProcessStartInfo(destino, "actualizar") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                var p = Process.Start(psi);
                if (p != null)
                {
                    // Output is read to the end before waiting, so the child cannot block on a
                    // full pipe; WaitForExit(120000) then caps the wait once its output has
                    // closed.
                    string salida = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(120000);
                    Console.WriteLine(salida.Trim());
                    // Failure is detected by the compact "ok":false text that Json produces; the
                    // regex captures the error up to the first double quote.
                    if (salida.Contains("\"ok\":false"))
                    {
                        var mErr = Regex.Match(salida, "\"error\":\"([^\"]*)\"");
                        errDescarga = mErr.Success ? mErr.Groups[1].Value : "el servidor rechazo la descarga";
                    }
                }
            }
            catch (Exception exD)
            {
                // A failure to start the child only prints a warning and leaves errDescarga empty,
                // so this case takes the success branch below.
                Console.WriteLine("AVISO: no se pudo desplegar la extension: " + exD.Message);
            }

            if (errDescarga != "")
            {
                dialogoMsg = "La extensión NO se pudo descargar:\n\n" + errDescarga + "\n\nEl instalador quedó listo. Verifica que el servidor de Zensadex esté actualizado e intenta de nuevo (doble clic).";
                Console.WriteLine("AVISO: la extension no se descargo (" + errDescarga + ")");
            }
            else
            {
                dialogoMsg = "Zensadex se instaló correctamente.\n\nÚLTIMO PASO (una sola vez): en chrome://extensions activa 'Modo de desarrollador' y elige 'Cargar descomprimida' apuntando a esa carpeta.";
                Console.WriteLine("Zensadex instalado.");
                Console.WriteLine("Carpeta extension: " + DirExtension());
            }
        }
        catch (Exception ex)
        {
            dialogoMsg = "ERROR al instalar Zensadex:\n\n" + ex.Message + "\n\nSi el antivirus borró el archivo, agrégalo como excepción e intenta de nuevo.";
            Console.WriteLine("ERROR de instalacion: " + ex.Message);
        }

        // True after an install exception or a reported download error; it picks the dialog style,
        // whether the path is shown, and the exit code 1 or 0.
        bool algoFallo = dialogoMsg.StartsWith("ERROR") || (errDescarga != "");
        if (conDialogo)
        {
            // El dialogo propio muestra el resultado y ofrece un boton para abrir chrome://extensions.
            bool verExtensiones = Preguntar(dialogoMsg, algoFallo, algoFallo ? null : DirExtension());
            if (verExtensiones) AbrirExtensionesDelNavegador();
        }
        else
        {
            // Opens the browser without asking; Main always passes true, so this branch runs only
            // for other callers.
            AbrirExtensionesDelNavegador();
        }
        return algoFallo ? 1 : 0;
    }

    /// <summary>Dialogo de resultado con la identidad Zensadex y los botones utiles.</summary>
    static bool Preguntar(string texto, bool esError, string rutaExtension)
    {
        // If the form cannot be created or shown, the text is printed to the console instead and
        // true is returned, so the browser still gets opened.
        try
        {
            using (var v = new VentanaResultado(texto, esError, rutaExtension))
            {
                v.ShowDialog();
                // True only if the open-browser button was clicked; Cerrar, Escape or the
                // title-bar close leave it false.
                return v.AbrirNavegador;
            }
        }
        catch
        {
            Console.WriteLine(texto);
            return true; // ante la duda, el navegador es la accion que desbloquea el paso manual
        }
    }

    /// <summary>
    /// Registra el manifest del host nativo para el navegador dado.
    /// HKCU no requiere elevación.
    /// </summary>
    static void RegistrarHostNativo(string fabricante, string navegador, string manifestPath)
    {
        try
        {
            // Opens the existing key or creates it
            // (Software\vendor\browser\NativeMessagingHosts\host name) and sets its default value
            // to the manifest path, which is how that browser finds the host; reinstalling
            // overwrites the value.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\" + fabricante + "\\" + navegador + "\\NativeMessagingHosts\\" + HOST_NAME))
            {
                key.SetValue("", manifestPath);
            }
        }
        catch
        {
            // si falla el registro para este navegador, se omite sin error
        }
    }

    static void AbrirExtensionesDelNavegador()
    {
        // intenta abrir el primer navegador compatible que exista — no falla si no hay ninguno
        string[] candidatos = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveSoftware\\Brave-Browser\\Application\\brave.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BraveSoftware\\Brave-Browser\\Application\\brave.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe")
        };
        // Candidate order is the preference order; the first file that exists and starts ends the
        // search, and a start failure falls through to the next candidate.
        foreach (string c in candidatos)
        {
            if (File.Exists(c))
            {
                try
                {
                    // The browser executable gets the extensions page address as its only
                    // argument.
                    Process.Start(c, "chrome://extensions");
                    Console.WriteLine("Se abrio " + Path.GetFileNameWithoutExtension(c) + " en chrome://extensions.");
                    Console.WriteLine("Ultimo paso (una sola vez): activa el 'Modo de desarrollador' y elige");
                    Console.WriteLine("  'Cargar descomprimida' apuntando a: " + DirExtension());
                    return;
                }
                catch { }
            }
        }
        // Reached when no candidate exists or none could be started; it only prints the manual
        // steps.
        Console.WriteLine("Abre tu navegador en chrome://extensions, activa el 'Modo de desarrollador' y");
        Console.WriteLine("elige 'Cargar descomprimida' apuntando a: " + DirExtension());
    }

    // ───────────────────────── MENSAJES (NATIVE O ACTUALIZAR) ─────────────────────────

    static string Procesar(string mensaje)
    {
        try
        {
            // Campo takes the first "tipo" key anywhere in the message text, nested or not; a
            // missing key gives "" and ends at the unknown-type error.
            string tipo = Campo(mensaje, "tipo");
            if (tipo == "ping")
            {
                return Json("ok", true) + ",\"versionHost\":\"" + VERSION_HOST + "\"}";
            }
            if (tipo == "actualizar")
            {
                Config c = CargarConfig();
                // Config fields default to "", so a missing config.json or a missing key lands in
                // these errors rather than throwing.
                if (c.urlBase == "") return ErrorJson("Host sin configuracion (falta urlBase en config.json)");
                if (c.carpetaExtension == "") return ErrorJson("Host sin configuracion (falta carpetaExtension en config.json)");

                // TrimEnd('/') means a base with or without a trailing slash yields exactly one
                // slash before extension/version.json.
                string urlVer = c.urlBase.TrimEnd('/') + "/extension/version.json";
                string vj = HttpGet(urlVer, TIMEOUT_MS);
                string versionNew = Campo(vj, "version");
                string sha = Campo(vj, "sha256");
                string urlZip = CampoAnidado(vj, "zip", "url");
                // All three fields must be present before any local file is touched; zip.url is
                // read with CampoAnidado because it sits inside a nested object.
                if (versionNew == "" || sha == "" || urlZip == "")
                    return ErrorJson("Respuesta version.json invalida desde el servicio");

                // The installed version is read from the extension's manifest.json, not from the
                // version.txt this method writes.
                string manifiestoPath = Path.Combine(c.carpetaExtension, "manifest.json");
                string versionOld = "";
                if (File.Exists(manifiestoPath))
                    versionOld = Campo(File.ReadAllText(manifiestoPath, Encoding.UTF8), "version");

                // Plain string equality: any difference, even a lower remote version such as local
                // 1.4.0 against remote 1.3.9, triggers a full replacement.
                if (versionOld == versionNew)
                    return Json("ok", true) + ",\"aplicada\":false,\"version\":\"" + versionNew + "\",\"motivo\":\"sin-cambios\"}";

                // Reemplazar la carpeta completa de la extension:
                //   nueva → Extension/ ; anterior → Extension.backup/ (se borra despues del exito)
                string padre = Path.GetDirectoryName(c.carpetaExtension.TrimEnd('\\'));
                // Trailing backslashes are stripped first so that a path ending in \Extension\
                // still yields its parent; temporary items go in that same parent so the later
                // moves stay inside one folder.
                if (string.IsNullOrEmpty(padre) || !Directory.Exists(padre))
                    return ErrorJson("No existe el directorio padre de la extension: " + padre);

                // GUID suffixes give each run fresh names for the temporary zip and extraction
                // folder.
                string zipTmp = Path.Combine(padre, ".zensadex-zip-tmp-" + Guid.NewGuid().ToString("N") + ".zip");
                string carpetaNueva = Path.Combine(padre, ".zensadex-nueva-" + Guid.NewGuid().ToString("N"));
                try
                {
                    // The hash is checked before extraction, so a mismatch returns an error with
                    // the current extension folder untouched; the finally block deletes the zip on
                    // every exit, including that early return.
                    HttpDownload(urlZip, zipTmp, TIMEOUT_MS * 6);
                    string shaReal = Sha256DeArchivo(zipTmp);
                    if (!string.Equals(shaReal, sha, StringComparison.OrdinalIgnoreCase))
                        return ErrorJson("El ZIP descargado no supera la validacion sha256 (esperado " + sha + ", real " + shaReal + ")");

                    Directory.CreateDirectory(carpetaNueva);
                    // Extraction goes into a freshly created, empty folder, so existing entries
                    // cannot clash with the archive's files.
                    ZipFile.ExtractToDirectory(zipTmp, carpetaNueva);
                }
                finally
                {
                    try { if (File.Exists(zipTmp)) File.Delete(zipTmp); } catch { }
                }

                // The backup is a sibling named with a .backup suffix; an old one is removed first
                // because Directory.Move fails when the destination exists.
                string carpetaBackup = c.carpetaExtension + ".backup";
                if (Directory.Exists(carpetaBackup)) Directory.Delete(carpetaBackup, true);
                // On a first install there is no current folder, so nothing is moved and no backup
                // exists.
                if (Directory.Exists(c.carpetaExtension))
                    Directory.Move(c.carpetaExtension, carpetaBackup);

                try
                {
                    // With the old folder moved aside, the extracted folder takes the extension
                    // path by rename, without copying file by file.
                    Directory.Move(carpetaNueva, c.carpetaExtension);
                }
                catch
                {
                    // rollback: si quedo roto devolvemos el backup
                    if (!Directory.Exists(c.carpetaExtension) && Directory.Exists(carpetaBackup))
                        Directory.Move(carpetaBackup, c.carpetaExtension);
                    throw;
                }

                // exito: limpiar backup y carpeta temporal
                if (Directory.Exists(carpetaBackup)) Directory.Delete(carpetaBackup, true);
                try { if (Directory.Exists(carpetaNueva)) Directory.Delete(carpetaNueva, true); } catch { }

                // guarda la version aplicada en version.txt
                try { File.WriteAllText(Path.Combine(c.carpetaExtension, "version.txt"), versionNew, Encoding.UTF8); }
                catch { /* nunca bloquear por version.txt */ }

                // "anterior" holds the previous manifest version, which is empty on a first
                // install.
                return Json("ok", true) + ",\"aplicada\":true,\"version\":\"" + versionNew + "\",\"anterior\":\"" + versionOld + "\"}";
            }
            return ErrorJson("Tipo de mensaje desconocido: " + tipo);
        }
        catch (Exception ex)
        {
            // Network, file and zip exceptions all end here as an ok:false reply with the
            // exception message.
            return ErrorJson(ex.Message);
        }
    }

    /// <summary>
    /// Both fields start as "", so callers test for empty strings rather than null.
    /// </summary>
    class Config
    {
        public string urlBase = "";
        public string carpetaExtension = "";
    }

    static Config CargarConfig()
    {
        Config c = new Config();
        // The path is the running executable's own directory, not DirHost, so only a copy that
        // sits beside config.json finds its settings.
        string cfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        if (File.Exists(cfgPath))
        {
            string txt = File.ReadAllText(cfgPath, Encoding.UTF8);
            c.urlBase = Campo(txt, "urlBase");
            c.carpetaExtension = Campo(txt, "carpetaExtension");
        }
        return c;
    }

    static string HttpGet(string url, int timeoutMs)
    {
        // GetResponse throws WebException on error statuses, so HTTP failures surface as
        // exceptions that Procesar turns into ok:false.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET";
        req.UserAgent = "Zensadex/" + VERSION_HOST;
        req.Timeout = timeoutMs;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            // The whole body is returned as one string for Campo and CampoAnidado to search.
            return sr.ReadToEnd();
        }
    }

    static void HttpDownload(string url, string destino, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET";
        req.UserAgent = "Zensadex/" + VERSION_HOST;
        // Timeout covers waiting for the response; reading the body is governed by the request's
        // ReadWriteTimeout, which this method leaves at its default.
        req.Timeout = timeoutMs;
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        using (Stream input = resp.GetResponseStream())
        using (FileStream fs = new FileStream(destino, FileMode.Create, FileAccess.Write))
        {
            // The body streams straight to disk; FileMode.Create truncates any existing file at
            // that path.
            input.CopyTo(fs);
        }
    }

    static string Json(string clave, bool valor)
    {
        // Returns an unclosed object such as {"ok":true; each caller appends its remaining fields
        // and the closing brace.
        return "{\"" + clave + "\":" + (valor ? "true" : "false");
    }

    static string ErrorJson(string msg)
    {
        return Json("ok", false) + ",\"error\":\"" + Escape(msg) + "\"}";
    }

    static string Escape(string s)
    {
        if (s == null) return "";
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again; e.g. a"b\ becomes a\"b\\. Newlines become spaces and other
        // control characters pass through.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
    }

    /// <summary>
    /// Extrae el valor de una clave del JSON con regex simple.
    /// Acepta el valor con o sin comillas. Devuelve vacio si no se encuentra.
    /// </summary>
    static string Campo(string json, string clave)
    {
        // The capture stops at the first quote, comma or closing brace, so it works for simple
        // strings, numbers and booleans: "version": "1.2.0" gives 1.2.0 and "ok":true gives true,
        // but a value containing a comma is cut at it. The first match in the text wins, whatever
        // its nesting.
        string patron = "\"" + clave + "\"\\s*:\\s*\"?([^\",}]*)\"?";
        Match m = Regex.Match(json, patron);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>
    /// Versión de Campo para un primer nivel cuyo valor es un objeto del que necesitamos una clave interna.
    /// Caso uso: zip.url, donde el valor de "zip" es un objeto y queremos el string dentro de "url".
    /// </summary>
    static string CampoAnidado(string json, string clave1, string clave2)
    {
        // [^}]* means clave2 must appear before the first closing brace after clave1's opening
        // brace: {"zip":{"size":10,"url":"a.zip"}} gives a.zip, but a nested object placed before
        // url stops the match.
        string patron = "\"" + clave1 + "\"\\s*:\\s*\\{[^}]*\"" + clave2 + "\"\\s*:\\s*\"([^\"]*)\"";
        Match m = Regex.Match(json, patron);
        return m.Success ? m.Groups[1].Value : "";
    }

    static string Sha256DeArchivo(string ruta)
    {
        using (FileStream fs = File.OpenRead(ruta))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            // Produces 64 lowercase hex characters; Procesar compares it case-insensitively
            // against the published hash.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // ── Native Messaging framing: 4 bytes LE uint32 length + UTF-8 JSON

    static string LeerMensaje()
    {
        Stream stdin = Console.OpenStandardInput();
        byte[] lenBuf = new byte[4];
        int leidos = LeerExacto(stdin, lenBuf, 4);
        if (leidos < 4) return null;
        // BitConverter uses machine byte order, which on little-endian Windows matches the
        // browser's prefix; the length is read as signed, so a prefix above int.MaxValue comes out
        // negative and is rejected along with anything over 10 MiB.
        int len = BitConverter.ToInt32(lenBuf, 0);
        if (len <= 0 || len > 10 * 1024 * 1024) return null;
        byte[] body = new byte[len];
        // A body shorter than the announced length is treated like no message at all.
        if (LeerExacto(stdin, body, len) < len) return null;
        return Encoding.UTF8.GetString(body);
    }

    static int LeerExacto(Stream s, byte[] buf, int total)
    {
        int acumulado = 0;
        while (acumulado < total)
        {
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until total
            // is reached or the stream ends, and the short count lets callers detect truncation.
            int leido = s.Read(buf, acumulado, total - acumulado);
            if (leido <= 0) break;
            acumulado += leido;
        }
        return acumulado;
    }

    static void EscribirMensaje(string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // The prefix is the UTF-8 byte count, not the character count; "ñ", for example, counts as
        // 2 bytes.
        byte[] len = BitConverter.GetBytes(body.Length);
        Stream stdout = Console.OpenStandardOutput();
        stdout.Write(len, 0, 4);
        stdout.Write(body, 0, body.Length);
        // Flushing sends the frame before the process returns and exits.
        stdout.Flush();
    }
}

/// <summary>Dialogo propio de la instalacion: identidad Zensadex, un boton que abre el navegador y controles utiles.</summary>
class VentanaResultado : Form
{
    static readonly Color CELESTE = Color.FromArgb(0, 157, 254);
    static readonly Color CELESTE_HOVER = Color.FromArgb(0, 132, 214);
    static readonly Color GRIS_TEXTO = Color.FromArgb(64, 64, 64);
    static readonly Color GRIS_SUAVE = Color.FromArgb(120, 120, 120);
    /// <summary>
    /// Read by Preguntar after ShowDialog returns; only the open-browser button sets it.
    /// </summary>
    public bool AbrirNavegador = false;

    public VentanaResultado(string texto, bool esError, string rutaExtension)
    {
        Text = "Zensadex — " + (esError ? "Instalación incompleta" : "Instalación completada");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);
        // If the icon cannot be extracted, the window keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // ── franja de marca en celeste, arriba
        var banda = new Panel();
        banda.Dock = DockStyle.Top;
        banda.Height = 88;
        banda.BackColor = CELESTE;
        Controls.Add(banda);

        var logo = new PictureBox();
        logo.Size = new Size(52, 52);
        logo.Location = new Point(20, 18);
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        try
        {
            // A missing "logo.png" resource gives a null stream and an empty picture box; the
            // image is cloned because an Image loaded from a stream depends on that stream, which
            // the using block disposes.
            using (var s = typeof(VentanaResultado).Assembly.GetManifestResourceStream("logo.png"))
            {
                if (s != null) using (var img = Image.FromStream(s)) logo.Image = (Image)img.Clone();
            }
        }
        catch { }
        banda.Controls.Add(logo);

        var marca = new Label();
        marca.Text = "Zensadex";
        marca.Font = new Font("Segoe UI", 17, FontStyle.Bold);
        marca.ForeColor = Color.White;
        marca.AutoSize = true;
        marca.Location = new Point(88, 16);
        banda.Controls.Add(marca);

        var sub = new Label();
        sub.Text = "Actualizador de la extensión";
        sub.Font = new Font("Segoe UI", 9.5f);
        sub.ForeColor = Color.FromArgb(235, 255, 255, 255);
        sub.AutoSize = true;
        sub.Location = new Point(89, 52);
        banda.Controls.Add(sub);

        // y is the running vertical position for each row; it starts 20 px below the 88 px band.
        int y = 108;

        // The plain layout is used for errors and whenever no extension path was supplied.
        if (esError || string.IsNullOrEmpty(rutaExtension))
        {
            // Mensaje de estado simple, con texto que se adapta
            var lbl = new Label();
            lbl.Text = texto.Replace("\n", "\r\n");
            lbl.ForeColor = GRIS_TEXTO;
            lbl.Font = new Font("Segoe UI", 10);
            lbl.Location = new Point(26, y);
            // altura multilinea segun el contenido
            Size medido = TextRenderer.MeasureText(lbl.Text, lbl.Font, new Size(438, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            // Measuring at width 438 with unbounded height makes the label exactly as tall as its
            // wrapped text.
            lbl.Size = new Size(438, medido.Height);
            Controls.Add(lbl);
            y += lbl.Height;
        }
        else
        {
            // Éxito: título, ruta de la extensión con botón para copiarla e instrucciones.
            string[] partes = texto.Split(new string[] { "\n\n" }, 2, StringSplitOptions.None);
            var titulo = new Label();
            // Splitting at the first blank line, with a limit of two parts, puts the first
            // paragraph in the bold title and everything after it into the instructions label.
            titulo.Text = partes[0];
            titulo.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            titulo.ForeColor = Color.FromArgb(30, 30, 30);
            titulo.Location = new Point(26, y);
            titulo.Size = new Size(438, 24);
            Controls.Add(titulo);
            y += 28;

            var etiqueta = new Label();
            etiqueta.Text = "Extensión lista en:";
            etiqueta.Font = new Font("Segoe UI", 9.5f);
            etiqueta.ForeColor = GRIS_SUAVE;
            etiqueta.AutoSize = true;
            etiqueta.Location = new Point(26, y + 4);
            Controls.Add(etiqueta);
            y += 26;

            // Botón para copiar la ruta exacta de la extensión al portapapeles.
            var copiar = new Button();
            copiar.Text = "Copiar ruta";
            copiar.FlatStyle = FlatStyle.Flat;
            copiar.FlatAppearance.BorderColor = CELESTE;
            copiar.FlatAppearance.BorderSize = 1;
            copiar.BackColor = Color.White;
            copiar.ForeColor = CELESTE;
            copiar.Cursor = Cursors.Hand;
            copiar.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 245, 255);
            var medidaCopiar = TextRenderer.MeasureText("Copiar ruta", copiar.Font);
            var medidaCopiado = TextRenderer.MeasureText("¡Copiada!", copiar.Font);
            // The button is sized for the longer of its two captions, so it keeps its width when
            // the text switches to the confirmation.
            int anchoBoton = Math.Max(medidaCopiar.Width, medidaCopiado.Width) + 36;
            copiar.Size = new Size(anchoBoton, 32);
            // Right-aligned at x=464, the same right edge as the 438-wide rows that start at x=26.
            copiar.Location = new Point(464 - anchoBoton, y);
            Controls.Add(copiar);

            var tbRuta = new TextBox();
            tbRuta.Text = rutaExtension;
            tbRuta.ReadOnly = true;
            tbRuta.BorderStyle = BorderStyle.FixedSingle;
            tbRuta.BackColor = Color.FromArgb(248, 248, 248);
            tbRuta.ForeColor = Color.FromArgb(30, 30, 30);
            tbRuta.Font = new Font("Consolas", 9);
            tbRuta.Location = new Point(26, y);
            // The text box fills the space from the left margin to the button, leaving an 8 px
            // gap.
            tbRuta.Width = copiar.Left - 26 - 8;
            tbRuta.Height = 32;
            tbRuta.Click += delegate { tbRuta.SelectAll(); };
            Controls.Add(tbRuta);

            // copiado stops a second timer from starting while the confirmation is shown; repeated
            // clicks still copy the path again.
            bool copiado = false;
            copiar.Click += delegate
            {
                try
                {
                    Clipboard.SetText(rutaExtension);
                    if (!copiado)
                    {
                        copiado = true;
                        copiar.Text = "¡Copiada!";
                        copiar.BackColor = CELESTE;
                        copiar.ForeColor = Color.White;
                        var t = new Timer();
                        t.Interval = 1600;
                        // After 1600 ms the timer stops itself and restores the caption and
                        // colours, so the next click shows the confirmation again.
                        t.Tick += delegate { t.Stop(); copiar.Text = "Copiar ruta"; copiar.BackColor = Color.White; copiar.ForeColor = CELESTE; copiado = false; };
                        t.Start();
                    }
                }
                catch { }
            };
            y += 44;

            // The instructions label appears only when text follows the title's blank line.
            if (partes.Length > 1 && partes[1].Trim() != "")
            {
                var lblInst = new Label();
                lblInst.Text = partes[1].Trim().Replace("\n", "\r\n");
                lblInst.Font = new Font("Segoe UI", 9.5f);
                lblInst.ForeColor = GRIS_SUAVE;
                lblInst.Location = new Point(26, y);
                Size medidoInst = TextRenderer.MeasureText(lblInst.Text, lblInst.Font, new Size(438, int.MaxValue), TextFormatFlags.WordBreak);
                lblInst.Size = new Size(438, medidoInst.Height);
                Controls.Add(lblInst);
                y += lblInst.Height;
            }
        }

        int botonesY = y + 16;

        // Cerrar SIEMPRE está — es el botón default (Enter) en un error, donde abrir el navegador no ayudaría.
        var btnCerrar = new Button();
        btnCerrar.Text = "Cerrar";
        btnCerrar.FlatStyle = FlatStyle.Flat;
        btnCerrar.FlatAppearance.BorderColor = Color.FromArgb(205, 205, 205);
        btnCerrar.FlatAppearance.BorderSize = 1;
        btnCerrar.BackColor = Color.White;
        btnCerrar.ForeColor = GRIS_TEXTO;
        btnCerrar.Cursor = Cursors.Hand;
        var medidaCerrar = TextRenderer.MeasureText(btnCerrar.Text, btnCerrar.Font);
        btnCerrar.Size = new Size(medidaCerrar.Width + 34, 36);
        // Cerrar is right-aligned at x=464; the open button, when shown, is placed 10 px to its
        // left.
        btnCerrar.Location = new Point(464 - btnCerrar.Width, botonesY);
        btnCerrar.Click += delegate { this.Close(); };
        Controls.Add(btnCerrar);
        // Escape closes through Cerrar, so AbrirNavegador stays false.
        CancelButton = btnCerrar;

        // The open-browser button exists only on success, since after a failed install there is
        // nothing to load yet.
        if (!esError)
        {
            var btnAbrir = new Button();
            btnAbrir.Text = "Abrir chrome://extensions";
            btnAbrir.FlatStyle = FlatStyle.Flat;
            btnAbrir.FlatAppearance.BorderSize = 0;
            btnAbrir.BackColor = CELESTE;
            btnAbrir.ForeColor = Color.White;
            btnAbrir.Cursor = Cursors.Hand;
            btnAbrir.FlatAppearance.MouseOverBackColor = CELESTE_HOVER;
            var medidaAbrir = TextRenderer.MeasureText(btnAbrir.Text, btnAbrir.Font);
            btnAbrir.Size = new Size(medidaAbrir.Width + 40, 36);
            btnAbrir.Location = new Point(btnCerrar.Left - btnAbrir.Width - 10, botonesY);
            btnAbrir.Click += delegate { AbrirNavegador = true; this.Close(); };
            Controls.Add(btnAbrir);
            // On success Enter opens the browser; on error it falls to Cerrar.
            AcceptButton = btnAbrir;
        }
        else
        {
            AcceptButton = btnCerrar;
        }

        // The height follows the last row, the 36 px buttons plus an 18 px bottom margin; the
        // width of 490 leaves 26 px to the right of the 464 edge.
        ClientSize = new Size(490, botonesY + 36 + 18);
    }
}
