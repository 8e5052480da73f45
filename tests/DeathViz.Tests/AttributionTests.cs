/*
 * Two trackers are exercised here, either through the simulated game (StartWithPlayer, the Game
 * helpers, then the last telemetry JSON) or directly with hand-made TelemetryEvents and explicit
 * timestamps. The fields dots, ledger, sourceLess and hostiles are shared by the helpers; xUnit
 * builds a new instance for every test, so chains, streaks and cached hostiles always start empty.
 * Apply registers a DoT application in both the tracker and the ledger, and Tick then lets the
 * tracker rewrite a burn tick, so Apply must come before the Tick it should explain. In the same
 * way See fills the hostile cache that Hit's resolution reads, so a See must come before the hits
 * it should account for.
 */
using System.Linq;
using DeathViz;
using DeathViz.Tracking;
using EntityStates;
using Newtonsoft.Json.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

// Rules of DotAttributionTracker (DoT ticks tied to their application) and SourceLessDamageAttributionTracker
// (unattributed hits tied to the one nearby acting enemy).
public class AttributionTests : PluginTest
{
    /// <summary>
    /// The weapon state given to the acting candidate; the tests check that it reaches
    /// dot_source_weapon_state and attacker_weapon_state unchanged.
    /// </summary>
    private const string Bite = "EntityStates.LemurianMonster.Bite";

    /// <summary>
    /// The ledger is handed to every dots call and hostiles to every sourceLess call, so each pair
    /// has to be used together.
    /// </summary>
    private readonly DotAttributionTracker dots = new DotAttributionTracker();
    private readonly PreDamageAttributionLedger ledger = new PreDamageAttributionLedger();
    private readonly SourceLessDamageAttributionTracker sourceLess = new SourceLessDamageAttributionTracker();
    private readonly HostileContextCache hostiles = new HostileContextCache();

    /// <summary>
    /// Same form the events use for attacker_id, the GameObject instance id as a decimal string, so
    /// it can be compared with JSON strings.
    /// </summary>
    private static string Id(CharacterBody body) => body.gameObject.GetInstanceID().ToString();

    private void Apply(CharacterBody attacker, CharacterBody victim, CharacterBody localPlayer, float duration, float now)
    {
        // A null attacker gives a null attackerObject, an application whose source is not known;
        // the fallback test relies on this.
        InflictDotInfo info = new InflictDotInfo { victimObject = victim.gameObject, attackerObject = attacker != null ? attacker.gameObject : null, dotIndex = DotController.DotIndex.Burn, duration = duration };
        // The victim and the local player are passed separately, so a burn registered on another
        // body can be checked not to count as the player's.
        dots.RegisterApplication(info, localPlayer, now, null, ledger);
    }

    // A burn tick on the player as the event builder reports it, run through the DoT tracker.
    private TelemetryEvent Tick(CharacterBody player, string attackerId, float now)
    {
        // Fields match an unattributed tick as the builder reports it: type "Unknown", dot_index 1
        // and source "take_damage_postfix", so the marker the tracker appends to source can be
        // checked.
        TelemetryEvent e = new TelemetryEvent { t = now, value = 1f, attacker_id = attackerId, attacker_type = "Unknown", hit_kind = "dot", dot_index = 1, has_victim_position = true, source = "take_damage_postfix" };
        // Only the height is copied from the player; the horizontal distances asserted later come
        // from the attacker's position.
        e.victim_pos[1] = player.corePosition.y;
        dots.ApplyToDamageEvent(e, new DamageInfo { damage = 1f, dotIndex = DotController.DotIndex.Burn }, player, now, ledger);
        return e;
    }

    private static TelemetryEvent Direct(CharacterBody attacker, string weaponState)
    {
        // An already attributed direct hit (has_attacker true, dot_index -1); when observed near
        // an application, its weapon state is what the tracker should carry over to the DoT.
        return new TelemetryEvent { value = 5f, attacker_id = Id(attacker), attacker_type = attacker.baseNameToken, hit_kind = "melee", dot_index = -1, has_attacker = true, attacker_weapon_state = weaponState };
    }

