/*
 * Turns a ReportSnapshot into a flat list of positioned drawing primitives for a fixed 1000 by 530
 * canvas; drawing them is left to whoever consumes the list. Build appends, in list order, a white
 * background, a heading with a mode subtitle and two grey panels. For each of the two totals it
 * adds a colour key, label, amount, zero-axis tick and signed bar, then the balance line. It
 * finishes with either a two-slice pie with percentages or an explanation, and two footnotes.
 * Coordinates are absolute canvas units, and income and expense share one horizontal scale.
 */
using System;
using System.Collections.Generic;

namespace BelbeZa.Haushaltsplan.Services;

/// <summary>
/// Bars use a zero axis so income and expense remain directly comparable; the pie uses the
/// matching proportions. No budget rate or cash balance is implied.
/// </summary>
public sealed class ChartShape {
    /// <summary>
    /// As Build fills them, text shapes set X, Y, Text, FontSize and Bold, and rectangles set X, Y,
    /// Width, Height and Color. The tick line has Width 0 and Height 34, so it is vertical. Pies
    /// use the 204-unit bounding box plus StartAngle and SweepAngle in degrees.
    /// </summary>
    public ChartShapeKind Kind;
    public double X, Y, Width, Height, StartAngle, SweepAngle, FontSize = 16;
    public string Text = null!, Color = "#172B42";
    public bool Bold;
}

public static class ChartLayout {
    public const double Width = 1000, Height = 530;
    public const string IncomeColor = "#167C68", ExpenseColor = "#D56D26";

