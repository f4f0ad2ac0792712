/*
 * Editor control for a boolean entry whose edit button opens a context menu that the owner
 * supplies through EditButtonContextMenu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for BoolConfigControl.xaml
    /// </summary>
    public partial class BoolConfigControl : UserControl
    {
        public ContextMenu EditButtonContextMenu
        {
            set { editButton.ContextMenu = value; }
        }

        public BoolConfigControl()
        {
            InitializeComponent();

        }

        private void Button_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the right-button release as handled keeps a right-click from opening the
            // menu, so it opens on a normal click instead.
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            editButton.ContextMenu.IsOpen = true;
        }

    }
}
