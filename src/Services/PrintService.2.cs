/*
 * Builds a landscape A4 report as a WPF FixedDocument, then shows it in a modal preview window or
 * sends it to a printer. Build lays out a chart page first and then one table page for each
 * ReportPage from ReportService.Paginate. Every page has the same title block and a "Seite x / y"
 * footer, and AddRow and Text supply the table cells. Print wraps Build's paginator in
 * FittedPaginator so each fixed page is scaled down to the printer's printable area.
 */
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BelbeZa.Haushaltsplan.Models;
using BelbeZa.Haushaltsplan.Views;
using Page = System.Windows.Documents.PageContent;

namespace BelbeZa.Haushaltsplan.Services;

public static class PrintService
{
    /// <summary>A4-Querformat mit der bekannten Tabellenstruktur.</summary>
    public static FixedDocument Build(ReportSnapshot report)
    {
        var document = new FixedDocument();
        // At 96 units per inch, 1122.52 × 793.7 is 297 × 210 mm, which is A4 landscape; every
        // FixedPage below repeats these numbers.
        document.DocumentPaginator.PageSize = new Size(1122.52, 793.7);
        var pages = ReportService.Paginate(report);
        // The chart page takes page 1, so the total is one more than the number of table pages:
        // with 4 table pages the footers read 1 / 5 up to 5 / 5.
        var total = pages.Count + 1;
        var chartPage = new FixedPage { Width = 1122.52, Height = 793.7, Background = Brushes.White };
        // This leaves a 40-unit margin on each side: 1122.52 − 2 × 40 = 1042.52.
        var chartBody = new StackPanel { Width = 1042.52 };
        FixedPage.SetLeft(chartBody, 40); FixedPage.SetTop(chartBody, 30); chartPage.Children.Add(chartBody);
        chartBody.Children.Add(Text("BelbeZa · " + report.Title, 22, true));
        chartBody.Children.Add(Text(report.Caption, 12, false));
        chartBody.Children.Add(Text("Stand: " + report.Created.ToString("dd.MM.yyyy HH:mm"), 11, false));
        chartBody.Children.Add(new ChartView { Report = report, Margin = new Thickness(0, 20, 0, 0) });
        var chartFoot = Text("Seite 1 / " + total + " · BelbeZa Haushaltsplan", 11, false);
        // The footer sits at a fixed top of 755, however tall the body grows. FixedDocument.Pages
        // takes PageContent items (aliased here as Page), so the FixedPage is wrapped through
        // IAddChild.
        FixedPage.SetLeft(chartFoot, 40); FixedPage.SetTop(chartFoot, 755); chartPage.Children.Add(chartFoot); var chartContent = new Page(); ((System.Windows.Markup.IAddChild)chartContent).AddChild(chartPage); document.Pages.Add(chartContent);
        foreach (var part in pages)
        {
            var fixedPage = new FixedPage { Width = 1122.52, Height = 793.7, Background = Brushes.White };
            var body = new StackPanel { Width = 1042.52 };
            FixedPage.SetLeft(body, 40);
            FixedPage.SetTop(body, 30);
            fixedPage.Children.Add(body);
            body.Children.Add(Text("BelbeZa · " + report.Title, 22, true));
            body.Children.Add(Text(report.Caption, 12, false));
            body.Children.Add(Text("Stand: " + report.Created.ToString("dd.MM.yyyy HH:mm"), 11, false));
            var table = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            // Column 0 is the fixed 320-wide label column. The period columns, at most six per
            // page as Paginate slices them, share the rest of the width equally through star
            // sizing.
            for (var i = 0; i < part.ColumnCount; i++)
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row 0 is the header, so each line of the slice goes to row i + 1.
            AddRow(table, 0, part, true, null);
            for (var i = 0; i < part.Lines.Count; i++) AddRow(table, i + 1, part, false, part.Lines[i]);
            body.Children.Add(table);
            // Paginate numbers pages from 1, and adding one moves the table pages behind the chart
            // page: Number 1 prints as "Seite 2".
            var footer = Text("Seite " + (part.Number + 1) + " / " + total + " · BelbeZa Haushaltsplan", 11, false);
            FixedPage.SetLeft(footer, 40); FixedPage.SetTop(footer, 755);
            fixedPage.Children.Add(footer);
            var content = new Page();
            ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
            document.Pages.Add(content);
        }
        return document;
    }

