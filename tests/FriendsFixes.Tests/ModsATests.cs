/*
 * Checks the compatibility fixes applied to individual third-party mods by building small scenes
 * and calling the patched mod code directly. Each test sets up just the objects the fix touches,
 * then asserts on the results and on the fix log. Before reading the log, a test takes game.Mark()
 * so FixLog returns only the lines written since then.
 */
using System.IO;
using System.Linq;
using CardsPlusPlugin.Cards.Cyberpunk;
using HarmonyLib;
using MapsExt;
using MapsExt.MapObjects;
using Rounds2Mod;
using TMPro;
using UltrawideResolutions;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class ModsATests
    {
        readonly GameFixture game;
        public ModsATests(GameFixture game) { this.game = game; }

        /// <summary>
        /// When a parent is given, the object is attached with worldPositionStays false, so it
        /// keeps its local transform.
        /// </summary>
        static GameObject Go(string name, Transform parent = null, params System.Type[] types)
        {
            var go = new GameObject(name, types);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        [Fact]
        public void GearUpHalfStartedIsRepairedOnce()
        {
            // This line comes from fixture startup, so the whole log is read instead of a marked
            // slice.
            Assert.Contains(game.FixLog(), l => l.Contains("loaded 4 of its 4 asset bundles"));
            SceneManager.LoadScene("Main");
            Player a = MainScene.MakePlayer(0, 0), b = MainScene.MakePlayer(1, 1);
            var empower = Go("EMPOWER").AddComponent<CardInfo>();
            empower.cardName = "EMPOWER";
            a.data.currentCards.Add(empower);
            // One bullet from a, who holds EMPOWER, hits b from above.
            MainScene.MakeBullet(a).Hit(new HitInfo { transform = b.transform, normal = new Vector2(0, -1) });
            // After this single hit, b should be left with 25 health.
            Assert.Equal(100f - 55f - 20f, b.data.health);
            // Running the repair again reports nothing to do, so the fix is applied only once.
            Assert.Equal("Gear Up Cards started normally; nothing to do.", GearUpRepairFix.Install());
        }

        [Fact]
        public void CyberpunkLookSkipsCardsWithoutItsLayout()
        {
            // This card has no child layout, so SetFont and CreateFrame must return without
            // throwing.
            var bare = Go("Card").AddComponent<CyberCardEffect>();
            bare.SetFont();
            bare.CreateFrame();
            var card = Go("Card");
            // The test builds the CardBase/Canvas/Front/Text_Name path that the effect looks for.
            var canvas = Go("Canvas", Go("CardBase", card.transform).transform, typeof(Canvas));
            var title = Go("Text_Name", Go("Front", canvas.transform).transform).AddComponent<TextMeshProUGUI>();
            var fx = card.AddComponent<CyberCardEffect>();
            fx.SetFont();
            fx.CreateFrame();
            Assert.Equal("Cyberpunk", title.font.name);
            Assert.NotNull(canvas.transform.Find("CyberFrame"));
        }

        [Fact]
        public void UltrawideSavesTheChosenResolution()
        {
            // The patch target is read up front so that its remaining postfixes can be checked
            // afterwards.
            var target = AccessTools.Method(typeof(OptionsButton), "SetResolutionAndFullscreen");
            Go("Options").AddComponent<OptionsButton>().SetResolutionAndFullscreen(new Resolution { width = 3440, height = 1440 }, Optionshandler.FullScreenOption.Windowed);
            // The screen changes to 1920x1080 after the choice, but the saved values must stay at
            // 3440x1440.
            UnityEngine.StandIn.Engine.SetScreen(1920, 1080);
            Assert.Equal((3440, 1440, 2), (ResolutionConfig.Width.Value, ResolutionConfig.Height.Value, ResolutionConfig.FullScreenOption.Value));
            Assert.Contains("Width = 3440", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "com.nicho.rounds.ultrawideresolutions.cfg")));
            // No postfix owned by the Ultrawide mod may remain on the options method.
            Assert.DoesNotContain(Harmony.GetPatchInfo(target).Postfixes, p => p.owner == "com.nicho.rounds.ultrawideresolutions");
        }

        [Fact]
        public void CardZoomSkippedWithoutCardOrCamera()
        {
            var cam = MainCam.instance.cam;
            var start = cam.transform.position;
            var card = Go("Card").AddComponent<CardVisuals>();
            card.transform.position = new Vector3(3f, 4f, 0f);
            card.ChangeSelected(true);
            // Selecting a card moves the camera to the card's x and y and keeps the camera's own
            // z.
            Assert.True(cam.transform.position == new Vector3(3f, 4f, start.z));
            Object.DestroyImmediate(card.gameObject);
            // A destroyed card and a missing camera must both leave the camera where it was.
            card.ChangeSelected(true);
            MainCam.instance.cam = null;
            Go("Card").AddComponent<CardVisuals>().ChangeSelected(true);
            MainCam.instance.cam = cam;
            Assert.True(cam.transform.position == new Vector3(3f, 4f, start.z));
            // The camera position is shared with other tests, so it is put back.
            cam.transform.position = start;
        }

        [Fact]
        public void MapCheckCountsCustomMapPieces()
        {
            Assert.DoesNotContain(game.FixLog(), l => l.Contains("MapsExtended not found"));
            var mark = game.Mark();
            // The map has two grounds, one spawn and one rope.
            var map = MapManager.instance.LoadCustomMap(new CustomMap { Name = "Test Map", MapObjects = new MapObjectData[] {
                new GroundData { position = new Vector3(0, -5), scale = new Vector3(30, 2) }, new GroundData { position = new Vector3(0, 5), scale = new Vector3(6, 1) },
                new SpawnData(), new RopeData { position = new Vector3(0, -5), endPosition = new Vector3(50, 50) } } });
            // Destroying child 1 removes one of the two grounds, so the check should count Ground
            // 1/2.
            Object.DestroyImmediate(map.transform.GetChild(1).gameObject);
            map.hasEntered = true;
            // Five seconds in 0.1 s steps gives the map check time to run after hasEntered is set.
            game.Run(5f, 0.1f);
            var log = game.FixLog(mark);
            Assert.Contains(log, l => l.Contains("[map check] 'Test Map': Ground 1/2 built") && l.Contains("Rope 0/1 built") && l.Contains("Spawn 1/1 built"));
            Assert.Contains(log, l => l.Contains("'Test Map' is missing pieces on this PC: Ground 1 of 2 built"));
            Assert.Contains(log, l => l.Contains("'Test Map': 1 rope(s) not built"));
        }

        [Fact]
        public void CrusadeTakenOutOfRotation()
        {
            const string crusade = "MapsExtended:9c96506e-5b92-420d-9ce7-6259440d4f15";
            var mark = game.Mark();
            // The map is added straight to the active list, and the fix must take it out again
            // within one second.
            LevelManager.activeLevels.Add(crusade);
            game.Run(1f);
            Assert.DoesNotContain(crusade, LevelManager.activeLevels);
            Assert.Contains(game.FixLog(mark), l => l.Contains("[skip map] took " + crusade));
        }

        [Fact]
        public void CardDeletionFindsTheCardByItsBareName()
        {
            SceneManager.LoadScene("Main");
            var p = MainScene.MakePlayer(0, 0);
            foreach (var c in new[] { "Big Bullet", "Bouncy", "Big Bullet" }) MainScene.GiveCard(p, c);
            var mark = game.Mark();
            // The name given is a decorated clone name, and only one of the two Big Bullets is
            // removed.
            CardDeleteManager.URPC_SyncDelete(0, "__ab__bigbullet(Clone)");
            Assert.Equal(new[] { "Big Bullet", "Bouncy" }, p.data.currentCards.Select(c => c.cardName));
            CardDeleteManager.URPC_SyncDelete(0, "Laser");
            Assert.Equal(2, p.data.currentCards.Count);
            // When a card isn't found, the log lists the player's cards by their bare names,
            // without spaces.
            Assert.Contains(game.FixLog(mark), l => l.Contains("'Laser' not found on player 0 here. Their cards in this game: BigBullet, Bouncy"));
        }
    }
}
