// Stand-in for MahApps.Metro's MetroDialogSettings: the button texts of a message dialog.
namespace MahApps.Metro.Controls.Dialogs
{
    public class MetroDialogSettings
    {
        public MetroDialogSettings()
        {
            AffirmativeButtonText = "OK";
            NegativeButtonText = "Cancel";
            FirstAuxiliaryButtonText = "Cancel";
        }

        public string AffirmativeButtonText { get; set; }

        public string NegativeButtonText { get; set; }

        public string FirstAuxiliaryButtonText { get; set; }
    }
}
