/*
 * Wraps one SQLite connection with helpers for queries and scalar reads, and for insert, update,
 * increment and delete statements built from dictionaries, plus a name/value parameter table. The
 * file-path constructor opens the database. Depending on whether a debugger is attached, it either
 * password-protects a database that opens without one, or opens a protected one with the password
 * and resets it. Which case applies is decided by a probe that tries to create and drop a table on
 * a separate connection with no password. The options constructor builds a connection string and
 * opens it through a second connect routine. Every helper uses the shared dbConnection, so a
 * constructor must have opened it. Most helpers report failure as false, an empty string, -1 or
 * null rather than throwing.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System;
using System.Diagnostics;
using System.Windows;
using log4net;
using Liberty;


    /// <summary>
    /// databaseFile is static, so constructing another instance from a path changes the file that
    /// CanConnectWithoutPassword probes for every instance.
    /// </summary>
    class SQLiteDatabase
    {
        private SQLiteConnection dbConnection;
        private static string databaseFile;

        private static readonly ILog log = LogManager.GetLogger("Application");

        /// <summary>
        /// This is an instance field initializer, so it is already set when the constructor calls
        /// connecToEncryptedDB. It is true in a normal run and false when a debugger is attached.
        /// </summary>
        public bool ENCRYPT_DB = !Debugger.IsAttached;

        public SQLiteDatabase(String inputFile)
        {
            // Stored before connecting because the static CanConnectWithoutPassword opens this
            // connection string, not dbConnection. Example: "app.db" becomes "Data
            // Source=app.db;Version=3".
            databaseFile = string.Format("Data Source={0};Version=3", inputFile);

            
            // The called method is async void with no await, so it runs to completion before the
            // constructor returns. Its errors are logged inside and never reach the caller.
            connecToEncryptedDB(inputFile);
        }

        private async void connecToEncryptedDB(string database)
        {
            Console.WriteLine("Trying to connect to: " + database);
            

            try
            {
                try
                {
                    dbConnection = new SQLiteConnection(string.Format("Data Source={0};Version=3", database));
                }
                catch (Exception e)
                {
                    // Building the connection object failed. The controller is closed and the
                    // method returns when encryption is required or the file cannot be opened
                    // without a password; otherwise execution falls through to the password steps.
                    ApplicationLogger.Error("Cannot find Database key file! ex:"+e);

                    if((ENCRYPT_DB) || !CanConnectWithoutPassword()){

                    PrinterManager.closeController(false);
                    return;
                }
                }
                string password;
                password = "<db-password>";
                
                // Encrypting mode: a database that passes the no-password probe is opened and then
                // given the password. Otherwise the password is set before Open, which SQLite
                // needs in order to read a protected file.
                if (ENCRYPT_DB)
               {
                   if (CanConnectWithoutPassword())
                   {
                       dbConnection.Open();
                       dbConnection.ChangePassword(password);
                       ApplicationLogger.Info("Database encrypted!");
                   }
                   else
                   {
                       dbConnection.SetPassword(password);
                       dbConnection.Open();
                   }
               }
                else
                {
                    // Non-encrypting mode: a database that opens without a password is used as is.
                    // A protected one is opened with the password and then reset with
                    // ChangePassword(String.Empty).
                    if (CanConnectWithoutPassword())
                    {
                        dbConnection.Open();
                    }
                    else
                    {
                        dbConnection.SetPassword(password);
                        dbConnection.Open();
                        dbConnection.ChangePassword(String.Empty);
                    }
                    ApplicationLogger.Info("Database connection established!");

                }
            }
            catch (Exception ex)
            {
                // Failures while opening or re-keying are only logged. The instance is still
                // constructed, and later helpers fail on the unopened connection.
                Console.WriteLine("[DBManager]: Error during opening connection. " + ex.Message);
                ApplicationLogger.Error("[DBManager]: Error during opening connection. ", ex);

            }


        }

        /// <summary>
        /// Used by the options constructor. It opens the connection string as given. If that open
        /// fails with an error whose text contains "encrypted", it retries with a Password option
        /// appended. Other errors go to the outer catch, which logs, calls the printer shutdown and
        /// then shows an error box.
        /// </summary>
        private async void connectToDB(string dataSource)
        {
            Exception dberror = null;
            try
            {
                bool debugger = Debugger.IsAttached;
                debugger = true;
                try
                {
                    dbConnection = new SQLiteConnection(dataSource);
                    dbConnection.Open();

                    if (!debugger)
                    {
                        dbConnection.ChangePassword("<legacy-db-password>");
                    }

                }
                catch (Exception ex)
                {
                    if (ex.ToString().Contains("encrypted"))
                    {
                        dbConnection = new SQLiteConnection(dataSource + "; Password=<legacy-db-open-password>");
                        dbConnection.Open();
                        if (debugger)
                        {
                            dbConnection.ChangePassword((string)null);
                        }
                    }
                    else
                        throw;
                }
            }
            catch (Exception ex)
            {
                log.Debug("Exception while opening Database Connection Ex: " + ex);
                dberror = ex;
                // closing controller.
                PrinterManager._shutdownPrinter();
                
            }
            // The box is awaited only after the printer shutdown call has returned.
            if (dberror != null)
            await MetroMessageBox.Show(Window1.instance, "Cannot connect to Database, Liberty now exits!\n Exception: " + dberror, "", MessageBoxButton.OK);
            
        }

        /// <summary>
        /// Probes whether the file in databaseFile can be opened and written without a password by
        /// creating and dropping a scratch table named connectiontest, so the check goes beyond
        /// merely opening. Any exception yields false. The test connection is closed in finally,
        /// and a full garbage collection is forced on every call.
        /// </summary>
        private static bool CanConnectWithoutPassword()
        {
            SQLiteConnection TestConnection = null;
            bool result = true;
            try
            {
                TestConnection = new SQLiteConnection(databaseFile);
                TestConnection.Open();
                SQLiteCommand cmd = new SQLiteCommand("create table connectiontest(id INTEGER PRIMARY KEY)", TestConnection);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("drop table connectiontest", TestConnection);
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                if (TestConnection != null)
                {
                    TestConnection.Close();
                }
                GC.Collect();
            }

            return result;
        }

        /// <summary>
        /// Use this form if you need to pass options other than the basic connectivity.
        /// </summary>
        /// <param name="connectionOpts"></param>
        public SQLiteDatabase(Dictionary<string, string> connectionOpts)
        {
            string str = "";
            foreach (KeyValuePair<string, string> row in connectionOpts)
            {
                str += string.Format("{0}={1}; ", row.Key, row.Value);
            }
            // Example: {Data Source: a.db, Version: 3} builds "Data Source=a.db; Version=3; ".
            // Trim drops the final space, and Substring with the untrimmed length minus one keeps
            // the whole trimmed string, which ends in "Version=3;". An empty dictionary makes this
            // Substring(0, -1), which throws ArgumentOutOfRangeException out of the constructor.
            str = str.Trim().Substring(0, str.Length - 1);

            connectToDB(str);
        }
        /// <summary>
        /// Allows the programmer to run a query against the Database.
        /// </summary>
        /// <param name="sql">The SQL to run</param>
        /// <returns>A DataTable containing the result set.</returns>
        public DataTable GetDataTable(string sql)
        {
            DataTable dt = new DataTable();
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(dbConnection);
                cmd.CommandText = sql;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                dt.Load(rdr);
                rdr.Close();
            }
            catch (Exception e)
            {
                // Rethrown as a plain Exception carrying only the message, so callers see neither
                // the SQLite exception type nor the original stack.
                throw new Exception(e.Message);
            }
            return dt;
        }
        /// <summary>
        /// Allows the programmer to interact with the database for purposes other than a query.
        /// </summary>
        /// <param name="sql">The SQL to be run.</param>
        /// <returns>An Integer containing the number of rows updated.</returns>
        public int ExecuteNonQuery(string sql)
        {
            // No try/catch here: errors propagate. Every caller of this overload in this class
            // wraps the call and turns a failure into false.
            SQLiteCommand cmd = new SQLiteCommand(dbConnection);
            cmd.CommandText = sql;
            int rowsUpdated = cmd.ExecuteNonQuery();
            return rowsUpdated;
        }

        public int ExecuteNonQuery(string sql, Dictionary<string, object> parameters)
        {
            SQLiteCommand cmd = new SQLiteCommand(dbConnection);
            cmd.CommandText = sql;
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                // Keys must match the @names in the SQL text. Values are bound, not parsed as SQL.
                cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }
            int rowsUpdated = cmd.ExecuteNonQuery();
            return rowsUpdated;
        }
        /// <summary>
        /// Allows the programmer to retrieve single items from the DB.
        /// </summary>
        /// <param name="sql">The query to run.</param>
        /// <returns>A string.</returns>
        public string ExecuteScalar(string sql)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(dbConnection);
                cmd.CommandText = sql;
                object value = cmd.ExecuteScalar();
                // A query with no rows gives null and becomes "". A NULL column gives DBNull,
                // whose ToString is also "". Errors are logged and return "" as well, so callers
                // cannot tell an empty result from a failure.
                if (value != null)
                {
                    return value.ToString();
                }
                return "";
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error in ExecuteScalar of SQLite, likely missing the DB keyfile! ex:" + e);
                return "";
            }
        }

        /// <summary>
        /// Parameterized form of the public ExecuteScalar with the same empty-string results; used
        /// by GetParameter.
        /// </summary>
        private string ExecuteScalar(string sql, Dictionary<string, object> parameters)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand(dbConnection);
                cmd.CommandText = sql;
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                object value = cmd.ExecuteScalar();
                if (value != null)
                {
                    return value.ToString();
                }
                return "";
            }
            catch (Exception e)
            {
                ApplicationLogger.Error("Error in ExecuteScalar of SQLite, likely missing the DB keyfile! ex:" + e);
                return "";
            }
        }
        /// <summary>
        /// Allows the programmer to easily update rows in the DB.
        /// </summary>
        /// <param name="tableName">The table to update.</param>
        /// <param name="data">A dictionary containing Column names and their new values.</param>
        /// <param name="where">The where clause for the update statement.</param>
        /// <returns>A boolean true or false to signify success or failure.</returns>
        public bool Update(String tableName, Dictionary<String, String> data, String where)
        {
            String vals = "";
            Boolean returnCode = true;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            if (data.Count >= 1)
            {
                int index = 0;
                foreach (KeyValuePair<String, String> val in data)
                {
                    // Example: {Name: "A", Qty: "2"} builds " Name = @value0, Qty = @value1," with
                    // both values bound, and the Substring below cuts the trailing comma. Table,
                    // column names and where text go in as written. An empty dictionary leaves the
                    // set clause empty, so the statement fails and the method returns false.
                    vals += String.Format(" {0} = @value{1},", val.Key.ToString(), index);
                    parameters.Add("@value" + index, val.Value.ToString());
                    index++;
                }
                vals = vals.Substring(0, vals.Length - 1);
            }
            try
            {
                this.ExecuteNonQuery(String.Format("update {0} set {1} where {2};", tableName, vals, where), parameters);
            }
            catch
            {
                returnCode = false;
            } return returnCode;
        }

        /// <summary>
        /// Allows the programmer to easily update rows in the DB. subtract the given current value from  new one
        /// </summary>
        public bool SubtractionUpdate(String tableName, Dictionary<String, String> data, String where)
        {
            String vals = "";
            Boolean returnCode = true;
            if (data.Count >= 1)
            {
                foreach (KeyValuePair<String, String> val in data)
                {
                    // Each column is set to the given value minus its current value: with a column
                    // holding 3 and a value of 10, the result is 7. Values are spliced in as SQL
                    // text, not bound.
                    vals += String.Format(" {0} = {1} - {0},", val.Key.ToString(), val.Value.ToString());
                }
                vals = vals.Substring(0, vals.Length - 1);
            }
            try
            {
                this.ExecuteNonQuery(String.Format("update {0} set {1} where {2};", tableName, vals, where));
            }
            catch
            {
                returnCode = false;
            } return returnCode;
        }

        public bool SetParameter(string parameterName, string parameterValue) 
        {
            string query;
            bool returnC = true;
            // Only updates an existing row: an unknown parameter name affects zero rows and still
            // returns true. A null name or value is bound as an empty string.
            query = " update tblParameters set ParameterValue = @value where ParameterName = @name";
            try
            {
                this.ExecuteNonQuery(query, new Dictionary<string, object> { { "@value", parameterValue ?? "" }, { "@name", parameterName ?? "" } });
            }
            catch
            {
                returnC = false;
            } return returnC;
        }
        public bool SetParameter(string parameterName, int parameterValue) 
        {
            string query;
            bool returnC = true;
            query = " update tblParameters set ParameterValue = @value where ParameterName = @name";
            try
            {
                // Same update as the string overload, but binds the value as an integer.
                this.ExecuteNonQuery(query, new Dictionary<string, object> { { "@value", parameterValue }, { "@name", parameterName ?? "" } });
            }
            catch
            {
                returnC = false;
            } 
            return returnC;
        }
        public string GetParameter(string parameterName)
        {
            string query;
            string result = "";
            query = " select ParameterValue from tblParameters where ParameterName = @name";
            try
            {
                // Returns "" for a missing name, a NULL value or an error, because the private
                // ExecuteScalar maps all three to an empty string.
                result = this.ExecuteScalar(query, new Dictionary<string, object> { { "@name", parameterName ?? "" } });
            }
            catch
            {
                result = "";
            }
            return result;
        }

        public bool SetAbstractParameters(string tblName, string parameterName, string where, string what, string parameterValue)
        {
            string query;
            bool returnC = true;
            // Only @what is bound; table, column, value and where column are spliced into the
            // text, so a text value must carry its own quotes. Example: ("t", "c", "id", "5",
            // "'x'") gives update t set c = 'x' where id = @what, with @what bound to "5".
            query = " update " + tblName + " set " + parameterName + " = " + parameterValue + " where " 
                + where + " = @what";
            try
            {
                this.ExecuteNonQuery(query, new Dictionary<string, object> { { "@what", what ?? "" } });
            }
            catch
            {
                returnC = false;
            }
            return returnC;
        }
        public DataTable GetAbstractParameters(string tblName, string parameterNames, string where)
        {
            string query;
            DataTable result = new DataTable();
            query = " select " + parameterNames + " from " + tblName ;
            // An empty where skips the clause. A null where passes this test and appends " where "
            // with nothing after it, so the query fails and null is returned. Any error returns
            // null, not an empty table.
            if (where != "")
            {
                query += " where " + where ;
            }
            try
            {
                result = this.GetDataTable(query);
            }
            catch
            {
                result = null;
            }
            return result;
        }

        public int GetLastKey(string tableName)
        {
            string query;
            int returnKey = -1;
            query = " select Key from " +tableName+ " order by Key desc limit 1";
            try
            {
                // Returns the highest Key. On an empty table ExecuteScalar gives "",
                // Convert.ToInt32 throws FormatException and the result is -1, the same as for any
                // error.
                returnKey = Convert.ToInt32(this.ExecuteScalar(query));
            }
            catch
            {
                returnKey = -1;
            }
            return returnKey;
        }
        /// <summary>
        /// Allows the programmer to easily update rows in the DB.
        /// </summary>
        /// <param name="tableName">The table to update.</param>
        /// <param name="data">A dictionary containing Column names and their new values.</param>
        /// <param name="where">The where clause for the update statement.</param>
        /// <returns>A boolean true or false to signify success or failure.</returns>
        public bool IncrementUpdate(String tableName, Dictionary<String, String> data, String where)
        {
            String vals = "";
            Boolean returnCode = true;
            if (data.Count >= 1)
            {
                foreach (KeyValuePair<String, String> val in data)
                {
                    // Example: {Count: "2"} builds " Count = Count + 2", so a row holding 5
                    // becomes 7. Values are raw SQL text.
                    vals += String.Format(" {0} = {0} + {1},", val.Key.ToString(), val.Value.ToString());
                }
                vals = vals.Substring(0, vals.Length - 1);
            }
            try
            {
                this.ExecuteNonQuery(String.Format("update {0} set {1} where {2};", tableName, vals, where));
            }
            catch
            {
                returnCode = false;
            } return returnCode;
        }

        /// <summary>
        /// Able to update all the fields in a table, without the {where} clause 
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool IncrementUpdate(String tableName, Dictionary<String, String> data)
        {
            String vals = "";
            Boolean returnCode = true;
            if (data.Count >= 1)
            {
                foreach (KeyValuePair<String, String> val in data)
                {
                    vals += String.Format(" {0} = {0} + {1},", val.Key.ToString(), val.Value.ToString());
                }
                vals = vals.Substring(0, vals.Length - 1);
            }
            try
            {
                // No where clause, so every row of the table is incremented.
                this.ExecuteNonQuery(String.Format("update {0} set {1};", tableName, vals));
            }
            catch
            {
                returnCode = false;
            } return returnCode;
        }

        /// <summary>
        /// Allows the programmer to delete a row from the Database.
        /// </summary>
        /// <param name="tableName">The table from which to delete.</param>
        /// <param name="where">The where clause for the delete.</param>
        /// <returns>A boolean true or false to signify success or failure.</returns>
        public bool Delete(String tableName, String where)
        {
            Boolean returnCode = true;
            try
            {
                this.ExecuteNonQuery(String.Format("delete from {0} where {1};", tableName, where));
            }
            catch (Exception fail)
            {
                log.Error(fail.Message.ToString());
                returnCode = false;
            }
            return returnCode;
        }
        /// <summary>
        /// Allows the programmer to easily insert into the DB
        /// </summary>
        /// <param name="tableName">The table into which we insert the data.</param>
        /// <param name="data">A dictionary containing the column names and data for the insert.</param>
        /// <returns>A boolean true or false to signify success or failure.</returns>
        public bool Insert(String tableName, Dictionary<String, String> data)
        {
            String columns = "";
            String values = "";
            Boolean returnCode = true;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            int index = 0;
            foreach (KeyValuePair<String, String> val in data)
            {
                columns += String.Format(" {0},", val.Key.ToString());
                values += String.Format(" @value{0},", index);
                // Commas in every value, text included, are replaced with dots before binding; for
                // example "1,5" is stored as "1.5".
                parameters.Add("@value" + index, val.Value.Replace(',', '.'));
                index++;
            }
            // An empty dictionary throws ArgumentOutOfRangeException here, outside the try, so the
            // caller gets the exception rather than false.
            columns = columns.Substring(0, columns.Length - 1);
            values = values.Substring(0, values.Length - 1);
            try
            {
                this.ExecuteNonQuery(String.Format("insert into {0}({1}) values({2});", tableName, columns, values), parameters);
            }
            catch (Exception fail)
            {
                log.Error(fail.Message.ToString());
                returnCode = false;
            }
            return returnCode;
        }

        public int GetUnixTimeNow()
        {
            // strftime('%s', 'now') returns the current Unix time in seconds as text. A failed
            // query yields "" and the method returns 0.
            var now = ExecuteScalar("select strftime('%s', 'now')");

            int value;
            if(Int32.TryParse(now, out value))
            {
                return value;
            }

            ApplicationLogger.Error("Failed to retrieve time");
            return 0;
        }

		public bool ClearDB()
		{
			try
			{
				// Lists every table in sqlite_master and deletes all rows from each; the tables
				// are emptied, not dropped. ClearTable's result is ignored, so true means only
				// that the listing succeeded, not that every table was emptied.
				DataTable tableNames = GetDataTable("select NAME from SQLITE_MASTER where type='table' order by NAME;");
				foreach (DataRow table in tableNames.Rows)
				{
					ClearTable(table["NAME"].ToString());
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool ClearTable(String table)
		{
			try
			{
				// The table name is inserted as given; any error returns false.
				this.ExecuteNonQuery(String.Format("delete from {0};", table));
				return true;
			}
			catch
			{
				return false;
			}
		}
    }
