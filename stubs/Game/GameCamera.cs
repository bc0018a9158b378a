// Stand-in for the host game: GameCamera, the third-person camera.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;

    public void Awake() => instance = this;
    public void LateUpdate() { }
    public void UpdateMouseCapture() { }
    /// <summary>
    /// Own transform here; the game computes the orbit around the player.
    /// </summary>
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        pos = transform.position;
        rot = transform.rotation;
    }
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }
}
