/*
 * Checks that the shared fixture's main window is visible and has an icon, that its title is the
 * AppName setting, and that it starts on the StartUrl setting joined to CefTools.Form.SYSTEM_PATH.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace CefTools.Tests
{
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void MainWindowOpensTheStartPageWithTheAppName()
        {
            string start = Path.Combine(CefTools.Form.SYSTEM_PATH, ConfigurationManager.AppSettings["StartUrl"]);
            Assert.True(app.Main.Visible);
            Assert.Equal(ConfigurationManager.AppSettings["AppName"], app.Main.Text);
            Assert.Equal(start, app.StartAddress);
            Assert.NotNull(app.Main.Icon);
        }
    }
}
