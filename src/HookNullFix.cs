using System;
using System.Collections;
using HarmonyLib;
using UnboundLib.GameModes;

namespace FriendsFixes
{
    // Map Shffuler's game-mode hooks can return null, which makes the hook runner throw every game.
    // Every hook it registers through GameModeManager.AddHook is wrapped so a null result becomes an
    // empty routine; hooks from any other assembly are left as they are.
    internal static class HookNullFix
    {
        private const string Asm = "MapShffuler";

        public static string Install(Harmony h)
        {
            if (AccessTools.TypeByName("MapShffuler.MapShffuler") == null)
                return "Map Shffuler not installed; nothing to do.";
            // Both AddHook overloads are patched, since a hook can be registered through either
            // one.
            var a = AccessTools.Method(typeof(GameModeManager), "AddHook",
                new[] { typeof(string), typeof(Func<IGameModeHandler, IEnumerator>) });
            var b = AccessTools.Method(typeof(GameModeManager), "AddHook",
                new[] { typeof(string), typeof(Func<IGameModeHandler, IEnumerator>), typeof(int) });
            // Checked before patching, so neither overload is patched alone.
            if (a == null || b == null) return "UnboundLib changed; not active.";
            var pre = new HarmonyMethod(typeof(HookNullFix), nameof(Prefix));
            h.Patch(a, prefix: pre);
            h.Patch(b, prefix: pre);
            return "Map Shffuler's game-start hook no longer logs an error every game.";
        }

        private static void Prefix(ref Func<IGameModeHandler, IEnumerator> action)
        {
            try
            {
                // A ref parameter can't be captured by a lambda, so the delegate is copied first.
                var orig = action;
                // Only delegates whose method is declared in Map Shffuler's assembly are wrapped.
                if (orig?.Method?.DeclaringType?.Assembly.GetName().Name != Asm) return;
                // A null from the hook becomes an empty routine.
                action = _ => orig(_) ?? Empty();
            }
            catch (Exception) { }
        }

        private static IEnumerator Empty() { yield break; }
    }
}
