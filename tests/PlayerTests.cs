/*
 * Runs the game inside the test process through World, which steps frames and records what is
 * printed, and checks single-player behaviour: which rooms are drawn, standing up and moving,
 * camera turning and zoom, picking up, throwing, kicking and dragging items, health, knockdown,
 * audio, and dropping the inventory. The helpers build the starting state: Dungeon and Lobby
 * create a World and host, and OtherPlayer and RagdollHips add a second player spawned on the
 * server. Each test drives input with World.Run command lines, then reads component state or the
 * log. World's constructor stops any running host and reseeds Random, so tests do not carry state
 * into each other.
 */
using System.Linq;
using Cinemachine;
using FMODUnity;
using Mirror;
using UnityEngine;
using Xunit;
using static PlayerController;

public class PlayerTests
{
    /// <summary>A player standing in the dungeon; the enemies gone unless asked for.</summary>
    private static World Dungeon(bool enemies = false)
    {
        var world = new World();
        world.InDungeon();
        // Enemies are removed with NetworkServer.Destroy so they despawn through the networking
        // layer, and the 0.1 second wait runs frames after that before the world is returned.
        if (!enemies) foreach (var e in World.FindAll<EnemyAI>()) NetworkServer.Destroy(e.gameObject);
        world.Run("wait 0.1");
        return world;
    }

    /// <summary>
    /// Hosts and waits 2 seconds without readying, so the player stays in the lobby.
    /// </summary>
    private static World Lobby()
    {
        var world = new World();
        world.Run("click HostButton", "wait 2");
        return world;
    }

    /// <summary>
    /// The visible model is the child holding PlayerRagdoll, and tests read its animator, line
    /// renderer and throwing component from it.
    /// </summary>
    private static Transform Model(World world) => world.Player.GetComponentInChildren<PlayerRagdoll>().transform;
    private static bool Shown(Component c) => c.GetComponent<Renderer>().enabled;

    /// <summary>A second player, spawned on the server with no client of its own.</summary>
    private static GameObject OtherPlayer()
    {
        // With no connection of its own, no local input drives this player, which lets tests check
        // that only the local player reacts.
        var other = Object.Instantiate(CustomNetworkManager.Instance.playerPrefab);
        NetworkServer.Spawn(other);
        return other;
    }

    /// <summary>The hips of a second player's ragdoll, loose and held in the air wherever they are put.</summary>
    private static Rigidbody RagdollHips(World world)
    {
        var other = OtherPlayer();
        world.Run("wait 0.1");
        var bodies = other.GetComponentInChildren<PlayerRagdoll>().ragdollRigidbodies;
        // With gravity off and velocity zeroed, any later velocity on the hips comes from a push.
        foreach (var body in bodies) (body.useGravity, body.linearVelocity) = (false, Vector3.zero);
        return bodies[0];
    }

    [Fact] // Job 5
    public void TheTouchedRoomIsShownWithWhatIsInsideAndTheOthersHidden()
    {
        using var world = new World();
        world.InDungeon();
        var rooms = World.FindAll<RoomHandler>();
        var item = World.Find<SmallItem>();
        var enemy = World.Find<EnemyAI>().GetComponentInChildren<SkinnedMeshRenderer>();
        // On entering the dungeon, only the first room's mesh is drawn and the enemy is hidden.
        Assert.Equal(new[] { true, false, false, false }, rooms.Select(r => r.meshRenderer.enabled));
        Assert.True(Shown(item));
        Assert.False(enemy.enabled);

        // The room index is the enemy's z divided by 10, so an enemy at z 19.6 gives room 2 and
        // the player is moved to z 20.
        int room = (int)System.Math.Round(enemy.transform.position.z / 10);
        world.Player.transform.position = new Vector3(0, 0.03f, 10 * room);
        world.Run("wait 0.2");
        Assert.Equal(Enumerable.Range(0, 4).Select(i => i == room), rooms.Select(r => r.meshRenderer.enabled));
        Assert.True(enemy.enabled);
        Assert.False(Shown(item));
        // The player's own mesh stays drawn wherever it stands.
        Assert.True(Model(world).GetComponent<SkinnedMeshRenderer>().enabled);

        // Destroying an item the room has recorded and walking back must leave the recorded count
        // unchanged, and the room and a remaining item must still be drawn.
        int before = rooms[0].meshesInRoom.Count;
        NetworkServer.Destroy(item.gameObject);
        world.Player.transform.position = new Vector3(0, 0.03f, -3);
        world.Run("wait 0.2");
        Assert.Equal(before, rooms[0].meshesInRoom.Count);
        Assert.True(rooms[0].meshRenderer.enabled && Shown(World.Find<SmallItem>()));
        Assert.False(rooms[room].meshRenderer.enabled);
    }

