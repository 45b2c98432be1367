/*
 * Shows the saved win counts and high scores for the game held in CurrentGame, in a portrait or
 * landscape layout. When shown, it copies the saved Klondike draw mode and Spider mode into its
 * own fields. The four mode buttons change only those fields, which decide which counts Draw reads
 * and where SelectorPos puts the highlight. GetButtonState hides the mode buttons that don't
 * belong to CurrentGame, and both Back and the close button pop the dialog out.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Salad;

namespace SolitaireCollection {
    // The statistics dialog displays the player's local stats for
    // each game and allows viewing the stats of a different mode via
    // a selector button.
    public class StatisticsDialog : SaladGameComponent {
        /// <summary>
        /// Indexes into each draw mode's button list, matching the order of the arrays passed in
        /// Initialize.
        /// </summary>
        public const int CLOSE_BUTTON = 0;
        public const int ONE_CARD_BUTTON = 1;
        public const int THREE_CARD_BUTTON = 2;
        public const int CLASSIC_BUTTON = 3;
        public const int MINI_BUTTON = 4;

        public DrawMode landscapeDraw = new DrawMode( 800, 480 );
        public DrawMode portraitDraw = new DrawMode( 480, 800 );

        /// <summary>
        /// Center of the button for the mode being viewed, where the selector image is drawn.
        /// </summary>
        public Vector2 SelectorPos {
            get {
                if ( CurrentGame == CurrentGame.Klondike ) {
                    if ( CurrentKlondikeDraw == KlondikeDrawMode.OneCard ) {
                        return DrawMode.Buttons[ONE_CARD_BUTTON].Center;
                    } else {
                        return DrawMode.Buttons[THREE_CARD_BUTTON].Center;
                    }
                } else if ( CurrentGame == CurrentGame.Spider ) {
                    if ( CurrentSpiderMode == SpiderGameMode.Regular ) {
                        return DrawMode.Buttons[CLASSIC_BUTTON].Center;
                    } else {
                        return DrawMode.Buttons[MINI_BUTTON].Center;
                    }
                }

                // Games with no mode buttons have no selector, and Draw reads this only in the
                // Klondike and Spider branches.
                return Vector2.Zero;
            }
        }

        /// <summary>
        /// The viewed modes, seeded from settings when the dialog becomes visible; changing them
        /// here doesn't write back to settings.
        /// </summary>
        public KlondikeDrawMode CurrentKlondikeDraw;
        public SpiderGameMode CurrentSpiderMode;
        /// <summary>
        /// Which game's stats are shown. Nothing in this class assigns it, and any value other than
        /// Klondike, Spider or TriPeaks falls to the FreeCell counts in Draw.
        /// </summary>
        public CurrentGame CurrentGame;

        public StatisticsDialog( SaladGame game )
            : base( game ) {
        }

        // Initializes the button lists for both draw modes,
        // registers the draw modes with SaladComponent, and initializes
        // and registers the list of assets the class requires.
        public override void Initialize() {
            base.Initialize();
            // The Klondike and Spider buttons share nearly the same spots, but only the pair
            // matching CurrentGame is visible, so they never show together.
            InitializeDrawMode( landscapeDraw, new GameButton[]{
                new GameButton ( new Vector2 ( 575, 60 ),
                    "statistics/closebutton",
                    1f ),
                new GameButton (new Vector2(290, 385), "klondike/onedraw", 1f),
                new GameButton (new Vector2(510, 385), "klondike/threedraw", 1f),
                new GameButton (new Vector2(290, 383), "spider/classicbutton", 1f),
                new GameButton (new Vector2(510, 383), "spider/minibutton", 1f) 
            } );
            // The same five buttons in the same order, placed for the 480-wide screen.
            InitializeDrawMode( portraitDraw, new GameButton[]{
                new GameButton ( new Vector2 ( 405, 160 ),
                    "statistics/closebutton",
                    1f ),
                new GameButton (new Vector2(130, 485), "klondike/onedraw", 1f),
                new GameButton (new Vector2(350, 485), "klondike/threedraw", 1f),
                new GameButton (new Vector2(130, 483), "spider/classicbutton", 1f),
                new GameButton (new Vector2(350, 483), "spider/minibutton", 1f)
            } );

            // Every texture that Draw and the button lists use, including both selectors.
            RegisterDemandAssets( new string[] {
                 "statistics/closebutton", "statistics/dialog", "statistics/gameswon",
                 "statistics/klondikescores", "statistics/spiderscores",
                 "statistics/tripeaksscores", "klondike/onedraw",
                 "klondike/threedraw", "klondike/modeselector",
                 "spider/classicbutton", "spider/minibutton", "spider/modeselector" } );
        }
        protected override void OnVisibleChanged( object sender, EventArgs args ) {
            base.OnVisibleChanged( sender, args );
            if ( Visible ) {
                // Start on the player's saved modes, so the first view matches the stored
                // settings.
                CurrentKlondikeDraw = AppSettingsManager.AppSettings.KlondikeDraw;
                CurrentSpiderMode = AppSettingsManager.AppSettings.SpiderMode;
            }
        }
        internal override void OnBackButton() {
            base.OnBackButton();
            // After the base handling, Back behaves exactly like the close button.
            ButtonSelected( CLOSE_BUTTON );
        }
        // Closes if the close button is selected, otherwise changes
        // the selectors values based on which of the 4 buttons are chosen.
        public override void ButtonSelected( int button ) {
            // Close only pops the dialog out; the mode buttons just set the viewed mode, and Draw
            // picks it up on the next frame.
            if ( button == CLOSE_BUTTON ) {
                ChildPopOut();
            } else if ( button == ONE_CARD_BUTTON ) {
                CurrentKlondikeDraw = KlondikeDrawMode.OneCard;
            } else if ( button == THREE_CARD_BUTTON ) {
                CurrentKlondikeDraw = KlondikeDrawMode.ThreeCard;
            } else if ( button == CLASSIC_BUTTON ) {
                CurrentSpiderMode = SpiderGameMode.Regular;
            } else if ( button == MINI_BUTTON ) {
                CurrentSpiderMode = SpiderGameMode.Mini;
            }
        }
        // Makes the Klondike or Spider only buttons invisible/not clickable
        // based on the current game chosen to be viewed in the dialog.
        protected override GameButtonState GetButtonState( int button ) {
            // Klondike buttons hide unless Klondike is viewed, and Spider buttons unless Spider
            // is; for TriPeaks or FreeCell all four hide and only Close remains.
            if ( button == ONE_CARD_BUTTON ) {
                if ( CurrentGame != CurrentGame.Klondike ) {
                    return GameButtonState.NonClickableInvisible;
                }
            } else if ( button == THREE_CARD_BUTTON ) {
                if ( CurrentGame != CurrentGame.Klondike ) {
                    return GameButtonState.NonClickableInvisible;
                }
            } else if ( button == CLASSIC_BUTTON ) {
                if ( CurrentGame != CurrentGame.Spider ) {
                    return GameButtonState.NonClickableInvisible;
                }
            } else if ( button == MINI_BUTTON ) {
                if ( CurrentGame != CurrentGame.Spider ) {
                    return GameButtonState.NonClickableInvisible;
                }
            }

            // The close button and any unmatched index stay clickable.
            return GameButtonState.ClickableNormal;
        }

        // Draws a games played/games won fraction and the percent
        // labels at the given position.
        private void DrawGamesWon( Vector2 origin, int played, int won ) {
            // When played is 0 the rate stays 0 instead of dividing by zero. Example: 7 won of 20
            // played gives 0.35, then 35.
            float winPercentage = 0;
            if ( played > 0 ) {
                winPercentage = ( float )won / ( float )played;
                winPercentage *= 100;
            }

            batch.DrawAssetCentered( AssetHelper.GetTexture( "statistics/gameswon" ),
                origin, Color.White );
            // Won sits above played, both right-aligned 97 to the right of the image center, each
            // fitted to 120 wide with the two fonts.
            batch.DrawFittedString( won.ToString(), origin + new Vector2( 97, -53 ),
                FontMode.RightJustify, 120, Color.Black,
                AssetHelper.GetFont( "fonts/Segoe24" ),
                AssetHelper.GetFont( "fonts/Segoe16" ) );
            batch.DrawFittedString( played.ToString(), origin + new Vector2( 97, 2 ),
                FontMode.RightJustify, 120, Color.Black,
                AssetHelper.GetFont( "fonts/Segoe24" ),
                AssetHelper.GetFont( "fonts/Segoe16" ) );
            // The "#0" format rounds to a whole number with at least one digit: 2 of 3 gives
            // 66.67, shown as 67%.
            batch.DrawFittedString( winPercentage.ToString( "#0" ) + "%",
                origin + new Vector2( 160, 0 ), FontMode.Center, 90, Color.Black,
                AssetHelper.GetFont( "fonts/Segoe24" ),
                AssetHelper.GetFont( "fonts/Segoe16" ) );
        }

        // Draws the dialog, all buttons, as well as game specific information.
        public override void Draw( GameTime gameTime ) {
            base.Draw( gameTime );

            // This is the dialog center. Every label below is an offset from it, so one set of
            // offsets serves both layouts, while the buttons keep their own absolute positions.
            Vector2 origin = new Vector2();
            if ( DrawMode == portraitDraw ) {
                origin = new Vector2( 240, 340 );
            } else {
                origin = new Vector2( 400, 240 );
            }

            // The background is centered on origin in both layouts.
            batch.DrawAssetCentered( AssetHelper.GetTexture( "statistics/dialog" ),
                origin, Color.White );

            // Buttons go above the background and below the text and selector.
            DrawAllButtons();

            if ( CurrentGame == CurrentGame.Klondike ) {
                if ( CurrentKlondikeDraw == KlondikeDrawMode.OneCard ) {
                    // The games-won block sits 95 above center for the two games with mode
                    // buttons.
                    DrawGamesWon( origin - new Vector2( 0, 95 ),
                        AppSettingsManager.AppSettings.KlondikeOneDrawGamesPlayed,
                        AppSettingsManager.AppSettings.KlondikeOneDrawGamesWon );
                } else {
                    DrawGamesWon( origin - new Vector2( 0, 95 ),
                        AppSettingsManager.AppSettings.KlondikeThreeDrawGamesPlayed,
                        AppSettingsManager.AppSettings.KlondikeThreeDrawGamesWon );
                }

                batch.DrawAssetCentered( AssetHelper.GetTexture( "statistics/klondikescores" ),
                    origin + new Vector2( 0, 15 ), Color.White );

                // The Klondike high score goes in the left column of the scores image.
                batch.DrawFittedString(
                    AppSettingsManager.AppSettings.KlondikeHighScore.ToString(),
                    origin + new Vector2( -27, 2 ), FontMode.RightJustify, 120, Color.Black,
                    AssetHelper.GetFont( "fonts/Segoe24" ),
                    AssetHelper.GetFont( "fonts/Segoe16" ) );

                // Negative totals show in parentheses without a minus: -250 gives ($250), and 40
                // gives $40.
                String vegasLabel = "";
                if ( AppSettingsManager.AppSettings.VegasTotal < 0 ) { 
                    vegasLabel = "($" + -AppSettingsManager.AppSettings.VegasTotal + ")";
                } else {
                    vegasLabel = "$" + AppSettingsManager.AppSettings.VegasTotal;
                }

                batch.DrawFittedString(
                  vegasLabel,
                  origin + new Vector2(  166, 3 ), FontMode.RightJustify, 120, Color.Black,
                  AssetHelper.GetFont( "fonts/Segoe24" ),
                  AssetHelper.GetFont( "fonts/Segoe16" ) );

                // The selector is drawn last so it overlays the chosen mode button.
                batch.DrawAssetCentered( AssetHelper.GetTexture( "klondike/modeselector" ),
                    SelectorPos, Color.White );
            } else if ( CurrentGame == CurrentGame.Spider ) {
                if ( CurrentSpiderMode == SpiderGameMode.Regular ) {
                    DrawGamesWon( origin - new Vector2( 0, 95 ),
                        AppSettingsManager.AppSettings.SpiderClassicGamesPlayed,
                        AppSettingsManager.AppSettings.SpiderClassicGamesWon );
                } else {
                    DrawGamesWon( origin - new Vector2( 0, 95 ),
                        AppSettingsManager.AppSettings.SpiderMiniGamesPlayed,
                        AppSettingsManager.AppSettings.SpiderMiniGamesWon );
                }

                batch.DrawAssetCentered( AssetHelper.GetTexture( "statistics/spiderscores" ),
                    origin + new Vector2( -4, 15 ), Color.White );

                // Spider shows three high scores at separate spots on its scores image: beginner
                // at top right, intermediate at left, and expert at lower right.
                batch.DrawFittedString(
                    AppSettingsManager.AppSettings.BeginnerHighScore.ToString(),
                    origin + new Vector2( 203, -42 ),
                    FontMode.RightJustify, 120, Color.Black,
                    AssetHelper.GetFont( "fonts/Segoe24" ),
                    AssetHelper.GetFont( "fonts/Segoe16" ) );
                batch.DrawFittedString(
                    AppSettingsManager.AppSettings.IntermediateHighScore.ToString(),
                    origin + new Vector2( -27, 13 ),
                    FontMode.RightJustify, 120, Color.Black,
                    AssetHelper.GetFont( "fonts/Segoe24" ),
                    AssetHelper.GetFont( "fonts/Segoe16" ) ); 
                batch.DrawFittedString(
                    AppSettingsManager.AppSettings.ExpertHighScore.ToString(),
                    origin + new Vector2( 203, 11 ),
                    FontMode.RightJustify, 120, Color.Black,
                    AssetHelper.GetFont( "fonts/Segoe24" ),
                    AssetHelper.GetFont( "fonts/Segoe16" ) );

                batch.DrawAssetCentered( AssetHelper.GetTexture( "spider/modeselector" ),
                    SelectorPos, Color.White );
            } else if ( CurrentGame == CurrentGame.TriPeaks ) {
                // TriPeaks has no mode buttons, so its games-won block sits only 50 above center,
                // and its single high score gets a 230-wide fit.
                DrawGamesWon( origin - new Vector2( 0, 50 ),
                    AppSettingsManager.AppSettings.TriPeaksGamesPlayed,
                    AppSettingsManager.AppSettings.TriPeaksGamesWon );

                batch.DrawAssetCentered( AssetHelper.GetTexture(
                    "statistics/tripeaksscores" ),
                    origin + new Vector2( 5, 80 ), Color.White );

                batch.DrawFittedString(
                    AppSettingsManager.AppSettings.TriPeaksHighScore.ToString(),
                    origin + new Vector2( 200, 55 ),
                    FontMode.RightJustify, 230, Color.Black,
                    AssetHelper.GetFont( "fonts/Segoe24" ),
                    AssetHelper.GetFont( "fonts/Segoe16" ) );
            } else {
                // Every other game value, FreeCell included, shows only the games-won block,
                // centered on the dialog.
                DrawGamesWon( origin,
                    AppSettingsManager.AppSettings.FreeCellGamesPlayed,
                    AppSettingsManager.AppSettings.FreeCellGamesWon );
            }
        }
    }
}
