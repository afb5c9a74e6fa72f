using System.Drawing;
using System.IO;
using System.Reflection;

namespace Xibalba.Launcher {
    /// <summary>
    /// Colores, letras e imágenes de Xibalba: obsidiana, hueso, oro, jade y sangre.
    /// </summary>
    public static class Tema {
        public static readonly Color Obsidiana = Color.FromArgb(16, 13, 18);
        public static readonly Color Panel = Color.FromArgb(30, 26, 34);
        public static readonly Color Hueso = Color.FromArgb(232, 223, 204);
        public static readonly Color Gris = Color.FromArgb(140, 135, 127);
        public static readonly Color OroClaro = Color.FromArgb(230, 192, 104);
        public static readonly Color JadeClaro = Color.FromArgb(95, 201, 160);
        public static readonly Color Sangre = Color.FromArgb(200, 60, 50);

        public static Font Fuente(float size) {
            return Fuente(size, FontStyle.Regular);
        }

        public static Font Fuente(float size, FontStyle style) {
            return new Font("Segoe UI", size, style);
        }

        /// <summary>Una imagen incrustada en el exe, o null si no está.</summary>
        public static Image Imagen(string nombre) {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre);
            return s == null ? null : Image.FromStream(s);
        }
    }
}
