using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection {
    // The new game dialog for FreeCell. Allows setting the game number to play
    // via custom values, easy, or hard.
    public class FreeCellNewGame : SaladGameComponent {
        public Salad.DrawMode landscapeDraw = new Salad.DrawMode( 800, 480 );
        public Salad.DrawMode portraitDraw = new Salad.DrawMode( 480, 800 );

        /// <summary>
        /// Left at the default of 0, matching the start button's position first in both button
        /// arrays.
        /// </summary>
        public int START_BUTTON;
        public int EASY_BUTTON = 1;
        public int HARD_BUTTON = 2;
        public int CUSTOM_BUTTON = 3;
        public int NUMBER_BUTTON = 4;

        public Random rand = new Random();

        public int GameNumber;
        public FreeCellDifficulty CurrentDifficulty;
        /// <summary>
        /// Positions duplicate the easy, hard and custom button centers in Initialize for each
        /// orientation and must be kept in step with them.
        /// </summary>
        public Vector2 DifficultyPos {
            get {
                if ( DrawMode == portraitDraw ) {
                    if ( CurrentDifficulty == FreeCellDifficulty.Easy ) {
                        return new Vector2( 125, 170 );
                    } else if ( CurrentDifficulty == FreeCellDifficulty.Hard ) {
                        return new Vector2( 355, 170 );
                    } else {
                        return new Vector2( 480 * 0.5f, 315 );
                    }
                } else {
                    if ( CurrentDifficulty == FreeCellDifficulty.Easy ) {
                        return new Vector2( 180, 160 );
                    } else if ( CurrentDifficulty == FreeCellDifficulty.Hard ) {
                        return new Vector2( 400, 160 );
                    } else {
                        return new Vector2( 620, 160 );
                    }
                }
            }
        }

        public FreeCellModelUI Model {
            get {
                // The model is looked up by name on each access, so it must be registered before
                // any back press or start reaches this dialog.
                return saladGame [ "freeCellModel" ] as FreeCellModelUI;
            }
        }

        public FreeCellNewGame( SaladGame game )
            : base( game ) {
        }

        // Initializes the button lists for both draw modes,
        // registers the draw modes with SaladComponent, and
        // initializes and registers the assets needed by this class.
        public override void Initialize() {
            base.Initialize();
            InitializeDrawMode( portraitDraw, new GameButton[]{
                new GameButton ( new Vector2 ( 480 * 0.5f, 580 ),
                    "portraitstartbutton",
                    1f ),
                new GameButton ( new Vector2( 125, 170), "freecell/easybutton", 1f ),
                new GameButton ( new Vector2(355, 170), "freecell/hardbutton", 1f ),
                new GameButton ( new Vector2(480 * 0.5f, 315), "freecell/custombutton",
                    1f ),
                new GameButton ( new Vector2(480 * 0.5f, 483 - 20), "freecell/numberbutton",
                    1f )
            } );
            InitializeDrawMode( landscapeDraw, new GameButton[]{
                new GameButton ( new Vector2( 800 - 400, 480 - 70 ),
                    "landscapestartbutton", 1f ),
                new GameButton ( new Vector2( 180, 160 ), "freecell/easybutton",
                    1f ),
                new GameButton ( new Vector2( 800 - 400, 160 ), "freecell/hardbutton",
                    1f ),
                new GameButton ( new Vector2( 800 - 180, 160 ), "freecell/custombutton",
                    1f ),
                new GameButton ( new Vector2(800 - 400, 303), "freecell/numberbutton",
                    1f )
            } );

            RegisterDemandAssets( new string[] { "portraitstartbutton", "landscapestartbutton",
                "freecell/portraitnewgamedialog",
                "freecell/landscapenewgamedialog", "freecell/easybutton", 
                "freecell/hardbutton", "freecell/custombutton", "freecell/numberbutton",
                "freecell/defaulttitle", "freecell/modeselector" } );
        }

        // Sets the current difficulty and current game depending on what was previously
        // chosen by the player.
        protected override void OnVisibleChanged( object sender, System.EventArgs args ) {
            base.OnVisibleChanged( sender, args );
            if ( Visible ) {
                // Each open draws a fresh deal number for the saved difficulty, so reopening the
                // dialog can offer a different game.
                CurrentDifficulty = AppSettingsManager.AppSettings.FreeCellDifficulty;
                if ( CurrentDifficulty == FreeCellDifficulty.Easy ) {
                    GameNumber = GetEasyGame();
                } else if ( CurrentDifficulty == FreeCellDifficulty.Hard ) {
                    GameNumber = GetHardGame();
                } else {
                    GameNumber = GetRandomGame();
                }
            }
        }

        // Brings the player back to the game without starting a new game,
        // unless the current game has ended, then it brings the player back to
        // the menu.
        internal override void OnBackButton() {
            // Both branches close the dialog; only with no game in progress does back also return
            // to the main menu, since there is nothing to resume.
            if ( Model.GameInProgress ) {
                ChildPopOut();
            } else {
                ChildPopOut();
                saladGame.StartTransition( "mainMenu" );
            }
        }

        // Generates an easy game and returns it.
        public int GetEasyGame() {
            // Picks uniformly from the fixed easy deal list; an empty list would make the indexing
            // throw.
            return FreeCellLevelData.EASY_LEVELS[rand.Next(
                FreeCellLevelData.EASY_LEVELS.Length ) ];
        }

        // Generates a random game and returns it.
        public int GetRandomGame() {
            // Returns a value from 0 to 999999.
            return rand.Next( 1000000 );
        }

        // Generates a hard game and returns it.
        public int GetHardGame() {
            return FreeCellLevelData.HARD_LEVELS[rand.Next(
                FreeCellLevelData.HARD_LEVELS.Length ) ];
        }

        // Receives the keyboard input for a specific game number.
        private void GuideDoneCallback( IAsyncResult result ) {
            // Runs on the callback from the keyboard, not inside Update; a null result means the
            // player cancelled, and the current number is kept.
            String res = Guide.EndShowKeyboardInput( result );
            if ( ( res != null ) ) {
                // Separators are dropped so entries like "12,345" read as 12345, and the digit
                // filter below then discards everything else.
                res = res.Trim().Replace( ",", "" ).Replace( "|", "" ).Replace( ";", "" );

                // Strip out all non numeric characters.
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for ( int i = 0; i < res.Length; i++ ) {
                    if ( res[i] >= '0' && res[i] <= '9' )
                        builder.Append( res[i] );
                }

                int gameResult = 0;
                // Fails on an empty string or on digits too long for an int, leaving the current
                // number as it was; otherwise the value is clamped to 0 through 1000000.
                if ( Int32.TryParse( builder.ToString(), out gameResult ) ) {
                    GameNumber = ( int )MathHelper.Clamp( gameResult, 0, 1000000 );
                }
            }
        }

        // Switches to a keyboard input for a certain game number.
        private void InputGameNumber() {
            // Showing the keyboard while the guide is already visible would throw, so repeated
            // taps are ignored.
            if ( !Microsoft.Xna.Framework.GamerServices.Guide.IsVisible ) {
                Guide.BeginShowKeyboardInput( PlayerIndex.One,
                    "Enter a game number",
                    "ranging from 1 - 1000000",
                    GameNumber.ToString(),
                    new AsyncCallback( GuideDoneCallback ),
                    false );
            }
        }

        // Executes a certain task when a button is selected as designated.
        public override void ButtonSelected( int button ) {
            // The played count rises when the deal starts, not when it finishes, so abandoned
            // games still count as played.
            if ( button == START_BUTTON ) {
                // Start a new game with the current game number and difficulty mode.
                AppSettingsManager.AppSettings.FreeCellGameNumber = GameNumber;
                AppSettingsManager.AppSettings.FreeCellDifficulty = CurrentDifficulty;
                AppSettingsManager.AppSettings.FreeCellGamesPlayed++;
                // Settings are saved before dealing so the stored number and difficulty match the
                // deal now being played.
                Model.Deal( GameNumber );
                ChildPopOut();
            } else if ( button == EASY_BUTTON ) {
                // If Easy is hit, then calculate an easy level, and change back to
                // the main dialog.
                CurrentDifficulty = FreeCellDifficulty.Easy;
                GameNumber = GetEasyGame();
            } else if ( button == HARD_BUTTON ) {
                // If Hard is hit, then calculate a hard level, and change back to
                // the main dialog.
                CurrentDifficulty = FreeCellDifficulty.Hard;
                GameNumber = GetHardGame();
            } else if ( button == CUSTOM_BUTTON ) {
                CurrentDifficulty = FreeCellDifficulty.Custom;
                // Switching to custom also picks a fresh random number, which the player can then
                // replace with the number button.
                GameNumber = GetRandomGame();
            } else if ( button == NUMBER_BUTTON ) {
                InputGameNumber();
            }
        }

        // Only time the number button is actually visible and clickable is
        // when the difficulty is set to custom.
        protected override GameButtonState GetButtonState( int button ) {
            if ( button == NUMBER_BUTTON
                && CurrentDifficulty != FreeCellDifficulty.Custom ) {
                return GameButtonState.NonClickableInvisible;
            }

            return GameButtonState.ClickableNormal;
        }

        // Draws all dialog information depending on the current difficulty mode and
        // draw mode.
        public override void Draw( GameTime gameTime ) {
            base.Draw( gameTime );

            if ( DrawMode == portraitDraw ) {
                batch.DrawAssetCentered( AssetHelper.GetTexture(
                    "freecell/portraitnewgamedialog" ),
                    new Vector2( 480 * 0.5f, 800 * 0.4f ), Color.White );
            } else {
                batch.DrawAssetCentered( AssetHelper.GetTexture(
                    "freecell/landscapenewgamedialog" ),
                    new Vector2( 800 * 0.5f, 480 * 0.5f ), Color.White );
            }

            DrawAllButtons();

            batch.DrawAssetCentered( AssetHelper.GetTexture( "freecell/modeselector" ),
                DifficultyPos, Color.White );

            if ( DrawMode == portraitDraw ) {
                if ( CurrentDifficulty != FreeCellDifficulty.Custom ) {
                    batch.DrawAssetCentered( AssetHelper.GetTexture(
                        "freecell/defaulttitle" ),
                        new Vector2( 480 * 0.5f, 430 ), Color.White );
                }

                // The number is drawn in every mode, but the default title only appears when the
                // difficulty is not custom.
                batch.DrawCenteredString(
                    AssetHelper.GetFont( "fonts/Segoe48Number" ),
                    GameNumber.ToString(),
                    new Vector2( 480 * 0.5f, 495 ), Color.Black );
            } else {
                if ( CurrentDifficulty != FreeCellDifficulty.Custom ) {
                    batch.DrawAssetCentered( AssetHelper.GetTexture(
                        "freecell/defaulttitle" ),
                        new Vector2( 800 * 0.5f, 270 ), Color.White );
                }

                batch.DrawCenteredString(
                    AssetHelper.GetFont( "fonts/Segoe48Number" ),
                    GameNumber.ToString(),
                    new Vector2( 800 * 0.5f, 335 ), Color.Black );
            }
        }
    }
}
