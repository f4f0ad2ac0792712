/*
 * Shows a fill level as a bar whose fill edge is set by Percentage, with a Color brush and an
 * isAccessed flag also exposed as dependency properties so XAML can bind and style them. Each
 * Percentage change goes through PercentageChangedCallback, which moves the two gradient stops
 * mainStop and secondaryStop to the new level.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for InkDisplayBar.xaml
    /// </summary>
    public partial class InkDisplayBar : UserControl
    {
        #region DependencyProperties
        /// <summary>
        /// Registered with a change callback, so every set of Percentage, whether from code,
        /// binding or animation, moves the gradient stops.
        /// </summary>
        public static readonly DependencyProperty PercentageProperty = DependencyProperty.Register("Percentage", typeof(double), typeof(InkDisplayBar),
            new PropertyMetadata(PercentageChangedCallback));

        public double Percentage 
        { 
            get { return (double)GetValue(PercentageProperty); } 
            set { SetValue(PercentageProperty, value); }
        }

        //setting up the change handler
        private static void PercentageChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is InkDisplayBar)
            {
                InkDisplayBar inkBar = sender as InkDisplayBar;

                //ensuring that we recieve a valid value for Percentage
                if (inkBar.Percentage >= 0)
                {
                    inkBar.mainStop.Offset = inkBar.Percentage;
                    // The secondary stop sits 0.001 below the main one, so the colour change is a
                    // near-hard edge rather than a blend: Percentage 0.4 gives offsets 0.4 and
                    // 0.399.
                    inkBar.secondaryStop.Offset = inkBar.Percentage - 0.001;
                }
            }
        }

        //*************************************************************************************
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(SolidColorBrush), typeof(InkDisplayBar),
            new PropertyMetadata(Brushes.Gray));

        public SolidColorBrush Color
            {
                get { return (SolidColorBrush)GetValue(ColorProperty); }
                set { SetValue(ColorProperty, value); }
            }
        //*************************************************************************************
        public static readonly DependencyProperty isAccessedProperty = DependencyProperty.Register("isAccessed", typeof(bool), typeof(InkDisplayBar),
            new PropertyMetadata(false));

        public bool isAccessed
        {
            get { return (bool)GetValue(isAccessedProperty); }
            set { SetValue(isAccessedProperty, value); }
        }
        #endregion

        public InkDisplayBar()
        {
            InitializeComponent();
        }
    }
}
