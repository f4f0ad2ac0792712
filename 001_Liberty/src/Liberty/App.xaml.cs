using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Liberty.Properties;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for App.xaml: reads LibertyConfig.ini, applies the saved UI language and
    /// shows the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set when the main window could not be built and the program exits on purpose.
        /// </summary>
        public static bool handledException = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            ConfigFileHandler.LoadParameters();
            // Critical errors in LibertyConfig.ini have been shown and the controller closed.
            if (PrinterManager.LibertyIsShuttingDown)
            {
                Shutdown();
                return;
            }

            // The saved setting wins over the config file language, as in languageHandler.
            string lang = Settings.Default.language;
            if (String.IsNullOrEmpty(lang))
            {
                lang = ConfigFileHandler.lang;
            }
            try
            {
                SetCulture(new CultureInfo(lang));
                // The state names were built while the config was read, in the culture before.
                MainController.EngineStatus.ReloadTranslationsDictionary();
                MainController.PrintManagerSM.ReloadTranslationsDictionary();
            }
            catch (CultureNotFoundException)
            {
                ApplicationLogger.Error("Unknown language in settings: " + lang);
            }

            MainWindow = new Window1();
            MainWindow.Show();
        }

        /// <summary>
        /// An exception that nothing caught on the UI thread is logged, and Liberty keeps running
        /// unless it is already exiting on purpose.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ApplicationLogger.Error("Unhandled exception on the UI thread", e.Exception);
            e.Handled = !handledException;
        }

        private static void SetCulture(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentUICulture = ci;
            LocalStrings.Culture = ci;
        }

        /// <summary>
        /// Switches the UI culture and rebuilds the main window in it; the caller has closed the
        /// other windows already.
        /// </summary>
        public static void ChangeCulture(CultureInfo ci)
        {
            SetCulture(ci);
            Window1 oldWindow = Window1.instance;
            Window1 newWindow = new Window1(oldWindow);
            Current.MainWindow = newWindow;
            newWindow.Show();
            oldWindow.Close();
        }
    }
}
