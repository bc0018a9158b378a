// Stand-in for the host game: CraftingStation, a workbench, forge or other station and its range.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every station here reports level 1, is always usable whatever the roof or fire, and
/// GetCraftingStation always returns null. The game counts extensions, checks those conditions and
/// finds the nearby station.
/// </summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public bool m_canRepair = true;
    public EffectList m_craftItemDoneFailEffects = new EffectList();
    public Skills.SkillType m_craftingSkill;
    public float m_discoverRange = 4f;
    public int m_useAnimation;
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoveryRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public bool m_hasCraftTab = true;
    public bool m_upgrader;
    public GameObject m_areaMarker;
    public CircleProjector m_areaMarkerCircle;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();

    public void Start() { if (!m_allStations.Contains(this)) m_allStations.Add(this); }
    public void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange()) return station;
        return null;
    }

    public static CraftingStation GetCraftingStation(Vector3 point) => null;

    public float GetStationBuildRange() => m_rangeBuild;
    public int GetLevel(bool checkExtensions = true) => 1;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public bool CheckUsable(Player player, bool showMessage) => true;
    public void ShowAreaMarker() { }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
