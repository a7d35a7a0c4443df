/*
 * Loads the application's settings from a per-user INI file in the roaming application data
 * folder, creating that file on first run, and writes them back. Load reads each key with a
 * fallback default and keeps the IniHelper on the instance. Save writes through that helper, so an
 * instance should come from Load or from Copy of one. The two Resolve methods turn the stored
 * directory strings into absolute paths, each with its own default.
 */
using System;
using System.IO;
using BelbeZa.Haushaltsplan.Data;

namespace BelbeZa.Haushaltsplan.Services;

public sealed class AppSettings {
    public string DatabasePath { get; set; }
    public bool AutoBackup { get; set; }
    public string BackupDirectory { get; set; }
    public int BackupRetention { get; set; }
    public string ExportDirectory { get; set; }
    public string Theme { get; set; }
    public string Accent { get; set; }
    public string UpdateUrl { get; set; }
    public bool CheckAtStartup { get; set; }
    public string ProfileName { get; set; }
    /// <summary>
    /// Load always overwrites this initializer with the INI value, and uses the same string as its
    /// fallback.
    /// </summary>
    public string ActivationUrl { get; set; } = "https://www.haushalt-service.example/cgi/HaushaltsplanFreischaltung.php";
    /// <summary>
    /// UserDirectory is the per-user roaming folder that holds the INI, while DefaultDatabase sits
    /// under the machine-wide common application data folder.
    /// </summary>
    public static string UserDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelbeZa", "Haushaltsplan");
    public static string DefaultDatabase => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelbeZa", "Haushaltsplan", "Haushaltsplan.db");
    public IniHelper Ini { get; private set; } = null!;

    public static AppSettings Load() {
        Directory.CreateDirectory(UserDirectory);
        var path = Path.Combine(UserDirectory, "BraviLix.ini");
        // On first run the user-profile INI is seeded from a file beside the executable,
        // preferring ZennolioAction.ini over BraviLix.ini, else with a header line only.
        if (!File.Exists(path)) {
            var oldBeside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraviLix.ini");
            var legacy    = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZennolioAction.ini");
            var source    = File.Exists(legacy) ? legacy : oldBeside;
            // The seeded file is written as UTF-16 (Encoding.Unicode), whichever source was
            // copied.
            File.WriteAllText(path, File.Exists(source) ? File.ReadAllText(source) : "; BelbeZa Haushaltsplan\r\n", System.Text.Encoding.Unicode);
        }
        var ini = new IniHelper(path);
        // An empty or whitespace DbPath falls back to DefaultDatabase. Otherwise environment
        // variables such as %APPDATA% are expanded, and a relative result is resolved against the
        // process's current directory.
        string configured = ini.Read("Database", "DbPath", "");
        // Only the value 1 turns on AutoBackup and CheckAtStartup, so 0 and 2 both read as off.
        // BackupRetention is clamped to 1 through 365: a stored 0 becomes 1 and 500 becomes 365.
        return new AppSettings {
            Ini = ini,
            DatabasePath = string.IsNullOrWhiteSpace(configured) ? DefaultDatabase : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured)),
            AutoBackup = ini.ReadInt("Database", "AutoBackup", 1) == 1,
            BackupDirectory = ini.Read("Database", "BackupDir", ""),
            BackupRetention = Math.Max(1, Math.Min(365, ini.ReadInt("Database", "BackupRetention", 30))),
            ExportDirectory = ini.Read("Reports", "DefaultExportDir", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BelbeZa", "Haushaltsplan")),
            Theme = ini.Read("General", "Theme", "Light"),
            Accent = ini.Read("General", "AccentColor", "Blue"),
            UpdateUrl = ini.Read("Update", "UpdateCheckUrl", "https://www.haushalt-service.example/__interna/HPLAN/HPlanVersion.txt"),
            CheckAtStartup = ini.ReadInt("Update", "CheckAtStartup", 1) == 1,
            ActivationUrl = ini.Read("Licensing", "RequestUrl", "https://www.haushalt-service.example/cgi/HaushaltsplanFreischaltung.php"),
            ProfileName = ini.Read("Profile", "DefaultProfile", "Standard")
        };
    }

    /// <summary>
    /// This is a shallow copy. Value and string properties are independent, but Ini refers to the
    /// same helper, so saving a copy writes to the same file.
    /// </summary>
    public AppSettings Copy() => (AppSettings)MemberwiseClone();

    public void Save() {
        // Changes go first to a uniquely named temp copy of the current file. Keys this class does
        // not manage are carried over, and the live file is swapped only after every write has
        // succeeded.
        string temp = Ini.FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            if (File.Exists(Ini.FilePath)) File.Copy(Ini.FilePath, temp);
            var next = new IniHelper(temp);
            next.Write("Database", "DbPath", DatabasePath);
            next.Write("Database", "AutoBackup", AutoBackup ? "1" : "0");
            next.Write("Database", "BackupDir", BackupDirectory);
            next.Write("Database", "BackupRetention", BackupRetention.ToString());
            next.Write("Reports", "DefaultExportDir", ExportDirectory);
            next.Write("General", "Theme", Theme);
            next.Write("General", "AccentColor", Accent);
            next.Write("Update", "UpdateCheckUrl", UpdateUrl);
            next.Write("Update", "CheckAtStartup", CheckAtStartup ? "1" : "0");
            next.Write("Profile", "DefaultProfile", ProfileName);
            next.Write("Licensing", "RequestUrl", ActivationUrl);
            // File.Replace swaps the temp file into place without keeping a backup. Move covers an
            // INI that has disappeared in the meantime. If anything throws, the finally block
            // deletes the leftover temp file.
            if (File.Exists(Ini.FilePath)) File.Replace(temp, Ini.FilePath, null);
            else File.Move(temp, Ini.FilePath);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// A blank BackupDirectory means a Sicherungen folder beside the database:
    /// C:\Daten\Haushaltsplan.db gives C:\Daten\Sicherungen. Otherwise the stored path is expanded
    /// and made absolute.
    /// </summary>
    public string ResolveBackupDirectory() => !string.IsNullOrWhiteSpace(BackupDirectory)
        ? Path.GetFullPath(Environment.ExpandEnvironmentVariables(BackupDirectory))
        : Path.Combine(Path.GetDirectoryName(DatabasePath)!, "Sicherungen");

    /// <summary>
    /// This follows the same rule as the backup folder, using the Documents subfolder that Load
    /// also uses as its default.
    /// </summary>
    public string ResolveExportDirectory() => !string.IsNullOrWhiteSpace(ExportDirectory)
        ? Path.GetFullPath(Environment.ExpandEnvironmentVariables(ExportDirectory))
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BelbeZa", "Haushaltsplan");
}
