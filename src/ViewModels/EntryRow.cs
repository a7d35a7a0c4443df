using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.ViewModels
{
    /// <summary>
    /// One position of the shown month in the grid. Amounts are kept as typed; text that
    /// Money.TryParse refuses, or a rhythm outside Rhythm.All, is an error of that property and
    /// counts as 0 in the totals. The saved state is what IsDirty compares with and Revert returns to.
    /// </summary>
    public sealed class EntryRow : ObservableObject, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        private Entry _saved;
        private string _planText, _actualText, _note;
        private int _intervalMonths;

        /// <summary>
        /// A position with nothing saved for the month passes a null entry and starts empty.
        /// </summary>
        public EntryRow(Position position, Entry entry)
        {
            Position = position;
            _saved = entry != null ? entry.Copy() : new Entry { PositionId = position.Id };
            Load();
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public Position Position { get; }
        public string Label { get { return Position.Label; } }
        public string Category { get { return Position.CategoryName; } }

        public string PlanText { get { return _planText; } set { Edit(ref _planText, value ?? ""); } }
        public string ActualText { get { return _actualText; } set { Edit(ref _actualText, value ?? ""); } }
        public int IntervalMonths { get { return _intervalMonths; } set { Edit(ref _intervalMonths, value); } }
        public string Note { get { return _note; } set { Edit(ref _note, value ?? ""); } }

        public decimal MonthlyPlan { get { return HasErrorFor("PlanText") || HasErrorFor("IntervalMonths") ? 0m : Money.Monthly(Cents(_planText), _intervalMonths); } }
        public decimal Actual { get { return HasErrorFor("ActualText") ? 0m : (Cents(_actualText) ?? 0) / 100m; } }
        public bool HasValue { get { return _planText.Trim().Length > 0 || _actualText.Trim().Length > 0 || !string.IsNullOrWhiteSpace(_note); } }

        /// <summary>
        /// Text that cannot be read as an amount never equals a saved amount, so an invalid row is
        /// always dirty and Revert reaches it.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return Differs(_planText, _saved.PlanCents) || Differs(_actualText, _saved.ActualCents)
                    || _intervalMonths != _saved.IntervalMonths || _note != (_saved.Note ?? "");
            }
        }

        public bool HasErrors { get { return _errors.Count > 0; } }

        /// <summary>A null or empty name asks for the errors of every property.</summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName)) return _errors.Values.ToList();
            string error;
            return _errors.TryGetValue(propertyName, out error) ? new[] { error } : new string[0];
        }

        /// <summary>Only called while the row has no errors.</summary>
        public Entry ToEntry()
        {
            return new Entry { PositionId = Position.Id, PlanCents = Cents(_planText), ActualCents = Cents(_actualText), IntervalMonths = _intervalMonths, Note = _note };
        }

        public void Accept()
        {
            _saved = ToEntry();
            Changed("IsDirty");
        }

        public void Revert()
        {
            Load();
            foreach (var name in new[] { "PlanText", "ActualText", "IntervalMonths", "Note" }) Changed(name);
            Totals();
        }

        private void Load()
        {
            _planText = Money.Edit(_saved.PlanCents);
            _actualText = Money.Edit(_saved.ActualCents);
            _intervalMonths = _saved.IntervalMonths;
            _note = _saved.Note ?? "";
            foreach (var name in _errors.Keys.ToList()) SetError(name, null);
        }

        private void Edit<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (!Set(ref field, value, name)) return;
            SetError("PlanText", Money.TryParse(_planText, out _) ? null : "Planbetrag: Bitte einen Betrag wie 1234,56 eingeben.");
            SetError("ActualText", Money.TryParse(_actualText, out _) ? null : "Istbetrag: Bitte einen Betrag wie 1234,56 eingeben.");
            SetError("IntervalMonths", Rhythm.All.Any(r => r.Months == _intervalMonths) ? null : "Rhythmus: Bitte " + string.Join(", ", Rhythm.All.Select(r => r.Months)) + " Monate wählen.");
            Totals();
        }

        private void Totals()
        {
            foreach (var name in new[] { "MonthlyPlan", "Actual", "HasValue", "HasErrors", "IsDirty" }) Changed(name);
        }

        private void SetError(string name, string error)
        {
            string current;
            _errors.TryGetValue(name, out current);
            if (current == error) return;
            if (error == null) _errors.Remove(name); else _errors[name] = error;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(name));
        }

        private bool HasErrorFor(string name) { return _errors.ContainsKey(name); }

        private static long? Cents(string text)
        {
            long? cents;
            return Money.TryParse(text, out cents) ? cents : null;
        }

        private static bool Differs(string text, long? saved)
        {
            long? cents;
            return !Money.TryParse(text, out cents) || cents != saved;
        }
    }
}
