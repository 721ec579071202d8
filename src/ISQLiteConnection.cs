/*
 * Exposes only command creation, the single member ShrinkDatabase needs.
 */
using System.Data.SQLite;

namespace TELRAVIK.VLM.DatabaseCommon
{
    public interface ISQLiteConnection
    {
        SQLiteCommand CreateCommand();
    }
} /* TELRAVIK.VLM.DatabaseCommon */
