/*
 * Exercises the emote fingerprint handshake from both ends. A joining client sends a request and
 * compares the host's reply with its own fingerprint. An equal reply is logged as verified, while
 * a different or unreadable one sets Plugin.CustomEmotesBlocked and logs both values. A host that
 * never replies is settled after 15 seconds by the RequireHostFingerprint setting. The host
 * answers a request even when the client's fingerprint differs, and logs the difference. A
 * disconnect or a new round lifts the block, and the next join asks again.
 */
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace FennoLia.Tests
{
    public sealed class HandshakeTests : WorldTest
    {
        public HandshakeTests(World world) : base(world)
        {
        }

        [Fact]
        public void ClientVerifiesAgainstAMatchingHost()
        {
            World.JoinHost(payload => payload);
            // The 2.2.9 is the version in TooManyEmotes' BepInPlugin attribute.
            Assert.True(World.RunUntil(() => NewLog.Contains("[Info:FennoLia] FennoLia emote map verified against host: v1|tme=2.2.9|")));
            Assert.False(Plugin.CustomEmotesBlocked);
        }

        [Fact]
        public void ClientBlocksCustomEmotesAgainstADifferentHost()
        {
            World.JoinHost(payload => "v1|other");
            Assert.True(World.RunUntil(() => Plugin.CustomEmotesBlocked));
            Assert.Contains("FennoLia EMOTE MAP MISMATCH - custom emotes disabled for this lobby.\n  host  = v1|other\n  local = v1|", NewLog);
        }

        [Fact]
        public void HostLogsADifferentClientAndStillAnswers()
        {
            World.Network.Port = World.FreePort();
            Assert.True(World.Network.StartHost());
            World.Player.ConnectClientToPlayerObject();
            // A second NetworkManager plays the client; as the first client to join, the host sees
            // it as client 1.
            World.Peer = new GameObject("PeerClient").AddComponent<NetworkManager>();
            World.Peer.Port = World.Network.Port;
            Assert.True(World.Peer.StartClient());
            string reply = null;
            // The reply handler is registered before the request goes out, so an early reply is
            // not lost.
            World.Peer.CustomMessagingManager.RegisterNamedMessageHandler(EmoteFingerprintHandshake.ReplyMessage, (sender, reader) => reader.ReadValueSafe(out reply));

            World.Send(World.Peer, EmoteFingerprintHandshake.RequestMessage, NetworkManager.ServerClientId, "v1|other");

            Assert.True(World.RunUntil(() => reply != null));
            Assert.Contains("[Info:FennoLia] FennoLia emote fingerprint (host authority): " + reply + "\n", NewLog);
            Assert.Contains("[Warning:FennoLia] FennoLia emote map MISMATCH with client 1. host=" + reply + " client=v1|other.", NewLog);
        }

        [Fact]
        public void DisconnectAndANewRoundLiftTheBlockAndTheNextJoinAsksAgain()
        {
            World.JoinHost(payload => "v1|other");
            Assert.True(World.RunUntil(() => Plugin.CustomEmotesBlocked));

            GameNetworkManager.Instance.Disconnect();
            // This is checked with no frame run, so the disconnect lifts the block at once.
            Assert.False(Plugin.CustomEmotesBlocked);
            World.Rejoin();
            Assert.True(World.RunUntil(() => World.Requests == 2 && Plugin.CustomEmotesBlocked));

            // No frame runs before the check, and AddComponent calls Awake at once, so the block
            // lifts while the component is added.
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Assert.False(Plugin.CustomEmotesBlocked);
        }

        [Fact]
        public void UnreadableReplyCountsAsAMismatch()
        {
            World.JoinHost(payload => null);
            Assert.True(World.RunUntil(() => Plugin.CustomEmotesBlocked));
            Assert.Contains("[Warning:FennoLia] FennoLia could not read the host fingerprint reply", NewLog);
            Assert.Contains("host  = unreadable", NewLog);
        }

        [Fact]
        public void OnlyTheHostsFirstReplyCounts()
        {
            World.JoinHost(payload => payload, payload => "v1|other");
            Assert.True(World.RunUntil(() => NewLog.Contains("emote map verified against host")));
            // Frames for 0.3 seconds give the second reply, a different fingerprint, time to
            // arrive, and the block stays off.
            FrameLoop.Run(0.3f);
            Assert.False(Plugin.CustomEmotesBlocked);

            // A reply from another client, before the host's, is ignored too.
            GameNetworkManager.Instance.Disconnect();
            World.Rejoin();
            FastBufferWriter writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe("v1|other");
            // The reply is fed straight into the client's messaging manager with sender id 2,
            // which is not the host's id.
            World.Network.CustomMessagingManager.Deliver(2, EmoteFingerprintHandshake.ReplyMessage, writer.ToArray());
            Assert.False(Plugin.CustomEmotesBlocked);
            // Three pieces from Split mean the verified line appears twice, once for each join.
            Assert.True(World.RunUntil(() => World.Requests == 2 && NewLog.Split("verified against host").Length == 3));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SilentHostIsDecidedByRequireHostFingerprintAfter15Seconds(bool required)
        {
            Plugin.RequireHostFingerprint.Value = required;
            World.JoinHost();
            FrameLoop.Step();
            Assert.False(Plugin.CustomEmotesBlocked);

            // Moves realtimeSinceStartup past 15 seconds without waiting, and the next frame makes
            // the decision.
            Time.Skip(15.5f);
            FrameLoop.Step();

            Assert.Equal(required, Plugin.CustomEmotesBlocked);
            Assert.Equal(!required, NewLog.Contains("[Warning:FennoLia] FennoLia got no emote fingerprint from the host within 15s."));
            Assert.Equal(required, NewLog.Contains("host  = no reply (host is probably not running FennoLia)"));
        }
    }
}
