using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Phone.Controls;

namespace Salad
{
    /// <summary>
    /// The class which is the backbone of all Salad game components, and also provides
    /// a level of abstraction that makes jumping between the SaladLib-based Windows Phone 7
    /// version and the native-XNA-based WP8 version painless. In particular, this class
    /// facilitates the scaling and transitioning logic that is unique to SaladLib. This
    /// class should have a child class that is derived from it to implement Salad functionality
    /// within a specific game.
    /// </summary>
    public class SaladGame
    {
        private const int SCALE_FACTOR_DEFAULT = 100;
        private const int SCALE_FACTOR_720P = 150;
        private const int SCALE_720P_LONGDIM_PORTRAIT = 826;
        private const int SCALE_720P_LONGDIM_LANDSCAPE_LEFT = 826;
        private const int SCALE_720P_LONGDIM_LANDSCAPE_RIGHT = 853;
        private const int SCALE_720P_SHORTDIM = 480;

        // The background color.
        public static Color MAIN_COLOR = Color.Black;
        // The foreground color.
        public static Color ACCENT_COLOR = Color.White;

        // The name of the game that is a child class of this class.
        public string GameName;
        // Utility class for making graphics calls considerably easier.
        public GraphicsUtil Util;
        // Map of names to HighScoreManager instances.
        private Dictionary<string, HighScoreManager> ScoreManagers;
        // Map of names to SaladGameComponent instances.
        private Dictionary<string, SaladGameComponent> ComponentMap;
        // Flat list of all SaladGameComponent and GameComponent instances for use in update and drawing loops.
        public List<GameComponent> Components;
        // Provides access to the active GraphicsDevice instance.
        public GraphicsDevice GraphicsDevice;
        // Contains "background" assets that should be persisted between component transitions.
        public ContentManager Content;
        // Whether the back button has been pressed during the current update loop.
        public bool IsBackButtonPressed = false;
        // The SaladSpriteBatch instance that gets wrapped for use in WP7.
        internal SaladSpriteBatch gameBatch;
        // The SaladSounds instance that serves as the sound engine.
        public SaladSounds SoundsEngine;
        // Whether the game is transitioning between components.
        public bool IsTransitioning = false;
        // The amount of time that the current transition has been happening.
        public TimeSpan TransitionTime;
        // The total duration of a transition.
        public TimeSpan BaseTransitionTime = TimeSpan.FromMilliseconds(800);
        // The transition source, i.e. the component we are leaving.
        public string TransitionSource;
        // The transition destination, i.e. where we are moving to.
        public string TransitionDest;

        // Input state for the current and previous update loops.
        private TouchCollection touchCollection;
        private MouseState lastMouseState;
        private MouseState mouseState;
        private KeyboardState lastKeyboardState;
        private KeyboardState keyboardState;

        // Background images and the remaining time of their cross-fade.
        private string backgroundImage;
        private string lastBackgroundImage;
        private TimeSpan backgroundTransitionTime;

        // Offset applied to touch positions for the selected scale factor.
        private Vector2 scaleFactorTouchOffset;

        /// <summary>
        /// Constructor for a SaladGame-derived class.
        /// </summary>
        /// <param name="gameName">The name of the Salad game.</param>
        /// <param name="supportedOrientations">The orientations that the game supports.</param>
        /// <param name="mainColor">The background color.</param>
        /// <param name="accentColor">The foreground color.</param>
        public SaladGame(string gameName, DisplayOrientation supportedOrientations, Color mainColor, Color accentColor)
        {
            this.GameName = gameName;
            SaladGame.MAIN_COLOR = mainColor;
            SaladGame.ACCENT_COLOR = accentColor;
            // Score managers can be added after the game is started, and are instantiated
            // lazily when requested.
            this.ScoreManagers = new Dictionary<string, HighScoreManager>();
            // Component names are preserved in a map.
            this.ComponentMap = new Dictionary<string, SaladGameComponent>();
            // Salad maintains a flat list of components for easy drawing/updating.
            this.Components = new List<GameComponent>();
            // We make the Sound Engine before we call Initialize(), so it's always available.
            this.SoundsEngine = new SaladSounds(this);
            this.Components.Add(SoundsEngine);
        }

