/*
 * Drives the real game scene through GameFixture to check per-frame fixes: the delayed map check,
 * pausing memory clean-ups in fights, card text symbols, who may end a card pick, dropped updates
 * for gone bullets, and face item translation between PCs. Most tests start from Fresh, take a log
 * mark with game.Mark, advance time with game.Run or fire a game mode hook with game.Hook, then
 * read only the log lines written after the mark. Tests share the "game" collection, so they run
 * one at a time. The test that changes memory settings puts them back at its end.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using FriendsFixes.Logic;
using Photon.Pun;
using Photon.StandIn;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static FriendsFixes.Logic.FightGc;
using Gc = UnityEngine.Scripting.GarbageCollector;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class PerFrameTests
    {
        /// <summary>
        /// Shared fixture that holds the running game, its plugins and the log; the collection
        /// passes the same instance to every test class.
        /// </summary>
        readonly GameFixture game;
        public PerFrameTests(GameFixture game) { this.game = game; }

        // A fresh Main scene, a second out of any room (per-room state is dropped), then in a room of this PC's own if asked.
        void Fresh(bool room = false) { Cloud.Reset(); SceneManager.LoadScene("Main"); game.Run(1f, 0.25f); if (room) Cloud.JoinRoom(); }
        /// <summary>
        /// Lists the worn item names in hierarchy order, comma-joined and without the "(Clone)"
        /// suffix, so a face can be compared as one string such as "Eyes2,Mouth1,Hat".
        /// </summary>
        static string Worn(Component c) => string.Join(",", c.GetComponentsInChildren<CharacterItem>().Select(i => i.name.Replace("(Clone)", "")));

        [Fact]
        public void MapCheckLogsTheMapOnce3SecondsAfterItEntersAndAPlayerFallingBelowIt()
        {
            Fresh();
            // Puts player 0 far below the map so the check has someone to warn about.
            MainScene.MakePlayer(0, 0).transform.position = new Vector3(-8f, -12f, 0f);
            int mark = game.Mark();
            MapManager.instance.currentMap.Map.hasEntered = true;
            game.Run(2f, 0.1f);
            // After only 2 s in the map the check has not run yet.
            Assert.Empty(game.FixLog(mark));
            // By 7 s the 3 s delay has passed; the single-line asserts show it logs only once.
            game.Run(5f, 0.1f);
            var log = game.FixLog(mark);
            var line = Assert.Single(log, l => l.Contains("[map check] 'Main (built-in)': "));
            Assert.Contains("; 3 solid colliders, ", line);
            Assert.Contains("Players: 0 Player 1 (this PC) at (-8.0, -12.0)", line);
            Assert.Single(log, l => l.StartsWith("[Warning:Friends Fixes] [map check] player 0 (Player 1) is below") && l.Contains("y=-6.0. First piece above: Ground."));
        }

        [Fact]
        public void CleanUpsPauseInFightsAndComeBackAfterOrPastTheCapUnlessTurnedOff()
        {
            var cfg = game.Plugins.OfType<Plugin>().Single().Config;
            // The [^\[]* parts keep both defaults inside the [Memory] section of the saved config,
            // with no other section header in between.
            Assert.Matches(@"\[Memory\][^\[]*PauseCleanupsInFights = true[^\[]*MaxExtraMemoryMB = 0", System.IO.File.ReadAllText(BepInEx.Paths.ConfigPath + "/zalletor.rounds.friendsfixes.cfg"));
            Fresh();
            // Sets the battle flag, lets one short step pass so the per-frame code reacts, and
            // reports the collector mode it leaves.
            Gc.Mode Fight(bool on) { GameManager.instance.battleOngoing = on; game.Run(0.02f); return Gc.GCMode; }
            Assert.Equal(Gc.Mode.Disabled, Fight(true));
            int full = GC.CollectionCount(2);
            Assert.Equal(Gc.Mode.Enabled, Fight(false));
            // Leaving the fight turns collection back on and runs exactly one full generation-2
            // collection.
            Assert.Equal(full + 1, GC.CollectionCount(2));
            // A 256 MB cap, read as at a start; 320 MB of growth passes it.
            var cap = cfg.Bind("Memory", "MaxExtraMemoryMB", 0, "");
            cap.Value = 256;
            // Install reads the cap again, as the plugin does when it starts.
            GcTiming.Install(cfg);
            int mark = game.Mark();
            Assert.Equal(Gc.Mode.Disabled, Fight(true));
            // 320 << 20 is 320 MB of live garbage, more than the 256 MB cap.
            var junk = new byte[320 << 20];
            // Tuple parts run left to right: the first step past the cap turns collection back on,
            // and the next step in the same fight does not pause it again.
            Assert.Equal((Gc.Mode.Enabled, Gc.Mode.Enabled), (Fight(true), Fight(true)));
            Assert.Single(game.FixLog(mark), l => l.Contains("[memory clean-up] long fight: ") && l.Contains(" MB of garbage (cap 256 MB)"));
            // Keeps the buffer alive until here so the growth is still there when it is measured.
            GC.KeepAlive(junk);
            Fight(false);
            var pause = cfg.Bind("Memory", "PauseCleanupsInFights", true, "");
            pause.Value = false;
            // With pausing turned off, a fight leaves the collector on.
            Assert.Equal(Gc.Mode.Enabled, Fight(true));
            // Restores the defaults and ends the fight so later tests in the collection start
            // unchanged.
            pause.Value = true; cap.Value = 0; GcTiming.Install(cfg); Fight(false);
        }

        [Fact]
        public void FightGcCapsByRamOrSettingAndActsOnFightsAndGrowth()
        {
            // Expected caps: with no setting, 1024, 8192 and 32768 MB of RAM give 256, 1024 and
            // 1536; a setting of 4000 comes back as 2048 and 100 as 256; -5 falls back to the
            // RAM-based 1024.
            Assert.Equal(new[] { 256, 1024, 1536, 2048, 256, 1024 },
                new[] { CapMb(1024), CapMb(8192), CapMb(32768), CapMb(8192, 4000), CapMb(8192, 100), CapMb(8192, -5) });
            // Pairs by position: a fight start pauses unless the fifth argument is true; a paused
            // fight stays paused at 512 against a 512 cap but resumes at 513; a fight ending while
            // paused resumes and cleans; no fight and no pause does nothing.
            Assert.Equal(new[] { Act.Pause, Act.None, Act.None, Act.ResumeNow, Act.ResumeAndClean, Act.None },
                new[] { Decide(true, false, 0, 512), Decide(true, false, 0, 512, true), Decide(true, true, 512, 512), Decide(true, true, 513, 512), Decide(false, true, 0, 512), Decide(false, false, 0, 512) });
        }

        [Fact]
        public void CardTextSymbolsReadAsAsciiAfterGameStart()
        {
            Fresh();
            CardInfo Card(string d, string amount, string stat)
            {
                var c = new GameObject(d).AddComponent<CardInfo>();
                c.cardDestription = d; c.cardStats = new[] { new CardInfoStat { amount = amount, stat = stat } };
                CardManager.cards[d] = new Card("Default", c);
                return c;
            }
            // Empties the card table so the reported count covers only the three cards made here.
            CardManager.cards.Clear();
            // Two cards hold ≤ or ≥ in the description, stat or amount, and the third holds none,
            // so the log should count 2.
            var a = Card("Heals at HP ≤ 50%", "+1", "Range ≥ 2"); var b = Card("Plain", "≥2", "Bounces"); Card("Other", "+1", "HP");
            int mark = game.Mark();
            // The replacement runs on the game-start hook, not when the cards are made.
            game.Hook(GameModeHooks.HookGameStart);
            Assert.Equal(("Heals at HP <= 50%", "Range >= 2", ">=2"), (a.cardDestription, a.cardStats[0].stat, b.cardStats[0].amount));
            Assert.Contains("[Info:Friends Fixes] [card text] replaced ≤/≥ on 2 card(s).", game.FixLog(mark));
        }

        [Fact]
        public void APickIsEndedOnlyByThePcThatOwnsThePicker()
        {
            Fresh(true);
            var host = Cloud.AddRemote(2, "Bot host");
            var bot = MainScene.MakePlayer(0, 0, host).data.currentCards;
            var mine = MainScene.MakePlayer(1, 1).data.currentCards;
            var cc = CardChoice.instance;
            void Pick(int picker) { Cloud.Sent.Clear(); cc.StartPick(3, picker); cc.Pick(cc.children[1].gameObject); }
            // Ten seconds first, so this skip falls outside the 10 s log limit left by earlier
            // tests.
            game.Run(10f, 0.5f); // the skip is logged at most every 10 s
            int mark = game.Mark();
            Pick(0);
            // Player 0 belongs to the remote host, so picking for it here keeps the pick open,
            // gives no card and sends nothing.
            Assert.True(cc.IsPicking && bot.Count == 0 && Cloud.Sent.Count == 0);
            Assert.Contains(game.FixLog(mark), l => l.Contains("[bot pick] player 0's pick is ended by the PC that owns it"));
            // The host's end-pick RPC then closes the pick and gives the bot its card.
            Cloud.ReceiveRpc(cc.GetComponent<PhotonView>(), "RPCA_DoEndPick", host, 1, 0);
            Assert.Equal((false, "Big Bullet"), (cc.IsPicking, Assert.Single(bot).cardName));
            Pick(1);
            // This PC's own player ends its pick at once and sends one message.
            Assert.Equal((false, 1, 1), (cc.IsPicking, mine.Count, Cloud.Sent.Count));
            Cloud.GoOffline();
            // Offline there is no other PC to wait for, so player 0's pick ends here too.
            Pick(0);
            Assert.Equal((false, 2), (cc.IsPicking, bot.Count));
        }

        [Fact]
        public void UpdatesForGoneBulletsAreDroppedAndOwnSyncedBulletsRemoved()
        {
            Fresh(true);
            var sneaky = Cloud.AddRemote(7, "Sneaky");
            var me = MainScene.MakePlayer(0, 0);
            PhotonView Synced(Player owner) { var b = MainScene.MakeBullet(owner); b.gameObject.AddComponent<SyncProjectile>().active = true; return b.GetComponent<PhotonView>(); }
            var mine = Synced(me); var theirs = Synced(MainScene.MakePlayer(1, 1, sneaky));
            int mark = game.Mark();
            Cloud.ReceiveSerialize(theirs.ViewID, sneaky, 1f);
            // View 999999 has no object, so both updates are dropped without any network log and
            // are only counted.
            Cloud.ReceiveSerialize(999999, sneaky, 2f); Cloud.ReceiveSerialize(999999, sneaky, 3f);
            Assert.Equal(1f, theirs.LastSerialized[1]);
            Assert.Empty(Cloud.Logged);
            // After 30 s the drop count is summed once, and this PC's synced bullet, older than 12
            // s, is removed while the remote one stays.
            game.Run(30f, 0.5f);
            var log = game.FixLog(mark);
            Assert.Single(log, l => l.Contains("[gone bullets] last 30 s: ignored 2 updates from Sneaky"));
            Assert.Single(log, l => l.Contains("[gone bullets] removed 1 of my synced bullets (older than 12 s;"));
            Assert.False(mine); Assert.True(theirs);
            // Point end and game end each remove this PC's synced bullets at once but leave remote
            // ones.
            foreach (var key in new[] { GameModeHooks.HookPointEnd, GameModeHooks.HookGameEnd })
            {
                var next = Synced(me);
                game.Hook(key);
                Assert.False(next);
            }
            Assert.True(theirs);
        }

        [Fact]
        public void FaceNumbersFromAPcWithOtherItemListsAreTranslatedByName()
        {
            Fresh(true);
            int mark = game.Mark();
            game.Run(2f, 0.25f);
            var me = PhotonNetwork.LocalPlayer.CustomProperties;
            // On joining a room this PC shares its face item lists and a hash of them as player
            // properties.
            Assert.Single(game.FixLog(mark), l => l.Contains("[faces] shared my face item list (3.3.4."));
            Assert.Equal(new[] { "Hat", "Glasses", "Scarf", "(CUSTOM) Star" }, me["ffFaceD"]);
            var ann = Cloud.AddRemote(2, "Ann"); var bo = Cloud.AddRemote(3, "Bo");
            ann.SetCustomProperties(new Hashtable { ["ffFaceHash"] = "x", ["ffFaceE"] = new[] { "Eyes2", "Eyes0", "Eyes1" }, ["ffFaceM"] = me["ffFaceM"], ["ffFaceD"] = new[] { "Glasses", "(CUSTOM) Moon", "Hat" } });
            bo.SetCustomProperties(new Hashtable { ["ffFaceHash"] = me["ffFaceHash"] });
            var pa = MainScene.MakePlayer(0, 0, ann); var pb = MainScene.MakePlayer(1, 1, bo);
            // Pairs of item index and offset for eyes 0, mouth 1, detail 2 and detail 1.
            object[] face = { 0, Vector2.zero, 1, Vector2.zero, 2, Vector2.zero, 1, Vector2.zero };
            Cloud.ReceiveRpc(pa.data.view, "RPCA_SetFace", ann, face);
            Cloud.ReceiveRpc(pb.data.view, "RPCA_SetFace", bo, face);
            // The remote with other lists has its numbers read by name: eyes 0 is Eyes2, detail 2
            // is Hat, and detail 1 is a custom item missing here, so it is left off. The remote
            // whose hash matches keeps the numbers as they are: Eyes0, Mouth1, Scarf and Glasses.
            Assert.Equal(("Eyes2,Mouth1,Hat", "Eyes0,Mouth1,Scarf,Glasses"), (Worn(pa), Worn(pb)));
            // Ann's face on the card choice while she picks.
            var cc = CardChoice.instance;
            // Marks player 0 as the picker, so the card choice visuals should wear that player's
            // translated face.
            cc.pickerType = 1; cc.pickrID = 0;
            var visuals = cc.GetComponentInChildren<CardChoiceVisuals>();
            visuals.GetComponentInChildren<CharacterCreatorItemEquipper>().RPCA_SetFace(0, default, 1, default, 2, default, 1, default);
            Assert.Equal("Eyes2,Mouth1,Hat", Worn(visuals));
            var log = game.FixLog(mark);
            Assert.Single(log, l => l.Contains("[faces] Ann wears detail '(CUSTOM) Moon', which this PC doesn't have"));
            // A matching hash means no translation, so nothing is logged for that player.
            Assert.DoesNotContain(log, l => l.Contains("Bo's face"));
        }
    }
}
