/*
 * View model of the main window for a monthly household budget: it holds profiles, categories and
 * one editable row per position, and derives plan, actual and filtered totals from those rows.
 * InitializeAsync loads positions, categories and profiles and must run before LoadAsync, which
 * rebuilds the rows for a profile and month and computes the previous month's balance. Row edits
 * that change IsDirty refresh the totals and the top-expense bars; SaveAsync writes only dirty
 * rows and Revert restores them. Category, search text and the filled-only switch narrow
 * FilteredRows through one view filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.ViewModels
{
    public sealed class MainViewModel : ObservableObject
    {
        public ObservableCollection<Profile> Profiles { get; } = new ObservableCollection<Profile>();
        public ObservableCollection<Category> Categories { get; } = new ObservableCollection<Category>();
        public ObservableCollection<EntryRow> Rows { get; } = new ObservableCollection<EntryRow>();
        public ObservableCollection<ExpenseBar> TopExpenses { get; } = new ObservableCollection<ExpenseBar>();
        /// <summary>
        /// Default view over Rows; since Filter is set in the constructor, every Refresh reruns it
        /// over all rows.
        /// </summary>
        public ICollectionView FilteredRows { get; }
        public List<Position> Positions { get; private set; }
        public Profile Profile { get; private set; }
        /// <summary>
        /// Always the first day of a month, starting with the current one.
        /// </summary>
        public DateTime Month { get; private set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        public MainViewModel()
        {
            FilteredRows = CollectionViewSource.GetDefaultView(Rows);
            FilteredRows.Filter = Filter;
        }

        private Category _category;
        public Category SelectedCategory
        {
            get { return _category; }
            set
            {
                // Dependents are refreshed only when the value actually changes.
                if (Set(ref _category, value))
                {
                    ApplyFilter();
                    Changed("IsOverview");
                    Changed("IsEditor");
                    Changed("SectionTitle");
                }
            }
        }

        public bool IsOverview { get { return SelectedCategory == null || SelectedCategory.Id == -1; } }
        public bool IsEditor { get { return !IsOverview; } }
        public string SectionTitle { get { return SelectedCategory?.Title ?? "Übersicht"; } }
        private string _search = "";
        public string Search
        {
            get { return _search; }
            set { if (Set(ref _search, value)) ApplyFilter(); }
        }

        private bool _onlyFilled;
        public bool OnlyFilled
        {
            get { return _onlyFilled; }
            set { if (Set(ref _onlyFilled, value)) ApplyFilter(); }
        }
        private bool _isWorking;
        public bool IsWorking
        {
            get { return _isWorking; }
            set { if (Set(ref _isWorking, value)) Changed("CanWork"); }
        }
        public bool CanWork { get { return !IsWorking; } }
        public bool IsProfileReadOnly
        {
            get
            {
                // Counts profiles whose Id is at most the current one; above the license limit the
                // profile is read-only. With limit 2 and ids 1, 4, 7, profile 7 counts 3 and is
                // read-only, profile 4 counts 2 and stays editable.
                return Profile != null && Profiles.Count(p => p.Id <= Profile.Id) > App.License.ProfileLimit;
            }
        }
        public bool CanEditProfile { get { return !IsProfileReadOnly; } }
        public string LicenseInfo
        {
            get
            {
                // The read-only hint is appended only while the license itself is not expired.
                return App.License.Status + (IsProfileReadOnly && !App.License.IsExpired
                    ? " · Dieser Haushalt liegt über der freigeschalteten Anzahl und ist schreibgeschützt – Freischaltung unter Extras." : "");
            }
        }
        /// <summary>
        /// These values are computed from App.License, so call this after the license changes.
        /// </summary>
        public void RefreshLicense() { Changed("IsProfileReadOnly"); Changed("CanEditProfile"); Changed("LicenseInfo"); }
        private string _status = "Bereit";
        public string Status { get { return _status; } set { Set(ref _status, value); } }

        /// <summary>
        /// Computed on each read; RefreshTotals raises the notifications that make bindings re-read
        /// them.
        /// </summary>
        public bool HasChanges { get { return Rows.Any(r => r.IsDirty); } }
        public bool HasErrors { get { return Rows.Any(r => r.HasErrors); } }
        /// <summary>
        /// Input errors take precedence over unsaved changes.
        /// </summary>
        public string ChangeInfo { get { return HasErrors ? "Ungültige Eingaben – bitte korrigieren" : HasChanges ? "Ungespeicherte Änderungen" : "Alle Änderungen gespeichert"; } }
        public string MonthTitle { get { return Month.ToString("MMMM yyyy", Money.German); } }
        /// <summary>
        /// Positions of other kinds count neither as income nor as expense.
        /// </summary>
        public decimal PlanIncome { get { return Rows.Where(r => r.Position.Kind == GroupKind.Einnahmen).Sum(r => r.MonthlyPlan); } }
        public decimal PlanExpense { get { return Rows.Where(r => r.Position.Kind == GroupKind.Ausgaben).Sum(r => r.MonthlyPlan); } }
        public decimal PlanBalance { get { return PlanIncome - PlanExpense; } }
        public decimal ActualIncome { get { return Rows.Where(r => r.Position.Kind == GroupKind.Einnahmen).Sum(r => r.Actual); } }
        public decimal ActualExpense { get { return Rows.Where(r => r.Position.Kind == GroupKind.Ausgaben).Sum(r => r.Actual); } }
        public decimal ActualBalance { get { return ActualIncome - ActualExpense; } }
        private decimal _previousBalance;
        public decimal PreviousBalance { get { return _previousBalance; } }
        public decimal BalanceChange { get { return ActualBalance - PreviousBalance; } }
        /// <summary>
        /// Sums only rows that pass the current filter.
        /// </summary>
        public decimal FilteredPlan { get { return FilteredRows.Cast<EntryRow>().Sum(r => r.MonthlyPlan); } }
        public decimal FilteredActual { get { return FilteredRows.Cast<EntryRow>().Sum(r => r.Actual); } }
        public string DataPath { get { return App.Database.DatabasePath; } }

        public async System.Threading.Tasks.Task InitializeAsync(int? preferredProfile = null)
        {
            var profiles = await App.Database.GetProfilesAsync();
            Positions = await App.Database.GetPositionsAsync();
            var cats = await App.Database.GetCategoriesAsync();
            Profiles.Clear(); foreach (var p in profiles) Profiles.Add(p);
            // Two synthetic entries lead the list: -1 for the overview and -2 for all positions,
            // followed by the stored categories.
            Categories.Clear(); Categories.Add(new Category { Id = -1, Name = "Übersicht" }); Categories.Add(new Category { Id = -2, Name = "Alle Positionen" }); foreach (var c in cats) Categories.Add(c);
            SelectedCategory = Categories[0];
            // Preference order is the requested id, then the profile named in the settings, then
            // the first one; First throws when no profile exists.
            var selected = Profiles.FirstOrDefault(p => p.Id == preferredProfile) ?? Profiles.FirstOrDefault(p => p.Name == App.Settings.ProfileName) ?? Profiles.First();
            await LoadAsync(selected, Month);
        }

        public async System.Threading.Tasks.Task LoadAsync(Profile profile, DateTime month)
        {
            // Both months are read before Rows is touched, so a failing query leaves the current
            // rows in place.
            var entries = await App.Database.GetMonthAsync(profile.Id, month);
            var previous = await App.Database.GetMonthAsync(profile.Id, month.AddMonths(-1));
            // Unsubscribing keeps discarded rows from triggering refreshes.
            foreach (var r in Rows) r.PropertyChanged -= OnRowChanged;
            Rows.Clear(); Profile = profile; Month = new DateTime(month.Year, month.Month, 1);
            foreach (var position in Positions)
            {
                // TryGetValue leaves entry null when nothing is stored, so every position still
                // gets a row.
                Entry entry; entries.TryGetValue(position.Id, out entry);
                var row = new EntryRow(position, entry); row.PropertyChanged += OnRowChanged; Rows.Add(row);
            }
            // Previous actuals count positive for income, negative for expenses and zero
            // otherwise: income 2000 and expenses 1500 give 500.
            _previousBalance = Positions.Sum(p => previous.ContainsKey(p.Id) ? previous[p.Id].Actual * (p.Kind == GroupKind.Einnahmen ? 1 : p.Kind == GroupKind.Ausgaben ? -1 : 0) : 0m);
            RefreshLicense(); Changed("Profile"); Changed("Month"); Changed("MonthTitle"); Changed("PreviousBalance");
            ApplyFilter(); RefreshTotals();
        }

        public async System.Threading.Tasks.Task SaveAsync()
        {
            // Validation comes first, so nothing reaches the database while any row has errors.
            if (HasErrors)
                throw new InvalidOperationException("Bitte die markierten Betragsfelder korrigieren. Es wurden keine Daten gespeichert.");
            var dirty = Rows.Where(r => r.IsDirty).Select(r => r.ToEntry()).ToList();
            if (dirty.Count == 0) return;
            await App.Database.SaveAsync(Profile.Id, Month, dirty);
            // Rows are accepted only after the database save returns, so a failed save leaves them
            // dirty; the list is a snapshot because Accept changes IsDirty.
            foreach (var row in Rows.Where(r => r.IsDirty).ToList()) row.Accept();
            RefreshTotals();
            Status = "Gespeichert · " + DateTime.Now.ToString("HH:mm:ss");
        }

        public void Revert()
        {
            foreach (var row in Rows.Where(r => r.IsDirty).ToList()) row.Revert();
            // The filter is rerun because reverted values can change which rows count as filled.
            ApplyFilter(); RefreshTotals();
        }

        private bool Filter(object item)
        {
            var row = (EntryRow)item;
            // Only real categories (Id 0 or above) narrow the rows; -1 and -2 show every row.
            if (SelectedCategory != null && SelectedCategory.Id >= 0 && row.Position.CategoryId != SelectedCategory.Id) return false;
            if (OnlyFilled && !row.HasValue) return false;
            return PositionSearch.Matches(row.Position.FieldKey, row.Label, row.Category, row.Note, Search);
        }
        public void ApplyFilter() { FilteredRows.Refresh(); Changed("FilteredPlan"); Changed("FilteredActual"); }
        /// <summary>
        /// Only IsDirty changes trigger a refresh, not every keystroke in a row.
        /// </summary>
        private void OnRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == "IsDirty") RefreshTotals(); }
        public void RefreshTotals()
        {
            foreach (var name in new[] { "PlanIncome", "PlanExpense", "PlanBalance", "ActualIncome", "ActualExpense", "ActualBalance", "BalanceChange", "FilteredPlan", "FilteredActual", "HasChanges", "HasErrors", "ChangeInfo" }) Changed(name);
            // Expense rows are summed per category name and the five largest kept; 400, 100 and 50
            // stay in that order.
            var bars = Rows.Where(r => r.Position.Kind == GroupKind.Ausgaben)
                .GroupBy(r => r.Position.CategoryName)
                .Select(g => new ExpenseBar { Name = g.Key, Amount = g.Sum(r => r.Actual) })
                .OrderByDescending(x => x.Amount).Take(5).ToList();
            var max = bars.Count == 0 ? 0 : bars.Max(x => x.Amount);
            // Each bar is scaled to the largest: with 400 and 100 the bars get 100 and 25 percent;
            // negative amounts give 0, and all bars are 0 when the largest is not positive.
            TopExpenses.Clear(); foreach (var bar in bars) { bar.Percent = max <= 0 ? 0 : Math.Max(0, (double)(bar.Amount / max * 100)); TopExpenses.Add(bar); }
        }
    }
    /// <summary>
    /// One top-expense bar; Percent runs from 0 to 100 relative to the largest bar.
    /// </summary>
    public sealed class ExpenseBar { public string Name { get; set; } public decimal Amount { get; set; } public double Percent { get; set; } }
}
