using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Phone.Controls;

namespace Salad
{
    /// <summary>
    /// The underlying all-encompasing game component for every game component. This handles every button and transition valid across the board
    /// </summary>
    public class SaladGameComponent : DrawableGameComponent
    {
        /// <summary>
        /// How fast fade actions should be, fadeable actions include: The transition from main menu to new game, and the transition from game modesto game modes
        /// </summary>
        protected readonly TimeSpan TRANSITION_FADE_TIME = TimeSpan.FromMilliseconds(700);

        /// <summary>
        /// How fast the slide actions should be, fast slideable actions include: The transition from game modes to games, dialogs opening,
        /// and any new pages opening from other pages
        /// </summary>
        protected readonly TimeSpan TRANSITION_SLIDE_TIME = TimeSpan.FromMilliseconds(700);

        /// <summary>
        /// The salad game class that represents the actual 'game'
        /// </summary>
        protected SaladGame saladGame;

        /// <summary>
        /// The spritebatch for this component
        /// </summary>
        protected SaladSpriteBatch batch;

        /// <summary>
        /// A list of boolean values representing whether or not a specific button is pressed
        /// </summary>
        protected List<bool> buttonPressed;

        /// <summary>
        /// The button in which the finger pressing is pressed in
        /// </summary>
        protected List<int> buttonTouchId;

        /// <summary>
        /// The game component child that is currently active
        /// </summary>
        internal SaladGameComponent ActiveChild;

        /// <summary>
        /// The parent game component of this game component
        /// </summary>
        internal SaladGameComponent Parent;

        /// <summary>
        /// The current transition animation that's happening for this component
        /// </summary>
        internal TransitionMode transitionMode;

        /// <summary>
        /// How long it's been since the transition implementatin started
        /// </summary>
        internal TimeSpan transitionTime;

        /// <summary>
        /// The list of dapemand assets the game component wants before starting to draw us
        /// </summary>
        internal List<string> demandAssets;

        /// <summary>
        /// All of the draw modes that describe how and what buttons are visible for this specific game component
        /// </summary>
        internal List<DrawMode> AllDrawModes;

        /// <summary>
        /// The current draw mode for which we're in
        /// </summary>
        internal DrawMode DrawMode;

        /// <summary>
        /// Default constructor for a salad game component, which is invisible and uneditable by default
        /// </summary>
        /// <param name="game"></param>
        public SaladGameComponent(SaladGame game)
            : base(null)
        {
            // The component is created hidden and disabled; it only starts drawing and updating
            // once one of the Child*In methods runs.
            this.saladGame = game;

            // One pair of press lists serves every draw mode. InitializeDrawMode grows them to the
            // largest button count, and they never shrink.
            AllDrawModes = new List<DrawMode>();
            buttonPressed = new List<bool>();
            buttonTouchId = new List<int>();
            Visible = Enabled = false;
        }

        /// <summary>
        /// Initialize all of our stuff
        /// </summary>
        public override void Initialize()
        {
            batch = saladGame.gameBatch;
        }

        /// <summary>
        /// Initializes a specific draw mode onto this game component
        /// </summary>
        /// <param name="drawMode">The draw mode to add with all the buttons inside of it</param>
        /// <param name="buttons">The specific buttons to add to the draw mode</param>
        public void InitializeDrawMode(DrawMode drawMode, GameButton[] buttons = null)
        {
            // A null button set becomes an empty array, so loops over DrawMode.Buttons stay valid
            // and the press lists are left unchanged.
            if (buttons == null)
            {
                drawMode.Buttons = new GameButton[0];
            }
            else
            {
                drawMode.Buttons = buttons;
                // Index j in buttonPressed and buttonTouchId means button j of whichever draw mode
                // is current. Entries beyond the current mode's button count are left alone.
                while (buttonTouchId.Count < buttons.Length)
                {
                    buttonTouchId.Add(-1);
                    buttonPressed.Add(false);
                }
            }

            AllDrawModes.Add(drawMode);
        }

        /// <summary>
        /// What we should do when the screen is resized
        /// </summary>
        public virtual void OnResize()
        {
        }

        /// <summary>
        /// Whether or not we're transitioning (hide done button during transitions)
        /// </summary>
        public bool IsTransitioning
        {
            get
            {
                // This is also true in the Start* modes, before UpdateChildTransitions has run
                // once, and while the game as a whole is transitioning.
                return saladGame.IsTransitioning || transitionMode == TransitionMode.FadingIn || transitionMode == TransitionMode.FadingOut || transitionMode == TransitionMode.SlidingOut || transitionMode == TransitionMode.SlidingIn
                    || transitionMode == TransitionMode.StartFadingIn || transitionMode == TransitionMode.StartFadingOut || transitionMode == TransitionMode.StartSlidingIn || transitionMode == TransitionMode.StartSlidingOut;
            }
        }

