/*
 * Checks how each hit on the player is turned into an event in the run telemetry, read back in
 * order through DamageEvents. The first test lands one hit of every delivery kind and expects, in
 * order, the hit kind, the attacker type and how the hit was attributed. The second test expects
 * rejected hits, hits under god mode, hits on other bodies and a repeated delivery to leave no
 * event.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using Xunit;

public class HitTests : PluginTest
{
    [Fact]
    public void EachHitOnThePlayerBecomesADamageEventWithItsAttribution()
    {
        CharacterBody player = StartWithPlayer();
        // Raised health keeps the run alive through every small hit, so only the final 5000 bullet
        // is lethal.
        player.healthComponent.health = 1000f;
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 20f));
        CharacterBody beetle = Game.SpawnMonster("Beetle", new Vector3(0f, 0f, -4f));
        Game.Seconds(0.5f);

        Game.Melee(lemurian, player, 10f);
        Game.Projectile(lemurian, player, 10f);
        Game.Bullet(golem, player, 10f);
        Game.Blast(beetle, player.corePosition, 6f, 10f);
        // The expected list shows this burn producing exactly two dot events within the following
        // one-second wait.
        Game.Dot(lemurian, player, DotController.DotIndex.Burn, 0.5f, 4f);
        Game.Seconds(1f);
        // A fall-damage hit with no attacker is expected to read as Environment and to be flagged
        // is_environmental.
        player.healthComponent.TakeDamage(new DamageInfo { damage = 5f, damageType = DamageType.FallDamage, position = player.corePosition });
        // With no attacker and no damage type the hit is expected to be Unknown, with unresolved
        // attribution.
        player.healthComponent.TakeDamage(new DamageInfo { damage = 5f, position = player.corePosition });
        Game.Bullet(golem, player, 5000f);

        JObject telemetry = LastTelemetry();
        var events = DamageEvents(telemetry);
        Assert.Equal(new[] { "melee", "projectile", "hitscan", "aoe_blast", "dot", "dot", "fall_damage", "unknown", "hitscan" }, events.Select(e => (string)e["hit_kind"]));
        Assert.Equal(new[] { "LEMURIAN_BODY_NAME", "LEMURIAN_BODY_NAME", "GOLEM_BODY_NAME", "BEETLE_BODY_NAME", "LEMURIAN_BODY_NAME", "LEMURIAN_BODY_NAME", "Environment", "Unknown", "GOLEM_BODY_NAME" },
            events.Select(e => (string)e["attacker_type"]));

        JToken projectile = events[1];
        Assert.True((bool)projectile["inflictor_has_projectile_controller"]);
        JToken track = telemetry["projectile_tracks"][(string)projectile["inflictor_id"]];
        Assert.True((bool)track["hit_player"]);
        // The projectile track's owner must match the lemurian's id, taken here from the melee
        // event it also caused.
        Assert.Equal((string)events[0]["attacker_id"], (string)track["owner_id"]);

        JToken blast = events[3];
        Assert.True((bool)blast["has_blast_origin"]);
        // The radius is the 6 passed to Blast.
        Assert.Equal(6f, (float)blast["blast_radius"]);

        // Events 4 and 5 are the two burn ticks, and both are credited through the dot
        // application.
        Assert.All(events.Skip(4).Take(2), dot => Assert.Equal("dot_application", (string)dot["attribution_method"]));
        Assert.True((bool)events[6]["is_environmental"]);
        Assert.Equal("unresolved", (string)events[7]["attribution_method"]);
        Assert.True((bool)events[8]["is_killing_blow"]);
    }

    [Fact]
    public void HitsThatCostThePlayerNothingOrLandElsewhereAreNotRecorded()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 4f));
        Game.Seconds(0.5f);

        // A rejected hit must not be recorded.
        player.healthComponent.TakeDamage(new DamageInfo { attacker = lemurian.gameObject, damage = 10f, rejected = true });
        player.healthComponent.godMode = true;
        Game.Melee(lemurian, player, 10f);
        player.healthComponent.godMode = false;
        // The lemurian hits the golem, not the player, so no event is expected.
        Game.Melee(lemurian, golem, 10f);
        DamageInfo twice = Game.Melee(lemurian, player, 10f);
        // The same DamageInfo is delivered a second time and must be recorded only once.
        player.healthComponent.TakeDamage(twice);
        Game.Melee(lemurian, player, 5000f);

        var events = DamageEvents(LastTelemetry());
        // Of the six hits only two count: the first delivery of twice (10 damage) and the lethal
        // one.
        Assert.Equal(2, events.Count);
        Assert.Equal(10f, (float)events[0]["value"]);
        Assert.True((bool)events[1]["is_killing_blow"]);
    }
}
