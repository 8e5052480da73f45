/*
 * Exercises the projectile pipeline without the plugin loop by calling the tracker and finalizer
 * straight on hand-built RunTelemetry. DiscoverActiveProjectiles opens a track the first time it
 * sees a projectile, recording owner, launch time and launch states. TrackActiveProjectiles then
 * appends samples and recomputes the nearest approach from the player samples.
 * TryApplyOwnerEvidence and MarkProjectileAsImportant tie damage events back to those tracks.
 * CleanupProjectileTracks and FinalizeForDeath prune what is kept, so each test builds just the
 * telemetry state its rule reads and asserts on the resulting tracks or events.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

// Rules of ProjectileTracker and ProjectileEvidenceFinalizer, called directly on game objects built with the stand-ins.
public class ProjectileTrackingTests : PluginTest
{
    /// <summary>
    /// Tracks are keyed by the projectile GameObject's instance id as a string, and owner ids use
    /// the same form, so every lookup and expected id goes through this one conversion.
    /// </summary>
    private static string Id(Component c) => c.gameObject.GetInstanceID().ToString();

    /// <summary>
    /// Builds a bare object carrying only a ProjectileController with its owner set; discovery
    /// finds it on its own, and its name "Fireball" is what a plain owner's tests never see as
    /// owner type.
    /// </summary>
    private static ProjectileController LaunchProjectile(GameObject owner, Vector3 position)
    {
        GameObject projectile = new GameObject("Fireball");
        projectile.transform.position = position;
        ProjectileController controller = projectile.AddComponent<ProjectileController>();
        controller.owner = owner;
        return controller;
    }

    /// <summary>
    /// Projectile sample at time t; y and z default to 0 so most tests place samples on the x axis
    /// and distances are simple differences.
    /// </summary>
    private static ProjectileSample Sample(float t, float x, float y = 0f, float z = 0f)
    {
        return new ProjectileSample { t = t, pos = new[] { x, y, z } };
    }

    /// <summary>
    /// Player samples sit on the x axis too, so a projectile at x is |x - playerX| away from the
    /// chosen player sample.
    /// </summary>
    private static PlayerSample PlayerAt(float t, float x)
    {
        return new PlayerSample { t = t, pos = new[] { x, 0f, 0f } };
    }

    /// <summary>
    /// The first three owner kinds must all resolve to the lemurian body; only the plain object has
    /// no body and falls back to its own id and name.
    /// </summary>
    [Theory]
    [InlineData("body")]
    [InlineData("master")]
    [InlineData("child")]
    [InlineData("plain")]
    public void LiveProjectilesAreTrackedWithTheirOwnerLaunchStateAndNearestApproach(string ownerKind)
    {
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(20f, 0f, 0f));
        GameObject owner = lemurian.gameObject;
        if (ownerKind == "master")
        {
            // A master owner is followed to the body set with SetBody, so the expected owner id is
            // still the lemurian's.
            CharacterMaster master = new GameObject("LemurianMaster").AddComponent<CharacterMaster>();
            master.SetBody(lemurian);
            owner = master.gameObject;
        }
        else if (ownerKind == "child")
        {
            // A child of the body's transform is resolved through its parent to the lemurian.
            owner = new GameObject("Muzzle");
            owner.transform.parent = lemurian.transform;
        }
        else if (ownerKind == "plain")
        {
            // An unrelated object with no body: owner id becomes its own instance id, owner type
            // its name, and no launch states can be read.
            owner = new GameObject("Turret");
        }
        var telemetry = new RunTelemetry();
        // Two player samples, at t=0 (x=0) and t=1 (x=10), give each projectile sample a nearest
        // player sample by time.
        telemetry.player_samples.Add(PlayerAt(0f, 0f));
        telemetry.player_samples.Add(PlayerAt(1f, 10f));
        ProjectileController projectile = LaunchProjectile(owner, new Vector3(9.5f, 0f, 0f));
        var tracker = new ProjectileTracker();

        // First sighting at t=0.5 sets launch_t and first_seen_t, captures the owner's states
        // while the weapon machine is still Idle, and adds the first sample.
        tracker.DiscoverActiveProjectiles(telemetry, 0.5f);
        // The weapon state changes after launch; the second discovery at 0.7 must not overwrite
        // the launch states or add a sample, as the asserts on Idle and on sample times show.
        lemurian.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").SetState(new BasicMeleeAttack());
        tracker.DiscoverActiveProjectiles(telemetry, 0.7f);
        // Moving the projectile to x=9 before tracking at t=1 gives a sample 1 from the player
        // sample at x=10.
        projectile.transform.position = new Vector3(9f, 0f, 0f);
        tracker.TrackActiveProjectiles(telemetry, lemurian, 1f);

        ProjectileTrack track = telemetry.projectile_tracks[Id(projectile)];
        bool hasBody = ownerKind != "plain";
        Assert.Equal(hasBody ? Id(lemurian) : owner.GetInstanceID().ToString(), track.owner_id);
        Assert.Equal(hasBody ? "LEMURIAN_BODY_NAME" : "Turret", track.owner_type);
        Assert.Equal(hasBody, track.owner_is_monster);
        Assert.Equal(0.5f, track.launch_t);
        Assert.Equal(hasBody ? "EntityStates.Idle" : "", track.launch_weapon_state);
        // Launch summary joins the Body, Weapon and Aim machines as "Name=State" pairs separated
        // by " | "; with no body it stays empty.
        Assert.Equal(hasBody ? "Body=EntityStates.GenericCharacterMain | Weapon=EntityStates.Idle | Aim=EntityStates.Idle" : "", track.launch_state_summary);
        Assert.Equal((0.5f, 1f), (track.first_seen_t, track.last_seen_t));
        // t=0.5 is equally near both player samples: the earlier one (x=0) is used, 9.5 away; t=1 is 1 away.
        Assert.Equal(new[] { 0.5f, 1f }, track.samples.Select(s => s.t));
        Assert.Equal(1f, track.min_distance_to_player, 4);

        // At t=17 the samples from t=0.5 and t=1 are dropped by age, and the nearest approach is
        // recomputed from the remaining sample (x=9 against the player at x=0, so 9) rather than
        // kept as the old minimum of 1.
        telemetry.player_samples.Add(PlayerAt(17f, 0f));
        tracker.TrackActiveProjectiles(telemetry, lemurian, 17f);
        Assert.Equal(new[] { 17f }, track.samples.Select(s => s.t));
        Assert.Equal(9f, track.min_distance_to_player, 4);
    }

    /// <summary>
    /// Discovery fills in owners that are missing or only partly known, but an owner already
    /// resolved on a track wins over the projectile's current live owner.
    /// </summary>
    [Fact]
    public void AResolvedOwnerIsNeverReplacedByAnotherLiveOwner()
    {
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 9f));
        ProjectileController known = LaunchProjectile(golem.gameObject, Vector3.one);
        ProjectileController unknown = LaunchProjectile(golem.gameObject, Vector3.one);
        ProjectileController sameOwner = LaunchProjectile(lemurian.gameObject, Vector3.one);
        var telemetry = new RunTelemetry();
        // Already resolved to the lemurian although the live owner is the golem; it keeps its
        // owner, and its single sample shows discovery adds none to an existing track.
        telemetry.projectile_tracks[Id(known)] = new ProjectileTrack { owner_id = Id(lemurian), owner_type = "LEMURIAN_BODY_NAME", samples = { Sample(0.1f, 1f) } };
        // An "unknown" owner counts as unresolved, so discovery replaces it with the golem and
        // marks it as a monster.
        telemetry.projectile_tracks[Id(unknown)] = new ProjectileTrack { owner_id = "unknown", owner_type = "Unknown" };
        // The owner id already matches the live owner, so only the "Unknown" type is filled in
        // from the body.
        telemetry.projectile_tracks[Id(sameOwner)] = new ProjectileTrack { owner_id = Id(lemurian), owner_type = "Unknown" };

        new ProjectileTracker().DiscoverActiveProjectiles(telemetry, 0.5f);

        ProjectileTrack knownTrack = telemetry.projectile_tracks[Id(known)];
        Assert.Equal((Id(lemurian), "LEMURIAN_BODY_NAME"), (knownTrack.owner_id, knownTrack.owner_type));
        Assert.Equal(0.1f, Assert.Single(knownTrack.samples).t);
        Assert.Equal((Id(golem), "GOLEM_BODY_NAME", true), (telemetry.projectile_tracks[Id(unknown)].owner_id, telemetry.projectile_tracks[Id(unknown)].owner_type, telemetry.projectile_tracks[Id(unknown)].owner_is_monster));
        Assert.Equal(("LEMURIAN_BODY_NAME", true), (telemetry.projectile_tracks[Id(sameOwner)].owner_type, telemetry.projectile_tracks[Id(sameOwner)].owner_is_monster));
    }

    /// <summary>
    /// A hit that carries only an inflictor id borrows attacker, kind, name and position from the
    /// projectile track and the owner's enemy track.
    /// </summary>
    [Fact]
    public void AnUnattributedProjectileHitTakesTheTracksOwnerAndTheOwnersNearestPosition()
    {
        var telemetry = new RunTelemetry();
        telemetry.projectile_tracks["77"] = new ProjectileTrack
        {
            owner_id = "42", owner_type = "LEMURIAN_BODY_NAME", projectile_name = "Fireball",
            launch_weapon_state = "EntityStates.FireFireball", launch_state_summary = "Weapon=EntityStates.FireFireball",
            samples = { Sample(1f, 10f), Sample(1.5f, 5f) },
        };
        // The hit at t=2.6 is 0.4 from the t=3 sample and 1.6 from the t=1 sample, so the owner
        // position is taken from t=3: (0, 4, 3).
        telemetry.enemy_tracks["42"] = new List<EnemySample>
        {
            new EnemySample { t = 1f, pos = new[] { 10f, 0f, 0f } },
            new EnemySample { t = 3f, pos = new[] { 0f, 4f, 3f }, body_state = "EntityStates.GenericCharacterMain" },
        };
        // No victim position is set on the event; the expected distance 5 is the length of (0, 4,
        // 3) and 4 is its y, which is what a victim at the origin gives.
        var hit = new TelemetryEvent { t = 2.6f, type = "damage_taken", inflictor_id = "77", has_victim_position = true, source = "take_damage_postfix" };
        var tracker = new ProjectileTracker();

        Assert.True(tracker.TryApplyOwnerEvidence(telemetry, hit));

        Assert.Equal(("42", "LEMURIAN_BODY_NAME", true), (hit.attacker_id, hit.attacker_type, hit.has_attacker));
        Assert.Equal(("projectile", "Fireball"), (hit.hit_kind, hit.inflictor_name));
        Assert.Equal(new[] { 0f, 4f, 3f }, hit.attacker_pos);
        Assert.Equal((5f, 4f), (hit.distance_to_player, hit.vertical_distance_to_player));
        // Launch states win over the owner's states at hit time when the owners agree.
        Assert.Equal(("", "EntityStates.FireFireball"), (hit.attacker_body_state, hit.attacker_weapon_state));
        // Two samples from x=10 to x=5 give a travel of 5, which is enough for path evidence.
        Assert.Equal((2, 5f, true), (hit.projectile_sample_count, hit.projectile_travel_distance, hit.has_projectile_path_evidence));
        Assert.Equal(("projectile_owner_track", "linked", "77"), (hit.attribution_method, hit.attribution_confidence, hit.attribution_chain_id));
        // The method name is appended to the event's existing source with "+", so the original
        // source stays readable.
        Assert.Equal("take_damage_postfix+projectile_owner_track", hit.source);
    }

    /// <summary>
    /// An event that already names a different attacker returns false and keeps its attacker, while
    /// an unattributed blast takes the track's owner.
    /// </summary>
    [Fact]
    public void AnAttributedOrBlastHitKeepsItsOwnerAndKind()
    {
        var telemetry = new RunTelemetry();
        telemetry.projectile_tracks["77"] = new ProjectileTrack { owner_id = "42", owner_type = "LEMURIAN_BODY_NAME", launch_body_state = "Launch", samples = { Sample(1f, 3f) } };
        // The track's sample count is still copied onto this event (1) even though the call
        // returns false.
        var attributed = new TelemetryEvent { inflictor_id = "77", attacker_id = "9", attacker_type = "GOLEM_BODY_NAME", hit_kind = "unknown" };
        // The blast origin is 0.5 from the only sample at x=3, so the path check fails, and the
        // hit kind comes out as unknown rather than the "projectile" set on the plain hit above.
        var blast = new TelemetryEvent { inflictor_id = "77", has_blast_origin = true, blast_origin = new[] { 3f, 0.5f, 0f } };
        var tracker = new ProjectileTracker();

        Assert.False(tracker.TryApplyOwnerEvidence(telemetry, attributed));
        Assert.True(tracker.TryApplyOwnerEvidence(telemetry, blast));

        Assert.Equal(("9", "unknown", 1), (attributed.attacker_id, attributed.hit_kind, attributed.projectile_sample_count));
        // Another owner than the launching one: the launch states are not put on the hit.
        Assert.Equal("", attributed.attacker_body_state);
        Assert.Equal(("42", "unknown", "Launch"), (blast.attacker_id, blast.hit_kind, blast.attacker_body_state));
        Assert.False(blast.has_projectile_path_evidence);
    }

    /// <summary>
    /// Path evidence holds when the samples show enough travel, or when the first sample lies far
    /// enough from the impact point, taken from the blast origin if present and otherwise from the
    /// victim position.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0f, 1.5f }, false, false, true)]   // travelled 1.5 between two samples
    [InlineData(new[] { 0f, 0.5f }, false, true, true)]    // little travel, but the victim is 3 from the first sample
    [InlineData(new[] { 3.5f }, true, true, false)]        // the blast origin (0.5 away) is preferred to the victim
    [InlineData(new[] { 0f }, false, true, true)]
    [InlineData(new[] { 0f }, false, false, false)]        // nothing to measure against
    public void PathEvidenceNeedsTravelOrAFirstSampleAwayFromTheImpact(float[] sampleXs, bool blastAt3, bool victimAt3, bool expected)
    {
        var track = new ProjectileTrack();
        // Sample times are the indices 0, 1, …; only the x positions matter to this check.
        for (int i = 0; i < sampleXs.Length; i++) track.samples.Add(Sample(i, sampleXs[i]));
        var hit = new TelemetryEvent
        {
            has_blast_origin = blastAt3, blast_origin = new[] { 3f, 0f, 0f },
            has_victim_position = victimAt3, victim_pos = new[] { blastAt3 ? 9f : 3f, 0f, 0f },
        };

        Assert.Equal(expected, ProjectileTracker.HasProjectilePathEvidence(track, hit));
    }

    /// <summary>
    /// At t=20 with the player at x=0, cleanup removes null entries and tracks left with no samples
    /// unless they hit the player.
    /// </summary>
    [Fact]
    public void CleanupDropsAgedSamplesAndIdleTracksButKeepsHitTracks()
    {
        var telemetry = new RunTelemetry();
        telemetry.player_samples.Add(PlayerAt(18f, 0f));
        // Its only sample is 19 seconds old, so it empties and, not having hit the player, is
        // removed.
        telemetry.projectile_tracks["idle"] = new ProjectileTrack { samples = { Sample(1f, 1f) } };
        // Kept because it hit the player; its samples are dropped and the nearest approach resets
        // to float.MaxValue since nothing is left to measure.
        telemetry.projectile_tracks["hit"] = new ProjectileTrack { hit_player = true, min_distance_to_player = 1f, samples = { Sample(1f, 1f) } };
        // The sample 16 seconds old goes while the one 15 seconds old stays; the minimum is then
        // recomputed: x=2 at t=5 against the player at x=0 gives 2.
        telemetry.projectile_tracks["live"] = new ProjectileTrack { samples = { Sample(4f, 1f), Sample(5f, 2f), Sample(18f, 6f) } };
        telemetry.projectile_tracks["null"] = null;

        new ProjectileTracker().CleanupProjectileTracks(telemetry, 20f);

        Assert.Equal(new[] { "hit", "live" }, telemetry.projectile_tracks.Keys.OrderBy(k => k));
        Assert.Empty(telemetry.projectile_tracks["hit"].samples);
        Assert.Equal(float.MaxValue, telemetry.projectile_tracks["hit"].min_distance_to_player);
        Assert.Equal(new[] { 5f, 18f }, telemetry.projectile_tracks["live"].samples.Select(s => s.t));
        Assert.Equal(2f, telemetry.projectile_tracks["live"].min_distance_to_player);
    }

    /// <summary>
    /// Marking creates a track for the inflictor when none exists and copies hit flags and owner
    /// from the damage event.
    /// </summary>
    [Fact]
    public void AHitMarksItsProjectileWithTheEventsOwner()
    {
        var telemetry = new RunTelemetry();
        var tracker = new ProjectileTracker();

        // An attacker id of "unknown" is stored as an empty owner id while the attacker type is
        // still copied, and the event's time becomes first_seen_t.
        tracker.MarkProjectileAsImportant(telemetry, new TelemetryEvent { inflictor_id = "5", inflictor_name = "Spit", attacker_id = "unknown", attacker_type = "BEETLE_BODY_NAME", is_killing_blow = true }, 3f);
        // The id-only overload marks the hit with no damage evidence and leaves the owner id as
        // "unknown".
        tracker.MarkProjectileAsImportant(telemetry, "6", false, 4f);

        ProjectileTrack hit = telemetry.projectile_tracks["5"];
        Assert.Equal((true, true, true, true), (hit.hit_player, hit.has_damage_evidence, hit.is_killing_projectile, hit.owner_is_monster));
        Assert.Equal(("", "BEETLE_BODY_NAME", "Spit", 3f), (hit.owner_id, hit.owner_type, hit.projectile_name, hit.first_seen_t));
        ProjectileTrack marked = telemetry.projectile_tracks["6"];
        Assert.Equal((true, false, false, "unknown"), (marked.hit_player, marked.has_damage_evidence, marked.is_killing_projectile, marked.owner_id));
    }

    /// <summary>
    /// Every hit comes from attacker 42; only the "projectile" kind sets the projectile-controller
    /// flag, so other kinds model a melee hit with the same inflictor id.
    /// </summary>
    private static TelemetryEvent ProjectileHit(float t, string inflictorId, bool killing, string hitKind = "projectile")
    {
        return new TelemetryEvent
        {
            t = t, type = "damage_taken", inflictor_id = inflictorId, inflictor_has_projectile_controller = hitKind == "projectile",
            hit_kind = hitKind, is_killing_blow = killing, attacker_id = "42", attacker_type = "LEMURIAN_BODY_NAME",
        };
    }

    [Fact]
    public void TheFinalizerKeepsOnlyLinkedTracksTrimmedToTheDeath()
    {
        // The killer's id 42 matches every event's attacker, so linked tracks take the killer's
        // type instead of the event's.
        var telemetry = new RunTelemetry { death = new DeathSnapshot { t = 10f, killer = new KillerInfo { id = "42", type = "LEMURIAN_KILLER" } } };
        telemetry.events.Add(ProjectileHit(9.5f, "linked", false));
        telemetry.events.Add(ProjectileHit(9.8f, "bare", false));
        telemetry.events.Add(ProjectileHit(9.9f, "melee", false, "melee"));
        telemetry.projectile_tracks["linked"] = new ProjectileTrack { samples = { Sample(9f, 5f), Sample(10f, 4f), Sample(11f, 3f) } };
        // No samples, but a projectile hit links it, so it survives; its seen times after the
        // death are clamped to the death time 10.
        telemetry.projectile_tracks["bare"] = new ProjectileTrack { first_seen_t = 12f, last_seen_t = 12.5f };
        // Hit the player, yet its only event is a melee hit, so it is not linked and is removed.
        telemetry.projectile_tracks["melee"] = new ProjectileTrack { hit_player = true, samples = { Sample(9f, 5f) } };
        // No event names this track at all, so the hit_player flag alone does not keep it.
        telemetry.projectile_tracks["unlinked"] = new ProjectileTrack { hit_player = true, samples = { Sample(9f, 5f) } };

        // Samples after the death are trimmed (t=11 goes), the seen times follow the kept samples,
        // and the linking event sets damage evidence and hit_player.
        ProjectileEvidenceFinalizer.FinalizeForDeath(telemetry, null);

        Assert.Equal(new[] { "bare", "linked" }, telemetry.projectile_tracks.Keys.OrderBy(k => k));
        ProjectileTrack linked = telemetry.projectile_tracks["linked"];
        Assert.Equal(new[] { 9f, 10f }, linked.samples.Select(s => s.t));
        Assert.Equal((9f, 10f), (linked.first_seen_t, linked.last_seen_t));
        Assert.Equal((true, true, false), (linked.has_damage_evidence, linked.hit_player, linked.is_killing_projectile));
        // The owner is the killer, whose type the track takes over.
        Assert.Equal(("42", "LEMURIAN_KILLER", true), (linked.owner_id, linked.owner_type, linked.owner_is_monster));
        Assert.Equal((10f, 10f), (telemetry.projectile_tracks["bare"].first_seen_t, telemetry.projectile_tracks["bare"].last_seen_t));
    }

    [Theory]
    [InlineData("projectile", "second")]
    [InlineData("melee", "")]
    public void OnlyTheProjectileOfTheLatestKillingHitIsTheKillingProjectile(string lastKillingKind, string expectedKilling)
    {
        // Every track starts marked as killing, so the finalizer has to clear the flag on all but
        // the one it picks; the two rows differ only in the kind of the 9.9 hit.
        var telemetry = new RunTelemetry { death = new DeathSnapshot { t = 10f } };
        telemetry.events.Add(ProjectileHit(9f, "first", true));
        TelemetryEvent second = ProjectileHit(9.5f, "second", false);
        // Only this event is marked authoritative.
        second.authoritative = true;
        telemetry.events.Add(second);
        telemetry.events.Add(ProjectileHit(9.9f, "melee", true, lastKillingKind));
        foreach (string id in new[] { "first", "second", "melee" })
            telemetry.projectile_tracks[id] = new ProjectileTrack { is_killing_projectile = true, samples = { Sample(9f, 1f) } };
        // Set after adding; the list holds the same object, so the finalizer sees this event as a
        // killing blow.
        second.is_killing_blow = true;

        ProjectileEvidenceFinalizer.FinalizeForDeath(telemetry, null);

        Assert.Equal(expectedKilling, string.Join(",", telemetry.projectile_tracks.Where(p => p.Value.is_killing_projectile).Select(p => p.Key)));
    }
}
