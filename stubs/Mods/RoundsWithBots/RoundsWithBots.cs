// Stand-in for Round With Bots' per-player data: whether a player is a bot.
using System.Runtime.CompilerServices;

namespace RoundsWithBots.Extensions
{
    public class CharacterDataAdditionalData { public bool IsBot { get; set; } }

    public static class CharacterDataExtension
    {
        static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> data = new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();
        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData characterData) => data.GetOrCreateValue(characterData);
    }
}
