// Stand-in for the host game: GuidePoint, a spot where the raven waits with a hint.
using UnityEngine;

public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
    public Raven.RavenText m_text = new Raven.RavenText();
}
