using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using ApiNexoDodatki2;

namespace zensatia
{
    /// <summary>
    /// Ustawienia i stan wspólny dla całego programu: foldery, wersja, stan licencji, kolory i odnośniki.
    /// Wartości WPF podawane jako właściwości (klasę czytają też testy pod Mono).
    /// </summary>
    public static class UstawieniaGlobalne
    {
        // Czas oczekiwania na odpowiedź serwera przy licencji podstawowej.
        private const int TimeoutLicencjiMs = 10000;

        #region Foldery i wersja

        /// <summary>Folder ustawień programu (domyślnie w danych aplikacji użytkownika).</summary>
        public static string FolderUstawienUI { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenrilor", "MonitorPlatnosciGT");

        /// <summary>Folder logów (liczony przy każdym odczycie — FolderUstawienUI może się zmienić).</summary>
        public static string SciezkaLogow => Path.Combine(FolderUstawienUI, "Logi");

        /// <summary>Wersja zestawu programu.</summary>
        public static string Wersja => typeof(UstawieniaGlobalne).Assembly.GetName().Version.ToString();

        /// <summary>Informacja o wersji z serwera: [0] najnowsza wersja, [1] opcjonalna uwaga.</summary>
        public static string[] InfoOWersji { get; set; }

        /// <summary>Okno główne (jako object — bez pola typu WPF).</summary>
        public static object MainWindowRef { get; set; }

        /// <summary>Blokada odświeżania stanu licencji.</summary>
        public static readonly object BlokadaOdswiezania = new object();

        #endregion

        #region Stan licencji

        public static string Nip { get; set; } = "";

        /// <summary>Tryb demo — do potwierdzenia licencji przez serwer.</summary>
        public static bool Demo { get; set; } = true;

        public static EPowodDemo PowodDemo { get; set; } = EPowodDemo.BrakKluczaLubNip;

        public static string PowodDemoSzczegoly { get; set; } = "";

        /// <summary>Pakiet All Inclusive — tylko przy ważnej licencji podstawowej.</summary>
        public static bool AllInclusive { get; set; }

        #endregion

        #region Kolory i odnośniki

        public static Brush KolorBlad => Brushes.Red;
        public static Brush KolorOstrzezenie => Brushes.DarkOrange;
        public static Brush KolorSukces => Brushes.Green;

        public static string LinkPobierz => "https://www.producent.example/pobierz";
        public static string LinkKup => "https://www.producent.example/kup";
        public static string LinkAllInclusive => "https://www.producent.example/all-inclusive";

        #endregion

        #region Serwer producenta

        /// <summary>
        /// Klient serwera producenta. Tworzony przy każdym odczycie, bo jego folder
        /// zależy od bieżącego FolderUstawienUI.
        /// </summary>
        public static KlientApi ApiZenrilor => new KlientApi(Path.Combine(FolderUstawienUI, "Serwer"));

        public static DaneDodatku Pobierz_DaneDodatku()
        {
            return new DaneDodatku { Symbol = "MonitorPlatnosciGT", Nazwa = "Monitor płatności dla Subiekta GT" };
        }

        #endregion

        #region Licencja

        /// <summary>Ten sam NIP po porównaniu samych cyfr; pusty nigdy nie pasuje.</summary>
        public static bool NipZgodny(string a, string b)
        {
            string ca = TylkoCyfry(a);
            return ca.Length > 0 && ca == TylkoCyfry(b);
        }

        private static string TylkoCyfry(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        private static bool PustyLubDemo(string s) => string.IsNullOrEmpty(s) || s.ToLower() == "demo";

        /// <summary>Opis powodu trybu demo do logów i komunikatów; pusty poza demo.</summary>
        public static string OpisPowoduDemo()
        {
            if (!Demo) return "";
            string opis;
            switch (PowodDemo)
            {
                case EPowodDemo.BrakKluczaLubNip: opis = "Brak NIP-u lub klucza licencji w profilu (albo wpisano „demo”)."; break;
                case EPowodDemo.Zablokowana: opis = "Licencja jest zablokowana."; break;
                case EPowodDemo.BlednyKlucz: opis = "Klucz licencji nie pasuje do licencji dla tego NIP."; break;
                case EPowodDemo.Wygasla: opis = "Licencja wygasła."; break;
                case EPowodDemo.BladPobrania: opis = "Nie udało się pobrać licencji z serwera."; break;
                default: opis = "Brak licencji dla tego NIP."; break;
            }
            return string.IsNullOrEmpty(PowodDemoSzczegoly) ? opis : opis + " " + PowodDemoSzczegoly;
        }

        /// <summary>
        /// Sprawdza licencję podstawową i pakiet All Inclusive na serwerze i ustawia
        /// Nip, Demo, PowodDemo, PowodDemoSzczegoly i AllInclusive.
        /// </summary>
        /// <param name="nipPodmiotu">NIP podmiotu otwartego w Sferze; gdy podany, musi zgadzać się z NIP-em licencji.</param>
        /// <param name="wymusPobranieZSerwera">Nic nie jest buforowane — zawsze pytamy serwer.</param>
        public static StanLicencji OdswiezStanLicencji(string nip, string klucz, string nipPodmiotu, int proby, bool wymusPobranieZSerwera)
        {
            nip = (nip ?? "").Trim();
            klucz = (klucz ?? "").Replace(" ", "").Trim();
            var stan = new StanLicencji { Podstawowa = new StatusLicencji(), AllIn = new StatusLicencji() };

            bool demo = true;
            EPowodDemo powod;
            string szczegoly = "";

            if (PustyLubDemo(nip) || PustyLubDemo(klucz))
            {
                // Demo bez pytania serwera.
                powod = EPowodDemo.BrakKluczaLubNip;
            }
            else
            {
                var p = stan.Podstawowa;
                Pobierz(p, proby, () => ApiZenrilor.PobierzLicencje(Pobierz_DaneDodatku().Symbol, nip, klucz, TimeoutLicencjiMs));

                if (p.BladPobrania) { powod = EPowodDemo.BladPobrania; szczegoly = p.BladPobraniaOpis ?? ""; }
                else if (!p.Znaleziona) powod = EPowodDemo.BrakLicencji;
                else if (p.Zablokowana) { powod = EPowodDemo.Zablokowana; szczegoly = p.Powod ?? ""; }
                else if (!p.KluczPasuje) powod = EPowodDemo.BlednyKlucz;
                else if (p.Wygasla) { powod = EPowodDemo.Wygasla; szczegoly = p.WaznaDo?.ToString("dd-MM-yyyy") ?? ""; }
                else if (!p.Wazna) powod = EPowodDemo.BrakLicencji;
                else if (!string.IsNullOrEmpty(nipPodmiotu) && !NipZgodny(nip, nipPodmiotu))
                {
                    powod = EPowodDemo.BrakLicencji;
                    szczegoly = $"NIP podmiotu ({nipPodmiotu}) nie zgadza się z NIP-em licencji ({nip}).";
                }
                else
                {
                    demo = false;
                    powod = EPowodDemo.BrakKluczaLubNip;
                }

                stan.AllIn = SprawdzAllIn(nip, proby, TimeoutLicencjiMs, wymusPobranieZSerwera);
            }

            // Wszystko ustawiane razem na końcu — bez chwilowych stanów pośrednich.
            Nip = nip;
            PowodDemo = powod;
            PowodDemoSzczegoly = szczegoly;
            AllInclusive = !demo && stan.AllIn.Wazna;
            Demo = demo;
            return stan;
        }

        /// <summary>Sprawdza na serwerze pakiet All Inclusive dla NIP-u.</summary>
        /// <param name="wymusPobranieZSerwera">Nic nie jest buforowane — zawsze pytamy serwer.</param>
        public static StatusLicencji SprawdzAllIn(string nip, int proby, int timeoutMs, bool wymusPobranieZSerwera)
        {
            var status = new StatusLicencji();
            nip = (nip ?? "").Trim();
            // Pusty lub „demo” NIP — brak pakietu bez pytania serwera.
            if (PustyLubDemo(nip)) return status;

            Pobierz(status, proby, () => ApiZenrilor.PobierzLicencjeAllInclusive(Pobierz_DaneDodatku().Symbol, nip, timeoutMs));
            return status;
        }

        /// <summary>Pyta serwer do `proby` razy i przepisuje odpowiedź do statusu.</summary>
        private static void Pobierz(StatusLicencji status, int proby, Func<OdpowiedzLicencji> zapytanie)
        {
            OdpowiedzLicencji odp = null;
            Exception blad = null;
            for (int i = 0; i < Math.Max(1, proby) && odp == null; i++)
            {
                try { odp = zapytanie(); }
                catch (Exception ex) { blad = ex; }
            }

            if (odp == null)
            {
                status.BladPobrania = true;
                status.BladPobraniaOpis = blad?.Message ?? "Brak odpowiedzi serwera licencji.";
                return;
            }

            // O stanie decyduje wyłącznie odpowiedź serwera.
            status.Znaleziona = odp.Stan != EStanLicencji.Brak;
            status.Zablokowana = odp.Stan == EStanLicencji.Zablokowana;
            status.KluczPasuje = odp.Stan == EStanLicencji.Wygasla || odp.Stan == EStanLicencji.Wazna;
            status.Wygasla = odp.Stan == EStanLicencji.Wygasla;
            status.Wazna = odp.Stan == EStanLicencji.Wazna;
            status.Powod = odp.Powod;
            status.WaznaDo = odp.WaznaDo;
            status.Bezterminowa = odp.Bezterminowa;
        }

        #endregion
    }
}
