// Stand-in for CPC Complex: the Goth card from Goth Girl.
using BepInEx;
using UnboundLib.Cards;
using static DrawNCards.DrawNCards;

namespace CPCComplex
{
    [BepInPlugin("com.Poppycars.CPCComplex.Id", "CPC Complex", "1.0.0")]
    public class CPCComplex : BaseUnityPlugin { }
}

namespace CPCComplex.Cards
{
    public class GothCard : CustomCard
    {
        // Takes 3 draws, down to 1 card; gives 3 back whatever it took.
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
            => SetPickerDraws(player.playerID, System.Math.Max(1, GetPickerDraws(player.playerID) - 3));

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
            => SetPickerDraws(player.playerID, GetPickerDraws(player.playerID) + 3);
    }
}
