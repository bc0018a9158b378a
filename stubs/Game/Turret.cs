// Stand-in for the host game: Turret (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour
{
    public GameObject m_turretBody;
    public GameObject m_turretBodyArmed;
    public GameObject m_turretNeck;
    public List<TrophyTarget> m_configTargets = new List<TrophyTarget>();
    public int m_maxConfigTargets = 1;
    public CircleProjector m_marker;
    public float m_aimDiffToTarget;
    public float m_turnRate = 45f;
    public float m_shootWhenAimDiff = 0.9f;
    public string m_name = "";
    public EffectList m_shootEffect = new EffectList();
    public Quaternion m_lastRotation = Quaternion.identity;
    public Quaternion m_baseBodyRotation = Quaternion.identity;
    public Quaternion m_baseNeckRotation = Quaternion.identity;
    public bool m_targetTamedConfig;
    public bool m_returnAmmoOnDestroy = true;
    public int m_maxAmmo;
    public float m_hitNoise = 10f;
    public float m_lookAcceleration = 1.2f;
    public float m_lookDeacceleration = 0.05f;
    public float m_lookMinDegreesDelta = 0.005f;
    public float m_updateTargetTimer;
    public float m_horizontalAngle = 50f;
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public bool m_targetEnemies = true;
    public List<Character> m_targetCharacters = new List<Character>();
    public float m_viewDistance = 10f;
    public GameObject m_eye;
    public ZNetView m_nview;
    public Character m_target;
    /// <summary>
    /// Every query gives its default (no ammo, null ammo item) and the update and shoot steps are
    /// empty, so this turret never aims or fires, unlike the game's.
    /// </summary>
    public string GetHoverText() { return default; }
    public bool HasAmmo() { return default; }
    public bool IsCoolingDown() { return default; }
    public ItemDrop.ItemData GetAmmoItem() { return default; }
    public string GetAmmoType() { return default; }
    public void UpdateAttack() { }
    public void UpdateTurretRotation() { }
    public void UpdateTarget() { }
    public void ShootProjectile() { }
    public bool Interact(Humanoid character, bool hold, bool alt) { return default; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return default; }

    public class TrophyTarget
    {
    }
}
