/*
 * Starts the support tray app. It parses command-line switches, then either runs a one-off
 * install, uninstall, maintenance or update command (re-launching elevated when needed) or makes
 * sure only one instance hosts the tray UI. NetCheck polls connectivity on a timer and raises
 * Changed only when the online state flips. Plan reads pricing and plan details from per-user
 * settings; Refresh fills those settings from a server call, and fixed defaults apply when they
 * are missing. A named mutex marks the running instance, and a named auto-reset event lets a later
 * launch ask it, through ShowRequested, to show itself.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace SynoRa {
    public static class NetCheck {
        static Action changed;
        /// <summary>
        /// The add and remove accessors use a compare-exchange loop, so subscribers on the timer
        /// thread and the UI thread cannot overwrite each other's handlers. Each pass builds the
        /// new delegate from a snapshot and stores it only if the field still holds that snapshot;
        /// otherwise it retries with the current value.
        /// </summary>
        public static event Action Changed { add { Action v = changed; Action o; do { o = v; Action n = (Action)Delegate.Combine(o, value); v = Interlocked.CompareExchange(ref changed, n, o); } while (v != o); } remove { Action v = changed; Action o; do { o = v; Action n = (Action)Delegate.Remove(o, value); v = Interlocked.CompareExchange(ref changed, n, o); } while (v != o); } }
        /// <summary>
        /// Volatile because Tick writes it on a timer thread while other threads read it. It starts
        /// true, so the app counts as online until checks show otherwise.
        /// </summary>
        static volatile bool online = true;
        public static bool Online { get { return online; } }
        /// <summary>
        /// Re-read from the registry on every tick, whatever the connectivity result.
        /// </summary>
        static volatile bool captive;
        public static bool CaptivePortal { get { return captive; } }
        // Prüf-Modus zum Ausprobieren (Startoption /test-offline): stellt "offline, W-LAN nur mit
        // Anmeldung" dar, ohne die Netzverbindung abzuschalten.
        public static bool TestOffline;

        /// <summary>
        /// Set by Start. Tick uses it to hold back any offline verdict for the first 180 seconds.
        /// </summary>
        static DateTime started = DateTime.MinValue;
        static System.Threading.Timer timer;
        /// <summary>
        /// Set to 1 while a Tick runs and to 0 when it ends, so overlapping timer callbacks return
        /// at once.
        /// </summary>
        static int busy;
        /// <summary>
        /// Time of the first failing tick in the current outage. MinValue means no outage is being
        /// counted.
        /// </summary>
        static DateTime badSince = DateTime.MinValue;
        /// <summary>
        /// Time of the last HTTP probe. While still online, it limits probes to one every 120
        /// seconds.
        /// </summary>
        static DateTime lastVerify = DateTime.MinValue;

        public static void Start() {
            // Test mode fixes the state and never creates the timer, so the values never change
            // and Changed never fires.
            if (TestOffline) { online = false; captive = true; return; }
            // Repeated calls after the first do nothing.
            if (timer != null) return;
            started = DateTime.Now;
            // The first tick comes after 15 s, then one every 15 s.
            timer = new System.Threading.Timer(delegate { Tick(); }, null, 15000, 15000);
            // Network change notifications pull the next tick forward through Poke. If subscribing
            // fails, that is ignored and plain polling still runs.
            try { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (s, e) => Poke(); } catch { }
            try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (s, e) => Poke(); } catch { }
        }
        public static void Poke() {
            // Before Start, and in test mode, there is no timer to reschedule.
            if (timer == null) return;
            // Moves the next tick to 1 s from now and keeps the 15 s period. Several pokes in a
            // row keep pushing it back by one second.
            try { timer.Change(1000, 15000); } catch { }
        }
        static void Tick() {
            // Exchange returns the old flag, so a second tick that starts while a probe is still
            // running gives up. Two 8 s probe timeouts can outlast the 15 s period.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try {
                int c = WindowsConnectivity();
                // A negative result means the connectivity query failed, and it counts as
                // connected, so that failure alone never gives an offline verdict. Otherwise any
                // bit of mask 1088 counts as connected.
                bool conn = c < 0 || (c & 1088) != 0;
                captive = IsCaptive();
                // One good tick ends the outage and reports online at once, with no HTTP probe.
                if (conn) { badSince = DateTime.MinValue; Set(true); }
                else {
                    if (badSince == DateTime.MinValue) badSince = DateTime.Now;
                    // Example: started 10:00:00, first bad tick 10:00:15 sets badSince. The
                    // two-minute rule would allow a probe from 10:02:15, but this start-up rule
                    // holds it until the tick at 10:03:00, when 180 s is no longer under 180.
                    if ((DateTime.Now - started).TotalSeconds < 180) return;     // allererster Versuch läuft noch
                    if ((DateTime.Now - badSince).TotalSeconds < 120) return;    // erst nach zwei Minuten ohne Verbindung
                    // While marked offline, every qualifying tick probes, so recovery shows up
                    // within about 15 s. While still online, probes come at most every 120 s. A
                    // successful probe sets online even though the OS check said otherwise.
                    if (!online || (DateTime.Now - lastVerify).TotalSeconds >= 120) {
                        lastVerify = DateTime.Now;
                        Set(Reachable());
                    }
                }
            } catch { } finally { Interlocked.Exchange(ref busy, 0); }
        }
        /// <summary>
        /// Logs and notifies only on a real flip, once per transition. Handlers run on the timer
        /// thread that called Tick, so any UI work must be marshalled by the subscriber.
        /// </summary>
        static void Set(bool value) {
            if (online == value) return;
            online = value;
            Util.Log(value ? "Internetverbindung wieder da." : "Keine Internetverbindung (seit " + badSince.ToString("HH:mm:ss") + ").");
            // Copied to a local so an unsubscribe between the check and the call cannot clear it.
            // An exception in one handler is swallowed but skips the later handlers in the chain.
            var h = changed;
            if (h != null) { try { h(); } catch { } }
        }
        static int WindowsConnectivity() {
            try {
                // Late-bound COM creation by class ID. Any failure on the way, including a missing
                // class, makes the method return -1.
                Type t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                dynamic m = Activator.CreateInstance(t);
                int c = (int)m.GetConnectivity();
                // Releases the COM reference now rather than leaving it to the finalizer.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(m);
                return c;
            } catch { return -1; }
        }
        // Anmeldeseite vorhanden? (Erkennung des Betriebssystems, ohne eigene Anfrage)
        static bool IsCaptive() {
            try {
                // Reads a flag kept by the Windows network location service. A missing key, a
                // missing value or a non-integer value all give false.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet")) {
                    object v = k == null ? null : k.GetValue("CaptivePortalDetected");
                    return v is int && (int)v != 0;
                }
            } catch { return false; }
        }
        static bool Reachable() {
            // Short-circuit: the second address is tried only when the first fails, so a full
            // failure can take about 16 s.
            return Head("https://www.support-dienst.example/support-app/news.json") || Head("http://www.msftconnecttest.com/connecttest.txt");
        }
        static bool Head(string url) {
            try {
                var r = (HttpWebRequest)WebRequest.Create(url);
                // Redirects are not followed, so a 3xx answer, such as one from a sign-in page,
                // counts as unreachable. Error statuses throw and also give false; only 2xx
                // counts.
                r.Method = "HEAD"; r.Timeout = 8000; r.AllowAutoRedirect = false; r.UserAgent = "SynoRa/" + Util.AppVersion;
                using (var res = (HttpWebResponse)r.GetResponse()) return (int)res.StatusCode >= 200 && (int)res.StatusCode < 300;
            } catch { return false; }
        }
    }
    public static class Plan {
        static Action changed;
        /// <summary>
        /// Same lock-free accessors as NetCheck.Changed. Refresh never raises this event; callers
        /// must call RaiseChanged.
        /// </summary>
        public static event Action Changed { add { Action v = changed; Action o; do { o = v; Action n = (Action)Delegate.Combine(o, value); v = Interlocked.CompareExchange(ref changed, n, o); } while (v != o); } remove { Action v = changed; Action o; do { o = v; Action n = (Action)Delegate.Remove(o, value); v = Interlocked.CompareExchange(ref changed, n, o); } while (v != o); } }

        // Kennt die App die aktuellen Sätze schon? Erst nach der ersten erfolgreichen Abfrage.
        public static bool Known { get { return Settings.User("PlanRateNormal") != null; } }
        /// <summary>
        /// Ultimate overrides the plan flag, so for an Ultimate customer Abo is false and
        /// CurrentRate falls to RateNormal.
        /// </summary>
        public static bool Abo { get { return Settings.User("PlanAbo") == "1" && !Ultimate; } }

        // Die höchste Stufe.
        public static bool Ultimate { get { return Settings.User("PlanUltimate") == "1"; } }
        /// <summary>
        /// A missing or empty stored name gives the built-in default.
        /// </summary>
        public static string UltimateName { get { string n = Settings.User("PlanUltName"); return string.IsNullOrEmpty(n) ? "Ultimate" : n; } }
        public static string[] UltimatePerks {
            get {
                string p = Settings.User("PlanUltPerks");
                // Refresh stores the perks joined with newlines, and splitting drops empty
                // entries. When nothing is stored, the three built-in lines are used.
                return string.IsNullOrEmpty(p) ? new[] { "Fernwartung inklusive – keine Gebühren", "Bevorzugter Service: Ihre Anfragen zuerst", "Persönlich betreut von Jonas Berger" } : p.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
        public static string UltimateSince { get { return Settings.User("PlanUltSince") ?? ""; } }

        // "privat" oder "firma": zuerst die vom Server bestätigte Art, sonst die eigene Angabe.
        public static string Kind {
            get {
                // Order: the server's kind if the server marked the customer as known, then the
                // user's own choice, then "firma" only if the server said so. The result is always
                // "privat" or "firma".
                string sever = Settings.User("PlanKind");
                if (Settings.User("PlanKnown") == "1" && (sever == "privat" || sever == "firma")) return sever;
                string k = Settings.User("Kind");
                if (k == "privat" || k == "firma") return k;
                return sever == "firma" ? "firma" : "privat";
            }
        }
        public static string Name { get { return Settings.User("PlanName") ?? "Service-Abo"; } }
        // Feste Notbeträge, solange keine passenden aktuellen Sätze bekannt sind.
        static string FallbackNormal(string kind) { return "79,90"; }
        static string FallbackAbo(string kind) { return "69,90"; }

        // Kleingedruckter Hinweis zu Zuschlägen; eine vom Server gelieferte Fassung hat Vorrang.
        public static string SurchargeNote {
            get {
                string n = Settings.User("PlanSurchargeNote");
                return string.IsNullOrEmpty(n) ? "Zuzüglich ggf. Zuschläge laut AGB § 6 für Einsätze auf Ihren Wunsch nachts, sonntags oder an Feiertagen." : n;
            }
        }

        // Die Sätze gelten je Kundenart – von einem privaten auf einen gewerblichen Kunden umschalten,
        // heißt für dieselbe Hilfe andere Sätze. Ein zwischengespeicherter Satz aus dem falschen Lager
        // darf daher nicht auftauchen; der stimmige Notbetrag ist besser als ein falscher aktueller.
        static bool CacheFits { get { return Settings.User("PlanRateNormal") != null && Settings.User("PlanKind") == Kind; } }

        // Vom Server geholt und danach im Gerät gemerkt; fehlen sie, gelten die Notbeträge.
        public static string RateNormal { get { return CacheFits ? Settings.User("PlanRateNormal") : FallbackNormal(Kind); } }
        /// <summary>
        /// The plan rate needs both a cache for the current kind and a stored plan rate, while
        /// RateNormal needs only the first. Example: a cache filled as "privat" with the user now
        /// "firma" yields the fallbacks 79,90 and 69,90.
        /// </summary>
        public static string RateAbo { get { return CacheFits && Settings.User("PlanRateAbo") != null ? Settings.User("PlanRateAbo") : FallbackAbo(Kind); } }
        public static string Suffix { get { return Settings.User("PlanSuffix") ?? "€ pro Stunde"; } }
        public static string AboText { get { return Settings.User("PlanAboText") ?? ""; } }
        public static string PriceNote { get { string n = Settings.User("PlanPriceNote"); return string.IsNullOrEmpty(n) ? "(Endpreis, keine Umsatzsteuer: Kleinunternehmer gemäß § 19 UStG)" : n; } }
        /// <summary>
        /// A missing, non-numeric, zero or negative value gives 15 minutes.
        /// </summary>
        public static int BillingMinutes { get { int m; return int.TryParse(Settings.User("PlanBillingMin"), out m) && m > 0 ? m : 15; } }
        public static string UnitPrice {
            get {
                // Parses with German formatting (comma as decimal sign); a rate that fails to
                // parse yields an empty string.
                decimal hour; if (!decimal.TryParse(CurrentRate, NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out hour)) return "";
                // Example: "79,90" at 15 minutes gives 79.90 × 15 / 60 = 19.975, × 100 = 1997.5,
                // floored to 1997, so "19,97".
                decimal cents = Math.Floor(hour * BillingMinutes / 60m * 100m) / 100m;  // abgerundet, nie überschritten
                return cents.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));
            }
        }

        // Kundennummer des Geräts, sonst die vom Server gemeldete.
        public static string CustomerNo {
            // An empty value counts as missing at both levels. With neither set, the result is
            // null.
            get { string c = Settings.CustomerNo; if (!string.IsNullOrEmpty(c)) return c; string p = Settings.User("PlanCustomer"); return string.IsNullOrEmpty(p) ? null : p; }
        }
        public static string CurrentRate { get { return Abo ? RateAbo : RateNormal; } }

        // Fingerabdruck dieses Geräts: Windows-ID, einwegverschlüsselt (der Server kann die
        // Hardware dahinter nicht ablesen).
        public static string InstallId {
            get {
                string basis = null;
                try { using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) { if (k != null) basis = k.GetValue("MachineGuid") as string; } } catch { }
                if (string.IsNullOrEmpty(basis)) basis = Environment.MachineName;
                // The 64-bit registry view lets a 32-bit process read the real value. The result
                // is a 64-character lower-case hex SHA-256 of a fixed prefix plus the machine ID
                // or machine name, stable while that source does not change.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("SynoRa|" + basis))).Replace("-", "").ToLowerInvariant();
            }
        }
        // Aktuelle Sätze holen und im Gerät merken. Liefert true, wenn sich etwas geändert hat.
        public static bool Refresh() {
            // Sends the hash, customer number, PC name, Windows and app version, and the user's
            // chosen kind.
            var req = new System.Collections.Generic.Dictionary<string, string>();
            req["id"] = InstallId; req["customer"] = Settings.CustomerNo ?? ""; req["pc"] = Environment.MachineName;
            req["win"] = SysInfo.WindowsVersion(); req["app"] = Util.AppVersion; req["kind"] = Settings.User("Kind") ?? "";
            // Nothing catches errors here, so a failing call leaves every stored value as it was
            // and the exception reaches the caller.
            var d = Api.Post("hello", req, null);
            // The snapshot is taken before the writes and compared after them. It leaves out
            // billing minutes, the price note, the Ultimate name and start date, the surcharge
            // note and Known, so changes to those alone return false.
            string was = Snapshot();
            // Counts only as an actual boolean. Any other type, such as the string "true", is
            // stored as "0".
            Settings.SetUser("PlanAbo", d.ContainsKey("abo") && d["abo"] is bool && (bool)d["abo"] ? "1" : "0");
            Settings.SetUser("PlanKind", Api.Str(d, "kind"));
            Settings.SetUser("PlanKnown", d.ContainsKey("known") && d["known"] is bool && (bool)d["known"] ? "1" : "0");
            Settings.SetUser("PlanName", Api.Str(d, "plan_name"));
            Settings.SetUser("PlanRateNormal", Api.Str(d, "rate_normal"));
            Settings.SetUser("PlanRateAbo", Api.Str(d, "rate_abo"));
            Settings.SetUser("PlanSuffix", Api.Str(d, "rate_suffix"));
            Settings.SetUser("PlanAboText", Api.Str(d, "abo_text"));
            Settings.SetUser("PlanCustomer", Api.Str(d, "customer"));
            Settings.SetUser("PlanPriceNote", Api.Str(d, "price_note"));
            Settings.SetUser("PlanUltimate", d.ContainsKey("ultimate") && d["ultimate"] is bool && (bool)d["ultimate"] ? "1" : "0");
            Settings.SetUser("PlanUltName", Api.Str(d, "ultimate_name"));
            Settings.SetUser("PlanUltSince", Api.Str(d, "ultimate_since"));
            // Items are joined with "\n" and inner newlines become spaces, so UltimatePerks splits
            // them back one item per entry. A missing key or a value that is not a list stores an
            // empty string, which brings back the defaults.
            string perks = ""; var pl = d.ContainsKey("ultimate_perks") ? d["ultimate_perks"] as System.Collections.ArrayList : null;
            if (pl != null) foreach (var it in pl) if (it != null) perks += (perks.Length > 0 ? "\n" : "") + it.ToString().Replace("\n", " ");
            Settings.SetUser("PlanUltPerks", perks);
            Settings.SetUser("PlanBillingMin", Api.Str(d, "billing_min"));
            // Overwritten only when the answer has the key; otherwise the note stored earlier
            // stays.
            if (d.ContainsKey("surcharge_note")) Settings.SetUser("PlanSurchargeNote", Api.Str(d, "surcharge_note"));
            return Snapshot() != was;
        }
        /// <summary>
        /// Runs the handlers on the caller's thread. Unlike NetCheck.Set, it lets their exceptions
        /// through.
        /// </summary>
        public static void RaiseChanged() { var h = changed; if (h != null) h(); }
        /// <summary>
        /// Built from the derived properties, so a change in the stored raw values that leaves
        /// these results the same does not count.
        /// </summary>
        static string Snapshot() { return Ultimate + "|" + Settings.User("PlanUltPerks") + "|" + Abo + "|" + Kind + "|" + Name + "|" + RateNormal + "|" + RateAbo + "|" + Suffix + "|" + AboText + "|" + CustomerNo; }
    }
    public static class Program {
        /// <summary>
        /// The "Local\" prefix puts the mutex and event in the current session's namespace, so each
        /// logged-on session can have its own instance.
        /// </summary>
        const string MutexName = "Local\\CalveniaITServiceSupport";
        const string EventName = "Local\\CalveniaITServiceSupport.Show";

        static Action showRequested;
        public static event Action ShowRequested { add { Action v = showRequested; Action o; do { o = v; Action n = (Action)Delegate.Combine(o, value); v = Interlocked.CompareExchange(ref showRequested, n, o); } while (v != o); } remove { Action v = showRequested; Action o; do { o = v; Action n = (Action)Delegate.Remove(o, value); v = Interlocked.CompareExchange(ref showRequested, n, o); } while (v != o); } }
        public static int StartTab; // 0 Starten/Einsätze, 1 Betrugsmasche

        public class Args { public bool Install, Uninstall, Maintenance, Update, Tray, Show, Restart, Silent, NoDesktop, FromUi; public string CustomerNo, Date; }

        public static Args ParseArgs(string[] argv) {
            var a = new Args();
            foreach (string raw in argv) {
                // Whitespace and quotes are trimmed. Keys ignore case and lose any leading slashes
                // or dashes, and the value is everything after the first '='. Example:
                // "/KundenNr=123" gives key "kundennr" and value "123". Unknown keys are ignored.
                string s = raw.Trim().Trim('"');
                if (s.Length == 0) continue;
                string key = s, val = null;
                int eq = s.IndexOf('=');
                // eq > 0 keeps an argument that starts with '=' whole as its key.
                if (eq > 0) { key = s.Substring(0, eq); val = s.Substring(eq + 1); }
                string k = key.ToLowerInvariant().TrimStart('/', '-');
                switch (k) {
                    case "install": a.Install = true; break;
                    case "uninstall": a.Uninstall = true; break;
                    case "wartung-erledigt": a.Maintenance = true; break;
                    case "datum": a.Date = val; break;
                    // "kundennr" with no value sets an empty string. IsCommand still treats that
                    // as a command, but no number gets stored.
                    case "kundennr": a.CustomerNo = val ?? ""; break;
                    case "update": a.Update = true; break;
                    case "tray": a.Tray = true; break;
                    case "show": a.Show = true; break;
                    case "restart": a.Restart = true; break;
                    case "silent": a.Silent = true; break;
                    case "nodesktop": a.NoDesktop = true; break;
                    case "fromui": a.FromUi = true; break;
                    // These two switches set static state while parsing rather than fields of
                    // Args.
                    case "test-offline": SynoRa.NetCheck.TestOffline = true; break;
                    case "betrug": StartTab = 1; a.Show = true; break;
                }
            }
            return a;
        }

        static bool IsCommand(Args a) { return a.Install || a.Uninstall || a.Maintenance || a.Update || a.CustomerNo != null; }

        public static int RunCommand(Args a) {
            // Any exception from the steps below is logged and shown unless silent, and the method
            // returns 1.
            try {
                // Update runs before the admin check, so it never triggers the elevated re-launch.
                if (a.Update) return Updater.Run();
                if (!Installer.IsAdmin) {
                    // Rebuilds the command line from the process's own arguments, drops the
                    // executable path and quotes arguments that contain spaces. The elevated run's
                    // exit code is passed back, and -1 also shows a warning unless silent.
                    var rest = new System.Collections.Generic.List<string>(Environment.GetCommandLineArgs()); rest.RemoveAt(0);
                    string joined = ""; foreach (string x in rest) joined += (joined.Length > 0 ? " " : "") + (x.Contains(" ") ? "\"" + x + "\"" : x);
                    int code = Installer.RunElevated(joined);
                    if (code == -1 && !a.Silent) MessageBox.Show("Dafür sind Administratorrechte nötig.", "Calvenia IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return code;
                }
                if (a.Uninstall) {
                    // Declining the question returns 5 without uninstalling.
                    if (!a.Silent && MessageBox.Show("Möchten Sie \"Calvenia IT Service - Support\" von diesem PC entfernen?", "Calvenia IT Service - Support", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 5;
                    Installer.Uninstall();
                    if (!a.Silent) MessageBox.Show("Die Support-App wurde entfernt.", "Calvenia IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                if (a.Install) {
                    // The second argument is false when /nodesktop was given. Afterwards the app
                    // starts as the user unless the call came from the UI or is silent.
                    Installer.Install(a.CustomerNo, !a.NoDesktop);
                    if (!a.FromUi && !a.Silent) Installer.LaunchAsUser();
                    return 0;
                }
                // Stored per machine after trimming. It can come in the same call as a maintenance
                // entry.
                if (a.CustomerNo != null && a.CustomerNo.Length > 0) Settings.SetMachine("CustomerNo", a.CustomerNo.Trim());
                if (a.Maintenance) {
                    DateTime d = DateTime.Now;
                    // Without a date the current date and time are used. A date not in yyyy-MM-dd
                    // form is logged and returns 6.
                    if (!string.IsNullOrEmpty(a.Date) && !DateTime.TryParseExact(a.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) { Util.Log("Ungültiges Datum: " + a.Date); return 6; }
                    Installer.SetMaintenance(d); Util.Log("Wartung eingetragen: " + d.ToString("yyyy-MM-dd"));
                }
                return 0;
            } catch (Exception e) { Util.Log("Befehl fehlgeschlagen: " + e); if (!a.Silent) MessageBox.Show("Fehler: " + e.Message, "Calvenia IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        }

        [STAThread]
        public static int Main(string[] argv) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Both handlers only log. They do not stop the crash or show anything.
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) { Util.Log("Fehler: " + e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Util.Log("Absturz: " + e.ExceptionObject); };

            Args a = ParseArgs(argv);
            if (IsCommand(a)) return RunCommand(a);
            // A plain start outside the install folder shows the install dialog first. OK starts
            // the installed copy and exits. Cancel exits unless the user chose to run without
            // installing, in which case the window is shown.
            if (!a.Tray && !a.Show && !a.Restart && !Installer.RunningFromInstallDir) {
                using (var f = new InstallForm()) {
                    DialogResult r = f.ShowDialog();
                    if (r == DialogResult.OK) {
                        if (Installer.IsAdmin) Installer.LaunchAsUser();
                        else { try { System.Diagnostics.Process.Start(Installer.InstalledExe, "/restart /show"); } catch { } }
                        return 0;
                    }
                    if (!f.RunWithoutInstall) return 0;
                }
                a.Show = true;
            }
            // A restart launch waits 1.5 s before the single-instance check below.
            if (a.Restart) Thread.Sleep(1500);
            // The window shows when asked for, or on a plain start; tray and restart launches
            // without /show stay hidden.
            bool show = a.Show || (!a.Tray && !a.Restart);
            bool createdNew;
            // The mutex is requested as owned at creation. If it already existed, another instance
            // is running: a non-tray launch signals it to show itself, and either way this process
            // exits with 0.
            using (var mutex = new Mutex(true, MutexName, out createdNew)) {
                if (!createdNew) {
                    if (!a.Tray) {
                        try { using (var ev = EventWaitHandle.OpenExisting(EventName)) ev.Set(); }
                        catch { }
                    }
                    return 0;
                }
                // Auto-reset: each Set wakes one wait. Several Sets before the thread waits again
                // merge into one show request.
                using (var ev = new EventWaitHandle(false, EventResetMode.AutoReset, EventName)) {
                    var eventThread = new Thread(delegate() {
                        // The loop never ends. As a background thread it does not keep the process
                        // alive, and handlers run on this thread, not the UI thread.
                        while (true) { ev.WaitOne(); Action h = showRequested; if (h != null) h(); }
                    });
                    eventThread.IsBackground = true;
                    eventThread.Start();
                    // Blocks until the tray app's message loop ends.
                    Application.Run(new TrayApp(show));
                }
                // Keeps the mutex object reachable until the message loop has finished.
                GC.KeepAlive(mutex);
            }
            return 0;
        }
    }
}
