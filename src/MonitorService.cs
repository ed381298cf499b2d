/*
 * Finds unsettled Subiekt GT invoices whose payment is due soon or overdue. For each one it prints
 * the invoice to PDF, emails it with a message built from a template, and stores the send time in
 * a Date-type custom field on the document. The three actions (reminder, monit 1, monit 2) differ
 * only in the ParametryWysylki built from the profile: templates, exception list, lock key and
 * custom-field name. Callers fetch a list with PobierzPrzypomnienia, PobierzMonity1 or
 * PobierzMonity2, then pass it to Wyslij with the matching parameters. Wyslij takes a per-profile
 * action lock and runs a send loop with license, demo-limit, SMTP-failure and anti-spam checks.
 * The number and start time of the document being sent sit in static fields, read through static
 * properties.
 */
using ADODB;
using InsERT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using zensatia.Serwis;
using static zensatia.ZapytaniaSqlService;
using MailKit.Net.Smtp;
using MailKit.Security;
using GTHResultTlumacz;
using System.IO;
using zensatia.UI_UserSettings;
using System.Threading;


namespace zensatia
{
    /// <summary>
    /// Przypomnienia o zbliżającym się terminie płatności i wezwania do
    /// zapłaty (monit 1 i monit 2) dla nierozliczonych faktur z Subiekta GT:
    /// wyszukiwanie dokumentów, wydruk faktury do PDF, wysyłka e-mailem i
    /// zapisanie daty wysyłki w polu własnym dokumentu typu „Data”.
    /// Znaczniki w temacie i treści: &lt;&lt;Numer&gt;&gt;, &lt;&lt;DataWystawienia&gt;&gt;,
    /// &lt;&lt;TerminPlatnosci&gt;&gt;, &lt;&lt;Kwota&gt;&gt;, &lt;&lt;Waluta&gt;&gt;, &lt;&lt;Kontrahent&gt;&gt;.
    /// </summary>
    public class MonitorService
    {
        public MonitorService(UI_UserSettings.Profil profil, ILog log)
        {
            this._profil = profil;
            // A null log is replaced with a log whose delegate does nothing, so every later
            // _log.Loguj call can run without a null check.
            this._log = log ?? new AkcjaLog(delegate(string s, ERodzajInfo r) { });
        }

        private readonly UI_UserSettings.Profil _profil;
        private readonly ILog _log;

        /// <summary>
        /// The send loop stops after this many SMTP timeouts in a row. Any successful send, or any
        /// error that is not a timeout, resets the streak.
        /// </summary>
        public const int LIMIT_TIMEOUTOW_SMTP = 10;
        /// <summary>
        /// The send loop stops after this many SMTP login or sender refusals in a row. A successful
        /// send or a different error resets this separate counter.
        /// </summary>
        public const int LIMIT_ODMOW_LOGOWANIA_SMTP = 3;

        /// <summary>
        /// Gdy <c>true</c>, a stan licencji sprawdzony tuż przed wysyłką
        /// wskazuje tryb demo, wysyłka zostaje przerwana zanim pójdzie choć
        /// jedna wiadomość. Domyślnie <c>false</c> (ostrzeżenie w logu i
        /// wysyłka idzie dalej).
        /// </summary>
        public bool PrzerwijGdyDemo { get; set; }

        /// <summary>
        /// Numer dokumentu, który jest właśnie przetwarzany przez wysyłkę.
        /// </summary>
        private static volatile string _numerBiezacegoDok = "";

        /// <summary>
        /// One static generator shared by every instance. It draws the random per-message anti-spam
        /// pause.
        /// </summary>
        private static readonly Random _rdm = new Random();

        /// <summary>
        /// Holds the DateTime.Now ticks at which the current document started, or 0 when none is in
        /// progress. It is written and read through Interlocked, so a reader on another thread
        /// never sees a torn 64-bit value.
        /// </summary>
        private static long _startBiezacegoDokTicks = 0;

        /// <summary>
        /// Czas od rozpoczęcia obsługi bieżącego dokumentu albo <c>null</c>,
        /// gdy żaden dokument nie jest przetwarzany.
        /// </summary>
        public static TimeSpan? CzasBiezacegoDokumentu
        {
            get
            {
                // A stored 0 means "no document". Any other value is rebuilt into a DateTime and
                // subtracted from the current local time.
                var start = Interlocked.Read(ref _startBiezacegoDokTicks);
                return start == 0
                    ? (TimeSpan?)null
                    : DateTime.Now - new DateTime(start);
            }
        }

        /// <summary>
        /// Only the start time is cleared after each document, so this keeps returning the last
        /// processed number once the loop has ended.
        /// </summary>
        public static string NumerBiezacegoDokumentu
            => _numerBiezacegoDok ?? "";

        // Definicje pól własnych z ostatniego pobierania monitów — do ostrzeżeń o brakującym polu.
        private List<DefinicjaPolaWlasnego> _ostatnieDefinicje =
            new List<DefinicjaPolaWlasnego>();

        #region Parametry akcji

        /// <summary>
        /// Each action maps profile templates and exceptions to three names. KluczAkcji is used as
        /// the lock key and by ParametryDlaAkcji. NazwaPolaWlasnego is the custom field that stores
        /// the send date and is checked to skip already-sent documents.
        /// </summary>
        public ParametryWysylki ParametryPrzypomnien() => new ParametryWysylki
        {
            SzablonTemat = _profil.Reminders_Subject,
            SzablonTresc = _profil.Reminders_Body,
            Wyjatki = _profil.Reminders_Exceptions,
            NazwaAkcji = "przypomnienie",
            KluczAkcji = "przypomnienia",
            NazwaPolaWlasnego = "A_Przypomnienie"
        };

        public ParametryWysylki ParametryMonit1() => new ParametryWysylki
        {
            SzablonTemat = _profil.Monit1_Subject,
            SzablonTresc = _profil.Monit1_Body,
            Wyjatki = _profil.Monit1_Exceptions,
            NazwaAkcji = "wezwanie (monit 1)",
            KluczAkcji = "monit1",
            NazwaPolaWlasnego = "A_Monit1"
        };

        public ParametryWysylki ParametryMonit2() => new ParametryWysylki
        {
            SzablonTemat = _profil.Monit2_Subject,
            SzablonTresc = _profil.Monit2_Body,
            Wyjatki = _profil.Monit2_Exceptions,
            NazwaAkcji = "wezwanie (monit 2)",
            KluczAkcji = "monit2",
            NazwaPolaWlasnego = "A_Monit2"
        };

