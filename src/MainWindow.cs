/*
 * Main window of a WPF desktop tool that keeps per-profile settings for a SQL Server connection,
 * an ERP session opened through SferaService and a license check, and that can hide to the system
 * tray and keep working in the background. The constructor restores geometry, fills the profile
 * list and controls, and starts a version check. ContentRendered then tests SQL, checks the
 * license and may start the ERP session. Switching, adding, cloning and deleting profiles all
 * follow one order: copy controls into the active profile, end any ERP session, change
 * AktywnyProfilNazwa and persist through UIManager.Zapisz, reset status labels, reload controls
 * and views, then run the profile start again. The flags _wczytywanieProfilu and _trwaStartSfery,
 * the license generation counter and PracaModulow.Pracuje stop event re-entry, overlapping async
 * runs, and anything that would tear down the connection while a module is working.
 */
using ADODB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using zensatia;
using zensatia.Moduly;
using zensatia.Okna;
using zensatia.Serwis;
using zensatia.UI_UserSettings;
using Debug = System.Diagnostics.Debug;
using Forms = System.Windows.Forms;

namespace zensatia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to true only at the end of the constructor. Until then, SizeChanged and the
        /// selection handlers return early, so restoring geometry and loading the first profile
        /// into controls neither saves settings nor switches profiles.
        /// </summary>
        public bool Zaladowany { get; private set; }

        /// <summary>
        /// Evaluated on every access, so it reflects whatever UIManager.Ustawienia reports as
        /// active at that moment. Async methods capture it before an await and compare references
        /// afterwards to detect a profile switch that happened in between.
        /// </summary>
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        /// <summary>
        /// Built from the controls by PobierzDanePolaczeniaDB and set to null when a connection
        /// test fails. ZaladujLoginyPodmiotu returns early on null, so operators can only be loaded
        /// after a successful test.
        /// </summary>
        private SqlConnectionStringBuilder serverConnBuilder;
        /// <summary>
        /// Replaced by PobierzDanePolaczeniaDB before each test and disposed in that test's finally
        /// block. It is used only for the test and the database list.
        /// </summary>
        private SqlConnection sqlConn = new SqlConnection();
        /// <summary>
        /// Operators of the selected database, bound as the ItemsSource of comboBoxOperatorGT. On
        /// each load or failure it is replaced with a new list rather than cleared.
        /// </summary>
        private List<InsUzytkownik> userzy = new List<InsUzytkownik>();
        /// <summary>
        /// Incremented at the start of every SprawdzLicencjeAsync run. A run whose captured value
        /// no longer matches after its awaits discards its result. Example: run A takes generation
        /// 1 and run B takes 2 while A waits; when A finishes it sees 1 != 2 and shows nothing.
        /// </summary>
        private int _pokolenieSprawdzaniaLicencji;

        // Ikona w zasobniku - program działa w tle po zamknięciu okna.
        private Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Set by the tray menu's exit item so Window_Closing skips the "keep running in
        /// background?" question. It is reset to false if the user then declines closing while a
        /// module is working.
        /// </summary>
        private bool _isExiting;
        /// <summary>
        /// True while the window is hidden in the tray. PokazBalonBledu shows balloons only while
        /// this is set, and CzySchowany exposes it read-only.
        /// </summary>
        private bool _zminimalizowano;
        /// <summary>
        /// Raised while code assigns combo boxes programmatically. The profile and database
        /// SelectionChanged handlers return early while it is set, so a programmatic selection is
        /// not mistaken for a user choice.
        /// </summary>
        private bool _wczytywanieProfilu;

        // Tytuł okna przed uruchomieniem Subiekta GT — żeby po ponownym uruchomieniu
        // Sfery nie doklejał kolejnych nazw podmiotów do już zmienionego tytułu.
        private readonly string TytulBazowy;

        /// <summary>
        /// Read-only view of the tray-hidden state, for code outside this window.
        /// </summary>
        public bool CzySchowany => _zminimalizowano;

        /// <summary>Serializuje przebiegi sprawdzania licencji.</summary>
        private readonly SemaphoreSlim _kolejkaLicencji = new SemaphoreSlim(1, 1);

        public MainWindow()
        {
            // The constructor's steps run in a fixed order: controls first, then geometry, the
            // profile list, profile values, the Zaladowany flag, the version check, and finally
            // the global reference.
            System.Threading.Thread.Sleep(200);

            InitializeComponent();

            // Captured right after InitializeComponent, before any ERP start can append entity,
            // version and operator to the title.
            TytulBazowy = this.Title;

            // Zasobnik systemowy (ikona w tle) + schowanie okna przyciskiem minimalizacji
            UtworzNotifyIcon();
            // A user minimize is routed to MainWindow_StateChanged, which hides the window to the
            // tray instead of leaving it on the taskbar.
            this.StateChanged += MainWindow_StateChanged;

            try
            {
                // An address that fails to parse throws from the Uri constructor. The exception is
                // swallowed so the window still opens, and the link is left without a target.
                hyperlinkPobierzWersje.NavigateUri = new Uri(UstawieniaGlobalne.LinkPobierz);
            }
            catch { }
            try
            {
                hyperlinkAllIn.NavigateUri = new Uri(UstawieniaGlobalne.LinkAllInclusive);
            }
            catch { }

            // Geometry is restored before the window is shown. The profile list is filled before
            // its values are loaded into controls, and both happen while Zaladowany is still
            // false, so the events they raise are ignored.
            PrzywrocGeometrieOkna();
            OdswiezListeProfili();
            WczytajProfilDoKontrolek();

            Zaladowany = true;
            // The returned Task is not awaited. SprawdzWersjeAsync catches its own errors, and the
            // constructor does not wait for the network call.
            SprawdzWersjeAsync();

            // Published last, so other code can reach the window only once construction has
            // finished.
            UstawieniaGlobalne.MainWindowRef = this;
        }

        /// <summary>
        /// Uruchamianie działań startowych po pierwszym wyrenderowaniu okna (zamiast w konstruktorze).
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // Runs after the first render, so startup connection tests and message boxes
                // appear over a visible window. The returned Task is not awaited: errors after its
                // first await are reported by its own catch, and this catch only sees exceptions
                // thrown before that point.
                UruchomProfilPoStarcieAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas uruchamiania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// ukryjEtykietePrzelaczania is true only from comboBoxProfile_SelectionChanged, which
        /// shows labelLadowanieProfilu before calling; the finally block hides it again.
        /// </summary>
        private async Task UruchomProfilPoStarcieAsync(bool ukryjEtykietePrzelaczania)
        {
            // Profil, dla którego startuje uruchamianie — jeżeli użytkownik przełączy profil w trakcie,
            // kontynuacja poniżej nie może dotknąć UI nowego profilu.
            var profilStartu = Aktywny;
            try
            {
                // The SQL test runs with a null sender, so on success it shows no confirmation, no
                // missing-entity warning and does not save the profile; a failure still shows an
                // error box. It is skipped unless ZapiszKontrolkiDoProfilu has earlier recorded a
                // successful connection for this profile.
                if (Aktywny.MSSQL_SkonfigurowanoPolaczenie)
                {
                    buttonTestujSQL_Click(null, null);
                }

                // Sprawdzenie licencji przy starcie profilu — bez wymuszania pobrania z serwera.
                await SprawdzLicencjeAsync(false);
                // If the user switched profiles during the license check, this run stops without
                // touching the new profile's controls.
                if (!ReferenceEquals(Aktywny, profilStartu))
                    return;

                // The ERP session starts automatically only when the profile stores the password.
                // The null sender suppresses informational dialogs such as the demo prompt.
                if (Aktywny.ERP_ZapisujHaslo)
                {
                    await UruchomSfereAsync(null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania profilu:\n\n" + ex.Message, "Subiekt GT - Monitor płatności", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The label is hidden only if the same profile is still active. If another switch
                // began meanwhile, that switch's own call handles the label.
                if (ukryjEtykietePrzelaczania && ReferenceEquals(Aktywny, profilStartu))
                    labelLadowanieProfilu.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>Wymuszenie odświeżenia kontrolki.</summary>
        private void OdswiezKontrolke(UIElement kontrolka)
        {
            try
            {
                // Invoking an empty action at Render priority blocks until the dispatcher has
                // processed pending work at that priority or higher. A label made visible just
                // before therefore gets painted before long synchronous work ties up the UI
                // thread. Any exception is swallowed.
                kontrolka.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
            }
            catch { }
        }

        #region Zasobnik / minimalizacja do paska

        private void UtworzNotifyIcon()
        {
            // The NotifyIcon starts hidden and is made visible only by MinimalizujDoPaska. Its
            // image is the icon associated with the running executable; if extraction fails, the
            // icon has no image.
            _notifyIcon = new Forms.NotifyIcon();
            try
            {
                _notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch { }

            _notifyIcon.Text = "Monitor płatności dla SGT";
            // Only the left button restores the window on a single click; the right button is left
            // to open the context menu.
            _notifyIcon.MouseClick += (s, args) =>
            {
                if (args.Button == Forms.MouseButtons.Left)
                    PokazZZasobnika();
            };
            // A double click also restores the window, whatever the button.
            _notifyIcon.DoubleClick += (s, args) => PokazZZasobnika();

            var menu = new Forms.ContextMenu();
            menu.MenuItems.Add("Pokaż", (s, args) => PokazZZasobnika());
            // The exit item sets _isExiting before Close, so Window_Closing skips the background
            // question but still runs the module-work check, saving and session shutdown.
            menu.MenuItems.Add("Zakończ", (s, args) =>
            {
                _isExiting = true;
                Close();
            });
            _notifyIcon.ContextMenu = menu;
        }

        private void PokazZZasobnika()
        {
            // Activate after restoring brings the window to the foreground instead of leaving it
            // behind other windows.
            PokazZTla();
            this.Activate();
        }

        /// <summary>Przywrócenie okna schowanego w zasobniku.</summary>
        public void PokazZTla()
        {
            // The flag is cleared first so error balloons stop. Show is needed because
            // MainWindow_StateChanged hid the window, and setting Normal then leaves the minimized
            // state. The tray icon is hidden once the window is back.
            _zminimalizowano = false;
            this.Show();
            this.WindowState = WindowState.Normal;
            this.ShowInTaskbar = true;
            try { _notifyIcon.Visible = false; }
            catch { }
        }

        /// <summary>Dymek o błędzie wysyłki — tylko gdy program działa w tle (okno schowane w zasobniku).</summary>
        public void PokazBalonBledu(string wiadomosc)
        {
            try
            {
                // Balloons appear only while the window is hidden in the tray; otherwise the call
                // does nothing. Any exception is swallowed, so reporting an error never throws
                // back into the caller.
                if (_zminimalizowano)
                {
                    // 1000 is the requested display time in milliseconds, followed by title, text
                    // and error icon.
                    _notifyIcon.ShowBalloonTip(1000, "Błąd wysyłki maili", wiadomosc, Forms.ToolTipIcon.Error);
                }
            }
            catch (Exception) { }
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // A user minimize goes to the tray: flag, icon and balloon come from
            // MinimalizujDoPaska, then the window is taken off the taskbar and hidden.
            if (WindowState == WindowState.Minimized)
            {
                MinimalizujDoPaska();
                ShowInTaskbar = false;
                Hide();
            }
        }

        /// <summary>
        /// MinimalizujDoPaska is also called from Window_Closing while the window is still visible.
        /// Setting WindowState to Minimized there raises StateChanged, whose handler hides the
        /// window, so both paths end with the window hidden and the icon shown.
        /// </summary>
        private void MinimalizujDoPaska()
        {
            _zminimalizowano = true;
            ShowInTaskbar = false;
            this.WindowState = WindowState.Minimized;
            try
            {
                _notifyIcon.Visible = true;
                _notifyIcon.BalloonTipTitle = "Monitor płatności dla SGT";
                _notifyIcon.BalloonTipText = "Pracuje teraz w tle";
                // Shows the "working in background" balloon with a requested timeout of 3000
                // milliseconds.
                _notifyIcon.ShowBalloonTip(3000);
            }
            catch { }
        }

        #endregion Zasobnik / minimalizacja do paska

        #region Geometria okna

        /// <summary>
        /// Przywraca pozycję i rozmiar okna zapamiętane w profilu — zanim okno zostanie pokazane,
        /// żeby nie było widać skoku z pozycji domyślnej na zapamiętaną.
        /// </summary>
        private void PrzywrocGeometrieOkna()
        {
            try
            {
                // Size values of 0 or less count as never saved and leave the XAML size in place.
                var ui = UIManager.Ustawienia;
                // Maksymalizację ustaw PRZED rozmiarem/pozycją — jej przywrócenie "normalny" nadpisuje wymiary.
                if (ui.Window_StateMaxim) this.WindowState = WindowState.Maximized;
                if (ui.Window_height > 0) this.Height = ui.Window_height;
                if (ui.Window_width > 0) this.Width = ui.Window_width;
                // Pozycja jest ważna tylko, gdy leży wewnątrz bieżącego ekranu —
                // inaczej (odłączony monitor) okno szukałoby się poza pulpitem.
                var ekran = Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).Bounds;
                if (ui.Window_posX >= 0 && ui.Window_posX <= ekran.Width) this.Left = ui.Window_posX;
                if (ui.Window_posY >= 0 && ui.Window_posY <= ekran.Height) this.Top = ui.Window_posY;
            }
            catch { }
        }

        /// <summary>Zapisuje rozmiar okna przy każdej zmianie - do profilu i na dysk.</summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Podczas inicjalizacji okna (InitializeComponent, maksymalizacja z profilu) nic nie zapisujemy.
            // Po załadowaniu zmiany rozmiaru to już działanie użytkownika.
            if (!Zaladowany) return;
            // Runs on every size change once loaded, including each step of a drag-resize, and
            // writes the whole settings store each time. Errors are swallowed so resizing never
            // shows a dialog.
            try
            {
                ZapamietajGeometrieOkna();
                UIManager.Zapisz();
            }
            catch { }
        }

        /// <summary>Maksymalizację zapisuje osobno — inaczej przywrócenie "normalny" nadpisałoby rozmiar.</summary>
        private void ZapamietajGeometrieOkna()
        {
            var ui = UIManager.Ustawienia;
            // Size and position are recorded only in the Normal state. Example: at 800x600 the
            // user maximizes; the flag becomes true and 800x600 stays stored, so un-maximizing
            // after the next start returns to that size.
            ui.Window_StateMaxim = this.WindowState == WindowState.Maximized;
            if (this.WindowState == WindowState.Normal)
            {
                ui.Window_height = this.Height;
                ui.Window_width = this.Width;
                ui.Window_posX = this.Left;
                ui.Window_posY = this.Top;
            }
        }

        #endregion Geometria okna

        #region Połączenie z Subiektem GT

        private void PobierzDanePolaczeniaDB()
        {
            // The connection is built from the current control values, not from the profile, so
            // unsaved edits are what gets tested.
            sqlConn = new SqlConnection();
            serverConnBuilder = new SqlConnectionStringBuilder();
            serverConnBuilder.DataSource = this.textBoxSqlSerwer.Text;

            // IsChecked is nullable; only true selects integrated security, while false or null
            // uses the SQL login fields.
            if (checkBoxAutentykacja.IsChecked == true)
            {
                serverConnBuilder.IntegratedSecurity = true;
            }
            else
            {
                serverConnBuilder.IntegratedSecurity = false;
                serverConnBuilder.UserID = textBoxSqlUser.Text;
                serverConnBuilder.Password = passwordBoxSqlPassword.Password;
            }
            // Timeout in seconds. Open runs on the UI thread, so an unreachable server can freeze
            // the window for up to this long.
            serverConnBuilder.ConnectTimeout = 30;
            sqlConn.ConnectionString = serverConnBuilder.ConnectionString;
        }

        /// <summary>
        /// A null sender marks a programmatic call from profile start. Only a non-null sender shows
        /// the success box and the missing-entity warning and saves the profile; errors are shown
        /// either way.
        /// </summary>
        private void buttonTestujSQL_Click(object sender, RoutedEventArgs e)
        {
            PobierzDanePolaczeniaDB();

            try
            {
                this.sqlConn.Open();
                labelStatusExpSQL.Content = "Połączono";
                labelStatusPolaczeniaSQL.Content = "Połączono";

                // z bazy MSSQL
                var podmioty = new List<string>();
                comboBoxPodmiotGT.Items.Clear();

                // GetSchema("Databases") returns one row per database on the server, with the name
                // in the database_name column.
                using (var dbSchema = this.sqlConn.GetSchema("Databases"))
                {
                    // Na serwerze SQL poza bazami Subiekt GT są jeszcze systemowe i pomocnicze
                    // (InsERT_Launcher, Nexo_*, eLinker_*) — pomijane.
                    foreach (DataRow database in dbSchema.Rows)
                    {
                        string databaseName = database.Field<string>("database_name");
                        // Exact system names and the listed prefixes are skipped. The comparisons
                        // are case-sensitive, so a name that differs only in case stays on the
                        // list.
                        if (databaseName.Equals("master") || databaseName.Equals("tempdb") ||
                            databaseName.Equals("model") || databaseName.Equals("msdb") ||
                            databaseName.Equals("InsERT_Launcher") ||
                            databaseName.StartsWith("Nexo_") || databaseName.StartsWith("eLinker_"))
                            continue;
                        podmioty.Add(databaseName);
                    }
                }

                // Sorted with the default string comparer before being added, so the combo box
                // lists names alphabetically.
                podmioty.Sort();

                for (int i = 0; i < podmioty.Count; i++)
                {
                    comboBoxPodmiotGT.Items.Add(podmioty[i]);
                }

                // Zapisany podmiot — jeżeli na serwerze jest; inaczej pozostaje na pustym wyborze.
                if (comboBoxPodmiotGT.Items.Contains(Aktywny.ERP_Podmiot))
                {
                    comboBoxPodmiotGT.SelectedIndex = comboBoxPodmiotGT.Items.IndexOf(Aktywny.ERP_Podmiot);
                    ZaladujLoginyPodmiotu(comboBoxPodmiotGT.Text);
                    expanderPolaczenieZBaza.IsExpanded = false;
                    expanderLicencja.IsExpanded = true;
                }
                else
                {
                    // With no match, the selection is cleared and the user has to pick an entity.
                    comboBoxPodmiotGT.SelectedIndex = -1;

                    // Komunikat tylko przy reakcji na wciśnięcie przycisku — nie przy starcie w tle.
                    if (sender != null && !string.IsNullOrWhiteSpace(Aktywny.ERP_Podmiot))
                        MessageBox.Show($"Podmiot \"{Aktywny.ERP_Podmiot}\" zapisany w profilu nie jest dostępny na tym serwerze.\n\nWskaż podmiot z listy, a następnie zapisz profil.",
                            "Zapisany podmiot niedostępny", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // The expander turns green even when the stored entity is missing, because the
                // server connection itself succeeded.
                ZmienExpanderNaZielono(expanderPolaczenieZBaza);

                if (sender != null)
                    MessageBox.Show("Połączenie z bazą poprawne", "Połączono", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                labelStatusExpSQL.Content = "Niepołączony";
                labelStatusPolaczeniaSQL.Content = "Niepołączony";
                ZmienExpanderNaCzerwono(expanderPolaczenieZBaza);
                // Clearing the builder makes ZaladujLoginyPodmiotu refuse to query with settings
                // that just failed.
                serverConnBuilder = null;
                MessageBox.Show(ex.Message, "Nie można połączyć", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                try
                {
                    // The connection is closed and disposed after every test; the next test gets a
                    // fresh one from PobierzDanePolaczeniaDB.
                    if (this.sqlConn.State == ConnectionState.Open)
                        this.sqlConn.Close();
                    this.sqlConn.Dispose();
                }
                catch { }
            }

            // 'sender' podaje źródło na podstawie którego można określić czy dane są użytkownika
            // i trzeba je zapisać
            if (sender != null)
                ZapiszProfilPoCichu();
        }

        private void ZaladujLoginyPodmiotu(string podmiot)
        {
            // Needs a non-null builder, which is only true after a successful test, and a
            // non-empty database name.
            if (podmiot == "" || serverConnBuilder == null)
            {
                return;
            }

            // The database name is bracket-quoted with any closing bracket doubled. Example: a]b
            // becomes [a]]b], so it stays one identifier.
            string queryString = "select uz_Id, uz_Identyfikator, uz_Nazwisko, uz_Imie " +
                "FROM [" + podmiot.Replace("]", "]]") + "].[dbo].[pd_Uzytkownik]";

            // Uses a new connection from the builder's string, because the test connection sqlConn
            // has already been disposed.
            using (var connection = new SqlConnection(serverConnBuilder.ConnectionString))
            {
                try
                {
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                    connection.Open();

                    SqlCommand command = new SqlCommand(queryString, connection);
                    SqlDataAdapter sda = new SqlDataAdapter(command);
                    DataTable dt = new DataTable();
                    sda.Fill(dt);

                    userzy = new List<InsUzytkownik>();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        InsUzytkownik insUzytkownik = new InsUzytkownik();
                        insUzytkownik.Login = dt.Rows[i]["uz_Identyfikator"].ToString();
                        // The direct cast requires uz_Id to be an int column. A DBNull or any
                        // other type throws InvalidCastException, and the catch path then empties
                        // the operator list.
                        insUzytkownik.Id = (int)dt.Rows[i]["uz_Id"];
                        insUzytkownik.Imie = dt.Rows[i]["uz_Imie"].ToString();
                        insUzytkownik.Nazwisko = dt.Rows[i]["uz_Nazwisko"].ToString();
                        userzy.Add(insUzytkownik);
                    }

                    // Odświeżenie ItemsSource — ponowne przypisanie listy po wyzerowaniu odświeża widok.
                    this.comboBoxOperatorGT.ItemsSource = null;
                    this.comboBoxOperatorGT.ItemsSource = userzy;
                    // Display and value both use InsUzytkownik.Nazwa. SelectedValue is therefore
                    // that string, which ZapiszKontrolkiDoProfilu stores as ERP_Operator and
                    // WczytajProfilDoKontrolek sets back.
                    this.comboBoxOperatorGT.DisplayMemberPath = "Nazwa";
                    this.comboBoxOperatorGT.SelectedValuePath = "Nazwa";

                    // The first operator is selected by default. It is replaced by the stored
                    // operator when one matches by Nazwa; if none matches, the first one stays
                    // selected.
                    if (comboBoxOperatorGT.Items.Count > 0)
                        comboBoxOperatorGT.SelectedIndex = 0;

                    var usr = userzy.Where(u => u.Nazwa == Aktywny.ERP_Operator).FirstOrDefault();
                    if (usr != null)
                        comboBoxOperatorGT.SelectedItem = usr;
                }
                catch (Exception ex)
                {
                    // The previous entity's operators must not stay on the list for this one.
                    userzy = new List<InsUzytkownik>();
                    // Unbinding the list empties the combo box so no stale selection stays visible
                    // after a failed load.
                    this.comboBoxOperatorGT.ItemsSource = null;
                    MessageBox.Show($"Nie udało się wczytać operatorów podmiotu \"{podmiot}\":\n\n" + ex.Message,
                        "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Closes explicitly before the using block disposes the connection.
                    if (connection.State == ConnectionState.Open)
                        connection.Close();
                }
            }
        }

        private void comboBoxPodmiotGT_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during construction and while profile values are loaded programmatically.
            // SelectedValue is null after the selection is cleared or the items are removed, so no
            // load happens then.
            if (!Zaladowany || _wczytywanieProfilu) return;
            if (this.comboBoxPodmiotGT.SelectedValue != null)
            {
                ZaladujLoginyPodmiotu(this.comboBoxPodmiotGT.SelectedValue.ToString());
            }
        }

        private void comboBoxOperatorGT_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void checkBoxAutentykacja_Checked(object sender, RoutedEventArgs e)
        {
            // Integrated security needs no login or password, so both fields are disabled.
            // WczytajProfilDoKontrolek also calls this directly with null arguments.
            this.textBoxSqlUser.IsEnabled = false;
            this.passwordBoxSqlPassword.IsEnabled = false;
        }

        private void checkBoxAutentykacja_Unchecked(object sender, RoutedEventArgs e)
        {
            // The SQL login fields are re-enabled for SQL authentication.
            this.textBoxSqlUser.IsEnabled = true;
            this.passwordBoxSqlPassword.IsEnabled = true;
        }

        /// <summary>Blokada jednorazowego uruchomienia Sfery — chroni przed wyścigiem dwóch uruchomień
        /// (np. zasobnik i przycisk w oknie), co prowadziłoby do utraty połączenia ERP.</summary>
        private bool _trwaStartSfery;

        private async void buttonUruchomSfere_Click(object sender, RoutedEventArgs e)
        {
            // An async void handler that the Return-key handler also calls with the password box
            // as sender. The await only keeps the start sequence in order; nothing waits for this
            // method.
            await UruchomSfereAsync(sender);
        }

        /// <summary>Uruchomienie Sfery — ścieżka pojedyncza dla przycisku w oknie i startu z profilu.</summary>
        /// <param name="sender">
        /// != null — uruchomienie na żądanie użytkownika (komunikaty informacyjne dozwolone).
        /// </param>
        private async Task UruchomSfereAsync(object sender)
        {
            // The flag is checked and set on the UI thread with no await in between. A second call
            // while the first is awaiting the license check returns immediately.
            if (_trwaStartSfery)
                return;
            // Module work is checked both before and after the license check, because a module can
            // start while the check is awaited.
            if (OstrzezGdyWysylkaPrzyStarcieSfery(sender))
                return;
            _trwaStartSfery = true;
            try
            {
                // Po zmianie profilu w trakcie sprawdzania licencji nie wolno kontynuować uruchamiania.
                var profilPrzed = Aktywny;
                // Always a non-forced check, so the license server is not forced on every session
                // start.
                await SprawdzLicencjeAsync(false);
                if (!ReferenceEquals(profilPrzed, Aktywny))
                    return;

                // Stan pracy mógł zmienić się w trakcie sprawdzania licencji.
                // Nie odpalamy ponownego uruchomienia Sfery, która przerwałaby działające połączenie.
                if (OstrzezGdyWysylkaPrzyStarcieSfery(sender))
                    return;

                // After the checks, the actual start runs synchronously on the UI thread.
                UruchomSferePoSprawdzeniuLicencji(sender);
            }
            finally
            {
                // Cleared in finally so every return path, early or by exception, allows a later
                // start.
                _trwaStartSfery = false;
            }
        }

        /// <summary>Start (ponowny) Sfery nie rozpocznie się, jeśli moduł jest w trakcie pracy —
        /// inaczej połączenie zostałoby zerwane pod aktywnymi wywołaniami.</summary>
        private bool OstrzezGdyWysylkaPrzyStarcieSfery(object sender)
        {
            // Returns true to block the start whenever a module is working. The explanatory dialog
            // appears only for user-triggered starts.
            if (!PracaModulow.Pracuje)
                return false;

            // Start na żądanie użytkownika — wyjaśnij, co wstrzymuje. Start z profilu w tle bez okienka.
            if (sender != null)
                MessageBox.Show(
                    $"Trwa praca modułu „{PracaModulow.KtoPracuje}” — nie można teraz uruchomić Sfery ponownie.\n\n" +
                    "Ponowne uruchomienie zamyka bieżące połączenie z Subiektem GT, " +
                    "więc pobieranie lub wysyłka straciłyby dostęp do dokumentów w trakcie pracy.\n\n" +
                    "Poczekaj na zakończenie albo przerwij pracę przyciskiem „Anuluj”.",
                    "Trwa praca", MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        /// <summary>Uruchomienie Sfery po zakończeniu sprawdzenia licencji (ramka await powraca na wątek UI).</summary>
        private void UruchomSferePoSprawdzeniuLicencji(object sender)
        {
            // In demo mode only a user start asks for confirmation; an automatic start from the
            // profile goes ahead silently.
            if (UstawieniaGlobalne.Demo && sender != null)
            {
                var result = MessageBox.Show("Brak ważnej licencji. Program zostanie uruchomiony w wersji demo. Czy chcesz kontynuować?", "Czy uruchomić demo?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            // Przed ponownym uruchomieniem zamknij poprzednie połączenie (np. po zmianie profilu).
            ZakonczSfereJesliDziala();
            // Any running session is ended first, and Uruchomiona is set to false explicitly
            // before the new attempt.
            SferaService.Uruchomiona = false;
            // The label is shown and painted through OdswiezKontrolke before the UI thread blocks
            // in the synchronous SferaService start.
            labelUruchamianieGT.Visibility = Visibility.Visible;
            OdswiezKontrolke(labelUruchamianieGT);

            try
            {
                // Controls are saved into the profile first because UruchomERP reads connection
                // fields from Aktywny, not from the controls. The password comes straight from the
                // box because the profile keeps it only when saving is enabled.
                ZapiszKontrolkiDoProfilu();

                UruchomERP(passwordBoxHasloGT.Password);

                // referencja w tytule okna
                try
                {
                    // Built from TytulBazowy each time, so repeated starts replace the suffix
                    // instead of stacking entity names.
                    this.Title = TytulBazowy + " - " + SferaService.Sub.PodmiotNazwa + " [" + SferaService.Sub.Wersja + "], " + SferaService.Sub.OperatorNazwa;
                }
                catch (Exception)
                {
                    // gdy powyższa wartość nie jest pobrana (z jakiegoś względu)
                }

                // weryfikacja NIP podmiotu (pomijana w demo)
                string nipPodmiotu = "";
                try
                {
                    nipPodmiotu = SferaService.PobierzNipPodmiotu();
                }
                catch { }
                // If reading the NIP throws, nipPodmiotu keeps its initial value and
                // SprawdzNipPodmiotu decides on that. On a mismatch the session is ended with
                // "Niepołączony" status rather than "Błąd".
                if (!SprawdzNipPodmiotu(nipPodmiotu))
                {
                    UstawSferaNieuruchomiona(false);
                    return;
                }

                // log uruchomienia na serwer — poza wątkiem UI.
                string nipProfilu = UstawieniaGlobalne.Nip;
                string bazaDoLogu = Aktywny.ERP_Podmiot;
                Task.Run(() => LogSerwera.WyslijLogUruchomienia(nipProfilu, nipPodmiotu, bazaDoLogu));

                // etykiety statusu
                this.labelStatusExpGT.Content = "Połączono";
                this.labelStatusPolaczeniaGT.Content = "Połączono";

                // zwinięcie panelu połączenia
                this.expanderPolaczenieGT.IsExpanded = false;
                // działające połączenie
                ZmienExpanderNaZielono(expanderPolaczenieGT);

                // Błąd ładowania danych ma tu zostawić komunikat, a nie cofać startu sfery (Subiekt już działa).
                try
                {
                    // A failure here only marks the status labels "Błąd" and reports the error;
                    // the session stays running.
                    OdswiezPoUruchomieniuSfery();
                }
                catch (Exception odswieżEx)
                {
                    labelStatusExpGT.Content = "Błąd";
                    labelStatusPolaczeniaGT.Content = "Błąd";
                    MessageBox.Show("Błąd ładowania danych z Subiekta GT:\n" + odswieżEx.Message);
                }

                // Komunikat informacyjny o wersji demo — tylko przy uruchomieniu przez użytkownika.
                if (UstawieniaGlobalne.Demo && sender != null)
                {
                    MessageBox.Show("Program działa w wersji demo.\n\nTo znaczy, że w jednym przebiegu " +
                        "wysłane zostaną maksymalnie " + LicznikWysylekDemo.LIMIT_NA_URUCHOMIENIE +
                        " wiadomości, a łącznie " + LicznikWysylekDemo.LIMIT_GLOBALNY + ".\n" +
                        "Jeśli chcesz skorzystać z pełnej funkcjonalności musisz zakupić licencję.",
                        "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }

                // Only user-triggered starts save the profile.
                if (sender != null)
                    ZapiszProfilPoCichu();
            }
            catch (Exception ex)
            {
                // Domknij stan sfery po nieudanym uruchomieniu.
                UstawSferaNieuruchomiona();
                // Błąd licencji Sfery — osobne okno z wyjaśnieniem.
                if (BrakSferyWindow.CzyBladLicencjiSfery(ex.Message))
                {
                    try
                    {
                        var okno = new BrakSferyWindow { Owner = this };
                        okno.PokazKomunikatSubiekta(ex.Message);
                        okno.ShowDialog();
                    }
                    catch
                    {
                        MessageBox.Show(ex.Message, "Błąd uruchomienia", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    MessageBox.Show(ex.Message, "Błąd uruchomienia", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Runs on every path, including the NIP-mismatch return and the demo refusal is
                // already past, so the "starting" label never stays visible.
                labelUruchamianieGT.Visibility = Visibility.Hidden;
            }
        }

        private void UruchomERP(string password)
        {
            // SQL address, authentication and credentials come from the active profile, with the
            // ERP password passed in separately.
            SferaService.Uruchom(
                false,
                Aktywny.MSSQL_Adres,
                Aktywny.ERP_Podmiot,
                Aktywny.MSSQL_Autentykacja,
                Aktywny.MSSQL_User,
                Aktywny.MSSQL_Password,
                Aktywny.ERP_Operator,
                password);
        }

        /// <summary>
        /// CzyBylBladUruchamiania picks "Błąd" for a failed start and "Niepołączony" for a
        /// deliberate stop. Zakoncz errors are swallowed so the status still resets.
        /// </summary>
        private void UstawSferaNieuruchomiona(bool CzyBylBladUruchamiania = true)
        {
            // Domknij połączenie z Subiektem.
            try { SferaService.Zakoncz(); } catch { }

            // tytuł pierwotny bez informacji o profilu
            try
            {
                this.Title = TytulBazowy;
            }
            catch (Exception)
            {

            }

            if (CzyBylBladUruchamiania)
            {
                labelStatusExpGT.Content = "Błąd";
                labelStatusPolaczeniaGT.Content = "Błąd";
            }
            else
            {
                labelStatusExpGT.Content = "Niepołączony";
                labelStatusPolaczeniaGT.Content = "Niepołączony";
            }
            ZmienExpanderNaCzerwono(expanderPolaczenieGT);

            // Odłączenie Subiekta — banery braku połączenia we wszystkich modułach.
            OdswiezBaneryBrakuSfery();
        }

        /// <summary>
        /// Wymusza odświeżenie baneru „Subiekt GT nie uruchomiony” we WSZYSTKICH modułach naraz.
        /// Trzeba wołać przy KAŻDEJ zmianie stanu połączenia.
        /// </summary>
        private void OdswiezBaneryBrakuSfery()
        {
            // Each view reference is null-checked, so any that is null is skipped.
            Modul_Przypomnienia?.OdswiezBanerSfery();
            Modul_Monit1?.OdswiezBanerSfery();
            Modul_Monit2?.OdswiezBanerSfery();
            Ustawienia_Ustawienia?.OdswiezBanerSfery();
        }

        /// <summary>
        /// Pokazuje panel połączenia z Subiektem GT na karcie startowej.
        /// </summary>
        public void PokazPolaczenieZSubiektem()
        {
            // Switches to the first tab, opens the connection panel and scrolls it into view;
            // other views call this to send the user to the connection settings.
            lewyTabControl.SelectedIndex = 0;
            expanderPolaczenieGT.IsExpanded = true;
            expanderPolaczenieGT.BringIntoView();
        }

        /// <summary>
        /// Zwraca true, gdy NIP profilu odpowiada NIP-owi wybranego podmiotu
        /// — inaczej licencja działałaby na niewłaściwym podmiocie.
        /// </summary>
        /// <param name="nipPodmiotu">Pobrany przez SferaService.PobierzNipPodmiotu() — pominięte w demo.</param>
        private bool SprawdzNipPodmiotu(string nipPodmiotu)
        {
            // Demo mode skips the NIP comparison entirely.
            if (UstawieniaGlobalne.Demo)
                return true;

            // The comparison itself is done by UstawieniaGlobalne.NipZgodny. On a mismatch the
            // user is told how to switch to demo, and false stops the start.
            if (!UstawieniaGlobalne.NipZgodny(UstawieniaGlobalne.Nip, nipPodmiotu))
            {
                MessageBox.Show("Podany NIP nie odpowiada numerowi NIP wybranego podmiotu " +
                    "w Subiekcie GT. Sprawdź poprawność numeru NIP. \n\nAby skorzystaj z wersji demonstracyjnej " +
                    "wpisz \"demo\" w pola NIP i Klucz.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Odświeżenie UI po uruchomieniu Sfery.
        /// </summary>
        public void OdswiezPoUruchomieniuSfery()
        {
            try
            {
                // The finally block refreshes the banners even if the data refresh throws. The
                // exception still propagates, and UruchomSferePoSprawdzeniuLicencji catches it.
                Ustawienia_Ustawienia.OdswiezDaneZeSfery();
            }
            finally
            {
                OdswiezBaneryBrakuSfery();
            }
        }

        #endregion Połączenie z Subiektem GT

        #region Licencja

        private void buttonSprawdzLicencje_Click(object sender, RoutedEventArgs e)
        {
            // W trakcie pracy modułu nie wolno zmieniać stanu licencji.
            if (PracaModulow.Pracuje)
            {
                if (sender != null)
                    MessageBox.Show(
                        $"Trwa praca modułu „{PracaModulow.KtoPracuje}” — sprawdzenie licencji zmieniłoby jej stan w trakcie pracy. " +
                        "Poczekaj na zakończenie.",
                        "Trwa praca", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Wywołanie programowe (bez nadawcy) nie wymusza pobrania z serwera.
            if (sender == null)
                _ = SprawdzLicencjeAsync(false);
            else
                _ = SprawdzLicencjeAsync(true);
        }

        /// <summary>
        /// Odświeżenie statusu licencji ze stroną sieci w tle
        /// </summary>
        internal async Task SprawdzLicencjeAsync(bool wymusPobranieZSerwera)
        {
            // Pokolenie sprawdzenia — pozwala porzucić wynik, gdy w międzyczasie wystartowało nowsze.
            int mojePokolenie = ++_pokolenieSprawdzaniaLicencji;

            // Read before any await so edits made during the check do not affect this run. The NIP
            // is trimmed, and every space is removed from the key; example: " AB CD " becomes
            // "ABCD".
            string nip = textBoxNip.Text.Trim();
            string klucz = textBoxKlucz.Text.Replace(" ", "").Trim();

            // "Sprawdzanie..." appears at once, even for runs whose results are later discarded.
            UstawStatusLicencji("Sprawdzanie...", "", UstawieniaGlobalne.KolorOstrzezenie);

            // The semaphore allows one refresh at a time; a second run waits here until the first
            // one's Task.Run has finished.
            await _kolejkaLicencji.WaitAsync();
            StanLicencji stan;
            try
            {
                // Ręczne sprawdzenie (wymusPobranieZSerwera) — więcej prób pobrania z serwera.
                int proby = wymusPobranieZSerwera ? 3 : 2;
                stan = await Task.Run(() =>
                {
                    // Blokada chroni ustawienia przed równoczesnym odczytem przez moduły;
                    // w trakcie pracy modułu licencji nie odświeżamy.
                    lock (UstawieniaGlobalne.BlokadaOdswiezania)
                    {
                        // Module work is re-checked inside the lock. Returning null makes the
                        // caller show "Nie sprawdzono" instead of a result.
                        if (PracaModulow.Pracuje)
                            return null;
                        return UstawieniaGlobalne.OdswiezStanLicencji(nip, klucz, null, proby, wymusPobranieZSerwera);
                    }
                });
            }
            finally
            {
                // Released in finally so a throwing refresh cannot block later checks. The
                // exception then propagates out of SprawdzLicencjeAsync to its caller.
                _kolejkaLicencji.Release();
            }

            // Wyświetlamy wynik tylko, gdy to najnowsze sprawdzenie.
            if (mojePokolenie != _pokolenieSprawdzaniaLicencji)
                return;

            if (stan == null)
            {
                UstawStatusLicencji("Nie sprawdzono", "— trwa praca modułu, spróbuj po jej zakończeniu", UstawieniaGlobalne.KolorOstrzezenie);
                return;
            }

            // zapiszProfil is true only for forced, user-triggered checks, so background checks
            // never save the profile.
            PokazStanLicencji(stan, nip, klucz, "dd-MM-yyyy", wymusPobranieZSerwera);
        }

        private void PokazStanLicencji(StanLicencji stan, string nip, string klucz, string formatDaty, bool zapiszProfil)
        {
            // A missing basic status is replaced by a default StatusLicencji so the property reads
            // below need no null checks.
            var licencja = stan.Podstawowa ?? new StatusLicencji();

            // The literal "demo" in either field, in any case, shows DEMO with a green panel,
            // whatever UstawieniaGlobalne.Demo says.
            if (klucz.ToLower() == "demo" || nip.ToLower() == "demo")
            {
                UstawStatusLicencji("DEMO", "", UstawieniaGlobalne.KolorOstrzezenie);
                ZmienExpanderNaZielono(expanderLicencja);
            }
            else if (!UstawieniaGlobalne.Demo)
            {
                // For a non-demo license the detail is "dożywotnio" when perpetual, "do " plus the
                // formatted date when one exists, and empty otherwise.
                UstawStatusLicencji("Aktywna", licencja.Bezterminowa ? "dożywotnio" :
                    (licencja.WaznaDo.HasValue ? "do " + licencja.WaznaDo.Value.ToString(formatDaty) : ""), UstawieniaGlobalne.KolorSukces);

                // Zwijamy panel licencji tylko przy pomyślnym sprawdzeniu — przy błędzie Expander
                // zostaje rozwinięty i widoczny szczegół powodu.
                expanderLicencja.IsExpanded = false;
                ZmienExpanderNaZielono(expanderLicencja);
            }
            else
            {
                // In demo mode the reason picks the label, and every case turns the panel red. A
                // blocked license gets "Zablokowana:" with a colon only when there is detail text
                // to follow.
                switch (UstawieniaGlobalne.PowodDemo)
                {
                    case EPowodDemo.Zablokowana:
                        UstawStatusLicencji(string.IsNullOrEmpty(UstawieniaGlobalne.PowodDemoSzczegoly) ? "Zablokowana" : "Zablokowana:", UstawieniaGlobalne.PowodDemoSzczegoly, UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.Wygasla:
                        UstawStatusLicencji("Wygasła", UstawieniaGlobalne.PowodDemoSzczegoly, UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.BlednyKlucz:
                        UstawStatusLicencji("Błędny klucz", "", UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.BladPobrania:
                        UstawStatusLicencji("Błąd pobrania licencji", "", UstawieniaGlobalne.KolorBlad);
                        break;
                    default:
                        UstawStatusLicencji("Brak takiej licencji", "", UstawieniaGlobalne.KolorBlad);
                        break;
                }
                ZmienExpanderNaCzerwono(expanderLicencja);
            }

            // AllIn status is shown on every branch, including demo.
            PokazStatusAllIn(stan.AllIn, formatDaty);

            if (zapiszProfil)
                ZapiszProfilPoCichu();
        }

        /// <summary>
        /// Status licencji AllInclusive.
        /// </summary>
        private void PokazStatusAllIn(StatusLicencji allIn, string formatDaty)
        {
            // A missing AllIn status is treated as a default StatusLicencji.
            if (allIn == null) allIn = new StatusLicencji();

            string status;
            string doKiedy = "";
            Brush kolor;

            // Checks run in order, and the first match wins: valid, fetch error, blocked, expired,
            // otherwise inactive. An expired license shows its date without the "do " prefix.
            if (allIn.Wazna)
            {
                status = "Aktywny";
                doKiedy = allIn.Bezterminowa ? "dożywotnio" :
                    (allIn.WaznaDo.HasValue ? "do " + allIn.WaznaDo.Value.ToString(formatDaty) : "");
                kolor = UstawieniaGlobalne.KolorSukces;
            }
            else if (allIn.BladPobrania)
            {
                status = "Błąd pobrania";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else if (allIn.Zablokowana)
            {
                status = "Zablokowany";
                doKiedy = allIn.Powod ?? "";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else if (allIn.Wygasla)
            {
                status = "Wygasł";
                doKiedy = allIn.WaznaDo.HasValue ? allIn.WaznaDo.Value.ToString(formatDaty) : "";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else
            {
                status = "Nieaktywny";
                kolor = UstawieniaGlobalne.KolorOstrzezenie;
            }

            // Status pokazany w dwóch miejscach - w podsumowaniu i w panelu licencji.
            labelStatusAllIn.Content = status;
            labelStatusExpAllIn.Content = status;
            labelStatusAllInDo.Content = doKiedy;
            labelStatusExpAllInDo.Content = doKiedy;

            labelStatusAllIn.Foreground = kolor;
            labelStatusExpAllIn.Foreground = kolor;
            labelStatusAllInDo.Foreground = kolor;
            labelStatusExpAllInDo.Foreground = kolor;

            // Link do zakupu AllInclusive widoczny tylko, gdy AllIn nie jest aktywny.
            textBlockLinkAllIn.Visibility = allIn.Wazna ? Visibility.Collapsed : Visibility.Visible;

            // Widok ustawień zależy od stanu AllIn — po (de)aktywacji aktualizuje się od razu.
            OdswiezDostepnoscFunkcjiAllIn();
        }

        /// <summary>
        /// Przekazuje stan AllIn do widoku ustawień.
        /// </summary>
        private void OdswiezDostepnoscFunkcjiAllIn()
        {
            Ustawienia_Ustawienia?.OdswiezStanAllIn();
        }

        private void UstawStatusLicencji(string status, string doKiedy, Brush kolorDoKiedy)
        {
            // Status text goes to both the summary and the panel label.
            this.labelStatusLicencji.Content = status;
            this.labelStatusExpLicencji.Content = status;

            this.labelStatusLicencjiDo.Content = doKiedy;
            this.labelStatusExpLicencjiDo.Content = doKiedy;

            // Data ważności w kolorze statusu (zielona gdy aktywna, czerwona gdy zablokowana/wygasła/brak pobrania).
            this.labelStatusLicencjiDo.Foreground = kolorDoKiedy;
            this.labelStatusExpLicencjiDo.Foreground = kolorDoKiedy;
        }

        #endregion Licencja

        public void ZmienExpanderNaZielono(Expander expander)
        {
            // An alpha of 20 out of 255 gives a faint green tint over the expander background.
            expander.Background = new SolidColorBrush(Color.FromArgb(20, 6, 122, 27));
        }

        public void ZmienExpanderNaCzerwono(Expander expander, bool ZmienNaDemo = false)
        {
            // Same faint tint in red. The optional ZmienNaDemo flag also switches the global state
            // to demo.
            expander.Background = new SolidColorBrush(Color.FromArgb(20, 211, 5, 5));

            if (ZmienNaDemo)
            {
                UstawieniaGlobalne.Demo = true;
            }
        }

        #region Profile

        private void OdswiezListeProfili()
        {
            // Blokada zdarzenia SelectionChanged — programowy wybór aktywnego profilu nie może
            // wywołać przełączenia profilu.
            try
            {
                // Raised first so the programmatic SelectedItem assignment does not trigger a
                // profile switch.
                _wczytywanieProfilu = true;

                // Setting ItemsSource to null before reassigning forces a rebind, so added,
                // renamed or removed profiles appear. The active profile is then selected by
                // reference.
                this.comboBoxProfile.ItemsSource = null;
                this.comboBoxProfile.ItemsSource = UIManager.Ustawienia.Profile;
                this.comboBoxProfile.DisplayMemberPath = "NazwaProfilu";
                this.comboBoxProfile.SelectedItem = Aktywny;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas ładowania profili:\n\n" + ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed load does not leave selection events disabled.
                _wczytywanieProfilu = false;
            }
        }

        /// <summary>Ładuje ustawienia aktywnego profilu do kontrolek okna.</summary>
        private void WczytajProfilDoKontrolek()
        {
            // Blokada zdarzeń — programowe przypisanie Text/SelectedValue wywołuje SelectionChanged.
            try
            {
                // Raised so that assigning Text and SelectedValue below does not trigger entity or
                // profile switching.
                _wczytywanieProfilu = true;

                var profil = Aktywny;
                textBoxSqlSerwer.Text = profil.MSSQL_Adres;
                textBoxSqlUser.Text = profil.MSSQL_User;
                passwordBoxSqlPassword.Password = profil.MSSQL_Password;
                checkBoxAutentykacja.IsChecked = profil.MSSQL_Autentykacja;

                // Before any SQL test the entity list is empty, including right after
                // ZresetujStanPoZmianieProfilu, so the stored entity is added as the only item and
                // Text can show it.
                if (comboBoxPodmiotGT.Items.Count == 0 && !string.IsNullOrWhiteSpace(profil.ERP_Podmiot))
                    comboBoxPodmiotGT.Items.Add(profil.ERP_Podmiot);
                comboBoxPodmiotGT.Text = profil.ERP_Podmiot;
                // Matches through SelectedValuePath "Nazwa", so it only selects something when an
                // operator list is already bound.
                comboBoxOperatorGT.SelectedValue = profil.ERP_Operator;
                // The ERP password is shown only if the profile stores it.
                passwordBoxHasloGT.Password = profil.ERP_ZapisujHaslo ? profil.ERP_Haslo : "";
                checkBoxZapisujHasloGT.IsChecked = profil.ERP_ZapisujHaslo;

                textBoxNip.Text = profil.Licencja_NIP;
                textBoxKlucz.Text = profil.Licencja_Klucz;

                // Opis poleceń do wsadu — od razu zgodny z profilem.
                OdswiezPolecenieWsadu();

                // Stan pól logowania SQL zgodny z trybem autentykacji.
                if (checkBoxAutentykacja.IsChecked == true)
                    checkBoxAutentykacja_Checked(null, null);
                else
                    checkBoxAutentykacja_Unchecked(null, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień profilu:\n\n" + ex.Message);
            }
            finally
            {
                _wczytywanieProfilu = false;
            }
        }

        /// <summary>Kopiuje kontrolki do aktywnego profilu.</summary>
        private void ZapiszKontrolkiDoProfilu()
        {
            var profil = Aktywny;

            // The SQL password from the box is always copied, unlike the ERP password below.
            profil.MSSQL_Adres = textBoxSqlSerwer.Text;
            profil.MSSQL_User = textBoxSqlUser.Text;
            profil.MSSQL_Password = passwordBoxSqlPassword.Password;
            profil.MSSQL_Autentykacja = checkBoxAutentykacja.IsChecked == true;

            // Ten flag decyduje, czy startowy auto-SQL w ogóle się uruchomi.
            if (labelStatusPolaczeniaSQL.Content.ToString() == "Połączono")
                profil.MSSQL_SkonfigurowanoPolaczenie = true;

            // Pusty tekst podmiotu nie nadpisuje zapisanego podmiotu.
            if (!string.IsNullOrWhiteSpace(comboBoxPodmiotGT.Text))
                profil.ERP_Podmiot = comboBoxPodmiotGT.Text;
            // With no operator selected, the stored operator is kept.
            if (comboBoxOperatorGT.SelectedValue != null)
                profil.ERP_Operator = comboBoxOperatorGT.SelectedValue.ToString();
            profil.ERP_ZapisujHaslo = checkBoxZapisujHasloGT.IsChecked == true;
            // The ERP password is stored only when saving it is enabled, and cleared otherwise.
            profil.ERP_Haslo = profil.ERP_ZapisujHaslo ? passwordBoxHasloGT.Password : "";

            profil.Licencja_NIP = textBoxNip.Text;
            profil.Licencja_Klucz = textBoxKlucz.Text;

            // Ustawienia edytowane w widoku ustawień — przepisanie do modelu przed zapisem.
            Ustawienia_Ustawienia?.ZapiszPrzeniesioneDoModelu();

            // Window geometry is saved with every profile write.
            ZapamietajGeometrieOkna();
        }

        /// <summary>Zapis profilu bez powiadomienia — na zamknięciu okna i przy startowych odtworzeniach połączenia.</summary>
        private void ZapiszProfilPoCichu()
        {
            try
            {
                // Same sequence as the save button, but without the success box; failures are
                // still reported.
                ZapiszKontrolkiDoProfilu();
                UIManager.Zapisz();
                OdswiezPolecenieWsadu();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania ustawień profilu:\n\n" + ex.Message);
            }
        }

        private void buttonZapiszProfil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies controls into the active profile, writes settings, refreshes the batch
                // command text, then confirms to the user.
                ZapiszKontrolkiDoProfilu();
                UIManager.Zapisz();
                OdswiezPolecenieWsadu();
                MessageBox.Show("Ustawienia profilu zostały zapisane.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>Wczytanie ustawień wybranego z listy profilu (od razu do pamięci programu).</summary>
        private void comboBoxProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Podczas wczytywania profilu listy nie przełączamy.
            if (!Zaladowany || _wczytywanieProfilu) return;

            // The cast yields null for anything that is not a Profil, including a cleared
            // selection.
            var wybrany = comboBoxProfile.SelectedItem as Profil;
            if (wybrany == null)
                return;

            // Re-selecting the already active profile does nothing.
            if (wybrany.NazwaProfilu == UIManager.Ustawienia.AktywnyProfilNazwa)
                return;

            // W trakcie pracy nie przełączamy profilu — przywracamy wybór aktywnego.
            if (WysylkaWToku_Ostrzez())
            {
                // While a start or module work blocks the switch, the selection is put back under
                // the loading flag so this handler does not run again.
                _wczytywanieProfilu = true;
                try
                {
                    comboBoxProfile.SelectedItem = Aktywny;
                }
                finally
                {
                    _wczytywanieProfilu = false;
                }
                return;
            }

            try
            {
                // The loading label is shown and painted before the synchronous switch work;
                // UruchomProfilPoStarcieAsync hides it later.
                labelLadowanieProfilu.Visibility = Visibility.Visible;
                OdswiezKontrolke(labelLadowanieProfilu);

                // Aktywny is still the old profile here, so unsaved edits go to it before the
                // switch, and its ERP session is ended.
                ZapiszKontrolkiDoProfilu();
                ZakonczSfereJesliDziala();

                // The new name is persisted before the reset, reload and view refresh, which all
                // read the newly active profile.
                UIManager.Ustawienia.AktywnyProfilNazwa = wybrany.NazwaProfilu;
                UIManager.Zapisz();

                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();

                // Start nowego profilu: połączenie SQL, licencja, ewentualnie Sfera.
                UruchomProfilPoStarcieAsync(true);
            }
            catch (Exception ex)
            {
                // On failure the loading label is hidden here because the start that would hide it
                // never ran.
                labelLadowanieProfilu.Visibility = Visibility.Hidden;
                MessageBox.Show("Błąd podczas wczytywania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>Stan pokazywany do momentu sprawdzenia licencji dla nowo wybranego profilu.</summary>
        private void ZresetujStanPoZmianieProfilu()
        {
            // Nowy profil domyślnie demo — do sprawdzenia licencji.
            UstawieniaGlobalne.Demo = true;
            UstawieniaGlobalne.PowodDemo = EPowodDemo.BrakKluczaLubNip;
            UstawieniaGlobalne.PowodDemoSzczegoly = "";
            UstawieniaGlobalne.AllInclusive = false;

            labelStatusExpSQL.Content = "Niepołączony";
            labelStatusPolaczeniaSQL.Content = "Niepołączony";
            comboBoxOperatorGT.ItemsSource = null;
            // Entity items and operators are emptied so the old server's lists do not appear under
            // the new profile.
            comboBoxPodmiotGT.Items.Clear();
            ZmienExpanderNaCzerwono(expanderPolaczenieZBaza);

            labelStatusExpGT.Content = "Niepołączony";
            labelStatusPolaczeniaGT.Content = "Niepołączony";
            ZmienExpanderNaCzerwono(expanderPolaczenieGT);

            UstawStatusLicencji("Nieaktywna", "", UstawieniaGlobalne.KolorOstrzezenie);
            ZmienExpanderNaCzerwono(expanderLicencja);

            // Both AllIn label pairs are reset to "Nieaktywny" in the warning color, with empty
            // details.
            foreach (var lbl in new[] { labelStatusAllIn, labelStatusExpAllIn })
            { lbl.Content = "Nieaktywny"; lbl.Foreground = UstawieniaGlobalne.KolorOstrzezenie; }
            foreach (var lbl in new[] { labelStatusAllInDo, labelStatusExpAllInDo })
            { lbl.Content = ""; lbl.Foreground = UstawieniaGlobalne.KolorOstrzezenie; }
        }

        /// <summary>Zamknięcie połączenia z Subiektem, jeśli działa.</summary>
        private void ZakonczSfereJesliDziala()
        {
            // Acts only when a session is marked running. Status labels are reset as a deliberate
            // stop rather than an error.
            if (SferaService.Uruchomiona)
            {
                try { SferaService.Zakoncz(); } catch { }
                UstawSferaNieuruchomiona(false);
            }
        }

        private void OdswiezWidokiPoZmianieProfilu()
        {
            try
            {
                // The settings view is reloaded first and without a null check. Any exception
                // skips the remaining modules and shows a single message.
                Ustawienia_Ustawienia.PrzeladujZProfilu();
                Modul_Przypomnienia?.PrzeladujZProfilu();
                Modul_Monit1?.PrzeladujZProfilu();
                Modul_Monit2?.PrzeladujZProfilu();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas odświeżania ustawień po zmianie profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Ostrzeżenie gdy trwa uruchamianie Sfery lub praca modułu — nie pozwalamy wtedy na zmiany profili.
        /// </summary>
        private bool WysylkaWToku_Ostrzez()
        {
            // Each profile operation calls this first. It shows its warning dialog every time it
            // blocks, because all callers are user actions.
            if (_trwaStartSfery)
            {
                MessageBox.Show("Trwa uruchamianie Sfery Subiekta GT — poczekaj na zakończenie, zanim zmienisz profil.",
                    "Trwa uruchamianie", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }

            // A switch during module work would cut the ERP connection and could send the
            // remaining messages from another profile's mail account.
            if (PracaModulow.Pracuje)
            {
                MessageBox.Show(
                    $"Trwa praca modułu „{PracaModulow.KtoPracuje}” — nie można teraz zmieniać profili. " +
                    "Przełączenie, dodanie, klonowanie, zmiana nazwy lub usunięcie profilu w trakcie pracy przerwałoby połączenie ze Sferą i mogło wysłać pozostałe wiadomości z konta pocztowego innej firmy. " +
                    "Poczekaj na zakończenie albo przerwij pracę przyciskiem „Anuluj”.",
                    "Trwa praca", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }
            return false;
        }

        /// <summary>Nowy profil o pustych połączeniach (domyślne wartości) i licencja do uzupełnienia przez użytkownika.</summary>
        private void buttonNowyProfil_Click(object sender, RoutedEventArgs e)
        {
            if (WysylkaWToku_Ostrzez())
                return;

            // Null means the user cancelled or entered an empty or duplicate name.
            string nazwa = ZapytajONazweProfilu("Podaj nazwę nowego profilu:", "");
            if (nazwa == null)
                return;

            // The current controls are saved into the old profile before the new one takes over.
            ZapiszKontrolkiDoProfilu();
            // Default values only; UzupelnijBraki in DodajIPrzelacz fills the gaps.
            var profil = new Profil { NazwaProfilu = nazwa };

            DodajIPrzelacz(profil);
        }

        /// <summary>Nowy profil jako kopia aktywnego (z prefiksem „Kopia ”) — po dodaniu uruchamiany, jak „Nowy”.</summary>
        private void buttonKlonujProfil_Click(object sender, RoutedEventArgs e)
        {
            if (WysylkaWToku_Ostrzez())
                return;

            // The suggested name is "Kopia " plus the active profile's name.
            string nazwa = ZapytajONazweProfilu("Podaj nazwę kopii profilu:", "Kopia " + Aktywny.NazwaProfilu);
            if (nazwa == null)
                return;

            // Saving before Klonuj makes the copy include unsaved edits.
            ZapiszKontrolkiDoProfilu();
            var profil = Aktywny.Klonuj();
            profil.NazwaProfilu = nazwa;

            DodajIPrzelacz(profil);
        }

        /// <summary>Dodanie profilu (Nowy/Klonuj), przełączenie na niego i uruchomienie jak po zmianie profilu.</summary>
        private void DodajIPrzelacz(Profil profil)
        {
            try
            {
                // Fills the profile's missing values before it is stored.
                profil.UzupelnijBraki();
                // Any running session is ended before the profile is added and made active.
                ZakonczSfereJesliDziala();
                UIManager.Ustawienia.Profile.Add(profil);
                UIManager.Ustawienia.AktywnyProfilNazwa = profil.NazwaProfilu;
                UIManager.Zapisz();

                // The list is rebuilt first so the new profile is selectable, then the same reset,
                // reload and start sequence as a manual switch runs. false is passed because no
                // loading label was shown.
                OdswiezListeProfili();
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                UruchomProfilPoStarcieAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas dodawania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>Zmiana nazwy aktywnego profilu.</summary>
        private void buttonZmienNazweProfilu_Click(object sender, RoutedEventArgs e)
        {
            if (WysylkaWToku_Ostrzez())
                return;

            string stara = Aktywny.NazwaProfilu;
            // The third argument lets the current name pass the duplicate check
            // case-insensitively. Example: renaming "firma" to "Firma" is accepted, and since the
            // nowa == stara test is case-sensitive, the rename goes ahead.
            string nowa = ZapytajONazweProfilu("Podaj nową nazwę profilu:", stara, stara);
            if (nowa == null || nowa == stara)
                return;

            // The user must confirm because a scheduled task that starts the profile by name stops
            // working after a rename.
            if (MessageBox.Show($"Zmienić nazwę profilu „{stara}” na „{nowa}”?\n\n" +
                "UWAGA: jeśli w Harmonogramie Windows istnieje zadanie uruchamiające ten profil, " +
                "po zmianie nazwy przestanie ono działać — w poleceniu zadania zostanie stara nazwa. " +
                "Popraw ją w zadaniu albo utwórz zadanie na nowo (Ustawienia → Praca w tle).",
                "Zmiana nazwy profilu", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // Both the profile object and AktywnyProfilNazwa get the new name before saving.
                Aktywny.NazwaProfilu = nowa;
                UIManager.Ustawienia.AktywnyProfilNazwa = nowa;
                UIManager.Zapisz();

                OdswiezListeProfili();
                // The batch command shown in settings contains the profile name, so it is rebuilt.
                OdswiezPolecenieWsadu();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zmiany nazwy profilu:\n\n" + ex.Message);
            }
        }

        private void buttonUsunProfil_Click(object sender, RoutedEventArgs e)
        {
            if (WysylkaWToku_Ostrzez())
                return;

            try
            {
                // At least one profile must always remain; deleting the last one is refused.
                if (UIManager.Ustawienia.Profile.Count <= 1)
                {
                    MessageBox.Show("Nie można usunąć jedynego profilu — program musi mieć przynajmniej jedną konfigurację.", "Nie można usunąć", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The active profile is captured before removal so the confirmation and Remove
                // target the same object.
                var profil = Aktywny;
                if (MessageBox.Show($"Czy na pewno usunąć profil \"{profil.NazwaProfilu}\"?\n\nUsunięte zostaną wszystkie jego ustawienia: połączenie, licencja, konto pocztowe, szablon wiadomości i dobór dokumentów.", "Czy usunąć?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                ZakonczSfereJesliDziala();
                UIManager.Ustawienia.Profile.Remove(profil);
                // The first remaining profile becomes active, and the full reset, reload and start
                // sequence follows.
                UIManager.Ustawienia.AktywnyProfilNazwa = UIManager.Ustawienia.Profile[0].NazwaProfilu;
                UIManager.Zapisz();

                OdswiezListeProfili();
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                UruchomProfilPoStarcieAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas usuwania profilu:\n\n" + ex.Message);
            }
        }

        /// <summary>Okno na nazwę profilu (nie pusta, bez duplikatu) — null gdy użytkownik zrezygnuje.</summary>
        private string ZapytajONazweProfilu(string pytanie, string domyslna, string dozwolonaNazwa = null)
        {
            var okno = new WprowadzTekstWindow(pytanie, domyslna);
            okno.Owner = this;
            // ShowDialog returns a nullable bool; only true continues, and closing or cancelling
            // returns null.
            if (okno.ShowDialog() != true)
                return null;

            // A null answer counts as empty, and surrounding whitespace is trimmed before
            // validation.
            string nazwa = (okno.Odpowiedz ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nazwa))
            {
                MessageBox.Show("Nazwa profilu nie może być pusta.", "Błędna nazwa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            // The duplicate check is skipped only for the allowed name, compared
            // case-insensitively; any other name must not exist yet.
            if (dozwolonaNazwa == null || !string.Equals(nazwa, dozwolonaNazwa, StringComparison.OrdinalIgnoreCase))
            {
                if (UIManager.Ustawienia.CzyIstniejeProfil(nazwa))
                {
                    MessageBox.Show($"Istnieje już profil o nazwie \"{nazwa}\". Podaj inną nazwę.", "Nazwa zajęta", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
            }

            return nazwa;
        }

        /// <summary>Odświeża polecenie uruchomienia wsadowego w widoku ustawień.</summary>
        private void OdswiezPolecenieWsadu()
        {
            Ustawienia_Ustawienia?.OdswiezPolecenieWsadu();
        }

        #endregion Profile

        internal async Task SprawdzWersjeAsync()
        {
            // The installed version label is set before the network call, so it shows even if the
            // check fails.
            labelWersjaZainstalowana.Content = UstawieniaGlobalne.Wersja;

            try
            {
                // Informacja o wersji pobierana w tle — bez blokowania okna.
                var wersja = await Task.Run(() =>
                    UstawieniaGlobalne.ApiZenrilor.PobierzInfoWersji(UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol));
                UstawieniaGlobalne.InfoOWersji = wersja;

                // Element 0 is the latest version; an empty or missing value leaves the controls
                // unchanged.
                if (wersja != null && wersja.Length > 0 && !string.IsNullOrWhiteSpace(wersja[0]))
                {
                    textBoxWersjaNajnowszaWartosc.Text = wersja[0];

                    // Nowsza wersja na serwerze wyróżniona kolorem.
                    bool niezgodna = System.Version.TryParse(UstawieniaGlobalne.Wersja, out Version ta)
                          && System.Version.TryParse(wersja[0], out Version tn)
                          && tn > ta;
                    textBoxWersjaNajnowszaWartosc.Foreground = niezgodna
                        ? UstawieniaGlobalne.KolorBlad
                        : UstawieniaGlobalne.KolorSukces;

                    if (niezgodna)
                        labelWersjaZainstalowana.Foreground = UstawieniaGlobalne.KolorBlad;

                    // Drugi element — dodatkowa informacja z serwera; "-" oznacza jej brak.
                    string info = wersja.Length > 1 ? wersja[1]?.Trim() : null;
                    if (info == "-") info = null;

                    // Gdy serwer nie podaje własnej informacji, a dostępna jest nowsza wersja,
                    // użytkownik zostaje o niej uprzedzony.
                    string opis = !string.IsNullOrWhiteSpace(info) ? info
                        : niezgodna ? $"Dostępna jest nowsza wersja ({wersja[0]}). Kliknij „Najnowsza wersja”, aby pobrać." : null;
                    if (!string.IsNullOrWhiteSpace(opis))
                    {
                        textBoxWersjaInfo.Text = opis;
                        textBoxWersjaInfo.Visibility = Visibility.Visible;
                    }
                }
            }
            catch
            {
                // Informacja o wersji jest pomocnicza — błąd sieci/parsowania pomijamy.
            }
        }

        private void tabItemStart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Each click on the Start tab repeats the version check.
            _ = SprawdzWersjeAsync();
        }

        /// <summary>
        /// Uruchamianie linków do stron internetowych
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Links open through FunkcjeUI.OtworzAdres; marking the event handled stops WPF from
            // navigating by itself.
            if (e.Uri != null)
                FunkcjeUI.OtworzAdres(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        // ENTER w polach połączenia SQL — test połączenia
        private void textBoxSql_KeyDown(object sender, KeyEventArgs e)
        {
            // The text box is passed as sender, so an Enter-triggered test counts as a user
            // action: it shows dialogs and saves the profile.
            if (e.Key == Key.Return)
            {
                buttonTestujSQL_Click(sender, null);
            }
        }

        // ENTER w haśle Subiekta GT — uruchomienie Sfery
        private void textBoxGT_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The text box as sender makes this a user start, with dialogs and saving; the
                // async handler is not awaited.
                buttonUruchomSfere_Click(sender, null);
            }
        }

        // ENTER w polach NIP/Klucz — sprawdzenie licencji
        private void textBoxLicencja_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // A non-null sender makes the check forced and allows a profile save.
                buttonSprawdzLicencje_Click(sender, null);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless the exit came from the tray menu, the user is asked. Yes cancels the close
            // and hides the window to the tray; No continues with a real close.
            if (!_isExiting && MessageBox.Show("Czy chcesz, aby program został schowany do paska i działał w tle?",
                "Czy chcesz, aby program działał w tle?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                MinimalizujDoPaska();
                return;
            }

            // Zamknięcie w trakcie pracy modułu przerwałoby ją w połowie — pytamy użytkownika.
            if (PracaModulow.Pracuje)
            {
                // No is the default answer, so pressing Enter keeps the application running.
                var odp = MessageBox.Show(
                    $"Trwa praca modułu „{PracaModulow.KtoPracuje}”.\n\n" +
                    "Zamknięcie teraz przerwie ją w połowie: wiadomość może zdążyć wyjść, a jej oznaczenie w Subiekcie GT " +
                    "(pole własne) już się nie zapisze — przy następnym uruchomieniu ten dokument trafi do kontrahenta ponownie.\n\n" +
                    "Zamknąć mimo to?",
                    "Trwa praca", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (odp != MessageBoxResult.Yes)
                {
                    // Użytkownik zrezygnował — zamknięcie z zasobnika cofnięte.
                    e.Cancel = true;
                    // Resetting _isExiting makes the next close ask about background mode again.
                    _isExiting = false;
                    return;
                }

                // Moduły przerywane przed zamknięciem procesu.
                Modul_Przypomnienia?.AnulujPrace();
                Modul_Monit1?.AnulujPrace();
                Modul_Monit2?.AnulujPrace();
            }

            if (_notifyIcon != null)
            {
                // The icon is hidden and disposed so it does not stay in the tray after the
                // process ends.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }

            // Settings and geometry are saved on every real close, then the ERP session is ended
            // and its errors ignored.
            ZapiszProfilPoCichu();

            try
            {
                SferaService.Zakoncz();
            }
            catch { }
        }
    }
}
