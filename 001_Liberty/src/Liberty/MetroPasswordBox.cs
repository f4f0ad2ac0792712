/*
 * Asks the user for a password in a Metro dialog with localized Yes and No buttons, and returns
 * the dialog's boolean answer.
 */
using System;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Liberty.Keyboard;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace Liberty
{
    public static class MetroPasswordBox
    {
        public static async Task<bool> Show(MetroWindow owner, String caption, String message, params String[] passwords)
        {
            PasswordDialogSettings mySettings = new PasswordDialogSettings();
            mySettings.AffirmativeButtonText = Properties.LocalStrings.Yes;
            mySettings.NegativeButtonText = Properties.LocalStrings.No;

            // The accepted passwords go to the dialog, and the callback turns on the touchscreen
            // keyboard for its password box.
            return await MahApps.Metro.Controls.Dialogs.DialogManager.ShowPasswordAsync(owner, Properties.LocalStrings.Please_enter_password, Properties.LocalStrings.Password, passwords,
                (PasswordBox pwdbox) => { TouchScreenKeyboard.SetTouchScreenKeyboard(pwdbox, true); }, mySettings);

        }
    }
}
