/*
 * Checks fixes for other third-party mods, which should avoid errors on missing targets, owners,
 * rolls or cached objects, or limit work and values. Each test sets up the smallest scene the fix
 * needs and runs frames on the shared GameFixture. Errors collects the error logs raised while its
 * action runs. Gone cleans up afterwards so that later tests in the collection start without stray
 * players or objects.
 */
using System;
using System.Collections;
using System.Linq;
using DamageIndicators;
using HarmonyLib;
using ModdingUtils.Extensions;
using Photon.StandIn;
using PickTimer.Util;
using Ported_FFC.Cards.Juggernaut;
using RoundsWithBots.AI.Movement;
using RoundsWithBots.Pathfinding.Scanning;
using SelectAnyNumberRounds.Patch;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;
using WWMO.MonoBehaviours;
using Xunit;
using static FriendsFixes.Tests.GameFixture;
using Object = UnityEngine.Object;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class ModsBTests
    {
        readonly GameFixture game;
        public ModsBTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// The cast gives null for components that aren't players, and List.Remove then changes
        /// nothing; the object is destroyed either way.
        /// </summary>
        static void Gone(params Component[] cs) { foreach (var c in cs) { PlayerManager.instance.players.Remove(c as Player); Object.DestroyImmediate(c.gameObject); } }

        [Fact]
        public void DamageNumberWhoseTargetIsGoneStaysPut()
        {
            var target = new GameObject("Target").transform;
            var number = new GameObject("Number").AddComponent<DamageIndicator>();
            number.target = target;
            game.Run(0.1f);
            var at = number.transform.position;
            // While it still follows its target, the number rises above y = 1.
            Assert.True(at.y > 1f);
            Object.DestroyImmediate(target.gameObject);
            // After the target is destroyed, another 0.1 s must log no errors and leave the number
            // in place.
            Assert.Empty(Errors(() => game.Run(0.1f)));
            Assert.Equal(at, number.transform.position);
            Gone(number);
        }

        [Fact]
        public void FfcOwnerlessBulletAndArmorWithoutRollsStillHit()
        {
            Cloud.JoinRoom();
            var host = Cloud.AddRemote(2, "Host");
            // A remote host is made master, so the local player is a client in this room.
            Cloud.SetMaster(host);
            var me = MainScene.MakePlayer(7, 0);
            var foe = MainScene.MakePlayer(8, 1, host);
            var armor = me.gameObject.AddComponent<ArmorPlatingMono>();
            game.Run(0.02f);
            // One bullet has no owner and one belongs to the host's player, and each deals 10.
            foreach (var b in new[] { MainScene.MakeBullet(null), MainScene.MakeBullet(foe) })
            {
                b.damage = 10f;
                b.Hit(new HitInfo { transform = me.transform, collider = me.GetComponent<Collider2D>(), normal = Vector2.up });
            }
            // Both hits must land, taking health from 100 to 80.
            Assert.Equal(80f, me.data.health);
            // Armor that has never rolled reports no reflection.
            Assert.False(armor.Reflect());
            Gone(me, foe);
        }

        [Fact]
        public void HiddenScreenBorderIsFoundAndCached()
        {
            var border = GameObject.Find("BorderCanvas/Border");
            border.SetActive(false);
            // Clearing the cache makes the getter search again, and it must find the border while
            // the border is inactive.
            OutOfBoundsHandlerExtensions._Border = null;
            // The lookup must return the hidden border and also store it in the cache.
            Assert.Same(border, OutOfBoundsHandlerExtensions.Border);
            Assert.Same(border, OutOfBoundsHandlerExtensions._Border);
            border.SetActive(true);
        }

        [Fact]
        public void LavaBurnsBulletsDownToOneWithoutErrors()
        {
            var lava = new GameObject("Lava");
            lava.transform.position = new Vector3(60f, 60f, 0f);
            lava.AddComponent<BoxCollider2D>().size = new Vector2(4f, 4f);
            lava.AddComponent<LavaMono>();
            var bullet = MainScene.MakeBullet(null);
            bullet.transform.position = lava.transform.position;
            bullet.damage = 15f;
            bullet.GetComponentInChildren<ProjectileCollision>().health = 50f;
            // Over 0.06 s in the lava, the bullet must burn without logging errors.
            Assert.Empty(Errors(() => game.Run(0.06f)));
            // Damage 15 drops to 1 and never below it, while collision health falls from 50 to 20.
            Assert.Equal(1f, bullet.damage);
            Assert.Equal(new[] { true, true }, bullet.GetComponent<BulletInWater_Mono>().hadWater);
            Assert.Equal(20f, bullet.GetComponentInChildren<ProjectileCollision>().health);
            Gone(lava.transform, bullet);
        }

        [Fact]
        public void PickTimerMovesTheDefaultOnceAndGoesTo120()
        {
            var timer = ConfigController.TimerTimerConfig;
            var config = game.Plugins.OfType<Plugin>().Single().Config;
            // The flag starts false, so the first Install moves the default.
            config.Bind("Pick Timer", "Default set to 90", false, "").Value = false;
            timer.Value = 15;
            PickTimerTweak.Install(new Harmony("test.picktimer"), config);
            // The first Install raises 15 to 90; the second sees the flag set and leaves 15 alone.
            Assert.Equal(90, timer.Value);
            timer.Value = 15;
            PickTimerTweak.Install(new Harmony("test.picktimer"), config);
            Assert.Equal(15, timer.Value);
            PickTimer.Network.LobbyMonitor.IncrementPickTimerValue(200);
            // An increment of 200 is capped, so the timer stops at 120.
            Assert.Equal(120, timer.Value);
            var menu = Unbound.OpenMenu("Pick Timer");
            menu.GetComponentInChildren<Slider>().value = 200f;
            // The menu slider is capped at 120 as well.
            Assert.Equal(120f, menu.GetComponentInChildren<Slider>().value);
            Object.DestroyImmediate(menu);
        }

        [Fact]
        public void MapShffulerGameStartHookRunsWithoutError()
        {
            Func<IGameModeHandler, IEnumerator> other = _ => null;
            // A dummy hook is added and removed to show both calls work before the real hooks run.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, other);
            Assert.Contains(GameModeManager.GetHooks(GameModeHooks.HookGameStart), h => h.Action == other);
            GameModeManager.RemoveHook(GameModeHooks.HookGameStart, other);
            // The GameStart hooks run for 1 s and must log no error that mentions GameStart hook.
            Assert.DoesNotContain(Errors(() => game.Hook(GameModeHooks.HookGameStart, 1f)), e => e.Contains("GameStart hook"));
        }

        [Fact]
        public void BotMapScanOnlyWithBotsAtMost10PerSecondAndNoRouteOffTheMap()
        {
            int Scans()
            {
                // The 0.6 s run lets any pending scan finish, then 50 frames of 0.02 s cover one
                // second. Each replacement of the graph counts as a scan.
                game.Run(0.6f);
                int n = 0;
                for (int i = 0; i < 50; i++) { var g = MapScanner.instance.graph; game.Run(0.02f); if (g != MapScanner.instance.graph) n++; }
                return n;
            }
            // With no bot present there must be no scans; once a bot exists there should be 8 to
            // 10 per second.
            Assert.Equal(0, Scans());
            var bot = new GameObject("Bot").AddComponent<AIPathfindModule>();
            Assert.InRange(Scans(), 8, 10);
            bot.transform.position = new Vector3(-3f, -3f, 0f);
            // The route from (-3, -3) to (3, -3) has 6 points.
            Assert.Equal(6, bot.AttemptPathfindToTarget(new Vector2(3f, -3f)).Count);
            bot.transform.position = new Vector3(100f, 100f, 0f);
            // A bot far outside the map gets no route at all.
            Assert.Null(bot.AttemptPathfindToTarget(Vector2.zero));
            Gone(bot);
        }

        [Fact]
        public void SelectAnyNumberPickRunsOnlyOnThePcThatOwnsThePicker()
        {
            Cloud.JoinRoom();
            // The picker, player 9, belongs to remote actor 3, so this PC does not own it.
            var picker = MainScene.MakePlayer(9, 1, Cloud.AddRemote(3, "Friend"));
            CardChoice.instance.pickrID = 9;
            (PickNoRefresh.picksPerHand, PickNoRefresh.taken) = (2, 0);
            CardChoice.instance.Pick(CardChoice.instance.cards[0].gameObject);
            // The pick is skipped on this PC, so no pick is counted and no card is given.
            Assert.Equal(0, PickNoRefresh.taken);
            Assert.Empty(picker.data.currentCards);
            var mine = MainScene.MakePlayer(8, 0);
            CardChoice.instance.pickrID = 8;
            // Player 8 is local, so here the pick runs: it counts once and gives the first card.
            CardChoice.instance.Pick(CardChoice.instance.cards[0].gameObject);
            PickNoRefresh.picksPerHand = 1;
            Assert.Equal(1, PickNoRefresh.taken);
            Assert.Equal(new[] { CardChoice.instance.cards[0] }, mine.data.currentCards);
            Gone(picker, mine);
        }
    }
}
