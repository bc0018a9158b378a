// Stand-in for the host game: ShieldGenerator, a dome that stops projectiles.
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    private static ShieldDomeImageEffect m_shieldDomeEffect;

    public static void CheckProjectile(Projectile projectile) { }
}
