// The scenes and prefabs of this game, as the editor would hold them: the main menu, the lobby and
// the dungeon, with the player, enemy, item and manager prefabs. Layers and masks are set so that
// the scripts' layer checks meet.
using Cinemachine;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using static Build;

public static class Scenes
{
    /// <summary>
    /// These paths are the keys for Engine.RegisterScene and are also the values given to
    /// CustomNetworkManager and PlayerSceneHandler.
    /// </summary>
    public const string MainMenu = "Assets/Scenes/MainMenu.unity";
    public const string Lobby = "Assets/Scenes/Lobby.unity";
    public const string Game = "Assets/Scenes/Game.unity";

    /// <summary>
    /// Layer numbers used both on objects and in masks, e.g. Mask(Interactable, KeyItem) = 1024 |
    /// 8192 = 9216.
    /// </summary>
    public const int World = 6, Player = 7, PlayerRagdoll = 8, Enemy = 9, Interactable = 10, Destination = 11, Room = 12, KeyItem = 13, Wall = 14;

    /// <summary>
    /// Prefabs built once by Register and shared by every scene build.
    /// </summary>
    private static GameObject _player, _gameStateManager, _enemy, _testItem, _key;
    private static bool _registered;

    public static void Register()
    {
        // Every Runner constructor calls this method. The flag makes later calls do nothing, so
        // the prefabs and scenes are registered only once.
        if (_registered) return;
        _registered = true;
        // The item prefabs come first because the player's Inventory and the enemy's
        // EnemyKeyHolder take _testItem and _key as field values.
        _testItem = SmallItemPrefab("TestItem", Interactable);
        _key = SmallItemPrefab("Key", KeyItem);
        _key.AddComponent<Key>();
        _gameStateManager = Engine.Prefab("GameStateManager");
        _gameStateManager.AddComponent<NetworkIdentity>();
        _gameStateManager.AddComponent<GameStateManager>();
        _player = PlayerPrefab();
        _enemy = EnemyPrefab();
        // Each builder is handed over as a callback rather than run here.
        Engine.RegisterScene(MainMenu, BuildMainMenu);
        Engine.RegisterScene(Lobby, BuildLobby);
        Engine.RegisterScene(Game, BuildGame);
    }

    private static Button ButtonObj(string name, Transform parent, System.Action call)
    {
        var button = Add<Button>(Obj(name, parent));
        // The call is stored through AddPersistentListener, and Runner's click command reaches it
        // through onClick.Invoke.
        button.onClick.AddPersistentListener(call);
        return button;
    }

    #region Main menu

    private static void MainCamera()
    {
        var camera = Obj("Main Camera", null, new Vector3(0, 12, -14));
        // The MainCamera tag is what Camera.main looks up; the Cinemachine stub moves this camera
        // through that lookup.
        camera.tag = "MainCamera";
        camera.transform.rotation = Quaternion.Euler(40, 0, 0);
        camera.AddComponent<Camera>();
    }

    private static void BuildMainMenu()
    {
        MainCamera();

        var manager = Obj("NetworkManager");
        manager.AddComponent<SteamScript>();
        // maxConnections of 4 matches the four start positions placed in both the lobby and the
        // game scene.
        Add<CustomNetworkManager>(manager, ("lobbyScene", Lobby), ("gameScene", Game), ("mainMenuScene", MainMenu),
            ("gameStateManagerPrefab", _gameStateManager.GetComponent<GameStateManager>()), ("playerPrefab", _player),
            ("spawnPrefabs", new[] { _gameStateManager, _enemy, _testItem, _key }), ("maxConnections", 4));

        Obj("AudioManager").AddComponent<AudioManager>();
        var events = Obj("FMODEvents").AddComponent<FMODEvents>(); // its events are loaded into the bank here
        // Each name is both the FMODEvents field and the event path, e.g. itemPickUp gets
        // event:/itemPickUp.
        foreach (var name in new[] { "dungeonAmbience", "playerFootsteps", "enemyFootsteps", "enemyNoiseHeard", "enemyChaseStarted", "itemPickUp", "weaponHit", "crateBreak", "itemImpact" })
            Set(events, name, RuntimeManager.PathToEventReference("event:/" + name));

        var menu = Obj("MainMenu").AddComponent<MainMenu>();
        // Each button is bound to this menu instance's method, so "click HostButton" runs
        // menu.HostGameButtonClick.
        ButtonObj("HostButton", menu.transform, menu.HostGameButtonClick);
        ButtonObj("OptionsButton", menu.transform, menu.OptionsButtonClick);
        ButtonObj("QuitButton", menu.transform, menu.QuitButtonClick);
    }

