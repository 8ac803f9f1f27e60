/*
 * Static callbacks that pass level awake, level entry, local player start and player update events
 * on to the running Plugin instance, and do nothing while that instance is null.
 */
namespace WhiteKnuckleBlackjack;

internal static class BlackjackRuntimePatches
{
    internal static void LevelAwakePostfix(M_Level __instance)
    {
        // Casting to object makes this a plain reference null check, bypassing any overloaded
        // equality operator.
        if ((object)Plugin.Instance != null)
        {
            Plugin.Instance.LevelAwake(__instance);
        }
    }

    internal static void LevelEnterPostfix(M_Level __instance)
    {
        if ((object)Plugin.Instance != null)
        {
            Plugin.Instance.LevelEntered(__instance);
        }
    }

    internal static void PlayerStartPostfix(ENT_Player __instance)
    {
        if ((object)Plugin.Instance != null)
        {
            Plugin.Instance.LocalPlayerStarted(__instance);
        }
    }

    internal static void PlayerUpdatePostfix()
    {
        if ((object)Plugin.Instance != null)
        {
            Plugin.Instance.RuntimeUpdate();
        }
    }

}
