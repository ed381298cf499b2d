using System.Text.RegularExpressions;

namespace zensatia
{
    /// <summary>
    /// Wspólne elementy z obsługą pól wł. dokumentów dla wszystkich funkcjonalności:
    /// nazwy pól, typy obiektów faktur i opisy pól.
    /// </summary>
    public static class PoleWlasneDok
    {
        /// <summary>Nazwy pól własnych dla przypomnienia i monitów.</summary>
        public const string NazwaPolaPrzypomnienie = "A_Przypomnienie";
        public const string NazwaPolaMonit1 = "A_Monit1";
        public const string NazwaPolaMonit2 = "A_Monit2";

        /// <summary>
        /// Order follows the reminder, then dunning notice 1 and 2.
        /// </summary>
        public static readonly string[] WszystkieNazwy = { NazwaPolaPrzypomnienie, NazwaPolaMonit1, NazwaPolaMonit2 };

        /// <summary>Typ dokumentu FS z tabeli dok__Dokument.</summary>
        public const int DOK_TYP_FS = 2;

        /// <summary>Typ_Obiektu faktur: FS=-2, FSD=-32, FSZ=-33, FSZAL=-34.
        /// TYP_OBIEKTU_FSZAL obejmuje podtypy 3, 4 i 5.</summary>
        public const int TYP_OBIEKTU_FS = -2;   // faktura VAT sprzedaży
        public const int TYP_OBIEKTU_FSD = -32;  // faktura VAT sprzedaży detaliczna
        public const int TYP_OBIEKTU_FSZ = -33;  // faktura VAT sprzedaży zbiorcza
        public const int TYP_OBIEKTU_FSZAL = -34; // faktura VAT sprzedaży zaliczkowa
        /// <summary>
        /// Same four values produced by SqlTypObiektuFaktury and TypObiektuZTypuDokumentu; keep all
        /// three in step.
        /// </summary>
        public static readonly int[] TypyObiektowFaktur = { TYP_OBIEKTU_FS, TYP_OBIEKTU_FSD, TYP_OBIEKTU_FSZ, TYP_OBIEKTU_FSZAL };

        public const int TYP_DATA = 1;

        /// <summary>Typ obiektu faktury wyprowadzony z (dok_Typ, dok_Podtyp) — podtypy 3, 4 i 5 → faktura zaliczkowa; pozostałe podtypy → 0.</summary>
        public const string SqlTypObiektuFaktury = "CASE WHEN d.dok_Typ = 2 THEN CASE d.dok_Podtyp WHEN 0 THEN -2 WHEN 1 THEN -32 WHEN 2 THEN -33 WHEN 3 THEN -34 WHEN 4 THEN -34 WHEN 5 THEN -34 ELSE 0 END ELSE 0 END";

        /// <summary>
        /// Zwraca pola wł. dokumentu dla akcji:
        /// bazowy = A_Przypomnienie, monit1 = A_Monit1, monit2 = A_Monit1 i A_Monit2.
        /// </summary>
        public static string[] PolaDlaAkcji(string akcja)
        {
            // Any unrecognised or null action falls back to the reminder field.
            switch (akcja)
            {
                case "monit1": return new[] { NazwaPolaMonit1 };
                // The second notice also writes the first notice's field.
                case "monit2": return new[] { NazwaPolaMonit1, NazwaPolaMonit2 };
                default: return new[] { NazwaPolaPrzypomnienie };
            }
        }

        /// <summary>
        /// Typ_Obiektu wyliczony z (dok_Typ, dok_Podtyp).
        /// Podtypy 3, 4 i 5 → faktura zaliczkowa.
        /// 0 = brak pasującego typu obiektu.
        /// </summary>
        public static int TypObiektuZTypuDokumentu(int dokTyp, int dokPodtyp)
        {
            // Anything other than an FS document maps to 0, e.g. (2, 3) gives -34 but (1, 0) gives
            // 0.
            if (dokTyp != DOK_TYP_FS) return 0;
            switch (dokPodtyp)
            {
                case 0: return TYP_OBIEKTU_FS;
                case 1: return TYP_OBIEKTU_FSD;
                case 2: return TYP_OBIEKTU_FSZ;
                case 3: case 4: case 5: return TYP_OBIEKTU_FSZAL;
                default: return 0;
            }
        }

        /// <summary>Nazwa obiektu Subiekta dla Typ_Obiektu faktur.</summary>
        public static string NazwaObiektuSubiekta(int typObiektu)
        {
            switch (typObiektu)
            {
                case TYP_OBIEKTU_FS: return "Faktura VAT sprzedaży";
                case TYP_OBIEKTU_FSD: return "Faktura VAT sprzedaży detaliczna";
                case TYP_OBIEKTU_FSZ: return "Faktura VAT sprzedaży zbiorcza";
                case TYP_OBIEKTU_FSZAL: return "Faktura VAT sprzedaży zaliczkowa";
            }
            // Null for any type outside the four invoice types.
            return null;
        }

        /// <summary>Opis pola do logów: nazwa kolumny + rola.</summary>
        public static string OpisPola(string nazwaPola)
        {
            switch (nazwaPola)
            {
                case NazwaPolaPrzypomnienie: return nazwaPola + " (przypomnienie)";
                case NazwaPolaMonit1: return nazwaPola + " (Monit 1)";
                case NazwaPolaMonit2: return nazwaPola + " (Monit 2)";
                // Null gives an empty string so log text is never null.
                default: return nazwaPola ?? "";
            }
        }
    }

    /// <summary>
    /// Jedna definicja pola wł. dokumentu.
    /// </summary>
    public class DefinicjaPolaWlasnego
    {
        /// <summary>Obiekt Subiekta, do którego przypisane jest pole (dla faktur zobacz PoleWlasneDok).</summary>
        public int TypObiektu { get; set; }
        /// <summary>Etykieta pola.</summary>
        public string Nazwa { get; set; }
        /// <summary>Kolumna przechowująca wartość.</summary>
        public string Kolumna { get; set; }
        /// <summary>Typ wartości (1 = data).</summary>
        public int Typ { get; set; }
        /// <summary>Kolumna jest polem daty (typ 1, kolumna pwd_DataNN).</summary>
        public bool JestData { get { return Typ == PoleWlasneDok.TYP_DATA && System.Text.RegularExpressions.Regex.IsMatch(Kolumna ?? "", @"^pwd_Data[0-9]{2}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase); } }
    }
}
