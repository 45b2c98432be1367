using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
namespace SolitaireCollection
{
    public partial class App : Application
    {
        /// <summary>
        /// Guards against a second call, so the frame and its handlers are created only once.
        /// </summary>
        private bool phoneApplicationInitialized = false;

        /// <summary>
        /// Provides easy access to the root frame of the application.
        /// </summary>
        /// <returns>The root frame of the application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Loads XNA content from the "Content" folder. It gets its graphics device from Services,
        /// which must be filled before this is built.
        /// </summary>
        public ContentManager Content
        {
            get;
            private set;
        }
        /// <summary>
        /// Ticks once per frame to pump the XNA framework dispatcher for the life of the app.
        /// </summary>
        public GameTimer FrameworkDispatcherTimer
        {
            get;
            private set;
        }
        // Easy storage for frequenctly accessed services
        public AppServiceProvider Services
        {
            get;
            private set;
        }
        /// <summary>
        /// Built in InitializeXnaApplication, so it is never null in the lifetime handlers below.
        /// </summary>
        public Salad.SaladGame Game
        {
            get; private set;
        }
        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();
            // Must run after InitializeComponent, because it reads ApplicationLifetimeObjects,
            // which is declared in XAML.
            InitializeXnaApplication();

            // Show graphics profiling information while debugging.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Disable the application idle detection by setting the UserIdleDetectionMode property of the
                // application's PhoneApplicationService object to Disabled.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }
        void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }
        void Application_Activated(object sender, ActivatedEventArgs e)
        {
           
            // Forwards resume to the game, which owns restoring its own state.
            Game.OnActivated(sender, e);
        }
        void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            
            Game.OnDeactivated(sender, e);
        }
        void Application_Closing(object sender, ClosingEventArgs e)
        {
            
            // Closing uses the same game handler as deactivation, so leaving the app either way
            // takes one path.
            Game.OnDeactivated(sender, e);
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        #region Phone application initialization

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // The root visual is set only after the first navigation completes. Until then the
            // splash screen stays up.
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
        void InitializeXnaApplication()
        {
            // Only the graphics device service is registered. A ContentManager needs it to create
            // textures.
            Services = new AppServiceProvider();
            // If no lifetime object provides IGraphicsDeviceService, none is registered, and
            // loading textures through Content will fail.
            foreach (var service in ApplicationLifetimeObjects) {
                if (service is IGraphicsDeviceService) {
                    Services.AddService(typeof(IGraphicsDeviceService), service);
                }
            }

            Content = new ContentManager(Services, "Content");
            Game = new SolitaireGame();
            // XNA types such as sound and media in a Silverlight app depend on
            // FrameworkDispatcher.Update being called regularly. This timer does that each frame.
            FrameworkDispatcherTimer = new Microsoft.Xna.Framework.GameTimer();
            FrameworkDispatcherTimer.FrameAction += new EventHandler<EventArgs>(FrameworkDispatcherFrameAction);
            FrameworkDispatcherTimer.Start();
        }

        void FrameworkDispatcherFrameAction(object sender, EventArgs e)
        {
            FrameworkDispatcher.Update();
        }
    }
}
