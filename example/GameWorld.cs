// The hosts' part, done with the stand-ins in stubs/: the game's world at the start of a run, the
// mod loader adding the plug-in, the game's frames, and the player's commands. It holds nothing of
// the plug-in's own: its classes, meshes, clips and settings come from src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using WhiteKnuckleBlackjack;

/// <summary>
/// Holds the player made at start and the last table part named by click; each Run ends with a
/// fixed run of frames, so a Screen call after it reads the state those frames left.
/// </summary>
public sealed class GameWorld
{
    /// <summary>
    /// With the 60 frames per second that wait assumes, six frames is a tenth of a second.
    /// </summary>
    private const int FramesAfterCommand = 6;
    private readonly ENT_Player _player;
    /// <summary>
    /// Set by every click, and set to null when the part is not found; it is compared with the
    /// engine's ==, so a destroyed part also reads as null and drops out of Screen.
    /// </summary>
    private Transform _part;

    private GameWorld(ENT_Player player) { _player = player; }

    /// <summary>
    /// Builds the game's props and run, lets the loader add the plug-in, wakes the first room, and
    /// starts the player in the first frame.
    /// </summary>
    public static GameWorld Start()
    {
        // The manager and props are made before the plug-in component is added, and AddComponent
        // on an active object runs Awake at once, so they already exist when the plug-in wakes.
        var manager = Keep(new GameObject("CL_GameManager")).AddComponent<CL_GameManager>();
        manager.roaches = 100;
        manager.credits = 2500;
        BuildProps();

        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();

        // Level returns the room inactive; the spawn point is attached and assigned first, so when
        // SetActive wakes the room its spawnPosition is already set.
        var room = Level("M1_Intro_01", Vector3.zero);
        var spawn = new GameObject("SpawnPosition").transform;
        spawn.SetParent(room.transform, false);
        spawn.localPosition = new Vector3(0f, 0f, -3f);
        room.spawnPosition = spawn;
        room.gameObject.SetActive(true);

        var body = Keep(new GameObject("Player"));
        // The body stays inactive while the camera and ENT_Player are added, so ENT_Player wakes
        // only at SetActive(true), with its camera child and spawn pose already in place.
        body.SetActive(false);
        // The room sits at the origin and the spawn at local (0, 0, -3), so the body starts at (0,
        // 0, -3) and the camera, 2 up, at (0, 2, -3).
        body.transform.position = spawn.position;
        body.transform.rotation = spawn.rotation;
        var eyes = new GameObject("Main Camera");
        eyes.transform.SetParent(body.transform, false);
        eyes.transform.localPosition = new Vector3(0f, 2f, 0f);
        eyes.AddComponent<Camera>();
        var player = body.AddComponent<ENT_Player>();
        body.SetActive(true);

        var world = new GameWorld(player);
        // The first frames run before the world is handed back, as they do after every command.
        world.Frames(FramesAfterCommand);
        return world;
    }

    /// <summary>Runs one command, then a few frames.</summary>
    public void Run(string command)
    {
        // Runs of spaces collapse, so "drag  10 -5" gives three words; an empty command gives
        // none, and words[0] then throws IndexOutOfRangeException.
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Everything after the first word, rejoined with single spaces: "enter Deep/Room A" gives
        // "Deep/Room A".
        var argument = words.Length > 1 ? string.Join(" ", words.Skip(1)) : string.Empty;
        switch (words[0])
        {
            case "press":
                // FindObjectsOfTypeAll also returns inactive objects, so only a button active in
                // the hierarchy counts; an argument X matches the object
                // WK_Blackjack_X_InvisibleInteraction.
                var button = Resources.FindObjectsOfTypeAll<CL_Button>()
                    .FirstOrDefault(item => item.gameObject.activeInHierarchy && item.name == "WK_Blackjack_" + argument + "_InvisibleInteraction");
                if (button == null) Console.WriteLine("No " + argument + " button here.");
                else button.Press();
                break;
            case "wait":
                // Seconds become frames at 60 per second, rounded: 0.5 gives 30 frames and 0.01
                // gives 0.6, which rounds to 1.
                Frames((int)Math.Round(Number(words[1]) * 60f));
                break;
            case "enter":
                // Each enter makes a new level at the player's current position, even for a path
                // already entered; only the group objects along the path are reused.
                var level = Level(argument, _player.transform.position);
                level.gameObject.SetActive(true);
                level.OnEnter();
                break;
            case "walk":
                _player.transform.position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                break;
            case "roaches":
                // The cast truncates toward zero, so "roaches 2.9" sets 2.
                CL_GameManager.SetRoaches((int)Number(words[1]), false);
                break;
            case "click":
                // Only a direct child of an object named WK_Blackjack_Table matches, active or
                // not; on a match the mouse goes to the screen point of the part's render-bounds
                // centre, passing true.
                _part = Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(item =>
                    item.name == "WK_Blackjack_" + argument && item.parent != null && item.parent.name == "WK_Blackjack_Table");
                if (_part == null) Console.WriteLine("No " + argument + " part here.");
                else Engine.SetMouse(Camera.main.WorldToScreenPoint(Centre(_part)), true);
                break;
            case "drag":
                // Offsets the mouse by the given x and y in screen units from where it is now,
                // still passing true.
                Engine.SetMouse(Input.mousePosition + new Vector3(Number(words[1]), Number(words[2]), 0f), true);
                break;
            case "release":
                // Leaves the mouse where it is and passes false, the opposite of click and drag.
                Engine.SetMouse(Input.mousePosition, false);
                break;
            case "scene":
                Engine.LoadScene(argument);
                break;
            default:
                // Any other first word is a KeyCode name, matched ignoring case ("space" gives
                // KeyCode.Space) and passed to one RunFrame call; an unknown name throws
                // ArgumentException.
                Engine.RunFrame((KeyCode)Enum.Parse(typeof(KeyCode), words[0], true));
                break;
        }
        // Every command, including a lookup that found nothing, is followed by the same frames.
        Frames(FramesAfterCommand);
    }

