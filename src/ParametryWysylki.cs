/*
 * Mutable settings for a send: two template strings, an exceptions list, a custom field name, and
 * a defaulted action name and key.
 */
using System.Collections.Generic;

namespace zensatia
{
    public class ParametryWysylki
    {
        public string SzablonTemat { get; set; }
        public string SzablonTresc { get; set; }
        public IEnumerable<string> Wyjatki { get; set; }
        public string NazwaPolaWlasnego { get; set; }
        public string NazwaAkcji { get; set; } = "wiadomość";
        public string KluczAkcji { get; set; } = "";
    }
}
