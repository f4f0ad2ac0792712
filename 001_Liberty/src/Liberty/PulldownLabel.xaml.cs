/*
 * Makes a StackPanel that shows or hides its first child each time its toggle handler runs. The
 * handler stores the new state in isEnlarged and sets the panel's Height to the summed desired
 * heights of all its children. The panel calls the handler once when it loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;

namespace Liberty
{
    /// <summary>
    /// Interaction logic for PulldownLabel.xaml
    /// </summary>
    public partial class PulldownLabel : StackPanel
    {
        #region Variables
        /// <summary>
        /// The is enlarged property.
        /// </summary>
        public static readonly DependencyProperty isEnlargedProperty = DependencyProperty.Register("isEnlarged", typeof(bool), typeof(PulldownLabel), new UIPropertyMetadata(true));
        #endregion

        #region Constructors
        public PulldownLabel()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(PulldownLabel_Loaded);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether is enlarged.
        /// </summary>
        public bool isEnlarged {
            get { return (bool)GetValue(isEnlargedProperty); }
            set { SetValue(isEnlargedProperty, value); }
        }

        #endregion

        #region Private Methods

        private void PulldownLabel_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler never reads its event args, so passing null is harmless. Because the
            // handler flips the state, a first child that starts visible is collapsed once loading
            // finishes.
            UserControl_PreviewMouseDown(sender, null);
        }
        #endregion
        #region Event Handlers


        private void UserControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            PulldownLabel l = sender as PulldownLabel;
            if (l.Children.Count > 0)
            {
                if (l.Children[0].Visibility == Visibility.Visible)
                {
                    l.Children[0].Visibility = Visibility.Collapsed;
                    l.isEnlarged = false;
                }
                else
                {
                    l.Children[0].Visibility = Visibility.Visible;
                    l.isEnlarged = true;
                }
            }
            // The layout pass has to run first, so that DesiredSize reflects the visibility just
            // changed. A collapsed child measures 0 high.
            l.UpdateLayout();
            double desiredHeight = 0;
            foreach (UIElement elem in l.Children)
            {
                desiredHeight += elem.DesiredSize.Height;
            }
            // Example: if the first child measures 80 and the second 20, the panel gets 100 when
            // expanded and 20 when collapsed.
            l.Height = desiredHeight;
            l.InvalidateArrange();
        }

        #endregion
    }
}
