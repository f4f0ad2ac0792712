// Stand-in for MahApps.Metro's MessageDialogStyle: which buttons a message dialog shows.
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative,
        AffirmativeAndNegativeAndSingleAuxiliary
    }
}
