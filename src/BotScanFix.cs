using HarmonyLib;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// MapScanner.FixedUpdate scans the map 50 times a second. It now runs only while bots are in the
    /// game (looked up every half a second), and then at most 10 times a second.
    /// </summary>
    internal static class BotScanFix
    {
        /// <summary>
        /// FixedUpdate runs 50 times a second at Unity's default 0.02 s step; 0.1 s lets one call
        /// in five through.
        /// </summary>
        const float Interval = 0.1f;   /* 10 times a second */
        const float BotCheckEvery = 0.5f;
        static System.Type pathfindType;
        static bool bots;
        static float nextBotCheck;
        static int skipped, ran, noRoute;
        static float nextReport;

        public static string Install(Harmony h)
        {
            var scanner = AccessTools.TypeByName("RoundsWithBots.Pathfinding.Scanning.MapScanner");
            if (scanner == null) return "Round With Bots not installed; nothing to do.";
            // With this variable set to 1 nothing is patched.
            if (System.Environment.GetEnvironmentVariable("FF_TEST_NOBOTSCAN") == "1") return "TEST: off.";
            pathfindType = AccessTools.TypeByName("RoundsWithBots.AI.Movement.AIPathfindModule");
            var fixedUpdate = AccessTools.Method(scanner, "FixedUpdate");
            if (fixedUpdate == null || pathfindType == null) return "Round With Bots changed; not active.";
            h.Patch(fixedUpdate, prefix: new HarmonyMethod(typeof(BotScanFix), nameof(Prefix)) { priority = Priority.First });
            // a bot off the scanned map throws a NullReferenceException when it looks for a route:
            // that is taken as "no route".
            var astar = AccessTools.Method(pathfindType, "AttemptPathfindToTarget");
            string status = "";
            if (astar != null && System.Environment.GetEnvironmentVariable("FF_TEST_NOROUTEFIX") != "1")
            {
                h.Patch(astar, finalizer: new HarmonyMethod(typeof(BotScanFix), nameof(RouteFinalizer)));
                status = " Bots off the scanned map no longer flood the log with route errors.";
            }
            return $"the bots' map scan runs only when bots are in the game, {1 / Interval:0} times a second instead of 50." + status;
        }

        static bool Prefix()
        {
            try
            {
                // look for bots only every half a second
                float t = Time.unscaledTime;
                // Scanner calls between checks reuse the last answer, so a bot added or removed
                // shows up within half a second.
                if (t >= nextBotCheck) { nextBotCheck = t + BotCheckEvery; bots = Object.FindObjectOfType(pathfindType) != null; }
                if (t >= nextReport)
                {
                    if (ran + skipped > 0) Plugin.Log.LogInfo($"[bot map scan] last 5 min: ran {ran}, skipped {skipped}, bot found no route (off the scanned map) {noRoute}");
                    // The counters cover one 5-minute window (300 s) and start again at zero.
                    nextReport = t + 300f; skipped = ran = noRoute = 0;
                }
                // A fixedTime below lastScan, such as after fixedTime restarts, lets the scan run
                // at once instead of waiting.
                if (!bots || (Time.fixedTime - lastScan < Interval && Time.fixedTime >= lastScan)) { skipped++; return false; }
                lastScan = Time.fixedTime; ran++;
                return true;
            }
            catch { return true; }   // if the game ever changes, it just runs as before
        }

        /// <summary>
        /// Starts far in the past so the first call with bots present always scans.
        /// </summary>
        static float lastScan = -10f;

        // a NullReferenceException while looking for a route means the bot is off the scanned map:
        // it is counted and swallowed, the route stays null.
        static System.Exception RouteFinalizer(System.Exception __exception, ref object __result)
        {
            // Other exceptions are passed on unchanged.
            if (!(__exception is System.NullReferenceException)) return __exception;
            noRoute++;
            __result = null;
            return null;
        }
    }
}
