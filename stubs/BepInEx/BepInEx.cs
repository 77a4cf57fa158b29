// Stand-in for BepInEx 5 (BepInEx.dll), the mod loader: the plugin attributes, the plugin base class
// and the loader's folders. The host (example/) does the chainloader's part.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID)
    {
        this.DependencyGUID = DependencyGUID;
    }

    public string DependencyGUID { get; }
}

public static class Paths
{
    /// <summary>The host sets it; until then, BepInEx/ in the working folder.</summary>
    public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
}

/// <summary>A plugin gets its logger and its config file, named by its [BepInPlugin], as it is made.</summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
