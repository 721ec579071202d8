using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Linq;
using System;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;

namespace TELRAVIK.VLM.DatabaseCommon
{
    public static class SQLiteUtils
    {
        /// <summary>
        /// Registry key that is read once, when the type loads, for the file extension and the data
        /// directory.
        /// </summary>
        private static readonly string VlmKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\Volume License Manager";
        public const string DatabasePrefix = @"nivlm.sqlite";

        /// <summary>
        /// Appended to every default database file name, with ".dat" used when the registry value
        /// is absent or not a string; with no value the primary file is named "nivlm.sqlite.dat".
        /// </summary>
        public static readonly string DatabaseExtension = (Registry.GetValue(VlmKey, "DatabaseExtension", null) as string) ?? ".dat";

        // This is the BDE path that contains the VLM's databases, not the path of the current primary database. This returns null when the VLM is not registered.
        private static readonly string DatabaseDirectory = Registry.GetValue(VlmKey, "CommonAppDataPath", null) as string; 

        public enum  CheckoutResult
        {
            Success = 0,
            DisconnectedVirtualization = 1
        }
        /// <summary>
        /// Stored as an integer in DatabaseInfo.Type, and GetLinkedArchiveDatabases converts it
        /// back and only lists archives for Primary (0).
        /// </summary>
        public enum DatabaseType : byte
        {
            Primary = 0,
            Archive = 1,
            Agreement = 2
        }
        /// <summary>
        /// InsertDataRecord passes KeyDuplicate to ExecuteNonQueryAndIgnoreExceptions.
        /// </summary>
        public enum SqliteNativeError
        {
            Error = 1, // Also used for 'SQL logic error or missing database' error, doesn't only refer to Error.
            DatabaseTooBig = 13, // returned when attempting to insert if database size is larger than the limit defined when creating the database
            KeyDuplicate = 19 // returned when attempting to insert record with a primary key or unique column's value that already exists
        }
        public enum CheckinSource : byte
        {
            NormalCheckin = 0,
            StaleCleanup = 1,
            ServerMigration = 2
        }

        static SQLiteUtils()
        {
            AppDomain.CurrentDomain.SetData(string.Format($"f6c9d037-0bc8-457c-b5d7-3b09d6ca918f_{Process.GetCurrentProcess().Id}"), $"Jane Sample, National Instruments Corporation, 100 Example Road, Sampletown, EX 00000");
            SQLiteCommand.Execute("PRAGMA activate_extensions='see-ACTIVATION_KEY_PLACEHOLDER';", SQLiteExecuteType.NonQuery, "Data Source=:memory:;");
            Environment.SetEnvironmentVariable("SQLite_StrongConnectionPool", "1");
            Environment.SetEnvironmentVariable("LicenseOtherAppDomain", "1");
            Environment.SetEnvironmentVariable("LicenseAssemblyPath", AppDomain.CurrentDomain.BaseDirectory);
            // Points to a configuration folder under the application base directory.
            Environment.SetEnvironmentVariable("ConfigurationDirectory", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"lib\Harpy1.0\Configurations"));
        }

        /// <summary>
        /// Also false when no data directory is registered, because the path is then null and
        /// File.Exists returns false for null.
        /// </summary>
        public static bool IsPrimaryDatabaseExists => File.Exists(PrimaryDatabaseFilePath);

        /// <summary>
        /// Null when the registry has no data directory; GetNewConnection and UpgradeAllDatabases
        /// fall back to this path when given none.
        /// </summary>
        public static string PrimaryDatabaseFilePath
        {
            get
            {
                return DatabaseDirectory != null ? Path.Combine(DatabaseDirectory, DatabasePrefix + DatabaseExtension) : null;
            }
        }

