using System;
using System.Threading;
using System.Windows;

namespace zensatia.Serwis
{
    /// <summary>
    /// Pilnuje jednej kopii programu z oknem na użytkownika. Druga kopia daje znać pierwszej
    /// nazwanym zdarzeniem, a pierwsza pokazuje wtedy swoje okno.
    /// </summary>
    public static class JednaInstancjaOkna
    {
        private static readonly string _nazwa = @"Local\zensatia_MonitorPlatnosciGT_" + Environment.UserName;
        private static Mutex _mutex;
        private static EventWaitHandle _zdarzenie;

        /// <summary>Zajmuje mutex; true dla pierwszej kopii programu</summary>
        public static bool Zajmij()
        {
            _mutex = new Mutex(true, _nazwa + "_mutex", out bool nowy);
            if (nowy)
                _zdarzenie = new EventWaitHandle(false, EventResetMode.AutoReset, _nazwa + "_pokaz");
            return nowy;
        }

        /// <summary>Daje znać działającej kopii, żeby pokazała okno; false, gdy takiej nie ma</summary>
        public static bool PokazIstniejace()
        {
            try
            {
                using (var zdarzenie = EventWaitHandle.OpenExisting(_nazwa + "_pokaz"))
                    return zdarzenie.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
        }

        /// <summary>Czeka w tle na sygnał drugiej kopii i wykonuje akcję w wątku okien</summary>
        public static void Nasluchuj(Action akcja)
        {
            if (_zdarzenie == null) return;
            var dispatcher = Application.Current.Dispatcher;
            var watek = new Thread(() =>
            {
                while (_zdarzenie.WaitOne())
                    dispatcher.BeginInvoke(akcja);
            });
            watek.IsBackground = true;
            watek.Start();
        }
    }
}
