// Stand-in for Pick Timer: the pick countdown's setting, the lobby buttons and the settings menu that change it.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;
using PickTimer.Util;

namespace PickTimer
{
    [BepInPlugin("ot.dan.rounds.picktimer", "Pick Timer", "1.0.0")]
    public class PickTimerPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            ConfigController.TimerTimerConfig = Config.Bind("Pick Timer", "Timer", 15, "Seconds each player has to pick a card.");
            Unbound.RegisterMenu("Pick Timer", null, Menu.Impl.GeneralSettings.Menu);
        }
    }
}

namespace PickTimer.Util
{
    public static class ConfigController { public static ConfigEntry<int> TimerTimerConfig; }
}

namespace PickTimer.Network
{
    public static class LobbyMonitor
    {
        // The lobby's + and - buttons: the timer moves by the step, within 0 to 60 s.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void IncrementPickTimerValue(int step) =>
            ConfigController.TimerTimerConfig.Value = Mathf.Clamp(ConfigController.TimerTimerConfig.Value + step, 0, 60);
    }
}

namespace PickTimer.Menu.Impl
{
    public static class GeneralSettings
    {
        // The settings page: a slider for the timer, 0 to 60 s.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Menu(GameObject menu)
        {
            MenuHandler.CreateText("Pick timer (s)", menu, out _);
            var s = new GameObject("Timer", typeof(RectTransform)).AddComponent<Slider>();
            s.transform.SetParent(menu.transform, false);
            s.wholeNumbers = true;
            s.maxValue = 60f;
            s.value = ConfigController.TimerTimerConfig.Value;
            s.onValueChanged.AddListener(v => ConfigController.TimerTimerConfig.Value = (int)v);
        }
    }
}
