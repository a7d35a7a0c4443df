using System;

namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>The amounts of one position. Amounts are stored as whole cents (decimal + Round-Half-Up),
    /// never as floating point. Null means "not entered" and is treated as 0 only in the calculation.</summary>
    public sealed class Entry
    {
        public int PositionId { get; set; }

        /// <summary>Planned amount of one instalment, stored as whole cents. Null = "not entered".</summary>
        public long? PlanCents { get; set; }

        /// <summary>The cycle this amount recurs in: 1 = monthly, 3 = quarterly, 6 = half-yearly, 12 = yearly.
        /// Converted into a monthly budget by Monthly().</summary>
        public int IntervalMonths { get; set; } = 1;

        public string Note { get; set; } = "";

        /// <summary>Actual amount of this position, as whole cents. Null = "not entered".</summary>
        public long? ActualCents { get; set; }

        /// <summary>
        /// A shallow copy is enough: all fields are values or strings, so changing the copy leaves
        /// the original untouched.
        /// </summary>
        public Entry Copy()
        {
            return (Entry)MemberwiseClone();
        }

        /// <summary>The planned monthly amount, derived from the stored cycle.</summary>
        public decimal MonthlyPlan
        {
            // Plan amount spread over the cycle, e.g. 18000 cents yearly gives 15,00 EUR a month.
            get { return Money.Monthly(PlanCents, IntervalMonths); }
        }

        /// <summary>
        /// An actual amount that was not entered counts as 0 here; 12345 cents gives 123,45.
        /// </summary>
        public decimal Actual
        {
            get { return (ActualCents ?? 0) / 100m; }
        }
    }
}
