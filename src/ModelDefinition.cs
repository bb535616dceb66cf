/*
 * Maps a model folder's model.json onto plain fields by JSON key; Load reads the file, rejects a
 * null result and records the folder it came from.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SquadPlayermodels;

/// <summary>One model.json in a model folder.</summary>
sealed class ModelDefinition
{
    [JsonProperty("id")]       public string Id = "";
    [JsonProperty("suit")]     public string Suit = "";
    [JsonProperty("source")]   public string Source = "";
    /// <summary>
    /// Field initialisers act as defaults: Newtonsoft.Json only overwrites fields whose keys appear
    /// in the JSON.
    /// </summary>
    [JsonProperty("mesh")]     public string Mesh = "model.sqpm";
    [JsonProperty("materials")] public List<MaterialDefinition> Materials = [];

    /// <summary>Folder the model.json was read from; filled in at load.</summary>
    [JsonIgnore] public string Folder = "";

    public static ModelDefinition Load(string folder)
    {
        var path = Path.Combine(folder, "model.json");
        // DeserializeObject returns null for empty or "null" text, which becomes an
        // InvalidDataException; a missing file throws from ReadAllText instead.
        var def = JsonConvert.DeserializeObject<ModelDefinition>(File.ReadAllText(path))
                  ?? throw new InvalidDataException($"Empty model.json in {folder}");
        def.Folder = folder;
        return def;
    }
}

sealed class MaterialDefinition
{
    [JsonProperty("name")]        public string Name = "";
    [JsonProperty("albedo")]      public string? Albedo;
    [JsonProperty("normal")]      public string? Normal;
    [JsonProperty("mask")]        public string? Mask;
    /// <summary>
    /// Four components, all 1, when "color" is absent.
    /// </summary>
    [JsonProperty("color")]       public float[] Color = [1f, 1f, 1f, 1f];
    [JsonProperty("smoothness")]  public float Smoothness = 0.35f;
    [JsonProperty("metallic")]    public float Metallic;
    [JsonProperty("cutout")]      public bool Cutout;
    [JsonProperty("doubleSided")] public bool DoubleSided;
    [JsonProperty("hidden")]      public bool Hidden;
}
