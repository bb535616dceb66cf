/*
 * Binds two config entries, then scans the folder named after the plugin, in case-insensitive name
 * order. Each subfolder holding a model.json is loaded and registered with ModelReplacementAPI for
 * its suit name against the next SquadModelSlots type. The position of a definition in Models
 * equals its slot index, which each body replacement reads back through Plugin.Models[Slot].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ModelReplacement;

namespace SquadPlayermodels;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "nordebex.SquadPlayermodels";
    public const string Name = "SquadPlayermodels";
    public const string Version = "0.2.0";

    internal static ManualLogSource Log = null!;
    internal static readonly List<ModelDefinition> Models = [];
    internal static ConfigEntry<bool> FirstPersonArms = null!;
    internal static ConfigEntry<float> ModelScale = null!;

    void Awake()
    {
        Log = Logger;
        FirstPersonArms = Config.Bind("General", "FirstPersonArms", true,
            "Show the Squad model's own arms in first person instead of the vanilla arms.");
        ModelScale = Config.Bind("General", "ModelScale", 1f,
            "Size of Squad models relative to the vanilla player's height.");

        // Info.Location is the plugin DLL path, so models sit in a folder named Name beside it.
        var root = Path.Combine(Path.GetDirectoryName(Info.Location)!, Name);
        if (!Directory.Exists(root))
        {
            Log.LogError($"Model folder not found: {root}");
            return;
        }

        // Sorting keeps slot assignment stable whatever order the file system lists folders in.
        foreach (var folder in Directory.GetDirectories(root)
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(Path.Combine(folder, "model.json"))) continue;
            // Each registered model consumes one slot type, so folders beyond that count are
            // skipped.
            if (Models.Count >= SquadModelSlots.Types.Length)
            {
                Log.LogWarning($"Only {SquadModelSlots.Types.Length} Squad models are supported; skipping {folder}");
                continue;
            }
            try
            {
                var def = ModelDefinition.Load(folder);
                // Registration comes before Add, so Models.Count is still the free slot; if
                // loading or registering throws, nothing is added and the next folder reuses that
                // slot.
                ModelReplacementAPI.RegisterSuitModelReplacement(def.Suit, SquadModelSlots.Types[Models.Count]);
                Models.Add(def);
                Log.LogInfo($"Registered suit \"{def.Suit}\" -> {def.Id}");
            }
            catch (Exception e) { Log.LogError($"Could not load model in {folder}: {e}"); }
        }

        // Runs only when at least one model registered.
        if (Models.Count > 0) AutoTest.StartIfRequested();
    }
}