    #endregion

    #region Lobby

    private static void BuildLobby()
    {
        MainCamera();
        Floor("Floor", null, Vector3.zero, new Vector3(20, 1, 20));
        // Start positions sit 2 m apart along x (-3, -1, 1, 3), all at z -3.
        for (int i = 0; i < 4; i++) Obj("StartPosition" + i, null, new Vector3(-3 + 2 * i, 0, -3)).AddComponent<NetworkStartPosition>();
    }

    private static GameObject Floor(string name, Transform parent, Vector3 position, Vector3 size, int layer = World)
    {
        var floor = Obj(name, parent, position, layer);
        // The collider's centre is half a unit below the object, so with a height of 1 its top
        // face lies at the object's own y.
        Add<BoxCollider>(floor, ("center", new Vector3(0, -0.5f, 0)), ("size", size));
        floor.AddComponent<MeshRenderer>();
        return floor;
    }

    #endregion

    #region Player

    /// <summary>
    /// Each (time, function) pair becomes an AnimationEvent that names the method to call at that
    /// point in the clip.
    /// </summary>
    private static AnimationClip Clip(string name, float length, string parameter, bool loop, params (float time, string function)[] events) =>
        new AnimationClip
        {
            name = name, length = length, parameter = parameter, loop = loop,
            events = System.Array.ConvertAll(events, e => new AnimationEvent { time = e.time, functionName = e.function })
        };

    private static GameObject Bone(string name, Transform parent, Vector3 position, Vector3 size, int layer)
    {
        var bone = Obj(name, parent, position, layer);
        // Kinematic bodies are not moved by physics. The ragdoll components are handed these
        // rigidbodies and colliders.
        Add<Rigidbody>(bone, ("isKinematic", true), ("linearDamping", 1f));
        Add<BoxCollider>(bone, ("size", size));
        return bone;
    }

