using System;
using System.Windows.Forms;
using Dorvelix.Conf;
using RenneTra.Util;

namespace Dorvelix.Dialogs
{
    /// <summary>Tells that a newer version is out and offers its download page; records today so the user is asked again only after 14 days.</summary>
    public class UpdateDlg : Form
    {
        internal Button downloadButton, laterButton;

        public UpdateDlg(Settings settings)
        {
            DialogLayout.Setup(this, "Dorvelix Outlook Add-in update", 420, 110);
            DialogLayout.Text(this, "A newer version of the Dorvelix Outlook Add-in is out. Download it from the Dorvelix web site and install it while Outlook is closed.", 420, 50);
            downloadButton = DialogLayout.Button(this, "Download", DialogResult.OK, 200, 72);
            laterButton = DialogLayout.Button(this, "Later", DialogResult.Cancel, 308, 72);
            downloadButton.Click += (s, e) => WebUtil.OpenUrl("/download");
            Load += (s, e) =>
            {
                settings.updateDate = DateTime.Today;
                settings.SaveSettings();
            };
        }
    }
}
