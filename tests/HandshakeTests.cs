using GameNetcodeStuff;
using System;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace FennoLia.Tests
{
    [Collection("World")]
    public sealed class HandshakeTests : IDisposable
    {
        private readonly World _world;
        private readonly int _logStart;

        public HandshakeTests(World world)
        {
            _world = world;
            _logStart = world.Log.Length;
        }

        private string NewLog
        {
            get { return _world.Log.Substring(_logStart); }
        }

        public void Dispose()
        {
            Plugin.RequireHostFingerprint.Value = false;
            _world.Leave();
        }

        [Fact]
        public void ClientVerifiesAgainstAMatchingHost()
        {
            _world.JoinHost(payload => payload);
            Assert.True(World.RunUntil(() => NewLog.Contains("[Info:FennoLia] FennoLia emote map verified against host: v1|tme=2.2.9|")));
            Assert.False(Plugin.CustomEmotesBlocked);
        }

        [Fact]
        public void ClientBlocksCustomEmotesAgainstADifferentHost()
        {
            _world.JoinHost(payload => "v1|other");
            Assert.True(World.RunUntil(() => Plugin.CustomEmotesBlocked));
            Assert.Contains("FennoLia EMOTE MAP MISMATCH - custom emotes disabled for this lobby.\n  host  = v1|other\n  local = v1|", NewLog);
        }

        [Fact]
        public void HostLogsADifferentClientAndStillAnswers()
        {
            _world.Network.Port = World.FreePort();
            Assert.True(_world.Network.StartHost());
            _world.Player.ConnectClientToPlayerObject();
            _world.Peer = new GameObject("PeerClient").AddComponent<NetworkManager>();
            _world.Peer.Port = _world.Network.Port;
            Assert.True(_world.Peer.StartClient());
            string reply = null;
            _world.Peer.CustomMessagingManager.RegisterNamedMessageHandler(EmoteFingerprintHandshake.ReplyMessage, (sender, reader) => reader.ReadValueSafe(out reply));

            World.Send(_world.Peer, EmoteFingerprintHandshake.RequestMessage, NetworkManager.ServerClientId, "v1|other");

            Assert.True(World.RunUntil(() => reply != null));
            Assert.Contains("[Info:FennoLia] FennoLia emote fingerprint (host authority): " + reply + "\n", NewLog);
            Assert.Contains("[Warning:FennoLia] FennoLia emote map MISMATCH with client 1. host=" + reply + " client=v1|other.", NewLog);
        }

        [Fact]
        public void DisconnectAndANewRoundLiftTheBlockAndTheNextJoinAsksAgain()
        {
            _world.JoinHost(payload => "v1|other");
            Assert.True(World.RunUntil(() => Plugin.CustomEmotesBlocked));

            GameNetworkManager.Instance.Disconnect();
            Assert.False(Plugin.CustomEmotesBlocked);
            _world.Rejoin();
            Assert.True(World.RunUntil(() => _world.Requests == 2 && Plugin.CustomEmotesBlocked));

            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Assert.False(Plugin.CustomEmotesBlocked);
        }

        [Fact]
        public void UnreadableReplyCountsAsAMismatch()
        {
            _world.JoinHost(payload => null);
            Assert.True(World.RunUntil(() => Plugin.CustomEmotesBlocked));
            Assert.Contains("[Warning:FennoLia] FennoLia could not read the host fingerprint reply", NewLog);
            Assert.Contains("host  = unreadable", NewLog);
        }

        [Fact]
        public void OnlyTheHostsFirstReplyCounts()
        {
            _world.JoinHost(payload => payload, payload => "v1|other");
            Assert.True(World.RunUntil(() => NewLog.Contains("emote map verified against host")));
            World.Send(_world.Peer, EmoteFingerprintHandshake.ReplyMessage, 1, "v1|other");
            FrameLoop.Run(0.3f);
            Assert.False(Plugin.CustomEmotesBlocked);

            // A reply that claims another client as its sender is ignored as well.
            GameNetworkManager.Instance.Disconnect();
            _world.Rejoin();
            FastBufferWriter writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe("v1|other");
            _world.Network.CustomMessagingManager.Deliver(2, EmoteFingerprintHandshake.ReplyMessage, writer.ToArray());
            Assert.False(Plugin.CustomEmotesBlocked);
            Assert.True(World.RunUntil(() => _world.Requests == 2 && NewLog.Split("verified against host").Length == 3));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SilentHostIsDecidedByRequireHostFingerprintAfter15Seconds(bool required)
        {
            Plugin.RequireHostFingerprint.Value = required;
            _world.JoinHost();
            FrameLoop.Step();
            Assert.False(Plugin.CustomEmotesBlocked);

            Time.Skip(15.5f);
            FrameLoop.Step();

            Assert.Equal(required, Plugin.CustomEmotesBlocked);
            Assert.Equal(!required, NewLog.Contains("[Warning:FennoLia] FennoLia got no emote fingerprint from the host within 15s."));
            Assert.Equal(required, NewLog.Contains("host  = no reply (host is probably not running FennoLia)"));
        }
    }
}
