/*
 * Runs SferaService and MonitorService over the SQLite-backed Sfera that the Srodowisko fixture
 * prepares: operator login and the entity's NIP, which invoices land on the reminder, first and
 * second dunning lists, and whether a list row fills every grid column bound in the module's XAML.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace zensatia.Tests
{
    [Collection("Program")]
    public class SferaTesty
    {
        private readonly Srodowisko _s;

        /// <summary>
        /// Srodowisko is supplied by xUnit as a fixture of the Program collection, since the class
        /// declares no class fixture.
        /// </summary>
        public SferaTesty(Srodowisko s) { _s = s; }

        [Fact]
        public void Uruchom_loguje_operatora_i_czyta_nip_podmiotu()
        {
            _s.UruchomSfere();

            Assert.True(SferaService.Uruchomiona);
            // The operator name is surname then first name, the form the Sfera login compares.
            Assert.Equal("Kowalski Jan", SferaService.Sub.OperatorNazwa);
            Assert.Equal("1234563218", SferaService.PobierzNipPodmiotu());
            SferaService.Zakoncz();
            Assert.False(SferaService.Uruchomiona);
        }

        [Fact]
        public void Bledne_haslo_operatora_nie_uruchamia_Sfery()
        {
            var p = _s.NowyProfil(_s.NowaBaza());

            // Any exception type passes; the service must still count as not started.
            Assert.ThrowsAny<Exception>(() => SferaService.Uruchom(false, p.MSSQL_Adres, p.ERP_Podmiot, true, "", "", p.ERP_Operator, "zle"));
            Assert.False(SferaService.Uruchomiona);
        }

        [Fact]
        public void Lista_przypomnien_to_nieoznaczone_faktury_z_terminem_jutro()
        {
            var p = _s.UruchomSfere();

            var lista = new MonitorService(p, null).PobierzPrzypomnienia(1, false);

            Assert.Equal(new[] { "FS 1/TEST", "FSD 2/TEST", "FS 8/TEST", "FS 9/TEST" }, lista.Select(d => d.Numer));
            Assert.Equal("alfa@example.com", lista[0].Email);
            // -32 is the custom-field object type the Sfera gives a sales invoice of subtype 1.
            Assert.Equal(-32, lista[1].TypObiektuPolWlasnych);
        }

        [Fact]
        public void Lista_monitu_1_to_przeterminowane_bez_monitu_raz_na_fakture()
        {
            var p = _s.UruchomSfere();

            var lista = new MonitorService(p, null).PobierzMonity1(2);

            Assert.Equal(new[] { "FS 3/TEST", "FS 6/TEST" }, lista.Select(d => d.Numer));
            // No first dunning yet, so its column is empty.
            Assert.Equal("", new DgvDocumentRow(lista[0]).Monit1);
        }

        [Fact]
        public void Lista_monitu_2_to_faktury_z_dawnym_monitem_1()
        {
            var p = _s.UruchomSfere();

            var lista = new MonitorService(p, null).PobierzMonity2(2, 7);

            var d = Assert.Single(lista);
            Assert.Equal("FS 4/TEST", d.Numer);
            Assert.Equal("EUR", d.Waluta);
            Assert.Equal(DateTime.Today.AddDays(-14), d.Monit1.Value.Date);
        }

        [Fact]
        public void Wiersz_listy_wypelnia_kazda_kolumne_siatki()
        {
            var p = _s.UruchomSfere();
            var wiersz = new DgvDocumentRow(new MonitorService(p, null).PobierzMonity2(2, 7)[0]);
            // Five levels up from the test output folder into the source tree, so the test depends
            // on the repository layout.
            string xaml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/Moduly/ModulView.xaml"));

            // Captures the first binding path of each column, only when it is a plain word.
            var kolumny = Regex.Matches(xaml, @"Column [^>]*Binding=""\{Binding (\w+)");

            Assert.NotEmpty(kolumny);
            foreach (Match m in kolumny)
            {
                // GetProperty without flags finds public properties only.
                var wlasciwosc = typeof(DgvDocumentRow).GetProperty(m.Groups[1].Value);
                Assert.True(wlasciwosc != null, m.Groups[1].Value);
                // Status stays empty until the row is sent.
                if (m.Groups[1].Value != "Status") Assert.NotEqual("", wlasciwosc.GetValue(wiersz)?.ToString() ?? "");
            }
            Assert.Equal(DateTime.Today.AddDays(-14).ToString("dd.MM.yyyy"), wiersz.Monit1);
            // The amount is formatted as N2 in the current culture, followed by the currency code.
            Assert.Equal(wiersz.Dokument.KwotaBrutto.ToString("N2") + " EUR", wiersz.Kwota);
        }
    }
}
