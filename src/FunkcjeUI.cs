using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

// Wspólne funkcje interfejsu: otwieranie zewnętrznych adresów, wymuszanie odrysowania
// okna mimo zajętego wątku i kopiowanie nazw pól do schowka.
namespace zensatia
{
    public static class FunkcjeUI
    {
        private const string ETYKIETA_KOPIUJ = "kopiuj";

        /// <summary>Otwiera adres w domyślnym programie powłoki.</summary>
        public static void OtworzAdres(string adres)
        {
            try
            {
                // UseShellExecute lets a URL or document open in its associated program. Without
                // it, only executables would start.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure, such as no associated program or a bad address, is shown to the
                // user rather than rethrown.
                MessageBox.Show("Nie udało się otworzyć:\n" + adres + "\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Synchroniczne odrysowanie WPF-owego okna (jak DoEvents, ale dopilnowuje też
        /// renderowania) — użyteczne tuż przed wywołaniami, które chwilowo blokują wątek
        /// UI i bez tego okno na czas tych wywołań nie odświeżałoby się poprawnie.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            System.Action emptyDelegate = delegate { };
            // Invoke at Render priority blocks until the dispatcher has processed everything
            // queued at Render or higher, so pending layout and drawing run first.
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, emptyDelegate);
            // Also queues an empty Render-priority item on the application dispatcher without
            // waiting. It has no effect beyond keeping that queue moving.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, emptyDelegate);
        }

        /// <summary>
        /// Kopiuje nazwę pola do schowka i chwilowo zmienia napis linku na „skopiowano ✓”
        /// (lub „nie udało się — przepisz ręcznie” gdy schowek był zajęty), po czym
        /// przywraca „kopiuj” po 1,5 s (po sukcesie) / 4 s (po porażce).
        /// </summary>
        public static void KopiujNazwePola(string nazwa, Hyperlink link)
        {
            // Blank names are ignored, with no copy attempt and no label change.
            if (string.IsNullOrWhiteSpace(nazwa)) return;
            bool ok = SprobujSkopiowac(nazwa);
            // The copy has already been attempted by this point. A null link only skips the visual
            // feedback.
            if (link == null) return;

            link.Inlines.Clear();
            link.Inlines.Add(ok ? "skopiowano ✓" : "nie udało się — przepisz ręcznie");
            // The failure text stays up longer, 4 s against 1.5 s, so the user has time to read
            // the manual-copy hint.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ok ? 1.5 : 4.0) };
            // Stops the timer on its first tick, so it fires exactly once. The label is then reset
            // to "kopiuj" whatever text it had in the meantime.
            timer.Tick += delegate { timer.Stop(); link.Inlines.Clear(); link.Inlines.Add(ETYKIETA_KOPIUJ); };
            timer.Start();
        }

        /// <summary>
        /// Schowek Windows bywa chwilowo zajęty przez inną aplikację (rzuca wtedy
        /// wyjątek), dlatego dajemy kilka prób z krótką przerwą. Zwraca false, gdy zawsze
        /// się nie udało — wywołujący ma wtedy zgłosić to użytkownikowi zamiast udawać sukces.
        /// </summary>
        private static bool SprobujSkopiowac(string tekst)
        {
            // At most five attempts with 50 ms between them, which blocks the UI thread for up to
            // about 250 ms when the clipboard stays locked.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetText(tekst);
                    return true;
                }
                catch
                {
                    // Every exception type is swallowed and retried, not only clipboard-busy
                    // errors.
                    System.Threading.Thread.Sleep(50);
                }
            }
            return false;
        }
    }
}
