// Stand-in for Keys Cards: Scaredy Cat, Binding Chains and Hatchlings.
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace KeysCards
{
    [BepInPlugin("com.keys.rounds.KeysCards", "Keys Cards", "1.0.0")]
    public class KeysCardsPlugin : BaseUnityPlugin { }
}

namespace KeysCards.Cards
{
    // Scaredy Cat: buffed while a living enemy is inside the cat area, which is made only on the owner's PC.
    public class ScaredyCatMono : MonoBehaviour
    {
        public GameObject catArea;
        public Player player;
        public bool enemyNearby;

        public void Start()
        {
            player = GetComponentInParent<Player>();
            if (!player.data.view.IsMine) return;
            catArea = new GameObject("CatArea");
            catArea.transform.SetParent(transform, false);
            catArea.transform.localScale = Vector3.one * 12f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            enemyNearby = PlayerManager.instance.players.Any(o => o != null && o.teamID != player.teamID && !o.data.dead
                && Vector3.Distance(o.transform.position, catArea.transform.position) < catArea.transform.lossyScale.x);
        }
    }

    // A chain from player to target: the target is kept within its length.
    public class BindingChainsObjMono : MonoBehaviour
    {
        public Player player, target;
        public float length = 5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            Vector3 from = player.transform.position, d = target.transform.position - from;
            if (d.magnitude > length) target.transform.position = from + d.normalized * length;
            transform.position = from + d * 0.5f;
        }
    }

    // Hatchlings: when it goes, a hatchling appears at the player for each name and the player gains that card.
    public class HatchlingsMono : MonoBehaviour
    {
        public Player player;
        public CardInfo[] cardArray;
        public string[] stringArray;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            foreach (var s in stringArray)
            {
                var card = cardArray.First(c => c.cardName == s);
                new GameObject(s + " Hatchling").transform.position = player.transform.position;
                card.GetComponent<ApplyCardStats>().ApplyStats(player);
            }
        }
    }
}