    private static GameObject PlayerPrefab()
    {
        var root = Engine.Prefab("Player");
        // The root is on the Player layer, which the FOV, RoomHandler and EscapeTrigger masks use.
        // The bones sit on PlayerRagdoll, which the enemy attack and item masks use instead.
        root.layer = Player;
        root.AddComponent<NetworkIdentity>();
        root.AddComponent<NetworkTransform>();
        Add<Rigidbody>(root, ("linearDamping", 5f));
        // The capsule is 2.7 tall with its centre at 1.32, so it spans from -0.03 to 2.67 above
        // the root.
        Add<CapsuleCollider>(root, ("center", new Vector3(0, 1.32f, 0)), ("height", 2.7f), ("radius", 0.4f));
        // An empty child shared by PlayerController and CameraMovement.
        var orientation = Obj("Orientation", root.transform);

        var model = Obj("PlayerModel", root.transform);
        // The model has its own NetworkTransform, so its position and rotation are synced apart
        // from the root's.
        model.AddComponent<NetworkTransform>();
        var hips = Bone("Hips", model.transform, new Vector3(0, 1, 0), new Vector3(0.5f, 0.5f, 0.3f), PlayerRagdoll);
        var spine = Bone("Spine", hips.transform, new Vector3(0, 0.5f, 0), new Vector3(0.5f, 0.5f, 0.3f), PlayerRagdoll);
        var hand = Obj("Hand", model.transform, new Vector3(0.4f, 1.4f, 0.6f));
        var feet = Obj("Feet", model.transform);
        // This child's LineRenderer is given to PlayerDragController. Both of the player's line
        // renderers start disabled through the m_Enabled field, which Set finds on a base class.
        var dragLine = Add<LineRenderer>(Obj("DragLine", model.transform), ("m_Enabled", false));
        // Walk fires PlayFootstepSound and EmitFootstepFromNoiseEmitter at 0.2 s and 0.6 s of each
        // 0.8 s loop, which is two steps per loop.
        Add<Animator>(model, ("hips", hips.transform), ("runtimeAnimatorController", new RuntimeAnimatorController
        {
            animationClips = new[]
            {
                Clip("Walk", 0.8f, "MoveSpeed", true, (0.2f, "PlayFootstepSound"), (0.2f, "EmitFootstepFromNoiseEmitter"), (0.6f, "PlayFootstepSound"), (0.6f, "EmitFootstepFromNoiseEmitter")),
                Clip("StandingThrow", 1f, "isThrowing", false, (0.4f, "ThrowSmallObjectFromAnim"), (0.9f, "FinishThrowFromAnim")),
                Clip("playerKicking", 1f, "isKicking", false, (0.4f, "KickLargeObjectFromAnim"), (0.9f, "FinishKickFromAnim")),
                Clip("playerStandUp", 1.5f, "isStandingUp", false, (1.4f, "GetUpAnimationFinished")),
            }
        }));
        model.AddComponent<SkinnedMeshRenderer>();
        // The rigidbodies and colliders are given in the same order, hips then spine.
        Add<PlayerRagdoll>(model, ("feetPosition", feet.transform), ("ragdollRigidbodies", new[] { hips.GetComponent<Rigidbody>(), spine.GetComponent<Rigidbody>() }),
            ("ragdollColliders", new Collider[] { hips.GetComponent<BoxCollider>(), spine.GetComponent<BoxCollider>() }), ("timeToResetBones", 0.5f));
        model.AddComponent<PlayerAnimationEvents>();
        model.AddComponent<NoiseEmitter>();
        Add<LineRenderer>(model, ("m_Enabled", false));
        // targetMask = 1024 | 8192 = 9216 covers the Interactable and KeyItem layers that the
        // items, key, crate and barrel are on. obstacleMask holds only Wall, so the World floors
        // do not block.
        Add<PlayerInteraction>(model, ("targetMask", Mask(Interactable, KeyItem)), ("obstacleMask", Mask(Wall)), ("viewRadius", 2.5f),
            ("viewAngle", 120f), ("heightOffset", 0.5f), ("searchDelay", 0.1f), ("isClosestTargetHighlighted", true));
        // playerHand is the Hand child, 0.4 to the side, 1.4 up and 0.6 ahead of the model.
        Add<PlayerThrowing>(model, ("playerHand", hand.transform), ("throwStrength", 12f), ("upwardKickForce", 3f), ("kickForce", 12f));
        Add<PlayerDragController>(model, ("lineRenderer", dragLine));

        // player and playerModel are both set to the same model transform.
        Add<PlayerController>(root, ("walkSpeed", 4f), ("aimSpeed", 2f), ("crouchSpeed", 2f), ("rotationSpeed", 10f),
            ("orientation", orientation.transform), ("player", model.transform), ("playerModel", model.transform));
        Add<PlayerHealth>(root, ("maxHealth", 100));
        Add<Inventory>(root, ("testItemPrefab", _testItem), ("keyPrefab", _key));
        root.AddComponent<PlayerNetwork>();
        Add<PlayerSceneHandler>(root, ("mainmenu", MainMenu));
        root.AddComponent<PlayerRoomVisibility>();
        root.AddComponent<StudioListener>();
        root.AddComponent<PlayerAudioListener>();

        var rig = Obj("CameraRig", root.transform);
        var virtualCamera = Obj("VirtualCamera", rig.transform);
        // The camera is tilted 50° down and followed at 12 m. While neither the rig nor the player
        // is turned, that puts the main camera about 9.2 m above and 7.7 m behind the root. It
        // starts disabled, so it moves nothing until something enables it.
        virtualCamera.transform.localRotation = Quaternion.Euler(50, 0, 0);
        Add<CinemachineVirtualCamera>(virtualCamera, ("m_Enabled", false), ("Follow", root.transform));
        Add<CinemachineFramingTransposer>(virtualCamera, ("m_CameraDistance", 12f));
        Add<CameraMovement>(rig, ("playerOrientation", orientation.transform), ("canRotate", true), ("canZoom", true), ("zoomSpeed", 5f), ("rotationSpeed", 90f));
        // The wall check uses only the Wall layer, 1 << 14 = 16384.
        Add<CameraWallDetection>(rig, ("player", root.transform), ("wallLayer", Mask(Wall)));

        PauseMenu(root.transform);
        return root;
    }