        /// <summary>
        /// Registers demand assets for this game component
        /// </summary>
        /// <param name="assets"></param>
        protected void RegisterDemandAssets(params string[] assets)
        {
            if (demandAssets == null)
                demandAssets = new List<string>();

            // Names are appended as given, so a duplicate name is demanded twice.
            demandAssets.AddRange(assets);
        }

        /// <summary>
        /// Demand all assets that this game component needs (gets called on ChildFadeIn etc.)
        /// </summary>
        public void DemandAllAssets()
        {
            if (demandAssets != null)
            {
                foreach (string s in demandAssets)
                {
                    AssetHelper.Demand(s);
                }

                // The list is dropped after one pass, so a component demands its assets only on
                // its first Child*In. It demands them again only if it registers them again.
                demandAssets = null;
            }
        }

        /// <summary>
        /// Draws all of the buttons for this specific draw mode. Does not check for certain, though, draw mode
        /// </summary>
        protected void DrawAllButtons()
        {            
            // DrawMode must already be set by SetupDrawMode. A finger held on a button highlights
            // it whatever its state. Grey states pass false for the second flag.
            for (int button = 0; button < DrawMode.Buttons.Length; button++)
            {
                GameButtonState state = GetButtonState(button);

                // Invisible buttons are skipped here but can still be hit, because Update accepts
                // ClickableInvisible.
                if (state != GameButtonState.NonClickableInvisible && state != GameButtonState.ClickableInvisible)
                {
                    saladGame.Util.DrawButton(batch, DrawMode.Buttons[button], buttonPressed[button] || state == GameButtonState.ClickableHighlighted || state == GameButtonState.NonClickableHighlighted,
                        state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableHighlighted || state == GameButtonState.NonClickableNormal || state == GameButtonState.NonClickableHighlighted, Color.White);
                }
            }
        }

        /// <summary>
        /// Draws a button indicated by the button id
        /// </summary>
        /// <param name="button">The button we should draw (internally checks the state and stuff and so forth</param>
        /// <param name="baseColor">The base color of the button, after all the modifiers have applied</param>
        protected void DrawButton(int button, Color baseColor)
        {
            // An id past the current mode's buttons draws nothing, so one Draw can serve modes
            // with fewer buttons.
            if (button >= DrawMode.Buttons.Length)
                return;

            GameButtonState state = GetButtonState(button);

            if (state != GameButtonState.NonClickableInvisible && state != GameButtonState.ClickableInvisible)
            {
                saladGame.Util.DrawButton(batch, DrawMode.Buttons[button], buttonPressed[button] || state == GameButtonState.ClickableHighlighted || state == GameButtonState.NonClickableHighlighted,
                    state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableHighlighted || state == GameButtonState.NonClickableNormal || state == GameButtonState.NonClickableHighlighted, baseColor);
            }
        }

        /// <summary>
        /// Register a child with their parent, initializing it
        /// </summary>
        /// <param name="child">The child to register</param>
        protected void RegisterChild(SaladGameComponent child)
        {
            // Initialize runs before Parent is assigned, so a child's Initialize cannot use
            // Parent.
            child.Initialize();
            child.Parent = this;
        }

        /// <summary>
        /// Fade into a child game component
        /// </summary>
        public virtual void ChildFadeIn()
        {
            // Parent must be set by RegisterChild first. The draw mode is chosen before enabling,
            // because Update and Draw index DrawMode.Buttons.
            Parent.ActiveChild = this;
            transitionMode = TransitionMode.StartFadingIn;
            saladGame.SetupDrawMode(this, PageOrientation.None);
            DemandAllAssets();
            // A fading-in component takes touches at once, unlike a sliding one.
            Enabled = Visible = true;
        }

        /// <summary>
        /// Slide into child game component
        /// </summary>
        public virtual void ChildSlideIn()
        {
            Parent.ActiveChild = this;
            transitionMode = TransitionMode.StartSlidingIn;
            saladGame.SetupDrawMode(this, PageOrientation.None);
            DemandAllAssets();
            // Input stays off until UpdateChildTransitions reaches SlidIn, so buttons cannot be
            // hit mid-slide.
            Enabled = false;
            Visible = true;
        }

