// Stand-in for MahApps.Metro's SimpleDialog: a dialog whose content is given in XAML.
namespace MahApps.Metro.Controls.Dialogs
{
    public class SimpleDialog : BaseMetroDialog
    {
    }
}