        // Looks up a component by its name.
        public SaladGameComponent this[string name]
        {
            get
            {
                return this.ComponentMap[name];
            }
        }

        /// <summary>
        /// Returns the HighScoreManager instance that is looked up by the given name,
        /// creating it if it does not exist yet.
        /// </summary>
        /// <param name="name">Name of the HighScoreManager instance.</param>
        /// <returns> returns instance of HighScoreManager</returns>
        public HighScoreManager GetScoreManager(string name)
        {
            HighScoreManager hsm;

            if (!this.ScoreManagers.TryGetValue(name, out hsm))
            {
                // The ScoreManager is created lazily.
                hsm = new HighScoreManager(name);
                this.ScoreManagers[name] = hsm;
            }

            return hsm;
        }

        /// <summary>
        /// Performs initialization on all GameComponents contained within the SaladGame instance.
        /// </summary>
        public virtual void Initialize()
        {
            GraphicsDevice = SharedGraphicsDeviceManager.Current.GraphicsDevice;
            Util = new GraphicsUtil(GraphicsDevice);
            this.gameBatch = new SaladSpriteBatch(GraphicsDevice);

            // Waiting for loading to happen so the loading screen can work properly.
            while (!AssetHelper.DoneFirstLoad)
            {
                AssetHelper.LoadOne();
            }

            foreach (GameComponent component in Components) component.Initialize();

            // AddLoadingScreenComponent must have been called before Initialize, or this lookup
            // throws.
            SetupDrawMode(this.ComponentMap[LOADING_SCREEN], PageOrientation.None);
        }

        // The scaling factor the user has selected for the game.
        private int scaleFactor = SCALE_FACTOR_DEFAULT;
        public void SetScaleFactor(int scaleFactor)
        {
            this.scaleFactor = scaleFactor;

            // Only the 720p factor rewrites the touch panel size, and only when it differs from
            // the target. When the sizes already match, the old offset is kept.
            if (scaleFactor == SCALE_FACTOR_720P)
            {
                // 720p handling
                if (TouchPanel.DisplayOrientation == DisplayOrientation.Portrait)
                {
                    if (TouchPanel.DisplayHeight != SCALE_720P_LONGDIM_PORTRAIT)
                    {
                        TouchPanel.DisplayWidth = SCALE_720P_SHORTDIM;
                        TouchPanel.DisplayHeight = SCALE_720P_LONGDIM_PORTRAIT;
                        scaleFactorTouchOffset = Vector2.Zero;
                    }
                }
                else if (TouchPanel.DisplayOrientation == DisplayOrientation.LandscapeLeft)
                {
                    if (TouchPanel.DisplayWidth != SCALE_720P_LONGDIM_LANDSCAPE_LEFT)
                    {
                        TouchPanel.DisplayWidth = SCALE_720P_LONGDIM_LANDSCAPE_LEFT;
                        TouchPanel.DisplayHeight = SCALE_720P_SHORTDIM;
                        scaleFactorTouchOffset = Vector2.Zero;
                    }
                }
                else if (TouchPanel.DisplayOrientation == DisplayOrientation.LandscapeRight)
                {
                    if (TouchPanel.DisplayWidth != SCALE_720P_LONGDIM_LANDSCAPE_RIGHT)
                    {
                        TouchPanel.DisplayWidth = SCALE_720P_LONGDIM_LANDSCAPE_RIGHT;
                        TouchPanel.DisplayHeight = SCALE_720P_SHORTDIM;
                        // Only LandscapeRight uses a longer long side and shifts touches left, so
                        // input lines up with the 826-wide layout used by the other orientations.
                        scaleFactorTouchOffset = new Vector2(-26.6665f, 0);
                    }
                }
            }
            else
            {
                scaleFactorTouchOffset = Vector2.Zero;
            }
        }

