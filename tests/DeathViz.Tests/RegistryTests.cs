/*
 * Checks the persistent enemy and attack registry, either through whole plugin runs
 * (Game.LoadPlugin and short lemurian fights) or by calling RegistryService directly after
 * pointing Paths at the test root. Each assertion re-reads the JSON files from disk, so it sees
 * what the last save wrote. The tests cover seeding from the embedded files or the dev backup,
 * counting hits during a run, importing earlier run JSONs once by the ids in
 * registry_imported_runs.txt, locked entries that override hit kinds, the confidence of the
 * death-view match, and starting with files that cannot be parsed.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// The enemy and attack registry kept across runs under BepInEx/plugins/DeathViz/RoR2DB.
public class RegistryTests : PluginTest
{
    private string RegistryFolder => Path.Combine(Root, "plugins", "DeathViz", "RoR2DB");

    // Game.LoadPlugin points the dev-backup folder at Root/no-dev-registry; creating it makes it the test's own.
    private string DevBackupFolder => Path.Combine(Root, "no-dev-registry");

    /// <summary>
    /// Parses the file anew on each call, so repeated reads after further runs or saves see the
    /// current contents.
    /// </summary>
    private JObject ReadRegistry(string file) => JObject.Parse(File.ReadAllText(Path.Combine(RegistryFolder, file)));

    /// <summary>
    /// Single throws unless exactly one attack exists for the type, so each lookup also asserts
    /// there is no duplicate entry.
    /// </summary>
    private JObject Attack(string enemyType) => (JObject)ReadRegistry("attack_registry.json")["attacks"].Single(a => (string)a["enemy_type"] == enemyType);

    private JObject Enemy(string enemyType) => (JObject)ReadRegistry("enemy_registry.json")["enemies"].Single(e => (string)e["enemy_type"] == enemyType);

    // A run where a lemurian bites the player twice, the second time lethally.
    private CharacterBody RunLemurianKill()
    {
        // The two bites (10 then 500 damage) are separated by game time, giving two damage events,
        // the second of them lethal, which ends the run and writes its telemetry file.
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        Game.Seconds(1f);
        Game.Melee(lemurian, player, 10f);
        Game.Seconds(0.5f);
        Game.Melee(lemurian, player, 500f);
        Game.Seconds(0.5f);
        return lemurian;
    }

    /// <summary>
    /// A string is written as is, so malformed JSON can be planted; anything else is serialized.
    /// Files go into the telemetry folder that the registry imports from at startup.
    /// </summary>
    private void WriteRun(string fileName, object run)
    {
        Directory.CreateDirectory(TelemetryFolder);
        File.WriteAllText(Path.Combine(TelemetryFolder, fileName), run is string text ? text : JsonConvert.SerializeObject(run));
    }

    [Fact]
    public void RegistryIsSeededUpdatedDuringTheRunAndImportedOnceAtTheNextStart()
    {
        // With no registry folder yet, both files are extracted from the embedded copies and saved
        // straight away, still empty.
        Game.LoadPlugin(Root);
        Assert.Contains("Registry bootstrap: extracted embedded enemy_registry.json", Log);
        Assert.Contains("Registry bootstrap: extracted embedded attack_registry.json", Log);
        Assert.Empty(ReadRegistry("attack_registry.json")["attacks"]);
        Assert.Contains("Registry saved. enemies=0, attacks=0", Log);

        RunLemurianKill();
        string runId = (string)LastTelemetry()["run_id"];
        // The two bites make one attack entry seen twice and one enemy entry, with the run's id as
        // first sighting.
        Assert.Contains("Registry saved. enemies=1, attacks=1", Log);
        JObject bite = Attack("LEMURIAN_BODY_NAME");
        Assert.Equal(2, (int)bite["times_observed"]);
        Assert.Equal(runId, (string)bite["first_seen_run_id"]);
        Assert.Equal("LemurianBody", (string)bite["inflictor_name"]);
        Assert.Contains("EntityStates.GenericCharacterMain", Enemy("LEMURIAN_BODY_NAME")["observed_body_states"].Values<string>());
        Assert.Contains((string)bite["attack_registry_id"], Enemy("LEMURIAN_BODY_NAME")["observed_attack_registry_ids"].Values<string>());

        // The run's file is imported at the next start and its id listed; the start after that skips it.
        Game.LoadPlugin(Root);
        // The second start imports the run file written at the death and records its run id.
        Assert.Contains("imported_run_jsons=1, skipped_already_imported=0", Log);
        Assert.Contains(runId, File.ReadAllLines(Path.Combine(RegistryFolder, "registry_imported_runs.txt")));
        // The count after one import is the baseline; a third start must skip the listed run and
        // leave it unchanged.
        int observed = (int)Attack("LEMURIAN_BODY_NAME")["times_observed"];
        Game.LoadPlugin(Root);
        Assert.Contains("imported_run_jsons=0, skipped_already_imported=1", Log);
        Assert.Equal(observed, (int)Attack("LEMURIAN_BODY_NAME")["times_observed"]);
    }

    /// <summary>
    /// Only hostile hits with an enemy type become attacks; the killer and nearby enemies add enemy
    /// entries, and files without a readable id are handled as the asserts show.
    /// </summary>
    [Fact]
    public void ImportTakesHostileHitsKillerAndNearbyEnemiesAndSkipsWhatItCannotUse()
    {
        WriteRun("run_a.json", new
        {
            run_id = "run-a",
            stage = 2,
            events = new object[]
            {
                new { type = "damage_taken", attacker_type = "BEETLE_BODY_NAME", attacker_body_state = "EntityStates.BeetleMonster.HeadbuttState", hit_kind = "melee", inflictor_name = "BeetleBody(Clone)", value = 7f },
                new { type = "damage_taken", attacker_type = "BEETLE_BODY_NAME", attacker_body_state = "EntityStates.BeetleMonster.HeadbuttState", hit_kind = "melee", inflictor_name = "BeetleBody(Clone)", value = 12f },
                new { type = "damage_taken", attacker_type = "Environment", hit_kind = "environment", value = 30f },
                new { type = "damage_taken", attacker_type = "WISP_BODY_NAME", is_environmental = true, value = 30f },
                new { type = "damage_taken", attacker_type = "", value = 5f },
                new { type = "heal", attacker_type = "GOLEM_BODY_NAME", value = 5f }
            },
            death = new
            {
                killer = new { type = "GOLEM_BODY_NAME" },
                nearby_enemies = new object[] { new { type = "LEMURIAN_BODY_NAME", body_state = "EntityStates.GenericCharacterMain" }, new { type = "unknown" } }
            }
        });
        // No run_id: it is still imported and listed under its file name without the extension.
        WriteRun("run_no_id.json", new { stage = 3, events = new object[0] });
        // Unparsable: logged as skipped, not listed, and not counted.
        WriteRun("run_broken.json", "{ not json");

        Game.LoadPlugin(Root);

        Assert.Contains("Registry import skipped for run_broken.json: could not read run_id.", Log);
        Assert.Contains("imported_run_jsons=2, skipped_already_imported=0", Log);
        Assert.Equal(new[] { "run-a", "run_no_id" }, File.ReadAllLines(Path.Combine(RegistryFolder, "registry_imported_runs.txt")));
        JObject headbutt = Attack("BEETLE_BODY_NAME");
        // The two headbutts merge into one entry: 7 + 12 = 19 total, 12 max, first seen on the
        // file's stage 2. Environment hits, the environmental wisp hit, the empty attacker type
        // and the heal add no attack.
        Assert.Equal(2, (int)headbutt["times_observed"]);
        Assert.Equal(19f, (float)headbutt["total_damage"]);
        Assert.Equal(12f, (float)headbutt["max_damage"]);
        Assert.Equal(2, (int)headbutt["first_seen_stage"]);
        Assert.Single(ReadRegistry("attack_registry.json")["attacks"]);
        Assert.Equal(new[] { "BEETLE_BODY_NAME", "GOLEM_BODY_NAME", "LEMURIAN_BODY_NAME" }, ReadRegistry("enemy_registry.json")["enemies"].Select(e => (string)e["enemy_type"]).ToArray());
        // The beetle's two hits give it two sightings; the golem comes only from the killer with
        // no body state, and the "unknown" nearby enemy is not added.
        Assert.Equal(2, (int)Enemy("BEETLE_BODY_NAME")["sightings"]);
        Assert.Empty(Enemy("GOLEM_BODY_NAME")["observed_body_states"]);
        Assert.Equal(new[] { "EntityStates.GenericCharacterMain" }, Enemy("LEMURIAN_BODY_NAME")["observed_body_states"].Values<string>().ToArray());
        Assert.Contains("Registry saved. enemies=3, attacks=1", Log);
    }

    [Fact]
    public void UpsertsCountSightingsKeepFirstAndLastSeenAndAddEachStateOnce()
    {
        // Paths must be set before the service is built so it reads and writes under the test
        // root.
        Paths.SetRoot(Root);
        var registry = new RegistryService();
        registry.LoadAndImportExisting(new ManualLogSource("DeathViz"));

        // Stage 0 means "not yet seen", so the first real stage replaces it.
        registry.UpsertEnemyObservation("IMP_BODY_NAME", "EntityStates.ImpMonster.BlinkState", "", "", "", "run-1", 0);
        registry.UpsertEnemyObservation("IMP_BODY_NAME", "EntityStates.ImpMonster.BlinkState", "EntityStates.ImpMonster.DoubleSlash", "", "", "run-2", 2);
        // "Void Fog" gets no entry; the single enemy asserted below is the imp.
        registry.UpsertEnemyObservation("Void Fog", "", "", "", "", "run-2", 2);
        TelemetryEvent Slash(float damage) => new TelemetryEvent { type = "damage_taken", attacker_type = "IMP_BODY_NAME", attacker_weapon_state = "EntityStates.ImpMonster.DoubleSlash", hit_kind = "melee", inflictor_name = "ImpBody", value = damage };
        registry.UpsertAttackObservation(Slash(9f), "run-2", 2);
        registry.UpsertAttackObservation(Slash(4f), "run-3", 4);
        // An environmental hit adds nothing to the slash entry, which ends with 2 hits, 9 + 4 = 13
        // total and 9 max.
        registry.UpsertAttackObservation(new TelemetryEvent { type = "damage_taken", attacker_type = "IMP_BODY_NAME", is_environmental = true, value = 50f }, "run-3", 4);
        registry.Save(new ManualLogSource("DeathViz"));

        JObject imp = Enemy("IMP_BODY_NAME");
        // The four sightings match the two enemy upserts plus the two slash hits; the body state
        // upserted twice is listed once.
        Assert.Equal(4, (int)imp["sightings"]);
        Assert.Equal(("run-1", 2, "run-3", 4), ((string)imp["first_seen_run_id"], (int)imp["first_seen_stage"], (string)imp["last_seen_run_id"], (int)imp["last_seen_stage"]));
        Assert.Equal(new[] { "EntityStates.ImpMonster.BlinkState" }, imp["observed_body_states"].Values<string>().ToArray());
        Assert.Equal(new[] { "EntityStates.ImpMonster.DoubleSlash" }, imp["observed_weapon_states"].Values<string>().ToArray());
        JObject slash = Attack("IMP_BODY_NAME");
        Assert.Equal((2, 13f, 9f), ((int)slash["times_observed"], (float)slash["total_damage"], (float)slash["max_damage"]));
        Assert.Equal(("run-2", 2, "run-3", 4), ((string)slash["first_seen_run_id"], (int)slash["first_seen_stage"], (string)slash["last_seen_run_id"], (int)slash["last_seen_stage"]));
        Assert.Single(ReadRegistry("enemy_registry.json")["enemies"]);
    }

    /// <summary>
    /// Hand-editing the saved file with classification_locked makes that entry's hit kind override
    /// the classification of later matching hits.
    /// </summary>
    [Fact]
    public void ALockedAttackEntryOverridesLaterHitsAndIsTheDeathViewsLikelyAttack()
    {
        RunLemurianKill();
        JObject attacks = ReadRegistry("attack_registry.json");
        JObject bite = (JObject)attacks["attacks"].Single();
        Assert.Equal("melee", (string)bite["hit_kind"]);
        bite["classification_locked"] = true;
        bite["hit_kind"] = "beam";
        bite["display_name"] = "Lemurian Fire Bite";
        File.WriteAllText(Path.Combine(RegistryFolder, "attack_registry.json"), attacks.ToString());

        RunLemurianKill();
        JObject telemetry = LastTelemetry();
        // The locked "beam" is written out as "beam_or_cone" on both the events and the death's
        // killing-blow kind.
        Assert.All(DamageEvents(telemetry), e => Assert.Equal("beam_or_cone", (string)e["hit_kind"]));
        Assert.Equal("beam_or_cone", (string)telemetry["death"]["killing_blow_hit_kind"]);
        // The hits are counted under the locked entry, which keeps its name.
        JObject locked = (JObject)ReadRegistry("attack_registry.json")["attacks"].Single();
        // Two live bites per run plus the two from the first run's file imported when the second
        // run started give 2 + 2 + 2.
        Assert.Equal(("Lemurian Fire Bite", 2 + 2 + 2), ((string)locked["display_name"], (int)locked["times_observed"]));

        DeathAttackRegistryMatch match = LoadedRegistry().ResolveDeathAttack(ReadRunTelemetry());
        Assert.Equal((true, "manual", "Lemurian Fire Bite"), (match.found, match.confidence, match.display_name));
    }

    [Fact]
    public void ResolveDeathAttackGivesExactFuzzyOrNoMatchWithItsConfidence()
    {
        RunLemurianKill();
        RegistryService registry = LoadedRegistry();
        RunTelemetry telemetry = ReadRunTelemetry();
        // With the telemetry unchanged every field agrees, so the match is exact.
        Assert.Equal((true, "exact"), (registry.ResolveDeathAttack(telemetry).found, registry.ResolveDeathAttack(telemetry).confidence));

        // Another inflictor name: hit kind 45 + weapon 25 + body 20 + summary 15 + projectile flag 5 = 110 is high.
        foreach (TelemetryEvent e in telemetry.events) e.inflictor_name = "LemurianClaw";
        Assert.Equal("high", registry.ResolveDeathAttack(telemetry).confidence);
        // Only the hit kind and projectile flag agree: 45 + 5 = 50 plus the sightings bonus is low.
        foreach (TelemetryEvent e in telemetry.events) e.attacker_body_state = e.attacker_weapon_state = e.attacker_aim_state = e.attacker_state_summary = "EntityStates.Other";
        Assert.Equal("low", registry.ResolveDeathAttack(telemetry).confidence);
        // Once the hit kind disagrees no entry is found, and the reason starts with the enemy
        // type.
        foreach (TelemetryEvent e in telemetry.events) e.hit_kind = "hitscan";
        DeathAttackRegistryMatch none = registry.ResolveDeathAttack(telemetry);
        Assert.Equal((false, "none"), (none.found, none.confidence));
        Assert.StartsWith("No registry match. enemy=LEMURIAN_BODY_NAME", none.match_reason);
        // A run with no death snapshot gets its own reason text.
        Assert.Equal("No death snapshot available.", registry.ResolveDeathAttack(new RunTelemetry { death = null }).match_reason);
    }

    /// <summary>
    /// Locked entries are scored against an event with hit kind unknown; the comments below trace
    /// the scores and the threshold lies above 51 and at most 55.
    /// </summary>
    [Fact]
    public void ALockedEntryNeedsAnIdentityMatchAndAKnownHitKind()
    {
        Paths.SetRoot(Root);
        Directory.CreateDirectory(RegistryFolder);
        // Each locked entry is named after its id, and its times_observed sets the sightings bonus
        // in the score.
        AttackRegistryEntry Locked(string id, string hitKind, string inflictor, string bodyState, int observed) => new AttackRegistryEntry { attack_registry_id = id, enemy_type = "GOLEM_BODY_NAME", hit_kind = hitKind, classification_locked = true, inflictor_name = inflictor, body_state = bodyState, times_observed = observed, display_name = id };
        File.WriteAllText(Path.Combine(RegistryFolder, "attack_registry.json"), JsonConvert.SerializeObject(new AttackRegistryFile
        {
            attacks = { Locked("laser", "hitscan", "GolemBody", "", 25), Locked("clap", "melee", "", "EntityStates.GolemMonster.ClapState", 30), Locked("odd", "???", "GolemEye", "", 50) }
        }));
        var registry = new RegistryService();
        registry.LoadAndImportExisting(new ManualLogSource("DeathViz"));
        TelemetryEvent Hit(string inflictor, string bodyState) => new TelemetryEvent { type = "damage_taken", attacker_type = "GOLEM_BODY_NAME", inflictor_name = inflictor, attacker_body_state = bodyState, hit_kind = "unknown", unknown_signature = "sig" };

        // 10 + inflictor 40 + 25 sightings 5 = 55 passes, and the event counts as classified.
        TelemetryEvent laser = Hit("GolemBody(Clone)", "");
        Assert.True(registry.ApplyAttackClassificationOverride(laser));
        Assert.Equal(("hitscan", ""), (laser.hit_kind, laser.unknown_signature));
        // A lone body-state match with 30 sightings reaches 10 + 35 + 6 = 51.
        Assert.False(registry.ApplyAttackClassificationOverride(Hit("", "EntityStates.GolemMonster.ClapState")));
        // A locked hit kind that normalizes to unknown is no override.
        TelemetryEvent odd = Hit("GolemEye", "");
        Assert.False(registry.ApplyAttackClassificationOverride(odd));
        Assert.Equal("unknown", odd.hit_kind);
        // Blast evidence keeps the event's own classification.
        TelemetryEvent blast = Hit("GolemBody", "");
        blast.has_blast_origin = true;
        Assert.False(registry.ApplyAttackClassificationOverride(blast));
    }

    /// <summary>
    /// Files missing from the registry folder are copied from the dev backup before falling back to
    /// the embedded ones, and every save writes the same contents back to the backup.
    /// </summary>
    [Fact]
    public void MissingFilesComeFromTheDevBackupWhichEverySaveMirrors()
    {
        Directory.CreateDirectory(DevBackupFolder);
        File.WriteAllText(Path.Combine(DevBackupFolder, "enemy_registry.json"), JsonConvert.SerializeObject(new EnemyRegistryFile { enemies = { new EnemyRegistryEntry { enemy_registry_id = "enemy:golem_body_name", enemy_type = "GOLEM_BODY_NAME", display_name = "Stone Golem" } } }));
        // The backup's import list already holds run-old, so the planted run_old.json is skipped
        // and the wisp hit never reaches the registry.
        File.WriteAllLines(Path.Combine(DevBackupFolder, "registry_imported_runs.txt"), new[] { "run-old" });
        WriteRun("run_old.json", new { run_id = "run-old", events = new[] { new { type = "damage_taken", attacker_type = "WISP_BODY_NAME", hit_kind = "hitscan", value = 3f } } });

        RunLemurianKill();

        Assert.Contains("Registry bootstrap: copied enemy_registry.json from dev backup", Log);
        Assert.Contains("Registry bootstrap: extracted embedded attack_registry.json", Log);
        Assert.Contains("imported_run_jsons=0, skipped_already_imported=1", Log);
        Assert.Equal("Stone Golem", (string)Enemy("GOLEM_BODY_NAME")["display_name"]);
        // Byte-equal files show the save mirrored both registries, including the attack file that
        // had no backup copy.
        Assert.Equal(File.ReadAllText(Path.Combine(RegistryFolder, "enemy_registry.json")), File.ReadAllText(Path.Combine(DevBackupFolder, "enemy_registry.json")));
        Assert.Equal(File.ReadAllText(Path.Combine(RegistryFolder, "attack_registry.json")), File.ReadAllText(Path.Combine(DevBackupFolder, "attack_registry.json")));
        Assert.DoesNotContain("Registry dev backup skipped", Log);
    }

    /// <summary>
    /// Broken registry files produce warnings, are never overwritten, and the run's telemetry is
    /// still written.
    /// </summary>
    [Fact]
    public void AnUnparsableRegistryFileIsLoggedAndThePluginStillStarts()
    {
        Directory.CreateDirectory(RegistryFolder);
        File.WriteAllText(Path.Combine(RegistryFolder, "enemy_registry.json"), "{ \"enemies\": [ {");
        File.WriteAllText(Path.Combine(RegistryFolder, "attack_registry.json"), "not json");

        RunLemurianKill();

        Assert.Contains("[Warning:DeathViz] Failed to load enemy registry: ", Log);
        Assert.Contains("[Warning:DeathViz] Failed to load attack registry: ", Log);
        Assert.Contains("[Warning:DeathViz] Enemy registry not written because it failed to load.", Log);
        Assert.Contains("[Warning:DeathViz] Attack registry not written because it failed to load.", Log);
        Assert.Equal("{ \"enemies\": [ {", File.ReadAllText(Path.Combine(RegistryFolder, "enemy_registry.json")));
        Assert.Equal("not json", File.ReadAllText(Path.Combine(RegistryFolder, "attack_registry.json")));
        Assert.Single(TelemetryFiles());
    }

    /// <summary>
    /// A fresh service reads whatever the last run saved; it relies on Paths already pointing at
    /// the test root.
    /// </summary>
    private RegistryService LoadedRegistry()
    {
        var registry = new RegistryService();
        registry.LoadAndImportExisting(new ManualLogSource("DeathViz"));
        return registry;
    }

    /// <summary>
    /// Round-trips the last telemetry JSON into RunTelemetry so ResolveDeathAttack can take it, and
    /// tests can edit its events.
    /// </summary>
    private RunTelemetry ReadRunTelemetry()
    {
        return JsonConvert.DeserializeObject<RunTelemetry>(LastTelemetry().ToString());
    }
}
