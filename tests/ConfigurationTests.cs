using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Reflection;
using Liberty;
using Xunit;
using Imp = Liberty.ConfigFileHandler.Importance;

public class ConfigurationTests
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public ConfigurationTests()
    {
        TestEnvironment.Use();
    }

    private static FieldInfo Field(Type t, string name) => t.GetField(name, Any);

    private static ConfigFileHandler.ErrorCheck Check(string name) =>
        (ConfigFileHandler.ErrorCheck)Delegate.CreateDelegate(typeof(ConfigFileHandler.ErrorCheck), typeof(ConfigFileHandler).GetMethod(name, Any));

    private static int ReadInt(string name, Imp imp, int? def, string check = null) =>
        (int)typeof(ConfigFileHandler).GetMethod("ReadIntParameter", Any).Invoke(null, new object[] { name, imp, def, check == null ? null : Check(check) });

    // LoadParameters cannot run under Mono: ReadValues, its first call, references Window1 and
    // MetroMessageBox, so no ini line (nor a duplicate key, a shutdown there) reaches keypairs.
    // keypairs is filled as ReadValues leaves it; LoadParameters' own calls read it.
    [Fact]
    public void StartReadsValuesFallsBackToDefaultsAndListsMissingCrucialKeys()
    {
        var keypairs = (Dictionary<string, string>)Field(typeof(ConfigFileHandler), "keypairs").GetValue(null);
        var errors = (List<string>)Field(typeof(ConfigFileHandler), "error_list").GetValue(null);
        var warnings = ConfigFileHandler.warning_list;
        var old = (new Dictionary<string, string>(keypairs), errors.ToList(), warnings.ToList());
        try
        {
            errors.Clear();
            warnings.Clear();
            keypairs.Clear();
            keypairs.Add("workingdirectory", TestEnvironment.Folder);
            keypairs.Add("labeldirectory", "Labels");
            keypairs.Add("ns_ip_address", "192.168.1.300");
            keypairs.Add("left_adjustment", "46");
            keypairs.Add("r2r_cut_timeout", "abc");
            keypairs.Add("cis_io_panel_version", "4");

            Assert.Equal(TestEnvironment.Folder, ConfigFileHandler.ReadParameter("workingdirectory", Imp.CRUCIAL, @"C:\Vortex", Check("DirectoryCheck")));
            // A relative folder is checked (and made) under WorkingDirectory, and returned as written.
            Assert.Equal("Labels", ConfigFileHandler.ReadParameter("labeldirectory", Imp.CRUCIAL, @"C:\Vortex\Labels", Check("DirectoryCheck")));
            Assert.True(Directory.Exists(Path.Combine(TestEnvironment.Folder, "Labels")));
            // A bad IP gives the default, silently: the key is OPTIONAL.
            Assert.Equal("125.240.90.2", ConfigFileHandler.ReadParameter("ns_ip_address", Imp.OPTIONAL, "125.240.90.2", Check("IPCheck")));
            Assert.Empty(errors);
            Assert.Empty(warnings);

            // Missing CRUCIAL key whose default passes its check: the default and a warning.
            Assert.Equal("PRNs", ConfigFileHandler.ReadParameter("prndirectory", Imp.CRUCIAL, "PRNs", Check("DirectoryCheck")));
            Assert.Contains(warnings, w => w.Contains("prndirectory"));
            // Missing CRUCIAL key whose default fails: null and an error, which ends the start.
            Assert.Null(ConfigFileHandler.ReadParameter("databasedirectory", Imp.CRUCIAL, @"D:\Vortex\Database", Check("DBCheck")));
            Assert.Contains(errors, e => e.Contains("databasedirectory"));
            keypairs.Add("databasedirectory", ConfigFileHandler.DatabaseDirectory);
            Assert.Equal(ConfigFileHandler.DatabaseDirectory, ConfigFileHandler.ReadParameter("databasedirectory", Imp.CRUCIAL, @"D:\Vortex\Database", Check("DBCheck")));
            Assert.Equal("en-US", ConfigFileHandler.ReadParameter("lang", Imp.NORMAL, "en-US"));
            Assert.Contains(warnings, w => w.Contains("lang"));

            Assert.Equal(4, ReadInt("cis_io_panel_version", Imp.OPTIONAL, 3));
            // 46 is the unset left adjustment: 32000 and a warning.
            Assert.Equal(32000, ReadInt("left_adjustment", Imp.NORMAL, 32000, "LeftAdjustCheck"));
            Assert.Equal(90, ReadInt("r2r_cut_timeout", Imp.OPTIONAL, 90));
            Assert.Single(errors);
            Assert.Equal(3, warnings.Count);
        }
        finally
        {
            keypairs.Clear();
            foreach (var kv in old.Item1)
                keypairs.Add(kv.Key, kv.Value);
            errors.Clear();
            errors.AddRange(old.Item2);
            warnings.Clear();
            warnings.AddRange(old.Item3);
        }
    }

    // The editor writes pwd_* lines with its own SimpleEncryption; Liberty's reader keeps the
    // part before a second '=', so Base64 padding is lost and Liberty's Decrypt must restore it.
    [Fact]
    public void PasswordWrittenByTheEditorIsDecryptedByLiberty()
    {
        var decrypt = typeof(ConfigFileHandler).Assembly.GetType("LibertyConfigEditor.SimpleEncryption").GetMethod("Decrypt", Any);
        string file = Path.Combine(TestEnvironment.Folder, "pwd.ini");
        var endings = new HashSet<string>();
        try
        {
            while (endings.Count < 3)
            {
                string line = new LibertyConfigEditor.StringConfigEntry("pwd_supervisor", "P4ss w0rd!").ToString();
                endings.Add(line.EndsWith("==") ? "==" : line.EndsWith("=") ? "=" : "");
                File.WriteAllText(file, "#x\nlang=en-US\n" + line + "\n");
                // The file-reading overload splits lines as ReadValues does.
                string value = ConfigFileHandler.ReadParameter("pwd_supervisor", file);
                Assert.False(value.EndsWith("="));
                Assert.Equal("P4ss w0rd!", decrypt.Invoke(null, new object[] { value }));
            }
            // A pwd_* key that is absent stays null.
            Assert.Null(decrypt.Invoke(null, new object[] { null }));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void ApplicatorOptionsSavedToTheDatabaseLoadBack()
    {
        string[] keys = { "isApplicatorEnabled", "standbyTimeout", "applyTimeout", "waitForSignal", "ppEjectLength", "jobsToPrintPerSignal",
            "networkProt", "jobName", "IpAddress", "comPort", "comProtocol", "printMode", "parityBits", "stopBits", "dataBits", "baudRate",
            "applicatorConfigured", "autoStart" };
        var saved = keys.ToDictionary(k => k, k => SQLiteLogHandler.GetParameter(k));
        bool instantiated = ApplicatorOptions.isInstantiated;
        object enabled = Field(typeof(ApplicatorOptions), "isApplicatorEnabled_").GetValue(null);
        int cutTimeout = ConfigFileHandler.R2R_cutTimeout;
        Func<ApplicatorOptions> load = () => (ApplicatorOptions)Activator.CreateInstance(typeof(ApplicatorOptions), true);
        try
        {
            // Every print mode, parity and stop bit value once, each through a fresh load.
            var modes = (ApplicatorOptions.PrintMode[])Enum.GetValues(typeof(ApplicatorOptions.PrintMode));
            var parities = (Parity[])Enum.GetValues(typeof(Parity));
            var stops = (StopBits[])Enum.GetValues(typeof(StopBits));
            for (int i = 0; i < modes.Length; i++)
            {
                ApplicatorOptions a = load();
                a.setApplicatorEnabled = a.waitForSignal = a.autoStart = i % 2 == 0;
                a.standbyTimeout = 40 + i;
                a.applyTimeout = a.ppEjectLength = a.jobsToPrintPerSignal = 20 + i;
                a.networkPort = 9200 + i;
                a.IpAdress = IPAddress.Parse("127.0.0." + (i + 1));
                a.jobName = @"C:\Vortex\Labels\job" + i + ".prn";
                a.comPort = "COM" + (i + 1);
                a.comProtocol = (ApplicatorOptions.CommProto)(i % 3);
                a.printMode = modes[i];
                a.parityBits = parities[(i + 2) % parities.Length];
                a.stopBits = stops[(i + 2) % stops.Length];
                a.baudRate = 19200;
                a.dataBits = 7;
                Assert.True(a.saveOptionsToDB());
                string sent = Props(a);

                ApplicatorOptions b = load();
                Assert.Equal(sent, Props(b));
                Assert.Equal(i % 2 == 0, ApplicatorOptions.isApplicatorEnabled);
            }
        }
        finally
        {
            foreach (var kv in saved)
                SQLiteLogHandler.SetParameter(kv.Key, kv.Value);
            ApplicatorOptions.isInstantiated = instantiated;
            Field(typeof(ApplicatorOptions), "isApplicatorEnabled_").SetValue(null, enabled);
            ConfigFileHandler.R2R_cutTimeout = cutTimeout;
        }
    }

    private static string Props(ApplicatorOptions o) => string.Join("|", new[] { "waitForSignal", "autoStart", "standbyTimeout", "applyTimeout",
        "ppEjectLength", "jobsToPrintPerSignal", "networkPort", "IpAdress", "jobName", "comPort", "comProtocol", "printMode", "parityBits",
        "stopBits", "baudRate", "dataBits" }.Select(n => n + "=" + typeof(ApplicatorOptions).GetProperty(n).GetValue(o)));

    private static string Fields(object o, params string[] names) => string.Join("|", names.Select(n => Field(o.GetType(), n).GetValue(o)));

    [Fact]
    public void ReportSenderReadsItsSettingsFromTheIniAndDefaultsWhenAbsent()
    {
        string ini = Path.Combine(Environment.CurrentDirectory, "LibertyConfig.ini");
        string old = File.Exists(ini) ? File.ReadAllText(ini) : null;
        var sender = new ReportSender();
        var loadConfig = typeof(ReportSender).GetMethod("LoadConfig", Any);
        string[] names = { "m_startHour", "m_reportPeriod", "m_printerIdleTime", "m_smtpServer", "m_smtpPort", "m_smtpRetryPeriod",
            "m_smtpUsername", "m_smtpPassword", "m_smtpProtocol", "m_senderAddress", "m_senderName", "m_mailTo", "m_mailCC", "m_mailBcc" };
        try
        {
            // RS_PrinterIdleTime is absent; bad period, port and retry period fall back.
            File.WriteAllText(ini, "#Version_3\n[Reports]\nRS_StartHour=5\nRS_ReportPeriod=x\nrs_smtp_server = smtp.test.example\n"
                + "RS_SMTP_Port=abc\nRS_SMTP_RetryPeriod=0\nRS_SMTP_Username=user\nRS_SMTP_Password=secret\nRS_SMTP_Protocol=ssl3\n"
                + "RS_SenderAddress=printer@test.example\nRS_SenderName=Printer 1\n"
                + "RS_EmailAddresses=a@test.example, cc:b@test.example ,bcc:c@test.example,TO:d@test.example,xx:e@test.example\n");
            loadConfig.Invoke(sender, null);
            Assert.Equal("5|2|15|smtp.test.example|25|60|user|secret|48|printer@test.example|Printer 1|a@test.example,d@test.example|b@test.example"
                + "|report@reports.example,c@test.example", Fields(sender, names));

            // Rewritten (the reader must have let go of the file) without usable RS_ keys.
            File.WriteAllText(ini, "#RS_SMTP_Server=commented.example\nRS_SMTP_Protocol=smoke\n");
            loadConfig.Invoke(sender, null);
            Assert.Equal("3|1|15|mail.reports.example|2525|60|report@reports.example|<SMTP_PASSWORD>|-1|report@reports.example|"
                + ConfigFileHandler.customerName + " - " + ConfigFileHandler.PrinterName + "|report@reports.example||report@reports.example", Fields(sender, names));
        }
        finally
        {
            if (old == null)
                File.Delete(ini);
            else
                File.WriteAllText(ini, old);
        }
    }
}
