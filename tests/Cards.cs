using System;
using System.Collections.Generic;
using System.Linq;
using SolitaireCollection;

namespace Tests
{
    /// <summary>Cards written as "10H", "KS", "AD".</summary>
    public static class Cards
    {
        public static Card C(string name)
        {
            string rank = name.Substring(0, name.Length - 1);
            Suit suit = "CDHS".IndexOf(name[name.Length - 1]) switch { 0 => Suit.Clubs, 1 => Suit.Diamonds, 2 => Suit.Hearts, _ => Suit.Spades };
            Rank[] ranks = { Rank.Ace, Rank.Two, Rank.Three, Rank.Four, Rank.Five, Rank.Six, Rank.Seven, Rank.Eight, Rank.Nine, Rank.Ten, Rank.Jack, Rank.Queen, Rank.King };
            int index = Array.IndexOf(new[] { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" }, rank);
            return new Card(ranks[index], suit);
        }

        public static List<Card> Pile(params string[] names)
        {
            return names.Select(C).ToList();
        }

        /// <summary>Every card of a suit from the Ace up to the given rank, as a foundation holds them.</summary>
        public static List<Card> Run(char suit, int highest)
        {
            var names = new[] { "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K" };
            return names.Take(highest).Select(n => C(n + suit)).ToList();
        }
    }
}
