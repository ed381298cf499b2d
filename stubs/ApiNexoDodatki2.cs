// Stand-in for ApiNexoDodatki2, the maker's add-on library, and the maker's licence server behind it.
// The server can't be had here: every licence query is refused (no licence for that NIP), the public IP
// is unknown, and what would go to the server (start logs, reports) is written as files into a folder
// on this machine given to the client. Version information is read from a file in that folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ApiNexoDodatki2
{
    /// <summary>Zamiana treści HTML na czytelny tekst.</summary>
    public static class HtmlNaTekst
    {
        public static string Konwertuj(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";

            // Białe znaki źródła HTML to zwykłe spacje; skrypty, style i nagłówek wypadają.
            string t = Regex.Replace(html, @"\s+", " ");
            t = Regex.Replace(t, @"<(script|style|head)\b[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Komórki tabeli oddzielone tabulatorem.
            t = Regex.Replace(t, @"</t[dh]\s*>", "\t", RegexOptions.IgnoreCase);
            // br i koniec akapitu — twarde łamanie (znacznik \u0002), bloki — miękkie (zlewane).
            t = Regex.Replace(t, @"<br\s*/?>", "\u0002", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</p\s*>", "\n\u0002", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"</?(p|div|tr|li)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            // Pozostałe znaczniki out, encje zdekodowane.
            t = Regex.Replace(t, @"<[^>]*>", "");
            t = WebUtility.HtmlDecode(t).Replace('\u00A0', ' ');
            t = Regex.Replace(t, @"[ \t]*\n\s*", "\n").Replace('\u0002', '\n');

            // Wiersze przycięte, najwyżej jeden pusty wiersz z rzędu.
            var wiersze = new List<string>();
            foreach (string w in t.Split('\n'))
            {
                string linia = w.Trim();
                if (linia.Length == 0 && (wiersze.Count == 0 || wiersze[wiersze.Count - 1].Length == 0)) continue;
                wiersze.Add(linia);
            }
            return string.Join(Environment.NewLine, wiersze).Trim();
        }
    }

    /// <summary>Tożsamość dodatku.</summary>
    public class DaneDodatku
    {
        public string Symbol { get; set; }
        public string Nazwa { get; set; }
    }

    /// <summary>Stan licencji w odpowiedzi serwera.</summary>
    public enum EStanLicencji
    {
        Brak = 0,       // brak licencji dla tego NIP
        Zablokowana,    // z powodem
        BlednyKlucz,    // klucz nie pasuje do licencji
        Wygasla,        // z datą
        Wazna           // do daty albo bezterminowo
    }

    /// <summary>Odpowiedź serwera na zapytanie o licencję.</summary>
    public class OdpowiedzLicencji
    {
        public EStanLicencji Stan { get; set; }
        public string Powod { get; set; }
        public DateTime? WaznaDo { get; set; }
        public bool Bezterminowa { get; set; }
    }

    /// <summary>
    /// Klient serwera producenta. Tu bez serwera: licencje zawsze odmawiane,
    /// logi i zgłoszenia zapisywane jako pliki w podanym folderze.
    /// </summary>
    public class KlientApi
    {
        private readonly string _folder;

        public KlientApi(string folder)
        {
            _folder = folder;
        }

        /// <summary>Publiczny adres IP — tu nieznany.</summary>
        public string GetPublicIP()
        {
            throw new InvalidOperationException("Nie można ustalić publicznego adresu IP — brak połączenia z serwerem.");
        }

        /// <summary>Log uruchomienia — dopisywany do pliku logi.txt.</summary>
        public void WyslijLog(string symbol, string nip, string wersja, string ip, string host, string podmiot)
        {
            Directory.CreateDirectory(_folder);
            string linia = string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), symbol, nip, wersja, ip, host, podmiot);
            File.AppendAllText(Path.Combine(_folder, "logi.txt"), linia + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>Informacja o wersji z pliku wersja.txt: [0] najnowsza wersja, [1] opcjonalna uwaga; null, gdy brak.</summary>
        public string[] PobierzInfoWersji(string symbol)
        {
            string plik = Path.Combine(_folder, "wersja.txt");
            if (!File.Exists(plik)) return null;
            string[] wiersze = File.ReadAllLines(plik, Encoding.UTF8);
            return wiersze.Length == 0 ? null : wiersze;
        }

        /// <summary>Licencja podstawowa — serwer niedostępny, więc zawsze brak licencji.</summary>
        public OdpowiedzLicencji PobierzLicencje(string symbol, string nip, string klucz, int timeoutMs)
        {
            return new OdpowiedzLicencji { Stan = EStanLicencji.Brak };
        }

        /// <summary>Pakiet All Inclusive — serwer niedostępny, więc zawsze brak licencji.</summary>
        public OdpowiedzLicencji PobierzLicencjeAllInclusive(string symbol, string nip, int timeoutMs)
        {
            return new OdpowiedzLicencji { Stan = EStanLicencji.Brak };
        }

        /// <summary>Zgłoszenie błędu/sugestii — zapisywane jako plik w podfolderze Zgloszenia. Rzuca przy błędzie.</summary>
        public void WyslijZgloszenie(string rodzaj, string nip, string symbol, string wersja, string email, string tresc)
        {
            string katalog = Path.Combine(_folder, "Zgloszenia");
            Directory.CreateDirectory(katalog);
            string plik = Path.Combine(katalog, "zgloszenie_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            var sb = new StringBuilder();
            sb.AppendLine("Rodzaj: " + rodzaj);
            sb.AppendLine("NIP: " + nip);
            sb.AppendLine("Symbol: " + symbol);
            sb.AppendLine("Wersja: " + wersja);
            sb.AppendLine("E-mail: " + email);
            sb.AppendLine();
            sb.Append(tresc);
            File.WriteAllText(plik, sb.ToString(), Encoding.UTF8);
        }
    }
}
