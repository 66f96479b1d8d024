// Stand-in for the LethalLib mod: registered unlockables join the round's list and get a store keyword and buy
// node in the terminal. Not LethalLib.
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.2")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("evaisa.lethallib").PatchAll(typeof(Modules.Unlockables));
        }
    }
}

namespace LethalLib.Modules
{
    public enum StoreType
    {
        ShipUpgrade,
    }

    [HarmonyPatch]
    public static class Unlockables
    {
        private static readonly List<Tuple<UnlockableItem, int>> Registered = new List<Tuple<UnlockableItem, int>>();

        /// <summary>
        /// The store type and the three terminal nodes are ignored and only the unlockable and
        /// price are kept; AddKeywords makes its own buy node, while LethalLib uses the nodes it is
        /// given.
        /// </summary>
        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType, TerminalNode buyNode1, TerminalNode buyNode2, TerminalNode itemInfo, int price)
        {
            Registered.Add(Tuple.Create(unlockable, price));
        }

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void AddToRound(StartOfRound __instance)
        {
            __instance.unlockablesList.unlockables.AddRange(Registered.Select(registered => registered.Item1));
        }

        /// <summary>Each unlockable's name, lower case with dashes for spaces, becomes a noun of "buy".</summary>
        [HarmonyPatch(typeof(Terminal), "Awake")]
        [HarmonyPostfix]
        private static void AddKeywords(Terminal __instance)
        {
            TerminalNodesList nodes = __instance.terminalNodes;
            TerminalKeyword buy = Array.Find(nodes.allKeywords, keyword => keyword.word == "buy");
            foreach (Tuple<UnlockableItem, int> registered in Registered)
            {
                string word = registered.Item1.unlockableName.ToLowerInvariant().Replace(" ", "-");
                if (Array.Exists(nodes.allKeywords, keyword => keyword.word == word))
                {
                    continue;
                }
                TerminalKeyword noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.name = word;
                noun.word = word;
                noun.defaultVerb = buy;
                TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                node.displayText = "You have requested to order " + registered.Item1.unlockableName + ". Total cost of item: $" + registered.Item2 + ".";
                nodes.allKeywords = nodes.allKeywords.Append(noun).ToArray();
                buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun { noun = noun, result = node }).ToArray();
            }
        }
    }
}
