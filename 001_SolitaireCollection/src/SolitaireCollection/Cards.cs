using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;
using System.Runtime.Serialization;

namespace SolitaireCollection
{
	// Suit of Cards, Clubs, Hearts, Spades, Diamonds
	// may not be any variance in these values, for the card selection box
	// has the values hard-coded.
    [DataContract]
	public enum Suit 
	{ 
        [EnumMember] Clubs, 
        [EnumMember] Diamonds, 
        [EnumMember] Hearts, 
        [EnumMember] Spades,
        /// <summary>
        /// This marker sits after the four real suits, so code that relies on the suit values stays
        /// in 0 to 3.
        /// </summary>
        [EnumMember] NoCard,
	};

    // rank of cards.
    [DataContract]
    public enum Rank
    {
        [EnumMember] King,
        [EnumMember] Queen,
        [EnumMember] Jack,
        [EnumMember] Ten,
        [EnumMember] Nine,
        [EnumMember] Eight,
        [EnumMember] Seven,
        [EnumMember] Six,
        [EnumMember] Five,
        [EnumMember] Four,
        [EnumMember] Three,
        [EnumMember] Two,
        [EnumMember] Ace
    };
}
