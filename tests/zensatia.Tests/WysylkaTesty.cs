/*
 * Sending tests against a freshly seeded database and the fixture's loopback SMTP server. The
 * MonitorService tests cover three cases: reminders under the demo limit with PDF invoices
 * attached and no leftover "<<" in the body, monit 1 skipping a contractor with no address, and
 * monit 2 stopping on the licence. The MailSender tests cover a copy sent as a separate message
 * and a recipient list that is effectively empty. Assertions rely on the fixture clearing received
 * mail before each send.
 */
using System;
using System.Linq;
using System.Threading;
using MimeKit;
using Xunit;

namespace zensatia.Tests
{
    [Collection("Program")]
    public class WysylkaTesty
    {
        private readonly Srodowisko _s;

        public WysylkaTesty(Srodowisko s)
        {
            _s = s;
            // xUnit builds a new instance for every test, so each test starts with the demo
            // counter at zero, as after a program restart.
            Srodowisko.NowyPrzebieg();
        }

        [Fact]
        public void Przypomnienia_w_demo_ida_najwyzej_dwa_z_faktura_i_znacznikiem()
        {
            var p = _s.UruchomSfere();
            // The exception entry has a leading space and upper-case letters.
            p.Reminders_Exceptions.Add(" BETA@example.com");
            var serwis = new MonitorService(p, null);

            var wynik = serwis.Wyslij(serwis.PobierzPrzypomnienia(1, false), serwis.ParametryPrzypomnien(), null, CancellationToken.None);

            // In demo mode two reminders go out; with the exception entry in place, two are
            // counted as skipped and none fail.
            Assert.Equal(2, wynik.Sukcesy);
            Assert.Equal(2, wynik.Pominiete);
            Assert.Equal(0, wynik.Bledy + wynik.BledyZnacznika);
            var odebrane = _s.Smtp.Odebrane;
            Assert.Equal(new[] { "Przypomnienie o terminie płatności — faktura FS 1/TEST", "Przypomnienie o terminie płatności — faktura FS 8/TEST" },
                odebrane.Select(m => m.Subject));
            foreach (var m in odebrane)
            {
                Assert.Equal("alfa@example.com", ((MailboxAddress)m.To.Single()).Address);
                Assert.Equal("application/pdf", m.Attachments.OfType<MimePart>().Single().ContentType.MimeType);
                Assert.DoesNotContain("<<", m.HtmlBody);
                Assert.Contains("Alfa Sp. z o.o.", m.HtmlBody);
            }
            // Wysłane faktury mają datę w polu A_Przypomnienie i znikają z listy; reszta zostaje.
            Assert.Equal(new[] { "FSD 2/TEST", "FS 9/TEST" }, serwis.PobierzPrzypomnienia(1, false).Select(d => d.Numer));
        }

        [Fact]
        public void Monit_1_pomija_kontrahenta_bez_adresu()
        {
            var p = _s.UruchomSfere();
            var serwis = new MonitorService(p, null);

            var wynik = serwis.Wyslij(serwis.PobierzMonity1(2), serwis.ParametryMonit1(), null, CancellationToken.None);

            Assert.Equal(1, wynik.Sukcesy);
            Assert.Equal(1, wynik.Pominiete);
            Assert.Contains("FS 3/TEST", _s.Smtp.Odebrane.Single().Subject);
            // After the send, FS 3 drops off the monit 1 list and only FS 6 remains.
            Assert.Equal(new[] { "FS 6/TEST" }, serwis.PobierzMonity1(2).Select(d => d.Numer));
        }

        [Fact]
        public void Monit_2_bez_pakietu_All_Inclusive_nie_wysyla_nic()
        {
            var p = _s.UruchomSfere();
            var serwis = new MonitorService(p, null);

            var wynik = serwis.Wyslij(serwis.PobierzMonity2(2, 7), serwis.ParametryMonit2(), null, CancellationToken.None);

            // The licence stop shows up as a flag on the result rather than as an exception, and
            // nothing reaches the server.
            Assert.True(wynik.PrzerwanoBrakLicencji);
            Assert.Equal(0, wynik.Sukcesy);
            Assert.Empty(_s.Smtp.Odebrane);
        }

        [Fact]
        public void Mail_testowy_z_kopia_to_dwie_wiadomosci()
        {
            // "brak" has no database behind it; MailSender needs only the active profile's SMTP
            // account.
            var p = _s.NowyProfil("brak");
            Srodowisko.UstawAktywny(p);
            _s.Smtp.Wyczysc();

            MailSender.SendMail("odbiorca@example.com", "Test", "<p>Treść</p>", null, "kopia@example.com");

            // The copy arrives as a second message with its own single recipient, not as a Cc on
            // the first.
            Assert.Equal(new[] { "odbiorca@example.com", "kopia@example.com" },
                _s.Smtp.Odebrane.Select(m => ((MailboxAddress)m.To.Single()).Address));
            Assert.Null(MailSender.OstatniBladKopii);
            // The plain-text part of the message carries the HTML body's text.
            Assert.Equal("Treść", _s.Smtp.Odebrane[0].TextBody.Trim());
        }

        [Fact]
        public void Mail_bez_odbiorcy_to_blad()
        {
            Srodowisko.UstawAktywny(_s.NowyProfil("brak"));
            _s.Smtp.Wyczysc();

            // A recipient string of only spaces and a separator counts as no recipient;
            // Assert.Throws requires exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => MailSender.SendMail(" ; ", "Test", "<p>x</p>"));
            Assert.Empty(_s.Smtp.Odebrane);
        }
    }
}
