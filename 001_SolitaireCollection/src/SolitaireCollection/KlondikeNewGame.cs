/*
 * Lets the player choose Klondike draw count, difficulty and scoring before a deal, in either
 * orientation. When shown, it copies the saved settings into the cur* fields. Option buttons
 * change only those working fields, and the three position properties turn them into the spots
 * where selector overlays are drawn over the buttons. The start button writes the choices back to
 * AppSettings, bumps the games-played counter for the chosen draw mode, deals through the model
 * looked up from the game and closes. The back button closes without saving.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
    public class KlondikeNewGame : SaladGameComponent
    {
        /// <summary>
        /// Button ids are positions in the arrays passed to InitializeDrawMode. ONE_DRAW_BUTTON has
        /// no initializer, so it keeps the int default of 0, which matches the first entry.
        /// </summary>
        public int ONE_DRAW_BUTTON;
        public int THREE_DRAW_BUTTON = 1;

        public int EASY_BUTTON = 2;
        public int HARD_BUTTON = 3;

        public int CLASSIC_BUTTON = 4;
        public int VEGAS_BUTTON = 5;
        public int NO_SCORE_BUTTON = 6;

        public int START_BUTTON = 7;

        /// <summary>
        /// Working copies of the options; they reach AppSettings only when START_BUTTON is pressed.
        /// </summary>
        public KlondikeDifficulty curDifficulty;
        public KlondikeScoringMode curScoring;
        public KlondikeDrawMode curDraw;

        public KlondikeModelUI Model
        {
            // The as cast gives null if the stored entry is missing or is not a KlondikeModelUI.
            // In that case the Deal and GameInProgress calls below throw NullReferenceException.
            get { return saladGame["klondikeModel"] as KlondikeModelUI; }
        }

        public Vector2 DrawModePos
        {
            get
            {
                // Each position follows the orientation and the current choice, so the selector
                // overlay lands on the draw button that matches curDraw.
                if (DrawMode == portraitDraw)
                {
                    if (curDraw == KlondikeDrawMode.OneCard)
                    {
                        return new Vector2(140, 155);
                    }
                    else
                    {
                        return new Vector2(140, 305);
                    }
                }
                else
                {
                    if (curDraw == KlondikeDrawMode.OneCard)
                    {
                        return new Vector2(200, 160);
                    }
                    else
                    {
                        return new Vector2(200, 300);
                    }
                }
            }
        }

        public Vector2 ScoreModePos
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    if (curScoring == KlondikeScoringMode.StandardScoring)
                    {
                        return new Vector2(105, 495);
                    }
                    else if (curScoring == KlondikeScoringMode.VegasScoring)
                    {
                        return new Vector2(240, 495);
                    }
                    else
                    {
                        // Any scoring value other than standard or Vegas falls through to the
                        // no-score button's position.
                        return new Vector2(375, 495);
                    }
                }
                else
                {
                    if (curScoring == KlondikeScoringMode.StandardScoring)
                    {
                        return new Vector2(590, 125);
                    }
                    else if (curScoring == KlondikeScoringMode.VegasScoring)
                    {
                        return new Vector2(590, 225);
                    }
                    else
                    {
                        return new Vector2(590, 325);
                    }
                }
            }
        }

        public Vector2 DifficultyPos
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    if (curDifficulty == KlondikeDifficulty.Easy)
                    {
                        return new Vector2(340, 153);
                    }
                    else
                    {
                        return new Vector2(340, 301);
                    }
                }
                else
                {
                    if (curDifficulty == KlondikeDifficulty.Easy)
                    {
                        return new Vector2(400, 158);
                    }
                    else
                    {
                        return new Vector2(400, 296);
                    }
                }
            }
        }

        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        public KlondikeNewGame(SaladGame game) : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            // Array order must match the *_BUTTON ids: draw count 0–1, difficulty 2–3, scoring
            // 4–6, start 7. Both orientations use the same order with different coordinates.
            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(140, 155), "klondike/onedraw", 1.0f),
                new GameButton(new Vector2(140, 305), "klondike/threedraw", 1.0f),

                new GameButton(new Vector2(340, 155), "klondike/easybutton", 1.0f),
                new GameButton(new Vector2(340, 305), "klondike/hardbutton", 1.0f),

                new GameButton(new Vector2(105, 495), "klondike/classicbutton", 1.0f),
                new GameButton(new Vector2(240, 495), "klondike/vegasbutton", 1.0f),
                new GameButton(new Vector2(375, 495), "klondike/noscorebutton", 1.0f),

                new GameButton(new Vector2(240, 580), "portraitstartbutton", 1.0f)
            });

            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(200, 160), "klondike/onedraw", 1.0f),
                new GameButton(new Vector2(200, 300), "klondike/threedraw", 1.0f),

                new GameButton(new Vector2(400, 160), "klondike/easybutton", 1.0f),
                new GameButton(new Vector2(400, 300), "klondike/hardbutton", 1.0f),

                new GameButton(new Vector2(590, 125), "klondike/classicbutton", 1.0f),
                new GameButton(new Vector2(590, 225), "klondike/vegasbutton", 1.0f),
                new GameButton(new Vector2(590, 325), "klondike/noscorebutton", 1.0f),

                new GameButton(new Vector2(400, 410), "landscapestartbutton", 1.0f)
            });


            // Lists every texture that Draw and the buttons use, including both orientation
            // backgrounds and the two selector overlays.
            RegisterDemandAssets(new string[]{
                "klondike/landscapenewgamedialog", "klondike/portraitnewgamedialog",
                "klondike/onedraw", "klondike/threedraw",
                "klondike/easybutton", "klondike/hardbutton",
                "klondike/classicbutton", "klondike/scoreselector", "klondike/modeselector",
                "klondike/vegasbutton", "klondike/noscorebutton",
                "portraitstartbutton", "landscapestartbutton"});
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            if (Visible)
            {
                // Reloaded on every show, so choices that were abandoned with the back button do
                // not carry over to the next opening.
                curDifficulty = AppSettingsManager.AppSettings.KlondikeDifficulty;
                curDraw = AppSettingsManager.AppSettings.KlondikeDraw;
                curScoring = AppSettingsManager.AppSettings.KlondikeScoring;
            }
        }

        public override void ButtonSelected(int button)
        {
            if (button == START_BUTTON)
            {
                AppSettingsManager.AppSettings.KlondikeDifficulty = curDifficulty;
                AppSettingsManager.AppSettings.KlondikeDraw = curDraw;
                AppSettingsManager.AppSettings.KlondikeScoring = curScoring;

                // The counter is chosen from the just-saved draw mode: one-card increments
                // KlondikeOneDrawGamesPlayed, and anything else increments the three-draw count.
                if (AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.OneCard)
                {
                    AppSettingsManager.AppSettings.KlondikeOneDrawGamesPlayed++;
                }
                else
                {
                    AppSettingsManager.AppSettings.KlondikeThreeDrawGamesPlayed++;
                }
                // Settings and the counter are updated before the deal, and the dialog closes only
                // after Deal returns.
                Model.Deal();
                ChildPopOut();
            }
            else if (button == ONE_DRAW_BUTTON)
            {
                curDraw = KlondikeDrawMode.OneCard;
            }
            else if (button == THREE_DRAW_BUTTON)
            {
                curDraw = KlondikeDrawMode.ThreeCard;
            }
            else if (button == CLASSIC_BUTTON)
            {
                curScoring = KlondikeScoringMode.StandardScoring;
            }
            else if (button == VEGAS_BUTTON)
            {
                curScoring = KlondikeScoringMode.VegasScoring;
            }
            else if (button == NO_SCORE_BUTTON)
            {
                curScoring = KlondikeScoringMode.NoScoring;
            }
            else if (button == EASY_BUTTON)
            {
                curDifficulty = KlondikeDifficulty.Easy;
            }
            else if (button == HARD_BUTTON)
            {
                curDifficulty = KlondikeDifficulty.Hard;
            }
        }

        internal override void OnBackButton()
        {
            // Both branches close the dialog, and only when no game is in progress does back also
            // start the transition to the main menu. The working choices are not written to
            // AppSettings on this path.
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

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // The background is drawn first, then the buttons, then the selectors, so each
            // selector appears over the button it marks.
            if (DrawMode == portraitDraw)
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("klondike/portraitnewgamedialog"), new Vector2(240, 320), Color.White);
            }
            else
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("klondike/landscapenewgamedialog"), new Vector2(400, 240), Color.White);
            }
            DrawAllButtons();

            batch.DrawAssetCentered(AssetHelper.GetTexture("klondike/modeselector"), DifficultyPos, Color.White);
            batch.DrawAssetCentered(AssetHelper.GetTexture("klondike/modeselector"), DrawModePos, Color.White);
            batch.DrawAssetCentered(AssetHelper.GetTexture("klondike/scoreselector"), ScoreModePos, Color.White);
        }
    }
}
