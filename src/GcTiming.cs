/*
 * Pauses Unity's garbage collector for the length of each fight, then re-enables it and forces one
 * collection when the fight ends, and counts collections for a periodic log. Install must run
 * first: it binds the config and computes the cap, and without it pauseInFights stays null, so
 * Control never pauses. Each Tick reads GameManager.battleOngoing and clears cappedThisFight when
 * a fight starts. It then lets Control act on what FightGc.Decide returns, counts new gen-0
 * collections as in-fight or between fights, and on schedule logs and resets the totals. Control
 * and Tick share paused, pausedAt and cappedThisFight.
 */
using System;
using System.Diagnostics;
using BepInEx.Configuration;
using FriendsFixes.Logic;
using UnityEngine;

namespace FriendsFixes
{
    // Pauses the garbage collector while a fight is on and collects once when it ends (or earlier when a
    // fight's memory growth reaches the cap), and logs how often collections ran.
    internal static class GcTiming
    {
        /// <summary>
        /// The -1 means no count has been seen yet, so the first Tick adopts the current count and
        /// collections before it are not counted.
        /// </summary>
        private static int last = -1;
        /// <summary>
        /// inFight and outside count gen-0 collections; pauses counts Pause actions and caps counts
        /// ResumeNow actions; all are zeroed after each report.
        /// </summary>
        private static int inFight, outside, pauses, caps;
        private static double fightSecs;
        private static int whilePausedLogs;
        private static ConfigEntry<bool> pauseInFights;
        private static bool testOff;
        private static bool errorOff;
        private static bool paused, cappedThisFight, lastFight;
        /// <summary>
        /// Memory in use just before the pause, the baseline for measuring growth.
        /// </summary>
        private static long pausedAt;
        private static int capMb;
        // FF_TEST_GCREPORT is in seconds (test hook).
        private static readonly float every = float.TryParse(
            Environment.GetEnvironmentVariable("FF_TEST_GCREPORT"), out float seconds) && seconds > 0f ? seconds : 300f;
        /// <summary>
        /// The first report is due once unscaledTime reaches every, which is 300 seconds after
        /// start unless the test variable sets it.
        /// </summary>
        private static float nextReport = every;

        public static string Install(ConfigFile config)
        {
            pauseInFights = config.Bind("Memory", "PauseCleanupsInFights", true,
                "Pause the game's memory clean-ups (short freezes) while a fight is on and do one when it ends. Uses more RAM during a fight (at most 1/8 of your RAM, then clean-ups come back on).");
            testOff = Environment.GetEnvironmentVariable("FF_TEST_NOFIGHTGC") == "1";
            var capEntry = config.Bind("Memory", "MaxExtraMemoryMB", 0,
                "How much extra memory (MB) one fight may use before clean-ups come back on. 0 = automatic (1/8 of your RAM, at most 1536). Higher = fewer freezes in long fights but more RAM and a longer pause between points. Never more than 1/4 of your RAM.");
            // The cap is computed only here, from total system RAM in MB and the config value, so
            // editing MaxExtraMemoryMB later has no effect this session.
            capMb = FightGc.CapMb(SystemInfo.systemMemorySize, capEntry.Value);
            // Control rereads pauseInFights.Value on every call, so switching it on later still
            // starts pausing; testOff is read only at install.
            if (!pauseInFights.Value || testOff)
                return "counting memory clean-ups during fights (pausing them is off in the config).";
            return "memory clean-ups paused during fights, one after each (cap " + capMb
                + " MB extra per fight); counts logged every 5 minutes.";
        }

