using BepInEx; // provides [BepInDependency]
using BepInEx.Configuration;

namespace FriendsFixes
{
    /// <summary>
    /// A soft dependency makes Gear Up Cards, when installed, load before this plugin, so its
    /// static fields already show whether its startup finished when GearUpRepairFix checks them.
    /// </summary>
    [BepInDependency("com.pudassassin.rounds.GearUpCards", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("Rounds.exe")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