    [Fact] // Job 6
    public void ThePlayerStandsUpBeforeWalkingCrouchingAndAiming()
    {
        using var world = new World();
        world.Run("click HostButton", "wait 2", "press Y", "wait 3", "hold W 1", "wait 1");
        var controller = world.Player.GetComponent<PlayerController>();
        var body = world.Player.GetComponent<Rigidbody>();
        var capsule = world.Player.GetComponent<CapsuleCollider>();
        var model = Model(world);
        // After 3 seconds of wait, 1 of W and 1 more, the player is still ragdolled, so W moved
        // nothing: z stays at -3 and no footsteps play.
        Assert.Equal(ActionState.Ragdoll, controller.CurrentActionState);
        Assert.Equal(-3f, world.Player.transform.position.z, 2);
        Assert.DoesNotContain("playerFootsteps", world.Log);

        // Five more seconds let it stand, and W then walks it at a speed between 3 and 4.01.
        world.Run("wait 5", "hold W 1", "wait 0.8");
        Assert.Equal(ActionState.Idle, controller.CurrentActionState);
        Assert.True(world.Player.transform.position.z > -1.5f);
        Assert.InRange(body.linearVelocity.magnitude, 3f, 4.01f);
        Assert.Contains("[FMOD] play event:/playerFootsteps at", world.Log);

        world.Run("wait 0.3", "hold D 0.6", "wait 0.6");
        Assert.True(model.forward.x > 0.9f);

        // Crouching shrinks the capsule to 0.3 and slows the player to between 1 and 2.01, and 0.3
        // seconds later the height is back to 2.7.
        world.Run("hold LeftShift 0.6", "hold A 0.6", "wait 0.5");
        Assert.Equal(0.3f, capsule.height);
        Assert.InRange(body.linearVelocity.magnitude, 1f, 2.01f);
        world.Run("wait 0.3");
        Assert.Equal(2.7f, capsule.height);

        // While aiming at the cursor, the model keeps facing +x, so walking with W is animated as
        // a sideways strafe.
        world.Run("mouse 1900 540", "hold Mouse1 1", "hold W 1", "wait 0.5");
        Assert.Equal(MoveState.Aiming, controller.CurrentMoveState);
        Assert.True(model.forward.x > 0.9f);
        Assert.True(model.GetComponent<Animator>().GetFloat("StrafeX") < -0.5f);
        // The aim line is drawn only while Mouse1 is held and is gone 0.6 seconds after release.
        Assert.True(model.GetComponent<LineRenderer>().enabled);
        world.Run("wait 0.6");
        Assert.False(model.GetComponent<LineRenderer>().enabled);
    }

    [Fact] // Job 7
    public void QAndETurnTheRigAndOrientationAndTheWheelZooms()
    {
        using var world = Lobby();
        var rig = world.Player.GetComponentInChildren<CameraMovement>().transform;
        // The orientation transform is taken as the player's first child.
        var orientation = world.Player.transform.GetChild(0);
        var camera = rig.GetComponentInChildren<CinemachineVirtualCamera>();
        var framing = camera.GetComponent<CinemachineFramingTransposer>();
        var other = OtherPlayer();
        var otherRig = other.GetComponentInChildren<CameraMovement>().transform;
        Assert.True(camera.enabled);

        world.Run("hold Q 1", "wait 1");
        Assert.True(rig.forward.x > 0.99f);
        Assert.True(orientation.forward.x > 0.99f);
        // The second player's rig is untouched, because the keys turn only the local player's rig.
        Assert.Equal(Vector3.forward, otherRig.forward);
        world.Run("hold E 0.5", "wait 0.5");
        // This range is around 0.71, the cosine of 45 degrees, which half of the earlier quarter
        // turn would give.
        Assert.InRange(orientation.forward.z, 0.65f, 0.76f);
        Assert.Equal(rig.forward.x, orientation.forward.x, 3);

        world.Run("scroll 1");
        // The untouched rig shows a distance of 12, so one scroll unit moves it by 5: +1 gives 7,
        // then -0.4 gives 9.
        Assert.Equal(7f, framing.m_CameraDistance, 3);
        world.Run("scroll -0.4");
        Assert.Equal(9f, framing.m_CameraDistance, 3);
        Assert.Equal(12f, otherRig.GetComponentInChildren<CinemachineFramingTransposer>().m_CameraDistance);
    }

