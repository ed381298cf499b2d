namespace zensatia.Serwis
{
    /// <summary>Miejsce, do którego trafiają wpisy logu</summary>
    public interface ILog
    {
        void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly);
    }

    /// <summary>Komunikaty i pytania do użytkownika</summary>
    public interface IPowiadomienia
    {
        void Informacja(string tresc, string tytul = "Informacja");
        void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie");
        void Blad(string tresc, string tytul = "Błąd");
        bool Pytanie(string tresc, string tytul = "Pytanie");
    }
}
