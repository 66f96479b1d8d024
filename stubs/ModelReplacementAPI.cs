// Stand-in for the ModelReplacementAPI mod: suit names bound to body replacements, which a player gets when
// switching to that suit, and the body that swaps in its model and carries the held item. Not ModelReplacementAPI.
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement.Scripts.Player;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ModelReplacement
{
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.7")]
    public class ModelReplacementAPI : BaseUnityPlugin
    {
        internal static readonly Dictionary<string, Type> SuitBodies = new Dictionary<string, Type>();

        private void Awake()
        {
            Harmony harmony = new Harmony("meow.ModelReplacementAPI");
            harmony.PatchAll(typeof(SuitSwitchPatch));
            harmony.PatchAll(typeof(Patches.LocateHeldObjectsOnModelReplacementPatch));
        }

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type)
        {
            SuitBodies[suitNameToReplace] = type;
        }
    }

    [HarmonyPatch(typeof(UnlockableSuit), nameof(UnlockableSuit.SwitchSuitForPlayer))]
    internal static class SuitSwitchPatch
    {
        /// <summary>Replaces the player's body with the one bound to the new suit's name, if any.</summary>
        [HarmonyPostfix]
        private static void SetBody(PlayerControllerB player, int suitID)
        {
            UnityEngine.Object.Destroy(player.GetComponent<BodyReplacementBase>());
            Type body;
            if (ModelReplacementAPI.SuitBodies.TryGetValue(StartOfRound.Instance.unlockablesList.unlockables[suitID].unlockableName, out body))
            {
                player.gameObject.AddComponent(body);
            }
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;
        public GameObject replacementViewModel;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected virtual ViewModelUpdater GetViewModelUpdater()
        {
            return new ViewModelUpdater();
        }

        protected virtual void Start()
        {
            controller = GetComponent<PlayerControllerB>();
            GameObject model = LoadAssetsAndReturnModel();
            replacementModel = UnityEngine.Object.Instantiate(model);
            replacementViewModel = new GameObject(model.name + "ViewModel");
            GetViewModelUpdater();
        }

        protected virtual void OnDestroy()
        {
            UnityEngine.Object.Destroy(replacementModel);
            UnityEngine.Object.Destroy(replacementViewModel);
        }

        protected void LateUpdate()
        {
            // The model follows the player.
            replacementModel.transform.position = controller.transform.position;
            UpdateItemTransform();
        }

        /// <summary>Puts the item in the player's current slot at the model.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateItemTransform()
        {
            GrabbableObject heldItem = controller.ItemSlots[controller.currentItemSlot];
            if (heldItem != null)
            {
                heldItem.transform.position = replacementModel.transform.position;
            }
        }
    }
}

namespace ModelReplacement.Patches
{
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LateUpdate))]
    public static class LocateHeldObjectsOnModelReplacementPatch
    {
        /// <summary>An item in its holder's current slot stays at the holder's replacement model.</summary>
        [HarmonyPostfix]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LateUpdatePatch(GrabbableObject __instance)
        {
            PlayerControllerB player = __instance.playerHeldBy;
            BodyReplacementBase body = player == null ? null : player.GetComponent<BodyReplacementBase>();
            if (body == null || body.replacementModel == null)
            {
                return;
            }
            if (player.ItemSlots[player.currentItemSlot] == __instance)
            {
                __instance.transform.position = body.replacementModel.transform.position;
            }
        }
    }
}

namespace ModelReplacement.Scripts.Player
{
    public class ViewModelUpdater
    {
    }
}
