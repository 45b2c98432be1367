/*
 * Drives TriPeaks in the shared running program with taps, drags, application-bar buttons and
 * phone turns, then checks the model's rows, waste, stock, scores and settings. Tests read that
 * state by field name through Rows, Waste, Stock and Field. Arrange builds a known board by
 * serializing rows and piles into the same dictionary a saved game is restored from. NewGame
 * instead deals through the new-game dialog. Because the program is shared, counters such as games
 * played are read before acting and compared relative to that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Salad;
using SolitaireCollection;
using Xunit;
using static Tests.Cards;

namespace Tests
{
    /// <summary>TriPeaks in the running program; positions are laid out as a saved game is restored.</summary>
    [Collection("app")]
    public class TriPeaksTests
    {
        readonly RunningApp running;

        public TriPeaksTests(RunningApp running)
        {
            this.running = running;
        }

        /// <summary>
        /// The TriPeaks screen is looked up by name on each access, so every read goes to the live
        /// screen.
        /// </summary>
        TriPeaksModelUI T { get { return running.Screen<TriPeaksModelUI>("triPeaksModel"); } }
        AppSettings Settings { get { return AppSettingsManager.AppSettings; } }
        /// <summary>
        /// Screen points used as tap and drag targets: Deck turns the next stock card onto the
        /// waste, and Pile is the waste's top card.
        /// </summary>
        static readonly Vector2 Deck = new Vector2(160, 500);
        static readonly Vector2 Pile = new Vector2(280, 500);

        /// <summary>
        /// Rows, Waste and Stock below read the model's state under the same names Arrange uses as
        /// save keys.
        /// </summary>
        V Field<V>(string name)
        {
            return RunningApp.Field<V>(T, name);
        }

        Card[][] Rows { get { return Field<Card[][]>("row"); } }
        List<Card> Waste { get { return Field<List<Card>>("dealtPile"); } }
        List<Card> Stock { get { return Field<List<Card>>("deckPile"); } }

        /// <summary>A card of the three top rows is hit near its top, a bottom-row card near its foot.</summary>
        Vector2 At(int row, int index)
        {
            // The 30-pixel x offset lands inside the card. An upper-row card is overlapped lower
            // down by the row beneath it, and a bottom-row card's top lies over the row above, so
            // the bottom row is hit near its foot.
            Card card = Rows[row][index];
            return card.RenderPos + new Vector2(30, row == 3 ? 80 : 20);
        }

        static string Serialize(IList<Card> cards)
        {
            // Writes the count, then each card's rank and suit as integers, with every value
            // followed by a dot. A two-card list gives "2." followed by two rank-dot-suit-dot
            // groups.
            var text = new StringBuilder().Append(cards.Count).Append('.');
            foreach (var card in cards)
                text.Append((int)card.Rank).Append('.').Append((int)card.Suit).Append('.');
            return text.ToString();
        }

        static string Serialize(Card[][] rows)
        {
            // Writes the row count, then each row's length followed by its slots, with an empty
            // slot written as "null.".
            var text = new StringBuilder().Append(rows.Length).Append('.');
            foreach (var row in rows)
            {
                text.Append(row.Length).Append('.');
                foreach (var card in row)
                    text.Append(card == null ? "null." : (int)card.Rank + "." + (int)card.Suit + ".");
            }
            return text.ToString();
        }

        /// <summary>
        /// Rows given from the top (3, 6, 9 and 10 slots; null is an empty slot), the waste with its
        /// top card first, and the stock with its next card first.
        /// </summary>
        void Arrange(Card[][] rows, List<Card> waste, List<Card> stock)
        {
            // Opening the screen first makes it the current screen before its state is replaced.
            // Scores, bonuses and the run length start at zero, and the timer starts off.
            running.Open("triPeaksModel");
            T.LoadSettings(new Dictionary<string, object>
            {
                ["row"] = Serialize(rows),
                ["dealtPile"] = Serialize(waste),
                ["deckPile"] = Serialize(stock),
                ["score"] = 0,
                ["cardbonus"] = 0,
                ["timebonus"] = 0,
                ["seqlen"] = 0,
                ["elapsedTimeTicks"] = 0L,
                ["keepingTime"] = false,
                ["GameInProgress"] = true,
                ["MaxLongestString"] = 0,
                ["BackStackCount"] = 0,
            });
            // Lays the loaded cards out, so RenderPos is valid for At.
            T.UpdateDisplayAfterLoad();
            running.Frames(2);
            // Presses Back when a child screen is open over the board, so that later taps reach
            // the cards.
            if (T.ActiveChild != null)
                running.Phone.Back();
            running.Frames(10);
        }

        /// <summary>Rows with only the given bottom-row and top-row cards; the rest of the slots are empty.</summary>
        static Card[][] Layout(string[] bottom, string[] peaks = null, string[] third = null)
        {
            // A slot is empty when names is null, is shorter than the row, or holds null there.
            // Layout(new[] { "KS" }) gives one card in bottom slot 0 and 27 empty slots.
            Card[] Row(int length, string[] names) =>
                Enumerable.Range(0, length).Select(i => names != null && i < names.Length && names[i] != null ? C(names[i]) : null).ToArray();
            return new[] { Row(3, peaks), Row(6, null), Row(9, third), Row(10, bottom) };
        }

        void NewGame()
        {
            // Application-bar button 2 opens the new-game dialog when it is not already showing.
            running.Open("triPeaksModel");
            if (!(T.ActiveChild is TripeaksNewGame))
                running.AppBar(2);
            var dialog = (TripeaksNewGame)T.ActiveChild;
            running.TapButton(dialog, dialog.START_BUTTON);
            // Waits until the dialog is closed and the deal animation flag has cleared, then gives
            // the board frames to settle.
            Assert.True(running.RunUntil(() => T.ActiveChild == null && !Field<bool>("playDealAnim")));
            running.Frames(10);
        }

        [Fact]
        public void TheNewGameDialogDealsThreePeaksOrGoesBackToTheMenu()
        {
            running.Open("mainMenu");
            // With no game in progress, the TriPeaks button opens the new-game dialog; its
            // main-menu button must bring the menu back.
            T.GameInProgress = false;
            running.TapButton(running.Game["mainMenu"], MainMenu.TRIPEAKS_BUTTON);
            Assert.True(running.RunUntil(() => T.Enabled && T.ActiveChild is TripeaksNewGame));
            var dialog = (TripeaksNewGame)T.ActiveChild;
            running.TapButton(dialog, dialog.MAIN_MENU_BUTTON);
            Assert.True(running.RunUntil(() => running.Game["mainMenu"].Enabled && !running.Game.IsTransitioning));

            int played = Settings.TriPeaksGamesPlayed;
            NewGame();
            Assert.Equal(played + 1, Settings.TriPeaksGamesPlayed);
            // A full deal is 28 tableau cards, 1 waste card and 23 stock cards, making 52 distinct
            // cards. Only the bottom row is face up, and the timer is not yet running.
            Assert.Equal(new[] { 3, 6, 9, 10 }, Rows.Select(r => r.Count(c => c != null)));
            Assert.Single(Waste);
            Assert.Equal(23, Stock.Count);
            Assert.Equal(52, Rows.SelectMany(r => r).Concat(Waste).Concat(Stock).Distinct().Count());
            Assert.All(Rows[3], c => Assert.True(c.Revealed));
            Assert.All(Rows.Take(3).SelectMany(r => r), c => Assert.False(c.Revealed));
            Assert.False(Field<bool>("keepingTime"));
        }

        [Fact]
        public void CardsOneRankAwayGoToThePileByTapDragOrTapThenPileAndTheDeckTurnsItsNextCard()
        {
            // Waste top 7H; 8S, 9D and 10C follow it in order. KH never fits, and the stock turns
            // AS, then 2C.
            Arrange(Layout(new[] { "8S", "9D", "10C", "KH", "6H", "QS" }), Pile("7H"), Pile("AS", "2C"));

            running.Tap(At(3, 0));
            Assert.Null(Rows[3][0]);
            Assert.Equal(C("8S"), Waste[0]);
            running.Frames(15);

            running.Drag(At(3, 1), Pile);
            Assert.Null(Rows[3][1]);
            Assert.Equal(C("9D"), Waste[0]);
            running.Frames(15);

            // A drag that ends away from the pile leaves 10C in its slot. The following tap on the
            // pile then plays it onto 9D.
            running.Drag(At(3, 2), At(3, 2) + new Vector2(200, 0));
            Assert.NotNull(Rows[3][2]);
            running.Frames(15);
            running.Tap(Pile);
            Assert.Equal(C("10C"), Waste[0]);
            running.Frames(15);

            running.Tap(At(3, 3));
            Assert.NotNull(Rows[3][3]);
            // KH stays put on 10C, on AS and on 2C.
            running.Tap(Deck);
            Assert.Equal(C("AS"), Waste[0]);
            Assert.Equal(Pile("2C"), Stock);
            running.Frames(15);
            running.Tap(At(3, 3));
            Assert.NotNull(Rows[3][3]);
            running.Tap(Deck);
            running.Frames(15);
            running.Tap(At(3, 3));
            Assert.NotNull(Rows[3][3]);
        }

        [Fact]
        public void ACardIsFreeOnceBothCardsOverItAreGoneAndRunsAndPeaksScore()
        {
            // The third-row 3C lies under bottom cards 0 and 1. Rows 1 and 2 are otherwise empty,
            // so the three peak 2s are free once the waste allows them.
            Arrange(Layout(new[] { "8S", "9D", "10C", "JH", "QS", "KH", "QD", "JC", "10H", "9S" }, new[] { "2H", "2S", "2D" }, new[] { "3C" }),
                Pile("7H"), Pile("4C", "AH", "3D", "AS", "3H"));
            Assert.False(Rows[2][0].Revealed);

            running.Tap(At(3, 0));
            // Within one run the expected scores are 15, 120 and 405, which is 15 times the cube
            // of the card's place in the run. That gives 540 after three cards.
            Assert.Equal(15, T.BaseScore);
            running.Frames(5);
            Assert.False(Rows[2][0].Revealed);
            // Hit near its top, where it lies over the covered card above it.
            running.Tap(Rows[3][1].RenderPos + new Vector2(30, 10));
            Assert.Equal(15 + 120, T.BaseScore);
            running.Frames(5);
            Assert.True(Rows[2][0].Revealed);
            running.Tap(At(3, 2));
            Assert.Equal(15 + 120 + 405, T.BaseScore);

            // Turning 4C starts the timer and begins a new run, so playing 3C onto it scores 15
            // again.
            running.Tap(Deck);
            Assert.True(Field<bool>("keepingTime"));
            running.Tap(At(2, 0));
            Assert.Null(Rows[2][0]);
            Assert.Equal(540 + 15, T.BaseScore);

            // Each peak scores 15 plus a peak bonus of 1500, 6000 and 13500, which is 1500 times
            // the square of how many peaks have been cleared. Deck turns put AH, 3D and AS under
            // 2H, 2S and 2D.
            running.Tap(Deck);
            running.Tap(At(0, 0));
            Assert.Equal(555 + 15 + 1500, T.BaseScore);
            running.Tap(Deck);
            running.Tap(At(0, 1));
            Assert.Equal(2070 + 15 + 6000, T.BaseScore);
            running.Tap(Deck);
            running.Tap(At(0, 2));
            Assert.Equal(8085 + 15 + 13500, T.BaseScore);
        }

        bool CanPlay(int row, int index)
        {
            // Calls the model's non-public CanRemoveCard(row, index) through reflection, asking
            // about playability without moving anything.
            return (bool)typeof(TriPeaksModel).GetMethod("CanRemoveCard", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(T, new object[] { row, index });
        }

        [Fact]
        public void OnlyCardsOneRankAwayArePlayableAndKingAndAceDoNotWrap()
        {
            // With KH on the waste, only QD is one rank away. AS would need a wrap, KC is the same
            // rank, and JH is two ranks away.
            Arrange(Layout(new[] { "AS", "QD", "KC", "JH", "2D" }), Pile("KH"), Pile("5C"));
            Assert.False(CanPlay(3, 0));
            Assert.True(CanPlay(3, 1));
            Assert.False(CanPlay(3, 2));
            Assert.False(CanPlay(3, 3));

            // With AH on the waste, 2D plays, while KS would need a wrap.
            Arrange(Layout(new[] { "2D", "KS" }), Pile("AH"), Pile("5C"));
            Assert.True(CanPlay(3, 0));
            Assert.False(CanPlay(3, 1));
        }

        [Fact]
        public void UndoHintRestartAndTheMenuDialogsWorkFromTheApplicationBar()
        {
            NewGame();
            // Snapshots the dealt waste so that the restarted game can be compared against it.
            var waste = Waste.ToList();
            running.Tap(Deck);
            running.Tap(Deck);
            running.Frames(10);
            Assert.Equal(21, Stock.Count);

            // Button 0 undoes one deck turn, and button 1 makes a card glow as a hint.
            running.AppBar(0);
            Assert.Equal(22, Stock.Count);

            running.AppBar(1);
            running.Frames(2);
            Assert.True(T.ShowingHint);
            Assert.Contains(Rows.SelectMany(r => r).Concat(Stock), c => c != null && c.Glowing);

            running.AppBar(3);
            // Restarting brings back the same deal: a full stock, the same waste and zero elapsed
            // time.
            var restart = Assert.IsType<RestartDialog>(T.ActiveChild);
            running.TapButton(restart, RestartDialog.RESTART_BUTTON);
            Assert.Equal(23, Stock.Count);
            Assert.Equal(waste, Waste);
            Assert.Equal(TimeSpan.Zero, T.ElapsedTime);

            running.OpenTheBarDialogs(T, typeof(TripeaksNewGame), CurrentGame.TriPeaks);
        }

        [Fact]
        public void WithNoMoveLeftTheNewGameButtonDeals()
        {
            // KS does not fit 5H and the stock is empty, so no move is left and the new-game popup
            // shows.
            Arrange(Layout(new[] { "KS" }), Pile("5H"), new List<Card>());
            running.Frames(2);
            Assert.True(T.ShowingNewGamePopup);
            int played = Settings.TriPeaksGamesPlayed;
            running.Frames(30);
            running.TapButton(T, 0);
            Assert.Equal(played + 1, Settings.TriPeaksGamesPlayed);
            Assert.Equal(23, Field<List<Card>>("deckPile").Count);
        }

        [Fact]
        public void ClearingEveryPeakWinsWithBonusesAndUndoWaitsForTheAnimation()
        {
            // Fifty copies of 5C stand in for the remaining cards. Three go into the stock, and
            // the other 47 are appended to the loaded waste list.
            var rest = Enumerable.Range(0, 50).Select(i => C("5C")).ToList();
            Arrange(Layout(new[] { "8S" }), Pile("7H"), rest.Take(3).ToList());
            var waste = Field<List<Card>>("dealtPile");
            waste.AddRange(rest.Skip(3));
            int won = Settings.TriPeaksGamesWon;
            // The high score is cleared, so this win must set it to the base score plus both
            // bonuses.
            Settings.TriPeaksHighScore = 0;

            // Playing 8S clears the only tableau card and wins.
            running.Tap(At(3, 0));
            Assert.True(running.RunUntil(() => T.GameWon && Field<bool>("playWinAnim"), 60));
            Assert.Equal(won + 1, Settings.TriPeaksGamesWon);
            Assert.Equal(27 * 23, T.CardBonus);
            Assert.Equal(170000, T.TimeBonus);
            Assert.Equal(15 + 27 * 23 + 170000, Settings.TriPeaksHighScore);

            // Undo pressed after the win leaves the game won, and the new-game dialog follows
            // within 900 frames.
            running.AppBar(0);
            running.Frames(30);
            Assert.True(T.GameWon);
            Assert.True(running.RunUntil(() => T.ActiveChild is TripeaksNewGame, 900));
        }

        [Fact]
        public void AGameIsSavedOnClosingAndComesBackAndClosingWithNoGameDealtSavesNothing()
        {
            NewGame();
            running.Tap(Deck);
            running.Frames(10);
            var rows = Rows.Select(r => r.ToList()).ToArray();
            var waste = Waste.ToList();

            // Deactivation saves the game. The undo that follows changes the live game, so
            // matching the snapshot after reloading shows the state came from the save.
            running.Game.OnDeactivated(this, EventArgs.Empty);
            running.AppBar(0);
            AppSettingsManager.LoadSettings();
            Assert.Equal(CurrentGame.TriPeaks, Settings.CurrentGame);
            T.LoadSettings(Settings.CurrentGameData);
            T.UpdateDisplayAfterLoad();
            running.Frames(5);
            Assert.Equal(rows, Rows.Select(r => r.ToList()).ToArray());
            Assert.Equal(waste, Waste);
            // This undo brings the stock back to 23, so the undo history is restored from the save
            // as well.
            running.AppBar(0);
            Assert.Equal(23, Stock.Count);

            // A model that never dealt a game comes back from its own save with no game in
            // progress.
            var fresh = new TriPeaksModel(running.Game);
            var dict = new Dictionary<string, object>();
            fresh.SaveSettings(dict);
            fresh.LoadSettings(dict);
            Assert.False(fresh.GameInProgress);
        }

        [Fact]
        public void TurningThePhoneLaysThePeaksOutAgain()
        {
            NewGame();
            // In the first orientation bottom slots are 45 pixels apart from x = 6, so slot 9 sits
            // at 411. After one turn cards are 71 wide and slot 9 sits at 179 + 540 - 125 = 594.
            // Two more turns bring back the first layout.
            Assert.Equal(6 + 45 * 9, Rows[3][9].RenderPos.X);
            running.Phone.Turn();
            running.Frames(30);
            Assert.Equal(71, Rows[3][9].CardWidth);
            Assert.Equal(179 + 60 * 9 - 95 - 30, Rows[3][9].RenderPos.X);
            running.Phone.Turn();
            running.Phone.Turn();
            running.Frames(30);
            Assert.Equal(6 + 45 * 9, Rows[3][9].RenderPos.X);
        }
    }
}
