/*
 * Exercises Config, Registro, Json and RawPrinter directly, without going through HTTP. Config
 * tests either rewrite App.RutaConfig and reload it, or set fields on Config.D under
 * Config.Cerrojo. Those changes stay in place for the next test in the "Conector" collection. The
 * printer tests depend on the queues "Termica" (the Windows default) and "Termica2" being
 * installed, and on "Quitada" not being installed.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Obdano.ConectorCaja.Tests
{
    /// <summary>The rules under the jobs that need no HTTP request: settings, tokens, log, JSON, printers.</summary>
    [Collection("Conector")]
    public class ReglasTests
    {
        /// <summary>
        /// Writes the exact text to the config file before reloading, so each test controls
        /// precisely what Cargar reads.
        /// </summary>
        static void CargarDesde(string texto)
        {
            File.WriteAllText(App.RutaConfig, texto);
            Config.Cargar();
        }

        [Fact]
        public void Cargar_repara_un_config_danado_y_guarda_copia()
        {
            // Text that is not valid JSON is kept byte for byte in a ".danado" copy, and a fresh
            // config with a six-digit code is written in its place. The saved secret matching the
            // one in memory shows the file was rewritten after loading.
            CargarDesde("{roto");
            Assert.Equal("{roto", File.ReadAllText(App.RutaConfig + ".danado"));
            var guardado = Conector.Guardado();
            Assert.Matches("^[0-9]{6}$", guardado.codigo);
            Assert.Equal(Config.D.secreto, guardado.secreto);
        }

        [Fact]
        public void Cargar_repara_codigo_secreto_y_pin_y_guarda_lo_demas()
        {
            // "12a456" contains a letter and "corto" is too short, so both are replaced, the
            // out-of-range pin 7 drops to 0, and the valid printer name survives. The last assert
            // shows the repaired values are written back to disk.
            CargarDesde("{\"codigo\":\"12a456\",\"secreto\":\"corto\",\"impresora\":\"Termica2\",\"pinCajon\":7,\"origenesExtra\":[\"https://x.example\"]}");
            Assert.Matches("^[0-9]{6}$", Config.D.codigo);
            Assert.Equal(43, Config.D.secreto.Length);
            Assert.Equal(0, Config.D.pinCajon);
            Assert.Equal("Termica2", Config.D.impresora);
            Assert.Equal(Config.D.codigo, Conector.Guardado().codigo);
        }

        [Fact]
        public void NuevoToken_vale_gasta_el_codigo_y_guarda_20_a_lo_sumo()
        {
            string codigo = Config.D.codigo;
            // Issuing a token spends the pairing code, so the code changes right away.
            string primero = Config.NuevoToken("Caja 1");
            Assert.True(Config.TokenValido(primero));
            Assert.NotEqual(codigo, Config.D.codigo);
            // A token with its first character dropped and an x appended must be rejected.
            Assert.False(Config.TokenValido(primero.Substring(1) + "x"));
            string ultimo = null;
            // Twenty more tokens make twenty-one in all. Only twenty are kept, and the first one
            // issued is the one dropped.
            for (int i = 0; i < 20; i++) ultimo = Config.NuevoToken("Caja " + i);
            Assert.Equal(20, Config.D.tokens.Count);
            Assert.False(Config.TokenValido(primero));
            Assert.True(Config.TokenValido(ultimo));
        }

        [Fact]
        public void Origenes_deja_solo_http_sin_barra_final()
        {
            lock (Config.Cerrojo) { Config.D.origenesExtra = new[] { " https://caja.example/ ", "ftp://caja.example", "", "HTTP://localhost:3000/" }.ToList(); }
            var o = Config.Origenes();
            Assert.Equal(App.OrigenesBase.Concat(new[] { "https://caja.example", "HTTP://localhost:3000" }), o);
        }

        [Fact]
        public void Registro_guarda_las_ultimas_200_lineas()
        {
            // 250 entries leave 200 lines, entries 50 to 249. The \r\n inside each message becomes
            // two spaces so an entry stays on one line, and EndsWith skips whatever prefix
            // Registro writes first.
            for (int i = 0; i < 250; i++) Registro.Info("línea " + i + "\r\nsigue");
            var lineas = File.ReadAllLines(App.RutaLog);
            Assert.Equal(200, lineas.Length);
            Assert.EndsWith("línea 249  sigue", lineas[199]);
            Assert.EndsWith("línea 50  sigue", lineas[0]);
        }

        [Fact]
        public void Indentar_da_el_mismo_objeto()
        {
            // The value mixes quotes, JSON punctuation and a backslash inside a string, nested
            // arrays, an empty array and an empty object. After indenting and reparsing,
            // JavaScriptSerializer must give back exactly the compact text Json.Ser produced.
            string json = Json.Ser(Json.Obj("a", "x\"{,:}[]\\", "b", new object[] { 1, Json.Obj("c", new int[0]) }, "d", Json.Obj()));
            var js = new JavaScriptSerializer();
            Assert.Equal(json, js.Serialize(js.DeserializeObject(Json.Indentar(json))));
        }

        [Fact]
        public void Resolver_prefiere_la_elegida_mientras_este_instalada()
        {
            lock (Config.Cerrojo) { Config.D.impresora = "Termica2"; }
            Assert.Equal("Termica2", RawPrinter.Resolver(null));
            // An explicit name wins over the chosen one, matches after trimming and ignoring case,
            // and comes back with the installed spelling.
            Assert.Equal("Termica", RawPrinter.Resolver(" termica "));
            lock (Config.Cerrojo) { Config.D.impresora = "Quitada"; }
            // A chosen printer that is no longer installed is skipped, and an empty name falls
            // back to the Windows default.
            Assert.Equal("Termica", RawPrinter.Resolver(""));
            // An explicit unknown name throws instead of falling back, with status 404 and a
            // message that names Termica2.
            var e = Assert.Throws<ErrorCaja>(() => RawPrinter.Resolver("NoExiste"));
            Assert.Equal("IMPRESORA_NO_ENCONTRADA", e.Codigo);
            Assert.Equal(404, e.Estado);
            Assert.Contains("Termica2", e.Message);
        }

        [Fact]
        public void Imprimir_a_archivo_escribe_los_bytes_tal_cual()
        {
            var datos = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            string archivo = Path.Combine(App.Carpeta, "trabajo.bin");
            // With a file path, all 256 byte values must land in the file unchanged. The return
            // value only needs to be positive.
            Assert.True(RawPrinter.Imprimir("Termica", datos, "Tiquete", archivo) > 0);
            Assert.Equal(datos, File.ReadAllBytes(archivo));
        }

        [Fact]
        public void Imprimir_en_una_cola_que_no_existe_da_el_mensaje_de_Windows()
        {
            // Imprimir takes the name as given, so a missing queue surfaces as ERROR_IMPRESORA
            // carrying Windows' message, not as the 404 that Resolver raises.
            var e = Assert.Throws<ErrorCaja>(() => RawPrinter.Imprimir("Quitada", new byte[] { 0x1B, 0x40 }, "Tiquete", null));
            Assert.Equal("ERROR_IMPRESORA", e.Codigo);
            Assert.Contains("Windows no reconoce la impresora \"Quitada\"", e.Message);
        }
    }
}
