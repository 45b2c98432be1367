using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Salad {
	/// <summary>
	/// Represents a record associated with a user's scoring entity.
	/// </summary>
	[DataContract]
	public class ScoreRecord {
		/// <summary>
		/// The unique identifier associated with the player using this application.
		/// </summary>
		[DataMember]
		public string PlayerId { get; set; }

		/// <summary>
		/// The player's name.
		/// </summary>
		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// The player's score.
		/// </summary>
		[DataMember]
		public int Score { get; set; }

		/// <summary>
		/// The DateTime value associated with this scoring entity.
		/// </summary>
		[DataMember]
		public DateTime Time { get; set; }

		/// <summary>
		/// The serialized rank, which has no documentation.
		/// </summary>
		[DataMember]
		public int Rank { get; set; }

		/// <summary>
		/// Creates a new ScoreRecord instance.
		/// </summary>
		/// <param name="name">The player's name.</param>
		/// <param name="score">The player's score.</param>
		public ScoreRecord(string name, int score) {
			this.Name = name;
			this.Score = score;
			// Uses local time, not UTC.
			this.Time = DateTime.Now;
		}

		/// <summary>
		/// Sorts in descending order by score. The subtraction can overflow for scores of opposite
		/// sign with a large magnitude.
		/// </summary>
		public static Comparison<ScoreRecord> Comparer = delegate(ScoreRecord x, ScoreRecord y) {
			return y.Score - x.Score;
		};
	}
}
