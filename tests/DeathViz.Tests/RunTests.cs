/*
 * Plays short runs through the Game helpers and checks the telemetry JSON files the plug-in
 * writes. Between them the tests cover a player body that vanishes without dying being taken as a
 * stage change, the 02 and 03 numbers in death file names across stages and runs, a fresh run id
 * per run, and a disabled plug-in ignoring the game. Each test sets up its scene with spawns and
 * Melee hits and lets time pass with Seconds. It then reads the files back from its own folder.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using Xunit;

public class RunTests : PluginTest
{
    [Fact]
    public void ABodyThatVanishesWithoutDyingStartsTheNextStage()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        // 10 damage leaves the player alive, so no death follows this hit.
        Game.Melee(lemurian, player, 10f);
        Game.Seconds(1f);
        // Both bodies are destroyed without a death, which the plug-in must read as the stage
        // ending; the next player spawn then counts as stage 2.
        Object.Destroy(player.gameObject);
        Object.Destroy(lemurian.gameObject);
        Game.Seconds(0.5f);
        CharacterBody next = Game.SpawnPlayer(new Vector3(50f, 0f, 50f));
        Game.Seconds(0.5f);

        // At this point only the file written at the new spawn exists. It has no death, its
        // transition event holds the spawn point 50, 0, 50, and its samples and enemy tracks start
        // empty.
        JObject stageFile = ReadTelemetry(Assert.Single(TelemetryFiles()));
        Assert.Equal(2, (int)stageFile["stage"]);
        Assert.Equal(JTokenType.Null, stageFile["death"].Type);
        JToken transition = Assert.Single(stageFile["events"], e => (string)e["type"] == "stage_transition");
        Assert.Equal(new[] { 50f, 0f, 50f }, transition["victim_pos"].Select(v => (float)v));
        Assert.Empty(stageFile["player_samples"]);
        Assert.Empty((JObject)stageFile["enemy_tracks"]);

        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(50f, 0f, 55f));
        Game.Seconds(0.5f);
        Game.Melee(golem, next, 5000f);
        string deathFile = TelemetryFiles().Single(f => Path.GetFileName(f).StartsWith("run_death02_"));
        JObject death = ReadTelemetry(deathFile);
        Assert.Equal(2, (int)death["stage"]);
        Assert.Equal("GOLEM_BODY_NAME", (string)death["death"]["killer"]["type"]);
        // Stage 1 ran at the origin and stage 2 at x = 50, so a sample with x below 40 would be
        // one carried over from before the transition.
        Assert.DoesNotContain(death["player_samples"], s => (float)s["pos"][0] < 40f);
    }

    /// <summary>
    /// Unlike the test above, the player dies on stage 1. The expected 02 and 03 files show the
    /// next stage still gets its own start file and death file.
    /// </summary>
    [Fact]
    public void APlayerWhoRespawnsAfterASavedDeathIsRecordedOnTheNextStage()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        Game.Melee(lemurian, player, 5000f);
        Object.Destroy(player.gameObject);
        Object.Destroy(lemurian.gameObject);
        Game.Seconds(0.5f);
        CharacterBody next = Game.SpawnPlayer(new Vector3(50f, 0f, 50f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(50f, 0f, 55f));
        Game.Seconds(0.5f);
        Game.Melee(golem, next, 5000f);

        JObject stageFile = ReadTelemetry(TelemetryFiles().Single(f => Path.GetFileName(f).StartsWith("run_death02_")));
        Assert.Equal(2, (int)stageFile["stage"]);
        Assert.Equal(JTokenType.Null, stageFile["death"].Type);
        JObject death = ReadTelemetry(TelemetryFiles().Single(f => Path.GetFileName(f).StartsWith("run_death03_")));
        Assert.Equal(2, (int)death["stage"]);
        Assert.Equal("GOLEM_BODY_NAME", (string)death["death"]["killer"]["type"]);
        Assert.NotEmpty(death["player_samples"]);
    }

    [Fact]
    public void ANewRunResetsTheTelemetryAndNumbersDeathsOn()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        Game.Melee(lemurian, player, 5000f);
        // The first run's death is the only file so far; its run_id is kept for comparison.
        string firstRun = (string)ReadTelemetry(Assert.Single(TelemetryFiles()))["run_id"];

        Game.StartRun();
        player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 4f));
        Game.Seconds(0.5f);
        Game.Melee(golem, player, 5000f);

        // Numbering goes on across runs, so the second run's death is 02. Its damage events hold
        // only the golem, so nothing from the first run's lemurian remains.
        Assert.Equal(2, TelemetryFiles().Length);
        JObject second = ReadTelemetry(TelemetryFiles().Single(f => Path.GetFileName(f).StartsWith("run_death02_")));
        Assert.NotEqual(firstRun, (string)second["run_id"]);
        Assert.Contains("New Run ID: " + (string)second["run_id"], Log);
        Assert.Equal(new[] { "GOLEM_BODY_NAME" }, DamageEvents(second).Select(e => (string)e["attacker_type"]));
    }

    [Fact]
    public void QuittingToTheMenuMidStageStartsTheNextRunOnItsFirstStage()
    {
        CharacterBody player = StartWithPlayer();
        Game.Seconds(0.5f);
        // The player vanishes mid-stage and the run is restarted, as quitting to the menu would;
        // the new run must begin on stage 1 rather than count this as a stage change.
        Object.Destroy(player.gameObject);
        Game.Seconds(0.5f);

        Game.StartRun();
        player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 4f));
        Game.Seconds(0.5f);
        Game.Melee(golem, player, 5000f);

        JObject death = ReadTelemetry(Assert.Single(TelemetryFiles()));
        Assert.Equal(1, (int)death["stage"]);
        Assert.DoesNotContain(death["events"], e => (string)e["type"] == "stage_transition");
    }

    [Fact]
    public void AfterOnDisableTheGamesEventsReachThePluginNoMore()
    {
        CharacterBody player = StartWithPlayer();
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        Game.Seconds(0.5f);
        // New Run ID lines logged so far, so the check below can show that the later StartRun logs
        // none once the plug-in is disabled.
        int runResets = RunResets();
        Plugin.Instance.enabled = false;

        Game.StartRun();
        Game.Melee(lemurian, player, 5000f);
        Game.Seconds(1f);

        Assert.Empty(TelemetryFiles());
        Assert.Equal(runResets, RunResets());
    }

    /// <summary>
    /// Counts the lines of the captured console that contain New Run ID.
    /// </summary>
    private int RunResets()
    {
        return Log.Split('\n').Count(l => l.Contains("New Run ID"));
    }
}
