/*
 * Keeps a player's best local scores in memory and talks to a leaderboard web service over HTTP to
 * fetch global score pages, submit scores and look up the player's ranks. RequestGlobalScore
 * starts an asynchronous fetch whose callback fills curGlobalScores and globalTopIndex; the UI
 * then reads that page through GetGlobalScores and the GlobalCan checks, which hold back while
 * IsLoading is true. SaveScore updates the local list, posts the score through a two-step
 * asynchronous chain (request stream, then response) and saves settings on a thread-pool thread.
 * The network callbacks run off the calling thread and write the same loading, saving, error and
 * ranking fields that the getters read. The local list and the last ranking go to and from the
 * settings store through SaveSettings and LoadSettings.
 */
using Salad;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Threading;

namespace Salad {
    public class HighScoreManager : IAppSettings {
        /// <summary>
        /// Capacity of the local table; SaveScore trims the sorted list back to this many entries.
        /// </summary>
        private const int MAX_LOCAL_SCORES = 25;
        private List<ScoreRecord> localScores;

        private string gameName;

        /// <summary>
        /// Last error text from the server or from a failed request, returned by GetGlobalScores;
        /// it is cleared only when a page arrives with at least one row.
        /// </summary>
        private string globalError;
        private string globalPlayerId;
        private bool globalScoresLoaded;
        /// <summary>
        /// Overall position of curGlobalScores[0] in the global table, or -1 after the server sent
        /// an error line.
        /// </summary>
        private int globalTopIndex;
        private bool globalWeekly;
        private List<ScoreRecord> curGlobalScores;
        /// <summary>
        /// The pending page request, kept so that a newer RequestGlobalScore can abort it.
        /// </summary>
        private HttpWebRequest globalReq;

        private bool _isSaving;
        private bool _isLoading;
        private DateTime saveStart;
        private DateTime loadStart;

        /// <summary>
        /// After this long a save or load flag is treated as finished, so a reply that never
        /// arrives cannot leave the UI waiting.
        /// </summary>
        private static TimeSpan SAVE_TIMEOUT = TimeSpan.FromMilliseconds(6000);
        private static TimeSpan LOAD_TIMEOUT = TimeSpan.FromMilliseconds(6000);

        private static Random rand = new Random();

        // LEADERBOARD_URL points the leaderboard's requests at another server.
        private static readonly string LEADERBOARD_URL = Environment.GetEnvironmentVariable("LEADERBOARD_URL") ?? "https://scores.leaderboard.example";

        /// <summary>
        /// The getter clears the flag once SAVE_TIMEOUT has passed since saveStart, whether or not
        /// the submit reply came back.
        /// </summary>
        public bool IsSaving {
            get {
                if (DateTime.Now - saveStart > SAVE_TIMEOUT) {
                    _isSaving = false;
                }

                return _isSaving;
            }

            private set {
                _isSaving = value;
            }
        }

        public bool IsLoading {
            get {
                // A load that runs past LOAD_TIMEOUT is ended here, and a timeout message is set
                // unless an error is already recorded.
                if (_isLoading && (DateTime.Now - loadStart) > LOAD_TIMEOUT) {
                    _isLoading = false;
                    if (globalError == null) {
                        globalError = "Request Timed Out";
                    }
                }

                return _isLoading;
            }

            private set {
                _isLoading = value;
            }
        }

        private readonly string GENERAL_ERROR = "High Score Server Offline";

        public HighScoreManager(string game) {
            this.gameName = game;

            localScores = new List<ScoreRecord>();
            curGlobalScores = new List<ScoreRecord>();
        }

        /// <summary>
        /// Copies the rows for overall positions topIndex to topIndex+count-1 out of the cached
        /// page. With globalTopIndex 8, topIndex 10 and count 5, start is 2 and cache rows 2 to 6
        /// are copied. A start before or past the cache copies nothing, and the copy stops at the
        /// end of the cache.
        /// </summary>
        public string GetGlobalScores(int topIndex, int count, List<ScoreRecord> result) {
            result.Clear();

            int start = topIndex - globalTopIndex;
            // The lock matches the one taken when the response callback swaps the page in, so a
            // page is never read while it is half replaced.
            lock (curGlobalScores) {
                for (int i = start; i < start + count; i++) {
                    if (i < 0 || i >= curGlobalScores.Count) {
                        break;
                    }

                    result.Add(curGlobalScores[i]);
                }
            }

            return globalError;
        }

