// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, paths, logging and config files.
// A plain stand-in written for this project's plug-in: only the members it calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { } }
    public class PluginInfo { }
    public static class Paths { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource { }
}

namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public sealed class ConfigEntry<T> { }
}
