/*
 * A button control that draws itself in the theme colors: OnPaint repaints the whole client area,
 * and any change of text or of Enabled asks for a repaint so the colors follow the current state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Xibalba.Launcher {
    /// <summary>
    /// Botón dibujado con los colores del tema; el principal (JUGAR) es dorado y grande.
    /// </summary>
    public class Boton : Control {
        private readonly bool principal;

        public Boton(string texto, bool principal) {
            this.principal = principal;
            Text = texto;
            Cursor = Cursors.Hand;
            Font = Tema.Fuente(principal ? 16f : 9.5f, FontStyle.Bold);
            // UserPaint and AllPaintingInWmPaint leave all drawing to OnPaint, and ResizeRedraw
            // repaints the whole control after a resize instead of only the newly exposed part.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnTextChanged(EventArgs e) {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Color borde = Enabled ? Tema.OroClaro : Tema.Gris;
            // Only an enabled main button gets the gold fill and dark text; when disabled it looks
            // like an ordinary button, with grey border and grey text.
            Color fondo = principal && Enabled ? Tema.OroClaro : Tema.Panel;
            Color letra = principal && Enabled ? Tema.Obsidiana : borde;
            e.Graphics.Clear(fondo);
            // The outline is drawn at Width - 1 and Height - 1 so its right and bottom edges stay
            // inside the client area.
            using (Pen pen = new Pen(borde))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, letra,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
