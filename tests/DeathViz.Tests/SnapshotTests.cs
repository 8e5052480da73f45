/*
 * Checks how DeathSnapshotBuilder settles the killer in two cases: from a death report, and from
 * session state when no report exists. It also checks how TelemetryJsonWriter and TelemetryWriter
 * turn the telemetry into files. Some tests drive the whole plugin through Game and read the JSON
 * back. Others fill RunTelemetry or TelemetrySession by hand and call the builder with a death
 * time of 10 seconds, so the windows can be traced exactly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using DeathViz;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// Rules of DeathSnapshotBuilder (which hit killed the player, which hits are candidates) and of the telemetry file.
public class SnapshotTests : PluginTest
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheDeathReportsHitIsTheOnlyKillingBlowAndTheFirstCandidate(bool hitWasRecorded)
    {
        CharacterBody player = StartWithPlayer();
        // 1000 health keeps both melee hits from killing, so the only death is the explicit
        // OnCharacterDeath call below.
        player.healthComponent.health = 1000f;
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 4f));
        Game.Seconds(0.5f);
        Game.Melee(lemurian, player, 10f);
        Game.Seconds(0.5f);
        DamageInfo golemHit = Game.Melee(golem, player, 20f);
        // When the hit was not recorded, the lethal DamageInfo never went through Melee. The
        // builder is then expected to append a synthetic 30-damage event and mark that event as
        // the killing blow.
        DamageInfo lethal = hitWasRecorded ? golemHit : new DamageInfo { attacker = golem.gameObject, inflictor = golem.gameObject, damage = 30f };

        GlobalEventManager.instance.OnCharacterDeath(new DamageReport(lethal, player.healthComponent, lethal.damage, 970f));

        JObject telemetry = LastTelemetry();
        List<JToken> hits = DamageEvents(telemetry);
        Assert.Equal(hitWasRecorded ? new[] { 10f, 20f } : new[] { 10f, 20f, 30f }, hits.Select(e => (float)e["value"]));
        JToken killing = Assert.Single(hits, e => (bool)e["is_killing_blow"]);
        Assert.Same(hits.Last(), killing);
        Assert.Equal((true, !hitWasRecorded, "authoritative_lethal_damage"), ((bool)killing["authoritative"], (bool)killing["synthetic"], (string)killing["evidence_role"]));
        JToken death = telemetry["death"];
        Assert.Equal((lethal.damage, "GOLEM_BODY_NAME"), ((float)death["killing_blow_damage"], (string)death["killer"]["type"]));
        // The killing blow leads the candidate list, with the remaining hits, 10 and then 20,
        // after it.
        Assert.Equal(hitWasRecorded ? new[] { 20f, 10f } : new[] { 30f, 10f, 20f }, death["candidates"].Select(c => (float)c["damage"]));
        Assert.Equal((string)killing["canonical_event_id"], (string)death["candidates"][0]["canonical_event_id"]);
        JToken marker = Assert.Single(telemetry["events"], e => (string)e["type"] == "death");
        // The death marker shares the killing blow's canonical_event_id but carries value 0 and is
        // not itself a killing blow.
        Assert.Equal(((string)killing["canonical_event_id"], 0f, false, true), ((string)marker["canonical_event_id"], (float)marker["value"], (bool)marker["is_killing_blow"], (bool)marker["authoritative"]));
    }

    /// <summary>
    /// Builds a melee damage_taken event whose attacker type comes from the id, so "a" gives
    /// "A_BODY_NAME". A killing hit is also authoritative with role authoritative_lethal_damage.
    /// </summary>
    private static TelemetryEvent Hit(float t, string attackerId, float damage, bool killing = false)
    {
        return new TelemetryEvent
        {
            t = t, type = "damage_taken", attacker_id = attackerId, attacker_type = attackerId.ToUpperInvariant() + "_BODY_NAME", value = damage, hit_kind = "melee",
            is_killing_blow = killing, authoritative = killing, evidence_role = killing ? "authoritative_lethal_damage" : "normal_damage",
        };
    }

    [Fact]
    public void ADeathReportWithoutDamageInfoLeavesTheKillerUnknownAndListsTheLastSecondsHits()
    {
        CharacterBody player = Game.SpawnPlayer(new Vector3(1f, 2f, 3f));
        player.healthComponent.health = 7f;
        var telemetry = new RunTelemetry();
        telemetry.events.AddRange(new[] { Hit(8.9f, "a", 1f), Hit(9.5f, "b", 2f, true), Hit(10.5f, "c", 3f) });

        // The report has no DamageInfo, so no lethal event is returned and the killer stays
        // unknown. At t = 10 only b at 9.5 is a candidate: a at 8.9 is 1.1 seconds old, and c at
        // 10.5 comes after the death.
        TelemetryEvent lethal = new DeathSnapshotBuilder().SaveDeathSnapshotAuthoritative(telemetry, new DamageReport(null, player.healthComponent, 0f, 0f), 10f, null, null, null, null, null, null, null, null);

        Assert.Null(lethal);
        DeathSnapshot death = telemetry.death;
        // The resolution is still authoritative because a death report existed. player_hp is read
        // from the health of 7 set above.
        Assert.Equal(("unknown", "Unknown", "authoritative", 7f), (death.killer.id, death.killer.type, death.killer_resolution, death.player_hp));
        Assert.Equal(new[] { 1f, 2f, 3f }, death.player_pos);
        Assert.Equal(new[] { "b" }, death.candidates.Select(c => c.attacker_id));
        TelemetryEvent marker = telemetry.events.Last();
        Assert.Equal(("death", false, true), (marker.type, marker.has_attacker, marker.authoritative));
        Assert.Equal(new[] { 1f, 2f, 3f }, marker.victim_pos);
    }

    [Theory]
    [InlineData("pending", "fallback_pending_lethal", "p", 2)]
    [InlineData("pendingRecorded", "fallback_pending_lethal", "a", 1)]
    [InlineData("stalePending", "fallback_recent_damage", "a", 1)]
    [InlineData("hostile", "fallback_hostile_cache", "near", 2)]
    [InlineData("weakHostile", "fallback_recent_damage", "a", 1)]
    [InlineData("ambiguous", "fallback", "", 2)]
    [InlineData("none", "fallback", "", 0)]
    public void WithoutADeathReportTheKillerIsResolvedInItsOrder(string scenario, string resolution, string killerId, int candidates)
    {
        var session = new TelemetrySession();
        session.Reset();
        // The last known state at 9.75 supplies player_pos 1,2,3, since no body exists here.
        session.LastKnownPlayerState.Capture(9.75f, 1f, 2f, 3f, 0f, 0f);
        List<TelemetryEvent> events = session.Telemetry.events;
        events.Add(Hit(scenario == "none" ? 9.5f : 9.95f, "a", 5f));
        if (scenario == "ambiguous") events.Add(Hit(9.97f, "b", 6f));
        if (scenario == "pending") session.PendingLethalContext.Capture(Hit(9.9f, "p", 50f), 9.92f, 0f, 0f);
        if (scenario == "pendingRecorded") session.PendingLethalContext.Capture(events[0], 9.95f, 0f, 0f);
        if (scenario == "stalePending") session.PendingLethalContext.Capture(Hit(9.9f, "p", 50f), 9.85f, 0f, 0f);
        if (scenario == "hostile")
        {
            // Farther but more recent damage scores lower than slightly older damage from close by.
            session.HostileContextCache.UpdateFromDamage(new TelemetryEvent { t = 9.95f, attacker_id = "far", attacker_type = "FAR", has_attacker_position = true, distance_to_player = 30f }, 9.95f);
            session.HostileContextCache.UpdateFromDamage(new TelemetryEvent { t = 9.92f, attacker_id = "near", attacker_type = "NEAR", has_attacker_position = true, distance_to_player = 8f }, 9.92f);
        }
        if (scenario == "weakHostile")
            session.HostileContextCache.UpdateFromPerception("seen", "SEEN", 0f, 0f, 0f, 30f, false, false, "", "", "", "", 9.95f);

        new DeathSnapshotBuilder().SaveDeathSnapshotFallback(session.Telemetry, session, 10f);

        DeathSnapshot death = session.Telemetry.death;
        Assert.Equal((resolution, killerId, candidates), (death.killer_resolution, death.killer.id, death.candidates.Count));
        Assert.Equal(scenario == "ambiguous", death.ambiguous_killing_blow);
        Assert.Equal(new[] { 1f, 2f, 3f }, death.player_pos);
        // Only the recent-damage path flags the recorded event as the killing blow. The pending
        // path resolves a without touching events[0].
        Assert.Equal(resolution == "fallback_recent_damage", events[0].is_killing_blow);
        TelemetryEvent marker = events.Last();
        Assert.Equal(("death", false, killerId != ""), (marker.type, marker.authoritative, marker.has_attacker));
    }

    /// <summary>
    /// A level name with a quote and a backslash is reused in several string fields to exercise
    /// escaping. The telemetry also holds an empty enemy track and a projectile track with no owner
    /// or samples.
    /// </summary>
    private static RunTelemetry OddTelemetry()
    {
        const string odd = "q\"uote \\back";
        var telemetry = new RunTelemetry { run_id = "r1", stage = 2, level_name = odd, scene_name = "golemplains" };
        telemetry.player_samples.Add(new PlayerSample { t = 1.5f, pos = new[] { 1.25f, -2f, 3f }, hp = 99.5f, @as = 1.25f });
        telemetry.events.Add(new TelemetryEvent { t = 2f, type = "damage_taken", inflictor_id = "p1", inflictor_name = odd, inflictor_has_projectile_controller = true, hit_kind = "projectile", dot_index = 3, dot_type = "Burn", damage_flags = 4u });
        telemetry.events.Add(new TelemetryEvent { t = 2.5f, type = "damage_taken", hit_kind = "Persistent_Area", persistent_area_radius = 4f });
        telemetry.enemy_tracks["e1"] = new List<EnemySample> { new EnemySample { t = 1f, enemy_type = odd, team_index = 2 }, new EnemySample { t = 2f } };
        telemetry.enemy_tracks["e2"] = new List<EnemySample>();
        telemetry.projectile_tracks["p1"] = new ProjectileTrack { owner_type = odd, samples = { new ProjectileSample { t = 2f, pos = new[] { 4f, 5f, 6f } } } };
        telemetry.projectile_tracks["unlinked"] = new ProjectileTrack();
        return telemetry;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheTelemetryJsonIsStrictJsonThatHoldsTheFieldsValues(bool withDeath)
    {
        RunTelemetry telemetry = OddTelemetry();
        if (withDeath)
        {
            telemetry.death = new DeathSnapshot { t = 3f, killer = new KillerInfo { id = "e1", type = "X\"" }, killing_blow_dot_index = 1, alive_enemy_count = 2 };
            telemetry.death.candidates.Add(new DeathCandidate { attacker_id = "e1", damage = 7f });
            telemetry.death.nearby_enemies.Add(new EnemySnapshot { id = "e1", damage_total = 7f, is_killer = true });
            telemetry.death.dead_enemies_in_replay_window.Add(null);
        }
        CultureInfo previous = CultureInfo.CurrentCulture;
        // German culture formats 1.25 as "1,25". Output built with the current culture would then
        // fail the strict parse or the value checks below.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        string json;
        try { json = TelemetryJsonWriter.Build(telemetry); }
        finally { CultureInfo.CurrentCulture = previous; }

        using JsonDocument strict = JsonDocument.Parse(json);
        // System.Text.Json rejects anything beyond standard JSON, unlike the Newtonsoft reader
        // used elsewhere in these tests.
        JsonElement root = strict.RootElement;
        Assert.Equal(telemetry.level_name, root.GetProperty("level_name").GetString());
        Assert.Equal(1.25f, root.GetProperty("player_samples")[0].GetProperty("pos")[0].GetSingle());
        Assert.Equal(1.25f, root.GetProperty("player_samples")[0].GetProperty("as").GetSingle());
        JsonElement hit = root.GetProperty("events")[0];
        Assert.Equal((telemetry.level_name, 3, "Burn", 4u), (hit.GetProperty("inflictor_name").GetString(), hit.GetProperty("dot").GetProperty("index").GetInt32(), hit.GetProperty("dot").GetProperty("type").GetString(), hit.GetProperty("damage_flags").GetUInt32()));
        // The dot and persistent_area objects appear only on the events whose fields were set:
        // dot_index 3 on the first, radius 4 on the second.
        Assert.False(hit.TryGetProperty("persistent_area", out _));
        JsonElement area = root.GetProperty("events")[1];
        Assert.False(area.TryGetProperty("dot", out _));
        Assert.Equal(4f, area.GetProperty("persistent_area").GetProperty("radius_m").GetSingle());
        Assert.Equal(telemetry.level_name, root.GetProperty("enemy_tracks").GetProperty("e1")[0].GetProperty("enemy_type").GetString());
        Assert.Equal(0, root.GetProperty("enemy_tracks").GetProperty("e2").GetArrayLength());
        JsonElement projectiles = root.GetProperty("projectile_tracks");
        // The unlinked track is omitted, while the empty enemy track e2 is still written as an
        // empty array.
        Assert.Equal(new[] { "p1" }, projectiles.EnumerateObject().Select(p => p.Name));
        Assert.Equal(telemetry.level_name, projectiles.GetProperty("p1").GetProperty("owner_type").GetString());
        Assert.Equal(6f, projectiles.GetProperty("p1").GetProperty("samples")[0].GetProperty("pos")[2].GetSingle());
        // The untouched min_distance_to_player keeps its float.MaxValue value, which must still
        // come out as a parseable number.
        Assert.Equal(float.MaxValue, projectiles.GetProperty("p1").GetProperty("min_distance_to_player").GetSingle());
        if (!withDeath)
        {
            Assert.Equal(JsonValueKind.Null, root.GetProperty("death").ValueKind);
            return;
        }
        JsonElement death = root.GetProperty("death");
        Assert.Equal(("X\"", 1, 2), (death.GetProperty("killer").GetProperty("type").GetString(), death.GetProperty("killing_blow_dot").GetProperty("index").GetInt32(), death.GetProperty("enemy_summary").GetProperty("alive_near_death").GetInt32()));
        Assert.Equal(7f, death.GetProperty("candidates")[0].GetProperty("damage").GetSingle());
        Assert.True(death.GetProperty("nearby_enemies")[0].GetProperty("is_killer").GetBoolean());
        // A null entry in the dead-enemy list is still written as an object, not as JSON null.
        Assert.Equal(JsonValueKind.Object, death.GetProperty("dead_enemies_in_replay_window")[0].ValueKind);
    }

    [Theory]
    [InlineData("Titanic Plains", "Titanic Plains")]
    [InlineData(null, "golemplains")]
    public void TheDeathFileNamesTheLevelAndDropsEnemiesGoneBeforeTheWindow(string title, string level)
    {
        CharacterBody player = StartWithPlayer();
        // With a null title the level name falls back to the scene name, golemplains.
        Language.SetString("MAP_GOLEMPLAINS_TITLE", title);
        CharacterBody beetle = Game.SpawnMonster("Beetle", new Vector3(0f, 0f, 30f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 5f));
        Game.Seconds(1f);
        Object.Destroy(beetle.gameObject);
        // The beetle vanished 15.5 s before the death, outside the window, so its track is dropped
        // while the golem's remains.
        Game.Seconds(15.5f);
        Game.Melee(golem, player, 5000f);
        // Clears the title again so later tests start without it.
        Language.SetString("MAP_GOLEMPLAINS_TITLE", null);

        JObject telemetry = LastTelemetry();
        Assert.Equal((level, "golemplains"), ((string)telemetry["level_name"], (string)telemetry["scene_name"]));
        Assert.Equal(new[] { golem.gameObject.GetInstanceID().ToString() }, ((JObject)telemetry["enemy_tracks"]).Properties().Select(p => p.Name));
        // The first kept player sample lies about 15 seconds before the death, within a quarter
        // second either way.
        Assert.InRange((float)telemetry["death"]["t"] - (float)telemetry["player_samples"][0]["t"], 14.75f, 15.25f);
    }

    [Fact]
    public void EachDeathFileTakesTheNumberAfterTheHighestOnDisk()
    {
        // Points the plugin's paths at the test root so files land in TelemetryFolder.
        BepInEx.Paths.SetRoot(Root);
        Directory.CreateDirectory(TelemetryFolder);
        // Only run_death07_a_b and run_death3_c carry a number followed by an underscore. The
        // highest, 7, sets the next file to 08. The names without digits and run_death99.json do
        // not count.
        foreach (string name in new[] { "run_death07_a_b.json", "run_death3_c.json", "run_death_x.json", "run_deathab_y.json", "run_death99.json" })
            File.WriteAllText(Path.Combine(TelemetryFolder, name), "{}");
        var writer = new TelemetryWriter();
        var logger = new BepInEx.Logging.ManualLogSource("DeathViz");

        writer.WriteToDisk(new RunTelemetry { run_id = "run" }, logger);
        writer.WriteToDisk(new RunTelemetry { run_id = "run" }, logger);

        Assert.True(File.Exists(Path.Combine(TelemetryFolder, "run_death08_run.json")));
        // The second write scans the folder again and takes 09, so each number is used once,
        // zero-padded to two digits.
        Assert.True(File.Exists(Path.Combine(TelemetryFolder, "run_death09_run.json")));
        Assert.Contains("Telemetry file written successfully", Log);
    }
}
