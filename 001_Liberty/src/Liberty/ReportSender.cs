/*
 * Builds a periodic report from SQLite tables and sends it by SMTP, using one shared instance. The
 * report holds an info block followed by the Head, Statistics and tblWarranty rows for a time
 * window, written as semicolon-separated text. start blocks its thread: it waits, loads settings
 * once through LoadConfig, and then loops. Each pass reads the last report time from the database,
 * sends when the report period has elapsed, saves the new time on success, and sleeps. stop clears
 * the shared runThread flag and aborts the thread that start recorded. SendNewTypeReport can also
 * be called directly with one address, but it waits until the static Guid is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Mail;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Globalization;

namespace Liberty
{
    public class ReportSender
    {
        /// <summary>
        /// Written after the info block and at the end of each non-empty table section, so it marks
        /// section boundaries in the report text.
        /// </summary>
        public const string REPORTSENDER_DATA_SEPARATOR_ROW = "######~~~~~~------";
        #region Private constants
        private const string dtFmt = "s";
        /// <summary>
        /// This is the polling interval while waiting for Guid, and the pause after an unexpected
        /// exception in a loop pass.
        /// </summary>
        private const int retryDelayMs = 5000;
        private const string date_format = "yyyy/MM/dd h:mm";
        /// <summary>
        /// Column names and values are joined with this character as they are, with no quoting. A
        /// value containing ';' therefore adds an extra column to its row.
        /// </summary>
        public const char CSVDelimiter = ';';
        /// <summary>
        /// GetConfig returns this when a key is absent and the caller passes no default of its own.
        /// </summary>
        public const string ConfigDefaultValueString = "NONE_SUPPfndjksu234e4";
        #endregion

        #region Contructors
        public ReportSender()
        {
        }
        #endregion

        #region Delegates and events
        /// <summary>
        /// A delegate named <see cref="OnMailSentEventHandler"/> represents the event for mail sent successfully
        /// </summary>
        public delegate void OnMailSentEventHandler();
        /// <summary>
        /// An event named <see cref="OnMailSent"/> represents that mail has been sent successfully
        /// </summary>
        public event OnMailSentEventHandler OnMailSent;
        #endregion

        #region Static fields & methods

        /// <summary>
        /// Created lazily inside the lock in Instance, so every caller of Instance gets the same
        /// object.
        /// </summary>
        private static volatile ReportSender instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// This flag is static, so it is shared by every instance. The loop checks it only at the
        /// top of each pass, so a sleeping thread sees the change only after it wakes or is
        /// aborted.
        /// </summary>
        private static volatile bool runThread = true;
        //current executed thread
        private static Thread executingThread = null;
        /// <summary>
        /// Unique value for this printer 
        /// </summary>
        public static string Guid;

        /// <summary>
        /// Three of the integer settings are parsed with en-US number rules, so the result does not
        /// depend on the machine's culture.
        /// </summary>
        protected internal System.Globalization.CultureInfo m_ciENUS = new System.Globalization.CultureInfo("en-us");

        /// <summary>
        /// Gets the instance of the <see cref="ReportSender"/>
        /// </summary>
        public static ReportSender Instance {
            get {
                lock (syncRoot) {
                    if (instance == null)
                        instance = new ReportSender();
                    return instance;
                }
            }
        }
        #endregion
        #region Private member variable

        #region SMTP MEMBERS
        private string m_smtpServer;
        private int m_smtpPort;
        private int m_smtpRetryPeriod;
        private string m_smtpUsername;
        private string m_smtpPassword;
        /// <summary>
        /// LoadConfig also stores -1 here, which makes SendMail turn SSL off. With 0, SSL stays
        /// enabled and the process-wide protocol setting is left as it is.
        /// </summary>
        private int m_smtpProtocol; //0:Auto, 48:SSL3, 192:TLS
        #endregion

        #region EMAIL MEMBERS
        private string m_mailTo = null;
        private string m_mailCC = null;
        private string m_mailBcc = null;
        private string m_senderAddress;
        private string m_senderName;
        #endregion

        #region OTHER
        private int m_reportPeriod; //day
        private int m_printerIdleTime; //min
        private int m_startHour;
        #endregion
        #endregion

        #region UTILS

        /// <summary>
        /// Accepts a server certificate only when the SSL policy check reports no errors. SendMail
        /// installs it on ServicePointManager, so it then applies to every connection in the
        /// process that uses that callback.
        /// </summary>
        private static RemoteCertificateValidationCallback gmailCompatibility =
                    (object s, X509Certificate certificate,
                    X509Chain chain, System.Net.Security
                    .SslPolicyErrors sslPolicyErrors) =>
                    {
                        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    };

        /// <summary>
        /// Persistent state such as the last report time lives in the SQLite parameter store.
        /// Settings are read from the config file through GetConfig instead.
        /// </summary>
        public static string GetConfigDB(string name)
        {
            return SQLiteLogHandler.GetParameter(name);
        }
        /// <summary>
        /// Gets the config from the configuration file
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetConfig(string name, string defaultValue = ConfigDefaultValueString)
        {
            // LoadParameters empties the loaded keys once it is done, so these are read from the file.
            return ConfigFileHandler.ReadParameter(name.ToLower()) ?? defaultValue;
        }

        public static void SetConfigDB(string name, string value)
        {
            SQLiteLogHandler.SetParameter(name, value);
        }

        private bool IsPrinterIdle {
            get {
                return true;
            }
        }

        #endregion
        /// <summary>
        /// The flag alone would not wake a thread that is sleeping for days, so the recorded thread
        /// is also aborted.
        /// </summary>
        public void stop()
        {
            runThread = false;
            if (executingThread != null && executingThread.IsAlive)
                executingThread.Abort();
        }
        /// <summary>
        /// Blocks for its whole life. Run it on a dedicated thread, because stop aborts whichever
        /// thread called it.
        /// </summary>
        public void start() {
            Thread.Sleep(40000);
            ApplicationLogger.Debug("[ReportSender]: *** REPORT SENDER: running...");
            // Recorded so that stop can abort this thread later.
            executingThread = Thread.CurrentThread;

            try
            {
                // Settings are loaded once, so later edits to the config file take effect only
                // when start runs again.
                LoadConfig();
   
                #region Endless loop for ReportSender management
                while (runThread)
                {
                    try
                    {
                        // Before LoadConfig every field is null. After it, Bcc always holds its
                        // built-in address, so the server and the sender address decide the
                        // result.
                        if (IsSmtpConfigValid)
                        {
                            // This fallback is used when the stored timestamp is missing or
                            // unparsable, because the empty catch keeps it. With a period of 1
                            // day, this makes a report for the last 24 hours due at once.
                            DateTime lastReport = DateTime.UtcNow.AddDays(-1);
                            long sentDateLong;
                            try
                            {
                                sentDateLong = Convert.ToInt64(GetConfigDB(SQLiteLogHandler.PARAMETER_RS_LAST_REPORT));
                                lastReport = HelperUtils.UnixTimeStampToDateTime(sentDateLong);
                            }
                            catch (Exception)
                            {
                            }

                            DateTime to = DateTime.UtcNow;
                            // A report is due once lastReport plus the period is no later than
                            // now. Example: with a 1-day period, a last report at 10:00 yesterday
                            // and the time now 11:00, it was due at 10:00 today, so the window
                            // from yesterday 10:00 to now is sent.
                            if (DateTime.Compare(lastReport.AddDays(m_reportPeriod), to) <= 0)
                            {
                                if (SendNewTypeReport(lastReport, to))
                                {
                                    // The timestamp is stored only after a successful send. A
                                    // failed send therefore keeps the old start, and the next
                                    // window covers the gap.
                                    SetConfigDB(SQLiteLogHandler.PARAMETER_RS_LAST_REPORT, HelperUtils.DateTimeToUnixTimeStamp(to).ToString());
                                    //Success - sleep for the report period
                                    Thread.Sleep(m_reportPeriod* 24 * 60 * 60 * 1000);
                                }
                                else
                                {
                                    // LoadConfig keeps this period at 1 minute or more, so a
                                    // failed send never leads to an immediate retry.
                                    ApplicationLogger.Error("[ReportSender]: Failed to send report, sleeping a while for retry..." + m_smtpRetryPeriod + "mins.");
                                    Thread.Sleep(m_smtpRetryPeriod * 60 * 1000); //1hour
                                }
                            }
                            else //Sleep until next startTime
                            {
                                // The value is positive here, because this branch runs only when
                                // the due time is still in the future.
                                TimeSpan timeToSend = lastReport.AddDays(m_reportPeriod) - to;

                                ApplicationLogger.Debug("[ReportSender]: Sleeping a while..." + timeToSend.TotalSeconds + "secs.");
                                try
                                {
                                    // Thread.Sleep(TimeSpan) throws for spans beyond
                                    // Int32.MaxValue milliseconds, about 24.8 days. The catch then
                                    // sleeps 72,000,000 ms instead, which is 20 hours.
                                    Thread.Sleep(timeToSend);
                                }
                                catch (Exception)
                                {
                                    Thread.Sleep(72000000);
                                }
                            }
                        }
                        else
                        {
                            // Returning ends start entirely. The thread does not re-check the
                            // settings later.
                            ApplicationLogger.Error("ReportSender: SMTP configuration is not valid.");
                            return;
                        }
                    }
                    catch (ThreadInterruptedException) { }
                    catch (ThreadAbortException) { }
                    catch (Exception ex)
                    {
                        // Any other failure in a pass is logged, and the loop tries again after 5
                        // seconds.
                        ApplicationLogger.Error("[ReportSender]: start(1)", ex);
                        Thread.Sleep(retryDelayMs);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Catches failures from LoadConfig, and anything else that escapes the loop.
                ApplicationLogger.Error("[ReportSender]: start(2)", ex);
            }
        }
        
        /// <summary>
        /// A non-empty email replaces all configured recipients for this send. The Guid wait polls
        /// every 5 seconds, with no limit.
        /// </summary>
        public bool SendNewTypeReport(DateTime from, DateTime to, string email = "")
        {
            //The guid should be set before attempting to send any mail.
            //If the lib hasn't initialized yet, wait until it's done.
            while (Guid == null)
            {
                Console.WriteLine("ReportSender: Waiting for GUID...");
                Thread.Sleep(retryDelayMs);
            }
            StringBuilder sb = new StringBuilder();

            string feederVer = "n/a";
            long qStart = HelperUtils.DateTimeToUnixTimeStamp(from);
            long qEnd = HelperUtils.DateTimeToUnixTimeStamp(to);
            // The layout is the Info title, a header row and one value row, then the separator.
            // After that come the Head, Statistics and tblWarranty sections, and any table with no
            // rows in the window adds nothing.
            sb.AppendLine("Info");
            sb.AppendLine("GUID" + CSVDelimiter + "QUERY_START" + CSVDelimiter + "QUERY_END" + CSVDelimiter + "LIBERTY_VERSION" + CSVDelimiter + "FEEDER_VERSION" + CSVDelimiter + "OFFICE_NAME" + CSVDelimiter + "PRINTER_NAME" + CSVDelimiter + "ENGINE_SERIAL");
            sb.AppendLine(Guid.ToString() + CSVDelimiter + qStart + CSVDelimiter + qEnd + CSVDelimiter + ConfigFileHandler.libertyVersion + CSVDelimiter + feederVer + CSVDelimiter + ConfigFileHandler.customerName + CSVDelimiter + ConfigFileHandler.PrinterName + CSVDelimiter + ConfigFileHandler.serialNumber);
            sb.AppendLine(REPORTSENDER_DATA_SEPARATOR_ROW);
            sb.Append(GetHeadsForInterval(qStart, qEnd));
            sb.Append(GetStatisticsForInterval(qStart, qEnd));
            sb.Append(GetWarrantyForInterval(qStart, qEnd));
            // The same text goes out twice: uncompressed as the mail body and zipped as the
            // attachment.
            byte[] zipped = HelperUtils.Zip(sb.ToString());
            return SendMail(sb.ToString(), zipped, qStart, qEnd, email);
        }

        /// <summary>
        /// Requires a server, a sender address, and at least one of the three recipient lists to be
        /// non-empty.
        /// </summary>
        private bool IsSmtpConfigValid
        {
            get
            {
                return !string.IsNullOrEmpty(m_smtpServer) &&
                    (!string.IsNullOrEmpty(m_mailTo) || !string.IsNullOrEmpty(m_mailCC) || !string.IsNullOrEmpty(m_mailBcc)) &&
                    !string.IsNullOrEmpty(m_senderAddress);
            }
        }

        #region SMTP settings
        /// <summary>
        /// A missing key yields the default passed to GetConfig. A value that is present but empty
        /// or not an integer takes the value set inside the if-block, and for some keys that value
        /// differs from the default.
        /// </summary>
        protected void LoadConfig()
        {
            string sValue = GetConfig("RS_StartHour", "3");
            if (string.IsNullOrEmpty(sValue) || !int.TryParse(sValue, System.Globalization.NumberStyles.Integer, m_ciENUS.NumberFormat, out m_startHour))
            {
                m_startHour = 3;
            } 

            sValue = GetConfig("RS_ReportPeriod", "1");
            if (string.IsNullOrEmpty(sValue) || !int.TryParse(sValue, System.Globalization.NumberStyles.Integer, m_ciENUS.NumberFormat, out m_reportPeriod))
            {
                m_reportPeriod = 2;
            }

            sValue = GetConfig("RS_PrinterIdleTime", "15");
            if (string.IsNullOrEmpty(sValue) || !int.TryParse(sValue, System.Globalization.NumberStyles.Integer, m_ciENUS.NumberFormat, out m_printerIdleTime))
            {
                m_printerIdleTime = 10;
            }

            m_smtpServer = GetConfig("RS_SMTP_Server", "mail.reports.example");

            sValue = GetConfig("RS_SMTP_Port", "2525");
            if (string.IsNullOrEmpty(sValue) || !int.TryParse(sValue, out m_smtpPort))
            {
                m_smtpPort = 25;
            }

            sValue = GetConfig("RS_SMTP_RetryPeriod", "60");
            // A retry period below 1 minute is replaced with 60.
            if (string.IsNullOrEmpty(sValue) || !int.TryParse(sValue, out m_smtpRetryPeriod) || m_smtpRetryPeriod < 1)
            {
                m_smtpRetryPeriod = 60;
            }

            m_smtpUsername = GetConfig("RS_SMTP_Username", "report@reports.example");

            m_smtpPassword = GetConfig("RS_SMTP_Password", "<SMTP_PASSWORD>");

            // Matching is case-insensitive. Any other text, including an empty value, gives -1,
            // which sends mail without SSL.
            sValue = GetConfig("RS_SMTP_Protocol", "Tls");
            if (!string.IsNullOrEmpty(sValue))
            {
                if (sValue.ToUpper() == "AUTO")
                    m_smtpProtocol = 0;
                else if (sValue.ToUpper() == "SSL3")
                    m_smtpProtocol = (int)SecurityProtocolType.Ssl3;
                else if (sValue.ToUpper() == "TLS")
                    m_smtpProtocol = (int)SecurityProtocolType.Tls;
                else
                    m_smtpProtocol = -1;
            }
            else
            {
                m_smtpProtocol = -1;
            }

            m_senderAddress = GetConfig("RS_SenderAddress", "report@reports.example");
            // If the key is absent, the sender's display name is built from the customer name and
            // the printer name.
            m_senderName = GetConfig("RS_SenderName", ConfigFileHandler.customerName + " - " + ConfigFileHandler.PrinterName);

            // All three lists are rebuilt on each call. Bcc starts with a fixed address, so
            // configured BCC entries are appended after it.
            m_mailTo = string.Empty;
            m_mailCC = string.Empty;
            m_mailBcc = "report@reports.example";
            // The value is a comma-separated list. A bare address goes to To, and an entry written
            // as TO:, CC: or BCC: followed by an address goes to that list. Example: "first,
            // CC:second, BCC:third" gives To "first", CC "second", and Bcc the fixed address
            // followed by ",third".
            sValue = GetConfig("RS_EmailAddresses", "report@reports.example");
            if (!string.IsNullOrEmpty(sValue))
            {
                string str = sValue.Trim();
                foreach (string mail in str.Split(','))
                {
                    // An entry containing more than one ':' splits into three or more parts and
                    // matches neither branch, so it is dropped.
                    string[] mailParams = mail.Trim().Split(':');
                    if (mailParams.Length == 1)
                    {
                        string mail1 = mailParams[0].Trim();
                        if (mail1.Length > 0)
                        {
                            if (m_mailTo.Length > 0)
                                m_mailTo += ',';
                            m_mailTo += mail1;
                        }
                    }
                    else if (mailParams.Length == 2)
                    {
                        string mail2 = mailParams[1].Trim();
                        if (mail2.Length > 0)
                        {
                            // The prefix is compared after ToUpper but is not trimmed. "CC :x"
                            // therefore falls to the default branch and is skipped.
                            switch (mailParams[0].ToUpper())
                            {
                                case "TO":
                                    if (m_mailTo.Length > 0)
                                        m_mailTo += ',';
                                    m_mailTo += mail2;
                                    break;
                                case "CC":
                                    if (m_mailCC.Length > 0)
                                        m_mailCC += ',';
                                    m_mailCC += mail2;
                                    break;
                                case "BCC":
                                    if (m_mailBcc.Length > 0)
                                        m_mailBcc += ',';
                                    m_mailBcc += mail2;
                                    break;
                                default: //unknow mail param, skipping
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only after client.Send completes. It returns false when there is no
        /// recipient or when any step throws, including a malformed address. The subject has the
        /// form "from_to_Guid", using Unix seconds.
        /// </summary>
        public bool SendMail(string body, byte[] attachment, long fromLong, long toLong, string email = "")
        {
            System.IO.MemoryStream memStream = null;
            try {
                string subject = fromLong + "_" + toLong + "_" + Guid;
                // This sets a process-wide callback, not one limited to this client.
                ServicePointManager.ServerCertificateValidationCallback = gmailCompatibility;

                MailMessage msg = new MailMessage();
                bool bMailSent = false;
                if (string.IsNullOrEmpty(email))
                {
                    if (!string.IsNullOrEmpty(m_mailTo))
                    {
                        // Each list is a comma-joined string, and MailAddressCollection.Add
                        // accepts it as several addresses.
                        msg.To.Add(m_mailTo);

                        bMailSent = true;
                    }
                    if (!string.IsNullOrEmpty(m_mailCC))
                    {
                        msg.CC.Add(m_mailCC);

                        bMailSent = true;
                    }
                    if (!string.IsNullOrEmpty(m_mailBcc))
                    {
                        msg.Bcc.Add(m_mailBcc);

                        bMailSent = true;
                    }
                }
                else
                {
                    msg.To.Add(email);
                    bMailSent = true;
                }

                if (!bMailSent)
                {
                    ApplicationLogger.Info("[ReportSender]: There is no recipient of the email, skipping sending");
                    Console.WriteLine("[ReportSender]: There is no recipient of the email, skipping sending");
                    return false;
                }
                msg.From = new MailAddress(m_senderAddress, m_senderName);
                msg.SubjectEncoding = System.Text.Encoding.UTF8;
                msg.Subject = subject;
                msg.BodyEncoding = System.Text.Encoding.UTF8;
                if (attachment != null)
                {
                    memStream = new System.IO.MemoryStream(attachment);
                    msg.Attachments.Add(new Attachment(memStream, subject + ".renlarex", "application/octet"));
                }
                // The report text starts with "Info", so reports built by SendNewTypeReport are
                // sent as plain text.
                msg.IsBodyHtml = body.StartsWith("<!DOCTYPE");
                msg.Body = body;
                msg.Priority = MailPriority.Normal;

                // send email
                SmtpClient client = new SmtpClient(m_smtpServer, m_smtpPort);
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                if (!string.IsNullOrEmpty(m_smtpUsername))
                {
                    client.Credentials = new NetworkCredential(m_smtpUsername, m_smtpPassword);
                }
                // Every protocol value except -1 enables SSL, including the Auto value 0.
                client.EnableSsl = m_smtpProtocol >= 0;
                // SecurityProtocol is global to the process. It is changed only for SSL3 or TLS
                // and restored in the finally block, so other connections get their earlier
                // setting back even when Send throws.
                SecurityProtocolType previousProtocol = System.Net.ServicePointManager.SecurityProtocol;
                if (m_smtpProtocol > 0) 
                    System.Net.ServicePointManager.SecurityProtocol = (SecurityProtocolType)m_smtpProtocol;
                try
                {
                    client.Send(msg);
                }
                finally
                {
                    if (m_smtpProtocol > 0)
                        System.Net.ServicePointManager.SecurityProtocol = previousProtocol;
                }
                ApplicationLogger.Info("ReportSender - The Email successfully sent.");
                Console.WriteLine("[ReportSender]: The Email successfully sent.");
                return true;
            }
            catch (Exception ex)
            {
                // A GeneralFailure status is logged as an unreachable server. Every other
                // exception is logged with its details.
                if (ex is SmtpException &&
                    ((SmtpException)ex).StatusCode == SmtpStatusCode.GeneralFailure)
                {
                    Console.WriteLine("[ReportSender]: Report not sent, cannot reach SMTP");
                    ApplicationLogger.Error("ReportSender - SendMail: Report not sent, cannot reach SMTP");
                }
                else
                {
                    ApplicationLogger.Error("ReportSender - SendMail", ex);
                    Console.WriteLine("[ReportSender]: Exception on sending - " + ex.Message);
                }
                return false;
            }
            finally
            {
                // Disposes the attachment stream on success, on failure, and on the early
                // no-recipient return.
                if (memStream != null)
                    memStream.Dispose();
            }
        }
        #endregion //SEND MAIL
        #region DB REPORTS
        /// <summary>
        /// BETWEEN includes both ends. Each scheduled window starts at the previous end, so a row
        /// stamped exactly at that second appears in both reports.
        /// </summary>
        public string GetStatisticsForInterval(long from, long to)
        {
            // The bounds are whole Unix seconds inserted as numbers. datetime(..., 'unixepoch')
            // turns the stored seconds into readable UTC text for the report.
            string queryStatistics = String.Format(
                @"SELECT ID, Type, Roll2Roll, Media_type, PageCount, LastPrintedIndex, JobsIncluded, EndState, imageHeight,
                    imageWidth, PrintedArea, totalLength, inkConsumption, Filename, PrintHead,  datetime(Timestamp, 'unixepoch') AS Timestamp, Notes, PrintSpeed
                    FROM
                    Statistics
                    WHERE
                    Type < 3
                    AND
                    Timestamp BETWEEN {0} AND {1}", from, to);
            DataTable dt = SQLiteLogHandler.fnGetDataTable(queryStatistics);
            return ConvertResultsetToCSV(dt, "Statistics");
        }
        /// <summary>
        /// Converts both times to Unix seconds and delegates to the overload that takes seconds.
        /// The Head and warranty overloads below work the same way.
        /// </summary>
        public string GetStatisticsForInterval(DateTime from, DateTime to)
        {
            long fromLong = HelperUtils.DateTimeToUnixTimeStamp(from);
            long toLong = HelperUtils.DateTimeToUnixTimeStamp(to);
            return GetStatisticsForInterval(fromLong, toLong);
        }

        public string GetHeadsForInterval(DateTime from, DateTime to)
        {
            long fromLong = HelperUtils.DateTimeToUnixTimeStamp(from);
            long toLong = HelperUtils.DateTimeToUnixTimeStamp(to);
            return GetHeadsForInterval(fromLong, toLong);
        }
        public string GetHeadsForInterval(long from, long to)
        {
            // Head rows are chosen by their ConfigurationDate, not by any print time.
            string queryHeads = String.Format(
                   @"SELECT ID, UniqueId, Serial, datetime(ConfigurationDate, 'unixepoch') AS ConfigurationDate," +
                            " TotalInkUsage, ReinsertionCount, PrimingCount, PowerOn" +
                   @"
                   FROM Head
                   WHERE
                   ConfigurationDate BETWEEN {0} AND {1}"
                   , from, to);
            DataTable dt = SQLiteLogHandler.fnGetDataTable(queryHeads);
            return ConvertResultsetToCSV(dt, "Head");
        }

        public string GetWarrantyForInterval(DateTime from, DateTime to)
        {
            long fromLong = HelperUtils.DateTimeToUnixTimeStamp(from);
            long toLong = HelperUtils.DateTimeToUnixTimeStamp(to);
            return GetWarrantyForInterval(fromLong, toLong);
        }
        /// <summary>
        /// Warranty rows are filtered by their Date column, using the same inclusive window.
        /// </summary>
        public string GetWarrantyForInterval(long from, long to)
        {
            string query = String.Format(
            @"SELECT ID, PartName, PartUniqueID, PartSerial, datetime(Date,'unixepoch') as Date, Notes
            FROM tblWarranty
            WHERE
            Date BETWEEN {0} AND {1}",
            from, to);
            DataTable dt = SQLiteLogHandler.fnGetDataTable(query);
            return ConvertResultsetToCSV(dt, "tblWarranty");
        }
        #endregion
        /// <summary>
        /// Returns an empty string for a null table or one with no rows, so empty sections vanish
        /// from the report. Otherwise it returns the title, a header row, one line per row and the
        /// separator. The compress option returns HelperUtils.ToString of the zipped text in place
        /// of the text.
        /// </summary>
        private static string ConvertResultsetToCSV(DataTable resultSet, string tableName = "", bool compress = false)
        {
            string csvString = "";

            if (resultSet != null && resultSet.Rows.Count > 0)
            {
                StringBuilder stringBuilder = new StringBuilder();

                DataTableReader dataReader = resultSet.CreateDataReader();
                int iColCnt = 0;
                string sLine = "";
                if (!string.IsNullOrEmpty(tableName))
                    stringBuilder.AppendLine(tableName);
                foreach (DataColumn col in resultSet.Columns)
                {
                    iColCnt++;
                    sLine += col.ColumnName;
                    if (iColCnt != resultSet.Columns.Count)
                    {
                        sLine += CSVDelimiter;
                    }
                }
                stringBuilder.AppendLine(sLine);
                // A reader over one DataTable yields one result set. The loop still walks any
                // further ones.
                do
                {
                    while (dataReader.Read())
                    {
                        sLine = "";
                        iColCnt = 0;
                        foreach (DataColumn col in resultSet.Columns)
                        {
                            iColCnt++;
                            // A DBNull value's ToString() gives an empty string, so a null becomes
                            // an empty field between delimiters.
                            sLine += dataReader[col.ColumnName].ToString();
                            if (iColCnt != resultSet.Columns.Count)
                            {
                                sLine += CSVDelimiter;
                            }
                        }
                        stringBuilder.AppendLine(sLine);
                    }

                } while (dataReader.NextResult());
                stringBuilder.AppendLine(REPORTSENDER_DATA_SEPARATOR_ROW);
                // Trimming drops the final line break, and the single '\n' then puts it back.
                // Sections therefore join with no blank line between them.
                csvString = stringBuilder.ToString().Trim() + '\n';
            }
            if (compress && !string.IsNullOrEmpty(csvString))
                return HelperUtils.ToString(HelperUtils.Zip(csvString));
            else
                return csvString;
        }
    }
}
