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
            Assert.True(running.RunUntil(() => running.App.Game["mainMenu"].Enabled));
            Assert.True(AssetHelper.Loaded);
            Assert.False(running.App.Game["loadingScreen"].Visible);
        }
    }
}
