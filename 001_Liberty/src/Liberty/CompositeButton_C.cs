/*
 * A user control that wraps an inner button and image. Text and image sizes are bindable
 * dependency properties, while background, image source and click handlers pass straight through
 * to the inner elements. Setting Enabled fires a static callback that calls enable or disable.
 * These change opacity and hit testing rather than IsEnabled, so a disabled control is dimmed and
 * ignores the mouse.
 */
using Communicator;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using MahApps.Metro.Controls;

namespace Liberty{
    public partial class CompositeButton : UserControl {

        /// <summary>
        /// These are shared by every instance and read only when enable or disable runs, so
        /// changing them affects later state changes, not controls already drawn.
        /// </summary>
        public static double OpacityDisabledValue = 0.6;
        public static double OpacityEnabledValue = 1;

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(CompositeButton), new PropertyMetadata("text"));       
        public string Text {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty ImageHeightProperty = DependencyProperty.Register("ImageHeight", typeof(double), typeof(CompositeButton), new PropertyMetadata(64.0));       
        public double ImageHeight {
            get { return (double)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }

        /// <summary>
        /// The default NaN means no fixed height, and the LengthConverter on the property lets XAML
        /// give values such as "Auto" or lengths with units.
        /// </summary>
        public static readonly DependencyProperty TextBoxHeightProperty = DependencyProperty.Register("TextBoxHeight", typeof(object),typeof(CompositeButton),new PropertyMetadata(double.NaN));
        [System.ComponentModel.TypeConverter(typeof(LengthConverter))]
        public double TextBoxHeight {
            get { return (double)GetValue(TextBoxHeightProperty); }
            set { SetValue(TextBoxHeightProperty, value); }
        }

        public static readonly DependencyProperty ImageWidthProperty = DependencyProperty.Register("ImageWidth", typeof(double), typeof(CompositeButton), new PropertyMetadata(78.0));       
        public double ImageWidth {
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        public static readonly DependencyProperty EnabledProperty = DependencyProperty.Register("Enabled", typeof(bool), typeof(CompositeButton), new PropertyMetadata(true, StateChangedCallback));      
        public bool Enabled {
            get { return (bool)GetValue(EnabledProperty); }
            set { SetValue(EnabledProperty, value); }
        }

        /// <summary>
        /// This runs only when Enabled actually changes, so the default true never triggers it and
        /// a new control keeps WPF's own opacity and hit-test defaults.
        /// </summary>
        private static void StateChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            if (sender is CompositeButton) {
                CompositeButton cb = (sender as CompositeButton);
                if (cb.Enabled) {
                    cb.enable();
                } else {
                    cb.disable();
                }
            }
        }
        /// <summary>
        /// This forwards to the inner image instead of storing a value, so it is not a dependency
        /// property and cannot be the target of a binding.
        /// </summary>
        public ImageSource Source {
            get {
				return this.CustomImage.Source;
			}
            set {
				this.CustomImage.Source = value;
            }
        }

        public CompositeButton() {
            InitializeComponent();
           
        }

        /// <summary>
        /// The Click of the inner tile, which bubbles up through this control.
        /// </summary>
        public event RoutedEventHandler Click {
            // Handlers attach to the bubbling ButtonBase click, so a click from any button inside
            // this control reaches them.
            add { AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, value); }
            remove { RemoveHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, value); }
        }

        /// <summary>
        /// Calling enable or disable directly does not update Enabled.
        /// </summary>
        public void enable() {
            this.Opacity = OpacityEnabledValue;
            this.IsHitTestVisible = true;
        }

        public void disable() {
            this.Opacity = OpacityDisabledValue;
            this.IsHitTestVisible = false;
        }

        /// <summary>
        /// This hides the inherited Background with new, so only access through a CompositeButton
        /// reference paints the inner button, and a base-class reference changes the outer control
        /// instead.
        /// </summary>
        public new System.Windows.Media.Brush Background {
            get {
                return this.CustomButton.Background;
            }
            set {
                this.CustomButton.Background = value;
            }
        }
    }
}
