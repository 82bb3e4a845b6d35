using System.Windows.Forms;
using Dorvelix;
using Dorvelix.Conf;
using Dorvelix.Dialogs;
using Dorvelix.Util;

namespace RenneTra.Util
{
    public class CredentialsInspector
    {
        /// <summary>
        /// True at once when the stored token is still accepted by the service; otherwise the
        /// sign-in dialog opens over owner. A sign-in stores the token and the account values and
        /// saves the settings; Cancel gives false.
        /// </summary>
        public bool RequireValidCredentials(Settings settings, IWin32Window owner)
        {
            var account = settings.CredentialsStored() ? Authenticator.CheckToken(settings.logintoken) : null;
            if (account == null)
            {
                using (var dialog = new SignInDlg())
                {
                    if (dialog.ShowDialog(owner) != DialogResult.OK)
                    {
                        log.WriteLine("Sign-in cancelled by the user");
                        return false;
                    }
                    account = dialog.Account;
                }
            }
            settings.logintoken = account.token;
            settings.companyLogo = account.companyLogo;
            settings.buttonsColor = account.buttonsColor;
            settings.enforcePassword = account.enforcePassword;
            settings.SaveSettings();
            return true;
        }
    }
}
