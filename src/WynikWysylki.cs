/*
 * Counts the outcomes of one send and the reasons it may have stopped early, and renders them as a
 * single Polish summary line.
 */
namespace zensatia
{
    public class WynikWysylki
    {
        public int Sukcesy { get; set; }
        public int Pominiete { get; set; }
        public int Bledy { get; set; }
        public bool Anulowano { get; set; }
        public int BledyZnacznika { get; set; }
        public bool PrzerwanoBrakLicencji { get; set; }
        public bool PrzerwanoWatchdogSmtp { get; set; }
        public bool PrzerwanoBladLogowaniaSmtp { get; set; }
        public bool PominietoJuzDziala { get; set; }

        public override string ToString()
        {
            // Each marker adds its suffix only when nonzero or true, in fixed order, while the
            // three counters always print. Example: Sukcesy=3, Bledy=1, Anulowano=true gives
            // "Wysłano: 3, Pominięto: 0, Błędy: 1 (anulowano)".
            string dodatki = (BledyZnacznika > 0 ? ", bez znacznika w Subiekcie: " + BledyZnacznika : "")
                + (Anulowano ? " (anulowano)" : "")
                + (PrzerwanoBrakLicencji ? " (przerwano — brak licencji)" : "")
                + (PrzerwanoWatchdogSmtp ? " (przerwano — serwer SMTP nie odpowiada)" : "")
                + (PrzerwanoBladLogowaniaSmtp ? " (przerwano — serwer SMTP odrzuca logowanie lub nadawcę)" : "")
                + (PominietoJuzDziala ? " (pominięto — ta akcja profilu już trwa)" : "");
            return "Wysłano: " + Sukcesy
                + ", Pominięto: " + Pominiete
                + ", Błędy: " + Bledy
                + dodatki;
        }
    }
}
