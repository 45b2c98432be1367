/*
 * Lets the player choose Spider difficulty (beginner, intermediate or expert) and mode (classic or
 * mini) before starting. When shown, it loads the saved settings into curDifficulty and curMode.
 * Option buttons edit only those fields, and DifficultyPos and GameModePos map them to where the
 * selector overlays are drawn over the buttons. Start saves both choices, increments the classic
 * or mini games-played counter, resets the model with true and closes. Back closes without saving,
 * and also heads to the main menu when no game is in progress.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
    public class SpiderNewGame : SaladGameComponent
    {
        /// <summary>
        /// Ids match positions in the InitializeDrawMode arrays. BEGINNER_BUTTON has no initializer
        /// and keeps the int default of 0, which is the first entry.
        /// </summary>
        public int BEGINNER_BUTTON;
        public int INTERMEDIATE_BUTTON = 1;
        public int EXPERT_BUTTON = 2;

        public int CLASSIC_BUTTON = 3;
        public int MINI_BUTTON = 4;

        public int START_BUTTON = 5;

        public SpiderGameDifficulty curDifficulty;
        public SpiderGameMode curMode;

        public SpiderModelUI Model
        {
            // The as cast gives null if the entry is missing or has another type. ResetGame and
            // GameInProgress would then throw NullReferenceException.
            get { return saladGame["spiderModel"] as SpiderModelUI; }
        }

        public Vector2 GameModePos
        {
            get
            {
                if (DrawMode == portraitDraw)
                {
                    if (curMode == SpiderGameMode.Regular)
                    {
                        return new Vector2(140, 450);
                    }
                    else
                    {
                        // Any mode other than Regular takes the mini button's position.
                        return new Vector2(340, 450);
                    }
                }
                else
                {
                    if (curMode == SpiderGameMode.Regular)
                    {
                        return new Vector2(570, 170);
                    }
                    else
                    {
                        return new Vector2(570, 300);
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
                    if (curDifficulty == SpiderGameDifficulty.Beginner)
                    {
                        return new Vector2(105, 175);
                    }
                    else if (curDifficulty == SpiderGameDifficulty.Intermediate)
                    {
                        return new Vector2(240, 175);
                    }
                    else
                    {
                        // Any difficulty other than beginner or intermediate falls through to the
                        // expert button's position.
                        return new Vector2(375, 175);
                    }
                }
                else
                {
                    // In landscape, beginner and intermediate share a row at y 170, and expert
                    // sits below at x 240, midway between 160 and 320.
                    if (curDifficulty == SpiderGameDifficulty.Beginner)
                    {
                        return new Vector2(160, 170);
                    }
                    else if (curDifficulty == SpiderGameDifficulty.Intermediate)
                    {
                        return new Vector2(320, 170);
                    }
                    else
                    {
                        return new Vector2(240, 300);
                    }
                }
            }
        }

        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        public SpiderNewGame(SaladGame game) : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            // Order must match the ids: difficulty 0–2, mode 3–4, start 5. Both orientations use
            // the same order.
            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(105, 175), "spider/beginnerbutton", 1.0f),
                new GameButton(new Vector2(240, 175), "spider/intermediatebutton", 1.0f),
                new GameButton(new Vector2(375, 175), "spider/expertbutton", 1.0f),

                new GameButton(new Vector2(140, 450), "spider/classicbutton", 1.0f),
                new GameButton(new Vector2(340, 450), "spider/minibutton", 1.0f),

                new GameButton(new Vector2(240, 580), "portraitstartbutton", 1.0f)
            });

            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(160, 170), "spider/beginnerbutton", 1.0f),
                new GameButton(new Vector2(320, 170), "spider/intermediatebutton", 1.0f),
                new GameButton(new Vector2(240, 300), "spider/expertbutton", 1.0f),

                new GameButton(new Vector2(570, 170), "spider/classicbutton", 1.0f),
                new GameButton(new Vector2(570, 300), "spider/minibutton", 1.0f),

                new GameButton(new Vector2(400, 410), "landscapestartbutton", 1.0f)
            });

            RegisterDemandAssets(new string[]{
                "spider/landscapenewgamedialog", "spider/portraitnewgamedialog",
                "spider/beginnerbutton", "spider/intermediatebutton",
                "spider/expertbutton", "spider/classicbutton",
                "spider/minibutton", "spider/difficultyselector", "spider/modeselector",
                "portraitstartbutton", "landscapestartbutton"});
        }

        internal override void OnBackButton()
        {
            // Both branches close the dialog, and only with no game in progress is the main-menu
            // transition started. The working choices are not saved here.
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

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            if (Visible)
            {
                // Reloaded on each show, so choices discarded with back do not reappear.
                curDifficulty = AppSettingsManager.AppSettings.SpiderDifficulty;
                curMode = AppSettingsManager.AppSettings.SpiderMode;
            }
        }

        public override void ButtonSelected(int button)
        {
            if (button == START_BUTTON)
            {
                AppSettingsManager.AppSettings.SpiderDifficulty = curDifficulty;
                AppSettingsManager.AppSettings.SpiderMode = curMode;

                // Regular counts toward SpiderClassicGamesPlayed, and any other mode counts toward
                // SpiderMiniGamesPlayed.
                if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Regular)
                {
                    AppSettingsManager.AppSettings.SpiderClassicGamesPlayed++;
                }
                else
                {
                    AppSettingsManager.AppSettings.SpiderMiniGamesPlayed++;
                }

                // Settings and the counter are updated before ResetGame(true) is called, and the
                // dialog closes after it returns.
                Model.ResetGame(true);
                ChildPopOut();
            }
            else if (button == BEGINNER_BUTTON)
            {
                curDifficulty = SpiderGameDifficulty.Beginner;
            }
            else if (button == INTERMEDIATE_BUTTON)
            {
                curDifficulty = SpiderGameDifficulty.Intermediate;
            }
            else if (button == EXPERT_BUTTON)
            {
                curDifficulty = SpiderGameDifficulty.Expert;
            }
            else if (button == CLASSIC_BUTTON)
            {
                curMode = SpiderGameMode.Regular;
            }
            else if (button == MINI_BUTTON)
            {
                curMode = SpiderGameMode.Mini;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (DrawMode == portraitDraw)
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("spider/portraitnewgamedialog"), new Vector2(240, 320), Color.White);
            }
            else
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("spider/landscapenewgamedialog"), new Vector2(400, 240), Color.White);
            }
            DrawAllButtons();

            // The selectors are drawn after the buttons, so they appear on top of the chosen
            // options.
            batch.DrawAssetCentered(AssetHelper.GetTexture("spider/difficultyselector"), DifficultyPos, Color.White);
            batch.DrawAssetCentered(AssetHelper.GetTexture("spider/modeselector"), GameModePos, Color.White);
        }
    }
}
