/*
 * Data-contract record of a player's high score, games played, weekly and all-time ranks, and last
 * update time.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Salad {
	[DataContract]
	public class RankingRecord {
		[DataMember]
		public int WeeeklyRank;

		[DataMember]
		public int AllTimeRank;

		[DataMember]
		public int HighScore;

		[DataMember]
		public int GamesPlayed;

		[DataMember]
		public DateTime LastUpdated;

		/// <summary>
		/// LastUpdated is not set here, so it keeps DateTime's default value until something
		/// assigns it.
		/// </summary>
		public RankingRecord(int highScore, int gamesPlayed, int weeklyRank, int alltimeRank) {
			this.HighScore = highScore;
			this.GamesPlayed = gamesPlayed;
			this.WeeeklyRank = weeklyRank;
			this.AllTimeRank = alltimeRank;
		}
	}
}
