/*
 * Defines the dialogs shown while sending. A shared base sizes and positions each fixed dialog and
 * adds controls and OK/Cancel buttons; on top of it sit a per-send settings dialog, a password
 * prompt and a progress window. The settings and password dialogs are read through properties
 * after they close, and both keep OK disabled until a password is typed when one is required. The
 * progress window is updated through methods that marshal each change onto its UI thread and skip
 * it once the form is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Dorvelix.Conf;

namespace Dorvelix.Dialogs
{
    /// <summary>The send's dialogs: placed in the middle of the mail's window, given by its bounds.</summary>
    public class SendDialogBase : Form
    {
        protected SendDialogBase(string title, Size clientSize, int top, int left, int width, int height)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = clientSize;
            // Without usable bounds for the mail window, the dialog centres on the screen instead.
            if (width > 0 && height > 0)
            {
                StartPosition = FormStartPosition.Manual;
                // Width and Height are the outer size that follows from ClientSize. Example: left
                // 100, width 800 and an outer width of 396 give x = 100 + (800 - 396) / 2 = 302; a
                // dialog wider than the window gets a negative offset and starts left of it.
                Location = new Point(left + (width - Width) / 2, top + (height - Height) / 2);
            }
            else
            {
                StartPosition = FormStartPosition.CenterScreen;
            }
        }

        protected T Add<T>(T control, int x, int y, int w, int h = 0) where T : Control
        {
            control.Location = new Point(x, y);
            // A height of 0 takes the control's preferred height, as for labels and one-line text
            // boxes.
            control.Size = new Size(w, h > 0 ? h : control.PreferredSize.Height);
            Controls.Add(control);
            return control;
        }

        /// <summary>OK and Cancel at the bottom right; Cancel cancels the send's upload.</summary>
        protected Button AddOkCancel(out Button cancel)
        {
            // The buttons sit 12 pixels above the bottom edge; for the 380-wide settings dialog,
            // Cancel is at x 272 and OK at x 168, both 96 wide.
            int y = ClientSize.Height - 40;
            cancel = Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }, ClientSize.Width - 108, y, 96, 28);
            var ok = Add(new Button { Text = "OK", DialogResult = DialogResult.OK }, ClientSize.Width - 212, y, 96, 28);
            AcceptButton = ok;
            CancelButton = cancel;
            return ok;
        }
    }

    /// <summary>
    /// This send's transfer settings: days available and notify on download (from the settings),
    /// and a password, required when the settings enforce one.
    /// </summary>
    public class EmailSettingsDlg : SendDialogBase
    {
        internal readonly NumericUpDown daysUpDown;
        internal readonly CheckBox unlimitedCheckBox, notifyCheckBox;
        internal readonly TextBox passwordTextBox;
        internal readonly Button okButton, cancelButton;

        public EmailSettingsDlg(Settings settings, int top, int left, int width, int height)
            : base("Dorvelix e-mail settings", new Size(380, 190), top, left, width, height)
        {
            Add(new Label { Text = "Days available:" }, 12, 16, 130);
            // The range is narrower than ConfigDialog's, so a stored 3650 shows as 365, and a
            // stored -1 (unlimited) shows as 1 with Unlimited checked.
            daysUpDown = Add(new NumericUpDown { Minimum = 1, Maximum = 365, Value = Math.Max(1, Math.Min(365, settings.daysAvailable)) }, 150, 12, 70);
            unlimitedCheckBox = Add(new CheckBox { Text = "Unlimited", Checked = settings.daysAvailable < 0 }, 232, 12, 130);
            notifyCheckBox = Add(new CheckBox { Text = "Notify me when the files are downloaded", Checked = settings.notifyOnDownload }, 12, 48, 356);
            Add(new Label { Text = settings.enforcePassword ? "Password (required):" : "Password (optional):" }, 12, 88, 130);
            passwordTextBox = Add(new TextBox { UseSystemPasswordChar = true }, 150, 84, 218);
            okButton = AddOkCancel(out cancelButton);
            unlimitedCheckBox.CheckedChanged += (s, e) => daysUpDown.Enabled = !unlimitedCheckBox.Checked;
            // Set once here as well, since the handler runs only on a later change.
            daysUpDown.Enabled = !unlimitedCheckBox.Checked;
            if (settings.enforcePassword)
            {
                // OK follows the text on each change and starts disabled, so it can be pressed
                // only with a password typed.
                passwordTextBox.TextChanged += (s, e) => okButton.Enabled = passwordTextBox.Text.Length > 0;
                okButton.Enabled = false;
            }
        }

        /// <summary>-1 when unlimited.</summary>
        public int DaysAvailable => unlimitedCheckBox.Checked ? -1 : (int)daysUpDown.Value;
        public bool NotifyOnDownload => notifyCheckBox.Checked;
        /// <summary>null when none is given.</summary>
        public string TransferPassword => passwordTextBox.Text.Length > 0 ? passwordTextBox.Text : null;
    }

    /// <summary>Asks for the transfer's password when the account enforces one; OK only with one.</summary>
    public class PasswordDlg : SendDialogBase
    {
        internal readonly TextBox passwordTextBox;
        internal readonly Button okButton, cancelButton;

        public PasswordDlg(int top, int left, int width, int height)
            : base("Dorvelix password", new Size(380, 130), top, left, width, height)
        {
            Add(new Label { Text = "Your account requires a password for the download. Recipients need it to get the files." }, 12, 12, 356, 32);
            Add(new Label { Text = "Password:" }, 12, 56, 100);
            passwordTextBox = Add(new TextBox { UseSystemPasswordChar = true }, 120, 52, 248);
            okButton = AddOkCancel(out cancelButton);
            okButton.Enabled = false;
            passwordTextBox.TextChanged += (s, e) => okButton.Enabled = passwordTextBox.Text.Length > 0;
        }

        public string TransferPassword => passwordTextBox.Text;
    }

    /// <summary>
    /// Modeless while the files upload: bytes sent of the total and the speed, then the mails sent
    /// of all. Every member may be called from any thread.
    /// </summary>
    public class ProgressDialog : SendDialogBase
    {
        internal readonly Label statusLabel, detailLabel;
        internal readonly ProgressBar progressBar;

        public ProgressDialog(global::Dorvelix.DorvelixUploader uploader, int top, int left, int width, int height)
            : base("Dorvelix", new Size(400, 110), top, left, width, height)
        {
            ControlBox = false;
            // The file count comes from the uploader's queue at this moment; a null uploader or an
            // empty queue gives the plain text.
            statusLabel = Add(new Label { Text = uploader != null && uploader.FileCount > 0 ? $"Uploading {uploader.FileCount} file(s)..." : "Uploading..." }, 12, 12, 376);
            // A Maximum of 1000 lets Fraction give progress in tenths of a percent.
            progressBar = Add(new ProgressBar { Maximum = 1000 }, 12, 40, 376, 22);
            detailLabel = Add(new Label(), 12, 72, 376);
        }

        /// <summary>
        /// Closes the dialog. While another window is modal the dialog is disabled and Mono ignores
        /// Close, so it is enabled first.
        /// </summary>
        public void CloseMe() => OnUi(() =>
        {
            Enabled = true;
            Close();
        });

        public void Updateprogress(long bytesUploaded, long bytesTotal, long bytesPerSec) => OnUi(() =>
        {
            progressBar.Value = Fraction(bytesUploaded, bytesTotal);
            detailLabel.Text = $"{Megabytes(bytesUploaded)} of {Megabytes(bytesTotal)} sent ({Megabytes(bytesPerSec)}/s)";
        });

        public void UpdateRecipientProgress(int sent, int total) => OnUi(() =>
        {
            statusLabel.Text = "Sending the e-mails...";
            progressBar.Value = Fraction(sent, total);
            detailLabel.Text = $"{sent} of {total} e-mail(s) sent";
        });

        /// <summary>
        /// Gives per-mille of the total, clamped at the total, and 0 when the total is 0 or less:
        /// Fraction(3, 4) = 750 and Fraction(5, 4) = 1000.
        /// </summary>
        private static int Fraction(long part, long total) => total > 0 ? (int)(Math.Min(part, total) * 1000 / total) : 0;
        /// <summary>
        /// 1572864 bytes gives 1.50 MB; the decimal separator follows the current culture.
        /// </summary>
        private static string Megabytes(long bytes) => (bytes / 1024d / 1024d).ToString("0.00") + " MB";

        private void OnUi(Action action)
        {
            if (IsDisposed) return;
            // BeginInvoke returns at once, so a worker thread never waits for the UI; the second
            // IsDisposed check covers a close between posting and running.
            if (InvokeRequired) BeginInvoke(new Action(() => { if (!IsDisposed) action(); }));
            else action();
        }
    }
}
