/*
 * Sends e-mail over SMTP through MailKit, reading account settings from the active user settings
 * on each call. SendMail splits the recipient field and builds an HTML body with a plain-text
 * alternative. It attaches files of known types as open streams and sends everything in one
 * session. When a copy address is given, it sends the same message again to that address. Settings
 * sit in static properties that every call overwrites, so all callers share them. Failures judged
 * to be timeouts are rethrown as BladTimeoutSmtp, and a failed copy only sets OstatniBladKopii.
 */
using ApiNexoDodatki2;
using zensatia.UI_UserSettings;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace zensatia
{
    /// <summary>
    /// Timeout SMTP przekroczony.
    /// </summary>
    public class BladTimeoutSmtp : System.Exception
    {
        /// <summary>
        /// The original exception is kept as InnerException, so the underlying socket or stream
        /// error stays available.
        /// </summary>
        public BladTimeoutSmtp(string wiadomosc, System.Exception wewnetrzny) : base(wiadomosc, wewnetrzny) { }
    }

    public static class MailSender
    {
        /// <summary>Timeout całkowity operacji SMTP (ms).</summary>
        public const int TIMEOUT_SMTP_MS = 60000;

        /// <summary>Margines poniżej TIMEOUT_SMTP_MS przy klasyfikacji timeoutu.</summary>
        private const int MARGINES_TIMEOUTU_MS = 2000;

        /// <summary>Komunikat ostatniej nieudanej kopii (null gdy kopia wysłana albo nie włączono).</summary>
        public static string OstatniBladKopii { get; private set; }

        /// <summary>
        /// LoadConfig fills these at the start of SendMail, and NowyMessageId reads Adres from
        /// them.
        /// </summary>
        private static string Serwer { get; set; }
        private static string User { get; set; }
        private static string Pass { get; set; }
        private static int Port { get; set; }
        private static string Adres { get; set; }
        private static bool SSL { get; set; }
        static void LoadConfig()
        {
            // Without e-mail settings in the active profile, a fresh EmailSettings is used, so the
            // assignments below read its defaults instead of dereferencing null.
            EmailSettings ustawieniaEmail = UIManager.Ustawienia.Aktywny.Email ?? new EmailSettings();
            Serwer = ustawieniaEmail.MailSerwer;
            Adres = ustawieniaEmail.MailAdres;
            User = ustawieniaEmail.MailUzytkownik;
            Pass = ustawieniaEmail.MailHaslo;
            Port = ustawieniaEmail.MailPort;
            SSL = ustawieniaEmail.MailSSL;
        }

        /// <summary>Rozbija pole odbiorców na poszczególne adresy. Separatory: przecinek i średnik.</summary>
        private static List<string> RozdzielAdresy(string adresy)
        {
            // Spaces are removed anywhere inside an address. A piece made only of spaces survives
            // the split but is then dropped. For example "a@x; b @y,,c@z" gives three addresses:
            // a@x, b@y and c@z. Null gives an empty list.
            return (adresy ?? "")
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Replace(" ", ""))
                .Where(a => a.Length > 0)
                .ToList();
        }

        /// <summary>Typ MIME załącznika wg rozszerzenia. false = nieznane.</summary>
        private static bool TypZalacznika(string sciezka, out string mediaType, out string mediaSubtype)
        {
            // The match ignores case, so ".PDF" counts. A null path yields an empty extension and
            // falls to the default.
            switch (Path.GetExtension(sciezka ?? "").ToLowerInvariant())
            {
                case ".xlsx": mediaType = "application"; mediaSubtype = "vnd.openxmlformats-officedocument.spreadsheetml.sheet"; return true;
                case ".pdf": mediaType = "application"; mediaSubtype = "pdf"; return true;
                case ".csv": mediaType = "text"; mediaSubtype = "csv"; return true;
                case ".xml": mediaType = "application"; mediaSubtype = "xml"; return true;
                case ".txt": mediaType = "text"; mediaSubtype = "plain"; return true;
                default: mediaType = null; mediaSubtype = null; return false;
            }
        }

        /// <summary>
        /// Klasyfikacja timeoutu: TimeoutException lub SocketException z TimedOut w łańcuchu wyjątków,
        /// albo IOException po czasie bliskim limitowi.
        /// </summary>
        private static bool CzyTimeout(Exception ex, long trwaloMs)
        {
            // Walks the whole InnerException chain, so a wrapped timeout still counts. The
            // IOException fallback checks only the outer exception: with the limit of 60000 ms and
            // margin of 2000 ms, it qualifies after 58000 ms or more.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is TimeoutException) return true;
                if (e is System.Net.Sockets.SocketException sx && sx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
                    return true;
            }

            // MailKit zgłasza zerwany strumień jako IOException — trwalszy niż limit minus margines oznacza przerwę
            // w połowie operacji, a nie odmowę połączenia.
            return ex is System.IO.IOException && trwaloMs >= TIMEOUT_SMTP_MS - MARGINES_TIMEOUTU_MS;
        }

        // Wysyłka maila SMTP: gdy podano adres kopii, po wysyłce do odbiorców wysyłamy
        // osobną wiadomość na ten adres.
        public static void SendMail(string email, string topic, string body, List<string> files = null, string email_copy_to = null)
        {
            // Cleared first so that a copy error from an earlier call is not reported for this
            // one.
            OstatniBladKopii = null;
            try
            {
                LoadConfig();
            }
            catch (Exception ex)
            {
                // Only the message text of the settings error is kept. No attachment has been
                // opened yet.
                throw new Exception("Wystąpił błąd podczas pobierania ustawień konfiguracji maila: " + ex.Message);
            }

            // Every opened attachment stream is collected here so the outer finally disposes it,
            // whether sending succeeds or throws.
            List<Stream> otwarteZalaczniki = new List<Stream>();
            try
            {
                List<string> odbiorcy = RozdzielAdresy(email);
                // An empty or separator-only field fails here, before any message is built.
                if (odbiorcy.Count == 0)
                    throw new Exception("Nie wskazano żadnego maila odbiorcy");

                MimeMessage message = new MimeMessage();
                // Each address also serves as its own display name, and recipients below follow
                // the same pattern.
                message.From.Add(new MailboxAddress(Adres, Adres));
                foreach (var a in odbiorcy)
                    message.To.Add(new MailboxAddress(a, a));
                message.Subject = topic;
                message.MessageId = NowyMessageId();

                var builder = new BodyBuilder();
                // The plain-text part is derived from the same HTML. A null body gives an empty
                // HTML part.
                builder.TextBody = HtmlNaTekst.Konwertuj(body); // część tekstowa
                builder.HtmlBody = body ?? "";

                if (files != null)
                {
                    foreach (string s in files)
                    {
                        string mediaType, mediaSubtype;
                        // A file with an unknown extension such as .docx is never opened and is
                        // silently left out.
                        if (!TypZalacznika(s, out mediaType, out mediaSubtype))
                            continue; // nieznane rozszerzenie — pomijamy

                        // Strumień zamykany po wysyłce (finally).
                        var strumien = File.OpenRead(s);
                        // The stream is registered right after opening, before the MimePart is
                        // built, so it is disposed even if a later step throws.
                        otwarteZalaczniki.Add(strumien);
                        builder.Attachments.Add(new MimePart(mediaType, mediaSubtype)
                        {
                            Content = new MimeContent(strumien, ContentEncoding.Default),
                            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = Path.GetFileName(s)
                        });
                    }
                }

                // The body is built only after all attachments are added. The encoding loop must
                // follow, because BodyParts reads the finished Body.
                message.Body = builder.ToMessageBody();

                // Każdą część tekstową kodujemy jako quoted-printable, aby polskie znaki
                // przechodziły przez kanały 7-bit.
                foreach (var czesc in message.BodyParts.OfType<TextPart>())
                    czesc.ContentTransferEncoding = ContentEncoding.QuotedPrintable;

                // Started before Connect, so the elapsed time passed to CzyTimeout covers
                // connecting, authentication, the send and the copy.
                var stoper = Stopwatch.StartNew();
                try
                {
                    using (SmtpClient client = new SmtpClient())
                    {
                        // Accepts the server certificate only when validation reported no SSL
                        // policy errors.
                        client.ServerCertificateValidationCallback = (s, c, h, e) => e == System.Net.Security.SslPolicyErrors.None;
                        client.Timeout = TIMEOUT_SMTP_MS; // socket read/write

                        client.Connect(Serwer, Port, SSL);
                        // Passed to Disconnect, so a QUIT command is sent only after the main send
                        // succeeded.
                        bool wyslano = false;
                        try
                        {
                            client.Authenticate(User, Pass);
                            client.Send(message);
                            wyslano = true;

                            // Kopia na skrzynkę dodatkową: ta sama wiadomość z nowym MessageId, w tej samej sesji.
                            // Błąd kopii nie zmienia wyniku: odbiorcy już dostali wiadomość.
                            try
                            {
                                // The message object is reused. Its recipients are replaced and it
                                // gets a new Message-ID, so the copy is a distinct message. A null
                                // or empty copy field sends nothing.
                                List<string> kopiaDo = RozdzielAdresy(email_copy_to);
                                if (kopiaDo.Count > 0)
                                {
                                    message.To.Clear();
                                    foreach (var a in kopiaDo)
                                        message.To.Add(new MailboxAddress(a, a));
                                    message.MessageId = NowyMessageId();
                                    client.Send(message);
                                }
                            }
                            catch (Exception exKopia)
                            {
                                // Only the copy's error text is kept, and the exception is
                                // swallowed, so SendMail still returns normally.
                                OstatniBladKopii = exKopia.Message;
                            }
                        }
                        finally
                        {
                            // Disconnect wysyła QUIT; błąd rozłączenia pomijamy.
                            try { client.Disconnect(wyslano); } catch { }
                        }
                    }
                }
                catch (Exception ex) when (CzyTimeout(ex, stoper.ElapsedMilliseconds))
                {
                    // The filter runs with the elapsed time at the moment of failure. Errors not
                    // judged as timeouts propagate unchanged. The limit shown is 60000 / 1000 = 60
                    // s.
                    throw new BladTimeoutSmtp(
                        "Serwer poczty " + Serwer + ":" + Port + " nie odpowiedział (limit " + (TIMEOUT_SMTP_MS / 1000) + " s).", ex);
                }
            }
            finally
            {
                // Each Dispose is guarded separately, so one failing stream does not stop the
                // others from being closed.
                foreach (var z in otwarteZalaczniki)
                {
                    try { z.Dispose(); } catch { }
                }
            }
        }

        /// <summary>Message-ID z domeny nadawcy.</summary>
        private static string NowyMessageId()
        {
            // The domain is the trimmed text after the last '@'. With no '@', an '@' at the start
            // or end, or a blank domain, MimeUtils generates the ID without a given domain.
            string adres = Adres ?? "";
            int at = adres.LastIndexOf('@');
            if (at > 0 && at < adres.Length - 1)
            {
                string domena = adres.Substring(at + 1).Trim();
                if (domena.Length > 0)
                    return MimeUtils.GenerateMessageId(domena);
            }

            return MimeUtils.GenerateMessageId();
        }
    }
}
