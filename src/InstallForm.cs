using System;
using System.Drawing;
using System.Windows.Forms;

namespace SynoRa
{
    // Angebot beim ersten Start: installieren, ohne Installation starten oder abbrechen.
    public class InstallForm : BrandForm
    {
        private const int W = 520, Pad = 24;
        public bool RunWithoutInstall;
        private readonly TextBox customer;
        private readonly CheckBox desktop;

        public InstallForm()
        {
            Text = "Support-App installieren - Muster IT Service";
            int y = 20;
            Label t = AddLabel(this, "Support-App installieren", Theme.Bold(15f), Theme.Navy, Pad, y, W);
            y = t.Bottom + 8;
            Label i = AddLabel(this, "Ich empfehle die Installation: Dann startet die App mit Windows, und Sie erreichen mich jederzeit über das Symbol neben der Uhr.", Theme.Font(9.5f), Theme.Muted, Pad, y, W);
            y = i.Bottom + 16;

            AddLabel(this, "Kundennummer (optional)", Theme.Font(9f), Theme.Muted, Pad, y, W);
            customer = new TextBox();
            customer.Font = Theme.Font(10f);
            customer.SetBounds(Pad, y + 19, 200, 26);
            customer.Text = Settings.CustomerNo ?? "";
            Controls.Add(customer);
            y += 56;

            desktop = new CheckBox();
            desktop.Text = "Verknüpfung auf dem Desktop anlegen";
            desktop.AutoSize = true;
            desktop.Checked = true;
            desktop.Location = new Point(Pad, y);
            Controls.Add(desktop);
            y += 40;

            Panel bar = new Panel { BackColor = Theme.Soft, Location = new Point(0, y), Size = new Size(Pad + W + Pad, 64) };
            Controls.Add(bar);
            PrimaryButton install = new PrimaryButton("Installieren");
            bar.Controls.Add(install);
            install.Location = new Point(bar.Width - Pad - install.PreferredSize.Width, 16);
            install.Click += delegate { Install(); };
            SecondaryButton without = new SecondaryButton("Ohne Installation starten");
            bar.Controls.Add(without);
            without.Location = new Point(install.Left - without.PreferredSize.Width - 10, 16);
            without.Click += delegate { RunWithoutInstall = true; DialogResult = DialogResult.Cancel; };
            SecondaryButton cancel = new SecondaryButton("Abbrechen");
            bar.Controls.Add(cancel);
            cancel.Location = new Point(without.Left - cancel.PreferredSize.Width - 10, 16);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            CancelButton = cancel;
            AcceptButton = install;
            ClientSize = new Size(Pad + W + Pad, y + 64);
        }

        private void Install()
        {
            string nr = customer.Text.Trim();
            Cursor = Cursors.WaitCursor;
            try
            {
                // Mit Adminrechten direkt, sonst über eine Kopie mit UAC-Abfrage.
                if (Installer.IsAdmin) Installer.Install(nr, desktop.Checked);
                else
                {
                    int code = Installer.RunElevated("/install /fromui" + (nr.Length > 0 ? " /kundennr=" + nr : "") + (desktop.Checked ? "" : " /nodesktop"));
                    if (code == -1) { MessageBox.Show(this, "Für die Installation sind Administratorrechte nötig.", "Muster IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (code != 0) throw new Exception("Fehlercode " + code);
                }
                DialogResult = DialogResult.OK;
            }
            catch (Exception e)
            {
                Util.Log("Installation fehlgeschlagen: " + e);
                MessageBox.Show(this, "Die Installation ist fehlgeschlagen: " + e.Message, "Muster IT Service - Support", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
        }
    }
}
