/*
 * Builds the settings form in code, placing each control at a running vertical position y that Add
 * reads and Row advances, so the order of the constructor's calls is the layout. The controls
 * start from the values of the Settings object passed in, and only Save copies them back and
 * writes the file, so closing with Cancel leaves those fields as they were. Signing in goes
 * through CredentialsInspector and then refreshes the account line. Follow enables the
 * number-of-files and custom-text controls to match the chosen summary mode and the limit box.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dorvelix.Conf;
using Dorvelix.Util;
using RenneTra.Util;

namespace Dorvelix.Dialogs
{
    /// <summary>
    /// Sign-in and the user's own choices that the send path reads. Save stores them; Cancel
    /// keeps the old ones (a sign-in made meanwhile stays).
    /// </summary>
    public class ConfigDialog : Form
    {
        internal Label accountLabel;
        internal Button signInButton, saveButton, cancelButton;
        internal NumericUpDown daysUpDown, limitUpDown, numberOfFilesUpDown;
        internal CheckBox notifyCheckBox, confirmationCheckBox, promptCheckBox, trackingCheckBox, showAllRecipientsCheckBox, limitFilesCheckBox;
        internal ComboBox summaryModeComboBox;
        internal TextBox customSummaryTextBox;
        private readonly Settings settings;
        /// <summary>
        /// The top of the next control; Check and Row add to it, and the constructor sets it
        /// outright for the bottom buttons.
        /// </summary>
        private int y = 12;
        // The summary modes offered, in the order of summaryModeComboBox; Unset shows as the full list, as it sends.
        private static readonly SummaryMode[] modes = { SummaryMode.FullFileList, SummaryMode.NoSummary, SummaryMode.Custom };

        public ConfigDialog(Settings settings)
        {
            this.settings = settings;
            Text = "Configure Dorvelix Outlook Add-in";
            ClientSize = new Size(560, 510);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            accountLabel = Add(new Label(), 12, 400);
            signInButton = Add(new Button { Text = "Sign in" }, 440, 100);
            signInButton.Click += (s, e) => SignIn();
            Row(40);
            Add(new Label { Text = "Days the files stay available:" }, 12, 260);
            daysUpDown = Add(Number(1, 3650, settings.daysAvailable), 280, 70);
            Row();
            notifyCheckBox = Check("Notify me when the files are downloaded", settings.notifyOnDownload);
            confirmationCheckBox = Check("Send me a confirmation when the transfer is sent", settings.sendConfirmation);
            Add(new Label { Text = "Send through Dorvelix above (MB):" }, 12, 260);
            limitUpDown = Add(Number(0, 100000, settings.dorvelixLimit), 280, 70);
            Row();
            promptCheckBox = Check("Ask for the e-mail settings on each send", settings.promptForEmailSettings);
            trackingCheckBox = Check("Send one e-mail per recipient (tracking)", settings.tracking);
            showAllRecipientsCheckBox = Check("Show all recipients in the e-mail", settings.showAllRecipients);
            Row(8);
            Add(new Label { Text = "Summary in the e-mail:" }, 12, 160);
            summaryModeComboBox = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 180, 170);
            summaryModeComboBox.Items.AddRange(new object[] { "Full file list", "No summary", "Custom text" });
            // IndexOf gives -1 for a mode not in modes, Unset among them, and Math.Max turns that
            // into 0, the full file list; so Save stores FullFileList for a user who never chose a
            // mode.
            summaryModeComboBox.SelectedIndex = Math.Max(0, Array.IndexOf(modes, settings.summaryMode));
            Row(32);
            limitFilesCheckBox = Add(new CheckBox { Text = "List at most this many files:", Checked = settings.numberOfFiles != null }, 12, 260);
            // An unset limit still shows 10 in the box, but a number is saved only when the box is
            // checked.
            numberOfFilesUpDown = Add(Number(0, 1000, settings.numberOfFiles ?? 10), 280, 70);
            Row(32);
            Add(new Label { Text = "Custom summary text:" }, 12, 380);
            Row(22);
            customSummaryTextBox = Add(new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 110 }, 12, 380);
            // Splitting on '\n' and trimming '\r' gives the same lines whether the text was stored
            // with CRLF or LF breaks.
            customSummaryTextBox.Lines = (settings.customSummary ?? "").Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            Add(new Label { Text = "Placeholders:\n[FILECOUNT]\n[DAYSAVAILABLE]\n[TOTALSIZE]\n[FILELIST]\n[DOWNLOADBUTTON]\n[DOWNLOADLINK]", Height = 110 }, 400, 150);
            summaryModeComboBox.SelectedIndexChanged += (s, e) => Follow();
            limitFilesCheckBox.CheckedChanged += (s, e) => Follow();
            y = 472;
            AcceptButton = saveButton = Add(new Button { Text = "Save", DialogResult = DialogResult.OK }, 340, 100);
            CancelButton = cancelButton = Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }, 450, 100);
            // The Save button also carries DialogResult.OK, so the form closes after this handler
            // has stored the values.
            saveButton.Click += (s, e) => Save();
            ShowAccount();
            Follow();
        }

        private T Add<T>(T control, int x, int width) where T : Control
        {
            control.Location = new Point(x, y);
            control.Width = width;
            Controls.Add(control);
            return control;
        }

        private void Row(int height = 28) => y += height;

        private CheckBox Check(string text, bool value)
        {
            var box = Add(new CheckBox { Text = text, Checked = value }, 12, 520);
            Row();
            return box;
        }

        /// <summary>
        /// Clamps the start value into the range, since NumericUpDown throws for a Value outside
        /// Minimum and Maximum: Number(1, 3650, -1) shows 1, and Save then stores 1.
        /// </summary>
        private static NumericUpDown Number(int min, int max, int value) =>
            new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) };

        private void Follow()
        {
            // Only NoSummary turns the limit controls off; the limit number also needs its box
            // checked, and the text box is enabled only for Custom.
            bool summary = modes[summaryModeComboBox.SelectedIndex] != SummaryMode.NoSummary;
            limitFilesCheckBox.Enabled = summary;
            numberOfFilesUpDown.Enabled = summary && limitFilesCheckBox.Checked;
            customSummaryTextBox.Enabled = modes[summaryModeComboBox.SelectedIndex] == SummaryMode.Custom;
        }

        private void ShowAccount()
        {
            bool signedIn = settings.CredentialsStored();
            accountLabel.Text = signedIn ? "Signed in to Dorvelix." : "Not signed in: sign in to send large files through Dorvelix.";
            signInButton.Enabled = !signedIn;
        }

        private void SignIn()
        {
            try
            {
                // Any exception from the sign-in is logged and not shown; either way the account
                // line is then read again from settings.
                new CredentialsInspector().RequireValidCredentials(settings, this);
            }
            catch (Exception ex)
            {
                log.Write(ex);
            }
            ShowAccount();
        }

        private void Save()
        {
            settings.daysAvailable = (int)daysUpDown.Value;
            settings.notifyOnDownload = notifyCheckBox.Checked;
            settings.sendConfirmation = confirmationCheckBox.Checked;
            settings.dorvelixLimit = (int)limitUpDown.Value;
            settings.promptForEmailSettings = promptCheckBox.Checked;
            settings.tracking = trackingCheckBox.Checked;
            settings.showAllRecipients = showAllRecipientsCheckBox.Checked;
            settings.summaryMode = modes[summaryModeComboBox.SelectedIndex];
            // The cast to int? gives both branches of the conditional the same type; an unchecked
            // box stores null, whatever number is shown.
            settings.numberOfFiles = limitFilesCheckBox.Checked ? (int?)numberOfFilesUpDown.Value : null;
            // Joined with Environment.NewLine, so on Windows an edited summary is stored with CRLF
            // breaks like the default text.
            settings.customSummary = string.Join(Environment.NewLine, customSummaryTextBox.Lines);
            settings.SaveSettings();
            log.WriteLine("Settings saved");
        }
    }
}
