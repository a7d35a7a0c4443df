/*
 * Checks that ReportService turns a fixed set of plan and actual records into monthly or yearly
 * report grids. The plan, actual and deviation modes are each checked with worked totals, and so
 * is paging of the grid into column and row blocks. ChartLayout is checked for when it draws a
 * pie, and ExportService for its PDF and Excel files. Every test starts from the same six records
 * built by Records. Amounts go in as cents and come back as decimal euros.
 */
using BelbeZa.Haushaltsplan.Models;
using BelbeZa.Haushaltsplan.Services;
using ClosedXML.Excel;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Two expense positions share category 20, so the B.1 subtotal adds both. SortOrder fixes
        /// the line order that the label assertion expects.
        /// </summary>
        private static readonly Position Salary = new Position { Id = 1, CategoryId = 10, Label = "Lohn", CategoryCode = "A.1", CategoryName = "Erwerbseinkommen", Kind = GroupKind.Einnahmen, SortOrder = 10101 };
        private static readonly Position Rent = new Position { Id = 2, CategoryId = 20, Label = "Kaltmiete", CategoryCode = "B.1", CategoryName = "Wohnen", Kind = GroupKind.Ausgaben, SortOrder = 20101 };
        private static readonly Position CarTax = new Position { Id = 3, CategoryId = 20, Label = "Kfz-Steuer", CategoryCode = "B.1", CategoryName = "Wohnen", Kind = GroupKind.Ausgaben, SortOrder = 20102 };

        /// <summary>
        /// Dates each record to the first of the given month in 2024. Plan and actual are in cents,
        /// and a null actual is allowed by the type.
        /// </summary>
        private static ReportRecord Record(Position position, int month, long plan, long? actual, int interval = 1) =>
            new ReportRecord { Position = position, Month = new DateTime(2024, month, 1), Entry = new Entry { PositionId = position.Id, PlanCents = plan, ActualCents = actual, IntervalMonths = interval } };

        /// <summary>
        /// The May salary lies outside every range used below that ends before May, so it checks
        /// that records outside the range are dropped. The car tax uses a 12-month interval.
        /// </summary>
        private static List<ReportRecord> Records() => new List<ReportRecord>
        {
            Record(Rent, 1, 80000, 80000), Record(Salary, 1, 300000, 310000), Record(CarTax, 1, 12000, 12000, 12),
            Record(Salary, 2, 300000, 290000), Record(Rent, 2, 80000, 75000), Record(Salary, 5, 1, 1)
        };

        /// <summary>
        /// The range runs January to March, so March has no records and must still appear as a
        /// column of zeros.
        /// </summary>
        private static ReportSnapshot Build(ReportMode mode, bool yearly = false) =>
            ReportService.Build("Familie", Records(), new DateTime(2024, 1, 1), new DateTime(2024, 3, 1), yearly, mode);

        /// <summary>
        /// Single throws if a label is missing or appears twice, so each call also asserts that the
        /// label is unique.
        /// </summary>
        private static List<decimal> Line(ReportSnapshot report, string label) => report.Lines.Single(l => l.Label == label).Values;

        [Fact]
        public void MonthlyReportInPlanIstAndAbweichung()
        {
            var plan = Build(ReportMode.Plan);
            Assert.Equal(new[] { "01/2024", "02/2024", "03/2024" }, plan.Columns);
            Assert.Equal(new[] { "Lohn", "A.1 · Erwerbseinkommen gesamt", "Kaltmiete", "Kfz-Steuer", "B.1 · Wohnen gesamt", "Einnahmen gesamt", "Ausgaben gesamt", "Monatssaldo / Summe der Monatssalden" }, plan.Lines.Select(l => l.Label));
            // Plan spreads an interval amount over its months: 80000 + 12000 / 12 = 81000 cents,
            // which is 810. February holds rent only.
            Assert.Equal(new[] { 810m, 800m, 0m }, Line(plan, "B.1 · Wohnen gesamt"));
            // 3000 − 810 = 2190 and 3000 − 800 = 2200.
            Assert.Equal(new[] { 2190m, 2200m, 0m }, Line(plan, "Monatssaldo / Summe der Monatssalden"));
            // Chart totals add up the columns in range: 3000 + 3000 and 810 + 800. The May record
            // is not counted.
            Assert.Equal((6000m, 1610m), (plan.ChartIncome, plan.ChartExpense));

            var actual = Build(ReportMode.Ist);
            // Actual amounts are not spread: 800 + 120 = 920 in January, and 750 in February.
            Assert.Equal(new[] { 920m, 750m, 0m }, Line(actual, "Ausgaben gesamt"));

            var deviation = Build(ReportMode.Abweichung);
            // For income the deviation is actual minus plan: 3100 − 3000 = 100.
            Assert.Equal(new[] { 100m, -100m, 0m }, Line(deviation, "Einnahmen gesamt"));
            // For expenses the sign is reversed to plan minus actual: 810 − 920 = −110 and 800 −
            // 750 = 50, so a positive value means less was spent.
            Assert.Equal(new[] { -110m, 50m, 0m }, Line(deviation, "Ausgaben gesamt"));
            // The improvement adds both deviations: 100 − 110 = −10 and −100 + 50 = −50. Together
            // they give the chart balance of −60.
            Assert.Equal(new[] { -10m, -50m, 0m }, Line(deviation, "Saldoverbesserung gegenüber Plan"));
            Assert.Equal(-60m, deviation.ChartBalance);
        }

        [Fact]
        public void YearlyReportHasOneColumnPerYear_ToBeforeFromIsRefused()
        {
            // 2023 gets a column even though it has no records. The 2024 income of 6000 comes from
            // January and February only.
            var report = ReportService.Build("Familie", Records(), new DateTime(2023, 11, 1), new DateTime(2024, 2, 1), true, ReportMode.Plan);
            Assert.Equal("Jahresauswertung", report.Title);
            Assert.Equal(new[] { "2023", "2024" }, report.Columns);
            Assert.Equal(new[] { 0m, 6000m }, Line(report, "Einnahmen gesamt"));
            // An end date before the start date is rejected, not turned into an empty report.
            Assert.Throws<InvalidOperationException>(() => ReportService.Build("Familie", Records(), new DateTime(2024, 2, 1), new DateTime(2024, 1, 1), false, ReportMode.Plan));
        }

        [Fact]
        public void PaginateSplitsColumnsFirstThenRows()
        {
            var report = ReportService.Build("Familie", Records(), new DateTime(2024, 1, 1), new DateTime(2024, 12, 1), false, ReportMode.Plan);
            // There are 12 month columns and 8 lines. With 5 columns and 6 rows per page, the
            // column blocks 0–4, 5–9 and 10–11 each split into 6 + 2 rows. That gives six pages,
            // with the column blocks on the outside.
            var pages = ReportService.Paginate(report, 5, 6);
            Assert.Equal(new[] { (0, 5, 6), (0, 5, 2), (5, 5, 6), (5, 5, 2), (10, 2, 6), (10, 2, 2) }, pages.Select(p => (p.ColumnStart, p.ColumnCount, p.Lines.Count)));
            Assert.All(pages, p => Assert.Equal(6, p.TotalPages));
            Assert.Equal(Enumerable.Range(1, 6), pages.Select(p => p.Number));
            // Zero columns per page is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => ReportService.Paginate(report, 0));
        }

        [Fact]
        public void ChartShowsAPieOnlyForNonNegativeTotalsOutsideDeviation()
        {
            // The two slices together make 360 degrees, and the second slice starts where the
            // first ends.
            var pies = ChartLayout.Build(Build(ReportMode.Plan)).Where(s => s.Kind == ChartShapeKind.Pie).ToList();
            Assert.Equal(2, pies.Count);
            Assert.Equal(360, pies.Sum(p => p.SweepAngle), 6);
            Assert.Equal(pies[0].StartAngle + pies[0].SweepAngle, pies[1].StartAngle, 6);

            // Deviation mode never draws a pie. A negative total also suppresses the pie and shows
            // a text instead.
            Assert.DoesNotContain(ChartLayout.Build(Build(ReportMode.Abweichung)), s => s.Kind == ChartShapeKind.Pie);
            var negative = new ReportSnapshot { Mode = ReportMode.Ist, ChartIncome = 100, ChartExpense = -20 };
            var shapes = ChartLayout.Build(negative);
            Assert.DoesNotContain(shapes, s => s.Kind == ChartShapeKind.Pie);
            Assert.Contains(shapes, s => s.Text == "Mindestens eine Gesamtsumme ist negativ.");
        }

        [Fact]
        public async Task PdfHasAChartPageAndTheTablePages()
        {
            var report = ReportService.Build("Familie", Records(), new DateTime(2024, 1, 1), new DateTime(2024, 12, 1), false, ReportMode.Plan);
            string path = Path.Combine(TestSetup.Folder(), "Bericht.pdf");
            await ExportService.PdfAsync(path, report);
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // Default paging of the 12-month report gives two table pages, plus one chart page in
            // front.
            Assert.Equal(1 + ReportService.Paginate(report).Count, document.PageCount);
            Assert.Equal(3, document.PageCount);
        }

        [Fact]
        public async Task ExcelHoldsTheReportsLabelsValuesAndTotals()
        {
            var report = Build(ReportMode.Ist);
            string path = Path.Combine(TestSetup.Folder(), "Bericht.xlsx");
            await ExportService.ExcelAsync(path, report);
            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet("Monatsauswertung");
            // The header row is row 5, with labels in column 1 and months from column 2. The
            // January salary actual is 3100.
            Assert.Equal(("Position", "01/2024", "03/2024"), (sheet.Cell(5, 1).GetString(), sheet.Cell(5, 2).GetString(), sheet.Cell(5, 4).GetString()));
            Assert.Equal(("Lohn", 3100.0, 2900.0), (sheet.Cell(6, 1).GetString(), sheet.Cell(6, 2).GetDouble(), sheet.Cell(6, 3).GetDouble()));
            // Data starts in row 6, so the last line lands in row 5 + Lines.Count.
            Assert.Equal("Monatssaldo / Summe der Monatssalden", sheet.Cell(5 + report.Lines.Count, 1).GetString());
            var chart = workbook.Worksheet("Diagramme");
            // On the chart sheet, row 6 holds the balance.
            Assert.Equal(("Saldo", (double)report.ChartBalance), (chart.Cell(6, 1).GetString(), chart.Cell(6, 2).GetDouble()));
        }
    }
}
