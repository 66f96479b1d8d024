using Unity.Collections;
using Unity.Netcode;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoLia
{
    /// <summary>
    /// Compares emote-list fingerprints between each client and the host right after a lobby session is live.
    ///
    /// TooManyEmotes sends emote IDs as bare list indices, so a client whose list is not composed exactly like the
    /// host's would play or send the wrong animations. Such a client disables its custom emotes for the lobby.
    /// </summary>
    internal static class EmoteFingerprintHandshake
    {
        /// <summary>
        /// Both sides must use the same names: a client and host built with different strings never
        /// see each other's messages and the client falls back to the timeout path.
        /// </summary>
        internal const string RequestMessage = "ZENRIRIX.FennoLia.FingerprintRequest";
        internal const string ReplyMessage = "ZENRIRIX.FennoLia.FingerprintReply";

        /// <summary>How long to wait for the host's reply before deciding what to do.</summary>
        private const float ReplyTimeoutSeconds = 15f;

        /// <summary>
        /// Holds the whole payload string; a payload that outgrows this makes WriteValueSafe throw,
        /// which is caught and only logged, so no request or reply is sent.
        /// </summary>
        private const int MessageBufferBytes = 512;

        /// <summary>Caps how much of a client's fingerprint the host keeps and logs.</summary>
        private const int MaxFingerprintLength = 256;

        /// <summary>Instance id of the NetworkManager the handlers were registered on (the same instance can be reused across joins).</summary>
        private static int _handlerNetworkManagerId;
        /// <summary>
        /// Together with the NetworkManager id this decides whether handlers and request state
        /// belong to the current session; a change of either resets everything.
        /// </summary>
        private static bool _handlersRegisteredAsServer;

        /// <summary>
        /// Guards against sending a second request when ConnectClientToPlayerObject runs again in
        /// the same session.
        /// </summary>
        private static bool _requestSent;
        private static bool _replyReceived;

        /// <summary>
        /// Computed once per lobby and cleared on reset, so a list that changes between lobbies is
        /// fingerprinted again on the next join.
        /// </summary>
        private static string _cachedListFingerprint;
        private static Coroutine _timeoutRoutine;

        /// <summary>True once this client has been found to differ from the host.</summary>
        internal static bool MismatchDetected { get; private set; }


        /// <summary>Runs once the local client is connected to its player object.</summary>
        internal static void OnLocalClientReady()
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || network.CustomMessagingManager == null)
            {
                return;
            }

            // Instance ids are non-zero for live objects, so 0 after ResetForNewSession always
            // forces a fresh start here.
            int networkManagerId = network.GetInstanceID();
            if (_handlerNetworkManagerId != networkManagerId || _handlersRegisteredAsServer != network.IsServer)
            {
                ResetLobbyState();
                _handlerNetworkManagerId = networkManagerId;
                _handlersRegisteredAsServer = network.IsServer;
            }

            // Registering the same name again replaces the earlier handler, so repeated calls
            // within one session are harmless.
            try
            {
                if (network.IsServer)
                {
                    network.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, OnRequestReceived);
                }
                else
                {
                    network.CustomMessagingManager.RegisterNamedMessageHandler(ReplyMessage, OnReplyReceived);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FennoLia could not register its fingerprint handshake handlers: " + ex.Message);
                return;
            }

            // The host only answers; it never sends a request or starts the timeout.
            if (network.IsServer)
            {
                // Nothing to surface yet; each incoming request is logged with the host fingerprint as the authority.
                Plugin.Log.LogInfo("FennoLia emote fingerprint (host authority): " + BuildLocalPayload());
                return;
            }

            // Handlers are registered before this check so they are in place even when the request
            // was already sent.
            if (_requestSent)
            {
                return;
            }
            _requestSent = true;

            // The request goes out before the timeout starts, so the deadline covers the full
            // round trip.
            SendRequest(network);

            // Without the plugin instance no timeout runs, and a missing reply then leaves custom
            // emotes enabled.
            if (Plugin.Instance != null)
            {
                _timeoutRoutine = Plugin.Instance.StartCoroutine(WaitForReply());
            }
        }

        /// <summary>Runs when the local session ends; drops per-lobby state so the next join starts clean.</summary>
        internal static void OnDisconnected()
        {
            // Re-joining a lobby reconnects through the same handler, so request state must not carry over.
            ResetForNewSession();
        }

        /// <summary>Resets all per-lobby handshake state.</summary>
        internal static void ResetForNewSession()
        {
            // Zero never matches a live NetworkManager id, so the next OnLocalClientReady treats
            // the session as new.
            _handlerNetworkManagerId = 0;
            _handlersRegisteredAsServer = false;

            ResetLobbyState();
        }

        private static void ResetLobbyState()
        {
            _requestSent = false;
            _replyReceived = false;
            MismatchDetected = false;

            // Stops a pending timeout from a previous lobby so it cannot apply a mismatch to the
            // new one.
            if (_timeoutRoutine != null && Plugin.Instance != null)
            {
                Plugin.Instance.StopCoroutine(_timeoutRoutine);
            }
            _timeoutRoutine = null;
            _cachedListFingerprint = null;
        }

        private static void SendRequest(NetworkManager network)
        {
            // Allocator.Temp memory must be released in the same frame, which the finally block
            // guarantees even when sending throws.
            FastBufferWriter writer = new FastBufferWriter(MessageBufferBytes, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(BuildLocalPayload());
                network.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FennoLia could not send its fingerprint request: " + ex.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>Host side: a client says what it believes the emote list looks like. We answer with the host's own view.</summary>
        private static void OnRequestReceived(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || network.CustomMessagingManager == null)
            {
                return;
            }

            // The host's own client needs no answer.
            if (senderClientId == network.LocalClientId)
            {
                return;
            }

            // Stays "unreadable" if reading throws, so a malformed request is logged as a mismatch
            // but still gets an answer.
            string clientPayload = "unreadable";
            try
            {
                reader.ReadValueSafe(out clientPayload);
                // Truncation only limits what is logged; a truncated client payload can never
                // equal the host payload anyway.
                if (clientPayload != null && clientPayload.Length > MaxFingerprintLength)
                {
                    clientPayload = clientPayload.Substring(0, MaxFingerprintLength);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FennoLia received a malformed fingerprint request from client " + senderClientId + ": " + ex.Message);
            }

            string hostPayload = BuildLocalPayload();
            if (!string.Equals(hostPayload, clientPayload, StringComparison.Ordinal))
            {
                Plugin.Log.LogWarning("FennoLia emote map MISMATCH with client " + senderClientId + ". host=" + hostPayload + " client=" + clientPayload + ". That client will disable its custom emotes.");
            }

            // The host always replies, match or not; the client makes the decision about disabling
            // its emotes.
            FastBufferWriter writer = new FastBufferWriter(MessageBufferBytes, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(hostPayload);
                network.CustomMessagingManager.SendNamedMessage(ReplyMessage, senderClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FennoLia could not reply to the fingerprint request from client " + senderClientId + ": " + ex.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>Client side: the host explained what it believes the emote list looks like. Compare and react.</summary>
        private static void OnReplyReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Only the host may define the lobby-canonical fingerprint; ignore replies from peer clients.
            if (senderClientId != NetworkManager.ServerClientId)
            {
                return;
            }

            // Only the first reply counts.
            if (_replyReceived)
            {
                return;
            }
            // Set before reading so a reply that fails to parse still ends the wait and counts as
            // the answer.
            _replyReceived = true;

            string hostPayload;
            try
            {
                reader.ReadValueSafe(out hostPayload);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("FennoLia could not read the host fingerprint reply: " + ex.Message);
                // A null payload never equals the local one, so an unreadable reply is treated as
                // a mismatch.
                hostPayload = null;
            }

            string localPayload = BuildLocalPayload();
            if (string.Equals(hostPayload, localPayload, StringComparison.Ordinal))
            {
                Plugin.Log.LogInfo("FennoLia emote map verified against host: " + localPayload + ".");
                return;
            }

            ApplyMismatch(hostPayload ?? "unreadable", localPayload);
        }

        private static IEnumerator WaitForReply()
        {
            // Real time is used so the timeout still runs out if game time is paused or scaled.
            float deadline = Time.realtimeSinceStartup + ReplyTimeoutSeconds;
            while (!_replyReceived && Time.realtimeSinceStartup < deadline)
            {
                NetworkManager network = NetworkManager.Singleton;
                if (network == null || !network.IsClient)
                {
                    // Session ended while waiting.
                    yield break;
                }
                yield return null;
            }
            // Cleared before deciding, so a later ResetLobbyState does not try to stop a finished
            // coroutine.
            _timeoutRoutine = null;

            if (_replyReceived)
            {
                yield break;
            }

            // A host not running FennoLia or a lost reply: honour the config's decision.
            if (!Plugin.RequireHostFingerprint.Value)
            {
                Plugin.Log.LogWarning("FennoLia got no emote fingerprint from the host within " + ReplyTimeoutSeconds + "s. 'Require Host Fingerprint' is disabled, so custom emotes stay enabled and unverified. If the host is not running FennoLia, your custom emote IDs will play the wrong animations for everyone else.");
                yield break;
            }

            // With the option enabled, silence from the host counts as a mismatch.
            ApplyMismatch("no reply (host is probably not running FennoLia)", BuildLocalPayload());
        }

        private static void ApplyMismatch(string hostPayload, string localPayload)
        {
            MismatchDetected = true;
            Plugin.Log.LogError("=================================================================\n" +
                "FennoLia EMOTE MAP MISMATCH - custom emotes disabled for this lobby.\n" +
                "  host  = " + hostPayload + "\n" +
                "  local = " + localPayload + "\n" +
                "TooManyEmotes sends emote IDs as bare list indices, so a list that is not composed identically on both machines makes the same ID mean different emotes.\n" +
                "Likely causes: the host is running a different mod set (any mod that registers emotes shifts every ID after it), a row is disabled in one side's emote registry, or the two sides ship different zenririx_emotes bundles.\n" +
                "WHAT THIS PROTECTS: this client will not perform MITEZO custom emotes, will not send an MITEZO emote ID to the host, and will not play an MITEZO custom emote resolved from an incoming ID.\n" +
                "WHAT THIS CANNOT PROTECT: an incoming ID from another peer that lands on a *TooManyEmotes* emote here rather than an MITEZO one still plays whatever this machine has at that index - there is no way to correct it without a full emote map exchange, which TooManyEmotes does not support. Other peers may also still see wrong animations for each other. Align the mod sets to fix this properly.\n" +
                "=================================================================");
        }

        private static string BuildLocalPayload()
        {
            // Any change in the TooManyEmotes version, the local map or the emote list makes the
            // strings differ; the "v1" prefix lets a changed format be told apart.
            string tmeVersion = TooManyEmotes.Plugin.instance?.Info?.Metadata?.Version?.ToString() ?? "unknown";
            return "v1" +
                "|tme=" + tmeVersion +
                "|mitezo=" + Plugin.LocalMapFingerprint +
                "|list=" + GetListFingerprint();
        }

        private static string GetListFingerprint()
        {
            if (_cachedListFingerprint != null)
            {
                return _cachedListFingerprint;
            }

            // The list is read by index because TooManyEmotes sends emote IDs as positions in this
            // list.
            List<TooManyEmotes.UnlockableEmote> emotes = TooManyEmotes.EmotesManager.allUnlockableEmotes;
            if (emotes == null)
            {
                _cachedListFingerprint = "none";
                return _cachedListFingerprint;
            }

            List<string> entries = new List<string>(emotes.Count);
            for (int i = 0; i < emotes.Count; i++)
            {
                TooManyEmotes.UnlockableEmote emote = emotes[i];
                // Each entry pairs index and name, so reordering the same emotes changes the
                // fingerprint, for example "0:wave" versus "1:wave".
                entries.Add(i + ":" + (emote == null ? "<null>" : emote.emoteName));
            }

            // Example: 42 emotes give "42-" followed by the hash of the 42 entries; the count
            // stays readable in the logs.
            _cachedListFingerprint = emotes.Count + "-" + Plugin.ComputeIdFingerprint(entries);
            return _cachedListFingerprint;
        }
    }
}
