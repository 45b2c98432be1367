/*
 * Declares the data-contract enums that persist which game is in progress and each game's
 * difficulty, mode and scoring choices. Also declares an interface for writing state into a
 * string-keyed dictionary and reading it back.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;

// many of the enums for Stuff.
namespace Salad
{
    /// <summary>
    /// SolitaireGame records the visible game screen here on deactivation and chooses the screen to
    /// restore from it on load.
    /// </summary>
    [DataContract]
    public enum CurrentGame
    {
        [EnumMember] NoGameInProgress,
        [EnumMember] Klondike,
        [EnumMember] TriPeaks,
        [EnumMember] Spider,
        [EnumMember] FreeCell,
    }

    [DataContract]
    public enum FreeCellDifficulty
    {
        [EnumMember] Easy,
        [EnumMember] Hard,
        [EnumMember] Custom,
    }

    [DataContract]
    public enum KlondikeDifficulty
    {
        [EnumMember] Easy,
        [EnumMember] Hard,
    }

    [DataContract]
    public enum KlondikeDrawMode
    {
        /// <summary>
        /// Each value equals the number of cards drawn per turn.
        /// </summary>
        [EnumMember] OneCard = 1,
        [EnumMember] ThreeCard = 3,
    }

    [DataContract]
    public enum KlondikeScoringMode
    {
        [EnumMember] StandardScoring,
        [EnumMember] VegasScoring,
        [EnumMember] NoScoring,
    }

    [DataContract]
    public enum SpiderGameDifficulty
    {
        [EnumMember] Beginner,
        [EnumMember] Intermediate,
        [EnumMember] Expert,
    }

    [DataContract]
    public enum SpiderGameMode
    {
        [EnumMember] Regular,
        [EnumMember] Mini,
    }

    public interface IAppSettings
    {
        void SaveSettings(Dictionary<string, object> dict);

        void LoadSettings(Dictionary<string, object> dict);
    }
}
