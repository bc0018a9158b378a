// Stand-in for the host game: Vagon, the cart pulled by a player or animal.
using UnityEngine;

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public Rigidbody[] m_bodies = new Rigidbody[0];
    public Transform m_attachPoint;
    public Vector3 m_attachOffset;
    public GameObject m_attachedObject;
    public Humanoid m_useRequester;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void Update() { }
    public void UpdateMass() { }
    public void SetMass(float mass) { }
    public bool IsAttached() => m_attachedObject != null;
    public bool IsAttached(Character character) => character != null && m_attachedObject == character.gameObject;
    public bool CanAttach(GameObject go) => true;
    /// <summary>
    /// Only records the object; no joint is made, so nothing pulls the cart, unlike the game.
    /// </summary>
    public void AttachTo(GameObject go) => m_attachedObject = go;
    public string GetHoverText() => "$tool_cart";
    public string GetHoverName() => "$tool_cart";
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
