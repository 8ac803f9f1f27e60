/*
 * Hosts a blackjack mod under BepInEx and decides where a physical blackjack table exists in the
 * world. Awake builds the settings, attaches Harmony postfixes to level Awake/OnEnter and player
 * Start/Update, and creates a persistent driver object whose Update and OnGUI call RuntimeUpdate
 * and DrawGui. Placement comes from three sources that share _table and the active interlude
 * fields: configured interlude rooms (an exact room-local pose, or an automatic pose computed
 * after a delay), a safe-area check every 0.4 seconds, and the first room when the local player
 * starts. An active exact interlude placement takes priority and is kept across scene loads and
 * player starts.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using WhiteKnuckleBlackjack.Assets;

namespace WhiteKnuckleBlackjack;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.examplemods.whiteknuckle.blackjack";
    public const string PluginName = "Safehouse Blackjack";
    public const string PluginVersion = "0.5.1";

    /// <summary>
    /// Static so that the driver and the patch class can reach the plugin; Log and Settings are
    /// assigned in Awake before anything reads them.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static ModConfig Settings = null!;
    internal static Plugin? Instance;

    private BlackjackController? _controller;
    private PhysicalTable? _table;
    private BlackjackRuntimeDriver? _driver;
    private BlackjackAnnouncementPlayer? _announcements;
    private Harmony? _harmony;
    /// <summary>
    /// Remembered by LevelAwake when the level's identity contains M1_Intro_01, and read when the
    /// local player starts.
    /// </summary>
    private M_Level? _firstRoom;
    private Transform? _activeInterludeRoot;
    /// <summary>
    /// Null means no configured interlude is active; a value without an authored pose means the
    /// table waits to be placed automatically.
    /// </summary>
    private InterludePlacement? _activeInterludePlacement;
    /// <summary>
    /// Unscaled time after which a pending automatic interlude placement may be attempted; 0 means
    /// at the next check.
    /// </summary>
    private float _interludePlacementReadyAt;
    /// <summary>
    /// Frame guard, so RuntimeUpdate does its work once per frame however many callers invoke it.
    /// </summary>
    private int _lastRuntimeFrame = -1;
    private GameObject? _runtimeAnchor;
    private float _nextSafeCheck;
    private float _showHintUntil;
    /// <summary>
    /// Result of the previous safe check; the table is removed only on a transition from safe to
    /// unsafe.
    /// </summary>
    private bool _wasSafe;
    private bool _updateObserved;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Settings = new ModConfig(Config);
        // The Harmony instance must exist before InstallRuntimePatches, which uses it unchecked.
        _harmony = new Harmony(PluginGuid);
        InstallRuntimePatches();
        SceneManager.sceneLoaded += OnSceneLoaded;
        var driverObject = new GameObject("WK_Blackjack_RuntimeDriver");
        // The driver object survives scene loads, so the per-frame loop keeps running across
        // levels.
        DontDestroyOnLoad(driverObject);
        _driver = driverObject.AddComponent<BlackjackRuntimeDriver>();
        _announcements = driverObject.AddComponent<BlackjackAnnouncementPlayer>();
        _announcements.Configure(Settings.PAAnnouncementChancePercent.Value, Log);
        // The announcement player is configured before this call because CreateController
        // subscribes it to RoundSettled only when it is non-null.
        CreateController();
        Log.LogInfo($"{PluginName} {PluginVersion} loaded");
    }

    /// <summary>
    /// Each hook is installed separately, so a missing or failing target is logged without stopping
    /// the others.
    /// </summary>
    private void InstallRuntimePatches()
    {
        InstallPostfix(typeof(M_Level), "Awake", nameof(BlackjackRuntimePatches.LevelAwakePostfix));
        InstallPostfix(typeof(M_Level), "OnEnter", nameof(BlackjackRuntimePatches.LevelEnterPostfix));
        InstallPostfix(typeof(ENT_Player), "Start", nameof(BlackjackRuntimePatches.PlayerStartPostfix));
        InstallPostfix(typeof(ENT_Player), "Update", nameof(BlackjackRuntimePatches.PlayerUpdatePostfix));
    }

    /// <summary>
    /// Describes one configured interlude room: LevelToken is matched as a case-insensitive
    /// substring of the room's identity, and HasAuthoredLocalTransform tells whether LocalPosition
    /// and LocalRotation hold a fixed room-local pose or the table is placed automatically from the
    /// room's anchors.
    /// </summary>
    private readonly struct InterludePlacement
    {
        internal readonly string LevelToken;
        internal readonly bool HasAuthoredLocalTransform;
        internal readonly Vector3 LocalPosition;
        internal readonly Quaternion LocalRotation;

        internal InterludePlacement(string levelToken)
        {
            LevelToken = levelToken;
            HasAuthoredLocalTransform = false;
            LocalPosition = Vector3.zero;
            LocalRotation = Quaternion.identity;
        }

        internal InterludePlacement(string levelToken, Vector3 localPosition, Quaternion localRotation)
        {
            LevelToken = levelToken;
            HasAuthoredLocalTransform = true;
            LocalPosition = localPosition;
            LocalRotation = localRotation;
        }
    }

    /// <summary>
    /// Searched in order and the first matching token wins, so the order decides between
    /// overlapping tokens.
    /// </summary>
    private static readonly InterludePlacement[] InterludePlacements =
    {
        new InterludePlacement(
            "Campaign_Interlude_Silo_To_Pipeworks_01",
            new Vector3(-0.10492229f, 48.652714f, 11.552661f),
            new Quaternion(0f, -1f, 0f, 0f)),
        new InterludePlacement("M5_Habitation_Shaft_Inter01"),
        new InterludePlacement("Campaign_Interlude_Habitation_To_Abyss_01")
    };

    /// <summary>
    /// Resolves both methods by name, patches, then reads the patch info back and logs whether this
    /// plugin's ID is among the owners; exceptions are logged rather than thrown out of Awake.
    /// </summary>
    private void InstallPostfix(Type targetType, string targetName, string patchName)
    {
        try
        {
            var target = AccessTools.Method(targetType, targetName);
            var patch = AccessTools.Method(typeof(BlackjackRuntimePatches), patchName);
            if (target == null || patch == null) { Log.LogError($"Blackjack hook missing: {targetType.Name}.{targetName}"); return; }
            _harmony!.Patch(target, postfix: new HarmonyMethod(patch));
            var info = Harmony.GetPatchInfo(target);
            bool installed = info?.Owners.Contains(PluginGuid) ?? false;
            Log.LogInfo($"Blackjack hook {targetType.Name}.{targetName} installed={installed}");
        }
        catch (Exception ex) { Log.LogError($"Blackjack hook failed for {targetType.Name}.{targetName}: {ex}"); }
    }

    /// <summary>
    /// Instance is not cleared here, and the driver's reference check bypasses Unity's
    /// destroyed-object test, so the driver keeps calling into this object.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        Log.LogWarning("Blackjack Unity plugin host was destroyed; persistent static runtime remains available.");
    }


    private void CreateController()
    {
        // Any previous controller is disposed before it is replaced; Changed re-renders the table
        // on every controller change.
        _controller?.Dispose();
        _controller = new BlackjackController(Settings, Log);
        _controller.Changed += RefreshTable;
        if (_announcements != null)
            _controller.RoundSettled += _announcements.QueueAfterRound;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // A new scene resets the safe state, forces a check on the next RuntimeUpdate, and shows
        // the key hint for 15 seconds.
        _wasSafe = false;
        _nextSafeCheck = 0f;
        _showHintUntil = Time.unscaledTime + 15f;
        // An exact authored interlude keeps its root and placement; only a table that is not that
        // room's authored one is removed, and the temporary anchor is always destroyed.
        if (TryGetActiveExactPlacement(out var preservedRoot, out _))
        {
            if (_table != null && _table.IsAlive && !_table.IsAuthoredRoomLocalFor(preservedRoot))
                DestroyTable();
            DestroyRuntimeAnchor();
            _interludePlacementReadyAt = 0f;
            Log.LogInfo("Scene loaded while exact authored interlude remains active; preserving its room-local placement state.");
            return;
        }
        // Otherwise all interlude state and the table are dropped, and the next safe check can
        // place a new table.
        _activeInterludeRoot = null;
        _activeInterludePlacement = null;
        DestroyTable();
        DestroyRuntimeAnchor();
    }



    internal void RuntimeUpdate()
    {
        if (_lastRuntimeFrame == Time.frameCount) return;
        _lastRuntimeFrame = Time.frameCount;
        if (!_updateObserved)
        {
            _updateObserved = true;
            Log.LogInfo("Blackjack runtime update loop started.");
        }
        // These run every frame, even when the mod is disabled or the safe check is throttled.
        _controller?.Tick();
        _table?.EditorTick();
        HandleFallbackKeys();
        if (!Settings.Enabled.Value || Time.unscaledTime < _nextSafeCheck) return;
        // Safe-area detection runs at most once every 0.4 seconds of unscaled time.
        _nextSafeCheck = Time.unscaledTime + 0.4f;
        Transform? safeRoot = FindCurrentSafeAreaRoot();
        // Either the game's safe flag or the player standing inside a safe-area level's bounds
        // counts as safe.
        bool isSafe = IsSafeNow() || safeRoot != null;
        bool lacksTable = _table == null || !_table.IsAlive;
        bool hasPendingInterludePlacement = _activeInterludeRoot != null && _activeInterludePlacement.HasValue;
        // A configured interlude places its table once its ready time has passed and no live table
        // exists; if automatic placement fails (no M_Level on the root, or no player), it is
        // retried at the next check.
        if (lacksTable && hasPendingInterludePlacement && Time.unscaledTime >= _interludePlacementReadyAt)
        {
            var placement = _activeInterludePlacement!.Value;
            if (placement.HasAuthoredLocalTransform)
            {
                SpawnTableAtLocal(_activeInterludeRoot!, placement.LocalPosition, placement.LocalRotation,
                    placement.LevelToken + " exact Blender room-local placement");
            }
            else if (TryCalculateRoomPlacement(_activeInterludeRoot!, out var localPosition, out var localRotation,
                         out string anchorName))
            {
                SpawnTableAt(_activeInterludeRoot!, localPosition, localRotation,
                    placement.LevelToken + " room-local automatic placement");
                Log.LogInfo($"Automatically placed interlude machine from room anchor {anchorName} at {localPosition}.");
            }
        }
        // Safe-area spawning and removal are both suppressed while an interlude placement is
        // pending, so the interlude decides the table.
        if (isSafe && lacksTable && !hasPendingInterludePlacement)
        {
            string reason = safeRoot != null ? "safe-area bounds" : "game safe flag";
            SpawnTable(safeRoot, reason);
        }
        else if (!isSafe && _wasSafe && !hasPendingInterludePlacement)
        {
            // Reached only on the transition out of safety, so a table placed by key outside a
            // safe area is not removed at every check.
            DestroyTable();
        }
        if (isSafe != _wasSafe) Log.LogInfo(isSafe ? "Safe area detected; placing blackjack table." : "Left safe area; removing blackjack table.");
        _wasSafe = isSafe;
    }

    /// <summary>
    /// Any exception from the game's check is treated as not safe.
    /// </summary>
    private static bool IsSafeNow()
    {
        try { return CL_GameManager.IsSafe(); }
        catch { return false; }
    }

    /// <summary>
    /// Returns the first active safe-area level, in FindObjectsOfType order, whose bounds contain
    /// the player.
    /// </summary>
    private static Transform? FindCurrentSafeAreaRoot()
    {
        var player = ENT_Player.playerObject;
        if (player == null) return null;
        Vector3 playerPosition = player.transform.position;
        var levels = UnityEngine.Object.FindObjectsOfType<M_Level>();
        foreach (var level in levels)
        {
            if (level == null || !level.gameObject.activeInHierarchy || !level.safeArea) continue;
            try
            {
                var bounds = level.CalculateBounds();
                // Expand adds 2 to the size, which is 1 unit beyond each face, so a player just
                // past the edge still counts.
                bounds.Expand(2f);
                // The player position is moved into the level's local space, where the bounds are
                // compared.
                var localPlayer = level.transform.InverseTransformPoint(playerPosition);
                if (bounds.Contains(localPlayer)) return level.transform;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Always removes the current table first; the root falls back from the preferred root to the
    /// world loader's current level root, and then to a lazily created anchor object that is not
    /// kept across scene loads.
    /// </summary>
    private void SpawnTable(Transform? preferredRoot = null, string reason = "manual placement")
    {
        DestroyTable();
        if (_controller == null) return;
        Transform? root = preferredRoot;
        try { root ??= WorldLoader.GetCurrentLevelParentRoot(); }
        catch { }
        if (root == null)
        {
            if (_runtimeAnchor == null) _runtimeAnchor = new GameObject("WK_Blackjack_RuntimeAnchor");
            root = _runtimeAnchor.transform;
            Log.LogWarning("No current level root was available; using a temporary scene anchor.");
        }
        try
        {
            _table = PhysicalTable.Create(root, _controller, Settings, Log);
            RefreshTable();
            Log.LogInfo($"Blackjack table placed ({reason}).");
        }
        catch (Exception ex)
        {
            // On failure no table is recorded, so a later safe check can try again.
            _table = null;
            Log.LogError($"Blackjack table placement failed: {ex}");
        }
    }

    private void DestroyTable()
    {
        _table?.Dispose();
        _table = null;
    }

    private void DestroyRuntimeAnchor()
    {
        if (_runtimeAnchor != null) Destroy(_runtimeAnchor);
        _runtimeAnchor = null;
    }

    private void RefreshTable()
    {
        _table?.Render(_controller);
    }

    private void HandleFallbackKeys()
    {
        // None of the keys are handled without a controller or with the keyboard fallback turned
        // off.
        if (_controller == null || !Settings.KeyboardFallback.Value) return;
        // The respawn key works even while editing and outside safe areas, and it restarts the
        // 15-second hint.
        if (Input.GetKeyDown(Settings.RespawnTableKey.Value))
        {
            Log.LogInfo("F6 manual table placement requested.");
            _showHintUntil = Time.unscaledTime + 15f;
            SpawnTable(null, "F6 manual placement");
            return;
        }
        // Game keys are ignored while the table is in editing mode, and also when there is neither
        // a table nor a safe area.
        if (_table?.IsEditing == true) return;
        if (_table == null && !_wasSafe) return;
        // Each key is checked independently, so several keys pressed in one frame act in this
        // order.
        if (Input.GetKeyDown(Settings.IncreaseBetKey.Value)) _controller.IncreaseBet();
        if (Input.GetKeyDown(Settings.DecreaseBetKey.Value)) _controller.DecreaseBet();
        if (Input.GetKeyDown(Settings.DealKey.Value)) _controller.DealOrNewRound();
        if (Input.GetKeyDown(Settings.HitKey.Value)) _controller.Hit();
        if (Input.GetKeyDown(Settings.StandKey.Value)) _controller.Stand();
        if (Input.GetKeyDown(Settings.DoubleKey.Value)) _controller.DoubleDown();
    }

    /// <summary>
    /// A small panel while a table is alive, and the key hint for 15 s after a scene load or F6.
    /// </summary>
    internal void DrawGui()
    {
        // Labels are stacked 22 pixels apart starting at y 16; with four status lines, the hint
        // lands at y 104.
        var lines = new System.Collections.Generic.List<string>();
        if (_controller != null && _table != null && _table.IsAlive)
        {
            lines.Add(_controller.StatusLine);
            lines.Add("Dealer: " + _controller.DealerDisplay);
            lines.Add("You: " + _controller.PlayerDisplay);
            lines.Add($"Balance: {_controller.WalletBalance}   Bet: {_controller.SelectedBet}");
        }
        if (Settings.KeyboardFallback.Value && Time.unscaledTime < _showHintUntil)
        {
            lines.Add($"Keys: bet {Settings.IncreaseBetKey.Value}/{Settings.DecreaseBetKey.Value}, deal {Settings.DealKey.Value}, " +
                      $"hit {Settings.HitKey.Value}, stand {Settings.StandKey.Value}, double {Settings.DoubleKey.Value}, " +
                      $"place table {Settings.RespawnTableKey.Value}");
        }
        for (int i = 0; i < lines.Count; i++)
            GUI.Label(new Rect(16f, 16f + i * 22f, 640f, 22f), lines[i]);
    }

    internal void LevelEntered(M_Level level)
    {
        if (level == null || !Settings.Enabled.Value) return;
        // A level counts as an interlude when its hierarchy path or its name contains Interlude,
        // in any case.
        string hierarchy = AssetCatalog.HierarchyPath(level.transform);
        bool isInterlude = hierarchy.IndexOf("Interlude", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           level.name.IndexOf("Interlude", StringComparison.OrdinalIgnoreCase) >= 0;
        Log.LogInfo($"Entered level: {hierarchy} (interlude={isInterlude})");
        if (!isInterlude) return;
        if (TryGetInterludePlacement(level.transform, out var placement))
        {
            // True when the same room is entered again with its placement already active.
            bool preserveCurrent = _activeInterludeRoot == level.transform &&
                                   _activeInterludePlacement.HasValue;
            _activeInterludeRoot = level.transform;
            _activeInterludePlacement = placement;
            if (placement.HasAuthoredLocalTransform)
            {
                _interludePlacementReadyAt = 0f;
                // Re-entering a room whose authored table is still alive keeps that table instead
                // of rebuilding it.
                if (preserveCurrent && _table != null && _table.IsAlive && _table.IsAuthoredRoomLocalFor(level.transform))
                    return;
                SpawnTableAtLocal(level.transform, placement.LocalPosition, placement.LocalRotation,
                    placement.LevelToken + " exact Blender placement on interlude entry");
            }
            else
            {
                // Automatic placement waits 3 seconds for the room anchor to settle; RuntimeUpdate
                // then places the table.
                if (!preserveCurrent) DestroyTable();
                _interludePlacementReadyAt = Time.unscaledTime + 3f;
                Log.LogInfo("Configured interlude detected; waiting for its room-local anchor to settle.");
            }
        }
        else
        {
            // An unconfigured interlude gets a table at the level root immediately; because no
            // placement value is set, the safe-area logic still governs that table.
            _activeInterludeRoot = level.transform;
            _activeInterludePlacement = null;
            DestroyTable();
            SpawnTable(level.transform, "interlude entry");
        }
    }

    internal void LocalPlayerStarted(ENT_Player player)
    {
        // Only the local player object triggers placement.
        if (player == null || player != ENT_Player.playerObject || !Settings.Enabled.Value) return;
        // An active exact interlude placement wins: its table is rebuilt if it is missing or is
        // not the authored one, and the first-room table is skipped.
        if (TryGetActiveExactPlacement(out var protectedRoot, out var protectedPlacement))
        {
            if (_table == null || !_table.IsAlive || !_table.IsAuthoredRoomLocalFor(protectedRoot))
                SpawnTableAtLocal(protectedRoot, protectedPlacement.LocalPosition, protectedPlacement.LocalRotation,
                    protectedPlacement.LevelToken + " exact placement protected from player Start");
            Log.LogInfo("Skipped first-room player-relative table because an exact authored interlude is active.");
            return;
        }
        Log.LogInfo($"Local player started in {SceneManager.GetActiveScene().name}; placing first-room blackjack table.");
        // The table goes 1.8 units ahead of the spawn marker along the marker's flattened forward
        // and faces back toward it; a marker pointing almost straight up or down (horizontal
        // length under 0.1) uses world forward instead.
        if (_firstRoom != null && _firstRoom.spawnPosition != null)
        {
            var marker = _firstRoom.spawnPosition;
            Vector3 facing = marker.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            facing.Normalize();
            Vector3 position = marker.position + facing * 1.8f;
            SpawnTableAt(_firstRoom.transform, position, Quaternion.LookRotation(-facing, Vector3.up),
                "M1_Intro_01 spawn point");
        }
        else
        {
            SpawnTable(null, "initial player spawn");
        }
    }

    internal void LevelAwake(M_Level level)
    {
        if (level == null) return;
        string identity = level.name + " / " + level.levelName;
        // Exact placements are applied as soon as the room wakes, before the player enters it; an
        // authored table already in that room is kept.
        if (Settings.Enabled.Value && TryGetInterludePlacement(level.transform, out var placement) &&
            placement.HasAuthoredLocalTransform)
        {
            bool tableAlreadyInRoom = _table != null && _table.IsAlive &&
                                      _table.IsAuthoredRoomLocalFor(level.transform);
            _activeInterludeRoot = level.transform;
            _activeInterludePlacement = placement;
            _interludePlacementReadyAt = 0f;
            if (!tableAlreadyInRoom)
            {
                SpawnTableAtLocal(level.transform, placement.LocalPosition, placement.LocalRotation,
                    placement.LevelToken + " exact Blender placement during M_Level.Awake");
            }
        }
        // The first room is recognised by M1_Intro_01 in either its object name or its levelName,
        // ignoring case.
        if (identity.IndexOf("M1_Intro_01", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _firstRoom = level;
            Log.LogInfo($"Found first playable room: {identity}; spawn marker={(level.spawnPosition == null ? "missing" : level.spawnPosition.position.ToString())}");
        }
    }

    /// <summary>
    /// Replaces any current table; a creation failure leaves no table recorded.
    /// </summary>
    private void SpawnTableAt(Transform levelRoot, Vector3 position, Quaternion rotation, string reason)
    {
        DestroyTable();
        if (_controller == null) return;
        try
        {
            _table = PhysicalTable.CreateAt(levelRoot, position, rotation, _controller, Settings, Log);
            RefreshTable();
            Log.LogInfo($"Blackjack table placed at {position} ({reason}).");
        }
        catch (Exception ex)
        {
            _table = null;
            Log.LogError($"Blackjack fixed placement failed: {ex}");
        }
    }

    private void SpawnTableAtLocal(Transform levelRoot, Vector3 localPosition, Quaternion localRotation,
        string reason)
    {
        DestroyTable();
        if (_controller == null) return;
        try
        {
            // Leftover table children under the root are cleared before creation and again after a
            // failure, so a half-built table does not stay in the room.
            RemovePartialTableChildren(levelRoot);
            _table = PhysicalTable.CreateAtLocal(levelRoot, localPosition, localRotation, _controller, Settings, Log);
            RefreshTable();
            Log.LogInfo($"Blackjack table attached at room-local position {localPosition} ({reason}).");
        }
        catch (Exception ex)
        {
            _table = null;
            RemovePartialTableChildren(levelRoot);
            Log.LogError($"Blackjack room-local placement failed: {ex}");
        }
    }

    private static void RemovePartialTableChildren(Transform levelRoot)
    {
        // Only direct children named WK_Blackjack_Table are removed; each is deactivated at once
        // because Destroy takes effect only at the end of the frame.
        for (int i = levelRoot.childCount - 1; i >= 0; i--)
        {
            var child = levelRoot.GetChild(i);
            if (child == null || child.name != "WK_Blackjack_Table") continue;
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// True only when the active interlude has an authored pose; when it returns false, root is
    /// null and must not be used.
    /// </summary>
    private bool TryGetActiveExactPlacement(out Transform root, out InterludePlacement placement)
    {
        if (_activeInterludeRoot != null && _activeInterludePlacement.HasValue && _activeInterludePlacement.Value.HasAuthoredLocalTransform)
        {
            root = _activeInterludeRoot;
            placement = _activeInterludePlacement.Value;
            return true;
        }
        root = null!;
        placement = default;
        return false;
    }

    /// <summary>
    /// Returns false only when the root has no M_Level or there is no player.
    /// </summary>
    private static bool TryCalculateRoomPlacement(Transform interludeRoot, out Vector3 position,
        out Quaternion rotation, out string anchorName)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        anchorName = "none";
        var room = interludeRoot.GetComponent<M_Level>();
        var player = ENT_Player.playerObject;
        if (room == null || player == null) return false;
        // The anchor falls back from the room's spawn position, to its entrance, to the player.
        Transform anchor = room.spawnPosition != null ? room.spawnPosition :
                           room.levelEntrance != null ? room.levelEntrance : player.transform;
        anchorName = AssetCatalog.HierarchyPath(anchor);
        Vector3 forward = anchor.forward;
        forward.y = 0f;
        try
        {
            var bounds = room.CalculateBounds();
            Vector3 worldCenter = room.transform.TransformPoint(bounds.center);
            Vector3 towardCenter = worldCenter - anchor.position;
            towardCenter.y = 0f;
            // The horizontal direction toward the room's bounds centre replaces the anchor's
            // facing when it is longer than 0.2 units; for example, an anchor at the origin and a
            // centre at (3, 5, 4) give (0.6, 0, 0.8) and a position of (1.44, player height,
            // 1.92).
            if (towardCenter.sqrMagnitude > 0.04f) forward = towardCenter;
        }
        catch { }
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        forward.Normalize();
        position = anchor.position + forward * 2.4f;
        position.y = player.transform.position.y;
        rotation = Quaternion.LookRotation(-forward, Vector3.up);
        return true;
    }


    /// <summary>
    /// Matches against the hierarchy path plus the name, case-insensitively, and returns the first
    /// entry in InterludePlacements whose token appears.
    /// </summary>
    private static bool TryGetInterludePlacement(Transform levelRoot, out InterludePlacement result)
    {
        string identity = AssetCatalog.HierarchyPath(levelRoot) + " / " + levelRoot.name;
        foreach (var placement in InterludePlacements)
        {
            if (identity.IndexOf(placement.LevelToken, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                result = placement;
                return true;
            }
        }
        result = default;
        return false;
    }
}

/// <summary>
/// Persistent MonoBehaviour that forwards Unity's Update and OnGUI to the plugin instance; the
/// object cast skips Unity's destroyed-object check, so the calls continue as long as Instance
/// holds a reference.
/// </summary>
internal sealed class BlackjackRuntimeDriver : MonoBehaviour
{
    private void Start()
    {
        Plugin.Log.LogInfo("Blackjack runtime driver started.");
    }

    private void Update()
    {
        if ((object)Plugin.Instance != null) Plugin.Instance.RuntimeUpdate();
    }

    private void OnGUI()
    {
        if ((object)Plugin.Instance != null) Plugin.Instance.DrawGui();
    }
}
