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
    public static bool HaveWorld(string name) => false;
    public void SaveWorldFWLData(System.DateTime now) { }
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
