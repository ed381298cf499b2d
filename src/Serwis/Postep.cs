/*
 * Holds one module run's progress: step counters, the current stage text, the document being
 * processed, its status and whether it was sent. Procent derives a whole percentage from
 * Zakonczone and Suma. Suma of zero or less marks progress as indeterminate.
 */
using System.Windows.Threading;

namespace zensatia.Serwis
{
    /// <summary>Stan postępu pracy modułu</summary>
    public class Postep
    {
        public int Aktualny { get; set; }
        public int Zakonczone { get; set; }
        public int Suma { get; set; }
        public string Etap { get; set; }
        public bool Nieokreslony => Suma <= 0;

        /// <summary>Aktualnie przetwarzany dokument</summary>
        public DokumentInfo Dokument { get; set; }
        public string StatusDokumentu { get; set; }
        public bool Wyslano { get; set; }

        public int Procent
        {
            get
            {
                if (Suma <= 0) return 0;
                // The long cast keeps Zakonczone * 100 from overflowing int. The division
                // truncates: 3 of 8 gives 300 / 8 = 37.
                return (int)((long)Zakonczone * 100 / Suma);
            }
        }

        public Postep() { }
    }
}
