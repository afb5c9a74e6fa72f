using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

namespace Xibalba.Launcher.Tests {
    /// <summary>
    /// El trabajo de Ventana.Trabajar contra un servidor que es una carpeta (file://).
    /// </summary>
    public class ActualizadorTests : IDisposable {
        /// <summary>
        /// A random name under the temp folder keeps the files of each test instance apart from
        /// those of any other.
        /// </summary>
        private readonly string raiz = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string servidor, carpeta;
        private readonly Actualizador actualizador;

        public ActualizadorTests() {
            servidor = Directory.CreateDirectory(Path.Combine(raiz, "servidor")).FullName;
            // The game folder is not created here: Bajar creates directories as it downloads, and
            // a missing state file reads as empty, so the first check plans every file for
            // download.
            carpeta = Path.Combine(raiz, "juego");
            // Bajar resolves each trimmed Ruta against this URI, so "/a.dat" becomes the file
            // a.dat next to manifiesto.json.
            actualizador = new Actualizador(new Uri(Path.Combine(servidor, "manifiesto.json")).AbsoluteUri, carpeta);
        }

        public void Dispose() {
            Directory.Delete(raiz, true);
        }

        /// <summary>Pone en el servidor cada archivo (su texto es su ruta) y su manifiesto.</summary>
        private Manifiesto Servir(params string[] rutas) {
            List<object> archivos = new List<object>();
            foreach (string ruta in rutas) {
                string archivo = Path.Combine(servidor, ruta.TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(archivo));
                File.WriteAllText(archivo, ruta);
                using (SHA256 sha = SHA256.Create())
                    archivos.Add(new { ruta, tamano = ruta.Length,
                        hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(archivo))).Replace("-", "") });
            }
            File.WriteAllText(Path.Combine(servidor, "manifiesto.json"),
                new JavaScriptSerializer().Serialize(new { exe = "/Xibalba-OT.exe", archivos }));
            return actualizador.Descargar();
        }

        /// <summary>Lo que hace Ventana.Trabajar una vez bajado el manifiesto.</summary>
        private Plan Actualizar(Manifiesto m) {
            Plan plan = actualizador.Revisar(m, delegate { });
            // Aplicar also rewrites the state file, so when nothing is planned the existing state
            // stays untouched.
            if (plan.Bajar.Count > 0 || plan.Borrar.Count > 0)
                actualizador.Aplicar(m, plan, delegate { });
            return plan;
        }

        private bool Instalado(string ruta) {
            string local = actualizador.RutaLocal(ruta);
            return File.Exists(local) && File.ReadAllText(local) == ruta;
        }

        [Fact]
        public void Baja_el_juego_y_la_segunda_vez_todo_esta_al_dia() {
            Manifiesto m = Servir("/Xibalba-OT.exe", "/datos/mapa.otbm");
            // The manifest has no launcher entry, so LauncherNuevo returns null before it hashes
            // any file.
            Assert.Null(actualizador.LauncherNuevo(m, Configuracion.Exe));
            Assert.Equal(2, Actualizar(m).Bajar.Count);
            Assert.True(Instalado(m.Exe) && Instalado("/datos/mapa.otbm"));

            // On the second pass the lengths match and the state file holds the manifest hashes,
            // so nothing is downloaded or deleted.
            Plan otra = Actualizar(actualizador.Descargar());
            Assert.Empty(otra.Bajar);
            Assert.Empty(otra.Borrar);
        }

        [Fact]
        public void Lee_noticias_version_y_enlaces_y_lo_que_falta_queda_vacio() {
            File.WriteAllText(Path.Combine(servidor, "manifiesto.json"), "{\"version\":\"1.2\"," +
                "\"enlaces\":{\"web\":\"https://example.com/\"},\"noticias\":[{\"titulo\":\"Ñandú\"}]}");
            Manifiesto m = actualizador.Descargar();
            Assert.Equal("1.2", m.Version);
            Assert.Equal("https://example.com/", m.Enlaces["web"]);
            Assert.Equal("Ñandú", m.Noticias[0].Titulo);
            Assert.Equal(string.Empty, m.Noticias[0].Fecha);

            File.WriteAllText(Path.Combine(servidor, "manifiesto.json"), "{}");
            m = actualizador.Descargar();
            Assert.Equal(string.Empty, m.Version);
            Assert.Empty(m.Enlaces);
            Assert.Empty(m.Noticias);
        }

        [Fact]
        public void Borra_lo_que_el_servidor_ya_no_tiene() {
            Actualizar(Servir("/Xibalba-OT.exe", "/viejo.dat"));
            // "/viejo.dat" is still in the state file but not in the new manifest, so it is the
            // only key Revisar leaves over for Borrar.
            Assert.Equal(new[] { "/viejo.dat" }, Actualizar(Servir("/Xibalba-OT.exe")).Borrar);
            Assert.False(File.Exists(actualizador.RutaLocal("/viejo.dat")));
            Assert.True(Instalado("/Xibalba-OT.exe"));
        }

        [Fact]
        public void Baja_y_pone_el_launcher_nuevo() {
            string exe = Path.Combine(raiz, "L.exe");
            File.WriteAllText(exe, "viejo");
            Manifiesto m = Servir("/L.exe");
            // The exe holds "viejo", whose hash differs from the served file's, so LauncherNuevo
            // downloads to L.exe.nuevo.
            m.Launcher = m.Archivos[0];

            Actualizador.Reemplazar(exe, actualizador.LauncherNuevo(m, exe));
            Assert.Equal("/L.exe", File.ReadAllText(exe));
            Assert.Equal("viejo", File.ReadAllText(exe + ".viejo"));
            Assert.Null(actualizador.LauncherNuevo(m, exe));
        }

        [Fact]
        public void Un_archivo_danado_falla_y_deja_el_juego_instalado() {
            Manifiesto m = Servir("/Xibalba-OT.exe");
            Actualizar(m);
            // The changed hash differs from the state file, so a download is planned; Bajar then
            // rejects the download, deletes the temporary file and throws before touching the
            // installed copy.
            m.Archivos[0].Hash = "otro";
            Exception ex = Assert.Throws<InvalidDataException>(() => Actualizar(m));
            Assert.Contains("/Xibalba-OT.exe", ex.Message);
            Assert.True(Instalado(m.Exe));

            Directory.Delete(servidor, true);
            Assert.ThrowsAny<Exception>(() => actualizador.Descargar());
        }

        [Fact]
        public void Reparar_y_los_cambios_locales_hacen_bajar_de_nuevo() {
            Manifiesto m = Servir("/Xibalba-OT.exe", "/a.dat", "/b.dat");
            Actualizar(m);
            // "otro tamaño" is longer than the six characters of "/a.dat", so the length check
            // catches it; the missing b.dat is planned too, in manifest order.
            File.WriteAllText(actualizador.RutaLocal("/a.dat"), "otro tamaño");
            File.Delete(actualizador.RutaLocal("/b.dat"));
            Assert.Equal(new[] { "/a.dat", "/b.dat" }, Actualizar(m).Bajar.Select(a => a.Ruta));

            // With no state file every lookup fails, so all three files are downloaded even when
            // intact.
            File.Delete(Path.Combine(carpeta, ".xibalba-launcher.json"));   // lo que hace Reparar
            Assert.Equal(3, Actualizar(m).Bajar.Count);
            Assert.True(Instalado("/a.dat"));
        }

        [Fact]
        public void Una_ruta_no_sale_de_la_carpeta_del_juego() {
            // Once trimmed, "../fuera.exe" resolves to the root beside the game folder, which does
            // not start with the folder plus a separator.
            Assert.Throws<InvalidDataException>(() => actualizador.RutaLocal("/../fuera.exe"));
            Manifiesto m = Servir("/a.dat");
            m.Archivos[0].Ruta = "/../../a.dat";
            // Revisar calls RutaLocal before any download, so the bad path throws there.
            Assert.Throws<InvalidDataException>(() => Actualizar(m));
        }
    }
}
