/*
 * Describes one screen layout: its design size, its buttons, and the scale and offset that map
 * design coordinates to the screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace Salad
{
 public class DrawMode
 {
  public int BaseWidth;
  public int BaseHeight;
  public Vector2 Translate;
  public Vector2 Scale;
  public GameButton[] Buttons;

  public DrawMode(int baseWidth, int baseHeight)
  {
   this.BaseWidth = baseWidth;
   this.BaseHeight = baseHeight;
  }
  /// <summary>
  /// Scale is applied before translation, e.g. Scale (2,2) and Translate (0,10) map (100,100) to
  /// (200,210).
  /// </summary>
  public Matrix Transform
  {
   get
   {
    return (Matrix.CreateScale(Scale.X, Scale.Y, 1.0f) * Matrix.CreateTranslation(Translate.X, Translate.Y, 0));
   }
  }
  public Matrix TransitionTransform
  {
   get;
   internal set;
  }
 }
}