    [Fact] // Job 8
    public void SpacePicksUpTheNearestSmallItemUntilFullAndRejectsUnknownNames()
    {
        using var world = Dungeon();
        var inventory = world.Player.GetComponent<Inventory>().inventory;
        int items = World.FindAll<SmallItem>().Length;
        // Each press picks up one item and plays one pickup sound, and the fifth press shows that
        // four fill the inventory.
        for (int i = 0; i < 4; i++) world.Run("press Space", "wait 0.1");
        Assert.Equal(4, inventory.Count);
        Assert.Equal(items - 4, World.FindAll<SmallItem>().Length);
        Assert.Equal(4, world.Count("[FMOD] play event:/itemPickUp at"));
        world.Run("press Space", "wait 0.1");
        Assert.Contains("Inventory is full", world.Log);
        Assert.Equal(items - 4, World.FindAll<SmallItem>().Length);

        // Removing one item frees a slot, so the later failure comes from the rock's name and not
        // from a full inventory.
        world.Player.GetComponent<Inventory>().CmdRemoveFirstItem();
        world.Run("hold A 0.7", "wait 1", "press Space", "wait 0.1");
        Assert.Contains("inventory prefabs cannot identify name from Rock", world.Log);
        Assert.NotNull(World.FindAll<SmallItem>().FirstOrDefault(i => i.name == "Rock"));
        Assert.Equal(3, inventory.Count);
    }

    [Fact] // Job 9
    public void AimAndMouse0ThrowTheFirstItemWhichKnocksAnEnemyOverAndBreaksAtZero()
    {
        using var world = Dungeon(true);
        var enemies = World.FindAll<EnemyAI>();
        // One enemy is kept, with its NavMeshAgent off, so it stays where it is placed in the
        // throw's path.
        foreach (var e in enemies.Skip(1)) NetworkServer.Destroy(e.gameObject);
        var enemy = enemies[0];
        enemy.GetComponent<UnityEngine.AI.NavMeshAgent>().enabled = false;
        enemy.transform.position = new Vector3(-0.1f, 0, 0);
        enemy.transform.rotation = Quaternion.identity;
        // A durability of 2 lets the first hit leave 1 rather than break the item.
        foreach (var i in World.FindAll<SmallItem>()) i.durability = 2;
        var inventory = world.Player.GetComponent<Inventory>().inventory;
        const string Throw = "press Mouse0";
        world.Run("press Space", "wait 0.1", "mouse 960 800", "hold Mouse1 1", "wait 0.3", Throw, "wait 1.5");
        // The throw spawns a clone of the picked-up item, found here by its name.
        var thrown = World.FindAll<SmallItem>().Single(i => i.name == "TestItem(Clone)");
        Assert.Empty(inventory);
        Assert.Equal(EnemyAI.EnemyState.Ragdoll, enemy.CurrentState);
        Assert.Contains("[FMOD] play event:/itemImpact", world.Log);
        Assert.Equal(1, thrown.durability);
        Assert.False(thrown.isInMotion);
        Assert.Equal(Model(world).GetComponent<PlayerThrowing>().playerHand.position.x, thrown.transform.position.x, 2);
        Assert.True(thrown.transform.position.z > 0);

        NetworkServer.Destroy(enemy.gameObject);
        // A durability of 1 makes the next hit break the item.
        foreach (var i in World.FindAll<SmallItem>()) i.durability = 1;
        world.Run("press Space", "wait 0.1");
        int items = World.FindAll<SmallItem>().Length;
        Assert.DoesNotContain("crateBreak", world.Log);
        world.Run("hold Mouse1 1", "wait 0.3", Throw, "wait 1.5");
        Assert.Contains("[FMOD] play event:/crateBreak", world.Log);
        // The count is taken while the item is in the inventory, so the thrown clone's spawn (+1)
        // and break (-1) leave it equal.
        Assert.Equal(items, World.FindAll<SmallItem>().Length);
        Assert.Empty(inventory);

        // Behind the world's origin, a ragdoll in the way is pushed along the throw, not towards the origin.
        var hips = RagdollHips(world);
        hips.transform.position = new Vector3(-0.1f, 1.45f, -1.2f);
        world.Run("press Space", "wait 0.1", "hold Mouse1 1", "wait 0.3", Throw, "wait 0.5");
        Assert.True(hips.linearVelocity.z > 1);
    }

