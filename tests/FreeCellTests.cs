/*
 * Plays FreeCell on the screen inside the running program through taps, drags, double taps and
 * application-bar presses, then reads the screen's piles back by field name to check the result. A
 * position comes from one of two places: Arrange feeds serialized piles to LoadSettings, the path
 * a saved game takes, and StartGame deals a numbered game through the new-game dialog. Cell,
 * Foundation and Top turn pile indices into portrait screen points with fixed layout arithmetic.
 * Every class in the "app" collection shares one running program, so each test first opens the
 * screen and builds the state it needs. Tests run frames between moves so that a card's animation
 * ends before the next input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Salad;
using SolitaireCollection;
using Xunit;
using static Tests.Cards;

namespace Tests
{
    /// <summary>
    /// FreeCell in the running program (portrait: free cells and foundations along the top, 59
    /// apart from x 5; columns from y 116, cards 54x83).
    /// </summary>
    [Collection("app")]
    public class FreeCellTests
    {
        /// <summary>
        /// The running program is shared through the xUnit "app" collection fixture, so state left
        /// by one test is still there for the next.
        /// </summary>
        readonly RunningApp running;

        public FreeCellTests(RunningApp running)
        {
            this.running = running;
        }

        /// <summary>
        /// Looked up on every access rather than kept, so it always gives the screen registered
        /// under "freeCellModel" at the moment of the call.
        /// </summary>
        FreeCellModelUI F { get { return running.Screen<FreeCellModelUI>("freeCellModel"); } }
        AppSettings Settings { get { return AppSettingsManager.AppSettings; } }

        /// <summary>
        /// Reads a member of the screen by its name; the piles below depend on the screen keeping
        /// these member names.
        /// </summary>
        V Field<V>(string name)
        {
            return RunningApp.Field<V>(F, name);
        }

        List<Card>[] Columns { get { return Field<List<Card>[]>("stacks"); } }
        List<Card>[] Foundations { get { return Field<List<Card>[]>("holes"); } }
        Card[] Cells { get { return Field<Card[]>("freecells"); } }

        /// <summary>
        /// Gives the centre of top-row slot i: left edge 5 + 59i plus half of a 54-wide card, at y
        /// 40 inside the 83-high card. Cell(2) is (150, 40).
        /// </summary>
        static Vector2 Cell(int i)
        {
            return new Vector2(5 + 59 * i + 27, 40);
        }

        /// <summary>
        /// Foundations sit in the same top row after the four free cells, so foundation 0 is slot
        /// 4: Cell(4) = (268, 40).
        /// </summary>
        static Vector2 Foundation(int i)
        {
            return Cell(i + 4);
        }

        /// <summary>
        /// Gives a point on column i's last card: each card is drawn 25 below the one before it,
        /// and the point is 40 into that card. For three cards in column 1 this is (91, 206). For
        /// an empty column, Count - 1 is -1 and y is 131, which still falls inside the empty slot
        /// that starts at 116.
        /// </summary>
        static Vector2 Top(List<Card> column, int i)
        {
            return new Vector2(5 + 59 * i + 27, 116 + 25 * (column.Count - 1) + 40);
        }

        /// <summary>
        /// Writes the text form that LoadSettings reads: the pile count, then for each pile its
        /// card count followed by each card's rank and suit as integers, with '|' after every
        /// value. An empty pile and then a pile holding one card give "2|0|rank|suit|".
        /// </summary>
        static string Serialize(List<Card>[] piles)
        {
            var text = new StringBuilder().Append(piles.Length).Append('|');
            foreach (var pile in piles)
            {
                text.Append(pile.Count).Append('|');
                foreach (var card in pile)
                    text.Append((int)card.Rank).Append('|').Append((int)card.Suit).Append('|');
            }
            return text.ToString();
        }

        /// <summary>
        /// Pads the piles to exactly count by adding new empty lists, so a test can name only the
        /// leading piles. Any pile past count is dropped. Fill([a, b], 8) gives a, b and six empty
        /// lists.
        /// </summary>
        static List<Card>[] Fill(List<Card>[] piles, int count)
        {
            return Enumerable.Range(0, count).Select(i => i < piles.Length ? piles[i] : new List<Card>()).ToArray();
        }

        /// <summary>Lays out a position the way a saved game is restored.</summary>
        void Arrange(List<Card>[] columns, List<Card>[] foundations, Card[] cells, bool pauseAutoMove = true)
        {
            // The screen is opened first so that F resolves to the screen that is showing before
            // the settings are loaded into it.
            running.Open("freeCellModel");
            // Free cells go in as a list of four, with null in each empty slot. A BackStackCount
            // of 0 loads an empty undo history. PauseAutoMove is true unless a test passes false,
            // and OnlySafeCardsGoToTheFoundationsByThemselves passes false to watch cards go home
            // on their own.
            F.LoadSettings(new Dictionary<string, object>
            {
                ["stacks"] = Serialize(Fill(columns, 8)),
                ["holes"] = Serialize(Fill(foundations, 4)),
                ["freecells"] = Enumerable.Range(0, 4).Select(i => i < cells.Length ? cells[i] : null).ToList(),
                ["PauseAutoMove"] = pauseAutoMove,
                ["GameNum"] = 1,
                ["GameInProgress"] = true,
                ["BackStackCount"] = 0,
            });
            running.Frames(2);
            // Any child dialog shown over the board after loading is closed with the phone's Back
            // button so that taps reach the table.
            if (F.ActiveChild != null)
                running.Phone.Back();
            running.Frames(10);
        }

        void StartGame(int number)
        {
            running.Open("freeCellModel");
            // Reuses the new-game dialog if it is already up; otherwise application-bar button 2
            // opens it.
            if (!(F.ActiveChild is FreeCellNewGame))
                running.AppBar(2);
            var dialog = (FreeCellNewGame)F.ActiveChild;
            // Custom is chosen before the number is set so that the typed number is the one dealt.
            running.TapButton(dialog, dialog.CUSTOM_BUTTON);
            dialog.GameNumber = number;
            running.TapButton(dialog, dialog.START_BUTTON);
            // Waits until the dialog has closed and the deal animation flag has cleared, so the
            // columns hold their final cards.
            Assert.True(running.RunUntil(() => F.ActiveChild == null && !Field<bool>("playDealAnim")));
        }

        void TypeGameNumber(FreeCellNewGame dialog, string line)
        {
            // The line is given as Console input for the number prompt. The test then waits, with
            // a limit of 100, until Guide is hidden, and runs one more frame so the dialog can
            // take the result.
            Console.SetIn(new StringReader(line));
            running.TapButton(dialog, dialog.NUMBER_BUTTON);
            Assert.True(running.RunUntil(() => !Guide.IsVisible, 100));
            running.Frames(1);
        }

        [Fact]
        public void TheNewGameDialogDealsEasyHardAndTypedGameNumbers()
        {
            running.Open("mainMenu");
            // With no game in progress, the main-menu button is expected to open the new-game
            // dialog instead of resuming a game.
            F.GameInProgress = false;
            running.TapButton(running.Game["mainMenu"], MainMenu.FREE_CELL_BUTTON);
            Assert.True(running.RunUntil(() => F.Enabled && F.ActiveChild is FreeCellNewGame));
            var dialog = (FreeCellNewGame)F.ActiveChild;

            running.TapButton(dialog, dialog.EASY_BUTTON);
            Assert.Contains(dialog.GameNumber, FreeCellLevelData.EASY_LEVELS);
            running.TapButton(dialog, dialog.HARD_BUTTON);
            Assert.Contains(dialog.GameNumber, FreeCellLevelData.HARD_LEVELS);
            running.TapButton(dialog, dialog.CUSTOM_BUTTON);
            Assert.Equal(FreeCellDifficulty.Custom, dialog.CurrentDifficulty);

            // "1\n" sets game 1. An empty line, a line that is not a number and no input at all
            // must each leave game 1 in place.
            TypeGameNumber(dialog, "1\n");
            Assert.Equal(1, dialog.GameNumber);
            TypeGameNumber(dialog, "\n");
            TypeGameNumber(dialog, "next\n");
            TypeGameNumber(dialog, "");
            Assert.Equal(1, dialog.GameNumber);

            // The played counter is read before Start so the test can check that it goes up by
            // exactly one.
            int played = Settings.FreeCellGamesPlayed;
            running.TapButton(dialog, dialog.START_BUTTON);
            Assert.True(running.RunUntil(() => F.ActiveChild == null && !Field<bool>("playDealAnim")));
            Assert.Equal(played + 1, Settings.FreeCellGamesPlayed);
            Assert.Equal(1, F.GameNum);
            // Game 1 deals 7+7+7+7+6+6+6+6 = 52 cards, and the next two asserts fix each column's
            // first card and check that no card appears twice.
            Assert.Equal(new[] { 7, 7, 7, 7, 6, 6, 6, 6 }, Columns.Select(c => c.Count));
            Assert.Equal(Pile("JD", "2D", "9H", "JC", "5D", "7H", "7C", "5H"), Columns.Select(c => c[0]));
            Assert.Equal(52, Columns.SelectMany(c => c).Distinct().Count());
        }

        [Fact]
        public void CardsMoveToFreeCellsFoundationsAndColumnsByTapDragAndDoubleTap()
        {
            // Column 6 has AC on top, so a double tap sends it to foundation 0. Column 0's 8H is
            // then parked in cell 0, its 9S goes onto 10D, and the 8H is dragged from the cell
            // onto that 9S.
            Arrange(new[] { Pile("9S", "8H"), Pile("10D"), Pile("KC"), Pile("QD", "5C"), new List<Card>(), Pile("7S"), Pile("4H", "AC"), Pile("6C") },
                new List<Card>[0], new Card[0]);

            running.DoubleTap(Top(Columns[6], 6));
            Assert.Equal(Pile("AC"), Foundations[0]);
            running.Frames(10);

            running.Tap(Top(Columns[0], 0));
            running.Tap(Cell(0));
            Assert.Equal(C("8H"), Cells[0]);
            running.Frames(10);

            running.Tap(Top(Columns[0], 0));
            running.Tap(Top(Columns[1], 1));
            Assert.Equal(Pile("10D", "9S"), Columns[1]);
            running.Frames(10);

            // The drop point is 20 left of and 20 below the top card's point, still on column 1,
            // so the drop does not have to hit the exact point.
            running.Drag(Cell(0), Top(Columns[1], 1) + new Vector2(-20, 20));
            Assert.Equal(Pile("10D", "9S", "8H"), Columns[1]);
            Assert.Null(Cells[0]);
            running.Frames(10);

            // Column 0 is empty by now, and the 5C is expected to go there rather than to column
            // 4, which was empty from the start.
            running.DoubleTap(Top(Columns[3], 3));
            Assert.Equal(Pile("5C"), Columns[0]);
        }

        [Fact]
        public void ARunMovesOnlyAsFarAsFreeCellsAndEmptyColumnsAllow()
        {
            // Three free cells are full and one is empty, and column 3 is the only empty column,
            // so how far a run can move is tested at its limit.
            Arrange(new[] { Pile("10D", "9S", "8H"), Pile("KC"), Pile("QD"), new List<Card>(), Pile("5C"), Pile("6C"), Pile("JS"), Pile("7C") },
                new List<Card>[0], new[] { C("2D"), C("3D"), C("4D") });

            // y 126 touches the 10D at the bottom of the three-card run. The test expects that all
            // three cards cannot move into the empty column while only one cell is free, and that
            // the stack-error flag is set.
            running.Drag(new Vector2(5 + 27, 116 + 10), Top(Columns[3], 3));
            Assert.Equal(3, Columns[0].Count);
            Assert.True(Field<bool>("displayingStackError"));

            // y 116 + 25 + 10 touches the second card, so only 9S and 8H move, and that two-card
            // run is expected to fit.
            running.Drag(new Vector2(5 + 27, 116 + 25 + 10), Top(Columns[3], 3));
            Assert.Equal(Pile("9S", "8H"), Columns[3]);
            running.Frames(10);

            running.Drag(new Vector2(5 + 27, 116 + 10), Top(Columns[6], 6));
            Assert.Equal(Pile("JS", "10D"), Columns[6]);
            running.Frames(10);
            // x 5 + 59 * 3 + 27 is column 3. This move puts 9S-8H back on top of 10D and leaves
            // column 3 empty again.
            running.Drag(new Vector2(5 + 59 * 3 + 27, 116 + 10), Top(Columns[6], 6));
            Assert.Equal(Pile("JS", "10D", "9S", "8H"), Columns[6]);
            running.Frames(10);

            // This time the same three-card run goes to empty column 0 while column 3 is empty
            // too, and the move is expected to succeed.
            running.Drag(new Vector2(5 + 59 * 6 + 27, 116 + 25 + 10), Top(Columns[0], 0));
            Assert.Equal(Pile("10D", "9S", "8H"), Columns[0]);
        }

        [Fact]
        public void OnlySafeCardsGoToTheFoundationsByThemselves()
        {
            // Automatic moves are on. Hearts, spades and diamonds each have cards on the
            // foundations, and clubs has none.
            Arrange(new[] { Pile("3S", "2H"), Pile("KC"), Pile("QD"), Pile("5C"), Pile("6C"), Pile("7C"), Pile("8C"), Pile("9C") },
                new[] { Pile("AH"), Pile("AS", "2S"), Pile("AD") }, new Card[0], pauseAutoMove: false);
            running.Frames(5);
            // 2H is expected to go home by itself, while 3S stays in its column and the spade
            // foundation keeps its two cards.
            Assert.Equal(Pile("AH", "2H"), Foundations[0]);
            Assert.Equal(Pile("3S"), Columns[0]);
            Assert.Equal(2, Foundations[1].Count);
        }

        [Fact]
        public void UndoHintRestartAndTheMenuDialogsWorkFromTheApplicationBar()
        {
            StartGame(1);
            // Each column is copied so that the restart further down can be compared with the
            // deal.
            var dealt = Columns.Select(c => c.ToList()).ToArray();
            running.Tap(Top(Columns[0], 0));
            running.Tap(Cell(0));
            Assert.NotNull(Cells[0]);
            running.Frames(10);

            // Bar button 0 undoes the move to the free cell.
            running.AppBar(0);
            Assert.Null(Cells[0]);

            // Bar button 1 asks for a hint, and after two frames at least one card must glow.
            running.AppBar(1);
            running.Frames(2);
            Assert.True(F.showHint);
            Assert.Contains(Field<List<Card>>("allCards"), c => c.Glowing);

            running.Tap(Top(Columns[0], 0));
            running.Tap(Cell(1));
            running.Frames(10);
            // A second move is made before restarting (bar button 3) so the restart has something
            // to undo: the columns must match the deal and every free cell must be empty.
            running.AppBar(3);
            var restart = Assert.IsType<RestartDialog>(F.ActiveChild);
            running.TapButton(restart, RestartDialog.RESTART_BUTTON);
            Assert.Null(F.ActiveChild);
            Assert.Equal(dealt, Columns.Select(c => c.ToList()).ToArray());
            Assert.All(Cells, Assert.Null);

            running.OpenTheBarDialogs(F, typeof(FreeCellNewGame), CurrentGame.FreeCell);
        }

        [Fact]
        public void AHintFromAFreeCellToAnEmptyColumnLightsTheCellCard()
        {
            // Every column is empty and all four cells hold cards, so the only moves left go from
            // a cell to a column, and the hint must light the card in cell 0.
            Arrange(new List<Card>[0], new List<Card>[0], new[] { C("5H"), C("6D"), C("7C"), C("8S") });
            running.AppBar(1);
            running.Frames(2);
            Assert.True(F.showHint);
            Assert.True(Cells[0].Glowing);
        }

        [Fact]
        public void AWonGameIsCountedAndAnimatedThenTheDialogOpens()
        {
            int won = Settings.FreeCellGamesWon;
            // Run('H', 12) holds AH to QH, so KH in column 0 is the only card not home. With
            // automatic moves on, it goes up without any input and wins the game.
            Arrange(new[] { Pile("KH") }, new[] { Run('C', 13), Run('D', 13), Run('H', 12), Run('S', 13) }, new Card[0], pauseAutoMove: false);
            Assert.True(running.RunUntil(() => F.GameWon, 30));
            // The win is taken to be animating once any card has moved left of x 150; the dialog
            // may take up to 900 to open after that.
            Assert.True(running.RunUntil(() => Field<List<Card>>("allCards").Any(c => c.RenderPos.X < 150), 60));
            Assert.Equal(won + 1, Settings.FreeCellGamesWon);
            Assert.True(running.RunUntil(() => F.ActiveChild is FreeCellNewGame, 900));
            Assert.False(F.GameInProgress);
        }

        [Fact]
        public void AGameWithEmptyFreeCellsIsSavedOnClosingAndComesBack()
        {
            StartGame(617);
            // Only cell 2 gets a card, so the reload must put back the empty cells on either side
            // of it as nulls.
            running.Tap(Top(Columns[5], 5));
            running.Tap(Cell(2));
            Card parked = Cells[2];
            Assert.NotNull(parked);
            running.Frames(10);
            var columns = Columns.Select(c => c.ToList()).ToArray();
            int history = Field<System.Collections.ICollection>("backStack").Count;

            // Deactivating saves the game. The undo that follows changes the screen after the
            // save, so the reload has to restore the saved position and not just keep what is
            // showing.
            running.Game.OnDeactivated(this, EventArgs.Empty);
            running.AppBar(0);
            AppSettingsManager.LoadSettings();
            Assert.Equal(CurrentGame.FreeCell, Settings.CurrentGame);
            F.LoadSettings(Settings.CurrentGameData);
            running.Frames(5);

            // Slot positions must survive the save, with nulls around the parked card.
            Assert.Equal(new[] { null, null, parked, null }, Cells);
            Assert.Equal(columns, Columns.Select(c => c.ToList()).ToArray());
            Assert.Equal(history, Field<System.Collections.ICollection>("backStack").Count);
        }

        [Fact]
        public void TurningThePhoneLaysTheTableOutAgain()
        {
            StartGame(1);
            // One turn gives the landscape layout: cards 62 wide, and column 7 at x 25 + 87 * 7 =
            // 634.
            running.Phone.Turn();
            running.Frames(30);
            Assert.Equal(62, Columns[7][0].CardWidth);
            Assert.Equal(25 + 87 * 7, Columns[7][0].RenderPos.X);
            // Two more turns bring back the portrait layout, with column 7 at 5 + 59 * 7 = 418.
            running.Phone.Turn();
            running.Phone.Turn();
            running.Frames(30);
            Assert.Equal(5 + 59 * 7, Columns[7][0].RenderPos.X);
        }
    }
}
