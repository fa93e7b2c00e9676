/*
 * Runs the WinForms tray app's tests against a Python stub server. xUnit starts that server once
 * as a collection fixture and shares it with every class in the "app" collection. Each AppTest
 * constructor wipes the app's registry keys. It then moves install folders into a fresh temp
 * folder, points the app at the stub and clears the stub's data files. The helpers let tests seed
 * stub responses, reach private members by reflection, search control trees by text, pump the
 * message loop until a condition holds, and answer open windows. Tests run one at a time because
 * they share the environment, the registry and the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynoRa.Tests
{
    // Starts stubs/server.py on a free port with a temporary data folder for the whole run.
    public sealed class Server : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "synora-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Base;
        readonly Process proc;

        public static string Root()
        {
            // Walks up from the test binary's folder one parent at a time until a folder holding
            // stubs/server.py is found; at the filesystem root GetDirectoryName returns null and
            // Path.Combine throws.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "server.py"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // A port that nothing listens on right now.
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Binding to port 0 makes the OS pick an unused port; the listener is stopped so the
            // Python server can bind the same number.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Server()
        {
            int port = FreePort();
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Root(), "stubs", "server.py") + "\" " + port + " \"" + DataDir + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            proc = Process.Start(psi);
            // Stderr is drained in the background with an empty handler, so the child never stalls
            // writing to a full pipe.
            proc.ErrorDataReceived += delegate { };
            proc.BeginErrorReadLine();
            // Blocks until the server prints its first stdout line, which is taken as the sign it
            // is ready for requests.
            proc.StandardOutput.ReadLine();
            Base = "http://127.0.0.1:" + port + "/support-app/";
        }

        /// <summary>
        /// Kill throws if the process has already exited, so the exception is ignored; DataDir
        /// stays on disk.
        /// </summary>
        public void Dispose() { try { proc.Kill(); } catch { } }
    }

    /// <summary>
    /// xUnit creates a single Server for all test classes in this collection and disposes it after
    /// the last one.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<Server> { }

    // Each test starts with empty settings, its own install folders and the stand-in server.
    [Collection("app")]
    public abstract class AppTest
    {
        protected readonly Server Server;
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "synora-run-" + Guid.NewGuid().ToString("N"));
        protected readonly List<string> Messages = new List<string>();

        protected AppTest(Server server)
        {
            Server = server;
            // Mono's registry fails on a key that another thread (a refresh left from the last test) closes or deletes meanwhile.
            for (int i = 0; ; i++)
                try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\SynoRa", false); Registry.LocalMachine.DeleteSubKeyTree(@"Software\SynoRa", false); break; }
                catch (Exception) when (i < 20) { Thread.Sleep(50); }
            // The app reads these variables for its folders, so installs made during a test land
            // under this test's own Temp folder.
            foreach (string v in new[] { "ProgramFiles", "PUBLIC", "ProgramData" })
                Environment.SetEnvironmentVariable(v, Path.Combine(Temp, v));
            Environment.SetEnvironmentVariable("SYNORA_SERVER", server.Base);
            // Removes responses written by an earlier test, so the stub starts from its defaults;
            // File.Delete does not throw for a missing file.
            foreach (string f in new[] { "news.json", "update.json", "customers.json" }) File.Delete(Path.Combine(server.DataDir, f));
            File.Delete(TrayApp.QuickSupportPath);
            Program.StartTab = 0;
            // Continuations posted through this context come back to the test thread, where Until
            // and DoEvents run them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        protected void ServerFile(string name, string json) { File.WriteAllText(Path.Combine(Server.DataDir, name), json); }

        protected static T Field<T>(object o, string name)
        {
            // Only private instance fields are found; a wrong name makes GetField return null and
            // the cast line throw NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        protected static object Call(object o, string method, params object[] args)
        {
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        protected static IEnumerable<Control> All(Control root)
        {
            // Depth-first: each control is yielded before its own children.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        protected static T Find<T>(Control root, string text) where T : Control
        {
            // Needs an exact Text match and returns null when no control of type T has it.
            return All(root).OfType<T>().FirstOrDefault(c => c.Text == text);
        }

        protected static bool Has(Control root, string text) { return All(root).Any(c => c.Text == text); }

        // Pumps the UI until the condition holds (at most 30 s).
        protected static void Until(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                // After 30 seconds the test fails with the message "Zeitüberschreitung".
                Assert.True(sw.Elapsed.TotalSeconds < 30, "Zeitüberschreitung");
                // Processing queued messages lets timers, posted continuations and UI updates run
                // while the test thread waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // Runs the action while a timer hands every open window to the handler (after the tick, so
        // that a message box it opens gets closed too), also inside modal loops; message boxes are
        // recorded in Messages and closed.
        protected void Answering(Action action, Action<Form> handler)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                // Copied first, because handlers and DialogResult changes can open or close forms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // A form with a private msgbox_text field counts as a message box; its text is
                    // recorded and setting DialogResult closes it.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) { Messages.Add((string)text.GetValue(f)); f.DialogResult = DialogResult.OK; }
                    else if (handler != null) f.BeginInvoke((MethodInvoker)delegate { if (!f.IsDisposed) handler(f); });
                }
            };
            t.Start();
            // The timer is stopped and disposed even when the action throws.
            try { action(); } finally { t.Stop(); t.Dispose(); }
        }

        protected static MainForm Main(TrayApp app) { return Field<MainForm>(app, "main"); }

        /// <summary>
        /// Reads the log from the app's data folder and returns an empty string if no log file
        /// exists yet.
        /// </summary>
        protected string Log { get { string p = Path.Combine(Util.DataDir, "synora.log"); return File.Exists(p) ? File.ReadAllText(p) : ""; } }

        // The QuickSupport stand-in runs under Mono; its command line names the file.
        protected static bool KillQuickSupport()
        {
            bool found = false;
            // Each process has a /proc/<pid> folder whose cmdline lists its arguments; folders
            // without that file, or processes that exit mid-scan, throw and are skipped.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (!File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(TrayApp.QuickSupportPath)) continue;
                    found = true;
                    Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                }
                catch (Exception) { }
            }
            return found;
        }
    }
}
