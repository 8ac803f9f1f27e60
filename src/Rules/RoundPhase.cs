/*
 * Names four round phases in order; Betting is the default zero value.
 */
namespace WhiteKnuckleBlackjack.Rules
{
    public enum RoundPhase
    {
        Betting,
        PlayerTurn,
        DealerTurn,
        Settled
    }
}
