/*
 * Hosts the XNA game inside a phone page. A GameTimer drives the game's Update and Draw, and each
 * frame the page's own UI elements are rendered to a texture and drawn over the game.
 * OnNavigatedTo switches the shared graphics device into sharing mode. On the first visit only, it
 * also sets up the sprite batch, the game's content manager, game initialization, the ad library
 * component and a hidden banner ad. OnNavigatedFrom stops the timer and leaves sharing mode, the
 * layout handler keeps the UI texture matched to the page size, and ShowAd and HideAd toggle the
 * banner.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Wombat;

namespace SolitaireCollection
{
 public partial class GamePage
 {
  public App CurrentApp
  {
   get { return Application.Current as App; }
  }
  public bool AdVisible { get; private set; }
  public static GamePage Current { get; private set; }
  public static int ScaleFactor
  {
   get
   {
    // -1 marks the value as not yet read. OS versions below 8 use 100, while later ones read the
    // ScaleFactor property by reflection. If that property is absent, the value stays -1 and the
    // lookup is retried on the next read.
    if (_scaleFactor == -1)
    {
     if (Environment.OSVersion.Version.Major < 8)
     {
      _scaleFactor = 100;
     }
     else
     {
      var propInfo = Application.Current.Host.Content.GetType().GetProperty("ScaleFactor");
      if (propInfo != null) 
       _scaleFactor = (int) propInfo.GetValue(Application.Current.Host.Content, null);
     }
    }
    return _scaleFactor;
   }
  }

  private static int _scaleFactor = -1;

  GameTimer timer;
  SpriteBatch spriteBatch;
  UIElementRenderer elementRenderer;
  GameTime gameTime;
  private DrawableWombatAd bannerAd;
  bool didInit;

  public GamePage()
  {
   InitializeComponent();
   timer = new GameTimer();
   // 333333 ticks is about 33.3 ms, roughly 30 updates per second.
   timer.UpdateInterval = TimeSpan.FromTicks(333333);
   timer.Update += OnUpdate;
   timer.Draw += OnDraw;
   OrientationChanged += GamePage_OrientationChanged;
   LayoutUpdated += XNARendering_LayoutUpdated;
   gameTime = new GameTime();
   Current = this;
  }


  void GamePage_OrientationChanged(object sender, OrientationChangedEventArgs e)
  {
   CurrentApp.Game.OnResize(null, e);
  }

  void XNARendering_LayoutUpdated(object sender, EventArgs e)
  {
   if (ActualWidth == 0 || ActualHeight == 0)
    return; // Control has not been sized yet, no point updating
   // The renderer is rebuilt only when the page size differs from the current texture, and the old
   // one is disposed first.
   if (elementRenderer != null && elementRenderer.Texture != null &&
    elementRenderer.Texture.Width == (int)ActualWidth &&
    elementRenderer.Texture.Height == (int)ActualHeight)
    return;  // Control has not changed size, no point updating

   // Control is visible, but it has a non-zero size so we can create the content for the wrapper
   if (elementRenderer != null)
    elementRenderer.Dispose();

   elementRenderer = new UIElementRenderer(this, (int)ActualWidth, (int)ActualHeight);
  }

  protected override void OnNavigatedTo(NavigationEventArgs e)
  {
   GraphicsDeviceExtensions.SetSharingMode(SharedGraphicsDeviceManager.Current.GraphicsDevice, true);

   // didInit limits the setup below to the first navigation, since the page can be navigated to
   // again after leaving.
   if (!didInit)
   {
    this.spriteBatch = new SpriteBatch(SharedGraphicsDeviceManager.Current.GraphicsDevice);
    this.CurrentApp.Game.Content = CurrentApp.Content;
    this.CurrentApp.Game.Initialize();

    WombatLib.Initialize(this, "YOUR_WOMBAT_API_KEY",
      "00000000-0000-0000-0000-000000000000", "YOUR_WOMBAT_APP_ID");
    
    // The ad component is added to the game's components and then initialized here, after the game
    // itself was initialized above.
    CurrentApp.Game.Components.Add(WombatLib.GameComponent);
    WombatLib.GameComponent.Initialize();

    // A 480 by 80 banner at the top left, hidden until ShowAd places and reveals it.
    bannerAd = WombatLib.CreateWombatAd(new Rectangle(0, 0, 480, 80));
    bannerAd.Visible = false;

    didInit = true;
   }
   timer.Start();
   base.OnNavigatedTo(e);
  }

  protected override void OnNavigatedFrom(NavigationEventArgs e)
  {
   timer.Stop();
   GraphicsDeviceExtensions.SetSharingMode(SharedGraphicsDeviceManager.Current.GraphicsDevice, false);
   base.OnNavigatedFrom(e);
  }

  protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
  {
   // The press is left to the page only on the main menu with no child open, letting the back
   // navigation proceed; anywhere else the game is flagged to handle it.
   var enabled = CurrentApp.Game["mainMenu"].Enabled && CurrentApp.Game["mainMenu"].ActiveChild == null; 
   if(false == enabled)
   {
    CurrentApp.Game.IsBackButtonPressed = true;
    e.Cancel = true; // this will keep the app alive
   }
  }
  void OnUpdate(object sender, GameTimerEventArgs e)
  {
   // The scale factor is passed to the game before every update.
   this.CurrentApp.Game.SetScaleFactor(ScaleFactor);
   this.CurrentApp.Game.Update(new GameTime(e.TotalTime, e.ElapsedTime));
  }

  void OnDraw(object sender, GameTimerEventArgs e)
  {
   SharedGraphicsDeviceManager.Current.GraphicsDevice.Clear(Color.CornflowerBlue);

   // Render the content into a texture, so that the screen can be transitioned later
   this.elementRenderer.Render();

   // The game draws before the UI texture, so the page's elements appear on top.
   this.CurrentApp.Game.Draw(new GameTime(e.TotalTime, e.ElapsedTime));

      this.spriteBatch.Begin();
      this.spriteBatch.Draw(this.elementRenderer.Texture, Vector2.Zero, Color.White);
      this.spriteBatch.End();
  }


  /// <summary>
  /// Both ad methods do nothing until the banner exists, which happens on the first navigation.
  /// </summary>
  internal void HideAd()
  {
   if (bannerAd != null)
   {
    this.bannerAd.Visible = false;
    this.AdVisible = false;
   }
  }

  internal void ShowAd(Rectangle rect)
  {
   if (bannerAd != null)
   {
    this.bannerAd.DisplayRectangle = rect;
    bannerAd.Visible = true;
    this.AdVisible = true;
   }
  }
 }
}