        /// <summary>
        /// Written into DatabaseInfo.VlmVersion and compared in UpgradeAllDatabases to decide
        /// whether the upgrade scripts run.
        /// </summary>
        public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// The invariant culture keeps SQL text built here the same on every machine locale.
        /// </summary>
        public static string FormatString(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary> Creates a new database with all the needed tables and default values. The path can be set to any location used with CreateArchive() creates a primary database. </summary>
        /// <param name="directoryPath"> Path to the directory in which to save the database file, by default keeps BDE path. </param>
        public static void CreateEmptyPrimaryDatabase(string filename = null, string directoryPath = null)
        {
            // Any failure, such as a null directory when none is given and none is registered, is
            // only written to the console, and the method returns normally either way.
            try
            {
                // This should always be null except for stalecleaner.exe. StaleCleaner creates a copy of the current database in a non-BDE path and will then point the service engine to ignore our given BDE path. For all other calls, this will be set to the BDE path.
                directoryPath = directoryPath ?? DatabaseDirectory;
                // A caller-supplied filename replaces the whole default name, so it must carry its
                // own extension.
                var filePath = Path.Combine(directoryPath, filename ?? DatabasePrefix + DatabaseExtension);

                // Create a stub database file with the right type
                using (var stubConnection = new SQLiteConnection(GetConnectionString(filePath)))
                    stubConnection.Open();

                // Opening the connection above creates the file if it is missing, so the tables
                // can then be rebuilt inside it.
                RecreatePrimaryDatabaseTables(filePath);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary> Deletes all primary database tables and recreates them empty. </summary>
        public static void RecreatePrimaryDatabaseTables(string filePath)
        {
            // All drops, creates and default rows share one transaction, so if any step throws,
            // disposing the uncommitted transaction rolls back and the old tables stay as they
            // were.
            using(var connection = GetNewConnection(filePath))
            using (var transaction = connection.BeginTransaction())
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;

                    // Delete all existing tables
                    cmd.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='table' ORDER BY name;";
                    // Only the name column is read, and the list is materialised first so that the
                    // reader is closed before the same command runs the DROP statements.
                    var tableNames = cmd.ExecuteReaderAsEnumerator(item => item.GetString(0)).ToList();
                    foreach (var tableName in tableNames)
                    {
                        cmd.CommandText = FormatString("DROP TABLE {0}", tableName);
                        cmd.ExecuteNonQuery();
                    }

                    // The schema script runs only after every old table is gone, so old and new
                    // definitions never clash.
                    foreach (var table in SQLiteDatabaseSchema.GetPrimaryCreationSql())
                    {
                        cmd.CommandText = table;
                        cmd.ExecuteNonQuery();
                    }

                    // The primary gets a new random id, with its oldest end date set to now and
                    // its newest end date left null.
                    InsertDatabaseInfoRecord(cmd, Guid.NewGuid(), DateTime.UtcNow, null, DatabaseType.Primary);

                    // InsertDatabaseInfoRecord leaves its five parameters on the command, and
                    // clearing them keeps them out of the next statement.
                    cmd.Parameters.Clear();

                    cmd.CommandText = @"INSERT INTO KnownValue (KnownValue_GUID) VALUES (@KnownValue_GUID)";
                    // One insert is reused by changing only the parameter value, which writes one
                    // KnownValue row for each id.
                    cmd.Parameters.Add("@KnownValue_GUID", DbType.String).Value = KnownValues.CurrentContractPeriod;
                    cmd.ExecuteNonQuery();
                    cmd.Parameters["@KnownValue_GUID"].Value = KnownValues.CurrentArchiveDatabase;
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();

                    cmd.CommandText = @"INSERT INTO FileDatastore (FileDatastore_GUID, LastModified) VALUES (@ID, @Now)";
                    cmd.Parameters.Add("@ID", DbType.String).Value = KnownValues.MainConfig;
                    // All three FileDatastore rows share this one UTC tick timestamp.
                    cmd.Parameters.Add("@Now", DbType.Int64).Value = DateTime.UtcNow.Ticks;
                    cmd.ExecuteNonQuery();
                    cmd.Parameters["@ID"].Value = KnownValues.VendorDaemonConfig;
                    cmd.ExecuteNonQuery();
                    cmd.Parameters["@ID"].Value = KnownValues.CurrentLicenseFile;
                    cmd.ExecuteNonQuery();

                    cmd.Parameters.Clear();

                    // Nothing dropped or inserted above is kept unless this commit runs before the
                    // using block ends.
                    transaction.Commit();
                }
            }
        }

        /// <summary> Creates an existing database containing all the needed tables with a primary key and default values as well as a DatabaseInfo record with the given GUID. </summary>
        public static void CreateEmptyArchiveDatabase(ArchiveDatabaseInfo databaseInfo)
        {
            // Unlike RecreatePrimaryDatabaseTables, no existing tables are dropped first; the file
            // at FilePath is created when the connection opens.
            using (var connection = GetNewConnection(databaseInfo.FilePath))
            using (var transaction = connection.BeginTransaction())
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;

                foreach (var table in SQLiteDatabaseSchema.GetArchiveCreationSql())
                {
                    cmd.CommandText = table;
                    cmd.ExecuteNonQuery();
                }

                // Both the oldest and newest end dates are set to the archive's NewestEndDate, so
                // a fresh archive spans a single date.
                InsertDatabaseInfoRecord(cmd, databaseInfo.Id, databaseInfo.NewestEndDate, databaseInfo.NewestEndDate, DatabaseType.Archive);
                transaction.Commit();
            }
        }

