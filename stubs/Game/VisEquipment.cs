// Stand-in for the host game: VisEquipment (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public GameObject m_rightBackItemInstance;
    public GameObject m_leftBackItemInstance;
    public LODGroup m_lodGroup;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_utilityItemInstances;
    public void SetRightItemVisual(int itemHash, int variant) { }
    public void UpdateLodgroup() { }
    public Transform m_rightHand;
    public Transform m_leftHand;
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_helmet;
    public ZNetView m_nview;
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public GameObject m_beardItemInstance;
    public GameObject m_hairItemInstance;
    public List<GameObject> m_shoulderItemInstances;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;
    public int m_currentHairItemHash;
    public int m_currentBeardItemHash;
    public void SetRightItem(int hash, int quality) { }
    public void SetLeftItem(int hash, int variant, int quality) { }
    public void SetChestItem(int hash) { }
    public void SetLegItem(int hash) { }
    public void SetHelmetItem(int hash) { }
    public void SetShoulderItem(int hash, int variant, int quality) { }
    public void SetUtilityItem(int hash) { }
    public void SetTrinketItem(string name) { }
    public void SetLeftBackItem(int hash, int variant, int quality) { }
    public void SetRightBackItem(int hash, int quality) { }
    public void SetBeardItem(int hash) { }
    public void SetHairItem(int hash) { }
    public void SetModel(int index) { }
    public void SetSkinColor(Vector3 color) { }
    public void SetHairColor(Vector3 color) { }
    public void UpdateEquipmentVisuals() { }
    public bool SetRightHandEquipped() { return default; }
    public bool SetLeftHandEquipped() { return default; }
    /// <summary>
    /// Returns null and attaches nothing; the game instantiates the item's model at the joint and
    /// returns it.
    /// </summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false, int quality = 0) { return null; }
    /// <summary>
    /// Returns null rather than a list; the game returns the armor pieces it spawns.
    /// </summary>
    public List<GameObject> AttachArmor(int itemHash) { return default; }
}
