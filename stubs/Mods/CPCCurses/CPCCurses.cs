// Stand-in for CPC Curses: the Chaotic Curse card.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace CPCCurses
{
    [BepInPlugin("com.Poppycars.CPCCurses.Id", "CPC Curses", "1.0.0")]
    public class CPCCurses : BaseUnityPlugin { }
}

namespace CPCCurses.Cards
{
    public class RandomCurse : MonoBehaviour
    {
        // Made only when the curse is picked normally.
        public System.Random randomNumberGenerator;
        public CardInfo curse;

        // Rolls one of the game's cards and gives it to the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateAndPerformEffect(Player player)
        {
            var cards = CardChoice.instance.cards;
            curse = cards[randomNumberGenerator.Next(cards.Length)];
            curse.GetComponent<ApplyCardStats>().ApplyStats(player);
        }
    }
}
