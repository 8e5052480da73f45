/*
 * Most tests here build bare GameObjects with Body and call the classifier, the event builder or a
 * cache directly, then compare fields of the TelemetryEvent that comes back; a few run the
 * simulated game and read the recorded JSON instead. The classifier supplies the hit kind, DoT
 * type and unknown signature, and the builder resolves the attacker before filling in distances,
 * states and attribution fields. BlastEvidenceCache is static, so both classes clear it in their
 * constructors; without that, blasts recorded in one test could link hits in another. The blast
 * tests record blasts with Fire, advance time with EngineLoop.Tick, then ask the cache whether one
 * of them explains a hit on the player.
 */
using System.Linq;
using DeathViz;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

// Rules of the damage pipeline: classification order, attacker resolution, environment and area evidence,
// the hit's identity, and the per-session caches that attribution rests on.
public class DamageEventTests : PluginTest
{
    // Components the area rule recognises by type name only.
    public class ProjectileDotZone : MonoBehaviour { }
    public class HitBox : MonoBehaviour { }

    private readonly DamageClassifier classifier = new DamageClassifier();
    private readonly DamageEventBuilder builder = new DamageEventBuilder();

    /// <summary>
    /// xUnit creates this class anew for every test, so the static blast cache is emptied before
    /// each one.
    /// </summary>
    public DamageEventTests()
    {
        BlastEvidenceCache.Clear();
    }

    /// <summary>
    /// A body with Body, Weapon and Aim machines in that order, so GetComponents index 1 is Weapon;
    /// "LemurianBody" gets the token "LEMURIAN_BODY_NAME".
    /// </summary>
    internal static CharacterBody Body(string objectName, Vector3 position, TeamIndex team = TeamIndex.Monster)
    {
        GameObject go = new GameObject(objectName);
        go.transform.position = position;
        go.AddComponent<TeamComponent>().teamIndex = team;
        go.AddComponent<HealthComponent>();
        foreach (string machine in new[] { "Body", "Weapon", "Aim" })
        {
            EntityStateMachine stateMachine = go.AddComponent<EntityStateMachine>();
            stateMachine.customName = machine;
            stateMachine.SetState(machine == "Body" ? new GenericCharacterMain() : new Idle());
        }
        CharacterBody body = go.AddComponent<CharacterBody>();
        body.baseNameToken = objectName.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
        return body;
    }

    // extra: "projectile" (inflictor has a controller), "melee" (attacker in a melee state), "lowproc", or a
    // state text handed to the classifier.
    [Theory]
    [InlineData("LemurianBody", "FireballBomb", 2f, 0f, "projectile", "projectile")]
    [InlineData(null, "BurningBlastNova", 2f, 0f, "", "dot")]
    [InlineData(null, "BlastWave", 2f, 0f, "", "aoe_blast")]
    [InlineData(null, "GroundLaser", 2f, 0f, "", "aoe_ground")]
    [InlineData(null, "LaserBeam", 2f, 0f, "", "beam_or_cone")]
    [InlineData("VagrantBody", "self", 3f, 0f, "EntityStates.Vagrant.ChargeMegaNova", "aoe_blast")]
    [InlineData("GolemBody", "self", 10f, 0f, "", "beam_or_cone")]
    [InlineData("GolemBody", "self", 4f, 0f, "", "melee")]
    [InlineData("TitanBody", "self", 30f, 0f, "lowproc", "beam_or_cone")]
    [InlineData("BeetleGuardBody", "self", 7f, 0f, "", "aoe_ground")]
    [InlineData("BeetleGuardBody", "Sunder", 20f, 0f, "", "projectile")]
    [InlineData("LemurianBody", "self", 30f, 0f, "melee", "melee")]
    [InlineData("LemurianBody", "Rock", 5.5f, 3.5f, "", "melee")]
    [InlineData("LemurianBody", "Rock", 5.6f, 0f, "", "unknown")]
    [InlineData("LemurianBody", "self", 5f, 4f, "", "unknown")]
    [InlineData(null, "LavaTrap", 2f, 0f, "", "environment")]
    [InlineData(null, "Rock", 2f, 0f, "", "unknown")]
    public void TheFirstMatchingClassificationRuleWins(string attackerName, string inflictorName, float distance, float height, string extra, string expected)
    {
        CharacterBody attacker = attackerName != null ? Body(attackerName, new Vector3(0f, height, 0f)) : null;
        // Index 1 is the Weapon machine, given the order Body creates them in.
        if (extra == "melee") attacker.GetComponents<EntityStateMachine>()[1].SetState(new BasicMeleeAttack());
        GameObject inflictor = inflictorName == "self" ? attacker.gameObject : new GameObject(inflictorName);
        if (extra == "projectile") inflictor.AddComponent<ProjectileController>();
        var info = new DamageInfo { attacker = attacker != null ? attacker.gameObject : null, inflictor = inflictor, damage = 5f, procCoefficient = extra == "lowproc" ? 0.1f : 1f };
        // Only extra values that are state text reach the classifier as a state; the three flag
        // words are handled above.
        string state = extra == "projectile" || extra == "melee" || extra == "lowproc" ? "" : extra;

        Assert.Equal(expected, classifier.ClassifyHitKind(attacker, info, distance, extra == "projectile", "", state, "", ""));
    }

