/*
 * Finds existing engine objects, prefabs and materials at runtime so the blackjack kit can copy
 * them instead of shipping its own. Discover runs one fixed sequence of searches and fills a new
 * catalog. Most searches score every candidate and keep the highest scorer, and many prefer
 * objects that belong to no valid scene. Objects whose names start with WK_Blackjack are usually
 * filtered out so the kit's own spawned copies are not picked up again. Missing materials fall
 * back to the furniture material, and the final census log reports "fallback" for anything still
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WhiteKnuckleBlackjack.Assets;

/// <summary>
/// Engine-backed asset lookup. The blackjack kit reuses game buttons,
/// roach counters, item notes and stock materials found at runtime.
/// </summary>
internal sealed class AssetCatalog
{
    /// <summary>
    /// Every property is set only by Discover; any template or clip may be null when the game has
    /// no matching object, so callers must check.
    /// </summary>
    internal GameObject ActionButtonTemplate { get; private set; }
    internal GameObject BetUpButtonTemplate { get; private set; }
    internal GameObject BetDownButtonTemplate { get; private set; }
    internal UT_RoachCounter CounterTemplate { get; private set; }
    internal GameObject CardTemplate { get; private set; }
    /// <summary>
    /// The three prop materials, the counter-wheel material and the card material use this as their
    /// last fallback, so it can be null only if the level root has no material-bearing renderer.
    /// </summary>
    internal Material FurnitureMaterial { get; private set; }
    internal Material UpgradeConsoleMaterial { get; private set; }
    internal Material DesktopComputerMaterial { get; private set; }
    internal Material RecyclerMaterial { get; private set; }
    internal Material CounterWheelMaterial { get; private set; }
    internal Material CardMaterial { get; private set; }
    /// <summary>
    /// Set only to a handler that reported the "vending:ticker" sound after Initialize succeeded.
    /// </summary>
    internal UT_AudioClipHandler CounterTickerAudio { get; private set; }
    internal ParticleSystem CelebrationParticleTemplate { get; private set; }
    internal AudioSource CelebrationWhistleTemplate { get; private set; }
    internal ParticleSystem LossSmokeTemplate { get; private set; }
    internal AudioClip LossFailureClip { get; private set; }
    /// <summary>
    /// Set to whichever TMP font asset the engine returns first, with no preference between fonts.
    /// </summary>
    internal TMPro.TMP_FontAsset Font { get; private set; }

    /// <summary>
    /// Expects a non-null levelRoot, because FindFurnitureMaterial reads its children directly.
    /// Call it after the game's content is loaded, since every lookup only sees objects that exist
    /// at that moment.
    /// </summary>
    internal static AssetCatalog Discover(Transform levelRoot)
    {
        var catalog = new AssetCatalog();
        // Button discovery scans every CL_Button/CL_HoldButton; run it once
        // for all three template lookups.
        var buttons = FindButtonObjects();
        catalog.ActionButtonTemplate = FindActionButtonTemplate(buttons);
        catalog.BetUpButtonTemplate = FindCraneButtonTemplate(buttons, "up");
        catalog.BetDownButtonTemplate = FindCraneButtonTemplate(buttons, "down");
        catalog.CounterTemplate = FindCounterTemplate();
        catalog.CardTemplate = FindCardTemplate();
        // Resolved before the named prop materials below, because each of them uses it as the
        // fallback when its object is missing.
        catalog.FurnitureMaterial = FindFurnitureMaterial(levelRoot);
        catalog.UpgradeConsoleMaterial = FindMaterialForObject("Prop_UpgradeConsole_Main")
            ?? catalog.FurnitureMaterial;
        catalog.DesktopComputerMaterial = FindMaterialForObject("Prop_Computer_Desktop_01")
            ?? catalog.FurnitureMaterial;
        catalog.RecyclerMaterial = FindMaterialForObject("Prop_Recycler")
            ?? catalog.FurnitureMaterial;
        // Uses the counter template's own wheel renderer first, then any renderer tied to
        // VendingMachine_Wheel, then the furniture material. CounterTemplate must therefore be
        // resolved before this line.
        catalog.CounterWheelMaterial = catalog.CounterTemplate?
            .GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial
            ?? FindMaterialForObject("VendingMachine_Wheel")
            ?? catalog.FurnitureMaterial;
        // Uses the same chain as the wheel: the card template's renderer, then the Item_Note_01
        // renderer, then the furniture material.
        catalog.CardMaterial = catalog.CardTemplate?
            .GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial
            ?? FindMaterialForObject("Item_Note_01")
            ?? catalog.FurnitureMaterial;
        catalog.CounterTickerAudio = FindCounterTickerAudio();
        catalog.CelebrationParticleTemplate = FindCelebrationParticleTemplate();
        catalog.CelebrationWhistleTemplate = FindCelebrationWhistleTemplate();
        catalog.LossSmokeTemplate = FindMachineParticleTemplate("Effect_Smoke", "FX_Tramline_Smoke", "Smoke");
        // The names are tried in order, so a spark clip is used only when electrical_powerdown_01
        // is absent.
        catalog.LossFailureClip = FindAudioClip("electrical_powerdown_01", "spark1", "spark2", "spark3", "spark4");
        catalog.Font = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>().FirstOrDefault();
        // Logs each pick's hierarchy path or name, or "fallback" when it is null.
        Plugin.Log.LogInfo("Blackjack asset census:");
        Plugin.Log.LogInfo($"  action button={Describe(catalog.ActionButtonTemplate)}");
        Plugin.Log.LogInfo($"  crane up button={Describe(catalog.BetUpButtonTemplate)}");
        Plugin.Log.LogInfo($"  crane down button={Describe(catalog.BetDownButtonTemplate)}");
        Plugin.Log.LogInfo($"  counter={Describe(catalog.CounterTemplate == null ? null : catalog.CounterTemplate.gameObject)}");
        Plugin.Log.LogInfo($"  card={Describe(catalog.CardTemplate)}");
        Plugin.Log.LogInfo($"  furniture material={(catalog.FurnitureMaterial == null ? "fallback" : catalog.FurnitureMaterial.name)}");
        Plugin.Log.LogInfo($"  upgrade-console material={Describe(catalog.UpgradeConsoleMaterial)}");
        Plugin.Log.LogInfo($"  desktop-computer material={Describe(catalog.DesktopComputerMaterial)}");
        Plugin.Log.LogInfo($"  recycler material={Describe(catalog.RecyclerMaterial)}");
        Plugin.Log.LogInfo($"  counter-wheel material={Describe(catalog.CounterWheelMaterial)}");
        Plugin.Log.LogInfo($"  card material={Describe(catalog.CardMaterial)}");
        Plugin.Log.LogInfo($"  counter ticker={Describe(catalog.CounterTickerAudio?.gameObject)}");
        Plugin.Log.LogInfo($"  win confetti={Describe(catalog.CelebrationParticleTemplate?.gameObject)}");
        Plugin.Log.LogInfo($"  win whistle={Describe(catalog.CelebrationWhistleTemplate?.gameObject)}");
        Plugin.Log.LogInfo($"  loss smoke={Describe(catalog.LossSmokeTemplate?.gameObject)}");
        Plugin.Log.LogInfo($"  loss sound={(catalog.LossFailureClip == null ? "fallback" : catalog.LossFailureClip.name)}");
        Plugin.Log.LogInfo($"  font={(catalog.Font == null ? "fallback" : catalog.Font.name)}");
        return catalog;
    }

    /// <summary>
    /// Objects that carry both a CL_Button and a CL_HoldButton would appear twice, so grouping by
    /// instance ID keeps one entry per GameObject.
    /// </summary>
    private static GameObject[] FindButtonObjects()
    {
        return Resources.FindObjectsOfTypeAll<CL_Button>()
            .Where(item => item != null && !item.gameObject.name.StartsWith("WK_Blackjack", StringComparison.Ordinal))
            .Select(item => item.gameObject)
            .Concat(Resources.FindObjectsOfTypeAll<CL_HoldButton>()
                .Where(item => item != null && !item.gameObject.name.StartsWith("WK_Blackjack", StringComparison.Ordinal))
                .Select(item => item.gameObject))
                .GroupBy(item => item.GetInstanceID())
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Returns null only when the button list is empty. Ties keep source order, because
    /// OrderByDescending is a stable sort.
    /// </summary>
    private static GameObject FindActionButtonTemplate(IEnumerable<GameObject> buttons)
    {
        return buttons
            .Select(item => new { Item = item, Path = HierarchyPath(item.transform).ToLowerInvariant() })
            .OrderByDescending(pair =>
            {
                // Crane buttons begin 400 points below the rest, so they win only when no other
                // button exists.
                var score = pair.Path.Contains("crane") ? -300 : 100;
                if (pair.Item.name.Equals("Prop_Button_04", StringComparison.OrdinalIgnoreCase))
                {
                    score += 500;
                }
                if (pair.Item.name.StartsWith("Test_", StringComparison.OrdinalIgnoreCase))
                {
                    score -= 200;
                }
                if (pair.Item.name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score -= 400;
                }
                // The path includes the object's own name, so a name containing "button" earns
                // these points. A Prop_Button_04 outside any crane, with a renderer and a collider
                // and inside a scene, scores 100+500+50+25+15 = 690. A comparable crane button
                // scores -300+50+25+15 = -210.
                if (pair.Path.Contains("button"))
                {
                    score += 50;
                }
                if (pair.Item.GetComponentInChildren<MeshRenderer>(true) != null)
                {
                    score += 25;
                }
                if (pair.Item.GetComponentInChildren<Collider>(true) != null)
                {
                    score += 15;
                }
                // A small bonus for objects outside any valid scene breaks ties between otherwise
                // equal copies.
                if (!pair.Item.scene.IsValid())
                {
                    score += 10;
                }
                return score;
            }).Select(pair => pair.Item).FirstOrDefault();
    }

    /// <summary>
    /// For "up" the arrow word is "left", and for any other direction it is "right". Direction and
    /// arrow are plain substring tests on the lowercased path and name.
    /// </summary>
    private static GameObject FindCraneButtonTemplate(IEnumerable<GameObject> buttons, string direction)
    {
        var preferredArrow = direction == "up" ? "left" : "right";
        var exact = buttons
            .Select(item => new { Item = item, Path = HierarchyPath(item.transform).ToLowerInvariant() })
            .Where(pair => pair.Path.Contains("crane"))
            .OrderByDescending(pair =>
            {
                // A crane button named with "Left" under a path containing "up", with a renderer
                // and a collider, scores 400+300+50+25+15 = 790.
                var score = pair.Item.name.IndexOf(preferredArrow, StringComparison.OrdinalIgnoreCase) >= 0 ? 400 : 0;
                if (pair.Path.Contains(direction))
                {
                    score += 300;
                }
                if (pair.Path.Contains("button"))
                {
                    score += 50;
                }
                if (pair.Item.GetComponentInChildren<MeshRenderer>(true) != null)
                {
                    score += 25;
                }
                if (pair.Item.GetComponentInChildren<Collider>(true) != null)
                {
                    score += 15;
                }
                return score;
            }).Select(pair => pair.Item).FirstOrDefault();
        // The result is null only when no button path contains "crane", because ordering a
        // non-empty set always yields a first element.
        if (exact != null)
        {
            return exact;
        }
        var named = buttons.FirstOrDefault(item => item.name.IndexOf("Prop_Button_04_" + direction, StringComparison.OrdinalIgnoreCase) >= 0);
        // When no name matches either, the generic action button is reused, so both bet buttons
        // can end up being the same object.
        return named ?? FindActionButtonTemplate(buttons);
    }

    /// <summary>
    /// Paths containing "roach" get 100 points, vendor or barter paths get 30, and out-of-scene
    /// objects get 10. Null is returned when no counter exists.
    /// </summary>
    private static UT_RoachCounter FindCounterTemplate()
    {
        return Resources.FindObjectsOfTypeAll<UT_RoachCounter>()
            .Where(counter => counter != null && !counter.gameObject.name.StartsWith("WK_Blackjack", StringComparison.Ordinal))
            .OrderByDescending(counter =>
            {
                var path = HierarchyPath(counter.transform).ToLowerInvariant();
                var score = path.Contains("roach") ? 100 : 0;
                if (path.Contains("vendor") || path.Contains("barter"))
                {
                    score += 30;
                }
                if (!counter.gameObject.scene.IsValid())
                {
                    score += 10;
                }
                return score;
            })
            .FirstOrDefault();
    }

    private static GameObject FindCardTemplate()
    {
        var notes = Resources.FindObjectsOfTypeAll<Item_Object>()
            .Where(item => item != null && !item.gameObject.name.StartsWith("WK_Blackjack", StringComparison.Ordinal))
            .Select(item => item.gameObject)
            .ToArray();
        // Keywords are tried in this order, and the first keyword with any match wins outright, so
        // a "paper" item is used only when no name contains "item_note_01" or "note".
        var priorities = new[] { "item_note_01", "note", "paper", "clipboard", "document" };
        foreach (var name in priorities)
        {
            // Among the matches, out-of-scene objects come first, then names that equal the
            // keyword exactly.
            var candidate = notes
                .Where(item => item.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(item => !item.scene.IsValid())
                .ThenByDescending(item => item.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            if (candidate != null)
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Unlike the other lookups, this one prefers handlers that are inside a valid scene, then
    /// handlers with "vending" in their path.
    /// </summary>
    private static UT_AudioClipHandler FindCounterTickerAudio()
    {
        foreach (var handler in Resources.FindObjectsOfTypeAll<UT_AudioClipHandler>()
            .Where(handler => handler != null)
            .OrderByDescending(handler => handler.gameObject.scene.IsValid())
            .ThenByDescending(handler => HierarchyPath(handler.transform).IndexOf("vending", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            // Initialize and HasSound are tried on each handler in turn. An exception only skips
            // that handler, and the search moves on to the next one.
            try
            {
                handler.Initialize();
                if (handler.HasSound("vending:ticker"))
                {
                    return handler;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Only particle systems named exactly "Particle System" under a WinTrigger path qualify. The
    /// Training_Level_01/WinTrigger copy ranks first, and paths containing "_Old" sort after the
    /// others at equal rank.
    /// </summary>
    private static ParticleSystem FindCelebrationParticleTemplate()
    {
        return Resources.FindObjectsOfTypeAll<ParticleSystem>()
            .Where(system => system != null && system.gameObject.name.Equals("Particle System", StringComparison.OrdinalIgnoreCase))
            .Select(system => new { Item = system, Path = HierarchyPath(system.transform) })
            .Where(pair => pair.Path.IndexOf("WinTrigger", StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(pair => pair.Path.IndexOf("Training_Level_01/WinTrigger", StringComparison.OrdinalIgnoreCase) >= 0 ? 100 : 0)
            .ThenBy(pair => pair.Path.IndexOf("_Old", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
            .Select(pair => pair.Item)
            .FirstOrDefault();
    }

    /// <summary>
    /// Matches by the clip name on the AudioSource, not by the object's name. The path ranking
    /// works like the confetti search.
    /// </summary>
    private static AudioSource FindCelebrationWhistleTemplate()
    {
        return Resources.FindObjectsOfTypeAll<AudioSource>()
            .Where(source => source != null && source.clip != null && source.clip.name.Equals("ANN_TutorialFinish_Filter", StringComparison.OrdinalIgnoreCase))
            .Select(source => new { Item = source, Path = HierarchyPath(source.transform) })
            .OrderByDescending(pair => pair.Path.IndexOf("Training_Level_01/WinTrigger/Prop_PA_Ground", StringComparison.OrdinalIgnoreCase) >= 0 ? 100 : 0)
            .ThenBy(pair => pair.Path.IndexOf("_Old", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
            .Select(pair => pair.Item)
            .FirstOrDefault();
    }

    /// <summary>
    /// A candidate qualifies when its name equals one of the given names or its path contains one.
    /// Only an exact name match earns the base score, which is 600 minus 50 per position in the
    /// list.
    /// </summary>
    private static ParticleSystem FindMachineParticleTemplate(params string[] preferredNames)
    {
        return Resources.FindObjectsOfTypeAll<ParticleSystem>()
            .Where(system => system != null && !system.gameObject.name.StartsWith("WK_Blackjack", StringComparison.Ordinal))
            .Select(system => new { Item = system, Path = HierarchyPath(system.transform) })
            .Where(pair => preferredNames.Any(name => pair.Item.gameObject.name.Equals(name, StringComparison.OrdinalIgnoreCase) || pair.Path.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
            .OrderByDescending(pair =>
            {
                var priority = Array.FindIndex(preferredNames, name => pair.Item.gameObject.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // For the loss smoke an object named Smoke has index 2, so its base is 500. Under
                // a turret path and outside any scene it totals 500+100+25 = 625. A path-only
                // match starts at 0.
                var score = priority < 0 ? 0 : 600 - priority * 50;
                var path = pair.Path.ToLowerInvariant();
                if (path.Contains("turret") || path.Contains("drone") || path.Contains("robot") || path.Contains("machine"))
                {
                    score += 100;
                }
                if (!pair.Item.gameObject.scene.IsValid())
                {
                    score += 25;
                }
                return score;
            })
            .Select(pair => pair.Item)
            .FirstOrDefault();
    }

    /// <summary>
    /// List order sets the priority and matching ignores case. Null is returned when none of the
    /// names exists.
    /// </summary>
    private static AudioClip FindAudioClip(params string[] preferredNames)
    {
        var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        foreach (var preferredName in preferredNames)
        {
            var match = clips.FirstOrDefault(clip => clip != null && clip.name.Equals(preferredName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match;
            }
        }
        return null;
    }

    /// <summary>
    /// Searches only under levelRoot, including inactive children. For each keyword in order, the
    /// first renderer in hierarchy order whose path contains it is used.
    /// </summary>
    private static Material FindFurnitureMaterial(Transform levelRoot)
    {
        var renderers = levelRoot.GetComponentsInChildren<MeshRenderer>(true)
            .Where(renderer => renderer != null && renderer.sharedMaterial != null)
            .ToArray();
        var words = new[] { "table", "desk", "counter", "bench", "chair", "wood", "metal" };
        foreach (var word in words)
        {
            var match = renderers.FirstOrDefault(item => HierarchyPath(item.transform).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null)
            {
                return match.sharedMaterial;
            }
        }
        // When no keyword matches, the first material-bearing renderer is used. When there is
        // none, the result is null.
        return renderers.FirstOrDefault()?.sharedMaterial;
    }

    /// <summary>
    /// The full path ends with the object's own name, so an exact name match scores 300+150 = 450,
    /// or 475 outside any scene. A path-only match scores 150.
    /// </summary>
    private static Material FindMaterialForObject(string objectName)
    {
        return Resources.FindObjectsOfTypeAll<MeshRenderer>()
            .Where(item => item != null && item.sharedMaterial != null)
            .OrderByDescending(item =>
            {
                var path = HierarchyPath(item.transform);
                var score = item.gameObject.name.Equals(objectName, StringComparison.OrdinalIgnoreCase) ? 300 : 0;
                if (path.IndexOf(objectName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 150;
                }
                if (!item.gameObject.scene.IsValid())
                {
                    score += 25;
                }
                return score;
            })
            .FirstOrDefault(item => item.gameObject.name.IndexOf(objectName, StringComparison.OrdinalIgnoreCase) >= 0
                || HierarchyPath(item.transform).IndexOf(objectName, StringComparison.OrdinalIgnoreCase) >= 0)?
            .sharedMaterial;
    }

    /// <summary>
    /// Matching ignores case and uses the first material found. An empty name returns the fallback
    /// without searching.
    /// </summary>
    internal Material MaterialNamed(string materialName, Material fallback)
    {
        if (materialName.Length == 0)
        {
            return fallback;
        }
        var materials = Resources.FindObjectsOfTypeAll<Material>();
        var exact = materials.FirstOrDefault(material => material != null && material.name.Equals(materialName, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        // Names with a numeric clone suffix, such as Crane_ClawUpright_White.16,
        // fall back to the material of the base name.
        var dot = materialName.LastIndexOf('.');
        // Only the last dot is used: "A.1.2" retries as "A.1". "Metal.2a" and "Foo." are not
        // retried because the suffix is not all digits or is empty, and a leading dot such as ".5"
        // gives dot 0 and is skipped.
        if (dot > 0 && dot + 1 < materialName.Length && materialName.Substring(dot + 1).All(char.IsDigit))
        {
            var originalName = materialName.Substring(0, dot);
            var original = materials.FirstOrDefault(
                material => material != null && material.name.Equals(originalName, StringComparison.OrdinalIgnoreCase));
            if (original != null)
            {
                return original;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Walks the parents up to the root, then reverses the list so the root comes first. For
    /// example, a Button under Level gives "Level/Button". Slashes inside names are not escaped.
    /// </summary>
    internal static string HierarchyPath(Transform transform)
    {
        var parts = new List<string>();
        for (var item = transform; item != null; item = item.parent)
        {
            parts.Add(item.name);
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Prints "fallback" for null so that the census log reads the same for every entry.
    /// </summary>
    private static string Describe(GameObject gameObject)
    {
        return gameObject == null ? "fallback" : HierarchyPath(gameObject.transform);
    }

    private static string Describe(Material material)
    {
        return material == null ? "fallback" : material.name;
    }
}
