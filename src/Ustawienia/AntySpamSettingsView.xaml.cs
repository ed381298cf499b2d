/*
 * Shows and saves the anti-spam pauses of the active profile, kept in
 * UIManager.Ustawienia.Aktywny.AntySpam. The boxes are filled from the profile the first time the
 * tab loads, and again whenever PrzeladujZProfilu is called. Saving first refuses while a module
 * is working, then parses each number box as a plain digit string and rejects a reversed from–to
 * range. Only then does it write all six values back and call UIManager.Zapisz. Typed keys are
 * filtered to digits by TylkoCyfry_PreviewTextInput.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using zensatia.UI_UserSettings;
using MessageBox = System.Windows.MessageBox;

namespace zensatia.Ustawienia
{
    public partial class AntySpamSettingsView : TabItem
    {
        /// <summary>
        /// Set after the first fill, so that repeated Loaded events do not overwrite edits the user
        /// has not saved yet.
        /// </summary>
        private bool _ustawieniaWczytane;

        public AntySpamSettingsView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_ustawieniaWczytane)
                return;
            WczytajUstawienia();
            _ustawieniaWczytane = true;
        }

        /// <summary>
        /// Rereads the boxes even when they were already filled, which discards unsaved edits.
        /// </summary>
        public void PrzeladujZProfilu()
        {
            WczytajUstawienia();
            _ustawieniaWczytane = true;
        }

        private void WczytajUstawienia()
        {
            try
            {
                var a = UIManager.Ustawienia.Aktywny.AntySpam;
                checkBoxPauzaCo1Mail.IsChecked = a.AntySpamPauzaCo1Mail;
                textBoxPauzaOd.Text = a.AntySpamPauzaCo1Mail_Od.ToString();
                textBoxPauzaDo.Text = a.AntySpamPauzaCo1Mail_Do.ToString();
                checkBoxPauzaCoZadanyCzas.IsChecked = a.AntySpamPauzaCoZadanyCzas;
                textBoxPoWyslaniu.Text = a.AntySpamPauzaCoZadanyCzas_PoWyslaniu.ToString();
                textBoxCzasPrzerwy.Text = a.AntySpamPauzaCoZadanyCzas_CzasPrzerwy.ToString();
            }
            catch (Exception ex)
            {
                // A failure only reports and leaves the boxes as they were; callers still set the
                // loaded flag afterwards.
                MessageBox.Show("Błąd podczas wczytywania ustawień antyspamu:\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnZapisz_Click(object sender, RoutedEventArgs e)
        {
            // The send reads these pauses after every message, so a save now would change the
            // running send.
            if (Serwis.PracaModulow.Pracuje)
            {
                MessageBox.Show("Trwa praca modułu „" + Serwis.PracaModulow.KtoPracuje + "” — poczekaj na jej " +
                                "zakończenie.\n\nWysyłka czyta ustawienia antyspamu po każdej wiadomości, więc " +
                                "zapis teraz zmieniłby przerwy trwającej wysyłki.", "Trwa praca",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Digits only (pasted text included) and MaxLength 6 keep every value between 0 and
            // 999999.
            if (!Liczba(textBoxPauzaOd, out int od) || !Liczba(textBoxPauzaDo, out int @do) ||
                !Liczba(textBoxPoWyslaniu, out int poWyslaniu) || !Liczba(textBoxCzasPrzerwy, out int czasPrzerwy))
            {
                MessageBox.Show("Wpisz w każdym polu liczbę złożoną z samych cyfr.", "Antyspam", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The send draws the pause between "od" and "do"; a reversed range would stop it.
            if (od > @do)
            {
                MessageBox.Show("Pauza „od” nie może być większa niż pauza „do”.", "Antyspam", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                var a = UIManager.Ustawienia.Aktywny.AntySpam;
                // An unchecked or indeterminate box is stored as false.
                a.AntySpamPauzaCo1Mail = checkBoxPauzaCo1Mail.IsChecked == true;
                a.AntySpamPauzaCo1Mail_Od = od;
                a.AntySpamPauzaCo1Mail_Do = @do;
                a.AntySpamPauzaCoZadanyCzas = checkBoxPauzaCoZadanyCzas.IsChecked == true;
                a.AntySpamPauzaCoZadanyCzas_PoWyslaniu = poWyslaniu;
                a.AntySpamPauzaCoZadanyCzas_CzasPrzerwy = czasPrzerwy;
                // The profile object is changed before UIManager.Zapisz runs, so if saving throws,
                // the new values stay in memory while the message reports the error.
                UIManager.Zapisz();
                MessageBox.Show("Ustawienia zostały zapisane pomyślnie.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show("Błąd zapisu: " + exc.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, with no sign, spaces or separators. So "-5", " 5"
        /// and an empty box fail, while "0042" parses to 42.
        /// </summary>
        private static bool Liczba(TextBox pole, out int wartosc)
            => int.TryParse(pole.Text, NumberStyles.None, CultureInfo.InvariantCulture, out wartosc);

        private void TylkoCyfry_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input as handled makes the box ignore it; this happens when the typed
            // text contains any character outside 0–9.
            e.Handled = Regex.IsMatch(e.Text, "[^0-9]");
        }
    }
}
