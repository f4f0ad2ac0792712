// Stand-in for MahApps.Metro's DialogManager: message, password and custom dialogs shown over a MetroWindow.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// Dialogs are shown inside the window, on a layer over its content (DialogOverlay), and the
    /// calls return at once. Every method must be called on the window's thread. The returned
    /// tasks run their continuations asynchronously, so code awaiting them, or blocking on them
    /// from another thread, never runs inside the button click that answers the dialog.
    /// </summary>
    public static class DialogManager
    {
        /// <summary>
        /// Shows the title, the message and the buttons of the style (affirmative; then negative;
        /// then the first auxiliary) with the texts of the settings. The task ends with the button
        /// that was pressed, once the dialog is gone.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style, MetroDialogSettings settings)
        {
            CheckWindow(window);
            if (settings == null)
            {
                settings = new MetroDialogSettings();
            }

            TaskCompletionSource<MessageDialogResult> completion = new TaskCompletionSource<MessageDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            BaseMetroDialog dialog = new BaseMetroDialog();
            Action<MessageDialogResult> answer = result =>
            {
                HideDialog(dialog);
                completion.TrySetResult(result);
            };

            StackPanel buttons = NewButtonRow();
            Button affirmative = AddButton(buttons, settings.AffirmativeButtonText, () => answer(MessageDialogResult.Affirmative));
            if (style == MessageDialogStyle.AffirmativeAndNegative || style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
            {
                AddButton(buttons, settings.NegativeButtonText, () => answer(MessageDialogResult.Negative));
            }
            if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
            {
                AddButton(buttons, settings.FirstAuxiliaryButtonText, () => answer(MessageDialogResult.FirstAuxiliary));
            }

            dialog.Content = NewLayout(title, message, null, buttons);
            ShowDialog(window, dialog, affirmative);
            return completion.Task;
        }

        /// <summary>
        /// Shows the title, the message, a password box and the affirmative and negative buttons.
        /// onShown gets the password box once the dialog is shown. The task ends once the dialog is
        /// gone: true when the affirmative button was pressed with one of the passwords entered,
        /// false otherwise.
        /// </summary>
        public static Task<bool> ShowPasswordAsync(MetroWindow window, string title, string message, string[] passwords, Action<PasswordBox> onShown, PasswordDialogSettings settings)
        {
            CheckWindow(window);
            if (settings == null)
            {
                settings = new PasswordDialogSettings();
            }

            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            BaseMetroDialog dialog = new BaseMetroDialog();
            PasswordBox passwordBox = new PasswordBox { Margin = new Thickness(0, 10, 0, 0) };
            Action<bool> answer = result =>
            {
                HideDialog(dialog);
                completion.TrySetResult(result);
            };

            StackPanel buttons = NewButtonRow();
            AddButton(buttons, settings.AffirmativeButtonText, () => answer(passwords != null && Array.IndexOf(passwords, passwordBox.Password) >= 0));
            AddButton(buttons, settings.NegativeButtonText, () => answer(false));

            dialog.Content = NewLayout(title, message, passwordBox, buttons);
            ShowDialog(window, dialog, passwordBox);
            if (onShown != null)
            {
                onShown(passwordBox);
            }
            return completion.Task;
        }

        /// <summary>
        /// Shows the dialog over the window; a dialog that is already shown stays as it is.
        /// </summary>
        public static Task ShowMetroDialogAsync(this MetroWindow window, BaseMetroDialog dialog)
        {
            CheckWindow(window);
            if (dialog == null)
            {
                throw new ArgumentNullException("dialog");
            }
            if (dialog.Overlay == null)
            {
                ShowDialog(window, dialog, null);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes the dialog away; a dialog that is not shown is left alone.
        /// </summary>
        public static Task HideMetroDialogAsync(this MetroWindow window, BaseMetroDialog dialog)
        {
            CheckWindow(window);
            if (dialog == null)
            {
                throw new ArgumentNullException("dialog");
            }
            HideDialog(dialog);
            return Task.CompletedTask;
        }

        private static void CheckWindow(MetroWindow window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }
            window.Dispatcher.VerifyAccess();
        }

        /// <summary>
        /// Puts the dialog on a new overlay over the window's content and, once it is loaded, gives
        /// the keyboard focus to focusTarget (if any).
        /// </summary>
        private static void ShowDialog(MetroWindow window, BaseMetroDialog dialog, IInputElement focusTarget)
        {
            UIElement content = window.Content as UIElement;
            AdornerLayer adornerLayer = content == null ? null : AdornerLayer.GetAdornerLayer(content);
            if (adornerLayer == null)
            {
                throw new InvalidOperationException("A dialog can only be shown over a window that has been shown and has content.");
            }

            if (focusTarget != null)
            {
                RoutedEventHandler focusOnLoad = null;
                focusOnLoad = (sender, e) =>
                {
                    dialog.Loaded -= focusOnLoad;
                    Keyboard.Focus(focusTarget);
                };
                dialog.Loaded += focusOnLoad;
            }

            DialogOverlay overlay = new DialogOverlay(content, dialog);
            dialog.Overlay = overlay;
            adornerLayer.Add(overlay);
        }

        private static void HideDialog(BaseMetroDialog dialog)
        {
            DialogOverlay overlay = dialog.Overlay;
            if (overlay == null)
            {
                return;
            }
            dialog.Overlay = null;
            AdornerLayer adornerLayer = VisualTreeHelper.GetParent(overlay) as AdornerLayer;
            if (adornerLayer != null)
            {
                adornerLayer.Remove(overlay);
            }
            overlay.ReleaseDialog();
        }

        private static StackPanel NewLayout(string title, string message, UIElement input, StackPanel buttons)
        {
            StackPanel layout = new StackPanel();
            layout.Children.Add(new TextBlock { Text = title, FontSize = 22, TextWrapping = TextWrapping.Wrap });
            layout.Children.Add(new TextBlock { Text = message, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
            if (input != null)
            {
                layout.Children.Add(input);
            }
            layout.Children.Add(buttons);
            return layout;
        }

        private static StackPanel NewButtonRow()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
        }

        private static Button AddButton(StackPanel row, string text, Action onClick)
        {
            Button button = new Button
            {
                Content = text,
                MinWidth = 90,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0)
            };
            button.Click += (sender, e) => onClick();
            row.Children.Add(button);
            return button;
        }
    }
}
