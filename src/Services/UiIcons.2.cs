/*
 * Supplies small vector icons for buttons, plus an attached property, Symbol, through which an
 * element can carry one. ForCaption picks an icon from a button's German caption text and returns
 * null when no icon fits. Each icon is a path string parsed once into a frozen Geometry held in a
 * static property, and that one instance is shared by every caller.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BelbeZa.Haushaltsplan.Services;

public static class UiIcons
{
    /// <summary>
    /// The default is null, meaning no icon, and the metadata sets no layout or render flags.
    /// </summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.RegisterAttached(
        "Symbol", typeof(Geometry), typeof(UiIcons), new FrameworkPropertyMetadata(null));

    public static Geometry? GetSymbol(DependencyObject target) => (Geometry?)target.GetValue(SymbolProperty);
    public static void SetSymbol(DependencyObject target, Geometry? value) => target.SetValue(SymbolProperty, value);

    /// <summary>
    /// Parses WPF path markup. Freezing makes the geometry read-only and usable from any thread,
    /// which suits sharing one instance per icon.
    /// </summary>
    private static Geometry Shape(string path)
    {
        var geometry = Geometry.Parse(path);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// A null or blank caption trims to empty and yields null. Comparisons are ordinal and
    /// case-sensitive, and the prefix checks run before the exact matches, so "Speichern unter"
    /// gets Save and "Hilfe anzeigen" gets Help.
    /// </summary>
    public static Geometry? ForCaption(string? caption)
    {
        var text = (caption ?? "").Trim();
        if (text.StartsWith("Speichern", StringComparison.Ordinal) ||
            text.IndexOf("als Datei speichern", StringComparison.Ordinal) >= 0) return Save;
        if (text.StartsWith("Hilfe", StringComparison.Ordinal)) return Help;
        if (text.StartsWith("Schließen", StringComparison.Ordinal) || text == "Abbrechen") return Close;
        if (text.StartsWith("Persönliche Daten", StringComparison.Ordinal)) return User;
        if (text.StartsWith("Lizenzdatei importieren", StringComparison.Ordinal)) return Import;
        // The remaining captions must match exactly after trimming.
        switch (text)
        {
            case "Freischaltnummer anfordern": return Send;
            case "Aktualisieren": return Refresh;
            case "Vorschau": return Preview;
            case "Drucken": return Print;
            case "PDF": return Pdf;
            case "Excel": return Table;
            case "Herunterladen": return Download;
            case "Installation starten": return Settings;
            case "Verwerfen": return Undo;
            case "Anlegen": return Add;
            case "Übernehmen": return Check;
            case "Alle": return SelectAll;
            case "Keine": return SelectNone;
            default: return null;
        }
    }

    /// <summary>
    /// Coordinates stay between 1 and 15, so each icon fits a 16-unit square. M starts a figure, L
    /// draws lines, A draws arcs, C draws curves and Z closes the figure.
    /// </summary>
    public static Geometry File { get; } = Shape("M3,1 L9,1 13,5 13,15 3,15 Z M9,1 L9,5 13,5 M5,8 L11,8 M5,11 L10,11");
    public static Geometry Save { get; } = Shape("M2,1 L12,1 15,4 15,15 1,15 1,1 Z M4,1 L4,6 11,6 11,1 M4,15 L4,10 12,10 12,15 M9,2 L9,5");
    public static Geometry Backup { get; } = Shape("M1,3 L6,3 8,5 15,5 15,14 1,14 Z M8,12 L8,7 M5,10 L8,7 11,10");
    public static Geometry Restore { get; } = Shape("M1,3 L6,3 8,5 15,5 15,14 1,14 Z M8,7 L8,12 M5,9 L8,12 11,9");
    public static Geometry Exit { get; } = Shape("M7,2 L2,2 2,14 7,14 M6,8 L15,8 M11,4 L15,8 11,12");
    public static Geometry Chart { get; } = Shape("M1,1 L1,15 15,15 M4,12 L4,8 6,8 6,12 Z M8,12 L8,4 10,4 10,12 Z M12,12 L12,1 14,1 14,12 Z");
    public static Geometry Calendar { get; } = Shape("M2,3 L14,3 14,15 2,15 Z M2,6 L14,6 M5,1 L5,4 M11,1 L11,4 M5,9 L7,9 M9,9 L11,9 M5,12 L7,12");
    public static Geometry Settings { get; } = Shape("M1,4 L5,4 M9,4 L15,4 M5,2 L9,2 9,6 5,6 Z M1,12 L8,12 M12,12 L15,12 M8,10 L12,10 12,14 8,14 Z");
    /// <summary>
    /// Two half arcs of radius 3 together draw the head circle.
    /// </summary>
    public static Geometry User { get; } = Shape("M11,4 A3,3 0 1 1 5,4 A3,3 0 1 1 11,4 M2,15 L2,13 C2,8 14,8 14,13 L14,15");
    public static Geometry Key { get; } = Shape("M8,5 A3,3 0 1 1 2,5 A3,3 0 1 1 8,5 M8,5 L15,5 15,8 M12,5 L12,8");
    public static Geometry Refresh { get; } = Shape("M13,5 A6,6 0 0 0 2,5 M13,1 L13,5 9,5 M3,11 A6,6 0 0 0 14,11 M3,15 L3,11 7,11");
    public static Geometry Folder { get; } = Shape("M1,13 L1,3 6,3 8,5 14,5 14,7 M1,13 L4,7 15,7 12,13 Z");
    public static Geometry Help { get; } = Shape("M15,8 A7,7 0 1 1 1,8 A7,7 0 1 1 15,8 M5,5 C5,2 11,2 11,5 C11,7 8,7 8,9 M8,11 L8,12");
    public static Geometry Info { get; } = Shape("M15,8 A7,7 0 1 1 1,8 A7,7 0 1 1 15,8 M8,4 L8,5 M8,7 L8,12");
    public static Geometry Copy { get; } = Shape("M5,4 L14,4 14,15 5,15 Z M11,4 L11,1 2,1 2,12 5,12");
    public static Geometry Undo { get; } = Shape("M5,3 L1,7 5,11 M1,7 L10,7 C16,7 16,14 10,14");
    public static Geometry Close { get; } = Shape("M3,3 L13,13 M13,3 L3,13");
    public static Geometry Check { get; } = Shape("M2,8 L6,12 14,3");
    public static Geometry Add { get; } = Shape("M8,2 L8,14 M2,8 L14,8");
    public static Geometry Preview { get; } = Shape("M11,6 A5,5 0 1 1 1,6 A5,5 0 1 1 11,6 M10,10 L15,15");
    public static Geometry Print { get; } = Shape("M4,5 L4,1 12,1 12,5 M4,12 L1,12 1,5 15,5 15,12 12,12 M4,9 L12,9 12,15 4,15 Z M12,7 L13,7");
    public static Geometry Pdf { get; } = Shape("M3,1 L9,1 13,5 13,15 3,15 Z M9,1 L9,5 13,5 M5,12 C10,4 6,5 8,10 C15,13 10,9 5,12 Z");
    public static Geometry Table { get; } = Shape("M1,2 L15,2 15,14 1,14 Z M1,6 L15,6 M1,10 L15,10 M6,2 L6,14 M11,6 L11,14");
    public static Geometry Download { get; } = Shape("M8,1 L8,10 M4,6 L8,10 12,6 M2,11 L2,15 14,15 14,11");
    public static Geometry Send { get; } = Shape("M1,2 L15,8 1,14 4,8 Z M4,8 L15,8");
    public static Geometry Import { get; } = Shape("M8,1 L14,1 14,15 8,15 M1,8 L10,8 M6,4 L10,8 6,12");
    public static Geometry SelectAll { get; } = Shape("M1,1 L15,1 15,15 1,15 Z M4,8 L7,11 12,5");
    public static Geometry SelectNone { get; } = Shape("M1,1 L15,1 15,15 1,15 Z M4,8 L12,8");
}
