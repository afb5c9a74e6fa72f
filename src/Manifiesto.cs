using System.Collections.Generic;

namespace Xibalba.Launcher {
    /// <summary>
    /// Lo que manda el servidor (JSON): versión, exe del juego, enlaces, noticias,
    /// los archivos del juego y el exe del launcher. Lo que falte queda vacío.
    /// </summary>
    public class Manifiesto {
        public string Version { get; set; } = string.Empty;
        public string Exe { get; set; } = string.Empty;
        public Dictionary<string, string> Enlaces { get; set; } = new Dictionary<string, string>();
        public List<Noticia> Noticias { get; set; } = new List<Noticia>();
        public List<Archivo> Archivos { get; set; } = new List<Archivo>();
        public Archivo Launcher { get; set; }
    }

    public class Noticia {
        public string Titulo { get; set; } = string.Empty;
        public string Fecha { get; set; } = string.Empty;
        public string Texto { get; set; } = string.Empty;
    }

    /// <summary>Un archivo en el servidor: ruta ("/carpeta/archivo"), hash SHA-256 y tamaño.</summary>
    public class Archivo {
        public string Ruta { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public long Tamano { get; set; }
    }

    /// <summary>Lo que falta bajar y lo que sobra borrar.</summary>
    public class Plan {
        public List<Archivo> Bajar { get; } = new List<Archivo>();
        public List<string> Borrar { get; } = new List<string>();
    }
}
