/*
 * Holds the connector's fixed settings and file locations, a log capped at 200 lines, random and
 * HMAC helpers, and the saved configuration. Config.Cargar must run before any member reads
 * Config.D. It loads config.json, repairs missing or invalid fields, and saves once if it changed
 * anything. Every read or write of Config.D goes through Config.Cerrojo; C# locks are reentrant,
 * so a method that already holds it can call Guardar, which locks again. Pairing creates a random
 * token, stores only its HMAC under the configured secret, and replaces the six-digit code, so
 * each code pairs one device.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obdano.ConectorCaja
{
    internal static class App
    {
        public const string Version = "1.0.0";
        public const string Nombre = "Obdano Conector de Caja";
        public const int Puerto = 17777;
        /// <summary>
        /// 524288 bytes; the HTTP server rejects any Content-Length above this with 413 before it
        /// allocates the body.
        /// </summary>
        public const int MaxCuerpo = 512 * 1024;            // 512 KB
        /// <summary>
        /// Also the folder name under LocalApplicationData, so the config and the log sit together
        /// there.
        /// </summary>
        public const string NombreTarea = "BradaLia";
        /// <summary>
        /// The standard per-user Windows registry key whose values start programs at logon.
        /// </summary>
        public const string ClaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Recomputed on every read; nothing here creates the folder, so each writer calls
        /// Directory.CreateDirectory first.
        /// </summary>
        public static string Carpeta { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NombreTarea); } }
        public static string RutaConfig { get { return Path.Combine(Carpeta, "config.json"); } }
        public static string RutaLog { get { return Path.Combine(Carpeta, "conector.log"); } }

        // Orígenes que ya se pueden conectar.
        public static readonly string[] OrigenesBase = new[]
        {
            "https://app.example",
            "https://app-demo.example",
            "https://tienda.example",
            "https://www.tienda.example",
            "http://localhost:8080",
            "http://127.0.0.1:8080"
        };

        /// <summary>
        /// Callback that should run work on the UI thread; the default ignores its argument, so
        /// notices sent before it is replaced are dropped.
        /// </summary>
        public static Action<Action> EnUi = a => { };
    }

    /// <summary>
    /// Keeps the last 200 log lines in memory and rewrites the whole file on each message, so the
    /// file never holds more than 200 lines.
    /// </summary>
    internal static class Registro
    {
        static readonly object cerrojo = new object();
        static readonly List<string> lineas = new List<string>();
        /// <summary>
        /// Set as soon as loading starts, even if reading the file then fails, so the old file is
        /// read at most once per process.
        /// </summary>
        static bool cargado = false;

        public static void Info(string mensaje)
        {
            lock (cerrojo)
            {
                try
                {
                    Directory.CreateDirectory(App.Carpeta);
                    if (!cargado)
                    {
                        cargado = true;                     // recordar lo que ya hay, sin releer el archivo en cada mensaje
                        if (File.Exists(App.RutaLog))
                        {
                            var viejas = File.ReadAllLines(App.RutaLog, Encoding.UTF8);
                            // Keeps 199 old lines so that the buffer holds exactly 200 after the
                            // new message is added; a 500-line file contributes indices 301 to
                            // 499.
                            int desde = Math.Max(0, viejas.Length - 199);
                            for (int k = desde; k < viejas.Length; k++) lineas.Add(viejas[k]);
                        }
                    }
                    // Line breaks become spaces, so each message takes one line and the 200-line
                    // cap counts messages.
                    string limpio = (mensaje ?? "").Replace("\r", " ").Replace("\n", " ");
                    lineas.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + limpio);
                    while (lineas.Count > 200) lineas.RemoveAt(0);
                    File.WriteAllLines(App.RutaLog, lineas.ToArray(), new UTF8Encoding(false));
                }
                catch { /* el registro nunca debe tumbar el servicio */ }
            }
        }
    }

    internal static class Cripto
    {
        /// <summary>
        /// One shared generator; calls to GetBytes are serialized by locking on it.
        /// </summary>
        static readonly System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider();

        public static byte[] Bytes(int n)
        {
            var b = new byte[n];
            lock (rng) { rng.GetBytes(b); }
            return b;
        }

        public static string Aleatorio(int n)
        {
            // Base64url without padding: 32 bytes give 44 Base64 characters ending in one '=', so
            // 43 characters remain.
            return Convert.ToBase64String(Bytes(n)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string NuevoCodigo()
        {
            uint v;
            // 4294000000 is 4294 × 1000000, so the accepted values 0 to 4293999999 produce each
            // six-digit remainder exactly 4294 times; larger draws are drawn again.
            do { v = BitConverter.ToUInt32(Bytes(4), 0); } while (v >= 4294000000u); // sin sesgo de módulo
            // D6 pads with zeros, so 42 becomes "000042".
            return (v % 1000000u).ToString("D6");
        }

        /// <summary>
        /// Returns the 64-character lowercase hex HMAC-SHA256 of valor keyed with secreto; a null
        /// valor is hashed as empty text.
        /// </summary>
        public static string Hmac(string secreto, string valor)
        {
            using (var h = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(secreto)))
            {
                var b = h.ComputeHash(Encoding.UTF8.GetBytes(valor ?? ""));
                var s = new StringBuilder();
                foreach (var x in b) s.Append(x.ToString("x2"));
                return s.ToString();
            }
        }

        /// <summary>
        /// Does not stop at the first mismatch: differing lengths set d through the XOR, and every
        /// shared position is still compared. A null on either side gives false, so a missing code
        /// or hash never matches.
        /// </summary>
        public static bool Iguales(string a, string b)
        {
            if (a == null || b == null) return false;
            int d = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }
    }

    /// <summary>
    /// Stored record of a paired device; it keeps only the HMAC of the device's token.
    /// </summary>
    public class TokenInfo
    {
        public string hash { get; set; }
        public string equipo { get; set; }
        public string creado { get; set; }
    }

    /// <summary>
    /// Shape of config.json; JavaScriptSerializer writes and reads the lowercase property names as
    /// the JSON keys.
    /// </summary>
    public class ConfigDatos
    {
        public string codigo { get; set; }                          // 6 dígitos que se muestran al usuario
        public string secreto { get; set; }                         // clave del HMAC con que se guardan los tokens
        public string impresora { get; set; }
        public int pinCajon { get; set; }                           // 0 = pin 2 (lo habitual), 1 = pin 5
        public List<string> origenesExtra { get; set; }
        public List<TokenInfo> tokens { get; set; }

        public ConfigDatos() { }
    }

    internal static class Config
    {
        public static readonly object Cerrojo = new object();
        public static ConfigDatos D;
        /// <summary>
        /// True only when config.json did not exist at load; a damaged file does not set it.
        /// </summary>
        public static bool PrimeraVez = false;

        public static void Cargar()
        {
            lock (Cerrojo)
            {
                ConfigDatos c = null;
                try
                {
                    if (File.Exists(App.RutaConfig))
                        c = new System.Web.Script.Serialization.JavaScriptSerializer()
                            .Deserialize<ConfigDatos>(File.ReadAllText(App.RutaConfig, Encoding.UTF8));
                    else PrimeraVez = true;
                }
                catch (Exception ex)
                {
                    // Any read or parse error ends here. The damaged file is copied aside with the
                    // .danado suffix, overwriting an earlier copy, and defaults are rebuilt below.
                    Registro.Info("config.json dañado (" + ex.Message + "); se guarda copia y se crea uno nuevo.");
                    try { File.Copy(App.RutaConfig, App.RutaConfig + ".danado", true); } catch { }
                    c = null;
                }
                if (c == null) c = new ConfigDatos();

                bool cambio = false;
                // Invalid fields are regenerated and flagged, so the repaired config is saved once
                // at the end; for example, "12a456" fails the six-digit pattern and gets a new
                // code.
                if (string.IsNullOrEmpty(c.codigo) || !System.Text.RegularExpressions.Regex.IsMatch(c.codigo, "^[0-9]{6}$"))
                { c.codigo = Cripto.NuevoCodigo(); cambio = true; }
                // A secret shorter than 40 characters is replaced (Aleatorio(32) yields 43).
                // Stored token hashes then no longer match, so every device has to pair again.
                if (string.IsNullOrEmpty(c.secreto) || c.secreto.Length < 40)
                { c.secreto = Cripto.Aleatorio(32); cambio = true; }
                if (c.origenesExtra == null) { c.origenesExtra = new List<string>(); cambio = true; }
                if (c.tokens == null) { c.tokens = new List<TokenInfo>(); cambio = true; }
                if (c.impresora == null) { c.impresora = ""; cambio = true; }
                if (c.pinCajon != 0 && c.pinCajon != 1) { c.pinCajon = 0; cambio = true; }

                // D is assigned before Guardar because Guardar serializes D.
                D = c;
                if (cambio) Guardar();
            }
        }

        public static void Guardar()
        {
            lock (Cerrojo)
            {
                Directory.CreateDirectory(App.Carpeta);
                // Json.Indentar only makes the file readable to people; loading does not depend on
                // it.
                string txt = Json.Indentar(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(D));
                // The content goes to a temporary file first and is then swapped in, so a failure
                // while writing leaves the previous config.json in place.
                string tmp = App.RutaConfig + ".tmp";
                File.WriteAllText(tmp, txt, new UTF8Encoding(false));
                if (File.Exists(App.RutaConfig)) File.Replace(tmp, App.RutaConfig, null);
                else File.Move(tmp, App.RutaConfig);
            }
        }

        public static void RotarCodigo()
        {
            // Invalidates the current pairing code; tokens already issued stay valid.
            lock (Cerrojo) { D.codigo = Cripto.NuevoCodigo(); Guardar(); }
        }

        public static List<string> Origenes()
        {
            var l = new List<string>(App.OrigenesBase);
            lock (Cerrojo)
            {
                foreach (var o in D.origenesExtra)
                {
                    if (string.IsNullOrEmpty(o)) continue;
                    string t = o.Trim().TrimEnd('/');
                    if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || t.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        l.Add(t);
                }
            }
            return l;
        }

        public static bool TokenValido(string token)
        {
            // The length bounds reject malformed tokens before any HMAC work; issued tokens are 43
            // characters long.
            if (string.IsNullOrEmpty(token) || token.Length < 20 || token.Length > 200) return false;
            lock (Cerrojo)
            {
                var h = Cripto.Hmac(D.secreto, token);
                bool ok = false;
                // Checks every stored hash without stopping early.
                foreach (var t in D.tokens) if (Cripto.Iguales(t.hash, h)) ok = true;
                return ok;
            }
        }

        public static string NuevoToken(string equipo)
        {
            // The plain token is created outside the lock and handed back to the caller once; only
            // its HMAC is stored.
            string claro = Cripto.Aleatorio(32);
            lock (Cerrojo)
            {
                var t = new TokenInfo();
                t.hash = Cripto.Hmac(D.secreto, claro);
                t.equipo = equipo;
                t.creado = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // New pairings are appended at the end, so trimming from index 0 below drops the
                // oldest one.
                D.tokens.Add(t);
                while (D.tokens.Count > 20) D.tokens.RemoveAt(0);   // máximo 20 equipos a la vez
                D.codigo = Cripto.NuevoCodigo();                    // el código de un solo uso se gasta al emparejar
                Guardar();
            }
            return claro;
        }
    }
}
