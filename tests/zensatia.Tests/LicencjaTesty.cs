/*
 * Checks the licence state held in the static UstawieniaGlobalne: demo entries that query nothing,
 * a real NIP turned down because the licence client answers every query with no licence, and the
 * digit-only NIP comparison.
 */
using Xunit;

namespace zensatia.Tests
{
    /// <summary>
    /// Shares the Program collection with the other test classes, so xUnit runs them one at a time
    /// over the shared static settings.
    /// </summary>
    [Collection("Program")]
    public class LicencjaTesty
    {
        [Fact]
        public void Demo_bez_pytania_serwera()
        {
            var stan = UstawieniaGlobalne.OdswiezStanLicencji("demo", "demo", null, 2, false);

            Assert.True(UstawieniaGlobalne.Demo);
            Assert.Equal(EPowodDemo.BrakKluczaLubNip, UstawieniaGlobalne.PowodDemo);
            // Neither found nor a fetch error, so no query was made.
            Assert.False(stan.Podstawowa.Znaleziona || stan.Podstawowa.BladPobrania);
            Assert.False(UstawieniaGlobalne.AllInclusive);
        }

        [Fact]
        public void Serwer_odmawia_licencji_prawdziwemu_nip()
        {
            var stan = UstawieniaGlobalne.OdswiezStanLicencji("123-456-32-18", "ABCD-EFGH-IJKL", "1234563218", 2, true);

            Assert.True(UstawieniaGlobalne.Demo);
            Assert.Equal(EPowodDemo.BrakLicencji, UstawieniaGlobalne.PowodDemo);
            Assert.Equal("123-456-32-18", UstawieniaGlobalne.Nip);
            Assert.False(stan.Podstawowa.BladPobrania);
            Assert.False(stan.AllIn.Wazna);
            Assert.False(UstawieniaGlobalne.AllInclusive);
            Assert.False(UstawieniaGlobalne.SprawdzAllIn("1234563218", 1, 3000, false).Wazna);
        }

        [Fact]
        public void NipZgodny_porownuje_same_cyfry()
        {
            Assert.True(UstawieniaGlobalne.NipZgodny("PL 123-456-32-18", "1234563218"));
            Assert.False(UstawieniaGlobalne.NipZgodny("1234563218", "1234563219"));
            // Inputs without digits never match, even when both sides are equal.
            Assert.False(UstawieniaGlobalne.NipZgodny("", ""));
            Assert.False(UstawieniaGlobalne.NipZgodny("brak", "-"));
        }
    }
}
