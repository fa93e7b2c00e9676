/*
 * xUnit tests for the rules behind the jobs: argument parsing, plan fallbacks and price math,
 * change detection on refresh, server errors turned into messages, form checks and expired tokens,
 * failed downloads, the maintenance warning and the forced offline mode. Most tests set user or
 * machine settings directly and read the results back through the same properties the program
 * uses. NoServer redirects the program to a port where no server answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SynoRa.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests : AppTest
    {
        public RuleTests(Server server) : base(server) { }

        static void NoServer()
        {
            // Nothing listens on the chosen port, so every later request through Api fails with a
            // connection error.
            Environment.SetEnvironmentVariable("SYNORA_SERVER", "http://127.0.0.1:" + Server.FreePort() + "/support-app/");
        }

        [Fact]
        public void ArgumentsAreParsedLooselyAndABareCustomerNumberKeepsTheStoredOne()
        {
            // Switches may start with - or /, case does not matter, surrounding spaces and quotes
            // are dropped, and unknown switches are ignored.
            Program.Args a = Program.ParseArgs(new[] { "-INSTALL", " /KundenNr ", "\"/datum=2026-01-02\"", "/gibtesnicht=1", "/NoDesktop" });
            Assert.True(a.Install && a.NoDesktop);
            // A bare /kundennr gives an empty customer number, which RunCommand treats as keeping
            // the stored one.
            Assert.Equal("", a.CustomerNo);
            Assert.Equal("2026-01-02", a.Date);
            Assert.False(a.Show || a.Uninstall || a.Tray);

            Settings.SetMachine("CustomerNo", "777");
            Assert.Equal(0, Program.RunCommand(Program.ParseArgs(new[] { "/kundennr" })));
            Assert.Equal("777", Settings.CustomerNo);
            // Without /datum the maintenance date is today.
            Assert.Equal(0, Program.RunCommand(Program.ParseArgs(new[] { "/wartung-erledigt" })));
            Assert.Equal(DateTime.Today, Settings.LastMaintenance);
        }

        [Fact]
        public void PlanKindAndCachedRatesOfTheWrongKindFallBack()
        {
            // Cached plan values carry the kind they were fetched for.
            Settings.SetUser("PlanKind", "firma");
            Settings.SetUser("PlanRateNormal", "98,00");
            Assert.Equal("firma", Plan.Kind);
            Assert.Equal("98,00", Plan.RateNormal);
            // Kein Abo-Satz gespeichert: eigener Notbetrag.
            Assert.Equal("69,90", Plan.RateAbo);

            // While the plan is not known, the user's own Kind overrides the cached kind, so the
            // cached firma rate no longer applies and the private default of 79,90 is used.
            Settings.SetUser("Kind", "privat");
            Assert.Equal("privat", Plan.Kind);
            Assert.Equal("79,90", Plan.RateNormal);
            Settings.SetUser("PlanKnown", "1");
            // Once the plan is known, the cached kind wins again.
            Assert.Equal("firma", Plan.Kind);
        }

        [Fact]
        public void UltimateOutranksAboAndUnitPriceRoundsDown()
        {
            Settings.SetUser("PlanKind", "privat");
            Settings.SetUser("PlanRateNormal", "79,90");
            Settings.SetUser("PlanRateAbo", "69,90");
            Settings.SetUser("PlanAbo", "1");
            Assert.Equal("69,90", Plan.CurrentRate);
            Settings.SetUser("PlanUltimate", "1");
            // Ultimate outranks the subscription: Abo turns false and the normal rate applies.
            Assert.False(Plan.Abo);
            Assert.Equal("79,90", Plan.CurrentRate);

            // 79,90 per hour for a 15-minute unit is 19.975, which rounds down to 19,97.
            Assert.Equal("19,97", Plan.UnitPrice);
            Settings.SetUser("PlanBillingMin", "0");
            // A billing period of 0 falls back to 15 minutes.
            Assert.Equal(15, Plan.BillingMinutes);
            Settings.SetUser("PlanBillingMin", "10");
            // For 10 minutes, 79.90 × 10 / 60 = 13.316…, which rounds down to 13,31; a rate that
            // is not a number gives no unit price at all.
            Assert.Equal("13,31", Plan.UnitPrice);
            Settings.SetUser("PlanRateNormal", "auf Anfrage");
            Assert.Equal("", Plan.UnitPrice);
        }

        [Fact]
        public void RefreshReportsAChangeOnlyForTheSnapshotFields()
        {
            Settings.SetMachine("CustomerNo", "10001");
            // The first refresh for a new customer reports a change, and an identical second
            // refresh does not.
            Assert.True(Plan.Refresh());
            Assert.False(Plan.Refresh());
            string customers = File.ReadAllText(Path.Combine(Server.Root(), "stubs", "customers.json"));
            ServerFile("customers.json", customers.Replace("\"billing_min\": 15", "\"billing_min\": 30").Replace("Kleinunternehmer", "Kleinbetrieb"));
            // The billing minutes and price note are taken over but do not count as a change.
            Assert.False(Plan.Refresh());
            Assert.Equal(30, Plan.BillingMinutes);
            Assert.Contains("Kleinbetrieb", Plan.PriceNote);
            ServerFile("customers.json", customers.Replace("\"79,90\"", "\"84,00\""));
            // A changed rate does count as a change.
            Assert.True(Plan.Refresh());
            Assert.Equal("84,00", Plan.RateNormal);
        }

        [Fact]
        public void ApiTurnsRefusalsAndMissingServersIntoMessages()
        {
            var e = Assert.Throws<Exception>(() => Api.Call("gibtesnicht"));
            // A refusal from the server becomes an exception that carries the server's message.
            Assert.Equal("Unbekannte Anfrage.", e.Message);
            // A stale token is refused with a message saying it has expired.
            e = Assert.Throws<Exception>(() => Api.Post("ticket", new Dictionary<string, string> { { "t", "alt" } }, null));
            Assert.Contains("abgelaufen", e.Message);
            NoServer();
            e = Assert.Throws<Exception>(() => Api.Call("ticket_info"));
            // Without a server the message starts with the no-connection text, and more detail may
            // follow.
            Assert.StartsWith("Keine Verbindung zum Server.", e.Message);
        }

        [Fact]
        public void TicketAndConsentDialogsSayThereIsNoConnection()
        {
            NoServer();
            var t = new TicketForm(null, null);
            Answering(delegate { t.Show(); Until(() => Messages.Count == 1); }, null);
            // Without a server the ticket form shows the status, keeps send disabled and reports
            // once, and the consent form closes with Cancel.
            Assert.Equal("Keine Verbindung zum Server.", Field<Label>(t, "status").Text);
            Assert.False(Field<Button>(t, "send").Enabled);
            t.Close();

            using (var c = new ConsentForm())
            {
                DialogResult r = DialogResult.None;
                Answering(delegate { r = c.ShowDialog(); }, null);
                Assert.Equal(DialogResult.Cancel, r);
            }
            Assert.All(Messages, m => Assert.StartsWith("Keine Verbindung zum Server.", m));
        }

        [Fact]
        public void ExpiredTicketTokenIsReplacedForTheNextTry()
        {
            var f = new TicketForm("fehler", null);
            Answering(delegate { f.Show(); Until(() => Field<Button>(f, "send").Enabled); }, null);
            Field<TextBox>(f, "name").Text = "Erika Musterfrau";
            Field<TextBox>(f, "email").Text = "erika@example.org";
            Field<TextBox>(f, "msg").Text = "Der Drucker druckt nur leere Seiten.";
            Field<ComboBox>(f, "topic").SelectedIndex = 3;
            foreach (string c in new[] { "wv1", "wv2", "consent" }) Field<CheckBox>(f, c).Checked = true;
            // Replaces the private token by reflection so that the next send is refused as
            // expired.
            typeof(TicketForm).GetField("token", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, "alt");
            Answering(delegate
            {
                Field<Button>(f, "send").PerformClick();
                // After the refusal the form fetches a new token, so the test waits for both the
                // message and the replaced token.
                Until(() => Messages.Count == 1 && Field<string>(f, "token") != "alt");
            }, null);
            Assert.Contains("abgelaufen", Messages[0]);
            // Nothing is stored locally for the failed send.
            Assert.Empty(TicketStore.All());
            // Der neue Token lässt die Eingaben stehen.
            Assert.Equal("Erika Musterfrau", Field<TextBox>(f, "name").Text);
            Assert.Equal(3, Field<ComboBox>(f, "topic").SelectedIndex);
            f.Close();
        }

        [Fact]
        public void FormsRefuseMissingDeclarations()
        {
            // Privatperson ohne die beiden Erklärungen zum Widerruf.
            var t = new TicketForm("fehler", "Der Rechner startet nicht mehr richtig.");
            Answering(delegate { t.Show(); Until(() => Field<Button>(t, "send").Enabled); }, null);
            Field<TextBox>(t, "name").Text = "Erika Musterfrau";
            Field<TextBox>(t, "email").Text = "erika@example.org";
            // Only the general consent is checked, and wv1 and wv2 stay unchecked.
            Field<CheckBox>(t, "consent").Checked = true;
            Answering(delegate { Field<Button>(t, "send").PerformClick(); }, null);
            Until(() => Messages.Count == 1);
            Assert.Equal("Bitte bestätigen Sie als Privatperson beide Erklärungen zum Beginn der Leistung.", Messages[0]);
            t.Close();

            // Unternehmen mit Schweigepflicht, aber ohne Verpflichtung zur Geheimhaltung (c5).
            using (var c = new ConsentForm())
            {
                bool clicked = false;
                Answering(delegate { c.ShowDialog(); }, delegate(Form f)
                {
                    if (f != c || !Field<Button>(c, "send").Enabled) return;
                    // The callback runs again after the refusal message, and this second time it
                    // cancels the dialog so that ShowDialog returns.
                    if (clicked) { c.DialogResult = DialogResult.Cancel; return; }
                    Field<RadioButton>(c, "firma").Checked = true;
                    Field<TextBox>(c, "name").Text = "Dr. Weber";
                    Field<TextBox>(c, "email").Text = "praxis@example.org";
                    Field<TextBox>(c, "company").Text = "Praxis Weber";
                    foreach (string n in new[] { "c1", "c2", "c3" }) Field<CheckBox>(c, n).Checked = true;
                    Field<RadioButton>(c, "geheimJa").Checked = true;
                    clicked = true;
                    Field<Button>(c, "send").PerformClick();
                });
            }
            Assert.Equal("Bitte bestätigen Sie die Einbindung als mitwirkende Person und die Verpflichtung zur Geheimhaltung.", Messages[1]);
            // A refused consent stores no consent number.
            Assert.Null(Settings.User("FwConsentNr"));
        }

        [Fact]
        public void FailedDownloadIsReportedAndNothingStarts()
        {
            var app = new TrayApp(false);
            // A stored consent number skips the consent dialog, so the download is the first
            // contact with the server.
            Settings.SetUser("FwConsentNr", "FW-2026-0099");
            NoServer();
            Answering(delegate { app.StartRemoteSupport(null); }, delegate(Form f) { if (f is OrderForm) f.DialogResult = DialogResult.OK; });
            // The download dialog ends with Abort, its error text is shown, and no file is left
            // behind.
            Assert.StartsWith("TeamViewer QuickSupport konnte nicht geladen werden:\nDer Download ist fehlgeschlagen", Messages.Single());
            Assert.False(File.Exists(TrayApp.QuickSupportPath));
        }

        [Fact]
        public void MaintenanceRowWarnsAfterNinetyDays()
        {
            Func<StatusItem> row = () => SysInfo.Status().Single(s => s.Name == "PC-Wartung");
            // The level is -1 with no recorded maintenance. The warning starts only after more
            // than 90 days: 91 days gives 1, exactly 90 gives 0.
            Assert.Equal(-1, row().Level);
            Installer.SetMaintenance(DateTime.Now.AddDays(-91));
            Assert.Equal(1, row().Level);
            Installer.SetMaintenance(DateTime.Now.AddDays(-90));
            Assert.Equal(0, row().Level);
        }

        [Fact]
        public void TestOfflineModeFixesOfflineBehindASignInPage()
        {
            // Parsing /test-offline turns on NetCheck's forced offline mode, which the finally
            // block turns off again.
            Program.ParseArgs(new[] { "/test-offline" });
            try
            {
                NetCheck.Start();
                Assert.False(NetCheck.Online);
                Assert.True(NetCheck.CaptivePortal);
                MainForm main = Main(new TrayApp(true));
                Assert.True(Field<Card>(main, "offlineCard").Visible);
                // When offline behind a sign-in page, the window shows the offline card, and the
                // tile found with an empty text is disabled.
                Assert.False(Find<TileButton>(main, "").Enabled);
            }
            finally
            {
                NetCheck.TestOffline = false;
                // Resets the private static flags by reflection, setting online to true and
                // captive to false, so later tests start online.
                foreach (string n in new[] { "online", "captive" })
                    typeof(NetCheck).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, n == "online");
            }
        }
    }
}
