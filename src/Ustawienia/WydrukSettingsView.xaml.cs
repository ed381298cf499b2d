/*
 * Print settings tab of the active profile: the print template chosen in a combo box, the
 * advertising footer switch and the PDF archive of sent invoices. Every Loaded refreshes the
 * banner shown when SferaService is not running and the footer switch's enabled state. The form
 * itself is filled once, or again through PrzeladujZProfilu. OdswiezDaneZeSfery replaces the
 * template list with names from ZapytaniaSqlService while keeping the current choice.
 * ZapiszDoModelu writes the form into the profile, which BtnZapisz_Click persists after checking
 * the archive folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using zensatia.UI_UserSettings;
using UserMessageBox = System.Windows.MessageBox;
using MessageBox = System.Windows.MessageBox;

namespace zensatia.Ustawienia
{
    public partial class WydrukSettingsView : TabItem
    {
        /// <summary>
        /// False while WczytajUstawienia fills the controls. The footer click handler does nothing
        /// until it is true.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// True once the form holds profile values. Until then ZapiszDoModelu does nothing, and
        /// OdswiezDaneZeSfery takes the template name from the profile rather than from the combo
        /// box.
        /// </summary>
        private bool _ustawieniaWczytane;

        public WydrukSettingsView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The banner and footer state are refreshed on each Loaded, since the connection and
            // the AllInclusive flag can change while the tab is hidden. Loading happens only once.
            OdswiezBanerSfery();
            OdswiezStanAllIn();
            if (_ustawieniaWczytane)
                return;
            WczytajUstawienia();
            _ustawieniaWczytane = true;
        }

        public void PrzeladujZProfilu()
        {
            // Clearing the list makes WczytajUstawienia put back the single default entry,
            // dropping templates listed for the previous profile.
            comboBoxWzorzecFs.ItemsSource = null;
            WczytajUstawienia();
            _ustawieniaWczytane = true;
            OdswiezStanAllIn();
        }

        public void OdswiezBanerSfery()
        {
            borderBrakSfery.Visibility = SferaService.Uruchomiona
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void hyperlinkPrzejdzDoStart_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow gives null when the control is detached, and the cast gives null for any
            // other window type. In both cases nothing happens.
            var okno = Window.GetWindow(this) as MainWindow;
            okno?.PokazPolaczenieZSubiektem();
        }

        public void OdswiezDaneZeSfery()
        {
            OdswiezBanerSfery();
            // Before the first load the combo box holds no profile value, so the profile's
            // template name is kept. After it, the text on screen is kept, even if unsaved.
            string bieżący = _ustawieniaWczytane
                ? (comboBoxWzorzecFs.Text ?? "")
                : (UIManager.Ustawienia.Aktywny.WzorzecWydrukuFs ?? "");
            // The default entry is the only item when there is no connection or loading fails.
            // With a connection the loaded names replace the whole list, which then holds the
            // default entry only if those names include it.
            var wzorce = new List<string> { "Domyślny" };
            try
            {
                if (SferaService.Uruchomiona)
                {
                    ZapytaniaSqlService.ZaladujWzorce();
                    wzorce = ZapytaniaSqlService.ListaWzorcowFs.Select(w => w.Nazwa).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się wczytać listy wzorców wydruku z Subiekta GT:\n\n" + ex.Message,
                    "Wzorce wydruku", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            comboBoxWzorzecFs.ItemsSource = wzorce;
            // An empty or whitespace name falls back to the default entry.
            comboBoxWzorzecFs.Text = string.IsNullOrWhiteSpace(bieżący)
                ? "Domyślny"
                : bieżący;
        }

        private void WczytajUstawienia()
        {
            _isLoaded = false;
            try
            {
                var profil = UIManager.Ustawienia.Aktywny;
                // A list is created only when none exists, so templates loaded earlier by
                // OdswiezDaneZeSfery are kept.
                if (comboBoxWzorzecFs.ItemsSource == null)
                    comboBoxWzorzecFs.ItemsSource = new List<string> { "Domyślny" };
                comboBoxWzorzecFs.Text = string.IsNullOrWhiteSpace(profil.WzorzecWydrukuFs)
                    ? "Domyślny"
                    : profil.WzorzecWydrukuFs;
                checkBoxWylaczStopke.IsChecked = profil.WylaczStopke;
                checkBoxPdfArchiwum.IsChecked = profil.PdfArchiwumWlaczone;
                textBoxPdfArchiwumKatalog.Text = profil.PdfArchiwumKatalog ?? "";
                // The preview shows the footer HTML converted to plain text.
                textBlockStopkaPodglad.Text = ApiNexoDodatki2.HtmlNaTekst.Konwertuj(MonitorService.StopkaReklamowaHtml());
                // Enables or disables the folder controls to match the loaded archive checkbox.
                UstawStanArchiwum();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień:\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            _isLoaded = true;
        }

        public void OdswiezStanAllIn()
        {
            // Returns while the checkbox does not exist yet.
            if (checkBoxWylaczStopke == null)
                return;

            // Without the AllInclusive flag the footer switch cannot be changed at all.
            checkBoxWylaczStopke.IsEnabled = UstawieniaGlobalne.AllInclusive;
        }

        private void checkBoxWylaczStopke_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded)
                return;

            // Turning the footer off without the AllInclusive flag is undone at once, with a
            // warning that gives LinkAllInclusive.
            if (checkBoxWylaczStopke.IsChecked == true && !UstawieniaGlobalne.AllInclusive)
            {
                checkBoxWylaczStopke.IsChecked = false;
                MessageBox.Show(
                    "Wyłączenie stopki reklamowej wymaga aktywnego pakietu All Inclusive.\n\n" +
                    "Szczegóły pakietu: " + UstawieniaGlobalne.LinkAllInclusive,
                    "Wymagany pakiet All Inclusive",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Przenosi ustawienia wydruku do bieżącego profilu bez zapisywania go.
        /// </summary>
        public void ZapiszDoModelu()
        {
            // Without a load the controls hold no profile data, and writing them would overwrite
            // the profile.
            if (!_ustawieniaWczytane)
                return;

            var profil = UIManager.Ustawienia.Aktywny;
            // The name is trimmed, and a blank one is stored as the default. For example, "  "
            // becomes "Domyślny".
            string wzorzec = (comboBoxWzorzecFs.Text ?? "").Trim();
            profil.WzorzecWydrukuFs = string.IsNullOrWhiteSpace(wzorzec)
                ? "Domyślny"
                : wzorzec;
            profil.WylaczStopke = checkBoxWylaczStopke.IsChecked == true;
            profil.PdfArchiwumWlaczone = checkBoxPdfArchiwum.IsChecked == true;
            // A null folder text is stored as an empty string.
            profil.PdfArchiwumKatalog = (textBoxPdfArchiwumKatalog.Text ?? "").Trim();
        }

        private void checkBoxPdfArchiwum_Zmieniono(object sender, RoutedEventArgs e)
        {
            UstawStanArchiwum();
        }

        private void UstawStanArchiwum()
        {
            // The handler may run before all three controls exist, so it returns until they do.
            if (checkBoxPdfArchiwum == null || textBoxPdfArchiwumKatalog == null || buttonPdfArchiwumWybierz == null)
                return;
            bool wlaczone = checkBoxPdfArchiwum.IsChecked == true;
            textBoxPdfArchiwumKatalog.IsEnabled = wlaczone;
            buttonPdfArchiwumWybierz.IsEnabled = wlaczone;
        }

        private void buttonPdfArchiwumWybierz_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Wybierz katalog archiwum wysłanych faktur (PDF)";
                    dialog.ShowNewFolderButton = true;
                    // The current folder is preselected only if it exists on disk.
                    if (Directory.Exists(textBoxPdfArchiwumKatalog.Text))
                        dialog.SelectedPath = textBoxPdfArchiwumKatalog.Text;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        textBoxPdfArchiwumKatalog.Text = dialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć okna wyboru katalogu: " + ex.Message,
                    "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnZapisz_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An enabled archive needs a folder. Saving stops here before anything reaches the
                // model.
                if (checkBoxPdfArchiwum.IsChecked == true && string.IsNullOrWhiteSpace(textBoxPdfArchiwumKatalog.Text))
                {
                    MessageBox.Show("Włączono archiwum PDF, ale nie wskazano katalogu. Podaj katalog albo wyłącz archiwum.",
                        "Archiwum PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The model is updated first and then persisted. The success message appears only
                // if neither step throws.
                ZapiszDoModelu();
                UIManager.Zapisz();
                MessageBox.Show("Ustawienia zostały zapisane pomyślnie.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd zapisu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
