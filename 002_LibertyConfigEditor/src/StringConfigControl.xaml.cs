/*
 * Editor control for a string entry whose code-behind only wires the edit button. The owner sets
 * its context menu through EditButtonContextMenu, a left click opens it, and a handled
 * right-button release keeps right click from opening it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for StringConfigControl.xaml
    /// </summary>
    public partial class StringConfigControl : UserControl
    {
        public StringConfigControl()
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

        private void Button_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.editButton.ContextMenu.IsOpen = true;
        }
    }
}
