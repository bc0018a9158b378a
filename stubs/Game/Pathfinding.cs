// Stand-in for the host game: Pathfinding, the navigation mesh (here every point is valid and every path straight).
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim }

    public static Pathfinding instance;
    public LayerMask m_hiddenLayerMask;
    public float m_updateInterval = 0.1f;

    public void Awake() => instance = this;

    /// <summary>
    /// In this stub the path is only the two end points and always succeeds; the game returns the
    /// navmesh corners between them, or false when it finds no path.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;

    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        return true;
    }
}
