using System;
using System.Collections.Generic;
using System.Linq;

namespace FriendsFixes.Logic
{
    /// Where a filled bot sits, by the teams the match actually uses.
    public static class BotTeam
    {
        /// Without teams every seat is its own team, so the bot gets a new one. With teams it is put
        /// into the taken team that has the fewest players.
        public static int Pick(IList<int> takenTeams, bool teamsMode)
        {
            // First bot in an empty match gets team 0.
            if (takenTeams.Count == 0) return 0;
            // For example, taken {0, 1, 3} gives 4.
            if (!teamsMode) return takenTeams.Max() + 1;
            // Ties go to the lowest team, so [0, 1, 1] gives 0 and [0, 0, 1, 1, 2] gives 2.
            return takenTeams.GroupBy(t => t).OrderBy(g => g.Count()).ThenBy(g => g.Key).First().Key;
        }
    }
}
