/*
 * Code-behind for the main window. It keeps the profile, month, year and category selectors in
 * step with the view model, and sends every user action through RunAsync. RunAsync allows one
 * action at a time via IsWorking and turns any exception into a log entry, a status text and a
 * message box. Before switching profile or month, opening a dialog or closing, EnsureSavedAsync
 * commits the grid and asks whether to save, discard or cancel. _syncing mutes selection handlers
 * while SyncControls writes selections, _ready blocks them until loading succeeded, and
 * _closeAllowed lets a later Close pass OnClosing unchecked.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using BelbeZa.Haushaltsplan.Licensing;
using BelbeZa.Haushaltsplan.Models;
using BelbeZa.Haushaltsplan.Services;
using BelbeZa.Haushaltsplan.ViewModels;
using DataGridEditingUnit = System.Windows.Controls.DataGridEditingUnit;

namespace BelbeZa.Haushaltsplan.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm = new MainViewModel();
        /// <summary>
        /// _syncing starts as true, so selection events raised while the window is built and lists
        /// are filled are ignored until the first SyncControls clears it.
        /// </summary>
        private bool _ready, _syncing = true, _closeAllowed;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _vm;
            // Any year gives the month names; list index 0 is January, which is why
            // OnPeriodChanged adds 1 and SyncControls subtracts 1.
            MonthBox.ItemsSource = Enumerable.Range(1, 12).Select(m => new DateTime(2000, m, 1).ToString("MMMM", Models.Money.German)).ToList();
            // Range(1901, 299) yields 1901 through 2199, the same bounds that ChangeMonthAsync
            // enforces.
            YearBox.ItemsSource = Enumerable.Range(1901, 299).ToList();
            HelpService.Attach(this, "Start");
            WindowStateService.Attach(this, "Hauptfenster");
            // Ctrl+S and the Save command can run only after a successful load and while no other
            // action is running.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, async (_, e) => await RunAsync(SaveAsync), (_, e) => e.CanExecute = _ready && !_vm.IsWorking));
            InputBindings.Add(new KeyBinding(ApplicationCommands.Save, Key.S, ModifierKeys.Control));
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when a window is reloaded; the guard keeps initialization to
            // one successful run.
            if (_ready) return;
            // If initialization throws, RunAsync has already reported it; _closeAllowed lets the
            // window close without the unsaved-changes prompt.
            if (!await RunAsync(async () => { await _vm.InitializeAsync(); SyncControls(); _ready = true; })) { _closeAllowed = true; Close(); return; }
            // The startup check runs quietly, so a failure or "no update" only sets the status
            // text.
            if (App.Settings.CheckAtStartup) await CheckUpdatesAsync(true);
        }

        private void SyncControls()
        {
            // Assigning SelectedItem raises SelectionChanged; with _syncing set, the handlers
            // return instead of loading data again.
            _syncing = true;
            ProfileBox.SelectedItem = _vm.Profile;
            MonthBox.SelectedIndex = _vm.Month.Month - 1;
            YearBox.SelectedItem = _vm.Month.Year;
            CategoryBox.SelectedItem = _vm.SelectedCategory;
            _syncing = false;
            // With no profile loaded, Profile?.Name contributes an empty string rather than
            // throwing.
            Title = "BelbeZa Haushaltsplan · " + _vm.Profile?.Name + " · " + _vm.MonthTitle;
        }

        private bool CommitGrid()
        {
            // The cell is committed before the row; because of &&, the row commit is skipped when
            // the cell holds invalid input.
            bool ready = EntryGrid.CommitEdit(DataGridEditingUnit.Cell, true) &&
                         EntryGrid.CommitEdit(DataGridEditingUnit.Row, true);
            if (!ready) _vm.Status = "Bitte zuerst die ungültige Eingabe korrigieren.";
            return ready;
        }

        /// <summary>
        /// Returns false without running the action when another action is in progress, and false
        /// when the action throws. A nested call to RunAsync from inside an action would therefore
        /// always return false, which is why helpers such as SaveAsync and EnsureSavedAsync are
        /// called directly inside actions.
        /// </summary>
        private async Task<bool> RunAsync(Func<Task> action)
        {
            if (_vm.IsWorking) return false;
            _vm.IsWorking = true;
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

        private async Task SaveAsync()
        {
            // Throwing makes RunAsync show the message and also aborts whatever action called
            // EnsureSavedAsync.
            if (!CommitGrid()) throw new InvalidOperationException("Bitte die markierten Eingaben korrigieren.");
            await _vm.SaveAsync();
        }

        /// <summary>
        /// Returns true when the caller may go on (no changes, saved, or discarded) and false for
        /// "Abbrechen" or any other choice value.
        /// </summary>
        private async Task<bool> EnsureSavedAsync()
        {
            // The commit result is ignored here; if invalid input remains and the user picks
            // "Speichern", SaveAsync throws and the calling action stops.
            CommitGrid();
            if (!_vm.HasChanges) return true;
            int choice = ChoiceDialog.Ask(this, "Ungespeicherte Änderungen",
                $"Änderungen für {_vm.Profile.Name} im {_vm.MonthTitle} speichern?",
                "Speichern", "Verwerfen", "Abbrechen");
            if (choice == 0) { await SaveAsync(); return true; }
            // Both the cell and the row edit are cancelled before Revert, so the grid holds no
            // open edit on rows the view model resets.
            if (choice == 1) { EntryGrid.CancelEdit(); EntryGrid.CancelEdit(DataGridEditingUnit.Row); _vm.Revert(); return true; }
            return false;
        }

        private async void OnSave(object sender, RoutedEventArgs e) => await RunAsync(SaveAsync);

        private async void OnProfileChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SyncControls runs afterwards in every case, so a cancelled or failed switch puts the
            // box back on the current profile.
            if (_syncing || !_ready) return;
            var requested = ProfileBox.SelectedItem as Profile;
            if (requested == null) return;
            await RunAsync(async () =>
            {
                if (await EnsureSavedAsync())
                {
                    await _vm.LoadAsync(requested, _vm.Month);
                    App.Settings.ProfileName = requested.Name;
                    // The chosen profile is written to the ini file as the default profile under
                    // section "Profile".
                    App.Settings.Ini.Write("Profile", "DefaultProfile", requested.Name);
                }
            });
            SyncControls();
        }

        private async void OnPeriodChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 and SelectedItem is null while a selection is being replaced;
            // those intermediate events are ignored.
            if (_syncing || !_ready || MonthBox.SelectedIndex < 0 || YearBox.SelectedItem == null) return;
            // For example, month index 2 becomes month 3, always on the first day.
            await ChangeMonthAsync(new DateTime((int)YearBox.SelectedItem, MonthBox.SelectedIndex + 1, 1));
        }

        private async Task ChangeMonthAsync(DateTime month)
        {
            // The arrow buttons can step past the year list; January 1901 minus one month lands in
            // 1900, which is rejected and the controls are reset.
            if (month.Year < 1901 || month.Year > 2199) { SyncControls(); return; }
            await RunAsync(async () =>
            {
                if (await EnsureSavedAsync()) await _vm.LoadAsync(_vm.Profile, month);
            });
            SyncControls();
        }

        private async void OnPreviousMonth(object sender, RoutedEventArgs e) => await ChangeMonthAsync(_vm.Month.AddMonths(-1));
        private async void OnNextMonth(object sender, RoutedEventArgs e) => await ChangeMonthAsync(_vm.Month.AddMonths(1));

        private void OnCategoryChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_syncing || !_ready) return;
            // On invalid grid input the box is set back under _syncing, so this handler is not
            // re-entered by its own correction.
            if (!CommitGrid()) { _syncing = true; CategoryBox.SelectedItem = _vm.SelectedCategory; _syncing = false; return; }
            _vm.SelectedCategory = CategoryBox.SelectedItem as Category;
        }

        private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        { if (_ready && !CommitGrid()) return; if (_ready) _vm.Search = SearchBox.Text; }

        private void OnClearSearch(object sender, RoutedEventArgs e)
        { if (!_ready || !CommitGrid()) return; SearchBox.Clear(); SearchBox.Focus(); }

        private void OnFilterChanged(object sender, RoutedEventArgs e)
        { if (!_ready || !CommitGrid()) { FilledBox.IsChecked = _vm.OnlyFilled; return; } _vm.OnlyFilled = FilledBox.IsChecked == true; }

        private void OnRevert(object sender, RoutedEventArgs e)
        {
            if (!_vm.HasChanges) return;
            if (MessageBox.Show(this,
                    "Alle ungespeicherten Änderungen dieses Monats verwerfen?",
                    "Änderungen verwerfen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Same order as the discard branch in EnsureSavedAsync: close open grid edits, then
            // revert the view model.
            EntryGrid.CancelEdit(); EntryGrid.CancelEdit(DataGridEditingUnit.Row); _vm.Revert();
        }

        private async void OnAddProfile(object sender, RoutedEventArgs e)
        {
            await RunAsync(async () =>
            {
                if (!await EnsureSavedAsync()) return;
                // At the profile limit the license window is offered; after a possible license
                // change the limit is checked again and the action ends quietly if it still
                // applies.
                if (_vm.Profiles.Count >= App.License.ProfileLimit)
                {
                    new LicenseWindow { Owner = this }.ShowDialog();
                    _vm.RefreshLicense();
                    if (_vm.Profiles.Count >= App.License.ProfileLimit) return;
                }
                string name = TextDialog.Ask(this, "Neues Profil", "Name des Haushalts / Profils:");
                // A null name means the dialog was cancelled.
                if (name == null) return;
                int profileId = await App.Database.AddProfileAsync(name);
                // Re-initializing with the new id makes the new profile the loaded one.
                await _vm.InitializeAsync(profileId);
                App.Settings.ProfileName = _vm.Profile.Name;
                App.Settings.Ini.Write("Profile", "DefaultProfile", _vm.Profile.Name);
                SyncControls();
            });
        }

        private async void OnCopyPrevious(object sender, RoutedEventArgs e)
        {
            await RunAsync(async () =>
            {
                // Read-only profiles end here; RunAsync reports the exception like any other
                // error.
                if (_vm.IsProfileReadOnly) throw new LicenseRequiredException();
                if (!CommitGrid() || _vm.HasErrors) throw new InvalidOperationException("Bitte zuerst die Eingabefehler korrigieren.");
                var previous = await App.Database.GetMonthAsync(_vm.Profile.Id, _vm.Month.AddMonths(-1));
                // Only rows whose position existed last month with a plan amount are offered for
                // copying.
                var rows = _vm.Rows.Where(r => previous.ContainsKey(r.Position.Id) && previous[r.Position.Id].PlanCents.HasValue).ToList();
                if (rows.Count == 0) { MessageBox.Show(this, "Im Vormonat sind keine Planbeträge vorhanden.", "Übernahme"); return; }
                var chooser = new CopyPreviousWindow(rows, previous) { Owner = this };
                if (chooser.ShowDialog() != true) return;
                var selected = chooser.Items.Where(i => i.Selected).ToList();
                // The overwrite question is asked only when at least one selected target already
                // has plan text.
                if (selected.Any(i => !string.IsNullOrWhiteSpace(i.Target.PlanText)) &&
                    MessageBox.Show(this, "Bereits erfasste Planwerte der ausgewählten Positionen überschreiben? Istwerte und Notizen bleiben erhalten.",
                        "Planwerte ersetzen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                foreach (var item in selected)
                { item.Target.PlanText = Models.Money.Edit(item.Source.PlanCents); item.Target.IntervalMonths = item.Source.IntervalMonths; }
                _vm.ApplyFilter();
                _vm.Status = selected.Count + " Planwerte übernommen – bitte speichern.";
            });
        }

        private async Task ShowReportAsync(bool yearly)
        {
            await RunAsync(async () =>
            {
                if (!await EnsureSavedAsync()) return;
                // EnsureSavedAsync runs first, so grid edits are either saved or discarded before
                // the report opens.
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
                // The returned path of the new backup file is shown to the user below.
                string backup = await App.Database.BackupAsync(App.Settings.ResolveBackupDirectory(), "manuell", 0);
                _vm.Status = "Sicherung erstellt";
                MessageBox.Show(this, "Sicherung erfolgreich:\n" + backup, "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        private async void OnRestore(object sender, RoutedEventArgs e)
        {
            await RunAsync(async () =>
            {
                if (!await EnsureSavedAsync()) return;
                var dialog = new OpenFileDialog
                {
                    Title = "Haushaltsplan-Sicherung wählen",
                    Filter = "SQLite-Datenbank (*.db)|*.db",
                    InitialDirectory = App.Settings.ResolveBackupDirectory()
                };
                if (dialog.ShowDialog(this) != true) return;
                if (MessageBox.Show(this,
                        "Die Sicherung ersetzt sämtliche Profile und Buchungen der aktuellen Datenbank. Vorher wird der aktuelle Stand gesichert.\n\nJetzt wiederherstellen?",
                        "Wiederherstellung", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // RestoreAsync returns the path of the backup of the previous state; the view
                // model is then fully re-initialized because all profiles may have changed.
                string oldBackup = await App.Database.RestoreAsync(dialog.FileName, App.Settings.ResolveBackupDirectory());
                await _vm.InitializeAsync();
                SyncControls();
                MessageBox.Show(this, "Wiederherstellung abgeschlossen.\nSicherung des vorherigen Standes:\n" + oldBackup, "Wiederherstellung");
            });
        }

        private async void OnSettings(object sender, RoutedEventArgs e)
        {
            await RunAsync(async () =>
            {
                if (!await EnsureSavedAsync()) return;
                // The dialog edits a copy; the live settings are replaced only when the dialog
                // returns true.
                var settings = App.Settings.Copy();
                var window = new SettingsWindow(settings) { Owner = this };
                if (window.ShowDialog() != true) return;
                // The comparison runs against the path the open database uses, ignoring case,
                // before the new settings are saved.
                bool pathChanged = !string.Equals(window.Settings.DatabasePath, App.Database.DatabasePath, StringComparison.OrdinalIgnoreCase);
                window.Settings.Save();
                App.Settings = window.Settings;
                ThemeService.Apply(App.Settings.Theme, App.Settings.Accent);
                if (pathChanged)
                {
                    MessageBox.Show(this, "Der neue Datenpfad gilt beim nächsten Start. Die bisherige Datenbank bleibt erhalten. Das Programm wird jetzt beendet.", "Neustart erforderlich");
                    // Pending edits were already handled by EnsureSavedAsync, so _closeAllowed
                    // skips the closing prompt.
                    _closeAllowed = true; Close();
                }
                else _vm.Status = "Einstellungen gespeichert";
            });
        }

        private async void OnPersonalData(object sender, RoutedEventArgs e)
        {
            await RunAsync(async () =>
            {
                if (!await EnsureSavedAsync()) return;
                var store = new CustomerStore();
                // The store loads the saved personal data, and the same store is passed so the
                // window can write changes back.
                new PersonalDataWindow(store, store.Load()) { Owner = this }.ShowDialog();
            });
        }

        private async void OnLicense(object sender, RoutedEventArgs e)
        {
            await RunAsync(async () =>
            {
                if (!await EnsureSavedAsync()) return;
                new LicenseWindow { Owner = this }.ShowDialog();
                _vm.RefreshLicense();
            });
        }

        private async void OnUpdate(object sender, RoutedEventArgs e) => await CheckUpdatesAsync(false);

        /// <summary>
        /// With quiet set, a failed check only sets the status and "no update" shows nothing;
        /// otherwise the error is rethrown to RunAsync.
        /// </summary>
        private async Task CheckUpdatesAsync(bool quiet)
        {
            await RunAsync(async () =>
            {
                UpdateInfo info;
                try { info = await UpdateService.CheckAsync(App.Settings.UpdateUrl); }
                catch (Exception ex)
                {
                    Log.Error("Updateprüfung", ex);
                    if (quiet) _vm.Status = "Updateprüfung fehlgeschlagen: " + ex.Message;
                    else throw;
                    return;
                }
                if (!info.Available)
                {
                    if (!quiet) MessageBox.Show(this, info.Message, "Programmupdate");
                    return;
                }
                // The save question is asked only once an update is actually available.
                if (!await EnsureSavedAsync()) return;
                var window = new UpdateWindow(info) { Owner = this };
                if (window.ShowDialog() == true)
                {
                    await UpdateService.StartInstallerAsync(window.InstallerPath, info);
                    // After the installer is started, the window closes without the
                    // unsaved-changes prompt.
                    _closeAllowed = true; Close();
                }
            });
        }

        private void OnOpenLogs(object sender, RoutedEventArgs e)
        {
            // Creating the folder first ensures the shell has an existing folder to open;
            // UseShellExecute makes it open in the file browser.
            try { Directory.CreateDirectory(Log.DirectoryPath); Process.Start(new ProcessStartInfo(Log.DirectoryPath) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("Protokollordner", ex); MessageBox.Show(this, ex.Message, "Fehler"); }
        }

        /// <summary>
        /// The help topic depends on whether the overview or the entry view is shown.
        /// </summary>
        private void OnHelp(object sender, RoutedEventArgs e) => HelpService.Show(this, _vm.IsOverview ? "Start" : "Erfassung");

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this,
                "BelbeZa Haushaltsplan " + UpdateService.CurrentFileVersion + "\n" +
                "Planung · Erfassung · Auswertung\n\n© BelbeZa 2026\nwww.vendor.example\n\nF1 öffnet die lokale Hilfe.",
                "Über BelbeZa", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnExit(object sender, RoutedEventArgs e) => Close();

        private async void OnClosing(object sender, CancelEventArgs e)
        {
            if (_closeAllowed) return;
            // An async handler cannot hold the close open while it awaits, so closing is always
            // cancelled first and requested again later with _closeAllowed set.
            e.Cancel = true;
            // A close request during a running action is simply dropped.
            if (_vm.IsWorking) return;
            // BeginInvoke defers Close until this Closing event has finished.
            if (!_ready) { _closeAllowed = true; Dispatcher.BeginInvoke((Action)Close); return; }
            bool mayClose = false;
            // mayClose stays false when the user cancels, saving fails or another action is
            // running.
            await RunAsync(async () => mayClose = await EnsureSavedAsync());
            if (mayClose) { _closeAllowed = true; Dispatcher.BeginInvoke((Action)Close); }
        }
    }
}
