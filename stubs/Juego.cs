// Stand-in del cliente del juego (un programa aparte que no es parte de este repo):
// solo dice que arrancó y en qué carpeta. stubs/iniciar lo compila con mcs.
using System;
using System.Windows.Forms;

public static class Juego {
    public static void Main() {
        string mensaje = "Xibalba-OT arrancó en " + Environment.CurrentDirectory;
        Console.WriteLine(mensaje);
        MessageBox.Show(mensaje, "Xibalba-OT");
    }
}
