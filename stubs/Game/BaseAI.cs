// Stand-in for the host game: BaseAI (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every query in this stub returns false, null or zero and every action does nothing, so no
/// creature here ever senses, targets, patrols or moves. The game's BaseAI does all of these, and
/// it decides IsEnemy from the two characters' factions instead of always answering false.
/// </summary>
public class BaseAI : MonoBehaviour
{
    public void SetPatrolPoint(Vector3 point) { }
    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target, bool passiveAggresive, bool isCharacter) { return false; }
    public bool CanSenseTarget(Character target) { return false; }
    public bool IsSleeping() { return false; }
    public void SetHuntPlayer(bool hunt) { }
    public bool AvoidFire(float dt, Character moveToTarget, bool superAfraid) { return false; }
    public ItemDrop FindClosestConsumableItem(float maxRange) { return null; }
    public Character FindEnemy() { return null; }
    public bool GetPatrolPoint(out Vector3 point) { point = Vector3.zero; return false; }
    public void IdleMovement(float dt) { }
    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false) { return false; }
    public void UpdateTakeoffLanding(float dt) { }
    public float m_randomMoveUpdateTimer;
    public Vector3 m_randomMoveTarget;
    public bool Flee(float dt, Vector3 from) { return false; }
    public virtual bool UpdateAI(float dt) { return false; }
    public bool IsEnemy(Character other) { return IsEnemy(m_character, other); }
    public float m_chanceToTakeoff = 1f;
    public float m_chanceToLand = 1f;
    public bool CanSeeTarget(Character target) { return false; }
    public System.TimeSpan GetTimeSinceSpawned() { return System.TimeSpan.Zero; }
    public virtual void Alert() { }
    public Character m_character;
    public ZNetView m_nview;
    public float m_viewRange = 50f;
    public float m_randomMoveRange = 20f;
    public bool m_randomFly;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public Pathfinding.AgentType m_pathAgentType;
    public float m_timeSinceHurt = 99999f;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public bool IsAlerted() { return false; }
    public void SetAlerted(bool alert) { }
    public Character GetTargetCreature() { return null; }
    public void SetPatrolPoint() { }
    public void LookAt(Vector3 point) { }
    public bool IsAggravatable() { return false; }
    public bool HavePath(Vector3 target) { return false; }
    public void StopMoving() { }
    public void UpdateRegeneration(float dt) { }
    public static bool IsEnemy(Character a, Character b) { return default; }
    public void Follow(GameObject go, float dt) { }
    public static Character FindClosestCreature(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle, bool alerted, bool mistVision, bool passiveAggresive, bool includePlayers = true, bool includeTamed = true, bool includeEnemies = true, List<Character> onlyTargets = null) { return null; }
    public bool MoveTo(float dt, Vector3 point, float dist, bool run) { return false; }
    public void MoveTowards(Vector3 dir, bool run) { }
    public void RandomMovement() { }
}
