/*
 * Models cards, hand totals and a draw pile for blackjack. Hand scores aces as 1 and lifts one to
 * 11 when that does not bust. HandReadout formats a hand with one card optionally masked, and Shoe
 * deals from one shuffled 52-card deck that it rebuilds when low.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WhiteKnuckleBlackjack.Rules
{
    [Serializable]
    public readonly struct Card
    {
        public readonly int Rank;
        public readonly int Suit;
        public Card(int rank, int suit) { Rank = rank; Suit = suit; }
        public int HardValue => Rank == 1 ? 1 : Math.Min(Rank, 10);
        public string ShortName
        {
            get
            {
                string rank = Rank == 1 ? "A" : Rank == 11 ? "J" : Rank == 12 ? "Q" : Rank == 13 ? "K" : Rank.ToString();
                // Any suit value other than 0, 1 or 2 prints as clubs.
                string suit = Suit == 0 ? "♠" : Suit == 1 ? "♥" : Suit == 2 ? "♦" : "♣";
                return rank + suit;
            }
        }
    }

    [Serializable]
    public sealed class Hand
    {
        public List<Card> Cards { get; } = new List<Card>();
        public int Value
        {
            get
            {
                int total = Cards.Sum(card => card.HardValue);
                int aces = Cards.Count(card => card.Rank == 1);
                while (aces-- > 0 && total + 10 <= 21) total += 10;
                return total;
            }
        }
        public bool IsSoft
        {
            get
            {
                int total = Cards.Sum(card => card.HardValue);
                // A and 6 is soft 17, while A, 6 and 10 is hard 17.
                return Cards.Any(card => card.Rank == 1) && total + 10 <= 21;
            }
        }
        /// <summary>
        /// A three-card 21 is not a blackjack.
        /// </summary>
        public bool IsBlackjack => Cards.Count == 2 && Value == 21;
        public bool IsBust => Value > 21;
        public void Clear() { Cards.Clear(); }
        public override string ToString() { return string.Join(" ", Cards.Select(card => card.ShortName)) + $"  [{Value}]"; }
    }

    public static class HandReadout
    {
        public static string Cards(Hand hand, int hiddenCardIndex = -1)
        {
            if (hand == null) throw new ArgumentNullException(nameof(hand));
            if (hand.Cards.Count == 0) return "--";

            string[] parts = new string[hand.Cards.Count];
            for (int i = 0; i < hand.Cards.Count; i++) parts[i] = i == hiddenCardIndex ? "??" : hand.Cards[i].ShortName;
            return string.Join(" ", parts);
        }

        public static string Total(Hand hand, int hiddenCardIndex = -1)
        {
            if (hand == null) throw new ArgumentNullException(nameof(hand));
            if (hand.Cards.Count == 0) return "--";
            // An index outside the hand gives the full total with no "+?", just as Cards then
            // hides nothing.
            if (hiddenCardIndex < 0 || hiddenCardIndex >= hand.Cards.Count) return hand.Value.ToString();

            int total = 0;
            int aces = 0;
            for (int i = 0; i < hand.Cards.Count; i++)
            {
                if (i == hiddenCardIndex) continue;
                Card card = hand.Cards[i];
                total += card.HardValue;
                if (card.Rank == 1) aces++;
            }
            while (aces-- > 0 && total + 10 <= 21) total += 10;
            return total + "+?";
        }
    }

    public sealed class Shoe : ICardSource
    {
        private readonly Random _random;
        private readonly List<Card> _cards = new List<Card>(52);

        public Shoe(int seed)
        {
            _random = new Random(seed);
            ResetAndShuffle();
        }

        public Card Draw()
        {
            // When fewer than 10 cards remain, they are dropped and a fresh shuffled deck replaces
            // them before the draw.
            if (_cards.Count < 10) ResetAndShuffle();
            Card card = _cards[_cards.Count - 1];
            _cards.RemoveAt(_cards.Count - 1);
            return card;
        }

        private void ResetAndShuffle()
        {
            _cards.Clear();
            for (int suit = 0; suit < 4; suit++)
                for (int rank = 1; rank <= 13; rank++)
                    _cards.Add(new Card(rank, suit));
            // Fisher–Yates shuffle: each position from the end swaps with a random index at or
            // below it, so the same seed gives the same order.
            for (int i = _cards.Count - 1; i > 0; i--)
            {
                int j = _random.Next(i + 1);
                Card temp = _cards[i]; _cards[i] = _cards[j]; _cards[j] = temp;
            }
        }
    }
}
