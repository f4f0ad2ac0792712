using System.IO;
using LibertyConfigEditor;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void ReadsGroups()
    {
        var p = Path.GetTempFileName();
        File.WriteAllText(p, "#Version_3\n[Main]\na=1\nb=2\n");
        var c = ConfigFileHandler.Read(p);
        Assert.Single(c.ConfigGroups);
    }
}
