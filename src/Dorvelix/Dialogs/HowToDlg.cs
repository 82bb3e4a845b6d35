using System.Windows.Forms;
using RenneTra.Util;

namespace Dorvelix.Dialogs
{
    /// <summary>The notice before the how-to guide, which opens on the service's web site.</summary>
    public class HowToDlg : Form
    {
        internal Button openGuideButton, closeButton;

        public HowToDlg()
        {
            DialogLayout.Setup(this, "How to use the Dorvelix Outlook Add-in", 420, 150);
            DialogLayout.Text(this, "The how-to guide is on the Dorvelix web site and opens in your browser. It shows how to send large files from Outlook: attach them as usual, or with Attach File and Attach Folder on the Dorvelix tab, and they go through Dorvelix when you send.", 420, 80);
            openGuideButton = DialogLayout.Button(this, "Open the guide", DialogResult.OK, 200, 110);
            closeButton = DialogLayout.Button(this, "Close", DialogResult.Cancel, 308, 110);
            openGuideButton.Click += (s, e) => WebUtil.OpenUrl("/howto");
        }
    }
}