    [Fact]
    public void DamageFlagsDecideBeforeAnyAttackerAndNameTheDot()
    {
        // The fall flag decides even though the DoT flag and a burn index are also set.
        var fallWithDot = new DamageInfo { damageType = DamageType.FallDamage | DamageType.DoT, dotIndex = DotController.DotIndex.Burn };
        Assert.Equal("fall_damage", classifier.ClassifyHitKind(null, fallWithDot, -1f, false));
        Assert.Equal("dot", classifier.ClassifyHitKind(null, new DamageInfo { dotIndex = DotController.DotIndex.Poison }, -1f, false));
        Assert.Equal("unknown", classifier.ClassifyHitKind(null, new DamageInfo(), -1f, false));

        // The Collapse index wins over "Bleed" in the inflictor's name; without an index,
        // "BurningBleedTrail" gives Bleed, not Burn.
        Assert.Equal("Collapse", classifier.ResolveDotType(new DamageInfo { dotIndex = DotController.DotIndex.Collapse, inflictor = new GameObject("BleedSpike") }, "", "", "", ""));
        Assert.Equal("Bleed", classifier.ResolveDotType(new DamageInfo { inflictor = new GameObject("BurningBleedTrail") }, "", "", "", ""));
        // With neither index nor inflictor, the attacker's state text alone gives Poison.
        Assert.Equal("Poison", classifier.ResolveDotType(new DamageInfo(), "", "EntityStates.Croco.VenomSpit", "", ""));
        Assert.Equal("", classifier.ResolveDotType(new DamageInfo { inflictor = new GameObject("Rock") }, "", "", "", ""));
    }

    [Fact]
    public void UnknownHitsGroupByDistanceAndHeightBuckets()
    {
        string Signature(float distance, float vertical) => classifier.BuildUnknownSignature(new TelemetryEvent { attacker_type = "X", distance_to_player = distance, vertical_distance_to_player = vertical });

        // 6 and 10 fall in one distance bucket and 3 and −6 in one height bucket, while 5 and 5.1
        // fall on opposite sides of a distance boundary.
        Assert.Equal(Signature(6f, 3f), Signature(10f, -6f));
        Assert.NotEqual(Signature(5f, 0f), Signature(5.1f, 0f));
        // At a distance of 20, heights 0 and 2.1 land in different buckets.
        Assert.NotEqual(Signature(20f, 0f), Signature(20f, 2.1f));
        // −1 means no known distance and gets its own "unknown_dist" part, apart from 0.
        Assert.NotEqual(Signature(0f, 0f), Signature(-1f, 0f));
        Assert.Contains("|unknown_dist|", Signature(-1f, 0f));
    }

