/*
 * Drives BlackjackController and Wallet directly against a CL_GameManager object made by Run, and
 * reads the balances back from its roaches and credits. Each test gets a new ModConfig on
 * ConfigPath. Tests that change _config do so before they make the wallet they check.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using WhiteKnuckleBlackjack;
using WhiteKnuckleBlackjack.Rules;
using Xunit;

public class ControllerTests : Host
{
    private readonly ModConfig _config;
    private CL_GameManager _manager;

    public ControllerTests() { _config = new ModConfig(new ConfigFile(ConfigPath)); }

    private void Run(int roaches, int credits = 0)
    {
        _manager = new GameObject("CL_GameManager").AddComponent<CL_GameManager>();
        _manager.roaches = roaches;
        _manager.credits = credits;
    }

    private BlackjackController Controller() => new BlackjackController(_config, new ManualLogSource("test"));

    /// <summary>What a settled round gives back for a wager of 2, as the rules pay it.</summary>
    private static int Returned(RoundOutcome outcome) =>
        outcome == RoundOutcome.PlayerBlackjack ? 5 : outcome == RoundOutcome.PlayerWin ? 4 : outcome == RoundOutcome.Push ? 2 : 0;

    [Fact]
    public void TheWagerLeavesAtTheDealAndThePayoutComesOnce()
    {
        Run(100);
        var controller = Controller();
        var settled = RoundOutcome.None;
        controller.RoundSettled += outcome => settled = outcome;
        controller.DealOrNewRound();
        // A deal that settles at once has already paid out, so 98 (100 less the bet of 2) is
        // checked only while the player still has a turn.
        if (controller.Phase == RoundPhase.PlayerTurn) Assert.Equal(98, _manager.roaches);
        while (controller.Phase != RoundPhase.Settled) controller.Stand();
        Assert.Equal(98 + Returned(settled), _manager.roaches);
        // Once the round has settled, these calls must not pay anything more.
        controller.Stand();
        controller.Hit();
        controller.DoubleDown();
        Assert.Equal(98 + Returned(settled), _manager.roaches);
    }

    [Fact]
    public void ABrokePlayersDealIsRefused()
    {
        Run(0);
        var controller = Controller();
        controller.DealOrNewRound();
        Assert.Equal((RoundPhase.Betting, 0, 0), (controller.Phase, controller.SelectedBet, _manager.roaches));
    }

    [Fact]
    public void TheBetStaysWithinTheMaximumAndTheBalance()
    {
        Run(500);
        var controller = Controller();
        // Sixty raises stop at 100; when the balance then drops to 40, Tick lowers the bet to
        // match it.
        for (var i = 0; i < 60; i++) controller.IncreaseBet();
        Assert.Equal(100, controller.SelectedBet);
        _manager.roaches = 40;
        controller.Tick();
        Assert.Equal(40, controller.SelectedBet);
    }

    [Fact]
    public void BetDownKeepsTheMinimumAndTheDealIsTaken()
    {
        Run(100);
        var controller = Controller();
        controller.DecreaseBet();
        Assert.Equal(2, controller.SelectedBet);
        controller.DealOrNewRound();
        Assert.NotEqual(RoundPhase.Betting, controller.Phase);
    }

    [Fact]
    public void RunRoachesAndCreditsAreCapped()
    {
        // 990 + 20 is capped at 999. Spending 9990 credits leaves 0, so spending 1 more fails.
        // Adding 10020 is capped at 9999, and the roaches stay at 999.
        Run(990, 9990);
        var roaches = new Wallet(_config);
        roaches.Add(20);
        Assert.Equal(999, _manager.roaches);
        _config.Economy.Value = EconomyMode.FacilityCredits;
        var credits = new Wallet(_config);
        Assert.True(credits.TrySpend(9990));
        Assert.False(credits.TrySpend(1));
        credits.Add(10020);
        Assert.Equal((9999, 999), (_manager.credits, _manager.roaches));
    }

    [Fact]
    public void PracticeChipsLeaveTheGameAloneAndStandInWhenTheGameManagerFails()
    {
        Run(50);
        _config.Economy.Value = EconomyMode.PracticeChips;
        var practice = new Wallet(_config);
        // Practice chips start at 100 here (100 - 30 = 70), and the manager's 50 roaches are
        // untouched.
        Assert.True(practice.TrySpend(30));
        Assert.Equal((70, 50), (practice.Balance, _manager.roaches));

        _config.Economy.Value = EconomyMode.RunRoaches;
        // With no game manager, the roach wallet falls back to a balance of 100 of its own and
        // spends from it.
        Object.Destroy(_manager.gameObject);
        var fallback = new Wallet(_config);
        Assert.Equal(100, fallback.Balance);
        fallback.TrySpend(10);
        Assert.Equal(90, fallback.Balance);
    }
}