    /// <summary>
    /// Adds one grid row of fixed height 33 with ColumnCount + 1 cells; line must not be null
    /// unless header is true.
    /// </summary>
    private static void AddRow(Grid table, int row, ReportPage part, bool header, ReportLine? line)
    {
        table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(33) });
        for (var column = 0; column <= part.ColumnCount; column++)
        {
            // Period columns map back into the report's full column list through ColumnStart: on a
            // slice with ColumnStart 6, grid column 1 reads index 6. Values get two decimals
            // through Money.German plus a euro sign, and header and summary rows are semi-bold.
            var text = Text(column == 0 ? (header ? "Position" : line!.Label) : header ? part.Report.Columns[part.ColumnStart + column - 1] : line!.Values[part.ColumnStart + column - 1].ToString("N2", Money.German) + " €", 11, header || (line?.Summary ?? false));
            text.TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Right;
            text.TextWrapping = TextWrapping.Wrap;
            // Only a bottom border is drawn, so rows are separated by horizontal rules. Header
            // cells are light blue, summary rows a paler blue and all other rows white.
            var cell = new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, .5), Padding = new Thickness(4, 2, 4, 2), Child = text, Background = header ? new SolidColorBrush(Color.FromRgb(220, 238, 255)) : line!.Summary ? new SolidColorBrush(Color.FromRgb(237, 243, 249)) : Brushes.White };
            Grid.SetRow(cell, row); Grid.SetColumn(cell, column); table.Children.Add(cell);
        }
    }

    /// <summary>
    /// All text uses Segoe UI in black, and bold selects SemiBold.
    /// </summary>
    private static TextBlock Text(string value, double size, bool bold = false) => new() { Text = value, FontFamily = new FontFamily("Segoe UI"), FontSize = size, Foreground = Brushes.Black, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };

    public static void Preview(Window owner, ReportSnapshot report)
    {
        // The window is owned by and centred on owner, and Build runs afresh for each preview.
        var window = new Window { Title = "Druckvorschau", Width = 1100, Height = 780, MinWidth = 700, MinHeight = 500, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new DocumentViewer { Document = Build(report) } };
        HelpService.Attach(window, "Berichte"); WindowStateService.Attach(window, "Vorschau"); window.ShowDialog();
    }

    public static void Print(ReportSnapshot report)
    {
        var dialog = new PrintDialog { PrintTicket = { PageOrientation = PageOrientation.Landscape, PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4) } };
        // A cancelled or closed dialog returns false or null, and both end here before anything is
        // built.
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        var source = Build(report).DocumentPaginator;
        dialog.PrintDocument(new FittedPaginator(source, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight), report.Title);
    }

    /// <summary>
    /// Shows another paginator's pages at one fixed size, scaling each page uniformly to fit; page
    /// count and source pass through unchanged.
    /// </summary>
    private sealed class FittedPaginator : DocumentPaginator
    {
        private readonly DocumentPaginator _source;
        private readonly System.Windows.Size _size;
        public FittedPaginator(DocumentPaginator source, double width, double height)
        { _source = source; _size = new System.Windows.Size(width, height); }
        public override bool IsPageCountValid => _source.IsPageCountValid;
        public override int PageCount => _source.PageCount;
        /// <summary>
        /// The setter discards any value, so the size stays the one given to the constructor.
        /// </summary>
        public override System.Windows.Size PageSize { get => _size; set { } }
        public override IDocumentPaginatorSource Source => _source.Source;
        public override DocumentPage GetPage(int number)
        {
            // DocumentPage.Missing is returned unchanged, without scaling.
            var page = _source.GetPage(number); if (page == DocumentPage.Missing) return page;
            // The smaller ratio makes the page fit both ways and keeps its proportions: 1122.52 ×
            // 793.7 into 1056 × 768 gives min(0.941, 0.968) = 0.941.
            var ratio = Math.Min(_size.Width / page.Size.Width, _size.Height / page.Size.Height);
            var visual = new DrawingVisual();
            // The original visual is painted through a VisualBrush into a scaled rectangle at the
            // top-left corner.
            using (var ctx = visual.RenderOpen()) ctx.DrawRectangle(new VisualBrush(page.Visual), null, new Rect(0, 0, page.Size.Width * ratio, page.Size.Height * ratio));
            return new DocumentPage(visual, _size, new Rect(_size), new Rect(_size));
        }
    }
}
