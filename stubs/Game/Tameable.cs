// Stand-in for the host game: Tameable (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// In this taming stub, every query gives false or a default value and every action does nothing,
/// whereas the game reads the creature's synced state.
/// </summary>
public class Tameable : MonoBehaviour
{
    public ItemDrop m_saddleItem;
    public bool m_commandable;
    public Sadle m_saddle;
    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public float m_fedDuration = 30f;
    public EffectList m_petEffect = new EffectList();
    public bool m_dropSaddleOnDeath = true;
    public float m_unsummonDistance;
    public Skills.SkillType m_levelUpOwnerSkill;
    public float m_tamingSpeedMultiplierRange = 60f;
    public bool IsTamed() { return false; }
    public bool HaveSaddle() { return false; }
    public bool HaveRider() { return false; }
    public void DecreaseRemainingTime(float time) { }
    public void Tame() { }
    public void Awake() { }
    public bool Interact(Humanoid user, bool hold, bool alt) { return default; }
    public bool IsHungry() { return default; }
    public void Command(Humanoid user, bool message) { }
    public void SetName() { }
    public string GetHoverText() { return default; }
    public void OnConsumedItem(ItemDrop item) { }
    public bool UseItem() { return default; }
    public void Update() { }
    public void SetSaddle(bool enabled) { }
    public void TamingUpdate() { }
}