    [Fact]
    public void TheAttackerIsResolvedFromMasterOrProjectileOwnerElseFromWhatIsLeft()
    {
        CharacterBody victim = Body("CommandoBody", Vector3.zero, TeamIndex.Player);
        CharacterBody golem = Body("GolemBody", new Vector3(0f, 0f, 12f));
        CharacterMaster master = new GameObject("GolemMaster").AddComponent<CharacterMaster>();
        // The DamageInfo names the master, and the builder is expected to report the master's
        // body: its id, its type and its 12 unit distance.
        master.SetBody(golem);
        GameObject projectile = new GameObject("Fireball");
        projectile.transform.position = new Vector3(0f, 0f, 2f);
        projectile.AddComponent<ProjectileController>().owner = golem.gameObject;
        GameObject turret = new GameObject("Turret");
        turret.transform.position = new Vector3(3f, 0f, 0f);
        GameObject rock = new GameObject("Rock");
        rock.transform.position = new Vector3(0f, 0f, 8f);
        string golemId = golem.gameObject.GetInstanceID().ToString();

        TelemetryEvent viaMaster = builder.BuildDamageEvent(null, new DamageInfo { attacker = master.gameObject, damage = 1f }, victim, 1f, classifier);
        Assert.Equal(golemId, viaMaster.attacker_id);
        Assert.Equal("GOLEM_BODY_NAME", viaMaster.attacker_type);
        Assert.Equal(12f, viaMaster.distance_to_player);
        // The state summary lists every machine as "Name=State", joined by " | ".
        Assert.Equal("Body=EntityStates.GenericCharacterMain | Weapon=EntityStates.Idle | Aim=EntityStates.Idle", viaMaster.attacker_state_summary);

        // Only an inflictor is given; the projectile's owner becomes the attacker, and the hit is
        // a projectile because of its controller.
        TelemetryEvent viaOwner = builder.BuildDamageEvent(null, new DamageInfo { inflictor = projectile, damage = 1f }, victim, 1f, classifier);
        Assert.Equal(golemId, viaOwner.attacker_id);
        Assert.Equal("projectile", viaOwner.hit_kind);
        Assert.Equal("damage_info_attacker", viaOwner.attribution_method);

        TelemetryEvent objectOnly = builder.BuildDamageEvent(null, new DamageInfo { attacker = turret, damage = 1f }, victim, 1f, classifier);
        // An object without a body is still an attacker: its name is the type, there is no state
        // summary, and the distance is measured to it.
        Assert.Equal(new object[] { turret.GetInstanceID().ToString(), "Turret", true, "", 3f },
            new object[] { objectOnly.attacker_id, objectOnly.attacker_type, objectOnly.has_attacker, objectOnly.attacker_state_summary, objectOnly.distance_to_player });

        TelemetryEvent inflictorOnly = builder.BuildDamageEvent(null, new DamageInfo { inflictor = rock, damage = 1f }, victim, 1f, classifier);
        // An inflictor without an owner gives no attacker, yet the distance of 8 is measured to
        // the inflictor and attribution is partial.
        Assert.Equal(new object[] { "unknown", "Unknown_Attacker", 8f, "damage_info_inflictor_only", "partial" },
            new object[] { inflictorOnly.attacker_id, inflictorOnly.attacker_type, inflictorOnly.distance_to_player, inflictorOnly.attribution_method, inflictorOnly.attribution_confidence });

        TelemetryEvent nothing = builder.BuildDamageEvent(null, new DamageInfo { damage = 1f }, victim, 1f, classifier);
        // With neither attacker nor inflictor, the distance is −1 and the unknown signature takes
        // the unknown-distance bucket.
        Assert.Equal(new object[] { "Unknown", -1f, "unresolved", "none" },
            new object[] { nothing.attacker_type, nothing.distance_to_player, nothing.attribution_method, nothing.attribution_confidence });
        Assert.Contains("|unknown_dist|", nothing.unknown_signature);
    }

