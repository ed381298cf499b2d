namespace zensatia.Serwis
{
    /// <summary>
    /// Chroni przed jednoczesną pracą wielu modułów w tej samej instancji programu.
    /// Pierwszy moduł, który zajmie blokadę, trzyma ją do zwolnienia; pozostałe mogą
    /// sprawdzić, kto aktualnie pracuje.
    /// </summary>
    public static class PracaModulow
    {
        private static readonly object _zamek = new object();
        private static string _ktoPracuje;

        /// <summary>Nazwa modułu aktualnie pracującego, lub null jeśli żadnego</summary>
        public static string KtoPracuje { get { lock (_zamek) return _ktoPracuje; } }

        public static bool Pracuje { get { lock (_zamek) return _ktoPracuje != null; } }

        /// <summary>Zajmuje blokadę, jeśli nikt inny nie pracuje. Zwraca false, gdy pracuje już inny moduł.</summary>
        public static bool SprobujZajac(string modul)
        {
            lock (_zamek)
            {
                // Not reentrant: the same module calling a second time also gets false.
                if (_ktoPracuje != null) return false;
                _ktoPracuje = modul;
                return true;
            }
        }

        public static void Zwolnij(string modul)
        {
            lock (_zamek)
            {
                // Only the owner can release. A call with a different name does nothing.
                if (_ktoPracuje == modul) _ktoPracuje = null;
            }
        }
    }
}
