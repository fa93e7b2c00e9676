/*
 * Collects a support request in a scrollable form and posts it to the server as a ticket. When the
 * form loads, LoadInfo fetches a token, the topic list and the declaration texts in a background
 * worker, and the send button is enabled only after that succeeds. Taking or choosing a picture
 * goes through SetShot, which keeps a scaled JPEG and calls LayoutWv so everything below the
 * preview moves. Submit validates the input, builds the request fields on the UI thread and posts
 * them in a second worker. On success it saves the contact data and ticket number and closes; an
 * error mentioning "abgelaufen" starts a new LoadInfo.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SynoRa {
    // Support-Ticket.
    // Ablauf: Token holen -> Ticket posten (mit Namen, E-Mail,
    // PC-Daten, Screenshot) -> Nummer anzeigen.
    public class TicketForm : BrandForm {
        /// <summary>
        /// Content width; the client area is 20 wider, and the footer buttons are right-aligned to
        /// this value.
        /// </summary>
        private const int W = 560;
        private const int Pad = 24;
        /// <summary>
        /// Width of one of the two field columns: the right column starts at 304, which is Pad 24 +
        /// 256 + a 24 px gap.
        /// </summary>
        private const int Col = 256;

        private readonly Panel body;
        private RadioButton kindPrivat, kindFirma, prioNormal, prioUrgent;
        private TextBox name, email, phone, device, msg;
        private ComboBox topic;
        private CheckBox wv1, wv2, consent, sendSys;
        private Panel wvPanel;
        private Label wvIntro;
        private PictureBox shot;
        private LinkLabel shotRemove;
        private Label shotInfo;
        /// <summary>
        /// Encoded JPEG that gets uploaded; null means no picture is attached, and SetShot derives
        /// the visibility of the preview controls from it.
        /// </summary>
        private byte[] shotJpeg;
        private PrimaryButton send;
        private Label status;

        /// <summary>
        /// Server token taken from key "t" of the ticket_info reply and sent back as field "t";
        /// every successful LoadInfo replaces it.
        /// </summary>
        private string token;
        /// <summary>
        /// Stays null until the first successful LoadInfo, so LoadInfo uses it to tell the first
        /// load apart from a reload.
        /// </summary>
        private Dictionary<string, object> info;
        private readonly string presetTopic, presetText;
        /// <summary>
        /// Runs parallel to topic.Items, so the selected index picks the key that is sent; index 0
        /// is the "Bitte wählen" entry that Submit rejects.
        /// </summary>
        private readonly List<string> topicKeys = new List<string>();
        /// <summary>
        /// Running vertical position for Build: Heading advances it itself, while callers of Field
        /// and AddLabel add the row height afterwards.
        /// </summary>
        private int y;

        /// <summary>
        /// Builds a scrolling body panel (0–610) above a fixed 70 px footer, so the send and cancel
        /// buttons stay visible while the body scrolls.
        /// </summary>
        public TicketForm(string presetTopic, string presetText) {
            this.presetTopic = presetTopic;
            this.presetText = presetText;
            Text = "Support-Ticket - Calvenia IT Service";
            ClientSize = new Size(W + 20, 680);
            MinimizeBox = true;

            body = new Panel();
            body.AutoScroll = true;
            body.SetBounds(0, 0, W + 20, 610);
            Controls.Add(body);

            Panel foot = new Panel();
            foot.SetBounds(0, 610, W + 20, 70);
            foot.BackColor = Theme.Soft;
            Controls.Add(foot);

            send = new PrimaryButton("Ticket senden");
            // Stays disabled until LoadInfo has a token, since a ticket cannot be posted without
            // one.
            send.Enabled = false;
            send.Click += delegate { Submit(); };
            foot.Controls.Add(send);
            // Right-aligns the button so its right edge sits at x = W.
            send.Location = new Point(W - send.PreferredSize.Width, 16);

            SecondaryButton cancel = new SecondaryButton("Abbrechen");
            cancel.Click += delegate { Close(); };
            foot.Controls.Add(cancel);
            // Places cancel 10 px left of send, which is why send must be positioned first.
            cancel.Location = new Point(send.Left - cancel.PreferredSize.Width - 10, 16);

            // The status text may use the footer width from Pad up to 10 px before the cancel
            // button.
            status = AddLabel(foot, "Verbinde mit dem Server …", Theme.Font(9f), Theme.Muted,
                              Pad, 26, cancel.Left - Pad - 10);

            Build();
            // The server request starts when the form loads, not during construction.
            Load += delegate { LoadInfo(); };
        }

        // ---------------------------------------------------------------------
        // Aufbau
        // ---------------------------------------------------------------------

        private Label Heading(string text) {
            // Places the heading at the current y and moves y 28 px down for the next row.
            Label l = AddLabel(body, text, Theme.Bold(11f), Theme.Navy, Pad, y, W - Pad);
            y += 28;
            return l;
        }

        /// <summary>
        /// Places a caption at y and the box 19 px below it but leaves y unchanged, so two calls on
        /// the same y form one row and the caller advances afterwards.
        /// </summary>
        private TextBox Field(string label, int x, int width, bool multiline) {
            AddLabel(body, label, Theme.Font(9f), Theme.Muted, x, y, width);
            TextBox t = new TextBox();
            t.Font = Theme.Font(10f);
            if (multiline) {
                t.Multiline = true;
                t.ScrollBars = ScrollBars.Vertical;
                t.Height = 130;
                t.AcceptsReturn = true;
            }
            // Multiline boxes are 130 px tall, single-line ones 26 px.
            t.SetBounds(x, y + 19, width, multiline ? 130 : 26);
            body.Controls.Add(t);
            return t;
        }

        private CheckBox Check(Control parent, string text, int x, int yy, int width) {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Font = Theme.Font(9f);
            c.ForeColor = Theme.Ink;
            c.AutoSize = true;
            // A maximum width with height 0 makes the auto-sized checkbox wrap its text at that
            // width and grow downward; LayoutWv relies on the resulting Bottom values.
            c.MaximumSize = new Size(width, 0);
            c.Location = new Point(x, yy);
            c.CheckAlign = ContentAlignment.TopLeft;
            c.TextAlign = ContentAlignment.TopLeft;
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Lays out the body from top to bottom by advancing y; the declaration texts and the
        /// consent text stay empty here and are filled by FillFromInfo.
        /// </summary>
        private void Build() {
            y = 18;
            AddLabel(body, "Support-Ticket senden", Theme.Bold(15f), Theme.Navy, Pad, y, W);
            y += 36;
            AddLabel(body, "Schildern Sie Ihr Anliegen. Sie erhalten sofort eine Ticketnummer und eine Bestätigung per E-Mail.",
                     Theme.Font(9.5f), Theme.Muted, Pad, y, W - Pad);
            y += 44;

            AddLabel(body, "Ich frage an als", Theme.Font(9f), Theme.Muted, Pad, y, 200);
            y += 20;
            kindPrivat = new RadioButton();
            kindPrivat.Text = "Privatperson";
            kindPrivat.AutoSize = true;
            kindPrivat.Location = new Point(Pad, y);
            kindPrivat.Checked = true;
            kindFirma = new RadioButton();
            kindFirma.Text = "Unternehmen oder geschäftlich";
            kindFirma.AutoSize = true;
            kindFirma.Location = new Point(164, y);
            body.Controls.Add(kindPrivat);
            body.Controls.Add(kindFirma);
            // Only kindPrivat is wired, but both radios share the body as container, so choosing
            // kindFirma unchecks kindPrivat and also triggers the relayout.
            kindPrivat.CheckedChanged += delegate { LayoutWv(); };
            y += 34;

            name = Field("Name *", Pad, Col, false);
            email = Field("E-Mail *", 304, Col, false);
            y += 54;
            phone = Field("Telefon für Rückruf (optional)", Pad, Col, false);
            device = Field("Gerät / Modell (optional)", 304, Col, false);
            y += 54;

            AddLabel(body, "Thema *", Theme.Font(9f), Theme.Muted, Pad, y, Col);
            topic = new ComboBox();
            topic.DropDownStyle = ComboBoxStyle.DropDownList;
            topic.Font = Theme.Font(10f);
            topic.SetBounds(Pad, y + 19, Col, 26);
            body.Controls.Add(topic);

            AddLabel(body, "Wie dringend ist es?", Theme.Font(9f), Theme.Muted, 304, y, Col);
            prioNormal = new RadioButton();
            prioNormal.Text = "Normal";
            prioNormal.AutoSize = true;
            prioNormal.Checked = true;
            prioNormal.Location = new Point(0, 0);
            prioUrgent = new RadioButton();
            prioUrgent.Text = "Dringend";
            prioUrgent.AutoSize = true;
            prioUrgent.Location = new Point(86, 0);
            // Eigene Gruppe, sonst nimmt "Dringend" die Auswahl "Privatperson" weg
            Panel prioBox = new Panel();
            // The group is placed 20 px below the caption, in the right column.
            prioBox.SetBounds(304, y + 20, Col, 26);
            prioBox.Controls.Add(prioNormal);
            prioBox.Controls.Add(prioUrgent);
            body.Controls.Add(prioBox);
            y += 56;

            // The description spans both columns; y then moves by 160 (19 caption + 130 box +
            // gap).
            msg = Field("Beschreibung Ihres Anliegens *", Pad, W - Pad, true);
            y += 160;
            // Preset text from the caller is only applied when it is non-empty.
            if (!string.IsNullOrEmpty(presetText)) msg.Text = presetText;

            // --- Bildschirmfoto ------------------------------------------
            Heading("Bildschirmfoto (optional)");
            SecondaryButton cap = new SecondaryButton("Bildschirmfoto aufnehmen");
            cap.Location = new Point(Pad, y);
            cap.Click += delegate { TakeScreenshot(); };
            body.Controls.Add(cap);
            SecondaryButton pick = new SecondaryButton("Bild auswählen …");
            pick.Location = new Point(Pad + cap.PreferredSize.Width + 8, y);
            pick.Click += delegate { PickImage(); };
            body.Controls.Add(pick);
            y += 46;

            shot = new PictureBox();
            shot.SizeMode = PictureBoxSizeMode.Zoom;
            shot.BorderStyle = BorderStyle.FixedSingle;
            shot.SetBounds(Pad, y, 200, 113);
            shot.Visible = false;
            body.Controls.Add(shot);
            shotInfo = AddLabel(body, "", Theme.Font(9f), Theme.Muted, 238, y + 4, W - 238);
            shotRemove = new LinkLabel();
            shotRemove.Text = "Bild entfernen";
            shotRemove.AutoSize = true;
            shotRemove.Location = new Point(238, y + 50);
            shotRemove.Visible = false;
            shotRemove.LinkClicked += delegate { SetShot(null); };
            body.Controls.Add(shotRemove);
            // y advances only 4 px because the preview starts hidden; SetShot later moves sendSys
            // below the preview when a picture is attached.
            y += 4;

            int sy = y;
            sendSys = Check(body, "PC-Daten mitsenden (Windows-Version, Gerät, Speicherplatz, Virensch" +
                                  "utz). Das hilft mir bei der Fehlersuche.",
                            Pad, sy, 446);
            sendSys.Checked = true;
            LinkLabel showSys = new LinkLabel();
            showSys.Text = "Anzeigen";
            showSys.AutoSize = true;
            showSys.Location = new Point(490, sy);
            // Collects the PC data on the UI thread with a wait cursor, so the dialog shows the
            // same text that Submit collects again in its worker.
            showSys.LinkClicked += delegate {
                Cursor = Cursors.WaitCursor;
                string s = SysInfo.Collect();
                Cursor = Cursors.Default;
                MessageBox.Show(this, "Diese Daten werden mitgesendet:\n\n" + s,
                                "PC-Daten", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            body.Controls.Add(showSys);
            // sendSys is the anchor from which SetShot and LayoutWv position everything below it.
            sysAnchor = sendSys;
            y = sy + 50;

            // --- Widerrufs-/Rechtebelehrung + Einwilligung -----------------
            wvPanel = new Panel();
            // The height of 10 is provisional; LayoutWv sets the real height from the stacked
            // children.
            wvPanel.SetBounds(Pad, y, W - Pad, 10);
            body.Controls.Add(wvPanel);

            wvIntro = AddLabel(wvPanel, "", Theme.Font(9f), Theme.Ink, 0, 0, W - Pad);
            wv1 = Check(wvPanel, "", 0, 0, W - Pad);
            wv2 = Check(wvPanel, "", 0, 0, W - Pad);

            LinkLabel wvLink = new LinkLabel();
            wvLink.Text = "Widerrufsbelehrung lesen";
            wvLink.AutoSize = true;
            wvLink.LinkClicked += delegate { Util.Open("https://www.helpdesk-firma.example/widerruf.html"); };
            wvPanel.Controls.Add(wvLink);
            wvLinkCtl = wvLink;

            // Placed at y for now; LayoutWv moves it below the declaration panel or directly below
            // sendSys.
            consent = Check(body, "", Pad, y, W - Pad);
            LinkLabel dsLink = new LinkLabel();
            dsLink.Text = "Datenschutzerklärung";
            dsLink.AutoSize = true;
            dsLink.LinkClicked += delegate { Util.Open("https://www.helpdesk-firma.example/datenschutz.html"); };
            body.Controls.Add(dsLink);
            this.dsLink = dsLink;

            // First layout pass; it runs again once FillFromInfo has filled in the texts that
            // change the checkbox heights.
            LayoutWv();
        }

        private CheckBox sysAnchor;
        private LinkLabel wvLinkCtl;
        private LinkLabel dsLink;

        // Widerrufspanel ein-/ausblenden (nur bei Privatpersonen) und alles
        // darunter entsprechend verschieben.
        private void LayoutWv() {
            // Returns when the panel does not exist yet, so calls that arrive before Build has
            // finished do nothing.
            if (wvPanel == null) return;
            // The block starts 18 px below sendSys, e.g. a Bottom of 600 gives 618, and never
            // above the visible preview's bottom edge + 18.
            int top = sysAnchor.Bottom + 18;
            if (shot.Visible) top = Math.Max(top, shot.Bottom + 18);

            bool pr = kindPrivat.Checked;
            // For business customers the panel is hidden and top is left unchanged, so the consent
            // checkbox moves up into its place.
            wvPanel.Visible = pr;
            wvPanel.Top = top;
            int yy;
            if (pr) {
                yy = 0;
                wvIntro.Text = "Als Privatperson brauche ich zwei Erklärungen von Ihnen, damit ich vor Ablauf der" +
                               " Widerrufsfrist mit der Arbeit beginnen darf:";
                // Stacks intro, both checkboxes and the link, each at the previous Bottom plus a
                // small gap, then sets the panel height to the total.
                wvIntro.Top = yy; yy = wvIntro.Bottom + 8;
                wv1.Top = yy; yy = wv1.Bottom + 6;
                wv2.Top = yy; yy = wv2.Bottom + 4;
                wvLinkCtl.Location = new Point(18, yy);
                yy = wvLinkCtl.Bottom + 4;
                wvPanel.Height = yy;
                // Consent goes 14 px below the panel when it is shown.
                top = wvPanel.Bottom + 14;
            }
            consent.Top = top;
            dsLink.Location = new Point(Pad + 18, consent.Bottom + 2);

            // Gesamthoehe (fuer den Scrollbereich) bis unter den letzten Text
            Panel pad = body.Tag as Panel;
            if (pad == null) {
                pad = new Panel();
                pad.Size = new Size(1, 1);
                body.Controls.Add(pad);
                body.Tag = pad;
            }
            pad.Top = dsLink.Bottom + 20;
        }

        // ---------------------------------------------------------------------
        // Server
        // ---------------------------------------------------------------------

        private void LoadInfo() {
            // The request runs on a worker thread; outv and err are captured locals that the
            // completed handler reads back on the UI thread.
            BackgroundWorker b = new BackgroundWorker();
            Exception err = null;
            Dictionary<string, object> outv = null;
            b.DoWork += delegate {
                try { outv = Api.Call("ticket_info"); } catch (Exception ex) { err = ex; }
            };
            b.RunWorkerCompleted += delegate {
                // The form may have been closed while the request was running; then nothing is
                // touched.
                if (IsDisposed) return;
                // On failure only the status and a message change, so the send button keeps its
                // state; on the first load and after an expired token that state is disabled.
                if (err != null) {
                    status.Text = "Keine Verbindung zum Server.";
                    status.ForeColor = Theme.Red;
                    MessageBox.Show(this, err.Message +
                        "\n\nSie erreichen mich auch telefonisch unter 01234 567 890 " +
                        "oder per E-Mail an kontakt@helpdesk-firma.example.",
                        "Calvenia IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Only the first load fills the form. A reload after an expired token keeps what the
                // user has entered.
                bool first = info == null;
                info = outv;
                // The token is replaced on every successful load, including the reload after an
                // expired token.
                token = Api.Str(outv, "t");
                if (first) FillFromInfo();
                status.Text = "* Pflichtfelder";
                // Sending is enabled only once a token is present.
                send.Enabled = true;
            };
            b.RunWorkerAsync();
        }

        private void FillFromInfo() {
            // Items and keys are cleared and filled in lockstep so their indices stay aligned,
            // with the placeholder at index 0.
            topic.Items.Clear();
            topicKeys.Clear();
            topic.Items.Add("Bitte wählen");
            topicKeys.Add("");
            // A "topics" value that is missing or not a dictionary leaves only the placeholder.
            Dictionary<string, object> t = info.ContainsKey("topics")
                ? info["topics"] as Dictionary<string, object> : null;
            if (t != null) {
                foreach (KeyValuePair<string, object> kv in t) {
                    topic.Items.Add(kv.Value.ToString());
                    topicKeys.Add(kv.Key);
                }
            }
            // A preset key that is not in the list gives IndexOf −1, which Max turns into 0, the
            // placeholder; no preset also gives 0.
            int idx = string.IsNullOrEmpty(presetTopic) ? 0 : topicKeys.IndexOf(presetTopic);
            topic.SelectedIndex = Math.Max(0, idx);

            wv1.Text = Api.Str(info, "wv_c1");
            wv2.Text = Api.Str(info, "wv_c2");
            consent.Text = Api.Str(info, "consent");
            // If the server sends no consent text, a built-in text is used so the checkbox is
            // never blank.
            if (consent.Text.Length == 0) {
                consent.Text = "Ich stimme zu, dass meine Angaben zur Bearbeitung meiner Anfrage verarbeitet werden.";
            }

            // Restores the values that a successful Submit stored; a missing setting gives an
            // empty box.
            name.Text = Settings.User("Name") ?? "";
            email.Text = Settings.User("Email") ?? "";
            phone.Text = Settings.User("Phone") ?? "";
            // Only the stored value "firma" switches the radio; any other value keeps
            // Privatperson.
            if (Settings.User("Kind") == "firma") kindFirma.Checked = true;
            // The new texts change the wrapped checkbox heights, so the layout has to be
            // recomputed.
            LayoutWv();
        }

        // ---------------------------------------------------------------------
        // Bilder
        // ---------------------------------------------------------------------

        // Eigene Fenster kurz unsichtbar machen und dann den ganzen
        // Bildschirm fotografieren.
        private void TakeScreenshot() {
            // Each visible form of the application is made transparent rather than closed, so it
            // disappears from the capture and comes back afterwards.
            List<Form> hidden = new List<Form>();
            foreach (Form f in Application.OpenForms) if (f.Visible) hidden.Add(f);
            foreach (Form f in hidden) f.Opacity = 0;
            // DoEvents lets the opacity change be painted, and the 450 ms pause gives the windows
            // time to disappear before the capture.
            Application.DoEvents();
            Thread.Sleep(450);
            Rectangle r;
            try {
                // The virtual screen spans all monitors and can start at a negative origin, so the
                // copy starts at its Location.
                r = SystemInformation.VirtualScreen;
                using (Bitmap bmp = new Bitmap(r.Width, r.Height)) {
                    using (Graphics g = Graphics.FromImage(bmp)) {
                        g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    }
                    // SetShot draws its own copies, so the capture bitmap can be disposed right
                    // after the call.
                    SetShot(bmp);
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Bildschirmfoto nicht möglich: " + ex.Message,
                                "Calvenia IT Service - Support");
            } finally {
                // Runs even when the capture fails, so the windows never stay transparent;
                // Activate brings this form back to the front.
                foreach (Form f in hidden) f.Opacity = 1;
                Activate();
            }
        }

        private void PickImage() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // The file image is copied into a new Bitmap, and both are disposed after
                    // SetShot, so the file is not kept open.
                    using (Image img = Image.FromFile(dlg.FileName)) {
                        using (Bitmap bmp = new Bitmap(img)) SetShot(bmp);
                    }
                } catch (Exception ex) {
                    MessageBox.Show(this, "Bild konnte nicht geladen werden: " + ex.Message,
                                    "Calvenia IT Service - Support");
                }
            }
        }

        // Bild verkleinern (max 2560 px Breite) und als JPEG q72 vormerken.
        private void SetShot(Bitmap source) {
            // Disposes the previous preview before a new one is set or the picture is removed.
            if (shot.Image != null) {
                shot.Image.Dispose();
                shot.Image = null;
            }
            // Passing null removes the picture: shotJpeg stays null and the controls below are
            // hidden.
            shotJpeg = null;
            if (source != null) {
                // Only wider images are scaled, e.g. 3840×2160 → factor 0.667 → 2560×1440;
                // narrower images keep factor 1.0 and their size.
                double scale = Math.Min(1.0, 2560.0 / source.Width);
                int w = (int)(source.Width * scale), h = (int)(source.Height * scale);
                using (Bitmap small = new Bitmap(w, h)) {
                    using (Graphics g = Graphics.FromImage(small)) {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, 0, 0, w, h);
                    }
                    // Looks up the JPEG encoder among the installed GDI+ encoders, since the
                    // quality setting needs the codec-based Save overload.
                    ImageCodecInfo enc = Array.Find(ImageCodecInfo.GetImageEncoders(),
                        delegate(ImageCodecInfo c) { return c.FormatID == ImageFormat.Jpeg.Guid; });
                    EncoderParameters ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, 72L);
                    using (MemoryStream ms = new MemoryStream()) {
                        small.Save(ms, enc, ep);
                        shotJpeg = ms.ToArray();
                    }
                    // The preview is 400 px wide with proportional height, e.g. 2560×1440 →
                    // 400×225, and Zoom fits it into the 200×113 box.
                    shot.Image = new Bitmap(small, new Size(400, (int)(400.0 * h / w)));
                }
                // Shows the size in KB, e.g. 307200 bytes → "300 KB".
                shotInfo.Text = string.Format(
                    "Bild angehängt ({0:N0} KB).\nBitte prüfen Sie, dass keine vertraulichen Inhalte zu sehen sind.",
                    shotJpeg.Length / 1024.0);
            }

            bool has = shotJpeg != null;
            shot.Visible = has;
            shotRemove.Visible = has;
            shotInfo.Visible = has;
            // sendSys goes 14 px below the preview, or back to the preview's top when no picture
            // is attached, which is where Build placed it.
            sysAnchor.Top = has ? shot.Bottom + 14 : shot.Top;
            // "Anzeigen"-Link liegt auf gleicher Hoehe wie sendSys
            foreach (Control c in body.Controls) {
                LinkLabel ll = c as LinkLabel;
                if (ll != null && ll.Text == "Anzeigen") ll.Top = sysAnchor.Top;
            }
            // Shifts the declaration panel, consent and scroll padding to follow sendSys.
            LayoutWv();
        }

        // ---------------------------------------------------------------------
        // Absenden
        // ---------------------------------------------------------------------

        private void Submit() {
            // Collects every problem and shows them in one message instead of stopping at the
            // first.
            List<string> problems = new List<string>();
            if (name.Text.Trim().Length < 2) problems.Add("Bitte geben Sie Ihren Namen an.");
            // The address is only checked for containing an "@" and a ".".
            if (email.Text.Contains("@") == false || email.Text.Contains(".") == false)
                problems.Add("Bitte geben Sie eine gültige E-Mail-Adresse an.");
            // Index 0 is the "Bitte wählen" entry, and −1 means nothing is selected.
            if (topic.SelectedIndex <= 0) problems.Add("Bitte wählen Sie ein Thema aus.");
            if (msg.Text.Trim().Length < 10)
                problems.Add("Bitte beschreiben Sie Ihr Anliegen in ein paar Sätzen.");
            // Both declarations are required only for private customers, matching the panel that
            // only they see.
            if (kindPrivat.Checked) {
                if (!wv1.Checked || !wv2.Checked)
                    problems.Add("Bitte bestätigen Sie als Privatperson beide Erklärungen zum Beginn der Leistung.");
            }
            if (!consent.Checked) problems.Add("Bitte stimmen Sie der Verarbeitung Ihrer Angaben zu.");
            if (problems.Count > 0) {
                MessageBox.Show(this, String.Join("\n", problems.ToArray()), "Bitte ergänzen",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // All field values are read here on the UI thread; the worker only adds sysinfo.
            Dictionary<string, string> v = new Dictionary<string, string>();
            v["t"] = token;
            v["website"] = ""; // Honeypot: leer lassen
            v["kind"] = kindPrivat.Checked ? "privat" : "firma";
            v["name"] = name.Text.Trim();
            v["email"] = email.Text.Trim();
            v["phone"] = phone.Text.Trim();
            // SelectedIndex is at least 1 after validation, so this returns a real topic key from
            // the parallel list.
            v["topic"] = topicKeys[topic.SelectedIndex];
            v["device"] = device.Text.Trim();
            v["prio"] = prioUrgent.Checked ? "dringend" : "normal";
            v["msg"] = msg.Text.Trim();
            // The two declaration fields are only sent for private customers.
            if (kindPrivat.Checked) { v["wv_verlangen"] = "1"; v["wv_kenntnis"] = "1"; }
            v["consent"] = "1";
            v["customer"] = Plan.CustomerNo ?? "";
            v["pc"] = Environment.MachineName;
            v["app"] = Util.AppVersion;

            // Checkbox state, topic text and picture are copied before the worker starts, so the
            // worker never reads the controls.
            bool withSys = sendSys.Checked;
            string topicText = topic.Text;
            // Disabling the button prevents a second submission while the request is running.
            send.Enabled = false;
            status.Text = "Wird gesendet …";
            status.ForeColor = Theme.Muted;
            Cursor = Cursors.WaitCursor;

            BackgroundWorker b = new BackgroundWorker();
            Exception err = null;
            string nr = null, key = null;
            // The local copy keeps the upload fixed even if SetShot replaces shotJpeg during the
            // request.
            byte[] img = shotJpeg;
            b.DoWork += delegate {
                try {
                    // The PC data is collected off the UI thread and only when the checkbox was
                    // ticked.
                    if (withSys) v["sysinfo"] = SysInfo.Collect();
                    List<Api.FilePart> files = null;
                    // A multipart file part is only added when a picture is attached; otherwise
                    // files stays null.
                    if (img != null) {
                        Api.FilePart fp = new Api.FilePart();
                        fp.Field = "screenshot";
                        fp.FileName = "bildschirmfoto.jpg";
                        fp.ContentType = "image/jpeg";
                        fp.Data = img;
                        files = new List<Api.FilePart>();
                        files.Add(fp);
                    }
                    // On success the reply supplies the ticket number and a key, both stored
                    // locally below.
                    Dictionary<string, object> outv = Api.Post("ticket", v, files);
                    nr = Api.Str(outv, "nr");
                    key = Api.Str(outv, "key");
                } catch (Exception ex) {
                    err = ex;
                }
            };
            b.RunWorkerCompleted += delegate {
                // The cursor is reset before the IsDisposed check, then nothing else runs if the
                // form is already closed.
                Cursor = Cursors.Default;
                if (IsDisposed) return;
                if (err != null) {
                    // An expired token is recognised only by the text "abgelaufen" in the error
                    // message.
                    bool expired = err.Message.Contains("abgelaufen");
                    // Re-enables sending after a failure so the user can retry with the entered
                    // data. After an expired token LoadInfo turns it on once the new token is here.
                    send.Enabled = !expired;
                    status.Text = "Senden fehlgeschlagen.";
                    status.ForeColor = Theme.Red;
                    MessageBox.Show(this, err.Message, "Ticket nicht gesendet",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    if (expired) LoadInfo(); // neuer Server-Token
                    return;
                }
                // Daten merken
                Settings.SetUser("Name", v["name"]);
                Settings.SetUser("Email", v["email"]);
                Settings.SetUser("Phone", v["phone"]);
                Settings.SetUser("Kind", v["kind"]);
                Plan.RaiseChanged();
                // Stores the ticket number with the shown topic text and the key from the reply.
                TicketStore.Add(nr, topicText, key);
                Util.Log("Ticket gesendet: " + nr);
                MessageBox.Show(this,
                    "Vielen Dank! Ihr Ticket ist angekommen.\n\nIhre Ticketnummer: " + nr +
                    "\n\nSie erhalten gleich eine Bestätigung per E-Mail. Ich melde mich so schnell wie möglich bei Ihnen.",
                    "Ticket gesendet", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The form closes only after the user has confirmed the success message.
                Close();
            };
            b.RunWorkerAsync();
        }
    }
}
