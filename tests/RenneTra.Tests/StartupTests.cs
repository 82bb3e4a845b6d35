using System.IO;
using System.Linq;
using AddinExpress.MSO;
using Dorvelix.Util;
using Xunit;

namespace RenneTra.Tests
{
    public class StartupTests
    {
        [Fact]
        public void OutlookLoadsTheAddinWithItsImagesAndLogsTheStart()
        {
            var (app, module) = Ui.StartOutlook();

            Assert.IsType<AddinModule>(module);
            Assert.Same(app, ((AddinModule)module).OutlookApp);
            var buttons = module.Components<ADXRibbonButton>().ToList();
            Assert.Equal(8, buttons.First(b => b.Caption == "Configure").ImageList.Images.Count);
            Assert.NotNull(buttons.First(b => b.Caption == "Configure").Picture);
            Assert.NotNull(buttons.First(b => b.Caption == "How to use").Glyph);
            Assert.Contains("with Dorvelix Outlook Add-in version 4.2.0", File.ReadAllText(log.LogFileName()));
        }
    }
}
