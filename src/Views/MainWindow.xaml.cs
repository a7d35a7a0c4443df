/*
 * Code-behind for the main budget window, passing actions from the selection boxes, the entry grid
 * and the menus to the MainViewModel and to app-wide services for the database, settings, license
 * and updates. Nearly every action runs through RunAsync, which uses the view model's IsWorking
 * flag to allow one operation at a time and turns exceptions into a log entry, status text and a
 * message box. Actions that leave the current month or open a dialog first call EnsureSavedAsync,
 * which commits grid edits and asks whether to save, discard or cancel. The _syncing flag mutes
 * selection handlers while SyncControls copies view model state into the controls. The
 * _closeAllowed flag lets OnClosing pass once a close has been approved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelbeZa.Haushaltsplan.Models;
using BelbeZa.Haushaltsplan.Services;

namespace BelbeZa.Haushaltsplan.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same instance is the DataContext, so XAML bindings and this code-behind share one view
    /// model state.
    /// </summary>
    private readonly ViewModels.MainViewModel _vm = new();
    /// <summary>
    /// Set only after the first load and SyncControls succeed; until then the handlers ignore
    /// events, so selection changes during startup trigger no loads.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Starts true so that selection events raised while the controls are built and filled are
    /// ignored until the first SyncControls clears it.
    /// </summary>
    private bool _syncing = true;

    /// <summary>
    /// When true, OnClosing lets the close go ahead without asking; it is set right before each
    /// programmatic Close that must not prompt.
    /// </summary>
    private bool _closeAllowed;
    /// <summary>
    /// Stops update checks from overlapping, for example the startup check and a menu click.
    /// </summary>
    private bool _checkingUpdates;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Month names come from formatting the first of each month in the year 2000 with the
        // German culture; index 0 is January, matching SelectedIndex = Month - 1 in SyncControls.
        MonthBox.ItemsSource = Enumerable.Range(1, 12).Select(m => new DateTime(2000, m, 1).ToString("MMMM", Money.German)).ToList();
        // Range(1901, 299) yields the years 1901 to 2199, the same bounds that ChangeMonthAsync
        // accepts.
        YearBox.ItemsSource = Enumerable.Range(1901, 299).ToList();
        HelpService.Attach(this, "Start");
        WindowStateService.Attach(this, "Hauptfenster");
        // Ctrl+S saves; the command is disabled before loading has finished and while another
        // operation runs.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Save,
            async (_, _) => await RunAsync(SaveAsync),
            (_, e) => e.CanExecute = _ready && !_vm.IsWorking));
        InputBindings.Add(new KeyBinding(ApplicationCommands.Save, Key.S, ModifierKeys.Control));
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised again, for example when the window is re-added to the visual tree;
        // once initialized, it is not loaded twice.
        if (_ready) return;
        // _ready is set inside the action, so it stays false if InitializeAsync throws.
        var loaded = await RunAsync(async () => { await _vm.InitializeAsync(); SyncControls(); _ready = true; });
        // A failed start closes the window without the unsaved-changes prompt.
        if (!loaded) { _closeAllowed = true; Close(); return; }
        CheckLicenseAtStartup();
        // The startup update check runs only after the license dialogs have closed.
        if (App.Settings.CheckAtStartup) await CheckUpdatesAsync(true);
    }

    private void CheckLicenseAtStartup()
    {
        // Any failure here is only logged, so startup goes on.
        try
        {
            var service = App.License;
            // An expired license always shows a warning and then the license window; the title
            // depends on whether the license or the trial ran out.
            if (service.IsExpired)
            {
                MessageBox.Show(this, service.ExpiredMessage,
                    service.Mode == Licensing.LicenseMode.LicenseExpired ? "Lizenz abgelaufen" : "Testphase abgelaufen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                new LicenseWindow { Owner = this }.ShowDialog();
            }
            else
            {
                // A null reminder means none is due; the license window opens only if the user
                // answers Yes.
                var reminder = service.DueReminder();
                if (reminder != null && MessageBox.Show(this, reminder, "Freischaltung",
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    new LicenseWindow { Owner = this }.ShowDialog();
                }
            }
        }
        catch (Exception ex) { Log.Error("Lizenzprüfung beim Start", ex); }
        // Runs even after an exception, so the view model reflects the current license state.
        _vm.RefreshLicense();
    }

    private void SyncControls()
    {
        // Setting the selections would otherwise raise OnProfileChanged, OnPeriodChanged and
        // OnCategoryChanged and start new loads.
        _syncing = true;
        ProfileBox.SelectedItem = _vm.Profile;
        MonthBox.SelectedIndex = _vm.Month.Month - 1;
        YearBox.SelectedItem = _vm.Month.Year;
        CategoryBox.SelectedItem = _vm.SelectedCategory;
        _syncing = false;
        Title = "RM-Collection Haushaltsplan · " + _vm.Profile?.Name + " · " + _vm.MonthTitle;
    }

    private bool CommitGrid()
    {
        // The cell is committed before the row; because of the short-circuit, the row is not
        // committed if the cell's value fails validation.
        bool ok = EntryGrid.CommitEdit(DataGridEditingUnit.Cell, true) && EntryGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!ok) _vm.Status = "Bitte zuerst die ungültige Eingabe korrigieren.";
        return ok;
    }

    private async Task<bool> RunAsync(Func<Task> action)
    {
        // A call that arrives while another operation is running returns false without running,
        // just as a failure does.
        if (_vm.IsWorking) return false;
        _vm.IsWorking = true;
        // An action that returns early because the user cancelled still counts as success.
        try { await action(); return true; }
        catch (Exception ex)
        {
            Log.Error("Bedienaktion", ex);
            _vm.Status = "Fehler: " + ex.Message;
            MessageBox.Show(this, ex.Message, "Vorgang fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally { _vm.IsWorking = false; }
    }

    /// <summary>
    /// Throwing lets RunAsync show the message, so invalid grid input is never passed to the view
    /// model's save.
    /// </summary>
    private async Task SaveAsync() { if (!CommitGrid()) throw new InvalidOperationException("Bitte die markierten Eingaben korrigieren."); await _vm.SaveAsync(); }

    private async Task<bool> EnsureSavedAsync()
    {
        // The commit result is not checked here; if invalid input remains and the user picks Save,
        // SaveAsync throws and the calling action stops.
        CommitGrid();
        if (!_vm.HasChanges) return true;
        // The result is the index of the chosen button: 0 saves, 1 discards, and any other value
        // returns false so the caller abandons its action.
        int choice = ChoiceDialog.Ask(this, "Ungespeicherte Änderungen",
            $"Änderungen für {_vm.Profile.Name} im {_vm.MonthTitle} speichern?",
            "Speichern", "Verwerfen", "Abbrechen");
        if (choice == 0) { await SaveAsync(); return true; }
        // Pending cell and row edits are cancelled before Revert so the grid cannot write an edit
        // back over the reverted values.
        if (choice == 1) { EntryGrid.CancelEdit(); EntryGrid.CancelEdit(DataGridEditingUnit.Row); _vm.Revert(); return true; }
        return false;
    }

    private async void OnSave(object sender, RoutedEventArgs e) => await RunAsync(SaveAsync);

    private async void OnProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || !_ready) return;
        if (ProfileBox.SelectedItem is not Models.Profile requested) return;
        await RunAsync(async () =>
        {
            // The new profile is loaded and stored as the default in the settings and the INI file
            // only if the user saved or discarded.
            if (await EnsureSavedAsync()) { await _vm.LoadAsync(requested, _vm.Month); App.Settings.ProfileName = requested.Name; App.Settings.Ini.Write("Profile", "DefaultProfile", requested.Name); }
        });
        // Runs even after a cancel or an error, so the box jumps back to the profile the view
        // model still holds.
        SyncControls();
    }

    private async void OnPeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also skips events where a box has no selection, such as while its items are being
        // replaced.
        if (_syncing || !_ready || MonthBox.SelectedIndex < 0 || YearBox.SelectedItem == null) return;
        await ChangeMonthAsync(new DateTime((int)YearBox.SelectedItem, MonthBox.SelectedIndex + 1, 1));
    }

    private async Task ChangeMonthAsync(DateTime month)
    {
        // Guards the buttons: December 1900, reached from January 1901 by going back one month, is
        // rejected and the controls are reset to the current month.
        if (month.Year is < 1901 or > 2199) { SyncControls(); return; }
        await RunAsync(async () =>
        {
            if (await EnsureSavedAsync()) await _vm.LoadAsync(_vm.Profile, month);
        });
        SyncControls();
    }

    private async void OnPreviousMonth(object sender, RoutedEventArgs e) => await ChangeMonthAsync(_vm.Month.AddMonths(-1));
    private async void OnNextMonth(object sender, RoutedEventArgs e) => await ChangeMonthAsync(_vm.Month.AddMonths(1));

    private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || !_ready) return;
        // If the grid holds invalid input, the old category is restored under _syncing so this
        // handler is not re-entered.
        if (CommitGrid()) _vm.SelectedCategory = CategoryBox.SelectedItem as Models.Category;
        else { _syncing = true; CategoryBox.SelectedItem = _vm.SelectedCategory; _syncing = false; }
    }

    /// <summary>
    /// If the commit fails, the box keeps its text but the filter stays unchanged.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e) { if (_ready && CommitGrid()) _vm.Search = SearchBox.Text; }
    private void OnClearSearch(object sender, RoutedEventArgs e) { if (!_ready || !CommitGrid()) return; SearchBox.Clear(); SearchBox.Focus(); }
    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        // Before loading, or when the commit fails, the checkbox is reset to the view model's
        // value.
        if (_ready && CommitGrid()) _vm.OnlyFilled = FilledBox.IsChecked == true;
        else FilledBox.IsChecked = _vm.OnlyFilled;
    }

    private void OnRevert(object sender, RoutedEventArgs e)
    {
        // With nothing changed, no prompt is shown.
        if (!_vm.HasChanges) return;
        if (MessageBox.Show(this, "Alle ungespeicherten Änderungen dieses Monats verwerfen?", "Änderungen verwerfen",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        EntryGrid.CancelEdit(); EntryGrid.CancelEdit(DataGridEditingUnit.Row);
        _vm.Revert();
    }

    private async void OnAddProfile(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            if (!await EnsureSavedAsync()) return;
            // At the profile limit the license window is offered; if the limit still applies after
            // the refresh, no profile is added.
            if (_vm.Profiles.Count >= App.License.ProfileLimit)
            {
                new LicenseWindow { Owner = this }.ShowDialog();
                _vm.RefreshLicense();
                if (_vm.Profiles.Count >= App.License.ProfileLimit) return;
            }
            string name = TextDialog.Ask(this, "Neues Profil", "Name des Haushalts / Profils:");
            // A null name means the dialog was cancelled.
            if (name == null) return;
            int id = await App.Database.AddProfileAsync(name);
            // Reloads with the new id; the name stored below is taken from the profile the view
            // model then holds.
            await _vm.InitializeAsync(id);
            App.Settings.ProfileName = _vm.Profile.Name;
            App.Settings.Ini.Write("Profile", "DefaultProfile", _vm.Profile.Name);
            SyncControls();
        });
    }

    private async void OnCopyPrevious(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // Both exceptions are shown to the user by RunAsync; nothing is copied.
            if (_vm.IsProfileReadOnly) throw new Licensing.LicenseRequiredException();
            if (!CommitGrid() || _vm.HasErrors) throw new InvalidOperationException("Bitte zuerst die Eingabefehler korrigieren.");
            var previous = await App.Database.GetMonthAsync(_vm.Profile.Id, _vm.Month.AddMonths(-1));
            // Only rows whose position had a plan amount in the previous month are offered.
            var rows = _vm.Rows.Where(r => previous.ContainsKey(r.Position.Id) && previous[r.Position.Id].PlanCents != null).ToList();
            if (rows.Count == 0) { MessageBox.Show(this, "Im Vormonat sind keine Planbeträge vorhanden.", "Übernahme"); return; }
            var dialog = new CopyPreviousWindow(rows, previous) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            var selected = dialog.Items.Where(i => i.Selected).ToList();
            // The user is asked only if at least one selected target already has plan text; the
            // loop below changes only the plan text and interval.
            if (selected.Any(i => !string.IsNullOrWhiteSpace(i.Target.PlanText)) && MessageBox.Show(this,
                "Bereits erfasste Planwerte der ausgewählten Positionen überschreiben? Istwerte und Notizen bleiben erhalten.",
                "Planwerte ersetzen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            foreach (var item in selected)
            {
                // Money.Edit turns cents into edit text; the values stay in the rows until the
                // user saves.
                item.Target.PlanText = Money.Edit(item.Source.PlanCents);
                item.Target.IntervalMonths = item.Source.IntervalMonths;
            }
            // Filters are applied again so that views such as "only filled" include the new plan
            // values.
            _vm.ApplyFilter();
            _vm.Status = $"{selected.Count} Planwerte übernommen – bitte speichern.";
        });
    }

    private async Task ShowReportAsync(bool yearly)
    {
        await RunAsync(async () =>
        {
            // The report opens only after pending changes have been saved or discarded.
            if (!await EnsureSavedAsync()) return;
            new ReportWindow(_vm.Profile, _vm.Month, yearly) { Owner = this }.ShowDialog();
        });
    }

    private async void OnMonthlyReport(object sender, RoutedEventArgs e) => await ShowReportAsync(false);
    private async void OnYearlyReport(object sender, RoutedEventArgs e) => await ShowReportAsync(true);

    private async void OnBackup(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            if (!await EnsureSavedAsync()) return;
            // The manual backup goes to the configured backup directory and is labelled "manuell";
            // the returned path is shown to the user.
            string path = await App.Database.BackupAsync(App.Settings.ResolveBackupDirectory(), "manuell");
            _vm.Status = "Sicherung erstellt";
            MessageBox.Show(this, "Sicherung erfolgreich:\n" + path, "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            if (!await EnsureSavedAsync()) return;
            var picker = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Haushaltsplan-Sicherung wählen",
                Filter = "SQLite-Datenbank (*.db)|*.db",
                InitialDirectory = App.Settings.ResolveBackupDirectory()
            };
            if (picker.ShowDialog(this) != true) return;
            // Confirmation is asked only after a file has been picked.
            if (MessageBox.Show(this, "Die Sicherung ersetzt sämtliche Profile und Buchungen der aktuellen Datenbank. Vorher wird der aktuelle Stand gesichert.\n\nJetzt wiederherstellen?",
                "Wiederherstellung", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Returns the path of the backup of the previous state; the view model is then rebuilt
            // from the restored database.
            string backup = await App.Database.RestoreAsync(picker.FileName, App.Settings.ResolveBackupDirectory());
            await _vm.InitializeAsync();
            SyncControls();
            MessageBox.Show(this, "Wiederherstellung abgeschlossen.\nSicherung des vorherigen Standes:\n" + backup, "Wiederherstellung");
        });
    }

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            if (!await EnsureSavedAsync()) return;
            // The dialog edits a copy, so cancelling leaves App.Settings untouched.
            var dialog = new SettingsWindow(App.Settings.Copy()) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            // Compared before saving, ignoring case, against the path of the database that is open
            // now.
            bool pathChanged = !string.Equals(dialog.Settings.DatabasePath, App.Database.DatabasePath, StringComparison.OrdinalIgnoreCase);
            dialog.Settings.Save();
            App.Settings = dialog.Settings;
            ThemeService.Apply(App.Settings.Theme, App.Settings.Accent);
            if (pathChanged)
            {
                MessageBox.Show(this, "Der neue Datenpfad gilt beim nächsten Start. Die bisherige Datenbank bleibt erhalten. Das Programm wird jetzt beendet.", "Neustart erforderlich");
                // The app closes without the save prompt, since changes were already handled by
                // EnsureSavedAsync.
                _closeAllowed = true;
                Close();
            }
            else _vm.Status = "Einstellungen gespeichert";
        });
    }

    private async void OnPersonalData(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () => {
            if (!await EnsureSavedAsync()) return;
            var store = new Licensing.CustomerStore(); new PersonalDataWindow(store, store.Load()) { Owner = this }.ShowDialog();
        });
    }

    private async void OnLicense(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () => {
            if (!await EnsureSavedAsync()) return;
            new LicenseWindow { Owner = this }.ShowDialog(); _vm.RefreshLicense();
        });
    }

    private async void OnUpdate(object sender, RoutedEventArgs e) => await CheckUpdatesAsync(false);

    private async Task CheckUpdatesAsync(bool quiet)
    {
        // A check that is already running makes any further call return at once.
        if (_checkingUpdates) return;
        _checkingUpdates = true;
        try
        {
            var info = await UpdateService.CheckAsync(App.Settings.UpdateUrl);
            while (IsLoaded && !_closeAllowed && _vm.IsWorking) await Task.Delay(200);
            if (!IsLoaded || _closeAllowed) return;
            if (!info.Available)
            {
                if (!quiet) MessageBox.Show(this, info.Message, "Programmupdate");
                return;
            }
            await RunAsync(async () =>
            {
                var dialog = new UpdateWindow(info) { Owner = this };
                // Cancelling either the update dialog or the save prompt aborts the update.
                if (dialog.ShowDialog() != true || !await EnsureSavedAsync()) return;
                _vm.Status = "Datenbank wird vor dem Update gesichert …";
                // The database is backed up before the installer starts, and the backup path is
                // passed to the installer.
                string backup = await App.Database.BackupAsync(App.Settings.ResolveBackupDirectory(), "vor_Update");
                _vm.Status = "Herausgebersignatur wird geprüft und Installation vorbereitet …";
                await UpdateInstaller.StartAsync(dialog.InstallerPath, info.Sha256, info.Version, backup);
                // The window closes without a prompt once the installer has been started.
                _closeAllowed = true; Close();
            });
        }
        catch (Exception ex)
        {
            Log.Error("Updateprüfung", ex);
            // An error is reported only while the window is still open; the quiet startup check
            // writes only status text.
            if (IsLoaded && !_closeAllowed)
            {
                if (quiet) _vm.Status = "Updateprüfung derzeit nicht möglich.";
                else MessageBox.Show(this, ex.Message, "Updateprüfung", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally { _checkingUpdates = false; }
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        // The folder is created first so opening it cannot fail because it is missing;
        // UseShellExecute opens the directory in the system shell.
        try { Directory.CreateDirectory(Log.DirectoryPath); Process.Start(new ProcessStartInfo(Log.DirectoryPath) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Protokollordner", ex); MessageBox.Show(this, ex.Message, "Fehler"); }
    }

    /// <summary>
    /// The help topic depends on whether the overview is showing.
    /// </summary>
    private void OnHelp(object sender, RoutedEventArgs e) => HelpService.Show(this, _vm.IsOverview ? "Start" : "Erfassung");
    private void OnAbout(object sender, RoutedEventArgs e) { new AboutWindow { Owner = this }.ShowDialog(); }
    private void OnExit(object sender, RoutedEventArgs e) => Close();

    private async void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeAllowed) return;
        // The close is always cancelled first, because the event cannot wait for the async prompt;
        // approval later reissues Close with _closeAllowed set.
        e.Cancel = true;
        // A close request during a running operation is simply ignored.
        if (_vm.IsWorking) return;
        // Before loading has finished there is nothing to save, so the window closes at once
        // through the dispatcher.
        if (!_ready) { _closeAllowed = true; Dispatcher.BeginInvoke((Action)Close); return; }
        bool mayClose = false;
        await RunAsync(async () => { mayClose = await EnsureSavedAsync(); });
        // BeginInvoke runs Close after this handler returns, and OnClosing then lets it pass.
        if (mayClose) { _closeAllowed = true; Dispatcher.BeginInvoke((Action)Close); }
    }
}
