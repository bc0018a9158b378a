// Stand-in for the host game: Player (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public bool SetSelectedPiece(Vector2Int p) { return false; }
    /// <summary>
    /// flashBar is ignored in this stub; the game also flashes the health bar when the maximum
    /// rises.
    /// </summary>
    public void SetMaxHealth(float health, bool flashBar) { SetMaxHealth(health); }
    // The game's check before a craft: at the station the recipe asks for, with the items it takes.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) { return RequiredCraftingStation(recipe, qualityLevel, true) && HaveRequirementItems(recipe, discover, qualityLevel, amount); }
    public bool m_toggleBlock;
    public float m_cashedInLiquidDepth;
    public bool m_godMode;
    public bool m_ghostMode;
    public int m_placeRayMask;
    public float m_runStaminaDrain = 10f;
    public bool m_teleporting;
    public void UpdateEyeRotation() { }
    public bool IsMaterialKnown(string name) { return m_knownMaterial.Contains(name); }
    public void RemoveUniqueKey(string name) { m_uniques.Remove(name); }
    public float GetEquipmentAttackStaminaModifier() { return 0f; }
    public float GetEquipmentRunStaminaModifier() { return 0f; }
    public void OnNearFire(Vector3 point) { }
    public float GetBlockTimerStart() { return 0f; }
    public void SetEitr(float eitr) { m_eitr = eitr; }
    public bool IsWet() { return false; }
    public Piece GetHoveringPiece() { return null; }
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public float m_nearFireTimer;
    public int m_interactMask;
    public float m_timeSinceSensed;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public int m_comfortLevel;
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public float GetDodgeStaminaUse() { return 0f; }
    public bool Interact(GameObject go, bool hold, bool alt) { return false; }
    public void QueueEquipAction(ItemDrop.ItemData item) { }
    public void UpdateAvailablePiecesList() { }
    public void UpdateKnownRecipesList() { }
    public List<AdrenalineEffect> m_adrenalineEffects = new List<AdrenalineEffect>();
    public static System.Reflection.FieldInfo[] s_equipmentModifierSourceFields = new System.Reflection.FieldInfo[0];
    public bool m_inDodge;
    public GameObject m_hovering;
    public EffectList m_perfectDodgeEffects = new EffectList();
    public EffectList m_removeEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_adrenalinePopEffects = new EffectList();
    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;
    public float m_slipperyControlRun;
    public float m_queuedSecondAttackTimer;
    public string m_attachAnimation = "";
    public string m_emoteState = "";
    public int m_removeRayMask;
    public float m_adrenalineDegenTimer;
    public AnimationCurve m_adrenalineDegenDelay = new AnimationCurve();
    public AnimationCurve m_adrenalineGainMultiplier = AnimationCurve.Constant(0f, 1f, 1f);
    public Ship GetControlledShip() { return null; }
    public bool InDebugFlyMode() { return false; }
    public void FaceLookDirection() { }
    public Vector3 GetMoveDir() { return m_moveDir; }
    /// <summary>
    /// SetMaxStamina and SetMaxEitr store nothing in this stub, and GetMaxStamina is fixed at 100
    /// while GetMaxEitr is 0; the game works these out from food and effects.
    /// </summary>
    public void SetMaxStamina(float stamina, bool flashBar) { }
    public void SetMaxEitr(float eitr, bool flashBar) { }
    public bool IsSleeping() { return false; }
    public void AddUniqueKeyValue(string key, string value) { m_customData[key] = value; }
    public bool TryGetUniqueKeyValue(string key, out string value) { return m_customData.TryGetValue(key, out value); }
    public void DropInvalidItems() { }
    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
        public VisEquipment GetVisEquipment() { return m_visEquipment; }
    public Character GetHoverCreature() { return null; }
    public float GetStaminaPercentage() { return m_stamina / GetMaxStamina(); }
    
    public class AdrenalineEffect
    {
    public float m_rate;
    public StatusEffect m_se;
    }
    public string m_hairItem = "";
    public string m_beardItem = "";
    public List<Food> m_foods = new List<Food>();
    public float m_slipperyControl;
    public bool m_crouchToggled;
    public float m_maxPlaceDistance = 5f;
    public float m_jumpForceForward;
    public ItemDrop.ItemData m_weaponLoaded;
    public float m_blockReload;
    public bool m_beenHitWhileDodging;
    public CharacterAnimEvent m_animEvent;
    public float m_timeSinceLastAttack;
    public float m_lastCombatTimer;
    public float m_jumpStaminaUsage = 10f;
    public float m_jumpForce = 10f;
        public float m_grappling;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
        public void SetIntro(bool intro) { }
    public bool InWater() { return false; }
    public float GetEquipmentJumpStaminaModifier() { return 0f; }
    public float GetEquipmentBlockStaminaModifier() { return 0f; }
    public void ForceJump(Vector3 vel, bool effects = true) { }
    public override Ship GetStandingOnShip() { return null; }
    public bool IsAttachedToShip() { return false; }
    public IDoodadController GetDoodadController() { return null; }
    public override void ShowPickupMessage(ItemDrop.ItemData item, int amount) { }
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) => base.Message(type, msg, amount, icon, priority);
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false) => item != null;
    private Piece m_stand_selectedPiece;
    public Piece GetSelectedPiece() { return m_stand_selectedPiece; }
    public void SetPlacementGhostValid(bool valid) { }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static bool m_enableAutoPickup = true;
    public static readonly List<string> m_addUniqueKeyQueue = new List<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public float m_stamina = 100f;
    public float m_eitr;
    public float m_adrenaline;
    public float m_staminaRegenTimer;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegenTimer;
    public float m_foodRegenTimer;
    public float m_guardianPowerCooldown;
    public float m_queuedAttackTimer;
    public float m_blockStaminaDrain = 10f;
    public float m_nonBlockDamageAdrenaline;
    public float m_lookPitch;
        public Vector3 m_lookDir;
        public Vector3 m_currentVel;
    public Vector3 m_lastGroundPoint;
    public float m_lastGroundTouch;
    public bool m_groundContact;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public bool m_noPlacementCost;
    public bool m_isLoading;
    public bool m_dodgeInvincible;
    public bool m_dodgeInvincibleCached;
        public Animator m_animator;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public EnvSetup m_currentBiomeData;
    public Skills m_skills;
    private bool m_stand_godMode;
    public static List<Player> GetAllPlayers() { return s_players; }
    /// <summary>
    /// GetClosestPlayer always returns null and IsPlayerInRange always returns false in this stub;
    /// the game searches all players by distance.
    /// </summary>
    public static Player GetClosestPlayer(Vector3 point, float maxRange) { return null; }
    public static Player GetPlayer(long playerID) { foreach (Player p in s_players) if (p.GetPlayerID() == playerID) return p; return null; }
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) { foreach (Player p in s_players) if (p != null && Vector3.Distance(p.transform.position, point) < range) players.Add(p); }
    public override bool IsPlayer() { return true; }
    public static bool IsPlayerInRange(Vector3 point, float range) { return false; }
    /// <summary>
    /// Only the local player gets an ID here, taken from the game's profile, and every other player
    /// gets 0; the game reads each player's ID from its network object.
    /// </summary>
    public long GetPlayerID() { return this == m_localPlayer && Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L; }
    public string GetPlayerName() { return ""; }
    public int GetPlayerModel() { return 0; }
    public void SetPlayerModel(int index) { }
    public float GetStamina() { return m_stamina; }
    public float GetEitr() { return m_eitr; }
    public float GetAdrenaline() { return m_adrenaline; }
    public float GetEitrPercentage() { return 0f; }
        /// <summary>
        /// Comfort is always 0 in this stub, and m_comfortLevel is not read; the game returns
        /// m_comfortLevel.
        /// </summary>
        public int GetComfortLevel() { return 0; }
    public Heightmap.Biome GetCurrentBiome() { return default; }
    public CraftingStation m_currentStation;
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    // Whether the player stands at the station (and level) the recipe asks for.
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation need = recipe?.GetRequiredStation(qualityLevel);
        // Without a required station, the game still refuses when the player stands at a station
        // that hides basic recipes; this stub always passes.
        if (need == null) return true;
        return m_currentStation != null && m_currentStation.m_name == need.m_name
            && (!checkLevel || m_currentStation.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel));
    }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    /// <summary>
    /// Returns a new empty list every call, not m_foods as the game does, so callers never see
    /// foods eaten.
    /// </summary>
    public List<Food> GetFoods() { return new List<Food>(); }
    public void ClearFood() { }
        public override Vector3 GetLookDir() { return m_lookDir; }
        public override void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public override float GetEquipmentMovementModifier() { return 0f; }
    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown) { se = null; cooldown = 0f; }
    public string GetGuardianPowerName() { return ""; }
    public void SetGuardianPower(string name) { }
    public bool StartGuardianPower() { return false; }
    /// <summary>
    /// This stub writes a private flag and leaves m_godMode as it is, and SetGhostMode stores
    /// nothing, so InGhostMode stays false; the game sets m_godMode and m_ghostMode.
    /// </summary>
    public void SetGodMode(bool godMode) { m_stand_godMode = godMode; }
    public void SetGhostMode(bool ghostmode) { }
    public void SetCrownMode(bool crownMode) { }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public bool InPlaceMode() { return m_buildPieces != null; }
    public bool InBed() { return false; }
    public bool InIntro() { return false; }
    public override bool InCutscene() { return false; }
    public bool IsSitting() { return false; }
    public bool IsCrouching() { return false; }
    public bool IsRiding() { return false; }
    public bool IsKnockedBack() { return false; }
    public override bool IsEncumbered() { return false; }
            public bool TakeInput() { return true; }
    public void AttachStop() { }
    public int GetActionQueueCount() { return m_actionQueue.Count; }
    public bool IsEquipActionQueued(ItemDrop.ItemData item) { return false; }
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
    public void UseEquipedItem(bool attack) { }
    public void AddKnownItem(ItemDrop.ItemData item) { }
    public void AddKnownRecipe(Recipe recipe) { }
    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }
    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }
    /// <summary>
    /// This stub never reports a tutorial as seen and stores nothing; the game checks and adds to
    /// m_shownTutorials.
    /// </summary>
    public bool HaveSeenTutorial(string name) { return false; }
    public void SetSeenTutorial(string name) { }
    public void ShowTutorial(string name, bool force = false) { }
    // Whether the pack holds every item of the recipe for this many crafts.
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement r in piece.m_resources)
            if (r?.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(qualityLevel) * amount) return false;
        return true;
    }
    public bool SetSelectedPiece(Piece p) { m_stand_selectedPiece = p; return p != null; }
    public void SetVisible(bool visible, bool force = false) { }
    public bool StartEmote(string emote, bool oneshot = true) { return false; }
    public void StopEmote() { }
    public override float GetMaxEitr() { return 0f; }
    public override float GetMaxStamina() { return 100f; }
    /// <summary>
    /// Unlike the game, none of these stamina and eitr changes are clamped here, so values can go
    /// below 0 or above the maximum.
    /// </summary>
    public override void AddEitr(float v) { m_eitr += v; }
    public override void AddStamina(float v) { m_stamina += v; }
    public override void UseEitr(float v) { m_eitr -= v; }
    public override bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }
    public override bool HaveEitr(float amount = 0f) { return m_eitr >= amount; }
    public override Skills GetSkills() { if (m_skills == null) m_skills = new Skills(); return m_skills; }
    public void Update() { }
    public void OnSpawned() { }
    public override void AddAdrenaline(float v) { m_adrenaline += v; }
    public override float GetJogSpeedFactor() { return default; }
    public override float GetRunSpeedFactor() { return default; }
    public void FixedUpdate() { }
    public void UpdateDodge() { }
    public float GetEquipmentEitrRegenModifier() { return default; }
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = true, bool replacing = false) { }
    // The game takes each requirement's amount from the pack.
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
        {
            int n = r?.m_resItem != null ? r.GetAmount(qualityLevel) * multiplier : 0;
            if (n > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, n, itemQuality);
        }
    }
    public override void OnDeath() { }
    public override void Awake() { base.Awake(); s_players.Add(this); }
    public void SetControls(Vector3 movedir, bool jump, bool crouch, bool run, bool autoRun, bool dodge, bool block, bool blockHold, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold) { }
    // The game places a piece it has the requirements for and takes them from the pack.
    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        PlacePiece(piece, m_placementGhost != null ? m_placementGhost.transform.position : transform.position, Quaternion.identity);
        ConsumeResources(piece.m_resources, 0);
        return true;
    }
    public bool RemovePiece() { return default; }
    public void UpdatePlacementGhost() { }
    public override float GetBodyArmor() { return default; }
    public void SetCrouch(bool crouch) { }
    public void UpdateCrouch() { }
    // The game's placing step: in place mode, Attack places the selected piece.
    public void UpdatePlacement() { if (InPlaceMode() && GetSelectedPiece() != null && ZInput.GetButtonDown("Attack")) TryPlacePiece(GetSelectedPiece()); }
    public void Load() { }
    public bool InMinorActionSlowdown() { return default; }
    public void UpdateEnvStatusEffects() { }
    // The game's food regeneration: every ten seconds the foods eaten heal their regen.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f && !forceUpdate) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (Food f in m_foods) regen += f.m_item?.m_shared?.m_foodRegen ?? 0f;
        if (regen > 0f) Heal(regen, true);
    }
    public float GetBuildStamina() { return default; }
    public bool ConsumeItem(ItemDrop.ItemData item) { return default; }
    public float GetRandomSkillFactor(Skills.SkillType skill) { return default; }
    public void AutoPickup() { }
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr) { hp = 0f; stamina = 0f; eitr = 0f; }
    public bool EatFood(ItemDrop.ItemData item) { return default; }
    public bool InShelter() { return default; }
    public void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public void DamageArmorDurability(HitData hit) { }
    public void PlayerAttackInput() { }
    public bool InGhostMode() { return default; }
    /// <summary>
    /// Always false in this stub, where the game checks build station and resources for the given
    /// mode.
    /// </summary>
    public bool HaveRequirements(Piece piece, Player.RequirementMode mode) { return default; }
    public void Save() { }
    public void RPC_HitWhileDodging() { }
    public bool CheckCanRemovePiece(Piece piece) { return default; }
    public override void UseStamina(float v) { m_stamina -= v; }
    public void CreateTombStone() { }
    public void Repair(ItemDrop.ItemData toolItem, Piece p1) { }
    public void UpdateTeleport() { }
    /// <summary>
    /// Carry weight is 0 and IsEncumbered is always false in this stub; in the game the limit
    /// starts from m_maxCarryWeight plus effects.
    /// </summary>
    public float GetMaxCarryWeight() { return default; }
    public void SetupPlacementGhost() { }
    public void OnJump() { }
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) { return default; }
    public void UpdateGuardianPower(float dt) { }
    public void QueueReloadAction() { }
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) { }
    public bool CheckRun() { return default; }
    public void ClearActionQueue() { }
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon) { }
    public void LateUpdate() { }
    public void ResetLoadedWeapon() { }
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon) { }
    public bool HaveQueuedChain() { return default; }
    public float GetEquipmentModifier(int index) { return default; }
    public float GetMaxAdrenaline() { return default; }
    public void Dodge(Vector3 dodgeDir) { }
    public bool ToggleEquipped(ItemDrop.ItemData item) { return default; }
    public float GetPlaceDurability(ItemDrop.ItemData tool) { return default; }
    public void UpdateStats(float dt) { }
    public void UpdateActionQueue() { }
    public bool CanEat(ItemDrop.ItemData item, bool showMessages) { return default; }
    public bool ActivateGuardianPower() { return default; }
    public void SetLocalPlayer() { m_localPlayer = this; }
    public void SetInventorySize(int rows) { }
    public void EquipInventoryItems() { }
    public void OnInventoryChanged() { }
    public void UseHotbarItem(int index) { }
    public void SetMouseLook(Vector2 mouseLook) { }
    public void FindHoverObject(GameObject hover) { }
    public bool InCrownMode() { return default; }
    public void UpdateBiome() { }
    public void GetAvailableRecipes(ref List<Recipe> available) { }

    public enum RequirementMode { CanBuild, IsKnown }
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, PrivateZone, NotInDungeon }

    public class Food
    {
        public string m_name = "";
        public float m_time;
        public ItemDrop.ItemData m_item;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public class MinorActionData
    {
        public ItemDrop.ItemData m_ammo;
        public string m_progressText = "";
        public string m_animation = "";
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
        public float m_staminaDrain;
        public float m_eitrDrain;
        public enum ActionType { Equip, Reload }
    }
}
