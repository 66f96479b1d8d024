/*
 * Builds one shared game world for xUnit tests and drives a second network manager as the host the
 * game's client joins. The constructor captures console output, fills a temporary game folder's
 * plugins directory with the built bundles and FennoLia.dll, starts the chainloader on that
 * folder, and only then creates the game objects. JoinHost starts the peer host, records the
 * fingerprint requests and unlock updates it receives, and connects the client. Leave tears the
 * session down again. WorldTest ties each test to this world, reads only the log written since the
 * test began, and resets the setting and session when it is disposed.
 */
using BepInEx.Bootstrap;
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
    /// <summary>One game for all tests, set up as the example does, with FennoLia in its game folder's plugins.</summary>
    public sealed class World
    {
        /// <summary>
        /// Collects everything written to the console. Log is the only reader.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console;

        public World()
        {
            // Log locks on this synchronized wrapper, the same object its writes lock on, so
            // reading the buffer never overlaps a write from another thread.
            _console = TextWriter.Synchronized(_output);
            Console.SetOut(_console);
            GameFolder = Directory.CreateTempSubdirectory("fennolia-").FullName;
            string plugins = Directory.CreateDirectory(Path.Combine(GameFolder, "BepInEx", "plugins")).FullName;
            // Copies every .bundle file and FennoLia.dll before Chainloader.Start, which loads
            // plugins from this folder.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.bundle"))
            {
                File.Copy(file, Path.Combine(plugins, Path.GetFileName(file)));
            }
            File.Copy(Path.Combine(AppContext.BaseDirectory, "FennoLia.dll"), Path.Combine(plugins, "FennoLia.dll"));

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
        public NetworkManager Network { get; }
        public Terminal Terminal { get; }
        public PlayerControllerB Player { get; }
        public EmoteControllerPlayer Emotes { get; }
        /// <summary>The stand-in host a test joins, or a client of this game's host.</summary>
        public NetworkManager Peer { get; set; }
        /// <summary>Fingerprint requests the peer host got, and unlock updates that reached it.</summary>
        public int Requests { get; private set; }
        public List<string> UnlockUpdates { get; } = new List<string>();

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
        /// Joins a new host that answers each fingerprint request with each reply, made from the client's
        /// payload (null: an empty message). With no replies it is a host without FennoLia.
        /// </summary>
        public void JoinHost(params Func<string, string>[] replies)
        {
            Peer = new GameObject("PeerHost").AddComponent<NetworkManager>();
            Peer.Port = FreePort();
            Assert.True(Peer.StartHost());
            // Resets the counters before any handler is registered, so they count only this
            // session's messages.
            Requests = 0;
            UnlockUpdates.Clear();
            Peer.CustomMessagingManager.RegisterNamedMessageHandler("TooManyEmotes.OnUnlockEmoteUpdate", (sender, reader) =>
            {
                string emoteId;
                reader.ReadValueSafe(out emoteId);
                UnlockUpdates.Add(emoteId);
            });
            // With no replies, nothing handles the request message, so Requests stays 0.
            if (replies.Length > 0)
            {
                Peer.CustomMessagingManager.RegisterNamedMessageHandler(EmoteFingerprintHandshake.RequestMessage, (sender, reader) =>
                {
                    string payload;
                    reader.ReadValueSafe(out payload);
                    Requests++;
                    // Each reply becomes a separate message. For example, two replies give two
                    // reply messages per request, in order. A reply that returns null sends an
                    // empty message.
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
            // Uses Peer's port, so Peer must be set first, either by JoinHost or by a test.
            Network.Port = Peer.Port;
            Assert.True(Network.StartClient());
            Player.ConnectClientToPlayerObject();
        }

        public void Leave()
        {
            GameNetworkManager.Instance.Disconnect();
            // The null check lets Leave run when no host was joined.
            Peer?.Shutdown();
            Peer = null;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port, which is released
            // again so the peer can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Runs frames until the condition holds, five seconds at most.</summary>
        public static bool RunUntil(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(5);
            // The condition is checked once more after the loop, so the result reflects the last
            // state. A condition that never holds returns false after about five seconds.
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
            // A null payload sends the message with nothing written.
            if (payload != null)
            {
                writer.WriteValueSafe(payload);
            }
            // ReliableSequenced delivers in send order, so several replies arrive in the order of
            // the replies array.
            from.CustomMessagingManager.SendNamedMessage(message, to, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// All test classes in the "World" collection share one World, and xUnit runs them one at a
    /// time.
    /// </summary>
    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }

    /// <summary>A test in the shared world: sees what it logged, and leaves any session it joined.</summary>
    [Collection("World")]
    public abstract class WorldTest : IDisposable
    {
        private readonly int _logStart;

        protected WorldTest(World world)
        {
            World = world;
            // Marks where this test's output begins. NewLog returns only the text written after
            // this point.
            _logStart = world.Log.Length;
        }

        protected World World { get; }

        protected string NewLog
        {
            get { return World.Log.Substring(_logStart); }
        }

        public void Dispose()
        {
            // Turns the fingerprint requirement off and leaves any session, so the next test
            // starts from the default setting.
            Plugin.RequireHostFingerprint.Value = false;
            World.Leave();
        }
    }
}
