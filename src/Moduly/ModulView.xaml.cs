/*
 * Runs one of three e-mail payment flows (reminders before the due date, Monit 1 after it, Monit 2
 * after Monit 1), chosen by the Akcja string. On first load, UstawKonfiguracjeAkcji swaps in
 * delegates, labels and built-in templates so every later read or write reaches that flow's
 * profile fields. The subject, body, day parameter and exception list are read from the active
 * profile and saved back through UIManager.Zapisz. Fetching and sending run on background tasks
 * through MonitorService, guarded by the shared PracaModulow lock and by _anulowanie, whose
 * presence marks running work. Monit 2 also sits behind a licence gate, and progress, log lines
 * and a coalesced preview are pushed back onto the UI thread.
 */
using zensatia.Serwis;
using zensatia.UI_UserSettings;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace zensatia.Moduly
{
    /// <summary>
    /// Wspólny, parametryzowany widok modułu e-mail: Przypomnienia, Monit 1 i Monit 2.
    /// </summary>
    public partial class ModulView : UserControl
    {
        /// <summary>Anulowanie bieżącego pobierania/wysyłki (null = nic nie trwa).</summary>
        private CancellationTokenSource _anulowanie;

        /// <summary>Kiedy ostatnio pobrano listę.</summary>
        private DateTime? _chwilaPobrania;

        /// <summary>
        /// A list at least this old triggers a prompt before sending. The check uses &gt;=, so a
        /// list fetched exactly 15 minutes earlier already asks.
        /// </summary>
        private const int LISTA_STARA_MINUTY = 15;

        /// <summary>
        /// Bound to dgvDokumenty in the constructor. It is replaced only after a successful fetch,
        /// and rows flagged as sent are removed after every send attempt.
        /// </summary>
        public ObservableCollection<DgvDocumentRow> ListaDokumentow { get; set; } = new ObservableCollection<DgvDocumentRow>();

        /// <summary>
        /// Mirror of the current flow's exception list in the active profile. Every add or remove
        /// writes the whole list back through ZapiszWyjatki.
        /// </summary>
        public ObservableCollection<string> ListaWyjatkow { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Sink for the warnings and the yes/no question shown by the fetch and send flows.
        /// </summary>
        private readonly IPowiadomienia _powiadomienia = new OknoPowiadomienia();

        /// <summary>
        /// Work counts as running exactly while a token source exists. Fetch and send create it
        /// before starting and null it in their finally blocks, so this also guards against
        /// starting twice.
        /// </summary>
        public bool TrwaPraca => _anulowanie != null;

        /// <summary>Przerywa bieżącą pracę modułu (pobieranie/wysyłkę).</summary>
        public void AnulujPrace()
        {
            // Any exception from Cancel, for example when a finishing run has already disposed the
            // source, is swallowed so the caller never fails here.
            try { _anulowanie?.Cancel(); } catch { }
        }

        /// <summary>Profil używany przez moduł — zawsze profil aktywny.</summary>
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        #region Konfiguracja akcji (Akcja / Monit 1 / Monit 2)

        /// <summary>"przypomnienia", "monit1" albo "monit2" — ustawiane przed pierwszym renderowaniem.</summary>
        public string Akcja { get; set; } = "przypomnienia";

        /// <summary>Moduł wymaga licencji All Inclusive (tylko Monit 2).</summary>
        private bool _wymagaAllInclusive;

        /// <summary>Czy widok został już skonfigurowany pod konkretną akcję (wykonane jednorazowo).</summary>
        private bool _skonfigurowany;

        #endregion

        #region Stan ustawień pól

        /// <summary>Czy pola zostały już raz wczytane z profilu.</summary>
        private bool _ustawieniaWczytane;

        /// <summary>Pola są wczytane z profilu — dopiero wtedy zapisujemy zmiany i renderujemy podgląd.</summary>
        private bool _isLoaded;

        #endregion

        #region Konfiguracja per akcja (uzupełniana w UstawKonfiguracjeAkcji)

        /// <summary>
        /// These defaults match the reminders flow and are overwritten for monit1/monit2.
        /// _nazwaModulu is also the key under which PracaModulow is taken and released,
        /// _prefiksLogu is passed to the file log, and _nazwaPola is the custom field whose
        /// presence OdswiezPolaWlasne checks.
        /// </summary>
        private string _nazwaModulu = "Przypomnienia";
        private string _prefiksLogu = "przypomnienia";
        private string _nazwaPola = "A_Przypomnienie";

        /// <summary>
        /// Templates offered by the "load template" menu in BtnWczytajSzablon_Click.
        /// </summary>
        private IReadOnlyList<SzablonEmail> _szablonyWbudowane        = SzablonyDomyslne.Przypomnienia;

        /// <summary>Numer pokolenia sprawdzenia All Inclusive (monotoniczny, per widok).
        /// Wynik w tle ignorujemy, gdy w międzyczasie licznik poszedł dalej.</summary>
        private int _pokolenieBramki;

        /// <summary>Dostęp do właściwości profilu(czytanie/zapis konkretnego szablonu)</summary>
        private Func<Profil, string> _temat                          = p => p.Reminders_Subject;
        private Action<Profil, string> _ustawTemat                   = (p, v) => p.Reminders_Subject = v;
        private Func<Profil, string> _tresc                          = p => p.Reminders_Body;
        private Action<Profil, string> _ustawTresc                   = (p, v) => p.Reminders_Body = v;
        /// <summary>
        /// The exception list getter may return null; WczytajZProfilu treats that as an empty list.
        /// </summary>
        private Func<Profil, List<string>> _wyjatki                  = p => p.Reminders_Exceptions;
        private Action<Profil, List<string>> _ustawWyjatki           = (p, v) => p.Reminders_Exceptions = v;
        /// <summary>
        /// The day parameter means days before the due date for reminders, days past due for Monit
        /// 1 and days since Monit 1 for Monit 2. PobierzListeAsync passes it as dni.
        /// </summary>
        private Func<Profil, int> _parametr                          = p => p.Reminders_DaysBeforeDue;
        private Action<Profil, int> _ustawParametr                   = (p, v) => p.Reminders_DaysBeforeDue = v;

        /// <summary>
        /// Konfiguruje widok pod konkretną akcję (przypomnienia / monit 1 / monit 2).
        /// Wywołanie jednorazowe — chronione flagą, bo może być wołane z kilku miejsc.
        ///
        /// Pominięcie tej konfiguracji (akcja zostaje domyślna) skutkuje modułem Przypomnień.
        /// </summary>
        private void UstawKonfiguracjeAkcji()
        {
            // The flag is set before any work, so a later call returns at once even if something
            // below throws. Both Loaded and PrzeladujZProfilu call this, in whichever order they
            // happen to run.
            if (_skonfigurowany) return;
            _skonfigurowany = true;

            var czyMonit1 = false;
            var czyMonit2 = false;
            // The match is trimmed and case-insensitive, and null becomes empty, so " Monit1 "
            // selects the monit1 branch while null or unknown text falls to the default.
            switch ((Akcja ?? "").Trim().ToLowerInvariant())
            {
                case "monit1":
                    _nazwaModulu = "Monit 1";
                    _prefiksLogu = "monit1";
                    _nazwaPola = "A_Monit1";
                    _szablonyWbudowane = SzablonyDomyslne.Monit1;
                    _temat = p => p.Monit1_Subject;
                    _ustawTemat = (p, v) => p.Monit1_Subject = v;
                    _tresc = p => p.Monit1_Body;
                    _ustawTresc = (p, v) => p.Monit1_Body = v;
                    _wyjatki = p => p.Monit1_Exceptions;
                    _ustawWyjatki = (p, v) => p.Monit1_Exceptions = v;
                    _parametr = p => p.Monit1_DaysPastDue;
                    _ustawParametr = (p, v) => p.Monit1_DaysPastDue = v;
                    czyMonit1 = true;
                    break;
                case "monit2":
                    _nazwaModulu = "Monit 2";
                    _prefiksLogu = "monit2";
                    _nazwaPola = "A_Monit2";
                    // Only monit2 sets this flag. It drives the licence gate, the extra A_Monit1
                    // field check and the second field shown in the field panel.
                    _wymagaAllInclusive = true;
                    _szablonyWbudowane = SzablonyDomyslne.Monit2;
                    _temat = p => p.Monit2_Subject;
                    _ustawTemat = (p, v) => p.Monit2_Subject = v;
                    _tresc = p => p.Monit2_Body;
                    _ustawTresc = (p, v) => p.Monit2_Body = v;
                    _wyjatki = p => p.Monit2_Exceptions;
                    _ustawWyjatki = (p, v) => p.Monit2_Exceptions = v;
                    // For Monit 2 the threshold of days past due is not stored here.
                    // PobierzListeAsync takes it from Monit1_DaysPastDue at fetch time.
                    _parametr = p => p.Monit2_DniOdMonitu1;
                    _ustawParametr = (p, v) => p.Monit2_DniOdMonitu1 = v;
                    czyMonit2 = true;
                    break;
                default:
                    // Przypomnienia — pozostawiamy Akcja = "przypomnienia":
                    Akcja = "przypomnienia";
                    break;
            }

            // The look below is shared by both dunning flows; czyMonit1 picks the per-flow texts
            // and colours.
            if (czyMonit1 || czyMonit2)
            {
                // Wygląd wspólny dla obu monitów:
                labelTytul.Content = czyMonit1
                    ? "Monit 1 — pierwsze wezwanie do zapłaty (po terminie)"
                    : "Monit 2 — ostateczne wezwanie do zapłaty";
                labelParametr.Text = czyMonit1
                    ? "Ilość dni po terminie:"
                    : "Ilość dni od Monitu 1:";
                tbParametr.ToolTip = czyMonit1
                    ? "Minimalna liczba dni po terminie płatności, od której dokument trafia na listę Monitu 1."
                    : "Ile dni musi minąć od WYSŁANIA Monitu 1, zanim dokument trafi na listę Monitu 2. Próg „dni po terminie” jest wspólny z Monitem 1.";
                btnWyslij.Content = czyMonit1 ? "Wyślij MONIT 1" : "Wyślij MONIT 2";
                btnWyslij.Background = new SolidColorBrush(czyMonit1
                    ? Color.FromRgb(166, 18, 18)
                    : Color.FromRgb(122, 13, 13));
                colTermin.Foreground = Brushes.Red;
                colKwota.Header = "Zaległość";
                colKwota.Foreground = Brushes.Red;
                // Monit 1 hides the Monit 1 column, while Monit 2 keeps it visible because its
                // list depends on that date.
                if (czyMonit1) colMonit1.Visibility = Visibility.Collapsed;
                textBlockWyjatkiNaglowek.Text = czyMonit1
                    ? "Lista adresów e-mail, na które NIE będzie wysyłany MONIT 1:"
                    : "Lista adresów e-mail, na które NIE będzie wysyłany MONIT 2:";
            }
            else
            {
                // Przypomnienia:
                labelTytul.Content = "Przypomnienia o zbliżającym się terminie płatności";
                labelParametr.Text = "Ilość dni przed terminem:";
                tbParametr.ToolTip = "Ile dni przed terminem płatności ma zostać wysłane przypomnienie (0 = w dniu terminu). W piątek program bierze też sobotę i niedzielę.";
                btnWyslij.Content = "Wyślij przypomnienia";
                // Reminders hide the days-past-due, Monit 1 and NIP columns, which only the
                // dunning flows fill.
                colDniPoTerminie.Visibility = Visibility.Collapsed;
                colMonit1.Visibility = Visibility.Collapsed;
                colNip.Visibility = Visibility.Collapsed;
                textBlockWyjatkiNaglowek.Text = "Lista adresów e-mail, na które NIE będą wysyłane przypomnienia:";
            }

            // Pole wymagane przez moduł (panel pól + linki „kopiuj”):
            runPole.Text = " " + _nazwaPola + " ";
            // Only Monit 2 also reads A_Monit1. For the other flows its description, name and
            // copy-link text are emptied.
            var monit1WZakladce = _wymagaAllInclusive; // tylko Monit 2 potrzebuje pola Monitu 1.
            runPoleMonit1Opis.Text = monit1WZakladce ? " (typ: Data). Ten moduł czyta też pole Monitu 1:" : " (typ: Data)";
            runPoleMonit1.Text = monit1WZakladce ? " A_Monit1 " : "";
            // The link's text is cleared on every run and re-added only for Monit 2, so the other
            // flows show an empty link.
            linkKopiujPoleMonit1.Inlines.Clear();
            if (monit1WZakladce) linkKopiujPoleMonit1.Inlines.Add("kopiuj");
            runPoleOpis.Text = monit1WZakladce
                ? " — z niego liczy odstęp. Bez tych pól program nie pamięta, komu już wysłał (Monit 2 bez pola Monitu 1 ma pustą listę). "
                : " — bez tego pola program nie pamięta, komu już wysłał (dokumenty wracają na listę przy każdym pobraniu). ";

            // Znaczniki do wstawiania w temat i treść:
            wrapZnaczniki.Children.Clear();
            // Each placeholder becomes a clickable TextBlock whose click inserts its own Text
            // through Znacznik_Click.
            foreach (var zn in SzablonyDomyslne.Znaczniki)
            {
                var tb = new TextBlock
                {
                    Text       = zn,
                    Cursor     = Cursors.Hand,
                    Margin     = new Thickness(0, 0, 12, 0),
                    Foreground = (Brush)FindResource(SystemColors.HotTrackBrushKey)
                };
                tb.MouseLeftButtonUp += Znacznik_Click;
                wrapZnaczniki.Children.Add(tb);
            }
        }

        #endregion

        public ModulView()
        {
            // Collections are bound here, but all per-flow text and delegates wait for
            // UstawKonfiguracjeAkcji because Akcja is set after construction.
            InitializeComponent();
            dgvDokumenty.ItemsSource = ListaDokumentow;
            lbWyjatki.ItemsSource = ListaWyjatkow;

            // UWAGA: label „Ilość dni...”, parametr i linki pól są ustawiane dopiero w UstawKonfiguracjeAkcji(),
            // bo akcja wchodzi jako właściwość dopiero po konstruktorze.
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Configuration must come first, since every later step reads the delegates,
            // _nazwaPola or _wymagaAllInclusive it sets.
            UstawKonfiguracjeAkcji();

            OdswiezBanerSfery();
            UstawBlokadeEdycji();

            // Pola wczytujemy z profilu tylko za pierwszym razem:
            if (!_ustawieniaWczytane)
            {
                // Loaded can fire again whenever the control re-enters the visual tree, so later
                // loads skip this and keep whatever the user typed in the subject and body.
                WczytajZProfilu();
                _ustawieniaWczytane = true;
            }
            // Licence and field state can change while the tab is away, so both are refreshed on
            // every load.
            OdswiezStanAllIn();
            OdswiezPolaWlasne();
            // WczytajZProfilu odświeża podgląd tylko pierwszy raz — po powrocie do zakładki trzeba jawnie:
            OdswiezPodglad();
        }

        /// <summary>
        /// Wywoływane przez MainWindow przy przełączeniu profilu:
        /// odświeża widok pod bieżący profil i czyści listę dokumentów.
        /// </summary>
        public void PrzeladujZProfilu()
        {
            // This may run before the first Loaded, so configuration is ensured here as well.
            // Unlike Loaded, it always reloads the fields and clears rows that belonged to the
            // previous profile.
            UstawKonfiguracjeAkcji();

            WczytajZProfilu();
            _ustawieniaWczytane = true;
            WyczyscListe();
            OdswiezStanAllIn();
            OdswiezPolaWlasne();
        }

        private void WczytajZProfilu()
        {
            // While false, tbParametr_LostFocus and RenderujPodglad ignore the events caused by
            // filling the boxes below.
            _isLoaded = false;
            try
            {
                // The profile is read once, so every field comes from the same profile even if the
                // active one changes meanwhile.
                var p = Aktywny;
                tbTemat.Text = _temat(p) ?? "";
                tbTresc.Text = _tresc(p) ?? "";
                tbParametr.Text = _parametr(p).ToString();

                ListaWyjatkow.Clear();
                // The list is rebuilt from scratch, so entries from a previous profile never
                // remain.
                foreach (var w in _wyjatki(p) ?? new List<string>())
                    ListaWyjatkow.Add(w);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień modułu:\n\n" + ex.Message,
                    "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // This is set even after a load error, so the view stays usable with whatever values
            // were filled before the failure.
            _isLoaded = true;

            // Treści wgrane programowo (szablon, zmiana profilu) nie zaliczamy do historii
            // Ctrl+Z — inaczej pierwszy Ctrl+Z cofałby wczytanie, a nie Twoją edycję:
            try { tbTresc.Document.UndoStack.ClearAll(); } catch { }

            OdswiezPodglad();
        }

        public void OdswiezBanerSfery()
        {
            // The banner is shown whenever the Sfera service reports that it is not running.
            borderBrakSfery.Visibility = SferaService.Uruchomiona
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Pokazuje ostrzeżenie, gdy w którymś typie faktur brak wymaganego
        /// pola, i zdejmuje je, gdy wszystko jest na miejscu.
        /// </summary>
        public void OdswiezPolaWlasne()
        {
            // Field definitions cannot be queried without Sfera or while another module holds the
            // shared connection, so the warning panel simply stays visible.
            if (!SferaService.Uruchomiona || zensatia.Serwis.PracaModulow.Pracuje)
            {
                // Bez definicji nie mamy skąd wiedzieć, czy pole istnieje — panel zostaje.
                borderPwInfo.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                // Definitions are fetched once and then checked against every invoice object type.
                var definicje = ZapytaniaSqlService.PobierzDefinicjePolMonitora();

                // Brak pola w JAKIMKOLWIEK typie dokumentu = ostrzeżenie.
                var wszystkieUzupelnione = PoleWlasneDok.TypyObiektowFaktur
                    .All(t => ZapytaniaSqlService.CzyJestPole(definicje, _nazwaPola, t));

                // Monit 2 dodatkowo wymaga pola Monitu 1 (z niego liczy odstęp):
                if (_wymagaAllInclusive)
                {
                    wszystkieUzupelnione = wszystkieUzupelnione
                        && PoleWlasneDok.TypyObiektowFaktur
                               .All(t => ZapytaniaSqlService.CzyJestPole(definicje, "A_Monit1", t));
                }

                borderPwInfo.Visibility = wszystkieUzupelnione ? Visibility.Collapsed : Visibility.Visible;
            }
            catch
            {
                // Any failure of the query keeps the warning visible.
                borderPwInfo.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Monit 2 wymaga licencji All Inclusive — bez niej przyciski „Pobierz” i „Wyślij” są zablokowane,
        /// a powód braku licencji ustalamy w tle, bez blokowania UI; zwrócone zadanie kończy się po jego wpisaniu.
        /// </summary>
        public Task OdswiezStanAllIn()
        {
            // Flows other than Monit 2 always count as licensed, so UstawStanPracy and the fetch
            // gate never block them.
            if (!_wymagaAllInclusive)
            {
                _maAllInclusive = true;
                return Task.CompletedTask;
            }

            // The global flag decides at once and the buttons follow it. The background check
            // below only supplies the text explaining why the licence is missing.
            _maAllInclusive = UstawieniaGlobalne.AllInclusive;
            UstawStanBramki();

            if (_maAllInclusive) return Task.CompletedTask;

            var nip = (Aktywny.Licencja_NIP ?? "").Trim();
            // Each call takes a new generation number. If calls 1 and 2 are both pending when call
            // 1's result arrives, 1 != 2 and that result is dropped, so only the newest reason is
            // written.
            var mojePokolenie = ++_pokolenieBramki; // unieważnia ewentualny poprzedni wynik w tle

            return Task.Run(() =>
            {
                StatusLicencji status = null;
                // Any exception leaves status null, which OpisBrakuAllInclusive reports as a
                // failed check.
                try { status = UstawieniaGlobalne.SprawdzAllIn(nip, 1, 3000, false); } catch { }
                return status;
            }).ContinueWith(t =>
            {
                if (mojePokolenie != _pokolenieBramki) return;
                // The flag is checked again because it may have turned true while the check was
                // running.
                if (!_maAllInclusive)
                    txtAllInclusivePowod.Text = OpisBrakuAllInclusive(t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Włącza/wyłącza przyciski „Pobierz” i „Wyślij” oraz panel All Inclusive.</summary>
        private void UstawStanBramki()
        {
            // While work runs, the buttons stay under UstawStanPracy, so a licence refresh cannot
            // re-enable them mid-run. The panel is updated either way.
            if (!TrwaPraca)
            {
                btnPobierz.IsEnabled = _maAllInclusive;
                btnWyslij.IsEnabled = _maAllInclusive;
            }
            panelAllInclusive.Visibility = _maAllInclusive ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string OpisBrakuAllInclusive(StatusLicencji status)
        {
            // Checks run in a fixed order: failed download (including null), valid, blocked,
            // expired, and finally not found. The null-conditional access keeps the detail suffix
            // working when status is null.
            if (status == null || status.BladPobrania)
            {
                return "Nie udało się sprawdzić licencji All Inclusive (brak połączenia, firewall/proxy lub serwer licencji chwilowo niedostępny). " +
                       "Jeśli posiadasz aktywny pakiet, sprawdź status licencji na ekranie START i spróbuj ponownie." +
                       (string.IsNullOrEmpty(status?.BladPobraniaOpis) ? "" : " Szczegóły: " + status.BladPobraniaOpis);
            }
            // This method is only asked when the global flag is false, so a valid status here
            // still ends up described as a missing licence, with the text pointing at the base
            // licence.
            if (status.Wazna)
                return "Pakiet All Inclusive dla tego NIP jest aktywny, ale licencja podstawowa nie została sprawdzona (brak klucza albo tryb demo). " +
                       "Uzupełnij klucz i kliknij „Sprawdź licencję” na ekranie START.";
            if (status.Zablokowana)
                return "Licencja All Inclusive jest zablokowana" + (string.IsNullOrEmpty(status.Powod) ? "." : " — " + status.Powod + ".");
            if (status.Wygasla)
                return "Licencja All Inclusive wygasła" + (status.WaznaDo.HasValue ? " (ważna do " + status.WaznaDo.Value.ToString("yyyy-MM-dd") + ")." : ".") + " Odnów pakiet, aby wysyłać Monit 2.";
            return "Nie odnaleziono licencji All Inclusive dla NIP podanego w profilu. " +
                   "Przypomnienia i Monit 1 działają w licencji podstawowej — ostateczne wezwanie wymaga pakietu All Inclusive.";
        }

        private void LinkAllInclusive_Click(object sender, RoutedEventArgs e)
        {
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkAllInclusive);
        }

        private void hyperlinkPrzejdzDoStart_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.PokazPolaczenieZSubiektem();
        }

        private void LinkPomocPola_Click(object sender, RoutedEventArgs e)
        {
            // The help window is modal and owned by the hosting window.
            var okno = new Okna.PomocPwAdvWindow { Owner = Window.GetWindow(this) };
            okno.ShowDialog();
        }

        private void LinkKopiujPole_Click(object sender, RoutedEventArgs e)
        {
            // The field name comes from the current flow's configuration.
            FunkcjeUI.KopiujNazwePola(_nazwaPola, linkKopiujPole);
        }

        private void LinkKopiujPoleMonit1_Click(object sender, RoutedEventArgs e)
        {
            FunkcjeUI.KopiujNazwePola("A_Monit1", linkKopiujPoleMonit1);
        }

        private void tbParametr_LostFocus(object sender, RoutedEventArgs e)
        {
            // This ignores focus changes caused by WczytajZProfilu filling the box.
            if (!_isLoaded) return;

            // Non-numeric text is neither saved nor corrected; it stays in the box until
            // PobierzListeAsync rejects it or the next load replaces it.
            if (!int.TryParse(tbParametr.Text, out int wartosc)) return;
            if (wartosc == _parametr(Aktywny)) return;

            try
            {
                _ustawParametr(Aktywny, wartosc);
                UIManager.Zapisz();
                // After saving, the box shows the value the profile holds after the write.
                tbParametr.Text = _parametr(Aktywny).ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu ustawień modułu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Raport postępu z serwisu: status wiersza, tekst statusu i pasek postępu.
        /// </summary>
        private Progress<Postep> BudujRaportPostepu()
        {
            // A Progress created on the UI thread posts its callbacks to the UI context, so the
            // lambda may touch rows and controls. Both flows build it on the UI thread.
            return new Progress<Postep>(p =>
            {
                if (p.Dokument != null && p.StatusDokumentu != null)
                {
                    // The row is found by comparing Dokument with ==. Rows reported as sent are
                    // also unchecked, so a repeated send skips them.
                    var wiersz = ListaDokumentow.FirstOrDefault(r => r.Dokument == p.Dokument);
                    if (wiersz != null)
                    {
                        wiersz.Status = p.StatusDokumentu;
                        if (p.Wyslano)
                        {
                            wiersz.Wyslano = true;
                            wiersz.Zaznaczone = false;
                        }
                    }
                }

                // For example, Etap "Wysyłka", Aktualny 3 and Suma 10 show "Wysyłka... 3/10". With
                // Suma 0 only "Wysyłka..." is shown.
                txtStatus.Text = p.Suma > 0
                    ? p.Etap + "... " + p.Aktualny + "/" + p.Suma
                    : p.Etap + "...";

                // An indeterminate bar ignores Value, so Procent is applied only for determinate
                // reports.
                pbPostep.IsIndeterminate = p.Nieokreslony;
                if (!p.Nieokreslony)
                    pbPostep.Value = p.Procent;
            });
        }

        /// <summary>
        /// Wspólny dziennik: plik + panel pod spodem (wpisy do panelu trafiają przez Dispatcher).
        /// </summary>
        private ILog BudujLogger()
        {
            // Each run writes to a file log named by the flow prefix and to the on-screen panel
            // through DodajLog.
            var plik = new PlikLog(UstawieniaGlobalne.SciezkaLogow, _prefiksLogu);
            var akcja = new AkcjaLog((wiadomosc, rodzaj) => DodajLog(wiadomosc, rodzaj));
            return new ZlozonyLog(plik, akcja);
        }

        private void DodajLog(string wiadomosc, ERodzajInfo rodzaj)
        {
            // Log calls can come from the background task, so the entry is added synchronously on
            // the UI thread. The calling thread waits until the item is in the list.
            Dispatcher.Invoke(() =>
            {
                bool blad = rodzaj == ERodzajInfo.Blad;
                bool ostrzezenie = rodzaj == ERodzajInfo.Ostrzezenie;

                var pozycja = new ListBoxItem
                {
                    Content = $"[{DateTime.Now:HH:mm:ss}] {wiadomosc}",
                    Foreground = blad ? Brushes.Red : (ostrzezenie ? Brushes.DarkOrange : Brushes.Black),
                    FontWeight = blad ? FontWeights.Bold : FontWeights.Normal
                };

                // Each entry is scrolled into view so the newest line stays visible.
                lbLogi.Items.Add(pozycja);
                lbLogi.ScrollIntoView(pozycja);
            });
        }

        #region Panel logów — kopiowanie i porządki

        private void MenuKopiujZaznaczone_Click(object sender, RoutedEventArgs e) =>
            KopiujDoSchowka(lbLogi.SelectedItems);

        private void MenuKopiujWszystko_Click(object sender, RoutedEventArgs e) =>
            KopiujDoSchowka(lbLogi.Items);

        /// <summary>
        /// This clears only the on-screen panel; the file log is untouched.
        /// </summary>
        private void MenuWyczysc_Click(object sender, RoutedEventArgs e) =>
            lbLogi.Items.Clear();

        private void LinkKatalogLogow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists, so the open call never
                // targets a missing folder.
                Directory.CreateDirectory(UstawieniaGlobalne.SciezkaLogow);
                FunkcjeUI.OtworzAdres(UstawieniaGlobalne.SciezkaLogow);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć katalogu logów:\n\n" + ex.Message,
                    "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Ctrl+C kopiuje zaznaczone wpisy dziennika do schowka.</summary>
        private void lbLogi_KeyDown(object sender, KeyEventArgs e)
        {
            // The bitwise test also accepts Ctrl combined with other modifiers, such as
            // Ctrl+Shift+C. Marking the event handled stops the list's own handling of the keys.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                KopiujDoSchowka(lbLogi.SelectedItems);
            }
        }

        private void KopiujDoSchowka(IList items)
        {
            // With nothing selected the clipboard is left unchanged.
            if (items == null || items.Count == 0) return;

            var tekst = new StringBuilder();
            foreach (var pozycja in items)
            {
                // Panel entries are ListBoxItems whose Content holds the stamped text. Anything
                // else falls back to ToString.
                if (pozycja is ListBoxItem elementListy)
                    tekst.AppendLine(elementListy.Content?.ToString() ?? "");
                else
                    tekst.AppendLine(pozycja.ToString());
            }

            // Clipboard errors are reported in a message box instead of escaping the handler.
            try { Clipboard.SetText(tekst.ToString()); }
            catch (Exception ex) { MessageBox.Show("Błąd schowka: " + ex.Message); }
        }

        #endregion

        private void BtnDodajWyjatek_Click(object sender, RoutedEventArgs e)
        {
            var nowy = (tbNowyWyjatek.Text ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(nowy)) return;

            // The only format rule is that the text contains "@".
            if (!nowy.Contains("@"))
            {
                MessageBox.Show("Podaj poprawny adres e-mail.", "Wyjątki", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Duplicates are found by exact string comparison with the entries already in the
            // list.
            if (ListaWyjatkow.Contains(nowy))
            {
                MessageBox.Show("Ten adres jest już na liście.", "Wyjątki", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ListaWyjatkow.Add(nowy);
            ZapiszWyjatki();
            tbNowyWyjatek.Text = "";
        }

        private void BtnUsunWyjatek_Click(object sender, RoutedEventArgs e)
        {
            if (lbWyjatki.SelectedItem == null) return;
            // Only the first matching entry is removed.
            ListaWyjatkow.Remove(lbWyjatki.SelectedItem.ToString());
            ZapiszWyjatki();
        }

        private void ZapiszWyjatki()
        {
            try
            {
                // ToList hands the profile a new list, so later edits to the observable collection
                // do not change it until the next save.
                _ustawWyjatki(Aktywny, ListaWyjatkow.ToList());
                UIManager.Zapisz();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu wyjątków: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Stan pracy, wybór wierszy, wysyłka

        /// <summary>Blokuje edycję szablonu, gdy trwa praca modułu (pobieranie lub wysyłka).</summary>
        private void UstawBlokadeEdycji()
        {
            // The banner and the locked template areas both follow TrwaPraca as read at the moment
            // of the call.
            bool trwa = TrwaPraca;
            borderTrwaWysylka.Visibility = trwa ? Visibility.Visible : Visibility.Collapsed;
            gridTemat.IsEnabled = !trwa;
            stackZnaczniki.IsEnabled = !trwa;
            gridTresc.IsEnabled = !trwa;
            stackPrzyciskiSzablonu.IsEnabled = !trwa;
        }

        private void BtnZapiszSzablon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Subject and body reach the profile only through this button; typing in them only
                // refreshes the preview.
                _ustawTemat(Aktywny, tbTemat.Text);
                _ustawTresc(Aktywny, tbTresc.Text);
                UIManager.Zapisz();
                MessageBox.Show("Szablon (" + _nazwaModulu + ") został zapisany.", "Zapisano",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu szablonu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnWczytajSzablon_Click(object sender, RoutedEventArgs e)
        {
            // Picking a template fills the boxes but saves nothing; Zapisz szablon has to be used
            // afterwards.
            SzablonyDomyslne.PokazMenuWyboru(_szablonyWbudowane, btnWczytajSzablon, _nazwaModulu, szablon =>
            {
                tbTemat.Text = szablon.Temat;
                tbTresc.Text = szablon.Tresc;
                // tbTresc.TextChanged samo odświeża podgląd
            });
        }

        private void Znacznik_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any error during insertion, including an unexpected sender, is swallowed.
                if (!(sender is TextBlock tb)) return;

                // A TextBlock does not take focus by default, so clicking a placeholder leaves the
                // subject box focused. The placeholder is then appended to the end of the subject,
                // not inserted at the caret.
                if (tbTemat.IsKeyboardFocusWithin)
                {
                    tbTemat.Text += tb.Text;
                    return;
                }

                // In the body, a selection is replaced; otherwise the text goes in at the caret.
                // The body is then focused so typing can continue.
                if (tbTresc.SelectionLength > 0)
                    tbTresc.SelectedText = tb.Text;
                else
                    tbTresc.Document.Insert(tbTresc.CaretOffset, tb.Text);
                tbTresc.Focus();
            }
            catch { }
        }

        /// <summary>Zajmuje wspólne połączenie ze Sferą dla tego modułu; gdy pracuje inny moduł — ostrzega.</summary>
        private bool ZajmijPraceAlboOstrzez()
        {
            // When the shared lock is taken, the caller must release it with
            // PracaModulow.Zwolnij(_nazwaModulu). When it is not, the warning names the module
            // holding it.
            if (zensatia.Serwis.PracaModulow.SprobujZajac(_nazwaModulu)) return true;

            _powiadomienia.Ostrzezenie("Trwa już praca w module „" + zensatia.Serwis.PracaModulow.KtoPracuje + "”.\n\n" +
                                       "Wszystkie moduły korzystają z jednego połączenia ze Sferą Subiekta GT, więc mogą pracować tylko po kolei. " +
                                       "Poczekaj na zakończenie albo przerwij tamtą operację przyciskiem „Anuluj”.", "Ostrzeżenie");
            return false;
        }

        private bool SprawdzSfere()
        {
            if (SferaService.Uruchomiona) return true;

            _powiadomienia.Ostrzezenie("Brak połączenia z Subiektem GT — najpierw uruchom Sferę (ekran START → „2. Połączenie z Subiektem GT” → „Uruchom sferę”).",
                "Brak połączenia z Subiektem GT");
            return false;
        }

        /// <summary>
        /// The handler is async void; PobierzListeAsync catches fetch errors itself and reports
        /// them in the status and log.
        /// </summary>
        private async void btnPobierz_Click(object sender, RoutedEventArgs e)
        {
            await PobierzListeAsync();
        }

        /// <summary>
        /// True while the pre-send licence refresh is awaited. TrwaPraca is still false then, so
        /// this flag is what blocks a fetch or a second send during that time.
        /// </summary>
        private bool _sprawdzanieBramkiPrzedWysylka;
        private bool _maAllInclusive;

        private async Task PobierzListeAsync()
        {
            // This also blocks being re-entered from btnWyslij_Click's refresh path if work is
            // already running.
            if (TrwaPraca || _sprawdzanieBramkiPrzedWysylka) return;

            if (_wymagaAllInclusive && !_maAllInclusive)
            {
                _powiadomienia.Ostrzezenie("Monit 2 wymaga aktywnej licencji All Inclusive.", "Ostrzeżenie");
                return;
            }

            if (!SprawdzSfere()) return;

            if (!int.TryParse(tbParametr.Text, out int dni))
            {
                _powiadomienia.Ostrzezenie("Podaj poprawną liczbę dni.", "Ostrzeżenie");
                return;
            }
            // The parameter is saved before fetching, so the value used for this run persists.
            // Reading it back makes dni equal to what the profile actually stores.
            _ustawParametr(Aktywny, dni);
            UIManager.Zapisz();
            tbParametr.Text = _parametr(Aktywny).ToString();
            dni = _parametr(Aktywny);

            var postep = BudujRaportPostepu();
            // The lock is taken only after every early return, so from here on the finally block
            // always releases it.
            if (!ZajmijPraceAlboOstrzez()) return;

            var log = BudujLogger();
            var serwis = new MonitorService(Aktywny, log);
            // The profile is captured for the Monit 2 lambda, so its days-past-due threshold is
            // read from the same profile used to build the service.
            var profil = Aktywny;
            // Creating the source makes TrwaPraca true for the whole run.
            _anulowanie = new CancellationTokenSource();
            var ct = _anulowanie.Token;
            UstawStanPracy(true);

            try
            {
                txtStatus.Text = "Pobieranie danych z Subiekta GT...";
                log.Loguj($"Pobieranie listy dokumentów ({_nazwaModulu})...");

                // The switch uses Akcja as stored, and any other value falls to reminders. Monit 2
                // receives two thresholds: Monit 1's days past due and the entered days since
                // Monit 1. A token cancelled before the task starts also ends here with
                // OperationCanceledException.
                var lista = Akcja switch
                {
                    "monit1" => await Task.Run(() => serwis.PobierzMonity1(dni, postep, ct), ct),
                    "monit2" => await Task.Run(() => serwis.PobierzMonity2(profil.Monit1_DaysPastDue, dni, postep, ct), ct),
                    _        => await Task.Run(() => serwis.PobierzPrzypomnienia(dni, true, postep, ct), ct),
                };

                // Rows are replaced only after a successful fetch; on cancel or error the previous
                // rows stay.
                ListaDokumentow.Clear();
                foreach (var wiersz in lista)
                    ListaDokumentow.Add(new DgvDocumentRow(wiersz));

                txtStatus.Text = $"Pobrano {ListaDokumentow.Count} dokumentów.";
                log.Loguj($"Pobrano {ListaDokumentow.Count} dokumentów.");
                // The stale-list prompt in btnWyslij_Click measures from this moment.
                _chwilaPobrania = DateTime.Now; // od tej chwili liczymy wiek listy
            }
            catch (OperationCanceledException)
            {
                // A cancellation is logged as a warning, not as an error.
                txtStatus.Text = "Pobieranie anulowane.";
                log.Loguj("Pobieranie anulowane przez użytkownika.", ERodzajInfo.Ostrzezenie);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Błąd pobierania.";
                log.Loguj("Błąd pobierania: " + ex.Message, ERodzajInfo.Blad);
            }
            finally
            {
                // Cleanup runs on every path: the UI is reset, the source is disposed and nulled
                // so TrwaPraca turns false, the lock is released, and only then can the field
                // check run its query.
                UstawStanPracy(false);
                _anulowanie?.Dispose();
                _anulowanie = null;
                zensatia.Serwis.PracaModulow.Zwolnij(_nazwaModulu);
                // Po zwolnieniu pracy można znów sprawdzić pola własne:
                OdswiezPolaWlasne();
            }
        }

        /// <summary>
        /// Czyści listę dokumentów modułu i kasuje czas ostatniego pobrania.
        /// </summary>
        public void WyczyscListe()
        {
            ListaDokumentow.Clear();
            // Clearing the time means no stale-list prompt appears until the next fetch.
            _chwilaPobrania = null;
            // The status write is wrapped so that a failure here cannot stop the list from being
            // cleared.
            try { txtStatus.Text = "Gotowy"; } catch { }
        }

        /// <summary>
        /// Zdejmuje z widoku wiersze już wysłane — zostają tylko te, do których nic nie poszło.
        /// </summary>
        private void UsunWyslaneWiersze()
        {
            // The sent rows are copied first, because removing items while enumerating the
            // collection would throw.
            var wyslane = ListaDokumentow.Where(r => r.Wyslano).ToList();
            if (wyslane.Count == 0) return;

            // A pending row edit is committed first. WPF refuses to remove items while an edit
            // transaction is open, and any failure here is ignored.
            try { dgvDokumenty.CommitEdit(DataGridEditingUnit.Row, true); } catch { }

            foreach (var w in wyslane)
                ListaDokumentow.Remove(w);
        }

        private async void btnWyslij_Click(object sender, RoutedEventArgs e)
        {
            if (TrwaPraca || _sprawdzanieBramkiPrzedWysylka) return;

            // Another module holds the shared connection, so the call is used here only for its
            // warning.
            if (zensatia.Serwis.PracaModulow.Pracuje)
            {
                ZajmijPraceAlboOstrzez();
                return;
            }

            // Monit 2: przed wysyłką odświeżamy stan licencji.
            if (_wymagaAllInclusive)
            {
                // The flag is set before the awaits so no fetch or second send can start
                // meanwhile. The finally block clears it even if the refresh throws.
                _sprawdzanieBramkiPrzedWysylka = true;
                try
                {
                    // The profile is captured on the UI thread before the work moves to the thread
                    // pool.
                    var profilBramki = Aktywny;
                    await Task.Run(() => MonitorService.OdswiezStanLicencji(profilBramki));
                    // Awaited so that the warning below shows the reason of this check.
                    await OdswiezStanAllIn();
                }
                finally
                {
                    _sprawdzanieBramkiPrzedWysylka = false;
                }

                // If work started while the refresh was being awaited, this send is dropped.
                if (TrwaPraca) return;
                if (!_maAllInclusive)
                {
                    // Because OdswiezStanAllIn was awaited, txtAllInclusivePowod already holds the
                    // reason from this check.
                    _powiadomienia.Ostrzezenie("Monit 2 wymaga aktywnej licencji All Inclusive.\n\n" + txtAllInclusivePowod.Text, "Ostrzeżenie");
                    return;
                }
            }

            if (!SprawdzSfere()) return;

            // Only checked rows not yet flagged as sent are sent, so rows that went out in an
            // interrupted run are not repeated.
            var zaznaczone = ListaDokumentow
                .Where(x => x.Zaznaczone && !x.Wyslano)
                .ToList();

            if (!zaznaczone.Any())
            {
                _powiadomienia.Ostrzezenie("Zaznacz wiersze do wysyłki.", "Ostrzeżenie");
                return;
            }

            // Lista pobrana dawno — część faktur mogła zostać w tym czasie rozliczona.
            if (_chwilaPobrania != null &&
                (DateTime.Now - _chwilaPobrania.Value).TotalMinutes >= LISTA_STARA_MINUTY)
            {
                var minut = (int)(DateTime.Now - _chwilaPobrania.Value).TotalMinutes;
                var odpowiedz = _powiadomienia.Pytanie(
                    $"Lista dokumentów została pobrana {minut} min temu ({_chwilaPobrania.Value:HH:mm}). " +
                    "W tym czasie część faktur mogła zostać rozliczona w Subiekcie GT, a program sprawdza saldo tylko przy pobieraniu listy.\n\n" +
                    "Pobrać listę ponownie przed wysyłką? Zaznaczenie zostanie zachowane dla faktur, które nadal są na liście.\n\n" +
                    "„Nie” — wyślij od razu z obecnej listy.",
                    "Lista może być nieaktualna");
                // Choosing yes refetches and returns without sending, so the user reviews the
                // fresh list and clicks send again.
                if (odpowiedz)
                {
                    // Pamiętamy, co zaznaczone, i przywracamy po odświeżeniu:
                    var zaznaczoneId = new HashSet<int>(zaznaczone.Select(r => r.Dokument.Id));
                    await PobierzListeAsync();
                    int przywrocone = 0;
                    foreach (var r in ListaDokumentow)
                    {
                        if (zaznaczoneId.Contains(r.Dokument.Id))
                        {
                            r.Zaznaczone = true;
                            przywrocone++;
                        }
                    }
                    // For example, with 5 previously ticked and 4 still on the list, the status
                    // shows 4 of 5.
                    txtStatus.Text = $"Lista odświeżona — zaznaczonych {przywrocone} z {zaznaczoneId.Count} wcześniej wybranych. Sprawdź i kliknij „Wyślij”.";
                    return;
                }
            }

            // The lock is taken only after every prompt, so the refetch path above can take and
            // release it on its own.
            if (!ZajmijPraceAlboOstrzez()) return;

            var log = BudujLogger();
            var serwis = new MonitorService(Aktywny, log);
            var dokumenty = zaznaczone.Select(r => r.Dokument).ToList();
            // The send parameters come from the service for the current Akcja and are passed on
            // without being read here.
            var parametry = serwis.ParametryDlaAkcji(Akcja);
            var postep = BudujRaportPostepu();

            _anulowanie = new CancellationTokenSource();
            var ct = _anulowanie.Token;
            UstawStanPracy(true);

            try
            {
                // The token reaches only the service call; Task.Run itself gets none. How quickly
                // cancellation takes effect depends on where the service checks the token.
                var wynik = await Task.Run(() => serwis.Wyslij(dokumenty, parametry, postep, ct));

                // Returning from inside try still runs the finally block, which releases the lock
                // and clears sent rows.
                if (wynik.PominietoJuzDziala)
                {
                    txtStatus.Text = "Pominięto — ta akcja dla tego profilu już trwa.";
                    log.Loguj("Nie wysłano nic — ta sama akcja dla tego profilu już trwa (inne okno programu " +
                              "albo zadanie z Harmonogramu Windows).", ERodzajInfo.Ostrzezenie);
                    log.Loguj("Poczekaj, aż tamten przebieg się zakończy, i spróbuj ponownie.", ERodzajInfo.Ostrzezenie);
                    return;
                }

                // Tray balloon about a failed or broken-off send; the window decides whether it is hidden.
                if (wynik.Bledy > 0 || wynik.PrzerwanoWatchdogSmtp || wynik.PrzerwanoBladLogowaniaSmtp)
                {
                    (Window.GetWindow(this) as MainWindow)?.PokazBalonBledu(_nazwaModulu + ": "
                        + (wynik.PrzerwanoWatchdogSmtp ? "przerwano — serwer SMTP nie odpowiada. "
                        : wynik.PrzerwanoBladLogowaniaSmtp ? "przerwano — serwer SMTP odrzuca logowanie lub nadawcę. " : "")
                        + "Wysłano: " + wynik.Sukcesy + ", Błędy: " + wynik.Bledy);
                }

                // The two SMTP abort branches return before the normal summary. The limits in
                // their messages are constants on MonitorService.
                if (wynik.PrzerwanoWatchdogSmtp)
                {
                    txtStatus.Text = "Przerwano — serwer SMTP nie odpowiada. Wysłano: " + wynik.Sukcesy + ", Błędy: " + wynik.Bledy;
                    log.Loguj("Przerwano wysyłkę — serwer poczty nie odpowiedział " + MonitorService.LIMIT_TIMEOUTOW_SMTP + " razy pod rząd. " +
                              "Zdążyło wyjść: " + wynik.Sukcesy + ".", ERodzajInfo.Blad);
                    log.Loguj("Pozostałe dokumenty NIE zostały oznaczone, więc pójdą przy następnym uruchomieniu — nic nie przepadło.", ERodzajInfo.Blad);
                    log.Loguj("Sprawdź dostępność serwera poczty i ustawienia SMTP (Ustawienia → Konto pocztowe).", ERodzajInfo.Blad);
                    return;
                }

                if (wynik.PrzerwanoBladLogowaniaSmtp)
                {
                    txtStatus.Text = "Przerwano — serwer SMTP odrzuca logowanie lub nadawcę. Wysłano: " + wynik.Sukcesy + ", Błędy: " + wynik.Bledy;
                    log.Loguj("Przerwano wysyłkę — serwer poczty " + MonitorService.LIMIT_ODMOW_LOGOWANIA_SMTP + " razy pod rząd odrzucił logowanie albo adres nadawcy. " +
                              "Zdążyło wyjść: " + wynik.Sukcesy + ".", ERodzajInfo.Blad);
                    log.Loguj("Pozostałe dokumenty NIE zostały oznaczone, więc pójdą przy następnym uruchomieniu — nic nie przepadło.", ERodzajInfo.Blad);
                    log.Loguj("Sprawdź hasło, użytkownika i adres nadawcy (Ustawienia → Konto pocztowe → „Mail testowy”).", ERodzajInfo.Blad);
                    return;
                }

                // For example, 8 sent, 1 skipped, 2 errors and no marker errors show "Zakończono.
                // Wysłano: 8, Pominięto: 1, Błędy: 2". The marker count appears only when it is
                // above zero.
                txtStatus.Text = (wynik.Anulowano ? "Anulowano. " : "Zakończono. ")
                               + "Wysłano: " + wynik.Sukcesy + ", Pominięto: " + wynik.Pominiete + ", Błędy: " + wynik.Bledy
                               + (wynik.BledyZnacznika > 0 ? ", bez znacznika w Subiekcie: " + wynik.BledyZnacznika : "");

                string podsumowanie = wynik.Anulowano
                    ? $"Wysyłka anulowana. Zdążyło wyjść {wynik.Sukcesy} wiadomości ({_nazwaModulu}). "
                      + $"Pominięto: {wynik.Pominiete}, Błędy: {wynik.Bledy}"
                      + (wynik.BledyZnacznika > 0 ? $", bez znacznika w Subiekcie: {wynik.BledyZnacznika}" : "") + "."
                    : $"Zakończono. Wysłano {wynik.Sukcesy} wiadomości ({_nazwaModulu}). "
                      + $"Pominięto: {wynik.Pominiete}, Błędy: {wynik.Bledy}"
                      + (wynik.BledyZnacznika > 0 ? $", bez znacznika w Subiekcie: {wynik.BledyZnacznika}" : "") + ".";

                log.Loguj(podsumowanie);
                log.Loguj("Wysłane pozycje znikną z listy — zostaną na niej tylko te, do których nic nie poszło " +
                          "(pominięte i błędne). Możesz je poprawić i dosłać.");
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged only. Rows already flagged as sent by progress
                // reports are still removed in the finally block.
                log.Loguj("Nieoczekiwany błąd wysyłki: " + ex.Message, ERodzajInfo.Blad);
            }
            finally
            {
                // Rows are dropped on every exit path, based on the Wyslano flags set by the
                // progress callback.
                UsunWyslaneWiersze();
                UstawStanPracy(false);
                _anulowanie?.Dispose();
                _anulowanie = null;
                zensatia.Serwis.PracaModulow.Zwolnij(_nazwaModulu);
            }
        }

        private void btnAnuluj_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only signals the token; the running flow's finally block disposes and clears
            // it. With no work running, this does nothing.
            _anulowanie?.Cancel();
            // The button is disabled at once so the request cannot be repeated; UstawStanPracy
            // sets it again when the run ends.
            btnAnuluj.IsEnabled = false;
            txtStatus.Text = "Anulowanie — kończę bieżący etap...";
        }

        private void UstawStanPracy(bool trwa)
        {
            // Monit 2 bez All Inclusive ma przyciski wyłączone (zamiast
            // zwykłego !trwa), żeby zwolnienie pracy nie odblokowało ich wbrew bramce.
            btnWyslij.IsEnabled = !trwa && _maAllInclusive;
            // For flows other than Monit 2, _maAllInclusive is always true, so the buttons simply
            // follow !trwa.
            btnPobierz.IsEnabled = !trwa && _maAllInclusive;
            btnAnuluj.IsEnabled = trwa;
            // The bar is reset each time the state changes and shown only while work runs.
            pbPostep.Value = 0;
            pbPostep.IsIndeterminate = false;
            pbPostep.Visibility = trwa ? Visibility.Visible : Visibility.Collapsed;

            // Szablonu nie da się edytować w trakcie pracy:
            UstawBlokadeEdycji();
        }

        private void BtnZaznaczWszystko_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in ListaDokumentow) r.Zaznaczone = true;
        }

        private void BtnOdznaczWszystko_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in ListaDokumentow) r.Zaznaczone = false;
        }

        private void MenuZaznaczWybrane_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied before the rows are changed.
            foreach (var r in dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList())
                r.Zaznaczone = true;
        }

        private void MenuOdznaczWybrane_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList())
                r.Zaznaczone = false;
        }

        /// <summary>Spacja przełącza zaznaczenie wszystkich wybranych wierszy naraz.</summary>
        private void dgvDokumenty_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Space is handled here; all other keys pass through.
            if (e.Key != Key.Space) return;

            var zaznaczone = dgvDokumenty.SelectedItems.Cast<DgvDocumentRow>().ToList();
            if (zaznaczone.Any())
            {
                // If any selected row is unticked, all become ticked; if all are ticked, all are
                // unticked. For example, 3 selected with 2 ticked become 3 ticked.
                bool wszystko = !zaznaczone.All(r => r.Zaznaczone);
                foreach (var r in zaznaczone) r.Zaznaczone = wszystko;
            }
            // Space is marked handled even with no selection, so the grid never applies its own
            // Space handling.
            e.Handled = true;
        }

        #endregion

        #region Podgląd wiadomości (z prawdziwym silnikiem podmiany i realną stopką modułu)

        /// <summary>
        /// True while a preview render is queued on the dispatcher.
        /// </summary>
        private bool _renderZaplanowany;

        /// <summary>Każda zmiana treści odświeża podgląd.</summary>
        private void tbTresc_TextChanged(object sender, EventArgs e)
        {
            OdswiezPodglad();
        }

        /// <summary>Podgląd renderujemy raz na serię zmian — w tle dyspozytora.</summary>
        private void OdswiezPodglad()
        {
            // Keystrokes made before the dispatcher reaches Background priority produce one
            // render. The flag is cleared before rendering, so changes made during a render queue
            // another one.
            if (_renderZaplanowany) return;
            _renderZaplanowany = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _renderZaplanowany = false;
                RenderujPodglad();
            }));
        }

        private void RenderujPodglad()
        {
            try
            {
                // No render happens until the fields are loaded or while the named elements are
                // not yet available.
                if (!_isLoaded || wbPodglad == null || tbTresc == null) return;

                // The footer choice comes from the service, given the profile's WylaczStopke. The
                // header text tells the user which case applies.
                bool zeStopka = !MonitorService.CzyPominacStopke(Aktywny.WylaczStopke);
                textBlockNaglowekPodgladu.Text = zeStopka
                    ? "Podgląd wiadomości (ze stopką reklamową):"
                    : "Podgląd wiadomości (bez stopki — All Inclusive):";

                string tresc = tbTresc.Text;
                // A blank body shows an empty page instead of calling the generator.
                if (string.IsNullOrWhiteSpace(tresc))
                {
                    wbPodglad.NavigateToString("<html><body></body></html>");
                    return;
                }

                // The preview builds the body with the same GenerujTresc call that the test mail
                // uses, filled from a sample document for the current Akcja. The meta tags are
                // then added before navigation.
                string html = MonitorService.GenerujTresc(tresc, MonitorService.UtworzTestowyDokument(Akcja), zeStopka);
                wbPodglad.NavigateToString(WstrzyknijMetaHtml(html));
            }
            catch { }
        }

        /// <summary>Dokłada kodowanie UTF-8 i tryb IE=edge, gdy HTML sam ich nie deklaruje.</summary>
        private static string WstrzyknijMetaHtml(string html)
        {
            // HTML that already declares X-UA-Compatible is returned unchanged.
            if (html.Contains("X-UA-Compatible")) return html;

            const string meta = "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />\n" +
                                "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />";
            // Only the exact lowercase "<head>" tag is matched. Without it, for example with
            // "<HEAD>" or "<head lang=...>", the meta tags are put in front of the whole document.
            // When it is present, every occurrence gets them after it.
            if (!html.Contains("<head>")) return meta + "\n" + html;
            return html.Replace("<head>", "<head>\n" + meta + "\n");
        }

        private void BtnTestuj_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts with the profile's own mail address, or empty when there is none.
            string domyslnyAdres = Aktywny.Email?.MailAdres ?? "";
            var okno = new Okna.WprowadzTekstWindow(
                "Podaj adres e-mail do wysyłki testowej:", domyslnyAdres)
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog returns a nullable bool, and only an explicit true continues.
            if (okno.ShowDialog() != true) return;

            string doTestu = (okno.Odpowiedz ?? "").Trim();
            if (string.IsNullOrWhiteSpace(doTestu)) return;

            try
            {
                // Subject and body use the same sample document as the preview, so the
                // placeholders are filled the same way.
                var testowy = MonitorService.UtworzTestowyDokument(Akcja);
                string temat = MonitorService.PodstawZnaczniki(tbTemat.Text, testowy);
                string tresc = MonitorService.GenerujTresc(
                    tbTresc.Text, testowy, !MonitorService.CzyPominacStopke(Aktywny.WylaczStopke));

                // The message goes out synchronously on the UI thread through MailSender, outside
                // the PracaModulow lock used by fetch and send.
                MailSender.SendMail(doTestu, temat, tresc, null, null);

                MessageBox.Show("Wiadomość testowa (" + _nazwaModulu + ") została wysłana na: " + doTestu +
                                "\n\nTreść, temat i stopka są takie same jak w wysyłce do kontrahenta." +
                                "\nRóżnica: realna wysyłka dokłada załącznik PDF z fakturą.",
                    "Wysłano", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd wysyłki testowej: " + ex.Message,
                    "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
