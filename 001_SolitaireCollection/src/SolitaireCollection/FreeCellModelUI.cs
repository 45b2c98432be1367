/*
 * Draws and drives a touch-controlled FreeCell board on top of the FreeCellModel rules, in
 * portrait or landscape. Each Update frame manages the advert, turns touches into selections,
 * drags, taps and double taps that call the model's CanMove and Move methods, advances the hint
 * timer, and then either lays every card out at its slot or steps the win animation. Selection
 * lives in selectedCard, selectedStack and selectedStackIndex; UpdateCards reads them to darken
 * cards, and the release and tap handlers read them to pick a move. Draw paints slot borders, then
 * cards in allCards order with moving or dragged cards last, then the stack error overlay.
 */
#region Using clauses

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Salad;

#endregion

namespace SolitaireCollection
{
    /// <summary>
    /// Extends FreeCellModel with layout, input and animation. All positions are in the draw mode's
    /// base coordinates. A slot's x is Spacing + (Spacing + CurrentCardWidth) * slot: free cells
    /// take slots from 0 and foundations continue after them in the top row at y 4, while columns
    /// use the same formula starting at y STACK_TOP_MARGIN.
    /// </summary>
    public class FreeCellModelUI : FreeCellModel
    {
        /// <summary>
        /// Compared by reference against DrawMode to choose card size, spacing, the column height
        /// budget and ad placement; portraitDraw selects the narrow layout.
        /// </summary>
        public Salad.DrawMode landscapeDraw = new Salad.DrawMode(800, 480);
        public Salad.DrawMode portraitDraw = new Salad.DrawMode(480, 800);
        /// <summary>
        /// Distance in pixels a held finger must travel from firstTouchPos before a press turns
        /// into a drag.
        /// </summary>
        private const int DRAG_OFFSET = 25;
        /// <summary>
        /// Full vertical step between overlapping cards in a column, before getDispHeight squeezes
        /// long columns.
        /// </summary>
        private const int CARD_DISPLAY_HEIGHT = 25;
        private const int DISPLAY_SIZE_OFFSET = -300;
        private const int FORCE_SCROLL_DELTA = 10;
        /// <summary>
        /// Drop targets on release are widened by this many pixels: free cell and foundation
        /// rectangles grow by it on both sides, columns by it on the left and by twice it on the
        /// right.
        /// </summary>
        private const int DROP_TARGET_EXPAND = 40;
        /// <summary>
        /// Y of the first card in each column; layout, tap hit tests, the empty column tap region
        /// and border drawing all use it, so drawn and touched positions agree.
        /// </summary>
        private const int STACK_TOP_MARGIN = 116;
        private const int AD_OFFSET = 116;
        private const int AD_MIN_HEIGHT = 300;
        private const int BACK_BUTTON = 0;
        private const int MENU_BUTTON = 1;
        private const int HOLE_BORDER_LEFT_MARGIN = 22;
        private const int HOLE_BORDER_TOP_MARGIN = 15;
        /// <summary>
        /// The stack error overlay shows for STACK_ERROR_DISPLAY_MS in total and fades out over its
        /// last STACK_ERROR_FADE_MS, so it stays at full brightness for 1500 ms.
        /// </summary>
        private const int STACK_ERROR_DISPLAY_MS = 2000;
        private const int STACK_ERROR_FADE_MS = 500;
        /// <summary>
        /// Two presses count as a double tap when they start less than DOUBLE_TAP_MS apart and
        /// within DOUBLE_TAP_DIST pixels of each other.
        /// </summary>
        private const int DOUBLE_TAP_MS = 500;
        private const int DOUBLE_TAP_DIST = 42;
        /// <summary>
        /// Id of the touch being followed. While a press or drag is active, only that touch is
        /// read, so extra fingers are ignored.
        /// </summary>
        private int touchId = -1;
        /// <summary>
        /// Gesture state machine: Inactive until a press lands, PressedCard or PressedStack while
        /// held, DraggingCard or DraggingStack once the finger moves past DRAG_OFFSET, and back to
        /// Inactive on release or when no touches remain.
        /// </summary>
        private FreeCellGestureState gState = FreeCellGestureState.Inactive;
        /// <summary>
        /// Selection is encoded across three fields. A card with selectedStack -1 is in a free
        /// cell. A card with selectedStack set is that column's top card, and selectedStackIndex
        /// stays -1. A null card with selectedStack set is a run from selectedStackIndex to the
        /// column's end.
        /// </summary>
        private int selectedStack = -1;
        private int selectedStackIndex = -1;
        /// <summary>
        /// Game time of the last press, used to time double taps; TimeSpan.Zero means no press has
        /// been seen yet.
        /// </summary>
        private TimeSpan click_span;

        private bool playWinAnim = false;
        /// <summary>
        /// Count of cards already launched in the win animation; reaching 52 ends it.
        /// </summary>
        private int winAnimCard;
        private TimeSpan nextWinAnimEvent;
        /// <summary>
        /// Per-card velocity, in pixels per frame, for launched cards; a card absent from the map
        /// keeps its position.
        /// </summary>
        private Dictionary<Card, Vector2> winAnimVels;
        /// <summary>
        /// True from Deal until no column card is Marked any more; while it is true, column cards
        /// stay face down until they are unmarked.
        /// </summary>
        private bool playDealAnim;
        /// <summary>
        /// Hint state. The source and destination coordinates are the pairs returned by GetHint,
        /// and KillHint resets them to NO_HINT_CONST. hintTime accumulates elapsed time, and the
        /// hint ends once it passes HINT_TIME.
        /// </summary>
        public bool showHint = false;
        public int hintSourceX;
        public int hintSourceY;
        public int hintDestX;
        public int hintDestY;
        public TimeSpan hintTime;
        private static TimeSpan HINT_TIME = TimeSpan.FromMilliseconds(2000.0);
        /// <summary>
        /// Set by an illegal run drop or tap. Draw shows the stackerror overlay from
        /// stackErrorStartTime, and the flag clears after STACK_ERROR_DISPLAY_MS or on the next
        /// press.
        /// </summary>
        private bool displayingStackError;
        private TimeSpan stackErrorStartTime;

        private Card selectedCard;
        private ApplicationBar appBar;
        private FreeCellNewGame newGameDialog;
        private ThemeDialog themeDialog;
        private InstructionsDialog instructionsDialog;
        private StatisticsDialog statsDialog;
        private RestartDialog restartDialog;

        /// <summary>
        /// Set after a double tap is handled, so the next close, quick press is not treated as a
        /// further double tap.
        /// </summary>
        private bool just_tapped = false;
        /// <summary>
        /// Position of the press before the current one; it is compared with firstTouchPos for the
        /// double tap distance test.
        /// </summary>
        private Vector2 lastDoubleTap;
        private Vector2 firstTouchPos;
        /// <summary>
        /// Keeps FreeCellGamesWon from counting one win twice; Deal resets it.
        /// </summary>
        private bool trackedGameWin = false;

        /// <summary>
        /// Portrait uses the smaller card size so that the columns fit the narrow width.
        /// </summary>
        private CardSize CurrentCardSize
        {
            get
            {
                if (this.DrawMode == portraitDraw)
                    return CardSize.Small54;
                return CardSize.Medium62;
            }
        }

        public int CurrentCardWidth
        {
            get { return Card.GetCardWidth(CurrentCardSize); }
        }

        public int CurrentCardHeight
        {
            get { return Card.GetCardHeight(CurrentCardSize); }
        }

        /// <summary>
        /// Shares the width left over after all column cards among NUM_STACKS + 1 equal gaps, one
        /// before each column and one after the last; landscape first removes
        /// SolitaireGame.APP_BAR_WIDTH. Integer division drops the remainder, so any leftover
        /// pixels fall at the right edge.
        /// </summary>
        private int Spacing
        {
            get
            {
                if (this.DrawMode == portraitDraw)
                    return (DrawMode.BaseWidth - CurrentCardWidth * NUM_STACKS) / (NUM_STACKS + 1);
                return (DrawMode.BaseWidth - SolitaireGame.APP_BAR_WIDTH - CurrentCardWidth * NUM_STACKS) / (NUM_STACKS + 1);
            }
        }

        private static Random rand = new Random();

