/*
 * Writes a report snapshot either as an Excel workbook or as a landscape A4 PDF, each on a
 * thread-pool task. Both exports hand their drawing code to SaveAtomic, which has it write a
 * temporary file and only then puts that file at the target path. The Excel export builds a data
 * sheet plus a chart sheet that can hold a supplied PNG image. The PDF export draws a first page
 * with vector charts built from ChartLayout shapes, then one page per entry that
 * ReportService.Paginate returns.
 */
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using System.IO;
using System.Threading.Tasks;
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.Services
{
    public static class ExportService
    {
        /// <summary>
        /// Writes through a temporary file in the target's own directory, so the final Move or
        /// Replace stays on the same volume. An existing target is replaced only after write has
        /// returned, so a throwing writer leaves the old file as it was.
        /// </summary>
        private static void SaveAtomic(string path, System.Action<string> write)
        {
            // The leading dot and a GUID in "N" format give a hidden, collision-free name that
            // keeps the target's extension, which the writers may rely on to pick a format.
            string temp = Path.Combine(Path.GetDirectoryName(path)!, "." + System.Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            try
            {
                write(temp);
                // File.Replace needs an existing destination, so a first save uses File.Move
                // instead; the null argument means no backup file is kept.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Sheet layout: rows 1–3 hold the title, caption and timestamp, row 5 holds the header,
        /// and data starts at row 6. Column A holds labels, and report column i goes to column i +
        /// 2.
        /// </summary>
        public static Task ExcelAsync(string path, ReportSnapshot report, byte[]? chartPng = null)
            => Task.Run(() => SaveAtomic(path, temp =>
            {
                using var workbook = new XLWorkbook();
                var sheet = workbook.Worksheets.Add(report.Title);
                sheet.Cell(1, 1).Value = "BelbeZa Haushaltsplan · " + report.Title;
                sheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(15);
                sheet.Cell(2, 1).Value = report.Caption;
                sheet.Cell(3, 1).Value = "Stand: " + report.Created.ToString("dd.MM.yyyy HH:mm");
                sheet.Cell(5, 1).Value = "Position";
                for (int i = 0; i < report.Columns.Count; i++) sheet.Cell(5, i + 2).Value = report.Columns[i];
                // The header fill and bold span column A plus one column per report column; for 3
                // columns that is A5:D5.
                sheet.Range(5, 1, 5, report.Columns.Count + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#DCEEFF");
                sheet.Range(5, 1, 5, report.Columns.Count + 1).Style.Font.Bold = true;
                int r = 6;
                foreach (var line in report.Lines)
                {
                    sheet.Cell(r, 1).Value = line.Label;
                    for (int i = 0; i < line.Values.Count; i++)
                    {
                        sheet.Cell(r, i + 2).Value = (double)line.Values[i];
                        // Excel format with a thousands separator, two decimals and a euro suffix;
                        // negative values show in red with a minus sign.
                        sheet.Cell(r, i + 2).Style.NumberFormat.Format = "#,##0.00 \"€\";[Red]-#,##0.00 \"€\"";
                    }
                    // Summary lines get bold text and a fill across the same width as the header
                    // row.
                    if (line.Summary) { sheet.Range(r, 1, r, report.Columns.Count + 1).Style.Font.Bold = true; sheet.Range(r, 1, r, report.Columns.Count + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#EDF3F9"); }
                    r++;
                }
                sheet.Column(1).Width = 55; sheet.Column(1).Style.Alignment.WrapText = true;
                for (int i = 0; i < report.Columns.Count; i++) sheet.Column(i + 2).Width = 18;
                // Freezing 5 rows and 1 column keeps the header and labels visible while
                // scrolling.
                sheet.SheetView.FreezeRows(5); sheet.SheetView.FreezeColumns(1);
                // When printed, the sheet is squeezed to one page wide with any number of pages
                // tall, and rows 1–5 repeat on every page.
                sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape; sheet.PageSetup.PaperSize = XLPaperSize.A4Paper; sheet.PageSetup.SetRowsToRepeatAtTop(1, 5); sheet.PageSetup.FitToPages(1, 0);
                var chart = workbook.Worksheets.Add("Diagramme");
                chart.Cell(1,1).Value="Kumulierte Einnahmen und Ausgaben"; chart.Cell(1,1).Style.Font.SetBold().Font.SetFontSize(16);
                // In Abweichung mode the third row is labelled as a balance improvement rather
                // than a balance.
                chart.Cell(2,1).Value=report.Caption;chart.Cell(4,1).Value="Einnahmen";chart.Cell(5,1).Value="Ausgaben";chart.Cell(6,1).Value=report.Mode==ReportMode.Abweichung?"Saldoverbesserung":"Saldo";
                chart.Cell(4,2).Value=(double)report.ChartIncome;chart.Cell(5,2).Value=(double)report.ChartExpense;chart.Cell(6,2).Value=(double)report.ChartBalance;
                chart.Range(4,2,6,2).Style.NumberFormat.Format="#,##0.00 \"€\"";chart.Column(1).Width=28;chart.Column(2).Width=25;
                if (chartPng is not null)
                {
                    using var stream = new MemoryStream(chartPng);
                    // The image is anchored at A8, below the value table in rows 4–6, and is sized
                    // to ChartLayout's dimensions.
                    chart.AddPicture(stream).MoveTo(chart.Cell(8,1)).WithSize((int)ChartLayout.Width,(int)ChartLayout.Height);
                }
                chart.PageSetup.PageOrientation=XLPageOrientation.Landscape;chart.PageSetup.PaperSize=XLPaperSize.A4Paper;
                // The fixed print area A1:O36 is fitted onto a single page.
                chart.PageSetup.FitToPages(1,1);chart.PageSetup.PrintAreas.Add("A1:O36");
                workbook.SaveAs(temp);
            }));

        /// <summary>
        /// Turns each shape from ChartLayout.Build into a PDFsharp call, in the order the shapes
        /// are returned. Coordinates are in ChartLayout units, so the caller must set any scaling
        /// first.
        /// </summary>
        private static void DrawCharts(XGraphics g, ReportSnapshot report)
        {
            foreach(var shape in ChartLayout.Build(report))
            {
                // Colors are "#RRGGBB" strings: the first character is dropped and the rest is
                // parsed as hex. For example, "#FF8000" gives 0xFF8000, which splits into R=255,
                // G=128, B=0.
                int rgb=System.Convert.ToInt32(shape.Color.Substring(1),16);XColor color=XColor.FromArgb(rgb>>16&255,rgb>>8&255,rgb&255);var brush=new XSolidBrush(color);
                if(shape.Kind==ChartShapeKind.Rectangle)g.DrawRectangle(brush,shape.X,shape.Y,shape.Width,shape.Height);
                else if(shape.Kind==ChartShapeKind.Line)g.DrawLine(new XPen(color,1),shape.X,shape.Y,shape.X+shape.Width,shape.Y+shape.Height);
                else if(shape.Kind==ChartShapeKind.Text)g.DrawString(shape.Text,new XFont("Arial",shape.FontSize,shape.Bold?XFontStyleEx.Bold:XFontStyleEx.Regular),brush,new XRect(shape.X,shape.Y,ChartLayout.Width-shape.X,34),XStringFormats.TopLeft);
                else if(shape.SweepAngle>=359.999999)g.DrawEllipse(brush,shape.X,shape.Y,shape.Width,shape.Height);
                else g.DrawPie(brush,shape.X,shape.Y,shape.Width,shape.Height,shape.StartAngle,shape.SweepAngle);
            }
        }

        public static Task PdfAsync(string path, ReportSnapshot report)
            => Task.Run(() => SaveAtomic(path, temp =>
            {
                using var doc = new PdfDocument { Info = { Title = report.Title, Author = "BelbeZa" } };
                var regular=new XFont("Arial",8.5,XFontStyleEx.Regular);var bold=new XFont("Arial",8.5,XFontStyleEx.Bold);var title=new XFont("Arial",16,XFontStyleEx.Bold);var meta=new XFont("Arial",8,XFontStyleEx.Regular);
                var pages = ReportService.Paginate(report);
                // The count includes the chart page that comes before the paginated table pages.
                int total = pages.Count + 1;
                var firstPage = doc.AddPage(); firstPage.Size = PdfSharp.PageSize.A4; firstPage.Orientation = PdfSharp.PageOrientation.Landscape;
                using(var g=XGraphics.FromPdfPage(firstPage)){g.DrawString("BelbeZa · "+report.Title,title,XBrushes.Black,new XRect(28,22,785,24),XStringFormats.TopLeft);g.DrawString(report.Caption,meta,XBrushes.Black,new XRect(28,51,785,18),XStringFormats.TopLeft);
                 g.DrawString("Erstellt: "+report.Created.ToString("dd.MM.yyyy HH:mm"),meta,XBrushes.Gray,new XRect(28,66,785,18),XStringFormats.TopLeft);
                 // Scales the chart so that ChartLayout.Width fills the page width minus 28-point
                 // margins on each side. Save/Restore resets the transform, so the footer is drawn
                 // unscaled.
                 var graphics=g.Save();g.TranslateTransform(28,99);g.ScaleTransform((firstPage.Width.Point-56)/ChartLayout.Width);DrawCharts(g,report);g.Restore(graphics);
                 g.DrawString("Seite 1 / "+total+" · BelbeZa Haushaltsplan",meta,XBrushes.Gray,new XRect(28,firstPage.Height.Point-28,785,14),XStringFormats.TopLeft);}
                foreach(var pageInfo in pages)
                {
                    var page = doc.AddPage(); page.Size = PdfSharp.PageSize.A4; page.Orientation = PdfSharp.PageOrientation.Landscape;
                    using var g = XGraphics.FromPdfPage(page);
                    var formatter = new XTextFormatter(g);
                    // Here right is used as a width, not as an edge. On an 842-point-wide page it
                    // is 786, so with 4 columns colWidth = (786 − 235) / 4 = 137.75.
                    double left = 28, labelWidth = 235, right=page.Width.Point-56, colWidth = (right - labelWidth) / pageInfo.ColumnCount;
                    g.DrawString("BelbeZa · " + report.Title, title, XBrushes.Black, new XRect(left, 22, right, 24), XStringFormats.TopLeft);
                    g.DrawString(report.Caption, meta, XBrushes.Black, new XRect(left, 51, right, 18), XStringFormats.TopLeft);
                    g.DrawString("Erstellt: " + report.Created.ToString("dd.MM.yyyy HH:mm"), meta, XBrushes.Gray, new XRect(left, 66, right, 16), XStringFormats.TopLeft);
                    double y = 91;
                    g.DrawRectangle(new XSolidBrush(XColor.FromArgb(220, 238, 255)), left, y, right, 23);
                    g.DrawString("Position", bold, XBrushes.Black, new XRect(left + 4, y + 5, labelWidth - 8, 18), XStringFormats.TopLeft);
                    // pageInfo.ColumnStart offsets into the report's columns, so each page shows
                    // one slice of the columns.
                    for (int i = 0; i < pageInfo.ColumnCount; i++)
                        g.DrawString(report.Columns[pageInfo.ColumnStart + i], bold, XBrushes.Black, new XRect(left + labelWidth + i * colWidth, y, colWidth - 4, 23), XStringFormats.CenterRight);
                    y += 23;
                    foreach (var line in pageInfo.Lines)
                    {
                        if (line.Summary) g.DrawRectangle(new XSolidBrush(XColor.FromArgb(237, 243, 249)), left, y, right, 24);
                        // XTextFormatter wraps long labels inside the 23-point-high label box,
                        // which plain DrawString does not do.
                        formatter.DrawString(line.Label, line.Summary ? bold : regular, XBrushes.Black, new XRect(left + 4, y + 2, labelWidth - 8, 23));
                        for (int i = 0; i < pageInfo.ColumnCount; i++)
                            g.DrawString(line.Values[pageInfo.ColumnStart+i].ToString("N2", Money.German) + " €", line.Summary ? bold : regular, XBrushes.Black, new XRect(left + labelWidth + i * colWidth, y, colWidth - 4, 24), XStringFormats.CenterRight);
                        g.DrawLine(XPens.LightGray, left, y + 24, left + right, y + 24);
                        y += 24;
                    }
                    // The printed page number is pageInfo.Number + 1, out of a total that includes
                    // the chart page.
                    g.DrawString("Seite " + (pageInfo.Number + 1) + " / " + total + " · BelbeZa Haushaltsplan", meta, XBrushes.Gray, new XRect(left, page.Height.Point - 28, right, 14), XStringFormats.TopLeft);
                }
                doc.Save(temp);
            }));
    }
}
