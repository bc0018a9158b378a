// Stand-in for the host game: World, a saved world's name, seed and id.
using System.Collections.Generic;

public class World
{
    public string m_name = "World";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public bool m_needsDB;
    public FileHelpers.FileSource m_fileSource;
    // Saved worlds are kept in memory for the process: the menu's list reads them back.
    internal static readonly List<World> s_saved = new List<World>();
    public static bool HaveWorld(string name) => s_saved.Exists(w => w.m_name == name);
    public void SaveWorldFWLData(System.DateTime now) { if (!HaveWorld(m_name)) s_saved.Add(this); }
    public List<string> m_startingGlobalKeys = new List<string>();

    public World() { }

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_seed = seed.GetStableHashCode();
        m_uid = name.GetStableHashCode();
    }
}
