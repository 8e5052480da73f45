/*
 * Reads and edits the BepInEx config file the plug-in writes, then reloads the plug-in to check
 * which values take effect. ReadEntries turns the file into entries, each with its section, value,
 * description and declared default, and SetEntry rewrites one key in place. Each test loads the
 * plug-in once before reading or editing, so the file is there, then loads it again so the edited
 * values are applied. The first test checks the file written on the first start and that edited
 * values are used; the second that unusable values fall back to built-in ones or get clamped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The replay's colours and sizes set in the plug-in's BepInEx config file.
public class ConfigTests : PluginTest
{
    private string ConfigFile => Path.Combine(Root, "config", "com.user1.deathviz.cfg");

    /// <summary>
    /// One "Key = value" line and the comment block above it; DefaultValue stays null when that
    /// block has no "# Default value:" line.
    /// </summary>
    private sealed class Entry
    {
        public string Section;
        public string Key;
        public string Value;
        public string Description;
        public string DefaultValue;
    }

    // Each entry: "## description" lines, "# Setting type", "# Default value: x", then "Key = value".
    private List<Entry> ReadEntries()
    {
        var entries = new List<Entry>();
        string section = "";
        // Comment lines collect until the next key line takes them, so each block belongs to the
        // entry below it.
        var comments = new List<string>();
        foreach (string line in File.ReadAllLines(ConfigFile))
        {
            // "[DeathViz.Colors]" becomes "DeathViz.Colors"; section lines do not clear the
            // collected comments.
            if (line.StartsWith("[", StringComparison.Ordinal)) section = line.Trim('[', ']');
            else if (line.StartsWith("#", StringComparison.Ordinal)) comments.Add(line);
            else if (line.Contains(" = "))
            {
                // Splitting on the first " = " gives, for "KillerColor = #0000FF80", key
                // "KillerColor" and value "#0000FF80"; later " = " stay in the value.
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                // Description joins all "## " lines with spaces; SingleOrDefault throws if a block
                // has two default lines.
                entries.Add(new Entry
                {
                    Section = section,
                    Key = line.Substring(0, eq),
                    Value = line.Substring(eq + 3),
                    Description = string.Join(" ", comments.Where(c => c.StartsWith("## ", StringComparison.Ordinal)).Select(c => c.Substring(3))),
                    DefaultValue = comments.Where(c => c.StartsWith("# Default value:", StringComparison.Ordinal)).Select(c => c.Substring("# Default value:".Length).Trim()).SingleOrDefault()
                });
                // Without the clear, comments of one entry would also count for every later one.
                comments.Clear();
            }
        }
        return entries;
    }

    private void SetEntry(string section, string key, string value)
    {
        string[] lines = File.ReadAllLines(ConfigFile);
        string current = "";
        int changed = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            // The section is tracked because keys such as LineWidthMultiplier appear in both 2D
            // and 3D width sections.
            if (lines[i].StartsWith("[", StringComparison.Ordinal)) current = lines[i].Trim('[', ']');
            else if (current == section && lines[i].StartsWith(key + " = ", StringComparison.Ordinal))
            {
                // Only the value is replaced; the comment lines and every other entry stay as they
                // are.
                lines[i] = key + " = " + value;
                changed++;
            }
        }
        // Exactly one line must change, so a wrong section or key fails here and does not go
        // unnoticed.
        Assert.Equal(1, changed);
        File.WriteAllLines(ConfigFile, lines);
    }

    [Fact]
    public void TheFirstStartWritesEveryEntryAndTheNextStartAppliesTheUsersValues()
    {
        Game.LoadPlugin(Root);

        List<Entry> entries = ReadEntries();
        // 65 entries, and as many distinct section/key pairs, so no key is written twice.
        Assert.Equal(65, entries.Count);
        Assert.Equal(65, entries.Select(e => e.Section + "/" + e.Key).Distinct().Count());
        Assert.Equal(new[] { "DeathViz.2D.Sizes", "DeathViz.2D.Widths", "DeathViz.3D.Sizes", "DeathViz.3D.Widths", "DeathViz.Colors", "DeathViz.EnemyStatus.2D", "DeathViz.EnemyStatus.3D", "DeathViz.EnemyStatus.Colors", "DeathViz.Path.Colors", "DeathViz.Replay.Colors" },
            entries.Select(e => e.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray());
        Assert.All(entries, e =>
        {
            Assert.NotEmpty(e.Description);
            // On a fresh file every value equals its declared default.
            Assert.Equal(e.DefaultValue, e.Value);
        });
        Assert.Equal("#B3FFFFFF", entries.Single(e => e.Section == "DeathViz.Replay.Colors" && e.Key == "PlayerReplayStartColor").Value);
        Assert.Equal("1", entries.Single(e => e.Section == "DeathViz.3D.Widths" && e.Key == "LineWidthMultiplier").Value);
        // With the default multiplier of 1, the player's replay path is as wide as any entity's.
        Assert.Equal(DeathViz3DStyle.EntityReplayPathWidth, DeathViz3DStyle.GetPlayerReplayPathWidth());

        SetEntry("DeathViz.Replay.Colors", "PlayerReplayStartColor", "#00FF00FF");
        SetEntry("DeathViz.3D.Widths", "LineWidthMultiplier", "2");
        SetEntry("DeathViz.3D.Widths", "PlayerReplayPathWidthMultiplier", "3");
        SetEntry("DeathViz.Colors", "KillerColor", "#0000FF80");
        Game.LoadPlugin(Root);

        // "#00FF00FF" reads as red 0, green 1, blue 0, alpha 1.
        Assert.Equal(new Color(0f, 1f, 0f, 1f), DeathVizVisualConfig.PlayerReplayStartColor(DeathViz3DStyle.ActivePlayerTimeStartColor));
        // The last byte 0x80 = 128 is alpha, giving 128/255.
        Assert.Equal(new Color(0f, 0f, 1f, 128f / 255f), DeathVizCombatColorPolicy.KillerColor);
        // The base width 0.5 times the edited multiplier 2 is 1.0.
        Assert.Equal(1.0f, DeathVizVisualConfig.Apply3DLineWidth("PlayerReplayPath", 0.5f), 5);
        Assert.Equal(DeathViz3DStyle.EntityReplayPathWidth * 3f, DeathViz3DStyle.GetPlayerReplayPathWidth(), 5);
        // The user's values stay in the file, beside the defaults of the others.
        entries = ReadEntries();
        Assert.Equal(65, entries.Count);
        Assert.Equal("#00FF00FF", entries.Single(e => e.Key == "PlayerReplayStartColor").Value);
        Assert.Equal("2", entries.Single(e => e.Section == "DeathViz.3D.Widths" && e.Key == "LineWidthMultiplier").Value);
    }

    [Fact]
    public void UnusableColoursFallBackToTheBuiltInOnesAndMultipliersStayInTheirClamps()
    {
        Game.LoadPlugin(Root);
        // "GG" is not hex, so the built-in killer colour is used.
        SetEntry("DeathViz.Colors", "KillerColor", "#GG0000FF");
        // Surrounding spaces and a missing "#" are accepted: FF, 73, 00 give 1, 115/255, 0.
        SetEntry("DeathViz.Colors", "AttackerColor", " FF7300 ");
        // Five digits and an empty value cannot be read, so both fall back to the built-in start
        // colours.
        SetEntry("DeathViz.Replay.Colors", "AttackerReplayStartColor", "#12345");
        SetEntry("DeathViz.Path.Colors", "SawOnlyPathStartColor", "");
        SetEntry("DeathViz.2D.Widths", "LineWidthMultiplier", "0");
        SetEntry("DeathViz.3D.Widths", "RingWidthMultiplier", "1000");
        SetEntry("DeathViz.3D.Widths", "LineWidthMultiplier", "-4");
        SetEntry("DeathViz.3D.Sizes", "SphereScaleMultiplier", "big");
        SetEntry("DeathViz.EnemyStatus.3D", "RingYOffset", "-5");
        SetEntry("DeathViz.EnemyStatus.3D", "SphereYOffset", "25");
        Game.LoadPlugin(Root);

        Assert.Equal(DeathViz3DStyle.KillerColor, DeathVizCombatColorPolicy.KillerColor);
        // Six digits: alpha is FF.
        Assert.Equal(new Color(1f, 115f / 255f, 0f, 1f), DeathVizCombatColorPolicy.AttackerColor);
        Assert.Equal(DeathViz3DStyle.ActiveAttackerTimeStartColor, DeathViz3DStyle.GetActiveAttackerTimeStartColor());
        Assert.Equal(DeathViz3DStyle.SawOnlyPathTimeStartColor, DeathViz3DStyle.GetSawOnlyMovementPathTimeStartColor());
        // Multipliers are kept within 0.01..100; widths stay above 0.0001; offsets within 0..10.
        Assert.Equal(0.005f, DeathVizVisualConfig.Apply2DLineWidth("Path", 0.5f), 6);
        // The expected value is written as 0.1 × 0.01 × 100: the 3D line multiplier raised from −4
        // to 0.01, times the ring multiplier lowered from 1000 to 100.
        Assert.Equal(0.1f * 0.01f * 100f, DeathVizVisualConfig.Apply3DRingWidth("Ring", 0.1f), 6);
        // 0.001 × 0.01 = 0.00001 is below the floor, so the width is 0.0001.
        Assert.Equal(0.0001f, DeathVizVisualConfig.Apply3DLineWidth("Path", 0.001f));
        // "big" cannot be read, and the scale comes back unchanged at 0.5.
        Assert.Equal(0.5f, DeathVizVisualConfig.Apply3DSphereScale("Sphere", 0.5f));
        // −5 is raised to 0 and 25 lowered to 10.
        Assert.Equal(0f, DeathVizVisualConfig.EnemyStatus3DRingYOffset(0.3f));
        Assert.Equal(10f, DeathVizVisualConfig.EnemyStatus3DSphereYOffset(0.3f));
    }
}
