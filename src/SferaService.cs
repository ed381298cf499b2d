using System;
using System.Data.Common;
using ADODB;
using InsERT;

namespace zensatia
{
    /// <summary>
    /// Sesja Sfery Subiekta GT (jedna na program) i połączenie ADO z bazą podmiotu.
    /// </summary>
    public static class SferaService
    {
        public static bool Uruchomiona { get; set; }

        /// <summary>Podmiot ma rozszerzenie PLUS (pola własne); odczytane przy uruchomieniu.</summary>
        public static bool CzyMaPlusa { get; private set; }

        public static Subiekt Sub { get; private set; }

        /// <summary>Połączenie ADO z bazą podmiotu (zapytania ZapytaniaSqlService).</summary>
        public static Connection SubConn { get; private set; }

        /// <summary>
        /// Uruchamia Sferę dla podmiotu i operatora oraz otwiera SubConn.
        /// Poprzednia sesja jest najpierw kończona.
        /// </summary>
        public static void Uruchom(bool pokazOkno, string serwer, string podmiot, bool autentykacjaWindows,
            string uzytkownikSql, string hasloSql, string operatorGT, string hasloOperatora)
        {
            Zakoncz();

            var gt = new GT
            {
                Serwer = serwer,
                Baza = podmiot,
                AutentykacjaWindows = autentykacjaWindows,
                Uzytkownik = uzytkownikSql,
                UzytkownikHaslo = hasloSql,
                Operator = operatorGT,
                OperatorHaslo = hasloOperatora
            };
            Sub = gt.Uruchom();
            // false = Subiekt działa w tle, bez okna
            Sub.Widoczne = pokazOkno;

            try
            {
                var cs = new DbConnectionStringBuilder();
                cs["Provider"] = "SQLOLEDB";
                cs["Data Source"] = serwer;
                cs["Initial Catalog"] = podmiot;
                if (autentykacjaWindows)
                    cs["Integrated Security"] = "SSPI";
                else
                {
                    cs["User ID"] = uzytkownikSql;
                    cs["Password"] = hasloSql;
                }
                SubConn = new ConnectionClass();
                SubConn.Open(cs.ConnectionString);

                CzyMaPlusa = Convert.ToInt32(Wartosc("SELECT pd_Plus FROM pd__Podmiot", "pd_Plus") ?? 0) == 1;
            }
            catch
            {
                Zakoncz();
                throw;
            }
            Uruchomiona = true;
        }

        /// <summary>Zamyka SubConn i kończy Sferę.</summary>
        public static void Zakoncz()
        {
            Uruchomiona = false;
            CzyMaPlusa = false;
            var conn = SubConn;
            var sub = Sub;
            SubConn = null;
            Sub = null;
            try { conn?.Close(); }
            finally { sub?.Zakoncz(); }
        }

        /// <summary>NIP podmiotu z jego bazy (pusty, gdy brak).</summary>
        public static string PobierzNipPodmiotu()
        {
            return (Wartosc("SELECT pd_NIP FROM pd__Podmiot", "pd_NIP") ?? "").ToString().Trim();
        }

        /// <summary>
        /// Zapisuje wartość (datę wysyłki) w polu własnym dokumentu i zapisuje dokument.
        /// </summary>
        public static void UstawPoleWlasne(this Subiekt sub, SuDokument dok, string nazwaPola, string wartosc)
        {
            dok[nazwaPola] = wartosc;
            dok.Zapisz();
        }

        // Kolumna pierwszego wiersza; null, gdy brak wiersza albo NULL.
        private static object Wartosc(string sql, string kolumna)
        {
            Recordset rs = new RecordsetClass();
            rs.CursorLocation = CursorLocationEnum.adUseClient;
            rs.Open(sql, SubConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, -1);
            try
            {
                if (rs.EOF) return null;
                var v = rs.Fields[kolumna].Value;
                return v is DBNull ? null : v;
            }
            finally { rs.Close(); }
        }
    }
}
