using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Communicator;
using Liberty;
using Xunit;

/// <summary>
/// Print path and engine events. Under Mono neither chain runs whole: the actions of
/// the job and engine state machines (both FireConsequentJobQueueProcess), PrintSteps.doJobEndTasks
/// and sendToEngine, and EventMonitorLogic reference WPF types and cannot be compiled. The tests drive
/// the parts below them; the engine's command port is a fake on 127.0.0.1:7359 that answers queries.
/// (In simulator mode doJobEndTasks returns at once, MC:4371, so a simulated job records nothing.)
/// </summary>
public class PrintPathTests : IDisposable
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Assembly Lib = typeof(ConfigFileHandler).Assembly;
    static readonly Type NSOT = Lib.GetType("Liberty.CyvoFen.NSControllerOneThread");
    static readonly FieldInfo OpMode = typeof(MainController.PaperManager).GetField("_currentOpMode", All);
    static readonly Regex Query = new Regex("^_execute ([0-9a-f]{32}) (.*)$");

    readonly Dictionary<string, string> answers = new Dictionary<string, string>();
    readonly TcpListener engine = new TcpListener(IPAddress.Loopback, 7359);
    readonly CommunicationController controller;
    readonly object savedInstance = NSOT.GetField("instance", All).GetValue(null);
    readonly bool savedConnect = ConfigFileHandler.connectToEngine, savedQA = ConfigFileHandler.hasQA;
    readonly string savedAddress = ConfigFileHandler.NS_IP_Address;
    readonly object savedOpMode = OpMode.GetValue(null);
    readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);

    public PrintPathTests()
    {
        TestEnvironment.Use();
        SQLiteLogHandler.CheckAndUpdateDBVersion(1, 4);   // PrinterInit.CheckDB
        engine.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        for (int i = 0; ; i++)
        {
            try { engine.Start(); break; }
            catch (SocketException) when (i < 20) { Thread.Sleep(250); }
        }
        new Thread(Serve) { IsBackground = true }.Start();
        ConfigFileHandler.NS_IP_Address = "127.0.0.1";
        ConfigFileHandler.connectToEngine = true;
        ConfigFileHandler.hasQA = true;
        // NSControllerOneThread's constructor shows WPF panels: the instance is made without it and
        // joined to the engine as the constructor does (NSOT:1281-1286).
        object nsot = FormatterServices.GetUninitializedObject(NSOT);
        EngineLogger log = new EngineLogger();
        controller = new CommunicationController(new CyvoFenCommunicator(new TCP_Client(log, "127.0.0.1", 7359, 500), log), log);
        NSOT.GetField("communicationController").SetValue(nsot, controller);
        NSOT.GetField("instance", All).SetValue(null, nsot);
    }

    public void Dispose()
    {
        NSOT.GetField("instance", All).SetValue(null, savedInstance);
        OpMode.SetValue(null, savedOpMode);
        controller.Stop();
        engine.Stop();
        ConfigFileHandler.NS_IP_Address = savedAddress;
        ConfigFileHandler.connectToEngine = savedConnect;
        ConfigFileHandler.hasQA = savedQA;
        CurrentJob.printJob = null;
        CurrentJob.descriptor = null;
        CurrentJob.jobLength = 0;
        CurrentJob.StartOfSeparateCopy();
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                TcpClient c = engine.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        StreamReader r = new StreamReader(c.GetStream());
                        for (string line; (line = r.ReadLine()) != null;)
                        {
                            Match m = Query.Match(line);
                            string answer;
                            if (m.Success && answers.TryGetValue(m.Groups[2].Value, out answer))
                            {
                                byte[] b = Encoding.UTF8.GetBytes("<<<" + answer + ">>>@" + m.Groups[1].Value + "@\n");
                                c.GetStream().Write(b, 0, b.Length);
                            }
                        }
                    }
                    catch (Exception) { }
                    c.Close();
                }) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    static object Call(object o, string name) => o.GetType().GetMethod(name, All).Invoke(o, null);
    static DataRow Row(string sql) => SQLiteLogHandler.fnGetDataTable(sql).Rows[0];

    static void Item(List<byte> b, int size, int type, int items)
    {
        foreach (int v in new[] { size, type, items }) b.AddRange(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        b.AddRange(new byte[] { 0, 0, (byte)'Z', (byte)'Z' });
    }

    /// <summary>A ZJ stream of pages 2 x 1.5 inches at 600 dpi (ZJ_ATTR ids as ZJParser reads them).</summary>
    static string ZjFile(int pages)
    {
        List<byte> b = new List<byte>(Encoding.ASCII.GetBytes("JZJZ"));
        Item(b, 16, 0, 0);
        int[,] items = { { 8, 600 }, { 9, 600 }, { 12, 1200 }, { 13, 900 }, { 4, 1 } };
        for (int p = 0; p < pages; p++)
        {
            Item(b, 16 + 12 * 5, 2, 5);
            for (int i = 0; i < 5; i++)
            {
                b.AddRange(new byte[] { 0, 0, 0, 12, 0, (byte)items[i, 0], 0, 0 });
                b.AddRange(new[] { (byte)(items[i, 1] >> 24), (byte)(items[i, 1] >> 16), (byte)(items[i, 1] >> 8), (byte)items[i, 1] });
            }
            Item(b, 16, 3, 0);
        }
        Item(b, 16, 1, 0);
        string file = Path.Combine(TestEnvironment.Folder, Guid.NewGuid().ToString("N") + ".prn");
        File.WriteAllBytes(file, b.ToArray());
        return file;
    }

    [Fact]
    public void PrintedJobIsQueuedAndItsEndIsSavedWithItsInkAddedToThePrinthead()
    {
        answers["ph_qa"] = "\n Serial# : PH-" + id + "\n Unique Id : U-" + id + "\n Poweron(x5sec) : 7\n";
        // Start-up sets the media (PaperManager.loadPaperHandlingData, MC:1697), which shows it on the GUI.
        OpMode.SetValue(null, MainController.PaperManager.OpMode.Label);
        MainController controller = (MainController)FormatterServices.GetUninitializedObject(typeof(MainController));
        typeof(MainController).GetField("printProcessor", All).SetValue(controller, new PrintProcessor());   // MC:104
        PrintJob job = new PrintJob(ZjFile(3));
        controller.print(job);

        // The job machine's Dequeue action (MC:3077-3093) takes the job from the queue and makes it current.
        object queue = Lib.GetType("Liberty.PrintQueue").GetProperty("Instance").GetValue(null);
        Assert.Same(job, ((Queue<PrintJob>)queue.GetType().GetField("jobQueue").GetValue(queue)).Dequeue());
        CurrentJob.SetCurrentJob(job);
        // Ink baseline at WentPrinting, three page ends from the event monitor, ink after the job in doJobEndTasks.
        CurrentJob.inkDropCountBeforeJob = 1000000;
        CurrentJob.lastPrintedLabelIndex = 3;
        // The main window's progress fields (GUIInterface) follow the job's printed labels.
        Assert.Equal("3 / 3 0", GUIInterface.Instance.labelsPrinted + " " + GUIInterface.Instance.remainingLabelCount);
        CurrentJob.inkDropCountAfterJob = 1300000;
        string Head = "select Serial||' '||PowerOn||' '||TotalInkUsage from Head where UniqueId = @0";
        Assert.True(SQLiteLogHandler.saveCurrentJobData());

        DataRow job1 = Row("select * from Statistics order by ID desc limit 1");
        Assert.Equal("1 Label 3 3 2 1.5 5806.44 114.3 300000 PH-" + id + " 12", string.Join(" ", job1["Type"], job1["Media_type"], job1["PageCount"], job1["LastPrintedIndex"],
            job1["imageWidth"], job1["imageHeight"], job1["PrintedArea"], Math.Round((double)job1["totalLength"], 2), job1["inkConsumption"], job1["PrintHead"], job1["PrintSpeed"]));
        Assert.Equal("PH-" + id + " 7 300000", TestEnvironment.Sql(Head, "U-" + id));

        // The same job stopped before its first page: no ink baseline, so "0" and the head total is kept;
        // the known head is updated, not added again.
        CurrentJob.SetCurrentJob(job);
        Assert.True(SQLiteLogHandler.saveCurrentJobData());
        DataRow job2 = Row("select * from Statistics order by ID desc limit 1");
        Assert.Equal("0 0 0", string.Join(" ", job2["LastPrintedIndex"], job2["PrintedArea"], job2["inkConsumption"]));
        Assert.Equal("PH-" + id + " 7 300000", TestEnvironment.Sql(Head, "U-" + id));
        Assert.Equal("1", TestEnvironment.Sql("select count(*) from Head where UniqueId = @0", "U-" + id));
        job.Dispose();
    }

    [Fact]
    public void InsertedInkTanksGoThroughTheDatabaseQueueAndAreRecordedOnce()
    {
        answers["cm_stats"] = "{C 11 12 13 14} {M 21 22 23 24} {Y 31 32 33 34} {K1 41 42 43 44} {K2 51 52 53 54}";
        string[] colours = { "Cyan", "Magenta", "Yellow", "Black1", "Black2" };
        string[] parts = { SQLiteLogHandler.KEY_INK_C, SQLiteLogHandler.KEY_INK_M, SQLiteLogHandler.KEY_INK_Y, SQLiteLogHandler.KEY_INK_K1, SQLiteLogHandler.KEY_INK_K2 };
        answers["ids_qa"] = "";
        foreach (string colour in colours) answers["ids_qa"] += colour + "\n OEM Barcode : " + colour[colour.Length - 1] + id + "\n";
        object nsot = NSOT.GetProperty("Instance").GetValue(null);
        // EventMonitor tank_inserted (EventMonitor.cs:1141-1152), twice: the same tanks are recorded once.
        for (int pass = 0; pass < 2; pass++)
        {
            long[,] inkCodes = (long[,])Call(Call(nsot, "GetConsumables"), "GetInkStatus");
            Dictionary<string, string> serials = HelperUtils.parseInkTankSerialNumbers((string)Call(Call(nsot, "GetPrintEngineController"), "IDS_QA"));
            for (int i = 0; i < 5; i++) SQLiteLogHandler.DBQ.Enqueue(new CheckInkReplacementParameters(parts[i], serials[colours[i]], inkCodes));
            SQLiteLogHandler.FlushDBQ();
        }

        Assert.Equal("InkC=n InkM=a InkY=w InkK1=1 InkK2=2", TestEnvironment.Sql("select group_concat(PartName || '=' || substr(PartUniqueID, 1, 1), ' ') from "
            + "(select * from tblPartReplacements where PartUniqueID like @0 order by Key)", "_" + id));
        DataRow counters = Row("select InkC_P, InkC_M, InkC_O, InkM_O, InkY_O, InkK1_O, InkK2_P, InkK2_M, InkK2_O from tblCountersLastJob where Key = 2");
        Assert.Equal("11 12 13 23 33 43 51 52 53", string.Join(" ", counters.ItemArray));
    }

    [Fact]
    public void ApplicatorStatusIsReadFromTheEngineStatusWord()
    {
        // The applicator's STATUS (ApplicatorController.cs:664): 04800100 is the word wait4Online takes as online.
        MethodInfo status = Lib.GetType("Liberty.ApplicatorStatus").GetMethod("GetStatusString");
        answers["engine_status"] = "04800100";
        Assert.Equal("STA=YNNNN\n", status.Invoke(null, null));
        answers["engine_status"] = "04800C00";
        Assert.Equal("STA=NNNNY\n", status.Invoke(null, null));
    }
}
