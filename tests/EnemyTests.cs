/*
 * Plays the game through World's scripted commands and single Runner frames, then checks the
 * dungeon rules by reading the log, the scene path and component state: readying up, spawning,
 * patrol, chase and attack, key pickup, noise, ragdoll knockouts, footsteps, escape and state
 * labels. Every test builds its own World in a using declaration, so it is disposed when the test
 * ends. The helpers count waits in 0.02-second frame steps and place the player, keys and enemies
 * at fixed spots, so results don't depend on where things spawned.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;
using static EnemyAI.EnemyState;

public class EnemyTests
{
    private static EnemyAI[] Enemies => World.FindAll<EnemyAI>();

    /// <summary>Runs frames until the condition holds, at most the given seconds.</summary>
    private static bool Until(World world, Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds; t += 0.02f)
        {
            if (done()) return true;
            world.Runner.Frame();
        }
        return done();
    }

    /// <summary>Puts a thing on the floor the given distance in front of the walking enemy.</summary>
    private static void Ahead(EnemyAI enemy, Transform thing, float distance)
    {
        // The vertical part is dropped so a tilted enemy still places the thing level, and the
        // thing keeps its own height. For an enemy at (0,0,8) facing +z, distance 4 gives (0, y,
        // 12); a negative distance puts it behind.
        var forward = enemy.transform.forward;
        forward.y = 0;
        thing.position = enemy.transform.position + forward.normalized * distance + Vector3.up * thing.position.y;
    }

    /// <summary>In the dungeon: the enemy without the key stands on the middle line of room 2 (out of the
    /// player's sight), the one with it at the far end.</summary>
    private static (EnemyAI free, EnemyAI holder) Setup(World world)
    {
        world.InDungeon();
        var free = Enemies.First(e => !e.GetComponent<EnemyKeyHolder>().hasKey);
        var holder = Enemies.First(e => e != free);
        // These are fixed spots 24 apart on the z axis, so each test starts from the same layout
        // whatever spawn points were drawn. One frame then runs so the moves take effect before
        // the caller acts.
        free.transform.position = new Vector3(0, 0, 8);
        holder.transform.position = new Vector3(0, 0, 32);
        world.Runner.Frame();
        return (free, holder);
    }

    [Fact]
    public void YWithOnePlayerReadiesUpAndLoadsTheGame()
    {
        using var world = new World();
        world.Run("click HostButton", "wait 2", "press Y", "wait 0.5");
        Assert.Contains("has readied up. Waiting for: 1/1", world.Log);
        Assert.Contains("All players ready. Loading game scene.", world.Log);
        Assert.Equal(Scenes.Game, SceneManager.GetActiveScene().path);
        Assert.Equal(GameStateManager.GameState.InGame, GameStateManager.Instance.CurrentGameState);
    }

    [Fact]
    public void DungeonStartHidesRoomsSpawnsEnemiesWithOneKeyAndThePlayer()
    {
        using var world = new World();
        world.Run("click HostButton", "wait 2");
        UnityEngine.Random.InitState(2); // draws the same spawn point twice if used points stayed in the pool
        world.Run("press Y");
        var rooms = World.FindAll<RoomHandler>();
        Assert.Equal(4, rooms.Length);
        Assert.All(rooms, r => Assert.False(r.meshRenderer.enabled));
        // There are no enemies after 2 seconds but two after 2.3, so spawning is expected in that
        // window.
        world.Run("wait 2");
        Assert.Empty(Enemies);
        world.Run("wait 0.3");
        var spawns = World.FindAll<EnemySpawnPoint>().Select(p => p.transform.position).ToList();
        Assert.Equal(2, Enemies.Length);
        // Each enemy maps to the index of the spawn point within 1 unit of it. A -1 would mean an
        // enemy stands off every point, and two equal indexes would mean a shared point.
        var at = Enemies.Select(e => spawns.FindIndex(p => Vector3.Distance(p, e.transform.position) < 1)).ToList();
        Assert.DoesNotContain(-1, at);
        Assert.NotEqual(at[0], at[1]);
        Assert.Single(World.FindAll<EnemyKeyHolder>(), k => k.hasKey);
        Assert.NotNull(world.Player);
        Assert.Contains("[FMOD] event:/dungeonAmbience start", world.Log);
    }

    [Fact]
    public void EnemiesPatrolToDestinationsInRangeWalkingWithFootsteps()
    {
        using var world = new World();
        world.InDungeon();
        var enemy = Enemies[0];
        var agent = enemy.GetComponent<NavMeshAgent>();
        var spots = World.FindAll<BoxCollider>().Where(c => c.gameObject.layer == Scenes.Destination).Select(c => c.transform.position).ToList();
        // Seeded with the current destination so that only changes are counted. Each change must
        // be a Destination-layer collider within 15 units of the enemy on the frame it is chosen,
        // and at least three distinct spots must appear over the 750 frames.
        var picked = new System.Collections.Generic.List<Vector3> { agent.destination };
        for (int i = 0; i < 750; i++)
        {
            world.Runner.Frame();
            Assert.Equal(Patrol, enemy.CurrentState);
            if (agent.destination == picked[^1]) continue;
            Assert.Contains(agent.destination, spots);
            Assert.InRange(Vector3.Distance(enemy.transform.position, agent.destination), 0, 15);
            picked.Add(agent.destination);
        }
        Assert.True(picked.Distinct().Count() >= 3);
        Assert.True(enemy.GetComponentInChildren<Animator>().GetBool("isWalking"));
        Assert.Contains("[FMOD] play event:/enemyFootsteps", world.Log);
    }

    [Fact]
    public void EnemyChasesASeenPlayerAndHitsItThenPatrols()
    {
        using var world = new World();
        var (enemy, _) = Setup(world);
        var health = world.Player.GetComponent<PlayerHealth>();
        var hips = world.Player.GetComponentInChildren<PlayerRagdoll>().ragdollRigidbodies[0].transform;
        // Four units straight ahead puts the player in the free enemy's view.
        Ahead(enemy, world.Player.transform, 4);
        Assert.True(Until(world, () => enemy.CurrentState == Chase, 0.5f));
        Assert.Contains("event:/enemyChaseStarted", world.Log);
        enemy.HandleNoiseDetected(Vector3.zero); // noise is ignored while chasing
        Assert.Equal(Chase, enemy.CurrentState);
        Assert.DoesNotContain("enemyNoiseHeard", world.Log);
        Assert.True(Until(world, () => enemy.CurrentState == Attack, 1));
        Assert.InRange(Vector3.Distance(enemy.transform.position, world.Player.transform.position), 1.5f, 2);
        var before = hips.position;
        // Waits for the first drop below 100, then requires exactly 75 and one weaponHit sound, so
        // a single hit lands.
        Assert.True(Until(world, () => health.Health < 100, 1.2f));
        Assert.Equal(75, health.Health);
        Assert.Equal(PlayerController.ActionState.Ragdoll, world.Player.GetComponent<PlayerController>().CurrentActionState);
        Assert.Equal(1, world.Count("event:/weaponHit"));
        world.Run("wait 0.3");
        Assert.True(Vector3.Distance(hips.position, before) > 0.5f);
        Assert.True(Until(world, () => enemy.CurrentState == Patrol, 1));
    }

    [Fact]
    public void RagdolledPlayerInViewIsNotChasedUntilItStandsUp()
    {
        using var world = new World();
        var (enemy, _) = Setup(world);
        var player = world.Player.GetComponent<PlayerController>();
        // R ragdolls the player, and the loop runs until it stands up again.
        world.Run("press R");
        bool seen = false;
        while (player.CurrentActionState == PlayerController.ActionState.Ragdoll)
        {
            // The player is put back in front every frame so it stays in view while it falls. seen
            // proves the FOV picked it as the closest target at least once, so staying on patrol
            // comes from the ragdoll and not from being unseen.
            Ahead(enemy, player.transform, 4);
            world.Runner.Frame();
            Assert.Equal(Patrol, enemy.CurrentState);
            seen |= enemy.GetComponent<EnemyFOV>().closestTarget == player.transform;
        }
        Assert.True(seen);
        Ahead(enemy, player.transform, 4);
        Assert.True(Until(world, () => enemy.CurrentState == Chase, 0.5f));
    }

    [Fact]
    public void EnemyCollectsAKeyItSeesThenPatrols()
    {
        using var world = new World();
        var (enemy, _) = Setup(world);
        // Copies the first registered spawn prefab that has a Key component and spawns it on the
        // server.
        var key = UnityEngine.Object.Instantiate(CustomNetworkManager.Instance.spawnPrefabs.Find(p => p.GetComponent<Key>()));
        NetworkServer.Spawn(key);
        Ahead(enemy, key.transform, 4);
        Ahead(enemy, world.Player.transform, 2); // a key goes before a nearer player
        Assert.True(Until(world, () => enemy.CurrentState == CollectKey, 0.5f));
        Assert.True(Until(world, () => enemy.GetComponent<EnemyKeyHolder>().hasKey, 2));
        Assert.Contains("event:/itemPickUp", world.Log);
        world.Runner.Frame();
        Assert.Empty(World.FindAll<Key>());
        Assert.True(Until(world, () => enemy.CurrentState == Patrol, 0.6f));
    }

    [Fact]
    public void FootstepNoiseSendsAnEnemyToInvestigateThatSpot()
    {
        using var world = new World();
        var (enemy, ragdolled) = Setup(world);
        Ahead(enemy, world.Player.transform, -4);
        // The other enemy is ragdolled and moved onto the free one, so both are the same distance
        // from the noise and only their state decides which one answers.
        ragdolled.CmdTriggerRagdoll();
        ragdolled.transform.position = enemy.transform.position;
        world.Run("hold W 0.3");
        Assert.True(Until(world, () => enemy.CurrentState == Investigate, 0.5f));
        var spot = enemy.GetComponent<EnemyNoiseListener>().lastHeardPosition;
        Assert.Equal(1, world.Count("event:/enemyNoiseHeard"));
        Assert.Equal(spot, ragdolled.GetComponent<EnemyNoiseListener>().lastHeardPosition); // heard, ignored
        Assert.Equal(Ragdoll, ragdolled.CurrentState);
        world.Run("press R");
        Assert.True(Until(world, () => enemy.CurrentState == Patrol, 4));
        // Distance is measured at floor height because the spot's y is replaced by 0.
        Assert.InRange(Vector3.Distance(enemy.transform.position, new Vector3(spot.x, 0, spot.z)), 0, 0.5f);
    }

    [Fact]
    public void PlayerFootstepsSoundWhileWalkingOnly()
    {
        using var world = new World();
        world.InDungeon();
        world.Run("wait 1");
        // No steps while standing for a second. Walking for a second gives 2 to 5 steps, with 1.5
        // seconds allowed for the last ones to log. No more steps come during 2 idle seconds.
        Assert.Equal(0, world.Count("event:/playerFootsteps"));
        world.Run("hold W 1", "wait 1.5");
        int steps = world.Count("event:/playerFootsteps");
        Assert.InRange(steps, 2, 5);
        world.Run("wait 2");
        Assert.Equal(steps, world.Count("event:/playerFootsteps"));
    }

    [Fact]
    public void HitEnemyRagdollsDropsItsKeyAndStandsUpAfterTheKnockout()
    {
        using var world = new World();
        world.InDungeon();
        var enemy = Enemies.First(e => e.GetComponent<EnemyKeyHolder>().hasKey);
        var agent = enemy.GetComponent<NavMeshAgent>();
        var anim = enemy.GetComponentInChildren<Animator>();
        var hips = enemy.GetComponent<EnemyRagdoll>().GetComponentsInChildren<Rigidbody>().Single();
        enemy.CmdTriggerRagdoll();
        world.Runner.Frame();
        Assert.Equal(Ragdoll, enemy.CurrentState);
        // In ragdoll the agent and animator are off and the hips are non-kinematic, so physics
        // moves the body. The key is dropped as one Key object.
        Assert.False(agent.enabled || anim.enabled || hips.isKinematic);
        Assert.False(enemy.GetComponent<EnemyKeyHolder>().hasKey);
        Assert.Contains("Enemy dropped key.", world.Log);
        Assert.Single(World.FindAll<Key>());
        // The enemy is still down at 4.9 seconds but standing up by 5.1, so the knockout lasts
        // about 5 seconds. Standing up turns the agent and animator back on, and the hips become
        // kinematic again by patrol.
        world.Run("wait 4.9");
        Assert.Equal(Ragdoll, enemy.CurrentState);
        Assert.True(Until(world, () => enemy.CurrentState == StandUp, 0.2f));
        Assert.True(agent.enabled && anim.enabled);
        Assert.True(Until(world, () => enemy.CurrentState == Patrol, 2.1f));
        Assert.True(hips.isKinematic);
    }

    [Fact]
    public void PlayerInTheEscapeTriggerBringsEveryoneBackToTheLobbyNotReady()
    {
        using var world = new World();
        world.InDungeon();
        var old = world.Player;
        // The trigger is expected at z 33. Its log line appears within 0.9 seconds, but the scene
        // changes only after a further 1.3.
        old.transform.position = new Vector3(0, 0, 33);
        world.Run("wait 0.9");
        Assert.Contains("Player reached escape trigger.", world.Log);
        Assert.Equal(Scenes.Game, SceneManager.GetActiveScene().path);
        world.Run("wait 1.3");
        Assert.Equal(Scenes.Lobby, SceneManager.GetActiveScene().path);
        Assert.Equal(GameStateManager.GameState.Lobby, GameStateManager.Instance.CurrentGameState);
        Assert.Single(World.FindAll<PlayerController>());
        Assert.NotEqual(old, world.Player);
        world.Run("press Y");
        // There are two matches: the ready-up that led into the dungeon and this one, so readiness
        // was reset on return.
        Assert.Equal(2, world.Count("has readied up. Waiting for: 1/1"));
    }

    [Fact]
    public void StateTextShowsEachEnemysState()
    {
        using var world = new World();
        world.InDungeon();
        // Ragdolling one enemy makes the labels differ, so a label that showed another enemy's
        // state would fail.
        Enemies[0].CmdTriggerRagdoll();
        world.Runner.Frame();
        Assert.All(Enemies, e => Assert.Equal(e.CurrentState.ToString(), e.GetComponentInChildren<TMPro.TMP_Text>().text));
        Assert.Equal("Ragdoll", Enemies[0].GetComponentInChildren<TMPro.TMP_Text>().text);
    }
}
