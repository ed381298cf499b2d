namespace zensatia
{
    // Informacje o wzorcu wydruku pobrane z bazy: id, nazwa, typ.
    public class WzorzecInfo
    {
        public int Id { get; set; }
        public string Nazwa { get; set; }
        public int Typ { get; set; }
        public override string ToString()
        {
            // Shown as the display text when the object is listed.
            return Nazwa;
        }
    }
}
