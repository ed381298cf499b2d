using System.Linq;
using System.Net;
using System.Windows;

namespace zensatia.Serwis
{
    public static class LogSerwera
    {
        /// <summary>
        /// Wysyła na serwer licencyjny informację o uruchomieniu: symbol dodatku, NIP licencji, wersję,
        /// adres IP, nazwę komputera i bazę podmiotu (z NIP-em podmiotu, gdy różni się od NIP-u licencji).
        /// Zwraca false, gdy wysyłka się nie powiodła.
        /// </summary>
        public static bool WyslijLogUruchomienia(string nipLicencji, string nipPodmiotu, string bazaPodmiotu)
        {
            // If both the public-IP lookup and the local lookup fail, this text is sent.
            string ip = "nie pobrano";
            try
            {
                ip = UstawieniaGlobalne.ApiZenrilor.GetPublicIP();
            }
            catch
            {
                // awaryjnie pierwszy adres IPv4 lokalnych interfejsów
                try
                {
                    // Fallback: the first IPv4 address of this machine. It may be a LAN address
                    // rather than a public one.
                    var adres = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
                        .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        .FirstOrDefault();
                    if (adres != null) ip = adres.ToString();
                }
                catch { }
            }

            try
            {
                string hostName = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;
                string nazwaPodmiotu = bazaPodmiotu ?? "";
                // The company NIP is appended only when it is set and differs from the licence
                // NIP. Example: "BAZA" becomes "BAZA(1234567890)".
                if (!string.IsNullOrEmpty(nipPodmiotu) && !UstawieniaGlobalne.NipZgodny(nipLicencji, nipPodmiotu))
                {
                    nazwaPodmiotu += "(" + nipPodmiotu + ")";
                }

                UstawieniaGlobalne.ApiZenrilor.WyslijLog(
                    UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol,
                    nipLicencji ?? "",
                    UstawieniaGlobalne.Wersja,
                    ip,
                    hostName,
                    nazwaPodmiotu);
                return true;
            }
            catch
            {
                // Any failure, including the host name lookup, only returns false; starting the
                // program does not depend on this log.
                return false;
            }
        }
    }
}
