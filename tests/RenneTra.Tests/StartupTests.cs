/*
 * Starts Outlook with the add-in for the first time against prepared Outlook registry keys. It
 * then checks the loaded module, the ribbon button images, the start log, the saved settings, the
 * rewritten attachment limits and when the configuration dialog appears. Two later restarts check
 * that the signed-in state follows a stored login token and that the dialog does not come back.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AddinExpress.MSO;
using Dorvelix.Conf;
using Dorvelix.Dialogs;
using Microsoft.Win32;
using Xunit;

namespace RenneTra.Tests
{
    public class StartupTests
    {
        [Fact]
        public void OutlookLoadsTheAddinWithItsImagesAndLogsTheStart()
        {
            Env.Fresh(false);
            const string office = @"Software\Microsoft\Office\";
            // The 16.0 key starts with a nonzero limit and the 14.0 key with none, so the later
            // check that both read 0 covers both an overwritten value and a newly written one.
            using (var key = Registry.CurrentUser.CreateSubKey(office + @"16.0\Outlook\Preferences")) key.SetValue("MaximumAttachmentSize", 20480, RegistryValueKind.DWord);
            Registry.CurrentUser.CreateSubKey(office + @"14.0\Outlook\Preferences").Dispose();
            // Started before launch, so the dialog's appearance can be held to between 2500 and
            // 8000 ms after the start.
            var watch = Stopwatch.StartNew();
            var (app, module) = Ui.StartOutlook(firstRun: true);

            Assert.IsType<AddinModule>(module);
            Assert.Same(app, ((AddinModule)module).OutlookApp);
            var buttons = module.Components<ADXRibbonButton>().ToList();
            Assert.Equal(8, buttons.First(b => b.Caption == "Configure").ImageList.Images.Count);
            Assert.NotNull(buttons.First(b => b.Caption == "Configure").Picture);
            Assert.NotNull(buttons.First(b => b.Caption == "How to use").Glyph);
            Assert.Contains("Starting MS Outlook", Env.Log());
            Assert.Contains("with Dorvelix Outlook Add-in version 4.2.0", Env.Log());
            Assert.True(Settings.Load().firstrunComplete);
            foreach (var version in new[] { "14.0", "16.0" })
                using (var key = Registry.CurrentUser.OpenSubKey(office + version + @"\Outlook\Preferences"))
                    Assert.Equal(0, key.GetValue("MaximumAttachmentSize"));
            // No 15.0 key was prepared, so the start must not create one for it.
            Assert.Null(Registry.CurrentUser.OpenSubKey(office + "15.0"));
            var dlg = Ui.WaitForForm<ConfigDialog>();
            Assert.InRange(watch.ElapsedMilliseconds, 2500, 8000);
            Env.Press(dlg.cancelButton);
            Env.Gone(dlg);

            // Later starts: no dialog; the signed-in buttons follow the stored token.
            Env.Reset();
            Assert.False(Env.Start().SignedIn());
            Settings.Instance.logintoken = "token";
            Settings.Instance.SaveSettings();
            Env.Reset();
            Assert.True(Env.Start().SignedIn());
            // Waits past the 2500 ms lower bound seen on the first run, so a late dialog would
            // have had time to open.
            Thread.Sleep(3500);
            Assert.Null(Env.Open<ConfigDialog>());
        }
    }
}
