/*
 * Handles the update command. It asks the server for the latest version and returns 0 if that is
 * not newer; otherwise it downloads the installer to the temp folder and starts it with /install
 * /silent without waiting. Any failure, including a version string that cannot be parsed, is
 * logged and gives exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SynoRa
{
    // /update: neuere Version vom Server laden und installieren lassen.
    public static class Updater
    {
        public static int Run()
        {
            try
            {
                Dictionary<string, object> d = Api.Call("update");
                string version = Api.Str(d, "version");
                // An empty version means there is no update. Versions are compared as
                // System.Version, so 1.10.0 counts as newer than 1.9.0.
                if (string.IsNullOrEmpty(version) || new Version(version) <= new Version(Util.AppVersion))
                {
                    Util.Log("Update: Version " + Util.AppVersion + " ist aktuell.");
                    return 0;
                }
                string file = Path.Combine(Path.GetTempPath(), "SynoRa-" + version + ".exe");
                // The URL may be relative and is resolved against Api.Base; download progress is
                // ignored.
                Api.Download(new Uri(new Uri(Api.Base), Api.Str(d, "url")).AbsoluteUri, file, delegate(int p) { });
                Process.Start(file, "/install /silent");
                Util.Log("Update auf Version " + version + " gestartet.");
                return 0;
            }
            catch (Exception e) { Util.Log("Update fehlgeschlagen: " + e.Message); return 1; }
        }
    }
}
