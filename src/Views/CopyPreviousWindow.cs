using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BelbeZa.Haushaltsplan.Models;
using BelbeZa.Haushaltsplan.ViewModels;

namespace BelbeZa.Haushaltsplan.Views;

/// <summary>One position that can take last month's plan amount and rhythm.</summary>
public sealed class CopyPreviousItem : ObservableObject
{
    private bool _selected = true;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public EntryRow Target { get; init; } = null!;
    public Entry Source { get; init; } = null!;
    public string Label => Target.Label;
    public string PreviousPlan => Money.Edit(Source.PlanCents);
    public string PreviousRhythm => Rhythm.All.FirstOrDefault(r => r.Months == Source.IntervalMonths)?.Name ?? Source.IntervalMonths + " Monate";
    public string CurrentPlan => Target.PlanText;
}

/// <summary>Lets the user choose the positions whose plan values MainWindow copies from last month.</summary>
public sealed class CopyPreviousWindow : Window
{
    public List<CopyPreviousItem> Items { get; }

    public CopyPreviousWindow(List<EntryRow> rows, Dictionary<int, Entry> previous)
    {
        Items = rows.Select(r => new CopyPreviousItem { Target = r, Source = previous[r.Position.Id] }).ToList();
        DialogUi.Setup(this, "Planwerte aus dem Vormonat übernehmen", 820, 560, "Erfassung");
        MinWidth = 560; MinHeight = 360;
        var root = new DockPanel { Margin = new Thickness(20) };
        root.Children.Add(Docked(new TextBlock { Text = "Planbetrag und Rhythmus der ausgewählten Positionen werden übernommen. Istwerte und Notizen bleiben unverändert.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) }, Dock.Top));
        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var selection = new StackPanel { Orientation = Orientation.Horizontal };
        selection.Children.Add(DialogUi.Button("Alle", () => Items.ForEach(i => i.Selected = true), false));
        selection.Children.Add(DialogUi.Button("Keine", () => Items.ForEach(i => i.Selected = false), false));
        var close = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        close.Children.Add(DialogUi.Button("Abbrechen", () => DialogResult = false, false));
        close.Children.Add(DialogUi.Button("Übernehmen", () => DialogResult = true, true));
        actions.Children.Add(Docked(selection, Dock.Left)); actions.Children.Add(close);
        root.Children.Add(Docked(actions, Dock.Bottom));
        var grid = new DataGrid { ItemsSource = Items, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Übernehmen", Binding = new Binding("Selected") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        grid.Columns.Add(new DataGridTextColumn { Header = "Position", Binding = new Binding("Label") { Mode = BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Plan Vormonat", Binding = new Binding("PreviousPlan") { Mode = BindingMode.OneWay }, IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "Rhythmus", Binding = new Binding("PreviousRhythm") { Mode = BindingMode.OneWay }, IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "Plan dieser Monat", Binding = new Binding("CurrentPlan") { Mode = BindingMode.OneWay }, IsReadOnly = true });
        root.Children.Add(grid);
        Content = root;
    }

    private static UIElement Docked(UIElement element, Dock dock) { DockPanel.SetDock(element, dock); return element; }
}
