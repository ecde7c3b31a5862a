using System;
using System.Collections.Generic;

namespace FriendsFixes.Logic
{
    /// How many appearances Goth takes.
    public sealed class GothHand
    {
        public const int Take = 3;
        public const int Floor = 2;

        /// How long what she just did still counts before the count changes.
        public const float PendingFor = 1f;

        readonly Dictionary<int, Stack<int>> taken = new Dictionary<int, Stack<int>>();
        readonly Dictionary<int, (int draws, float at)> pending = new Dictionary<int, (int, float)>();

        /// What is left once she takes up to Take of what lies above Floor.
        public int Add(int player, int current, float now = -1f)
        {
            current = Current(player, current, now);
            // Never below Floor. 7 gives 4, 4 gives 2, and 1 stays 1 because she takes 0.
            var t = Math.Max(0, Math.Min(Take, current - Floor));
            if (!taken.TryGetValue(player, out var s)) taken[player] = s = new Stack<int>();
            // A take of 0 is still pushed, so every Remove undoes its own Add, last first.
            s.Push(t);
            return Remember(player, current - t, now);
        }

        /// What she has again once she gives back what she last took, or Take if nothing is recorded.
        public int Remove(int player, int current, float now = -1f)
        {
            current = Current(player, current, now);
            // With nothing recorded she gets Take back. She may end above where she started.
            int t = taken.TryGetValue(player, out var s) && s.Count > 0 ? s.Pop() : Take;
            return Remember(player, current + t, now);
        }

        public void Reset()
        {
            taken.Clear();
            pending.Clear();
        }

        int Current(int player, int current, float now)
        {
            // Within PendingFor of the last change the remembered count wins over the one passed
            // in, so back-to-back calls build on each other. A negative now turns this off.
            return now >= 0 && pending.TryGetValue(player, out var p) && now - p.at < PendingFor ? p.draws : current;
        }

        int Remember(int player, int draws, float now)
        {
            if (now >= 0) pending[player] = (draws, now);
            return draws;
        }
    }
}
