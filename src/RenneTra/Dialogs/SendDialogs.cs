using System;
using System.Drawing;
using System.Windows.Forms;
using RenneTra.Util;

namespace RenneTra.Dialogs
{
    /// <summary>
    /// A message with an optional icon over a row of buttons: the base of the send path's small
    /// dialogs. Opened with ShowDialog(owner), it centres over the owner.
    /// </summary>
    public class MessageDlg : Form
    {
        internal readonly Label messageLabel;
        internal readonly PictureBox iconBox;

        protected MessageDlg(string text, Icon icon)
        {
            Text = Properties.Resources.MessageboxTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            int x = 12;
            if (icon != null)
            {
                iconBox = new PictureBox { Image = icon.ToBitmap(), Location = new Point(12, 12), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom };
                Controls.Add(iconBox);
                x = 56;
            }
            Size textSize = TextRenderer.MeasureText(text ?? "", Font, new Size(380, 0), TextFormatFlags.WordBreak);
            messageLabel = new Label { Text = text, Location = new Point(x, 12), Size = new Size(380, Math.Max(32, textSize.Height + 8)) };
            Controls.Add(messageLabel);
            ClientSize = new Size(x + 392, messageLabel.Bottom + 52);
        }

        /// <summary>The accept button starts with the focus, so Enter gives it.</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            (AcceptButton as Control)?.Focus();
        }

        /// <summary>Adds a button to the right of the bottom row; the first one added sits rightmost.</summary>
        protected Button AddButton(string text, DialogResult result)
        {
            int right = ClientSize.Width - 12;
            foreach (Control c in Controls)
            {
                if (c is Button) right = Math.Min(right, c.Left - 8);
            }
            var button = new Button { Text = text, DialogResult = result, Size = new Size(96, 28) };
            button.Location = new Point(right - button.Width, ClientSize.Height - 40);
            Controls.Add(button);
            return button;
        }

        /// <summary>A dismiss button (Escape) and, left of it, one that opens this page of the service (Enter).</summary>
        protected (Button open, Button dismiss) AddOpenPageButtons(string openText, string dismissText, string page)
        {
            var dismiss = AddButton(dismissText, DialogResult.Cancel);
            var open = AddButton(openText, DialogResult.OK);
            AcceptButton = open;
            CancelButton = dismiss;
            open.Click += (s, e) => WebUtil.OpenUrl(page);
            return (open, dismiss);
        }
    }

    /// <summary>A Yes/No question, with the icon given (none when null). Escape answers No.</summary>
    public class QuestionDlg : MessageDlg
    {
        internal readonly Button yesButton, noButton;

        public QuestionDlg(string text, Icon icon) : base(text, icon)
        {
            noButton = AddButton("&No", DialogResult.No);
            yesButton = AddButton("&Yes", DialogResult.Yes);
            AcceptButton = yesButton;
            CancelButton = noButton;
        }
    }

    public class ErrorDlg : MessageDlg
    {
        internal readonly Button okButton;

        public ErrorDlg(string text) : base(text, SystemIcons.Error)
        {
            okButton = AddButton("OK", DialogResult.OK);
            AcceptButton = CancelButton = okButton;
        }
    }

    /// <summary>
    /// The attachments pass the size limit: Yes sends them through Dorvelix, No sends the mail
    /// with them as they are.
    /// </summary>
    public class AttachmentDecisionDialog : MessageDlg
    {
        internal readonly Button yesButton, noButton;

        public AttachmentDecisionDialog(double megabytes)
            : base(string.Format("The attachments of this e-mail come to {0:0.##} MB.\r\n\r\nDo you want to send them through Dorvelix? Yes uploads them and puts a download link in the e-mail; No sends the e-mail with the attachments as they are.", megabytes), SystemIcons.Question)
        {
            noButton = AddButton("&No", DialogResult.No);
            yesButton = AddButton("&Yes", DialogResult.Yes);
            AcceptButton = yesButton;
            CancelButton = noButton;
        }
    }
}
