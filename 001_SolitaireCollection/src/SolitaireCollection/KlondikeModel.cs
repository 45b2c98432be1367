/*
 * Keeps the whole state of a Klondike game and applies its rules for dealing, moving, hinting,
 * scoring, undo and saving. The state is seven tableau stacks, four foundation holes, the undealt
 * deck pile and the dealt pile. Each Move method first checks its matching CanMove method, then
 * calls KillHint, pushes a BackState snapshot and only then changes the lists, so Undo, Restart
 * and StartOver can bring back earlier positions from backStack. Every operation that replaces the
 * pile lists (restores and loads) ends by calling ResetAllCards, which rebuilds the flat allCards
 * list. Scoring, draw count and difficulty are read from AppSettingsManager at the moment each
 * method runs. SaveSettings and LoadSettings flatten the state and every snapshot into a
 * string-keyed dictionary, using '.'-delimited card strings.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Salad;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;

namespace SolitaireCollection {
    /// <summary>
    /// Klondike game state and rules as a game component; SaveSettings and LoadSettings below move
    /// the state in and out of a dictionary.
    /// </summary>
    public class KlondikeModel : SaladGameComponent, IAppSettings {
        // Puts '.' between each field in the serialized string.
        private const char SERIALIZE_DELIM = '.';
        /// <summary>
        /// Divided by elapsed seconds in FinalScore for a won game; a 140-second win adds 700000 /
        /// 140 = 5000 points.
        /// </summary>
        public const int BONUS_CONST = 700000;
        public const int HOLES = 4;
        public const int STACKS = 7;
        /// <summary>
        /// 28 is 7+6+5+4+3+2+1, the cards Deal lays out on the stacks before the rest go to
        /// deckPile.
        /// </summary>
        public const int CARDS_IN_STACKS = 28;
        /// <summary>
        /// Under Vegas scoring, once vegasDecks reaches this value DeckCards refuses deal clicks
        /// and GetHint stops suggesting the deck.
        /// </summary>
        public const int MAX_VEGAS_DECKS = 3;
        /// <summary>
        /// These four are negative sentinels that GetHint puts where a pile or card index would go.
        /// Real indexes are never negative, so callers can tell a hole, dealt-pile, deck or no-hint
        /// entry apart from a stack index.
        /// </summary>
        public const int HOLE_HINT_CONST = -55;
        public const int DEALT_PILE_HINT_CONST = -66;
        public const int NO_HINT_CONST = -77;
        public const int DECK_HINT_CONST = -88;
        /// <summary>
        /// Cards moved per deal click: Deal sets 3, or 1 in one-card draw mode.
        /// </summary>
        public int dealCards = 1;
        /// <summary>
        /// How many cards at the end of dealtPile are shown as freshly dealt. DeckCards sets it,
        /// and each play of the top dealt card lowers it by one, never below zero.
        /// </summary>
        public int showingDealCards = 0;
        /// <summary>
        /// Seven tableau lists. The last element of each is the exposed card, and the cards from
        /// index stackReveals[i] onward are face up.
        /// </summary>
        public List<Card>[] stacks;
        /// <summary>
        /// Four foundation lists. The first card fixes the suit, and each card added has a Rank
        /// value one below the current last card's.
        /// </summary>
        public List<Card>[] holes;
        /// <summary>
        /// Undealt cards; DeckCards takes cards from the front of this list.
        /// </summary>
        public List<Card> deckPile;
        /// <summary>
        /// Cards already dealt; the last element is the one that can be played.
        /// </summary>
        public List<Card> dealtPile;
        // How many cards are facedown at the bottom of the stack stack.
        public int[] stackReveals;
        /// <summary>
        /// Flat list of every card on the table, rebuilt by ResetAllCards after any operation that
        /// swaps out the pile lists.
        /// </summary>
        public List<Card> allCards;
        /// <summary>
        /// Undo snapshots. The top is the position before the latest move, and the bottom is the
        /// position before the first move since Deal.
        /// </summary>
        public Stack<BackState> backStack;
        public bool PauseAutoMove;
        public bool GameInProgress = false;
        public int GameNum = -1;
        public int score = 0;
        /// <summary>
        /// Highest card count each hole has reached this game. A hole scores 10 points only when it
        /// grows past this value, so a card taken back out of a hole and played there again scores
        /// nothing the second time.
        /// </summary>
        public int[] holeMax;
        // Just a counter.
        public int vegasDecks = 0;
        /// <summary>
        /// When true, Deal calls doCheatDeal instead of the normal shuffled layout.
        /// </summary>
        public bool cheatDeal = false;
        /// <summary>
        /// Set true by every successful move; Restart clears it.
        /// </summary>
        public bool keepingTime = false;
        /// <summary>
        /// Lowers the standard score in FinalScore and sizes the win bonus; Restart sets it back to
        /// zero.
        /// </summary>
        public TimeSpan elapsedTime;

        /// <summary>
        /// Creates empty piles and zeroed arrays; no cards exist until Deal or LoadSettings fills
        /// them.
        /// </summary>
        public KlondikeModel(SaladGame game)
            : base(game)
        {
            stacks = new List<Card>[STACKS];
            for (int i = 0; i < stacks.Length; i++)
                stacks[i] = new List<Card>();

            holes = new List<Card>[HOLES];
            for (int i = 0; i < holes.Length; i++)
                holes[i] = new List<Card>();

            backStack = new Stack<BackState>();

            stackReveals = new int[STACKS];

            allCards = new List<Card>();

            deckPile = new List<Card>();
            dealtPile = new List<Card>();

            holeMax = new int[HOLES];
            for (int i = 0; i < HOLES; ++i)
                holeMax[i] = 0;
        }

        /// <summary>
        /// True only when the four holes together hold all 52 cards.
        /// </summary>
        public bool GameWon {
            get {
                int cards = 0;
                foreach (List<Card> hole in holes)
                    cards += hole.Count;
                return (cards == 52);
            }
        }

        /// <summary>
        /// Standard scoring subtracts a time penalty from the running score and adds a bonus on a
        /// win. Vegas scoring is -52 plus 5 per card in the holes, so an empty set of holes gives
        /// -52 and a full win gives 208. Any other mode gives 0.
        /// </summary>
        public int FinalScore {
            get {
                if (AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.StandardScoring) {
                    // Takes 2 points per full 10 seconds and floors at 0. For example, a score of
                    // 300 after 125 seconds loses 125/10 = 12 intervals × 2 = 24 points, leaving
                    // 276.
                    int score = Math.Max(0, this.score - ((int)elapsedTime.TotalSeconds / 10) * 2);
                    // Wins longer than 30 seconds earn BONUS_CONST divided by the seconds. Quicker
                    // wins get a fixed 23333, which is 700000 / 30 rounded down, so the bonus is
                    // capped at its 30-second value.
                    if (GameWon && elapsedTime > TimeSpan.FromSeconds(30))
                        score += (int)(BONUS_CONST / elapsedTime.TotalSeconds);
                    else if (GameWon)
                        score += 23333;
                    return score;
                }
                else if(AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.VegasScoring) {
                    return -52 + 5 * holes.Sum(hole => hole.Count);
                }
                else {
                    return 0;
                }
            }
        }

        /// <summary>
        /// True when no stack has face-down cards and both the deck pile and the dealt pile are
        /// empty.
        /// </summary>
        public bool game_over() {
            for (int i = 0; i < STACKS; i++) {
                if (stackReveals[i] != 0)
                    return false;
            }

            return (deckPile.Count == 0 && dealtPile.Count == 0);
        }

        /// <summary>
        /// Clears all piles, sets the draw count, shuffles, lays out the stacks and the deck,
        /// resets holeMax and the undo history, and marks a game as in progress. Score, vegasDecks,
        /// elapsedTime and keepingTime are left as they were.
        /// </summary>
        public virtual void Deal() {
            foreach (List<Card> stack in stacks)
                stack.Clear();
            foreach (List<Card> hole in holes)
                hole.Clear();
            allCards.Clear();
            dealtPile.Clear();
            deckPile.Clear();

            dealCards = 3;
            if (AppSettingsManager.AppSettings.KlondikeDraw == KlondikeDrawMode.OneCard)
                dealCards = 1;
            showingDealCards = 0;

            Deck deck = new Deck();
            // Easy mode shuffles with one of the seeds in EASY_LEVELS. Other difficulties draw
            // random seeds and redraw any seed found in that array. Array.BinarySearch only gives
            // a correct answer if EASY_LEVELS is sorted ascending.
            if (AppSettingsManager.AppSettings.KlondikeDifficulty == KlondikeDifficulty.Easy) {
                var random = new Random();
                deck.Shuffle(KlondikeLevelData.EASY_LEVELS[random.Next(KlondikeLevelData.EASY_LEVELS.Length)]);
            }
            else {
                var random = new Random();
                int seed;
                do
                     seed = random.Next();
                while (Array.BinarySearch(KlondikeLevelData.EASY_LEVELS, seed) >= 0);
                deck.Shuffle(seed);
            }

            if (cheatDeal == false) {
                // ind walks 0..6 to lay the first row, then restarts at count, which is 1, then 2,
                // and so on. Stack i therefore receives i+1 cards: 7+6+5+4+3+2+1 = 28.
                int ind = 0;
                int count = 0;
                for (int i = 0; i < CARDS_IN_STACKS; i++) {
                    stacks[ind].Add(deck.Deal());
                    ind++;
                    if (ind >= STACKS) {
                        count++;
                        ind = count;
                    }
                }

                // Stack i ends with i face-down cards under one face-up card; for example, stack 3
                // holds 4 cards, 3 of them face down.
                for (int i = 0; i < stacks.Length; i++)
                    stackReveals[i] = stacks[i].Count - 1;

                // The 24 cards left go to deckPile in the order they are dealt.
                while (deck.CardsLeft > 0)
                    deckPile.Add(deck.Deal());
            }
            else {
                doCheatDeal();
            }

            holeMax = new int[HOLES];
            for (int i = 0; i < HOLES; ++i)
                holeMax[i] = 0;

            // Clearing backStack keeps undo from crossing back into the previous game, and the
            // first move's snapshot becomes the oldest state for Restart and StartOver.
            backStack.Clear();
            PauseAutoMove = true;
            GameNum = 0;
            GameInProgress = true;
        }

        /// <summary>
        /// Lays out a fixed, unshuffled position. Stacks 0–3 each get twelve cards of suit i, with
        /// Rank values cast from 0 to 11, and deckPile gets the Rank.Ace of each of those suits.
        /// Stacks 4–6 stay empty and every card is face up. No cards come from the shuffled deck.
        /// </summary>
        private void doCheatDeal() {
            int suit = 0;
            for (int i = 0; i < HOLES; i++) {
                for (int c = 0; c < 12; c++) {
                    stacks[i].Add(new Card((Rank)c, (Suit)(suit % 4)));
                }
                suit++;
                deckPile.Add(new Card(Rank.Ace, (Suit)i));
            }

            for (int i = 0; i < stacks.Length; i++)
                stackReveals[i] = 0;
        }

        #region Back button utilities
        /// <summary>
        /// Pushes a deep copy of the current piles and counters. Each Move method calls it after
        /// its CanMove check passes and before it changes anything, so the snapshot holds the
        /// position before the move.
        /// </summary>
        protected void SaveBackState() {
            backStack.Push(new BackState(this));
        }

        /// <summary>
        /// Pops the latest snapshot and takes its lists and arrays as the model's own. The popped
        /// snapshot is gone from backStack, so nothing else holds them. GameNum, dealCards,
        /// keepingTime and elapsedTime aren't in the snapshot and keep their current values.
        /// Returns false, changing nothing, when no game is in progress or there is nothing to
        /// undo.
        /// </summary>
        protected bool Undo() {
            if (!CanUndo())
                return false;
            BackState newBack = backStack.Pop();

            this.stacks = newBack.stacks;
            this.holes = newBack.holes;
            this.showingDealCards = newBack.showingDealCards;
            this.stackReveals = newBack.stackReveals;
            this.dealtPile = newBack.dealtPile;
            this.deckPile = newBack.deckPile;
            this.score = newBack.score;
            this.vegasDecks = newBack.vegasDecks;
            this.holeMax = newBack.holeMax;

            // The restored cards are new Card objects made by BackState, so allCards must be
            // rebuilt or it would still list the replaced cards.
            ResetAllCards();
            return true;
        }

        /// <summary>
        /// Goes back to the oldest snapshot, the position before the first move since Deal, and
        /// clears the undo history, the timer and the score.
        /// </summary>
        public virtual bool Restart() {
            if (!CanUndo())
                return false;
            // Enumerating a Stack yields the most recent push first, so Last returns the bottom
            // entry, which is the oldest snapshot.
            BackState oldest = backStack.Last<BackState>();
            backStack = new Stack<BackState>();
            this.stacks = oldest.stacks;
            this.holes = oldest.holes;
            this.showingDealCards = oldest.showingDealCards;
            this.stackReveals = oldest.stackReveals;
            this.dealtPile = oldest.dealtPile;
            this.deckPile = oldest.deckPile;
            this.score = oldest.score;
            this.vegasDecks = oldest.vegasDecks;
            this.holeMax = oldest.holeMax;
            keepingTime = false;
            elapsedTime = TimeSpan.Zero;
            // score is zeroed after being copied, so the snapshot's score has no effect here.
            this.score = 0;
            this.ResetAllCards();
            return true;
        }

        /// <summary>
        /// Like Restart, it reaches the oldest snapshot, here by popping every entry until
        /// backStack is empty. Unlike Restart, it keeps the snapshot's score and leaves keepingTime
        /// and elapsedTime untouched.
        /// </summary>
        protected bool StartOver() {
            if (!CanUndo())
                return false;
            BackState oldest = backStack.Pop();
            while (backStack.Count > 0)
                oldest = backStack.Pop();
            this.stacks = oldest.stacks;
            this.holes = oldest.holes;
            this.showingDealCards = oldest.showingDealCards;
            this.stackReveals = oldest.stackReveals;
            this.dealtPile = oldest.dealtPile;
            this.deckPile = oldest.deckPile;
            this.score = oldest.score;
            this.vegasDecks = oldest.vegasDecks;
            this.holeMax = oldest.holeMax;
            this.ResetAllCards();
            return true;
        }

        /// <summary>
        /// Collects the stacks bottom to top, then the holes, deckPile and dealtPile, and clears
        /// Marked and Glowing on every card.
        /// </summary>
        protected void ResetAllCards() {
            allCards.Clear();
            for (int i = 0; i < STACKS; i++) {
                for (int c = 0; c < stacks[i].Count; c++) {
                    allCards.Add(stacks[i][c]);
                }
            }
            for (int i = 0; i < HOLES; i++)
                allCards.AddRange(holes[i]);
            allCards.AddRange(deckPile);
            allCards.AddRange(dealtPile);

            foreach (var card in allCards) {
                card.Marked = false;
                card.Glowing = false;
            }
        }

        /// <summary>
        /// Undo, Restart and StartOver all require a game in progress and at least one snapshot.
        /// </summary>
        protected bool CanUndo() {
            return GameInProgress && backStack.Count > 0;
        }
        #endregion

        #region Game utilities
        /// <summary>
        /// Has two modes. With dropped false it handles a deal click: unless the Vegas limit has
        /// been reached, it takes a snapshot and then either moves up to dealCards cards from the
        /// front of deckPile to the end of dealtPile or, when deckPile is empty, moves the whole
        /// dealtPile back into deckPile. With dropped true, as AutoMoveDeckToHole calls it, it
        /// shows one dealt card again if none are showing, and takes no snapshot.
        /// </summary>
        public virtual void DeckCards(bool dropped) {
            KillHint();
            // With three-card draw and 2 cards left this gives 2. With 0 left it gives 0, which
            // selects the recycle branch below.
            int realDealCards = Math.Min(dealCards, deckPile.Count);

            if (dropped && showingDealCards == 0 && dealtPile.Count > 0) {
                // Only acts when no dealt card is showing and some remain. It sets
                // showingDealCards to 1 so the card now on top of dealtPile is shown, and filters
                // deckPile against dealtPile using List.Contains.
                deckPile = (deckPile.Where(card => !dealtPile.Contains(card))).ToList();
                showingDealCards = 1;
            }
            else if (!dropped) {
                // The limit check returns before SaveBackState, so a refused click leaves no undo
                // entry.
                if (AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.VegasScoring &&
                    vegasDecks >= MAX_VEGAS_DECKS)
                    return;

                SaveBackState();

                if (realDealCards > 0) {
                    foreach (Card card in deckPile.Take(realDealCards))
                        dealtPile.Add(card);
                    // The dealt cards are removed from deckPile by matching them against dealtPile
                    // rather than by position.
                    deckPile = (deckPile.Where(card => !dealtPile.Contains(card))).ToList();
                    showingDealCards = realDealCards;
                }
                else {
                    // Appending in list order puts the earliest dealt card at the front of
                    // deckPile, so the next pass deals the cards in the same order as the last
                    // one.
                    dealtPile.ForEach(card => deckPile.Add(card));
                    dealtPile.Clear();
                    showingDealCards = 0;
                }

                // Counts each deal click that leaves deckPile empty. With MAX_VEGAS_DECKS at 3,
                // the third such click blocks all further deal clicks, recycling included.
                if (AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.VegasScoring &&
                    deckPile.Count == 0)
                    ++vegasDecks;
            }
        }

        /// <summary>
        /// Finds one suggested move as a (source, destination) pair. Each side is a (pile, card
        /// index) pair, or hint constants where no stack index applies. Checks run in priority
        /// order and the first match is returned: stack card to hole, dealt card to hole,
        /// stack-to-stack run, dealt card to stack, then the deck. The deck is suggested while
        /// deckPile has cards, or while dealtPile can be recycled and the Vegas limit doesn't
        /// forbid it. A stack destination's card index is its current last index, which is -1 for
        /// an empty stack.
        /// </summary>
        protected KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>> GetHint() {
            // First check to see if there's a stack that can go to a hole.
            for (int i = 0; i < stacks.Length; ++i) {
                if (stacks[i].Count == 0)
                    continue;
                for (int j = 0; j < holes.Length; ++j) {
                    if (CanMoveStackToHole(i, j))
                        return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                            new KeyValuePair<int, int>(i, stacks[i].Count - 1),
                            new KeyValuePair<int, int>(HOLE_HINT_CONST, j));
                }
            }

            // Then check to see if there's a single card that can go to a hole.
            for (int i = 0; i < holes.Length; ++i) {
                if (CanMoveDeckToHole(i))
                    return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                        new KeyValuePair<int, int>(DEALT_PILE_HINT_CONST, DEALT_PILE_HINT_CONST),
                        new KeyValuePair<int, int>(HOLE_HINT_CONST, i));
            }

            // See if there are any stack-to-stack moves that reveal a new card.
            for (int i = 0; i < stacks.Length; ++i) {
                for (int j = 0; j < stacks.Length; ++j) {
                    if (i == j)
                        continue;
                    // The run tried starts at the first face-up card, index stackReveals[i], so
                    // the whole face-up run would move.
                    if (CanMoveMultiStack(i, stackReveals[i], j)) {
                        // A run that already starts at index 0 gains nothing by moving to an empty
                        // stack, so it is skipped.
                        if (stacks[j].Count == 0 && stackReveals[i] == 0)
                            continue;
                        return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                            new KeyValuePair<int, int>(i, stackReveals[i]),
                            new KeyValuePair<int, int>(j, stacks[j].Count - 1));
                    }
                }
            }

            // See if there's a card from the dealtPile that can go to a stack.
            for (int i = 0; i < stacks.Length; ++i) {
                if (CanMoveDeckToStack(i))
                    return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                        new KeyValuePair<int, int>(DEALT_PILE_HINT_CONST, DEALT_PILE_HINT_CONST),
                        new KeyValuePair<int, int>(i, stacks[i].Count - 1));
            }

            // Last check, see if the undealt pile has cards to move or if there are cards in the dealt pile.
            if (deckPile.Count > 0 ||
                (dealtPile.Count > 0 && (AppSettingsManager.AppSettings.KlondikeScoring != KlondikeScoringMode.VegasScoring ||
                                 vegasDecks < MAX_VEGAS_DECKS)))
                return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                    new KeyValuePair<int, int>(DECK_HINT_CONST, DECK_HINT_CONST),
                    new KeyValuePair<int, int>(DECK_HINT_CONST, DECK_HINT_CONST));

            // We hit rock bottom.  Nothing is left.
            return new KeyValuePair<KeyValuePair<int, int>, KeyValuePair<int, int>>(
                new KeyValuePair<int, int>(NO_HINT_CONST, NO_HINT_CONST),
                new KeyValuePair<int, int>(NO_HINT_CONST, NO_HINT_CONST));
        }

        /// <summary>
        /// Always false while the win animation plays; otherwise true unless GetHint found nothing.
        /// </summary>
        public bool HasHint(bool playWinAnim) {
            if (playWinAnim)
                return false;
            else
                return GetHint().Key.Key != NO_HINT_CONST;
        }

        /// <summary>
        /// True when the two cards have opposite colors (clubs and spades against diamonds and
        /// hearts) and bot's Rank value equals top's plus one. Callers pass the target pile's last
        /// card as top and the card being placed as bot.
        /// </summary>
        private bool CardsStack(Card top, Card bot) {
            if (top.Suit == Suit.Clubs || top.Suit == Suit.Spades) {
                return
                    (bot.Suit == Suit.Diamonds || bot.Suit == Suit.Hearts) &&
                    bot.Rank == top.Rank + 1;
            }
            else {
                return
                    (top.Suit == Suit.Diamonds || top.Suit == Suit.Hearts) &&
                    (bot.Suit == Suit.Clubs || bot.Suit == Suit.Spades) &&
                    bot.Rank == top.Rank + 1;
            }
        }

        /// <summary>
        /// Checks placing the run that starts at stacks[start][index] onto stack end. Only the card
        /// at index is tested against the target, and an empty target needs a King. Out-of-range
        /// arguments return false.
        /// </summary>
        protected bool CanMoveMultiStack(int start, int index, int end) {
            if (start < 0 || start >= stacks.Length)
                return false;
            if (end < 0 || end >= stacks.Length)
                return false;
            if (index < 0 || index >= stacks[start].Count)
                return false;

            if (stacks[end].Count == 0)
                return (stacks[start][index].Rank == Rank.King);

            return CardsStack(stacks[end].Last(), stacks[start][index]);
        }

        /// <summary>
        /// The same check for the single last card of start.
        /// </summary>
        protected bool CanMoveStackToStack(int start, int end) {
            if (start < 0 || start >= stacks.Length)
                return false;
            if (end < 0 || end >= stacks.Length)
                return false;

            if (stacks[start].Count > 0) {
                Card bot = stacks[start].Last();
                return
                    (stacks[end].Count == 0 &&
                            bot.Rank == Rank.King) ||
                    ((stacks[end].Count > 0) &&
                            CardsStack(stacks[end].Last(), bot));
            }

            return false;
        }

        /// <summary>
        /// Gives each stack at most one move per call: its last card goes to the first hole that
        /// takes it. The break stops the newly exposed card from being tried in the same pass. Each
        /// move goes through MoveStackToHole, so it is undoable and scored.
        /// </summary>
        protected void AutoMoveStacksToHole() {
            for (int i = 0; i < STACKS; ++i) {
                for (int j = 0; j < HOLES; ++j) {
                    if (CanMoveStackToHole(i, j)) {
                        MoveStackToHole(i, j);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Plays the top dealt card to the first hole that takes it, then calls DeckCards(true) so
        /// that a dealt card stays shown. At most one card moves per call.
        /// </summary>
        protected void AutoMoveDeckToHole() {
            for (int i = 0; i < HOLES; ++i) {
                if (CanMoveDeckToHole(i)) {
                    if (!MoveDeckToHole(i))
                        break;
                    DeckCards(true);
                    break;
                }
            }
        }

        /// <summary>
        /// Called before every move and by DeckCards. It is empty here and virtual, so a derived
        /// class can clear a displayed hint.
        /// </summary>
        public virtual void KillHint() {

        }

        /// <summary>
        /// An empty hole takes only an Ace. Otherwise the card must match the suit of the hole's
        /// first card, and its Rank value plus one must equal the Rank value of the hole's last
        /// card.
        /// </summary>
        protected bool CanMoveStackToHole(int stack, int hole) {
            if (stack < 0 || stack >= stacks.Length)
                return false;
            if (hole < 0 || hole >= holes.Length)
                return false;

            if (stacks[stack].Count > 0) {
                Card bot = stacks[stack].Last();
                if (
                    (holes[hole].Count == 0 && bot.Rank == Rank.Ace) ||
                    (holes[hole].Count > 0 &&
                        bot.Suit == holes[hole][0].Suit &&
                        bot.Rank + 1 == holes[hole].Last().Rank))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tests taking a hole's last card back onto a stack, using the same placement rule as any
        /// other card.
        /// </summary>
        protected bool CanMoveHoleToStack(int stack, int hole) {
            if (hole < 0 || hole >= HOLES)
                return false;
            if (stack < 0 || stack >= STACKS)
                return false;

            if (holes[hole].Count == 0)
                return false;

            Card top = holes[hole].Last();
            if ((top.Rank == Rank.King && stacks[stack].Count == 0) ||
                (stacks[stack].Count > 0 &&
                    CardsStack(stacks[stack].Last(), top)))
                return true;

            return false;
        }

        /// <summary>
        /// The card leaves the hole without lowering holeMax or the score, and no points are given
        /// for this move.
        /// </summary>
        protected bool MoveHoleToStack(int stack, int hole) {
            if (CanMoveHoleToStack(stack, hole)) {
                KillHint();
                Card top = holes[hole].Last();
                SaveBackState();
                top.Marked = true;
                stacks[stack].Add(top);
                holes[hole].Remove(top);
                keepingTime = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies the same hole rule as CanMoveStackToHole to the last dealt card.
        /// </summary>
        protected bool CanMoveDeckToHole(int hole) {
            if (hole < 0 || hole >= HOLES)
                return false;

            if (dealtPile.Count == 0)
                return false;

            Card top = dealtPile.LastOrDefault();
            bool can = false;

            if (top.Rank == Rank.Ace && holes[hole].Count == 0)
                can = true;
            else if (holes[hole].Count > 0 && holes[hole].Last().Suit == top.Suit && holes[hole].Last().Rank == top.Rank + 1)
                can = true;

            return can;
        }

        /// <summary>
        /// Plays the last dealt card onto a hole, with the same 10-point rule as MoveStackToHole.
        /// </summary>
        protected bool MoveDeckToHole(int hole) {
            if (CanMoveDeckToHole(hole)) {
                KillHint();
                Card top = dealtPile.Last();
                SaveBackState();
                holes[hole].Add(top);
                dealtPile.Remove(top);
                top.Marked = true;
                // For example, with 3 shown cards, playing one leaves 2. Once the last shown card
                // is played the count is 0, and DeckCards(true) can then show the next card.
                showingDealCards = Math.Max(0, showingDealCards - 1);
                keepingTime = true;

                // Ten points only when the hole passes its previous peak count, which is then
                // raised.
                if (holeMax[hole] < holes[hole].Count) {
                    scoring(10); // 10 points for each pile that you add
                    holeMax[hole] = holes[hole].Count;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A King can go on an empty stack; otherwise CardsStack decides.
        /// </summary>
        protected bool CanMoveDeckToStack(int stack) {
            if (stack < 0 || stack >= STACKS)
                return false;

            if (dealtPile.Count == 0)
                return false;

            Card top = dealtPile.LastOrDefault();
            bool can = false;
            if (stacks[stack].Count == 0 && top.Rank == Rank.King)
                can = true;
            else if (stacks[stack].Count > 0 && CardsStack(stacks[stack].Last(), top))
                can = true;

            return can;
        }

        /// <summary>
        /// Plays the top dealt card onto a stack, for 5 points under standard scoring.
        /// </summary>
        protected bool MoveDeckToStack(int stack) {
            if (CanMoveDeckToStack(stack)) {
                KillHint();
                Card top = dealtPile.Last();
                SaveBackState();
                stacks[stack].Add(top);
                dealtPile.Remove(top);
                top.Marked = true;
                showingDealCards = Math.Max(0, showingDealCards - 1);
                keepingTime = true;
                scoring(5);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves every card from index to the end of start onto end, keeping their order.
        /// </summary>
        protected bool MoveMultiStack(int start, int index, int end) {
            if (CanMoveMultiStack(start, index, end)) {
                KillHint();
                SaveBackState();
                // Moving from the first face-up card turns over the next face-down card and scores
                // 5. With no face-down card left, nothing is turned and nothing is scored.
                if (index == stackReveals[start] && stackReveals[start] > 0) {
                    stackReveals[start] = Math.Max(0, stackReveals[start] - 1);
                    scoring(5);
                }
                // RemoveAt(index) shifts the next card into index, so the loop keeps taking the
                // same index until start is cut down to index cards. For example, index 2 on a
                // 5-card stack moves three cards, in order.
                while (index < stacks[start].Count) {
                    stacks[end].Add(stacks[start][index]);
                    stacks[start][index].Marked = true;
                    stacks[start].RemoveAt(index);
                }
                keepingTime = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves only the last card of start onto end.
        /// </summary>
        protected bool MoveStackToStack(int start, int end) {
            if (CanMoveStackToStack(start, end)) {
                KillHint();
                Card bot = stacks[start].Last();
                SaveBackState();
                // The moved card was the only face-up one, so a face-down card beneath it, if any,
                // is turned over and scores 5.
                if (stackReveals[start] == stacks[start].Count - 1 && stackReveals[start] > 0) {
                    scoring(5);
                    stackReveals[start] = Math.Max(0, stackReveals[start] - 1);
                }
                stacks[end].Add(bot);
                stacks[start].Remove(bot);
                bot.Marked = true;
                keepingTime = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moving the last card can turn over the card beneath, but that earns no 5 points here,
        /// unlike stack-to-stack moves; only a hole reaching a new peak scores, for 10 points.
        /// </summary>
        protected bool MoveStackToHole(int stack, int hole) {
            if (CanMoveStackToHole(stack, hole)) {
                KillHint();
                Card top = stacks[stack].Last();
                SaveBackState();
                // This fires when the moved card is the only face-up one; Math.Max keeps the value
                // at zero when no face-down card remains.
                if (stackReveals[stack] == stacks[stack].Count - 1)
                    stackReveals[stack] = Math.Max(0, stackReveals[stack] - 1);
                holes[hole].Add(top);
                stacks[stack].Remove(top);
                keepingTime = true;
                top.Marked = true;
                if (holeMax[hole] < holes[hole].Count) {
                    scoring(10); // 10 points for each pile that you add
                    holeMax[hole] = holes[hole].Count;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Standard scoring adds value and keeps the score at zero or above.
        /// </summary>
        public void scoring(int value) {
            if (AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.StandardScoring)
                score = Math.Max(score + value, 0);
            else if (AppSettingsManager.AppSettings.KlondikeScoring == KlondikeScoringMode.VegasScoring) {
                // never add or remove points on in vegas scoring on stack actions
                ;
            }
        }
        #endregion

        #region Save, Load, Serialization
        /// <summary>
        /// Reads the format that SerializeCardListArray writes: the list count, then for each list
        /// its card count followed by pairs of rank and suit integers. int.Parse throws on a
        /// malformed field, and too few fields cause an index-out-of-range exception.
        /// </summary>
        private static List<Card>[] DeserializeCardListArray(string data) {
            int ind = 0;
            string[] vals = data.Split(SERIALIZE_DELIM);
            if (vals.Length == 0)
                return null;
            int count = int.Parse(vals[ind++]);
            List<Card>[] ret = new List<Card>[count];
            for (int i = 0; i < ret.Length; ++i) {
                ret[i] = new List<Card>();
                int cardCount = int.Parse(vals[ind++]);
                for (int j = 0; j < cardCount; ++j) {
                    ret[i].Add(new Card((Rank)int.Parse(vals[ind++]), (Suit)int.Parse(vals[ind++])));
                }
            }

            return ret;
        }

        /// <summary>
        /// For example, two lists, an empty one followed by one card with Rank value 3 and Suit
        /// value 1, write "2.0.1.3.1.".
        /// </summary>
        private static string SerializeCardListArray(List<Card>[] data) {
            StringBuilder str = new StringBuilder();

            // Every field, the last included, is followed by the delimiter, so Split yields a
            // trailing empty string that the readers never reach.
            str.Append(data.Length).Append(SERIALIZE_DELIM);
            for (int i = 0; i < data.Length; ++i) {
                str.Append(data[i].Count).Append(SERIALIZE_DELIM);
                for (int j = 0; j < data[i].Count; ++j) {
                    str.Append((int)data[i][j].Rank).Append(SERIALIZE_DELIM);
                    str.Append((int)data[i][j].Suit).Append(SERIALIZE_DELIM);
                }
            }

            return str.ToString();
        }

        /// <summary>
        /// Reads a card count, then that many rank and suit pairs; it throws on malformed data,
        /// just as DeserializeCardListArray does.
        /// </summary>
        private static List<Card> DeserializeCardList(string data) {
            int ind = 0;
            string[] vals = data.Split(SERIALIZE_DELIM);
            if (vals.Length == 0)
                return null;
            int count = int.Parse(vals[ind++]);
            List<Card> ret = new List<Card>();

            for (int c = 0; c < count; ++c) {
                ret.Add(new Card((Rank)int.Parse(vals[ind++]), (Suit)int.Parse(vals[ind++])));
            }

            return ret;
        }

        /// <summary>
        /// For example, two cards with Rank values 3 and 10, both with Suit value 1, write
        /// "2.3.1.10.1.".
        /// </summary>
        private static string SerializeCardList(List<Card> data) {
            StringBuilder str = new StringBuilder();

            str.Append(data.Count);
            str.Append(SERIALIZE_DELIM);

            for (int c = 0; c < data.Count; ++c) {
                str.Append((int)data[c].Rank).Append(SERIALIZE_DELIM);
                str.Append((int)data[c].Suit).Append(SERIALIZE_DELIM);
            }

            return str.ToString();
        }

        /// <summary>
        /// Clears dict, writes the current state, then writes one set of keys per snapshot, each
        /// suffixed with its position. The int arrays go in as references to the model's own
        /// arrays. elapsedTime and cheatDeal are not written.
        /// </summary>
        public virtual void SaveSettings(Dictionary<string, object> dict) {
            dict.Clear();
            dict["stacks"] = SerializeCardListArray(stacks);
            dict["holes"] = SerializeCardListArray(holes);
            dict["stack_offsets"] = stackReveals;

            dict["dealtPile"] = SerializeCardList(dealtPile);

            dict["dealCards"] = dealCards;

            dict["deck"] = SerializeCardList(deckPile);
            dict["showingDealCards"] = showingDealCards;

            dict["PauseAutoMove"] = PauseAutoMove;
            dict["GameNum"] = GameNum;
            dict["GameInProgress"] = GameInProgress;
            dict["BackStackCount"] = backStack.Count;
            dict["score"] = score;
            dict["keepingTime"] = keepingTime;
            dict["vegasDecks"] = vegasDecks;
            dict["holeMax"] = holeMax;

            int i = 0;
            // Enumerating the stack yields the top first, so suffix 0 is the newest snapshot.
            foreach (BackState back in backStack) {
                dict["BackStacks" + i] = SerializeCardListArray(back.stacks);
                dict["BackHoles" + i] = SerializeCardListArray(back.holes);
                dict["BackDealtPile" + i] = SerializeCardList(back.dealtPile);
                dict["BackDeckPile" + i] = SerializeCardList(back.deckPile);
                dict["BackStackOffsets" + i] = back.stackReveals;
                dict["BackShowingDealCards" + i] = back.showingDealCards;
                dict["BackScore" + i] = back.score;
                dict["BackVegasDecks" + i] = back.vegasDecks;
                dict["BackHoleMax" + i] = back.holeMax;
                ++i;
            }
        }

        /// <summary>
        /// Does nothing when "stacks" is absent. Otherwise it expects every key that SaveSettings
        /// writes, since the other lookups and casts throw if a key is missing or holds another
        /// type.
        /// </summary>
        public virtual void LoadSettings(Dictionary<string, object> dict) {
            if (!dict.ContainsKey("stacks"))
                return;

            GameNum = (int)dict["GameNum"];

            GameInProgress = (bool)dict["GameInProgress"];
            PauseAutoMove = (bool)dict["PauseAutoMove"];

            int backStackCount = (int)dict["BackStackCount"];
            backStack.Clear();
            // Runs from the oldest suffix down to 0, loading each snapshot into the model's fields
            // and pushing a copy with SaveBackState; this rebuilds the saved order with the newest
            // snapshot on top. The fields are only scratch space here, so the current state must
            // be loaded after this loop.
            for (int i = backStackCount - 1; i >= 0; --i) {
                this.stacks = DeserializeCardListArray(dict["BackStacks" + i] as string);
                this.holes = DeserializeCardListArray(dict["BackHoles" + i] as string);
                this.dealtPile = DeserializeCardList(dict["BackDealtPile" + i] as string);
                this.deckPile = DeserializeCardList(dict["BackDeckPile" + i] as string);
                this.stackReveals = (int[])dict["BackStackOffsets" + i];
                this.showingDealCards = (int)dict["BackShowingDealCards" + i];
                this.score = (int)dict["BackScore" + i];
                this.vegasDecks = (int)dict["BackVegasDecks" + i];
                this.holeMax = (int[])dict["BackHoleMax" + i];
                SaveBackState();
            }

            this.stacks = DeserializeCardListArray(dict["stacks"] as string);
            this.holes = DeserializeCardListArray(dict["holes"] as string);

            this.dealtPile = DeserializeCardList(dict["dealtPile"] as string);

            this.deckPile = DeserializeCardList(dict["deck"] as string);
            this.score = (int)dict["score"];
            this.showingDealCards = (int)dict["showingDealCards"];
            this.stackReveals = (int[])dict["stack_offsets"];
            this.keepingTime = (bool)dict["keepingTime"];
            this.vegasDecks = (int)dict["vegasDecks"];
            this.dealCards = (int)dict["dealCards"];
            this.holeMax = (int[])dict["holeMax"];
            // The piles are all new lists of new cards, so allCards is rebuilt from them.
            ResetAllCards();
        }
        #endregion
    }

    /// <summary>
    /// The snapshot taken by SaveBackState. Cards are recreated from Rank and Suit alone, so
    /// Marked, Glowing and any other per-card state are not kept, and later changes to the model's
    /// cards never reach the snapshot.
    /// </summary>
    public class BackState {
        public List<Card>[] stacks;
        public List<Card>[] holes;
        public List<Card> dealtPile, deckPile;
        public int[] stackReveals;
        public int showingDealCards;
        public int score;
        public int vegasDecks;
        public int[] holeMax;

        public BackState(KlondikeModel model) {
            stacks = new List<Card>[model.stacks.Length];
            holes = new List<Card>[model.holes.Length];
            dealtPile = new List<Card>();
            deckPile = new List<Card>();
            stackReveals = new int[model.stackReveals.Length];
            showingDealCards = model.showingDealCards;
            score = model.score;
            vegasDecks = model.vegasDecks;
            holeMax = new int[model.holeMax.Length];

            // The loops run to STACKS and HOLES while the arrays are sized from the model's
            // lengths; the two agree for the arrays the model creates.
            for (int i = 0; i < KlondikeModel.STACKS; i++) {
                stacks[i] = new List<Card>();
                for (int c = 0; c < model.stacks[i].Count; c++)
                    stacks[i].Add(new Card(model.stacks[i][c].Rank, model.stacks[i][c].Suit));
            }
            for (int i = 0; i < KlondikeModel.HOLES; i++) {
                holes[i] = new List<Card>();
                for (int c = 0; c < model.holes[i].Count; c++)
                    holes[i].Add(new Card(model.holes[i][c].Rank, model.holes[i][c].Suit));
            }
            foreach (Card c in model.dealtPile)
                dealtPile.Add(new Card(c.Rank, c.Suit));
            foreach (Card c in model.deckPile)
                deckPile.Add(new Card(c.Rank, c.Suit));
            for (int i = 0; i < model.stackReveals.Length; i++)
                stackReveals[i] = model.stackReveals[i];
            for (int i = 0; i < model.holeMax.Length; i++) {
                this.holeMax[i] = model.holeMax[i];
            }
        }
    }
}
