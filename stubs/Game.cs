// Stand-in for the game's own classes that the plug-in uses (global namespace): the run's game
// manager and wallet, levels, the local player, the world loader, buttons, roach counters, named
// sounds and note items. The game itself is not on these machines; the host builds a world from
// these parts. The methods the plug-in hooks with Harmony stay real methods that are not inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>The run's state: the safe flag, the run's roaches and the facility credits.</summary>
public class CL_GameManager : MonoBehaviour
{
    private static CL_GameManager _current;
    public bool safe;
    public int roaches;
    public int credits;

    private void Awake() { _current = this; }

    private static CL_GameManager Current =>
        _current != null ? _current : throw new InvalidOperationException("No game manager is running.");

    public static bool IsSafe() => Current.safe;
    public static int GetRoaches(bool facility) => facility ? Current.credits : Current.roaches;

    public static void SetRoaches(int value, bool facility)
    {
        if (facility) Current.credits = value;
        else Current.roaches = value;
    }
}

public class M_Level : MonoBehaviour
{
    public string levelName;
    public bool safeArea;
    public Transform spawnPosition;
    public Transform levelEntrance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter() { }

    /// <summary>The bounds of the children's colliders, in the level's local space.</summary>
    public Bounds CalculateBounds()
    {
        var corners = GetComponentsInChildren<Collider>(true)
            .Where(collider => collider.LocalBounds.HasValue)
            .SelectMany(collider => Physics.Corners(collider.LocalBounds.Value)
                .Select(corner => transform.InverseTransformPoint(collider.transform.TransformPoint(corner))))
            .ToArray();
        if (corners.Length == 0) throw new InvalidOperationException(name + " has no colliders.");
        return Physics.Enclose(corners);
    }
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;

    private void Awake() { playerObject = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public static class WorldLoader
{
    /// <summary>Set by the host; none when unset or destroyed.</summary>
    public static Transform levelParentRoot;

    public static Transform GetCurrentLevelParentRoot() => levelParentRoot != null ? levelParentRoot : null;
}

public class CL_Button : MonoBehaviour
{
    public bool active = true;
    public int maxPresses;
    public float pressCooldown;
    public bool projectilesCanPress = true;
    public bool hammerCanPress = true;
    public UnityEvent activeEvent;
    public AudioClip pressSound;
    public AudioClip cooldownEndSound;

    public void SetInteractable(bool value) { active = value; }

    /// <summary>Stand-in call: the player presses the button; only an active one sounds and acts.</summary>
    public void Press()
    {
        if (!active || !gameObject.activeInHierarchy) return;
        if (pressSound != null) Engine.Started.Add("sound " + pressSound.name);
        activeEvent?.Invoke();
    }
}

public class CL_HoldButton : MonoBehaviour
{
    public AudioClip pressSound;
    public AudioClip letgoSound;
}

/// <summary>Shows a number on its digit wheels, ones first, turning each wheel 36 degrees a digit.</summary>
public class UT_RoachCounter : MonoBehaviour
{
    public Transform[] counters = new Transform[0];
    public bool customInput;
    public bool negative;
    public int value;

    public void SetDigits(int value)
    {
        this.value = value;
        var rest = Math.Abs(value);
        foreach (var counter in counters)
        {
            if (counter != null) counter.localRotation = Quaternion.Euler(rest % 10 * 36f, 0f, 0f);
            rest /= 10;
        }
    }
}

/// <summary>Named sounds; what is played is noted in Engine.Started.</summary>
public class UT_AudioClipHandler : MonoBehaviour
{
    public List<string> sounds = new List<string>();
    private HashSet<string> _known = new HashSet<string>();

    public void Initialize() { _known = new HashSet<string>(sounds); }
    public bool HasSound(string soundName) => _known.Contains(soundName);

    public void PlaySound(string soundName, Vector3 position)
    {
        if (HasSound(soundName)) Engine.Started.Add("sound " + soundName);
    }
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;
}

public class Item_Data_Text
{
    public string type;
    public string text;
}

/// <summary>An item's data: its text modules name it when held.</summary>
[Serializable]
public class Item
{
    public List<object> dataModules = new List<object>();

    public Item GetClone(Item_Object owner, bool keepIdentity) => new Item
    {
        dataModules = dataModules.Select(module => module is Item_Data_Text text
            ? new Item_Data_Text { type = text.type, text = text.text }
            : module).ToList()
    };

    /// <summary>Sets the first text module of the type, adding one when there is none.</summary>
    public void SetFirstDataStringsofType(string type, string value)
    {
        var module = dataModules.OfType<Item_Data_Text>().FirstOrDefault(item => item.type == type);
        if (module == null) dataModules.Add(module = new Item_Data_Text { type = type });
        module.text = value;
    }

    public void InitializeItemData(Item_Object owner) { }
}

public class HandItem_Note : MonoBehaviour
{
    public Item item;
    public TMPro.TMP_Text text;
}

public static class DarkMachineFunctions
{
    /// <summary>The game's text markup is not reproduced; the text comes back as written.</summary>
    public static string ProcessText(string text, bool processTags) => text;
}
