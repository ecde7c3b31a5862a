// Stand-in for Will's Wacky Map Objects: lava that burns the bullets passing through it.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace WWMO
{
    [BepInPlugin("com.willuwontu.rounds.MapObjects", "Will's Wacky Map Objects", "1.0.0")]
    public class WackyMapObjects : BaseUnityPlugin { }
}

namespace WWMO.MonoBehaviours
{
    // Put on a bullet by water: whether it was in water this and the last physics step.
    public class BulletInWater_Mono : MonoBehaviour
    {
        public bool[] hadWater = new bool[2];
    }

    // Each physics step, every bullet inside the lava's collider is handled.
    public class LavaMono : MonoBehaviour
    {
        void FixedUpdate()
        {
            var area = GetComponent<Collider2D>().bounds;
            foreach (var b in FindObjectsOfType<ProjectileHit>())
            {
                var d = b.transform.position - area.center;
                if (Mathf.Abs(d.x) <= area.extents.x && Mathf.Abs(d.y) <= area.extents.y) HandleBullet(b);
            }
        }

        // Marks the bullet as in water, burns its collision part and takes 10 damage off it, down to 1.
        // Only water adds the marker, so a bullet that meets no water first has none here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleBullet(ProjectileHit projectileHit)
        {
            var w = projectileHit.GetComponent<BulletInWater_Mono>();
            w.hadWater[0] = w.hadWater[1] = true;
            projectileHit.GetComponentInChildren<ProjectileCollision>().TakeDamage(10f);
            projectileHit.damage = Mathf.Max(projectileHit.damage - 10f, 1f);
        }
    }
}
