// Stand-in for the host game: CameraEffects, the camera's post-processing switches.
using UnityEngine;

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    public void Awake() => instance = this;
    public void ApplySettings() { }
    public void SetMotionBlur(bool enabled) { }
    public void SetDof(bool enabled) { }
}
