/*
 * Checks fixes to PotatoCards and KeysCards effects in the running game: Phantom hiding, Rougelike
 * reset, the Dying Will shockwave, removal of effects with their card, Scaredy Cat range, Binding
 * Chains on a left player, and Hatchlings. Each test builds players with MainScene, attaches the
 * card's component or calls its hooks, advances time with game.Run and asserts on state or on log
 * lines after a mark. Fresh comes from GameFixture and, when asked for a room, hands back a remote
 * player to own objects.
 */
using System.Linq;
using KeysCards.Cards;
using PotatoCards.Cards;
using PotatoCards.Hooks;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using Xunit;
using static FriendsFixes.Tests.GameFixture;

namespace FriendsFixes.Tests
{
    [Collection("game")]
    public class PotatoKeysTests
    {
        readonly GameFixture game;
        public PotatoKeysTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Invokes a card hook such as OnAddCard by reflection, passing the player followed by its
        /// Gun, GunAmmo, data, HealthHandler, Gravity, Block and CharacterStatModifiers in that
        /// order.
        /// </summary>
        static void Call(CustomCard c, string hook, Player p) => c.GetType().GetMethod(hook).Invoke(c, new object[] { p, p.GetComponent<Gun>(),
            p.GetComponent<GunAmmo>(), p.data, p.GetComponent<HealthHandler>(), p.GetComponent<Gravity>(), p.GetComponent<Block>(), p.GetComponent<CharacterStatModifiers>() });

        [Fact]
        public void PhantomHidesForThreeSecondsAndBlinksOnTheOwnersPc()
        {
            var remote = Fresh(true);
            var ps = new[] { MainScene.MakePlayer(0, 0), MainScene.MakePlayer(1, 1, remote) };
            // A sprite that is already off under the remote player; the last assert checks that
            // showing the player again leaves it off.
            var off = new GameObject("Off", typeof(SpriteRenderer)) { transform = { parent = ps[1].transform } }.GetComponent<SpriteRenderer>();
            off.enabled = false;
            bool Shown(int i) => ps[i].GetComponentInChildren<SpriteRenderer>().enabled && ps[i].GetComponentInChildren<Canvas>().enabled;
            var fx = ps.Select(p => p.gameObject.AddComponent<PhantomEffect>()).ToArray();
            // Blocking hides both players, local and remote, at once.
            foreach (var e in fx) e.OnBlock();
            Assert.False(Shown(0) || Shown(1));
            game.Run(0.2f);
            // 0.2 s later the local player is shown again, while the remote player, blocked once
            // more, stays hidden.
            fx[1].OnBlock();
            Assert.True(Shown(0) && !Shown(1));
            game.Run(2.7f);
            // At 2.9 s after the first block the remote player is still hidden; by 3.1 s it shows.
            Assert.False(Shown(1));
            game.Run(0.2f);
            Assert.True(Shown(0) && Shown(1) && !off.enabled);
        }

        [Fact]
        public void RougelikeResetRemovesGainedCardsEverywhereAndEffectsGoAtGameStart()
        {
            Fresh(true);
            var p = MainScene.MakePlayer(0, 0);
            var a = MainScene.GiveCard(p, "Bouncy");
            var b = MainScene.GiveCard(p, "Big Bullet");
            MainScene.GiveCard(p, "Bouncy");
            var e = p.gameObject.AddComponent<RougelikeEffect>();
            e.gainedCards.Add(a);
            e.roundsSurvived = 3;
            NetworkingManager.sent.Clear();
            e.ResetProgress();
            // The reset RPC's second argument lists only the gained card's name, Bouncy.
            Assert.Equal(new[] { "Bouncy" }, (string[])NetworkingManager.sent.Single(s => s.Item2 == "RPCA_Reset").Item3[1]);
            // One Bouncy goes; the first Bouncy and Big Bullet remain, in order.
            Assert.Equal(new[] { a, b }, p.data.currentCards);
            Assert.True(e.gainedCards.Count == 0 && e.roundsSurvived == 0);
            Assert.Equal("Rougelike: Progress Reset!", p.transform.Find("RougelikeText").GetComponent<TMPro.TextMeshProUGUI>().text);
            // The game-start hook destroys the effect and leaves no destroyed entries in
            // CardEffect.hooked.
            game.Hook(GameModeHooks.HookGameStart, 0.04f);
            Assert.True(e == null);
            Assert.DoesNotContain(CardEffect.hooked, h => h == null);
        }

