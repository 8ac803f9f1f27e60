/*
 * xUnit tests drive BlackjackGame through a scripted Deck, so every card of a round is known in
 * advance. Each test starts a round with a wager, plays actions, then checks phase, outcome,
 * payout, dealer cards and message. The last tests check Hand values, HandReadout text and Shoe
 * dealing directly.
 */
using System.Collections.Generic;
using System.Linq;
using WhiteKnuckleBlackjack.Rules;
using Xunit;

public class RulesTests
{
    /// <summary>Deals the given ranks in order (player, dealer, player, dealer, then draws), all spades.</summary>
    private sealed class Deck : ICardSource
    {
        /// <summary>
        /// A test that supplies too few ranks fails when Dequeue throws on the empty queue.
        /// </summary>
        private readonly Queue<int> _ranks;
        public Deck(params int[] ranks) { _ranks = new Queue<int>(ranks); }
        public Card Draw() => new Card(_ranks.Dequeue(), Suit.Spades);
    }

    /// <summary>
    /// Without the flag the dealer stands on soft 17.
    /// </summary>
    private static BlackjackGame Game(params int[] ranks) => Game(false, ranks);
    private static BlackjackGame Game(bool soft17, params int[] ranks) => new BlackjackGame(soft17, new Deck(ranks));

    [Fact]
    public void NaturalsSettleOnTheDealWithoutTheDealerDrawing()
    {
        // Player A+K against dealer 9+8; the 3 wager returns 8, and the dealer keeps two cards.
        var player = Game(1, 9, 13, 8);
        Assert.True(player.StartRound(3));
        Assert.Equal((RoundPhase.Settled, RoundOutcome.PlayerBlackjack, 8), (player.Phase, player.Outcome, player.Payout()));
        Assert.Equal(2, player.Dealer.Cards.Count);

        // Dealer A+Q beats the player's 17 on the deal.
        var dealer = Game(9, 1, 8, 12);
        dealer.StartRound(2);
        Assert.Equal((RoundOutcome.DealerWin, 0), (dealer.Outcome, dealer.Payout()));

        // Two naturals push, so the 4 stake comes back.
        var both = Game(1, 1, 10, 10);
        both.StartRound(4);
        Assert.Equal((RoundOutcome.Push, 4), (both.Outcome, both.Payout()));
    }

    [Fact]
    public void DealerDrawsBelowSeventeenAndOnSoftSeventeenOnlyWhenSet()
    {
        // Dealer A+6 is soft 17 and stands; the player's 19 wins, and the 2 stake returns 4.
        var stands = Game(10, 1, 9, 6, 5);
        stands.StartRound(2);
        stands.Stand();
        Assert.Equal(2, stands.Dealer.Cards.Count);
        Assert.Equal((RoundOutcome.PlayerWin, 4), (stands.Outcome, stands.Payout()));

        // With soft17 set, A+6 draws 4 for 21, beating the player's 19.
        var hits = Game(true, 10, 1, 9, 6, 4);
        hits.StartRound(2);
        hits.Stand();
        Assert.Equal(new[] { 1, 6, 4 }, hits.Dealer.Cards.Select(card => card.Rank));
        Assert.Equal(RoundOutcome.DealerWin, hits.Outcome);

        var push = Game(10, 10, 8, 8);
        push.StartRound(2);
        push.Stand();
        Assert.Equal((RoundOutcome.Push, 2, "Push. Wager returned."), (push.Outcome, push.Payout(), push.Message));

        // Dealer 12 draws 3 to reach 15, then 10 to reach 25 and bust.
        var low = Game(10, 10, 8, 2, 3, 10);
        low.StartRound(2);
        low.Stand();
        Assert.Equal((25, RoundOutcome.PlayerWin, "Dealer busts. You win."), (low.Dealer.Value, low.Outcome, low.Message));
    }

