/*
 * Runs TrybWsadowy as the command line would, against a settings file saved with one complete
 * profile, and checks the exit codes. The three cases covered are an unknown profile name, an
 * action whose lock is already held, and a profile that stops at the licence gate. In that last
 * case the tests also check the critical-error report mailed to the admin address and confirm that
 * Sfera stays stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MimeKit;
using Xunit;
using zensatia.Serwis;
using zensatia.UI_UserSettings;

namespace zensatia.Tests
{
    [Collection("Program")]
    public class TrybWsadowyTesty
    {
        private readonly Srodowisko _s;

        public TrybWsadowyTesty(Srodowisko s) { _s = s; }

        /// <summary>Zapisany plik ustawień z jednym kompletnym profilem (tak jak zostawia go okno programu).</summary>
        private Profil ZapiszProfil()
        {
            // Starts from default settings so that the saved file holds only this profile.
            UstawieniaTesty.CzystyStart();
            var p = _s.NowyProfil(_s.NowaBaza());
            p.Licencja_NIP = "1234563218";
            p.Licencja_Klucz = "ABCD-EFGH-IJKL";
            // Reporting is turned on with an admin address; the licence test expects its report at
            // that address.
            p.Logi_WysylajRaport = true;
            p.Logi_AdresAdmina = "admin@example.com";
            UIManager.Ustawienia.Profile.Add(p);
            UIManager.Zapisz();
            // Clears messages from earlier tests so that Single() below counts only the batch
            // run's report.
            _s.Smtp.Wyczysc();
            return p;
        }

        /// <summary>
        /// The arguments are keyed "-profil" and "-akcja" in a case-insensitive dictionary, the
        /// form TrybWsadowy is constructed with.
        /// </summary>
        private static Task<int> Wsad(string profil, string akcja)
            => new TrybWsadowy(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "-profil", profil }, { "-akcja", akcja } }).UruchomAsync();

        [Fact]
        public async Task Nieznany_profil_to_blad_krytyczny()
        {
            ZapiszProfil();

            Assert.Equal(TrybWsadowy.KOD_BLAD_KRYTYCZNY, await Wsad("Nie ma takiego", "przypomnienia"));
        }

        [Fact]
        public async Task Trwajaca_akcja_profilu_to_kod_3()
        {
            var p = ZapiszProfil();

            // The lock for this profile and action is held for the whole assert and released when
            // the using block disposes it.
            using (BlokadaAkcji.Zajmij(p.NazwaProfilu, "monit1"))
                Assert.Equal(TrybWsadowy.KOD_JUZ_DZIALA, await Wsad(p.NazwaProfilu, "monit1"));
        }

        [Fact]
        public async Task Bez_licencji_staje_na_bramce_i_wysyla_raport()
        {
            var p = ZapiszProfil();

            Assert.Equal(TrybWsadowy.KOD_BLAD_KRYTYCZNY, await Wsad(p.NazwaProfilu, "przypomnienia"));

            // Single() also asserts that exactly one message was sent.
            var raport = _s.Smtp.Odebrane.Single();
            Assert.Equal("admin@example.com", ((MailboxAddress)raport.To.Single()).Address);
            Assert.StartsWith("[BŁĄD KRYTYCZNY]", raport.Subject);
            Assert.Contains("wymaga aktywnej licencji", raport.HtmlBody);
            Assert.False(SferaService.Uruchomiona);
        }
    }
}
