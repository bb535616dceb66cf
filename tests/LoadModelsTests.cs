/*
 * Runs the plug-in end to end through Game: a throwaway game folder gets model folders, the
 * launcher runs in a child process, and its log and config file are checked. The last test calls
 * ModelDefinition.Load directly.
 */
using System.Text.RegularExpressions;

namespace SquadPlayermodels.Tests;

public class LoadModelsTests
{
    [Fact]
    public void StartRegistersValidModelsInFolderOrderAndWritesSettings()
    {
        var game = new Game();
        game.AddModel("b", Game.Model("bee", "Hazard suit"), false);
        game.AddModel("A", Game.Model("ay", "Green suit"), false);
        // Folder c parses to null and d does not parse at all, so both are logged as failures; e
        // has no model.json and is passed over without a log line.
        game.AddModel("c", "null", false);
        game.AddModel("d", "not json", false);
        game.AddModel("e", null, false);

        var log = game.Launch();

        // Folder "A" is read before "b", so ay registers first even though b was created first.
        Assert.Matches("Registered suit \"Green suit\" -> ay(.|\n)*Registered suit \"Hazard suit\" -> bee", log);
        Assert.Contains($"Could not load model in {Path.Combine(game.ModelsDir, "c")}", log);
        Assert.Contains($"Could not load model in {Path.Combine(game.ModelsDir, "d")}", log);
        Assert.DoesNotContain(Path.Combine(game.ModelsDir, "e"), log);
        Assert.DoesNotContain("AUTOTEST", log);
        Assert.Matches(@"\[General\](.|\n)*FirstPersonArms = true(.|\n)*ModelScale = 1\n", File.ReadAllText(game.ConfigFile));
    }

    [Fact]
    public void StartCapsModelsAtTheSlotCountAndReportsAMissingFolder()
    {
        var game = new Game();
        // Zero-padded names keep folder order numeric, so m128 and m129 are the two past the
        // 128-slot cap.
        for (int i = 0; i < 130; i++) game.AddModel($"m{i:000}", Game.Model($"m{i}", $"Suit {i}"), false);
        var log = game.Launch();
        Assert.Equal(128, Regex.Matches(log, "Registered suit").Count);
        Assert.Contains($"Only 128 Squad models are supported; skipping {Path.Combine(game.ModelsDir, "m128")}", log);
        Assert.Contains($"Only 128 Squad models are supported; skipping {Path.Combine(game.ModelsDir, "m129")}", log);

        // Without the models folder the start still exits 0, which Launch asserts.
        Directory.Delete(game.ModelsDir, true);
        Assert.Contains($"Model folder not found: {game.ModelsDir}", game.Launch());
    }

    [Fact]
    public void ModelJsonKeepsDefaultsForLeftOutFieldsAndRejectsNull()
    {
        var dir = Directory.CreateTempSubdirectory("squadpm").FullName;
        File.WriteAllText(Path.Combine(dir, "model.json"), """{ "id": "x", "materials": [ { "name": "body" } ] }""");
        // Left-out fields keep their defaults: Mesh is model.sqpm, Folder is the loaded directory,
        // and a material's Color is four ones.
        var def = ModelDefinition.Load(dir);
        Assert.Equal(("x", "model.sqpm", dir), (def.Id, def.Mesh, def.Folder));
        Assert.Equal([1f, 1f, 1f, 1f], def.Materials[0].Color);

        File.WriteAllText(Path.Combine(dir, "model.json"), "null");
        Assert.Throws<InvalidDataException>(() => ModelDefinition.Load(dir));
    }
}