    [Fact] // Job 10
    public void AimAndSpaceKickTheCrateWhichBreaksAtZeroAndDropsItems()
    {
        using var world = Dungeon();
        UnityEngine.Random.InitState(2); // a seed under which the crate drops items
        var crate = World.Find<LargeItem>();
        // A durability of 1 makes the crate break on its first hit.
        crate.durability = 1;
        int items = World.FindAll<SmallItem>().Length;
        var hips = RagdollHips(world);
        // The player walks right, aims at the right of the screen and kicks with Space while
        // aiming.
        world.Run("hold D 0.4", "wait 0.6", "mouse 1900 540", "hold Mouse1 2", "wait 0.3", "press Space", "wait 0.42");
        Assert.True(crate.isInMotion && crate.GetComponent<Rigidbody>().linearVelocity.x > 1);
        Assert.True(Model(world).GetComponent<PlayerThrowing>().isOnCooldown);
        // The hips are placed 0.8 ahead of the moving crate along x.
        hips.transform.position = crate.transform.position + new Vector3(0.8f, 0.3f, 0);
        world.Run("wait 0.1");
        Assert.True(hips.linearVelocity.x > System.Math.Abs(hips.linearVelocity.z)); // along the kick, whatever the map position
        world.Run("wait 1");
        // Unity's == reports a destroyed object as null.
        Assert.True(crate == null);
        Assert.Contains("[FMOD] play event:/crateBreak", world.Log);
        // Breaking the crate adds one or two items, since the crate itself is not a SmallItem.
        Assert.InRange(World.FindAll<SmallItem>().Length, items + 1, items + 2);
        Assert.False(Model(world).GetComponent<PlayerThrowing>().isOnCooldown);
    }

