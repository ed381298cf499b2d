// Stand-in for InsERT Sfera (the COM automation of the Subiekt GT ERP, which needs the ERP
// installed on Windows). It works on the same SQLite file as the ADODB stand-in
// (<Serwer folder>/<Baza>.sqlite): starting logs an operator in against pd_Uzytkownik (name
// "Nazwisko Imie", plain password in uz_Haslo), documents are loaded from dok__Dokument, custom
// fields are read and written through pw_Pole (definitions) and pw_Dane (values), and printing
// writes a small one-page PDF naming the document. The entity's name is in pd__Podmiot. SQL login
// data is not checked (SQLite has none). Errors are COMExceptions, as from the COM server.
// Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ADODB;
using Mono.Data.Sqlite;

namespace InsERT
{
    public enum TypPlikuEnum { gtaTypPlikuPDF }

    /// <summary>Starts Sfera for one database and operator.</summary>
    public class GT
    {
        public string Serwer { get; set; }
        public string Baza { get; set; }
        public bool AutentykacjaWindows { get; set; }
        public string Uzytkownik { get; set; }
        public string UzytkownikHaslo { get; set; }
        public string Operator { get; set; }
        public string OperatorHaslo { get; set; }

        public Subiekt Uruchom()
        {
            SqliteConnection baza;
            try { baza = ConnectionClass.OtworzBaze(Serwer, Baza); }
            catch (Exception ex) { throw Sfera.Blad("Nie można otworzyć bazy podmiotu " + Baza + ": " + ex.Message); }

            object id = Sfera.Skalar(baza,
                "SELECT uz_Id FROM pd_Uzytkownik " +
                "WHERE TRIM(IFNULL(uz_Nazwisko, '') || ' ' || IFNULL(uz_Imie, '')) = @operator AND IFNULL(uz_Haslo, '') = @haslo",
                ("@operator", (Operator ?? "").Trim()), ("@haslo", OperatorHaslo ?? ""));
            if (id == null)
            {
                baza.Dispose();
                throw Sfera.Blad("Nieprawidłowy operator lub hasło operatora.");
            }
            return new Subiekt(baza, (Operator ?? "").Trim());
        }
    }

    public class Subiekt
    {
        internal SqliteConnection Baza;

        internal Subiekt(SqliteConnection baza, string operatorNazwa)
        {
            Baza = baza;
            OperatorNazwa = operatorNazwa;
            SuDokumentyManager = new SuDokumentyManager(this);
        }

        public SuDokumentyManager SuDokumentyManager { get; }
        public string OperatorNazwa { get; }
        public string PodmiotNazwa => Convert.ToString(Sfera.Skalar(Polaczenie, "SELECT pd_Nazwa FROM pd__Podmiot"));
        public string Wersja => typeof(Subiekt).Assembly.GetName().Version.ToString();
        /// <summary>Whether the ERP window is shown (there is no window here).</summary>
        public bool Widoczne { get; set; }

        public void Zakoncz()
        {
            Baza?.Dispose();
            Baza = null;
        }

        internal SqliteConnection Polaczenie => Baza ?? throw Sfera.Blad("Sfera została zakończona.");
    }

    public class SuDokumentyManager
    {
        private readonly Subiekt _sub;

        internal SuDokumentyManager(Subiekt sub) { _sub = sub; }

        public SuDokument Wczytaj(int id)
        {
            using (var cmd = Sfera.Polecenie(_sub.Polaczenie,
                "SELECT dok_NrPelny, dok_Typ, dok_Podtyp FROM dok__Dokument WHERE dok_Id = @id", ("@id", id)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) throw Sfera.Blad("Nie znaleziono dokumentu o identyfikatorze " + id + ".");
                return new SuDokument(_sub, id, r.IsDBNull(0) ? "" : r.GetString(0),
                    TypObiektu(Convert.ToInt32(r.GetValue(1)), Convert.ToInt32(r.GetValue(2))));
            }
        }

        // Custom-field object type of sales invoices (dok_Typ 2) by subtype; other documents have no fields.
        private static int TypObiektu(int typ, int podtyp)
        {
            if (typ != 2) return 0;
            switch (podtyp)
            {
                case 0: return -2;
                case 1: return -32;
                case 2: return -33;
                case 3: case 4: case 5: return -34;
                default: return 0;
            }
        }
    }

    public class SuDokument
    {
        private readonly Subiekt _sub;
        private readonly int _id;
        private readonly int _typObiektu;
        // Changed fields (pw_Dane column -> value), written by Zapisz().
        private readonly Dictionary<string, object> _zmiany = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private bool _zamkniety;

        internal SuDokument(Subiekt sub, int id, string numerPelny, int typObiektu)
        {
            _sub = sub;
            _id = id;
            NumerPelny = numerPelny;
            _typObiektu = typObiektu;
        }

        public string NumerPelny { get; }

