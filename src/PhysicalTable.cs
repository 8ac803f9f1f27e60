/*
 * Builds a blackjack table out of GameObjects under one root parented to the level, then keeps it
 * in step with a BlackjackController. The furniture, decorations, counter wheels, button visuals
 * and cards are loaded from embedded OBJ resources, and the effects are cloned from native
 * templates found by AssetCatalog. Three factory methods choose the placement: in front of the
 * camera, at a world pose snapped to the floor, or at an exact pose local to the level root. If
 * construction throws, the partly built table is torn down and the exception is rethrown. After
 * that, Render pulls wallet, bet, phase, readouts and hands from the controller, and EditorTick
 * runs the layout editor. The controller's RoundSettled event fires the win or loss effects, and
 * loaded meshes are tracked in one list so Dispose can destroy them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using WhiteKnuckleBlackjack.Assets;
using WhiteKnuckleBlackjack.Rules;

namespace WhiteKnuckleBlackjack;

/// <summary>
/// Owns the table root and every mesh it loads; Dispose releases both and detaches from the
/// controller's RoundSettled event.
/// </summary>
internal sealed class PhysicalTable : IDisposable
{
    /// <summary>
    /// Every built object hangs under this root. Unity's overloaded null comparison makes it read
    /// as null once destroyed, which is what IsAlive and the early returns in Render and EditorTick
    /// test.
    /// </summary>
    private readonly GameObject _root;
    private readonly BlackjackController _controller;
    private readonly AssetCatalog _assets;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Stays null when no loss clip was found, and PlayLossEffect checks for that.
    /// </summary>
    private AudioSource _lossSound;
    private readonly CounterDisplay _walletCounter;
    private readonly CounterDisplay _betCounter;
    private readonly CL_Button _hitButton;
    private readonly CL_Button _standButton;
    private readonly CL_Button _betDownButton;
    private readonly CL_Button _betUpButton;
    private TextMesh _playerHandReadout;
    private TextMesh _playerTotalReadout;
    private TextMesh _dealerHandReadout;
    private TextMesh _dealerTotalReadout;
    /// <summary>
    /// True only for tables built through CreateAtLocal.
    /// </summary>
    private readonly bool _usesAuthoredRoomLocalTransform;
    /// <summary>
    /// Layout-editor selection: the picked direct child of the root, and the world point under the
    /// mouse that the drag and the Q/E turns pivot on.
    /// </summary>
    private Transform _editedPart;
    private Vector3 _dragPoint;

    internal bool IsAlive => _root != null;
    internal bool IsEditing { get; private set; }

    /// <summary>
    /// True only while the table exists, was placed with a local pose and is still parented to the
    /// given level root.
    /// </summary>
    internal bool IsAuthoredRoomLocalFor(Transform levelRoot)
    {
        return _root != null && _usesAuthoredRoomLocalTransform && _root.transform.parent == levelRoot;
    }
    /// <summary>
    /// One visual per dealt card, in hand order, so entry i always mirrors Hand.Cards[i];
    /// HandPrefixMatches relies on this.
    /// </summary>
    private readonly List<CardVisual> _dealerCardVisuals = new();
    private readonly List<CardVisual> _playerCardVisuals = new();
    /// <summary>
    /// Every mesh made by CreateEmbeddedMesh is added here, because destroying the GameObjects does
    /// not free these meshes; Dispose, failed construction and FreeCardMeshes destroy them from
    /// this list.
    /// </summary>
    private readonly List<Mesh> _generatedMeshes = new();
    /// <summary>
    /// Filled once while the table is built and replayed on each settled round; entries are skipped
    /// if they were destroyed in the meantime.
    /// </summary>
    private readonly List<ParticleSystem> _winConfetti = new();
    private readonly List<AudioSource> _winSounds = new();
    private readonly List<ParticleSystem> _lossParticles = new();

    /// <summary>
    /// Placement uses the fixed pose only when both position and rotation are given; otherwise the
    /// table goes in front of the player using the configured offset.
    /// </summary>
    private PhysicalTable(Transform levelRoot, BlackjackController controller, ModConfig config, ManualLogSource log, Vector3? fixedPosition = null, Quaternion? fixedRotation = null, bool fixedTransformIsLocal = false)
    {
        _log = log;
        _controller = controller;
        // Any template or material in the catalog may be null, and each builder below checks for
        // that or falls back.
        _assets = AssetCatalog.Discover(levelRoot);
        _usesAuthoredRoomLocalTransform = fixedTransformIsLocal;

        _root = new GameObject("WK_Blackjack_Table");
        // Everything after the root exists is inside this try, so a failure at any step goes
        // through CleanupFailedConstruction.
        try
        {
        // With a local pose the current local values are kept on reparenting; with a world pose
        // the world values are kept. Both are overwritten just below.
        _root.transform.SetParent(levelRoot, !fixedTransformIsLocal);
        if (fixedPosition.HasValue && fixedRotation.HasValue)
        {
            if (fixedTransformIsLocal)
            {
                _root.transform.localPosition = fixedPosition.Value;
                _root.transform.localRotation = fixedRotation.Value;
                _root.transform.localScale = Vector3.one;
                _log.LogInfo("Applied exact Blender prefab-local transform without player or floor-ray adjustment.");
            }
            else
            {
                var requested = fixedPosition.Value;
                // The floor is searched below the requested point. If nothing suitable is hit, the
                // table sits 1.74 m lower; for example, a requested y of 10 gives 8.26.
                var groundY = FindGroundY(requested, requested.y - 1.74f);
                _root.transform.position = new Vector3(requested.x, groundY, requested.z);
                _root.transform.rotation = fixedRotation.Value;
                _log.LogInfo("Blender GROUND aligned to world floor Y=" + groundY.ToString("0.###"));
            }
        }
        else
        {
            // Also the path taken by Create, which passes neither position nor rotation.
            PlaceInFrontOfPlayer(_root.transform, config.TableOffset.Value);
        }
        BuildFurniture();
        BuildDecorations();
        BuildCelebrationShooters();
        BuildLossEffect();
        BuildHandDisplay();
        BuildInstructionNote();


        // Each counter gets three wheel meshes with pivots 0.21585 apart along x, ordered ones,
        // tens, hundreds, plus the position of its counting logic.
        _walletCounter = CreateCounterDisplay(
            "WK_Blackjack_WalletCounter",
            new[]
            {
                "WhiteKnuckleBlackjack.Assets.WagerOnesWheel.obj",
                "WhiteKnuckleBlackjack.Assets.WagerTensWheel.obj",
                "WhiteKnuckleBlackjack.Assets.WagerHundredsWheel.obj",
            },
            new[]
            {
                new Vector3(0.514722764f, 1.81563962f, -0.0188631415f),
                new Vector3(0.730572641f, 1.81563962f, -0.0188631415f),
                new Vector3(0.946422338f, 1.81563962f, -0.0188631415f),
            },
            new Vector3(0.64f, 1.8156396f, 0.40528f));
        _betCounter = CreateCounterDisplay(
            "WK_Blackjack_BetCounter",
            new[]
            {
                "WhiteKnuckleBlackjack.Assets.WalletOnesWheel.obj",
                "WhiteKnuckleBlackjack.Assets.WalletTensWheel.obj",
                "WhiteKnuckleBlackjack.Assets.WalletHundredsWheel.obj",
            },
            new[]
            {
                new Vector3(-0.928507745f, 1.81563962f, -0.0152331293f),
                new Vector3(-0.7126579f, 1.81563962f, -0.0152331293f),
                new Vector3(-0.496808171f, 1.81563962f, -0.0152331293f),
            },
            new Vector3(-0.64f, 1.8156396f, 0.40891f));

        // One button both deals and hits; HitOrDeal chooses by phase at the moment of the press.
        _hitButton = CreateButton(
            "WK_Blackjack_Hit",
            "WhiteKnuckleBlackjack.Assets.HitButton.obj",
            new Vector3(-0.399962604f, 1.77121878f, 1.02827024f),
            new Vector3(0.200561836f, 0.113984157f, 0.22f),
            _assets.ActionButtonTemplate,
            () => HitOrDeal(controller));
        _standButton = CreateButton(
            "WK_Blackjack_Stand",
            "WhiteKnuckleBlackjack.Assets.StandButton.obj",
            new Vector3(0.398127407f, 1.77121878f, 1.01918018f),
            new Vector3(0.200561836f, 0.113984157f, 0.22f),
            _assets.ActionButtonTemplate,
            controller.Stand);
        _betDownButton = CreateButton(
            "WK_Blackjack_BetDown",
            "WhiteKnuckleBlackjack.Assets.BetDownButton.obj",
            new Vector3(-0.147014394f, 1.76866126f, 0.866234303f),
            new Vector3(0.22f, 0.124118385f, 0.22f),
            _assets.BetDownButtonTemplate,
            controller.DecreaseBet);
        _betUpButton = CreateButton(
            "WK_Blackjack_BetUp",
            "WhiteKnuckleBlackjack.Assets.BetUpButton.obj",
            new Vector3(0.142985597f, 1.76866126f, 0.866234303f),
            new Vector3(0.22f, 0.124118385f, 0.22f),
            _assets.BetUpButtonTemplate,
            controller.IncreaseBet);
        // Subscribed last, so effects can only fire once the whole table exists; the cleanup path
        // unsubscribes anyway, which is harmless if this line was never reached.
        _controller.RoundSettled += PlayRoundEffects;
        }
        catch
        {
            // Rethrowing after cleanup means the factory methods never hand back a half-built
            // table.
            CleanupFailedConstruction();
            throw;
        }
    }

    /// <summary>
    /// Undoes construction as far as it got: it detaches the event, hides and destroys the root,
    /// and destroys the meshes loaded so far.
    /// </summary>
    private void CleanupFailedConstruction()
    {
        _controller.RoundSettled -= PlayRoundEffects;
        if (_root != null)
        {
            // Destroy only takes effect at the end of the frame, so deactivating first hides the
            // table at once.
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
        }
        // The loaded meshes are not children of the root, so they are destroyed one by one.
        foreach (var mesh in _generatedMeshes)
        {
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
        _generatedMeshes.Clear();
    }

    /// <summary>
    /// Places the table relative to the main camera using config.TableOffset.
    /// </summary>
    internal static PhysicalTable Create(Transform levelRoot, BlackjackController controller, ModConfig config, ManualLogSource log)
    {
        return new PhysicalTable(levelRoot, controller, config, log);
    }

    /// <summary>
    /// World pose: x and z are used as given, and y is replaced by the floor height found under
    /// that point.
    /// </summary>
    internal static PhysicalTable CreateAt(Transform levelRoot, Vector3 position, Quaternion rotation, BlackjackController controller, ModConfig config, ManualLogSource log)
    {
        return new PhysicalTable(levelRoot, controller, config, log, position, rotation);
    }

    /// <summary>
    /// Local pose applied exactly under levelRoot, with no floor search.
    /// </summary>
    internal static PhysicalTable CreateAtLocal(Transform levelRoot, Vector3 localPosition, Quaternion localRotation, BlackjackController controller, ModConfig config, ManualLogSource log)
    {
        return new PhysicalTable(levelRoot, controller, config, log, localPosition, localRotation, true);
    }



    /// <summary>
    /// Pushes controller state to the table and may be called repeatedly; the counters skip
    /// unchanged values, and RebuildCards only adds or clears cards when the hands differ from the
    /// visuals.
    /// </summary>
    internal void Render(BlackjackController controller)
    {
        if (_root == null)
        {
            return;
        }

        _walletCounter.SetValue(controller.WalletBalance);
        _betCounter.SetValue(controller.SelectedBet);
        // Hit is live while betting, after settlement (where it deals) and on the player's turn;
        // Stand only on the player's turn. In any other phase all four buttons are off.
        SetButtonState(_hitButton, controller.Phase == RoundPhase.Betting || controller.Phase == RoundPhase.Settled || controller.Phase == RoundPhase.PlayerTurn);
        SetButtonState(_standButton, controller.Phase == RoundPhase.PlayerTurn);
        var betEditable = controller.Phase == RoundPhase.Betting || controller.Phase == RoundPhase.Settled;
        SetButtonState(_betDownButton, betEditable);
        SetButtonState(_betUpButton, betEditable);
        RenderHandDisplay(controller);
        RebuildCards(controller);
    }

    /// <summary>
    /// Betting and Settled start a deal or a new round; any other phase, including ones where the
    /// button is disabled, falls through to Hit.
    /// </summary>
    private static void HitOrDeal(BlackjackController controller)
    {
        if (controller.Phase == RoundPhase.Betting || controller.Phase == RoundPhase.Settled)
        {
            controller.DealOrNewRound();
        }
        else
        {
            controller.Hit();
        }
    }


    /// <summary>
    /// The layout-editor key toggles editing. While editing, a left click picks the nearest part
    /// under the mouse (a direct child of the root, by its renderers' bounds), dragging moves it
    /// along the level plane at the clicked height, Page Up/Down move it 1 cm up or down and Q/E
    /// turn it 15 degrees about the vertical through the clicked point. Nothing is saved.
    /// </summary>
    internal void EditorTick()
    {
        if (_root == null)
        {
            return;
        }
        if (Input.GetKeyDown(Plugin.Settings.LayoutEditorKey.Value))
        {
            // Toggling either way drops the current selection, so a later drag never moves a part
            // picked in an earlier session.
            IsEditing = !IsEditing;
            _editedPart = null;
            _log.LogInfo(IsEditing ? "Blackjack layout editor on." : "Blackjack layout editor off.");
        }
        var camera = Camera.main;
        // With the editor off or no main camera, only the toggle key is read each tick.
        if (!IsEditing || camera == null)
        {
            return;
        }
        var ray = camera.ScreenPointToRay(Input.mousePosition);
        if (Input.GetMouseButtonDown(0))
        {
            // On a miss PickPart returns null with distance 0, so the drag point becomes the ray
            // origin; dragging and key moves then do nothing because no part is selected.
            _editedPart = PickPart(ray, out var distance);
            _dragPoint = ray.GetPoint(distance);
            _log.LogInfo("Blackjack layout editor picked " + (_editedPart == null ? "nothing" : _editedPart.name) + ".");
        }
        else if (Input.GetMouseButton(0) && _editedPart != null && Math.Abs(ray.direction.y) > 0.0001f)
        {
            // Intersects the mouse ray with the horizontal plane through the drag point: t =
            // (planeY − originY) / dirY. For example, origin y 2.0, plane y 1.8 and dir y −0.5
            // give t = 0.4.
            var point = ray.GetPoint((_dragPoint.y - ray.origin.y) / ray.direction.y);
            // The part moves by the same offset the mouse point moved, so the grabbed spot stays
            // under the cursor.
            _editedPart.position += point - _dragPoint;
            _dragPoint = point;
        }
        if (_editedPart == null)
        {
            return;
        }
        // If both keys are pressed in the same frame, Page Up wins over Page Down, and Q wins over
        // E.
        var lift = Input.GetKeyDown(KeyCode.PageUp) ? 0.01f : Input.GetKeyDown(KeyCode.PageDown) ? -0.01f : 0f;
        var turn = Input.GetKeyDown(KeyCode.Q) ? -15f : Input.GetKeyDown(KeyCode.E) ? 15f : 0f;
        if (lift != 0f)
        {
            // Local position, so the step follows the parent's up axis in the parent's units: 1 cm
            // only while the root is unscaled.
            _editedPart.localPosition += Vector3.up * lift;
        }
        if (turn != 0f)
        {
            // Turns about the root's up axis through the clicked world point, which can move the
            // part as well as rotate it.
            _editedPart.RotateAround(_dragPoint, _root.transform.up, turn);
        }
    }

    /// <summary>
    /// Only direct children of the root count as parts, so clicking a nested mesh selects its whole
    /// part; cards are children too and can be picked.
    /// </summary>
    private Transform PickPart(Ray ray, out float nearest)
    {
        Transform picked = null;
        nearest = 0f;
        for (var i = 0; i < _root.transform.childCount; i++)
        {
            var part = _root.transform.GetChild(i);
            foreach (var renderer in part.GetComponentsInChildren<Renderer>())
            {
                // Tests world bounding boxes, not the mesh surface, so a large part's box can win
                // over a nearer small part. Disabled renderers, such as the hidden card-template
                // renderers, are ignored.
                if (renderer.enabled && renderer.bounds.IntersectRay(ray, out var distance) && (picked == null || distance < nearest))
                {
                    picked = part;
                    nearest = distance;
                }
            }
        }
        return picked;
    }

    /// <summary>
    /// Without a main camera, the parent (the level root) supplies the eye point and directions.
    /// </summary>
    private static void PlaceInFrontOfPlayer(Transform root, Vector3 offset)
    {
        var camera = Camera.main;
        var eye = camera != null ? camera.transform.position : root.parent.position;
        var forward = camera != null ? camera.transform.forward : root.parent.forward;
        var right = camera != null ? camera.transform.right : root.parent.right;
        // Directions are flattened so the table stands upright even when the player looks up or
        // down.
        forward.y = 0f;
        right.y = 0f;
        // When looking almost straight up or down, the flattened forward is close to zero, so
        // world forward is used instead.
        if (forward.sqrMagnitude < 0.01f)
        {
            forward = Vector3.forward;
        }
        forward.Normalize();
        right.Normalize();

        // The offset is read as x to the right, z ahead and y above the floor that was found.
        var requested = eye + right * offset.x + forward * offset.z;
        var groundY = FindGroundY(requested, eye.y - 1.74f);
        root.position = new Vector3(requested.x, groundY + offset.y, requested.z);
        // The table's forward points back toward the player.
        root.rotation = Quaternion.LookRotation(-forward, Vector3.up);
        // Logs through Plugin.Log because this static method has no access to the instance log.
        Plugin.Log.LogInfo("Blender GROUND aligned to world floor Y=" + groundY.ToString("0.###"));
    }

    /// <summary>
    /// Casts 6 m down from 0.25 m above the point, so it reaches 5.75 m below it. Trigger colliders
    /// are ignored.
    /// </summary>
    private static float FindGroundY(Vector3 requested, float fallback)
    {
        var source = new Vector3(requested.x, requested.y + 0.25f, requested.z);
        // Normal y must exceed 0.45, which rejects slopes steeper than about 63 degrees, so walls
        // and steep faces are not taken as floor.
        if (Physics.Raycast(source, Vector3.down, out var hit, 6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.45f)
        {
            return hit.point.y;
        }
        return fallback;
    }

    /// <summary>
    /// Only the base gets a collider, a non-convex mesh collider built from its own mesh; the
    /// housings and the dispenser have none.
    /// </summary>
    private void BuildFurniture()
    {
        try
        {
            CreateEmbeddedStaticMesh(
                "WK_Blackjack_UpsideDownUpgradeConsole",
                "WhiteKnuckleBlackjack.Assets.BlackjackTableBase.obj",
                _assets.UpgradeConsoleMaterial,
                addCollision: true);
            CreateEmbeddedStaticMesh(
                "WK_Blackjack_WalletDialHousing",
                "WhiteKnuckleBlackjack.Assets.WalletDialHousing.obj",
                _assets.DesktopComputerMaterial,
                addCollision: false);
            CreateEmbeddedStaticMesh(
                "WK_Blackjack_WagerDialHousing",
                "WhiteKnuckleBlackjack.Assets.WagerDialHousing.obj",
                _assets.DesktopComputerMaterial,
                addCollision: false);
            CreateEmbeddedStaticMesh(
                "WK_Blackjack_CardDispenser",
                "WhiteKnuckleBlackjack.Assets.CardDispenser.obj",
                _assets.RecyclerMaterial,
                addCollision: false);
        }
        catch (Exception error)
        {
            _log.LogError("Could not build the edited Blender furniture: " + error);
            // A failure in any of the four meshes leads to the fallback: a 2 m cube centred at y =
            // 1, so it spans 0 to 2 m above the root.
            _log.LogWarning("Using the emergency 2 m table fallback.");

            // This path should only happen if Unity or Mono cannot load the
            // embedded Blender mesh data at runtime.
            CreateBox("WK_Blackjack_EmergencyTable", _root.transform, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f), _assets.FurnitureMaterial);
        }
    }

    /// <summary>
    /// Each decoration loads on its own, so one missing resource only logs a warning.
    /// </summary>
    private void BuildDecorations()
    {
        CreateOptionalDecoration("WK_Blackjack_Radio", "WhiteKnuckleBlackjack.Assets.Radio.obj");
        CreateOptionalDecoration("WK_Blackjack_Mug", "WhiteKnuckleBlackjack.Assets.Mug.obj");
        CreateOptionalDecoration("WK_Blackjack_Skull", "WhiteKnuckleBlackjack.Assets.Skull.obj");
        CreateOptionalDecoration("WK_Blackjack_HandWheel", "WhiteKnuckleBlackjack.Assets.HandWheel.obj");
        CreateOptionalDecoration("WK_Blackjack_FrontGrate", "WhiteKnuckleBlackjack.Assets.FrontGrate.obj");
        CreateOptionalDecoration("WK_Blackjack_PowerLeverHousing", "WhiteKnuckleBlackjack.Assets.PowerLeverHousing.obj");
        CreateOptionalDecoration("WK_Blackjack_PowerLeverHandle", "WhiteKnuckleBlackjack.Assets.PowerLeverHandle.obj");
        CreateOptionalDecoration("WK_Blackjack_Book", "WhiteKnuckleBlackjack.Assets.Book.obj");
    }

    private void BuildInstructionNote()
    {
        var localPosition = new Vector3(0.70f, 1.785f, 0.63f);
        // A box 4 mm thick with the card material makes the paper.
        var note = CreateBox("WK_Blackjack_InstructionNote", _root.transform, localPosition, new Vector3(0.60f, 0.004f, 0.34f), _assets.CardMaterial);
        var collider = note.GetComponent<Collider>();
        // The primitive cube comes with a BoxCollider; removing it leaves the note with no
        // physical collision.
        if (collider != null)
        {
            UnityEngine.Object.Destroy(collider);
        }
        var labels = new GameObject("WK_Blackjack_InstructionNoteText");
        labels.transform.SetParent(_root.transform, false);
        // Lifted 3 mm from the box centre, which is 1 mm above its top face, since the box is 4 mm
        // thick.
        labels.transform.localPosition = localPosition + Vector3.up * 0.003f;
        // A 90-degree turn about x lays the text flat, reading from above.
        labels.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        var text = labels.AddComponent<TextMesh>();
        text.text = "THIS IS BLACKJACK.\n" +
                    "THE LEFT BUTTON IS \"STAND.\"\n" +
                    "THE RIGHT BUTTON IS \"HIT/DEAL.\"\n\n" +
                    "AT THE TOP, YELLOW IS THE\n" +
                    "DEALER'S HAND, AND RED IS YOURS.\n\n" +
                    "THE MACHINE FOLLOWS BASIC\n" +
                    "BLACKJACK RULES. ONCE LOST,\n" +
                    "YOU CANNOT GET YOUR ROACHES BACK.";
        text.color = Color.black;
        text.fontSize = 64;
        text.characterSize = 0.00265f;
        text.lineSpacing = 0.82f;
        text.fontStyle = FontStyle.Bold;
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        text.richText = false;
    }

    /// <summary>
    /// Two shooter meshes, then one emitter on each side, at x about −1 and +1.
    /// </summary>
    private void BuildCelebrationShooters()
    {
        CreateOptionalDecoration(
            "WK_Blackjack_CelebrationShooter_Left",
            "WhiteKnuckleBlackjack.Assets.CelebrationShooterLeft.obj");
        CreateOptionalDecoration(
            "WK_Blackjack_CelebrationShooter_Right",
            "WhiteKnuckleBlackjack.Assets.CelebrationShooterRight.obj");

        // Both emitters share one aim, tilted 35 degrees upward.
        var aim = Quaternion.LookRotation(
            new Vector3(0f, Mathf.Sin(35f * Mathf.Deg2Rad), Mathf.Cos(35f * Mathf.Deg2Rad)),
            Vector3.up);
        // Mirrored positions at the same height and depth.
        var emitters = new[]
        {
            new Vector3(-1.0000001f, 1.92304039f, -0.858602524f),
            new Vector3(0.9999999f, 1.92304039f, -0.858602524f),
        };
        foreach (var emitter in emitters)
        {
            CreateCelebrationEffect(emitter, aim);
        }
    }

    /// <summary>
    /// Each emitter clones the confetti template and gets its own whistle; both are silenced here
    /// and recorded so PlayWinCelebration can fire them.
    /// </summary>
    private void CreateCelebrationEffect(Vector3 localPosition, Quaternion localRotation)
    {
        var emitter = new GameObject("WK_Blackjack_CelebrationEmitter");
        emitter.transform.SetParent(_root.transform, false);
        emitter.transform.localPosition = localPosition;
        emitter.transform.localRotation = localRotation;

        // Reuse the game's native training-finish confetti object.
        if (_assets.CelebrationParticleTemplate != null)
        {
            // The clone is made local to the emitter, then reset to identity, so its pose follows
            // the emitter.
            var confetti = UnityEngine.Object.Instantiate(_assets.CelebrationParticleTemplate.gameObject, emitter.transform, false);
            confetti.name = "WK_Blackjack_NativeTrainingConfetti";
            confetti.transform.localPosition = Vector3.zero;
            confetti.transform.localRotation = Quaternion.identity;
            confetti.transform.localScale = Vector3.one;
            // Forced active, because the template may be inactive and an inactive clone could not
            // play later.
            confetti.SetActive(true);
            foreach (var particle in confetti.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Autoplay, looping and the stop action are turned off, and the particles stopped
                // and cleared, so nothing fires on spawn and each win plays once.
                var main = particle.main;
                main.playOnAwake = false;
                main.loop = false;
                main.stopAction = ParticleSystemStopAction.None;
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                _winConfetti.Add(particle);
            }
            // Audio sources inside the clone join the win sounds and are replayed along with the
            // whistle.
            foreach (var audio in confetti.GetComponentsInChildren<AudioSource>(true))
            {
                audio.playOnAwake = false;
                audio.Stop();
                _winSounds.Add(audio);
            }
        }
        else
        {
            _log.LogWarning("Native training-finish confetti was not available for a blackjack shooter.");
        }
        if (_assets.CelebrationWhistleTemplate != null)
        {
            var whistle = emitter.AddComponent<AudioSource>();
            // Settings are copied field by field from the template source; the clip may be null,
            // and PlayWinCelebration skips such sources.
            CopyAudioSource(_assets.CelebrationWhistleTemplate, whistle);
            whistle.playOnAwake = false;
            _winSounds.Add(whistle);
        }
        else
        {
            _log.LogWarning("Native tutorial-finish whistle was not available for a blackjack shooter.");
        }
    }

    /// <summary>
    /// Copies the clip, mixer routing, mix and 3D falloff settings, but loop is always forced off
    /// so a win plays the sound once.
    /// </summary>
    private static void CopyAudioSource(AudioSource source, AudioSource destination)
    {
        destination.clip = source.clip;
        destination.outputAudioMixerGroup = source.outputAudioMixerGroup;
        destination.mute = source.mute;
        destination.bypassEffects = source.bypassEffects;
        destination.bypassListenerEffects = source.bypassListenerEffects;
        destination.bypassReverbZones = source.bypassReverbZones;
        destination.priority = source.priority;
        destination.volume = source.volume;
        destination.pitch = source.pitch;
        destination.panStereo = source.panStereo;
        destination.spatialBlend = source.spatialBlend;
        destination.reverbZoneMix = source.reverbZoneMix;
        destination.dopplerLevel = source.dopplerLevel;
        destination.spread = source.spread;
        destination.rolloffMode = source.rolloffMode;
        destination.minDistance = source.minDistance;
        destination.maxDistance = source.maxDistance;
        destination.loop = false;
    }

    private void BuildLossEffect()
    {
        // Smoke spawns 2.48 m up and 0.57 m toward −z, in the root's space.
        CreateLossParticleEffect(
            _assets.LossSmokeTemplate,
            "WK_Blackjack_LossSmoke",
            new Vector3(0f, 2.48f, -0.57f),
            Quaternion.identity);

        if (_assets.LossFailureClip != null)
        {
            var audioObject = new GameObject("WK_Blackjack_LossAudio");
            audioObject.transform.SetParent(_root.transform, false);
            audioObject.transform.localPosition = new Vector3(0f, 2.24f, -0.53f);
            _lossSound = audioObject.AddComponent<AudioSource>();
            _lossSound.clip = _assets.LossFailureClip;
            // Borrows the whistle's mixer group when that template exists; otherwise the group is
            // null and the default output is used.
            _lossSound.outputAudioMixerGroup = _assets.CelebrationWhistleTemplate?.outputAudioMixerGroup;
            _lossSound.playOnAwake = false;
            _lossSound.loop = false;
            _lossSound.volume = 0.90f;
            // A fully 3D sound with logarithmic falloff between 1.5 m and 18 m.
            _lossSound.spatialBlend = 1f;
            _lossSound.rolloffMode = AudioRolloffMode.Logarithmic;
            _lossSound.minDistance = 1.5f;
            _lossSound.maxDistance = 18f;
        }
        else
        {
            _log.LogWarning("Native electrical power-down sound was not available for the loss cue.");
        }
    }

    /// <summary>
    /// Clones a particle template under the root, silenced like the confetti, and records its
    /// systems for PlayLossEffect.
    /// </summary>
    private void CreateLossParticleEffect(ParticleSystem template, string name, Vector3 localPosition, Quaternion localRotation)
    {
        if (template == null)
        {
            _log.LogWarning(name + " could not find its native White Knuckle particle template.");
            return;
        }
        var instance = UnityEngine.Object.Instantiate(template.gameObject, _root.transform, false);
        instance.name = name;
        instance.transform.localPosition = localPosition;
        instance.transform.localRotation = localRotation;
        instance.transform.localScale = Vector3.one;
        instance.SetActive(true);
        foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            main.playOnAwake = false;
            main.loop = false;
            main.stopAction = ParticleSystemStopAction.None;
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _lossParticles.Add(particle);
        }
        // The clone's own audio is stopped and disabled rather than collected, so only _lossSound
        // makes the loss sound.
        foreach (var audio in instance.GetComponentsInChildren<AudioSource>(true))
        {
            audio.playOnAwake = false;
            audio.Stop();
            audio.enabled = false;
        }
    }

    /// <summary>
    /// A dealer win is treated as a loss; every other outcome goes to PlayWinCelebration, which
    /// then ignores anything that is not a player win or blackjack.
    /// </summary>
    private void PlayRoundEffects(RoundOutcome outcome)
    {
        if (outcome == RoundOutcome.DealerWin)
        {
            PlayLossEffect();
        }
        else
        {
            PlayWinCelebration(outcome);
        }
    }

    private void PlayLossEffect()
    {
        foreach (var particle in _lossParticles)
        {
            if (particle == null)
            {
                continue;
            }
            // Stopping and clearing first restarts an effect that is still running from a quick
            // previous round, instead of leaving it to run on.
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particle.Play(true);
        }
        if (_lossSound != null && _lossSound.clip != null)
        {
            _lossSound.Stop();
            _lossSound.Play();
        }
        _log.LogInfo("Blackjack loss: fired native machine smoke and power-down audio.");
    }

    private void PlayWinCelebration(RoundOutcome outcome)
    {
        // Pushes are intentionally silent.
        if (outcome != RoundOutcome.PlayerWin && outcome != RoundOutcome.PlayerBlackjack)
        {
            return;
        }
        foreach (var confetti in _winConfetti)
        {
            if (confetti == null)
            {
                continue;
            }
            confetti.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            confetti.Play(true);
        }
        foreach (var whistle in _winSounds)
        {
            if (whistle == null || whistle.clip == null)
            {
                continue;
            }
            // Stop then Play restarts the sound from the beginning even if it is still playing.
            whistle.Stop();
            whistle.Play();
        }
        _log.LogInfo("Blackjack win: fired both 35-degree training confetti shooters.");
    }

    /// <summary>
    /// If any step throws, the readouts not yet created stay null; SetScreenText skips null
    /// readouts, so the table still works without them.
    /// </summary>
    private void BuildHandDisplay()
    {
        try
        {
            CreateEmbeddedStaticMesh(
                "WK_Blackjack_HandDisplay",
                "WhiteKnuckleBlackjack.Assets.HandDisplay.obj",
                _assets.DesktopComputerMaterial,
                addCollision: false);

            _playerHandReadout = CreateScreenText(
                "WK_Blackjack_PlayerHandReadout",
                new Vector3(-0.33862492f, 2.34578729f, -0.675240815f));
            _playerTotalReadout = CreateScreenText(
                "WK_Blackjack_PlayerTotalReadout",
                new Vector3(-0.0703785345f, 2.34578752f, -0.675240934f));
            _dealerHandReadout = CreateScreenText(
                "WK_Blackjack_DealerHandReadout",
                new Vector3(0.159567669f, 2.34578729f, -0.675240815f));
            _dealerTotalReadout = CreateScreenText(
                "WK_Blackjack_DealerTotalReadout",
                new Vector3(0.413706315f, 2.34578729f, -0.675240934f));
        }
        catch (Exception error)
        {
            _log.LogWarning("Could not add the Blender-authored hand display: " + error.Message);
        }
    }

    /// <summary>
    /// The panel faces (0, sin 15°, cos 15°), a screen tilted 15 degrees back, and readoutUp is the
    /// perpendicular up direction in that plane.
    /// </summary>
    private TextMesh CreateScreenText(string name, Vector3 panelCenter)
    {
        var readoutDirection = new Vector3(0f, 0.25881907f, 0.96592575f);
        var readoutUp = new Vector3(0f, 0.9659258f, -0.25881904f);
        var label = new GameObject(name);
        label.transform.SetParent(_root.transform, false);
        // Move 2.5 mm along the readout normal so the text sits in front of
        // the panel surface.
        label.transform.localPosition = panelCenter + readoutDirection * 0.0025f;
        // Looking along the negative normal points the text's forward into the panel, so it reads
        // correctly from in front.
        label.transform.localRotation = Quaternion.LookRotation(-readoutDirection, readoutUp);
        var text = label.AddComponent<TextMesh>();
        text.text = "--";
        text.color = new Color(1f, 0.92f, 0.72f, 1f);
        text.fontSize = 64;
        text.characterSize = 0.0075f;
        text.fontStyle = FontStyle.Bold;
        text.anchor = TextAnchor.MiddleCenter;
        text.alignment = TextAlignment.Center;
        text.richText = false;
        return text;
    }

    /// <summary>
    /// Each readout has a fixed panel width; the two totals may grow to 0.012 while hand lists are
    /// capped at 0.0075.
    /// </summary>
    private void RenderHandDisplay(BlackjackController controller)
    {
        SetScreenText(_playerHandReadout, controller.PlayerHandReadout, 0.29452705f, 0.0075f);
        SetScreenText(_playerTotalReadout, controller.PlayerTotalReadout, 0.14453761f, 0.012f);
        SetScreenText(_dealerHandReadout, controller.DealerHandReadout, 0.26623788f, 0.0075f);
        SetScreenText(_dealerTotalReadout, controller.DealerTotalReadout, 0.14453758f, 0.012f);
    }

    /// <summary>
    /// Shrinks the text to fit 90% of the panel width using a rough width per character, never
    /// going above maximumSize.
    /// </summary>
    private static void SetScreenText(TextMesh text, string value, float panelWidth, float maximumSize)
    {
        if (text == null)
        {
            return;
        }

        text.text = value;
        // With font size 64, each character counts 3.52, with a floor of 1. For example, "10 A 5"
        // (6 characters) gives 21.12, so 0.2945 × 0.9 / 21.12 ≈ 0.0125, which is capped at 0.0075.
        // A two-character total gives 0.1301 / 7.04 ≈ 0.0185, capped at 0.012.
        var estimatedWidth = Math.Max(1f, value.Length * 0.55f * text.fontSize * 0.1f);
        text.characterSize = Math.Min(maximumSize, panelWidth * 0.90f / estimatedWidth);
    }

    private void CreateOptionalDecoration(string name, string resourceName)
    {
        try
        {
            // Loading errors are caught below, so a missing decoration logs a warning and the
            // table carries on.
            CreateEmbeddedStaticMesh(name, resourceName, _assets.FurnitureMaterial, addCollision: false);
        }
        catch (Exception error)
        {
            _log.LogWarning("Could not add optional Blender decoration " + name + ": " + error.Message);
        }
    }

    private GameObject CreateEmbeddedStaticMesh(string name, string resourceName, Material material, bool addCollision)
    {
        return CreateEmbeddedMesh(name, _root.transform, resourceName, material, addCollision);
    }

    /// <summary>
    /// Loads one resource into a new child object. The mesh is tracked right after loading, so a
    /// later failure or Dispose still frees it.
    /// </summary>
    private GameObject CreateEmbeddedMesh(string name, Transform parent, string resourceName, Material material, bool addCollision)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        var loaded = EmbeddedObjLoader.Load(resourceName);
        var mesh = loaded.Mesh;
        _generatedMeshes.Add(mesh);

        var filter = gameObject.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = gameObject.AddComponent<MeshRenderer>();
        // One material per submesh name. LayoutLabels resources always take the given material.
        // Others ask the catalog by name first, then use the given material, then the renderer's
        // existing one.
        if (loaded.MaterialNames.Length > 0)
        {
            var resolved = new Material[loaded.MaterialNames.Length];
            for (var i = 0; i < resolved.Length; i++)
            {
                resolved[i] = resourceName.EndsWith("LayoutLabels.obj", StringComparison.Ordinal)
                    ? material ?? renderer.sharedMaterial
                    : _assets.MaterialNamed(loaded.MaterialNames[i], material) ?? material ?? renderer.sharedMaterial;
            }
            renderer.sharedMaterials = resolved;
        }
        else if (material != null)
        {
            renderer.sharedMaterial = material;
        }

        if (addCollision)
        {
            // The collider shares the render mesh, so destroying the tracked mesh also removes the
            // collision shape.
            var collider = gameObject.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            collider.convex = false;
        }

        return gameObject;
    }

    private CL_Button CreateButton(
        string name,
        string visualResourceName,
        Vector3 colliderCenter,
        Vector3 colliderSize,
        GameObject template,
        Action action)
    {
        // The visual and the pressable object are one part of the table, so the layout editor
        // moves them together.
        var part = new GameObject(name);
        part.transform.SetParent(_root.transform, false);
        // The visual has no collider; pressing is handled only by the box on the interaction
        // child.
        CreateEmbeddedMesh(name + "_ExactBlenderVisual", part.transform, visualResourceName, _assets.FurnitureMaterial, addCollision: false);

        var gameObject = new GameObject(name + "_InvisibleInteraction");
        // Created inactive so CL_Button and the tagger are fully set up before the object is
        // enabled.
        gameObject.SetActive(false);
        gameObject.transform.SetParent(part.transform, false);
        gameObject.transform.localPosition = colliderCenter;
        gameObject.transform.localRotation = Quaternion.identity;
        gameObject.transform.localScale = Vector3.one;
        if (template != null)
        {
            // Takes the template button's layer; without a template the object stays on the
            // default layer.
            gameObject.layer = template.layer;
        }

        // An invisible box covers the button's center and size without
        // drawing a duplicate.
        var collider = gameObject.AddComponent<BoxCollider>();
        collider.size = colliderSize;
        collider.isTrigger = false;

        var button = gameObject.AddComponent<CL_Button>();

        var tagger = gameObject.AddComponent<ObjectTagger>();
        tagger.tags = new List<string> { "Button" };
        button.active = true;
        button.maxPresses = 0;
        button.pressCooldown = 0.12f;
        button.projectilesCanPress = false;
        button.hammerCanPress = false;
        // A fresh event whose one listener runs the given action.
        button.activeEvent = new UnityEngine.Events.UnityEvent();
        button.activeEvent.AddListener(() => action());
        // The given template is tried first, then the three catalog buttons, for whichever sounds
        // are still missing.
        CopyNativeButtonSounds(
            button,
            template,
            _assets.ActionButtonTemplate,
            _assets.BetUpButtonTemplate,
            _assets.BetDownButtonTemplate);
        _log.LogInfo(name + " native press sound=" + (button.pressSound == null ? "unavailable" : button.pressSound.name));

        gameObject.SetActive(true);
        return button;
    }

    /// <summary>
    /// Fills each empty sound slot from the first template in order that has one. A CL_HoldButton
    /// gives its letgoSound as the cooldown-end sound. It stops once both slots are set and never
    /// overwrites a slot that is already set.
    /// </summary>
    private static void CopyNativeButtonSounds(CL_Button target, params GameObject[] templates)
    {
        foreach (var template in templates)
        {
            if (template == null)
            {
                continue;
            }

            var matching = template.GetComponent<CL_Button>();
            if (matching != null)
            {
                if (target.pressSound == null)
                {
                    target.pressSound = matching.pressSound;
                }
                if (target.cooldownEndSound == null)
                {
                    target.cooldownEndSound = matching.cooldownEndSound;
                }
            }
            else
            {
                var hold = template.GetComponent<CL_HoldButton>();
                if (hold != null)
                {
                    if (target.pressSound == null)
                    {
                        target.pressSound = hold.pressSound;
                    }
                    if (target.cooldownEndSound == null)
                    {
                        target.cooldownEndSound = hold.letgoSound;
                    }
                }
            }

            if (target.pressSound != null && target.cooldownEndSound != null)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Builds three wheels and the counting logic under one part. On any failure the wheels and
    /// logic are hidden, and a flat "000" text at the logic position stands in for them.
    /// </summary>
    private CounterDisplay CreateCounterDisplay(string name, string[] resources, Vector3[] wheelPivots, Vector3 nativeLogicPosition)
    {
        var wheels = new List<GameObject>();
        GameObject nativeHost = null;
        try
        {
            if (resources.Length != 3 || wheelPivots.Length != 3)
            {
                throw new InvalidOperationException("A blackjack counter requires exactly three saved wheels.");
            }

            // The wheels and the logic are one part of the table for the layout editor.
            var part = new GameObject(name);
            part.transform.SetParent(_root.transform, false);
            var digits = new Transform[3];
            for (var i = 0; i < digits.Length; i++)
            {
                var wheel = CreateEmbeddedMesh(
                    name + "_Wheel_" + i,
                    part.transform,
                    resources[i],
                    _assets.CounterWheelMaterial,
                    addCollision: false);
                wheels.Add(wheel);
                // Done before positioning; it only rewrites the UVs of this wheel's own mesh.
                UnmirrorCounterDigitFaces(wheel);
                wheel.transform.localPosition = wheelPivots[i];
                wheel.transform.localRotation = Quaternion.identity;
                wheel.transform.localScale = Vector3.one;
                digits[i] = wheel.transform;
            }

            nativeHost = new GameObject(name + "_NativeLogic");
            // Inactive while UT_RoachCounter and the ticker are set up, then switched on once both
            // are configured.
            nativeHost.SetActive(false);
            nativeHost.transform.SetParent(part.transform, false);
            nativeHost.transform.localPosition = nativeLogicPosition;
            nativeHost.transform.localRotation = Quaternion.identity;
            nativeHost.transform.localScale = Vector3.one;

            var native = nativeHost.AddComponent<UT_RoachCounter>();
            // Digit transforms in ones, tens, hundreds order, as built from the arrays.
            native.counters = digits;
            native.customInput = true;
            native.negative = false;
            var ticker = nativeHost.AddComponent<NativeCounterTicker>();
            ticker.Configure(digits, _assets.CounterTickerAudio);
            nativeHost.SetActive(true);

            var display = new CounterDisplay(native, ticker, null);
            // Starts at 0, so the wheels show a value before the first Render.
            display.SetValue(0);
            return display;
        }
        catch (Exception error)
        {
            // Parts created before the failure are hidden, not destroyed; their meshes stay
            // tracked and are freed on Dispose.
            if (nativeHost != null)
            {
                nativeHost.SetActive(false);
            }
            foreach (var wheel in wheels)
            {
                if (wheel != null)
                {
                    wheel.SetActive(false);
                }
            }

            _log.LogError("Could not load exact Blender counter wheels: " + error);
            var fallback = new GameObject(name + "_FallbackDigits");
            fallback.transform.SetParent(_root.transform, false);
            fallback.transform.localPosition = nativeLogicPosition;
            fallback.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var fallbackText = fallback.AddComponent<TextMesh>();
            fallbackText.color = Color.white;
            fallbackText.fontSize = 48;
            fallbackText.characterSize = 0.0036f;
            fallbackText.anchor = TextAnchor.MiddleCenter;
            fallbackText.alignment = TextAlignment.Center;
            fallbackText.text = "000";
            return new CounterDisplay(null, null, fallbackText);
        }
    }

    // Mirrors the U coordinates of the left UV half (U < 0.5) within their
    // own range so the digit faces read correctly.
    private static void UnmirrorCounterDigitFaces(GameObject wheel)
    {
        var mesh = wheel.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null)
        {
            return;
        }
        // The uv getter returns a copy, so the edited array is assigned back at the end.
        var uvs = mesh.uv;
        if (uvs.Length == 0)
        {
            return;
        }
        var leftEdge = float.PositiveInfinity;
        var rightEdge = float.NegativeInfinity;
        // Only U values below 0.5 are examined, to find the left half's extent.
        for (var i = 0; i < uvs.Length; i++)
        {
            if (uvs[i].x >= 0.5f)
            {
                continue;
            }
            leftEdge = Mathf.Min(leftEdge, uvs[i].x);
            rightEdge = Mathf.Max(rightEdge, uvs[i].x);
        }
        // No left-half UVs, or a span under 0.0001, leaves the mesh untouched.
        if (float.IsInfinity(leftEdge) || rightEdge - leftEdge < 0.0001f)
        {
            return;
        }
        // Each left-half U is reflected within its own range. For example, with a range of 0.1 to
        // 0.4 the sum is 0.5, so 0.1 becomes 0.4 and 0.25 stays 0.25.
        var mirroredU = leftEdge + rightEdge;
        for (var i = 0; i < uvs.Length; i++)
        {
            if (uvs[i].x < 0.5f)
            {
                uvs[i].x = mirroredU - uvs[i].x;
            }
        }
        mesh.uv = uvs;
    }

    /// <summary>
    /// If SetInteractable throws, the active field is written directly.
    /// </summary>
    private static void SetButtonState(CL_Button button, bool active)
    {
        if (button == null)
        {
            return;
        }
        try
        {
            button.SetInteractable(active);
        }
        catch
        {
            button.active = active;
        }
    }

    private void RebuildCards(BlackjackController controller)
    {
        // If either hand no longer starts with the cards already shown, as happens after a new
        // round, the cards on both sides are cleared and rebuilt.
        if (!HandPrefixMatches(controller.DealerHand, _dealerCardVisuals) || !HandPrefixMatches(controller.PlayerHand, _playerCardVisuals))
        {
            ClearCards();
        }

        var addedThisRender = 0;
        // Player and dealer cards are added in turn, each 0.11 s after the previous one added in
        // this call. A fresh two-card deal gives player 0 at 0, dealer 0 at 0.11, player 1 at 0.22
        // and dealer 1 at 0.33.
        while (_playerCardVisuals.Count < controller.PlayerHand.Cards.Count || _dealerCardVisuals.Count < controller.DealerHand.Cards.Count)
        {
            if (_playerCardVisuals.Count < controller.PlayerHand.Cards.Count)
            {
                var index = _playerCardVisuals.Count;
                _playerCardVisuals.Add(CreateCardVisual(
                    controller.PlayerHand.Cards[index],
                    CardPosition(false, index),
                    CardTextPosition(false, index),
                    hidden: false,
                    delay: addedThisRender++ * 0.11f));
            }
            if (_dealerCardVisuals.Count < controller.DealerHand.Cards.Count)
            {
                var index = _dealerCardVisuals.Count;
                // Only the dealer's second card can start hidden.
                var hidden = controller.HideDealerHoleCard && index == 1;
                _dealerCardVisuals.Add(CreateCardVisual(
                    controller.DealerHand.Cards[index],
                    CardPosition(true, index),
                    CardTextPosition(true, index),
                    hidden: hidden,
                    delay: addedThisRender++ * 0.11f));
            }
        }

        // Labels are refreshed on every call, so the hole card is revealed in place once
        // HideDealerHoleCard turns false, without recreating the card.
        for (var index = 0; index < _playerCardVisuals.Count; index++)
        {
            _playerCardVisuals[index].UpdateLabel(hidden: false);
        }
        for (var index = 0; index < _dealerCardVisuals.Count; index++)
        {
            _dealerCardVisuals[index].UpdateLabel(hidden: controller.HideDealerHoleCard && index == 1);
        }
    }

    /// <summary>
    /// True when the visuals match the first cards of the hand by rank and suit; a hand with more
    /// cards than visuals still matches.
    /// </summary>
    private static bool HandPrefixMatches(Hand hand, List<CardVisual> visuals)
    {
        if (hand.Cards.Count < visuals.Count)
        {
            return false;
        }
        for (var index = 0; index < visuals.Count; index++)
        {
            var expected = hand.Cards[index];
            if (visuals[index].Card.Rank != expected.Rank || visuals[index].Card.Suit != expected.Suit)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The first two cards of each hand use fixed slots; the second sits 4 mm higher and 0.28 to
    /// the right. Later cards fan out from a start point in lanes of five.
    /// </summary>
    private static Vector3 CardPosition(bool dealer, int index)
    {
        if (index < 2)
        {
            return dealer
                ? index == 0 ? new Vector3(-0.13036f, 1.75063968f, -0.0110349357f) : new Vector3(0.14964f, 1.75463974f, -0.0110349357f)
                : index == 0 ? new Vector3(-0.14279f, 1.75063968f, 0.57987f) : new Vector3(0.13721f, 1.75463974f, 0.57987f);
        }

        // Lanes shift x and z, each row of five moves 6 cm toward −z, and each extra card rises 4
        // mm. For example, index 4 gives extra 2, lane 2, row 0: x +0.04, z −0.02, y +0.008. Index
        // 8 gives extra 6, lane 1, row 1: x −0.04, z −0.08, y +0.024.
        var extraIndex = index - 2;
        var lane = extraIndex % 5;
        var row = extraIndex / 5;
        var slide = lane == 1 ? -0.04f
            : lane == 2 ? 0.04f
            : lane == 3 ? -0.02f
            : lane == 4 ? 0.02f
            : 0f;
        var depth = lane == 1 || lane == 2 ? -0.02f
            : lane == 3 || lane == 4 ? -0.04f
            : 0f;
        var depthSlide = depth - row * 0.06f;

        var start = dealer
            ? new Vector3(0.00963999424f, 1.75863957f, -0.241034943f)
            : new Vector3(-0.00279000401f, 1.75863957f, 0.34987f);
        return new Vector3(start.x + slide, start.y + extraIndex * 0.004f, start.z + depthSlide);
    }

    /// <summary>
    /// The label sits 0.0047 below the card's slot height. The dealer's first card uses a fixed
    /// height, which matches that rule for the base slot height 1.75064.
    /// </summary>
    private static Vector3 CardTextPosition(bool dealer, int index)
    {
        var cardPosition = CardPosition(dealer, index);
        if (dealer && index == 0)
        {
            return new Vector3(cardPosition.x, 1.74593067f, cardPosition.z);
        }
        var frontFaceY = cardPosition.y - 0.00470919162f;
        return new Vector3(cardPosition.x, frontFaceY, cardPosition.z);
    }

    /// <summary>
    /// With a card template, the card is a clone whose native renderers are hidden, with its own
    /// item data; without one, it is a bare object. Both get the embedded card mesh, a label and
    /// DealtCardMotion.
    /// </summary>
    private CardVisual CreateCardVisual(Card value, Vector3 localPosition, Vector3 textPosition, bool hidden, float delay)
    {
        GameObject gameObject;
        Item itemData = null;
        var visualScale = 1f;
        Renderer[] itemRenderers = Array.Empty<Renderer>();
        if (_assets.CardTemplate != null)
        {
            gameObject = UnityEngine.Object.Instantiate(_assets.CardTemplate, _root.transform, false);
            gameObject.name = "WK_Blackjack_Card";
            // Kept inactive while the item data and renderers are changed.
            gameObject.SetActive(false);

            // Each dealt card gets its own clone of the template's item data.
            var itemObject = gameObject.GetComponent<Item_Object>();
            if (itemObject?.itemData != null)
            {
                itemData = itemObject.itemData.GetClone(null, false);
                // Text modules are dropped from the cloned data before the held-note text is set,
                // so the clone's text is set afresh from this card's name.
                itemData.dataModules?.RemoveAll(module => module is Item_Data_Text);
                itemData.SetFirstDataStringsofType("text", hidden ? CardVisual.HiddenDealerCardText : CardHeldName(value));
                itemObject.itemData = itemData;
                itemData.InitializeItemData(itemObject);
            }
            itemRenderers = gameObject.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in itemRenderers)
            {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
            // The clone's scale of 0.56294 times the visual's scale of 1.77637 comes to about 1.0,
            // so the card mesh appears at its authored size relative to the root.
            gameObject.transform.localScale = Vector3.one * 0.56294465f;
            visualScale = 1.7763736f;
        }
        else
        {
            gameObject = new GameObject("WK_Blackjack_Card");
            gameObject.transform.SetParent(_root.transform, false);
        }
        gameObject.transform.localPosition = localPosition;
        gameObject.transform.localRotation = Quaternion.identity;
        var visual = CreateEmbeddedMesh(
            "WK_Blackjack_Card_ExactBlenderVisual",
            gameObject.transform,
            "WhiteKnuckleBlackjack.Assets.CardMesh.obj",
            _assets.CardMaterial,
            addCollision: false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one * visualScale;

        // Cards without any collider get a box matching the visual mesh.
        if (gameObject.GetComponentInChildren<Collider>(true) == null)
        {
            var mesh = visual.GetComponent<MeshFilter>().sharedMesh;
            var collider = gameObject.AddComponent<BoxCollider>();
            // Bounds are in the visual's local space, so they are scaled by visualScale to fit the
            // card object's space.
            collider.center = mesh.bounds.center * visualScale;
            collider.size = mesh.bounds.size * visualScale;
            // The Rigidbody is added only together with this fallback collider; cards that already
            // have a collider get neither.
            gameObject.AddComponent<Rigidbody>();
        }
        gameObject.SetActive(true);

        // Keep the template's own renderers hidden after activation; the
        // Blender mesh is the visible card.
        foreach (var renderer in itemRenderers)
        {
            if (renderer != null)
            {
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        }

        // Created under the root at the label position, then reparented with its world pose kept,
        // so it follows the card afterwards.
        var text = AddCardText(string.Empty, textPosition, 0.10f, Color.black);
        if (text != null)
        {
            text.transform.SetParent(gameObject.transform, true);
        }
        var cardVisual = new CardVisual(value, gameObject, text, itemData, hidden);
        cardVisual.UpdateLabel(hidden);
        // Each card gets the root, one shared start point, its target slot and its stagger delay.
        gameObject.AddComponent<DealtCardMotion>().Configure(
            _root.transform,
            new Vector3(0.01461f, 1.9006397f, -0.5f),
            localPosition,
            delay);
        return cardVisual;
    }

    /// <summary>
    /// Ranks 1, 11, 12 and 13 get names, and the rest print as numbers. Any suit other than the
    /// three listed reads as Clubs.
    /// </summary>
    private static string CardHeldName(Card card)
    {
        var rank = card.Rank switch
        {
            1 => "Ace",
            11 => "Jack",
            12 => "Queen",
            13 => "King",
            _ => card.Rank.ToString(),
        };
        var suit = card.Suit switch
        {
            Suit.Spades => "Spades",
            Suit.Hearts => "Hearts",
            Suit.Diamonds => "Diamonds",
            _ => "Clubs",
        };
        return rank + " of " + suit;
    }

    private TextMesh AddCardText(string value, Vector3 localPosition, float characterSize, Color color)
    {
        try
        {
            var label = new GameObject("WK_Blackjack_Text_" + value);
            label.transform.SetParent(_root.transform, false);
            label.transform.localPosition = localPosition;
            label.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var text = label.AddComponent<TextMesh>();
            text.text = value;
            text.color = color;
            text.fontSize = 48;
            // The given size is scaled by 0.08, so the 0.10 used for cards becomes 0.008.
            text.characterSize = characterSize * 0.08f;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            return text;
        }
        catch (Exception error)
        {
            // Returns null on failure; CreateCardVisual and CardVisual both work without a label.
            _log.LogWarning("Could not create blackjack label: " + error.Message);
            return null;
        }
    }

    private static GameObject CreateBox(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material)
    {
        // The primitive cube is a unit cube with a BoxCollider, so localScale sets its size in
        // metres.
        var gameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        gameObject.name = name;
        gameObject.transform.SetParent(parent, false);
        gameObject.transform.localPosition = localPosition;
        gameObject.transform.localScale = localScale;
        if (material != null)
        {
            gameObject.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
        return gameObject;
    }

    public void Dispose()
    {
        // Detached first, so a round settling during teardown cannot play effects on destroyed
        // objects.
        _controller.RoundSettled -= PlayRoundEffects;
        // Cards go first so their meshes leave the tracked list and are destroyed with them; the
        // rest are destroyed below.
        ClearCards();
        if (_root != null)
        {
            _root.SetActive(false);
            UnityEngine.Object.Destroy(_root);
        }
        foreach (var mesh in _generatedMeshes)
        {
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
        }
        _generatedMeshes.Clear();
    }

    private void ClearCards()
    {
        // Both lists are emptied afterwards, so the next RebuildCards starts from index 0 on both
        // sides.
        foreach (var visual in _dealerCardVisuals)
        {
            if (visual.GameObject != null)
            {
                FreeCardMeshes(visual.GameObject);
                UnityEngine.Object.Destroy(visual.GameObject);
            }
        }
        foreach (var visual in _playerCardVisuals)
        {
            if (visual.GameObject != null)
            {
                FreeCardMeshes(visual.GameObject);
                UnityEngine.Object.Destroy(visual.GameObject);
            }
        }
        _dealerCardVisuals.Clear();
        _playerCardVisuals.Clear();
    }

    /// <summary>
    /// A dealt card's own mesh is destroyed and untracked with the card, so cleared rounds leave
    /// no meshes behind.
    /// </summary>
    private void FreeCardMeshes(GameObject card)
    {
        foreach (var filter in card.GetComponentsInChildren<MeshFilter>(true))
        {
            // Remove returns false for meshes this table did not load, such as the template's own,
            // so only tracked meshes are destroyed.
            if (_generatedMeshes.Remove(filter.sharedMesh))
            {
                UnityEngine.Object.Destroy(filter.sharedMesh);
            }
        }
    }

    /// <summary>
    /// Pairs a dealt card with its object, its floating label and its cloned item data, and keeps
    /// the hidden state shown on both.
    /// </summary>
    private sealed class CardVisual
    {
        internal const string HiddenDealerCardText = "Dealer card (hidden)";

        internal readonly Card Card;
        internal readonly GameObject GameObject;
        private readonly TextMesh _text;
        private readonly Item _heldItemData;
        /// <summary>
        /// Records which text the item data currently holds, so item and note updates happen only
        /// when the hidden state flips.
        /// </summary>
        private bool _heldTextIsHidden;

        internal CardVisual(Card card, GameObject gameObject, TextMesh text, Item heldItemData, bool hidden)
        {
            Card = card;
            GameObject = gameObject;
            _text = text;
            _heldItemData = heldItemData;
            _heldTextIsHidden = hidden;
        }

        internal void UpdateLabel(bool hidden)
        {
            if (_text != null)
            {
                // The label shows a placeholder symbol while hidden, otherwise the card's short
                // name; hearts and diamonds print red.
                _text.text = hidden ? "▥" : Card.ShortName;
                _text.color = !hidden && (Card.Suit == Suit.Hearts || Card.Suit == Suit.Diamonds)
                    ? new Color(0.8f, 0.12f, 0.08f)
                    : Color.black;
            }

            // Cards without item data, or whose hidden state has not changed, skip the item and
            // note work.
            if (_heldItemData == null || _heldTextIsHidden == hidden)
            {
                return;
            }

            _heldTextIsHidden = hidden;
            var text = hidden ? HiddenDealerCardText : CardHeldName(Card);
            try
            {
                // Update the item data and any held note showing this card.
                _heldItemData.SetFirstDataStringsofType("text", text);
                // Searches every loaded HandItem_Note, including inactive ones, and updates only
                // notes holding this card's item data.
                foreach (var note in Resources.FindObjectsOfTypeAll<HandItem_Note>())
                {
                    if (note != null && note.item == _heldItemData && note.text != null)
                    {
                        note.text.text = DarkMachineFunctions.ProcessText(text, true).TrimStart();
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Wraps either the native counter with its ticker, or the fallback text, and sends a value
    /// only when the clamped value changes.
    /// </summary>
    private sealed class CounterDisplay
    {
        private readonly UT_RoachCounter _native;
        private readonly NativeCounterTicker _ticker;
        private readonly TextMesh _fallbackText;
        /// <summary>
        /// Starts at int.MinValue so the first SetValue, even 0, is always applied.
        /// </summary>
        private int _lastValue = int.MinValue;

        internal CounterDisplay(UT_RoachCounter native, NativeCounterTicker ticker, TextMesh fallbackText)
        {
            _native = native;
            _ticker = ticker;
            _fallbackText = fallbackText;
        }

        internal void SetValue(int value)
        {
            // Clamped to 0–999 to fit three wheels: −5 shows 0 and 1234 shows 999.
            var display = Math.Min(999, Math.Max(0, value));
            if (display == _lastValue)
            {
                return;
            }
            _lastValue = display;
            _native?.SetDigits(display);
            _ticker?.SetValue(display);
            if (_fallbackText != null)
            {
                // The fallback pads to three digits, so 7 shows as "007".
                _fallbackText.text = display.ToString("000");
            }
        }
    }
}
