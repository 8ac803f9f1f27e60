/*
 * Runs one player's blackjack round against an automated dealer as a state machine over
 * RoundPhase. StartRound deals, Hit, Stand and DoubleDown act only in PlayerTurn, and every ending
 * goes through Settle into Settled. A call made in the wrong phase returns false and changes
 * nothing. Cards come from a seeded Shoe or from a given ICardSource.
 */
using System;

namespace WhiteKnuckleBlackjack.Rules
{
    public sealed class BlackjackGame
    {
        private readonly ICardSource _shoe;
        private readonly bool _dealerHitsSoft17;

        public Hand Player { get; } = new Hand();
        public Hand Dealer { get; } = new Hand();
        public RoundPhase Phase { get; private set; } = RoundPhase.Betting;
        public RoundOutcome Outcome { get; private set; } = RoundOutcome.None;
        public int Bet { get; private set; }
        public string Message { get; private set; } = "Set a wager and deal.";

        public bool HoleCardHidden => Phase == RoundPhase.PlayerTurn;

        public BlackjackGame(bool dealerHitsSoft17, int seed)
        {
            _dealerHitsSoft17 = dealerHitsSoft17;
            _shoe = new Shoe(seed);
        }

        public BlackjackGame(bool dealerHitsSoft17, ICardSource cardSource)
        {
            _dealerHitsSoft17 = dealerHitsSoft17;
            _shoe = cardSource ?? throw new ArgumentNullException(nameof(cardSource));
        }

        public bool StartRound(int bet)
        {
            // Settled is accepted as well as Betting, so the next round can start straight after a
            // settle without ReturnToBetting; no upper bet limit is checked here.
            if (Phase != RoundPhase.Betting && Phase != RoundPhase.Settled) return false;
            if (bet <= 0) return false;
            Player.Clear(); Dealer.Clear(); Bet = bet; Outcome = RoundOutcome.None;
            Player.Cards.Add(_shoe.Draw()); Dealer.Cards.Add(_shoe.Draw());
            Player.Cards.Add(_shoe.Draw()); Dealer.Cards.Add(_shoe.Draw());
            Phase = RoundPhase.PlayerTurn; Message = "Hit, stand, or double.";
            // Naturals resolve before the player acts: if either hand is a two-card 21, the round
            // settles at once.
            if (Player.IsBlackjack || Dealer.IsBlackjack) FinishNaturals();
            return true;
        }

        public bool Hit()
        {
            if (Phase != RoundPhase.PlayerTurn) return false;
            Player.Cards.Add(_shoe.Draw());
            // A bust settles without the dealer drawing; hitting to exactly 21 stands
            // automatically.
            if (Player.IsBust) Settle(RoundOutcome.DealerWin, "Bust. The house keeps the wager.");
            else if (Player.Value == 21) Stand();
            return true;
        }

        public bool Stand()
        {
            if (Phase != RoundPhase.PlayerTurn) return false;
            Phase = RoundPhase.DealerTurn; PlayDealer(); return true;
        }

        public bool DoubleDown()
        {
            if (Phase != RoundPhase.PlayerTurn || Player.Cards.Count != 2) return false;
            // Bet doubles before the card is drawn, so a double-down bust loses the doubled wager
            // and a win pays on it.
            Bet *= 2; Player.Cards.Add(_shoe.Draw());
            if (Player.IsBust) Settle(RoundOutcome.DealerWin, "Double-down bust.");
            else { Phase = RoundPhase.DealerTurn; PlayDealer(); }
            return true;
        }

        /// <summary>
        /// Returns the amount credited back, stake included. A bet of 10 gives 20 on a win, 10 on a
        /// push and 25 on blackjack; a bet of 3 on blackjack gives 7.5, rounded up to 8. DealerWin
        /// and None give 0.
        /// </summary>
        public int Payout()
        {
            switch (Outcome)
            {
                case RoundOutcome.PlayerBlackjack: return (int)Math.Ceiling(Bet * 2.5);
                case RoundOutcome.PlayerWin: return Bet * 2;
                case RoundOutcome.Push: return Bet;
                default: return 0;
            }
        }

        public void ReturnToBetting()
        {
            if (Phase != RoundPhase.Settled) return;
            Phase = RoundPhase.Betting; Outcome = RoundOutcome.None; Bet = 0; Message = "Set a wager and deal.";
        }

        private void FinishNaturals()
        {
            if (Player.IsBlackjack && Dealer.IsBlackjack) Settle(RoundOutcome.Push, "Two blackjacks. Push.");
            else if (Player.IsBlackjack) Settle(RoundOutcome.PlayerBlackjack, "Blackjack. Paid 3:2.");
            else Settle(RoundOutcome.DealerWin, "Dealer blackjack.");
        }

        private void PlayDealer()
        {
            // The dealer draws below 17, and with the soft-17 rule also on soft 17: A and 6 draw,
            // while 10 and 7 stand.
            while (Dealer.Value < 17 || (_dealerHitsSoft17 && Dealer.Value == 17 && Dealer.IsSoft))
                Dealer.Cards.Add(_shoe.Draw());
            // The player cannot be bust here, because Hit and DoubleDown settle busts first.
            if (Dealer.IsBust) Settle(RoundOutcome.PlayerWin, "Dealer busts. You win.");
            else if (Player.Value > Dealer.Value) Settle(RoundOutcome.PlayerWin, "You beat the dealer.");
            else if (Player.Value < Dealer.Value) Settle(RoundOutcome.DealerWin, "Dealer wins.");
            else Settle(RoundOutcome.Push, "Push. Wager returned.");
        }

        private void Settle(RoundOutcome outcome, string message)
        {
            Outcome = outcome; Message = message; Phase = RoundPhase.Settled;
        }
    }
}
