/*
 * Tests settings persistence through UIManager: a save and reload round trip of two profiles,
 * recovery from the backup copy when the main file is missing, and refusal to overwrite a file
 * that failed to load. A further test checks Profil.UzupelnijBraki filling the gaps of a profile
 * read from an older format. CzystyStart gives each test default settings with neither the file
 * nor its .bak present.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using zensatia.UI_UserSettings;

namespace zensatia.Tests
{
    [Collection("Program")]
    public class UstawieniaTesty
    {
        /// <summary>Start programu bez pliku ustawień: domyślna konfiguracja, którą wolno zapisać.</summary>
        internal static void CzystyStart()
        {
            // File.Delete does not throw when the file is absent, so this works on the first run
            // as well.
            File.Delete(UIManager.SciezkaPliku);
            File.Delete(UIManager.SciezkaPliku + ".bak");
            UIManager.Wczytaj();
        }

        [Fact]
        public void Zapisz_i_Wczytaj_zachowuja_profile()
        {
            CzystyStart();
            var a = new Profil { NazwaProfilu = "Firma A", Licencja_NIP = "1234563218" };
            // The clone carries Licencja_NIP over; b's e-mail is changed afterwards so the test
            // can check that a's section was left alone.
            var b = a.Klonuj();
            b.NazwaProfilu = "Firma B";
            b.Email.MailAdres = "b@example.com";
            UIManager.Ustawienia.Profile.AddRange(new[] { a, b });
            UIManager.Ustawienia.AktywnyProfilNazwa = "Firma B";
            UIManager.Zapisz();

            // A fresh, empty object forces Wczytaj to rebuild everything from disk instead of
            // reusing the lists still in memory.
            UIManager.Ustawienia = new UstawieniaAplikacji();
            UIManager.Wczytaj();

            Assert.Equal(new[] { "Firma A", "Firma B" }, UIManager.Ustawienia.Profile.Select(p => p.NazwaProfilu));
            Assert.Equal("Firma B", UIManager.Ustawienia.Aktywny.NazwaProfilu);
            Assert.Equal("1234563218", UIManager.Ustawienia.Aktywny.Licencja_NIP);
            // Klon nie dzieli sekcji e-mail z oryginałem.
            Assert.Equal("klient@mojadomena.pl", UIManager.Ustawienia.Profile[0].Email.MailAdres);
        }

        [Fact]
        public void Brak_pliku_przy_kopii_przywraca_ja_z_ostrzezeniem()
        {
            CzystyStart();
            UIManager.Ustawienia.Profile.Add(new Profil { NazwaProfilu = "Z kopii" });
            UIManager.Zapisz();
            // Saved twice before the main file is deleted, so a backup copy exists for Wczytaj to
            // fall back on.
            UIManager.Zapisz();
            File.Delete(UIManager.SciezkaPliku);

            UIManager.Wczytaj();

            Assert.Contains("kopii zapasowej", UIManager.OstatnieOstrzezenieWczytania);
            Assert.True(File.Exists(UIManager.SciezkaPliku));
            Assert.Equal("Z kopii", UIManager.Ustawienia.Profile.Single().NazwaProfilu);
        }

        [Fact]
        public void Nieczytelny_plik_blokuje_zapis()
        {
            CzystyStart();
            File.WriteAllText(UIManager.SciezkaPliku, "<to nie są ustawienia");

            // The failed load must leave UIManager in a state where the following Zapisz leaves
            // the unreadable file untouched, as the assert below checks.
            Assert.ThrowsAny<Exception>(() => UIManager.Wczytaj());
            UIManager.Ustawienia.Profile.Add(new Profil { NazwaProfilu = "Pusty" });
            UIManager.Zapisz();

            Assert.Equal("<to nie są ustawienia", File.ReadAllText(UIManager.SciezkaPliku));
            // Removes the unreadable file so later tests in the shared fixture do not start from
            // it.
            CzystyStart();
        }

        [Fact]
        public void UzupelnijBraki_dopelnia_profil_starszej_wersji()
        {
            // Mimics a profile from an older format: a whitespace-only name, missing sections and
            // lists, and an empty body.
            var p = new Profil { NazwaProfilu = " ", Email = null, AntySpam = null, Monit2_Exceptions = null, Monit1_Body = "", WzorzecWydrukuFs = null };

            p.UzupelnijBraki();

            // A whitespace-only name counts as missing and becomes "Domyślny"; the empty body is
            // replaced by the first Monit1 template.
            Assert.Equal("Domyślny", p.NazwaProfilu);
            Assert.NotNull(p.Email);
            Assert.NotNull(p.AntySpam);
            Assert.Empty(p.Monit2_Exceptions);
            Assert.Equal(SzablonyDomyslne.Monit1[0].Tresc, p.Monit1_Body);
            Assert.Equal("Domyślny", p.WzorzecWydrukuFs);
        }
    }
}
