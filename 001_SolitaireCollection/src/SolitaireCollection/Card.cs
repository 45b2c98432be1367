/*
 * Models playing cards and two ways of building a 52-card deck. A Card's rank and suit alone
 * decide equality, and the rest of its fields are per-frame display state. Each frame the owner
 * calls Update with the card's slot position. A Marked card then eases from where it was drawn to
 * that slot on a shared, staggered timeline, and Draw blits it from a sprite sheet chosen by its
 * size. Deck orders its cards with SeededRandom, and FreeCellDeck uses its own integer generator,
 * so the same seed gives the same FreeCellDeck order; both deal from the front of their list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;
using System.Runtime.Serialization;

namespace SolitaireCollection
{
    [DataContract]
    public class Card
    {
        /// <summary>
        /// A marked move lasts 0.5 ms per pixel, so a 200-pixel move takes 100 ms.
        /// </summary>
        private const double MS_PER_PIXEL_ANIM = 0.5;
        public const int CARD_WIDTH_LARGE = 71;
        public const int CARD_WIDTH_MEDIUM = 62;
        public const int CARD_WIDTH_SMALL = 54;
        public const int CARD_WIDTH_MINI = 43;
        public const int CARD_HEIGHT_LARGE = 109;
        public const int CARD_HEIGHT_MEDIUM = 95;
        public const int CARD_HEIGHT_SMALL = 83;
        public const int CARD_HEIGHT_MINI = 66;
        /// <summary>
        /// All four glow values are 71, so GlowEdge returns 71 for every listed size.
        /// </summary>
        public const int CARD_GLOW_LARGE = 71;
        public const int CARD_GLOW_MEDIUM = 71;
        public const int CARD_GLOW_SMALL = 71;
        public const int CARD_GLOW_MINI = 71;
        public static List<Suit> AllSuits;
        public static List<Rank> AllRanks;
        /// <summary>
        /// These map a rank or suit, cast to int, to its column or row in the card sheet. The
        /// static constructor fills them.
        /// </summary>
        private static int[] RankTextureIndexes;
        private static int[] SuitTextureIndexes;

        /// <summary>
        /// A special card object that represents no card (there's no card here).
        /// </summary>
        public static Card NoCard = new Card(Rank.Ace, Suit.NoCard);
        public SaladGame game;
        [DataMember]
        public Suit Suit;
        [DataMember]
        public Rank Rank;

        /// <summary>
        /// This is the minimum gap between the start times of cards marked close together. The long
        /// gap applies while UseLongAnimations is set.
        /// </summary>
        public static TimeSpan CARD_ANIMATION_SEPERATION = TimeSpan.FromMilliseconds(20);
        public static TimeSpan LONG_CARD_ANIMATION_SEPERATION = TimeSpan.FromMilliseconds(70);
        public static bool UseLongAnimations = false;
        /// <summary>
        /// Called at most once per marked move, when the card reaches its start time; if it is
        /// null, no sound plays.
        /// </summary>
        public static Action PlayCardSitSound = null;
        /// <summary>
        /// Zero means the current move has not been scheduled yet, and MarkUpdate relies on this to
        /// detect the first frame of a move.
        /// </summary>
        public TimeSpan StartMark = TimeSpan.Zero;
        /// <summary>
        /// Shared by all cards, this holds the latest start time handed out, so cards marked later
        /// queue behind earlier ones.
        /// </summary>
        private static TimeSpan LastGivenStartMark = TimeSpan.Zero;
        public Vector2 RenderPos;

        public bool Revealed, Darkened, Marked, Glowing;
        public CardSize Size;
        /// <summary>
        /// While this is true and the card is not marked, Update leaves RenderPos alone so that
        /// other code can move the card.
        /// </summary>
        public bool Dragging;

        public Vector2 MarkPosStart, MarkPosGoal;
        public TimeSpan EndMark, GlowTime;
        public bool PlayedMarkSound = false;

        static Card()
        {
            AllSuits = new List<Suit> { Suit.Diamonds, Suit.Hearts, Suit.Clubs, Suit.Spades };
            AllRanks = new List<Rank> {
                Rank.Ace, Rank.Two, Rank.Three, Rank.Four, Rank.Five, Rank.Six, Rank.Seven,
                Rank.Eight, Rank.Nine, Rank.Ten, Rank.Jack, Rank.Queen, Rank.King
            };
            // The card sheet lists ranks and suits in reverse order.
            RankTextureIndexes = new int[AllRanks.Count];
            // With 13 ranks, index 0 maps to column 12 and index 12 to column 0; with 4 suits, 0
            // maps to row 3.
            for (int i = 0; i < RankTextureIndexes.Length; i++)
                RankTextureIndexes[i] = RankTextureIndexes.Length - 1 - i;
            SuitTextureIndexes = new int[AllSuits.Count];
            for (int i = 0; i < SuitTextureIndexes.Length; i++)
                SuitTextureIndexes[i] = SuitTextureIndexes.Length - 1 - i;
        }

        /// <summary>
        /// New cards start face up, so code that wants a face-down card must clear Revealed.
        /// </summary>
        public Card(Rank rank, Suit suit)
        {
            Suit = suit;
            Rank = rank;
            Revealed = true;
        }

        /// <summary>
        /// Only suit and rank are compared, so List.Contains and Remove match any card with the
        /// same face, whatever its position or state.
        /// </summary>
        public override bool Equals(object obj)
        {
            Card card = obj as Card;
            if (card == null)
            {
                return false;
            }
            return Suit == card.Suit && Rank == card.Rank;
        }
        /// <summary>
        /// Spades and Clubs count as one color and Hearts and Diamonds as the other. A null card,
        /// or any other suit such as the one NoCard uses, gives false.
        /// </summary>
        public static bool AreSameColor(Card c1, Card c2)
        {
            if (c1 == null || c2 == null)
            {
                return false;
            }
            return ((c1.Suit == Suit.Spades || c1.Suit == Suit.Clubs) && (c2.Suit == Suit.Spades || c2.Suit == Suit.Clubs) ||
                (c1.Suit == Suit.Hearts || c1.Suit == Suit.Diamonds) && (c2.Suit == Suit.Hearts || c2.Suit == Suit.Diamonds));
        }
        /// <summary>
        /// Equal cards share suit and rank, so they also share this product.
        /// </summary>
        public override int GetHashCode()
        {
            return Suit.GetHashCode() * Rank.GetHashCode();
        }
        public override string ToString()
        {
            return "[" + Rank + " " + Suit + "]";
        }

        /// <summary> 
        /// Gets the width of a card at a particular card size.
        /// </summary> 
        public static int GetCardWidth(CardSize size)
        {
            // A size other than the four listed yields 1.
            switch (size)
            {
                case CardSize.Large71:
                    return Card.CARD_WIDTH_LARGE;
                case CardSize.Medium62:
                    return Card.CARD_WIDTH_MEDIUM;
                case CardSize.Small54:
                    return Card.CARD_WIDTH_SMALL;
                case CardSize.Mini43:
                    return Card.CARD_WIDTH_MINI;
                default:
                    return 1;
            }
        }

        /// <summary> 
        /// Gets the height of a card at a particular card size.
        /// </summary> 
        public static int GetCardHeight(CardSize size)
        {
            switch (size)
            {
                case CardSize.Large71:
                    return Card.CARD_HEIGHT_LARGE;
                case CardSize.Medium62:
                    return Card.CARD_HEIGHT_MEDIUM;
                case CardSize.Small54:
                    return Card.CARD_HEIGHT_SMALL;
                case CardSize.Mini43:
                    return Card.CARD_HEIGHT_MINI;
                default:
                    return 1;
            }
        }

        /// <summary> 
        /// Gets the width of this card.
        /// </summary> 
        public int CardWidth
        {
            get { return GetCardWidth(Size); }
        }

        /// <summary> 
        /// Gets the height of this card.
        /// </summary> 
        public int CardHeight
        {
            get { return GetCardHeight(Size); }
        }


        /// <summary> 
        /// Gets the spacing between the edge of the glow graphic and the edge of the card graphic.
        /// </summary> 
        public int GlowEdge
        {
            get { 
                switch (Size)
                {
                    case CardSize.Large71:
                        return CARD_GLOW_LARGE;
                    case CardSize.Medium62:
                        return CARD_GLOW_MEDIUM;
                    case CardSize.Small54:
                        return CARD_GLOW_SMALL;
                    case CardSize.Mini43:
                        return CARD_GLOW_MINI;
                    default:
                        return 1;
                }


            }
        }

        /// <summary> 
        /// Gets bounds of this card at a given position.
        /// </summary> 
        public Rectangle GetBounds(Vector2 pos)
        {
            return new Rectangle(
                (int)pos.X, (int)pos.Y,
                CardWidth,
                CardHeight);
        }

        /// <summary>
        ///  Updates the information used to render the card, including rendering position, glow amount and mark progress.
        /// </summary>
        /// <param name="pos">The position at which the card should be rendered.</param>
        /// <param name="gameTime">The amount of time that has passed since the last frame. </param>
        /// 
        public void Update(GameTime gameTime, Vector2 pos)
        {
            // A marked card is positioned by MarkUpdate; otherwise the card snaps to pos unless it
            // is being dragged.
            if (Marked)
            {
                // This is true only on the first frame of a move. The goal and end time are fixed
                // here, and later pos values are ignored until the move ends.
                bool wasUpdating = MarkUpdate(gameTime);
                if (wasUpdating)
                {
                    // Duration grows with distance: from (0,0) to (300,400) is 500 pixels, so
                    // EndMark is StartMark plus 250 ms.
                    double pixels = (pos - RenderPos).Length();
                    double ms = MS_PER_PIXEL_ANIM * pixels;
                    EndMark = StartMark + TimeSpan.FromMilliseconds(ms);
                    MarkPosGoal = pos;
                }
            }
            else if (!Dragging)
            {
                RenderPos = pos;
            }
            if (Glowing)
            {
                // GlowTime restarts at zero whenever glowing stops, so each new glow begins at
                // normal scale.
                GlowTime += gameTime.ElapsedGameTime;
            }
            else
            {
                GlowTime = TimeSpan.Zero;
            }
        }
        public bool MarkUpdate(GameTime gameTime)
        {
            // On the first frame of a move the card is scheduled and the method returns before the
            // end check, because EndMark has not been set for this move yet.
            if (Marked && StartMark == TimeSpan.Zero)
            {
                // For example, if three cards are marked in one frame at 1000 ms and the last
                // start time given out is earlier, they start at 1000, 1020 and 1040 ms, or at
                // 1000, 1070 and 1140 ms with long animations.
                if (Card.LastGivenStartMark < gameTime.TotalGameTime)
                    Card.LastGivenStartMark = gameTime.TotalGameTime;
                else if (UseLongAnimations)
                    Card.LastGivenStartMark += LONG_CARD_ANIMATION_SEPERATION;
                else
                    Card.LastGivenStartMark += Card.CARD_ANIMATION_SEPERATION;
                StartMark = Card.LastGivenStartMark;
                MarkPosStart = RenderPos;
                PlayedMarkSound = false;
                return true;
            }

            // The move ends on the first frame at or past EndMark. That frame RenderPos keeps its
            // last eased value, and the next Update, no longer marked, sets it to pos.
            if (gameTime.TotalGameTime >= EndMark)
            {
                Marked = false;
                StartMark = TimeSpan.Zero;
            }

            if (Marked)
            {
                TimeSpan tDelta;
                // A card queued behind others waits at its start position with zero progress.
                if (gameTime.TotalGameTime < StartMark)
                    tDelta = TimeSpan.FromTicks(0);
                else
                {
                    if (!PlayedMarkSound && PlayCardSitSound != null)
                    {
                        PlayCardSitSound();
                        PlayedMarkSound = true;
                    }
                    tDelta = gameTime.TotalGameTime - StartMark;
                }
                TimeSpan tTotal = EndMark - StartMark;
                // Cubic ease-in. Halfway through the time, the card has covered 0.5³ = 0.125 of
                // the distance. A card already at its goal has no time to divide by.
                RenderPos.X = MarkPosStart.X + (float)Math.Pow(tDelta.Ticks / (float)Math.Max(1, tTotal.Ticks), 3) * (MarkPosGoal.X - MarkPosStart.X);
                RenderPos.Y = MarkPosStart.Y + (float)Math.Pow(tDelta.Ticks / (float)Math.Max(1, tTotal.Ticks), 3) * (MarkPosGoal.Y - MarkPosStart.Y);
            }
            return false;
        }
        /// <summary>
        /// Draws the card to a SpriteBatch, using colors.
        /// </summary>
        /// <param name="batch">
        /// The spriteBatch into which the card is drawn.
        /// </param>
        public void Draw(SpriteBatch batch)
        {
            // A darkened card is drawn at half brightness.
            Color color = Color.White;
            if (Darkened)
                color = new Color(127, 127, 127);
            // The texture name includes the pixel width, so a medium card uses cards/cards62. The
            // column comes from the rank and the row from the suit.
            Texture2D tex = AssetHelper.GetTexture("cards/cards" + CardWidth);
            Rectangle r = new Rectangle(RankTextureIndexes[(int)Rank] * CardWidth, SuitTextureIndexes[(int)Suit] * CardHeight,
                CardWidth, CardHeight);
            if (!Revealed)
            {
                tex = AssetHelper.GetTexture("cards/cardback" + CardWidth);
                // The back sheet holds four designs side by side. On a 284-pixel-wide sheet,
                // CardTheme 2 selects x 142 to 213.
                r = new Rectangle(AppSettingsManager.AppSettings.CardTheme * (tex.Width / 4), 0, tex.Width / 4, tex.Height);
            }
            float scale = 1f;
            if (Glowing)
            {
                // The scale swings between 1 and 1.2, and at 1.5π radians per second the absolute
                // sine repeats every 2/3 second.
                scale = (float)(Math.Abs(Math.Sin(GlowTime.TotalSeconds * Math.PI * 1.5)) * 0.2 + 1);
            }
            // The offset and the origin are both the card's center, so the glow scale grows the
            // card about its middle while the unscaled card still sits at RenderPos.
            batch.Draw(tex, RenderPos + new Vector2(CardWidth / 2, CardHeight / 2), r, color, 0, new Vector2(CardWidth / 2, CardHeight / 2), scale, SpriteEffects.None, 1);
        }
    }
    /// <summary>
    /// The deck's order is its list order, and Deal takes the front card.
    /// </summary>
    public class Deck
    {
        public List<Card> cards;
        public int CardsLeft { get { return cards.Count; } }

        public Deck()
        {
            cards = new List<Card>();
        }

        public Card Deal()
        {
            // On an empty list, cards[0] throws ArgumentOutOfRangeException.
            Card card = cards[0];
            cards.RemoveAt(0);
            return card;
        }
        public void Replace(Card card)
        {
            // This uses Card.Equals, so a card whose face is already in the deck is not added
            // again. A card that is added goes to the back.
            if (!cards.Contains(card))
                cards.Add(card);
        }
        public void Shuffle(int seed)
        {
            SeededRandom random = new SeededRandom(seed);
            cards.Clear();
            // Rebuilds a full deck from enum values cast to int, then swaps each position with a
            // random one. The resulting order depends on the seed given to SeededRandom.
            for (int rank = 0; rank < (int)(Rank.Ace + 1); rank++)
                for (int suit = 0; suit < (int)(Suit.Spades + 1); suit++)
                    cards.Add(new Card((Rank)rank, (Suit)suit));

            for (int i = 0; i < cards.Count; i++)
            {
                int j = random.Next(cards.Count);
                Card temp = cards[j];
                cards[j] = cards[i];
                cards[i] = temp;
            }
        }
    }
    /// <summary>
    /// Deals like Deck, but its order comes from its own integer generator and depends only on the
    /// seed and the cheat flag.
    /// </summary>
    public class FreeCellDeck
    {
        int Seed;
        public List<Card> cards;
        public int CardsLeft { get { return cards.Count; } }

        public FreeCellDeck()
        {
            cards = new List<Card>();
        }

        public Card Deal()
        {
            Card card = cards[0];
            cards.RemoveAt(0);
            return card;
        }
        /// <summary>
        /// This is a linear congruential step: multiply, add, then keep bits 16 through 30, giving
        /// 0 to 32767. The mask keeps the result non-negative even when Seed is negative.
        /// </summary>
        private int rand() {
            Seed = Seed * 214013 + 2531011;
            return (Seed >> 16) & 32767;
        }
        /// <summary>
        /// Index 0 is Ace and index 12 is King; any other index falls back to Ace.
        /// </summary>
        private Rank GetRankFromIndex(int i) {
            switch(i){
                case 0:
                    return Rank.Ace;
                case 1:
                    return Rank.Two;
                case 2:
                    return Rank.Three;
                case 3:
                    return Rank.Four;
                case 4:
                    return Rank.Five;
                case 5:
                    return Rank.Six;
                case 6:
                    return Rank.Seven;
                case 7:
                    return Rank.Eight;
                case 8:
                    return Rank.Nine;
                case 9:
                    return Rank.Ten;
                case 10:
                    return Rank.Jack;
                case 11:
                    return Rank.Queen;
                case 12:
                    return Rank.King;
                default:
                    return Rank.Ace;
            }
        }
        /// <summary>
        /// When cheat is set, the seed is ignored and a fixed order is laid out.
        /// </summary>
        public void Shuffle(int seed, bool cheat=false)
        {
            cards.Clear();
            if (cheat)
            {
                for (int i = 0; i < 52; i++)
                {
                    // Groups of four, one card of each suit, alternate high and low ranks. Indices
                    // 0-3 are Kings, 4-7 Sixes, 8-11 Queens, 12-15 Fives, and so on down to Sevens
                    // at 48-51, so each rank appears once per suit.
                    if ((i / 4) % 2 == 0)
                        cards.Add(new Card(GetRankFromIndex(12 - i / 8), (Suit)(i % 4)));
                    else
                        cards.Add(new Card(GetRankFromIndex(5 - i / 8), (Suit)(i % 4)));
                }
                return;
            }
            // order holds card codes 0 to 51, where code c means rank index c/4 and suit c%4.
            int[] order = new int[52];
            for (int i = 0; i < 52; i++)
            {
                order[i] = i;
            }
            Seed = seed;
            int LastRemain = 52;
            for (int remaining = 52; remaining != 0; --remaining)
            {
                // The pick falls among the LastRemain codes not yet dealt. For example, landing on
                // code 9 adds a Three of suit 1.
                int pick = rand() % LastRemain;
                cards.Add(new Card(GetRankFromIndex(order[pick]/4), (Suit)(order[pick]%4)));
                // The last unused code moves into the used slot and the range shrinks by one, so
                // each code is dealt exactly once.
                order[pick] = order[--LastRemain];
            }
        }
    }

}
