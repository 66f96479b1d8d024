// Stand-in for Lethal Company's own classes: the player, held items, the round, the ship's unlockables and
// suits, the network manager's disconnect and the store terminal. Not the game: only what the plug-ins call.
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        /// <summary>The utility belt's slot, outside ItemSlots.</summary>
        public GrabbableObject ItemOnlySlot;
        public int currentSuitID;

        /// <summary>The game binds the local player to its network client here; the stand-in has nothing to bind.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
        }
    }
}

public class GrabbableObject : MonoBehaviour
{
    public PlayerControllerB playerHeldBy;

    public virtual void LateUpdate()
    {
    }
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance { get; } = new GameNetworkManager();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        NetworkManager.Singleton?.Shutdown();
    }
}

public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public Material suitMaterial;
    public bool alreadyUnlocked;
    public bool canBeStored;
    public int maxNumber;
    public bool alwaysInStock;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public UnlockablesList unlockablesList = new UnlockablesList();

    private void Awake()
    {
        Instance = this;
    }
}

public class UnlockableSuit
{
    /// <summary>Dresses the player in the ship's unlockable at that index.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        player.currentSuitID = suitID;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList
{
    public TerminalKeyword[] allKeywords;
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;

    private void Awake()
    {
        TerminalKeyword buy = ScriptableObject.CreateInstance<TerminalKeyword>();
        buy.word = "buy";
        buy.isVerb = true;
        buy.compatibleNouns = new CompatibleNoun[0];
        terminalNodes = new TerminalNodesList { allKeywords = new[] { buy } };
    }

    private void Start()
    {
    }

    /// <summary>A verb and a noun, or a noun alone through its default verb, to that pair's result node; else null.</summary>
    public TerminalNode ParsePlayerSentence(string sentence)
    {
        TerminalKeyword[] words = sentence.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(typed => Array.Find(terminalNodes.allKeywords, keyword => keyword.word == typed)).ToArray();
        if (words.Length == 0 || words.Contains(null))
        {
            return null;
        }
        TerminalKeyword verb = words[0].isVerb ? words[0] : words[0].defaultVerb;
        TerminalKeyword noun = words[0].isVerb ? words.ElementAtOrDefault(1) : words[0];
        CompatibleNoun match = verb?.compatibleNouns?.FirstOrDefault(compatible => compatible.noun == noun);
        return match?.result;
    }
}
