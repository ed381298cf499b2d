using zensatia.Serwis;
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Xml.Serialization;

namespace zensatia.UI_UserSettings
{
    public static class UIManager
    {
        /// <summary>
        /// Fixed once, when the type is first used, from the value
        /// UstawieniaGlobalne.FolderUstawienUI has at that moment. Later changes to the folder are
        /// not picked up.
        /// </summary>
        private static string LocalPath = Path.Combine(UstawieniaGlobalne.FolderUstawienUI, "Ustawienia.xml");

        /// <summary>Aktualna konfiguracja aplikacji (wczytywana/zapisywana jako Ustawienia.xml)</summary>
        public static UstawieniaAplikacji Ustawienia = new UstawieniaAplikacji();

        /// <summary>Ścieżka pliku ustawień</summary>
        public static string SciezkaPliku { get { return LocalPath; } }

        // Czy bieżąca zawartość ustawień pochodzi z poprawnie wczytanego pliku.
        // Jeżeli plik istniał, ale nie dało się go wczytać (np. chwilowa blokada przez antywirus
        // lub otwartą drugą kopię programu), nie wolno nadpisywać pliku pustą konfiguracją:
        // Zapisz() wtedy przerwie zapis.
        private static bool _znanaZawartoscPliku = false;

        /// <summary>
        /// Saves Ustawienia atomically: it writes a .tmp file first, then swaps it in and keeps the
        /// previous file as .bak. Only IOException is retried; any other exception goes to the
        /// caller.
        /// </summary>
        public static void Zapisz()
        {
            if (!_znanaZawartoscPliku)
            {
                // Nie zapisujemy domyślnej konfiguracji nad istniejącym (a niewczytanym) plikiem —
                // spowodowałoby to trwałe zastąpienie profili pustymi ustawieniami.
                Loguj("Pominięto zapis ustawień: nie udało się wcześniej wczytać pliku, więc zapis nadpisałby istniejącą konfigurację pustymi danymi. "
                    + "Zamknij program i sprawdź plik: " + LocalPath, ERodzajInfo.Blad);
                return;
            }

            XmlSerializer xml = new XmlSerializer(typeof(UstawieniaAplikacji));

            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath));

            // The temporary file sits next to the target, so File.Replace and File.Move stay on
            // the same volume and the swap is a rename.
            string tymczasowa = LocalPath + ".tmp";
            string kopia = LocalPath + ".bak";

            // Up to 5 attempts, 100 ms apart (about 0.4 s of waiting). After the 5th IOException
            // the save is only logged, the .tmp file is removed and the call returns without
            // throwing.
            int probyZapisu = 1;
            while (true)
            {
                try
                {
                    // Najpierw zapis do pliku tymczasowego — uszkodzenie/blokada nie dotyka pliku docelowego
                    using (FileStream fs = new FileStream(tymczasowa, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        xml.Serialize(fs, Ustawienia);
                    }

                    // Replace podmienia plik, a poprzednią wersję zostawia jako kopię .bak (ratunek przy uszkodzeniu)
                    if (File.Exists(LocalPath))
                    {
                        // File.Replace needs an existing destination, so it only covers the
                        // overwrite case. Passing true lets the swap go ahead even when file
                        // metadata such as ACLs cannot be merged.
                        File.Replace(tymczasowa, LocalPath, kopia, true);
                    }
                    else
                    {
                        // First save: there is nothing to back up, so no .bak is created.
                        File.Move(tymczasowa, LocalPath);
                    }
                    return;
                }
                catch (System.IO.IOException) when (probyZapisu < 5)
                {
                    // plik ustawień chwilowo zajęty — ponów krótką pauzą zamiast gubić zapis
                    System.Threading.Thread.Sleep(100);
                }
                catch (System.IO.IOException ex)
                {
                    Loguj("Nie udało się zapisać ustawień (plik zajęty): " + ex.Message, ERodzajInfo.Blad);
                    try { if (File.Exists(tymczasowa)) { File.Delete(tymczasowa); } } catch { }
                    return;
                }
                probyZapisu++;
            }
        }

        /// <summary>Informacja z ostatniego wczytania (np. odtworzenie pliku z backupu) — do wyświetlenia w okienku startowym</summary>
        public static string OstatnieOstrzezenieWczytania { get; private set; }

