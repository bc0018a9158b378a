// Stand-in for the host game: SimulationDistance (how many zones around a point count as near).

public struct SimulationDistance
{
    public int m_nearArea;
    public int m_distantArea;
    public bool m_includeBorders;

    public SimulationDistance(int nearArea, int distantArea, bool includeBorders = false)
    {
        m_nearArea = nearArea;
        m_distantArea = distantArea;
        m_includeBorders = includeBorders;
    }
}
