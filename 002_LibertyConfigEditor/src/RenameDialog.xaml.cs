/*
 * Modal dialog that asks for a new name. OK sets DialogResult to true, and the caller reads
 * NewName, which is the box text as typed.
 */
using System.Windows;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for RenameDialog.xaml
    /// </summary>
    public partial class RenameDialog : Window
    {
        public RenameDialog()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        public string NewName
        {
            get
            {
                return this.name.Text;
            }
        }

        private void name_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OK stays enabled only while the box holds at least one character, so an empty name
            // cannot be confirmed through that button.
            if (name.Text.Length > 0)
            {
                this.ok.IsEnabled = true;
            }
            else
            {
                this.ok.IsEnabled = false;
            }
        }
    }
}
