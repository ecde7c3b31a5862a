using System;
using System.Collections.Generic;
using System.Linq;

namespace FriendsFixes.Logic
{
    /// Whose game everybody is waiting on, from who waits on whom.
    public static class WaitBlame
    {
        /// mine is who this PC (actor me) has waited on long enough; others is who each other actor
        /// has waited on. The waiting is on an actor that is waited on and waits on nobody itself,
        /// the end of a chain. When everyone waited on is waiting too, there is no end, so the actors
        /// in a cycle, those that reach themselves through the waits, are named, not those merely
        /// waiting on it. Sorted and distinct; empty when nobody waits.
        public static int[] Blame(int me, int[] mine, Dictionary<int, int[]> others)
        {
            var waits = new Dictionary<int, int[]>();
            if (others != null)
                foreach (var kv in others) waits[kv.Key] = kv.Value ?? new int[0];
            waits[me] = mine ?? new int[0];

            var waitedOn = waits.Values.SelectMany(w => w).Distinct().OrderBy(a => a).ToArray();
            // An actor missing from the map has said it waits on nobody.
            var ends = waitedOn.Where(a => !waits.TryGetValue(a, out var w) || w.Length == 0).ToArray();
            return ends.Length > 0 ? ends : waitedOn.Where(a => Reaches(waits, a, a, new HashSet<int>())).ToArray();
        }

        static bool Reaches(Dictionary<int, int[]> waits, int from, int target, HashSet<int> seen)
        {
            if (!waits.TryGetValue(from, out var w)) return false;
            foreach (var a in w)
                if (a == target || (seen.Add(a) && Reaches(waits, a, target, seen))) return true;
            return false;
        }
    }
}
