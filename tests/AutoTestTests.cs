/*
 * Tests the automatic screenshot run end to end, started either by the autotest launch flag or by
 * a SquadPlayermodels.autotest file in BepInEx/config. The run walks through the scenes, logs
 * AUTOTEST lines and writes PNG shots into ShotsDir. The first test expects a shot for each model
 * whose suit exists, followed by done.txt. The second test expects the run to end after the
 * vanilla shot, without done.txt, when the first model's suit is missing.
 */
namespace SquadPlayermodels.Tests;

public class AutoTestTests
{
    [Fact]
    public void AutoTestPhotographsEveryModelWhoseSuitExistsThenFinishes()
    {
        var game = new Game();
        game.AddModel("sample", null);
        game.AddModel("second", Game.Model("second", "Hazard suit"));
        game.AddModel("third", Game.Model("third", "Missing suit"));

        var log = game.Launch(autotest: true);

        // (.|\n)* lets each gap span log lines, so this checks that the three scenes appear in
        // this order.
        Assert.Matches("AUTOTEST scene InitScene(.|\n)*AUTOTEST scene MainMenu(.|\n)*AUTOTEST scene SampleSceneRelay", log);
        Assert.Contains("AUTOTEST suit 'Green suit' id 1", log);
        Assert.Contains("AUTOTEST suit 'Missing suit' not found", log);
        Assert.Contains("AUTOTEST finished", log);
        // There is no model_third, because its suit was not found. The names are in ordinal order
        // to match Order() below.
        string[] shots = ["back", "crouch_side", "emote_front", "face", "front", "model_sample", "model_second", "side", "threequarter", "vanilla_front"];
        var pngs = Directory.GetFiles(game.ShotsDir, "*.png").Order().ToArray();
        Assert.Equal(shots, pngs.Select(Path.GetFileNameWithoutExtension));
        foreach (var png in pngs)
        {
            var bytes = File.ReadAllBytes(png);
            Assert.Equal([137, 80, 78, 71, 13, 10, 26, 10], bytes[..8]);
            // Bytes 16 and 20 are the width and height fields of the IHDR chunk, so every shot
            // must be 960 by 1080.
            Assert.Equal((960, 1080), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)),
                                       System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))));
        }
        Assert.True(DateTime.TryParse(File.ReadAllText(Path.Combine(game.ShotsDir, "done.txt")), out _));
    }

    [Fact]
    public void TheTriggerFileStartsAutoTestWhichQuitsWhenTheFirstSuitIsMissing()
    {
        var game = new Game();
        game.AddModel("first", Game.Model("first", "Missing suit"));
        var config = Directory.CreateDirectory(Path.Combine(game.Root, "BepInEx", "config")).FullName;
        File.WriteAllText(Path.Combine(config, "SquadPlayermodels.autotest"), "");

        var log = game.Launch();

        // The suits are listed in index order, which is the order behind the Orange, Green and
        // Hazard constants in DressPlayerTests.
        Assert.Contains("AUTOTEST suit not found. Suits: Orange suit, Green suit, Hazard suit, Pajama suit", log);
        Assert.True(File.Exists(Path.Combine(game.ShotsDir, "vanilla_front.png")));
        Assert.False(File.Exists(Path.Combine(game.ShotsDir, "done.txt")));
    }
}
