using System;
using System.Globalization;
using Microsoft.Win32;

namespace SynoRa
{
    // Einstellungen in der Registry: je Benutzer (HKCU) und je Gerät (HKLM, nur mit Adminrechten).
    public static class Settings
    {
        const string Key = @"Software\SynoRa";

        static string Read(RegistryKey root, string name)
        {
            try { using (RegistryKey k = root.OpenSubKey(Key)) return k == null ? null : k.GetValue(name) as string; }
            catch { return null; }
        }

        static void Write(RegistryKey root, string name, string value)
        {
            using (RegistryKey k = root.CreateSubKey(Key))
            {
                // null entfernt den Eintrag, damit beim Lesen wieder der Standardwert gilt.
                if (value == null) k.DeleteValue(name, false);
                else k.SetValue(name, value);
            }
        }

        public static string User(string name) { return Read(Registry.CurrentUser, name); }
        public static void SetUser(string name, string value) { Write(Registry.CurrentUser, name, value); }
        public static void SetMachine(string name, string value) { Write(Registry.LocalMachine, name, value); }

        public static string CustomerNo { get { return Read(Registry.LocalMachine, "CustomerNo"); } }

        public static DateTime? LastMaintenance
        {
            get
            {
                DateTime d;
                return DateTime.TryParseExact(Read(Registry.LocalMachine, "LastMaintenance"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
            }
        }
    }
}