    public void Frames(int count)
    {
        for (var i = 0; i < count; i++) Engine.RunFrame();
    }

    /// <summary>What the player would see: the table's readouts, counters and cards, what started, and the panel.</summary>
    public List<string> Screen()
    {
        var lines = new List<string>();
        // Only an active table counts; when there are several, the first live one is shown.
        var table = Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(item => item.name == "WK_Blackjack_Table" && item.gameObject.activeInHierarchy);
        if (table == null) lines.Add("table: none");
        else
        {
            lines.Add($"table: at {table.position} in {(table.parent == null ? "the scene" : table.parent.name)}");
            lines.Add($"  screen: you {Readout(table, "PlayerHand")} = {Readout(table, "PlayerTotal")} | dealer {Readout(table, "DealerHand")} = {Readout(table, "DealerTotal")}");
            // The 000 format pads to three digits: 25 shows as 025, while 2500 keeps all four
            // digits.
            lines.Add($"  counters: wallet {Counter(table, "Wallet"):000}, bet {Counter(table, "Bet"):000}");
            // Each Item_Object under the active table must carry a TextMesh and an Item_Data_Text
            // module, or this lookup throws.
            var cards = table.GetComponentsInChildren<Item_Object>().Select(card =>
                card.GetComponentInChildren<TextMesh>().text + " (" + card.itemData.dataModules.OfType<Item_Data_Text>().First().text + ")");
            lines.Add("  cards: " + string.Join(", ", cards));
        }
        if (_part != null)
        {
            // Yaw of the part about its parent's y axis: a forward of (0, 0, 1) gives 0 degrees,
            // (1, 0, 0) gives 90 and (0, 0, -1) gives 180.
            var heading = _part.localRotation * Vector3.forward;
            lines.Add($"  part: {_part.name} moved to {_part.localPosition}, turned {Math.Atan2(heading.x, heading.z) * 180.0 / Math.PI:0} degrees");
        }
        // Repeats are folded into a count, so A, A, B reads "A x2, B".
        if (Engine.Started.Count > 0)
            lines.Add("started: " + string.Join(", ", Engine.Started.GroupBy(item => item).Select(group => group.Count() > 1 ? $"{group.Key} x{group.Count()}" : group.Key)));
        // The list is cleared on every call, so each Screen shows only what started since the
        // previous one; GUI.Drawn is not cleared here.
        Engine.Started.Clear();
        lines.AddRange(GUI.Drawn.Select(line => "panel: " + line));
        return lines;
    }

    /// <summary>The centre of a part's renderers' bounds.</summary>
    public static Vector3 Centre(Transform part)
    {
        var renderers = part.GetComponentsInChildren<Renderer>();
        // A part without renderers throws here. The bounds start from the first renderer and grow
        // to take in every renderer's corners: x ranges 0 to 1 and 2 to 3 give a centre x of 1.5.
        var bounds = renderers[0].bounds;
        foreach (var renderer in renderers)
        {
            bounds.Encapsulate(renderer.bounds.min);
            bounds.Encapsulate(renderer.bounds.max);
        }
        return bounds.center;
    }

