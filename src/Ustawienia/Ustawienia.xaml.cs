using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using zensatia.UI_UserSettings;

namespace zensatia.Ustawienia
{
    /// <summary>
    /// Interaction logic for Ustawienia.xaml
    /// </summary>
    public partial class Ustawienia : UserControl
    {
        public Ustawienia()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Przekazuje odświeżenie informacji pochodzących z połączenia do zakładki wydruku,
        /// czyli banera połączenia i listy wzorców.
        /// </summary>
        public void OdswiezDaneZeSfery()
        {
            // The null checks cover calls made before InitializeComponent has set the named tabs.
            Ustawienia_WydrukSettingsView?.OdswiezDaneZeSfery();
        }

        public void OdswiezBanerSfery()
        {
            Ustawienia_WydrukSettingsView?.OdswiezBanerSfery();
        }

        /// <summary>
        /// Reloads every tab from the active profile, for example after the profile has changed.
        /// </summary>
        public void PrzeladujZProfilu()
        {
            Ustawienia_KontoPocztoweView?.PrzeladujZProfilu();
            Ustawienia_WydrukSettingsView?.PrzeladujZProfilu();
            Ustawienia_AntySpamSettingsView?.PrzeladujZProfilu();
            Ustawienia_PracaWTleView?.PrzeladujZProfilu();
        }

        public void OdswiezStanAllIn()
        {
            Ustawienia_WydrukSettingsView?.OdswiezStanAllIn();
        }

        public void OdswiezPolecenieWsadu()
        {
            Ustawienia_PracaWTleView?.OdswiezPolecenieWsadu();
        }

        /// <summary>
        /// Przenosi wartości z zakładek pracy w tle i wydruku do modelu, bez zapisu profilu.
        /// </summary>
        public void ZapiszPrzeniesioneDoModelu()
        {
            Ustawienia_PracaWTleView?.ZapiszDoModelu();
            Ustawienia_WydrukSettingsView?.ZapiszDoModelu();
        }
    }
}
