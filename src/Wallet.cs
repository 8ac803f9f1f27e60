/*
 * Reads and writes chips in the store chosen by the Economy setting at each access. RunRoaches
 * maps to CL_GameManager.GetRoaches(false), FacilityCredits to GetRoaches(true), and any other
 * mode to a private practice count. If a game call throws, both reads and writes fall back to the
 * practice count.
 */
namespace WhiteKnuckleBlackjack;

internal sealed class Wallet
{
    private readonly ModConfig _config;
    private int _practiceBalance;

    internal Wallet(ModConfig config)
    {
        _config = config;
        // A negative configured start becomes 0.
        _practiceBalance = System.Math.Max(0, config.PracticeStartingChips.Value);
    }

    internal int Balance
    {
        get
        {
            try
            {
                return _config.Economy.Value switch
                {
                    EconomyMode.RunRoaches => CL_GameManager.GetRoaches(false),
                    EconomyMode.FacilityCredits => CL_GameManager.GetRoaches(true),
                    _ => _practiceBalance
                };
            }
            catch
            {
                // This keeps the wallet usable when the game calls throw.
                return _practiceBalance;
            }
        }
    }

    internal bool TrySpend(int amount)
    {
        if (amount <= 0 || Balance < amount)
            return false;

        Set(Balance - amount);
        return true;
    }

    internal void Add(int amount)
    {
        if (amount <= 0) return;
        Set(Balance + amount);
    }

    private void Set(int value)
    {
        // Balances never go negative.
        value = System.Math.Max(0, value);
        try
        {
            switch (_config.Economy.Value)
            {
                case EconomyMode.RunRoaches:
                    // Values above 999 are capped: 990 plus a payout of 20 stores 999, and the
                    // excess is lost. Facility credits cap at 9999 in the same way.
                    CL_GameManager.SetRoaches(System.Math.Min(999, value), false);
                    break;
                case EconomyMode.FacilityCredits:
                    CL_GameManager.SetRoaches(System.Math.Min(9999, value), true);
                    break;
                default:
                    _practiceBalance = value;
                    break;
            }
        }
        catch
        {
            // A failed game write lands in the practice count instead.
            _practiceBalance = value;
        }
    }
}
