// Stand-in for Rounds With Friends' spawn placement: one usable spawn point per team.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RWF.Algorithms
{
    public static class GeneralizedSpawnPositions
    {
        // Teams in id order take the usable (active) spawn points left to right, teammates a unit
        // apart; with fewer usable points than teams it throws.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Dictionary<Player, Vector2> GetSpawnDictionary(List<Player> players, SpawnPoint[] spawnPoints)
        {
            var points = spawnPoints.Where(s => s != null && s.gameObject.activeInHierarchy).Select(s => (Vector2)s.localStartPos).OrderBy(v => v.x).ToList();
            var teams = players.Select(p => p.teamID).Distinct().OrderBy(t => t).ToList();
            var result = new Dictionary<Player, Vector2>();
            foreach (var g in players.GroupBy(p => p.teamID))
            {
                var at = points[teams.IndexOf(g.Key)];
                int n = 0;
                foreach (var p in g) result[p] = at + new Vector2(n++, 0f);
            }
            return result;
        }
    }
}
