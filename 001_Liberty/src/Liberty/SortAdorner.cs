using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Liberty
{
    /// <summary>
    /// A small arrow at the right of a column header: up for ascending, down for descending.
    /// </summary>
    public class SortAdorner : Adorner
    {
        private static readonly Geometry ascendingArrow = Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");
        private static readonly Geometry descendingArrow = Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

        private readonly Brush brush;

        public ListSortDirection Direction { get; private set; }

        /// <param name="colour">colour of the arrow, e.g. "#ffffff"</param>
        public SortAdorner(UIElement element, ListSortDirection direction, string colour)
            : base(element)
        {
            Direction = direction;
            brush = (Brush)new BrushConverter().ConvertFromString(colour);
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (AdornedElement.RenderSize.Width < 20)
            {
                return;
            }

            TranslateTransform transform = new TranslateTransform(
                AdornedElement.RenderSize.Width - 15,
                (AdornedElement.RenderSize.Height - 5) / 2);
            drawingContext.PushTransform(transform);
            drawingContext.DrawGeometry(brush, null, Direction == ListSortDirection.Ascending ? ascendingArrow : descendingArrow);
            drawingContext.Pop();
        }
    }
}
