// Stand-in for the host game: Sadle (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In this saddle stub, GetTameable always gives null, whereas the game returns the saddled
/// creature's Tameable.
/// </summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public bool UpdateRiding(float dt) { return false; }
    public Transform m_attachPoint;
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;
    public ZNetView m_nview;
    public Tameable GetTameable() { return null; }
    public bool Interact(Humanoid character, bool repeat, bool alt) { return false; }
    public void RPC_RequestRespons(bool granted) { }
}
