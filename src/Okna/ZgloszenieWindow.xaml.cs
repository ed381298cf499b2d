/*
 * Lets the user write a bug report or a suggestion and sends it to the add-on server through
 * UstawieniaGlobalne.ApiZenrilor. The constructor sets the window title and prompt from the chosen
 * kind and keeps the kind, NIP and add-on data for the send. The send button trims the text and
 * refuses an empty one. It closes the window only after the server call returns without an
 * exception.
 */
using System;
using System.Windows;
using ApiNexoDodatki2;

namespace zensatia.Okna
{
    /// <summary>
    /// The member name, not its number, goes to the server, because the send passes ToString() of
    /// the kind; renaming a member changes what the server receives.
    /// </summary>
    public enum ERodzajZgloszenia
    {
        Blad,
        Sugestia
    }

    /// <summary>
    /// Zgłoszenie błędu lub sugestii do producenta przez serwer dodatków.
    /// </summary>
    public partial class ZgloszenieWindow : Window
    {
        private readonly ERodzajZgloszenia _rodzaj;
        private readonly string _nip;
        private readonly DaneDodatku _dane;

        public ZgloszenieWindow(ERodzajZgloszenia rodzaj, string nip, DaneDodatku dane)
        {
            InitializeComponent();
            _rodzaj = rodzaj;
            _nip = nip;
            _dane = dane;

            if (rodzaj == ERodzajZgloszenia.Blad)
            {
                Title = "Zgłoś błąd";
                textBlockOpis.Text = "Opisz, co się stało: co robiłeś, jaki komunikat się pojawił i w jakim module.";
            }
            else
            {
                Title = "Wyślij sugestię";
                textBlockOpis.Text = "Opisz, co warto dodać lub zmienić w programie.";
            }
        }

        private void BtnWyslij_Click(object sender, RoutedEventArgs e)
        {
            string tresc = (textBoxTresc.Text ?? "").Trim();
            if (string.IsNullOrEmpty(tresc))
            {
                MessageBox.Show("Wpisz treść zgłoszenia.", "Brak treści", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // A null NIP or add-on data is sent as an empty string, and the e-mail box is
                // trimmed and may be empty.
                UstawieniaGlobalne.ApiZenrilor.WyslijZgloszenie(_rodzaj.ToString(), _nip ?? "", _dane?.Symbol ?? "",
                    UstawieniaGlobalne.Wersja, (textBoxEmail.Text ?? "").Trim(), tresc);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się wysłać zgłoszenia:\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning here keeps the window open with the typed text, so the user can send
                // it again.
                return;
            }

            MessageBox.Show("Zgłoszenie zostało wysłane. Dziękujemy!", "Wysłano", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
    }
}
