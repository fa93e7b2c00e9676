using System;
using System.Drawing;
using System.Windows.Forms;

namespace SynoRa
{
    // „Meine Tickets“: die von diesem PC gesendeten Tickets; ein Doppelklick öffnet den Stand.
    public class TicketListForm : BrandForm
    {
        private readonly ListView list;

        public TicketListForm()
        {
            Text = "Meine Tickets - Muster IT Service";
            ClientSize = new Size(560, 380);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AddLabel(this, "Meine Tickets", Theme.Bold(15f), Theme.Navy, 24, 18, 500);

            list = new ListView();
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            list.Font = Theme.Font(9.5f);
            list.Columns.Add("Nummer", 120);
            list.Columns.Add("Datum", 130);
            list.Columns.Add("Thema", 255);
            list.SetBounds(24, 60, 512, 250);
            foreach (TicketStore.Ticket t in TicketStore.All())
            {
                ListViewItem it = new ListViewItem(new[] { t.Nr, t.Date, t.Topic });
                it.Tag = t;
                list.Items.Add(it);
            }
            list.DoubleClick += delegate { OpenSelected(); };
            Controls.Add(list);

            SecondaryButton close = new SecondaryButton("Schließen");
            Controls.Add(close);
            close.Location = new Point(536 - close.PreferredSize.Width, 326);
            close.Click += delegate { Close(); };
            CancelButton = close;
            PrimaryButton open = new PrimaryButton("Stand ansehen");
            Controls.Add(open);
            open.Location = new Point(close.Left - open.PreferredSize.Width - 10, 326);
            open.Enabled = list.Items.Count > 0;
            open.Click += delegate { OpenSelected(); };

            if (list.Items.Count == 0)
                AddLabel(this, "Von diesem PC wurden noch keine Tickets gesendet.", Theme.Font(9.5f), Theme.Muted, 24, 320, open.Left - 34);
            else list.Items[0].Selected = true;
        }

        // Statusseite des Tickets auf dem Server.
        private void OpenSelected()
        {
            if (list.SelectedItems.Count == 0) return;
            TicketStore.Ticket t = (TicketStore.Ticket)list.SelectedItems[0].Tag;
            Util.Open(Api.Base + "ticket.php?nr=" + Uri.EscapeDataString(t.Nr) + "&key=" + Uri.EscapeDataString(t.Key));
        }
    }
}
