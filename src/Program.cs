/*
 * Starts WinForms with visual styles and runs a Ventana built from Configuracion until it closes.
 */
using System;
using System.Windows.Forms;

namespace Xibalba.Launcher {
    public static class Program {
        [STAThread]
        public static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana(new Configuracion()));
        }
    }
}
