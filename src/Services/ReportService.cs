/*
 * Condenses budget records into a table with one column per month or year and one line per
 * position, then adds category, income, expense and balance totals. Build fills a ReportSnapshot
 * whose values depend on the mode. Paginate then splits the snapshot into ReportPage blocks of
 * column and line ranges, which PrintService lays out one per sheet.
 */
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.Services;

public sealed class ReportLine
{
    public string Label { get; set; }
    public bool Summary { get; set; }
    public List<decimal> Values { get; set; } = new();
}
public sealed class ReportSnapshot
{
    public string Title { get; set; }
    public string Profile { get; set; }
    public string ModeLabel { get; set; }
    public ReportMode Mode { get; set; }
    public decimal ChartIncome { get; set; }
    public decimal ChartExpense { get; set; }
    /// <summary>
    /// In deviation mode both totals are already signed as savings against plan, so they are added
    /// rather than subtracted.
    /// </summary>
    public decimal ChartBalance => Mode == ReportMode.Abweichung ? ChartIncome + ChartExpense : ChartIncome - ChartExpense;
    /// <summary>
    /// A pie needs two non-negative parts with a positive sum.
    /// </summary>
    public bool CanShowPie => Mode != ReportMode.Abweichung && ChartIncome >= 0 && ChartExpense >= 0 && ChartIncome + ChartExpense > 0;
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string Caption => $"{Profile} · {From:MM/yyyy} – {To:MM/yyyy} · {ModeLabel}";
    public DateTime Created { get; set; } = DateTime.Now;
    public List<string> Columns { get; set; } = new();
    public List<ReportLine> Lines { get; set; } = new();
}
public sealed class ReportPage
{
    public ReportSnapshot Report { get; set; }
    public int ColumnStart { get; set; }
    public int ColumnCount { get; set; }
    public List<ReportLine> Lines { get; set; }
    public int Number { get; set; }
    public int TotalPages { get; set; }
}

public static class ReportService
{
    public static ReportSnapshot Build(string profile, List<ReportRecord> records, DateTime from, DateTime to, bool yearly, ReportMode mode)
    {
        // The range is inclusive at both ends.
        if (to < from) throw new InvalidOperationException("Das Bis-Datum darf nicht vor dem Von-Datum liegen.");
        records = records.Where(r => r.Month >= from && r.Month <= to).ToList();
        var report = new ReportSnapshot
        {
            Mode = mode,
            Title = yearly ? "Jahresauswertung" : "Monatsauswertung",
            Profile = profile,
            From = from,
            To = to,
            ModeLabel = mode == ReportMode.Plan ? "Plan: monatliche Anteile" : mode == ReportMode.Ist ? "Ist: erfasste Zahlungen" : "Abweichung: positiv = günstiger als geplant"
        };
        var periods = new List<DateTime>();
        // Yearly columns cover each calendar year the range touches, so 11/2023–02/2024 gives 2023
        // and 2024. Monthly columns step from `from` one month at a time and match only records
        // whose Month equals that step exactly.
        if (yearly) for (var year = from.Year; year <= to.Year; year++) { periods.Add(new DateTime(year, 1, 1)); report.Columns.Add(year.ToString()); }
        else for (var month = from; month <= to; month = month.AddMonths(1)) { periods.Add(month); report.Columns.Add(month.ToString("MM/yyyy")); }
        // In deviation mode a positive value means better than planned. For example, an expense
        // planned at 100 and paid at 80 yields +20.
        decimal Value(ReportRecord r) => mode == ReportMode.Plan ? r.Entry.MonthlyPlan : mode == ReportMode.Ist ? r.Entry.Actual : r.Position.Kind == GroupKind.Einnahmen ? r.Entry.Actual - r.Entry.MonthlyPlan : r.Entry.MonthlyPlan - r.Entry.Actual;
        List<decimal> Values(IEnumerable<ReportRecord> items) => periods.Select(p => items.Where(r => yearly ? r.Month.Year == p.Year : r.Month == p).Sum(Value)).ToList();
        // GroupBy keeps the order of first appearance, so categories and positions follow
        // SortOrder. Each category's position lines are followed by its total line, which is named
        // from its first record.
        foreach (var group in records.OrderBy(r => r.Position.SortOrder).GroupBy(r => r.Position.CategoryId))
        {
            foreach (var item in group.GroupBy(r => r.Position.Id)) report.Lines.Add(new ReportLine { Label = item.First().Position.Label, Values = Values(item) });
            var category = group.First().Position;
            report.Lines.Add(new ReportLine { Label = category.CategoryCode + " · " + category.CategoryName + " gesamt", Summary = true, Values = Values(group) });
        }
        var income = Values(records.Where(r => r.Position.Kind == GroupKind.Einnahmen));
        var expense = Values(records.Where(r => r.Position.Kind == GroupKind.Ausgaben));
        report.Lines.Add(new ReportLine { Label = "Einnahmen gesamt", Summary = true, Values = income });
        report.Lines.Add(new ReportLine { Label = "Ausgaben gesamt", Summary = true, Values = expense });
        report.Lines.Add(new ReportLine { Label = mode == ReportMode.Abweichung ? "Saldoverbesserung gegenüber Plan" : "Monatssaldo / Summe der Monatssalden", Summary = true, Values = income.Select((e, i) => mode == ReportMode.Abweichung ? e + expense[i] : e - expense[i]).ToList() });
        report.ChartIncome = income.Sum();
        report.ChartExpense = expense.Sum();
        return report;
    }
    public static List<ReportPage> Paginate(ReportSnapshot report, int columnsPerPage = 6, int rowsPerPage = 18)
    {
        if (columnsPerPage < 1) throw new ArgumentOutOfRangeException(nameof(columnsPerPage));
        if (rowsPerPage < 1) throw new ArgumentOutOfRangeException(nameof(rowsPerPage));
        var pages = new List<ReportPage>();
        // Column chunks are the outer loop, so all lines for the first columns come before the
        // next column chunk. The last chunk may be narrower: 7 columns at 3 per page start at 0, 3
        // and 6 with counts 3, 3 and 1. Having no columns or no lines means no pages.
        for (var column = 0; column < report.Columns.Count; column += columnsPerPage)
            for (var row = 0; row < report.Lines.Count; row += rowsPerPage)
                pages.Add(new ReportPage { Report = report, ColumnStart = column, ColumnCount = Math.Min(columnsPerPage, report.Columns.Count - column), Lines = report.Lines.Skip(row).Take(rowsPerPage).ToList() });
        for (var index = 0; index < pages.Count; index++) { pages[index].Number = index + 1; pages[index].TotalPages = pages.Count; }
        return pages;
    }
}
