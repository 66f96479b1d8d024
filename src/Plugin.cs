/*
 * Loads the emote asset bundle from beside the plug-in's DLL and appends each animation clip in it
 * to TooManyEmotes' global emote list. It records those emotes and a fingerprint of their list
 * positions and names, which the emote guard patches and the handshake work from. Awake sets the
 * logger and config first, then appends the emotes, then applies the guard patches and sets up the
 * suits.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TooManyEmotes;
using UnityEngine;

namespace FennoLia
{
    /// <summary>
    /// The plug-in BepInEx starts: appends the custom emotes to TooManyEmotes' list, guards them with the
    /// fingerprint handshake and sets up the suits.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("FlipMods.TooManyEmotes")]
    [BepInDependency(Suits.LethalLibGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Suits.ModelReplacementApiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looked up only in the folder that holds the executing assembly, not in the BepInEx
        /// plugins root.
        /// </summary>
        private const string EmoteBundleFilename = "zenririx_emotes.bundle";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static ConfigEntry<bool> RequireHostFingerprint { get; private set; }

        /// <summary>The emotes this plug-in appended; only these are ever blocked.</summary>
        internal static readonly HashSet<UnlockableEmote> RegisteredEmotes = new HashSet<UnlockableEmote>();

        /// <summary>Fingerprint of the "index:name" rows of the appended emotes.</summary>
        internal static string LocalMapFingerprint { get; private set; } = "none";

        /// <summary>
        /// Keeps no state of its own; it is exactly the handshake's mismatch flag.
        /// </summary>
        internal static bool CustomEmotesBlocked
        {
            get { return EmoteFingerprintHandshake.MismatchDetected; }
        }

        private void Awake()
        {
            Instance = this;
            // Must be set before AppendCustomEmotes, which logs through Log.
            Log = Logger;
            RequireHostFingerprint = Config.Bind("Emote Sync", "Require Host Fingerprint", false, "Block the custom emotes when the host sends no emote fingerprint within 15 seconds, for example because it does not run FennoLia.");

            // Runs before the Harmony patches are applied, so RegisteredEmotes and
            // LocalMapFingerprint are filled by then.
            AppendCustomEmotes();

            // The suits apply their own patch sets only once a suit is registered.
            new Harmony("com.zenririx.fennolia").PatchAll(typeof(EmoteGuardPatches));
            Suits.Initialize(Config);
        }

        private static void AppendCustomEmotes()
        {
            string bundlePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), EmoteBundleFilename);
            // A missing file skips LoadFromFile and gives null; a load that fails also gives null.
            // Either way no emotes are added and LocalMapFingerprint stays "none".
            AssetBundle bundle = File.Exists(bundlePath) ? AssetBundle.LoadFromFile(bundlePath) : null;
            if (bundle == null)
            {
                Log.LogWarning("FennoLia could not load " + EmoteBundleFilename + " beside FennoLia.dll; no custom emotes are added.");
                return;
            }

            List<string> rows = new List<string>();
            foreach (AnimationClip clip in bundle.LoadAllAssets<AnimationClip>())
            {
                UnlockableEmote emote = new UnlockableEmote { emoteName = clip.name, animationClip = clip };
                // The index is the list's count before the Add, which is the index the emote gets.
                // With 120 emotes already listed, the first clip is row "120:name" and the next is
                // "121:name". The fingerprint therefore changes if the list's length or the clip
                // order differs.
                rows.Add(EmotesManager.allUnlockableEmotes.Count + ":" + clip.name);
                EmotesManager.allUnlockableEmotes.Add(emote);
                RegisteredEmotes.Add(emote);
            }
            // An empty bundle gives an empty row list, which is hashed as an empty string rather
            // than left at "none".
            LocalMapFingerprint = ComputeIdFingerprint(rows);
            Log.LogInfo("FennoLia appended " + rows.Count + " custom emotes to TooManyEmotes: " + string.Join(", ", rows) + ".");
        }

        /// <summary>A hash that is the same in every process, unlike string.GetHashCode.</summary>
        internal static string ComputeIdFingerprint(List<string> entries)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", entries)));
            // Keeps the first 8 of the 32 hash bytes, which gives 16 uppercase hex characters.
            return Convert.ToHexString(hash, 0, 8);
        }
    }
}
