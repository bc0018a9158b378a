// Stand-in for the host game: Plant, a sapling or crop that grows into its grown prefab.
using System;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }

    public static Collider[] s_colliders = new Collider[30];

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public Heightmap.Biome m_biome;
    public Status m_status;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public Status GetStatus() => m_status;
    public float GetGrowTime() => m_growTime;
    public double TimeSincePlanted() => 0.0;
    public void UpdateHealth(double timeSincePlanted) { }
    /// <summary>
    /// In this stub a plant never grows: Grow returns null and TimeSincePlanted is always 0,
    /// whereas the game swaps the plant for a grown prefab.
    /// </summary>
    public GameObject Grow() => null;
    public void Destroy() { }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}
