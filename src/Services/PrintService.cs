/*
 * Turns a ReportSnapshot into an A4 FixedDocument that is either previewed or printed. Build puts
 * a chart page first, then one table page for each ReportPage that ReportService.Paginate cuts
 * from the report. Preview shows the built document in a DocumentViewer. Print lets the user
 * confirm a printer first, then routes the document's paginator through FittedPaginator, which
 * scales each page to the printer's printable area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BelbeZa.Haushaltsplan.Models;
using BelbeZa.Haushaltsplan.Views;
using System.Printing;

namespace BelbeZa.Haushaltsplan.Services;

public static class PrintService
{
    /// <summary>
    /// A4 in device-independent units: 210 × 297 mm at 96 units per inch gives about 793.7 ×
    /// 1122.5.
    /// </summary>
    private const double PageWidth = 793.7;  // DIN A4
    private const double PageHeight = 1122.52;
    /// <summary>
    /// Leaves a 40-unit margin on each side, matching the left offset of 40 used for the content
    /// panels.
    /// </summary>
    private const double ContentWidth = PageWidth - 80;
    public static FixedDocument Build(ReportSnapshot report)
    {
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(PageWidth, PageHeight);
        // Each table page holds three period columns and 24 lines, and the chart page comes first,
        // so the total is one more than the table pages. Example: 7 columns and 30 lines give 3 ×
        // 2 = 6 table pages and a total of 7.
        var pages = ReportService.Paginate(report, 3, 24);
        var total = pages.Count + 1;
        var chartPage = new FixedPage { Width = PageWidth, Height = PageHeight, Background = Brushes.White };
        var chartContent = new StackPanel { Width = ContentWidth };
        FixedPage.SetLeft(chartContent, 40);
        FixedPage.SetTop(chartContent, 30);
        chartPage.Children.Add(chartContent);
        chartContent.Children.Add(Text("RM-Collection · " + report.Title, 22, true));
        chartContent.Children.Add(Text(report.Caption, 12, false));
        chartContent.Children.Add(Text("Stand: " + report.Created.ToString("dd.MM.yyyy HH:mm"), 11, false));
        // Uniform stretch scales the chart to the content width while keeping its aspect ratio.
        chartContent.Children.Add(new Viewbox { Width = ContentWidth, Stretch = Stretch.Uniform, Margin = new Thickness(0, 20, 0, 0), Child = new ChartView { Report = report } });
        var chartFooter = Text($"Seite 1 / {total} · RM-Collection Haushaltsplan", 11, false);
        FixedPage.SetLeft(chartFooter, 40);
        FixedPage.SetTop(chartFooter, PageHeight - 38);
        chartPage.Children.Add(chartFooter);
        var chartContainer = new PageContent();
        ((System.Windows.Markup.IAddChild)chartContainer).AddChild(chartPage);
        document.Pages.Add(chartContainer);
        foreach (var part in pages)
        {
            var page = new FixedPage { Width = PageWidth, Height = PageHeight, Background = Brushes.White };
            var content = new StackPanel { Width = ContentWidth };
            FixedPage.SetLeft(content, 40);
            FixedPage.SetTop(content, 30);
            page.Children.Add(content);
            content.Children.Add(Text("RM-Collection · " + report.Title, 22, true));
            content.Children.Add(Text(report.Caption, 12, false));
            content.Children.Add(Text("Stand: " + report.Created.ToString("dd.MM.yyyy HH:mm"), 11, false));
            var table = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            // The label column has a fixed width of 280, and the period columns share the
            // remaining width equally.
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            for (var i = 0; i < part.ColumnCount; i++) table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row 0 is the header, so each line sits one row lower than its index.
            AddRow(table, 0, part, true, null);
            for (var index = 0; index < part.Lines.Count; index++) AddRow(table, index + 1, part, false, part.Lines[index]);
            content.Children.Add(table);
            // Paginate counts from 1, and the chart page is page 1, so table page n is printed as
            // page n + 1.
            var footer = Text($"Seite {part.Number + 1} / {total} · RM-Collection Haushaltsplan", 11, false);
            FixedPage.SetLeft(footer, 40);
            FixedPage.SetTop(footer, PageHeight - 38);
            page.Children.Add(footer);
            var container = new PageContent();
            ((System.Windows.Markup.IAddChild)container).AddChild(page);
            document.Pages.Add(container);
        }
        return document;
    }
    /// <summary>
    /// Adds one 36-unit grid row. When header is false, line must be non-null. Cell k (k ≥ 1) shows
    /// report column ColumnStart + k − 1, so with ColumnStart 3, cell 1 shows column 3 and cell 3
    /// shows column 5.
    /// </summary>
    private static void AddRow(Grid table, int row, ReportPage part, bool header, ReportLine? line)
    {
        table.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
        for (var cell = 0; cell <= part.ColumnCount; cell++)
        {
            var value = cell == 0 ? (header ? "Position" : line!.Label) : header ? part.Report.Columns[part.ColumnStart + cell - 1] : line!.Values[part.ColumnStart + cell - 1].ToString("N2", Money.German) + " €";
            var cellText = Text(value, 11, header || (line?.Summary ?? false));
            cellText.TextAlignment = cell == 0 ? TextAlignment.Left : TextAlignment.Right;
            cellText.TextWrapping = TextWrapping.Wrap;
            // Header cells are light blue, summary lines pale grey-blue and other lines white,
            // with only a thin bottom border between rows.
            var cellBorder = new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, .5), Padding = new Thickness(4, 2, 4, 2), Child = cellText, Background = header ? new SolidColorBrush(Color.FromRgb(220, 238, 255)) : line!.Summary ? new SolidColorBrush(Color.FromRgb(237, 243, 249)) : Brushes.White };
            Grid.SetRow(cellBorder, row);
            Grid.SetColumn(cellBorder, cell);
            table.Children.Add(cellBorder);
        }
    }
    /// <summary>
    /// Callers may change the alignment afterwards, as AddRow does.
    /// </summary>
    private static TextBlock Text(string value, double size, bool bold = false) => new()
    {
        Text = value,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.Black,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
    };
    public static void Preview(Window owner, ReportSnapshot report)
    {
        var window = new Window { Title = "Druckvorschau", Width = 1100, Height = 780, MinWidth = 700, MinHeight = 500, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new DocumentViewer { Document = Build(report) } };
        HelpService.Attach(window, "Berichte");
        WindowStateService.Attach(window, "Vorschau");
        window.ShowDialog();
    }
    public static void Print(ReportSnapshot report)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        // Nothing is built or printed unless the user confirms the dialog.
        if (dialog.ShowDialog() != true) return;
        var document = Build(report);
        dialog.PrintDocument(new FittedPaginator(document.DocumentPaginator, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight), report.Title);
    }
    /// <summary>
    /// Reports every page at the printable-area size. The PageSize setter does nothing, so that
    /// size cannot be overwritten.
    /// </summary>
    private sealed class FittedPaginator : DocumentPaginator
    {
        private readonly DocumentPaginator _source;
        private readonly Size _size;
        public FittedPaginator(DocumentPaginator source, double width, double height) { _source = source; _size = new Size(width, height); }
        public override bool IsPageCountValid => _source.IsPageCountValid;
        public override int PageCount => _source.PageCount;
        public override Size PageSize { get => _size; set { } }
        public override IDocumentPaginatorSource Source => _source.Source;
        public override DocumentPage GetPage(int number)
        {
            var page = _source.GetPage(number);
            if (page == DocumentPage.Missing) return page;
            // The smaller ratio keeps the aspect ratio and fits both sides. Example: a 760 × 1080
            // area and a 793.7 × 1122.52 page give min(0.9575, 0.9621) = 0.9575, so the width
            // fills the area.
            var scale = Math.Min(_size.Width / page.Size.Width, _size.Height / page.Size.Height);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawRectangle(new VisualBrush(page.Visual), null, new Rect(0, 0, page.Size.Width * scale, page.Size.Height * scale));
            return new DocumentPage(visual, _size, new Rect(_size), new Rect(_size));
        }
    }
}
