/*
 * Plays Klondike on the screen inside the running program: the new-game dialog, the deck, moves
 * made by tap, drag and double tap, scoring, the application bar, saving and turning the phone.
 * StartNewGame deals through the dialog. Arrange then writes a position straight into the screen's
 * piles and resets its undo history, score and clock, so the asserts that follow start from known
 * values. Center, Column and Deck give portrait screen points. Frames are run between moves so
 * each animation finishes before the next input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Salad;
using SolitaireCollection;
using Xunit;
using static Tests.Cards;

namespace Tests
{
    /// <summary>
    /// Klondike as the player meets it: the screen in the running program, its dialogs and its
    /// application bar (portrait: deck at 10,5, foundations from 206,5, columns from 10,110, 66
    /// apart).
    /// </summary>
    [Collection("app")]
    public class KlondikeTests
    {
        readonly RunningApp running;

        public KlondikeTests(RunningApp running)
        {
            this.running = running;
        }

        /// <summary>
        /// Looked up on every access, so it gives the screen registered under "klondikeModel" at
        /// the time of the call.
        /// </summary>
        KlondikeModelUI K { get { return running.Screen<KlondikeModelUI>("klondikeModel"); } }
        AppSettings Settings { get { return AppSettingsManager.AppSettings; } }
        /// <summary>
        /// A point inside the deck pile, which sits at 10,5 in portrait.
        /// </summary>
        static readonly Vector2 Deck = new Vector2(40, 50);

        /// <summary>
        /// A card's position plus half its width and 20 down, which falls in the top strip that
        /// stays visible when another card overlaps it.
        /// </summary>
        static Vector2 Center(Card card)
        {
            return card.RenderPos + new Vector2(card.CardWidth / 2, 20);
        }

        /// <summary>
        /// A point 40 below the top of column i, which is inside an empty column's slot; Column(3)
        /// is (239, 150).
        /// </summary>
        static Vector2 Column(int i)
        {
            return new Vector2(10 + 66 * i + 31, 150);
        }

        static Vector2 Foundation(int i)
        {
            return new Vector2(206 + 66 * i + 31, 50);
        }

        void StartNewGame(KlondikeDrawMode draw, KlondikeScoringMode scoring, KlondikeDifficulty difficulty = KlondikeDifficulty.Easy)
        {
            running.Open("klondikeModel");
            if (!(K.ActiveChild is KlondikeNewGame))
                running.AppBar(2);
            var dialog = (KlondikeNewGame)K.ActiveChild;
            // Each choice in the dialog is tapped, draw mode first, then difficulty, then scoring,
            // and Start comes last.
            running.TapButton(dialog, draw == KlondikeDrawMode.OneCard ? dialog.ONE_DRAW_BUTTON : dialog.THREE_DRAW_BUTTON);
            running.TapButton(dialog, difficulty == KlondikeDifficulty.Easy ? dialog.EASY_BUTTON : dialog.HARD_BUTTON);
            running.TapButton(dialog, scoring == KlondikeScoringMode.StandardScoring ? dialog.CLASSIC_BUTTON
                : scoring == KlondikeScoringMode.VegasScoring ? dialog.VEGAS_BUTTON : dialog.NO_SCORE_BUTTON);
            running.TapButton(dialog, dialog.START_BUTTON);
            // Waits until the dialog has closed and the deal animation has ended, then runs 20
            // more frames so that cards come to rest.
            Assert.True(running.RunUntil(() => K.ActiveChild == null && !K.playDealAnim));
            running.Frames(20);
        }

        /// <summary>Lays out a position: columns with their face-down counts, foundations, deck, waste.</summary>
        void Arrange(List<Card>[] columns, int[] faceDown, List<Card>[] foundations, List<Card> deck, List<Card> waste = null)
        {
            // The hint is cleared before the piles change, so no glow from the old deal stays on.
            K.KillHint();
            waste = waste ?? new List<Card>();
            for (int i = 0; i < KlondikeModel.STACKS; i++)
            {
                K.stacks[i] = i < columns.Length ? columns[i] : new List<Card>();
                // stackReveals holds how many cards at the bottom of each column are face down;
                // columns without an entry get 0.
                K.stackReveals[i] = i < faceDown.Length ? faceDown[i] : 0;
            }
            for (int i = 0; i < KlondikeModel.HOLES; i++)
            {
                K.holes[i] = i < foundations.Length ? foundations[i] : new List<Card>();
                // holeMax is set to the number of cards each foundation now holds.
                K.holeMax[i] = K.holes[i].Count;
            }
            K.deckPile = deck;
            K.dealtPile = waste;
            // One waste card is shown if the waste has any cards, and none if it is empty.
            K.showingDealCards = Math.Min(waste.Count, 1);
            K.allCards.Clear();
            // allCards is rebuilt from every pile so that it holds exactly the arranged cards.
            K.allCards.AddRange(K.stacks.SelectMany(s => s).Concat(K.holes.SelectMany(h => h)).Concat(deck).Concat(waste));
            // The undo history, score, Vegas deck count and clock are reset, so every score the
            // test asserts counts only its own moves.
            K.backStack.Clear();
            K.score = 0;
            K.vegasDecks = 0;
            K.elapsedTime = TimeSpan.Zero;
            K.keepingTime = false;
            running.Frames(15);
        }

        [Fact]
        public void WithNoGameTheNewGameDialogOpensItsChoicesAreKeptAndStartDeals()
        {
            running.Open("mainMenu");
            // With no game in progress, the main-menu button is expected to open the new-game
            // dialog.
            K.GameInProgress = false;
            running.TapButton(running.Game["mainMenu"], MainMenu.KLONDIKE_BUTTON);
            Assert.True(running.RunUntil(() => K.Enabled && K.ActiveChild is KlondikeNewGame));
            int played = Settings.KlondikeThreeDrawGamesPlayed;

            StartNewGame(KlondikeDrawMode.ThreeCard, KlondikeScoringMode.NoScoring, KlondikeDifficulty.Hard);

            Assert.Equal(KlondikeDrawMode.ThreeCard, Settings.KlondikeDraw);
            Assert.Equal(KlondikeScoringMode.NoScoring, Settings.KlondikeScoring);
            Assert.Equal(KlondikeDifficulty.Hard, Settings.KlondikeDifficulty);
            Assert.Equal(played + 1, Settings.KlondikeThreeDrawGamesPlayed);
            // A deal puts 1 to 7 cards in the columns (28 cards) with all but the top card face
            // down, and the other 24 cards in the deck.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, K.stacks.Select(s => s.Count));
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6 }, K.stackReveals);
            Assert.Equal(24, K.deckPile.Count);
            Assert.Equal(52, K.allCards.Distinct().Count());

            running.AppBar(2);
            var dialog = (KlondikeNewGame)K.ActiveChild;
            // When the dialog opens again it shows the choices made last time, and Back closes it
            // without dealing.
            Assert.Equal(KlondikeDrawMode.ThreeCard, dialog.curDraw);
            Assert.Equal(KlondikeScoringMode.NoScoring, dialog.curScoring);
            Assert.Equal(KlondikeDifficulty.Hard, dialog.curDifficulty);
            running.Back();
            Assert.Null(K.ActiveChild);
        }

        [Fact]
        public void TappingTheDeckDrawsOneOrThreeAndRecyclesTheWaste()
        {
            StartNewGame(KlondikeDrawMode.ThreeCard, KlondikeScoringMode.StandardScoring);
            // Three-draw turns up 3 cards per tap, so after 8 taps the 24-card deck is empty and
            // the next tap puts all 24 back.
            running.Tap(Deck);
            Assert.Equal(3, K.dealtPile.Count);
            Assert.Equal(21, K.deckPile.Count);
            for (int i = 0; i < 7; i++)
                running.Tap(Deck);
            Assert.Empty(K.deckPile);
            running.Tap(Deck);
            Assert.Equal(24, K.deckPile.Count);
            Assert.Empty(K.dealtPile);

            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            running.Tap(Deck);
            Assert.Single(K.dealtPile);
            Assert.Equal(23, K.deckPile.Count);
        }

        [Fact]
        public void VegasStopsTheDeckAfterThreePasses()
        {
            StartNewGame(KlondikeDrawMode.ThreeCard, KlondikeScoringMode.VegasScoring);
            // Each pass takes 8 taps, and each pass after the first begins with a tap that turns
            // the waste back into the deck. After three passes the tap at 643 must change nothing:
            // the deck stays empty and all 24 cards stay in the waste.
            for (int pass = 0; pass < 3; pass++)
            {
                if (pass > 0)
                    running.Tap(Deck);
                for (int i = 0; i < 8; i++)
                    running.Tap(Deck);
                Assert.Empty(K.deckPile);
            }
            running.Tap(Deck);
            Assert.Empty(K.deckPile);
            Assert.Equal(24, K.dealtPile.Count);
        }

        [Fact]
        public void CardsMoveByTapThenTapByDragAndByDoubleTap()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            // Column 0 has one face-down 5C under 9S. Moving the 9S onto 10H must turn the 5C face
            // up, which is why stackReveals[0] drops to 0.
            Arrange(new[] { Pile("5C", "9S"), Pile("10H"), Pile("AH"), Pile("8D"), Pile("2H"), Pile("JS") }, new[] { 1 },
                new List<Card>[0], Pile("3C"), Pile("10D"));

            running.Tap(Center(K.stacks[0][1]));
            running.Tap(Center(K.stacks[1][0]));
            Assert.Equal(Pile("10H", "9S"), K.stacks[1]);
            Assert.Equal(0, K.stackReveals[0]);
            running.Frames(15);

            // The drop point is 40 below the 9S's point, on the card that now ends column 1.
            running.Drag(Center(K.stacks[3][0]), Center(K.stacks[1][1]) + new Vector2(0, 40));
            Assert.Equal(Pile("10H", "9S", "8D"), K.stacks[1]);
            running.Frames(15);

            running.DoubleTap(Center(K.stacks[2][0]));
            Assert.Empty(K.stacks[2]);
            Assert.Contains(K.holes, h => h.SequenceEqual(Pile("AH")));
            running.Frames(15);

            running.DoubleTap(Center(K.dealtPile[0]));
            Assert.Equal(Pile("JS", "10D"), K.stacks[5]);
            running.Frames(15);

            // This double tap on open table, away from every card, is expected to send 2H from
            // column 4 onto AH.
            running.DoubleTap(new Vector2(240, 500));
            Assert.Contains(K.holes, h => h.SequenceEqual(Pile("AH", "2H")));
            Assert.Empty(K.stacks[4]);
        }

        [Fact]
        public void OnlyLegalMovesAreMade()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            // A move is refused in each of three cases: 9S onto the black 10C, QH into an empty
            // column and 2H to the foundations before its ace. Then KD into the empty column and
            // 9S onto 10D are allowed.
            Arrange(new[] { Pile("9S"), Pile("10C"), Pile("QH"), new List<Card>(), Pile("KD"), Pile("2H"), Pile("10D") }, new int[0],
                new List<Card>[0], Pile("3C"));

            running.Tap(Center(K.stacks[0][0]));
            running.Tap(Center(K.stacks[1][0]));
            Assert.Single(K.stacks[1]);
            running.Tap(Center(K.stacks[2][0]));
            running.Tap(Column(3));
            Assert.Empty(K.stacks[3]);
            running.DoubleTap(Center(K.stacks[5][0]));
            Assert.Single(K.stacks[5]);
            Assert.All(K.holes, h => Assert.Empty(h));

            running.Tap(Center(K.stacks[4][0]));
            running.Tap(Column(3));
            Assert.Equal(Pile("KD"), K.stacks[3]);
            running.Frames(15);
            running.Tap(Center(K.stacks[0][0]));
            running.Tap(Center(K.stacks[6][0]));
            Assert.Equal(Pile("10D", "9S"), K.stacks[6]);
        }

        [Fact]
        public void TurningUpACardScoresButMovingALoneKingOrAWholeColumnDoesNot()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            // Columns 0 and 2 are whole columns with a king at the bottom, and column 4 has 4C
            // face down under 8H.
            Arrange(new[] { Pile("KS"), new List<Card>(), Pile("KH", "QS"), new List<Card>(), Pile("4C", "8H"), Pile("9C") }, new[] { 0, 0, 0, 0, 1 },
                new List<Card>[0], Pile("3C"));

            running.Tap(Center(K.stacks[0][0]));
            running.Tap(Column(1));
            Assert.Equal(Pile("KS"), K.stacks[1]);
            Assert.Equal(0, K.score);
            running.Frames(15);

            running.Drag(Center(K.stacks[2][0]), Column(3));
            Assert.Equal(Pile("KH", "QS"), K.stacks[3]);
            Assert.Equal(0, K.score);
            running.Frames(15);

            // 8H onto 9C turns up the 4C, which scores 5. Undo then brings the score back to 0 and
            // puts 8H back on the 4C.
            running.Tap(Center(K.stacks[4][1]));
            running.Tap(Center(K.stacks[5][0]));
            Assert.Equal(5, K.score);
            Assert.True(K.stacks[4][0].Revealed);

            running.AppBar(0);
            Assert.Equal(0, K.score);
            Assert.Equal(Pile("4C", "8H"), K.stacks[4]);
        }

        [Fact]
        public void ScoreAndClockFollowTheMoves()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            Arrange(new[] { Pile("5C", "9S"), Pile("10H"), Pile("AH"), Pile("JS") }, new[] { 1 },
                new List<Card>[0], Pile("3C"), Pile("10D"));
            // Turning up 5C gives 5, moving 10D from the waste to a column gives 10, and AH onto a
            // foundation gives 20.
            running.Tap(Center(K.stacks[0][1]));
            running.Tap(Center(K.stacks[1][0]));
            Assert.Equal(5, K.score);
            running.DoubleTap(Center(K.dealtPile[0]));
            Assert.Equal(10, K.score);
            running.DoubleTap(Center(K.stacks[2][0]));
            Assert.Equal(20, K.score);

            Assert.True(K.keepingTime);
            TimeSpan before = K.elapsedTime;
            running.Frames(10);
            Assert.True(K.elapsedTime > before);
            // With the score at 20 and 25 seconds on the clock, FinalScore is expected to be 16.
            K.elapsedTime = TimeSpan.FromSeconds(25);
            Assert.Equal(16, K.FinalScore);

            Settings.KlondikeScoring = KlondikeScoringMode.VegasScoring;
            // Under Vegas scoring with one card on the foundations, FinalScore is expected to be
            // -52 + 5. The setting is put back right after, because settings are shared.
            Assert.Equal(-52 + 5, K.FinalScore);
            Settings.KlondikeScoring = KlondikeScoringMode.StandardScoring;
        }

        [Fact]
        public void UndoHintRestartAndTheMenuDialogsWorkFromTheApplicationBar()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            var dealt = K.stacks.Select(s => s.ToList()).ToArray();
            running.Tap(Deck);
            running.Tap(Deck);
            Assert.Equal(2, K.dealtPile.Count);

            // Undo takes back only the second deck tap, leaving one card in the waste.
            running.AppBar(0);
            Assert.Single(K.dealtPile);

            running.AppBar(1);
            running.Frames(2);
            Assert.True(K.showHint);
            Assert.Contains(K.allCards, c => c.Glowing);

            running.AppBar(3);
            var restart = Assert.IsType<RestartDialog>(K.ActiveChild);
            running.TapButton(restart, RestartDialog.RESTART_BUTTON);
            Assert.Null(K.ActiveChild);
            Assert.Empty(K.dealtPile);
            Assert.Equal(dealt, K.stacks.Select(s => s.ToList()).ToArray());

            running.AppBar(4);
            var theme = Assert.IsType<ThemeDialog>(K.ActiveChild);
            // Button 2 picks background theme 2, and CARD_BACK_FIRST + 3 picks card theme 3.
            running.TapButton(theme, 2);
            running.TapButton(theme, ThemeDialog.CARD_BACK_FIRST + 3);
            Assert.Equal(2, Settings.BackgroundTheme);
            Assert.Equal(3, Settings.CardTheme);
            running.Back();

            running.AppBar(5);
            var stats = Assert.IsType<StatisticsDialog>(K.ActiveChild);
            Assert.Equal(CurrentGame.Klondike, stats.CurrentGame);
            running.Back();

            running.AppBar(6);
            var help = Assert.IsType<InstructionsDialog>(K.ActiveChild);
            // The help dialog gets 25 frames to open before its scroll offset is read; an upward
            // drag must then change it.
            running.Frames(25);
            float offset = RunningApp.Field<float>(help, "scrollOffset");
            running.Drag(new Vector2(240, 600), new Vector2(240, 200));
            running.Frames(10);
            Assert.NotEqual(offset, RunningApp.Field<float>(help, "scrollOffset"));
            running.Back();
            Assert.Null(K.ActiveChild);
        }

        [Fact]
        public void WhenAllCardsAreUpTheRestGoHomeAndTheWinIsCountedThenTheDialogOpens()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            // Run('H', 12) holds AH to QH and Run('S', 11) holds AS to JS. Column 0 has KH face
            // down under QS, and column 1 holds KS.
            Arrange(new[] { Pile("KH", "QS"), Pile("KS") }, new[] { 1 },
                new[] { Run('H', 12), Run('S', 11), Run('D', 13), Run('C', 13) }, new List<Card>());
            int won = Settings.KlondikeOneDrawGamesWon;
            // The high score is set to 0 so this win's final score is a new high score.
            Settings.KlondikeHighScore = 0;

            // QS goes onto JS and turns up KH. Every card is then face up, and the test expects
            // the rest to go home by themselves.
            running.DoubleTap(Center(K.stacks[0][1]));
            Assert.True(running.RunUntil(() => K.GameWon, 60));
            Assert.Equal(won + 1, Settings.KlondikeOneDrawGamesWon);
            Assert.Equal(K.FinalScore, Settings.KlondikeHighScore);

            running.Frames(30);
            Assert.Contains(K.allCards, c => c.RenderPos.X < 150);
            Assert.True(running.RunUntil(() => K.ActiveChild is KlondikeNewGame, 900));
            Assert.False(K.GameInProgress);
        }

        [Fact]
        public void AGameInProgressIsSavedOnClosingAndComesBackWithItsUndoHistory()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            running.Tap(Deck);
            running.Tap(Deck);
            var stacks = K.stacks.Select(s => s.ToList()).ToArray();
            var waste = K.dealtPile.ToList();

            running.Game.OnDeactivated(this, EventArgs.Empty);
            // This third tap comes after the save, so the reload must bring back the two-tap
            // state.
            running.Tap(Deck);
            AppSettingsManager.LoadSettings();
            Assert.Equal(CurrentGame.Klondike, Settings.CurrentGame);
            K.LoadSettings(Settings.CurrentGameData);
            running.Frames(5);

            Assert.Equal(stacks, K.stacks.Select(s => s.ToList()).ToArray());
            Assert.Equal(waste, K.dealtPile);
            // The undo history is saved too: two entries, one per deck tap, and one undo leaves a
            // single waste card.
            Assert.Equal(2, K.backStack.Count);
            running.AppBar(0);
            Assert.Single(K.dealtPile);
        }

        [Fact]
        public void TurningThePhoneLaysTheTableOutAgain()
        {
            StartNewGame(KlondikeDrawMode.OneCard, KlondikeScoringMode.StandardScoring);
            // In landscape the cards are large and column 6 sits at 137 + 85 * 6 = 647. The tap at
            // (133, 390) must hit the landscape deck and draw one card.
            running.Phone.Turn();
            running.Frames(30);
            Assert.All(K.stacks[6], c => Assert.Equal(Card.CARD_WIDTH_LARGE, c.CardWidth));
            Assert.Equal(137 + 85 * 6, K.stacks[6][0].RenderPos.X);
            running.Tap(new Vector2(31 + 72 + 30, 350 + 40));
            Assert.Single(K.dealtPile);

            // Two more turns bring back the portrait layout, with column 6 at 10 + 66 * 6 = 406.
            running.Phone.Turn();
            running.Phone.Turn();
            running.Frames(30);
            Assert.Equal(10 + 66 * 6, K.stacks[6][0].RenderPos.X);
        }
    }
}
