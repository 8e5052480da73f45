// The example: the loader creates the plug-in, a run starts, enemies hit the player through the game's own
// calls until the player dies, and what the plug-in wrote is printed.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // The BepInEx folder sits under the working directory, so the config, telemetry and
        // registry files are written there.
        string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        Console.WriteLine("BepInEx folder: " + root);
        Game.LoadPlugin(root);
        Game.StartRun();

        CharacterBody player = Game.SpawnPlayer(Vector3.zero);
        CharacterBody lemurian = Game.SpawnMonster("Lemurian", new Vector3(3f, 0f, 0f));
        CharacterBody golem = Game.SpawnMonster("Golem", new Vector3(0f, 0f, 20f));
        // At 40 health, the beetle dies from the player's 100-damage hit further down.
        CharacterBody beetle = Game.SpawnMonster("Beetle", new Vector3(-4f, 0f, 2f), 40f);
        Game.Seconds(1f);

        Game.Melee(lemurian, player, 10f);
        Game.Seconds(0.5f);
        Game.Projectile(lemurian, player, 12f);
        Game.Seconds(0.5f);
        Game.Bullet(golem, player, 15f);
        Game.Seconds(0.5f);
        // The blast is centred on the player with the Monster team, so monsters inside the 6-unit
        // radius take no damage.
        Game.Blast(beetle, player.corePosition, 6f, 8f);
        Game.Seconds(0.5f);
        Game.Dot(lemurian, player, DotController.DotIndex.Burn, 1f, 8f);
        Game.Seconds(1.5f);

        Game.Melee(player, beetle, 100f);
        // The beetle is destroyed after it dies, so it no longer exists when the killing blow
        // lands.
        UnityEngine.Object.Destroy(beetle.gameObject);
        Game.Seconds(0.5f);

        // The player started at 110 health and has taken at most 53 damage (10 + 12 + 15 + 8 + 8).
        // This 500-damage bullet is therefore fatal.
        Game.Bullet(golem, player, 500f);
        Game.Seconds(0.5f);

        string telemetry = Path.Combine(root, "telemetry");
        // This picks the death file with the latest write time. It throws if the folder is missing
        // or holds no run_death file.
        string deathFile = Directory.GetFiles(telemetry, "run_death*.json").OrderBy(f => File.GetLastWriteTimeUtc(f)).Last();
        Console.WriteLine("Telemetry file: " + deathFile);
        JObject death = (JObject)JObject.Parse(File.ReadAllText(deathFile))["death"];
        // The ?. operator prints an empty killer type when "killer" is absent.
        Console.WriteLine("  killer: " + death["killer"]?["type"]);
        Console.WriteLine("  killing blow: " + death["killing_blow_hit_kind"] + ", " + death["killing_blow_damage"] + " damage from " + death["killing_blow_inflictor_name"]);
        Console.WriteLine("  attribution: " + death["killer_resolution"]);
        // Each candidate is printed as attacker_type/hit_kind.
        Console.WriteLine("  candidates: " + string.Join(", ", ((JArray)death["candidates"]).Select(c => c["attacker_type"] + "/" + c["hit_kind"])));
        foreach (string file in Directory.GetFiles(Path.Combine(root, "plugins", "DeathViz", "RoR2DB")))
            Console.WriteLine("Registry file: " + file);
        Console.WriteLine("Config file: " + Path.Combine(BepInEx.Paths.ConfigPath, "com.user1.deathviz.cfg"));

        Replay.Show();
    }
}
