// The loader's and the game's part: points BepInEx at a folder and creates the plug-in.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        BepInEx.Paths.SetRoot(root);
        Console.WriteLine("BepInEx folder: " + root);
        new GameObject("DeathViz").AddComponent<Plugin>();
        EngineLoop.Tick(1f / 60f);
    }
}
