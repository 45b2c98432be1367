using System;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using PhoneStandIn;
using Salad;
using SolitaireCollection;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The program as it starts: the real App, run frame by frame by the phone stand-in, up to its
    /// main menu, with its servers' stand-ins on a free loopback port. There is one per test run,
    /// as the application and its assets are the process's own. Touches are given in the screen's
    /// base coordinates (480x800 or 800x480).
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        // Game.RunOneFrame leaves out what MonoGame's run loop does after each frame: the work
        // other threads hand to the UI thread (textures made on network threads).
        static readonly System.Reflection.MethodInfo RunUIThreadWork = typeof(Microsoft.Xna.Framework.Game).Assembly
            .GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

        public App App { get; private set; }
        public PhoneHost Phone { get; private set; }
        public SaladGame Game { get { return App.Game; } }
        public StandInServers Servers { get; private set; }
        public bool ReachedMainMenu { get; private set; }

        public RunningApp()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists("settings.dat"))
                    store.DeleteFile("settings.dat");
            }
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Servers = new StandInServers(((IPEndPoint)port.LocalEndpoint).Port);
            port.Stop();
            Servers.Start();
            Environment.SetEnvironmentVariable("ELBEREX_SESSION_URL", Servers.BaseUrl + "/session");
            Environment.SetEnvironmentVariable("ELBEREX_ADREQUEST_URL", Servers.BaseUrl + "/adrequest");
            Environment.SetEnvironmentVariable("SMAATO_AD_URL", Servers.BaseUrl + "/soma");
            Environment.SetEnvironmentVariable("LEADERBOARD_URL", Servers.BaseUrl);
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
                Frame();
            }
            return condition();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Frame();
        }

        void Frame()
        {
            Phone.RunOneFrame();
            RunUIThreadWork.Invoke(null, null);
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
                Back();
                RunUntil(() => !Game.IsTransitioning);
            }
            // Every fifth game played the menu asks for a review; the player closes it.
            if (menu.ActiveChild != null)
            {
                Back();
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

        /// <summary>The phone's Back key, and two frames for the screen to answer it.</summary>
        public void Back()
        {
            Phone.Back();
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

        /// <summary>
        /// The application bar's menu, as every game screen has it: New Game opens the screen's
        /// new-game dialog, then the theme, statistics (of this game) and how-to-play dialogs open
        /// and Back closes each.
        /// </summary>
        public void OpenTheBarDialogs(SaladGameComponent screen, Type newGameDialog, CurrentGame game)
        {
            AppBar(2);
            Assert.IsType(newGameDialog, screen.ActiveChild);
            Back();
            AppBar(4);
            Assert.IsType<ThemeDialog>(screen.ActiveChild);
            Back();
            AppBar(5);
            Assert.Equal(game, Assert.IsType<StatisticsDialog>(screen.ActiveChild).CurrentGame);
            Back();
            AppBar(6);
            Assert.IsType<InstructionsDialog>(screen.ActiveChild);
            Back();
            Assert.Null(screen.ActiveChild);
        }

        /// <summary>A field the program keeps to itself, read the way the debugger would.</summary>
        public static V Field<V>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (field != null)
                    return (V)field.GetValue(owner);
            }
            throw new ArgumentException(name);
        }

        /// <summary>What the program prints while the action runs (the phone stand-in prints the
        /// tasks it shows).</summary>
        public static string Printed(Action action)
        {
            System.IO.TextWriter console = Console.Out;
            var printed = new System.IO.StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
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
            Servers.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<RunningApp>
    {
    }
}
