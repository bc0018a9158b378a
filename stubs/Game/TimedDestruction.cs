// Stand-in for the host game: TimedDestruction, which removes its object after a time.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public bool m_forceTakeOwnershipAndDestroy;

    public void Trigger() { }
    public void Trigger(float timeout) => m_timeout = timeout;
}