    /// <summary>The text of a readout of the table: "PlayerHand", "DealerTotal", …</summary>
    public static string Readout(Transform table, string readout) =>
        table.GetComponentsInChildren<TextMesh>().First(text => text.name == "WK_Blackjack_" + readout + "Readout").text;

    /// <summary>The value a counter of the table shows: "Wallet" or "Bet".</summary>
    public static int Counter(Transform table, string counter) =>
        table.GetComponentsInChildren<UT_RoachCounter>().First(item => item.name == "WK_Blackjack_" + counter + "Counter_NativeLogic").value;

    /// <summary>
    /// A safe level, inactive until the caller wakes it, with a floor around the given point. A name
    /// with slashes is a path: the groups before the last slash hold the level, as the game streams
    /// rooms. Levels persist across scene loads; the first room belongs to the scene.
    /// </summary>
    private static M_Level Level(string path, Vector3 position)
    {
        // "Deep/Hall/Room" gives groups Deep and Hall and a level named Room; a plain name has no
        // groups, and the level stays at the root.
        var names = path.Split('/');
        Transform parent = null;
        foreach (var group in names.Take(names.Length - 1))
        {
            // A group is reused only when its parent is the previous group (null for the first),
            // so the same name under another parent is a separate group; a new group is kept
            // across loads.
            var existing = Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(item => item.parent == parent && item.name == group);
            parent = existing != null ? existing : Keep(new GameObject(group)).transform;
        }
        var level = new GameObject(names.Last());
        // The level is made inactive before parenting because SetParent wakes the tree under a
        // parent; the caller's SetActive(true) runs Awake once the floor and M_Level are attached.
        level.SetActive(false);
        level.transform.SetParent(parent, false);
        // Set after parenting, so the level lands at the given world point whatever the group's
        // transform is.
        level.transform.position = position;
        if (path != "M1_Intro_01") Keep(level);
        var floor = Prop(level.transform, "Floor", "Floor_Concrete");
        // The box is 0.1 high and centred 0.05 below the level's origin, so its top face is
        // exactly at the level's height.
        floor.transform.localPosition = new Vector3(0f, -0.05f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(12f, 0.1f, 12f);
        var room = level.AddComponent<M_Level>();
        room.levelName = names.Last();
        room.safeArea = true;
        return room;
    }

    /// <summary>The game's own props that the plug-in borrows, kept as loaded assets are.</summary>
    private static void BuildProps()
    {
        var assets = Keep(new GameObject("Game_Assets")).transform;
        assets.position = new Vector3(0f, -100f, 0f);
        var button = Prop(assets, "Prop_Button_04", "Button_Metal").AddComponent<CL_Button>();
        button.gameObject.AddComponent<BoxCollider>();
        button.pressSound = new AudioClip { name = "button_press_01" };

        var vendor = Prop(assets, "Vendor_Roach", null).transform;
        var counter = Prop(vendor, "RoachCounter", null).AddComponent<UT_RoachCounter>();
        Prop(counter.transform, "VendingMachine_Wheel", "VendingMachine_Wheel_Mat");
        Prop(vendor, "Audio", null).AddComponent<UT_AudioClipHandler>().sounds.Add("vending:ticker");

        var note = Prop(assets, "Item_Note_01", "Paper_Note").AddComponent<Item_Object>();
        note.itemData = new Item();
        note.itemData.SetFirstDataStringsofType("text", "A note.");
        note.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.01f, 0.3f);

        var winTrigger = Prop(Prop(assets, "Training_Level_01", null).transform, "WinTrigger", null).transform;
        Prop(winTrigger, "Particle System", null).AddComponent<ParticleSystem>();
        Prop(winTrigger, "Prop_PA_Ground", null).AddComponent<AudioSource>().clip = new AudioClip { name = "ANN_TutorialFinish_Filter" };
        Prop(assets, "Effect_Smoke", null).AddComponent<ParticleSystem>();
        // The clip is not stored anywhere; creating it registers it as a live object that lookups
        // by type can find.
        new AudioClip { name = "electrical_powerdown_01" };
    }

    private static GameObject Prop(Transform parent, string name, string material)
    {
        var prop = new GameObject(name);
        prop.transform.SetParent(parent, false);
        // A prop gets a renderer only when it is given a material name, and Centre needs at least
        // one renderer under a clicked part.
        if (material != null) prop.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = material };
        return prop;
    }

    private static GameObject Keep(GameObject gameObject)
    {
        // Marks the root of the object's hierarchy, so keeping a child keeps its whole tree.
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        return gameObject;
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same way whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
