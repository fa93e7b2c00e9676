/*
 * Two modal dialogs that report their outcome only through DialogResult. OrderForm shows a
 * confirmation before remote support begins. Normally this is a paid-order layout with a contract
 * summary box, an anti-scam warning, legal links and an order/cancel bar. When Plan.Ultimate is
 * set, BuildUltimate builds a dark, no-cost layout instead. Both layouts stack controls downward
 * with a running y coordinate, advancing by each element's height. DownloadForm starts a
 * background download once shown, mirrors percent progress in its bar, and closes with OK, Abort
 * (Error holds the exception message) or Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SynoRa {
    // Auftragsbestätigung – Prüfen, dann zahlungspflichtig beauftragen (BGB §312j).
    public class OrderForm : BrandForm
    {
        /// <summary>
        /// W is the width of the content column and Pad the margin on each side, so every layout's
        /// client width is Pad + W + Pad = 608 pixels.
        /// </summary>
        private const int W = 560, Pad = 24;
        public OrderForm()
        {
            Text = "Fernwartung beauftragen - Calvenia IT Service"; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            // The early return skips the whole paid layout below; BuildUltimate sets its own
            // title, colours and ClientSize.
            if (Plan.Ultimate) { BuildUltimate(); return; }
            int y = 20;
            AddLabel(this, "Fernwartung beauftragen", Theme.Bold(15), Theme.Navy, Pad, y, W);
            y += 36;
            AddLabel(this, "Bitte prüfen Sie die Angaben. Mit dem Klick unten erteilen Sie einen kostenpflichtigen Auftrag.", Theme.Font(9.5f), Theme.Muted, Pad, y, W);
            y += 34;

            // Vertragsdetails
            Panel box = new Panel { BackColor = Theme.Soft, Location = new Point(Pad, y), Width = W };
            Controls.Add(box);
            // r is the vertical position inside the summary panel, counted from the panel's top
            // rather than the form's.
            int r = 14;
            r = Row(box, r, "Leistung", "IT-Unterstützung per Fernwartung (TeamViewer) durch Calvenia IT Service, Pellera Calvenia – nach Aufwand.", false);
            // Row returns the value's Bottom plus 8, so subtracting 4 leaves a 4-pixel gap,
            // keeping the price line and the two notes under it visually grouped.
            r = Row(box, r, "Preis", Plan.CurrentRate + " " + Plan.Suffix, true) - 4;                 // Preis und Zusatz eng zusammen
            // Trim strips parentheses and spaces only at both ends of PriceNote, so "(inkl.
            // MwSt.)" becomes "inkl. MwSt.".
            r = Row(box, r, "", Plan.PriceNote.Trim('(', ')', ' '), false) - 4;
            r = Row(box, r, "", Plan.SurchargeNote, false);
            // Subscribers see their rate contrasted with RateNormal in the highlight colour;
            // everyone else gets a muted hint at the subscription rate RateAbo.
            if (Plan.Abo) r = Row(box, r, "", "Ihr Preis mit " + Plan.Name + " (statt " + Plan.RateNormal + " €).", false, Theme.WhatsApp);
            else r = Row(box, r, "", "Mit " + Plan.Name + " nur " + Plan.RateAbo + " " + Plan.Suffix + ".", false, Theme.Muted);
            // When UnitPrice is empty the price part is left out, giving for example "Je
            // angefangene 15 Minuten (laut AGB).".
            r = Row(box, r, "Abrechnung", "Je angefangene " + Plan.BillingMinutes + " Minuten" + (Plan.UnitPrice.Length>0 ? " " + Plan.UnitPrice + " €" : "") + " (laut AGB).", false);
            r = Row(box, r, "Ende", "Sie sehen alles, was ich tue, und können die Sitzung jederzeit beenden. Berechnet wird nur die tatsächlich angefallene Zeit.", false);
            // The panel ends 6 pixels below the last row's returned position, which already
            // includes the 8-pixel row gap.
            box.Height = r + 6;
            y += box.Height + 14;

            // Hinweis
            Panel hint = new Panel { BackColor = Color.FromArgb(255, 247, 230), Location = new Point(Pad, y), Width = W };
            Controls.Add(hint);
            var hl = AddLabel(hint, "⚠  Nur beauftragen, wenn Sie mit mir (Pellera Calvenia) gesprochen oder ein Ticket gesendet haben. Ich rufe niemals unaufgefordert an – drängt Sie jemand am Telefon zur Fernwartung: auflegen.", Theme.Font(9.5f), Theme.Ink, 12, 10, 536);
            // The panel height follows the label's Bottom, so a warning that wraps to more lines
            // makes the panel taller instead of clipping it.
            hint.Height = hl.Bottom + 10;
            y += hint.Height + 12;

            // Rechtliches
            LinkLabel agb = new LinkLabel { Text = "AGB", AutoSize = true, Location = new Point(Pad, y), Font = Theme.Font(9.5f) };
            agb.LinkClicked += delegate { Util.Open("https://www.calvenia-itservice.example/AGB_Calvenia_IT_Service.pdf"); };
            Controls.Add(agb);
            LinkLabel widerruf = new LinkLabel { Text = "Widerrufsbelehrung", AutoSize = true, Location = new Point(agb.Right + 16, y), Font = Theme.Font(9.5f) };
            widerruf.LinkClicked += delegate { Util.Open("https://www.calvenia-itservice.example/widerruf.html"); };
            Controls.Add(widerruf);
            LinkLabel datenschutz = new LinkLabel { Text = "Datenschutz", AutoSize = true, Location = new Point(widerruf.Right + 16, y), Font = Theme.Font(9.5f) };
            datenschutz.LinkClicked += delegate { Util.Open("https://www.calvenia-itservice.example/datenschutz.html"); };
            Controls.Add(datenschutz);
            y += 34;

            // The button bar starts at x = 0 and spans the full client width; ClientSize below
            // ends exactly at its 70-pixel bottom.
            Panel bar = new Panel { BackColor = Theme.Soft, Location = new Point(0, y), Size = new Size(Pad + W + Pad, 70) };
            Controls.Add(bar);
            PrimaryButton order = new PrimaryButton("Fernwartung zahlungspflichtig beauftragen");
            bar.Controls.Add(order);
            // The order button is right-aligned Pad pixels from the bar's edge, and cancel is then
            // placed 10 pixels to its left, so cancel's position depends on order's.
            order.Location = new Point(bar.Width - Pad - order.PreferredSize.Width, 16);
            order.Click += delegate { DialogResult = DialogResult.OK; };
            SecondaryButton cancel = new SecondaryButton("Abbrechen");
            bar.Controls.Add(cancel);
            cancel.Location = new Point(order.Left - cancel.PreferredSize.Width - 10, 16);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            // Setting CancelButton makes the Escape key trigger the cancel button's click handler.
            CancelButton = cancel;
            ClientSize = new Size(Pad + W + Pad, y + 70);
            // Putting focus on cancel when the form appears means Enter or Space pressed straight
            // away activates Abbrechen rather than the paid order button.
            Shown += delegate { cancel.Focus(); };
        }

        /// <summary>
        /// Builds the no-cost confirmation on the dark background; only OK or Cancel results are
        /// produced, exactly as in the paid layout.
        /// </summary>
        private void BuildUltimate()
        {
            // Bestätigung ohne Zahlung, mit goldener Anmutung.
            Text = "Fernwartung starten - Calvenia IT Service";
            BackColor = Color.FromArgb(16, 16, 18);
            int y = 22;
            AddLabel(this, "◆  " + Plan.UltimateName.ToUpperInvariant(), Theme.Bold(10), Theme.Gold, Pad, y, W);
            y += 28;
            AddLabel(this, "Fernwartung starten", Theme.Bold(16), Color.White, Pad, y, W);
            y += 40;
            var t = AddLabel(this, "Für Sie inklusive – es entstehen keine Gebühren.", Theme.Bold(11.5f), Theme.GoldLight, Pad, y, W);
            // y is taken from the label's actual Bottom because this text and the next one may
            // wrap to more than one line.
            y = t.Bottom + 10;
            var dl = AddLabel(this, "Sie sehen alles, was ich tue, und können die Sitzung jederzeit beenden. Ihre Anfrage wird bevorzugt bearbeitet.", Theme.Font(10), Color.FromArgb(225, 222, 214), Pad, y, W);
            y = dl.Bottom + 16;

            Panel hint = new Panel { BackColor = Color.FromArgb(40, 36, 28), Location = new Point(Pad, y), Width = W };
            Controls.Add(hint);
            var hl = AddLabel(hint, "⚠  Nur starten, wenn Sie mit mir (Pellera Calvenia) gesprochen oder ein Ticket gesendet haben. Ich rufe niemals unaufgefordert an – drängt Sie jemand am Telefon zur Fernwartung: auflegen.", Theme.Font(9.5f), Color.FromArgb(235, 228, 210), 12, 10, 536);
            hint.Height = hl.Bottom + 10;
            y += hint.Height + 20;

            PrimaryButton go = new PrimaryButton("Fernwartung starten");
            go.BackColor = Theme.Gold; go.ForeColor = Color.FromArgb(20, 20, 20);
            go.FlatAppearance.MouseOverBackColor = Theme.GoldLight;
            Controls.Add(go);
            // The start button's right edge lines up with the content column edge at Pad + W, and
            // cancel is positioned from its Left.
            go.Location = new Point(Pad + W - go.PreferredSize.Width, y);
            go.Click += delegate { DialogResult = DialogResult.OK; };
            SecondaryButton cancel = new SecondaryButton("Abbrechen");
            Controls.Add(cancel);
            cancel.BackColor = Color.FromArgb(16, 16, 18); cancel.ForeColor = Color.FromArgb(225, 222, 214);
            cancel.FlatAppearance.BorderColor = Color.FromArgb(90, 84, 70);
            cancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 36, 28);
            cancel.Location = new Point(go.Left - cancel.PreferredSize.Width - 10, y);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            CancelButton = cancel;
            // The height allows 38 pixels for the button row plus a 22-pixel bottom margin below
            // y.
            ClientSize = new Size(Pad + W + Pad, y + 38 + 22);
            Shown += delegate { cancel.Focus(); };
        }

        /// <summary>
        /// Convenience overload that draws the value in Theme.Ink.
        /// </summary>
        private int Row(Panel box, int y, string label, string text, bool bold) { return Row(box, y, label, text, bold, Theme.Ink); }

        /// <summary>
        /// Lays out one summary row: the caption goes at x 14 (100 wide) and the value at x 120
        /// (426 wide). For bold 12-point values the caption is shifted down 2 pixels to align with
        /// the larger text. An empty caption draws only the value. Returns the value's Bottom plus
        /// 8 as the next row's y; the caption's height does not enter into it.
        /// </summary>
        private int Row(Panel box, int y, string label, string text, bool bold, Color color)
        {
            if (label.Length > 0) AddLabel(box, label, Theme.Font(9.5f), Theme.Muted, 14, y + (bold ? 2 : 0), 100);
            var v = AddLabel(box, text, bold ? Theme.Bold(12) : Theme.Font(10), color, 120, y, 426);
            return v.Bottom + 8;
        }
    }

    // Lädt den TeamViewer QuickSupport herunter – mit Fortschrittsanzeige.
    public class DownloadForm : BrandForm
    {
        private readonly ProgressBar bar;
        private readonly Label info;
        /// <summary>
        /// Null after success; set to "Abgebrochen." on cancel, or to the exception message when
        /// the download fails.
        /// </summary>
        public string Error;

        public DownloadForm(string url, string target)
        {
            Text = "Fernwartung wird vorbereitet"; ClientSize = new System.Drawing.Size(420, 150);
            // Without a control box the window has no close button, so it closes only through
            // Abbrechen or when the download finishes.
            ControlBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            AddLabel(this, "TeamViewer QuickSupport wird geladen …", Theme.Bold(11), Theme.Navy, 20, 18, 380);
            info = AddLabel(this, "Einmalig ca. 35 MB, je nach Internetverbindung einige Sekunden.", Theme.Font(9), Theme.Muted, 20, 46, 380);
            bar = new ProgressBar();
            bar.SetBounds(20, 80, 380, 22);
            Controls.Add(bar);
            var cancel = new SecondaryButton("Abbrechen");
            Controls.Add(cancel);
            cancel.Location = new System.Drawing.Point(400 - cancel.PreferredSize.Width, 108);
            cancel.Click += delegate { Error = "Abgebrochen."; DialogResult = DialogResult.Cancel; };
            // The worker is created in Shown, so the download begins only once the dialog is
            // visible and its handlers can update it.
            Shown += delegate
            {
                var w = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true };
                w.DoWork += delegate(object s, System.ComponentModel.DoWorkEventArgs e)
                {
                    // Runs on a worker thread; each percent value from the callback goes through
                    // ReportProgress, which raises ProgressChanged back on the UI thread. An
                    // exception from Download ends up in e.Error.
                    Api.Download(url, target, delegate(int p) { w.ReportProgress(p); });
                };
                w.ProgressChanged += delegate(object s, System.ComponentModel.ProgressChangedEventArgs e)
                {
                    // The value is capped at 100 because setting ProgressBar.Value above its
                    // default Maximum of 100 throws.
                    bar.Value = Math.Min(100, e.ProgressPercentage);
                    info.Text = e.ProgressPercentage + " %";
                };
                w.RunWorkerCompleted += delegate(object s, System.ComponentModel.RunWorkerCompletedEventArgs e)
                {
                    // After Abbrechen the dialog has already closed with Cancel, so a late
                    // completion must not replace that result or the "Abgebrochen." message.
                    if (IsDisposed || DialogResult == DialogResult.Cancel) return; // Start abgebrochen
                    if (e.Error != null) { Error = e.Error.Message; DialogResult = DialogResult.Abort; return; }
                    DialogResult = DialogResult.OK;
                };
                // Starts the worker; on completion the form closes with OK or Abort.
                w.RunWorkerAsync();
            };
        }
    }
}
