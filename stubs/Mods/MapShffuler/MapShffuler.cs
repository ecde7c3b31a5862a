// Stand-in for Map Shffuler: the map rotation in a new order at every game start.
using System.Collections;
using BepInEx;
using UnboundLib.GameModes;
using UnboundLib.Utils;

namespace MapShffuler
{
    [BepInPlugin("MapShffuler", "Map Shffuler", "1.0.0")]
    public class MapShffuler : BaseUnityPlugin
    {
        static readonly System.Random random = new System.Random();

        void Start() => GameModeManager.AddHook(GameModeHooks.HookGameStart, GameStart);

        // Shuffles the active maps, then hands back no routine at all.
        IEnumerator GameStart(IGameModeHandler gm)
        {
            var levels = LevelManager.activeLevels;
            for (int i = levels.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (levels[i], levels[j]) = (levels[j], levels[i]);
            }
            return null;
        }
    }
}
