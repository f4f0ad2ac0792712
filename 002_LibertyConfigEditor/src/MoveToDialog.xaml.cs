/*
 * Modal dialog for picking a group by index. The first entry is preselected on load, OK sets
 * DialogResult to true and closes the dialog, and the caller then reads SelectedGroupIndex.
 */
using System.Windows;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    public partial class MoveToDialog : Window
    {
        public MoveToDialog()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        public int SelectedGroupIndex
        {
            get
            {
                return this.group.SelectedIndex;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            this.group.SelectedIndex = 0;
        }
    }
}
