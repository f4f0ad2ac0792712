using System;
using System.IO;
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
}
