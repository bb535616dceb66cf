// Stand-in for the Unity engine's animation types: Animator and the humanoid Avatar builder.
// Bones do not move; building an Avatar checks that every human bone names a skeleton bone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

public sealed class Animator : Component
{
    readonly Dictionary<string, int> _integers = [];

    public Avatar avatar { get; set; }
    public AnimatorCullingMode cullingMode { get; set; }

    /// <summary>
    /// Only stores the value; unlike Unity, nothing reads it and no bone moves.
    /// </summary>
    public void SetInteger(string name, int value) => _integers[name] = value;
}

public sealed class Avatar : Object
{
    public bool isValid { get; internal set; }
    public bool isHuman { get; internal set; }
}

public static class AvatarBuilder
{
    public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
    {
        var names = new HashSet<string>(humanDescription.skeleton.Select(b => b.name));
        // Valid when each mapped name is in the skeleton list, even when the mapping is empty;
        // Unity also requires the mandatory bones, such as Hips and Head, and finds them under the
        // GameObject.
        var ok = humanDescription.human.All(h => names.Contains(h.boneName));
        return new Avatar { isValid = ok, isHuman = ok };
    }
}

public struct SkeletonBone
{
    public string name;
    public Vector3 position;
    public Quaternion rotation;
    public Vector3 scale;
}

public struct HumanLimit
{
    public bool useDefaultValues;
}

public struct HumanBone
{
    public string humanName;
    public string boneName;
    public HumanLimit limit;
}

public struct HumanDescription
{
    public SkeletonBone[] skeleton;
    public HumanBone[] human;
    public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist;
    public float armStretch, legStretch, feetSpacing;
    public bool hasTranslationDoF;
}

public static class HumanTrait
{
    /// <summary>The human bone names, indexed by HumanBodyBones.</summary>
    public static string[] BoneName => Enum.GetNames(typeof(HumanBodyBones)).Where(n => n != nameof(HumanBodyBones.LastBone)).ToArray();
}

public enum HumanBodyBones
{
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest,
    Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm,
    LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
    LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate,
    LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal,
    LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
    RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate,
    RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal,
    RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
    UpperChest, LastBone,
}
