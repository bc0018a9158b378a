// Stand-in for the host game: MonsterAI (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// MakeTame and SetFollowTarget do nothing in this stub, and GetFollowTarget always gives null; in
/// the game, MakeTame tames the creature and the follow target is kept and returned.
/// </summary>
public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public ItemDrop m_consumeTarget;
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchTimer;
    public Action<ItemDrop> m_onConsumedItem;
    public Tameable m_tamable;
    public bool m_alerted;
    public float m_jumpInterval;
    public float m_jumpTimer;
    public float m_timeSinceAttacking;
    public bool m_circulateWhileChargingFlying;
    public float m_randomCircleInterval = 2f;
    public void SetTarget(Character attacker) { m_targetCreature = attacker; }
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_enableHuntPlayer;
    public float m_updateTargetTimer;
    public float m_hearRange = 9999f;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetInterval;
    public bool m_avoidLand;
    public bool m_fleeIfNotAlerted;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_lastFlee;
    public bool m_patrol;
    public Vector3 m_lastKnownTargetPos;
    public bool m_beenAtLastPos;
    public bool m_circulateWhileCharging;
    public bool m_sleeping;
    public Vector3 m_lastFindPathTarget;
    public float m_lastFindPathTime;
    public void ResetPatrolPoint() { }
    public void MakeTame() { }
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_despawnInDay;
    public bool m_attackPlayerObjects = true;
    public float m_alertRange = 9999f;
    public float m_minAttackInterval;
    public bool m_huntPlayer;
    public float m_timeSinceSensedTargetCreature;
    public float m_fleeIfLowHealth;
    public GameObject GetFollowTarget() { return null; }
    public void SetFollowTarget(GameObject go) { }
                public void SetEventCreature(bool despawn) { }
    /// <summary>
    /// UpdateAI runs no AI in this stub and returns false.
    /// </summary>
    public override bool UpdateAI(float dt) { return default; }
    public void UpdateTarget(bool canHearTarget, bool canSeeTarget) { }
}