    [Fact]
    public void ADotFromAProjectileIsLinkedToItsOwnerThroughEveryTick()
    {
        CharacterBody player = StartWithPlayer();
        // Extra health keeps the burn from killing the player before the finishing melee.
        player.healthComponent.health = 1000f;
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(6f, 0f, 8f));
        GameObject fireball = new GameObject("LemurianFireball");
        // The burn is inflicted by the projectile, and only its owner field points at the
        // lemurian.
        fireball.AddComponent<ProjectileController>().owner = lemurian.gameObject;
        InflictDotInfo info = new InflictDotInfo { victimObject = player.gameObject, attackerObject = fireball, dotIndex = DotController.DotIndex.Burn, duration = 1f, totalDamage = 8f };
        DotController.InflictDot(ref info);
        Game.Seconds(1.5f);
        // The 5000 damage melee is the killing blow, so the telemetry read below covers the whole
        // burn.
        Game.Melee(lemurian, player, 5000f);
        Game.Seconds(0.5f);

        // Only ticks carry a "dot" object; the melee hit has none and is left out.
        var ticks = DamageEvents(LastTelemetry()).Where(e => e["dot"] != null).ToList();
        Assert.Equal(4, ticks.Count);
        Assert.Single(ticks.Select(e => (string)e["dot"]["chain_id"]).Distinct());
        Assert.All(ticks, e =>
        {
            Assert.Equal("dot_application", (string)e["attribution_method"]);
            Assert.Equal(Id(lemurian), (string)e["attacker_id"]);
            Assert.Equal("LEMURIAN_BODY_NAME", (string)e["attacker_type"]);
            // The fireball object sits at the origin, and the lemurian at (6, 0, 8) is sqrt(36 +
            // 64) = 10 away, so 10 shows the owner's position is used.
            Assert.Equal(10f, (float)e["distance_to_player"], 3);
            Assert.StartsWith("Body=EntityStates.GenericCharacterMain", (string)e["dot"]["source_state_summary"]);
        });
    }

    [Fact]
    public void BurnTicksFromAnAttackerThatIsGoneStillNameItAsTheKiller()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        // The application is seen while the lemurian still exists; after it is destroyed, every
        // later tick has to rely on what was recorded at application time.
        Game.Dot(lemurian, player, DotController.DotIndex.Burn, 2f, 400f);
        Object.Destroy(lemurian.gameObject);
        // 2.5 s lets the 2 s burn run out and deal its killing tick.
        Game.Seconds(2.5f);

        JObject telemetry = LastTelemetry();
        JToken killing = DamageEvents(telemetry).Single(e => (bool)e["is_killing_blow"]);
        Assert.Equal("LEMURIAN_BODY_NAME", (string)killing["attacker_type"]);
        Assert.Equal("dot_application", (string)killing["attribution_method"]);
        Assert.Equal("LEMURIAN_BODY_NAME", (string)telemetry["death"]["killer"]["type"]);
    }

    [Fact]
    public void AReappliedDotKeepsItsChainAndLongestExpiryUntilHalfASecondPastIt()
    {
        // Times are passed to the tracker explicitly instead of being taken from the running game.
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        string id = Id(lemurian);

        Apply(lemurian, player, player, 10f, 0f);
        string chain = Tick(player, id, 1f).dot_chain_id;
        // Linked chains start with "dot-", unlinked ones with "dot-fallback-".
        Assert.StartsWith("dot-", chain);

        // A shorter reapply does not cut the first expiry (10) short, and keeps the chain id.
        Apply(lemurian, player, player, 3f, 5f);
        TelemetryEvent late = Tick(player, id, 9.9f);
        Assert.Equal(chain, late.dot_chain_id);
        Assert.Equal("dot_application", late.attribution_method);
        // Application time and duration come from the latest application (t 5, 3 s), while the
        // expiry stays at the longest one, 10.
        Assert.Equal(5f, late.dot_application_t);
        Assert.Equal(3f, late.dot_application_duration);
        Assert.Equal("LEMURIAN_BODY_NAME", late.attacker_type);
        // The lemurian at (3, 0, 0) is 3 from the player at the origin.
        Assert.Equal(3f, late.distance_to_player, 3);
        // The same event linked again gets the ledger marker once.
        dots.ApplyToDamageEvent(late, new DamageInfo { damage = 1f, dotIndex = DotController.DotIndex.Burn }, player, 9.9f, ledger);
        Assert.Equal("take_damage_postfix+pre_damage_ledger:dot_application", late.source);

        // Within the half-second grace the chain lives on; past it a new chain starts.
        Apply(lemurian, player, player, 2f, 10.3f);
        Assert.Equal(chain, Tick(player, id, 12f).dot_chain_id);
        // The 10.3 application set the expiry to 12.3, and 13 is later than 12.3 + 0.5 = 12.8, so
        // this application opens a new chain.
        Apply(lemurian, player, player, 2f, 13f);
        Assert.NotEqual(chain, Tick(player, id, 13.1f).dot_chain_id);
    }

    /// <summary>
    /// Rows swap whether the direct hit comes before or after the application; a gap of 0.4 s links
    /// them and 0.6 s does not, in either order.
    /// </summary>
    [Theory]
    [InlineData(true, 0.4f, true)]
    [InlineData(false, 0.4f, true)]
    [InlineData(true, 0.6f, false)]
    [InlineData(false, 0.6f, false)]
    public void ADirectHitWithinHalfASecondOfTheApplicationNamesTheDotsSource(bool hitFirst, float gap, bool linked)
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        // A DoT tick seen before is never taken for the direct hit.
        TelemetryEvent earlierTick = Direct(lemurian, "EntityStates.Other");
        // Turning the hit into a DoT tick with a different weapon state shows that a tick is never
        // taken as the direct hit: if it were, the expected state would be "EntityStates.Other".
        earlierTick.dot_index = 1;
        dots.ObserveDamageEvent(earlierTick, player, 0f, null, ledger);

        // The gap is the same either way; only which of the two events comes first changes.
        float hitT = hitFirst ? 0f : gap;
        float applyT = hitFirst ? gap : 0f;
        if (hitFirst) dots.ObserveDamageEvent(Direct(lemurian, Bite), player, hitT, null, ledger);
        Apply(lemurian, player, player, 4f, applyT);
        if (!hitFirst) dots.ObserveDamageEvent(Direct(lemurian, Bite), player, hitT, null, ledger);

        TelemetryEvent tick = Tick(player, Id(lemurian), 1f);
        // Without a link the test expects the lemurian's "EntityStates.Idle" weapon state instead
        // of Bite.
        Assert.Equal(linked ? Bite : "EntityStates.Idle", tick.dot_source_weapon_state);
        // An attack name is filled in only when a direct hit was linked.
        Assert.Equal(linked, tick.dot_source_attack_name != "");
    }

    [Fact]
    public void UnlinkedTicksShareAFallbackChainOnlyWhileTheyKeepComing()
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 5f));

        // A burn on another body is not the player's.
        Apply(lemurian, golem, player, 5f, 0f);
        // The only application is on the golem, so the player's tick has no application to link to
        // and starts a fallback chain.
        TelemetryEvent first = Tick(player, Id(lemurian), 0f);
        Assert.StartsWith("dot-fallback-", first.dot_chain_id);
        Assert.Equal("Unknown", first.attacker_type);
        // Gaps of 1.9 s and then 1.6 s keep the fallback chain; the 2.6 s gap to 6.1 ends it.
        Assert.Equal(first.dot_chain_id, Tick(player, Id(lemurian), 1.9f).dot_chain_id);
        Assert.Equal(first.dot_chain_id, Tick(player, Id(lemurian), 3.5f).dot_chain_id);
        Assert.NotEqual(first.dot_chain_id, Tick(player, Id(lemurian), 6.1f).dot_chain_id);

        // An application with no attacker is kept locally with its own expiry (11 + 0.5), which ticks
        // do not extend.
        Apply(null, player, player, 1f, 10f);
        // An attacker id of "unknown" still finds the attacker-less application registered at 10.
        TelemetryEvent applied = Tick(player, "unknown", 10.5f);
        Assert.DoesNotContain("fallback", applied.dot_chain_id);
        Assert.Equal(1f, applied.dot_application_duration);
        // 11.4 is inside 10 + 1 + 0.5 = 11.5 and keeps the chain; 11.6 is past it and drops to a
        // fallback chain, even though the tick at 11.4 came just before.
        Assert.Equal(applied.dot_chain_id, Tick(player, "unknown", 11.4f).dot_chain_id);
        Assert.StartsWith("dot-fallback-", Tick(player, "unknown", 11.6f).dot_chain_id);
    }

    // --- source-less hits ---

    private static void SetWeaponState(CharacterBody body, EntityState state)
    {
        // Single throws unless exactly one machine is named "Weapon".
        body.GetComponents<EntityStateMachine>().Single(m => m.customName == "Weapon").SetState(state);
    }

    private void See(string id, string bodyState, string weaponState, float now, float distance = 5f, bool lineOfSight = true)
    {
        // The type is made from the id, so "lem" becomes "LEM_BODY_NAME"; the position is always
        // (1, 2, 3), while distance and line of sight come from the arguments.
        hostiles.UpdateFromPerception(id, id.ToUpperInvariant() + "_BODY_NAME", 1f, 2f, 3f, distance, lineOfSight, false, bodyState, weaponState, "", "", now);
    }

    private (TelemetryEvent evt, bool resolved) Hit(CharacterBody player, float now, uint flags = 0u, float proc = 1f)
    {
        // An unattributed hit: unknown attacker and hit kind, no DoT, plus the damage flags and
        // proc coefficient that decide which sequence the hit belongs to.
        TelemetryEvent e = new TelemetryEvent { t = now, value = 3f, attacker_id = "unknown", attacker_type = "Unknown", hit_kind = "unknown", dot_index = -1, damage_flags = flags, proc_coefficient = proc, has_victim_position = true, source = "take_damage_postfix" };
        // The result is true only on the call that resolves the chain; the event itself may still
        // have been rewritten when it is false.
        bool resolved = sourceLess.ApplyToDamageEvent(e, new DamageInfo { damage = 3f }, player, now, hostiles);
        return (e, resolved);
    }

    [Fact]
    public void RepeatedUnknownHitsNearOneAttackingEnemyAreAttributedToIt()
    {
        CharacterBody player = StartWithPlayer();
        player.healthComponent.health = 1000f;
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        // A second enemy that is never put into an attack state; the hits are still expected to go
        // to the lemurian alone.
        Game.SpawnMonster("Golem", new Vector3(0f, 0f, 8f));
        // The lemurian is at +x, so Vector3.left turns it toward the player at the origin.
        lemurian.transform.rotation = Quaternion.LookRotation(Vector3.left);
        SetWeaponState(lemurian, new BasicMeleeAttack());
        Game.Seconds(0.5f);
        for (int i = 0; i < 3; i++)
        {
            // The DamageInfo has no attacker and no inflictor, so these hits arrive with no source
            // at all.
            player.healthComponent.TakeDamage(new DamageInfo { damage = 4f, position = player.corePosition });
            Game.Tick(15);
        }
        Game.Melee(lemurian, player, 5000f);

        // Take(3) leaves out the killing melee, which has its own attacker.
        var hits = DamageEvents(LastTelemetry()).Take(3).ToList();
        Assert.All(hits, e =>
        {
            Assert.Equal(Id(lemurian), (string)e["attacker_id"]);
            Assert.Equal("state_sequence_correlation", (string)e["attribution_method"]);
            Assert.Equal("EntityStates.BasicMeleeAttack", (string)e["attacker_weapon_state"]);
        });
        Assert.Single(hits.Select(e => (string)e["attribution_chain_id"]).Distinct());
    }

    [Fact]
    public void AttributionNeedsTwoHitsInARowNamingTheSameCandidateInOneSequence()
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        See("lem", "EntityStates.GenericCharacterMain", Bite, 0f);
        // One hit naming the candidate is not enough to resolve.
        var first = Hit(player, 0.1f);
        Assert.False(first.resolved);
        Assert.Equal("unknown", first.evt.attacker_id);
        // The same event arriving again is neither counted nor resolves the chain.
        Assert.False(sourceLess.ApplyToDamageEvent(first.evt, new DamageInfo { damage = 3f }, player, 0.2f, hostiles));

        // A hit with no candidate (last seen 0.6 s ago) breaks the streak.
        var lone = Hit(player, 0.6f);
        Assert.False(lone.resolved);
        See("lem", "EntityStates.GenericCharacterMain", Bite, 0.7f);
        Assert.False(Hit(player, 0.8f).resolved);
        // A second hit in a row naming lem resolves, and the earlier events of the same sequence,
        // the lone hit included, are rewritten with it.
        var second = Hit(player, 0.9f);
        Assert.True(second.resolved);
        Assert.All(new[] { first.evt, lone.evt, second.evt }, e =>
        {
            Assert.Equal("lem", e.attacker_id);
            // A resolved source-less hit is reported as a persistent area.
            Assert.Equal("persistent_area", e.hit_kind);
            Assert.Equal(second.evt.attribution_chain_id, e.attribution_chain_id);
        });

        // A changed flag, proc coefficient or a gap over 0.75 s starts a new sequence that must confirm again.
        See("lem", "EntityStates.GenericCharacterMain", Bite, 1.0f);
        // The gap is only 0.2 s, but flags 2 differ from the earlier 0, so a new sequence starts.
        Assert.False(Hit(player, 1.1f, flags: 2u).resolved);
        // The proc coefficient changing from 1 to 0.5 starts another sequence; the next hit at 1.3
        // matches it and resolves.
        Assert.False(Hit(player, 1.2f, flags: 2u, proc: 0.5f).resolved);
        Assert.True(Hit(player, 1.3f, flags: 2u, proc: 0.5f).resolved);
        See("lem", "EntityStates.GenericCharacterMain", Bite, 2.1f);
        // 2.2 − 1.3 = 0.9 s is over 0.75 s, so even with the same flags and proc the sequence
        // starts again.
        Assert.False(Hit(player, 2.2f, flags: 2u, proc: 0.5f).resolved);
    }

    /// <summary>
    /// Every row changes one thing from the passing first row: weapon states like Idle or HurtState
    /// (even lower-case and padded) do not count as acting, 61 units is too far, 0.6 s since last
    /// seen or 1.5 s since sight is too old, and never in sight fails unless the body state is
    /// Burrow.
    /// </summary>
    [Theory]
    [InlineData("EntityStates.GenericCharacterMain", Bite, 5f, 0f, 0f, true)]
    [InlineData("EntityStates.GenericCharacterMain", "EntityStates.Idle", 5f, 0f, 0f, false)]
    [InlineData("EntityStates.GenericCharacterMain", " entitystates.lemurianmonster.idle ", 5f, 0f, 0f, false)]
    [InlineData("EntityStates.GenericCharacterMain", "EntityStates.HurtState", 5f, 0f, 0f, false)]
    [InlineData("EntityStates.GenericCharacterMain", Bite, 61f, 0f, 0f, false)]
    [InlineData("EntityStates.GenericCharacterMain", Bite, 5f, 0f, 0.6f, false)]
    [InlineData("EntityStates.GenericCharacterMain", Bite, 5f, 1.5f, 0f, false)]
    [InlineData("EntityStates.GenericCharacterMain", Bite, 5f, -1f, 0f, false)]
    [InlineData("EntityStates.Beetle.Burrow", "EntityStates.Idle", 5f, -1f, 0f, true)]
    public void OnlyARecentNearbyActingEnemyIsACandidate(string bodyState, string weaponState, float distance, float inSightAgo, float seenAgo, bool resolves)
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        // inSightAgo: when it last had line of sight (-1 never); the hits come at 10 s.
        if (inSightAgo > 0f) See("lem", bodyState, weaponState, 10f - inSightAgo, distance, true);
        See("lem", bodyState, weaponState, 10f - seenAgo, distance, inSightAgo == 0f);
        // The first hit only starts the streak; the second one decides.
        Hit(player, 10f);
        Assert.Equal(resolves, Hit(player, 10.05f).resolved);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TwoPossibleSourcesLeaveTheHitsUnattributed(bool bothInSight)
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        // Both acting in sight, or one acting in sight and the other out of sight in an acting body state.
        See("lem", "EntityStates.GenericCharacterMain", Bite, 0f);
        // In the second case the beetle is out of sight but in Burrow, which still counts as
        // acting, so there are two candidates again.
        See("beetle", bothInSight ? "EntityStates.GenericCharacterMain" : "EntityStates.Beetle.Burrow", Bite, 0f, lineOfSight: bothInSight);
        Hit(player, 0.1f);
        var second = Hit(player, 0.2f);
        Assert.False(second.resolved);
        Assert.Equal("unknown", second.evt.attacker_id);
    }

    [Fact]
    public void ResolvedChainsKeepOnlyStatesSharedByEveryHitAndOutliveTheirSource()
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        See("lem", "EntityStates.GenericCharacterMain", Bite, 0f);
        var first = Hit(player, 0.1f);
        // The victim is now at x 1, z 3, right below the (1, 2, 3) position See gives, so both
        // distances below come out as the 2 units of height.
        first.evt.victim_pos[0] = 1f;
        first.evt.victim_pos[2] = 3f;
        // The weapon state changes between the two hits, so the chain keeps no weapon state and
        // only the shared body state.
        See("lem", "EntityStates.GenericCharacterMain", "EntityStates.LemurianMonster.FireFireball", 0.15f);
        Assert.True(Hit(player, 0.2f).resolved);
        Assert.Equal("EntityStates.GenericCharacterMain", first.evt.attacker_body_state);
        Assert.Equal("", first.evt.attacker_weapon_state);
        Assert.Equal("Body=EntityStates.GenericCharacterMain", first.evt.attacker_state_summary);
        Assert.Equal(2f, first.evt.distance_to_player, 3);
        Assert.Equal(2f, first.evt.vertical_distance_to_player, 3);

        // Once the source has left the cache, later hits of the chain still name it.
        hostiles.Reset();
        // 0.4 s after the last hit, same flags and proc, so the hit joins the resolved chain with
        // no candidate in the cache.
        var later = Hit(player, 0.6f);
        Assert.True(later.resolved);
        Assert.Equal("lem", later.evt.attacker_id);
        Assert.Equal(first.evt.attribution_chain_id, later.evt.attribution_chain_id);
        Assert.Equal("state_sequence_correlation", later.evt.source.Split('+').Last());
        // The first event was rewritten again when later hits joined, yet carries the marker only
        // once.
        Assert.Single(first.evt.source.Split('+'), s => s == "state_sequence_correlation");
    }

    [Theory]
    [InlineData("has_attacker")]
    [InlineData("has_inflictor")]
    [InlineData("is_environmental")]
    [InlineData("dot")]
    [InlineData("hit_kind")]
    [InlineData("zero")]
    [InlineData("rejected")]
    public void HitsWithAnySourceOrNoCostAreNotSourceLess(string which)
    {
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        See("lem", "EntityStates.GenericCharacterMain", Bite, 0f);
        Hit(player, 0.1f);
        // Each row sets one field that gives the hit a source, a DoT or no cost; everything else
        // matches the earlier hit.
        TelemetryEvent e = new TelemetryEvent { t = 0.2f, value = which == "zero" ? 0f : 3f, attacker_id = "unknown", hit_kind = which == "hit_kind" ? "melee" : "unknown", dot_index = which == "dot" ? 1 : -1, has_attacker = which == "has_attacker", has_inflictor = which == "has_inflictor", is_environmental = which == "is_environmental", proc_coefficient = 1f };
        // Even right after a priming hit near an acting candidate, such an event never resolves or
        // gets rewritten.
        Assert.False(sourceLess.ApplyToDamageEvent(e, new DamageInfo { damage = 3f, rejected = which == "rejected" }, player, 0.2f, hostiles));
        Assert.Equal("unknown", e.attacker_id);
    }
}