        /// <summary> Creates an existing database containing all the needed tables with a primary key and a DatabaseInfo record with a random GUID. </summary>
        public static void CreateEmptyAgreementDatabase(string filePath)
        {
            using (var connection = GetNewConnection(filePath))
            using (var transaction = connection.BeginTransaction())
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;

                foreach (var table in SQLiteDatabaseSchema.GetAgreementCreationSql())
                {
                    cmd.CommandText = table;
                    cmd.ExecuteNonQuery();
                }

                // Agreement databases get a random id and no end dates.
                InsertDatabaseInfoRecord(cmd, Guid.NewGuid(), null, null, DatabaseType.Agreement);
                transaction.Commit();
            }
        }


        public static void UpgradeAllDatabases(Version upgradeFrom, string filePath = null)
        {
            var dbPath = filePath ?? PrimaryDatabaseFilePath;
            if (File.Exists(dbPath))
            {
                if (upgradeFrom < CurrentVersion)
                {
                    // Filled inside the primary transaction but used after that connection is
                    // disposed; GetLinkedArchiveDatabases returns a list built with ToList, so the
                    // entries are still readable then.
                    IEnumerable<ArchiveDatabaseInfo> archiveList;
                    using (var connection = GetNewConnection(dbPath))
                    {
                        using (var transaction = connection.BeginTransaction())
                        {
                            using (var cmd = connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                // Update primary db first, it contains the file name data of the archives.
                                foreach (var t in SQLiteDatabaseSchema.GetPrimaryUpgradeSql(upgradeFrom))
                                {
                                    cmd.CommandText = t;
                                    cmd.ExecuteNonQuery();
                                }

                                // Read after the primary upgrade statements, so the list comes
                                // from the upgraded LinkedDatabase table.
                                archiveList = GetLinkedArchiveDatabases(connection);
                                transaction.Commit();
                            }
                        }
                    }

                    // Each archive has its own transaction, so a failure in one stops the loop
                    // while the primary and the archives before it stay committed.
                    foreach (var fileItem in archiveList)
                    {
                        using (var connection = GetNewConnection(fileItem.FilePath))
                        {
                            using (var transaction = connection.BeginTransaction())
                            {
                                using (var cmd = connection.CreateCommand())
                                {
                                    cmd.Transaction = transaction;
                                    foreach (var t in SQLiteDatabaseSchema.GetArchiveUpgradeSql(upgradeFrom))
                                    {
                                        cmd.CommandText = t;
                                        cmd.ExecuteNonQuery();
                                    }

                                    transaction.Commit();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it; a null path means the
        /// primary database.
        /// </summary>
        public static SQLiteConnection GetNewConnection(string filePath = null)
        {
            // Called before the connection is built, so if it throws, no connection is opened.
            CallerVerification.ThrowIfCallingMethodIsNotLicensing();
            var connection = new SQLiteConnection(GetConnectionString(filePath ?? PrimaryDatabaseFilePath));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Returns an empty sequence when the connected database's DatabaseInfo type is not
        /// Primary, such as for an archive.
        /// </summary>
        public static IEnumerable<ArchiveDatabaseInfo> GetLinkedArchiveDatabases(SQLiteConnection primaryConnection)
        {
            using (var command = primaryConnection.CreateCommand())
            {
                command.CommandText = "SELECT Type FROM DatabaseInfo";
                if ((DatabaseType)Enum.ToObject(typeof(DatabaseType), command.ExecuteScalar()) == DatabaseType.Primary)
                {
                    command.CommandText = "SELECT LinkedDatabase_GUID, NewestEndDateInDatabase, Filename FROM LinkedDatabase";
                    // Each row is passed, with the primary's file name, to ArchiveDatabaseInfo,
                    // and only entries whose FilePath exists on disk are kept.
                    return command.ExecuteReaderAsEnumerator(row => new ArchiveDatabaseInfo(row, primaryConnection.FileName)).Where(archive => File.Exists(archive.FilePath)).ToList();
                }
            }
            return Enumerable.Empty<ArchiveDatabaseInfo>();
        }

        /// <summary> Inserts a data record into the given database table. If the given command object is already formatted for the given values, there is no need to reformat it and just the values are passed on. </summary>
        /// <param name="cmd"> The command object to perform the operation, values are passed in as SQLite parameters. </param>
        /// <param name="tableName"> The table name to insert into. </param>
        /// <param name="row"> The record to insert, can be a result record straight from a reader. </param>
        public static int InsertDataRecord(SQLiteCommand cmd, string tableName, IDataRecord row)
        {
            // An empty CommandText marks a command that is not set up yet. The first call builds
            // and prepares a positional INSERT, and later calls with the same command only rebind
            // values. All rows sent through one command must therefore match the first row's
            // column count and order; a three-field row gives "INSERT INTO T VALUES (@Param0,
            // @Param1, @Param2)".
            if (string.IsNullOrEmpty(cmd.CommandText))
            {
                cmd.Parameters.Clear();
                for (int i = 0; i < row.FieldCount; i++)
                {
                    var value = row[i];
                    // Guid values are bound as their string form, matching the string-typed GUID
                    // parameters used when the databases are created.
                    if (value.GetType().Name == "Guid")
                        value = value.ToString();
                    cmd.Parameters.Add(new SQLiteParameter("@Param" + i, value));
                }

                // No column names are listed, so the row's fields must follow the table's column
                // order.
                cmd.CommandText = FormatString("INSERT INTO {0} VALUES ({1})", tableName, string.Join(", ", cmd.Parameters.Cast<SQLiteParameter>().Select(p => p.ParameterName)));
                cmd.Prepare();
            }
            else
            {
                for (int i = 0; i < row.FieldCount; i++)
                {
                    cmd.Parameters[i].Value = row[i];
                }
            }
            // The KeyDuplicate code is handed to ExecuteNonQueryAndIgnoreExceptions, and its
            // result becomes this method's result.
            return cmd.ExecuteNonQueryAndIgnoreExceptions(SqliteNativeError.KeyDuplicate);
        }

        /// <summary>
        /// VACUUM rebuilds the file to reclaim free pages, and SQLite refuses it inside an open
        /// transaction, so it must be called outside one.
        /// </summary>
        public static void ShrinkDatabase(ISQLiteConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "VACUUM;";
                cmd.ExecuteNonQuery();
            }
        }

        #region Private Methods

        /// <summary>
        /// Writes the single DatabaseInfo row whose Type GetLinkedArchiveDatabases later reads. The
        /// parameters stay on the command, so callers that reuse the command must clear them, as
        /// RecreatePrimaryDatabaseTables does.
        /// </summary>
        private static void InsertDatabaseInfoRecord(SQLiteCommand command, Guid databaseId, DateTime? oldestDate, DateTime? newestDate, DatabaseType type)
        {
            command.CommandText = @"INSERT INTO DatabaseInfo (DatabaseInfo_GUID, VlmVersion, OldestEndDateInDatabase, NewestEndDateInDatabase, Type)
                                    VALUES (@DatabaseInfo_GUID, @VlmVersion, @OldestEndDateInDatabase, @NewestEndDateInDatabase, @Type)";
            command.Parameters.Add("@DatabaseInfo_GUID", DbType.String).Value = databaseId;
            // The parameter size caps the version string at 32 characters.
            command.Parameters.Add("@VlmVersion", DbType.String, 32).Value = CurrentVersion.ToString();
            command.Parameters.Add("@OldestEndDateInDatabase", DbType.Int64).Value = oldestDate.AsDBNullable();
            command.Parameters.Add("@NewestEndDateInDatabase", DbType.Int64).Value = newestDate.AsDBNullable();
            // The enum is bound as Int64, so Type holds 0, 1 or 2.
            command.Parameters.Add("@Type", DbType.Int64).Value = type;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Every connection in this class is built here, so all three database types share this one
        /// password.
        /// </summary>
        private static string GetConnectionString(string filePath)
        {
            CallerVerification.ThrowIfCallingMethodIsNotLicensing();
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = filePath,
                Password = "DATABASE_PASSWORD_PLACEHOLDER"
            };
            return builder.ConnectionString;
        }
        #endregion
    }
}
