namespace WhiteKnuckleBlackjack.Rules
{
    /// <summary>
    /// Card.Suit values, in the order Card.ShortName reads them.
    /// </summary>
    public static class Suit
    {
        public const int Spades = 0;
        public const int Hearts = 1;
        public const int Diamonds = 2;
        public const int Clubs = 3;
    }
}
