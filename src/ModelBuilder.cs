/*
 * Builds a hidden, persistent humanoid template GameObject from a SQPM mesh file, with its
 * skeleton reposed to match an LC player renderer. Build first reads the LC rest pose from the
 * player's bind poses through LcRestPose. It then creates the SQPM bone hierarchy and a skinned
 * mesh with one HDRP material per visible submesh, rotates the armature and then each bone segment
 * onto the LC directions, and only after that bakes an Avatar from the aligned pose. The two
 * bone-name maps meet on HumanBodyBones, which pairs each LC bone's rest rotation with its SQPM
 * bone. Loaded textures are shared between models through a static cache keyed by path and colour
 * space.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SquadPlayermodels;

internal static class ModelBuilder
{
    // SQPM bone names for each Unity humanoid bone.
    private static readonly Dictionary<HumanBodyBones, string> SquadHumanoid = BuildSquadHumanoidMap();

    // LC bone names → the same HumanBodyBones.
    private static readonly Dictionary<string, HumanBodyBones> LcHumanoid = new()
    {
        ["spine"]         = HumanBodyBones.Hips,
        ["spine.001"]     = HumanBodyBones.Spine,
        ["spine.002"]     = HumanBodyBones.Chest,
        ["spine.003"]     = HumanBodyBones.UpperChest,
        ["spine.004"]     = HumanBodyBones.Head,
        ["shoulder.L"]    = HumanBodyBones.LeftShoulder,
        ["arm.L_upper"]   = HumanBodyBones.LeftUpperArm,
        ["arm.L_lower"]   = HumanBodyBones.LeftLowerArm,
        ["hand.L"]        = HumanBodyBones.LeftHand,
        ["shoulder.R"]    = HumanBodyBones.RightShoulder,
        ["arm.R_upper"]   = HumanBodyBones.RightUpperArm,
        ["arm.R_lower"]   = HumanBodyBones.RightLowerArm,
        ["hand.R"]        = HumanBodyBones.RightHand,
        ["thigh.L"]       = HumanBodyBones.LeftUpperLeg,
        ["shin.L"]        = HumanBodyBones.LeftLowerLeg,
        ["foot.L"]        = HumanBodyBones.LeftFoot,
        ["toe.L"]         = HumanBodyBones.LeftToes,
        ["thigh.R"]       = HumanBodyBones.RightUpperLeg,
        ["shin.R"]        = HumanBodyBones.RightLowerLeg,
        ["foot.R"]        = HumanBodyBones.RightFoot,
        ["toe.R"]         = HumanBodyBones.RightToes,
        ["finger1.L"]     = HumanBodyBones.LeftThumbProximal,
        ["finger1.L.001"] = HumanBodyBones.LeftThumbDistal,
        ["finger2.L"]     = HumanBodyBones.LeftIndexProximal,
        ["finger2.L.001"] = HumanBodyBones.LeftIndexIntermediate,
        ["finger3.L"]     = HumanBodyBones.LeftMiddleProximal,
        ["finger3.L.001"] = HumanBodyBones.LeftMiddleIntermediate,
        ["finger4.L"]     = HumanBodyBones.LeftRingProximal,
        ["finger4.L.001"] = HumanBodyBones.LeftRingIntermediate,
        ["finger5.L"]     = HumanBodyBones.LeftLittleProximal,
        ["finger5.L.001"] = HumanBodyBones.LeftLittleIntermediate,
        ["finger1.R"]     = HumanBodyBones.RightThumbProximal,
        ["finger1.R.001"] = HumanBodyBones.RightThumbDistal,
        ["finger2.R"]     = HumanBodyBones.RightIndexProximal,
        ["finger2.R.001"] = HumanBodyBones.RightIndexIntermediate,
        ["finger3.R"]     = HumanBodyBones.RightMiddleProximal,
        ["finger3.R.001"] = HumanBodyBones.RightMiddleIntermediate,
        ["finger4.R"]     = HumanBodyBones.RightRingProximal,
        ["finger4.R.001"] = HumanBodyBones.RightRingIntermediate,
        ["finger5.R"]     = HumanBodyBones.RightLittleProximal,
        ["finger5.R.001"] = HumanBodyBones.RightLittleIntermediate,
    };

    // Parent/child segments whose directions are aligned to the LC rest pose.
    private static readonly (HumanBodyBones Parent, HumanBodyBones Child, string LcParent, string LcChild)[] PoseChain =
    {
        (HumanBodyBones.Spine, HumanBodyBones.Chest, "spine.001", "spine.002"),
        (HumanBodyBones.Chest, HumanBodyBones.UpperChest, "spine.002", "spine.003"),
        (HumanBodyBones.UpperChest, HumanBodyBones.Neck, "spine.003", "spine.004"),

        (HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, "thigh.L", "shin.L"),
        (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, "shin.L", "foot.L"),
        (HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes, "foot.L", "toe.L"),
        (HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, "thigh.R", "shin.R"),
        (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, "shin.R", "foot.R"),
        (HumanBodyBones.RightFoot, HumanBodyBones.RightToes, "foot.R", "toe.R"),

        (HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, "shoulder.L", "arm.L_upper"),
        (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, "arm.L_upper", "arm.L_lower"),
        (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, "arm.L_lower", "hand.L"),
        (HumanBodyBones.LeftHand, HumanBodyBones.LeftMiddleProximal, "hand.L", "finger3.L"),
        (HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, "finger1.L", "finger1.L.001"),
        (HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, "finger2.L", "finger2.L.001"),
        (HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, "finger3.L", "finger3.L.001"),
        (HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, "finger4.L", "finger4.L.001"),
        (HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, "finger5.L", "finger5.L.001"),

        (HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, "shoulder.R", "arm.R_upper"),
        (HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, "arm.R_upper", "arm.R_lower"),
        (HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, "arm.R_lower", "hand.R"),
        (HumanBodyBones.RightHand, HumanBodyBones.RightMiddleProximal, "hand.R", "finger3.R"),
        (HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, "finger1.R", "finger1.R.001"),
        (HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, "finger2.R", "finger2.R.001"),
        (HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, "finger3.R", "finger3.R.001"),
        (HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, "finger4.R", "finger4.R.001"),
        (HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, "finger5.R", "finger5.R.001"),
    };

    /// <summary>
    /// Fills the SQPM name table: six fixed torso and head entries, then per-side limb and finger
    /// entries built by string pattern. For example, Left with IndexIntermediate becomes
    /// LeftIndexIntermediate and maps to Bip01_L_Finger11.
    /// </summary>
    private static Dictionary<HumanBodyBones, string> BuildSquadHumanoidMap()
    {
        Dictionary<HumanBodyBones, string> map = new()
        {
            [HumanBodyBones.Hips] = "Bip01_Pelvis",
            [HumanBodyBones.Spine] = "Bip01_Spine",
            [HumanBodyBones.Chest] = "Bip01_Spine1",
            [HumanBodyBones.UpperChest] = "Bip01_Spine2",
            [HumanBodyBones.Neck] = "Bip01_Neck",
            [HumanBodyBones.Head] = "Bip01_Head",
        };

        foreach ((string Side, string Prefix) in new[] { ("Left", "L"), ("Right", "R") })
        {
            // Enum.Parse turns Side plus the humanoid suffix into the enum member, so "Left" +
            // "UpperLeg" selects LeftUpperLeg. A suffix that forms no member name makes Parse
            // throw when the static initializer runs.
            void Add(string human, string bone)
                => map[(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones), Side + human)] = "Bip01_" + Prefix + "_" + bone;

            Add("UpperLeg", "Thigh");
            Add("LowerLeg", "Calf");
            Add("Foot", "Foot");
            Add("Toes", "Toe0");
            Add("Shoulder", "Clavicle");
            Add("UpperArm", "UpperArm");
            Add("LowerArm", "Forearm");
            Add("Hand", "Hand");

            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            string[] segments = { "Proximal", "Intermediate", "Distal" };
            // Finger index f picks FingerN and segment s appends s except for the proximal
            // segment: Thumb gives Finger0, Finger01 and Finger02, and Little gives Finger4,
            // Finger41 and Finger42.
            for (int f = 0; f < 5; f++)
                for (int s = 0; s < 3; s++)
                    Add(fingers[f] + segments[s], s == 0
                        ? $"Finger{f}"
                        : $"Finger{f}{s}");
        }

        return map;
    }

    /// <summary>
    /// Requires the SQPM file to contain every bone that Squad looks up (hips, head, feet and upper
    /// arms at least) and the player renderer to carry the spine, spine.004 and both upper arm
    /// bones. Otherwise a dictionary lookup throws before the template is finished.
    /// </summary>
    public static GameObject Build(ModelDefinition def, SkinnedMeshRenderer playerRenderer)
    {
        LcRestPose target = LcRestPose.FromRenderer(playerRenderer);
        SqpmFile file = SqpmFile.Load(Path.Combine(def.Folder, def.Mesh));

        GameObject root = new("SquadModel_" + def.Id);
        // Kept inactive while components are added, so they are not activated on a half-built
        // object; the SetActive(true) at the end enables everything at once.
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);

        Transform armature = new GameObject("Armature").transform;
        armature.SetParent(root.transform, false);

        // Creates every bone before any parenting, because a bone's parent index may point past
        // its own. A single pass could then reach a slot that is still null.
        Transform[] bones = new Transform[file.BoneNames.Length];
        for (int i = 0; i < bones.Length; i++)
            bones[i] = new GameObject(file.BoneNames[i]).transform;
        for (int i = 0; i < bones.Length; i++)
        {
            int parent = file.BoneParents[i];
            // A negative parent index marks a root bone, which is placed directly under the
            // armature.
            bones[i].SetParent(parent >= 0 ? bones[parent] : armature, false);
            bones[i].localPosition = file.BonePositions[i];
            bones[i].localRotation = file.BoneRotations[i];
            bones[i].localScale = file.BoneScales[i];
        }

        // Duplicate bone names in the file make ToDictionary throw. Squad throws
        // KeyNotFoundException for a humanoid bone whose SQPM name is absent.
        Dictionary<string, Transform> byName = bones.ToDictionary(
            b => b.name, b => b);
        Transform Squad(HumanBodyBones hb) => byName[SquadHumanoid[hb]];

        // When several definitions share a material name, the first one wins.
        Dictionary<string, MaterialDefinition> mats = def.Materials
            .GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First());
        // A submesh stays visible unless a definition with its material name exists and is marked
        // Hidden, so material names without a definition are kept and get default settings.
        List<int> visible = Enumerable.Range(0, file.SubmeshMaterials.Length).Where(s =>
            !mats.TryGetValue(file.SubmeshMaterials[s], out MaterialDefinition md) || !md.Hidden).ToList();

        // Submeshes follow the SQPM material table; materials flagged Hidden
        // are left out.
        Mesh mesh = new()
        {
            name = def.Id,
            indexFormat = IndexFormat.UInt32,
            vertices = file.Positions,
            normals = file.Normals,
            uv = file.UVs,
            boneWeights = file.Weights,
            bindposes = file.BindPoses,
            subMeshCount = visible.Count,
        };
        // Visible submeshes are renumbered densely. With file materials A, B (hidden) and C,
        // visible is [0, 2], so file submesh 2 becomes mesh submesh 1. sharedMaterials below is
        // built from the same list, so indices still line up.
        int submesh = 0;
        foreach (int s in visible)
            mesh.SetTriangles(file.SubmeshIndices[s], submesh++, false);
        mesh.RecalculateTangents(); // the HDRP lit shader wants real tangents
        // Bounds are recalculated here because SetTriangles was told not to compute them.
        mesh.RecalculateBounds();
        // Must come after tangents and bounds: passing true releases the CPU-side copy, so scripts
        // can no longer read or modify the mesh afterwards.
        mesh.UploadMeshData(true);

        GameObject body = new("Body");
        body.transform.SetParent(armature, false);
        SkinnedMeshRenderer skinned = body.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = mesh;
        skinned.bones = bones;
        skinned.rootBone = Squad(HumanBodyBones.Hips);
        skinned.sharedMaterials = visible.Select(s =>
            CreateMaterial(def, mats.GetValueOrDefault(file.SubmeshMaterials[s]), playerRenderer.sharedMaterial)).ToArray();
        skinned.updateWhenOffscreen = true;
        // The template never draws; updateWhenOffscreen keeps bounds following the skinned pose.
        skinned.forceRenderingOff = true;

        // Rotate the armature so the model's shoulder line and spine axis
        // line up with those of the LC rest pose.
        Vector3 squadRight = Local(root, Squad(HumanBodyBones.RightUpperArm)) - Local(root, Squad(HumanBodyBones.LeftUpperArm));
        // Measured before the armature is rotated, in root space with the armature still at
        // identity rotation.
        Vector3 squadUp = Local(root, Squad(HumanBodyBones.Head)) - Local(root, Squad(HumanBodyBones.Hips));
        Vector3 lcRight = target.Right;
        Vector3 lcUp = target.Up;
        // Basis(lcRight, lcUp) times the inverse of Basis(squadRight, squadUp) carries the model's
        // right/up frame onto the LC frame. LookRotation orthogonalises up against forward, so the
        // spine and shoulder vectors need not be exactly perpendicular.
        armature.localRotation = Basis(lcRight, lcUp)
                               * Quaternion.Inverse(Basis(squadRight, squadUp));

        // Turn each segment onto the direction of its LC counterpart.
        foreach ((HumanBodyBones parent, HumanBodyBones child, string lcParent, string lcChild) in PoseChain)
        {
            // Segments whose LC bones are absent from the player renderer keep the pose they
            // already have.
            if (!target.Has(lcParent) || !target.Has(lcChild))
                continue;
            Transform tBone = Squad(parent);
            // The root is still at the origin with identity rotation, so root-local directions can
            // be combined with world rotations directly. Entries run parent before child, so each
            // segment is measured after the segments above it have been turned.
            Vector3 squad = Local(root, Squad(child)) - Local(root, tBone);
            Vector3 lc = target.Position(lcChild) - target.Position(lcParent);
            // Skips segments shorter than 1e-5 units (squared length under 1e-10), where
            // FromToRotation has no meaningful direction.
            if (squad.sqrMagnitude < 1e-10f || lc.sqrMagnitude < 1e-10f)
                continue;

            // Pre-multiplying turns the bone in world space, which also carries along every child
            // bone.
            tBone.rotation = Quaternion.FromToRotation(squad, lc) * tBone.rotation;
        }

        // Humanoid Avatar, built from the aligned skeleton.
        Animator animator = root.AddComponent<Animator>();
        // Built only now, so the avatar's rest pose is the aligned skeleton rather than the file's
        // pose.
        animator.avatar = BuildAvatar(root);
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        // Each mapped bone keeps its rotation relative to the LC rest pose
        // as a corrective offset.
        foreach (KeyValuePair<string, HumanBodyBones> hb in LcHumanoid)
        {
            // Skips LC bones the renderer lacks or whose humanoid bone has no SQPM name.
            if (!target.Has(hb.Key) || !SquadHumanoid.TryGetValue(hb.Value, out string sqName))
                continue;
            Transform t = byName[sqName];
            // The inverse of the LC rest rotation times the aligned world rotation gives the SQPM
            // bone's rotation expressed relative to the LC bone.
            Quaternion offset = Quaternion.Inverse(target.Rotation(hb.Key)) * t.rotation;

            // An existing RotationOffset is reused, so each bone carries a single one.
            RotationOffset existing = t.gameObject.GetComponent<RotationOffset>() ?? t.gameObject.AddComponent<RotationOffset>();
            existing.offset = offset;
        }

        // Heights are measured along the LC up axis from the midpoint of the feet.
        SquadModelInfo info = root.AddComponent<SquadModelInfo>();
        Vector3 feet = (Local(root, Squad(HumanBodyBones.LeftFoot)) + Local(root, Squad(HumanBodyBones.RightFoot))) * 0.5f;
        // Dotted with the unit LC up vector. For example, a head at (0, 1.7, 0), feet midpoint (0,
        // 0.05, 0) and up (0, 1, 0) give HeadHeight 1.65.
        info.HeadHeight = Vector3.Dot(Local(root, Squad(HumanBodyBones.Head)) - feet, target.Up);
        info.HipsHeight = Vector3.Dot(Local(root, Squad(HumanBodyBones.Hips)) - feet, target.Up);
        info.ModelId = def.Id;
        root.AddComponent<OffsetBuilder>().GenerateViewModel =
            Plugin.FirstPersonArms.Value;

        // The template is parked far below the map.
        root.transform.position = new Vector3(0f, -2000f, 0f);
        // Activating last lets the added components start with mesh, avatar, offsets and info
        // already in place.
        root.SetActive(true);
        return root;
    }

    // Local position of a template transform relative to the model root.
    private static Vector3 Local(GameObject root, Transform t)
        => root.transform.InverseTransformPoint(t.position);

    // Rotation whose forward is right × up and whose up is the given up axis.
    private static Quaternion Basis(Vector3 right, Vector3 up)
        => Quaternion.LookRotation(Vector3.Cross(right, up), up);

    /// <summary>
    /// The skeleton lists every transform under root, including root, Armature and Body, with their
    /// current local values. The human list has one entry per SquadHumanoid mapping, named through
    /// HumanTrait.BoneName, which is indexed by HumanBodyBones value.
    /// </summary>
    private static Avatar BuildAvatar(GameObject root)
    {
        SkeletonBone[] skeleton = root.GetComponentsInChildren<Transform>(true)
            .Select(t => new SkeletonBone
            {
                name = t.name,
                position = t.localPosition,
                rotation = t.localRotation,
                scale = t.localScale,
            })
            .ToArray();
        string[] humanNames = HumanTrait.BoneName;
        HumanBone[] human = SquadHumanoid.Select(kv => new HumanBone
        {
            humanName = humanNames[(int)kv.Key],
            boneName = kv.Value,
            limit = new HumanLimit { useDefaultValues = true },
        }).ToArray();

        HumanDescription description = new()
        {
            skeleton = skeleton,
            human = human,
            upperArmTwist = 0.5f, lowerArmTwist = 0.5f,
            upperLegTwist = 0.5f, lowerLegTwist = 0.5f,
            armStretch = 0.05f, legStretch = 0.05f,
            feetSpacing = 0f,
            hasTranslationDoF = false,
        };

        Avatar avatar = AvatarBuilder.BuildHumanAvatar(root, description);
        avatar.name = root.name + "Avatar";
        // An invalid or non-human avatar is logged but still returned and assigned to the
        // Animator.
        if (!avatar.isValid || !avatar.isHuman)
            Plugin.Log.LogError($"Humanoid avatar for {root.name} is invalid (valid={avatar.isValid}, human={avatar.isHuman})");
        return avatar;
    }

    // ---------------------------------------------------------------
    // Material construction
    //
    // Each material starts as a copy of the player's HDRP material; maps the
    // model does not use are cleared before its own textures are applied.
    // ---------------------------------------------------------------

    private static Material CreateMaterial(ModelDefinition def, MaterialDefinition? md, Material playerMaterial)
    {
        // Copies the player's material so shader and HDRP settings carry over; the copy is then
        // adjusted without touching the original.
        Material m = new(playerMaterial);
        m.name = md?.Name ?? "SquadDefault";

        foreach (string unused in new[] { "_DetailMap", "_EmissiveColorMap", "_BentNormalMap",
            "_SpecularColorMap", "_ThicknessMap", "_CoatMaskMap" })
            if (m.HasProperty(unused)) m.SetTexture(unused, null);
        if (m.HasProperty("_EmissiveColor"))
            m.SetColor("_EmissiveColor", Color.black);
        m.DisableKeyword("_DETAIL_MAP");
        m.DisableKeyword("_EMISSIVE_COLOR_MAP");

        // A submesh without a definition gets a freshly constructed MaterialDefinition, so every
        // read below sees a non-null definition.
        md ??= new MaterialDefinition();

        // Color needs at least three components; a missing fourth component means an alpha of 1.
        Color color = new(md.Color[0], md.Color[1], md.Color[2], md.Color.Length > 3 ? md.Color[3] : 1f);
        m.SetColor("_BaseColor", color);
        m.color = color;

        // With no albedo, a white texture leaves the base colour as the only tint.
        Texture2D albedo = md.Albedo is null ? Texture2D.whiteTexture : LoadTexture(def, md.Albedo, false);
        m.SetTexture("_BaseColorMap", albedo);
        m.mainTexture = albedo;
        m.SetTextureScale("_BaseColorMap", Vector2.one);
        m.SetTextureOffset("_BaseColorMap", Vector2.zero);

        if (md.Normal is not null)
        {
            // Normal and mask maps hold data rather than colour, so they are loaded as linear
            // textures and cached separately from sRGB loads of the same file.
            m.SetTexture("_NormalMap", LoadTexture(def, md.Normal, true));
            m.SetFloat("_NormalScale", 1f);
            m.EnableKeyword("_NORMALMAP");
            m.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
        }
        else
        {
            m.SetTexture("_NormalMap", null);
            m.DisableKeyword("_NORMALMAP");
        }

        if (md.Mask is not null)
        {
            // The mask map's metallic and smoothness channels are remapped to
            // [0, Metallic] and [0, Smoothness].
            m.SetTexture("_MaskMap", LoadTexture(def, md.Mask, true));
            m.EnableKeyword("_MASKMAP");
            // Scales mask channels into the configured range. With Metallic 0.8, a mask value of
            // 0.5 yields 0.4 metallic.
            m.SetFloat("_MetallicRemapMin", 0f);
            m.SetFloat("_MetallicRemapMax", md.Metallic);
            m.SetFloat("_SmoothnessRemapMin", 0f);
            m.SetFloat("_SmoothnessRemapMax", md.Smoothness);
            m.SetFloat("_AORemapMin", 0f);
            m.SetFloat("_AORemapMax", 1f);
        }
        else
        {
            m.SetTexture("_MaskMap", null);
            m.DisableKeyword("_MASKMAP");
            // Without a mask map, the scalar values apply uniformly.
            m.SetFloat("_Metallic", md.Metallic);
            m.SetFloat("_Smoothness", md.Smoothness);
        }

        // Cutout discards pixels whose alpha is below 0.5; the property and the keyword are set
        // together.
        m.SetFloat("_AlphaCutoffEnable", md.Cutout ? 1f : 0f);
        m.SetFloat("_AlphaCutoff", 0.5f);
        if (md.Cutout) m.EnableKeyword("_ALPHATEST_ON");
        else m.DisableKeyword("_ALPHATEST_ON");

        m.SetFloat("_DoubleSidedEnable", md.DoubleSided ? 1f : 0f);
        m.SetFloat("_CullMode", md.DoubleSided ? 0f : 2f);        // Off : Back
        m.SetFloat("_CullModeForward", md.DoubleSided ? 0f : 2f);
        m.doubleSidedGI = md.DoubleSided;

        // Re-derive the HDRP keywords from the properties just set.
        HDMaterial.ValidateMaterial(m);
        return m;
    }

    /// <summary>
    /// Returns a mip-mapped, compressed texture for a file relative to the model folder. A cached
    /// copy is reused if it still exists, and on a decode failure an error is logged and the shared
    /// white texture is returned.
    /// </summary>
    private static Texture2D LoadTexture(ModelDefinition def, string file, bool linear)
    {
        string path = Path.GetFullPath(Path.Combine(def.Folder, file));
        // Keyed by full path plus colour space, so the same file loaded for albedo
        // (…/skin.png|srgb) and as data (…/skin.png|lin) yields two textures.
        string key = path + (linear ? "|lin" : "|srgb");
        // The != null check catches a cached texture that has since been destroyed, which then
        // gets reloaded.
        if (TextureCache.TryGetValue(key, out Texture2D cached) && cached != null)
            return cached;

        // The 2×2 size is a placeholder; LoadImage resizes the texture to the image's dimensions.
        Texture2D tex = new(2, 2, TextureFormat.RGBA32, true, linear) { name = Path.GetFileNameWithoutExtension(file) };
        // Failed loads are not cached, so each later request tries the file again.
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
        {
            Plugin.Log.LogError($"Could not load texture {path}");
            Object.Destroy(tex);
            return Texture2D.whiteTexture;
        }
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        tex.Compress(true);
        // Rebuilds mipmaps and passing true releases the CPU copy, making the texture unreadable
        // from script afterwards.
        tex.Apply(true, true);
        Object.DontDestroyOnLoad(tex);
        TextureCache[key] = tex;
        return tex;
    }

    /// <summary>
    /// Shared across every built model, so the same texture file used by several models is decoded
    /// once per colour space.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> TextureCache = new();
}

// Rest orientation of an LC player skeleton, derived straight from the
// renderer's bind poses.
internal sealed class LcRestPose
{
    /// <summary>
    /// Inverse bind poses per bone name, mapping bone space to mesh space; column 3 is the bone's
    /// rest position.
    /// </summary>
    private readonly Dictionary<string, Matrix4x4> _rest = new();
    /// <summary>
    /// The raw bind poses under the same names.
    /// </summary>
    private readonly Dictionary<string, Matrix4x4> _bind = new();

    public Vector3 Up { get; private set; }

    public Vector3 Right { get; private set; }

    /// <summary>
    /// Reads only the shared mesh's bind poses and the renderer's bone names, not the bones'
    /// current transforms. The result therefore reflects the rest pose whatever animation is
    /// playing.
    /// </summary>
    public static LcRestPose FromRenderer(SkinnedMeshRenderer r)
    {
        LcRestPose target = new();
        Matrix4x4[] bindposes = r.sharedMesh.bindposes;
        Transform[] bones = r.bones;
        // Stops at the shorter of the two arrays, and null bone slots are skipped.
        for (int i = 0; i < bones.Length && i < bindposes.Length; i++)
        {
            if (bones[i] == null)
                continue;
            string name = bones[i].name;
            // The ragdoll root stands in for the spine root.
            if (name.Contains("PlayerRagdoll") && !target._rest.ContainsKey("spine"))
                name = "spine";
            // A later bone with the same name overwrites an earlier entry, so a real spine bone
            // replaces the ragdoll root if it comes afterwards.
            target._rest[name] = bindposes[i].inverse;
            target._bind[name] = bindposes[i];
        }

        // Throws KeyNotFoundException when spine, spine.004 or either upper arm is missing from
        // the renderer.
        target.Up = (target.Position("spine.004") - target.Position("spine")).normalized;
        Vector3 leftToRight = target.Position("arm.R_upper") - target.Position("arm.L_upper");
        // Projecting onto the plane normal to Up makes Right exactly perpendicular to Up, even if
        // the shoulders are not level with the spine axis.
        target.Right = Vector3.ProjectOnPlane(leftToRight, target.Up).normalized;
        return target;
    }

    public bool Has(string bone) => _rest.ContainsKey(bone);

    public Vector3 Position(string bone) => _rest[bone].GetColumn(3);

    /// <summary>
    /// The orientation part of the inverse bind pose, that is, the bone's rest rotation in mesh
    /// space.
    /// </summary>
    public Quaternion Rotation(string bone) => _rest[bone].rotation;

    public Matrix4x4 BindPose(string bone) => _bind[bone];
}
