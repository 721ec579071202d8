// Tests of the database jobs, called from beneath TELRAVIK.VLM.Licensing as the licensing component calls them.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TELRAVIK.VLM.DatabaseCommon;
using Xunit;

namespace TELRAVIK.VLM.Licensing.Tests
{
    public class SQLiteUtilsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty folder and no
        /// file name collides across tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "vlm-tests-" + Guid.NewGuid().ToString("N"));

        public SQLiteUtilsTests()
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// The path is rebuilt from the same name and folder, so the tests rely on the database
        /// being written under exactly that name.
        /// </summary>
        private string PrimaryIn(string name = "primary.dat")
        {
            SQLiteUtils.CreateEmptyPrimaryDatabase(name, folder);
            return Path.Combine(folder, name);
        }

        private static List<object[]> Rows(string filePath, string sql, params object[] args)
        {
            using (var connection = SQLiteUtils.GetNewConnection(filePath))
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, args[i]);
                // ToList drains the lazy reader while the connection and command are still open;
                // enumerating after the usings end would read from a disposed connection.
                return cmd.ExecuteReaderAsEnumerator(row => { var values = new object[row.FieldCount]; row.GetValues(values); return values; }).ToList();
            }
        }

        /// <summary>
        /// Counts every user table in sqlite_master, the figure each create test compares against.
        /// </summary>
        private static int TableCount(string filePath)
        {
            return Rows(filePath, "SELECT name FROM sqlite_master WHERE type='table'").Count;
        }

        [Fact]
        public void CreateEmptyPrimaryDatabase_HoldsMainTablesAndDefaultRows()
        {
            var path = PrimaryIn();

            // A primary holds 22 tables, against 12 for an archive and 21 for an agreement
            // database.
            Assert.Equal(22, TableCount(path));
            var info = Rows(path, "SELECT VlmVersion, OldestEndDateInDatabase, NewestEndDateInDatabase, Type FROM DatabaseInfo").Single();
            Assert.Equal(typeof(SQLiteUtils).Assembly.GetName().Version.ToString(), info[0]);
            // The oldest end date is stored as UTC ticks taken at creation, so it must fall within
            // the last five minutes.
            Assert.InRange((long)info[1], DateTime.UtcNow.AddMinutes(-5).Ticks, DateTime.UtcNow.Ticks);
            Assert.Equal(DBNull.Value, info[2]);
            // Type tells the kinds apart: 0 for a primary, 1 for an archive and 2 for an agreement
            // database.
            Assert.Equal(0L, info[3]);
            // GUIDs are stored as text, so both sides are compared as ordered strings.
            Assert.Equal(new[] { KnownValues.CurrentContractPeriod, KnownValues.CurrentArchiveDatabase }.Select(g => g.ToString()).OrderBy(s => s),
                         Rows(path, "SELECT KnownValue_GUID FROM KnownValue ORDER BY KnownValue_GUID").Select(r => (string)r[0]));
            Assert.Equal(new[] { KnownValues.MainConfig, KnownValues.VendorDaemonConfig, KnownValues.CurrentLicenseFile }.Select(g => g.ToString()).OrderBy(s => s),
                         Rows(path, "SELECT FileDatastore_GUID FROM FileDatastore ORDER BY FileDatastore_GUID").Select(r => (string)r[0]));
        }

        [Fact]
        public void NothingRegistered_NoPrimaryPathAndCreateReturnsWithoutFile()
        {
            // This test expects no data folder to be registered on the machine that runs it.
            Assert.Null(SQLiteUtils.PrimaryDatabaseFilePath);
            Assert.False(SQLiteUtils.IsPrimaryDatabaseExists);
            Assert.Equal(".dat", SQLiteUtils.DatabaseExtension);

            SQLiteUtils.CreateEmptyPrimaryDatabase();
            // With nothing registered, both overloads must return quietly; the named one must not
            // fall back to the current directory.
            SQLiteUtils.CreateEmptyPrimaryDatabase("named.dat");

            Assert.False(SQLiteUtils.IsPrimaryDatabaseExists);
            Assert.False(File.Exists(Path.Combine(Environment.CurrentDirectory, "named.dat")));
        }

        [Fact]
        public void RecreatePrimaryDatabaseTables_DropsDataAndExtraTables()
        {
            var path = PrimaryIn();
            using (var connection = SQLiteUtils.GetNewConnection(path))
            using (var cmd = connection.CreateCommand())
            {
                // Both statements in this one command run, which adds a stray table and a data row
                // for the recreate to remove.
                cmd.CommandText = "CREATE TABLE Extra (Id integer); INSERT INTO ErrorEvent (ErrorEvent_GUID) VALUES (@id)";
                cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString());
                cmd.ExecuteNonQuery();
            }

            SQLiteUtils.RecreatePrimaryDatabaseTables(path);

            // The table count goes back to 22, so the recreate drops extra tables as well as
            // emptying the known ones.
            Assert.Equal(22, TableCount(path));
            Assert.Empty(Rows(path, "SELECT * FROM ErrorEvent"));
            // The default rows are written once more, not duplicated: one DatabaseInfo row, two
            // KnownValue rows and three FileDatastore rows.
            Assert.Single(Rows(path, "SELECT * FROM DatabaseInfo"));
            Assert.Equal(2, Rows(path, "SELECT * FROM KnownValue").Count);
            Assert.Equal(3, Rows(path, "SELECT * FROM FileDatastore").Count);
        }

        [Fact]
        public void CreateEmptyArchiveDatabase_HoldsArchiveTablesAndInfo()
        {
            var archive = new ArchiveDatabaseInfo(Guid.NewGuid(), new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc), Path.Combine(folder, "archive.dat"));

            SQLiteUtils.CreateEmptyArchiveDatabase(archive);

            Assert.Equal(12, TableCount(archive.FilePath));
            var info = Rows(archive.FilePath, "SELECT DatabaseInfo_GUID, OldestEndDateInDatabase, NewestEndDateInDatabase, Type FROM DatabaseInfo").Single();
            // The archive's id becomes its DatabaseInfo_GUID, and both end dates take its
            // NewestEndDate ticks, here the UTC ticks of 2025-03-01.
            Assert.Equal(new object[] { archive.Id.ToString(), archive.NewestEndDate.Ticks, archive.NewestEndDate.Ticks, 1L }, info);
        }

        [Fact]
        public void CreateEmptyAgreementDatabase_HoldsAgreementTablesAndInfo()
        {
            var path = Path.Combine(folder, "agreement.dat");

            SQLiteUtils.CreateEmptyAgreementDatabase(path);

            Assert.Equal(21, TableCount(path));
            var info = Rows(path, "SELECT OldestEndDateInDatabase, NewestEndDateInDatabase, Type FROM DatabaseInfo").Single();
            // A new agreement database has no end dates yet, so both are NULL.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, 2L }, info);
        }

        [Fact]
        public void GetNewConnection_OpensForLicensingAndRefusesOthers()
        {
            var path = PrimaryIn();
            Assert.Equal(22, TableCount(path));

            // TELRAVIK.VLM.Outsider neither equals the licensing namespace nor starts with it
            // followed by a dot, so opening is refused.
            Assert.Throws<UnauthorizedAccessException>(() => Outsider.Caller.Open(path));
            var outsiderPath = Path.Combine(folder, "outsider.dat");
            // Creating from outside must return without throwing, yet leave no file behind.
            Outsider.Caller.CreatePrimary("outsider.dat", folder);
            Assert.False(File.Exists(outsiderPath));
        }

        [Fact]
        public void GetLinkedArchiveDatabases_ListsExistingArchivesOfPrimaryOnly()
        {
            var path = PrimaryIn();
            var existing = new ArchiveDatabaseInfo(Guid.NewGuid(), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), Path.Combine(folder, "archive1.dat"));
            SQLiteUtils.CreateEmptyArchiveDatabase(existing);
            // The three columns follow the order ArchiveDatabaseInfo's row constructor reads:
            // GUID, ticks, file name. The file names are relative and are resolved against the
            // primary's folder. The second row names a file that was never created.
            Rows(path, "INSERT INTO LinkedDatabase VALUES (@p0, @p1, @p2), (@p3, @p4, @p5)",
                 existing.Id.ToString(), existing.NewestEndDate.Ticks, "archive1.dat", Guid.NewGuid().ToString(), existing.NewestEndDate.Ticks, "missing.dat");

            using (var connection = SQLiteUtils.GetNewConnection(path))
            {
                // Only archive1.dat exists, so the missing.dat row is left out and Single
                // succeeds.
                var archive = SQLiteUtils.GetLinkedArchiveDatabases(connection).Single();
                Assert.Equal(existing.Id, archive.Id);
                Assert.Equal(existing.NewestEndDate, archive.NewestEndDate);
                Assert.Equal(existing.FilePath, archive.FilePath);
            }
            using (var connection = SQLiteUtils.GetNewConnection(existing.FilePath))
                Assert.Empty(SQLiteUtils.GetLinkedArchiveDatabases(connection));
        }

        [Fact]
        public void UpgradeAllDatabases_SetsCurrentVersionOnlyWhenOlder()
        {
            var path = PrimaryIn();
            var archive = new ArchiveDatabaseInfo(Guid.NewGuid(), DateTime.UtcNow, Path.Combine(folder, "archive1.dat"));
            SQLiteUtils.CreateEmptyArchiveDatabase(archive);
            Rows(path, "INSERT INTO LinkedDatabase VALUES (@p0, @p1, @p2)", archive.Id.ToString(), archive.NewestEndDate.Ticks, "archive1.dat");
            // Both files are set back to "0.1", so the test can see which ones get rewritten.
            foreach (var file in new[] { path, archive.FilePath })
                Rows(file, "UPDATE DatabaseInfo SET VlmVersion = @p0", "0.1");

            // Passing CurrentVersion as the first argument leaves the stored "0.1" untouched.
            SQLiteUtils.UpgradeAllDatabases(SQLiteUtils.CurrentVersion, path);
            Assert.Equal("0.1", Rows(path, "SELECT VlmVersion FROM DatabaseInfo").Single()[0]);

            // Passing 0.1 upgrades the primary and also the archive it reaches through
            // LinkedDatabase.
            SQLiteUtils.UpgradeAllDatabases(new Version(0, 1), path);
            foreach (var file in new[] { path, archive.FilePath })
                Assert.Equal(SQLiteUtils.CurrentVersion.ToString(), Rows(file, "SELECT VlmVersion FROM DatabaseInfo").Single()[0]);

            // An absent primary must neither throw nor be created.
            SQLiteUtils.UpgradeAllDatabases(new Version(0, 1), Path.Combine(folder, "missing.dat"));
            Assert.False(File.Exists(Path.Combine(folder, "missing.dat")));
        }

        [Fact]
        public void InsertDataRecord_CopiesRowsAndSkipsDuplicates()
        {
            var source = Path.Combine(folder, "source.dat");
            var target = Path.Combine(folder, "target.dat");
            SQLiteUtils.CreateEmptyAgreementDatabase(source);
            SQLiteUtils.CreateEmptyAgreementDatabase(target);
            Rows(source, "INSERT INTO LicenseInfo VALUES (@p0, 'PackageA', 'A', 1, 0, 'S1'), (@p1, 'PackageB', 'B', 0, 1, 'S2')", Guid.NewGuid().ToString(), Guid.NewGuid().ToString());

            // One insert command is reused for every row; each InsertDataRecord result is
            // collected, and ToList finishes while all four objects are still open.
            Func<List<int>> copy = () =>
            {
                using (var from = SQLiteUtils.GetNewConnection(source))
                using (var read = from.CreateCommand())
                using (var to = SQLiteUtils.GetNewConnection(target))
                using (var insert = to.CreateCommand())
                {
                    read.CommandText = "SELECT * FROM LicenseInfo ORDER BY PackageName";
                    return read.ExecuteReaderAsEnumerator(row => SQLiteUtils.InsertDataRecord(insert, "LicenseInfo", row)).ToList();
                }
            };

            Assert.Equal(new[] { 1, 1 }, copy());
            Rows(source, "INSERT INTO LicenseInfo VALUES (@p0, 'PackageC', 'C', 1, 0, 'S3')", Guid.NewGuid().ToString());
            // On the second pass, PackageA and PackageB already exist in the target and yield 0;
            // the new PackageC sorts last and yields 1.
            Assert.Equal(new[] { 0, 0, 1 }, copy());
            Assert.Equal(Rows(source, "SELECT * FROM LicenseInfo ORDER BY PackageName"), Rows(target, "SELECT * FROM LicenseInfo ORDER BY PackageName"));
        }

        /// <summary>
        /// Wraps an open connection so ShrinkDatabase, which takes ISQLiteConnection, can create
        /// commands on it.
        /// </summary>
        private sealed class ConnectionAdapter : ISQLiteConnection
        {
            private readonly SQLiteConnection connection;

            public ConnectionAdapter(SQLiteConnection connection) { this.connection = connection; }

            public SQLiteCommand CreateCommand() { return connection.CreateCommand(); }
        }

        [Fact]
        public void ShrinkDatabase_MakesFileSmallerAfterDelete()
        {
            var path = Path.Combine(folder, "shrink.dat");
            SQLiteUtils.CreateEmptyAgreementDatabase(path);
            // The recursive query inserts 2000 rows, each holding a 1000-character dump, about 2
            // MB of data. The integer i fills the GUID column.
            Rows(path, "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 2000) INSERT INTO ErrorEvent (ErrorEvent_GUID, ErrorDump) SELECT i, @p0 FROM n", new string('x', 1000));
            // Deleting frees the pages inside the file, but the file keeps its size until it is
            // shrunk.
            Rows(path, "DELETE FROM ErrorEvent");
            var before = new FileInfo(path).Length;

            using (var connection = SQLiteUtils.GetNewConnection(path))
                SQLiteUtils.ShrinkDatabase(new ConnectionAdapter(connection));

            // The file must fall below a tenth of its size, for example from about 2 MB to under
            // 200 KB.
            Assert.True(new FileInfo(path).Length < before / 10);
        }
    }
}

namespace TELRAVIK.VLM.Outsider
{
    /// <summary>
    /// Lives outside the licensing namespace. NoInlining keeps these methods as the first frames
    /// outside the database assembly; if one were inlined into the test's lambda, the test class
    /// would be found instead and its namespace would pass.
    /// </summary>
    public static class Caller
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Open(string path)
        {
            SQLiteUtils.GetNewConnection(path).Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePrimary(string name, string folder)
        {
            SQLiteUtils.CreateEmptyPrimaryDatabase(name, folder);
        }
    }
}
