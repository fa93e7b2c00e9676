/*
 * Builds the support window: a two-tab layout whose overview page holds action tiles, contact
 * rows, a news or offline notice, a PC status card, a customer line and a plan card, while the
 * second page shows fraud-protection advice. Every control that needs the network is collected in
 * onlineOnly, so ApplyOnline can enable or disable them together whenever connectivity changes.
 * Static events from TrayApp, NetCheck and Plan are marshalled onto the UI thread and re-run
 * ApplyOnline, UpdateNews or UpdatePlan, and these handlers are detached once the form is closed.
 * A user close only hides the window, and each time it becomes visible again the news, status and
 * connectivity are refreshed. The status card is placed below whichever notice card is showing and
 * is rebuilt from the last status list whenever that position changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SynoRa
{
    /// <summary>
    /// All layout uses fixed pixel coordinates on a 784 by 686 client area; the constants below are
    /// shared by the build methods and ShowStatus.
    /// </summary>
    public class MainForm : BrandForm
    {
        // Höhe der Karten-Reiter oben.
        private const int TabH = 46;

        // Zwei Spalten: links die Aktionen, rechts Status/Hinweise.
        private const int LeftX = 24;
        /// <summary>
        /// LeftX + LeftW ends at 396, the same right edge ContactRow aligns its buttons to; LeftX +
        /// LeftW + 28 = 424 puts the customer and footer labels in the right column.
        /// </summary>
        private const int LeftW = 372;
        private const int RightX = 420;
        private const int RightW = 340;

        private readonly TrayApp app;
        private Card newsCard, offlineCard;
        private Label offlineText;
        /// <summary>
        /// Each control in this list is enabled only while NetCheck.Online is true; UpdatePlan
        /// removes its own link from here before disposing it, so ApplyOnline never touches a
        /// disposed control.
        /// </summary>
        private readonly List<Control> onlineOnly = new List<Control>();
        private Label newsTitle, newsText;
        private Card statusCard;
        private Label statusHint;
        private LinkLabel statusRefresh;

        /// <summary>
        /// Controls created by ShowStatus; each rebuild removes and disposes them before adding new
        /// rows.
        /// </summary>
        private readonly List<Control> statusRows = new List<Control>();
        // Eine Schrift für alle Ampelpunkte, die Zeilen werden oft neu gebaut
        private static readonly Font DotFont = new Font("Segoe UI Symbol", 13f);
        /// <summary>
        /// Set while a background check runs, so repeated clicks on the refresh link or re-opening
        /// the window do not start a second check.
        /// </summary>
        private bool statusLoading;
        /// <summary>
        /// Kept so UpdateNews can rebuild the rows after it has moved or resized the status card.
        /// </summary>
        private List<StatusItem> lastStatus;
        private Card planCard;
        private Label custLabel;
        private Panel home, scamPage;
        private TabStrip tabs;

        /// <summary>
        /// BuildLeft and BuildRight add their controls directly to the form; they are then moved
        /// into the home panel, so both must run before the panels and the tab strip are added.
        /// </summary>
        public MainForm(TrayApp app)
        {
            this.app = app;
            Text = "Muster IT Service - Support";
            ClientSize = new Size(784, 686);
            ShowInTaskbar = true;
            // KeyPreview lets the form see the Escape key even when a child control has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Hide(); };

            BuildLeft();
            BuildRight();

            // Die fertigen Steuerelemente wandern auf die Übersichtsseite;
            // darüber sitzen die Reiter.
            home = new Panel();
            // The page panels start below the tab strip; 640 is the client height 686 minus TabH.
            home.SetBounds(0, TabH, 784, 640);
            home.BackColor = Color.White;
            // The controls are copied to an array first because adding a control to another parent
            // removes it from Controls, which would change the collection while it is enumerated.
            Control[] seiten = new Control[Controls.Count];
            Controls.CopyTo(seiten, 0);
            foreach (Control c in seiten) home.Controls.Add(c);
            Controls.Add(home);

            scamPage = new Panel();
            scamPage.SetBounds(0, TabH, 784, 640);
            scamPage.BackColor = Color.White;
            scamPage.AutoScroll = true;
            scamPage.Visible = false;
            Controls.Add(scamPage);

            tabs = new TabStrip("Übersicht", "Schutz vor Betrug");
            tabs.SetBounds(0, 0, 784, TabH);
            // Switching tabs goes through ShowTab, which also builds the fraud page on its first
            // use.
            tabs.SelectedChanged += delegate { ShowTab(tabs.Selected); };
            Controls.Add(tabs);

            Plan.Changed += OnPlanChanged;
            // Called once here because the plan may already be known; it needs tabs and custLabel,
            // which exist by this point.
            UpdatePlan();
            // A StartTab of 1 preselects the fraud-protection tab.
            if (Program.StartTab == 1) tabs.Select(1);

            UpdateNews();
            // The same handler serves news changes and connectivity changes, because both decide
            // which notice card shows and which controls are enabled.
            TrayApp.NewsChanged += OnNewsChanged;
            NetCheck.Changed += OnNewsChanged;
            ApplyOnline();
            UpdateNews();

            // Beim (Wieder-)Öffnen aktualisieren, still und ohne Popup.
            VisibleChanged += delegate
            {
                // VisibleChanged also fires on Hide, so refreshing only happens when the form is
                // being shown.
                if (!Visible) return;
                UpdateNews();
                LoadStatus();
                NetCheck.Poke();
                // New news is only requested while NetCheck reports the connection as online.
                if (NetCheck.Online) app.RefreshNews();
            };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the window, so the form and its event subscriptions stay
            // alive; other close reasons go through and end in OnFormClosed.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The static events would otherwise keep holding references to this closed form and
            // keep calling into it.
            TrayApp.NewsChanged -= OnNewsChanged;
            NetCheck.Changed -= OnNewsChanged;
            Plan.Changed -= OnPlanChanged;
            base.OnFormClosed(e);
        }

        // Event kann auch aus dem Hintergrund-Thread kommen.
        private void OnNewsChanged()
        {
            // Static events can arrive after disposal; this check stops them from touching freed
            // controls.
            if (IsDisposed) return;
            // ApplyOnline runs first because it resizes offlineCard, and UpdateNews uses
            // offlineCard.Bottom to position the status card.
            MethodInvoker mi = delegate { ApplyOnline(); UpdateNews(); };
            // BeginInvoke queues the update without blocking the sender; it throws if the window
            // handle is not available, and in that case the update is simply dropped.
            if (InvokeRequired) { try { BeginInvoke((Delegate)mi); } catch { } }
            else mi();
        }

        private void OnPlanChanged()
        {
            if (IsDisposed) return;
            // The same marshalling pattern as OnNewsChanged, because Plan.Changed can also arrive
            // from another thread.
            MethodInvoker mi = delegate { UpdatePlan(); };
            if (InvokeRequired) { try { BeginInvoke((Delegate)mi); } catch { } }
            else mi();
        }

        private void ShowTab(int i)
        {
            // The fraud page is built lazily the first time it is selected; an empty control
            // collection marks it as not yet built.
            if (i == 1 && scamPage.Controls.Count == 0) BuildScamPage();
            home.Visible = (i == 0);
            scamPage.Visible = (i == 1);
            (i == 0 ? (Control)home : scamPage).Focus();
        }

        /// <summary>
        /// Controls are added to the form itself and later moved into the home panel by the
        /// constructor.
        /// </summary>
        private void BuildLeft()
        {
            // Logo oben.
            PictureBox logo = new PictureBox();
            logo.Image = Res.Logo;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Location = new Point(LeftX, 18); logo.Size = new Size(300, 105);
            Controls.Add(logo);

            AddLabel(this, "Wie kann ich Ihnen helfen?", Theme.Bold(14f), Theme.Navy, LeftX, 136, LeftW);

            TileButton tFern = new TileButton();
            tFern.Title = "Fernwartung starten";
            tFern.Subtitle = "Ich schaue mir das Problem direkt an";
            tFern.Glyph = "⇄";
            tFern.Fill = Theme.Blue;
            tFern.SetBounds(LeftX, 172, LeftW, 64);
            tFern.Click += delegate { app.StartRemoteSupport(this); };
            Controls.Add(tFern);
            // All three tiles need the network and are registered so ApplyOnline can disable them
            // while offline.
            onlineOnly.Add(tFern);

            TileButton tTicket = new TileButton();
            tTicket.Title = "Support-Ticket senden";
            tTicket.Subtitle = "Anliegen schildern, gern mit Screenshot";
            tTicket.Glyph = "✉";
            tTicket.Fill = Theme.Navy;
            tTicket.SetBounds(LeftX, 244, LeftW, 64);
            tTicket.Click += delegate { app.ShowTicket(this, null, null); };
            Controls.Add(tTicket);
            onlineOnly.Add(tTicket);

            TileButton tWartung = new TileButton();
            tWartung.Title = "Wartungstermin anfragen";
            tWartung.Subtitle = "Regelmäßige Pflege hält Ihren PC sicher";
            tWartung.Glyph = "✓";
            tWartung.Fill = Color.FromArgb(76, 150, 40);
            tWartung.SetBounds(LeftX, 316, LeftW, 64);
            // This tile passes "pc" and a prefilled request text, whereas the plain ticket tile
            // passes null for both.
            tWartung.Click += delegate { app.ShowTicket(this, "pc", "Ich möchte einen Termin für die regelmäßige PC-Wartung vereinbaren.\r\n\r\nWunschtermine: "); };
            Controls.Add(tWartung);
            onlineOnly.Add(tWartung);

            // Direkter Kontakt – alle Kanäle.
            AddLabel(this, "Direkter Kontakt", Theme.Bold(11.5f), Theme.Navy, LeftX, 398, LeftW);
            AddLabel(this, "Termine nach Vereinbarung", Theme.Font(9f), Theme.Muted, 174, 401, 200);
            // The rows are placed 46 px apart, at y 428, 474, 520 and 566.
            int cy = 428;
            // The phone button has needsNet false, so it stays usable offline; the QR-code button
            // also stays enabled, while e-mail, chat and the support page need the network.
            ContactRow(cy,       "☎", Theme.Blue,     "Telefon",   "0123 456 789 0", new string[] { "Anrufen" },            new bool[] { false }, delegate { CallPhone(); }); cy += 46;
            ContactRow(cy,       "✉", Theme.Blue,     "E-Mail",    "kontakt@muster-itservice.example", new string[] { "Schreiben" }, new bool[] { true }, delegate { Util.Open("mailto:kontakt@muster-itservice.example?subject=" + Uri.EscapeDataString("Support-Anfrage von " + Environment.MachineName)); }); cy += 46;
            ContactRow(cy,       "◉", Theme.WhatsApp, "WhatsApp",  "0123 456 789 0", new string[] { "Chat", "QR-Code" },   new bool[] { true, false },
                delegate { Util.Open("https://wa.me/491234567890"); },
                delegate { new QrForm().ShowDialog(this); }); cy += 46;
            ContactRow(cy,       "⌂", Theme.Blue,     "Support-Seite", "muster-itservice.example/support", new string[] { "Öffnen" }, new bool[] { true }, delegate { Util.Open("https://www.muster-itservice.example/support.php"); });
        }

        /// <summary>
        /// buttons, needsNet and actions are parallel arrays indexed together, so actions needs at
        /// least as many entries as buttons; the params array receives the delegates in button
        /// order.
        /// </summary>
        private void ContactRow(int y, string glyph, Color color, string title, string value, string[] buttons, bool[] needsNet, params EventHandler[] actions)
        {
            Label g = new Label();
            g.Text = glyph;
            g.Font = new Font("Segoe UI Symbol", 15f);
            g.ForeColor = color;
            g.TextAlign = ContentAlignment.MiddleCenter;
            g.SetBounds(LeftX, y, 36, 36);
            g.BackColor = Theme.Soft;
            Controls.Add(g);

            AddLabel(this, title, Theme.Bold(9.5f), Theme.Navy, 70, y - 1, 200);
            AddLabel(this, value, Theme.Font(9.5f), Theme.Ink, 70, y + 17, 220);

            // Knöpfe rechtsbündig bis 396 ausgerichtet.
            int rechts = 396;
            // Buttons are placed right to left, each 86 px wide with a 6 px gap; in the two-button
            // row, "QR-Code" spans 310–396 and "Chat" spans 218–304.
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                PillButton b = new PillButton(buttons[i], color);
                b.AutoSize = false;
                b.Click += actions[i];
                b.SetBounds(rechts - 86, y + 3, 86, 30);
                Controls.Add(b);
                // The value label runs from x 70 to 290 and overlaps a left-hand button such as
                // the one at 218, so the button is brought to the front to stay clickable.
                b.BringToFront();
                if (needsNet[i]) onlineOnly.Add(b);
                rechts -= 92;
            }
        }

        private void CallPhone()
        {
            // Starting a tel: URI only works if a handler is registered for it; on failure the
            // number is copied to the clipboard and shown in a message instead.
            try { Process.Start("tel:+491234567890"); }
            catch
            {
                Clipboard.SetText("0123 456 789 0");
                MessageBox.Show(this, "Bitte rufen Sie an unter:\n\n0123 456 789 0\n\n(Die Nummer wurde in die Zwischenablage kopiert.)",
                    "Muster IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The news card and offline card share the same bounds, and UpdateNews makes at most one
        /// of them visible.
        /// </summary>
        private void BuildRight()
        {
            // Aktuelle Meldung.
            newsCard = new Card();
            newsCard.Fill = Color.FromArgb(232, 243, 255);
            newsCard.Border = Color.FromArgb(170, 205, 245);
            newsCard.SetBounds(RightX, 20, RightW, 96);
            newsTitle = AddLabel(newsCard, "", Theme.Bold(10f), Theme.Navy, 14, 10, 312);
            newsText = AddLabel(newsCard, "", Theme.Font(9f), Theme.Ink, 14, 32, 312);
            Controls.Add(newsCard);

            // Kein Internet.
            offlineCard = new Card();
            offlineCard.Fill = Color.FromArgb(255, 236, 236);
            offlineCard.Border = Color.FromArgb(240, 170, 170);
            offlineCard.SetBounds(RightX, 20, RightW, 96);
            AddLabel(offlineCard, "Keine Internetverbindung", Theme.Bold(10f), Theme.Red, 14, 10, 312);
            offlineText = AddLabel(offlineCard, "", Theme.Font(9f), Theme.Ink, 14, 32, 312);
            offlineCard.Visible = false;
            Controls.Add(offlineCard);

            // PC-Status.
            statusCard = new Card();
            statusCard.SetBounds(RightX, 130, RightW, 270);
            AddLabel(statusCard, "Ihr PC-Status", Theme.Bold(11.5f), Theme.Navy, 16, 12, 200);
            statusRefresh = new LinkLabel();
            statusRefresh.Text = "Aktualisieren";
            statusRefresh.AutoSize = true;
            statusRefresh.BackColor = Color.Transparent;
            statusRefresh.LinkColor = Theme.Blue;
            statusRefresh.Font = Theme.Font(9f);
            statusRefresh.LinkClicked += delegate { LoadStatus(); };
            statusCard.Controls.Add(statusRefresh);
            // rechtsbündig angedockt – Breite je nach Schrift neu messen
            statusRefresh.Location = new Point(RightW - 16 - statusRefresh.PreferredWidth, 15);
            // The hint sits at y 46, where the first status row will start; ShowStatus hides it
            // once rows exist.
            statusHint = AddLabel(statusCard, "Wird geprüft …", Theme.Font(9f), Theme.Muted, 16, 46, 308);
            Controls.Add(statusCard);

            // Kundennummer
            custLabel = AddLabel(this, "", Theme.Font(9.5f), Theme.Ink, LeftX + LeftW + 28, 412, RightW);

            // Zeile mit weiteren Aktionen als klickbarer Text.
            FlowLayoutPanel links = new FlowLayoutPanel();
            links.SetBounds(RightX, 436, RightW, 26);
            links.FlowDirection = FlowDirection.LeftToRight;
            // WrapContents false keeps the three links on a single line.
            links.WrapContents = false;
            links.Controls.Add(MakeLink("Systeminfo kopieren", delegate { CopySysInfo(); }));
            links.Controls.Add(MakeLink("Meine Tickets", delegate { new TicketListForm().ShowDialog(this); }));
            LinkLabel bew = MakeLink("Bewerten", delegate { Util.Open("https://g.page/r/REVIEW_ID/review"); });
            // Only the rating link needs the network; copying system info and the ticket list stay
            // available offline.
            links.Controls.Add(bew); onlineOnly.Add(bew);
            Controls.Add(links);

            // Abo- / Preis-Hinweis – wird in UpdatePlan gefüllt.
            planCard = new Card();
            // The card stays empty here; UpdatePlan fills it and refills it on each plan change.
            planCard.SetBounds(RightX, 474, RightW, 112);
            Controls.Add(planCard);

            // Fuß.
            Label foot = AddLabel(this, "Muster IT Service · Max Muster · Version " + Util.AppVersion, Theme.Font(8.5f), Theme.Muted, LeftX + LeftW + 28, 600, RightW);
            foot.Cursor = Cursors.Hand;
            foot.Click += delegate { Util.Open("https://www.muster-itservice.example"); };
        }

        /// <summary>
        /// Rebuilds the plan card in one of three styles (Ultimate, active subscription, or no
        /// subscription) and updates the customer line and the tab badge.
        /// </summary>
        private void UpdatePlan()
        {
            string nr = Plan.CustomerNo;
            // The customer number is appended only when it is non-empty; otherwise only the PC
            // name is shown.
            custLabel.Text = "PC-Name: " + Environment.MachineName + (string.IsNullOrEmpty(nr) ? "" : "     Kundennr.: " + nr);

            tabs.BlackLabel = Plan.Ultimate;                     // Ultimate: schwarze Mappen
            // Ultimate takes precedence over Abo; with neither, the badge is an empty string.
            tabs.Badge = Plan.Ultimate ? "◆  " + Plan.UltimateName.ToUpperInvariant()
                        : (Plan.Abo ? "★  " + Plan.Name : "");

            // The first child is removed repeatedly until none are left, which avoids changing the
            // collection during enumeration; each control is also dropped from onlineOnly before
            // it is disposed.
            while (planCard.Controls.Count > 0) { Control c = planCard.Controls[0]; planCard.Controls.Remove(c); onlineOnly.Remove(c); c.Dispose(); }
            int w = RightW - 28;
            if (Plan.Ultimate)
            {
                planCard.Fill = Color.FromArgb(14, 14, 16);  // ganz schwarz
                planCard.Fill2 = Color.FromArgb(52, 45, 32);
                planCard.Border = Theme.Gold;
                Label ult = AddLabel(planCard, "◆  " + Plan.UltimateName.ToUpperInvariant(), Theme.Bold(11f), Theme.GoldLight, 14, 10, w);
                // Each perk label is placed from the previous label's Bottom, so a label that
                // grows taller pushes the next one down.
                int yp = ult.Bottom + 6;
                foreach (string leist in Plan.UltimatePerks)
                {
                    Label x = AddLabel(planCard, "✓  " + leist, Theme.Font(9f), Color.FromArgb(240, 236, 226), 16, yp, w - 2);
                    yp = x.Bottom + 2;
                }
            }
            else if (Plan.Abo)
            {
                planCard.Fill = Color.FromArgb(0, 122, 138); planCard.Fill2 = Color.FromArgb(86, 160, 46);
                planCard.Border = Color.FromArgb(70, 145, 60);
                Label ueb = AddLabel(planCard, "★  Ihr " + Plan.Name + " ist aktiv", Theme.Bold(11.5f), Color.White, 14, 10, w);
                Label preis = AddLabel(planCard, "Ihr Preis: " + Plan.RateAbo + " € statt " + Plan.RateNormal + " " + Plan.Suffix, Theme.Bold(9.5f), Color.White, 14, ueb.Bottom + 6, w);
                // AboText is followed by a space only when it is non-empty, so an empty text
                // leaves just the thank-you sentence.
                AddLabel(planCard, (Plan.AboText.Length > 0 ? Plan.AboText + " " : "") + "Danke für Ihr Vertrauen!", Theme.Font(9f), Color.FromArgb(232, 248, 238), 14, preis.Bottom + 4, w);
            }
            else
            {
                planCard.Fill = Theme.Soft;
                planCard.Fill2 = Color.Empty;
                planCard.Border = Theme.Line;
                Label p1 = AddLabel(planCard, "Fernwartung: " + Plan.RateNormal + " " + Plan.Suffix, Theme.Bold(10.5f), Theme.Navy, 14, 10, w);
                Label p2 = AddLabel(planCard, "Mit dem " + Plan.Name + " nur " + Plan.RateAbo + " €.", Theme.Font(9f), Theme.Ink, 14, p1.Bottom + 6, w);
                LinkLabel a = MakeLink("Abo anfragen", delegate { app.ShowTicket(this, "pc", "Ich interessiere mich für das " + Plan.Name + ". Bitte informieren Sie mich über die Leistungen.\r\n\r\n"); });
                a.BackColor = Color.Transparent;
                planCard.Controls.Add(a);
                a.Location = new Point(11, p2.Bottom + 5);
                // ApplyOnline only runs on connectivity changes, so the new link takes the current
                // online state here instead of waiting for the next change.
                a.Enabled = NetCheck.Online;
                onlineOnly.Add(a);
            }
            // The card is repainted so the new fill, gradient and border colours take effect.
            planCard.Invalidate();
        }

        // ------------------------------------------------------------- Betrugs-Seite
        private void BuildScamPage()
        {
            Control p = scamPage;
            int pad = LeftX, w = 712, y = 18;

            Label titel = AddLabel(p, "Schutz vor Betrugsmaschen", Theme.Bold(15f), Theme.Navy, pad, y, w);
            y = titel.Bottom + 4;
            Label einl = AddLabel(p, "Betrüger geben sich am Telefon, per E-Mail, SMS oder WhatsApp als bekannte Firmen, Behörden oder Angehörige aus. Mit diesen Regeln sind Sie auf der sicheren Seite.", Theme.Font(9.5f), Theme.Muted, pad, y, w);
            y = einl.Bottom + 14;

            // A null text2 skips the bold second paragraph; the \n breaks keep each numbered rule
            // on its own line.
            y = InfoCard(p, y, "Die drei goldenen Regeln",
                "1.  Niemals Fernzugriff für Unbekannte – egal, wer anruft.\n" +
                "2.  Keine Passwörter, PINs, TANs oder Bestätigungscodes weitergeben – auch nicht an „die Bank“.\n" +
                "3.  Im Zweifel auflegen und selbst zurückrufen – unter der Nummer, die Sie kennen.",
                null, Color.FromArgb(238, 248, 232), Color.FromArgb(170, 215, 140), Color.FromArgb(50, 120, 30));

            y = InfoCard(p, y, "Falscher Support-Anruf (z. B. „Microsoft“)",
                "Woran Sie es erkennen: Unerwarteter Anruf, oft auf Englisch oder mit Bandansage. Angeblich hat Ihr PC Viren, und Sie sollen ein Programm wie AnyDesk oder TeamViewer installieren.",
                "So schützen Sie sich: Microsoft ruft niemals unaufgefordert an – und ich auch nicht. Sofort auflegen.",
                Theme.Soft, Theme.Line, Theme.Navy);

            y = InfoCard(p, y, "Warnmeldung im Browser („Ihr PC ist gesperrt“)",
                "Woran Sie es erkennen: Rote Vollbild-Warnung, Piepton, eine Telefonnummer, die Sie anrufen sollen.",
                "So schützen Sie sich: Nicht anrufen. Die Meldung ist nur eine Webseite. Browser schließen (Alt + F4), notfalls den PC neu starten.",
                Theme.Soft, Theme.Line, Theme.Navy);

            y = InfoCard(p, y, "Phishing per E-Mail oder SMS",
                "Woran Sie es erkennen: Dringender Ton („Konto gesperrt“, „Paket wartet“, „Zahlung fehlgeschlagen“), ein Link zu einer Anmeldeseite, Absender passt nicht.",
                "So schützen Sie sich: Keine Links anklicken. Rufen Sie die Webseite selbst auf oder nutzen Sie die App des Anbieters. Zugangsdaten nie über einen Link eingeben.",
                Theme.Soft, Theme.Line, Theme.Navy);

            y = InfoCard(p, y, "„Hallo Mama, hallo Papa“ – Enkeltrick per WhatsApp",
                "Woran Sie es erkennen: Unbekannte Nummer, angeblich Ihr Kind mit neuem Handy. Kurz darauf kommt eine dringende Bitte um Geld.",
                "So schützen Sie sich: Rufen Sie unter der alten, bekannten Nummer an. Überweisen Sie nie Geld, ohne mit der Person gesprochen zu haben.",
                Theme.Soft, Theme.Line, Theme.Navy);

            y = InfoCard(p, y, "Falsche Bankmitarbeiter und Polizisten",
                "Woran Sie es erkennen: Im Display steht die Nummer der Bank oder sogar 110. Sie sollen eine TAN oder Push-Freigabe bestätigen oder Geld „in Sicherheit bringen“.",
                "So schützen Sie sich: Bank und Polizei fragen nie nach TANs, PINs oder Bargeld. Die echte Polizei ruft nie mit der Nummer 110 an. Auflegen und selbst die bekannte Nummer wählen.",
                Theme.Soft, Theme.Line, Theme.Navy);

            y = InfoCard(p, y, "Bezahlen mit Gutscheinkarten",
                "Woran Sie es erkennen: Sie sollen Gebühren, Gewinne oder „Strafen“ mit Google-Play-, Apple-, Amazon- oder Paysafe-Karten bezahlen.",
                "So schützen Sie sich: Seriöse Firmen und Behörden verlangen das nie. Gutschein-Codes niemals am Telefon oder per Nachricht weitergeben.",
                Theme.Soft, Theme.Line, Theme.Navy);

            y = InfoCard(p, y, "Schon passiert? So handeln Sie richtig",
                "1.  Hat jemand Zugriff auf Ihren PC: Internet trennen (WLAN aus oder Kabel ziehen).\n" +
                "2.  Bank sofort anrufen bzw. Karten sperren lassen – Sperr-Notruf 116 116.\n" +
                "3.  Passwörter von einem anderen, sicheren Gerät ändern – das E-Mail-Passwort zuerst.\n" +
                "4.  Anzeige bei der Polizei erstatten (auch online möglich).",
                "Und rufen Sie mich an: 0123 456 789 0 – ich prüfe Ihren PC und helfe beim Aufräumen.",
                Color.FromArgb(255, 238, 238), Color.FromArgb(240, 175, 175), Theme.Red);

            // Platz am Ende, damit die letzte Karte nicht am Rand klebt
            Label platz = new Label();
            // With AutoScroll on, this small label lies 12 px below the last card and extends the
            // scrollable area to it.
            platz.SetBounds(pad, y, 10, 10);
            p.Controls.Add(platz);
        }

        /// <summary>
        /// Creates a card, stacks a title, a body text and an optional bold second text inside it,
        /// then sizes the card to its content and returns the y for the next card, 12 px lower.
        /// </summary>
        private int InfoCard(Control parent, int y, string title, string text1, string text2,
                             Color fill, Color border, Color titleColor)
        {
            Card c = new Card();
            c.Fill = fill; c.Border = border;
            // The height of 40 is only a starting value; it is replaced once the labels have been
            // measured.
            c.SetBounds(LeftX, y, 712, 40);
            parent.Controls.Add(c);

            Label t = AddLabel(c, title, Theme.Bold(11f), titleColor, 16, 12, 680);
            int yy = t.Bottom + 6;
            Label a = AddLabel(c, text1, Theme.Font(9.5f), Theme.Ink, 16, yy, 680);
            yy = a.Bottom;
            if (text2 != null)
            {
                Label b = AddLabel(c, text2, Theme.Bold(9.5f), Theme.Ink, 16, yy + 6, 680);
                yy = b.Bottom;
            }
            // Example: title label Bottom 32 gives yy 38; if the body label then ends at 78 and
            // there is no text2, the height becomes 92, and a card placed at y 100 returns 204.
            c.Height = yy + 14;
            return c.Bottom + 12;
        }

        private LinkLabel MakeLink(string text, LinkLabelLinkClickedEventHandler h)
        {
            LinkLabel l = new LinkLabel();
            l.Text = text;
            l.AutoSize = true;
            l.LinkColor = Theme.Blue;
            l.ActiveLinkColor = Theme.Navy;
            l.Font = Theme.Font(9.5f);
            // The right margin of 14 separates the links when they sit side by side in the
            // FlowLayoutPanel.
            l.Margin = new Padding(3, 2, 14, 2);
            l.LinkClicked += h;
            return l;
        }

        private void CopySysInfo()
        {
            // SysInfo.Collect runs on the UI thread, so the wait cursor is shown while the window
            // is blocked.
            Cursor = Cursors.WaitCursor;
            string info = SysInfo.Collect();
            Cursor = Cursors.Default;
            Clipboard.SetText(info);
            MessageBox.Show(this, "Die Systeminformationen wurden in die Zwischenablage kopiert:\n\n" + info,
                "Muster IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ------------------------------------------------------------- Status & Online

        private void ApplyOnline()
        {
            // Enables or disables every registered online control and rewrites the offline notice.
            bool on = NetCheck.Online;
            foreach (Control c in onlineOnly) c.Enabled = on;
            // The captive-portal hint is added as a second line only when NetCheck detects such a
            // portal.
            offlineText.Text = "Fernwartung und Tickets sind gerade nicht möglich. Bitte nutzen Sie den telefonischen Support: 0123 456 789 0"
                               + (NetCheck.CaptivePortal ? "\nIm Gäste-WLAN? Bitte zuerst die Anmeldung im Browser bestätigen." : "");
            // The offline card grows to fit the text, which can wrap or gain the extra line, with
            // a 12 px bottom padding.
            offlineCard.Height = offlineText.Bottom + 12;
        }

        private void UpdateNews()
        {
            // A news item is shown only when one exists and the connection is online; while
            // offline, the offline card replaces it.
            Dictionary<string, object> n = TrayApp.CurrentNews;
            bool offline = !NetCheck.Online;
            bool showNews = n != null && !offline;
            newsCard.Visible = showNews;
            offlineCard.Visible = offline;
            // While offline, the top is 14 px below the offline card; with news it is 130 (news
            // card 20 + 96 + 14); with neither card it is 20.
            int top = offline ? offlineCard.Bottom + 14 : (showNews ? 130 : 20);
            statusCard.Top = top;
            // The card's bottom stays at 400 in every case; for example, with news showing, top is
            // 130 and height is 270.
            statusCard.Height = 400 - top;
            // The rows are rebuilt because the row height in ShowStatus depends on the new card
            // height.
            if (lastStatus != null) ShowStatus(lastStatus);
            if (!showNews) return;

            newsTitle.Text = Api.Str(n, "title");
            newsText.Text = Api.Str(n, "text");
            string lvl = Api.Str(n, "level");
            // Only the level "warn" switches the card to the red palette; any other value, or a
            // missing level, uses the blue one.
            if (lvl == "warn") { newsCard.Fill = Color.FromArgb(255, 236, 236); newsCard.Border = Color.FromArgb(240, 170, 170); newsTitle.ForeColor = Theme.Red; }
            else { newsCard.Fill = Color.FromArgb(232, 243, 255); newsCard.Border = Color.FromArgb(170, 205, 245); newsTitle.ForeColor = Theme.Navy; }
            newsCard.Invalidate();
        }

        /// <summary>
        /// Runs SysInfo.Status on a BackgroundWorker and shows the result when it finishes; the
        /// hint text is shown while the check is running.
        /// </summary>
        private void LoadStatus()
        {
            if (statusLoading) return;
            statusLoading = true;
            statusHint.Text = "Wird geprüft …";
            statusHint.Visible = true;
            BackgroundWorker bw = new BackgroundWorker();
            // result is written by the worker and read in the completed handler, which
            // BackgroundWorker raises only after DoWork has ended.
            List<StatusItem> result = null;
            // Runs on a worker thread. If SysInfo.Status throws, result stays null and the
            // completion handler shows one row saying the check failed.
            bw.DoWork += delegate { result = SysInfo.Status(); };
            bw.RunWorkerCompleted += delegate
            {
                // The flag is cleared before the disposal check, so a new check can start once
                // this one has finished.
                statusLoading = false;
                if (IsDisposed) return;
                // The fallback item has level -1, which ShowStatus draws with a silver dot.
                ShowStatus(result ?? new List<StatusItem> { new StatusItem("PC-Status", -1, "Prüfung fehlgeschlagen") });
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Replaces the status rows with one dot, name and text per item and adds a help link when
        /// any item has a problem.
        /// </summary>
        private void ShowStatus(List<StatusItem> items)
        {
            foreach (Control c in statusRows)
            {
                statusCard.Controls.Remove(c);
                c.Dispose();
            }
            statusRows.Clear();
            // Stored so UpdateNews can call this method again after moving the card.
            lastStatus = items;
            statusHint.Visible = false;

            // Rows start at y 46, below the card header; this equals TabH.
            int yy = TabH;
            int probleme = 0;
            // Level 1 or higher counts as a problem; 0 is fine and negative levels are neither.
            foreach (StatusItem it in items) if (it.Level >= 1) probleme++;
            // Zeilenhöhe so wählen, dass alle Kontrollen in die Karte passen.
            int zeilenhoehe = items.Count == 0 ? 34
                : Math.Max(26, Math.Min(34, (statusCard.Height - TabH - (probleme > 0 ? 34 : 8)) / items.Count));
            foreach (StatusItem it in items)
            {
                // Level 0 is green, 1 amber and 2 red; every other level, including -1, is silver.
                Color ampel = it.Level == 0 ? Theme.Green : (it.Level == 1 ? Theme.Amber : (it.Level == 2 ? Theme.Red : Color.Silver));
                Label dot = new Label();
                dot.Text = "●"; dot.ForeColor = ampel; dot.Font = DotFont;
                dot.AutoSize = true; dot.BackColor = Color.Transparent;
                // The larger symbol font makes the dot taller than the text, so it is raised 4 px
                // to line up with the name.
                dot.Location = new Point(14, yy - 4);
                statusCard.Controls.Add(dot);
                statusRows.Add(dot);
                Label nm = AddLabel(statusCard, it.Name, Theme.Bold(9.5f), Theme.Navy, 40, yy, 125);
                statusRows.Add(nm);
                Label val = AddLabel(statusCard, it.Text, Theme.Font(9f), Theme.Ink, 165, yy + 1, 162);
                statusRows.Add(val);
                // In eine zweizeilige Meldung wachsen, statt abzuschneiden
                yy += Math.Max(zeilenhoehe, val.Height + 8);
            }
            if (probleme > 0)
            {
                // The click handler rebuilds the ticket text from the items list captured at the
                // time these rows were built, listing every item with level 1 or higher.
                LinkLabel hilfe = MakeLink("Hilfe zu diesen Punkten anfragen",
                    delegate {
                        string txt = "Die Support-App zeigt folgende Hinweise an:\r\n";
                        foreach (StatusItem it in items) if (it.Level >= 1) txt += "- " + it.Name + ": " + it.Text + "\r\n";
                        app.ShowTicket(this, "pc", txt + "\r\nBitte melden Sie sich bei mir.");
                    });
                hilfe.BackColor = Color.Transparent;
                hilfe.Location = new Point(40, yy + 2);
                statusCard.Controls.Add(hilfe);
                statusRows.Add(hilfe);
            }
        }
    }
}
