using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Obdano.ConectorCaja
{
    /// <summary>
    /// Small JSON helpers over JavaScriptSerializer.
    /// </summary>
    internal static class Json
    {
        public static string Ser(object o)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(o);
        }

        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Reads arguments as key, value pairs. An odd trailing key is ignored, a repeated key
            // keeps its last value, and a key that is not a string throws.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            // Non-string values are converted with the invariant culture, for example 1.5 gives
            // "1.5" under any Windows locale.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> d, string k, int def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            // Values that are missing, null or cannot be converted return def.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        // Formato legible para humanos; el programa no depende de esto, solo el usuario.
        public static string Indentar(string json)
        {
            var sb = new System.Text.StringBuilder();
            int nivel = 0; bool enTexto = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                // Inside a string literal, brackets, commas and colons are copied as they are. An
                // escaped character is copied with its backslash, so \" does not end the string.
                if (enTexto)
                {
                    sb.Append(c);
                    if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                    else if (c == '"') enTexto = false;
                    continue;
                }
                switch (c)
                {
                    case '"': enTexto = true; sb.Append(c); break;
                    case '{': case '[': sb.Append(c); nivel++; sb.Append("\r\n").Append(new string(' ', nivel * 2)); break;
                    case '}': case ']': nivel--; sb.Append("\r\n").Append(new string(' ', nivel * 2)).Append(c); break;
                    case ',': sb.Append(c).Append("\r\n").Append(new string(' ', nivel * 2)); break;
                    case ':': sb.Append(": "); break;
                    default: sb.Append(c); break;
                }
            }
            // Puts empty objects and arrays back on one line, for example "{\r\n}" becomes "{}".
            return Regex.Replace(sb.ToString(), @"([\[{])\s+([\]}])", "$1$2");
        }
    }

    /// <summary>
    /// Carries an error code and a number, such as 404, 422 or 500, that go back to the caller.
    /// </summary>
    internal class ErrorCaja : Exception
    {
        public string Codigo;
        public int Estado;
        public ErrorCaja(string codigo, string mensaje, int estado) : base(mensaje) { Codigo = codigo; Estado = estado; }
    }
}
