using System.Globalization;
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.Services;

/// <summary>
/// WPF converter that compares one entry of a decimal list with the entry before it. It returns a
/// trend arrow, or, when ShowDetails is set, a sentence with the change and both amounts.
/// </summary>
public sealed class ReportTrendConverter : System.Windows.Data.IValueConverter
{
    public bool ShowDetails { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var index = System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
        // The binding parameter is the index. Index 0 has no predecessor, so it and out-of-range
        // indexes give an empty string.
        if (value is not IList<decimal> values || index < 1 || index >= values.Count) return string.Empty;
        var current = values[index]; var previous = values[index - 1];
        if (!ShowDetails) return current > previous ? "↗" : current < previous ? "↘" : "";
        var difference = current - previous;
        return "Zum vorherigen Zeitraum: " + (difference > 0 ? "+" : "") + difference.ToString("N2", Money.German) + " € (von " + previous.ToString("N2", Money.German) + " € auf " + current.ToString("N2", Money.German) + " €)";
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
