/*
 * Editor control for an integer list entry. The list shows an ObservableCollection<int> from
 * ItemsSource, and the text box supplies new numbers. Add and remove change that collection in
 * place and flag the bound ConfigEntry as Changed. The add and remove buttons are enabled only
 * while there is text or a selection, and the edit button opens the menu set through
 * EditButtonContextMenu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for ListConfigControl.xaml
    /// </summary>
    public partial class ListConfigControl : UserControl
    {
        public ListConfigControl()
        {
            InitializeComponent();
        }

        public System.Windows.Controls.ContextMenu EditButtonContextMenu
        {
            set
            {
                this.editButton.ContextMenu = value;
            }
        }

        private void add_Click(object sender, RoutedEventArgs e)
        {
            // If ItemsSource is not an ObservableCollection<int>, nothing is added. Text that
            // int.TryParse rejects, such as a number beyond the int range, is ignored silently,
            // and the box is not cleared in either case.
            ObservableCollection<int> items = this.list.ItemsSource as ObservableCollection<int>;

            if (items != null)
            {
                if (newValue.Text.Length > 0)
                {
                    int number;
                    if (int.TryParse(newValue.Text, out number))
                    {
                        items.Add(number);
                        (this.DataContext as ConfigEntry).Changed = true;
                    }
                }
            }
        }

        private void remove_Click(object sender, RoutedEventArgs e)
        {
            if (this.list.SelectedIndex != -1)
            {
                ObservableCollection<int> items = this.list.ItemsSource as ObservableCollection<int>;

                if (items != null)
                {
                    items.RemoveAt(this.list.SelectedIndex);
                    (this.DataContext as ConfigEntry).Changed = true;
                }
            }
        }

        private void newValue_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Filtering applies only when the source is exactly ObservableCollection<int>, and
            // characters that Convert.ToInt32 cannot parse are then blocked.
            if (this.list.ItemsSource.GetType() == typeof(ObservableCollection<int>))
            {
                try
                {
                    Convert.ToInt32(e.Text);
                }
                catch (FormatException)
                {
                    e.Handled = true;
                }
            }
        }

        private void Button_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.editButton.ContextMenu.IsOpen = true;
        }

        private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Disabling remove while nothing is selected matches the -1 check in remove_Click.
            this.remove.IsEnabled = this.list.SelectedIndex != -1;
        }

        private void newValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (newValue.Text.Length > 0)
            {
                add.IsEnabled = true;
            }
            else
            {
                add.IsEnabled = false;
            }
        }
    }
}
