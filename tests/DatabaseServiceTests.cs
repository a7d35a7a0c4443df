/*
 * Exercises the SQLite-backed DatabaseService end to end, each test on a fresh file from
 * TestSetup.Folder(). Every test opens the service through OpenAsync, which pairs the constructor
 * with InitializeAsync, and then works only through the public API: profiles, monthly entries,
 * reports, backups, restores, migration and import. The optional limit delegate is a closure over
 * a local variable. A test can therefore lower the licensed household count after opening, and the
 * service sees the new value at its next check. Amounts are whole cents throughout, and a month is
 * addressed by any date inside it.
 */
using System.Data.SQLite;
using BelbeZa.Haushaltsplan.Data;
using BelbeZa.Haushaltsplan.Licensing;
using BelbeZa.Haushaltsplan.Models;
using Xunit;

namespace BelbeZa.Haushaltsplan.Tests
{
    public class DatabaseServiceTests
    {
        /// <summary>
        /// The month under test, given by its first day. SaveAsync also accepts a later day of the
        /// same month, and GetMonthAsync reads the data back by this date.
        /// </summary>
        private static readonly DateTime March = new DateTime(2024, 3, 1);

        /// <summary>
        /// The limit delegate is handed over unevaluated. Tests that capture a local variable in it
        /// can change the licensed count after the service is open.
        /// </summary>
        private static async Task<DatabaseService> OpenAsync(string path, Func<int> limit = null)
        {
            var database = new DatabaseService(limit);
            await database.InitializeAsync(path);
            return database;
        }

        /// <summary>
        /// Builds an entry with only a plan amount in cents, with no actual value and no note.
        /// Interval 1 means the whole amount falls due every month.
        /// </summary>
        private static Entry Plan(int positionId, long cents, int interval = 1) => new Entry { PositionId = positionId, PlanCents = cents, IntervalMonths = interval };

        /// <summary>
        /// A new file is seeded with the full catalogue of 154 positions in 20 categories and a
        /// single profile. While the first service is open the file stays locked, so a second
        /// service on the same path fails with IOException.
        /// </summary>
        [Fact]
        public async Task FirstStartCreatesCatalogueAndStandardProfile_AndKeepsOutASecondInstance()
        {
            string path = Path.Combine(TestSetup.Folder(), "Haushaltsplan.db");
            using (var database = await OpenAsync(path))
            {
                Assert.Equal(154, (await database.GetPositionsAsync()).Count);
                Assert.Equal(20, (await database.GetCategoriesAsync()).Count);
                Assert.Equal("Standard", Assert.Single(await database.GetProfilesAsync()).Name);
                await Assert.ThrowsAsync<IOException>(() => new DatabaseService().InitializeAsync(path));
            }
            // Once the first instance is gone, the file opens again and the catalogue is not seeded twice.
            using (var again = await OpenAsync(path))
                Assert.Equal(154, (await again.GetPositionsAsync()).Count);
            // A file without tables, as a first start that failed before its migration leaves it, gets the schema.
            string empty = Path.Combine(TestSetup.Folder(), "leer.db");
            File.WriteAllBytes(empty, Array.Empty<byte>());
            using (var created = await OpenAsync(empty))
                Assert.Equal("Standard", Assert.Single(await created.GetProfilesAsync()).Name);
        }

        /// <summary>
        /// Names are trimmed before they are stored. Blank names and names that differ only by
        /// letter case are refused with InvalidOperationException. The licensed count is checked on
        /// insert: two households already exist (Standard and the new one), so once the limit drops
        /// to 2 a third is refused with LicenseRequiredException.
        /// </summary>
        [Fact]
        public async Task AddProfileKeepsTheNameRulesAndTheLicensedCount()
        {
            int limit = 3;
            using var database = await OpenAsync(Path.Combine(TestSetup.Folder(), "h.db"), () => limit);
            int id = await database.AddProfileAsync("  Familie Meier ");
            Assert.Contains(await database.GetProfilesAsync(), p => p.Id == id && p.Name == "Familie Meier");
            await Assert.ThrowsAsync<InvalidOperationException>(() => database.AddProfileAsync(" "));
            await Assert.ThrowsAsync<InvalidOperationException>(() => database.AddProfileAsync("familie meier"));
            limit = 2;
            await Assert.ThrowsAsync<LicenseRequiredException>(() => database.AddProfileAsync("Dritter Haushalt"));
        }

