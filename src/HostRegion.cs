/*
 * Routes private-game hosting to a chosen Photon region and gives a menu that measures this
 * client's ping to several regions. Install binds the config value, patches the HostPrivate method
 * of Rounds With Friends and registers the menu. When a region is set, the prefix replaces the
 * hosting call with a coroutine that reconnects to that region and then invokes HostPrivate again.
 * The hosting and testing flags let that inner call, and any call made during a ping test, run the
 * original method. The menu's cycle button writes the config, and the ping test reconnects region
 * by region, taking a median of ping samples for each.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;

namespace FriendsFixes
{
    // Private games are hosted on the region picked under Mods > Friends Fixes.
    // "Auto" keeps the stock behaviour. The menu can also test this client's
    // ping to each region.
    internal static class HostRegion
    {
        /// <summary>
        /// The array order sets the order the menu button cycles through, and each Code is the
        /// value stored in the config.
        /// </summary>
        public static readonly (string Code, string Label)[] Regions =
        {
            ("auto", "Auto (fastest for me)"),
            ("usw",  "US West"), ("us", "US East"), ("cae", "Canada East"),
            ("sa",   "South America"), ("eu", "Europe"), ("jp", "Japan"),
            ("asia", "Asia"), ("au", "Australia"),
        };

        // Regions the ping test connects to
        private static readonly string[] PingRegions = { "usw", "us", "cae", "sa", "eu" };

        /// <summary>
        /// Bound in Install. Until then Chosen reports "auto".
        /// </summary>
        private static ConfigEntry<string> setting;
        /// <summary>
        /// hosting is true only while HostOn re-invokes HostPrivate, so the prefix lets that call
        /// through. testing is true for the whole ping test, so hosting then uses the default path.
        /// </summary>
        private static bool hosting, testing;
        private static TextMeshProUGUI resultText, regionButtonText;
        private static string lastResult = "";

        /// <summary>
        /// A config value that is not one of the Regions codes, such as a typo, falls back to
        /// "auto" rather than being passed to Photon.
        /// </summary>
        public static string Chosen =>
            setting != null && Regions.Any(r => r.Code == setting.Value) ? setting.Value : "auto";
        /// <summary>
        /// An unknown code finds the default tuple, whose Label is null, so the code itself is
        /// returned.
        /// </summary>
        public static string NameOf(string code) => Regions.FirstOrDefault(r => r.Code == code).Label ?? code;

        public static string Install(Harmony h, ConfigFile config)
        {
            // The default "auto" keeps hosting unchanged until the player picks a region.
            setting = config.Bind("Online", "Host region", "auto",
                "Server region your private games are hosted on (friends join it automatically): "
                + "auto, usw, us, cae, sa, eu, jp, asia, au.");

            var hostPrivate = AccessTools.Method("RWF.NetworkConnectionHandlerExtensions:HostPrivate");
            // Without this method there is nothing to patch, so neither the prefix nor the menu is
            // installed.
            if (hostPrivate == null) return "Rounds With Friends not installed; nothing to do.";
            h.Patch(hostPrivate, prefix: new HarmonyMethod(typeof(HostRegion), nameof(HostPrivatePrefix)));

            Unbound.RegisterMenu("Friends Fixes", () => { }, BuildMenu, null, false);
            return "private games are hosted on: " + NameOf(Chosen)
                + " (Mods menu -> Friends Fixes to change it or test your ping).";
        }

        // The region this client is connected to, without the cluster suffix
        private static string Current => (PhotonNetwork.CloudRegion ?? "").Split('/')[0];

        /// <summary>
        /// Returning false skips the original HostPrivate; the coroutine then calls it once the
        /// region is forced.
        /// </summary>
        private static bool HostPrivatePrefix(NetworkConnectionHandler instance)
        {
            // hosting must be checked first, or the reflected call in HostOn would start HostOn
            // again without end.
            if (hosting || Chosen == "auto" || testing) return true;
            try
            {
                Plugin.Instance.StartCoroutine(HostOn(instance, Chosen));
                return false;
            }
            catch (Exception e)
            {
                // If the coroutine cannot be started, hosting goes ahead on the default region
                // instead of being lost.
                Plugin.Log.LogWarning($"[host region] {e.Message}; hosting on the default region");
                return true;
            }
        }

        private static IEnumerator HostOn(NetworkConnectionHandler nch, string region)
        {
            // If connected to another region, disconnect first and wait for it
            if (PhotonNetwork.IsConnected && Current != region)
            {
                Plugin.Log.LogInfo($"[host region] leaving {Current} to host on {region}");
                // The disconnect wait is capped at 10 s, so the coroutine continues even if the
                // client never reports disconnected.
                PhotonNetwork.Disconnect();
                float until = Time.realtimeSinceStartup + 10f;
                while (PhotonNetwork.IsConnected && Time.realtimeSinceStartup < until) yield return null;
                // Clearing this flag makes the handler treat itself as not connected, so it
                // connects again on the forced region.
                AccessTools.Field(typeof(NetworkConnectionHandler), "isConnectedToMaster")
                    .SetValue(nch, false);
            }

            RegionSelector.region = region;
            AccessTools.Field(typeof(NetworkConnectionHandler), "m_ForceRegion")
                .SetValue(nch, true);

            // Reset in finally, so an exception from the inner call cannot leave the prefix
            // letting every later call through.
            hosting = true;
            try
            {
                AccessTools.Method("RWF.NetworkConnectionHandlerExtensions:HostPrivate")
                    .Invoke(null, new object[] { nch });
            }
            finally { hosting = false; }

            // Wait for the room, then release the forced region
            float wait = Time.realtimeSinceStartup + 20f;
            while (!PhotonNetwork.InRoom && Time.realtimeSinceStartup < wait) yield return null;
            // The forced region is cleared after 20 s even if no room appeared, so later
            // connections are not kept on it.
            AccessTools.Field(typeof(NetworkConnectionHandler), "m_ForceRegion")
                .SetValue(nch, false);
            Plugin.Log.LogInfo(PhotonNetwork.InRoom
                ? $"[host region] hosting on {Current} (ping {PhotonNetwork.GetPing()} ms)"
                : "[host region] room not created within 20 s");
        }

        private static void BuildMenu(GameObject menu)
        {
            MenuHandler.CreateText("ONLINE: HOST REGION", menu, out _, 45);
            MenuHandler.CreateText("Everyone's lag is their ping to the server region. Pick the region "
                + "that is fair for the whole group. Friends join your region automatically; only the host's "
                + "setting matters.", menu, out _, 26);

            // The label text is kept so Cycle can update the button in place.
            regionButtonText = MenuHandler.CreateButton(ButtonLabel(), menu, () => Cycle(), 40)
                .GetComponentInChildren<TextMeshProUGUI>();
            MenuHandler.CreateButton("TEST MY PING", menu, () =>
            {
                if (!testing) Plugin.Instance.StartCoroutine(TestPings());
            }, 40);
            // Filling in lastResult keeps the previous ping result visible when the menu is built
            // again.
            MenuHandler.CreateText(lastResult, menu, out resultText, 30);
        }

        private static string ButtonLabel() => "HOST ON: " + NameOf(Chosen).ToUpperInvariant()
            + "  (click to change)";

        private static void Cycle()
        {
            // Chosen always names an entry of Regions, so i is never -1. From "au" at index 8 the
            // next index is (8 + 1) % 9 = 0, which wraps back to "auto".
            int i = Array.FindIndex(Regions, r => r.Code == Chosen);
            setting.Value = Regions[(i + 1) % Regions.Length].Code;
            if (regionButtonText != null) regionButtonText.text = ButtonLabel();
            Plugin.Log.LogInfo($"[host region] set to {NameOf(Chosen)}");
        }

        private static void Show(string s) { lastResult = s; if (resultText != null) resultText.text = s; }

        // Connects to each region (one at a time) and reports this client's ping.
        public static IEnumerator TestPings()
        {
            // Measuring requires disconnecting from the current server, which would drop the
            // player from their room.
            if (PhotonNetwork.InRoom)
            {
                Show("Leave the lobby/game first: the test reconnects to each region.");
                yield break;
            }
            testing = true;
            var results = new System.Collections.Generic.List<(string code, int ms)>();
            try
            {
                foreach (var code in PingRegions)
                {
                    Show("Testing " + NameOf(code) + "... " + string.Join("   ", results.Select(r => NameOf(r.code) + " " + Ms(r.ms))));
                    // Each region starts from a disconnected client, so a connection to the
                    // previous region cannot be sampled by mistake.
                    yield return Disconnect();

                    var settings = PhotonNetwork.PhotonServerSettings.AppSettings;
                    var prev = settings.FixedRegion;
                    settings.FixedRegion = code;
                    // The fixed region is restored right after the call, so it affects only this
                    // connection.
                    try { PhotonNetwork.ConnectUsingSettings(); }
                    finally { settings.FixedRegion = prev; }

                    float until = Time.realtimeSinceStartup + 8f;
                    // Ready means connected to the master server of that region, and the wait is
                    // capped at 8 s.
                    while ((!PhotonNetwork.IsConnectedAndReady
                            || PhotonNetwork.Server != ServerConnection.MasterServer)
                           && Time.realtimeSinceStartup < until)
                        yield return null;

                    if (!PhotonNetwork.IsConnectedAndReady)
                    {
                        // A -1 entry is shown as "failed" and is left out when picking the fastest
                        // region.
                        results.Add((code, -1));
                        continue;
                    }
                    // Median of a few samples, 0.3 s apart
                    var samples = new System.Collections.Generic.List<int>();
                    for (int k = 0; k < 6; k++)
                    {
                        yield return new WaitForSecondsRealtime(0.3f);
                        samples.Add(PhotonNetwork.GetPing());
                    }
                    samples.Sort();
                    // Six sorted samples give index 3, the upper middle value. For example, 40,
                    // 42, 45, 47, 50 and 90 ms yield 47, so one spike does not count.
                    results.Add((code, samples[samples.Count / 2]));
                }
                yield return Disconnect();
            }
            finally { testing = false; }

            // The fastest region for this client
            var best = results.Where(r => r.ms > 0).OrderBy(r => r.ms).FirstOrDefault();
            // When every region failed, best is the default tuple with a null code, and the hint
            // about the fastest region is left out.
            Show("Your ping:   " + string.Join("   ", results.Select(r => NameOf(r.code) + " " + Ms(r.ms)))
                + (best.code != null ? $"\nFastest for you: {NameOf(best.code)}. Ask your friends "
                   + "to test too, then host on the region with the lowest total." : ""));
            Plugin.Log.LogInfo("[host region] ping test: " + string.Join(", ", results.Select(r => $"{r.code}={r.ms}")));
        }

        private static string Ms(int ms) => ms < 0 ? "failed" : ms + " ms";

        private static IEnumerator Disconnect()
        {
            if (!PhotonNetwork.IsConnected) yield break;
            PhotonNetwork.Disconnect();
            float until = Time.realtimeSinceStartup + 5f;
            while (PhotonNetwork.IsConnected && Time.realtimeSinceStartup < until) yield return null;
            // The handler's connected-to-master flag is cleared too, so the game reconnects after
            // the test instead of acting as if it were still online.
            var nch = NetworkConnectionHandler.instance;
            if (nch != null) AccessTools.Field(typeof(NetworkConnectionHandler), "isConnectedToMaster")
                .SetValue(nch, false);
        }
    }
}
