/*
 * Tests FennoLia's Fik Suit and Bundy Suit as a player meets them: ordering through the terminal,
 * including spellings without the hyphen, the body replacement that wearing a suit gives, where
 * the utility belt is placed, and which config, bundle or missing-mod conditions keep a suit from
 * registering. Register writes a config file and runs Suits.Initialize again, so each call adds
 * its own lines to the log that later assertions count.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ModelReplacement;
using System.IO;
using UnityEngine;
using Xunit;

namespace FennoLia.Tests
{
    public sealed class SuitTests : WorldTest
    {
        public SuitTests(World world) : base(world)
        {
        }

        private TerminalNode Type(string sentence)
        {
            return World.Terminal.ParsePlayerSentence(sentence);
        }

        private BodyReplacementBase Wear(string suit)
        {
            // FindIndex gives -1 for a name that is not in the unlockables list, and one frame is
            // stepped before the body replacement is read.
            UnlockableSuit.SwitchSuitForPlayer(World.Player, StartOfRound.Instance.unlockablesList.unlockables.FindIndex(item => item.unlockableName == suit));
            FrameLoop.Step();
            return World.Player.GetComponent<BodyReplacementBase>();
        }

        /// <summary>Registers the suits again, with a config file that holds these lines.</summary>
        private void Register(string config)
        {
            string path = Path.Combine(World.GameFolder, "suits-test.cfg");
            File.WriteAllText(path, config);
            Suits.Initialize(new ConfigFile(path, true));
        }

        [Fact]
        public void EnabledSuitsAreSoldInTheStoreAtTheirPrice()
        {
            Assert.Equal("You have requested to order Fik Suit. Total cost of item: $750.", Type("buy fik-suit").displayText);
            Assert.Equal("You have requested to order Bundy Suit. Total cost of item: $750.", Type("buy bundy-suit").displayText);
        }

        [Fact]
        public void SpellingsWithoutPunctuationReachTheSameNodes()
        {
            Assert.Same(Type("buy fik-suit"), Type("fiksuit"));
            Assert.Same(Type("buy fik-suit"), Type("buy fiksuit"));
            Assert.Same(Type("buy bundy-suit"), Type("bundysuit"));
            Assert.Null(Type("buy nosuchsuit"));

            // A second Start adds no second keyword.
            AccessTools.Method(typeof(Terminal), "Start").Invoke(World.Terminal, null);
            Assert.Single(World.Terminal.terminalNodes.allKeywords, keyword => keyword.word == "fiksuit");
        }

        [Fact]
        public void WearingASuitGivesThePlayerItsModelWithoutViewModel()
        {
            BodyReplacementBase body = Wear("Fik Suit");
            Assert.IsType<WhistleblowerBodyReplacement>(body);
            // The model is a copy of the bundle's prefab: Instantiate appends "(Clone)", and
            // bundle assets are kept out of the scene, so Find sees only copies.
            Assert.Equal("WhistleblowerSuit(Clone)", body.replacementModel.name);
            Assert.Null(body.replacementViewModel);
            Assert.Null(GameObject.Find("WhistleblowerSuit"));

            Assert.IsType<BundyBodyReplacement>(Wear("Bundy Suit"));
            // Changing suit destroys the Fik model, and the frame that Wear steps releases it from
            // the scene.
            Assert.Null(GameObject.Find("WhistleblowerSuit(Clone)"));
        }

        [Theory]
        [InlineData(4)]
        [InlineData(-1)]
        public void UtilityBeltOutsideTheItemSlotsIsCarriedAtTheModel(int slot)
        {
            Wear("Fik Suit");
            GrabbableObject belt = new GameObject("UtilityBelt").AddComponent<GrabbableObject>();
            belt.playerHeldBy = World.Player;
            World.Player.ItemOnlySlot = belt;
            // The frame runs with the slot at 4 or -1, and the slot is put back to 0 only
            // afterwards.
            World.Player.currentItemSlot = slot;
            FrameLoop.Step();
            World.Player.currentItemSlot = 0;

            // The player, and so its model, stands at (4, 0, 2).
            Assert.Equal(new Vector3(4f, 0f, 2f), belt.transform.position);
            // FrameLoop writes "[Error:Unity]" for any exception a component throws, so this shows
            // that no component failed during the frame.
            Assert.DoesNotContain("[Error:Unity]", NewLog);
        }

        [Fact]
        public void ASuitThatIsDisabledOrIncompleteIsLeftOutAlone()
        {
            Register("[Whistleblower Suit]\nEnable Whistleblower Suit = false\n");
            Assert.Contains("Fik Suit is disabled by config.", NewLog);

            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "zenririx_suits.bundle");
            string rows = File.ReadAllText(bundle);
            try
            {
                File.Delete(bundle);
                Register("");
                foreach (string kept in new[] { "Material WhistleblowerSuitMat", "GameObject WhistleblowerSuit" })
                {
                    // LoadFromFile returns null for a path already loaded, so each rewrite of the
                    // bundle needs the loaded bundles dropped first.
                    AssetBundle.UnloadAllAssetBundles(false);
                    // Each bundle has one row, first only the material and then only the prefab,
                    // and each gives the missing message for the other.
                    File.WriteAllText(bundle, kept);
                    Register("");
                }
            }
            finally
            {
                File.WriteAllText(bundle, rows);
            }
            Assert.Contains("Fik Suit is DISABLED: 'zenririx_suits.bundle' was not found beside FennoLia.dll.", NewLog);
            Assert.Contains("Fik Suit is DISABLED: prefab 'WhistleblowerSuit' is missing from zenririx_suits.bundle.", NewLog);
            Assert.Contains("Fik Suit is DISABLED: rack material 'WhistleblowerSuitMat' is missing from zenririx_suits.bundle.", NewLog);
            Assert.DoesNotContain("Fik Suit registered", NewLog);
            // Five pieces from Split mean four registrations of Bundy Suit, one for each Register
            // call here, so Bundy Suit is unaffected by Fik Suit's problems.
            Assert.Equal(5, NewLog.Split("Bundy Suit registered at 750 credits").Length);
        }

        [Theory]
        [InlineData(Suits.LethalLibGuid, "LethalLib")]
        [InlineData(Suits.ModelReplacementApiGuid, "ModelReplacementAPI")]
        public void AMissingModDisablesTheSuits(string guid, string name)
        {
            PluginInfo info = Chainloader.PluginInfos[guid];
            // Removing the entry makes the mod look uninstalled, and the finally block puts it
            // back for later tests.
            Chainloader.PluginInfos.Remove(guid);
            try
            {
                Register("");
            }
            finally
            {
                Chainloader.PluginInfos[guid] = info;
            }
            Assert.Contains("Suits are DISABLED: " + name + " is not installed.", NewLog);
            Assert.DoesNotContain("registered at", NewLog);
        }
    }
}
