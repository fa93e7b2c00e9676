/*
 * Runs the app in the notification area. The constructor starts the network check, builds the main
 * window and tray menu, passes second-start requests to the UI thread, and starts a refresh of
 * plan and news at once and then every 30 minutes. Refreshes run on pool threads: news is stored
 * in a volatile static field, and NewsChanged handlers run on that same pool thread.
 * StartRemoteSupport chains order, one-time consent, download and launch, and stops at the first
 * dialog that does not end with OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SynoRa
{
    // Die laufende App: Symbol im Infobereich, Hauptfenster, regelmäßiger Abgleich mit dem Server.
    public class TrayApp : ApplicationContext
    {
        static Action newsChanged;
        /// <summary>
        /// Add and remove retry with CompareExchange until no other thread has changed the delegate
        /// in between, so concurrent subscriptions are not lost.
        /// </summary>
        public static event Action NewsChanged { add { Action v = newsChanged; Action o; do { o = v; Action n = (Action)Delegate.Combine(o, value); v = Interlocked.CompareExchange(ref newsChanged, n, o); } while (v != o); } remove { Action v = newsChanged; Action o; do { o = v; Action n = (Action)Delegate.Remove(o, value); v = Interlocked.CompareExchange(ref newsChanged, n, o); } while (v != o); } }
        /// <summary>
        /// Written by the pool thread in RefreshNews and read from the UI, and volatile makes the
        /// new dictionary visible to readers.
        /// </summary>
        static volatile Dictionary<string, object> news;
        // Aktuelle Meldung vom Server, null ohne Meldung.
        public static Dictionary<string, object> CurrentNews { get { return news; } }

        private readonly MainForm main;
        private readonly NotifyIcon tray;
        private readonly System.Windows.Forms.Timer timer;

        public TrayApp(bool show)
        {
            NetCheck.Start();
            main = new MainForm(this);
            // Das Fenster-Handle wird gebraucht, um Aufrufe aus anderen Threads weiterzureichen.
            IntPtr handle = main.Handle;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Öffnen", null, delegate { ShowMain(); });
            // The icon is hidden before exiting so it does not stay behind in the notification
            // area.
            menu.Items.Add("Beenden", null, delegate { tray.Visible = false; Application.Exit(); });
            tray = new NotifyIcon();
            tray.Icon = SystemIcons.Application;
            tray.Text = "Muster IT Service - Support";
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowMain(); };
            tray.Visible = true;

            // Ein zweiter Start meldet sich aus einem eigenen Thread.
            Program.ShowRequested += delegate { try { main.BeginInvoke((MethodInvoker)delegate { ShowMain(); }); } catch { } };
            if (show) ShowMain();

            // Tarif und Meldung gleich im Hintergrund holen, danach alle 30 Minuten.
            RefreshAll();
            timer = new System.Windows.Forms.Timer();
            // 30 × 60 × 1000 = 1,800,000 ms. This Windows Forms timer ticks on the UI thread,
            // which is why RefreshAll only queues work.
            timer.Interval = 30 * 60 * 1000;
            timer.Tick += delegate { RefreshAll(); };
            timer.Start();
        }

        private void ShowMain()
        {
            main.Show();
            if (main.WindowState == FormWindowState.Minimized) main.WindowState = FormWindowState.Normal;
            main.Activate();
        }

        private void RefreshAll()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Listeners are told only when Refresh reports a change; a failure is logged, and
                // the next tick tries again.
                try { if (Plan.Refresh()) Plan.RaiseChanged(); }
                catch (Exception e) { Util.Log("Tarif nicht abgerufen: " + e.Message); }
            });
            RefreshNews();
        }

        // Meldung vom Server holen, ohne den UI-Thread aufzuhalten.
        public void RefreshNews()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Dictionary<string, object> n = Api.Get("news.json");
                    // {} heißt: keine Meldung.
                    news = n.Count == 0 ? null : n;
                    // The delegate is copied to a local first, so a handler removed in the
                    // meantime cannot leave a null to call. If the fetch throws, the old news
                    // stays and no handler runs.
                    Action h = newsChanged;
                    if (h != null) h();
                }
                catch (Exception e) { Util.Log("Meldung nicht abgerufen: " + e.Message); }
            });
        }

        public void ShowTicket(IWin32Window owner, string topic, string text)
        {
            new TicketForm(topic, text).Show(owner);
        }

        // QuickSupport liegt nach dem ersten Download im Datenordner der App.
        public static string QuickSupportPath { get { return Path.Combine(Util.DataDir, "TeamViewerQS.exe"); } }

        // Auftrag bestätigen → einmalig zustimmen → QuickSupport laden → starten.
        public void StartRemoteSupport(IWin32Window owner)
        {
            using (OrderForm order = new OrderForm())
                if (order.ShowDialog(owner) != DialogResult.OK) return;
            // Consent is asked for only while no consent number is stored, so later starts skip
            // this dialog.
            if (string.IsNullOrEmpty(Settings.User("FwConsentNr")))
                using (ConsentForm consent = new ConsentForm())
                    if (consent.ShowDialog(owner) != DialogResult.OK) return;
            string exe = QuickSupportPath;
            if (!File.Exists(exe))
                using (DownloadForm dl = new DownloadForm(Api.Base + "TeamViewerQS.exe", exe))
                {
                    DialogResult r = dl.ShowDialog(owner);
                    // Abort means the download failed, and dl.Error holds the reason; any other
                    // result except OK returns without a message.
                    if (r == DialogResult.Abort)
                        MessageBox.Show(owner, "TeamViewer QuickSupport konnte nicht geladen werden:\n" + dl.Error + "\n\nBitte rufen Sie mich an: 0123 456 789 0",
                            "Muster IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    if (r != DialogResult.OK) return;
                }
            try { Process.Start(exe); Util.Log("QuickSupport gestartet."); }
            catch (Exception e)
            {
                Util.Log("QuickSupport nicht gestartet: " + e.Message);
                MessageBox.Show(owner, "TeamViewer QuickSupport konnte nicht gestartet werden: " + e.Message,
                    "Muster IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
