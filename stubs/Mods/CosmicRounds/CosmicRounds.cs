// Stand-in for Cosmic Rounds: the ice trail, the fireball and an effect that stays on the gun.
using BepInEx;
using UnityEngine;

namespace CR
{
    [BepInPlugin("com.XAngelMoonX.rounds.CosmicRounds", "Cosmic Rounds", "1.0.0")]
    public class CR : BaseUnityPlugin { }
}

namespace CR.MonoBehaviors
{
    // The trail follows its bullet; it is used after it is destroyed.
    public class IceTrailMono : MonoBehaviour
    {
        public GameObject trail;
        void Update() => trail.transform.position = transform.position;
    }

    // The fireball flies while its owner lives; the owner is set by who spawns it, and not always.
    public class FireballMono : MonoBehaviour
    {
        public Player player;
        public MoveTransform move;
        public ProjectileHit bullet;
        void Start() { bullet = GetComponent<ProjectileHit>(); move = GetComponent<MoveTransform>(); }
        void Update() => move.enabled = !player.data.dead;
    }

    // Glows on the player's gun while the player lives; it stays once the player is gone.
    public class GunGlowMono : MonoBehaviour
    {
        public Player player;
        void Update() => transform.position = player.GetComponent<Gun>().transform.position;
    }
}
