/*
 * Editor control for an intervals entry bound through DataContext. Text in the edit box is parsed
 * by ConfigFileHandler.CreateIntervallsConfigEntry on Return or OK, and the parsed Value plus the
 * raw text are written back to the bound IntervallsConfigEntry. A parse failure shows an error
 * dialog and leaves the entry unchanged. Dragging the name starts a move of the bound entry, and
 * the edit button opens the menu set through EditButtonContextMenu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for IntervallsConfigControl.xaml
    /// </summary>
    public partial class IntervallsConfigControl : UserControl
    {
        public IntervallsConfigControl()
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

        /// <summary>
        /// Handling the right-button release keeps right click from opening the edit menu, so it
        /// opens only through Button_Click, which needs EditButtonContextMenu to have been set
        /// first.
        /// </summary>
        private void Button_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.editButton.ContextMenu.IsOpen = true;
        }

        private void edit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                try
                {
                    IntervallsConfigEntry entry = this.DataContext as IntervallsConfigEntry;
                    IntervallsConfigEntry newEntry = ConfigFileHandler.CreateIntervallsConfigEntry(entry.Name, edit.Text);
                    // An empty parse result counts as an error only when text was typed, so
                    // clearing the box and pressing Return stores the parsed Value and an empty
                    // IntervallStr.
                    if (newEntry.Value.Count == 0 && edit.Text.Length != 0)
                    {
                        MessageDialog error = new MessageDialog("Invalid syntax!");
                        error.ShowDialog();
                    }
                    else
                    {
                        entry.Value = newEntry.Value;
                        entry.IntervallStr = edit.Text;
                    }
                }
                catch (Exception)
                {
                    MessageDialog error = new MessageDialog("Invalid syntax!");
                    error.ShowDialog();
                }
            }
        }

        private void name_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // The bound entry travels under the "DragSource" key, and a drop target has to
                // read it back under that same key.
                DataObject data = new DataObject();
                data.SetData("DragSource", this.DataContext);
                DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Like Return, OK updates Value and also stores the text in IntervallStr.
        /// </summary>
        private void ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IntervallsConfigEntry entry = this.DataContext as IntervallsConfigEntry;
                IntervallsConfigEntry newEntry = ConfigFileHandler.CreateIntervallsConfigEntry(entry.Name, edit.Text);
                if (newEntry.Value.Count == 0 && edit.Text.Length != 0)
                {
                    MessageDialog error = new MessageDialog("Invalid syntax!");
                    error.ShowDialog();
                }
                else
                {
                    entry.Value = newEntry.Value;
                    entry.IntervallStr = edit.Text;
                }
            }
            catch (Exception)
            {
                // Any exception from parsing ends here with the same message and no change,
                // including the one raised when DataContext is not an IntervallsConfigEntry and
                // entry.Name is read from null.
                MessageDialog error = new MessageDialog("Invalid syntax!");
                error.ShowDialog();
            }
        }
    }
}
