using System.Windows;

namespace zensatia.Okna
{
    /// <summary>
    /// Okno z pytaniem i polem tekstowym; po OK tekst jest w <see cref="Odpowiedz"/>.
    /// </summary>
    public partial class WprowadzTekstWindow : Window
    {
        /// <summary>Tekst wpisany przez użytkownika; null, gdy okno zamknięto bez OK.</summary>
        public string Odpowiedz { get; private set; }

        public WprowadzTekstWindow(string pytanie, string domyslnyTekst)
        {
            InitializeComponent();
            textBlockPytanie.Text = pytanie;
            textBoxOdpowiedz.Text = domyslnyTekst ?? "";
            textBoxOdpowiedz.SelectAll();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Odpowiedz = textBoxOdpowiedz.Text;
            DialogResult = true;
        }
    }
}
