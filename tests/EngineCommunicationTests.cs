using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Communicator;
using Liberty;
using Xunit;

/// <summary>
/// The engine command channel (7359) and routine store (7361) against fake engines on 127.0.0.1.
/// NSControllerOneThread's constructor shows WPF panels, so it cannot run under Mono: the object is
/// made without it and joined to the library as the constructor does (NSOT:1281-1286); from there
/// NSOT's own methods drive the library.
/// </summary>
public class EngineCommunicationTests : IClassFixture<EngineCommunicationTests.Engine>, IDisposable
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly Type NSOT = typeof(ConfigFileHandler).Assembly.GetType("Liberty.CyvoFen.NSControllerOneThread");
    static readonly string Timeout = Communicator.Communicator.TimeoutMessage;

    readonly Engine engine;
    readonly string savedAddress = ConfigFileHandler.NS_IP_Address;
    readonly bool savedConnect = ConfigFileHandler.connectToEngine;
    readonly object nsot = FormatterServices.GetUninitializedObject(NSOT);
    readonly CommunicationController controller;

    public EngineCommunicationTests(Engine engine)
    {
        TestEnvironment.Use();
        this.engine = engine;
        ConfigFileHandler.NS_IP_Address = "127.0.0.1";
        ConfigFileHandler.connectToEngine = true;
        EngineLogger log = new EngineLogger();
        CyvoFenCommunicator communicator = new CyvoFenCommunicator(new TCP_Client(log, ConfigFileHandler.NS_IP_Address, 7359, 500), log);
        communicator.InitializationFunctions += (Action)Delegate.CreateDelegate(typeof(Action), nsot, NSOT.GetMethod("InitializationFunctions", All));
        controller = new CommunicationController(communicator, log);
        NSOT.GetField("communicationController").SetValue(nsot, controller);
        engine.Clear();
    }

    public void Dispose()
    {
        controller.Stop();
        ConfigFileHandler.NS_IP_Address = savedAddress;
        ConfigFileHandler.connectToEngine = savedConnect;
    }

    object Call(string name, params object[] args) => NSOT.GetMethod(name, All).Invoke(nsot, args);
    string Read(string command, int priority, int timeout) => (string)Call("readParameterValue", command, priority, timeout);
    void Send(string command, int priority) => Call("sendCommand", command, priority);

    /// <summary>The constructor's first item (NSOT:1294), which opens the connection.</summary>
    void Open() => Assert.True((bool)Call("addMiscCommands", "proc _execute { guid args  } {\nset retval \"Error>>>\"\ncatch { set retval \"[eval $args]>>>\" }\nset retval \"<<<$retval@$guid@\"\nreturn \"$retval\\n\"\n} "));

    static void WaitFor(Func<bool> condition)
    {
        for (Stopwatch sw = Stopwatch.StartNew(); !condition() && sw.ElapsedMilliseconds < 3000;) Thread.Sleep(10);
    }

    [Fact]
    public void Connect_InitializesEngine_ThenCommandAndQueryCarryOver()
    {
        Open();
        string[] init = engine.Received;
        Assert.Equal("setR2RMaintVar", init[0]);             // InitializationFunctions first, on the new connection,
        Assert.Contains("?pause_replace 0", init);           // its query (JobControl.Resume) answered inline,
        Assert.StartsWith("R proc _execute", init.Last());   // then the item that opened the connection

        Assert.Equal("0", Read("vars_getset recovery_mode", 1, 2000));
        Stopwatch sw = Stopwatch.StartNew();
        Send("reset 1", 1);
        Assert.True(sw.ElapsedMilliseconds < 1000);
        Assert.Equal("caf\u00e9 {a  b}", Read("echo caf\u00e9 {a  b}", 5, 2000));  // read past the raw result of reset 1
        Assert.Contains("reset 1", engine.Received);
    }

    [Fact]
    public void UnansweredQuery_EndsWithTimeoutMessage_FailingRoutine_IsFalse()
    {
        Open();
        Stopwatch sw = Stopwatch.StartNew();
        Assert.Equal(Timeout, Read("sleep 1500", 5, 500));
        Assert.InRange(sw.ElapsedMilliseconds, 450, 1400);
        Assert.Equal("next", Read("echo next", 5, 3000));    // the late answer is skipped by its guid

        sw.Restart();
        Assert.False((bool)Call("addCustomFwFunction", "error boom"));
        Assert.True(sw.ElapsedMilliseconds < 1000);           // answered <<<Error>>>, not timed out
    }

    [Fact]
    public void QueuedItems_GoOutInPriorityOrder()
    {
        Open();
        Thread busy = new Thread(() => Read("sleep 800", 5, 3000));
        busy.Start();
        WaitFor(() => engine.Received.Contains("?sleep 800"));
        Send("p5", 5);
        Send("p1a", 1);
        Send("p3", 3);
        Send("p1b", 1);
        string answer = null;
        Thread query = new Thread(() => answer = Read("echo p2", 2, 3000));
        query.Start();
        busy.Join();
        query.Join();
        WaitFor(() => engine.Received.Contains("p5"));
        Assert.Equal(new[] { "p1a", "p1b", "?echo p2", "p3", "p5" }, engine.Received.SkipWhile(x => x != "?sleep 800").Skip(1));
        Assert.Equal("p2", answer);
    }

    [Fact]
    public void Restart_Reconnects_Drop_Reconnects_Stop_EndsPendingAndLaterQueries()
    {
        Open();
        Func<int> inits = () => engine.Received.Count(x => x == "setR2RMaintVar");
        int connections = engine.Connections;
        controller.Restart();                                 // connects at once, as after recovery mode (NSOT:1310)
        WaitFor(() => inits() == 2);
        Assert.Equal(connections + 1, engine.Connections);
        Assert.Equal("back", Read("echo back", 5, 2000));

        engine.Drop();
        WaitFor(() => !controller.comComponent.CheckConnection());
        Assert.Equal("again", Read("echo again", 5, 3000));  // the next item reconnects and initializes again
        Assert.Equal(3, inits());

        string pending = null;
        Thread waiting = new Thread(() => pending = Read("sleep 1500", 5, 5000));
        waiting.Start();
        WaitFor(() => engine.Received.Contains("?sleep 1500"));
        Stopwatch sw = Stopwatch.StartNew();
        Call("CloseConnections");
        waiting.Join();
        Assert.Equal(Timeout, pending);
        Assert.True(sw.ElapsedMilliseconds < 2000);
        WaitFor(() => engine.Closed);
        Assert.True(engine.Closed);
        sw.Restart();
        Assert.Equal(Timeout, Read("echo x", 5, 5000));
        Assert.True(sw.ElapsedMilliseconds < 1000);

        controller.Restart();
        Assert.Equal("revived", Read("echo revived", 5, 2000));
    }

    [Fact]
    public void Deftcl_CommitsOnlyWhenTheStoredSignatureDiffers()
    {
        // The routine store as handleDefTcl joins it (NSOT:65); handleDefTcl itself shows a MessagePanel.
        TcpListener store = Engine.Listen(7361);
        int puts = 0;
        string stored = "", text = null;
        new Thread(() =>
        {
            try
            {
                TcpClient c = store.AcceptTcpClient();
                BinaryReader r = new BinaryReader(c.GetStream());
                for (string line = ""; ; line = "")
                {
                    for (char ch; (ch = (char)r.ReadByte()) != '\n';) line += ch;
                    string[] request = line.Split(' ');
                    if (request[0] == "PUT")
                    {
                        text = Encoding.UTF8.GetString(r.ReadBytes(int.Parse(request[2])));
                        stored = request[1];
                        puts++;
                    }
                    byte[] answer = Encoding.UTF8.GetBytes(request[0] == "PUT" ? "OK\n" : stored + "\n");
                    c.GetStream().Write(answer, 0, answer.Length);
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        EngineLogger log = new EngineLogger();
        DeftclHandler deftcl = new DeftclHandler(new TCP_Client(log, ConfigFileHandler.NS_IP_Address, 7361, 2000), log);
        try
        {
            deftcl.addRoutine("proc a {} { return 1 }");
            deftcl.addRoutine("gpio_pin_set_evtlog HEARTBEAT 1 ; # \u00e9");
            Assert.False(deftcl.isDeftclUpToDate());
            deftcl.commitChanges();
            string expected = "proc a {} { return 1 }\ngpio_pin_set_evtlog HEARTBEAT 1 ; # \u00e9";
            Assert.Equal(expected, text);
            Assert.Equal(string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(expected)).Select(b => b.ToString("x2"))), stored);
            Assert.True(deftcl.isDeftclUpToDate());
            deftcl.commitChanges();
            Assert.Equal(1, puts);
        }
        finally
        {
            deftcl.Dispose();
            store.Stop();
        }
    }

    /// <summary>
    /// The engine's Tcl console on 7359: takes complete commands (newline outside braces) in turn,
    /// records them (the line; "?command" for _execute; "R script" for a routine) and answers as the
    /// engine does: a raw result for a plain command, the framed answer otherwise.
    /// </summary>
    public sealed class Engine : IDisposable
    {
        static readonly Regex Query = new Regex("^_execute ([0-9a-f]{32}) (.*)$", RegexOptions.Singleline);
        static readonly Regex Routine = new Regex(@"^if \{\[catch \{(.*)\n\}\]\} \{format ""<<<Error>>>@([0-9a-f]{32})@\\n""\} else \{format ""<<<ROUTINE_OK>>>@\2@\\n""\}$", RegexOptions.Singleline);
        readonly TcpListener listener = Listen(7359);
        readonly List<string> received = new List<string>();
        volatile TcpClient client;
        public volatile int Connections;
        public volatile bool Closed;

        public Engine()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        Closed = false;
                        client = c;
                        Connections++;
                        new Thread(() => Serve(c)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The port is fixed; another test run may hold it for a moment.</summary>
        public static TcpListener Listen(int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            for (int i = 0; ; i++)
            {
                try { l.Start(); return l; }
                catch (SocketException) when (i < 40) { Thread.Sleep(250); }
            }
        }

        public string[] Received { get { lock (received) return received.ToArray(); } }
        public void Clear() { lock (received) received.Clear(); }
        public void Drop() => client.Close();
        public void Dispose() { listener.Stop(); client?.Close(); }

        void Serve(TcpClient c)
        {
            try
            {
                StreamReader reader = new StreamReader(c.GetStream(), Encoding.UTF8);
                string item = "";
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    string bare = Regex.Replace(item += line, @"\\.", "");
                    if (bare.Count(ch => ch == '{') != bare.Count(ch => ch == '}'))
                    {
                        item += "\n";
                        continue;
                    }
                    byte[] answer = Encoding.UTF8.GetBytes(Answer(item));
                    c.GetStream().Write(answer, 0, answer.Length);
                    item = "";
                }
            }
            catch (Exception) { }
            if (c == client) Closed = true;
        }

        string Answer(string item)
        {
            Match query = Query.Match(item), routine = Routine.Match(item);
            string command = query.Groups[2].Value, script = routine.Groups[1].Value;
            lock (received) received.Add(query.Success ? "?" + command : routine.Success ? "R " + script.Trim() : item);
            if (routine.Success)
                return "<<<" + (script.StartsWith("error") ? "Error" : "ROUTINE_OK") + ">>>@" + routine.Groups[2].Value + "@\n";
            if (!query.Success)
                return "0";
            if (command.StartsWith("sleep "))
                Thread.Sleep(int.Parse(command.Substring(6)));
            return "<<<" + (command.StartsWith("echo ") ? command.Substring(5) : "0") + ">>>@" + query.Groups[1].Value + "@\n";
        }
    }
}
