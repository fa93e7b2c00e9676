using System.Drawing;

namespace SynoRa
{
    // Eingebettete Bilder (Resources\*.png).
    public static class Res
    {
        static Image logo, whatsAppQr;

        static Image Load(string name)
        {
            using (var s = typeof(Res).Assembly.GetManifestResourceStream("SynoRa." + name + ".png"))
                return new Bitmap(s);
        }

        public static Image Logo { get { return logo ?? (logo = Load("Logo")); } }
        // QR-Code zu https://wa.me/491234567890 (derselbe Link wie der Knopf „Chat“).
        public static Image WhatsAppQr { get { return whatsAppQr ?? (whatsAppQr = Load("WhatsAppQr")); } }
    }
}
