// Stand-in for Potato's Additional Cards: its card effects and their hook registry, Phantom, Dying Will, Rougelike, and two cards.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnboundLib.Cards;
using UnityEngine;

namespace PotatoCards
{
    [BepInPlugin("com.modpotato.rounds.PotatoCards", "Potato's Additional Cards", "1.0.0")]
    public class PotatoCardsPlugin : BaseUnityPlugin { }
}

namespace PotatoCards.Hooks
{
    // An effect on a player; it is hooked (hears of game events) from Awake until OnDestroy unhooks it.
    public abstract class CardEffect : MonoBehaviour
    {
        public static readonly List<CardEffect> hooked = new List<CardEffect>();
        public Player player { get; private set; }
        public void Awake() { player = GetComponent<Player>(); hooked.Add(this); }
        public void OnDestroy() => hooked.RemoveAll(e => ReferenceEquals(e, this));
    }
}

namespace PotatoCards.Cards
{
    using PotatoCards.Hooks;

    public class PhantomEffect : CardEffect
    {
        // Meant to hide the player on block; it only turns off renderers on the player's root object, where there are none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBlock() { foreach (var r in GetComponents<Renderer>()) r.enabled = false; }
    }

    public class DyingWillEffect : CardEffect
    {
        bool fired;
        // On death a shockwave goes off where the player fell; it is made without an owner.
        public void Update()
        {
            if (player.data.dead && !fired) new GameObject("DyingWillShockwave") { transform = { position = transform.position } }.AddComponent<Explosion>();
            fired = player.data.dead;
        }
    }

    public class RougelikeEffect : CardEffect
    {
        public List<CardInfo> gainedCards = new List<CardInfo>();
        public int roundsSurvived;

        // Takes the gained cards out of this PC's card list only (the oldest copy, without the card's removal), and keeps the counter.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetProgress()
        {
            foreach (var c in gainedCards) player.data.currentCards.Remove(c);
            gainedCards.Clear();
        }

        public void ShowProgressText(string text)
        {
            var t = new GameObject("RougelikeText").AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(transform, false);
            t.text = text;
            Destroy(t.gameObject, 2f);
        }

        // Hides CardEffect's OnDestroy, so the effect is never unhooked.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public new void OnDestroy() => gainedCards.Clear();
    }

    // The base of the mod's cards; removing one leaves the effects its OnAddCard attached.
    public abstract class PotatoCardBase : CustomCard
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
    }

    public class PhantomCard : PotatoCardBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) => player.gameObject.AddComponent<PhantomEffect>();
    }

    // Cleans up after itself.
    public class RougelikeCard : PotatoCardBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) => player.gameObject.AddComponent<RougelikeEffect>();
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) => Destroy(player.GetComponent<RougelikeEffect>());
    }
}
