using System;
using System.Collections.Generic;
using System.Linq;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace SquadPlayermodels;

/// <summary>
/// Metadata the plugin stamps on every model GameObject it builds. Kept on a MonoBehaviour so it
/// travels with the model when it is cloned.
/// </summary>
public sealed class SquadModelInfo : MonoBehaviour
{
    public string ModelId = "";

    /// <summary>Bind-pose head height in this model's own meters.</summary>
    public float HeadHeight;

    /// <summary>Hips height above the midpoint of the feet, along the LC up axis, in this model's own meters.</summary>
    public float HipsHeight;
}

/// <summary>
/// Common base of the <see cref="SquadModel000"/>..<see cref="SquadModel127"/>
/// classes. Each one serves the loaded model at its own slot, so the game can hand each a
/// suit to drive; the asset build is shared and cached per model.
/// </summary>
public abstract class SquadBodyReplacement : BodyReplacementBase
{
    protected abstract int Slot { get; }

    // Plugin.Awake runs on the Unity main thread, so the cache and every build stay there.
    static readonly Dictionary<string, GameObject> Templates = [];

    protected override GameObject LoadAssetsAndReturnModel()
    {
        var def = Plugin.Models[Slot];
        // A Unity object that has been destroyed compares equal to null, so a cached template that
        // was torn down is rebuilt instead of returned.
        if (!Templates.TryGetValue(def.Id, out var template) || template == null)
        {
            var t0 = Time.realtimeSinceStartup;
            // Built against the first player that requests it. Later players of the same model
            // reuse that build.
            template = ModelBuilder.Build(def, controller.thisPlayerModel);
            Templates[def.Id] = template;
            Plugin.Log.LogInfo($"Built model {def.Id} in {Time.realtimeSinceStartup - t0:0.00}s");
        }
        // FitToPlayer sets the scale on replacementModel. The cached template is reset to unit
        // scale before it is returned, so a scale from an earlier fit does not carry over.
        template.transform.localScale = Vector3.one;
        return template;
    }

    protected override void AddModelScripts()
    {
        // A failed fit is logged and swallowed. The model is then kept at whatever scale and
        // offset it already had, rather than failing the whole replacement.
        try { FitToPlayer(); }
        catch (Exception e) { Plugin.Log.LogError($"Could not fit Squad model to player: {e}"); }
    }

    /// <summary>
    /// Fit the Squad model onto the player's pose: the model is uniformly scaled so its head
    /// lands as high above the feet as the vanilla player's head joint, and its root is then
    /// offset so its hips sit at the vanilla standing hips height.
    /// </summary>
    void FitToPlayer()
    {
        // Includes inactive children, so every renderer under the model is turned back on.
        foreach (var r in replacementModel.GetComponentsInChildren<Renderer>(true))
            r.forceRenderingOff = false;

        var info = replacementModel.GetComponent<SquadModelInfo>();
        var updater = replacementModel.GetComponent<OffsetBuilder>();
        var pr = controller.thisPlayerModel;
        var lc = LcRestPose.FromRenderer(pr);

        // The LC rest pose is in its own units; every vertical distance taken from it is
        // converted to world units before it is compared with the model.
        var worldPerRestUnit = WorldPerRestUnit(pr, lc);

        var footCentre = (lc.Position("foot.L") + lc.Position("foot.R")) * 0.5f;
        // The head joint height is measured from the midpoint between the feet along the rest
        // pose's up axis, then converted to world units.
        var headHeight = Vector3.Dot(lc.Position("spine.004") - footCentre, lc.Up) * worldPerRestUnit;
        var hipsHeight = Vector3.Dot(lc.Position("spine")     - footCentre, lc.Up) * worldPerRestUnit;

        // For example, a vanilla head height of 2.0 against a model HeadHeight of 1.6 with
        // ModelScale 1 gives a scale of 1.25.
        var scale = headHeight / info.HeadHeight * Plugin.ModelScale.Value;
        replacementModel.transform.localScale = Vector3.one * scale;

        // This is the model's scaled hip height minus the vanilla hip height. With HipsHeight 1.0,
        // scale 1.25 and vanilla hips at 1.1, the raise is 0.15 upward.
        var hipsRaise = info.HipsHeight * scale - hipsHeight;
        // The hip pivot sits inside the first spine segment, so the raise is expressed along
        // that segment rather than along the model's local Y.
        var spine = pr.bones.First(b => b != null && b.name == "spine");
        var spineUp = lc.BindPose("spine").MultiplyVector(lc.Up).normalized;
        // The offset is divided by the world length of a unit spine-up vector, so the model rises
        // by hipsRaise world units whatever scale the spine bone has.
        updater.rootPositionOffset = spineUp * (hipsRaise / spine.TransformVector(spineUp).magnitude);

        Plugin.Log.LogInfo($"{info.ModelId}: world/rest {worldPerRestUnit:0.####}, head {headHeight:0.###}, "
                         + $"scale {scale:0.###}, hips raise {hipsRaise:0.###}");
    }

