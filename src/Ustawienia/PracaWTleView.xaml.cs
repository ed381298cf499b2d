/*
 * Shows the background-work settings of the active profile: whether and when a report goes to an
 * administrator address. It also shows ready batch-mode commands for the three actions, built by
 * TrybWsadowy.PolecenieWsadu from the profile name. ZapiszDoModelu copies the fields into the
 * profile and is called by both the save button and the shortcut-wizard button. Only the save
 * button also writes the settings through UIManager.Zapisz.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using zensatia.Okna;
using zensatia.Serwis;
using zensatia.UI_UserSettings;
using MessageBox = System.Windows.MessageBox;

namespace zensatia.Ustawienia
{
    public partial class PracaWTleView : TabItem
    {
        /// <summary>
        /// Also guards ZapiszDoModelu: until the fields have been filled from the profile, copying
        /// them back would overwrite the profile with empty control values.
        /// </summary>
        private bool _ustawieniaWczytane;

        public PracaWTleView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The commands are refreshed on every load; the fields are read from the profile only
        /// once, so switching tabs keeps unsaved edits.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            OdswiezPolecenieWsadu();
            if (_ustawieniaWczytane)
                return;
            WczytajUstawienia();
            _ustawieniaWczytane = true;
        }

        public void PrzeladujZProfilu()
        {
            WczytajUstawienia();
            _ustawieniaWczytane = true;
            // The commands depend on the profile name, so they are rebuilt after a reload.
            OdswiezPolecenieWsadu();
        }

        /// <summary>Polecenia trybu wsadowego dla aktywnego profilu i każdej akcji.</summary>
        public void OdswiezPolecenieWsadu()
        {
            string nazwa = UIManager.Ustawienia.Aktywny.NazwaProfilu;
            textBoxPoleceniePrzypomnienia.Text = TrybWsadowy.PolecenieWsadu(nazwa, TrybWsadowy.AKCJA_PRZYPOMNIENIA);
            textBoxPolecenieMonit1.Text = TrybWsadowy.PolecenieWsadu(nazwa, TrybWsadowy.AKCJA_MONIT1);
            textBoxPolecenieMonit2.Text = TrybWsadowy.PolecenieWsadu(nazwa, TrybWsadowy.AKCJA_MONIT2);
        }

        private void WczytajUstawienia()
        {
            try
            {
                var profil = UIManager.Ustawienia.Aktywny;
                checkBoxWysylajRaport.IsChecked = profil.Logi_WysylajRaport;
                textBoxAdresAdmina.Text = profil.Logi_AdresAdmina ?? "";
                // The combo items follow the enum order: TylkoBledy, Zawsze.
                comboBoxTrybRaportu.SelectedIndex = profil.Logi_Tryb == ETrybRaportu.Zawsze ? 1 : 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień:\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Przenosi ustawienia raportu do bieżącego profilu bez zapisywania go.
        /// </summary>
        public void ZapiszDoModelu()
        {
            if (!_ustawieniaWczytane)
                return;

            var profil = UIManager.Ustawienia.Aktywny;
            profil.Logi_WysylajRaport = checkBoxWysylajRaport.IsChecked == true;
            // A null text is stored as an empty string.
            profil.Logi_AdresAdmina = (textBoxAdresAdmina.Text ?? "").Trim();
            // Any index other than 1 maps to TylkoBledy, including -1 when nothing is selected.
            profil.Logi_Tryb = comboBoxTrybRaportu.SelectedIndex == 1 ? ETrybRaportu.Zawsze : ETrybRaportu.TylkoBledy;
        }

        private void BtnKreator_Click(object sender, RoutedEventArgs e)
        {
            // The wizard warns from the profile's report settings, so it gets the ones shown here.
            ZapiszDoModelu();
            // The button's Tag names the action, so the wizard opens for the action of the button
            // that was clicked; it also receives the full profile list.
            var okno = new KreatorSkrotuWindow(UIManager.Ustawienia.Profile, (string)((Button)sender).Tag)
            {
                Owner = Window.GetWindow(this)
            };
            okno.ShowDialog();
        }

        private void BtnZapisz_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the tab never loaded, ZapiszDoModelu does nothing, and the profile is saved
                // without changes from this tab.
                ZapiszDoModelu();
                UIManager.Zapisz();
                MessageBox.Show("Ustawienia zostały zapisane pomyślnie.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show("Błąd zapisu: " + exc.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