        /// <summary>
        /// Parametry akcji po kluczu (<see cref="ParametryWysylki.KluczAkcji"/>).
        /// Nieznany klucz = wyjątek, nigdy milczące przejście na domyślną akcję.
        /// </summary>
        public ParametryWysylki ParametryDlaAkcji(string akcja)
        {
            // The key is trimmed and lower-cased first, so " Monit1 " selects monit 1. A null key
            // becomes "" and falls to the exception.
            switch ((akcja ?? "").Trim().ToLowerInvariant())
            {
                case "przypomnienia": return ParametryPrzypomnien();
                case "monit1": return ParametryMonit1();
                case "monit2": return ParametryMonit2();
                default: throw new ArgumentException($"Nieznana akcja: \"{akcja}\".");
            }
        }

        #endregion

        #region Pobieranie dokumentów

        /// <summary>
        /// A failed read degrades to an empty definitions list instead of stopping the fetch.
        /// Callers then treat every custom field as absent, and the per-document Date-type check in
        /// the send loop is skipped.
        /// </summary>
        private static List<DefinicjaPolaWlasnego> WczytajDefinicje(ILog log)
        {
            try { return PobierzDefinicjePolMonitora(); }
            catch (Exception ex)
            {
                log.Loguj($"Nie udało się odczytać definicji pól własnych z Subiekta GT: {BledySfery.Opisz(ex)}. Program działa dalej tak, jakby pól nie było (wszystkie dokumenty wracają na listę).", ERodzajInfo.Ostrzezenie);
                return new List<DefinicjaPolaWlasnego>();
            }
        }

        /// <summary>
        /// Ostrzeżenie dla każdego typu dokumentów, który nie ma pola własnego
        /// typu Data o podanej nazwie — program nie ma gdzie zapamiętać
        /// wysyłki, więc takie dokumenty wracają na listę przy każdym pobraniu.
        /// </summary>
        private static void OstrzezOBrakuPola(ILog log,
            List<DefinicjaPolaWlasnego> definicje,
            string nazwaPola,
            IEnumerable<int> typyObiektow,
            ERodzajInfo poziom)
        {
            // Distinct gives at most one warning per object type. Type 0 is ignored and produces
            // no warning.
            foreach (int typ in typyObiektow.Distinct())
            {
                if (typ == 0) continue;
                if (ZapytaniaSqlService.CzyJestPole(definicje, nazwaPola, typ))
                    continue;
                string obiekt = PoleWlasneDok.NazwaObiektuSubiekta(typ) ?? "obiekt " + typ;
                log.Loguj($"Dokumenty typu „{obiekt}” nie mają pola własnego typu Data o nazwie \"{nazwaPola}\"" +
                          " — program nie ma gdzie zapamiętać wysyłki, więc te dokumenty" +
                          " będą wracać na listę przy KAŻDYM pobraniu i pójdą ponownie. Dodaj to pole w Subiekcie GT:" +
                          " Parametry → Pola własne → obiekt „" + obiekt + "” (wymaga rozszerzenia PLUS) albo pilnuj wysyłek ręcznie.",
                    poziom);
            }
        }

        /// <summary>
        /// Dokumenty do przypomnienia z terminem płatności w przedziale
        /// [dziś + <paramref name="dniPrzedTerminem"/>; +1 dzień), a w piątek
        /// (przy <paramref name="trybPiatkowy"/>) [dziś + dniPrzedTerminem; +3 dni).
        /// </summary>
        public List<DokumentInfo> PobierzPrzypomnienia(int dniPrzedTerminem,
            bool trybPiatkowy = true,
            IProgress<Postep> postep = null,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            postep?.Report(new Postep { Etap = "Sprawdzanie pól własnych" });
            var definicje = WczytajDefinicje(_log);

            // Friday mode widens the due-date window to three days. For example, with
            // dniPrzedTerminem = 3 on a Friday, odDaty is Monday and doDaty is Thursday. On other
            // days the window spans a single day.
            bool weekend = trybPiatkowy && DateTime.Now.DayOfWeek == DayOfWeek.Friday;
            DateTime odDaty = DateTime.Today.AddDays(dniPrzedTerminem);
            DateTime doDaty = odDaty.AddDays(weekend ? 3 : 1);
            if (weekend)
                _log.Loguj("Dziś piątek — tryb weekendowy (pobieranie dla wybranego dnia oraz dwóch kolejnych).", ERodzajInfo.Zwykly);

            // Cancellation is checked only between the stages, not during the database query.
            ct.ThrowIfCancellationRequested();

            postep?.Report(new Postep { Etap = "Wyszukiwanie nierozliczonych należności" });
            // The field definitions just read are passed to the query. The missing-field warning
            // is then raised only for object types that actually appear in the result.
            var wynik = ZapytaniaSqlService.PobierzPrzypomnienia(odDaty, doDaty, definicje);
            OstrzezOBrakuPola(_log, definicje, "A_Przypomnienie",
                wynik.Select(d => d.TypObiektuPolWlasnych), ERodzajInfo.Ostrzezenie);
            return wynik;
        }

        /// <summary>
        /// Dokumenty przeterminowane o <paramref name="dniPoTerminie"/> dni,
        /// bez zapisanej daty monitu 1.
        /// </summary>
        public List<DokumentInfo> PobierzMonity1(int dniPoTerminie,
            IProgress<Postep> postep = null,
            CancellationToken ct = default)
        {
            // Passing dniOdMonitu1 = 0 sets the monit-1 reference date to today. Only documents
            // without a stored monit-1 date are kept.
            var wynik = PobierzMonity(dniPoTerminie, dniOdMonitu1: 0, postep, ct)
                .Where(d => d.Monit1 == null)
                .ToList();
            // PobierzMonity has just refreshed _ostatnieDefinicje, so this warning uses the
            // definitions from the same fetch.
            OstrzezOBrakuPola(_log, _ostatnieDefinicje, "A_Monit1",
                wynik.Select(d => d.TypObiektuPolWlasnych), ERodzajInfo.Ostrzezenie);
            return wynik;
        }

        /// <summary>
        /// Dokumenty przeterminowane o <paramref name="dniPoTerminie"/> dni,
        /// z zapisaną datą monitu 1 (liczoną względem
        /// <paramref name="dniOdMonitu1"/> dni od dziś).
        /// </summary>
        public List<DokumentInfo> PobierzMonity2(int dniPoTerminie,
            int dniOdMonitu1,
            IProgress<Postep> postep = null,
            CancellationToken ct = default)
        {
            // Only documents that already carry a monit-1 date can receive monit 2.
            var uzyskane = PobierzMonity(dniPoTerminie, dniOdMonitu1, postep, ct)
                .Where(d => d.Monit1 != null)
                .ToList();
            // Monit 2 bez pola A_Monit1 nie ma czego brać — osobny komunikat.
            if (!_ostatnieDefinicje.Any(d => d.JestData
                && string.Equals(d.Nazwa, "A_Monit1", StringComparison.OrdinalIgnoreCase)))
            {
                _log.Loguj("Podmiot nie ma pola własnego \"A_Monit1\" na fakturach sprzedaży — Monit 2" +
                    " wysyła się dopiero N dni po zapisanej dacie Monitu 1, więc bez tego pola lista jest pusta." +
                    " Dodaj pola w Subiekcie GT: Parametry → Pola własne (wymaga rozszerzenia PLUS).",
                    ERodzajInfo.Ostrzezenie);
                return uzyskane;
            }
            OstrzezOBrakuPola(_log, _ostatnieDefinicje, "A_Monit2",
                uzyskane.Select(d => d.TypObiektuPolWlasnych), ERodzajInfo.Ostrzezenie);
            return uzyskane;
        }

