// Stand-in for Damage Indicators: damage numbers that rise above the player who took the damage.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace DamageIndicators
{
    [BepInPlugin("com.willis.rounds.damageindicators", "Damage Indicators", "1.0.0")]
    public class DamageIndicatorsPlugin : BaseUnityPlugin { }

    public class DamageIndicator : MonoBehaviour
    {
        public Transform target;
        public float age;

        // Floats over its target, a little higher as it ages.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            age += Time.deltaTime;
            transform.position = target.position + Vector3.up * (1f + age);
        }
    }
}
