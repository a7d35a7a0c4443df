/*
 * Decides whether a budget position matches a free-text search query by checking the query against
 * the position's label, category and note, and against a fixed catalogue of everyday and official
 * search terms stored under the position's key. Matches runs two passes: a plain case-insensitive
 * phrase test on the raw text, then a word-by-word test on text passed through Normalize.
 * Normalize reduces text to lowercase letters and digits separated by spaces, spelling out umlauts
 * and ß and dropping accents. The catalogue values are normalized once when the type is
 * initialized, so query and field text normalized at call time end up in the same form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>
    /// Nachschlagekatalog für die Position-Suche.
    /// Ordnet einer festen ID (fieldKey) die Begriffe zu, nach denen man üblicherweise sucht —
    /// umgangssprachlich wie amtlich — damit nutzerfreundlich gesucht werden kann, ohne die
    /// amtlichen Bezeichnungen anzufassen.
    /// </summary>
    public static class PositionSearch
    {
        /// <summary>
        /// Returns true when the position identified by fieldKey should be listed for the query. An
        /// empty query lists everything, and an exact phrase in the visible text is accepted at
        /// once. Otherwise every query word must be found in the normalized visible text or the
        /// catalogue terms. Nothing is cached, so each call normalizes the field text and the query
        /// again; only the catalogue terms are prepared ahead.
        /// </summary>
        public static bool Matches(string fieldKey, string label, string category, string note, string query)
        {
            // Null, empty or whitespace-only queries mean no filter, so clearing the search box
            // shows every position again. Without this check, a whitespace query would trim to an
            // empty phrase, which IndexOf finds at position 0 in any text.
            if (string.IsNullOrWhiteSpace(query))
                return true;

            // String concatenation turns null parts into empty strings, so a position with label
            // "Miete" and no category or note still yields the searchable string "Miete  " and
            // needs no null check.
            string combined = label + " " + category + " " + note;
            // First pass: the trimmed query is looked for as one unbroken phrase in the raw text,
            // ignoring case by the current culture's rules, so exact matches, punctuation
            // included, cost no normalization. Only the ends are trimmed, so inner spacing must
            // agree: "Strom  Gas" with two spaces fails here against "Strom Gas" and is left to
            // the word pass, which splits on any run of spaces.
            if (combined.IndexOf(query.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)
                return true;

            // Receives the catalogue terms for fieldKey, which are already normalized and are
            // appended below without a second Normalize call.
            string keywords;
            // A dictionary lookup with a null key throws, hence the fallback to the empty string,
            // which is not a catalogue key. For any key not in the catalogue, TryGetValue leaves
            // keywords null, and concatenating null adds nothing, so such a position is searched
            // only by its own normalized label, category and note.
            Keywords.TryGetValue(fieldKey ?? "", out keywords);
            // The searchable text is the normalized field text followed by the catalogue terms,
            // joined by a space so the last field word and the first term cannot run together into
            // one word for the substring test. Because both are searched together, one query word
            // may be found in the label and another in the catalogue terms.
            string text = Normalize(combined) + " " + keywords;

            // The query goes through the same Normalize as the text it is compared with, so
            // "Müll", "muell" and "MUELL" all become "muell", and punctuation becomes spaces.
            // Splitting on spaces with empty entries removed yields the separate words however
            // many spaces stood between them; "Strom, Gas" gives "strom" and "gas".
            string[] words = Normalize(query).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Every word must occur somewhere in text, in any order, and as a substring rather
            // than a whole word. With the aus_strom terms, the query "Strom zahlen" gives "strom"
            // and "zahlen"; both are found, the second inside "bezahlen", so the position matches
            // even if its label has neither. Substring matching also makes short words broad:
            // "gas" occurs in "erdgas" and "autogas", so it hits both aus_gas and aus_sprit. The
            // length check keeps a punctuation-only query, which normalizes to no words, from
            // passing, since All returns true on an empty list.
            return words.Length != 0 && words.All(word => text.IndexOf(word, StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Brings text into the single form used by the word pass: invariant lowercase, German
        /// umlauts and ß spelled out, accents removed, and every other character that is not a
        /// letter or digit replaced by a space. Null becomes an empty string. Word boundaries
        /// survive as spaces, so the result can be split into words or searched with ordinal
        /// comparison. It reads no static state, so calling it from the catalogue initializer does
        /// not depend on field initialization order.
        /// </summary>
        static string Normalize(string value)
        {
            // The order of these steps matters. Lowercasing comes first so capital umlauts are
            // caught too: "Ärztekammer" becomes "ärztekammer" and then "aerztekammer". The umlaut
            // replacements run before decomposition because FormD would split "ä" into "a" plus a
            // combining diaeresis, the mark would then be dropped, and only "a" would remain.
            // Spelling them out first means "Müll" and a typed "Muell" both become "muell".
            // Decomposition then separates the remaining accents from their base letters, e.g. "é"
            // into "e" and a combining acute.
            string decomposed = (value ?? "").ToLowerInvariant()
                .Replace("ä", "ae")
                .Replace("ö", "oe")
                .Replace("ü", "ue")
                .Replace("ß", "ss")
                .Normalize(NormalizationForm.FormD);

            // Each character is appended at most once, so the decomposed length is an upper bound
            // on the result and the builder never has to grow.
            var sb = new StringBuilder(decomposed.Length);
            // Walks the decomposed string one UTF-16 char at a time; each char is either skipped
            // or contributes exactly one char, a letter, digit or space, to the result.
            foreach (char ch in decomposed)
            {
                // Combining marks left by the decomposition are dropped outright instead of
                // becoming spaces, so "Crème" turns into "creme" as one word; replacing the mark
                // with a space would split it into "cre me".
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                    continue;
                // Anything else that is not a letter or digit becomes a space and so acts as a
                // word separator: "U-Bahn" becomes "u bahn", "Disney+" becomes "disney ", "1&1"
                // becomes "1 1", and "13. Gehalt" becomes "13  gehalt". A query such as "D-Ticket"
                // therefore turns into the words "d" and "ticket", which are checked separately.
                sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            }
            // The result may contain leading, trailing and repeated spaces; callers either split
            // with empty entries removed or search by substring, so these spaces do not matter.
            return sb.ToString();
        }

        /// <summary>
        /// Catalogue of extra search terms per fieldKey, grouped into income (ein_) and expense
        /// (aus_) keys. Each value is one string of terms passed through Normalize once during type
        /// initialization, so Matches can search it by ordinal comparison directly. Keys compare
        /// ordinally, so a fieldKey must agree exactly, case included. The collection initializer
        /// adds entries one by one, and a repeated key would throw and leave the whole type
        /// unusable, so each key may appear only once. Terms may repeat within or across entries
        /// without harm; "selbständig" and "selbststaendig" both appear because they normalize to
        /// the different words "selbstaendig" and "selbststaendig".
        /// </summary>
        static readonly Dictionary<string, string> Keywords = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ------------------------------------------------------ Einnahmen
            { "ein_lohn_p1",   Normalize("Lohn Gehalt Nettogehalt Arbeitslohn Verdienst Arbeitgeber Verdienstabrechnung mein Gehalt mein Lohn Geld vom Arbeitgeber Monatslohn Arbeitseinkommen") },
            { "ein_lohn_p2",   Normalize("Lohn Gehalt Nettogehalt Arbeitslohn Verdienst Arbeitgeber Verdienstabrechnung Gehalt Partner Partnerin Lohn Mann Frau Geld vom Arbeitgeber") },
            { "ein_selbst",    Normalize("selbständig selbststaendig Gewerbe Freiberufler Selbständigkeit Gewinn Honorar eigene Firma selbstständig arbeiten Geld aus meinem Gewerbe") },
            { "ein_zulagen",   Normalize("Schichtzulage Nachtzuschlag Sonntagszuschlag Feiertagszuschlag Schichtarbeit extra Geld Nachtschicht Wochenende Feiertagsarbeit Zuschläge") },
            { "ein_ueberstd",  Normalize("Mehrarbeit Überstunden Auszahlung länger gearbeitet extra Stunden Überstunden bezahlt") },
            { "ein_provision", Normalize("Bonus Prämie Erfolgsbeteiligung Provision Belohnung vom Chef extra Geld Erfolgsprämie Bonuszahlung") },
            { "ein_weihnacht", Normalize("Weihnachtsbonus Jahressonderzahlung dreizehntes Gehalt 13. Gehalt extra Gehalt Weihnachten Geld zu Weihnachten") },
            { "ein_urlaubsg",  Normalize("Urlaubsbonus Urlaubszuschuss Sonderzahlung extra Geld Urlaub Geld für Ferien") },
            { "ein_vl_ag",     Normalize("VL VWL Arbeitgeber Sparzulage vermögenswirksam Chef zahlt zum Sparen dazu Spargeld vom Arbeitgeber") },
            { "ein_buergerg",  Normalize("Jobcenter Hartz 4 Hartz IV ALG 2 ALG II Arbeitslosengeld 2 Geld vom Amt Stütze Hartz4 HartzIV ALG2 Arbeitslosengeld2 Jobcenterzahlung") },
            { "ein_sozhilfe",  Normalize("Sozialamt Grundsicherung im Alter Hilfe zum Lebensunterhalt Geld vom Sozialamt Sozialgeld Geld zum Leben Grundversorgung") },
            { "ein_alg1",      Normalize("Arbeitslosengeld 1 ALG 1 ALG I Arbeitsamt Agentur für Arbeit Geld vom Arbeitsamt arbeitslos ALG1 Arbeitslosengeld1") },
            { "ein_krankeng",  Normalize("Krankenkasse Arbeitsunfähigkeit Lohnersatz Krankengeldzahlung Geld von der Krankenkasse lange krank krankgeschrieben") },
            { "ein_uegeld",    Normalize("Reha Rehabilitation Berufsgenossenschaft Arbeitsunfall Geld während Reha verletzt nach Arbeitsunfall") },
            { "ein_eltgeld",   Normalize("Elternzeit Baby Mutterschutz Familienkasse Elterngeldstelle Geld während Elternzeit Geld fürs Baby nach Geburt") },
            { "ein_pflege",    Normalize("Pflegekasse Pflegegrad Pflegebedürftigkeit Geld für Pflege Angehörige pflegen") },
            { "ein_bafoeg",    Normalize("BAFÖG BAB Ausbildung Ausbildungsförderung Studium Berufsausbildung Geld für Ausbildung Azubi Geld fürs Studium Studentenförderung") },
            { "ein_wohngeld",  Normalize("Mietzuschuss Lastenzuschuss Wohngeldstelle Hilfe für Miete Geld für Wohnung Zuschuss zur Miete") },
            { "ein_heizzu",    Normalize("Heizzuschuss Heizkostenhilfe Heizkostenerstattung Geld für Heizung Hilfe beim Heizen") },
            { "ein_kg",        Normalize("Familienkasse Kindergeldzahlung Geld für Kinder Kindergeldkasse") },
            { "ein_kiz",       Normalize("Familienkasse Kinderzuschlag Kindergeldzuschlag extra Kindergeld zusätzliches Geld Kinder") },
            { "ein_uh_kind",   Normalize("Alimente Kindesunterhalt Unterhaltseingang Geld vom Vater Geld von der Mutter Unterhalt bekommen") },
            { "ein_uvg",       Normalize("Jugendamt Unterhaltsvorschusskasse fehlender Unterhalt Vater zahlt nicht Mutter zahlt nicht Amt zahlt Unterhalt") },
            { "ein_waisenr",   Normalize("Elternteil verstorben Waisengeld Halbwaise Geld weil Eltern gestorben Halbwaisenrente") },
            { "ein_but",       Normalize("Bildungspaket Teilhabepaket Schulbedarf Zuschuss Klassenfahrt Zuschuss Schulessen Geld für Schulsachen Hilfe für Klassenfahrt Schulessen bezahlt") },
            { "ein_rente_ges", Normalize("Altersrente Rentenkasse Rentenversicherung Altersgeld Geld im Ruhestand Altersgeld Rentenzahlung") },
            { "ein_rente_bav", Normalize("Betriebliche Altersversorgung Zusatzrente Firmenrente VBL Rente vom alten Arbeitgeber Zusatzrente vom Betrieb") },
            { "ein_rente_priv",Normalize("Privatrente Rentenauszahlung Riester Rürup Zusatzrente Geld aus privater Altersvorsorge private Rentenzahlung") },
            { "ein_witwen",    Normalize("Hinterbliebenenrente Ehepartner verstorben Witwe Witwer Rente nach Tod vom Mann von der Frau") },
            { "ein_em",        Normalize("EM Rente EU Rente Erwerbsunfähigkeit Frührente Rente weil krank nicht mehr arbeiten können Frührentner") },
            { "ein_unfall",    Normalize("Berufsunfähigkeitsrente Unfallversicherung Berufsgenossenschaft BU Rente Rente nach Unfall Geld wegen Berufsunfähigkeit") },
            { "ein_uh_ehe",    Normalize("Alimente Ehegattenunterhalt Scheidung Trennungsunterhalt Geld vom Ex von Exfrau Exmann Unterhalt bekommen") },
            { "ein_miete",     Normalize("Vermietung Untermieter Pachteinnahmen Mieter Geld vom Mieter Wohnung vermieten Zimmer vermieten") },
            { "ein_kapital",   Normalize("Sparzinsen Aktien Dividende Tagesgeld Festgeld Ausschüttung Geld aus Zinsen Zinsgutschrift Aktiengewinn") },
            { "ein_steuer",    Normalize("Finanzamt Steuerrückzahlung Lohnsteuer Einkommensteuererstattung Geld vom Finanzamt Steuern zurück Steuerrückerstattung") },
            { "ein_neben",     Normalize("Nebenjob Minijob Aushilfe Trinkgeld Nebenverdienst Geld nebenbei Nebenarbeit kleiner Job Zusatzverdienst") },
            { "ein_geschenke", Normalize("Geldgeschenk Unterstützung Familie Eltern Zuwendung Geld von Eltern Familie hilft finanzielle Hilfe") },
            { "ein_sonst1",    Normalize("weitere Einnahmen sonstige Einnahmen Geldeingang anderes Geld weitere Geldeingänge") },
            { "ein_sonst2",    Normalize("weitere Einnahmen sonstige Einnahmen Geldeingang anderes Geld weitere Geldeingänge") },

            // ------------------------------------------------------ Ausgaben
            { "aus_kalt",      Normalize("Wohnungsmiete Wohnung Vermieter Mietzahlung Grundmiete Miete Wohnungsmiete Geld für Wohnung") },
            { "aus_nk",        Normalize("Betriebskosten Mietnebenkosten Nebenkostenabschlag Hausmeister Kosten neben Miete Betriebskostenabrechnung Nebenkostenrechnung") },
            { "aus_heiz_va",   Normalize("Heizung Heizkosten Abschlag Heizkostenvorauszahlung Heizgeld warm wohnen Heizung bezahlen") },
            { "aus_garage",    Normalize("Parkplatz Tiefgarage Autostellplatz Carport Stellplatz Platz fürs Auto Garage bezahlen") },
            { "aus_hausgeld",  Normalize("Wohngeld Eigentümergemeinschaft WEG Hausverwaltung monatliche Kosten Eigentumswohnung Geld für Hausverwaltung") },
            { "aus_grundst",   Normalize("Grundbesitzabgabe Grundstücksteuer Haussteuer Steuer fürs Haus Steuer fürs Grundstück") },
            { "aus_wgv",       Normalize("Gebäudeversicherung Hausversicherung Feuer Sturm Leitungswasser Versicherung fürs Haus Haus versichern") },
            { "aus_hausrat",   Normalize("Hausrat Wohnungseinrichtung Einbruchversicherung Versicherung für Möbel Sachen in Wohnung versichern") },
            { "aus_schorn",    Normalize("Kaminkehrer Schornstein Kamin Heizungswartung Schornstein reinigen Heizung prüfen Kamin reinigen") },
            { "aus_inst",      Normalize("Hausreparatur Renovierung Sanierung Reparaturrücklage Wohnung Geld für Hausreparaturen Wohnung reparieren Geld zurücklegen Renovieren") },
            { "aus_strom",     Normalize("Elektrizität Stromanbieter Stromrechnung Stromabschlag Stromversorger Stromrechnung Licht Steckdose Strom bezahlen") },
            { "aus_gas",       Normalize("Erdgas Gasanbieter Gasrechnung Gasabschlag Gasrechnung Gas bezahlen Gasheizung") },
            { "aus_oel",       Normalize("Heizoel Holzpellets Brennstoff Öltank Heizmaterial Öl bestellen Pellets kaufen Holz zum Heizen") },
            { "aus_fw",        Normalize("Wärmeversorgung Fernheizung Wärmenetz Heizung aus Wärmenetz Wärme bezahlen") },
            { "aus_wasser",    Normalize("Wassergeld Trinkwasser Kanalgebühren Abwassergebühren Wasserrechnung Wasser bezahlen Abwasser bezahlen") },
            { "aus_muell",     Normalize("Abfall Restmüll Müllabfuhr Mülltonne Abfallgebühren Müll bezahlen Müllrechnung Müllabholung") },
            { "aus_dsl",       Normalize("WLAN WiFi Router Breitband Internetanschluss Telekom Vodafone O2 1und1 1&1 Telefonanschluss Internetrechnung Telefonrechnung Internet zuhause WLAN zuhause WLAN Rechnung WLAN Vertrag") },
            { "aus_mob_p1",    Normalize("Handy Smartphone Handytarif Handyvertrag Prepaid SIM Mobiltelefon Telekom Vodafone O2 Aldi Talk Congstar Handyrechnung Handy Rechnung mein Handy Handykosten Guthaben aufladen Telefonkarte") },
            { "aus_mob_p2",    Normalize("Handy Smartphone Handytarif Handyvertrag Prepaid SIM Mobiltelefon Telekom Vodafone O2 Aldi Talk Congstar Handyrechnung Handy Rechnung Partner Handy Handykosten Guthaben aufladen") },
            { "aus_mob_kid",   Normalize("Kinderhandy Handyvertrag Prepaid SIM Mobiltelefon Handytarif Aldi Talk Handyrechnung Kinder Handy fürs Kind Handyguthaben") },
            { "aus_gez",       Normalize("Beitragsservice ARD ZDF Deutschlandradio Rundfunkgebühren Fernsehgebühren Fernsehbeitrag Fernsehgeld Radio bezahlen GEZ Gebühren") },
            { "aus_streaming", Normalize("Netflix Spotify Amazon Prime Prime Video Disney Disney+ Disney Plus Apple TV Apple Music YouTube Premium DAZN WOW Sky RTL+ RTL Plus Paramount Paramount+ Deezer Tidal Audible Musikabo Videoabo Filmabo Serienabo Streamingabo Filme gucken Serien schauen Fernsehen im Internet Musik hören Musik hören Abo Netflixabo Netflix Abo Spotifyabo Spotify Abo Streaming Abo Bezahlfernsehen") },
            { "aus_zeitung",   Normalize("Presse Magazin Zeitschrift Zeitungsabo Digitalabo Epaper Abonnement Zeitung lesen Zeitschriften kaufen Zeitungsabo Abo Zeitung") },
            { "aus_kfzv",      Normalize("Autoversicherung Vollkasko Teilkasko Kfz Haftpflicht Auto versichern Versicherung fürs Auto") },
            { "aus_kfzst",     Normalize("Autosteuer Kraftfahrzeugsteuer Zoll Steuer fürs Auto Fahrzeugsteuer") },
            { "aus_sprit",     Normalize("Benzin Diesel Super E10 Tankstelle Autogas Ladestrom Ladesäule Elektroauto Auto tanken Spritgeld Auto laden Benzingeld Diesel tanken") },
            { "aus_wartung",   Normalize("Autowerkstatt Ölwechsel Reifenwechsel Service Inspektionskosten Auto zur Inspektion Reifen wechseln Öl wechseln Werkstatt") },
            { "aus_tuev",      Normalize("TUEV Hauptuntersuchung Abgasuntersuchung DEKRA GTÜ KÜS Auto zum TÜV Plakette Auto prüfen lassen") },
            { "aus_kfzrep",    Normalize("Autoreparatur Ersatzteile Reifen Bremsen Fahrzeugreparatur Auto kaputt Auto reparieren Werkstattkosten Geld für Reparaturen") },
            { "aus_kfzleas",   Normalize("Autorate Autokredit Fahrzeugfinanzierung Leasingrate Auto abstottern Auto abbezahlen monatliche Autorate") },
            { "aus_oepnv",     Normalize("Bus Straßenbahn Tram U-Bahn S-Bahn Nahverkehr Fahrkarte Fahrkarten Abo 49 Euro Ticket 58 Euro Ticket D-Ticket Bus fahren Buskarte Bahn fahren Fahrgeld Busabo Monatsticket") },
            { "aus_bahn",      Normalize("Zug ICE IC Deutsche Bahn Zugticket Bahnticket Fernzug Zug fahren Bahn fahren Zugfahrt Zugfahrkarte") },
            { "aus_park",      Normalize("Parken Parkschein Parkhaus Autobahn Vignette Parkgeld Parkplatz bezahlen Parkticket") },
            { "aus_kv",        Normalize("Krankenkassenbeitrag PKV GKV Krankenbeitrag Krankenkasse bezahlen selbst krankenversichert") },
            { "aus_pv",        Normalize("Pflegepflichtversicherung Pflegebeitrag Geld für Pflegeversicherung Pflege absichern") },
            { "aus_kvz",       Normalize("Zahnzusatzversicherung Zahnzusatz Krankenhauszusatz Zusatzversicherung Zähne extra versichern Zusatzschutz Krankenkasse") },
            { "aus_hpf",       Normalize("Privathaftpflicht Haftpflicht Schadenversicherung etwas kaputt gemacht Schäden an fremden Sachen Haftpflicht") },
            { "aus_tierhpf",   Normalize("Hundehaftpflicht Pferdehaftpflicht Tierhaftpflicht Hund versichern wenn Hund etwas kaputt macht") },
            { "aus_rsv",       Normalize("Rechtsschutz Anwaltsversicherung Verkehrsrechtsschutz Mietrechtsschutz Versicherung für Anwalt Streit vor Gericht absichern") },
            { "aus_uv",        Normalize("Unfallpolice Freizeitunfall Unfallschutz gegen Unfälle versichern Unfall absichern") },
            { "aus_buv",       Normalize("BU Versicherung Berufsunfähigkeit Berufsschutz Versicherung wenn ich nicht mehr arbeiten kann") },
            { "aus_lv",        Normalize("Lebensversicherung Risikoleben Todesfallschutz Kapitalleben Familie absichern wenn ich sterbe Leben versichern") },
            { "aus_sterbev",   Normalize("Bestattungsvorsorge Beerdigungsversicherung Sterbegeld Geld für Beerdigung Beerdigung absichern") },
            { "aus_riester",   Normalize("Rentenversicherung Altersvorsorge Riestervertrag Rürupvertrag Privatrente Beitrag für Rente einzahlen private Rentenbeiträge") },
            { "aus_reisev",    Normalize("Auslandskrankenversicherung Reiserücktritt Reiseversicherung Urlaub Versicherung im Urlaub krank Reise absichern") },
            { "aus_lebensm",   Normalize("Supermarkt Einkaufen Essen Trinken Nahrungsmittel Aldi Lidl Edeka Rewe Netto Penny Kaufland Bäcker Metzger Wocheneinkauf Lebensmittel einkaufen Essen kaufen Trinken kaufen Brot Milch Gemüse Obst Einkaufsgeld") },
            { "aus_drog",      Normalize("Shampoo Seife Zahnpasta Toilettenpapier Windeln Kosmetik Tampons Binden dm Rossmann Müller Waschzeug Hygiene Körperpflege Klopapier Duschgel Zahncreme") },
            { "aus_putz",      Normalize("Waschpulver Waschmittel Spülmittel Putzmittel Reiniger Weichspüler Putzzeug Wäsche waschen Geschirr spülen sauber machen") },
            { "aus_tabak",     Normalize("Zigaretten Rauchen Tabak Vapes E-Zigarette Bier Wein Spirituosen Kippen Zigarettengeld Schnaps Saufen Dampfen Liquids") },
            { "aus_friseur",   Normalize("Frisör Haarschnitt Haare schneiden Kosmetikstudio Nagelstudio Fußpflege Haare machen Haare schneiden lassen Frisur Nägel machen") },
            { "aus_kleid",     Normalize("Kleidung Hose Jacke Pullover Schuhe Sneaker Unterwäsche Mode Klamotten Anziehsachen neue Schuhe Sachen zum Anziehen") },
            { "aus_waesche",   Normalize("Textilreinigung Waschsalon Reinigung Kleidung Kleidung reinigen lassen Anzug reinigen Wäsche reinigen") },
            { "aus_essenaus",  Normalize("Lieferando Wolt Uber Eats Pizza Döner Imbiss Fastfood Essensbestellung Lieferservice Essen bestellen Pizza bestellen Döner holen Essen liefern lassen") },
            { "aus_haushalt",  Normalize("Teller Töpfe Besteck Pfanne Möbel Küchengeräte Haushaltsartikel Sachen für Zuhause Küchenzeug Tassen Haushaltskram") },
            { "aus_zuzahl",    Normalize("Rezeptgebühr Rezeptzuzahlung Zuzahlung Arzneimittel Eigenbeteiligung zum Rezept dazuzahlen Medikamente zuzahlen Rezept bezahlen") },
            { "aus_medi",      Normalize("Arzneimittel Schmerzmittel Hustensaft Tabletten Apotheke Medizin Pillen Kopfschmerztabletten Medizin ohne Rezept") },
            { "aus_brille",    Normalize("Optiker Sehhilfe Brillengläser Fielmann Apollo Kontaktlinsen neue Brille Augen Sehhilfe Kontaktlinsen kaufen") },
            { "aus_zahn",      Normalize("Zahnersatz Implantat Krone Zahnbehandlung Zahnreinigung Zähne machen lassen Zahnarztrechnung neue Zähne") },
            { "aus_heilpr",    Normalize("Naturheilkunde Heilpraktik Behandlung alternative Medizin alternative Behandlung Therapie bezahlen") },
            { "aus_physio",    Normalize("Krankengymnastik Ergotherapie Logopädie Massage Heilmittel Rückenbehandlung Krankengymnast Massage Behandlung") },
            { "aus_fitness",   Normalize("Gym Fitnessstudio McFit FitX Sportstudio Training Kieser Fitnessvertrag Muckibude trainieren gehen Sport machen") },
            { "aus_kita",      Normalize("Kindergarten Kinderkrippe Kinderhort Kitabeitrag Tagespflege Kinderbetreuung Kindergartenbeitrag Kinder betreuen lassen Kitakosten") },
            { "aus_schule",    Normalize("Privatschulgebühren Internat Schulbeitrag Schule bezahlen Privatschule bezahlen") },
            { "aus_essenkita", Normalize("Schulessen Kitaessen Essengeld Mensa Verpflegung Kindergarten Essen im Kindergarten Essen in Schule Mittagessengeld") },
            { "aus_schulm",    Normalize("Schulhefte Schulbücher Schulranzen Stifte Lernmaterial Kopiergeld Schulsachen Hefte Bücher für Schule Federtasche") },
            { "aus_klassenf",  Normalize("Schulausflug Klassenreise Wandertag Schullandheim Schulreise Ausflug mit Klasse Klassenfahrt bezahlen") },
            { "aus_nachhilfe", Normalize("Lernförderung Schülerhilfe Studienkreis Nachhilfestunden Hilfe beim Lernen Lernhilfe Nachhilfelehrer") },
            { "aus_hobbykid",  Normalize("Musikunterricht Fußballverein Sportverein Kinder Klavier Gitarrenunterricht Kind spielt Fußball Kinder Sport Musik lernen Instrument lernen") },
            { "aus_kidkleid",  Normalize("Kinderkleidung Kinderschuhe Babykleidung Kindersachen Klamotten für Kinder Kindersachen neue Schuhe fürs Kind") },
            { "aus_baby",      Normalize("Babysitting Kinderbetreuung Nanny Betreuungskosten jemand passt aufs Kind auf Kinder hüten") },
            { "aus_taschen",   Normalize("Taschengeldzahlung Geld Kinder Geld fürs Kind Geld für Kinder jede Woche") },
            { "aus_uh_kind",   Normalize("Alimente Kindesunterhalt Unterhaltszahlung Jugendamt Geld an Kinder Unterhalt zahlen Kinder leben woanders") },
            { "aus_futter",    Normalize("Tierfutter Hundefutter Katzenfutter Katzenstreu Zoohandlung Fressnapf Zooplus Essen für Hund Essen für Katze Tieressen Tierzubehör") },
            { "aus_tierarzt",  Normalize("Tierklinik Tierbehandlung Impfung Kastration Wurmkur Hund krank Katze krank Tier behandeln lassen Tierarztrechnung") },
            { "aus_tierkv",    Normalize("Tier OP Versicherung Hundekrankenversicherung Katzenkrankenversicherung Hund krank versichert Katze krank versichert Tieroperation absichern") },
            { "aus_hundest",   Normalize("Hund anmelden Hundesteuerbescheid Steuer für Hund Hundemarke") },
            { "aus_tierpfl",   Normalize("Hundetrainer Hundesalon Hundefriseur Tierpflege Hund erziehen Fell schneiden Hund waschen") },
            { "aus_fortb",     Normalize("Schulung Seminar Kurs Umschulung VHS Volkshochschule etwas dazulernen beruflich lernen Kursgebühren Lehrgang") },
            { "aus_buecher",   Normalize("Buch Lehrbuch Fachbuch E-Book Literatur Bücher kaufen Buch fürs Lernen Fachbücher") },
            { "aus_arbeitsm",  Normalize("Arbeitskleidung Sicherheitsschuhe Werkzeug Berufsbedarf Sachen für Arbeit Arbeitszeug Arbeitsschuhe Werkzeug kaufen") },
            { "aus_kammer",    Normalize("IHK Handwerkskammer HWK Ärztekammer Berufsverband Pflichtbeitrag für Beruf Kammer bezahlen") },
            { "aus_gewerk",    Normalize("Verdi ver.di IG Metall IG BCE Gewerkschaft Geld für Gewerkschaft Mitgliedsbeitrag Gewerkschaft") },
            { "aus_studi",     Normalize("Universität Hochschule Uni Studium Semestergebühren Studentenwerk Studieren bezahlen Geld für Uni Studiumskosten") },
            { "aus_hobby",     Normalize("Sportverein Verein Hobby Angeln Gaming Handarbeit Vereinsbeitrag Freizeitbeschäftigung Verein bezahlen Sportbeitrag Basteln Zocken") },
            { "aus_event",     Normalize("Kinokarte Theaterkarte Konzertticket Eintritt Festival Veranstaltung ausgehen Kino gehen Konzert besuchen Eintrittsgeld") },
            { "aus_rest",      Normalize("Gaststätte Restaurant Cafe Café Bar Kneipe Essen gehen essen gehen Kaffee trinken gehen Kneipenbesuch Restaurantbesuch") },
            { "aus_urlaub",    Normalize("Ferien Hotel Flug Reise Ferienwohnung Camping Reisekasse Ferien machen verreisen Urlaub sparen Reisegeld") },
            { "aus_geschenk",  Normalize("Geburtstagsgeschenk Weihnachtsgeschenk Hochzeit Geschenk Geschenke kaufen Geburtstage Weihnachten Hochzeit schenken") },
            { "aus_spenden",   Normalize("Hilfsorganisation Tierschutz Vereinsspende Wohltätigkeit Spende Geld spenden anderen helfen Geld verschenken guter Zweck") },
            { "aus_kirche",    Normalize("Kirchenbeitrag Gemeindebeitrag Kirchgeld Geld für Kirche Kirchenbeitrag bezahlen") },
            { "aus_lotto",     Normalize("Lotto Eurojackpot Rubbellos Sportwetten Casino Spielhalle Glücksspiel Lottoschein wetten zocken Glücksspiel Spielautomat Wettbüro") },
            { "aus_uh_ehe",    Normalize("Alimente Scheidung Ehegattenunterhalt Trennungsunterhalt Geld an Exfrau Exmann Unterhalt zahlen nach Trennung") },
            { "aus_kred1",     Normalize("Darlehen Kredit Tilgung Bankrate Ratenkredit Kreditrückzahlung Schulden abbezahlen Schulden abzahlen Kredit abstottern Rate Bank") },
            { "aus_kred2",     Normalize("Darlehen Kredit Tilgung Bankrate Ratenkredit Kreditrückzahlung Schulden abbezahlen Schulden abzahlen Kredit abstottern Rate Bank") },
            { "aus_ratenkauf", Normalize("Klarna PayPal Ratenzahlung Otto Versandhaus Möbelrate Kauf auf Raten abstottern auf Raten kaufen Möbel abbezahlen Fernseher abbezahlen später bezahlen") },
            { "aus_handyfin",  Normalize("Handyrate Smartphone Raten Gerätefinanzierung iPhone Samsung Handy abbezahlen Handy abstottern Smartphone finanzieren") },
            { "aus_privat",    Normalize("Geld geliehen Familie Freunde Schulden zurückzahlen Privatkredit Geld zurückgeben geliehenes Geld zurückzahlen Schulden bei Freunden") },
            { "aus_kaut_dar",  Normalize("Kaution Mietkaution Jobcenter Darlehensrückzahlung Kaution abstottern Kaution zurückzahlen") },
            { "aus_dispo",     Normalize("Dispozinsen Sollzinsen Konto im Minus Überziehungszinsen Konto überzogen Konto Minus Bankzinsen Dispo bezahlen") },
            { "aus_pfaend",    Normalize("Lohnpfändung Kontopfändung Gehaltspfändung Pfändung Geld wird gepfändet vom Lohn einbehalten Pfändung bezahlen") },
            { "aus_inkasso",   Normalize("Inkassobüro Schuldenrate Forderung Ratenvereinbarung Schulden beim Inkasso Inkassobriefe Inkasso bezahlen") },
            { "aus_konto",     Normalize("Bankgebühren Kontogebühr Girokonto Pfändungsschutzkonto P Konto Geld für Konto Bankkosten Konto kostet") },
            { "aus_kreditk",   Normalize("Kreditkartengebühr Visa Mastercard American Express Amex Geld für Kreditkarte Karte Jahresgebühr") },
            { "aus_schliess",  Normalize("Bankschließfach Tresorfach Bankfach Fach bei Bank Wertsachen aufbewahren") },
            { "aus_steuerb",   Normalize("Steuerberatung Steuererklärung Lohnsteuerhilfeverein Steuer machen lassen Hilfe Steuererklärung") },
            { "aus_anwalt",    Normalize("Anwaltskosten Rechtsberatung Notarkosten Anwalt bezahlen Anwaltsrechnung Notar bezahlen") },
            { "aus_notfall",   Normalize("Notgroschen Reserve Rücklage Sicherheitspolster Geld für schlechte Zeiten Notreserve Geld auf die Seite legen") },
            { "aus_anschaff",  Normalize("Sparziel Anschaffungssparen neues Auto Waschmaschine Möbel sparen für etwas sparen Geld für neue Sachen zurücklegen") },
            { "aus_av",        Normalize("ETF Sparplan Fondssparplan Aktien Altersvorsorgesparen Geld fürs Alter sparen für später Rentensparen") },
            { "aus_sparkid",   Normalize("Kindersparbuch Juniordepot Kindersparplan Ausbildung sparen Geld fürs Kind sparen für Kinder zurücklegen") },
            { "aus_bauspar",   Normalize("Bausparen Bausparkasse Schwäbisch Hall LBS Wüstenrot für Haus sparen für Wohnung sparen Bausparrate") },
            { "aus_vl",        Normalize("VWL VL Sparen vermögenswirksam Eigenbeitrag selbst zum Sparen dazuzahlen eigener Sparanteil") },
            { "aus_sonst1",    Normalize("weitere Ausgaben sonstige Kosten andere Kosten Geld für andere Sachen") },
            { "aus_sonst2",    Normalize("weitere Ausgaben sonstige Kosten andere Kosten Geld für andere Sachen") },
            { "aus_sonst3",    Normalize("weitere Ausgaben sonstige Kosten andere Kosten Geld für andere Sachen") },
        };
    }
}
