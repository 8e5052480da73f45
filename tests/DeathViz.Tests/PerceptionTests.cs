/*
 * Tests PerceptionTracker directly on a hand-built RunTelemetry rather than through a full run.
 * Single samples check the vision radius and cone, distance and identity fields. Repeated samples
 * check health fields and the trimming of each track to a rolling window. A staged death checks
 * which live bodies, recent tracks and cached deaths make up the nearby and dead lists. Hand-made
 * events check how recent damage sets each enemy's role and the summary counts.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// Rules of PerceptionTracker: what an enemy sample sees, and which enemies and roles the death snapshot lists.
public class PerceptionTests : PluginTest
{
    /// <summary>
    /// Tracks and snapshot ids are keyed by the game object's instance id as a string, so the tests
    /// build keys the same way.
    /// </summary>
    private static string Id(Component c) => c.gameObject.GetInstanceID().ToString();

    /// <summary>
    /// With yaw 0 the enemy faces +z, so an enemy at negative z faces the player at the origin.
    /// </summary>
    private static CharacterBody Enemy(string name, Vector3 position, float yaw = 0f)
    {
        CharacterBody body = Game.SpawnMonster(name, position);
        body.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return body;
    }

    /// <summary>
    /// The radius limit is 60 units (59 is in, 61 is out), and the cone is 60 degrees either side
    /// of forward (55 is in, 65 is out). Line of sight and saw_player are expected only when both
    /// hold.
    /// </summary>
    [Theory]
    [InlineData(-10f, 0f, true, true)]     // ahead, facing the player
    [InlineData(-59f, 0f, true, true)]
    [InlineData(-61f, 0f, false, true)]    // beyond the 60-unit radius
    [InlineData(-10f, 55f, true, true)]    // 55 degrees off its forward: inside the 60-degree half cone
    [InlineData(-10f, 65f, true, false)]
    [InlineData(10f, 0f, true, false)]     // the player is behind it
    [InlineData(0f, 0f, true, false)]      // on the player: no direction, outside the cone
    public void AnEnemySeesThePlayerWithinItsRadiusAndCone(float z, float yaw, bool inRadius, bool inCone)
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody lemurian = Enemy("Lemurian", new Vector3(0f, 0f, z), yaw);
        var telemetry = new RunTelemetry();

        new PerceptionTracker().RegisterEnemySample(telemetry, lemurian, player, 2f);

        EnemySample sample = Assert.Single(telemetry.enemy_tracks[Id(lemurian)]);
        Assert.Equal((inRadius, inCone, inRadius && inCone, inRadius && inCone), (sample.in_vision_radius, sample.in_vision_cone, sample.has_line_of_sight, sample.saw_player));
        // Distance is compared to four decimal places; for z = -10 it must be 10.
        Assert.Equal(Mathf.Abs(z), sample.distance_to_player, 4);
        Assert.Equal(("LEMURIAN_BODY_NAME", (int)TeamIndex.Monster, "EntityStates.Idle"), (sample.enemy_type, sample.team_index, sample.weapon_state));
    }

    /// <summary>
    /// Health fraction is (health + barrier) / 200: 150 gives 0.75, while 250 is capped at 1, and 0
    /// health reads as dead.
    /// </summary>
    [Theory]
    [InlineData(150f, 0f, 0.75f, true)]
    [InlineData(150f, 100f, 1f, true)]      // barrier above the full total reads as 1
    [InlineData(0f, 0f, 0f, false)]
    public void EnemySamplesKeepHealthAndARollingWindow(float health, float barrier, float fraction, bool alive)
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody golem = Enemy("Golem", new Vector3(0f, 0f, 5f));
        golem.healthComponent.fullHealth = 200f;
        golem.healthComponent.health = health;
        golem.healthComponent.barrier = barrier;
        var telemetry = new RunTelemetry();
        var tracker = new PerceptionTracker();

        // After the sample at 100 only samples within 15 s remain: 85 is kept (100 - 85 = 15) and
        // 84.9 is dropped (15.1).
        foreach (float t in new[] { 1f, 84.9f, 85f, 100f }) tracker.RegisterEnemySample(telemetry, golem, player, t);

        List<EnemySample> samples = telemetry.enemy_tracks[Id(golem)];
        Assert.Equal(new[] { 85f, 100f }, samples.Select(s => s.t));
        Assert.Equal((health, barrier, health + barrier, 200f), (samples[1].hp, samples[1].barrier, samples[1].combined_health, samples[1].full_combined_health));
        Assert.Equal((fraction, alive, !alive), (samples[1].health_fraction, samples[1].is_alive, samples[1].is_dead));
    }

    /// <summary>
    /// Builds a synthetic track sample for a wisp on team 2 at x on the x axis, alive with 30 hp.
    /// </summary>
    private static EnemySample TrackSample(float t, float x, bool saw = false)
    {
        return new EnemySample { t = t, pos = new[] { x, 0f, 0f }, saw_player = saw, enemy_type = "WISP_BODY_NAME", team_index = 2, hp = 30f, is_alive = true, body_state = "Fly" };
    }

    [Fact]
    public void NearbyEnemiesComeFromLiveBodiesThenRecentTracksAndDeadOnesFromTheDeathCache()
    {
        Game.SpawnPlayer(Vector3.zero);
        CharacterBody lemurian = Enemy("Lemurian", new Vector3(3f, 0f, 4f));
        CharacterBody beetle = Enemy("Beetle", new Vector3(6f, 0f, 8f));
        CharacterBody oldBeetle = Enemy("Beetle", new Vector3(1f, 0f, 0f));
        CharacterBody ally = Game.SpawnMonster("Drone", new Vector3(2f, 0f, 0f));
        ally.teamComponent.teamIndex = TeamIndex.Player;
        var telemetry = new RunTelemetry();
        var tracker = new PerceptionTracker();
        // The lemurian's samples sit at x = 50, yet its live body at (3, 0, 4) is expected to give
        // the distance of 5. The two sightings at 96 and 98 give first_saw_t and last_saw_t.
        telemetry.enemy_tracks[Id(lemurian)] = new List<EnemySample> { TrackSample(96f, 50f, true), TrackSample(97f, 50f), TrackSample(98f, 50f, true) };
        // "recent" has no body; its sample at 101 is after the death at 100, so the 97 sample at x
        // = 7 supplies distance 7. Because it is the killer's id, it is expected to be flagged
        // is_killer.
        telemetry.enemy_tracks["recent"] = new List<EnemySample> { TrackSample(97f, 7f), TrackSample(101f, 9f) };
        // A last sample at 94, 6 s before the death, is expected to be left out.
        telemetry.enemy_tracks["stale"] = new List<EnemySample> { TrackSample(94f, 7f) };
        telemetry.enemy_tracks[Id(beetle)] = new List<EnemySample> { TrackSample(99f, 7f) };
        // The old beetle died 16 s before the player, and the ally is on the player team; neither
        // should be listed.
        tracker.RegisterMonsterDeath(new DamageReport(new DamageInfo(), oldBeetle.healthComponent, 1f, 1f), 84f);
        tracker.RegisterMonsterDeath(new DamageReport(new DamageInfo(), ally.healthComponent, 1f, 1f), 95f);
        // Negative health at death is expected to be reported as hp 0.
        beetle.healthComponent.health = -5f;
        tracker.RegisterMonsterDeath(new DamageReport(new DamageInfo(), beetle.healthComponent, 1f, 1f), 95f);
        // Moving the beetle after its death shows that distance is measured from where it died:
        // (6, 0, 8) gives 10, not 60.
        beetle.transform.position = new Vector3(60f, 0f, 0f);
        foreach (CharacterBody gone in new[] { beetle, oldBeetle, ally }) Object.Destroy(gone.gameObject);
        // Unity destroys objects only at the end of a frame, so this tick removes the bodies
        // before the lists are built.
        EngineLoop.Tick(0.01f);
        telemetry.death = new DeathSnapshot { t = 100f, player_pos = new[] { 0f, 0f, 0f }, killer = new KillerInfo { id = "recent" } };

        tracker.PopulateNearbyEnemies(telemetry);
        // A second call must not duplicate entries.
        tracker.PopulateNearbyEnemies(telemetry);

        Assert.Equal(new[] { Id(lemurian), "recent" }, telemetry.death.nearby_enemies.Select(e => e.id));
        EnemySnapshot live = telemetry.death.nearby_enemies[0];
        Assert.Equal(("LEMURIAN_BODY_NAME", 5f, false), (live.type, live.distance_to_player, live.is_killer));
        Assert.Equal((true, 96f, 98f, 0.5f), (live.ever_saw_player, live.first_saw_t, live.last_saw_t, live.saw_duration));
        EnemySnapshot recent = telemetry.death.nearby_enemies[1];
        Assert.Equal(("WISP_BODY_NAME", 7f, 30f, "Fly", true), (recent.type, recent.distance_to_player, recent.hp, recent.body_state, recent.is_killer));
        // The beetle died 5 s before the player: listed from its death-time snapshot, measured from where it died.
        EnemySnapshot dead = Assert.Single(telemetry.death.dead_enemies_in_replay_window);
        Assert.Equal((Id(beetle), "BEETLE_BODY_NAME", 10f, true, false, 0f), (dead.id, dead.type, dead.distance_to_player, dead.is_dead, dead.is_alive, dead.hp));
    }

    /// <summary>
    /// Builds a damage_taken event from the given attacker id for the damage tests.
    /// </summary>
    private static TelemetryEvent Hit(float t, string attackerId, float damage)
    {
        return new TelemetryEvent { t = t, type = "damage_taken", attacker_id = attackerId, value = damage };
    }

    [Fact]
    public void RecentDamageDecidesEachEnemysRoleAndTheSummary()
    {
        var telemetry = new RunTelemetry { death = new DeathSnapshot { t = 100f, killer = new KillerInfo { id = "neutralKiller" } } };
        // With the death at 100 and a 15 s window, a's hit at 80 is too old and its hit at 101
        // comes after the death. That leaves 90 and 98: total 30, 2 hits, last hit at 98, 2 s
        // before the death. The hit at 99 marks the dead enemy as having done damage.
        telemetry.events.AddRange(new[] { Hit(80f, "a", 50f), Hit(90f, "a", 10f), Hit(98f, "a", 20f), Hit(101f, "a", 99f), Hit(99f, "dead", 5f) });
        // An event of type death is not a hit, so the watcher is expected to count as having seen
        // the player without attacking.
        telemetry.events.Add(new TelemetryEvent { t = 99f, type = "death", attacker_id = "watcher", value = 7f });
        telemetry.death.nearby_enemies.AddRange(new[]
        {
            new EnemySnapshot { id = "a", team_index = 2, is_alive = true },
            new EnemySnapshot { id = "watcher", team_index = 2, is_alive = true, ever_saw_player = true },
            new EnemySnapshot { id = "idle", team_index = 2, is_alive = true, attacked_player = true },
            new EnemySnapshot { id = "neutral", team_index = 0, is_alive = true },
            new EnemySnapshot { id = "neutralKiller", team_index = 0, is_alive = true },
        });
        telemetry.death.dead_enemies_in_replay_window.Add(new EnemySnapshot { id = "dead", team_index = 2, is_dead = true });

        new PerceptionTracker().AggregateRecentDamageToNearbyEnemies(telemetry, 15f);

        // The neutral team-0 enemy is dropped, while neutralKiller stays because it is the killer.
        // idle's preset attacked_player is expected to be cleared because it has no hits in the
        // window.
        Assert.Equal(new[] { "a", "watcher", "idle", "neutralKiller" }, telemetry.death.nearby_enemies.Select(e => e.id));
        EnemySnapshot a = telemetry.death.nearby_enemies[0];
        Assert.Equal((true, 30f, 2, 98f, 2f), (a.did_damage, a.damage_total, a.hit_count, a.last_hit_t, a.time_since_last_hit));
        Assert.Equal((false, true), (telemetry.death.nearby_enemies[1].did_damage, telemetry.death.nearby_enemies[1].saw_but_did_not_attack));
        Assert.False(telemetry.death.nearby_enemies[2].attacked_player);
        Assert.True(telemetry.death.dead_enemies_in_replay_window[0].did_damage);
        DeathSnapshot death = telemetry.death;
        Assert.Equal((15f, 4, 1), (death.enemy_summary_window_seconds, death.alive_enemy_count, death.dead_enemy_count_in_replay_window));
        // Attackers: a and the dead one; the killer is not flagged is_killer here, so it counts as passive with idle.
        Assert.Equal((2, 1, 2), (death.attacker_enemy_count, death.saw_only_enemy_count, death.passive_enemy_count));
    }
}