    [Fact]
    public void EnvironmentalDamageIsNamedOnlyWhenNoAttackerIsKnown()
    {
        CharacterBody victim = Body("CommandoBody", Vector3.zero, TeamIndex.Player);
        CharacterBody lemurian = Body("LemurianBody", new Vector3(20f, 0f, 0f));
        // These flags together with the Void colour index are what the builder reads as void fog.
        const DamageType voidFogFlags = DamageType.BypassArmor | DamageType.BypassBlock;

        TelemetryEvent fall = builder.BuildDamageEvent(null, new DamageInfo { damage = 5f, damageType = DamageType.FallDamage }, victim, 1f, classifier);
        Assert.Equal(new object[] { "fall_damage", "Environment", true, "explicit_environment", "reported" },
            new object[] { fall.hit_kind, fall.attacker_type, fall.is_environmental, fall.attribution_method, fall.attribution_confidence });

        // A fall caused by an attacker keeps the attacker's type but is still marked
        // environmental.
        TelemetryEvent pushed = builder.BuildDamageEvent(lemurian, new DamageInfo { attacker = lemurian.gameObject, damage = 5f, damageType = DamageType.FallDamage }, victim, 1f, classifier);
        Assert.Equal(new object[] { "fall_damage", "LEMURIAN_BODY_NAME", true }, new object[] { pushed.hit_kind, pushed.attacker_type, pushed.is_environmental });

        // Fog with no attacker gets a fixed id and type and no unknown signature.
        TelemetryEvent fog = builder.BuildDamageEvent(null, new DamageInfo { damage = 5f, damageType = voidFogFlags, damageColorIndex = DamageColorIndex.Void }, victim, 1f, classifier);
        Assert.Equal(new object[] { "persistent_area", "Void Fog", "environment:void_fog", "void_fog_signature", true, "" },
            new object[] { fog.hit_kind, fog.attacker_type, fog.attacker_id, fog.attribution_method, fog.is_environmental, fog.unknown_signature });

        // The same flags with a known attacker are reported as the attacker's hit, not as fog.
        TelemetryEvent notFog = builder.BuildDamageEvent(lemurian, new DamageInfo { attacker = lemurian.gameObject, damage = 5f, damageType = voidFogFlags, damageColorIndex = DamageColorIndex.Void }, victim, 1f, classifier);
        Assert.Equal("LEMURIAN_BODY_NAME", notFog.attacker_type);
        Assert.NotEqual("persistent_area", notFog.hit_kind);
    }

    [Fact]
    public void ADotZoneBecomesAPersistentAreaMeasuredByItsEnabledHitBoxes()
    {
        CharacterBody victim = Body("CommandoBody", Vector3.zero, TeamIndex.Player);
        GameObject pool = new GameObject("AcidPuddle");
        GameObject zone = new GameObject("Zone");
        zone.transform.SetParent(pool.transform, false);
        zone.transform.position = new Vector3(10f, 1f, 0f);
        zone.AddComponent<ProjectileDotZone>();
        // The two enabled boxes together span 6 units along x (7 to 13) and along y (1 to 7), and
        // the expected radius is 3; the disabled 50 unit box or the zero-size box at −30 would
        // change that if counted.
        AddHitBox(zone, new Vector3(9f, 4f, 0f), new Vector3(4f, 6f, 2f), true);
        AddHitBox(zone, new Vector3(12f, 4f, 0f), new Vector3(2f, 2f, 4f), true);
        AddHitBox(zone, new Vector3(40f, 0f, 0f), new Vector3(50f, 50f, 50f), false);
        AddHitBox(zone, new Vector3(-30f, 0f, 0f), Vector3.zero, true);

        // The inflictor is the pool, while the dot zone is on its child, so the child is found
        // from the inflictor.
        TelemetryEvent e = builder.BuildDamageEvent(null, new DamageInfo { inflictor = pool, damage = 3f }, victim, 1f, classifier);

        Assert.Equal("persistent_area", e.hit_kind);
        Assert.Equal("", e.unknown_signature);
        Assert.Equal("projectile_dot_zone_hitbox_bounds", e.persistent_area_measurement);
        Assert.Equal(3f, e.persistent_area_radius, 3);
        // The centre is the zone's own position, not the middle of its boxes.
        Assert.Equal(new[] { 10f, 1f, 0f }, e.persistent_area_center);

        // An inflictor with no dot zone gets no area and stays unknown.
        TelemetryEvent plain = builder.BuildDamageEvent(null, new DamageInfo { inflictor = new GameObject("Rock"), damage = 3f }, victim, 1f, classifier);
        Assert.Equal("unknown", plain.hit_kind);
        Assert.False(plain.has_persistent_area_center);
    }

    private static void AddHitBox(GameObject parent, Vector3 position, Vector3 size, bool enabled)
    {
        GameObject go = new GameObject("HitBox");
        go.transform.SetParent(parent.transform, false);
        go.transform.position = position;
        go.AddComponent<HitBox>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.enabled = enabled;
    }

