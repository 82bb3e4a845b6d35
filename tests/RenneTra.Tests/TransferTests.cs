using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Dorvelix;
using Dorvelix.Conf;
using Dorvelix.Dialogs;
using DorvelixPublicCommon;
using DorvelixPublicCommon.Api.Dto.ResponseObjects;
using DorvelixUploader;
using RenneTra.Util;
using Xunit;
using FileInfo = Pri.LongPath.FileInfo;

namespace RenneTra.Tests
{
    public class TransferTests
    {
        static string Temp(string name, string text)
        {
            // Each call gets its own folder, so names can repeat across calls, and a name with a
            // subfolder creates it.
            var path = Path.Combine(Path.GetTempPath(), "transfer-tests-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static Dorvelix.DorvelixUploader Uploader(string token, string password = null) =>
            new Dorvelix.DorvelixUploader(token, "ann@example.org,bob@example.org", "Plans", "See the plans", true, true, 7, password, PublicCommonConst.Sources.Outlook, "4.2.0 test", Authenticator.GetEnvironment());

        // Runs the credentials check on the Ui thread; its result, or null while it waits on the dialog.
        static Func<object> Check(Settings settings)
        {
            object result = null;
            // The result is set on the Ui thread and read through the closure; it stays null until
            // the check returns.
            Ui.Post(() => result = new CredentialsInspector().RequireValidCredentials(settings, null));
            return () => result;
        }

        [Fact]
        public void SignInFromThePromptRefusesAWrongPasswordThenStoresTheTokenAndAccountValues()
        {
            // Only the side effect of reading Service.Url is wanted.
            _ = Service.Url;
            var settings = new Settings();
            var result = Check(settings);
            var dialog = Ui.WaitForForm<SignInDlg>();
            Ui.Run(() => { dialog.emailTextBox.Text = Service.Email; dialog.passwordTextBox.Text = "wrong"; dialog.signInButton.PerformClick(); });
            // A wrong password keeps the dialog open with a message and stores no token.
            Assert.Contains("password is not correct", Ui.Run(() => dialog.messageLabel.Text));
            Assert.True(Ui.Run(() => dialog.Visible));
            Assert.Null(settings.logintoken);

            Ui.Run(() => { dialog.passwordTextBox.Text = Service.Password; dialog.signInButton.PerformClick(); });
            Assert.Equal(true, Ui.WaitFor(result));
            Assert.NotNull(Authenticator.CheckToken(settings.logintoken));
            Assert.Equal("#1a73e8", settings.buttonsColor);
            Assert.Equal("", settings.companyLogo);
            Assert.Equal(settings.logintoken, Settings.Load().logintoken);
        }

        [Fact]
        public void AStoredTokenIsUsedWithNoPromptWhileTheServiceAcceptsIt()
        {
            _ = Service.Url;
            var settings = new Settings { logintoken = Authenticator.SignIn(Service.Email, Service.Password).token };
            // A token the service accepts completes the check within 5 s without opening the
            // prompt.
            Assert.Equal(true, Ui.WaitFor(Check(settings), 5000));
            Assert.Empty(Ui.Run(() => System.Windows.Forms.Application.OpenForms.OfType<SignInDlg>().ToList()));

            // A rejected token brings the prompt back; cancelling it yields false.
            settings.logintoken = "no-longer-accepted";
            var result = Check(settings);
            var dialog = Ui.WaitForForm<SignInDlg>();
            Ui.Run(() => dialog.cancelButton.PerformClick());
            Assert.Equal(false, Ui.WaitFor(result));
        }

        [Fact]
        public void UploadsFilesAndAFolderTreeWithProgressAndAPersonalLinkPerRecipient()
        {
            _ = Service.Url;
            var a = Temp("a.tmp", "first file");
            var b = Temp("b.tmp", new string('b', 300000));
            // The folder passed in is the Project folder that holds top.txt.
            var project = Path.GetDirectoryName(Temp("Project/top.txt", "top"));
            Directory.CreateDirectory(Path.Combine(project, "docs", "old"));
            // An empty file is part of the tree too.
            File.WriteAllText(Path.Combine(project, "docs", "plan.txt"), "");
            File.WriteAllText(Path.Combine(project, "docs", "old", "readme.txt"), "read me");
            var up = Uploader(Authenticator.SignIn(Service.Email, Service.Password).token, "pw1");
            up.AddFileToUploadQueue(new FMFile { File = new FileInfo(a), DisplayName = "notes.txt" });
            up.AddFileToUploadQueue(new FMFile { File = new FileInfo(b), DisplayName = "big.bin" });
            // FeedFolderToUploader is non-public, so renaming it breaks this test at run time.
            typeof(SendExtender).GetMethod("FeedFolderToUploader", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new SendExtender(new Settings()), new object[] { up, new Pri.LongPath.DirectoryInfo(project) });

            var progress = new List<long[]>();
            object[] complete = null;
            // The Ui thread id is captured so progress events raised on any other thread are
            // counted.
            int uiThread = Ui.Run(() => Thread.CurrentThread.ManagedThreadId), otherThread = 0;
            up.UploadProgress += (done, total, perSec) => { progress.Add(new[] { done, total }); if (Thread.CurrentThread.ManagedThreadId != uiThread) otherThread++; };
            up.UploadComplete += (id, url, links) => complete = new object[] { id, url, links };
            up.UploadException += ex => complete = new object[] { ex };
            Ui.Run(() => up.StartUpload());
            Ui.WaitFor(() => complete);

            // Three values come only from UploadComplete; an exception would leave one.
            Assert.Equal(3, complete.Length);
            // The two loose files plus top.txt, plan.txt and readme.txt.
            Assert.Equal(5, up.FileCount);
            // The last progress report has done equal to total.
            Assert.Equal(new long[] { up.BytesTotal, up.BytesTotal }, Ui.Run(() => progress.Last()));
            Assert.Equal(0, otherThread);
            var transfer = Service.Server.Transfers.Single(t => t.id == (string)complete[0]);
            Assert.Equal("300000", File.ReadAllText(Service.Server.FilePath(transfer, transfer.files.Single(f => f.name == "big.bin"))).Length.ToString());
            var links = (IList<TransferRecipient>)complete[2];
            Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, links.Select(l => l.email));
            // Each recipient gets a personal link of their own.
            Assert.NotEqual(links[0].downloadlink, links[1].downloadlink);

            var web = new WebClient();
            Assert.Contains("protected by a password", web.DownloadString(links[1].downloadlink));
            var page = web.DownloadString(links[1].downloadlink + "?pw=pw1");
            Assert.Contains("to bob@example.org", page);
            // Loose files show an empty path cell; folder paths use forward slashes below the top
            // folder name.
            foreach (var row in new[] { "<td></td><td><a href=\"/t/", ">notes.txt<", ">big.bin<", "<td>Project</td>", "<td>Project/docs</td>", "<td>Project/docs/old</td>" })
                Assert.Contains(row, page);
            var index = transfer.files.FindIndex(f => f.path == "Project/docs/old" && f.name == "readme.txt");
            // The file URL takes the file's index in transfer.files.
            Assert.Equal("read me", web.DownloadString($"{Service.Url}/t/{transfer.id}/file/{index}?pw=pw1"));
        }

        [Fact]
        public void DuplicateNamesAreThoseSharingAFolderCaseAside()
        {
            var up = Uploader("unused");
            var file = new FileInfo(Temp("notes.txt", "n"));
            up.AddFileToUploadQueue(new FMFile { File = file, DisplayName = "Report.pdf" });
            up.AddFileToUploadQueue(new FMFile { File = file, DisplayName = "report.PDF" });
            up.AddFileToUploadQueue(new FMFile { File = file, DisplayName = "Report.pdf", PathInUpload = "Old" });
            up.AddFileToUploadQueue(new FMFile { File = file, PathInUpload = "Old" });
            up.AddFileToUploadQueue(new FMFile { File = file, PathInUpload = "Old\\" });
            up.AddFileToUploadQueue(new FMFile { File = file, PathInUpload = "New" });
            // Report.pdf and report.PDF clash regardless of case and are reported under the first
            // name. The "Old" and "Old\\" entries clash, with the trailing backslash dropped and
            // the path written with a forward slash. Report.pdf in Old and notes.txt in New have
            // no twin in their folder.
            Assert.Equal(new[] { "Report.pdf", "Old/notes.txt" }, up.GetDuplicateFilenames());
        }
    }
}