        /// <summary>
        /// The flag is cleared first so that a failed read leaves saving blocked. A deserialization
        /// error (invalid XML) is not caught here, so it reaches the caller with the flag still
        /// false.
        /// </summary>
        public static void Wczytaj()
        {
            _znanaZawartoscPliku = false;
            OstatnieOstrzezenieWczytania = null;

            XmlSerializer xml = new XmlSerializer(typeof(UstawieniaAplikacji));
            string plikBackupu = LocalPath + ".bak";

            bool probowanoOdzyskac = false;
            // One counter is shared by the wait for a missing file and the retries on a locked
            // file, so together they allow at most 9 pauses of 150 ms per call.
            int probyOdczytu = 1;
            while (true)
            {
                if (!File.Exists(LocalPath))
                {
                    // Kopia zapasowa istnieje, ale pliku ustawień brak —
                    // poczekaj chwilę, a potem przywróć go z kopii i wczytaj ponownie.
                    if (File.Exists(plikBackupu))
                    {
                        // The file is missing but a .bak exists. Wait about 1.35 s in total in
                        // case the file is only being swapped, and restore from the copy only
                        // after that.
                        if (probyOdczytu < 10)
                        {
                            System.Threading.Thread.Sleep(150);
                            probyOdczytu++;
                            continue;
                        }

                        // Restoring from the copy happens at most once per call, so two processes
                        // deleting and restoring each other cannot loop forever.
                        if (probowanoOdzyskac)
                        {
                            // Plik już raz przywrócono z kopii, a znów zniknął (np. druga kopia programu
                            // lub narzędzie synchronizacji) — zgłaszamy błąd zamiast odtwarzać go w kółko.
                            throw new FileNotFoundException(
                                "Plik ustawień znika mimo przywrócenia z kopii zapasowej ("
                                + plikBackupu + "). Zamknij inne uruchomione kopie programu "
                                + "i sprawdź, czy antywirus lub synchronizacja nie usuwa "
                                + "tego pliku.",
                                LocalPath);
                        }

                        try
                        {
                            // Passing false means no overwrite. If the file reappeared in the
                            // meantime, Copy throws and this is reported as a failed restore.
                            File.Copy(plikBackupu, LocalPath, false);
                        }
                        catch (Exception ex)
                        {
                            throw new FileNotFoundException(
                                "Plik ustawień nie istnieje, a nie udało się przywrócić go z kopii zapasowej ("
                                + plikBackupu + "): " + ex.Message
                                + ". Przywróć plik z kopii ręcznie albo zamknij inne uruchomione kopie "
                                + "programu i spróbuj ponownie.",
                                LocalPath);
                        }

                        probowanoOdzyskac = true;
                        OstatnieOstrzezenieWczytania = "Plik ustawień " + LocalPath + " nie istniał — przywrócono go z kopii zapasowej ("
                            + plikBackupu + "). Sprawdź w programie, czy profile i ustawienia są aktualne.";
                        Loguj(OstatnieOstrzezenieWczytania, ERodzajInfo.Ostrzezenie);
                        continue;
                    }

                    // There is neither a file nor a copy, which means a first run. Defaults are
                    // treated as known content, so a later Zapisz may create the file.
                    Ustawienia = new UstawieniaAplikacji();
                    _znanaZawartoscPliku = true;
                    return;
                }

                try
                {
                    // FileShare.Read still lets other readers open the file but keeps a writer out
                    // while deserializing.
                    using (FileStream fs = new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        Ustawienia = (UstawieniaAplikacji)xml.Deserialize(fs);
                    }

                    // Profile zapisane przez starsze wersje mogą nie mieć części pól — dopełniamy je domyślnymi wartościami
                    if (Ustawienia.Profile != null)
                    {
                        foreach (Profil profil in Ustawienia.Profile)
                        {
                            profil.UzupelnijBraki();
                        }
                    }

                    _znanaZawartoscPliku = true;
                    return;
                }
                catch (IOException) when (probyOdczytu < 10)
                {
                    // chwilowa blokada pliku (antywirus, drugi proces) — ponów kilkukrotnie zamiast tracić profile
                    System.Threading.Thread.Sleep(150);
                    probyOdczytu++;
                }
            }
        }

        /// <summary>
        /// A failure to log must never stop a load or save of settings.
        /// </summary>
        private static void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Blad)
        {
            try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "ustawienia").Loguj(wiadomosc, rodzaj); }
            catch { }
        }
    }
}
