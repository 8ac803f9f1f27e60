/*
 * Each test boots the plug-in with GameWorld.Start and drives it with text commands such as key
 * names, wait, walk, enter, press and scene. It then checks the table transform, the log, the
 * status text, the readouts, the GUI labels and the started effects that Host exposes. Tests that
 * need other settings call SaveSettings before starting. Manager finds the one CL_GameManager, so
 * a test can read or set its roaches and safe flag.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using WhiteKnuckleBlackjack;
using Xunit;

/// <summary>One test a job of shared/SCOPE.md, through the plug-in as the loader and the game start it.</summary>
public class JobTests : Host
{
    /// <summary>
    /// Single throws unless exactly one manager exists, so a duplicate also fails the test.
    /// </summary>
    private static CL_GameManager Manager => Resources.FindObjectsOfTypeAll<CL_GameManager>().Single();

    [Fact]
    public void LoadingBindsTheSettingsHooksTheGameAndStartsTheRuntime()
    {
        var world = GameWorld.Start();
        Assert.Contains("Enabled = True", File.ReadAllText(ConfigPath));
        Assert.Equal(4, Regex.Matches(Log, @"Blackjack hook \w+\.\w+ installed=True").Count);
        Assert.Contains($"{Plugin.PluginName} {Plugin.PluginVersion} loaded", Log);
        Assert.Contains("Blackjack runtime update loop started.", Log);
        // The runtime driver object must survive a scene load.
        Engine.LoadScene("Next");
        Assert.NotNull(Resources.FindObjectsOfTypeAll<GameObject>().SingleOrDefault(item => item.name == "WK_Blackjack_RuntimeDriver"));
        // Destroying the Plugin component must not stop the runtime: half a second later the key
        // hint still leads the status.
        Object.Destroy(Resources.FindObjectsOfTypeAll<Plugin>().Single());
        world.Run("wait 0.5");
        Assert.StartsWith("Keys:", Status);
    }

    [Fact]
    public void TheFirstRoomsTableStandsAheadOfTheSpawnMarkerOnTheFloorFacingIt()
    {
        GameWorld.Start();
        Assert.Equal("M1_Intro_01", Table.parent.name);
        Assert.Equal(0f, Table.position.x, 4);
        Assert.Equal(0f, Table.position.y, 4);
        // The table sits 1.2 units behind the origin along z and faces -z.
        Assert.Equal(-1.2f, Table.position.z, 4);
        Assert.Equal(-1f, Table.forward.z, 4);
    }

    [Fact]
    public void ATableStandsWhileThePlayerIsSafeAndGoesWhenThePlayerLeaves()
    {
        var world = GameWorld.Start();
        world.Run("walk 0 0 40");
        // Walking 40 along z leaves the safe area, and half a second later the table is gone;
        // entering a shelter, or setting safe, brings one back.
        world.Run("wait 0.5");
        Assert.Null(Table);
        world.Run("enter Shelter_01");
        Assert.Equal("Shelter_01", Table.parent.name);
        world.Run("walk 0 0 80");
        world.Run("wait 0.5");
        Assert.Null(Table);
        Manager.safe = true;
        world.Run("wait 0.5");
        Assert.NotNull(Table);
    }

    [Fact]
    public void TheAuthoredInterludeGetsItsTableAtItsSpotAtOnceAndKeepsItOverASceneLoad()
    {
        var world = GameWorld.Start();
        world.Run("enter Campaign_Interlude_Silo_To_Pipeworks_01");
        var table = Table;
        Assert.Equal("Campaign_Interlude_Silo_To_Pipeworks_01", table.parent.name);
        // Exact float equality, so the authored spot must match to the last bit.
        Assert.Equal((-0.10492229f, 48.652714f, 11.552661f), (table.localPosition.x, table.localPosition.y, table.localPosition.z));
        Assert.Equal(-1f, table.forward.z, 4);
        world.Run("scene Next");
        // The same instance: the scene load neither destroys nor rebuilds this table.
        Assert.Same(table, Table);
    }

    [Fact]
    public void TheAutomaticInterludeWaitsThreeSecondsOtherInterludesGetOneAtOnceAndASceneLoadClearsIt()
    {
        var world = GameWorld.Start();
        world.Run("enter Interludes/M5_Habitation_Shaft_Inter01");
        // At 2.75 s there is no table yet and at 3.25 s there is, so placement falls between the
        // two.
        world.Run("wait 2.75");
        Assert.Null(Table);
        world.Run("wait 0.5");
        Assert.Equal("M5_Habitation_Shaft_Inter01", Table.parent.name);
        Assert.Equal(-0.6f, Table.position.z, 3);
        Assert.Contains("Automatically placed interlude machine from room anchor Player", Log);

        world.Run("enter Campaign_Interlude_Pipeworks_Side_02");
        var generic = Table;
        Assert.Equal("Campaign_Interlude_Pipeworks_Side_02", generic.parent.name);
        Engine.LoadScene("Next");
        // Compared with ==, the engine's test for a destroyed object, since the reference itself
        // is still set.
        Assert.True(generic == null);
    }

    [Fact]
    public void F6PlacesATableAnywhere()
    {
        var world = GameWorld.Start();
        world.Run("walk 0 0 40");
        world.Run("wait 0.5");
        world.Run("F6");
        world.Run("wait 0.5");
        Assert.Equal(0f, Table.position.x, 4);
        // After the walk to z 40, F6 puts the table 1.8 further along z.
        Assert.Equal(41.8f, Table.position.z, 4);
        Assert.Equal("WK_Blackjack_RuntimeAnchor", Table.parent.name);
    }

    [Fact]
    public void TheBetMovesByItsStepWithTheKeysAndTheCraneButtons()
    {
        var world = GameWorld.Start();
        world.Run("UpArrow");
        world.Run("UpArrow");
        // The bet starts at 2 and moves in steps of 2: two raises give 6, BetDown gives 4, and
        // BetUp followed by DownArrow cancel out.
        Assert.Equal(6, Counter("Bet"));
        world.Run("press BetDown");
        Assert.Equal(4, Counter("Bet"));
        world.Run("press BetUp");
        world.Run("DownArrow");
        Assert.Equal(4, Counter("Bet"));
    }

    [Fact]
    public void TheKeysPlayRoundsAndTheWalletChangesByThePayout()
    {
        var world = GameWorld.Start();
        world.Run("Return");
        world.Run("H");
        world.Run("S");
        // One hit and a stand settle the round, so the balance is 100 plus what Net reads from the
        // status for a stake of 2.
        var balance = 100 + Net(Status, 2);
        Assert.Equal(balance, Manager.roaches);

        world.Run("Return");
        // If the deal left the player to act, D doubles the stake to 4 and draws exactly one card;
        // if the deal settled at once, D does nothing and the hand keeps its 2 cards.
        var stake = Status == "Hit, stand, or double." ? 4 : 2;
        world.Run("D");
        Assert.Equal(stake == 4 ? 3 : 2, Readout("PlayerHand").Split(' ').Length);
        Assert.Equal(balance + Net(Status, stake), Manager.roaches);
    }

    [Fact]
    public void TheTablesButtonsDealHitAndStand()
    {
        var world = GameWorld.Start();
        world.Run("press Stand");
        // Stand before any deal leaves the hand empty, and Hit with no round open deals one.
        Assert.Equal("--", Readout("PlayerHand"));
        world.Run("press Hit");
        Assert.Equal(2, Readout("PlayerHand").Split(' ').Length);
        world.Run("press Stand");
        Assert.NotEqual("Hit, stand, or double.", Status);
        var balance = 100 + Net(Status, 2);
        Assert.Equal(balance, Manager.roaches);
        world.Run("press Hit");
        // Hit after settlement starts a new round: 2 leaves the wallet, and if that deal settled
        // at once, its 2 comes back along with the net.
        Assert.Equal(balance - 2 + (Status == "Hit, stand, or double." ? 0 : 2 + Net(Status, 2)), Manager.roaches);
    }

    [Fact]
    public void ChangesTheGameMakesToTheWalletShowUp()
    {
        var world = GameWorld.Start();
        Engine.Started.Clear();
        world.Run("roaches 250");
        world.Run("wait 1");
        Assert.Equal(250, Counter("Wallet"));
        Assert.Equal(2, Engine.Started.Count(item => item == "sound vending:ticker"));
    }

    [Fact]
    public void TheDisplayHidesTheHoleCardFliesTheCardsAndTicksEachChangedDigit()
    {
        var world = GameWorld.Start();
        Engine.Started.Clear();
        // Deals repeat until one leaves the player to act, because a blackjack settles the round
        // at the deal.
        do world.Run("Return");
        while (Status != "Hit, stand, or double.");
        Assert.EndsWith("??", Readout("DealerHand"));
        Assert.EndsWith("+?", Readout("DealerTotal"));
        var cards = Table.GetComponentsInChildren<Item_Object>();
        // Four cards, two for each side; index 3 is the dealer's hidden card, marked both on its
        // face and in its item text.
        Assert.Equal(4, cards.Length);
        Assert.Equal(("▥", "Dealer card (hidden)"), (cards[3].GetComponentInChildren<TextMesh>().text, cards[3].itemData.dataModules.OfType<Item_Data_Text>().Single().text));
        // Right after the deal, the first card has not reached its slot; a second later it rests
        // at x -0.14279, z 0.57987.
        Assert.NotEqual(-0.14279f, cards[0].transform.localPosition.x);
        world.Run("wait 1");
        Assert.Equal((-0.14279f, 0.57987f), (cards[0].transform.localPosition.x, cards[0].transform.localPosition.z));

        world.Run("S");
        Assert.DoesNotContain("?", Readout("DealerHand") + Readout("DealerTotal"));
        Assert.NotEqual("▥", cards[3].GetComponentInChildren<TextMesh>().text);
        Assert.DoesNotContain("hidden", cards[3].itemData.dataModules.OfType<Item_Data_Text>().Single().text);
    }

    [Fact]
    public void AWinFiresConfettiAndWhistlesALossSmokesAndPowersDownAPushDoesNothing()
    {
        SaveSettings("[Audio]", "PAAnnouncementChancePercent = 0");
        var world = GameWorld.Start();
        var seen = 0;
        // Bits 1, 2 and 4 record a win, a loss and a push; the loop ends once all three have been
        // seen (7) or after 200 rounds.
        for (var round = 0; round < 200 && seen != 7; round++)
        {
            Engine.Started.Clear();
            world.Run("Return");
            world.Run("S");
            // Ticker sounds are left out of the list, and with the chance at 0 no announcement
            // appears in it.
            var started = string.Join(",", Engine.Started.Where(item => !item.Contains("ticker")));
            var net = Net(Status, 2);
            if (net > 0) Assert.Equal("effect WK_Blackjack_NativeTrainingConfetti,effect WK_Blackjack_NativeTrainingConfetti,sound ANN_TutorialFinish_Filter,sound ANN_TutorialFinish_Filter", started);
            else if (net < 0) Assert.Equal("effect WK_Blackjack_LossSmoke,sound electrical_powerdown_01", started);
            else Assert.Equal(string.Empty, started);
            seen |= net > 0 ? 1 : net < 0 ? 2 : 4;
            // Resetting to 100 each round keeps the wallet from running dry.
            world.Run("roaches 100");
        }
        Assert.Equal(7, seen);
    }

    [Fact]
    public void WithTheChanceAtOneHundredTheAnnouncerPlaysAfterTheRound()
    {
        SaveSettings("[Audio]", "PAAnnouncementChancePercent = 100");
        var world = GameWorld.Start();
        Assert.Contains("Blackjack PA clips loaded: general=1, win-only=1", Log);
        world.Run("Return");
        world.Run("S");
        // The announcement is not logged at settlement but within 2.5 s after it, and the win clip
        // plays only after a win.
        Assert.DoesNotContain("PA announcement", Log);
        world.Run("wait 2.5");
        var clip = Net(Status, 2) > 0 ? "Blackjack_Win_Placeholder" : "Blackjack_Placeholder";
        Assert.Contains("Blackjack PA announcement=" + clip, Log);
    }

    [Fact]
    public void TheGamesPropsAreBorrowedAndMissingOnesFallBack()
    {
        var world = GameWorld.Start();
        Assert.Contains("action button=Game_Assets/Prop_Button_04", Log);
        Assert.Contains("counter=Game_Assets/Vendor_Roach/RoachCounter", Log);
        Assert.Contains("loss sound=electrical_powerdown_01", Log);
        Assert.Contains("WK_Blackjack_Hit native press sound=button_press_01", Log);
        // With the game's props gone, a table placed by F6 must use the fallback button and still
        // deal.
        Object.Destroy(Resources.FindObjectsOfTypeAll<GameObject>().Single(item => item.name == "Game_Assets"));
        world.Run("F6");
        Assert.Contains("action button=fallback", Log);
        Assert.Contains("Native training-finish confetti was not available for a blackjack shooter.", Log);
        world.Run("press Hit");
        Assert.Equal(2, Readout("PlayerHand").Split(' ').Length);
    }

    [Fact]
    public void PlayKeysNeedTheSettingAndATableOrASafeArea()
    {
        var world = GameWorld.Start();
        world.Run("walk 0 0 40");
        world.Run("wait 0.5");
        world.Run("Return");
        // Away from any table and outside the safe area, Return deals nothing.
        Assert.Equal(100, Manager.roaches);

        Restart();
        SaveSettings("[Accessibility]", "KeyboardFallback = false");
        world = GameWorld.Start();
        world.Run("Return");
        world.Run("F6");
        // With KeyboardFallback off, neither Return nor F6 does anything, and F6 logs no placement
        // request.
        Assert.Equal((100, "--"), (Manager.roaches, Readout("PlayerHand")));
        Assert.DoesNotContain("F6 manual table placement requested.", Log);
    }

    [Fact]
    public void SavedSettingsAreReadBackAndKept()
    {
        SaveSettings("[Economy]", "Wallet = PracticeChips", "PracticeStartingChips = 40", "[Keys]", "Deal = Space");
        var world = GameWorld.Start();
        Assert.Equal(40, Counter("Wallet"));
        world.Run("Return");
        Assert.Equal("--", Readout("PlayerHand"));
        world.Run("Space");
        // The practice wallet starts at 40 and Space takes 2 from it, unless the deal settled at
        // once and paid back; the game's 100 roaches are untouched.
        Assert.Equal(38 + (Status == "Hit, stand, or double." ? 0 : 2 + Net(Status, 2)), Counter("Wallet"));
        Assert.Equal(100, Manager.roaches);
        var saved = File.ReadAllText(ConfigPath);
        Assert.Contains("Wallet = PracticeChips", saved);
        Assert.Contains("Deal = Space", saved);
        // The saved file keeps the values that were set and also writes defaults that were not,
        // such as MinimumBet.
        Assert.Contains("MinimumBet = 2", saved);
    }

    [Fact]
    public void ThePanelShowsTheSettledRoundAndTheKeyHintForFifteenSecondsAfterF6()
    {
        var world = GameWorld.Start();
        world.Run("Return");
        world.Run("S");
        // After a settled round, the panel draws exactly these four lines, in this order.
        Assert.Equal(new[]
        {
            Status,
            $"Dealer: {Readout("DealerHand")}  [{Readout("DealerTotal")}]",
            $"You: {Readout("PlayerHand")}  [{Readout("PlayerTotal")}]",
            $"Balance: {Manager.roaches}   Bet: 2"
        }, GUI.Drawn);
        Assert.Contains(Status, new[] { "Blackjack. Paid 3:2.", "Dealer blackjack.", "Two blackjacks. Push.", "Dealer busts. You win.", "You beat the dealer.", "Dealer wins.", "Push. Wager returned." });

        world.Run("F6");
        const string hint = "Keys: bet UpArrow/DownArrow, deal Return, hit H, stand S, double D, place table F6";
        // After F6, the hint is still the last label at 14.7 s and is gone at 15 s.
        world.Run("wait 14.7");
        Assert.Equal(hint, GUI.Drawn.Last());
        world.Run("wait 0.3");
        Assert.DoesNotContain(hint, GUI.Drawn);
    }

    [Fact]
    public void TheLayoutEditorMovesRaisesAndTurnsAPartAndHoldsThePlayKeys()
    {
        var world = GameWorld.Start();
        var part = Table.GetComponentsInChildren<Transform>().Single(item => item.name == "WK_Blackjack_Hit");
        var button = Table.GetComponentsInChildren<CL_Button>().Single(item => item.name == "WK_Blackjack_Hit_InvisibleInteraction").transform;
        var start = button.position;
        world.Run("F7");
        // In the editor, picking Hit and dragging 100 pixels right moves its interaction button
        // more than 0.05 to the right at the same height.
        world.Run("click Hit");
        world.Run("drag 100 0");
        Assert.Contains("Blackjack layout editor picked WK_Blackjack_Hit.", Log);
        Assert.True(button.position.x - start.x > 0.05f);
        Assert.Equal(start.y, button.position.y, 4);
        world.Run("PageUp");
        // PageUp raises the part by 0.01; Q turns it to -15 degrees about the vertical, and the
        // button stays at the part's centre in x.
        Assert.Equal(start.y + 0.01f, button.position.y, 4);
        world.Run("Q");
        Assert.Equal(-15f, (float)(System.Math.Atan2((part.localRotation * Vector3.forward).x, (part.localRotation * Vector3.forward).z) * 180 / System.Math.PI), 3);
        Assert.Equal(GameWorld.Centre(part).x, button.position.x, 2);
        world.Run("release");
        // While the editor is on, Return does not deal; after F7 turns it off, Return deals, and
        // the button stays where it was placed.
        world.Run("Return");
        Assert.Equal("--", Readout("PlayerHand"));
        var placed = button.position;
        world.Run("F7");
        world.Run("Return");
        Assert.Equal(2, Readout("PlayerHand").Split(' ').Length);
        Assert.Equal(placed, button.position);
        Assert.Contains("Blackjack layout editor off.", Log);
    }
}