    private static void PauseMenu(Transform player)
    {
        // The pause menu is a child of the player prefab, so each player instance carries its own
        // copy.
        var menu = Obj("PauseMenu", player).AddComponent<PauseMenu>();
        var canvas = Obj("PauseCanvas", menu.transform).AddComponent<RectTransform>();
        var pausePanel = Obj("PausePanel", canvas.transform).AddComponent<RectTransform>();
        var audioPanel = Obj("AudioPanel", canvas.transform).AddComponent<RectTransform>();
        // The five pause buttons are stored in menu fields. The audio panel's BackButton is bound
        // to BackToPauseMenu but not stored.
        menu.resumeButton = ButtonObj("ResumeButton", pausePanel.transform, menu.ResumeButton);
        menu.qualityButton = ButtonObj("QualityButton", pausePanel.transform, menu.QualityButton);
        menu.audioButton = ButtonObj("AudioButton", pausePanel.transform, menu.AudioButton);
        menu.inputButton = ButtonObj("InputButton", pausePanel.transform, menu.InputButton);
        menu.disconnectButton = ButtonObj("DisconnectButton", pausePanel.transform, menu.DisconnectButton);
        ButtonObj("BackButton", audioPanel.transform, menu.BackToPauseMenu);
        // volumeType counts up with the loop: Master 0, Music 1, Ambience 2, SFX 3. Set turns each
        // int into the field's enum if the field is an enum.
        int type = 0;
        foreach (string name in new[] { "MasterSlider", "MusicSlider", "AmbienceSlider", "SFXSlider" })
        {
            var slider = Obj(name, audioPanel.transform);
            slider.AddComponent<Slider>();
            Add<VolumeSlider>(slider, ("volumeType", type++));
        }
        menu.canvas = canvas;
        menu.pauseMenuPanel = pausePanel;
        menu.audioMenuPanel = audioPanel;
    }

    #endregion

    #region Dungeon

    private static GameObject SmallItemPrefab(string name, int layer)
    {
        var item = Engine.Prefab(name);
        // Small items are 0.4 m boxes of mass 1. The crate and barrel use the same setup with size
        // 1 and masses 5 and 2.
        Configure(item, layer, 0.4f, 1);
        // IdentifierName starts as the prefab name, which is why the Rock instance overwrites it.
        // worldLayerMask is World | Wall = 64 | 16384 = 16448.
        Add<SmallItem>(item, ("durability", 3), ("IdentifierName", name), ("hitForce", 2f), ("worldLayerMask", Mask(World, Wall)),
            ("enemyMask", Mask(Enemy)), ("playerRagdollMask", Mask(PlayerRagdoll)));
        return item;
    }

    private static void Configure(GameObject item, int layer, float size, float mass)
    {
        item.layer = layer;
        item.AddComponent<NetworkIdentity>();
        item.AddComponent<NetworkTransform>();
        Add<Rigidbody>(item, ("mass", mass), ("linearDamping", 1f));
        Add<BoxCollider>(item, ("size", Vector3.one * size));
        item.AddComponent<MeshRenderer>();
        Add<Outline>(item, ("m_Enabled", false));
    }

