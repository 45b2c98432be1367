/*
 * Adds touch input, card layout, animations, hints, app bar, advertising and win statistics on top
 * of the Klondike rules in KlondikeModel. Each frame Update shows or hides the ad and adds to the
 * game clock. It then passes touches through a gesture state machine in UpdateUserInput, which
 * selects cards and calls the base move methods, and advances the hint timer. Finally it either
 * runs the win animation or re-lays out every card in UpdateCards and checks for a win. The
 * selection fields are shared by input, layout and drawing and are cleared together by Deselect.
 * The order of allCards is the draw order: UpdateCards keeps it by removing cards and adding them
 * again, and Draw paints unmarked cards before marked, dragged or glowing ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Salad;

namespace SolitaireCollection
{
    /// <summary>
    /// Reads and writes base-model state directly (stacks, stackReveals, holes, deckPile,
    /// dealtPile, allCards, score, elapsedTime, keepingTime). Every position it computes depends on
    /// which of its two DrawMode instances is current.
    /// </summary>
    public class KlondikeModelUI : KlondikeModel
    {
        /// <summary>
        /// Distance in pixels a pressed card or run must move from firstTouchPos before the gesture
        /// turns into a drag.
        /// </summary>
        public const int DRAG_OFFSET = 25;
        /// <summary>
        /// Vertical step between face-up cards in a stack. Face-down cards use a quarter of it, and
        /// runs being dragged are spaced by the full value.
        /// </summary>
        public const int CARD_SHORT_DISPLAY_HEIGHT = 36;
        public const int CARD_TOTAL_HEIGHT = 96;
        /// <summary>
        /// Widens drop targets on each side, so a released card does not have to sit exactly over a
        /// hole or column to land there.
        /// </summary>
        public const int DROP_TARGET_EXPAND = 50;
        /// <summary>
        /// AD_OFFSET, AD_MIN_HEIGHT and the hole border margins are layout values. SetupAdvertising
        /// uses AUTO_MOVE_RECT_HEIGHT as the ad rectangle's height.
        /// </summary>
        public const int AD_OFFSET = 116;
        public const int AD_MIN_HEIGHT = 390;
        public const int HOLE_BORDER_LEFT_MARGIN = 22;
        public const int HOLE_BORDER_TOP_MARGIN = 15;
        /// <summary>
        /// Two presses count as a double tap when they are less than DOUBLE_TAP_MS apart and less
        /// than DOUBLE_TAP_DIST pixels apart.
        /// </summary>
        public const int DOUBLE_TAP_MS = 500;
        public const int DOUBLE_TAP_DIST = 42;
        public const int AUTO_MOVE_RECT_WIDTH = 600;
        public const int AUTO_MOVE_RECT_HEIGHT = 80;
        public const int AUTO_MOVE_RECT_X = 200;
        public const int AUTO_MOVE_RECT_Y = 400;
        /// <summary>
        /// getDispHeight shrinks the face-up step so that a stack's nominal height does not pass
        /// this many pixels.
        /// </summary>
        public const int MAX_STACK_HEIGHT = 345;
        /// <summary>
        /// Widths passed to DrawFittedString for the time and score text: the large one in
        /// portrait, the small one in landscape.
        /// </summary>
        public const int LARGE_INFO_WIDTH = 140;
        public const int INFO_WIDTH = 60;
        /// <summary>
        /// One shared generator for the win animation's launch velocities and the delays between
        /// launches.
        /// </summary>
        private static Random rand = new Random();

        private static TimeSpan HOLDING_TIME = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// The deal animation moves on to the next card once more than this much frame time has
        /// built up for the current one.
        /// </summary>
        private static TimeSpan DEAL_TIME = TimeSpan.FromMilliseconds(40);
        /// <summary>
        /// How long a hint stays on screen before UpdateHintInfo calls KillHint.
        /// </summary>
        private static TimeSpan HINT_TIME = TimeSpan.FromMilliseconds(2000);

        /// <summary>
        /// Set back to zero in Initialize.
        /// </summary>
        private TimeSpan HoldingBackButtonTime = TimeSpan.Zero;

        #region Drawing properties
        /// <summary>
        /// Each layout property below returns one value when DrawMode is portraitDraw and another
        /// for any other mode. Hit tests in UpdateUserInput and positions in UpdateCards and Draw
        /// must read the same properties, or taps would miss the cards shown.
        /// </summary>
        private int HoleLeftMargin
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return 206;
                }
                return 484;
            }
        }

        private int HoleTopMargin
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return 5;
                }
                return 2;
            }
        }

        private int HoleSpacing
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return 66;
                }
                return 60;
            }
        }

        private Vector2 DeckPos
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return new Vector2(10, 5);
                }
                return new Vector2(31, 350);
            }
        }

        private Vector2 DealtPilePos
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return new Vector2(110, 5);
                }
                return new Vector2(31, 220);
            }
        }

        /// <summary>
        /// Used instead of DealtPilePos when the setting is three-card draw. The visible dealt
        /// cards fan to the right from this point by a third of StackSpacing each.
        /// </summary>
        private Vector2 ThreeCardDealtPilePos
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return new Vector2(89, 4);
                }
                return new Vector2(4, 220);
            }
        }

        /// <summary>
        /// Horizontal distance between the left edges of neighbouring stack columns. Column i
        /// starts at StackLeftMargin + StackSpacing * i; for example, portrait column 3 starts at
        /// 10 + 66 * 3 = 208.
        /// </summary>
        private int StackSpacing
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return 66;
                }
                return 85;
            }
        }

        private int StackTopMargin
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return 110;
                }
                return 90;
            }
        }

        private int StackLeftMargin
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return 10;
                }
                return 137;
            }
        }
        #endregion

        #region Card Sizes
        /// <summary>
        /// Size for deck, dealt-pile and stack cards. CurrentCardWidth and CurrentCardHeight derive
        /// from it and size every hit rectangle.
        /// </summary>
        private CardSize CurrentCardSize
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return CardSize.Medium62;
                }
                return CardSize.Large71;
            }
        }

        /// <summary>
        /// Hole cards get their own size, smaller than stack cards in landscape. SetCardSizes
        /// applies it only to hole cards that are not Marked.
        /// </summary>
        private CardSize CurrentHoleCardSize
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    return CardSize.Medium62;
                }
                return CardSize.Small54;
            }
        }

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
        #endregion

        #region Interaction In Progress
        /// <summary>
        /// The current DrawMode is compared by reference against these two instances, so these
        /// exact objects must be the ones that Initialize passes to InitializeDrawMode.
        /// </summary>
        public DrawMode portraitDraw = new DrawMode(480, 800);
        public DrawMode landscapeDraw = new DrawMode(800, 480);

        /// <summary>
        /// Gesture state. A new touch is hit-tested only while this is Inactive. Any other value
        /// routes later frames of the same touch to the tracking branch, and a release or an empty
        /// touch collection sets it back to Inactive.
        /// </summary>
        private KlondikeGestureState gState = KlondikeGestureState.Inactive;
        /// <summary>
        /// With selectedCard set, the single top card of selectedStack is selected. With
        /// selectedCard null and selectedStack set, the run from selectedStackIndex to the top is
        /// selected; -1 means no selection.
        /// </summary>
        private int selectedStack = -1;
        private int selectedStackIndex = -1;
        /// <summary>
        /// Index of the hole whose top card is selected. It is meaningful only while
        /// holeCardSelected is true.
        /// </summary>
        private int holeSelected = -1;
        /// <summary>
        /// Position of the latest press. It is the reference point for the drag threshold and, on
        /// the next press, becomes lastDoubleTap for the double-tap distance test.
        /// </summary>
        private Vector2 firstTouchPos;
        /// <summary>
        /// A pending button press, acted on only when a touch is released in the PressingButton
        /// state.
        /// </summary>
        private int buttonSelected = -1;
        private bool isSelected = false;

        private bool playWinAnim = false;
        /// <summary>
        /// Number of cards launched so far by the win animation, from 0 to 52. It also picks which
        /// hole card is launched next.
        /// </summary>
        private int winAnimCard = 0;

        /// <summary>
        /// Position in deal order of the card currently animating, from 0 to 28. At 28 the deal
        /// animation ends.
        /// </summary>
        private int dealAnimCard = 0;

        /// <summary>
        /// Game time of the previous press. TimeSpan zero means no press has been recorded yet.
        /// </summary>
        private TimeSpan click_span = new TimeSpan(0);

        /// <summary>
        /// Absolute game time of the next win-animation launch.
        /// </summary>
        private TimeSpan nextWinAnimEvent = TimeSpan.Zero;
        /// <summary>
        /// Despite its name, this gathers frame time spent on the current deal card and is reset to
        /// zero whenever the deal moves on to the next card.
        /// </summary>
        private TimeSpan nextDealtCardEvent = TimeSpan.Zero;
        /// <summary>
        /// Velocity of each launched card during the win animation. Cards missing from it stay
        /// where they are.
        /// </summary>
        private Dictionary<Card, Vector2> winAnimVels;

        private Card selectedCard = null;
        private bool dealtCardSelected = false;
        private bool holeCardSelected = false;

        /// <summary>
        /// Set after a double tap has been handled, so a third quick press does not start a second
        /// double-tap action.
        /// </summary>
        private bool just_tapped = false;
        private Vector2 lastDoubleTap;

        /// <summary>
        /// The touch followed across frames. It is matched again by Id each frame through FindById.
        /// </summary>
        private TouchLocation curTouch;
        #endregion

        /// <summary>
        /// While true, UpdateCards runs only the deal animation and returns, and UpdateUserInput
        /// ignores touches apart from ending the animation.
        /// </summary>
        public bool playDealAnim = false;
        /// <summary>
        /// Set by DeckCards and cleared at the end of the next full UpdateCards. For that one pass
        /// it marks deck and dealt cards so they draw over the rest while moving.
        /// </summary>
        public bool playDeckingAnim = false;

        public bool showHint = false;
        /// <summary>
        /// Hint source and destination as returned by GetHint. KillHint sets all four to
        /// NO_HINT_CONST.
        /// </summary>
        public int hintSourceX;
        public int hintSourceY;
        public int hintDestX;
        public int hintDestY;
        /// <summary>
        /// Time the current hint has been shown. It drives both the timeout and the pulsing scale
        /// in Draw.
        /// </summary>
        public TimeSpan hintTime;

        /// <summary>
        /// Makes sure a win is written to the saved statistics only once per game. Deal sets it
        /// back to false.
        /// </summary>
        private bool trackedGameWin = false;

        public KlondikeModelUI(SaladGame game)
            : base(game)
        {
            
        }

        private ApplicationBar appBar = null;

        private KlondikeNewGame newGameDialog;
        private ThemeDialog themeDialog;
        private InstructionsDialog instructionsDialog;
        private StatisticsDialog statsDialog;
        private RestartDialog restartDialog;

        private DateTime LastAdUpdateTime;

        /// <summary>
        /// Both draw modes are set up before UpdateCards(null), which, given a null time, only sets
        /// card sizes. Each dialog is registered as a child, so ActiveChild is non-null while one
        /// is open and the app bar handlers ignore input.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            curTouch = new TouchLocation();
            InitializeDrawMode(portraitDraw);
            InitializeDrawMode(landscapeDraw);
            UpdateCards(null);

            this.newGameDialog = new KlondikeNewGame(saladGame);
            this.RegisterChild(this.newGameDialog);
            this.themeDialog = new ThemeDialog(saladGame);
            this.RegisterChild(this.themeDialog);
            this.instructionsDialog = new InstructionsDialog(saladGame);
            this.RegisterChild(this.instructionsDialog);
            this.statsDialog = new StatisticsDialog(saladGame);
            this.RegisterChild(this.statsDialog);
            this.restartDialog = new RestartDialog(saladGame);
            this.RegisterChild(this.restartDialog);

            this.HoldingBackButtonTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Does nothing when no game is running. Otherwise it clears Marked on every card so
        /// restored cards draw in the normal pass, then lays them out with a zero-time GameTime.
        /// </summary>
        public void UpdateDisplayAfterLoad()
        {
            if (this.GameInProgress == false)
            {
                return;
            }

            foreach (Card card in this.allCards)
            {
                card.Marked = false;
            }
            this.UpdateCards(new GameTime());
        }

        /// <summary>
        /// Each time the screen becomes visible, loaded cards are re-laid out and the app bar is
        /// rebuilt.
        /// </summary>
        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
            if (this.Visible == true)
            {
                this.UpdateDisplayAfterLoad();
                this.SetupAppBar();
            }
        }

        /// <summary>
        /// While any dialog is open the ad is kept hidden, and during a screen transition nothing
        /// is done. Otherwise the ad is placed again for the new orientation.
        /// </summary>
        public override void OnResize()
        {
            base.OnResize();
            if (this.newGameDialog.Visible || this.themeDialog.Visible ||
                this.instructionsDialog.Visible || this.restartDialog.Visible ||
                this.statsDialog.Visible)
            {
                if(GamePage.Current != null)
                    GamePage.Current.HideAd();

                return;
            }
            else if (this.saladGame.IsTransitioning == true)
            {
                return;
            }

            this.SetupAdvertising();
        }

        /// <summary>
        /// In portrait the ad sits at y = 648 across the full 480-pixel width. In landscape it is
        /// placed at the top.
        /// </summary>
        private void SetupAdvertising()
        {
            if (GamePage.Current != null)
            {
                if (this.DrawMode == this.portraitDraw)
                {
                    GamePage.Current.ShowAd(new Rectangle(
                        0,
                        648,
                        480,
                        AUTO_MOVE_RECT_HEIGHT));
                }
                else
                {
                    if (GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.LandscapeLeft)
                    {
                        // LandscapeLeft has the home/back etc. buttons on the right.
                        GamePage.Current.ShowAd(new Rectangle(
                            SolitaireGame.APP_BAR_WIDTH,
                            0,
                            480,
                            AUTO_MOVE_RECT_HEIGHT));
                    }
                    else
                    {
                        GamePage.Current.ShowAd(new Rectangle(
                            0,
                            0,
                            480,
                            AUTO_MOVE_RECT_HEIGHT));
                    }
                }
            }
        }

        /// <summary>
        /// Being enabled after a win stops the win animation and ends the game, so the next Update
        /// opens the new-game dialog. Being disabled drops the selection, removes the app bar and
        /// hides the ad.
        /// </summary>
        protected override void OnEnabledChanged(object sender, System.EventArgs args)
        {
            base.OnEnabledChanged(sender, args);
            if (this.Enabled)
            {
                if (this.GameWon)
                {
                    this.playWinAnim = false;
                    this.GameInProgress = false;
                }
                this.KillHint();
                if (this.GameInProgress)
                {
                    this.SetupAdvertising();
                }
            }
            else
            {
                this.Deselect(false);
                this.RemoveAppBar();

                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }
            }
        }

        /// <summary>
        /// The hardware back button always starts a transition to the main menu.
        /// </summary>
        internal override void OnBackButton()
        {
            saladGame.StartTransition("mainMenu");
        }

        /// <summary>
        /// RemoveAppBar runs first, so this method can be called every time the screen becomes
        /// visible without stacking bars. Four icon buttons and three menu items are wired to the
        /// handlers below, and the bar is set on GamePage.Current.
        /// </summary>
        private void SetupAppBar()
        {
            this.RemoveAppBar();

            this.appBar = new ApplicationBar();
            this.appBar.Mode = ApplicationBarMode.Default;
            this.appBar.Opacity = 0.999f;
            this.appBar.IsVisible = true;
            this.appBar.IsMenuEnabled = true;

            ApplicationBarIconButton undoButton = new ApplicationBarIconButton();
            undoButton.IconUri = new Uri("/Icons/undo.png", UriKind.Relative);
            undoButton.Text = "Undo";
            undoButton.Click += undoButton_Click;
            this.appBar.Buttons.Add(undoButton);

            ApplicationBarIconButton hintButton = new ApplicationBarIconButton();
            hintButton.IconUri = new Uri("/Icons/hint.png", UriKind.Relative);
            hintButton.Text = "Hint";
            hintButton.Click += hintButton_Click;
            this.appBar.Buttons.Add(hintButton);

            ApplicationBarIconButton newButton = new ApplicationBarIconButton();
            newButton.IconUri = new Uri("/Icons/new.png", UriKind.Relative);
            newButton.Text = "New Game";
            newButton.Click += newButton_Click;
            this.appBar.Buttons.Add(newButton);

            ApplicationBarIconButton restartButton = new ApplicationBarIconButton();
            restartButton.IconUri = new Uri("/Icons/restart.png", UriKind.Relative);
            restartButton.Text = "Restart";
            restartButton.Click += restartButton_Click;
            this.appBar.Buttons.Add(restartButton);

            ApplicationBarMenuItem themeMenu = new ApplicationBarMenuItem();
            themeMenu.Text = "theme settings";
            themeMenu.Click += themeMenu_Click;
            this.appBar.MenuItems.Add(themeMenu);

            ApplicationBarMenuItem statsMenu = new ApplicationBarMenuItem();
            statsMenu.Text = "statistics";
            statsMenu.Click += statsMenu_Click;
            this.appBar.MenuItems.Add(statsMenu);

            ApplicationBarMenuItem helpItem = new ApplicationBarMenuItem();
            helpItem.Text = "how to play";
            helpItem.Click += helpButton_Click;
            this.appBar.MenuItems.Add(helpItem);

            GamePage.Current.ApplicationBar = this.appBar;
        }

        /// <summary>
        /// Like the theme and statistics items, this hides the ad before the dialog fades in.
        /// Update and OnResize then keep the ad hidden for as long as the dialog stays visible.
        /// </summary>
        private void helpButton_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }

            this.instructionsDialog.SetGameIndex(InstructionsDialog.KLONDIKE_INDEX);
            this.instructionsDialog.ChildFadeIn();
        }

        private void themeMenu_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }

            this.themeDialog.ChildFadeIn();
        }

        private void statsMenu_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }

            this.statsDialog.CurrentGame = CurrentGame.Klondike;
            this.statsDialog.ChildFadeIn();
        }

        /// <summary>
        /// Ignored while a dialog is already open.
        /// </summary>
        private void newButton_Click(object sender, EventArgs e)
        {
            if (this.ActiveChild == null)
            {
                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }

                this.newGameDialog.ChildFadeIn();
            }
        }

        /// <summary>
        /// With no dialog open and a hint available, showHint turns on, and UpdateHintInfo and Draw
        /// highlight the move for HINT_TIME. With no hint available, the no-hint sound plays. With
        /// a dialog open and a hint available, nothing happens.
        /// </summary>
        private void hintButton_Click(object sender, EventArgs e)
        {
            if (this.ActiveChild == null && this.HasHint(playWinAnim))
            {
                this.showHint = true;

                if (this.hintSourceX == NO_HINT_CONST)
                {
                    KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>> moveInfo = this.GetHint();

                    this.hintSourceX = moveInfo.Key.Key;
                    this.hintSourceY = moveInfo.Key.Value;
                    this.hintDestX = moveInfo.Value.Key;
                    this.hintDestY = moveInfo.Value.Value;
                }
            }
            else if (this.HasHint(playWinAnim) == false)
            {
                saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
            }
        }

        /// <summary>
        /// A successful undo clears any hint and plays the undo sound, and a failed one plays the
        /// no-hint sound. In both cases PauseAutoMove is set and the selection is cleared.
        /// </summary>
        private void undoButton_Click(object sender, EventArgs e)
        {
            if (this.ActiveChild == null)
            {
                if (this.Undo())
                {
                    this.KillHint();
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/undo");
                }
                else
                {
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
                }

                this.PauseAutoMove = true;

                this.Deselect(false);
            }
        }

        /// <summary>
        /// The restart dialog opens only when there is something to undo and neither the win nor
        /// the deal animation is running. Otherwise the no-hint sound plays.
        /// </summary>
        private void restartButton_Click(object sender, EventArgs e)
        {
            if (this.ActiveChild == null)
            {
                if(this.CanUndo() && !playWinAnim && !playDealAnim)
                {
                    if (GamePage.Current != null)
                    {
                        GamePage.Current.HideAd();
                    }

                    this.restartDialog.CurGame = CurrentGame.Klondike;
                    this.restartDialog.ChildPopIn();
                    return;
                }

                saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
            }
        }

        /// <summary>
        /// Only a successful base restart clears the hint, sets PauseAutoMove and drops the
        /// selection. The result of the base call is passed back.
        /// </summary>
        public override bool Restart()
        {
            if (base.Restart())
            {
                this.KillHint();
                this.PauseAutoMove = true;

                this.Deselect(false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when no bar was created.
        /// </summary>
        private void RemoveAppBar()
        {
            if (this.appBar != null)
            {
                GamePage.Current.ApplicationBar = null;
                this.appBar = null;
            }
        }

        /// <summary>
        /// Do auto moves in the endgame where there are no 
        /// possible moves and winning is guaranteed. 
        /// </summary>
        public bool DoAutoMoves()
        {
            // Runs only when game_over() reports true. Otherwise it returns false without moving
            // anything.
            if (!this.game_over())
            {
                return false;
            }

            // holeSuits holds the suit each hole takes. holeIndicesOfSuits maps each suit to its
            // hole, with -1 meaning no hole yet.
            Suit[] holeSuits = new Suit[HOLES];
            Dictionary<Suit, int> holeIndicesOfSuits = new Dictionary<Suit, int>(4);
            holeIndicesOfSuits[Suit.Clubs] = -1;
            holeIndicesOfSuits[Suit.Hearts] = -1;
            holeIndicesOfSuits[Suit.Diamonds] = -1;
            holeIndicesOfSuits[Suit.Spades] = -1;

            Suit[] suitPriority = new Suit[4] { Suit.Hearts, default(Suit), Suit.Spades, Suit.Diamonds };
            // A hole that already holds cards keeps the suit of its top card.
            for (int holeIndex = 0; holeIndex < HOLES; holeIndex++)
            {
                if (this.holes[holeIndex].Count > 0)
                {
                    holeSuits[holeIndex] = this.holes[holeIndex].Last().Suit;
                    holeIndicesOfSuits[holeSuits[holeIndex]] = holeIndex;
                }
                else
                {
                    // assume ace is low when it comes to auto moves.
                    holeSuits[holeIndex] = Suit.NoCard;
                }
            }

            // find an assignment for the unpopulated holes
            // We can no longer just fill out suits as they come, because hearts
            // must go with the red suit and spades with black, because Ace is low
            // when it comes to auto moving (to avoid immediately undoing auto
            // moves).
            for (int holeIndex = 0; holeIndex < HOLES; holeIndex++)
            {
                // Each empty hole takes the first entry in suitPriority whose hole is still -1.
                // For example, if no hole holds Hearts, the first empty hole is given Hearts.
                if (holeSuits[holeIndex] == Suit.NoCard)
                {
                    foreach (Suit preferedSuit in suitPriority)
                    {
                        if (holeIndicesOfSuits[preferedSuit] == -1)
                        {
                            holeIndicesOfSuits[preferedSuit] = holeIndex;
                            holeSuits[holeIndex] = preferedSuit;
                            break;
                        }
                    }
                }
            }

            // Repeats whole passes until all 52 cards are in holes. In each pass the top card of
            // each stack goes to the hole chosen for its suit, if CanMoveStackToHole allows it.
            while (this.holes.Sum(hole => hole.Count) != 52)
            {
                // now try to move any available cards to the holes
                for (int i = 0; i < STACKS; i++)
                {
                    if (this.stacks[i].Count > 0)
                    {
                        Card topCard = this.stacks[i].Last();
                        if (this.CanMoveStackToHole(i, holeIndicesOfSuits[topCard.Suit]))
                        {
                            this.MoveStackToHole(i, holeIndicesOfSuits[topCard.Suit]);
                        }
                    }
                }
            }

            // Stops the clock once every card is placed, and reports that auto moves ran.
            this.keepingTime = false;
            return true;
        }

        /// <summary>
        /// Clears every selection field. markGState sets MadeSelection, and because that is not
        /// Inactive, the rest of the current touch is handled as tracking instead of being
        /// hit-tested again.
        /// </summary>
        private void Deselect(bool markGState)
        {
            selectedCard = null;
            selectedStack = -1;
            selectedStackIndex = -1;
            dealtCardSelected = false;
            holeCardSelected = false;
            holeSelected = -1;
            if (markGState)
            {
                gState = KlondikeGestureState.MadeSelection;
            }
        }

        /// <summary>
        /// A frame with no game in progress only hides the ad and fades in the new-game dialog.
        /// Otherwise the ad is shown when nothing covers it and hidden while a dialog is visible;
        /// time is counted only while keepingTime is true; and input and hints are handled before
        /// the cards are laid out.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (this.GameInProgress == false)
            {
                GamePage.Current.HideAd();
                this.newGameDialog.ChildFadeIn();
                return;
            }

            if (GamePage.Current.AdVisible == false && this.saladGame.IsTransitioning == false &&
                this.newGameDialog.Visible == false && this.themeDialog.Visible == false &&
                this.instructionsDialog.Visible == false && this.restartDialog.Visible == false &&
                this.statsDialog.Visible == false)
            {
                this.SetupAdvertising();
            }
            else if (this.newGameDialog.Visible || this.themeDialog.Visible ||
                this.instructionsDialog.Visible || this.restartDialog.Visible ||
                this.statsDialog.Visible)
            {
                if (GamePage.Current != null)
                    GamePage.Current.HideAd();
            }

            if (this.keepingTime)
            {
                this.elapsedTime += gameTime.ElapsedGameTime;
            }

            UpdateUserInput(gameTime);
            UpdateHintInfo(gameTime);

            // Long card animations are used while the game is won, so the cards slide to their end
            // positions more slowly.
            Card.UseLongAnimations = this.GameWon;

            // While the win animation runs it takes over all card positions, and the normal layout
            // and win checks are skipped.
            if (playWinAnim)
            {
                UpdateWinAnim(gameTime);
            }
            else
            {
                this.UpdateCards(gameTime);
                this.UpdateWinningConditions(gameTime);
            }
        }

        /// <summary>
        /// Launches one card from the holes at each event time, then moves every launched card by
        /// its velocity on every frame.
        /// </summary>
        private void UpdateWinAnim(GameTime gameTime)
        {
            if (gameTime.TotalGameTime >= nextWinAnimEvent)
            {
                // Starting at card 0 gives the animation an empty velocity table.
                if (winAnimCard == 0)
                {
                    winAnimVels = new Dictionary<Card, Vector2>();
                }
                // Once all 52 cards have been launched and the final delay has passed, the game
                // ends. The next Update then opens the new-game dialog.
                if (winAnimCard >= 52)
                {
                    playWinAnim = false;
                    GameInProgress = false;
                }
                else
                {
                    // Cards are taken round-robin across the holes, from the top of each hole
                    // downward. For example, card 0 is hole 0 index 12, card 1 is hole 1 index 12,
                    // and card HOLES is hole 0 index 11.
                    Card card = holes[winAnimCard % HOLES][12 - winAnimCard / HOLES];

                    // Horizontal speed is between -7 and -2.5, so cards fly left. Vertical speed
                    // starts between 1.25 and 2.25 pixels per frame.
                    winAnimVels[card] = new Vector2(
                        (float)rand.NextDouble() * -4.5f - 2.5f,
                        (float)rand.NextDouble() + 1.25f);
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");

                    winAnimCard++;
                    // Launches follow each other after 100 to 349 milliseconds. After the last
                    // launch the cards bounce for 3000 milliseconds before the game ends.
                    if(winAnimCard < 52)
                    {
                    nextWinAnimEvent = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(
                        rand.Next(100, 350));
                    }
                    else
                    {
                    nextWinAnimEvent = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(3000);
                    }
                }
            }

            foreach (Card card in allCards)
            {
                if (winAnimVels.ContainsKey(card))
                {
                    card.RenderPos += winAnimVels[card];
                    // The floor is the bottom of the screen minus the card height, and in portrait
                    // also minus APP_BAR_WIDTH. A card that passes it reverses its vertical speed
                    // at 85 percent and is snapped back onto the floor.
                    if (card.RenderPos.Y > DrawMode.BaseHeight - card.CardHeight - (DrawMode == portraitDraw ? SolitaireGame.APP_BAR_WIDTH : 0))
                    {
                        winAnimVels[card] = winAnimVels[card] * new Vector2(1, -0.85f);
                        card.Update(
                            gameTime,
                            new Vector2(
                                card.RenderPos.X,
                                DrawMode.BaseHeight - card.CardHeight - (DrawMode == portraitDraw ? SolitaireGame.APP_BAR_WIDTH : 0)));
                    }
                    // Gravity adds 1 to the vertical speed every frame, after any bounce. For
                    // example, a card that hits the floor at speed 10 leaves at -8.5 + 1 = -7.5.
                    winAnimVels[card] = winAnimVels[card] + new Vector2(0, 1);
                }
                else
                {
                    // Cards not yet launched are updated at their current position, so they stay
                    // in place.
                    card.Update(gameTime, card.RenderPos);
                }
            }
        }

        /// <summary>
        /// The pixel step for a face-up card in a stack, where stackReveals holds the number of
        /// face-down cards and each of those takes a quarter step. Normally the step is 36. When
        /// the stack would pass MAX_STACK_HEIGHT, the excess is shared out over the weighted card
        /// count. For example, 6 face-down and 10 face-up cards give 54 + 360 = 414, an excess of
        /// 69, and 69 / 11.5 = 6, so the step is 30.
        /// </summary>
        private int getDispHeight(int stack)
        {
            int normHeight =
                stackReveals[stack] * CARD_SHORT_DISPLAY_HEIGHT / 4 +
                (stacks[stack].Count - stackReveals[stack]) * CARD_SHORT_DISPLAY_HEIGHT;
            int dispHeight = CARD_SHORT_DISPLAY_HEIGHT;
            // An empty stack keeps the full step and avoids dividing by zero.
            if (stacks[stack].Count > 0)
            {
                dispHeight = (int)(CARD_SHORT_DISPLAY_HEIGHT - System.Math.Max(0, (normHeight - MAX_STACK_HEIGHT) / ((float)stackReveals[stack] / 4 + (stacks[stack].Count - stackReveals[stack]))));
            }
            return dispHeight;
        }

        /// <summary>
        /// Gives every card the size for the current draw mode. It runs at the start of each
        /// UpdateCards, so an orientation change resizes cards on the next frame.
        /// </summary>
        public void SetCardSizes()
        {
            foreach (Card card in this.deckPile)
            {
                card.Size = this.CurrentCardSize;
            }

            foreach (Card card in this.dealtPile)
            {
                card.Size = this.CurrentCardSize;
            }

            for (int stack = 0; stack < STACKS; stack++)
            {
                for (int stackCard = 0; stackCard < this.stacks[stack].Count; stackCard++)
                {
                    Card card = this.stacks[stack][stackCard];
                    card.Size = this.CurrentCardSize;
                }
            }

            for (int hole = 0; hole < HOLES; hole++)
            {
                for (int holeCard = 0; holeCard < this.holes[hole].Count; holeCard++)
                {
                    Card card = this.holes[hole][holeCard];
                    
                    // Don't resize cards in transition
                    if (card.Marked == true)
                    {
                        continue;
                    }

                    card.Size = this.CurrentHoleCardSize;
                }
            }
        }

        /// <summary>
        /// Sets the target position, face-up state and darkening of every card, and moves each card
        /// to the end of allCards (or the front, for holes) so the draw order follows pile order. A
        /// null gameTime only resizes. While the deal animation runs, only that branch executes.
        /// </summary>
        public void UpdateCards(GameTime gameTime)
        {
            SetCardSizes();

            if (gameTime == null)
                return;

            #region Deck and Discarded Cards
            // Deck cards always sit face down on DeckPos. During a decking animation with an empty
            // dealt pile, they are marked so the redeal draws on top.
            foreach (Card card in deckPile)
            {
                if (playDeckingAnim && dealtPile.Count == 0)
                {
                    card.Marked = true;
                }

                card.Update(gameTime, DeckPos);
                card.Revealed = false;

                // While a hint shows, a card is darkened only if some other card glows and it does
                // not. Without a hint, the deck is darkened whenever a run, a stack card or a hole
                // card is selected.
                if (this.showHint)
                {
                    card.Darkened = !card.Glowing && this.allCards.Any(c => c.Glowing);
                    
                }
                else
                {
                    card.Darkened = ((this.selectedStackIndex != -1 && this.selectedCard == null) ||
                        (this.selectedCard != null && this.selectedStack != -1) || this.holeCardSelected);
                }
            }

            // cheatDeal skips the animation and leaves the normal layout below to place cards at
            // once.
            if (playDealAnim && cheatDeal == false)
            {
                if (nextDealtCardEvent == TimeSpan.Zero)
                {
                    // Before the first card of the deal, every stack card returns to the deck
                    // position, unmarked and moved to the end of allCards.
                    if (this.dealAnimCard == 0)
                    {
                        for (int stack = 0; stack < this.stacks.Length; stack++)
                        {
                            for (int stackCard = 0; stackCard < this.stacks[stack].Count; stackCard++)
                            {
                                this.stacks[stack][stackCard].Marked = false;
                                this.allCards.Remove(this.stacks[stack][stackCard]);
                                this.allCards.Add(this.stacks[stack][stackCard]);
                                this.stacks[stack][stackCard].Update(gameTime, this.DeckPos);
                            }
                        }
                    }
                }

                this.nextDealtCardEvent += gameTime.ElapsedGameTime;
                // Turns dealAnimCard into a row x and column y, dealing row by row, where row x
                // covers columns x to the last. For example, 0 gives (0,0), 6 gives (0,6), 7 gives
                // (1,1) and 13 gives (2,2). From 28 on no pair matches, and x and y stay 0.
                int animX = 0, animY = 0, animStack = 0;
                bool breakLoop = false;
                for (int x = 0; x < this.stacks.Length && breakLoop == false; x++)
                {
                    for (int y = x; y < this.stacks.Length; y++)
                    {
                        if (animStack == this.dealAnimCard)
                        {
                            animY = y;
                            animX = x;
                            breakLoop = true;
                            break;
                        }
                        animStack++;
                    }
                }
                Card animCard = this.stacks[animY][animX];
                // Once more than DEAL_TIME has built up, the deal moves to the next card. Until
                // then the current card is marked, turned face up if it sits at or past the
                // face-down count, and sent toward its spot, 9 pixels lower per row.
                if (this.nextDealtCardEvent > DEAL_TIME)
                {
                    this.nextDealtCardEvent = TimeSpan.Zero;
                    this.dealAnimCard++;
                }
                else if (this.dealAnimCard < 28)
                {
                    animCard.Marked = true;
                    animCard.Revealed = animX >= this.stackReveals[animY];
                    int height = CARD_SHORT_DISPLAY_HEIGHT * animX / 4;
                    Vector2 pos = new Vector2(this.StackLeftMargin + this.StackSpacing * animY, this.StackTopMargin + height);
                    this.allCards.Remove(animCard);
                    this.allCards.Add(animCard);
                    animCard.Update(gameTime, pos);
                }
                else
                {
                    this.playDealAnim = false;
                }
                // Cards already dealt are kept at their final positions. Cards still at the deck
                // position stay face down and are drawn on top.
                animStack = 0;
                for (int x = 0; x < this.stacks.Length; x++)
                {
                    for (int y = x; y < this.stacks.Length; y++)
                    {
                        int height = CARD_SHORT_DISPLAY_HEIGHT * x / 4;
                        Vector2 pos = new Vector2(this.StackLeftMargin + this.StackSpacing * y, this.StackTopMargin + height);
                        if (animStack < this.dealAnimCard)
                        {
                            this.allCards.Remove(this.stacks[y][x]);
                            this.allCards.Add(this.stacks[y][x]);
                            this.stacks[y][x].Update(gameTime, pos);
                        }
                        if (this.stacks[y][x].RenderPos.X == this.DeckPos.X &&
                            this.stacks[y][x].RenderPos.Y == this.DeckPos.Y)
                        {
                            this.stacks[y][x].Revealed = false;
                            this.allCards.Remove(this.stacks[y][x]);
                            this.allCards.Add(this.stacks[y][x]);
                        }
                        else if (this.dealAnimCard < 28 && x >= this.stackReveals[y])
                        {
                            this.stacks[y][x].Revealed = true;
                        }
                        animStack++;
                    }
                }
                // While the deal animation runs, the dealt pile and the normal stack and hole
                // layout are skipped.
                return;
            }

            // Dealt cards below the visible ones are stacked face up and darkened on the dealt
            // pile position.
            for (int i = 0; i < this.dealtPile.Count - this.showingDealCards; i++)
            {
                Card card = this.dealtPile[i];
                card.Revealed = true;
                card.Darkened = true;
                Vector2 pos = Salad.AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.OneCard ? this.DealtPilePos : this.ThreeCardDealtPilePos;
                this.allCards.Remove(card);
                this.allCards.Add(card);
                card.Update(gameTime, pos);
            }

            // The top showingDealCards cards fan right by StackSpacing / 3 each. For example, in
            // portrait three-card mode they sit at x = 89, 111 and 133.
            for (int i = this.dealtPile.Count - this.showingDealCards, dealt = 0; i < this.dealtPile.Count; i++, dealt++)
            {
                Card card = this.dealtPile[i];
                card.Revealed = true;

                // During a hint, the visible dealt cards are darkened exactly when the hint's
                // source is the deck.
                if (this.showHint)
                {
                    card.Darkened = this.hintSourceX == DECK_HINT_CONST;
                }
                else
                {
                    card.Darkened = ((this.selectedStackIndex != -1 && this.selectedCard == null) ||
                        (this.selectedCard != null && this.selectedStack != -1) || this.holeCardSelected);
                }

                if (this.playDeckingAnim)
                {
                    card.Marked = true;
                }

                Vector2 pos = Salad.AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.OneCard ? this.DealtPilePos : this.ThreeCardDealtPilePos;
                pos = pos + (dealt) * new Vector2(this.StackSpacing / 3, 0);

                this.allCards.Remove(card);
                this.allCards.Add(card);

                card.Update(gameTime, pos);
            }
            // The decking mark lasts only for this single layout pass.
            this.playDeckingAnim = false;
            #endregion

            #region Stacks
            for (int i = 0; i < STACKS; i++)
            {
                for (int j = 0; j < this.stacks[i].Count; j++)
                {
                    Card card = this.stacks[i][j];

                    // A card is face up when its index is at or past the stack's count of
                    // face-down cards.
                    card.Revealed = j >= this.stackReveals[i];

                     // During a hint, stack cards are darkened either when the hint points at an
                     // empty deck (restart) or when they are not the glowing cards.
                     if (this.showHint)
                     {
                         card.Darkened = this.hintSourceX == DECK_HINT_CONST && this.deckPile.Count == 0
                                         || 
                                         !card.Glowing && this.allCards.Any(c => c.Glowing);
                     }
                     else
                     {
                         // With a single card selected, every other stack card is darkened. With a
                         // run selected, cards in other stacks and the face-down cards below
                         // selectedStackIndex are darkened.
                         card.Darkened =
                             (this.selectedCard != null && !this.selectedCard.Equals(this.stacks[i][j])) ||
                             (this.selectedCard == null && this.selectedStack != -1 &&
                              (this.selectedStack != i || this.selectedStackIndex > j));
                     }
                    
                    // Face-down cards step by a quarter of getDispHeight, and cards past them by
                    // the full amount. For example, with a step of 36, 3 face-down cards and j =
                    // 5: 3 * 9 + 2 * 36 = 99 pixels.
                    int height = this.getDispHeight(i) * j / 4;
                    if (j > this.stackReveals[i])
                    {
                        height = this.stackReveals[i] * (this.getDispHeight(i) / 4) + (j - this.stackReveals[i]) * this.getDispHeight(i);
                    }

                    Vector2 pos = new Vector2(this.StackLeftMargin + this.StackSpacing * i, this.StackTopMargin + height);

                    this.allCards.Remove(card);
                    this.allCards.Add(card);
                    card.Update(gameTime, pos);
                }
            }
            #endregion

            #region Holes

            for (int i = 0; i < HOLES; i++)
            {
                // Normally each hole is walked from top to bottom and inserted at the front of
                // allCards. The hole's cards then end up in order at the start of the list and
                // draw beneath everything else.
                int j = this.GameWon ? 0 : this.holes[i].Count - 1;
                Func<int, bool> iterator = _j => _j >= 0;
                Func<int, int> step = _j => _j - 1;

                // After a win, holes are walked from bottom to top and added at the end, so the
                // win animation's cards draw over the board. Cards still marked as moving keep
                // going to the front.
                if (this.GameWon)
                {
                    j = 0;
                    iterator = _j => _j < this.holes[i].Count;
                    step = _j => _j + 1;
                }

                for (; iterator(j); j = step(j))
                {
                    Card card = this.holes[i][j];

                    if (this.showHint)
                    {
                        card.Darkened = (!card.Glowing && this.allCards.Any(c => c.Glowing)) ||
                            (this.showHint && this.hintSourceX == DECK_HINT_CONST && this.deckPile.Count == 0);
                    }
                    else
                    {
                        card.Darkened = ((this.selectedCard != null || this.selectedStack != -1) &&
                            (!this.holeCardSelected || !(i == this.holeSelected)));
                    }

                    // Every card in a hole gets the same position, 2 pixels right of the hole's
                    // left edge.
                    Vector2 pos = new Vector2(this.HoleLeftMargin + this.HoleSpacing * i + 2, this.HoleTopMargin);

                    if (this.GameWon == false || card.Marked == true)
                    {
                        this.allCards.Remove(card);
                        this.allCards.Insert(0, card);
                    }
                    else
                    {
                        this.allCards.Remove(card);
                        this.allCards.Add(card);
                    }

                    card.Update(gameTime, pos);
                }
            }
            #endregion
        }

        /// <summary>
        /// The hint is cleared both before and after base.Deal. Score, time, Vegas deck count and
        /// every selection are reset, all cards are turned face down and resized, and the deal
        /// animation starts from card 0.
        /// </summary>
        public override void Deal()
        {
            this.KillHint();

            base.Deal();
            keepingTime = false;
            elapsedTime = default(TimeSpan);
            score = 0;
            vegasDecks = 0;

            dealtCardSelected = false;
            holeCardSelected = false;
            holeSelected = -1;

            ResetAllCards();

            foreach (Card card in allCards)
            {
                card.Revealed = false;
            }
            Deselect(false);
            UpdateCards(null);

            playWinAnim = false;
            playDealAnim = true;

            dealAnimCard = 0;
            nextDealtCardEvent = TimeSpan.Zero;

            this.trackedGameWin = false;

            this.KillHint();
        }

        /// <summary>
        /// Also clears Glowing on every card. Without this, the darkening rules in UpdateCards
        /// would keep treating a glowing card as highlighted.
        /// </summary>
        public override void KillHint()
        {
            base.KillHint();
            showHint = false;
            // NO_HINT_CONST marks that no hint has been fetched. hintButton_Click only calls GetHint
            // while the source is still NO_HINT_CONST, so a hint already showing is not recomputed.
            hintSourceX = hintSourceY = hintDestX = hintDestY = NO_HINT_CONST;
            hintTime = TimeSpan.Zero;
            foreach (Card card in allCards)
            {
                card.Glowing = false;
            }
        }

        /// <summary>
        /// Counts up hintTime and removes the hint once it passes HINT_TIME. Until then it sets
        /// Glowing on the source and destination every frame, so UpdateCards can darken everything
        /// else.
        /// </summary>
        private void UpdateHintInfo(GameTime gameTime)
        {
            if (showHint)
            {
                hintTime += gameTime.ElapsedGameTime;
                if (hintTime > HINT_TIME)
                {
                    KillHint();
                }
                else
                {
                    // Hint coordinates use negative sentinels: DECK_HINT_CONST means the source is
                    // the deck, DEALT_PILE_HINT_CONST the dealt pile, and HOLE_HINT_CONST as a
                    // destination X means a hole indexed by hintDestY. A negative hintDestY means an
                    // empty stack, so no card glows; its border pulses in Draw instead.
                    if (hintSourceX == DECK_HINT_CONST) // Deck
                    {
                        if (deckPile.Count > 0)
                            deckPile.Last().Glowing = true;
                    }
                    else if (hintSourceX == DEALT_PILE_HINT_CONST) // Dealtpile
                    {
                        dealtPile.Last().Glowing = true;

                        if (hintDestX == HOLE_HINT_CONST) // hole
                        {
                            if (holes[hintDestY].Count > 0)
                                holes[hintDestY].Last().Glowing = true;
                        }
                        else if (hintDestY >= 0) // stack
                            stacks[hintDestX][hintDestY].Glowing = true;

                    }
                    else if (hintDestX == HOLE_HINT_CONST) // hole
                    {
                        // A stack-to-hole hint lights only the single source card at hintSourceY.
                        stacks[hintSourceX][hintSourceY].Glowing = true;
                        if (holes[hintDestY].Count > 0)
                            holes[hintDestY].Last().Glowing = true;
                    }
                    else // stack
                    {
                        // A stack-to-stack hint lights every card from hintSourceY to the top of
                        // the stack, meaning the whole run that moves.
                        for (int i = hintSourceY; i < stacks[hintSourceX].Count; i++)
                        {
                            stacks[hintSourceX][i].Glowing = true;
                        }
                        if (hintDestY >= 0)
                            stacks[hintDestX][hintDestY].Glowing = true;
                    }
                }
            }
        }

        /// <summary>
        /// Straight-line distance from a point to the center of a rectangle, used to choose the
        /// nearest valid hole for a drop.
        /// </summary>
        private float DistanceToCenter(Rectangle rect, Vector2 vect)
        {
            return (new Vector2(rect.Center.X, rect.Center.Y) - vect).Length();
        }

        /// <summary>
        /// Only the first touch is followed. A press hit-tests the deck, dealt pile, holes and
        /// stacks, either moving the current selection or making a new one, and also checks for a
        /// double tap. Later frames of that touch drag the selection, and the release drops it on
        /// the nearest valid target.
        /// </summary>
        private void UpdateUserInput(GameTime gameTime)
        {
            TouchCollection touchCollection = this.GetTrueTouchState();
            // In landscape-left, Draw shifts everything right by APP_BAR_WIDTH, so touches are
            // shifted left by the same amount to match the drawn positions.
            Vector2 correctedTouchPos = Vector2.Zero;
            if (DrawMode == landscapeDraw && GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.LandscapeLeft)
            {
                correctedTouchPos.X = -SolitaireGame.APP_BAR_WIDTH;
            }
            // while the deal animation plays, a new touch only ends it
            if (playDealAnim)
            {
                if (touchCollection.Count > 0 && gState == KlondikeGestureState.Inactive)
                {
                    curTouch = touchCollection[0];
                    if (curTouch.State == TouchLocationState.Pressed)
                    {
                        playDealAnim = false;
                    }
                }
                return;
            }
            // An empty touch collection falls to the final else branch, which resets the gesture.
            if (touchCollection.Count > 0)
            {
                Vector2 curPos;
                bool doDoubleTapAction = false;
                bool just_released = false;
                // Hit testing for a touch not yet claimed by any gesture.
                if (gState == KlondikeGestureState.Inactive)
                {
                    curTouch = touchCollection[0];
                    curPos = curTouch.Position + correctedTouchPos;
                    if (GameWon) // no interaction
                        return;

                    // Tapping the deck deals at once, unless Vegas scoring has used its allowed
                    // number of decks.
                    Rectangle DeckRect = new Rectangle((int)DeckPos.X, (int)DeckPos.Y, CurrentCardWidth, CurrentCardHeight);
                    if (DeckRect.Contains((int)curPos.X, (int)curPos.Y))
                    {
                        if (Salad.AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.VegasScoring && vegasDecks >= MAX_VEGAS_DECKS)
                        {
                            //disable dragging, you're out of decks
                            saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
                        }
                        else
                        {
                            DeckCards(false);
                            gState = KlondikeGestureState.PressedDeck;
                            saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                        }
                    }
                    else if (showingDealCards > 0)
                    {
                        int X = (int)dealtPile.Last().RenderPos.X;
                        int Y = (int)dealtPile.Last().RenderPos.Y;
                        Rectangle topCardRect = new Rectangle(X, Y, 100, 100);
                        if (topCardRect.Contains((int)curPos.X, (int)curPos.Y))
                        {
                            Deselect(false);
                            gState = KlondikeGestureState.PressedCard;
                            selectedCard = dealtPile.Last();
                            selectedStack = -1;
                            dealtCardSelected = true;
                            saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                        }
                    }

                    // Tapping a hole moves the current stack card or dealt card there when that
                    // move is legal. Otherwise, if the hole holds cards, its top card is selected.
                    for (int holeIndex = 0; holeIndex < HOLES; holeIndex++)
                    {
                        Rectangle holeRect = new Rectangle(HoleLeftMargin + HoleSpacing * holeIndex, HoleTopMargin, CurrentCardWidth, CurrentCardHeight);
                        if (holeRect.Contains((int)curPos.X, (int)curPos.Y))
                        {
                            if (selectedCard != null &&
                               selectedStack != -1 &&
                               this.CanMoveStackToHole(selectedStack, holeIndex))
                            {
                                this.MoveStackToHole(selectedStack, holeIndex);
                                doDoubleTapAction = true;
                                Deselect(true);
                            }
                            else if (dealtCardSelected &&
                                     this.MoveDeckToHole(holeIndex))
                            {
                                doDoubleTapAction = true;
                                Deselect(true);
                                dealtCardSelected = false;
                                DeckCards(true);
                            }
                            else if (holes[holeIndex].Count > 0)
                            {
                                selectedCard = holes[holeIndex].Last();
                                selectedStack = -1;
                                saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                                gState = KlondikeGestureState.PressedCard;
                                holeCardSelected = true;
                                holeSelected = holeIndex;
                            }
                        }
                    }

                    for (int stack = 0; stack < STACKS && !doDoubleTapAction; stack++)
                    {
                        // The vertical offset of the top card, using the same spacing rules as
                        // UpdateCards.
                        int dispHeight = (stacks[stack].Count - 1) * getDispHeight(stack) / 4;
                        // weird sequence to keep track of 3/4 of a muted card, 1 whole revealed card;
                        if (stacks[stack].Count - 1 > stackReveals[stack])
                        {
                            dispHeight = stackReveals[stack] * (getDispHeight(stack) / 4) + (stacks[stack].Count - 1 - stackReveals[stack]) * getDispHeight(stack);
                        }

                        // anywhere in the last card. Also limit it to stay in the stack rect
                        if (stacks[stack].Count == 0 &&
                            (selectedCard != null ||
                            selectedStack != -1) &&
                            curPos.Y >= StackTopMargin &&
                            curPos.X >= StackLeftMargin + StackSpacing * stack &&
                            curPos.X <= StackLeftMargin + StackSpacing * stack + CurrentCardWidth ||
                            (stacks[stack].Count > 0 &&
                            stacks[stack].Last().GetBounds(new Vector2(StackLeftMargin + StackSpacing * stack, StackTopMargin + dispHeight)).Contains((int)curPos.X, (int)curPos.Y)))
                        {
                            gState = KlondikeGestureState.PressedCard;

                            bool continueAnyway = false;
                            // Tries the selection as a move onto this stack, in this order: dealt
                            // card, hole card, single stack card, then multi-card run. A dealt
                            // card that cannot move here loses its selection. A successful run
                            // move also leaves the stack loop.
                            if (dealtCardSelected &&
                                this.MoveDeckToStack(stack))
                            {
                                dealtCardSelected = false;
                                doDoubleTapAction = true;
                                continueAnyway = true;
                                DeckCards(true);
                                Deselect(true);
                            }
                            else if (dealtCardSelected)
                            {
                                dealtCardSelected = false;
                            }
                            else if (holeCardSelected &&
                                    this.MoveHoleToStack(stack, holeSelected))
                            {
                                holeCardSelected = false;
                                holeSelected = -1;
                                continueAnyway = true;
                                doDoubleTapAction = true;
                                Deselect(true);
                            }
                            else if (selectedCard != null &&
                                   selectedStack != -1 &&
                                   this.CanMoveStackToStack(selectedStack, stack))
                            {
                                this.MoveStackToStack(selectedStack, stack);
                                doDoubleTapAction = true;
                                Deselect(true);
                                continueAnyway = true;
                            }
                            else if (selectedStack != -1 &&
                                     selectedCard == null &&
                                     this.MoveMultiStack(selectedStack, selectedStackIndex, stack))
                            {
                                doDoubleTapAction = true;
                                Deselect(true);
                                continueAnyway = true;
                                break;
                            }

                            // When nothing moved, tapping a non-empty stack selects its top card,
                            // so one tap selects and a second tap on a target moves.
                            if (continueAnyway == false && stacks[stack].Count > 0)
                            {
                                Deselect(false);
                                selectedCard = stacks[stack].Last();
                                selectedStack = stack;
                                selectedStackIndex = -1;
                                gState = KlondikeGestureState.PressedCard;
                                saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                            }
                        }
                        // Runs only if no branch above claimed the touch. It scans the face-up
                        // cards, and because the later cards overlap the earlier ones, the last
                        // card whose bounds match wins.
                        if (gState == KlondikeGestureState.Inactive)
                        {
                            for (int i = 0; i < stacks[stack].Count; i++)
                            {
                                dispHeight = i * getDispHeight(stack) / 4;
                                if (i > stackReveals[stack])
                                {
                                    dispHeight = stackReveals[stack] * (getDispHeight(stack) / 4) + (i - stackReveals[stack]) * getDispHeight(stack);
                                }
                                if (stacks[stack][i].Revealed)
                                {
                                    if (stacks[stack][i].GetBounds(new Vector2(StackLeftMargin + StackSpacing * stack, StackTopMargin + dispHeight)).Contains((int)curPos.X, (int)curPos.Y))
                                    {
                                        // A stack of one card is selected as a single card rather
                                        // than as a run.
                                        if (stacks[stack].Count == 1)
                                        {
                                            Deselect(false);
                                            selectedCard = stacks[stack].Last();

                                            selectedStack = stack;
                                            selectedStackIndex = -1;
                                            gState = KlondikeGestureState.PressedCard;
                                        }
                                        else
                                        {
                                            Deselect(false);
                                            gState = KlondikeGestureState.PressedStack;
                                            selectedCard = null;
                                            selectedStack = stack;
                                            // The run starts at the first face-up card. It is then
                                            // raised to the deepest index up to the touched card
                                            // from which some other stack could accept the run.
                                            // For example, with 2 face-down cards and a touch on
                                            // index 5, the run starts at 4 if only moving from 4
                                            // is possible. If no start can move, it stays at 2.
                                            selectedStackIndex = stackReveals[stack];
                                            for (int j = stackReveals[stack]; j <= i; j++)
                                            {
                                                for (int y = 0; y < STACKS; y++)
                                                {
                                                    if (y != stack && this.CanMoveMultiStack(
                                                        stack, j, y))
                                                    {
                                                        selectedStackIndex = j;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                                    }
                                }
                            }
                        }
                    }

                    // Double-tap detection works on presses. For example, presses at 1000 ms and
                    // 1300 ms that are 10 pixels apart count as a double tap. A third press at
                    // 1500 ms only clears just_tapped.
                    if (curTouch.State == TouchLocationState.Pressed)
                    {
                        lastDoubleTap = firstTouchPos;
                        firstTouchPos = curPos;

                        if (click_span == TimeSpan.Zero)
                        {
                            click_span = gameTime.TotalGameTime;
                        }
                        else
                        {
                            if (gameTime.TotalGameTime.TotalMilliseconds - click_span.TotalMilliseconds < DOUBLE_TAP_MS
                                && (firstTouchPos - lastDoubleTap).Length() < DOUBLE_TAP_DIST)
                            {
                                if (just_tapped)
                                {
                                    just_tapped = false;
                                }
                                else
                                {
                                    just_released = true;
                                }

                            }
                            else
                            {
                                if(just_tapped)
                                {
                                    just_tapped = false;
                                }
                            }
                            click_span = gameTime.TotalGameTime;
                        }

                        // On a double tap, a dealt card tries every hole and then every stack. A
                        // top card, or a run starting at the top card, tries holes and then other
                        // stacks. A deeper run tries other stacks. With nothing selected, and away
                        // from the deck, everything that can go to the holes is moved there.
                        if (just_released)
                        {
                            if (dealtCardSelected)
                            {
                                for (int i = 0; !doDoubleTapAction && i < HOLES; i++)
                                {
                                    if (this.MoveDeckToHole(i))
                                    {
                                        doDoubleTapAction = true;
                                        DeckCards(true);
                                        dealtCardSelected = false;
                                    }
                                }

                                for (int i = 0; !doDoubleTapAction && i < STACKS; i++)
                                {
                                    if (this.MoveDeckToStack(i))
                                    {
                                        doDoubleTapAction = true;
                                        DeckCards(true);
                                        dealtCardSelected = false;
                                    }
                                }
                            }
                            else
                            {
                                // auto move card to hole
                                if ((gState == KlondikeGestureState.PressedCard ||
                                    (selectedStack != -1 && stacks[selectedStack].Count - 1 == selectedStackIndex)) &&
                                    !holeCardSelected)
                                {
                                    for (int i = 0; !doDoubleTapAction && i < HOLES; i++)
                                    {
                                        if (this.CanMoveStackToHole(selectedStack, i) &&
                                            this.MoveStackToHole(selectedStack, i))
                                        {
                                            doDoubleTapAction = true;
                                        }
                                    }

                                    for (int i = 0; !doDoubleTapAction && i < STACKS; i++)
                                    {
                                        if (selectedStack != i &&
                                            this.CanMoveStackToStack(selectedStack, i) &&
                                            this.MoveStackToStack(selectedStack, i))
                                        {
                                            doDoubleTapAction = true;
                                        }
                                    }
                                }
                                else if ((gState == KlondikeGestureState.PressedCard ||
                                    (selectedStack != -1 && stacks[selectedStack].Count - 1 != selectedStackIndex)) &&
                                    !holeCardSelected)
                                {
                                    for (int i = 0; !doDoubleTapAction && i < STACKS; i++)
                                    {
                                        if (selectedStack != i &&
                                            this.CanMoveMultiStack(selectedStack, selectedStackIndex, i) &&
                                            this.MoveMultiStack(selectedStack, selectedStackIndex, i))
                                        {
                                            doDoubleTapAction = true;
                                        }
                                    }
                                }
                                else if (gState != KlondikeGestureState.PressedDeck)
                                {
                                    doDoubleTapAction = true;
                                    this.AutoMoveStacksToHole();
                                    this.AutoMoveDeckToHole();
                                }
                            }

                            just_tapped = true;

                            // Any double-tap action clears the selection left by the first tap.
                            if (doDoubleTapAction)
                            {
                                Deselect(false);
                            }
                        }
                    }

                    // A touch whose first sighting is already its release drops the selection and
                    // ends handling for the frame.
                    if (curTouch.State == TouchLocationState.Released)
                    {
                        Deselect(false);
                        return;
                    }
                }
                else if (touchCollection.FindById(curTouch.Id, out curTouch))
                {
                    curPos = curTouch.Position + correctedTouchPos;
                    if (curTouch.State == TouchLocationState.Moved)
                    {
                        if (gState == KlondikeGestureState.PressedCard && selectedCard != null)
                        {
                            if ((curPos - firstTouchPos).Length() > DRAG_OFFSET)
                            {
                                gState = KlondikeGestureState.DraggingCard;
                                selectedCard.Dragging = true;
                            }
                        }
                        else if (gState == KlondikeGestureState.PressedStack)
                        {
                            if ((curPos - firstTouchPos).Length() > DRAG_OFFSET)
                            {
                                gState = KlondikeGestureState.DraggingStack;
                                for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                                {
                                    stacks[selectedStack][i].Dragging = true;
                                }
                            }
                        }

                        // A dragged card follows the finger directly. A dragged run keeps its
                        // cards 36 pixels apart below the finger.
                        if (gState == KlondikeGestureState.DraggingStack ||
                            gState == KlondikeGestureState.DraggingCard)
                        {
                            if (gState == KlondikeGestureState.DraggingCard)
                            {
                                selectedCard.RenderPos = curPos;
                                return;
                            }
                            else if (gState == KlondikeGestureState.DraggingStack)
                            {
                                for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                                {
                                    stacks[selectedStack][i].RenderPos = curPos;
                                    stacks[selectedStack][i].RenderPos.Y += CARD_SHORT_DISPLAY_HEIGHT * (i - selectedStackIndex);
                                }
                                return;
                            }
                        }
                    }
                    else if (curTouch.State == TouchLocationState.Released)
                    {
                        // doDoubleTapAction is always false in this branch, so a dropped card
                        // first tries holes and then stacks.
                        if (gState == KlondikeGestureState.DraggingCard)
                        {
                            selectedCard.Dragging = false;

                            // Deck does not need to be dropped, already handled
                            if (!doDoubleTapAction)
                            {
                                //dest is hole (first check cards aligned with holes, then see if hole is ok)
                                float holeDistance = float.PositiveInfinity;
                                int closestHole = 0;
                                for (int holeIndex = 0; holeIndex < HOLES; holeIndex++)
                                {
                                    // The hole's drop box is the card width plus twice
                                    // DROP_TARGET_EXPAND wide and two card heights tall, starting
                                    // half that width left of the hole. Among legal holes, the one
                                    // whose box center is closest wins.
                                    Rectangle holeRect = new Rectangle(HoleLeftMargin + HoleSpacing * holeIndex - (2 * DROP_TARGET_EXPAND + CurrentCardWidth) / 2, HoleTopMargin, CurrentCardWidth + 2 * DROP_TARGET_EXPAND, 2 * CurrentCardHeight);

                                    if (holeRect.Contains((int)curPos.X, (int)curPos.Y))
                                    {
                                        if ((selectedStack != -1 &&
                                            this.CanMoveStackToHole(selectedStack, holeIndex)) || dealtCardSelected)
                                        {
                                            if (DistanceToCenter(holeRect, curPos) < holeDistance)
                                            {
                                                holeDistance = DistanceToCenter(holeRect, curPos);
                                                closestHole = holeIndex;
                                            }
                                        }
                                    }
                                }

                                if (holeDistance < float.PositiveInfinity)
                                {
                                    if (dealtCardSelected &&
                                        this.MoveDeckToHole(closestHole))
                                    {
                                        doDoubleTapAction = true;
                                        DeckCards(true);
                                    }
                                    else if (selectedStack != -1 &&
                                             this.MoveStackToHole(selectedStack, closestHole))
                                    {
                                        doDoubleTapAction = true;
                                    }
                                }
                            }

                            // dest is stack
                            if (!doDoubleTapAction)
                            {
                                float moveDistance = float.PositiveInfinity;
                                int closestStack = 0;
                                // A column qualifies when the card's center x lies between the
                                // column's left edge minus DROP_TARGET_EXPAND and its left edge
                                // plus the card width plus twice DROP_TARGET_EXPAND. The distance
                                // is measured to the column's left edge plus 25 plus half a card
                                // width, and the nearest legal column wins.
                                for (int i = 0; i < STACKS; i++)
                                {
                                    if (curPos.Y > -StackTopMargin &&
                                        curPos.X + CurrentCardWidth / 2 >= StackLeftMargin + StackSpacing * i - DROP_TARGET_EXPAND &&
                                        curPos.X + CurrentCardWidth / 2 <= StackLeftMargin + StackSpacing * i + CurrentCardWidth + 2 * DROP_TARGET_EXPAND)
                                    {
                                        float curMoveDist = System.Math.Abs(curPos.X + CurrentCardWidth / 2 - (2 * (StackLeftMargin + StackSpacing * i) + DROP_TARGET_EXPAND + CurrentCardWidth) / 2);
                                        if (selectedStack != -1 && !doDoubleTapAction &&
                                                this.CanMoveStackToStack(selectedStack, i) ||
                                            (dealtCardSelected && this.CanMoveDeckToStack(i)) ||
                                            (holeCardSelected && this.CanMoveHoleToStack(i, holeSelected)))
                                        {
                                            if (curMoveDist < moveDistance)
                                            {
                                                moveDistance = curMoveDist;
                                                closestStack = i;
                                            }
                                        }
                                    }
                                }
                                if (!float.IsPositiveInfinity(moveDistance))
                                {
                                    if (dealtCardSelected &&
                                        this.MoveDeckToStack(closestStack))
                                    {
                                        doDoubleTapAction = true;
                                        DeckCards(true);
                                    }
                                    else if (holeCardSelected &&
                                             this.MoveHoleToStack(closestStack, holeSelected))
                                    {
                                        doDoubleTapAction = true;
                                        holeSelected = -1;
                                    }
                                    else if (selectedStack != -1 && !doDoubleTapAction &&
                                             this.MoveStackToStack(selectedStack, closestStack))
                                    {
                                        doDoubleTapAction = true;
                                    }
                                }
                            }
                            // Whether or not the drop moved anything, the dealt and hole selection
                            // flags are cleared before Deselect, and the dragged card returns to
                            // its pile on the next layout.
                            if (dealtCardSelected)
                            {
                                dealtCardSelected = false;
                            }
                            else if (holeCardSelected)
                            {
                                holeCardSelected = false;
                                holeSelected = -1;
                            }
                            Deselect(false);
                        }
                        else if (gState == KlondikeGestureState.DraggingStack)
                        {
                            // A dropped run stops dragging before the target search. A column
                            // qualifies only if CanMoveMultiStack allows the run from
                            // selectedStackIndex, and the run start is never changed.
                            for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                            {
                                stacks[selectedStack][i].Dragging = false;
                            }

                            // dest is stack
                            if (!doDoubleTapAction)
                            {
                                float moveDistance = float.PositiveInfinity;
                                int closestStack = 0;
                                int closestStackIndex = selectedStackIndex;

                                for (int i = 0; i < STACKS; i++)
                                {
                                    if (curPos.Y > -StackTopMargin &&
                                        curPos.X + CurrentCardWidth / 2 >= StackLeftMargin + StackSpacing * i - DROP_TARGET_EXPAND &&
                                        curPos.X + CurrentCardWidth / 2 <= StackLeftMargin + StackSpacing * i + CurrentCardWidth + 2 * DROP_TARGET_EXPAND &&
                                        this.CanMoveMultiStack(selectedStack, selectedStackIndex, i))
                                    {
                                        float curMoveDist = System.Math.Abs(curPos.X + CurrentCardWidth / 2 - (2 * (StackLeftMargin + StackSpacing * i) + DROP_TARGET_EXPAND + CurrentCardWidth) / 2);
                                        if (curMoveDist < moveDistance)
                                        {
                                            moveDistance = curMoveDist;
                                            closestStack = i;
                                            closestStackIndex = selectedStackIndex;
                                        }
                                    }
                                }

                                if (!float.IsPositiveInfinity(moveDistance) &&
                                    this.MoveMultiStack(selectedStack, closestStackIndex, closestStack))
                                {
                                    doDoubleTapAction = true;
                                }
                            }

                            if (doDoubleTapAction)
                            {
                                saladGame.SoundsEngine.PlaySoundEffect("sounds/cardsit");
                            }

                            Deselect(false);
                        }
                        else if (gState == KlondikeGestureState.PressingButton)
                        {
                            if (isSelected)
                                this.ButtonSelected(buttonSelected);
                            isSelected = false;
                            buttonSelected = -1;
                        }
                        // Any release of the followed touch ends the gesture, so the next press is
                        // hit-tested again.
                        gState = KlondikeGestureState.Inactive;
                        return;
                    }
                }
            }
            else
            {
                // With no touches at all the gesture resets, even if a release was never seen.
                gState = KlondikeGestureState.Inactive;
            }
        }


        /// <summary>
        /// Check if the board has a winning configuration.
        /// </summary>
        private void UpdateWinningConditions(GameTime gameTime)
        {
            // After a win, once no card is still moving, the clock stops and the stats are
            // recorded if they have not been yet. Vegas scoring adds FinalScore to VegasTotal;
            // other modes count a win for the current draw mode and may raise the high score. The
            // cards are laid out and the win animation starts.
            if (this.GameWon && this.GameInProgress)
            {
                if (!this.allCards.Any(card => card.Marked) && !playWinAnim)
                {
                    this.keepingTime = false;


                    if (this.trackedGameWin == false)
                    {
                        if (Salad.AppSettingsManager.AppSettings.KlondikeScoring == Salad.KlondikeScoringMode.VegasScoring)
                        {
                            Salad.AppSettingsManager.AppSettings.VegasTotal += this.FinalScore;
                        }
                        else
                        {
                            if (Salad.AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.OneCard)
                            {
                                Salad.AppSettingsManager.AppSettings.KlondikeOneDrawGamesWon++;
                            }
                            else
                            {
                                Salad.AppSettingsManager.AppSettings.KlondikeThreeDrawGamesWon++;
                            }
                            if (this.FinalScore > Salad.AppSettingsManager.AppSettings.KlondikeHighScore)
                            {
                                Salad.AppSettingsManager.AppSettings.KlondikeHighScore = this.FinalScore;
                            }
                        }
                        this.trackedGameWin = true;
                    }

                    this.UpdateCards(gameTime);
                    this.playWinAnim = true;
                    winAnimCard = 0;
                    nextWinAnimEvent = gameTime.TotalGameTime;
                }
            }
            // While a game runs and no card is moving, a board that game_over() accepts is
            // completed by DoAutoMoves. The stats are recorded here too, and trackedGameWin keeps
            // a game from being counted twice across frames or across both branches.
            if (GameInProgress)
            {
                if (!this.allCards.Any(card => card.Marked) && this.game_over())
                {
                    UpdateCards(gameTime);
                    DoAutoMoves();
                    
                    if (this.trackedGameWin == false)
                    {
                        if(Salad.AppSettingsManager.AppSettings.KlondikeScoring == Salad.KlondikeScoringMode.VegasScoring)
                        {
                            Salad.AppSettingsManager.AppSettings.VegasTotal += this.FinalScore;
                        }
                        else
                        {
                        if (Salad.AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.OneCard)
                        {
                            Salad.AppSettingsManager.AppSettings.KlondikeOneDrawGamesWon++;
                        }
                        else
                        {
                            Salad.AppSettingsManager.AppSettings.KlondikeThreeDrawGamesWon++;
                        }
                        if (this.FinalScore > Salad.AppSettingsManager.AppSettings.KlondikeHighScore)
                            {
                                Salad.AppSettingsManager.AppSettings.KlondikeHighScore = this.FinalScore;
                            }
                        }
                        
                        this.trackedGameWin = true;
                    }
                }
            }
        }

        /// <summary>
        /// Dealing from the deck starts the clock. The selection is cleared both before and after
        /// the base call, and playDeckingAnim makes the next layout draw the moved cards on top.
        /// </summary>
        public override void DeckCards(bool dropped)
        {
            keepingTime = true;
            Deselect(false);
            base.DeckCards(dropped);
            selectedCard = null;
            selectedStack = -1;
            selectedStackIndex = -1;
            dealtCardSelected = false;
            playDeckingAnim = true;
        }



        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            // SaveContext and RestoreContext wrap the whole drawing, so the landscape-left
            // translation applies only to this screen's drawing.
            this.batch.SaveContext();
            if (this.DrawMode == this.landscapeDraw && GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.LandscapeLeft)
            {
                this.batch.TranslateContext(new Vector2(SolitaireGame.APP_BAR_WIDTH, 0));
            }

            #region Draw Card Decks and holes
            // An empty deck shows a used-up marker when Vegas decks are exhausted and a redeal
            // marker otherwise. It pulses while the hint points at the deck.
            if (deckPile.Count == 0)
            {
                float scale = 1f;

                if (this.showHint && this.hintSourceX == DECK_HINT_CONST)
                {
                    // The pulse scale is |sin(t * 1.5π)| * 0.2 + 1, which moves between 1 and 1.2
                    // and repeats every two thirds of a second. For example, t = 1/3 s gives 1.2.
                    scale = (float)(System.Math.Abs(System.Math.Sin(this.hintTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1f);
                }

                if (Salad.AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.VegasScoring && vegasDecks >= MAX_VEGAS_DECKS)
                {
                    Texture2D emptyDeck = AssetHelper.GetTexture("deckover");
                    batch.Draw(emptyDeck, DeckPos + new Vector2(emptyDeck.Width / 2, emptyDeck.Height / 2), null, Color.White, 0f, new Vector2(emptyDeck.Width / 2, emptyDeck.Height / 2), scale, SpriteEffects.None, 1.0f);

                }
                else
                {
                    Texture2D restartDeck = AssetHelper.GetTexture("deckrestart");
                    batch.Draw(restartDeck, DeckPos + new Vector2(restartDeck.Width / 2, restartDeck.Height / 2), null, Color.White, 0f, new Vector2(restartDeck.Width / 2, restartDeck.Height / 2), scale, SpriteEffects.None, 1.0f);
                }
            }


            Texture2D holeBorder;
            if (this.DrawMode == this.portraitDraw)
            {
                holeBorder = AssetHelper.GetTexture("themes/holeborder62");
            }
            else
            {
                holeBorder = AssetHelper.GetTexture("themes/holeborder54");
            }
            for (int i = 0; i < HOLES; i++)
            {
                Vector2 pos = new Vector2(this.HoleLeftMargin + i * this.HoleSpacing, this.HoleTopMargin);

                float scale = 1f;
                // An empty hole's border pulses while it is the hint's destination hole.
                if (this.showHint && this.hintDestX == HOLE_HINT_CONST && this.holes[this.hintDestY].Count == 0 && i == this.hintDestY)
                {
                    scale = (float)(System.Math.Abs(System.Math.Sin(this.hintTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1f);
                }
                
                // Each border texture is a strip of four theme frames, and the source rectangle
                // picks frame BackgroundTheme. For example, theme 2 starts at x = 2 * (Width / 4).
                // The origin is the frame's center, and the position is offset by the same amount,
                // so at scale 1 the frame's top-left lands on pos and the pulse grows from the
                // center.
                batch.Draw(holeBorder, pos + new Vector2(holeBorder.Width / 8, holeBorder.Height / 2), new Rectangle(Salad.AppSettingsManager.AppSettings.BackgroundTheme * (holeBorder.Width / 4), 0, holeBorder.Width / 4, holeBorder.Height), Color.White, 0f, new Vector2(holeBorder.Width / 8, holeBorder.Height / 2), scale, SpriteEffects.None, 1.0f);
            }
            Texture2D stackBorder;
            if (this.DrawMode == this.portraitDraw)
            {
                stackBorder = AssetHelper.GetTexture("themes/stackborder62");
            }
            else
            {
                stackBorder = AssetHelper.GetTexture("themes/stackborder71");
            }
            for (int i = 0; i < STACKS; i++)
            {
                Vector2 pos = new Vector2(this.StackLeftMargin + this.StackSpacing * i, this.StackTopMargin);
                float scale = 1f;
                // A stack border pulses when the hint targets that column and hintDestY is
                // negative, meaning the column is empty.
                if (this.showHint && this.hintDestX != HOLE_HINT_CONST && this.hintDestY < 0 && i == this.hintDestX)
                {
                    scale = (float)(System.Math.Abs(System.Math.Sin(this.hintTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1f);
                }
                batch.Draw(stackBorder, pos + new Vector2(stackBorder.Width / 8, stackBorder.Height / 2), new Rectangle(Salad.AppSettingsManager.AppSettings.BackgroundTheme * (stackBorder.Width / 4), 0, stackBorder.Width / 4, stackBorder.Height), Color.White, 0f, new Vector2(stackBorder.Width / 8, stackBorder.Height / 2), scale, SpriteEffects.None, 1.0f);
            }

            // In three-card mode the dealt-pile frame uses the three-card texture. In one-card
            // mode it reuses the stack border loaded above.
            if (Salad.AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.ThreeCard)
            {
                if (this.DrawMode == this.portraitDraw)
                {
                    stackBorder = AssetHelper.GetTexture("themes/threecard62");
                }
                else
                {
                    stackBorder = AssetHelper.GetTexture("themes/threecard71");
                }
            }
            batch.Draw(stackBorder, Salad.AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.OneCard ? this.DealtPilePos : this.ThreeCardDealtPilePos, new Rectangle(Salad.AppSettingsManager.AppSettings.BackgroundTheme * (stackBorder.Width / 4), 0, stackBorder.Width / 4, stackBorder.Height), Color.White);
            #endregion
            #region Draw Unmarked Cards
            // Unmarked cards are drawn first and marked, dragged or glowing ones after them, so
            // moving and highlighted cards appear on top. Nothing is drawn while the screen
            // transitions during the win animation, and during the deal animation in a transition
            // only the deck is drawn.
            if (GameInProgress)
            {
                if (!(saladGame.IsTransitioning == true && playWinAnim == true))
                {
                    if (!playDealAnim || saladGame.IsTransitioning == false)
                    {
                        foreach (Card card in allCards)
                        {
                            if (!card.Marked && !card.Dragging && !card.Glowing)
                            {
                                card.Draw(batch);
                            }
                        }
                    }
                    else
                    {
                        for (int deckCard = 0; deckCard < deckPile.Count; deckCard++)
                        {
                            deckPile[deckCard].Draw(batch);
                        }
                    }
                }
            }
            #endregion

            #region Draw Marked Cards
            if (GameInProgress)
            {
                if (!(saladGame.IsTransitioning == true && playWinAnim == true))
                {
                    if (!playDealAnim || saladGame.IsTransitioning == false)
                    {
                        foreach (Card card in allCards)
                        {
                            if (card.Marked || card.Dragging || card.Glowing)
                            {
                                card.Draw(batch);
                            }
                        }
                    }
                }
            }
            #endregion
            this.DrawAllButtons();

            #region Draw Score and Time
            // Time and score appear only when a scoring mode is set. The portrait and landscape
            // layouts differ in background image, positions, justification and text width.
            if (Salad.AppSettingsManager.AppSettings.KlondikeScoring != KlondikeScoringMode.NoScoring)
            {
                int minutes = (int)elapsedTime.TotalMinutes;
                int seconds = elapsedTime.Seconds;
                // Shows whole minutes:seconds with seconds zero-padded, e.g. 3 min 7 s gives "3:07"
                // and 1 h 0 min 5 s gives "60:05".
                string time = minutes + ":" + seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                Vector2 scorePos = new Vector2();
                Vector2 timePos = new Vector2();
                FontMode mode = FontMode.LeftJustify;
                int width = 0;
                if (this.DrawMode == this.portraitDraw)
                {
                    batch.Draw(AssetHelper.GetTexture("scoring/scoretimelarge"), new Vector2(30, 600), Color.White);
                    timePos.X = 80;
                    timePos.Y = 604;
                    scorePos.X = 406;
                    scorePos.Y = 604;
                    mode = FontMode.RightJustify;
                    width = LARGE_INFO_WIDTH;
                }
                else
                {
                    batch.Draw(AssetHelper.GetTexture("scoring/scoretimesmall"), new Vector2(16, 116), Color.White);
                    timePos.X = 50;
                    timePos.Y = 118;
                    scorePos.X = 50;
                    scorePos.Y = 145;
                    width = INFO_WIDTH;
                }
                batch.DrawFittedString(time, timePos, FontMode.LeftJustify, width, Color.Black, AssetHelper.GetFont("fonts/Consolas22"), AssetHelper.GetFont("fonts/Consolas16"), AssetHelper.GetFont("fonts/Consolas12"));
                string scoreString = "";
                // Standard scoring shows the plain number. Otherwise the score is shown in dollars
                // with negatives in parentheses: -52 shows as "($52)" and 30 as "$30".
                if (Salad.AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.StandardScoring)
                {
                    scoreString = FinalScore.ToString();
                }
                else
                {
                    if (FinalScore < 0)
                        scoreString = "($" + -FinalScore + ")";
                    else
                        scoreString = "$" + FinalScore;
                }
                batch.DrawFittedString(scoreString, scorePos, mode, width, Color.Black, AssetHelper.GetFont("fonts/Consolas22"), AssetHelper.GetFont("fonts/Consolas16"), AssetHelper.GetFont("fonts/Consolas12"));
            }
            this.batch.RestoreContext();
            #endregion
        }

        public override void SaveSettings(Dictionary<string, object> dict)
        {
            base.SaveSettings(dict);
            // The clock is stored in ticks. LoadSettings reads this key back with a cast to long,
            // so it must be present in the dictionary.
            dict["elapsedTimeTicks"] = elapsedTime.Ticks;
        }

        public override void LoadSettings(Dictionary<string, object> dict)
        {
            base.LoadSettings(dict);
            elapsedTime = TimeSpan.FromTicks((long)dict["elapsedTimeTicks"]);
        }
    }
}
