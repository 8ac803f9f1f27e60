/*
 * Declares three economy modes: RunRoaches, FacilityCredits and PracticeChips.
 */
namespace WhiteKnuckleBlackjack;

internal enum EconomyMode
{
    RunRoaches,
    FacilityCredits,
    PracticeChips
}
