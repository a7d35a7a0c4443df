/*
 * Loads and saves the program's user settings in a per-user ini file. Load makes sure the file
 * exists, upgrades configurations below version 1 with update defaults, and then reads every
 * value, normalizing paths, the backup retention and both licensing addresses. Save writes all
 * properties into a temporary copy of the file and swaps it in, so the file on disk changes in one
 * step. The two Resolve methods turn the stored directory strings into absolute paths, with
 * fallbacks when they are empty.
 */
using System;
using System.IO;
using BelbeZa.Haushaltsplan.Data;

namespace BelbeZa.Haushaltsplan.Services
{
    public sealed class AppSettings
    {
        public const string DefaultUpdateUrl = "https://www.budget-software.example/updates/haushaltsplan.json";
        public const string DefaultActivationUrl = "https://www.budget-software.example/cgi/HaushaltsplanFreischaltung.php";
        public const string LegacyActivationUrl = "https://www.legacy-vendor.example/cgi/HaushaltsplanFreischaltung.php";
        public const string DefaultShopUrl = "https://www.budget-software.example/";
        /// <summary>
        /// Per-user folder under roaming application data; Load creates it and keeps the ini file
        /// there.
        /// </summary>
        public static string UserDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RM-Collection", "Haushaltsplan"); } }
        /// <summary>
        /// Machine-wide default under common application data, used whenever no DbPath is stored.
        /// </summary>
        public static string DefaultDatabase { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RM-Collection", "Haushaltsplan", "Haushaltsplan.db"); } }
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
        /// These initializers only matter for objects built without Load, which overwrites both
        /// values.
        /// </summary>
        public string ActivationUrl { get; set; } = DefaultActivationUrl;
        public string ShopUrl { get; set; } = DefaultShopUrl;

        public static string MigrateActivationUrl(string value)
        {
            // Only a value equal to LegacyActivationUrl, ignoring case and surrounding spaces, is
            // replaced by DefaultActivationUrl; every other value, including null, is returned
            // unchanged.
            return string.Equals((value ?? "").Trim(), LegacyActivationUrl, StringComparison.OrdinalIgnoreCase)
                ? DefaultActivationUrl : value;
        }

        /// <summary>
        /// Bound to the file opened in Load; Save reads its FilePath, and Copy shares this same
        /// instance.
        /// </summary>
        public IniHelper Ini { get; private set; }

        public static AppSettings Load()
        {
            Directory.CreateDirectory(UserDirectory);
            var path = Path.Combine(UserDirectory, "BraviLix.ini");
            // On first run the user file is created: the second ini beside the executable wins
            // over the first, and if neither exists only a comment header is written, always as
            // UTF-16.
            if (!File.Exists(path))
            {
                var app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraviLix.ini");
                var legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZennolioAction.ini");
                var source = File.Exists(legacy) ? legacy : app;
                File.WriteAllText(path, File.Exists(source) ? File.ReadAllText(source) : "; RM-Collection Haushaltsplan\r\n", System.Text.Encoding.Unicode);
            }
            var ini = new IniHelper(path);
            // The update URL and startup check are filled in only when no URL is stored, so a
            // user's own URL survives; writing version 1 afterwards makes this run once per file.
            if (ini.ReadInt("Update", "ConfigurationVersion", 0) < 1)
            {
                if (string.IsNullOrWhiteSpace(ini.Read("Update", "UpdateCheckUrl", "")))
                {
                    ini.Write("Update", "UpdateCheckUrl", DefaultUpdateUrl);
                    ini.Write("Update", "CheckAtStartup", "1");
                }
                ini.Write("Update", "ConfigurationVersion", "1");
            }
            var dbPath = ini.Read("Database", "DbPath", "");
            // An empty DbPath falls back to DefaultDatabase, otherwise variables are expanded and
            // the path made absolute. BackupRetention is clamped to 1..365, so 0 becomes 1 and 500
            // becomes 365. AutoBackup and CheckAtStartup are true only for the value 1.
            return new AppSettings { Ini = ini, DatabasePath = string.IsNullOrWhiteSpace(dbPath) ? DefaultDatabase : Path.GetFullPath(Environment.ExpandEnvironmentVariables(dbPath)),
                AutoBackup = ini.ReadInt("Database", "AutoBackup", 1) == 1, BackupDirectory = ini.Read("Database", "BackupDir", ""),
                BackupRetention = Math.Max(1, Math.Min(365, ini.ReadInt("Database", "BackupRetention", 30))),
                ExportDirectory = ini.Read("Reports", "DefaultExportDir", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RM-Collection", "Haushaltsplan")),
                Theme = ini.Read("General", "Theme", "Light"), Accent = ini.Read("General", "AccentColor", "Blue"),
                UpdateUrl = ini.Read("Update", "UpdateCheckUrl", DefaultUpdateUrl), CheckAtStartup = ini.ReadInt("Update", "CheckAtStartup", 1) == 1,
                ActivationUrl = MigrateActivationUrl(ini.Read("Licensing", "RequestUrl", DefaultActivationUrl)),
                ShopUrl = NormalizeShopUrl(ini.Read("Licensing", "ShopUrl", DefaultShopUrl)),
                ProfileName = ini.Read("Profile", "DefaultProfile", "Standard") };
        }

        /// <summary>
        /// Accepts only absolute https addresses without user info, query or fragment; anything
        /// else, including null or http, yields DefaultShopUrl. Accepted addresses always end in a
        /// slash, so a path ending in /shop becomes /shop/.
        /// </summary>
        public static string NormalizeShopUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                return DefaultShopUrl;
            var absolute = uri.AbsoluteUri;
            return absolute.EndsWith("/", StringComparison.Ordinal) ? absolute : absolute + "/";
        }
        /// <summary>
        /// Shallow copy: the properties are strings, bools and ints, and the copy saves through the
        /// same Ini as the original.
        /// </summary>
        public AppSettings Copy() { return (AppSettings)MemberwiseClone(); }
        public void Save()
        {
            // A random name beside the target keeps two saves from sharing one temporary file.
            var temp = Ini.FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Starting from a copy keeps sections and keys that Save does not write itself.
                if (File.Exists(Ini.FilePath)) File.Copy(Ini.FilePath, temp);
                var ini = new IniHelper(temp);
                ini.Write("Database", "DbPath", DatabasePath); ini.Write("Database", "AutoBackup", AutoBackup ? "1" : "0"); ini.Write("Database", "BackupDir", BackupDirectory);
                ini.Write("Database", "BackupRetention", BackupRetention.ToString()); ini.Write("Reports", "DefaultExportDir", ExportDirectory);
                ini.Write("General", "Theme", Theme); ini.Write("General", "AccentColor", Accent); ini.Write("Update", "UpdateCheckUrl", UpdateUrl);
                ini.Write("Update", "CheckAtStartup", CheckAtStartup ? "1" : "0"); ini.Write("Update", "ConfigurationVersion", "1"); ini.Write("Profile", "DefaultProfile", ProfileName);
                ini.Write("Licensing", "RequestUrl", ActivationUrl); ini.Write("Licensing", "ShopUrl", ShopUrl);
                // Replace needs an existing target, so a missing file is moved into place instead.
                if (File.Exists(Ini.FilePath)) File.Replace(temp, Ini.FilePath, null);
                else File.Move(temp, Ini.FilePath);
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone; this only removes
                // it when a step failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// A configured directory is expanded and made absolute; otherwise backups go to a
        /// Sicherungen folder beside the database file.
        /// </summary>
        public string ResolveBackupDirectory()
        {
            if (!string.IsNullOrWhiteSpace(BackupDirectory)) return Path.GetFullPath(Environment.ExpandEnvironmentVariables(BackupDirectory));
            return Path.Combine(Path.GetDirectoryName(DatabasePath), "Sicherungen");
        }
        public string ResolveExportDirectory()
        {
            // Same rule as for backups, falling back to a folder under the user's documents.
            if (!string.IsNullOrWhiteSpace(ExportDirectory)) return Path.GetFullPath(Environment.ExpandEnvironmentVariables(ExportDirectory));
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RM-Collection", "Haushaltsplan");
        }
    }
}
