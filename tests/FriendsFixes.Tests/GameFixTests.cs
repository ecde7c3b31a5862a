using System;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static FriendsFixes.Tests.GameFixture;
using Object = UnityEngine.Object;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class GameFixTests
    {
        readonly GameFixture game;
        public GameFixTests(GameFixture game) { this.game = game; }

        [Fact]
        public void HitsOnDestroyedObjectsAreIgnoredOthersLand()
        {
            Fresh();
            var p = MainScene.MakePlayer(0, 0);
            var gone = MainScene.MakePlayer(1, 1);
            // The view id is kept before the player is removed, so a hit can be sent at an object
            // that no longer exists.
            int goneID = gone.data.view.ViewID;
            PhotonNetwork.Destroy(gone.gameObject);
            var view = MainScene.MakeBullet(p).GetComponent<PhotonView>();
            void Hit(int viewID, int colliderID) => view.RPC("RPCA_DoHit", RpcTarget.All, Vector2.zero, Vector2.up, viewID, colliderID);
            // A hit on the removed player and one naming collider 99 are expected to be dropped
            // with a line counting ignored hits; an id of -2 must still throw
            // IndexOutOfRangeException, so not every bad id is swallowed.
            Hit(goneID, -1);
            Hit(-1, 99);
            Assert.Contains(game.FixLog(), l => l.EndsWith("ignored 1 hit(s) on destroyed objects so far"));
            Assert.Throws<IndexOutOfRangeException>(() => Hit(-1, -2));
            // A hit on the live player lands and is expected to leave 45 health.
            Hit(p.data.view.ViewID, -1);
            Assert.Equal(45f, p.data.health);
        }

        [Fact]
        public void CrateWithoutViewIsSkippedOneWithViewIsPushed()
        {
            Fresh();
            NetworkPhysicsObject Crate(bool view)
            {
                var go = new GameObject("Crate");
                // Only the first crate gets a network view; the player's collider is what both
                // crates are hit by.
                if (view) MainScene.View(go, PhotonNetwork.LocalPlayer);
                return go.AddComponent<NetworkPhysicsObject>();
            }
            var with = Crate(true);
            var without = Crate(false);
            var hit = new Collision2D { collider = MainScene.MakePlayer(0, 0).GetComponent<Collider2D>() };
            with.OnCollisionEnter2D(hit);
            without.OnCollisionEnter2D(hit);
            // The crate with a view is expected to be pushed once and moved 0.1 up; the one
            // without is passed over with no push.
            Assert.Equal(1, with.pushes);
            Assert.Equal(0.1f, with.transform.position.y, 3);
            Assert.Equal(0, without.pushes);
        }

        [Fact]
        public void HealthBarShowsHealthAndOneMissingAnImageIsSkipped()
        {
            Fresh();
            HealthBar Bar(float health)
            {
                var p = MainScene.MakePlayer(0, 0);
                p.data.health = health;
                return p.GetComponentInChildren<HealthBar>();
            }
            var whole = Bar(40f);
            var noHp = Bar(50f);
            var noWhite = Bar(60f);
            // Each broken bar loses one of its two images, and the run after must log no errors.
            Object.DestroyImmediate(noHp.hp.gameObject);
            Object.DestroyImmediate(noWhite.white.gameObject);
            Assert.Empty(Errors(() => game.Run(0.1f)));
            // 40 health gives a fill of 0.4; the bar missing white keeps its hp fill at the
            // starting 1, so that bar is not updated at all.
            Assert.Equal(0.4f, whole.hp.fillAmount, 3);
            Assert.Equal(1f, noWhite.hp.fillAmount);
        }

        [Fact]
        public void LaserDamageWith3DVectorsLandsOtherRpcsUntouched()
        {
            Fresh();
            var p = MainScene.MakePlayer(0, 0);
            var view = p.data.view;
            // Both calls send the damage as a Vector3; the two hits are expected to leave 40
            // health, while the matching log line appears just once.
            for (int i = 0; i < 2; i++) view.RPC("RPCA_SendTakeDamage", RpcTarget.All, new Vector3(0f, -30f, 0f), p.transform.position);
            Assert.Equal(40f, p.data.health);
            Assert.Single(game.FixLog(), l => l.Contains("[damage] fixed a damage message"));
            // An RPC with other arguments keeps its Vector3 unchanged in the caller's array.
            object[] other = { new Vector3(1f, 2f, 3f) };
            view.RPC("RPCA_Push", RpcTarget.All, other);
            Assert.IsType<Vector3>(other[0]);
        }

        [Fact]
        public void FollowerWithNobodyToFollowWaitsThenFollowsTheOther()
        {
            Fresh();
            var me = MainScene.MakePlayer(0, 0);
            // Lost has no own player at all; Fx has one, but no other player exists yet, so both
            // must wait without errors and Fx stays at the origin.
            new GameObject("Lost").AddComponent<FollowPlayer>().target = FollowPlayer.Target.Other;
            var fx = new GameObject("Fx").AddComponent<FollowPlayer>();
            fx.ownPlayer = me;
            fx.target = FollowPlayer.Target.Other;
            Assert.Empty(Errors(() => game.Run(0.1f)));
            Assert.Equal(Vector3.zero, fx.transform.position);
            var other = MainScene.MakePlayer(1, 1);
            other.transform.position = new Vector3(5f, 3f, 0f);
            // Once a second player exists, one 0.04 s run is enough for Fx to take its position.
            game.Run(0.04f);
            Assert.Equal(other.transform.position, fx.transform.position);
        }

        [Fact]
        public void ExplosionParticlesWithoutAnExplosionSkipStart()
        {
            Fresh();
            var alone = new GameObject("Particles").AddComponent<ParticleExplosionModifier>();
            var boom = new GameObject("Explosion").AddComponent<Explosion>();
            var under = new GameObject("Particles").AddComponent<ParticleExplosionModifier>();
            // Only the particles parented under the explosion can read a range; the loose ones are
            // expected to keep scale one.
            under.transform.SetParent(boom.transform, false);
            Assert.Empty(Errors(() => game.Run(0.04f)));
            Assert.Equal(Vector3.one, alone.transform.localScale);
            Assert.Equal(Vector3.one * boom.range, under.transform.localScale);
        }

        [Fact]
        public void StackedInfiniteBouncesStopAtTheMaximum()
        {
            Fresh();
            var p = MainScene.MakePlayer(0, 0);
            var card = new GameObject("Infinite Bounces");
            card.AddComponent<CardInfo>().cardName = card.name;
            // 1,000,000,000 bounces applied three times would be 3,000,000,000, past int.MaxValue
            // (2,147,483,647); two fit, the third must stop the total at int.MaxValue and log a
            // line.
            card.AddComponent<Gun>().reflects = 1_000_000_000;
            int mark = game.Mark();
            var stats = card.AddComponent<ApplyCardStats>();
            for (int i = 0; i < 3; i++) stats.ApplyStats(p);
            Assert.Equal(int.MaxValue, p.GetComponent<Gun>().reflects);
            Assert.Contains(game.FixLog(mark), l => l.Contains("[bounce overflow] "));
        }

        [Fact]
        public void BulletRemovedTwiceDoesNotThrow()
        {
            Fresh();
            var bullet = MainScene.MakeBullet(MainScene.MakePlayer(0, 0));
            // Damage first, then a removal that takes effect during the run; bullet == null relies
            // on destroyed-object equality, and the second DestroyMe on the destroyed bullet must
            // log no errors.
            bullet.GetComponentInChildren<ProjectileCollision>().TakeDamage(20f);
            bullet.DestroyMe();
            game.Run(0.02f);
            Assert.True(bullet == null);
            Assert.Empty(Errors(bullet.DestroyMe));
        }

        [Fact]
        public void MapPieceSlidesInAndOneDestroyedMidwayEndsQuietly()
        {
            Fresh();
            var mt = MapManager.instance.GetComponent<MapTransition>();
            var map = MapManager.instance.currentMap.Map;
            // The loop runs once untouched and once with the piece destroyed 0.3 s into the slide;
            // both must end with no transition running and the map marked as entered.
            foreach (bool destroy in new[] { false, true })
            {
                var piece = new GameObject("Piece");
                var box = piece.AddComponent<BoxCollider2D>();
                box.enabled = false;
                map.hasEntered = false;
                Assert.Empty(Errors(() =>
                {
                    mt.StartCoroutine(mt.Move(piece, Vector3.up * 10f, map));
                    game.Run(0.3f);
                    if (destroy) Object.Destroy(piece);
                    game.Run(1f);
                }));
                Assert.False(MapTransition.isTransitioning);
                Assert.True(map.hasEntered);
                // Only the surviving piece is checked for its end point and its re-enabled
                // collider.
                if (!destroy) Assert.True(box.enabled && piece.transform.position == Vector3.up * 10f);
            }
        }

        [Fact]
        public void HiddenCardBarDropsItsHoverPreview()
        {
            Fresh();
            var card = MainScene.GiveCard(MainScene.MakePlayer(0, 0), "Bouncy");
            var bar = CardBarHandler.instance.cardBars[0];
            var button = bar.GetComponentInChildren<CardBarButton>();
            // Hovering shows the card and scales the button to 1.2; hiding the whole handler must
            // undo both within 0.1 s.
            bar.OnHover(card, Vector3.zero);
            Assert.True(bar.currentCard != null && button.transform.localScale == Vector3.one * 1.2f);
            CardBarHandler.instance.gameObject.SetActive(false);
            game.Run(0.1f);
            Assert.True(bar.currentCard == null);
            Assert.Equal(Vector3.one, button.transform.localScale);
        }
    }
}
