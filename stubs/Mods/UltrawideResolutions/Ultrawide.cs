// Stand-in for Ultrawide Resolutions: the saved resolution and its postfix on the game's resolution change.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltrawideResolutions
{
    [BepInPlugin("com.nicho.rounds.ultrawideresolutions", "Ultrawide Resolutions", "1.1.0")]
    public class UltrawideResolutions : BaseUnityPlugin
    {
        void Awake()
        {
            ResolutionConfig.Bind(Config);
            new Harmony(Info.GUID).PatchAll(typeof(UltrawideResolutions).Assembly);
        }
    }

    public static class ResolutionConfig
    {
        public static ConfigEntry<int> Width, Height, FullScreenOption;

        internal static void Bind(ConfigFile config)
        {
            Width = config.Bind("Resolution", "Width", 1920, "Saved screen width");
            Height = config.Bind("Resolution", "Height", 1080, "Saved screen height");
            FullScreenOption = config.Bind("Resolution", "FullScreenOption", 0, "Saved full screen mode");
        }

        // Writes the resolution to the mod's config file.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveResolution(int width, int height, int fullScreenOption)
        {
            Width.Value = width;
            Height.Value = height;
            FullScreenOption.Value = fullScreenOption;
        }
    }
}

namespace UltrawideResolutions.Patches
{
    [HarmonyPatch(typeof(OptionsButton), nameof(OptionsButton.SetResolutionAndFullscreen))]
    public class SetResolutionAndFullscreenPatch
    {
        // Saves only a change from the screen's size, but the game has already switched to the new one by
        // now, so nothing is ever saved.
        public static void Postfix(Resolution newRess, Optionshandler.FullScreenOption fullScreen)
        {
            if (Screen.width != newRess.width || Screen.height != newRess.height)
                ResolutionConfig.SaveResolution(newRess.width, newRess.height, (int)fullScreen);
        }
    }
}
