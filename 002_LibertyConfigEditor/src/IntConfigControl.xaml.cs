/*
 * Editor control for an integer entry that uses the same context-menu edit button as the boolean
 * control and accepts typed text only if it parses as an integer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for IntConfigControl.xaml
    /// </summary>
    public partial class IntConfigControl : UserControl
    {

        public ContextMenu EditButtonContextMenu
        {
            set { editButton.ContextMenu = value; }
        }

        public IntConfigControl()
        {
            InitializeComponent();

        }
        private void Button_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            editButton.ContextMenu.IsOpen = true;
        }

        private void value_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Each keystroke's text is parsed on its own, so a lone minus sign is refused as
                // well. A failed parse marks the input as handled, which keeps it out of the box.
                Convert.ToInt32(e.Text);
            }
            catch (System.Exception ex)
            {
                e.Handled = true;
            }
        }
    }
}