        /// <summary>
        /// Shared by both monit fetches. It overwrites _ostatnieDefinicje, which the callers read
        /// right after it returns.
        /// </summary>
        private List<DokumentInfo> PobierzMonity(int dniPoTerminie,
            int dniOdMonitu1,
            IProgress<Postep> postep,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            postep?.Report(new Postep { Etap = "Sprawdzanie pól własnych" });
            _ostatnieDefinicje = WczytajDefinicje(_log);

            DateTime odDatyTerminu = DateTime.Today.AddDays(-dniPoTerminie);
            // For example, with dniPoTerminie = 7 and today being the 10th, odDatyTerminu is the
            // 3rd and doDatyTerminu is the 4th.
            DateTime doDatyTerminu = odDatyTerminu.AddDays(1);
            // For example, with dniOdMonitu1 = 7 and today being the 10th, the monit-1 reference
            // date is the 3rd.
            DateTime odDatyMonitu1 = DateTime.Today.AddDays(-dniOdMonitu1);

            ct.ThrowIfCancellationRequested();
            postep?.Report(new Postep { Etap = "Wyszukiwanie przeterminowanych należności" });
            // Only the end of the due-date window and the monit-1 reference date are given to the
            // query, together with the current definitions.
            return ZapytaniaSqlService.PobierzMonity(doDatyTerminu, odDatyMonitu1, _ostatnieDefinicje);
        }

        /// <summary>
        /// Odświeża stan licencji profilu, z NIP-em podmiotu otwartego w
        /// Sferze (gdy jest uruchomiona).
        /// </summary>
        public static StanLicencji OdswiezStanLicencji(UI_UserSettings.Profil profil)
        {
            // The NIP stays empty when Sfera is not running or reading it throws. Any such
            // exception is swallowed.
            string nip = "";
            try
            {
                if (SferaService.Uruchomiona) nip = SferaService.PobierzNipPodmiotu();
            }
            catch { }

            return UstawieniaGlobalne.OdswiezStanLicencji(profil.Licencja_NIP, profil.Licencja_Klucz, nip, 2, false);
        }

        #endregion

        #region Wysyłka

        /// <summary>
        /// Wysyła wiadomości o podanych dokumentach pod blokadą akcji profilu.
        /// Brak adresu e-mail kontrahenta = pominięcie z wpisem w logu, nie
        /// przerwanie całej wysyłki. Gdy plik PDF nie powstanie, wiadomość nie
        /// idzie, a dokument nie dostaje znacznika.
        /// </summary>
        public WynikWysylki Wyslij(IList<DokumentInfo> dokumenty,
            ParametryWysylki p,
            IProgress<Postep> postep,
            CancellationToken ct)
        {
            // The using block also accepts a null lock, which is returned when locking is
            // bypassed. Dispose then runs only for a real lock.
            using (var blokada = ZajmijBlokade(p, out bool udaloSie))
            {
                // A false result means the same action of this profile is already running. Nothing
                // is sent, and the result is flagged PominietoJuzDziala.
                if (!udaloSie)
                {
                    var wynik = new WynikWysylki { PominietoJuzDziala = true };
                    _log.Loguj($"Pominięto wysyłkę ({p.NazwaAkcji}) — ta sama akcja profilu \"{_profil.NazwaProfilu}\" już trwa (inne okno" +
                        " albo zadanie z Harmonogramu). Nic nie wysłano, żeby te same wiadomości nie poszły dwa razy.",
                        ERodzajInfo.Blad);
                    return wynik;
                }
                return WyslijZBlokada(dokumenty, p, postep, ct);
            }
        }

        /// <summary>
        /// Zajmuje blokadę akcji profilu (<see cref="BlokadaAkcji"/>), żeby ta
        /// sama akcja nie poszła równolegle dwa razy. <paramref name="udaloSie"/>
        /// = <c>false</c>, gdy akcja już trwa. Bez klucza akcji albo przy błędzie
        /// blokady zwraca <c>null</c> i puszcza wysyłkę bez zabezpieczenia.
        /// </summary>
        private BlokadaAkcji ZajmijBlokade(ParametryWysylki p, out bool udaloSie)
        {
            // Without a key there is nothing to lock on. The send is allowed to proceed, and a
            // warning is logged.
            if (string.IsNullOrWhiteSpace(p.KluczAkcji))
            {
                _log.Loguj("UWAGA: akcja bez klucza blokady — wysyłka bez zabezpieczenia przed zdublowaniem.", ERodzajInfo.Ostrzezenie);
                udaloSie = true;
                return null;
            }
            try
            {
                // Zajmij returning null is taken to mean the lock is held elsewhere, so udaloSie
                // becomes false.
                var bl = BlokadaAkcji.Zajmij(_profil.NazwaProfilu, p.KluczAkcji);
                udaloSie = bl != null;
                return bl;
            }
            catch (Exception ex)
            {
                // A lock failure does not block sending. udaloSie is set to true and null is
                // returned, so the loop runs without protection.
                _log.Loguj($"Nie udało się założyć blokady akcji: {ex.Message}. Wysyłka rusza bez zabezpieczenia" +
                    " przed zdublowaniem — upewnij się, że ta sama akcja tego profilu nie działa równolegle.", ERodzajInfo.Ostrzezenie);
                udaloSie = true;
                return null;
            }
        }

