/*
 * Harmony hooks that tie the fingerprint handshake to the game's connection lifecycle and gate
 * calls into TooManyEmotes. Connecting the local client to its player object starts the handshake,
 * and both a disconnect and a new StartOfRound clear its state. Each prefix lets the original
 * method run unless Plugin.CustomEmotesBlocked is set and the emote involved is in
 * Plugin.RegisteredEmotes. In that case it sets the result to false, where the method has one, and
 * returns false, which makes Harmony skip the original.
 */
using GameNetcodeStuff;
using HarmonyLib;
using TooManyEmotes;
using System;
using System.Collections.Generic;

namespace FennoLia
{
    /// <summary>
    /// Enforces the sync policy decided by EmoteFingerprintHandshake.
    ///
    /// While custom emotes are blocked, this client neither performs its custom emotes, syncs with an emote
    /// controller playing one, nor announces unlock updates for them. Non-custom emotes keep working.
    /// </summary>
    [HarmonyPatch]
    internal static class EmoteGuardPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
        [HarmonyPostfix]
        private static void PostConnectClientToPlayerObject()
        {
            // Any exception from the handshake setup is caught and logged here, so it never
            // escapes into the game's connect method.
            try
            {
                EmoteFingerprintHandshake.OnLocalClientReady();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FennoLia fingerprint handshake setup failed: " + ex);
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
        [HarmonyPostfix]
        private static void PostDisconnect()
        {
            // Clears the request and reply state after leaving, so joining again sends a fresh
            // request instead of finding one already marked as sent.
            EmoteFingerprintHandshake.OnDisconnected();
        }

        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        private static void PostStartOfRoundAwake()
        {
            // A new StartOfRound also runs the full reset, including the stored network manager id
            // and server flag, so the next OnLocalClientReady resets its lobby state and sends a
            // new request.
            EmoteFingerprintHandshake.ResetForNewSession();
        }

        [HarmonyPatch(typeof(EmoteControllerPlayer), "TryPerformingEmoteLocal")]
        [HarmonyPrefix]
        private static bool PreTryPerformingEmoteLocal(UnlockableEmote emote, ref bool __result)
        {
            if (!Plugin.CustomEmotesBlocked || !Plugin.RegisteredEmotes.Contains(emote))
            {
                return true;
            }

            // Reporting false tells the caller the emote did not start, and returning false skips
            // the original.
            __result = false;
            WarnBlocked(emote, "perform");
            return false;
        }

        [HarmonyPatch(typeof(EmoteControllerPlayer), "TrySyncingEmoteWithEmoteController")]
        [HarmonyPrefix]
        private static bool PreTrySyncingEmote(EmoteController emoteController, ref bool __result)
        {
            if (!Plugin.CustomEmotesBlocked)
            {
                return true;
            }

            // A null controller, or one performing nothing, has no custom emote to block, so the
            // original runs.
            UnlockableEmote emote = emoteController != null ? emoteController.performingEmote : null;
            if (emote == null || !Plugin.RegisteredEmotes.Contains(emote))
            {
                return true;
            }

            __result = false;
            WarnBlocked(emote, "sync with");
            return false;
        }

        /// <summary>
        /// These two guard PerformEmote on the player and masked enemy controllers.
        /// </summary>
        [HarmonyPatch(typeof(EmoteControllerPlayer), "PerformEmote", new Type[] { typeof(UnlockableEmote), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        private static bool PrePerformEmote(UnlockableEmote emote, ref bool __result)
        {
            if (!Plugin.CustomEmotesBlocked || !Plugin.RegisteredEmotes.Contains(emote))
            {
                return true;
            }

            // Blocked here without a warning, unlike the two Try methods above.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(EmoteControllerMaskedEnemy), "PerformEmote", new Type[] { typeof(UnlockableEmote), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        private static bool PreMaskedEnemyPerformEmote(UnlockableEmote emote, ref bool __result)
        {
            if (!Plugin.CustomEmotesBlocked || !Plugin.RegisteredEmotes.Contains(emote))
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Stops this client from announcing an unlock update for a custom emote id while its emote map is unverified.
        /// </summary>
        [HarmonyPatch(typeof(TooManyEmotes.Networking.SyncManager), "SendOnUnlockEmoteUpdate")]
        [HarmonyPrefix]
        private static bool PreSendOnUnlockEmoteUpdate(int emoteId)
        {
            if (!Plugin.CustomEmotesBlocked)
            {
                return true;
            }

            List<UnlockableEmote> list = EmotesManager.allUnlockableEmotes;
            // emoteId indexes allUnlockableEmotes. A missing list, or an id outside it such as 12
            // in a 12-entry list, is not blocked here.
            if (list == null || emoteId < 0 || emoteId >= list.Count)
            {
                return true;
            }

            if (!Plugin.RegisteredEmotes.Contains(list[emoteId]))
            {
                return true;
            }

            Plugin.Log.LogWarning("FennoLia suppressed an unlock update for custom emote id " + emoteId + " because this client's emote map is not verified against the host.");
            // Returning false drops this update entirely, and only custom emotes reach this point.
            return false;
        }

        private static void WarnBlocked(UnlockableEmote emote, string action)
        {
            Plugin.Log.LogWarning("FennoLia blocked an attempt to " + action + " custom emote '" + (emote != null ? emote.emoteName : "null") + "': this client's emote map does not match the host's.");
        }
    }
}
