using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Liberty;
using Xunit;

// Applicator line protocol and database logging. Under Mono the protocol runs up to
// StringToCommand: relayCommand refers to Window1 and the controller's constructor calls
// pickConnection (MetroMessageBox). The logging runs from the DB write thread down.
public class ApplicatorAndLoggingTests
{
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    public ApplicatorAndLoggingTests()
    {
        TestEnvironment.Use();
        SQLiteLogHandler.CheckAndUpdateDBVersion(1, 4);
    }

    private static string Q(string sql, params object[] values) => TestEnvironment.Sql(sql, values);

    [Theory]
    [InlineData("start\r", "START")]
    [InlineData(" STOP ", "STOP")]
    [InlineData("Cancel", "CANCEL")]
    [InlineData("FEED", "FEED")]
    [InlineData("UNFEED", "UNFEED")]
    [InlineData("status", "STATUS")]
    [InlineData("SPIT", "SPIT")]
    [InlineData("REMOVE_SPIT", "REMOVE_SPIT")]
    [InlineData("CUT", "CUT")]
    [InlineData("CLEAR_ALL_JOBS", "CLEAR_ALL_JOBS")]
    [InlineData("PRINT", "UNKNOWN")]
    public void ApplicatorLineBecomesItsCommand(string line, string command)
    {
        Type controller = typeof(SQLiteLogHandler).Assembly.GetType("Liberty.ApplicatorController");
        Assert.Equal(command, controller.GetMethod("StringToCommand").Invoke(null, new object[] { line }).ToString());
    }

    // Queues items as the producers do (under signalQevent, then Pulse) and waits for the writer's
    // "queue empty" pulse; start, if given, starts the writer.
    private static void Flush(Action start, params object[] items)
    {
        lock (SQLiteLogHandler.signalEmptyQevent)
        {
            lock (SQLiteLogHandler.signalQevent)
            {
                Array.ForEach(items, SQLiteLogHandler.DBQ.Enqueue);
                Monitor.Pulse(SQLiteLogHandler.signalQevent);
            }
            start?.Invoke();
            Assert.True(Monitor.Wait(SQLiteLogHandler.signalEmptyQevent, 5000));
        }
    }

    private static long[,] Ink(long baseValue, int step)
    {
        long[,] cmykk = new long[5, 3];
        for (int i = 0; i < 5; i++)
            for (int j = 0; j < 3; j++)
                cmykk[i, j] = baseValue + 100 * i + 10 * j + step * (i + 1) * (j + 1);
        return cmykk;
    }

    private const string Job = "select InkTotal_P||' '||InkTotal_M||' '||InkTotal_O||' '||PrintedLength||' '||LabelsPrinted||' '||PrintedArea";
    private const string Counters = Job + "||' '||NumberOfJobs||' '||NumberOfCuts from ";

