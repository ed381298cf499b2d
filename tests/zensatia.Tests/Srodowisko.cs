/*
 * Shared xUnit fixture for every test class in the "Program" collection. It builds a private temp
 * tree in which Mono's per-user registry store and the UI settings folder are redirected before
 * the tests touch them. It also builds a "server" folder of SQLite databases, each seeded from
 * erp.sql, and runs a loopback SMTP server that keeps every message it receives. Helpers chain
 * into one another: a database, then a profile pointing at it and at the SMTP port, then that
 * profile made active, then Sfera started on it. Dispose stops Sfera and the listener, then
 * deletes the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using MimeKit;
using Mono.Data.Sqlite;
using Xunit;
using zensatia.Serwis;
using zensatia.UI_UserSettings;

namespace zensatia.Tests
{
    /// <summary>
    /// Test classes tagged with this collection share one Srodowisko instance, and xUnit does not
    /// run them in parallel; this matters because they all mutate static state such as
    /// UIManager.Ustawienia.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramKolekcja : ICollectionFixture<Srodowisko> { }

    /// <summary>
    /// Wspólne środowisko testów: świeży folder ustawień i rejestru (zanim cokolwiek je odczyta),
    /// folder "serwera" z bazami podmiotów i lokalny serwer SMTP.
    /// </summary>
    public class Srodowisko : IDisposable
    {
        /// <summary>
        /// The "N" GUID format gives 32 hex digits with no dashes, so each fixture instance gets
        /// its own tree and separate runs cannot collide.
        /// </summary>
        public readonly string Katalog = Path.Combine(Path.GetTempPath(), "zensatia-testy-" + Guid.NewGuid().ToString("N"));
        public readonly string Serwer;
        public readonly SmtpTestowy Smtp = new SmtpTestowy();

        public Srodowisko()
        {
            // Licznik demo żyje też w HKCU. Mono trzyma HKCU w plikach pod $HOME (MONO_REGISTRY_PATH
            // dotyczy tylko HKLM), więc każdy przebieg testów dostaje własny katalog rejestru.
            typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")
                .GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(Katalog, "rejestr"));
            // The settings folder sits inside the same tree, so whatever the tests save is removed
            // along with it in Dispose.
            UstawieniaGlobalne.FolderUstawienUI = Path.Combine(Katalog, "ustawienia");
            // Profiles use this folder as their MSSQL_Adres, so a "server" here is a directory
            // holding one .sqlite file per podmiot.
            Serwer = Path.Combine(Katalog, "serwer");
            Directory.CreateDirectory(Serwer);
        }

        /// <summary>Nowy podmiot z danymi z erp.sql; zwraca jego nazwę (bazę).</summary>
        public string NowaBaza()
        {
            // The name is "P" plus the first 8 hex digits of a fresh GUID, e.g. "P3f9a1c2b", so
            // every call yields a separate database file.
            string podmiot = "P" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var c = new SqliteConnection("Data Source=" + Path.Combine(Serwer, podmiot + ".sqlite")))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    // The whole erp.sql script, read from the test output directory, runs in a
                    // single ExecuteNonQuery on the new file.
                    cmd.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "erp.sql"));
                    cmd.ExecuteNonQuery();
                }
            }
            return podmiot;
        }

        /// <summary>Kompletny profil dla podmiotu, z kontem SMTP na lokalnym serwerze i bez pauz antyspamu.</summary>
        public Profil NowyProfil(string podmiot)
        {
            // The database is given as the server folder plus the podmiot name; saving the
            // password and the configured flag make the profile complete without any UI step.
            var p = new Profil
            {
                NazwaProfilu = "Test " + podmiot,
                MSSQL_Adres = Serwer,
                ERP_Podmiot = podmiot,
                ERP_Operator = "Kowalski Jan",
                ERP_Haslo = "tajne",
                ERP_ZapisujHaslo = true,
                MSSQL_SkonfigurowanoPolaczenie = true,
            };
            p.Email.MailAdres = "biuro@example.com";
            p.Email.MailSerwer = "127.0.0.1";
            // The port is the one the OS assigned to the loopback listener, so mail goes to this
            // fixture's server only.
            p.Email.MailPort = Smtp.Port;
            p.Email.MailHaslo = "haslo";
            // Both antispam pauses are off, so sending in the tests never waits between messages.
            p.AntySpam.AntySpamPauzaCo1Mail = false;
            p.AntySpam.AntySpamPauzaCoZadanyCzas = false;
            return p;
        }

        /// <summary>Profil jako jedyny i aktywny (z niego MailSender bierze konto SMTP).</summary>
        public static void UstawAktywny(Profil p)
        {
            // This replaces the whole settings object and drops any earlier profiles; the active
            // name must equal NazwaProfilu for the profile to be selected.
            UIManager.Ustawienia = new UstawieniaAplikacji { Profile = new List<Profil> { p }, AktywnyProfilNazwa = p.NazwaProfilu };
        }

        /// <summary>Nowa baza, jej profil jako aktywny i Sfera uruchomiona na nim.</summary>
        public Profil UruchomSfere()
        {
            var p = NowyProfil(NowaBaza());
            UstawAktywny(p);
            // The profile is made active before Sfera starts, and its own server, database,
            // operator and password are passed in.
            SferaService.Uruchom(false, p.MSSQL_Adres, p.ERP_Podmiot, true, "", "", p.ERP_Operator, p.ERP_Haslo);
            // Clearing after startup means later assertions see only the messages the test itself
            // causes.
            Smtp.Wyczysc();
            return p;
        }

        /// <summary>Licznik demo „w tym uruchomieniu” od zera, jak po ponownym starcie programu.</summary>
        public static void NowyPrzebieg()
        {
            // The private static counter is set back to 0 through reflection; otherwise sends
            // counted in one test would carry into the next within the same process.
            typeof(LicznikWysylekDemo).GetField("_wTymUruchomieniu", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        }

        public void Dispose()
        {
            // Failures while stopping Sfera are swallowed so that the listener and the temp tree
            // are still cleaned up.
            try { SferaService.Zakoncz(); } catch { }
            Smtp.Dispose();
            try { Directory.Delete(Katalog, true); } catch { }
        }
    }

    /// <summary>Serwer SMTP na 127.0.0.1 z AUTH PLAIN; zachowuje odebrane wiadomości.</summary>
    public class SmtpTestowy : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, which is read back once Start has bound the
        /// socket.
        /// </summary>
        private readonly TcpListener _nasluch = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Client threads add to this list while tests read it, so every access goes through a lock
        /// on the list itself.
        /// </summary>
        private readonly List<MimeMessage> _odebrane = new List<MimeMessage>();

        public int Port { get; }

        public SmtpTestowy()
        {
            _nasluch.Start();
            Port = ((IPEndPoint)_nasluch.LocalEndpoint).Port;
            // A background thread does not keep the test process alive after the run ends.
            new Thread(Nasluchuj) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while new messages
        /// arrive.
        /// </summary>
        public List<MimeMessage> Odebrane { get { lock (_odebrane) return new List<MimeMessage>(_odebrane); } }

        public void Wyczysc() { lock (_odebrane) _odebrane.Clear(); }

        private void Nasluchuj()
        {
            while (true)
            {
                TcpClient klient;
                // AcceptTcpClient throws once Dispose has stopped the listener, and that ends the
                // loop.
                try { klient = _nasluch.AcceptTcpClient(); }
                catch { return; }
                new Thread(() => Obsluz(klient)) { IsBackground = true }.Start();
            }
        }

        private void Obsluz(TcpClient klient)
        {
            using (klient)
            using (var strumien = klient.GetStream())
            {
                var czytaj = new StreamReader(strumien, Encoding.UTF8);
                // UTF8Encoding(false) writes no BOM, which would otherwise precede the 220
                // greeting; SMTP replies need CRLF line ends, and AutoFlush sends each reply at
                // once.
                var pisz = new StreamWriter(strumien, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                pisz.WriteLine("220 localhost");
                string linia;
                while ((linia = czytaj.ReadLine()) != null)
                {
                    // Commands are matched by upper-cased prefix. AUTH is accepted without
                    // checking credentials, and MAIL, RCPT and anything unrecognised get a plain
                    // 250.
                    string polecenie = linia.ToUpperInvariant();
                    // "250-" marks a continued reply line and "250 " the last one, so the client
                    // learns that AUTH PLAIN is offered.
                    if (polecenie.StartsWith("EHLO")) { pisz.WriteLine("250-localhost"); pisz.WriteLine("250 AUTH PLAIN"); }
                    else if (polecenie.StartsWith("AUTH")) pisz.WriteLine("235 ok");
                    else if (polecenie.StartsWith("DATA"))
                    {
                        pisz.WriteLine("354 dalej");
                        var tresc = new StringBuilder();
                        // Reading stops at the lone "." terminator; a leading dot is removed to
                        // undo dot-stuffing, so ".." becomes "." and ".x" becomes "x".
                        while ((linia = czytaj.ReadLine()) != null && linia != ".")
                            tresc.Append(linia.StartsWith(".") ? linia.Substring(1) : linia).Append("\r\n");
                        // The collected lines, rejoined with CRLF, are parsed back into a MIME
                        // message for tests to inspect.
                        var wiadomosc = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(tresc.ToString())));
                        lock (_odebrane) _odebrane.Add(wiadomosc);
                        pisz.WriteLine("250 ok");
                    }
                    else if (polecenie.StartsWith("QUIT")) { pisz.WriteLine("221 bye"); return; }
                    else pisz.WriteLine("250 ok");
                }
            }
        }

        /// <summary>
        /// Stopping the listener unblocks the accept thread, which then exits.
        /// </summary>
        public void Dispose() => _nasluch.Stop();
    }
}
