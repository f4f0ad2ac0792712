// Stand-in for MahApps.Metro's dialog layer: an adorner that covers a window's content and shows one dialog on it.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// A dimmed layer over the whole content of the window, taking the mouse, with the dialog on a
    /// band across the middle. Each shown dialog has its own overlay; a later one lies on top.
    /// </summary>
    internal sealed class DialogOverlay : Adorner
    {
        private readonly Grid layer;
        private readonly Border band;

        public DialogOverlay(UIElement adornedElement, BaseMetroDialog dialog)
            : base(adornedElement)
        {
            band = new Border
            {
                Background = SystemColors.WindowBrush,
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Child = dialog
            };
            layer = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
            layer.Children.Add(band);
            AddVisualChild(layer);
        }

        /// <summary>
        /// Lets go of the dialog, so that it can be shown again later.
        /// </summary>
        public void ReleaseDialog()
        {
            band.Child = null;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return layer;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            Size size = AdornedElement.RenderSize;
            layer.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            layer.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
