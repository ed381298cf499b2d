/*
 * About panel for the program. On load it shows the installed version, turns it red with the newer
 * number when the version info reports one, and shows the buy link only in demo mode. Each
 * hyperlink handler opens a fixed or configured address through FunkcjeUI.OtworzAdres and sets
 * e.Handled, so the Hyperlink does not also navigate on its own. The bug and suggestion links open
 * a modal ZgloszenieWindow owned by the main window, passing the kind of report, the Nip value and
 * the add-on data.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using zensatia.Okna;

namespace zensatia.OProgramie
{
    /// <summary>
    /// Interaction logic for OProgramie.xaml
    /// </summary>
    public partial class OProgramie : UserControl
    {
        public OProgramie()
        {
            InitializeComponent();
            // Loaded can fire again each time the control is shown, so a version check that
            // finished after construction still appears.
            this.Loaded += OProgramie_Loaded;
        }

        private void OProgramie_Loaded(object sender, RoutedEventArgs e)
        {
            OdswiezWersje();
            // Etykieta „Kup ten dodatek" dotyczy tylko wersji demo — w pełnej licencji jest zbędna.
            labelKup.Visibility = UstawieniaGlobalne.Demo ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Odświeża wyświetlaną wersję i oznacza ją na czerwono, gdy dostępna jest nowsza.
        /// </summary>
        public void OdswiezWersje()
        {
            // Text and colour are reset on every call, so a repeated refresh never appends the
            // "newer version" suffix twice or keeps a stale red.
            runWersja.Text = "Wersja: " + UstawieniaGlobalne.Wersja;
            linkWersja.Foreground = Brushes.DarkGreen;

            // Only element 0 of InfoOWersji is read, as the available version. A null array or
            // null first element skips the comparison.
            if (UstawieniaGlobalne.InfoOWersji != null && UstawieniaGlobalne.InfoOWersji[0] != null)
            {
                // Any exception in the comparison is swallowed, leaving the plain green version.
                try
                {
                    Version zainstalowana, dostepna;
                    // Both strings must parse as System.Version, which compares part by part. For
                    // example, installed 1.2.3 and available 1.2.10 give 1.2.10 as greater, though
                    // plain text ordering would not. If either fails to parse, the text stays
                    // plain.
                    if (Version.TryParse(UstawieniaGlobalne.Wersja, out zainstalowana)
                        && Version.TryParse(UstawieniaGlobalne.InfoOWersji[0], out dostepna)
                        && dostepna > zainstalowana)
                    {
                        linkWersja.Foreground = Brushes.DarkRed;
                        runWersja.Text = runWersja.Text + " (jest już " + UstawieniaGlobalne.InfoOWersji[0] + ")";
                    }
                }
                catch
                {
                }
            }
        }

        private void Strona_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres("https://www.producent.example");
            e.Handled = true;
        }

        private void Email_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres("mailto:kontakt@producent.example?subject=W sprawie programu Subiekt GT - Monitor płatności");
            e.Handled = true;
        }

        private void Wersja_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkPobierz);
            e.Handled = true;
        }

        private void Kup_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.LinkKup);
            e.Handled = true;
        }

        private void KatalogLogow_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, so opening the log folder
                // does not fail just because nothing has been logged yet.
                Directory.CreateDirectory(UstawieniaGlobalne.SciezkaLogow);
                FunkcjeUI.OtworzAdres(UstawieniaGlobalne.SciezkaLogow);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć katalogu logów:\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            e.Handled = true;
        }

        private void ZglosBlad_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var okno = new ZgloszenieWindow(ERodzajZgloszenia.Blad, UstawieniaGlobalne.Nip, UstawieniaGlobalne.Pobierz_DaneDodatku());
            // The cast throws if MainWindowRef is not a Window. ShowDialog blocks until the report
            // window closes.
            okno.Owner = (Window)UstawieniaGlobalne.MainWindowRef;
            okno.ShowDialog();
            e.Handled = true;
        }

        private void WyslijSugestie_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            var okno = new ZgloszenieWindow(ERodzajZgloszenia.Sugestia, UstawieniaGlobalne.Nip, UstawieniaGlobalne.Pobierz_DaneDodatku());
            okno.Owner = (Window)UstawieniaGlobalne.MainWindowRef;
            okno.ShowDialog();
            e.Handled = true;
        }
    }
}
