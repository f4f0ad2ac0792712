using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Liberty.Keyboard
{
    /// <summary>
    /// Attached property TouchScreenKeyboard: a control with it set to true opens the Windows
    /// on-screen keyboard when it gets the focus (the touch panel has no keyboard).
    /// </summary>
    public static class TouchScreenKeyboard
    {
        public static readonly DependencyProperty TouchScreenKeyboardProperty =
            DependencyProperty.RegisterAttached("TouchScreenKeyboard", typeof(bool), typeof(TouchScreenKeyboard),
                new FrameworkPropertyMetadata(false, OnTouchScreenKeyboardChanged));

        public static void SetTouchScreenKeyboard(DependencyObject element, bool value)
        {
            element.SetValue(TouchScreenKeyboardProperty, value);
        }

        private static void OnTouchScreenKeyboardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null)
            {
                return;
            }
            element.GotFocus -= OnGotFocus;
            if ((bool)e.NewValue)
            {
                element.GotFocus += OnGotFocus;
                if (element.IsKeyboardFocusWithin)
                {
                    ShowKeyboard();
                }
            }
        }

        private static void OnGotFocus(object sender, RoutedEventArgs e)
        {
            ShowKeyboard();
        }

        /// <summary>
        /// Starts the touch keyboard (TabTip.exe) where it is installed, otherwise osk.exe.
        /// </summary>
        private static void ShowKeyboard()
        {
            try
            {
                string tabTip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    @"microsoft shared\ink\TabTip.exe");
                Process.Start(File.Exists(tabTip) ? tabTip : "osk.exe");
            }
            catch (Exception ex)
            {
                ApplicationLogger.Error("Cannot open the on-screen keyboard", ex);
            }
        }
    }
}
