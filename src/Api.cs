using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SynoRa
{
    // Verbindung zum Support-Server: JSON-Antworten, Formulare mit Dateien, Downloads.
    public static class Api
    {
        public class FilePart
        {
            public string Field, FileName, ContentType;
            public byte[] Data;
        }

        // SYNORA_SERVER ersetzt die Adresse des Servers (z. B. für einen Test-Server).
        public static string Base
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("SYNORA_SERVER");
                if (string.IsNullOrEmpty(s)) return "https://www.support-dienst.example/support-app/";
                return s.EndsWith("/") ? s : s + "/";
            }
        }

        static Api() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }

        static HttpWebRequest Request(string url)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 20000;
            r.UserAgent = "SynoRa/" + Util.AppVersion;
            return r;
        }

        // Antwort lesen; "ok": false wird zur Ausnahme mit dem Text des Servers.
        static Dictionary<string, object> Send(HttpWebRequest r, byte[] body)
        {
            string text;
            try
            {
                if (body != null) using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
                using (WebResponse res = r.GetResponse())
                using (var sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
            }
            catch (WebException e) { throw new Exception("Keine Verbindung zum Server. Bitte prüfen Sie Ihre Internetverbindung. (" + e.Message + ")", e); }
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
            if (d.ContainsKey("ok") && false.Equals(d["ok"])) throw new Exception(Str(d, "error") ?? "Der Server hat die Anfrage abgelehnt.");
            return d;
        }

        // JSON-Datei relativ zur Server-Adresse holen, z. B. "news.json".
        public static Dictionary<string, object> Get(string path) { return Send(Request(Base + path), null); }

        public static Dictionary<string, object> Call(string action) { return Get("api.php?a=" + action); }

        public static Dictionary<string, object> Post(string action, Dictionary<string, string> fields, List<FilePart> files)
        {
            string boundary = "----SynoRa" + Guid.NewGuid().ToString("N");
            var ms = new MemoryStream();
            Action<string> w = delegate(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); };
            foreach (KeyValuePair<string, string> kv in fields)
                w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n" + (kv.Value ?? "") + "\r\n");
            if (files != null)
                foreach (FilePart f in files)
                {
                    w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f.Field + "\"; filename=\"" + f.FileName + "\"\r\nContent-Type: " + f.ContentType + "\r\n\r\n");
                    ms.Write(f.Data, 0, f.Data.Length);
                    w("\r\n");
                }
            w("--" + boundary + "--\r\n");
            HttpWebRequest r = Request(Base + "api.php?a=" + action);
            r.Method = "POST";
            r.ContentType = "multipart/form-data; boundary=" + boundary;
            return Send(r, ms.ToArray());
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // Liste aus [Überschrift, Text]-Paaren.
        public static List<string[]> Pairs(Dictionary<string, object> d, string key)
        {
            var list = new List<string[]>();
            object v;
            if (d == null || !d.TryGetValue(key, out v) || !(v is ArrayList)) return list;
            foreach (object it in (ArrayList)v)
            {
                var p = it as ArrayList;
                if (p != null && p.Count >= 2) list.Add(new[] { Convert.ToString(p[0]), Convert.ToString(p[1]) });
            }
            return list;
        }

        // Datei laden; erst nach vollständigem Empfang liegt sie unter ihrem Namen.
        public static void Download(string url, string target, Action<int> percent)
        {
            string part = target + ".part";
            try
            {
                using (WebResponse res = Request(url).GetResponse())
                using (Stream src = res.GetResponseStream())
                using (FileStream dst = File.Create(part))
                {
                    long total = res.ContentLength, done = 0;
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        if (total > 0) percent((int)(done * 100 / total));
                    }
                }
            }
            catch (WebException e) { throw new Exception("Der Download ist fehlgeschlagen: " + e.Message, e); }
            if (File.Exists(target)) File.Delete(target);
            File.Move(part, target);
        }
    }
}
