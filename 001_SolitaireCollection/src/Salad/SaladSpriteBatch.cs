/*
 * Extends SpriteBatch with a current transform matrix, a stack of saved transforms and an on/off
 * scissor clip. These only take effect at Begin, so every method that changes them ends the open
 * batch and begins a new one, which means callers must already have begun the batch. The text
 * helpers place strings around a point by their measured size, and DrawFittedString picks the
 * first font that fits a width or shortens the text with the last font.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Salad
{
    public enum FontMode
    {
        LeftJustify,
        RightJustify,
        Center,
    }

    public class SaladSpriteBatch : SpriteBatch
    {
        /// <summary>
        /// Saved transforms: SaveContext pushes and RestoreContext pops, so calls must pair up,
        /// since Pop on an empty stack throws.
        /// </summary>
        public Stack<Matrix> ContextList;
        /// <summary>
        /// Passed as the matrix at each Begin; assigning it directly only takes effect at the next
        /// restart.
        /// </summary>
        public Matrix Transform;

        bool isClipping;
        RasterizerState defaultRaster;
        RasterizerState scissorRaster;

        public SaladSpriteBatch(GraphicsDevice device)
            : base(device)
        {
            ContextList = new Stack<Matrix>();
            Transform = Matrix.Identity;
            defaultRaster = new RasterizerState();
            scissorRaster = new RasterizerState();
            scissorRaster.ScissorTestEnable = true;
        }

        public void Begin()
        {
            base.Begin(SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                null,
                null,
                isClipping ? scissorRaster : defaultRaster,
                null,
                Transform);
        }

        public new void End()
        {
            base.End();
        }

        public void StartClipping(Rectangle baseRect)
        {
            const bool QUIRK_TO_PREVENT_CLIPPING_VISIBILITY_AT_EDGE_SCENARIO = true;

            End();
            isClipping = true;

            // The corners are taken to screen space through the current transform, because the
            // scissor rectangle is in screen pixels.
            Vector2 topLeft = Vector2.Transform(
                new Vector2(baseRect.Left, baseRect.Top),
                Transform);
            Vector2 botRight = Vector2.Transform(
                new Vector2(baseRect.Right, baseRect.Bottom),
                Transform);

            int screenWidth;
            int screenHeight;
            Rectangle rect = new Rectangle((int)(topLeft.X + 0.5f), (int)(topLeft.Y + 0.5f),
                (int)(botRight.X - topLeft.X + 0.5f), (int)(botRight.Y - topLeft.Y + 0.5f));
            Rectangle drawRect = new Rectangle();

            screenWidth = GraphicsDevice.Viewport.Width;
            screenHeight = GraphicsDevice.Viewport.Height;

            // Start clip
            if (rect.X < 0)
            {
                // A rectangle starting left of the screen is cut at x 0; for X -30 and width 100
                // the clip keeps width 70.
                drawRect.X = 0;
                rect.Width += rect.X;
            }
            else if (rect.X > screenWidth)
            {
                // Starting past the right or bottom edge leaves an empty scissor, so nothing
                // draws; clipping stays on until StopClipping.
                if (QUIRK_TO_PREVENT_CLIPPING_VISIBILITY_AT_EDGE_SCENARIO)
                {
                    GraphicsDevice.ScissorRectangle = new Rectangle(0, 0, 0, 0);
                    Begin();
                }

                return;
            }
            else
                drawRect.X = rect.X;

            if (rect.Y < 0)
            {
                drawRect.Y = 0;
                rect.Height += rect.Y;
            }
            else if (rect.Y > screenHeight)
            {
                if (QUIRK_TO_PREVENT_CLIPPING_VISIBILITY_AT_EDGE_SCENARIO)
                {
                    GraphicsDevice.ScissorRectangle = new Rectangle(0, 0, 0, 0);
                    Begin();
                }

                return;
            }
            else
                drawRect.Y = rect.Y;

            // Clamps the right edge to the screen; X 400 and width 200 on a 480-wide viewport give
            // width 80.
            if (drawRect.X + rect.Width > screenWidth)
            {
                drawRect.Width = screenWidth - drawRect.X;
            }
            else
                drawRect.Width = rect.Width;

            if (drawRect.Y + rect.Height > screenHeight)
            {
                drawRect.Height = screenHeight - drawRect.Y;
            }
            else
                drawRect.Height = rect.Height;

            // A rectangle lying wholly above or left of the screen ends up with a negative size
            // here and becomes empty.
            if (drawRect.Width < 0 || drawRect.Height < 0)
                drawRect = new Rectangle(0, 0, 0, 0);

            GraphicsDevice.ScissorRectangle = drawRect;

            Begin();
        }

        /// <summary>
        /// Restarts with the non-scissor raster state, so the last ScissorRectangle left on the
        /// device no longer limits drawing.
        /// </summary>
        public void StopClipping()
        {
            End();
            isClipping = false;
            Begin();
        }

        public void SaveContext()
        {
            ContextList.Push(Transform);
        }

        public void RestoreContext()
        {
            Transform = ContextList.Pop();
            End();
            Begin();
        }

        public void TranslateContext(Vector2 trans)
        {
            End();
            // Pre-multiplying applies the translation inside the current space: under a scale of
            // 2, a translation of (10,0) moves drawing 20 screen pixels.
            Transform = Matrix.CreateTranslation(trans.X, trans.Y, 0.0f) * Transform;
            Begin();
        }

        public void ScaleContext(Vector2 scale)
        {
            End();
            // Pre-multiplied like the translation, so the scale applies in the current local
            // space.
            Transform = Matrix.CreateScale(scale.X, scale.Y, 0.0f) * Transform;
            Begin();
        }

        public void MatrixContext(Matrix matrix)
        {
            End();
            // Post-multiplying applies the matrix after the existing transform, in screen space,
            // unlike TranslateContext and ScaleContext.
            Transform *= matrix;
            Begin();
        }

        // If the font fails to fit, the string is cut off appropriately and "..." is
        // appended onto the end.  We don't check for any "..." int he original string.
        // Returns true if the string was cut off.
        public bool DrawFittedString(string str, Vector2 pos, FontMode mode, int width, Color color, params SpriteFont[] fonts)
        {
            // With no fonts, nothing is drawn and false is returned.
            if (fonts == null || fonts.Length < 1) return false;

            SpriteFont font = fonts[0];

            bool truncated = false;
            for (int i = 0; i < fonts.Length; i++)
            {
                font = fonts[i];
                Vector2 measurements = font.MeasureString(str);
                // A font is accepted only when its width is strictly less than width; later fonts
                // are tried only if earlier ones fail.
                if (measurements.X < width) break;

                if (i == fonts.Length - 1)
                {
                    // When no font fits, the last one is used and each pass drops one character
                    // before the dots: "Klondike" becomes "Klondik...", then "Klondi...", until it
                    // fits or only four characters remain.
                    str += "...";
                    do
                    {
                        str = str.Substring(0, str.Length - 1 - 3)
                              + "...";
                        measurements = font.MeasureString(str);
                    }
                    while (str.Length > 4 && measurements.X > width);

                    truncated = true;
                }
            }

            // Center mode centers on pos in both axes, while RightJustify puts the text's right
            // edge at pos with its top at pos.Y.
            if (mode == FontMode.LeftJustify)
                DrawString(font, str, pos, color);
            else if (mode == FontMode.Center)
                DrawCenteredString(font, str, pos, color);
            else if (mode == FontMode.RightJustify)
                DrawRightJustifiedString(font, str, pos, color);

            return truncated;
        }

        public void DrawCenteredString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            Vector2 size = spriteFont.MeasureString(text);
            DrawString(spriteFont, text, position - (size / 2), color);
        }

        /// <summary>
        /// Zeroing the height keeps the text's top at position.Y while centering it horizontally.
        /// </summary>
        public void DrawXCenteredString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            Vector2 size = spriteFont.MeasureString(text);
            size.Y = 0.0f;
            DrawString(spriteFont, text, position - (size / 2), color);
        }

        /// <summary>
        /// Zeroing the width keeps the left edge at position.X while centering vertically.
        /// </summary>
        public void DrawYCenteredString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            Vector2 size = spriteFont.MeasureString(text);
            size.X = 0.0f;
            DrawString(spriteFont, text, position - (size / 2), color);
        }

        public void DrawRightJustifiedString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            Vector2 size = spriteFont.MeasureString(text);
            size.Y = 0.0f;
            DrawString(spriteFont, text, position - size, color);
        }

        /// <summary>
        /// Draws at the texture's own size with its middle on position.
        /// </summary>
        public void DrawAssetCentered(Texture2D asset, Vector2 position, Color color)
        {
            Draw(asset, position - new Vector2(asset.Width, asset.Height) / 2.0f, color);
        }
    }
}
