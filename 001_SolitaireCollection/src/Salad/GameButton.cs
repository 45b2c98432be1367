/*
 * Holds a button's position, textures, caption, font, scale and click sound as plain public
 * fields. GraphicsUtil.DrawButton draws it and Contains hit-tests it, and both look textures up by
 * name through AssetHelper.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Salad
{
    // GameButton is a button that will be drawn with the GraphicsUtil class 
    // use GraphicsUtil.DrawButton
    public class GameButton
    {
        public Vector2 Center;
        /// <summary>
        /// Copy of the starting Center. GraphicsUtil.GetButtonRect measures from this instead of
        /// Center, so moving a button changes where it draws and is hit but not that rectangle.
        /// </summary>
        public Vector2 OrigCenter;
        public string ButtonTex;
        public string Caption;
        public string ButtonFont;
        public float Scale;
        public const string BUTTON_SOUND = "sounds/button";
        public string Sound;
        /// <summary>
        /// Stays null unless the pressed-texture constructor sets it; while it is null, DrawButton
        /// keeps using ButtonTex when the button is selected.
        /// </summary>
        public string PressedButtonTex;

        /// <summary>
        /// Uses the shared BUTTON_SOUND, and the caption and font stay empty, so DrawButton draws
        /// no text.
        /// </summary>
        public GameButton(Vector2 position, string buttonTex, float scale = 1.0f)
        {
            Center = position;
            OrigCenter = Center;
            ButtonTex = buttonTex;
            Caption = "";
            ButtonFont = "";
            Scale = scale;
            Sound = BUTTON_SOUND;
        }

        public GameButton(Vector2 position, string buttonTex, string pressedTex, string sound, float scale = 1.0f)
        {
            Center = position;
            OrigCenter = Center;
            ButtonTex = buttonTex;
            PressedButtonTex = pressedTex;
            Caption = "";
            ButtonFont = "";
            Scale = scale;
            Sound = sound;
        }

        public GameButton(Vector2 position, string buttonTex, string sound, float scale = 1.0f)
        {
            Center = position;
            OrigCenter = Center;
            ButtonTex = buttonTex;

            Caption = "";
            ButtonFont = "";
            Scale = scale;

            Sound = sound;
        }

        public GameButton(Vector2 position, string buttonTex, string caption, string font, string sound, float scale = 1.0f)
        {
            Center = position;
            OrigCenter = Center;
            ButtonTex = buttonTex;
            Caption = caption;
            ButtonFont = font;
            Scale = scale;
            Sound = sound;
        }

        /// <summary>
        /// Hit test against the scaled texture box centered on Center, with edges counted as
        /// inside. For Center (100,50), a 40x20 texture and Scale 1, the box spans x 80 to 120 and
        /// y 40 to 60.
        /// </summary>
        public bool Contains(Vector2 point)
        {
            Texture2D texture = AssetHelper.GetTexture(ButtonTex);
            float x = Center.X - (Scale * texture.Width) / 2.0f;
            float y = Center.Y - (Scale * texture.Height) / 2.0f;
            return point.X >= x && point.X <= (x + Scale * texture.Width) && point.Y >= y && point.Y <= (y + Scale * texture.Height);
        }
    }
}
