// Stand-in for the host game: RandomEvent, a raid and its spawns.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public float m_eventRange = 96f;
    public bool m_nearBaseOnly = true;
    public Vector3 m_pos;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}
