using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Liberty;
using Xunit;

/// <summary>
/// Network print server and job recovery at start. Every NetworkPrintServer
/// method on the receive path (the listener's state machine, serviceClient, parsePrnFile,
/// createBatchJob, submitJobs) references WPF types, so under Mono the tests drive
/// ZJParser.getJobDescriptor as parsePrnFile and createBatchJob call it.
/// </summary>
public class PrintServerTests
{
    static readonly Type Parser = typeof(ConfigFileHandler).Assembly.GetType("Liberty.ZJParser");
    const string Pjl = "\x1b%-12345X";

    public PrintServerTests()
    {
        TestEnvironment.Use();
    }

    static byte[] BE(uint v, int n)
    {
        return Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * (n - 1 - i)))).ToArray();
    }

    /// <summary>A record: 16-byte header (size, type, item count, reserved, 'ZZ') and its items.</summary>
    static byte[] Rec(uint type, uint count, params byte[][] items)
    {
        byte[] body = items.SelectMany(b => b).ToArray();
        return BE((uint)(16 + body.Length), 4).Concat(BE(type, 4)).Concat(BE(count, 4)).Concat(new byte[] { 0, 0, (byte)'Z', (byte)'Z' }).Concat(body).ToArray();
    }

    /// <summary>A start-page parameter: 4 ignored bytes, id, type (0 uint32, 1 int32), pad, value.</summary>
    static byte[] Param(ZJ_ATTR id, int value, byte type = 0)
    {
        return new byte[4].Concat(BE((uint)id, 2)).Concat(new byte[] { type, 0 }).Concat(BE((uint)value, 4)).ToArray();
    }

    static byte[] Page(int copies, int colourMode = 0)
    {
        return Rec(2, 3, Param(ZJ_ATTR.ZJA_COPIES, copies), Param(ZJ_ATTR.ZJA_RESOLUTION_X, 600), Param(ZJ_ATTR.ZJA_COLOR_MODE, colourMode, 1))
            .Concat(Rec(3, 0)).ToArray();
    }

    /// <summary>Start-doc with one 12-byte item (stitched mode), the pages, the end-doc trailer.</summary>
    static byte[] Doc(params byte[][] pages)
    {
        byte[] item = BE(12, 4).Concat(BE((uint)ZJ_ITEM.ZJI_STITCHED_MODE, 2)).Concat(new byte[6]).ToArray();
        return Rec(0, 1, item).Concat(pages.SelectMany(p => p)).Concat(Rec(1, 0)).ToArray();
    }

    static string Spool(string name, params byte[][] parts)
    {
        string file = Path.Combine(TestEnvironment.Folder, "ps_" + name);
        File.WriteAllBytes(file, parts.SelectMany(p => p).ToArray());
        return file;
    }

    static List<PageDescriptor> Describe(string file, long startPos)
    {
        try
        {
            return (List<PageDescriptor>)Parser.GetMethod("getJobDescriptor").Invoke(null, new object[] { File.OpenRead(file), startPos });
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException;
        }
    }

    static long Pos(string field)
    {
        return (long)Parser.GetField(field).GetValue(null);
    }

    [Theory]
    [InlineData("")]
    [InlineData(Pjl)]
    public void StreamWithTwoDocumentsGivesTheBoundsParsePrnFileSplitsAt(string prefix)
    {
        byte[] head = Encoding.ASCII.GetBytes(prefix + "JZJZ");
        byte[] doc1 = Doc(Page(3), Page(1, -4));
        byte[] doc2 = Doc(Page(2));
        string file = Spool("two" + prefix.Length, head, doc1, doc2);
        long length = new FileInfo(file).Length;

        List<PageDescriptor> pages = Describe(file, 0);
        Assert.Equal(new uint[] { 3, 1 }, pages.Select(p => p.Copies));
        Assert.Equal(new[] { 12, 6 }, pages.Select(p => p.PrintSpeed));
        Assert.Equal(600u, pages[0].Resx);
        Assert.Equal(head.Length, Pos("startDocPos"));
        Assert.Equal(head.Length + doc1.Length, Pos("endDocPos"));
        Assert.True(Pos("endDocPos") < length - 10); // parsePrnFile splits the stream

        // parsePrnFile resumes at the end of the first document for the next split file.
        pages = Describe(file, Pos("endDocPos"));
        Assert.Equal(new uint[] { 2 }, pages.Select(p => p.Copies));
        Assert.Equal(head.Length + doc1.Length, Pos("startDocPos"));
        Assert.Equal(length, Pos("endDocPos"));
    }

    [Fact]
    public void BatchJobsAreMergedAtTheirFirstPageStartAndLastPageEnd()
    {
        byte[] head = Encoding.ASCII.GetBytes(Pjl + "JZJZ");
        byte[] startDoc = Doc().Take(Doc().Length - 16).ToArray();
        // a job wrapped in the PJL escape at both ends
        string file = Spool("batch", head, Doc(Page(1), Page(2)), Encoding.ASCII.GetBytes(Pjl));
        long length = new FileInfo(file).Length;

        List<PageDescriptor> pages = Describe(file, 0);
        Assert.Equal(2, pages.Count);
        Assert.Equal(head.Length + startDoc.Length, Pos("firstStartPagePos"));
        Assert.Equal(length - Pjl.Length - 16, Pos("lastEndPagePos"));
        Assert.True(Pos("endDocPos") >= length - 10); // parsePrnFile keeps it whole
    }

    [Fact]
    public void StreamThatIsNotZJIsRefused()
    {
        // parsePrnFile refuses both (the exception in its catch, INVALID_STREAM in its check):
        // it deletes the spool file and submits nothing.
        string postScript = Spool("ps", Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%Pages: 1\nshowpage\n"));
        Assert.Equal("no signature found", Assert.ThrowsAny<Exception>(() => Describe(postScript, 0)).Message);

        string broken = Spool("broken", Encoding.ASCII.GetBytes("JZJZ"), Doc(Page(1)).Reverse().Skip(16).Reverse().ToArray(), Encoding.ASCII.GetBytes("@PJL EOJ, no record at all"));
        Assert.Same(PageDescriptor.INVALID_STREAM, Describe(broken, 0)[0]);
    }

    [Fact]
    public void RecoveryHandsOnEverySpoolFileButOneStillBeingWritten()
    {
        string saved = ConfigFileHandler.PrnDirectory;
        ConfigFileHandler.PrnDirectory = "PRNrecovery";
        string dir = Path.Combine(TestEnvironment.Folder, "PRNrecovery");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "job1"), Doc(Page(1)));
        File.WriteAllBytes(Path.Combine(dir, "job2"), Doc(Page(1)));
        int handedOn = 0;
        // Each job goes to a pool thread with performJobRecovery's execution context; its
        // callback (NotificationBar query, Window1 print) cannot run under Mono.
        AsyncLocal<string> recovery = new AsyncLocal<string>(a => { if (a.ThreadContextChanged && a.CurrentValue == "recovery") Interlocked.Increment(ref handedOn); });
        try
        {
            using (new FileStream(Path.Combine(dir, "receiving"), FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                recovery.Value = "recovery";
                typeof(BackgroundProcessManager).GetMethod("performJobRecovery", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(BackgroundProcessManager.Instance, null);
                recovery.Value = null;
                for (int i = 0; i < 40 && handedOn < 2; i++)
                {
                    Thread.Sleep(50);
                }
                Thread.Sleep(200);
            }
            Assert.Equal(2, handedOn);
        }
        finally
        {
            ConfigFileHandler.PrnDirectory = saved;
        }
    }
}
