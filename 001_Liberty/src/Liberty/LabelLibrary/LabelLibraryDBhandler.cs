/*
 * Keeps print records for label files in a SQLite database, LibraryDB.s3db, inside the library
 * folder, with one row per file name. Call createDBIfNotExists first, because the other methods
 * assume the LibraryContent table exists. Each method opens its own connection and closes it
 * before returning. UpdateRow writes a merged row and getFileInfo reads it back into a JobItem. In
 * both directions DateTime.MinValue stands for a missing timestamp.
 */
using System;
using System.Data.SQLite;
using log4net;

namespace Liberty.LabelLibrary
{
    public static class LabelLibraryDBhandler
    {
        private const string DEL_FILE_REC_STMT = "DELETE FROM LibraryContent WHERE FileName = @FileName";
        
        private const string CREATE_TABLE_STMT = "CREATE TABLE [LibraryContent] (\r\n[FileName] VARCHAR(255)  UNIQUE NOT NULL PRIMARY KEY,\r\n[DateCreated] TIMESTAMP  NULL,\r\n[FirstPrinted] TIMESTAMP  NULL,\r\n[LastPrinted] TIMESTAMP  NULL,\r\n[CopiesPrinted] INTEGER DEFAULT '0' NULL\r\n)";

        private static string INSERT_OR_REPLACE_CMD =
            "INSERT OR REPLACE INTO LibraryContent (FileName,DateCreated,FirstPrinted,LastPrinted,CopiesPrinted)\r\n  VALUES (  @FileName,\r\n            coalesce((select DateCreated from LibraryContent where FileName = @FileName),@DateCreated),\r\n            coalesce((select FirstPrinted from LibraryContent where FileName = @FileName),@FirstPrinted),\r\n            coalesce(@LastPrinted,(select LastPrinted from LibraryContent where FileName = @FileName)),\r\n            coalesce((select CopiesPrinted from LibraryContent where FileName = @FileName)+@CopiesPrinted,@CopiesPrinted)\r\n          );\r\n";

        private const string QUERY_RECORD = "SELECT DateCreated, FirstPrinted, LastPrinted, CopiesPrinted FROM LibraryContent WHERE FileName=@FileName";
        
        private const string DB_FILENAME = "LibraryDB.s3db";
        private static readonly ILog log = LogManager.GetLogger("Application");

        public static void createDBIfNotExists(string LibraryURL)
        {
            // The argument is the library folder, and the database file is always resolved inside
            // it.
            LibraryURL += "\\" + DB_FILENAME;
            SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0}", LibraryURL));
            connection.Open();

            SQLiteCommand cmd = new SQLiteCommand(connection);
            // A non-null result from sqlite_master means the table already exists, so the CREATE
            // runs at most once per database.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='LibraryContent'";
            object value = cmd.ExecuteScalar(); 
            if (value != null)
            {
                Console.WriteLine("SELECT returned something: " + value);
            }
            else {
                Console.WriteLine("SELECT returned null, creating table");

                cmd.CommandText = CREATE_TABLE_STMT;
                cmd.ExecuteNonQuery();
            }
            connection.Close();
        }

        public static bool DeleteRow(string LibraryURL, string FileName)
        {
            LabelLibraryDBhandler.ExecuteNonQuery(LibraryURL, DEL_FILE_REC_STMT, new SQLiteParameter("@FileName", FileName));
            // The affected-row count is discarded, so this returns true even when no row matched.
            return true;
        }

        public static int UpdateRow(string LibraryURL, string FileName, DateTime DateCreated, DateTime FirstPrinted, DateTime LastPrinted, string CopiesPrinted)
		{
            // DateTime.MinValue becomes SQL NULL, which lets the upsert's coalesce keep a stored
            // date. Other dates are written as yyyy-MM-dd HH:mm:ss text.
            object dateCreated = (DateCreated == DateTime.MinValue) ? (object)DBNull.Value : string.Format("{0:yyyy'-'MM'-'dd HH':'mm':'ss}", DateCreated);
		    object firstPrinted = (FirstPrinted == DateTime.MinValue) ? (object)DBNull.Value : string.Format("{0:yyyy'-'MM'-'dd HH':'mm':'ss}", FirstPrinted);
		    object lastPrinted = (LastPrinted == DateTime.MinValue) ? (object)DBNull.Value : string.Format("{0:yyyy'-'MM'-'dd HH':'mm':'ss}", LastPrinted);
			// The literal text "null" becomes 0, which leaves an existing count unchanged and
			// stores 0 for a new row.
			CopiesPrinted = (CopiesPrinted == "null")? "0" : CopiesPrinted;
		    return ExecuteNonQuery(LibraryURL, INSERT_OR_REPLACE_CMD,
		        new SQLiteParameter("@FileName", FileName),
		        new SQLiteParameter("@DateCreated", dateCreated),
		        new SQLiteParameter("@FirstPrinted", firstPrinted),
		        new SQLiteParameter("@LastPrinted", lastPrinted),
		        new SQLiteParameter("@CopiesPrinted", (object)CopiesPrinted ?? DBNull.Value));
		}

        public static JobItem getFileInfo(string LibraryURL, string fileName)
        {
            LibraryURL += "\\" + DB_FILENAME;
            SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0}", LibraryURL));
            connection.Open();

            SQLiteCommand cmd = new SQLiteCommand(connection);
            cmd.CommandText = QUERY_RECORD;
            cmd.Parameters.Add(new SQLiteParameter("@FileName", fileName));

            JobItem retval = new JobItem();
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                // The result of Read is not checked. When no row matches, the first Get call
                // throws and the catch prints it. The caller then gets a JobItem with only
                // filename set.
                reader.Read();
                retval.filename = fileName;
                // Both SQL NULL and the stored text "null" map to DateTime.MinValue, the same
                // marker UpdateRow turns into NULL.
                retval.dateCreated = (reader.IsDBNull(0) || reader.GetString(0) == "null") ? DateTime.MinValue : reader.GetDateTime(0);
                retval.firstPrinted =  (reader.IsDBNull(1) || reader.GetString(1) == "null") ? DateTime.MinValue : reader.GetDateTime(1);
                retval.lastPrinted =  (reader.IsDBNull(2) || reader.GetString(2) == "null") ? DateTime.MinValue : reader.GetDateTime(2);
                retval.copiesPrinted = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                reader.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "\r\n" + e.StackTrace);
            }
            finally
            {
                connection.Close();
            }

            return retval;
        }

        private static int ExecuteNonQuery(string LibraryURL, string sql, params SQLiteParameter[] parameters)
        {
            LibraryURL += "\\" + DB_FILENAME;
            SQLiteConnection connection = new SQLiteConnection(string.Format("Data Source={0}", LibraryURL));
            connection.Open();

            SQLiteCommand cmd = new SQLiteCommand(connection);
            cmd.CommandText = sql;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            // Parameters are bound by name, so one @FileName value serves every place it appears
            // in the upsert.
            int retval = cmd.ExecuteNonQuery();
            connection.Close();

            return retval;
        }

		

    }

}
