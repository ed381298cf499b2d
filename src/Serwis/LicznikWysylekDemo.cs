/*
 * Counts e-mails sent in demo mode with two counters: one in memory for the current process, and
 * one persisted in two copies, a file and a value under the current user's registry key. Each
 * persisted copy is the text "value|HMAC hex", protected with DPAPI for the current user and
 * stored as Base64. Reads take the larger of the two copies. A copy that cannot be decoded,
 * decrypted, parsed or verified counts as the full global limit, so damaging it blocks sending
 * instead of resetting the count. Callers check MoznaWyslacWDemo before a send and call
 * ZarejestrujWyslanie after it, which bumps both counters and rewrites both copies.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace zensatia.Serwis
{
    /// <summary>
    /// Ogranicza wysyłkę e-maili w wersji demo bez użycia serwera licencyjnego i bez zewnętrznych zależności.
    /// Wartość jest zapisana w pliku i pod HKCU, szyfrowana przez Windows DPAPI i podpisana HMACSHA256.
    /// </summary>
    public static class LicznikWysylekDemo
    {
        /// <summary>
        /// Checked against _wTymUruchomieniu, which lives only in memory and so starts at zero in
        /// each new process.
        /// </summary>
        public const int LIMIT_NA_URUCHOMIENIE = 2;
        public const int LIMIT_GLOBALNY = 20;

        private const string RegSciezka = @"Software\Zenrilor\MonitorPlatnosciGT";
        private const string RegNazwa = "d";
        private static readonly byte[] _sekret = Encoding.UTF8.GetBytes("<HMAC_SECRET_PLACEHOLDER>");
        /// <summary>
        /// Resolved once, when the type is first used, from UstawieniaGlobalne.FolderUstawienUI.
        /// </summary>
        private static readonly string _sciezkaPliku = System.IO.Path.Combine(UstawieniaGlobalne.FolderUstawienUI, "mpd.bin");

        private static int _wTymUruchomieniu;

        public static int WTymUruchomieniu => _wTymUruchomieniu;
        /// <summary>
        /// Each access decrypts and verifies both stored copies again; nothing is cached.
        /// </summary>
        public static int Globalnie => Odczytaj();

        /// <summary>
        /// Both limits must hold. Example: 1 send this run and 19 stored gives true; after
        /// ZarejestrujWyslanie it is 2 and 20, and both conditions fail.
        /// </summary>
        public static bool MoznaWyslacWDemo() => _wTymUruchomieniu < LIMIT_NA_URUCHOMIENIE && Odczytaj() < LIMIT_GLOBALNY;
        public static bool OsiagnietoLimitGlobalny() => Odczytaj() >= LIMIT_GLOBALNY;
        public static bool OsiagnietoLimitUruchomienia() => _wTymUruchomieniu >= LIMIT_NA_URUCHOMIENIE;

        public static void ZarejestrujWyslanie()
        {
            _wTymUruchomieniu++;
            // Read-modify-write of the persisted total. If every write fails inside Zapisz, the
            // stored total does not grow, but the in-memory count still does.
            Zapisz(Odczytaj() + 1);
        }

        private static int Odczytaj()
        {
            // Odczyt z obu kanałów; wybieramy najwyższą wartość,
            // aby usunięcie jednego z kanałów nie zerowało licznika.
            int wynikPliku = OdczytajZ(BezpiecznyOdczytPliku());
            int wynikRejestru = OdczytajZ(BezpiecznyOdczytRejestru());
            // Example: file missing (-1) and registry holding 7 gives 7. Both missing gives -1,
            // which the next line turns into 0.
            int najlepszy = Math.Max(wynikPliku, wynikRejestru);
            return najlepszy >= 0 ? najlepszy : 0;
        }

        private static int OdczytajZ(string blobBase64)
        {
            // -1 marks an absent copy. This is kept apart from an unreadable copy, which returns
            // LIMIT_GLOBALNY.
            if (string.IsNullOrEmpty(blobBase64)) return -1;
            try
            {
                byte[] zaszyfrowane = Convert.FromBase64String(blobBase64);
                byte[] jawne = ProtectedData.Unprotect(zaszyfrowane, null, DataProtectionScope.CurrentUser);
                string tresc = Encoding.UTF8.GetString(jawne);
                int separator = tresc.LastIndexOf('|');
                // A separator at index 0 means an empty value part, so "|abc" is rejected along
                // with text that has no separator at all.
                if (separator <= 0) return LIMIT_GLOBALNY; // wartość bez podpisu traktujemy jak wyczerpany limit
                string wartoscTekst = tresc.Substring(0, separator);
                string hmacHex = tresc.Substring(separator + 1);
                if (!int.TryParse(wartoscTekst, out int wartosc)) return LIMIT_GLOBALNY;
                // A verified negative value is treated like a forged one and counts as exhausted.
                return PodpisPoprawny(wartoscTekst, hmacHex) ? (wartosc < 0 ? LIMIT_GLOBALNY : wartosc) : LIMIT_GLOBALNY;
            }
            catch { return LIMIT_GLOBALNY; }
        }

        private static void Zapisz(int wartosc)
        {
            try
            {
                string wartoscTekst = wartosc.ToString();
                // Produces text such as "5|" followed by the 64 hex digits of the HMAC over "5".
                string jawne = wartoscTekst + "|" + Podpisz(wartoscTekst);
                string blob = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(jawne), null, DataProtectionScope.CurrentUser));
                BezpiecznyZapisPliku(blob);
                // Both channels get the same blob, so after a successful write they agree.
                BezpiecznyZapisRejestru(blob);
            }
            catch { /* brak zapisu nie może blokować wysyłki */ }
        }

        private static string Podpisz(string wartosc)
        {
            using (var hmac = new HMACSHA256(_sekret))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(wartosc))).Replace("-", "");
        }

        private static bool PodpisPoprawny(string wartosc, string hmacHex) => string.Equals(Podpisz(wartosc), hmacHex, StringComparison.OrdinalIgnoreCase);

        private static string BezpiecznyOdczytPliku()
        {
            try { return System.IO.File.Exists(_sciezkaPliku) ? System.IO.File.ReadAllText(_sciezkaPliku, Encoding.UTF8) : null; }
            catch { return null; }
        }

        private static void BezpiecznyZapisPliku(string blob)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_sciezkaPliku));
                System.IO.File.WriteAllText(_sciezkaPliku, blob, Encoding.UTF8);
            }
            catch { }
        }

        private static string BezpiecznyOdczytRejestru()
        {
            try
            {
                using (var klucz = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegSciezka))
                {
                    // A missing key or a value that is not a string gives null, which OdczytajZ
                    // treats as an absent copy.
                    return klucz?.GetValue(RegNazwa) as string;
                }
            }
            catch { return null; }
        }

        private static void BezpiecznyZapisRejestru(string blob)
        {
            try
            {
                using (var klucz = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegSciezka))
                {
                    klucz?.SetValue(RegNazwa, blob, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }
    }
}
