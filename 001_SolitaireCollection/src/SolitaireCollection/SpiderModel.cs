/*
 * Runs the game state and rules for Spider solitaire: it deals the tableau stacks and the
 * face-down draw pile, checks and carries out run moves, clears completed suited sets, proposes
 * hints, and saves and loads the whole position through a dictionary. Every change goes through
 * the shared stacks, deckCards, removedCards and undoHistory fields, so a move is recorded in
 * undoHistory before the cards are touched. MoveStack and DeckCards add to undoHistory and change
 * the stacks. RemoveCards takes finished sets out afterwards. RestoreUndo and Restart play the
 * history back. ResetGame or LoadSettings must run before any other member, because they create
 * the lists the others index into.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Salad;
namespace SolitaireCollection
{
    public class SpiderModel : SaladGameComponent, IAppSettings
    {
        #region Constants
        /// <summary>
        /// Reads the mode from the settings on every access, so it is 8 for Mini and 10 otherwise.
        /// Every array sized in ResetGame, UndoState and LoadSettings takes its length from this
        /// value at the moment it is built.
        /// </summary>
        public static int NumStacks
        {
            get
            {
                if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Mini)
                {
                    return 8;
                }
                else
                {
                    return 10;
                }
            }
        }

        /// <summary>
        /// Used for the shuffle loop in the regular deal and as the deck count when RestoreUndo
        /// derives SetsRemoved; the Mini path deals from one deck.
        /// </summary>
        public const int NUM_DECKS = 2;
        #endregion

        #region Member Variables
        /// <summary>
        /// Starts at 500, loses one per recorded move or undo, gains 100 per cleared set, and is
        /// floored at zero. Example: 40 moves and 2 sets give 500 - 40 + 200 = 660; 600 moves and
        /// no sets give -100, clamped to 0.
        /// </summary>
        public int Score
        {
            get
            {
                return Math.Max(0, 500 - MovesMade + (100 * SetsRemoved));
            }
        }

        /// <summary>
        /// A game counts as won only when a deal has happened (deckCards is not null), the draw
        /// pile is empty, and every stack is empty.
        /// </summary>
        public bool GameWon
        {
            get
            {
                if ((deckCards == null) || (deckCards.Count > 0))
                {
                    return false;
                }

                for (int i = 0; i < NumStacks; i++)
                {
                    if (stacks[i].Count > 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Draw pile, always face down; DeckCards takes cards from the end of this list.
        /// </summary>
        protected List<Card> deckCards;
        /// <summary>
        /// Cards taken out by RemoveCards, kept in their stack order; a full-snapshot restore
        /// empties it.
        /// </summary>
        protected List<Card> removedCards;
        /// <summary>
        /// One list per tableau stack, with index 0 the bottom card and the last index the top
        /// card.
        /// </summary>
        protected List<Card>[] stacks;
        /// <summary>
        /// Set by ResetGame and loaded state; CanUndo and SaveSettings only act while it is true.
        /// </summary>
        public bool GameInProgress;
        /// <summary>
        /// Bumped by each SaveUndo call and each RestoreUndo, and fed straight into Score.
        /// </summary>
        public int MovesMade;

        /// <summary>
        /// Not incremented anywhere in this class; RestoreUndo recomputes it from the number of
        /// cards still in play.
        /// </summary>
        public int SetsRemoved;
        /// <summary>
        /// Oldest entry first; RestoreUndo pops from the end, and Restart replays only the first
        /// entry.
        /// </summary>
        public List<UndoState> undoHistory;
        protected Random rand = new Random();
        #endregion

        #region Methods
        public SpiderModel(SaladGame game)
            : base(game)
        {
        }

        /// <summary>
        /// Builds empty lists sized by NumStacks and clears the counters and the history, then
        /// deals according to the current mode, with every card's suit remapped by difficulty. The
        /// firstDeal flag is not read. LoadSettings calls this first so that the lists exist before
        /// it overwrites their contents.
        /// </summary>
        public virtual void ResetGame(bool firstDeal)
        {
            deckCards = new List<Card>();
            removedCards = new List<Card>();
            stacks = new List<Card>[NumStacks];
            SetsRemoved = 0;
            MovesMade = 0;
            for (int i = 0; i < NumStacks; i++)
            {
                stacks[i] = new List<Card>();
            }

            undoHistory = new List<UndoState>();

            // deal stacks
            if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Mini)
            {
                Deck deck = new Deck();
                // Seeded from the tick count, so each deal differs.
                deck.Shuffle(Environment.TickCount);

                int curDealt = 0;

                // stack cards 4/4/4/4/3/3/3/3
                for (int cnt = 0; cnt < 28; cnt++)
                {
                    Card curCard = deck.Deal();
                    curCard.Revealed = false;
                    CorrectCardSuit(curCard);
                    stacks[curDealt].Add(curCard);
                    // Round-robin over 8 stacks. 28 cards are 3 full rounds plus 4, so stacks 0 to
                    // 3 each receive the extra card.
                    curDealt = (curDealt + 1) % NumStacks;
                }

                // Only the last card of each stack is turned face up; everything beneath it stays
                // hidden.
                for (int i = 0; i < NumStacks; i++)
                {
                    stacks[i][stacks[i].Count - 1].Revealed = true;
                }

                // What the first 28 cards leave behind becomes the face-down draw pile.
                while (deck.CardsLeft > 0)
                {
                    Card curCard = deck.Deal();
                    curCard.Revealed = false;
                    CorrectCardSuit(curCard);
                    deckCards.Add(curCard);
                }
            }
            else
            {
                Deck[] decks = new Deck[]
                {
                    new Deck(),
                    new Deck()
                };
                for (int i = 0; i < NUM_DECKS; i++)
                {
                    // Each deck gets its own seed, so the two decks come out in different orders.
                    decks[i].Shuffle(Environment.TickCount + i);
                }

                int curDealt = 0;

                // stack cards 6/6/6/6/5/5/5/5/5/5
                while (decks[0].CardsLeft > 0)
                {
                    Card curCard = decks[0].Deal();
                    curCard.Revealed = false;
                    CorrectCardSuit(curCard);
                    stacks[curDealt].Add(curCard);
                    curDealt = (curDealt + 1) % NumStacks;
                }

                // The first deck has been spread round-robin over all the stacks. These two cards
                // from the second deck continue from the index where that spread stopped, which
                // adds one card each to the next two stacks.
                Card topCard = decks[1].Deal();
                CorrectCardSuit(topCard);
                stacks[curDealt++].Add(topCard);
                topCard = decks[1].Deal();
                CorrectCardSuit(topCard);
                stacks[curDealt++].Add(topCard);

                for (int i = 0; i < NumStacks; i++)
                {
                    stacks[i][stacks[i].Count - 1].Revealed = true;
                }

                // leave the remaing cards in the deck
                while (decks[1].CardsLeft > 0)
                {
                    Card curCard = decks[1].Deal();
                    curCard.Revealed = false;
                    CorrectCardSuit(curCard);
                    deckCards.Add(curCard);
                }
            }
            // Marks the game as live, which CanUndo and SaveSettings check.
            GameInProgress = true;
        }

        /// <summary>
        /// Keeps the best Score per difficulty by taking the maximum with the stored value. It then
        /// counts a win under the current mode, so the caller is expected to call this once, when
        /// the game has been won.
        /// </summary>
        public void SaveScore()
        {
            if (AppSettingsManager.AppSettings.SpiderDifficulty == SpiderGameDifficulty.Beginner)
            {
                AppSettingsManager.AppSettings.BeginnerHighScore = Math.Max(AppSettingsManager.AppSettings.BeginnerHighScore, Score);
            }
            else if (AppSettingsManager.AppSettings.SpiderDifficulty == SpiderGameDifficulty.Intermediate)
            {
                AppSettingsManager.AppSettings.IntermediateHighScore = Math.Max(AppSettingsManager.AppSettings.IntermediateHighScore, Score);
            }
            else if (AppSettingsManager.AppSettings.SpiderDifficulty == SpiderGameDifficulty.Expert)
            {
                AppSettingsManager.AppSettings.ExpertHighScore = Math.Max(AppSettingsManager.AppSettings.ExpertHighScore, Score);
            }

            // Any mode other than Regular counts as a mini game.
            if (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Regular)
            {
                AppSettingsManager.AppSettings.SpiderClassicGamesWon++;
            }
            else
            {
                AppSettingsManager.AppSettings.SpiderMiniGamesWon++;
            }
        }

        /// <summary>
        /// Beginner turns every card into Spades, giving one suit. Intermediate folds Clubs into
        /// Spades and Diamonds into Hearts, giving two suits. Expert leaves the suit as dealt.
        /// </summary>
        protected void CorrectCardSuit(Card curCard)
        {
            if (AppSettingsManager.AppSettings.SpiderDifficulty == SpiderGameDifficulty.Beginner)
            {
                curCard.Suit = Suit.Spades;
            }
            else if (AppSettingsManager.AppSettings.SpiderDifficulty == SpiderGameDifficulty.Intermediate)
            {
                if (curCard.Suit == Suit.Clubs)
                {
                    curCard.Suit = Suit.Spades;
                }
                else if (curCard.Suit == Suit.Diamonds)
                {
                    curCard.Suit = Suit.Hearts;
                }
            }
        }

        /// <summary>
        /// Records a full snapshot of the position through UndoState(this). It counts as a move and
        /// always returns true.
        /// </summary>
        protected bool SaveUndo()
        {
            undoHistory.Add(new UndoState(this));
            MovesMade++;

            return true;
        }

        /// <summary>
        /// Records only what one MoveStack changed, which is enough to move the cards back. It
        /// counts as a move and always returns true.
        /// </summary>
        protected bool SaveUndo(int sourceStack, int destStack, int cardsMoved, bool recover)
        {
            undoHistory.Add(new UndoState(sourceStack, destStack, cardsMoved, recover));
            MovesMade++;

            return true;
        }

        /// <summary>
        /// True only while a game is live and at least one step is recorded.
        /// </summary>
        protected bool CanUndo()
        {
            return (GameInProgress && (undoHistory.Count > 0));
        }

        /// <summary>
        /// Rewinds to the position before the first recorded step by applying only the oldest
        /// history entry, then empties the history and zeroes MovesMade and SetsRemoved. In the
        /// shown callers, MoveStack and DeckCards both take a full snapshot when the history is
        /// empty, so the first entry of a history built in play is a snapshot. It returns false
        /// when nothing has been recorded.
        /// </summary>
        public virtual bool Restart()
        {
            if (undoHistory.Count == 0)
            {
                return false;
            }

            UndoState curUndo = undoHistory.First<UndoState>();
            undoHistory = new List<UndoState>();

            SetsRemoved = 0;
            MovesMade = 0;

            if (curUndo.FullUndoState)
            {
                // The snapshot's lists become the live stacks. Face-up state is then rebuilt from
                // StackHiddens: in each stack, the cards from that index upward are revealed.
                stacks = curUndo.Stacks;
                deckCards = curUndo.DeckCards;
                removedCards.Clear();
                for (int i = 0; i < NumStacks; i++)
                {
                    for (int j = 0; j < stacks[i].Count; j++)
                    {
                        stacks[i][j].Revealed = (j >= curUndo.StackHiddens[i]);
                    }
                }
            }
            else
            {
                // The light branch moves the last CardsMoved cards of the destination back onto
                // the source. The reverse walk is traced in RestoreUndo.
                int oldSrcCount = stacks[curUndo.SourceStack].Count;

                // move the cards
                int destIndex = stacks[curUndo.DestStack].Count - curUndo.CardsMoved;
                for (int i = 0; i < curUndo.CardsMoved; i++)
                {
                    stacks[curUndo.SourceStack].Add(stacks[curUndo.DestStack][destIndex]);
                    stacks[curUndo.DestStack].RemoveAt(destIndex);
                }

                // flip down if necessary
                if (curUndo.ReCoverCard)
                {
                    Debug.Assert(oldSrcCount - 1 >= 0);
                    if (oldSrcCount - 1 >= 0)
                    {
                        stacks[curUndo.SourceStack][oldSrcCount - 1].Revealed = false;
                    }
                }
            }

            // The draw pile is always face down.
            for (int i = 0; i < deckCards.Count; i++)
            {
                deckCards[i].Revealed = false;
            }

            return true;
        }

        /// <summary>
        /// Undoes the most recent step. A snapshot entry replaces the stacks and the pile outright.
        /// A light entry moves the run back onto its source and can flip the card that had been
        /// uncovered face down again. Returns false when the history is empty.
        /// </summary>
        public bool RestoreUndo()
        {
            if (undoHistory.Count == 0)
            {
                return false;
            }

            UndoState curUndo = undoHistory[undoHistory.Count - 1];
            undoHistory.RemoveAt(undoHistory.Count - 1);
            // An undo is counted as a move too, so undoing lowers Score just as moving does.
            MovesMade++;

            if (curUndo.FullUndoState)
            {
                stacks = curUndo.Stacks;
                deckCards = curUndo.DeckCards;
                removedCards.Clear();
                for (int i = 0; i < NumStacks; i++)
                {
                    for (int j = 0; j < stacks[i].Count; j++)
                    {
                        stacks[i][j].Revealed = (j >= curUndo.StackHiddens[i]);
                    }
                }
            }
            else
            {
                int oldSrcCount = stacks[curUndo.SourceStack].Count;

                // move the cards
                int destIndex = stacks[curUndo.DestStack].Count - curUndo.CardsMoved;
                // Removing at destIndex shifts the next card down into that index, so the cards go
                // back in their original order. Example: with 7 cards in the destination and 3
                // moved, destIndex is 4, and the cards at 4, 5 and 6 are appended to the source in
                // turn.
                for (int i = 0; i < curUndo.CardsMoved; i++)
                {
                    stacks[curUndo.SourceStack].Add(stacks[curUndo.DestStack][destIndex]);
                    stacks[curUndo.DestStack].RemoveAt(destIndex);
                }

                // flip down if necessary
                if (curUndo.ReCoverCard)
                {
                    // oldSrcCount - 1 is the card that was on top of the source before the run
                    // came back. That is the card the original move uncovered, and it is turned
                    // face down again.
                    Debug.Assert(oldSrcCount - 1 >= 0);
                    if (oldSrcCount - 1 >= 0)
                    {
                        stacks[curUndo.SourceStack][oldSrcCount - 1].Revealed = false;
                    }
                }
            }

            for (int i = 0; i < deckCards.Count; i++)
            {
                deckCards[i].Revealed = false;
            }

            // Sets cleared so far are derived from the cards still in play. Example: 2 decks with
            // 4 suits and 13 ranks give 8 possible sets. With 78 cards left in the stacks and the
            // pile, 78 / 13 = 6, so SetsRemoved = 8 - 6 = 2.
            int totalCount = 0;
            for (int i = 0; i < NumStacks; i++)
            {
                totalCount += stacks[i].Count;
            }
            totalCount += deckCards.Count;
            int numDecks = (AppSettingsManager.AppSettings.SpiderMode == SpiderGameMode.Mini) ? 1 : NUM_DECKS;
            SetsRemoved = numDecks * Card.AllSuits.Count - (totalCount / Card.AllRanks.Count);

            return true;
        }

        // checks whether the entire stack from sourceIndex to end can be lifted
        protected bool CanLiftStack(int sourceStack, int sourceIndex)
        {
            // The top card's own Revealed flag is never read; it is only compared as the upper
            // neighbour of a link. With sourceIndex equal to topIndex the loop does not run.
            int topIndex = stacks[sourceStack].Count - 1;

            // Each card must be face up, and the card above it (the next index) must be one rank
            // higher in the enum order, in the same suit. With an empty run, or sourceIndex at the
            // top, this returns true.
            for (int i = sourceIndex; i < topIndex; i++)
            {
                if (!stacks[sourceStack][i].Revealed)
                {
                    return false;
                }
                if (stacks[sourceStack][i + 1].Rank != stacks[sourceStack][i].Rank + 1)
                {
                    return false;
                }
                if (stacks[sourceStack][i + 1].Suit != stacks[sourceStack][i].Suit)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks both stack indices against NumStacks, then the starting index against the
        /// source's size, and then that the run from sourceIndex up can be lifted. A non-negative
        /// sourceIndex is assumed: a negative one passes the size check.
        /// </summary>
        protected bool CanMoveStack(int sourceStack, int sourceIndex, int destStack)
        {
            if ((sourceStack < 0) || (sourceStack >= NumStacks))
            {
                return false;
            }

            if ((destStack < 0) || (destStack >= NumStacks))
            {
                return false;
            }

            // sourceIndex is the top card on the moving stack
            if (sourceIndex >= stacks[sourceStack].Count)
            {
                return false;
            }

            if (!CanLiftStack(sourceStack, sourceIndex))
            {
                return false;
            }

            // can always move to an empty stack
            if ((stacks[destStack].Count == 0) ||
                (stacks[destStack][stacks[destStack].Count - 1].Rank == (stacks[sourceStack][sourceIndex].Rank - 1)))
            {
                // Reached when the destination is empty, or when its top card's rank value is
                // exactly one less than the rank of the run's first card (for example 5 under 6).
                // Suits are not compared for the destination.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validates the move, records undo data, moves the run and then turns up the card it
        /// uncovered. It does not clear finished sets; RemoveCards does that separately.
        /// </summary>
        protected bool MoveStack(int sourceStack, int sourceIndex, int destStack)
        {
            if (!CanMoveStack(sourceStack, sourceIndex, destStack))
            {
                return false;
            }

            // Example: with 9 cards in the source and sourceIndex 6, the run is the 3 cards at
            // indices 6, 7 and 8.
            int cardsMoving = stacks[sourceStack].Count - sourceIndex;

            // save off undo information for this move
            bool fullUndoState = (undoHistory.Count == 0);
            // Counts suited, rank-consecutive links from the bottom of the destination, resetting
            // the count when a link breaks.
            int consecutiveCards = 0;
            for (int i = 0; i < stacks[destStack].Count - 1; i++)
            {
                if ((stacks[destStack][i + 1].Rank == (stacks[destStack][i].Rank + 1)) &&
                    (stacks[destStack][i + 1].Suit == stacks[destStack][i].Suit))
                {
                    consecutiveCards++;
                }
                else
                {
                    consecutiveCards = 0;
                }

                // The count reaches Rank count - 1 - cardsMoving when the destination already
                // ends in a suited run that, together with the moving cards, could make a whole
                // set. That set would then be cleared by RemoveCards, which a light undo cannot
                // put back, so a full snapshot is taken. Example with 13 ranks moving 3 cards: 9
                // links means 10 cards are in the run.
                if (consecutiveCards == (Card.AllRanks.Count - 1 - cardsMoving))
                {
                    fullUndoState = true;
                    break;
                }
            }
            // A one-card destination has no links for the loop to count: twelve cards moving onto
            // it can make a whole set as well.
            if (stacks[destStack].Count == 1 && cardsMoving == Card.AllRanks.Count - 1)
            {
                fullUndoState = true;
            }

            if (fullUndoState)
            {
                SaveUndo();
            }
            else
            {
                // True when the card just beneath the run is face down. The move will turn that
                // card up, so undo must flip it back down.
                bool reCoverCard = false;
                if (stacks[sourceStack].Count > cardsMoving)
                {
                    reCoverCard = !stacks[sourceStack][stacks[sourceStack].Count - cardsMoving - 1].Revealed;
                }

                SaveUndo(sourceStack, destStack, cardsMoving, reCoverCard);
            }

            // move the lifted cards
            for (int i = sourceIndex; i < stacks[sourceStack].Count;)
            {
                // i never advances. Each RemoveAt(sourceIndex) pulls the next card down into that
                // index, and the loop ends once the source has shrunk to sourceIndex cards. Each
                // moved card is flagged Marked.
                stacks[sourceStack][i].Marked = true;
                stacks[destStack].Add(stacks[sourceStack][i]);
                stacks[sourceStack].RemoveAt(sourceIndex);
            }

            // turn over the top card of the source stack, if there is one left
            if (stacks[sourceStack].Count > 0)
            {
                // Turns up the card the run uncovered. It may already be face up, in which case
                // nothing changes.
                stacks[sourceStack][stacks[sourceStack].Count - 1].Revealed = true;
            }

            return true;
        }

        /// <summary>
        /// Scans each stack from the bottom for a run of suited links long enough to form a whole
        /// set (rank count minus 1 links), and takes out at most one set per stack per call. Only
        /// the lower card of each link has to be face up. Returns whether any stack lost a set.
        /// </summary>
        protected bool RemoveCards()
        {
            bool anyRemoved = false;

            for (int curStack = 0; curStack < NumStacks; curStack++)
            {
                int consecutiveCount = 0;
                int topIndex = 0;
                bool setFound = false;
                for (topIndex = 0; topIndex < (stacks[curStack].Count - 1); topIndex++)
                {
                    if (stacks[curStack][topIndex].Revealed &&
                        ((stacks[curStack][topIndex + 1].Rank == stacks[curStack][topIndex].Rank + 1) &&
                        (stacks[curStack][topIndex + 1].Suit == stacks[curStack][topIndex].Suit)))
                    {
                        consecutiveCount++;
                    }
                    else
                    {
                        consecutiveCount = 0;
                    }

                    // With 13 ranks this fires at 12 links. The run then ends at topIndex + 1 and
                    // starts at topIndex - 11.
                    if (consecutiveCount == (Card.AllRanks.Count - 1))
                    {
                        setFound = true;
                        break;
                    }
                }

                if (setFound)
                {
                    int cardIndex = topIndex + 1;
                    for (int curCard = 0; curCard < Card.AllRanks.Count; curCard++)
                    {
                        stacks[curStack][cardIndex].Marked = true;
                        // Walking the set downward and inserting each card at the front leaves the
                        // set in removedCards in the same bottom-to-top order it had in the stack.
                        removedCards.Insert(0, stacks[curStack][cardIndex]);
                        cardIndex--;
                    }
                    // The start index topIndex + 2 - rank count is the run's first card; with 13
                    // ranks that is topIndex - 11, matching the walk above. Any cards above the
                    // set slide down to fill the gap.
                    stacks[curStack].RemoveRange(topIndex + 2 - Card.AllRanks.Count, Card.AllRanks.Count);

                    // turn over the top card of the source stack, if there is one left
                    if (stacks[curStack].Count > 0)
                    {
                        stacks[curStack][stacks[curStack].Count - 1].Revealed = true;
                    }

                    anyRemoved = true;
                }
            }

            return anyRemoved;
        }

        /// <summary>
        /// Returns ((source stack, first card index), (target stack, target's top index)). It tries
        /// the rule groups in order and picks at random within the first group that produces any
        /// move. (-2,-2) means deal from the pile, and (-1,-1) means no hint was found. For an
        /// empty target, the top index is -1.
        /// </summary>
        protected KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>> getHint()
        {
            List<KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>> hints =
                new List<KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>>();

            // NOTE: this cedes some decisions to the user about retaining suit-group integrity, but it's close

            // 1. see if we can use a move to clear up a card
            for (int curStack = 0; curStack < NumStacks; curStack++)
            {
                // Group 1 looks for face-up cards that sit directly on a face-down card. Moving
                // the run that starts there would uncover a hidden card.
                for (int curCard = 1; curCard < stacks[curStack].Count; curCard++)
                {
                    if (stacks[curStack][curCard].Revealed && !stacks[curStack][curCard - 1].Revealed)
                    {
                        for (int targetStack = 0; targetStack < NumStacks; targetStack++)
                        {
                            if ((targetStack != curStack) && CanMoveStack(curStack, curCard, targetStack))
                            {
                                hints.Add(
                                    new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                    new KeyValuePair<int, int>(curStack, curCard),
                                    new KeyValuePair<int, int>(targetStack, stacks[targetStack].Count - 1)));
                            }
                        }
                    }
                }
            }

            if (hints.Count > 0)
            {
                return hints[rand.Next(hints.Count)];
            }

            // get a list of the largest consecutive and suited slice for each stack, we'll need
            // both of these in later hint attempts
            int[] largestSuitedSet = new int[NumStacks];
            // For each stack the loop leaves the length of the run ending at its top, because it
            // resets to 1 on every break. Example: a face-down card under three face-up cards of
            // one suit in consecutive rank order gives 3. An empty stack gives 0.
            int[] largestConsecutiveSet = new int[NumStacks];
            for (int curStack = 0; curStack < NumStacks; curStack++)
            {
                largestSuitedSet[curStack] = (stacks[curStack].Count == 0 ? 0 : 1);
                largestConsecutiveSet[curStack] = (stacks[curStack].Count == 0 ? 0 : 1);
                for (int curCard = 0; curCard < stacks[curStack].Count - 1; curCard++)
                {
                    if (stacks[curStack][curCard].Revealed &&
                        ((stacks[curStack][curCard + 1].Rank == stacks[curStack][curCard].Rank + 1) &&
                        (stacks[curStack][curCard + 1].Suit == stacks[curStack][curCard].Suit)))
                    {
                        largestSuitedSet[curStack]++;
                    }
                    else
                    {
                        largestSuitedSet[curStack] = 1;
                    }

                    if (stacks[curStack][curCard].Revealed &&
                        ((stacks[curStack][curCard + 1].Rank == stacks[curStack][curCard].Rank + 1)))
                    {
                        largestConsecutiveSet[curStack]++;
                    }
                    else
                    {
                        largestConsecutiveSet[curStack] = 1;
                    }
                }
            }

            // 2. see if we can move a consecutive set on top of a complementary set of the same suit
            //	  if any set in a stack can be moved to the top of the largest set and put the stack at or above largest, then
            for (int sourceStack = 0; sourceStack < NumStacks; sourceStack++)
            {
                // Group 2 tries each start point inside the suited top run, onto non-empty
                // targets. A move is kept when it lengthens the best suited run and both stacks'
                // top cards share a suit. An empty source gives no iterations.
                for (int curCard = stacks[sourceStack].Count - largestSuitedSet[sourceStack]; curCard < stacks[sourceStack].Count; curCard++)
                {
                    int cardsMoving = stacks[sourceStack].Count - curCard;

                    for (int targetStack = 0; targetStack < NumStacks; targetStack++)
                    {
                        if ((targetStack != sourceStack) && (stacks[targetStack].Count != 0) &&
                            CanMoveStack(sourceStack, curCard, targetStack))
                        {
                            if ((largestSuitedSet[targetStack] + cardsMoving > largestSuitedSet[sourceStack]) &&
                                (stacks[sourceStack].Last().Suit == stacks[targetStack].Last().Suit))
                            {
                                hints.Add(
                                    new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                    new KeyValuePair<int, int>(sourceStack, curCard),
                                    new KeyValuePair<int, int>(targetStack, stacks[targetStack].Count - 1)));
                            }
                        }
                    }
                }
            }

            if (hints.Count > 0)
            {
                return hints[rand.Next(hints.Count)];
            }

            // 3. see if we can move a consecutive set on top of a complementary set of any suit
            //	  see if any set in a stack can be moved to the top of a set, so long as the stack happens to be the largest set size
            for (int sourceStack = 0; sourceStack < NumStacks; sourceStack++)
            {
                // Group 3 allows mixed suits. The moving part must be at least as long as the
                // source's suited top run, and the target's consecutive run plus the moved cards
                // must be longer than the source's consecutive run.
                for (int curCard = stacks[sourceStack].Count - largestConsecutiveSet[sourceStack]; curCard < stacks[sourceStack].Count; curCard++)
                {
                    int cardsMoving = stacks[sourceStack].Count - curCard;

                    for (int targetStack = 0; targetStack < NumStacks; targetStack++)
                    {
                        if ((targetStack != sourceStack) && (stacks[targetStack].Count != 0) &&
                            CanMoveStack(sourceStack, curCard, targetStack))
                        {
                            if ((cardsMoving >= largestSuitedSet[sourceStack]) &&
                                (largestConsecutiveSet[targetStack] + cardsMoving > largestConsecutiveSet[sourceStack]))
                            {
                                hints.Add(
                                    new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                                    new KeyValuePair<int, int>(sourceStack, curCard),
                                    new KeyValuePair<int, int>(targetStack, stacks[targetStack].Count - 1)));
                            }
                        }
                    }
                }
            }

            if (hints.Count > 0)
            {
                return hints[rand.Next(hints.Count)];
            }

            // 4. if there's an empty stack, see if we can fill it
            int emptyStack = -1;
            // Keeps the first empty stack found, if any, or -1 when there is none.
            for (int curStack = 0; curStack < NumStacks; curStack++)
            {
                if ((stacks[curStack].Count == 0) && (emptyStack == -1))
                {
                    emptyStack = curStack;
                }
            }

            for (int curStack = 0; curStack < NumStacks; curStack++)
            {
                // Group 4 proposes moving a stack's suited top run into the empty stack. Stacks
                // that are one consecutive run from bottom to top are skipped.
                if ((emptyStack != -1) && (stacks[curStack].Count > 0) &&
                    (stacks[curStack].Count != largestConsecutiveSet[curStack]) &&
                    CanMoveStack(curStack, stacks[curStack].Count - largestSuitedSet[curStack], emptyStack))
                {
                    hints.Add(
                        new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                        new KeyValuePair<int, int>(curStack, stacks[curStack].Count - largestSuitedSet[curStack]),
                        new KeyValuePair<int, int>(emptyStack, stacks[emptyStack].Count - 1)));
                }
            }

            if (hints.Count > 0)
            {
                return hints[rand.Next(hints.Count)];
            }

            // 5. if there are any cards left in the deck and there are no empty stacks, recommend dealing cards
            if (CanDeckCards())
            {
                // Group 5 is reached only when no move was found. Dealing is suggested when the
                // pile still has cards and no stack is empty, which CanDeckCards requires.
                return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                new KeyValuePair<int, int>(-2, -2),
                new KeyValuePair<int, int>(-2, -2));
            }

            return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                new KeyValuePair<int, int>(-1, -1),
                new KeyValuePair<int, int>(-1, -1));
        }

        /// <summary>
        /// True as soon as any stack has no cards.
        /// </summary>
        protected bool EmptyStackExists()
        {
            for (int i = 0; i < NumStacks; i++)
            {
                if (stacks[i].Count == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Dealing needs cards in the pile and no empty stack.
        /// </summary>
        protected bool CanDeckCards()
        {
            if (deckCards.Count == 0)
            {
                return false;
            }

            return !EmptyStackExists();
        }

        /// <summary>
        /// Takes a full snapshot first, then deals one card from the end of the pile face up onto
        /// each stack, starting with stack 0.
        /// </summary>
        protected bool DeckCards()
        {
            if (!CanDeckCards())
            {
                return false;
            }

            SaveUndo();

            for (int i = 0; i < NumStacks; i++)
            {
                // The pile is consumed from its last element, so the card at index Count - 1 goes
                // onto stack i.
                deckCards[deckCards.Count - 1].Revealed = true;
                deckCards[deckCards.Count - 1].Marked = true;
                stacks[i].Add(deckCards[deckCards.Count - 1]);
                deckCards.RemoveAt(deckCards.Count - 1);
            }

            return true;
        }

        /// <summary>
        /// Flattens the position into string and number entries. A stopped game writes only
        /// gameInProgress = false, with no deckcards key, which makes LoadSettings return without
        /// changing anything.
        /// </summary>
        public void SaveSettings(Dictionary<string, object> dict)
        {
            dict.Clear();

            if (!GameInProgress)
            {
                dict["gameInProgress"] = false;
                return;
            }

            for (int i = 0; i < NumStacks; i++)
            {
                StringBuilder sb = new StringBuilder();
                for (int j = 0; j < stacks[i].Count; j++)
                {
                    // Each card is written as "rank,suit," with enum integer values and a trailing
                    // comma. Example: two cards become "3,1,7,2,".
                    sb.Append((int)stacks[i][j].Rank);
                    sb.Append(",");
                    sb.Append((int)stacks[i][j].Suit);
                    sb.Append(",");
                }

                dict["stackdata" + i] = sb.ToString();

                // The number of face-down cards at the bottom of the stack, which is enough to
                // rebuild the Revealed flags on load.
                int hiddenCount = 0;
                for (int j = 0; j < stacks[i].Count; j++)
                {
                    if (stacks[i][j].Revealed)
                    {
                        break;
                    }
                    hiddenCount++;
                }
                dict["stackhidden" + i] = hiddenCount;
            }

            StringBuilder sb2 = new StringBuilder();
            foreach (Card curCard in deckCards)
            {
                sb2.Append((int)curCard.Rank);
                sb2.Append(",");
                sb2.Append((int)curCard.Suit);
                sb2.Append(",");
            }
            dict["deckcards"] = sb2.ToString();

            // Undo entries are stored under indexed keys: UndoFulli, plus either the snapshot keys
            // or the four light-move keys.
            dict["UndoSize"] = undoHistory.Count;

            for (int i = 0; i < undoHistory.Count; i++)
            {
                if (undoHistory[i].FullUndoState)
                {
                    dict["UndoFull" + i] = true;

                    sb2 = new StringBuilder();
                    foreach (Card curCard in undoHistory[i].DeckCards)
                    {
                        sb2.Append((int)curCard.Rank);
                        sb2.Append(",");
                        sb2.Append((int)curCard.Suit);
                        sb2.Append(",");
                    }
                    dict["UndoDeck" + i] = sb2.ToString();

                    for (int j = 0; j < NumStacks; j++)
                    {
                        sb2 = new StringBuilder();
                        for (int k = 0; k < undoHistory[i].Stacks[j].Count; k++)
                        {
                            sb2.Append((int)undoHistory[i].Stacks[j][k].Rank);
                            sb2.Append(",");
                            sb2.Append((int)undoHistory[i].Stacks[j][k].Suit);
                            sb2.Append(",");
                        }
                        dict["UndoStack" + i + "by" + j] = sb2.ToString();
                    }

                    sb2 = new StringBuilder();
                    for (int j = 0; j < NumStacks; j++)
                    {
                        sb2.Append(undoHistory[i].StackHiddens[j].ToString());
                        sb2.Append(',');
                    }
                    dict["UndoHiddens" + i] = sb2.ToString();
                }
                else
                {
                    dict["UndoFull" + i] = false;
                    dict["UndoSourceStack" + i] = undoHistory[i].SourceStack;
                    dict["UndoDestStack" + i] = undoHistory[i].DestStack;
                    dict["UndoCardsMoved" + i] = undoHistory[i].CardsMoved;
                    dict["UndoReCoverCard" + i] = undoHistory[i].ReCoverCard;
                }
            }

            dict["MovesMade"] = MovesMade;
            dict["SetsRemoved"] = SetsRemoved;

            dict["gameInProgress"] = GameInProgress;
        }

        /// <summary>
        /// Returns without change when deckcards is missing. Otherwise it expects every key
        /// SaveSettings writes, and a missing key makes the dictionary indexer throw
        /// KeyNotFoundException. The stored suits are used as they are, with no remapping by
        /// difficulty.
        /// </summary>
        public void LoadSettings(Dictionary<string, object> dict)
        {
            if (!dict.ContainsKey("deckcards"))
            {
                return;
            }

            // Resets first so the lists exist, sized by the current NumStacks, before their
            // contents are replaced.
            ResetGame(false);

            for (int i = 0; i < NumStacks; i++)
            {
                string[] stackdata = ((string)dict["stackdata" + i]).Split(',');
                int hiddenCount = (int)dict["stackhidden" + i];
                stacks[i].Clear();
                for (int j = 0; j < stackdata.Length; j += 2)
                {
                    // Split leaves an empty last element because of the trailing comma. Example:
                    // "3,1,7,2," gives five parts, and the empty fifth part stops the loop.
                    if (stackdata[j].Length == 0)
                    {
                        break;
                    }
                    Card curCard = new Card((Rank)int.Parse(stackdata[j]), (Suit)int.Parse(stackdata[j + 1]));
                    // j / 2 is the card's position in the stack. Cards at or above hiddenCount are
                    // face up.
                    curCard.Revealed = (((j / 2) >= hiddenCount));
                    stacks[i].Add(curCard);
                }
            }

            string[] deckCardData = ((string)dict["deckcards"]).Split(',');
            deckCards.Clear();
            for (int i = 0; i < deckCardData.Length; i += 2)
            {
                if (deckCardData[i].Length == 0)
                {
                    break;
                }
                Card curCard = new Card((Rank)int.Parse(deckCardData[i]), (Suit)int.Parse(deckCardData[i + 1]));
                curCard.Revealed = false;
                deckCards.Add(curCard);
            }

            int undoSize = (int)dict["UndoSize"];
            undoHistory = new List<UndoState>();
            for (int i = 0; i < undoSize; i++)
            {
                bool fullUndoState = (bool)dict["UndoFull" + i];
                UndoState curUndo = new UndoState();

                curUndo.FullUndoState = fullUndoState;
                if (fullUndoState)
                {
                    string[] undoDeckData = ((string)dict["UndoDeck" + i]).Split(',');
                    curUndo.DeckCards = new List<Card>();
                    for (int j = 0; j < undoDeckData.Length; j += 2)
                    {
                        if (undoDeckData[j].Length == 0)
                        {
                            break;
                        }
                        Card curCard = new Card((Rank)int.Parse(undoDeckData[j]), (Suit)int.Parse(undoDeckData[j + 1]));
                        curCard.Revealed = false;
                        curUndo.DeckCards.Add(curCard);
                    }

                    curUndo.Stacks = new List<Card>[NumStacks];
                    for (int j = 0; j < NumStacks; j++)
                    {
                        curUndo.Stacks[j] = new List<Card>();
                        string serialize = (string)dict["UndoStack" + i + "by" + j];
                        string[] undoStackData = serialize.Split(',');
                        for (int k = 0; k < undoStackData.Length; k += 2)
                        {
                            if (undoStackData[k].Length == 0)
                            {
                                break;
                            }
                            Card curCard = new Card((Rank)int.Parse(undoStackData[k]), (Suit)int.Parse(undoStackData[k + 1]));
                            // Snapshot cards load face up here. Applying the snapshot resets them
                            // from StackHiddens anyway.
                            curCard.Revealed = true;
                            curUndo.Stacks[j].Add(curCard);
                        }
                    }

                    string[] undoHiddensData = ((string)dict["UndoHiddens" + i]).Split(',');
                    curUndo.StackHiddens = new int[NumStacks];
                    for (int j = 0; j < NumStacks; j++)
                    {
                        curUndo.StackHiddens[j] = int.Parse(undoHiddensData[j]);
                    }
                }
                else
                {
                    curUndo.SourceStack = (int)dict["UndoSourceStack" + i];
                    curUndo.DestStack = (int)dict["UndoDestStack" + i];
                    curUndo.CardsMoved = (int)dict["UndoCardsMoved" + i];
                    curUndo.ReCoverCard = (bool)dict["UndoReCoverCard" + i];
                }

                undoHistory.Add(curUndo);
            }

            // Counters are read last and overwrite the zeros ResetGame set.
            GameInProgress = (bool)dict["gameInProgress"];
            MovesMade = (int)dict["MovesMade"];
            SetsRemoved = (int)dict["SetsRemoved"];
        }
        #endregion

        /// <summary>
        /// One undo step, in one of two forms chosen by FullUndoState: a snapshot (DeckCards,
        /// Stacks, StackHiddens) or a light record of a single run move (SourceStack, DestStack,
        /// CardsMoved, ReCoverCard).
        /// </summary>
        public class UndoState
        {
            public List<Card> DeckCards;
            public List<Card>[] Stacks;
            public int[] StackHiddens;
            public bool FullUndoState;
            public int SourceStack;
            public int DestStack;
            public int CardsMoved;
            public bool ReCoverCard;

            /// <summary>
            /// Left empty so that LoadSettings can fill the fields one by one.
            /// </summary>
            public UndoState()
            {
            }

            /// <summary>
            /// Describes a light move. The snapshot fields are null, so readers must check
            /// FullUndoState first.
            /// </summary>
            public UndoState(int sourceStack, int destStack, int cardsMoved, bool reCoverCard)
            {
                FullUndoState = false;
                DeckCards = null;
                Stacks = null;
                StackHiddens = null;
                SourceStack = sourceStack;
                DestStack = destStack;
                CardsMoved = cardsMoved;
                ReCoverCard = reCoverCard;
            }

            /// <summary>
            /// Builds new lists for the pile and each stack, so later adds and removes on the live
            /// model leave this snapshot's order unchanged. Face-up state is kept separately as
            /// counts.
            /// </summary>
            public UndoState(SpiderModel model)
            {
                FullUndoState = true;
                DeckCards = new List<Card>(model.deckCards);
                Stacks = new List<Card>[SpiderModel.NumStacks];
                StackHiddens = new int[SpiderModel.NumStacks];

                for (int i = 0; i < SpiderModel.NumStacks; i++)
                {
                    Stacks[i] = new List<Card>(model.stacks[i]);
                    // Counts the face-down cards at the bottom of stack i, stopping at the first
                    // face-up card. An all-hidden stack gives its full length.
                    int hiddenCount = 0;
                    for (int j = 0; j < model.stacks[i].Count; j++)
                    {
                        if (Stacks[i][j].Revealed)
                        {
                            break;
                        }
                        hiddenCount++;
                    }
                    StackHiddens[i] = hiddenCount;
                }
            }
        }
    }
}
