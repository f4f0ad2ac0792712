using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Liberty.Keyboard;
using MahApps.Metro.Controls;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for MyLabels.xaml: lists the stored labels (*.prn) of the label directory,
    /// shows the preview that lies beside a label and prints the chosen one as a stored label.
    /// </summary>
    public partial class MyLabels : MetroWindow, IDisposable
    {
        /// <summary>
        /// There is a single window. Instance creates it on first access, and Dispose clears it.
        /// </summary>
        private static MyLabels _instance = null;

        private MainController controller;

        public static bool checkInstance()
        {
            return _instance != null;
        }

        public static MyLabels Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MyLabels();
                }
                return _instance;
            }
        }

        private MyLabels()
        {
            InitializeComponent();
            HelperUtils.restrictRightButtonClick(this);
            TouchScreenKeyboard.SetTouchScreenKeyboard(copiesBox, !ConfigFileHandler.disableKeybrdInMyLabels);
            labelList.ItemsSource = listLabelFiles();
        }

        public void setController(MainController controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// The names of the label files in the label directory.
        /// </summary>
        public static string[] listLabelFiles()
        {
            if (!Directory.Exists(ConfigFileHandler.LabelDirectory))
            {
                return new string[0];
            }
            return Directory.GetFiles(ConfigFileHandler.LabelDirectory, "*.prn").Select(Path.GetFileName).ToArray();
        }

        /// <summary>
        /// The preview is the .png, else the .jpg, of the label's name.
        /// </summary>
        private void labelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            preview.Source = null;
            string file = labelList.SelectedItem as string;
            if (file == null)
            {
                return;
            }
            string picture = Path.GetFullPath(ConfigFileHandler.LabelDirectory + "\\" + Path.GetFileNameWithoutExtension(file));
            foreach (string extension in new string[] { ".png", ".jpg" })
            {
                if (File.Exists(picture + extension))
                {
                    preview.Source = new BitmapImage(new Uri(picture + extension, UriKind.Absolute));
                    return;
                }
            }
        }

        private void printButton_Click(object sender, RoutedEventArgs e)
        {
            string file = labelList.SelectedItem as string;
            int copies;
            if (file == null || !int.TryParse(copiesBox.Text, out copies) || copies < 1)
            {
                return;
            }
            PrintJob job = new PrintJob(ConfigFileHandler.LabelDirectory + "\\" + file);
            job.SetStoredLabel(true);
            job.SetCopiesSameJob(copies);
            controller.print(job);
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Dispose();
        }

        public void Dispose()
        {
            this.Close();
            _instance = null;
        }
    }
}
