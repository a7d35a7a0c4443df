/*
 * Turns report records for a date range into a snapshot table, with labelled rows against one
 * column per month or per year, in plan, actual or variance mode. Build filters the records, fills
 * Columns and Lines, then appends income, expense and balance totals and the chart sums. Paginate
 * then cuts the snapshot into print pages of at most six columns and eighteen lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.Services;

public sealed class ReportLine { public string Label { get; set; } public bool Summary { get; set; } public List<decimal> Values { get; set; } = new(); }
public sealed class ReportSnapshot
{
    public string Title { get; set; } public string Profile { get; set; } public string ModeLabel { get; set; } public ReportMode Mode { get; set; } public decimal ChartIncome { get; set; }
    public decimal ChartExpense { get; set; }
    /// <summary>
    /// In variance mode both sums already count an improvement as positive, so they are added;
    /// otherwise expense is subtracted from income.
    /// </summary>
    public decimal ChartBalance => Mode == ReportMode.Abweichung ? ChartIncome + ChartExpense : ChartIncome - ChartExpense;
    /// <summary>
    /// A pie needs two non-negative parts with a positive sum, and variance mode never offers one.
    /// </summary>
    public bool CanShowPie => Mode != ReportMode.Abweichung && ChartIncome >= 0 && ChartExpense >= 0 && ChartIncome + ChartExpense > 0;
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string Caption => Profile + " · " + From.ToString("MM/yyyy") + " – " + To.ToString("MM/yyyy") + " · " + ModeLabel;
    public DateTime Created { get; set; } = DateTime.Now; public List<string> Columns { get; set; } = new(); public List<ReportLine> Lines { get; set; } = new();
}

public sealed class ReportPage { public ReportSnapshot Report { get; set; } = null!; public int ColumnStart { get; set; }
    public int ColumnCount { get; set; } public List<ReportLine> Lines { get; set; } = null!; public int Number { get; set; } public int TotalPages { get; set; } }

public static class ReportService
{
    public static ReportSnapshot Build(string profile, List<ReportRecord> records, DateTime from, DateTime to, bool yearly,
        ReportMode mode)
    {
        if (to < from) throw new InvalidOperationException("Das Bis-Datum darf nicht vor dem Von-Datum liegen.");
        records = records.Where(r => r.Month >= from && r.Month <= to).ToList();
        var snap = new ReportSnapshot { Mode = mode, Title = yearly ? "Jahresauswertung" : "Monatsauswertung", Profile = profile, From = from, To = to,
            ModeLabel = mode == ReportMode.Plan ? "Plan: monatliche Anteile" : mode == ReportMode.Ist ? "Ist: erfasste Zahlungen" :
                "Abweichung: positiv = günstiger als geplant" };
        var periods = new List<DateTime>();
        // Yearly mode gives one column per calendar year from from.Year to to.Year. Monthly mode
        // steps one month at a time from the start date, so 15.01 to 10.03 yields only 15.01 and
        // 15.02.
        if (yearly)
            for (var year = from.Year; year <= to.Year; year++) { periods.Add(new DateTime(year, 1, 1)); snap.Columns.Add(year.ToString()); }
        else
            for (var m = from; m <= to; m = m.AddMonths(1)) { periods.Add(m); snap.Columns.Add(m.ToString("MM/yyyy")); }
        // Variance is signed so that positive means better than planned: for income it is actual
        // minus plan, for expenses plan minus actual. An expense planned at 100 and paid at 80
        // gives +20.
        decimal Value(ReportRecord r) => mode == ReportMode.Plan ? r.Entry.MonthlyPlan : mode == ReportMode.Ist ? r.Entry.Actual :
            r.Position.Kind == GroupKind.Einnahmen ? r.Entry.Actual - r.Entry.MonthlyPlan : r.Entry.MonthlyPlan - r.Entry.Actual;
        // Gives one sum per period. In monthly mode a record counts only if its Month equals the
        // period's DateTime exactly, including day and time.
        List<decimal> Values(IEnumerable<ReportRecord> items) => periods.Select(p => items.Where(r => yearly ? r.Month.Year == p.Year : r.Month == p).Sum(Value)).ToList();
        // Groups keep the order of their first record after sorting by SortOrder. Each category's
        // position lines are followed by its own summary line.
        foreach (var group in records.OrderBy(r => r.Position.SortOrder).GroupBy(r => r.Position.CategoryId))
        {
            foreach (var position in group.GroupBy(r => r.Position.Id)) snap.Lines.Add(new ReportLine { Label = position.First().Position.Label, Values = Values(position) });
            var title = group.First().Position; snap.Lines.Add(new ReportLine { Label = title.CategoryCode + " · " + title.CategoryName + " gesamt", Summary = true, Values = Values(group) });
        }
        var income = Values(records.Where(r => r.Position.Kind == GroupKind.Einnahmen));
        var expense = Values(records.Where(r => r.Position.Kind == GroupKind.Ausgaben));
        snap.Lines.Add(new ReportLine { Label = "Einnahmen gesamt", Summary = true, Values = income });
        snap.Lines.Add(new ReportLine { Label = "Ausgaben gesamt", Summary = true, Values = expense });
        // Income and expense are paired by index, since both lists hold one entry per period.
        snap.Lines.Add(new ReportLine { Label = mode == ReportMode.Abweichung ? "Saldoverbesserung gegenüber Plan" : "Monatssaldo / Summe der Monatssalden", Summary = true, Values = income.Select((e, i) => mode == ReportMode.Abweichung ? e + expense[i] : e - expense[i]).ToList() });
        snap.ChartIncome = income.Sum();
        snap.ChartExpense = expense.Sum();
        return snap;
    }

    /// <summary>
    /// Column blocks form the outer loop, so every line for the first six columns comes before the
    /// next six. For example, 14 columns and 40 lines give column blocks of 6, 6 and 2 times line
    /// chunks at 0, 18 and 36, which makes nine pages. With no columns or no lines the list is
    /// empty.
    /// </summary>
    public static List<ReportPage> Paginate(ReportSnapshot report)
    {
        var pages = new List<ReportPage>();
        for (var c = 0; c < report.Columns.Count; c += 6)
            for (var i = 0; i < report.Lines.Count; i += 18)
                pages.Add(new ReportPage { Report = report, ColumnStart = c, ColumnCount = Math.Min(6, report.Columns.Count - c), Lines = report.Lines.Skip(i).Take(18).ToList() });
        for (var i = 0; i < pages.Count; i++) { pages[i].Number = i + 1; pages[i].TotalPages = pages.Count; }
        return pages;
    }
}
