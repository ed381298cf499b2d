/*
 * Wraps a DokumentInfo as one grid row. Setting Status or Zaznaczone raises PropertyChanged with
 * that property's name. Dokument and Wyslano are plain properties and raise nothing. The other
 * display properties are computed from the wrapped document on every read. When there is no
 * document they return an empty string or zero.
 */
using System;
using static System.Net.Mime.MediaTypeNames;

namespace zensatia
{
    /// <summary>
    /// Row model for the grid; property changes are reported through PropertyChanged.
    /// </summary>
    public class DgvDocumentRow : System.ComponentModel.INotifyPropertyChanged
    {
        public DokumentInfo Dokument { get; set; }

        private string _status;

        /// <summary>Status column text.</summary>
        public string Status
        {
            get { return _status; }
            set { _status = value; OnPropertyChanged(); }
        }

        private bool _zaznaczone;

        /// <summary>Checkbox — zaznaczone / odznaczone.</summary>
        public bool Zaznaczone
        {
            get { return _zaznaczone; }
            set { _zaznaczone = value; OnPropertyChanged(); }
        }

        /// <summary>Has the mail for this row already been sent?</summary>
        public bool Wyslano { get; set; }

        public DgvDocumentRow(DokumentInfo doc)
        {
            Dokument = doc;
            // Assigning through the property gives Status an empty string instead of null. No
            // handler can be attached yet, so the notification it raises reaches nobody.
            Status = "";
        }

        public int DniPoTerminie
        {
            get
            {
                if (Dokument != null)
                {
                    // Both dates are midnights, so TotalDays is a whole number. A due date of the
                    // 10th read on the 13th gives 3. A due date still in the future gives a
                    // negative count, which is clamped to 0.
                    int dni = (int)(DateTime.Today - Dokument.TerminPlatnosci.Date).TotalDays;
                    return dni > 0 ? dni : 0;
                }
                return 0;
            }
        }

        public string Numer => Dokument != null ? Dokument.Numer : "";

        public string Kontrahent => Dokument != null ? Dokument.KontrahentNazwa : "";

        public string Email => Dokument != null ? Dokument.Email : "";

        public string Nip => Dokument != null ? Dokument.KontrahentNip : "";

        public string Termin => Dokument != null ? Dokument.TerminPlatnosci.ToString("dd.MM.yyyy") : "";

        /// <summary>
        /// Empty when there is no document and also when the document has no Monit1 date.
        /// </summary>
        public string Monit1 => Dokument?.Monit1 != null ? Dokument.Monit1.Value.ToString("dd.MM.yyyy") : "";

        /// <summary>
        /// N2 gives two decimals with the current culture's separators, and the currency code
        /// follows after a space.
        /// </summary>
        public string Kwota => Dokument != null ? Dokument.KwotaBrutto.ToString("N2") + " " + Dokument.Waluta : "";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the Status setter reports
        /// "Status".
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