        [Fact]
        public void DyingWillShockwaveHurtsForTheNearestHolder()
        {
            Fresh();
            var a = MainScene.MakePlayer(0, 0);
            var b = MainScene.MakePlayer(1, 1);
            b.transform.position = new Vector3(2f, 0f, 0f);
            a.gameObject.AddComponent<DyingWillEffect>();
            var other = new GameObject("Boom").AddComponent<Explosion>();
            game.Run(0.04f);
            // Before the holder dies, an unrelated Explosion gets no SpawnedAttack and the other
            // player keeps 100 health.
            Assert.True(other.GetComponent<SpawnedAttack>() == null && b.data.health == 100f);
            a.data.dead = true;
            game.Run(0.04f);
            Assert.Equal(a, GameObject.Find("DyingWillShockwave").GetComponent<SpawnedAttack>().spawner);
            // After the death the shockwave is credited to the dead holder, and the player 2 units
            // away drops from 100 to 60.
            Assert.Equal(60f, b.data.health);
        }

        [Fact]
        public void RemovingAPotatoCardTakesTheNewestEffectsItGave()
        {
            Fresh();
            var p = MainScene.MakePlayer(0, 0);
            var phantom = new GameObject("Phantom").AddComponent<PhantomCard>();
            Call(phantom, "OnAddCard", p);
            var first = p.GetComponent<PhantomEffect>();
            Call(phantom, "OnAddCard", p);
            // Two adds then one remove leave only the first PhantomEffect, so removal takes the
            // newest.
            Call(phantom, "OnRemoveCard", p);
            var rouge = new GameObject("Rougelike").AddComponent<RougelikeCard>();
            Call(rouge, "OnAddCard", p);
            int mark = game.Mark();
            Call(rouge, "OnRemoveCard", p);
            game.Run(0.02f);
            Assert.Equal(new[] { first }, p.GetComponents<PhantomEffect>());
            Assert.True(p.GetComponent<RougelikeEffect>() == null);
            // Removing Rougelike destroys its effect without any log line that names the card
            // type.
            Assert.DoesNotContain(game.FixLog(mark), l => l.Contains("RougelikeCard"));
        }

        [Fact]
        public void ScaredyCatElsewhereSeesLivingEnemiesWithin12Units()
        {
            var remote = Fresh(true);
            var cat = MainScene.MakePlayer(0, 0, remote);
            var foe = MainScene.MakePlayer(1, 1);
            // A teammate 1 unit away must not count as an enemy.
            MainScene.MakePlayer(2, 0).transform.position = new Vector3(1f, 0f, 0f);
            var m = cat.gameObject.AddComponent<ScaredyCatMono>();
            foe.transform.position = new Vector3(11f, 0f, 0f);
            game.Run(0.02f);
            m.Update();
            // The cat belongs to the remote PC; an enemy 11 units away counts, one at 13 does not,
            // and a dead one at 0 does not either.
            Assert.True(m.enemyNearby);
            foe.transform.position = new Vector3(13f, 0f, 0f);
            m.Update();
            Assert.False(m.enemyNearby);
            foe.transform.position = Vector3.zero;
            foe.data.dead = true;
            m.Update();
            Assert.False(m.enemyNearby);
        }

        [Fact]
        public void BindingChainToALeftPlayerIsRemoved()
        {
            Fresh();
            var chain = new GameObject("Chain").AddComponent<BindingChainsObjMono>();
            chain.player = MainScene.MakePlayer(0, 0);
            chain.target = MainScene.MakePlayer(1, 1);
            game.Run(0.02f);
            Assert.True(chain != null);
            // The chain's target leaves the game; the next Update removes the chain, and it is
            // gone after one frame.
            Object.DestroyImmediate(chain.target.gameObject);
            chain.Update();
            game.Run(0.02f);
            Assert.True(chain == null);
        }

        [Fact]
        public void HatchlingsWithoutPlayerOrCardsDoNothingAndHatchOtherwise()
        {
            Fresh();
            var p = MainScene.MakePlayer(0, 0);
            var gone = MainScene.MakePlayer(1, 1);
            var deck = CardChoice.instance.cards;
            HatchlingsMono Egg(Player owner, params CardInfo[] cards)
            {
                var h = new GameObject("Egg").AddComponent<HatchlingsMono>();
                (h.player, h.cardArray, h.stringArray) = (owner, cards, new[] { "Bouncy" });
                return h;
            }
            var orphan = Egg(gone, deck);
            // The owner is destroyed before the egg hatches, so hatching gives nothing.
            Object.DestroyImmediate(gone.gameObject);
            orphan.OnDestroy();
            // An egg whose card array holds a null also gives nothing.
            Egg(p, deck[1], null).OnDestroy();
            Object.Destroy(Egg(p, deck));
            game.Run(0.02f);
            // Only the normally destroyed egg hatches, giving exactly deck[0].
            Assert.Equal(new[] { deck[0] }, p.data.currentCards);
        }
    }
}
