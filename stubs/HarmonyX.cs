// Stand-in for HarmonyX's Harmony.PatchAll(Type), which BepInEx's Harmony has and Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches of one [HarmonyPatch] class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
