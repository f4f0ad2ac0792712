/*
 * Modal dialog for choosing a group by index, and the caller reads SelectedGroupIndex after
 * ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for RemoveGroupDialog.xaml
    /// </summary>
    public partial class RemoveGroupDialog : Window
    {
        public RemoveGroupDialog()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Preselecting the first item makes SelectedGroupIndex 0 rather than -1 when the list
            // has items and the user changes nothing.
            this.group.SelectedIndex = 0;
        }

        public int SelectedGroupIndex
        {
            get
            {
                return this.group.SelectedIndex;
            }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
