using BepInEx; // provides [BepInDependency]
using BepInEx.Configuration;

namespace FriendsFixes
{
    /// <summary>
    /// A soft dependency makes Gear Up Cards, when installed, load before this plugin, so its
    /// static fields already show whether its startup finished when GearUpRepairFix checks them.
    /// </summary>
    [BepInDependency("com.pudassassin.rounds.GearUpCards", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("com.someauthor.rounds.friendsfixes", "Friends Fixes", "1.2.0")]
    [BepInProcess("Rounds.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public static BepInEx.Logging.ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            var harmony = new HarmonyLib.Harmony("com.someauthor.rounds.friendsfixes");

            // Each Install reports by returning a line instead of throwing. A missing mod ends up
            // as a logged "nothing to do", not a failed Awake.
            string[] results = {
                GalaxyHook.Install(),
                GearUpRepairFix.Install(),
                SpotlightFix.Install(harmony),
                PetFix.Install(harmony),
                FaceIdSync.Install(harmony),
                HookNullFix.Install(harmony),
                GothFix.Install(harmony),
                GcTiming.Install(Config),
            };
            for (int i = 0; i < results.Length; i++)
                Log.LogInfo($"[fix {i + 1}/{results.Length}] {results[i]}");
        }

        /// <summary>
        /// Runs every frame, so each Tick either throttles itself or does only cheap checks.
        /// </summary>
        void Update()
        {
            FaceIdSync.Tick();
            GcTiming.Tick();
        }
    }
}
