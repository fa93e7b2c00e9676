using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace SynoRa
{
    // Installation unter „Programme“, Autostart, Eintrag in „Apps & Features“, Verknüpfungen.
    public static class Installer
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SynoRa";
        const string AppName = "Muster IT Service - Support";

        public static bool IsAdmin
        {
            get
            {
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        static string OwnExe { get { return Path.GetFullPath(typeof(Installer).Assembly.Location); } }

        // Die eigene exe mit Adminrechten (UAC) starten und auf sie warten; -1, wenn abgelehnt.
        public static int RunElevated(string args)
        {
            try
            {
                var psi = new ProcessStartInfo(OwnExe, args);
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Win32Exception e) { Util.Log("Adminrechte abgelehnt: " + e.Message); return -1; }
        }

        // %ProgramFiles% gibt es unter Windows immer (unter Mono wird es gesetzt).
        static string SpecialDir(string variable, params string[] sub)
        {
            string v = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(v) ? null : Path.Combine(v, Path.Combine(sub));
        }

        public static string InstallDir { get { return SpecialDir("ProgramFiles", "SynoRa") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SynoRa"); } }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "SynoRa.exe"); } }

        public static bool RunningFromInstallDir
        {
            get { return string.Equals(Path.GetFullPath(InstalledExe), OwnExe, StringComparison.OrdinalIgnoreCase); }
        }

        // Verknüpfungen im Startmenü und auf dem Desktop aller Benutzer.
        static string StartMenuLink { get { return SpecialDir("ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", AppName + ".url"); } }
        static string DesktopLink { get { return SpecialDir("PUBLIC", "Desktop", AppName + ".url"); } }

        static void WriteLink(string file, string exe)
        {
            if (file == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        }

        public static void Install(string customerNo, bool desktop)
        {
            Directory.CreateDirectory(InstallDir);
            string exe = InstalledExe;
            if (!RunningFromInstallDir) File.Copy(OwnExe, exe, true);
            if (!string.IsNullOrEmpty(customerNo)) Settings.SetMachine("CustomerNo", customerNo.Trim());

            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RunKey)) k.SetValue("SynoRa", "\"" + exe + "\" /tray");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", Util.AppVersion);
                k.SetValue("Publisher", "Muster IT Service");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", InstallDir);
                k.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + exe + "\" /uninstall /silent");
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
            }
            WriteLink(StartMenuLink, exe);
            if (desktop) WriteLink(DesktopLink, exe);
            Util.Log("Installiert: " + exe + " (Version " + Util.AppVersion + ")");
        }

        public static void Uninstall()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RunKey, true)) if (k != null) k.DeleteValue("SynoRa", false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            Settings.SetMachine("CustomerNo", null);
            foreach (string link in new[] { StartMenuLink, DesktopLink }) if (link != null && File.Exists(link)) File.Delete(link);
            // Laufende Kopien beenden, damit sich ihre Dateien löschen lassen.
            int self = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName("SynoRa")) if (p.Id != self) try { p.Kill(); p.WaitForExit(5000); } catch { }
            try { if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true); }
            catch (Exception e)
            {
                // Die laufende exe selbst lässt sich unter Windows erst nach dem Beenden löschen.
                Util.Log("Ordner wird nach dem Beenden entfernt: " + e.Message);
                var psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak > nul & rmdir /s /q \"" + InstallDir + "\"");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                try { Process.Start(psi); } catch { }
            }
            Util.Log("Deinstalliert.");
        }

        // Die installierte Kopie für den angemeldeten Benutzer starten – über den Explorer läuft
        // sie ohne Adminrechte; wo es keinen Explorer gibt, direkt.
        public static void LaunchAsUser()
        {
            try { Process.Start("explorer.exe", "\"" + InstalledExe + "\""); return; } catch { }
            try { Process.Start(InstalledExe, "/restart /show"); }
            catch (Exception e) { Util.Log("Start nach der Installation fehlgeschlagen: " + e.Message); }
        }

        public static void SetMaintenance(DateTime date)
        {
            Settings.SetMachine("LastMaintenance", date.ToString("yyyy-MM-dd"));
        }
    }
}
