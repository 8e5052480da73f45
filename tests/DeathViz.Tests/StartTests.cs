/*
 * Loads the plugin through the test harness and checks its startup effects: the singleton
 * instance, log lines, which game methods carry its Harmony patches, and that a control icon is
 * resolvable and present on disk beside the plugin.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests : PluginTest
{
    [Fact]
    public void AwakeLogsPatchesTheGameAndLoadsTheControlIcons()
    {
        Plugin plugin = Game.LoadPlugin(Root);

        Assert.Same(plugin, Plugin.Instance);
        Assert.Contains("[Info   :DeathViz] DeathViz loaded!", Log);
        Assert.Contains("[DeathViz] Bullet hit capture installed.", Log);
        Assert.Contains("Telemetry session reset. New Run ID: ", Log);
        Assert.Equal(new[] { "DefaultHitCallbackImplementation: transpiler", "Fire: prefix", "TakeDamage: prefix postfix finalizer" }, HarmonyPatchedMethods());
        Assert.Equal(new Vector2(64f, 64f), UIAssets.ResolveControlIcon("3d.mode").rect.size);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "ControlIcon", "WASD.png")));
    }

    private static string[] HarmonyPatchedMethods()
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
        {
            HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(method);
            // Methods patched only by other Harmony owners are skipped, so the list holds just
            // this plugin's patches.
            if (!patches.Owners.Contains("com.user1.deathviz")) continue;
            // Each kind starts with a space and they appear in a fixed order, giving e.g.
            // "TakeDamage: prefix postfix finalizer".
            string kinds = (patches.Prefixes.Count > 0 ? " prefix" : "") + (patches.Postfixes.Count > 0 ? " postfix" : "") +
                (patches.Finalizers.Count > 0 ? " finalizer" : "") + (patches.Transpilers.Count > 0 ? " transpiler" : "");
            names.Add(method.Name + ":" + kinds);
        }
        // Ordinal sorting makes the comparison independent of the order Harmony enumerates patched
        // methods.
        names.Sort(System.StringComparer.Ordinal);
        return names.ToArray();
    }
}
