using System;

namespace zensatia
{
    // Informacje o dokumencie pobrane z bazy: id, numer, data wystawienia, kwota brutto, waluta,
    // termin płatności, kontrahent, e-mail, typ obiektu pól wł. i data monitu 1.
    public class DokumentInfo
    {
        public int Id { get; set; }
        public string Numer { get; set; }
        public DateTime DataWystawienia { get; set; }
        public decimal KwotaBrutto { get; set; }
        public string Waluta { get; set; }
        public DateTime TerminPlatnosci { get; set; }
        public string KontrahentNazwa { get; set; }
        public string KontrahentNip { get; set; }
        public int KontrahentId { get; set; }
        public string Email { get; set; }
        public int TypObiektuPolWlasnych { get; set; }
        /// <summary>
        /// Null when no dunning notice 1 date is stored.
        /// </summary>
        public Nullable<DateTime> Monit1 { get; set; }
    }
}
