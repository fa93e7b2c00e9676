/*
 * Keeps a per-user list of sent tickets in one user setting, one tab-separated line per ticket.
 * Add puts each new line in front and All splits the string back into Ticket objects, so the list
 * comes out newest first.
 */
using System;
using System.Collections.Generic;

namespace SynoRa
{
    // Gesendete Tickets dieses Benutzers, gespeichert in den Benutzer-Einstellungen.
    public static class TicketStore
    {
        public class Ticket
        {
            public string Nr, Date, Topic, Key;
        }

        /// <summary>
        /// Tabs and line breaks become spaces because they separate the fields and the records, and
        /// null becomes an empty field.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        // Eine Zeile je Ticket: Nummer, Datum, Thema, Schlüssel; das neueste zuerst.
        public static void Add(string nr, string topic, string key)
        {
            string line = Clean(nr) + "\t" + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "\t" + Clean(topic) + "\t" + Clean(key);
            string old = Settings.User("Tickets");
            Settings.SetUser("Tickets", string.IsNullOrEmpty(old) ? line : line + "\n" + old);
        }

        public static List<Ticket> All()
        {
            var list = new List<Ticket>();
            foreach (string line in (Settings.User("Tickets") ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split('\t');
                // Lines with fewer than four fields are skipped, and any fields after the fourth
                // are ignored.
                if (p.Length < 4) continue;
                list.Add(new Ticket { Nr = p[0], Date = p[1], Topic = p[2], Key = p[3] });
            }
            return list;
        }
    }
}
