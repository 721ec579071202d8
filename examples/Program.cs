// Creates a primary database in the folder given (or, with none, in the registered data folder),
// opens it and prints its path and table names.
using System;
using System.IO;
using System.Linq;
using TELRAVIK.VLM.DatabaseCommon;

namespace TELRAVIK.VLM.Licensing.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = args.FirstOrDefault();
            SQLiteUtils.CreateEmptyPrimaryDatabase(directoryPath: folder);
            var filePath = folder != null ? Path.Combine(folder, SQLiteUtils.DatabasePrefix + SQLiteUtils.DatabaseExtension) : SQLiteUtils.PrimaryDatabaseFilePath;
            if (!File.Exists(filePath))
            {
                Console.WriteLine("No primary database was created.");
                return 1;
            }

            using (var connection = SQLiteUtils.GetNewConnection(filePath))
            using (var cmd = connection.CreateCommand())
            {
                Console.WriteLine(connection.FileName);
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
                foreach (var name in cmd.ExecuteReaderAsEnumerator(row => row.GetString(0)))
                    Console.WriteLine("  " + name);
            }
            return 0;
        }
    }
}
