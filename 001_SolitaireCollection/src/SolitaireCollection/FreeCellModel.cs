using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolitaireCollection
{
    public class FreeCellModel : Salad.SaladGameComponent
    {
        public const int NUM_FREECELLS = 4;
        public const int NUM_HOLES = 4;
        public const int NUM_STACKS = 8;
        public const int FREE_CELL_HINT_CONST = 111;
        public const int HOLE_HINT_CONST = 222;
        public const int NO_HINT_CONST = -1;

        protected List<Card>[] stacks;
        protected List<Card>[] holes;
        protected Card[] freecells;
        protected List<Card> allCards;

        protected Stack<BackState> backStack;

        protected bool PauseAutoMove;
        public bool GameInProgress;
        public int GameNum = -1;

        public FreeCellModel(Salad.SaladGame game)
            : base(game)
        {
            saladGame = game;

            stacks = new List<Card>[NUM_STACKS];
            for (int x = 0; x < stacks.Length; x++)
                stacks[x] = new List<Card>();
            holes = new List<Card>[NUM_HOLES];
            for (int x = 0; x < holes.Length; x++)
                holes[x] = new List<Card>();
            freecells = new Card[NUM_FREECELLS];
            backStack = new Stack<BackState>();
            allCards = new List<Card>();
        }

        /// <summary>
        /// Gets whether the game has been won 
        /// </summary>
        public bool GameWon
        {
            get
            {
                // The game is won when all 52 cards are on the foundations.
                return holes.Sum(hole => hole.Count) == 52;
            }
        }

        /// <summary>
        /// Deals out the full deck to the stacks
        /// </summary>
        public virtual void Deal(int game)
        {
            foreach (List<Card> column in stacks)
                column.Clear();
            foreach (List<Card> hole in holes)
                hole.Clear();

            for (int x = 0; x < NUM_FREECELLS; x++)
                freecells[x] = null;

            allCards.Clear();

            FreeCellDeck deck = new FreeCellDeck();
            // The deal number seeds the shuffle, so the same number always gives the same layout.
            deck.Shuffle(game, false);

            int stack = 0;
            while (deck.CardsLeft > 0)
            {
                Card card = deck.Deal();
                stacks[stack].Add(card);
                allCards.Add(card);
                // Deals round-robin into 8 stacks, so with 52 cards the first four stacks get 7
                // cards and the rest get 6.
                stack = (stack + 1) % NUM_STACKS;
            }

            // Undo history from the previous game is dropped so Undo and Restart cannot return to
            // it.
            backStack.Clear();
            PauseAutoMove = true;
            GameNum = game;

            GameInProgress = true;
        }

        #region Miscellaneous stuff

        protected class BackState
        {
            public List<Card>[] stacks;
            public List<Card>[] holes;
            public Card[] freecells;

            /// <summary>
            /// Makes a deep copy by building new Card objects, so later moves that set Marked or
            /// move cards in the live state do not change a saved snapshot.
            /// </summary>
            public BackState(FreeCellModel model)
            {
                stacks = new List<Card>[model.stacks.Length];
                holes = new List<Card>[model.holes.Length];
                freecells = new Card[model.freecells.Length];

                for (int x = 0; x < NUM_STACKS; x++)
                {
                    stacks[x] = new List<Card>();
                    for (int y = 0; y < model.stacks[x].Count; y++)
                        stacks[x].Add(new Card(model.stacks[x][y].Rank, model.stacks[x][y].Suit));
                }
                for (int x = 0; x < NUM_HOLES; x++)
                {
                    holes[x] = new List<Card>();
                    for (int y = 0; y < model.holes[x].Count; y++)
                        holes[x].Add(new Card(model.holes[x][y].Rank, model.holes[x][y].Suit));
                }
                for (int x = 0; x < NUM_FREECELLS; x++)
                {
                    if (model.freecells[x] != null)
                        freecells[x] = new Card(model.freecells[x].Rank, model.freecells[x].Suit);
                }
            }
        }

        /// <summary>
        /// Saves the current game state for future use with Undo
        /// </summary>
        protected void SaveBackState()
        {
            backStack.Push(new BackState(this));
        }

        /// <summary>
        /// Reverts to the last backed-up game state.
        /// </summary>
        /// <returns>True if undo is possible, false otherwise</returns>
        protected bool Undo()
        {
            if (!CanUndo())
            {
                return false;
            }
            BackState back = backStack.Pop();

            // The popped snapshot's lists and cards become the live game state directly. This is
            // safe because the snapshot is not kept anywhere else once it has been popped.
            stacks = back.stacks;
            freecells = back.freecells;
            holes = back.holes;
            // allCards must be rebuilt after swapping state, since it still points at the Card
            // objects that were just replaced.
            ResetAllCards();
            
            return true;
        }

        /// <summary>
        /// Reverts to the first backed-up game state.
        /// </summary>
        /// <returns>True if restart is succesful, false otherwise</returns>
        public virtual bool Restart()
        {
            if (!CanUndo())
            {
                return false;
            }
            // Last() on a Stack returns the entry pushed first, which is the oldest saved state.
            // Restart therefore goes back to the position before the first move and drops all undo
            // history.
            BackState back = backStack.Last();
            backStack = new Stack<BackState>();

            stacks = back.stacks;
            freecells = back.freecells;
            holes = back.holes;
            ResetAllCards();
            return true;
        }

        protected void ResetAllCards()
        {
            allCards.Clear();
            // Order of allCards: free cells first, then stacks, then foundations.
            for (int x = 0; x < NUM_FREECELLS; x++)
                if (freecells[x] != null)
                    allCards.Add(freecells[x]);
            for (int x = 0; x < NUM_STACKS; x++)
                allCards.AddRange(stacks[x]);
            for (int x = 0; x < NUM_HOLES; x++)
                allCards.AddRange(holes[x]);
            foreach (Card c in allCards)
                c.Marked = false;
        }

        /// <summary>
        /// returns whether Undo can be called
        /// </summary>
        protected bool CanUndo()
        {
            // Undo is refused once the game is no longer in progress, even if snapshots remain.
            return GameInProgress && backStack.Count > 0;
        }

        /// <summary>
        /// Returns true if two cards are sequential in rank and opposite colors
        /// Top and bot can be null, in which case false is returned
        /// </summary>
        protected bool CardsStack(Card top, Card bot)
        {
            if (top == null || bot == null)
                return false;
            // Black on top needs red below and the reverse, with the lower card one rank higher.
            // Ranks are compared as ints.
            if (top.Suit == Suit.Clubs || top.Suit == Suit.Spades)
                return (bot.Suit == Suit.Diamonds || bot.Suit == Suit.Hearts) && (int)bot.Rank - 1 == (int)top.Rank;
            else
                return (top.Suit == Suit.Diamonds || top.Suit == Suit.Hearts) && (bot.Suit == Suit.Clubs || bot.Suit == Suit.Spades) && (int)bot.Rank - 1 == (int)top.Rank;
        }

        /// <summary>
        /// Returns whether the entire contents of a stack from index to
        /// the end are stackable
        /// </summary>
        protected bool StackSelectable(int stack, int index)
        {
            if (stacks[stack].Count > 0 && index >= 0 && index < stacks[stack].Count)
            {
                // Checks every neighbouring pair from index to the end. A single card at the last
                // index counts as selectable.
                for (int x = index; x < stacks[stack].Count - 1; x++)
                    if (!CardsStack(stacks[stack][x], stacks[stack][x + 1]))
                        return false;
                return true;
            }
            return false;
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Determines whether a card can be automatically moved 
        /// to the holes. Does not actually make the move.
        /// </summary>
        protected bool CanAutoMoveCard(Card card)
        {
            // Aces and twos can always go home automatically, because no card of the opposite
            // colour can ever be placed on them.
            if (card.Rank == Rank.Ace || card.Rank == Rank.Two)
                return true;

            List<Card> cards = new List<Card>();
            for (int x = 0; x < NUM_HOLES; x++)
                cards.AddRange(holes[x]);

            // A card only goes home on its own once every higher rank up to 12 of both
            // opposite-colour suits is already on the foundations. After that, no card left in
            // play could still need to be placed on it.
            for (int x = (int)card.Rank + 1; x <= 12; x++)
            {
                Rank rank = (Rank)x;
                if (card.Suit == Suit.Hearts || card.Suit == Suit.Diamonds)
                {
                    // This check relies on Card equality comparing rank and suit. It builds new
                    // Card instances and searches for them, so reference equality would never find
                    // a match.
                    if (!cards.Contains(new Card(rank, Suit.Clubs)) || !cards.Contains(new Card(rank, Suit.Spades)))
                        return false;
                }
                else
                {
                    if (!cards.Contains(new Card(rank, Suit.Hearts)) || !cards.Contains(new Card(rank, Suit.Diamonds)))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Despite being in the helpers class, this function makes
        /// a lot of changes to the game state. 
        /// Returns true if the game state was changed.
        /// </summary>        
        protected bool DoAutoMoves()
        {
            bool moved = false;
            bool anyMove = false;

            // Repeats until a full pass moves nothing, because each card sent home can make
            // another card eligible or uncover one.
            do
            {
                anyMove = false;

                // Move free cells if possible
                for (int x = 0; x < NUM_FREECELLS; x++)
                {
                    Card card = freecells[x];
                    if (card != null && CanAutoMoveCard(card))
                    {
                        // The loop keeps running after a successful move. Once the card has left
                        // its free cell, later MoveFreeCellToHole calls for the same x find it
                        // empty and return false.
                        for (int y = 0; y < NUM_HOLES; y++)
                        {
                            if (MoveFreeCellToHole(x, y))
                            {
                                // Moving the card to the end of allCards probably puts cards that
                                // arrived on the foundations last in whatever order allCards is
                                // used in.
                                allCards.Remove(card);
                                allCards.Add(card);
                                anyMove = true;
                            }
                        }

                    }
                }

                // Move the last card of each stack if possible
                for (int x = 0; x < NUM_STACKS; x++)
                {
                    if (stacks[x].Count == 0)
                        continue;

                    Card card = stacks[x].Last();
                    if (CanAutoMoveCard(card))
                    { 
                        for (int y = 0; y < NUM_HOLES; y++)
                        {
                            // Only the card that passed CanAutoMoveCard moves. The card it uncovers
                            // is checked on the next pass.
                            if (MoveStackToHole(x, y))
                            {
                                allCards.Remove(card);
                                allCards.Add(card);
                                anyMove = true;
                                break;
                            }
                        }
                    }
                }
                moved |= anyMove;
            }
            while (anyMove);
            return moved;
        }

        /// <summary>
        /// Looks for a move to hint. The number pairs returned in the response indicate the
        /// from and to positions of the move. If either key is -1, there isn't a move. Keys are
        /// the stack index if they are from a stack, FREE_CELL_HINT_CONST if they come from the free cells,
        /// or HOLE_HINT_CONST if they are from the holes.
        /// There is no need to check for moves from the holes, because there could never be a valid
        /// move from them.
        /// </summary>
        protected KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>> GetHint()
        {
            // Look for Free Cells to holes moves
            for (int x = 0; x < NUM_FREECELLS; x++)
                for (int y = 0; y < NUM_HOLES; y++)
                    if (CanMoveFreeCellToHole(x, y))
                        return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                            new KeyValuePair<int, int>(FREE_CELL_HINT_CONST, x), new KeyValuePair<int, int>(HOLE_HINT_CONST, y));

            // Look for stacks to holes moves
            for (int x = 0; x < NUM_STACKS; x++)
                for (int y = 0; y < NUM_HOLES; y++)
                    if (CanMoveStackToHole(x, y))
                        return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                            new KeyValuePair<int, int>(x, stacks[x].Count - 1), new KeyValuePair<int, int>(HOLE_HINT_CONST, y));

            // Look for Stack to Stack moves
            for (int x = 0; x < NUM_STACKS; x++)
            {
                for (int y = 0; y < NUM_STACKS; y++)
                {
                    if (y != x)
                    {
                        for (int z = 0; z < stacks[x].Count; z++)
                        {
                            if (StackSelectable(x, z) && CanMoveMultiStack(x, z, y))
                            {
                                // When the destination stack is empty, the target index is -1
                                // (Count - 1).
                                if (stacks[y].Count == 0)
                                    return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                        new KeyValuePair<int, int>(x, z), new KeyValuePair<int, int>(y, stacks[y].Count - 1));
                                else
                                {
                                    // Skips a move that would only swap the sequence onto a card
                                    // of the same rank and colour as the one it already sits on,
                                    // because that changes nothing and would make hints go back
                                    // and forth.
                                    if (z == 0 || stacks[x][z - 1].Rank != stacks[y].Last().Rank || !Card.AreSameColor(stacks[x][z - 1], stacks[y].Last()))
                                        return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                            new KeyValuePair<int, int>(x, z), new KeyValuePair<int, int>(y, stacks[y].Count - 1));
                                }
                            }
                        }
                    }
                }
            }

            // Look for Stack to Free Cell Moves
            for (int x = 0; x < NUM_STACKS; x++)
                for (int y = 0; y < NUM_FREECELLS; y++)
                    if (CanMoveStackToFreeCell(x, y))
                    {
                        // If it makes an empty stack, hint that
                        if (stacks[x].Count == 1)
                            return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                new KeyValuePair<int, int>(x, stacks[x].Count - 1), new KeyValuePair<int, int>(FREE_CELL_HINT_CONST, y));

                        // If it uncovers a card that can go to a hole, hint that
                        for (int z = 0; z < NUM_HOLES; z++)
                            if (CanMoveCardToHole(x, stacks[x].Count - 2, z))
                                return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                    new KeyValuePair<int, int>(x, stacks[x].Count - 1), new KeyValuePair<int, int>(FREE_CELL_HINT_CONST, y));


                        // Looking for place to put card on a stack
                        for (int z = 0; z < NUM_STACKS; z++)
                            if (x != z)
                                if (stacks[z].Count == 0 || CardsStack(stacks[z].Last(), stacks[x][stacks[x].Count - 2])
                                    || CardsStack(stacks[x][stacks[x].Count - 2], stacks[z].Last()))
                                    return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                        new KeyValuePair<int, int>(x, stacks[x].Count - 1), new KeyValuePair<int, int>(FREE_CELL_HINT_CONST, y));
                    }

            // Look for Free Cells to Stack moves
            for (int x = 0; x < NUM_FREECELLS; x++)
                for (int y = 0; y < NUM_STACKS; y++)
                    if (CanMoveFreeCellToStack(x, y))
                        return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                            new KeyValuePair<int, int>(FREE_CELL_HINT_CONST, x), new KeyValuePair<int, int>(y, stacks[y].Count - 1));

            // The NO_HINT_CONST (-1) key in every position means there is no move.
            return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                            new KeyValuePair<int, int>(NO_HINT_CONST, NO_HINT_CONST), new KeyValuePair<int, int>(NO_HINT_CONST, NO_HINT_CONST));
        }

        /// <summary>
        /// Returns true if a hint is available and the win animation isn't playing.
        /// </summary>
        /// <param name="playWinAnim">Used to prevent bad state UI states</param>
        public bool HasHint(bool playWinAnim)
        {
            // Only the from-key is tested, because every no-hint result sets it to NO_HINT_CONST.
            return !playWinAnim && GetHint().Key.Key != NO_HINT_CONST;
        }

        /// <summary>
        /// A virtual function to be overridden, because FreeCellUIModel needs
        /// to be notified when the hint is cancelled.
        /// </summary>
        public virtual void KillHint()
        {
        }

        /// <summary>
        /// Returns a boolean of whether the cards from index to the end of a stack
        /// can be moved to dest, given the free cells and empty stacks available.
        /// </summary>
        protected bool StackMoveable(int stack, int index, int dest)
        {
            if (index > stacks[stack].Count - 1) return false;
            if (index < 0) return false;

            // n = (f + 1) * 2^s, where s counts the empty stacks other than dest
            int freeCells = freecells.Count(cell => cell == null) + 1;
            for (int x = 0; x < NUM_STACKS; x++)
                if (stacks[x].Count == 0 && x != dest)
                    freeCells *= 2;
            
            int cardsToMove = stacks[stack].Count - index;
            return cardsToMove <= freeCells;
        }

        /// <summary>
        /// Returns a boolean whether a multistack can be moved from one stack
        /// to another. This checks multiple things:
        ///     If the destination is empty, the only check is to 
        ///     see if the cards can be skip-stacked.
        ///     If the destination is not empty, the top card of 
        ///     the destination must be the rank above the bottom-most card of the multistack,
        ///     and the entire start stack must be skip-stackable and there must be enough free 
        ///     space to move every card.
        /// </summary>
        protected bool CanMoveMultiStack(int start, int index, int end)
        {
            if (stacks[end].Count == 0)
                return StackMoveable(start, index, end);

            return StackMoveable(start, index, end) && CardsStack(stacks[end].Last(), stacks[start][index]);
        }

        /// <summary>
        /// Moves a multistack from one stack to another
        /// </summary>
        protected bool MoveMultiStack(int start, int index, int end)
        {
            if (CanMoveMultiStack(start, index, end))
            {
                // State is saved only after the move check passes, so a move that is refused
                // leaves no undo entry.
                SaveBackState();
                // Taking cards one at a time from the same index keeps their order, since each
                // RemoveAt shifts the next card down into that index.
                while (index < stacks[start].Count)
                {
                    stacks[end].Add(stacks[start][index]);
                    stacks[start][index].Marked = true;
                    stacks[start].RemoveAt(index);
                }
                KillHint();
                return true;
            }
            return false;
        }
  
        /// <summary>
        /// Returns a boolean of whether the last card in a stack can
        /// be moved to a stack from a stack
        /// </summary>
        protected bool CanMoveStackToStack(int start, int end)
        {
            if (stacks[start].Count > 0)
            {
                Card card = stacks[start].Last();
                return stacks[end].Count == 0 || CardsStack(stacks[end].Last(), card);
            }
            return false;
        }

        /// <summary>
        /// Moves the last card in a stack to another stack if possible
        /// </summary>
        protected bool MoveStackToStack(int start, int end)
        {
            if (CanMoveStackToStack(start, end))
            {
                Card card = stacks[start].Last();
                SaveBackState();
                stacks[end].Add(card);
                stacks[start].Remove(card);
                card.Marked = true;
                KillHint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the last card in a stack can be moved to a hole
        /// </summary>
        protected bool CanMoveStackToHole(int stack, int hole)
        {
            if (stacks[stack].Count > 0)
            {
                Card card = stacks[stack].Last();
                // A foundation is started only by an ace. After that, the suit must match the
                // bottom card and the rank must be one higher than the top card.
                return ((holes[hole].Count == 0 && card.Rank == Rank.Ace) || 
                    (holes[hole].Count > 0 && card.Suit == holes[hole][0].Suit && (int)card.Rank == (int)(holes[hole].Last().Rank) - 1));
            }
            return false;
        }

        /// <summary>
        /// Returns whether the card card at index in a stack can be moved to a hole
        /// </summary>
        protected bool CanMoveCardToHole(int stack, int index, int hole)
        {
            if (stacks[stack].Count > 0)
            {
                // Does not check index. The caller has to pass 0 <= index < Count.
                Card card = stacks[stack][index];
                return ((holes[hole].Count == 0 && card.Rank == Rank.Ace) ||
                    (holes[hole].Count > 0 && card.Suit == holes[hole][0].Suit && (int)card.Rank == (int)(holes[hole].Last().Rank) - 1));
            }
            return false;
        }

        /// <summary>
        /// Moves the last card in a stack to a hole if possible
        /// </summary>
        protected bool MoveStackToHole(int stack, int hole)
        {
            if (CanMoveStackToHole(stack, hole))
            {
                Card card = stacks[stack].Last();
                SaveBackState();
                holes[hole].Add(card);
                stacks[stack].Remove(card);
                card.Marked = true;
                KillHint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the last card in a stack can be moved to a free cell
        /// </summary>
        protected bool CanMoveStackToFreeCell(int stack, int freecell)
        {
            // Only empty free cells are accepted. Any card may be placed there.
            return freecells[freecell] == null && stacks[stack].Count > 0;
        }

        /// <summary>
        /// Moves the last card in a stack to a free cell if possible
        /// </summary>
        protected bool MoveStackToFreeCell(int stack, int freecell)
        {
            if (CanMoveStackToFreeCell(stack, freecell))
            {
                Card card = stacks[stack].Last();
                SaveBackState();
                stacks[stack].Remove(card);
                freecells[freecell] = card;
                card.Marked = true;
                KillHint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether a freecell card can be moved to a hole
        /// </summary>
        protected bool CanMoveFreeCellToHole(int freecell, int hole)
        {
            if (freecells[freecell] != null)
            {
                Card card = freecells[freecell];
                return ((holes[hole].Count == 0 && card.Rank == Rank.Ace) ||
                    (holes[hole].Count > 0 && card.Suit == holes[hole][0].Suit && (int)card.Rank == (int)(holes[hole].Last().Rank) - 1));
            }
            return false;
        }

        /// <summary>
        /// Moves a freecell card to a hole if possible
        /// </summary>
        protected bool MoveFreeCellToHole(int freecell, int hole)
        {
            if (CanMoveFreeCellToHole(freecell, hole))
            {
                Card card = freecells[freecell];
                SaveBackState();
                holes[hole].Add(card);
                freecells[freecell] = null;
                card.Marked = true;
                KillHint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether a freecell card can be moved to a stack
        /// </summary>
        protected bool CanMoveFreeCellToStack(int freecell, int end)
        {
            if (freecells[freecell] != null)
            {
                Card card = freecells[freecell];
                return stacks[end].Count == 0 || CardsStack(stacks[end].Last(), card);
            }
            return false;
        }

        /// <summary>
        /// Moves a freecell card to a stack if possible
        /// </summary>
        protected bool MoveFreeCellToStack(int freecell, int end)
        {
            if (CanMoveFreeCellToStack(freecell, end))
            {
                Card card = freecells[freecell];
                SaveBackState();
                freecells[freecell] = null;
                stacks[end].Add(card);
                card.Marked = true;
                KillHint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the last card in a freecell can be moved to a freecell
        /// </summary>
        protected bool CanMoveFreeCellToFreeCell(int start, int end)
        {
            return freecells[start] != null && freecells[end] == null;
        }

        /// <summary>
        /// Moves the last card in a freecell to another freecell if possible
        /// </summary>
        protected bool MoveFreeCellToFreeCell(int start, int end)
        {
            if (CanMoveFreeCellToFreeCell(start, end))
            {
                SaveBackState();
                freecells[end] = freecells[start];
                freecells[end].Marked = true;
                freecells[start] = null;
                KillHint();
                return true;
            }
            return false;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Deserializes an array of card lists
        /// </summary>
        protected static List<Card>[] DeserializeCardList(string data)
        {
            int index = 0;
            // The serialized form always ends with '|', so the last element of the split is empty
            // and is never read.
            string[] split = data.Split('|');
            if (split.Length == 0)
                return null;
            // The layout is: list count, then for each list its size followed by rank and suit
            // pairs. For example, "1|2|0|3|1|2|" is one list holding two cards.
            int stackCount = int.Parse(split[index++]);
            List<Card>[] cards = new List<Card>[stackCount];
            for (int x = 0; x < stackCount; x++)
            {
                cards[x] = new List<Card>();
                int stackSize = int.Parse(split[index++]);
                for (int y = 0; y < stackSize; y++)
                    cards[x].Add(new Card((Rank)int.Parse(split[index++]), (Suit)int.Parse(split[index++])));
            }
            return cards;
        }

        /// <summary>
        /// Creates a string of an array of list of cards
        /// </summary>
        protected static string SerializeCardList(List<Card>[] data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(data.Length).Append("|");
            for (int x = 0; x < data.Length; x++)
            {
                sb.Append(data[x].Count).Append("|");
                for (int y = 0; y < data[x].Count; y++)
                {
                    sb.Append((int)data[x][y].Rank).Append("|");
                    sb.Append((int)data[x][y].Suit).Append("|");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Saves out the state of the game in a dictionary, so we can store it in our settings file.
        /// </summary>
        /// <param name="dict"></param>
        public void SaveSettings(Dictionary<string, object> dict)
        {
            // Clears the dictionary so back-state keys with higher indices from an earlier, longer
            // history do not remain.
            dict.Clear();
            dict["stacks"] = SerializeCardList(stacks);
            dict["holes"] = SerializeCardList(holes);
            // Free cells are stored as a list of Card objects, with null for empty cells, instead
            // of as a string. Because of this, the settings store has to be able to persist Card.
            dict["freecells"] = freecells.ToList();
            dict["PauseAutoMove"] = PauseAutoMove;
            dict["GameNum"] = GameNum;
            dict["GameInProgress"] = GameInProgress;
            dict["BackStackCount"] = backStack.Count;
            int index = 0;
            // Stack enumeration goes from the most recently pushed entry to the oldest, so index 0
            // is the latest undo state and the highest index is the first.
            foreach (BackState bs in backStack)
            {
                dict["BackStacks" + index] = SerializeCardList(bs.stacks);
                dict["BackHoles" + index] = SerializeCardList(bs.holes);
                dict["BackFreecells" + index] = bs.freecells.ToList();
                index++;
            }
        }

        /// <summary>
        /// Loads out the state of the game from a dictionary, letting us save the game between sessions.
        /// </summary>
        /// <param name="dict"></param>
        public void LoadSettings(Dictionary<string, object> dict)
        {
            // If "stacks" is missing, nothing was saved, so the current state is left unchanged.
            if (!dict.ContainsKey("stacks"))
                return;
            GameNum = (int)dict["GameNum"];
            GameInProgress = (bool)dict["GameInProgress"];
            PauseAutoMove = (bool)dict["PauseAutoMove"];
            int backStackSize = (int)dict["BackStackCount"];

            backStack.Clear();
            // Rebuilds the undo history by loading each saved snapshot into the live fields and
            // pushing it. Going from the highest index down to 0 restores the original push order,
            // because SaveSettings wrote the most recent snapshot as index 0.
            for (int x = backStackSize - 1; x >= 0; x--)
            {
                stacks = DeserializeCardList(dict["BackStacks" + x] as string);
                holes = DeserializeCardList(dict["BackHoles" + x] as string);
                freecells = (dict["BackFreecells" + x] as List<Card>).ToArray();
                SaveBackState();
            }

            // The current position has to be loaded after the loop above, because that loop
            // overwrites stacks, holes and freecells with each snapshot in turn.
            stacks = DeserializeCardList(dict["stacks"] as string);
            holes = DeserializeCardList(dict["holes"] as string);
            freecells = (dict["freecells"] as List<Card>).ToArray();
            ResetAllCards();
        }

        #endregion
    }
}
