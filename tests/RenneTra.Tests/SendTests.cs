/*
 * Drives the add-in end to end. Each test composes mails on the UI thread of a host started by
 * Ui.StartOutlook, attaches temp files, raises ribbon or command-bar buttons or Send, and answers
 * the add-in's dialogs from the test thread. It then checks the sent mails and the transfers
 * recorded by the transfer server behind Service. The constructor installs a fresh Settings object
 * as the static instance, so a test can change settings without affecting later tests. Transfer
 * counts taken before a send, together with NoTempCopiesLeft, show that a refused or cancelled
 * send uploaded nothing and left no temp copies behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.MSO;
using Dorvelix;
using Dorvelix.Conf;
using Dorvelix.Dialogs;
using Dorvelix.Util;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using OutlookHost;
using RenneTra.Dialogs;
using RenneTra.Properties;
using TransferService;
using Xunit;
using Application = System.Windows.Forms.Application;

namespace RenneTra.Tests
{
    /// <summary>Attach and send through the add-in loaded by the stand-in Outlook, with the service stand-in.</summary>
    public class SendTests
    {
        /// <summary>
        /// Expected plain-text bodies are built with the platform's line ending, the one the add-in
        /// writes.
        /// </summary>
        static readonly string NL = Environment.NewLine;
        /// <summary>
        /// Lazy, so sign-in runs once per process and every test reuses the same token. Service.Url
        /// is read first, as Ui.StartOutlook also does.
        /// </summary>
        static readonly Lazy<string> token = new Lazy<string>(() => { _ = Service.Url; return Authenticator.SignIn(Service.Email, Service.Password).token; });
        readonly Settings settings;
        readonly OutlookApplication app;
        readonly ADXAddinModule module;

        /// <summary>
        /// A folder unique to each test instance, so files of different tests never clash.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "send-" + Guid.NewGuid().ToString("N"));

        public SendTests()
        {
            // Set before Ui.StartOutlook, which reads Settings.Instance.firstrunComplete; since it
            // is already true there, the first-run branch is skipped.
            settings = new Settings { firstrunComplete = true, logintoken = token.Value };
            // Overwrites the private static field behind Settings.Instance, so the add-in reads
            // this object and each test's setting changes stay within that test.
            typeof(Settings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, settings);
            (app, module) = Ui.StartOutlook();
        }

        /// <summary>
        /// Files are zero-filled, so only name and size matter. A rooted sub replaces dir, because
        /// Path.Combine drops everything before a rooted part; the desktop path given in the folder
        /// test therefore writes to the real desktop.
        /// </summary>
        string TempFile(string name, int size, string sub = "")
        {
            string path = Path.Combine(dir, sub, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        /// <summary>
        /// The body holds $1 and $0 so that the summary tests can check these survive the insertion
        /// unchanged. Display opens an inspector, which the compose ribbon buttons are raised with.
        /// </summary>
        Mail Compose(string to, params string[] files) => Ui.Run(() =>
        {
            var m = (Mail)app.CreateItem(OlItemType.olMailItem);
            m.To = to;
            m.HTMLBody = "<html><head></head><body lang=EN-US><p>It costs $1 or $0.</p></body></html>";
            foreach (var f in files) m.Attachments.Add(f);
            m.Display();
            return m;
        });

        /// <summary>
        /// One caption can exist on several ribbons; the flag test picks the button for the ribbon
        /// asked for.
        /// </summary>
        ADXRibbonButton Ribbon(string caption, ADXRibbons ribbon) => module.Components<ADXRibbonButton>().First(b => b.Caption == caption && (b.Ribbons & ribbon) != 0);
        ADXCommandBarButton Bar(string caption) => module.Components<ADXCommandBarButton>().First(b => b.Caption == caption);
        Mail Active => Ui.Run(() => (Mail)app.ActiveInspector().CurrentItem);
        List<Mail> Sent => Ui.Run(() => app.Default(OlDefaultFolders.olFolderSentMail).Mails.ToList());
        static int Transfers => Service.Server.Transfers.Count;
        static Transfer LastTransfer => Service.Server.Transfers.Last();
        static string Url(Transfer t) => Service.Url + "/t/" + t.id;

        /// <summary>Sends on the UI thread; the probe gives m.Sent once Send returns.</summary>
        static Func<object> Send(Mail m)
        {
            // Posted rather than run, because Send can open modal dialogs that block the UI
            // thread; with Ui.Run the test thread could never answer them. The probe returns null
            // until Send returns and then the boxed m.Sent, so a cancelled send yields false. The
            // return type is object because WaitFor accepts only reference types.
            object done = null;
            Ui.Post(() => { m.Send(); done = m.Sent; });
            return () => done;
        }

        List<Mail> SendAndWait(Mail m, int count = 1)
        {
            // Only mails added after this count are returned. For example, with 3 mails already
            // sent and count 2, it waits until there are 5 and returns the last 2. Count covers a
            // send that goes out as one mail per recipient.
            int before = Sent.Count;
            Send(m);
            return Ui.WaitFor(() => Sent.Count >= before + count ? Sent.Skip(before).ToList() : null);
        }

        /// <summary>
        /// Gives, for example, "a b.txt.dorvelix,c.txt.dorvelix" for two placeholder attachments.
        /// </summary>
        static string Names(Mail m) => string.Join(",", m.AttachmentList.List.Select(x => x.DisplayName));
        static Mail Sent1(Mail m) => Ui.WaitFor(() => m.Sent ? m : null);
        static Mail Plain(Mail m) => Ui.Run(() => { m.BodyFormat = OlBodyFormat.olFormatPlain; m.Body = "Hi"; return m; });

        Mail SendMarked(Mail m)
        {
            // Marking the mail makes the add-in handle it whatever its size.
            Ui.Run(() => m.SetDorvelixEnforceProperty(true));
            return SendAndWait(m).Single();
        }

        /// <summary>
        /// NoTempCopiesLeft ignores files present in before, so unrelated temp files never count.
        /// It returns "" to stop polling and null to keep polling, because WaitFor stops only on a
        /// non-null value.
        /// </summary>
        static string[] TempFiles => Directory.GetFiles(Path.GetTempPath(), "tmp*");
        /// <summary>Waits until no temp copy of these sizes, made since before, is left.</summary>
        static void NoTempCopiesLeft(string[] before, params long[] sizes) =>
            Ui.WaitFor(() => TempFiles.Except(before).Any(f => new FileInfo(f) is var i && i.Exists && sizes.Contains(i.Length)) ? null : "");

        static Form Form(Func<Form, bool> which) => Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && which(f)));
        /// <summary>Clicks once the button can take it (Mono's PerformClick ignores it before).</summary>
        static void Press(Button b) => Ui.WaitFor(() => { if (!b.CanSelect) return null; b.PerformClick(); return b; });
        /// <summary>
        /// Takes the first direct child button with that text.
        /// </summary>
        static void Press(Form form, string text) => Press(Ui.Run(() => form.Controls.OfType<Button>().First(b => b.Text == text)));

        /// <summary>
        /// Waits for the first visible form of type T, presses the button the selector picks on it,
        /// and returns the form so its labels can still be read.
        /// </summary>
        static T Click<T>(Func<T, Button> button) where T : Form
        {
            var form = Ui.WaitForForm<T>();
            Press(button(form));
            return form;
        }

        /// <summary>Mono's MessageBox: its text, then OK.</summary>
        static string AnswerBox(string caption)
        {
            // Matched by type name and caption. The text comes from a private field through
            // reflection, so this helper depends on Mono's internals.
            var box = Form(f => f.Text == caption && f.GetType().Name == "MessageBoxForm");
            var text = Ui.Run(() => box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            Press(box, "OK");
            return (string)text;
        }

        /// <summary>Mono's OpenFileDialog: the folder, then the quoted names, typed in the file name box.</summary>
        static void PickFiles(params string[] paths)
        {
            var form = Form(f => f.Text == "Open");
            // All paths must share the first path's folder. The folder is typed and opened first
            // to move there; then, for example, "\"a b.txt\" \"c.txt\"" is typed to pick both
            // files at once.
            foreach (var text in new[] { Path.GetDirectoryName(paths[0]), string.Join(" ", paths.Select(p => "\"" + Path.GetFileName(p) + "\"")) })
            {
                // The exact type excludes ComboBox subclasses; the topmost plain one is taken as
                // the file name box.
                Ui.Run(() => form.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First().Text = text);
                Press(form, "Open");
            }
        }

        /// <summary>Mono's FolderBrowserDialog: a folder on the desktop chosen in its tree.</summary>
        static void PickFolder(string name)
        {
            // The desktop is the tree's first node, so the folder must lie directly on the
            // desktop.
            var form = Form(f => f.Text == "Browse For Folder");
            Ui.Run(() =>
            {
                var tree = form.Controls.OfType<TreeView>().Single();
                tree.Nodes[0].Expand();
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == name);
            });
            Press(form, "OK");
        }

        [Fact]
        public void EmailSupportOpensAStampedMailToSupport()
        {
            // The mail must be addressed to support and carry a stamp property that parses as a
            // Guid.
            Ui.Run(() => Bar("E-mail support").RaiseClick());
            var mail = Active;
            Assert.Contains("support@helpdesk.example", mail.To);
            Assert.True(Guid.TryParse(mail.UserProperties.Find("DorveLixStamp").Value as string, out _));
        }

        [Fact]
        public void SendLogFilesOpensADraftWithTheLogOrSaysThereIsNone()
        {
            // The explorer's ribbon button puts a draft with the log file attached into Drafts.
            Ui.Run(() => Ribbon("Send log files", ADXRibbons.msrOutlookExplorer).RaiseClick(app.Explorer));
            var draft = Active;
            Assert.Equal("Drafts", draft.Folder.Name);
            Assert.Equal("DorvelixOutlook.log", draft.AttachmentList.List.Single().FileName);

            // With the log moved away, the command-bar button must report LogFileNotFound in a
            // message box.
            string file = log.LogFileName(), away = file + ".away";
            // The move happens inside the posted action, just before the click. The click is
            // posted because the message box blocks the UI thread.
            Ui.Post(() => { File.Move(file, away); Bar("Send log files to Support").RaiseClick(); });
            // File.Delete does nothing when the file is missing, so the finally block restores the
            // log whether or not a new one was written in the meantime.
            try { Assert.Equal(Resources.LogFileNotFound, AnswerBox(Resources.MessageboxTitle)); }
            finally { File.Delete(file); File.Move(away, file); }
        }

        [Fact]
        public void AttachFileAndFolderSignInThenLeavePlaceholdersForTheRealFiles()
        {
            // Signed out, so Attach File opens SignInDlg before the file dialog.
            settings.logintoken = null;
            string a = TempFile("a b.txt", 10), c = TempFile("c.txt", 20);
            // Created on the desktop as Reports/sub/d.txt so the folder dialog can find Reports.
            TempFile("d.txt", 30, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Reports", "sub"));
            var mail = Compose("ann@example.org");

            Ui.Post(() => Ribbon("Attach File", ADXRibbons.msrOutlookMailCompose).RaiseClick(mail.GetInspector));
            var signIn = Ui.WaitForForm<SignInDlg>();
            Ui.Run(() => { signIn.emailTextBox.Text = Service.Email; signIn.passwordTextBox.Text = Service.Password; });
            Press(signIn.signInButton);
            PickFiles(a, c);
            Ui.WaitFor(() => mail.AttachmentList.Count == 2 ? "" : null);
            // Each picked file is attached as a placeholder named after it, with .dorvelix added.
            Assert.Equal("a b.txt.dorvelix,c.txt.dorvelix", Names(mail));

            // The explorer's Attach Folder button must act on the inline reply, not the opened
            // mail.
            var reply = Ui.Run(() => app.Explorer.ReplyInline(mail));
            Ui.Post(() => Ribbon("Attach Folder", ADXRibbons.msrOutlookExplorer).RaiseClick(app.Explorer));
            PickFolder("Reports");
            Ui.WaitFor(() => reply.AttachmentList.Count == 1 ? "" : null);
            Assert.Equal("Reports.dorvelixfolder", Names(reply));

            Ui.Run(() => reply.To = "bob@example.org");
            SendAndWait(mail); // under the limit: uploaded as marked
            Assert.Equal(new[] { "a b.txt:10", "c.txt:20" }, LastTransfer.files.Select(f => f.name + ":" + f.size));
            SendAndWait(reply);
            // The relative folder path, Reports/sub, is kept with the file on the server.
            Assert.Equal("Reports/sub/d.txt:30", LastTransfer.files.Select(f => f.path + "/" + f.name + ":" + f.size).Single());
        }

        [Fact]
        public void OutlooksAttachFileAsksAboutFilesOverTheLimit()
        {
            // The limit is low enough that the 2000- and 3000-byte files count as over it and the
            // 100-byte file does not; finally removes the value again.
            var prefs = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook\Preferences");
            prefs.SetValue("MaximumAttachmentSize", 1, RegistryValueKind.DWord);
            try
            {
                string small = TempFile("small.txt", 100), big1 = TempFile("big1.txt", 2000), big2 = TempFile("big2.txt", 3000);
                var mail = Compose("ann@example.org");
                object cancelled = null;
                // Posted because the command blocks in the file and question dialogs. Its result
                // lands in cancelled, which WaitFor polls while it is still null.
                Ui.Post(() => cancelled = module.RouteCommand("AttachFile", ADXRibbons.msrOutlookMailCompose, mail.GetInspector));
                PickFiles(small, big1, big2);
                var question = Click<QuestionDlg>(q => q.yesButton);
                Assert.Equal(Resources.BypassExchangeLimit, question.messageLabel.Text);
                Assert.Equal(Resources.InformationAttachedFile, AnswerBox(Resources.MessageboxTitle));
                // Yes lets the add-in take over, so Outlook's own command is cancelled.
                Assert.Equal(true, Ui.WaitFor(() => cancelled));
                // Only the files over the limit become placeholders, and the mail is then marked
                // for the add-in.
                Assert.Equal("small.txt,big1.txt.dorvelix,big2.txt.dorvelix", Names(mail));
                Assert.True(mail.ShouldEnforceDorvelix());

                var reply = Ui.Run(() => app.Explorer.ReplyInline(mail));
                cancelled = null;
                Ui.Post(() => cancelled = module.RouteCommand("AttachFile", ADXRibbons.msrOutlookExplorer, app.Explorer));
                PickFiles(big1);
                // No leaves nothing attached and lets Outlook's own command go on.
                Click<QuestionDlg>(q => q.noButton);
                Assert.Equal(false, Ui.WaitFor(() => cancelled));
                Assert.Empty(reply.AttachmentList.List);

                settings.logintoken = null;
                // Signed out, the command returns false at once without opening any dialog;
                // otherwise Ui.Run would block here.
                Assert.False(Ui.Run(() => module.RouteCommand("AttachFile", ADXRibbons.msrOutlookMailCompose, mail.GetInspector)));
            }
            finally { prefs.DeleteValue("MaximumAttachmentSize"); }
        }

        [Fact]
        public void SendUploadsAndSendsOneMailPerRecipientWithItsLink()
        {
            settings.tracking = true;
            // Two recipients, so the send must produce two mails, one per recipient.
            var mail = Compose("Ann <ann@example.org>; bob@example.org", TempFile("report.pdf", 4321));
            var note = Compose("", new string[0]);
            // A mail item attached as an attachment must stay an attachment, named Minutes.msg, in
            // each mail sent.
            Ui.Run(() => { note.Subject = "Minutes"; mail.Attachments.Add(note); mail.SetDorvelixEnforceProperty(true); });
            var tempFiles = Directory.GetFiles(Path.GetTempPath(), "tmp*");
            bool progressShown = false;
            // progressShown is read as Send returns, so asserting it true shows the progress
            // dialog is still open then. It must be closed once both mails have gone.
            Ui.Post(() => { mail.Send(); progressShown = Application.OpenForms.OfType<ProgressDialog>().Any(f => f.Visible); });
            var sent = Ui.WaitFor(() => Sent.Count == 2 ? Sent : null);

            Assert.True(progressShown);
            Assert.False(Ui.Run(() => Application.OpenForms.OfType<ProgressDialog>().Any(f => f.Visible)));
            var transfer = LastTransfer;
            Assert.Equal("report.pdf:4321", transfer.files.Select(f => f.name + ":" + f.size).Single());
            foreach (var r in transfer.recipients)
            {
                var m = sent.Single(s => s.RecipientList.List.Single().Address == r.email);
                // Each mail carries its recipient's personal link and never the shared transfer
                // link.
                Assert.Contains($"href=\"{Url(transfer)}/{r.key}\"", m.HTMLBody);
                Assert.DoesNotContain(Url(transfer) + "\"", m.HTMLBody);
                Assert.Equal("Minutes.msg", m.AttachmentList.List.Single().FileName);
            }
            // The original mail ends in Deleted Items, and no temp copy of the 4321-byte file
            // remains.
            Assert.Equal("Deleted Items", mail.Folder.Name);
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "tmp*").Except(tempFiles), f => new FileInfo(f).Length == 4321);
        }

        [Fact]
        public void DecisionAndSettingsDialogsComeBeforeAnyUpload()
        {
            // A zero limit makes every attachment raise the decision dialog.
            settings.dorvelixLimit = 0;
            settings.promptForEmailSettings = true;
            int transfers = Transfers;
            var tempFiles = TempFiles;
            var asIs = Compose("ann@example.org", TempFile("big.bin", 2000));
            Send(asIs);
            // No sends the mail as it is, with its real attachment.
            Click<AttachmentDecisionDialog>(d => d.noButton);
            Assert.Equal("big.bin", Sent1(asIs).AttachmentList.List.Single().FileName);

            var mail = Compose("ann@example.org", TempFile("big.bin", 2000));
            var done = Send(mail);
            Click<AttachmentDecisionDialog>(d => d.yesButton);
            // Cancelling the settings dialog after Yes must leave the mail unsent, create no
            // transfer and leave no temp copy.
            Click<EmailSettingsDlg>(d => d.cancelButton);
            Assert.Equal(false, Ui.WaitFor(done));
            Assert.Equal(transfers, Transfers);
            NoTempCopiesLeft(tempFiles, 2000);

            // The same mail, sent again, must still work after the cancel.
            Send(mail);
            Click<AttachmentDecisionDialog>(d => d.yesButton);
            var esd = Ui.WaitForForm<EmailSettingsDlg>();
            Ui.Run(() => { esd.daysUpDown.Value = 3; esd.notifyCheckBox.Checked = false; esd.passwordTextBox.Text = "pw1"; });
            Press(esd.okButton);
            Sent1(mail);
            // The values typed into the settings dialog reach the transfer.
            Assert.Equal("3 False pw1", $"{LastTransfer.days} {LastTransfer.notify} {LastTransfer.password}");

            settings.promptForEmailSettings = false;
            settings.enforcePassword = true;
            var secret = Compose("ann@example.org", TempFile("big.bin", 2000));
            Send(secret);
            Click<AttachmentDecisionDialog>(d => d.yesButton);
            var pwd = Ui.WaitForForm<PasswordDlg>();
            // With a password enforced, OK stays disabled until a password is typed.
            Assert.False(Ui.Run(() => pwd.okButton.Enabled));
            Ui.Run(() => pwd.passwordTextBox.Text = "pw2");
            Press(pwd.okButton);
            Sent1(secret);
            Assert.Equal("pw2", LastTransfer.password);
        }

        [Fact]
        public void DuplicatesAndARefusedUploadLeaveTheMailUnsent()
        {
            int transfers = Transfers;
            var tempFiles = TempFiles;
            // Two files both named plan.txt, in folders 1 and 2, must be refused before any
            // upload.
            var twins = Compose("ann@example.org", TempFile("plan.txt", 5, "1"), TempFile("plan.txt", 6, "2"));
            Ui.Run(() => twins.SetDorvelixEnforceProperty(true));
            var done = Send(twins);
            Assert.Equal(Resources.DuplicateAttachmentNames, Click<ErrorDlg>(d => d.okButton).messageLabel.Text);
            Assert.Equal(false, Ui.WaitFor(done));

            var nobody = Compose("", TempFile("plan.txt", 5));
            Ui.Run(() => nobody.SetDorvelixEnforceProperty(true));
            Send(nobody);
            // A mail with no recipient reaches the server, which answers 400 without storing a
            // transfer; the add-in shows that message in a message box.
            Assert.Contains("at least one recipient", AnswerBox(Resources.IdentifyTaldaLor));
            // Waits for the progress dialog to close before checking that nothing was sent.
            Ui.WaitFor(() => Application.OpenForms.OfType<ProgressDialog>().Any() ? null : "");
            Assert.False(nobody.Sent);
            Assert.Equal(transfers, Transfers);
            NoTempCopiesLeft(tempFiles, 5, 6);
        }

        [Fact]
        public void MailsTheServiceMustNotTouchGoAsTheyAre()
        {
            // Five mails must leave exactly as composed, and no transfer may be created: one
            // without attachments, one set to be ignored, the log mail, one whose attached folder
            // has moved away, and one sent while signed out.
            int transfers = Transfers;
            var plain = Compose("ann@example.org");
            var ignored = Compose("ann@example.org", TempFile("x.txt", 5));
            Ui.Run(() => ignored.SetDorvelixIgnore());
            Ui.Run(() => Ribbon("Send log files", ADXRibbons.msrOutlookExplorer).RaiseClick(app.Explorer));
            var logMail = Active;
            string gone = TempFile("gone.dorvelixfolder", 0);
            File.WriteAllText(gone, Path.Combine(dir, "moved away")); // a folder attached, then moved
            var failing = Compose("ann@example.org", gone);
            var signedOut = Compose("ann@example.org", TempFile("y.txt", 5));
            foreach (var m in new[] { plain, ignored, logMail, failing, signedOut })
            {
                if (m == signedOut) settings.logintoken = null;
                // Every mail except the log mail is marked, so only the add-in's own rules can let
                // them pass.
                Ui.Run(() => m.SetDorvelixEnforceProperty(m != logMail));
                // Body and attachment count are compared before and after sending to show the mail
                // was not changed.
                string before = m.HTMLBody + m.AttachmentList.Count;
                Assert.Same(m, SendAndWait(m).Single());
                Assert.Equal(before, m.HTMLBody + m.AttachmentList.Count);
            }
            Assert.Equal(transfers, Transfers);
        }

        [Fact]
        public void AFailureInTheSendHookAsksWhetherToSendNormally()
        {
            // Yes must send the mail normally; No must leave it unsent. Either way, the question
            // carries ErrorSettingUpEmailContinue and an icon.
            foreach (var yes in new[] { true, false })
            {
                var mail = Compose("ann@example.org", TempFile("x.txt", 5));
                mail.PropertyList.List.Add(null); // Outlook failing to read its properties
                var done = Send(mail);
                var question = Click<QuestionDlg>(q => yes ? q.yesButton : q.noButton);
                Assert.Equal(Resources.ErrorSettingUpEmailContinue, question.messageLabel.Text);
                Assert.NotNull(question.iconBox);
                Assert.Equal(yes, Ui.WaitFor(done));
            }
        }

        [Fact]
        public void HelperFindsOrMakesFoldersAndFindsStampedMail()
        {
            var drafts = app.Default(OlDefaultFolders.olFolderDrafts);
            Ui.Run(() =>
            {
                Assert.Same(drafts, Helper.GetDefaultDraftItemsFolder(app));
                // The folder is made on the first call and found on the second, directly under the
                // root.
                var outbox = Helper.GetDorveLixOutbox(app);
                Assert.Same(outbox, Helper.GetDorveLixOutbox(app));
                Assert.Same(app.Root.Children.Single(f => f.Name == "Dorvelix Outbox"), outbox);
                ((Mail)outbox.Items.Add()).Save();
                var blank = (Mail)outbox.Items.Add();
                blank.UserProperties.Add("DorveLixStamp", OlUserPropertyType.olText);
                blank.Save();
                var stamped = (Mail)outbox.Items.Add();
                stamped.UserProperties.Add("DorveLixStamp", OlUserPropertyType.olText).Value = "s-1";
                stamped.Save();
                // Mails with no stamp, with an empty stamp, or with unreadable properties must be
                // skipped without failing the search.
                var unreadable = (Mail)outbox.Items.Add();
                unreadable.PropertyList.List.Add(null); // Outlook failing to read its properties
                unreadable.Save();
                Assert.Same(stamped, Helper.GetMailItemFromStamp(app, "s-1"));
                // An unknown stamp gives null.
                Assert.Null(Helper.GetMailItemFromStamp(app, "s-2"));
                Assert.True(Helper.IsItemInFolder(outbox, stamped));
                Assert.False(Helper.IsItemInFolder(drafts, stamped));
            });
            // A path under the base gives its relative part.
            Assert.Equal(Path.Combine("sub dir", "a.txt"), Helper.GetRelativePath(Path.Combine(Path.GetTempPath(), "sub dir", "a.txt"), Path.GetTempPath()));
        }

        // The rules the send rests on.

        [Fact]
        public void TheSummaryListsTheFilesAskedForAfterTheBodyTag()
        {
            string one = TempFile("one.txt", 3), two = TempFile("two.txt", 3);
            // Sends one.txt and two.txt, plus a copy of two.txt inserted at position 1 under a
            // name that needs HTML escaping, with numberOfFiles as given.
            Mail Summary(int? numberOfFiles, bool html)
            {
                settings.numberOfFiles = numberOfFiles;
                var m = Compose("ann@example.org", one, two);
                Ui.Run(() => m.Attachments.Add(two, OlAttachmentType.olByValue, 1, "R&D <3>.txt"));
                return SendMarked(html ? m : Plain(m));
            }
            // null lists every name, escaped, in a table inserted right after the body tag; the
            // original body follows unchanged.
            var all = Summary(null, true).HTMLBody;
            Assert.StartsWith("<html><head></head><body lang=EN-US><p><table style=\"background-color: #e3e6ea;", all);
            Assert.Contains("<b>3 file(s) have been attached to this email:</b><br/>one.txt<br/>two.txt<br/>R&amp;D &lt;3&gt;.txt<br/></p>", all);
            Assert.EndsWith("</table><br/></p><p>It costs $1 or $0.</p></body></html>", all);

            // 0 gives the count alone, ending in a period, with no names.
            var none = Summary(0, true).HTMLBody;
            Assert.Contains("<b>3 file(s) have been attached to this email.</b><br/></p>", none);
            Assert.DoesNotContain("more files", none);

            // 2 of 3 lists two names and "+ 1 more files". In plain text the link follows, then
            // the original body.
            var some = Summary(2, false).Body;
            Assert.Equal($"3 file(s) have been attached to this email:{NL}one.txt{NL}two.txt{NL}+ 1 more files{NL}{NL}{Url(LastTransfer)}{NL}{NL}Hi", some);
        }

        [Fact]
        public void TheCustomSummaryFillsItsPlaceholders()
        {
            settings.summaryMode = SummaryMode.Custom;
            // -1 days reads as unlimited; 5242880 bytes is 5 × 1048576, which shows as 5.00 MB.
            settings.daysAvailable = -1;
            settings.customSummary = "[FILECOUNT] file, [TOTALSIZE], [DAYSAVAILABLE] days" + NL + "[FILELIST]|[DOWNLOADBUTTON]|[DOWNLOADLINK]";
            string big = TempFile("big.bin", 5242880);
            var html = SendMarked(Compose("ann@example.org", big)).HTMLBody;
            string url = Url(LastTransfer);
            Assert.Contains("1 file, 5.00 MB, unlimited days<br/>big.bin<br/>|<table role=\"presentation\"", html);
            Assert.Contains($"</table>|<a href=\"{url}\">{url}</a></p>", html);

            // In plain text, the download button placeholder becomes the bare link, like the
            // download link placeholder.
            var plain = SendMarked(Plain(Compose("ann@example.org", big))).Body;
            url = Url(LastTransfer);
            Assert.Equal($"1 file, 5.00 MB, unlimited days{NL}big.bin{NL}|{url}|{url}{NL}{NL}Hi", plain);
        }

        [Fact]
        public void ButtonColourFallsBackToGreenUnlessSixDigitHex()
        {
            // The private DownloadButton is called through reflection with text, link, colour and
            // the HTML flag.
            var button = typeof(SendExtender).GetMethod("DownloadButton", BindingFlags.NonPublic | BindingFlags.Instance);
            string Button(string colour, bool html) => (string)button.Invoke(new SendExtender(settings), new object[] { "Get", "http://x", colour, html });
            // Only a six-digit hex colour is kept. Three digits, a colour name, null or a trailing
            // space fall back to #6ebb43, and plain text gives only the link.
            Assert.Contains("background: #1A73e8;", Button("#1A73e8", true));
            foreach (var colour in new[] { "#fff", "green", null, "#1a73e8 " })
                Assert.Contains("background: #6ebb43;", Button(colour, true));
            Assert.Equal("http://x", Button("#fff", false));
        }

        [Fact]
        public void ShowAllRecipientsShowsTwentyAndCountsTheRest()
        {
            settings.showAllRecipients = true;
            // 25 To recipients, plus one in BCC that must not be shown.
            string file = TempFile("a.txt", 3), to = string.Join("; ", Enumerable.Range(1, 25).Select(i => $"P{i} <p{i}@example.org>"));
            var html = Compose(to, file);
            Ui.Run(() => html.BCC = "hidden@example.org");
            string body = SendMarked(html).HTMLBody, url = Url(LastTransfer);
            // HTML lists the first 20 and links "+5 more" (25 − 20) to the transfer.
            Assert.Contains($"P20 &lt;p20@example.org&gt;<br/><a href=\"{url}\">+5 more</a></p>", body);
            // Replacing hidden with P21 makes this single check catch both P21 and the BCC
            // address.
            Assert.DoesNotContain("P21", body.Replace("hidden", "P21"));

            body = SendMarked(Plain(Compose("Ann <ann@example.org>; " + to, file))).Body;
            Assert.StartsWith("To: Ann <ann@example.org>; P1 <p1@example.org>; ", body);
            // Plain text with Ann and the 25 others (26 in all) lists 20 of them (Ann and P1 to
            // P19), then "and 6 others".
            Assert.Contains("; P19 <p19@example.org> and 6 others" + NL + NL, body);
        }
    }
}
