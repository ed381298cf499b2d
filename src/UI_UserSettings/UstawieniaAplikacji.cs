/*
 * Model of the settings that XmlSerializer writes and reads. UstawieniaAplikacji holds the profile
 * list, the active profile's name and window geometry, and Aktywny resolves that name to a
 * profile, creating a default one when needed. Profil gathers connection, ERP, licence, mail,
 * anti-spam, template, exclusion and scheduling settings. Passwords are exposed as plain-text
 * properties that are excluded from XML and encrypt into or decrypt from their Enc fields.
 * UzupelnijBraki fills null or blank fields after loading, and Klonuj deep-copies a profile by
 * round-tripping it through XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace zensatia.UI_UserSettings
{
    /// <summary>
    /// XmlSerializer needs the public parameterless constructor and public read/write properties;
    /// members without XmlIgnore are persisted.
    /// </summary>
    public class UstawieniaAplikacji
    {
        public List<Profil> Profile { get; set; }
        /// <summary>
        /// Aktywny matches this name exactly and case-sensitively, while CzyIstniejeProfil ignores
        /// case.
        /// </summary>
        public string AktywnyProfilNazwa { get; set; }

        /// <summary>
        /// Computed, so it is excluded from XML.
        /// </summary>
        [XmlIgnore]
        public Profil Aktywny
        {
            get
            {
                if (Profile == null) Profile = new List<Profil>();
                // The getter changes state: an empty list receives a new "Domyślny" profile.
                if (Profile.Count == 0) Profile.Add(new Profil { NazwaProfilu = "Domyślny" });
                var p = Profile.FirstOrDefault(x => x.NazwaProfilu == AktywnyProfilNazwa);
                // With no exact match, the first profile wins and the stored name is rewritten.
                // Example: profiles "A" and "B" with the name "b" return "A", and the name becomes
                // "A".
                if (p == null) { p = Profile[0]; AktywnyProfilNazwa = p.NazwaProfilu; }
                return p;
            }
        }

        /// <summary>
        /// Window geometry stays 0 until something assigns it; the constructor sets none of it.
        /// </summary>
        public double Window_posY { get; set; }
        public double Window_posX { get; set; }
        public double Window_width { get; set; }
        public double Window_height { get; set; }
        public bool Window_StateMaxim { get; set; }

        public UstawieniaAplikacji()
        {
            Profile = new List<Profil>();
            // No profile is added here; one appears only when Aktywny is first read.
            AktywnyProfilNazwa = "Domyślny";
        }

        public bool CzyIstniejeProfil(string nazwa)
        {
            if (Profile == null) return false;
            // string.Equals accepts a null NazwaProfilu, so such profiles simply do not match.
            return Profile.Any(x => string.Equals(x.NazwaProfilu, nazwa, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Profil konfiguracji: połączenie z bazą, logowanie do ERP, poczta, antyspam,
    /// szablony wiadomości i wykluczenia. Zapisywany i wczytywany jako całość.
    /// </summary>
    public class Profil
    {
        // --- Nazwa profilu i połączenie SQL ---
        public string NazwaProfilu { get; set; }
        public string MSSQL_Adres { get; set; }
        public bool MSSQL_Autentykacja { get; set; }
        public string MSSQL_User { get; set; }

        /// <summary>
        /// The plain text never goes to XML; each get decrypts MSSQL_PasswordEnc again and each set
        /// replaces it.
        /// </summary>
        [XmlIgnore]
        public string MSSQL_Password
        {
            get { return Serwis.SzyfrowanieHasla.Odszyfruj(MSSQL_PasswordEnc); }
            set { MSSQL_PasswordEnc = Serwis.SzyfrowanieHasla.Zaszyfruj(value); }
        }
        /// <summary>
        /// This encrypted form is what XML persists and what Klonuj copies.
        /// </summary>
        public string MSSQL_PasswordEnc { get; set; }

        public bool MSSQL_SkonfigurowanoPolaczenie { get; set; }

        public string ERP_Podmiot { get; set; }
        public string ERP_Operator { get; set; }

        /// <summary>Zaszyfrowane hasło operatora ERP (odszyfrowane dostępne przez ERP_Haslo)</summary>
        public string ERP_HasloEnc { get; set; }
        /// <summary>
        /// Only stored here; the password fields do not read it.
        /// </summary>
        public bool ERP_ZapisujHaslo { get; set; }
        [XmlIgnore]
        public string ERP_Haslo
        {
            get { return Serwis.SzyfrowanieHasla.Odszyfruj(ERP_HasloEnc); }
            set { ERP_HasloEnc = Serwis.SzyfrowanieHasla.Zaszyfruj(value); }
        }

        /// <summary>
        /// Both licence fields default to "demo".
        /// </summary>
        public string Licencja_NIP { get; set; }
        public string Licencja_Klucz { get; set; }

        // --- Poczta SMTP (sekret: szyfrowane MailHasloEnc) ---
        public EmailSettings Email { get; set; }

        // --- Antyspam ---
        public AntySpamSettings AntySpam { get; set; }

        // --- Szablony wiadomości (przypomnienie i dwa monity); wartości domyślne z SzablonyDomyslne ---
        public string Reminders_Subject { get; set; }
        public string Reminders_Body { get; set; }
        public string Monit1_Subject { get; set; }
        public string Monit1_Body { get; set; }
        public string Monit2_Subject { get; set; }
        public string Monit2_Body { get; set; }

        // --- Wykluczenia ---
        public List<string> Reminders_Exceptions { get; set; }
        public List<string> Monit1_Exceptions { get; set; }
        public List<string> Monit2_Exceptions { get; set; }

        // --- Terminy wysyłki ---
        private int _remindersDaysBeforeDue = 1;
        /// <summary>Ile dni przed terminem wysyłać przypomnienie (≥0)</summary>
        public int Reminders_DaysBeforeDue { get { return _remindersDaysBeforeDue; } set { _remindersDaysBeforeDue = Math.Max(0, value); } }

        /// <summary>
        /// Setters clamp, including while XmlSerializer assigns loaded values. Example: -3 becomes
        /// 1 here and 0 for Reminders_DaysBeforeDue.
        /// </summary>
        private int _monit1DaysPastDue = 2;
        /// <summary>Ile dni po terminie wysyłać 1. monit (≥1)</summary>
        public int Monit1_DaysPastDue { get { return _monit1DaysPastDue; } set { _monit1DaysPastDue = Math.Max(1, value); } }

        /// <summary>
        /// Clamped to at least 1, like Monit1_DaysPastDue.
        /// </summary>
        private int _monit2DniOdMonitu1 = 7;
        /// <summary>Ile dni po 1. monicie wysyłać 2. monit (≥1)</summary>
        public int Monit2_DniOdMonitu1 { get { return _monit2DniOdMonitu1; } set { _monit2DniOdMonitu1 = Math.Max(1, value); } }

        /// <summary>Nazwa wzorca wydruku faktury</summary>
        public string WzorzecWydrukuFs { get; set; }
        /// <summary>Czy zachowywać kopie PDF w archiwum</summary>
        public bool PdfArchiwumWlaczone { get; set; }
        /// <summary>Katalog archiwum PDF</summary>
        public string PdfArchiwumKatalog { get; set; }
        public bool WylaczStopke { get; set; }

        // --- Raport logu dla administratora ---
        public bool Logi_WysylajRaport { get; set; }
        public string Logi_AdresAdmina { get; set; }
        /// <summary>
        /// Defaults to TylkoBledy in the constructor.
        /// </summary>
        public ETrybRaportu Logi_Tryb { get; set; }

        public Profil()
        {
            NazwaProfilu = "Domyślny";
            // Defaults to a local SQL Server instance with sa as the user and an empty encrypted
            // password.
            MSSQL_Adres = "(local)\\INSERTGT";
            MSSQL_Autentykacja = true;
            MSSQL_User = "sa";
            MSSQL_PasswordEnc = "";
            MSSQL_SkonfigurowanoPolaczenie = false;

            ERP_Podmiot = "";
            ERP_Operator = "";
            ERP_HasloEnc = "";
            ERP_ZapisujHaslo = false;

            Licencja_NIP = "demo";
            Licencja_Klucz = "demo";

            Email = new EmailSettings();
            AntySpam = new AntySpamSettings();

            // Templates take the first entry of each SzablonyDomyslne list, so those lists must
            // each hold at least one element or construction fails.
            Reminders_Subject = SzablonyDomyslne.Przypomnienia[0].Temat;
            Reminders_Body    = SzablonyDomyslne.Przypomnienia[0].Tresc;
            Monit1_Subject    = SzablonyDomyslne.Monit1[0].Temat;
            Monit1_Body       = SzablonyDomyslne.Monit1[0].Tresc;
            Monit2_Subject    = SzablonyDomyslne.Monit2[0].Temat;
            Monit2_Body       = SzablonyDomyslne.Monit2[0].Tresc;

            Reminders_Exceptions = new List<string>();
            Monit1_Exceptions    = new List<string>();
            Monit2_Exceptions    = new List<string>();

            WzorzecWydrukuFs = "Domyślny";
            PdfArchiwumWlaczone = false;
            PdfArchiwumKatalog = "";
            WylaczStopke = false;
            Logi_WysylajRaport = false;
            Logi_AdresAdmina = "";
            Logi_Tryb = ETrybRaportu.TylkoBledy;
        }

        /// <summary>Dopełnia pola dodane później (np. szablony treści, listy wykluczeń), brakujące w profilu zapisanym przez starszą wersję programu</summary>
        public void UzupelnijBraki()
        {
            // Covers the name, Email, AntySpam, the three exception lists, WzorzecWydrukuFs,
            // PdfArchiwumKatalog and the six templates; connection, ERP and licence fields are
            // left as loaded.
            if (string.IsNullOrWhiteSpace(NazwaProfilu)) NazwaProfilu = "Domyślny";
            if (Email == null) Email = new EmailSettings();
            if (AntySpam == null) AntySpam = new AntySpamSettings();
            if (Reminders_Exceptions == null) Reminders_Exceptions = new List<string>();
            if (Monit1_Exceptions == null)    Monit1_Exceptions    = new List<string>();
            if (Monit2_Exceptions == null)    Monit2_Exceptions    = new List<string>();
            if (string.IsNullOrWhiteSpace(WzorzecWydrukuFs)) WzorzecWydrukuFs = "Domyślny";
            if (PdfArchiwumKatalog == null) PdfArchiwumKatalog = "";
            // Blank or whitespace-only templates are replaced, so a profile cannot keep an empty
            // subject or body after loading.
            if (string.IsNullOrWhiteSpace(Reminders_Subject)) Reminders_Subject = SzablonyDomyslne.Przypomnienia[0].Temat;
            if (string.IsNullOrWhiteSpace(Reminders_Body))    Reminders_Body    = SzablonyDomyslne.Przypomnienia[0].Tresc;
            if (string.IsNullOrWhiteSpace(Monit1_Subject))    Monit1_Subject    = SzablonyDomyslne.Monit1[0].Temat;
            if (string.IsNullOrWhiteSpace(Monit1_Body))       Monit1_Body       = SzablonyDomyslne.Monit1[0].Tresc;
            if (string.IsNullOrWhiteSpace(Monit2_Subject))    Monit2_Subject    = SzablonyDomyslne.Monit2[0].Temat;
            if (string.IsNullOrWhiteSpace(Monit2_Body))       Monit2_Body       = SzablonyDomyslne.Monit2[0].Tresc;
        }

        /// <summary>Głęboka kopia profilu (przez serializację XML)</summary>
        public Profil Klonuj()
        {
            // XmlIgnore properties are skipped, but passwords still carry over through their Enc
            // fields, and lists and nested settings become new objects.
            XmlSerializer serializer = new XmlSerializer(typeof(Profil));
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                serializer.Serialize(ms, this);
                ms.Position = 0;
                return (Profil)serializer.Deserialize(ms);
            }
        }

        /// <summary>
        /// A profile converted to text shows just its name.
        /// </summary>
        public override string ToString() { return NazwaProfilu; }
    }

    public class EmailSettings
    {
        public string MailAdres { get; set; }
        public string MailKopiaDo { get; set; }
        public string MailSerwer { get; set; }
        public string MailUzytkownik { get; set; }

        [XmlIgnore]
        public string MailHaslo
        {
            get { return Serwis.SzyfrowanieHasla.Odszyfruj(MailHasloEnc); }
            set { MailHasloEnc = Serwis.SzyfrowanieHasla.Zaszyfruj(value); }
        }
        /// <summary>
        /// Holds the encrypted SMTP password that MailHaslo reads and writes.
        /// </summary>
        public string MailHasloEnc { get; set; }

        public int MailPort { get; set; }
        public bool MailSSL { get; set; }
        public bool MailWysylajKopie { get; set; }

        public EmailSettings()
        {
            MailAdres       = "klient@mojadomena.pl";
            MailKopiaDo     = "klient@jegodomena.pl";
            MailSerwer      = "smtp.mojadomena.pl";
            MailUzytkownik  = "kontakt@mojadomena.pl";
            MailHasloEnc    = "";
            // New settings start on port 587 with SSL off and copy sending off.
            MailPort        = 587;
            MailSSL         = false;
            MailWysylajKopie = false;
        }
    }

    public class AntySpamSettings
    {
        /// <summary>
        /// The pair _Od and _Do bounds the pause per mail, and the CoZadanyCzas pair sets a break
        /// after a number of sends. No order between _Od and _Do is enforced here.
        /// </summary>
        public bool AntySpamPauzaCo1Mail { get; set; }
        public int AntySpamPauzaCo1Mail_Od { get; set; }
        public int AntySpamPauzaCo1Mail_Do { get; set; }

        public bool AntySpamPauzaCoZadanyCzas { get; set; }
        public int AntySpamPauzaCoZadanyCzas_PoWyslaniu { get; set; }
        public int AntySpamPauzaCoZadanyCzas_CzasPrzerwy { get; set; }

        public AntySpamSettings()
        {
            AntySpamPauzaCo1Mail = true;
            AntySpamPauzaCo1Mail_Od = 1;
            AntySpamPauzaCo1Mail_Do = 30;

            AntySpamPauzaCoZadanyCzas = true;
            AntySpamPauzaCoZadanyCzas_PoWyslaniu = 20;
            // Defaults: pause per mail between 1 and 30, and a break of 300 after every 20 sends.
            AntySpamPauzaCoZadanyCzas_CzasPrzerwy = 300;
        }
    }
}