    private static GameObject EnemyPrefab()
    {
        var root = Engine.Prefab("Enemy");
        root.AddComponent<NetworkIdentity>();
        root.AddComponent<NetworkTransform>();
        Add<NavMeshAgent>(root, ("speed", 2f));
        Add<BoxCollider>(root, ("center", new Vector3(0, 1, 0)), ("size", new Vector3(0.8f, 2, 0.8f)), ("isTrigger", true));
        var model = Obj("EnemyModel", root.transform);
        // Only the hips bone is on the Enemy layer, so enemyHipsMask and the items' enemy masks
        // match that bone rather than the root.
        var hips = Bone("Hips", model.transform, new Vector3(0, 1, 0), new Vector3(0.6f, 0.8f, 0.4f), Enemy);
        Add<Animator>(model, ("hips", hips.transform), ("runtimeAnimatorController", new RuntimeAnimatorController
        {
            animationClips = new[]
            {
                Clip("enemyWalk", 1f, "isWalking", true, (0.25f, "PlayFootstepSound"), (0.75f, "PlayFootstepSound")),
                Clip("enemySwingMelee", 1.2f, "isAttacking", false, (0.4f, "EnableWeaponCollider"), (0.8f, "DisableWeaponCollider"), (1.1f, "AttackAnimationComplete")),
                Clip("enemyStandUpB", 2f, "isStandingUp", false, (1.9f, "GetUpAnimationFinished")),
            }
        }));
        model.AddComponent<SkinnedMeshRenderer>();
        model.AddComponent<EnemyAnimationEvents>();
        // The weapon box is centred 1 m ahead at 1.2 m high, so it spans 0.2 to 1.8 m in front and
        // 0.45 to 1.95 m up. It starts disabled.
        var weapon = Obj("Weapon", model.transform, new Vector3(0, 1.2f, 1));
        Add<BoxCollider>(weapon, ("size", new Vector3(1.2f, 1.5f, 1.6f)), ("isTrigger", true), ("m_Enabled", false));

        // destinationLayerMask is 1 << 11 = 2048, the layer of the Destination triggers that
        // BuildGame puts in each room.
        var ai = Add<EnemyAI>(root, ("patrolSpeed", 2f), ("chaseSpeed", 3.5f), ("idleWaitTime", 2f), ("destinationLayerMask", Mask(Destination)),
            ("destinationSearchRadius", 15f),
            ("isWalkingStates", new[] { EnemyAI.EnemyState.Patrol, EnemyAI.EnemyState.Chase, EnemyAI.EnemyState.CollectKey, EnemyAI.EnemyState.Investigate }),
            ("isAttackingStates", new[] { EnemyAI.EnemyState.Attack }), ("isStandingUpStates", new[] { EnemyAI.EnemyState.StandUp }));
        Add<EnemyRagdoll>(root, ("ragdollRigidbodies", new[] { hips.GetComponent<Rigidbody>() }), ("timeToResetBones", 0.5f));
        // targetMask = 128 | 8192 = 8320 covers the Player and KeyItem layers. The height offset
        // is 1 here against the player's 0.5.
        Add<EnemyFOV>(root, ("targetMask", Mask(Player, KeyItem)), ("obstacleMask", Mask(Wall)), ("viewRadius", 10f), ("viewAngle", 120f),
            ("heightOffset", 1f), ("searchDelay", 0.2f));
        var attack = Add<EnemyAttack>(root, ("attackDamage", 25), ("attackForce", 5f), ("playerRigidbodiesLayerMask", Mask(PlayerRagdoll)));
        // The weapon child gets the root's EnemyAttack through its private _enemyAttack field,
        // which Set can reach.
        Add<EnemyWeapon>(weapon, ("_enemyAttack", attack));
        Add<EnemyKeyHolder>(root, ("keyPrefab", _key));
        root.AddComponent<EnemyNoiseListener>();

        var text = Obj("StateText", root.transform, new Vector3(0, 2.5f, 0));
        // The TextMeshPro is added inside the argument list, so it exists before EnemyStateText is
        // added and both fields are set together.
        Add<EnemyStateText>(text, ("_enemyAI", ai), ("_text", text.AddComponent<TextMeshPro>()));
        return root;
    }

