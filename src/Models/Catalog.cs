/*
 * Builds the default budget plan as a fresh tree of plain data: CatalogGroup objects hold ordered
 * CatalogSubGroup lists, which hold CatalogPosition entries created through the P helper. Build is
 * the only public method of Catalog, and it creates every object anew on each call. A caller may
 * therefore edit or reorder the result without changing what the next call returns. There are two
 * groups, income under Code A and expenses under Code B, told apart by their GroupKind. The three
 * data classes carry no logic and only describe the structure that Build fills, with every
 * position priced in EUR.
 */
using System.Collections.Generic;

namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>
    /// Default household budget plan: one income group and one expense group,
    /// each with its sub-groups and positions.
    /// </summary>
    public static class Catalog
    {
        /// <summary>
        /// Returns the whole default catalog in list order: group A before group B, matching their
        /// SortOrder 1 and 2. Within each group the sub-groups are numbered from 1 upward in the
        /// same order as they appear in the list. Nothing is read from outside, since the content
        /// is fixed literal data, so every call yields an equal tree. Labels are German text for
        /// display, while the FieldKey values are short ASCII identifiers without umlauts, such as
        /// aus_tuev or ein_ueberstd.
        /// </summary>
        public static List<CatalogGroup> Build()
        {
            // A new list and new objects are built on every call rather than kept in a static
            // field, so no caller shares another caller's copy. The cost is one allocation of the
            // full tree per call, which here is two groups and twenty sub-groups.
            return new List<CatalogGroup>
            {
                new CatalogGroup
                {
                    // This is the income group. Kind is set explicitly to GroupKind.Einnahmen, so
                    // the income side is carried by a value rather than by the letter in Code or
                    // the German Name. SortOrder 1 places it ahead of the expense group, which has
                    // SortOrder 2. Its five sub-groups, A.1 to A.5, follow.
                    Code = "A", Name = "Einnahmen", Kind = GroupKind.Einnahmen, SortOrder = 1,
                    SubGroups = new List<CatalogSubGroup>
                    {
                        new CatalogSubGroup
                        {
                            // Sub-group codes extend the group code with a dot and a running
                            // number, here A.1, and SortOrder repeats that number. Both start at 1
                            // inside each group, so A.1 and B.1 share SortOrder 1; the number
                            // orders only siblings of one group. The positions inside keep the
                            // order of this list, because CatalogPosition has no SortOrder of its
                            // own.
                            Code = "A.1", Name = "Erwerbseinkommen", SortOrder = 1,
                            Positions = new List<CatalogPosition>
                            {
                                P("ein_lohn_p1", "Nettolohn / -gehalt Person 1"),
                                P("ein_lohn_p2", "Nettolohn / -gehalt Person 2"),
                                P("ein_selbst", "Einkommen Selbstständigkeit (netto, Monat)"),
                                P("ein_zulagen", "Zulagen (Schicht-/Gefahren-/Nacht-)"),
                                P("ein_ueberstd", "Überstundenvergütung"),
                                P("ein_provision", "Provisionen / Boni (Monat)"),
                                P("ein_weihnacht", "Weihnachtsgeld"),
                                P("ein_urlaubsg", "Urlaubsgeld"),
                                P("ein_vl_ag", "Vermögenswirksame Leistungen vom AG (Anteil)")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "A.2", Name = "Sozial- und Transferleistungen", SortOrder = 2,
                            Positions = new List<CatalogPosition>
                            {
                                P("ein_buergerg", "Bürgergeld (SGB II)"),
                                P("ein_sozhilfe", "Sozialhilfe / Grundsicherung (SGB XII)"),
                                P("ein_alg1", "Arbeitslosengeld I"),
                                P("ein_krankeng", "Krankengeld"),
                                P("ein_uegeld", "Übergangsgeld / Verletztengeld"),
                                P("ein_eltgeld", "Mutterschafts- / Elterngeld"),
                                P("ein_pflege", "Pflegegeld"),
                                P("ein_bafoeg", "BAföG / Berufsausbildungsbeihilfe"),
                                P("ein_wohngeld", "Wohngeld"),
                                P("ein_heizzu", "Heizkostenzuschuss")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "A.3", Name = "Kindbezogene Leistungen", SortOrder = 3,
                            Positions = new List<CatalogPosition>
                            {
                                P("ein_kg", "Kindergeld"),
                                P("ein_kiz", "Kinderzuschlag (KiZ)"),
                                P("ein_uh_kind", "Unterhaltszahlungen für Kinder"),
                                P("ein_uvg", "Unterhaltsvorschuss (UVG)"),
                                P("ein_waisenr", "Waisen- / Halbwaisenrente"),
                                P("ein_but", "Leistungen Bildung & Teilhabe (BuT)")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "A.4", Name = "Renten und Versorgungsbezüge", SortOrder = 4,
                            Positions = new List<CatalogPosition>
                            {
                                P("ein_rente_ges", "Gesetzliche Rente"),
                                P("ein_rente_bav", "Betriebsrente"),
                                P("ein_rente_priv", "Private Rente (Riester / Rürup / sonstige)"),
                                P("ein_witwen", "Witwen-/Witwerrente"),
                                P("ein_em", "Erwerbsminderungsrente"),
                                P("ein_unfall", "Unfallrente / BU-Rente")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "A.5", Name = "Sonstige Einnahmen", SortOrder = 5,
                            Positions = new List<CatalogPosition>
                            {
                                P("ein_uh_ehe", "Trennungs- / Ehegattenunterhalt"),
                                P("ein_miete", "Mieteinnahmen (netto)"),
                                P("ein_kapital", "Kapitalerträge (Zinsen / Dividenden)"),
                                P("ein_steuer", "Steuererstattung"),
                                P("ein_neben", "Trinkgelder / Nebentätigkeit"),
                                P("ein_geschenke", "Regelmäßige Geldgeschenke / Unterstützung"),
                                P("ein_sonst1", "Sonstiges 1"),
                                P("ein_sonst2", "Sonstiges 2")
                            }
                        }
                    }
                },

                new CatalogGroup
                {
                    Code = "B", Name = "Ausgaben", Kind = GroupKind.Ausgaben, SortOrder = 2,
                    SubGroups = new List<CatalogSubGroup>
                    {
                        new CatalogSubGroup
                        {
                            // The expense side starts here with B.1, and its fifteen sub-groups
                            // run to B.15. Keys in this group use the aus_ prefix while income
                            // keys use ein_. This keeps apart pairs that name the same subject,
                            // such as ein_uh_kind and aus_uh_kind, or ein_uh_ehe and aus_uh_ehe,
                            // which are separate positions: one is received and one is paid.
                            Code = "B.1", Name = "Wohnen", SortOrder = 1,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_kalt", "Kaltmiete"),
                                P("aus_nk", "Nebenkosten (Vorauszahlung)"),
                                P("aus_heiz_va", "Heizkostenvorauszahlung"),
                                P("aus_garage", "Garage / Stellplatzmiete"),
                                P("aus_hausgeld", "Hausgeld (bei Wohneigentum)"),
                                P("aus_grundst", "Grundsteuer"),
                                P("aus_wgv", "Wohngebäudeversicherung"),
                                P("aus_hausrat", "Hausratversicherung"),
                                P("aus_schorn", "Schornsteinfeger / Wartung"),
                                P("aus_inst", "Instandhaltungs-Rücklage")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.2", Name = "Energie / Wasser / Entsorgung", SortOrder = 2,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_strom", "Stromkosten (Abschlag)"),
                                P("aus_gas", "Gas (Abschlag, falls separat)"),
                                P("aus_oel", "Heizöl / Pellets"),
                                P("aus_fw", "Fernwärme (Abschlag, falls separat)"),
                                P("aus_wasser", "Wasser / Abwasser (falls separat)"),
                                P("aus_muell", "Müllgebühren (falls separat)")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.3", Name = "Telekommunikation / Medien", SortOrder = 3,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_dsl", "Festnetz / Internet (DSL/Kabel/Glasfaser)"),
                                P("aus_mob_p1", "Mobilfunk Person 1"),
                                P("aus_mob_p2", "Mobilfunk Person 2"),
                                P("aus_mob_kid", "Mobilfunk Kinder"),
                                P("aus_gez", "Rundfunkbeitrag (GEZ)"),
                                P("aus_streaming", "Streaming-Dienste"),
                                P("aus_zeitung", "Zeitungen / Zeitschriften / Abos")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.4", Name = "Mobilität / Verkehr", SortOrder = 4,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_kfzv", "Kfz-Versicherung"),
                                P("aus_kfzst", "Kfz-Steuer"),
                                P("aus_sprit", "Kraftstoff / Tanken"),
                                P("aus_wartung", "Wartung / Inspektion"),
                                P("aus_tuev", "TÜV / HU / AU"),
                                P("aus_kfzrep", "Reparaturen-Rücklage"),
                                P("aus_kfzleas", "Leasing- / Finanzierungsrate Kfz"),
                                P("aus_oepnv", "ÖPNV / Monatskarte / Deutschlandticket"),
                                P("aus_bahn", "Bahn / Fernverkehr / BahnCard"),
                                P("aus_park", "Parkgebühren / Maut")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.5", Name = "Versicherungen (privat)", SortOrder = 5,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_kv", "Krankenversicherung (freiwillig/privat)"),
                                P("aus_pv", "Pflegeversicherung (privat)"),
                                P("aus_kvz", "Krankenzusatzversicherung"),
                                P("aus_hpf", "Private Haftpflichtversicherung"),
                                P("aus_tierhpf", "Tierhalter-Haftpflicht"),
                                P("aus_rsv", "Rechtsschutzversicherung"),
                                P("aus_uv", "Unfallversicherung"),
                                P("aus_buv", "Berufsunfähigkeitsversicherung"),
                                P("aus_lv", "Risiko- / Kapitallebensversicherung"),
                                P("aus_sterbev", "Sterbegeldversicherung"),
                                P("aus_riester", "Private Rentenvers. / Riester / Rürup"),
                                P("aus_reisev", "Reise- / Auslandskrankenvers.")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.6", Name = "Lebenshaltung / Haushalt", SortOrder = 6,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_lebensm", "Lebensmittel / Getränke"),
                                P("aus_drog", "Drogerie / Hygieneartikel"),
                                P("aus_putz", "Reinigungs- / Waschmittel"),
                                P("aus_tabak", "Tabakwaren / Alkohol"),
                                P("aus_friseur", "Friseur / Körperpflege (Dienstleistung)"),
                                P("aus_kleid", "Bekleidung / Schuhe (Rücklage)"),
                                P("aus_waesche", "Wäscherei / chemische Reinigung"),
                                P("aus_essenaus", "Essen außer Haus / Lieferdienste"),
                                P("aus_haushalt", "Haushaltswaren / Geschirr / Kleinmöbel")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.7", Name = "Gesundheit", SortOrder = 7,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_zuzahl", "Zuzahlungen / Eigenanteile Apotheke"),
                                P("aus_medi", "Medikamente (rezeptfrei)"),
                                P("aus_brille", "Brille / Kontaktlinsen (Rücklage)"),
                                P("aus_zahn", "Zahnarzt – Eigenanteil / Rücklage"),
                                P("aus_heilpr", "Heilpraktiker / Therapie"),
                                P("aus_physio", "Physiotherapie / Heilmittel"),
                                P("aus_fitness", "Fitness / Sportstudio")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.8", Name = "Kinder", SortOrder = 8,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_kita", "Kita / Krippe / Hort / Tagesmutter"),
                                P("aus_schule", "Schulgeld / Privatschule"),
                                P("aus_essenkita", "Mittagessen Schule / Kita"),
                                P("aus_schulm", "Schulmaterial / Lernmittel"),
                                P("aus_klassenf", "Klassenfahrten / Ausflüge (Rücklage)"),
                                P("aus_nachhilfe", "Nachhilfe"),
                                P("aus_hobbykid", "Hobbys / Verein / Musikschule"),
                                P("aus_kidkleid", "Kinderbekleidung (Rücklage)"),
                                P("aus_baby", "Babysitter / Betreuung"),
                                P("aus_taschen", "Taschengeld"),
                                P("aus_uh_kind", "Unterhalt an Kinder (außerhalb HH)")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.9", Name = "Haustiere", SortOrder = 9,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_futter", "Futter / Tierbedarf"),
                                P("aus_tierarzt", "Tierarzt / Medikamente (Rücklage)"),
                                P("aus_tierkv", "Tierkrankenversicherung"),
                                P("aus_hundest", "Hundesteuer"),
                                P("aus_tierpfl", "Pflege / Hundeschule")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.10", Name = "Bildung / Beruf", SortOrder = 10,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_fortb", "Fortbildung / Weiterbildung"),
                                P("aus_buecher", "Fachliteratur / Bücher"),
                                P("aus_arbeitsm", "Berufsbekleidung / Arbeitsmittel"),
                                P("aus_kammer", "Berufsverbands- / Kammerbeitrag"),
                                P("aus_gewerk", "Gewerkschaftsbeitrag"),
                                P("aus_studi", "Studiengebühren / Semesterbeitrag")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.11", Name = "Freizeit / Persönliches", SortOrder = 11,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_hobby", "Hobbys / Vereinsbeiträge"),
                                P("aus_event", "Kino / Theater / Konzerte / Events"),
                                P("aus_rest", "Restaurants / Cafés / Bars"),
                                P("aus_urlaub", "Urlaub / Reisen (Rücklage)"),
                                P("aus_geschenk", "Geschenke"),
                                P("aus_spenden", "Spenden / Mitgliedsbeiträge"),
                                P("aus_kirche", "Kirchensteuer / Kirchgeld (falls separat)"),
                                P("aus_lotto", "Lotterie / Glücksspiel")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.12", Name = "Verbindlichkeiten", SortOrder = 12,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_uh_ehe", "Trennungs- / Ehegattenunterhalt (Zahlung)"),
                                P("aus_kred1", "Kreditrate Konsumentenkredit 1"),
                                P("aus_kred2", "Kreditrate Konsumentenkredit 2"),
                                P("aus_ratenkauf", "Ratenkauf Möbel / Elektro / Versandhandel"),
                                P("aus_handyfin", "Handy-/Geräte-Finanzierung"),
                                P("aus_privat", "Privatdarlehen (Tilgung an Angehörige)"),
                                P("aus_kaut_dar", "Mietkautionsdarlehen Jobcenter"),
                                P("aus_dispo", "Dispositionszinsen / Kontoüberziehung"),
                                P("aus_pfaend", "Pfändungsbetrag (laufende Pfändung)"),
                                P("aus_inkasso", "Inkasso-Ratenzahlung")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.13", Name = "Finanzdienstleistungen", SortOrder = 13,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_konto", "Kontoführungsgebühren / P-Konto-Entgelt"),
                                P("aus_kreditk", "Kreditkarten-Jahresgebühr"),
                                P("aus_schliess", "Schließfachgebühr"),
                                P("aus_steuerb", "Steuerberater / Lohnsteuerhilfe"),
                                P("aus_anwalt", "Rechtsanwalt / Notar (laufend)")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.14", Name = "Rücklagen / Sparen", SortOrder = 14,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_notfall", "Notfall-Rücklage"),
                                P("aus_anschaff", "Sparen für Anschaffungen"),
                                P("aus_av", "Sparen Altersvorsorge (frei)"),
                                P("aus_sparkid", "Sparen für Kinder"),
                                P("aus_bauspar", "Bausparvertrag-Beitrag"),
                                P("aus_vl", "VL-Eigenanteil")
                            }
                        },
                        new CatalogSubGroup
                        {
                            Code = "B.15", Name = "Sonstige Ausgaben", SortOrder = 15,
                            Positions = new List<CatalogPosition>
                            {
                                P("aus_sonst1", "Sonstiges 1"),
                                P("aus_sonst2", "Sonstiges 2"),
                                P("aus_sonst3", "Sonstiges 3")
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Shorthand that turns one key and one label into a CatalogPosition, keeping each line of
        /// Build short. The unit parameter defaults to EUR, and no call in Build passes another
        /// value, so every position in the catalog comes out with Unit EUR. Key and label are
        /// passed through unchanged; nothing here trims, checks or deduplicates them. The literal
        /// list in Build alone decides that each FieldKey occurs exactly once.
        /// </summary>
        private static CatalogPosition P(string key, string label, string unit = "EUR")
        {
            // Only these three properties are set, and the object has no further state. Each call
            // yields a distinct instance, so two positions never share one object even when their
            // labels match, as the two Sonstiges 1 entries in A.5 and B.15 do.
            return new CatalogPosition { FieldKey = key, Label = label, Unit = unit };
        }
    }

    // One top-level category with its sub-groups, as defined in the default catalog.
    public class CatalogGroup
    {
        /// <summary>
        /// Short group code, A for income and B for expenses in the default catalog. Sub-group
        /// codes repeat it as their prefix, for example B.4 under B.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// German display name of the group, Einnahmen or Ausgaben here.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Whether the group holds income or expenses. Build gives the two groups
        /// GroupKind.Einnahmen and GroupKind.Ausgaben, and this value, not the code letter, carries
        /// the distinction.
        /// </summary>
        public GroupKind Kind { get; set; }
        /// <summary>
        /// Place among the top-level groups: 1 for income and 2 for expenses, matching their order
        /// in the list that Build returns.
        /// </summary>
        public int SortOrder { get; set; }
        /// <summary>
        /// Ordered child sub-groups. The property has no initialiser, so a CatalogGroup made
        /// outside Build holds null here until a list is assigned; Build always assigns one.
        /// </summary>
        public List<CatalogSubGroup> SubGroups { get; set; }
    }

    /// <summary>
    /// Second level of the catalog: a named block of positions inside one group. It holds no
    /// reference back to its parent, so the parent is known only from the SubGroups list it sits in
    /// or from the prefix of its Code.
    /// </summary>
    public class CatalogSubGroup
    {
        /// <summary>
        /// Parent code, a dot and a running number, for example A.3 or B.12.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// German display name, for example Wohnen for B.1.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Running number within the parent group, equal to the number after the dot in Code.
        /// Ordering needs this integer rather than the code text. Compared as strings, B.10 sorts
        /// between B.1 and B.2, while SortOrder 10 places it after B.9, which has SortOrder 9.
        /// </summary>
        public int SortOrder { get; set; }
        /// <summary>
        /// Positions in display order. CatalogPosition has no order field, so the index in this
        /// list is the only order information. Like SubGroups, the list is null unless it is
        /// assigned.
        /// </summary>
        public List<CatalogPosition> Positions { get; set; }
    }

    /// <summary>
    /// Leaf of the catalog: one budget line with a key, a display label and a unit. It holds no
    /// amount and no order, only descriptive text.
    /// </summary>
    public class CatalogPosition
    {
        /// <summary>
        /// Short identifier such as ein_kg or aus_kfzst. In the default catalog each key occurs
        /// once across both groups, and the prefix ein_ or aus_ matches the group the position sits
        /// in, so the key alone tells the side.
        /// </summary>
        public string FieldKey { get; set; }
        /// <summary>
        /// German text shown for the position. Labels are not unique: Sonstiges 1 and Sonstiges 2
        /// appear in both A.5 and B.15, so only FieldKey tells those lines apart.
        /// </summary>
        public string Label { get; set; }
        /// <summary>
        /// Unit of the amount. In this file only the P helper sets it, and through its default
        /// every catalog position reads EUR.
        /// </summary>
        public string Unit { get; set; }
    }
}
