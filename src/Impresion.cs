/*
 * Sends raw bytes to Windows printers through the winspool spooler API, and builds the ESC/POS
 * byte sequences for the cash drawer and a test page. Resolver first settles on a printer name:
 * the one requested, else the printer chosen in the configuration, else the Windows default.
 * Imprimir then submits the bytes as a single RAW document of one page. It holds
 * RawPrinter.Cerrojo for the whole job, so this process submits one job at a time, and it turns
 * spooler failures into ErrorCaja exceptions that carry a code, a message for the user and an HTTP
 * status.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using System.ComponentModel;

namespace Obdano.ConectorCaja
{
    internal static class RawPrinter
    {
        /// <summary>
        /// Held by Imprimir from OpenPrinter to ClosePrinter.
        /// </summary>
        public static readonly object Cerrojo = new object();

        /// <summary>
        /// Level-1 document description for StartDocPrinter. pDataType "RAW" makes the spooler pass
        /// the bytes through unchanged, and a non-null pOutputFile sends the job to that file
        /// instead of the printer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        /// <summary>
        /// Field order and types must match the native PRINTER_INFO_2 exactly, because
        /// Marshal.PtrToStructure copies it by position; only pPortName and Attributes are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;            // adonde va el trabajo: LPT1:, USB001, IP_..., o los virtuales que no sirven
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;             // UsarImpresoraSinConexion = 0x400
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// Spooler entry points; SetLastError lets the code read the failure reason with
        /// Marshal.GetLastWin32Error right after a call fails.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOC_INFO_1 di);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

        public static List<string> Impresoras()
        {
            var l = new List<string>();
            // Any failure while listing gives an empty list, so Resolver then reports any
            // requested name as not found.
            try { foreach (string s in PrinterSettings.InstalledPrinters) l.Add(s); } catch { }
            return l;
        }

        // La que Windows marca por defecto aunque el conector tenga otra elegida a mano.
        public static string PredeterminadaWindows()
        {
            try
            {
                var ps = new PrinterSettings();
                return ps.PrinterName;   // una PrinterSettings nueva ya apunta a la predeterminada
            }
            catch { return ""; }
        }

        /// <summary>
        /// Uses the configured printer only while Windows still lists it, matched exactly and
        /// case-sensitively; otherwise it returns the Windows default, which can be empty.
        /// </summary>
        public static string Predeterminada()
        {
            string sel;
            lock (Config.Cerrojo) { sel = Config.D.impresora; }
            if (!string.IsNullOrEmpty(sel) && Impresoras().Contains(sel)) return sel;
            return PredeterminadaWindows();
        }

        /// <summary>
        /// Maps a requested name to the installed printer, ignoring case and surrounding spaces,
        /// and returns the name as Windows spells it; " caja 1 " yields "Caja 1". A null or empty
        /// request uses Predeterminada. Both failures report status 404.
        /// </summary>
        public static string Resolver(string pedida)
        {
            var todas = Impresoras();
            string quiere = string.IsNullOrEmpty(pedida) ? Predeterminada() : pedida.Trim();
            if (string.IsNullOrEmpty(quiere))
                throw new ErrorCaja("SIN_IMPRESORA", "No hay impresora predeterminada. Instala la impresora térmica en Windows o elígela en el menú del Conector de Caja.", 404);
            foreach (string n in todas)
                if (string.Equals(n, quiere, StringComparison.OrdinalIgnoreCase)) return n;
            throw new ErrorCaja("IMPRESORA_NO_ENCONTRADA", "No encontré la impresora \"" + quiere + "\" en Windows. Impresoras disponibles: " + string.Join(", ", todas.ToArray()) + ".", 404);
        }

        // Traduce el error de Windows a un mensaje que indica qué hacer.
        static string MensajeWin32(int codigo, string impresora)
        {
            switch (codigo)
            {
                case 5:    return "Windows no te dio permiso para imprimir en \"" + impresora + "\". Pide al técnico revisar los permisos de la impresora.";
                case 1801: return "Windows no reconoce la impresora \"" + impresora + "\". Revisa el nombre en Configuración > Impresoras.";
                case 1722:
                case 1726:
                case 1753: return "El servicio de impresión de Windows (Cola de impresión) no responde. Reinícialo o reinicia el equipo.";
                case 1804: return "La impresora \"" + impresora + "\" no acepta datos RAW (ESC/POS). Usa el controlador del fabricante o \"Generic / Text Only\".";
                case 1905:
                case 1906: return "La impresora \"" + impresora + "\" fue eliminada o está pendiente de eliminación en Windows.";
            }
            // Codes not listed above fall back to the system's own text for the code.
            return "Windows no pudo imprimir en \"" + impresora + "\" (error " + codigo + ": " + new Win32Exception(codigo).Message + ").";
        }

        /// <summary>
        /// Calls GetPrinter twice: the first call, with no buffer, only reports the size needed;
        /// the second fills a buffer of that size. Returns null when the size is zero or the second
        /// call fails, so the caller skips its checks.
        /// </summary>
        static PRINTER_INFO_2? Info(IntPtr h)
        {
            int need;
            GetPrinter(h, 2, IntPtr.Zero, 0, out need);
            if (need <= 0) return null;
            IntPtr buf = Marshal.AllocHGlobal(need);
            try
            {
                if (!GetPrinter(h, 2, buf, need, out need)) return null;
                // The strings are copied into managed strings here, so the buffer can be freed in
                // finally once this returns.
                return (PRINTER_INFO_2)Marshal.PtrToStructure(buf, typeof(PRINTER_INFO_2));
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // Si archivoSalida se pasa, Windows escribe el trabajo en ese archivo en vez de imprimirlo.
        public static int Imprimir(string impresora, byte[] datos, string documento, string archivoSalida)
        {
            lock (Cerrojo)
            {
                IntPtr h;
                if (!OpenPrinter(impresora, out h, IntPtr.Zero))
                    throw new ErrorCaja("ERROR_IMPRESORA", MensajeWin32(Marshal.GetLastWin32Error(), impresora), 500);
                try
                {
                    // These checks run only for real printing; when the job goes to a file, the
                    // port does not matter.
                    if (archivoSalida == null)
                    {
                        // Rechaza las impresoras virtuales y avisa si la impresora está sin conexión.
                        var inf = Info(h);
                        if (inf != null)
                        {
                            string port = (inf.Value.pPortName ?? "").ToUpperInvariant();
                            // The comparison uses the upper-cased port name; a match rejects the
                            // job with 422 before anything is sent.
                            if (port.StartsWith("PORTPROMPT:") || port.StartsWith("SHRFAX:"))
                                throw new ErrorCaja("IMPRESORA_VIRTUAL", "\"" + impresora + "\" es una impresora virtual (guarda archivos o envía faxes) y no sirve para tiquetes ESC/POS. Elige la impresora térmica.", 422);
                            // Offline mode only writes a log entry; the job is still submitted and
                            // waits in the queue.
                            if ((inf.Value.Attributes & 0x400) != 0)
                                Registro.Info("Aviso: \"" + impresora + "\" está en modo 'Usar impresora sin conexión'; el trabajo quedará en cola.");
                        }
                    }

                    var di = new DOC_INFO_1();
                    di.pDocName = documento;
                    di.pDataType = "RAW";
                    di.pOutputFile = archivoSalida;
                    // StartDocPrinter returns the spooler job id, or 0 on failure; Imprimir
                    // returns this id.
                    int job = StartDocPrinter(h, 1, di);
                    if (job == 0) throw new ErrorCaja("ERROR_IMPRESORA", MensajeWin32(Marshal.GetLastWin32Error(), impresora), 500);
                    try
                    {
                        if (!StartPagePrinter(h))
                            throw new ErrorCaja("ERROR_IMPRESORA", MensajeWin32(Marshal.GetLastWin32Error(), impresora), 500);
                        int escrito;
                        bool ok = WritePrinter(h, datos, datos.Length, out escrito);
                        // The error code is captured before EndPagePrinter, which could overwrite
                        // the last-error value.
                        int err = Marshal.GetLastWin32Error();
                        // The page is closed even when the write failed, before any exception is
                        // thrown.
                        EndPagePrinter(h);
                        if (!ok) throw new ErrorCaja("ERROR_IMPRESORA", MensajeWin32(err, impresora), 500);
                        // WritePrinter can succeed yet take fewer bytes; for example, 120 of 300
                        // written is reported as a cable or connection problem.
                        if (escrito != datos.Length)
                            throw new ErrorCaja("ERROR_IMPRESORA", "La impresora \"" + impresora + "\" recibió solo " + escrito + " de " + datos.Length + " bytes. Revisa el cable o la conexión.", 500);
                    }
                    finally { EndDocPrinter(h); }
                    return job;
                }
                finally { ClosePrinter(h); }
            }
        }
    }

    // Comandos ESC/POS (estándar de las térmicas de caja).
    internal static class EscPos
    {
        // Abrir cajón ESC p m t1 t2: t1/t2 en unidades de 2 ms (25 = 50 ms encendido, 250 = 500 ms apagado).
        public static byte[] Cajon(int pin)
        {
            // Any pin other than 1 selects m = 0, so a request with 5 or -1 behaves like 0.
            return new byte[] { 0x1B, 0x70, (byte)(pin == 1 ? 1 : 0), 25, 250 };
        }

        // Página de prueba: valida la conexión de datos RAW y la página de códigos (858).
        public static byte[] PaginaPrueba(string impresora)
        {
            // This code page must match the ESC t selection sent below, or accented characters
            // print as other glyphs.
            var cp = Encoding.GetEncoding(858);
            var ms = new MemoryStream();
            // W writes raw command bytes and T encodes text in CP858; both append to the same
            // stream in call order.
            Action<byte[]> W = x => ms.Write(x, 0, x.Length);
            Action<string> T = s => { var b = cp.GetBytes(s); ms.Write(b, 0, b.Length); };

            W(new byte[] { 0x1B, 0x40, 0x1B, 0x52, 0x00, 0x1B, 0x74, 19 });   // inicializar + juego internacional USA + página de códigos 858
            W(new byte[] { 0x1B, 0x61, 0x01, 0x1D, 0x21, 0x11 });             // centrar + doble ancho/alto
            T("Obdano POS\n");
            // Back to normal character size, then emphasis on for the version line.
            W(new byte[] { 0x1D, 0x21, 0x00, 0x1B, 0x45, 0x01 });
            T("Conector de Caja " + App.Version + "\n");
            W(new byte[] { 0x1B, 0x45, 0x00 });
            T("Página de prueba\n");
            T(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            // Left alignment for the body of the page.
            W(new byte[] { 0x1B, 0x61, 0x00 });
            T("--------------------------------\n");
            // 21 characters plus the 11 of "Impresora: " fill 32 columns, the width of the dashed
            // rules.
            string imp = impresora.Length > 21 ? impresora.Substring(0, 21) : impresora;
            T("Impresora: " + imp + "\n");
            T("Acentos: áéíóú ÁÉÍÓÚ\n");
            T("Eñes: ñ Ñ   Diéresis: ü Ü\n");
            T("Signos: ¿? ¡! $ € # @ °\n");
            T("--------------------------------\n");
            T("Si los acentos y el signo $ se\nven bien, la página de códigos\n(CP858) está correcta.\n");
            W(new byte[] { 0x1B, 0x64, 0x04, 0x1D, 0x56, 0x01 });             // avanzar y cortar
            return ms.ToArray();
        }
    }
}
