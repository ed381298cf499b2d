/*
 * Plain data holders for licence checks. StatusLicencji collects the flags, expiry date, reason
 * and fetch-error text for one licence. StanLicencji pairs two such results, one per variant.
 */
using System;
using System.Security.Cryptography;
using ADODB;

namespace zensatia
{
    public class StatusLicencji
    {
        public bool Wazna = false;
        public bool Znaleziona = false;
        public bool Zablokowana = false;
        public bool KluczPasuje = false;
        public bool Wygasla = false;
        public DateTime? WaznaDo = null;
        public bool Bezterminowa = false;
        public string Powod = null;
        public bool BladPobrania = false;
        public string BladPobraniaOpis = null;
    }

    // Stan licencji obu wariantów.
    public class StanLicencji
    {
        public StatusLicencji Podstawowa;
        public StatusLicencji AllIn;
    }
}
