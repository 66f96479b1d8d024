/*
 * Checks what the BepInEx chainloader leaves after starting FennoLia: its emotes appended after
 * TooManyEmotes' own, the default config file, the Harmony patch on TryPerformingEmoteLocal and
 * the Fik Suit registration. It also checks that a missing emote bundle only warns and adds no
 * emotes.
 */
using HarmonyLib;
using System.IO;
using System.Linq;
using TooManyEmotes;
using Xunit;

namespace FennoLia.Tests
{
    public sealed class StartTests : WorldTest
    {
        public StartTests(World world) : base(world)
        {
        }

        [Fact]
        public void ChainloaderStartsFennoLiaAfterTooManyEmotes()
        {
            // TooManyEmotes' own four first, FennoLia's three appended after them.
            Assert.Equal(new[] { false, false, false, false, true, true, true }, EmotesManager.allUnlockableEmotes.Select(Plugin.RegisteredEmotes.Contains));
            Assert.Contains("Require Host Fingerprint = False", File.ReadAllText(Path.Combine(World.GameFolder, "BepInEx", "config", "FennoLia.cfg")));
            Assert.Contains("com.zenririx.fennolia", Harmony.GetPatchInfo(AccessTools.Method(typeof(EmoteControllerPlayer), "TryPerformingEmoteLocal")).Owners);
            Assert.Contains("[Info:FennoLia] Fik Suit registered at 750 credits", World.Log);
        }

        [Fact]
        public void MissingEmoteBundleWarnsAndAddsNoEmotes()
        {
            // The bundle is looked for beside the FennoLia assembly.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "zenririx_emotes.bundle");
            int count = EmotesManager.allUnlockableEmotes.Count;
            File.Move(bundle, bundle + ".away");
            try
            {
                // The method is called by reflection while the bundle is renamed, and the finally
                // block restores the file whatever happens, so other tests still find it.
                AccessTools.Method(typeof(Plugin), "AppendCustomEmotes").Invoke(null, null);
            }
            finally
            {
                File.Move(bundle + ".away", bundle);
            }
            Assert.Contains("[Warning:FennoLia] FennoLia could not load zenririx_emotes.bundle", NewLog);
            Assert.Equal(count, EmotesManager.allUnlockableEmotes.Count);
        }
    }
}