        /// <summary>
        /// Saving under a mid-month date stores the entries for that whole month. GetMonthAsync
        /// returns them keyed by position id, and the following month stays empty.
        /// </summary>
        [Fact]
        public async Task SaveThenLoadAMonth_AnEmptyEntryDeletesItsRow()
        {
            using var database = await OpenAsync(Path.Combine(TestSetup.Folder(), "h.db"));
            var positions = await database.GetPositionsAsync();
            int profile = (await database.GetProfilesAsync())[0].Id;
            await database.SaveAsync(profile, March.AddDays(14), new List<Entry>
            {
                Plan(positions[0].Id, 250000),
                new Entry { PositionId = positions[1].Id, PlanCents = 18000, IntervalMonths = 12, ActualCents = 1500, Note = "Kfz" }
            });
            var month = await database.GetMonthAsync(profile, March);
            Assert.Equal(2, month.Count);
            Assert.Equal(250000, month[positions[0].Id].PlanCents);
            var second = month[positions[1].Id];
            // Plan, interval, actual and note come back exactly as saved. The interval is stored
            // next to the plan amount and is not applied to it, so 18000 stays 18000.
            Assert.Equal((18000L, 12, 1500L, "Kfz"), (second.PlanCents.Value, second.IntervalMonths, second.ActualCents.Value, second.Note));
            Assert.Empty(await database.GetMonthAsync(profile, March.AddMonths(1)));

            // An entry with no amounts and a whitespace-only note counts as empty, so saving it
            // deletes the stored row instead of writing a blank one. The other position was not in
            // the list and keeps its row.
            await database.SaveAsync(profile, March, new List<Entry> { new Entry { PositionId = positions[0].Id, Note = " " } });
            Assert.Equal(new[] { positions[1].Id }, (await database.GetMonthAsync(profile, March)).Keys);
            // Interval 2 is not an accepted interval, so the save fails with
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => database.SaveAsync(profile, March, new List<Entry> { Plan(positions[0].Id, 100, 2) }));
        }

        /// <summary>
        /// The licence is cut from 2 to 1 after both households exist. Saving for the second
        /// household is then refused and writes nothing, while the first can still save. Reading
        /// the second household's month still works.
        /// </summary>
        [Fact]
        public async Task AHouseholdBeyondTheLicensedCountCannotBeSaved()
        {
            int limit = 2;
            using var database = await OpenAsync(Path.Combine(TestSetup.Folder(), "h.db"), () => limit);
            int first = (await database.GetProfilesAsync())[0].Id, second = await database.AddProfileAsync("Zweiter");
            int position = (await database.GetPositionsAsync())[0].Id;
            limit = 1;
            await Assert.ThrowsAsync<LicenseRequiredException>(() => database.SaveAsync(second, March, new List<Entry> { Plan(position, 100) }));
            Assert.Empty(await database.GetMonthAsync(second, March));
            await database.SaveAsync(first, March, new List<Entry> { Plan(position, 100) });
        }

