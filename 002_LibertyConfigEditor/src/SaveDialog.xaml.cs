using System.Windows;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for SaveDialog.xaml: asks whether the changed configuration is saved.
    /// </summary>
    public partial class SaveDialog : Window
    {
        public SaveDialog()
        {
            InitializeComponent();
        }

        private void yes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
