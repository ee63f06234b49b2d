/*
 * Sends HTTP requests to the running service through Conector.Pedir and checks status codes, error
 * codes in the JSON body, CORS headers and the bytes that reach the print queues. Protected routes
 * get a token from Conector.Emparejar, and Conector.Cola turns the job number in a reply back into
 * the bytes the queue received. Some tests set Config fields under Config.Cerrojo before calling,
 * because the service reads the same settings the tests change.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Obdano.ConectorCaja.Tests
{
    /// <summary>The HTTP service on 127.0.0.1:App.Puerto, called as the web point of sale calls it.</summary>
    [Collection("Conector")]
    public class ServicioTests
    {
        const string Recibo = "G0BIb2xhIGNhamEKHVYB";     // ESC @ "Hola caja\n" GS V 1

        [Fact]
        public void Estado_dice_si_el_token_esta_emparejado()
        {
            // With no token argument, the status route still answers 200 and reports emparejado as
            // false.
            var r = Conector.Pedir("GET", "/estado");
            Assert.Equal(200, r.Estado);
            Assert.Equal(App.Nombre, r.Json["nombre"]);
            Assert.Equal(App.Version, r.Json["version"]);
            Assert.Equal(false, r.Json["emparejado"]);
            Assert.Equal(true, Conector.Pedir("GET", "/estado", token: Conector.Emparejar()).Json["emparejado"]);
        }

        [Fact]
        public void Emparejar_rechaza_otro_codigo_y_el_codigo_vale_una_vez()
        {
            string codigo;
            lock (Config.Cerrojo) { codigo = Config.D.codigo; }
            // Picks a six-digit code that cannot equal the current one.
            string otro = codigo == "000000" ? "000001" : "000000";
            var mal = Conector.Pedir("POST", "/emparejar", "{\"codigo\":\"" + otro + "\",\"equipo\":\"Caja 1\"}");
            Assert.Equal(403, mal.Estado);
            Assert.Equal("CODIGO_INVALIDO", mal.Json["codigo"]);
            // The right code returns a token that Config accepts.
            var bien = Conector.Pedir("POST", "/emparejar", "{\"codigo\":\"" + codigo + "\",\"equipo\":\"Caja 1\"}");
            Assert.Equal(true, bien.Json["ok"]);
            Assert.True(Config.TokenValido((string)bien.Json["token"]));
            // The pairing above spent the code, so sending it again is refused with 403.
            Assert.Equal(403, Conector.Pedir("POST", "/emparejar", "{\"codigo\":\"" + codigo + "\",\"equipo\":\"Caja 2\"}").Estado);
        }

        [Fact]
        public void Sin_token_valido_responde_401()
        {
            // A missing token and one that was never issued must both give 401 TOKEN_INVALIDO.
            foreach (var token in new[] { null, "token-que-nadie-emparejo-nunca" })
            {
                var r = Conector.Pedir("GET", "/impresoras", token: token);
                Assert.Equal(401, r.Estado);
                Assert.Equal("TOKEN_INVALIDO", r.Json["codigo"]);
            }
        }

        [Fact]
        public void Impresoras_lista_las_colas_y_la_predeterminada()
        {
            // Clears the chosen printer so that "predeterminada" reflects only the Windows
            // default.
            lock (Config.Cerrojo) { Config.D.impresora = ""; }
            var r = Conector.Pedir("GET", "/impresoras", token: Conector.Emparejar());
            // The cast shows that arrays arrive as ArrayList, and the queues are expected in this
            // order.
            Assert.Equal(new object[] { "Termica", "Termica2" }, ((System.Collections.ArrayList)r.Json["impresoras"]).ToArray());
            Assert.Equal("Termica", r.Json["predeterminada"]);
        }

        [Fact]
        public void Imprimir_manda_los_bytes_a_la_cola()
        {
            // datos is base64 text. The job number in the reply must lead back to exactly the
            // decoded bytes.
            var r = Conector.Pedir("POST", "/imprimir", "{\"impresora\":\"Termica2\",\"datos\":\"" + Recibo + "\"}", Conector.Emparejar());
            Assert.Equal("Termica2", r.Json["impresora"]);
            Assert.Equal(Convert.FromBase64String(Recibo), Conector.Cola(r.Json["trabajo"]));
        }

        [Fact]
        public void Imprimir_con_archivo_escribe_los_bytes_en_el_archivo()
        {
            string archivo = Path.Combine(App.Carpeta, "recibo.bin");
            // With "archivo" and no "impresora", the decoded bytes go to that file and the reply
            // reports ok.
            var r = Conector.Pedir("POST", "/imprimir", "{\"datos\":\"" + Recibo + "\",\"archivo\":\"" + archivo + "\"}", Conector.Emparejar());
            Assert.Equal(true, r.Json["ok"]);
            Assert.Equal(Convert.FromBase64String(Recibo), File.ReadAllBytes(archivo));
        }

        [Fact]
        public void Cajon_manda_el_pulso_del_pin_pedido()
        {
            // A pin in the body sets the third byte, here 0x01.
            var r = Conector.Pedir("POST", "/cajon", "{\"pin\":1}", Conector.Emparejar());
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x01, 0x19, 0xFA }, Conector.Cola(r.Json["trabajo"]));
            // EscPos.Cajon(5) is expected to put 0x00 in that position, the same byte as pin 0.
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, EscPos.Cajon(5));
        }

        [Fact]
        public void Prueba_imprime_la_pagina_en_cp858()
        {
            // The page is checked by its first two bytes and by decoding the whole job as text.
            var r = Conector.Pedir("POST", "/prueba", "{\"impresora\":\"Termica\"}", Conector.Emparejar());
            var b = Conector.Cola(r.Json["trabajo"]);
            Assert.Equal(new byte[] { 0x1B, 0x40 }, b.Take(2));
            Assert.Contains("Página de prueba", System.Text.Encoding.GetEncoding(437).GetString(b));   // á es 0xA0 en 437 y en 858
            Assert.Contains((byte)0xD5, b);                 // € en la página de códigos 858
        }

        [Fact]
        public void Origen_fuera_de_la_lista_responde_403_y_uno_extra_pasa()
        {
            // The extra origin is stored with a trailing slash, so the 200 below also depends on
            // Config.Origenes trimming it.
            lock (Config.Cerrojo) { Config.D.origenesExtra = new[] { "https://caja.example/" }.ToList(); }
            var fuera = Conector.Pedir("GET", "/estado", origen: "https://otro.example");
            Assert.Equal(403, fuera.Estado);
            Assert.Equal("ORIGEN_NO_PERMITIDO", fuera.Json["codigo"]);
            // A refused origin gets no Access-Control-Allow-Origin header at all.
            Assert.False(fuera.Cabeceras.ContainsKey("Access-Control-Allow-Origin"));
            var extra = Conector.Pedir("GET", "/estado", origen: "https://caja.example");
            Assert.Equal(200, extra.Estado);
            // The header echoes the request's origin instead of a wildcard.
            Assert.Equal("https://caja.example", extra.Cabeceras["Access-Control-Allow-Origin"]);
        }

        [Fact]
        public void Preflight_de_un_origen_permitido_responde_204_con_CORS()
        {
            var r = Conector.Pedir("OPTIONS", "/imprimir", origen: "https://app.example");
            Assert.Equal(204, r.Estado);
            Assert.Equal("https://app.example", r.Cabeceras["Access-Control-Allow-Origin"]);
            Assert.Equal("GET, POST, OPTIONS", r.Cabeceras["Access-Control-Allow-Methods"]);
            Assert.Equal("Content-Type, Authorization", r.Cabeceras["Access-Control-Allow-Headers"]);
        }

        [Fact]
        public void Errores_de_la_peticion()
        {
            string token = Conector.Emparejar();
            // largo asks for a body one byte over App.MaxCuerpo, which is refused with 413
            // CUERPO_GRANDE.
            var grande = Conector.Pedir("POST", "/imprimir", token: token, largo: App.MaxCuerpo + 1);
            Assert.Equal(413, grande.Estado);
            Assert.Equal("CUERPO_GRANDE", grande.Json["codigo"]);
            // An unknown printer name reaches Resolver and comes back as 404.
            var sinImpresora = Conector.Pedir("POST", "/imprimir", "{\"impresora\":\"NoExiste\",\"datos\":\"" + Recibo + "\"}", token);
            Assert.Equal(404, sinImpresora.Estado);
            Assert.Equal("IMPRESORA_NO_ENCONTRADA", sinImpresora.Json["codigo"]);
            // A body that is not JSON gives 400 PETICION_INVALIDA.
            var roto = Conector.Pedir("POST", "/cajon", "{roto", token);
            Assert.Equal(400, roto.Estado);
            Assert.Equal("PETICION_INVALIDA", roto.Json["codigo"]);
            // An unknown route with a valid token gives NO_ENCONTRADO. Its status code is not
            // checked.
            Assert.Equal("NO_ENCONTRADO", Conector.Pedir("GET", "/ajustes", token: token).Json["codigo"]);
        }
    }
}