    [Fact]
    public void ADamageInfoKeepsOneIdAndOnlyItsDamageEventMatchesIt()
    {
        var info = new DamageInfo { damage = 1f };
        string id = DamageEventIdentity.GetOrCreateId(info);
        // Begin scopes, nested or not, keep the id the DamageInfo already has, and it is still
        // there after they end.
        using (DamageEventIdentity.Begin(info))
        {
            using (DamageEventIdentity.Begin(info))
            {
                Assert.Equal(id, DamageEventIdentity.GetOrCreateId(info));
            }
            Assert.Equal(id, DamageEventIdentity.GetOrCreateId(info));
        }
        Assert.Equal(id, DamageEventIdentity.GetOrCreateId(info));
        Assert.NotEqual(id, DamageEventIdentity.GetOrCreateId(new DamageInfo()));
        // Without a DamageInfo there is nothing to keep an id on, so every call returns a new one.
        Assert.NotEqual(DamageEventIdentity.GetOrCreateId(null), DamageEventIdentity.GetOrCreateId(null));

        var telemetry = new RunTelemetry();
        telemetry.events.Add(new TelemetryEvent { type = "damage_taken", canonical_event_id = id, value = 1f });
        telemetry.events.Add(new TelemetryEvent { type = "death", canonical_event_id = id });
        // Both events carry the id, but only the damage_taken event, value 1, is returned.
        Assert.Equal(1f, DamageEventIdentity.FindRecordedEvent(telemetry, info).value);
        Assert.Null(DamageEventIdentity.FindRecordedEvent(telemetry, new DamageInfo()));
    }

    [Fact]
    public void HitsTakenByBarrierAndShieldAreRecordedAsDamage()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        // The first two hits land on barrier and shield, yet are recorded at their full values
        // like the lethal one.
        player.healthComponent.barrier = 20f;
        player.healthComponent.shield = 50f;
        Game.Seconds(0.5f);

        Game.Melee(lemurian, player, 15f);
        Game.Melee(lemurian, player, 30f);
        Game.Melee(lemurian, player, 5000f);

