using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Liberty;
using Xunit;

/// <summary>
/// The database at start (PrinterInit.CheckDB, whose callers show WPF windows, so the chain starts at
/// its call), paper profiles (PaperHandlingWindow's save, list, Load and Delete handlers name WPF
/// controls, so the test makes their database calls in their order) and the statistics migration
/// (StatisticsWindow's worker; the test reads old statistics text back as it does).
/// </summary>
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

    [Fact]
    public void SavedPaperProfileIsListedThenLoadedAndDeletedThroughItsListEntry()
    {
        SQLiteLogHandler.CheckAndUpdateDBVersion(1, 4);
        string name = "P" + Guid.NewGuid().ToString("N");
        XmlSerializer serializer = new XmlSerializer(typeof(PaperProfileData));
        StringWriter xml = new StringWriter();
        serializer.Serialize(xml, new PaperProfileData { profile_name = name, tof = "12" });
        // okProfileSave_button_Click
        SQLiteLogHandler.InsertInto("tblPaperProfiles", new Dictionary<string, string> { { "Name", name },
            { "Date", DateTime.Now.ToString(CultureInfo.InvariantCulture) }, { "DataObject", xml.ToString() } });

        // loadFromDatabase makes the list's entries; Load and Delete read the ID from the selected one's text.
        DataRow row = SQLiteLogHandler.GetAbstractParameter("tblPaperProfiles", "ID,Name,Date", "").Select().Single(r => r[1].ToString() == name);
        ListBoxEntry entry = new ListBoxEntry { ID = row[0].ToString(), Name = row[1].ToString() };
        long profileId;
        Assert.True(long.TryParse(entry.ToString(), out profileId));
        string data = SQLiteLogHandler.GetAbstractParameter("tblPaperProfiles", "DataObject", "ID=" + profileId).Rows[0][0].ToString();
        PaperProfileData profile = (PaperProfileData)serializer.Deserialize(new StringReader(data));
        Assert.Equal(name + " 12", profile.profile_name + " " + profile.tof);
        Assert.True(SQLiteLogHandler.DeleteRow("tblPaperProfiles", "ID=" + profileId));
        Assert.Equal("0", TestEnvironment.Sql("select count(*) from tblPaperProfiles where Name = @0", name));
    }

    [Fact]
    public void OldStatisticsTextWithGroupSeparatorsIsReadBackInBaseUnits()
    {
        Assert.Equal(1234560000000, SQLiteLogHandler.convertInkBack("1,234.56 l"));
        Assert.Equal(250000, SQLiteLogHandler.convertInkBack("0,25 ml"));
        Assert.Equal(645200, SQLiteLogHandler.convertAreaBack("6.452 cm²"));
    }
}

