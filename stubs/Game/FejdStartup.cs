// Stand-in for the host game: FejdStartup, the start menu (character and world choice).
using System.Collections.Generic;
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
    // The menu's lists: characters and worlds read from what was saved.
    private List<PlayerProfile> m_profiles;
    private List<World> m_worlds;
    private PlayerProfile m_selectedProfile;
    private World m_selectedWorld;
    private void SetSelectedProfile(string filename)
    {
        m_profiles ??= new List<PlayerProfile>(PlayerProfile.s_saved);
        m_selectedProfile = m_profiles.Find(p => p.GetFilename() == filename);
    }
    private void UpdateWorldList(bool centerSelection) => m_worlds = new List<World>(World.s_saved);
    private void SetSelectedWorld(int index, bool centerSelection) => m_selectedWorld = m_worlds[index];
}
