// Stand-in for the game's IDestructible interface (host): something hits can damage.
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}
