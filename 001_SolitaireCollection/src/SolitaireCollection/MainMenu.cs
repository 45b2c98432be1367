/*
 * Main menu with four game buttons, a sound toggle and a review button, laid out separately for
 * landscape and portrait. Choosing a game starts a transition to the named game component. The
 * sound button flips the sound effect setting, and the review button opens the store review page.
 * Each time the menu becomes enabled it may fade in the review dialog. A sidebar ad is created the
 * first time the menu is visible and is shown only while the menu is enabled.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Phone.Tasks;
using Salad;
using Microsoft.Xna.Framework.Input.Touch;
using Wombat;

namespace SolitaireCollection
{
 public class MainMenu : SaladGameComponent
 {
  /// <summary>
  /// These indices follow the order of the button arrays passed to InitializeDrawMode, so both
  /// arrays must keep that order.
  /// </summary>
  public const int KLONDIKE_BUTTON = 0;
  public const int SPIDER_BUTTON = 1;
  public const int TRIPEAKS_BUTTON = 2;
  public const int FREE_CELL_BUTTON = 3;
  public const int SOUND_BUTTON = 4;
  public const int REVIEW_BUTTON = 5;

  public static readonly Random rand = new Random();
  public bool ShowingRateTask = false;
  DrawableWombatAd cornerAd;
  public ReviewDialog reviewDialog;

  DrawMode landscapeDraw = new DrawMode(800, 480);
  DrawMode portraitDraw = new DrawMode(480, 800);

  public MainMenu(SaladGame game)
   : base(game)
  {
  }

  public override void Initialize()
  {
   base.Initialize();

   InitializeDrawMode(landscapeDraw, new GameButton[]
   {
    new GameButton(new Vector2(230, 210), "mainmenu/klondikebutton", 1.0f),
    new GameButton(new Vector2(610, 210), "mainmenu/spiderbutton", 1.0f),
    new GameButton(new Vector2(230, 340), "mainmenu/tripeaksbutton", 1.0f),
    new GameButton(new Vector2(610, 340), "mainmenu/freecellbutton", 1.0f),
    new GameButton(new Vector2(762, 440), "mainmenu/soundbutton", null, 1.0f),
    new GameButton(new Vector2(168, 440), "mainmenu/reviewbutton", 1.0f),
   });

   InitializeDrawMode(portraitDraw, new GameButton[]
   {
    new GameButton(new Vector2(240, 230), "mainmenu/klondikebutton", 1.0f),
    new GameButton(new Vector2(240, 370), "mainmenu/spiderbutton", 1.0f),
    new GameButton(new Vector2(240, 510), "mainmenu/tripeaksbutton", 1.0f),
    new GameButton(new Vector2(240, 650), "mainmenu/freecellbutton", 1.0f),
    new GameButton(new Vector2(402, 760), "mainmenu/soundbutton", null, 1.0f),
    new GameButton(new Vector2(208, 760), "mainmenu/reviewbutton", 1.0f),
   });

   reviewDialog = new ReviewDialog(saladGame);
   RegisterChild(reviewDialog);
  }
  protected override void OnVisibleChanged(Object sender, EventArgs args)
  {
   base.OnVisibleChanged(sender, args);
   // The sidebar ad is created once, the first time the menu becomes visible, and starts hidden.
   if (Visible && cornerAd == null)
   {
    cornerAd = WombatLib.CreateCustomWombatAd(CustomType.SideBar300x600, new Vector2(0, 0));
    cornerAd.Visible = false;
   }
  }
  protected override void OnEnabledChanged(Object sender, EventArgs args)
  {
   base.OnEnabledChanged(sender, args);

   // The dialog fades in when at least one game has been played, the count is a multiple of 5, and
   // no review was given. For example, it shows at 5, 10 or 15 games but not at 0 or 7.
   if (Enabled && !AppSettingsManager.AppSettings.ReviewedGameAlready && AppSettingsManager.AppSettings.GamesPlayed > 0 && AppSettingsManager.AppSettings.GamesPlayed % 5 == 0)
   {
    reviewDialog.ChildFadeIn();
   }
   // The ad is shown only while the menu accepts input.
   if (cornerAd != null)
    cornerAd.Visible = Enabled;
  }

  internal override void OnBackButton()
  {
   base.OnBackButton();
  }
  
  protected override GameButtonState GetButtonState(int button)
  {
   // Only the sound effect setting is reflected here; ButtonSelected toggles the sound button
   // whichever state it shows.
   if (button == SOUND_BUTTON && AppSettingsManager.SaladSettings.SFXEnabled == false)
   {
    return GameButtonState.ClickableGrey;
   }

   return GameButtonState.ClickableNormal;
  }
  public override void ButtonSelected(int button)
  {
   if (button == KLONDIKE_BUTTON)
   {
    saladGame.StartTransition("klondikeModel");
   }
   else if (button == SPIDER_BUTTON)
   {
    saladGame.StartTransition("spiderModel");
   }
   else if (button == TRIPEAKS_BUTTON)
   {
    saladGame.StartTransition("triPeaksModel");
   }
   else if (button == FREE_CELL_BUTTON)
   {
    saladGame.StartTransition("freeCellModel");
   }
   else if (button == SOUND_BUTTON)
   {
    AppSettingsManager.SaladSettings.SFXEnabled = !AppSettingsManager.SaladSettings.SFXEnabled;
    if (AppSettingsManager.SaladSettings.SFXEnabled)
    {
     // The click sound plays only after switching effects on, so turning them off is silent.
     saladGame.SoundsEngine.PlaySoundEffect("sounds/button");
    }
   }
   else if (button == REVIEW_BUTTON)
   {
    // Marking the game reviewed on the tap stops the periodic dialog in OnEnabledChanged.
    AppSettingsManager.AppSettings.ReviewedGameAlready = true;
    // While ShowingRateTask is set, a second tap does not open another review task.
    if (!ShowingRateTask)
    {
     MarketplaceReviewTask task = new MarketplaceReviewTask();
     task.Show();
     ShowingRateTask = true;
    }
   }
  }


  public override void Update(GameTime gameTime)
  {
   base.Update(gameTime);
  }

  public override void Draw(GameTime gameTime)
  {
   base.Draw(gameTime);

   DrawAllButtons();

   // The title sits horizontally centered in each layout, at 240 of 480 in portrait and 400 of 800
   // in landscape, above the buttons.
   if (DrawMode == portraitDraw)
   {
    batch.DrawAssetCentered(AssetHelper.GetTexture("mainmenu/title"), new Vector2(240, 100), Color.White);

   }
   else
   {
    batch.DrawAssetCentered(AssetHelper.GetTexture("mainmenu/title"), new Vector2(400, 60), Color.White);
   }
  }

 }
}
