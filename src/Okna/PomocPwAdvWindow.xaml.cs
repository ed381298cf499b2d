using System.Windows;

namespace zensatia.Okna
{
    /// <summary>
    /// Instrukcja dodania pól własnych A_Przypomnienie, A_Monit1 i A_Monit2 w Subiekcie GT.
    /// </summary>
    public partial class PomocPwAdvWindow : Window
    {
        public PomocPwAdvWindow()
        {
            InitializeComponent();
        }

        private void BtnZamknij_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
