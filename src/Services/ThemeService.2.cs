/*
 * Replaces the application-wide brushes by resource key. Any theme other than "Dark" gives the
 * light palette, and any accent other than Green or Purple gives blue.
 */
using System.Windows;
using System.Windows.Media;

namespace BelbeZa.Haushaltsplan.Services;

public static class ThemeService
{
    public static void Apply(string theme, string accent)
    {
        var dark = theme == "Dark";
        Set("BackgroundBrush", dark ? "#17202D" : "#F2F6FB");
        Set("CardBrush", dark ? "#212E40" : "#FFFFFF");
        Set("TextBrush", dark ? "#F1F5FB" : "#17283C");
        Set("MutedBrush", dark ? "#B8C8DC" : "#53657A");
        Set("BorderBrush", dark ? "#3C4E66" : "#D5E0EC");
        Set("SoftBrush", dark ? "#314C69" : "#E6F1FC");
        Set("AccentBrush", accent == "Green" ? "#197A62" : accent == "Purple" ? "#7355AF" : "#1870B8");
    }
    private static void Set(string key, string color) => Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
}
