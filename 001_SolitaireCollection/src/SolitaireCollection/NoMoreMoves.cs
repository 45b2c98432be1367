/*
 * Shows Spider's no-more-moves dialog with restart, keep-trying and new-game buttons, laid out for
 * landscape and portrait screens. Initialize registers the dialog textures and places the buttons
 * for each layout. A selected button changes the shared Spider model, looked up from the game
 * under "spiderModel", and then always closes the dialog. Draw paints the dialog image and then
 * the buttons.
 */
using System;

using Microsoft.Xna.Framework;

using Salad;

namespace SolitaireCollection {
    public class NoMoreMoves : SaladGameComponent {
        //The buttons
        public const int RESTART_BUTTON = 0;
        public const int KEEP_TRYING_BUTTON = 1;
        public const int NEW_GAME_BUTTON = 2;

        /// <summary>
        /// The x positions of the buttons are half of these widths: 400 of 800 and 240 of 480.
        /// </summary>
        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        public NoMoreMoves(SaladGame game) : base(game) {
        }

        public override void Initialize() {
            base.Initialize();
            RegisterDemandAssets(new string[] {"spider/restartgamebutton", "spider/keeptryingbutton", "spider/gameovernewgamebutton", "spider/gameoverdialog"});

            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(400.0f, 185.0f), "spider/restartgamebutton", 1.0f),
                new GameButton(new Vector2(400.0f, 295.0f), "spider/keeptryingbutton", 1.0f),
                new GameButton(new Vector2(400.0f, 405.0f), "spider/gameovernewgamebutton", 1.0f)
            });
            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(240.0f, 270.0f), "spider/restartgamebutton", 1.0f),
                new GameButton(new Vector2(240.0f, 380.0f), "spider/keeptryingbutton", 1.0f),
                new GameButton(new Vector2(240.0f, 490.0f), "spider/gameovernewgamebutton", 1.0f)
            });
        }

        internal override void OnBackButton() {
            base.OnBackButton();
            // Back acts like keep trying, which changes nothing in the model and only closes the
            // dialog.
            ButtonSelected(KEEP_TRYING_BUTTON);
        }
        public override void ButtonSelected(int button) {
            SpiderModelUI model = (SpiderModelUI)saladGame["spiderModel"];
            switch (button) {
                case RESTART_BUTTON:
                    // Removing from the end trims the undo history to one entry before
                    // RestoreUndo. For example, five entries become one after four removals.
                    while (model.undoHistory.Count > 1) {
                        model.undoHistory.RemoveAt(model.undoHistory.Count - 1);
                    }
                    model.RestoreUndo();
                    model.MovesMade = 0;
                    model.SetsRemoved = 0;
                    // Clearing this flag lets the dialog appear again in the restarted deal.
                    model.HasShownNoMoreMovesDialog = false;
                    model.GameOverTime = TimeSpan.Zero;
                    break;
                case NEW_GAME_BUTTON:
                    // The finished game is counted under the current mode before ResetGame starts
                    // the next one.
                    if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Regular) {
                        AppSettingsManager.AppSettings.SpiderClassicGamesPlayed++;
                    } else {
                        AppSettingsManager.AppSettings.SpiderMiniGamesPlayed++;
                    }
                    model.ResetGame(true);
                    break;
            }
            // Every value reaches this call, including keep trying and any unmatched number.
            ChildPopOut();
        }

        public override void Draw(GameTime gameTime) {
            base.Draw(gameTime);

            // The dialog is drawn before DrawAllButtons so that the buttons appear on top of it.
            if (DrawMode == portraitDraw) {
                batch.DrawAssetCentered(AssetHelper.GetTexture("spider/gameoverdialog"), new Vector2(240.0f, 320.0f), Color.White);
            }
            else {
                batch.DrawAssetCentered(AssetHelper.GetTexture("spider/gameoverdialog"), new Vector2(400.0f, 240.0f), Color.White);
            }

            DrawAllButtons();
        }
    }
}
