using System;

namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>One position in one month - the unit a report is summed from.</summary>
    public sealed class ReportRecord
    {
        public Position Position { get; set; }
        /// <summary>
        /// The month the entry belongs to.
        /// </summary>
        public DateTime Month { get; set; }
        public Entry Entry { get; set; }
    }
}
