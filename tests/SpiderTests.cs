/*
 * Plays Spider in the shared running app and checks the results by reading the screen's private
 * stacks and deckCards fields through reflection. Arrange builds a Mini position by writing the
 * same dictionary that a saved game gives to LoadSettings, with each card encoded by Serialize.
 * NewGame instead deals through the new-game dialog. Moves are then made with taps, drags, double
 * taps and application bar items, and touch points come from each card's RenderPos. The tests
 * cover dealing, suited moves, set removal, stock deals, undo, hints, restart, the no-moves
 * dialog, winning, saving and restoring, and turning the phone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Salad;
using SolitaireCollection;
using Xunit;
using static Tests.Cards;

namespace Tests
{
    /// <summary>Spider in the running program; positions are laid out as a saved game is restored.</summary>
    [Collection("app")]
    public class SpiderTests
    {
        /// <summary>
        /// The single RunningApp shared across the "app" collection; its screen and settings
        /// persist between tests.
        /// </summary>
        readonly RunningApp running;

        public SpiderTests(RunningApp running)
        {
            this.running = running;
        }

        SpiderModelUI S { get { return running.Screen<SpiderModelUI>("spiderModel"); } }
        AppSettings Settings { get { return AppSettingsManager.AppSettings; } }

        V Field<V>(string name)
        {
            return RunningApp.Field<V>(S, name);
        }

        /// <summary>
        /// Each read returns the list the screen holds at that moment, so assertions made after a
        /// move see the current table.
        /// </summary>
        List<Card>[] Columns { get { return Field<List<Card>[]>("stacks"); } }
        List<Card> Stock { get { return Field<List<Card>>("deckCards"); } }

        /// <summary>
        /// A point ten units below the card's top edge, centred across it; tapping, dragging and
        /// double tapping all aim here.
        /// </summary>
        static Vector2 At(Card card)
        {
            return card.RenderPos + new Vector2(card.CardWidth / 2, 10);
        }

        /// <summary>
        /// The last card in a column's list is its top card.
        /// </summary>
        Vector2 TopOf(int column)
        {
            return At(Columns[column].Last());
        }

        /// <summary>
        /// Writes "rank,suit," for each card, using the enum values as ints, so two cards give four
        /// numbers, each followed by a comma.
        /// </summary>
        static string Serialize(IEnumerable<Card> cards)
        {
            var text = new StringBuilder();
            foreach (var card in cards)
                text.Append((int)card.Rank).Append(',').Append((int)card.Suit).Append(',');
            return text.ToString();
        }

        /// <summary>Mini (eight columns) position: columns with their face-down counts, and the stock.</summary>
        void Arrange(List<Card>[] columns, int[] hidden, List<Card> stock, int moves = 0)
        {
            running.Open("spiderModel");
            // Mini layout, matching the eight columns written below.
            Settings.SpiderMode = SpiderGameMode.Mini;
            // Same keys as a saved game's data. UndoSize 0 starts with an empty undo history, and
            // MovesMade seeds the move count that the score depends on.
            var dict = new Dictionary<string, object>
            {
                ["deckcards"] = Serialize(stock),
                ["UndoSize"] = 0,
                ["MovesMade"] = moves,
                ["SetsRemoved"] = 0,
                ["gameInProgress"] = true,
            };
            // Columns past the given array are written empty, and hidden counts past it as 0; for
            // example, hidden { 1 } leaves only column 0's first card face down.
            for (int i = 0; i < 8; i++)
            {
                dict["stackdata" + i] = Serialize(i < columns.Length ? columns[i] : new List<Card>());
                dict["stackhidden" + i] = i < hidden.Length ? hidden[i] : 0;
            }
            // UpdateDisplayAfterLoad runs after the load, as for a restored save; the touch points
            // below are read from the cards' RenderPos.
            S.LoadSettings(dict);
            S.UpdateDisplayAfterLoad();
            running.Frames(2);
            // A dialog the screen opened on entry would take the taps, so Back closes it, then ten
            // frames pass before the first touch.
            if (S.ActiveChild != null)
                running.Phone.Back();
            running.Frames(10);
        }

        /// <summary>
        /// Spades ranked highest down to lowest; ranks 1 to 13 index names from zero. For example,
        /// (13, 2) gives KS, QS down to 2S, twelve cards with no ace.
        /// </summary>
        static List<Card> SpadesDown(int highest, int lowest)
        {
            var names = new[] { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" };
            return Enumerable.Range(lowest, highest - lowest + 1).Reverse().Select(r => C(names[r - 1] + "S")).ToList();
        }

        void NewGame(SpiderGameDifficulty difficulty, SpiderGameMode mode)
        {
            running.Open("spiderModel");
            // Entering may already show the dialog; otherwise bar index 2, New Game, opens it.
            if (!(S.ActiveChild is SpiderNewGame))
                running.AppBar(2);
            var dialog = (SpiderNewGame)S.ActiveChild;
            running.TapButton(dialog, difficulty == SpiderGameDifficulty.Beginner ? dialog.BEGINNER_BUTTON
                : difficulty == SpiderGameDifficulty.Intermediate ? dialog.INTERMEDIATE_BUTTON : dialog.EXPERT_BUTTON);
            running.TapButton(dialog, mode == SpiderGameMode.Regular ? dialog.CLASSIC_BUTTON : dialog.MINI_BUTTON);
            running.TapButton(dialog, dialog.START_BUTTON);
            // Counts are read only after the dialog has closed and the deal animation has
            // finished.
            Assert.True(running.RunUntil(() => S.ActiveChild == null && !Field<bool>("playingDealAnimation")));
        }

        [Fact]
        public void TheNewGameDialogDealsClassicAndMiniWithOneTwoOrFourSuits()
        {
            running.Open("mainMenu");
            // With no game in progress, entering Spider from the menu opens the new-game dialog,
            // which the next line waits for.
            S.GameInProgress = false;
            running.TapButton(running.Game["mainMenu"], MainMenu.SPIDER_BUTTON);
            Assert.True(running.RunUntil(() => S.Enabled && S.ActiveChild is SpiderNewGame));
            int played = Settings.SpiderClassicGamesPlayed;

            NewGame(SpiderGameDifficulty.Expert, SpiderGameMode.Regular);
            Assert.Equal(played + 1, Settings.SpiderClassicGamesPlayed);
            // Classic deals 54 cards over ten columns, 6 on each of the first four columns and 5
            // on the rest, leaving 50 of the 104 in the stock.
            Assert.Equal(new[] { 6, 6, 6, 6, 5, 5, 5, 5, 5, 5 }, Columns.Select(c => c.Count));
            Assert.Equal(50, Stock.Count);
            var all = Columns.SelectMany(c => c).Concat(Stock).ToList();
            Assert.Equal(4, all.Select(c => c.Suit).Distinct().Count());
            Assert.All(all.GroupBy(c => c), g => Assert.Equal(2, g.Count()));
            // Card n sits in column n % 10 at depth n / 10, so n = 0..51 covers depths 0 to 4 of
            // every column plus depth 5 of columns 0 and 1. The next 52 cards are depth 5 of
            // columns 2 and 3 followed by the stock, and the two sequences must differ.
            var firstDeck = Enumerable.Range(0, 52).Select(n => Columns[n % 10][n / 10]);
            var secondDeck = new[] { Columns[2][5], Columns[3][5] }.Concat(Stock);
            Assert.NotEqual(firstDeck, secondDeck);
            Assert.All(Columns, c => Assert.True(c.Last().Revealed && !c[0].Revealed));

            NewGame(SpiderGameDifficulty.Intermediate, SpiderGameMode.Mini);
            // Mini places 4 × 4 + 4 × 3 = 28 cards on eight columns and 24 in the stock, 52 in
            // all.
            Assert.Equal(new[] { 4, 4, 4, 4, 3, 3, 3, 3 }, Columns.Select(c => c.Count));
            Assert.Equal(24, Stock.Count);
            Assert.Equal(2, Columns.SelectMany(c => c).Concat(Stock).Select(c => c.Suit).Distinct().Count());

            NewGame(SpiderGameDifficulty.Beginner, SpiderGameMode.Mini);
            Assert.Single(Columns.SelectMany(c => c).Concat(Stock).Select(c => c.Suit).Distinct());
        }

        [Fact]
        public void OnlySuitedRunsMoveByTapThenTapDragAndDoubleTap()
        {
            // Column 0 is 5H face down under 7S and 6S, a suited run; column 2's 6H and 5S are of
            // different suits.
            Arrange(new[] { Pile("5H", "7S", "6S"), Pile("8S"), Pile("6H", "5S"), Pile("9D"), Pile("3S"), Pile("4S"), Pile("4H"), Pile("KD") },
                new[] { 1 }, Pile("2C", "2C", "2C", "2C", "2C", "2C", "2C", "2C"));

            // Tapping 7S picks up 7S and 6S, and tapping 8S drops them there; the 5H left alone in
            // column 0 turns face up.
            running.Tap(At(Columns[0][1]));
            running.Tap(TopOf(1));
            Assert.Equal(Pile("8S", "7S", "6S"), Columns[1]);
            Assert.True(Columns[0][0].Revealed);
            running.Frames(15);

            // Dragging from 6H would carry 6H and 5S, which are not all one suit, so nothing moves
            // and no move is counted.
            running.Drag(At(Columns[2][0]), TopOf(1));
            Assert.Equal(Pile("6H", "5S"), Columns[2]);
            running.Frames(15);

            // Dropping thirty units below column 1's top card still lands the 5H on that column.
            running.Drag(TopOf(0), TopOf(1) + new Vector2(0, 30));
            Assert.Equal(Pile("8S", "7S", "6S", "5H"), Columns[1]);
            running.Frames(15);

            // A double tap sends 3S to the 4S in column 5. The three counted moves are the tap
            // move, the 5H drag and this one.
            running.DoubleTap(TopOf(4));
            Assert.Equal(Pile("4S", "3S"), Columns[5]);
            Assert.Equal(3, S.MovesMade);
        }

        [Fact]
        public void AFullSuitedRunIsRemovedAndTheStockDealsARowUnlessAColumnIsEmpty()
        {
            // Column 0 is a face-down 9D under KS to 2S; column 1 is a face-down QD under AS.
            // Moving the ace completes a King-to-Ace run, which is removed.
            var run = SpadesDown(13, 2);
            run.Insert(0, C("9D"));
            Arrange(new[] { run, Pile("QD", "AS"), Pile("3H"), Pile("4H"), Pile("5H"), Pile("6H"), Pile("7H"), Pile("8H") },
                new[] { 1, 1 }, Pile("2C", "3C", "4C", "5C", "6C", "7C", "8C", "9C"));

            running.Tap(TopOf(1));
            running.Tap(TopOf(0));
            Assert.True(running.RunUntil(() => Columns[0].Count == 1, 120));
            Assert.True(Columns[0][0].Revealed && Columns[1][0].Revealed);
            Assert.Equal(1, S.SetsRemoved);
            // One move and one removed set: 500 - 1 + 100.
            Assert.Equal(500 - 1 + 100, S.Score);

            running.Frames(30);
            // Tapping the stock deals one card onto each of the eight columns, emptying the
            // eight-card stock; each column then holds two cards with the new top face up.
            running.Tap(At(Stock.Last()));
            Assert.Empty(Stock);
            Assert.All(Columns, c => Assert.True(c.Count == 2 && c[1].Revealed));

            // With column 1 empty, the tap deals nothing, all eight cards stay in the stock, and
            // the can't-deal animation flag is set.
            Arrange(new[] { Pile("3H"), new List<Card>(), Pile("4H") }, new int[0], Pile("2C", "3C", "4C", "5C", "6C", "7C", "8C", "9C"));
            running.Tap(At(Stock.Last()));
            Assert.Equal(8, Stock.Count);
            Assert.True(Field<bool>("ShowingCannotDeckAnimation"));
        }

        [Fact]
        public void TwelveCardsMovedOntoALoneKingCanBeUndoneAfterTheSetIsRemoved()
        {
            // QS down to AS, twelve cards, on a face-down 9D, with a lone KS in column 0.
            var run = SpadesDown(12, 1);
            run.Insert(0, C("9D"));
            Arrange(new[] { Pile("KS"), run, Pile("3H"), Pile("4H"), Pile("5H"), Pile("6H"), Pile("7H"), Pile("8H") },
                new[] { 0, 1 }, Enumerable.Repeat(C("2C"), 32).ToList());

            running.Tap(TopOf(2));
            running.Tap(TopOf(3));
            running.Frames(15);
            // Tapping QS picks up all twelve spades; dropping them on KS completes a run, and
            // removing it empties column 0.
            running.Tap(At(Columns[1][1]));
            running.Tap(TopOf(0));
            Assert.True(running.RunUntil(() => Columns[0].Count == 0, 120));
            Assert.Equal(1, S.SetsRemoved);

            // Bar index 0 is Undo. One undo restores KS, puts all 13 cards back in column 1 with
            // 9D face down, and takes back the set count.
            running.AppBar(0);
            running.Frames(5);
            Assert.Equal(Pile("KS"), Columns[0]);
            Assert.Equal(13, Columns[1].Count);
            Assert.False(Columns[1][0].Revealed);
            Assert.Equal(0, S.SetsRemoved);
        }

        [Fact]
        public void AStockDealThatCompletesTwoRunsScoresBoth()
        {
            // The stock's last two cards are both AS, and the deal puts them on the two KS-to-2S
            // columns, so one deal completes both runs.
            Arrange(new[] { SpadesDown(13, 2), SpadesDown(13, 2), Pile("3H"), Pile("4H"), Pile("5H"), Pile("6H"), Pile("7H"), Pile("8H") },
                new int[0], Pile("2C", "3C", "4C", "5C", "6C", "7C", "AS", "AS"));

            running.Tap(At(Stock.Last()));
            Assert.True(running.RunUntil(() => Columns[0].Count == 0 && Columns[1].Count == 0, 120));
            running.Frames(5);
            Assert.Equal(2, S.SetsRemoved);
            // One deal, counted as one move, scores both sets: 500 - 1 + 200.
            Assert.Equal(500 - 1 + 200, S.Score);
        }

        [Fact]
        public void UndoHintsRestartAndTheMenuDialogsWorkFromTheApplicationBar()
        {
            Arrange(new[] { Pile("5H", "7S", "6S"), Pile("8S"), Pile("9D"), Pile("10D"), Pile("JD"), Pile("QD"), Pile("2H"), Pile("KD") },
                new[] { 1 }, Pile("2C", "2C", "2C", "2C", "2C", "2C", "2C", "2C"));
            running.Tap(At(Columns[0][1]));
            running.Tap(TopOf(1));
            running.Frames(15);
            Assert.Equal(3, Columns[1].Count);

            // Undo returns the run to column 0 and turns 5H face down again.
            running.AppBar(0);
            running.Frames(5);
            Assert.Equal(Pile("5H", "7S", "6S"), Columns[0]);
            Assert.False(Columns[0][0].Revealed);

            // Bar index 1 is Hint; it marks the movable 7S and 6S by making them glow.
            running.AppBar(1);
            running.Frames(2);
            Assert.True(Columns[0][1].Glowing && Columns[0][2].Glowing);

            running.Frames(70);
            // No top card is one rank below another top card here, so the hint points at the stock
            // instead.
            Arrange(new[] { Pile("3H"), Pile("5S"), Pile("7D"), Pile("9C"), Pile("JH"), Pile("KS"), Pile("3D"), Pile("5C") },
                new int[0], Pile("2C", "2C", "2C", "2C", "2C", "2C", "2C", "2C"));
            running.AppBar(1);
            running.Frames(2);
            Assert.True(Stock.Last().Glowing);
            running.Tap(At(Stock.Last()));
            Assert.Empty(Stock);
            running.Frames(30);

            // Bar index 3 opens the restart dialog; restarting returns the eight dealt cards to
            // the stock and resets the move count.
            running.AppBar(3);
            var restart = Assert.IsType<RestartDialog>(S.ActiveChild);
            running.TapButton(restart, RestartDialog.RESTART_BUTTON);
            Assert.Equal(8, Stock.Count);
            Assert.Equal(0, S.MovesMade);

            running.OpenTheBarDialogs(S, typeof(SpiderNewGame), CurrentGame.Spider);
        }

        [Fact]
        public void WithNoMoveLeftTheDialogOffersRestartKeepTryingAndNewGame()
        {
            // The stock is empty and the only move is 7S onto 8S. After it, 5H is revealed and no
            // top card fits on another, so the no-moves dialog opens.
            Arrange(new[] { Pile("5H", "7S"), Pile("8S"), Pile("JH"), Pile("KS"), Pile("3D"), Pile("KH"), Pile("AH"), Pile("KC") },
                new[] { 1 }, new List<Card>());
            running.Tap(TopOf(0));
            running.Tap(TopOf(1));
            Assert.True(running.RunUntil(() => S.ActiveChild is NoMoreMoves, 120));

            running.TapButton(S.ActiveChild, NoMoreMoves.RESTART_BUTTON);
            running.Frames(2);
            Assert.Null(S.ActiveChild);
            Assert.Equal(Pile("5H", "7S"), Columns[0]);
            Assert.Equal(0, S.MovesMade);

            running.Tap(TopOf(0));
            running.Tap(TopOf(1));
            Assert.True(running.RunUntil(() => S.ActiveChild is NoMoreMoves, 120));
            // Keep Trying closes the dialog, and it stays closed through the next 90 frames.
            running.TapButton(S.ActiveChild, NoMoreMoves.KEEP_TRYING_BUTTON);
            Assert.Null(S.ActiveChild);
            running.Frames(90);
            Assert.Null(S.ActiveChild);

            // After an undo the dialog does not reopen within 80 frames; repeating the move brings
            // it back.
            running.AppBar(0);
            Assert.False(running.RunUntil(() => S.ActiveChild is NoMoreMoves, 80));
            running.Tap(TopOf(0));
            running.Tap(TopOf(1));
            Assert.True(running.RunUntil(() => S.ActiveChild is NoMoreMoves, 120));
            int played = Settings.SpiderMiniGamesPlayed;
            // New Game from the dialog counts a Mini game played and deals a fresh 24-card stock.
            running.TapButton(S.ActiveChild, NoMoreMoves.NEW_GAME_BUTTON);
            Assert.Equal(played + 1, Settings.SpiderMiniGamesPlayed);
            Assert.Equal(24, Stock.Count);
        }

        [Fact]
        public void AWonGameScoresIsCountedAndTheSpiderPlaysThenTheDialogOpens()
        {
            Settings.SpiderDifficulty = SpiderGameDifficulty.Intermediate;
            // Zeroed so the score of this win becomes the new intermediate high score.
            Settings.IntermediateHighScore = 0;
            int won = Settings.SpiderMiniGamesWon;
            // Twenty moves are seeded and one more is made below, so the score is 500 - 21 + 100.
            Arrange(new[] { SpadesDown(13, 2), Pile("AS") }, new int[0], new List<Card>(), moves: 20);

            // AS onto column 0 completes the only run on the table, which wins the game.
            running.Tap(TopOf(1));
            running.Tap(TopOf(0));
            Assert.True(running.RunUntil(() => S.GameWon, 120));
            running.Frames(2);
            // The spider animation plays first; up to 900 frames are allowed before the new-game
            // dialog opens.
            Assert.True(Field<bool>("AnimatingSpider"));
            Assert.Equal(won + 1, Settings.SpiderMiniGamesWon);
            Assert.Equal(500 - 21 + 100, Settings.IntermediateHighScore);
            Assert.True(running.RunUntil(() => S.ActiveChild is SpiderNewGame, 900));
        }

        [Fact]
        public void AGameIsSavedOnClosingAndComesBackWithItsUndoHistory()
        {
            NewGame(SpiderGameDifficulty.Beginner, SpiderGameMode.Mini);
            // One stock deal takes the stock from 24 to 16 and leaves a step that Undo can take
            // back.
            running.Tap(At(Stock.Last()));
            running.Frames(40);
            var columns = Columns.Select(c => c.ToList()).ToArray();

            // Deactivating saves the game. The undo that follows changes the table, so the reload
            // must bring back the saved state, and the later undo shows that the undo history was
            // saved too.
            running.Game.OnDeactivated(this, EventArgs.Empty);
            running.AppBar(0);
            AppSettingsManager.LoadSettings();
            Assert.Equal(CurrentGame.Spider, Settings.CurrentGame);
            // Loaded the same way Arrange loads its own dictionary.
            S.LoadSettings(Settings.CurrentGameData);
            S.UpdateDisplayAfterLoad();
            running.Frames(5);

            Assert.Equal(columns, Columns.Select(c => c.ToList()).ToArray());
            Assert.Equal(16, Stock.Count);
            running.AppBar(0);
            running.Frames(5);
            Assert.Equal(24, Stock.Count);
        }

        [Fact]
        public void LeavingWhileAHintGlowsAndComingBackShowsTheGame()
        {
            Arrange(new[] { Pile("5H", "7S", "6S"), Pile("8S"), Pile("9D"), Pile("10D"), Pile("JD"), Pile("QD"), Pile("2H"), Pile("KD") },
                new[] { 1 }, Pile("2C", "2C", "2C", "2C", "2C", "2C", "2C", "2C"));
            // The hint is left glowing when Back leaves the screen; on return the screen must be
            // visible again.
            running.AppBar(1);
            running.Frames(2);
            running.Phone.Back();
            Assert.True(running.RunUntil(() => running.Game["mainMenu"].Enabled && !running.Game.IsTransitioning));
            running.Open("spiderModel");
            Assert.True(S.Visible);
        }

        [Fact]
        public void TurningThePhoneLaysTheTableOutAgain()
        {
            NewGame(SpiderGameDifficulty.Beginner, SpiderGameMode.Mini);
            // Column 7's first card is checked by its x before turning and by its width and x
            // after one turn. The two further turns end in the same orientation as after the
            // first, where the Regular deal's last column is checked by its right edge.
            Assert.Equal(5 + 7 * 59, Columns[7][0].RenderPos.X);
            running.Phone.Turn();
            running.Frames(30);
            Assert.Equal(62, Columns[7][0].CardWidth);
            Assert.Equal(25 + 7 * 87, Columns[7][0].RenderPos.X);
            running.Phone.Turn();
            running.Phone.Turn();
            running.Frames(30);
            NewGame(SpiderGameDifficulty.Beginner, SpiderGameMode.Regular);
            Assert.Equal(4 + 9 * 47 + 43, Columns[9][0].RenderPos.X + Columns[9][0].CardWidth);
        }
    }
}
