using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dorvelix.Conf;
using Dorvelix.Util;
using Microsoft.Office.Interop.Outlook;
using OutlookHost;
using Xunit;
using Application = System.Windows.Forms.Application;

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

            Assert.True(shown("Sign out"));
            Ui.Post(() => Ui.Find<Button>(ribbon, "Sign out").PerformClick());
            var confirm = Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && Ui.Find<Button>(f, "Yes") != null));
            Ui.Run(() => Ui.Find<Button>(confirm, "Yes").PerformClick());
            Ui.WaitFor(() => Ui.Find<Button>(ribbon, "Sign out").Visible ? null : "hidden");
            Assert.False(shown("Sent") || shown("Inbox"));
        }

        [Fact]
        public void AnUnregisteredAddinIsNotLoadedAtTheNextStart()
        {
            Ui.StartOutlook();
            string dll = typeof(AddinModule).Assembly.Location;
            Program.Register(dll, false);
            try { Assert.Empty(Ui.Run(() => Program.Start().Addins)); }
            finally { Program.Register(dll, true); }
        }

        [Fact]
        public void SendGoesThroughItemSendAndHonoursACancel()
        {
            var (app, _) = Ui.StartOutlook();
            Ui.Run(() => Ui.Find<Button>(((ExplorerWindow)app.Explorer.Window).Ribbon, "New Email").PerformClick());
            var window = Ui.Run(() => app.Inspectors.Single().Window);
            var mail = Ui.Run(() => app.Inspectors.Single().Mail);
            string subject = "Host send " + Guid.NewGuid();
            Ui.Run(() => { Ui.Find<TextBox>(window, "To").Text = "bo@example.com"; Ui.Find<TextBox>(window, "Subject").Text = subject; });
            var sent = app.Default(OlDefaultFolders.olFolderSentMail);
            ApplicationEvents_11_ItemSendEventHandler veto = (object item, ref bool cancel) => cancel = true;

            app.ItemSend += veto;
            Ui.Run(() => Ui.Find<Button>(window, "Send").PerformClick());
            Assert.True(Ui.Run(() => window.Visible));
            Assert.Empty(sent.Mails);

            app.ItemSend -= veto;
            Ui.Run(() => Ui.Find<Button>(window, "Send").PerformClick());
            Assert.Same(mail, sent.Mails.Single());
            Assert.False(Ui.Run(() => window.Visible));
            Assert.Empty(app.Inspectors);
            string line = "Email send - finally e.Cancel is: False; is dorvelix email: False; mail subject: " + subject;
            Assert.Equal(2, File.ReadLines(log.LogFileName()).Count(l => l.EndsWith(line)));
        }

        [Fact]
        public void OutlooksAttachFileGoesToTheAddinFirst()
        {
            var (app, _) = Ui.StartOutlook();
            Ui.Run(() => ((Mail)app.CreateItem(OlItemType.olMailItem)).Display());
            var window = Ui.Run(() => app.Inspectors.Single().Window);
            Func<string, Form> picker = title => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title);
            foreach (var (token, title) in new[] { ("stored", "Open"), (null, "Insert File") })
            {
                Settings.Instance.logintoken = token;
                Ui.Post(() => Ui.Find<Button>(window, "Attach File").PerformClick());
                var dialog = Ui.WaitFor(() => picker(title));
                Ui.Run(() => Ui.Find<Button>(dialog, "Cancel").PerformClick());
                Assert.Null(Ui.Run(() => picker("Insert File") ?? picker("Open")));
            }
        }

        [Fact]
        public void ReplyInlineShowsTheAddinsComposeToolsTabUntilItIsSent()
        {
            var (app, _) = Ui.StartOutlook();
            var explorer = (ExplorerWindow)app.Explorer.Window;
            Func<string[]> tabs = () => Ui.Run(() => explorer.Ribbon.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray());
            Assert.Equal(new[] { "Home", "Dorvelix" }, tabs());

            Ui.Run(() => { Ui.Find<ListView>(explorer).Items[0].Selected = true; Ui.Find<Button>(explorer.Ribbon, "Reply").PerformClick(); });
            Assert.Equal(new[] { "Home", "Dorvelix", "Message" }, tabs());
            Assert.True(Ui.Run(() => Ui.Find<Button>(explorer.Ribbon.SelectedTab, "Attach Folder").Visible));
            var reply = (Mail)app.Explorer.ActiveInlineResponse;

            Ui.Run(() => Ui.Find<Button>(explorer, "Send").PerformClick());
            Assert.Same(reply, app.Default(OlDefaultFolders.olFolderSentMail).Mails.Single());
            Assert.Null(app.Explorer.ActiveInlineResponse);
            Assert.Equal(new[] { "Home", "Dorvelix" }, tabs());
        }
    }
}
