/*
 * Options for what a report shows and which chart shapes it draws.
 */
namespace BelbeZa.Haushaltsplan.Services
{
    public enum ReportMode { Plan, Ist, Abweichung }
    public enum ChartShapeKind { Rectangle, Text, Line, Pie }
}