    /// <summary>Four rooms in a row along +z, 10 m each, walled on both sides; the players start in the
    /// first, with items in front of them, a crate to the right and a draggable barrel to the left;
    /// the escape trigger stands at the far end of the last room.</summary>
    private static void BuildGame()
    {
        MainCamera();
        var spawner = Obj("EnemySpawnManager");
        spawner.AddComponent<NetworkIdentity>();
        // The single enemy prefab is the same one listed as spawnable by the main menu's network
        // manager.
        Add<EnemySpawnManager>(spawner, ("enemyPrefabList", new[] { _enemy }), ("timeBeforeSpawn", 2f));
        var dungeon = Obj("Dungeon");
        dungeon.AddComponent<NetworkIdentity>();
        dungeon.AddComponent<DungeonHandler>();

        for (int i = 0; i < 4; i++)
        {
            // Room i is centred at z = 10i (0, 10, 20, 30). Its trigger is 10 × 10 and runs from
            // the floor to 3 m.
            var room = Obj("Room" + (i + 1), null, new Vector3(0, 0, 10 * i));
            room.AddComponent<NetworkIdentity>();
            Add<RoomHandler>(room, ("playerMask", Mask(Player)), ("enemyHipsMask", Mask(Enemy)), ("interactableMask", Mask(Interactable, KeyItem)));
            Add<BoxCollider>(room, ("center", new Vector3(0, 1.5f, 0)), ("size", new Vector3(10, 3, 10)), ("isTrigger", true));
            room.layer = Room;
            Floor("Floor", room.transform, Vector3.zero, new Vector3(10, 1, 10));
            for (int d = 0; d < 2; d++)
                Add<BoxCollider>(Obj("Destination", room.transform, new Vector3(d == 0 ? -2.5f : 2.5f, 0.5f, d == 0 ? -2 : 2), Destination), ("isTrigger", true));
            // Spawn points exist only in rooms 3 and 4 (i = 2, 3), 2 m past each centre, at z 22
            // and 32.
            if (i > 1) Obj("EnemySpawnPoint", room.transform, new Vector3(0, 0, 2)).AddComponent<EnemySpawnPoint>();
        }
        // The side walls at x ±5.5 are 42 long and centred at z 15, so they run from z -6 to 36.
        // That covers the rooms' -5 to 35 and the end walls at -5.5 and 35.5.
        foreach (float x in new[] { -5.5f, 5.5f }) AddWall("SideWall", new Vector3(x, 1.5f, 15), new Vector3(1, 3, 42));
        AddWall("BackWall", new Vector3(0, 1.5f, -5.5f), new Vector3(10, 3, 1));
        AddWall("FrontWall", new Vector3(0, 1.5f, 35.5f), new Vector3(10, 3, 1));

        // Start positions 1 m apart, x -1.5 to 1.5, at z -3 in the first room.
        for (int i = 0; i < 4; i++) Obj("StartPosition" + i, null, new Vector3(-1.5f + i, 0, -3)).AddComponent<NetworkStartPosition>();

        foreach (var position in new[] { new Vector3(-1.5f, 0.2f, -1.8f), new Vector3(-1, 0.2f, -1.5f), new Vector3(-0.5f, 0.2f, -1.8f), new Vector3(-2, 0.2f, -1.5f), new Vector3(-1.5f, 0.2f, -1.2f) })
            Object.Instantiate(_testItem, position, Quaternion.identity).name = "TestItem";
        var rock = Object.Instantiate(_testItem, new Vector3(-4, 0.2f, -3), Quaternion.identity);
        rock.name = "Rock";
        // The rock is a test item with a new name. Set changes its IdentifierName because that
        // field is set through reflection.
        Set(rock.GetComponent<SmallItem>(), "IdentifierName", "Rock");

        var crate = Obj("Crate", null, new Vector3(3.5f, 0.5f, -3));
        // The crate's worldLayerMask holds only Wall, unlike small items, which also include
        // World. crateItems lists the test item with maxItemSpawn of 2.
        Configure(crate, Interactable, 1, 5);
        Add<LargeItem>(crate, ("durability", 2), ("hitForce", 2f), ("worldLayerMask", Mask(Wall)), ("enemyLayerMask", Mask(Enemy)),
            ("playerRagdollLayerMask", Mask(PlayerRagdoll)), ("crateItems", new[] { _testItem }), ("maxItemSpawn", 2));
        var barrel = Obj("Barrel", null, new Vector3(-1.5f, 0.5f, 1.5f));
        // The barrel is set up like the crate but with mass 2, and it has DraggableItem instead of
        // LargeItem.
        Configure(barrel, Interactable, 1, 2);
        barrel.AddComponent<DraggableItem>();

        var escape = Obj("EscapeTrigger", null, new Vector3(0, 1.5f, 33.5f));
        escape.AddComponent<NetworkIdentity>();
        Add<EscapeTrigger>(escape, ("playerMask", Mask(Player)));
        // The box is 2 deep at z 33.5, so it spans z 32.5 to 34.5 inside the last room, across its
        // full width and from the floor to 3 m.
        Add<BoxCollider>(escape, ("size", new Vector3(10, 3, 2)), ("isTrigger", true));
    }

    private static void AddWall(string name, Vector3 position, Vector3 size)
    {
        // Wall is the only layer present in every obstacle mask, in the camera's wall mask and in
        // both item world masks.
        var wall = Obj(name, null, position, Wall);
        Add<BoxCollider>(wall, ("size", size));
        wall.AddComponent<MeshRenderer>();
    }

    #endregion
}
