/*
 * Tests what happens when a player puts on a suit that has a Squad model. The model is built once
 * from its definition into a hidden template, and each wearer gets a visible copy and, when
 * enabled, a view model. The copy is scaled and aligned to the player's rest pose so its feet land
 * where the player's do. Further tests cover rebuilding with a changed ModelScale, a fit that
 * throws, hidden and duplicate material definitions, missing bones, and textures that are loaded
 * once per colour space or fall back to white.
 */
using System.Text.RegularExpressions;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace SquadPlayermodels.Tests;

[Collection("Game")]
public class DressPlayerTests
{
    /// <summary>
    /// These are suit indices as passed to SwitchSuitForPlayer. Orange has no model, so switching
    /// to it removes any replacement.
    /// </summary>
    const int Orange = 0, Green = 1, Hazard = 2;

    /// <summary>
    /// A dot product above 0.9999 between unit vectors allows an angle of under about 0.8 degrees,
    /// so bone lengths may differ but directions must match.
    /// </summary>
    static void AssertSameDirection(Vector3 expected, Vector3 actual)
        => Assert.True(Vector3.Dot(expected.normalized, actual.normalized) > 0.9999f, $"{expected} != {actual}");

    /// <summary>
    /// Inactive children are searched too. First throws if no bone has the name, which fails the
    /// test.
    /// </summary>
    static Vector3 Bone(GameObject model, string name) => model.GetComponentsInChildren<Transform>(true).First(t => t.name == name).position;

    /// <summary>The height of the midpoint of the model's feet; the player's feet stand at 0.1.</summary>
    static float FeetHeight(GameObject model) => (Bone(model, "Bip01_L_Foot").y + Bone(model, "Bip01_R_Foot").y) / 2;

