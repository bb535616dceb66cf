// Replacement for BepInEx 5: plug-in attributes, Paths, BaseUnityPlugin and the chainloader that
// loads every plug-in DLL under BepInEx/plugins and creates each [BepInPlugin] class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

public static class Paths
{
    public static string BepInExRootPath { get; private set; } = "";
    public static string ConfigPath { get; private set; } = "";
    public static string PluginPath { get; private set; } = "";

    /// <summary>Lays the paths out under a game folder, as the real game's folder is.</summary>
    public static void SetGameRoot(string gameRoot)
    {
        BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
    }
}

public sealed class PluginInfo
{
    /// <summary>Path of the DLL that holds the plug-in.</summary>
    public string Location { get; internal set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    /// <summary>Runs before Awake: the chainloader has recorded this plug-in's info by then.</summary>
    protected BaseUnityPlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>();
        Info = Chainloader.PluginInfos[meta.GUID];
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}

public static class Chainloader
{
    public static readonly Dictionary<string, PluginInfo> PluginInfos = [];
    static readonly ManualLogSource Log = new("BepInEx");

    /// <summary>Loads every DLL under BepInEx/plugins of the game folder and creates its plug-ins.</summary>
    public static void Start(string gameRoot)
    {
        Paths.SetGameRoot(gameRoot);
        Directory.CreateDirectory(Paths.PluginPath);
        foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            foreach (var type in Assembly.LoadFrom(dll).GetTypes()
                         .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                LoadPlugin(type, dll);
    }

    /// <summary>Creates the plug-in on its own GameObject kept across scenes; its Awake runs at once.</summary>
    public static BaseUnityPlugin LoadPlugin(Type type, string location)
    {
        var meta = type.GetCustomAttribute<BepInPlugin>();
        PluginInfos[meta.GUID] = new PluginInfo { Location = location };
        Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
        var go = new GameObject(meta.Name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return (BaseUnityPlugin)go.AddComponent(type);
    }
}
