using System;

namespace FriendsFixes.Logic
{
    /// When to let Mono collect around fights.
    ///
    /// So this is the policy: collect whenever nobody is fighting, so the collection is part of the
    /// wait for the round; collect through fights only while what has grown this fight wants more
    /// room than the cap gives.
    public static class FightGc
    {
        public enum Act { None, Pause, ResumeNow, ResumeAndClean }

        /// Collect during a fight once this fight has grown more than this.
        public static int CapMb(int systemRamMb) { return Math.Max(256, Math.Min(1536, systemRamMb / 8)); }
        /// The setting, 0 keeping the RAM cap above.
        public static int CapMb(int systemRamMb, int setting)
        {
            // A setting is limited to RAM/4 and at least 256, so 4000 on 8192 gives 2048. A
            // negative setting behaves like 0.
            return setting > 0 ? Math.Max(256, Math.Min(setting, systemRamMb / 4)) : CapMb(systemRamMb);
        }

        public static Act Decide(bool inFight, bool paused, double growthMb, int capMb, bool cappedThisFight = false)
        {
            if (inFight)
            {
                // Once capped, collection stays on for the rest of that fight.
                if (!paused) return cappedThisFight ? Act.None : Act.Pause;
                return growthMb > capMb ? Act.ResumeNow : Act.None;
            }
            // Out of a fight a pause always ends with a cleanup.
            return paused ? Act.ResumeAndClean : Act.None;
        }
    }
}
