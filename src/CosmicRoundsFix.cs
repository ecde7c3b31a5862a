using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// Cosmic Rounds' bullet effects can hit null references when their objects are gone:
    /// the ice trail and fireball updates are skipped while their objects are missing, and
    /// every other effect method skips a call that hits a null instead of erroring.
    /// </summary>
    internal static class CosmicRoundsFix
    {
        // methods already reported in the log
        private static readonly HashSet<MethodBase> told = new HashSet<MethodBase>();
        private static FieldInfo iceTrail;
        private static FieldInfo fbPlayer;
        private static FieldInfo fbMove;
        private static FieldInfo fbBullet;
        private static int swallowed;
        internal static int Swallowed => swallowed;

        public static string Install(Harmony h)
        {
            // This type is both the presence check and the way to reach Cosmic Rounds' assembly.
            var iceTrailType = AccessTools.TypeByName("CR.MonoBehaviors.IceTrailMono");
            if (iceTrailType == null) return "Cosmic Rounds not installed; nothing to do.";
            var fireballType = AccessTools.TypeByName("CR.MonoBehaviors.FireballMono");
            iceTrail = AccessTools.Field(iceTrailType, "trail");
            fbPlayer = fireballType == null ? null : AccessTools.Field(fireballType, "player");
            fbMove = fireballType == null ? null : AccessTools.Field(fireballType, "move");
            fbBullet = fireballType == null ? null : AccessTools.Field(fireballType, "bullet");

            var guarded = new List<string>();
            if (iceTrail != null)
            {
                h.Patch(AccessTools.Method(iceTrailType, "Update"),
                    prefix: new HarmonyMethod(typeof(CosmicRoundsFix), nameof(IceUpdate)));
                guarded.Add("ice trail");
            }
            // The fireball prefix reads all three fields, so it is patched only when every one was
            // found.
            if (fbPlayer != null && fbMove != null && fbBullet != null)
            {
                h.Patch(AccessTools.Method(fireballType, "Update"),
                    prefix: new HarmonyMethod(typeof(CosmicRoundsFix), nameof(FireballUpdate)));
                guarded.Add("fireball");
            }

            // every other effect method: a null-reference error skips that call
            var guard = new HarmonyMethod(typeof(CosmicRoundsFix), nameof(Finalizer));
            int methods = 0;
            foreach (Type t in AccessTools.GetTypesFromAssembly(iceTrailType.Assembly).Where(t =>
                t.Namespace == "CR.MonoBehaviors" && !t.IsInterface && !t.IsGenericTypeDefinition))
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Only void methods are guarded, so a skipped call never has to return an
                    // empty value. Methods without a body, such as extern ones, cannot be patched.
                    if (m.ReturnType != typeof(void) || m.IsAbstract || m.IsGenericMethodDefinition
                        || m.GetMethodBody() == null) continue;
                    // A method that fails to patch is skipped without stopping the rest. The ice
                    // trail and fireball Update methods get this finalizer on top of their
                    // prefixes.
                    try { h.Patch(m, finalizer: guard); methods++; } catch { /* synthetic/unpatchable */ }
                }
            }
            guarded.Add($"{methods} effect methods guarded");
            return "Cosmic Rounds: " + string.Join(", ", guarded) + ".";
        }

        // runs IceTrailMono.Update only while its trail still exists
        private static bool IceUpdate(object __instance) => iceTrail.GetValue(__instance) is GameObject g && g != null;

        // FireballMono.Update: a missing player is taken from the bullet's owner; the
        // original runs only when a player and its move component exist.
        private static bool FireballUpdate(object __instance)
        {
            if (!(fbPlayer.GetValue(__instance) is Player p) || p == null)
            {
                // Falls back to a ProjectileHit on the fireball's own object.
                var bullet = fbBullet.GetValue(__instance) as ProjectileHit ??
                             (__instance as Component)?.GetComponent<ProjectileHit>();
                p = bullet != null ? bullet.ownPlayer : null;
                // With no owner anywhere, this frame's update is skipped.
                if (p == null) return false;
                fbPlayer.SetValue(__instance, p);
            }
            return fbMove.GetValue(__instance) is MoveTransform mt && mt != null;
        }

        // a null or already-destroyed reference inside a Cosmic Rounds method: skip that
        // call instead of erroring, and report each method once
        private static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
        {
            // Only reference errors are swallowed. Anything else is rethrown.
            if (!(__exception is NullReferenceException || __exception is MissingReferenceException))
                return __exception;
            swallowed++;
            // HashSet.Add is false for a method already seen, so each method is logged once, while
            // every swallowed call is still counted.
            if (told.Add(__originalMethod))
                Plugin.Log.LogInfo(
                    $"[Cosmic Rounds] {__originalMethod.DeclaringType?.Name}.{__originalMethod.Name} hit a null " +
                    "(card removed or effect left behind); skipped instead of erroring");
            return null;
        }
    }
}
