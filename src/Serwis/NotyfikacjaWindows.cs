using System.Windows.Forms;

namespace zensatia.Serwis
{
    /// <summary>
    /// Powiadomienie w obszarze powiadomień Windows (balloon NotifyIcon). Ikona zostaje w zasobniku
    /// przez czas wyświetlania (~8 s), potem jest ukrywana i zwalniana.
    /// </summary>
    public static class NotyfikacjaWindows
    {
        private const int CZAS_WIDOCZNOSCI_MS = 8000;

        public static void Pokaz(string tytul, string tresc)
        {
            try
            {
                // A separate STA thread, because NotifyIcon needs STA regardless of the caller's
                // thread.
                var watek = new System.Threading.Thread(() =>
                {
                    try
                    {
                        using (var noty = new NotifyIcon
                        {
                            Icon = System.Drawing.SystemIcons.Warning,
                            Visible = true,
                        })
                        {
                            noty.ShowBalloonTip(CZAS_WIDOCZNOSCI_MS, tytul, tresc, ToolTipIcon.Warning);
                            System.Threading.Thread.Sleep(CZAS_WIDOCZNOSCI_MS);
                            noty.Visible = false;
                        }
                    }
                    catch { } // brak obszaru powiadomień — pomijane
                    return;
                });
                watek.SetApartmentState(System.Threading.ApartmentState.STA); // NotifyIcon wymaga STA
                // A background thread does not keep the process alive after the main window
                // closes.
                watek.IsBackground = true;
                watek.Start();
                // The caller is blocked for about 8 s (up to 12 s) while the notification is
                // visible.
                watek.Join(12000); // czekamy na zakończenie wątku, najdłużej 12 s
            }
            catch { } // powiadomienie nie może przerwać pracy modułu
        }
    }
}
