/*
 * Editor control whose text boxes accept only numeric characters, at most three at a time, with an
 * edit button whose context menu is supplied through EditButtonContextMenu and opened by left
 * click rather than right click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LibertyConfigEditor
{
    /// <summary>
    /// Interaction logic for IPConfigControl.xaml
    /// </summary>
    public partial class IPConfigControl : UserControl
    {
        public IPConfigControl()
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
        /// Text that Convert.ToByte cannot parse is rejected, and a box already holding three
        /// characters rejects further input unless some text is selected, so that typing then
        /// replaces the selection.
        /// </summary>
        private void bytes_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBox t = sender as TextBox;
            try
            {
                Convert.ToByte(e.Text);
            }
            catch (FormatException)
            {
                e.Handled = true;
            }

            if (t.Text.Length == 3 && t.SelectionLength == 0)
            {
                e.Handled = true;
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
