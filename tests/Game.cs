using System.Diagnostics;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine.SceneManagement;

namespace SquadPlayermodels.Tests;

/// <summary>A temporary game folder laid out as the real one, with the plug-in's build in BepInEx/plugins.</summary>
sealed class Game
{
    public readonly string Root = Directory.CreateTempSubdirectory("squadpm").FullName;
    public string PluginDir => Path.Combine(Root, "BepInEx", "plugins", "SquadPlayermodels");
    public string ModelsDir => Path.Combine(PluginDir, "SquadPlayermodels");
    public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "nordebex.SquadPlayermodels.cfg");
    public string ShotsDir => Path.Combine(Root, "BepInEx", "SquadAutotest");

    public Game()
    {
        Directory.CreateDirectory(ModelsDir);
        foreach (var dll in new[] { "SquadPlayermodels.dll", "Newtonsoft.Json.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(PluginDir, dll));
    }

    /// <summary>A model folder holding this model.json and, unless told otherwise, the sample's mesh and texture.</summary>
    public string AddModel(string folder, string json, bool sampleFiles = true)
    {
        var dir = Directory.CreateDirectory(Path.Combine(ModelsDir, folder)).FullName;
        if (sampleFiles)
            foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "SquadPlayermodels", "sample")))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        if (json != null) File.WriteAllText(Path.Combine(dir, "model.json"), json);
        return dir;
    }

    public static string Model(string id, string suit) => $$"""{ "id": "{{id}}", "suit": "{{suit}}" }""";

    /// <summary>Runs the start on this folder and returns what it printed; it must exit 0.</summary>
    public string Launch(bool autotest = false)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Launcher.dll"));
        start.ArgumentList.Add(Root);
        start.Environment.Remove("SQUADPM_AUTOTEST");
        if (autotest) start.Environment["SQUADPM_AUTOTEST"] = "1";
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>In this process: the chainloader creates the plug-in from this folder, then the round's scene loads.</summary>
    public PlayerControllerB StartRound()
    {
        Plugin.Models.Clear();
        Paths.SetGameRoot(Root);
        Chainloader.LoadPlugin(typeof(Plugin), Path.Combine(PluginDir, "SquadPlayermodels.dll"));
        SceneManager.LoadScene("SampleSceneRelay");
        return StartOfRound.Instance.localPlayerController;
    }

    /// <summary>What the code logs from here on in this process.</summary>
    public static StringWriter CaptureLog()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        return log;
    }
}
