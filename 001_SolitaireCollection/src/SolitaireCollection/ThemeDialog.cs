/*
 * Lets the player pick one of four backgrounds and one of four card backs, saving each choice to
 * AppSettings as soon as its button is pressed. Buttons 0–3 are backgrounds and 4–7 are card
 * backs. ButtonSelected stores the background index directly and the card theme as the button
 * index minus 4. GetButtonState makes the current choice in each group non-clickable, and Draw
 * places highlight overlays on the chosen buttons by indexing DrawMode.Buttons with the same
 * numbering.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
    public class ThemeDialog : SaladGameComponent
    {
        /// <summary>
        /// Inclusive id ranges for the two button groups; they must match the order of the arrays
        /// passed to InitializeDrawMode.
        /// </summary>
        public const int BACKGROUND_FIRST = 0;
        public const int BACKGROUND_LAST = 3;

        public const int CARD_BACK_FIRST = 4;
        public const int CARD_BACK_LAST = 7;

        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        public ThemeDialog(SaladGame game) : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            // The first four entries are backgrounds and the last four are card backs, in both
            // orientations.
            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(180, 200), "themesettings/backgroundbutton0", 1.0f),
                new GameButton(new Vector2(340, 200), "themesettings/backgroundbutton1", 1.0f),
                new GameButton(new Vector2(180, 360), "themesettings/backgroundbutton2", 1.0f),
                new GameButton(new Vector2(340, 360), "themesettings/backgroundbutton3", 1.0f),

                new GameButton(new Vector2(530, 200), "themesettings/cardback0", 1.0f),
                new GameButton(new Vector2(640, 200), "themesettings/cardback1", 1.0f),
                new GameButton(new Vector2(530, 360), "themesettings/cardback2", 1.0f),
                new GameButton(new Vector2(640, 360), "themesettings/cardback3", 1.0f),
            });

            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(140, 180), "themesettings/backgroundbutton0", 1.0f),
                new GameButton(new Vector2(340, 180), "themesettings/backgroundbutton1", 1.0f),
                new GameButton(new Vector2(140, 290), "themesettings/backgroundbutton2", 1.0f),
                new GameButton(new Vector2(340, 290), "themesettings/backgroundbutton3", 1.0f),

                new GameButton(new Vector2(90, 540), "themesettings/cardback0", 1.0f),
                new GameButton(new Vector2(190, 540), "themesettings/cardback1", 1.0f),
                new GameButton(new Vector2(290, 540), "themesettings/cardback2", 1.0f),
                new GameButton(new Vector2(390, 540), "themesettings/cardback3", 1.0f),
            });

            RegisterDemandAssets(new string[]{
                "themesettings/landscapedisplaydialog", "themesettings/portraitdisplaydialog",
                "themesettings/cardselector", "themesettings/backgroundselect",
                "themesettings/backgroundbutton0", "themesettings/backgroundbutton1",
                "themesettings/backgroundbutton2", "themesettings/backgroundbutton3",
                "themesettings/cardback0", "themesettings/cardback1",
                "themesettings/cardback2", "themesettings/cardback3"});
        }

        public override void ButtonSelected(int button)
        {
            if (button >= BACKGROUND_FIRST && button <= BACKGROUND_LAST)
            {
                // Background themes use the button id as is, so button 2 selects theme 2. The
                // matching themes/background asset, with that number appended, is demanded right
                // away.
                AppSettingsManager.AppSettings.BackgroundTheme = button;
                AssetHelper.Demand("themes/background" + AppSettingsManager.AppSettings.BackgroundTheme);
            }
            else if (button >= CARD_BACK_FIRST && button <= CARD_BACK_LAST)
            {
                // Card themes are stored zero-based: button 6 gives theme 6 - 4 = 2.
                AppSettingsManager.AppSettings.CardTheme = button - CARD_BACK_FIRST;
            }
        }

        protected override GameButtonState GetButtonState(int button)
        {
            // The button for the current choice in each group is returned as NonClickableNormal.
            // Every other id, including any outside both ranges, gets ClickableNormal.
            if (button >= BACKGROUND_FIRST && button <= BACKGROUND_LAST)
            {
                if (AppSettingsManager.AppSettings.BackgroundTheme == button)
                {
                    return GameButtonState.NonClickableNormal;
                }
            }
            else if (button >= CARD_BACK_FIRST && button <= CARD_BACK_LAST)
            {
                if (AppSettingsManager.AppSettings.CardTheme == (button - CARD_BACK_FIRST))
                {
                    return GameButtonState.NonClickableNormal;
                }
            }
            
            return GameButtonState.ClickableNormal;
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (DrawMode == portraitDraw)
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("themesettings/portraitdisplaydialog"), new Vector2(240, 340), Color.White);
            }
            else 
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("themesettings/landscapedisplaydialog"), new Vector2(400, 240), Color.White);
            }
            DrawAllButtons();

            // The overlays index Buttons directly, so they are skipped when the current mode has
            // no buttons. Both stored themes are expected to be 0–3; for example, card theme 3
            // maps to Buttons[7], the last entry.
            if (DrawMode.Buttons.Length > 0)
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("themesettings/cardselector"), DrawMode.Buttons[CARD_BACK_FIRST + AppSettingsManager.AppSettings.CardTheme].Center, Color.White);
                batch.DrawAssetCentered(AssetHelper.GetTexture("themesettings/backgroundselect"), DrawMode.Buttons[AppSettingsManager.AppSettings.BackgroundTheme].Center, Color.White);
            }
        }
    }
}
