/*
 * Shows a dialog that collects consent to remote maintenance. On load it fetches the terms and a
 * token in the background, then builds a scrolling page from that reply: numbered term sections,
 * contact fields and checkboxes whose captions also come from the server. Controls are stacked by
 * a shared vertical cursor y as they are created. Relayout then shows, hides and moves the
 * company-only blocks whenever the person type or the confidentiality answer changes. Submit
 * validates the input and posts it with the token in the background; on success it stores the
 * returned reference and the contact details in user settings, which Build reads to prefill the
 * fields the next time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SynoRa
{
    public class ConsentForm : BrandForm
    {
        /// <summary>
        /// W is the right edge for the footer buttons and the label width; Pad is the left margin.
        /// A send button 150 px wide therefore sits at x = 450.
        /// </summary>
        const int W = 600, Pad = 24;
        Panel body;
        RadioButton privat, firma, geheimJa, geheimNein;
        TextBox name, company, email, phone, refNr;
        CheckBox c1, c2, c3, c5;
        Panel firmaPanel, geheimPanel;
        Label companyLabel;
        PrimaryButton send;
        Label status;
        /// <summary>
        /// info is the fw_info reply that Build reads term lists and checkbox captions from; token
        /// is its "t" value, which Submit sends back.
        /// </summary>
        Dictionary<string, object> info;
        string token;

        public ConsentForm()
        {
            Text = "Zustimmung zur Fernwartung - Falkenberg Systemhaus";
            ClientSize = new Size(620, 680);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            // The body takes the top 610 px and the button bar the remaining 70 of the 680 px
            // client height; AutoScroll lets a long page scroll inside the body.
            body = new Panel(); body.AutoScroll = true; body.SetBounds(0, 0, 620, 610);
            Controls.Add(body);
            var bar = new Panel(); bar.SetBounds(0, 610, 620, 70); bar.BackColor = Theme.Soft;
            Controls.Add(bar);
            // Send stays disabled until LoadTerms has built the page, so Submit cannot run while
            // c1, name and the other controls are still null.
            send = new PrimaryButton("Zustimmung absenden"); send.Enabled = false; bar.Controls.Add(send);
            send.Location = new Point(W - send.PreferredSize.Width, 16);
            send.Click += delegate { Submit(); };
            var cancel = new SecondaryButton("Abbrechen"); bar.Controls.Add(cancel);
            cancel.Location = new Point(send.Left - cancel.PreferredSize.Width - 10, 16);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            // The status width ends 10 px left of the cancel button, so the text never runs under
            // the buttons.
            status = AddLabel(bar, "Lade Bedingungen …", Theme.Font(9f), Theme.Muted, Pad, 26, cancel.Left - Pad - 10);
            // Placeholder text only; Build removes it with body.Controls.Clear.
            AddLabel(body, "Lade Bedingungen …", Theme.Font(10f), Theme.Muted, Pad, Pad, W);

            Load += delegate { LoadTerms(); };
        }

        void LoadTerms()
        {
            var bw = new BackgroundWorker();
            Exception err = null;
            Dictionary<string, object> r = null;
            // DoWork runs off the UI thread, so it only captures the reply or the exception; all
            // control access happens in RunWorkerCompleted, which runs back on the UI thread.
            bw.DoWork += delegate { try { r = Api.Call("fw_info"); } catch (Exception ex) { err = ex; } };
            bw.RunWorkerCompleted += delegate
            {
                // The dialog may have been closed while the request ran, so nothing is updated
                // then.
                if (IsDisposed) return;
                if (err != null)
                {
                    MessageBox.Show(this, err.Message + "\n\nAlternativ können Sie der Fernwartung auf meiner Homepage zustimmen.", "Falkenberg Systemhaus - Support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Any load failure cancels the whole dialog, because no page can be built
                    // without the terms and the token.
                    DialogResult = DialogResult.Cancel; return;
                }
                info = r; token = Api.Str(r, "t");
                Build();
                send.Enabled = true;
                status.Text = "Einmalig nötig. Die Zustimmung gilt für künftige Einsätze.";
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Shared layout cursor: L, Check and Section place each control at y and then advance it.
        /// Build resets it to 0 for each nested panel and restores it afterwards.
        /// </summary>
        int y;

        Label L(Control parent, string text, Font f, Color c, int x, int width)
        {
            // Each label starts at the cursor, and the next control goes 6 px below its bottom.
            var l = AddLabel(parent, text, f, c, x, y, width);
            y = l.Bottom + 6;
            return l;
        }

        /// <summary>
        /// Renders a heading and then each pair as a bold numbered title followed by its text. For
        /// [["A","x"],["B","y"]] it produces "1. A", "x", "2. B", "y", with 2 extra px after each
        /// item.
        /// </summary>
        void Section(Control parent, string title, List<string[]> items, int width)
        {
            L(parent, title, Theme.Bold(11f), Theme.Navy, 0, width);
            int nr = 1;
            foreach (var it in items)
            {
                L(parent, nr++ + ". " + it[0], Theme.Bold(9.5f), Theme.Ink, 0, width);
                L(parent, it[1], Theme.Font(9f), Theme.Ink, 0, width);
                y += 2;
            }
        }

        CheckBox Check(Control parent, string text, int width)
        {
            var c = new CheckBox();
            c.Text = text;
            c.Font = Theme.Font(9.5f);
            c.AutoSize = true;
            // A height of 0 in MaximumSize caps only the width, so AutoSize wraps long captions
            // and the box grows taller.
            c.MaximumSize = new Size(width, 0);
            c.CheckAlign = ContentAlignment.TopLeft;
            c.TextAlign = ContentAlignment.TopLeft;
            c.Location = new Point(0, y);
            parent.Controls.Add(c);
            y = c.Bottom + 8;
            return c;
        }

        /// <summary>
        /// Adds the label before the text box; Relayout relies on that order to find a field's
        /// label at the index just before it. The label sits at yy and the box at yy + 19, with a
        /// height of 26.
        /// </summary>
        TextBox Field(Control parent, string label, int x, int width, int yy)
        {
            AddLabel(parent, label, Theme.Font(9f), Theme.Muted, x, yy, width);
            var t = new TextBox();
            t.Font = Theme.Font(10f);
            t.SetBounds(x, yy + 19, width, 26);
            parent.Controls.Add(t);
            return t;
        }

        void Build()
        {
            body.Controls.Clear();
            // The page sits 24 px in from the body edge and is 576 px wide; content uses 566 of
            // that.
            var page = new Panel(); page.Location = new Point(Pad, 18); page.Width = 576; body.Controls.Add(page);
            int width = 566;
            y = 0;

            L(page, "Zustimmung zur Fernwartung", Theme.Bold(15f), Theme.Navy, 0, width);
            L(page, "Für die Hilfe per TeamViewer brauche ich einmalig Ihre Zustimmung. Bitte lesen Sie die Bedingungen und bestätigen Sie unten.", Theme.Font(9.5f), Theme.Muted, 0, width);
            y += 6;

            Section(page, "Bedingungen der Fernwartung", Api.Pairs(info, "terms"), width);
            y += 8;

            L(page, "Ich bestätige als", Theme.Font(9f), Theme.Muted, 0, width);
            // Only privat's CheckedChanged is hooked. Both radios share one parent and exclude
            // each other, so toggling either one changes privat and triggers Relayout.
            privat = new RadioButton(); privat.Text = "Privatperson"; privat.AutoSize = true; privat.Location = new Point(0, y); privat.Checked = true;
            firma = new RadioButton(); firma.Text = "Unternehmen oder geschäftlich"; firma.AutoSize = true; firma.Location = new Point(140, y);
            page.Controls.Add(privat); page.Controls.Add(firma);
            y += 32;
            privat.CheckedChanged += delegate { Relayout(page); };

            int row = y;
            // Field rows are 54 px apart: 19 for the label, 26 for the box, plus a gap.
            name = Field(page, "Name *", 0, 270, row);
            email = Field(page, "E-Mail *", 290, 270, row);
            y = row + 54;

            companyLabel = AddLabel(page, "Unternehmen *", Theme.Font(9f), Theme.Muted, 0, y, 270);
            company = new TextBox(); company.Font = Theme.Font(10f); company.SetBounds(0, y + 19, 560, 26); page.Controls.Add(company);
            // companyY records the top of the company row. Relayout adds its 54 px to the rows
            // below only when firma is checked.
            companyY = y;
            y += 54;

            row = y;
            phone = Field(page, "Telefon (optional)", 0, 270, row);
            refNr = Field(page, "Ticket- oder Auftragsnummer (optional)", 290, 270, row);
            y = row + 58;
            formEndY = y;

            // Firma extras
            firmaPanel = new Panel(); firmaPanel.Width = width; page.Controls.Add(firmaPanel);
            // Nested panels use their own coordinates, so the cursor restarts at 0 inside them and
            // the page cursor is restored afterwards.
            int saved = y; y = 0;
            Section(firmaPanel, "Vereinbarung zur Auftragsverarbeitung (Art. 28 DSGVO)", Api.Pairs(info, "avv"), width);
            c3 = Check(firmaPanel, Api.Str(info, "c3"), width);

            L(firmaPanel, "Besteht bei Ihnen eine Schweigepflicht nach § 203 StGB (z. B. Pflege, Arzt, Anwalt, Steuerberater)?", Theme.Font(9.5f), Theme.Ink, 0, width);
            // Neither answer is preselected, so Submit can require an explicit choice.
            geheimNein = new RadioButton(); geheimNein.Text = "Nein"; geheimNein.AutoSize = true; geheimNein.Location = new Point(0, y);
            geheimJa = new RadioButton(); geheimJa.Text = "Ja"; geheimJa.AutoSize = true; geheimJa.Location = new Point(80, y);
            firmaPanel.Controls.Add(geheimNein); firmaPanel.Controls.Add(geheimJa);
            y += 32;
            geheimJa.CheckedChanged += delegate { Relayout(page); };

            geheimPanel = new Panel(); geheimPanel.Width = width; geheimPanel.Location = new Point(0, y);
            firmaPanel.Controls.Add(geheimPanel);
            int geheimSaved = y; y = 0;
            Section(geheimPanel, "Verpflichtung zur Geheimhaltung (§ 203 StGB)", Api.Pairs(info, "s203"), width);
            c5 = Check(geheimPanel, Api.Str(info, "c5"), width);
            // The panel height is wherever the cursor ended after its section and checkbox.
            geheimPanel.Height = y;
            // firmaInnerY is where geheimPanel starts inside firmaPanel; Relayout cuts firmaPanel
            // off there when the answer is not Ja.
            firmaInnerY = geheimSaved;

            y = saved;
            // Consent block
            consentPanel = new Panel(); consentPanel.Width = width; page.Controls.Add(consentPanel);
            int afterConsentY = y; y = 0;
            L(consentPanel, "Zustimmung", Theme.Bold(11f), Theme.Navy, 0, width);
            c1 = Check(consentPanel, Api.Str(info, "c1"), width);
            c2 = Check(consentPanel, Api.Str(info, "c2"), width);
            var link = new LinkLabel(); link.Text = "Datenschutzerklärung öffnen"; link.AutoSize = true; link.Location = new Point(18, y);
            link.LinkClicked += delegate { Util.Open("https://www.falkenberg-systemhaus.example/datenschutz.html"); };
            consentPanel.Controls.Add(link); y = link.Bottom + 10;
            L(consentPanel, "Zum Nachweis werden Zeitpunkt, IP-Adresse und Ihre Angaben gespeichert. Sie erhalten eine Bestätigung per E-Mail.", Theme.Font(9f), Theme.Muted, 0, width);
            consentPanel.Height = y;
            y = afterConsentY;

            // prefill
            name.Text = Settings.User("Name") ?? "";
            email.Text = Settings.User("Email") ?? "";
            phone.Text = Settings.User("Phone") ?? "";
            if ((Settings.User("Kind") ?? "") == "firma") firma.Checked = true;
            Relayout(page);
        }

        Panel consentPanel;

        /// <summary>
        /// Positions everything below the company row. Example with companyY = 200: for a private
        /// person the phone row label sits at 200 and the box at 219, and the consent block starts
        /// at 262; for a firm the row moves to 254 and firmaPanel starts at 316.
        /// </summary>
        void Relayout(Panel page)
        {
            bool frm = firma.Checked;
            companyLabel.Visible = frm; company.Visible = frm;
            int y0 = companyY + (frm ? 54 : 0);
            // The label is found as the control just before the text box, which holds only because
            // Field adds them in that order.
            phone.Parent.Controls[phone.Parent.Controls.IndexOf(phone) - 1].Top = y0;
            phone.Top = y0 + 19;
            refNr.Parent.Controls[refNr.Parent.Controls.IndexOf(refNr) - 1].Top = y0;
            refNr.Top = y0 + 19;
            y0 += 62;

            firmaPanel.Visible = frm;
            if (frm)
            {
                geheimPanel.Visible = geheimJa.Checked;
                // Without Ja, the height stops 4 px below the question so the hidden geheimPanel
                // leaves no gap.
                firmaPanel.Height = geheimJa.Checked ? geheimPanel.Bottom + 8 : firmaInnerY + 4;
                firmaPanel.Top = y0;
                y0 = firmaPanel.Bottom + 10;
            }
            consentPanel.Top = y0;
            // The page height determines how far the body can scroll.
            page.Height = consentPanel.Bottom + 20;
        }

        int companyY, formEndY, firmaInnerY;

        void Submit()
        {
            bool frm = firma.Checked;
            var errs = new List<string>();
            // Every check runs, so all problems appear together in one message.
            if (name.Text.Trim().Length < 2) errs.Add("Bitte geben Sie Ihren Namen an.");
            if (frm && company.Text.Trim().Length < 2) errs.Add("Bitte geben Sie den Namen des Unternehmens an.");
            // Only the presence of "@" and "." is checked: "a@b" is rejected and "x.y@z" is
            // accepted.
            if (!email.Text.Contains("@") || !email.Text.Contains(".")) errs.Add("Bitte geben Sie eine gültige E-Mail-Adresse an.");
            if (!c1.Checked || !c2.Checked) errs.Add("Bitte bestätigen Sie die Zustimmung zur Fernwartung und die Kenntnisnahme der Datenschutzerklärung.");
            if (frm && !c3.Checked) errs.Add("Bitte bestätigen Sie als Unternehmen auch die Vereinbarung zur Auftragsverarbeitung.");
            if (frm && !geheimJa.Checked && !geheimNein.Checked) errs.Add("Bitte geben Sie an, ob bei Ihnen ein Berufsgeheimnis nach § 203 StGB besteht.");
            if (frm && geheimJa.Checked && !c5.Checked) errs.Add("Bitte bestätigen Sie die Einbindung als mitwirkende Person und die Verpflichtung zur Geheimhaltung.");
            if (errs.Count > 0) { MessageBox.Show(this, string.Join("\n", errs.ToArray()), "Bitte ergänzen", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }

            var f = new Dictionary<string, string>();
            f["t"] = token;
            f["website"] = "";
            f["kind"] = frm ? "firma" : "privat";
            f["name"] = name.Text.Trim();
            f["company"] = frm ? company.Text.Trim() : "";
            f["email"] = email.Text.Trim();
            f["phone"] = phone.Text.Trim();
            f["ref"] = refNr.Text.Trim();
            // Always "1", because validation has already required both boxes.
            f["c1"] = "1"; f["c2"] = "1";
            if (frm)
            {
                // Company-only keys are sent only for firms, and c5 only when the Ja answer was
                // given.
                f["c3"] = "1"; f["geheim"] = geheimJa.Checked ? "ja" : "nein";
                if (geheimJa.Checked) f["c5"] = "1";
            }
            f["customer"] = Plan.CustomerNo ?? "";
            f["pc"] = Environment.MachineName;
            f["app"] = Util.AppVersion;

            // Disabling send while posting prevents a second request; the error path re-enables
            // it.
            send.Enabled = false;
            status.Text = "Wird gesendet …";
            Cursor = Cursors.WaitCursor;
            var bw = new BackgroundWorker();
            Exception err = null;
            Dictionary<string, object> res = null;
            bw.DoWork += delegate { try { res = Api.Post("fw_consent", f, null); } catch (Exception ex) { err = ex; } };
            bw.RunWorkerCompleted += delegate
            {
                // The cursor is reset before the disposal check, so it is restored even if the
                // dialog is gone.
                Cursor = Cursors.Default;
                if (IsDisposed) return;
                if (err != null) { send.Enabled = true; status.Text = "Senden fehlgeschlagen."; MessageBox.Show(this, err.Message, "Falkenberg Systemhaus - Support", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // These values are stored for later runs; Name, Email, Phone and Kind feed the
                // prefill in Build, and Kind "firma" matches its check.
                Settings.SetUser("FwConsentNr", Api.Str(res, "nr"));
                Settings.SetUser("FwConsentVersion", Api.Str(res, "version"));
                Settings.SetUser("FwConsentDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                Settings.SetUser("Name", f["name"]); Settings.SetUser("Email", f["email"]);
                Settings.SetUser("Phone", f["phone"]); Settings.SetUser("Kind", f["kind"]);
                Plan.RaiseChanged();
                Util.Log("Zustimmung Fernwartung: " + Api.Str(res, "nr"));
                MessageBox.Show(this, "Vielen Dank! Ihre Zustimmung ist eingegangen (Referenz " + Api.Str(res, "nr") + ").\nSie erhalten eine Bestätigung per E-Mail.\n\nJetzt wird TeamViewer QuickSupport gestartet.", "Falkenberg Systemhaus - Support", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting DialogResult closes a dialog shown with ShowDialog and reports success
                // to the caller.
                DialogResult = DialogResult.OK;
            };
            bw.RunWorkerAsync();
        }
    }
}
