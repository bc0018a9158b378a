// Stand-in for the host game: IDestructible (what a hit can damage).
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}
