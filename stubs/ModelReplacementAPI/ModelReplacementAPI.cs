// Replacement for ModelReplacementAPI: suit name -> body replacement type, the swap of a
// player's body replacement when the game switches the player's suit, the model's hips placed at
// the player's once, and the first-person view model. Bones are not followed.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        static readonly Dictionary<string, Type> SuitTypes = [];

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            if (!typeof(BodyReplacementBase).IsAssignableFrom(bodyReplacementType))
                throw new ArgumentException($"{bodyReplacementType} is not a BodyReplacementBase");
            SuitTypes[suitNameToReplace] = bodyReplacementType;
        }

        /// <summary>
        /// Called by the game when a player's suit changes: the current body replacement and its
        /// model and view model go, the vanilla arms come back on, and the new suit's type, if one is
        /// registered, is added to the player.
        /// </summary>
        public static void SetPlayerSuit(PlayerControllerB player, string suitName)
        {
            var current = player.GetComponent<BodyReplacementBase>();
            if (current != null)
            {
                UnityEngine.Object.Destroy(current.replacementModel);
                UnityEngine.Object.Destroy(current.replacementViewModel);
                UnityEngine.Object.Destroy(current);
                player.thisPlayerModelArms.enabled = true;
            }
            if (SuitTypes.TryGetValue(suitName, out var type)) player.gameObject.AddComponent(type);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;
        public GameObject replacementViewModel;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected virtual void AddModelScripts() { }

        void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            replacementModel = Instantiate(LoadAssetsAndReturnModel());
            replacementModel.transform.position = controller.transform.position;
            replacementModel.transform.rotation = controller.transform.rotation;
            AddModelScripts();

            // The model's root bone goes to the player's spine bone, shifted by the offset src/ set.
            var offsets = replacementModel.GetComponent<OffsetBuilder>();
            var rootBone = replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].rootBone;
            var spine = controller.thisPlayerModel.bones.First(b => b != null && b.name == "spine");
            replacementModel.transform.position += spine.position + spine.TransformVector(offsets.rootPositionOffset) - rootBone.position;
            if (offsets.GenerateViewModel)
            {
                replacementViewModel = Instantiate(replacementModel);
                controller.thisPlayerModelArms.enabled = false;
            }
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public sealed class OffsetBuilder : MonoBehaviour
    {
        public Vector3 rootPositionOffset;
        public bool GenerateViewModel;
    }

    public sealed class RotationOffset : MonoBehaviour
    {
        public Quaternion offset;
    }
}
