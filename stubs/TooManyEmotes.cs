// Stand-in for the TooManyEmotes mod: its plug-in with a few emotes of its own, emote controllers for players
// and masked enemies, and the unlock update it sends to the host. Not TooManyEmotes.
using BepInEx;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TooManyEmotes.Networking;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TooManyEmotes
{
    [BepInPlugin("FlipMods.TooManyEmotes", "TooManyEmotes", "2.2.9")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin instance;

        internal static ManualLogSource Log;

        private void Awake()
        {
            instance = this;
            Log = Logger;
            foreach (string name in new[] { "dance", "wave", "clap", "point" })
            {
                EmotesManager.allUnlockableEmotes.Add(new UnlockableEmote { emoteName = name });
            }
            Logger.LogInfo("TooManyEmotes loaded " + EmotesManager.allUnlockableEmotes.Count + " emotes.");
        }

        private void Update()
        {
            SyncManager.RegisterHostHandlers();
        }
    }

    public class UnlockableEmote
    {
        public string emoteName;
        public AnimationClip animationClip;
    }

    public static class EmotesManager
    {
        /// <summary>Emote ids sent over the network are indices into this list.</summary>
        public static List<UnlockableEmote> allUnlockableEmotes = new List<UnlockableEmote>();
    }

    public class EmoteController : MonoBehaviour
    {
        public UnlockableEmote performingEmote;
    }

    public class EmoteControllerPlayer : EmoteController
    {
        /// <summary>
        /// Only stores the emote and returns true, ignoring the id and audio arguments, unlike
        /// TooManyEmotes, which also plays the emote's animation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PerformEmote(UnlockableEmote emote, int overrideEmoteId = -1, bool doNotTriggerAudio = false)
        {
            performingEmote = emote;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryPerformingEmoteLocal(UnlockableEmote emote, int overrideEmoteId = -1)
        {
            return emote != null && PerformEmote(emote, overrideEmoteId);
        }

        /// <summary>Joins the emote the other controller is performing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TrySyncingEmoteWithEmoteController(EmoteController emoteController)
        {
            return emoteController != null && emoteController.performingEmote != null && PerformEmote(emoteController.performingEmote);
        }
    }

    public class EmoteControllerMaskedEnemy : EmoteController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PerformEmote(UnlockableEmote emote, int overrideEmoteId = -1, bool doNotTriggerAudio = false)
        {
            performingEmote = emote;
            return true;
        }
    }
}

namespace TooManyEmotes.Networking
{
    public static class SyncManager
    {
        private const string UnlockEmoteMessage = "TooManyEmotes.OnUnlockEmoteUpdate";

        private static CustomMessagingManager _handlersRegisteredOn;

        /// <summary>Sends the id of a newly unlocked emote to the host.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendOnUnlockEmoteUpdate(int emoteId)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.CustomMessagingManager == null)
            {
                return;
            }
            FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp);
            writer.WriteValueSafe(emoteId.ToString());
            network.CustomMessagingManager.SendNamedMessage(UnlockEmoteMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>Registers the host's handler once on each session the host starts.</summary>
        internal static void RegisterHostHandlers()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || network.CustomMessagingManager == _handlersRegisteredOn)
            {
                return;
            }
            _handlersRegisteredOn = network.CustomMessagingManager;
            _handlersRegisteredOn.RegisterNamedMessageHandler(UnlockEmoteMessage, (senderClientId, reader) =>
            {
                string emoteId;
                reader.ReadValueSafe(out emoteId);
                int index = int.Parse(emoteId);
                Plugin.Log.LogInfo("Client " + senderClientId + " unlocked emote " + emoteId + " (" + EmotesManager.allUnlockableEmotes[index].emoteName + ").");
            });
        }
    }
}
