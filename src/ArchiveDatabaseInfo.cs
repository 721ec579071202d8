/*
 * One archive database linked to a primary: built from a LinkedDatabase row
 * (LinkedDatabase_GUID, NewestEndDateInDatabase, Filename) and the primary's file path.
 */
using System;
using System.Data;
using System.IO;

namespace TELRAVIK.VLM.DatabaseCommon
{
    public class ArchiveDatabaseInfo
    {
        public ArchiveDatabaseInfo(Guid id, DateTime newestEndDate, string filePath)
        {
            Id = id;
            NewestEndDate = newestEndDate;
            FilePath = filePath;
        }

        /// <summary> The archive's file lies in the folder of the primary database's file. </summary>
        public ArchiveDatabaseInfo(IDataRecord row, string primaryFilePath)
            : this(Guid.Parse(row.GetString(0)),
                   new DateTime(row.GetInt64(1), DateTimeKind.Utc),
                   Path.Combine(Path.GetDirectoryName(primaryFilePath), row.GetString(2)))
        {
        }

        public Guid Id { get; }

        public DateTime NewestEndDate { get; }

        public string FilePath { get; }
    }
}
