using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WhiteKnuckleBlackjack;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts a new stand-in world, with a fresh config file that the test may seed, and
/// reads the log lines written since.
/// </summary>
public abstract class Host : IDisposable
{
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    protected static readonly string ConfigPath =
        Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.PluginGuid + ".cfg");

    protected Host()
    {
        Restart();
        Console.SetOut(_log);
    }

    /// <summary>A new stand-in world with the plug-in's hooks removed and no saved settings.</summary>
    protected static void Restart()
    {
        Engine.Reset();
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
    }

    protected string Log => _log.ToString();

    /// <summary>Writes settings the player would have saved, as "Section", "Key = Value" pairs.</summary>
    protected static void SaveSettings(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllLines(ConfigPath, lines);
    }

    protected static Transform Table =>
        Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(item => item.name == "WK_Blackjack_Table");

    protected static int Counter(string counter) => GameWorld.Counter(Table, counter);

    protected static string Readout(string readout) => GameWorld.Readout(Table, readout);

    /// <summary>The round's message, the first line of the on-screen panel.</summary>
    protected static string Status => GUI.Drawn.FirstOrDefault();

    /// <summary>What a settled round with this message wins or loses on the stake.</summary>
    protected static int Net(string status, int stake) =>
        status == "Blackjack. Paid 3:2." ? (int)Math.Ceiling(stake * 1.5) :
        status.Contains("You win") || status.Contains("You beat") ? stake :
        status.Contains("Push") ? 0 : -stake;

    public void Dispose() { Console.SetOut(_console); }
}
