/*
 * Gathers a snapshot of the local Windows machine from the registry, WMI, the SecurityCenter2
 * namespace, the Windows Update agent and the system drive, all without network access. Small
 * helpers (Reg, Wmi, FreePercent) return null, "?" or zero instead of throwing, so every public
 * method degrades to a placeholder when a source is missing. Status turns antivirus, firewall,
 * update, disk, uptime and maintenance data into StatusItem entries with numeric levels chosen by
 * thresholds. Collect builds a plain multi-line text report from the same sources plus Settings
 * and Util values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SynoRa
{
    // Sammelt Systemdaten lokal per WMI/Registry.
    public static class SysInfo
    {
        /// <summary>
        /// One entry per product reported by the SecurityCenter2 AntiVirusProduct class.
        /// </summary>
        public class AvInfo
        {
            public string Name;
            public bool Enabled;
            /// <summary>
            /// Both flags are derived from bit fields of productState in Antivirus, not read
            /// directly.
            /// </summary>
            public bool UpToDate;
        }

        /// <summary>
        /// Always opens HKLM through the 64-bit view, so a 32-bit process still reads the 64-bit
        /// keys. Returns null when the key or value is missing or any exception occurs, and callers
        /// rely on that null for their fallbacks.
        /// </summary>
        static string Reg(string path, string name)
        {
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(path))
                {
                    object v = k == null ? null : k.GetValue(name);
                    return v == null ? null : v.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Example: ProductName "Windows 10 Pro", CurrentBuild "22631", UBR "3007", DisplayVersion
        /// "23H2" gives "Windows 11 Pro 23H2 (Build 22631.3007)". ReleaseId is used only when
        /// DisplayVersion is absent, and a missing build leaves "(Build )".
        /// </summary>
        public static string WindowsVersion()
        {
            string product = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
            string build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") ?? "";
            string ubr = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
            string display = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
                          ?? Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId") ?? "";
            int bn;
            // Windows 11 meldet sich trotz Build 22000+ noch als „Windows 10“
            if (int.TryParse(build, out bn) && bn >= 22000)
                product = product.Replace("Windows 10", "Windows 11");
            return (product + " " + display).Trim() + " (Build " + build + (ubr != null ? "." + ubr : "") + ")";
        }

        /// <summary>
        /// Returns the trimmed text of the first non-null property among the query results, or null
        /// on no match or any error. A null scope means root\cimv2.
        /// </summary>
        static string Wmi(string query, string prop, string scope)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(scope ?? @"root\cimv2", query))
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o[prop];
                        if (v != null) return v.ToString().Trim();
                    }
            }
            catch { }
            return null;
        }

        public static string Model()
        {
            // Manufacturer and Model run as two separate queries because Wmi returns one property
            // per call.
            string m = Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Manufacturer", null);
            string mo = Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", "Model", null);
            return ((m ?? "") + " " + (mo ?? "")).Trim();
        }

        public static string Ram()
        {
            string b = Wmi("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", "TotalPhysicalMemory", null);
            long v;
            // A null or non-numeric WMI result fails TryParse and yields "?".
            if (!long.TryParse(b, out v)) return "?";
            // Example: 17,044,000,000 bytes / 2^30 ≈ 15.87, rounded to "16 GB".
            return Math.Round(v / (1024.0 * 1024 * 1024)) + " GB";
        }

        public static DriveInfo SystemDrive()
        {
            // The drive root comes from the system directory path, for example "C:\".
            try { return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)); }
            catch { return null; }
        }

        public static string DiskText()
        {
            DriveInfo d = SystemDrive();
            if (d == null) return "?";
            return string.Format("{0} {1:N1} GB von {2:N1} GB frei ({3} %)",
                d.Name.TrimEnd('\\'), d.AvailableFreeSpace / (1024.0 * 1024 * 1024),
                d.TotalSize / (1024.0 * 1024 * 1024), FreePercent(d));
        }

        /// <summary>
        /// Integer percentage, truncated: 49 GB free of 500 GB gives 9, not 10. A zero or negative
        /// size returns 0 instead of dividing by zero.
        /// </summary>
        static int FreePercent(DriveInfo d)
        {
            if (d.TotalSize <= 0) return 0;
            return (int)(100L * d.AvailableFreeSpace / d.TotalSize);
        }

        public static TimeSpan? Uptime()
        {
            string b = Wmi("SELECT LastBootUpTime FROM Win32_OperatingSystem", "LastBootUpTime", null);
            if (b == null) return null;
            // LastBootUpTime arrives as a WMI datetime string; a format the converter rejects also
            // gives null.
            try { return DateTime.Now - ManagementDateTimeConverter.ToDateTime(b); } catch { return null; }
        }

        public static List<AvInfo> Antivirus()
        {
            var list = new List<AvInfo>();
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2",
                    "SELECT displayName, productState FROM AntiVirusProduct"))
                    foreach (ManagementObject o in s.Get())
                    {
                        int st = Convert.ToInt32(o["productState"]);
                        var av = new AvInfo();
                        av.Name = Convert.ToString(o["displayName"]);
                        // Example: productState 0x1000 gives (0x1000 >> 12) & 0xF = 1, so Enabled,
                        // and (0x1000 >> 4) & 0xF = 0, so UpToDate.
                        av.Enabled = ((st >> 12) & 0xF) == 1;
                        av.UpToDate = ((st >> 4) & 0xF) == 0;  // 0 = aktuell
                        list.Add(av);
                    }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Null only when neither profile value can be read. A single missing value does not count
        /// as "0", so the other profile alone decides.
        /// </summary>
        static bool? WindowsFirewallOn()
        {
            string a = Reg(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile", "EnableFirewall");
            string b = Reg(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile", "EnableFirewall");
            if (a == null && b == null) return null;
            return a != "0" && b != "0";
        }

        /// <summary>
        /// Uses the same bits 12–15 test as Antivirus, and returns true as soon as one product
        /// passes it.
        /// </summary>
        static bool ThirdPartyFirewallOn()
        {
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT productState FROM FirewallProduct"))
                    foreach (ManagementObject o in s.Get())
                        if (((Convert.ToInt32(o["productState"]) >> 12) & 0xF) == 1) return true;
            }
            catch { }
            return false;
        }

        // Datum des letzten echten Systemupdates: die Antivirus-Signaturen veraendern den
        // Zeitstempel von Windows Update, deshalb ueber die WUA-History filtern (lokal, offline).
        public static DateTime? LastWindowsUpdate()
        {
            try
            {
                Type wu = Type.GetTypeFromProgID("Microsoft.Update.Session");
                dynamic session = Activator.CreateInstance(wu);
                dynamic searcher = session.CreateUpdateSearcher();
                int count = searcher.GetTotalHistoryCount();
                if (count <= 0) return null;
                // At most 150 history entries are read, whatever the total count.
                dynamic hist = searcher.QueryHistory(0, Math.Min(count, 150));
                DateTime? best = null;
                var antivirusRx = new Regex("Defender|Security Intelligence|Antimalware|Sicherheitsinformation|KB2267602|KB890830|Malicious Software|Tool zum Entfernen", RegexOptions.IgnoreCase);
                for (int i = 0; i < hist.Count; i++)
                {
                    var e = hist.Item(i);
                    var title = (string)e.Title;
                    int rc = (int)e.ResultCode, op = (int)e.Operation;
                    // Skipped are entries whose Operation is not 1 or whose ResultCode is not 2,
                    // entries without a title, and titles matching the antivirus/removal-tool
                    // pattern, so signature updates do not refresh the date.
                    if (op != 1 || rc != 2 || title == null || antivirusRx.IsMatch(title)) continue;
                    DateTime d = ((DateTime)e.Date).ToLocalTime();
                    // Keeps the latest date of all qualifying entries rather than assuming any
                    // order in the history.
                    if (best == null || d > best.Value) best = d;
                }
                return best;
            }
            catch { return null; }
        }

        public static List<StatusItem> Status()
        {
            var list = new List<StatusItem>();
            List<AvInfo> av = Antivirus();
            // Only the first enabled product is rated; further enabled ones are ignored.
            AvInfo active = av.Find(a => a.Enabled);
            if (active == null)
                list.Add(new StatusItem("Virenschutz",
                    av.Count == 0 ? -1 : 2,
                    av.Count == 0 ? "Status nicht abrufbar" : "Kein aktiver Virenschutz!"));
            else if (!active.UpToDate)
                list.Add(new StatusItem("Virenschutz", 1, active.Name + ": nicht aktuell"));
            else
                list.Add(new StatusItem("Virenschutz", 0, active.Name + " aktiv"));

            bool? fw = WindowsFirewallOn();
            // Windows firewall on, or any third-party firewall on, counts as on. Otherwise "off"
            // needs a definite false from the registry, else the status is unknown.
            if ((fw == true) || ThirdPartyFirewallOn())
                list.Add(new StatusItem("Firewall", 0, "Eingeschaltet"));
            else if (fw == false)
                list.Add(new StatusItem("Firewall", 2, "Ausgeschaltet!"));
            else
                list.Add(new StatusItem("Firewall", -1, "Status nicht abrufbar"));

            DateTime? upd = LastWindowsUpdate();
            if (upd == null)
                list.Add(new StatusItem("Windows-Updates", -1, "Status nicht abrufbar"));
            else
            {
                int days = (int)(DateTime.Now - upd.Value).TotalDays;
                string txt = "Letztes Update am " + upd.Value.ToString("dd.MM.yyyy");
                list.Add(new StatusItem("Windows-Updates",
                    days > 60 ? 2 : (days > 35 ? 1 : 0), txt));
            }

            DriveInfo sys = SystemDrive();
            if (sys != null)
            {
                int pct = FreePercent(sys);
                // Under 10 % free gives level 2, 10–14 % gives 1. No disk item is added when the
                // drive cannot be opened.
                list.Add(new StatusItem("Speicherplatz",
                    pct < 10 ? 2 : (pct < 15 ? 1 : 0),
                    string.Format("{0:N0} GB frei ({1} %)", sys.AvailableFreeSpace / (1024.0 * 1024 * 1024), pct)));
            }

            TimeSpan? up = Uptime();
            if (up != null)
            {
                // Truncated: 23 hours of uptime count as 0 days, "Heute neu gestartet". A missing
                // uptime adds no item at all.
                int days = (int)up.Value.TotalDays;
                list.Add(new StatusItem("Neustart", days > 14 ? 1 : 0,
                    days == 0 ? "Heute neu gestartet" : ("Vor " + days + (days == 1 ? " Tag" : " Tagen") + " neu gestartet")));
            }

            DateTime? m = Settings.LastMaintenance;
            if (m == null)
                list.Add(new StatusItem("PC-Wartung", -1, "Noch keine Wartung erfasst"));
            else
            {
                int days = (int)(DateTime.Now - m.Value).TotalDays;
                // More than 90 days since the recorded maintenance gives level 1.
                list.Add(new StatusItem("PC-Wartung", days > 90 ? 1 : 0,
                    "Gewartet am " + m.Value.ToString("dd.MM.yyyy")));
            }
            return list;
        }

        public static string Collect()
        {
            var sb = new StringBuilder();
            sb.AppendLine("PC-Name:        " + Environment.MachineName);
            sb.AppendLine("Kundennummer:   " + (Settings.CustomerNo ?? "-"));
            sb.AppendLine("Windows:        " + WindowsVersion() + (Environment.Is64BitOperatingSystem ? ", 64-Bit" : ", 32-Bit"));
            sb.AppendLine("Gerät:          " + Model());
            sb.AppendLine("Arbeitsspeicher: " + Ram());
            sb.AppendLine("Laufwerk:       " + DiskText());
            List<AvInfo> av = Antivirus();
            string avtxt = "";
            // Products are joined with "; ", each followed by its active and up-to-date state in
            // parentheses.
            foreach (AvInfo a in av)
                avtxt += (avtxt.Length > 0 ? "; " : "") + a.Name
                    + (a.Enabled ? " (aktiv" : " (inaktiv") + (a.UpToDate ? ", aktuell)" : ", veraltet)");
            sb.AppendLine("Virenschutz:    " + (avtxt.Length > 0 ? avtxt : "-"));
            TimeSpan? up = Uptime();
            // Subtracting the uptime from now gives back the boot time for the report.
            sb.AppendLine("Letzter Start:  " + (up == null ? "-" : (DateTime.Now - up.Value).ToString("dd.MM.yyyy HH:mm")));
            DateTime? m = Settings.LastMaintenance;
            sb.AppendLine("Letzte Wartung: " + (m == null ? "-" : m.Value.ToString("dd.MM.yyyy")));
            sb.AppendLine("Support-App:    " + Util.AppVersion);
            return sb.ToString();
        }
    }
}
