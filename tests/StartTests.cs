/*
 * Checks that the shared running program from the "app" collection reached its main menu, loaded
 * its assets and no longer shows the loading screen.
 */
using Salad;
using Xunit;

namespace Tests
{
    [Collection("app")]
    public class StartTests
    {
        readonly RunningApp running;

        public StartTests(RunningApp running)
        {
            this.running = running;
        }

        [Fact]
        public void TheProgramLoadsItsAssetsAndOpensTheMainMenu()
        {
            Assert.True(running.ReachedMainMenu);
            Assert.True(AssetHelper.Loaded);
            Assert.False(running.Game["loadingScreen"].Visible);
        }
    }
}
