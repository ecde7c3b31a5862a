// Stand-in for Card Deletion Mod: deleting a player's card on every PC.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Networking;

namespace Rounds2Mod
{
    [BepInPlugin("Rounds2Mod", "Card Deletion Mod", "1.0.0")]
    public class CardDeletion : BaseUnityPlugin { }

    public static class CardDeleteManager
    {
        // Deletes the player's newest card with exactly that object name.
        [UnboundRPC, MethodImpl(MethodImplOptions.NoInlining)]
        public static void URPC_SyncDelete(int playerID, string cardObjectName)
        {
            var cards = PlayerManager.instance.players.Find(p => p != null && p.playerID == playerID).data.currentCards;
            int i = cards.FindLastIndex(c => c != null && c.name == cardObjectName);
            if (i >= 0) cards.RemoveAt(i);
        }
    }
}
