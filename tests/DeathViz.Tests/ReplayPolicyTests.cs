/*
 * Pins down, through xUnit assertions, how the replay classifies recorded damage events, chooses
 * which enemies, projectiles and repeated killing blows to draw, finds the killer's position,
 * applies layer presets, groups DoT ticks, and formats its labels, summary panel and hover
 * ranking. Most cases build RunTelemetry, TelemetryEvent and snapshot objects in memory and call
 * static policy methods directly. A few spawn live bodies through Game and call Game.Tick after
 * Object.Destroy, so that destroyed bodies are gone before the next lookup. One case sets static
 * panel visibility in DeathVizLabelPolicy and resets it in a finally block, so every other case
 * starts with both panels closed.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// The replay's decisions on recorded data: which hit kind, layer and colour an event gets, which enemies,
// projectiles and duplicates are drawn, where the killer stood, the layer presets and the DoT tick groups.
public class ReplayPolicyTests : PluginTest
{
    /// <summary>
    /// Columns are stored kind, projectile sample count, travel distance, path evidence, victim Y,
    /// blast-origin Y and expected kind. With three samples and 0.2 travel, an origin 1 below the
    /// victim becomes aoe_ground, while an origin 0.2 above or 2.6 below stays aoe_blast. Two
    /// samples keep aoe_blast. A projectile with 0.25 travel becomes persistent_area, one with 0.3
    /// stays projectile, and path evidence keeps it projectile.
    /// </summary>
    [Theory]
    [InlineData("aoe_blast", 3, 0.2f, false, 10f, 9f, "aoe_ground")]
    [InlineData("aoe_blast", 3, 0.2f, false, 10f, 10.2f, "aoe_blast")]
    [InlineData("aoe_blast", 3, 0.2f, false, 12.6f, 10f, "aoe_blast")]
    [InlineData("aoe_blast", 2, 0f, false, 10f, 10f, "aoe_blast")]
    [InlineData("projectile", 3, 0.25f, false, 0f, 0f, "persistent_area")]
    [InlineData("projectile", 3, 0.3f, false, 0f, 0f, "projectile")]
    [InlineData("projectile", 5, 0f, true, 0f, 0f, "projectile")]
    public void StationaryControllerAreasAreReclassifiedAliveAndStoredAlike(string stored, int samples, float travel, bool pathEvidence, float victimY, float originY, string expected)
    {
        // The victim is offset by 1 on X from the blast origin, so only the Y columns change the
        // vertical relation. The "blast" signature shows whether normalization cleared it.
        TelemetryEvent e = new TelemetryEvent
        {
            type = "damage_taken", hit_kind = stored, unknown_signature = "blast", inflictor_has_projectile_controller = true,
            projectile_sample_count = samples, projectile_travel_distance = travel, has_projectile_path_evidence = pathEvidence,
            has_blast_origin = true, blast_origin = new[] { 0f, originY, 0f }, has_victim_position = true, victim_pos = new[] { 1f, victimY, 0f },
        };

        // Resolution without a registry match and with inference on must give the same answer that
        // normalization later stores on the event.
        Assert.Equal(expected, DeathVizHitPolicy.ResolveHitKindForEvent(e, null, true));
        // Normalization rewrites hit_kind on the event itself, so the next assert reads the
        // mutated field.
        DeathVizHitPolicy.ApplyRuntimeSemanticNormalization(e);
        Assert.Equal(expected, e.hit_kind);
        // The signature is kept only when the kind did not change; a reclassified event has its
        // unknown_signature emptied.
        Assert.Equal(expected == stored ? "blast" : "", e.unknown_signature);
    }

    [Fact]
    public void HitKindEvidenceIsTakenInOrderStoredBlastDotRegistryProjectileKeywords()
    {
        // A found registry match of kind "laser" shows, in the cases below, which evidence
        // outranks the registry.
        DeathAttackRegistryMatch beam = new DeathAttackRegistryMatch { found = true, hit_kind = "laser" };
        // The helper sets the killing flag on the event before resolving, so the same event shape
        // can be checked both as a killing blow and as an ordinary hit.
        string Kind(TelemetryEvent e, bool killing = false, DeathAttackRegistryMatch match = null, bool infer = true)
        {
            e.is_killing_blow = killing;
            return DeathVizHitPolicy.ResolveHitKindForEvent(e, match, infer);
        }

        // The environmental flag outranks even a stored melee kind.
        Assert.Equal("environment", Kind(new TelemetryEvent { hit_kind = "melee", is_environmental = true }));
        // The stored kind is trimmed and lowercased (" Melee" gives melee), and it beats both a
        // blast origin and a DoT index.
        Assert.Equal("melee", Kind(new TelemetryEvent { hit_kind = " Melee", has_blast_origin = true, dot_index = 2 }));
        // The stored spelling "SLAM" is mapped to the ground-area kind instead of being kept as
        // written.
        Assert.Equal("aoe_ground", Kind(new TelemetryEvent { hit_kind = "SLAM" }));
        // A blast radius of 0.005 is not enough to count as blast evidence, so the result is
        // unknown.
        Assert.Equal("unknown", Kind(new TelemetryEvent { has_blast_radius = true, blast_radius = 0.005f }));
        // A 0.5 radius gives aoe_blast even though dot_index is set, so blast evidence is checked
        // before DoT.
        Assert.Equal("aoe_blast", Kind(new TelemetryEvent { has_blast_radius = true, blast_radius = 0.5f, dot_index = 1 }));
        // dot_index 0 counts as a DoT, and DoT evidence beats the laser registry match even on a
        // killing blow.
        Assert.Equal("dot", Kind(new TelemetryEvent { dot_index = 0 }, true, beam));
        // A chain id alone marks the event as DoT.
        Assert.Equal("dot", Kind(new TelemetryEvent { dot_chain_id = "chain" }));
        // On a killing blow the laser registry match becomes beam_or_cone ahead of the projectile
        // evidence.
        Assert.Equal("beam_or_cone", Kind(new TelemetryEvent { inflictor_has_projectile_controller = true, has_projectile_path_evidence = true }, true, beam));
        // The same event as a non-killing hit ignores the registry and resolves from the
        // projectile evidence.
        Assert.Equal("projectile", Kind(new TelemetryEvent { inflictor_has_projectile_controller = true, has_projectile_path_evidence = true }, false, beam));
        // A projectile controller without path evidence is not enough to call the hit a
        // projectile.
        Assert.Equal("unknown", Kind(new TelemetryEvent { inflictor_has_projectile_controller = true }));
        // Keywords in the inflictor name are only used when inference is allowed; with infer false
        // the same event stays unknown.
        Assert.Equal("aoe_ground", Kind(new TelemetryEvent { inflictor_name = "GroundBlastWave" }));
        Assert.Equal("unknown", Kind(new TelemetryEvent { inflictor_name = "GroundBlastWave" }, infer: false));
        // A weapon-state path naming a laser state is read as a beam or cone without any registry
        // match.
        Assert.Equal("beam_or_cone", Kind(new TelemetryEvent { attacker_weapon_state = "EntityStates.Golem.FireLaser" }));
    }

    /// <summary>
    /// Each row gives a raw spelling, its layer constant, its screen label and its display name.
    /// Leading spaces, slashes and capitals are tolerated. direct_ranged shares the beam/cone layer
    /// but keeps its own HITSCAN label. continuous_area and ground_slam share the ground layer with
    /// different labels. An unrecognized word such as "swipe" falls to the unknown layer.
    /// </summary>
    [Theory]
    [InlineData(" Beam/Cone", DeathVizLayerControls.BeamConeHits, "BEAM/CONE HIT", "Beam / Cone Attack")]
    [InlineData("direct_ranged", DeathVizLayerControls.BeamConeHits, "HITSCAN HIT", "Hitscan / Direct Ranged")]
    [InlineData("continuous_area", DeathVizLayerControls.AoeGroundHits, "PERSISTENT AREA HIT", "Persistent Area Damage")]
    [InlineData("ground_slam", DeathVizLayerControls.AoeGroundHits, "GROUND AOE HIT", "Ground Area Attack")]
    [InlineData("Explosion", DeathVizLayerControls.AoeBlastHits, "AOE/BLAST HIT", "Explosion / Blast")]
    [InlineData("poison", DeathVizLayerControls.DotHits, "DOT HIT", "Damage Over Time")]
    [InlineData("fall_damage", DeathVizLayerControls.EnvironmentalHits, "ENVIRONMENT HIT", "Environmental Damage")]
    [InlineData("projectile", DeathVizLayerControls.ProjectileHits, "PROJECTILE HIT", "Projectile")]
    [InlineData("swipe", DeathVizLayerControls.UnknownHits, "UNKNOWN HIT", "Unknown Attack")]
    public void EveryHitKindSpellingGetsTheLayerLabelAndNameOfItsKind(string spelling, string layer, string label, string name)
    {
        Assert.Equal(layer, DeathVizHitPolicy.GetLayerForHitKind(spelling));
        Assert.Equal(label, DeathVizHitPolicy.GetHitLabel(spelling, false));
        // The killing form is always the plain label with "KILLING " in front, for every kind.
        Assert.Equal("KILLING " + label, DeathVizHitPolicy.GetHitLabel(spelling, true));
        Assert.Equal(name, DeathVizHitPolicy.GetImpactDisplayName(spelling));
    }

    [Fact]
    public void AProjectileThatLandedAsAnotherKindIsNamedByBoth()
    {
        // A controller plus path evidence marks an attack that actually flew before it landed.
        TelemetryEvent flying = new TelemetryEvent { inflictor_has_projectile_controller = true, has_projectile_path_evidence = true };
        // A flying attack that resolved to another kind is named as both, joined by a right arrow
        // (U+2192).
        Assert.Equal("Projectile \u2192 Explosion / Blast", DeathVizHitPolicy.GetAttackMechanismDisplayName(flying, "blast"));
        // When the landed kind is itself a projectile, the name is not doubled.
        Assert.Equal("Projectile", DeathVizHitPolicy.GetAttackMechanismDisplayName(flying, "projectile"));
        // An unknown landed kind gets no projectile prefix.
        Assert.Equal("Unknown Attack", DeathVizHitPolicy.GetAttackMechanismDisplayName(flying, "unknown"));
        // Without path evidence the controller flag alone adds no prefix.
        Assert.Equal("Melee", DeathVizHitPolicy.GetAttackMechanismDisplayName(new TelemetryEvent { inflictor_has_projectile_controller = true }, "melee"));
        // A projectile resolving to projectile gets no separate impact shape drawn; a flight that
        // landed as a blast keeps its blast geometry.
        Assert.True(DeathVizHitPolicy.ShouldSuppressStandaloneImpactGeometry(new TelemetryEvent { hit_kind = "projectile" }, "projectile"));
        Assert.False(DeathVizHitPolicy.ShouldSuppressStandaloneImpactGeometry(flying, "aoe_blast"));
    }

    [Fact]
    public void ARecordedKillingBlowTwiceIsDrawnOnceAndEverythingElseAlways()
    {
        // The factory defaults to a killing hitscan blow at t 4 for 200 damage from a Golem; each
        // case changes one or two fields.
        TelemetryEvent Blow(float t = 4f, float value = 200f, string type = "GOLEM_BODY_NAME", string kind = "hitscan", string inflictorId = "", string inflictorName = "") =>
            new TelemetryEvent { type = "damage_taken", is_killing_blow = true, t = t, value = value, attacker_type = type, hit_kind = kind, inflictor_id = inflictorId, inflictor_name = inflictorName };
        // The later event sits at index 1, so the call asks whether an earlier copy already covers
        // it.
        bool Drawn(TelemetryEvent earlier, TelemetryEvent later) =>
            DeathVizHitPolicy.ShouldRenderDamageEvent(new RunTelemetry { events = new List<TelemetryEvent> { earlier, later } }, later, 1);

        // 0.4 s later, 1.5 more damage, and an attacker type differing only in case and spaces
        // make the same blow, so it is hidden.
        Assert.False(Drawn(Blow(), Blow(4.4f, 201.5f, " golem_body_name ")));
        // A 0.6 s gap is enough to draw the second blow.
        Assert.True(Drawn(Blow(), Blow(4.6f)));
        // A gap of 3 damage at the same time counts as a different blow.
        Assert.True(Drawn(Blow(), Blow(4f, 203f)));
        // Here the values differ by only 0.1, yet the blow is drawn. Closeness in value is
        // therefore not judged by the absolute gap alone, since 1.5 on 200 was hidden.
        Assert.True(Drawn(Blow(value: 3f), Blow(value: 3.1f)));
        // A different attacker type or a different hit kind always breaks the match.
        Assert.True(Drawn(Blow(), Blow(type: "LEMURIAN_BODY_NAME")));
        Assert.True(Drawn(Blow(), Blow(kind: "projectile")));
        // A shared inflictor id hides the copy even when the inflictor names differ.
        Assert.False(Drawn(Blow(inflictorId: "77"), Blow(inflictorId: "77", inflictorName: "Other")));
        // When one side has no id, inflictor names are compared case-insensitively.
        Assert.False(Drawn(Blow(inflictorName: "GolemBullet"), Blow(inflictorId: "5", inflictorName: "golembullet")));
        // Two different inflictor ids keep both blows.
        Assert.True(Drawn(Blow(inflictorId: "77"), Blow(inflictorId: "78")));
        // A name on only one side is not enough to match.
        Assert.True(Drawn(Blow(), Blow(inflictorName: "GolemBullet")));
        // Matching canonical_event_id values hide the copy even 5 s apart and with different types
        // and kinds.
        TelemetryEvent canonical = Blow(type: "A"), copy = Blow(t: 9f, type: "B", kind: "melee");
        canonical.canonical_event_id = copy.canonical_event_id = "dmg-7";
        Assert.False(Drawn(canonical, copy));
        // Only killing blows are deduplicated; a plain hit with identical data is still drawn.
        TelemetryEvent plain = Blow();
        plain.is_killing_blow = false;
        Assert.True(Drawn(Blow(), plain));
        // The first occurrence at index 0 is always drawn, whatever copies follow it.
        Assert.True(DeathVizHitPolicy.ShouldRenderDamageEvent(new RunTelemetry { events = new List<TelemetryEvent> { Blow(), Blow() } }, Blow(), 0));
        // Null telemetry with a non-damage event gives false.
        Assert.False(DeathVizHitPolicy.ShouldRenderDamageEvent(null, new TelemetryEvent { type = "death" }, 0));
    }

    [Fact]
    public void HitFiltersKeepKillingBlowsAndTheKillersHits()
    {
        // The killer id is "42". Attacker ids are compared after trimming, so " 42" belongs to the
        // killer.
        RunTelemetry telemetry = new RunTelemetry { death = new DeathSnapshot { killer = new KillerInfo { id = "42" } } };
        TelemetryEvent killing = new TelemetryEvent { type = "damage_taken", is_killing_blow = true, attacker_id = "9" };
        TelemetryEvent fromKiller = new TelemetryEvent { type = "damage_taken", attacker_id = " 42" };
        TelemetryEvent other = new TelemetryEvent { type = "damage_taken", attacker_id = "9" };
        bool Shows(TelemetryEvent e, DeathVizHitFilterMode mode) => DeathVizHitPolicy.ShouldShowDamageEventForHitFilter(telemetry, e, mode);

        // Relevant keeps killing blows and the killer's other hits, and drops hits by anyone else.
        Assert.Equal(new[] { true, true, false }, new[] { killing, fromKiller, other }.Select(e => Shows(e, DeathVizHitFilterMode.Relevant)));
        // KillingOnly keeps the killing blow alone, even from a different attacker than the
        // recorded killer.
        Assert.Equal(new[] { true, false, false }, new[] { killing, fromKiller, other }.Select(e => Shows(e, DeathVizHitFilterMode.KillingOnly)));
        Assert.True(Shows(other, DeathVizHitFilterMode.All));
        // Non-damage events are never shown, even in All and even when flagged as killing.
        Assert.False(Shows(new TelemetryEvent { type = "death", is_killing_blow = true }, DeathVizHitFilterMode.All));
    }

    [Fact]
    public void RegistryAttackNamesNeedTheSameEnemyAndOneMatchingState()
    {
        // The match names an enemy both by its body token and by a short registry id, with a
        // weapon state and an empty inflictor name.
        DeathAttackRegistryMatch match = new DeathAttackRegistryMatch
        {
            found = true, display_name = "Laser Beam", enemy_type = "GOLEM_BODY_NAME", enemy_registry_id = "golem", weapon_state = "FireLaser", inflictor_name = "",
        };
        // "golem " matches through the registry id after trimming and case folding, and "
        // firelaser" matches the state the same way.
        TelemetryEvent sameState = new TelemetryEvent { attacker_type = "golem ", attacker_weapon_state = " firelaser" };
        TelemetryEvent otherState = new TelemetryEvent { attacker_type = "GOLEM_BODY_NAME", attacker_weapon_state = "Punch" };
        TelemetryEvent otherEnemy = new TelemetryEvent { attacker_type = "LEMURIAN_BODY_NAME", attacker_weapon_state = "FireLaser" };

        Assert.Equal("Laser Beam", DeathVizHitPolicy.GetAttackDisplayNameForEvent(sameState, match));
        // A different state from the same enemy gives an empty name on a non-killing hit.
        Assert.Equal("", DeathVizHitPolicy.GetAttackDisplayNameForEvent(otherState, match));
        Assert.False(DeathVizHitPolicy.EventMatchesRegistryAttack(otherEnemy, match));
        // A killing blow takes the registry name even though its state does not match.
        otherState.is_killing_blow = true;
        Assert.Equal("Laser Beam", DeathVizHitPolicy.GetAttackDisplayNameForEvent(otherState, match));
        // With found false, nothing is named, even for the killing blow.
        match.found = false;
        Assert.Equal("", DeathVizHitPolicy.GetAttackDisplayNameForEvent(otherState, match));
    }

    [Fact]
    public void TheReplayCastKeepsIdentifiedEnemiesOnceAndMovesOnlyAttackersAndLiveWatchers()
    {
        // The attacker and its corpse share id "1" to show that one entry per id survives.
        // Snapshot 6 has a projectile track. Snapshot 7 is unidentified, and the last snapshot has
        // no id.
        EnemySnapshot attacker = new EnemySnapshot { id = "1", type = "LEMURIAN_BODY_NAME", hit_count = 2, is_alive = true };
        EnemySnapshot attackerCorpse = new EnemySnapshot { id = "1", type = "LEMURIAN_BODY_NAME", is_dead = true };
        EnemySnapshot killer = new EnemySnapshot { id = "2", type = "GOLEM_BODY_NAME", is_alive = true, ever_saw_player = true };
        EnemySnapshot watcher = new EnemySnapshot { id = "3", type = "Wisp", state_summary = "Idle", is_alive = true, saw_but_did_not_attack = true };
        EnemySnapshot deadWatcher = new EnemySnapshot { id = "4", type = "BEETLE_BODY_NAME", is_dead = true, is_alive = true, ever_saw_player = true };
        EnemySnapshot passive = new EnemySnapshot { id = "5", type = "BEETLE_BODY_NAME", is_alive = true };
        EnemySnapshot projectile = new EnemySnapshot { id = "6", type = "FIREBALL_BODY_NAME" };
        EnemySnapshot unidentified = new EnemySnapshot { id = "7", type = "UNIDENTIFIED" };
        EnemySnapshot noId = new EnemySnapshot { type = "BEETLE_BODY_NAME" };
        RunTelemetry telemetry = new RunTelemetry
        {
            death = new DeathSnapshot
            {
                killer = new KillerInfo { id = "2" },
                nearby_enemies = new List<EnemySnapshot> { attacker, killer, watcher, passive, projectile, unidentified, noId },
                dead_enemies_in_replay_window = new List<EnemySnapshot> { attackerCorpse, deadWatcher },
            },
            projectile_tracks = new Dictionary<string, ProjectileTrack> { ["6"] = new ProjectileTrack() },
        };

        // Nearby enemies come first in their own order, minus the one with no id. Dead enemies
        // whose ids are not already present are appended after them, so the corpse of "1" is
        // dropped and "4" comes last.
        List<EnemySnapshot> cast = DeathVizEnemyPolicy.GetReplayEnemySnapshots(telemetry);
        Assert.Equal(new[] { "1", "2", "3", "5", "6", "7", "4" }, cast.Select(e => e.id));
        // The live attacker instance is kept, not its corpse.
        Assert.Same(attacker, cast[0]);
        // The projectile-tracked id and the UNIDENTIFIED snapshot stay in the cast but are not
        // renderable. The dead watcher is renderable.
        Assert.Equal(new[] { true, true, true, true, false, false, true }, cast.Select(e => DeathVizEnemyPolicy.IsRenderableEnemySnapshot(telemetry, e)));
        // Movement is rebuilt only for the attacker with hits and the live saw-but-did-not-attack
        // watcher. The killer that merely saw the player and the dead watcher stay still.
        Assert.Equal(new[] { true, false, true, false, false, false, false }, cast.Select(e => DeathVizEnemyPolicy.ShouldBuildMovementReplay(telemetry, e)));
        // The dead-inclusive lookup finds ids from both lists, while the nearby lookup misses an
        // id that is only in the dead list.
        Assert.Same(attacker, DeathVizEnemyPolicy.FindEnemySnapshotIncludingDead(telemetry, "1"));
        Assert.Same(deadWatcher, DeathVizEnemyPolicy.FindEnemySnapshotIncludingDead(telemetry, "4"));
        Assert.Null(DeathVizEnemyPolicy.FindNearbyEnemySnapshot(telemetry, "4"));
        // is_dead wins over is_alive, so the label gets the bold DEAD prefix joined to the given
        // status text by a bullet.
        Assert.Equal("<b>DEAD</b> • SAW YOU", DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(deadWatcher, "SAW YOU"));
        // With neither flag set and a blank status, the whole label is a bold UNKNOWN.
        Assert.Equal("<b>UNKNOWN</b>", DeathVizEnemyPolicy.BuildStatusAwareEnemyLabel(projectile, " "));
        // A dead snapshot takes the second colour argument, even though is_alive is also set.
        Assert.Equal(Color.red, DeathVizEnemyPolicy.GetEnemyStatusColor(deadWatcher, new Color(0f, 1f, 0f), Color.red, new Color(0.5f, 0.5f, 0.5f)));
    }

    [Fact]
    public void TheKillerStandsWhereItsTrackSnapshotFlagOrKillingBlowLastPutIt()
    {
        // Death is at t 10. Track "2" is unordered and has one sample after death, so the latest
        // sample at or before 10 (t 9, at 1,0,1) must be chosen.
        RunTelemetry telemetry = new RunTelemetry { death = new DeathSnapshot { t = 10f } };
        telemetry.enemy_tracks["2"] = new List<EnemySample>
        {
            new EnemySample { t = 10.5f, pos = new[] { 9f, 9f, 9f } },
            new EnemySample { t = 9f, pos = new[] { 1f, 0f, 1f } },
            new EnemySample { t = 7f, pos = new[] { 0f, 0f, 0f } },
        };
        // Track "3" only has a sample after death, so its nearby snapshot position (3,0,3) is
        // used.
        telemetry.enemy_tracks["3"] = new List<EnemySample> { new EnemySample { t = 11f, pos = new[] { 9f, 9f, 9f } } };
        telemetry.death.nearby_enemies.Add(new EnemySnapshot { id = "3", pos = new[] { 3f, 0f, 3f } });
        // Snapshot "4" has a NaN position and cannot be used. Snapshot "5" is flagged as killer
        // and answers the empty-id lookup.
        telemetry.death.dead_enemies_in_replay_window.Add(new EnemySnapshot { id = "4", pos = new[] { float.NaN, 0f, 0f } });
        telemetry.death.dead_enemies_in_replay_window.Add(new EnemySnapshot { id = "5", is_killer = true, pos = new[] { 5f, 0f, 5f } });
        // Two killing blows carry attacker positions: one with an empty attacker id, one for id
        // "8".
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", is_killing_blow = true, has_attacker_position = true, attacker_id = "", attacker_pos = new[] { 6f, 0f, 6f } });
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", is_killing_blow = true, has_attacker_position = true, attacker_id = "8", attacker_pos = new[] { 8f, 0f, 8f } });
        Vector3? At(string killerId) => DeathVizEnemyPolicy.TryGetKillerPositionAtDeath(telemetry, killerId, out Vector3 pos) ? pos : null;

        Assert.Equal(new Vector3(1f, 0f, 1f), At("2"));
        Assert.Equal(new Vector3(3f, 0f, 3f), At("3"));
        // Because "4" has no usable position, the result comes from the killing blow with the
        // empty attacker id (6,0,6), not from the blow tied to "8".
        Assert.Equal(new Vector3(6f, 0f, 6f), At("4"));
        Assert.Equal(new Vector3(8f, 0f, 8f), At("8"));
        Assert.Equal(new Vector3(5f, 0f, 5f), At(""));
        // With the events gone, "4" has no source left and the lookup fails.
        telemetry.events.Clear();
        Assert.Null(At("4"));

        // At t 10 the only track sample for "3" (t 11) lies in the future, so the snapshot
        // position is used. At t 12 that sample is in the past and wins.
        DeathCandidate candidate = new DeathCandidate { attacker_id = "3", t = 10f };
        Assert.True(DeathVizEnemyPolicy.TryGetCandidatePosition(telemetry, candidate, out Vector3 candidatePos));
        Assert.Equal(new Vector3(3f, 0f, 3f), candidatePos);
        candidate.t = 12f;
        Assert.True(DeathVizEnemyPolicy.TryGetCandidatePosition(telemetry, candidate, out candidatePos));
        Assert.Equal(new Vector3(9f, 9f, 9f), candidatePos);
    }

    [Fact]
    public void HostileMeansAnEnemyTeamOfTheLocalPlayersTeam()
    {
        // The drone is moved to the player team and the pot to TeamIndex.None, so one body is
        // friendly and one belongs to no team.
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody monster = Game.SpawnMonster("Lemurian", Vector3.one);
        CharacterBody ally = Game.SpawnMonster("Drone", Vector3.one);
        ally.teamComponent.teamIndex = TeamIndex.Player;
        CharacterBody nobody = Game.SpawnMonster("Pot", Vector3.one);
        nobody.teamComponent.teamIndex = TeamIndex.None;
        bool[] Hostile() => new[] { monster, ally, nobody }.Select(DeathVizEnemyPolicy.IsHostileBody).ToArray();

        // With the player on its usual team only the monster is hostile. A None-team body is never
        // hostile.
        Assert.Equal(new[] { true, false, false }, Hostile());
        // Moving the player to the Monster team flips the answer, so hostility is judged against
        // the player's current team.
        player.teamComponent.teamIndex = TeamIndex.Monster;
        Assert.Equal(new[] { false, true, false }, Hostile());
        // Tick lets the destroy complete, so the body is gone and the local user's master decides
        // the team.
        Object.Destroy(player.gameObject);
        Game.Tick(1);
        LocalUserManager.GetFirstLocalUser().cachedMaster.teamIndex = TeamIndex.Monster;
        Assert.Equal(new[] { false, true, false }, Hostile());
        // A master on TeamIndex.None gives the same answers as the default player team.
        LocalUserManager.GetFirstLocalUser().cachedMaster.teamIndex = TeamIndex.None;
        Assert.Equal(new[] { true, false, false }, Hostile());
    }

    [Fact]
    public void PortraitsComeOnlyFromTheLiveBodyWithTheRecordedId()
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody golem = Game.SpawnMonster("Golem", Vector3.one);
        Texture2D golemIcon = new Texture2D(4, 4), playerIcon = new Texture2D(4, 4);
        golem.portraitIcon = golemIcon;
        player.portraitIcon = playerIcon;
        // Recorded ids are the instance ids of the body's GameObject written as strings.
        string golemId = golem.gameObject.GetInstanceID().ToString();
        RunTelemetry telemetry = new RunTelemetry { death = new DeathSnapshot { killer = new KillerInfo { id = golemId, type = "GOLEM_BODY_NAME" } } };

        Assert.Same(golemIcon, DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry));
        Assert.Same(golemIcon, DeathVizRuntimeEnemyIconResolver.ResolveFromProjectile(new ProjectileTrack { owner_id = golemId }));
        // An id that does not match any live body gives null even when the type matches, so there
        // is no fallback by type.
        Assert.Null(DeathVizRuntimeEnemyIconResolver.ResolveEnemy(golemId + "0", "GOLEM_BODY_NAME"));
        // With null telemetry the player icon still comes from the live player body.
        Assert.Same(playerIcon, DeathVizRuntimeEnemyIconResolver.ResolvePlayer(null));
        Object.Destroy(golem.gameObject);
        Object.Destroy(player.gameObject);
        // After the bodies are destroyed and a tick has passed, no icon is found, and a survivor
        // token alone does not produce one.
        Game.Tick(1);
        Assert.Null(DeathVizRuntimeEnemyIconResolver.ResolveKiller(telemetry));
        Assert.Null(DeathVizRuntimeEnemyIconResolver.ResolvePlayer(new RunTelemetry { player_survivor_token = "COMMANDO_BODY_NAME" }));
    }

    [Fact]
    public void AProjectileIsDrawnOnlyWithADamageLinkAndPathEvidence()
    {
        // Samples are spaced 0.6 apart on X, so two samples span 0.6 and three span 1.2.
        ProjectileTrack Track(bool path = true, bool killing = false, int samples = 2) => new ProjectileTrack
        {
            has_projectile_path_evidence = path, is_killing_projectile = killing,
            samples = Enumerable.Range(0, samples).Select(i => new ProjectileSample { pos = new[] { 0.6f * i, 0f, 0f } }).ToList(),
        };
        RunTelemetry telemetry = new RunTelemetry();
        // p1 has a 5-damage controller hit and a 50-damage killing projectile hit. p2 is stored as
        // "Projectile" with a capital. p3 is a melee hit.
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", inflictor_id = "p1", inflictor_has_projectile_controller = true, value = 5f });
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", inflictor_id = "p1", hit_kind = "projectile", is_killing_blow = true, value = 50f });
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", inflictor_id = "p2", hit_kind = "Projectile", value = 7f });
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", inflictor_id = "p3", hit_kind = "melee", value = 9f });
        bool Shows(string id, ProjectileTrack track, DeathVizHitFilterMode mode = DeathVizHitFilterMode.All) => DeathVizProjectileFilter.ShouldShow(telemetry, id, track, mode);

        // For p1 the linked event is the 50-damage killing projectile hit, not the earlier
        // 5-damage one.
        Assert.True(DeathVizProjectileFilter.TryGetLinkedDamageEvent(telemetry, "p1", out TelemetryEvent linked));
        Assert.Equal(50f, linked.value);
        // A melee hit does not count as a projectile link, and inflictor ids are compared
        // case-sensitively, so "P2" finds nothing.
        Assert.False(DeathVizProjectileFilter.HasLinkedDamageEvent(telemetry, "p3"));
        Assert.False(DeathVizProjectileFilter.HasLinkedDamageEvent(telemetry, "P2"));

        // p2, linked by its capitalized projectile kind, is shown in All even with the
        // path-evidence flag off.
        Assert.True(Shows("p2", Track(path: false)));
        // An unlinked id or a melee-linked id is never shown.
        Assert.False(Shows("p3", Track()));
        Assert.False(Shows("p4", Track()));
        // KillingOnly shows p1 through its killing link, hides p2, and shows p2 again once its
        // track is flagged as killing.
        Assert.True(Shows("p1", Track(), DeathVizHitFilterMode.KillingOnly));
        Assert.False(Shows("p2", Track(), DeathVizHitFilterMode.KillingOnly));
        Assert.True(Shows("p2", Track(killing: true), DeathVizHitFilterMode.KillingOnly));
        Assert.True(Shows("p2", Track(), DeathVizHitFilterMode.Relevant));
        // With no samples, p2 is hidden in All, but p1 is still shown in KillingOnly because of
        // its killing link.
        Assert.False(Shows("p2", Track(samples: 0)));
        Assert.True(Shows("p1", Track(samples: 0), DeathVizHitFilterMode.KillingOnly));

        // Two samples 0.6 apart are not a visible path; three reaching 1.2 are.
        Assert.False(DeathVizProjectileFilter.HasVisiblePath(Track(samples: 2)));
        Assert.True(DeathVizProjectileFilter.HasVisiblePath(Track(samples: 3)));
    }

    [Fact]
    public void OnlyAFlaggedTrackWithPathInAProjectileDeathDrawsAsTheKillingProjectile()
    {
        // The killing track is flagged, has path evidence and hit the player. The other track only
        // hit the player.
        ProjectileTrack killing = new ProjectileTrack { is_killing_projectile = true, has_projectile_path_evidence = true, hit_player = true };
        ProjectileTrack hit = new ProjectileTrack { hit_player = true };
        RunTelemetry meleeDeath = new RunTelemetry { death = new DeathSnapshot { killing_blow_hit_kind = "melee" } };
        RunTelemetry projectileDeath = new RunTelemetry { death = new DeathSnapshot { killing_blow_hit_kind = "melee", killing_blow_inflictor_has_projectile_controller = true } };

        // In a melee death the killing track is drawn at the narrower hit width, 0.0171.
        Assert.Equal(0.0171f, DeathVizProjectileVisualPolicy.Get3DStaticPathWidth(killing, meleeDeath));
        // When the killing blow's inflictor had a controller, the flagged track gets the widest
        // width, 0.0208. It also gets 0.0208 when no telemetry is given.
        Assert.Equal(0.0208f, DeathVizProjectileVisualPolicy.Get3DStaticPathWidth(killing, projectileDeath));
        Assert.Equal(0.0208f, DeathVizProjectileVisualPolicy.Get3DStaticPathWidth(killing));
        // A track that hit the player but is not flagged gets 0.0171, and an ordinary track gets
        // 0.012.
        Assert.Equal(0.0171f, DeathVizProjectileVisualPolicy.Get3DStaticPathWidth(hit, projectileDeath));
        Assert.Equal(0.012f, DeathVizProjectileVisualPolicy.Get3DStaticPathWidth(new ProjectileTrack(), projectileDeath));
        // In a melee death the given colour is returned as it is; in a projectile death the
        // killing track gets a different colour.
        Assert.Equal(new Color(0f, 0f, 1f), DeathVizProjectileLethalityPolicy.GetProjectilePathColor(meleeDeath, killing, new Color(0f, 0f, 1f)));
        Assert.NotEqual(new Color(0f, 0f, 1f), DeathVizProjectileLethalityPolicy.GetProjectilePathColor(projectileDeath, killing, new Color(0f, 0f, 1f)));
    }

    [Fact]
    public void PresetsSetTheLayersAndFixedSettingsStayFixed()
    {
        DeathVizLayerSettings settings = new DeathVizLayerSettings();
        // The Minimal preset also sets the label density to Minimal.
        settings.ApplyPreset(DeathVizLayerPreset.Minimal);
        Assert.Equal(DeathVizLabelDensityMode.Minimal, settings.LabelDensity);
        // A layer name the settings do not know ("SomeNewLayer") counts as visible.
        Assert.All(new[] { "PlayerDeathLocation", "Killer", "ProjectileSpawn", "ProjectilePath", "AttackEventReplay", "MeleeHits", "UnknownHits", "SomeNewLayer" }, k => Assert.True(settings.IsVisible(k), k));
        Assert.All(new[] { "PlayerPath", "killer_start", "Attackers", "attacker_replay_paths", "SawButDidNotAttack", "PassiveEnemies", "EnemyStatusMarkers", "DeathCandidates" }, k => Assert.False(settings.IsVisible(k), k));
        // Labels follow the layer's visibility: a melee hit label is drawn, while the death point
        // label on the hidden player path is not.
        Assert.True(settings.ShouldDrawLabel("MeleeHits", "MELEE HIT"));
        Assert.False(settings.ShouldDrawLabel("PlayerPath", "DEATH POINT"));

        // Custom keeps toggles set by hand, such as showing passive enemies, and keeps the Minimal
        // hiding of the player path.
        settings.ShowPassiveEnemies = true;
        settings.ApplyPreset(DeathVizLayerPreset.Custom);
        Assert.True(settings.IsVisible("PassiveEnemies") && !settings.IsVisible("PlayerPath"));
        // The copy keeps the preset, the density and each layer's visibility.
        DeathVizLayerSettings copy = settings.CreateCopy();
        Assert.Equal(DeathVizLayerPreset.Custom, copy.ActivePreset);
        Assert.Equal(DeathVizLabelDensityMode.Minimal, copy.LabelDensity);
        Assert.True(copy.IsVisible("PassiveEnemies") && !copy.IsVisible("PlayerPath"));

        // The defaults restore FullAnalysis with labels off. The replay paths and killer start are
        // shown, while the older movement-path keys stay hidden.
        settings.ResetDefaults();
        Assert.Equal(DeathVizLayerPreset.FullAnalysis, settings.ActivePreset);
        Assert.False(settings.ShowLabels);
        Assert.True(settings.IsVisible("attacker_replay_paths") && settings.IsVisible("killer_start"));
        Assert.False(settings.IsVisible("AttackerMovementPaths") || settings.IsVisible("SawOnlyMovementPaths") || settings.IsVisible("saw_only_replay_paths"));
        // The hit filter setter is ignored; the value stays All.
        settings.HitFilter = DeathVizHitFilterMode.KillingOnly;
        Assert.Equal(DeathVizHitFilterMode.All, settings.HitFilter);

        settings.ShowDeadEnemyMarkers = false;
        // With dead markers off, a snapshot marked dead loses its marker even if it is also marked
        // alive. Alive snapshots and snapshots without flags keep theirs.
        Assert.Equal(new[] { false, true, true }, new[] { new EnemySnapshot { is_dead = true, is_alive = true }, new EnemySnapshot { is_alive = true }, new EnemySnapshot() }.Select(settings.ShouldShowEnemyLifeStatusMarker));
        // Turning labels on gives Minimal density.
        settings.ShowLabels = true;
        Assert.Equal(DeathVizLabelDensityMode.Minimal, settings.LabelDensity);
    }

    [Fact]
    public void DotTicksGroupByChainOrSourceAndCountOnlyThoseUpToTheCursor()
    {
        RunTelemetry telemetry = new RunTelemetry();
        // Each tick is attributed to a Lemurian burning with "Burn", and the chain id and kind can
        // be set per tick.
        TelemetryEvent Tick(float t, float value, string attacker, string chain = "", string kind = "dot") =>
            new TelemetryEvent { type = "damage_taken", t = t, value = value, attacker_id = attacker, attacker_type = "LEMURIAN_BODY_NAME", dot_chain_id = chain, hit_kind = kind, inflictor_name = "Burn", dot_source_attack_name = "Burn" };
        // Indices 0 and 1 come from attacker 1 without a chain. Indices 2 and 3 come from
        // different attackers but share a chain id that differs only in case, and index 2 has -3
        // damage. Index 4 is melee. Indices 5 and 6 have no attacker.
        telemetry.events.AddRange(new[]
        {
            Tick(2f, 4f, "1"), Tick(1f, 5f, "1"), Tick(1.5f, -3f, "2", "Chain-A"), Tick(3f, 6f, "3", "chain-a"), Tick(2.5f, 7f, "1", kind: "melee"),
            new TelemetryEvent { type = "damage_taken", t = 4f, value = 1f, hit_kind = "dot" }, new TelemetryEvent { type = "damage_taken", t = 4f, value = 1f, hit_kind = "dot" },
        });

        // The predicate drops index 6, and the kind resolver returns the stored kind, which keeps
        // the melee event out.
        Dictionary<int, DeathVizDotReplayGroup> groups = DeathVizDotReplayPolicy.BuildGroupLookup(telemetry, null, (e, i) => i != 6, e => e.hit_kind);
        // Result: 0, 1, 2, 3 and 5; the melee tick and the excluded tick are missing.
        Assert.Equal(new[] { 0, 1, 2, 3, 5 }, groups.Keys.OrderBy(i => i));
        // Without a chain, ticks group by source. With a chain, they group by chain id,
        // case-insensitively, across attackers.
        Assert.Same(groups[0], groups[1]);
        Assert.Same(groups[2], groups[3]);
        Assert.NotSame(groups[0], groups[2]);
        // Ticks are sorted by time: index 1 (t 1) comes before index 0 (t 2), so index 0 is stack
        // position 1.
        Assert.Equal(new[] { 1, 0 }, groups[0].ticks.Select(t => t.eventIndex));
        Assert.Equal(1, groups[0].GetStackIndex(0));

        // A cursor at 0.5 is before the first tick, so there is nothing to summarize.
        Assert.Null(groups[0].GetVisibleSummary(0.5f, out int count, out float total));
        // At 2.0005 the tick at 2 is counted, so both ticks are visible: count 2, total 5 + 4 = 9.
        // The summary event is the latest visible tick.
        Assert.Same(telemetry.events[0], groups[0].GetVisibleSummary(2.0005f, out count, out total).evt);
        Assert.Equal((2, 9f), (count, total));
        // In the chain group the -3 tick adds nothing, so two ticks total 6.
        groups[2].GetVisibleSummary(5f, out count, out total);
        Assert.Equal((2, 6f), (count, total));
        // The label uses the cleaned enemy name and the source name, the tick count and the
        // rounded total. Before any tick it is empty.
        Assert.Equal("<b>DOT HIT:</b> Lemurian Burn • 2 ticks • 9 dmg total", DeathVizLabelFormatter.FormatDotReplayLabel(groups[0], 2f, null, null));
        Assert.Equal("", DeathVizLabelFormatter.FormatDotReplayLabel(groups[0], 0.5f, null, null));
    }
}

// The replay's texts: enemy and attack names, hit and projectile labels, the death analysis panel and which
// labels are drawn, ranked and kept out of the screen panels.
public class ReplayLabelTests : PluginTest
{
    /// <summary>
    /// Rows cover removal of the body-name suffix, a special name for the BRUISER and ROBOBALLBOSS
    /// tokens, splitting of camel case after trimming, collapsing a double underscore, and the
    /// "Enemy" fallback for a blank type.
    /// </summary>
    [Theory]
    [InlineData("LEMURIANBRUISER_BODY_NAME", "Elder Lemurian")]
    [InlineData("  BeetleGuardBODY_NAME", "Beetle Guard")]
    [InlineData("ROBOBALLBOSS_BODY_NAME", "Solus Control Unit")]
    [InlineData("MAGMA__WORM", "Magma Worm")]
    [InlineData(" ", "Enemy")]
    public void EnemyTypesBecomeDisplayNames(string type, string name)
    {
        Assert.Equal(name, DeathVizLabelFormatter.CleanEnemyType(type));
    }

    /// <summary>
    /// "(Clone)" and the word "Projectile" are removed, a repeated "Fire" is collapsed, and camel
    /// case is split. Raw values that are only generic words, weapon-state paths or body tokens
    /// clean to empty.
    /// </summary>
    [Theory]
    [InlineData("MiniMushroomFireFireball(Clone)", "Mini Mushroom Fireball")]
    [InlineData("LemurianFireballProjectile", "Lemurian Fireball")]
    [InlineData("ProjectileController", "")]
    [InlineData("Melee", "")]
    [InlineData("EntityStates.Golem.FireLaser", "")]
    [InlineData("GOLEM_BODY_NAME", "")]
    public void AttackNamesLoseDecorationAndGenericWords(string raw, string name)
    {
        Assert.Equal(name, DeathVizLabelFormatter.CleanAttackName(raw));
    }

    [Fact]
    public void HitLabelsNameTheAttackFromDotSourceThenKillingMatchThenRegistry()
    {
        // This match has no enemy or state fields, so the cases below show when a found match is
        // used on its own.
        DeathAttackRegistryMatch match = new DeathAttackRegistryMatch { found = true, display_name = "Laser Beam" };
        // Damage 12.4 shows as 12. The ClapState weapon state gives no name of its own.
        TelemetryEvent Hit(bool killing = false, string dotSource = "", string attacker = "GOLEM_BODY_NAME") => new TelemetryEvent
        {
            type = "damage_taken", is_killing_blow = killing, dot_source_attack_name = dotSource, attacker_type = attacker, value = 12.4f,
            attacker_weapon_state = "EntityStates.Golem.ClapState",
        };

        // The killing blow takes the registry name. "ranged" is labelled HITSCAN.
        Assert.Equal("<b>KILLING HITSCAN HIT:</b> Golem Laser Beam • 12 dmg", DeathVizLabelFormatter.FormatHitLabel(Hit(true), "ranged", null, match));
        // A DoT source name outranks the registry and is split into words. "burn" gives the DOT
        // label.
        Assert.Equal("<b>KILLING DOT HIT:</b> Golem Searing Slash • 12 dmg", DeathVizLabelFormatter.FormatHitLabel(Hit(true, "SearingSlash"), "burn", null, match));
        // A non-killing hit shows only the enemy, without the registry name.
        Assert.Equal("<b>MELEE HIT:</b> Golem • 12 dmg", DeathVizLabelFormatter.FormatHitLabel(Hit(), "melee", null, match));
        // A DoT source that only repeats the enemy ("Golem Body") adds nothing, and the registry
        // name does not appear either.
        Assert.Equal("<b>KILLING MELEE HIT:</b> Golem • 12 dmg", DeathVizLabelFormatter.FormatHitLabel(Hit(true, "Golem Body"), "melee", null, match));
        // The attacker text is HTML-escaped, so "<" becomes "&lt;" in the label.
        Assert.Equal("<b>UNKNOWN HIT:</b> A&lt;B • 12 dmg", DeathVizLabelFormatter.FormatHitLabel(Hit(attacker: "A<B"), "swipe", null, null));

        TelemetryEvent area = new TelemetryEvent { hit_kind = "persistent_area", value = 3f, has_persistent_area_radius = true, persistent_area_radius = 4.4f, attacker_type = "GOLEM_BODY_NAME" };
        // A persistent area hit adds a second line with the radius in metres at one decimal. A
        // radius of 0.01 omits that line.
        Assert.Equal("<b>PERSISTENT AREA HIT:</b> Golem • 3 dmg\nAREA RADIUS: 4.4m", DeathVizLabelFormatter.FormatHitLabel(area, "persistent", null, null));
        area.persistent_area_radius = 0.01f;
        Assert.DoesNotContain("AREA RADIUS", DeathVizLabelFormatter.FormatHitLabel(area, "persistent", null, null));

        // An environmental hit is named from its inflictor. "Scene.LavaPool(Clone)" becomes "Lava
        // Pool". The pattern uses "." for the separator character.
        TelemetryEvent lava = new TelemetryEvent { value = 30f, attacker_type = "Environment", inflictor_name = "Scene.LavaPool(Clone)", is_killing_blow = true };
        Assert.Matches("^<b>KILLING ENVIRONMENT HIT:</b> Lava Pool . 30 dmg$", DeathVizLabelFormatter.FormatHitLabel(lava, "fall", null, null));
        // A generic environment inflictor name reduces to "Environment".
        lava.inflictor_name = "Environment_Damage(Clone)";
        Assert.StartsWith("<b>KILLING ENVIRONMENT HIT:</b> Environment ", DeathVizLabelFormatter.FormatHitLabel(lava, "fall", null, null));
        TelemetryEvent thrown = new TelemetryEvent { inflictor_has_projectile_controller = true, has_projectile_path_evidence = true, attacker_type = "Golem", value = 0f };
        // A projectile with a path that resolves to a blast is labelled with both kinds, and
        // damage 0 is still printed.
        Assert.Equal("<b>PROJECTILE → AOE BLAST HIT:</b> Golem • 0 dmg", DeathVizLabelFormatter.FormatHitLabel(thrown, "blast", null, null));
    }

    [Fact]
    public void RoleLabelsShowTheRoleTheKillerAndTheAttackersTally()
    {
        // Damage 10.4 rounds to 10. With one hit the tally uses the singular "hit".
        EnemySnapshot lemurian = new EnemySnapshot { type = "LEMURIAN_BODY_NAME", hit_count = 1, damage_total = 10.4f };
        RegistryService registry = new RegistryService();

        // The role is trimmed and uppercased. With a registry the tier "Regular" is added after
        // the name, and null omits it.
        Assert.Equal("<b>ATTACKER:</b> Lemurian • Regular • 1 hit • 10 dmg", DeathVizLabelFormatter.FormatEnemyRoleLabel(" attacker", lemurian, registry, true));
        lemurian.hit_count = 2;
        Assert.Equal("<b>ATTACKER:</b> Lemurian • 2 hits • 10 dmg", DeathVizLabelFormatter.FormatEnemyRoleLabel("ATTACKER", lemurian, null, true));
        // Only the ATTACKER role gets the hit and damage tally. "SAW ONLY" is shown as "SAW YOU".
        Assert.Equal("<b>KILLER:</b> Lemurian", DeathVizLabelFormatter.FormatEnemyRoleLabel("killer", lemurian, null, true));
        Assert.Equal("<b>SAW YOU:</b> Lemurian", DeathVizLabelFormatter.FormatEnemyRoleLabel("SAW ONLY", lemurian, null, true));
        // "Nearby" with the last argument false is labelled UNINVOLVED.
        Assert.Equal("<b>UNINVOLVED:</b> Lemurian", DeathVizLabelFormatter.FormatEnemyRoleLabel("Nearby", lemurian, null, false));
        // A blank role and a null enemy fall back to ENEMY and Enemy.
        Assert.Equal("<b>ENEMY:</b> Enemy", DeathVizLabelFormatter.FormatEnemyRoleLabel("", null, null, true));

        RunTelemetry telemetry = new RunTelemetry { death = new DeathSnapshot { killer = new KillerInfo { type = "GOLEM_BODY_NAME" } } };
        TelemetryEvent blow = new TelemetryEvent { attacker_type = "LEMURIAN_BODY_NAME", is_killing_blow = true };
        // On a killing blow the role label names the death's killer (Golem), not the event's
        // attacker (Lemurian).
        Assert.Equal("<b>KILLER:</b> Golem • Regular", DeathVizLabelFormatter.FormatAttackReplayRoleLabel(blow, telemetry, registry));
        blow.is_killing_blow = false;
        Assert.Equal("<b>ATTACKER:</b> Lemurian", DeathVizLabelFormatter.FormatAttackReplayRoleLabel(blow, telemetry, null));
        // The tier text is capitalized: "regular" becomes "Regular".
        Assert.Equal("<b>ATTACKER:</b> Lemurian • Regular", DeathVizLabelFormatter.FormatAttackerLabel("Lemurian • regular", registry));
        // "aura" is shown as "Burn / DOT", and a negative damage of -2 is printed as 0.
        Assert.Equal("<b>KILL CANDIDATE:</b> Lemurian • Regular • Burn / DOT • 0 dmg", DeathVizLabelFormatter.FormatCandidateLabel(new DeathCandidate { attacker_type = "LEMURIAN_BODY_NAME", hit_kind = "aura", damage = -2f, is_killing_blow = true }, registry));
        // A distance of 0 is printed as unknown. In the trail tooltip the third line clamps -5
        // health to 0 HP.
        Assert.Equal("<b>RANGE:</b> unknown", DeathVizLabelFormatter.FormatKillerDistanceLabel(0f));
        Assert.Equal("<b>HEALTH:</b> 0 HP", DeathVizLabelFormatter.FormatPlayerReplayTrailTooltip(null, -5f).Split('\n')[2]);
    }

    [Fact]
    public void ProjectileLabelsNameTheOwnerFromSnapshotsTracksOrTheLinkedHit()
    {
        // The killer is id 9. The death's hit kind is projectile, which allows the killer's
        // flagged track to count as the killing projectile.
        RunTelemetry telemetry = new RunTelemetry { death = new DeathSnapshot { killer = new KillerInfo { id = "9", type = "GOLEM_BODY_NAME" }, killing_blow_hit_kind = "projectile" } };
        telemetry.death.nearby_enemies.Add(new EnemySnapshot { id = "1", type = "LEMURIAN_BODY_NAME" });
        ProjectileTrack fromNearby = new ProjectileTrack { owner_id = "1" };
        ProjectileTrack fromKiller = new ProjectileTrack { owner_id = "9", is_killing_projectile = true, has_projectile_path_evidence = true };
        ProjectileTrack monsterOwned = new ProjectileTrack { owner_id = "5", owner_type = "WISP_BODY_NAME", owner_is_monster = true };
        ProjectileTrack linked = new ProjectileTrack { owner_id = "6" };
        ProjectileTrack stray = new ProjectileTrack();
        telemetry.projectile_tracks["p1"] = fromNearby;
        telemetry.projectile_tracks["p9"] = fromKiller;
        telemetry.projectile_tracks["p6"] = linked;
        telemetry.projectile_tracks["p7"] = stray;
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", inflictor_id = "p6", hit_kind = "projectile", attacker_type = "BEETLE_BODY_NAME", inflictor_name = "AcidSpit", value = 8f });

        // The owner is found among nearby snapshots, through the owner type of a monster-owned
        // track, or through the attacker of the linked hit (with the registry tier). A track with
        // none of these gets a bare header without a colon.
        Assert.Equal("<b>PROJECTILE SPAWN:</b> Lemurian", DeathVizLabelFormatter.FormatProjectileSpawnLabel(fromNearby, telemetry, null));
        Assert.Equal("<b>PROJECTILE SPAWN:</b> Wisp", DeathVizLabelFormatter.FormatProjectileSpawnLabel(monsterOwned, telemetry, null));
        Assert.Equal("<b>PROJECTILE SPAWN:</b> Beetle • Regular", DeathVizLabelFormatter.FormatProjectileSpawnLabel(linked, telemetry, new RegistryService()));
        Assert.Equal("<b>PROJECTILE SPAWN</b>", DeathVizLabelFormatter.FormatProjectileSpawnLabel(stray, telemetry, null));
        // The killer's flagged track is labelled KILLING PROJECTILE without damage. A linked hit
        // shows the attacker, the split inflictor name and the damage.
        Assert.Equal("<b>KILLING PROJECTILE:</b> Golem", DeathVizLabelFormatter.FormatProjectileHitLabel(fromKiller, telemetry, null));
        Assert.Equal("<b>PROJECTILE HIT:</b> Beetle Acid Spit • 8 dmg", DeathVizLabelFormatter.FormatProjectileHitLabel(linked, telemetry, null));

        // Each tooltip starts with a header line, then the projectile label, then a role line. The
        // spawn tooltip ends with the plain role word: KILLER for the killer's track, ATTACKER
        // otherwise.
        Assert.Equal("PROJECTILE TRAIL\n<b>KILLING PROJECTILE:</b> Golem\n<b>KILLER:</b> Golem", DeathVizProjectileTextPolicy.BuildProjectilePathTooltip(fromKiller, telemetry, null, false));
        Assert.Equal("PROJECTILE END POSITION\n<b>PROJECTILE HIT:</b> Beetle Acid Spit • 8 dmg\n<b>ATTACKER:</b> Beetle", DeathVizProjectileTextPolicy.BuildProjectilePathEndTooltip(linked, telemetry, null));
        Assert.Equal("PROJECTILE REPLAY TRAIL\n<b>PROJECTILE SPAWN:</b> Lemurian", DeathVizProjectileTextPolicy.BuildProjectileReplayTrailTooltip(fromNearby, telemetry, null));
        Assert.Equal("<b>PROJECTILE SPAWN:</b> Wisp\nATTACKER", DeathVizProjectileTextPolicy.BuildProjectileSpawnTooltip(monsterOwned, telemetry, null));
        Assert.Equal("<b>PROJECTILE SPAWN:</b> Golem\nKILLER", DeathVizProjectileTextPolicy.BuildProjectileSpawnTooltip(fromKiller, telemetry, null));
    }

    [Fact]
    public void TheDeathAnalysisReadsTheNewestAuthoritativeKillingBlow()
    {
        // The killing blow distance of -1 stands for an unknown distance.
        RunTelemetry telemetry = new RunTelemetry
        {
            death = new DeathSnapshot
            {
                killer = new KillerInfo { id = "2", type = "GOLEM_BODY_NAME" }, killing_blow_inflictor_name = "GolemLaserProjectile(Clone)", killing_blow_distance_to_player = -1f,
                nearby_enemies = new List<EnemySnapshot>
                {
                    new EnemySnapshot { id = "1", type = "LEMURIAN_BODY_NAME", is_alive = true }, new EnemySnapshot { id = "2", type = "GOLEM_BODY_NAME", is_alive = true },
                    new EnemySnapshot { id = "3", type = "UNIDENTIFIED", is_alive = true }, new EnemySnapshot { type = "WISP_BODY_NAME", is_dead = true },
                },
                dead_enemies_in_replay_window = new List<EnemySnapshot> { new EnemySnapshot { id = "1", type = "LEMURIAN_BODY_NAME" }, new EnemySnapshot { id = "4", type = "BEETLE_BODY_NAME", is_alive = true } },
            },
        };
        // The older killing blow is authoritative. The distance from its blast origin to the
        // victim at (3,0,4) is sqrt(9+16) = 5, and its radius is 6.
        telemetry.events.Add(new TelemetryEvent
        {
            type = "damage_taken", is_killing_blow = true, authoritative = true, hit_kind = "aoe_blast", attacker_id = "2", inflictor_id = "77", inflictor_has_projectile_controller = true,
            has_blast_origin = true, blast_origin = new[] { 0f, 0f, 0f }, victim_pos = new[] { 3f, 0f, 4f }, has_blast_radius = true, blast_radius = 6f, attribution_method = "projectile_owner_track",
        });
        // A newer killing blow that is not authoritative and has an inferred melee attribution.
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", is_killing_blow = true, hit_kind = "melee", attribution_method = "some_guess", attribution_inferred = true });

        DeathVizSummary summary = new DeathVizSummary();
        // The authoritative event wins over the newer one, so the fallback kind "melee" is not
        // used.
        summary.Populate(telemetry, "melee", null);
        Assert.Equal("Attack Type: Explosion / Blast", summary.attackType);
        Assert.Equal("Killer: Golem", summary.killer);
        // The inflictor is cleaned of "Projectile" and "(Clone)" and marked as an attack object.
        Assert.Equal("Inflictor: Golem Laser (attack object)", summary.inflictor);
        Assert.Equal("Killer Distance: unknown", summary.distance);
        Assert.Equal("Impact Distance: 5.0m | Radius: 6.0m", summary.impactDistance);
        // The UNIDENTIFIED snapshot, although marked alive, is not among the two alive enemies.
        Assert.Equal("Enemies: 2 Alive | 2 Dead", summary.enemyCounts);
        Assert.Equal("Likely Attack: unknown", summary.likelyAttack);
        // The attribution method is turned into readable words: "projectile_owner_track" reads
        // "projectile owner link".
        Assert.Equal("Attribution: projectile owner link", summary.attribution);

        // Without an authoritative event, the newest killing blow (melee) decides. The registry
        // adds the Regular tier, and the HitBody name is reduced to "Melee".
        telemetry.events[0].authoritative = false;
        summary.Populate(telemetry, "blast", new DeathAttackRegistryMatch { found = true, display_name = "HitBody", confidence = "HIGH ", times_observed = 3 }, new RegistryService());
        Assert.Equal("Attack Type: Melee", summary.attackType);
        Assert.Equal("Killer: Golem | Type: Regular", summary.killer);
        Assert.Equal("Likely Attack: Melee", summary.likelyAttack);
        // The confidence "HIGH " is trimmed and lowercased, and the observation count is appended.
        Assert.Equal("Registry Match: high confidence (3 observations)", summary.registryConfidence);
        // Underscores become spaces, and inferred attributions are marked.
        Assert.Equal("Attribution: some guess (inferred)", summary.attribution);

        // With no events, the fallback kind is used, attribution is unavailable and the impact
        // line is empty.
        telemetry.events.Clear();
        summary.Populate(telemetry, "projectile", null);
        Assert.Equal("Attack Type: Projectile", summary.attackType);
        Assert.Equal("Attribution: unavailable", summary.attribution);
        Assert.Equal("", summary.impactDistance);
    }

    [Fact]
    public void ADotDeathNamesTheDotTypeInsteadOfItsController()
    {
        RunTelemetry telemetry = new RunTelemetry
        {
            death = new DeathSnapshot { killer = null, killing_blow_inflictor_name = "DotController", killing_blow_dot_type = "Burn", killing_blow_dot_source_attack_name = "FireballProjectile" },
        };
        // The killing event has a DoT index and a projectile path, so the attack type shows the
        // flight before the DoT.
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", is_killing_blow = true, dot_index = 1, inflictor_has_projectile_controller = true, has_projectile_path_evidence = true });

        DeathVizSummary summary = new DeathVizSummary();
        summary.Populate(telemetry, "melee", null);
        // The DoT part is named from the death's DoT type, with the arrow between the two parts.
        Assert.Equal("Attack Type: Projectile \u2192 Burn / Damage Over Time", summary.attackType);
        Assert.Equal("Killer: unknown", summary.killer);
        // The generic DotController inflictor is replaced by the DoT type. The likely attack comes
        // from the DoT source with "Projectile" removed.
        Assert.Equal("Inflictor: Burn", summary.inflictor);
        Assert.Equal("Likely Attack: Fireball", summary.likelyAttack);

        // Clear empties the summary. Filling it from telemetry without a death leaves it empty.
        summary.Clear();
        Assert.True(summary.IsEmpty);
        summary.Populate(new RunTelemetry(), "dot", null);
        Assert.True(summary.IsEmpty);
    }

    [Fact]
    public void LabelDensityImportanceAndPriorityFollowTheLayerBeforeTheText()
    {
        // None hides every label, even the killer. Minimal draws DoT hits even with empty text but
        // hides the player path even for its death point. All draws passive enemies.
        Assert.False(DeathVizLabelPolicy.ShouldDrawForDensity(DeathVizLabelDensityMode.None, "Killer", "KILLER"));
        Assert.True(DeathVizLabelPolicy.ShouldDrawForDensity(DeathVizLabelDensityMode.Minimal, "DotHits", ""));
        Assert.False(DeathVizLabelPolicy.ShouldDrawForDensity(DeathVizLabelDensityMode.Minimal, "PlayerPath", "DEATH POINT"));
        Assert.True(DeathVizLabelPolicy.ShouldDrawForDensity(DeathVizLabelDensityMode.All, "PassiveEnemies", ""));

        // Importance comes either from the layer (a saw-only path with null text) or from the text
        // (a melee hit on the passive layer, or KILLER inside size tags). UNINVOLVED text and an
        // empty melee label are not important.
        Assert.True(DeathVizLabelPolicy.IsImportant("saw_only_replay_paths", null));
        Assert.True(DeathVizLabelPolicy.IsImportant("PassiveEnemies", "<b>MELEE HIT:</b> Beetle"));
        Assert.True(DeathVizLabelPolicy.IsImportant("Other", "<size=11>KILLER</size>"));
        Assert.False(DeathVizLabelPolicy.IsImportant("PassiveEnemies", "<b>UNINVOLVED:</b> Beetle"));
        Assert.False(DeathVizLabelPolicy.IsImportant("MeleeHits", ""));

        // A known layer sets the priority over the text: KillerPath is 930 with DEATH POINT text,
        // while an unknown layer with the same text gets 1000.
        Assert.Equal(930, DeathVizLabelPolicy.GetPriority("KillerPath", "DEATH POINT"));
        Assert.Equal(725, DeathVizLabelPolicy.GetPriority("killer_start", ""));
        Assert.Equal(850, DeathVizLabelPolicy.GetPriority("attacker_replay_paths", ""));
        Assert.Equal(675, DeathVizLabelPolicy.GetPriority("saw_only_replay_paths", ""));
        Assert.Equal(1000, DeathVizLabelPolicy.GetPriority("Other", "<b>DEATH POINT</b>"));
        // On the passive layer the text decides: a killing hit gets 925, and uninvolved gets 250.
        // An unknown layer with plain text gets 500.
        Assert.Equal(925, DeathVizLabelPolicy.GetPriority("PassiveEnemies", "<b>KILLING HIT:</b> Laser"));
        Assert.Equal(850, DeathVizLabelPolicy.GetPriority("Other", "TRAIL ATTACKER"));
        Assert.Equal(250, DeathVizLabelPolicy.GetPriority("PassiveEnemies", "<b>UNINVOLVED:</b> Beetle"));
        Assert.Equal(500, DeathVizLabelPolicy.GetPriority("Other", "Beetle"));
    }

    [Fact]
    public void HoverPicksTheHigherTierThenTheNearerThenTheMoreImportantThenTheCloser()
    {
        // The default depth of 10 is shared, so only the cases that set depth compare camera
        // closeness.
        DeathVizHoverScore Score(string layer, string text, float distance, float depth = 10f) => DeathVizLabelPolicy.BuildHoverScore(layer, text, distance, depth);
        bool Beats(DeathVizHoverScore a, DeathVizHoverScore b) => DeathVizLabelPolicy.IsBetterHoverCandidate(a, b, true);

        DeathVizHoverScore tether = Score("Killer", "KILLER TO DEATH TETHER", 0f);
        DeathVizHoverScore spawn = Score("ProjectileSpawn", "", 0.9f);
        DeathVizHoverScore hit = Score("MeleeHits", "MELEE HIT", 0.30f);
        DeathVizHoverScore killingHit = Score("MeleeHits", "<b>KILLING MELEE HIT:</b>", 0.34f);
        DeathVizHoverScore killer = Score("Killer", "KILLER: Golem", 0.1f);
        DeathVizHoverScore path = Score("PlayerPath", "PLAYER REPLAY TRAIL", 0.2f);

        // Tiers: the tether 0, the player path 1, the killer 2, hits 3, projectile spawns 4. The
        // killing hit shares the hit tier.
        Assert.Equal((0, 4, 3, 3, 2, 1), (tether.tier, spawn.tier, hit.tier, killingHit.tier, killer.tier, path.tier));
        Assert.Equal((800, 900, 1050, 925), (hit.priority, killingHit.priority, killer.priority, path.priority));
        // A higher tier wins at any distance; the spawn at 0.9 beats the hit at 0.30.
        Assert.True(Beats(spawn, hit) && Beats(hit, killer) && Beats(killer, path) && Beats(path, tether));
        // Within a tier, 0.04 farther is close enough for the more important killing hit to win,
        // and the plain hit cannot beat it back.
        Assert.True(Beats(killingHit, hit));
        Assert.False(Beats(hit, killingHit));
        // Being 0.10 nearer (0.24 against 0.34) beats importance.
        Assert.True(Beats(Score("MeleeHits", "MELEE HIT", 0.24f), killingHit));
        // With equal text and 0.01 more distance, a depth 0.02 closer wins, 0.005 closer does not,
        // and a depth of 0 does not win.
        Assert.True(Beats(Score("MeleeHits", "MELEE HIT", 0.31f, 9.98f), hit));
        Assert.False(Beats(Score("MeleeHits", "MELEE HIT", 0.31f, 9.995f), hit));
        Assert.False(Beats(Score("MeleeHits", "MELEE HIT", 0.31f, 0f), hit));
        // With the last argument false, tiers are ignored and the nearer hit beats the spawn.
        Assert.True(DeathVizLabelPolicy.IsBetterHoverCandidate(hit, spawn, false));
        // The normalized distance is capped at 1.
        Assert.Equal(1f, Score("MeleeHits", "", 3f).normalizedDistance);

        // Depth and priority overload: 9.9 against 11 wins on depth despite priority 0. At 10.5
        // against 11, priority 901 beats 900, and a tie does not win. At 10.5 against 9, being 1.5
        // farther loses even with priority 1000.
        Assert.True(DeathVizLabelPolicy.IsBetterHoverCandidate(9.9f, 0, 11f, 900));
        Assert.True(DeathVizLabelPolicy.IsBetterHoverCandidate(10.5f, 901, 11f, 900));
        Assert.False(DeathVizLabelPolicy.IsBetterHoverCandidate(10.5f, 900, 11f, 900));
        Assert.False(DeathVizLabelPolicy.IsBetterHoverCandidate(10.5f, 1000, 9f, 0));
    }

    [Fact]
    public void LabelsKeepOutOfTheHudTheBottomBarAndTheOpenPanels()
    {
        // The panel flags are static, so both are closed first and closed again in the finally
        // block, leaving later cases unaffected.
        DeathVizLabelPolicy.SetDeathAnalysisPanelVisible(false);
        DeathVizLabelPolicy.SetLegendsPanelVisible(false);
        Screen.SetResolution(800, 600, true);
        try
        {
            // At 800x600 with panels closed, the HUD rect is 470 wide and centred ((800-470)/2 =
            // 165) at y 20. The bottom bar keeps a 20 margin: 800-40 = 760 wide, and 600-20-50 =
            // 530.
            Assert.Equal(new[] { new Rect(165f, 20f, 470f, 140f), new Rect(20f, 530f, 760f, 50f) }, DeathVizLabelPolicy.BuildBlockedRects(true));
            DeathVizLabelPolicy.SetDeathAnalysisPanelVisible(true);
            DeathVizLabelPolicy.SetLegendsPanelVisible(true);
            List<Rect> open = DeathVizLabelPolicy.BuildBlockedRects(true);
            // The analysis panel sits bottom-left and the legends panel bottom-right. Both end at
            // 580 = 600-20, and the legends panel's right edge is 370+410 = 780.
            Assert.Equal(new Rect(20f, 356f, 360f, 224f), open[0]);
            Assert.Equal(new Rect(370f, 235f, 410f, 345f), open[1]);
            // With false, three rects come back instead of four.
            Assert.Equal(3, DeathVizLabelPolicy.BuildBlockedRects(false).Count);
            // At 1920x200 the first rect keeps y 20. The bar at index 3 is 845 wide and centred
            // (537.5+422.5 = 960) at 200-20-50 = 130.
            Screen.SetResolution(1920, 200, true);
            Assert.Equal(20f, DeathVizLabelPolicy.BuildBlockedRects(true)[0].y);
            Assert.Equal(new Rect(537.5f, 130f, 845f, 50f), DeathVizLabelPolicy.BuildBlockedRects(true)[3]);
        }
        finally
        {
            DeathVizLabelPolicy.SetDeathAnalysisPanelVisible(false);
            DeathVizLabelPolicy.SetLegendsPanelVisible(false);
        }
    }
}
