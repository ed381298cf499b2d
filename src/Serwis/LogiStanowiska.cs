/*
 * Holds the ILog and IPowiadomienia implementations. AkcjaLog passes each entry to a delegate, and
 * BuforLog keeps a capped in-memory list that also records whether any error was logged.
 * ZlozonyLog fans one entry out to several logs, and PlikLog appends lines to a per-day text file.
 * OknoPowiadomienia shows WPF message boxes. CichePowiadomienia writes the same messages into an
 * ILog instead and answers every question with a fixed value, so any of these logs can stand
 * behind it. Every Loguj here swallows its own failures, so logging never throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace zensatia.Serwis
{
    /// <summary>Log przekazujący każdy wpis do wskazanej akcji</summary>
    public class AkcjaLog : ILog
    {
        /// <summary>
        /// May be null; Loguj then does nothing.
        /// </summary>
        private readonly Action<string, ERodzajInfo> _akcja;

        public AkcjaLog(Action<string, ERodzajInfo> akcja)
        {
            _akcja = akcja;
        }

        public void Loguj(string wiadomosc,
            ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            // logowanie nie może zabić pracy modułu, gdy akcja chwilowo nie działa
            try { _akcja?.Invoke(wiadomosc, rodzaj); }
            catch { }
        }
    }

    /// <summary>
    /// Pamięciowy bufor logu z ograniczoną liczbą linii — nadmiarowe wpisy są tylko zliczane.
    /// Zapamiętuje, czy w trakcie pracy zapisano błąd.
    /// </summary>
    public class BuforLog : ILog
    {
        /// <summary>
        /// Lines past this cap are only counted, not stored.
        /// </summary>
        private const int MAKS_LINII = 2000;

        private readonly List<string> _linie = new List<string>();
        private readonly object _lock = new object();
        /// <summary>
        /// Count of entries rejected by the cap, reported at the end of Tekst.
        /// </summary>
        private int _pominietych;

        /// <summary>Czy w trakcie uruchomienia zapisano choć jeden błąd</summary>
        public bool BylyBledy { get; private set; }

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            lock (_lock)
            {
                // The flag is set before the cap check, so an error logged after the buffer is
                // full still marks the run as failed.
                if (rodzaj == ERodzajInfo.Blad)
                    BylyBledy = true;

                if (_linie.Count >= MAKS_LINII)
                {
                    _pominietych++;
                    return;
                }

                string poziom =
                    rodzaj == ERodzajInfo.Blad ? "BŁĄD: " :
                    rodzaj == ERodzajInfo.Ostrzezenie ? "UWAGA: " : "";

                // Time is local and taken when the entry is added, without a date.
                _linie.Add(string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now, poziom, wiadomosc));
            }
        }

        /// <summary>Zebrany tekst logu</summary>
        public string Tekst()
        {
            lock (_lock)
            {
                // With no lines this gives an empty string.
                StringBuilder sb = new StringBuilder(string.Join(Environment.NewLine, _linie));
                // Example: 2005 calls keep 2000 lines and end with a note that 5 further lines
                // were skipped.
                if (_pominietych > 0)
                    sb.Append(Environment.NewLine).Append("... (pominięto ")
                      .Append(_pominietych).Append(" kolejnych linii — pełny log w załączniku)");
                return sb.ToString();
            }
        }
    }

    /// <summary>Przekazuje każdy wpis do wszystkich podanych logów; błąd jednego nie przerywa pozostałych</summary>
    public class ZlozonyLog : ILog
    {
        private readonly ILog[] _loggery;

        public ZlozonyLog(params ILog[] loggery)
        {
            // A null array becomes empty; null entries inside it are skipped in Loguj.
            _loggery = loggery ?? new ILog[0];
        }

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            foreach (ILog log in _loggery)
            {
                try
                {
                    if (log != null) log.Loguj(wiadomosc, rodzaj);
                }
                catch { }
            }
        }
    }

    /// <summary>Zapisuje log do dziennego pliku tekstowego we wskazanym katalogu</summary>
    public class PlikLog : ILog
    {
        /// <summary>
        /// Static, so every PlikLog instance in the process shares it and lines from different
        /// instances do not interleave.
        /// </summary>
        private static readonly object _lock = new object();

        private readonly string _sciezkaPliku;
        public string SciezkaPliku => _sciezkaPliku;

        public PlikLog(string katalogLogow, string prefiks = "log")
        {
            try { Directory.CreateDirectory(katalogLogow); } catch { }
            // The date is fixed at construction, so an instance kept past midnight keeps writing
            // to the earlier day's file.
            _sciezkaPliku = Path.Combine(katalogLogow, string.Format("{0}_{1:yyyy-MM-dd}.txt", prefiks, DateTime.Now));
        }

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            string linia = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}", DateTime.Now, Etykieta(rodzaj), wiadomosc);
            lock (_lock)
            {
                // An IOException on attempts 1 and 2 waits 30 ms and retries. A failure on attempt
                // 3, or any other exception on any attempt, drops the line silently. The waits
                // happen while holding the shared lock, so other writers block for up to about 60
                // ms.
                for (int proba = 1; proba <= 3; proba++)
                {
                    try
                    {
                        File.AppendAllText(_sciezkaPliku, linia + Environment.NewLine, Encoding.UTF8);
                        return;
                    }
                    catch (IOException) when (proba < 3) { System.Threading.Thread.Sleep(30); }
                    catch { return; }
                }
            }
        }

        private static string Etykieta(ERodzajInfo r)
        {
            switch (r)
            {
                case ERodzajInfo.Blad: return "BŁĄD";
                case ERodzajInfo.Ostrzezenie: return "OSTRZ";
                case ERodzajInfo.Sukces: return "OK";
                case ERodzajInfo.Naglowek: return "----";
                default: return "INFO";
            }
        }
    }

    /// <summary>Okna dialogowe WPF</summary>
    public class OknoPowiadomienia : IPowiadomienia
    {
        public void Informacja(string tresc, string tytul = "Informacja")
        {
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie")
        {
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void Blad(string tresc, string tytul = "Błąd")
        {
            MessageBox.Show(tresc, tytul, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool Pytanie(string tresc, string tytul = "Pytanie")
        {
            // Only Yes gives true; No or closing the box gives false.
            return MessageBox.Show(tresc, tytul, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }

    /// <summary>
    /// Powiadomienia bez okien: treść trafia do logu, a pytanie od razu dostaje
    /// domyślną odpowiedź podaną w konstruktorze.
    /// </summary>
    public class CichePowiadomienia : IPowiadomienia
    {
        private readonly ILog _log;
        /// <summary>
        /// Returned for every question without showing anything.
        /// </summary>
        private readonly bool _domyslnaOdpowiedzPytania;

        public CichePowiadomienia(ILog log, bool domyslnaOdpowiedzPytania = true)
        {
            _log = log;
            _domyslnaOdpowiedzPytania = domyslnaOdpowiedzPytania;
        }

        public void Informacja(string tresc, string tytul = "Informacja")
        {
            if (_log != null) _log.Loguj(tytul + ": " + tresc);
        }

        public void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie")
        {
            if (_log != null) _log.Loguj(tytul + ": " + tresc, ERodzajInfo.Ostrzezenie);
        }

        public void Blad(string tresc, string tytul = "Błąd")
        {
            if (_log != null) _log.Loguj(tytul + ": " + tresc, ERodzajInfo.Blad);
        }

        public bool Pytanie(string tresc, string tytul = "Pytanie")
        {
            // Logged at the default Zwykly level, with the automatic answer appended.
            if (_log != null) _log.Loguj(tytul + ": " + tresc + " → [auto: " + (_domyslnaOdpowiedzPytania ? "TAK" : "NIE") + "]");
            return _domyslnaOdpowiedzPytania;
        }
    }
}
