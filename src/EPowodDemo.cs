namespace zensatia
{
    /// <summary>Powód działania w trybie demo</summary>
    public enum EPowodDemo
    {
        BrakKluczaLubNip = 0,
        BrakLicencji,
        Zablokowana,
        BlednyKlucz,
        Wygasla,
        BladPobrania
    }
}
