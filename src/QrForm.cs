using System.Drawing;
using System.Windows.Forms;

namespace SynoRa
{
    // WhatsApp-QR-Code zum Scannen mit dem Handy.
    public class QrForm : BrandForm
    {
        public QrForm()
        {
            Text = "WhatsApp - Muster IT Service";
            ClientSize = new Size(340, 420);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            PictureBox qr = new PictureBox();
            qr.Image = Res.WhatsAppQr;
            qr.SizeMode = PictureBoxSizeMode.Zoom;
            qr.SetBounds(40, 20, 260, 260);
            Controls.Add(qr);
            AddLabel(this, "Scannen Sie den Code mit der Kamera Ihres Handys – dann können Sie mir direkt bei WhatsApp schreiben.", Theme.Font(9.5f), Theme.Ink, 24, 296, 292);
            SecondaryButton close = new SecondaryButton("Schließen");
            Controls.Add(close);
            close.Location = new Point(316 - close.PreferredSize.Width, 370);
            close.Click += delegate { Close(); };
            CancelButton = close;
        }
    }
}
