/*
 * Runs the local HTTP endpoint that the web point of sale calls, plus small JSON helpers and the
 * ErrorCaja exception that carries an error code and an HTTP status. Atender parses the request
 * line, headers and body of each connection, checks the Origin against Config.Origenes, and passes
 * "METHOD path", the Bearer token and the parsed JSON object to Responder. Responder answers
 * status and pairing requests without a token; the printer list, printing, the drawer and the test
 * page require a valid token. Whatever happens, Escribir sends one JSON response and the
 * connection closes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Obdano.ConectorCaja
{
    internal static class Json
    {
        public static string Ser(object o)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(o);
        }

        /// <summary>
        /// Builds an object from alternating key and value arguments; a trailing key without a
        /// value is ignored, and a repeated key keeps its last value. Obj("ok", true, "codigo",
        /// "X") gives {ok: true, codigo: "X"}.
        /// </summary>
        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a JSON null; numbers come back in
        /// invariant format, so 2.5 becomes "2.5".
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Falls back to def when the key is missing or the value cannot be converted: "abc" gives
        /// def, while 1.7 rounds to 2.
        /// </summary>
        public static int Int(Dictionary<string, object> d, string k, int def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        // Formato legible para humanos; el programa no depende de esto, solo el usuario.
        public static string Indentar(string json)
        {
            var sb = new StringBuilder();
            int nivel = 0; bool enTexto = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (enTexto)
                {
                    sb.Append(c);
                    // A backslash copies the character after it as well, so an escaped quote does
                    // not end the string.
                    if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                    else if (c == '"') enTexto = false;
                    continue;
                }
                switch (c)
                {
                    case '"': enTexto = true; sb.Append(c); break;
                    case '{': case '[':
                        sb.Append(c);
                        // An empty object or array stays on one line: "{}", not "{\r\n}".
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']')) { sb.Append(json[++i]); break; }
                        nivel++; sb.Append("\r\n").Append(new string(' ', nivel * 2)); break;
                    // Closing brackets lower the level before the line break, so each one lines up
                    // with its opener; this relies on balanced input.
                    case '}': case ']': nivel--; sb.Append("\r\n").Append(new string(' ', nivel * 2)).Append(c); break;
                    case ',': sb.Append(c).Append("\r\n").Append(new string(' ', nivel * 2)); break;
                    case ':': sb.Append(": "); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Error reported to the HTTP client: Codigo goes into the JSON body and Estado becomes the
    /// response status.
    /// </summary>
    internal class ErrorCaja : Exception
    {
        public string Codigo;
        public int Estado;
        public ErrorCaja(string codigo, string mensaje, int estado) : base(mensaje) { Codigo = codigo; Estado = estado; }
    }

    /// <summary>
    /// The local HTTP service that the web point of sale calls: a TcpListener on 127.0.0.1:App.Puerto,
    /// one request per connection, answered with Connection: close.
    /// </summary>
    internal static class Servidor
    {
        static TcpListener escucha;

        /// <summary>
        /// Binding to the loopback address keeps the port unreachable from other machines; Start
        /// throws if the port is already in use.
        /// </summary>
        public static void Iniciar()
        {
            escucha = new TcpListener(IPAddress.Loopback, App.Puerto);
            escucha.Start();
            Registro.Info("Conector " + App.Version + " escuchando en 127.0.0.1:" + App.Puerto + ".");
            var t = new Thread(() =>
            {
                // Accepts connections forever on a background thread, so the loop does not keep
                // the process alive, and hands each connection to the thread pool.
                while (true)
                {
                    var c = escucha.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Atender(c));
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        static void Atender(TcpClient c)
        {
            // Disposing the client closes the connection after the single response.
            using (c)
            {
                var s = c.GetStream();
                string metodo = "", ruta = "", origen = null;
                int estado = 200;
                Dictionary<string, object> respuesta = null;
                try
                {
                    // Cabecera: la línea de la petición y los encabezados, hasta la línea vacía.
                    var cab = new MemoryStream();
                    int b;
                    // Reads one byte at a time, so no body bytes are consumed past the blank line;
                    // the loop stops early if the client closes the stream.
                    while ((b = s.ReadByte()) >= 0)
                    {
                        cab.WriteByte((byte)b);
                        if (cab.Length >= 4 && Encoding.ASCII.GetString(cab.GetBuffer(), (int)cab.Length - 4, 4) == "\r\n\r\n") break;
                    }
                    var lineas = Encoding.UTF8.GetString(cab.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var partes = lineas[0].Split(' ');
                    metodo = partes[0];
                    // The query string is dropped, so "/estado?x=1" routes as "/estado".
                    ruta = partes.Length > 1 ? partes[1].Split('?')[0] : "";
                    var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lineas.Length; i++)
                    {
                        int p = lineas[i].IndexOf(':');
                        // Header names ignore case; a repeated header keeps its last value, and
                        // lines without a colon are skipped.
                        if (p > 0) h[lineas[i].Substring(0, p).Trim()] = lineas[i].Substring(p + 1).Trim();
                    }

                    // Sin Origin llama un programa de este equipo; un origen fuera de la lista no pasa.
                    h.TryGetValue("Origin", out origen);
                    // The Origin must match an entry exactly. origen is cleared before the throw,
                    // so the error response carries no CORS header for that site.
                    if (origen != null && !Config.Origenes().Contains(origen))
                    {
                        origen = null;
                        throw new ErrorCaja("ORIGEN_NO_PERMITIDO", "Este sitio no puede usar el Conector de Caja.", 403);
                    }
                    // Preflight requests get 204 right after the origin check, without a token or
                    // body; the finally block still writes the response, with an empty body.
                    if (metodo == "OPTIONS") { estado = 204; return; }

                    string v;
                    // A missing Content-Length means no body; a non-numeric value throws and ends
                    // as a generic 400.
                    long largo = h.TryGetValue("Content-Length", out v) ? long.Parse(v, CultureInfo.InvariantCulture) : 0;
                    if (largo > App.MaxCuerpo)
                        throw new ErrorCaja("CUERPO_GRANDE", "La petición pasa de " + App.MaxCuerpo + " bytes.", 413);
                    var cuerpo = new byte[largo];
                    // Loops because Read can return fewer bytes than requested; a connection
                    // closed early becomes a 400 through the generic handler.
                    for (int leido = 0, n; leido < largo; leido += n)
                        if ((n = s.Read(cuerpo, leido, (int)largo - leido)) <= 0) throw new IOException("La petición llegó incompleta.");

                    string token = null;
                    if (h.TryGetValue("Authorization", out v) && v.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = v.Substring(7).Trim();
                    // An empty body leaves d null, which the Json helpers treat as missing keys; a
                    // body that is not a JSON object fails to deserialize and gives 400.
                    var d = largo == 0 ? null : new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(cuerpo));
                    respuesta = Responder(metodo + " " + ruta, token, d);
                }
                catch (Exception ex)
                {
                    // Any exception that is not already an ErrorCaja is reported as a 400 with the
                    // exception's text.
                    var e = ex as ErrorCaja ?? new ErrorCaja("PETICION_INVALIDA", "Petición inválida: " + ex.Message, 400);
                    Registro.Info(metodo + " " + ruta + ": " + e.Codigo + " " + e.Message);
                    estado = e.Estado;
                    respuesta = Json.Obj("ok", false, "codigo", e.Codigo, "mensaje", e.Message);
                }
                finally
                {
                    try { Escribir(s, estado, respuesta, origen); } catch { /* el cliente ya se fue */ }
                }
            }
        }

        /// <summary>
        /// Routes on the exact "METHOD path" string.
        /// </summary>
        static Dictionary<string, object> Responder(string pedido, string token, Dictionary<string, object> d)
        {
            if (pedido == "GET /estado")
                return Json.Obj("ok", true, "nombre", App.Nombre, "version", App.Version, "emparejado", Config.TokenValido(token));
            if (pedido == "POST /emparejar")
            {
                string equipo = Json.Str(d, "equipo") ?? "Equipo sin nombre", t;
                // El código se compara y se gasta bajo el mismo cerrojo: un código empareja un solo equipo.
                lock (Config.Cerrojo)
                {
                    // A missing code compares as null and never matches.
                    if (!Cripto.Iguales(Json.Str(d, "codigo"), Config.D.codigo))
                        throw new ErrorCaja("CODIGO_INVALIDO", "El código no coincide. Usa el que muestra el Conector de Caja en la bandeja.", 403);
                    // NuevoToken takes Cerrojo again, which the reentrant lock allows; it also
                    // replaces the code, so the same code cannot pair a second device.
                    t = Config.NuevoToken(equipo);
                }
                Registro.Info("Equipo emparejado: " + equipo + ".");
                // The tray notice goes through App.EnUi, which does nothing until it is assigned.
                App.EnUi(() => Programa.Aviso("Equipo emparejado", "\"" + equipo + "\" ya puede imprimir en esta caja."));
                return Json.Obj("ok", true, "token", t);
            }
            // Unknown routes get 404 before the token check, so even an unpaired caller learns
            // that a path does not exist.
            if (pedido != "GET /impresoras" && pedido != "POST /imprimir" && pedido != "POST /cajon" && pedido != "POST /prueba")
                throw new ErrorCaja("NO_ENCONTRADO", "No existe " + pedido + ".", 404);
            if (!Config.TokenValido(token))
                throw new ErrorCaja("TOKEN_INVALIDO", "Este equipo no está emparejado. Empareja de nuevo con el código del Conector de Caja.", 401);
            if (pedido == "GET /impresoras")
                return Json.Obj("ok", true, "impresoras", RawPrinter.Impresoras(), "predeterminada", RawPrinter.Predeterminada());

            // The printer is resolved on every printing route, the drawer included, so an unknown
            // printer fails before any bytes are built.
            string impresora = RawPrinter.Resolver(Json.Str(d, "impresora")), documento = "Página de prueba", archivo = null;
            byte[] datos;
            if (pedido == "POST /imprimir")
            {
                // A missing or invalid Base64 value in datos throws and becomes a 400.
                datos = Convert.FromBase64String(Json.Str(d, "datos"));
                documento = Json.Str(d, "documento") ?? "Tiquete";
                // A non-null archivo makes the spooler write the job to that path instead of
                // printing it.
                archivo = Json.Str(d, "archivo");
            }
            else if (pedido == "POST /cajon")
            {
                int pin;
                lock (Config.Cerrojo) { pin = Config.D.pinCajon; }
                // A pin in the request overrides the configured one; without it, the saved
                // pinCajon is used.
                datos = EscPos.Cajon(Json.Int(d, "pin", pin));
                documento = "Abrir cajón";
            }
            else datos = EscPos.PaginaPrueba(impresora);
            // The response includes the resolved printer name and the spooler job id.
            return Json.Obj("ok", true, "impresora", impresora, "trabajo", Enviar(impresora, datos, documento, archivo));
        }

        /// <summary>
        /// Prints through RawPrinter and logs the job; the tray's test page goes through here too.
        /// </summary>
        public static int Enviar(string impresora, byte[] datos, string documento, string archivo)
        {
            // Errors from Imprimir propagate before anything is logged; on success the spooler job
            // id is returned.
            int trabajo = RawPrinter.Imprimir(impresora, datos, documento, archivo);
            Registro.Info(documento + " en \"" + impresora + "\": trabajo " + trabajo + ", " + datos.Length + " bytes.");
            return trabajo;
        }

        static void Escribir(Stream s, int estado, Dictionary<string, object> respuesta, string origen)
        {
            var cuerpo = Encoding.UTF8.GetBytes(respuesta == null ? "" : Json.Ser(respuesta));
            // The reason phrase is the HttpStatusCode enum name, so 404 gives "404 NotFound"; a
            // code outside the enum prints its number instead.
            var t = new StringBuilder("HTTP/1.1 " + estado + " " + (HttpStatusCode)estado + "\r\n");
            // CORS headers are sent only for an accepted Origin, which is echoed back.
            if (origen != null) t.Append("Access-Control-Allow-Origin: " + origen + "\r\nVary: Origin\r\n");
            // Preflight replies list the allowed methods and headers and carry no Content-Type.
            if (estado == 204) t.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type, Authorization\r\n");
            else t.Append("Content-Type: application/json; charset=utf-8\r\n");
            t.Append("Content-Length: " + cuerpo.Length + "\r\nConnection: close\r\n\r\n");
            var cab = Encoding.ASCII.GetBytes(t.ToString());
            s.Write(cab, 0, cab.Length);
            s.Write(cuerpo, 0, cuerpo.Length);
        }
    }
}