    [Fact]
    public void WearingTheSuitGivesThePlayerACopyOfTheBuiltAlignedAndFittedModel()
    {
        var game = new Game();
        game.AddModel("sample", null);
        var player = game.StartRound();
        var log = Game.CaptureLog();

        // The log is captured only after StartRound, so the "Built model" counts below cover suit
        // switches alone.
        UnlockableSuit.SwitchSuitForPlayer(player, Green, false);

        var copy = player.GetComponent<SquadModel000>().replacementModel;
        var template = GameObject.Find("SquadModel_sample");
        Assert.NotSame(template, copy);
        // The template is parked at y -2000, unscaled, with every renderer forced off. Only the
        // copy is seen.
        Assert.Equal((-2000f, 1f), (template.transform.position.y, template.transform.localScale.x));
        Assert.All(template.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        Assert.All(copy.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));

        var info = copy.GetComponent<SquadModelInfo>();
        Assert.Equal("sample", info.ModelId);
        Assert.InRange(info.HipsHeight, 1f, info.HeadHeight);
        Assert.True(copy.GetComponent<OffsetBuilder>().GenerateViewModel);
        var avatar = copy.GetComponent<Animator>().avatar;
        Assert.True(avatar.isValid && avatar.isHuman);
        // Each of the 41 RotationOffset components sits on a bone of the copy.
        Assert.Equal(41, copy.GetComponentsInChildren<RotationOffset>(true).Length);

        var skinned = Assert.Single(copy.GetComponentsInChildren<SkinnedMeshRenderer>(true));
        var body = Assert.Single(skinned.sharedMaterials);
        var albedo = body.GetTexture("_BaseColorMap");
        Assert.Equal(("body", "HDRP/Lit", 8, 8), (body.name, body.shader.name, albedo.width, albedo.height));
        Assert.Equal(1, skinned.sharedMesh.subMeshCount);

        var lc = LcRestPose.FromRenderer(player.thisPlayerModel);
        // Both bone positions are taken into the copy's local space, so the copy's scale and
        // position don't change the direction that is compared with the rest pose.
        Vector3 Segment(string from, string to)
            => copy.transform.InverseTransformPoint(Bone(copy, to)) - copy.transform.InverseTransformPoint(Bone(copy, from));
        AssertSameDirection(lc.Position("shin.L") - lc.Position("thigh.L"), Segment("Bip01_L_Thigh", "Bip01_L_Calf"));
        AssertSameDirection(lc.Position("arm.L_lower") - lc.Position("arm.L_upper"), Segment("Bip01_L_UpperArm", "Bip01_L_Forearm"));

        var lcBones = player.thisPlayerModel.bones.ToDictionary(b => b.name);
        // This is the player's head height above the midpoint of the feet. For example, 1.8 over a
        // HeadHeight of 1.5 gives an expected scale of 1.2.
        var head = lcBones["spine.004"].position.y - (lcBones["foot.L"].position.y + lcBones["foot.R"].position.y) / 2;
        Assert.Equal(head / info.HeadHeight, copy.transform.localScale.x, 5);
        Assert.True(copy.GetComponent<OffsetBuilder>().rootPositionOffset.sqrMagnitude > 0);
        Assert.Matches(@"Built model sample in \d+\.\d\ds", log.ToString());
        Assert.Matches(@"sample: world/rest 1, head 1\.5, scale [\d.]+, hips raise -0\.041", log.ToString());
        // xUnit rounds both values to the given number of decimals before comparing them, so the
        // pelvis must match to 3 decimals and the feet to 4.
        Assert.Equal(0.959f, Bone(copy, "Bip01_Pelvis").y, 3);
        Assert.Equal(0.1f, FeetHeight(copy), 4);
        var viewModel = player.GetComponent<SquadModel000>().replacementViewModel;
        Assert.Equal("SquadModel_sample", viewModel.name);
        Assert.NotSame(copy, viewModel);
        Assert.All(viewModel.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
        // The game's first-person arms are switched off while a view model replaces them.
        Assert.False(player.thisPlayerModelArms.enabled);

        // Switching to a suit without a model removes the component and destroys both the copy and
        // the view model, which then compare equal to null through Unity's == operator.
        UnlockableSuit.SwitchSuitForPlayer(player, Orange, false);
        Assert.Null(player.GetComponent<SquadModel000>());
        Assert.True(copy == null && viewModel == null);
        Assert.True(player.thisPlayerModelArms.enabled);
        UnlockableSuit.SwitchSuitForPlayer(player, Green, false);
        var fresh = player.GetComponent<SquadModel000>().replacementModel;
        // The fresh copy is made from the cached template, so only one "Built model" line appears
        // for the whole test.
        Assert.True(fresh != null && !ReferenceEquals(fresh, copy));
        Assert.Single(Regex.Matches(log.ToString(), "Built model"));
    }

    [Fact]
    public void EachModelBuildsOnceAndModelScaleScalesTheFit()
    {
        var game = new Game();
        game.AddModel("one", Game.Model("scale-one", "Green suit"));
        // The second model has longer legs and a shorter upper body than the sample.
        var writer = new SqpmWriter();
        // Heights below 95 are stretched by 1.3. Above 95 they continue from 123.5, which equals
        // 95 × 1.3, at 0.8 of their former spacing: for example, 100 becomes 127.5.
        writer.Bones = [.. writer.Bones.Select(b => (b.Name, b.Parent, b.Position with { z = b.Position.z < 95 ? b.Position.z * 1.3f : 123.5f + (b.Position.z - 95) * 0.8f }))];
        writer.Save(Path.Combine(game.AddModel("two", Game.Model("scale-two", "Hazard suit")), "model.sqpm"));
        var log = Game.CaptureLog();
        var player = game.StartRound();
        // Switching back and forth twice must still build each model only once.
        foreach (var suit in new[] { Green, Hazard, Green, Hazard })
            UnlockableSuit.SwitchSuitForPlayer(player, suit, false);
        Assert.Single(Regex.Matches(log.ToString(), "Built model scale-one"));
        Assert.Single(Regex.Matches(log.ToString(), "Built model scale-two"));
        var two = player.GetComponent<SquadModel001>();
        var scale = two.replacementModel.transform.localScale.x;
        Assert.Equal(0.1f, FeetHeight(two.replacementModel), 4);

        // ModelScale 2 should double the fit, and turning FirstPersonArms off should leave no view
        // model.
        File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile).Replace("ModelScale = 1", "ModelScale = 2")
                                                                              .Replace("FirstPersonArms = true", "FirstPersonArms = false"));
        // As after a restart, the model is built again, now with the new settings.
        UnityEngine.Object.Destroy(GameObject.Find("SquadModel_scale-two"));
        // The template was destroyed above, so this round builds it again, reading the changed
        // config.
        player = game.StartRound();
        UnlockableSuit.SwitchSuitForPlayer(player, Hazard, false);
        two = player.GetComponent<SquadModel001>();
        Assert.Equal(2 * scale, two.replacementModel.transform.localScale.x, 5);
        Assert.Equal(0.1f, FeetHeight(two.replacementModel), 4);
        Assert.Null(two.replacementViewModel);
        Assert.True(player.thisPlayerModelArms.enabled);
    }

    [Fact]
    public void AFailedFitIsLoggedAndTheReplacementStays()
    {
        var game = new Game();
        game.AddModel("m", Game.Model("unfit", "Green suit"));
        var player = game.StartRound();
        var bones = player.thisPlayerModel.bones;
        // Nulling the foot bones makes the fit fail, because it looks up the feet by name.
        for (int i = 0; i < bones.Length; i++)
            if (bones[i].name.StartsWith("foot.")) bones[i] = null;
        var log = Game.CaptureLog();

        UnlockableSuit.SwitchSuitForPlayer(player, Green, false);

        Assert.Contains("Could not fit Squad model to player: System.Collections.Generic.KeyNotFoundException", log.ToString());
        // The replacement stays even though the fit threw.
        Assert.True(player.GetComponent<SquadModel000>().replacementModel != null);
    }

    static Material[] BuildMaterials(Game game, string dir)
    {
        // This calls the builder directly rather than through a suit, then checks that there is
        // one material for each submesh.
        var model = ModelBuilder.Build(ModelDefinition.Load(dir), game.StartRound().thisPlayerModel);
        var skinned = Assert.Single(model.GetComponentsInChildren<SkinnedMeshRenderer>(true));
        Assert.Equal(skinned.sharedMaterials.Length, skinned.sharedMesh.subMeshCount);
        return skinned.sharedMaterials;
    }

    [Fact]
    public void HiddenSubmeshesAreLeftOutAndTheFirstOfDuplicateDefinitionsCounts()
    {
        var game = new Game();
        var dir = game.AddModel("subs", """
            { "id": "subs", "materials": [ { "name": "body", "color": [1, 0, 0] }, { "name": "body", "hidden": true },
                                           { "name": "gear", "hidden": true } ] }
            """);
        // gear is hidden and left out; extra has no definition and gets SquadDefault; body takes
        // the first of its two definitions, which is red and not hidden.
        new SqpmWriter { Submeshes = [("gear", [0, 1, 2]), ("extra", [3, 4, 5]), ("body", [0, 1, 2])] }.Save(Path.Combine(dir, "model.sqpm"));

        var materials = BuildMaterials(game, dir);

        Assert.Equal(["SquadDefault", "body"], materials.Select(m => m.name));
        var c = materials[1].color;
        // The colour is given with three components, and alpha comes out as 1.
        Assert.Equal((1f, 0f, 0f, 1f), (c.r, c.g, c.b, c.a));
    }

    [Fact]
    public void AMissingPelvisFailsTheBuildAndAMissingFingerOnlyInvalidatesTheAvatar()
    {
        var game = new Game();
        string Without(string id, string bone)
        {
            var dir = game.AddModel(id, Game.Model(id, "Green suit"));
            var writer = new SqpmWriter();
            writer.Bones.RemoveAll(b => b.Name == bone);
            writer.Save(Path.Combine(dir, "model.sqpm"));
            return dir;
        }
        var noPelvis = Without("no-pelvis", "Bip01_Pelvis");
        var noFinger = Without("no-finger", "Bip01_L_Finger12");
        var player = game.StartRound();
        var log = Game.CaptureLog();

        // Without the pelvis the build throws, while a missing finger still gives a model.
        Assert.Throws<KeyNotFoundException>(() => ModelBuilder.Build(ModelDefinition.Load(noPelvis), player.thisPlayerModel));
        Assert.NotNull(ModelBuilder.Build(ModelDefinition.Load(noFinger), player.thisPlayerModel));
        // An invalid avatar is only logged.
        Assert.Contains("Humanoid avatar for SquadModel_no-finger is invalid (valid=False, human=False)", log.ToString());
    }

    [Fact]
    public void ATextureLoadsOncePerColourSpaceAndBadBytesGiveWhite()
    {
        var game = new Game();
        // body.png is used both as an albedo (sRGB) and as a normal or mask map (linear). It
        // should load once for each colour space, giving two textures shared across materials.
        var dir = game.AddModel("tex", """
            { "id": "tex", "materials": [ { "name": "body", "albedo": "body.png", "normal": "body.png" },
                                          { "name": "gear", "albedo": "body.png", "mask": "body.png" },
                                          { "name": "extra", "albedo": "bad.png" } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "bad.png"), "not an image");
        new SqpmWriter { Submeshes = [("body", [0, 1, 2]), ("gear", [3, 4, 5]), ("extra", [0, 1, 2])] }.Save(Path.Combine(dir, "model.sqpm"));
        var log = Game.CaptureLog();

        var m = BuildMaterials(game, dir);

        var srgb = m[0].GetTexture("_BaseColorMap");
        var linear = m[0].GetTexture("_NormalMap");
        Assert.Same(srgb, m[1].GetTexture("_BaseColorMap"));
        Assert.Same(linear, m[1].GetTexture("_MaskMap"));
        Assert.NotSame(srgb, linear);
        // Bytes that are not a PNG give Unity's white texture, and the path is logged.
        Assert.Same(Texture2D.whiteTexture, m[2].GetTexture("_BaseColorMap"));
        Assert.Contains($"Could not load texture {Path.Combine(dir, "bad.png")}", log.ToString());
    }
}
