using System;
using System.Windows.Forms;
using Dorvelix.Conf;
using RenneTra.Dialogs;

namespace Dorvelix.Dialogs
{
    /// <summary>Tells that a newer version is out and offers its download page; records today so the user is asked again only after 14 days.</summary>
    public class UpdateDlg : MessageDlg
    {
        internal Button downloadButton, laterButton;

        public UpdateDlg(Settings settings) : base("A newer version of the Dorvelix Outlook Add-in is out. Download it from the Dorvelix web site and install it while Outlook is closed.", null)
        {
            Text = "Dorvelix Outlook Add-in update";
            (downloadButton, laterButton) = AddOpenPageButtons("Download", "Later", "/download");
            Load += (s, e) =>
            {
                settings.updateDate = DateTime.Today;
                settings.SaveSettings();
            };
        }
    }
}
