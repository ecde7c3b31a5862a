using AdvancedMovementPack.Cards;
using CPCComplex.Cards;
using CPCCore.Patches;
using CPCCurses.Cards;
using CR.MonoBehaviors;
using DrawNCards;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static DrawNCards.DrawNCards;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class AmpCpcTests
    {
        readonly GameFixture game;
        public AmpCpcTests(GameFixture game) { this.game = game; }

        static Player NewPlayer(int id) => MainScene.MakePlayer(id, id);

        [Fact]
        public void HardenedTakesEachHitStraightUpAtFullStrength()
        {
            // The boot log must show that the broken prefix was replaced, leaving one owner of the
            // CallTakeDamage patches; the hit below depends on that.
            Assert.Contains(game.FixLog(), l => l.EndsWith("'Hardened' broken damage patch] replaced broken prefix. CallTakeDamage patches now from: zalletor.rounds.friendsfixes"));
            var p = NewPlayer(20);
            p.gameObject.AddComponent<HardenedEffect>().cardCount = 1;
            var at = p.transform.position;
            // The damage vector (30, -40) has length 50 by the 3-4-5 triangle; with one Hardened
            // card the hit is expected to leave health at 50 and to move the player exactly one
            // unit straight up.
            p.GetComponent<HealthHandler>().CallTakeDamage(new Vector2(30f, -40f), Vector2.zero);
            Assert.Equal(50f, p.data.health, 3);
            Assert.True(p.transform.position == at + Vector3.up);
        }

        [Fact]
        public void GrappleShotTakesItsBulletsOwnerAndAMagentaTrail()
        {
            var owner = NewPlayer(21);
            var bullet = MainScene.MakeBullet(owner);
            var grapple = bullet.gameObject.AddComponent<GrappleBullet>();
            // One short step lets the grapple read its bullet's owner and set the trail's colour
            // and material.
            game.Run(0.02f);
            Assert.Same(owner, grapple.owner);
            Assert.Equal(Color.magenta, bullet.GetComponent<ParticleSystem>().main.startColor.color);
            Assert.NotNull(bullet.GetComponent<ParticleSystemRenderer>().material);
        }

        [Fact]
        public void CrafterLetsTheGameHandleHitsWithoutAPlayer()
        {
            var owner = NewPlayer(22);
            // The ground collider comes from the current map, so b hits something that is not a
            // player, while a hits nothing at all.
            var ground = MapManager.instance.currentMap.Map.GetComponentInChildren<Collider2D>();
            var a = MainScene.MakeBullet(owner);
            var b = MainScene.MakeBullet(owner);
            a.Hit(new HitInfo());
            b.Hit(new HitInfo { collider = ground, transform = ground.transform });
            // Assert.False on a Unity object fails until the object is destroyed, so both bullets
            // are expected gone after one step even though neither hit a player.
            game.Run(0.02f);
            Assert.False(a);
            Assert.False(b);
        }

        [Fact]
        public void CoreSkipsHitsWithoutACollider()
        {
            var owner = NewPlayer(23);
            var target = NewPlayer(24);
            // Reset to a sentinel so that a hit skipped before it reaches the patched method shows
            // as no change.
            ProjectileHitPatchHit.lastHit = "none";
            MainScene.MakeBullet(owner).Hit(new HitInfo());
            Assert.Equal("none", ProjectileHitPatchHit.lastHit);
            MainScene.MakeBullet(owner).Hit(new HitInfo { collider = target.GetComponent<Collider2D>(), transform = target.transform });
            Assert.Equal("Player", ProjectileHitPatchHit.lastHit);
        }

        [Fact]
        public void ChaoticCurseAlwaysRollsTheSameCurseForTheSameCounts()
        {
            var p = NewPlayer(25);
            var curse = new GameObject("Chaotic Curse").AddComponent<RandomCurse>();
            curse.GenerateAndPerformEffect(p);
            var first = curse.curse;
            // Removing the first curse puts the player's card counts back where they were, so a
            // second roll from the same counts must give the very same object.
            p.data.currentCards.Remove(first);
            curse.GenerateAndPerformEffect(p);
            Assert.NotNull(first);
            Assert.Same(first, curse.curse);
        }

        [Fact]
        public void GothTakesAtMost3DrawsAbove2AndGivesBackWhatItTook()
        {
            var p = NewPlayer(26);
            var goth = new GameObject("Goth").AddComponent<GothCard>();
            void Step(bool add, int draws)
            {
                if (add) goth.OnAddCard(p, null, null, null, null, null, null, null);
                else goth.OnRemoveCard(p, null, null, null, null, null, null, null);
                Assert.Equal(draws, GetPickerDraws(26));
            }
            // Trace: from 7 draws, adding gives 4 (3 taken); after 1.1 s adding gives 2 (only 2
            // lay above 2); a third add takes nothing and stays at 2.
            SetPickerDraws(26, 7);
            Step(true, 4);
            game.Run(1.1f);
            Step(true, 2);
            Step(true, 2);
            // Within 1 s of the last change an outside count is ignored; what was taken comes back last first.
            SetPickerDraws(26, 9);
            Step(false, 2);
            Step(false, 4);
            Step(false, 7);
            // Nothing recorded: 3 back.
            Step(false, 10);
            // After a quiet 1.1 s the outside count of 4 is accepted; adding takes 2, and the
            // game-start hook leaves nothing recorded, so removing gives 3 back: 2 + 3 = 5.
            SetPickerDraws(26, 4);
            game.Run(1.1f);
            Step(true, 2);
            game.Hook(GameModeHooks.HookGameStart, 0.1f);
            Step(false, 5);
        }

        [Fact]
        public void PickCardsOnWideScreensComeBackIntoA16By9Area()
        {
            var cam = MainCam.instance.cam;
            // The screen point under the world point 10 units right of the camera.
            float Right10() => new Vector3(Screen.width * (0.5f + 10f / (2 * cam.orthographicSize * cam.aspect)), Screen.height / 2f, 0f)
                .WorldPoint().x - cam.transform.position.x;
            // 2560x1080 is 64:27 (aspect 2.370), so 10 × (16/9) / 2.370 = 7.5; 7.62 is the figure for a true 21:9 (2.333).
            Engine.SetScreen(2560, 1080);
            Assert.Equal(7.5f, Right10(), 2);
            // At 16:9 nothing is squeezed, so the point stays 10 units out.
            Engine.SetScreen(1920, 1080);
            Assert.Equal(10f, Right10(), 3);
        }

        [Fact]
        public void CosmicRoundsEffectsWaitOrTakeTheOwnerOrSkipOnce()
        {
            var owner = NewPlayer(27);
            var bullet = MainScene.MakeBullet(owner);
            var ice = bullet.gameObject.AddComponent<IceTrailMono>();
            ice.trail = new GameObject("Trail");
            var fireball = bullet.gameObject.AddComponent<FireballMono>();
            var glow = new GameObject("Glow").AddComponent<GunGlowMono>();
            // The trail is destroyed before the first frame, so IceTrailMono has to wait for a new
            // one; the log is read from mark on.
            Object.Destroy(ice.trail);
            int mark = game.Mark();
            game.Run(0.1f);
            Assert.Same(owner, fireball.player);
            // With a fresh trail and a moved bullet, one step later the trail must sit on the
            // bullet.
            ice.trail = new GameObject("Trail 2");
            bullet.transform.position = new Vector3(3f, 4f, 0f);
            game.Run(0.02f);
            Assert.True(ice.trail.transform.position == bullet.transform.position);
            var log = game.FixLog(mark);
            // GunGlowMono on a bare object has nothing to work with; its null is expected in the
            // log once over several frames, and the two bullet effects not at all.
            Assert.Single(log, l => l.Contains("[Cosmic Rounds] GunGlowMono.Update hit a null"));
            Assert.DoesNotContain(log, l => l.Contains("IceTrailMono") || l.Contains("FireballMono"));
        }
    }
}
