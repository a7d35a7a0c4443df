/*
 * Presents one profile's month of budget positions as editable EntryRow objects. It adds a
 * filtered view, plan and actual totals, a comparison with the previous month and the five largest
 * expense categories. InitializeAsync loads profiles, positions and categories, picks a profile
 * and calls LoadAsync, which rebuilds Rows with one row per position and subscribes to each row.
 * Totals are computed on read, and RefreshTotals raises their change events after load, save and
 * revert, and whenever a row's IsDirty changes. SaveAsync writes only dirty rows and depends on
 * LoadAsync having set Profile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Data;
using BelbeZa.Haushaltsplan.Models;

namespace BelbeZa.Haushaltsplan.ViewModels;

/// <summary>
/// Set stores a value and raises PropertyChanged only when the value differs, returning whether it
/// did. Setters can therefore run follow-up work, such as refiltering, only on a real change.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null) {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; Changed(name); return true;
    }
}

public sealed class MainViewModel : ObservableObject {
    public ObservableCollection<Profile> Profiles { get; } = new();
    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<EntryRow> Rows { get; } = new();
    public ObservableCollection<ExpenseBar> TopExpenses { get; } = new();
    /// <summary>
    /// This is the default view over Rows, with Filter attached in the constructor. FilteredPlan
    /// and FilteredActual sum only the rows it currently lets through.
    /// </summary>
    public ICollectionView FilteredRows { get; }
    public List<Position> Positions { get; private set; } = new();
    public Profile? Profile { get; private set; }
    public DateTime Month { get; private set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private Category? _category;
    /// <summary>
    /// Changing the category re-runs the filter and notifies IsOverview, IsEditor and SectionTitle,
    /// because all three are computed from SelectedCategory.
    /// </summary>
    public Category? SelectedCategory { get => _category; set { if (Set(ref _category, value)) { ApplyFilter(); Changed(nameof(IsOverview)); Changed(nameof(IsEditor)); Changed(nameof(SectionTitle)); } } }
    /// <summary>
    /// Id -1 is the synthetic Übersicht entry added in InitializeAsync. The -2 entry (Alle
    /// Positionen) counts as editor mode but applies no category filter.
    /// </summary>
    public bool IsOverview => SelectedCategory is null || SelectedCategory.Id == -1;
    public bool IsEditor => !IsOverview;
    public string SectionTitle => SelectedCategory?.Title ?? "Übersicht";
    private string _search = "";
    public string Search { get => _search; set { if (Set(ref _search, value)) ApplyFilter(); } }
    private bool _onlyFilled;
    public bool OnlyFilled { get => _onlyFilled; set { if (Set(ref _onlyFilled, value)) ApplyFilter(); } }
    private bool _isWorking;
    public bool IsWorking { get => _isWorking; set { if (Set(ref _isWorking, value)) Changed(nameof(CanWork)); } }
    public bool CanWork => !IsWorking;
    /// <summary>
    /// A profile is read-only when more profiles have an Id at or below its own than the licence
    /// allows. Example: with limit 1 and profile ids 1, 4 and 7, profile 1 counts 1 and stays
    /// editable, while profile 4 counts 2 and is read-only.
    /// </summary>
    public bool IsProfileReadOnly => Profile is not null && Profiles.Count(p => p.Id <= Profile.Id) > App.License.ProfileLimit;
    public bool CanEditProfile => !IsProfileReadOnly;
    public string LicenseInfo => App.License.Status + (IsProfileReadOnly ? " · Dieses Profil ist schreibgeschützt – Freischaltung unter Extras." : "");
    /// <summary>
    /// These licence-derived properties are computed on read, so this raises their change events
    /// after a licence change or a profile switch.
    /// </summary>
    public void RefreshLicense() { Changed(nameof(IsProfileReadOnly)); Changed(nameof(CanEditProfile)); Changed(nameof(LicenseInfo)); }
    private string _status = "Bereit";
    public string Status { get => _status; set => Set(ref _status, value); }
    public bool HasChanges => Rows.Any(r => r.IsDirty);
    public bool HasErrors => Rows.Any(r => r.HasErrors);
    public string ChangeInfo => !HasErrors
        ? (HasChanges ? "Ungespeicherte Änderungen" : "Alle Änderungen gespeichert")
        : "Ungültige Eingaben – bitte korrigieren";

    public string MonthTitle => Month.ToString("MMMM yyyy", Money.German);
    public decimal PlanIncome => Rows.Where(r => r.Position.Kind == GroupKind.Einnahmen).Sum(r => r.MonthlyPlan);
    public decimal PlanExpense => Rows.Where(r => r.Position.Kind == GroupKind.Ausgaben).Sum(r => r.MonthlyPlan);
    public decimal PlanBalance => PlanIncome - PlanExpense;
    public decimal ActualIncome => Rows.Where(r => r.Position.Kind == GroupKind.Einnahmen).Sum(r => r.Actual);
    public decimal ActualExpense => Rows.Where(r => r.Position.Kind == GroupKind.Ausgaben).Sum(r => r.Actual);
    public decimal ActualBalance => ActualIncome - ActualExpense;
    private decimal _previousBalance;
    public decimal PreviousBalance => _previousBalance;
    /// <summary>
    /// This compares the current actual balance with the previous month's actual balance, which
    /// LoadAsync computes.
    /// </summary>
    public decimal BalanceChange => ActualBalance - PreviousBalance;
    public decimal FilteredPlan => FilteredRows.Cast<EntryRow>().Sum(r => r.MonthlyPlan);
    public decimal FilteredActual => FilteredRows.Cast<EntryRow>().Sum(r => r.Actual);
    public string DataPath => App.Database.DatabasePath;

    public MainViewModel() { FilteredRows = CollectionViewSource.GetDefaultView(Rows); FilteredRows.Filter = Filter; }

    public async Task InitializeAsync(int? preferredProfile = null) {
        var profiles = await App.Database.GetProfilesAsync();
        Positions = await App.Database.GetPositionsAsync();
        var categories = await App.Database.GetCategoriesAsync();
        Profiles.Clear(); foreach (var profile in profiles) Profiles.Add(profile);
        Categories.Clear();
        Categories.Add(new Category { Id = -1, Name = "Übersicht" });
        Categories.Add(new Category { Id = -2, Name = "Alle Positionen" });
        foreach (var category in categories) Categories.Add(category);
        // Selecting the overview here also runs ApplyFilter on the still-old rows before LoadAsync
        // rebuilds them.
        SelectedCategory = Categories[0];
        // Preference order is the requested profile id, then the profile named in the settings,
        // then the first profile. With no profiles at all, First throws InvalidOperationException.
        var selected = Profiles.FirstOrDefault(p => p.Id == preferredProfile)
            ?? Profiles.FirstOrDefault(p => p.Name == App.Settings.ProfileName)
            ?? Profiles.First();
        await LoadAsync(selected, Month);
    }

    public async Task LoadAsync(Profile profile, DateTime month) {
        // Both months are fetched before any state changes, so a failing query leaves the current
        // rows and profile as they were.
        var entries = await App.Database.GetMonthAsync(profile.Id, month);
        var previous = await App.Database.GetMonthAsync(profile.Id, month.AddMonths(-1));
        // Old rows are unsubscribed before clearing, so discarded rows can no longer trigger
        // RefreshTotals.
        foreach (var row in Rows) row.PropertyChanged -= OnRowChanged;
        Rows.Clear();
        Profile = profile; Month = new DateTime(month.Year, month.Month, 1);
        // Every position gets a row. Its entry stays null when the month holds no stored value for
        // that position.
        foreach (var position in Positions) {
            entries.TryGetValue(position.Id, out var entry);
            var row = new EntryRow(position, entry);
            row.PropertyChanged += OnRowChanged;
            Rows.Add(row);
        }
        // Income counts as positive, expense as negative and any other kind as zero. Example: last
        // month's actual income of 2500 and expenses of 1800 give 700.
        _previousBalance = Positions.Sum(position => previous.ContainsKey(position.Id)
            ? previous[position.Id].Actual * (position.Kind == GroupKind.Einnahmen ? 1 : position.Kind == GroupKind.Ausgaben ? -1 : 0)
            : decimal.Zero);
        RefreshLicense();
        Changed(nameof(Profile)); Changed(nameof(Month)); Changed(nameof(MonthTitle)); Changed(nameof(PreviousBalance));
        ApplyFilter(); RefreshTotals();
    }

    public async Task SaveAsync() {
        // Any invalid row blocks the whole save before anything is written.
        if (HasErrors) throw new InvalidOperationException("Bitte die markierten Betragsfelder korrigieren. Es wurden keine Daten gespeichert.");
        var dirty = Rows.Where(r => r.IsDirty).Select(r => r.ToEntry()).ToList();
        // With nothing dirty there is no database call and no status update.
        if (dirty.Count == 0) return;
        // Profile is set by LoadAsync, which must have run first.
        await App.Database.SaveAsync(Profile!.Id, Month, dirty);
        // Rows are accepted only after the database call has returned, so if it throws they stay
        // dirty and can be saved again. The loop works on a snapshot list taken before Accept
        // runs.
        foreach (var row in Rows.Where(r => r.IsDirty).ToList()) row.Accept();
        RefreshTotals();
        Status = "Gespeichert · " + DateTime.Now.ToString("HH:mm:ss");
    }

    public void Revert() {
        foreach (var row in Rows.Where(r => r.IsDirty).ToList()) row.Revert();
        // Reverted values can change HasValue and search matches, so the filter is reapplied along
        // with the totals.
        ApplyFilter(); RefreshTotals();
    }

    private bool Filter(object item) {
        var row = (EntryRow)item;
        // Only real category ids (0 and up) filter by category; the negative sentinel entries show
        // every position.
        if (SelectedCategory is not null && SelectedCategory.Id >= 0 && row.Position.CategoryId != SelectedCategory.Id) return false;
        if (OnlyFilled && !row.HasValue) return false;
        return PositionSearch.Matches(row.Position.FieldKey, row.Label, row.Category, row.Note, Search);
    }

    public void ApplyFilter() { FilteredRows.Refresh(); Changed(nameof(FilteredPlan)); Changed(nameof(FilteredActual)); }
    /// <summary>
    /// Totals refresh only when a row reports a change of IsDirty, not on every property change.
    /// </summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(EntryRow.IsDirty)) RefreshTotals(); }

    public void RefreshTotals() {
        // All these properties are computed on read, so raising their names makes bindings query
        // them again.
        foreach (var name in new[] { nameof(PlanIncome), nameof(PlanExpense), nameof(PlanBalance), nameof(ActualIncome), nameof(ActualExpense), nameof(ActualBalance), nameof(BalanceChange), nameof(FilteredPlan), nameof(FilteredActual), nameof(HasChanges), nameof(HasErrors), nameof(ChangeInfo) }) Changed(name);
        // Expense rows are grouped by category name and summed by actual amount, and the five
        // largest groups are kept.
        var top = Rows.Where(r => r.Position.Kind == GroupKind.Ausgaben).GroupBy(r => r.Position.CategoryName)
            .Select(g => new ExpenseBar { Name = g.Key, Amount = g.Sum(r => r.Actual) }).OrderByDescending(x => x.Amount).Take(5).ToList();
        decimal max = top.Count == 0 ? 0 : top.Max(x => x.Amount);
        TopExpenses.Clear();
        // Percent is relative to the largest amount, and negative amounts clamp to 0. Example:
        // 400, 200 and -50 give 100, 50 and 0. If the largest amount is 0 or less, every bar is 0.
        foreach (var item in top) { item.Percent = max <= 0 ? 0 : Math.Max(0, (double)(item.Amount / max * 100)); TopExpenses.Add(item); }
    }
}

/// <summary>
/// Holds the name, actual total and relative bar length in percent for one TopExpenses entry.
/// </summary>
public sealed class ExpenseBar { public string? Name { get; set; } public decimal Amount { get; set; } public double Percent { get; set; } }
