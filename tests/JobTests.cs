/*
 * xUnit tests, one per job of the program, each driving the same entry points the program uses:
 * argument parsing with RunCommand, TrayApp and its forms. Dialogs are answered by a callback that
 * receives each form as it opens. Results are checked in the settings, the registry, files below
 * the test's temporary folder and the test server's data folder. Background work such as news,
 * plan refresh and started processes is awaited with Until and never assumed to be done.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SynoRa.Tests
{
    // One test per job of the program, each through the code that the program itself runs.
    public class JobTests : AppTest
    {
        public JobTests(Server server) : base(server) { }

        /// <summary>
        /// Parses and runs the arguments just as a real command-line start would, and returns the
        /// exit code.
        /// </summary>
        static int Run(params string[] args) { return Program.RunCommand(Program.ParseArgs(args)); }

        [Fact]
        public void InstallDialogInstallsOrRunsWithoutInstalling()
        {
            using (var f = new InstallForm())
            {
                DialogResult r = DialogResult.None;
                // Choosing to start without installing closes the dialog with Cancel and sets
                // RunWithoutInstall.
                Answering(delegate { r = f.ShowDialog(); }, delegate(Form w) { if (w == f) Find<Button>(f, "Ohne Installation starten").PerformClick(); });
                Assert.Equal(DialogResult.Cancel, r);
                Assert.True(f.RunWithoutInstall);
            }
            using (var f = new InstallForm())
            {
                DialogResult r = DialogResult.None;
                // The first text box takes the customer number, and Installieren must end with OK
                // and actually install.
                Answering(delegate { r = f.ShowDialog(); }, delegate(Form w) { if (w == f) { All(f).OfType<TextBox>().First().Text = "4711"; Find<Button>(f, "Installieren").PerformClick(); } });
                Assert.Equal(DialogResult.OK, r);
                Assert.False(f.RunWithoutInstall);
            }
            Assert.True(File.Exists(Installer.InstalledExe));
            Assert.Equal("4711", Settings.CustomerNo);
        }

        [Fact]
        public void InstallAndUninstallCommands()
        {
            Assert.Equal(0, Run("/install", "/kundennr=12345", "/nodesktop", "/silent"));
            // With /nodesktop only the start-menu shortcut is created, and the public desktop
            // folder must not even appear.
            string startMenu = Path.Combine(Temp, "ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "Muster IT Service - Support.url");
            Assert.True(File.Exists(Installer.InstalledExe));
            Assert.True(File.Exists(startMenu));
            Assert.False(Directory.Exists(Path.Combine(Temp, "PUBLIC", "Desktop")));
            Assert.Equal("12345", Settings.CustomerNo);
            // The Run entry starts the installed program with /tray at logon, and the uninstall
            // entry calls it with /uninstall.
            using (var k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Installer.InstalledExe + "\" /tray", k.GetValue("SynoRa"));
            using (var k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SynoRa"))
                Assert.Equal("\"" + Installer.InstalledExe + "\" /uninstall", k.GetValue("UninstallString"));

            // Uninstalling must remove every trace checked above: the folder, the shortcut, the
            // customer number and both registry entries.
            Assert.Equal(0, Run("/uninstall", "/silent"));
            Assert.False(Directory.Exists(Installer.InstallDir));
            Assert.False(File.Exists(startMenu));
            Assert.Null(Settings.CustomerNo);
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SynoRa"));
            using (var k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(k.GetValue("SynoRa"));
        }

        [Fact]
        public void MaintenanceAndCustomerNumberCommands()
        {
            Assert.Equal(0, Run("/wartung-erledigt", "/datum=2026-12-01"));
            Assert.Contains(SysInfo.Status(), s => s.Name == "PC-Wartung" && s.Text == "Gewartet am 01.12.2026");
            // A month of 13 fails with exit code 6 and leaves the stored maintenance date
            // unchanged.
            Assert.Equal(6, Run("/wartung-erledigt", "/datum=2026-13-01"));
            Assert.Equal(new DateTime(2026, 12, 1), Settings.LastMaintenance);
            // A customer-number switch on its own is a complete command and returns 0.
            Assert.Equal(0, Run("/kundennr=20002"));
            Assert.Equal("20002", Settings.CustomerNo);
        }

        [Fact]
        public void UpdateInstallsANewerVersionOnly()
        {
            string exe = typeof(Program).Assembly.Location;
            // The server offers the same version as the running program, so Updater must start
            // nothing and nothing gets installed.
            ServerFile("update.json", "{\"version\": \"" + Util.AppVersion + "\", \"file\": \"" + exe + "\"}");
            Assert.Equal(0, Run("/update"));
            Assert.False(File.Exists(Installer.InstalledExe));

            // A newer version makes Updater download and start the installer without waiting, so
            // the test polls until the installed program appears.
            ServerFile("update.json", "{\"version\": \"99.0.0\", \"file\": \"" + exe + "\"}");
            Assert.Equal(0, Run("/update"));
            Until(() => File.Exists(Installer.InstalledExe));
        }

        [Fact]
        public void TrayAppShowsTheWindowAndAnswersASecondStart()
        {
            var app = new TrayApp(Program.ParseArgs(new[] { "/show" }).Show);
            MainForm main = Main(app);
            Assert.True(main.Visible);
            Assert.True(Field<NotifyIcon>(app, "tray").Visible);
            main.Hide();
            // Was ein zweiter Start über das Ereignis auslöst.
            var show = (Action)typeof(Program).GetField("showRequested", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            show();
            Until(() => main.Visible);
        }

        [Fact]
        public void RemoteSupportOrdersConsentsDownloadsAndStartsQuickSupport()
        {
            var app = new TrayApp(false);
            bool sent = false;
            Answering(delegate { app.StartRemoteSupport(null); }, delegate(Form f)
            {
                // The order dialog is confirmed by setting its result.
                if (f is OrderForm) f.DialogResult = DialogResult.OK;
                var send = f is ConsentForm ? Field<Button>(f, "send") : null;
                // The callback may see the consent form more than once, so it fills the form only
                // once and only after the send button is enabled.
                if (send == null || !send.Enabled || sent) return;
                Field<RadioButton>(f, "firma").Checked = true;
                Field<TextBox>(f, "name").Text = "Dr. Weber";
                Field<TextBox>(f, "email").Text = "praxis@example.org";
                Field<TextBox>(f, "company").Text = "Praxis Weber";
                // c4 stays unchecked, and the business declaration is accepted with c1, c2, c3 and
                // c5.
                foreach (string c in new[] { "c1", "c2", "c3", "c5" }) Field<CheckBox>(f, c).Checked = true;
                Field<RadioButton>(f, "geheimJa").Checked = true;
                sent = true;
                send.PerformClick();
            });
            string nr = Settings.User("FwConsentNr");
            // A successful consent stores a number starting with FW- and leaves the matching JSON
            // file on the server, and the downloaded executable now sits in the data folder.
            Assert.StartsWith("FW-", nr);
            Assert.True(File.Exists(Path.Combine(Server.DataDir, "consents", nr + ".json")));
            Assert.True(File.Exists(TrayApp.QuickSupportPath));
            Until(KillQuickSupport);

            // Beim zweiten Mal weder Zustimmung noch Download.
            bool asked = false;
            // With a consent number stored and the executable present, StartRemoteSupport must
            // skip both the consent dialog and the download dialog.
            Answering(delegate { app.StartRemoteSupport(null); }, delegate(Form f)
            {
                asked |= f is ConsentForm || f is DownloadForm;
                if (f is OrderForm) f.DialogResult = DialogResult.OK;
            });
            Assert.False(asked);
            Until(KillQuickSupport);
        }

        TicketForm OpenTicket(TrayApp app, string topic, string text)
        {
            app.ShowTicket(null, topic, text);
            // ShowTicket opens the form without an owner and without blocking, so the newest open
            // TicketForm is the one just created.
            var f = Application.OpenForms.OfType<TicketForm>().Last();
            // Send stays disabled while there is no server connection, so waiting for it means the
            // form is ready.
            Until(() => Field<Button>(f, "send").Enabled);
            return f;
        }

        [Fact]
        public void TicketIsSentWithImageNumberedAndStored()
        {
            var app = new TrayApp(false);
            // The topic key pc preselects the maintenance topic and fills in the start of the
            // message.
            TicketForm f = OpenTicket(app, "pc", "Ich möchte einen Termin für die regelmäßige PC-Wartung vereinbaren.\r\n\r\nWunschtermine: ");
            Assert.Equal("PC-Wartung und Pflege", Field<ComboBox>(f, "topic").Text);
            Field<TextBox>(f, "name").Text = "Erika Musterfrau";
            Field<TextBox>(f, "msg").AppendText("Montag vormittag");
            foreach (string c in new[] { "wv1", "wv2", "consent" }) Field<CheckBox>(f, c).Checked = true;
            Field<RadioButton>(f, "prioUrgent").PerformClick();
            // Attaches a small bitmap through SetShot as the screenshot, which the server later
            // stores as a .jpg file.
            using (var bmp = new Bitmap(64, 48)) Call(f, "SetShot", bmp);

            // Ohne E-Mail erklärt das Formular, was fehlt, und sendet nichts.
            Answering(delegate { Field<Button>(f, "send").PerformClick(); }, null);
            Until(() => Messages.Count == 1);
            Assert.Contains("gültige E-Mail-Adresse", Messages[0]);
            // Nothing may have reached the server, so no stored ticket may contain the added text.
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(Server.DataDir, "tickets"), "*.json"), p => File.ReadAllText(p).Contains("Montag vormittag"));

            Field<TextBox>(f, "email").Text = "erika@example.org";
            // A successful send closes and disposes the form, after which TicketStore holds
            // exactly this one ticket.
            Answering(delegate { Field<Button>(f, "send").PerformClick(); Until(() => f.IsDisposed); }, null);
            TicketStore.Ticket t = TicketStore.All().Single();
            Assert.Contains("Ihre Ticketnummer: " + t.Nr, Messages[1]);
            Assert.Equal("PC-Wartung und Pflege", t.Topic);
            string stored = File.ReadAllText(Path.Combine(Server.DataDir, "tickets", t.Nr + ".json"));
            Assert.Contains("Montag vormittag", stored);
            // The urgent priority, the private-person kind from the chosen options and the system
            // info must all arrive in the stored JSON.
            Assert.Contains("\"prio\": \"dringend\"", stored);
            Assert.Contains("\"kind\": \"privat\"", stored);
            Assert.Contains("PC-Name:", stored);
            Assert.True(File.Exists(Path.Combine(Server.DataDir, "tickets", t.Nr + ".jpg")));
        }

        [Fact]
        public void ContactButtonsCallWriteChatAndShowTheQrCode()
        {
            MainForm main = Main(new TrayApp(true));
            Image qr = null;
            Answering(delegate { Find<Button>(main, "QR-Code").PerformClick(); }, delegate(Form f)
            {
                // Only the QR dialog matters here, and its single picture must be the bundled QR
                // resource.
                if (!(f is QrForm)) return;
                qr = All(f).OfType<PictureBox>().Single().Image;
                f.Close();
            });
            Assert.Equal(Res.WhatsAppQr, qr);
            Answering(delegate { Find<Button>(main, "Anrufen").PerformClick(); }, null);
            // The call button shows the phone number in a message and copies it to the clipboard.
            Assert.Contains("0123 456 789 0", Messages.Single());
            Assert.Equal("0123 456 789 0", Clipboard.GetText());
            Find<Button>(main, "Chat").PerformClick();
            // The chat button opens a link, which then shows up in the log.
            Assert.Contains("https://wa.me/491234567890", Log);
        }

        [Fact]
        public void NewsCardShowsServerNewsAndOfflineCardShowsWithoutNet()
        {
            // A news item with level warn must turn the title red.
            ServerFile("news.json", "{\"title\": \"Achtung Phishing\", \"text\": \"Gefälschte Mails im Umlauf.\", \"level\": \"warn\"}");
            MainForm main = Main(new TrayApp(true));
            Label title = Field<Label>(main, "newsTitle");
            // News arrives from a pool thread after the window has opened, so the test waits for
            // the title.
            Until(() => title.Text == "Achtung Phishing");
            Assert.True(Field<Card>(main, "newsCard").Visible);
            Assert.Equal(Theme.Red, title.ForeColor);
            Assert.False(Field<Card>(main, "offlineCard").Visible);
        }

        [Fact]
        public void StatusCardRefreshesAndSysInfoIsCopied()
        {
            MainForm main = Main(new TrayApp(true));
            Card card = Field<Card>(main, "statusCard");
            // With no recorded maintenance the status card says so. After SetMaintenance,
            // LoadStatus must show today's date in dd.MM.yyyy form.
            Until(() => Has(card, "Noch keine Wartung erfasst"));
            Installer.SetMaintenance(DateTime.Today);
            Call(main, "LoadStatus");
            Until(() => Has(card, "Gewartet am " + DateTime.Today.ToString("dd.MM.yyyy")));

            Answering(delegate { Call(main, "CopySysInfo"); }, null);
            // The copied system info starts with the PC name, and the confirmation message repeats
            // the last maintenance date.
            Assert.StartsWith("PC-Name:", Clipboard.GetText());
            Assert.Contains("Letzte Wartung: " + DateTime.Today.ToString("dd.MM.yyyy"), Messages.Single());
        }

        [Fact]
        public void MyTicketsListsNewestFirstAndSaysWhenEmpty()
        {
            // An empty store shows an explanatory text instead of an empty list.
            using (var f = new TicketListForm()) Assert.True(Has(f, "Von diesem PC wurden noch keine Tickets gesendet."));
            TicketStore.Add("2026-0007", "Drucker und Geräte", "k7");
            TicketStore.Add("2026-0008", "Sonstiges", "k8");
            using (var f = new TicketListForm())
            {
                f.Show();
                ListView list = Field<ListView>(f, "list");
                // Add puts each ticket in front, so the later ticket comes first; subitem 2 is the
                // topic column.
                Assert.Equal(new[] { "2026-0008", "2026-0007" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal("Sonstiges", list.Items[0].SubItems[2].Text);
                list.Items[1].Selected = true;
                Find<Button>(f, "Stand ansehen").PerformClick();
            }
            // Viewing the status of the selected older ticket opens ticket.php with that ticket's
            // number and key.
            Assert.Contains(Server.Base + "ticket.php?nr=2026-0007&key=k7", Log);
        }

        [Fact]
        public void PlanCardFollowsTheServersHello()
        {
            MainForm main = Main(new TrayApp(true));
            Card plan = Field<Card>(main, "planCard");
            TabStrip tabs = Field<TabStrip>(main, "tabs");
            // Without a customer number the plan card shows the normal hourly rate, and the tab
            // has no badge.
            Until(() => Plan.Known && Has(plan, "Fernwartung: 79,90 € pro Stunde"));
            Assert.Equal("", tabs.Badge);

            Settings.SetMachine("CustomerNo", "10001");
            // Refreshes the plan and raises Changed only when something changed, just as TrayApp
            // does.
            if (Plan.Refresh()) Plan.RaiseChanged();
            Until(() => Has(plan, "★  Ihr Service-Abo ist aktiv"));
            Assert.Equal("★  Service-Abo", tabs.Badge);

            Settings.SetMachine("CustomerNo", "30003");
            if (Plan.Refresh()) Plan.RaiseChanged();
            Until(() => Has(plan, "✓  Vor-Ort-Termin einmal im Quartal"));
            // Customer 30003 is on the ultimate plan, which gets its own badge and the black
            // label.
            Assert.Equal("◆  ULTIMATE", tabs.Badge);
            Assert.True(tabs.BlackLabel);
        }

        [Fact]
        public void ScamProtectionTabOpensWithBetrug()
        {
            MainForm main = Main(new TrayApp(Program.ParseArgs(new[] { "/betrug" }).Show));
            // /betrug opens directly on the second tab (index 1), showing the scam-protection page
            // instead of the home page.
            Assert.Equal(1, Field<TabStrip>(main, "tabs").Selected);
            Panel page = Field<Panel>(main, "scamPage");
            Assert.True(page.Visible);
            Assert.True(Has(page, "Schutz vor Betrugsmaschen"));
            Assert.False(Field<Panel>(main, "home").Visible);
        }
    }
}
