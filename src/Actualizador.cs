using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Xibalba.Launcher {
    /// <summary>
    /// Baja el manifiesto, compara con lo instalado y baja o borra lo que haga falta.
    /// Lo que el launcher instaló queda anotado (ruta → hash) en el archivo de estado
    /// de la carpeta del juego.
    /// </summary>
    public class Actualizador {
        private const string Estado = ".xibalba-launcher.json";

        private readonly Uri url;
        private readonly string carpeta;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Actualizador(string url, string carpeta) {
            this.url = new Uri(url);
            this.carpeta = Path.GetFullPath(carpeta);
        }

        public Manifiesto Descargar() {
            using (WebClient web = new WebClient()) {
                web.Encoding = Encoding.UTF8;
                return json.Deserialize<Manifiesto>(web.DownloadString(url));
            }
        }

        /// <summary>
        /// Si el servidor tiene otro launcher, lo baja al lado de exe y devuelve su ruta;
        /// si no, null.
        /// </summary>
        public string LauncherNuevo(Manifiesto m, string exe) {
            if (m.Launcher == null || m.Launcher.Ruta == string.Empty) return null;
            if (string.Equals(Hash(exe), m.Launcher.Hash, StringComparison.OrdinalIgnoreCase))
                return null;
            string nuevo = exe + ".nuevo";
            Bajar(m.Launcher, nuevo);
            return nuevo;
        }

        /// <summary>
        /// Windows no deja borrar un exe que corre, pero sí moverlo: el viejo queda a un lado.
        /// </summary>
        public static void Reemplazar(string exe, string nuevo) {
            string viejo = exe + ".viejo";
            File.Delete(viejo);
            File.Move(exe, viejo);
            File.Move(nuevo, exe);
        }

        public Plan Revisar(Manifiesto m, Avance avance) {
            Dictionary<string, string> estado = LeerEstado();
            Plan plan = new Plan();
            for (int i = 0; i < m.Archivos.Count; i++) {
                Archivo a = m.Archivos[i];
                avance("Revisando archivos (" + (i + 1) + "/" + m.Archivos.Count + ")…",
                    (double)i / m.Archivos.Count);
                FileInfo local = new FileInfo(RutaLocal(a.Ruta));
                string hash;
                if (!local.Exists || local.Length != a.Tamano
                    || !estado.TryGetValue(a.Ruta, out hash) || hash != a.Hash)
                    plan.Bajar.Add(a);
                estado.Remove(a.Ruta);
            }
            plan.Borrar.AddRange(estado.Keys);
            return plan;
        }

        public void Aplicar(Manifiesto m, Plan plan, Avance avance) {
            for (int i = 0; i < plan.Bajar.Count; i++) {
                Archivo a = plan.Bajar[i];
                avance("Descargando " + a.Ruta + " (" + (i + 1) + "/" + plan.Bajar.Count + ")…",
                    (double)i / plan.Bajar.Count);
                Bajar(a, RutaLocal(a.Ruta));
            }
            avance("Borrando archivos viejos…", 1);
            foreach (string ruta in plan.Borrar)
                File.Delete(RutaLocal(ruta));

            Dictionary<string, string> estado = new Dictionary<string, string>();
            foreach (Archivo a in m.Archivos) estado[a.Ruta] = a.Hash;
            File.WriteAllText(Path.Combine(carpeta, Estado), json.Serialize(estado));
        }

        /// <summary>La ruta del servidor dentro de la carpeta del juego; nunca fuera de ella.</summary>
        public string RutaLocal(string ruta) {
            string local = Path.GetFullPath(Path.Combine(carpeta, ruta.TrimStart('/', '\\')));
            if (!local.StartsWith(carpeta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ruta fuera de la carpeta del juego: " + ruta);
            return local;
        }

        /// <summary>Baja a un temporal, revisa el hash y recién entonces lo pone en su lugar.</summary>
        private void Bajar(Archivo a, string destino) {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            string temporal = destino + ".bajando";
            using (WebClient web = new WebClient())
                web.DownloadFile(new Uri(url, a.Ruta.TrimStart('/')), temporal);
            if (!string.Equals(Hash(temporal), a.Hash, StringComparison.OrdinalIgnoreCase)) {
                File.Delete(temporal);
                throw new InvalidDataException("El archivo " + a.Ruta + " llegó dañado.");
            }
            File.Delete(destino);
            File.Move(temporal, destino);
        }

        private Dictionary<string, string> LeerEstado() {
            string ruta = Path.Combine(carpeta, Estado);
            if (!File.Exists(ruta)) return new Dictionary<string, string>();
            return json.Deserialize<Dictionary<string, string>>(File.ReadAllText(ruta));
        }

        private static string Hash(string archivo) {
            using (SHA256 sha = SHA256.Create())
            using (Stream s = File.OpenRead(archivo))
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
