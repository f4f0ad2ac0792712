// Stand-in for MahApps.Metro's BaseMetroDialog: content that DialogManager shows over a MetroWindow.
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public class BaseMetroDialog : ContentControl
    {
        /// <summary>
        /// The overlay that shows this dialog, or null while it is not shown.
        /// </summary>
        internal DialogOverlay Overlay { get; set; }
    }
}