    /// <summary>
    /// World units per LC rest unit: the summed lengths of the player's limb and spine bones in
    /// world space against the same segments in the LC rest pose. Falls back to the renderer's
    /// vertical world scale when none of the segments can be measured.
    /// </summary>
    static float WorldPerRestUnit(SkinnedMeshRenderer pr, LcRestPose lc)
    {
        // Keyed by bone name. When names repeat, the first bone with that name is used, and null
        // bones are skipped.
        var playerBones = pr.bones.Where(b => b != null).GroupBy(b => b.name).ToDictionary(g => g.Key, g => g.First());
        var restSum = 0f; var worldSum = 0f;
        foreach (var (a, b) in new[] { ("thigh.L", "shin.L"), ("shin.L", "foot.L"), ("thigh.R", "shin.R"),
                                       ("shin.R", "foot.R"), ("arm.L_upper", "arm.L_lower"), ("arm.R_upper", "arm.R_lower"),
                                       ("spine.001", "spine.002") })
        {
            // Only pairs present in both skeletons count toward the ratio, so a missing bone drops
            // that segment instead of skewing the sum.
            if (!lc.Has(a) || !lc.Has(b) || !playerBones.ContainsKey(a) || !playerBones.ContainsKey(b)) continue;
            restSum += (lc.Position(b) - lc.Position(a)).magnitude;
            worldSum += (playerBones[b].position - playerBones[a].position).magnitude;
        }
        // For example, segments totalling 3.0 world units against 2.0 rest units give 1.5. When no
        // pair could be measured, the renderer's vertical world scale is used instead.
        return restSum > 0 ? worldSum / restSum : pr.transform.lossyScale.y;
    }
}

