// Stand-in for UnboundLib's utilities: card and level registries, mod-menu widgets, player colours, custom cards.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnboundLib.Utils
{
    public class Card
    {
        public string category; public bool enabled; public CardInfo cardInfo;
        public Card(string category, CardInfo cardInfo, bool enabled = true) { this.category = category; this.cardInfo = cardInfo; this.enabled = enabled; }
    }

    public static class CardManager
    {
        // Every registered card by name.
        public static Dictionary<string, Card> cards = new Dictionary<string, Card>();
    }

    public static class LevelManager
    {
        // The level ids maps are drawn from.
        public static List<string> activeLevels = new List<string>();
        public static void DisableLevel(string level, bool saveSetting) => activeLevels.Remove(level);
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUI, int fontSize = 60)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            uGUI = go.AddComponent<TextMeshProUGUI>();
            uGUI.text = text;
            uGUI.fontSize = fontSize;
            return go;
        }

        // A button whose label is a TextMeshProUGUI child; clicking it calls onClick.
        public static GameObject CreateButton(string text, GameObject parent, Action onClick = null, int fontSize = 60)
        {
            var go = new GameObject(text, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            var image = go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            CreateText(text, go, out _, fontSize);
            return go;
        }
    }
}

namespace UnboundLib.Extensions
{
    public static class PlayerExtensions
    {
        static readonly Dictionary<Player, int> assigned = new Dictionary<Player, int>();
        // The colour each player is painted with, as SetColors last left it.
        public static readonly Dictionary<Player, int> painted = new Dictionary<Player, int>();

        // A player's colour is their team's until one is assigned.
        public static int colorID(this Player player) => assigned.TryGetValue(player, out int c) ? c : player.teamID;
        public static void AssignColorID(this Player player, int colorID) => assigned[player] = colorID;
        public static void SetColors(this Player player) => painted[player] = player.colorID();
    }
}

namespace UnboundLib.Cards
{
    // The base of mod cards: what a card does to a player when gained and when taken away.
    public abstract class CustomCard : MonoBehaviour
    {
        public virtual void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
    }
}
