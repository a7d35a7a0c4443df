using System;
using System.Windows;
using BelbeZa.Haushaltsplan.Data;
using BelbeZa.Haushaltsplan.Licensing;
using BelbeZa.Haushaltsplan.Services;

namespace BelbeZa.Haushaltsplan
{
    /// <summary>
    /// The start: settings, licence and trial, database (one instance per database), automatic
    /// backup, theme, main window. A start that fails is logged and shown, and ends the program.
    /// </summary>
    public partial class App : Application
    {
        public static AppSettings Settings { get; set; }
        public static LicenseService License { get; private set; }
        public static DatabaseService Database { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                Settings = AppSettings.Load();
                License = new LicenseService();
                Database = new DatabaseService(() => License.ProfileLimit);
                await Database.InitializeAsync(Settings.DatabasePath);
                if (Database.MigrationBackup != null)
                    MessageBox.Show("Die Datenbank wurde für diese Programmversion umgestellt. Der vorherige Stand ist gesichert unter:\n" + Database.MigrationBackup,
                        "Datenbank aktualisiert", MessageBoxButton.OK, MessageBoxImage.Information);
                if (Settings.AutoBackup)
                {
                    // The start goes on without the automatic copy; the log tells why it is missing.
                    try { await Database.BackupAsync(Settings.ResolveBackupDirectory(), "auto", Settings.BackupRetention); }
                    catch (Exception ex) { Log.Error("Automatische Sicherung", ex); }
                }
                ThemeService.Apply(Settings.Theme, Settings.Accent);
                MainWindow = new Views.MainWindow();
                MainWindow.Show();
            }
            catch (Exception ex)
            {
                Log.Error("Programmstart", ex);
                MessageBox.Show(ex.Message, "Haushaltsplan kann nicht starten", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>Releases the instance lock, so the database can be opened again.</summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Database?.Dispose();
            base.OnExit(e);
        }
    }
}
