// Stand-in for ADODB (Microsoft ActiveX Data Objects, the COM interop the program uses to read the
// ERP's SQL Server database). Here the database is a SQLite file read through Mono.Data.Sqlite:
// the connection string's "Data Source" names a folder on this machine and "Initial Catalog" the
// database, which is the file <Initial Catalog>.sqlite in that folder. SQL login data is ignored.
// The SQL is handed to SQLite unchanged (no rewriting). Values come back as ADO would give them:
// NULL as DBNull, and text of the exact form 'yyyyMMdd HH:mm:ss' (the form of the program's date
// literals, in which dates are stored) as DateTime. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ADODB
{
    public enum CursorLocationEnum { adUseClient = 3 }
    public enum CursorTypeEnum { adOpenStatic = 3 }
    public enum LockTypeEnum { adLockReadOnly = 1 }

    public interface Connection
    {
        void Open(string ConnectionString);
        void Close();
    }

    public class ConnectionClass : Connection
    {
        internal SqliteConnection Sqlite;

        public void Open(string ConnectionString)
        {
            var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            Sqlite = OtworzBaze(Convert.ToString(b["Data Source"]), Convert.ToString(b["Initial Catalog"]));
        }

        public void Close()
        {
            Sqlite?.Dispose();
            Sqlite = null;
        }

        /// <summary>The database file of a server folder and database name; a missing file is an error.
        /// Also used by the InsERT stand-in, which works on the same file.</summary>
        internal static SqliteConnection OtworzBaze(string serwer, string baza)
        {
            string plik = Path.Combine(serwer, baza + ".sqlite");
            var c = new SqliteConnection("Data Source=" + plik + ";FailIfMissing=True");
            c.Open();
            return c;
        }

        private static readonly Regex WzorDaty = new Regex(@"^\d{8} \d{2}:\d{2}:\d{2}$");

        /// <summary>A value as ADO gives it: DBNull for NULL, DateTime for stored date text.</summary>
        internal static object Wartosc(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is string s && WzorDaty.IsMatch(s))
                return DateTime.ParseExact(s, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
            return v;
        }
    }

    public class Field
    {
        public object Value { get; internal set; }
    }

    public class Fields
    {
        internal Dictionary<string, int> Indeksy = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal Func<int, object> Pobierz;

        public Field this[string name]
        {
            get
            {
                if (!Indeksy.TryGetValue(name, out int i))
                    throw new IndexOutOfRangeException("Item cannot be found in the collection: " + name);
                return new Field { Value = Pobierz(i) };
            }
        }
    }

    public interface Recordset
    {
        CursorLocationEnum CursorLocation { get; set; }
        void Open(string Source, Connection ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options);
        bool EOF { get; }
        Fields Fields { get; }
        void MoveNext();
        void Close();
    }

    /// <summary>A static client-side cursor: the whole result is read on Open.</summary>
    public class RecordsetClass : Recordset
    {
        private List<object[]> _wiersze;
        private int _pozycja;

        public CursorLocationEnum CursorLocation { get; set; }
        public Fields Fields { get; } = new Fields();
        public bool EOF => _pozycja >= _wiersze.Count;

        public RecordsetClass()
        {
            Fields.Pobierz = i =>
            {
                if (EOF) throw new InvalidOperationException("Either BOF or EOF is True.");
                return _wiersze[_pozycja][i];
            };
        }

        public void Open(string Source, Connection ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            var conn = ((ConnectionClass)ActiveConnection).Sqlite
                ?? throw new InvalidOperationException("The connection is closed.");
            _wiersze = new List<object[]>();
            _pozycja = 0;
            Fields.Indeksy.Clear();
            using (var cmd = new SqliteCommand(Source, conn))
            using (var r = cmd.ExecuteReader())
            {
                for (int i = 0; i < r.FieldCount; i++)
                    if (!Fields.Indeksy.ContainsKey(r.GetName(i)))
                        Fields.Indeksy.Add(r.GetName(i), i);
                while (r.Read())
                {
                    var w = new object[r.FieldCount];
                    for (int i = 0; i < w.Length; i++)
                        w[i] = ConnectionClass.Wartosc(r.IsDBNull(i) ? null : r.GetValue(i));
                    _wiersze.Add(w);
                }
            }
        }

        public void MoveNext()
        {
            if (EOF) throw new InvalidOperationException("Either BOF or EOF is True.");
            _pozycja++;
        }

        public void Close()
        {
            _wiersze = null;
        }
    }
}
