/*
 * Wraps a text block and an image in one button-like control and exposes their content as Text and
 * Source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for MultilineCompositeButton.xaml
    /// </summary>
    public partial class MultilineCompositeButton : UserControl
    {
        /// <summary>
        /// These opacities are static, so changing one affects every instance at its next enable or
        /// disable call.
        /// </summary>
        public static double OpacityDisabledValue = 0.4;
        public static double OpacityEnabledValue = 1;
        public MultilineCompositeButton()
        {
            InitializeComponent();
        }
        public string Text
        {
            get { return CustomTextBlock.Text; }
            set { CustomTextBlock.Text = value; }
        }
        public ImageSource Source
        {
            get { return CustomImage.Source; }
            set { CustomImage.Source = value; }
        }

        public void enable()
        {
            this.Opacity = OpacityEnabledValue;
            this.IsHitTestVisible = true;
        }
        /// <summary>
        /// Disabling only dims the control and stops hit testing, and IsEnabled itself is left
        /// unchanged.
        /// </summary>
        public void disable()
        {
            this.Opacity = OpacityDisabledValue;
            this.IsHitTestVisible = false;
        }


    }
}