        /// <summary>A custom field by name; a field the document's object type does not define throws.</summary>
        public object this[string nazwaPola]
        {
            get
            {
                var (kolumna, _) = Pole(nazwaPola);
                if (_zmiany.TryGetValue(kolumna, out object zmiana)) return zmiana;
                object v = ConnectionClass.Wartosc(Sfera.Skalar(Polaczenie,
                    "SELECT " + kolumna + " FROM pw_Dane WHERE pwd_IdObiektu = @id AND pwd_TypObiektu = @typ",
                    ("@id", _id), ("@typ", _typObiektu)));
                return v is DBNull ? null : v;
            }
            set
            {
                var (kolumna, typ) = Pole(nazwaPola);
                // A Data field (type 1) takes a date or the text of a date.
                _zmiany[kolumna] = value != null && typ == 1 ? Convert.ToDateTime(value) : value;
            }
        }

        /// <summary>Saves the changed custom fields.</summary>
        public void Zapisz()
        {
            foreach (var z in _zmiany)
            {
                object v = z.Value is DateTime d ? d.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture) : z.Value ?? DBNull.Value;
                var p = new (string, object)[] { ("@id", _id), ("@typ", _typObiektu), ("@v", v) };
                if (Sfera.Wykonaj(Polaczenie,
                        "UPDATE pw_Dane SET " + z.Key + " = @v WHERE pwd_IdObiektu = @id AND pwd_TypObiektu = @typ", p) == 0)
                    Sfera.Wykonaj(Polaczenie,
                        "INSERT INTO pw_Dane (pwd_IdObiektu, pwd_TypObiektu, " + z.Key + ") VALUES (@id, @typ, @v)", p);
            }
            _zmiany.Clear();
        }

        public void DrukujDoPliku(string sciezka, TypPlikuEnum typ)
        {
            Sfera.ZapiszPdf(sciezka, "Dokument " + NumerPelny);
        }

        public void DrukujDoPlikuWgWzorca(int idWzorca, string sciezka, TypPlikuEnum typ)
        {
            object wzorzec = Sfera.Skalar(Polaczenie,
                "SELECT wzw_Nazwa FROM wy_Wzorzec WHERE wzw_Id = @id", ("@id", idWzorca));
            if (wzorzec == null) throw Sfera.Blad("Nie znaleziono wzorca wydruku o identyfikatorze " + idWzorca + ".");
            Sfera.ZapiszPdf(sciezka, "Dokument " + NumerPelny + " (wzorzec: " + wzorzec + ")");
        }

        public void Zamknij()
        {
            _zamkniety = true;
            _zmiany.Clear();
        }

        private SqliteConnection Polaczenie => _zamkniety ? throw Sfera.Blad("Dokument został zamknięty.") : _sub.Polaczenie;

        // The pw_Dane column and field type from the pw_Pole definition for the document's object type.
        private (string kolumna, int typ) Pole(string nazwaPola)
        {
            using (var cmd = Sfera.Polecenie(Polaczenie,
                "SELECT pwp_Pole, pwp_Typ FROM pw_Pole WHERE pwp_TypObiektu = @typ AND pwp_Nazwa = @nazwa",
                ("@typ", _typObiektu), ("@nazwa", nazwaPola)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) throw Sfera.Blad("Dokument " + NumerPelny + " nie ma pola własnego \"" + nazwaPola + "\".");
                string kolumna = r.GetString(0).Trim();
                // The column name goes into the SQL, so only pw_Dane columns of the form pwd_XxxNN.
                if (!Regex.IsMatch(kolumna, "^pwd_[A-Za-z]+[0-9]{2}$")) throw Sfera.Blad("Błędna kolumna pola własnego: " + kolumna);
                return (kolumna, Convert.ToInt32(r.GetValue(1)));
            }
        }
    }

    internal static class Sfera
    {
        internal static COMException Blad(string komunikat) => new COMException(komunikat, unchecked((int)0x80004005));

        internal static SqliteCommand Polecenie(SqliteConnection c, string sql, params (string, object)[] parametry)
        {
            var cmd = new SqliteCommand(sql, c);
            foreach (var (nazwa, wartosc) in parametry)
                cmd.Parameters.AddWithValue(nazwa, wartosc);
            return cmd;
        }

        internal static object Skalar(SqliteConnection c, string sql, params (string, object)[] parametry)
        {
            using (var cmd = Polecenie(c, sql, parametry)) return cmd.ExecuteScalar();
        }

        internal static int Wykonaj(SqliteConnection c, string sql, params (string, object)[] parametry)
        {
            using (var cmd = Polecenie(c, sql, parametry)) return cmd.ExecuteNonQuery();
        }

        /// <summary>A one-page PDF with one line of text (ASCII; other characters become '?').</summary>
        internal static void ZapiszPdf(string sciezka, string tekst)
        {
            tekst = Regex.Replace(tekst, "[^ -~]", "?").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            string tresc = "BT /F1 14 Tf 50 780 Td (" + tekst + ") Tj ET";
            string[] obiekty =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(tresc) + " >>\nstream\n" + tresc + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var przesuniecia = new List<int>();
            for (int i = 0; i < obiekty.Length; i++)
            {
                przesuniecia.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(obiekty[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(obiekty.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int p in przesuniecia)
                pdf.Append(p.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(obiekty.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n")
               .Append(xref).Append("\n%%EOF\n");
            // ASCII only: one char is one byte, so the offsets hold.
            File.WriteAllBytes(sciezka, Encoding.ASCII.GetBytes(pdf.ToString()));
        }
    }
}
