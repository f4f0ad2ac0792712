using Liberty;
using Xunit;

public class DatabaseTests
{
    public DatabaseTests()
    {
        TestEnvironment.Use();
    }

    [Fact]
    public void ShippedDatabaseIsUpgradedToTheVersionLibertyNeedsAndKeepsParameters()
    {
        // PrinterInit.CheckDB asks for 1.4, the version Window1 requires.
        Assert.Equal(1, SQLiteLogHandler.CheckAndUpdateDBVersion(1, 4));
        Assert.Equal("1", SQLiteLogHandler.GetParameter("DBVersion"));
        Assert.Equal("4", SQLiteLogHandler.GetParameter("DBSubVersion"));

        Assert.True(SQLiteLogHandler.SetParameter("CFH_BatchModeTimeOut", "45"));
        Assert.Equal("45", SQLiteLogHandler.GetParameter("CFH_BatchModeTimeOut"));
        Assert.True(SQLiteLogHandler.SetParameter("CFH_BatchModeTimeOut", "60"));
        Assert.Equal("60", SQLiteLogHandler.GetParameter("CFH_BatchModeTimeOut"));
    }
}
