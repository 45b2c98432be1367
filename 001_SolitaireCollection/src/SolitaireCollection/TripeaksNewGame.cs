/*
 * Shows the Tri-Peaks start dialog with a start button and a main-menu button, centring one
 * background image in either orientation. Start increments TriPeaksGamesPlayed, deals through the
 * model looked up from the game and closes. The main-menu button starts the transition to the main
 * menu and closes. Back closes, and goes to the main menu only when no game is in progress.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
    public class TripeaksNewGame : SaladGameComponent
    {
        /// <summary>
        /// START_BUTTON has no initializer and keeps the int default of 0, matching the first
        /// button in each array. MAIN_MENU_BUTTON is the second.
        /// </summary>
        public int START_BUTTON;
        public int MAIN_MENU_BUTTON = 1;

        public TriPeaksModelUI Model
        {
            // The as cast gives null if the entry is missing or not a TriPeaksModelUI. Deal and
            // GameInProgress would then throw NullReferenceException.
            get { return saladGame["triPeaksModel"] as TriPeaksModelUI; }
        }

        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        public TripeaksNewGame(SaladGame game) : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(240, 465), "portraitstartbutton", 1.0f),
                new GameButton(new Vector2(240, 355), "tripeaks/mainmenubutton", 1.0f)
            });

            // Landscape uses the same start-button texture as portrait; it is the only start
            // texture listed in RegisterDemandAssets below.
            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(400, 385), "portraitstartbutton", 1.0f),
                new GameButton(new Vector2(400, 275), "tripeaks/mainmenubutton", 1.0f)
            });

            RegisterDemandAssets(new string[]{"portraitstartbutton", "tripeaks/mainmenubutton", "tripeaks/newgamedialog"});
        }

        internal override void OnBackButton()
        {
            if (Model.GameInProgress)
            {
                ChildPopOut();
            }
            else
            {
                ChildPopOut();
                saladGame.StartTransition("mainMenu");
            }
        }

        public override void ButtonSelected(int button)
        {
            if (button == START_BUTTON)
            {
                AppSettingsManager.AppSettings.TriPeaksGamesPlayed++;
                Model.Deal();
                ChildPopOut();
            }
            else if (button == MAIN_MENU_BUTTON)
            {
                saladGame.StartTransition("mainMenu");
                ChildPopOut();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Both orientations draw the same texture; only the centre changes, to the middle of a
            // 480-wide or an 800-wide screen.
            if (DrawMode == portraitDraw)
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("tripeaks/newgamedialog"), new Vector2(240, 320), Color.White);
            }
            else
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("tripeaks/newgamedialog"), new Vector2(400, 240), Color.White);
            }
            DrawAllButtons();
        }
    }
}