        private readonly static string LOADING_SCREEN = "loadingScreen";
        /// <summary>
        /// Adds a child SaladGameComponent "LoadingScreen" to the game, in order to handle asset loading.
        /// Loading screens are special because the do not require any accompanying asset loading.
        /// </summary>
        protected void AddLoadingScreenComponent(SaladGameComponent component)
        {
            // The loading screen becomes the initial transition source. StartTransition needs a
            // valid source to disable.
            TransitionSource = LOADING_SCREEN;
            this.AddSaladComponent(LOADING_SCREEN, component);
            component.Visible = component.Enabled = true;
        }

        /// <summary>
        /// Adds an appropriately tagged SaladGameComponent instances to the game instance.
        /// </summary>
        /// <param name="name">The unique name of the instance</param>
        /// <param name="component">The instance to add.</param>
        protected void AddSaladComponent(string name, SaladGameComponent component)
        {
            this.ComponentMap[name] = component;
            this.Components.Add(component);
        }

        /// <summary>
        /// This is the drawing method which is used in a particular game instance to determine
        /// what background to render. This should be taken care of when you're transitioning
        /// between game components.
        /// </summary>
        /// <param name="background">The new background image to use.</param> 
        public void SetBackgroundImage(string background)
        {
            // The first background ever set has no cross-fade. Setting the same image again does
            // not restart the fade, but lastBackgroundImage is still overwritten.
            if (this.backgroundImage != null && background != backgroundImage)
            {
                backgroundTransitionTime = BaseTransitionTime;
            }
            // lastBackgroundImage always records the image being replaced, even when no fade was
            // started.
            lastBackgroundImage = backgroundImage;
            backgroundImage = background;
        }