        private WynikWysylki WyslijZBlokada(IList<DokumentInfo> dokumenty,
            ParametryWysylki p,
            IProgress<Postep> postep,
            CancellationToken ct)
        {
            var wynik = new WynikWysylki();
            // A null or empty list ends the run with an empty result and a warning. No
            // lock-related or license work is done.
            if (dokumenty == null || dokumenty.Count == 0)
            {
                _log.Loguj("Brak dokumentów do wysyłki.", ERodzajInfo.Ostrzezenie);
                return wynik;
            }
            if (!SferaService.Uruchomiona)
            {
                _log.Loguj("Brak połączenia z Subiektem GT — nie ma jak wydrukować faktur. Uruchom Sferę (ekran START).",
                    ERodzajInfo.Blad);
                // Without Sfera no invoice can be printed, so every document is counted as an
                // error.
                wynik.Bledy = dokumenty.Count;
                return wynik;
            }

            // Stan licencji sprawdzany tuż przed pętlą wysyłki.
            postep?.Report(new Postep { Etap = "Sprawdzanie licencji" });
            // This refresh updates the global license flags read just below. The Demo and
            // AllInclusive checks depend on it running first.
            OdswiezStanLicencji(_profil);
            if (UstawieniaGlobalne.Demo)
            {
                _log.Loguj($"Tryb DEMO. {UstawieniaGlobalne.OpisPowoduDemo()}", ERodzajInfo.Ostrzezenie);
                if (PrzerwijGdyDemo)
                {
                    wynik.PrzerwanoBrakLicencji = true;
                    _log.Loguj("Przerwano bez wysyłania — ta operacja wymaga aktywnej licencji, a stan licencji" +
                        " sprawdzony tuż przed wysyłką wskazuje tryb demo.", ERodzajInfo.Blad);
                    return wynik;
                }
            }

            // Monit 2 tylko w pakiecie All Inclusive.
            if (p.KluczAkcji == "monit2" && !UstawieniaGlobalne.AllInclusive)
            {
                wynik.PrzerwanoBrakLicencji = true;
                _log.Loguj("Przerwano bez wysyłania — Monit 2 wymaga aktywnego pakietu All Inclusive, a stan pakietu" +
                    " sprawdzony tuż przed wysyłką tego nie potwierdza. Szczegóły: "
                    + UstawieniaGlobalne.LinkAllInclusive, ERodzajInfo.Blad);
                return wynik;
            }

            // Archiwum PDF — błąd katalogu nie przerywa wysyłki.
            string archiwumPdf = null;
            // archiwumPdf stays null unless the directory exists or could be created. The
            // per-message copy further down is skipped while it is null.
            if (_profil.PdfArchiwumWlaczone)
            {
                if (string.IsNullOrWhiteSpace(_profil.PdfArchiwumKatalog))
                {
                    _log.Loguj("Archiwum PDF jest włączone, ale nie wskazano katalogu (Ustawienia → Wydruk i stopka)" +
                        " — kopie nie będą zapisywane.", ERodzajInfo.Ostrzezenie);
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(_profil.PdfArchiwumKatalog);
                        archiwumPdf = _profil.PdfArchiwumKatalog;
                    }
                    catch (Exception ex)
                    {
                        _log.Loguj($"Nie udało się otworzyć katalogu archiwum PDF „{_profil.PdfArchiwumKatalog}”: {ex.Message}." +
                            " Kopie nie będą zapisywane, wysyłka idzie dalej.", ERodzajInfo.Ostrzezenie);
                    }
                }
            }

            var wyjatki = new HashSet<string>((p.Wyjatki ?? Enumerable.Empty<string>())
                .Select(x => (x ?? "").Trim().ToLowerInvariant()));

            // A message from the temp-directory helper is logged as a warning, and the returned
            // path is still used for the PDFs.
            string kataloguTymczasowego = KatalogTymczasowy.DlaProfilu(_profil.NazwaProfilu, out string komunikatKataloguTymczasowego);
            if (komunikatKataloguTymczasowego != null)
                _log.Loguj(komunikatKataloguTymczasowego, ERodzajInfo.Ostrzezenie);

            // Wzorzec wydruku z profilu; gdy go nie ma, faktury drukują się wzorcem domyślnym.
            WzorzecInfo wzorzecWydruku = null;
            // A blank name or "Domyślny" means the default template. Otherwise the template is
            // looked up by name among entries with a positive Id, and a failed lookup falls back
            // to the default with a warning.
            if (!string.IsNullOrWhiteSpace(_profil.WzorzecWydrukuFs) && _profil.WzorzecWydrukuFs != "Domyślny")
            {
                try
                {
                    ZapytaniaSqlService.ZaladujWzorce();
                    wzorzecWydruku = ZapytaniaSqlService.ListaWzorcowFs
                        .FirstOrDefault(x => x.Nazwa == _profil.WzorzecWydrukuFs && x.Id > 0);
                }
                catch (Exception ex)
                {
                    _log.Loguj($"Nie udało się wczytać listy wzorców wydruku: {BledySfery.Opisz(ex)}", ERodzajInfo.Ostrzezenie);
                }
                if (wzorzecWydruku == null)
                    _log.Loguj($"Nie znaleziono wzorca wydruku \"{_profil.WzorzecWydrukuFs}\" w Subiekcie GT — faktury zostaną" +
                        " wydrukowane wzorcem domyślnym. Sprawdź ustawienia profilu (Ustawienia → Wydruk i stopka).",
                        ERodzajInfo.Ostrzezenie);
            }

            // Definicje pól własnych — odczyt raz na wysyłkę, nie na dokument.
            var polaWlasneDef = WczytajDefinicje(_log);

            // Typy obiektów, dla których brak pola został już zgłoszony.
            var zgloszoneTypy = new HashSet<int>();

            // zakonczone is the 1-based position of the current document. kolejkaFaktur counts
            // successful sends since the last long anti-spam pause.
            int suma = dokumenty.Count;
            int zakonczone = 0;
            int kolejkaFaktur = 0;
            int seriaTimeoutow = 0;    // watchdog SMTP — reset na pierwszym powodzeniu
            int seriaOdmowLogowania = 0; // hard-fail logowania SMTP — niezależny licznik

            // The footer is left out only when the profile disables it and the All Inclusive
            // package is active.
            bool dolaczStopke = !CzyPominacStopke(_profil.WylaczStopke);

            _log.Loguj($"Rozpoczęto wysyłkę ({p.NazwaAkcji}) dla {suma} dokumentów.", ERodzajInfo.Naglowek);