/// <summary>One per suit the game may hand this model.</summary>
public sealed class SquadModel000 : SquadBodyReplacement { protected override int Slot => 0; }
/// <summary>
/// The slot is the index into Plugin.Models. The last class's slot must stay below the number of
/// entries in SquadModelSlots.Types.
/// </summary>
public sealed class SquadModel001 : SquadBodyReplacement { protected override int Slot => 1; }
public sealed class SquadModel002 : SquadBodyReplacement { protected override int Slot => 2; }
public sealed class SquadModel003 : SquadBodyReplacement { protected override int Slot => 3; }
public sealed class SquadModel004 : SquadBodyReplacement { protected override int Slot => 4; }
public sealed class SquadModel005 : SquadBodyReplacement { protected override int Slot => 5; }
public sealed class SquadModel006 : SquadBodyReplacement { protected override int Slot => 6; }
public sealed class SquadModel007 : SquadBodyReplacement { protected override int Slot => 7; }
public sealed class SquadModel008 : SquadBodyReplacement { protected override int Slot => 8; }
public sealed class SquadModel009 : SquadBodyReplacement { protected override int Slot => 9; }
public sealed class SquadModel010 : SquadBodyReplacement { protected override int Slot => 10; }
public sealed class SquadModel011 : SquadBodyReplacement { protected override int Slot => 11; }
public sealed class SquadModel012 : SquadBodyReplacement { protected override int Slot => 12; }
public sealed class SquadModel013 : SquadBodyReplacement { protected override int Slot => 13; }
public sealed class SquadModel014 : SquadBodyReplacement { protected override int Slot => 14; }
public sealed class SquadModel015 : SquadBodyReplacement { protected override int Slot => 15; }
public sealed class SquadModel016 : SquadBodyReplacement { protected override int Slot => 16; }
public sealed class SquadModel017 : SquadBodyReplacement { protected override int Slot => 17; }
public sealed class SquadModel018 : SquadBodyReplacement { protected override int Slot => 18; }
public sealed class SquadModel019 : SquadBodyReplacement { protected override int Slot => 19; }
public sealed class SquadModel020 : SquadBodyReplacement { protected override int Slot => 20; }
public sealed class SquadModel021 : SquadBodyReplacement { protected override int Slot => 21; }
public sealed class SquadModel022 : SquadBodyReplacement { protected override int Slot => 22; }
public sealed class SquadModel023 : SquadBodyReplacement { protected override int Slot => 23; }
public sealed class SquadModel024 : SquadBodyReplacement { protected override int Slot => 24; }
public sealed class SquadModel025 : SquadBodyReplacement { protected override int Slot => 25; }
public sealed class SquadModel026 : SquadBodyReplacement { protected override int Slot => 26; }
public sealed class SquadModel027 : SquadBodyReplacement { protected override int Slot => 27; }
public sealed class SquadModel028 : SquadBodyReplacement { protected override int Slot => 28; }
public sealed class SquadModel029 : SquadBodyReplacement { protected override int Slot => 29; }
public sealed class SquadModel030 : SquadBodyReplacement { protected override int Slot => 30; }
public sealed class SquadModel031 : SquadBodyReplacement { protected override int Slot => 31; }
public sealed class SquadModel032 : SquadBodyReplacement { protected override int Slot => 32; }
public sealed class SquadModel033 : SquadBodyReplacement { protected override int Slot => 33; }
public sealed class SquadModel034 : SquadBodyReplacement { protected override int Slot => 34; }
public sealed class SquadModel035 : SquadBodyReplacement { protected override int Slot => 35; }
public sealed class SquadModel036 : SquadBodyReplacement { protected override int Slot => 36; }
public sealed class SquadModel037 : SquadBodyReplacement { protected override int Slot => 37; }
public sealed class SquadModel038 : SquadBodyReplacement { protected override int Slot => 38; }
public sealed class SquadModel039 : SquadBodyReplacement { protected override int Slot => 39; }
public sealed class SquadModel040 : SquadBodyReplacement { protected override int Slot => 40; }
public sealed class SquadModel041 : SquadBodyReplacement { protected override int Slot => 41; }
public sealed class SquadModel042 : SquadBodyReplacement { protected override int Slot => 42; }
public sealed class SquadModel043 : SquadBodyReplacement { protected override int Slot => 43; }
public sealed class SquadModel044 : SquadBodyReplacement { protected override int Slot => 44; }
public sealed class SquadModel045 : SquadBodyReplacement { protected override int Slot => 45; }
public sealed class SquadModel046 : SquadBodyReplacement { protected override int Slot => 46; }
public sealed class SquadModel047 : SquadBodyReplacement { protected override int Slot => 47; }
public sealed class SquadModel048 : SquadBodyReplacement { protected override int Slot => 48; }
public sealed class SquadModel049 : SquadBodyReplacement { protected override int Slot => 49; }
public sealed class SquadModel050 : SquadBodyReplacement { protected override int Slot => 50; }
public sealed class SquadModel051 : SquadBodyReplacement { protected override int Slot => 51; }
public sealed class SquadModel052 : SquadBodyReplacement { protected override int Slot => 52; }
public sealed class SquadModel053 : SquadBodyReplacement { protected override int Slot => 53; }
public sealed class SquadModel054 : SquadBodyReplacement { protected override int Slot => 54; }
public sealed class SquadModel055 : SquadBodyReplacement { protected override int Slot => 55; }
public sealed class SquadModel056 : SquadBodyReplacement { protected override int Slot => 56; }
public sealed class SquadModel057 : SquadBodyReplacement { protected override int Slot => 57; }
public sealed class SquadModel058 : SquadBodyReplacement { protected override int Slot => 58; }
public sealed class SquadModel059 : SquadBodyReplacement { protected override int Slot => 59; }
public sealed class SquadModel060 : SquadBodyReplacement { protected override int Slot => 60; }
public sealed class SquadModel061 : SquadBodyReplacement { protected override int Slot => 61; }
public sealed class SquadModel062 : SquadBodyReplacement { protected override int Slot => 62; }
public sealed class SquadModel063 : SquadBodyReplacement { protected override int Slot => 63; }
public sealed class SquadModel064 : SquadBodyReplacement { protected override int Slot => 64; }
public sealed class SquadModel065 : SquadBodyReplacement { protected override int Slot => 65; }
public sealed class SquadModel066 : SquadBodyReplacement { protected override int Slot => 66; }
public sealed class SquadModel067 : SquadBodyReplacement { protected override int Slot => 67; }
public sealed class SquadModel068 : SquadBodyReplacement { protected override int Slot => 68; }
public sealed class SquadModel069 : SquadBodyReplacement { protected override int Slot => 69; }
public sealed class SquadModel070 : SquadBodyReplacement { protected override int Slot => 70; }
public sealed class SquadModel071 : SquadBodyReplacement { protected override int Slot => 71; }
public sealed class SquadModel072 : SquadBodyReplacement { protected override int Slot => 72; }
public sealed class SquadModel073 : SquadBodyReplacement { protected override int Slot => 73; }
public sealed class SquadModel074 : SquadBodyReplacement { protected override int Slot => 74; }
public sealed class SquadModel075 : SquadBodyReplacement { protected override int Slot => 75; }
public sealed class SquadModel076 : SquadBodyReplacement { protected override int Slot => 76; }
public sealed class SquadModel077 : SquadBodyReplacement { protected override int Slot => 77; }
public sealed class SquadModel078 : SquadBodyReplacement { protected override int Slot => 78; }
public sealed class SquadModel079 : SquadBodyReplacement { protected override int Slot => 79; }
public sealed class SquadModel080 : SquadBodyReplacement { protected override int Slot => 80; }
public sealed class SquadModel081 : SquadBodyReplacement { protected override int Slot => 81; }
public sealed class SquadModel082 : SquadBodyReplacement { protected override int Slot => 82; }
public sealed class SquadModel083 : SquadBodyReplacement { protected override int Slot => 83; }
public sealed class SquadModel084 : SquadBodyReplacement { protected override int Slot => 84; }
public sealed class SquadModel085 : SquadBodyReplacement { protected override int Slot => 85; }
public sealed class SquadModel086 : SquadBodyReplacement { protected override int Slot => 86; }
public sealed class SquadModel087 : SquadBodyReplacement { protected override int Slot => 87; }
public sealed class SquadModel088 : SquadBodyReplacement { protected override int Slot => 88; }
public sealed class SquadModel089 : SquadBodyReplacement { protected override int Slot => 89; }
public sealed class SquadModel090 : SquadBodyReplacement { protected override int Slot => 90; }
public sealed class SquadModel091 : SquadBodyReplacement { protected override int Slot => 91; }
public sealed class SquadModel092 : SquadBodyReplacement { protected override int Slot => 92; }
