using System;
using System.Globalization;
using System.IO;
using zensatia.Serwis;

// Katalogi robocze dla plików PDF.
namespace zensatia
{
    /// <summary>
    /// Ścieżki plików PDF: prywatny katalog tymczasowy dla każdego profilu
    /// oraz ścieżki w archiwum z podziałem na profil i akcję.
    /// </summary>
    public static class KatalogTymczasowy
    {
        /// <summary>Prywatny korzeń aplikacji i jeden prywatny katalog dla konkretnego profilu.</summary>
        public static string DlaProfilu(string nazwaProfilu, out string ostrzezenie)
        {
            // Set to null up front so callers can treat a non-null value as the only sign of
            // fallback.
            ostrzezenie = null;
            try
            {
                // The readable part of the name is capped at 40 characters. SkrotProfilu is
                // appended so two profiles whose trimmed names collide still get separate folders.
                // CreateDirectory does nothing if the folder already exists.
                string katalog = Path.Combine(Path.GetTempPath(), "ZenrilorMonitorPlatnosciGT",
                    TrybWsadowy.BezpiecznaNazwa(nazwaProfilu, 40) + "_" + TrybWsadowy.SkrotProfilu(nazwaProfilu));
                Directory.CreateDirectory(katalog);
                return katalog;
            }
            catch (Exception ex)
            {
                ostrzezenie = "Nie udało się utworzyć katalogu tymczasowego dla profilu: " + ex.Message +
                              ". Pliki PDF będą zapisywane we wspólnym katalogu tymczasowym.";
                // On any failure, including an invalid profile name, it returns the shared temp
                // root instead of throwing. Files from different profiles may then share one
                // folder.
                return Path.GetTempPath();
            }
        }

        public static string SciezkaPdf(string katalog, string numerDokumentu)
        {
            // A null document number becomes "dokument", so several null numbers map to the same
            // path and overwrite each other.
            return Path.Combine(katalog, Funkcje.CzyscDlaNazwyPliku(numerDokumentu ?? "dokument") + ".pdf");
        }

        /// <summary>
        /// Ścieżka pliku PDF w archiwum: podkatalog profilu i akcji, nazwa z numerem
        /// dokumentu i chwilą operacji.
        /// </summary>
        public static string SciezkaArchiwumPdf(string katalogArchiwum, string nazwaProfilu, string akcja, string numerDokumentu, DateTime chwila)
        {
            // Uses the same profile folder naming as DlaProfilu, so the temp and archive trees
            // line up per profile. The action name is capped at 20 characters and defaults to
            // "wysylka".
            string katalog = Path.Combine(katalogArchiwum, TrybWsadowy.BezpiecznaNazwa(nazwaProfilu, 40) + "_" + TrybWsadowy.SkrotProfilu(nazwaProfilu),
                TrybWsadowy.BezpiecznaNazwa(akcja ?? "wysylka", 20));
            Directory.CreateDirectory(katalog);
            // The timestamp has one-second resolution and uses the invariant culture, so digits
            // are stable. Two saves of the same document within one second give the same name.
            string nazwa = Funkcje.CzyscDlaNazwyPliku(numerDokumentu ?? "dokument") + "_" +
                           chwila.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".pdf";
            return Path.Combine(katalog, nazwa);
        }
    }
}
