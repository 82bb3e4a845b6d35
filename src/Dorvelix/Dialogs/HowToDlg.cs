/*
 * Shows a fixed notice about the how-to guide with two buttons made by the base class's
 * AddOpenPageButtons, which is given the "/howto" path.
 */
using System.Windows.Forms;
using RenneTra.Dialogs;

namespace Dorvelix.Dialogs
{
    /// <summary>The notice before the how-to guide, which opens on the service's web site.</summary>
    public class HowToDlg : MessageDlg
    {
        /// <summary>
        /// Set from the pair that AddOpenPageButtons returns, in the order of its two labels.
        /// </summary>
        internal Button openGuideButton, closeButton;

        public HowToDlg() : base("The how-to guide is on the Dorvelix web site and opens in your browser. It shows how to send large files from Outlook: attach them as usual, or with Attach File and Attach Folder on the Dorvelix tab, and they go through Dorvelix when you send.", null)
        {
            Text = "How to use the Dorvelix Outlook Add-in";
            (openGuideButton, closeButton) = AddOpenPageButtons("Open the guide", "Close", "/howto");
        }
    }
}
