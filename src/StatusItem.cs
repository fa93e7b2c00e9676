/*
 * Holds one status entry as a plain record of name, numeric level and display text.
 */
using System.Windows.Forms;

namespace SynoRa
{
    // Entries are {name, level, text}.
    public class StatusItem
    {
        public string Name;
        public string Text;
        public int Level;
        public StatusItem(string n, int l, string t) { Name = n; Level = l; Text = t; }
    }
}
