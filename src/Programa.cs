using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Obdano.ConectorCaja
{
    /// <summary>
    /// The start: loads the settings, opens the local HTTP service and shows the tray icon, whose
    /// menu shows the pairing code and chooses the printer and the drawer pin.
    /// </summary>
    internal static class Programa
    {
        static NotifyIcon icono;

        [STAThread]
        static void Main()
        {
            Config.Cargar();
            Servidor.Iniciar();
            Bandeja();
            Application.Run();
        }

        /// <summary>
        /// Shows the icon and its menu, and makes App.EnUi run actions on this (the UI) thread. On
        /// the first run it registers the autostart and shows the code.
        /// </summary>
        internal static NotifyIcon Bandeja()
        {
            var menu = new ContextMenuStrip();
            // El menú se rehace cada vez que se abre, para mostrar el código y las impresoras de ahora.
            menu.Opening += (s, e) => Llenar(menu);
            Llenar(menu);
            icono = new NotifyIcon { Icon = SystemIcons.Application, Text = App.Nombre, ContextMenuStrip = menu, Visible = true };
            var ui = new Control();
            ui.CreateControl();
            App.EnUi = a => ui.BeginInvoke(a);
            if (Config.PrimeraVez)
            {
                using (var k = Registry.CurrentUser.CreateSubKey(App.ClaveRun))
                    k.SetValue(App.NombreTarea, "\"" + Application.ExecutablePath + "\"");
                string codigo;
                lock (Config.Cerrojo) { codigo = Config.D.codigo; }
                Aviso(App.Nombre, "Para conectar la caja web, escribe este código: " + codigo);
            }
            return icono;
        }

        internal static void Aviso(string titulo, string texto)
        {
            icono.ShowBalloonTip(5000, titulo, texto, ToolTipIcon.Info);
        }

        static void Llenar(ContextMenuStrip menu)
        {
            string codigo, elegida;
            int pin;
            lock (Config.Cerrojo) { codigo = Config.D.codigo; elegida = Config.D.impresora; pin = Config.D.pinCajon; }
            menu.Items.Clear();
            menu.Items.Add(new ToolStripMenuItem("Código: " + codigo) { Enabled = false });
            menu.Items.Add("Nuevo código", null, (s, e) => Config.RotarCodigo());
            menu.Items.Add(new ToolStripSeparator());

            var impresoras = new ToolStripMenuItem("Impresora");
            impresoras.DropDownItems.Add(Opcion("Predeterminada de Windows (" + RawPrinter.PredeterminadaWindows() + ")", elegida == "", () => Config.D.impresora = ""));
            foreach (string n in RawPrinter.Impresoras())
                impresoras.DropDownItems.Add(Opcion(n, n == elegida, () => Config.D.impresora = n));
            menu.Items.Add(impresoras);

            var cajon = new ToolStripMenuItem("Cajón");
            cajon.DropDownItems.Add(Opcion("Pin 2", pin == 0, () => Config.D.pinCajon = 0));
            cajon.DropDownItems.Add(Opcion("Pin 5", pin == 1, () => Config.D.pinCajon = 1));
            menu.Items.Add(cajon);

            menu.Items.Add("Página de prueba", null, (s, e) => PaginaPrueba());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Salir", null, (s, e) => { icono.Visible = false; Application.Exit(); });
        }

        // Una opción del menú que, al elegirla, cambia la configuración y la guarda.
        static ToolStripMenuItem Opcion(string texto, bool marcada, Action elegir)
        {
            return new ToolStripMenuItem(texto, null, (s, e) => { lock (Config.Cerrojo) { elegir(); Config.Guardar(); } }) { Checked = marcada };
        }

        static void PaginaPrueba()
        {
            try
            {
                string impresora = RawPrinter.Resolver(null);
                Servidor.Enviar(impresora, EscPos.PaginaPrueba(impresora), "Página de prueba", null);
            }
            catch (ErrorCaja ex)
            {
                MessageBox.Show(ex.Message, App.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
