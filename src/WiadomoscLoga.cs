/*
 * A log entry holding either a text message with its kind or a progress pair of completed and
 * total operation counts, depending on which constructor is used.
 */
namespace zensatia
{
    public class WiadomoscLoga
    {
        public string Wiadomosc { get; private set; }
        public ERodzajInfo RodzajInfo { get; private set; }

        public int WykonanaOperacja { get; set; }
        public int SumaOperacji { get; set; }

        public WiadomoscLoga(string wiadomosc, ERodzajInfo rodzajInfo)
        {
            Wiadomosc = wiadomosc;
            RodzajInfo = rodzajInfo;
        }

        public WiadomoscLoga(int operacja, int sumaOperacji)
        {
            WykonanaOperacja = operacja;
            SumaOperacji = sumaOperacji;
        }
    }
}
