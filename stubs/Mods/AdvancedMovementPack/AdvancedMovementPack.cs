// Stand-in for Advanced Movement Pack: the Hardened card's effect and damage patch, and the Grapple shot.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AdvancedMovementPack
{
    [BepInPlugin("com.joel.rounds.advancedmovementpack", "Advanced Movement Pack", "1.0.0")]
    public class AMP : BaseUnityPlugin
    {
        void Awake() => new Harmony(Info.GUID).Patch(AccessTools.Method(typeof(HealthHandler), "CallTakeDamage"),
            prefix: new HarmonyMethod(typeof(Cards.Hardened_CallTakeDamagePatch), "Prefix"));
    }
}

namespace AdvancedMovementPack.Cards
{
    public class HardenedEffect : MonoBehaviour { public int cardCount; }

    public class Hardened_CallTakeDamagePatch
    {
        // Hardened players take hits straight up; it reads the effect of every player hit, and keeps only the hit's upward part.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(HealthHandler __instance, ref Vector2 damage)
        {
            if (__instance.GetComponent<HardenedEffect>().cardCount > 0) damage = new Vector2(0f, damage.y);
        }
    }

    public class GrappleBullet : MonoBehaviour
    {
        public Player owner;

        // The shot's owner is its spawner, then it gets its trail.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            owner = GetComponent<SpawnedAttack>().spawner;
            gameObject.AddComponent<ParticleSystem>();
        }
    }
}
