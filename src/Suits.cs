/*
 * Sells character models as store suits and makes ModelReplacement draw them. Initialize checks
 * that LethalLib and ModelReplacementAPI are loaded, then binds config for each suit definition.
 * For each enabled suit it loads the bundle beside the assembly, registers a LethalLib unlockable
 * that shows the rack material, and records the prefab under the suit's body replacement type,
 * which is also bound through ModelReplacementAPI. Once at least one suit has registered, it
 * applies two patch classes. One adds terminal spellings without punctuation. The other rewrites
 * ModelReplacement's held-item reads so that an out-of-range slot resolves to the player's
 * ItemOnlySlot. SuitBodyReplacement looks up its prefab by its runtime type and keeps a parked
 * copy until Start has run.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using ModelReplacement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;
using Material = UnityEngine.Material;

namespace FennoLia
{
    /// <summary>
    /// One purchasable character model: the local prefab becomes a store unlockable and the ModelReplacement
    /// body that swaps it in around the player.
    /// </summary>
    internal sealed class SuitDefinition
    {
        /// <summary>
        /// Used as the unlockable name, as the suit name given to ModelReplacementAPI, and as the
        /// source of the terminal spellings.
        /// </summary>
        internal readonly string StoreName;
        /// <summary>
        /// Holds both the enable and the price entry. Distinct sections keep the shared "Suit
        /// Price" key from colliding between suits.
        /// </summary>
        internal readonly string ConfigSection;
        internal readonly string EnableKey;
        internal readonly string EnableDescription;
        internal readonly string PriceDescription;
        internal readonly int DefaultPrice;
        /// <summary>
        /// Resolved against the directory of the executing assembly, not against the game folder.
        /// </summary>
        internal readonly string BundleFilename;
        internal readonly string PrefabName;
        /// <summary>Lives in the same bundle as the prefab and backs the rack canister's own renderer.</summary>
        internal readonly string RackMaterialName;
        /// <summary>
        /// Key into the prefab table and the type bound to the suit name. It must match the runtime
        /// type of the body replacement exactly, because the lookup uses GetType().
        /// </summary>
        internal readonly Type BodyReplacement;

        internal SuitDefinition(string storeName, string configSection, string enableKey, string enableDescription, string priceDescription, int defaultPrice, string bundleFilename, string prefabName, string rackMaterialName, Type bodyReplacement)
        {
            StoreName = storeName;
            ConfigSection = configSection;
            EnableKey = enableKey;
            EnableDescription = enableDescription;
            PriceDescription = priceDescription;
            DefaultPrice = defaultPrice;
            BundleFilename = bundleFilename;
            PrefabName = prefabName;
            RackMaterialName = rackMaterialName;
            BodyReplacement = bodyReplacement;
        }
    }

    /// <summary>Makes ModelReplacement read the held item through UtilityBelt.ItemInSlot, so a slot outside ItemSlots resolves to ItemOnlySlot.</summary>
    [HarmonyPatch]
    internal static class SuitHeldItemPatches
    {
        /// <summary>
        /// How many instructions after an ItemSlots load the currentItemSlot load may appear. The ItemSlots load
        /// becomes a no-op and the following array read becomes a call to UtilityBelt.ItemInSlot.
        /// </summary>
        private const int MaxIndexLoadDistance = 4;

        [HarmonyPatch(typeof(BodyReplacementBase), "UpdateItemTransform")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> UpdateItemTransformTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // Both transpilers share one rewrite. Each logs whether its target method still
            // matched the expected pattern.
            return ReadSlotThroughUtilityBelt(instructions, original);
        }

        [HarmonyPatch(typeof(ModelReplacement.Patches.LocateHeldObjectsOnModelReplacementPatch), "LateUpdatePatch")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> LocateHeldObjectTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return ReadSlotThroughUtilityBelt(instructions, original);
        }

        private static IEnumerable<CodeInstruction> ReadSlotThroughUtilityBelt(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            FieldInfo itemSlots = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.ItemSlots));
            FieldInfo currentItemSlot = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.currentItemSlot));
            MethodInfo itemInSlot = AccessTools.Method(typeof(UtilityBelt), nameof(UtilityBelt.ItemInSlot));

            // Copied into a list so that instructions can be changed in place and searched by
            // index.
            List<CodeInstruction> result = new List<CodeInstruction>(instructions);
            int rewritten = 0;
            for (int i = 0; i < result.Count; i++)
            {
                if (!result[i].LoadsField(itemSlots))
                {
                    continue;
                }

                // The search count is capped both by the window and by the instructions left, so
                // an ItemSlots load near the end cannot overrun. For example, with Count 10 and i
                // 7 the count is Math.Min(4, 2) = 2, which searches indices 8 and 9.
                int indexLoad = result.FindIndex(i + 1, Math.Min(MaxIndexLoadDistance, result.Count - i - 1), instruction => instruction.LoadsField(currentItemSlot));
                // The rewrite applies only when the element read comes directly after the
                // slot-index load, which is the shape of ItemSlots[currentItemSlot].
                if (indexLoad < 0 || indexLoad + 1 >= result.Count || result[indexLoad + 1].opcode != OpCodes.Ldelem_Ref)
                {
                    continue;
                }

                // The ItemSlots load becomes a no-op, so the player reference it would have
                // consumed stays on the stack. The call then takes player and slot and pushes a
                // GrabbableObject, the same stack shape the array read left. Changing the opcode
                // instead of removing the instruction keeps the indices and any labels on it.
                result[i].opcode = OpCodes.Nop;
                result[i].operand = null;
                result[indexLoad + 1].opcode = OpCodes.Call;
                result[indexLoad + 1].operand = itemInSlot;
                rewritten++;
            }

            string method = original.DeclaringType?.Name + "." + original.Name;
            // When nothing matched, the original instructions are returned unchanged and only a
            // warning is logged.
            if (rewritten == 0)
            {
                Plugin.Log.LogWarning("Utility belt guard: " + method + " no longer reads ItemSlots[currentItemSlot]; left unchanged.");
            }
            else
            {
                Plugin.Log.LogInfo("Utility belt guard: " + method + " reads the utility belt item through ItemOnlySlot.");
            }
            return result;
        }
    }

    /// <summary>Shared registration and model loading for the MITEZO suits.</summary>
    internal static class Suits
    {
        internal const string LethalLibGuid = "evaisa.lethallib";
        internal const string ModelReplacementApiGuid = "meow.ModelReplacementAPI";

        private const string PriceKey = "Suit Price";

        /// <summary>
        /// Filled by RegisterSuit and read by SuitBodyReplacement through ModelPrefabFor. A later
        /// registration under the same type replaces the earlier prefab.
        /// </summary>
        private static readonly Dictionary<Type, GameObject> ModelPrefabs = new Dictionary<Type, GameObject>();

        /// <summary>
        /// Filled in registration order. If it is empty after RegisterAll, neither patch class is
        /// applied.
        /// </summary>
        private static readonly List<string> StoreNames = new List<string>();

        /// <summary>The model a body replacement gives its suit, or null if that body is not an MITEZO suit.</summary>
        internal static GameObject ModelPrefabFor(Type bodyReplacement)
        {
            GameObject model;
            // A type with no entry, for example a suit disabled by config, yields null.
            return ModelPrefabs.TryGetValue(bodyReplacement, out model) ? model : null;
        }

        /// <summary>
        /// Exposes the same list instance, so names added later are visible to readers.
        /// </summary>
        internal static IReadOnlyList<string> RegisteredStoreNames { get { return StoreNames; } }

        internal static void Initialize(ConfigFile config)
        {
            // Both checks run before any config is bound, so with a dependency missing no suit
            // entries are created at all. The LethalLib and ModelReplacementAPI calls are reached
            // only through Registration, after both checks pass.
            if (!Chainloader.PluginInfos.ContainsKey(LethalLibGuid))
            {
                Plugin.Log.LogWarning("Suits are DISABLED: LethalLib is not installed.");
                return;
            }
            if (!Chainloader.PluginInfos.ContainsKey(ModelReplacementApiGuid))
            {
                Plugin.Log.LogWarning("Suits are DISABLED: ModelReplacementAPI is not installed.");
                return;
            }

            Registration.RegisterAll(config);
        }

        private static class Registration
        {
            private static SuitDefinition[] Definitions()
            {
                // Each call builds new definitions. The two suits differ in their config section,
                // bundle, prefab, material and body type.
                return new[]
                {
                    new SuitDefinition(
                        "Fik Suit",
                        "Whistleblower Suit",
                        "Enable Whistleblower Suit",
                        "Sell the original Whistleblower character model as a suit at the store terminal. Requires LethalLib and ModelReplacementAPI; the feature disables itself when either is missing.",
                        "Store terminal price in credits for the Whistleblower suit. 0 makes the suit free.",
                        750,
                        "zenririx_suits.bundle",
                        "WhistleblowerSuit",
                        "WhistleblowerSuitMat",
                        typeof(WhistleblowerBodyReplacement)),
                    new SuitDefinition(
                        "Bundy Suit",
                        "Bundy Suit",
                        "Enable Bundy Suit",
                        "Sell the Bundy character model as a suit at the store terminal. Requires LethalLib and ModelReplacementAPI; the feature disables itself when either is missing.",
                        "Store terminal price in credits for the Bundy suit. 0 makes the suit free.",
                        750,
                        "zenririx_bundy_suit.bundle",
                        "BundySuit",
                        "BundySuitMat",
                        typeof(BundyBodyReplacement)),
                };
            }

            internal static void RegisterAll(ConfigFile config)
            {
                foreach (SuitDefinition suit in Definitions())
                {
                    // Each suit registers inside its own try, so an exception in one suit is
                    // logged and the next suit is still attempted.
                    try
                    {
                        RegisterSuit(config, suit);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError(suit.StoreName + " is DISABLED: unhandled exception during registration: " + ex);
                    }
                }

                // Only once a suit is really registered.
                if (StoreNames.Count > 0)
                {
                    // Each patch class gets its own Harmony id and its own try, so a failure in
                    // one does not stop the other.
                    ApplyPatches(typeof(SuitTerminalKeywords), ".suit-keywords");
                    ApplyPatches(typeof(SuitHeldItemPatches), ".suit-held-items");
                }
            }

            private static void ApplyPatches(Type patches, string idSuffix)
            {
                try
                {
                    new Harmony("com.zenririx.fennolia" + idSuffix).PatchAll(patches);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Suits: could not apply " + patches.Name + ": " + ex);
                }
            }

            private static void RegisterSuit(ConfigFile config, SuitDefinition suit)
            {
                // Both entries are bound before the enable check, so the price entry appears in
                // the config even for a disabled suit.
                ConfigEntry<bool> enable = config.Bind(suit.ConfigSection, suit.EnableKey, true, suit.EnableDescription);
                ConfigEntry<int> price = config.Bind(suit.ConfigSection, PriceKey, suit.DefaultPrice, suit.PriceDescription);
                if (!enable.Value)
                {
                    Plugin.Log.LogInfo(suit.StoreName + " is disabled by config.");
                    return;
                }

                string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Without an assembly directory the path stays null and takes the same not-found
                // path as a missing file.
                string bundlePath = assemblyDirectory == null ? null : Path.Combine(assemblyDirectory, suit.BundleFilename);
                if (bundlePath == null || !File.Exists(bundlePath))
                {
                    Plugin.Log.LogWarning(suit.StoreName + " is DISABLED: '" + suit.BundleFilename + "' was not found beside FennoLia.dll.");
                    return;
                }

                // Reuses any already loaded bundle that contains the prefab name, because Unity
                // will not load the same bundle file a second time. Only when none is found does
                // it load from disk.
                AssetBundle bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(loaded => loaded != null && loaded.Contains(suit.PrefabName))
                    ?? AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null)
                {
                    Plugin.Log.LogError(suit.StoreName + " is DISABLED: AssetBundle.LoadFromFile returned null for " + bundlePath + ".");
                    return;
                }

                GameObject prefab = bundle.LoadAsset<GameObject>(suit.PrefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogError(suit.StoreName + " is DISABLED: prefab '" + suit.PrefabName + "' is missing from " + suit.BundleFilename + ".");
                    return;
                }

                // The rack canister shows this material.
                Material rackMaterial = bundle.LoadAsset<Material>(suit.RackMaterialName);
                if (rackMaterial == null)
                {
                    Plugin.Log.LogError(suit.StoreName + " is DISABLED: rack material '" + suit.RackMaterialName + "' is missing from " + suit.BundleFilename + ".");
                    return;
                }

                // The rack material becomes the suit material. The price is passed separately to
                // RegisterUnlockable rather than set on the item.
                UnlockableItem item = new UnlockableItem
                {
                    unlockableName = suit.StoreName,
                    unlockableType = 0,
                    suitMaterial = rackMaterial,
                    alreadyUnlocked = false,
                    canBeStored = true,
                    maxNumber = 1,
                    alwaysInStock = true,
                };
                // price.Value is read once here, so changing the config later does not affect this
                // registration.
                Unlockables.RegisterUnlockable(item, StoreType.ShipUpgrade, null, null, null, price.Value);

                // The prefab and the store name are recorded only after the unlockable is
                // registered. That is why StoreNames counts only suits that got this far.
                ModelPrefabs[suit.BodyReplacement] = prefab;
                StoreNames.Add(suit.StoreName);

                // Binds the store name to the body type, and that type is the key under which the
                // prefab was just stored.
                ModelReplacementAPI.RegisterSuitModelReplacement(suit.StoreName, suit.BodyReplacement);
                Plugin.Log.LogInfo(suit.StoreName + " registered at " + price.Value + " credits, model replacement bound.");
            }
        }
    }

    /// <summary>
    /// Adds a terminal keyword for each suit's store name without punctuation ("fik-suit" also as "fiksuit"),
    /// reaching the same results as the store keyword.
    /// </summary>
    [HarmonyPatch]
    internal static class SuitTerminalKeywords
    {
        /// <summary>
        /// Runs on every Terminal.Start. The existing-keyword check below keeps repeated starts
        /// from adding duplicates.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "Start")]
        [HarmonyPostfix]
        private static void AddTypedSpellings(Terminal __instance)
        {
            TerminalNodesList nodes = __instance.terminalNodes;
            foreach (string storeName in Suits.RegisteredStoreNames)
            {
                // Match against how the word is already normalised: lower case, spaces as dashes.
                string spaced = storeName.ToLowerInvariant().Replace(" ", "-");
                // Dashes count as punctuation, so "Fik Suit" becomes "fik-suit" and then
                // "fiksuit". A name with no punctuation after the dash step yields an identical
                // word and is skipped.
                string compact = WithoutPunctuation(spaced);
                if (compact == spaced || FindKeyword(nodes, compact) != null)
                {
                    continue;
                }

                // The dashed store keyword must already be in allKeywords. Without it there is no
                // verb or result to copy, so the name is skipped.
                TerminalKeyword store = FindKeyword(nodes, spaced);
                if (store == null)
                {
                    continue;
                }

                TerminalKeyword keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                keyword.name = compact;
                keyword.word = compact;
                keyword.defaultVerb = store.defaultVerb;
                // Append returns a new array, so the result is assigned back to the list.
                nodes.allKeywords = Append(nodes.allKeywords, keyword);

                // Reusing the result nodes keeps both spellings behaving identically.
                foreach (TerminalKeyword verb in nodes.allKeywords)
                {
                    // Only verbs that list compatible nouns can reach the store keyword.
                    if (!verb.isVerb || verb.compatibleNouns == null)
                    {
                        continue;
                    }
                    // Takes the first entry pointing at the store keyword. Verbs that do not
                    // reference it are left alone.
                    CompatibleNoun compatible = Array.Find(verb.compatibleNouns, candidate => candidate.noun == store);
                    if (compatible == null)
                    {
                        continue;
                    }

                    CompatibleNoun bare = AccessTools.CreateInstance<CompatibleNoun>();
                    bare.noun = keyword;
                    bare.result = compatible.result;
                    // The verb gets an extra entry with the new noun and the same result node, so
                    // both spellings lead to the same screen.
                    verb.compatibleNouns = Append(verb.compatibleNouns, bare);
                }

                Plugin.Log.LogInfo("Terminal: '" + compact + "' also reaches " + storeName + ".");
            }
        }

        private static TerminalKeyword FindKeyword(TerminalNodesList nodes, string word)
        {
            // The comparison is exact and case-sensitive, and it returns null when no keyword has
            // that word.
            return Array.Find(nodes.allKeywords, keyword => keyword.word == word);
        }

        private static string WithoutPunctuation(string word)
        {
            // Only characters in Unicode punctuation categories are removed, so letters, digits,
            // spaces and symbols such as '+' stay.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(word.Length);
            foreach (char c in word)
            {
                if (!char.IsPunctuation(c))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        private static T[] Append<T>(T[] items, T item)
        {
            // Copies the items into an array one element longer and places the new item last.
            T[] result = new T[items.Length + 1];
            items.CopyTo(result, 0);
            result[items.Length] = item;
            return result;
        }
    }

    internal static class UtilityBelt
    {
        /// <summary>
        /// Reads the player's ItemOnlySlot field by name through a field reference built once for
        /// the whole class.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, GrabbableObject> ItemOnlySlot =
            AccessTools.FieldRefAccess<PlayerControllerB, GrabbableObject>("ItemOnlySlot");

        internal static GrabbableObject ItemInSlot(PlayerControllerB player, int slot)
        {
            // The unsigned cast sends negative slots past the length check as well. With 4 slots,
            // slot 2 returns ItemSlots[2], while slot -1 (cast to 4294967295) and slot 4 both
            // return ItemOnlySlot.
            return (uint)slot < (uint)player.ItemSlots.Length
                ? player.ItemSlots[slot]
                : ItemOnlySlot(player);
        }
    }

    /// <summary>
    /// Base body replacement for the suits: hands ModelReplacement an instance of the suit's registered model prefab.
    /// </summary>
    public abstract class SuitBodyReplacement : BodyReplacementBase
    {
        /// <summary>
        /// Far below any level geometry, so the template copy is out of sight until it is
        /// destroyed.
        /// </summary>
        private static readonly Vector3 TemplateParkPosition = new Vector3(0f, -5000f, 0f);

        private GameObject _modelTemplate;

        protected override GameObject LoadAssetsAndReturnModel()
        {
            // GetType() gives the concrete subclass, such as BundyBodyReplacement. An unregistered
            // type returns null to the base class.
            GameObject prefab = Suits.ModelPrefabFor(GetType());
            if (prefab == null)
            {
                return null;
            }

            // Parked far below the level; released again once Start has run.
            _modelTemplate = Object.Instantiate(prefab);
            // Replaces the "(Clone)" suffix Unity adds, so the copy carries the prefab's own name.
            _modelTemplate.name = prefab.name;
            _modelTemplate.transform.position = TemplateParkPosition;
            return _modelTemplate;
        }

        /// <summary>
        /// Drops the replacement view model before handing over to the base updater.
        /// </summary>
        protected override ModelReplacement.Scripts.Player.ViewModelUpdater GetViewModelUpdater()
        {
            // Object.Destroy takes effect later in the frame, while the field is cleared at once,
            // so the base call already sees no view model.
            Object.Destroy(replacementViewModel);
            replacementViewModel = null;
            return base.GetViewModelUpdater();
        }

        protected override void Start()
        {
            base.Start();
            // The template is released only after base.Start, so it exists for the whole of the
            // base start-up.
            ReleaseModelTemplate();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Covers objects destroyed before Start released the template.
            ReleaseModelTemplate();
        }

        private void ReleaseModelTemplate()
        {
            // The null check makes the release safe to run twice, so Start followed by OnDestroy
            // destroys the template only once.
            if (_modelTemplate == null)
            {
                return;
            }
            Object.Destroy(_modelTemplate);
            _modelTemplate = null;
        }
    }

    /// <summary>
    /// An empty subclass whose distinct type keys its prefab and its suit binding.
    /// </summary>
    public sealed class WhistleblowerBodyReplacement : SuitBodyReplacement
    {
    }

    public sealed class BundyBodyReplacement : SuitBodyReplacement
    {
    }
}
