/*
 * Reads the command line and opens the main window on the chosen root, tools folder and menu
 * choice.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
    // Gestion.exe [-Racine DIR] [-Outils DIR] [-Choix N]
    [STAThread]
    private static void Main(string[] args)
    {
        string racine = Environment.CurrentDirectory;
        string outils = "";
        int choix = 0;
        // Arguments are read in name/value pairs. Unknown names are skipped, a trailing unpaired
        // argument is ignored, and a value for -choix that does not parse leaves 0.
        for (int index = 0; index + 1 < args.Length; index += 2)
        {
            string name = args[index].ToLowerInvariant();
            if (name == "-racine") racine = args[index + 1];
            else if (name == "-outils") outils = args[index + 1];
            else if (name == "-choix") int.TryParse(args[index + 1], out choix);
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // An empty tools path stays empty, because Path.GetFullPath rejects an empty string.
        Application.Run(new MainForm(Path.GetFullPath(racine), outils != "" ? Path.GetFullPath(outils) : "", choix));
    }
}
