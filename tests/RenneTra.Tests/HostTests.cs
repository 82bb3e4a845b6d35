/*
 * Checks the host's start-up as the add-in sees it. One test signs in with a stored token and then
 * checks the explorer ribbon's add-in tab and the options drop-down on its command bar. The other
 * checks that Program.Start leaves out an add-in whose registration is removed. Window state is
 * read on the UI thread through Ui.Run.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Dorvelix.Conf;
using OutlookHost;
using Xunit;

namespace RenneTra.Tests
{
    public class HostTests
    {
        [Fact]
        public void ExplorerShowsTheAddinsTabAndCommandBar()
        {
            Settings.Instance.firstrunComplete = true;
            Settings.Instance.logintoken = "stored";
            var (app, _) = Ui.StartOutlook();
            var explorer = (ExplorerWindow)app.Explorer.Window;
            var ribbon = explorer.Ribbon;
            Ui.Run(() => ribbon.SelectedTab = ribbon.TabPages.Cast<TabPage>().Single(p => p.Text == "Dorvelix"));
            Func<string, bool> shown = caption => Ui.Run(() => Ui.Find<Button>(ribbon, caption).Visible);
            Assert.True(shown("Configure") && shown("Sent") && shown("Inbox") && shown("How to use") && shown("Send log files"));
            Assert.False(shown("Contact support"));
            var bar = Ui.Run(() => Ui.Find<ToolStrip>(explorer));
            var options = Ui.Run(() => (ToolStripDropDownItem)bar.Items.Cast<ToolStripItem>().Single(i => i.Text == "Dorvelix Outlook Add-in options"));
            Assert.Equal(new[] { "Configure Dorvelix Outlook Add-in", "Help" }, Ui.Run(() => options.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
        }

        [Fact]
        public void AnUnregisteredAddinIsNotLoadedAtTheNextStart()
        {
            Ui.StartOutlook();
            string dll = typeof(AddinModule).Assembly.Location;
            Program.Register(dll, false);
            // Registration is process-wide, so the finally block registers the add-in again;
            // without that, every later test would start a host with no add-in.
            try { Assert.Empty(Ui.Run(() => Program.Start().Addins)); }
            finally { Program.Register(dll, true); }
        }
    }
}
