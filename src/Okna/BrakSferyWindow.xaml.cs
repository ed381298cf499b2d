using System.Windows;

namespace zensatia.Okna
{
    /// <summary>
    /// Wyjaśnia błąd uruchomienia Sfery spowodowany brakiem lub wygaśnięciem jej licencji.
    /// </summary>
    public partial class BrakSferyWindow : Window
    {
        public BrakSferyWindow()
        {
            InitializeComponent();
        }

        /// <summary>Czy komunikat Subiekta GT mówi o braku lub wygaśnięciu licencji Sfery.
        /// Bez typów WPF — wołane też z trybu wsadowego.</summary>
        public static bool CzyBladLicencjiSfery(string komunikat)
        {
            // Subiekt names Sfera in any case form ("Sfera", "Sfery", "Sferę"), and says the licence
            // is missing or expired, or that the trial period ended.
            string tekst = (komunikat ?? "").ToLowerInvariant();
            return tekst.Contains("sfer")
                && (tekst.Contains("licen") || tekst.Contains("wygas") || tekst.Contains("próbn"));
        }

        public void PokazKomunikatSubiekta(string komunikat)
        {
            textBoxKomunikat.Text = (komunikat ?? "").Trim();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
