// Stand-in for the host game: SapCollector, which draws sap from a root over time.
using UnityEngine;

public class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_spawnItem;
    public string m_name = "Sap collector";
    public int m_maxLevel = 10;
    public float m_secPerUnit = 10f;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void UpdateTick() { }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
