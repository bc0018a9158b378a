// Stand-in for the host game: Raven, the tutorial raven (Hugin) and the hints it brings.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Raven : MonoBehaviour
{
    public bool m_isMunin;
    [Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public bool m_isTutorial;
        public Vector3 m_pos;
    }

    public static List<RavenText> m_tempTexts = new List<RavenText>();

    public GameObject m_visual;
    public GameObject m_exclamation;

    /// <summary>
    /// Each call here appends a new entry, even when an entry with the same key is already listed.
    /// </summary>
    public static void AddTempText(string key, string topic, string text, Vector3 pos, bool munin) =>
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_pos = pos, m_munin = munin });
}
