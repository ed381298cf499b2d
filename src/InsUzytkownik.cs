namespace zensatia
{
    /// <summary>Operator podmiotu (pd_Uzytkownik)</summary>
    public class InsUzytkownik
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public string Imie { get; set; }
        public string Nazwisko { get; set; }

        /// <summary>Nazwa operatora zapisywana jako ERP_Operator i podawana Sferze</summary>
        public string Nazwa => ((Nazwisko ?? "") + " " + (Imie ?? "")).Trim();
    }
}
