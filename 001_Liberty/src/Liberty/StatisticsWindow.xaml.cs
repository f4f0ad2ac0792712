/*
 * Shows a printing statistics window built once as a singleton and filled by background workers.
 * The constructor shows a wait panel and starts two workers: one fills the static labels (service
 * tag, firmware, serial numbers, reseller contact) and the other builds three lists (last job,
 * printhead and printer totals) from the SQLite Statistics table and the print engine. Each list
 * is filled off the UI thread; its localized captions are fetched through UIThreadSync and its
 * ItemsSource is swapped through UIThread. When the window loads, a one-time migration can copy
 * totals from the old tblStatistics table and then rerun the data worker. Dispose cancels the
 * workers, closes the window and clears the instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using log4net;
using MahApps.Metro.Controls;
using Microsoft.Win32;

namespace Liberty
{
    public partial class StatisticsWindow : MetroWindow, IDisposable
    {
        #region Declarations

        private static readonly ILog log = LogManager.GetLogger("Application");

        /// <summary>
        /// The single live window; Dispose sets it back to null so the next Instance call builds a
        /// fresh window.
        /// </summary>
        private static StatisticsWindow _instance = null;

        /// <summary>
        /// Static, so a worker started by an earlier window instance can still be running when a
        /// new window is built; the constructor cancels that one first.
        /// </summary>
        private static BackgroundWorker dataWorker = null;

        private static BackgroundWorker miscDataWorker = null;

        /// <summary>
        /// ID of the Statistics row currently shown as the last job. It is -1 until a job is read
        /// and -2 if the row's ID could not be converted. It is reused by the cartridge-cost dialog
        /// to look up that same row.
        /// </summary>
        private int lastJobID = -1;

        /// <summary>
        /// Static backing lists for the three list boxes, shared by all instances and replaced by
        /// each constructor.
        /// </summary>
        private static ObservableCollectionEx<StatisticsDataPairs> _lastJobData;
        private static ObservableCollectionEx<StatisticsDataPairs> _phData;
        private static ObservableCollectionEx<StatisticsDataPairs> _printerData;

        private static ObservableCollectionEx<StatisticsDataPairs> LastJobData
        {
            get { return _lastJobData; }
            set
            {
                _lastJobData = value;
            }
        }

        private static ObservableCollectionEx<StatisticsDataPairs> PhData
        {
            get { return _phData; }
            set
            {
                _phData = value;
            }
        }

        private static ObservableCollectionEx<StatisticsDataPairs> PrinterData
        {
            get { return _printerData; }
            set
            {
                _printerData = value;
            }
        }

        #endregion

        #region Singleton

        /// <summary>
        /// Lets callers ask whether a window exists without creating one, as the Instance getter
        /// would.
        /// </summary>
        public static bool checkInstance()
        {
            if (_instance == null)
                return false;

            return true;
        }

        public static StatisticsWindow Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new StatisticsWindow();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Private, so windows are only created through Instance.
        /// </summary>
        private StatisticsWindow()
        {
            InitializeComponent();

            HelperUtils.restrictRightButtonClick(this);

            // The wait panel stays up until dataWorker_DoWork hides it at the end of its run.
            Liberty.MessagePanel.Instance.showPanel(Properties.LocalStrings.Please_Wait_Reading_counters_is, this, null, -1);

            // The collections are created before either worker starts, because both workers write
            // into them.
            LastJobData = new ObservableCollectionEx<StatisticsDataPairs>(new System.Collections.ObjectModel.ObservableCollection<StatisticsDataPairs>());

            PhData = new ObservableCollectionEx<StatisticsDataPairs>(new System.Collections.ObjectModel.ObservableCollection<StatisticsDataPairs>());
            PrinterData = new ObservableCollectionEx<StatisticsDataPairs>(new System.Collections.ObjectModel.ObservableCollection<StatisticsDataPairs>());

            // The misc worker only fills fixed labels. Nothing restarts it, so those labels are
            // read once per window.
            miscDataWorker = new BackgroundWorker();
            miscDataWorker.DoWork += delegate { fillMiscData(); };
            miscDataWorker.WorkerSupportsCancellation = true;
            miscDataWorker.RunWorkerAsync();

            if (dataWorker != null && dataWorker.IsBusy)
            {
                dataWorker.CancelAsync();
            }

            dataWorker = new BackgroundWorker();
            dataWorker.WorkerSupportsCancellation = true;
            dataWorker.DoWork += new DoWorkEventHandler(dataWorker_DoWork);
            dataWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Fills the three lists in a fixed order: last job, printhead, then printer totals. An
        /// exception stops the remaining steps, but the panel is hidden either way.
        /// </summary>
        void dataWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                generateLastPrintedInfo();
                generatePrintHeadInfo();
                generatePrinterInfo();
            }
            catch (Exception ex)
            {
                log.Error("error in statistics2 background worker, ex: " + ex.ToString());
            }

            // Outside the try block, so the wait panel also goes away after a failure.
            Liberty.MessagePanel.Instance.hidePanel();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs once per installation, decided by the StatisticsMigrated parameter. If the
        /// parameter is empty, the user is asked whether to recover old statistics. Yes migrates in
        /// a background worker and then refreshes the lists. No marks the parameter with 0.
        /// </summary>
        private async void checkDataMigration()
        {
            var isMigrationUpToDate = SQLiteLogHandler.GetParameter("StatisticsMigrated");

            if (!string.IsNullOrEmpty(isMigrationUpToDate)) return;

            var result = await MetroMessageBox.Show(StatisticsWindow.Instance, Liberty.Properties.LocalStrings.Do_you_want_to_recover_statistical, "", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes) //YES
            {
                MessagePanel.Instance.showPanel(Properties.LocalStrings.Migrating_old_statistical_data_to_the, this, null, -1);

                var migrationWorker = new BackgroundWorker();
                // After migration, reruns the data worker so the totals include the migrated row,
                // unless the worker is already busy.
                migrationWorker.RunWorkerCompleted += delegate
                {
                    if (dataWorker != null && dataWorker.IsBusy) return;

                    if (dataWorker != null)
                        dataWorker.RunWorkerAsync();
                };
                migrationWorker.DoWork += async delegate
                {
                    try
                    {
                        DataTable statisticsTable =
                            SQLiteLogHandler.fnGetDataTable(@"SELECT  ParameterName, Printer FROM tblStatistics");
                        Dictionary<string, string> dict = new Dictionary<string, string>();

                        // Fewer than nine rows in the old table counts as "no previous data", and
                        // only the parameter is set.
                        if (statisticsTable.Rows.Count >= 9)
                        {
                            foreach (var row in statisticsTable.AsEnumerable())
                            {
                                // Maps old parameter names to columns of the new Statistics table.
                                // Names not listed are ignored. A repeated name makes
                                // Dictionary.Add throw, which jumps to the catch block, so
                                // StatisticsMigrated is not set and the user will be asked again.
                                switch (row[0].ToString())
                                {
                                    case "LabelsPrinted":
                                        // One old label count fills both the printed index and the
                                        // page count, so the row reads as a fully printed job.
                                        dict.Add("LastPrintedIndex", Convert.ToInt32(row[1]).ToString());
                                        dict.Add("PageCount", Convert.ToInt32(row[1]).ToString());
                                        break;
                                    case "NumberOfJobs":
                                        dict.Add("JobsIncluded", Convert.ToInt32(row[1]).ToString());
                                        break;
                                    case "PrintedLength":
                                        dict.Add("totalLength", SQLiteLogHandler.convertLengthBack(row[1].ToString()).ToString());
                                        break;
                                    case "PrintedArea":
                                        dict.Add("PrintedArea", SQLiteLogHandler.convertAreaBack(row[1].ToString()).ToString());
                                        break;
                                    case "TotalInk":
                                        dict.Add("inkConsumption", SQLiteLogHandler.convertInkBack(row[1].ToString()).ToString());
                                        break;
                                }
                            }

                            // Type 4 keeps this summary row out of generateLastPrintedInfo, which
                            // only reads Type 2 or lower. The row still adds to the sums in
                            // generatePrinterInfo.
                            dict.Add("Type", "4");
                            dict.Add("Timestamp", DateTime.Now.ToString());

                            SQLiteLogHandler.InsertInto(
                                "Statistics", dict);
                        }
                        else
                            ApplicationLogger.Info("Data migration skipped, no previous statistical data found!");

                        // Set only after a successful copy or a skip; an exception leaves the
                        // parameter unset.
                        SQLiteLogHandler.SetParameter("StatisticsMigrated", 1);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.Error("Error while migrating data from old statistics system, ex: " + ex.ToString());
                    }
                };
                migrationWorker.RunWorkerAsync();
            }
            else
            {
                SQLiteLogHandler.SetParameter("StatisticsMigrated", 0);
            }
        }

        /// <summary>
        /// Sums every Statistics row into one summary list. Stored units are scaled for display;
        /// for example totalInk 2,500,000 gives "2.50 ml", totalLength 12,345 gives "12.35 m" and
        /// totalArea 3,000,000 gives "3.00 m2".
        /// </summary>
        private void generatePrinterInfo()
        {
            PrinterData.Clear();
            // The list box is detached before the collection is refilled from this worker thread,
            // and reattached once filling is done.
            Window1.instance.UIThread(delegate()
            {
                PrinterListBox.ItemsSource = null;
            });

            DataTable datatable =
                    SQLiteLogHandler.fnGetDataTable("select sum(inkConsumption) as totalInk, sum(PrintedArea) as totalArea, sum(totalLength) as totalLength, sum(JobsIncluded) as sumJobs, sum(LastPrintedIndex) as sumLabels from Statistics ");

            if (datatable.Rows.Count > 0)
            {
                string totalInkLabel = string.Empty;
                string numberOfJobsLabel = string.Empty;
                string numberOfLabelsLabel = string.Empty;
                string printedLengthLabel = string.Empty;
                string printedAreaLabel = string.Empty;

                // Captions are read on the UI thread before the rows are built, so each row gets
                // its text.
                Window1.instance.UIThreadSync(delegate ()
                {
                    totalInkLabel = Properties.LocalStrings.Total_Ink1;
                    numberOfJobsLabel = Properties.LocalStrings.Number_of_Jobs1;
                    numberOfLabelsLabel = Properties.LocalStrings.Number_of_Labels1;
                    printedLengthLabel = Properties.LocalStrings.Printed_Length1;
                    printedAreaLabel = Properties.LocalStrings.Printed_Area1;
                });

                // An aggregate query yields one row, so only the first row is read.
                DataRow row = datatable.Rows[0];

                PrinterData.Add(new StatisticsDataPairs(totalInkLabel,
                    (Convert.ToInt64(row["totalInk"]) / 1000000d).ToString("F2", CultureInfo.InvariantCulture) + " ml"));
                PrinterData.Add(new StatisticsDataPairs(numberOfJobsLabel, row["sumJobs"].ToString()));
                PrinterData.Add(new StatisticsDataPairs(numberOfLabelsLabel, row["sumLabels"].ToString()));
                PrinterData.Add(new StatisticsDataPairs(printedLengthLabel,
                    (Convert.ToDouble(row["totalLength"]) / 1000d).ToString("F2", CultureInfo.InvariantCulture) + " m"));
                PrinterData.Add(new StatisticsDataPairs(printedAreaLabel,
                    (Convert.ToDouble(row["totalArea"]) / 1000000d).ToString("F2", CultureInfo.InvariantCulture) + " m2"));
                Window1.instance.UIThread(delegate()
                {
                    PrinterListBox.ItemsSource = PrinterData;
                });
            }
            else
            {
                string noDataAvailableYet = string.Empty;

                Window1.instance.UIThreadSync(delegate ()
                {
                    noDataAvailableYet = Properties.LocalStrings.No_data_available_yet;
                });

                // A single caption row with an empty value takes the place of the totals.
                PrinterData.Add(new StatisticsDataPairs(noDataAvailableYet, ""));
                Window1.instance.UIThread(delegate()
                {
                    PrinterListBox.ItemsSource = PrinterData;
                });
            }

        }

        /// <summary>
        /// Reads the printhead's counters from the print engine and shows its serial number, counts
        /// and an estimated printed length. If any expected key is missing, the lookup throws; the
        /// error is logged and the list stays detached.
        /// </summary>
        private void generatePrintHeadInfo()
        {
            try
            {

                PhData.Clear();
                Window1.instance.UIThread(delegate()
                {
                    PrintHeadListBox.ItemsSource = null;
                });

                var phData = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPHData();

                // A null or empty result means the printhead could not be read. A single message
                // row is shown and the method stops.
                if (phData == null || phData.Count == 0)
                {
                    string cannotQueryThePrinthead = string.Empty;

                    Window1.instance.UIThreadSync(delegate ()
                    {
                        cannotQueryThePrinthead = Properties.LocalStrings.Cannot_query_the_Printhead;
                    });

                    PhData.Add(new StatisticsDataPairs(cannotQueryThePrinthead, ""));

                    Window1.instance.UIThread(delegate()
                    {
                        PrintHeadListBox.ItemsSource = PhData;
                    });
                    return;
                }

                string serialNumber = string.Empty;
                string reinsertionCount = string.Empty;
                string primingCount = string.Empty;
                string printedLenghEstimate = string.Empty;
                Window1.instance.UIThreadSync(delegate ()
                {
                    serialNumber = Properties.LocalStrings.Serial_Number;
                    reinsertionCount = Properties.LocalStrings.Reinsertion_Count;
                    primingCount = Properties.LocalStrings.Priming_Count;
                    printedLenghEstimate = Properties.LocalStrings.Printed_Lengh_Estimate;
                });

                PhData.Add(new StatisticsDataPairs(serialNumber, phData["Serial#"]));
                PhData.Add(new StatisticsDataPairs(reinsertionCount, phData["ReinsertionCount"]));
                // The shown priming count adds reinsertions to primings; for example 3 primings
                // and 2 reinsertions show as 5.
                PhData.Add(new StatisticsDataPairs(primingCount,
                    (Convert.ToInt32(phData["PrimingCount"]) + Convert.ToInt32(phData["ReinsertionCount"])).ToString()));

                // Power-on units are reduced by two per reinsertion and two per priming, then
                // scaled. Example: 1000 units, 2 reinsertions and 3 primings give (1000 - 4 - 6) *
                // 5 * 0.95 * 228.6 / 1000 = 1074.99, shown as "1075.0 m".
                double lengthPrintedInMeters = ((Convert.ToDouble(phData["Poweron(x5sec)"]) - Convert.ToDouble(phData["ReinsertionCount"]) * 2 - Convert.ToDouble(phData["PrimingCount"]) * 2) * 5 * 0.95 * 228.6) / 1000.0;

                PhData.Add(new StatisticsDataPairs(printedLenghEstimate, lengthPrintedInMeters.ToString("F1", CultureInfo.InvariantCulture) + " m"));
                Window1.instance.UIThread(delegate()
                {
                    PrintHeadListBox.ItemsSource = PhData;
                });

            }
            catch (Exception ex)
            {
                log.Error("Error in generatePrintHeadInfo ex: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reads values that do not change during the window's life and writes them into labels
        /// with one UI-thread call.
        /// </summary>
        private void fillMiscData()
        {
            int serviceTagInt = -1;
            try
            {
                // A missing key or value gives the default -1. A value that is not an int makes
                // the cast throw, which is also mapped to -1.
                serviceTagInt = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer\Version6", "ClientID", -1);
            }
            catch (Exception)
            {
                serviceTagInt = -1;
            }

            string serviceTag = serviceTagInt.ToString();
            // Only numbers of nine or more characters are formatted, using their first nine digits
            // in groups of three; for example 123456789 becomes "123 456 789". The default -1 has
            // two characters and leaves the label empty.
            if (serviceTag != null && serviceTag.Length >= 9)
                serviceTag = serviceTag.Substring(0, 3) + " " + serviceTag.Substring(3, 3) + " " + serviceTag.Substring(6, 3);
            else serviceTag = "";

            string fimwareText = "n/a";
            string engineSerialText = "n/a";
            string phSerialText = "n/a";

            // Engine values are read only when the config allows an engine connection and the
            // connection check passes; otherwise they stay "n/a".
            if ((ConfigFileHandler.connectToEngine) && CyvoFen.NSControllerOneThread.Instance.communicationController.comComponent.CheckConnection())
            {
                fimwareText = CyvoFen.NSControllerOneThread.Instance.getMaintenanceControl().GetFwVersion();
                engineSerialText = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetEngineSerialNumber().Trim();
                phSerialText = CyvoFen.NSControllerOneThread.Instance.GetPrintEngineController().GetPrintheadSerialNumber().Trim();
            }

            Window1.instance.UIThread(delegate()
            {
                lblServiceTagValue.Content = serviceTag;
                lblFirmware.Content = fimwareText;
                engineSerialNumber.Content = engineSerialText;
                printheadSerialNumber.Content = phSerialText;
                lblPrinterName.Content = ConfigFileHandler.PrinterName;
                lblLibertyVersion.Content = ConfigFileHandler.libertyVersion;
                // Null config values are shown as empty text.
                lblCustomerName.Content = (ConfigFileHandler.customerName ?? "");
                lblResellerName.Content = (ConfigFileHandler.resellerName ?? "");
                lblPhoneNumber.Content = (ConfigFileHandler.resellerPhone ?? "");
                lblEmailAddress.Text = ConfigFileHandler.resellerEmail ?? "";
                lblWebAddress.Text = ConfigFileHandler.resellerWeb ?? "";
            });

        }

        /// <summary>
        /// Shows the newest Statistics row of Type 2 or lower with a printed index above 0. If that
        /// row is already shown, the method returns without rebuilding the list, so a refresh does
        /// not redraw unchanged data.
        /// </summary>
        private void generateLastPrintedInfo()
        {
            DataTable datatable =
                SQLiteLogHandler.fnGetDataTable(
                    "select * from Statistics where LastPrintedIndex >0 AND Type <= 2 Order by Timestamp DESC Limit 1");
            if (datatable.Rows.Count > 0)
            {
                DataRow row = datatable.Rows[0];

                int jobID = -2;
                try
                {
                    jobID = Convert.ToInt32(row["ID"]);
                }
                catch (Exception) { }

                // A first read (lastJobID -1) or an unreadable ID (-2) always rebuilds the list.
                if (jobID != -2 && lastJobID != -1 && jobID == lastJobID) return;

                Window1.instance.UIThread(delegate()
                {
                    LastJobListBox.ItemsSource = null;
                });
                LastJobData.Clear();

                // Stored before the rows are built, so the cost dialog refers to this row even if
                // a later step throws.
                lastJobID = jobID;

                string labelsPrintedLabel = string.Empty;
                string finalStateLabel = string.Empty;
                string imageSizeLabel = string.Empty;
                string printedLengthLabel = string.Empty;
                string printedAreaLabel = string.Empty;
                string inkCostLabel = string.Empty;
                string cartrCostLabel = string.Empty;
                string inkConsumptionLabel = string.Empty;
                string printedAtLabel = string.Empty;

                Window1.instance.UIThreadSync(delegate ()
                {
                    labelsPrintedLabel = Properties.LocalStrings.Labels_Printed;
                    finalStateLabel = Properties.LocalStrings.Final_State;
                    imageSizeLabel = Properties.LocalStrings.Image_Size;
                    printedLengthLabel = Properties.LocalStrings.Printed_Length1;
                    printedAreaLabel = Properties.LocalStrings.Printed_Area1;
                    inkCostLabel = Properties.LocalStrings.Ink_Cost_Label;
                    cartrCostLabel = Properties.LocalStrings.Cartridge_Cost_not_set;
                    inkConsumptionLabel = Properties.LocalStrings.Ink_consumption;
                    printedAtLabel = Properties.LocalStrings.Printed_at;
                });

                LastJobData.Add(new StatisticsDataPairs(labelsPrintedLabel, row["LastPrintedIndex"].ToString() + "/" + row["PageCount"].ToString()));
                System.Threading.Thread.Sleep(50);
                LastJobData.Add(new StatisticsDataPairs(finalStateLabel, row["EndState"].ToString()));
                System.Threading.Thread.Sleep(50);
                LastJobData.Add(new StatisticsDataPairs(imageSizeLabel, row["imageWidth"].ToString() + " inch x " + row["imageHeight"].ToString() + " inch"));
                // Each optional value has its own try block, so bad data drops only that row and
                // the remaining rows are still added.
                try
                {
                    LastJobData.Add(new StatisticsDataPairs(printedLengthLabel, Convert.ToDouble(row["totalLength"]).ToString("F2", CultureInfo.InvariantCulture) + " mm"));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                System.Threading.Thread.Sleep(50);

                try
                {
                    ApplicationLogger.Info("cartridge price on startup: " + ConfigFileHandler.cartridgePrice);
                    // Area is labels times image height times width in square inches, then scaled
                    // to square metres. For example, 100 labels of 3 x 2 inch give 100 * 6 *
                    // 645.16 / 1,000,000 = 0.387, shown as "0.39 m2".
                    double currLastPrintedArea = Convert.ToDouble(row["LastPrintedIndex"]) * Convert.ToDouble(row["imageHeight"]) * Convert.ToDouble(row["imageWidth"]) * 645.16 / 1000000.0;
                    LastJobData.Add(new StatisticsDataPairs(printedAreaLabel, currLastPrintedArea.ToString("F2", CultureInfo.InvariantCulture) + " m2"));
                }
                catch (Exception)
                {
                    log.Error("invalid data when trying to collect statistical info");
                }
                System.Threading.Thread.Sleep(50);

                try
                {
                    LastJobData.Add(new StatisticsDataPairs(inkConsumptionLabel, (Convert.ToInt64(row["inkConsumption"]) / 1000000d).ToString("F4", CultureInfo.InvariantCulture) + " ml"));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                System.Threading.Thread.Sleep(50);
                // The query guarantees LastPrintedIndex > 0, so the division is defined. Example:
                // 5,000,000 consumption units over 100 labels with a price of 50 gives 5 / 100 /
                // 250 * 50 = 0.01, shown as "0.0100". This line has no try block, so a bad value
                // ends the whole refresh.
                double inkCost = (Convert.ToInt64(row["inkConsumption"]) / 1000000.0 / Convert.ToDouble(row["LastPrintedIndex"]) / 250.0 * ConfigFileHandler.cartridgePrice);
                // Without a positive cartridge price, the "not set" caption is shown in place of a
                // cost.
                LastJobData.Add(new StatisticsDataPairs(inkCostLabel, ConfigFileHandler.cartridgePrice > 0
                    //take a standard cartridge with 250 ml and calculate the cost per ml
                    ? inkCost.ToString("F4", CultureInfo.InvariantCulture) + " " + ConfigFileHandler.currency
                    : cartrCostLabel));

                System.Threading.Thread.Sleep(100);

                // Stays as the placeholder text if the timestamp is not a number or cannot be
                // converted.
                String printedAt = "Bad format!";

                try
                {
                    // Timestamp is read as Unix time and formatted with the UI culture's date
                    // format.
                    printedAt = HelperUtils.UnixTimeStampToDateTime(Convert.ToInt64(row["Timestamp"]), true)
                        .ToString(System.Threading.Thread.CurrentThread.CurrentUICulture.DateTimeFormat);
                }
                catch (Exception)
                {
                }

                LastJobData.Add(new StatisticsDataPairs(printedAtLabel, printedAt));
                Window1.instance.UIThread(delegate()
                {
                    LastJobListBox.ItemsSource = LastJobData;
                });
            }
            else
            {
                // With no printed job there is no list box detach, and only a single caption row
                // is shown.
                LastJobData.Clear();
                string noJobsYet = string.Empty;

                Window1.instance.UIThreadSync(delegate ()
                {
                    noJobsYet = Properties.LocalStrings.No_Jobs_yet;
                });

                LastJobData.Add(new StatisticsDataPairs(noJobsYet, ""));
                Window1.instance.UIThread(delegate()
                {
                    LastJobListBox.ItemsSource = LastJobData;
                });
            }
        }

        /// <summary>
        /// Hides the wait panel as well, since it is still up if the window closes while the data
        /// worker is running.
        /// </summary>
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Dispose();
            MessagePanel.Instance.hidePanel();
        }

        private void DockPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Opens the cartridge-cost input box; StatisticsOkButton_OnClick and
        /// StatisticsCancelButton_OnClick hide it again.
        /// </summary>
        private void CartridgeCostButton_OnClick(object sender, RoutedEventArgs e)
        {
            StatisticsInputBox.Visibility = Visibility.Visible;
        }

        private void cartCostText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            cartCostText.Text = "";
        }

        private void currencyText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            currencyText.Text = "";
        }

        /// <summary>
        /// Parses the entered cartridge price, keeping it in config. It then recomputes the ink
        /// cost of the shown job in place without a full refresh. Invalid input leaves the input
        /// box open.
        /// </summary>
        private void StatisticsOkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Keeps only digits and the current culture's decimal separator; for example "€
            // 1,234.50" in an en-US culture becomes "1234.50".
            string cartPriceCleared = System.Text.RegularExpressions.Regex.Replace(cartCostText.Text, @"[^0-9" + System.Text.RegularExpressions.Regex.Escape(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) + "]", "");
            ApplicationLogger.Info("cartridge price raw value: " + ConfigFileHandler.cartridgePrice);
            try
            {
                // Empty text makes the conversion throw, and the handler returns with the box
                // still open. The value is assigned before the check, so a zero price is stored
                // even though the handler returns.
                ConfigFileHandler.cartridgePrice = Convert.ToDouble(cartPriceCleared);
                if (ConfigFileHandler.cartridgePrice <= 0)
                    return;
            }
            catch (Exception)
            {
                return;
            }

            ApplicationLogger.Info("cartridge price after setting it: " + ConfigFileHandler.cartridgePrice);

            if (!string.IsNullOrEmpty(currencyText.Text))
                ConfigFileHandler.currency = currencyText.Text;

            // If no row matches lastJobID, for instance while it is still -1, only the input box
            // is hidden.
            DataTable datatable =
                    SQLiteLogHandler.fnGetDataTable("select LastPrintedIndex,inkConsumption from Statistics where ID = " + lastJobID);

            if (datatable.Rows.Count >= 1)
            {
                DataRow row = datatable.Rows[0];
                double inkCost = (Convert.ToInt64(row["inkConsumption"]) / 1000000.0 / Convert.ToDouble(row["LastPrintedIndex"]) / 250.0 * ConfigFileHandler.cartridgePrice);

                // The cost row is found by its localized caption. Single throws unless exactly one
                // row has that caption, so this relies on the list built by
                // generateLastPrintedInfo.
                if (LastJobData.Count > 0)
                {
                    //override ink cost data
                    StatisticsDataPairs costPair = LastJobData.Single(x => x.Name.Equals(Liberty.Properties.LocalStrings.Ink_Cost_Label));
                    costPair.Value = inkCost.ToString("F4", CultureInfo.InvariantCulture) + " " + ConfigFileHandler.currency;
                }
            }
            StatisticsInputBox.Visibility = Visibility.Hidden;
        }

        private void StatisticsCancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            StatisticsInputBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Reruns the data worker only when it is idle. A click during a run is ignored, and
        /// nothing happens if no worker exists.
        /// </summary>
        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (dataWorker != null)
            {
                if (dataWorker.IsBusy)
                {
                   return; 
                }
                else
                {
                    dataWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Asks both workers to stop; their DoWork code does not check for cancellation. The window
        /// is then closed and the singleton is cleared so that Instance builds a new window.
        /// </summary>
        public void Dispose() //IDisposable implementation - close Window
        {
            if (dataWorker != null && dataWorker.IsBusy)
            {
                dataWorker.CancelAsync();
            }
            if (miscDataWorker != null && miscDataWorker.IsBusy)
            {
                miscDataWorker.CancelAsync();
            }
            this.Close();
            _instance = null;
        }

        /// <summary>
        /// Migration starts on Loaded, after the constructor has already started the first data
        /// refresh; a completed migration triggers a second refresh.
        /// </summary>
        private void StatisticsWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            checkDataMigration();
        }

        #endregion
    }
}
