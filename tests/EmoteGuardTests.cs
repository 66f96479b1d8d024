/*
 * Checks the guard on custom emotes after a client has joined a host. When the host's fingerprint
 * is "v1|other", the custom emote fennolia_bow is refused for local play, for syncing with another
 * player, for masked enemies and in unlock updates sent to the host, and each refusal is logged,
 * while TooManyEmotes' own dance still passes. When the host echoes the client's own fingerprint,
 * the same calls all succeed. Each test calls Join before any emote call, so the block is settled
 * first.
 */
using TooManyEmotes;
using TooManyEmotes.Networking;
using UnityEngine;
using Xunit;

namespace FennoLia.Tests
{
    public sealed class EmoteGuardTests : WorldTest
    {
        private readonly UnlockableEmote _custom = EmotesManager.allUnlockableEmotes.Find(emote => emote.emoteName == "fennolia_bow");
        private readonly UnlockableEmote _own = EmotesManager.allUnlockableEmotes.Find(emote => emote.emoteName == "dance");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh controllers, and
        /// _other starts with no performing emote.
        /// </summary>
        private readonly EmoteControllerPlayer _other = new GameObject("OtherPlayer").AddComponent<EmoteControllerPlayer>();
        private readonly EmoteControllerMaskedEnemy _masked = new GameObject("MaskedEnemy").AddComponent<EmoteControllerMaskedEnemy>();

        public EmoteGuardTests(World world) : base(world)
        {
        }

        /// <summary>Joins a host that sends this fingerprint, or the client's own when null.</summary>
        private void Join(string hostPayload)
        {
            World.JoinHost(payload => hostPayload ?? payload);
            // Waits for the line that ends the handshake: verification when the host echoes the
            // client's own fingerprint, and a mismatch otherwise.
            Assert.True(World.RunUntil(() => NewLog.Contains(hostPayload == null ? "verified against host" : "EMOTE MAP MISMATCH")));
        }

        /// <summary>
        /// The id is the list index, so dance, TooManyEmotes' first emote, gives "0".
        /// </summary>
        private static string Id(UnlockableEmote emote)
        {
            return EmotesManager.allUnlockableEmotes.IndexOf(emote).ToString();
        }

        [Fact]
        public void BlockedClientCanUseOnlyTooManyEmotesOwnEmotes()
        {
            Join("v1|other");

            Assert.False(World.Emotes.TryPerformingEmoteLocal(_custom));
            Assert.True(World.Emotes.TryPerformingEmoteLocal(_own));
            // The emote is set directly, so only the sync call below goes through the guard.
            _other.performingEmote = _custom;
            Assert.False(World.Emotes.TrySyncingEmoteWithEmoteController(_other));
            _other.performingEmote = _own;
            Assert.True(World.Emotes.TrySyncingEmoteWithEmoteController(_other));
            Assert.False(_masked.PerformEmote(_custom));
            Assert.True(_masked.PerformEmote(_own));
            SyncManager.SendOnUnlockEmoteUpdate(int.Parse(Id(_custom)));
            SyncManager.SendOnUnlockEmoteUpdate(int.Parse(Id(_own)));

            Assert.True(World.RunUntil(() => World.UnlockUpdates.Count > 0));
            // Exactly one update, the own emote's, shows that the custom id never left the client.
            Assert.Equal(new[] { Id(_own) }, World.UnlockUpdates);
            Assert.Contains("FennoLia blocked an attempt to perform custom emote 'fennolia_bow'", NewLog);
            Assert.Contains("FennoLia blocked an attempt to sync with custom emote 'fennolia_bow'", NewLog);
            Assert.Contains("FennoLia suppressed an unlock update for custom emote id " + Id(_custom), NewLog);
        }

        [Fact]
        public void BlockedClientLeavesIdleControllersAndUnknownIdsToTooManyEmotes()
        {
            Join("v1|other");

            // A null controller and one with no emote fail inside TooManyEmotes itself, and id 99
            // is past the end of the list, so FennoLia logs no block for any of them.
            Assert.False(World.Emotes.TrySyncingEmoteWithEmoteController(null));
            Assert.False(World.Emotes.TrySyncingEmoteWithEmoteController(_other));
            SyncManager.SendOnUnlockEmoteUpdate(99);

            Assert.True(World.RunUntil(() => World.UnlockUpdates.Contains("99")));
            Assert.DoesNotContain("FennoLia blocked", NewLog);
        }

        [Fact]
        public void VerifiedClientUsesCustomEmotes()
        {
            Join(null);

            Assert.True(World.Emotes.TryPerformingEmoteLocal(_custom));
            _other.performingEmote = _custom;
            Assert.True(World.Emotes.TrySyncingEmoteWithEmoteController(_other));
            Assert.True(_masked.PerformEmote(_custom));
            SyncManager.SendOnUnlockEmoteUpdate(int.Parse(Id(_custom)));
            Assert.True(World.RunUntil(() => World.UnlockUpdates.Contains(Id(_custom))));
        }
    }
}
