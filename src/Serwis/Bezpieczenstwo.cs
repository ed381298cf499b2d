using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace zensatia.Serwis
{
    /// <summary>
    /// Szyfrowanie hasła do bazy. Hasło zapisujemy w postaci
    /// zaszyfrowanej używając <see cref="ProtectedData"/> (DPAPI) w zakresie
    /// <see cref="DataProtectionScope.CurrentUser"/> - oznacza to, że tylko
    /// bieżący użytkownik Windows w tej samej maszynie odczyta wartość.
    ///
    /// Konsekwencje:
    ///   - Ustawienia przeniesione na inny komputer NIE odszyfrują już
    ///     hasła. Trzeba je wpisać ponownie w Ustawieniach.
    /// </summary>
    public static class SzyfrowanieHasla
    {
        /// <summary>
        /// The same entropy bytes must be passed to Protect and Unprotect; changing this value
        /// makes every stored password undecryptable, and the methods below then return empty
        /// strings.
        /// </summary>
        private static readonly byte[] _entropia = Encoding.UTF8.GetBytes("MonitorPlatnosciGtZenrilorSalt");

        /// <summary>
        /// Szyfruje tekst jawny (np. hasło do bazy) do Base64.
        /// Pusty tekst -> pusty string.
        /// </summary>
        public static string Zaszyfruj(string jawne)
        {
            if (string.IsNullOrEmpty(jawne)) return "";
            try
            {
                byte[] bajty = Encoding.UTF8.GetBytes(jawne);
                // CurrentUser scope ties the result to this Windows account on this machine, so
                // copied settings decrypt to nothing.
                byte[] zaszyfrowane = ProtectedData.Protect(bajty, _entropia, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(zaszyfrowane);
            }
            catch
            {
                // Gdyby DPAPI nie zadziałał, zwracamy pusty - wymusi to ponowne wpisanie.
                return "";
            }
        }

        /// <summary>
        /// Odszyfrowuje tekst zaszyfrowany przez <see cref="Zaszyfruj"/>.
        /// Pusty/null wejściowy -> pusty string. Niepoprawny base64 lub inny
        /// profil zwróci pusty string.
        /// </summary>
        public static string Odszyfruj(string zaszyfrowaneBase64)
        {
            // Empty input maps to empty output, so an unset password and a failed decryption look
            // the same to callers.
            if (string.IsNullOrEmpty(zaszyfrowaneBase64)) return "";
            try
            {
                byte[] bajty = Convert.FromBase64String(zaszyfrowaneBase64);
                // Throws for a different user, a different machine or altered entropy; the catch
                // turns all of these into an empty string.
                byte[] odszyfrowane = ProtectedData.Unprotect(bajty, _entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(odszyfrowane);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sprawdza czy wartość da się odszyfrować.
        /// Heurystyka: base64 dekodowalny + Unprotect przechodzi.
        /// Pusta wartość jest traktowana jako poprawna.
        /// </summary>
        public static bool CzyMoznaOdszyfrowac(string zaszyfrowaneBase64)
        {
            // An empty value counts as decryptable so that a missing password is not reported as
            // damaged.
            if (string.IsNullOrEmpty(zaszyfrowaneBase64)) return true;
            try
            {
                byte[] bajty = Convert.FromBase64String(zaszyfrowaneBase64);
                // The decrypted bytes are discarded; only whether Unprotect throws matters here.
                ProtectedData.Unprotect(bajty, _entropia, DataProtectionScope.CurrentUser);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Plikowa blokada trzymana na czas wykonania akcji wsadowej.
    /// Dwa procesy (lub dwa okna jednego procesu) na tym samym komputerze nie uruchomią
    /// tej samej akcji jednocześnie: drugi dostanie null. Blokady to pliki w
    /// katalogu ustawień\Blokady\ z FileOptions.DeleteOnClose - zwolnienie jednym
    /// Dispose, bez śladu na dysku.
    /// Jawne ograniczenie: blokada jest per komputer; dwa stanowiska w sieci LAN
    /// nie widzą siebie nawzajem.
    /// </summary>
    public sealed class BlokadaAkcji : IDisposable
    {
        private System.IO.FileStream _uchwyt;

        public string Sciezka { get; private set; }

        private BlokadaAkcji(System.IO.FileStream uchwyt, string sciezka)
        {
            _uchwyt = uchwyt;
            Sciezka = sciezka;
        }

        private static string KatalogBlokad
        {
            get { return System.IO.Path.Combine(UstawieniaGlobalne.FolderUstawienUI, "Blokady"); }
        }

        /// <summary>
        /// Ścieżka lock-pliku dla pary (profil, akcja). Klucz to SHA-256 z "profil|akcja"
        /// skrócony do 12 hex-znaków.
        /// W nazwie pliku zostaje trochę czytelności (slugi) dla diagnostyki.
        /// </summary>
        public static string SciezkaBlokady(string nazwaProfilu, string kluczAkcji)
        {
            // Trimming and lowercasing make "Profil " and "profil" share one lock file.
            string p = (nazwaProfilu ?? "").Trim().ToLowerInvariant();
            string a = (kluczAkcji ?? "").Trim().ToLowerInvariant();
            using (var sha = SHA256.Create())
            {
                // The separator keeps pairs such as ("ab","c") and ("a","bc") from hashing the
                // same input.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(p + "|" + a));
                // The truncated slugs may collide, so the hash suffix is what keeps names
                // distinct: 6 bytes give 12 hex characters, e.g. "A1-B2-C3-D4-E5-F6" becomes
                // "A1B2C3D4E5F6".
                string nazwa = TrybWsadowy.BezpiecznaNazwa(p, 40) + "_"
                             + TrybWsadowy.BezpiecznaNazwa(a, 20) + "_"
                             + BitConverter.ToString(hash, 0, 6).Replace("-", "")
                             + ".lock";
                return System.IO.Path.Combine(KatalogBlokad, nazwa);
            }
        }

        /// <summary>
        /// Próbuje zająć parę (profil, akcja). Nie czeka: null = lock-plik trzymany
        /// przez innego lub brak dostępu do pliku. Blokadę zwalnia wołający (using-blok wokół akcji).
        /// </summary>
        public static BlokadaAkcji Zajmij(string nazwaProfilu, string kluczAkcji)
        {
            string sciezka = SciezkaBlokady(nazwaProfilu, kluczAkcji);
            // The directory must exist before FileStream is opened, or every attempt would end in
            // an IOException and look like a held lock.
            System.IO.Directory.CreateDirectory(KatalogBlokad);
            try
            {
                // FileMode.Create also takes over a leftover file that nobody holds open.
                var uchwyt = new System.IO.FileStream(
                    sciezka,
                    System.IO.FileMode.Create,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.None,          // tylko my: drugi proces DOSTAJE ERROR_SHARING_VIOLATION
                    1,
                    System.IO.FileOptions.DeleteOnClose); // zwolnienie = Dispose, bez śladu na dysku
                return new BlokadaAkcji(uchwyt, sciezka);
            }
            catch (System.IO.IOException)
            {
                return null; // ERROR_SHARING_VIOLATION: akcję trzyma inny proces/okno
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Czy akcja jest wolna. Próbuje zająć i natychmiast zwalnia: samo pytanie nic nie blokuje,
        /// ale inny proces może zająć akcję między pytaniem a startem.
        /// Błąd nieoczekiwany = traktujemy jak wolna.
        /// </summary>
        public static bool CzyWolna(string nazwaProfilu, string kluczAkcji)
        {
            try
            {
                // Disposing straight away deletes the probe file, so asking does not hold the
                // action.
                using (BlokadaAkcji b = Zajmij(nazwaProfilu, kluczAkcji))
                {
                    return b != null;
                }
            }
            catch
            {
                // An unexpected error reports the action as free, so the following Zajmij can
                // still return null.
                return true;
            }
        }

        public void Dispose()
        {
            // FileOptions.DeleteOnClose: Windows usuwa plik wraz z zamknięciem uchwytu.
            try { if (_uchwyt != null) _uchwyt.Dispose(); } catch { }
            // Setting the handle to null makes a second Dispose do nothing.
            _uchwyt = null;
        }
    }
}