            var sub = SferaService.Sub.SuDokumentyManager;
            // Each iteration ends in exactly one outcome: skipped, error, or success, possibly
            // with a marker error. Every `continue` still passes through the finally block.
            foreach (var db in dokumenty)
            {
                // Checked once before each document. Documents not yet started stay untouched and
                // are not counted in the result.
                if (ct.IsCancellationRequested)
                {
                    wynik.Anulowano = true;
                    _log.Loguj("Anulowano przez użytkownika.", ERodzajInfo.Ostrzezenie);
                    break;
                }

                // Incremented before any checks, so skipped and failed documents also advance the
                // progress position.
                zakonczone++;
                bool dodaj = false;
                SuDokument ds = null;
                string plik = null;

                // Publishes the number and start time for the static properties. The number falls
                // back to "ID: <id>" when the list entry has none.
                _numerBiezacegoDok = db.Numer ?? ("ID: " + db.Id);
                Interlocked.Exchange(ref _startBiezacegoDokTicks, DateTime.Now.Ticks);

                try
                {
                    // A document without an email address is skipped and counted as skipped. No
                    // PDF is generated for it.
                    if (string.IsNullOrWhiteSpace(db.Email))
                    {
                        Raport(postep, zakonczone, suma, "Wysyłanie", db, "Brak Email", false, true);
                        _log.Loguj($"Pominięto {db.Numer} — kontrahent nie ma adresu e-mail.", ERodzajInfo.Ostrzezenie);
                        wynik.Pominiete++;
                        continue;
                    }

                    if (wyjatki.Contains(db.Email.Trim().ToLowerInvariant()))
                    {
                        Raport(postep, zakonczone, suma, "Wysyłanie", db, "Pominięto (Wyjątek)", false, true);
                        _log.Loguj($"Pominięto {db.Numer} — adres {db.Email} jest na liście wyjątków.", ERodzajInfo.Ostrzezenie);
                        wynik.Pominiete++;
                        continue;
                    }

                    // Two demo limits apply in order: a global one, then a per-run one. The
                    // counter behind them grows only after a successful send.
                    if (UstawieniaGlobalne.Demo)
                    {
                        if (LicznikWysylekDemo.OsiagnietoLimitGlobalny())
                        {
                            Raport(postep, zakonczone, suma, "Demo", db, "DEMO — limit wyczerpany", false, true);
                            string infoDemo = UstawieniaGlobalne.PowodDemo == EPowodDemo.BladPobrania
                                ? "Uwaga: przyczyną trybu demo jest błąd pobrania licencji — sprawdź status licencji."
                                : "Zakup licencję, aby wysyłać dalej.";
                            _log.Loguj($"Wersja DEMO — osiągnięto globalny limit {LicznikWysylekDemo.LIMIT_GLOBALNY} wysyłek. {db.Numer} NIE wysłany. {infoDemo}", ERodzajInfo.Ostrzezenie);
                            wynik.Pominiete++;
                            continue;
                        }
                        if (LicznikWysylekDemo.OsiagnietoLimitUruchomienia())
                        {
                            Raport(postep, zakonczone, suma, "Demo", db, "DEMO — limit na uruchomienie", false, true);
                            _log.Loguj($"Wersja DEMO — w jednym uruchomieniu wysyłane są maks. {LicznikWysylekDemo.LIMIT_NA_URUCHOMIENIE} wiadomości. {db.Numer}: byłoby wysłane do" +
                                $" {db.Email}, ale to wersja demo (nie wysłano).", ERodzajInfo.Ostrzezenie);
                            wynik.Pominiete++;
                            continue;
                        }
                    }

                    Raport(postep, zakonczone, suma, "Generowanie PDF", db, "Generowanie PDF...", false, false);
                    _log.Loguj($"Przetwarzanie ({p.NazwaAkcji}): {db.Numer}...", ERodzajInfo.Zwykly);

                    // Exceptions from loading the document land in the outer catch and are counted
                    // as an error. The number is then replaced by the full number from Subiekt
                    // when present.
                    ds = sub.Wczytaj(db.Id);
                    if (!string.IsNullOrWhiteSpace(ds.NumerPelny))
                        _numerBiezacegoDok = ds.NumerPelny;

                    // Pole własne z datą wysyłki — gdy ma już datę, wiadomość poszła wcześniej.
                    bool maPole        = true;
                    object wartoscPola = null;
                    // Reading the custom field throws when the document type lacks it. That case
                    // marks the field as unusable but still lets the message go.
                    try { wartoscPola = ds[p.NazwaPolaWlasnego]; }
                    catch (Exception) // pole nie istnieje (komunikat raz na typ obiektu)
                    {
                        maPole = false;
                        // zgloszoneTypy is shared by both field checks, so each object type gets at
                        // most one log entry per run, whichever problem was found first.
                        if (zgloszoneTypy.Add(db.TypObiektuPolWlasnych))
                        {
                            string obiekt = PoleWlasneDok.NazwaObiektuSubiekta(db.TypObiektuPolWlasnych) ?? "dokument " + db.Numer;
                            _log.Loguj($"Dokumenty typu „{obiekt}” (np. {db.Numer}) nie mają pola własnego typu Data o nazwie" +
                                $" \"{p.NazwaPolaWlasnego}\" — zostaną wysłane (wysyłka nie jest blokowana), ale program nie ma" +
                                " gdzie zapamiętać wysyłki, więc przy KAŻDYM kolejnym uruchomieniu pójdą ponownie. Dodaj to pole" +
                                " w Subiekcie GT: Parametry → Pola własne → obiekt „" + obiekt + "” (wymaga rozszerzenia PLUS)" +
                                " albo pilnuj wysyłek ręcznie.",
                                ERodzajInfo.Blad);
                        }
                    }

                    // Pole istnieje, ale nie jest typu Data — nie da się w nim zapamiętać wysyłki.
                    if (maPole && polaWlasneDef.Count > 0
                        && !ZapytaniaSqlService.CzyJestPole(polaWlasneDef, p.NazwaPolaWlasnego, db.TypObiektuPolWlasnych))
                    {
                        maPole = false;
                        if (zgloszoneTypy.Add(db.TypObiektuPolWlasnych))
                        {
                            string obiekt = PoleWlasneDok.NazwaObiektuSubiekta(db.TypObiektuPolWlasnych) ?? "dokument " + db.Numer;
                            _log.Loguj($"Dokumenty typu „{obiekt}” (np. {db.Numer}) mają pole własne \"{p.NazwaPolaWlasnego}\"" +
                                ", ale NIE jest ono typu Data — program nie może w nim zapamiętać wysyłki, więc przy" +
                                " KAŻDYM kolejnym uruchomieniu te dokumenty pójdą ponownie. Zmień typ pola w Subiekcie GT (" +
                                "Parametry → Pola własne → obiekt „" + obiekt + "”) na „Data”.",
                                ERodzajInfo.Blad);
                        }
                    }

                    // A read failure is treated as "no send date". The document is then sent.
                    DateTime? wyslane = null;
                    if (maPole)
                    {
                        try { wyslane = Funkcje.PobierzDate(wartoscPola?.ToString()); }
                        catch (Exception) { /* nieczytelna wartość = brak daty wysyłki */ }
                    }
                    // A stored date means another window or scheduled task sent this document
                    // after the list was fetched. Skipping it prevents a second message.
                    if (wyslane != null)
                    {
                        Raport(postep, zakonczone, suma, "Pominięto", db,
                            $"Pominięto — już oznaczone jako wysłane ({wyslane.Value:g})", false, true);
                        _log.Loguj($"Pominięto {db.Numer} — pole {p.NazwaPolaWlasnego} ma już datę {wyslane.Value:g}:" +
                            " wiadomość poszła wcześniej (inne okno albo Harmonogram). Pobierz listę ponownie.",
                            ERodzajInfo.Ostrzezenie);
                        wynik.Pominiete++;
                        continue;
                    }

                    // The PDF goes into the per-profile temp directory and is deleted in the
                    // finally block. A missing file after printing counts as a failure, even if no
                    // exception was thrown.
                    plik = KatalogTymczasowy.SciezkaPdf(kataloguTymczasowego, db.Numer);
                    string bladPdf = null;
                    try
                    {
                        if (wzorzecWydruku != null)
                            ds.DrukujDoPlikuWgWzorca(wzorzecWydruku.Id, plik, TypPlikuEnum.gtaTypPlikuPDF);
                        else
                            ds.DrukujDoPliku(plik, TypPlikuEnum.gtaTypPlikuPDF);
                        if (!File.Exists(plik))
                            bladPdf = "plik PDF nie powstał w katalogu „" + kataloguTymczasowego + "” — sprawdź prawa zapisu konta, na którym działa program";
                    }
                    catch (Exception ex)
                    {
                        bladPdf = ex.Message;
                    }

                    // On any PDF failure the message is not sent and the document is not marked.
                    // It counts as an error and will be picked up again by the next fetch.
                    if (bladPdf != null)
                    {
                        Raport(postep, zakonczone, suma, "Błąd", db, $"Błąd PDF: {bladPdf}", false, true);
                        _log.Loguj($"BŁĄD: {db.Numer} — nie udało się przygotować PDF: {bladPdf}. Wiadomość NIE została wysłana, bo wezwanie bez faktury" +
                            " nie ma sensu. Dokument nie został oznaczony — pójdzie przy następnym uruchomieniu.",
                            ERodzajInfo.Blad);
                        wynik.Bledy++;
                        continue;
                    }

                    Raport(postep, zakonczone, suma, "Wysyłanie", db, "Wysyłanie...", false, false);
                    string temat = PodstawZnaczniki(p.SzablonTemat, db);
                    string tresc = GenerujTresc(p.SzablonTresc, db, dolaczStopke);
                    string odbiorca = db.Email;
                    // The copy address is used only when the profile's mail settings exist,
                    // copying is enabled, and an address is set. Otherwise it stays null.
                    string kopiaDo = _profil.Email != null && _profil.Email.MailWysylajKopie && !string.IsNullOrWhiteSpace(_profil.Email.MailKopiaDo)
                        ? _profil.Email.MailKopiaDo : null;

                    try
                    {
                        MailSender.SendMail(odbiorca, temat, tresc, new List<string> { plik }, kopiaDo);
                    }
                    catch (BladTimeoutSmtp ex)
                    {
                        seriaTimeoutow++;
                        Raport(postep, zakonczone, suma, "Błąd", db, $"Błąd: {ex.Message}", false, true);
                        _log.Loguj($"BŁĄD przy {db.Numer}: {ex.Message} — timeout {seriaTimeoutow} z {LIMIT_TIMEOUTOW_SMTP} pod rząd.", ERodzajInfo.Blad);
                        wynik.Bledy++;
                        if (seriaTimeoutow >= LIMIT_TIMEOUTOW_SMTP)
                        {
                            wynik.PrzerwanoWatchdogSmtp = true;
                            AlarmWatchdogSmtp(p, wynik, zakonczone, suma);
                            break;
                        }
                        continue;
                    }
                    // Reaching this point means the message was accepted, so both failure streaks
                    // restart. For example, 9 timeouts followed by a success bring seriaTimeoutow
                    // back to 0.
                    seriaTimeoutow = 0;
                    seriaOdmowLogowania = 0;
                    dodaj = true;
                    Raport(postep, zakonczone, suma, "Wysłano", db, "Wysłano", true, true);
                    _log.Loguj($"Wysłano ({p.NazwaAkcji}) do: {odbiorca} — {db.Numer}.", ERodzajInfo.Sukces);
                    wynik.Sukcesy++;

                    // A failure to deliver the copy is read from MailSender after the call. It
                    // only adds a warning; the send still counts as a success.
                    if (!string.IsNullOrEmpty(MailSender.OstatniBladKopii))
                        _log.Loguj($"Nie udało się wysłać kopii na adres \"{kopiaDo}\": {MailSender.OstatniBladKopii}" +
                            ". Oryginał do kontrahenta został wysłany.",
                            ERodzajInfo.Ostrzezenie);

                    // Kopia w archiwum — błąd nie unieważnia wysyłki do kontrahenta.
                    if (archiwumPdf != null)
                    {
                        try
                        {
                            // The archive copy is made from the temp PDF before the finally block
                            // deletes it. An existing file at the same path is overwritten.
                            string plikArchiwum = KatalogTymczasowy.SciezkaArchiwumPdf(archiwumPdf, _profil.NazwaProfilu, p.KluczAkcji, db.Numer, DateTime.Now);
                            File.Copy(plik, plikArchiwum, overwrite: true);
                            _log.Loguj($"Kopia PDF zapisana w archiwum: {plikArchiwum}", ERodzajInfo.Zwykly);
                        }
                        catch (Exception ex)
                        {
                            _log.Loguj($"Nie udało się zapisać kopii PDF w archiwum dla {db.Numer}: {ex.Message}" +
                                ". Wiadomość została wysłana.", ERodzajInfo.Ostrzezenie);
                        }
                    }

                    if (UstawieniaGlobalne.Demo)
                        LicznikWysylekDemo.ZarejestrujWyslanie(); // tylko po udanej wysyłce

                    // The send date is written only when Sfera reports the Plus extension and the
                    // field is usable. A failed write leaves the document unmarked, so it can be
                    // sent again on the next run.
                    if (SferaService.CzyMaPlusa && maPole)
                    {
                        try
                        {
                            SferaService.Sub.UstawPoleWlasne(ds, p.NazwaPolaWlasnego, DateTime.Now.ToString());
                            _log.Loguj($"Oznaczono wysyłkę w Subiekcie GT (pole {p.NazwaPolaWlasnego}) dla {db.Numer}.", ERodzajInfo.Zwykly);
                        }
                        catch (Exception ex)
                        {
                            wynik.BledyZnacznika++;
                            Raport(postep, zakonczone, suma, "Wysłano", db, "Wysłano (uwaga: brak znacznika w Subiekcie)", true, true);
                            _log.Loguj($"BŁĄD: {db.Numer} — e-mail wysłany, ale nie udało się zapisać daty wysyłki w polu {p.NazwaPolaWlasnego}: {BledySfery.Opisz(ex)}." +
                                " Dokument wróci na listę przy następnym pobraniu i wiadomość pójdzie DRUGI RAZ, jeśli nie oznaczysz go ręcznie w Subiekcie.",
                                ERodzajInfo.Blad);
                        }
                    }
                    else
                    {
                        // Counts sends that could not be marked because Plus is missing or the
                        // field is unusable.
                        wynik.BledyZnacznika++; // informacyjnie — wysyłka była, znacznik nie
                    }
                }
                catch (Exception ex)
                {
                    // Any error reaching here breaks a timeout streak. For example, timeout,
                    // timeout, PDF-loading error, timeout gives a streak of 1.
                    seriaTimeoutow = 0;
                    string opisBledu = ex is System.Runtime.InteropServices.COMException
                        ? BledySfery.Opisz(ex) : ex.Message;
                    Raport(postep, zakonczone, suma, "Błąd", db, $"Błąd: {opisBledu}", false, true);
                    wynik.Bledy++;

                    // Login or sender refusals build their own streak. Three in a row stop the
                    // run. A refusal, then another error, then a refusal counts as 1.
                    if (CzyOdmowaLogowaniaSmtp(ex))
                    {
                        seriaOdmowLogowania++;
                        _log.Loguj($"BŁĄD przy {db.Numer}: {opisBledu} — odmowa serwera poczty {seriaOdmowLogowania} z" +
                            $" {LIMIT_ODMOW_LOGOWANIA_SMTP} pod rząd.", ERodzajInfo.Blad);
                        if (seriaOdmowLogowania >= LIMIT_ODMOW_LOGOWANIA_SMTP)
                        {
                            wynik.PrzerwanoBladLogowaniaSmtp = true;
                            AlarmBladLogowaniaSmtp(p, wynik, zakonczone, suma);
                            break;
                        }
                        continue;
                    }
                    seriaOdmowLogowania = 0;

                    _log.Loguj($"BŁĄD przy {db.Numer}: {opisBledu}", ERodzajInfo.Blad);
                }
                finally
                {
                    // Cleanup runs for every outcome. Close and delete failures are swallowed so
                    // they cannot hide the document's own result, and the start time is reset so
                    // CzasBiezacegoDokumentu returns null between documents.
                    try { if (ds != null) ds.Zamknij(); } catch { }
                    try { if (plik != null && File.Exists(plik)) File.Delete(plik); } catch { }
                    Interlocked.Exchange(ref _startBiezacegoDokTicks, 0);
                }

                if (dodaj) kolejkaFaktur++;

                var a = _profil.AntySpam;
                // Pauses follow only a successful send, never the last document, and never after
                // cancellation. Skipped or failed documents are therefore not slowed down.
                if (a != null && dodaj && zakonczone < suma && !ct.IsCancellationRequested)
                {
                    if (a.AntySpamPauzaCo1Mail)
                        Czekaj(_rdm.Next(a.AntySpamPauzaCo1Mail_Od, a.AntySpamPauzaCo1Mail_Do + 1), ct);

                    // After the configured number of successful sends, the long break is taken and
                    // the counter starts again. With a threshold of 20, the break follows the
                    // 20th, 40th and so on.
                    if (a.AntySpamPauzaCoZadanyCzas && kolejkaFaktur >= a.AntySpamPauzaCoZadanyCzas_PoWyslaniu)
                    {
                        _log.Loguj($"Przerwa po osiągnięciu {a.AntySpamPauzaCoZadanyCzas_PoWyslaniu} wysłanych wiadomości.", ERodzajInfo.Ostrzezenie);
                        Czekaj(a.AntySpamPauzaCoZadanyCzas_CzasPrzerwy, ct);
                        kolejkaFaktur = 0;
                    }
                }
            }

