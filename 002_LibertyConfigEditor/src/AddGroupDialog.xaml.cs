/*
 * Modal dialog asking for a group name. OK closes it with a true result, and GroupName then
 * returns the typed text, which the handler below keeps from being empty by disabling OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for AddGroupDialog.xaml
    /// </summary>
    public partial class AddGroupDialog : Window
    {
        public AddGroupDialog()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public string GroupName
        {
            get 
            {
                return name.Text;
            }
        }

        private void name_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (name.Text.Length > 0)
                ok.IsEnabled = true;
            else
                ok.IsEnabled = false;
        }
    }
}
