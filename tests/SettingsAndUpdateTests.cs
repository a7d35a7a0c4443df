/*
 * Checks how AppSettings loads, saves, migrates and normalises its INI file, and how IniHelper
 * reads and writes INI text. Also checks that UpdateService only accepts update manifests that are
 * newer, signed with a hash and served over https. UpdateInstaller must check the hash and the
 * backup before it creates anything. Fresh deletes the settings file, so each settings test begins
 * with a first-run load.
 */
using System.Security.Cryptography;
using System.Text;
using BelbeZa.Haushaltsplan.Data;
using BelbeZa.Haushaltsplan.Services;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    public class SettingsTests
    {
        private static string IniPath => Path.Combine(AppSettings.UserDirectory, "BraviLix.ini");

        private static AppSettings Fresh()
        {
            if (File.Exists(IniPath)) File.Delete(IniPath);
            return AppSettings.Load();
        }

        [Fact]
        public void FirstLoadCreatesTheFileAndMigratesUpdatesOnce()
        {
            var settings = Fresh();
            // The file begins with FF FE, the UTF-16 little-endian byte order mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(IniPath).Take(2));
            // The section and key are written as "Update" but read in lower case, so lookup
            // ignores case. A configuration version of 1 marks the migration as done.
            Assert.Equal((AppSettings.DefaultUpdateUrl, true, 1), (settings.UpdateUrl, settings.CheckAtStartup, settings.Ini.ReadInt("update", "configurationversion", 0)));
            Assert.Equal((AppSettings.DefaultDatabase, true, 30, "Light", "Blue", "Standard"), (settings.DatabasePath, settings.AutoBackup, settings.BackupRetention, settings.Theme, settings.Accent, settings.ProfileName));

            settings.Ini.Write("Update", "UpdateCheckUrl", "");
            settings.Ini.Write("Update", "CheckAtStartup", "0");
            // The blank URL and the disabled check survive a reload, which shows that the
            // first-run migration does not run again once its version is recorded.
            var again = AppSettings.Load();
            Assert.Equal(("", false), (again.UpdateUrl, again.CheckAtStartup));
        }

        [Fact]
        public void SaveThenLoadGivesBackEveryValue()
        {
            var settings = Fresh();
            string folder = TestSetup.Folder();
            // Non-ASCII characters in the path and the profile name check that they survive the
            // round trip.
            settings.DatabasePath = Path.Combine(folder, "Haushalt Ä.db"); settings.AutoBackup = false; settings.BackupDirectory = Path.Combine(folder, "Sich");
            settings.BackupRetention = 7; settings.ExportDirectory = Path.Combine(folder, "Export"); settings.Theme = "Dark"; settings.Accent = "Purple";
            settings.UpdateUrl = "https://updates.example/hp.json"; settings.CheckAtStartup = false; settings.ProfileName = "Familie Groß";
            settings.ShopUrl = "https://shop.example/"; settings.ActivationUrl = "https://aktivierung.example/api.php";
            settings.Save();
            var loaded = AppSettings.Load();
            // Reflection compares every public property except Ini, so a new setting is covered
            // automatically.
            foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.Name != "Ini"))
                Assert.Equal(property.GetValue(settings), property.GetValue(loaded));
            // An explicit backup directory is returned as it was set.
            Assert.Equal(Path.Combine(folder, "Sich"), loaded.ResolveBackupDirectory());
        }

        [Fact]
        public void LoadClampsRetentionAndMigratesTheLegacyActivationAddress()
        {
            var settings = Fresh();
            // Without an explicit backup directory, "Sicherungen" next to the database is used.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(settings.DatabasePath), "Sicherungen"), settings.ResolveBackupDirectory());
            // 999 is clamped to 365, and further down 0 is clamped to 1.
            settings.Ini.Write("Database", "BackupRetention", "999");
            // The legacy activation address is still recognised with a leading space and in upper
            // case, and is replaced by the default. An http shop address falls back to the
            // default.
            settings.Ini.Write("Licensing", "RequestUrl", " " + AppSettings.LegacyActivationUrl.ToUpperInvariant());
            settings.Ini.Write("Licensing", "ShopUrl", "http://shop.example/");
            var loaded = AppSettings.Load();
            Assert.Equal((365, AppSettings.DefaultActivationUrl, AppSettings.DefaultShopUrl), (loaded.BackupRetention, loaded.ActivationUrl, loaded.ShopUrl));
            settings.Ini.Write("Database", "BackupRetention", "0");
            Assert.Equal(1, AppSettings.Load().BackupRetention);
        }

        [Theory]
        [InlineData("https://shop.example/haushalt", "https://shop.example/haushalt/")]
        [InlineData(" https://shop.example ", "https://shop.example/")]
        [InlineData("https://shop.example/?ref=1", AppSettings.DefaultShopUrl)]
        [InlineData("https://kunde@shop.example/", AppSettings.DefaultShopUrl)]
        [InlineData("ftp://shop.example/", AppSettings.DefaultShopUrl)]
        public void ShopAddressIsHttpsWithATrailingSlash(string value, string expected)
        {
            // Trailing slashes are added and whitespace is trimmed. A query, user info or a scheme
            // other than https gives the default.
            Assert.Equal(expected, AppSettings.NormalizeShopUrl(value));
        }

        [Fact]
        public void IniReadsFilesWithoutByteOrderMarkAndCutsLongValues()
        {
            string path = Path.Combine(TestSetup.Folder(), "plain.ini");
            // The text has LF-only line endings, no byte order mark and spaces around the equals
            // sign.
            File.WriteAllText(path, "[General]\nTheme = Dark\n[Other]\nTheme=Light\n", new UTF8Encoding(false));
            var ini = new IniHelper(path);
            // Section and key names ignore case and the values are trimmed. A missing key or a
            // non-numeric ReadInt returns the given default.
            Assert.Equal(("Dark", "fehlt", 5), (ini.Read("general", "THEME"), ini.Read("General", "Accent", "fehlt"), ini.ReadInt("General", "Theme", 5)));
            ini.Write("General", "Accent", "Grün");
            // 9000 characters are cut to 8191.
            ini.Write("Neu", "Wert", new string('x', 9000));
            Assert.Equal(("Grün", "Light", 8191), (ini.Read("General", "Accent"), ini.Read("Other", "Theme"), ini.Read("Neu", "Wert").Length));
            // A new key goes after the last key of its section with CRLF, while the existing LF
            // lines stay unchanged.
            Assert.StartsWith("[General]\nTheme = Dark\r\nAccent=Grün\n[Other]", File.ReadAllText(path, new UTF8Encoding(false)));
        }
    }

    public class UpdateTests
    {
        private static readonly Version Installed = new Version(2, 3, 0);
        /// <summary>
        /// The installer test asserts that this is the SHA-256 of the file content it writes, as
        /// upper-case hex.
        /// </summary>
        private const string Hash = "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08";

        /// <summary>
        /// Builds JSON by string concatenation. The defaults are an https URL and a valid hash, so
        /// each case changes one thing.
        /// </summary>
        private static string Manifest(string version, string url = "https://updates.example/Setup.exe", string hash = Hash) =>
            "{\"Version\":\"" + version + "\",\"DownloadUrl\":\"" + url + "\",\"Sha256\":\"" + hash + "\",\"ReleaseNotes\":\"Neu\"}";

        [Fact]
        public void ManifestOffersOnlyANewerVersionWithHttpsAndHash()
        {
            var newer = UpdateService.ParseManifest(Manifest("2.4.0"), Installed);
            Assert.Equal((true, "Version 2.4.0 ist verfügbar. Installiert: 2.3.0", "Neu"), (newer.Available, newer.Message, newer.ReleaseNotes));
            // A leading BOM is tolerated. "2.3" equals 2.3.0 and so is not newer. An http URL and
            // an empty hash pass because nothing is offered.
            var same = UpdateService.ParseManifest("\uFEFF" + Manifest("2.3", "http://alt.example/", ""), Installed);
            Assert.False(same.Available);
            Assert.StartsWith("Die installierte Version 2.3.0 ist aktuell", same.Message);

            // For a newer version, an empty or 63-character hash or an unparsable version gives
            // InvalidDataException, and an http URL gives InvalidOperationException.
            Assert.Throws<InvalidDataException>(() => UpdateService.ParseManifest(Manifest("2.4.0", hash: ""), Installed));
            Assert.Throws<InvalidDataException>(() => UpdateService.ParseManifest(Manifest("2.4.0", hash: Hash.Substring(1)), Installed));
            Assert.Throws<InvalidOperationException>(() => UpdateService.ParseManifest(Manifest("2.4.0", "http://updates.example/Setup.exe"), Installed));
            Assert.Throws<InvalidDataException>(() => UpdateService.ParseManifest(Manifest("neu"), Installed));
        }

        [Fact]
        public async Task InstallerChecksTheHashBeforeWritingAnything()
        {
            string folder = TestSetup.Folder(), setup = Path.Combine(folder, "Setup.exe"), backup = Path.Combine(folder, "vor_Update.db");
            File.WriteAllText(setup, "test");
            File.WriteAllText(backup, "");
            // A lower-case expected hash is accepted, so the comparison ignores case.
            UpdateService.Verify(setup, Hash.ToLowerInvariant());
            Assert.Equal(Hash, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setup))));

            string other = "0" + Hash.Substring(1);
            Assert.Throws<InvalidDataException>(() => UpdateService.Verify(setup, other));
            // A wrong hash is rejected, and so is a missing backup file, which gives IOException.
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateInstaller.StartAsync(setup, other, "2.4.0", backup));
            await Assert.ThrowsAsync<IOException>(() => UpdateInstaller.StartAsync(setup, Hash, "2.4.0", Path.Combine(folder, "fehlt.db")));
            // Neither failure creates a subdirectory.
            Assert.Empty(Directory.GetDirectories(folder));
        }
    }
}
