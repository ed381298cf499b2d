using System.Windows;

namespace zensatia
{
    /// <summary>
    /// Okno powitalne widoczne podczas tworzenia okna głównego.
    /// </summary>
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }
    }
}
