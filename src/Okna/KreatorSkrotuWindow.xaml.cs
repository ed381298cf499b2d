/*
 * Builds a command line that runs the program in batch mode for a chosen profile and action. It
 * can copy that command to the clipboard, save it as a desktop .lnk shortcut or a .bat file, or
 * register it as a daily Windows Task Scheduler task through late-bound COM. The constructor fills
 * the combos and only then sets _oknoZainicjowane, so later selection changes regenerate the
 * command, file name and task name through OdswiezPolecenie. On load and on every profile change,
 * an asynchronous license check enables or disables all four action buttons. The shortcut, .bat
 * and task paths first ask through PotwierdzBrakRaportu and PotwierdzBrakPol, and the task path
 * also validates its inputs before calling UtworzZadanie.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using zensatia.Serwis;
using zensatia.UI_UserSettings;

namespace zensatia.Okna
{
    /// <summary>
    /// Kreator pomagający ustawić cykliczne uruchamianie w tle programu:
    ///  – tworzy gotowe polecenie uruchomienia,
    ///  – zapisuje skrót na pulpicie lub plik .bat (opcjonalnie),
    ///  – może automatycznie utworzyć zadanie w Harmonogramie Zadań Windows
    ///    (na prośbę użytkownika, natywne API Schedule.Service, bez zewnętrznych plików).
    /// Działa wyłącznie dla profili z ważną licencją All Inclusive.
    /// </summary>
    public partial class KreatorSkrotuWindow : Window
    {
        /// <summary>
        /// Profiles shown in comboProfil; the constructor turns a null argument into an empty list,
        /// so this is never null.
        /// </summary>
        private readonly List<Profil> _profile;
        /// <summary>
        /// Guards handlers that can fire while the constructor is still setting up controls; it
        /// becomes true only at the end of the constructor.
        /// </summary>
        private bool _oknoZainicjowane;
        /// <summary>
        /// Result of the latest license check; it drives the enabled state of the four action
        /// buttons.
        /// </summary>
        private bool _maAllInclusive;

        // Stałe TASK_* z Schedule.Service
        private const int TASK_TRIGGER_DAILY = 2;
        private const int TASK_ACTION_EXEC = 0;
        /// <summary>
        /// Passed to RegisterTaskDefinition, so registering again under an existing task name
        /// overwrites that task instead of failing.
        /// </summary>
        private const int TASK_CREATE_OR_UPDATE = 6;
        private const int TASK_LOGON_PASSWORD = 1;   // konto podane jawnie (działa też bez zalogowanego użytkownika)
        private const int TASK_LOGON_INTERACTIVE = 3; // uruchomienie w sesji zalogowanego użytkownika
        private const int TASK_RUNLEVEL_LUA = 0;
        /// <summary>
        /// Assigned to Settings.MultipleInstances in UtworzZadanie.
        /// </summary>
        private const int TASK_INSTANCES_IGNORE_NEW = 2;

        /// <summary>
        /// akcjaStartowa preselects the action; a value missing from TrybWsadowy.Akcje (or null)
        /// falls back to the first action.
        /// </summary>
        public KreatorSkrotuWindow(List<Profil> profile, string akcjaStartowa)
        {
            InitializeComponent();
            _profile = profile ?? new List<Profil>();
            comboProfil.ItemsSource = _profile;

            // A null action is searched as "", which normally yields -1 and so index 0.
            int akcjaIdx = Array.IndexOf(TrybWsadowy.Akcje, akcjaStartowa ?? "");
            comboAkcja.SelectedIndex = akcjaIdx >= 0 ? akcjaIdx : 0;

            // Preselects the globally active profile by case-insensitive name, else the first one;
            // with an empty list nothing is selected and OdswiezPolecenie shows the "choose a
            // profile" prompt.
            int idx = _profile.FindIndex(p => string.Equals(p.NazwaProfilu, UIManager.Ustawienia.AktywnyProfilNazwa, StringComparison.OrdinalIgnoreCase));
            if (_profile.Count > 0)
                comboProfil.SelectedIndex = idx >= 0 ? idx : 0;

            txtKontoWindows.Text = Environment.UserDomainName + "\\" + Environment.UserName;

            // Must be set before OdswiezPolecenie, which returns immediately while this flag is
            // false.
            _oknoZainicjowane = true;
            OdswiezPolecenie();
        }

        /// <summary>
        /// async void is needed because this is an event handler; the license check runs after the
        /// window is shown, so the window is usable while it is pending.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await OdswiezBramkeAllInclusiveAsync();
        }

        // ================== BRAMKA ALL INCLUSIVE ==================

        private async System.Threading.Tasks.Task OdswiezBramkeAllInclusiveAsync()
        {
            // Uses the NIP of the selected profile; with no profile the check runs with an empty
            // string.
            var prof = comboProfil.SelectedItem as Profil;
            string nip = (prof?.Licencja_NIP ?? "").Trim();

            StatusLicencji status = null;
            try
            {
                // SprawdzAllIn runs on the thread pool so the network check does not freeze the
                // UI; the code after await resumes on the UI thread, where the controls are
                // updated.
                status = await System.Threading.Tasks.Task.Run(() =>
                    UstawieniaGlobalne.SprawdzAllIn(nip, 1, 3000, false));
            }
            catch { }

            // Only a non-null status whose Wazna is true unlocks the actions.
            _maAllInclusive = status != null && status.Wazna;

            // Akcje dostępne tylko dla All Inclusive – zwykłe przyciski (Kopiuj, skrót, .bat)
            // oraz przycisk zakładający zadanie w Harmonogramie. Bez pakietu pokazujemy powód.
            btnKopiuj.IsEnabled = _maAllInclusive;
            btnUtworzSkrot.IsEnabled = _maAllInclusive;
            btnUtworzBat.IsEnabled = _maAllInclusive;
            btnUtworzZadanie.IsEnabled = _maAllInclusive;

            // The explanation panel appears only when the actions are locked, and its text is
            // refreshed each time.
            panelAllInclusive.Visibility = _maAllInclusive ? Visibility.Collapsed : Visibility.Visible;
            if (!_maAllInclusive) txtAllInclusivePowod.Text = OpisBrakuAllInclusive(status);
        }

        /// <summary>
        /// Picks the reason in a fixed priority: fetch failure or null status, then blocked, then
        /// expired, then simply no package. A status that is both blocked and expired therefore
        /// reports blocked.
        /// </summary>
        private static string OpisBrakuAllInclusive(StatusLicencji status)
        {
            // The null test is repeated in the appended detail because a null status also reaches
            // this branch and has no BladPobraniaOpis to read.
            if (status == null || status.BladPobrania)
                return "Nie udało się sprawdzić licencji All Inclusive (brak połączenia, firewall/proxy lub serwer licencji chwilowo niedostępny). Jeśli posiadasz aktywny pakiet, sprawdź status licencji na ekranie startowym programu i otwórz kreator ponownie."
                       + (status == null || string.IsNullOrEmpty(status.BladPobraniaOpis) ? "" : " Szczegóły: " + status.BladPobraniaOpis);
            if (status.Zablokowana)
                return "Licencja All Inclusive dla wybranego profilu jest zablokowana" + (string.IsNullOrEmpty(status.Powod) ? "." : " — " + status.Powod + ".");
            // The expiry date is appended as yyyy-MM-dd only when WaznaDo has a value.
            if (status.Wygasla)
                return "Licencja All Inclusive dla wybranego profilu wygasła" + (status.WaznaDo.HasValue ? " (ważna do " + status.WaznaDo.Value.ToString("yyyy-MM-dd") + ")." : ".");
            return "Wybrany profil nie ma licencji All Inclusive. Uruchamianie z Harmonogramu Windows (a więc i ten kreator) wymaga tego pakietu. Wysyłka z okna programu działa bez niego.";
        }

        private void LinkAllInclusive_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the address to the shell, so the system's default handler
            // opens it; any failure is shown rather than thrown.
            try { Process.Start(new ProcessStartInfo(UstawieniaGlobalne.LinkAllInclusive) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć strony: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The command text is rebuilt synchronously first, then the license is rechecked for the
        /// newly chosen profile, because each profile carries its own NIP.
        /// </summary>
        private async void ComboProfil_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_oknoZainicjowane) return;
            OdswiezPolecenie();
            await OdswiezBramkeAllInclusiveAsync();
        }

        /// <summary>
        /// Maps the combo index to an action name. An index outside the array, such as -1 when
        /// nothing is selected, falls back to "przypomnienia".
        /// </summary>
        private string WybranaAkcja()
        {
            int idx = comboAkcja.SelectedIndex;
            return (idx >= 0 && idx < TrybWsadowy.Akcje.Length) ? TrybWsadowy.Akcje[idx] : "przypomnienia";
        }

        /// <summary>Część nazwy pliku zależna od akcji, żeby u jednego operatora obok siebie
        /// pojawiły się trzy niezależne skróty/zadania (po jednym na każdy monit).</summary>
        private static string NazwaAkcjiDoPliku(string akcja)
        {
            // Any action other than monit1 or monit2 gets the same file-name part as reminders.
            switch (akcja)
            {
                case "monit1": return "Monit1";
                case "monit2": return "Monit2";
                default: return "Przypomnienia";
            }
        }

        private void ComboAkcja_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OdswiezPolecenie();
        }

        /// <summary>
        /// Rebuilds the command, the name warning, the suggested file name and the task name
        /// together. Each refresh overwrites the two name boxes, so a user's edits there are lost
        /// when the profile or action changes. For example, action monit1 and profile "Firma A"
        /// give the task name "Monitor platnosci - Monit1 - Firma A".
        /// </summary>
        private void OdswiezPolecenie()
        {
            if (!_oknoZainicjowane) return;
            var prof = comboProfil.SelectedItem as Profil;
            if (prof == null)
            {
                txtPolecenie.Text = "Wybierz profil, aby wygenerować polecenie.";
                return;
            }
            var akcja = WybranaAkcja();
            txtPolecenie.Text = TrybWsadowy.PolecenieWsadu(prof.NazwaProfilu, akcja);
            OstrzezOZnakachWNazwieProfilu(prof.NazwaProfilu);
            txtNazwaPliku.Text = "MonitorPlatnosci_" + NazwaAkcjiDoPliku(akcja) + "_" + TrybWsadowy.BezpiecznaNazwa(prof.NazwaProfilu, 40);
            txtNazwaZadania.Text = "Monitor platnosci - " + NazwaAkcjiDoPliku(akcja) + " - " + prof.NazwaProfilu;
        }

        /// <summary>Ostrzega, gdy nazwa profilu zawiera znaki, które mogą rozbić polecenie:
        /// cudzysłów, procent (zmienna w .bat) albo backslash na końcu.</summary>
        private void OstrzezOZnakachWNazwieProfilu(string nazwaProfilu)
        {
            // The checks are independent and their messages are joined with " oraz ". For example,
            // "Dział 50%" triggers only the percent warning, and "A\\ " (trailing space) triggers
            // the backslash warning because the name is trimmed at the end first.
            var nazwa = nazwaProfilu ?? "";
            var problemy = new List<string>();
            if (nazwa.Contains("\"")) problemy.Add("cudzysłów (\")");
            if (nazwa.Contains("%")) problemy.Add("znak procenta (%) — w pliku .bat zostanie potraktowany jak zmienna");
            if (nazwa.TrimEnd().EndsWith("\\")) problemy.Add("ukośnik odwrotny (\\) na końcu — rozbija cudzysłów w poleceniu");

            // Hides a warning left over from a previously selected profile.
            if (problemy.Count == 0)
            {
                txtOstrzezenieNazwa.Visibility = Visibility.Collapsed;
                return;
            }
            txtOstrzezenieNazwa.Visibility = Visibility.Visible;
            txtOstrzezenieNazwa.Text = "Uwaga: nazwa profilu zawiera " + string.Join(" oraz ", problemy)
                + ". Uruchomienie może się nie powieść — rozważ zmianę nazwy profilu.";
        }

        /// <summary>Przypomina, gdy program z Harmonogramu nie będzie miał jak powiadomić o swoich
        /// problemach: uruchomienie w tle nie pokazuje żadnego okna, więc bez raportu nikt nie
        /// dowie się, że wygasła licencja, SQL nie odpowiada albo zmieniono hasło operatora —
        /// zostanie tylko kod wyjścia w Harmonogramie i plik logu, którego nikt nie czyta.</summary>
        private bool PotwierdzBrakRaportu()
        {
            // With no profile there is nothing to check, so the action is not blocked here.
            var prof = comboProfil.SelectedItem as Profil;
            if (prof == null) return true;

            bool brakAdresata = string.IsNullOrWhiteSpace(prof.Logi_AdresAdmina);
            // Continues silently only when the report is enabled and an admin address is given;
            // every other combination asks.
            if (prof.Logi_WysylajRaport && !brakAdresata) return true;

            // A disabled report is named as the reason before a missing address, because the
            // address does not matter while the report is off.
            string powod = !prof.Logi_WysylajRaport
                ? "w profilu wyłączono wysyłkę raportu z uruchomień w tle"
                : "w profilu włączono raport, ale nie podano adresu administratora";

            // The default button is No, so pressing Enter cancels the action.
            var wynik = MessageBox.Show(
                "Uwaga: " + powod + " (Ustawienia → zakładka „Praca w tle” → „Raport z pracy w tle”).\n\n" +
                "Uruchomienie z Harmonogramu działa bez okna, więc jeśli wiadomości nie pójdą — " +
                "bo wygasła licencja, serwer SQL nie odpowiada albo zmieniono hasło operatora Subiekta GT — " +
                "nikt nie dostanie o tym wiadomości. Zostanie tylko kod wyjścia w Harmonogramie i plik logu na dysku.\n\n" +
                "Zalecane: włącz raport i podaj adres administratora przed utworzeniem zadania.\n\n" +
                "Kontynuować mimo to?",
                "Brak powiadomień o błędach", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
            return wynik == MessageBoxResult.Yes;
        }

        /// <summary>Przypomina, gdy podmiot profilu nie ma pól własnych (typu Data) do zapamiętywania
        /// wysłania — bez nich program nie ma jak uniknąć ponownej wysyłki.
        /// Definicje pól czytamy z bazy podmiotu przez uruchomioną Sferę aktywnego profilu.</summary>
        private bool PotwierdzBrakPol()
        {
            var prof = comboProfil.SelectedItem as Profil;
            if (prof == null) return true;

            // Like PotwierdzBrakRaportu, this returns true to continue and false to abort the
            // caller.
            var akcja = WybranaAkcja();
            // Names of the date-type custom fields the chosen action needs to remember what was
            // already sent.
            var potrzebne = PoleWlasneDok.PolaDlaAkcji(akcja);
            var opisAkcji = TrybWsadowy.OpisAkcji(akcja);
            // The field definitions can only be read when this profile is the globally active one
            // and its Sfera is running; otherwise definicje stays null and a reason is recorded.
            bool profilAktywny = string.Equals(prof.NazwaProfilu, UIManager.Ustawienia.AktywnyProfilNazwa, StringComparison.OrdinalIgnoreCase);

            List<DefinicjaPolaWlasnego> definicje = null;
            string powodBrakuDanych = null;

            if (!profilAktywny)
                powodBrakuDanych = "wybrany profil nie jest profilem aktywnym w oknie programu, a definicje pól czytam z bazy podmiotu przez uruchomioną Sferę aktywnego profilu";
            else if (!SferaService.Uruchomiona)
                powodBrakuDanych = "Sfera Subiekta GT nie jest uruchomiona (ekran START → „Uruchom sferę”)";
            else
            {
                // A read failure becomes part of the reason text instead of propagating, which
                // leaves definicje null.
                try { definicje = ZapytaniaSqlService.PobierzDefinicjePolMonitora(); }
                catch (Exception ex) { powodBrakuDanych = "nie udało się odczytać definicji pól własnych z bazy podmiotu: " + ex.Message; }
            }

            // When the check could not run, the question defaults to Yes; when fields are known to
            // be missing, the question below defaults to No.
            if (definicje == null)
            {
                var odpowiedz = MessageBox.Show(
                    "Nie mogę sprawdzić, czy podmiot profilu „" + prof.NazwaProfilu + "” ma pola własne " +
                    string.Join(" i ", potrzebne) + " (typ Data) na fakturach sprzedaży — " + powodBrakuDanych + ".\n\n" +
                    "Bez tych pól program nie ma jak zapamiętać, komu już wysłał " + opisAkcji.ToLowerInvariant() +
                    " — przy każdym uruchomieniu z Harmonogramu te same wiadomości pójdą do kontrahentów ponownie.\n\n" +
                    "Upewnij się, że pola istnieją (moduł w oknie pokazuje to na banerze nad listą). Kontynuować?",
                    "Nie sprawdzono pól własnych", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                return odpowiedz == MessageBoxResult.Yes;
            }

            // A field counts as present if it exists on any invoice object type. For example, with
            // needed fields [A, B] and A found on one type, brakujace is [B].
            var brakujace = potrzebne.Where(pole =>
                !PoleWlasneDok.TypyObiektowFaktur.Any(t => ZapytaniaSqlService.CzyJestPole(definicje, pole, t))).ToList();
            if (brakujace.Count == 0) return true;

            // Used only when more than one field is missing; a single field is quoted on its own.
            var co = string.Join(" ani ", brakujace.Select(b => "„" + b + "”"));
            var wynik = MessageBox.Show(
                "Podmiot profilu „" + prof.NazwaProfilu + "” nie ma pola własnego typu Data " + (brakujace.Count == 1 ? ("„" + brakujace[0] + "”") : co) +
                " na fakturach sprzedaży.\n\n" +
                "Bez tego pola program nie ma jak zapamiętać, komu już wysłał " + opisAkcji.ToLowerInvariant() + " — przy KAŻDYM uruchomieniu z Harmonogramu te same wiadomości pójdą do kontrahentów ponownie" +
                (akcja == "monit2" ? ", a Monit 2 bez pola Monitu 1 nie ma od czego liczyć odstępu (lista będzie pusta)" : "") + ".\n\n" +
                "Dodaj pola w Subiekcie GT: Parametry → Pola własne → obiekt „Faktura VAT sprzedaży” (wymaga rozszerzenia PLUS); nazwy pól skopiujesz odsyłaczem „kopiuj” w module.\n\n" +
                "Czy na pewno utworzyć zadanie bez tych pól?",
                "Brak pól własnych do zapamiętania wysyłki", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
            return wynik == MessageBoxResult.Yes;
        }

        // ================== AKCJE: SCHOWEK / SKRÓT / BAT ==================

        private void BtnKopiuj_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the command as currently displayed; any clipboard exception is reported
                // in a message box.
                Clipboard.SetText(txtPolecenie.Text);
                MessageBox.Show("Polecenie skopiowano do schowka.", "Skopiowano", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd schowka: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// A blank name falls back to a default, and each invalid file-name character splits the
        /// text so that Join turns it into "_". For example, "a/b:c" becomes "a_b_c".
        /// </summary>
        private string BezpiecznaNazwaPliku()
        {
            string baza = string.IsNullOrWhiteSpace(txtNazwaPliku.Text) ? "MonitorPlatnosci" : txtNazwaPliku.Text;
            return string.Join("_", baza.Split(Path.GetInvalidFileNameChars()));
        }

        private void BtnUtworzSkrot_Click(object sender, RoutedEventArgs e)
        {
            // Both confirmations run before anything is created, and declining either one aborts
            // silently.
            if (!PotwierdzBrakRaportu()) return;
            if (!PotwierdzBrakPol()) return;

            try
            {
                // The executable path is resolved before the save dialog, so a missing path fails
                // before the user picks a location.
                string exe = TrybWsadowy.SciezkaExe();
                if (string.IsNullOrEmpty(exe))
                {
                    MessageBox.Show("Nie udało się ustalić ścieżki programu.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Skrót (*.lnk)|*.lnk",
                    FileName = BezpiecznaNazwaPliku() + ".lnk",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (dlg.ShowDialog() != true) return;

                // Resolves the WScript.Shell COM class by ProgID; null means it is not registered
                // on this system.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    MessageBox.Show("Nie można utworzyć skrótu: brak dostępu do WScript.Shell w systemie.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                var prof = comboProfil.SelectedItem as Profil;
                // dynamic makes the member calls late-bound at run time; any binding or COM error
                // falls into the catch below.
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(dlg.FileName);
                shortcut.Description = "Monitor płatności — " + TrybWsadowy.OpisAkcji(WybranaAkcja()) + " — profil: " + (prof == null ? "(brak)" : prof.NazwaProfilu);
                shortcut.TargetPath = exe;
                // ",0" selects the first icon resource inside the executable.
                shortcut.IconLocation = exe + ",0";
                // The shortcut stores the executable and its arguments separately, built by the
                // same helper as the scheduled task's action.
                shortcut.Arguments = TrybWsadowy.ArgumentyWsadu(prof == null ? "" : prof.NazwaProfilu, WybranaAkcja());
                shortcut.Save();

                MessageBox.Show("Skrót został utworzony.\n\nZapisano w: " + dlg.FileName, "Utworzono skrót", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się utworzyć skrótu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void BtnUtworzBat_Click(object sender, RoutedEventArgs e)
        {
            // Same confirmations as for the shortcut.
            if (!PotwierdzBrakRaportu()) return;
            if (!PotwierdzBrakPol()) return;

            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Plik wsadowy (*.bat)|*.bat",
                    FileName = BezpiecznaNazwaPliku() + ".bat",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (dlg.ShowDialog() != true) return;

                var tresc = new StringBuilder();
                tresc.AppendLine("@echo off");
                // Switches the console code page to UTF-8 to match the encoding the file is
                // written in, so non-ASCII characters in the command are read correctly.
                tresc.AppendLine("chcp 65001 >nul");
                tresc.AppendLine("echo Uruchamiam Monitor platnosci (" + NazwaAkcjiDoPliku(WybranaAkcja()) + ")...");
                // Writes the command exactly as shown in the text box.
                tresc.AppendLine(txtPolecenie.Text);
                // ERRORLEVEL is captured immediately after the program, before echo can change it,
                // and exit /b returns it so whoever runs the .bat sees the program's exit code.
                tresc.AppendLine("set KOD=%ERRORLEVEL%");
                tresc.AppendLine("echo.");
                tresc.AppendLine("echo Operacja zakonczona (kod wyjscia: %KOD%).");
                tresc.AppendLine("exit /b %KOD%");

                // Written as UTF-8 without a byte-order mark, which cmd would otherwise read as
                // part of the first command.
                File.WriteAllText(dlg.FileName, tresc.ToString(), new UTF8Encoding(false));

                MessageBox.Show("Plik wsadowy .bat został utworzony.\n\nZapisano w: " + dlg.FileName +
                                "\n\nTen plik można wskazać w Harmonogramie Zadań Windows — poprawnie przekazuje argumenty i kod wyjścia." +
                                " Pamiętaj o ustawieniach zadania opisanych na dole kreatora.",
                                "Utworzono plik wsadowy", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się utworzyć pliku .bat: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        // ================== TWORZENIE ZADANIA W HARMONOGRAMIE ==================

        /// <summary>Włącza lub wyłącza pole hasła i opisuje, kiedy zadanie się uruchomi.</summary>
        private void CbNiezaleznieOdZalogowania_Zmieniono(object sender, RoutedEventArgs e)
        {
            // Ignored during setup; afterwards the password box is enabled only when running
            // without a logged-in user is chosen.
            if (!_oknoZainicjowane) return;

            bool niezaleznie = cbNiezaleznieOdZalogowania.IsChecked == true;
            passKontoWindows.IsEnabled = niezaleznie;
            txtInfoSesja.Text = niezaleznie
                ? "Zadanie zadziała bez zalogowanego użytkownika. Log na dysku, raport mailem i kod wyjścia działają zawsze."
                : "Zadanie uruchomi się TYLKO wtedy, gdy to konto jest zalogowane — na serwerze bez zalogowanego użytkownika wiadomości nie pójdą.";
        }

        private void BtnUtworzZadanie_Click(object sender, RoutedEventArgs e)
        {
            // Inputs are checked in order: profile, time, task name, account, password, account
            // mismatch, then the report and field confirmations. Any failure returns before the
            // scheduler is touched.
            var prof = comboProfil.SelectedItem as Profil;
            if (prof == null)
            {
                MessageBox.Show("Wybierz profil.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SprawdzGodzine fills godz and min only on valid input; on failure a format hint is
            // shown.
            if (!SprawdzGodzine(txtGodzina.Text, out int godz, out int min))
            {
                MessageBox.Show("Podaj godzinę w formacie HH:mm, np. 08:00.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string nazwaZadania = (txtNazwaZadania.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nazwaZadania))
            {
                MessageBox.Show("Podaj nazwę zadania.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string konto = (txtKontoWindows.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(konto))
            {
                MessageBox.Show("Podaj konto Windows, na którym ma działać zadanie.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool niezaleznieOdZalogowania = cbNiezaleznieOdZalogowania.IsChecked == true;
            // The password is read only in the logged-out mode; otherwise it stays null, which
            // interactive logon requires.
            string haslo = niezaleznieOdZalogowania ? passKontoWindows.Password : null;
            if (niezaleznieOdZalogowania && string.IsNullOrEmpty(haslo))
            {
                MessageBox.Show("Aby zadanie działało bez zalogowanego użytkownika, Windows wymaga hasła tego konta.\n\n" +
                                "Hasło trafi prosto do Harmonogramu — program go nie zapisuje.",
                                "Potrzebne hasło", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Zadanie uruchamiane na innym koncie niż to, na którym skonfigurowano profil,
            // nie odczyta haseł z profilu (SQL, operator Subiekta, SMTP) — są szyfrowane
            // na konto Windows, które je zapisało.
            if (!KontoZgodneZBiezacym(konto))
            {
                var wynik = MessageBox.Show(
                    "Profil skonfigurowano na koncie „" + Environment.UserDomainName + "\\" + Environment.UserName +
                    "”, a zadanie ma działać na „" + konto + "”.\n\n" +
                    "Hasła w profilu (SQL, operator Subiekta GT, SMTP) są szyfrowane na konto Windows, które je zapisało — z innego konta program ich nie odczyta i wysyłka zakończy się błędem.\n\n" +
                    "Utworzyć zadanie mimo to?",
                    "Inne konto niż bieżące", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (wynik != MessageBoxResult.Yes) return;
            }

            if (!PotwierdzBrakRaportu()) return;
            if (!PotwierdzBrakPol()) return;

            try
            {
                string akcja = WybranaAkcja();
                UtworzZadanie(nazwaZadania, prof, akcja, godz, min, konto, haslo, niezaleznieOdZalogowania);
                // The password box is cleared only after successful registration, so after a
                // failure it is kept for a retry.
                passKontoWindows.Clear();

                MessageBox.Show("Zadanie „" + nazwaZadania + "” zostało utworzone w Harmonogramie Zadań Windows.\n\n" +
                                "Uruchamianie: codziennie o " + godz.ToString("00") + ":" + min.ToString("00") + "\n" +
                                "Konto: " + konto + "\n" +
                                "Profil: „" + prof.NazwaProfilu + "”\n" +
                                "Akcja: " + TrybWsadowy.OpisAkcji(akcja) + "\n\n" +
                                "Sprawdź je w Harmonogramie Zadań (taskschd.msc). Pierwsze uruchomienie warto wywołać ręcznie przyciskiem „Uruchom”, żeby potwierdzić, że wszystko działa.",
                                "Zadanie utworzone", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Brak uprawnień do utworzenia zadania w Harmonogramie. Uruchom program jako administrator albo poproś administratora o założenie zadania na podstawie pliku .bat z tego kreatora.",
                    "Brak uprawnień", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się utworzyć zadania: " + ex.Message +
                                "\n\nNajczęstsza przyczyna to nieprawidłowe hasło konta Windows albo konto bez prawa „Logowanie w trybie wsadowym”. Alternatywa: zapisz plik .bat i dodaj zadanie ręcznie.",
                                "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Tworzy zadanie w Harmonogramie przez natywne Schedule.Service.
        /// Zadanie uruchamia EXE bezpośrednio – bez pośrednich plików .ps1/.bat.
        /// </summary>
        private void UtworzZadanie(string nazwaZadania, Profil profil, string akcjaWsadu, int godz, int min, string konto, string haslo, bool niezaleznieOdZalogowania)
        {
            // Steps: connect to the local Task Scheduler, take the root folder, build a new
            // definition, fill in its description, principal, settings, a daily trigger and an
            // exec action, then register it under the given account. Exceptions propagate to
            // BtnUtworzZadanie_Click.
            Type typ = Type.GetTypeFromProgID("Schedule.Service");
            if (typ == null)
                throw new InvalidOperationException("Brak dostępu do usługi Harmonogramu Zadań (Schedule.Service) w tym systemie.");

            dynamic svc = Activator.CreateInstance(typ);
            // Connect without arguments connects to the local machine as the current user.
            svc.Connect();

            dynamic root = svc.GetFolder("\\");
            // NewTask requires its flags argument to be 0.
            dynamic def = svc.NewTask(0);

            def.RegistrationInfo.Description = "Monitor płatności dla Subiekta GT (ZENRILOR) — " + TrybWsadowy.OpisAkcji(akcjaWsadu) + " — profil „" + profil.NazwaProfilu + "”. Zadanie utworzone przez kreator w programie.";
            def.RegistrationInfo.Author = "ZENRILOR — Monitor płatności";

            def.Principal.RunLevel = TASK_RUNLEVEL_LUA; // zwykłe uprawnienia

            def.Settings.Enabled = true;
            def.Settings.StartWhenAvailable = true;                     // pominięte uruchomienie – uruchom gdy tylko możliwe
            def.Settings.DisallowStartIfOnBatteries = false;            // na laptopie działaj też na baterii
            def.Settings.StopIfGoingOnBatteries = false;
            // ISO 8601 duration: four hours, after which the scheduler stops the run.
            def.Settings.ExecutionTimeLimit = "PT4H";                   // maksymalnie 4 godziny wykonania
            def.Settings.MultipleInstances = TASK_INSTANCES_IGNORE_NEW; // nie uruchamiaj drugiej instancji, gdy jedna trwa

            dynamic trigger = def.Triggers.Create(TASK_TRIGGER_DAILY);
            // Today's date plus the chosen time; for 08:05 this gives today at 08:05:00.
            DateTime start = DateTime.Today.AddHours(godz).AddMinutes(min);
            // Formatted without a zone suffix, so the scheduler reads it as local time, e.g.
            // "…T08:05:00"; InvariantCulture keeps the digits and separators fixed regardless of
            // the UI culture.
            trigger.StartBoundary = start.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); // strefa czasowa maszyny = uruchomienie lokalne
            // Repeats every day from the start boundary.
            trigger.DaysInterval = 1;
            trigger.Enabled = true;

            dynamic action = def.Actions.Create(TASK_ACTION_EXEC);
            string exe = TrybWsadowy.SciezkaExe();
            action.Path = exe;
            action.Arguments = TrybWsadowy.ArgumentyWsadu(profil.NazwaProfilu, akcjaWsadu);
            // The working directory is the executable's folder, so relative paths resolve there; a
            // null from GetDirectoryName becomes an empty string.
            action.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";

            // Hasło przekazujemy tylko przy logowaniu hasłem; przy logowaniu interaktywnym musi być null.
            root.RegisterTaskDefinition(
                nazwaZadania,
                def,
                TASK_CREATE_OR_UPDATE,
                konto,
                niezaleznieOdZalogowania ? haslo : null,
                niezaleznieOdZalogowania ? TASK_LOGON_PASSWORD : TASK_LOGON_INTERACTIVE,
                null);
        }

        /// <summary>
        /// Requires exactly one colon and two integers in range. For example, "8:5" gives 8 and 5,
        /// while "24:00" and "08:00:00" are rejected. On failure the out values may hold partly
        /// parsed numbers, but the caller ignores them.
        /// </summary>
        private static bool SprawdzGodzine(string tekst, out int godz, out int min)
        {
            godz = 0; min = 0;
            var czesci = (tekst ?? "").Trim().Split(':');
            if (czesci.Length != 2) return false;
            if (!int.TryParse(czesci[0], out godz) || !int.TryParse(czesci[1], out min)) return false;
            return godz >= 0 && godz <= 23 && min >= 0 && min <= 59;
        }

        /// <summary>Rozpoznaje konto wpisane w kreatorze jako bieżące (z podaniem lub bez
        /// domeny/.\ przed nazwą).</summary>
        private static bool KontoZgodneZBiezacym(string konto)
        {
            string biezaceSamo = Environment.UserName;
            string biezaceDomeny = Environment.UserDomainName + "\\" + Environment.UserName;
            return konto.Equals(biezaceSamo, StringComparison.OrdinalIgnoreCase)
                || konto.Equals(biezaceDomeny, StringComparison.OrdinalIgnoreCase)
                || konto.Equals(".\\" + biezaceSamo, StringComparison.OrdinalIgnoreCase);
        }
    }
}