        /// <summary>
        /// Pop into a child game component (no transition)
        /// </summary>
        public virtual void ChildPopIn()
        {
            Parent.ActiveChild = this;
            saladGame.SetupDrawMode(this, PageOrientation.None);
            DemandAllAssets();
            Enabled = Visible = true;
            // Going straight to FadedIn gives a transition value of 1 from the first frame.
            transitionMode = TransitionMode.FadedIn;
        }

        /// <summary>
        /// Transition out of the child
        /// </summary>
        public virtual void ChildSlideOut()
        {
            // The component stays visible while it slides away. UpdateChildTransitions hides it
            // and clears Parent.ActiveChild when the slide ends.
            transitionMode = TransitionMode.StartSlidingOut;
            Enabled = false;
        }

        /// <summary>
        /// Pop out of child (no transition)
        /// </summary>
        public virtual void ChildPopOut()
        {
            Parent.ActiveChild = null;
            // When Visible changes, OnVisibleChanged clears any held button state.
            Enabled = Visible = false;
        }

        /// <summary>
        /// Fires when we change visibility
        /// </summary>
        /// <param name="sender">The component</param>
        /// <param name="args">Nothing</param>
        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            // Clearing on every visibility change stops a finger held before hiding from firing
            // ButtonSelected when it lifts after reappearing.
            for (int i = 0; i < buttonPressed.Count; i++)
            {
                buttonPressed[i] = false;
                buttonTouchId[i] = -1;
            }
        }

        /// <summary>
        /// Fires when a button is selected
        /// </summary>
        /// <param name="button">The id of the button that was just selected</param>
        public virtual void ButtonSelected(int button)
        {
        }

        /// <summary>
        /// Gets the state of a button by id
        /// </summary>
        /// <param name="button">The id of the button which we should get the state of</param>
        /// <returns>The game button state of that button</returns>
        protected virtual GameButtonState GetButtonState(int button)
        {
            // By default every button is clickable and drawn normally. Subclasses override this
            // per button.
            return GameButtonState.ClickableNormal;
        }

        /// <summary>
        /// Fires when the user presses the hardware back button
        /// </summary>
        internal virtual void OnBackButton()
        {
            if (Parent != null && Parent.ActiveChild != null)
            {
                ChildPopOut();
            }
        }

        /// <summary>
        /// Gets the transition value of this game component between 1 and 0 (fade ins and fade outs). Represents the
        /// alpha transparency of the game component or slide transition
        /// </summary>
        /// <returns></returns>
        public float GetChildTransitionValue()
        {
            if (transitionMode == TransitionMode.FadingIn)
            {
                // Linear fade, clamped to 0..1. For example, 350 ms into 700 ms gives 0.5.
                return MathHelper.Clamp((float)(transitionTime.TotalSeconds / TRANSITION_FADE_TIME.TotalSeconds), 0, 1);
            }
            else if (transitionMode == TransitionMode.FadingOut)
            {
                return 1 - MathHelper.Clamp((float)(transitionTime.TotalSeconds / TRANSITION_FADE_TIME.TotalSeconds), 0, 1);
            }
            else if (transitionMode == TransitionMode.FadedIn)
            {
                return 1;
            }
            else if (transitionMode == TransitionMode.SlidingIn)
            {
                // The cubic ease gives the remaining slide offset, going from 1 to 0. At 350 of
                // 700 ms it is (0.5)^3 = 0.125, so most of the motion happens early.
                return (float)Math.Pow(1 - (transitionTime.TotalSeconds / TRANSITION_SLIDE_TIME.TotalSeconds), 3);
            }
            else if (transitionMode == TransitionMode.SlidingOut)
            {
                // Mirror of the slide-in value, going from 0 to 1 as the component leaves.
                return 1 - (float)Math.Pow(1 - (transitionTime.TotalSeconds / TRANSITION_SLIDE_TIME.TotalSeconds), 3);
            }
            else if (transitionMode == TransitionMode.StartSlidingIn)
            {
                return 1;
            }
            else if (transitionMode == TransitionMode.StartSlidingOut)
            {
                return 0;
            }

            // Every other mode returns 0, including None, SlidIn and the Start fade modes. A
            // StartFadingIn component therefore draws fully transparent until its first update.
            return 0;
        }

