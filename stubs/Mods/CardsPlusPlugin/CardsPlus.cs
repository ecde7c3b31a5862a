// Stand-in for Cards+: the Cyberpunk set's card look (its font on the card's title, its frame on the card's canvas).
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CardsPlusPlugin
{
    [BepInPlugin("com.willis.rounds.cardsplus", "Cards+", "1.6.0")]
    public class CardsPlus : BaseUnityPlugin { }
}

namespace CardsPlusPlugin.Cards.Cyberpunk
{
    // On a Cyberpunk card: restyles the card it is on when the card shows.
    public class CyberCardEffect : MonoBehaviour
    {
        public static TMP_FontAsset font;
        Transform root => transform.root;

        void Start() { SetFont(); CreateFrame(); }

        // The card's title, in its first child at Canvas/Front/Text_Name, gets the Cyberpunk font.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFont()
        {
            if (font == null) { font = ScriptableObject.CreateInstance<TMP_FontAsset>(); font.name = "Cyberpunk"; }
            root.GetChild(0).Find("Canvas/Front/Text_Name").GetComponent<TextMeshProUGUI>().font = font;
        }

        // A frame image over the card, on the card's canvas.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateFrame()
        {
            var canvas = root.GetComponentInChildren<Canvas>().transform;
            var frame = new GameObject("CyberFrame", typeof(RectTransform));
            frame.transform.SetParent(canvas, false);
            frame.AddComponent<Image>();
        }
    }
}
