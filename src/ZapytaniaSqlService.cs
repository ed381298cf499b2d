/*
 * Reads templates, custom-field definitions and payment candidates from the database over the
 * connection that SferaService exposes. Each query is built as SQL text and read through a
 * client-side, static, read-only recordset. Definitions loaded by PobierzDefinicjePolMonitora are
 * passed back into the candidate queries, where SqlKolumnaZnacznika turns a field name into a CASE
 * expression over the joined pw_Dane row. PobierzPrzypomnienia and PobierzMonity differ only in
 * the date and marker condition they hand to PobierzKandydatow. That method adds the fixed
 * filters, drops repeated documents and maps rows to DokumentInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ADODB;

namespace zensatia
{
    public static class ZapytaniaSqlService
    {
        /// <summary>
        /// Display name of the synthetic first entry that PobierzWzorce puts at the top of every
        /// list.
        /// </summary>
        public const string WZORZEC_DOMYSLNY = "Domyślny";
        public const int WZORZEC_TYP_FS = 101;
        /// <summary>
        /// ZaladujWzorce assigns a new list instead of editing this one, so anyone holding the
        /// previous reference keeps the previous contents.
        /// </summary>
        public static List<WzorzecInfo> ListaWzorcowFs = new List<WzorzecInfo>();

        /// <summary>
        /// Resolved on every access, so each query runs on whatever connection SferaService holds
        /// at that moment, and that connection must be open.
        /// </summary>
        private static Connection subConn => SferaService.SubConn;

        // ==========================================
        // WZORCE
        // ==========================================

        public static List<WzorzecInfo> PobierzWzorce(int typ)
        {
            var lista = new List<WzorzecInfo>();
            Recordset rs = new RecordsetClass();
            string sql = "SELECT wzw_Id, wzw_Nazwa FROM wy_Wzorzec " +
                         "WHERE wzw_Typ=" + typ + " AND wzw_Widoczny=1 and wzw_TypPliku=0 " +
                         "ORDER BY wzw_Nazwa";
            // A client-side static cursor loads the whole result before the loop walks it with
            // MoveNext; every query in this class opens its recordset the same way.
            rs.CursorLocation = CursorLocationEnum.adUseClient;
            rs.Open(sql, subConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, -1);
            while (!rs.EOF)
            {
                lista.Add(new WzorzecInfo
                {
                    Nazwa = rs.Fields["wzw_Nazwa"].Value.ToString(),
                    Id = (int)rs.Fields["wzw_Id"].Value,
                    Typ = typ
                });
                rs.MoveNext();
            }
            rs.Close();
            // The entry with Id -1 is inserted at index 0 after the read, so the returned list
            // always has at least this one item, even when no rows match.
            lista.Insert(0, new WzorzecInfo { Typ = typ, Id = -1, Nazwa = WZORZEC_DOMYSLNY });
            return lista;
        }

        public static void ZaladujWzorce()
        {
            ListaWzorcowFs = new List<WzorzecInfo>();
            // Only templates of type WZORZEC_TYP_FS end up here, preceded by the default entry.
            ListaWzorcowFs = PobierzWzorce(WZORZEC_TYP_FS);
        }

        // ==========================================
        // POLA WŁASNE MONITORA (wszystkie typy faktur)
        // ==========================================

        public static List<DefinicjaPolaWlasnego> PobierzDefinicjePolMonitora()
        {
            var lista = new List<DefinicjaPolaWlasnego>();

            Recordset rs = new RecordsetClass();
            // Both IN lists come from PoleWlasneDok. Names are wrapped in single quotes, embedded
            // quotes are doubled, and a null name is treated as empty.
            string sql = "SELECT pwp_TypObiektu, pwp_Nazwa, pwp_Pole, pwp_Typ FROM pw_Pole " +
                         "WHERE pwp_TypObiektu IN (" + string.Join(",", PoleWlasneDok.TypyObiektowFaktur) + ") " +
                         "AND pwp_Nazwa IN (" + string.Join(",", PoleWlasneDok.WszystkieNazwy.Select(n => "'" + (n ?? "").Replace("'", "''") + "'")) + ")";
            rs.CursorLocation = CursorLocationEnum.adUseClient;
            rs.Open(sql, subConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, -1);
            while (!rs.EOF)
            {
                // Names and column names are trimmed, so the case-insensitive comparisons below
                // match cleanly. Kolumna is later pasted into queries as pw.<column>.
                lista.Add(new DefinicjaPolaWlasnego
                {
                    TypObiektu = Convert.ToInt32(rs.Fields["pwp_TypObiektu"].Value),
                    Nazwa = (rs.Fields["pwp_Nazwa"].Value ?? "").ToString().Trim(),
                    Kolumna = (rs.Fields["pwp_Pole"].Value ?? "").ToString().Trim(),
                    Typ = Convert.ToInt32(rs.Fields["pwp_Typ"].Value)
                });
                rs.MoveNext();
            }
            rs.Close();

            return lista;
        }

        // ==========================================
        // SQL - znaczniki
        //
        // `SqlKolumnaZnacznika(definicje, "A_Monit1")` zwraca wyrażenie CASE
        // wybierające kolumnę pola według typu obiektu. `IS NULL` działa
        // bez modyfikacji, niezależnie od tego ile typów faktur ma to pole.
        // ==========================================

        private static string SqlKolumnaZnacznika(List<DefinicjaPolaWlasnego> definicje, string nazwaPola)
        {
            // Keeps definitions with JestData set whose name matches regardless of case. It then
            // keeps only the first per object type, so no WHEN branch repeats. A null list acts as
            // empty.
            var pasujace = (definicje ?? new List<DefinicjaPolaWlasnego>())
                .Where(d => string.Equals(d.Nazwa, nazwaPola, StringComparison.OrdinalIgnoreCase) && d.JestData)
                .GroupBy(d => d.TypObiektu)
                .Select(g => g.First())
                .ToList();

            // With no match the expression is a typed NULL, so IS NULL on it is always true and a
            // comparison with a date is never true.
            if (pasujace.Count == 0)
                return "CAST(NULL AS datetime)";

            // Example: matches for types 1 and 2 with columns c1 and c2 give "CASE
            // pw.pwd_TypObiektu WHEN 1 THEN pw.c1 WHEN 2 THEN pw.c2 ELSE NULL END". Any other
            // type, or a missing pw_Dane row, yields NULL.
            string sql = "CASE pw.pwd_TypObiektu";
            foreach (var d in pasujace)
                sql += " WHEN " + d.TypObiektu + " THEN pw." + d.Kolumna;
            sql += " ELSE NULL END";
            return sql;
        }

        public static bool CzyJestPole(List<DefinicjaPolaWlasnego> definicje, string nazwaPola, int typObiektu)
        {
            // True only when a definition with JestData set and this name, compared without case,
            // exists for exactly the given object type; a null list gives false.
            return definicje != null && definicje.Any(d =>
                d.TypObiektu == typObiektu && d.JestData &&
                string.Equals(d.Nazwa, nazwaPola, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Invariant culture keeps the literal in yyyyMMdd HH:mm:ss form regardless of the
        /// machine's locale settings.
        /// </summary>
        private static string Data(DateTime d) =>
            "'" + d.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture) + "'";

        // ==========================================
        // GŁÓWNE SELECTY
        // ==========================================

        public static List<DokumentInfo> PobierzPrzypomnienia(DateTime dzienOd, DateTime dzienDoWylacznie,
            List<DefinicjaPolaWlasnego> definicje) =>
            PobierzKandydatow(
                "f.nzf_TerminPlatnosci >= " + Data(dzienOd) + " AND f.nzf_TerminPlatnosci < " + Data(dzienDoWylacznie) + " " +
                "AND (" + SqlKolumnaZnacznika(definicje, "A_Przypomnienie") + ") IS NULL",
                definicje);

        /// <summary>
        /// Selects documents due before dataGranicznaSufit that either have no first marker, or
        /// have a first marker earlier than dataGranicznaMonit1 and no second marker. With both
        /// markers set, a document never qualifies. Unlike PobierzPrzypomnienia, there is no lower
        /// bound on the due date.
        /// </summary>
        public static List<DokumentInfo> PobierzMonity(DateTime dataGranicznaSufit, DateTime dataGranicznaMonit1,
            List<DefinicjaPolaWlasnego> definicje)
        {
            // If A_Monit1 has no date definition, this expression is NULL, so every document due
            // before the ceiling qualifies.
            string wyrMonit1 = SqlKolumnaZnacznika(definicje, "A_Monit1");
            string wyrMonit2 = SqlKolumnaZnacznika(definicje, "A_Monit2");
            return PobierzKandydatow(
                "f.nzf_TerminPlatnosci < " + Data(dataGranicznaSufit) + " " +
                "AND ((" + wyrMonit1 + ") IS NULL " +
                "OR ((" + wyrMonit2 + ") IS NULL AND (" + wyrMonit1 + ") < " + Data(dataGranicznaMonit1) + "))",
                definicje);
        }

        // Typ obiektu pól własnych wyliczany z dok_Typ/dok_Podtyp samego dokumentu,
        // żeby znacznik czytany był tylko z wiersza pw_Dane tego dokumentu.
        private static List<DokumentInfo> PobierzKandydatow(string warunek, List<DefinicjaPolaWlasnego> definicje)
        {
            var lista = new List<DokumentInfo>();
            var juzWidziane = new HashSet<int>(); // kilka wierszy nzf_Typ=39 moze wskazywac ten sam dokument — bez tego powtorki wysylki

            // The custom-field object type comes from the document's own type and subtype, so the
            // join reads only that document's field row. Subtypes 3, 4 and 5 share one value, and
            // any other type or subtype yields 0.
            // Rows are ordered by due date, then document id. The output order is therefore
            // stable, and the first row seen for a document is the one kept.
            var sql =
                "SELECT d.dok_Id, d.dok_NrPelny, d.dok_DataWyst, d.dok_Typ, d.dok_Podtyp, " +
                "f.nzf_TerminPlatnosci, f.nzf_WartoscWaluta, f.nzf_IdWaluty, " +
                "k.kh_Id, k.kh_EMail, a.adr_Nazwa, a.adr_NIP, " +
                "(" + SqlKolumnaZnacznika(definicje, "A_Monit1") + ") AS pw_Monit1 " +
                "FROM nz__Finanse f " +
                "JOIN dok__Dokument d ON d.dok_Id = f.nzf_IdDokumentAuto " +
                "JOIN kh__Kontrahent k ON k.kh_Id = f.nzf_IdObiektu " +
                "LEFT JOIN adr__Ewid a ON a.adr_IdObiektu = k.kh_Id AND a.adr_TypAdresu = 1 " +
                "LEFT JOIN pw_Dane pw ON pw.pwd_IdObiektu = d.dok_Id AND pw.pwd_TypObiektu = (" + PoleWlasneDok.SqlTypObiektuFaktury + ") " +
                "WHERE f.nzf_Typ = 39 " +
                "AND f.nzf_TypObiektu = 1 " +
                "AND f.nzf_Podtyp = 1 " +
                "AND f.nzf_WartoscWaluta > 0 AND f.nzf_Korekta = 0 " +
                "AND f.nzf_TerminPlatnosci IS NOT NULL " +
                "AND d.dok_Typ = 2 AND d.dok_Status <> 2 " +
                "AND " + warunek + " " +
                "ORDER BY f.nzf_TerminPlatnosci, d.dok_Id";

            Recordset rs = new RecordsetClass();
            rs.CursorLocation = CursorLocationEnum.adUseClient;
            rs.Open(sql, subConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, -1);
            while (!rs.EOF)
            {
                // Because rows arrive sorted by due date, the row kept for a repeated document is
                // the one with its earliest due date, together with that row's amount and
                // currency.
                int idDok = Convert.ToInt32(rs.Fields["dok_Id"].Value);
                if (!juzWidziane.Add(idDok)) // już dodany (inny wiersz tego samego dokumentu)
                {
                    rs.MoveNext();
                    continue;
                }
                // Type and subtype are read only to derive TypObiektuPolWlasnych; they are not
                // stored on the DokumentInfo.
                int dokTyp = Convert.ToInt32(rs.Fields["dok_Typ"].Value);
                int dokPodtyp = Convert.ToInt32(rs.Fields["dok_Podtyp"].Value);
                // The amount is never null here because the WHERE clause requires it to be above
                // zero. kh_Id comes through an inner join, so it is always present. Nullable text
                // and dates go through Tekst and DataLubMin.
                var d = new DokumentInfo
                {
                    Id = idDok,
                    Numer = Tekst(rs.Fields["dok_NrPelny"].Value),
                    DataWystawienia = DataLubMin(rs.Fields["dok_DataWyst"].Value),
                    TerminPlatnosci = DataLubMin(rs.Fields["nzf_TerminPlatnosci"].Value),
                    KwotaBrutto = Convert.ToDecimal(rs.Fields["nzf_WartoscWaluta"].Value),
                    Waluta = WalutaDoWyswietlenia(Tekst(rs.Fields["nzf_IdWaluty"].Value)),
                    KontrahentId = Convert.ToInt32(rs.Fields["kh_Id"].Value),
                    KontrahentNazwa = Tekst(rs.Fields["adr_Nazwa"].Value),
                    KontrahentNip = Tekst(rs.Fields["adr_NIP"].Value),
                    Email = Tekst(rs.Fields["kh_EMail"].Value).Trim(),
                    TypObiektuPolWlasnych = PoleWlasneDok.TypObiektuZTypuDokumentu(dokTyp, dokPodtyp)
                };
                // pw_Monit1 is NULL when there is no pw_Dane row, no date definition for the
                // document's type, or an empty field; Monit1 then keeps its default value.
                var monit1 = rs.Fields["pw_Monit1"].Value;
                if (monit1 != null && !(monit1 is DBNull))
                    d.Monit1 = Convert.ToDateTime(monit1);
                lista.Add(d);
                rs.MoveNext();
            }
            rs.Close();
            return lista;
        }

        private static string WalutaDoWyswietlenia(string symbol)
        {
            // A blank symbol, or PLN in any case with surrounding spaces, displays as "zł"; any
            // other symbol is returned trimmed, so " EUR " becomes "EUR".
            if (string.IsNullOrWhiteSpace(symbol)) return "zł";
            var s = symbol.Trim();
            if (s.Equals("PLN", StringComparison.OrdinalIgnoreCase)) return "zł";
            return s;
        }

        /// <summary>
        /// Null and DBNull both map to the fallback value, so a missing column value never reaches
        /// ToString or Convert.
        /// </summary>
        private static string Tekst(object v) => v == null || v is DBNull ? "" : v.ToString();
        private static DateTime DataLubMin(object v) => v == null || v is DBNull ? DateTime.MinValue : Convert.ToDateTime(v);
    }
}
