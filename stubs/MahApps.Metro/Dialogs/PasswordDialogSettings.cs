// Stand-in for MahApps.Metro's PasswordDialogSettings: the button texts of the password dialog.
namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// The password dialog uses the affirmative and negative buttons.
    /// </summary>
    public class PasswordDialogSettings : MetroDialogSettings
    {
    }
}
