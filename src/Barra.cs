using System.Drawing;
using System.Windows.Forms;

namespace Xibalba.Launcher {
    /// <summary>
    /// Barra de progreso dibujada con los colores del tema; Valor va de 0 a 1.
    /// </summary>
    public class Barra : Control {
        private double valor;

        public Barra() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw, true);
        }

        public double Valor {
            get { return valor; }
            set { valor = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Tema.Panel);
            using (Brush oro = new SolidBrush(Tema.OroClaro))
                e.Graphics.FillRectangle(oro, 0, 0, (int)(Width * valor), Height);
        }
    }
}
