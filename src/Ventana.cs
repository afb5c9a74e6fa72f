/*
 * Runs a borderless launcher window that shows the server's news, version and links, and drives
 * game updates on a background thread. Once the window is shown, a worker thread fetches the
 * manifest. If the manifest offers a newer launcher, the worker swaps it in and restarts.
 * Otherwise it checks files, applies any planned downloads or deletions, and reports progress.
 * Every UI change from that thread goes through EnVentana, which queues it on the window thread.
 * The trabajando flag blocks a second run until Terminar clears it on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Xibalba.Launcher {
    /// <summary>
    /// La ventana: fondo de Xibalba, barra para arrastrarla, noticias, versión,
    /// la barra de progreso y el botón grande de jugar.
    /// El trabajo (buscar actualizaciones, bajar, aplicar) va en un segundo plano
    /// para que la ventana nunca se congele.
    /// </summary>
    public class Ventana : Form {
        /// <summary>
        /// Left panel. The news box is inset from it: left 24+14=38, top 318+44=362, width
        /// 580-22=558, height 250-54=196.
        /// </summary>
        private static readonly Rectangle Noticias =
            Rectangle.FromLTRB(24, 318, 604, 568);
        /// <summary>
        /// Right panel, 256 wide. Its labels and buttons sit at x=634 with width 256-28=228.
        /// </summary>
        private static readonly Rectangle Lado =
            Rectangle.FromLTRB(620, 318, 876, 568);  // enlaces y carpeta/reparar

        private readonly Configuracion config;
        private readonly Actualizador actualizador;

        private readonly RichTextBox noticias;
        private readonly Label estado;
        private readonly Label version;
        private readonly Label carpetaLabel;
        private readonly Barra barra;
        private readonly Boton jugar;
        private readonly Boton discord, web, carpeta, reparar;
        private readonly Image fondo;

        /// <summary>
        /// Stays null until the first manifest arrives. RutaExe falls back to a fixed path and
        /// Abrir does nothing while it is null.
        /// </summary>
        private Manifiesto manifiesto;
        /// <summary>
        /// Set in Comenzar and cleared in Terminar, both on the UI thread, so only one worker
        /// thread runs at a time.
        /// </summary>
        private bool trabajando;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public Ventana(Configuracion config) {
            this.config = config;
            this.actualizador = new Actualizador(config.Url, config.Carpeta);

            Text = "Xibalba-OT";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 660);
            // Mono no siempre maneja bien DoubleBuffered.
            DoubleBuffered = Type.GetType("Mono.Runtime") == null;
            BackColor = Tema.Obsidiana;
            fondo = Tema.Imagen("fondo.png");

            Stream icono = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("icono.ico");
            // The icon resource is optional. If it is missing or unreadable, the window keeps its
            // default icon.
            try { if (icono != null) Icon = new Icon(icono); } catch (Exception) { }

            // Arrastrar por el alto del fondo.
            MouseDown += Arrastrar;
            // The window has no border, so these two bold labels stand in for the close and
            // minimize buttons.
            Label cerrar = Etiqueta("✕", 13f, Tema.OroClaro, new Point(852, 14));
            cerrar.Cursor = Cursors.Hand;
            cerrar.Click += delegate {
                Close();
            };
            Label minimizar = Etiqueta("—", 13f, Tema.OroClaro, new Point(822, 12));
            minimizar.Cursor = Cursors.Hand;
            minimizar.Click += delegate {
                WindowState = FormWindowState.Minimized;
            };

            noticias = new RichTextBox {
                BorderStyle = BorderStyle.None,
                BackColor = Tema.Panel, ForeColor = Tema.Hueso,
                ReadOnly = true, TabStop = false, DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Font = Tema.Fuente(10f), Bounds = new Rectangle(
                    Noticias.Left + 14, Noticias.Top + 44,
                    Noticias.Width - 22, Noticias.Height - 54),
            };
            Controls.Add(noticias);

            // Lado derecho: enlaces arriba, y carpeta/reparar abajo (ver AcomodarBotones).
            int x = Lado.Left + 14;
            int ancho = Lado.Width - 28;
            int arriba = Lado.Top + 46;
            // The version line and the install-folder line stack at y=364 and y=386, above the
            // buttons that AcomodarBotones places from the bottom.
            version = EtiquetaFija("Versión: …", new Rectangle(x, arriba, ancho, 20),
                Tema.Hueso, 9.5f, Tema.Panel);
            carpetaLabel = EtiquetaFija(string.Empty, new Rectangle(x, arriba + 22, ancho, 28),
                Tema.Gris, 8f, Tema.Panel);

            // The link buttons stay hidden until MostrarManifiesto finds matching keys in the
            // manifest's links.
            discord = new Boton("Discord", false) { Visible = false };
            web = new Boton("Página web", false) { Visible = false };
            carpeta = new Boton("Abrir carpeta del juego", false);
            reparar = new Boton("Reparar archivos", false);
            AcomodarBotones();
            discord.Click += delegate { Abrir("discord"); };
            web.Click += delegate { Abrir("web"); };
            // The folder is created first so Explorer still opens before anything is installed.
            carpeta.Click += delegate {
                Directory.CreateDirectory(config.Carpeta);
                Process.Start("explorer.exe", "\"" + config.Carpeta + "\"");
            };
            reparar.Click += delegate { Reparar(); };
            Controls.AddRange(new Control[] { discord, web, carpeta, reparar });

            // Estado, barra y el botón grande.
            estado = EtiquetaFija("Buscando actualizaciones…",
                new Rectangle(24, 584, 620, 20), Tema.Hueso, 9.5f, Tema.Obsidiana);
            barra = new Barra { Bounds = new Rectangle(24, 608, 620, 18) };
            Controls.Add(barra);

            // Stays disabled until Terminar finds the game executable on disk.
            jugar = new Boton("JUGAR", true) {
                Bounds = new Rectangle(660, 580, 216, 50), Enabled = false,
            };
            jugar.Click += delegate { Jugar(); };
            Controls.Add(jugar);

            carpetaLabel.Text = "Instalado en: " + config.Carpeta;
            // Work starts on Shown, so the window handle exists before the worker's first
            // BeginInvoke.
            Shown += delegate { Comenzar(); };
        }

        /// <summary>
        /// The image is drawn at its own size from the top-left corner. Without an image, the
        /// background is filled with the theme colour.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            if (fondo != null)
                e.Graphics.DrawImage(fondo, new Rectangle(0, 0, fondo.Width, fondo.Height));
            else
                e.Graphics.Clear(Tema.Obsidiana);
        }

        /// <summary>
        /// Pone los botones del lado derecho abajo del todo, saltando el de Discord o
        /// la página del juego cuando no hay enlace configurado.
        /// </summary>
        private void AcomodarBotones() {
            int x = Lado.Left + 14;
            int ancho = Lado.Width - 28;
            // Fills the panel upward in 36-pixel steps. With both links visible: reparar at
            // 568-14-28=526, carpeta 490, web 454, discord 418. If web is hidden, discord takes
            // 454, leaving no gap.
            int y = Lado.Bottom - 14 - 28;
            foreach (Boton boton in new Boton[] { reparar, carpeta, web, discord }) {
                if ((boton == discord || boton == web) && !boton.Visible) continue;
                boton.Bounds = new Rectangle(x, y, ancho, 28);
                y -= 36;
            }
        }

        /// <summary>
        /// Auto-sized, transparent, bold label, added to the form before it is returned.
        /// </summary>
        private Label Etiqueta(string texto, float size, Color color, Point p) {
            Label l = new Label {
                Text = texto, AutoSize = true, BackColor = Color.Transparent,
                ForeColor = color, Font = Tema.Fuente(size, FontStyle.Bold), Location = p,
            };
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Fixed-size label with ellipsis and an opaque background, so long paths are cut off
        /// instead of spilling over the panel.
        /// </summary>
        private Label EtiquetaFija(string texto, Rectangle r, Color color, float size, Color fondo) {
            Label l = new Label {
                Text = texto, AutoSize = false, BackColor = fondo, ForeColor = color,
                Font = Tema.Fuente(size), Bounds = r, AutoEllipsis = true,
            };
            Controls.Add(l);
            return l;
        }

        // ---- Trabajo en segundo plano ----

        private void Comenzar() {
            if (trabajando) return;
            trabajando = true;
            jugar.Enabled = false;
            jugar.Text = "JUGAR";
            reparar.Enabled = false;
            estado.ForeColor = Tema.Hueso;
            // A background thread so it cannot keep the process alive after the window closes.
            Thread hilo = new Thread(Trabajar);
            hilo.IsBackground = true;
            hilo.Start();
        }

        /// <summary>
        /// The steps run in this order: fetch the manifest, show it, check for a new launcher, then
        /// check files and apply the plan. Any exception from any step lands in the catch block
        /// below.
        /// </summary>
        private void Trabajar() {
            try {
                Avisar("Buscando actualizaciones…", 0);
                Manifiesto m = actualizador.Descargar();
                EnVentana(delegate { MostrarManifiesto(m); });

                // Null means the launcher needs no replacement. Otherwise it is the path of the
                // new executable.
                string exeLauncher = actualizador.LauncherNuevo(m, Configuracion.Exe);
                if (exeLauncher != null) {
                    Avisar("Actualizando el launcher…", 1);
                    Actualizador.Reemplazar(Configuracion.Exe, exeLauncher);
                    Process.Start(Configuracion.Exe);   // el nuevo pasa a ser este
                    // Closing lets the old process exit once the replacement has started.
                    // trabajando is left set because the window is going away.
                    EnVentana(delegate { Close(); });
                    return;
                }

                Plan plan = actualizador.Revisar(m, delegate(string mensaje, double fraccion) {
                    Avisar(mensaje, fraccion);
                });
                // Apply is skipped when nothing needs downloading or deleting. The bar is then
                // filled by Terminar.
                if (plan.Bajar.Count > 0 || plan.Borrar.Count > 0)
                    actualizador.Aplicar(m, plan, delegate(string mensaje, double fraccion) {
                        Avisar(mensaje, fraccion);
                    });
                EnVentana(delegate {
                    Terminar(plan.Bajar.Count > 0 ? "Juego actualizado. ¡Listo para jugar!"
                        : "Todo al día. ¡Listo para jugar!", Tema.JadeClaro);
                });
            } catch (Exception ex) {
                EnVentana(delegate {
                    // If the manifest never arrived, RutaExe checks the default path.
                    bool hayJuego = File.Exists(RutaExe());
                    Terminar((hayJuego
                        ? "No se pudo actualizar (puedes jugar con la versión instalada): "
                        : "No se pudo descargar el juego: ") + ex.Message, Tema.Sangre);
                    // With no game installed, the big button becomes a retry button. This
                    // overrides the disabled state Terminar just set.
                    if (!hayJuego) {
                        jugar.Text = "REINTENTAR";
                        jugar.Enabled = true;
                    }
                });
            }
        }

        /// <summary>
        /// Called only through EnVentana, so it runs on the UI thread. It re-enables repair and
        /// enables play only if the executable exists.
        /// </summary>
        private void Terminar(string mensaje, Color color) {
            trabajando = false;
            barra.Valor = 1;
            estado.Text = mensaje;
            estado.ForeColor = color;
            reparar.Enabled = true;
            jugar.Text = "JUGAR";
            jugar.Enabled = File.Exists(RutaExe());
            if (jugar.Enabled) jugar.Focus();
        }

        /// <summary>
        /// Safe to call from the worker. The update is queued, not awaited, so the worker keeps
        /// going.
        /// </summary>
        private void Avisar(string mensaje, double fraccion) {
            EnVentana(delegate {
                estado.Text = mensaje;
                barra.Valor = fraccion;
            });
        }

        /// <summary>
        /// Dropped if the form is already disposed. BeginInvoke throws InvalidOperationException if
        /// the handle is gone between the check and the call, and that case is ignored.
        /// </summary>
        private void EnVentana(MethodInvoker accion) {
            if (IsDisposed) return;
            try { BeginInvoke(accion); } catch (InvalidOperationException) { }
        }

        // ---- Datos del servidor ----

        private void MostrarManifiesto(Manifiesto m) {
            // From here on, RutaExe and Abrir use this manifest.
            manifiesto = m;
            // An empty version is shown as "-".
            version.Text = "Versión: " + (m.Version == string.Empty ? "-" : m.Version);
            discord.Visible = m.Enlaces.ContainsKey("discord");
            web.Visible = m.Enlaces.ContainsKey("web");
            AcomodarBotones();

            // Each news item is appended as title, optional date, body, and a 6-point blank line
            // that spaces the entries.
            noticias.Clear();
            if (m.Noticias.Count == 0) {
                Escribir("Sin noticias por ahora.", Tema.Gris, 10f, FontStyle.Italic);
                return;
            }
            foreach (Noticia n in m.Noticias) {
                Escribir(n.Titulo, Tema.OroClaro, 12f, FontStyle.Bold);
                if (n.Fecha != string.Empty) Escribir(n.Fecha, Tema.Gris, 8.5f, FontStyle.Regular);
                Escribir(n.Texto, Tema.Hueso, 10f, FontStyle.Regular);
                Escribir(string.Empty, Tema.Hueso, 6f, FontStyle.Regular);
            }
            // After appending, the caret is moved back so the box shows the first item.
            noticias.SelectionStart = 0;
            noticias.ScrollToCaret();
        }

        private void Escribir(string texto, Color color, float size, FontStyle style) {
            // With the caret at the end and an empty selection, the colour and font set here apply
            // to the text AppendText adds.
            noticias.SelectionStart = noticias.TextLength;
            noticias.SelectionLength = 0;
            noticias.SelectionColor = color;
            noticias.SelectionFont = Tema.Fuente(size, style);
            noticias.AppendText(texto + Environment.NewLine);
        }

        private string RutaExe() {
            // If RutaLocal fails, the result is an empty string. File.Exists returns false for it,
            // so play stays off.
            string exe = manifiesto != null ? manifiesto.Exe : "/Xibalba-OT.exe";
            try { return actualizador.RutaLocal(exe); } catch (Exception) { return string.Empty; }
        }

        // ---- Botones ----

        private void Jugar() {
            // Retry runs the whole update again instead of launching the game.
            if (jugar.Text == "REINTENTAR") { Comenzar(); return; }
            string exe = RutaExe();
            // A missing executable also triggers an update run.
            if (!File.Exists(exe)) { Comenzar(); return; }
            try {
                // Started from the game folder without the shell. The launcher closes only if the
                // start succeeds, and stays open to show the error otherwise.
                Process.Start(new ProcessStartInfo(exe) {
                    WorkingDirectory = config.Carpeta, UseShellExecute = false, CreateNoWindow = true,
                });
                Close();
            } catch (Exception ex) {
                estado.Text = "No se pudo abrir el juego: " + ex.Message;
                estado.ForeColor = Tema.Sangre;
            }
        }

        private void Reparar() {
            // The state file is not deleted while a worker is running.
            if (trabajando) return;
            // Olvidar el estado hace que todo se revise y se rebaje de nuevo.
            try { File.Delete(Path.Combine(config.Carpeta, ".xibalba-launcher.json")); }
            catch (Exception) { }
            Comenzar();
        }

        private void Abrir(string enlace) {
            string url;
            // Links absent from the manifest are ignored.
            if (manifiesto != null && manifiesto.Enlaces.TryGetValue(enlace, out url))
                Process.Start(url);
        }

        private void Arrastrar(object sender, MouseEventArgs e) {
            // Dragging only works in the top 300 pixels of the client area.
            if (e.Button != MouseButtons.Left || e.Y > 300) return;   // solo el alto del fondo
            try {
                ReleaseCapture();
                // 0xA1 is WM_NCLBUTTONDOWN. Sending it with HTCAPTION after releasing capture
                // makes Windows move the window as if its title bar were dragged.
                SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);  // HTCAPTION
            } catch (Exception) { }
        }
    }

    /// <summary>
    /// Signature for progress callbacks: a status message and a completion fraction, matching
    /// Avisar.
    /// </summary>
    public delegate void Avance(string mensaje, double fraccion);
}
