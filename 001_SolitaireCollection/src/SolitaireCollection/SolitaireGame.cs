using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Salad;
using SolitaireCollection;

namespace SolitaireCollection
{
    /// <summary>
    /// Game host that saves the visible game when the app is deactivated and restores it on the
    /// next start.
    /// </summary>
    public class SolitaireGame : SaladGame
    {
        // On WP7 we have 72 pixels reserved for the app bar.
        public const int APP_BAR_WIDTH = 72;

        List<Asset> Assets;

        /// <summary>
        /// Clears the main menu's rate-task flag once the app is back in front.
        /// </summary>
        public override void OnActivated(object sender, EventArgs args)
        {
            base.OnActivated(sender, args);

            if (this["mainMenu"] != null)
                ((MainMenu)this["mainMenu"]).ShowingRateTask = false;
        }

        /// <summary>
        /// Nothing is saved before the assets are loaded. If no game screen is visible,
        /// NoGameInProgress is saved, so the next start opens the menu.
        /// </summary>
        public override void OnDeactivated(object sender, EventArgs args)
        {
            base.OnDeactivated(sender, args);

            if (!AssetHelper.Loaded)
                return;

            // Cleanup for a graceful tombstoning-exit.
            AppSettingsManager.AppSettings.CurrentGame = CurrentGame.NoGameInProgress;
            KlondikeModelUI klondike = this["klondikeModel"] as KlondikeModelUI;
            SpiderModelUI spider = this["spiderModel"] as SpiderModelUI;
            TriPeaksModelUI triPeaks = this["triPeaksModel"] as TriPeaksModelUI;
            FreeCellModelUI freeCell = this["freeCellModel"] as FreeCellModelUI;
            // Assumes all four model screens are registered; a missing one would make this cast
            // give null.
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

            AppSettingsManager.SaveSettings();
        }

        /// <summary>
        /// Loads the settings and the background theme first, then either restores the game that
        /// was saved or opens the main menu.
        /// </summary>
        static void LoadSavedGame(SaladGame game, Microsoft.Xna.Framework.Content.ContentManager content)
        {
            AppSettingsManager.LoadSettings();
            AssetHelper.Demand("themes/background" + AppSettingsManager.AppSettings.BackgroundTheme);
            KlondikeModelUI klondike = game["klondikeModel"] as KlondikeModelUI;
            SpiderModelUI spider = game["spiderModel"] as SpiderModelUI;
            TriPeaksModelUI triPeaks = game["triPeaksModel"] as TriPeaksModelUI;
            FreeCellModelUI freeCell = game["freeCellModel"] as FreeCellModelUI;
            if (AppSettingsManager.AppSettings.CurrentGame == CurrentGame.Klondike)
            {
                klondike.LoadSettings(AppSettingsManager.AppSettings.CurrentGameData);
                // The saved data is cleared once it is loaded, so a later save starts from empty.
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
                game.StartTransition("mainMenu");
            }
        }

        public override void DrawBackground(GameTime gameTime)
        {
            string themePath = "themes/background0";
            if (AppSettingsManager.AppSettings != null)
                themePath = "themes/background" + AppSettingsManager.AppSettings.BackgroundTheme;

            // In portrait the landscape background is rotated a quarter turn about its top-left
            // corner. It is placed at x 480 so the image fills the screen from the right edge.
            if (GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.Portrait ||
                GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.PortraitDown ||
                GamePage.Current.Orientation == Microsoft.Phone.Controls.PageOrientation.PortraitUp)
            {
                gameBatch.Draw(AssetHelper.GetTexture(themePath), new Vector2((float)(480), 0.0f), null, Color.White, (float)Math.PI / 2.0f, new Vector2(0, 0), 1.0f, SpriteEffects.None, 1.0f);
            }
            else
            {
                gameBatch.Draw(AssetHelper.GetTexture(themePath), new Vector2(0.0f, 0.0f), Color.White);
            }
        }
    }
}
