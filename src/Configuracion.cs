using System.Configuration;
using System.IO;
using System.Reflection;

namespace Xibalba.Launcher {
    /// <summary>
    /// Lo que se lee del archivo de configuración del launcher (appSettings).
    /// </summary>
    public class Configuracion {
        /// <summary>El exe del launcher que está corriendo.</summary>
        public static readonly string Exe = Assembly.GetExecutingAssembly().Location;

        public string Url { get; private set; }
        public string Carpeta { get; private set; }

        public Configuracion() {
            Url = ConfigurationManager.AppSettings["Url"];
            Carpeta = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Exe),
                ConfigurationManager.AppSettings["Carpeta"]));
        }
    }
}