        /// <summary>
        /// Callback to handle the game itself being activated (such as
        /// on startup or when alt-tabbing between a desktop game and
        /// another window.
        /// </summary>
        /// <param name="sender">Objects calling this callback.</param>
        /// <param name="args">List of arguments passed by the game/window.</param>
        public virtual void OnActivated(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Callback to handle pausing/deactivating of game (i.e. alt-tabbing between
        /// the desktop game and another window.
        /// </summary>
        /// <param name="sender">Objects calling this callback.</param>
        /// <param name="args">List of arguments passed by the game/window.</param>
        public virtual void OnDeactivated(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Callback that is called when the device is rotated between Portrait and Landscape
        /// orientations.
        /// </summary>
        /// <param name="sender">The object that called the callback.</param>
        /// <param name="e">The event args, which contains the new orientation.</param>
        public void OnResize(object sender, OrientationChangedEventArgs e)
        {
            // Not yet ready for resizing: we're not yet initialized.
            if (GraphicsDevice == null) return;
            foreach (GameComponent comp in this.Components)
            {
                SaladGameComponent saladComp = comp as SaladGameComponent;
                if (saladComp != null && saladComp.Visible)
                {
                    SetupDrawMode(saladComp, e.Orientation);
                    // Each visible component and its whole chain of active children are laid out
                    // again for the new orientation.
                    while (saladComp.ActiveChild != null)
                    {
                        saladComp = saladComp.ActiveChild;
                        SetupDrawMode(saladComp, e.Orientation);
                    }
                }
            }
            // Rotating resets the chosen factor, but the touch panel size and offset set by
            // SetScaleFactor remain in place.
            scaleFactor = SCALE_FACTOR_DEFAULT;
        }

        /// <summary>
        /// Returns the value of the GameComponent-level transition time as a fraction of
        /// the time elapsed from the total time.
        /// </summary>
        /// <returns>Fraction of transition transpired.</returns>
        public double GetEasedTransitionFrame()
        {
            // Cubic ease-out: with t the elapsed fraction, the result is 1-(1-t)^3, so at t=0.5 it
            // gives 0.875. The value passes 1 if TransitionTime runs past BaseTransitionTime.
            return 1 - Math.Pow(1 - (TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds), 3);
        }

        public virtual void StartTransition(string dest)
        {
            // An unknown destination throws before any state changes, so a bad name leaves the
            // current screen untouched.
            if (!this.ComponentMap.ContainsKey(dest))
            {
                throw new Exception("Unknown Transition Targets");
            }

            this.TransitionTime = TimeSpan.Zero;
            this.IsTransitioning = true;
            this.TransitionDest = dest;
            // The destination's assets are requested and its layout is set before it becomes
            // visible, so the first sliding frame can draw it.
            this.ComponentMap[TransitionDest].DemandAllAssets();
            this.SetupDrawMode(ComponentMap[TransitionDest], PageOrientation.None);
            this.ComponentMap[TransitionDest].Visible = true;
            // The source stops updating at once but stays visible until the slide completes in
            // Update.
            this.ComponentMap[TransitionSource].Enabled = false;
        }

        /// <summary>
        /// Sets up the draw mode for a given scene based on the Salad scene's compatible aspect ratios.
        /// </summary>
        public void SetupDrawMode(SaladGameComponent component, PageOrientation orientation = PageOrientation.None)
        {
            int screenWidth = GraphicsDevice.Viewport.Width;
            int screenHeight = GraphicsDevice.Viewport.Height;

            // Keeping the coordinate systems consistent
            if (screenWidth < screenHeight)
            {
                switch (orientation)
                {
                    case PageOrientation.Landscape:
                    case PageOrientation.LandscapeLeft:
                    case PageOrientation.LandscapeRight:
                        int swap = screenWidth;
                        screenWidth = screenHeight;
                        screenHeight = swap;
                        break;
                }
            }
            else if (screenHeight < screenWidth)
            {
                switch (orientation)
                {
                    case PageOrientation.Portrait:
                    case PageOrientation.PortraitDown:
                    case PageOrientation.PortraitUp:
                        int swap = screenWidth;
                        screenWidth = screenHeight;
                        screenHeight = swap;
                        break;
                }
            }

            DrawMode best = null;
            float bestArDiff = 0;
            for (int i = 0; i < component.AllDrawModes.Count; i++)
            {
                DrawMode mode = component.AllDrawModes[i];

                // Computing our threshold for selection.
                float modeAr = (float)mode.BaseWidth / (float)mode.BaseHeight;
                float modeArLower = modeAr * 0.8f;
                // For example, a mode with ratio 0.6 accepts device ratios from 0.48 to 0.72, and a
                // landscape mode with ratio 1.67 those from 1.33 to 2.0.
                float modeArUpper = modeAr * 1.2f;

                // Computing the device's aspect ratio.
                float deviceAr = (float)screenWidth / (float)screenHeight;

                if (deviceAr >= modeArLower && deviceAr <= modeArUpper)
                {
                    // We can easily center here.
                    mode.Scale.X = (float)screenWidth / (float)mode.BaseWidth;
                    mode.Scale.Y = (float)screenHeight / (float)mode.BaseHeight;

                    // No translation necessary when populating the screen perfectly.
                    mode.Translate.X = mode.Translate.Y = 0;

                    // Inside the acceptable aspect-ratio band, the closest mode wins the "less than"
                    // test. An in-band difference is at most a fifth of the mode's ratio, so less 1 it
                    // stays negative.
                    float ourDiff = Math.Abs(deviceAr - modeAr) - 1.0f;
                    // Mixing in-band (negative) and out-of-band (positive) differences means any
                    // in-band mode beats every letterboxed mode.
                    if (best == null || ourDiff < bestArDiff)
                    {
                        best = mode;
                        bestArDiff = ourDiff;
                    }
                }
                else
                {
                    // If scaling to full width would overflow the height, the mode is fitted by
                    // height and centred horizontally. Otherwise it is fitted by width and centred
                    // vertically.
                    if (((float)screenWidth / (float)mode.BaseWidth) * mode.BaseHeight > screenHeight)
                    {
                        // We need to scale to width
                        mode.Scale.X = mode.Scale.Y = (float)screenHeight / (float)mode.BaseHeight;
                        // For example, an 800x480 screen with a 480x800 mode gives scale 0.6, a
                        // drawn width of 288, and a left offset of (800-288)/2=256.
                        float adjWidth = screenWidth - (mode.Scale.X * mode.BaseWidth);
                        mode.Translate.X = adjWidth / 2;
                        mode.Translate.Y = 0;
                    }
                    else
                    {
                        // We need to scale to height
                        mode.Scale.X = mode.Scale.Y = (float)screenWidth / (float)mode.BaseWidth;
                        float adjHeight = screenHeight - (mode.Scale.Y * mode.BaseHeight);
                        mode.Translate.Y = adjHeight / 2;
                        mode.Translate.X = 0;
                    }
                    float ourDiff = Math.Abs(deviceAr - modeAr);
                    if (best == null || ourDiff < bestArDiff)
                    {
                        best = mode;
                        bestArDiff = ourDiff;
                    }
                }
            }

            // If the component has no draw modes, DrawMode becomes null.
            component.DrawMode = best;
            component.OnResize();
        }

        /// <summary>
        /// Performs Update-loop logic on the SaladGame instance and all of its constituent
        /// SaladGameComponents and GameComponents. The updating loop checks the TimeSpan
        /// associated with transitions among SaladGameComponents, and the TimeSpan associated
        /// with background transitions.
        /// </summary>
        /// <param name="gameTime">The GameTime instance for the current point in the game loop.</param>
        public virtual void Update(GameTime gameTime)
        {
            if (!AssetHelper.Loaded)
            {
                DateTime t = DateTime.Now;
                while (!AssetHelper.LoadOne())
                {
                    // Asset loading is limited to about half of a 33 ms frame, so each frame keeps
                    // its rendering time.
                    if (DateTime.Now - t > TimeSpan.FromTicks(TimeSpan.FromMilliseconds(33).Ticks / 2))
                    {
                        break;
                    }
                }
            }

            if (this.IsTransitioning)
            {   
                this.TransitionTime += gameTime.ElapsedGameTime;
                if (this.TransitionTime >= BaseTransitionTime)
                {
                    // When the transition ends, the destination becomes the source for the next
                    // transition.
                    ComponentMap[TransitionSource].Visible = false;
                    ComponentMap[TransitionDest].Enabled = true;
                    IsTransitioning = false;
                    TransitionSource = TransitionDest;
                }
            }

            // If a transition is active, we move towards it being
            // set to zero.
            if (backgroundTransitionTime != TimeSpan.Zero)
            {
                backgroundTransitionTime -= gameTime.ElapsedGameTime;
                if (backgroundTransitionTime < TimeSpan.Zero)
                {
                    backgroundTransitionTime = TimeSpan.Zero;
                }
            }

            // And the mighty input! Takes the current input state and moves it
            // to the previous state so that it can be passed to different game
            // components.
            touchCollection = TouchPanel.GetState();
            lastMouseState = mouseState;
            mouseState = Mouse.GetState();
            lastKeyboardState = keyboardState;
            keyboardState = Keyboard.GetState();

            // Enabled game components are updated.
            for (int i = 0; i < Components.Count; ++i)
            {
                GameComponent component = Components[i];
                SaladGameComponent comp = component as SaladGameComponent;
                if (comp == null)
                {
                    if (component.Enabled) component.Update(gameTime);
                }
                else
                {
                    bool hasChild = false;
                    // Only the deepest active child is updated and gets the back button. Its
                    // ancestors are not updated while a child is active.
                    while (comp.ActiveChild != null)
                    {
                        comp = comp.ActiveChild;
                        hasChild = true;
                    }
                    if (comp.Enabled)
                    {
                        if (hasChild) comp.UpdateChildTransitions(gameTime);
                        if (this.IsBackButtonPressed) comp.OnBackButton();
                        comp.Update(gameTime);
                    }
                }
            }

            // The back button flag lasts one update, whether or not any component consumed it.
            IsBackButtonPressed = false;
        }

        /// <summary>
        /// Determines whether or not a key is first pressed in a certain update loop iteration.
        /// </summary>
        /// <param name="key">Key in question.</param>
        /// <returns>Whether or not the key has just been pressed.</returns>
        public Boolean IsKeyPressed(Keys key)
        {
            return keyboardState.IsKeyDown(key) && !lastKeyboardState.IsKeyDown(key);
        }

        public Boolean IsKeyJustReleased(Keys key)
        {
            return !keyboardState.IsKeyDown(key) && lastKeyboardState.IsKeyDown(key);
        }

        public Boolean IsKeyDown(Keys key)
        {
            return keyboardState.IsKeyDown(key);
        }

        public int GetScrollWheelDelta()
        {
            return mouseState.ScrollWheelValue - lastMouseState.ScrollWheelValue;
        }

        /// <summary>
        /// Returns the "current" state of physical input as a TouchCollection instance,
        /// mapped into the coordinate space of the given DrawMode.
        /// </summary>
        public TouchCollection GetRawTouchState(DrawMode drawMode)
        {
            List<TouchLocation> touches = new List<TouchLocation>();
            for (int i = 0; i < touchCollection.Count; ++i)
            {
                TouchLocation t = touchCollection[i];
                TouchLocation previous;
                bool hasPrevious = t.TryGetPreviousLocation(out previous);
                // The inverse of the draw transform: the translation is removed first, then the
                // result is divided by the scale, so positions land in the mode's base
                // coordinates.
                Vector2 pos = new Vector2(
                    (t.Position.X - drawMode.Translate.X) / drawMode.Scale.X,
                    (t.Position.Y - drawMode.Translate.Y) / drawMode.Scale.Y) + scaleFactorTouchOffset;
                Vector2 prev = previous.Position;
                if (hasPrevious) prev = new Vector2(
                    (prev.X - drawMode.Translate.X) / drawMode.Scale.X,
                    (prev.Y - drawMode.Translate.Y) / drawMode.Scale.Y) + scaleFactorTouchOffset;
                // Touches with no previous location report Invalid state at the origin.
                touches.Add(new TouchLocation(t.Id, t.State, pos, hasPrevious ? previous.State : TouchLocationState.Invalid, hasPrevious ? prev : Vector2.Zero));
            }
            return new TouchCollection(touches.ToArray());
        }

        /// <summary>
        /// Gets the GameTime for the current update loop, and draws the background element
        /// to the screen. This method is separated from the rest of the drawing method to
        /// facilitate SaladVideo.
        /// </summary>
        /// <param name="gameTime">The GameTime instance for the current update loop.</param>
        public virtual void DrawBackground(GameTime gameTime)
        {
            if (backgroundImage != null)
            {
                // Cross-fading from the last background to the new one.
                if (lastBackgroundImage != null && backgroundTransitionTime != TimeSpan.Zero)
                {
                    // The weight of the new background, drawn on top of the old one. It rises from 0
                    // when the fade starts to 1 when backgroundTransitionTime reaches zero.
                    float newAlpha = 1.0f - (float)
                        (backgroundTransitionTime.TotalSeconds /
                        BaseTransitionTime.TotalSeconds);
                    gameBatch.Draw(AssetHelper.GetTexture(lastBackgroundImage), new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.White);
                    gameBatch.Draw(AssetHelper.GetTexture(backgroundImage), new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.White * newAlpha);
                }
                else
                {
                    gameBatch.Draw(AssetHelper.GetTexture(backgroundImage), new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.White);
                }
            }
        }

        /// <summary>
        /// Initializes the SaladSpriteBatch instance for the given pass, then begins rendering,
        /// and rolls through all of the remaining DrawableGameComponent instances. These
        /// drawable instances have their drawn DrawModes setup their transformation matrices
        /// and transitions are applied in the form of Matrix transitions.
        /// </summary>
        /// <param name="gameTime">GameTime instance associated with the current draw loop.</param>
        public virtual void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            gameBatch.Begin();

            DrawBackground(gameTime);

            for (int i = 0; i < Components.Count; ++i)
            {
                IGameComponent component = Components[i];
                DrawableGameComponent dc = component as DrawableGameComponent;
                DrawMode dm = null;
                if (dc is SaladGameComponent)
                {
                    dm = (dc as SaladGameComponent).DrawMode;
                }
                if (dc != null && dc.Visible)
                {
                    Matrix transform = Matrix.Identity;
                    if (dm != null)
                    {
                        // The transition matrix is reset every frame, so a stale slide offset
                        // never persists after the transition ends.
                        dm.TransitionTransform = Matrix.Identity;
                        transform = dm.Transform;
                    }

                    Vector2 translation = Vector2.Zero;
                    if (IsTransitioning)
                    {
                        // Slide direction comes from the order in which components were added to
                        // Components, not from their names.
                        int destIndex = Components.IndexOf(ComponentMap[TransitionDest]);
                        int sourceIndex = Components.IndexOf(ComponentMap[TransitionSource]);
                        if (component == ComponentMap[TransitionDest])
                        {
                            // The destination component is being translated
                            if (destIndex > sourceIndex)
                            {
                                // The destination enters from the right when it was added after
                                // the source, sliding from +Width to 0 with the cubic ease. For
                                // example, a 480-wide viewport at t=0.5 gives 480-480*0.875=60.
                                translation.X = GraphicsDevice.Viewport.Width + GraphicsDevice.Viewport.Width *
                                    -(float)(1 - Math.Pow(1 - (TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds), 3));
                            }
                            else
                            {
                                translation.X = -GraphicsDevice.Viewport.Width + GraphicsDevice.Viewport.Width *
                                    (float)(1 - Math.Pow(1 - (TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds), 3));
                            }
                        }
                        else if (component == ComponentMap[TransitionSource])
                        {
                            // The source component is being translated
                            if (destIndex > sourceIndex)
                            {
                                // The source slides out the opposite way by the same eased
                                // distance, so the two screens stay exactly one viewport width
                                // apart.
                                translation.X = GraphicsDevice.Viewport.Width *
                                    -(float)(1 - Math.Pow(1 - (TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds), 3));
                            }
                            else
                            {
                                translation.X = GraphicsDevice.Viewport.Width *
                                    (float)(1 - Math.Pow(1 - (TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds), 3));
                            }
                        }

                        Matrix adjustment = Matrix.CreateTranslation(translation.X, translation.Y, 0);
                        if (dm != null)
                        {
                            dm.TransitionTransform = adjustment;
                        }
                        transform *= adjustment;
                    }
                    gameBatch.SaveContext();
                    gameBatch.MatrixContext(transform);
                    dc.Draw(gameTime);
                    gameBatch.RestoreContext();

                    // Drawing in the children too.
                    if (dc is SaladGameComponent)
                    {
                        SaladGameComponent comp = dc as SaladGameComponent;
                        while (comp.ActiveChild != null)
                        {
                            comp = comp.ActiveChild;

                            // Dimming the parent behind a fading child.
                            if (comp.transitionMode == TransitionMode.FadingOut ||
                                comp.transitionMode == TransitionMode.FadingIn ||
                                comp.transitionMode == TransitionMode.FadedIn)
                            {
                                // The parent is dimmed up to 85% black, scaled by the child's
                                // transition progress.
                                Util.DrawRectangle(gameBatch, this.GraphicsDevice.Viewport.Bounds, new Color(0f, 0f, 0f, 0.85f) * comp.GetChildTransitionValue());
                            }

                            gameBatch.SaveContext();
                            // Children are drawn with their own DrawMode only, without the
                            // parent's slide translation.
                            gameBatch.MatrixContext(comp.DrawMode.Transform);
                            comp.Draw(gameTime);
                            gameBatch.RestoreContext();
                        }
                    }
                }
            }

            gameBatch.End();
        }
    }
}
