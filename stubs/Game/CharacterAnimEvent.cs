// Stand-in for the host game: CharacterAnimEvent (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Transform m_lookAt;
    public Animator m_animator;
    public Character m_character;
    public void Speed(float speedScale) { }
    public void Chain() { }
    public void CustomFixedUpdate() { }
}
