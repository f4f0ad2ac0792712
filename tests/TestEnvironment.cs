using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Liberty;
using Xunit;

// Liberty keeps its settings and database in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One folder per test run for Liberty's files: a copy of the shipped database, which
/// SQLiteLogHandler opens once per process from ConfigFileHandler.DatabaseDirectory.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "LibertyTests" + Guid.NewGuid().ToString("N"));

    static TestEnvironment()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "Database"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "Vortex850R.s3db"), Path.Combine(Folder, "Database", "Vortex850R.s3db"));
        ConfigFileHandler.DatabaseDirectory = Path.Combine(Folder, "Database");
        ConfigFileHandler.WorkingDirectory = Folder;
        Environment.CurrentDirectory = Folder;
    }

    /// <summary>
    /// Points Liberty at the test folder before a test touches it.
    /// </summary>
    public static void Use()
    {
    }

    /// <summary>
    /// SQL on Liberty's database with its values as parameters @0, @1, ...: a select through
    /// SQLiteDatabase's parameterised ExecuteScalar (first column of the first row), any other
    /// statement through its parameterised ExecuteNonQuery.
    /// </summary>
    public static string Sql(string sql, params object[] values)
    {
        object db = typeof(SQLiteLogHandler).GetField("db", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        for (int i = 0; i < values.Length; i++) parameters.Add("@" + i, values[i]);
        MethodInfo run = db.GetType().GetMethod(sql.StartsWith("select") ? "ExecuteScalar" : "ExecuteNonQuery", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
            null, new[] { typeof(string), typeof(Dictionary<string, object>) }, null);
        return Convert.ToString(run.Invoke(db, new object[] { sql, parameters }));
    }
}