    [Fact]
    public void DBWriteThreadWritesEventsPartsAndJobCounters()
    {
        string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        string engine = "E" + id, head = "H" + id, at12 = " where PartUniqueID = @0 and PrintingSpeed = 12";
        string engineRow = Counters + "tblCountersByPrintEngine" + at12, headRow = Counters + "tblCountersByPrintHead" + at12;
        // Readings above every stored one, so each column's job consumption is exactly its step.
        long b = 1000 + Convert.ToInt64(Q("select max(max(InkC_P,InkM_P,InkY_P,InkK1_P,InkK2_P,InkC_M,InkM_M,InkY_M,InkK1_M,InkK2_M,"
            + "InkC_O,InkM_O,InkY_O,InkK1_O,InkK2_O)) from tblCountersLastJob"));
        FieldInfo threadField = typeof(BackgroundProcessManager).GetField("DBWriteThread", Any);
        MethodInfo start = typeof(BackgroundProcessManager).GetMethod("StartDBWriteThread", Any);
        try
        {
            // Job start (MainController): parts, then the start report.
            Flush(() => start.Invoke(BackgroundProcessManager.Instance, null),
                new CheckPartReplacementParameters(SQLiteLogHandler.KEY_PRINTENGINE, engine),
                new CheckPartReplacementParameters(SQLiteLogHandler.KEY_PRINTHEAD, " " + head + " "),
                new InsertStatusReportRowParameters(Ink(b, 0), SQLiteLogHandler.KEY_JOB_STARTED, 12));
            Assert.Equal("3 3", Q("select count(*) from tblCountersByPrintEngine where PartUniqueID = @0", engine)
                + " " + Q("select count(*) from tblCountersByPrintHead where PartUniqueID = @0", head));
            Assert.Equal("0 0 0 0 0 0", Q(Job + " from tblCountersLastJob where Key = 4"));
            string engineAtStart = Q(engineRow, engine), headAtStart = Q(headRow, head), totalAtStart = Q(Counters + "tblCountersTotal");
            string lastEvent = Q("select ifnull(max(Key), 0) from tblEvent");

            // Job end (Window1.saveStatisticalDataToDBCore); the same engine reported again adds nothing.
            Flush(null,
                new InsertEventParameters(SQLiteLogHandler.EVENTID.JOB_PRINTED, "Job Printed"),
                new InsertStatusReportRowParameters(Ink(b, 1), SQLiteLogHandler.KEY_JOB_FINISHED, 12, "25.5", "3", "40.25"),
                new UpdateOneCounterParameters("NumberOfCuts", "17", "12"),
                new CheckPartReplacementParameters(SQLiteLogHandler.KEY_PRINTENGINE, engine),
                new CheckInkReplacementParameters(SQLiteLogHandler.KEY_INK_C, "C" + id, Ink(7, 0)));

            Assert.Equal("102 Job Printed", Q("select EventType||' '||EventDesc from tblEvent where Key > @0", long.Parse(lastEvent)));
            Assert.Equal("15 30 45 25.5 3 40.25", Q(Job + " from tblCountersLastJob where Key = 4"));
            Assert.Equal("1 15 40.25", Q("select InkC_P||' '||InkK2_O||' '||PrintedArea from tblCountersLastJob where Key = 3"));
            Assert.Equal("7 17 27 " + id, Q("select InkC_P||' '||InkC_M||' '||InkC_O from tblCountersLastJob where Key = 2") + " "
                + Q("select substr(PartUniqueID, 2) from tblPartReplacements where PartName = 'InkC' order by Key desc limit 1"));
            Assert.Equal("1 " + head, Q("select count(*) from tblPartReplacements where PartUniqueID = @0", engine) + " "
                + Q("select PartUniqueID from tblPartReplacements where PartName = 'PrintHead' order by Key desc limit 1"));

            // Engine, head and overall rows: the job's ink, length, labels and area are added; cuts are
            // set on the engine and overall rows.
            Assert.Equal(AddJob(engineAtStart, 17), N(Q(engineRow, engine)));
            Assert.Equal(AddJob(headAtStart, null), N(Q(headRow, head)));
            Assert.Equal(AddJob(totalAtStart, 17), N(Q(Counters + "tblCountersTotal")));

            // A report without a job status throws in the writer; the event queued after it is still written.
            Flush(null, new InsertStatusReportRowParameters(Ink(b, 1), null, 12), new InsertEventParameters(SQLiteLogHandler.EVENTID.JOB_PRINTED, id));
            Assert.Equal(id, Q("select EventDesc from tblEvent order by Key desc limit 1"));
        }

        finally
        {
            Thread writer = (Thread)threadField.GetValue(null);
            if (writer != null)
            {
                writer.Interrupt();
                Assert.True(writer.Join(5000));
            }
        }
    }

    private static double[] N(string row) => row.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

    // A Counters row after the job end above: ink, length, labels and area added, cuts set.
    private static double[] AddJob(string row, double? cuts)
    {
        double[] add = { 15, 30, 45, 25.5, 3, 40.25, 0 };
        return N(row).Select((v, i) => i < 7 ? v + add[i] : cuts ?? v).ToArray();
    }

    [Fact]
    public void MaintenanceFoldsStatisticsOlderThan40DaysIntoOneRowEvery40Days()
    {
        long old = HelperUtils.DateTimeToUnixTimeStamp(DateTime.UtcNow.AddDays(-50)), now = HelperUtils.DateTimeToUnixTimeStamp(DateTime.UtcNow);
        string columns = "insert into Statistics (Type, PageCount, LastPrintedIndex, totalLength, inkConsumption, PrintedArea, JobsIncluded, Timestamp) values ";
        MethodInfo maintain = typeof(BackgroundProcessManager).GetMethod("maintainJobData", Any);
        string lastMaintenance = SQLiteLogHandler.GetParameter("LastDBMaintenance");
        try
        {
            SQLiteLogHandler.SetParameter("LastDBMaintenance", DateTime.UtcNow.AddDays(-41).ToShortDateString());
            Q(columns + "(1, 4, 3, 10.5, 100, 20.5, 1, @0), (2, 6, 5, 2.5, 50, 4.5, 1, @0), (1, 9, 9, 1, 1, 1, 1, @1)", old, now);
            int before = Convert.ToInt32(Q("select count(*) from Statistics"));

            maintain.Invoke(BackgroundProcessManager.Instance, null);
            Assert.Equal("2 10 8 13.0 150 25.0 False", Q("select JobsIncluded||' '||PageCount||' '||LastPrintedIndex||' '||totalLength||' '||inkConsumption||' '||PrintedArea||' '||Roll2Roll"
                + " from Statistics where Type = 3 order by ID desc limit 1"));
            Assert.Equal("0 " + (before - 1), Q("select count(*) from Statistics where Type < 3 and Timestamp < @0", old + 60) + " " + Q("select count(*) from Statistics"));
            Assert.Equal(DateTime.UtcNow.ToShortDateString(), SQLiteLogHandler.GetParameter("LastDBMaintenance"));

            // The next run within 40 days leaves old rows alone.
            Q(columns + "(1, 4, 3, 10.5, 100, 20.5, 1, @0)", old);
            maintain.Invoke(BackgroundProcessManager.Instance, null);
            Assert.Equal("1", Q("select count(*) from Statistics where Type < 3 and Timestamp < @0", old + 60));
        }
        finally
        {
            SQLiteLogHandler.SetParameter("LastDBMaintenance", lastMaintenance);
        }
    }
}
