/*
 * Modal dialog that gathers a name, a target group and a value type, then builds a fresh entry of
 * that type with a default value. Callers read SelectedGroupIndex and SelectedType after it closes
 * with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for AddEntryDialog.xaml
    /// </summary>
    public partial class AddEntryDialog : Window
    {
        public AddEntryDialog()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        }
        public int SelectedGroupIndex
        {
            get { return group.SelectedIndex; }
        }

        public ConfigEntry SelectedType
        {
            get 
            {
                // The index must follow the order of the type list's items; any other index, such
                // as -1 when nothing is chosen, returns null.
                switch (type.SelectedIndex)
                {
                    case 0:
                        return new IntConfigEntry(name.Text, 0);
                    case 1:
                        return new BoolConfigEntry(name.Text, true);
                    case 2:
                        return new StringConfigEntry(name.Text, "");
                    case 3:
                        return new ListConfigEntry<int>(name.Text, ',');
                    case 4:
                        return new IntervallsConfigEntry(name.Text, "");
                    case 5:
                        System.Net.IPAddress ip;
                        System.Net.IPAddress.TryParse("0.0.0.0", out ip);
                        return new IPConfigEntry(name.Text, ip);
                }
                return null;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Preselects the first group so that SelectedGroupIndex is not -1 by default.
            group.SelectedIndex = 0;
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
