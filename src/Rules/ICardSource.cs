/*
 * Declares one operation for card providers: Draw returns a Card.
 */
namespace WhiteKnuckleBlackjack.Rules
{
    public interface ICardSource
    {
        Card Draw();
    }
}
