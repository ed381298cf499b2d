/*
 * Checks rules that need no database: when the advertising footer is skipped and where it goes,
 * batch argument quoting, the demo send counter and its file, and the log buffer's cap.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using zensatia.Serwis;

namespace zensatia.Tests
{
    [Collection("Program")]
    public class RegulyTesty
    {
        [Fact]
        public void Stopke_pomija_tylko_pakiet_All_Inclusive()
        {
            Assert.False(MonitorService.CzyPominacStopke(true));
            // Skipping needs both the package and a true argument; the static flag is reset in
            // finally so later tests see it off.
            UstawieniaGlobalne.AllInclusive = true;
            try
            {
                Assert.True(MonitorService.CzyPominacStopke(true));
                Assert.False(MonitorService.CzyPominacStopke(false));
            }
            finally { UstawieniaGlobalne.AllInclusive = false; }
        }

        [Fact]
        public void Stopka_trafia_przed_body_albo_po_nowej_linii()
        {
            string stopka = MonitorService.StopkaReklamowaHtml();

            // Footer goes before </body> when present, straight after text ending in a tag, after
            // <br /> for plain text, and alone for empty input.
            Assert.Equal("<html><body><p>A</p>" + stopka + "</body></html>", MonitorService.DoklejStopke("<html><body><p>A</p></body></html>"));
            Assert.Equal("tekst<br />" + stopka, MonitorService.DoklejStopke("tekst"));
            Assert.Equal("<p>A</p>" + stopka, MonitorService.DoklejStopke("<p>A</p>"));
            Assert.Equal(stopka, MonitorService.DoklejStopke(""));
        }

        [Fact]
        public void Argumenty_wsadu_zostaja_jednym_argumentem()
        {
            // Backslashes double only before a quote: the trailing C:\ becomes C:\\ ahead of the
            // closing quote, a\b keeps one, and a null action gives an empty quoted argument.
            Assert.Equal("-profil \"Firma \\\"X\\\" C:\\\\\" -akcja \"monit1\"", TrybWsadowy.ArgumentyWsadu("Firma \"X\" C:\\", "monit1"));
            Assert.Equal("-profil \"a\\b\" -akcja \"\"", TrybWsadowy.ArgumentyWsadu("a\\b", null));
        }

        [Fact]
        public void Licznik_demo_pilnuje_limitu_przebiegu_i_nie_ufa_zmienionemu_plikowi()
        {
            Srodowisko.NowyPrzebieg();
            int przed = LicznikWysylekDemo.Globalnie;

            // One send still leaves room; the second reaches this run's limit, and the global
            // count rises by both.
            LicznikWysylekDemo.ZarejestrujWyslanie();
            Assert.True(LicznikWysylekDemo.MoznaWyslacWDemo());
            LicznikWysylekDemo.ZarejestrujWyslanie();

            Assert.False(LicznikWysylekDemo.MoznaWyslacWDemo());
            Assert.Equal(przed + 2, LicznikWysylekDemo.Globalnie);

            string plik = Path.Combine(UstawieniaGlobalne.FolderUstawienUI, "mpd.bin");
            byte[] zapisany = File.ReadAllBytes(plik);
            // A rewritten mpd.bin counts as the global limit being reached; the saved bytes are
            // restored afterwards.
            File.WriteAllText(plik, Convert.ToBase64String(new byte[] { 1, 2, 3 }));
            try { Assert.True(LicznikWysylekDemo.OsiagnietoLimitGlobalny()); }
            finally { File.WriteAllBytes(plik, zapisany); }
            Srodowisko.NowyPrzebieg();
        }

        [Fact]
        public void Bufor_logu_liczy_linie_ponad_limit_i_pamieta_blad()
        {
            var bufor = new BuforLog();
            for (int i = 0; i < 2001; i++)
                bufor.Loguj("linia " + i);
            Assert.False(bufor.BylyBledy);

            bufor.Loguj("błąd po limicie", ERodzajInfo.Blad);

            Assert.True(bufor.BylyBledy);
            Assert.Equal(2001, bufor.Tekst().Split('\n').Length);
            Assert.EndsWith("(pominięto 2 kolejnych linii — pełny log w załączniku)", bufor.Tekst());
        }
    }
}
