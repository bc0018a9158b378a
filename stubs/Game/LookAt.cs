// Stand-in for the host game: LookAt, which turns a character's head and eyes toward a point.
using UnityEngine;

public class LookAt : MonoBehaviour
{
    public float m_bodyWeight = 0.1f;
    public float m_headWeight = 1f;
    public float m_eyesWeight;
    public float m_smoothTime = 0.3f;
    private Vector3 m_target;

    public void SetLoockAtTarget(Vector3 target) => m_target = target;
    public void ResetTarget() => m_target = Vector3.zero;
}