        /// <summary>
        /// Pixel budget for one column's height; getDispHeight tightens the card step once the card
        /// count times CARD_DISPLAY_HEIGHT exceeds it.
        /// </summary>
        private int MAX_STACK_HEIGHT
        {
            get
            {
                if (this.DrawMode == portraitDraw)
                    return 550; 
                else
                    return 340;
            }
        }

        public FreeCellModelUI(Salad.SaladGame game)
            : base(game)
        {            
        }

        /// <summary>
        /// Registers both layouts with no on-screen buttons and lays out whatever cards the model
        /// already holds. It then creates the five dialogs as registered children; the app bar
        /// handlers test ActiveChild to ignore presses while one of them is active.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            InitializeDrawMode(portraitDraw, new Salad.GameButton[0]);
            InitializeDrawMode(landscapeDraw, new Salad.GameButton[0]);

            UpdateCards(null);

            this.newGameDialog = new FreeCellNewGame(this.saladGame);
            RegisterChild(this.newGameDialog);
            this.themeDialog = new ThemeDialog(this.saladGame);
            RegisterChild(this.themeDialog);
            this.instructionsDialog = new InstructionsDialog(this.saladGame);
            RegisterChild(this.instructionsDialog);
            this.statsDialog = new StatisticsDialog(this.saladGame);
            RegisterChild(this.statsDialog);
            this.restartDialog = new RestartDialog(this.saladGame);
            RegisterChild(restartDialog);
        }

        internal override void OnBackButton()
        {
            saladGame.StartTransition("mainMenu");
        }

        #region Menu handling

        /// <summary>
        /// Builds a fresh app bar each time the screen becomes visible. RemoveAppBar runs first so
        /// the old bar is detached before the new one replaces it. Four icon buttons carry the game
        /// actions, and the overflow menu opens the theme, statistics and help dialogs.
        /// </summary>
        private void SetupAppBar()
        {
            RemoveAppBar();
            appBar = new ApplicationBar();
            appBar.Mode = ApplicationBarMode.Default;
            appBar.Opacity = 0.999f; // I'm so sorry...
            appBar.IsVisible = true;
            appBar.IsMenuEnabled = true;

            var undoBtn = new ApplicationBarIconButton();
            undoBtn.IconUri = new Uri("/Icons/undo.png", UriKind.Relative);
            undoBtn.Text = "Undo";
            undoBtn.Click += undoButton_Click;
            appBar.Buttons.Add(undoBtn);

            var hintBtn = new ApplicationBarIconButton();
            hintBtn.IconUri = new Uri("/Icons/hint.png", UriKind.Relative);
            hintBtn.Text = "Hint";
            hintBtn.Click += new EventHandler(hintButton_Click);
            appBar.Buttons.Add(hintBtn);

            var newGameBtn = new ApplicationBarIconButton();
            newGameBtn.IconUri = new Uri("/Icons/new.png", UriKind.Relative);
            newGameBtn.Text = "New Game";
            newGameBtn.Click += newButton_Click;
            appBar.Buttons.Add(newGameBtn);

            var restartBtn = new ApplicationBarIconButton();
            restartBtn.IconUri = new Uri("/Icons/restart.png", UriKind.Relative);
            restartBtn.Text = "Restart";
            restartBtn.Click += restartButton_Click;
            appBar.Buttons.Add(restartBtn);

            var themeMenu = new ApplicationBarMenuItem();
            themeMenu.Text = "theme settings";
            themeMenu.Click += themeMenu_Click;
            appBar.MenuItems.Add(themeMenu);

            var statsMenu = new ApplicationBarMenuItem();
            statsMenu.Text = "statistics";
            statsMenu.Click += statsMenu_Click;
            appBar.MenuItems.Add(statsMenu);

            var helpMenu = new ApplicationBarMenuItem();
            helpMenu.Text = "how to play";
            helpMenu.Click += helpButton_Click;
            appBar.MenuItems.Add(helpMenu);

            GamePage.Current.ApplicationBar = appBar;
        }

        /// <summary>
        /// Each dialog handler hides the advert before its dialog fades in. OnResize and Update
        /// keep the ad hidden for as long as any dialog stays visible.
        /// </summary>
        private void helpButton_Click(object sender, System.EventArgs e)
        {
            if (GamePage.Current != null)
                GamePage.Current.HideAd();
            this.instructionsDialog.SetGameIndex(InstructionsDialog.FREECELL_INDEX);
            this.instructionsDialog.ChildFadeIn();
        }

        private void themeMenu_Click(object sender, System.EventArgs e)
        {
            if (GamePage.Current != null)
                GamePage.Current.HideAd();
            this.themeDialog.ChildFadeIn();
        }

        private void statsMenu_Click(object sender, System.EventArgs e)
        {
            if (GamePage.Current != null)
                GamePage.Current.HideAd();
            this.statsDialog.CurrentGame = CurrentGame.FreeCell;
            this.statsDialog.ChildFadeIn();
        }

        /// <summary>
        /// Ignored while a child dialog is active, so the new game dialog is not opened over
        /// another one.
        /// </summary>
        private void newButton_Click(object sender, System.EventArgs e)
        {
            if (this.ActiveChild != null)
                return;
            if (GamePage.Current != null)
                GamePage.Current.HideAd();
            this.newGameDialog.ChildFadeIn();
        }

        // Custom Appbar Buttons.
        private void hintButton_Click(object sender, System.EventArgs e)
        {
            // A new hint is fetched only when hintSourceX is NO_HINT_CONST, which KillHint sets.
            // Pressing again during a live hint keeps the same target instead of picking a
            // different one.
            if (this.ActiveChild == null && HasHint(this.playWinAnim))
            {
                this.showHint = true;
                if (this.hintSourceX == NO_HINT_CONST)
                {
                    // GetHint packs the move as ((sourceX, sourceY), (destX, destY)). sourceX is a
                    // column index or FREE_CELL_HINT_CONST, and destX is a column index,
                    // FREE_CELL_HINT_CONST or HOLE_HINT_CONST, which is how UpdateHintInfo and
                    // Draw read them.
                    KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>> hint = this.GetHint();
                    this.hintSourceX = hint.Key.Key;
                    this.hintSourceY = hint.Key.Value;
                    this.hintDestX = hint.Value.Key;
                    this.hintDestY = hint.Value.Value;
                }
            }
            else if (!HasHint(this.playWinAnim))
                saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
        }

        private void undoButton_Click(object sender, System.EventArgs e)
        {
            if (this.ActiveChild != null)
                return;
            // A successful undo clears the hint, because it described the previous position; with
            // nothing to undo, the no-hint sound serves as the refusal cue. Either way, auto moves
            // pause until the player's next successful move, which UpdateUserInput detects through
            // moveMade, so DoAutoMoves does not act on the restored position first.
            if (Undo())
            {
                KillHint();
                saladGame.SoundsEngine.PlaySoundEffect("sounds/undo");
            }
            else
            {
                saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
            }
            this.PauseAutoMove = true;
            Deselect(false);
        }

        private void restartButton_Click(object sender, System.EventArgs e)
        {
            if (this.ActiveChild != null)
                return;
            // Restart is offered only after at least one undoable move and never during the deal
            // or win animation; otherwise the refusal sound plays and no dialog opens.
            if (!this.CanUndo() || this.playWinAnim || this.playDealAnim)
            {
                saladGame.SoundsEngine.PlaySoundEffect("sounds/nohint");
                return;
            }
            if (GamePage.Current != null)
                GamePage.Current.HideAd();
            this.restartDialog.CurGame = CurrentGame.FreeCell;
            this.restartDialog.ChildPopIn();
        }

        /// <summary>
        /// After a successful base restart, drops the hint, pauses auto moves until the player's
        /// next successful move and clears the selection. A refused restart leaves all UI state
        /// untouched.
        /// </summary>
        public override bool Restart()
        {
            if (!base.Restart())
                return false;
            KillHint();
            this.PauseAutoMove = true;
            Deselect(false);
            return true;
        }
        #endregion

        /// <summary>
        /// Only detaches a bar that this class installed; after the first call, appBar is null and
        /// repeated calls do nothing.
        /// </summary>
        private void RemoveAppBar()
        {
            if (appBar != null)
            {
                GamePage.Current.ApplicationBar = null;
                appBar = null;
            }
        }

        #region Overriden SaladComponent display methods