    [Fact]
    public void HittingToTwentyOneStandsByItselfAndABustLoses()
    {
        // 5+6 hits a 10 for 21, which ends the turn; the dealer's 17 then loses.
        var game = Game(5, 10, 6, 7, 10);
        game.StartRound(2);
        Assert.True(game.Hit());
        Assert.Equal((RoundPhase.Settled, RoundOutcome.PlayerWin), (game.Phase, game.Outcome));

        // 16 hits 9 for 25, which settles at once, so the dealer never draws.
        var bust = Game(10, 10, 6, 7, 9);
        bust.StartRound(2);
        bust.Hit();
        Assert.Equal((RoundOutcome.DealerWin, 0, 2), (bust.Outcome, bust.Payout(), bust.Dealer.Cards.Count));
    }

    [Fact]
    public void DoublingTakesOneCardAndPaysOnTheDoubledStake()
    {
        // 11 doubles, draws exactly one 10 for 21, and 18 loses; the stake becomes 6 and returns
        // 12.
        var game = Game(5, 10, 6, 8, 10);
        game.StartRound(3);
        Assert.True(game.DoubleDown());
        Assert.Equal((6, 3, RoundOutcome.PlayerWin, 12), (game.Bet, game.Player.Cards.Count, game.Outcome, game.Payout()));

        // Once a hit has given the hand a third card, doubling is refused.
        var late = Game(2, 10, 3, 8, 2, 10);
        late.StartRound(2);
        late.Hit();
        Assert.False(late.DoubleDown());
    }

    [Fact]
    public void ActionsInTheWrongPhaseAreRefused()
    {
        var game = Game(10, 10, 9, 7);
        // Before a deal, no action is accepted.
        Assert.False(game.Hit() || game.Stand() || game.DoubleDown());
        // A zero wager is refused.
        Assert.False(game.StartRound(0));
        Assert.True(game.StartRound(2));
        Assert.False(game.StartRound(2));
        game.Stand();
        Assert.Equal(RoundOutcome.PlayerWin, game.Outcome);
        Assert.False(game.Hit());
        game.ReturnToBetting();
        Assert.Equal((RoundPhase.Betting, 0, "Set a wager and deal."), (game.Phase, game.Bet, game.Message));
    }

    [Fact]
    public void AcesCountElevenWhileTheHandStaysAtTwentyOneOrLess()
    {
        var hand = new Hand();
        // A+A+9 counts one ace as 11, giving a soft 21.
        hand.Cards.AddRange(new[] { new Card(1, 0), new Card(1, 1), new Card(9, 2) });
        Assert.Equal((21, true), (hand.Value, hand.IsSoft));
        // A fourth card forces both aces to 1; the total is still 21, but the hand is neither soft
        // nor a blackjack.
        hand.Cards.Add(new Card(10, 3));
        Assert.Equal((21, false, false), (hand.Value, hand.IsSoft, hand.IsBlackjack));
    }

    [Fact]
    public void TheHiddenCardIsLeftOutOfTheReadout()
    {
        var hand = new Hand();
        hand.Cards.AddRange(new[] { new Card(1, Suit.Spades), new Card(13, Suit.Hearts) });
        // The number is the index of the hidden card; -1, or an index past the hand, shows
        // everything.
        Assert.Equal(("A♠ ??", "11+?"), (HandReadout.Cards(hand, 1), HandReadout.Total(hand, 1)));
        Assert.Equal(("A♠ K♥", "21"), (HandReadout.Cards(hand, -1), HandReadout.Total(hand, 5)));
    }

    [Fact]
    public void TheShoeDealsAWholeDeckThenReshufflesBelowTenCards()
    {
        var shoe = new Shoe(7);
        // 43 draws leave 9 of 52 cards, under ten, so the next draw reshuffles.
        var firstDeck = Enumerable.Range(0, 43).Select(_ => shoe.Draw()).ToList();
        Assert.Equal(43, firstDeck.Distinct().Count());
        var afterReshuffle = Enumerable.Range(0, 43).Select(_ => shoe.Draw()).ToList();
        Assert.Equal(43, afterReshuffle.Distinct().Count());
        Assert.Equal(43, afterReshuffle.Intersect(firstDeck).Count() + afterReshuffle.Except(firstDeck).Count());
        // The reshuffled deck deals cards already seen in the first.
        Assert.NotEmpty(afterReshuffle.Intersect(firstDeck));
        // The same seed always deals the same first card.
        Assert.Equal(firstDeck[0], new Shoe(7).Draw());
    }
}
