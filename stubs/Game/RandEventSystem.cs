// Stand-in for the host game: RandEventSystem, which starts and runs raids.
using System.Collections.Generic;
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public RandomEvent m_forcedEvent;
    public RandomEvent m_activeEvent;

    public void Awake() => instance = this;
    /// <summary>
    /// Empty in this stub, so no raid is ever timed, started or ended on its own, unlike the game,
    /// which runs events here.
    /// </summary>
    public void FixedUpdate() { }
    public void UpdateRandomEvent(float dt) { }
    public RandomEvent GetActiveEvent() => m_activeEvent;
    public RandomEvent GetBossEvent() => null;
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = m_events.Find(e => e.m_name == name);
        if (ev == null) return;
        m_randomEvent = ev.Clone();
        m_randomEvent.m_pos = pos;
        m_activeEvent = m_randomEvent;
    }
    public void ResetRandomEvent() => m_randomEvent = m_activeEvent = null;
}
