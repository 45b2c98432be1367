/*
 * Draws and animates a Spider solitaire table on top of SpiderModel's rules, and turns touch input
 * into moves. Each frame, Update advances the hint, warning, no-moves and win timers. It then
 * calls UpdateCards to lay out every card, then UpdateUserInput, which hit-tests against the
 * positions UpdateCards has just set; Draw paints columns, cards, score and overlays from the same
 * state. The selection lives in selectedStack and selectedStackIndex and is shared by input
 * handling, layout darkening and the buttons, with -1 meaning nothing is selected. The application
 * bar and dialogs are built in SetupAppBar and Initialize, and the ad strip is placed again or
 * hidden on resize, on enable and whenever a dialog opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SolitaireCollection;
using Salad;

namespace SolitaireCollection
{
    /// <summary>
    /// GUI controller for game - draws cards to the screen, manages the user input, and handles
    /// animation
    /// </summary>
    public class SpiderModelUI : SpiderModel
    {
        /// <summary>
        /// The two layouts, 800 by 480 and 480 by 800. Everywhere below, the active orientation is
        /// found by comparing DrawMode with these two fields, so portrait-only and landscape-only
        /// branches depend on DrawMode being one of them.
        /// </summary>
        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);
        
        /// <summary>
        /// The gap between columns and at both outer edges: the width left after all the cards is
        /// split into NumStacks + 1 equal gaps, and in landscape the app bar width is removed
        /// first. Example: with ten 43-pixel cards in portrait, (480 - 430) / 11 = 4 by integer
        /// division, and column i then starts at x = Spacing + i * (Spacing + card width).
        /// </summary>
        int Spacing
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return (DrawMode.BaseWidth - CurrentCardWidth * NumStacks) / (NumStacks + 1);
                }
                else
                {
                    return (DrawMode.BaseWidth - SolitaireGame.APP_BAR_WIDTH - CurrentCardWidth * NumStacks) / (NumStacks + 1);
                }
            }
        
        }

        /// <summary>
        /// Vertical budget in pixels that getDispHeight squeezes a column into before it starts
        /// shrinking the card offset; portrait has the taller screen, so its columns compress
        /// later.
        /// </summary>
        int MAX_STACK_HEIGHT
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return 550;
                }
                else
                {
                    return 380;
                }
            }

        }

        /// <summary>
        /// Card size picked from the game mode and the orientation. UpdateCards writes it into
        /// every card each frame, so an orientation change resizes all cards on the next update.
        /// </summary>
        CardSize CurrentCardSize
        {
            get
            {
                // In portrait the ten classic columns need the smaller cards to fit in 480 pixels.
                if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Mini)
                {
                    if (DrawMode == portraitDraw)
                    {
                        return CardSize.Small54;
                    }
                    else
                    {
                        return CardSize.Medium62;
                    }
                }
                else
                {
                    if (DrawMode == portraitDraw)
                    {
                        return CardSize.Mini43;
                    }
                    else
                    {
                        return CardSize.Medium62;
                    }
                }
            }
        }

        /// <summary>
        /// Pixel size of the current card size, used for column spacing, hit testing, the deck hit
        /// box and the drop tolerance on release.
        /// </summary>
        public int CurrentCardWidth
        {
            get
            {
                return Card.GetCardWidth(CurrentCardSize);
            }
        }

        public int CurrentCardHeight
        {
            get
            {
                return Card.GetCardHeight(CurrentCardSize);
            }
        }

        /// <summary>
        /// Button indices passed to ButtonSelected and GetButtonState. The undo and hint app bar
        /// buttons map to UNDO_BUTTON and HINT_BUTTON, and a press on the deck maps to DECK_BUTTON.
        /// </summary>
        const int DECK_BUTTON = 0;
        const int UNDO_BUTTON = 1;
        const int HINT_BUTTON = 2;
        const int MAIN_MENU_BUTTON = 3;
        
        /// <summary>
        /// Offset in pixels between face-up cards before compression; face-down cards use a quarter
        /// of it. EXPOSED_DECK_HEIGHT is the height of the bottom strip that the deck row is
        /// measured from and that the ad occupies.
        /// </summary>
        const int HORIZ_HEIGHT = 35;
        const int EXPOSED_DECK_HEIGHT = 80;

        /// <summary>
        /// Finger travel in pixels before a press turns into a drag, and the largest distance from
        /// a touch to a card's top center (or an empty column's top center) that still picks it.
        /// </summary>
        const int DRAG_DISTANCE = 25;
        const int MIN_TRIGGER_DIST = 100;

        /// <summary>
        /// Width limits for the moves and score text, the larger one for the portrait panel.
        /// </summary>
        const int LARGE_INFO_WIDTH = 140;
        const int INFO_WIDTH = 60;

        /// <summary>
        /// Two presses count as a double tap when they are less than 500 ms apart and less than 42
        /// pixels apart.
        /// </summary>
        const int DOUBLE_TAP_MS = 500;
        const int DOUBLE_TAP_DIST = 42;

        const int TOP_MARGIN = 10;

        /// <summary>
        /// Frame counts of the spider walk and blink strips; Draw cuts each strip texture into this
        /// many equal-width frames.
        /// </summary>
        const int WALK_FRAMES = 4;
        const int BLINK_FRAMES = 5;
        
        /// <summary>
        /// Durations of the timed effects. Each has a running counter below that Update advances by
        /// the elapsed game time and compares against this limit.
        /// </summary>
        public TimeSpan HINT_TIME = TimeSpan.FromMilliseconds(2000);
        public TimeSpan CANNOT_DECK_TIME = TimeSpan.FromMilliseconds(4400);
        public TimeSpan GAME_OVER_TIME = TimeSpan.FromMilliseconds(2000);

        /// <summary>
        /// Phases of the win animation: walk in, blink, walk out. Six seconds in total pass before
        /// GameInProgress turns false.
        /// </summary>
        public TimeSpan SPIDER_IN_TIME = TimeSpan.FromMilliseconds(3000);
        public TimeSpan SPIDER_BLINK_TIME = TimeSpan.FromMilliseconds(1000);
        public TimeSpan SPIDER_OUT_TIME = TimeSpan.FromMilliseconds(2000);

        /// <summary>
        /// Touch gesture state: Inactive until a press picks a card, PressedCard while the finger
        /// stays within DRAG_DISTANCE, DraggingCard afterwards. touchId follows the finger that
        /// started the gesture.
        /// </summary>
        SpiderGestureState gState = SpiderGestureState.Inactive;
        Vector2 origTouchLocation;
        int touchId;

        /// <summary>
        /// The selected run, given as its column and the index of its lowest selected card, -1 for
        /// none. A selection outlives the press that made it, so a later tap on another column can
        /// move the run there.
        /// </summary>
        int selectedStack = -1;
        int selectedStackIndex = -1;

        /// <summary>
        /// Game time of the previous press; zero means no press has been recorded yet.
        /// </summary>
        TimeSpan click_span = new TimeSpan(0); 

        DateTime LastAdUpdateTime;

        /// <summary>
        /// Hint and win animation flags together with their elapsed-time counters.
        /// </summary>
        bool AnimatingHint;
        bool AnimatingSpider;
        public TimeSpan HintTime = TimeSpan.Zero;
        public TimeSpan SpiderTime = TimeSpan.Zero;
        public TimeSpan CannotDeckTime = TimeSpan.Zero;
        public TimeSpan GameOverTime = TimeSpan.Zero;

        int SpiderFrame = 0;
        SpiderAnimState SpiderAnim = SpiderAnimState.SpiderComingIn;

        /// <summary>
        /// The move the hint highlights. All four set to -1 means no hint, and all four set to -2
        /// means the hint is to deal from the deck.
        /// </summary>
        int HintSourceStack;
        int HintSourceIndex;
        int HintDestStack;
        int HintDestIndex;

        /// <summary>
        /// True while the can't-deal warning fades in and out; it also makes the deck button
        /// non-clickable.
        /// </summary>
        bool ShowingCannotDeckAnimation;

        /// <summary>
        /// Keeps the no-more-moves dialog from opening again every two seconds. It is cleared on
        /// reset and on undo.
        /// </summary>
        public bool HasShownNoMoreMovesDialog;

        /// <summary>
        /// True from a first deal until no stack card is marked. While it is set, UpdateUserInput
        /// ignores every touch and the restart button is refused.
        /// </summary>
        bool playingDealAnimation;

        ApplicationBar appBar;
        
        SpiderNewGame newGameDialog;
        ThemeDialog themeDialog;
        InstructionsDialog instructionsDialog;
        StatisticsDialog statsDialog;
        RestartDialog restartDialog;
        public NoMoreMoves noMoreMovesDialog;

        /// <summary>
        /// Double-tap bookkeeping. firstTouchPos holds the latest press and lastDoubleTap the one
        /// before it. just_tapped is set after a double tap so that the next press cannot pair with
        /// it.
        /// </summary>
        bool just_tapped;
        Vector2 lastDoubleTap;
        Vector2 firstTouchPos;

        #region Initialization

        /// <summary>
        /// Model constructor
        /// </summary>
        /// <param name="game">Game object</param>
        public SpiderModelUI(SaladGame game)
            : base(game)
        {
        }


        /// <summary>
        /// Setup the GUI controller
        /// </summary>
        public override void Initialize()
        {
            // Initialize the model
            base.Initialize();

            // Both layouts are initialized here, whichever one is current.
            InitializeDrawMode(landscapeDraw);
            InitializeDrawMode(portraitDraw);

            LastAdUpdateTime = new DateTime(0);

            // Each dialog is registered as a child of this screen. Several handlers below act only
            // when ActiveChild is null.
            noMoreMovesDialog = new NoMoreMoves(saladGame);
            RegisterChild(noMoreMovesDialog);

            newGameDialog = new SpiderNewGame(saladGame);
            RegisterChild(newGameDialog);

            themeDialog = new ThemeDialog(saladGame);
            RegisterChild(themeDialog);

            instructionsDialog = new InstructionsDialog(saladGame);
            RegisterChild(instructionsDialog);

            statsDialog = new StatisticsDialog(saladGame);
            RegisterChild(statsDialog);

            restartDialog = new RestartDialog(saladGame);
            RegisterChild(restartDialog);
        }

        /// <summary>
        /// Clears every pending animation mark after a saved game is restored. A leftover mark
        /// would make UpdateCards see a running animation, and that holds off completed-set removal
        /// and the end of the deal flag.
        /// </summary>
        public void UpdateDisplayAfterLoad()
        {
            // Nothing is laid out when no game is running.
            if (!GameInProgress)
            {
                return;
            }

            foreach (Card c in deckCards)
            {
                c.Marked = false;
            }
            
            foreach (Card c in removedCards)
            {
                c.Marked = false;
            }

            for (int i = 0; i < NumStacks; i++)
            {
                foreach (Card c in stacks[i])
                {
                    c.Marked = false;
                }
            }

            // A hint may still be glowing, and a glowing card's Update reads the frame time.
            UpdateCards(new GameTime());
        }


        /// <summary>
        /// Resets the game, setting the animation in motion if desired
        /// </summary>
        /// <param name="firstDeal">Whether or not to play the deal animation</param>
        public override void ResetGame(bool firstDeal)
        {
            // The model deals first. Then every hint, timer and selection from the previous game
            // is cleared.
            base.ResetGame(firstDeal);

            AnimatingHint = false;
            HintTime = TimeSpan.Zero;
            GameOverTime = TimeSpan.Zero;

            HintSourceStack = -1;
            HintSourceIndex = -1;
            HintDestStack = -1;
            HintDestIndex = -1;

            // For the deal animation every card starts at the deck position. Stack cards are
            // marked, which keeps playingDealAnimation set in UpdateCards, and each column's last
            // card is turned face up once it is no longer marked.
            if (firstDeal)
            {
                playingDealAnimation = true;

                // Same baseline as the deck row in UpdateCards: BaseHeight minus 80, and 185 more
                // in portrait. In landscape that is 480 - 80 = 400.
                float exposedDeckYPos = DrawMode.BaseHeight - EXPOSED_DECK_HEIGHT;
                Vector2 deckPos = Vector2.Zero;
                if (DrawMode == portraitDraw)
                {
                    exposedDeckYPos -= 185;
                    deckPos = new Vector2(DrawMode.BaseWidth - 70, exposedDeckYPos);
                }
                else
                {
                    // In landscape this matches the x of the first deck card in UpdateCards, just
                    // left of the app bar.
                    deckPos = new Vector2(DrawMode.BaseWidth - 5 - CurrentCardWidth - SolitaireGame.APP_BAR_WIDTH, exposedDeckYPos);
                }

                // Moves the start point left, by 20 in Mini mode and by 40 otherwise.
                if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Mini)
                {
                    deckPos.X -= 20;
                }
                else
                {
                    deckPos.X -= 40;
                }

                for (int i = 0; i < NumStacks; i++)
                {
                    for (int j = 0; j < stacks[i].Count; j++)
                    {
                        stacks[i][j].RenderPos = deckPos;
                        stacks[i][j].Marked = true;
                        stacks[i][j].Revealed = false;
                        // Size is set here so that the first layout pass already uses the right
                        // dimensions.
                        stacks[i][j].Size = CurrentCardSize;
                    }
                }

                // Deck cards are placed without marks, so they never hold up the end of the deal.
                foreach (Card c in deckCards)
                {
                    c.RenderPos = deckPos;
                    c.Marked = false;
                    c.Revealed = false;
                    c.Size = CurrentCardSize;
                }
            }

            AnimatingSpider = false;

            ShowingCannotDeckAnimation = false;

            HasShownNoMoreMovesDialog = false;

            selectedStack = -1;
            selectedStackIndex = -1;
        }

        /// <summary>
        /// On becoming visible, the app bar is rebuilt and stale animation marks are cleared.
        /// </summary>
        protected override void OnVisibleChanged(Object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
            if (Visible)
            {
                SetupAppBar();
                UpdateDisplayAfterLoad();
            }
        }

        protected override void OnEnabledChanged(Object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);

            // A won game found on re-enable is ended at once without the spider, and Update then
            // offers a new game. Disabling removes the app bar and hides the ad. The selection is
            // dropped in both cases.
            if (Enabled)
            {
                if (GameWon)
                {
                    AnimatingSpider = false;
                    GameInProgress = false;
                }

                if (GameInProgress)
                {
                    SetupAdvertising();
                }
            }
            else
            {
                RemoveAppBar();
                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }
            }

            selectedStack = -1;
            selectedStackIndex = -1;
        }


        /// <summary>
        /// After a resize the ad is hidden if any dialog is open. Otherwise it is placed again for
        /// the new orientation, unless a screen transition is running.
        /// </summary>
        public override void OnResize()
        {
            base.OnResize();

            if (newGameDialog.Visible || themeDialog.Visible || instructionsDialog.Visible
                || restartDialog.Visible || statsDialog.Visible || noMoreMovesDialog.Visible)
            {
                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }
            }
            else if (!saladGame.IsTransitioning)
            {
                SetupAdvertising();
            }
        }

        #region Create controls

        /// <summary>
        /// Places the ad in a strip 480 wide and EXPOSED_DECK_HEIGHT tall: at y 648 in portrait and
        /// y 400 in landscape. In LandscapeLeft the strip starts after the app bar width.
        /// </summary>
        private void SetupAdvertising()
        {
            if (GamePage.Current != null)
            {
                if (DrawMode == portraitDraw)
                {
                    GamePage.Current.ShowAd(new Rectangle(0, 648, 480, EXPOSED_DECK_HEIGHT));
                }
                else
                {
                    if (GamePage.Current.Orientation == PageOrientation.LandscapeLeft)
                    {
                        GamePage.Current.ShowAd(new Rectangle(SolitaireGame.APP_BAR_WIDTH, 400, 480, EXPOSED_DECK_HEIGHT));
                    }
                    else
                    {
                        GamePage.Current.ShowAd(new Rectangle(0, 400, 480, EXPOSED_DECK_HEIGHT));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new bar each time and drops the old one first, so calling this again does not
        /// leave two bars. The icon buttons are undo, hint, new game and restart; theme, statistics
        /// and help go in the menu.
        /// </summary>
        private void SetupAppBar()
        {
            RemoveAppBar();
            appBar = new ApplicationBar();
            appBar.Mode = ApplicationBarMode.Default;
            appBar.Opacity = 0.999f;
            appBar.IsVisible = true;
            appBar.IsMenuEnabled = true;

            ApplicationBarIconButton undoButton = new ApplicationBarIconButton();
            undoButton.IconUri = new Uri("/Icons/undo.png", UriKind.Relative);
            undoButton.Text = "Undo";
            undoButton.Click += new EventHandler(undoButton_Click);
            appBar.Buttons.Add(undoButton);
            
            ApplicationBarIconButton hintButton = new ApplicationBarIconButton();
            hintButton.IconUri = new Uri("/Icons/hint.png", UriKind.Relative);
            hintButton.Text = "Hint";
            hintButton.Click += new EventHandler(hintButton_Click);
            appBar.Buttons.Add(hintButton);
         
            ApplicationBarIconButton newButton = new ApplicationBarIconButton();
            newButton.IconUri = new Uri("/Icons/new.png", UriKind.Relative);
            newButton.Text = "New Game";
            newButton.Click += new EventHandler(newButton_Click);
            appBar.Buttons.Add(newButton);
         
            ApplicationBarIconButton restartButton = new ApplicationBarIconButton();
            restartButton.IconUri = new Uri("/Icons/restart.png", UriKind.Relative);
            restartButton.Text = "Restart";
            restartButton.Click += new EventHandler(restartButton_Click);
            appBar.Buttons.Add(restartButton);

            ApplicationBarMenuItem themeSettingsButton = new ApplicationBarMenuItem();
            themeSettingsButton.Text = "theme settings";
            themeSettingsButton.Click += new EventHandler(themeMenu_Click);
            appBar.MenuItems.Add(themeSettingsButton);

            ApplicationBarMenuItem statsButton = new ApplicationBarMenuItem();
            statsButton.Text = "statistics";
            statsButton.Click += new EventHandler(statsMenu_Click);
            appBar.MenuItems.Add(statsButton);

            ApplicationBarMenuItem helpButton = new ApplicationBarMenuItem();
            helpButton.Text = "how to play";
            helpButton.Click += new EventHandler(helpButton_Click);
            appBar.MenuItems.Add(helpButton);

            GamePage.Current.ApplicationBar = appBar;
        }

        /// <summary>
        /// Each menu handler hides the ad before fading its dialog in.
        /// </summary>
        void helpButton_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }
            instructionsDialog.SetGameIndex(InstructionsDialog.SPIDER_INDEX);
            instructionsDialog.ChildFadeIn();
        }

        void themeMenu_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }
            themeDialog.ChildFadeIn();
        }

        void statsMenu_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }
            statsDialog.CurrentGame = CurrentGame.Spider;
            statsDialog.ChildFadeIn();
        }

        /// <summary>
        /// New game, hint and undo act only while no dialog is active.
        /// </summary>
        void newButton_Click(object sender, EventArgs e)
        {
            if (ActiveChild == null)
            {
                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }
                newGameDialog.ChildFadeIn();
            }
        }

        void hintButton_Click(object sender, EventArgs e)
        {
            if (ActiveChild == null)
            {
                ButtonSelected(HINT_BUTTON);
            }
        }

        void undoButton_Click(object sender, EventArgs e)
        {
            if (ActiveChild == null)
            {
                ButtonSelected(UNDO_BUTTON);
            }
        }

        /// <summary>
        /// Restart is offered only when there is a move to undo and neither the deal nor the win
        /// animation is playing; otherwise the refusal sound plays.
        /// </summary>
        void restartButton_Click(object sender, EventArgs e)
        {
            if (ActiveChild == null)
            {
                if (CanUndo() && !playingDealAnimation && !AnimatingSpider)
                {
                    if (GamePage.Current != null)
                    {
                        GamePage.Current.HideAd();
                    }
                
                    restartDialog.CurGame = CurrentGame.Spider;
                    restartDialog.ChildPopIn();
                }
                else
                {
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
                }
            }
        }

        /// <summary>
        /// Defers to the model's restart unchanged.
        /// </summary>
        public override bool Restart()
        {
            return base.Restart();
        }

        /// <summary>
        /// Removes the application bar from the page
        /// </summary>
        private void RemoveAppBar()
        {
            // Does nothing unless SetupAppBar has built a bar since the last removal.
            if (appBar != null)
            {
                GamePage.Current.ApplicationBar = null;
                appBar = null;
            }
        }
        #endregion

        #endregion


        #region Game logic

        /// <summary>
        /// Gets the current state of each in-game button
        /// </summary>
        /// <param name="button">Button constant</param>
        /// <returns>GameState enumeration value representing the current state of
        /// that button</returns>
        protected override GameButtonState GetButtonState(int button)
        {
            // Can't click buttons during the win animation
            if ((button == UNDO_BUTTON || button == HINT_BUTTON) &&
                AnimatingSpider)
            {
                return GameButtonState.NonClickableGrey;
            }

            // Undo button can only be clicked if moves have been made
            if (button == UNDO_BUTTON && undoHistory.Count == 0)
            {
                return GameButtonState.NonClickableGrey;
            }

            // Deck button is either clear or non-visible
            if (button == DECK_BUTTON)
            {
                // The deck button is never drawn, since the deck cards themselves take the press.
                // It is clickable only while cards remain and the can't-deal warning is not
                // showing.
                if (deckCards.Count > 0 && !ShowingCannotDeckAnimation)
                {
                    return GameButtonState.ClickableInvisible;
                }
                else
                {
                    return GameButtonState.NonClickableInvisible;
                }
            }

            // Otherwise the button is clickable
            return GameButtonState.ClickableNormal;
        }


        /// <summary>
        /// Does what the undo button does, without the sounds: drops the selection, restores the
        /// last state, and clears the warning and the no-moves state, so the dialog can appear
        /// again if the restored position is also stuck.
        /// </summary>
        public void Undo()
        {
            selectedStack = selectedStackIndex = -1;

            RestoreUndo();

            ShowingCannotDeckAnimation = false;

            HasShownNoMoreMovesDialog = false;
            GameOverTime = TimeSpan.Zero;
        }


        /// <summary>
        /// Perform the appropriate action when a button is selected
        /// </summary>
        /// <param name="button">Button that was selected</param>
        public override void ButtonSelected(int button)
        {
            // Deal from the stock. When a column is empty, the warning starts and its texture is
            // requested. DeckCards is still called, and the model decides whether a deal happens.
            if (button == DECK_BUTTON)
            {
                selectedStack = selectedStackIndex = -1;

                if (EmptyStackExists() && !ShowingCannotDeckAnimation)
                {
                    ShowingCannotDeckAnimation = true;
                    
                    Salad.AssetHelper.Demand("spider/invalidmove");

                    CannotDeckTime = TimeSpan.Zero;
                }

                // Long animations stay on until UpdateCards finds no marked card. While they are
                // on, presses do not pick cards.
                Card.UseLongAnimations = true;

                DeckCards();

                // A hint shown for the position before the deal is dropped.
                AnimatingHint = false;
            }
            else if (button == UNDO_BUTTON)
            {
                selectedStack = selectedStackIndex = -1;

                // RestoreUndo reports whether anything was undone, and that picks between the undo
                // sound and the refusal sound.
                if (RestoreUndo())
                {
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/undo");
                }
                else
                {
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
                }

                ShowingCannotDeckAnimation = false;

                HasShownNoMoreMovesDialog = false;
                GameOverTime = TimeSpan.Zero;
            }
            else if (button == MAIN_MENU_BUTTON)
            {
                saladGame.StartTransition("mainMenu");
            }
            else if (button == HINT_BUTTON)
            {
                // getHint returns ((sourceStack, sourceIndex), (destStack, destIndex)); a source
                // stack of -1 means there is no move.
                KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>> hint = getHint();

                selectedStack = selectedStackIndex = -1;

                if (hint.Key.Key == -1)
                {
                    // No valid hints
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
                }
                else
                {
                    HintSourceStack = hint.Key.Key;
                    HintSourceIndex = hint.Key.Value;
                    HintDestStack = hint.Value.Key;
                    HintDestIndex = hint.Value.Value;
                    HintTime = TimeSpan.Zero;
                    AnimatingHint = true;
                }
            }
        }

        /// <summary>
        /// The hardware back button returns to the main menu.
        /// </summary>
        internal override void OnBackButton()
        {
            saladGame.StartTransition("mainMenu");
        }

        #endregion


        #region Update

        /// <summary>
        /// Update - Updates model logic and handles any controller-specific logic
        /// </summary>
        /// <param name="gameTime">GameTime</param>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            
            // With no game running, the ad is hidden and the new game dialog is faded in on every
            // frame until a game starts.
            if (!GameInProgress)
            {
                GamePage.Current.HideAd();
                newGameDialog.ChildFadeIn();
                return;
            }

            // Handle Ad stuff
            if (!GamePage.Current.AdVisible && !saladGame.IsTransitioning &&
                !newGameDialog.Visible && !themeDialog.Visible &&
                !instructionsDialog.Visible && !restartDialog.Visible &&
                !statsDialog.Visible && !noMoreMovesDialog.Visible)
            {
                // The ad is placed again only when it is not visible, no transition is running and
                // no dialog is open. Any open dialog hides it instead.
                SetupAdvertising();
            }
            else if (newGameDialog.Visible || themeDialog.Visible ||
                instructionsDialog.Visible || restartDialog.Visible ||
                statsDialog.Visible || noMoreMovesDialog.Visible)
            {
                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }
            }

            // getHint runs every frame to detect a stuck position. After more than 2000 ms with no
            // move and no win, the no-more-moves dialog fades in once, and
            // HasShownNoMoreMovesDialog stops it from repeating until undo or a new deal.
            KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>> hints = getHint();

            if (hints.Key.Key == -1 && !HasShownNoMoreMovesDialog && !GameWon)
            {
                GameOverTime += gameTime.ElapsedGameTime;

                if (GameOverTime.TotalMilliseconds > GAME_OVER_TIME.TotalMilliseconds)
                {
                    HasShownNoMoreMovesDialog = true;
                    GameOverTime = TimeSpan.Zero;

                    noMoreMovesDialog.ChildFadeIn();

                    if (GamePage.Current != null)
                    {
                        GamePage.Current.HideAd();
                    }
                }
            }

            // Keep track of animations
            if (AnimatingHint)
            {
                // Once HINT_TIME has passed, the hint ends and all four indices return to -1. This
                // also stops the hint's glow and darkening in UpdateCards.
                HintTime += gameTime.ElapsedGameTime;

                if (HintTime.TotalMilliseconds > HINT_TIME.TotalMilliseconds)
                {
                    AnimatingHint = false;
                    HintDestStack = -1;
                    HintSourceStack = -1;
                    HintSourceIndex = -1;
                    HintDestIndex = -1;
                }
            }

            if (ShowingCannotDeckAnimation)
            {
                // The warning lasts 4400 ms; Draw fades it in and out across that span.
                CannotDeckTime += gameTime.ElapsedGameTime;

                if (CannotDeckTime.TotalMilliseconds > CANNOT_DECK_TIME.TotalMilliseconds)
                {
                    ShowingCannotDeckAnimation = false;
                }
            }

            // Update cards first so we can get positions for input
            UpdateCards(gameTime);

            // Handle user input
            UpdateUserInput(gameTime);

            // Each phase picks its frame from the elapsed time and restarts the clock when it
            // ends. While walking in, frames change every 125 ms, so at 1300 ms the frame is 1300
            // / 125 = 10 and 10 % 4 = 2. Blinking uses 200 ms frames of 5, and walking out uses 75
            // ms frames of 4.
            if (AnimatingSpider)
            {
                SpiderTime += gameTime.ElapsedGameTime;

                if (SpiderAnim == SpiderAnimState.SpiderComingIn)
                {
                    SpiderFrame = (int)(SpiderTime.TotalMilliseconds / 125) % WALK_FRAMES;

                    if (SpiderTime > SPIDER_IN_TIME)
                    {
                        SpiderTime = TimeSpan.Zero;
                        SpiderAnim = SpiderAnimState.SpiderBlinking;
                        // The game-over sound plays when the spider stops to blink.
                        saladGame.SoundsEngine.PlaySoundEffect("sounds/gameover");

                    }
                }
                else if (SpiderAnim == SpiderAnimState.SpiderBlinking)
                {
                    SpiderFrame = (int)(SpiderTime.TotalMilliseconds / 200) % BLINK_FRAMES;

                    if (SpiderTime > SPIDER_BLINK_TIME)
                    {
                        SpiderTime = TimeSpan.Zero;
                        SpiderAnim = SpiderAnimState.SpiderGoingOut;
                    }
                }
                else if (SpiderAnim == SpiderAnimState.SpiderGoingOut)
                {
                    SpiderFrame = (int)(SpiderTime.TotalMilliseconds / 75) % WALK_FRAMES;

                    if (SpiderTime > SPIDER_OUT_TIME)
                    {
                        SpiderTime = TimeSpan.Zero;
                        // At the end GameInProgress turns false, and the next Update offers a new
                        // game.
                        SpiderAnim = SpiderAnimState.Done;
                        AnimatingSpider = false;
                        GameInProgress = false;
                    }
                }

            }

            // Test if a job was completed
            if (GameWon && GameInProgress && !AnimatingSpider)
            {
                // Starts the win animation once. AnimatingSpider blocks re-entry while it runs,
                // and GameInProgress is false after it ends, so SaveScore runs once per win.
                AnimatingSpider = true;

                Salad.AssetHelper.Demand("spider/spiderwalk");
                Salad.AssetHelper.Demand("spider/spiderblink");

                SaveScore();
                SpiderTime = TimeSpan.Zero;
                SpiderAnim = SpiderAnimState.SpiderComingIn;
            }
        }


        /// <summary>
        /// Manages user input, including button presses and moving cards around
        /// </summary>
        /// <param name="gameTime">Current game time</param>
        private void UpdateUserInput(GameTime gameTime)
        {
            // GetTrueTouchState is the only touch source. In landscape with the app bar on the
            // left, touches are shifted left by its width to board coordinates, matching the shift
            // to the right that Draw applies.
            TouchCollection touches = GetTrueTouchState();

            TouchLocation location;

            Vector2 translationVector = Vector2.Zero;
            if (DrawMode == landscapeDraw && GamePage.Current.Orientation == PageOrientation.LandscapeLeft)
            {
                translationVector.X = -SolitaireGame.APP_BAR_WIDTH;
            }

            bool doubleTap = false;

            // Check if game is still loading
            if (playingDealAnimation)
            {
                // All input, double-tap timing included, is ignored during the deal.
                return;
            }

            // Read the current touch state only if a touch exists, and ignore
            // all other touches if one touch already exists
            if (touches.Count > 0)
            {
                float minDistance;
                int closestStack;
                int closestStackIndex;

                // First touch event, and we don't currently have a touch handler
                if (gState == SpiderGestureState.Inactive)
                {
                    // Get most recent touch and save its id
                    location = touches[0];
                    // Only the first touch is followed. Its id lets later frames find the same
                    // finger.
                    touchId = location.Id;

                    Vector2 touchPos = location.Position + translationVector;

                    // Start process of resolving a tap
                    if (location.State == TouchLocationState.Pressed)
                    {
                        // The previous press is moved into lastDoubleTap before this one is
                        // recorded, so the two can be compared.
                        lastDoubleTap = firstTouchPos;
                        firstTouchPos = touchPos;

                        if (click_span == TimeSpan.Zero)
                        {
                            click_span = gameTime.TotalGameTime;
                        }
                        else
                        {
                            // A double tap needs a press within 500 ms and 42 pixels of the
                            // previous press, and the previous press must not itself have
                            // completed a double tap. Example: presses at 0, 300 and 550 ms in one
                            // spot give a double tap at 300 ms. At 550 ms just_tapped is set, so
                            // it is only cleared and no second double tap fires.
                            double difference = gameTime.TotalGameTime.TotalMilliseconds -
                                click_span.TotalMilliseconds;

                            // Check if tapping within X milliseconds
                            if (difference < DOUBLE_TAP_MS)
                            {
                                // Check if within DOUBLE_TAP_DIST pixels of each other
                                Vector2 distance = firstTouchPos - lastDoubleTap;
                                if (distance.Length() < DOUBLE_TAP_DIST)
                                {
                                    if (just_tapped)
                                    {
                                        just_tapped = false;
                                    }
                                    else
                                    {
                                        doubleTap = true;
                                    }
                                }
                                else if (just_tapped)
                                {
                                    just_tapped = false;
                                }
                            }
                            else
                            {
                                if (just_tapped)
                                {
                                    just_tapped = false;
                                }
                            }
                            // Every press after the first restarts the timing window.
                            click_span = gameTime.TotalGameTime;
                        }

                        // Cards cannot be picked while long deck animations run. A double tap in
                        // that time still reaches the block below, but that block needs gState to
                        // be PressedCard, so nothing moves.
                        if (gState == SpiderGestureState.Inactive &&
                            !Card.UseLongAnimations)
                        {
                            minDistance = float.PositiveInfinity;
                            closestStack = -1;
                            closestStackIndex = -1;

                            // A press on the deck deals and ends input handling for this frame.
                            // The hit box starts at the top deck card, which is the leftmost
                            // because later groups sit further left, and it reaches three card
                            // widths to the right to cover the rest of the pile.
                            if (deckCards != null && deckCards.Count > 0)
                            {
                                int topDeckCardIndex = deckCards.Count - 1;
                                Rectangle deckRect = new Rectangle((int)deckCards[topDeckCardIndex].RenderPos.X,
                                    (int)deckCards[topDeckCardIndex].RenderPos.Y,
                                    CurrentCardWidth * 3, CurrentCardHeight);

                                if (deckRect.Contains((int)touchPos.X, (int)touchPos.Y))
                                {
                                    ButtonSelected(DECK_BUTTON);

                                    saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                                    return;
                                }
                            }

                            // See which card was pressed closest to the center
                            for (int i = 0; i < NumStacks; i++)
                            {
                                // An empty column is a target at its top center. It is skipped
                                // when the press is more than a card width away sideways.
                                // closestStackIndex -1 marks it as a destination only, never a
                                // selection.
                                if (stacks[i].Count == 0)
                                {
                                    float dist = (touchPos - new Vector2(Spacing + i * (Spacing + CurrentCardWidth) + CurrentCardWidth / 2, TOP_MARGIN)).Length();

                                    if (Math.Abs(touchPos.X - (Spacing + i * (Spacing + CurrentCardWidth) + CurrentCardWidth / 2)) > CurrentCardWidth)
                                    {
                                        continue;
                                    }

                                    if (dist < minDistance)
                                    {
                                        minDistance = dist;
                                        closestStack = i;
                                        closestStackIndex = -1;
                                    }
                                }

                                // First checks whether the run from this card could move to any
                                // column; the result feeds the clickability rule below.
                                for (int j = 0; j < stacks[i].Count; j++)
                                {
                                    Card c = stacks[i][j];
                                    bool movableFromHere = false;
                                    for (int k = 0; k < NumStacks; k++)
                                    {
                                        if (CanMoveStack(i, j, k))
                                        {
                                            movableFromHere = true;
                                        }
                                    }

                                    // Card must be face up to be clickable
                                    if (c.Revealed && (j == 0 || j == stacks[i].Count - 1 ||
                                        !stacks[i][j - 1].Revealed || movableFromHere))
                                    {
                                        // A face-up card qualifies when it is the first or last
                                        // card, the first face-up card, or the base of a movable
                                        // run, and the model lets the run from it be lifted. The
                                        // press must be at or below the card's top edge, so in a
                                        // fanned column the card whose top edge is nearest above
                                        // the finger wins.
                                        if (CanLiftStack(i, j) && touchPos.Y >= c.RenderPos.Y)
                                        {
                                            // Distance is measured to the card's top center, and
                                            // presses more than a card width away sideways are
                                            // skipped. Example: a press 10 pixels right of center
                                            // and 20 pixels below the top edge is about 22.4 away,
                                            // well inside the 100-pixel limit.
                                            float dist = (touchPos - (c.RenderPos + new Vector2(CurrentCardWidth / 2, 0))).Length();

                                            if (Math.Abs(touchPos.X - (c.RenderPos.X + CurrentCardWidth / 2)) > CurrentCardWidth)
                                            {
                                                continue;
                                            }

                                            if (dist < minDistance)
                                            {
                                                minDistance = dist;
                                                closestStack = i;
                                                closestStackIndex = j;
                                            }
                                        }
                                    }
                                }
                            }

                            // If card pressed is close enough, mark it for drag, drop, or
                            // potential pair move
                            if (minDistance < MIN_TRIGGER_DIST)
                            {
                                // A candidate within 100 pixels was found. If a run was already
                                // selected and may go to that column, this press completes a
                                // tap-then-tap move. Otherwise a card candidate becomes the new
                                // selection, and the press may grow into a drag. An empty column
                                // that cannot take the selection changes nothing, but the hint is
                                // cleared in every case.
                                if (selectedStack != -1 && CanMoveStack(selectedStack, selectedStackIndex, closestStack))
                                {
                                    MoveStack(selectedStack, selectedStackIndex, closestStack);

                                    selectedStack = -1;
                                    selectedStackIndex = -1;
                                }
                                else if (closestStackIndex >= 0)
                                {
                                    gState = SpiderGestureState.PressedCard;
                                    origTouchLocation = touchPos;

                                    selectedStack = closestStack;
                                    selectedStackIndex = closestStackIndex;

                                    saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                                }

                                AnimatingHint = false;
                            }
                        }

                        // A double tap moves the selected run on its own; gState is PressedCard
                        // only if this same press picked a card above. Destinations are tried in
                        // order: a column whose last card has the suit of the source column's last
                        // card, then any non-empty column, then any allowed column, so empty
                        // columns come last.
                        if (doubleTap)
                        {
                            if (gState == SpiderGestureState.PressedCard &&
                                selectedStack != -1)
                            {
                                bool moved = false;
                                
                                // See if there's a pile of the same suit to move to
                                if (!moved)
                                {
                                    for (int i = 0; i < NumStacks; i++)
                                    {
                                        if (selectedStack != i &&
                                            CanMoveStack(selectedStack, selectedStackIndex, i) &&
                                            stacks[i].Count > 0 &&
                                            stacks[i][stacks[i].Count - 1].Suit == 
                                            stacks[selectedStack][stacks[selectedStack].Count - 1].Suit)
                                        {
                                            MoveStack(selectedStack, selectedStackIndex, i);
                                            selectedStack = -1;
                                            selectedStackIndex = -1;

                                            gState = SpiderGestureState.Inactive;

                                            moved = true;
                                            break;
                                        }
                                    }
                                }

                                // check an un-empty stack
                                if (!moved)
                                {
                                    for (int i = 0; i < NumStacks; i++)
                                    {
                                        if (selectedStack != i &&
                                            CanMoveStack(selectedStack, selectedStackIndex, i) &&
                                            stacks[i].Count > 0)
                                        {
                                            MoveStack(selectedStack, selectedStackIndex, i);
                                            selectedStack = -1;
                                            selectedStackIndex = -1;

                                            gState = SpiderGestureState.Inactive;

                                            moved = true;
                                            break;
                                        }
                                    }
                                }



                                if (!moved)
                                {
                                    for (int i = 0; i < NumStacks; i++)
                                    {
                                        if (selectedStack != i &&
                                            CanMoveStack(selectedStack, selectedStackIndex, i))
                                        {
                                            MoveStack(selectedStack, selectedStackIndex, i);
                                            selectedStack = -1;
                                            selectedStackIndex = -1;

                                            gState = SpiderGestureState.Inactive;

                                            moved = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            // The press is consumed either way. just_tapped stops the next press
                            // from pairing with this one, even when no move was found.
                            just_tapped = true;
                            return;
                        }
                    }
                }
                // If a touch currently exists
                else if (gState == SpiderGestureState.PressedCard)
                {
                    // See if that touch is in the current touch state
                    if (touches.FindById(touchId, out location))
                    {
                        // Start dragging if over a certain distance away
                        if (location.State == TouchLocationState.Moved)
                        {
                            // The press becomes a drag once the finger is more than 25 pixels from
                            // where it went down. The run's cards are flagged Dragging, which
                            // makes Draw paint them on top.
                            Vector2 touchPos = location.Position + translationVector;

                            if ((touchPos - origTouchLocation).Length() > DRAG_DISTANCE)
                            {
                                gState = SpiderGestureState.DraggingCard;

                                AnimatingHint = false;

                                for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                                {
                                    stacks[selectedStack][i].Dragging = true;
                                }
                            }
                        }

                        // Oops, accidental touch -- remove handler
                        if (location.State == TouchLocationState.Released)
                        {
                            // Released before moving far: the gesture ends, but the selection
                            // stays, so the next tap can choose the destination.
                            gState = SpiderGestureState.Inactive;
                        }
                    }
                }
                // Dragging a card
                else if (gState == SpiderGestureState.DraggingCard &&
                         touches.FindById(touchId, out location))
                {
                    // Update drag position
                    Vector2 touchPos = location.Position + translationVector;
                    if (location.State == TouchLocationState.Moved)
                    {
                        // The lifted cards follow the finger, spaced at the source column's
                        // current offset, with the lowest selected card at the touch point.
                        int dispHD = getDispHeight(selectedStack);
                        int num = 0;

                        for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                        {
                            stacks[selectedStack][i].RenderPos = touchPos + new Vector2(0, num * dispHD);
                            num++;
                        }
                    }

                    // If released, see if the held cards are near enough to a stack
                    // they can be moved to
                    else if (location.State == TouchLocationState.Released)
                    {
                        // On release the run goes to the legal column whose center is horizontally
                        // nearest the finger, if that center is within one card width. Example:
                        // with 4-pixel gaps and 43-pixel cards, column 2's center is 4 + 2 * 47 +
                        // 21 = 119, so a release at x 140 is 21 away and is accepted; otherwise
                        // the run stays in its source column.
                        gState = SpiderGestureState.Inactive;

                        minDistance = float.PositiveInfinity;
                        closestStack = -1;
                        for (int i = 0; i < NumStacks; i++)
                        {
                            // Determine the distance to the center of the pile
                            float dist = Math.Abs(Spacing + i * (Spacing + CurrentCardWidth) + CurrentCardWidth / 2 - touchPos.X);

                            if (dist < minDistance && CanMoveStack(selectedStack, selectedStackIndex, i))
                            {
                                minDistance = dist;
                                closestStack = i;
                            }
                        }

                        // Dragging is cleared before MoveStack, while selectedStackIndex still
                        // indexes the lifted cards in the source column.
                        for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                        {
                            stacks[selectedStack][i].Dragging = false;
                        }

                        // Card is near the center of a pile, and can be moved there
                        if (minDistance < CurrentCardWidth)
                        {
                            MoveStack(selectedStack, selectedStackIndex, closestStack);
                        }

                        // The selection is cleared whether or not the drop was accepted.
                        selectedStack = -1;
                        selectedStackIndex = -1;
                    }
                }
            }
            // No touch currently, cancel all card gesture state
            else
            {
                // With no touch at all, any press or drag state is dropped; the selection itself
                // is kept.
                gState = SpiderGestureState.Inactive;
            }
        }

        #endregion



        #region Card logic

        /// <summary>
        /// Update card counters and elements of the cards to produce a fluid rendering;
        /// must be called once per frame.
        /// </summary>
        /// <param name="gameTime">Time since last update</param>
        private void UpdateCards(GameTime gameTime)
        {
            // Flag indicating if there are any animations currently going on
            bool anyoneMarked = false;

            // First, set the size and hint glow of the stack cards
            for (int i = 0; i < NumStacks; i++)
            {
                // Resizes each stack card and turns the hint glow on for the hint's source run and
                // destination run. The loop over a column stops at its first marked card, so later
                // cards in that column keep their previous size and glow for this frame.
                for (int j = 0; j < stacks[i].Count; j++)
                {
                    Card c = stacks[i][j];

                    c.Size = CurrentCardSize;
                    
                    if (AnimatingHint && ((i == HintSourceStack && j >= HintSourceIndex) ||
                        (i == HintDestStack && j >= HintDestIndex)))
                    {
                        c.Glowing = true;
                    }
                    else
                    {
                        c.Glowing = false;
                    }

                    // A marked card means an animation is still running
                    if (c.Marked)
                    {
                        anyoneMarked = true;
                        break;
                    }
                }
            }

            //This ensures we're not in the middle of a deal
            if (playingDealAnimation && !anyoneMarked)
            {
                // The deal ends on the first frame in which no stack card checked above is marked.
                // Deck and removed cards are checked only after this point.
                playingDealAnimation = false;
            }

            // A hint with -2 in all four fields means "deal from the deck", and only the top deck
            // card glows for it.
            bool animateHintsForDeck = AnimatingHint && HintSourceIndex == -2 && HintSourceStack == -2
                && HintDestIndex == -2 && HintDestStack == -2;

            // Animate deck into position
            for (int i = deckCards.Count - 1; i >= 0; i--)
            {
                Card c = deckCards[i];
                
                c.Size = CurrentCardSize;

                if (animateHintsForDeck)
                {
                    c.Glowing = true;

                    // The first card visited is the top card, at Count - 1. The flag is cleared
                    // there, so every card below it gets no glow.
                    if (i == deckCards.Count - 1)
                    {
                        animateHintsForDeck = false;
                    }
                }
                else
                {
                    c.Glowing = false;
                }

                // A marked deck card ends this loop, leaving the cards below it as they were.
                if (c.Marked)
                {
                    anyoneMarked = true;
                    break;
                }
            }

            // Test removed cards too
            foreach (Card c in removedCards)
            {
                // Cards of the last removed set also count as running animations.
                if (c.Marked)
                {
                    anyoneMarked = true;
                    break;
                }
            }

            // Lays out each column from TOP_MARGIN downward: face-up cards move down by the
            // column's offset, face-down ones by a quarter of it.
            for (int i = 0; i < NumStacks; i++)
            {
                float currentHeight = TOP_MARGIN;

                int dispHD = getDispHeight(i);
                for (int j = 0; j < stacks[i].Count; j++)
                {
                    Card c = stacks[i][j];

                    // With a selection, every card except the selected run is darkened. During a
                    // hint, every card outside the hint's two runs is darkened as well, whatever
                    // the selection.
                    if (selectedStack == -1)
                    {
                        c.Darkened = false;
                    }
                    else
                    {
                        c.Darkened = true;
                        if (selectedStack == i && j >= selectedStackIndex)
                        {
                            c.Darkened = false;
                        }
                    }

                    if (AnimatingHint)
                    {
                        if ((i != HintSourceStack || j < HintSourceIndex) &&
                            (i != HintDestStack || j < HintDestIndex))
                        {
                            c.Darkened = true;
                        }
                    }

                    // Update receives the card's target position; where the card is actually drawn
                    // on this frame is decided inside Card.
                    c.Update(gameTime, new Vector2(Spacing + i * (Spacing + c.CardWidth), currentHeight));
                    
                    if (c.Revealed)
                    {
                        currentHeight += dispHD;
                    }
                    else
                    {
                        currentHeight += dispHD / 4;
                    }

                    // During the deal, a column's last card turns face up once it is no longer
                    // marked.
                    if (playingDealAnimation && j == stacks[i].Count - 1 && !c.Marked)
                    {
                        c.Revealed = true;
                    }
                }
            }

            // Deck cards sit on a row at BaseHeight - 80, and 185 higher in portrait. Every
            // NumStacks cards the pile steps 10 pixels left by integer division: with ten stacks,
            // card 25 sits 25 / 10 * 10 = 20 pixels left of card 0.
            float deckBaseline = DrawMode.BaseHeight - EXPOSED_DECK_HEIGHT;

            // Update deck piles
            if (DrawMode == portraitDraw)
            {
                deckBaseline -= 185;

                for (int i = 0; i < deckCards.Count; i++)
                {
                    deckCards[i].Update(gameTime,
                        new Vector2(DrawMode.BaseWidth - i / NumStacks * TOP_MARGIN - 70, deckBaseline));
                }
            }
            else
            {
                for (int i = 0; i < deckCards.Count; i++)
                {
                    deckCards[i].Update(gameTime, 
                        new Vector2(DrawMode.BaseWidth - 5 - deckCards[i].CardWidth - i / NumStacks * TOP_MARGIN - SolitaireGame.APP_BAR_WIDTH, deckBaseline));
                }
            }

            // Update removed cards
            for (int i = 0; i < removedCards.Count; i++)
            {
                // Removed cards are sent to x = -100, past the left edge, 35 pixels apart
                // vertically.
                removedCards[i].Update(gameTime, new Vector2(-100, TOP_MARGIN + HORIZ_HEIGHT * i));
            }

            // Flip any animation switches
            if (Card.UseLongAnimations && !anyoneMarked)
            {
                // Long animations end once nothing is marked, which lets presses pick cards again.
                Card.UseLongAnimations = false;
            }

            if (!anyoneMarked)
            {
                // Completed sets are removed only while no card is marked. removedCards is cleared
                // first, dropping the cards of the previous removal.
                removedCards.Clear();

                if (RemoveCards())
                {
                    // removedCards was emptied just above, so it holds this call's sets, which a
                    // stock deal can complete more than one of.
                    SetsRemoved += removedCards.Count / Card.AllRanks.Count;
                }
            }
        }

        /// <summary>
        /// Calculate the height between cards
        /// </summary>
        /// <param name="stack">Stack index</param>
        /// <returns>How far to space each card</returns>
        private int getDispHeight(int stack)
        {
            // Counts the face-down cards at the bottom of the column, stopping at the first
            // face-up one.
            int numHidden = 0;

            for (int i = 0; i < stacks[stack].Count; i++)
            {
                if (stacks[stack][i].Revealed)
                {
                    break;
                }
                else
                {
                    numHidden++;
                }
            }

            // The natural height counts each face-down card as HORIZ_HEIGHT / 4 = 8 pixels
            // (integer division) and each face-up card as 35. Any excess over MAX_STACK_HEIGHT is
            // spread over the cards, a face-down card weighing a quarter, and taken off the 35.
            // Example in landscape: 5 face-down and 10 face-up give 40 + 350 = 390, an excess of
            // 10; divided by 1.25 + 10 = 11.25 that is about 0.89, and 35 - 0.89 truncates to 34.
            int total = numHidden * (HORIZ_HEIGHT / 4) + (stacks[stack].Count - numHidden) * HORIZ_HEIGHT;
            int defDist = HORIZ_HEIGHT;

            // An empty column keeps the full 35 and is never divided by a zero weight.
            if (stacks[stack].Count > 0)
            {
                defDist = (int)(HORIZ_HEIGHT - Math.Max(0, (total - MAX_STACK_HEIGHT) /
                    ((float)numHidden / 4.0f + (stacks[stack].Count - numHidden))));
            }

            return defDist;
        }

        #endregion



        #region Drawing

        /// <summary>
        /// Update any draw commands that are specific to the game state and UI controller
        /// </summary>
        /// <param name="gameTime">Time since last update</param>
        public override void Draw(GameTime gameTime)
        {
            // Draw background
            base.Draw(gameTime);

            // Saves the batch transform so the app bar shift below is undone at RestoreContext.
            batch.SaveContext();

            // Mirrors the touch shift in UpdateUserInput: in LandscapeLeft the board is drawn to
            // the right of the app bar.
            if (DrawMode == landscapeDraw
                && GamePage.Current.Orientation == PageOrientation.LandscapeLeft)
            {
                batch.TranslateContext(new Vector2(SolitaireGame.APP_BAR_WIDTH, 0));
            }

            // Column outline texture chosen by mode and orientation. Each texture is a strip of
            // four variants, one per background theme.
            Texture2D stackBorder;
            if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Mini)
            {
                if (DrawMode == portraitDraw)
                {
                    stackBorder = AssetHelper.GetTexture("themes/stackborder43");
                }
                else
                {
                    stackBorder = AssetHelper.GetTexture("themes/stackborder62");
                }
            }
            else
            {
                if (DrawMode == portraitDraw)
                {
                    stackBorder = AssetHelper.GetTexture("themes/stackborder54");
                }
                else
                {
                    stackBorder = AssetHelper.GetTexture("themes/stackborder62");
                }
            }

            for (int i = 0; i < NumStacks; i++)
            {
                // Each outline is drawn about the center of one quarter-width frame (Width / 8
                // across, Height / 2 down), and the same offset is added to the position. At scale
                // 1 it therefore sits at the column's top left corner, and a pulse grows it evenly
                // about its center.
                float scale = 1.0f;

                // The empty column a hint points to pulses. Scale is |sin(1.5πt)| * 0.2 + 1, so it
                // ranges from 1 to 1.2 and peaks every 2/3 second, which gives three pulses over a
                // 2-second hint.
                if (AnimatingHint && i == HintDestStack &&
                    stacks != null && stacks[HintDestStack].Count == 0)
                {
                    scale = (float)(Math.Abs(Math.Sin(HintTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1);
                }

                // Draw the border
                batch.Draw(stackBorder, new Vector2(Spacing + i * (Spacing + CurrentCardWidth), 10) +
                    new Vector2(stackBorder.Width / 8, stackBorder.Height / 2), 
                    new Rectangle((AppSettingsManager.AppSettings.BackgroundTheme) * (stackBorder.Width / 4),
                        0, stackBorder.Width / 4, stackBorder.Height), Color.White,
                    0f, new Vector2(stackBorder.Width / 8, stackBorder.Height / 2), scale, SpriteEffects.None, 1f);
            }

            // Draw cards (if in progress)
            if (GameInProgress)
            {
                // First, draw regular stacks
                for (int i = 0; i < NumStacks; i++)
                {
                    // Cards are painted in two passes so that marked, dragged and glowing cards
                    // land on top. First come plain stack cards, then plain deck cards, then the
                    // highlighted cards in the same order.
                    for (int j = 0; j < stacks[i].Count; j++)
                    {
                        Card c = stacks[i][j];

                        if (!c.Marked && !c.Dragging && !c.Glowing)
                        {
                            c.Draw(batch);
                        }
                    }
                }

                // Draw deck cards
                foreach (Card c in deckCards)
                {
                    if (!c.Marked && !c.Dragging && !c.Glowing)
                    {
                        c.Draw(batch);
                    }
                }

                // Draw remaining cards (glowing or marked ones)
                for (int i = 0; i < NumStacks; i++)
                {
                    for (int j = 0; j < stacks[i].Count; j++)
                    {
                        Card c = stacks[i][j];

                        if (c.Marked || c.Dragging || c.Glowing)
                        {
                            c.Draw(batch);
                        }
                    }
                }

                foreach (Card c in deckCards)
                {
                    if (c.Marked || c.Dragging || c.Glowing)
                    {
                        c.Draw(batch);
                    }
                }

                foreach (Card c in removedCards)
                {
                    c.Draw(batch);
                }
            }


            #region Draw Score

            // Moves and score text. Portrait uses the large panel with the score right-aligned;
            // landscape uses the small panel, with both values left-aligned.
            Vector2 movesPos = Vector2.Zero, scorePos = Vector2.Zero;
            FontMode scoreMode = FontMode.LeftJustify;
            int infoWidth = 0; 
            
            if (DrawMode == portraitDraw)
            {
                // Info area image
                batch.Draw(AssetHelper.GetTexture("scoring/scoremoveslarge"), new Vector2(30, 600), Color.White);

                movesPos.X = 80;
                movesPos.Y = 604;
                scorePos.X = 406;
                scorePos.Y = 604;
                scoreMode = FontMode.RightJustify;
                infoWidth = LARGE_INFO_WIDTH;
            }
            else
            {
                batch.Draw(AssetHelper.GetTexture("scoring/scoremovessmall"), new Vector2(488, 400), Color.White);

                movesPos.X = 522;
                movesPos.Y = 401;
                scorePos.X = 522;
                scorePos.Y = 429;
                infoWidth = INFO_WIDTH;
            }

            // DrawFittedString receives the width limit and three font sizes, from 22 down to 12.
            batch.DrawFittedString(MovesMade.ToString(), movesPos, FontMode.LeftJustify, infoWidth,
                Color.Black, AssetHelper.GetFont("fonts/Consolas22"), AssetHelper.GetFont("fonts/Consolas16"),
                AssetHelper.GetFont("fonts/Consolas12"));

            batch.DrawFittedString(Score.ToString(), scorePos, scoreMode, infoWidth, Color.Black,
                AssetHelper.GetFont("fonts/Consolas22"), AssetHelper.GetFont("fonts/Consolas16"),
                AssetHelper.GetFont("fonts/Consolas12"));

            #endregion Draw Score

            // Draw the spider
            if (!saladGame.IsTransitioning && AnimatingSpider)
            {
                // Walking positions are interpolated over each phase and end where the next phase
                // begins. In landscape the walk-in is -400 + 700 * t / 3000, so 1500 ms puts the
                // spider at -50 and 3000 ms at 300, the blink spot; the walk-out goes from 300 to
                // 1200. Portrait uses 420 and 540 so the spider stops at 20.
                Texture2D spiderAsset = AssetHelper.GetTexture("spider/spiderwalk");
                int numFrames = WALK_FRAMES;

                Vector2 position = Vector2.Zero;

                if (DrawMode == portraitDraw)
                {
                    if (SpiderAnim == SpiderAnimState.SpiderComingIn)
                    {
                        position = new Vector2((float)(-400 + 420 * (SpiderTime.TotalMilliseconds / SPIDER_IN_TIME.TotalMilliseconds)), 110);
                    }
                    else if (SpiderAnim == SpiderAnimState.SpiderBlinking)
                    {
                        position = new Vector2(20, 110);
                        spiderAsset = AssetHelper.GetTexture("spider/spiderblink");
                        numFrames = BLINK_FRAMES;
                    }
                    else if (SpiderAnim == SpiderAnimState.SpiderGoingOut)
                    {
                        position = new Vector2((float)(20 + 540 * (SpiderTime.TotalMilliseconds / SPIDER_OUT_TIME.TotalMilliseconds)), 110);
                    }
                }
                else
                {
                    if (SpiderAnim == SpiderAnimState.SpiderComingIn)
                    {
                        position = new Vector2((float)(-400 + 700 * (SpiderTime.TotalMilliseconds / SPIDER_IN_TIME.TotalMilliseconds)), 110);
                    }
                    else if (SpiderAnim == SpiderAnimState.SpiderBlinking)
                    {
                        position = new Vector2(300, 110);
                        spiderAsset = AssetHelper.GetTexture("spider/spiderblink");
                        numFrames = BLINK_FRAMES;
                    }
                    else if (SpiderAnim == SpiderAnimState.SpiderGoingOut)
                    {
                        position = new Vector2((float)(300 + 900 * (SpiderTime.TotalMilliseconds / SPIDER_OUT_TIME.TotalMilliseconds)), 110);
                    }
                }
                // The frame is cut from the strip: frame k starts at k * Width / numFrames and is
                // Width / numFrames pixels wide.
                batch.Draw(spiderAsset, position, new Rectangle((SpiderFrame) * (spiderAsset.Width) / numFrames,
                    0, spiderAsset.Width / numFrames, spiderAsset.Height), Color.White);
            }

            // Draw cannot deck animation
            if (ShowingCannotDeckAnimation)
            {
                // Warning opacity ramps up over the first eighth of 4400 ms (550 ms), holds at 1,
                // and ramps down over the last eighth from 3850 ms. The ramp is then cubed, so at
                // 275 ms the alpha is 0.5³ = 0.125.
                float alpha = 1.0f;
                if (CannotDeckTime.TotalMilliseconds < (CANNOT_DECK_TIME.TotalMilliseconds / 8.0f))
                {
                    alpha = (float)(CannotDeckTime.TotalMilliseconds / (CANNOT_DECK_TIME.TotalMilliseconds / 8.0f));
                }
                else if (CannotDeckTime.TotalMilliseconds >= 7.0f * (CANNOT_DECK_TIME.TotalMilliseconds / 8.0f))
                {
                    alpha = (float)(1.0f - ((CannotDeckTime.TotalMilliseconds - 7.0f *
                        (CANNOT_DECK_TIME.TotalMilliseconds / 8.0f)) / (CANNOT_DECK_TIME.TotalMilliseconds / 8.0f)));
                }

                alpha = (float)Math.Pow(alpha, 3);

                // The warning is centered on the screen in either orientation.
                if (DrawMode == landscapeDraw)
                {
                    batch.DrawAssetCentered(AssetHelper.GetTexture("spider/invalidmove"),
                       new Vector2(400, 240), Color.White * alpha);
                }
                else
                {
                    batch.DrawAssetCentered(AssetHelper.GetTexture("spider/invalidmove"),
                        new Vector2(240, 400), Color.White * alpha);
                }
            }

            // Undoes the app bar translation before any other screen draws.
            batch.RestoreContext();
        }

        #endregion
    }
}
