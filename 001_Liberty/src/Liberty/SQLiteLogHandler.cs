/*
 * Static gateway between the application and one SQLite database file: it records counters, ink
 * readings, part replacements, events, job statistics and parameters, and reads them back as
 * display strings. Ink accounting uses the tblCountersLastJob rows keyed 1 to 4. New readings go
 * into row 2, rows 1 and 2 swap keys before a new reading, and the per-column difference of row 2
 * minus row 1 overwrites row 3. The same difference is then passed by IncrementUpdate to row 4,
 * the newest print engine and print head rows, and the total table. Display statistics are staged
 * as UPDATE statements in one shared string and run as a single BEGIN/COMMIT batch. Other threads
 * can queue parameter objects in DBQ, which WriteToDBThread drains every 15 seconds or on a pulse,
 * and CheckAndUpdateDBVersion adds the tables and columns that several methods here query.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;


namespace Liberty
{
    public static class SQLiteLogHandler
    {

        /// <summary>
        /// Messages go to the log4net logger named "Application". Some methods log caught
        /// exceptions through it, while others use ApplicationLogger or the console.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Application");

        /// <summary>
        /// InsertEvent stores these as the enum's integer value. GetTimeInterval queries the
        /// literals 100 and 101, which match POWER_UP and POWER_DOWN here, so renumbering those two
        /// members breaks that lookup.
        /// </summary>
        public enum EVENTID
        {
            POWER_UP = 100,
            POWER_DOWN = 101,
            JOB_PRINTED = 102,
            PRINTHEAD_CHANGED = 103,
            INK_TANK_CHANGED = 104,
        }

        /// <summary>
        /// Path of the database file. The static constructor recomputes it and may switch it to the
        /// fallback file name.
        /// </summary>
        private static string databaseName = ConfigFileHandler.DatabaseDirectory + @"\Vortex850R.s3db";
        /// <summary>
        /// The one connection wrapper that every method here uses. It stays null if the static
        /// constructor fails to open the file, and any later call that dereferences it then throws
        /// NullReferenceException.
        /// </summary>
        private static SQLiteDatabase db = null;

        /// <summary>
        /// PartName values in tblPartReplacements. GetPartKey and GetLastInsertedPartUniqueID look
        /// up the newest row for these names, and CheckPartReplacement creates per-speed counter
        /// rows only for these two names.
        /// </summary>
        public static String KEY_PRINTENGINE = "PrintEngine";
        public static String KEY_PRINTHEAD = "PrintHead";

        /// <summary>
        /// Cartridge PartName values. CheckInkReplacement maps each one to a row of the cmykk array
        /// (C 0, M 1, Y 2, K1 3, K2 4), and CheckAndUpdateDBVersion repeats the same strings as SQL
        /// literals.
        /// </summary>
        public static String KEY_INK_C = "InkC";
        public static String KEY_INK_M = "InkM";
        public static String KEY_INK_Y = "InkY";
        public static String KEY_INK_K1 = "InkK1";
        public static String KEY_INK_K2 = "InkK2";

        /// <summary>
        /// Job status strings. InsertStatusReportRow resets the Key 4 row and counts a new job only
        /// when the reported status equals KEY_JOB_STARTED.
        /// </summary>
        public static String KEY_JOB_STARTED = "Start";
        public static String KEY_JOB_FINISHED = "End";
        public static String KEY_JOB_CONTINUED = "Cont";

        //
        // Ink usage info types
        public static String INK_TYPE_PRINTED = "P";
        /// <summary>
        /// Each of these suffixes is appended to InkTotal_, InkC_, InkM_, InkY_, InkK1_ or InkK2_
        /// to form a column name of the counter tables, so each must match one of the schema's P, M
        /// and O column suffixes.
        /// </summary>
        public static String INK_TYPE_MAINTENANCE = "M";
        public static String INK_TYPE_OTHER = "O";
        //
        // Statistic Types
        public static String STATISTIC_TYPE_LASTJOB = "LastJob";
        /// <summary>
        /// SetStatistic uses these values unchanged as column names of tblStatistics, so each must
        /// match a column there.
        /// </summary>
        public static String STATISTIC_TYPE_PRINTHEAD = "PrintHead";
        public static String STATISTIC_TYPE_PRINTENGINE = "PrintEngine";
        public static String STATISTIC_TYPE_PRINTER = "Printer";
        //
        // Statistic Names
        public static String STATISTIC_NAME_NUMBEROFJOBS = "NumberOfJobs";
        /// <summary>
        /// These names select a tblStatistics row through its ParameterName column.
        /// </summary>
        public static String STATISTIC_NAME_LABELSPRINTED = "LabelsPrinted";
        public static String STATISTIC_NAME_PRINTEDLENGTH = "PrintedLength";
        public static String STATISTIC_NAME_PRINTEDAREA = "PrintedArea";
        public static String STATISTIC_NAME_TOTALINK = "TotalInk";
        public static String STATISTIC_NAME_PRINTEDINK = "PrintedInk";
        public static String STATISTIC_NAME_MAINTENANCEINK = "MaintenanceInk";
        public static String STATISTIC_NAME_OTHERINK = "OtherInk";
        public static String STATISTIC_NAME_NUMBEROFCUTS = "NumberOfCuts";
        public static String PARAMETER_RS_LAST_REPORT = "RS_LastReport";

        /// <summary>
        /// Shared SQL buffer: ClearStatistic starts it with BEGIN, SetStatistic appends to it, and
        /// CreateStatistic closes and executes it. Because it is static, all callers write into the
        /// same buffer.
        /// </summary>
        private static string sqlForOneTransaction;

        public static String DB_COMMAND_BEGIN = "BEGIN";
        public static String DB_COMMAND_COMMIT = "COMMIT";

        /// <summary>
        /// Runs once, before the first use of any member. Exceptions are only written to the
        /// console, so a failed open leaves db, DBQ and both lock objects null.
        /// </summary>
        static SQLiteLogHandler()
        {
            try
            {
                Thread.Sleep(100);
                // The first file name is preferred, and the second is used when the first file is
                // absent. The fallback is opened without first checking that it exists.
                databaseName = ConfigFileHandler.DatabaseDirectory + @"\Vortex850R.s3db";
                if (!File.Exists(databaseName))
                {
                    databaseName = ConfigFileHandler.DatabaseDirectory + @"\SpeedStarDB.s3db";
                }
                Console.WriteLine("Opening database at: " + databaseName);
                ApplicationLogger.Debug("Opening database at: " + databaseName);
                // The wrapper is created once and shared by every call. No method here closes it.
                db = new SQLiteDatabase(databaseName);
                // The write queue and its two lock objects are created here, after the database is
                // opened, so they exist only if that open succeeded.
                DBQ = new Queue<object>();
                signalQevent = new Object();
                signalEmptyQevent = new Object();
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }
        }

        //------------------------------------------------------------------
        //  statistics related methods
        //------------------------------------------------------------------

        public static void FillInkInfo(bool metric = true)
        {
            // Stages printed, maintenance, other and total ink for four scopes: the last job, the
            // current print head, the current print engine and the whole printer. It therefore has
            // to run between ClearStatistic and CreateStatistic. Within each scope the unit is
            // chosen from the printed value and reused for maintenance and other, while the total
            // chooses its own unit. Example: printed 250000 selects unit 2 and shows "0.25 ml",
            // maintenance 40000 shows "0.04 ml", and a total of 290000 shows "0.29 ml".
            string ink = String.Empty;
            Int64 totalInk = 0;
            string lookFor = "";
            int unit = 0;

            // Metric switch?
            metric = true;

            // Last Job
            ink = db.ExecuteScalar("select InkTotal_P from tblCountersLastJob where Key = 4");
            // dbStringToInt turns an empty result into 0 and non-numeric text into -1, and that
            // value is added to the running total.
            totalInk += dbStringToInt(ink);
            unit = findMatchingUnit(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_PRINTEDINK, STATISTIC_TYPE_LASTJOB, ink);

            // Maintenance and other ink reuse the unit chosen from the printed value, so a small
            // value can round to zero. Example: with unit 2, a value of 3000 scales to 0.003 and
            // shows "0.00 ml".
            ink = db.ExecuteScalar("select InkTotal_M from tblCountersLastJob where Key = 4");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_MAINTENANCEINK, STATISTIC_TYPE_LASTJOB, ink);

            ink = db.ExecuteScalar("select InkTotal_O from tblCountersLastJob where Key = 4");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_OTHERINK, STATISTIC_TYPE_LASTJOB, ink);

            // The total is formatted by convertInkToString, which picks its own unit and can
            // therefore differ from the unit of the three parts above.
            SetStatistic(STATISTIC_NAME_TOTALINK, STATISTIC_TYPE_LASTJOB, convertInkToString(totalInk.ToString()));
            //
            // PrintHead 
            // 
            lookFor = EscapeSqlLiteral(GetLastInsertedPartUniqueID(KEY_PRINTHEAD));
            // Reset so the print head total does not include the last-job values summed above.
            totalInk = 0;

            // The sum covers every tblCountersByPrintHead row that carries the newest print head's
            // PartUniqueID, which means all of its printing-speed rows.
            ink = db.ExecuteScalar("select sum(InkTotal_P) from tblCountersByPrintHead where PartUniqueID = '" + lookFor + "'");
            totalInk += dbStringToInt(ink);

            // When the result is empty, findMatchingUnit picks unit 1 and
            // convertInkToMatchingString shows the values as 0.00 ul.
            unit = findMatchingUnit(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_PRINTEDINK, STATISTIC_TYPE_PRINTHEAD, ink);

            ink = db.ExecuteScalar("select sum(InkTotal_M) from tblCountersByPrintHead where PartUniqueID = '" + lookFor + "'");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_MAINTENANCEINK, STATISTIC_TYPE_PRINTHEAD, ink);

            ink = db.ExecuteScalar("select sum(InkTotal_O) from tblCountersByPrintHead where PartUniqueID = '" + lookFor + "'");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_OTHERINK, STATISTIC_TYPE_PRINTHEAD, ink);

            SetStatistic(STATISTIC_NAME_TOTALINK, STATISTIC_TYPE_PRINTHEAD, convertInkToString(totalInk.ToString()));
            //
            // Print Engine 
            //
            lookFor = EscapeSqlLiteral(GetLastInsertedPartUniqueID(KEY_PRINTENGINE));
            totalInk = 0;

            ink = db.ExecuteScalar("select sum(InkTotal_P) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            totalInk += dbStringToInt(ink);

            unit = findMatchingUnit(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_PRINTEDINK, STATISTIC_TYPE_PRINTENGINE, ink);

            ink = db.ExecuteScalar("select sum(InkTotal_M) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_MAINTENANCEINK, STATISTIC_TYPE_PRINTENGINE, ink);

            ink = db.ExecuteScalar("select sum(InkTotal_O) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_OTHERINK, STATISTIC_TYPE_PRINTENGINE, ink);

            SetStatistic(STATISTIC_NAME_TOTALINK, STATISTIC_TYPE_PRINTENGINE, convertInkToString(totalInk.ToString()));

            //
            // Overall 
            //
            totalInk = 0;

            // tblCountersTotal is queried without a WHERE clause, so the scalar comes from the
            // first row returned.
            ink = db.ExecuteScalar("select InkTotal_P from tblCountersTotal");
            totalInk += dbStringToInt(ink);

            unit = findMatchingUnit(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_PRINTEDINK, STATISTIC_TYPE_PRINTER, ink);

            ink = db.ExecuteScalar("select InkTotal_M from tblCountersTotal");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_MAINTENANCEINK, STATISTIC_TYPE_PRINTER, ink);

            ink = db.ExecuteScalar("select InkTotal_O from tblCountersTotal");
            totalInk += dbStringToInt(ink);
            ink = convertInkToMatchingString(ink, unit, metric);
            SetStatistic(STATISTIC_NAME_OTHERINK, STATISTIC_TYPE_PRINTER, ink);

            SetStatistic(STATISTIC_NAME_TOTALINK, STATISTIC_TYPE_PRINTER, convertInkToString(totalInk.ToString()));
        }

        /// <summary>
        /// Stages length, area, label, job and cut statistics for the same four scopes as
        /// FillInkInfo. Lengths and areas go through convertLength and convertArea, which treat the
        /// stored numbers as inches and square inches. Labels, jobs and cuts are staged as raw
        /// text. The last job is fixed at one job, and the last-job and print-head scopes show "-"
        /// for cuts, because only the engine and total scopes read a NumberOfCuts column.
        /// </summary>
        public static void FillJobInfo(bool metric = true)
        {
            string data = String.Empty;
            String lookFor = "";
            //

            // Last Job
            //
            data = db.ExecuteScalar("select PrintedLength from tblCountersLastJob where key = 4");
            // Unlike convertLength, the label, job and cut values below are not converted, so
            // their text appears exactly as the database returns it.
            SetStatistic(STATISTIC_NAME_PRINTEDLENGTH, STATISTIC_TYPE_LASTJOB, convertLength(data, metric));

            data = db.ExecuteScalar("select PrintedArea from tblCountersLastJob where key = 4");
            SetStatistic(STATISTIC_NAME_PRINTEDAREA, STATISTIC_TYPE_LASTJOB, convertArea(data, metric));

            data = db.ExecuteScalar("select LabelsPrinted from tblCountersLastJob where key = 4");
            // LabelsPrinted is staged as returned, so an empty result stays empty rather than
            // becoming 0.
            SetStatistic(STATISTIC_NAME_LABELSPRINTED, STATISTIC_TYPE_LASTJOB, data);

            SetStatistic(STATISTIC_NAME_NUMBEROFJOBS, STATISTIC_TYPE_LASTJOB, "1");

            SetStatistic(STATISTIC_NAME_NUMBEROFCUTS, STATISTIC_TYPE_LASTJOB, "-");



            //
            // PrintHead
            //
            lookFor = EscapeSqlLiteral(GetLastInsertedPartUniqueID(KEY_PRINTHEAD));
            // Sums across every speed row that carries the newest print head's PartUniqueID.
            // CheckPartReplacement fills that column when it creates the rows, and the 0 to 1
            // migration fills it for rows that existed before.
            data = db.ExecuteScalar("select sum(PrintedLength) from tblCountersByPrintHead where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_PRINTEDLENGTH, STATISTIC_TYPE_PRINTHEAD, convertLength(data, metric));

            data = db.ExecuteScalar("select sum(PrintedArea) from tblCountersByPrintHead where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_PRINTEDAREA, STATISTIC_TYPE_PRINTHEAD, convertArea(data, metric));

            data = db.ExecuteScalar("select sum(LabelsPrinted) from tblCountersByPrintHead where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_LABELSPRINTED, STATISTIC_TYPE_PRINTHEAD, data);

            data = db.ExecuteScalar("select sum(NumberOfJobs) from tblCountersByPrintHead where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_NUMBEROFJOBS, STATISTIC_TYPE_PRINTHEAD, data);

            SetStatistic(STATISTIC_NAME_NUMBEROFCUTS, STATISTIC_TYPE_PRINTHEAD, "-");
            //
            // Print Engine
            //
            lookFor = EscapeSqlLiteral(GetLastInsertedPartUniqueID(KEY_PRINTENGINE));
            data = db.ExecuteScalar("select sum(PrintedLength) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_PRINTEDLENGTH, STATISTIC_TYPE_PRINTENGINE, convertLength(data, metric));

            data = db.ExecuteScalar("select sum(PrintedArea) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_PRINTEDAREA, STATISTIC_TYPE_PRINTENGINE, convertArea(data, metric));

            data = db.ExecuteScalar("select sum(LabelsPrinted) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_LABELSPRINTED, STATISTIC_TYPE_PRINTENGINE, data);

            data = db.ExecuteScalar("select sum(NumberOfJobs) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_NUMBEROFJOBS, STATISTIC_TYPE_PRINTENGINE, data);
            //
            data = db.ExecuteScalar("select sum(NumberOfCuts) from tblCountersByPrintEngine where PartUniqueID = '" + lookFor + "'");
            SetStatistic(STATISTIC_NAME_NUMBEROFCUTS, STATISTIC_TYPE_PRINTENGINE, data);

            //
            // Overall
            //
            data = db.ExecuteScalar("select PrintedLength from tblCountersTotal");
            SetStatistic(STATISTIC_NAME_PRINTEDLENGTH, STATISTIC_TYPE_PRINTER, convertLength(data, metric));

            data = db.ExecuteScalar("select PrintedArea from tblCountersTotal");
            SetStatistic(STATISTIC_NAME_PRINTEDAREA, STATISTIC_TYPE_PRINTER, convertArea(data, metric));

            data = db.ExecuteScalar("select LabelsPrinted from tblCountersTotal");
            SetStatistic(STATISTIC_NAME_LABELSPRINTED, STATISTIC_TYPE_PRINTER, data);

            data = db.ExecuteScalar("select NumberOfJobs from tblCountersTotal");
            SetStatistic(STATISTIC_NAME_NUMBEROFJOBS, STATISTIC_TYPE_PRINTER, data);
            //
            data = db.ExecuteScalar("select NumberOfCuts from tblCountersTotal");
            SetStatistic(STATISTIC_NAME_NUMBEROFCUTS, STATISTIC_TYPE_PRINTER, data);
        }

        /// <summary>
        /// Builds one batch: ClearStatistic opens it, the two fill methods stage every update, and
        /// CreateStatistic appends COMMIT and runs it with a single ExecuteNonQuery.
        /// CreateStatistic's result is discarded here, so the caller does not learn whether the
        /// batch failed.
        /// </summary>
        public static void FillStatisticsTable(bool metric)
        {
            ClearStatistic();

            FillInkInfo(metric);
            FillJobInfo(metric);

            CreateStatistic();
        }

        //
        // Group all single updates to one DB transaction
        //
        public static void ClearStatistic()
        {
            // Starting the buffer over discards anything staged before. If SetStatistic is called
            // without this first, it appends to the previous batch text.
            sqlForOneTransaction = "BEGIN;";
        }
        /// <summary>
        /// Appends COMMIT and runs the whole buffer, turning any exception into false. The buffer
        /// is not cleared afterwards, so a second call without ClearStatistic runs the same
        /// statements again.
        /// </summary>
        public static bool CreateStatistic()
        {
            bool ret = true;

            sqlForOneTransaction += "COMMIT;";

            try
            {
                db.ExecuteNonQuery(sqlForOneTransaction);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Only stages text; nothing reaches the database until CreateStatistic runs. The value and
        /// the parameter name are quote-escaped, but statisticType is inserted bare as the column
        /// name. Example: ("PrintedInk", "LastJob", "0.25 ml") appends " update tblStatistics set
        /// LastJob = '0.25 ml' where ParameterName = 'PrintedInk';". It returns true every time.
        /// </summary>
        public static bool SetStatistic(string parameterName, string statisticType, string parameterValue)
        {
            string sqlString;
            bool ret = true;

            sqlString = " update tblStatistics set " + statisticType + " = '" + EscapeSqlLiteral(parameterValue) + "' where ParameterName = '" + EscapeSqlLiteral(parameterName) + "';";
            //
            sqlForOneTransaction += sqlString;
            return ret;
        }
        //------------------------------------------------------------------
        //  end of statistics related methods
        //------------------------------------------------------------------

        public static string StringQuery(string sql)
        {
            // Runs any SQL and returns its scalar as text. On an exception it logs the error and
            // returns the empty string, so a caller cannot tell a failure from an empty result.
            string ret = String.Empty;
            try
            {
                ret = db.ExecuteScalar(sql);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            return ret;
        }
        /// <summary>
        /// Overwrites one column of the tblCounters row for the given speed. The speed string goes
        /// into the WHERE clause without quotes, so it has to be numeric text. Errors are logged
        /// and give false.
        /// </summary>
        public static bool UpdateCounters(string fieldName, string value, string PrintingSpeed)
        {
            bool ret = false;
            Dictionary<string, string> data = new Dictionary<string, string>();

            data.Add(fieldName, value);

            try
            {
                ret = db.Update("tblCounters", data, "PrintingSpeed = " + PrintingSpeed);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Spreads one counter value across every counter scope. Row Key 3 of tblCountersLastJob is
        /// overwritten with the value, the speed and a timestamp. Row Key 4, the newest engine and
        /// head rows for this speed, and tblCountersTotal receive the value through
        /// IncrementUpdate. Nothing here catches exceptions, so a database error reaches the
        /// caller.
        /// </summary>
        public static bool IncrementOneCounter(string fieldName, string value, string printingSpeed)
        {
            bool ret = false;
            Dictionary<string, string> data = new Dictionary<string, string>();
            string dateNow;
            string whereCond = "";
            long PrintHeadKey = -1;
            long PrintEngineKey = -1;

            dateNow = DateTime.Now.ToString();

            data.Add(fieldName, value);
            data.Add("PrintingSpeed", printingSpeed);
            data.Add("LastUpdated", dateNow);
            db.Update("tblCountersLastJob", data, " Key = 3");
            // LastUpdated and PrintingSpeed are removed so the IncrementUpdate calls below receive
            // only the counter field, not the timestamp or the speed.
            data.Remove("LastUpdated");
            data.Remove("PrintingSpeed");
            db.IncrementUpdate("tblCountersLastJob", data, " Key = 4");

            // Fill counters related to the current Print Engine
            PrintEngineKey = GetPartKey(KEY_PRINTENGINE);
            // When no print engine is recorded, GetPartKey returns -1, and the condition becomes
            // PrintEngineKey = -1.
            whereCond = " PrintingSpeed = " + printingSpeed + " AND " + "PrintEngineKey = " + PrintEngineKey.ToString();
            db.IncrementUpdate("tblCountersByPrintEngine", data, whereCond);

            //Fill counters related to the current PrintHead
            PrintHeadKey = GetPartKey(KEY_PRINTHEAD);
            whereCond = " PrintingSpeed = " + printingSpeed + " AND " + "PrintHeadKey = " + PrintHeadKey.ToString();
            db.IncrementUpdate("tblCountersByPrintHead", data, whereCond);

            //Increment overall counters
            db.IncrementUpdate("tblCountersTotal", data);

            return ret;
        }

        /// <summary>
        /// Overwrites, rather than increments, one field plus LastUpdated in the newest print
        /// engine row for the given speed and in tblCountersTotal. The condition "1" is true for
        /// every total row. FlushDBQ calls this for queued UpdateOneCounterParameters items.
        /// </summary>
        public static bool UpdateOneCounter(UpdateOneCounterParameters p)
        {
            bool ret = false;
            Dictionary<string, string> data = new Dictionary<string, string>();
            string dateNow;
            string whereCond = "";
            long PrintEngineKey = -1;

            dateNow = DateTime.Now.ToString();

            data.Add(p.fieldName, p.value);
            data.Add("LastUpdated", dateNow);

            // Fill counters related to the current Print Engine
            PrintEngineKey = GetPartKey(KEY_PRINTENGINE);
            whereCond = " PrintingSpeed = " + p.printingSpeed + " AND " + "PrintEngineKey = " + PrintEngineKey.ToString();
            db.Update("tblCountersByPrintEngine", data, whereCond);

            //Update overall counters
            db.Update("tblCountersTotal", data, "1");

            return ret;
        }


        /// <summary>
        /// Passes one field to IncrementUpdate on tblCountersTotal with no condition.
        /// CheckPartReplacement uses it to count print head and print engine replacements.
        /// </summary>
        public static bool IncrementTotalCounter(string fieldName, string value)
        {
            bool ret = false;
            Dictionary<string, string> data = new Dictionary<string, string>();

            data.Add(fieldName, value);

            try
            {
                ret = db.IncrementUpdate("tblCountersTotal", data);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Sets one field of the total row or rows to the given value. CheckPartReplacement uses it
        /// to store the recomputed NumberOfCuts.
        /// </summary>
        public static bool UpdateTotalCounter(string fieldName, string value)
        {
            bool ret = false;
            Dictionary<string, string> data = new Dictionary<string, string>();

            data.Add(fieldName, value);

            try
            {
                ret = db.Update("tblCountersTotal", data, "1");
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; for example
        /// ab'c becomes ab''c. This covers string literals only, not text used as a column or table
        /// name or placed without quotes. Null stays null, and string concatenation turns it into
        /// the empty literal ''.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the Key of the newest tblPartReplacements row for the part, meaning the highest
        /// Key. The counter tables refer to that value as PrintHeadKey or PrintEngineKey. An empty
        /// result, a query error or a parse error all give -1.
        /// </summary>
        public static long GetPartKey(string partName)
        {
            string sqlStr;
            long retVal = -1;

            sqlStr = " select Key"
                    + " from tblPartReplacements"
                    + " where PartName = '" + EscapeSqlLiteral(partName) + "' order by Key desc"
                    + " limit 1";
            try
            {
                string strq = db.ExecuteScalar(sqlStr);
                if (strq == String.Empty)
                    retVal = -1;
                else
                    retVal = Convert.ToInt64(strq);
            }
            catch
            {
                retVal = -1;
            }
            return retVal;
        }

        /// <summary>
        /// Same lookup as GetPartKey, but it returns the PartUniqueID text and has no error
        /// handling, so a database exception reaches the caller. The fill methods escape the result
        /// before putting it inside a quoted literal.
        /// </summary>
        public static string GetLastInsertedPartUniqueID(string partName)
        {
            string sqlStr;
            string partUniqueID = "";

            sqlStr = " select PartUniqueID"
                    + " from tblPartReplacements"
                    + " where PartName = '" + EscapeSqlLiteral(partName) + "' order by Key desc"
                    + " limit 1";

            partUniqueID = db.ExecuteScalar(sqlStr);
            Console.WriteLine("GetLastInsertedPartUniqueID returned: " + partUniqueID + "(" + partName + ")");
            return partUniqueID;
        }

        /// <summary>
        /// Reads LabelsPrinted from the Key 4 row. Through dbStringToInt, an empty value gives 0
        /// and a non-numeric one gives -1.
        /// </summary>
        public static long GetLastNrOfPrintedLabels()
        {
            string sqlStr;
            sqlStr = " select LabelsPrinted"
                    + " from tblCountersLastJob where Key = 4";

            string k = db.ExecuteScalar(sqlStr);

            return dbStringToInt(k);
        }

        /// <summary>
        /// Reads InkTotal_P from the Key 4 row, with the same empty and non-numeric handling as the
        /// method above.
        /// </summary>
        public static long GetLastTotalPrintedInk()
        {
            string sqlStr;
            sqlStr = " select InkTotal_P"
                    + " from tblCountersLastJob where Key = 4";

            string k = db.ExecuteScalar(sqlStr);

            return dbStringToInt(k);
        }

        /// <summary>
        /// Returns the named column of the Key 2 row minus the same column of the Key 1 row.
        /// Example: Key 1 holds 1000 and Key 2 holds 1600, giving 600. If Key 2 is lower the result
        /// is negative, because nothing clamps it. An empty value counts as 0, a read or parse
        /// error on either row makes the result 0, and inkFieldName is inserted as a column name.
        /// </summary>
        public static long GetOneInkUsage(string inkFieldName)
        {
            string sqlStr;
            long value1 = -1;
            long value2 = -1;
            long retVal = -1;

            sqlStr = " select " + inkFieldName
                    + " from tblCountersLastJob where Key = 1";

            try
            {
                string f = db.ExecuteScalar(sqlStr);
                if (f == String.Empty)
                    value1 = 0;
                else
                    value1 = Convert.ToInt64(f);
            }
            catch
            {
                value1 = -1;
            }

            sqlStr = " select " + inkFieldName
                    + " from tblCountersLastJob where Key = 2";
            try
            {
                string f = db.ExecuteScalar(sqlStr);
                if (f == String.Empty)
                    value2 = 0;
                else
                    value2 = Convert.ToInt64(f);
            }
            catch
            {
                value2 = -1;
            }

            if (value2 == -1 || value1 == -1)
                retVal = 0; // error in DB values
            else
                retVal = value2 - value1;

            return retVal;
        }

        /// <summary>
        /// Writes zero for all five inks and for the total of each usage type into the Key 2 row,
        /// with JobStatus "?". It makes one InsertInkUsageData call per type, and each call also
        /// refreshes LastUpdated.
        /// </summary>
        public static bool FillInkValues_Current()
        {
            // empty current record
            InsertInkUsageData("?", INK_TYPE_PRINTED, 12, 0, 0, 0, 0, 0);
            InsertInkUsageData("?", INK_TYPE_MAINTENANCE, 12, 0, 0, 0, 0, 0);
            InsertInkUsageData("?", INK_TYPE_OTHER, 12, 0, 0, 0, 0, 0);

            return true;
        }

        /// <summary>
        /// Swaps the keys of rows 1 and 2 in one transaction. Row 1 is parked at Key 123, row 2
        /// becomes 1, and the parked row becomes 2, so the two rows never share a key during the
        /// swap. Afterwards the row holding the latest readings is Key 1, and the older row, now
        /// Key 2, is the one later writes overwrite. Any error is swallowed and returns false.
        /// </summary>
        public static bool MoveInkValues_CurrentToLast()
        {
            string sqlString;
            bool ret = false;

            sqlString = "BEGIN;";
            sqlString += " update tblCountersLastJob "
                         + " set Key = 123 "
                         + " where Key = 1;";
            sqlString += " update tblCountersLastJob "
                         + " set Key = 1 "
                         + " where Key = 2;";
            sqlString += " update tblCountersLastJob "
                         + " set Key = 2 "
                         + " where Key = 123;";
            sqlString += "COMMIT;";


            //
            try
            {
                db.ExecuteNonQuery(sqlString);
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }

            Console.WriteLine("MoveInkValues_CurrentToLast() finished, ret:" + ret + " waiting...");
            return ret;
        }

        /// <summary>
        /// Handles one queued status report. It swaps rows 1 and 2, then builds new Key 2 values as
        /// the larger of the previous readings and the reported p.cmykk values. It books the
        /// length, label and area values, writes Key 2, and lets CalculateAllInkConsumption
        /// distribute the Key 2 minus Key 1 difference. Because the larger value wins, a report
        /// lower than the previous reading adds nothing. p.cmykk is indexed [ink, type], with inks
        /// C, M, Y, K1, K2 and types printed, maintenance, other.
        /// </summary>
        public static bool InsertStatusReportRow(InsertStatusReportRowParameters p)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            string dateNow;
            string inkType = "";

            DataRow tmpRow;
            string selectString;
            long tmpSum = 0;

            DateTime dt1;
            dt1 = System.DateTime.Now;
            dateNow = dt1.ToString();

            // After this swap, Key 1 holds the previous readings. The select below reads them, and
            // CalculateAllInkConsumption later subtracts them.
            MoveInkValues_CurrentToLast();
            //
            //InkUsageTotal, InkUsageC, InkUsageM, InkUsageY, InkUsageK1, InkUsageK2
            selectString = " select InkTotal_P,InkC_P, InkM_P, InkY_P, InkK1_P, InkK2_P," +
                      " InkTotal_M,InkC_M, InkM_M, InkY_M, InkK1_M, InkK2_M," +
                      " InkTotal_O,InkC_O, InkM_O, InkY_O, InkK1_O, InkK2_O" +
                      " from tblCountersLastJob where Key = 1";
            try
            {
                DataTable f = db.GetDataTable(selectString);
                // With no previous row, the report is dropped and false is returned, even though
                // the swap above has already run.
                if (f.Rows.Count == 0)
                {
                    return false;
                }

                tmpRow = f.Rows[0];
            }
            catch
            {
                return false;
            }

            // rowValue walks the 18 selected columns in order: for each type, first its total,
            // then its five inks, matching the select list.
            int rowValue = 0;
            String[] inkPNames = { "InkC_", "InkM_", "InkY_", "InkK1_", "InkK2_" };
            for (int colIndex = 0; colIndex < 3; colIndex++)
            {
                // Example for printed ink: reported C, M, Y, K1 and K2 of 100, 200, 0, 50 and 0
                // give tmpSum 350. If the stored InkTotal_P is 300, 350 is written; if it is 400,
                // 400 stays.
                tmpSum = p.cmykk[0, colIndex] + p.cmykk[1, colIndex] + p.cmykk[2, colIndex]
                    + p.cmykk[3, colIndex] + p.cmykk[4, colIndex];

                if (colIndex == 0) inkType = INK_TYPE_PRINTED;
                if (colIndex == 1) inkType = INK_TYPE_MAINTENANCE;
                if (colIndex == 2) inkType = INK_TYPE_OTHER;

                // The unboxing cast requires each column to come back as decimal. Any other boxed
                // type throws InvalidCastException, which is outside the try above and leaves this
                // method.
                decimal storedTotal = (decimal)tmpRow.ItemArray[rowValue++];
                if (storedTotal < (decimal)tmpSum)
                    data.Add("InkTotal_" + inkType, tmpSum.ToString());
                else
                    data.Add("InkTotal_" + inkType, storedTotal.ToString());

                for (int colInkIndex = 0; colInkIndex < 5; colInkIndex++)
                {
                    decimal value = (decimal)tmpRow.ItemArray[rowValue++];
                    long cmykk = p.cmykk[colInkIndex, colIndex];
                    Console.WriteLine("Checking: {0} - {1}<{2}", inkPNames[colInkIndex] + inkType, value, cmykk);
                    // For each ink, the larger of the stored and the reported value wins. Example:
                    // stored InkC_P 500 with reported 450 keeps 500, so the later difference for
                    // that ink is 0. Reported 620 writes 620 and yields a difference of 120.
                    if (value < (decimal)cmykk)
                        data.Add(inkPNames[colInkIndex] + inkType, cmykk.ToString());
                    else
                        data.Add(inkPNames[colInkIndex] + inkType, value.ToString());
                }
            }
            data.Add("LastUpdated", dateNow);
            data.Add("JobStatus", p.jobStatus);

            // Each non-null value goes through IncrementOneCounter. That call writes the value
            // as-is into row Key 3 and increments Key 4, the part rows and the total.
            if (p.PrintedLength != null)
                IncrementOneCounter("PrintedLength", p.PrintedLength, p.printingSpeed.ToString());
            if (p.LabelsPrinted != null)
                IncrementOneCounter("LabelsPrinted", p.LabelsPrinted, p.printingSpeed.ToString());
            if (p.PrintedArea != null)
                IncrementOneCounter("PrintedArea", p.PrintedArea, p.printingSpeed.ToString());

            // Key 2 is written only after the counter calls above. It must be written before
            // CalculateAllInkConsumption, which reads it.
            db.Update("tblCountersLastJob", data, "Key = 2");

            // check tblCountersLastJob: ink usage, is it bigger than current value?
            // write new value, if is is bigger, there is no change otherwise

            CalculateAllInkConsumption();

            // This reset runs after the increments above. For a Start report, the Key 4 row
            // therefore keeps none of this report's ink, length, label or area values, while the
            // engine, head and total rows keep them. NumberOfJobs is not among the reset fields
            // and is then incremented by one.
            if (p.jobStatus.Equals(KEY_JOB_STARTED))
            {
                data.Clear();
                data.Add("PrintingSpeed", p.printingSpeed.ToString());
                data.Add("InkTotal_P", "0");
                data.Add("InkC_P", "0");
                data.Add("InkM_P", "0");
                data.Add("InkY_P", "0");
                data.Add("InkK1_P", "0");
                data.Add("InkK2_P", "0");
                data.Add("InkTotal_M", "0");
                data.Add("InkC_M", "0");
                data.Add("InkM_M", "0");
                data.Add("InkY_M", "0");
                data.Add("InkK1_M", "0");
                data.Add("InkK2_M", "0");
                data.Add("InkTotal_O", "0");
                data.Add("InkC_O", "0");
                data.Add("InkM_O", "0");
                data.Add("InkY_O", "0");
                data.Add("InkK1_O", "0");
                data.Add("InkK2_O", "0");
                data.Add("PrintedLength", "0");
                data.Add("PrintedArea", "0");
                data.Add("LabelsPrinted", "0");

                data.Add("NumberOfCuts", "0");
                data.Add("OperationTime", "0");
                data.Add("PrintingTime", "0");
                data.Add("LastUpdated", dateNow);
                //
                db.Update("tblCountersLastJob", data, "Key = 4");
                //
                // Add 'NumberOfJobs'
                //

                IncrementOneCounter("NumberOfJobs", "1", p.printingSpeed.ToString());
            }
            else
            {
                Console.WriteLine("job END db update happened");
            }
            //
            return true;
        }

        /// <summary>
        /// Swaps rows 1 and 2 and then zeroes the row now at Key 2, so the next readings written
        /// there are compared against the readings that moved to Key 1.
        /// </summary>
        public static bool InsertInkUsageBegin()
        {
            // at JOB START
            MoveInkValues_CurrentToLast();
            FillInkValues_Current();
            //
            return true;
        }

        /// <summary>
        /// Computes and distributes the Key 2 minus Key 1 usage through CalculateInkConsumption. It
        /// returns true unless that call throws.
        /// </summary>
        public static bool InsertInkUsageEnd()
        {
            CalculateInkConsumption();
            return true;
        }

        /// <summary>
        /// Overwrites the five ink columns and the total of one usage type in row Key 2, together
        /// with LastUpdated and JobStatus. inkUsageType is the P, M or O suffix. Example: inks 10,
        /// 20, 30, 0 and 0 with type "M" write InkTotal_M = 60.
        /// </summary>
        public static bool InsertInkUsageData(string jobStatus, string inkUsageType, int printingSpeed, Int64 inkC, Int64 inkM, Int64 inkY, Int64 inkK1, Int64 inkK2)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            string dateNow;
            Int64 inkSUM = 0;

            dateNow = DateTime.Now.ToString();

            inkSUM = inkC + inkM + inkY + inkK1 + inkK2;
            data.Add("InkTotal_" + inkUsageType, inkSUM.ToString());
            data.Add("InkC_" + inkUsageType, inkC.ToString());
            data.Add("InkM_" + inkUsageType, inkM.ToString());
            data.Add("InkY_" + inkUsageType, inkY.ToString());
            data.Add("InkK1_" + inkUsageType, inkK1.ToString());
            data.Add("InkK2_" + inkUsageType, inkK2.ToString());
            data.Add("LastUpdated", dateNow);
            data.Add("JobStatus", jobStatus);
            db.Update("tblCountersLastJob", data, "Key = 2");

            //
            return true;
        }

        /// <summary>
        /// Computes per-ink usage as row Key 2 minus row Key 1 over the 15 ink columns, clamping
        /// negatives to 0, and sums each group of five into its type total. It overwrites row Key 3
        /// with the results and passes them to IncrementUpdate for Key 4, the newest engine and
        /// head rows at speed 12, and the total table. Example: InkC_P of 1000 in Key 1 and 1120 in
        /// Key 2 gives 120, while 1120 and 1000 gives 0.
        /// </summary>
        private static bool CalculateAllInkConsumption()
        {
            // calculates and sums values
            DataRow row1, row2;
            Dictionary<string, string> data = new Dictionary<string, string>();
            string dateNow;
            string selectString;

            decimal tmpValue = (decimal)0.0;
            //
            decimal sumValueP = (decimal)0;
            decimal sumValueM = (decimal)0;
            decimal sumValueO = (decimal)0;
            //
            String[] inkPNames = { "InkC_P", "InkM_P", "InkY_P", "InkK1_P", "InkK2_P",
                                "InkC_M", "InkM_M", "InkY_M", "InkK1_M", "InkK2_M",
                                "InkC_O", "InkM_O", "InkY_O", "InkK1_O", "InkK2_O" };

            // first, get ink values
            selectString = " select InkC_P, InkM_P, InkY_P, InkK1_P, InkK2_P," +
                                 " InkC_M, InkM_M, InkY_M, InkK1_M, InkK2_M," +
                                 " InkC_O, InkM_O, InkY_O, InkK1_O, InkK2_O" +
                                 " from tblCountersLastJob where Key = 1 OR Key = 2 ORDER BY key";


            // ORDER BY key puts Key 1 in Rows[0] and Key 2 in Rows[1]. With fewer than two rows,
            // Rows[1] throws, and the catch returns false before anything is written.
            try
            {
                DataTable f = db.GetDataTable(selectString);
                row1 = f.Rows[0];
                row2 = f.Rows[1];

                for (int i = 0; i < (row2.ItemArray.Length); i++)
                {
                    // The columns must come back as decimal. Otherwise the cast throws, and the
                    // catch returns false before anything is written.
                    tmpValue = (decimal)(row2.ItemArray[i]) - (decimal)(row1.ItemArray[i]);

                    if (tmpValue < (decimal)0) tmpValue = 0;

                    // Column positions follow inkPNames: 0 to 4 are printed, 5 to 9 maintenance,
                    // and 10 to 14 other.
                    if (i < 5) sumValueP += tmpValue;
                    if ((i >= 5) && (i < 10)) sumValueM += tmpValue;
                    if (i >= 10) sumValueO += tmpValue;
                    //
                    data.Add(inkPNames[i], tmpValue.ToString());
                }
                //
                data.Add("InkTotal_P", sumValueP.ToString());
                data.Add("InkTotal_M", sumValueM.ToString());
                data.Add("InkTotal_O", sumValueO.ToString());
            }
            catch
            {
                return false;
            }

            // update different levels of ink info & counters

            selectString = " Key = 3";
            // The speed is fixed, so all usage computed here goes to the speed 12 rows of the
            // engine and head tables.
            Int64 printingSpeed = 12; // default value
            dateNow = DateTime.Now.ToString();

            data.Add("LastUpdated", dateNow);

            db.Update("tblCountersLastJob", data, selectString);

            // LastUpdated is removed so only ink values go to the increment calls that follow.
            data.Remove("LastUpdated");

            selectString = " Key = 4";
            db.IncrementUpdate("tblCountersLastJob", data, selectString);
            //
            Int64 PrintEngineKey = GetPartKey(KEY_PRINTENGINE);
            selectString = " PrintingSpeed = " + printingSpeed.ToString() + " AND " + "PrintEngineKey = " + PrintEngineKey.ToString();
            db.IncrementUpdate("tblCountersByPrintEngine", data, selectString);
            //
            Int64 PrintHeadKey = GetPartKey(KEY_PRINTHEAD);
            selectString = " PrintingSpeed = " + printingSpeed.ToString() + " AND " + "PrintHeadKey = " + PrintHeadKey.ToString();
            db.IncrementUpdate("tblCountersByPrintHead", data, selectString);
            //
            //Increment overall counters
            db.IncrementUpdate("tblCountersTotal", data);

            return true;
        }

        /// <summary>
        /// Variant of CalculateAllInkConsumption that reads each column through GetOneInkUsage,
        /// with two queries per column and thirty in all. Its differences are therefore not
        /// clamped, and a read error counts as 0. The results overwrite the tblCountersLastJob rows
        /// whose JobStatus is 'S-E' instead of Key 3. They then go through IncrementUpdate to the
        /// speed 12 engine and head rows and to the total table. Nothing here catches database
        /// exceptions.
        /// </summary>
        public static bool CalculateInkConsumption()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            Int64 inkTotalInSum = 0;
            Int64 inkUsage = 0;
            string sqlWhereCond = "";

            Int64 PrintHeadKey = -1;
            Int64 PrintEngineKey = -1;
            Int64 printingSpeed = 12; // default value

            data.Clear();

            inkUsage = GetOneInkUsage("InkC_P");
            inkTotalInSum += inkUsage;
            data.Add("InkC_P", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkM_P");
            inkTotalInSum += inkUsage;
            data.Add("InkM_P", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkY_P");
            inkTotalInSum += inkUsage;
            data.Add("InkY_P", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkK1_P");
            inkTotalInSum += inkUsage;
            data.Add("InkK1_P", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkK2_P");
            inkTotalInSum += inkUsage;
            data.Add("InkK2_P", inkUsage.ToString());
            data.Add("InkTotal_P", inkTotalInSum.ToString());
            //------
            inkTotalInSum = 0;
            inkUsage = GetOneInkUsage("InkC_M");
            inkTotalInSum += inkUsage;
            data.Add("InkC_M", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkM_M");
            inkTotalInSum += inkUsage;
            data.Add("InkM_M", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkY_M");
            inkTotalInSum += inkUsage;
            data.Add("InkY_M", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkK1_M");
            inkTotalInSum += inkUsage;
            data.Add("InkK1_M", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkK2_M");
            inkTotalInSum += inkUsage;
            data.Add("InkK2_M", inkUsage.ToString());
            data.Add("InkTotal_M", inkTotalInSum.ToString());
            //------
            inkTotalInSum = 0;
            inkUsage = GetOneInkUsage("InkC_O");
            inkTotalInSum += inkUsage;
            data.Add("InkC_O", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkM_O");
            inkTotalInSum += inkUsage;
            data.Add("InkM_O", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkY_O");
            inkTotalInSum += inkUsage;
            data.Add("InkY_O", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkK1_O");
            inkTotalInSum += inkUsage;
            data.Add("InkK1_O", inkUsage.ToString());
            inkUsage = GetOneInkUsage("InkK2_O");
            inkTotalInSum += inkUsage;
            data.Add("InkK2_O", inkUsage.ToString());
            data.Add("InkTotal_O", inkTotalInSum.ToString());
            //
            sqlWhereCond = " JobStatus = 'S-E'";
            // If no row has this status, the update changes nothing, and the increments below
            // still run.
            db.Update("tblCountersLastJob", data, sqlWhereCond);
            //
            PrintEngineKey = GetPartKey(KEY_PRINTENGINE);
            sqlWhereCond = " PrintingSpeed = " + printingSpeed.ToString() + " AND " + "PrintEngineKey = " + PrintEngineKey.ToString();
            db.IncrementUpdate("tblCountersByPrintEngine", data, sqlWhereCond);
            //		
            PrintHeadKey = GetPartKey(KEY_PRINTHEAD);
            sqlWhereCond = " PrintingSpeed = " + printingSpeed.ToString() + " AND " + "PrintHeadKey = " + PrintHeadKey.ToString();
            db.IncrementUpdate("tblCountersByPrintHead", data, sqlWhereCond);
            //
            //Increment overall counters
            db.IncrementUpdate("tblCountersTotal", data);

            return true;
        }

        /// <summary>
        /// Adds one tblEvent row holding the enum's integer, the description, and the local time
        /// formatted in the current culture. GetTimeInterval parses that text back with
        /// Convert.ToDateTime in the same culture. Errors are logged and give false.
        /// </summary>
        public static bool InsertEvent(InsertEventParameters p)
        {
            bool ret = false;
            Dictionary<string, string> data = new Dictionary<string, string>();
            string sqlNowLong;

            sqlNowLong = DateTime.Now.ToString();
            //
            data.Add("EventType", ((int)p.eventID).ToString());
            data.Add("EventDesc", p.eventDescription);
            data.Add("TimeStamp", sqlNowLong);
            //
            try
            {
                ret = db.Insert("tblEvent", data);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            return ret;
        }
        /// <summary>
        /// Passes thirteen counter fields to IncrementUpdate on the tblCounters row for the given
        /// speed. The speed goes into the condition without quotes.
        /// </summary>
        public static bool IncrementAllCounters(string PrintingSpeed, string PrintHeadCounter, string PrintEngineCounter, string InkUsageTotal,
                                                string InkUsageC, string InkUsageM, string InkUsageY, string InkUsageK1, string InkUsageK2,
                                                string PrintedLength, string LabelsPrinted, string NumberOfCuts, string OperationTime, string PrintingTime)
        {
            bool ret = false;
            Dictionary<string, string> data = new Dictionary<string, string>();

            data.Add("PrintHeadCounter", PrintHeadCounter);
            data.Add("PrintEngineCounter", PrintEngineCounter);
            data.Add("InkUsageTotal", InkUsageTotal);
            data.Add("InkUsageC", InkUsageC);
            data.Add("InkUsageM", InkUsageM);
            data.Add("InkUsageY", InkUsageY);
            data.Add("InkUsageK1", InkUsageK1);
            data.Add("InkUsageK2", InkUsageK2);
            data.Add("PrintedLength", PrintedLength);
            data.Add("LabelsPrinted", LabelsPrinted);
            data.Add("NumberOfCuts", NumberOfCuts);
            data.Add("OperationTime", OperationTime);
            data.Add("PrintingTime", PrintingTime);

            try
            {
                ret = db.IncrementUpdate("tblCounters", data, "PrintingSpeed = " + PrintingSpeed);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            return ret;
        }

        // check ink cartridge unique ID, insert to DB if necessary
        public static bool CheckInkReplacement(CheckInkReplacementParameters p)
        {
            // Compares the reported cartridge ID with the newest stored one for that PartName. Any
            // difference counts as a new cartridge, including no stored row or a failed query. In
            // that case the cartridge's printed, maintenance and other readings from its cmykk row
            // are written into row Key 2, and a tblPartReplacements row is added. The trimmed name
            // and ID are written back into p.
            string selectString;
            string dbPartUniqueID = "";
            string physicalPartUniqueID = "";

            // Trimming happens before both the comparison and the insert, so IDs that differ only
            // in surrounding spaces count as equal. A null name or ID throws here.
            p.partName = p.partName.Trim();
            p.partUniqueID = p.partUniqueID.Trim();

            selectString = " select PartUniqueID "
                    + " from tblPartReplacements "
                    + " where PartName = '" + EscapeSqlLiteral(p.partName) + "' order by Key desc "
                    + " limit 1";
            try
            {
                dbPartUniqueID = db.ExecuteScalar(selectString);
            }
            catch (Exception)
            {
                dbPartUniqueID = "";
            }
            physicalPartUniqueID = p.partUniqueID;

            // The comparison is exact and case-sensitive.
            if (dbPartUniqueID != physicalPartUniqueID)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                string dateNow;

                dateNow = DateTime.Now.ToString();
                //
                if (p.partName == KEY_INK_C)
                {
                    // The first cmykk index selects the ink (0 is C), and the second selects the
                    // usage type (0 printed, 1 maintenance, 2 other). InsertStatusReportRow reads
                    // the same layout.
                    data.Add("InkC_P", p.cmykk[0, 0].ToString());
                    data.Add("InkC_M", p.cmykk[0, 1].ToString());
                    data.Add("InkC_O", p.cmykk[0, 2].ToString());
                }
                else if (p.partName == KEY_INK_M)
                {
                    data.Add("InkM_P", p.cmykk[1, 0].ToString());
                    data.Add("InkM_M", p.cmykk[1, 1].ToString());
                    data.Add("InkM_O", p.cmykk[1, 2].ToString());
                }
                else if (p.partName == KEY_INK_Y)
                {
                    data.Add("InkY_P", p.cmykk[2, 0].ToString());
                    data.Add("InkY_M", p.cmykk[2, 1].ToString());
                    data.Add("InkY_O", p.cmykk[2, 2].ToString());
                }
                else if (p.partName == KEY_INK_K1)
                {
                    data.Add("InkK1_P", p.cmykk[3, 0].ToString());
                    data.Add("InkK1_M", p.cmykk[3, 1].ToString());
                    data.Add("InkK1_O", p.cmykk[3, 2].ToString());
                }
                else if (p.partName == KEY_INK_K2)
                {
                    data.Add("InkK2_P", p.cmykk[4, 0].ToString());
                    data.Add("InkK2_M", p.cmykk[4, 1].ToString());
                    data.Add("InkK2_O", p.cmykk[4, 2].ToString());
                }
                // A part name outside the five cartridge keys still gets LastUpdated on row Key 2
                // and a replacement row, but no ink columns.
                data.Add("LastUpdated", dateNow);
                db.Update("tblCountersLastJob", data, "Key = 2");
                //-----

                data.Clear();
                // Once this ID is recorded, a later call with the same ID finds it and skips this
                // block.
                data.Add("PartName", p.partName);
                data.Add("PartUniqueID", p.partUniqueID);
                data.Add("DateOfReplacement", dateNow);

                //
                db.Insert("tblPartReplacements", data);
                //
                Console.WriteLine("New ink cartridge detected, updating DB for cartridge:" + p.partName);
            }
            return true;
        }

        /// <summary>
        /// Records a new part when its reported ID differs from the newest stored one. After
        /// inserting the replacement row, it reads back that row's Key with GetPartKey. For a print
        /// head or print engine it then creates zeroed counter rows for speeds 0, 6 and 12. Those
        /// rows carry both that Key and the PartUniqueID that the statistics queries filter on.
        /// Other part names get only the replacement row.
        /// </summary>
        public static bool CheckPartReplacement(CheckPartReplacementParameters p)
        {
            string selectString;
            string dbPartUniqueID = "";
            string physicalPartUniqueID = "";
            long partKey = -1;

            p.partName = p.partName.Trim();
            p.partUniqueID = p.partUniqueID.Trim();

            selectString = " select PartUniqueID "
                    + " from tblPartReplacements "
                    + " where PartName = '" + EscapeSqlLiteral(p.partName) + "' order by Key desc "
                    + " limit 1";
            try
            {
                dbPartUniqueID = db.ExecuteScalar(selectString);
            }
            catch (Exception)
            {
                dbPartUniqueID = "";
            }
            physicalPartUniqueID = p.partUniqueID;
            //
            if (dbPartUniqueID != physicalPartUniqueID)
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                string sqlNowLong = DateTime.Now.ToString();

                //
                // 
                data.Add("PartName", p.partName);
                data.Add("PartUniqueID", p.partUniqueID);
                data.Add("DateOfReplacement", sqlNowLong);

                db.Insert("tblPartReplacements", data);

                // This must follow the insert: GetPartKey returns the highest Key for the name,
                // which is now the row just added.
                partKey = GetPartKey(p.partName);

                data.Clear();
                data.Add("InkTotal_P", "0");
                data.Add("InkC_P", "0");
                data.Add("InkM_P", "0");
                data.Add("InkY_P", "0");
                data.Add("InkK1_P", "0");
                data.Add("InkK2_P", "0");
                data.Add("InkTotal_M", "0");
                data.Add("InkC_M", "0");
                data.Add("InkM_M", "0");
                data.Add("InkY_M", "0");
                data.Add("InkK1_M", "0");
                data.Add("InkK2_M", "0");
                data.Add("InkTotal_O", "0");
                data.Add("InkC_O", "0");
                data.Add("InkM_O", "0");
                data.Add("InkY_O", "0");
                data.Add("InkK1_O", "0");
                data.Add("InkK2_O", "0");
                data.Add("PrintedLength", "0");
                data.Add("PrintedArea", "0");
                data.Add("LabelsPrinted", "0");
                data.Add("NumberOfCuts", "0");
                data.Add("NumberOfJobs", "0");
                data.Add("OperationTime", "0");
                data.Add("PrintingTime", "0");

                // PartUniqueID links these rows to the sums in FillInkInfo and FillJobInfo, which
                // filter by the newest ID rather than by Key.
                data.Add("PartUniqueID", physicalPartUniqueID);

                if (p.partName == KEY_PRINTHEAD)
                {
                    //update count in tblCounters
                    IncrementTotalCounter("PrintHead", "1");
                    //
                    data.Add("PrintHeadKey", partKey.ToString());
                    // The same dictionary is reused for three inserts. PrintingSpeed is removed
                    // before each re-add because Dictionary.Add throws on a key that is already
                    // present.
                    data.Add("PrintingSpeed", "0");
                    db.Insert("tblCountersByPrintHead", data);
                    //
                    data.Remove("PrintingSpeed");
                    data.Add("PrintingSpeed", "6");
                    db.Insert("tblCountersByPrintHead", data);
                    //
                    data.Remove("PrintingSpeed");
                    data.Add("PrintingSpeed", "12");
                    db.Insert("tblCountersByPrintHead", data);

                    // Called without arguments, so it records nothing while KWS_enabled contains
                    // 1.
                    InvalidatePrintheadWarranty();
                }

                if (p.partName == KEY_PRINTENGINE)
                {
                    //update count in tblCounters
                    IncrementTotalCounter("PrintEngine", "1");
                    //
                    data.Add("PrintEngineKey", partKey.ToString());
                    data.Add("PrintingSpeed", "0");
                    db.Insert("tblCountersByPrintEngine", data);
                    //
                    data.Remove("PrintingSpeed");
                    data.Add("PrintingSpeed", "6");
                    db.Insert("tblCountersByPrintEngine", data);
                    //
                    data.Remove("PrintingSpeed");
                    data.Add("PrintingSpeed", "12");
                    db.Insert("tblCountersByPrintEngine", data);

                    // Recomputes the total NumberOfCuts as the sum over every engine row,
                    // including rows of earlier engines, and stores it with UpdateTotalCounter. An
                    // empty sum is stored as 0.
                    string val = db.ExecuteScalar("select sum(NumberOfCuts) from tblCountersByPrintEngine");
                    if (val == "") val = "0";
                    UpdateTotalCounter("NumberOfCuts", val);
                }
            }
            return true;
        }

        /// <summary>
        /// Passes the SQL straight to the wrapper and returns its result. Exceptions are not
        /// caught.
        /// </summary>
        public static int RunNonQuery(string sql)
        {
            return db.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Copies every column of the matching tblCounters rows into the caller's dictionary as
        /// text. A second matching row, or a key already in the dictionary, makes Add throw; the
        /// exception is logged, and the entries added before it stay. The method returns true in
        /// every case.
        /// </summary>
        public static bool ReadCounters(Dictionary<string, string> data, String printingSpeed)
        {
            DataTable dataTable;
            string selectString;
            try
            {
                selectString = "SELECT * FROM tblCounters WHERE PrintingSpeed = " + printingSpeed;
                dataTable = db.GetDataTable(selectString);

                foreach (DataRow row in dataTable.Rows)
                {
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        string columnKey;
                        string valueData;

                        columnKey = dataTable.Columns[i].ColumnName;
                        valueData = row[i].ToString();

                        data.Add(columnKey, valueData);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

            return true;
        }

        /// <summary>
        /// On an exception the error is logged, and the empty DataTable created here is returned
        /// instead.
        /// </summary>
        public static DataTable fnGetDataTable(string sql)
        {
            DataTable tmpDt = new DataTable();

            try
            {
                tmpDt = db.GetDataTable(sql);
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in fnGetDataTable ex: " + ex.ToString());
            }
            return tmpDt;
        }

        public static void DatabaseWorker()
        {
        }

        /// <summary>
        /// Returns the time from the newest POWER_DOWN event to the newest POWER_UP event as
        /// TimeSpan text. Example: down at 10:00:00 and up at 10:05:00 gives "00:05:00". A newer
        /// power-down than power-up gives text starting with a minus sign. If either event is
        /// missing or cannot be parsed, the result is "00:00:00".
        /// </summary>
        public static string GetTimeInterval()
        {
            string sqlStr;
            string retVal = "";
            DateTime powerUpTime = new DateTime();
            DateTime powerDownTime = new DateTime();
            bool powerUpFound = true;
            bool powerDownFound = true;

            powerDownTime = System.DateTime.Now;
            powerUpTime = System.DateTime.Now;

            // Check uptime
            sqlStr = " select TimeStamp"
                    + " from tblEvent where EventType = 100"
                    + " order by Key desc"
                    + " limit 1";

            try
            {
                // An empty result, or a timestamp in another culture's format, makes
                // Convert.ToDateTime throw, which marks the event as not found.
                powerUpTime = Convert.ToDateTime(db.ExecuteScalar(sqlStr));
            }
            catch
            {
                powerUpFound = false;
            }

            // Check uptime
            sqlStr = " select TimeStamp"
                    + " from tblEvent where EventType = 101"
                    + " order by Key desc"
                    + " limit 1";

            try
            {
                powerDownTime = Convert.ToDateTime(db.ExecuteScalar(sqlStr));
            }
            catch
            {
                powerDownFound = false;
            }

            TimeSpan t;

            if (powerUpFound == false || powerDownFound == false)
            {
                t = TimeSpan.Zero;
            }
            else
            {
                t = powerUpTime.Subtract(powerDownTime);
            }
            retVal = t.ToString();

            return retVal;
        }

        /// <summary>
        /// Picks the display unit index for a volume in nanolitres, following the unit order in the
        /// comment below. It divides by 1000 while the value exceeds 100, at most three times.
        /// Example: 250000 becomes 250 and then 0.25, giving unit 2 (ml), while 90 stays at unit 0.
        /// Null or empty gives unit 1. A non-numeric string throws, because nothing here catches
        /// Convert.ToInt64.
        /// </summary>
        public static int findMatchingUnit(string volume)
        {
            // nl=0, ul=1, ml=2, l=3
            //
            if (String.IsNullOrEmpty(volume))
                return 1;

            float v = Convert.ToInt64(volume.Trim());

            int unit;
            // The loop body is empty; the header scales v and counts the steps.
            for (unit = 0; v > 100 && unit < 3; v = v * 0.001f, ++unit) ;
            return unit;
        }

        /// <summary>
        /// Scales the volume down by 1000 once per unit step and formats it with two decimals in
        /// the current culture. Example: 40000 with unit 2 gives "0.04 ml". An empty volume shows
        /// as 0.00 in the given unit.
        /// </summary>
        public static string convertInkToMatchingString(string volume, int unit, bool metric)
        {
            string value;
            string[] unitStrings = { "nl", "ul", "ml", "l" };
            float v = 0;

            if (!String.IsNullOrEmpty(volume))
                v = Convert.ToInt64(volume.Trim());

            for (int i = 0; i < unit; i++)
                v = v * 0.001f;

            value = v.ToString("n2") + " " + unitStrings[unit];

            return value;
        }

        /// <summary>
        /// Combines the scaling of findMatchingUnit with the formatting above for a single value.
        /// Any failure, a null volume included, gives "n/a". Example: 290000 gives "0.29 ml".
        /// </summary>
        public static string convertInkToString(string volume)
        {
            try
            {
                float v = Convert.ToInt64(volume.Trim());
                int unit = 0;
                string value;

                string[] unitStrings = { "nl", "ul", "ml", "l" };

                for (; v > 100 && unit < 3; v = v * 0.001f, ++unit) ;

                value = v.ToString("n2") + " " + unitStrings[unit];

                return value;
            }
            catch
            {
                Console.WriteLine("convertInkToString(\"" + volume + "\") exception caught");
                return "n/a";
            }
        }

        /// <summary>
        /// Reverses the ink formatting to nanolitres. Commas become dots, the text is split at
        /// spaces, and the number is multiplied by the factor for its unit. Example: "1,234.56 ml"
        /// becomes "1234.56", times 1000000, giving 1234560000. An unknown unit leaves the factor
        /// at 0, so the result is 0. Errors are logged and also give 0.
        /// </summary>
        public static Int64 convertInkBack(string value)
        {
            Int64 volume;
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    return 0;
                }
                value = value.Replace(',', '.');
                string[] temp = value.Split(' ');
                // Strips everything except digits and dots, so a sign or unit attached to the
                // number is dropped. Only the last dot is the decimal point ("n2" always ends with
                // two decimals); the ones before it were group separators.
                temp[0] = Regex.Replace(temp[0], @"[^0-9.]", "");
                temp[0] = Regex.Replace(temp[0], @"\.(?=.*\.)", "");

                int factor = 0;
                // temp[1] is the unit. Text with no space makes this index throw, and the catch
                // below returns 0.
                switch (temp[1].Trim()) {
                    case "nl": // nanoliter
                        factor = 1;
                        break;
                    case "ul": // microliter
                        factor = 1000;
                        break;
                    case "ml": // milliliter
                        factor = 1000000;
                        break;
                    case "l": // liter
                        factor = 1000000000;
                        break;
                }

                // The number is parsed with the invariant culture, which is why commas were turned
                // into dots first.
                volume = Convert.ToInt64(Convert.ToDouble(temp[0], CultureInfo.InvariantCulture) * factor);
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in convertInkBack,  ex:" + ex.ToString());
                volume = 0;
            }
            return volume;
        }

        /// <summary>
        /// Takes a length in inches. Metric output converts to centimetres and switches to metres
        /// above 100 cm, with up to two decimals; otherwise it prints whole inches. Example: 50
        /// gives 127 cm and so "1.27 m", 30 gives "76 cm", and 30 without metric gives 30". Null or
        /// empty gives 0" whatever metric is.
        /// </summary>
        public static string convertLength(string length, bool metric)
        {
            if (length == null || length == "")
            {
                return "0\"";
            }

            // Parsing uses the current culture, so the stored number has to be in that culture's
            // format. A non-numeric value throws out of this method.
            double l = Convert.ToDouble(length.Trim());

            if (metric)
            {
                l = l * 2.54;
                if (l > 100)
                {
                    l *= 0.01;
                    length = l.ToString("0.##") + " m";
                }
                else
                {
                    length = l.ToString("n0") + " cm";
                }

                return length;
            }

            length = l.ToString("n0") + "\"";
            return length;
        }
        /// <summary>
        /// Turns a convertArea string back into square millimetres. Square inches are multiplied by
        /// 25.4×25.4, cm² by 100, and anything else is taken as m² and multiplied by 1000000.
        /// Example: "1.29 m²" gives 1290000, and "3,500 cm²" becomes "3.500", then 3500, then
        /// 350000. Errors are logged and give 0.
        /// </summary>
        public static double convertAreaBack(string area)
        {
            try
            {
                if (string.IsNullOrEmpty(area))
                {
                    return 0;
                }
                area = area.Replace(',', '.');
                if (area.Contains("\""))
                {
                    string[] temp = area.Split(' ');
                    return Convert.ToDouble(temp[0], CultureInfo.InvariantCulture) * 25.4 * 25.4;
                }
                else if (area.Contains("cm"))
                {
                    // cm² are written without decimals ("n0"), so each separator groups thousands.
                    string[] temp = area.Split(' ');
                    return Convert.ToDouble(temp[0].Replace(".", ""), CultureInfo.InvariantCulture) * 100;


                }
                else
                {
                    string[] temp = area.Split(' ');
                    return Convert.ToDouble(temp[0], CultureInfo.InvariantCulture) * 1000000;
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in convertAreaBack ex: " + ex.ToString());
            }
            return 0;
        }
        /// <summary>
        /// Turns a convertLength string back into millimetres: inches times 25.4, cm times 10,
        /// otherwise metres times 1000. The cm branch does not need to remove separators, because
        /// convertLength uses cm only up to 100. Example: "1.27 m" gives 1270, and "76 cm" gives
        /// 760.
        /// </summary>
        public static double convertLengthBack(string length)
        {
            try
            {
                if (string.IsNullOrEmpty(length))
                {
                    return 0;
                }
                length = length.Replace(',', '.');
                if (length.Contains("\""))
                {
                    string[] temp = length.Split(' ');
                    return Convert.ToDouble(temp[0], CultureInfo.InvariantCulture) * 25.4;
                }
                if (length.Contains("cm"))
                {
                    string[] temp = length.Split(' ');
                    return Convert.ToDouble(temp[0], CultureInfo.InvariantCulture) * 10;

                }
                else
                {
                    string[] temp = length.Split(' ');
                    return Convert.ToDouble(temp[0], CultureInfo.InvariantCulture) * 1000;
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in convertLengthBack ex: " + ex.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Takes square inches. Metric output multiplies by 6.4516 to get cm² and switches to m²
        /// above 10000 cm². Example: 2000 gives 12903.2 cm² and so "1.29 m²", while 500 gives
        /// 3225.8 and "3,226 cm²", with grouping from the current culture. Null or empty gives 0"².
        /// </summary>
        public static string convertArea(string area, bool metric)
        {
            if (area == null || area == "")
            {
                return "0\"²";
            }

            double l = Convert.ToDouble(area.Trim());

            if (metric)
            {
                l = l * 6.4516;
                if (l > 10000)
                {
                    l *= 0.0001;
                    area = l.ToString("0.##") + " m²";
                }
                else
                {
                    area = l.ToString("n0") + " cm²";
                }

                return area;
            }

            area = l.ToString("n0") + "\"²";
            return area;
        }

        /// <summary>
        /// Null or empty gives 0. Text that is not an integer, such as "12.5", gives -1. A number
        /// outside the Int64 range raises OverflowException, which is not caught here.
        /// </summary>
        public static Int64 dbStringToInt(string str)
        {
            if (str == "" || str == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt64(str.Trim());
            }
            catch (FormatException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Any stored value other than "0", including an empty one, reads as roll-to-roll on.
        /// </summary>
        public static bool getRollToRollMode()
        {
            string mode = GetParameter("Roll2RollMode").Trim();
            if (mode.Equals("0")) return false;
            return true;
        }

        /// <summary>
        /// Stores 1 or 0 and returns the value read back, so the result reflects what the database
        /// now holds.
        /// </summary>
        public static bool setRollToRollMode(bool mode)
        {
            if (mode == true)
            {
                SetParameter("Roll2RollMode", 1);
            }
            else
            {
                SetParameter("Roll2RollMode", 0);
            }
            return getRollToRollMode();
        }

        /// <summary>
        /// Creates the tblParameters row first, typed Number with an empty value, so the wrapper's
        /// SetParameter has a row to write to. Both overloads do this.
        /// </summary>
        public static bool SetParameter(string parameterName, int parameterValue)
        {
            CreateParameterIfNotExist(parameterName);
            return db.SetParameter(parameterName, parameterValue);
        }
        public static bool SetParameter(string parameterName, string parameterValue)
        {
            CreateParameterIfNotExist(parameterName);
            return db.SetParameter(parameterName, parameterValue);
        }
        /// <summary>
        /// Same create-then-set order for any table. The table name goes into the existence query
        /// without quotes.
        /// </summary>
        public static bool SetAbstractParameter(string tblName, string parameterName, string where, string what, string parameterValue, string parameterType)
        {
            CreateParameterIfNotExist(parameterName, parameterType, tblName);
            return db.SetAbstractParameters(tblName, parameterName, where, what, parameterValue);
        }

        public static bool DeleteRow(string tblName, string where)
        {
            return db.Delete(tblName, where);
        }

        public static string GetParameter(string parameterName)
        {
            return db.GetParameter(parameterName);
        }
        public static DataTable GetAbstractParameter(string tblName, string parameterNames, string where = "")
        {
            return db.GetAbstractParameters(tblName, parameterNames, where);
        }

        public static bool InsertInto(string tblName, Dictionary<string, string> data)
        {
            bool ret = false;
            try
            {
                ret = db.Insert(tblName, data);
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            return ret;
        }

        public static int getLastKey(string tblName)
        {
            return db.GetLastKey(tblName);
        }

        public static bool checkIfTableExists(string tableName)
        {
            string sqlStr = "";

            // The table name is quote-escaped because here it sits inside a literal. An empty
            // scalar means no such table exists, and any other result means it does.
            sqlStr = db.ExecuteScalar("SELECT * FROM sqlite_master WHERE name ='" + EscapeSqlLiteral(tableName) + "' and type='table'");

            if (sqlStr == "")
                return false;
            else
                return true;
        }


        /// <summary>
        /// Inserts the parameter only when count(*) returns the text "0". The result is true only
        /// when a row was inserted now, so false means either the row already existed or the insert
        /// failed.
        /// </summary>
        public static bool CreateParameterIfNotExist(string parameterName)
        {
            bool ret = false;
            string sqlStr = "";
            Dictionary<string, string> data = new Dictionary<string, string>();

            sqlStr = db.ExecuteScalar("select count(*) from tblParameters where ParameterName = '" + EscapeSqlLiteral(parameterName) + "'");
            if (sqlStr == "0")
            {
                data.Add("ParameterName", parameterName);
                data.Add("ParameterType", "Number");
                data.Add("ParameterValue", "");

                try
                {
                    ret = db.Insert("tblParameters", data);
                }
                catch (Exception e)
                {
                    log.Error(e.ToString());
                }
            }
            return ret;
        }

        /// <summary>
        /// Same for any table, using the caller's type. tblName is inserted without quotes, and the
        /// table needs ParameterName, ParameterType and ParameterValue columns.
        /// </summary>
        public static bool CreateParameterIfNotExist(string parameterName, string parameterType, string tblName)
        {
            bool ret = false;
            string sqlStr = "";
            Dictionary<string, string> data = new Dictionary<string, string>();

            sqlStr = db.ExecuteScalar("select count(*) from " + tblName + " where ParameterName = '" + EscapeSqlLiteral(parameterName) + "'");
            if (sqlStr == "0")
            {
                data.Add("ParameterName", parameterName);
                data.Add("ParameterType", parameterType);
                data.Add("ParameterValue", "");

                try
                {
                    ret = db.Insert(tblName, data);
                }
                catch (Exception e)
                {
                    log.Error(e.ToString());
                }
            }
            return ret;
        }

        /// <summary>
        /// Stores the print head data reported by the engine controller in the Head table, matched
        /// by UniqueId. Three keys are removed and two are renamed to Serial and PowerOn; if
        /// "Serial#" or "Poweron(x5sec)" is missing, KeyNotFoundException is caught below and false
        /// is returned. On an update, Serial, ConfigurationDate, TotalInkUsage and UniqueId are
        /// dropped first. This keeps the first insert's values and the ink total maintained by
        /// addInkToHeadTotalInk.
        /// </summary>
        public static bool savePrintHeadInfo()
        {
            try
            {
                Dictionary<string, string> data;
                data = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPHData();
                if (data == null)
                    return false;
                data.Remove("Printhead");
                data.Remove("SWCompat");
                data.Remove("PartNumber");
                string s = data["Serial#"];
                data.Remove("Serial#");
                data.Add("Serial", s);
                s = data["Poweron(x5sec)"];
                data.Remove("Poweron(x5sec)");
                data.Add("PowerOn", s);
                data.Add("ConfigurationDate", HelperUtils.DateTimeToUnixTimeStamp(DateTime.Now).ToString());
                data.Add("TotalInkUsage", "0");
                // UniqueId must be present in the reported data. A missing key throws, and the
                // method returns false.
                s = db.ExecuteScalar("select ID from Head where UniqueId='" + EscapeSqlLiteral(data["UniqueId"]) + "'");
                if (string.IsNullOrEmpty(s))
                {
                    return db.Insert("Head", data);
                }
                else
                {
                    data.Remove("Serial");
                    data.Remove("ConfigurationDate");
                    data.Remove("TotalInkUsage");
                    data.Remove("UniqueId");
                    return db.Update("Head", data, "ID=\"" + s.Trim() + "\"");
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in savePrintHeadInfo,  ex:" + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Adds the consumption to TotalInkUsage of every Head row whose Serial equals the engine's
        /// current print head serial, using bound parameters. If no row matches, nothing changes
        /// and true is still returned. Errors give false.
        /// </summary>
        public static bool addInkToHeadTotalInk(Int64 inkConsumption)
        {
            try
            {
                string serial = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPrintheadSerialNumber().Trim();

                db.ExecuteNonQuery("update Head set TotalInkUsage = TotalInkUsage + @value where Serial = @Serial", new Dictionary<string, object> { { "@value", inkConsumption }, { "@Serial", serial } });
                return true;
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Error in addInkToHeadTotalInk,  ex:" + ex.ToString());
            }
            return false;

        }
        /// <summary>
        /// Writes one Statistics row for the current job. savePrintHeadInfo runs first so the Head
        /// row exists before addInkToHeadTotalInk adds to it. Image size is raster pixels divided
        /// by resolution, treated as inches and multiplied by 25.4 to give millimetres. Stitched
        /// jobs get Type 2, and all others get Type 1.
        /// </summary>
        public static bool saveCurrentJobData()
        {
            try
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                savePrintHeadInfo();
                if (CurrentJob.printJob.stitchedJob)
                {
                    dic.Add("Type", "2");
                }
                else
                {
                    dic.Add("Type", "1");
                }

                dic.Add("Media_type", MainController.PaperManager.getOperationMode().ToString());
                dic.Add("Roll2Roll", MainController.PaperManager.Roll2RollMode.ToString());
                dic.Add("PageCount", CurrentJob.jobLength.ToString());
                dic.Add("LastPrintedIndex", CurrentJob.lastPrintedLabelIndex.ToString());
                dic.Add("EndState", CurrentJob.state.ToString());
                float imageHeight = (float)CurrentJob.descriptor.Rastery / (float)CurrentJob.descriptor.Resy;
                float imageWidth = (float)CurrentJob.descriptor.Rasterx / (float)CurrentJob.descriptor.Resx;
                dic.Add("imageHeight", imageHeight.ToString("F2",System.Globalization.CultureInfo.InvariantCulture));
                dic.Add("imageWidth", imageWidth.ToString("F2",System.Globalization.CultureInfo.InvariantCulture));
                // Example: Rastery 1200 at Resy 600 and Rasterx 1800 at Resx 600 give 2.00 by
                // 3.00. With 10 labels printed, that is 50.8 mm by 76.2 mm times 10, so
                // PrintedArea is 38709.60, and totalLength below is 508.
                dic.Add("PrintedArea", ((imageWidth * 25.4) * (imageHeight * 25.4) * (float)CurrentJob.lastPrintedLabelIndex).ToString("F2",System.Globalization.CultureInfo.InvariantCulture));
                dic.Add("JobsIncluded", "1");
                dic.Add("PrintHead", CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPrintheadSerialNumber().Trim());
                dic.Add("PrintSpeed", CurrentJob.descriptor.PrintSpeed.ToString());
                // Ink is booked only when a starting drop count was recorded and the count rose.
                // Otherwise inkConsumption is "0" and the Head total stays unchanged.
                if (CurrentJob.inkDropCountBeforeJob != 0 &&  (CurrentJob.inkDropCountAfterJob - CurrentJob.inkDropCountBeforeJob) > 0)
                {
                    dic.Add("inkConsumption", (CurrentJob.inkDropCountAfterJob - CurrentJob.inkDropCountBeforeJob).ToString());
                    addInkToHeadTotalInk(CurrentJob.inkDropCountAfterJob - CurrentJob.inkDropCountBeforeJob);
                }
                else
                {
                    dic.Add("inkConsumption", "0");
                }
                // Unlike the other numbers here, totalLength is formatted in the current culture.
                dic.Add("totalLength", (((float)(CurrentJob.descriptor.Rastery) / (float)(CurrentJob.descriptor.Resy) * 25.4) * CurrentJob.lastPrintedLabelIndex).ToString());
                dic.Add("Timestamp", HelperUtils.DateTimeToUnixTimeStamp(System.DateTime.UtcNow).ToString());

                // A failed insert falls through to false. Exceptions anywhere above are logged and
                // also give false.
                if (db.Insert("Statistics", dic))
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                log.Error("Error in saveCurrentJobData, ex: " + ex.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Work queue of parameter objects that FlushDBQ drains. The static constructor creates it.
        /// </summary>
        public static Queue<object> DBQ;
        /// <summary>
        /// Lock that WriteToDBThread holds while flushing and waits on. A Pulse on it wakes the
        /// thread before its 15 second timeout.
        /// </summary>
        public static readonly Object signalQevent;
        /// <summary>
        /// FlushDBQ pulses this after each full drain of the queue, to wake any thread waiting on
        /// it.
        /// </summary>
        public static readonly Object signalEmptyQevent;

        /// <summary>
        /// Dequeues and writes items until the queue reports empty, so items added while it runs
        /// are handled in the same call.
        /// </summary>
        public static void FlushDBQ()
        {
            object DBItem;
            InsertStatusReportRowParameters p;
            InsertEventParameters p3;
            CheckPartReplacementParameters p4;
            CheckInkReplacementParameters p5;
            UpdateOneCounterParameters p6;
            while (DBQ.Count>0)
            {   
                DBItem = DBQ.Dequeue();
                // Items are matched by their full type name as a string, so renaming one of these
                // parameter classes or moving it out of the Liberty namespace makes its items fall
                // through every branch. An item of any other type is dequeued and dropped without
                // being written. An item that throws is logged and dropped, and the items queued
                // after it are still written.

                try
                {
                    if (DBItem.GetType().ToString().Equals("Liberty.InsertStatusReportRowParameters"))
                    {
                        p = (InsertStatusReportRowParameters)DBItem;
                        InsertStatusReportRow(p);
                    }
                    else if (DBItem.GetType().ToString().Equals("Liberty.InsertEventParameters"))
                    {
                        p3 = (InsertEventParameters)DBItem;
                        InsertEvent(p3);
                    }
                    else if (DBItem.GetType().ToString().Equals("Liberty.CheckPartReplacementParameters"))
                    {
                        p4 = (CheckPartReplacementParameters)DBItem;
                        CheckPartReplacement(p4);
                    }
                    else if (DBItem.GetType().ToString().Equals("Liberty.CheckInkReplacementParameters"))
                    {
                        p5 = (CheckInkReplacementParameters)DBItem;
                        CheckInkReplacement(p5);
                    }
                    else if (DBItem.GetType().ToString().Equals("Liberty.UpdateOneCounterParameters"))
                    {
                        p6 = (UpdateOneCounterParameters)DBItem;
                        UpdateOneCounter(p6);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error while writing a queued item to the database, ex: " + ex.ToString());
                }
            }
            
            // Monitor.Pulse requires owning the object's lock, hence the lock block around it.
            lock (signalEmptyQevent)
            {
                Monitor.Pulse(signalEmptyQevent);
            }
        }

        /// <summary>
        /// Thread body. While the runBacgroundThreads handle is set, checked without blocking, it
        /// flushes the queue and then waits up to 15 seconds on signalQevent. Monitor.Wait releases
        /// the lock while waiting, so another thread can lock signalQevent and pulse it to force an
        /// earlier flush. Once the handle is reset, the loop ends after the current wait, and an
        /// interrupt ends the thread.
        /// </summary>
        public static void WriteToDBThread()
        {
            try
            {
                while (BackgroundProcessManager.runBacgroundThreads.WaitOne(0))
                {
                    lock (signalQevent)
                    {
                        FlushDBQ();
                        Monitor.Wait(signalQevent, 15 * 1000);
                    }
                }
                log.Info("WriteToDBThread finished, exiting");
            }
            catch (ThreadInterruptedException)
            {
                // we clean up when we receive interrupt..
                log.Info("WriteToDB Thread successfully aborted");
            }
        }

        /// <summary>
        /// Brings the schema from the stored DBVersion and DBSubVersion up to at least the needed
        /// pair, one step per branch, and stores the reached pair at the end. A failing step
        /// returns the current v at once, before that final store. Because the subversion steps are
        /// separate if blocks, one pass can go from 1.0 through 1.1, 1.2 and 1.3 to 1.4. The return
        /// value is the major version only.
        /// </summary>
        public static int CheckAndUpdateDBVersion(int neededVersion, int neededSubVersion)
        {
            Console.WriteLine("CheckDBVersion(" + neededVersion + "." + neededSubVersion + ") started");
            string query;
            string val;
            int v, sv;
            try
            {
                val = GetParameter("DBVersion");
            }
            catch (System.FormatException)
            {
                val = "";
            }
            // A stored text containing "1.1" is replaced by the separate integer parameters 1 and
            // 1, which are then read back below.
            if (val.Contains("1.1"))
            {
                SetParameter("DBVersion", 1);
                SetParameter("DBSubVersion", 1);
                sv = 1;
                v = 1;
            }
            try
            {
                // A value that does not parse as an integer counts as version 0.
                v = Convert.ToInt32(GetParameter("DBVersion"));
            }
            catch (System.FormatException)
            {
                v = 0;
            }
            try
            {
                sv = Convert.ToInt32(GetParameter("DBSubVersion"));
            }
            catch (System.FormatException)
            {
                sv = 0;
                SetParameter("DBSubVersion", 0);
            }
            // Example: stored 1.4 with needed (1, 3) returns 1 without changes.
            if (v >= neededVersion && sv >= neededSubVersion)
                return v;
            while (v < neededVersion || sv < neededSubVersion)
            {
                log.Info("DB migration cycle started");
                // Step 0 to 1 first collects the Key of each cartridge's newest replacement row.
                // Then, in one transaction, it adds PartUniqueID to both per-part counter tables
                // and copies each row's ID from the tblPartReplacements row its PrintHeadKey or
                // PrintEngineKey points to. It also deletes those newest cartridge rows. An empty
                // or failed lookup leaves its value empty, and its delete is skipped.
                if (v == 0)
                {
                    string valC, valM, valY, valK1, valK2;
                    query = "select key from tblPartReplacements where PartName = 'InkC' order by Key desc limit 1";
                    try
                    {
                        valC = db.ExecuteScalar(query);
                    }
                    catch (Exception)
                    {
                        valC = "";
                    }
                    query = "select key from tblPartReplacements where PartName = 'InkM' order by Key desc limit 1";
                    try
                    {
                        valM = db.ExecuteScalar(query);
                    }
                    catch (Exception)
                    {
                        valM = "";
                    }
                    query = "select key from tblPartReplacements where PartName = 'InkY' order by Key desc limit 1";
                    try
                    {
                        valY = db.ExecuteScalar(query);
                    }
                    catch (Exception)
                    {
                        valY = "";
                    }
                    query = "select key from tblPartReplacements where PartName = 'InkK1' order by Key desc limit 1";
                    try
                    {
                        valK1 = db.ExecuteScalar(query);
                    }
                    catch (Exception)
                    {
                        valK1 = "";
                    }
                    query = "select key from tblPartReplacements where PartName = 'InkK2' order by Key desc limit 1";
                    try
                    {
                        valK2 = db.ExecuteScalar(query);
                    }
                    catch (Exception)
                    {
                        valK2 = "";
                    }

                    query = "BEGIN;";
                    query += " ALTER TABLE tblCountersByPrintHead ADD COLUMN [PartUniqueID] VARCHAR(50) NULL;";
                    query += " ALTER TABLE tblCountersByPrintEngine ADD COLUMN [PartUniqueID] VARCHAR(50) NULL;";
                    query += @" UPDATE tblCountersByPrintHead
                                SET
                                      PartUniqueID = (SELECT tblPartReplacements.PartUniqueID
                                                            FROM tblPartReplacements
                                                            WHERE tblPartReplacements.Key = tblCountersByPrintHead.PrintHeadKey)
                                WHERE
                                    EXISTS (
                                        SELECT *
                                        FROM tblPartReplacements
                                        WHERE tblPartReplacements.Key = tblCountersByPrintHead.PrintHeadKey
                                    );
                                ";
                    query += @"  UPDATE tblCountersByPrintEngine
                                SET
                                        PartUniqueID = (SELECT tblPartReplacements.PartUniqueID
                                                            FROM tblPartReplacements
                                                            WHERE tblPartReplacements.Key = tblCountersByPrintEngine.PrintEngineKey)
                                WHERE
                                    EXISTS (
                                        SELECT *
                                        FROM tblPartReplacements
                                        WHERE tblPartReplacements.Key = tblCountersByPrintEngine.PrintEngineKey
                                    );
                                ";
                    if (valC != "")
                    {
                        query += "DELETE FROM tblPartReplacements WHERE key=" + valC + ";";
                    }
                    if (valM != "")
                    {
                        query += "DELETE FROM tblPartReplacements WHERE key=" + valM + ";";
                    }
                    if (valY != "")
                    {
                        query += "DELETE FROM tblPartReplacements WHERE key=" + valY + ";";
                    }
                    if (valK1 != "")
                    {
                        query += "DELETE FROM tblPartReplacements WHERE key=" + valK1 + ";";
                    }
                    if (valK2 != "")
                    {
                        query += "DELETE FROM tblPartReplacements WHERE key=" + valK2 + ";";
                    }

                    query += " COMMIT;";
                    try
                    {
                        db.ExecuteNonQuery(query);
                        // Only v moves here; sv keeps the value read earlier, so with sv 0 the
                        // next pass runs the 1.0 to 1.1 step.
                        v += 1;
                        log.Debug("DB migration 0->1 succesfully done");
                    }
                    catch (Exception e)
                    {
                        log.Debug("DB migration 0->1 FAILED", e);
                        return v;
                    }
                }
                else if (v == 1 && sv == 0)
                {
                    // Step 1.0 to 1.1 creates tblPaperProfiles and its three parameters only when
                    // the table is absent; otherwise sv simply moves to 1. The parameters are
                    // created and set before CREATE TABLE runs, so they remain even if that
                    // statement fails.
                    bool exists = checkIfTableExists("tblPaperProfiles");
                    if (!exists)
                    {
                        query = "CREATE TABLE tblPaperProfiles (ID INTEGER DEFAULT '1' NOT NULL PRIMARY KEY, Name text  NOT NULL, Date text  NOT NULL, DataObject text  NOT NULL)";
                        CreateParameterIfNotExist("loadedProfileName");
                        CreateParameterIfNotExist("labalGapValue");
                        CreateParameterIfNotExist("blackmarkValue");
                        SetParameter("labalGapValue", 7);
                        SetParameter("blackmarkValue", 50);

                        try
                        {
                            db.ExecuteNonQuery(query);
                            v = 1;
                            sv = 1;
                            log.Debug("DB successfully updated to 1.1");
                        }
                        catch (Exception e)
                        {
                            log.Debug("DB update with PaperProfiles failed!", e);
                            return v;
                        }
                    }
                    sv = 1;
                }
                if (sv == 1)
                {
                    // Step 1.1 to 1.2 creates tblWarranty when it is absent and then sets
                    // KWS_enabled to 1. With that value, InvalidatePrintheadWarranty records
                    // nothing unless sure is passed. An existing table skips both.
                    bool exists = checkIfTableExists("tblWarranty");
                    if (!exists)
                    {
                        query = "CREATE TABLE IF NOT EXISTS tblWarranty (ID INTEGER DEFAULT '1' NOT NULL PRIMARY KEY, PartName text  NOT NULL, PartUniqueID text  NOT NULL, PartSerial text, Date INTEGER  NOT NULL, Notes text)";
                        try
                        {
                            db.ExecuteNonQuery(query);
                            v = 1;
                            log.Debug("DB successfully updated to 1.2");
                            sv = 2;
                            SetParameter("KWS_enabled", 1);
                        }
                        catch (Exception e)
                        {
                            log.Debug("DB update with Warranty table failed!", e);
                            return v;
                        }
                    }
                    sv = 2;
                }
                // Step 1.2 to 1.3 creates the Statistics table that saveCurrentJobData writes to.
                // IF NOT EXISTS lets the step run on a database that already has the table.
                if (sv == 2)
                {
                    query = "CREATE TABLE IF NOT EXISTS Statistics (ID INTEGER DEFAULT '1' NOT NULL PRIMARY KEY, Type INTEGER  NOT NULL, Roll2Roll text NULL, Media_type text, PageCount INTEGER NOT NULL, LastPrintedIndex INTEGER, [JobsIncluded] INTEGER NULL , EndState Text, imageHeight FLOAT , imageWidth FLOAT , PrintedArea FLOAT NULL , totalLength FLOAT, inkConsumption INTEGER, Filename Text, PrintHead Text,  Timestamp INTEGER NOT NULL, Notes text)";
                    try
                    {
                        db.ExecuteNonQuery(query);
                        v = 1;
                        log.Debug("DB successfully updated to 1.3");
                    }
                    catch (Exception e)
                    {
                        log.Debug("DB update to 1.3 failed!", e);
                        return v;
                    }
                    sv = 3;
                }
                // Step 1.3 to 1.4 adds the PrintSpeed column that saveCurrentJobData fills and
                // creates the Head table used by savePrintHeadInfo and addInkToHeadTotalInk.
                if (sv == 3)
                {
                    try
                    {
                        query = " ALTER TABLE Statistics ADD COLUMN [PrintSpeed] INTEGER NULL;";
                        db.ExecuteNonQuery(query);
                        query = "CREATE TABLE IF NOT EXISTS Head (ID INTEGER DEFAULT '1' NOT NULL PRIMARY KEY,  UniqueId text , Serial text not null, ConfigurationDate INTEGER NOT NULL, TotalInkUsage INTEGER, ReinsertionCount INTEGER, PrimingCount INTERGER, PowerOn INTEGER)";
                        db.ExecuteNonQuery(query);
                        v = 1;
                        log.Debug("DB successfully updated to 1.4");
                    }
                    catch (Exception e)
                    {
                        log.Debug("DB update to 1.4 failed!", e);
                        return v;
                    }
                    sv = 4;
                }
            }

            // Both parameters are written only after the loop ends, each through SetParameter,
            // which first creates the row if needed.
            SetParameter("DBVersion", v);
            SetParameter("DBSubVersion", sv);
            return v;
        }

        /// <summary>
        /// Adds a tblWarranty row voiding the current print head's warranty. Unless sure is true,
        /// nothing happens while KWS_enabled contains "1". It also does nothing when the engine is
        /// not connected, when the engine's current state is 0, or when the serial read back is
        /// empty or contains the communicator's timeout text. A given reason replaces the default
        /// note, and Date is the value HelperUtils computes from the current UTC time.
        /// </summary>
        public static void InvalidatePrintheadWarranty(bool sure = false, string reason = null)
        {
            if (!sure && GetParameter("KWS_enabled").Contains("1"))
                return;

            string notes = "PrintHead Warranty Voided because KSW is disabled!";
            if (reason != null)
                notes = reason;

            if (!ConfigFileHandler.connectToEngine || MainController.EngineStatus.StateMachine.SMEngineStateInfo.getCurrentState() == 0)
                return;

            string serial = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPrintheadSerialNumber().Trim();
            if (string.IsNullOrEmpty(serial) || serial.Contains(Communicator.Communicator.TimeoutMessage))
                return;

            InsertInto("tblWarranty", new Dictionary<string, string>
            {
                { "PartName", "PrintHead" },
                { "PartUniqueID", serial },
                { "Date", HelperUtils.DateTimeToUnixTimeStamp(DateTime.UtcNow).ToString() },
                { "Notes", notes }
            });
        }
    }
}
