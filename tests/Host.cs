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
        Engine.Reset();
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Console.SetOut(_log);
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

    public void Dispose() { Console.SetOut(_console); }
}