    [Fact] // Job 11
    public void FAttachesTheBarrelWhichIsPulledAlongAndGLetsGo()
    {
        using var world = Dungeon();
        var barrel = World.Find<DraggableItem>().transform;
        var line = world.Player.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "DragLine");
        world.Run("hold W 0.8", "wait 1", "press F", "wait 0.1");
        Assert.True(line.enabled);
        // The drag line's second point sits on the barrel.
        Assert.Equal(barrel.position, line.GetPosition(1));
        world.Run("hold S 1.5", "wait 1.5");
        Assert.True(barrel.position.z < 0);
        world.Run("press G", "wait 0.1");
        Assert.False(line.enabled);
    }

    [Fact] // Job 17
    public void DamageKillsAtZeroIntoADeathRagdollAndHealingCaps()
    {
        using var world = Dungeon();
        var health = world.Player.GetComponent<PlayerHealth>();
        // Health starts at 100: 30 damage leaves 70, healing 50 is capped at 100, 99 leaves 1 and
        // alive, and 1 more reaches zero and death.
        health.TakeDamage(30);
        Assert.Contains("Damage Take 30. Current Health 70", world.Log);
        health.GiveHealth(50);
        Assert.Equal(100, health.Health);
        health.TakeDamage(99);
        Assert.False(health.isDead);
        health.TakeDamage(1);
        Assert.True(health.isDead);

        // A dead player stays ragdolled after 8 seconds, where a living one stands after about 5.
        world.Run("press R", "wait 8");
        Assert.Equal(ActionState.Ragdoll, world.Player.GetComponent<PlayerController>().CurrentActionState);
    }

    [Fact] // Job 18
    public void RKnocksThePlayerDownAndAfterTheKnockoutTimeItStandsUp()
    {
        using var world = Dungeon();
        var controller = world.Player.GetComponent<PlayerController>();
        var ragdoll = Model(world).GetComponent<PlayerRagdoll>();
        Assert.All(ragdoll.ragdollRigidbodies, b => Assert.True(b.isKinematic));
        // After 4.9 seconds the player is still down, and by 5.1 seconds it is standing up, so the
        // knockout time falls between the two.
        world.Run("press R", "wait 4.9");
        Assert.Equal(ActionState.Ragdoll, controller.CurrentActionState);
        Assert.False(controller.canMove || ragdoll.GetComponent<Animator>().enabled);
        Assert.All(ragdoll.ragdollRigidbodies, b => Assert.False(b.isKinematic));
        Assert.Equal(0f, ragdoll.GetComponent<Animator>().GetFloat("MoveSpeed"));
        world.Run("wait 0.2");
        Assert.Equal(ActionState.StandUp, controller.CurrentActionState);
        Assert.True(ragdoll.GetComponent<Animator>().enabled);
        Assert.All(ragdoll.ragdollRigidbodies, b => Assert.True(b.isKinematic));
        Assert.InRange(world.Player.transform.position.y, -0.01f, 0.05f); // on the floor, not at the fallen hips' height
        // Standing up finishes within 1.5 more seconds, and movement returns.
        world.Run("wait 1.5");
        Assert.Equal(ActionState.Idle, controller.CurrentActionState);
        Assert.True(controller.canMove);
    }

    [Fact] // Job 21
    public void TheVolumeSlidersSetTheBusVolumes()
    {
        using var world = Lobby();
        world.Run("press Escape", "click AudioButton", "slide MasterSlider 0.3", "slide AmbienceSlider 0.5", "slide SFXSlider 0.7", "wait 0.1");
        // The master slider sets the root bus, and the other two sliders set their own buses.
        foreach (var (bus, volume) in new[] { ("bus:/", 0.3f), ("bus:/Ambience", 0.5f), ("bus:/SFX", 0.7f) })
        {
            RuntimeManager.GetBus(bus).getVolume(out float v);
            Assert.Equal(volume, v);
        }
        // The master value is also kept on AudioManager.
        Assert.Equal(0.3f, AudioManager.Instance.masterVolume);
    }

    [Fact] // Job 22
    public void OnlyTheLocalPlayerListens()
    {
        using var world = Lobby();
        var other = OtherPlayer();
        world.Run("wait 0.1");
        Assert.True(world.Player.GetComponent<StudioListener>().enabled);
        Assert.False(other.GetComponent<StudioListener>().enabled);
    }

    [Fact] // Job 23
    public void DropAllSpawnsEveryItemAboveThePlayerAndRemoveFirstOnEmptyLogs()
    {
        using var world = Lobby();
        var inventory = world.Player.GetComponent<Inventory>();
        var prefabs = CustomNetworkManager.Instance.spawnPrefabs;
        // Prefabs at indices 2 and 3 are given durabilities 1 and 2, and the expected names show
        // that these are the test item and the key.
        for (int i = 2; i < 4; i++)
        {
            var item = Object.Instantiate(prefabs[i]);
            NetworkServer.Spawn(item);
            item.GetComponent<SmallItem>().durability = i - 1;
            inventory.CmdAddItem(item);
        }
        world.Run("wait 0.1");
        // Items taken into the inventory leave the scene.
        Assert.Empty(World.FindAll<SmallItem>());
        inventory.CmdDropAllItemsFromInventory();
        var dropped = World.FindAll<SmallItem>();
        Assert.Equal(new[] { "TestItem:1", "Key:2" }, dropped.Select(d => d.IdentifierName + ":" + d.durability));
        // Every dropped item appears 3 units above the player.
        Assert.All(dropped, d => Assert.Equal(world.Player.transform.position + Vector3.up * 3, d.transform.position));
        Assert.Empty(inventory.inventory);
        // The empty-inventory message must appear only after removal is attempted on an empty
        // inventory, not as part of dropping.
        Assert.DoesNotContain("RemoveFirstItem called", world.Log);
        inventory.CmdRemoveFirstItem();
        Assert.Contains("RemoveFirstItem called but there is no items in inventory.", world.Log);
    }
}
