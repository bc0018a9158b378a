// Stand-in for the host game: Beacon, a thing the wishbone finds.
using System.Collections.Generic;
using UnityEngine;

public class Beacon : MonoBehaviour
{
    public static List<Beacon> m_instances = new List<Beacon>();
    public float m_range = 20f;

    public void Awake() => m_instances.Add(this);
    public void OnDestroy() => m_instances.Remove(this);
}
