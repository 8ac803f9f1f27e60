/*
 * Declares every setting the mod reads and binds them all in the constructor. One ModConfig built
 * from the plugin's ConfigFile then holds live entries for the on/off switch, wallet mode, wager
 * limits, dealer rule, PA chance, table placement and key bindings. Other code reads each current
 * setting through the entry's Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace WhiteKnuckleBlackjack;

internal sealed class ModConfig
{
    internal readonly ConfigEntry<bool> Enabled;
    internal readonly ConfigEntry<EconomyMode> Economy;
    internal readonly ConfigEntry<int> PracticeStartingChips;
    /// <summary>
    /// MinimumBet, MaximumBet and BetStep are bound independently with no range or ordering checks
    /// here, so a minimum above the maximum or a zero step is stored as given.
    /// </summary>
    internal readonly ConfigEntry<int> MinimumBet;
    internal readonly ConfigEntry<int> MaximumBet;
    internal readonly ConfigEntry<int> BetStep;
    internal readonly ConfigEntry<bool> DealerHitsSoft17;
    /// <summary>
    /// The 0 to 100 range appears only in the description; this binding does not clamp values
    /// outside it.
    /// </summary>
    internal readonly ConfigEntry<int> PAAnnouncementChancePercent;
    internal readonly ConfigEntry<bool> KeyboardFallback;
    internal readonly ConfigEntry<Vector3> TableOffset;
    internal readonly ConfigEntry<KeyCode> IncreaseBetKey;
    internal readonly ConfigEntry<KeyCode> DecreaseBetKey;
    internal readonly ConfigEntry<KeyCode> DealKey;
    internal readonly ConfigEntry<KeyCode> HitKey;
    internal readonly ConfigEntry<KeyCode> StandKey;
    internal readonly ConfigEntry<KeyCode> DoubleKey;
    internal readonly ConfigEntry<KeyCode> RespawnTableKey;
    internal readonly ConfigEntry<KeyCode> LayoutEditorKey;

    /// <summary>
    /// Each Bind loads the saved value for its section and key, or writes the default when the key
    /// is new. Every field is assigned here before any other code can read it.
    /// </summary>
    internal ModConfig(ConfigFile config)
    {
        Enabled = config.Bind("General", "Enabled", true, "Spawn a blackjack table in safe areas.");
        Economy = config.Bind("Economy", "Wallet", EconomyMode.RunRoaches, "RunRoaches uses the current run wallet; FacilityCredits uses permanent credits; PracticeChips does not change game currency.");
        PracticeStartingChips = config.Bind("Economy", "PracticeStartingChips", 100, "Starting balance for practice mode.");
        MinimumBet = config.Bind("Rules", "MinimumBet", 2, "Minimum wager. Two keeps a 3:2 blackjack payout integral.");
        MaximumBet = config.Bind("Rules", "MaximumBet", 100, "Maximum wager.");
        BetStep = config.Bind("Rules", "BetStep", 2, "Amount changed by the crane up/down controls.");
        DealerHitsSoft17 = config.Bind("Rules", "DealerHitsSoft17", false, "If true, the automated dealer hits soft 17.");
        PAAnnouncementChancePercent = config.Bind("Audio", "PAAnnouncementChancePercent", 35, "Chance from 0 to 100 that a custom PA clip plays after a completed hand. Win-only clips are reserved for player wins.");
        KeyboardFallback = config.Bind("Accessibility", "KeyboardFallback", true, "Enable keyboard controls while in a safe area.");
        TableOffset = config.Bind("PhysicalTable", "Offset", new Vector3(0f, 0f, 1.8f), "Table position relative to the current level root. Press F6 after editing.");
        // The key entries carry no description, so the config file explains them only by key name
        // and default.
        IncreaseBetKey = config.Bind("Keys", "IncreaseBet", KeyCode.UpArrow);
        DecreaseBetKey = config.Bind("Keys", "DecreaseBet", KeyCode.DownArrow);
        DealKey = config.Bind("Keys", "Deal", KeyCode.Return);
        HitKey = config.Bind("Keys", "Hit", KeyCode.H);
        StandKey = config.Bind("Keys", "Stand", KeyCode.S);
        DoubleKey = config.Bind("Keys", "Double", KeyCode.D);
        RespawnTableKey = config.Bind("Keys", "RespawnTable", KeyCode.F6);
        LayoutEditorKey = config.Bind("Keys", "LayoutEditor", KeyCode.F7, "Toggle the in-world layout editor. Click and drag a part; Page Up/Down changes height; Q/E rotates it.");
    }
}
