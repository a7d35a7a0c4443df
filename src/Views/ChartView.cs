using System;
using System.Windows;
using System.Windows.Media;
using BelbeZa.Haushaltsplan.Services;

namespace BelbeZa.Haushaltsplan.Views;

/// <summary>
/// Draws the shapes of ChartLayout.Build on screen and in print, as ExportService draws them into
/// the PDF. Its size is the layout's 1000 x 530 units; a Viewbox scales it.
/// </summary>
public sealed class ChartView : FrameworkElement
{
    private ReportSnapshot? _report;

    public ChartView() { Width = ChartLayout.Width; Height = ChartLayout.Height; }

    public ReportSnapshot? Report { get => _report; set { _report = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext context)
    {
        if (_report == null) return;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var shape in ChartLayout.Build(_report))
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(shape.Color));
            switch (shape.Kind)
            {
                case ChartShapeKind.Rectangle:
                    context.DrawRectangle(brush, null, new Rect(shape.X, shape.Y, shape.Width, shape.Height));
                    break;
                case ChartShapeKind.Text:
                    var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, shape.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                    context.DrawText(new FormattedText(shape.Text, Models.Money.German, FlowDirection.LeftToRight, typeface, shape.FontSize, brush, pixelsPerDip), new Point(shape.X, shape.Y));
                    break;
                case ChartShapeKind.Line:
                    context.DrawLine(new Pen(brush, 1), new Point(shape.X, shape.Y), new Point(shape.X + shape.Width, shape.Y + shape.Height));
                    break;
                default:
                    double radiusX = shape.Width / 2, radiusY = shape.Height / 2;
                    var center = new Point(shape.X + radiusX, shape.Y + radiusY);
                    if (shape.SweepAngle >= 359.999999) { context.DrawEllipse(brush, null, center, radiusX, radiusY); break; }
                    // Angles in degrees, clockwise from the positive x axis, as PDFsharp's DrawPie reads them.
                    Point At(double degrees) => new Point(center.X + radiusX * Math.Cos(degrees * Math.PI / 180), center.Y + radiusY * Math.Sin(degrees * Math.PI / 180));
                    var slice = new StreamGeometry();
                    using (var figure = slice.Open())
                    {
                        figure.BeginFigure(center, true, true);
                        figure.LineTo(At(shape.StartAngle), false, false);
                        figure.ArcTo(At(shape.StartAngle + shape.SweepAngle), new Size(radiusX, radiusY), 0, shape.SweepAngle > 180, SweepDirection.Clockwise, false, false);
                    }
                    slice.Freeze();
                    context.DrawGeometry(brush, null, slice);
                    break;
            }
        }
    }
}
