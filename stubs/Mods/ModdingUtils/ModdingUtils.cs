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

        // Calls OnRemoveCard(Player, ...) on the card's behaviours, each argument taken from the player.
        static void OnRemove(Player player, CardInfo card)
        {
            foreach (var mb in card.GetComponents<MonoBehaviour>())
                foreach (var m in mb.GetType().GetMethods().Where(m => m.Name == "OnRemoveCard" && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(Player)))
                {
                    var args = m.GetParameters().Select(p => p.ParameterType == typeof(Player) ? player
                        : typeof(Component).IsAssignableFrom(p.ParameterType) ? (object)player.GetComponentInChildren(p.ParameterType, true) : null).ToArray();
                    try { m.Invoke(mb, args); }
                    catch (Exception e) { Debug.LogError(e.InnerException ?? e); }
                }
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
