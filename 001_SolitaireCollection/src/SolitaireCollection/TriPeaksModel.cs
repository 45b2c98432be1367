/*
 * Holds the state and rules of a three-peak solitaire game: a 28-card table in four rows, a
 * face-down deck pile and a dealt pile whose first element is the card in play. Deal builds a
 * fresh layout, and RemoveCard and DeckCards are the two moves; each pushes a deep-copied
 * BackState first, so Undo and Restart can swap whole snapshots back in. CanRemoveCard combines
 * the coverage test in IsRowCardVisible with rank adjacency against dealtPile[0], and GetHint and
 * AnyMovesLeft reuse it. After any change to the table or piles, ResetAllCards rebuilds allCards
 * and clears Marked, and the move then marks the new top card. SaveSettings and LoadSettings
 * flatten the live state and the undo history into a dictionary of dot-delimited strings and
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Salad;

namespace SolitaireCollection
{
    public class TriPeaksModel : SaladGameComponent
    {
        #region Member decls
        public const int BONUS_CONST = 170000;
        public const int PEAK_BONUS = 1500;
        /// <summary>
        /// Written into both HintX and HintY to mean "draw from the deck" rather than a table
        /// position.
        /// </summary>
        public const int DECK_HINT_CONST = 777;
        public const int PEAKS = 3;
        public const int ROWS = 4;
        /// <summary>
        /// Table rows from the peaks down, 3+6+9+10 = 28 cards. IsRowCardVisible's index math
        /// depends on the first two lengths dividing evenly by PEAKS.
        /// </summary>
        public readonly int[] ROW_LENGTHS = { 3, 6, 9, 10 };
        /// <summary>
        /// Separates every serialized token; integers and the word null never contain it.
        /// </summary>
        protected const char SERIALIZE_DELIM = '.';
        public bool GameInProgress;
        /// <summary>
        /// Cleared by Deal and Restart and set by the first deck draw; saved and restored with the
        /// game.
        /// </summary>
        protected bool keepingTime;
        public TimeSpan ElapsedTime;
        public int BaseScore;
        public int TimeBonus;
        public int CardBonus;
        /// <summary>
        /// Count of consecutive table removals since the last deck draw; it drives the cubic score
        /// in RemoveCard.
        /// </summary>
        public int SequenceLength;
        public int MaxLongestString;
        /// <summary>
        /// -1 means no hint, DECK_HINT_CONST means draw, otherwise a row index into row (HintY is
        /// the position in that row).
        /// </summary>
        public int HintX;
        public int HintY;
        protected SaladGame game;
        /// <summary>
        /// row[0] holds the three peaks and row[3] the uncovered bottom row; null marks a card
        /// already removed.
        /// </summary>
        protected Card[][] row;
        /// <summary>
        /// Draws always take index 0.
        /// </summary>
        protected List<Card> deckPile;
        /// <summary>
        /// Index 0 is the card in play; new cards are inserted at the front.
        /// </summary>
        protected List<Card> dealtPile;
        protected List<Card> allCards;  //for highlighting
        /// <summary>
        /// One deep snapshot per move, with the top being the state just before the latest move.
        /// </summary>
        protected Stack<BackState> backStack;
        #endregion
        #region Init And Reset
        public TriPeaksModel(SaladGame game) : base(game)
        {
            this.game = game;
            backStack = new Stack<BackState>();
            allCards = new List<Card>();
            deckPile = new List<Card>();
            dealtPile = new List<Card>();
        }
        public virtual void Deal()
        {
            row = new Card[ROWS][];
            for (int i = 0; i < ROWS; i++)
            {
                row[i] = new Card[ROW_LENGTHS[i]];
            }

            allCards.Clear();
            dealtPile.Clear();
            deckPile.Clear();

            Deck deck = new Deck();
            deck.Shuffle(Environment.TickCount);

            //layout random table
            for (int j = 0; j < ROWS; j++)
            {
                for (int k = 0; k < row[j].Length; k++)
                {
                    // Fills the peaks first and the bottom row last, using the first 28 cards of
                    // the shuffled deck.
                    row[j][k] = deck.Deal();
                }
            }

            // One face-up card starts the pile so a table card can be played on the first turn.
            dealtPile.Add(deck.Deal());

            while (deck.CardsLeft > 0)
            {
                deckPile.Add(deck.Deal());
            }
            // History, scores and time are reset for the new deal, but MaxLongestString is left as
            // it was.
            backStack.Clear();
            GameInProgress = true;
            keepingTime = false;
            ElapsedTime = new TimeSpan();
            BaseScore = 0;
            TimeBonus = CardBonus = 0;
            SequenceLength = 0;
            // Must run after row and both piles are rebuilt, since it walks them to refill
            // allCards.
            ResetAllCards();

            HintX = -1;
            HintY = -1;
        }
        public virtual void KillHint()
        {
            HintX = -1;
            HintY = -1;
        }
        /// <summary>
        /// Scans rows from the peaks down, left to right, and stops at the first playable card. If
        /// none is playable and the deck is empty, HintX and HintY keep their earlier values, so
        /// callers clear them with KillHint first to detect that no hint exists.
        /// </summary>
        public void GetHint()
        {
            for (int i = 0; i < ROWS; i++)
            {
                for (int j = 0; j < row[i].Length; j++)
                {
                    if (CanRemoveCard(i, j))
                    {
                        HintX = i;
                        HintY = j;
                        return;
                    }
                }
            }

            if (deckPile.Count > 0)
            {
                HintX = DECK_HINT_CONST;
                HintY = DECK_HINT_CONST;
            }
        }
        #endregion
        #region Backing
        /// <summary>
        /// Called before any change, so the snapshot is the pre-move state.
        /// </summary>
        protected void SaveBackState()
        {
            BackState state = new BackState(this);
            backStack.Push(state);
        }
        /// <summary>
        /// Replaces the live arrays and lists with the popped snapshot's own copies; that snapshot
        /// leaves the stack, so nothing else shares them. TimeBonus, CardBonus, ElapsedTime and
        /// keepingTime are not restored.
        /// </summary>
        protected virtual bool Undo()
        {
            if (!CanUndo())
            {
                return false;
            }
            BackState back = backStack.Pop();

            BaseScore = back.score;
            row = back.row;
            dealtPile = back.dealtPile;
            deckPile = back.deckPile;
            //wierd semantics
            SequenceLength = back.seqlen;
            MaxLongestString = back.maxseqlen;

            // The snapshot holds new Card objects, so allCards must be rebuilt or it would still
            // point at the replaced cards.
            ResetAllCards();

            return true;
        }
        public virtual bool Restart()
        {
            if (!CanUndo())
            {
                return false;
            }

            // A Stack enumerates from top to bottom, so Last() is the oldest snapshot, taken
            // before the first move of this deal. For example, after three moves the stack
            // enumerates s3, s2, s1, and Last() returns s1.
            BackState back = backStack.Last();
            // History is dropped, so Undo returns false until a new move is made.
            backStack = new Stack<BackState>();

            BaseScore = back.score;
            row = back.row;
            dealtPile = back.dealtPile;
            deckPile = back.deckPile;
            //wierd semantics
            SequenceLength = back.seqlen;
            MaxLongestString = back.maxseqlen;

            // These later assignments override the BaseScore and SequenceLength just copied from
            // the snapshot; MaxLongestString keeps the snapshot value.
            keepingTime = false;
            ElapsedTime = new TimeSpan();
            BaseScore = 0;
            TimeBonus = CardBonus = 0;
            SequenceLength = 0;
            ResetAllCards();

            HintX = -1;
            HintY = -1;

            return true;
        }
        /// <summary>
        /// Copies only Rank and Suit into new Card objects, so later changes to the live cards
        /// (such as Marked) never reach the stored history.
        /// </summary>
        protected class BackState
        {
            public Card[][] row;
            public List<Card> deckPile;
            public List<Card> dealtPile;
            public int score;
            public int seqlen;
            public int maxseqlen;
            public BackState(TriPeaksModel model)
            {
                score = model.BaseScore;
                seqlen = model.SequenceLength;
                maxseqlen = model.MaxLongestString;

                deckPile = new List<Card>();
                dealtPile = new List<Card>();
                row = new Card[model.row.Length][];

                // The loop bound is ROWS while the array is sized from model.row.Length; these
                // agree because Deal always builds ROWS rows.
                for (int i = 0; i < ROWS; i++)
                {
                    row[i] = new Card[model.row[i].Length];
                    for (int j = 0; j < model.row[i].Length; j++)
                    {
                        if (model.row[i][j] != null)
                        {
                            row[i][j] = new Card(model.row[i][j].Rank, model.row[i][j].Suit);
                        }
                    }
                }
                foreach (Card card in model.deckPile)
                {
                    deckPile.Add(new Card(card.Rank, card.Suit));
                }
                foreach (Card card in model.dealtPile)
                {
                    dealtPile.Add(new Card(card.Rank, card.Suit));
                }
            }
        }
        /// <summary>
        /// Refills allCards with the dealt pile from bottom to top, then the deck from last to
        /// first, then the table row by row, and clears every Marked flag. Callers set Marked on
        /// the new top card after calling this.
        /// </summary>
        protected void ResetAllCards()
        {
            allCards.Clear();

            for (int i = dealtPile.Count - 1; i >= 0; i--)
            {
                allCards.Add(dealtPile[i]);
            }
            for (int i = deckPile.Count - 1; i >= 0; i--)
            {
                allCards.Add(deckPile[i]);
            }

            for (int i = 0; i < ROWS; i++)
            {
                for (int j = 0; j < row[i].Length; j++)
                {
                    if (row[i][j] != null)
                    {
                        allCards.Add(row[i][j]);
                    }
                }
            }

            foreach (Card card in allCards)
            {
                card.Marked = false;
            }
        }
        #endregion
        #region Game Actions
        public bool GameWon
        {
            get
            {
                // Table cards only ever move into dealtPile, so with a 52-card deck this total is
                // reached exactly when the table is empty.
                return (deckPile.Count + dealtPile.Count == 52);
            }
        }
        public bool AnyMovesLeft
        {
            get
            {
                // A deck draw is always legal regardless of rank, so a non-empty deck alone means
                // a move exists.
                if (deckPile.Count > 0)
                {
                    return true;
                }
                for (int i = 0; i < ROWS; i++)
                {
                    for (int j = 0; j < row[i].Length; j++)
                    {
                        if (CanRemoveCard(i, j))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        public int FinalScore
        {
            get
            {
                return BaseScore + TimeBonus + CardBonus;
            }
        }
        protected bool CanUndo()
        {
            return GameInProgress && backStack.Count > 0;
        }
        /// <summary>
        /// True when the ranks are one apart in enum order, in either direction, or when they form
        /// an Ace/Two pair in either order. For example, a Five plays on a Four or a Six.
        /// </summary>
        protected bool CardsStack(Card top, Card bot)
        {
            if (top.Rank == bot.Rank + 1 || top.Rank == bot.Rank - 1)
            {
                return true;
            }
            else if (top.Rank == Rank.Two && bot.Rank == Rank.Ace)
            {
                return true;
            }
            else if (top.Rank == Rank.Ace && bot.Rank == Rank.Two)
            {
                return true;
            }
            return false;
        }
        public bool CanDeckCards()
        {
            return deckPile.Count > 0;
        }
        public virtual bool DeckCards()
        {
            if (!CanDeckCards())
            {
                return false;
            }

            SaveBackState();
            keepingTime = true;

            // Moves the deck's first card to the front of dealtPile, where it becomes the card to
            // build on.
            dealtPile.Insert(0, deckPile[0]);
            deckPile.RemoveAt(0);

            ResetAllCards();

            // A draw ends the run, so the next table removal scores as a run of one again.
            SequenceLength = 0;
            dealtPile[0].Marked = true;
            return true;
        }
        /// <summary>
        /// A card is free once both cards below it are gone. Row 2 maps j straight to row 3
        /// positions j and j+1. Rows 0 and 1 skip one slot per peak group: ci = j + j/(len/3). For
        /// row 1 with j=3, ci = 3+3/2 = 4, so the covers are row2[4] and row2[5]. For row 0 with
        /// j=2, ci = 4, so the covers are row1[4] and row1[5].
        /// </summary>
        protected bool IsRowCardVisible(int i, int j)
        {
            if (i == PEAKS)
            {
                return true;
            }
            int ci;
            if (i == PEAKS - 1)
            {
                ci = j;
            }
            else
            {
                ci = j + j / (ROW_LENGTHS[i] / PEAKS);
            }
            if (row[i + 1][ci] == null && row[i + 1][ci + 1] == null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The bounds checks let GetHint and callers pass any indices. The result is false for an
        /// empty slot, a covered card or an empty dealt pile.
        /// </summary>
        protected bool CanRemoveCard(int i, int j)
        {
            if (i >= ROWS || i < 0)
            {
                return false;
            }
            if (j >= row[i].Length || j < 0)
            {
                return false;
            }
            Card card = row[i][j];
            if (card == null)
            {
                return false;
            }
            if (!IsRowCardVisible(i, j))
            {
                return false;
            }

            if (dealtPile.Count == 0)
            {
                return false;
            }

            return CardsStack(card, dealtPile[0]);
        }
        protected virtual bool RemoveCard(int i, int j)
        {
            if (CanRemoveCard(i, j))
            {
                Card card = row[i][j];
                SaveBackState();

                SequenceLength++;
                // Each removal in a run adds 15·n³, where n is the run length so far. Runs of one,
                // two and three add 15, 120 and 405, for 540 in total.
                BaseScore += SequenceLength * SequenceLength * SequenceLength * 15;
                // The card is still in row[0] while peaks are counted, so the peak being removed
                // counts as left. The first peak cleared gives (3-3+1)²·1500 = 1500, the second
                // gives 6000 and the last gives 9·1500 = 13500.
                if (i == 0)
                {
                    //which peaks are not cleared?
                    int peaksLeft = 0;
                    if (row[0][0] != null)
                    {
                        peaksLeft++;
                    }
                    if (row[0][1] != null)
                    {
                        peaksLeft++;
                    }
                    if (row[0][2] != null)
                    {
                        peaksLeft++;
                    }
                    BaseScore += (PEAKS - peaksLeft + 1) * (PEAKS - peaksLeft + 1) * PEAK_BONUS;
                }

                dealtPile.Insert(0, card);
                row[i][j] = null;

                ResetAllCards();
                // Set after ResetAllCards, which cleared all marks, so only the card just played
                // stays highlighted.
                card.Marked = true;
                return true;
            }
            return false;
        }
        #endregion
        #region Serialization
        /// <summary>
        /// Reads the format written by SerializeCardListArray: a row count, then for each row its
        /// length followed by its slots. A "null" slot takes one token and a card takes a rank and
        /// a suit token. For example, "2.1.null.1.r.s." gives one empty row slot and one card. The
        /// empty token after the trailing delimiter is never read, and a malformed number makes
        /// int.Parse throw.
        /// </summary>
        protected static Card[][] DeserializeCardListArray(string data)
        {
            int ci = 0;
            string[] tokens = data.Split(TriPeaksModel.SERIALIZE_DELIM);
            if (tokens.Length == 0)
            {
                return null;
            }
            //rows
            int dataLength = int.Parse(tokens[ci++]);
            Card[][] retList = new Card[dataLength][];
            for (int i = 0; i < dataLength; i++)
            {
                //each row
                int rowLength = int.Parse(tokens[ci++]);
                retList[i] = new Card[rowLength];
                for (int j = 0; j < rowLength; j++)
                {
                    if (tokens[ci].Equals("null"))
                    {
                        ci++;
                    }
                    else
                    {
                        retList[i][j] = new Card((Rank)int.Parse(tokens[ci++]),
                                                 (Suit)int.Parse(tokens[ci++]));
                    }
                }
            }
            return retList;
        }
        /// <summary>
        /// Emits every slot, including nulls, so removed positions survive a round trip and row
        /// lengths stay fixed.
        /// </summary>
        protected static string SerializeCardListArray(Card[][] data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(data.Length).Append(TriPeaksModel.SERIALIZE_DELIM);
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].Length).Append(TriPeaksModel.SERIALIZE_DELIM);
                for (int j = 0; j < data[i].Length; j++)
                {
                    if (data[i][j] == null)
                    {
                        sb.Append("null").Append(TriPeaksModel.SERIALIZE_DELIM);
                    }
                    else
                    {
                        sb.Append((int)data[i][j].Rank).Append(TriPeaksModel.SERIALIZE_DELIM);
                        sb.Append((int)data[i][j].Suit).Append(TriPeaksModel.SERIALIZE_DELIM);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The format is a count, then a rank and a suit integer per card. For example,
        /// "2.r1.s1.r2.s2." yields two cards in their listed order.
        /// </summary>
        protected static List<Card> DeserializeCardList(string data)
        {
            int ci = 0;
            string[] tokens = data.Split(TriPeaksModel.SERIALIZE_DELIM);
            if (tokens.Length == 0)
            {
                return null;
            }
            //rows
            int dataLength = int.Parse(tokens[ci++]);
            List<Card> retList = new List<Card>();
            for (int i = 0; i < dataLength; i++)
            {
                retList.Add(new Card((Rank)int.Parse(tokens[ci++]), (Suit)int.Parse(tokens[ci++])));
            }
            return retList;
        }
        protected static string SerializeCardList(List<Card> data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(data.Count);
            sb.Append(TriPeaksModel.SERIALIZE_DELIM);
            for (int i = 0; i < data.Count; i++)
            {
                sb.Append((int)data[i].Rank).Append(TriPeaksModel.SERIALIZE_DELIM);
                sb.Append((int)data[i].Suit).Append(TriPeaksModel.SERIALIZE_DELIM);
            }
            return sb.ToString();
        }
        #endregion
        #region Save And Load
        /// <summary>
        /// Clears and fills the caller's dictionary, then returns that same instance.
        /// </summary>
        public Dictionary<string, object> SaveSettings(Dictionary<string, object> dict)
        {
            dict.Clear();

            // With no game in progress (none dealt yet, or one ended) only the flag is written;
            // LoadSettings then finds no "row" and leaves the model unchanged.
            if (!GameInProgress)
            {
                dict["GameInProgress"] = false;
                return dict;
            }

            dict["row"] = SerializeCardListArray(row);
            dict["dealtPile"] = SerializeCardList(dealtPile);
            dict["deckPile"] = SerializeCardList(deckPile);

            dict["score"] = BaseScore;
            dict["cardbonus"] = CardBonus;
            dict["timebonus"] = TimeBonus;
            dict["seqlen"] = SequenceLength;
            dict["elapsedTimeTicks"] = ElapsedTime.Ticks;
            dict["keepingTime"] = keepingTime;
            dict["GameInProgress"] = GameInProgress;
            dict["MaxLongestString"] = MaxLongestString;

            //back stack should be ordered recent first
            int backCount = 0;
            dict["BackStackCount"] = backStack.Count;
            // Enumerating the stack yields the top first, so index 0 is the most recent snapshot.
            foreach (BackState back in backStack)
            {
                dict["backRows" + backCount] = SerializeCardListArray(back.row);
                dict["backDeals" + backCount] = SerializeCardList(back.dealtPile);
                dict["backDecks" + backCount] = SerializeCardList(back.deckPile);
                dict["backScore" + backCount] = back.score;
                dict["backSeq" + backCount] = back.seqlen;
                dict["backMaxSeq" + backCount] = back.maxseqlen;
                backCount++;
            }

            return dict;
        }
        public void LoadSettings(Dictionary<string, object> dict)
        {
            if (!dict.ContainsKey("row"))
            {
                return;
            }

            // These unboxing casts need the exact types SaveSettings stored (int, long, bool); any
            // other boxed numeric type throws InvalidCastException.
            int backSize = (int)dict["BackStackCount"];
            backStack.Clear();
            // Rebuilds history from oldest to newest by loading each snapshot into the live fields
            // and pushing a deep copy through SaveBackState. Index 0 ends on top, as it was when
            // saved. The live fields serve only as scratch here and are overwritten below.
            for (int j = backSize - 1; j >= 0; j--)
            {
                dealtPile = DeserializeCardList(dict["backDeals" + j] as string);
                deckPile = DeserializeCardList(dict["backDecks" + j] as string);
                BaseScore = (int)dict["backScore" + j];
                row = DeserializeCardListArray(dict["backRows" + j] as string);
                // When these keys are absent, the snapshot takes whatever SequenceLength and
                // MaxLongestString the previous pass left.
                if (dict.ContainsKey("backSeq" + j) && dict.ContainsKey("backMaxSeq" + j))
                {
                    SequenceLength = (int)dict["backSeq" + j];
                    MaxLongestString = (int)dict["backMaxSeq" + j];
                }
                SaveBackState();
            }

            // Loaded after the history, since the loop above overwrote row, the piles and the
            // score.
            row = DeserializeCardListArray(dict["row"] as string);
            dealtPile = DeserializeCardList(dict["dealtPile"] as string);
            deckPile = DeserializeCardList(dict["deckPile"] as string);

            BaseScore = (int)dict["score"];
            TimeBonus = (int)dict["timebonus"];
            CardBonus = (int)dict["cardbonus"];
            SequenceLength = (int)dict["seqlen"];
            ElapsedTime = TimeSpan.FromTicks((long)dict["elapsedTimeTicks"]);
            keepingTime = (bool)dict["keepingTime"];
            GameInProgress = (bool)dict["GameInProgress"];
            if (dict.ContainsKey("MaxLongestString"))
            {
                MaxLongestString = (int)dict["MaxLongestString"];
            }

            // The restored cards are new objects, so allCards must be rebuilt to match them.
            ResetAllCards();
        }
        #endregion
    }
}