            // The result object's text form is written as the closing header entry.
            _log.Loguj($"Zakończono. {wynik}", ERodzajInfo.Naglowek);
            return wynik;
        }

        /// <summary>
        /// Czeka podaną liczbę sekund, co sekundę sprawdzając anulowanie.
        /// </summary>
        private static void Czekaj(int sekundy, CancellationToken ct)
        {
            // The wait is cut into one-second steps, so cancellation takes effect within about a
            // second and returns without throwing. Zero or negative seconds return at once.
            for (int i = 0; i < sekundy; i++)
            {
                if (ct.IsCancellationRequested) return;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Wpis w logu i powiadomienie Windows po przerwaniu wysyłki przez
        /// serię timeoutów serwera SMTP.
        /// </summary>
        private void AlarmWatchdogSmtp(ParametryWysylki p, WynikWysylki wynik, int zatrzymanoNa, int suma)
        {
            // Shows host:port from the profile, or "(brak)" when the profile has no mail settings.
            string serwer = _profil.Email != null ? _profil.Email.MailSerwer + ":" + _profil.Email.MailPort : "(brak)";
            _log.Loguj($"WATCHDOG SMTP: przerwano wysyłkę ({p.NazwaAkcji}) — serwer {serwer} nie odpowiedział {LIMIT_TIMEOUTOW_SMTP}" +
                $" razy pod rząd. Zatrzymano na dokumencie {zatrzymanoNa} z {suma}. Dokumenty, do których" +
                " nie doszła wysyłka, NIE zostały oznaczone i pójdą przy następnym uruchomieniu — nic nie przepadło." +
                " Sprawdź dostępność serwera poczty i ustawienia SMTP w profilu.",
                ERodzajInfo.Blad);
            // The Windows notification repeats the success count and tells the user the rest will
            // go on the next run.
            NotyfikacjaWindows.Pokaz("Monitor płatności — przerwano wysyłkę",
                $"Serwer SMTP {serwer} nie odpowiada. Profil \"{_profil.NazwaProfilu}\", {p.NazwaAkcji}: wysłano {wynik.Sukcesy} z {suma}, reszta pójdzie przy następnym uruchomieniu. Szczegóły w logu programu.");
        }

        /// <summary>
        /// Czy wyjątek (albo któryś z wewnętrznych) to odmowa logowania
        /// (<see cref="AuthenticationException"/>) lub odrzucenie nadawcy
        /// przez serwer SMTP.
        /// </summary>
        private static bool CzyOdmowaLogowaniaSmtp(Exception ex)
        {
            // Walks the inner-exception chain, since the refusal may be wrapped. Either MailKit's
            // AuthenticationException or a SmtpCommandException with SenderNotAccepted counts as a
            // refusal.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is AuthenticationException) return true;
                if (e is SmtpCommandException sc && sc.ErrorCode == SmtpErrorCode.SenderNotAccepted)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Wpis w logu i powiadomienie Windows po przerwaniu wysyłki przez
        /// serię odmów logowania lub nadawcy na serwerze SMTP.
        /// </summary>
        private void AlarmBladLogowaniaSmtp(ParametryWysylki p, WynikWysylki wynik, int zatrzymanoNa, int suma)
        {
            string serwer = _profil.Email != null ? _profil.Email.MailSerwer + ":" + _profil.Email.MailPort : "(brak)";
            _log.Loguj($"PRZERWANO wysyłkę ({p.NazwaAkcji}) — serwer poczty {serwer} {LIMIT_ODMOW_LOGOWANIA_SMTP}" +
                $" razy pod rząd odrzucił logowanie albo adres nadawcy. Zatrzymano na dokumencie {zatrzymanoNa} z {suma}." +
                " Z tym samym hasłem odbiłby się każdy kolejny dokument, a dostawcy poczty blokują konto po" +
                " serii nieudanych logowań. Dokumenty, do których nie doszła wysyłka, NIE zostały oznaczone" +
                " i pójdą przy następnym uruchomieniu. Sprawdź hasło, użytkownika i adres nadawcy w Ustawienia" +
                " → Konto pocztowe (przycisk „Mail testowy”).",
                ERodzajInfo.Blad);
            // Same shape as the timeout alarm, but it points the user at the account password.
            NotyfikacjaWindows.Pokaz("Monitor płatności — przerwano wysyłkę",
                $"Serwer SMTP {serwer} odrzuca logowanie lub nadawcę. Profil \"{_profil.NazwaProfilu}\", {p.NazwaAkcji}: wysłano {wynik.Sukcesy} z {suma}. Sprawdź hasło konta pocztowego. Szczegóły w logu programu.");
        }

        private static void Raport(IProgress<Postep> postep,
            int aktualny,
            int suma,
            string etap,
            DokumentInfo dok,
            string statusDok,
            bool wyslano = false,
            bool domkniety = true)
        {
            // Zakonczone lags Aktualny by one while a document is still in progress. For example,
            // document 3 of 10 during PDF generation reports Aktualny 3 and Zakonczone 2, and it
            // reports 3 and 3 once finished.
            postep?.Report(new Postep
            {
                Aktualny = aktualny,
                Zakonczone = domkniety ? aktualny : aktualny - 1,
                Suma = suma,
                Etap = etap,
                Dokument = dok,
                StatusDokumentu = statusDok,
                Wyslano = wyslano,
            });
        }

        #endregion

        #region Treść i stopka

        /// <summary>
        /// Podstawia znaczniki dokumentu w temacie lub treści.
        /// </summary>
        public static string PodstawZnaczniki(string szablon, DokumentInfo d)
        {
            // An empty or null template gives "". Replacement is exact and case-sensitive, so
            // "<<numer>>" stays untouched. Dates use dd.MM.yyyy, and the amount has two decimals
            // with the current culture's separators.
            if (string.IsNullOrEmpty(szablon)) return "";
            return szablon
                .Replace("<<Numer>>", d.Numer ?? "")
                .Replace("<<DataWystawienia>>", d.DataWystawienia.ToString("dd.MM.yyyy"))
                .Replace("<<TerminPlatnosci>>", d.TerminPlatnosci.ToString("dd.MM.yyyy"))
                .Replace("<<Kwota>>", d.KwotaBrutto.ToString("N2"))
                .Replace("<<Waluta>>", d.Waluta ?? "")
                .Replace("<<Kontrahent>>", d.KontrahentNazwa ?? "");
        }

        /// <summary>
        /// Buduje pełną treść wiadomości: szablon ze znacznikami + stopka reklamowa.
        /// </summary>
        public static string GenerujTresc(string szablonTresc, DokumentInfo d, bool dolaczStopke)
        {
            // Markers are substituted first and the footer is appended afterwards, so marker text
            // inside the footer would not be replaced.
            string tresc = PodstawZnaczniki(szablonTresc, d);
            return dolaczStopke ? DoklejStopke(tresc) : tresc;
        }

        /// <summary>
        /// Stopkę można wyłączyć tylko w pakiecie All Inclusive.
        /// </summary>
        public static bool CzyPominacStopke(bool wylaczStopke)
            => wylaczStopke && UstawieniaGlobalne.AllInclusive;

        /// <summary>
        /// Stopka reklamowa w HTML z nazwą programu i odnośnikiem do zakupu.
        /// </summary>
        public static string StopkaReklamowaHtml()
        {
            // The product name is HTML-encoded before insertion. The link target comes from
            // UstawieniaGlobalne.LinkKup.
            var d = UstawieniaGlobalne.Pobierz_DaneDodatku();
            return "<div style=\"margin-top:24px; padding-top:12px; border-top:1px solid #e0e0e0;" +
                " font-family:'Segoe UI',Roboto,'Helvetica Neue',Arial,sans-serif; font-size:11px; color:#9a9a9a; text-align:center;\">" +
                "Wiadomość wysłana automatycznie z programu &middot; <b>"
                + System.Net.WebUtility.HtmlEncode(d.Nazwa ?? "") + "</b> &middot; "
                + "<a href=\"" + UstawieniaGlobalne.LinkKup + "\" style=\"color:#9a9a9a; text-decoration:underline;\">zenrilor.pl</a>"
                + "</div>";
        }

        /// <summary>
        /// Dokleja stopkę na końcu treści (przed <c>&lt;/body&gt;</c>, jeśli jest).
        /// </summary>
        public static string DoklejStopke(string trescHtml)
        {
            // Footer placement rules: empty text gives the footer alone; otherwise it goes before
            // the last "</body>", matched ignoring case. Text without that tag gets a "<br />"
            // separator unless it already ends with ">".
            string stopka = StopkaReklamowaHtml();
            if (string.IsNullOrEmpty(trescHtml)) return stopka;
            int idx = trescHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) return trescHtml.Insert(idx, stopka);
            if (!trescHtml.TrimEnd().EndsWith(">")) return trescHtml + "<br />" + stopka;
            return trescHtml + stopka;
        }

        #endregion

        #region Podgląd

        /// <summary>
        /// Fikcyjny dokument do podglądu treści dla danej akcji.
        /// </summary>
        public static DokumentInfo UtworzTestowyDokument(string akcja)
        {
            // Dates are relative to now so previews look current. The monit2 sample carries a
            // monit-1 date 7 days back and a due date 21 days back. Unknown or null keys fall to
            // the reminder sample.
            switch ((akcja ?? "").Trim().ToLowerInvariant())
            {
                case "monit1":
                    return new DokumentInfo
                    {
                        Numer = "FS 123/2026",
                        DataWystawienia = DateTime.Now.AddDays(-14),
                        TerminPlatnosci = DateTime.Now.AddDays(-1),
                        KwotaBrutto = 500.00m,
                        Waluta = "zł",
                        KontrahentNazwa = "Firma Dłużnik Sp. z o.o.",
                        Email = "test@test.pl",
                    };
                case "monit2":
                    return new DokumentInfo
                    {
                        Numer = "FS 123/2026",
                        DataWystawienia = DateTime.Now.AddDays(-35),
                        TerminPlatnosci = DateTime.Now.AddDays(-21),
                        KwotaBrutto = 500.00m,
                        Waluta = "zł",
                        KontrahentNazwa = "Firma Dłużnik Sp. z o.o.",
                        Email = "test@test.pl",
                        Monit1 = DateTime.Now.AddDays(-7),
                    };
                default:
                    return new DokumentInfo
                    {
                        Numer = "FS 123/2026",
                        DataWystawienia = DateTime.Now,
                        TerminPlatnosci = DateTime.Now.AddDays(1),
                        KwotaBrutto = 123.45m,
                        Waluta = "zł",
                        KontrahentNazwa = "Firma Testowa S.A.",
                        Email = "test@test.pl",
                    };
            }
        }

        #endregion
    }
}
