/*
 * Holds the app's saved state in one data-contract object: the chosen themes and per-game options,
 * played and won counters, high scores and the Vegas total, and a keyed bag of data for the game
 * in progress. GamesPlayed and SerializationTypes have no DataMember, so they are not stored with
 * the rest. GamesPlayed is recomputed from the counters on every read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


using SolitaireCollection;

namespace Salad
{
    [DataContract]
    public class AppSettings
    {
        /// <summary>
        /// Each new settings object gets this value in ScoreVersion, while a stored object keeps
        /// the version it was saved with.
        /// </summary>
        public const int CUR_UPDATE = 1;
        /// <summary>
        /// Data-contract deserialization does not run field initializers, so a member missing from
        /// stored data comes back as 0, false or null rather than the value shown here.
        /// </summary>
        [DataMember]
        public int ScoreVersion = CUR_UPDATE;
        [DataMember]
        public bool ReviewedGameAlready = false;
        /// <summary>
        /// NoGameInProgress means there is no game in progress to resume.
        /// </summary>
        [DataMember]
        public CurrentGame CurrentGame = CurrentGame.NoGameInProgress;
        [DataMember]
        public int BackgroundTheme = 0;
        [DataMember]
        public int CardTheme = 0;
        [DataMember]
        public SpiderGameMode SpiderMode = SpiderGameMode.Mini;
        [DataMember]
        public SpiderGameDifficulty SpiderDifficulty = SpiderGameDifficulty.Beginner;
        [DataMember]
        public KlondikeDrawMode KlondikeDraw = KlondikeDrawMode.OneCard;
        [DataMember]
        public KlondikeScoringMode KlondikeScoring = KlondikeScoringMode.VegasScoring;
        [DataMember]
        public KlondikeDifficulty KlondikeDifficulty = KlondikeDifficulty.Easy;
        [DataMember]
        public FreeCellDifficulty FreeCellDifficulty = FreeCellDifficulty.Easy;
        [DataMember]
        public int KlondikeOneDrawGamesPlayed = 0;
        [DataMember]
        public int KlondikeOneDrawGamesWon = 0;
        [DataMember]
        public int KlondikeThreeDrawGamesPlayed = 0;
        [DataMember]
        public int KlondikeThreeDrawGamesWon = 0;
        [DataMember]
        public int SpiderClassicGamesPlayed = 0;
        [DataMember]
        public int SpiderClassicGamesWon = 0;
        [DataMember]
        public int SpiderMiniGamesPlayed = 0;
        [DataMember]
        public int SpiderMiniGamesWon = 0;
        [DataMember]
        public int TriPeaksGamesPlayed = 0;
        [DataMember]
        public int TriPeaksGamesWon = 0;
        [DataMember]
        public int FreeCellGamesPlayed = 0;
        [DataMember]
        public int FreeCellGamesWon = 0;
        [DataMember]
        public int KlondikeHighScore = 0;
        [DataMember]
        public int VegasTotal = 0;
        [DataMember]
        public int BeginnerHighScore = 0;
        [DataMember]
        public int IntermediateHighScore = 0;
        [DataMember]
        public int ExpertHighScore = 0;
        [DataMember]
        public int TriPeaksHighScore = 0;
        [DataMember]
        public int FreeCellGameNumber = 0;

        /// <summary>
        /// Adds up all six played counters: 4 one-draw Klondike games and 3 FreeCell games give 7.
        /// </summary>
        public int GamesPlayed { get { return KlondikeOneDrawGamesPlayed + KlondikeThreeDrawGamesPlayed
                                            + SpiderMiniGamesPlayed + SpiderClassicGamesPlayed + TriPeaksGamesPlayed + FreeCellGamesPlayed; } }
        /// <summary>
        /// The values are typed object, so a data-contract serializer has to be told their concrete
        /// types. SerializationTypes lists int arrays, score-record lists, cards and card lists,
        /// along with the two settings classes.
        /// </summary>
        [DataMember]
        public Dictionary<string, object> CurrentGameData = new Dictionary<string, object>();
        public static Type[] SerializationTypes = {
            typeof(SaladSettings), typeof(AppSettings),
        typeof(int[]),typeof(List<ScoreRecord>),
        typeof(Card), typeof(List<Card>)
        };
    }



}
