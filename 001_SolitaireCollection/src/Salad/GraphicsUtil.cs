/*
 * Draws lines, rectangles, a centered message box and buttons. The shapes all come from one 1x1
 * white texture, stretched and tinted per call, while buttons and captions use textures and fonts
 * fetched by name from AssetHelper.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Salad
{
    public class GraphicsUtil
    {
        /// <summary>
        /// The single white pixel that every shape stretches; each draw's color argument tints it.
        /// </summary>
        Texture2D tex;

        public GraphicsUtil(GraphicsDevice device)
        {
            tex = new Texture2D(device, 1, 1);
            Color[] data = new Color[1];
            data[0] = new Color(255, 255, 255, 255);
            tex.SetData<Color>(data);
        }

        public void DrawLine(SaladSpriteBatch batch, Point start, Point end, Color color, int width)
        {
            // The rectangle is drawn with its height along the line, so the line's angle is turned
            // back a quarter turn to make the rectangle's local Y axis point from start to end.
            double angle = Math.Atan2(end.Y - start.Y, end.X - start.X) - MathHelper.PiOver2;
            float y = end.Y - start.Y;
            float x = end.X - start.X;
            // The offset is perpendicular to the line, on the side the rotated rectangle grows
            // away from, for horizontal and vertical lines alike.
            Vector2 offset = new Vector2(-y, x);
            offset.Normalize();
            offset *= width / 2.0f;

            // Rounds half up to whole pixels. For (0,0) to (10,0) with width 4, the offset is
            // (0,2), so the start moves to (0,2) and the 4-pixel width spans y 2 to y -2 around
            // the line.
            start.X += (int)(offset.X + 0.5f);
            start.Y += (int)(offset.Y + 0.5f);
            batch.Draw(tex, new Rectangle(start.X, start.Y, width,
                (int)(Math.Sqrt((start.X - end.X) * (start.X - end.X)
                    + (start.Y - end.Y) * (start.Y - end.Y)) + 0.5)),
                null, color, (float)angle, new Vector2(0.0f, 0.0f),
                SpriteEffects.None, 0.0f);
        }

        public void DrawRectangle(SaladSpriteBatch batch, Rectangle rect, Color color)
        {
            batch.Draw(tex, rect, color);
        }

        public void DrawSimpleMessage(SaladSpriteBatch batch, int width, int height, Color borderColor, Color bodyColor, SpriteFont font, string text)
        {
            // The border and the body are centered separately, with the border 2 pixels larger.
            // For width 200 on a 480-wide viewport, the border starts at x 139 and the body at x
            // 140, leaving a 1-pixel edge on each side.
            DrawRectangle(batch, new Rectangle((batch.GraphicsDevice.Viewport.Width - width - 2) / 2, (batch.GraphicsDevice.Viewport.Height - height - 2) / 2, width + 2, height + 2), borderColor);
            DrawRectangle(batch, new Rectangle((batch.GraphicsDevice.Viewport.Width - width) / 2, (batch.GraphicsDevice.Viewport.Height - height) / 2, width, height), bodyColor);

            Vector2 size = font.MeasureString(text);
            batch.DrawString(font, text, new Vector2((batch.GraphicsDevice.Viewport.Width - size.X) / 2, (batch.GraphicsDevice.Viewport.Height - size.Y) / 2), Color.White);
        }

        /// <summary>
        /// Uses OrigCenter and the unscaled texture size, unlike Contains and DrawButton, which use
        /// Center and Scale.
        /// </summary>
        public Rectangle GetButtonRect(GameButton button)
        {
            Texture2D texture = AssetHelper.GetTexture(button.ButtonTex);
            return new Rectangle((int)button.OrigCenter.X - texture.Width / 2,
                (int)button.OrigCenter.Y - texture.Height / 2, texture.Width,
                texture.Height);
        }

        public void DrawButton(SaladSpriteBatch batch, GameButton button, 
            bool selected, bool enabled = true, Color? baseColor = null)
        {
            // Tints are applied in order, so the disabled grey overrides the half-transparent
            // selected tint, which in turn overrides baseColor.
            Color color = Color.White;
            if (baseColor.HasValue)
                color = baseColor.Value;

            if (selected)
                color = new Color(255, 255, 255, 127);

            if (!enabled)
                color = new Color(100, 100, 100, 255);

            Texture2D texture = AssetHelper.GetTexture(button.ButtonTex);
            if (selected && button.PressedButtonTex != null)
                texture = AssetHelper.GetTexture(button.PressedButtonTex);

            // Putting the origin at the texture's middle keeps Center as the button's center at
            // any Scale.
            batch.Draw(texture, button.Center, null, color, 0.0f,
                new Vector2(texture.Width / 2, texture.Height / 2), button.Scale,
                SpriteEffects.None, 0.0f);
        
            if (button.ButtonFont != null && button.ButtonFont.Length > 0)
            {
                SpriteFont font = AssetHelper.GetFont(button.ButtonFont);
                Vector2 textMeasurements = font.MeasureString(button.Caption);

                // The caption is centered on Center at scale 1 whatever the button's Scale, and it
                // takes the same tint as the button.
                batch.DrawString(font, button.Caption, button.Center, color, 0.0f,
                    textMeasurements / 2, 1.0f, SpriteEffects.None, 0.0f);
            }
        }
    }
}
