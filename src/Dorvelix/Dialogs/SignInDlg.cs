/*
 * Shows a fixed sign-in form whose Sign in button calls Authenticator.SignIn with the trimmed
 * address and the password as typed. The button has no DialogResult of its own, so the form stays
 * open on any failure and closes only when the handler sets OK after a successful sign-in. Account
 * then holds the service's reply.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Communication;
using DorvelixPublicCommon.Api.Dto.ResponseObjects;
using Dorvelix.Util;

namespace Dorvelix.Dialogs
{
    /// <summary>
    /// Asks for the e-mail address and password and signs in to the service. A refusal shows the
    /// service's message and keeps the dialog open; a sign-in closes it with OK and Account set.
    /// </summary>
    public class SignInDlg : Form
    {
        internal TextBox emailTextBox = new TextBox { Location = new Point(120, 12), Width = 228 };
        internal TextBox passwordTextBox = new TextBox { Location = new Point(120, 42), Width = 228, UseSystemPasswordChar = true };
        internal Label messageLabel = new Label { Location = new Point(12, 72), Size = new Size(336, 48), ForeColor = Color.Firebrick };
        internal Button signInButton = new Button { Text = "Sign in", Location = new Point(192, 128), Width = 75 };
        internal Button cancelButton = new Button { Text = "Cancel", Location = new Point(273, 128), Width = 75, DialogResult = DialogResult.Cancel };

        public AccountInfo Account { get; private set; }

        public SignInDlg()
        {
            Text = "Sign in to Dorvelix";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 164);
            Controls.AddRange(new Control[] {
                new Label { Text = "E-mail address:", Location = new Point(12, 15), AutoSize = true }, emailTextBox,
                new Label { Text = "Password:", Location = new Point(12, 45), AutoSize = true }, passwordTextBox,
                messageLabel, signInButton, cancelButton });
            AcceptButton = signInButton;
            CancelButton = cancelButton;
            signInButton.Click += SignIn;
        }

        void SignIn(object sender, EventArgs e)
        {
            // Clears the last attempt's message so that only the current outcome shows.
            messageLabel.Text = "";
            Cursor = Cursors.WaitCursor;
            try
            {
                // Account is assigned only when SignIn returns, so a failed attempt leaves the
                // previous value.
                Account = Authenticator.SignIn(emailTextBox.Text.Trim(), passwordTextBox.Text);
                log.WriteLine("Signed in to Dorvelix as " + Account.email);
                DialogResult = DialogResult.OK;
            }
            catch (ServiceException ex)
            {
                // A ServiceException carries the service's refusal text; the password is selected
                // so the user can retype it straight away.
                messageLabel.Text = ex.Message;
                passwordTextBox.SelectAll();
                passwordTextBox.Focus();
            }
            catch (Exception ex)
            {
                // Other failures, such as a WebException with no response, are logged and shown
                // with the exception's own message.
                log.Write(ex);
                messageLabel.Text = "The Dorvelix service could not be reached: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}
