using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Salad;

namespace SolitaireCollection
{
    /// <summary>
    /// The review dialog gameComponent, which asks the user whether or not he/she wants to review the game, fading over
    /// </summary>
    public class ReviewDialog : SaladGameComponent
    {
        /// <summary>
        /// The ids are indexes into each draw mode's button array. Both modes must list Yes first
        /// and Close second.
        /// </summary>
        public const int YES_BUTTON = 0;
        public const int CLOSE_BUTTON = 1;

        /// <summary>
        /// Main menu accessor
        /// </summary>
        public MainMenu Menu
        {
            get
            {
                return (MainMenu)saladGame["mainMenu"];
            }
        }

        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="game">The salad game to assosciate this with</param>
        public ReviewDialog(SaladGame game) : base(game)
        {
        }

        /// <summary>
        /// Initializes this class
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // These names must match the textures used in the buttons and in Draw. They are loaded
            // on the first Child*In.
            RegisterDemandAssets("statistics/closebutton", "yesbutton", "reviewdialog");

            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(400, 390), "yesbutton", 1),
                new GameButton(new Vector2(800 - 190, 36), "statistics/closebutton", 1),
            });

            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(240, 540), "yesbutton", 1),
                new GameButton(new Vector2(480 - 36, 190), "statistics/closebutton", 1)
            });
        }

        /// <summary>
        /// What happens when our buttons get clicked
        /// </summary>
        /// <param name="button">The id of the button</param>
        public override void ButtonSelected(int button)
        {
            if (button == YES_BUTTON)
            {
                // The flag is set before the review task opens, so the setting records the choice
                // even if the task is dismissed.
                AppSettingsManager.AppSettings.ReviewedGameAlready = true;

                // This guard keeps repeated taps from opening the review task more than once while
                // the menu still flags it as showing.
                if (!Menu.ShowingRateTask)
                {
                    MarketplaceReviewTask reviewTask = new MarketplaceReviewTask();
                    reviewTask.Show();
                    Menu.ShowingRateTask = true;
                }
            }

            // Any button, Close included, dismisses the dialog without a transition.
            ChildPopOut();
        }

        /// <summary>
        /// Draws the dialog, and all buttons involved
        /// </summary>
        /// <param name="gameTime">The game time inwhich this game component last updated</param>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // The current mode is compared by reference to this instance's portraitDraw. Any other
            // mode uses the landscape layout.
            if (DrawMode == portraitDraw)
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("reviewdialog"), new Vector2(240, 400), Color.White);
            }
            else
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("reviewdialog"), new Vector2(400, 250), Color.White);
            }

            // Buttons are drawn after the dialog image so they appear on top of it.
            DrawAllButtons();
        }
    }

    /// <summary>
    /// Your typical restart dialog, which is transparent and asks the user to restart their game. Used in KLondike
    /// Spider, and FreeCell
    /// </summary>
    public class RestartDialog : SaladGameComponent
    {
        /// <summary>
        /// The ids index each draw mode's button array, Restart first and Keep Trying second, in
        /// both orientations.
        /// </summary>
        public const int RESTART_BUTTON = 0;
        public const int KEEP_TRYING_BUTTON = 1;

        /// <summary>
        /// The current game that we're restarting, important because of the differences in how they're implemented
        /// the code that we execute when were doing a restart
        /// </summary>
        public CurrentGame CurGame;

        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="game">The salad game to assosciate this with</param>
        public RestartDialog(SaladGame game) : base(game)
        {
        }

        /// <summary>
        /// Initializes this class
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            RegisterDemandAssets("spider/restartgamebutton", "spider/keeptryingbutton", "restartdialog");

            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(400, 285), "spider/restartgamebutton", 1),
                new GameButton(new Vector2(400, 405), "spider/keeptryingbutton", 1),
            });

            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(240, 370), "spider/restartgamebutton", 1),
                new GameButton(new Vector2(240, 490), "spider/keeptryingbutton", 1)
            });
        }

        /// <summary>
        /// Behaves as if they tapped the keep trying button
        /// </summary>
        internal override void OnBackButton()
        {
            base.OnBackButton();
            // Back acts like Keep Trying: it pops the dialog and never restarts the game.
            ButtonSelected(KEEP_TRYING_BUTTON);
        }

        /// <summary>
        /// What happens when our buttons get clicked
        /// </summary>
        /// <param name="button">The id of the button</param>
        public override void ButtonSelected(int button)
        {
            if (button == RESTART_BUTTON)
            {
                // The keys passed to saladGame must match the names the models are registered
                // under. Any CurGame not listed here restarts FreeCell.
                if (CurGame == CurrentGame.Klondike)
                {
                    ((KlondikeModelUI)saladGame["klondikeModel"]).Restart();
                }
                else if (CurGame == CurrentGame.Spider)
                {
                    ((SpiderModelUI)saladGame["spiderModel"]).Restart();
                }
                else if (CurGame == CurrentGame.TriPeaks)
                {
                    ((TriPeaksModelUI)saladGame["triPeaksModel"]).Restart();
                }
                else
                {
                    ((FreeCellModelUI)saladGame["freeCellModel"]).Restart();
                }
            }

            // The dialog closes after a restart as well as after Keep Trying.
            ChildPopOut();
        }

        /// <summary>
        /// Draws the dialog, and all buttons involved
        /// </summary>
        /// <param name="gameTime">The game time inwhich this game component last updated</param>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // This is a reference check against this dialog's portraitDraw. Any other mode uses
            // the landscape layout.
            if (DrawMode == portraitDraw)
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("restartdialog"), new Vector2(240, 320), Color.White);
            }
            else
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("restartdialog"), new Vector2(400, 240), Color.White);
            }

            DrawAllButtons();
        }
    }
}
