using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;

// Each test plays the game on a BepInEx folder of its own, with the console (the loader's and Unity's log)
// captured, and leaves no object, patch or local user behind.
public abstract class PluginTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "deathviz-tests", Guid.NewGuid().ToString("N"), "BepInEx");
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter previousOut = Console.Out;

    protected PluginTest()
    {
        Console.SetOut(log);
    }

    protected string Log => log.ToString();

    protected string TelemetryFolder => Path.Combine(Root, "telemetry");

    // The loader creates the plug-in, a run starts and the local player spawns at the origin.
    protected CharacterBody StartWithPlayer()
    {
        Game.LoadPlugin(Root);
        Game.StartRun();
        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        Game.Seconds(0.5f);
        return player;
    }

    protected string[] TelemetryFiles()
    {
        return Directory.Exists(TelemetryFolder) ? Directory.GetFiles(TelemetryFolder, "run_*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
    }

    protected JObject ReadTelemetry(string file)
    {
        return JObject.Parse(File.ReadAllText(file));
    }

    protected JObject LastTelemetry()
    {
        return ReadTelemetry(TelemetryFiles().OrderBy(f => File.GetLastWriteTimeUtc(f)).Last());
    }

    protected static List<JToken> DamageEvents(JObject telemetry)
    {
        return telemetry["events"].Where(e => (string)e["type"] == "damage_taken").ToList();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        LocalUserManager.ClearUsers();
        new Harmony("com.user1.deathviz").UnpatchAll("com.user1.deathviz");
        Console.SetOut(previousOut);
        try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch (IOException) { }
    }
}
