using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LibertyConfigEditor;
using Xunit;

public class ConfigEditorTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string file;
    private readonly string sample;

    public ConfigEditorTests()
    {
        Directory.CreateDirectory(dir);
        file = Path.Combine(dir, "LibertyConfig.ini");
        // The editor's own encoding; one ending in '=' padding, which Read must rejoin.
        string pwd;
        do
        {
            pwd = new StringConfigEntry("pwd_supervisor", "s3cret").ToString();
        }
        while (!pwd.EndsWith("="));
        sample = "#Version_3\n[Engine]\nNS_IP_Address=192.168.0.10\nport = 9100\nsimulatorMode=1\n"
            + "FirmwareVersion=1.2.3.4\n#lang=de\n[Media]\nspeeds=6, 12\ngaps=((max:9))((max:5)(select:2))\n"
            + pwd + "\nname=Vortex\nlast=7";
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private Configuration Read(string text)
    {
        File.WriteAllText(file, text);
        return ConfigFileHandler.Read(file);
    }

    private Configuration Reload(Configuration c)
    {
        ConfigFileHandler.Save(c, file);
        return ConfigFileHandler.Read(file);
    }

    private static string Dump(Configuration c)
    {
        return string.Join("|", c.ConfigGroups.Select(g => g.Name + ":" + string.Join(",",
            g.Entries.Select(e => e.GetType().Name.Replace("ConfigEntry", "") + " " + e.Name + "=" + e.ValueToString()))));
    }

    [Fact]
    public void ReadsGroupsTypesPasswordCommentAndLastLine()
    {
        Configuration c = Read(sample);
        Assert.Equal("#Version_3", c.Version);
        Assert.Equal("Engine:IP NS_IP_Address=192.168.0.10,Int port=9100,Bool simulatorMode=1,"
            + "String FirmwareVersion=1.2.3.4,String #lang=de|Media:List`1 speeds=6, 12,"
            + "Intervalls gaps=((max:9))((max:5)(select:2)),String pwd_supervisor=s3cret,String name=Vortex,Int last=7",
            Dump(c));
        Assert.True(c.GetEntry("#lang").IsCommented);
        Assert.Equal("7", ConfigFileHandler.pairs["last"]);
        Assert.False(ConfigFileHandler.pairs.ContainsKey("#lang"));
    }

    [Fact]
    public void SaveKeepsEverythingAndEncodesPasswords()
    {
        Configuration c = Read(sample);
        ConfigFileHandler.Save(c, file);
        string text = File.ReadAllText(file);
        Assert.StartsWith("#Version_3", text);
        Assert.Contains("pwd_supervisor = ", text);
        Assert.DoesNotContain("s3cret", text);
        Assert.Equal(Dump(c), Dump(ConfigFileHandler.Read(file)));
    }

    [Fact]
    public void DuplicateActiveNameFailsTheReadButCommentedOneIsKept()
    {
        Assert.Equal("A:Bool x=1,Int #x=3|B:Int y=5", Dump(Read("[A]\nx=1\n#x=3\n[B]\ny=5\n")));
        // No part of the file is returned, so the editor has nothing to save over it.
        Assert.Throws<ArgumentException>(() => Read("[A]\nx=1\n#x=3\n[B]\nx=2\ny=5\n"));
    }

    [Fact]
    public void ValuesThatOnlyLookLikeAListAnAddressOrAnIntStayText()
    {
        Configuration c = Reload(Read("[A]\nhosts=10.0.0.1, 10.0.0.2\nratio=0.5\nserial=12345678901\nlast=1"));
        Assert.Equal("A:String hosts=10.0.0.1, 10.0.0.2,String ratio=0.5,String serial=12345678901,Bool last=1", Dump(c));
    }

    [Fact]
    public void AddRenameMoveRemoveReachTheFile()
    {
        Configuration c = Read(sample);
        ConfigGroup engine = c.GetGroup("Engine");
        ConfigGroup media = c.GetGroup("Media");
        engine.Add(new BoolConfigEntry("useCIS_IO", false));
        c.GetEntry("port").Name = "NS_Port";
        ConfigEntry name = c.GetEntry("name");
        media.Remove(name);
        engine.Add(name);
        media.Remove(c.GetEntry("speeds"));
        c = Reload(c);
        Assert.Equal("NS_IP_Address,NS_Port,simulatorMode,FirmwareVersion,#lang,useCIS_IO,name|gaps,pwd_supervisor,last",
            string.Join("|", c.ConfigGroups.Select(g => string.Join(",", g.Entries.Select(e => e.Name)))));
    }

    [Fact]
    public void CommentAddsOrStripsOneHash()
    {
        Configuration c = Read(sample);
        c.GetEntry("port").IsCommented = true;
        c.GetEntry("#port").IsCommented = true;
        c.GetEntry("#lang").IsCommented = false;
        c = Reload(c);
        Assert.True(c.GetEntry("#port").IsCommented);
        Assert.False(ConfigFileHandler.pairs.ContainsKey("port"));
        Assert.Equal("de", ConfigFileHandler.pairs["lang"]);
    }

    [Fact]
    public void BoundValueEditsAreListedAsChangedAndSaved()
    {
        Configuration c = Read(sample);
        ((BoolConfigEntry)c.GetEntry("simulatorMode")).Value = false;
        ((IntConfigEntry)c.GetEntry("last")).Value = 8;
        ((IPConfigEntry)c.GetEntry("NS_IP_Address")).Byte4 = 20;
        // Another byte's box pushing back the value it holds keeps the edit.
        ((IPConfigEntry)c.GetEntry("NS_IP_Address")).Byte3 = 0;
        Assert.Equal(3, c.GetChangedList().Count);
        c = Reload(c);
        Assert.Equal("0 8 192.168.0.20", string.Join(" ", new[] { "simulatorMode", "last", "NS_IP_Address" }
            .Select(n => c.GetEntry(n).ValueToString())));
    }

    // Change type: the group's request handler shows a MessageDialog (WPF) on failure, so Mono
    // cannot compile it; its conversion method, CreateEntryType, is tested directly.
    private static object Convert(Type t, string value)
    {
        MethodInfo m = typeof(ConfigGroup).GetMethod("CreateEntryType", BindingFlags.NonPublic | BindingFlags.Instance);
        try
        {
            return m.Invoke(new ConfigGroup("[A]"), new object[] { t, "x", value });
        }
        catch (TargetInvocationException e)
        {
            return e.InnerException;
        }
    }

    [Theory]
    [InlineData(typeof(IntConfigEntry), "12", "12")]
    [InlineData(typeof(BoolConfigEntry), "1", "1")]
    [InlineData(typeof(StringConfigEntry), "7", "7")]
    [InlineData(typeof(IPConfigEntry), "10.0.0.1", "10.0.0.1")]
    [InlineData(typeof(ListConfigEntry<int>), "1,2", "1, 2")]
    [InlineData(typeof(IntervallsConfigEntry), "((max:5))", "((max:5))")]
    public void ChangeTypeConverts(Type t, string value, string saved)
    {
        ConfigEntry e = Assert.IsAssignableFrom<ConfigEntry>(Convert(t, value));
        Assert.Equal(t, e.GetType());
        Assert.Equal(saved, e.ValueToString());
    }

    [Theory]
    [InlineData(typeof(IntConfigEntry), "ab")]
    [InlineData(typeof(BoolConfigEntry), "2")]
    [InlineData(typeof(IPConfigEntry), "x")]
    [InlineData(typeof(ListConfigEntry<int>), "7")]
    [InlineData(typeof(IntervallsConfigEntry), "7")]
    public void FailedConversionIsReportedAsInvalid(Type t, string value)
    {
        Assert.IsType<FormatException>(Convert(t, value));
    }

    [Fact]
    public void IntervalsAreOrderedByMaxAndSelectDefaultsToMax()
    {
        foreach (string value in new[] { "((max:9))((max:5)(select:2))", "((max:9)) ((max:5) (select:2))" })
        {
            IntervallsConfigEntry e = ConfigFileHandler.CreateIntervallsConfigEntry("i", value);
            Assert.Equal("0-5-2 6-9-9", string.Join(" ", e.Value.Select(v => v.First + "-" + v.Second + "-" + v.Third)));
        }

    }

    [Theory]
    [InlineData("(max:5")]
    [InlineData("((max5))")]
    [InlineData("((min:1))")]
    public void BadIntervalsSyntaxIsRejected(string value)
    {
        // The control shows "Invalid syntax!" when parsing throws or gives no interval.
        bool valid;
        try
        {
            valid = ConfigFileHandler.CreateIntervallsConfigEntry("i", value).Value.Count > 0;
        }
        catch (Exception)
        {
            valid = false;
        }
        Assert.False(valid);
    }
}
