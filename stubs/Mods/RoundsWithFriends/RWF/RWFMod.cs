// Stand-in for Rounds With Friends' plugin class: its custom-property keys.
using BepInEx;

namespace RWF
{
    [BepInPlugin(ModId, "Rounds With Friends", "2.0.0")]
    public class RWFMod : BaseUnityPlugin
    {
        public const string ModId = "io.olavim.rounds.rwf";

        // The Photon custom-property key Rounds With Friends stores a value under.
        public static string GetCustomPropertyKey(string prop) => ModId + "/" + prop;
    }
}
