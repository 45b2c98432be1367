/*
 * Sets up the solitaire app. It registers a loading screen, the main menu and four game screens
 * under string keys, and gives AssetHelper the full list of textures, fonts and sounds plus a
 * final restore step. On deactivation it records which game screen is visible and has that screen
 * write its state into the saved settings. The restore step reads that state back and moves to the
 * saved screen or the main menu, and the class also draws the chosen background, rotated in
 * portrait.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Salad;
using SolitaireCollection;

namespace SolitaireCollection
{
    public class SolitaireGame : SaladGame
    {
        // On WP7 we have 72 pixels reserved for the app bar.
        public const int APP_BAR_WIDTH = 72;

        /// <summary>
        /// Handed to AssetHelper.DefineAssets at the end of the constructor; the LoadSavedGame step
        /// is its final entry.
        /// </summary>
        List<Asset> Assets;

        /// <summary>
        /// Registers the screens, the loading screen first, and defines every asset they load; the
        /// last step restores the saved game or opens the main menu.
        /// </summary>
        public SolitaireGame()
            : base("SolitaireCollection", DisplayOrientation.Portrait | DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight,
                Color.Black, Color.White)
        {
            // The loading screen is registered through its own method, apart from the keyed
            // screens.
            AddLoadingScreenComponent(new LoadingScreen(this));
            // OnDeactivated, LoadSavedGame and StartTransition find screens by these keys, so a
            // renamed key must be changed in all of them.
            AddSaladComponent("mainMenu", new MainMenu(this));
            AddSaladComponent("klondikeModel", new KlondikeModelUI(this));
            AddSaladComponent("spiderModel", new SpiderModelUI(this));
            AddSaladComponent("triPeaksModel", new TriPeaksModelUI(this));
            AddSaladComponent("freeCellModel", new FreeCellModelUI(this));

            Assets = new List<Asset>();
            // background0 is also the texture DrawBackground falls back to before settings are
            // loaded.
            Assets.Add(new Asset("mainmenu/title", typeof(Texture2D), LoadType.PreLoad));
            Assets.Add(new Asset("themes/background0", typeof(Texture2D), LoadType.PreLoad));
            // Backgrounds 1 to 3 are in this on-demand list, which is why LoadSavedGame demands
            // the chosen background by name.
            foreach (string key in new string[] {
                "themes/background1", "themes/background2", "themes/background3",
                "portraitstartbutton", "landscapestartbutton", "yesbutton", "reviewdialog", "restartdialog",
                "klondike/landscapenewgamedialog", "klondike/portraitnewgamedialog", "klondike/onedraw", "klondike/threedraw",
                "klondike/easybutton", "klondike/hardbutton", "klondike/classicbutton", "klondike/vegasbutton",
                "klondike/noscorebutton", "klondike/scoreselector", "klondike/modeselector",
                "spider/landscapenewgamedialog", "spider/portraitnewgamedialog", "spider/beginnerbutton",
                "spider/intermediatebutton", "spider/expertbutton", "spider/classicbutton", "spider/minibutton",
                "spider/difficultyselector", "spider/modeselector", "spider/restartgamebutton", "spider/keeptryingbutton",
                "spider/gameovernewgamebutton", "spider/gameoverdialog", "spider/invalidmove", "spider/spiderwalk",
                "spider/spiderblink",
                "tripeaks/newgamedialog", "tripeaks/newgamebutton", "tripeaks/mainmenubutton",
                "freecell/landscapenewgamedialog", "freecell/portraitnewgamedialog", "freecell/easybutton",
                "freecell/hardbutton", "freecell/custombutton", "freecell/numberbutton", "freecell/defaulttitle",
                "freecell/modeselector", "freecell/stackerror",
                "statistics/dialog", "statistics/closebutton", "statistics/gameswon", "statistics/klondikescores",
                "statistics/spiderscores", "statistics/tripeaksscores",
                "instructions/instructions0_0", "instructions/instructions0_1", "instructions/instructions1_0",
                "instructions/instructions1_1", "instructions/instructions2_0", "instructions/instructions2_1",
                "instructions/instructions3_0", "instructions/instructions3_1",
                "themesettings/landscapedisplaydialog", "themesettings/portraitdisplaydialog",
                "themesettings/cardselector", "themesettings/backgroundselect",
                "themesettings/backgroundbutton0", "themesettings/backgroundbutton1",
                "themesettings/backgroundbutton2", "themesettings/backgroundbutton3",
                "themesettings/cardback0", "themesettings/cardback1", "themesettings/cardback2", "themesettings/cardback3" })
            {
                Assets.Add(new Asset(key, typeof(Texture2D), LoadType.Demand));
            }
            // Added without a LoadType; the card texture suffixes match the sizes in CardSize.
            foreach (string key in new string[] {
                "mainmenu/klondikebutton", "mainmenu/spiderbutton", "mainmenu/tripeaksbutton", "mainmenu/freecellbutton",
                "mainmenu/soundbutton", "mainmenu/reviewbutton",
                "cards/cards71", "cards/cards62", "cards/cards54", "cards/cards43",
                "cards/cardback71", "cards/cardback62", "cards/cardback54", "cards/cardback43",
                "themes/stackborder71", "themes/stackborder62", "themes/stackborder54", "themes/stackborder43",
                "themes/holeborder62", "themes/holeborder54", "themes/threecard71", "themes/threecard62", "deckover", "deckrestart",
                "scoring/scoretimelarge", "scoring/scoretimesmall", "scoring/scoremoveslarge", "scoring/scoremovessmall" })
            {
                Assets.Add(new Asset(key, typeof(Texture2D)));
            }
            // Sprite fonts, fetched by name such as through GameButton.ButtonFont and
            // AssetHelper.GetFont.
            foreach (string key in new string[] {
                "fonts/Segoe16", "fonts/Segoe24", "fonts/Segoe48Number", "fonts/Consolas12", "fonts/Consolas16", "fonts/Consolas22" })
            {
                Assets.Add(new Asset(key, typeof(SpriteFont)));
            }
            // sounds/button is the path that GameButton.BUTTON_SOUND names.
            foreach (string key in new string[] {
                "sounds/button", "sounds/cardselect", "sounds/cardsit", "sounds/nohint", "sounds/undo", "sounds/gameover" })
            {
                Assets.Add(new Asset(key, typeof(SoundEffect)));
            }
            // An asset built from an AssetLoad callback instead of a file path.
            Assets.Add(new Asset(LoadSavedGame));
            AssetHelper.DefineAssets(this, Assets);
        }

        public override void OnActivated(object sender, EventArgs args)
        {
            base.OnActivated(sender, args);

            // Resets the main menu's ShowingRateTask flag when the app returns, if that screen is
            // registered.
            if (this["mainMenu"] != null)
                ((MainMenu)this["mainMenu"]).ShowingRateTask = false;
        }

        public override void OnDeactivated(object sender, EventArgs args)
        {
            base.OnDeactivated(sender, args);

            // Nothing is saved before loading finishes, so the previously stored settings stay
            // untouched.
            if (!AssetHelper.Loaded)
                return;

            // Cleanup for a graceful tombstoning-exit.
            AppSettingsManager.AppSettings.CurrentGame = CurrentGame.NoGameInProgress;
            // The as casts find screens registered in the constructor under these keys.
            KlondikeModelUI klondike = this["klondikeModel"] as KlondikeModelUI;
            SpiderModelUI spider = this["spiderModel"] as SpiderModelUI;
            TriPeaksModelUI triPeaks = this["triPeaksModel"] as TriPeaksModelUI;
            FreeCellModelUI freeCell = this["freeCellModel"] as FreeCellModelUI;
            // Screens are checked in a fixed order and the first visible one is saved. If none is
            // visible, CurrentGame stays NoGameInProgress and the restore step opens the main
            // menu.
            if (klondike.Visible)
            {
                AppSettingsManager.AppSettings.CurrentGame = CurrentGame.Klondike;
                klondike.SaveSettings(AppSettingsManager.AppSettings.CurrentGameData);
            }
            else if (spider.Visible)
            {
                AppSettingsManager.AppSettings.CurrentGame = CurrentGame.Spider;
                spider.SaveSettings(AppSettingsManager.AppSettings.CurrentGameData);
            }
            else if (triPeaks.Visible)
            {
                AppSettingsManager.AppSettings.CurrentGame = CurrentGame.TriPeaks;
                triPeaks.SaveSettings(AppSettingsManager.AppSettings.CurrentGameData);
            }
            else if (freeCell.Visible)
            {
                AppSettingsManager.AppSettings.CurrentGame = CurrentGame.FreeCell;
                freeCell.SaveSettings(AppSettingsManager.AppSettings.CurrentGameData);
            }

            // Persists the settings whether or not a game screen was saved.
            AppSettingsManager.SaveSettings();
        }

        /// <summary>
        /// Matches the AssetLoad signature so it can be the final asset step; it loads settings
        /// from storage before anything reads them.
        /// </summary>
        static void LoadSavedGame(SaladGame game, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            AppSettingsManager.LoadSettings();
            // For BackgroundTheme 2 this requests themes/background2, the texture DrawBackground
            // then draws.
            AssetHelper.Demand("themes/background" + AppSettingsManager.AppSettings.BackgroundTheme);
            KlondikeModelUI klondike = game["klondikeModel"] as KlondikeModelUI;
            SpiderModelUI spider = game["spiderModel"] as SpiderModelUI;
            TriPeaksModelUI triPeaks = game["triPeaksModel"] as TriPeaksModelUI;
            FreeCellModelUI freeCell = game["freeCellModel"] as FreeCellModelUI;
            if (AppSettingsManager.AppSettings.CurrentGame == CurrentGame.Klondike)
            {
                // The screen restores from the dictionary before it is cleared, so the stored data
                // no longer holds that game until a later deactivation writes it again.
                klondike.LoadSettings(AppSettingsManager.AppSettings.CurrentGameData);
                AppSettingsManager.AppSettings.CurrentGameData.Clear();
                game.StartTransition("klondikeModel");
            }
            else if (AppSettingsManager.AppSettings.CurrentGame == CurrentGame.Spider)
            {
                spider.LoadSettings(AppSettingsManager.AppSettings.CurrentGameData);
                AppSettingsManager.AppSettings.CurrentGameData.Clear();
                game.StartTransition("spiderModel");
            }
            else if (AppSettingsManager.AppSettings.CurrentGame == CurrentGame.TriPeaks)
            {
                triPeaks.LoadSettings(AppSettingsManager.AppSettings.CurrentGameData);
                AppSettingsManager.AppSettings.CurrentGameData.Clear();
                game.StartTransition("triPeaksModel");
            }
            else if (AppSettingsManager.AppSettings.CurrentGame == CurrentGame.FreeCell)
            {
                freeCell.LoadSettings(AppSettingsManager.AppSettings.CurrentGameData);
                AppSettingsManager.AppSettings.CurrentGameData.Clear();
                game.StartTransition("freeCellModel");
            }
            else
            {
                // With NoGameInProgress or any other value, the app opens on the main menu.
                game.StartTransition("mainMenu");
            }
        }

        public override void DrawBackground(GameTime gameTime)
        {
            string themePath = "themes/background0";
            // AppSettings can still be null before settings are loaded, so background0 is used
            // then.
            if (AppSettingsManager.AppSettings != null)
                themePath = "themes/background" + AppSettingsManager.AppSettings.BackgroundTheme;

            if (GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.Portrait ||
                GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.PortraitDown ||
                GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.PortraitUp)
            {
                // In portrait the image is turned a quarter turn clockwise about its top-left
                // corner, placed at (480,0), so its width runs down the screen and its height runs
                // leftward. An 800x480 image covers x 0 to 480 and y 0 to 800.
                gameBatch.Draw(AssetHelper.GetTexture(themePath), new Vector2(480, 0.0f), null, Color.White, (float)Math.PI / 2.0f, new Vector2(0, 0), 1.0f, SpriteEffects.None, 1.0f);
            }
            else
            {
                // Landscape draws the image unrotated from the top-left corner.
                gameBatch.Draw(AssetHelper.GetTexture(themePath), new Vector2(0.0f, 0.0f), Color.White);
            }
        }
    }
}
