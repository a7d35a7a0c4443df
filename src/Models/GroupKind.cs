/*
 * Numbered from 1, so a default value of 0 matches no named kind.
 */
namespace BelbeZa.Haushaltsplan.Models
{
    public enum GroupKind { Einnahmen = 1, Ausgaben = 2, Zusammenfassung = 3 }
}