        /// <summary>
        /// Saves months 1, 2 and 4 with plan amounts of 100 times the month number, then reads the
        /// range from month 1 to month 3. Month 4 lies outside and month 3 holds nothing, so
        /// exactly two records come back, in month order. Each record carries its position's label
        /// and kind.
        /// </summary>
        [Fact]
        public async Task ReportReadsTheMonthsOfTheRange()
        {
            using var database = await OpenAsync(Path.Combine(TestSetup.Folder(), "h.db"));
            int profile = (await database.GetProfilesAsync())[0].Id;
            var position = (await database.GetPositionsAsync())[0];
            foreach (var month in new[] { 1, 2, 4 })
                await database.SaveAsync(profile, new DateTime(2024, month, 1), new List<Entry> { Plan(position.Id, month * 100) });
            var records = await database.GetReportAsync(profile, new DateTime(2024, 1, 1), March);
            Assert.Equal(new[] { new DateTime(2024, 1, 1), new DateTime(2024, 2, 1) }, records.Select(r => r.Month));
            Assert.All(records, r => Assert.Equal((position.Label, GroupKind.Einnahmen), (r.Position.Label, r.Position.Kind)));
            // The second record is month 2, so its plan is 2 × 100 = 200 cents.
            Assert.Equal(200, records[1].Entry.PlanCents);
        }

        /// <summary>
        /// BackupAsync copies the database while the service still holds it open. A call without a
        /// tag makes a manual copy. Three calls tagged auto with a retention of 2 leave two
        /// automatic files, and pruning leaves the manual copy in place.
        /// </summary>
        [Fact]
        public async Task BackupCopiesOpen_RetentionPrunesOnlyAutomaticCopies()
        {
            string folder = TestSetup.Folder(), backups = Path.Combine(folder, "Sicherungen");
            using var database = await OpenAsync(Path.Combine(folder, "h.db"));
            string manual = await database.BackupAsync(backups);
            for (int i = 0; i < 3; i++) await database.BackupAsync(backups, "auto", 2);
            Assert.Equal(2, Directory.GetFiles(backups, "Haushaltsplan_auto_*.db").Length);
            Assert.True(File.Exists(manual));
            // The copy is a complete database: it opens with the normal service and holds the same
            // single profile.
            using var copy = await OpenAsync(manual);
            Assert.Equal("Standard", Assert.Single(await copy.GetProfilesAsync()).Name);
        }

        /// <summary>
        /// RestoreAsync first saves the current state and returns that file's path, then replaces
        /// the live data with the backup. The plan goes back from 999 to 100 cents, and the
        /// household added after the backup is gone.
        /// </summary>
        [Fact]
        public async Task RestoreBringsBackTheBackup_RefusesTheLiveFileAndForeignFiles()
        {
            string folder = TestSetup.Folder(), backups = Path.Combine(folder, "Sicherungen");
            using var database = await OpenAsync(Path.Combine(folder, "h.db"), () => 2);
            int profile = (await database.GetProfilesAsync())[0].Id, position = (await database.GetPositionsAsync())[0].Id;
            await database.SaveAsync(profile, March, new List<Entry> { Plan(position, 100) });
            string backup = await database.BackupAsync(backups);
            await database.SaveAsync(profile, March, new List<Entry> { Plan(position, 999) });
            await database.AddProfileAsync("Später angelegt");

            string before = await database.RestoreAsync(backup, backups);
            Assert.True(File.Exists(before));
            Assert.Equal(100, (await database.GetMonthAsync(profile, March))[position].PlanCents);
            Assert.Single(await database.GetProfilesAsync());

            // Restoring the live database file onto itself is refused with IOException.
            await Assert.ThrowsAsync<IOException>(() => database.RestoreAsync(database.DatabasePath, backups));
            // A valid SQLite file that holds only an unrelated table is refused with
            // InvalidDataException. The live data keep the value restored before.
            string foreign = Path.Combine(folder, "fremd.db");
            using (var connection = new SQLiteConnection("Data Source=" + foreign))
            {
                connection.Open();
                using var command = new SQLiteCommand("CREATE TABLE Kunden(Id INTEGER)", connection);
                command.ExecuteNonQuery();
            }
            await Assert.ThrowsAsync<InvalidDataException>(() => database.RestoreAsync(foreign, backups));
            Assert.Equal(100, (await database.GetMonthAsync(profile, March))[position].PlanCents);
        }