    public static List<ChartShape> Build(ReportSnapshot report) {
        var shapes = new List<ChartShape>();
        // Both helpers append to shapes, so the order of calls below is the order of the resulting
        // list.
        Action<double, double, string, double, bool> text = (x, y, t, size, bold) =>
            shapes.Add(new ChartShape { Kind = ChartShapeKind.Text, X = x, Y = y, Text = t, FontSize = size, Bold = bold });
        Action<double, double, double, double, string> rect = (x, y, w, h, c) =>
            shapes.Add(new ChartShape { Kind = ChartShapeKind.Rectangle, X = x, Y = y, Width = w, Height = h, Color = c });

        // The full-canvas background is first in the list, so a consumer painting in list order
        // draws everything else on top of it.
        rect(0, 0, Width, Height, "#FFFFFF");
        text(24, 18, "Kumulierte Einnahmen und Ausgaben", 24, true);
        text(24, 54, report.Mode == ReportMode.Abweichung
            ? "Abweichung im gewählten Zeitraum · positiv = günstiger"
            : "Summe im gewählten Zeitraum · " + (report.Mode == ReportMode.Plan ? "Planwerte" : "Istzahlungen"), 15, false);

        rect(24, 90, 460, 360, "#F3F6FA");
        rect(502, 90, 474, 360, "#F3F6FA");
        text(42, 108, "Balkendiagramm · EUR", 18, true);
        text(520, 108, "Kreisdiagramm · Anteile", 18, true);

        // Dynamic zero axis.
        decimal income = report.ChartIncome, expense = report.ChartExpense;
        // The scale always includes 0, so every bar starts at the axis. Example: income 3000 and
        // expense -500 give min -500 and max 3000. The span maps onto 44..460 and zero lands at 44
        // + 500/3500*416 ≈ 103.4. The income bar runs from there to 460 and the expense bar from
        // 44 to 103.4.
        decimal min = Math.Min(0, Math.Min(income, expense)), max = Math.Max(0, Math.Max(income, expense));
        // If both totals are 0, max - min would be zero and the decimal division would throw.
        // Setting max to 1 keeps the axis at x 44 and makes both bars zero wide.
        if (min == max) max = 1;
        Func<decimal, double> xScale = v => 44 + (double)((v - min) / (max - min)) * 416;
        double zero = xScale(0);
        var values = new[] { income, expense };
        var colors = new[] { IncomeColor, ExpenseColor };
        var labels = report.Mode == ReportMode.Abweichung
            ? new[] { "Einnahmen · Abweichung", "Ausgaben · Abweichung" }
            : new[] { "Einnahmen", "Ausgaben" };
        for (int i = 0; i < 2; i++) {
            double y = 155 + i * 108;
            rect(44, y + 3, 10, 10, colors[i]);
            text(63, y, labels[i], 16, true);
            text(44, y + 26, values[i].ToString("N2", Models.Money.German) + " €", 19, true);
            shapes.Add(new ChartShape { Kind = ChartShapeKind.Line, X = zero, Y = y + 55, Width = 0, Height = 34, Color = "#8491A1" });
            // The 0 label is capped at x 445 so it stays inside the panel when zero sits at the
            // right end, which happens when both values are 0 or less.
            text(Math.Min(zero, 445), y + 89, "0", 10, false);
            double barX = xScale(values[i]);
            // A negative value ends left of the axis, so the rectangle starts at the smaller of
            // axis and bar end and takes the absolute distance as its width.
            rect(Math.Min(zero, barX), y + 59, Math.Abs(barX - zero), 26, colors[i]);
        }
        text(44, 395, "Saldo" + (report.Mode == ReportMode.Abweichung ? "verbesserung" : "") + ": " +
             report.ChartBalance.ToString("N2", Models.Money.German) + " €", 18, true);

        // Share display is only valid for non-negative totals with a real sum.
        if (report.CanShowPie) {
            // Example: income 3000 and expense 1000 give a share of 0.75. The income slice sweeps
            // 270 degrees from -90, the expense slice starts at 180 and sweeps 90, and the labels
            // read 75,0 % and 25,0 %.
            double incomeShare = (double)(income / (income + expense));
            // A zero total adds no slice at all, so the other total alone fills the full 360
            // degrees.
            if (income > 0) shapes.Add(new ChartShape { Kind = ChartShapeKind.Pie, X = 521, Y = 160, Width = 204, Height = 204, StartAngle = -90, SweepAngle = incomeShare * 360, Color = IncomeColor });
            if (expense > 0) shapes.Add(new ChartShape { Kind = ChartShapeKind.Pie, X = 521, Y = 160, Width = 204, Height = 204, StartAngle = -90 + incomeShare * 360, SweepAngle = (1 - incomeShare) * 360, Color = ExpenseColor });
            for (int i = 0; i < 2; i++) {
                rect(749, 194 + i * 76, 12, 12, colors[i]);
                text(771, 191 + i * 76, labels[i], 16, true);
                text(749, 218 + i * 76, (values[i] / (income + expense) * 100).ToString("N1", Models.Money.German) + " %", 20, true);
            }
            text(520, 389, "Anteile an Einnahmen + Ausgaben.", 15, false);
            text(520, 413, "Kein Kontostand und keine Budgetquote.", 15, false);
        } else {
            text(521, 196, "Keine sinnvolle Kreisaufteilung", 18, true);
            // Variance mode always gets the bar explanation. In the other modes a negative total
            // is reported before the case where both totals are zero.
            string reason = report.Mode == ReportMode.Abweichung
                ? "Abweichungen werden als Balken dargestellt."
                : income < 0 || expense < 0 ? "Mindestens eine Gesamtsumme ist negativ." : "Im Zeitraum sind beide Gesamtsummen 0,00 €.";
            text(521, 235, reason, 15, false);
            text(521, 270, "Die Beträge links behalten ihr Vorzeichen.", 15, false);
        }

        // Two fixed footnotes close the list at y 470 and 499, near the bottom of the 530-unit
        // canvas.
        text(24, 470, "Alle Positionen des Profils im gewählten Zeitraum; Zwischensummen werden nicht doppelt gezählt.", 15, false);
        text(24, 499, "Fehlende Werte zählen als 0. Negative Beträge können Erstattungen oder Korrekturen sein.", 15, false);
        return shapes;
    }
}
