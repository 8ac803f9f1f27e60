/*
 * Names five round outcomes; None is the default zero value.
 */
namespace WhiteKnuckleBlackjack.Rules
{
    public enum RoundOutcome
    {
        None,
        PlayerWin,
        PlayerBlackjack,
        DealerWin,
        Push
    }
}