        /// <summary>
        /// Becoming visible rebuilds the app bar and calls UpdateDisplayAfterLoad, which snaps the
        /// cards to their slots when a game is in progress.
        /// </summary>
        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
            if (Visible)
            {
                SetupAppBar();
                UpdateDisplayAfterLoad();
            }
        }

        /// <summary>
        /// After a size or orientation change, the ad either stays hidden behind an open dialog or
        /// moves to the new layout's ad rectangle; during a screen transition it is left alone.
        /// </summary>
        public override void OnResize()
        {
            base.OnResize();
            if (newGameDialog.Visible || themeDialog.Visible ||
                instructionsDialog.Visible || restartDialog.Visible ||
                statsDialog.Visible)
            {
                if (GamePage.Current != null)
                    GamePage.Current.HideAd();
            }
            else if (!saladGame.IsTransitioning)
                SetupAdvertising();
        }

        /// <summary>
        /// Re-enabling after a won game stops the win animation and marks the game finished, so the
        /// next Update opens the new game dialog. Re-enabling also clears any hint and restores the
        /// ad for a game in progress. Disabling removes the app bar and hides the ad.
        /// </summary>
        protected override void OnEnabledChanged(object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);
            if (Enabled)
            {
                if (GameWon)
                {
                    playWinAnim = false;
                    GameInProgress = false;
                }
                KillHint();
                if (GameInProgress)
                    SetupAdvertising();
            }
            else
            {
                RemoveAppBar();
                if (GamePage.Current != null)
                    GamePage.Current.HideAd();
            }
        }

        /// <summary>
        /// Places an 80 pixel high strip at the bottom of the board: at y 648 in portrait and at y
        /// 400 in landscape. In landscape it is shifted right by SolitaireGame.APP_BAR_WIDTH when
        /// the page is LandscapeRight, matching the board translation that Draw applies in that
        /// orientation.
        /// </summary>
        private void SetupAdvertising()
        {
            if (GamePage.Current == null)
                return;
            if (DrawMode == portraitDraw)
                GamePage.Current.ShowAd(new Rectangle(0, 648, 480, 80));
            else if (GamePage.Current.Orientation == PageOrientation.LandscapeRight)
                GamePage.Current.ShowAd(new Rectangle(SolitaireGame.APP_BAR_WIDTH, 400, 480, 80));
            else
                GamePage.Current.ShowAd(new Rectangle(0, 400, 480, 80));
        }

        /// <summary>
        /// After the model deals, every card is hidden, Marked and placed at one pile point. In
        /// portrait the point is centred horizontally and 180 pixels above the bottom; in landscape
        /// it is three card widths in from the right edge, on the bottom. UpdateCards then gives
        /// each card its column slot and reveals it once it is no longer Marked, and playDealAnim
        /// ends when no column card is Marked.
        /// </summary>
        public override void Deal(int game)
        {
            base.Deal(game);
            playDealAnim = true;
            foreach (Card c in allCards)
            {
                c.Revealed = false;
                c.Marked = true;
                c.Size = CurrentCardSize;
                if (DrawMode == portraitDraw)
                    c.RenderPos = new Vector2((DrawMode.BaseWidth - CurrentCardWidth) / 2, DrawMode.BaseHeight - CurrentCardHeight - 180);
                else
                    c.RenderPos = new Vector2(DrawMode.BaseWidth - CurrentCardWidth * 3, DrawMode.BaseHeight - CurrentCardHeight);
            }
            Deselect(false);
            playWinAnim = false;
            trackedGameWin = false;
            KillHint();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // With no game running, each frame hides the ad and fades in the new game dialog, and
            // nothing else updates.
            if (!GameInProgress)
            {
                GamePage.Current.HideAd();
                this.newGameDialog.ChildFadeIn();
                return;
            }

            // In landscape, a long column can reach into the bottom 80 pixels, the same strip
            // SetupAdvertising uses. Checking each column's last card keeps the ad hidden while
            // any card would sit under it.
            bool stackUnderAd = false;
            if (DrawMode == landscapeDraw)
            {
                for (int i = 0; i < stacks.Length; i++)
                {
                    if (stacks[i].Count > 0 && stacks[i].Last().RenderPos.Y + CurrentCardHeight > DrawMode.BaseHeight - 80)
                    {
                        stackUnderAd = true;
                        break;
                    }
                }
            }

            // The ad is shown only when it is not already visible and nothing competes for the
            // screen: no card under it, no paused auto move, no transition and no dialog. The
            // second branch hides it for a dialog or a covered card; a paused auto move on its own
            // leaves the ad as it is.
            if (!GamePage.Current.AdVisible && !stackUnderAd && !PauseAutoMove && !saladGame.IsTransitioning &&
                !newGameDialog.Visible && !themeDialog.Visible && !instructionsDialog.Visible && !restartDialog.Visible &&
                !statsDialog.Visible)
                SetupAdvertising();
            else if (newGameDialog.Visible || themeDialog.Visible || instructionsDialog.Visible || restartDialog.Visible ||
                statsDialog.Visible || stackUnderAd)
            {
                if(GamePage.Current != null && GamePage.Current.AdVisible)
                    GamePage.Current.HideAd();
            }

            UpdateUserInput(gameTime);
            UpdateHintInfo(gameTime);

            if (playWinAnim)
            {
                UpdateWinAnim(gameTime);
            }
            else
            {
                UpdateCards(gameTime);
            }
        }

        /// <summary>
        /// Launches one foundation card at a time, each after a random delay, and moves every
        /// launched card each frame under simple gravity with a damped bounce on the floor. The
        /// velocity dictionary is created at the first event, which happens on the first call
        /// because the win start sets nextWinAnimEvent to the current time.
        /// </summary>
        private void UpdateWinAnim(GameTime gameTime)
        {
            if (gameTime.TotalGameTime >= nextWinAnimEvent)
            {
                if (winAnimCard == 0)
                {
                    winAnimVels = new Dictionary<Card, Vector2>();
                }

                if (winAnimCard >= 52)
                {
                    playWinAnim = false;
                    GameInProgress = false;
                }
                else
                {
                    // Cards leave the foundations round robin, one level lower on each round,
                    // starting from index 12. For example, with a NUM_HOLES of 4, winAnimCard 5
                    // gives hole 5 % 4 = 1 and index 12 - 5 / 4 = 11.
                    Card c = holes[winAnimCard % NUM_HOLES][12 - winAnimCard / NUM_HOLES];
                    // Horizontal speed lies in [-7, -2.5), so cards fly left; vertical speed lies
                    // in [1.25, 2.25), so they start falling.
                    winAnimVels[c] = new Vector2((float)rand.NextDouble() * -4.5f - 2.5f, (float)rand.NextDouble() + 1.25f);
                    saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");

                    winAnimCard++;
                    // Gaps between launches are 100 to 349 ms, since Random.Next excludes its
                    // upper bound. After the last card, the animation holds for 3000 ms before it
                    // ends the game.
                    if (winAnimCard < 52)
                        nextWinAnimEvent = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(rand.Next(100, 350));
                    else
                        nextWinAnimEvent = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(3000);
                }
            }

            foreach (Card c in allCards)
            {
                if (winAnimVels.ContainsKey(c))
                {
                    c.RenderPos += winAnimVels[c];
                    // The floor is the bottom edge less the card's height, and in portrait also
                    // less SolitaireGame.APP_BAR_WIDTH. A card past the floor is clamped onto it,
                    // and its vertical speed is reversed and cut to 85 percent; for example, 10
                    // becomes -8.5.
                    if (c.RenderPos.Y > DrawMode.BaseHeight - c.CardHeight - (DrawMode == portraitDraw ? SolitaireGame.APP_BAR_WIDTH : 0))
                    {
                        winAnimVels[c] *= new Vector2(1f, -0.85f);
                         c.Update(gameTime, new Vector2(c.RenderPos.X, DrawMode.BaseHeight - c.CardHeight - (DrawMode == portraitDraw ? SolitaireGame.APP_BAR_WIDTH : 0)));
                    }
                    // Gravity adds one pixel per frame to vertical speed after the bounce check.
                    winAnimVels[c] += new Vector2(0f, 1f);
                }
                else
                {
                    c.Update(gameTime, c.RenderPos);
                }
            }
        }

        /// <summary>
        /// Shrinks the step between overlapping cards so a long column stays within
        /// MAX_STACK_HEIGHT, spreading the excess evenly over its cards. In landscape (340), a 20
        /// card column is 500 pixels tall, which is 160 over, so the step is 25 - 160 / 20 = 17; a
        /// 10 card column is under budget and keeps 25. An empty column returns 25 without dividing
        /// by its count. The float result is truncated toward zero.
        /// </summary>
        private int getDispHeight(int stack)
        {
            // render offset
            int stackHeight = stacks[stack].Count * CARD_DISPLAY_HEIGHT;
            int dispHeight = CARD_DISPLAY_HEIGHT;
            if (stacks[stack].Count > 0)
                dispHeight = (int)(CARD_DISPLAY_HEIGHT - Math.Max(0, (stackHeight - MAX_STACK_HEIGHT) / (float)stacks[stack].Count));
            return dispHeight;
        }

        /// <summary>
        /// Lays out and shades every card from the model's arrays and also fixes their draw order
        /// in allCards. Columns are done first, then free cells, then foundations, with each card
        /// receiving its slot through Card.Update. This method also ends the deal animation once no
        /// column card is still Marked.
        /// </summary>
        public void UpdateCards(GameTime gameTime)
        {
            bool markedCards = false;
            for (int stack = 0; stack < NUM_STACKS; stack++)
            {
                int dispHeight = getDispHeight(stack);

                for (int i = 0; i < stacks[stack].Count; i++)
                {
                    Card card = stacks[stack][i];
                    card.Size = CurrentCardSize;
                    // During the deal, a card stays face down until it is unmarked; outside the
                    // deal, every column card is shown face up.
                    if (playDealAnim == false || (playDealAnim == true && card.Marked == false))
                        card.Revealed = true;

                    if (card.Marked)
                        markedCards = true;

                    // During a hint, any card that does not glow is darkened, provided some card
                    // glows. Otherwise, with a single card selected, all other column cards
                    // darken. With a run selected, cards in other columns darken, as do cards
                    // before the run's first index (which sit higher on screen), leaving the run
                    // lit.
                    if (showHint)
                        card.Darkened = !card.Glowing && allCards.Any(c => c.Glowing);
                    else
                        card.Darkened = (selectedCard != null && !selectedCard.Equals(stacks[stack][i])) ||
                            (selectedCard == null && selectedStack != -1 && (selectedStack != stack || selectedStackIndex > i));
                    Vector2 loc = new Vector2(Spacing + (Spacing + CurrentCardWidth) * stack, (STACK_TOP_MARGIN + dispHeight * i));
                    allCards.Remove(card);
                    // Re-adding each column card in column order puts later columns and higher
                    // indices last, so they draw over the cards they overlap.
                    allCards.Add(card);  // brings it to the front, so we don't have overlapping issues during dragging and dropping
                    card.Update(gameTime, loc);
                }
            }

            // Only column cards count toward markedCards, so the deal ends as soon as the columns
            // settle, and clearing PauseAutoMove releases auto moves at that point.
            if (playDealAnim)
            {
                if (!markedCards)
                {
                    playDealAnim = false;
                    PauseAutoMove = false;
                }
            }

            for (int cell = 0; cell < NUM_FREECELLS; cell++)
            {
                Card card = freecells[cell];
                if (card == null)
                    continue;
                card.Revealed = true;
                card.Size = CurrentCardSize;

                // Free cell cards darken for any selection other than themselves and for any run
                // selection.
                if (showHint)
                    card.Darkened = !card.Glowing && allCards.Any(c => c.Glowing);
                else
                    card.Darkened = (selectedCard != null && !selectedCard.Equals(freecells[cell])) || selectedStack != -1;
                Vector2 loc = new Vector2(Spacing + (Spacing + CurrentCardWidth) * cell, 4);
                card.Update(gameTime, loc);
            }

            // Foundation cards are walked from top to bottom, and each is inserted at the front of
            // allCards. This leaves each foundation in bottom-to-top order, beneath all other
            // cards. Once the game is won, the walk runs upward and unmarked cards are appended
            // instead, so the foundations draw over everything for the win animation.
            for (int hole = 0; hole < NUM_HOLES; hole++)
            {
                int firstCard = holes[hole].Count - 1;
                Predicate<int> predicate = j => j >= 0;
                Func<int, int> step = j => j - 1;
                if (GameWon)
                {
                    firstCard = 0;
                    predicate = j => j < holes[hole].Count;
                    step = j => j + 1;
                }
                for (int i = firstCard; predicate(i); i = step(i))
                {
                    Card card = holes[hole][i];
                    card.Size = CurrentCardSize;
                    card.Revealed = true;

                    if (showHint)
                        card.Darkened = !card.Glowing && allCards.Any(c => c.Glowing);
                    else
                        card.Darkened = selectedCard != null || selectedStack != -1;
                    Vector2 loc = new Vector2(Spacing + (Spacing + CurrentCardWidth) * (hole + NUM_FREECELLS), 4);
                    if (GameWon && !card.Marked)
                    {
                        allCards.Remove(card);
                        allCards.Add(card);
                    }
                    else
                    {
                        allCards.Remove(card);
                        allCards.Insert(0, card);  // brings it to beginning so we can paint all cards over when winning
                    }

                    card.Update(gameTime, loc);
                }
            }
        }

        #endregion

        #region Game logic

        /// <summary>
        /// Euclidean distance from a rectangle's centre; used to pick the nearest of several drop
        /// targets that contain the release point.
        /// </summary>
        private float DistanceToCenter(Rectangle rect, Vector2 vect)
        {
            return (new Vector2(rect.Center.X, rect.Center.Y) - vect).Length();
        }

        /// <summary>
        /// Converts the tracked touch into selections, drags and drops, tap-to-move and double-tap
        /// moves, then runs auto moves and win detection. A new press is handled only in the
        /// Inactive state; while a press is held, only the Moved and Released events for touchId
        /// are read. Released handles only drags, so releasing an undragged press keeps the
        /// selection, and a later tap on a target completes the move through the Inactive branch.
        /// </summary>
        private void UpdateUserInput(GameTime gameTime)
        {
            TouchCollection touches = GetTrueTouchState();  // touch position accounting for screen/view rotation

            TouchLocation touch;
            // Set when a move succeeded in this frame. It triggers the sit sound, ends any
            // auto-move pause, and stops later drop targets from being tried.
            bool moveMade = false;
            // In landscape with the page turned LandscapeRight, Draw shifts the board right by
            // SolitaireGame.APP_BAR_WIDTH, so touches are shifted left by the same amount to land
            // in board coordinates.
            Vector2 offset = Vector2.Zero;
            if (DrawMode == landscapeDraw && GamePage.Current.Orientation == PageOrientation.LandscapeRight)
            {
                offset.X = -SolitaireGame.APP_BAR_WIDTH;
            }

            Vector2 pos;
            bool doubleTap = false;

            if (touches.Count > 0)
            {
                if (gState == FreeCellGestureState.PressedCard || gState == FreeCellGestureState.PressedStack ||
                    gState == FreeCellGestureState.DraggingCard || gState == FreeCellGestureState.DraggingStack)
                {
                    if (touches.FindById(touchId, out touch))
                    {
                        pos = touch.Position + offset;
                        if (touch.State == TouchLocationState.Moved)
                        {
                            // A single card drag starts once the finger is more than DRAG_OFFSET
                            // (25) pixels from where it pressed. A press on an empty free cell
                            // leaves selectedCard null and never starts a drag.
                            if (gState == FreeCellGestureState.PressedCard && selectedCard != null)
                            {
                                Vector2 mv = pos - firstTouchPos;
                                if (mv.Length() > DRAG_OFFSET)
                                {
                                    gState = FreeCellGestureState.DraggingCard;
                                    selectedCard.Dragging = true;
                                }
                            }
                            else if (gState == FreeCellGestureState.PressedStack)
                            {
                                // A run press without a run selection falls back to Inactive.
                                // Otherwise, once the finger passes DRAG_OFFSET, every card from
                                // selectedStackIndex to the column's end is flagged Dragging.
                                if (selectedStack == -1 || selectedStackIndex == -1)
                                    gState = FreeCellGestureState.Inactive;
                                else
                                {
                                    Vector2 mv = pos - firstTouchPos;
                                    if (mv.Length() > DRAG_OFFSET)
                                    {
                                        gState = FreeCellGestureState.DraggingStack;
                                        for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                                        {
                                            stacks[selectedStack][i].Dragging = true;
                                        }
                                    }
                                }
                            }

                            // Dragged cards follow the finger directly. A run keeps its column
                            // spacing: card k of the run sits k times getDispHeight below the
                            // touch point.
                            if (gState == FreeCellGestureState.DraggingStack || gState == FreeCellGestureState.DraggingCard)
                            {
                                if (gState == FreeCellGestureState.DraggingCard)
                                {
                                    selectedCard.RenderPos = pos;
                                }
                                else if (gState == FreeCellGestureState.DraggingStack)
                                {
                                    int dispHeight = getDispHeight(selectedStack);
                                    for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                                    {
                                        stacks[selectedStack][i].RenderPos = pos;
                                        stacks[selectedStack][i].RenderPos.Y += dispHeight * (i - selectedStackIndex);
                                    }
                                }
                            }
                        }
                        else if (touch.State == TouchLocationState.Released)
                        {
                            // A card drop tries free cells, then foundations, then columns, and
                            // stops at the first group that makes a move. Within each group, the
                            // candidates are the targets whose widened area contains the drop
                            // point and that accept the card; the one nearest the point wins. The
                            // source is the column top when selectedStack is set, and otherwise
                            // the free cell found by GetSelectedFreecell.
                            if (gState == FreeCellGestureState.DraggingCard)
                            {
                                selectedCard.Dragging = false;

                                if (!moveMade)
                                {
                                    float minDist = float.PositiveInfinity;
                                    int minFreecell = 0;
                                    for (int i = 0; i < NUM_FREECELLS; i++)
                                    {
                                        Rectangle freecellRect = new Rectangle(Spacing + (Spacing + CurrentCardWidth) * i - DROP_TARGET_EXPAND, 0,
                                            CurrentCardWidth + DROP_TARGET_EXPAND * 2, CurrentCardHeight);
                                        if (freecellRect.Contains((int)pos.X, (int)pos.Y))
                                        {
                                            if (selectedStack != -1 && CanMoveStackToFreeCell(selectedStack, i))
                                            {
                                                if (DistanceToCenter(freecellRect, pos) < minDist)
                                                {
                                                    minDist = DistanceToCenter(freecellRect, pos);
                                                    minFreecell = i;
                                                }
                                            }
                                            else if (selectedCard != null && selectedStack == -1)
                                            {
                                                int foundFreeCellFrom = GetSelectedFreecell();
                                                if (foundFreeCellFrom != -1 && CanMoveFreeCellToFreeCell(foundFreeCellFrom, i) &&
                                                    DistanceToCenter(freecellRect, pos) < minDist)
                                                {
                                                    minDist = DistanceToCenter(freecellRect, pos);
                                                    minFreecell = i;
                                                }
                                            }
                                        }
                                    }

                                    // minDist still being infinite means that no free cell both
                                    // contained the drop point and accepted the card.
                                    if (!float.IsPositiveInfinity(minDist))
                                    {
                                        if (selectedStack != -1)
                                        {
                                            if (MoveStackToFreeCell(selectedStack, minFreecell))
                                                moveMade = true;
                                        }
                                        else if (selectedCard != null && selectedStack == -1)
                                        {
                                            int foundFreeCellFrom = GetSelectedFreecell();
                                            if (foundFreeCellFrom != -1 && MoveFreeCellToFreeCell(foundFreeCellFrom, minFreecell))
                                                moveMade = true;
                                        }
                                    }
                                }

                                if (!moveMade)
                                {
                                    float minDist = float.PositiveInfinity;
                                    int minHole = 0;
                                    for (int i = 0; i < NUM_HOLES; i++)
                                    {
                                        Rectangle holeRect = new Rectangle(Spacing + (Spacing + CurrentCardWidth) * (i + NUM_FREECELLS) - DROP_TARGET_EXPAND, 0, 
                                            CurrentCardWidth + DROP_TARGET_EXPAND * 2, CurrentCardHeight);
                                        if (holeRect.Contains((int)pos.X, (int)pos.Y))
                                        {
                                            if (selectedStack != -1 && CanMoveStackToHole(selectedStack, i))
                                            {
                                                if (DistanceToCenter(holeRect, pos) < minDist)
                                                {
                                                    minDist = DistanceToCenter(holeRect, pos);
                                                    minHole = i;
                                                }
                                            }
                                            else if (selectedCard != null && selectedStack == -1)
                                            {
                                                int foundFreeCellAt = GetSelectedFreecell();
                                                if (foundFreeCellAt != -1 && CanMoveFreeCellToHole(foundFreeCellAt, i) &&
                                                    DistanceToCenter(holeRect, pos) < minDist)
                                                {
                                                    minDist = DistanceToCenter(holeRect, pos);
                                                    minHole = i;
                                                }
                                            }
                                        }
                                    }

                                    if (!float.IsPositiveInfinity(minDist))
                                    {
                                        if (selectedStack != -1)
                                        {
                                            if (MoveStackToHole(selectedStack, minHole))
                                                moveMade = true;
                                        }
                                        else if (selectedCard != null && selectedStack == -1)
                                        {
                                            int foundFreeCellFrom = GetSelectedFreecell();
                                            if (foundFreeCellFrom != -1 && MoveFreeCellToHole(foundFreeCellFrom, minHole))
                                                moveMade = true;
                                        }
                                    }
                                }

                                if (!moveMade)
                                {
                                    float minDist = float.PositiveInfinity;
                                    int minStack = 0;
                                    for (int i = 0; i < NUM_STACKS; i++)
                                    {
                                        // Column bands ignore height apart from pos.Y >
                                        // -STACK_TOP_MARGIN. They test pos.X plus half a card
                                        // width against a band running from DROP_TARGET_EXPAND
                                        // left of the column to twice that right of it. dist is
                                        // measured to column left + 20 + half a card width, with
                                        // integer division rounding down.
                                        if (pos.Y > -STACK_TOP_MARGIN && pos.X + CurrentCardWidth / 2 >= Spacing + (Spacing + CurrentCardWidth) * i - DROP_TARGET_EXPAND &&
                                            pos.X + CurrentCardWidth / 2 <= Spacing + (Spacing + CurrentCardWidth) * i + CurrentCardWidth + DROP_TARGET_EXPAND * 2)
                                        {
                                            float dist = Math.Abs(pos.X + CurrentCardWidth / 2 - ((Spacing + (Spacing + CurrentCardWidth) * i) * 2 +
                                                DROP_TARGET_EXPAND + CurrentCardWidth) / 2);
                                            if (selectedCard != null && selectedStack == -1)
                                            {
                                                int foundFreeCellAt = GetSelectedFreecell();
                                                if (foundFreeCellAt != -1 && CanMoveFreeCellToStack(foundFreeCellAt, i) && dist < minDist)
                                                {
                                                    minDist = dist;
                                                    minStack = i;
                                                }
                                            }
                                            else
                                            {
                                                if (selectedStack != -1 && !moveMade && CanMoveStackToStack(selectedStack, i) && dist < minDist)
                                                {
                                                    minDist = dist;
                                                    minStack = i;
                                                }
                                            }
                                        }
                                    }
                                    if (!float.IsPositiveInfinity(minDist))
                                    {
                                        if (selectedCard != null && selectedStack == -1)
                                        {
                                            int foundFreeCellAt = GetSelectedFreecell();
                                            if (foundFreeCellAt != -1 && MoveFreeCellToStack(foundFreeCellAt, minStack))
                                                moveMade = true;
                                        }
                                        else if (selectedStack != -1 && !moveMade && MoveStackToStack(selectedStack, minStack))
                                            moveMade = true;
                                    }
                                }

                                // The sit sound plays only for a real move, and the selection is
                                // cleared whether or not the drop found a target.
                                if (moveMade)
                                    saladGame.SoundsEngine.PlaySoundEffect("sounds/cardsit");
                                Deselect(false);   // deselect will always happen
                            }
                            else if (gState == FreeCellGestureState.DraggingStack)
                            {
                                // The run's cards are released from dragging before any move is
                                // attempted, whether or not the drop succeeds.
                                for (int i = selectedStackIndex; i < stacks[selectedStack].Count; i++)
                                {
                                    stacks[selectedStack][i].Dragging = false;
                                }

                                if (!moveMade)
                                {
                                    float minDist = float.PositiveInfinity;
                                    int minStack = 0;
                                    for (int i = 0; i < NUM_STACKS; i++)
                                    {
                                        if (pos.Y > -STACK_TOP_MARGIN && pos.X + CurrentCardWidth / 2 >= Spacing + (Spacing + CurrentCardWidth) * i - DROP_TARGET_EXPAND &&
                                            pos.X + CurrentCardWidth / 2 <= Spacing + (Spacing + CurrentCardWidth) * i + CurrentCardWidth + DROP_TARGET_EXPAND * 2)
                                        {
                                            // A column that cannot take the run shows the stack
                                            // error overlay only when StackMoveable also fails for
                                            // it. AssetHelper.Demand requests the texture that
                                            // Draw later fetches.
                                            if (CanMoveMultiStack(selectedStack, selectedStackIndex, i))
                                            {
                                                float dist = Math.Abs(pos.X + CurrentCardWidth / 2 - ((Spacing + (Spacing + CurrentCardWidth) * i) * 2 +
                                                    DROP_TARGET_EXPAND + CurrentCardWidth) / 2);
                                                if (dist < minDist)
                                                {
                                                    minDist = dist;
                                                    minStack = i;
                                                }
                                            }
                                            else
                                            {
                                                if (!StackMoveable(selectedStack, selectedStackIndex, i))
                                                {
                                                    AssetHelper.Demand("freecell/stackerror");
                                                    displayingStackError = true;
                                                    stackErrorStartTime = gameTime.TotalGameTime;
                                                }
                                            }
                                        }
                                    }
                                    if (!float.IsPositiveInfinity(minDist))
                                    {
                                        if (MoveMultiStack(selectedStack, selectedStackIndex, minStack))
                                            moveMade = true;
                                    }
                                }

                                if (moveMade)
                                    saladGame.SoundsEngine.PlaySoundEffect("sounds/cardsit");

                                Deselect(false);
                            }
                            // Any release ends the gesture, including a press that never became a
                            // drag.
                            gState = FreeCellGestureState.Inactive;
                        }
                    }
                }
                else if (gState == FreeCellGestureState.Inactive)
                {
                    // A new press uses the first touch in the collection and starts tracking its
                    // id; it also dismisses any stack error overlay.
                    touch = touches[0];
                    touchId = touch.Id;
                    pos = touch.Position + offset;
                    if (displayingStackError)
                        displayingStackError = false;

                    // DOUBLETAP
                    lastDoubleTap = firstTouchPos;
                    firstTouchPos = pos;
                    // Double tap rule: the press must come less than 500 ms after the previous
                    // press and within 42 pixels of it. After one double tap, just_tapped swallows
                    // the next qualifying press. For presses at 0, 300 and 600 ms, the second is a
                    // double tap and the third only clears just_tapped. click_span moves to every
                    // press.
                    if (click_span == TimeSpan.Zero)
                    {
                        click_span = gameTime.TotalGameTime;
                    }
                    else
                    {
                        if (gameTime.TotalGameTime.TotalMilliseconds - click_span.TotalMilliseconds < DOUBLE_TAP_MS &&
                            (firstTouchPos - lastDoubleTap).Length() < DOUBLE_TAP_DIST)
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
                            just_tapped = false;
                        click_span = gameTime.TotalGameTime;
                    }


                    // Taps on the top row act on the current selection first: a tap on a free cell
                    // moves the selected column top card or free cell card there. Otherwise, when
                    // nothing is selected or a column selection cannot move there, the tap selects
                    // whatever the cell holds, possibly nothing.
                    for (int i = 0; i < NUM_FREECELLS; i++)
                    {
                        Rectangle freecellRect = new Rectangle(Spacing + (Spacing + CurrentCardWidth) * i, 0, CurrentCardWidth, CurrentCardHeight);
                        if (freecellRect.Contains((int)pos.X, (int)pos.Y))
                        {
                            // Deselect(true) leaves the gesture in PressedCard with nothing
                            // selected. The per-card column search below, which needs Inactive,
                            // then skips this press, and the rest of the touch cannot start a
                            // drag.
                            if (selectedStack != -1 && MoveStackToFreeCell(selectedStack, i))
                            {
                                moveMade = true;
                                Deselect(true);
                            }
                            else if (selectedCard != null && selectedStack == -1)
                            {
                                int foundFreeCellFrom = GetSelectedFreecell();
                                if (foundFreeCellFrom != -1 && MoveFreeCellToFreeCell(foundFreeCellFrom, i))
                                {
                                    moveMade = true;
                                    Deselect(true);
                                }
                                else if (foundFreeCellFrom == i)
                                {
                                    selectedCard = freecells[i];
                                    selectedStack = -1;
                                    selectedStackIndex = -1;
                                    gState = FreeCellGestureState.PressedCard;
                                }
                            }
                            else
                            {
                                selectedCard = freecells[i];
                                selectedStack = -1;
                                selectedStackIndex = -1;
                                gState = FreeCellGestureState.PressedCard;
                                saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                            }
                        }
                    }

                    // Foundation taps only complete moves; a tap there never selects a card.
                    for (int i = 0; i < NUM_HOLES; i++)
                    {
                        Rectangle holeRect = new Rectangle(Spacing + (Spacing + CurrentCardWidth) * (i + NUM_FREECELLS), 0, CurrentCardWidth, CurrentCardHeight);
                        if (holeRect.Contains((int)pos.X, (int)pos.Y))
                        {
                            if (selectedStack != -1 && MoveStackToHole(selectedStack, i))
                            {
                                moveMade = true;
                                Deselect(true);
                            }
                            else if (selectedCard != null && selectedStack == -1)
                            {
                                int foundFreeCellFrom = GetSelectedFreecell();
                                if (foundFreeCellFrom != -1 && MoveFreeCellToHole(foundFreeCellFrom, i))
                                {
                                    moveMade = true;
                                    Deselect(true);
                                }
                            }
                        }
                    }

                    // HACK to disable touches on spaces between stacks
                    for (int i = 0; i < NUM_STACKS; i++)
                    {
                        int dispHeight = getDispHeight(i);

                        // A column's tap region is only its last card's bounds. For an empty
                        // column while something is selected, it is the column's slot width from
                        // STACK_TOP_MARGIN downwards.
                        bool bottomRegion = stacks[i].Count == 0 && (selectedCard != null || selectedStack != -1)
                            && pos.Y >= STACK_TOP_MARGIN && pos.X >= Spacing + (Spacing + CurrentCardWidth) * i &&
                            pos.X <= Spacing + (Spacing + CurrentCardWidth) * i + CurrentCardWidth;

                        if (stacks[i].Count > 0)
                        {
                            Rectangle bottomCardRect = stacks[i].Last().GetBounds(
                                new Vector2(Spacing + (Spacing + CurrentCardWidth) * i, STACK_TOP_MARGIN + dispHeight * (stacks[i].Count - 1)));
                            bottomRegion = bottomCardRect.Contains((int)pos.X, (int)pos.Y);
                        }

                        if (bottomRegion)
                        {
                            gState = FreeCellGestureState.PressedCard;
                            bool handled = false;
                            // A selected column top card moves here when CanMoveStackToStack
                            // allows it, and a selected free cell card moves here through
                            // MoveFreeCellToStack. A selected run moves through MoveMultiStack,
                            // and a refused run shows the stack error overlay when StackMoveable
                            // also fails. If nothing moved and the column has cards, its top card
                            // becomes the new single selection.
                            if (selectedCard != null && selectedStack != -1 && CanMoveStackToStack(selectedStack, i))
                            {
                                MoveStackToStack(selectedStack, i);
                                moveMade = true;
                                Deselect(true);
                                handled = true;
                            }
                            else if (selectedStack == -1 && selectedCard != null)
                            {
                                int foundFreeCellAt = GetSelectedFreecell();
                                if (foundFreeCellAt != -1 && MoveFreeCellToStack(foundFreeCellAt, i))
                                {
                                    moveMade = true;
                                    Deselect(true);
                                    handled = true;
                                }
                            }
                            // this means stack to stack (multimove)
                            else if (selectedStack != -1 && selectedCard == null)
                            {
                                if (MoveMultiStack(selectedStack, selectedStackIndex, i))
                                {
                                    moveMade = true;
                                    Deselect(true);
                                    handled = true;
                                }
                                else if (!StackMoveable(selectedStack, selectedStackIndex, i))
                                {
                                    AssetHelper.Demand("freecell/stackerror");
                                    displayingStackError = true;
                                    stackErrorStartTime = gameTime.TotalGameTime;
                                }
                            }
                            if (!handled && stacks[i].Count > 0)
                            {
                                selectedCard = stacks[i].Last();
                                selectedStack = i;
                                selectedStackIndex = -1;
                                gState = FreeCellGestureState.PressedCard;
                                saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                            }
                        }

                        // The column's cards are searched for a run start only when no earlier
                        // step claimed the press. The loop keeps overwriting its match, so where
                        // cards overlap, the last matching index (the card drawn on top) wins,
                        // provided StackSelectable accepts it.
                        if (gState == FreeCellGestureState.Inactive)
                        {
                            for (int j = 0; j < stacks[i].Count; j++)
                            {
                                Rectangle cardRect = stacks[i][j].GetBounds(
                                    new Vector2(Spacing + (Spacing + CurrentCardWidth) * i, STACK_TOP_MARGIN + dispHeight * j));
                                if (cardRect.Contains((int)pos.X, (int)pos.Y) && StackSelectable(i, j))
                                {
                                    gState = FreeCellGestureState.PressedStack;
                                    selectedCard = null;
                                    selectedStack = i;
                                    selectedStackIndex = j;
                                    saladGame.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                                }
                            }
                        }
                    }

                    if (gState == FreeCellGestureState.PressedCard || gState == FreeCellGestureState.PressedStack)
                    {
                        firstTouchPos = pos;
                    }

                    // A double tap sends the pressed selection to the first legal target. A column
                    // top card tries foundations, then other columns, then free cells; a free cell
                    // card tries foundations, then columns; a run tries only other columns.
                    // Indices are scanned from 0, so the lowest numbered legal target is chosen.
                    if (doubleTap)
                    {
                        if (gState == FreeCellGestureState.PressedCard)
                        {
                            if (selectedCard != null && selectedStack == -1)  // from free cell
                            {
                                int foundFreeCellFrom = GetSelectedFreecell();
                                for (int i = 0; !moveMade && i < NUM_HOLES; i++)
                                {
                                    if (CanMoveFreeCellToHole(foundFreeCellFrom, i))
                                    {
                                        MoveFreeCellToHole(foundFreeCellFrom, i);
                                        moveMade = true;
                                    }
                                }
                                for (int i = 0; !moveMade && i < NUM_STACKS; i++)
                                {
                                    if (CanMoveFreeCellToStack(foundFreeCellFrom, i))
                                    {
                                        MoveFreeCellToStack(foundFreeCellFrom, i);
                                        moveMade = true;
                                    }
                                }
                            }
                            else if (selectedCard != null && selectedStack != -1)  // from single or multi stack
                            {
                                for (int i = 0; !moveMade && i < NUM_HOLES; i++)
                                {
                                    if (CanMoveStackToHole(selectedStack, i))
                                    {
                                        MoveStackToHole(selectedStack, i);
                                        moveMade = true;
                                    }
                                }
                                for (int i = 0; !moveMade && i < NUM_STACKS; i++)
                                {
                                    if (selectedStack != i && CanMoveStackToStack(selectedStack, i))
                                    {
                                        MoveStackToStack(selectedStack, i);
                                        moveMade = true;
                                    }
                                }
                                for (int i = 0; !moveMade && i < NUM_FREECELLS; i++)
                                {
                                    if (CanMoveStackToFreeCell(selectedStack, i))
                                    {
                                        MoveStackToFreeCell(selectedStack, i);
                                        moveMade = true;
                                    }
                                }
                            }
                        }
                        else if (gState == FreeCellGestureState.PressedStack)
                        {
                            for (int i = 0; !moveMade && i < NUM_STACKS; i++)
                            {
                                if (selectedStack != i && CanMoveMultiStack(selectedStack, selectedStackIndex, i))
                                {
                                    MoveMultiStack(selectedStack, selectedStackIndex, i);
                                    moveMade = true;
                                }
                            }
                        }
                        // just_tapped is set even when no move happened, so the next quick press
                        // is not read as another double tap.
                        just_tapped = true;

                        if (moveMade)
                            Deselect(true);
                    }
                }
            }
            else
            {
                gState = FreeCellGestureState.Inactive;
            }

            // Auto moves wait while paused and while any card is still Marked, so they start only
            // after animations settle; a successful player move in this frame lifts the pause
            // below.
            if (!PauseAutoMove && !allCards.Any(card => card.Marked))
            {
                DoAutoMoves();
            }
            if (PauseAutoMove && moveMade)
            {
                PauseAutoMove = false;
            }
            // The overlay flag clears here once STACK_ERROR_DISPLAY_MS has passed, independently
            // of the fade that Draw computes.
            if (displayingStackError && gameTime.TotalGameTime > stackErrorStartTime + TimeSpan.FromMilliseconds(STACK_ERROR_DISPLAY_MS))
            {
                displayingStackError = false;
            }

            // The win is counted as soon as the model reports it, even while cards are still
            // moving; trackedGameWin stops the later check from counting it again.
            if (GameWon && GameInProgress && !trackedGameWin)
            {
                AppSettingsManager.AppSettings.FreeCellGamesWon++;
                trackedGameWin = true;
            }

            // Once the win is reported and nothing is Marked, the selection is dropped and
            // UpdateCards reorders the foundations for the win. The animation is then armed so
            // that its first launch fires on its first frame.
            if (GameWon && GameInProgress && !allCards.Any(card => card.Marked))
            {
                if (playWinAnim == false)
                {
                    if (!trackedGameWin)
                    {
                        AppSettingsManager.AppSettings.FreeCellGamesWon++;
                        trackedGameWin = true;
                    }
                    Deselect(false);
                    gState = FreeCellGestureState.Inactive;
                    UpdateCards(gameTime);
                    playWinAnim = true;
                    winAnimCard = 0;
                    nextWinAnimEvent = gameTime.TotalGameTime;
                }
            }
        }

        /// <summary>
        /// markGState true parks the gesture in PressedCard, which keeps the rest of the current
        /// touch from selecting or dragging; false leaves the gesture state unchanged. Every
        /// deselect also clears the hint.
        /// </summary>
        private void Deselect(bool markGState)
        {
            selectedCard = null;
            selectedStack = -1;
            selectedStackIndex = -1;
            
            if (markGState)
                gState = FreeCellGestureState.PressedCard;

            KillHint();
        }

        /// <summary>
        /// Finds which free cell holds selectedCard, comparing with Equals. Returns -1 when the
        /// selection is not a free cell card or the card is no longer in any cell.
        /// </summary>
        private int GetSelectedFreecell()
        {
            if (selectedStack == -1 && selectedCard != null)
            {
                int freecellIndex = 0;
                for (freecellIndex = 0; freecellIndex < NUM_FREECELLS; freecellIndex++)
                {
                    if (freecells[freecellIndex] != null && freecells[freecellIndex].Equals(selectedCard))
                        break;
                }
                if (freecellIndex < NUM_FREECELLS)
                    return freecellIndex;
                return -1;
            }
            return -1;
        }
        #endregion

        #region Saved and New game display

        /// <summary>
        /// Clears Marked on every card so nothing waits on an animation, then places all cards at
        /// their slots using a fresh GameTime. With no game in progress, nothing changes.
        /// </summary>
        public void UpdateDisplayAfterLoad()
        {
            if (!GameInProgress)
                return;

            foreach (Card c in allCards)
                c.Marked = false;

            UpdateCards(new GameTime());
        }
        #endregion

        #region Hints

        public override void KillHint()
        {
            base.KillHint();
            showHint = false;
            // NO_HINT_CONST in hintSourceX is what makes hintButton_Click fetch a new hint.
            hintSourceX = hintSourceY = hintDestX = hintDestY = NO_HINT_CONST;
            hintTime = TimeSpan.Zero;
            // UpdateHintInfo only ever sets Glowing, so this loop is where the glow is removed
            // from every card.
            foreach (Card c in allCards)
            {
                c.Glowing = false;
            }
        }

        // hint display
        private void UpdateHintInfo(GameTime gameTime)
        {
            // Glow is reapplied every frame for as long as the hint lives, which is 2000 ms of
            // accumulated elapsed time. A foundation destination lights the source card and the
            // foundation's top card. A free cell source lights that cell and the target column
            // card at hintDestY, and a free cell destination lights only the source. A
            // column-to-column hint lights the whole run from hintSourceY plus the target card.
            if (showHint)
            {
                hintTime += gameTime.ElapsedGameTime;
                if (hintTime > HINT_TIME)
                {
                    KillHint();
                }
                else if (hintDestX == HOLE_HINT_CONST)
                {
                    if(hintSourceX == FREE_CELL_HINT_CONST)
                        freecells[hintSourceY].Glowing = true;
                    else
                        stacks[hintSourceX][hintSourceY].Glowing = true;
                    if(holes[hintDestY].Count > 0)
                        holes[hintDestY][holes[hintDestY].Count - 1].Glowing = true;
                }
                else if (hintSourceX == FREE_CELL_HINT_CONST)
                {
                    // A negative hintDestY is an empty column, shown by its pulsing border.
                    freecells[hintSourceY].Glowing = true;
                    if (hintDestY >= 0)
                        stacks[hintDestX][hintDestY].Glowing = true;
                }
                else if (hintDestX == FREE_CELL_HINT_CONST)
                {
                    stacks[hintSourceX][hintSourceY].Glowing = true;
                }
                else
                {
                    for (int i = hintSourceY; i < stacks[hintSourceX].Count; i++)
                    {
                        stacks[hintSourceX][i].Glowing = true;
                    }
                    if (hintDestY >= 0)
                        stacks[hintDestX][hintDestY].Glowing = true;
                }
            }
        }

        #endregion

        #region Drawing
        /// <summary>
        /// Board drawing happens inside a saved context. In landscape with the page turned
        /// LandscapeRight, the whole board is translated right by SolitaireGame.APP_BAR_WIDTH,
        /// matching the touch offset in UpdateUserInput.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            batch.SaveContext();
            if (DrawMode == landscapeDraw && GamePage.Current.Orientation == PageOrientation.LandscapeRight)
            {
                batch.TranslateContext(new Vector2(SolitaireGame.APP_BAR_WIDTH, 0));
            }
            Texture2D border;
            if (DrawMode == landscapeDraw)
                border = AssetHelper.GetTexture("themes/stackborder62");
            else
                border = AssetHelper.GetTexture("themes/stackborder54");

            // Each border texture holds four theme variants side by side, and the source rectangle
            // takes the quarter chosen by BackgroundTheme. Origin and position offset are both
            // half of that quarter, so at scale 1 the border sits at the slot's top left, and when
            // pulsed it grows around its centre.
            for (int i = 0; i < NUM_STACKS; i++)
            {
                float scale = 1f;
                if (showHint && hintDestX != FREE_CELL_HINT_CONST && i == hintDestX && hintDestY < 0)
                {
                    // Hint pulse: scale = |sin(1.5 pi t)| * 0.2 + 1, which stays between 1 and 1.2
                    // and repeats every two thirds of a second; at t = 1/3 s it peaks at 1.2.
                    // Columns pulse only when the hint's destination is an empty column, shown by
                    // hintDestY below zero.
                    scale = (float)(Math.Abs(Math.Sin(hintTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1);
                }
                batch.Draw(border, new Vector2(Spacing + (Spacing + CurrentCardWidth) * i, STACK_TOP_MARGIN) + 
                    new Vector2(border.Width / 8, border.Height / 2), new Rectangle(AppSettingsManager.AppSettings.BackgroundTheme * 
                        (border.Width / 4), 0, border.Width / 4, border.Height), Color.White, 
                        0f, new Vector2(border.Width / 8, border.Height / 2), scale, SpriteEffects.None, 1f);
            }

            for (int i = 0; i < NUM_FREECELLS; i++)
            {
                float scale = 1f;
                // A free cell border pulses when the hint's destination is that cell.
                if (showHint && hintDestX == FREE_CELL_HINT_CONST && i == hintDestY)
                {
                    scale = (float)(Math.Abs(Math.Sin(hintTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1);
                }
                batch.Draw(border, new Vector2(Spacing + (Spacing + CurrentCardWidth) * i, 4) + 
                    new Vector2(border.Width / 8, border.Height / 2),
                    new Rectangle(AppSettingsManager.AppSettings.BackgroundTheme * (border.Width / 4), 0, border.Width / 4, border.Height),
                    Color.White, 0f, new Vector2(border.Width / 8, border.Height / 2), scale, SpriteEffects.None, 1f);
            }

            if (DrawMode == landscapeDraw)
                border = AssetHelper.GetTexture("themes/holeborder62");
            else
                border = AssetHelper.GetTexture("themes/holeborder54");

            for (int i = 0; i < NUM_HOLES; i++)
            {
                float scale = 1f;
                if (showHint && hintDestX == HOLE_HINT_CONST && i == hintDestY)
                {
                    scale = (float)(Math.Abs(Math.Sin(hintTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1);
                }
                batch.Draw(border, new Vector2(Spacing + (Spacing + CurrentCardWidth) * (i + NUM_FREECELLS), 4) + 
                    new Vector2(border.Width / 8, border.Height / 2),
                    new Rectangle(AppSettingsManager.AppSettings.BackgroundTheme * (border.Width / 4), 0, border.Width / 4, border.Height),
                    Color.White, 0f, new Vector2(border.Width / 8, border.Height / 2), scale, SpriteEffects.None, 1f);
            }


            // Cards are drawn in allCards order in two passes: settled cards first, then Marked or
            // dragged cards, so moving cards always paint over resting ones. Cards are skipped
            // only while a transition runs during the win animation.
            if (GameInProgress)
            {
                if (!saladGame.IsTransitioning || !playWinAnim)
                {
                    foreach (Card c in allCards)
                    {
                        if (!c.Marked && !c.Dragging)
                            c.Draw(batch);
                    }
                    foreach (Card c in allCards)
                    {
                        if (c.Marked || c.Dragging)
                            c.Draw(batch);
                    }
                }
            }

            if (displayingStackError && !saladGame.IsTransitioning && GameInProgress)
            {
                Texture2D overlayTexture = AssetHelper.GetTexture("freecell/stackerror");
                Color colour = Color.White;
                // The fade over the last STACK_ERROR_FADE_MS lowers all four channels together. At
                // 1750 ms elapsed, alpha = (1750 - 2000 + 500) / 500 = 0.5 and each channel
                // becomes 255 - 127 = 128; at 2000 ms every channel reaches 0.
                if (gameTime.TotalGameTime - stackErrorStartTime > TimeSpan.FromMilliseconds(STACK_ERROR_DISPLAY_MS - STACK_ERROR_FADE_MS))
                {
                    float alpha = (float)(gameTime.TotalGameTime - stackErrorStartTime).TotalMilliseconds - STACK_ERROR_DISPLAY_MS + STACK_ERROR_FADE_MS;
                    alpha = MathHelper.Clamp(alpha / STACK_ERROR_FADE_MS, 0, 1);
                    colour = new Color(255 - (int)(255 * alpha), 255 - (int)(255 * alpha), 255 - (int)(255 * alpha), 255 - (int)(255 * alpha));
                }

                // The overlay is centred in the board area, with SolitaireGame.APP_BAR_WIDTH
                // removed from the width in landscape and from the height in portrait.
                if (DrawMode == landscapeDraw)
                    batch.Draw(overlayTexture, new Vector2(DrawMode.BaseWidth - overlayTexture.Width - SolitaireGame.APP_BAR_WIDTH, DrawMode.BaseHeight - overlayTexture.Height) / 2, colour);
                else
                    batch.Draw(overlayTexture, new Vector2(DrawMode.BaseWidth - overlayTexture.Width, DrawMode.BaseHeight - overlayTexture.Height - SolitaireGame.APP_BAR_WIDTH) / 2, colour);
            }

            // Restores the context saved at the start of Draw, so the landscape translation does
            // not carry into later drawing.
            batch.RestoreContext();
        }

        #endregion

    }
}