        public int GetGlobalIndex() {
            return globalTopIndex;
        }

        public int GetGlobalCount() {
            return curGlobalScores.Count;
        }

        public bool GlobalCanGoLeft(int topIndex) {
            if (IsLoading) {
                return false;
            }
            return topIndex > 0;
        }

        /// <summary>
        /// True only when the shown window lies inside the cached page and the cache holds at least
        /// one row beyond it. Because requests ask for count+1 rows, a full page of 11 for count 10
        /// at globalTopIndex 0 with topIndex 0 gives 0+10 &lt; 11, so a next page exists.
        /// </summary>
        public bool GlobalCanGoRight(int topIndex, int count) {
            if (IsLoading || topIndex == -1 || globalTopIndex == -1) {
                return false;
            }

            if (topIndex >= globalTopIndex && topIndex + count < globalTopIndex + curGlobalScores.Count) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Once a page requested for a given player id has loaded, hands back the top index the
        /// server settled on (a top: line may have moved it), so the caller can jump its view to
        /// that position.
        /// </summary>
        public bool GlobalCorrectIndex(out int newTopIndex) {
            if (globalPlayerId != null && globalScoresLoaded) {
                newTopIndex = globalTopIndex;
                return true;
            }
            newTopIndex = 0;
            return false;
        }

        /// <summary>
        /// Sets the loading state before anything else so that the UI checks stop paging at once;
        /// the old request is aborted and its callback then returns quietly on RequestCanceled.
        /// </summary>
        public void RequestGlobalScore(int topIndex, int count, bool weekly, string playerId) {
            IsLoading = true;
            globalScoresLoaded = false;
            loadStart = DateTime.Now;

            if (globalReq != null) {
                try {
                    globalReq.Abort();
                } catch {
                }
            }

            // A negative top index is sent as 0.
            globalTopIndex = Math.Max(0, topIndex);
            globalWeekly = weekly;
            globalPlayerId = playerId;

            try {
                // Ticks / 10000 is milliseconds, and % 100000 keeps 0 to 99999, which makes the
                // query string differ from one request to the next.
                string url = LEADERBOARD_URL + "/scores?game=" + gameName + "&nonce=" + DateTime.Now.Ticks / 10000 % 100000 ;
                if (weekly) {
                    url += "&mode=weekly";
                }
                if (playerId != null) {
                    url += "&playerid=" + HttpUtility.UrlEncode(playerId);
                }
                url += "&top=" + globalTopIndex;
                // One row more than will be shown is asked for, which is what lets
                // GlobalCanGoRight tell whether a further page exists.
                url += "&count=" + (count + 1);

                globalReq = WebRequest.Create(url) as HttpWebRequest;
                globalReq.BeginGetResponse(GlobalScoresResponse, globalReq);
            } catch (Exception e) {
                globalError = GENERAL_ERROR;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Reads the reply line by line: a top: line sets the overall start index, an error: line
        /// records the message and marks the index -1, and any other line is a row of
        /// rank|playerId|name|score.
        /// </summary>
        private void GlobalScoresResponse(IAsyncResult result) {
            try {
                HttpWebRequest request = result.AsyncState as HttpWebRequest;
                using HttpWebResponse response = request.EndGetResponse(result) as HttpWebResponse;
                using StreamReader reader = new StreamReader(response.GetResponseStream());

                // The rows are parsed into a list of their own and then replace the cache under its
                // lock, so readers on the UI thread never see a part of a page. A failed parse
                // leaves the previous page while globalError is set.
                List<ScoreRecord> scores = new List<ScoreRecord>();
                for (string line; (line = reader.ReadLine()) != null; ) {
                    if (line.StartsWith("top:", StringComparison.OrdinalIgnoreCase)) {
                        // The server may move the page start, for example to the page holding the
                        // requested player.
                        globalTopIndex = int.Parse(line.Split(':')[1], CultureInfo.InvariantCulture.NumberFormat);
                        continue;
                    }
                    if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase)) {
                        // Only the text between the first and second colon is kept.
                        globalError = line.Split(':')[1];
                        globalTopIndex = -1;
                        continue;
                    }

                    string[] split = line.Split('|');
                    // A row with fewer than four fields or a non-numeric rank or score throws,
                    // which lands in the general catch and reports GENERAL_ERROR.
                    ScoreRecord scoreRecord = new ScoreRecord(split[2], int.Parse(split[3], CultureInfo.InvariantCulture.NumberFormat));
                    scoreRecord.Rank = int.Parse(split[0], CultureInfo.InvariantCulture.NumberFormat);
                    scoreRecord.PlayerId = split[1];

                    scores.Add(scoreRecord);
                }
                lock (curGlobalScores) {
                    curGlobalScores.Clear();
                    curGlobalScores.AddRange(scores);
                }

                // An empty reply keeps any error text from an error: line or from an earlier
                // failure.
                if (scores.Count > 0) {
                    globalError = null;
                }

                // Set before IsLoading is cleared, so GlobalCorrectIndex sees a finished load as
                // soon as the UI sees loading end.
                globalScoresLoaded = true;

                IsLoading = false;

                reader.Close();
                response.Close();
            } catch (WebException e) {
                // A cancelled request comes from RequestGlobalScore aborting it for a newer one,
                // so it is not reported as an error, and the newer request keeps the loading state.
                if (e.Status == WebExceptionStatus.RequestCanceled) {
                    return;
                }
                globalError = GENERAL_ERROR;
                IsLoading = false;
            } catch (Exception e) {
                globalError = GENERAL_ERROR;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Takes the part after '=' in the second comma-separated field of the assembly's full
        /// name, which is the Version field in a standard full name; it returns null when that
        /// shape is not found.
        /// </summary>
        private string GetVersion() {
            string[] split = Assembly.GetExecutingAssembly().FullName.Split(',');
            if (split.Length >= 2) {
                string[] split2 = split[1].Split('=');
                if (split2.Length >= 2) {
                    return split2[1].Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Records a score locally, optionally submits it to the server with meta values, then
        /// saves settings off the calling thread.
        /// </summary>
        public void SaveScore(ScoreRecord record, bool online, params string[] meta) {
            IsSaving = true;
            saveStart = DateTime.Now;

            // A new record is admitted while the table has room or when it beats the last entry;
            // after sorting with ScoreRecord.Comparer, the list is cut back to MAX_LOCAL_SCORES by
            // dropping its last entry.
            if (localScores.Count < MAX_LOCAL_SCORES || record.Score > localScores[localScores.Count - 1].Score) {
                localScores.Add(record);
                localScores.Sort(ScoreRecord.Comparer);
                if (localScores.Count > MAX_LOCAL_SCORES) {
                    localScores.RemoveAt(localScores.Count - 1);
                }
            }

            if (online) {
                try {
                    HttpWebRequest req = WebRequest.Create(LEADERBOARD_URL + "/scoresubmit?nonce=" + DateTime.Now.Ticks / 10000 % 100000) as HttpWebRequest;
                    req.Method = "POST";
                    req.ContentType = "application/x-www-form-urlencoded";

                    StringBuilder scoreSubmitBuilder = new StringBuilder();
                    scoreSubmitBuilder.Append("game=").Append(this.gameName);
                    scoreSubmitBuilder.Append("&playerid=");
                    scoreSubmitBuilder.Append(HttpUtility.UrlEncode(AppSettingsManager.SaladSettings.PlayerId));
                    scoreSubmitBuilder.Append("&name=");
                    scoreSubmitBuilder.Append(HttpUtility.UrlEncode(record.Name));
                    scoreSubmitBuilder.Append("&score=");
                    scoreSubmitBuilder.Append(record.Score);
                    string version = GetVersion();
                    if (version != null) {
                        scoreSubmitBuilder.Append("&version=");
                        scoreSubmitBuilder.Append(version);
                    }
                    // Meta values go out under keys meta0, meta1 and so on by their position, so a
                    // null leaves a gap: ("a", null, "c") sends meta0=a&meta2=c.
                    for (int i = 0; i < meta.Length; i++) {
                        if (meta[i] != null) {
                            scoreSubmitBuilder.Append("&meta").Append(i).Append("=");
                            scoreSubmitBuilder.Append(meta[i]);
                        }
                    }
                    scoreSubmitBuilder.Append("&check=");
                    // The check value is computed from the score with long arithmetic, so the
                    // product cannot overflow int.
                    scoreSubmitBuilder.Append(record.Score * 553105253L % 353868013L);

                    // The body is encoded now and carried in a ScoreSubmitState, because the
                    // request stream is only available in the callback.
                    req.BeginGetRequestStream(ScoreSubmitRequestCallback, new ScoreSubmitState(req,
                        Encoding.UTF8.GetBytes(scoreSubmitBuilder.ToString())));
                } catch (Exception) {
                }
            }

            // Settings are written on a thread-pool thread so the caller does not wait for
            // storage.
            ThreadPool.QueueUserWorkItem(delegate {
                AppSettingsManager.SaveSettings();
            });
        }

        /// <summary>
        /// Carries the request and its encoded form body from SaveScore to
        /// ScoreSubmitRequestCallback.
        /// </summary>
        private class ScoreSubmitState {
            public HttpWebRequest req;
            public byte[] scoreSubmitData;

            public ScoreSubmitState(HttpWebRequest req, byte[] scoreSubmitData) {
                this.req=req;
                this.scoreSubmitData=scoreSubmitData;
            }
        }

        /// <summary>
        /// Second step of the submit: writes the body, closes the stream and only then asks for the
        /// response, which goes to ScoreSubmitRequestResponse.
        /// </summary>
        private void ScoreSubmitRequestCallback(IAsyncResult result) {
            try {
                ScoreSubmitState submitState = result.AsyncState as ScoreSubmitState;
                HttpWebRequest request = submitState.req;
                Stream postStream = request.EndGetRequestStream(result);

                postStream.Write(submitState.scoreSubmitData, 0, submitState.scoreSubmitData.Length);
                postStream.Close();

                request.BeginGetResponse(ScoreSubmitRequestResponse, request);
            } catch (Exception e) {
            }
        }

        /// <summary>
        /// The last step; reading a response is the only place besides the timeout that clears
        /// IsSaving, and its content is not looked at.
        /// </summary>
        private void ScoreSubmitRequestResponse(IAsyncResult result) {
            try {
                HttpWebRequest request = result.AsyncState as HttpWebRequest;
                HttpWebResponse response = request.EndGetResponse(result) as HttpWebResponse;
                StreamReader reader = new StreamReader(response.GetResponseStream());

                IsSaving = false;

                reader.Close();
                response.Close();
            } catch (Exception e) {
            }
        }

        /// <summary>
        /// Returns up to count entries starting at topIndex and stamps each stored record's Rank
        /// with its 1-based position, so the rank shown follows the current sort order.
        /// </summary>
        public bool GetLocalScores(int topIndex, int count, List<ScoreRecord> result) {
            result.Clear();
            for (int i = topIndex; i < topIndex + count; i++) {
                if (i >= localScores.Count) {
                    break;
                }
                localScores[i].Rank = i + 1;
                result.Add(localScores[i]);
            }
            return true;
        }

        public int GetLocalScoreCount() {
            return localScores.Count;
        }

        /// <summary>
        /// Last complete ranking reply; RankResponse compares each new reply with it to set the
        /// rank change flags.
        /// </summary>
        public RankingRecord RankingRecord;
        /// <summary>
        /// True while a rank request is pending; RankResponse clears it in its finally block
        /// whatever the outcome.
        /// </summary>
        public bool LoadingRankingRecord;
        /// <summary>
        /// Set when the rank request cannot be started or its reply cannot be read, and cleared at
        /// the start of each refresh.
        /// </summary>
        public bool RankingsOffline;
        /// <summary>
        /// The call is ignored while a rank request is still pending. Its request is its own, so
        /// score requests neither abort it nor are kept from aborting each other.
        /// </summary>
        public void RefreshRankingRecord(string playerId) {
            if (LoadingRankingRecord) {
                return;
            }
            RankingsOffline = false;
            try {
                LoadingRankingRecord = true;
                string url = LEADERBOARD_URL + "/scores?game=" + gameName + "&nonce=" + DateTime.Now.Ticks / 10000 % 100000;
                if (playerId != null) {
                    url += "&playerid=" + HttpUtility.UrlEncode(playerId);
                }
                url += "&mode=rank";

                HttpWebRequest rankReq = WebRequest.Create(url) as HttpWebRequest;
                rankReq.BeginGetResponse(RankResponse, rankReq);
            } catch (Exception e) {
                LoadingRankingRecord = false;
                RankingsOffline = true;
            }
        }

        /// <summary>
        /// A ranking is stored only when all four values arrived. Each rank flag becomes 1 when the
        /// old rank was unset (0 or less) or the new rank is lower, -1 when the new one is higher,
        /// and stays as it was when they are equal; for example, an old weekly rank of 12 and a new
        /// one of 9 set WeeklyRankFlag to 1.
        /// </summary>
        private void RankResponse(IAsyncResult result) {
            /* Example:
             * highScore:0
             * gamesPlayed:0
             * weeklyRank:0
             * alltimeRank:0
             */

            int highScore = -1;
            // -1 marks a value that was not in the reply.
            int gamesPlayed = -1;
            int weeklyRank = -1;
            int alltimeRank = -1;

            try {
                HttpWebRequest request = result.AsyncState as HttpWebRequest;

                using (HttpWebResponse response = request.EndGetResponse(result) as HttpWebResponse) {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                        for (string line; (line = reader.ReadLine()) != null; ) {
                            if (line.StartsWith("highScore:", StringComparison.OrdinalIgnoreCase)) {
                                highScore = int.Parse(line.Split(':')[1], CultureInfo.InvariantCulture.NumberFormat);
                            } else if (line.StartsWith("gamesPlayed:", StringComparison.OrdinalIgnoreCase)) {
                                gamesPlayed = int.Parse(line.Split(':')[1], CultureInfo.InvariantCulture.NumberFormat);
                            } else if (line.StartsWith("weeklyRank:", StringComparison.OrdinalIgnoreCase)) {
                                weeklyRank = int.Parse(line.Split(':')[1], CultureInfo.InvariantCulture.NumberFormat);
                            } else if (line.StartsWith("alltimeRank:", StringComparison.OrdinalIgnoreCase)) {
                                alltimeRank = int.Parse(line.Split(':')[1], CultureInfo.InvariantCulture.NumberFormat);
                            } else if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase)) {
                                // An error line ends the read without storing anything or setting
                                // RankingsOffline; the finally block still clears
                                // LoadingRankingRecord.
                                return;
                            }
                        }

                        if (highScore != -1 && gamesPlayed != -1 && weeklyRank != -1 && alltimeRank != -1) {
                            RankingRecord newRanking = new RankingRecord(highScore, gamesPlayed, weeklyRank, alltimeRank);

                            if (RankingRecord != null) {
                                // We have to handle the case where old value is -1 in order to prevent incorrectly flagging
                                if (RankingRecord.WeeeklyRank <= 0 || newRanking.WeeeklyRank < RankingRecord.WeeeklyRank) {
                                    AppSettingsManager.SaladSettings.WeeklyRankFlag = 1;
                                }
                                else if (newRanking.WeeeklyRank > RankingRecord.WeeeklyRank) {
                                    AppSettingsManager.SaladSettings.WeeklyRankFlag = -1;
                                }

                                if (RankingRecord.AllTimeRank <= 0 || newRanking.AllTimeRank < RankingRecord.AllTimeRank)
                                {
                                    AppSettingsManager.SaladSettings.AllTimeRankFlag = 1;
                                }
                                else if (newRanking.AllTimeRank > RankingRecord.AllTimeRank)
                                {
                                    AppSettingsManager.SaladSettings.AllTimeRankFlag = -1;
                                }
                            }

                            RankingRecord = newRanking;
                        }
                        else if (highScore != -1 && gamesPlayed != -1 && weeklyRank == -1 && alltimeRank != -1)
                        {
                            // A reply with everything but the weekly rank resets the weekly flag
                            // to 0 and leaves the stored ranking unchanged.
                            AppSettingsManager.SaladSettings.WeeklyRankFlag = 0;
                        }
                    }
                }
            } catch (Exception e) {
                RankingsOffline = true;
            } finally {
                LoadingRankingRecord = false;
            }
        }

        /// <summary>
        /// Puts the live local list and the last ranking into the settings dictionary under fixed
        /// keys that LoadSettings reads back.
        /// </summary>
        public void SaveSettings(Dictionary<string, object> dict) {
            if (dict == null) {
                dict = new Dictionary<string, object>();
            }
            dict["localScores"] = localScores;
            dict["RankingRecord"]=RankingRecord;
        }

        public void LoadSettings(Dictionary<string, object> dict) {
            if (dict == null) {
                return;
            }
            // Missing keys leave the current values in place; a value of another type becomes null
            // through the as casts.
            if (dict.ContainsKey("localScores")) {
                localScores = dict["localScores"] as List<ScoreRecord>;
            }

            if (dict.ContainsKey("RankingRecord")) {
                RankingRecord=dict["RankingRecord"] as RankingRecord;
            }
        }
    }
}
