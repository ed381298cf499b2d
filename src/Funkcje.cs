using System;
using System.IO;
using System.Linq;

namespace zensatia
{
    public static class Funkcje
    {
        /// <summary>
        /// Usuwa z nazwy pliku wszystkie niepoprawne znaki
        /// </summary>
        /// <param name="filename">Nazwa pliku do wyczyszczenia</param>
        /// <returns></returns>
        public static string CzyscDlaNazwyPliku(string filename)
        {
            // Each run of invalid characters splits the name, so every invalid character becomes
            // one underscore, e.g. "a:b?c" gives "a_b_c". A null name throws.
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }
        /// <summary>
        /// Zwraca true, gdy nazwa pliku zawiera niepoprawne znaki
        /// </summary>
        /// <param name="nazwaPliku">Nazwa pliku (nie cała ścieżka) do sprawdzenia</param>
        /// <returns></returns>
        public static bool ZawieraNiepoprawneZnakiPliku(string nazwaPliku)
        {
            char[] illegalChars = Path.GetInvalidFileNameChars();

            // Only file-name characters are checked, so a path separator counts as invalid; pass
            // the bare name.
            if (nazwaPliku.Any(x => illegalChars.Contains(x)))
                return true;

            return false;
        }
        /// <summary>
        /// Zwraca DateTime z tekstu w postaci rrrr-MM-dd
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static DateTime? PobierzDate(string input)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(input))
                {
                    // Parses with the current culture and accepts any format it understands, not
                    // only yyyy-MM-dd.
                    return DateTime.Parse(input);
                }
                else
                    return null;
            }
            catch
            {
                // Any unparseable text yields null rather than an exception.
                return null;
            }
        }
    }
}