        public static void Tick()
        {
            bool fight = GameManager.instance != null && GameManager.instance.battleOngoing;
            if (fight != lastFight)
            {
                lastFight = fight;
                if (fight) cappedThisFight = false; // a new fight gets its own budget
            }
            // Control runs before the count is read, so the GC.Collect it forces when a fight ends
            // is counted in this same Tick, under outside since fight is already false.
            Control(fight);
            int now = GC.CollectionCount(0);
            if (fight) fightSecs += Time.unscaledDeltaTime;
            if (last < 0) last = now;
            if (now != last)
            {
                // Example: last 10 and now 13 during a fight adds 3 to inFight.
                if (fight) inFight += now - last; else outside += now - last;
                // whilePausedLogs is never reset, so at most 20 of these lines are written per
                // session.
                if (paused && whilePausedLogs++ < 20)
                    Plugin.Log.LogInfo($"[memory clean-up] ran while paused (fight {fight}, {GC.GetTotalMemory(false) / 1048576}"
                        + $" MB in use, +{(GC.GetTotalMemory(false) - pausedAt) / 1048576} MB since the pause)");
                last = now;
            }
            if (Time.unscaledTime >= nextReport)
            {
                nextReport = Time.unscaledTime + every;
                if (inFight + outside + pauses > 0)
                    Plugin.Log.LogInfo($"[memory clean-up] last {every / 60f:0.#} min: {inFight} during {fightSecs / 60d:0.0} min of fighting"
                        + $" ({(fightSecs > 0d ? inFight / (fightSecs / 60d) : 0d):0.0} per fight-minute), {outside} between fights; paused in {pauses} fights, cap reached {caps} times, biggest growth in a fight {maxGrowthMb:0} MB (cap {capMb} MB), longest clean-up after a fight {maxEndMs:0} ms");
                inFight = outside = pauses = caps = 0;
                fightSecs = 0d;
                maxGrowthMb = 0d;
                maxEndMs = 0d;
            }
        }

        private static double maxGrowthMb, maxEndMs;

        // Pause while a fight is on, clean up once when it ends; growth is measured with GetTotalMemory(false).
        private static void Control(bool fight)
        {
            try
            {
                // the config can be changed mid-game; restoring here means GC is never left paused when
                // pausing is switched off, on error, or when the rule stops applying
                bool on = pauseInFights != null && pauseInFights.Value && !testOff && !errorOff;
                // When pausing is off but the collector is still paused, this goes on, so Decide
                // can restore it.
                if (!on && !paused) return;
                double growthMb = paused ? (GC.GetTotalMemory(false) - pausedAt) / 1048576d : 0d;
                if (paused && growthMb > maxGrowthMb) maxGrowthMb = growthMb;
                // Passing fight && on means switching pausing off mid-fight reaches Decide in the
                // same form as a fight ending.
                switch (FightGc.Decide(fight && on, paused, growthMb, capMb, cappedThisFight))
                {
                    case FightGc.Act.Pause:
                        pausedAt = GC.GetTotalMemory(false);
                        UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Disabled;
                        paused = true;
                        pauses++;
                        break;
                    case FightGc.Act.ResumeNow:
                        UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Enabled;
                        paused = false;
                        // Only the next fight start clears this flag, so Decide is told on every
                        // later call in this fight that the cap was already hit.
                        cappedThisFight = true;
                        caps++;
                        Plugin.Log.LogInfo($"[memory clean-up] long fight: {growthMb:0} MB of garbage (cap {capMb} MB), clean-ups back on until it ends");
                        break;
                    case FightGc.Act.ResumeAndClean:
                        UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Enabled;
                        paused = false;
                        var sw = Stopwatch.StartNew();
                        // The forced collection is timed so the report can show the longest one
                        // after a fight.
                        GC.Collect();
                        sw.Stop();
                        if (sw.Elapsed.TotalMilliseconds > maxEndMs) maxEndMs = sw.Elapsed.TotalMilliseconds;
                        break;
                }
            }
            catch (Exception e)
            {
                // pausing off after one error - and restore first, so an error can never leave clean-ups
                // off for the session, nor propagate into the game's Update loop
                try { UnityEngine.Scripting.GarbageCollector.GCMode = UnityEngine.Scripting.GarbageCollector.Mode.Enabled; } catch { }
                paused = false;
                // errorOff is never cleared, so after one error pausing stays off for the rest of
                // the session.
                errorOff = true;
                Plugin.Log.LogWarning("[memory clean-up] pausing turned off after an error: " + e.Message);
            }
        }
    }
}
