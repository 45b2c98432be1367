/*
 * Shows the title texture centered on screen while loading, with one layout for 800 by 480
 * landscape and one for 480 by 800 portrait.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
 public class LoadingScreen : SaladGameComponent
 {
  DrawMode landscapeDraw = new DrawMode(800, 480);
  DrawMode portraitDraw = new DrawMode(480, 800);
  public LoadingScreen(SaladGame game)
   : base(game)
  {
  }
  public override void Initialize()
  {
   base.Initialize();

   InitializeDrawMode(landscapeDraw);
   InitializeDrawMode(portraitDraw);
  }
  public override void Draw(GameTime gameTime)
  {
   base.Draw(gameTime);

   // (240,400) and (400,240) are the centers of the portrait and landscape layouts; the title
   // texture must already be loaded.
   if (DrawMode == portraitDraw)
   {
    batch.DrawAssetCentered(AssetHelper.GetTexture("mainmenu/title"), new Vector2(240, 400), Color.White);
   }
   else
   {
    batch.DrawAssetCentered(AssetHelper.GetTexture("mainmenu/title"), new Vector2(400, 240), Color.White);
   }

  }
 }
}