        /// <summary>
        /// Builds a schema version 1 file by hand: user_version is 1, amounts sit as REAL in a
        /// single Value column, and there is no interval or actual column. Opening it first writes
        /// a copy into a Sicherungen folder next to it, exposed as MigrationBackup, and then
        /// converts the data. The stored 12.345 becomes a plan of 1235 cents, actual is null and
        /// the interval is 1. Profile and position ids survive, and the old label is replaced by
        /// the catalogue label for the same field key.
        /// </summary>
        [Fact]
        public async Task AVersionOneDatabaseIsMigratedToCentsAfterACopy()
        {
            string folder = TestSetup.Folder(), path = Path.Combine(folder, "alt.db");
            using (var connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                using var command = new SQLiteCommand(@"
CREATE TABLE Profiles(Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE, Created TEXT NOT NULL);
CREATE TABLE Groups(Id INTEGER PRIMARY KEY AUTOINCREMENT,Code TEXT NOT NULL UNIQUE,Name TEXT NOT NULL,Kind INTEGER NOT NULL,SortOrder INTEGER NOT NULL);
CREATE TABLE SubGroups(Id INTEGER PRIMARY KEY AUTOINCREMENT,GroupId INTEGER NOT NULL REFERENCES Groups(Id),Code TEXT NOT NULL UNIQUE,Name TEXT NOT NULL,SortOrder INTEGER NOT NULL);
CREATE TABLE Positions(Id INTEGER PRIMARY KEY AUTOINCREMENT,SubGroupId INTEGER NOT NULL REFERENCES SubGroups(Id),FieldKey TEXT NOT NULL UNIQUE,Label TEXT NOT NULL,Unit TEXT NOT NULL,SortOrder INTEGER NOT NULL);
CREATE TABLE Entries(ProfileId INTEGER NOT NULL, PositionId INTEGER NOT NULL, Period TEXT NOT NULL, Value REAL NOT NULL);
INSERT INTO Profiles(Name,Created) VALUES('Alt','2020-01-01');
INSERT INTO Groups(Code,Name,Kind,SortOrder) VALUES('A','Einnahmen',1,1);
INSERT INTO SubGroups(GroupId,Code,Name,SortOrder) VALUES(1,'A.1','Erwerbseinkommen',1);
INSERT INTO Positions(SubGroupId,FieldKey,Label,Unit,SortOrder) VALUES(1,'ein_lohn_p1','Lohn',1,1);
INSERT INTO Entries VALUES(1,1,'2019-05-01',12.345);
PRAGMA user_version=1;", connection);
                command.ExecuteNonQuery();
            }
            using var database = await OpenAsync(path);
            Assert.StartsWith(Path.Combine(folder, "Sicherungen", "Haushaltsplan_vor_Migration_"), database.MigrationBackup);
            Assert.True(File.Exists(database.MigrationBackup));
            var entry = (await database.GetMonthAsync(1, new DateTime(2019, 5, 1)))[1];
            Assert.Equal((1235L, (long?)null, 1), (entry.PlanCents.Value, entry.ActualCents, entry.IntervalMonths));
            Assert.Equal("Nettolohn / -gehalt Person 1", (await database.GetPositionsAsync()).Single(p => p.Id == 1).Label);
        }

        /// <summary>
        /// ImportDatabase is static and copies a closed file, creating the missing target folder.
        /// The copy opens with the full catalogue, and a second import onto the now existing target
        /// fails with IOException instead of overwriting it.
        /// </summary>
        [Fact]
        public async Task ImportCopiesToANewPathAndRefusesAnExistingTarget()
        {
            string folder = TestSetup.Folder(), source = Path.Combine(folder, "h.db"), target = Path.Combine(folder, "neu", "kopie.db");
            // Opening and disposing at once creates and seeds the source file and releases its
            // lock before the copy.
            using (await OpenAsync(source)) { }
            DatabaseService.ImportDatabase(source, target);
            using (var copy = await OpenAsync(target))
                Assert.Equal(154, (await copy.GetPositionsAsync()).Count);
            Assert.Throws<IOException>(() => DatabaseService.ImportDatabase(source, target));
        }
    }
}
