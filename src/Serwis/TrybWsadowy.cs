/*
 * Runs one unattended pass of the payment-reminder add-in from command-line arguments. It
 * validates the profile and action, checks the license, starts the ERP session through
 * SferaService, fetches documents for the action and sends them through MonitorService. The
 * session is closed whatever happens, and the pass returns an exit code. Two timer watchdogs run
 * beside it: one fires when the session start exceeds LIMIT_STARTU_SFERY_SEKUND, the other when
 * one document exceeds the per-document limit; either may kill ERP processes this run started and
 * end the process itself with code 2. Every log entry goes to a file and to an in-memory buffer
 * that becomes the optional HTML report e-mail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using zensatia.Okna;
using zensatia.UI_UserSettings;

namespace zensatia.Serwis
{
    /// <summary>
    /// Tryb wsadowy dodatku: uruchamiany z parametrami wiersza poleceń przez Harmonogram Windows
    /// (-profil "Nazwa profilu" -akcja przypomnienia|monit1|monit2).
    ///
    /// Uruchamia Sferę Subiekta GT bez okienka, pobiera dokumenty według akcji, wysyła wiadomości,
    /// kończy Sferę i zwraca kod wyjścia. Na koniec może wysłać raport na adres administratora.
    /// </summary>
    public class TrybWsadowy
    {
        // --- kody wyjścia ---
        public const Int32 KOD_OK = 0;               // wysłanie zakończone, brak błędów SMTP
        public const Int32 KOD_BLEDY_WYSYLKI = 1;    // wysłanie zakończone, ale część wiadomości poszła z błędem
        public const Int32 KOD_BLAD_KRYTYCZNY = 2;   // Sfera/licencja/konfiguracja — NIE WYSŁANO NIC
        /// <summary>
        /// Code 3 can come from two places: the lock check before anything starts, or the send
        /// result reporting that another process holds the same action.
        /// </summary>
        public const Int32 KOD_JUZ_DZIALA = 3;       // ta akcja dla tego profilu działa właśnie w drugim procesie — pominięto, żeby nie wysłać dwa razy

        /// <summary>
        /// These values are compared after Trim and ToLowerInvariant, so "-akcja Monit1" also
        /// matches AKCJA_MONIT1.
        /// </summary>
        public const String AKCJA_PRZYPOMNIENIA = "przypomnienia";
        public const String AKCJA_MONIT1 = "monit1";
        public const String AKCJA_MONIT2 = "monit2";

        /// <summary>Czytelna nazwa akcji wsadowej.</summary>
        public static string OpisAkcji(String akcja)
        {
            // A null action becomes an empty string and falls to the default branch. The default
            // returns the original text unchanged, so " Foo " comes back with its spaces.
            switch ((akcja ?? "").Trim().ToLowerInvariant())
            {
                case AKCJA_PRZYPOMNIENIA: return "Przypomnienia";
                case AKCJA_MONIT1: return "Monit 1";
                case AKCJA_MONIT2: return "Monit 2";
                default: return akcja ?? "";
            }
        }

        /// <summary>
        /// Captured when the object is built. It feeds the elapsed time in the closing log line and
        /// the "Uruchomiono" row of the report.
        /// </summary>
        private readonly DateTime _start = DateTime.Now;
        /// <summary>
        /// Key lookup follows the comparer of the dictionary the caller passed; only the fallback
        /// empty dictionary built in the constructor is case-insensitive.
        /// </summary>
        private readonly Dictionary<String, String> _args;
        private readonly String _nazwaProfilu;
        private readonly String _akcja;

        private readonly PlikLog _plikLog;          // logi/wsad_<profil>_<skrót>_<akcja> — trwały zapis niezależny od UI
        /// <summary>
        /// Besides collecting text for the report body, the buffer's BylyBledy flag is one of the
        /// inputs that decide whether a "errors only" report is sent.
        /// </summary>
        private readonly BuforLog _bufor = new BuforLog();   // cały przebieg → treść raportu
        private readonly ILog _log;                          // zapis do pliku + do bufora
        private readonly IPowiadomienia _powiadomienia;      // błędy krytyczne (startu, NIP, licencji) — żadnych okienek

        /// <summary>
        /// Null until WczytajUstawieniaIProfil finds the profile. ProfilDoRaportu and TrescRaportu
        /// test it for null because a failure can happen before that point.
        /// </summary>
        private Profil _profil = null!;                      // ustawiany w WczytajUstawieniaIProfil
        /// <summary>
        /// When set, the report subject becomes "[POMINIĘTO]" and the report body shows the
        /// skipped-run box instead of the error boxes.
        /// </summary>
        private bool _pominietoJuzDziala;                    // ten sam profil + akcja działa w innym procesie — pominięto, bez wysyłania

        // --- Strażnik startu Sfery: jeżeli start Sfery nie zakończy się w ciągu
        //     LIMIT_STARTU_SFERY_SEKUND (np. Subiekt GT czeka na odpowiedź w oknie, którego nikt nie widzi),
        //     strażnik zamyka własne, nowe procesy Subiekta GT, zgłasza błąd krytyczny,
        //     wysyła raport i kończy proces kodem 2. Strażnika trzeba włączyć PRZED SferaService.Uruchom(). ---
        public const Int32 LIMIT_STARTU_SFERY_SEKUND = 300;             // → KOD_BLAD_KRYTYCZNY
        /// <summary>
        /// Appended to the hang message both in the start watchdog's log entry and in the critical
        /// error it raises.
        /// </summary>
        private const String PODPOWIEDZ_ZAWIESZONY_START =
            "Najczęstsze przyczyny: serwer SQL nie odpowiada, trwa konwersja bazy albo Subiekt GT " +
            "czeka na odpowiedź w oknie (np. komunikat o aktualizacji), którego w trybie wsadowym " +
            "nikt nie widzi i nie zamknie. Uruchom Subiekta GT ręcznie na tym podmiocie i operatorze, " +
            "zamknij pokazane komunikaty (przy pytaniu o KSeF wyślij albo usuń niewysłane dokumenty), " +
            "a potem uruchom wsad ponownie.";
        /// <summary>
        /// _stanStartuSfery moves only from 0 to 1 (start thread) or from 0 to 2 (watchdog), each
        /// time through CompareExchange, so whichever thread moves it first wins and the other sees
        /// the result.
        /// </summary>
        private const Int32 STAN_START_TRWA = 0;        // uruchomienie w toku, żaden wynik nie zapisany
        private const Int32 STAN_START_ZAKONCZONY = 1;  // uruchomienie dojechało samodzielnie
        private const Int32 STAN_START_PRZEJETY_PRZEZ_STRAZNIKA = 2; // strażnik przejął start — wynik uruchomienia nieważny
        private Int32 _stanStartuSfery = STAN_START_TRWA;   // Interlocked — któryś z wątków kończy
        /// <summary>
        /// Set to 1 by the document watchdog through CompareExchange; UruchomAsync reads it after
        /// sending to force exit code 2 even when the send result looks clean.
        /// </summary>
        private Int32 _straznikDokumentuZadzialal;              // Interlocked, 0/1 — strażnik dokumentu działa najwyżej raz na przebieg
        /// <summary>
        /// These three fields are captured when the session starts and reused later by the document
        /// watchdog, which has no other way to know which ERP processes belong to this run.
        /// </summary>
        private Int32 _sesja;                                   // sesja Windows przebiegu — wyznacza, które procesy Subiekta GT należą do tego przebiegu
        private DateTime _startSfery;                           // moment startu Sfery — granica dla wątków nadzoru
        private HashSet<Int32> _subiektyPrzed = new HashSet<Int32>(); // PID-y Subiekta GT już działającego przed tym przebiegiem — tych nie ruszamy
        /// <summary>
        /// Volatile because the start watchdog polls it from a timer thread while the start call
        /// may still be blocked on another thread.
        /// </summary>
        private volatile Boolean _startSferyWrocil;         // wywołanie SferaService.Uruchom() wróciło
        /// <summary>
        /// Set by either watchdog when it decides to end the process; the watchdog's finally block
        /// then calls Environment.Exit, and the start thread parks instead of raising a second
        /// error.
        /// </summary>
        private volatile Boolean _straznikKonczyProces;     // strażnik sam kończy proces po zgłoszeniu błędu i wysłaniu raportu
        /// <summary>
        /// Both the start thread's "returned" mark and the watchdog's takeover decision are made
        /// under this lock, so each side sees the other's flags consistently.
        /// </summary>
        private readonly Object _blokadaStartuSfery = new Object(); // powrót startu Sfery i przejęcie zakończenia przez strażnika — jedno albo drugie

        /// <summary>
        /// Default limit for one document; the -limit-dokumentu argument overrides it through
        /// LimitDokumentuSekund.
        /// </summary>
        public const Int32 LIMIT_DOKUMENTU_SEKUND = 900;

        public TrybWsadowy(Dictionary<String, String> args)
        {
            // With null arguments every Wartosc lookup returns an empty string, so the empty
            // profile name makes WczytajUstawieniaIProfil raise a critical error.
            _args = args ?? new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            _nazwaProfilu = Wartosc("-profil").Trim();
            _akcja = Wartosc("-akcja").Trim().ToLowerInvariant();
            // The file log is created before any validation, so even a run without -profil or
            // -akcja gets a log file, named with "bez_profilu" and "bez_akcji".
            _plikLog = new PlikLog(UstawieniaGlobalne.SciezkaLogow, PrefiksLogu(_nazwaProfilu, _akcja));
            // Every entry written through _log lands in both the file and the report buffer.
            _log = new ZlozonyLog(new ILog[] { _plikLog, _bufor });
            // Cichy wariant — bez okienek, błędy do logu
            _powiadomienia = new CichePowiadomienia(_log, true);
        }

        // ------------------------------------------------------------------
        // Wykrywanie trybu wsadowego
        // ------------------------------------------------------------------

        // Przełączniki okienkowe ("-hidden"/"-tray") nie oznaczają trybu wsadowego —
        // zmieniają tylko widoczność okna.
        public static readonly String[] PrzelacznikiOkienkowe = { "-hidden", "-tray" };

        /// <summary>
        /// Batch mode is detected from switches, not from values: e.g. { "-tray" } gives false,
        /// while { "-tray", "-profil", "X" } gives true because "-profil" is a switch outside the
        /// window list.
        /// </summary>
        public static Boolean CzyTrybWsadowy(String[] args)
        {
            if (args == null)
                return false;

            // Only arguments that start with "-" or "/" count, and the window switches are
            // compared case-insensitively, so "-HIDDEN" is still ignored.
            return args.Any(a => (a.StartsWith("-") || a.StartsWith("/"))
                              && !PrzelacznikiOkienkowe.Contains(a, StringComparer.OrdinalIgnoreCase));
        }

        // ==================================================================
        //   Właściwy przebieg
        // ==================================================================

        public async Task<Int32> UruchomAsync()
        {
            // The code starts as OK and is overwritten on each outcome; wynik stays null when the
            // run fails before sending, and the report then states that the operation was not
            // performed.
            Int32 kod = KOD_OK;
            WynikWysylki? wynik = null;
            Exception? bladKrytyczny = null;

            var dane = UstawieniaGlobalne.Pobierz_DaneDodatku();
            _log.Loguj($"=== {dane.Nazwa} {UstawieniaGlobalne.Wersja} — tryb wsadowy ===", ERodzajInfo.Naglowek);
            _log.Loguj($"Profil: „{_nazwaProfilu}”, akcja: „{_akcja}”.", ERodzajInfo.Zwykly);

            try
            {
                // Settings and profile are validated first, then the duplicate-run lock is checked
                // before the license and the session start, so a skipped run never touches the ERP
                // or the license server.
                WczytajUstawieniaIProfil();
                if (!CzyAkcjaProfiluWolna())
                {
                    _pominietoJuzDziala = true;
                    kod = KOD_JUZ_DZIALA;
                    _log.Loguj($"Pominięto uruchomienie — akcja \"{_akcja}\" dla profilu \"{_nazwaProfilu}\" już trwa (żeby te same wiadomości nie poszły dwa razy). Jeśli to się powtarza, sprawdź, czy poprzedni przebieg nie zawiesił się i czy zadania w Harmonogramie nie nachodzą na siebie.", ERodzajInfo.Blad);
                }
                else
                {
                    // The license gate runs before the session start, and NIP validation runs
                    // right after it; either throws BladKrytycznyWsadu, which the catch below
                    // turns into code 2.
                    SprawdzBramkeLicencji();
                    UruchomSfereIZwalidujNip();

                    var serwis = new MonitorService(_profil, _log);
                    serwis.PrzerwijGdyDemo = true;
                    var dokumenty = PobierzDokumenty(serwis);
                    // Parameters for the action are read even when no documents are found; they
                    // are needed only when sending.
                    ParametryWysylki parametry = serwis.ParametryDlaAkcji(_akcja);

                    // With no documents an empty WynikWysylki is created, and the exit code is
                    // then derived from that empty result's flags and counters like any other
                    // result.
                    if (dokumenty.Count == 0)
                    {
                        _log.Loguj("Brak dokumentów spełniających kryteria — nie ma czego wysyłać.", ERodzajInfo.Naglowek);
                        wynik = new WynikWysylki();
                    }
                    else
                    {
                        // ConfigureAwait(true) resumes on the captured context after the send task
                        // and its watchdog timer finish.
                        wynik = await WyslijZeStraznikiemDokumentu(serwis, dokumenty, parametry).ConfigureAwait(true);
                    }

                    // Wysyłkę zablokował drugi proces z tą samą akcją
                    if (wynik.PominietoJuzDziala)
                    {
                        _pominietoJuzDziala = true;
                        kod = KOD_JUZ_DZIALA;
                    }
                    // Stan licencji sprawdzony tuż przed wysyłką nie pozwolił na akcję
                    else if (wynik.PrzerwanoBrakLicencji)
                    {
                        kod = KOD_BLAD_KRYTYCZNY;
                        _log.Loguj("Nie wysłano nic — stan licencji sprawdzony tuż przed wysyłką nie pozwala na tę akcję (tryb demo albo brak pakietu All Inclusive dla Monitu 2). " + UstawieniaGlobalne.OpisPowoduDemo(), ERodzajInfo.Blad);
                    }
                    // Przerwanie przez watchdog SMTP, błąd logowania SMTP albo strażnika dokumentu — log już jest
                    else if (wynik.PrzerwanoWatchdogSmtp || wynik.PrzerwanoBladLogowaniaSmtp || _straznikDokumentuZadzialal == 1)
                        kod = KOD_BLAD_KRYTYCZNY;
                    else kod = (wynik.Bledy <= 0 && wynik.BledyZnacznika <= 0) ? KOD_OK : KOD_BLEDY_WYSYLKI;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the validation errors thrown as BladKrytycznyWsadu,
                // ends here with code 2. The message goes to the silent notifications and to a
                // separate critical error file.
                bladKrytyczny = ex;
                kod = KOD_BLAD_KRYTYCZNY;
                _powiadomienia.Blad(ex.Message, "BŁĄD KRYTYCZNY");
                ZapiszPlikBleduKrytycznego(ex);
            }
            finally
            {
                // Sferę zamykamy zawsze
                try { SferaService.Zakoncz(); }
                catch { /* sfera mogła już nie żyć */ }
            }

            // The elapsed time uses the hh:mm:ss format; a day count is not part of that format.
            _log.Loguj($"Zakończono tryb wsadowy (kod wyjścia {kod}, czas {(DateTime.Now - _start):hh\\:mm\\:ss}).", ERodzajInfo.Naglowek);
            // The report goes out after the session is closed; WyslijRaport catches its own
            // failures, so the returned code stays the one computed above.
            WyslijRaport(bladKrytyczny, wynik, kod);
            return kod;
        }

        // ==================================================================
        //   Ustawienia i profil
        // ==================================================================

        private void WczytajUstawieniaIProfil()
        {
            // Argument checks come before loading settings, so a missing or wrong argument fails
            // fast with a message listing the valid actions.
            if (String.IsNullOrWhiteSpace(_nazwaProfilu))
                throw new BladKrytycznyWsadu("Brak wymaganego parametru -profil \"<nazwa profilu>\".");
            // _akcja was already trimmed and lower-cased in the constructor, so an exact Contains
            // on Akcje is enough.
            if (!Akcje.Contains(_akcja))
                throw new BladKrytycznyWsadu(String.IsNullOrWhiteSpace(_akcja)
                    ? "Brak wymaganego parametru -akcja. Dostępne: \"przypomnienia\", \"monit1\", \"monit2\"."
                    : $"Nieznana akcja wsadowa: \"{_akcja}\". Dostępne: \"przypomnienia\", \"monit1\", \"monit2\".");

            // A failed settings load is wrapped in BladKrytycznyWsadu with the inner exception
            // kept, so the run ends with code 2 and a readable hint.
            try { UIManager.Wczytaj(); }
            catch (Exception ex)
            {
                throw new BladKrytycznyWsadu(
                    "Nie udało się wczytać ustawień programu — plik konfiguracji może być uszkodzony. Uruchom program w trybie okienkowym i sprawdź ustawienia. Szczegóły: " + ex.Message,
                    ex);
            }
            // A non-fatal warning from loading is only logged; the run continues.
            if (!String.IsNullOrEmpty(UIManager.OstatnieOstrzezenieWczytania))
                _log.Loguj(UIManager.OstatnieOstrzezenieWczytania!, ERodzajInfo.Ostrzezenie);

            // Profile names are matched case-insensitively and the first match wins; a null
            // profile list yields null, which is handled just below.
            _profil = UIManager.Ustawienia.Profile?.FirstOrDefault(x =>
                         String.Equals(x.NazwaProfilu, _nazwaProfilu, StringComparison.OrdinalIgnoreCase))!;

            if (_profil == null)
            {
                // Pusta lista profili to najczęściej inne konto Windows niż to, na którym skonfigurowano profil
                var dostepne = (UIManager.Ustawienia.Profile ?? new List<Profil>())
                    .Select(x => $"\"{x.NazwaProfilu}\"")
                    .ToList();
                // When the list is empty the hint points at the Windows account instead of the
                // spelling, and it names the current user from Environment.UserName.
                var podpowiedz = dostepne.Count > 0
                    ? $"Dostępne profile: {String.Join(", ", dostepne)}."
                    : "Nie znaleziono ŻADNEGO profilu, więc najpewniej nie chodzi o pisownię nazwy: konfiguracja zapisywana jest osobno dla każdego konta Windows, a wsad działa teraz na koncie \"" + Environment.UserName + "\". Uruchom program w trybie okienkowym NA TYM koncie i skonfiguruj profil albo ustaw zadanie w Harmonogramie na konto, na którym profile już istnieją. (To samo konto jest potrzebne do odczytania haseł — są szyfrowane per konto.)";
                throw new BladKrytycznyWsadu($"Nie znaleziono profilu \"{_nazwaProfilu}\". " + podpowiedz);
            }

            // Marks the loaded profile as active in the settings object, so code that reads the
            // active profile works on the same one.
            UIManager.Ustawienia.AktywnyProfilNazwa = _profil.NazwaProfilu;
            _log.Loguj($"Wczytano profil \"{_profil.NazwaProfilu}\" (serwer: {_profil.MSSQL_Adres}, podmiot: {_profil.ERP_Podmiot}, operator: {_profil.ERP_Operator}).", ERodzajInfo.Zwykly);

            // Connection fields are checked before password decryption, so an incomplete profile
            // is reported as incomplete and not as an unreadable password.
            SprawdzKonfiguracjePolaczenia();
            SprawdzDostepDoHasel();
        }

        private void SprawdzKonfiguracjePolaczenia()
        {
            // All missing fields are gathered into one message: a profile with no server and no
            // operator yields "adres serwera SQL, operator Subiekta GT".
            var brakuje = new List<String>();
            if (String.IsNullOrWhiteSpace(_profil.MSSQL_Adres)) brakuje.Add("adres serwera SQL");
            if (String.IsNullOrWhiteSpace(_profil.ERP_Podmiot)) brakuje.Add("podmiot Subiekta GT");
            if (String.IsNullOrWhiteSpace(_profil.ERP_Operator)) brakuje.Add("operator Subiekta GT");

            if (brakuje.Count > 0)
                throw new BladKrytycznyWsadu(
                    $"Profil \"{_profil.NazwaProfilu}\" nie ma kompletu danych połączenia (brakuje: {String.Join(", ", brakuje)}). " +
                    $"Otwórz program, na ekranie startowym przetestuj połączenie z serwerem SQL, wskaż podmiot i operatora, a następnie zapisz profil.");

            // Without a stored operator password the session could not log in unattended, so the
            // run stops here.
            if (!_profil.ERP_ZapisujHaslo)
                throw new BladKrytycznyWsadu(
                    $"Profil \"{_profil.NazwaProfilu}\" nie ma zapisanego hasła operatora Subiekta GT (opcja „Zapamiętaj hasło” na ekranie startowym). " +
                    "W trybie wsadowym nie ma kto wpisać hasła.");
        }

        private void SprawdzDostepDoHasel()
        {
            var nieczytelne = new List<string>();
            // The SQL password is checked only when MSSQL_Autentykacja is false, and the SMTP
            // password only when the profile has Email settings; every unreadable password is
            // listed in one message.
            if (!_profil.MSSQL_Autentykacja && !SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.MSSQL_PasswordEnc)) nieczytelne.Add("hasło użytkownika SQL");
            if (!SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.ERP_HasloEnc)) nieczytelne.Add("hasło operatora Subiekta GT");
            if (_profil.Email != null && !SzyfrowanieHasla.CzyMoznaOdszyfrowac(_profil.Email.MailHasloEnc)) nieczytelne.Add("hasło konta SMTP");

            // The message explains that decryption depends on the Windows account that saved the
            // passwords and points at the Task Scheduler account settings.
            if (nieczytelne.Count > 0)
                throw new BladKrytycznyWsadu(
                    $"Nie udało się odczytać haseł zapisanych w profilu ({String.Join(", ", nieczytelne)}). " +
                    $"Hasła są szyfrowane na konto Windows, które je zapisało, a wsad działa teraz na koncie \"{Environment.UserName}\". " +
                    "Sprawdź w Harmonogramie Windows, czy zadanie jest uruchamiane na TYM SAMYM koncie, na którym skonfigurowano profil, i czy w zakładce „Ogólne” nie zaznaczono opcji „Nie przechowuj hasła…” — przy niej Windows startuje zadanie bez dostępu do haseł. " +
                    "Zalecane ustawienie: „Uruchom niezależnie od tego, czy użytkownik jest zalogowany” z podanym hasłem konta.");
        }

        private void SprawdzBramkeLicencji()
        {
            // Tryb wsadowy nie działa w trybie demo i wymaga aktywnej licencji All Inclusive.

            // Świeży odczyt stanu licencji
            StanLicencji stan = UstawieniaGlobalne.OdswiezStanLicencji(
                _profil.Licencja_NIP, _profil.Licencja_Klucz,
                null, 2, false);

            // The demo flag is read after the fresh refresh above, so it reflects the license
            // state at this moment.
            if (UstawieniaGlobalne.Demo)
                throw new BladKrytycznyWsadu("Tryb wsadowy wymaga aktywnej licencji — program działałby w trybie demo. " + UstawieniaGlobalne.OpisPowoduDemo());

            String nip = (_profil?.Licencja_NIP ?? "").Trim();
            // A missing AllIn status is replaced by a default StatusLicencji, and its Wazna flag
            // decides like any other status.
            StatusLicencji a = stan.AllIn ?? new StatusLicencji();
            if (!a.Wazna)
            {
                String powod;

                // Reasons are chosen in order: download failure, blocked, expired, and otherwise
                // "not found for this NIP"; only the first matching one is reported.
                if (a.BladPobrania)
                {
                    powod = "nie udało się pobrać danych licencji All Inclusive (problem z połączeniem, firewall/proxy lub serwer licencji chwilowo niedostępny) — jeżeli posiadasz aktywny pakiet, sprawdź status licencji w oknie programu"
                            + (String.IsNullOrEmpty(a.BladPobraniaOpis) ? "" : ". Szczegóły: " + a.BladPobraniaOpis);
                }
                else if (a.Zablokowana)
                {
                    powod = "licencja All Inclusive jest zablokowana" + (String.IsNullOrEmpty(a.Powod) ? "" : " — " + a.Powod);
                }
                else if (a.Wygasla)
                {
                    // The expiry date is added only when WaznaDo has a value and is formatted as
                    // yyyy-MM-dd.
                    powod = "licencja All Inclusive wygasła" + (a.WaznaDo != null ? " (ważna do " + a.WaznaDo.Value.ToString("yyyy-MM-dd") + ")" : "");
                }
                else
                {
                    powod = $"nie odnaleziono licencji All Inclusive dla NIP {nip}. Szczegóły pakietu: {UstawieniaGlobalne.LinkAllInclusive}";
                }

                throw new BladKrytycznyWsadu("Tryb wsadowy (uruchamianie z Harmonogramu Windows) wymaga aktywnej licencji All Inclusive — " + powod + ".");
            }

            _log.Loguj("Licencja podstawowa oraz All Inclusive — aktywne.", ERodzajInfo.Sukces);
        }

        // ==================================================================
        //   Sfera, NIP, licencja i log uruchomienia
        // ==================================================================

        private void UruchomSfereIZwalidujNip()
        {
            _log.Loguj("Uruchamianie Sfery Subiekta GT (to może chwilę potrwać)...", ERodzajInfo.Zwykly);

            // The session id and the list of already running ERP processes are stored in fields
            // for the document watchdog and also kept as locals passed to the start watchdog.
            Int32 sesja = _sesja = Process.GetCurrentProcess().SessionId;
            // PIDs captured here are never killed by ZamknijWlasnegoSubiekta, so an ERP instance a
            // user already had open is left alone.
            HashSet<Int32> subiektyPrzed = _subiektyPrzed = new HashSet<Int32>(ProcesySubiekta(sesja).Select(p => p.Id));
            DateTime startSfery = _startSfery = DateTime.Now;
            // The state and the "returned" flag are reset before the timer is armed, so the
            // watchdog always sees a fresh start.
            _stanStartuSfery = STAN_START_TRWA;
            _startSferyWrocil = false;

            // One-shot timer: the due time is LIMIT_STARTU_SFERY_SEKUND and the period is
            // infinite. Disposing it at the end of the using block stops a pending firing, but a
            // callback that already started keeps running.
            using (var strażnikStartu = new Timer(_ => StraznikStartuSfery(sesja, subiektyPrzed, startSfery),
                       null, TimeSpan.FromSeconds(LIMIT_STARTU_SFERY_SEKUND), Timeout.InfiniteTimeSpan))
            {
            Exception? bladSubiekta = null;
            Boolean wynikUstawiony = false;

            // The start call's exception is caught and held, because whether it counts depends on
            // who wins the state race below.
            try
            {
                SferaService.Uruchom(
                    false,
                    _profil.MSSQL_Adres,
                    _profil.ERP_Podmiot,
                    _profil.MSSQL_Autentykacja,
                    _profil.MSSQL_User,
                    _profil.MSSQL_Password,
                    _profil.ERP_Operator,
                    _profil.ERP_Haslo);
            }
            catch (Exception ex)
            {
                bladSubiekta = ex;
            }
            finally
            {
                // Wynik uruchomienia ważny tylko jeśli strażnik nie przejął startu.
                lock (_blokadaStartuSfery)
                {
                    // If the state is still "running", it becomes "finished" and this thread owns
                    // the result; if the watchdog already moved it to 2, the result is void.
                    // _startSferyWrocil is set in the same lock the watchdog uses for its
                    // decision.
                    wynikUstawiony = Interlocked.CompareExchange(ref _stanStartuSfery, STAN_START_ZAKONCZONY, STAN_START_TRWA) == STAN_START_TRWA;
                    _startSferyWrocil = true;
                }
            }

            // This branch runs after the watchdog took over. If the watchdog is ending the
            // process, this thread sleeps forever and waits for Environment.Exit, so only one
            // report is sent.
            if (!wynikUstawiony)
            {
                // Strażnik przejął start. Jeżeli sam kończy proces, ten wątek czeka na Environment.Exit —
                // wyjątek zdublowałby błąd krytyczny i raport.
                if (_straznikKonczyProces)
                    Thread.Sleep(Timeout.Infinite);
                // The watchdog took over but gave up ending the process, because the start call
                // returned within its 30-second wait. This thread then reports the hang, adding
                // the start call's own message when there is one.
                throw new BladKrytycznyWsadu(
                    KomunikatZawieszonegoStartu() + " i został przerwany." +
                    (bladSubiekta != null ? " (Subiekt: " + bladSubiekta.Message.Trim() + ")" : ""),
                    bladSubiekta);
            }

            // Wynik (także błąd Sfery) znany przed końcem czasu czekania — strażnik nic nie zrobi.
            if (bladSubiekta != null)
                throw new BladKrytycznyWsadu(OpisBleduStartuSfery(bladSubiekta.Message), bladSubiekta);
            }
            _log.Loguj($"Sfera uruchomiona, operator \"{_profil.ERP_Operator}\" zalogowany.", ERodzajInfo.Sukces);

            // Bezpieczeństwo: nie wysyłamy dokumentów z innej firmy niż ta, na którą jest
            // wystawiona licencja. Porównanie NIP podmiotu z NIP licencji
            String nipLicencji = (_profil?.Licencja_NIP ?? "").Trim();
            // The NIP is read from the open session and compared with the license NIP; a mismatch
            // stops the run before any document is fetched.
            String nipPodmiotu = SferaService.PobierzNipPodmiotu();
            if (!UstawieniaGlobalne.NipZgodny(nipLicencji, nipPodmiotu))
                throw new BladKrytycznyWsadu(
                    $"Niezgodność numerów NIP — uruchomienie zablokowane. Licencja przypisana jest do NIP: {nipLicencji}, " +
                    $"a wybrany w profilu podmiot Subiekta GT ma NIP: {(String.IsNullOrEmpty(nipPodmiotu) ? "(nie odczytano)" : nipPodmiotu)}. " +
                    "Popraw profil tak, by podmiot zgadzał się z zakupioną licencją.");
            _log.Loguj($"NIP podmiotu ({nipPodmiotu}) zgodny z NIP licencji.", ERodzajInfo.Zwykly);

            // Log uruchomienia do serwera licencji
            if (LogSerwera.WyslijLogUruchomienia(nipLicencji, nipPodmiotu, _profil.ERP_Podmiot))
                _log.Loguj("Wysłano log uruchomienia do serwera licencji.", ERodzajInfo.Zwykly);
            else
                _log.Loguj("Nie udało się wysłać logu uruchomienia do serwera licencji (bez wpływu na wysyłkę).", ERodzajInfo.Ostrzezenie);
        }

        // Opis błędu startu Sfery; przy błędzie licencji Sfery dopisuje, gdzie sprawdzić jej stan.
        private static string OpisBleduStartuSfery(string komunikatSubiekta)
        {
            // The hint is appended only when CzyBladLicencjiSfery recognises the start message as
            // a license error; otherwise the message is returned as is.
            var opis = "Nie udało się uruchomić Sfery Subiekta GT: " + komunikatSubiekta;

            if (BrakSferyWindow.CzyBladLicencjiSfery(komunikatSubiekta))
                opis += " Sfera dla Subiekta GT to licencja firmy InsERT wymagana do pracy tego programu " +
                        "— sprawdź jej stan w Subiekcie GT: Pomoc → InfoSfera (tam też aktywacja 15-dniowej wersji próbnej); odnowienie zamów u InsERT albo w zenrilor.pl.";

            return opis;
        }

        // Wątek strażnika startu Sfery: uruchamiany po LIMIT_STARTU_SFERY_SEKUND.
        private void StraznikStartuSfery(Int32 sesja, HashSet<Int32> subiektyPrzed, DateTime startSfery)
        {
            try
            {
                // Claims the start by moving the state from 0 to 2; if the start thread already
                // set 1, the watchdog does nothing.
                if (Interlocked.CompareExchange(ref _stanStartuSfery, STAN_START_PRZEJETY_PRZEZ_STRAZNIKA, STAN_START_TRWA) != STAN_START_TRWA)
                    return; // uruchomienie wróciło samo — nic do roboty

                _log.Loguj(KomunikatZawieszonegoStartu() + ". " + PODPOWIEDZ_ZAWIESZONY_START, ERodzajInfo.Blad);

                // Killing the hung ERP process may make the blocked start call return with an
                // error, which is why the watchdog waits afterwards.
                ZamknijWlasnegoSubiekta(sesja, subiektyPrzed, startSfery);

                // Po zamknięciu Subiekta czekamy do 30 s, aż wywołanie startu wróci samo.
                const Int32 czekanieNaPowrotStartuSekund = 30;
                // Polls once a second, at most 30 times, and stops early as soon as the start call
                // has returned.
                for (Int32 i = 0; i < czekanieNaPowrotStartuSekund && !_startSferyWrocil; i++)
                    Thread.Sleep(1000);
                // Under the lock the start call either has returned (its thread reports) or will
                // see _straznikKonczyProces set and wait for Environment.Exit.
                lock (_blokadaStartuSfery)
                {
                    // If the start returned, the start thread sees wynikUstawiony == false and
                    // throws the hang error itself, so the watchdog returns without reporting.
                    if (_startSferyWrocil)
                        return; // wątek startu zgłosi błąd sam

                    // Start nie wrócił — strażnik zgłasza błąd, wysyła raport i kończy proces
                    _straznikKonczyProces = true;
                }
                // This repeats what UruchomAsync does at the end of a failed run (notification,
                // critical error file, closing log line, report), because the process will exit
                // before UruchomAsync could do it.
                var alert = new BladKrytycznyWsadu(KomunikatZawieszonegoStartu() + ". " + PODPOWIEDZ_ZAWIESZONY_START);
                    _powiadomienia.Blad(alert.Message, "BŁĄD KRYTYCZNY");
                ZapiszPlikBleduKrytycznego(alert);
                _log.Loguj($"Zakończono tryb wsadowy (kod wyjścia {KOD_BLAD_KRYTYCZNY}, czas {(DateTime.Now - _start):hh\\:mm\\:ss}).", ERodzajInfo.Naglowek);
                WyslijRaport(alert, wynik: null, kod: KOD_BLAD_KRYTYCZNY);
            }
            catch (Exception ex)
            {
                // Even if the watchdog itself fails, the process is still ended when the start
                // call has not returned, so the run cannot hang forever.
                try { _log.Loguj("Strażnik startu Sfery: " + ex.GetType().Name + ": " + ex.Message, ERodzajInfo.Blad); }
                catch { }
                lock (_blokadaStartuSfery)
                    if (!_startSferyWrocil)
                        _straznikKonczyProces = true;
            }
            finally
            {
                // Environment.Exit runs from finally only when the flag was set, both after a
                // normal takeover and after a watchdog failure.
                if (_straznikKonczyProces)
                    Environment.Exit(KOD_BLAD_KRYTYCZNY);
            }
        }

        // Zamyka WŁASNE, nowe procesy Subiekta GT tej sesji: uruchomione po starcie Sfery, nie działające
        // przed przebiegiem; rozpoznane po procesie-rodzicu, a gdy go nie da się odczytać — po tytule okna.
        private Int32 ZamknijWlasnegoSubiekta(Int32 sesja, HashSet<Int32> subiektyPrzed, DateTime startSfery)
        {
            Int32 zamkniete = 0;
            Int32 mojPid = Process.GetCurrentProcess().Id;

            foreach (Process p in ProcesySubiekta(sesja))
            {
                try
                {
                    // A process that already existed before the start is skipped even if it
                    // matches every other rule.
                    if (subiektyPrzed.Contains(p.Id)) continue;     // działał przed wsadem — nieruszony

                    if (p.StartTime < startSfery.AddSeconds(-5)) continue; // zaczął się przed wsadem — nie nasz
                    String tytul = (p.MainWindowTitle ?? "").Trim();
                    Int32 rodzic = PidRodzica(p);
                    Boolean nasz;
                    // A readable parent PID decides alone; the title rules are used only when
                    // PidRodzica returns 0.
                    if (rodzic > 0)
                        nasz = rodzic == mojPid;
                    else
                    {
                        Boolean pustyLubOgolny = tytul.Length == 0 || tytul.Equals("Subiekt GT", StringComparison.OrdinalIgnoreCase);
                        // The title matches when it starts with the profile's ERP_Podmiot followed
                        // by " na serwerze ", or when it is empty or generic and the process
                        // started no later than 60 s after the session start.
                        nasz = tytul.StartsWith(_profil.ERP_Podmiot + " na serwerze ", StringComparison.OrdinalIgnoreCase)
                            || (pustyLubOgolny && p.StartTime <= startSfery.AddSeconds(60));
                    }
                    if (!nasz) continue;

                    _log.Loguj($"Zamykam zawieszony proces Subiekta GT (PID {p.Id}, okno „{tytul}”).", ERodzajInfo.Ostrzezenie);
                    p.Kill();
                    zamkniete++;
                }
                catch (Exception ex)
                {
                    _log.Loguj($"Nie udało się zamknąć procesu Subiekta GT (PID {p.Id}): {ex.Message}", ERodzajInfo.Ostrzezenie);
                }
            }

            // The warning tells the operator to end a leftover process by hand when none was found
            // to kill.
            if (zamkniete == 0)
                _log.Loguj("Nie znaleziono procesu Subiekta GT uruchomionego przez ten przebieg — jeśli w Menedżerze zadań został zawieszony Subiekt, zakończ go ręcznie (zajmuje stanowisko licencji).", ERodzajInfo.Ostrzezenie);

            return zamkniete;
        }

        // Struktura dla NtQueryInformationProcess (ProcessBasicInformation)
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            /// <summary>
            /// Six pointer-sized fields in sequence, matching the native PROCESS_BASIC_INFORMATION
            /// layout; InheritedFromUniqueProcessId holds the parent PID.
            /// </summary>
            public IntPtr Reserved1, PebBaseAddress, Reserved2_0, Reserved2_1, UniqueProcessId, InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern Int32 NtQueryInformationProcess(IntPtr processHandle, Int32 processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation, Int32 processInformationLength, out Int32 returnLength);

        // PID procesu-rodzica; 0, gdy nie udało się go odczytać.
        private Int32 PidRodzica(Process p)
        {
            try
            {
                var informacja = new PROCESS_BASIC_INFORMATION();
                // Class 0 is ProcessBasicInformation; a status other than zero (STATUS_SUCCESS)
                // means the call failed, and the code then falls back to window-title matching.
                Int32 status = NtQueryInformationProcess(p.Handle, 0 /* ProcessBasicInformation */, ref informacja,
                    Marshal.SizeOf(informacja), out _);
                if (status != 0)
                {
                    _log.Loguj($"Nie udało się odczytać rodzica procesu Subiekt (PID {p.Id}): NtQueryInformationProcess zwrócił 0x{status:X8} — rozpoznaję po tytule okna.", ERodzajInfo.Ostrzezenie);
                    return 0;
                }
                // Returns the parent PID as an Int32; any exception, such as being denied the
                // process handle, gives 0 so the caller uses the title rules.
                return informacja.InheritedFromUniqueProcessId.ToInt32();
            }
            catch (Exception ex)
            {
                try { _log.Loguj($"Nie udało się odczytać rodzica procesu Subiekt (PID {p.Id}): {ex.GetType().Name}: {ex.Message} — rozpoznaję po tytule okna.", ERodzajInfo.Ostrzezenie); }
                catch { }
                return 0;
            }
        }

        // Procesy Subiekta GT w podanej sesji Windows.

        private List<Process> ProcesySubiekta(Int32 sesja)
        {
            var lista = new List<Process>();
            try
            {
                foreach (Process p in Process.GetProcessesByName("Subiekt"))
                {
                    // Processes from other sessions are disposed at once; one whose SessionId
                    // cannot be read is silently skipped.
                    try { if (p.SessionId == sesja) lista.Add(p); else p.Dispose(); }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                // If the process list cannot be read at all, an empty list is returned, so the
                // kill routine finds nothing and logs its "none found" warning.
                try { _log.Loguj($"Nie udało się odczytać listy procesów Subiekta GT: {ex.Message}", ERodzajInfo.Ostrzezenie); }
                catch { }
            }
            return lista;
        }

        // ==================================================================
        //   Wysyłka
        // ==================================================================

        private List<DokumentInfo> PobierzDokumenty(MonitorService serwis)
        {
            // Each action reads its own day thresholds from the profile; the second reminder needs
            // both the first reminder's days past due and the days since the first reminder.
            switch (_akcja)
            {
                case AKCJA_PRZYPOMNIENIA:
                    _log.Loguj($"Pobieranie dokumentów z terminem płatności za {_profil.Reminders_DaysBeforeDue} dni...", ERodzajInfo.Zwykly);
                    return serwis.PobierzPrzypomnienia(_profil.Reminders_DaysBeforeDue, true);
                case AKCJA_MONIT1:
                    _log.Loguj($"Pobieranie dokumentów przeterminowanych o co najmniej {_profil.Monit1_DaysPastDue} dni (Monit 1)...", ERodzajInfo.Zwykly);
                    return serwis.PobierzMonity1(_profil.Monit1_DaysPastDue);
                case AKCJA_MONIT2:
                    _log.Loguj($"Pobieranie dokumentów do drugiego monitu (Monit 1 wysłany co najmniej {_profil.Monit2_DniOdMonitu1} dni temu, brak wpłaty)...", ERodzajInfo.Zwykly);
                    return serwis.PobierzMonity2(_profil.Monit1_DaysPastDue, _profil.Monit2_DniOdMonitu1);
                // WczytajUstawieniaIProfil already rejected unknown actions, so this branch should
                // not be reached; it throws instead of returning an empty list.
                default:
                    throw new BladKrytycznyWsadu($"Nieznana akcja wsadowa: \"{_akcja}\".");
            }
        }

        // Limit czasu na jeden dokument (parametr -limit-dokumentu w sekundach, domyślnie LIMIT_DOKUMENTU_SEKUND).

        private Int32 LimitDokumentuSekund()
        {
            const Int32 wartoscDomyslna = LIMIT_DOKUMENTU_SEKUND;
            String surowy = Wartosc("-limit-dokumentu").Trim();
            Int32 wartosc;
            // Empty, non-numeric, zero or negative values fall back to the default: "120" gives
            // 120, while "abc" or "0" give 900.
            if (surowy.Length <= 0 || !Int32.TryParse(surowy, out wartosc) || wartosc <= 0)
                return wartoscDomyslna;
            return wartosc;
        }

        private async Task<WynikWysylki> WyslijZeStraznikiemDokumentu(MonitorService serwis,
            List<DokumentInfo> dokumenty, ParametryWysylki parametry)
        {
            // The token lets the document watchdog ask the send loop to stop; the source is
            // disposed only after the send task has finished.
            using (var anulowanie = new CancellationTokenSource())
            {
                CancellationToken token = anulowanie.Token;
                // The send runs on a thread-pool thread so this method can keep the watchdog timer
                // alive while awaiting it; exceptions from Wyslij surface at the await and reach
                // UruchomAsync's catch.
                Task<WynikWysylki> zadanie = Task.Run(
                    () => serwis.Wyslij(dokumenty, parametry, null, token));

                Int32 limitDok = LimitDokumentuSekund();
                // The check interval is the limit clamped to 1..30 seconds: a limit of 900 checks
                // every 30 s, a limit of 10 every 10 s, so an overrun is noticed at most one
                // interval late.
                Int32 krok = Math.Max(1, Math.Min(30, limitDok));
                using (new Timer(_ => StraznikDokumentu(zadanie, anulowanie, limitDok), null,
                    TimeSpan.FromSeconds(krok), TimeSpan.FromSeconds(krok)))
                {
                    // The timer is disposed as soon as the await returns, so no further checks
                    // start after the send finishes.
                    return await zadanie.ConfigureAwait(true);
                }
            }
        }

        private void StraznikDokumentu(Task<WynikWysylki> zadanie, CancellationTokenSource anulowanie, Int32 limitSekund)
        {
            try
            {
                // Each timer tick first checks whether the send already finished; only a
                // still-running send can trigger the watchdog.
                if (zadanie.IsCompleted)
                    return; // przebieg zakończył się sam

                // The current document's processing time comes from static MonitorService state;
                // null means no document is in progress, so nothing happens.
                TimeSpan? czas = MonitorService.CzasBiezacegoDokumentu;
                if (czas == null || czas.Value.TotalSeconds < limitSekund)
                    return;

                // Only the first tick that crosses the limit proceeds; later ticks, which can fire
                // while this one waits up to 60 s, return here.
                if (Interlocked.CompareExchange(ref _straznikDokumentuZadzialal, 1, 0) != 0)
                    return;

                String dok = MonitorService.NumerBiezacegoDokumentu;
                _log.Loguj($"Dokument {dok} jest przetwarzany od {(Int32)czas.Value.TotalSeconds} s — przekroczono limit {limitSekund} s na jeden dokument. Najczęstsza przyczyna: Subiekt GT albo sterownik drukarki (PDF) pokazał okno wymagające odpowiedzi, a w trybie wsadowym nie ma kto go zamknąć. Przerywam przebieg; dokumenty, które nie zostały wysłane, pójdą w następnym uruchomieniu. Uruchom Subiekta GT ręcznie na tym podmiocie, wydrukuj ten dokument do PDF i zamknij pokazane komunikaty.", ERodzajInfo.Blad);

                // Najpierw anulowanie pętli wysyłki
                try { anulowanie.Cancel(); }
                catch { }

                ZamknijWlasnegoSubiekta(_sesja, _subiektyPrzed, _startSfery);

                // Do 60 s na samodzielne zakończenie pętli wysyłki
                if (zadanie.Wait(TimeSpan.FromSeconds(60)))
                    return;

                // Pętla wysyłki nie zakończyła się — strażnik zgłasza błąd, wysyła raport i kończy proces
                _straznikKonczyProces = true;

                // As in the start watchdog, the whole end-of-run reporting is done here because
                // Environment.Exit in the finally block stops the process before UruchomAsync
                // returns.
                var alert = new BladKrytycznyWsadu(
                    $"Przebieg przerwany przez strażnika dokumentu: {dok} przetwarzany dłużej niż {limitSekund} s, a pętla wysyłki nie zakończyła się po zamknięciu Subiekta. Dokumenty niewysłane pójdą w następnym uruchomieniu.");
                _powiadomienia.Blad(alert.Message, "BŁĄD KRYTYCZNY");
                ZapiszPlikBleduKrytycznego(alert);
                _log.Loguj($"Zakończono tryb wsadowy (kod wyjścia {KOD_BLAD_KRYTYCZNY}, czas {(DateTime.Now - _start):hh\\:mm\\:ss}).", ERodzajInfo.Naglowek);
                WyslijRaport(alert, wynik: null, kod: KOD_BLAD_KRYTYCZNY);
            }
            catch (Exception ex)
            {
                try { _log.Loguj("Strażnik dokumentu: " + ex.GetType().Name + ": " + ex.Message, ERodzajInfo.Blad); }
                catch { }
            }
            finally
            {
                if (_straznikKonczyProces)
                    Environment.Exit(KOD_BLAD_KRYTYCZNY);
            }
        }

        /// <summary>
        /// Minutes come from integer division: 300 / 60 gives "5 min".
        /// </summary>
        private static String KomunikatZawieszonegoStartu()
            => "Nie udało się uruchomić Sfery Subiekta GT — start nie zakończył się w ciągu " + LIMIT_STARTU_SFERY_SEKUND / 60 + " min";

        private Boolean CzyAkcjaProfiluWolna()
        {
            try
            {
                // Any failure while checking the lock is treated as critical, so the run stops
                // instead of risking a second send of the same messages.
                return BlokadaAkcji.CzyWolna(_nazwaProfilu, _akcja);
            }
            catch (Exception ex)
            {
                throw new BladKrytycznyWsadu("Nie udało się sprawdzić blokady wysyłki dla profilu \"" + _nazwaProfilu + "\": " + ex.Message + ". Przerwano, żeby nie zdublować wysyłki.", ex);
            }
        }

        // ==================================================================
        //   Raport e-mail i log na dysk
        // ==================================================================

        /// <summary>
        /// Wysyła e-mail HTML z podsumowaniem przebiegu i logiem w załączniku, jeżeli w profilu włączono
        /// wysyłanie raportu i podano adres administratora (w trybie „tylko błędy” — tylko gdy były błędy).
        /// </summary>
        private void WyslijRaport(Exception? bladKrytyczny, WynikWysylki? wynik, Int32 kod)
        {
            // The profile may be null when loading failed; ProfilDoRaportu then tries the active
            // profile.
            Profil? profil = ProfilDoRaportu();

            if (profil == null)
            {
                _log.Loguj("Nie ma jak wysłać raportu — nie wczytano profilu z kontem SMTP.", ERodzajInfo.Ostrzezenie);
                return;
            }

            if (!profil.Logi_WysylajRaport)
            {
                _log.Loguj("Wysyłka raportu z trybu wsadowego jest wyłączona w profilu — pomijam (log zapisany w pliku).", ERodzajInfo.Zwykly);
                return;
            }

            String adres = (profil.Logi_AdresAdmina ?? "").Trim();
            if (String.IsNullOrWhiteSpace(adres))
            {
                _log.Loguj("Wysyłka raportu włączona, ale nie podano adresu administratora — pomijam.", ERodzajInfo.Ostrzezenie);
                return;
            }

            // Errors count from three sources: a critical exception, an error entry in the log
            // buffer, or non-zero error counters in the send result.
            Boolean bylyBledy = bladKrytyczny != null || _bufor.BylyBledy ||
                                (wynik != null && (wynik.Bledy > 0 || wynik.BledyZnacznika > 0));

            // In "errors only" mode a clean run sends nothing; other modes report every run that
            // passes the checks above.
            if (profil.Logi_Tryb == ETrybRaportu.TylkoBledy && !bylyBledy)
            {
                _log.Loguj("Bez błędów, a raport ustawiony na „tylko błędy” — nie wysyłam.", ERodzajInfo.Zwykly);
                return;
            }

            try
            {
                // Subject priority: skipped beats critical error, which beats ordinary errors,
                // which beats OK.
                var status = _pominietoJuzDziala ? "[POMINIĘTO] "
                           : bladKrytyczny != null ? "[BŁĄD KRYTYCZNY] "
                           : bylyBledy ? "[BŁĘDY] "
                           : "[OK] ";
                var temat = status + "Monitor płatności — " + OpisAkcji(_akcja) + " — profil \"" + _nazwaProfilu + "\"";

                var zalaczniki = new List<String>();
                // The log file is attached only if it exists on disk; a failed existence check
                // just leaves the report without an attachment.
                try { if (File.Exists(_plikLog.SciezkaPliku)) zalaczniki.Add(_plikLog.SciezkaPliku); }
                catch { /* log mógł nie powstać — mail wyjdzie bez załącznika */ }

                MailSender.SendMail(adres, temat, TrescRaportu(bladKrytyczny, wynik, bylyBledy), zalaczniki, null);

                // The confirmation goes only to the file log, because the buffer has already been
                // rendered into the e-mail body.
                _plikLog.Loguj($"Wysłano raport z trybu wsadowego na adres: {adres}.", ERodzajInfo.Zwykly);
            }
            catch (Exception ex)
            {
                // błąd wysyłki raportu nie może zmienić kodu wyjścia — zadanie i tak zrobiło swoją robotę
                _plikLog.Loguj($"Nie udało się wysłać raportu na adres {adres}: {ex.Message}", ERodzajInfo.Blad);
            }
        }

        // Profil do wysłania raportu: wczytany profil wsadu, a gdy go nie ma — aktywny profil
        // z włączonym raportem i podanym adresem administratora.

        private Profil? ProfilDoRaportu()
        {
            // The run's own profile is preferred; the active profile is used only when it has the
            // report switched on and an administrator address set.
            if (_profil != null) return _profil;
            try
            {
                Profil? aktywny = UIManager.Ustawienia?.Aktywny;
                if (aktywny != null && aktywny.Logi_WysylajRaport && !String.IsNullOrWhiteSpace(aktywny.Logi_AdresAdmina))
                {
                    _log.Loguj($"Raport wysyłany kontem profilu aktywnego (\"{aktywny.NazwaProfilu}\"), bo profilu \"{_nazwaProfilu}\" nie udało się wczytać.", ERodzajInfo.Zwykly);
                    return aktywny;
                }
            }
            catch { /* bez profilu raport nie zostanie wysłany — tylko log */ }
            return null;
        }

        private String TrescRaportu(Exception? bladKrytyczny, WynikWysylki? wynik, Boolean bylyBledy)
        {
            // Both the label and the value are escaped, so profile names or error texts with "<"
            // or "&" cannot break the table markup.
            Func<String, String, String> wiersz = (etykieta, wartosc) =>
                $"<tr><td style=\"padding:2px 12px 2px 0; color:#666;\">{Esc(etykieta)}</td><td style=\"padding:2px 0;\"><b>{Esc(wartosc)}</b></td></tr>";

            var sb = new StringBuilder();
            sb.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif; font-size:14px; color:#333;\">");
            sb.Append("<p style=\"font-size:16px; margin:0 0 12px 0;\"><b>Monitor płatności</b> — raport z uruchomienia w tle</p>");
            sb.Append("<table style=\"border-collapse:collapse; font-size:13px;\">");
            sb.Append(wiersz("Profil:", _nazwaProfilu));
            sb.Append(wiersz("Akcja:", OpisAkcji(_akcja)));
            // The company row falls back to "(nie wczytano)" when the run stopped before the
            // profile was loaded.
            sb.Append(wiersz("Podmiot GT:", _profil != null ? _profil.ERP_Podmiot : "(nie wczytano)"));
            sb.Append(wiersz("Uruchomiono:", _start.ToString("yyyy-MM-dd HH:mm:ss")));
            sb.Append(wiersz("Zakończono:", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            sb.Append(wiersz("Komputer:", Environment.MachineName));
            sb.Append(wiersz("Wynik:", wynik != null ? wynik.ToString() : "operacja nie została wykonana"));
            sb.Append("</table>");

            // Only one highlighted box is added, in the same priority as the subject: skipped,
            // then critical error, then ordinary errors.
            if (_pominietoJuzDziala)
            {
                sb.Append("<div style=\"margin:16px 0; padding:12px; background:#fff5f5; border-left:4px solid #d30505;\">");
                sb.Append("<b style=\"color:#d30505;\">Ten przebieg został POMINIĘTY — nic nie wysłano.</b><br>");
                sb.Append("Ta akcja dla tego profilu już działała, więc kolejne uruchomienie zostało wstrzymane, aby te same "
                          + "wiadomości nie poszły dwa razy. Jeśli powtarza się to codziennie, sprawdź, czy poprzedni przebieg nie "
                          + "zawiesił się oraz czy zadania w Harmonogramie nie nachodzą na siebie.");
                sb.Append("</div>");
            }
            else if (bladKrytyczny != null)
            {
                sb.Append("<div style=\"margin:16px 0; padding:12px; background:#fff5f5; border-left:4px solid #d30505;\">");
                sb.Append("<b style=\"color:#d30505;\">Zaplanowane zadanie NIE zostało wykonane.</b><br>");
                sb.Append(Esc(bladKrytyczny.Message));
                sb.Append("</div>");
            }
            else if (bylyBledy)
            {
                sb.Append("<div style=\"margin:16px 0; padding:12px; background:#fffcf5; border-left:4px solid #f68a00;\">");
                sb.Append("Operacja zakończona, ale wystąpiły błędy — szczegóły w logu poniżej.");
                sb.Append("</div>");
            }

            sb.Append("<p style=\"margin:16px 0 4px 0; color:#666;\">Log z tego uruchomienia (pełny log w załączniku):</p>");
            sb.Append("<pre style=\"font-family:Consolas,monospace; font-size:12px; background:#f8f8f8; border:1px solid #eee; padding:10px; white-space:pre-wrap;\">");
            // The whole buffered log of this run is embedded escaped inside a pre block; the full
            // file goes along as an attachment.
            sb.Append(Esc(_bufor.Tekst()));
            sb.Append("</pre>");
            sb.Append("<p style=\"color:#888; font-size:11px; margin-top:16px;\">Wiadomość wygenerowana automatycznie przez dodatek Monitor płatności (ZENRILOR) " + Esc(UstawieniaGlobalne.Wersja) + ".</p>");
            sb.Append("</div>");
            return sb.ToString();
        }

        // ==================================================================
        //   Pomocnicze
        // ==================================================================

        private void ZapiszPlikBleduKrytycznego(Exception ex)
        {
            try
            {
                // File name pattern: blad_krytyczny_<safe name up to 40 chars>_<8-char
                // hash>_<action>.log in the settings folder. WriteAllText overwrites it, so only
                // the latest critical error for each profile and action is kept.
                String plik = Path.Combine(UstawieniaGlobalne.FolderUstawienUI,
                    "blad_krytyczny_" + BezpiecznaNazwa(_nazwaProfilu, 40) + "_" + SkrotProfilu(_nazwaProfilu) + "_" + CzescAkcji(_akcja) + ".log");
                File.WriteAllText(plik,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Profil: \"{_nazwaProfilu}\", akcja: \"{_akcja}\"" + Environment.NewLine +
                    ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace,
                    Encoding.UTF8);
            }
            catch
            {
                /* samo zapisanie pliku błędu nie może ukryć oryginalnej przyczyny w powiadomieniu */
            }
        }

        /// <summary>
        /// A missing key and a null value both yield an empty string, so callers can call Trim
        /// without a null check.
        /// </summary>
        private String Wartosc(String klucz) => _args.TryGetValue(klucz, out var v) ? (v ?? "") : "";

        /// <summary>
        /// Only &amp;, &lt; and &gt; are replaced, and &amp; goes first so the entities added later
        /// are not escaped again: "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c".
        /// </summary>
        private static String Esc(String s) =>
            (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>Dozwolone wartości parametru -akcja.</summary>
        public static readonly String[] Akcje = { AKCJA_PRZYPOMNIENIA, AKCJA_MONIT1, AKCJA_MONIT2 };

        /// <summary>
        /// Bezpieczny fragment nazwy do nazwy pliku: znaki niedozwolone w nazwie pliku i spacje
        /// zamienia na '_', przycina do podanej długości.
        /// </summary>
        public static String BezpiecznaNazwa(String? nazwa, Int32 maksDlugosc = 200)
        {
            // Blank or null names become "bez_profilu", so file names never have an empty segment.
            if (String.IsNullOrWhiteSpace(nazwa))
                return "bez_profilu";

            Char[] zabronione = Path.GetInvalidFileNameChars();
            // Each invalid file-name character and each space becomes '_': "Firma A/B" becomes
            // "Firma_A_B". The result is cut to maksDlugosc characters.
            var czysta = new String(nazwa!.Trim()
                .Select(c => zabronione.Contains(c) || c == ' ' ? '_' : c)
                .ToArray());
            return czysta.Length <= maksDlugosc ? czysta : czysta.Substring(0, maksDlugosc);
        }

        /// <summary>Krótki skrót nazwy profilu (pierwsze 4 bajty SHA-256 z nazwy bez wielkości liter), rozróżnia profile o podobnych nazwach plików.</summary>
        public static String SkrotProfilu(String? nazwaProfilu)
        {
            // The name is trimmed and lower-cased before hashing, so " Firma " and "firma" give
            // the same value; null is treated as an empty string.
            String? standard = (nazwaProfilu ?? "").Trim().ToLowerInvariant();
            using (var sha256 = SHA256.Create())
            {
                Byte[] skrot = sha256.ComputeHash(Encoding.UTF8.GetBytes(standard));
                // BitConverter renders the first 4 bytes as uppercase hex pairs separated by '-',
                // and removing the separators leaves 8 characters.
                return BitConverter.ToString(skrot, 0, 4).Replace("-", "");
            }
        }

        /// <summary>
        /// Prefiks nazwy pliku logu przebiegu.
        /// </summary>
        public static String PrefiksLogu(String? nazwaProfilu, String? akcja)
            => "wsad_" + BezpiecznaNazwa(nazwaProfilu, 40) + "_" + SkrotProfilu(nazwaProfilu)
             + "_" + CzescAkcji(akcja);

        private static String CzescAkcji(String? akcja)
            => String.IsNullOrWhiteSpace(akcja) ? "bez_akcji" : BezpiecznaNazwa((akcja ?? "").Trim().ToLowerInvariant(), 20);

        /// <summary>
        /// Ścieżka pliku wykonywalnego programu; pusta, gdy nie da się jej odczytać.
        /// </summary>
        public static String SciezkaExe()
        {
            // Any exception while reading the assembly location gives an empty string.
            try { return Assembly.GetExecutingAssembly().Location ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Argumenty wiersza poleceń trybu wsadowego dla profilu i akcji.
        /// </summary>
        public static String ArgumentyWsadu(String nazwaProfilu, String akcja)
            => $"-profil \"{ArgumentWiersza(nazwaProfilu)}\" -akcja \"{ArgumentWiersza(akcja)}\"";

        // Zabezpiecza cudzysłowy i ukośniki przed nimi, żeby wartość pozostała jednym argumentem.
        private static String ArgumentWiersza(String? wartosc)
        {
            var sb = new StringBuilder();
            Int32 ukosniki = 0;
            foreach (Char c in wartosc ?? "")
            {
                // Backslashes are only counted at first, because how many to write depends on the
                // character that follows them.
                if (c == '\\') { ukosniki++; continue; }
                sb.Append('\\', c == '"' ? ukosniki * 2 + 1 : ukosniki);
                ukosniki = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled because the caller puts a closing quote after the
            // value: C:\dir\ becomes C:\dir\\, so the quote is not escaped.
            sb.Append('\\', ukosniki * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Pełne polecenie (ścieżka programu + argumenty) do zadania w Harmonogramie Windows.
        /// </summary>
        public static String PolecenieWsadu(String nazwaProfilu, String akcja)
            => $"\"{SciezkaExe()}\" {ArgumentyWsadu(nazwaProfilu, akcja)}";
    }
}
