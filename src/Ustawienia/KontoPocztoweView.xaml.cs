/*
 * Tab that edits the e-mail account settings of the active profile. WczytajUstawienia copies
 * EmailSettings into the controls, ZapiszUstawieniaDoModelu copies them back, and UIManager.Zapisz
 * then persists the profile. _isLoaded is false while the controls are being filled, so the text
 * handler ignores those programmatic edits. _ustawieniaWczytane makes only the first Loaded fill
 * the form. Saving and the test mail both refuse to run while a module is working.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using zensatia.UI_UserSettings;
using UserMessageBox = System.Windows.MessageBox;
using MessageBox = System.Windows.MessageBox;

namespace zensatia.Ustawienia
{
    public partial class KontoPocztoweView : TabItem
    {
        /// <summary>
        /// Taken from UIManager.Ustawienia.Aktywny.Email on load. It is fetched again on save if
        /// still null.
        /// </summary>
        private EmailSettings _settings;
        private bool _isLoaded;
        private bool _ustawieniaWczytane;

        public KontoPocztoweView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again whenever the tab is re-shown. Returning here keeps the user's
            // unsaved edits instead of overwriting them from the profile.
            if (_ustawieniaWczytane)
                return;
            WczytajUstawienia();
            _ustawieniaWczytane = true;
        }

        /// <summary>
        /// Always refills from the profile. Setting the flag stops the next Loaded from loading a
        /// second time.
        /// </summary>
        public void PrzeladujZProfilu()
        {
            WczytajUstawienia();
            _ustawieniaWczytane = true;
        }

        private void WczytajUstawienia()
        {
            // Cleared so TextChanged leaves the loaded values untouched. It is set again after the
            // try, even when loading fails.
            _isLoaded = false;
            try
            {
                _settings = UIManager.Ustawienia.Aktywny.Email;
                textBoxMailAdres.Text = _settings.MailAdres;
                textBoxMailSerwer.Text = _settings.MailSerwer;
                textBoxMailUzytkownik.Text = _settings.MailUzytkownik;
                passwordBoxMailHaslo.Password = _settings.MailHaslo;
                textBoxMailPort.Text = _settings.MailPort.ToString();
                checkBoxMailSsl.IsChecked = _settings.MailSSL;
                checkBoxMailWysylajNaAdres.IsChecked = _settings.MailWysylajKopie;
                textBoxMailOdbiorca.Text = _settings.MailKopiaDo;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień maila:\n\n" + ex.Message, "Błąd wczytywania ustawień maili", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            _isLoaded = true;
        }

        private void TextBox_UsunSpecjalne_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set during loading passes through unchanged. Only user edits go through
            // Funkcje.CzyscDlaNazwyPliku.
            if (!_isLoaded) return;
            try
            {
                (sender as TextBox).Text = Funkcje.CzyscDlaNazwyPliku((sender as TextBox).Text);
            }
            catch (Exception ex) { }
        }

        private void BtnMailTest_Click(object sender, RoutedEventArgs e)
        {
            // Checked before anything is saved, so a refused test leaves the profile as it was.
            if (OstrzezGdyPraca("Mail testowy korzysta z tych samych ustawień co wysyłka, więc " +
                                "wysłanie go teraz zmieniłoby ustawienia trwającej wysyłki."))
                return;

            try
            {
                // The test mail goes only to the copy address, so that field must be filled.
                if (string.IsNullOrWhiteSpace(textBoxMailOdbiorca.Text))
                {
                    MessageBox.Show("Wpisz w polu „Wysyłaj kopię na” adres, na który ma zostać wysłany testowy e-mail.", "Mail testowy");
                    return;
                }

                // The form is saved and persisted before sending, so the test uses exactly what is
                // on screen. The save stays even if sending fails.
                ZapiszUstawieniaDoModelu();
                UIManager.Zapisz();

                // Test korzysta z tych samych ustawień co reszta modułu (adres, serwer, konto itp.).
                var profil = UIManager.Ustawienia.Aktywny;
                // A test document fills the placeholders of the reminder subject and body
                // templates. The footer is added unless CzyPominacStopke says to skip it for the
                // WylaczStopke setting.
                var dokument = MonitorService.UtworzTestowyDokument("przypomnienia");
                string temat = "Mail testowy - " + MonitorService.PodstawZnaczniki(profil.Reminders_Subject, dokument);
                string tresc = MonitorService.GenerujTresc(profil.Reminders_Body, dokument, !MonitorService.CzyPominacStopke(profil.WylaczStopke));
                MailSender.SendMail(textBoxMailOdbiorca.Text, temat, tresc, null, null);

                // Reached whenever SendMail returned without throwing.
                MessageBox.Show("Wygląda na to, że mail został wysłany poprawnie", "Sprawdź pocztę");
            }
            catch (Exception mailexc)
            {
                MessageBox.Show("Wystąpił błąd:\n\n" + mailexc.Message);
            }
        }

        /// <summary>
        /// Ostrzega, gdy trwa praca modułu. Komunikat ujmuje skutek operacji, którą chce wykonać użytkownik.
        /// </summary>
        private static bool OstrzezGdyPraca(string skutek)
        {
            // Returns false silently when no module is working. Otherwise it names the working
            // module, adds the caller's consequence text and returns true so the caller stops.
            if (!Serwis.PracaModulow.Pracuje)
                return false;

            MessageBox.Show("Trwa praca modułu „" + Serwis.PracaModulow.KtoPracuje + "” — poczekaj na jej " +
                            "zakończenie.\n\n" + skutek, "Trwa praca",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        private void BtnZapisz_Click(object sender, RoutedEventArgs e)
        {
            if (OstrzezGdyPraca("Wysyłka czyta ustawienia konta pocztowego przy każdej wiadomości, więc " +
                                "zapis teraz zmieniłby serwer lub konto dla pozostałych dokumentów."))
                return;

            try
            {
                ZapiszUstawieniaDoModelu();
                UIManager.Zapisz();
                MessageBox.Show("Ustawienia zostały zapisane pomyślnie.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show("Błąd zapisu: " + exc.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ZapiszUstawieniaDoModelu()
        {
            // Covers a save when no load has set _settings, for example because loading threw
            // before the assignment.
            if (_settings == null)
                _settings = UIManager.Ustawienia.Aktywny.Email;
            _settings.MailAdres = textBoxMailAdres.Text;
            _settings.MailSerwer = textBoxMailSerwer.Text;
            _settings.MailUzytkownik = textBoxMailUzytkownik.Text;
            _settings.MailHaslo = passwordBoxMailHaslo.Password;
            // A port that does not parse, such as an empty field, leaves the old value. A parsed
            // one is clamped to 0..65535, the range of a TCP port, for example 70000 becomes 65535.
            if (int.TryParse(textBoxMailPort.Text, out int port))
            {
                if (port < 0)
                    port = 0;
                if (port > 65535)
                    port = 65535;
                _settings.MailPort = port;
            }
            // IsChecked is bool?, so a null state is saved as false.
            _settings.MailSSL = checkBoxMailSsl.IsChecked == true;
            _settings.MailWysylajKopie = checkBoxMailWysylajNaAdres.IsChecked == true;
            _settings.MailKopiaDo = textBoxMailOdbiorca.Text;
        }

        private void TylkoCyfry_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed input containing any non-digit character is marked handled, so the box does
            // not insert it.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
