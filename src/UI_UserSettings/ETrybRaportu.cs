namespace zensatia.UI_UserSettings
{
    /// <summary>Kiedy tryb wsadowy wysyła raport do administratora</summary>
    public enum ETrybRaportu
    {
        TylkoBledy = 0,
        Zawsze
    }
}
