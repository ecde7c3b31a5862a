using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace FriendsFixes
{
    // Pick Timer's countdown defaults to 15 s; this moves it to 90 s once. After that whatever is in
    // Pick Timer's own settings is what happens. The limit of the menu slider and the lobby buttons
    // is lifted from 60 s to 120 s.
    internal static class PickTimerTweak
    {
        internal const int NewDefault = 90, OldDefault = 15, OldMax = 60, NewMax = 120;
        public static string Install(Harmony h, ConfigFile myConfig)
        {
            Type cfg = AccessTools.TypeByName("PickTimer.Util.ConfigController");
            if (cfg == null) return "Pick Timer not installed; nothing to do.";
            ConfigEntry<int> timer = AccessTools.Field(cfg, "TimerTimerConfig")?.GetValue(null) as ConfigEntry<int>;
            MethodInfo[] methods = { AccessTools.Method("PickTimer.Network.LobbyMonitor:IncrementPickTimerValue"),
                AccessTools.Method("PickTimer.Menu.Impl.GeneralSettings:Menu") };
            // If anything is missing, nothing is patched and no config is changed.
            if (timer == null || Array.Exists(methods, m => m == null)) return "Pick Timer changed; not active.";
            foreach (MethodInfo m in methods)
                h.Patch(m, transpiler: new HarmonyMethod(typeof(PickTimerTweak), nameof(RaiseMax)));

            // The move is made once and marked in this mod's config; a host who sets 15 s again
            // afterwards keeps 15 s
            ConfigEntry<bool> done = myConfig.Bind("Pick Timer", "Default set to 90", false,
                $"Friends Fixes already moved Pick Timer from its {OldDefault} s default to {NewDefault} s once (set false to do it again).");
            string note;
            // Only the untouched default is moved. Any other value is left as the host set it.
            if (!done.Value && timer.Value == OldDefault) { timer.Value = NewDefault; note = $"timer set to {NewDefault} s"; }
            else note = $"timer stays at {timer.Value} s (your setting)";
            // This is marked even when nothing moved, so a later return to 15 s is kept.
            done.Value = true;
            return $"{note}; the menu slider and lobby buttons now go up to {NewMax} s.";
        }

        private static IEnumerable<CodeInstruction> RaiseMax(IEnumerable<CodeInstruction> code)
        {
            foreach (CodeInstruction i in code)
            {
                // 60 can be encoded as either ldc.i4.s or ldc.i4. Every 60 in these methods is
                // replaced, and labels move over so jumps still land on the new instruction.
                if ((i.opcode == OpCodes.Ldc_I4_S || i.opcode == OpCodes.Ldc_I4) && Convert.ToInt32(i.operand) == OldMax)
                    yield return new CodeInstruction(OpCodes.Ldc_I4, NewMax).MoveLabelsFrom(i);
                else if (i.opcode == OpCodes.Ldc_R4 && (float)i.operand == OldMax)
                    yield return new CodeInstruction(OpCodes.Ldc_R4, (float)NewMax).MoveLabelsFrom(i);
                else yield return i;
            }
        }
    }
}
