// Stand-in for the host game: FejdStartup, the start menu (character and world choice).
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public void OnCharacterStart() { }
    public void OnWorldStart() { }
    public static FejdStartup instance;

    public void Awake() => instance = this;
    public void Start() { }
    public void Update() { }
    public void LoadMainScene() { }
    public bool ParseServerArguments() => true;
}
