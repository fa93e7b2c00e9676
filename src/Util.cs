using System;
using System.Diagnostics;
using System.IO;

namespace SynoRa
{
    // Kleine Helfer: Version, Protokoll, Öffnen von Links und Dateien.
    public static class Util
    {
        public static string AppVersion { get { return typeof(Util).Assembly.GetName().Version.ToString(3); } }

        // Eigener Ordner der App für Protokoll und Downloads.
        public static string DataDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoRa");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        static readonly object logLock = new object();

        public static void Log(string text)
        {
            // Protokollieren darf nie selbst einen Fehler auslösen.
            try { lock (logLock) File.AppendAllText(Path.Combine(DataDir, "synora.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine); }
            catch { }
        }

        public static void Open(string target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception e) { Log("Öffnen fehlgeschlagen: " + target + " (" + e.Message + ")"); }
        }
    }
}
