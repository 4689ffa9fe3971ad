// Stand-in for Unity's ParticleSystem (collision module only) and its collision enums: module handles write through to the system.
namespace UnityEngine
{
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }

    /// <summary>
    /// Only the collision settings are stored; nothing is emitted or simulated, unlike Unity's
    /// ParticleSystem.
    /// </summary>
    public class ParticleSystem : Component
    {
        bool collisionEnabled;
        ParticleSystemCollisionType collisionType;
        ParticleSystemCollisionMode collisionMode;
        ParticleSystemCollisionQuality collisionQuality;
        int collidesWith = -1;
        float lifetimeLoss;

        public CollisionModule collision => new CollisionModule(this);

        public struct CollisionModule
        {
            readonly ParticleSystem system;
            internal CollisionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.collisionEnabled; set => system.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => system.collisionType; set => system.collisionType = value; }
            public ParticleSystemCollisionMode mode { get => system.collisionMode; set => system.collisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => system.collisionQuality; set => system.collisionQuality = value; }
            public LayerMask collidesWith { get => system.collidesWith; set => system.collidesWith = value; }
            public float lifetimeLoss { get => system.lifetimeLoss; set => system.lifetimeLoss = value; }
        }
    }
}
