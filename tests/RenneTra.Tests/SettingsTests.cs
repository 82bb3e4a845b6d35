/*
 * Drives the add-in's settings, sign-in, ribbon and update-check behaviour end to end against the
 * in-process transfer service. Env makes each test look like a new process: it closes the add-in's
 * dialogs, clears the Settings singleton and rewrites or deletes its file, and only then starts
 * the module, so that the module reads that state. Tests then click buttons by caption, poll for
 * conditions and forms through Ui, count log lines, and catch URLs sent to a browser through a
 * script named in BROWSER. The settings file, the log file and environment variables are shared by
 * all tests in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using Dorvelix.Conf;
using Dorvelix.Dialogs;
using Dorvelix.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RenneTra.Tests
{
    /// <summary>
    /// Test helpers; several are extension methods on the add-in module.
    /// </summary>
    static class Env
    {
        // A new user's settings (no file), or a later start's with the token given.
        public static Settings Fresh(bool firstRunComplete = true, string token = null)
        {
            // Reset comes first so that no open dialog or cached instance still holds the old
            // settings once the file is gone.
            Reset();
            File.Delete(Settings.SettingsFileName());
            // With no file on disk, this instance holds the defaults that the last test asserts:
            // firstrunComplete false and 7 days.
            var s = Settings.Instance;
            // Saving marks a later start; with the default null token that start is signed out.
            if (firstRunComplete) { s.firstrunComplete = true; s.logintoken = token; s.SaveSettings(); }
            return s;
        }

        // As a new process: none of our dialogs open, Settings.Instance read again from its file.
        public static void Reset()
        {
            // Only these three dialog types are closed; any other open form stays.
            Ui.Run(() => Application.OpenForms.Cast<Form>().Where(f => f is ConfigDialog || f is UpdateDlg || f is HowToDlg).ToList().ForEach(f => f.Close()));
            // Clears the private static field named "instance" by reflection, so the next
            // Settings.Instance builds a new object; renaming that field breaks this.
            typeof(Settings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// Gives null when no visible form of type T is open, which is how tests assert that a
        /// dialog did not appear.
        /// </summary>
        public static T Open<T>() where T : Form => Ui.Run(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
        public static ADXAddinModule Start() => Ui.StartOutlook().module;

        /// <summary>
        /// First throws if no button has the caption; a null caption matches the command-bar button
        /// whose Caption is null, the logo.
        /// </summary>
        public static void Click(this ADXAddinModule m, string caption, bool commandBar = false)
        {
            if (commandBar) Ui.Post(m.Components<ADXCommandBarButton>().First(b => b.Caption == caption).RaiseClick);
            else Ui.Post(() => m.Components<ADXRibbonButton>().First(b => b.Caption == caption).RaiseClick(null));
        }

        // Sign out, Sent and Inbox: all shown (true), all hidden (false), or a mix (null).
        public static bool? SignedIn(this ADXAddinModule m)
        {
            // Each of the three captions must exist among the ribbon buttons, or First throws.
            int n = new[] { "Sign out", "Sent", "Inbox" }.Count(c => m.Components<ADXRibbonButton>().First(b => b.Caption == c).Visible);
            return n == 3 ? true : n == 0 ? false : (bool?)null;
        }
        public static void Press(Button b) => Ui.Run(() => b.PerformClick());
        /// <summary>
        /// Turns the condition into Ui.WaitFor's string result: an empty string once done, null
        /// while not.
        /// </summary>
        public static void Until(Func<bool> done) => Ui.WaitFor(() => done() ? "" : null);
        public static void Gone(Form f) => Until(() => !f.Visible);

        public static string Log()
        {
            // FileShare.ReadWrite lets the file open while another handle is still writing to it.
            using (var r = new StreamReader(File.Open(log.LogFileName(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd();
        }

        public static void Logged(string line, Action act)
        {
            // Split gives one more part than there are occurrences: a line logged twice gives 3.
            int Count() => Log().Split(new[] { line }, StringSplitOptions.None).Length;
            int before = Count();
            act();
            // Waits for a new occurrence, so a line already logged by an earlier start does not
            // count.
            Until(() => Count() > before);
        }

        // A browser for xdg-open ($BROWSER) that records the URLs it is given; gives the next one.
        public static Func<string> Browser()
        {
            var file = Path.GetTempFileName();
            // The script appends its first argument, the URL, as one line of the temp file.
            File.WriteAllText(file + ".sh", $"#!/bin/sh\necho \"$1\" >> {file}\n");
            // The script must be executable for the launcher to run it.
            Process.Start("chmod", $"+x {file}.sh").WaitForExit();
            Environment.SetEnvironmentVariable("BROWSER", file + ".sh");
            int seen = 0;
            // seen counts the lines already returned, and each call waits for the next one;
            // "++seen > 0" is always true and only advances the count.
            return () => Ui.WaitFor(() => File.ReadAllLines(file).Skip(seen).FirstOrDefault() is string u && ++seen > 0 ? u : null);
        }

        public static string Get(string url) { using (var c = new WebClient()) return c.DownloadString(url); }
    }

    /// <summary>
    /// Each test calls Env.Fresh before Env.Start, so the module always starts from a known
    /// settings state.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void ConfigureSignsInAndSavesFromRibbonCommandBarAndLogo()
        {
            var settings = Env.Fresh();
            var module = Env.Start();
            Assert.False(module.SignedIn());
            module.Click("Configure");
            var dlg = Ui.WaitForForm<ConfigDialog>();
            Ui.Post(dlg.signInButton.PerformClick);
            var signIn = Ui.WaitForForm<SignInDlg>();
            Ui.Run(() => { signIn.emailTextBox.Text = Service.Email; signIn.passwordTextBox.Text = Service.Password; });
            Env.Press(signIn.signInButton);
            // The sign-in button turning disabled is the signal that sign-in has finished.
            Env.Until(() => !dlg.signInButton.Enabled);
            Ui.Run(() =>
            {
                dlg.daysUpDown.Value = 14;
                dlg.trackingCheckBox.Checked = true;
                dlg.summaryModeComboBox.SelectedIndex = 2;
                dlg.customSummaryTextBox.Text = "[FILECOUNT] files";
            });
            Env.Press(dlg.saveButton);
            // The ribbon shows the signed-in buttons only after Save.
            Env.Until(() => module.SignedIn() == true);
            var saved = Settings.Load();
            Assert.Equal((14, true, SummaryMode.Custom, "[FILECOUNT] files", true), (saved.daysAvailable, saved.tracking, saved.summaryMode, saved.customSummary, saved.CredentialsStored()));

            module.Click("Configure Dorvelix Outlook Add-in", true);
            dlg = Ui.WaitForForm<ConfigDialog>();
            Assert.Equal(14, Ui.Run(() => dlg.daysUpDown.Value));
            Ui.Run(() => dlg.daysUpDown.Value = 3);
            Env.Press(dlg.cancelButton);
            Env.Gone(dlg);
            // Cancel leaves the live instance at 14 even though the dialog was set to 3.
            Assert.Equal(14, settings.daysAvailable);

            module.Click(null, true); // the logo
            Env.Press(Ui.WaitForForm<ConfigDialog>().cancelButton);
        }

        [Fact]
        public void SignOutAsksAndForgetsTheTokenOnlyOnYes()
        {
            // Only the stored token decides the signed-in state here, so "t1" is never checked
            // with the service.
            Env.Fresh(token: "t1");
            var module = Env.Start();
            foreach (var answer in new[] { "No", "Yes" })
            {
                Assert.True(module.SignedIn());
                module.Click("Sign out");
                // The message box is found by its type name, a framework-internal form.
                var box = Ui.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm"));
                Env.Press(box.Controls.OfType<Button>().First(b => b.Text == answer));
                // "No" keeps the ribbon signed in and the credentials stored; "Yes" hides the
                // buttons and removes the stored token.
                Env.Until(() => module.SignedIn() == (answer == "No"));
                Assert.Equal(answer == "No", Settings.Load().CredentialsStored());
            }
        }

        [Fact]
        public void SentAndInboxOpenTheSignedInUsersPages()
        {
            string token;
            using (var c = new WebClient())
                token = (string)JObject.Parse(c.UploadString(Service.Url + "/api/signin", new JObject { ["email"] = Service.Email, ["password"] = Service.Password }.ToString()))["token"];
            Env.Fresh(token: token);
            var next = Env.Browser();
            var module = Env.Start();
            foreach (var button in new[] { "Sent", "Inbox" })
            {
                module.Click(button);
                var url = next();
                Assert.Equal(Service.Url + "/" + button.ToLower() + "?token=" + token, url);
                Assert.Contains(" transfers of " + Service.Email, Env.Get(url));
            }
        }

        [Fact]
        public void HowToUseOpensItsNoticeAndFromThereTheGuide()
        {
            Env.Fresh();
            var next = Env.Browser();
            var module = Env.Start();
            module.Click("How to use");
            Env.Press(Ui.WaitForForm<HowToDlg>().openGuideButton);
            Assert.Contains("How to use Dorvelix", Env.Get(next()));
            module.Click("How to use", true);
            Env.Press(Ui.WaitForForm<HowToDlg>().closeButton);
        }

        [Fact]
        public void UpdateCheckAsksForANewerVersionOnlyOnceIn14Days()
        {
            // Starts the shared service, which sets DORVELIX_UPDATE_URL, so that value can be
            // saved here and put back in finally.
            _ = Service.Url;
            var feed = Environment.GetEnvironmentVariable("DORVELIX_UPDATE_URL");
            try
            {
                // A second service that reports 9.9.9 as its newest version.
                Environment.SetEnvironmentVariable("DORVELIX_UPDATE_URL", Service.Start("9.9.9") + "/update");
                var settings = Env.Fresh();
                // Set on the live instance without saving. 13 days ago is still inside the 14-day
                // wait, so the start logs that it skips the prompt.
                settings.updateDate = DateTime.Today.AddDays(-13);
                Env.Logged("Do not bug user to update", () => Env.Start());
                Assert.Null(Env.Open<UpdateDlg>());

                // Exactly 14 days ago is due, so the update dialog appears.
                settings.updateDate = DateTime.Today.AddDays(-14);
                Env.Start();
                var next = Env.Browser();
                Env.Press(Ui.WaitForForm<UpdateDlg>().downloadButton);
                Assert.Equal(Service.Url + "/download", next());
                // The download button saves today as the new update date, which holds off the next
                // start.
                Assert.Equal(DateTime.Today, Settings.Load().updateDate);
                Env.Logged("Do not bug user to update", () => Env.Start());

                // default, year 1, makes a check due again; this time the feed reports the same
                // version, 4.2.0, as the shared service.
                settings.updateDate = default;
                Environment.SetEnvironmentVariable("DORVELIX_UPDATE_URL", Service.Start("4.2.0") + "/update");
                Env.Start();
                // Gives that start's check time to run before the feed URL changes.
                Thread.Sleep(1500);
                // A path that serves no feed, so the check aborts and logs it.
                Environment.SetEnvironmentVariable("DORVELIX_UPDATE_URL", Service.Url + "/no-feed-here");
                Env.Logged("aborting update check", () => Env.Start());
                Assert.Null(Env.Open<UpdateDlg>());
            }
            finally { Environment.SetEnvironmentVariable("DORVELIX_UPDATE_URL", feed); }
        }

        [Fact]
        public void SettingsSurviveSaveAndReloadAndStartFromDefaults()
        {
            // Not marking first run complete leaves the settings as built from defaults with no
            // file.
            var s = Env.Fresh(false);
            Assert.Equal((false, 7, 10, SummaryMode.Unset, false), (s.firstrunComplete, s.daysAvailable, s.dorvelixLimit, s.summaryMode, s.CredentialsStored()));
            (s.logintoken, s.updateDate, s.numberOfFiles, s.summaryMode, s.notifyOnDownload, s.customSummary) = ("tok", new DateTime(2026, 1, 2), 0, SummaryMode.NoSummary, false, "a\r\nb");
            // Saved and then reloaded as a new instance by Reset.
            s.SaveSettings();
            Env.Reset();
            var r = Settings.Instance;
            // Compares the values of every public field in declaration order, so a field that does
            // not survive saving and reloading fails here.
            Assert.Equal(typeof(Settings).GetFields().Select(f => f.GetValue(s)), typeof(Settings).GetFields().Select(f => f.GetValue(r)));
            r.SignOut();
            // SignOut also saves, so the file reloaded here has no credentials.
            Assert.False(Settings.Load().CredentialsStored());
        }
    }
}
