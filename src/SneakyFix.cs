using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib.GameModes;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// Synced bullets (SyncProjectile) can outlive their point, and their position updates keep arriving for views that
    /// no longer exist on this PC. Incoming serialize updates for views that are gone here are dropped and counted.
    /// This PC's own active synced bullets are removed at the end of each point and game, or once they are older than MaxAge.
    /// </summary>
    internal static class SneakyFix
    {
        /// <summary>
        /// Both start at 0, so the first Tick reports and scans straight away.
        /// </summary>
        static float nextScan, nextReport;
        static int removedTotal;
        static readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>(); // when each of my synced bullets was first seen
        static readonly Dictionary<int, int> dropped = new Dictionary<int, int>();       // ignored updates per sender, for the log

        public static string Install(Harmony h)
        {
            var read = AccessTools.Method(typeof(PhotonNetwork), "OnSerializeRead");
            if (read == null) return "Photon changed (OnSerializeRead not found); not active.";
            if (!testNoFix)
                h.Patch(read, prefix: new HarmonyMethod(typeof(SneakyFix), nameof(ReadPrefix)) { priority = Priority.First });

            GameModeManager.AddHook(GameModeHooks.HookPointEnd, _ => ClearMine("the point ended"), priority: 900);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, _ => ClearMine("the game ended"), priority: 900);

            return testNoFix
                ? "TEST: off (only counting)."
                : "position updates for bullets already gone here are dropped quietly; your own synced bullets (SNEAKY) are removed at the end of each point or after " + MaxAge + " s.";
        }

        /// <summary>
        /// Skips an incoming serialize update whose view id (data[0]) has no PhotonView on this PC, and counts it per sender.
        /// </summary>
        private static bool ReadPrefix(object[] data, Photon.Realtime.Player sender)
        {
            // Returning false skips Photon's own handling of the update. The view id in data[0]
            // has no PhotonView here, so nothing would receive it.
            if (data != null && data.Length > 0 && data[0] is int originalId &&
                PhotonNetwork.GetPhotonView(originalId) == null)
            {
                int a;
                // A missing entry leaves a at 0. A null sender is counted under key -1.
                dropped.TryGetValue(sender?.ActorNumber ?? -1, out a);
                dropped[sender?.ActorNumber ?? -1] = a + 1;
                return false;
            }
            return true;
        }

        public static void Tick()
        {
            // Unscaled time keeps the 30 s report window and the 1 s scan steady when the game's
            // time scale changes.
            float now = Time.unscaledTime;
            if (now >= nextReport)
            {
                nextReport = now + 30f;
                if (dropped.Count > 0)
                {
                    Plugin.Log.LogInfo("[gone bullets] last 30 s: ignored " + string.Join(", ", dropped.Select(kv => kv.Value + " updates from " + Nick(kv.Key))) + " (objects already removed on this PC)");
                    dropped.Clear();
                }
            }
            if (now < nextScan) return;
            nextScan = now + 1f;
            // Outside a room all ages are dropped, so ids from the last room do not count against
            // the next one.
            if (!PhotonNetwork.InRoom) { firstSeen.Clear(); return; }
            var alive = new HashSet<int>();
            List<GameObject> stale = null;
            foreach (var sp in UnityEngine.Object.FindObjectsOfType<SyncProjectile>())
            {
                if (!sp.active) continue;
                var pv = sp.GetComponent<PhotonView>();
                // Only bullets owned by this PC are removed. Those of other players are left to
                // their owners.
                if (pv == null || !pv.IsMine) continue;
                alive.Add(pv.ViewID);
                // Age is measured from the first scan that sees the bullet, and scans run once a
                // second. Example: first seen at 100 s, it is removed at the first scan after 112
                // s, for instance at 113 s.
                if (!firstSeen.TryGetValue(pv.ViewID, out var t0)) firstSeen[pv.ViewID] = now;
                else if (now - t0 > MaxAge) (stale ??= new List<GameObject>()).Add(sp.gameObject);
            }
            // Ids no longer seen are forgotten, so the table does not grow. A reused view id also
            // starts a fresh age.
            foreach (int k in firstSeen.Keys.Where(k => !alive.Contains(k)).ToList()) firstSeen.Remove(k);
            if (stale != null) Remove(stale, "older than " + MaxAge + " s");
        }

        /// <summary>
        /// Removes all of this PC's active synced bullets.
        /// </summary>
        private static IEnumerator ClearMine(string why)
        {
            try
            {
                if (PhotonNetwork.InRoom)
                {
                    var stale = UnityEngine.Object.FindObjectsOfType<SyncProjectile>()
                        .Where(s => s.active && s.GetComponent<PhotonView>() is PhotonView pv && pv.IsMine)
                        .Select(s => s.gameObject).ToList();
                    if (stale.Count > 0) Remove(stale, why);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[gone bullets] " + e.Message); }
            yield break;
        }

        private static void Remove(List<GameObject> bullets, string why)
        {
            if (testNoFix)
            {
                Plugin.Log.LogInfo("[gone bullets] TEST: would remove " + bullets.Count + " of my synced bullets (" + why + ")");
                return;
            }
            int n = 0;
            foreach (var o in bullets)
            {
                if (o == null) continue;
                // PhotonNetwork.Destroy removes the bullet on every client. If it throws, the
                // bullet is removed only here and is left out of the count.
                try { PhotonNetwork.Destroy(o); n++; }
                catch { UnityEngine.Object.Destroy(o); }
                firstSeen.Remove(o.GetComponent<PhotonView>()?.ViewID ?? -1);
            }
            removedTotal += n;
            Plugin.Log.LogInfo("[gone bullets] removed " + n + " of my synced bullets (" + why + "; " + removedTotal + " so far)");
        }

        private static string Nick(int actor) => PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? ("player #" + actor);

        private const float MaxAge = 12f;
        /// <summary>
        /// Set to "1", this turns off the update filter and the removal. Bullets are then only
        /// counted and logged.
        /// </summary>
        internal static readonly bool testNoFix = Environment.GetEnvironmentVariable("FF_TEST_NOSNEAKYFIX") == "1";
    }
}
