/*
 * Drives the tray icon's context menu through the shared Conector fixture and checks that each
 * click changes the saved settings and what the service does next. Every lookup goes through
 * Opcion, which reopens the menu first, so a label read after a click shows the state that click
 * left behind. Print and drawer checks read the queued bytes back with Conector.Cola, and the test
 * page check takes its job number from the last line of App.RutaLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Obdano.ConectorCaja.Tests
{
    /// <summary>The tray menu that Programa.Bandeja builds, clicked as the user clicks it.</summary>
    [Collection("Conector")]
    public class BandejaTests
    {
        /// <summary>
        /// Injected by xUnit for the "Conector" collection, so every test here works on the same
        /// instance and the same saved settings as the other classes in that collection, one test
        /// at a time.
        /// </summary>
        readonly Conector conector;

        public BandejaTests(Conector conector) { this.conector = conector; }

        // Abre el menú como el clic derecho (se rehace) y da la opción con ese texto.
        ToolStripMenuItem Opcion(params string[] camino)
        {
            var menu = conector.Icono.ContextMenuStrip;
            menu.Show(0, 0);
            menu.Close();
            var items = menu.Items;
            ToolStripMenuItem i = null;
            // Each path segment picks the first item whose text starts with it, then descends into
            // that item's drop-down. OfType skips separators, a missing item makes First throw and
            // fails the test, and an empty path returns null. Prefix matching is what lets
            // "Código" find the label "Código: " followed by the current code.
            foreach (var t in camino) { i = items.OfType<ToolStripMenuItem>().First(x => x.Text.StartsWith(t)); items = i.DropDownItems; }
            return i;
        }

        [Fact]
        public void La_primera_vez_registra_el_arranque_con_Windows()
        {
            // Nothing is clicked: the Run value must already hold the quoted executable path once
            // the fixture is up. If the key is missing, k is null and the test fails on the
            // lookup.
            using (var k = Registry.CurrentUser.OpenSubKey(App.ClaveRun))
                Assert.Equal("\"" + Application.ExecutablePath + "\"", k.GetValue(App.NombreTarea));
        }

        [Fact]
        public void Nuevo_codigo_cambia_y_guarda_el_codigo_que_muestra_el_menu()
        {
            string antes = Conector.Guardado().codigo;
            Assert.Equal("Código: " + antes, Opcion("Código").Text);
            Opcion("Nuevo código").PerformClick();
            Assert.NotEqual(antes, Conector.Guardado().codigo);
            // Opcion reopens the menu, so this checks that the label was rebuilt with the new
            // code, not just that the stored value changed.
            Assert.Equal("Código: " + Conector.Guardado().codigo, Opcion("Código").Text);
        }

        [Fact]
        public void Elegir_impresora_se_guarda_y_la_usa_la_siguiente_impresion()
        {
            Opcion("Impresora", "Termica2").PerformClick();
            Assert.Equal("Termica2", Conector.Guardado().impresora);
            Assert.True(Opcion("Impresora", "Termica2").Checked);
            // Resolver with no name falls back to the printer chosen in the menu.
            Assert.Equal("Termica2", RawPrinter.Resolver(null));
            // The default entry stores an empty name, after which Resolver returns the Windows
            // default, Termica in this environment.
            Opcion("Impresora", "Predeterminada de Windows (Termica)").PerformClick();
            Assert.Equal("", Conector.Guardado().impresora);
            Assert.Equal("Termica", RawPrinter.Resolver(null));
        }

        [Fact]
        public void Pin_5_se_guarda_y_lo_usa_el_siguiente_cajon()
        {
            // The menu item "Pin 5" is stored as 1 and "Pin 2" as 0. When the request body names
            // no pin, the stored value becomes the third byte of the drawer pulse.
            Opcion("Cajón", "Pin 5").PerformClick();
            Assert.Equal(1, Conector.Guardado().pinCajon);
            var r = Conector.Pedir("POST", "/cajon", "{}", Conector.Emparejar());
            Assert.Equal(new byte[] { 0x1B, 0x70, 0x01, 0x19, 0xFA }, Conector.Cola(r.Json["trabajo"]));
            Opcion("Cajón", "Pin 2").PerformClick();
            Assert.Equal(0, Conector.Guardado().pinCajon);
        }

        [Fact]
        public void Pagina_de_prueba_llega_a_la_impresora_elegida()
        {
            Opcion("Impresora", "Termica2").PerformClick();
            Opcion("Página de prueba").PerformClick();
            // The menu click hands back no job number, so it is read from the log line the click
            // writes. Last only works if nothing else was logged after that line.
            var m = Regex.Match(File.ReadAllLines(App.RutaLog).Last(), "Página de prueba en \"Termica2\": trabajo ([0-9]+)");
            Assert.True(m.Success);
            Assert.Equal(new byte[] { 0x1B, 0x40 }, Conector.Cola(m.Groups[1].Value).Take(2));
        }
    }
}
