/*
 * Holds the built-in e-mail templates and the menu that lets a user load one into an editor. Each
 * public list holds three SzablonEmail objects in the same order: Oficjalny, Przyjazny, Zwięzły.
 * Their Tresc is built once, during static initialization, by one of three private builders that
 * concatenate fixed inline-styled HTML around the fragments passed in. Placeholders such as
 * <<Numer>> stay in the text as literals, and nothing here replaces them. PokazMenuWyboru lists
 * one set's variants under an anchor element and routes each click through Wczytaj, which asks for
 * confirmation before passing the chosen object to the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace zensatia
{
    /// <summary>Pojedynczy szablon wiadomości e-mail (temat + treść HTML).</summary>
    public class SzablonEmail
    {
        /// <summary>Etykieta wariantu w menu „Wczytaj szablon domyślny”.</summary>
        public string Nazwa { get; set; }

        /// <summary>Krótki opis widoczny w dymku pod pozycją menu.</summary>
        public string Opis { get; set; }

        /// <summary>
        /// Plain-text subject line, not HTML. The built-in subjects all contain
        /// &lt;&lt;Numer&gt;&gt;, and most also contain &lt;&lt;TerminPlatnosci&gt;&gt;, left as
        /// literals for later substitution.
        /// </summary>
        public string Temat { get; set; }

        /// <summary>
        /// HTML body. For built-in templates it is the whole string returned by KartaOficjalna,
        /// KartaPrzyjazna or Zwiezly, so placeholders appear both in the passed fragments and, for
        /// the two card builders, in their fixed footer text.
        /// </summary>
        public string Tresc { get; set; }
    }

    /// <summary>
    /// Wbudowane szablony e-maili w trzech wariantach (Oficjalny / Przyjazny / Zwięzły):
    /// <list type="bullet">
    /// <item><see cref="Przypomnienia"/> do funkcji „Wyślij przypomnienie” (<c>SzablonPrzypomnienia</c>),</item>
    /// <item><see cref="Monit1"/> do „Wyślij monit 1” (<c>SzablonMonit1</c>),</item>
    /// <item><see cref="Monit2"/> do „Wyślij monit 2” (<c>SzablonMonit2</c>).</item>
    /// </list>
    /// Wszystkie warianty używają tych samych znaczników: <see cref="Znaczniki"/>.
    /// Karty (z paskiem akcentu i stopką z numerem faktury) używają atrybutów HTML
    /// (<c>bgcolor</c>, <c>border</c>, <c>width</c>), aby wyglądały prawidłowo także w
    /// klientach pocztowych wyświetlających tylko HTML bez stylów CSS.
    /// </summary>
    public static class SzablonyDomyslne
    {
        // Akcenty: niebieski = grzeczne przypomnienie, pomarańcz = monit 1,
        // ciemna czerwień = monit 2 (najostrzejszy).
        private const string AKCENT_PRZYPOMNIENIE = "#2f6fa8";
        /// <summary>
        /// Each accent is a CSS hex colour inserted unchanged into bgcolor and style attributes. In
        /// the official card it colours the top bar, the heading and the left edge of the details
        /// box; in the friendly card it colours only the heading.
        /// </summary>
        private const string AKCENT_MONIT1 = "#c87f0a";
        /// <summary>
        /// Used only by the Monit2 templates. The concise variant of every set takes no accent at
        /// all.
        /// </summary>
        private const string AKCENT_MONIT2 = "#a61212";

        /// <summary>
        /// The font names use single quotes so the stack can sit inside the builders' double-quoted
        /// style attributes without escaping. The whole stack is repeated in each cell's and
        /// heading's style rather than set once on the outer element, so changing it here changes
        /// every place at once.
        /// </summary>
        private const string CZCIONKA = "'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif";

        // ----- Generatory HTML (zero duplikacji między szablonami) -----

        /// <summary>Karta oficjalna: formalny ton, pasek akcentu u góry, ramka ze szczegółami
        /// i podpis w osobnym akapicie — jak w korespondencji służbowej.</summary>
        private static string KartaOficjalna(string akcent, string tytul, string akapity, string szczegoly, string zastrzezenie, string podpis)
        {
            // Returns a 600-pixel card centred on a full-width grey table, in five rows: a 5-pixel
            // accent bar; tytul and akapity; a pale details box with an accent left border holding
            // szczegoly; zastrzezenie and podpis; and a grey footer naming invoice <<Numer>>.
            // Arguments are inserted verbatim, without HTML encoding, so they must already be
            // valid markup. akapity and zastrzezenie bring their own <p> elements, while tytul is
            // wrapped in an h2 and podpis in a p. The bar cell holds &nbsp; with 5px font size and
            // line height, so it neither collapses nor grows taller.
            return
              "<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" style=\"background-color: #f4f4f4;\">\n" +
              "  <tbody>\n" +
              "    <tr>\n" +
              "      <td align=\"center\" style=\"padding: 20px 0; font-family: " + CZCIONKA + "; color: #333333;\">\n" +
              "        <table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"600\" style=\"background-color: #ffffff; max-width: 600px; width: 100%; border: 1px solid #dddddd;\">\n" +
              "          <tbody>\n" +
              "            <tr>\n" +
              "              <td bgcolor=\"" + akcent + "\" height=\"5\" style=\"height: 5px; font-size: 5px; line-height: 5px;\">&nbsp;</td>\n" +
              "            </tr>\n" +
              "            <tr>\n" +
              "              <td style=\"padding: 30px 40px 10px 40px; font-family: " + CZCIONKA + "; font-size: 15px; color: #333333;\">\n" +
              "                <h2 style=\"margin: 0 0 25px 0; font-family: " + CZCIONKA + "; font-size: 20px; font-weight: 600; color: " + akcent + ";\">" + tytul + "</h2>\n" +
              "                " + akapity + "\n" +
              "              </td>\n" +
              "            </tr>\n" +
              "            <tr>\n" +
              "              <td style=\"padding: 0 40px;\">\n" +
              "                <table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" style=\"background-color: #fafafa; border-left: 4px solid " + akcent + ";\">\n" +
              "                  <tbody>\n" +
              "                    <tr>\n" +
              "                      <td style=\"padding: 15px; font-family: " + CZCIONKA + "; font-size: 15px; line-height: 1.6; color: #333;\">\n" +
              "                        " + szczegoly + "\n" +
              "                      </td>\n" +
              "                    </tr>\n" +
              "                  </tbody>\n" +
              "                </table>\n" +
              "              </td>\n" +
              "            </tr>\n" +
              "            <tr>\n" +
              "              <td style=\"padding: 25px 40px 30px 40px; font-family: " + CZCIONKA + "; font-size: 15px; color: #333333;\">\n" +
              "                " + zastrzezenie + "\n" +
              "                <p style=\"margin: 0; line-height: 1.6;\">" + podpis + "</p>\n" +
              "              </td>\n" +
              "            </tr>\n" +
              "            <tr>\n" +
              "              <td bgcolor=\"#fafafa\" style=\"padding: 15px 40px; border-top: 1px solid #eeeeee; font-family: " + CZCIONKA + "; font-size: 12px; color: #999999;\">\n" +
              "                Wiadomość dotyczy faktury nr <<Numer>>. W razie pytań prosimy o odpowiedź na tę wiadomość.\n" +
              "              </td>\n" +
              "            </tr>\n" +
              "          </tbody>\n" +
              "        </table>\n" +
              "      </td>\n" +
              "    </tr>\n" +
              "  </tbody>\n" +
              "</table>";
        }

        /// <summary>Karta przyjazna: ciepły, mniej formalny ton — dla stałych klientów i usług.</summary>
        private static string KartaPrzyjazna(string akcent, string powitanie, string akapity, string podpis)
        {
            // Builds a lighter card than KartaOficjalna: no grey page background, a rounded
            // 1-pixel border, no accent bar or details box, and the accent used only for the
            // powitanie heading. The signature sits in the same cell right after akapity. Its
            // footer summarizes <<Numer>>, <<Kwota>> <<Waluta>> and <<TerminPlatnosci>> separated
            // by &nbsp;|&nbsp;, so those values appear even if akapity leaves them out. Arguments
            // are inserted without HTML encoding, and powitanie goes straight into an h2, so it
            // must already be markup-safe.
            return
              "<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\">\n" +
              "  <tbody>\n" +
              "    <tr>\n" +
              "      <td align=\"center\" style=\"padding: 25px 0; font-family: " + CZCIONKA + "; color: #333333;\">\n" +
              "        <table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" width=\"600\" style=\"background-color: #ffffff; max-width: 600px; width: 100%; border-radius: 8px; border: 1px solid #eeeeee;\">\n" +
              "          <tbody>\n" +
              "            <tr>\n" +
              "              <td style=\"padding: 35px 40px 30px 40px; font-family: " + CZCIONKA + "; font-size: 15px; color: #333333;\">\n" +
              "                <h2 style=\"margin: 0 0 20px 0; font-family: " + CZCIONKA + "; font-size: 21px; font-weight: 600; color: " + akcent + ";\">" + powitanie + "</h2>\n" +
              "                " + akapity + "\n" +
              "                <p style=\"margin: 25px 0 0 0; line-height: 1.7;\">" + podpis + "</p>\n" +
              "              </td>\n" +
              "            </tr>\n" +
              "            <tr>\n" +
              "              <td style=\"padding: 0 40px 30px 40px; font-family: " + CZCIONKA + ";\">\n" +
              "                <div style=\"border-top: 1px solid #eeeeee; padding-top: 15px; font-family: " + CZCIONKA + "; font-size: 12px; color: #999999;\">\n" +
              "                  Faktura <<Numer>> &nbsp;|&nbsp; kwota <<Kwota>> <<Waluta>> &nbsp;|&nbsp; termin <<TerminPlatnosci>>\n" +
              "                </div>\n" +
              "              </td>\n" +
              "            </tr>\n" +
              "          </tbody>\n" +
              "        </table>\n" +
              "      </td>\n" +
              "    </tr>\n" +
              "  </tbody>\n" +
              "</table>";
        }

        /// <summary>Wariant zwięzły — bez grafiki, sama treść. Dobrze czyta się na telefonie
        /// i sprawdza się u klientów, którzy piszą krótko.</summary>
        private static string Zwiezly(string akapity, string podpis)
        {
            // Wraps akapity and a signature paragraph in one div capped at 600 pixels, with no
            // tables, accent or footer. It takes no accent parameter, so the three concise
            // templates differ only in wording and mention the invoice only where akapity and the
            // subject do. Spacing between paragraphs comes from the margins that akapity sets on
            // its own <p> elements.
            return
              "<div style=\"font-family: " + CZCIONKA + "; font-size: 15px; line-height: 1.6; color: #222222; max-width: 600px;\">\n" +
              "    " + akapity + "\n" +
              "    <p style=\"margin: 20px 0 0 0;\">" + podpis + "</p>\n" +
              "</div>";
        }

        // ----- Wspólne UI -----

        /// <summary>
        /// Otwiera menu z wariantami szablonu i po wyborze wczytuje go przez
        /// <paramref name="wczytaj"/>. Wybór sam nic nie zapisuje — zapis następuje
        /// przez osobny przycisk „Zapisz szablon”.
        /// </summary>
        public static void PokazMenuWyboru(IReadOnlyList<SzablonEmail> warianty, UIElement zakotwiczenie,
            string nazwaFunkcji, Action<SzablonEmail> wczytaj)
        {
            // Without a list or a callback nothing is shown. An empty list still opens the menu,
            // just with no items.
            if (warianty == null || wczytaj == null) return;
            // The menu is opened directly rather than assigned to the anchor's ContextMenu
            // property, and PlacementMode.Bottom drops it just under the anchor element.
            ContextMenu menu = new ContextMenu { PlacementTarget = zakotwiczenie, Placement = PlacementMode.Bottom };
            foreach (SzablonEmail s in warianty)
            {
                // Each click handler captures its own local copy, so clicking an item loads that
                // item's variant and not the last one in the list.
                SzablonEmail bierzacy = s;
                // The header shows the variant name and the tooltip shows its description, both
                // taken from the template object.
                MenuItem pozycja = new MenuItem { Header = bierzacy.Nazwa, ToolTip = bierzacy.Opis };
                // Clicks go through Wczytaj rather than straight to the callback, so a template
                // never reaches the editor without the user confirming.
                pozycja.Click += delegate { Wczytaj(bierzacy, nazwaFunkcji, wczytaj); };
                menu.Items.Add(pozycja);
            }
            // Opening does not block: the method returns at once, and the callback runs later,
            // from a click handler, only if the user picks a variant and confirms it.
            menu.IsOpen = true;
        }

        /// <summary>Pyta o potwierdzenie, bo wczytanie nadpisuje temat i treść w edytorze —
        /// inaczej przypadkiem skasowałoby się szablon wpisany od ręki przez użytkownika.</summary>
        private static void Wczytaj(SzablonEmail szablon, string nazwaFunkcji, Action<SzablonEmail> wczytaj)
        {
            // The prompt names the chosen variant and nazwaFunkcji. No is passed as the default
            // result, so confirming without deliberately choosing Yes leaves the editor's subject
            // and body unchanged.
            MessageBoxResult r = MessageBox.Show(
                "Wczytać wbudowany szablon „" + szablon.Nazwa + "” dla funkcji " + nazwaFunkcji + "?\n\n" +
                "Obecny temat i treść w edytorze zostaną NADPISANE — Twoje zmiany przepadną.\n\n" +
                "Po wczytaniu zobaczysz szablon w podglądzie. Zmiana zapisze się dopiero " +
                "po kliknięciu „Zapisz szablon”.",
                "Wczytanie wbudowanego szablonu", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            // Any answer other than Yes ends here without calling the callback.
            if (r != MessageBoxResult.Yes) return;
            // The object passed on is the instance stored in the static list, not a copy. Any
            // change the callback makes to its properties stays in that list for the rest of the
            // process and shows up the next time the menu offers it.
            wczytaj(szablon);
        }

        // ----- Zestawy szablonów -----

        /// <summary>Znaczniki rozpoznawane w szablonach.</summary>
        public static readonly string[] Znaczniki =
        {
            "<<Numer>>", "<<DataWystawienia>>", "<<TerminPlatnosci>>", "<<Kwota>>", "<<Waluta>>", "<<Kontrahent>>"
        };

        /// <summary>Szablony do funkcji „Wyślij przypomnienie” (<c>SzablonPrzypomnienia</c>).</summary>
        public static IReadOnlyList<SzablonEmail> Przypomnienia { get; } = new List<SzablonEmail>
        {
            new SzablonEmail
            {
                // Index 0 of each list is the official variant, 1 the friendly one and 2 the
                // concise one. Only the official variants use all six placeholders: the friendly
                // ones never mention <<Kontrahent>> or <<DataWystawienia>>, and the concise ones
                // skip <<DataWystawienia>>. In this template <<Numer>> appears in the subject, the
                // first paragraph and the card footer. The leading spaces inside the fragments
                // only line the output up with the builder's indentation and do not change how the
                // HTML renders.
                Nazwa = "Oficjalny",
                Opis  = "Formalny ton i pełna forma — dla korespondencji B2B.",
                Temat = "Przypomnienie o terminie płatności — faktura <<Numer>>",
                Tresc = KartaOficjalna(
                    AKCENT_PRZYPOMNIENIE,
                    "Przypomnienie o terminie płatności",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.6;\">Szanowni Państwo,</p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.6;\">\n" +
                    "                  uprzejmie przypominamy o zbliżającym się terminie płatności faktury nr <strong><<Numer>></strong>\n" +
                    "                  wystawionej dla <strong><<Kontrahent>></strong> w dniu <<DataWystawienia>>.\n" +
                    "                </p>",
                    "Kwota do zapłaty: <strong style=\"font-size: 17px;\"><<Kwota>> <<Waluta>></strong><br>\n" +
                    "                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>\n" +
                    "                  Dokument w załączniku (PDF)",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;\">\n" +
                    "                  Jeżeli płatność została już zrealizowana, prosimy o potraktowanie tej wiadomości jako bezprzedmiotowej.\n" +
                    "                </p>",
                    "Z poważaniem,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Przyjazny",
                Opis  = "Ciepły, mniej formalny ton — dla stałych klientów i usług.",
                Temat = "Faktura <<Numer>> — termin płatności <<TerminPlatnosci>>",
                Tresc = KartaPrzyjazna(
                    AKCENT_PRZYPOMNIENIE,
                    "Dzień dobry!",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  Przypominamy, że termin płatności faktury nr <strong><<Numer>></strong> mija\n" +
                    "                  <strong><<TerminPlatnosci>></strong>. Kwota do zapłaty to <strong><<Kwota>> <<Waluta>></strong>.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  Fakturę znajdziesz w załączniku. Jeśli płatność już do nas trafiła — dziękujemy i prosimy\n" +
                    "                  o zignorowanie tej wiadomości.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  W razie pytań wystarczy odpowiedzieć na tego e-maila.\n" +
                    "                </p>",
                    "Pozdrawiamy,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Zwięzły",
                Opis  = "Kilka zdań, bez grafiki — dobrze czyta się na telefonie.",
                Temat = "Przypomnienie: faktura <<Numer>>, termin <<TerminPlatnosci>>",
                Tresc = Zwiezly(
                    "<p style=\"margin: 0 0 14px 0;\">Dzień dobry,</p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      przypominamy o zbliżającym się terminie płatności faktury <strong><<Numer>></strong>\n" +
                    "      dla <<Kontrahent>>.\n" +
                    "    </p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      Kwota: <strong><<Kwota>> <<Waluta>></strong><br>\n" +
                    "      Termin: <strong><<TerminPlatnosci>></strong><br>\n" +
                    "      Faktura w załączniku.\n" +
                    "    </p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">Jeśli płatność już nastąpiła, prosimy zignorować tę wiadomość.</p>",
                    "Z poważaniem,<br>Dział Rozliczeń")
            }
        };

        /// <summary>Szablony do funkcji „Wyślij monit 1” (<c>SzablonMonit1</c>).</summary>
        public static IReadOnlyList<SzablonEmail> Monit1 { get; } = new List<SzablonEmail>
        {
            new SzablonEmail
            {
                // Built like the official reminder, but with the orange accent, overdue wording
                // and a details box that adds the issue date. <<TerminPlatnosci>> therefore
                // appears twice in the body, in the paragraph and in the details box. The
                // disclaimer covers a payment made in the last few days rather than one already
                // completed.
                Nazwa = "Oficjalny",
                Opis  = "Formalne wezwanie do zapłaty — dla korespondencji B2B.",
                Temat = "Wezwanie do zapłaty — faktura <<Numer>>",
                Tresc = KartaOficjalna(
                    AKCENT_MONIT1,
                    "Wezwanie do zapłaty",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.6;\">Szanowni Państwo,</p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.6;\">\n" +
                    "                  informujemy, że do dnia dzisiejszego nie odnotowaliśmy wpłaty za fakturę nr\n" +
                    "                  <strong><<Numer>></strong> wystawioną dla <strong><<Kontrahent>></strong>.\n" +
                    "                  Termin płatności upłynął <strong><<TerminPlatnosci>></strong>.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.6;\">\n" +
                    "                  Prosimy o uregulowanie należności na rachunek wskazany na fakturze.\n" +
                    "                </p>",
                    "Kwota zaległości: <strong style=\"font-size: 18px;\"><<Kwota>> <<Waluta>></strong><br>\n" +
                    "                  Data wystawienia: <<DataWystawienia>><br>\n" +
                    "                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>\n" +
                    "                  Dokument w załączniku (PDF)",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;\">\n" +
                    "                  Jeżeli wpłata została dokonana w ciągu ostatnich dni, prosimy o potraktowanie tego wezwania\n" +
                    "                  jako bezprzedmiotowego.\n" +
                    "                </p>",
                    "Z poważaniem,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Przyjazny",
                Opis  = "Uprzejme upomnienie — zakłada zwykłe przeoczenie, nie unikanie płatności.",
                Temat = "Faktura <<Numer>> — brak wpłaty, termin minął <<TerminPlatnosci>>",
                Tresc = KartaPrzyjazna(
                    AKCENT_MONIT1,
                    "Dzień dobry,",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  zauważyliśmy, że faktura nr <strong><<Numer>></strong> z terminem płatności\n" +
                    "                  <strong><<TerminPlatnosci>></strong> pozostaje nieopłacona. Zdarza się, że taki dokument\n" +
                    "                  po prostu umknie — dlatego przypominamy.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  Do zapłaty pozostaje <strong><<Kwota>> <<Waluta>></strong>. Fakturę dołączamy w załączniku.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  Jeśli płatność jest już w drodze albo coś wymaga wyjaśnienia — prosimy o odpowiedź\n" +
                    "                  na tę wiadomość.\n" +
                    "                </p>",
                    "Pozdrawiamy,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Zwięzły",
                Opis  = "Krótkie, rzeczowe wezwanie — bez grafiki i bez zbędnych słów.",
                Temat = "Brak wpłaty: faktura <<Numer>> (termin <<TerminPlatnosci>>)",
                Tresc = Zwiezly(
                    "<p style=\"margin: 0 0 14px 0;\">Dzień dobry,</p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      nie odnotowaliśmy wpłaty za fakturę <strong><<Numer>></strong> dla <<Kontrahent>>.\n" +
                    "    </p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      Kwota zaległości: <strong><<Kwota>> <<Waluta>></strong><br>\n" +
                    "      Termin płatności minął: <strong><<TerminPlatnosci>></strong><br>\n" +
                    "      Faktura w załączniku.\n" +
                    "    </p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      Prosimy o uregulowanie należności na rachunek wskazany na fakturze.\n" +
                    "      Jeśli wpłata już nastąpiła, prosimy zignorować tę wiadomość.\n" +
                    "    </p>",
                    "Z poważaniem,<br>Dział Rozliczeń")
            }
        };

        /// <summary>Szablony do funkcji „Wyślij monit 2” (<c>SzablonMonit2</c>).</summary>
        public static IReadOnlyList<SzablonEmail> Monit2 { get; } = new List<SzablonEmail>
        {
            new SzablonEmail
            {
                // The dark-red accent marks the strongest step. Compared with Monit1's official
                // variant, the subject gains "Ostateczne" and the heading and every paragraph
                // change, including one announcing debt collection and extra costs and a
                // disclaimer that adds an apology. The details box keeps the same four lines.
                Nazwa = "Oficjalny",
                Opis  = "Ostateczne wezwanie z zapowiedzią kroków prawnych.",
                Temat = "Ostateczne wezwanie do zapłaty — faktura <<Numer>>",
                Tresc = KartaOficjalna(
                    AKCENT_MONIT2,
                    "Ostateczne wezwanie do zapłaty",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.6;\">Szanowni Państwo,</p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.6;\">\n" +
                    "                  mimo wcześniejszego wezwania nie odnotowaliśmy wpłaty za fakturę nr\n" +
                    "                  <strong><<Numer>></strong> wystawioną dla <strong><<Kontrahent>></strong>.\n" +
                    "                  Termin płatności upłynął <strong><<TerminPlatnosci>></strong>.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.6;\">\n" +
                    "                  Jest to <strong>ostateczne wezwanie</strong> do dobrowolnego uregulowania należności.\n" +
                    "                  Brak wpłaty oznacza skierowanie sprawy na drogę windykacji, co wiąże się z dodatkowymi\n" +
                    "                  kosztami po Państwa stronie.\n" +
                    "                </p>",
                    "Kwota zaległości: <strong style=\"font-size: 18px;\"><<Kwota>> <<Waluta>></strong><br>\n" +
                    "                  Data wystawienia: <<DataWystawienia>><br>\n" +
                    "                  Termin płatności: <strong><<TerminPlatnosci>></strong><br>\n" +
                    "                  Dokument w załączniku (PDF)",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.6; font-size: 14px; color: #666;\">\n" +
                    "                  Jeżeli wpłata została już dokonana, prosimy o potraktowanie wezwania jako bezprzedmiotowego\n" +
                    "                  i przyjęcie naszych przeprosin.\n" +
                    "                </p>",
                    "Z poważaniem,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Przyjazny",
                Opis  = "Stanowczy, ale wciąż partnerski — proponuje kontakt i ustalenia.",
                Temat = "Pilne: nieuregulowana faktura <<Numer>> — prosimy o kontakt",
                Tresc = KartaPrzyjazna(
                    AKCENT_MONIT2,
                    "Dzień dobry,",
                    "<p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  mimo naszego wcześniejszego przypomnienia faktura nr <strong><<Numer>></strong>\n" +
                    "                  z terminem płatności <strong><<TerminPlatnosci>></strong> wciąż pozostaje nieopłacona.\n" +
                    "                  Do zapłaty pozostaje <strong><<Kwota>> <<Waluta>></strong>.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  Zależy nam na dobrej współpracy, dlatego zanim przekażemy sprawę dalej, prosimy o kontakt.\n" +
                    "                  Jeśli termin jest dla Państwa trudny, chętnie ustalimy rozwiązanie.\n" +
                    "                </p>\n" +
                    "                <p style=\"margin: 0 0 15px 0; line-height: 1.7;\">\n" +
                    "                  Brak odpowiedzi i wpłaty zmusi nas do rozpoczęcia windykacji należności.\n" +
                    "                </p>",
                    "Pozdrawiamy,<br>Dział Rozliczeń")
            },
            new SzablonEmail
            {
                Nazwa = "Zwięzły",
                Opis  = "Twarde, jednoakapitowe wezwanie ostateczne.",
                Temat = "OSTATECZNE WEZWANIE DO ZAPŁATY — faktura <<Numer>>",
                Tresc = Zwiezly(
                    "<p style=\"margin: 0 0 14px 0;\">Dzień dobry,</p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      mimo wcześniejszego wezwania faktura <strong><<Numer>></strong> dla <<Kontrahent>>\n" +
                    "      pozostaje nieopłacona.\n" +
                    "    </p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      Kwota zaległości: <strong><<Kwota>> <<Waluta>></strong><br>\n" +
                    "      Termin płatności minął: <strong><<TerminPlatnosci>></strong><br>\n" +
                    "      Faktura w załączniku.\n" +
                    "    </p>\n" +
                    "    <p style=\"margin: 0 0 14px 0;\">\n" +
                    "      Jest to <strong>ostateczne wezwanie</strong>. Brak wpłaty oznacza skierowanie sprawy\n" +
                    "      na drogę windykacji.\n" +
                    "    </p>",
                    "Z poważaniem,<br>Dział Rozliczeń")
            }
        };
    }
}
