/*
 * Connects the table UI to a BlackjackGame and a Wallet. Before StartRound or DoubleDown it
 * deducts the stake, and it refunds the stake if the game refuses the action. After each action it
 * credits the payout once per settled round, raises RoundSettled and then Changed. Tick polls the
 * wallet so that balance changes made elsewhere trigger Changed, and during betting it re-clamps
 * the selected bet. The selected bet stays within the configured minimum and maximum and never
 * exceeds the balance.
 */
using BepInEx.Logging;
using WhiteKnuckleBlackjack.Rules;

namespace WhiteKnuckleBlackjack;

internal sealed class BlackjackController : System.IDisposable
{
    private readonly ModConfig _config;
    private readonly ManualLogSource _log;
    private readonly BlackjackGame _game;
    private readonly Wallet _wallet;
    private bool _payoutApplied;
    /// <summary>
    /// Holds the balance as of the last Changed, so Tick can detect changes made outside this
    /// class.
    /// </summary>
    private int _observedWalletBalance;

    internal event System.Action Changed;
    internal event System.Action<RoundOutcome> RoundSettled;

    internal BlackjackController(ModConfig config, ManualLogSource log)
    {
        _config = config;
        _log = log;
        _wallet = new Wallet(config);
        var seed = System.Environment.TickCount;
        _game = new BlackjackGame(config.DealerHitsSoft17.Value, seed);
        // ClampBet reads WalletBalance, so _wallet must be created first.
        SelectedBet = ClampBet(config.MinimumBet.Value);
        _observedWalletBalance = _wallet.Balance;
    }

    internal int SelectedBet { get; private set; }
    internal int WalletBalance => _wallet.Balance;
    /// <summary>
    /// Doubling needs exactly the first two cards and enough balance to match the current bet.
    /// </summary>
    internal bool CanDouble =>
        _game.Phase == RoundPhase.PlayerTurn &&
        _game.Player.Cards.Count == 2 &&
        WalletBalance >= _game.Bet;
    internal string StatusLine => _game.Message;
    internal string PlayerDisplay =>
        _game.Player.Cards.Count == 0 ? "--" : _game.Player.ToString();
    internal string PlayerHandReadout =>
        HandReadout.Cards(_game.Player, -1);
    internal string PlayerTotalReadout =>
        HandReadout.Total(_game.Player, -1);
    internal string DealerHandReadout =>
        HandReadout.Cards(_game.Dealer, _game.HoleCardHidden ? 1 : -1);
    internal string DealerTotalReadout =>
        HandReadout.Total(_game.Dealer, _game.HoleCardHidden ? 1 : -1);
    internal string DealerDisplay
    {
        get
        {
            if (_game.Dealer.Cards.Count == 0)
                return "--";
            if (!_game.HoleCardHidden)
                return _game.Dealer.ToString();

            var upcard = _game.Dealer.Cards[0];
            // Example: an upcard with hard value 10 shows its short name, a "??" placeholder and
            // "[10+]".
            return upcard.ShortName + "  ??  [" + upcard.HardValue + "+]";
        }
    }
    internal Hand PlayerHand => _game.Player;
    internal Hand DealerHand => _game.Dealer;
    internal bool HideDealerHoleCard => _game.HoleCardHidden;
    internal RoundPhase Phase => _game.Phase;

    internal void Tick()
    {
        var changed = false;
        var wallet = _wallet.Balance;
        if (wallet != _observedWalletBalance)
        {
            _observedWalletBalance = wallet;
            changed = true;
        }

        // The bet is only re-clamped between rounds, because mid-round the stake has already been
        // taken.
        if (_game.Phase == RoundPhase.Betting)
        {
            var clamped = ClampBet(SelectedBet);
            if (clamped != SelectedBet)
            {
                SelectedBet = clamped;
                changed = true;
            }
        }

        if (changed) RaiseChanged();
    }

    internal void IncreaseBet()
    {
        if (_game.Phase is RoundPhase.PlayerTurn or RoundPhase.DealerTurn) return;
        // Max(1, ...) keeps a zero or negative step from freezing the bet.
        SelectedBet = ClampBet(SelectedBet + System.Math.Max(1, _config.BetStep.Value));
        RaiseChanged();
    }

    internal void DecreaseBet()
    {
        if (_game.Phase is RoundPhase.PlayerTurn or RoundPhase.DealerTurn) return;
        SelectedBet = ClampBet(SelectedBet - System.Math.Max(1, _config.BetStep.Value));
        RaiseChanged();
    }

    internal void DealOrNewRound()
    {
        if (_game.Phase is RoundPhase.PlayerTurn or RoundPhase.DealerTurn) return;
        // From Settled, a single press clears the table and deals.
        if (_game.Phase == RoundPhase.Settled) _game.ReturnToBetting();

        SelectedBet = ClampBet(SelectedBet);
        // ClampBet gives 0 on an empty wallet, which blocks the deal. Otherwise TrySpend deducts
        // the stake here.
        if (SelectedBet <= 0 || !_wallet.TrySpend(SelectedBet))
        {
            _log.LogMessage("Blackjack: not enough roaches/chips for that wager.");
            RaiseChanged();
            return;
        }

        // Reset before StartRound so that a round StartRound settles at once is still paid.
        _payoutApplied = false;
        if (!_game.StartRound(SelectedBet))
        {
            // The game refused the round, so the stake is returned.
            _wallet.Add(SelectedBet);
            return;
        }

        ApplyPayoutIfSettled();
        RaiseChanged();
    }

    internal void Hit()
    {
        if (!_game.Hit()) return;
        ApplyPayoutIfSettled();
        RaiseChanged();
    }

    internal void Stand()
    {
        if (!_game.Stand()) return;
        ApplyPayoutIfSettled();
        RaiseChanged();
    }

    internal void DoubleDown()
    {
        if (!CanDouble) return;

        // Reading the bet before DoubleDown makes the extra stake equal to the original wager.
        var extra = _game.Bet;
        if (!_wallet.TrySpend(extra)) return;
        if (!_game.DoubleDown())
        {
            _wallet.Add(extra);
            return;
        }

        ApplyPayoutIfSettled();
        RaiseChanged();
    }

    private void ApplyPayoutIfSettled()
    {
        // Every action calls this method, and the flag keeps a settled round from being paid
        // twice.
        if (_game.Phase != RoundPhase.Settled || _payoutApplied) return;
        _payoutApplied = true;
        var payout = _game.Payout();
        if (payout > 0) _wallet.Add(payout);
        RoundSettled?.Invoke(_game.Outcome);
    }

    private int ClampBet(int value)
    {
        // Example: minimum 5, maximum 100, balance 40. A value of 3 becomes 5, and a value of 200
        // becomes 100 and then 40. With a balance of 2 the result is 2, below the minimum. The
        // ceiling never falls below the floor.
        var floor = System.Math.Max(1, _config.MinimumBet.Value);
        var ceiling = System.Math.Max(floor, _config.MaximumBet.Value);
        var affordable = System.Math.Max(0, WalletBalance);
        return System.Math.Max(0, System.Math.Min(System.Math.Min(System.Math.Max(value, floor), ceiling), affordable));
    }

    private void RaiseChanged()
    {
        // Syncs the observed balance so that Tick does not announce the same change again.
        _observedWalletBalance = _wallet.Balance;
        Changed?.Invoke();
    }

    public void Dispose()
    {
    }
}
