// Stand-in for TeamViewer QuickSupport (the real program cannot be had here): a tiny Windows Forms
// window that shows a random session ID and password, as the real one does when a session waits.
// stubs/server.py builds it with Mono's mcs and serves it as TeamViewerQS.exe.
using System;
using System.Drawing;
using System.Windows.Forms;

public static class QuickSupport
{
    [STAThread]
    public static void Main()
    {
        var rnd = new Random();
        string id = rnd.Next(100, 1000) + " " + rnd.Next(100, 1000) + " " + rnd.Next(100, 1000);
        var f = new Form { Text = "QuickSupport (Stand-in)", ClientSize = new Size(360, 180), BackColor = Color.White };
        f.Controls.Add(new Label { Text = "Ihre ID", Location = new Point(24, 24), AutoSize = true });
        f.Controls.Add(new Label { Name = "SessionId", Text = id, Font = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Bold), Location = new Point(24, 46), AutoSize = true });
        f.Controls.Add(new Label { Text = "Kennwort: " + rnd.Next(1000, 10000), Location = new Point(24, 96), AutoSize = true });
        f.Controls.Add(new Label { Text = "Warten auf Verbindung …", ForeColor = Color.Gray, Location = new Point(24, 130), AutoSize = true });
        Console.WriteLine("QuickSupport ID " + id);
        Application.Run(f);
    }
}
