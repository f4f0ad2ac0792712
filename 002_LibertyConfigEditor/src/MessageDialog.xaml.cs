/*
 * Shows a given message in a modal WPF window; clicking OK closes it with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    public partial class MessageDialog : Window
    {
        public MessageDialog(string _message)
        {
            InitializeComponent();
            message.Text = _message;
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        }
    }
}
