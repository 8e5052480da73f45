/*
 * Plays a short fight through the game helpers and checks the death telemetry file the plugin
 * writes, read back as JSON. The first test lets the game's own death event fire and expects a
 * single file naming the killer as authoritative. It then raises a second death event by hand and
 * expects the file to stay the same. The second test removes the global event manager, so no death
 * event can arrive, and expects the lethal hit alone to trigger the fallback save.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using Xunit;

public class DeathTests : PluginTest
{
    [Fact]
    public void TheGamesDeathEventSavesTheDeathFileOnce()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        CharacterBody beetle = Game.SpawnMonster("Beetle", new Vector3(-4f, 0f, 2f), 40f);
        Game.Seconds(1f);
        // The projectile hit is what the test later expects to find in projectile_tracks with
        // hit_player set, and it makes the lemurian an attacker before the kill.
        Game.Projectile(lemurian, player, 10f);
        Game.Melee(player, beetle, 100f);
        // The beetle is struck and destroyed before the player dies, so it should be the only
        // entry in dead_enemies_in_replay_window, and it must not count as an attacker.
        Object.Destroy(beetle.gameObject);
        Game.Seconds(0.5f);
        // 5000 damage is lethal, and the snapshot is expected to carry this exact value and the
        // melee kind as the killing blow.
        Game.Melee(lemurian, player, 5000f);
        Game.Seconds(1f);

        string file = Assert.Single(TelemetryFiles());
        JObject telemetry = ReadTelemetry(file);
        Assert.StartsWith("run_death01_" + (string)telemetry["run_id"], Path.GetFileName(file));
        JToken death = telemetry["death"];
        Assert.Equal("LEMURIAN_BODY_NAME", (string)death["killer"]["type"]);
        Assert.Equal(lemurian.gameObject.GetInstanceID().ToString(), (string)death["killer"]["id"]);
        Assert.Equal("authoritative", (string)death["killer_resolution"]);
        Assert.Equal("melee", (string)death["killing_blow_hit_kind"]);
        Assert.Equal(5000f, (float)death["killing_blow_damage"]);
        Assert.Contains(death["candidates"], c => (bool)c["is_killing_blow"] && (string)c["attacker_type"] == "LEMURIAN_BODY_NAME");
        Assert.Contains(death["nearby_enemies"], e => (string)e["type"] == "LEMURIAN_BODY_NAME" && (bool)e["did_damage"]);
        Assert.Equal("BEETLE_BODY_NAME", (string)Assert.Single(death["dead_enemies_in_replay_window"])["type"]);
        Assert.Equal(1, (int)death["enemy_summary"]["dead_in_replay_window"]);
        // Only the lemurian hit the player, so exactly one attacker is expected.
        Assert.Equal(1, (int)death["enemy_summary"]["attackers"]);
        Assert.NotEmpty(telemetry["player_samples"]);
        Assert.True(((JObject)telemetry["enemy_tracks"]).ContainsKey(lemurian.gameObject.GetInstanceID().ToString()));
        Assert.True((bool)((JObject)telemetry["projectile_tracks"]).Properties().Single().Value["hit_player"]);

        string written = File.ReadAllText(file);
        // This forged report repeats the death with 1 damage; since the raw text is compared, any
        // rewrite of the file would fail the test.
        GlobalEventManager.instance.OnCharacterDeath(new DamageReport(new DamageInfo { attacker = lemurian.gameObject, damage = 1f }, player.healthComponent, 1f, 1f));
        Game.Seconds(1f);
        Assert.Equal(written, File.ReadAllText(Assert.Single(TelemetryFiles())));
    }

    [Theory]
    [InlineData(true, "body_missing")]
    [InlineData(false, "health_polled_zero")]
    public void WithoutADeathEventALethalHitStillSavesTheDeath(bool bodyVanishes, string reason)
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        // With the manager gone no OnCharacterDeath call can reach the plugin, which forces the
        // fallback path.
        Object.Destroy(GlobalEventManager.instance.gameObject);
        EngineLoop.Tick(0.3f);
        EngineLoop.Tick(0.2f);
        Game.Melee(lemurian, player, 5000f);
        // A destroyed body gives the body_missing reason; a body that stays with zero health gives
        // health_polled_zero.
        if (bodyVanishes) Object.Destroy(player.gameObject);
        // One short tick after the hit is expected to be enough for the fallback to run and write
        // the snapshot.
        EngineLoop.Tick(0.06f);

        Assert.Contains("SaveDeathSnapshotFallback started. reason=" + reason, Log);
        JToken death = LastTelemetry()["death"];
        Assert.Equal("fallback_pending_lethal", (string)death["killer_resolution"]);
        Assert.Equal("LEMURIAN_BODY_NAME", (string)death["killer"]["type"]);
        Assert.Equal("melee", (string)death["killing_blow_hit_kind"]);
    }
}