        var events = DamageEvents(LastTelemetry());
        Assert.Equal(new[] { 15f, 30f, 5000f }, events.Select(e => (float)e["value"]));
        Assert.Equal(new[] { false, false, true }, events.Select(e => (bool)e["is_killing_blow"]));
    }

    [Fact]
    public void ThePendingLethalContextIsACopyTrustedOnlyWithinItsAge()
    {
        var lethal = new TelemetryEvent { attacker_type = "GOLEM_BODY_NAME", hit_kind = "melee" };
        lethal.victim_pos[0] = 4f;
        var context = new PendingLethalContext();
        // The capture at time 10 stores a copy, so changing the event and its position array
        // afterwards does not change what it holds.
        context.Capture(lethal, 10f, 0f, 5f);
        lethal.attacker_type = "Rewritten";
        lethal.victim_pos[0] = 99f;

        Assert.Equal("GOLEM_BODY_NAME", context.DamageEvent.attacker_type);
        Assert.Equal(4f, context.DamageEvent.victim_pos[0]);
        Assert.Equal(4f, context.PlayerPos[0]);
        // Recent means inside the age limit after capture: 10.05 is, 10.2 is not, and 9.9, before
        // the capture, is not either.
        Assert.True(context.IsRecent(10.05f, 0.1f));
        Assert.False(context.IsRecent(10.2f, 0.1f));
        Assert.False(context.IsRecent(9.9f, 0.1f));
        // After Reset nothing counts as recent, not even the capture time itself.
        context.Reset();
        Assert.False(context.IsRecent(10f, 0.1f));
    }

    [Fact]
    public void TheHostileCacheKeepsIdentifiableAttackersWhileTheirEvidenceIsRecent()
    {
        var cache = new HostileContextCache();
        // Environment types, an "UNKNOWN" id, the Unknown_Attacker type and environmental hits are
        // all rejected, so nothing is cached.
        cache.UpdateFromDamage(new TelemetryEvent { attacker_id = "7", attacker_type = "Environment" }, 1f);
        cache.UpdateFromDamage(new TelemetryEvent { attacker_id = "UNKNOWN", attacker_type = "GOLEM_BODY_NAME" }, 1f);
        cache.UpdateFromDamage(new TelemetryEvent { attacker_id = "8", attacker_type = "Unknown_Attacker" }, 1f);
        cache.UpdateFromDamage(new TelemetryEvent { attacker_id = "9", attacker_type = "LEMURIAN_BODY_NAME", is_environmental = true }, 1f);
        Assert.Empty(cache.Values);

        cache.UpdateFromPerception("1", "GOLEM_BODY_NAME", 5f, 0f, 0f, 5f, true, true, "", "", "", "", 2f);
        // The later sighting without sight moves the position to 6 and last_seen to 3, but
        // last_los stays at 2.
        cache.UpdateFromPerception("1", "GOLEM_BODY_NAME", 6f, 0f, 0f, 6f, false, false, "", "", "", "", 3f);
        // Damage counts once, keeps its value and kind, and makes 6 the newest evidence.
        cache.UpdateFromDamage(new TelemetryEvent { t = 6f, attacker_id = "1", attacker_type = "GOLEM_BODY_NAME", value = 12f, hit_kind = "beam_or_cone" }, 6f);
        cache.UpdateFromPerception("2", "BEETLE_BODY_NAME", 1f, 0f, 0f, 1f, false, false, "", "", "", "", 1f);

        Assert.True(cache.TryGet("1", out HostileContext golem));
        Assert.Equal(new object[] { 6f, 3f, 2f, 1, 12f, "beam_or_cone", 6f },
            new object[] { golem.last_pos[0], golem.last_seen_t, golem.last_los_t, golem.damage_count, golem.last_damage_value, golem.last_hit_kind, golem.MostRecentEvidenceTime });
        // Evidence older than 10 − 5 = 5 goes: the beetle (1) is dropped, the golem (6) kept.
        cache.Cleanup(10f, 5f);
        Assert.Equal(new[] { "1" }, cache.Values.Select(c => c.attacker_id));
        // At 11.5 the limit is 6.5, later than the golem's 6, so it is dropped too.
        cache.Cleanup(11.5f, 5f);
        Assert.Empty(cache.Values);
    }

    [Fact]
    public void DotEvidenceResolvesByReportedSourceOrOnlyWhenUnique()
    {
        var ledger = new PreDamageAttributionLedger();
        PreDamageAttributionEvidence Dot(string id, string source, int dot, float applied, float expires, string kind = "dot") =>
            new PreDamageAttributionEvidence { evidenceId = id, evidenceKind = kind, victimInstanceId = 1, sourceId = source, dotIndex = dot, applicationT = applied, expiresT = expires };
        ledger.UpsertDot(Dot("a", "10", 1, 1f, 5f));
        ledger.UpsertDot(Dot("b", "10", 1, 2f, 6f));
        ledger.UpsertDot(Dot("c", "20", 1, 3f, 4f));
        ledger.UpsertDot(Dot("d", "unknown", 1, 4f, 9f));
        ledger.UpsertDot(Dot("e", "30", 1, 4f, 9f, "blast"));
        ledger.UpsertDot(Dot("f", "20", 2, 1f, 9f));

        // a and b both have source 10 and DoT 1; the later application, b, is chosen.
        Assert.True(ledger.TryResolveDot(1, 1, "10", 3f, out PreDamageAttributionEvidence bySource));
        Assert.Equal("b", bySource.evidenceId);
        // With no source given and several entries active, the result is ambiguous and nothing is
        // returned.
        Assert.False(ledger.TryResolveDot(1, 1, "", 3f, out _));
        // Only a blast-kind entry has source 30, so no DoT matches; victim 2 has no entries at
        // all.
        Assert.False(ledger.TryResolveDot(1, 1, "30", 3f, out _));
        Assert.False(ledger.TryResolveDot(2, 2, "20", 3f, out _));
        // An unknown source still resolves when one entry alone fits the victim and DoT 2.
        Assert.True(ledger.TryResolveDot(1, 2, "unknown", 3f, out PreDamageAttributionEvidence unique));
        Assert.Equal("f", unique.evidenceId);
        // c expires at 4 and still matches up to 4 + 0.5 = 4.5, but not at 4.6.
        Assert.True(ledger.TryResolveDot(1, 1, "20", 4.5f, out _));
        Assert.False(ledger.TryResolveDot(1, 1, "20", 4.6f, out _));
        // At 5.6, a (5) and c (4) are more than half a second past expiry; b is expected even
        // though d, with an unknown source, has not expired.
        Assert.True(ledger.TryResolveDot(1, 1, null, 5.6f, out PreDamageAttributionEvidence lastLeft));
        Assert.Equal("b", lastLeft.evidenceId);
    }
}

