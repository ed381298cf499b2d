namespace zensatia
{
    /// <summary>Rodzaj wpisu w logu</summary>
    public enum ERodzajInfo
    {
        Zwykly = 0,
        Sukces,
        Ostrzezenie,
        Blad,
        Naglowek
    }
}
