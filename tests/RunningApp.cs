using System;
using System.IO.IsolatedStorage;
using PhoneStandIn;
using SolitaireCollection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program as it starts: the real App, run frame by frame by the phone stand-in. There is
    /// one per test run, as the application and its assets are the process's own.
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        public App App { get; private set; }
        public PhoneHost Phone { get; private set; }

        public RunningApp()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists("settings.dat"))
                    store.DeleteFile("settings.dat");
            }
            App = new App();
            Phone = new PhoneHost(App, typeof(GamePage));
        }

        /// <summary>Runs frames until the condition holds; false if it never did.</summary>
        public bool RunUntil(Func<bool> condition, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition())
                    return true;
                Phone.RunOneFrame();
            }
            return condition();
        }

        public void Dispose()
        {
            Phone.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<RunningApp>
    {
    }
}
