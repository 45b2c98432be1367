using System;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PhoneStandIn;
using Salad;
using SolitaireCollection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program as it starts: the real App, run frame by frame by the phone stand-in, up to its
    /// main menu. There is one per test run, as the application and its assets are the process's
    /// own. Touches are given in the screen's base coordinates (480x800 or 800x480).
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        public App App { get; private set; }
        public PhoneHost Phone { get; private set; }
        public SaladGame Game { get { return App.Game; } }
        public bool ReachedMainMenu { get; private set; }

        public RunningApp()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists("settings.dat"))
                    store.DeleteFile("settings.dat");
            }
            App = new App();
            Phone = new PhoneHost(App, typeof(GamePage));
            ReachedMainMenu = RunUntil(() => Game["mainMenu"].Enabled);
        }

        public T Screen<T>(string name) where T : SaladGameComponent
        {
            return (T)Game[name];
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

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Phone.RunOneFrame();
        }

        /// <summary>Goes to a screen as the player does: Back to the main menu (closing what is
        /// open on the way), then its button's transition; waits until the screen takes input.</summary>
        public void Open(string name)
        {
            SaladGameComponent menu = Game["mainMenu"];
            RunUntil(() => !Game.IsTransitioning);
            if (Game[name].Enabled)
                return;
            for (int i = 0; i < 5 && !menu.Enabled; i++)
            {
                Phone.Back();
                Frames(2);
                RunUntil(() => !Game.IsTransitioning);
            }
            // Every fifth game played the menu asks for a review; the player closes it.
            if (menu.ActiveChild != null)
            {
                Phone.Back();
                Frames(2);
            }
            if (name != "mainMenu")
            {
                Game.StartTransition(name);
                Assert.True(RunUntil(() => Game[name].Enabled && !Game.IsTransitioning));
            }
        }

        /// <summary>A press, a lift, and a frame with the finger away.</summary>
        public void Tap(Vector2 position)
        {
            Phone.Touch(TouchLocationState.Pressed, position);
            Frames(1);
            Phone.Touch(TouchLocationState.Released, position);
            Frames(2);
        }

        public void DoubleTap(Vector2 position)
        {
            Tap(position);
            Tap(position);
        }

        public void Drag(Vector2 from, Vector2 to)
        {
            Phone.Touch(TouchLocationState.Pressed, from);
            Frames(1);
            for (int step = 1; step <= 4; step++)
            {
                Phone.Touch(TouchLocationState.Moved, Vector2.Lerp(from, to, step / 4f));
                Frames(1);
            }
            Phone.Touch(TouchLocationState.Released, to);
            Frames(1);
        }

        /// <summary>Taps a button of the screen's active dialog, or of the screen itself.</summary>
        public void TapButton(SaladGameComponent component, int button)
        {
            Tap(component.DrawMode.Buttons[button].Center);
        }

        /// <summary>F1, F2, ...: the application bar's buttons, then its menu items.</summary>
        public void AppBar(int index)
        {
            Phone.ClickApplicationBar(index);
            Frames(1);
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