// Which recent blast a hit on the player is tied to: time window, reach, owner, team and ambiguity rules.
public class BlastEvidenceTests : PluginTest
{
    /// <summary>
    /// The player sits at the origin, the beetle 10 behind it, and the lemurian 10 along x.
    /// </summary>
    private readonly CharacterBody player = DamageEventTests.Body("CommandoBody", Vector3.zero, TeamIndex.Player);
    private readonly CharacterBody beetle = DamageEventTests.Body("BeetleBody", new Vector3(0f, 0f, -10f));
    private readonly CharacterBody lemurian = DamageEventTests.Body("LemurianBody", new Vector3(10f, 0f, 0f));

    public BlastEvidenceTests()
    {
        BlastEvidenceCache.Clear();
    }

    private static void Fire(GameObject attacker, GameObject inflictor, Vector3 position, float radius = 4f, TeamIndex team = TeamIndex.Monster)
    {
        BlastEvidenceCache.Record(new BlastAttack { attacker = attacker, inflictor = inflictor, position = position, radius = radius, teamIndex = team });
    }

    private TelemetryEvent Hit(DamageInfo info)
    {
        // has_attacker and attacker_id follow the DamageInfo, as the builder sets them, so the
        // cache sees the same kind of event.
        var e = new TelemetryEvent { type = "damage_taken", hit_kind = "unknown", has_attacker = info.attacker != null, attacker_id = info.attacker != null ? info.attacker.GetInstanceID().ToString() : "unknown" };
        e.has_blast_origin = BlastEvidenceCache.TryApplyToEvent(e, info, player);
        return e;
    }

    /// <summary>
    /// With radius 4, a blast 5.9 away links and 6.1 away does not; a blast 0.3 s old links and 0.4
    /// s old does not; radius 0 never links.
    /// </summary>
    [Theory]
    [InlineData(4f, 0.3f, 5.9f, true)]
    [InlineData(4f, 0.4f, 1f, false)]
    [InlineData(4f, 0.1f, 6.1f, false)]
    [InlineData(0f, 0.1f, 0f, false)]
    public void ABlastCountsOnlyWithinItsAgeAndReach(float radius, float age, float distance, bool linked)
    {
        Fire(beetle.gameObject, beetle.gameObject, new Vector3(distance, 0f, 0f), radius);
        EngineLoop.Tick(age);

        TelemetryEvent e = Hit(new DamageInfo { attacker = beetle.gameObject, inflictor = beetle.gameObject });
        Assert.Equal(linked, e.has_blast_origin);
        Assert.Equal(linked ? "aoe_blast" : "unknown", e.hit_kind);
    }

    [Fact]
    public void AHitWithAnOwnerTakesOnlyThatOwnersBlastPreferringItsInflictor()
    {
        GameObject shellA = new GameObject("ShellA");
        GameObject shellB = new GameObject("ShellB");
        // The beetle's two shells are 0.1 s apart, and the lemurian fires together with the second
        // one.
        Fire(beetle.gameObject, shellA, new Vector3(1f, 0f, 0f));
        EngineLoop.Tick(0.1f);
        Fire(beetle.gameObject, shellB, new Vector3(2f, 0f, 0f));
        Fire(lemurian.gameObject, lemurian.gameObject, new Vector3(3f, 0f, 0f));
        EngineLoop.Tick(0.05f);

        // The matching inflictor picks shell A at x 1 over the beetle's newer blast at x 2.
        TelemetryEvent fromA = Hit(new DamageInfo { attacker = beetle.gameObject, inflictor = shellA });
        Assert.Equal(1f, fromA.blast_origin[0]);
        Assert.Equal(beetle.gameObject.GetInstanceID().ToString(), fromA.attacker_id);
        Assert.Equal("ShellA", fromA.inflictor_name);
        Assert.Contains("blast_fire_snapshot", fromA.source);
        // The hit already had its owner, and the method stays "unresolved" even though the blast
        // is recorded in source.
        Assert.Equal("unresolved", fromA.attribution_method);
        // With no inflictor match, the beetle's newer blast at x 2 is taken.
        Assert.Equal(2f, Hit(new DamageInfo { attacker = beetle.gameObject, inflictor = beetle.gameObject }).blast_origin[0]);
        Assert.Equal(3f, Hit(new DamageInfo { attacker = lemurian.gameObject }).blast_origin[0]);
        CharacterBody golem = DamageEventTests.Body("GolemBody", new Vector3(0f, 0f, 3f));
        // The golem fired no blast, so other owners' blasts are not used for it.
        Assert.False(Hit(new DamageInfo { attacker = golem.gameObject }).has_blast_origin);
    }

