/*
 * The command and date helpers that SQLiteUtils calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace TELRAVIK.VLM.DatabaseCommon
{
    public static class SQLiteExtensions
    {
        /// <summary>
        /// Yields selector(row) for each row, lazily; the reader is closed when the enumeration ends.
        /// </summary>
        public static IEnumerable<T> ExecuteReaderAsEnumerator<T>(this SQLiteCommand command, Func<IDataRecord, T> selector)
        {
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    yield return selector(reader);
            }
        }

        /// <summary>
        /// ExecuteNonQuery's result, or 0 when SQLite fails with one of the given codes; any other
        /// error is thrown. The statement is reset after an ignored failure, so the command can run again.
        /// </summary>
        public static int ExecuteNonQueryAndIgnoreExceptions(this SQLiteCommand command, params SQLiteUtils.SqliteNativeError[] ignoredErrors)
        {
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (SQLiteException e) when (ignoredErrors.Contains((SQLiteUtils.SqliteNativeError)((int)e.ResultCode & 0xFF)))
            {
                // Resetting the failed statement throws its error once more; after that the command runs again.
                try { command.Reset(); }
                catch (SQLiteException) { }
                return 0;
            }
        }

        /// <summary> The date's UTC ticks, or DBNull.Value for null. </summary>
        public static object AsDBNullable(this DateTime? date)
        {
            return date.HasValue ? (object)date.Value.ToUniversalTime().Ticks : DBNull.Value;
        }
    }
}
