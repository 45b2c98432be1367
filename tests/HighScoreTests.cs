/*
 * Checks a game's HighScoreManager against the leaderboard server in running.Servers: local and
 * global score lists, paging, a player's ranking record and what is seen while the server is down.
 * Each test takes its own manager by a distinct key, so scores from other tests don't show up in
 * its lists. Submit sets the player id in the shared settings before each save and waits for the
 * save to end. Load requests a page and waits for it to load before GetGlobalScores reads it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Salad;
using Xunit;

namespace Tests
{
    /// <summary>A game's HighScoreManager against the stand-in leaderboard.</summary>
    [Collection("app")]
    public class HighScoreTests
    {
        readonly RunningApp running;

        public HighScoreTests(RunningApp running)
        {
            this.running = running;
        }

        /// <summary>Submits a score as a player and waits until the leaderboard has answered.</summary>
        void Submit(HighScoreManager scores, string player, string name, int score, bool answered = true)
        {
            // The player id is set in the shared settings before the score is saved, because
            // SaveScore takes no player.
            AppSettingsManager.SaladSettings.PlayerId = player;
            scores.SaveScore(new ScoreRecord(name, score), true, "1", null, "x");
            // When the leaderboard is down, the test expects saving still to be under way once the
            // limit of 60 runs out, so answered is false.
            Assert.Equal(answered, running.RunUntil(() => !scores.IsSaving, 60));
        }

        void Load(HighScoreManager scores, int top, int count, bool weekly = false, string player = null)
        {
            scores.RequestGlobalScore(top, count, weekly, player);
            Assert.True(running.RunUntil(() => !scores.IsLoading, 150));
        }

        [Fact]
        public void AScoreSavedOnlineIsOnTheLeaderboardAndTheLocalListKeepsItsOrder()
        {
            // The key is unique to this test so its lists hold only the three scores below.
            HighScoreManager scores = running.Game.GetScoreManager("klondike-saved");
            Submit(scores, "p1", "Ann", 300);
            Submit(scores, "p2", "Bob", 900);
            // Ann saves twice. The local list keeps all three scores, ranked 1 to 3, while the
            // global page holds one entry per player at that player's best, 500.
            Submit(scores, "p1", "Ann", 500);

            Assert.Contains(running.Servers.Requests, r => r.StartsWith("/scoresubmit"));
            var local = new List<ScoreRecord>();
            scores.GetLocalScores(0, 10, local);
            Assert.Equal(new[] { 900, 500, 300 }, local.Select(s => s.Score));
            Assert.Equal(new[] { 1, 2, 3 }, local.Select(s => s.Rank));

            Load(scores, 0, 10);
            var top = new List<ScoreRecord>();
            // A null result means no error text; the empty and offline cases further down return
            // messages.
            Assert.Null(scores.GetGlobalScores(0, 10, top));
            Assert.Equal(new[] { "Bob", "Ann" }, top.Select(s => s.Name));
            Assert.Equal(new[] { 900, 500 }, top.Select(s => s.Score));
            Assert.Equal(new[] { "p2", "p1" }, top.Select(s => s.PlayerId));
        }

        [Fact]
        public void TheTopListIsReadPageByPageAndTheRankingRecordComesBack()
        {
            HighScoreManager scores = running.Game.GetScoreManager("klondike-pages");
            // Twelve players score 100 to 1200. player3 then adds 50, which is below its 300, so
            // the leaderboard keeps 300 for player3.
            for (int i = 1; i <= 12; i++)
                Submit(scores, "player" + i, "P" + i, i * 100);
            Submit(scores, "player3", "P3", 50);

            var page = new List<ScoreRecord>();
            Load(scores, 0, 5);
            scores.GetGlobalScores(0, 5, page);
            Assert.Equal(new[] { 1200, 1100, 1000, 900, 800 }, page.Select(s => s.Score));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, page.Select(s => s.Rank));
            Assert.False(scores.GlobalCanGoLeft(0));
            Assert.True(scores.GlobalCanGoRight(0, 5));

            // Offset 10 has only the last two of twelve entries, 200 and 100, so there is no page
            // to the right.
            Load(scores, 10, 5);
            scores.GetGlobalScores(10, 5, page);
            Assert.Equal(new[] { 200, 100 }, page.Select(s => s.Score));
            Assert.True(scores.GlobalCanGoLeft(10));
            Assert.False(scores.GlobalCanGoRight(10, 5));

            // Asking with a player moves to that player: 300 is the tenth score from 1200 down, so
            // its zero-based index is 9.
            Load(scores, 0, 5, player: "player3");
            int index;
            Assert.True(scores.GlobalCorrectIndex(out index));
            Assert.Equal(9, index);
            scores.GetGlobalScores(index, 5, page);
            Assert.Equal("player3", page[0].PlayerId);

            Load(scores, 0, 20, weekly: true);
            scores.GetGlobalScores(0, 20, page);
            Assert.Equal(12, page.Count);

            // The ranking record holds the best score (300), two games for two saves, and rank 10
            // both all-time and weekly.
            scores.RefreshRankingRecord("player3");
            Assert.True(running.RunUntil(() => !scores.LoadingRankingRecord, 150));
            Assert.False(scores.RankingsOffline);
            Assert.Equal(300, scores.RankingRecord.HighScore);
            Assert.Equal(2, scores.RankingRecord.GamesPlayed);
            Assert.Equal(10, scores.RankingRecord.AllTimeRank);
            Assert.Equal(10, scores.RankingRecord.WeeeklyRank);
        }

        [Fact]
        public void AnAbortedPageRequestLeavesTheNewerOneLoadingAndTheRankRequestRunning()
        {
            HighScoreManager scores = running.Game.GetScoreManager("klondike-abort");
            for (int i = 1; i <= 6; i++)
                Submit(scores, "a" + i, "A" + i, i * 10);

            // The ranking request and two page requests go out back to back, and only the later
            // page, offset 3, is expected once loading ends.
            scores.RefreshRankingRecord("a1");
            scores.RequestGlobalScore(0, 2, false, null);
            scores.RequestGlobalScore(3, 2, false, null);
            // The answers come on network threads; the page is read the moment loading ends.
            Assert.True(SpinWait.SpinUntil(() => !scores.IsLoading, 5000));
            var page = new List<ScoreRecord>();
            Assert.Null(scores.GetGlobalScores(3, 2, page));
            // From the scores 60, 50, 40, 30, 20, 10, offset 3 with count 2 gives 30 and 20.
            Assert.Equal(new[] { 30, 20 }, page.Select(s => s.Score));

            Assert.True(running.RunUntil(() => !scores.LoadingRankingRecord, 150));
            Assert.False(scores.RankingsOffline);
            // a1 scored 10, the lowest of six, so its all-time rank is 6.
            Assert.Equal(6, scores.RankingRecord.AllTimeRank);
        }

        [Fact]
        public void ErrorLinesAndAnOfflineLeaderboardLeaveTheRankingsAsTheyAre()
        {
            // No score has been saved under this key, so the page returns the text "no scores yet"
            // and stays empty.
            HighScoreManager scores = running.Game.GetScoreManager("klondike-empty");
            Load(scores, 0, 5);
            var page = new List<ScoreRecord>();
            Assert.Equal("no scores yet", scores.GetGlobalScores(0, 5, page));
            Assert.Empty(page);
            Assert.False(scores.GlobalCanGoRight(0, 5));

            // An unknown player leaves the record null without marking the rankings offline.
            scores.RefreshRankingRecord("nobody");
            Assert.True(running.RunUntil(() => !scores.LoadingRankingRecord, 150));
            Assert.Null(scores.RankingRecord);
            Assert.False(scores.RankingsOffline);

            // The server is put back in finally, because every test in the collection shares it.
            running.Servers.LeaderboardDown = true;
            try
            {
                // The save gets no answer from the server, but the score must still be in the
                // local list.
                Submit(scores, "p1", "Ann", 700, answered: false);
                var local = new List<ScoreRecord>();
                scores.GetLocalScores(0, 5, local);
                Assert.Equal(700, local.Single().Score);

                Load(scores, 0, 5);
                Assert.Equal("High Score Server Offline", scores.GetGlobalScores(0, 5, page));
                scores.RefreshRankingRecord("p1");
                Assert.True(running.RunUntil(() => !scores.LoadingRankingRecord, 150));
                Assert.True(scores.RankingsOffline);
                Assert.Null(scores.RankingRecord);
            }
            finally
            {
                running.Servers.LeaderboardDown = false;
            }
        }
    }
}
