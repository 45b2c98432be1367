/*
 * Runs the TriPeaks game screen on top of the TriPeaksModel rules: it lays the cards out, turns
 * touches into moves, plays the deal and win animations, and draws the table with the time and
 * score. Each Update decides whether the ad shows or a dialog does, advances the clock, then
 * handles input, then the hint glow, then either the win animation or the card layout and win
 * checks. The touch gesture state, selectedCard, ShowingHint and the two animation flags are
 * shared by all of these steps. The overrides of Deal, DeckCards, RemoveCard, Undo and Restart
 * clear the selection or hint after the base move succeeds. Buttons on the phone application bar
 * open child dialogs and are ignored while another dialog is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Salad;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace SolitaireCollection
{
    public class TriPeaksModelUI : TriPeaksModel
    {
        /// <summary>
        /// Index of the single button registered per draw mode in Initialize; ButtonSelected and
        /// GetButtonState compare against it.
        /// </summary>
        private const int NEW_GAME_BUTTON = 0;
        /// <summary>
        /// A press that travels more than this many pixels from its first position becomes a drag;
        /// a release within it counts as a tap.
        /// </summary>
        private const int DRAG_OFFSET = 25;
        /// <summary>
        /// A dragged card is played when its render position ends within this many pixels of the
        /// dealt pile's render position.
        /// </summary>
        private const int DROP_DISTANCE = 125;
        private const int SCORE_BOX_TOP = 224;
        private const int GAME_WON_MILLIS = 1500;
        private const int END_FADE_MS = 1000; // Must be less than GAME_WON_MILLIS
        private const int END_FADE_WAIT_MS = 450;
        private const int END_BONUS_MS = 750;
        private const int LARGE_INFO_WIDTH = 140;
        private const int INFO_WIDTH = 60;
        private const double SCORE_ANIM_CONST = 0.5;

        /// <summary>
        /// UpdateCards, input and Draw pick their layout by comparing DrawMode with these two
        /// instances, which hold the base resolution for each orientation.
        /// </summary>
        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        /// <summary>
        /// How long the new-game button takes to fade in after the player runs out of moves.
        /// </summary>
        private readonly TimeSpan NO_MOVE_TIME = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// A hint glows for two seconds, after which UpdateHintInfo calls KillHint.
        /// </summary>
        private readonly TimeSpan HINT_TIME = TimeSpan.FromMilliseconds(2000);

        private static Random rand = new Random();
        /// <summary>
        /// Id of the touch that pressed a card; the PressedCard and DraggingCard states follow that
        /// touch with FindById.
        /// </summary>
        private int touchId = -1;
        /// <summary>
        /// The X and Y of the deck and dealt rectangles are also where those piles are rendered,
        /// and the full rectangles are their tap zones.
        /// </summary>
        private Rectangle deckTarget = new Rectangle(510, 365, 125, 125);
        private Rectangle dealtTarget = new Rectangle(650, 365, 125, 125);
        private Rectangle deckTargetPortrait = new Rectangle(105, 450, 125, 125);
        private Rectangle dealtTargetPortrait = new Rectangle(220, 450, 125, 125);
        /// <summary>
        /// Goes from Inactive to PressedDeck or PressedCard on a press, and from PressedCard to
        /// DraggingCard after a long enough move. It returns to Inactive when a PressedCard touch
        /// is released or when no touch remains.
        /// </summary>
        private TriPeaksGestureState gState = TriPeaksGestureState.Inactive;
        private Vector2 firstTouchPos;
        private bool isSelected = false;
        private bool playWinAnim = false;
        /// <summary>
        /// Counts cards launched by the win animation, from 0 to 52; indexes below deckPile.Count
        /// pick deck cards, and the rest pick dealt cards.
        /// </summary>
        private int winAnimCard;
        /// <summary>
        /// Total game time at which the win animation launches its next card or ends.
        /// </summary>
        private TimeSpan nextWinAnimEvent;
        /// <summary>
        /// Velocity in pixels per frame for each card launched so far; a card not yet in the map
        /// stays where it is.
        /// </summary>
        private Dictionary<Card, Vector2> winAnimVels;
        /// <summary>
        /// True from Deal until no row card is Marked; while it holds, row cards are only revealed
        /// once they stop being Marked.
        /// </summary>
        private bool playDealAnim = false;
        private Card selectedCard;
        /// <summary>
        /// The selection that was replaced when the player pressed a new card.
        /// </summary>
        private Card lastSelectedCard;
        private TouchLocation curTouch;
        public bool ShowingUpdateBox = false;
        public bool ShowingScorePopup = false;
        public bool ShowingNewGamePopup = false;
        private double gameScoreAnim;
        private double finalScoreAnim;
        private TimeSpan gameWonTime;
        private TriPeaksGameEndAnimState gameEndAnim;
        /// <summary>
        /// True while a finger is holding a card; it keeps UpdateCards from darkening the other
        /// cards during the press.
        /// </summary>
        private bool PressingCard;
        /// <summary>
        /// Time since the new-game popup appeared; Draw derives the button's fade-in opacity from
        /// it.
        /// </summary>
        private TimeSpan noMovesLeftTime = TimeSpan.Zero;
        private ApplicationBar appBar;
        private TripeaksNewGame newGameDialog;
        private ThemeDialog themeDialog;
        private InstructionsDialog instructionsDialog;
        private StatisticsDialog statsDialog;
        private RestartDialog restartDialog;
        public bool ShowingHint = false;
        public TimeSpan HintTime = TimeSpan.Zero;

        /// <summary>
        /// Portrait uses the medium card size and landscape the large one, so every layout distance
        /// derived from card width and height changes with orientation.
        /// </summary>
        private CardSize CurrentCardSize
        {
            get { return (DrawMode == portraitDraw ? CardSize.Medium62 : CardSize.Large71); }
        }

        public int CurrentCardWidth
        {
            get { return Card.GetCardWidth(CurrentCardSize); }
        }

        public int CurrentCardHeight
        {
            get { return Card.GetCardHeight(CurrentCardSize); }
        }

        public TriPeaksModelUI(SaladGame game) : base(game)
        { }

        /// <summary>
        /// Registers one new-game button per draw mode at the screen center and creates the child
        /// dialogs that the application bar opens.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            InitializeDrawMode(landscapeDraw, new GameButton[]
            {
                new GameButton(new Vector2(400, 240), "tripeaks/newgamebutton"),
            });
            InitializeDrawMode(portraitDraw, new GameButton[]
            {
                new GameButton(new Vector2(240, 360), "tripeaks/newgamebutton"),
            });

            // Lays out any existing cards; UpdateCards returns at once if the rows are not set up
            // yet.
            UpdateCards(null);
            newGameDialog = new TripeaksNewGame(game);
            RegisterChild(newGameDialog);
            themeDialog = new ThemeDialog(game);
            RegisterChild(themeDialog);
            instructionsDialog = new InstructionsDialog(game);
            RegisterChild(instructionsDialog);
            statsDialog = new StatisticsDialog(game);
            RegisterChild(statsDialog);
            restartDialog = new RestartDialog(game);
            RegisterChild(restartDialog);

            RegisterDemandAssets(new string[]
            {
                "tripeaks/newgamebutton"
            });
        }

        /// <summary>
        /// After the base deal, every card is stacked face down on the deck spot so that it
        /// animates from there to its slot. Row and dealt cards are Marked and deck cards are not.
        /// The deal animation lasts while any row card stays Marked, and Draw draws Marked cards
        /// above the others.
        /// </summary>
        public override void Deal()
        {
            base.Deal();
            playDealAnim = true;
            for (int i = 0; i < ROWS; i++)
            {
                for (int j = 0; j < row[i].Length; j++)
                {
                    Card card = row[i][j];
                    card.Size = CurrentCardSize;
                    card.Revealed = false;
                    card.Marked = true;
                    if (DrawMode == portraitDraw)
                    {
                        card.RenderPos = new Vector2(deckTargetPortrait.X, deckTargetPortrait.Y);
                    }
                    else
                    {
                        card.RenderPos = new Vector2(deckTarget.X, deckTarget.Y);
                    }
                }
            }
            foreach (Card card in dealtPile)
            {
                card.Size = CurrentCardSize;
                card.Revealed = false;
                card.Marked = true;
                if (DrawMode == portraitDraw)
                {
                    card.RenderPos = new Vector2(deckTargetPortrait.X, deckTargetPortrait.Y);
                }
                else
                {
                    card.RenderPos = new Vector2(deckTarget.X, deckTarget.Y);
                }
            }
            foreach (Card card in deckPile)
            {
                card.Size = CurrentCardSize;
                card.Revealed = false;
                card.Marked = false;
                if (DrawMode == portraitDraw)
                {
                    card.RenderPos = new Vector2(deckTargetPortrait.X, deckTargetPortrait.Y);
                }
                else
                {
                    card.RenderPos = new Vector2(deckTarget.X, deckTarget.Y);
                }
            }
            // Clears the selection without changing the gesture state.
            Deselect(false);
            playWinAnim = false;
            ShowingScorePopup = false;
            ShowingNewGamePopup = false;
            noMovesLeftTime = TimeSpan.Zero;
            HintTime = TimeSpan.Zero;
            ShowingHint = false;
            KillHint();
        }

        /// <summary>
        /// Drawing from the deck only clears the selection and hint when the base model accepted
        /// the draw.
        /// </summary>
        public override bool DeckCards()
        {
            if (base.DeckCards())
            {
                selectedCard = null;
                Deselect(false);
                KillHint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a card is played, the selection and hint are cleared because the layout has
        /// changed.
        /// </summary>
        protected override bool RemoveCard(int i, int j)
        {
            if (base.RemoveCard(i, j))
            {
                selectedCard = null;
                KillHint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both selection fields are cleared because the cards they refer to may have moved;
        /// undoButton_Click kills the hint itself.
        /// </summary>
        protected override bool Undo()
        {
            if (base.Undo())
            {
                selectedCard = lastSelectedCard = null;
                return true;
            }

            return false;
        }

        public override bool Restart()
        {
            if (base.Restart())
            {
                KillHint();
                selectedCard = lastSelectedCard = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a saved game is restored, no card is in the middle of a deal, so every Marked flag
        /// is cleared before the cards are laid out with a fresh GameTime.
        /// </summary>
        public void UpdateDisplayAfterLoad()
        {
            if (!GameInProgress) return;
            foreach (Card card in allCards)
            {
                card.Marked = false;
            }
            UpdateCards(new GameTime());
        }

        /// <summary>
        /// Each time the screen becomes visible, it rebuilds its application bar and lays out the
        /// loaded cards.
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
        /// On enable, a game that was already won is closed: the win animation stops and
        /// GameInProgress goes false, so the next Update opens the new-game dialog. On disable, the
        /// application bar and ad are removed.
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
        }

        /// <summary>
        /// The ad is hidden while any dialog is visible; otherwise it is placed again for the new
        /// orientation, unless a screen transition is running.
        /// </summary>
        public override void OnResize()
        {
            base.OnResize();
            if (newGameDialog.Visible || themeDialog.Visible || instructionsDialog.Visible || restartDialog.Visible || statsDialog.Visible)
            {
                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }
            }
            else if (!game.IsTransitioning)
            {
                SetupAdvertising();
            }
        }

        /// <summary>
        /// In portrait the ad sits in an 80-pixel strip at y 648. In landscape it sits at y 400,
        /// shifted right by the application bar width when the page is LandscapeRight.
        /// </summary>
        private void SetupAdvertising()
        {
            if (GamePage.Current != null)
            {
                if (DrawMode == portraitDraw)
                {
                    GamePage.Current.ShowAd(new Rectangle(0, 648, 480, 80));
                }
                else if (GamePage.Current.Orientation == PageOrientation.LandscapeRight)
                {
                    GamePage.Current.ShowAd(new Rectangle(SolitaireGame.APP_BAR_WIDTH, 400, 480, 80));
                }
                else
                {
                    GamePage.Current.ShowAd(new Rectangle(0, 400, 480, 80));
                }
            }
        }

        /// <summary>
        /// Replaces any previous bar with four buttons (undo, hint, new game, restart) and three
        /// menu items. It relies on GamePage.Current being set.
        /// </summary>
        private void SetupAppBar()
        {
            RemoveAppBar();
            appBar = new ApplicationBar();
            appBar.Mode = ApplicationBarMode.Default;
            appBar.Opacity = 0.999f;
            appBar.IsVisible = true;
            appBar.IsMenuEnabled = true;

            // create buttons
            ApplicationBarIconButton undoButton = new ApplicationBarIconButton();
            undoButton.IconUri = new Uri("/Icons/undo.png", UriKind.Relative);
            undoButton.Text = "Undo";
            undoButton.Click += new EventHandler(this.undoButton_Click);
            appBar.Buttons.Add(undoButton);

            ApplicationBarIconButton hintButton = new ApplicationBarIconButton();
            hintButton.IconUri = new Uri("/Icons/hint.png", UriKind.Relative);
            hintButton.Text = "Hint";
            hintButton.Click += new EventHandler(this.hintButton_Click);
            appBar.Buttons.Add(hintButton);

            ApplicationBarIconButton newGameButton = new ApplicationBarIconButton();
            newGameButton.IconUri = new Uri("/Icons/new.png", UriKind.Relative);
            newGameButton.Text = "New Game";
            newGameButton.Click += new EventHandler(this.newButton_Click);
            appBar.Buttons.Add(newGameButton);

            ApplicationBarIconButton restartButton = new ApplicationBarIconButton();
            restartButton.IconUri = new Uri("/Icons/restart.png", UriKind.Relative);
            restartButton.Text = "Restart";
            restartButton.Click += new EventHandler(this.restartButton_Click);
            appBar.Buttons.Add(restartButton);

            ApplicationBarMenuItem themeItem = new ApplicationBarMenuItem();
            themeItem.Text = "theme settings";
            themeItem.Click += new EventHandler(this.themeMenu_Click);
            appBar.MenuItems.Add(themeItem);

            ApplicationBarMenuItem statsItem = new ApplicationBarMenuItem();
            statsItem.Text = "statistics";
            statsItem.Click += new EventHandler(this.statsMenu_Click);
            appBar.MenuItems.Add(statsItem);

            ApplicationBarMenuItem helpMenuItem = new ApplicationBarMenuItem();
            helpMenuItem.Text = "how to play";
            helpMenuItem.Click += new EventHandler(this.helpButton_Click);
            appBar.MenuItems.Add(helpMenuItem);

            GamePage.Current.ApplicationBar = appBar;
        }

        /// <summary>
        /// Each menu handler hides the ad before fading its dialog in, so the ad does not cover the
        /// dialog.
        /// </summary>
        private void helpButton_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }
            instructionsDialog.SetGameIndex(InstructionsDialog.TRIPEAKS_INDEX);
            instructionsDialog.ChildFadeIn();
        }

        private void themeMenu_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }
            themeDialog.ChildFadeIn();
        }

        private void statsMenu_Click(object sender, EventArgs e)
        {
            if (GamePage.Current != null)
            {
                GamePage.Current.HideAd();
            }
            statsDialog.CurrentGame = Salad.CurrentGame.TriPeaks;
            statsDialog.ChildFadeIn();
        }

        /// <summary>
        /// Ignored while a child dialog is already active.
        /// </summary>
        private void newButton_Click(object sender, EventArgs e)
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

        /// <summary>
        /// GetHint leaves HintX at -1 when it finds no move, and the no-hint sound plays. When
        /// AnyMovesLeft is false, the button does nothing.
        /// </summary>
        private void hintButton_Click(object sender, EventArgs e)
        {
            if (ActiveChild == null)
            {
                if (AnyMovesLeft)
                {
                    GetHint();
                    if (HintX != -1)
                    {
                        ShowingHint = true;
                    }
                    else
                    {
                        game.SoundsEngine.PlaySoundEffect("sounds/nohint");
                    }
                }
            }
        }

        /// <summary>
        /// Plays the undo sound when the move is taken back and the no-hint sound when it is
        /// refused.
        /// </summary>
        private void undoButton_Click(object sender, EventArgs e)
        {
            if (ActiveChild == null)
            {
                // Like Restart, Undo is refused while the win animation runs, as the animation
                // needs every card in the two piles.
                if (!playWinAnim && Undo())
                {
                    KillHint();
                    game.SoundsEngine.PlaySoundEffect("sounds/undo");
                }
                else
                {
                    game.SoundsEngine.PlaySoundEffect("sounds/nohint");
                }
            }
        }

        /// <summary>
        /// A restart is offered only when there is something to undo and neither animation is
        /// running; the confirmation dialog then pops in.
        /// </summary>
        private void restartButton_Click(object sender, EventArgs e)
        {
            if (ActiveChild == null)
            {
                if (CanUndo() && !playDealAnim && !playWinAnim)
                {
                    if (GamePage.Current != null)
                    {
                        GamePage.Current.HideAd();
                    }
                    restartDialog.CurGame = Salad.CurrentGame.TriPeaks;
                    restartDialog.ChildPopIn();
                }
                else
                {
                    game.SoundsEngine.PlaySoundEffect("sounds/nohint");
                }
            }
        }

        /// <summary>
        /// Only clears the page's bar when this screen installed one.
        /// </summary>
        private void RemoveAppBar()
        {
            if (appBar != null)
            {
                GamePage.Current.ApplicationBar = null;
                appBar = null;
            }
        }

        /// <summary>
        /// With markGState the gesture moves to MadeSelection; every call in this file passes
        /// false.
        /// </summary>
        private void Deselect(bool markGState)
        {
            selectedCard = null;
            if (markGState)
            {
                gState = TriPeaksGestureState.MadeSelection;
            }
        }

        /// <summary>
        /// Besides resetting the hint state, this clears the glow on every card, because
        /// UpdateHintInfo sets the glow again on every frame.
        /// </summary>
        public override void KillHint()
        {
            base.KillHint();
            ShowingHint = false;
            HintTime = TimeSpan.Zero;
            foreach (Card c in allCards)
            {
                c.Glowing = false;
            }
        }

        /// <summary>
        /// While a hint is shown, time accumulates until HINT_TIME. Until then each frame makes
        /// either the first deck card or the hinted row card glow, depending on whether HintX
        /// equals DECK_HINT_CONST.
        /// </summary>
        private void UpdateHintInfo(GameTime gameTime)
        {
            if (ShowingHint)
            {
                HintTime += gameTime.ElapsedGameTime;
                if (HintTime > HINT_TIME)
                {
                    KillHint();
                }
                else
                {
                    if (HintX == DECK_HINT_CONST)
                    {
                        if (deckPile.Count > 0)
                        {
                            deckPile.First().Glowing = true;
                        }
                    }
                    else if (HintX >= 0 && HintY >= 0)
                    {
                        row[HintX][HintY].Glowing = true;
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: input is read before the hint and layout so that a tap's effect is
        /// laid out in the same frame. When no game is in progress, the ad is hidden and the
        /// new-game dialog is shown, and nothing else runs.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (!GameInProgress)
            {
                GamePage.Current.HideAd();
                newGameDialog.ChildFadeIn();
                return;
            }
            else if (!GamePage.Current.AdVisible && !game.IsTransitioning && !newGameDialog.Visible && !themeDialog.Visible && !instructionsDialog.Visible && !restartDialog.Visible && !statsDialog.Visible)
            {
                SetupAdvertising();
            }
            else if (newGameDialog.Visible || themeDialog.Visible || instructionsDialog.Visible || restartDialog.Visible || statsDialog.Visible)
            {
                if (GamePage.Current != null)
                {
                    GamePage.Current.HideAd();
                }
            }

            // keepingTime is turned off when the win animation starts, which freezes the clock
            // used for the time bonus.
            if (keepingTime)
            {
                ElapsedTime += gameTime.ElapsedGameTime;
            }
            UpdateUserInput(gameTime);
            UpdateHintInfo(gameTime);
            // The flag is static on Card, so it switches animation length for every card at once
            // while the game is won.
            Card.UseLongAnimations = GameWon;
            
            if (playWinAnim)
            {
                UpdateWinAnim(gameTime);
            }
            else if (GameInProgress)
            {
                UpdateCards(gameTime);
                UpdateWinningConditions(gameTime);
            }
        }

        /// <summary>
        /// On each event it launches one card: all deck cards first, then the dealt pile, which
        /// assumes the two piles together hold 52 cards. After the last launch it waits 3000 ms;
        /// the next event then ends the game unless the score popup is showing.
        /// </summary>
        private void UpdateWinAnim(GameTime gameTime)
        {
            if (gameTime.TotalGameTime >= nextWinAnimEvent)
            {
                if (winAnimCard == 0)
                {
                    winAnimVels = new Dictionary<Card,Vector2>();
                }
                if (winAnimCard < 52)
                {
                    Card card;
                    if (winAnimCard < deckPile.Count)
                    {
                        card = deckPile[winAnimCard];
                    }
                    else
                    {
                        card = dealtPile[winAnimCard - deckPile.Count];
                    }
                    // X velocity is uniform in [-6, 6) and Y velocity in (-20.5, -10], so every
                    // card starts upward.
                    winAnimVels[card] = new Vector2(
                        (float)rand.NextDouble() * 12 - 6,
                        (float)rand.NextDouble() * -10.5f - 10);
                    // Small sideways speeds are pushed out to 2 so that cards visibly spread; for
                    // example, an X of 1.3 becomes 2.0 and -0.4 becomes -2.0. An X of exactly 0 is
                    // left as it is.
                    if (winAnimVels[card].X > 0 && winAnimVels[card].X < 2)
                    {
                        winAnimVels[card] = new Vector2(2.0f, winAnimVels[card].Y);
                    }
                    else if (winAnimVels[card].X < 0 && winAnimVels[card].X > -2)
                    {
                        winAnimVels[card] = new Vector2(-2.0f, winAnimVels[card].Y);
                    }
                    // Deck cards are thrown one and a half times higher and are spaced a further
                    // 150 ms apart.
                    if (winAnimCard < deckPile.Count)
                    {
                        winAnimVels[card] *= new Vector2(1.0f, 1.5f);
                    }
                    winAnimCard++;
                    if (winAnimCard < 52)
                    {
                        // Cards are launched 50 to 149 ms apart, since the upper bound of
                        // Random.Next is exclusive.
                        nextWinAnimEvent = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(rand.Next(50, 150));
                        if (winAnimCard < deckPile.Count)
                        {
                            nextWinAnimEvent += TimeSpan.FromMilliseconds(150);
                        }
                    }
                    else
                    {
                        nextWinAnimEvent = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(3000);
                    }
                }
                else if (!ShowingScorePopup)
                {
                    // Ending the game makes the next Update open the new-game dialog.
                    gameEndAnim = TriPeaksGameEndAnimState.Fading;
                    finalScoreAnim = BaseScore;
                    gameWonTime = gameTime.TotalGameTime;
                    GameInProgress = false;
                }
            }
            // Runs every frame, and the physics is measured in frames. Position moves by the
            // velocity, and gravity then adds 1 to Y. A card below the floor has its Y velocity
            // reversed and scaled by 0.95 and is clamped to the floor. For example, vy 15 becomes
            // -14.25 and then -13.25 after gravity. In portrait the floor is raised by the
            // application bar width.
            foreach (Card c in allCards)
            {
                if (winAnimVels.ContainsKey(c))
                {
                    c.RenderPos += winAnimVels[c];

                    if (c.RenderPos.Y > DrawMode.BaseHeight - c.CardHeight - (DrawMode == portraitDraw ? SolitaireGame.APP_BAR_WIDTH : 0))
                    {
                        winAnimVels[c] = winAnimVels[c] * new Vector2(1.0f, -0.95f);
                        c.Update(gameTime, new Vector2(c.RenderPos.X, DrawMode.BaseHeight - c.CardHeight - (DrawMode == portraitDraw ? SolitaireGame.APP_BAR_WIDTH : 0)));
                    }
                    winAnimVels[c] = winAnimVels[c] + new Vector2(0, 1);
                }
                else
                {
                    c.Update(gameTime, c.RenderPos);
                }
            }
        }

        /// <summary>
        /// Computes each card's target slot and its revealed, darkened and size state, then hands
        /// the slot to Card.Update. It runs every frame while a game is in progress, and it also
        /// runs once with null from Initialize.
        /// </summary>
        public void UpdateCards(GameTime gameTime)
        {
            if (row == null) return; // not set up yet

            // Neighbouring cards overlap. Horizontal spacing is 85% of the card width (74% in
            // portrait), and each row drops by 75% of the card height.
            int hSpace = (int)(CurrentCardWidth * 0.85f);
            int vSpace = (int)(CurrentCardHeight * 0.75f);
            bool any_marked = false;
            int center = 179;
            int top = 8;
            if (DrawMode == portraitDraw)
            {
                hSpace = (int)(CurrentCardWidth * 0.74f);
                center -= 75;
            }
            // Left anchors of the three peaks, spaced three horizontal steps apart.
            int[] offset = new int[] { center, center + hSpace * 3, center + 2 * hSpace * 3 };
            for (int i = 0; i < row.Length; i++)
            {
                int cardsPerBump = row[i].Length / PEAKS;
                int totalWidth = (cardsPerBump - 1) * hSpace + CurrentCardWidth;
                for (int j = 0; j < row[i].Length; j++)
                {
                    Card card = row[i][j];
                    if (card != null)
                    {
                        if (card.Marked)
                        {
                            any_marked = true;
                        }
                        // During the deal, a row card keeps its face-down state until it stops
                        // being Marked; otherwise it is face up whenever the model says it is
                        // visible.
                        if ((playDealAnim && !card.Marked) || !playDealAnim)
                        {
                            card.Revealed = IsRowCardVisible(i, j);
                        }
                        card.Size = CurrentCardSize;
                        // A hint darkens every row card but the hinted one. A selection darkens
                        // all but the selected card, but only once the finger has lifted. With
                        // neither, no card is darkened.
                        if (ShowingHint)
                        {
                            card.Darkened = (HintX != i || HintY != j);
                        }
                        else if (selectedCard != null && !PressingCard)
                        {
                            card.Darkened = true;
                            if (card.Darkened && selectedCard == card) card.Darkened = false;
                        }
                        else if (selectedCard == null)
                        {
                            card.Darkened = false;
                        }
                        Vector2 tmpPos;
                        if (i != 3)
                        {
                            // For rows other than 3, j / cardsPerBump picks the peak and j %
                            // cardsPerBump the slot within it, and each peak's cards are centered
                            // on its anchor. For example, with two cards per peak, j = 3 lands in
                            // peak 1, slot 1, at x = center + 3h + h - totalWidth/2.
                            tmpPos = new Vector2(offset[j / cardsPerBump] + j % cardsPerBump * hSpace - totalWidth / 2, top + i * vSpace);
                        }
                        else
                        {
                            // Row 3 is one continuous line from the first anchor, shifted left by
                            // half a step so that its cards sit between those of the row above.
                            tmpPos = new Vector2(center + j * hSpace - totalWidth / 2 - hSpace / 2, top + i * vSpace);
                        }
                        card.Update(gameTime, tmpPos);
                    }
                }
            }
            // The deal animation ends as soon as no row card is Marked; the Marked state of dealt
            // cards is not checked.
            if (playDealAnim && !any_marked) playDealAnim = false;
            for (int i = 0; i < deckPile.Count; i++)
            {
                Card c = deckPile[i];
                c.Size = CurrentCardSize;
                c.Revealed = false;
                if (ShowingHint)
                {
                    c.Darkened = (HintX != DECK_HINT_CONST);
                }
                else
                {
                    c.Darkened = false;
                }
                if (DrawMode == portraitDraw)
                {
                    // The deck fans a little to the left as it grows: (i + 5) / 7 * 8 gives 0 for
                    // i of 0 and 1, 8 for i from 2 to 8, and 16 from i = 9.
                    c.Update(gameTime, new Vector2(deckTargetPortrait.X - (i + 5) / 7 * 8, deckTargetPortrait.Y));
                }
                else
                {
                    c.Update(gameTime, new Vector2(deckTarget.X - (i + 5) / 7 * 8, deckTarget.Y));
                }
            }
            for (int i = 0; i < dealtPile.Count; i++)
            {
                Card c = dealtPile[i];
                c.Size = CurrentCardSize;
                // Dealt cards stay face down until the deal animation has finished, and then they
                // all share one spot.
                if (!playDealAnim)
                {
                    c.Revealed = true;
                }
                c.Darkened = false;
                if (DrawMode == portraitDraw)
                {
                    c.Update(gameTime, new Vector2(dealtTargetPortrait.X, dealtTargetPortrait.Y));
                }
                else
                {
                    c.Update(gameTime, new Vector2(dealtTarget.X, dealtTarget.Y));
                }
            }
        }

        /// <summary>
        /// Returns the straight-line distance from vect to the center of rect.
        /// </summary>
        private float DistanceToCenter(Rectangle rect, Vector2 vect)
        {
            Vector2 rectVec = new Vector2(rect.Center.X, rect.Center.Y);
            return (rectVec - vect).Length();
        }


        /// <summary>
        /// Only the first touch in the collection drives input. In LandscapeRight the layout is
        /// drawn shifted right by the application bar width, so the touch is shifted back by the
        /// same amount before hit-testing.
        /// </summary>
        private void UpdateUserInput(GameTime gameTime)
        {
            TouchCollection tc = GetTrueTouchState();
            Vector2 orientationOffset = Vector2.Zero;
            if (DrawMode == landscapeDraw && GamePage.Current.Orientation == PageOrientation.LandscapeRight)
            {
                orientationOffset.X = -SolitaireGame.APP_BAR_WIDTH;
            }
            if (tc.Count > 0)
            {
                curTouch = tc[0];
                Vector2 newPos = curTouch.Position + orientationOffset;
                int selRowIndex = -1;
                int selIndex = -1;
                // Finds where the selected card sits in the rows. The indexes stay -1 when nothing
                // is selected or the card has already left the rows, and every branch below then
                // refuses to play it.
                if (selectedCard != null)
                {
                    for (int j = 0; j < ROWS; j++)
                    {
                        for (int k = 0; k < row[j].Length; k++)
                        {
                            if (row[j][k] != null && row[j][k].Equals(selectedCard))
                            {
                                selRowIndex = j;
                                selIndex = k;
                                break;
                            }
                        }
                    }
                }
                if (gState == TriPeaksGestureState.Inactive && curTouch.State == TouchLocationState.Pressed)
                {
                    // A new press is ignored once the game is won, while the update box is shown,
                    // or before the rows exist.
                    if (GameWon || ShowingUpdateBox || row == null) return;
                    // A press on the deck draws the next card, and the gesture becomes
                    // PressedDeck, so no card gesture starts until every finger lifts.
                    if ((DrawMode == landscapeDraw && deckTarget.Contains((int)newPos.X, (int)newPos.Y)) ||
                        (DrawMode == portraitDraw && deckTargetPortrait.Contains((int)newPos.X, (int)newPos.Y)))
                    {
                        if (deckPile.Count > 0)
                            game.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                        else
                            game.SoundsEngine.PlaySoundEffect("sounds/nohint");
                        DeckCards();
                        gState = TriPeaksGestureState.PressedDeck;
                    }
                    // Tapping the dealt pile plays the currently selected card if the model allows
                    // it, which gives a tap-card-then-tap-pile way to move.
                    if ((DrawMode == landscapeDraw && dealtTarget.Contains((int)newPos.X, (int)newPos.Y)) ||
                        (DrawMode == portraitDraw && dealtTargetPortrait.Contains((int)newPos.X, (int)newPos.Y)))
                    {
                        if (selRowIndex != -1 && selIndex != -1 && CanRemoveCard(selRowIndex, selIndex))
                        {
                            RemoveCard(selRowIndex, selIndex);
                        }
                    }
                    // Cards are scanned from the bottom row upward. A hit on a visible card selects
                    // it, and a hit on a covered card clears the selection unless a visible card
                    // lying over it was hit first.
                    for (int k = 3; k >= 0; k--)
                    {
                        for (int j = 0; j < row[k].Length; j++)
                        {
                            Card card = row[k][j];
                            if (card != null)
                            {
                                if (card.GetBounds(card.RenderPos).Contains((int)newPos.X, (int)newPos.Y))
                                {
                                    if (IsRowCardVisible(k, j))
                                    {
                                        firstTouchPos = newPos;
                                        touchId = curTouch.Id;
                                        lastSelectedCard = selectedCard;
                                        selectedCard = card;
                                        gState = TriPeaksGestureState.PressedCard;
                                        PressingCard = true;
                                        game.SoundsEngine.PlaySoundEffect("sounds/cardselect");
                                    }
                                    else if (gState != TriPeaksGestureState.PressedCard)
                                        selectedCard = lastSelectedCard = null;
                                }
                            }
                        }
                    }
                }
                else if (gState == TriPeaksGestureState.PressedCard)
                {
                    // Switches to the touch that started the press.
                    tc.FindById(touchId, out curTouch);
                    if (curTouch.State == TouchLocationState.Moved)
                    {
                        Vector2 diffPos = newPos - firstTouchPos;
                        // A drag only starts if the pressed card is still in the rows and still
                        // visible.
                        if (diffPos.Length() > DRAG_OFFSET && selRowIndex != -1 && selIndex != -1 && IsRowCardVisible(selRowIndex, selIndex))
                        {
                            selectedCard.Dragging = true;
                            gState = TriPeaksGestureState.DraggingCard;
                        }
                    }
                    else if (curTouch.State == TouchLocationState.Released)
                    {
                        Vector2 diffPos = newPos - firstTouchPos;
                        // A release that barely moved is a tap and plays the card if allowed. If
                        // the card cannot be played, it stays selected, and because PressingCard
                        // goes false the other cards are darkened on the next layout.
                        if (diffPos.Length() < DRAG_OFFSET && selRowIndex != -1 && selIndex != -1 && CanRemoveCard(selRowIndex, selIndex))
                        {
                            RemoveCard(selRowIndex, selIndex);
                        }
                        gState = TriPeaksGestureState.Inactive;
                        PressingCard = false;
                    }
                }
                else if (gState == TriPeaksGestureState.DraggingCard)
                {
                    tc.FindById(touchId, out curTouch);
                    if (curTouch.State == TouchLocationState.Moved)
                    {
                        // The dragged card's top-left follows the finger; UpdateCards leaves it
                        // alone while Dragging is set.
                        selectedCard.RenderPos = newPos;
                    }
                    else if (curTouch.State == TouchLocationState.Released)
                    {
                        selectedCard.Dragging = false;
                        // Every dealt card is laid out at the same spot, so the first one's
                        // position stands for the pile. If the drop is too far or not allowed, the
                        // card stays in the rows, and UpdateCards passes it its slot again.
                        if (dealtPile.Count > 0)
                        {
                            if (((dealtPile[0].RenderPos - selectedCard.RenderPos).Length() < DROP_DISTANCE) &&
                                selRowIndex != -1 && selIndex != -1 && CanRemoveCard(selRowIndex, selIndex))
                            {
                                RemoveCard(selRowIndex, selIndex);
                            }
                        }
                    }
                }
            }
            else
            {
                // With no touches, any gesture ends.
                gState = TriPeaksGestureState.Inactive;
                PressingCard = false;
            }
            base.Update(gameTime);
        }

        /// <summary>
        /// Counts the game as played in the app settings before dealing.
        /// </summary>
        public override void ButtonSelected(int button)
        {
            if (button == NEW_GAME_BUTTON)
            {
                AppSettingsManager.AppSettings.TriPeaksGamesPlayed++;
                Deal();
            }
        }

        /// <summary>
        /// The base never draws the new-game button; Draw renders it with its own fade. The button
        /// can only be clicked while the no-moves popup is showing.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            if (button == NEW_GAME_BUTTON)
            {
                if (ShowingNewGamePopup)
                    return GameButtonState.ClickableInvisible;
                else
                    return GameButtonState.NonClickableInvisible;
            }
            return GameButtonState.ClickableNormal;
        }

        /// <summary>
        /// Raises the no-moves popup and restarts its fade timer when no move remains, and lowers
        /// it again if a move appears, for example after an undo. A won game starts the win
        /// animation once, after no card is Marked any longer.
        /// </summary>
        private void UpdateWinningConditions(GameTime gameTime)
        {
            if (!GameWon && GameInProgress && !AnyMovesLeft && !ShowingNewGamePopup)
            {
                ShowingNewGamePopup = true;
                noMovesLeftTime = TimeSpan.Zero;
            }
            else if (AnyMovesLeft && ShowingNewGamePopup)
            {
                ShowingNewGamePopup = false;
            }

            if (ShowingNewGamePopup)
            {
                noMovesLeftTime += gameTime.ElapsedGameTime;
            }

            if (GameWon)
            {
                if (GameInProgress
                    && !allCards.Any(card => card.Marked)
                    && !playWinAnim)
                {
                    // Lays the cards out one last time so that the animation starts from their
                    // current slots.
                    UpdateCards(gameTime);
                    keepingTime = false;
                    playWinAnim = true;
                    winAnimCard = 0;
                    nextWinAnimEvent = gameTime.TotalGameTime;
                    // The card bonus grows with the cube of cards left in the deck, at 23 per
                    // unit, with a floor of 100 when any remain. For example, 1 card gives 23,
                    // raised to 100; 2 gives 184; 3 gives 621; an empty deck gives 0.
                    CardBonus = deckPile.Count * deckPile.Count * deckPile.Count * 23;
                    if (CardBonus > 0 && CardBonus < 100)
                    {
                        CardBonus = 100;
                    }
                    // The time bonus is inversely proportional to the play time. For example, 170
                    // seconds gives 1000. The clock starts with the first deck tap, so a game won
                    // without one has 0 seconds; times under a second count as one second.
                    TimeBonus = (int)(BONUS_CONST / Math.Max(1, ElapsedTime.TotalSeconds));
                    // Statistics are updated here, once per win, since playWinAnim blocks this
                    // branch from running again.
                    AppSettingsManager.AppSettings.TriPeaksGamesWon++;
                    AppSettingsManager.AppSettings.TriPeaksHighScore = Math.Max(FinalScore, AppSettingsManager.AppSettings.TriPeaksHighScore);
                }
            }
        }

        /// <summary>
        /// The back button leaves for the main menu through a screen transition.
        /// </summary>
        internal override void OnBackButton()
        {
            game.StartTransition("mainMenu");
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            batch.SaveContext();
            // Shifts all drawing right by the application bar width in LandscapeRight, matching
            // the offset applied to touches; RestoreContext at the end undoes it.
            if (DrawMode == landscapeDraw && GamePage.Current.Orientation == PageOrientation.LandscapeRight)
            {
                batch.TranslateContext(new Vector2(SolitaireGame.APP_BAR_WIDTH, 0));
            }

            // The marker under the deck spot is drawn only during normal play, centred on the
            // deck's card slot.
            if (GameInProgress && !playWinAnim && !ShowingScorePopup)
            {
                Texture2D circle = AssetHelper.GetTexture("deckover");
                Vector2 deckBase = new Vector2();
                if (DrawMode == portraitDraw)
                {
                    deckBase.X = deckTargetPortrait.X + CurrentCardWidth / 2;
                    deckBase.Y = deckTargetPortrait.Y + CurrentCardHeight / 2;
                }
                else
                {
                    deckBase.X = deckTarget.X + CurrentCardWidth / 2;
                    deckBase.Y = deckTarget.Y + CurrentCardHeight / 2;
                }
                batch.DrawAssetCentered(circle, deckBase, Color.White);
            }
            if (GameInProgress)
            {
                // Cards are hidden only while a transition and the win animation run together.
                if (!game.IsTransitioning || !playWinAnim)
                {
                    // Two passes: settled cards first, then Marked, dragged or glowing ones, so
                    // that moving, dragged and hinted cards are never covered.
                    foreach (Card card in allCards)
                        if (!card.Marked && !card.Dragging && !card.Glowing)
                            card.Draw(batch);
                    foreach (Card card in allCards)
                        if (card.Marked || card.Dragging || card.Glowing)
                            card.Draw(batch);
                }
            }
            Vector2 scoreCenter = new Vector2();
            Vector2 timeLoc = new Vector2();
            FontMode fontMode = FontMode.LeftJustify;
            int width = 0;
            {
                int minutes = (int)ElapsedTime.TotalMinutes;
                int seconds = ElapsedTime.Seconds;
                // Minutes are the whole number of minutes and seconds are padded to two digits;
                // for example, 125 seconds shows as "2:05".
                string time = String.Format(CultureInfo.InvariantCulture, "{0}:{1}", minutes, seconds.ToString("00"));
                // Portrait uses the large box near the bottom with a right-justified score.
                // Landscape uses the small box at the top right, with the time and score
                // left-justified.
                if (DrawMode == portraitDraw)
                {
                    batch.Draw(AssetHelper.GetTexture("scoring/scoretimelarge"), new Vector2(30, 600), Color.White);
                    timeLoc.X = 80;
                    timeLoc.Y = 604;
                    scoreCenter.X = 406;
                    scoreCenter.Y = 604;
                    fontMode = FontMode.RightJustify;
                    width = LARGE_INFO_WIDTH;
                }
                else
                {
                    batch.Draw(AssetHelper.GetTexture("scoring/scoretimesmall"), new Vector2(608, 9), Color.White);
                    timeLoc.X = 642;
                    timeLoc.Y = 11;
                    scoreCenter.X = 642;
                    scoreCenter.Y = 38;
                    width = INFO_WIDTH;
                }
                // The time and score are each drawn with three Consolas sizes, from 22 down to 12,
                // within the width chosen for the current layout.
                batch.DrawFittedString(time, timeLoc, FontMode.LeftJustify, width, Color.Black, new SpriteFont[] { AssetHelper.GetFont("fonts/Consolas22"), AssetHelper.GetFont("fonts/Consolas16"), AssetHelper.GetFont("fonts/Consolas12") });

                batch.DrawFittedString(BaseScore.ToString(), scoreCenter, fontMode, width, Color.Black, new SpriteFont[] { AssetHelper.GetFont("fonts/Consolas22"), AssetHelper.GetFont("fonts/Consolas16"), AssetHelper.GetFont("fonts/Consolas12") });
            }

            if (ShowingNewGamePopup)
            {
                // Opacity rises linearly over NO_MOVE_TIME and is capped at 1; for example, 500 ms
                // after the popup appears, the button is drawn at half opacity.
                float opacity = (float)Math.Min(1, noMovesLeftTime.TotalMilliseconds / NO_MOVE_TIME.TotalMilliseconds);
                Texture2D inactiveButton = AssetHelper.GetTexture("tripeaks/newgamebutton");
                batch.DrawAssetCentered(inactiveButton, DrawMode.Buttons[NEW_GAME_BUTTON].Center, Color.White * opacity);
            }
            batch.RestoreContext();
        }
    }
}
