// The game's part, played in the stand-in world: loads the plug-ins, starts the network, creates the round, the
// terminal and the local player, then runs frames and turns each typed line into what a player would do.
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using TooManyEmotes;
using TooManyEmotes.Networking;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Runs one player's side of a session from the console: the process is either the host or a
/// client, and each typed line calls into the loaded plug-ins and prints the result.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        int port;
        // Exits with 2 unless the first argument is "host" or "client" and the second is a
        // whole-number port, as in "host 7777"; a third argument, if given, is the game folder.
        if (args.Length < 2 || (args[0] != "host" && args[0] != "client") || !int.TryParse(args[1], out port))
        {
            Console.WriteLine("usage: dotnet run --project example -- host|client PORT [GAME_FOLDER]");
            return 2;
        }
        bool host = args[0] == "host";
        // With no third argument the folder is "game" beside the built program; GetFullPath
        // resolves a relative argument against the current directory.
        string gameFolder = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "game"));
        Console.WriteLine("Game folder: " + gameFolder);

        // The plug-ins load first because their Awake patches StartOfRound.Awake and
        // Terminal.Awake; a round or terminal created before this would lack the registered
        // unlockables and their buy keywords.
        Chainloader.Start(gameFolder);
        NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.Port = port;
        GameObject round = new GameObject("StartOfRound");
        round.AddComponent<StartOfRound>();
        Terminal terminal = new GameObject("Terminal").AddComponent<Terminal>();
        GameObject playerObject = new GameObject("Player");
        playerObject.transform.position = new Vector3(4f, 0f, 2f);
        PlayerControllerB player = playerObject.AddComponent<PlayerControllerB>();
        EmoteControllerPlayer emotes = playerObject.AddComponent<EmoteControllerPlayer>();
        EmoteController otherPlayer = new GameObject("OtherPlayer").AddComponent<EmoteControllerPlayer>();
        EmoteControllerMaskedEnemy masked = new GameObject("MaskedEnemy").AddComponent<EmoteControllerMaskedEnemy>();

        // Shared by startup and the join command, so a client can reconnect after disconnect; the
        // player is bound to its client only when the start succeeds.
        Action join = () =>
        {
            if (host ? network.StartHost() : network.StartClient())
            {
                Console.WriteLine((host ? "Hosting" : "Joined as client " + network.LocalClientId) + " on port " + port + ".");
                player.ConnectClientToPlayerObject();
            }
        };
        join();

        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Console.ReadLine blocks, so reading runs on a background thread while the main thread
        // keeps stepping frames and handling network messages; end of input calls CompleteAdding.
        new Thread(() =>
        {
            string typed;
            while ((typed = Console.ReadLine()) != null)
            {
                lines.Add(typed);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        // IsCompleted turns true only after input has ended and every queued line has been taken,
        // so piped commands all run before the shutdown below.
        while (!lines.IsCompleted)
        {
            FrameLoop.Step();
            string line;
            // Each pass steps one frame and then waits up to 16 ms for a line, so frames keep
            // running while nobody types.
            if (!lines.TryTake(out line, 16))
            {
                continue;
            }
            // Splits at the first space only: "emote Big Wave" gives the command "emote" and the
            // rest "Big Wave".
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            // Looked up for every command by exact, case-sensitive name; emote is null when
            // nothing matches.
            UnlockableEmote emote = EmotesManager.allUnlockableEmotes.Find(candidate => candidate.emoteName == rest);
            switch (words[0])
            {
                case "":
                    break;
                case "quit":
                    network.Shutdown();
                    return 0;
                case "wait":
                    FrameLoop.Run(float.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "disconnect":
                    GameNetworkManager.Instance.Disconnect();
                    Console.WriteLine("Disconnected.");
                    break;
                case "join":
                    join();
                    break;
                case "round":
                    // A new round runs StartOfRound.Awake again, so StartOfRound.Instance points
                    // at it and the patched Awake fills its unlockables list afresh.
                    UnityEngine.Object.Destroy(round);
                    round = new GameObject("StartOfRound");
                    round.AddComponent<StartOfRound>();
                    Console.WriteLine("A new round started.");
                    break;
                case "emote":
                    Report(line, emotes.TryPerformingEmoteLocal(emote), emotes);
                    break;
                case "sync":
                    // The other player started the emote on their own machine; this client only joins it.
                    otherPlayer.performingEmote = emote;
                    Report(line, emotes.TrySyncingEmoteWithEmoteController(otherPlayer), emotes);
                    break;
                case "masked":
                    Report(line, emote != null && masked.PerformEmote(emote, -1, false), masked);
                    break;
                case "unlock":
                    int emoteId = EmotesManager.allUnlockableEmotes.IndexOf(emote);
                    SyncManager.SendOnUnlockEmoteUpdate(emoteId);
                    Console.WriteLine(line + ": unlock update for id " + emoteId + " handed to TooManyEmotes.");
                    break;
                case "terminal":
                    TerminalNode node = terminal.ParsePlayerSentence(rest);
                    Console.WriteLine(node != null ? node.displayText : "The terminal knows no such word: " + rest);
                    break;
                case "suit":
                    // The id is an index into the round's unlockables list, the same index
                    // SuitSwitchPatch reads back to find the suit's name.
                    int suitId = StartOfRound.Instance.unlockablesList.unlockables.FindIndex(unlockable => unlockable.unlockableName == rest);
                    if (suitId < 0)
                    {
                        Console.WriteLine("No unlockable named '" + rest + "'.");
                        break;
                    }
                    UnlockableSuit.SwitchSuitForPlayer(player, suitId);
                    // BodyReplacementBase sets replacementModel in Start, which Unity runs on a
                    // later frame rather than during AddComponent, so a frame is stepped before
                    // the body is read.
                    FrameLoop.Step();
                    BodyReplacementBase body = player.GetComponent<BodyReplacementBase>();
                    Console.WriteLine(body == null
                        ? "Wearing " + rest + " with no body replacement."
                        : "Wearing " + rest + ": body " + body.GetType().Name + ", model " + body.replacementModel?.name + ", view model " + (body.replacementViewModel == null ? "none" : body.replacementViewModel.name) + ".");
                    break;
                case "belt":
                    GrabbableObject belt = new GameObject("UtilityBelt").AddComponent<GrabbableObject>();
                    belt.playerHeldBy = player;
                    player.ItemOnlySlot = belt;
                    // ItemSlots.Length, 4 here, selects the belt slot past the four regular ones;
                    // a frame is then stepped so the belt's and body's LateUpdate can move them
                    // before the positions are printed.
                    player.currentItemSlot = player.ItemSlots.Length;
                    FrameLoop.Step();
                    BodyReplacementBase wearer = player.GetComponent<BodyReplacementBase>();
                    Console.WriteLine("Belt at " + belt.transform.position + "; model at " + (wearer?.replacementModel == null ? "none" : wearer.replacementModel.transform.position.ToString()) + ".");
                    break;
                default:
                    Console.WriteLine("Unknown command: " + words[0]);
                    break;
            }
        }
        network.Shutdown();
        return 0;
    }

    private static void Report(string command, bool tookPlace, EmoteController controller)
    {
        Console.WriteLine(command + ": " + tookPlace + "; performing " + (controller.performingEmote?.emoteName ?? "nothing") + ".");
    }
}
