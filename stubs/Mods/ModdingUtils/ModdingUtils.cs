// Stand-in for ModdingUtils: removing cards from a player, and the screen-border lookup.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ModdingUtils.Utils
{
    public class Cards
    {
        public enum SelectionType { All, Newest }
        public static readonly Cards instance = new Cards();

        // Takes each card from the player's cards (the chosen copy of it) and runs the card's removal hooks.
        public CardInfo[] RemoveCardsFromPlayer(Player player, CardInfo[] cards, SelectionType selectionType = SelectionType.All)
        {
            var current = player.data.currentCards;
            var removed = new System.Collections.Generic.List<CardInfo>();
            foreach (var card in cards.Where(c => c != null))
            {
                var idx = Enumerable.Range(0, current.Count).Where(i => current[i] == card || current[i] != null && current[i].name == card.name).ToList();
                if (idx.Count == 0) continue;
                if (selectionType == SelectionType.Newest) idx = new[] { idx.Last() }.ToList();
                foreach (int i in idx.OrderByDescending(i => i)) { removed.Add(current[i]); current.RemoveAt(i); }
            }
            foreach (var card in removed) OnRemove(player, card);
            return removed.ToArray();
        }

        // Calls the card's OnRemoveCard with the player's parts.
        static void OnRemove(Player player, CardInfo card)
        {
            foreach (var c in card.GetComponents<UnboundLib.Cards.CustomCard>())
                try { c.OnRemoveCard(player, player.GetComponent<Gun>(), player.GetComponent<GunAmmo>(), player.data, player.GetComponent<HealthHandler>(), player.GetComponent<Gravity>(), player.GetComponent<Block>(), player.GetComponent<CharacterStatModifiers>()); }
                catch (Exception e) { Debug.LogError(e); }
        }
    }
}

namespace ModdingUtils.Extensions
{
    public static class OutOfBoundsHandlerExtensions
    {
        public static GameObject _Border;

        // The screen border, found (and cached) only while it is active.
        public static GameObject Border
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_Border == null) _Border = GameObject.Find("Border");
                return _Border;
            }
        }
    }
}
