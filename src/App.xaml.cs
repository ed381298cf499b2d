/*
 * Starts the WPF application in one of two modes chosen from the command line. Arguments are first
 * parsed into a case-insensitive map of switch to value. In batch mode that map goes to
 * TrybWsadowy, and the process ends with its exit code without opening windows. Otherwise the app
 * claims single-instance ownership, or asks the running copy to show itself and shuts down. The
 * owning instance listens for later launches, loads settings, shows a loading window unless
 * hidden, then creates MainWindow. A launch signalled before MainWindow exists is remembered in
 * _pokazPoStarcie and replayed once _mainW is set.
 */
using zensatia.Serwis;
using zensatia.UI_UserSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace zensatia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Set when any switch from TrybWsadowy.PrzelacznikiOkienkowe is present. It skips the
        /// loading window, the settings warning and the second-copy retry loop, and starts
        /// MainWindow minimized and off the taskbar.
        /// </summary>
        public static bool StartHidden = false;

        private static MainWindow _mainW;
        // Czy do ukrytej instancji przyszlo drugie uruchomienie zanim MainWindow powstalo
        private static bool _pokazPoStarcie = false;

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            var argsDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // For args "-profil Dom -x -akcja Kopia" the map gets -profil=Dom, -x=empty and
            // -akcja=Kopia. A value is taken only if the next token does not start with "-", and
            // i++ then skips it. Stray values are ignored, and a repeated switch keeps its last
            // value.
            for (int i = 0; i < e.Args.Length; i++)
            {
                string argument = e.Args[i];
                if (argument.StartsWith("-"))
                {
                    string wartosc = null;
                    if (i + 1 < e.Args.Length && !e.Args[i + 1].StartsWith("-"))
                    {
                        wartosc = e.Args[i + 1];
                        i++;
                    }
                    argsDict[argument] = wartosc ?? string.Empty;
                }
            }

            // Tryb wsadowy: bez okien, jedna akcja, wynik zwracany jako kod wyjscia
            if (TrybWsadowy.CzyTrybWsadowy(e.Args))
            {
                await UruchomTrybWsadowy(argsDict);
                return;
            }

            if (e.Args.Any(a => TrybWsadowy.PrzelacznikiOkienkowe.Contains(a, StringComparer.OrdinalIgnoreCase)))
                StartHidden = true;

            // Jedna instancja: druga kopia programu przekazuje komunikat istniejacej i sama sie zamyka.
            if (!JednaInstancjaOkna.Zajmij())
            {
                // A visible second launch retries showing the existing window up to 15 times, 200
                // ms apart (about 3 seconds), because the first instance may not be listening yet.
                // A hidden launch just exits.
                if (!StartHidden)
                    for (int i = 0; i < 15 && !JednaInstancjaOkna.PokazIstniejace(); i++)
                        System.Threading.Thread.Sleep(200);
                Shutdown();
                return;
            }

            // While MainWindow is not yet created, the callback only sets the flag, so the show
            // request is replayed at the end of startup instead of being lost.
            JednaInstancjaOkna.Nasluchuj(() =>
            {
                if (_mainW != null)
                    PokazIstniejaceOkno();
                else
                    _pokazPoStarcie = true;
            });

            try
            {
                UIManager.Wczytaj();
                if (!StartHidden && !string.IsNullOrEmpty(UIManager.OstatnieOstrzezenieWczytania))
                    System.Windows.MessageBox.Show(UIManager.OstatnieOstrzezenieWczytania, "Ustawienia przywrócone z kopii zapasowej",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Nie pozwalamy sie wywalic - wchodzimy dalej na domyslnych ustawieniach.
                System.Windows.MessageBox.Show(
                    "Nie udało się wczytać ustawień programu — plik konfiguracji może być uszkodzony.\n\n" +
                    "Program uruchomi się z ustawieniami domyślnymi, ale ZAPIS ustawień będzie zablokowany, " +
                    "żeby nie nadpisać istniejącej konfiguracji pustymi danymi.\n\n" +
                    $"Plik: {UIManager.SciezkaPliku}\n\nSzczegóły: {ex.Message}",
                    "Błąd wczytywania ustawień", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            LoadingWindow loadWin = null;
            if (!StartHidden)
            {
                loadWin = new LoadingWindow();
                loadWin.textBlockWersja.Text = "Wersja: " + UstawieniaGlobalne.Wersja;
                loadWin.Show();
            }

            var mainW = new MainWindow();

            if (loadWin != null)
                loadWin.Close();

            Current.MainWindow = mainW;
            if (StartHidden)
            {
                mainW.WindowState = WindowState.Minimized;
                mainW.ShowInTaskbar = false;
            }

            mainW.Show();
            // _mainW is assigned only after Show, so a signal arriving earlier sets the flag
            // instead of acting on a window that is not yet shown.
            _mainW = mainW;

            // Drugie uruchomienie przyszlo, gdy okno jeszcze nie bylo gotowe - pokazujemy
            // je dopiero teraz.
            if (_pokazPoStarcie)
                PokazIstniejaceOkno();
        }

        /// <summary>
        /// Errors from showing or activating are swallowed, so a failed show request does not crash
        /// the running instance.
        /// </summary>
        private static void PokazIstniejaceOkno()
        {
            try
            {
                _mainW.PokazZTla();
                _mainW.Activate();
            }
            catch { }
        }

        private async Task UruchomTrybWsadowy(Dictionary<string, string> argsDict)
        {
            // A missing -profil or -akcja becomes an empty string; here these values are used only
            // for the log prefix.
            string nazwaProfilu = argsDict.TryGetValue("-profil", out var p) ? p : "";
            string akcja = argsDict.TryGetValue("-akcja", out var a) ? a : "";

            // Bez okien i bez jednej instancji; KOD_BLAD_KRYTYCZNY to kod zwracany, gdy akcja sie nie wykona.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // If the action throws, kod stays KOD_BLAD_KRYTYCZNY, so the scheduler sees a failure.
            int kod = TrybWsadowy.KOD_BLAD_KRYTYCZNY;
            try
            {
                kod = await new TrybWsadowy(argsDict).UruchomAsync();
            }
            catch (Exception ex)
            {
                ZalogujWsad(nazwaProfilu, akcja, "Nieobsłużony błąd trybu wsadowego: " + ex.Message, ERodzajInfo.Blad);
            }
            // Environment.Exit ends the process with the code directly, since ShutdownMode is
            // explicit and no window will close the app.
            Environment.Exit(kod);
        }

        private static void ZalogujWsad(string nazwaProfilu, string akcja, string wiadomosc, ERodzajInfo rodzaj)
        {
            try
            {
                // Logging failures are ignored, so they cannot replace the exit code already
                // chosen.
                new PlikLog(UstawieniaGlobalne.SciezkaLogow, TrybWsadowy.PrefiksLogu(nazwaProfilu, akcja)).Loguj(wiadomosc, rodzaj);
            }
            catch { }
        }
    }
}
