using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obdano.ConectorCaja.Tests
{
    /// <summary>
    /// Starts the connector in this process as Main does (settings in a new folder, so the first run
    /// happens; the HTTP service; the tray), with the data folder under a temporary XDG_DATA_HOME.
    /// The Run value that the first run writes in Mono's registry is put back as it was.
    /// </summary>
    public class Conector : IDisposable
    {
        public readonly string Temporal = Path.Combine(Path.GetTempPath(), "conector-pruebas-" + Guid.NewGuid().ToString("N"));
        public readonly object RunAntes;
        public readonly System.Windows.Forms.NotifyIcon Icono;

        public Conector()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temporal);
            using (var k = Registry.CurrentUser.CreateSubKey(App.ClaveRun)) { RunAntes = k.GetValue(App.NombreTarea); k.DeleteValue(App.NombreTarea, false); }
            Config.Cargar();
            Servidor.Iniciar();
            Icono = Programa.Bandeja();
        }

        public void Dispose()
        {
            Icono.Dispose();
            using (var k = Registry.CurrentUser.CreateSubKey(App.ClaveRun))
            {
                if (RunAntes == null) k.DeleteValue(App.NombreTarea, false);
                else k.SetValue(App.NombreTarea, RunAntes);
            }
            Directory.Delete(Temporal, true);
        }

        /// <summary>A request as a browser sends it; answers the status, the headers and the body.</summary>
        public static Respuesta Pedir(string metodo, string ruta, string cuerpo = null, string token = null, string origen = null, long? largo = null)
        {
            var b = Encoding.UTF8.GetBytes(cuerpo ?? "");
            var t = new StringBuilder(metodo + " " + ruta + " HTTP/1.1\r\nHost: 127.0.0.1:" + App.Puerto + "\r\n");
            if (token != null) t.Append("Authorization: Bearer " + token + "\r\n");
            if (origen != null) t.Append("Origin: " + origen + "\r\n");
            t.Append("Content-Type: application/json\r\nContent-Length: " + (largo ?? b.Length) + "\r\n\r\n");
            using (var c = new TcpClient("127.0.0.1", App.Puerto))
            {
                var s = c.GetStream();
                var cab = Encoding.ASCII.GetBytes(t.ToString());
                s.Write(cab, 0, cab.Length);
                if (largo == null) s.Write(b, 0, b.Length);
                var texto = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                int fin = texto.IndexOf("\r\n\r\n");
                var lineas = texto.Substring(0, fin).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var r = new Respuesta { Estado = int.Parse(lineas[0].Split(' ')[1]), Texto = texto.Substring(fin + 4) };
                foreach (var l in lineas.Skip(1)) r.Cabeceras[l.Substring(0, l.IndexOf(':'))] = l.Substring(l.IndexOf(':') + 1).Trim();
                if (r.Texto.Length > 0) r.Json = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.Texto);
                return r;
            }
        }

        /// <summary>Pairs through POST /emparejar with the code of the moment; answers the token.</summary>
        public static string Emparejar()
        {
            string codigo;
            lock (Config.Cerrojo) { codigo = Config.D.codigo; }
            return (string)Pedir("POST", "/emparejar", "{\"codigo\":\"" + codigo + "\",\"equipo\":\"Caja de prueba\"}").Json["token"];
        }

        /// <summary>config.json as it is saved on disk.</summary>
        public static ConfigDatos Guardado()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<ConfigDatos>(File.ReadAllText(App.RutaConfig));
        }

        /// <summary>The bytes that a CUPS job received, from the job file that cupsd keeps in its spool.</summary>
        public static byte[] Cola(object trabajo)
        {
            string ruta = "/var/spool/cups/d" + Convert.ToInt32(trabajo).ToString("D5") + "-001";
            for (int i = 0; i < 50 && !File.Exists(ruta); i++) Thread.Sleep(100);
            return File.ReadAllBytes(ruta);
        }
    }

    public class Respuesta
    {
        public int Estado;
        public string Texto;
        public Dictionary<string, object> Json;
        public Dictionary<string, string> Cabeceras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    [CollectionDefinition("Conector")]
    public class ColeccionConector : ICollectionFixture<Conector> { }
}
