using BepInEx.Bootstrap;
using FennoLia;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TooManyEmotes;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace FennoLia.Tests
{
    /// <summary>
    /// One loaded game for all tests, as the example sets it up: FennoLia and its bundles in a game folder's
    /// plugins, loaded by the chainloader, with a network manager, a round, a terminal and the local player.
    /// </summary>
    public sealed class World
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console;

        public World()
        {
            _console = TextWriter.Synchronized(_output);
            Console.SetOut(_console);

            GameFolder = Path.Combine(Path.GetTempPath(), "fennolia-tests-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(GameFolder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                if (file.EndsWith(".bundle") || Path.GetFileName(file) == "FennoLia.dll")
                {
                    File.Copy(file, Path.Combine(plugins, Path.GetFileName(file)));
                }
            }

            Chainloader.Start(GameFolder);
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            GameObject player = new GameObject("Player");
            player.transform.position = new Vector3(4f, 0f, 2f);
            Player = player.AddComponent<PlayerControllerB>();
            Emotes = player.AddComponent<EmoteControllerPlayer>();
            FrameLoop.Step();
        }

        public string GameFolder { get; }
        /// <summary>The stand-in host a test joins, or a second client of this game's host.</summary>
        public NetworkManager Peer { get; set; }
        /// <summary>How many fingerprint requests the peer host got, and the unlock updates that reached it.</summary>
        public int Requests { get; private set; }
        public List<string> UnlockUpdates { get; } = new List<string>();
        public NetworkManager Network { get; }
        public Terminal Terminal { get; }
        public PlayerControllerB Player { get; }
        public EmoteControllerPlayer Emotes { get; }

        /// <summary>Everything logged so far.</summary>
        public string Log
        {
            get
            {
                lock (_console)
                {
                    return _output.ToString();
                }
            }
        }

        /// <summary>
        /// Joins a new host that answers each fingerprint request with each reply in turn (from the client's
        /// payload; null sends an empty message). With no replies it is a host without FennoLia.
        /// </summary>
        public void JoinHost(params Func<string, string>[] replies)
        {
            Peer = new GameObject("PeerHost").AddComponent<NetworkManager>();
            Peer.Port = FreePort();
            Assert.True(Peer.StartHost());
            Requests = 0;
            UnlockUpdates.Clear();
            Peer.CustomMessagingManager.RegisterNamedMessageHandler("TooManyEmotes.OnUnlockEmoteUpdate", (sender, reader) =>
            {
                string emoteId;
                reader.ReadValueSafe(out emoteId);
                UnlockUpdates.Add(emoteId);
            });
            if (replies.Length > 0)
            {
                Peer.CustomMessagingManager.RegisterNamedMessageHandler(EmoteFingerprintHandshake.RequestMessage, (sender, reader) =>
                {
                    string payload;
                    reader.ReadValueSafe(out payload);
                    Requests++;
                    foreach (Func<string, string> reply in replies)
                    {
                        Send(Peer, EmoteFingerprintHandshake.ReplyMessage, sender, reply(payload));
                    }
                });
            }
            Rejoin();
        }

        public void Rejoin()
        {
            Network.Port = Peer.Port;
            Assert.True(Network.StartClient());
            Player.ConnectClientToPlayerObject();
        }

        /// <summary>Leaves the session as the game does and stops the peer.</summary>
        public void Leave()
        {
            GameNetworkManager.Instance.Disconnect();
            if (Peer != null)
            {
                Peer.Shutdown();
                UnityEngine.Object.Destroy(Peer.gameObject);
                Peer = null;
            }
            FrameLoop.Step();
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs frames until the condition holds, for five seconds at most.</summary>
        public static bool RunUntil(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                FrameLoop.Step();
                Thread.Sleep(5);
            }
            return condition();
        }

        public static void Send(NetworkManager from, string message, ulong to, string payload)
        {
            FastBufferWriter writer = new FastBufferWriter(512, Allocator.Temp);
            if (payload != null)
            {
                writer.WriteValueSafe(payload);
            }
            from.CustomMessagingManager.SendNamedMessage(message, to, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }
}