    [Fact]
    public void AHitWithoutOwnerIsLinkedToTheOneHostileBlastNotToSelfOrAllyBlasts()
    {
        CharacterBody ally = DamageEventTests.Body("EngiBody", new Vector3(2f, 0f, 0f), TeamIndex.Player);
        // The player's own blast and an ally's are never taken as the source of an ownerless hit.
        Fire(player.gameObject, null, Vector3.zero, 4f, TeamIndex.None);
        Fire(ally.gameObject, null, Vector3.zero, 4f, TeamIndex.None);
        EngineLoop.Tick(0.05f);
        Assert.False(Hit(new DamageInfo()).has_blast_origin);

        GameObject spit = new GameObject("LemurianSpit");
        spit.AddComponent<ProjectileController>().owner = lemurian.gameObject;
        // The blast has no attacker, but its inflictor is owned by the lemurian, and that owner
        // becomes the hit's attacker.
        Fire(null, spit, new Vector3(1f, 0f, 0f), 4f, TeamIndex.None);
        EngineLoop.Tick(0.05f);

        TelemetryEvent e = Hit(new DamageInfo());
        Assert.Equal(new object[] { true, lemurian.gameObject.GetInstanceID().ToString(), "LEMURIAN_BODY_NAME", "blast_fire_snapshot", "linked", spit.GetInstanceID().ToString(), "aoe_blast" },
            new object[] { e.has_attacker, e.attacker_id, e.attacker_type, e.attribution_method, e.attribution_confidence, e.attribution_chain_id, e.hit_kind });
        // Position and distance are the owner's, at (10, 0, 0), not the blast's.
        Assert.Equal(new[] { 10f, 0f, 0f }, e.attacker_pos);
        Assert.Equal(10f, e.distance_to_player);
    }

    [Fact]
    public void TwoHostileBlastsCloseInTimeLeaveAnOwnerlessHitUnlinked()
    {
        Fire(beetle.gameObject, null, new Vector3(1f, 0f, 0f));
        EngineLoop.Tick(0.05f);
        Fire(lemurian.gameObject, null, new Vector3(2f, 0f, 0f));
        EngineLoop.Tick(0.05f);
        // Blasts from two owners 0.05 s apart are ambiguous, so the hit stays unlinked.
        Assert.False(Hit(new DamageInfo()).has_blast_origin);

        EngineLoop.Tick(0.1f);
        Fire(lemurian.gameObject, null, new Vector3(3f, 0f, 0f));
        EngineLoop.Tick(0.02f);
        // The lemurian's blast 0.15 s after the last one, hit 0.02 s later, is expected to win,
        // and the hit takes its origin at x 3.
        TelemetryEvent e = Hit(new DamageInfo());
        Assert.True(e.has_blast_origin);
        Assert.Equal(3f, e.blast_origin[0]);
        Assert.Equal("LEMURIAN_BODY_NAME", e.attacker_type);
    }

    [Fact]
    public void DotTicksAndEnvironmentalHitsAreNeverLinkedToABlast()
    {
        Fire(beetle.gameObject, beetle.gameObject, Vector3.zero);
        EngineLoop.Tick(0.05f);
        var info = new DamageInfo { attacker = beetle.gameObject, inflictor = beetle.gameObject };
        var events = new[]
        {
            new TelemetryEvent { hit_kind = "dot" },
            new TelemetryEvent { dot_index = 0 },
            new TelemetryEvent { dot_type = "Burn" },
            new TelemetryEvent { is_environmental = true },
            new TelemetryEvent()
        };

        // A hit kind of "dot", a dot_index of 0, a DoT type or the environmental flag each rule
        // out a link; only the plain event is linked.
        Assert.Equal(new[] { false, false, false, false, true }, events.Select(e => BlastEvidenceCache.TryApplyToEvent(e, info, player)));
    }
}
