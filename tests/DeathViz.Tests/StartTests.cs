using System;
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeLoadsThePlugin()
    {
        string root = Path.Combine(Path.GetTempPath(), "deathviz-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ROR2MOD_DEV_REGISTRY_ROOT", Path.Combine(root, "no-dev-backup"));
        BepInEx.Paths.SetRoot(Path.Combine(root, "BepInEx"));
        var log = new StringWriter();
        TextWriter previous = Console.Out;
        Console.SetOut(log);
        try
        {
            EngineLoop.Reset();
            new GameObject("DeathViz").AddComponent<Plugin>();
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("DeathViz loaded!", log.ToString());
        Assert.Contains("[DeathViz] Bullet hit capture installed.", log.ToString());
    }
}
