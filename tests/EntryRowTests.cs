/*
 * Tests EntryRow, the editable form of one position's entry. It holds German-formatted text for
 * plan and actual and raises PropertyChanged and ErrorsChanged as fields change. It also keeps a
 * saved baseline that Accept moves forward and Revert returns to.
 */
using BelbeZa.Haushaltsplan.Models;
using BelbeZa.Haushaltsplan.ViewModels;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    public class EntryRowTests
    {
        private static readonly Position CarTax = new Position { Id = 7, Label = "Kfz-Steuer", CategoryName = "Mobilität / Verkehr", Kind = GroupKind.Ausgaben };

        [Fact]
        public void ARowIsEditedCheckedSavedAndReverted()
        {
            // 18000 cents with interval 12 show as 180,00 and give a monthly plan of 180,00 / 12 =
            // 15,00. The empty actual text means no actual amount.
            var row = new EntryRow(CarTax, new Entry { PositionId = 7, PlanCents = 18000, IntervalMonths = 12, Note = "Kfz" });
            var changed = new List<string>();
            var errors = new List<string>();
            row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            row.ErrorsChanged += (_, e) => errors.Add(e.PropertyName);
            Assert.Equal(("180,00", "", 15.00m, false, true), (row.PlanText, row.ActualText, row.MonthlyPlan, row.IsDirty, row.HasValue));

            // Interval 6 gives 180,00 / 6 = 30,00, and the dotted thousands form 1.234,5 reads as
            // 1234,50.
            row.IntervalMonths = 6;
            row.ActualText = "1.234,5";
            Assert.Equal((30.00m, 1234.50m, true), (row.MonthlyPlan, row.Actual, row.IsDirty));
            Assert.Contains("IsDirty", changed);
            Assert.Contains("MonthlyPlan", changed);

            // Unreadable text and a disallowed interval each raise ErrorsChanged once, in that
            // order. While the plan is invalid the monthly plan falls back to 0, and
            // GetErrors(null) gathers the errors of all properties.
            row.PlanText = "zwölf";
            row.IntervalMonths = 2;
            Assert.Equal((true, 0m), (row.HasErrors, row.MonthlyPlan));
            Assert.Equal(new[] { "PlanText", "IntervalMonths" }, errors);
            Assert.StartsWith("Planbetrag:", Assert.Single(row.GetErrors("PlanText").Cast<string>()));
            Assert.Equal(2, row.GetErrors(null).Cast<string>().Count());

            row.PlanText = "200";
            row.IntervalMonths = 12;
            Assert.False(row.HasErrors);
            // ToEntry converts back to cents: 200 becomes 20000 and 1234,50 becomes 123450.
            var entry = row.ToEntry();
            Assert.Equal((7, 20000L, 123450L, 12, "Kfz"), (entry.PositionId, entry.PlanCents.Value, entry.ActualCents.Value, entry.IntervalMonths, entry.Note));
            row.Accept();
            Assert.False(row.IsDirty);

            // Revert restores the accepted text and note and also clears the pending error.
            row.PlanText = "x";
            row.Note = "";
            Assert.True(row.IsDirty && row.HasErrors);
            row.Revert();
            Assert.Equal(("200,00", "Kfz", false, false), (row.PlanText, row.Note, row.IsDirty, row.HasErrors));
            Assert.Empty(row.GetErrors("PlanText").Cast<string>());
        }

        [Fact]
        public void APositionWithNothingSavedStartsEmpty()
        {
            // Without a saved entry the row starts blank with interval 1. A whitespace-only note
            // makes the row dirty but does not count as a value. An actual of 0 does count, so
            // zero is kept apart from empty.
            var row = new EntryRow(CarTax, null);
            Assert.Equal(("", 1, false, false, 0m), (row.PlanText, row.IntervalMonths, row.HasValue, row.IsDirty, row.MonthlyPlan));
            row.Note = " ";
            Assert.Equal((false, true), (row.HasValue, row.IsDirty));
            row.Note = "";
            row.ActualText = "0";
            Assert.Equal((true, true), (row.HasValue, row.IsDirty));
        }
    }
}
