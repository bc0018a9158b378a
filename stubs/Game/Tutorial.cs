// Stand-in for the host game: Tutorial, the raven's hint texts.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Tutorial : MonoBehaviour
{
    [Serializable]
    public class TutorialText
    {
        public string m_name = "";
        public string m_globalKeyTrigger = "";
        public string m_tutorialTrigger = "";
        public string m_topic = "";
        public string m_label = "";
        public bool m_isMunin;
        public string m_text = "";
    }

    public static Tutorial instance;
    public List<TutorialText> m_texts = new List<TutorialText>();
    public GameObject m_ravenPrefab;

    public void Awake() => instance = this;
}
