/*
 * Shows a scrollable instructions page for one of four solitaire games, built from two stacked
 * textures per game whose asset names include the game index. SetGameIndex picks the game and sets
 * the scroll limit from HEIGHTS. Each time the dialog becomes visible, the scroll position is
 * reset and the scroll area is registered for the current orientation; OnResize registers it
 * again. Draw clips both textures with source rectangles shifted by the scroll offset. The back
 * button and the close button both go through ButtonSelected(CLOSE_BUTTON).
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace SolitaireCollection
{
    public class InstructionsDialog : ScrollSaladGameComponent
    {

        public const int KLONDIKE_INDEX = 0;
        public const int SPIDER_INDEX = 1;
        public const int TRIPEAKS_INDEX = 2;
        public const int FREECELL_INDEX = 3;
        /// <summary>
        /// Scroll limits are indexed by the *_INDEX constants, so SetGameIndex accepts only 0 to 3;
        /// for example, Spider (1) gets a limit of 1300.
        /// </summary>
        public static int[] HEIGHTS = new int[]{1000, 1300, 900, 1000};

        private const int LEFT_MARGIN = 20;

        public int GameIndex { get; private set; }

        public DrawMode landscapeDraw = new DrawMode(800, 480);
        public DrawMode portraitDraw = new DrawMode(480, 800);

        public const int CLOSE_BUTTON = 0;

        public InstructionsDialog(SaladGame game) : base(game)
        {}

        public override void Initialize()
        {
            base.Initialize();

            InitializeDrawMode(landscapeDraw, new GameButton[] {
                new GameButton(new Vector2(120, 40), "statistics/closebutton", 1.0f)
            });

            InitializeDrawMode(portraitDraw, new GameButton[] {
                new GameButton(new Vector2(40, 40), "statistics/closebutton", 1.0f)
            });

            RegisterDemandAssets(new string[]{
                "statistics/closebutton",
                "instructions/instructions0_0", "instructions/instructions0_1",
                "instructions/instructions1_0", "instructions/instructions1_1",
                "instructions/instructions2_0", "instructions/instructions2_1",
                "instructions/instructions3_0", "instructions/instructions3_1"});
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            if (Visible)
            {
                // Reset on every show, so reopening the dialog does not keep the position it had
                // when last closed.
                scrollOffset = -65;
                SetScrollRect();
            }
        }

        private void SetScrollRect()
        {
            if (DrawMode == portraitDraw)
            {
                RegisterScrollRect(new Rectangle(0, 0, DrawMode.BaseWidth, DrawMode.BaseHeight), true);
            }
            else
            {
                // In landscape only a 480-pixel-wide column scrolls, centred on the 800-pixel
                // screen: (800 - 480) / 2 = 160.
                RegisterScrollRect(new Rectangle(160, 0, 480, 480), true);
            }
        }

        int getBackButtonMargin()
        {
            // Vertical destination offset for both instruction textures: 80 in portrait and 0 in
            // landscape.
            return ((DrawMode == portraitDraw) ? 80 : 0);
        }

        internal override void OnBackButton()
        {
            ButtonSelected(CLOSE_BUTTON);
        }

        public override void ButtonSelected(int button)
        {
            if (button == CLOSE_BUTTON)
                ChildPopOut();
        }

        public override void OnResize()
        {
            base.OnResize();
            SetScrollRect();
        }

        public void SetGameIndex(int index)
        {
            GameIndex = index;
            // GameIndex is assigned before this lookup, so an index outside 0 to 3 is stored first
            // and then throws IndexOutOfRangeException.
            SetMaxScrollOffset(HEIGHTS[GameIndex]);
        }


        public override void Draw(GameTime gameTime)
        {
            int offset = 0;
            base.Draw(gameTime);
            DrawScrollBar(Color.White);

            Texture2D text = AssetHelper.GetTexture("instructions/instructions"+GameIndex+"_0");
                offset += text.Height;

            // The first texture's source Y is the scroll offset minus LEFT_MARGIN. For example, an
            // offset of 100 makes the window start at row 80, so the view slides down the texture
            // as the user scrolls.
            float startingOffsetLocation = LEFT_MARGIN - GetScrollOffset();
            int height = DrawMode.BaseHeight;
            // The source height is the full base height, so each draw covers one screen's worth of
            // rows; the draw is skipped when that height is not positive.
            if (height > 0)
                batch.Draw(text, new Vector2((DrawMode.BaseWidth - text.Width)/2 - 10, getBackButtonMargin()), new Rectangle(0, (int) (-startingOffsetLocation), text.Width, height), Color.White);

            text = AssetHelper.GetTexture("instructions/instructions"+GameIndex+"_1");

            // Shifting by the first texture's height makes the second texture continue where the
            // first ends. With a 600-pixel first texture and an offset of 100, the second source
            // starts at row -520, so its row 0 lands 520 pixels down the view, just after the
            // first texture's last row.
            startingOffsetLocation += offset;
            offset += text.Height;

            if (height > 0)
                batch.Draw(text, new Vector2((DrawMode.BaseWidth - text.Width)/2 - 10, getBackButtonMargin()), new Rectangle(0, (int) (-startingOffsetLocation), text.Width, height), Color.White);
            DrawAllButtons ();
        }
    }
}
