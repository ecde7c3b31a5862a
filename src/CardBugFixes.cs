/*
 * Most public methods look up another mod's type or method by name, patch it through the given
 * Harmony instance only when it is found, and return a status line either way. The patching
 * methods on the game's own ProjectileHit and MapTransition need no lookup. Installers store the
 * Type and FieldInfo values they find in static fields, and the patch methods read them later, so
 * a patch can only work after its installer has run. Prefixes that return false skip the patched
 * method. Finalizers that return null drop its exception. The map transition patch replaces the
 * game's Move coroutine with a copy that rechecks for destroyed objects every frame.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;

namespace FriendsFixes
{
    /// <summary>
    /// Harmony patches that fix errors in other mods' cards and map objects, and in the
    /// game's map transition.
    /// </summary>
    internal static class CardBugFixes
    {
        // ---- Dying Will: its death shockwave has no owner ----
        private static Type dyingWillEffect;

        public static string DyingWill(Harmony h)
        {
            // The lookup is by name, so no reference to Potato Cards is needed. A null result
            // means that mod is not loaded and nothing is patched.
            var t = AccessTools.TypeByName("PotatoCards.Cards.DyingWillEffect");
            if (t == null) return "Potato Cards not installed; nothing to do.";
            // Kept so ExplosionStart can test each player for this component type.
            dyingWillEffect = t;
            // give the shockwave's explosion to the nearest player carrying the effect
            h.Patch(AccessTools.Method(typeof(Explosion), "Start"),
                prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(ExplosionStart)));
            return "Dying Will's death shockwave now actually deals its damage and knockback.";
        }

        private static void ExplosionStart(Explosion __instance)
        {
            try
            {
                // The prefix runs for every explosion in the game. It acts only on objects named
                // DyingWillShockwave that have no SpawnedAttack yet, which also stops a second
                // component from being added.
                if (__instance.gameObject.name != "DyingWillShockwave"
                    || __instance.GetComponent<SpawnedAttack>() != null) return;
                Vector3 pos = __instance.transform.position;
                // Picks the effect carrier with the smallest squared distance to the explosion.
                // For example, carriers 3 and 5 units away give 9 and 25, so the first is chosen.
                // Squared distances keep the same order without a square root.
                Player owner = PlayerManager.instance.players
                    .Where(p => p != null && p.GetComponent(dyingWillEffect) != null)
                    .OrderBy(p => (p.transform.position - pos).sqrMagnitude)
                    .FirstOrDefault();
                // With no carrier in the match, the explosion keeps no owner and is left
                // unchanged.
                if (owner != null)
                    __instance.gameObject.AddComponent<SpawnedAttack>().spawner = owner;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Dying Will] " + e.Message); }
        }

        // ---- Grapple: the shot's owner is set from the shot itself ----
        private static FieldInfo grappleOwner;

        public static string Grapple(Harmony h)
        {
            var t = AccessTools.TypeByName("AdvancedMovementPack.Cards.GrappleBullet");
            if (t == null) return "Advanced Movement Pack not installed; nothing to do.";
            // If the field is missing this is null, and the `?.` in GrappleStart then skips
            // setting the owner.
            grappleOwner = AccessTools.Field(t, "owner");
            h.Patch(AccessTools.Method(t, "Start"),
                prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(GrappleStart)));
            return "Grapple shots no longer error, and get their trail.";
        }

        // Replaces the mod's Start: the owner comes from the shot itself, and a trail
        // is added (magenta, 40 per metre, 0.15 wide).
        private static bool GrappleStart(MonoBehaviour __instance)
        {
            try
            {
                // The owner comes from the ProjectileHit on this object or one of its parents.
                var bullet = __instance.GetComponentInParent<ProjectileHit>();
                if (bullet != null && bullet.ownPlayer != null) grappleOwner?.SetValue(__instance, bullet.ownPlayer);
                var go = __instance.gameObject;
                // An existing ParticleSystem means the trail is already there. Returning false
                // still skips the mod's Start.
                if (go.GetComponent<ParticleSystem>() != null) return false;
                var ps = go.AddComponent<ParticleSystem>();
                if (ps == null) return false;
                var main = ps.main;
                main.startColor = Color.magenta;
                main.startSize = 0.15f;
                main.startLifetime = 0.2f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = ps.emission;
                // With no emission over time, a bullet that stands still emits nothing.
                emission.rateOverTime = 0;
                // Particles are emitted per unit travelled, so a bullet that moves 0.5 units in a
                // frame emits about 20.
                emission.rateOverDistance = 40;
                var shape = ps.shape;
                shape.enabled = false;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null) r.material = new Material(Shader.Find("Sprites/Default"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Grapple] " + e.Message); }
            // False is returned on every path, including after an error, so the mod's own Start
            // never runs.
            return false;
        }

        // ---- Chaotic Curse: the curse's random generator is reseeded before each roll ----
        private static FieldInfo curseRng;

        public static string ChaoticCurse(Harmony h)
        {
            var t = AccessTools.TypeByName("CPCCurses.Cards.RandomCurse");
            if (t == null) return "CPC Curses not installed; nothing to do.";
            // Stored so CurseRoll can swap the generator before GenerateAndPerformEffect reads it.
            curseRng = AccessTools.Field(t, "randomNumberGenerator");
            h.Patch(AccessTools.Method(t, "GenerateAndPerformEffect"),
                prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(CurseRoll)));
            return "Chaotic Curse always rolls, and every PC rolls the same curse.";
        }

        // Seed per player: room, player id, the player's card count, and all cards held.
        private static void CurseRoll(object __instance, Player player)
        {
            try
            {
                // Outside a Photon room, the fixed word "offline" takes the room's place.
                string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : "offline";
                // Every part is a value all clients share. For example, offline player 1 holding 3
                // cards with 10 held in total hashes "offline|1|3|10". The card counts change
                // between rolls, so each roll gets a new seed.
                int seed = Hash($"{room}|{player.playerID}|{player.data.currentCards.Count}|{TotalCardsHeld()}");
                // A new generator is built on every roll and replaces the one the curse held.
                curseRng.SetValue(__instance, new System.Random(seed));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Chaotic Curse] " + e.Message); }
        }

        // A stand-in for the round number: the total of cards all players hold.
        private static int TotalCardsHeld()
        {
            try
            {
                // Any error while summing gives 0, so the seed can still be built.
                return PlayerManager.instance.players.Sum(p => p.data.currentCards.Count);
            }
            catch { return 0; }
        }

        // small deterministic hash (FNV-1a) so every client gets the same seed
        private static int Hash(string s)
        {
            unchecked
            {
                uint h = 2166136261;
                // Each character is XORed in and then multiplied. Overflow wraps modulo 2^32
                // inside unchecked.
                foreach (char c in s) { h ^= c; h *= 16777619; }
                // Clearing the top bit keeps the seed between 0 and int.MaxValue.
                return (int)(h & 0x7FFFFFFF);
            }
        }

        // ---- Binding Chains: update loop reads a player that can have left the match ----
        private static FieldInfo chainPlayer;
        private static FieldInfo chainTarget;

        public static string BindingChains(Harmony h)
        {
            var t = AccessTools.TypeByName("KeysCards.Cards.BindingChainsObjMono");
            if (t == null) return "Keys Cards not installed; nothing to do.";
            chainPlayer = AccessTools.Field(t, "player");
            chainTarget = AccessTools.Field(t, "target");
            h.Patch(AccessTools.Method(t, "Update"),
                prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(ChainUpdate)));
            return "chains to a player who left are removed instead of erroring every frame.";
        }

        // runs the original only while both players still exist; otherwise removes the chain
        private static bool ChainUpdate(MonoBehaviour __instance)
        {
            // The as cast yields null when the field holds no Player.
            var p = chainPlayer.GetValue(__instance) as Player;
            var tgt = chainTarget.GetValue(__instance) as Player;
            // Unity's == also reports destroyed Players as null, so this check covers players that
            // were removed.
            if (p != null && tgt != null && p.data != null && tgt.data != null) return true; // original
            // Destroying the chain's object stops all later Update calls on it.
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }

        // ---- Hatchlings: OnDestroy errors when the player left before hatching ----
        private static FieldInfo hatchPlayer;
        private static FieldInfo hatchCards;
        private static FieldInfo hatchStrings;

        public static string Hatchlings(Harmony h)
        {
            var t = AccessTools.TypeByName("KeysCards.Cards.HatchlingsMono");
            if (t == null) return "Keys Cards not installed; nothing to do.";
            hatchPlayer = AccessTools.Field(t, "player");
            hatchCards = AccessTools.Field(t, "cardArray");
            hatchStrings = AccessTools.Field(t, "stringArray");
            h.Patch(AccessTools.Method(t, "OnDestroy"),
                prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(HatchDestroy)));
            return "no error when a Hatchlings player leaves before hatching.";
        }

        // runs the original only when its player and card data are all present
        private static bool HatchDestroy(MonoBehaviour __instance)
        {
            var p = hatchPlayer.GetValue(__instance) as Player;
            var cs = hatchCards.GetValue(__instance) as CardInfo[];
            // If any piece OnDestroy reads is missing, the prefix returns false so only the mod's
            // OnDestroy is skipped. The object itself is still destroyed.
            if (p == null || p.data == null || cs == null || cs.Length == 0
                || cs.Any(c => c == null) || hatchStrings.GetValue(__instance) == null)
                return false;
            // the player is no longer in the match
            if (PlayerManager.instance == null || !PlayerManager.instance.players.Contains(p))
                return false;
            return true; // original
        }

        // ---- Edge warp: when ModdingUtils' border lookup finds nothing, search the scene
        //      for the border and cache it ----
        public static string WarpBorder(Harmony h)
        {
            var t = AccessTools.TypeByName("ModdingUtils.Extensions.OutOfBoundsHandlerExtensions");
            // The ternary avoids asking for a property on a type that was not found.
            var getter = t == null ? null : AccessTools.PropertyGetter(t, "Border");
            if (getter == null) return "ModdingUtils border lookup not found; nothing to do.";
            h.Patch(getter, postfix: new HarmonyMethod(typeof(CardBugFixes), nameof(BorderPostfix)));
            return "screen-edge warp cards find the hidden screen border.";
        }

        private static void BorderPostfix(ref GameObject __result)
        {
            // The postfix acts only when the original lookup returned nothing, so a border it did
            // find is left as it was.
            if (__result != null) return;
            // FindObjectsOfTypeAll also returns inactive objects, which lets a hidden border be
            // found. scene.IsValid() rules out assets that are not in a scene, and the parent-name
            // and RectTransform tests narrow the match.
            var found = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g =>
                g.name == "Border" && g.scene.IsValid() && g.transform.parent != null
                && (g.transform.parent.name == "BorderCanvas" || g.transform.parent.name == "Canvas")
                && g.GetComponent<RectTransform>() != null);
            if (found == null) return;
            // Writing the static _Border field with a null target caches the border, so later
            // lookups return it without scanning again.
            AccessTools.Field(AccessTools.TypeByName("ModdingUtils.Extensions.OutOfBoundsHandlerExtensions"), "_Border")
                .SetValue(null, found);
            // This call gets the found border as well.
            __result = found;
        }

        // ---- Armor Plating: no reflect while its reflect rolls are still missing ----
        public static string ArmorPlating(Harmony h)
        {
            var mono = AccessTools.TypeByName("Ported_FFC.Cards.Juggernaut.ArmorPlatingMono");
            var hit = AccessTools.TypeByName("Ported_FFC.Cards.Juggernaut.ProjectileHitPatchHit");
            // Only ArmorPlatingMono is required. The hit finalizer is added only when its type
            // also exists.
            if (mono == null) return "Port of FFC not installed; nothing to do.";
            h.Patch(AccessTools.Method(mono, "Reflect"),
                prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(ArmorReflectPrefix)));
            if (hit != null)
                h.Patch(AccessTools.Method(hit, "Prefix"),
                    finalizer: new HarmonyMethod(typeof(CardBugFixes), nameof(FfcHitFinalizer)));
            return "no reflect until the host's rolls arrive, instead of bullets doing nothing.";
        }

        // runs the original only once rolls are there; otherwise reports no reflect
        private static bool ArmorReflectPrefix(object __instance, ref bool __result)
        {
            // Traverse reads the private list and gives null if the field is absent.
            var rolls = Traverse.Create(__instance).Field("reflect_rolls").GetValue<List<bool>>();
            // With at least one roll present, the original Reflect runs.
            if (rolls != null && rolls.Count > 0) return true;
            // The caller sees "no reflect" and the original is skipped.
            __result = false;
            return false;
        }

        // ---- Port of FFC's bullet hit prefix: an error there no longer loses the hit ----
        public static string FfcHitGuard(Harmony h)
        {
            var t = AccessTools.TypeByName("Ported_FFC.Patches.ProjectileHitPatchHit");
            if (t == null) return "Port of FFC not installed; nothing to do.";
            h.Patch(AccessTools.Method(t, "Prefix"),
                finalizer: new HarmonyMethod(typeof(CardBugFixes), nameof(FfcHitFinalizer)));
            return "bullets without an owner no longer lose their hit.";
        }

        private static Exception FfcHitFinalizer(Exception __exception, ref bool __result)
        {
            // Returning null drops any exception. The result is forced to true only when an
            // exception occurred; otherwise the prefix's own result stands.
            if (__exception != null) __result = true; // let the hit be processed as usual
            return null;
        }

        // ---- a bullet removed again throws on a component already gone ----
        public static string DestroyMeGuard(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ProjectileHit), "DestroyMe"),
                finalizer: new HarmonyMethod(typeof(CardBugFixes), nameof(DestroyMeFinalizer)));
            return "removing an already-removed bullet no longer errors.";
        }

        private static Exception DestroyMeFinalizer(Exception __exception)
        {
            // Only null and missing-reference errors are dropped. Every other exception is
            // rethrown unchanged.
            return __exception is NullReferenceException || __exception is UnityEngine.MissingReferenceException
                ? null : __exception;
        }

        // ---- Lava: its bullet handling is replaced, so bullets in lava burn down ----
        private static Type inWaterT;
        private static FieldInfo hadWater;

        public static string WwmoLava(Harmony h)
        {
            // This uses the "Type:Method" string form of the lookup, which gives null if either
            // part is missing.
            var t = AccessTools.Method("WWMO.MonoBehaviours.LavaMono:HandleBullet");
            inWaterT = AccessTools.TypeByName("WWMO.MonoBehaviours.BulletInWater_Mono");
            hadWater = inWaterT == null ? null : AccessTools.Field(inWaterT, "hadWater");
            if (t == null) return "Will's Wacky Map Objects not installed; nothing to do.";
            // LavaBullet writes hadWater, so without that field nothing is patched.
            if (hadWater == null) return "Will's Wacky Map Objects changed; not active.";
            h.Patch(t, prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(LavaBullet)));
            return "lava no longer errors on every bullet; it burns bullets down as intended.";
        }

        /// <summary>
        /// A cached handle to MapTransition's Toggle, which SafeMove calls by reflection once a
        /// piece has arrived.
        /// </summary>
        private static readonly MethodInfo toggle =
            AccessTools.Method(typeof(MapTransition), "Toggle");

        // marks the bullet as in water and takes 10 damage off it
        private static bool LavaBullet(ProjectileHit projectileHit)
        {
            if (projectileHit == null) return false;
            var go = projectileHit.gameObject;
            // An existing in-water component is reused; otherwise one is added.
            var b = go.GetComponent(inWaterT) ?? go.AddComponent(inWaterT);
            // Both entries of the flag array are set to true.
            hadWater.SetValue(b, new[] { true, true });
            projectileHit.GetComponentInChildren<ProjectileCollision>()?.TakeDamage(10f);
            // Damage drops by 10 but never below 1. For example, 25 becomes 15 and 8 becomes 1.
            projectileHit.damage = Mathf.Max(projectileHit.damage - 10f, 1f);
            // The mod's HandleBullet is always skipped.
            return false;
        }

        // Map objects can be destroyed while they are still moving in; the original then
        // throws on the destroyed object. Same animation, with a null check left in.
        public static string MapTransitionMove(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(MapTransition), "Move"),
                prefix: new HarmonyMethod(typeof(CardBugFixes), nameof(MovePrefix)));
            return "map pieces destroyed while the map slides in no longer cause errors.";
        }

        private static bool MovePrefix(MapTransition __instance, GameObject target, Vector3 distance,
            Map targetMap, ref IEnumerator __result)
        {
            // Harmony hands this coroutine back in place of the original, so whoever starts Move
            // runs SafeMove.
            __result = SafeMove(__instance, target, distance, targetMap);
            return false;
        }

        private static IEnumerator SafeMove(MapTransition mt, GameObject target, Vector3 distance, Map targetMap)
        {
            // The flag stays set through both delays, not only during the slide.
            MapTransition.isTransitioning = true;
            float maxRandomDelay = 0.25f;
            // With a first delay d, the last wait is 0.25 − d, so the two waits always add up to
            // 0.25 s. For example, 0.1 then 0.15.
            float randomDelay = UnityEngine.Random.Range(0f, maxRandomDelay);
            // Realtime waits and unscaledDeltaTime keep the animation independent of
            // Time.timeScale.
            yield return new WaitForSecondsRealtime(randomDelay);
            if (target != null && mt != null)
            {
                Vector3 startingPos = target.transform.position;
                var keys = mt.curve.keys;
                // The slide lasts as long as the time of the curve's last key. A last key at 1.0
                // gives about one second.
                float totalTime = keys[keys.Length - 1].time;
                float timeElapsed = 0f;
                // Unity's null check ends the loop as soon as the piece is destroyed.
                while (timeElapsed < totalTime && target != null)
                {
                    timeElapsed += Time.unscaledDeltaTime;
                    target.transform.position = startingPos + distance * mt.curve.Evaluate(timeElapsed);
                    yield return null;
                }
                if (target != null)
                {
                    // Snaps to the exact end, since the last frame can stop short of totalTime or
                    // pass it.
                    target.transform.position = startingPos + distance;
                    toggle.Invoke(mt, new object[] { target, true });
                }
            }
            yield return new WaitForSecondsRealtime(maxRandomDelay - randomDelay);
            // The flag is cleared and the map marked entered even when the piece was destroyed, so
            // the transition still finishes.
            MapTransition.isTransitioning = false;
            if (targetMap != null) targetMap.hasEntered = true;
        }
    }
}
