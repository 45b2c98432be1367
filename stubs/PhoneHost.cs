// Stand-in for the phone that hosts the Silverlight/XNA application (the OS, its shell and the
// page frame): a plain MonoGame Game with a 480x800 window. It starts the application as the phone
// does from its manifest, runs the dispatcher queue and the started GameTimers each frame, and
// plays the phone's keys: Escape is Back, F12 turns the phone, F1, F2, ... click the application bar.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace PhoneStandIn
{
    public class PhoneHost : Game
    {
        static readonly PageOrientation[] TurnOrder = { PageOrientation.Portrait, PageOrientation.LandscapeLeft, PageOrientation.LandscapeRight };
        static readonly Keys[] AppBarKeys = { Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.F5, Keys.F6, Keys.F7, Keys.F8, Keys.F9, Keys.F10, Keys.F11 };

        // MonoGame's desktop build raises no touch for the mouse, so the mouse is fed to the touch
        // panel the way a touch screen's events are.
        static readonly FieldInfo TouchPanelStateField = typeof(GameWindow).GetField("TouchPanelState", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly MethodInfo AddTouchEvent = typeof(TouchPanelState).GetMethod("AddEvent", BindingFlags.Instance | BindingFlags.NonPublic,
            null, new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2), typeof(bool) }, null);

        readonly GraphicsDeviceManager graphics;
        readonly Type startPage;
        KeyboardState lastKeys;
        MouseState lastMouse;
        bool launched;
        bool deactivated;

        /// <summary>The application must be made first: its lifetime objects are the phone's services.</summary>
        public PhoneHost(Application application, Type startPage)
        {
            this.startPage = startPage;
            graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 480, PreferredBackBufferHeight = 800 };
            IsMouseVisible = true;
        }

        public PhoneApplicationPage Page { get; private set; }

        protected override void Initialize()
        {
            base.Initialize();
            Window.Title = "Phone";
            TouchPanel.EnableMouseTouchPoint = true;
            SharedGraphicsDeviceManager.Current.GraphicsDevice = GraphicsDevice;

            PhoneApplicationService.Current.RaiseLaunching();
            launched = true;
            Page = (PhoneApplicationPage)Activator.CreateInstance(startPage);
            PhoneApplicationFrame.Current.Navigate(Page, new Uri("/" + startPage.Name + ".xaml", UriKind.Relative));
            Layout();
        }

        void Layout()
        {
            Page.ActualWidth = GraphicsDevice.Viewport.Width;
            Page.ActualHeight = GraphicsDevice.Viewport.Height;
            Page.RaiseLayoutUpdated();
        }

        protected override void Update(GameTime gameTime)
        {
            Dispatcher.Main.RunQueued();
            HandleKeys();
            MouseAsFinger();

            var args = new GameTimerEventArgs(gameTime.TotalGameTime, gameTime.ElapsedGameTime);
            TimeSpan interval = TimeSpan.MaxValue;
            foreach (GameTimer timer in GameTimer.Started.ToArray())
            {
                timer.RaiseFrameActionAndUpdate(args);
                if (timer.UpdateInterval > TimeSpan.Zero && timer.UpdateInterval < interval)
                    interval = timer.UpdateInterval;
            }
            if (interval != TimeSpan.MaxValue)
                TargetElapsedTime = interval;
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            var args = new GameTimerEventArgs(gameTime.TotalGameTime, gameTime.ElapsedGameTime);
            foreach (GameTimer timer in GameTimer.Started.ToArray())
            {
                timer.RaiseDraw(args);
            }
            base.Draw(gameTime);
        }

        void HandleKeys()
        {
            KeyboardState keys = Keyboard.GetState();
            if (keys.IsKeyDown(Keys.Escape) && !lastKeys.IsKeyDown(Keys.Escape))
                Back();
            if (keys.IsKeyDown(Keys.F12) && !lastKeys.IsKeyDown(Keys.F12))
                Turn();
            for (int i = 0; i < AppBarKeys.Length; i++)
            {
                if (keys.IsKeyDown(AppBarKeys[i]) && !lastKeys.IsKeyDown(AppBarKeys[i]))
                    ClickApplicationBar(i);
            }
            lastKeys = keys;
        }

        void MouseAsFinger()
        {
            MouseState mouse = Mouse.GetState();
            bool down = mouse.LeftButton == ButtonState.Pressed;
            bool wasDown = lastMouse.LeftButton == ButtonState.Pressed;
            if (down && !wasDown)
                Touch(TouchLocationState.Pressed, mouse.Position.ToVector2());
            else if (down && mouse.Position != lastMouse.Position)
                Touch(TouchLocationState.Moved, mouse.Position.ToVector2());
            else if (!down && wasDown)
                Touch(TouchLocationState.Released, mouse.Position.ToVector2());
            lastMouse = mouse;
        }

        /// <summary>The finger: pressed, moved or lifted at a point of the window.</summary>
        public void Touch(TouchLocationState state, Vector2 position)
        {
            AddTouchEvent.Invoke(TouchPanelStateField.GetValue(Window), new object[] { 0, state, position, true });
        }

        /// <summary>The Back button: the page may cancel it; otherwise the application closes.</summary>
        public void Back()
        {
            var args = new CancelEventArgs();
            Page.OnBackKeyPress(args);
            if (!args.Cancel)
                Exit();
        }

        /// <summary>Turns the phone to the next orientation; the window's width and height follow.</summary>
        public void Turn()
        {
            PageOrientation next = TurnOrder[(Array.IndexOf(TurnOrder, Page.Orientation) + 1) % TurnOrder.Length];
            bool portrait = next == PageOrientation.Portrait;
            graphics.PreferredBackBufferWidth = portrait ? 480 : 800;
            graphics.PreferredBackBufferHeight = portrait ? 800 : 480;
            graphics.ApplyChanges();
            Page.Turn(next);
            Layout();
        }

        /// <summary>Clicks entry <paramref name="index"/> of the page's bar: its buttons, then its menu items.</summary>
        public void ClickApplicationBar(int index)
        {
            IApplicationBar bar = Page.ApplicationBar;
            if (bar == null)
                return;
            if (index < bar.Buttons.Count)
                ((ApplicationBarMenuItem)bar.Buttons[index]).RaiseClick();
            else if (index - bar.Buttons.Count < bar.MenuItems.Count)
                ((ApplicationBarMenuItem)bar.MenuItems[index - bar.Buttons.Count]).RaiseClick();
        }

        protected override void OnDeactivated(object sender, EventArgs args)
        {
            base.OnDeactivated(sender, args);
            if (launched && !deactivated)
            {
                deactivated = true;
                PhoneApplicationService.Current.RaiseDeactivated();
            }
        }

        protected override void OnActivated(object sender, EventArgs args)
        {
            base.OnActivated(sender, args);
            if (deactivated)
            {
                deactivated = false;
                PhoneApplicationService.Current.RaiseActivated();
            }
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            PhoneApplicationService.Current.RaiseClosing();
            base.OnExiting(sender, args);
        }
    }
}