        /// <summary>
        /// Update all of the game component child transitions
        /// </summary>
        /// <param name="gameTime">The game time used in this update</param>
        public void UpdateChildTransitions(GameTime gameTime)
        {
            // A Start* mode resets the clock and falls through to the running branch in the same
            // call, so the first frame's elapsed time is counted right away.
            if (transitionMode == TransitionMode.StartFadingIn)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.FadingIn;
            }
            else if (transitionMode == TransitionMode.StartFadingOut)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.FadingOut;
            }
            else if (transitionMode == TransitionMode.StartSlidingIn)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.SlidingIn;
            }
            else if (transitionMode == TransitionMode.StartSlidingOut)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.SlidingOut;
            }

            if (transitionMode == TransitionMode.FadingIn)
            {
                transitionTime += gameTime.ElapsedGameTime;

                // The comparison is strict, so the mode switches on the first frame that passes
                // the duration.
                if (transitionTime > TRANSITION_FADE_TIME)
                {
                    transitionMode = TransitionMode.FadedIn;
                }
            }
            else if (transitionMode == TransitionMode.FadingOut)
            {
                transitionTime += gameTime.ElapsedGameTime;

                if (transitionTime > TRANSITION_FADE_TIME)
                {
                    // Finishing a fade-out only resets the mode. Visibility and Parent.ActiveChild
                    // stay as they were.
                    transitionMode = TransitionMode.None;
                }
            }
            else if (transitionMode == TransitionMode.SlidingIn)
            {
                transitionTime += gameTime.ElapsedGameTime;

                if (transitionTime > TRANSITION_SLIDE_TIME)
                {
                    transitionMode = TransitionMode.SlidIn;
                    // Input is turned on only here, once the slide-in has finished.
                    Enabled = true;
                }
            }
            else if (transitionMode == TransitionMode.SlidingOut)
            {
                transitionTime += gameTime.ElapsedGameTime;

                if (transitionTime > TRANSITION_SLIDE_TIME)
                {
                    transitionMode = TransitionMode.None;
                    Visible = false;
                    // Parent must not be null here. A slid-out child is only hidden and detached,
                    // not disabled again.
                    Parent.ActiveChild = null;
                }
            }
        }

        /// <summary>
        /// Gets the true touch state, not adjusted for orientation, so modal game components can use their correct state
        /// </summary>
        public TouchCollection GetTrueTouchState()
        {
            // DrawMode is passed so the game can return raw, unrotated touches for this mode.
            return saladGame.GetRawTouchState(DrawMode);
        }

        /// <summary>
        /// Handles button click detection
        /// </summary>
        /// <param name="gameTime">The time between last update and this update</param>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            TouchCollection ts = GetTrueTouchState();
            if (ts.Count > 0)
            {
                for (int i = 0; i < ts.Count; i++)
                {
                    TouchLocation t = ts[i];

                    if (t.State == TouchLocationState.Pressed)
                    {
                        // There is no break here, so every clickable button under the finger is
                        // pressed and plays its sound. Overlapping buttons each take the same
                        // touch id, and moving or lifting that finger updates each of them.
                        for (int j = 0; j < DrawMode.Buttons.Length; j++)
                        {
                            if (DrawMode.Buttons[j].Contains(t.Position))
                            {
                                GameButtonState state = GetButtonState(j);

                                // Grey and invisible states are still clickable. Only the
                                // NonClickable states ignore presses.
                                if (state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableGrey || state == GameButtonState.ClickableHighlighted || state == GameButtonState.ClickableInvisible)
                                {
                                    if (DrawMode.Buttons[j].Sound != null)
                                    {
                                        // The sound plays on touch-down, even if the finger later
                                        // slides off and nothing is selected.
                                        saladGame.SoundsEngine.PlaySoundEffect(DrawMode.Buttons[j].Sound);
                                    }

                                    buttonPressed[j] = true;
                                    buttonTouchId[j] = t.Id;
                                }
                            }
                        }
                    }
                    else if (t.State == TouchLocationState.Moved)
                    {
                        for (int j = 0; j < DrawMode.Buttons.Length; j++)
                        {
                            if (buttonTouchId[j] == t.Id)
                            {
                                // Sliding off a button un-highlights it but keeps the touch id, so
                                // sliding back on re-arms it.
                                buttonPressed[j] = DrawMode.Buttons[j].Contains(t.Position);
                            }
                        }
                    }
                    else if (t.State == TouchLocationState.Released)
                    {
                        for (int j = 0; j < DrawMode.Buttons.Length; j++)
                        {
                            if (buttonTouchId[j] == t.Id)
                            {
                                // A button counts as selected only if the finger lifts while still
                                // inside it.
                                if (buttonPressed[j])
                                {
                                    ButtonSelected(j);
                                }

                                buttonPressed[j] = false;
                                buttonTouchId[j] = -1;
                            }
                        }
                    }
                }
            }
            else
            {
                // With no touches at all, every button of the current mode is reset. This clears
                // anything left over from a missed release.
                for (int j = 0; j < DrawMode.Buttons.Length; j++)
                {
                    buttonPressed[j] = false;
                    buttonTouchId[j] = -1;
                }
            }
        }
    }
}
