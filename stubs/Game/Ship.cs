// Stand-in for the host game: Ship, a boat with its crew, sail and wind.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In this boat stub, nothing sets the local ship, so GetLocalShip gives null. The wind angle is
/// always 0 and the crew check always false, whereas the game computes both.
/// </summary>
public class Ship : MonoBehaviour
{
    public float m_stearForce = 0.5f;
    public float m_sailForceFactor = 0.1f;
    public float m_rudderSpeed = 0.5f;
    public static readonly List<Ship> Instances = new List<Ship>();
    private static Ship s_currentShip;

    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    public Rigidbody m_body;
    public List<Player> m_players = new List<Player>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        Instances.Add(this);
    }

    public void OnDestroy() => Instances.Remove(this);
    public void CustomFixedUpdate(float fixedDeltaTime) { }
    public static Ship GetLocalShip() => s_currentShip;
    public float GetWindAngle() => 0f;
    public bool IsPlayerInBoat(long playerID) => false;
}
