/*
 * Classifies the item behind a blow into a weapon kind, a set of grip and stat groups, and a
 * melee, ranged or spell category, and then sums the stat bonuses that apply to that profile. The
 * item comes from For(Attack), Creation or BlowItem, which pick the current attack's weapon or the
 * held weapon. For then applies, in order, a custom kind definition, a custom-data kind tag,
 * prefab registrations and finally the item's own type, skill and animation. The static
 * registration sets and two caches are shared by all callers. Caches are cleared on every
 * registration and whenever ObjectDB wakes. Two thread-static overrides let the local player's
 * reads answer a chosen item or a whole chosen profile.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  /// <summary>Sorts the item a character fights with into a weapon kind, its grip and stat groups and its combat category,
  /// and reads the stat bonuses that apply to that profile.</summary>
  public static partial class WeaponAffixes {
    /// <summary>
    /// Prefab names pinned to a kind by Register; a later registration of the same name replaces
    /// the earlier one.
    /// </summary>
    static readonly Dictionary<string, WeaponKind> registered = new Dictionary<string, WeaponKind>(StringComparer.Ordinal);
    /// <summary>
    /// Prefab names excluded by RegisterNotWeapon; an exclusion wins over a kind registration of
    /// the same name.
    /// </summary>
    static readonly HashSet<string> notWeapons = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Cache from a prefab's Unity instance ID to its mark: -1 for an excluded prefab, the
    /// registered kind's integer value, or 0 when neither set names it.
    /// </summary>
    static readonly Dictionary<int, int> byPrefab = new Dictionary<int, int>();
    /// <summary>
    /// When true, PrefabMark and ParsedKind neither read nor write their caches and recompute every
    /// call.
    /// </summary>
    internal static bool NoCache;
    /// <summary>
    /// Custom-data key whose value is parsed case-sensitively as a WeaponKind name and, when it
    /// parses to a real kind, overrides the kind worked out from the item.
    /// </summary>
    public const string KindKey = "PathOfSelnotix.WeaponKind";

    /// <summary>Pin a kind onto a prefab name.</summary>
    public static void Register(string prefab, WeaponKind kind) {
      // Rejects a null or empty name and WeaponKind.None, so a registration always names a real
      // kind.
      if (string.IsNullOrEmpty(prefab) || kind == WeaponKind.None) throw new ArgumentException("Explicit prefab and weapon kind required");
      registered[prefab] = kind;
      // Cached marks may now be stale for this name, so the whole prefab cache is dropped and
      // rebuilt lazily.
      byPrefab.Clear();
    }
    public static void RegisterNotWeapon(string prefab) {
      if (string.IsNullOrEmpty(prefab)) throw new ArgumentException("Explicit prefab required");
      notWeapons.Add(prefab);
      // Same reason as in Register: a prefab cached as a weapon would otherwise keep its old mark.
      byPrefab.Clear();
    }
    /// <summary>
    /// Drops both caches; it runs after ObjectDB.Awake through the patch at the end of this class,
    /// so instance IDs cached from earlier prefab objects are never reused.
    /// </summary>
    internal static void ForgetCache() { byPrefab.Clear(); parsedKinds.Clear(); }
    static int PrefabMark(GameObject prefab) {
      // Keyed by instance ID rather than name so a cache hit costs no string lookup; the name is
      // read only on a miss.
      int instance = prefab.GetInstanceID();
      if (!NoCache && byPrefab.TryGetValue(instance, out int cached)) return cached;
      string name = prefab.name;
      // Exclusion is checked first, so a name in both sets yields -1 and For returns an empty
      // profile.
      int mark = notWeapons.Contains(name) ? -1 : registered.TryGetValue(name, out WeaponKind k) ? (int)k : 0;
      // Unregistered prefabs are cached too, as 0, so repeated misses also avoid the name lookups.
      if (!NoCache) byPrefab[instance] = mark;
      return mark;
    }
    /// <summary>A tagged kind is a string standing in for an enum; parsed results are cached.</summary>
    static readonly Dictionary<string, WeaponKind> parsedKinds = new Dictionary<string, WeaponKind>(StringComparer.Ordinal);
    static WeaponKind ParsedKind(string mark) {
      // A missing tag value is treated as no kind rather than parsed.
      if (mark == null) return WeaponKind.None;
      if (!NoCache && parsedKinds.TryGetValue(mark, out WeaponKind kind)) return kind;
      // A value that fails to parse becomes None and is cached as None, so a bad tag is parsed
      // only once.
      if (!Enum.TryParse(mark, false, out kind)) kind = WeaponKind.None;
      if (!NoCache) {
        // Bounds the cache: once it holds more than 256 distinct tag strings it is emptied and
        // refilled from scratch.
        if (parsedKinds.Count > 256) parsedKinds.Clear();
        parsedKinds[mark] = kind;
      }
      return kind;
    }
    public static bool IsNotWeapon(string prefab) => prefab != null && notWeapons.Contains(prefab);
    /// <summary>The kind a weapon prefab was explicitly registered as, if any.</summary>
    public static WeaponKind RegisteredKind(string prefab) => prefab != null && registered.TryGetValue(prefab, out WeaponKind kind) ? kind : WeaponKind.None;
    /// <summary>An item type that is held and swung: one- and two-handed weapons, bows, torches, tools and atgeirs.</summary>
    public static bool Wieldable(ItemDrop.ItemData.ItemType t) => t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Attach_Atgeir;

    /// <summary>
    /// Maps only combat and gathering skills; any other skill yields None, which callers treat as
    /// not a weapon skill.
    /// </summary>
    public static WeaponKind KindForSkill(Skills.SkillType skill) {
      switch (skill) {
        case Skills.SkillType.Swords: return WeaponKind.Swords;
        case Skills.SkillType.Knives: return WeaponKind.Knives;
        case Skills.SkillType.Clubs: return WeaponKind.Clubs;
        case Skills.SkillType.Polearms: return WeaponKind.Polearms;
        case Skills.SkillType.Spears: return WeaponKind.Spears;
        case Skills.SkillType.Axes: return WeaponKind.Axes;
        case Skills.SkillType.Unarmed: return WeaponKind.Unarmed;
        case Skills.SkillType.Bows: return WeaponKind.Bows;
        case Skills.SkillType.Crossbows: return WeaponKind.Crossbows;
        case Skills.SkillType.ElementalMagic: return WeaponKind.ElementalMagic;
        case Skills.SkillType.BloodMagic: return WeaponKind.BloodMagic;
        case Skills.SkillType.Pickaxes: return WeaponKind.Pickaxes;
        default: return WeaponKind.None;
      }
    }

    /// <summary>
    /// Requires shared data, so an item without it is never a torch.
    /// </summary>
    public static bool IsTorch(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
    /// <summary>
    /// False when there is no current progress or stat set, so torches stay torches by default.
    /// </summary>
    public static bool TorchIsClub => Progress.Current?.Stats?.Has(Stat.TorchAsClub) == true;
    /// <summary>The skill this item fights and levels: a torch counts as a club only when the tree allows it.</summary>
    public static Skills.SkillType TreeSkill(ItemDrop.ItemData item) => item?.m_shared == null ? Skills.SkillType.None : IsTorch(item) ? TorchIsClub ? Skills.SkillType.Clubs : Skills.SkillType.None : item.m_shared.m_skillType;
    /// <summary>The skill the actor's current blow is made with, falling back to the given skill.</summary>
    public static Skills.SkillType TreeSkill(Character actor, Skills.SkillType skill) {
      // While a profile override is active for the local player, the held item is ignored and the
      // caller's skill passes through unchanged.
      if (ProfileOverride.HasValue && actor != null && actor == Player.m_localPlayer) return skill;
      ItemDrop.ItemData blow = BlowItem(actor);
      // With no blow item or no shared data, the caller's skill stands.
      if (blow?.m_shared == null) return skill;
      // A torch never falls back to the caller's skill: it is Clubs with TorchAsClub and otherwise
      // None.
      if (IsTorch(blow)) return TorchIsClub ? Skills.SkillType.Clubs : Skills.SkillType.None;
      // The item's skill is used only when it maps to a weapon kind; for example, a tool whose
      // skill maps to None leaves the caller's skill in place.
      return KindForSkill(blow.m_shared.m_skillType) == WeaponKind.None ? skill : blow.m_shared.m_skillType;
    }
    /// <summary>
    /// A fist weapon is an Unarmed-skill item of the two-handed type, telling it apart from the
    /// bare-hand item that shares the skill.
    /// </summary>
    public static bool IsFistWeapon(ItemDrop.ItemData it) => it?.m_shared != null && it.m_shared.m_skillType == Skills.SkillType.Unarmed && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;

    /// <summary>Whether the owner (or the local player) holds a shield in either hand.</summary>
    static bool ShieldInHand(Humanoid h) { h = h ?? Player.m_localPlayer; return h != null && (IsShield(h.m_leftItem) || IsShield(h.m_rightItem)); }
    /// <summary>
    /// Needs shared data; the item type alone decides.
    /// </summary>
    static bool IsShield(ItemDrop.ItemData it) => it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    /// <summary>Bare hands count as one-handed beside a shield and as paired otherwise.</summary>
    public static WeaponGroup BareGrip(bool shield) => shield ? WeaponGroup.OneHanded : WeaponGroup.Paired;

    /// <summary>The weapon profile of an item: its kind, grip and stat groups and combat category.</summary>
    public static WeaponProfile For(ItemDrop.ItemData item, bool ranged = false, bool bare = false, Humanoid owner = null) {
      // A null item or one without shared data gives the default profile, with no kind and no
      // groups.
      if (item?.m_shared == null) return default;
      // A custom kind definition is checked before tags and registrations and takes over the whole
      // classification.
      CustomKinds.Def custom = CustomKinds.Of(item);
      if (custom != null) return ForCustom(item, custom, ranged, owner);
      ItemDrop.ItemData.SharedData sh = item.m_shared;
      bool wieldable = Wieldable(sh.m_itemType);
      // Base kind: a torch is Clubs or Torches by the tree stat, a wieldable item takes its
      // skill's kind, and anything else starts as None.
      WeaponKind kind = IsTorch(item) ? TorchIsClub ? WeaponKind.Clubs : WeaponKind.Torch : wieldable ? KindForSkill(sh.m_skillType) : WeaponKind.None;
      bool tagged = false;
      // A tag wins only when it parses to a real kind; an unparsable tag leaves the base kind in
      // place.
      if (item.m_customData != null && item.m_customData.TryGetValue(KindKey, out string tag)) {
        WeaponKind parsed = ParsedKind(tag);
        if (parsed != WeaponKind.None) { kind = parsed; tagged = true; }
      }
      // Prefab registrations and the bomb and bare-hand rules run only for untagged items, so a
      // tag even overrides an exclusion.
      if (!tagged) {
        int mark = 0;
        // An excluded prefab returns the empty profile at once, even when the item is a shield.
        if (item.m_dropPrefab != null && (mark = PrefabMark(item.m_dropPrefab)) == -1) return default;
        // A registered kind replaces the base kind. Otherwise a wieldable item with no skill kind
        // whose primary attack consumes the item becomes Bombs, and Unarmed used as the bare-hand
        // item becomes BareHands.
        if (mark > 0) kind = (WeaponKind)mark;
        else if (kind == WeaponKind.None && wieldable && sh.m_attack != null && sh.m_attack.m_consumeItem) kind = WeaponKind.Bombs;
        else if (kind == WeaponKind.Unarmed && bare) kind = WeaponKind.BareHands;
      }
      // A shield with no kind still gets a category, so it can be told apart as melee or ranged
      // without kind or grip bonuses.
      if (kind == WeaponKind.None && IsShield(item)) return new WeaponProfile(WeaponKind.None, WeaponGroup.None, ranged ? CombatCategory.Ranged : CombatCategory.Melee);
      if (kind == WeaponKind.None) return default;
      // Scepters count as magic for groups, although their combat category is decided separately
      // below.
      bool magic = kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic || kind == WeaponKind.Scepters;
      bool bow = kind == WeaponKind.Bows || kind == WeaponKind.Crossbows;
      // Knife and dual-axe animations, and Unarmed items that are not bare hands such as fist
      // weapons, count as paired whatever their item type.
      bool paired = sh.m_animationState == ItemDrop.ItemData.AnimationState.Knives || sh.m_animationState == ItemDrop.ItemData.AnimationState.DualAxes || (kind == WeaponKind.Unarmed && !bare);
      // Bombs always throw. Otherwise only a ranged use of a non-magic, non-bow item throws, for
      // example a spear with ranged true, or any item whose primary or secondary attack consumes
      // it.
      bool throwing = kind == WeaponKind.Bombs || (ranged && !magic && !bow && (kind == WeaponKind.Spears || kind == WeaponKind.Knives || kind == WeaponKind.Axes || kind == WeaponKind.Clubs || kind == WeaponKind.Swords || (sh.m_attack?.m_consumeItem ?? false) || (sh.m_secondaryAttack?.m_consumeItem ?? false)));
      // Paired replaces the item-type grip rather than joining it.
      WeaponGroup groups = paired ? WeaponGroup.Paired : GripOf(sh);
      if (kind == WeaponKind.BareHands) {
        // Bare hands drop whatever grip came from the item type and take one from the shield check
        // instead.
        groups &= ~(WeaponGroup.OneHanded | WeaponGroup.TwoHanded | WeaponGroup.Paired);
        groups |= BareGrip(ShieldInHand(owner));
      }
      if (bow) groups |= WeaponGroup.Shooting;
      if (magic) groups |= WeaponGroup.Magical;
      if (throwing) groups |= WeaponGroup.Throwing;
      // A sceptre is a spell only while the current hit is its smite, and melee otherwise. Staves
      // are spells, and any ranged, bow or throwing use is Ranged.
      CombatCategory combat = kind == WeaponKind.Scepters ? SceptreSmite() ? CombatCategory.Spell : CombatCategory.Melee : magic ? CombatCategory.Spell : (ranged || bow || throwing) ? CombatCategory.Ranged : CombatCategory.Melee;
      // A staff being swung in melee is reclassified as melee; sceptres and ranged uses are left
      // alone.
      if (combat == CombatCategory.Spell && kind != WeaponKind.Scepters && !ranged && StaffMelee.Swinging(item, owner)) combat = CombatCategory.Melee;
      WeaponProfile profile = new WeaponProfile(kind, groups, combat);
      // InPair is looked up only for non-bare, one- or two-handed melee profiles, with the local
      // player when no owner is given. Example: an unregistered one-handed sword used in melee
      // gives Swords, OneHanded, Melee plus this InPair. Used ranged, it gives OneHanded|Throwing,
      // Ranged and no InPair.
      if (!bare && (groups & (WeaponGroup.OneHanded | WeaponGroup.TwoHanded)) != 0 && combat == CombatCategory.Melee) profile.InPair = Grips.InPair(owner ?? Player.m_localPlayer, item);
      return profile;
    }
    /// <summary>The profile of an item with a custom kind definition, shaped by the kind it borrows skills or bonuses from.</summary>
    static WeaponProfile ForCustom(ItemDrop.ItemData item, CustomKinds.Def def, bool ranged, Humanoid owner) {
      ItemDrop.ItemData.SharedData sh = item.m_shared;
      // The reported kind is the skill source when one is named, else the definition's own kind.
      WeaponKind kind = def.SkillsFrom != WeaponKind.None ? def.SkillsFrom : def.Kind;
      WeaponProfile shape = default;
      // A reference shape is built from the skill source, or failing that the bonus source; with
      // neither, shape stays default and its Kind is None.
      if (def.SkillsFrom != WeaponKind.None || def.BonusesFrom != WeaponKind.None) shape = Shape(item, def.SkillsFrom != WeaponKind.None ? def.SkillsFrom : def.BonusesFrom, ranged, owner);
      const WeaponGroup grips = WeaponGroup.OneHanded | WeaponGroup.TwoHanded | WeaponGroup.Paired;
      // Grip comes from the definition, else the shape's grip bits, else the item type. The other
      // bits come from the definition when Explicit is set, else from the shape's shooting,
      // magical and throwing bits.
      WeaponGroup groups = (def.Grip != WeaponGroup.None ? def.Grip : (shape.Groups & grips) != 0 ? shape.Groups & grips : GripOf(sh))
        | (def.Explicit ? def.Groups : shape.Groups & (WeaponGroup.Shooting | WeaponGroup.Magical | WeaponGroup.Throwing));
      // An explicit combat category wins; next the shape's category when a shape was built; last,
      // a category derived from the groups, where magical beats shooting or throwing.
      CombatCategory combat = def.Combat ?? (shape.Kind != WeaponKind.None ? shape.Combat : (groups & WeaponGroup.Magical) != 0 ? CombatCategory.Spell : ranged || (groups & (WeaponGroup.Shooting | WeaponGroup.Throwing)) != 0 ? CombatCategory.Ranged : CombatCategory.Melee);
      // A melee swing of the item forces Melee even over the definition's own category.
      if (!ranged && StaffMelee.Swinging(item, owner)) combat = CombatCategory.Melee;
      // A definition fixed to melee still counts as Ranged when a throwing item is used ranged;
      // this and the step above never both apply, since one needs ranged and the other not.
      if (def.Combat == CombatCategory.Melee && ranged && (groups & WeaponGroup.Throwing) != 0) combat = CombatCategory.Ranged;
      return new WeaponProfile(kind, groups, combat) { Custom = def };
    }

    /// <summary>The profile an item would have as the given kind, read from its grip and animation alone.</summary>
    static WeaponProfile Shape(ItemDrop.ItemData item, WeaponKind kind, bool ranged, Humanoid owner) {
      // Unlike For, this reads no tags, registrations or bare-hand state, only the given kind and
      // the item's grip and animation.
      ItemDrop.ItemData.SharedData sh = item.m_shared;
      bool magic = kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic || kind == WeaponKind.Scepters;
      bool bow = kind == WeaponKind.Bows || kind == WeaponKind.Crossbows;
      bool paired = sh.m_animationState == ItemDrop.ItemData.AnimationState.Knives || sh.m_animationState == ItemDrop.ItemData.AnimationState.DualAxes;
      // Here any ranged use of a non-magic, non-bow kind counts as throwing, whatever the kind.
      bool throwing = kind == WeaponKind.Bombs || (ranged && !magic && !bow);
      WeaponGroup groups = paired ? WeaponGroup.Paired : GripOf(sh);
      if (bow) groups |= WeaponGroup.Shooting;
      if (magic) groups |= WeaponGroup.Magical;
      if (throwing) groups |= WeaponGroup.Throwing;
      // Sceptres are never spells in a shape; they are melee, or ranged when used ranged.
      CombatCategory combat = magic && kind != WeaponKind.Scepters ? CombatCategory.Spell : (ranged || bow || throwing) ? CombatCategory.Ranged : CombatCategory.Melee;
      return new WeaponProfile(kind, groups, combat);
    }
    /// <summary>
    /// Bows count as two-handed. Torches, tools, shields and other types get no grip.
    /// </summary>
    static WeaponGroup GripOf(ItemDrop.ItemData.SharedData s) => s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || s.m_itemType == ItemDrop.ItemData.ItemType.Attach_Atgeir || s.m_itemType == ItemDrop.ItemData.ItemType.Bow ? WeaponGroup.TwoHanded : s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? WeaponGroup.OneHanded : WeaponGroup.None;

    /// <summary>The kind an item's bonuses are drawn from: a custom kind names its own source.</summary>
    public static WeaponKind BonusKind(WeaponProfile p) => p.Custom != null ? p.Custom.BonusesFrom : p.Kind;

    /// <summary>Whether the current hit is a sceptre's smite.</summary>
    public static bool SceptreSmite() => (HitContext.Current & (HitTag.Strike | HitTag.StrikeCopy)) != 0;

    /// <summary>The groups a profile's stats are read from, with paired, shooting and magical grips normalised.</summary>
    public static WeaponGroup StatGroups(WeaponProfile p)
      => p.InPair ? (p.Groups & ~(WeaponGroup.OneHanded | WeaponGroup.TwoHanded)) | WeaponGroup.Paired
        : p.Custom != null ? (p.Custom.Grip == WeaponGroup.None && (p.Groups & WeaponGroup.Shooting) != 0) ? (p.Groups & ~WeaponGroup.OneHanded) | WeaponGroup.TwoHanded : p.Groups
        : (p.Groups & WeaponGroup.Shooting) != 0 ? (p.Groups & ~WeaponGroup.OneHanded) | WeaponGroup.TwoHanded
        : (p.Groups & WeaponGroup.Magical) != 0 && p.Kind != WeaponKind.Scepters ? p.Groups & ~(WeaponGroup.OneHanded | WeaponGroup.TwoHanded)
        : p.Groups;
    /// <summary>The weapon profile a given attack is being made with.</summary>
    public static WeaponProfile For(Attack attack) {
      // No attack gives the default, empty profile.
      if (attack == null) return default;
      bool proj = ProjectileMods.IsProjectileAttack(attack);
      // The blow counts as bare when the attack's weapon is the attacker's own unarmed weapon
      // item.
      WeaponProfile p = For(attack.m_weapon, proj, attack.m_character != null && attack.m_character.m_unarmedWeapon != null && attack.m_weapon == attack.m_character.m_unarmedWeapon.m_itemData, attack.m_character);
      // A thrown weapon or shield that is not already a throwing weapon counts as shooting.
      if (proj && attack.m_consumeItem && (p.Kind != WeaponKind.None || IsShield(attack.m_weapon)) && (p.Groups & WeaponGroup.Throwing) == 0) p = new WeaponProfile(p.Kind, p.Groups | WeaponGroup.Shooting, p.Combat == CombatCategory.Spell ? p.Combat : CombatCategory.Ranged);
      // A melee alternate attack of a spell weapon counts as melee.
      if (!proj && p.Combat == CombatCategory.Spell && p.Kind != WeaponKind.Scepters && (AltAttacks.MadeBy(attack)?.Melee ?? false)) p = new WeaponProfile(p.Kind, p.Groups, CombatCategory.Melee);
      // The returned profile may differ from the item's plain profile only through the two
      // adjustments above.
      return p;
    }
    /// <summary>The item an actor's next blow swings; for the local player Override wins while it is set.</summary>
    public static ItemDrop.ItemData BlowItem(Character actor) {
      // With no actor there is no blow item.
      if (actor == null) return null;
      // The Override check here does not look at ProfileOverride, unlike the GetCurrentWeapon
      // patch below.
      if (Override != null && actor == Player.m_localPlayer) return Override;
      // A player's weapon in an ongoing attack comes first, because it is the item actually
      // swinging.
      ItemDrop.ItemData it = (actor as Player)?.m_currentAttack?.m_weapon;
      // Otherwise the held weapon is read, which for the local player is itself subject to the
      // patch below.
      if (it == null && actor is Humanoid h) it = h.GetCurrentWeapon();
      return it;
    }
    /// <summary>Whether reads for this actor are answered by ProfileOverride.</summary>
    public static bool Foreign(Character actor) => ProfileOverride.HasValue && actor != null && actor == Player.m_localPlayer;
    /// <summary>The weapon profile for an actor/skill pair, from the held item where it matches and from the skill otherwise.</summary>
    public static WeaponProfile Creation(Character actor, Skills.SkillType skill, bool ranged) {
      // A set profile override is returned untouched, with no skill or item checks.
      if (ProfileOverride.HasValue && actor != null && actor == Player.m_localPlayer) return ProfileOverride.Value;
      // The skill is first resolved from the actor's blow item, so a torch used as a club compares
      // as Clubs.
      skill = TreeSkill(actor, skill);
      // Item choice mirrors BlowItem: Override for the local player, then the current attack's
      // weapon for players, then the held weapon.
      ItemDrop.ItemData it = actor is Player p ? (Override != null && actor == Player.m_localPlayer) ? Override : p.m_currentAttack?.m_weapon : null;
      if (it == null && actor is Humanoid h) it = h.GetCurrentWeapon();
      // The held item is profiled only when its skill matches the resolved skill or it carries a
      // kind tag; otherwise a profile is synthesised from the skill alone.
      if (it?.m_shared != null && (it.m_shared.m_skillType == skill || it.m_customData?.ContainsKey(KindKey) == true)) return For(it, ranged, actor is Humanoid h2 && h2.m_unarmedWeapon != null && it == h2.m_unarmedWeapon.m_itemData, actor as Humanoid);
      WeaponKind kind = KindForSkill(skill);
      CombatCategory combat = CombatCategories.For(skill, ranged);
      // A synthesised profile has no grip: it is Magical for a spell category, Shooting for bows
      // and crossbows, and otherwise groupless.
      return new WeaponProfile(kind, combat == CombatCategory.Spell ? WeaponGroup.Magical : (kind == WeaponKind.Bows || kind == WeaponKind.Crossbows) ? WeaponGroup.Shooting : WeaponGroup.None, combat);
    }

    /// <summary>A staff's own crit column, or none.</summary>
    static Stat? StaffColumn(WeaponProfile p, int column) {
      // Only staves, meaning elemental and blood magic, have their own crit column; sceptres and
      // all other kinds get null.
      if (!IsStaff(p.Kind)) return null;
      switch (column) {
        case 0: return Stat.CritChance_Staves;
        case 1: return Stat.CritDamage_Staves;
        default: return null;
      }
    }
    /// <summary>
    /// Column 0 is crit chance and 1 is crit damage; every other column number reads stun chance.
    /// </summary>
    static Stat ColumnStat(int column) { switch (column) { case 0: return Stat.CritChance; case 1: return Stat.CritDamagePct; default: return Stat.StunChance; } }
    /// <summary>
    /// A null stat set gives 0. Otherwise the column stat is read for the subjects derived from the
    /// profile.
    /// </summary>
    public static float Specific(WeaponProfile p, StatSet s, int column) => s?.Get(ColumnStat(column), Subjects.Fighting(p).Slotted()) ?? 0f;
    public static float Specific(WeaponProfile p, StatSet s, int column, HitData.DamageTypes d) {
      if (s == null) return 0f;
      Subjects subjects = Subjects.Fighting(p);
      // Damage-type subjects from the hit are added to the profile's subjects, so bonuses tied to
      // a damage type are included too.
      subjects.AddAll(Subjects.TypesOn(d));
      return s.Get(ColumnStat(column), subjects.Slotted());
    }
    /// <summary>
    /// Same lookup as Specific but reads only the flat part of the stat.
    /// </summary>
    public static float SpecificFlat(WeaponProfile p, StatSet s, int column) => s?.Flat(ColumnStat(column), Subjects.Fighting(p).Slotted()) ?? 0f;
    /// <summary>The sum of every covering group's crit stat for a column, flat or full.</summary>
    static float GroupCrit(WeaponProfile p, StatSet s, int column, bool flat) {
      // Groups carry only crit chance and crit damage, so any column above 1 yields 0.
      if (s == null || column > 1) return 0f;
      float t = 0f;
      // Every group sharing a bit with the normalised groups adds its stat. StatGroups turns an
      // in-pair profile's grip into Paired, gives shooting profiles TwoHanded instead of
      // OneHanded, and strips the grip from staves. Example: a bow's TwoHanded|Shooting adds both
      // the two-handed and the shooting crit stats.
      foreach (KeyValuePair<WeaponGroup, Stat[]> g in groupCrit) if ((StatGroups(p) & g.Key) != 0) t += flat ? s.Flat(g.Value[column]) : s.Get(g.Value[column]);
      return t;
    }
    /// <summary>The sum of the covering group bars' stats for a column.</summary>
    public static float GroupBonus(WeaponProfile p, StatSet s, int column) {
      // Column 0 is damage, 1 speed and 2 cost, matching groupStats; other column numbers are
      // outside its rows.
      if (s == null) return 0f;
      float t = 0f;
      // A null entry, such as shooting's speed, is skipped, so a bow gets no group speed bonus.
      foreach (KeyValuePair<WeaponGroup, Stat?[]> g in groupStats) { Stat? stat = g.Value[column]; if ((StatGroups(p) & g.Key) != 0 && stat.HasValue) t += s.Get(stat.Value); }
      return t;
    }
    /// <summary>
    /// Kinds without a row, and columns past a row's end, give 0; for example Bows has only a
    /// damage stat, so column 1 returns 0.
    /// </summary>
    static float Kind(WeaponProfile p, StatSet s, int column) { Stat[] col; return s != null && kindPower.TryGetValue(p.Kind, out col) && column < col.Length ? s.Get(col[column]) : 0f; }
    /// <summary>
    /// Sceptres are magic elsewhere in this class but are not staves here.
    /// </summary>
    public static bool IsStaff(WeaponKind k) => k == WeaponKind.ElementalMagic || k == WeaponKind.BloodMagic;
    /// <summary>The damage bonus for a weapon profile.</summary>
    public static float DamageBonus(WeaponProfile p, StatSet s) => s?.Get(Stat.DamagePct, Subjects.WeaponOnly(p).Slotted()) ?? 0f;
    /// <summary>The group and kind damage stats that apply to a profile, in a stable order.</summary>
    public static IEnumerable<Stat> DamageStats(WeaponProfile p) {
      // Group damage stats come first, taken from the normalised groups and skipping null entries.
      foreach (KeyValuePair<WeaponGroup, Stat?[]> g in groupStats) if ((StatGroups(p) & g.Key) != 0 && g.Value[0].HasValue) yield return g.Value[0].Value;
      // Then the kind's damage stat, if the kind has a row; BareHands yields the same stat as
      // Unarmed.
      Stat[] col; if (kindPower.TryGetValue(p.Kind, out col) && col.Length > 0) yield return col[0];
    }
    /// <summary>The flat part of the damage bonus.</summary>
    public static float DamageFlat(WeaponProfile p, StatSet s) => s?.Flat(Stat.DamagePct, Subjects.WeaponOnly(p).Slotted()) ?? 0f;
    /// <summary>
    /// Spell profiles read cast speed and all others read attack speed, both with the weapon-only
    /// subjects; a null set gives 0.
    /// </summary>
    public static float SpeedBonus(WeaponProfile p, StatSet s) => s != null ? (p.Combat == CombatCategory.Spell ? s.Get(Stat.CastSpeedPct, Subjects.WeaponOnly(p).Slotted()) : s.Get(Stat.AttackSpeedPct, Subjects.WeaponOnly(p).Slotted())) : 0f;
    /// <summary>
    /// A null set gives 0 rather than throwing.
    /// </summary>
    public static float CostBonus(WeaponProfile p, StatSet s) => s?.Get(Stat.CostPct, Subjects.WeaponOnly(p).Slotted()) ?? 0f;

    /// <summary>
    /// Per-kind rows, in the order crit chance, crit damage, stun chance, stagger.
    /// </summary>
    static readonly Dictionary<WeaponKind, Stat[]> weaponStats = new Dictionary<WeaponKind, Stat[]> {{ WeaponKind.Swords, new[] { Stat.CritChance_Swords, Stat.CritDamage_Swords, Stat.StunChance_Swords, Stat.Stagger_Swords } }, { WeaponKind.Knives, new[] { Stat.CritChance_Knives, Stat.CritDamage_Knives, Stat.StunChance_Knives, Stat.Stagger_Knives } }, { WeaponKind.Clubs, new[] { Stat.CritChance_Clubs, Stat.CritDamage_Clubs, Stat.StunChance_Clubs, Stat.Stagger_Clubs } }, { WeaponKind.Polearms, new[] { Stat.CritChance_Polearms, Stat.CritDamage_Polearms, Stat.StunChance_Polearms, Stat.Stagger_Polearms } }, { WeaponKind.Spears, new[] { Stat.CritChance_Spears, Stat.CritDamage_Spears, Stat.StunChance_Spears, Stat.Stagger_Spears } }, { WeaponKind.Axes, new[] { Stat.CritChance_Axes, Stat.CritDamage_Axes, Stat.StunChance_Axes, Stat.Stagger_Axes } }, { WeaponKind.Unarmed, new[] { Stat.CritChance_Unarmed, Stat.CritDamage_Unarmed, Stat.StunChance_Unarmed, Stat.Stagger_Unarmed } }, { WeaponKind.Bows, new[] { Stat.CritChance_Bows, Stat.CritDamage_Bows, Stat.StunChance_Bows, Stat.Stagger_Bows } }, { WeaponKind.Crossbows, new[] { Stat.CritChance_Crossbows, Stat.CritDamage_Crossbows, Stat.StunChance_Crossbows, Stat.Stagger_Crossbows } }, { WeaponKind.ElementalMagic, new[] { Stat.CritChance_ElementalMagic, Stat.CritDamage_ElementalMagic, Stat.StunChance_ElementalMagic, Stat.Stagger_ElementalMagic } }, { WeaponKind.BloodMagic, new[] { Stat.CritChance_BloodMagic, Stat.CritDamage_BloodMagic, Stat.StunChance_BloodMagic, Stat.Stagger_BloodMagic } }, { WeaponKind.Pickaxes, new[] { Stat.CritChance_Pickaxes, Stat.CritDamage_Pickaxes, Stat.StunChance_Pickaxes, Stat.Stagger_Pickaxes } }, { WeaponKind.BareHands, new[] { Stat.CritChance_BareHands, Stat.CritDamage_BareHands, Stat.StunChance_BareHands, Stat.Stagger_BareHands } }, { WeaponKind.Bombs, new[] { Stat.CritChance_Bombs, Stat.CritDamage_Bombs, Stat.StunChance_Bombs, Stat.Stagger_Bombs } }, { WeaponKind.Scepters, new[] { Stat.CritChance_Scepters, Stat.CritDamage_Scepters, Stat.StunChance_Scepters, Stat.Stagger_Scepters } }, { WeaponKind.Traps, new[] { Stat.CritChance_Traps, Stat.CritDamage_Traps, Stat.StunChance_Traps, Stat.Stagger_Traps } }};
    /// <summary>
    /// Per-group rows indexed by GroupBonus columns: damage, speed, cost. Shooting has no speed
    /// entry.
    /// </summary>
    static readonly Dictionary<WeaponGroup, Stat?[]> groupStats = new Dictionary<WeaponGroup, Stat?[]> {{ WeaponGroup.OneHanded, new Stat?[] { Stat.Dmg_OneHanded, Stat.Spd_OneHanded, Stat.Cost_OneHanded } }, { WeaponGroup.TwoHanded, new Stat?[] { Stat.Dmg_TwoHanded, Stat.Spd_TwoHanded, Stat.Cost_TwoHanded } }, { WeaponGroup.Paired, new Stat?[] { Stat.Dmg_Paired, Stat.Spd_Paired, Stat.Cost_Paired } }, { WeaponGroup.Shooting, new Stat?[] { Stat.Dmg_Shooting, null, Stat.Cost_Shooting } }, { WeaponGroup.Magical, new Stat?[] { Stat.Dmg_Magical, Stat.Spd_Magical, Stat.Cost_Magical } }, { WeaponGroup.Throwing, new Stat?[] { Stat.Dmg_Throwing, Stat.Spd_Throwing, Stat.Cost_Throwing } }};
    /// <summary>
    /// Per-group crit rows indexed by GroupCrit columns: chance, then damage.
    /// </summary>
    static readonly Dictionary<WeaponGroup, Stat[]> groupCrit = new Dictionary<WeaponGroup, Stat[]> {{ WeaponGroup.OneHanded, new[] { Stat.CritChance_OneHanded, Stat.CritDamage_OneHanded } }, { WeaponGroup.TwoHanded, new[] { Stat.CritChance_TwoHanded, Stat.CritDamage_TwoHanded } }, { WeaponGroup.Paired, new[] { Stat.CritChance_Paired, Stat.CritDamage_Paired } }, { WeaponGroup.Shooting, new[] { Stat.CritChance_Shooting, Stat.CritDamage_Shooting } }, { WeaponGroup.Magical, new[] { Stat.CritChance_Magical, Stat.CritDamage_Magical } }, { WeaponGroup.Throwing, new[] { Stat.CritChance_Throwing, Stat.CritDamage_Throwing } }};
    /// <summary>
    /// Per-kind damage then speed. Bows, crossbows and staves have only damage, and BareHands
    /// reuses the Unarmed stats.
    /// </summary>
    static readonly Dictionary<WeaponKind, Stat[]> kindPower = new Dictionary<WeaponKind, Stat[]> {{ WeaponKind.Swords, new[] { Stat.Dmg_Swords, Stat.Spd_Swords } }, { WeaponKind.Knives, new[] { Stat.Dmg_Knives, Stat.Spd_Knives } }, { WeaponKind.Clubs, new[] { Stat.Dmg_Clubs, Stat.Spd_Clubs } }, { WeaponKind.Polearms, new[] { Stat.Dmg_Polearms, Stat.Spd_Polearms } }, { WeaponKind.Spears, new[] { Stat.Dmg_Spears, Stat.Spd_Spears } }, { WeaponKind.Axes, new[] { Stat.Dmg_Axes, Stat.Spd_Axes } }, { WeaponKind.Unarmed, new[] { Stat.Dmg_Unarmed, Stat.Spd_Unarmed } }, { WeaponKind.BareHands, new[] { Stat.Dmg_Unarmed, Stat.Spd_Unarmed } }, { WeaponKind.Pickaxes, new[] { Stat.Dmg_Pickaxes, Stat.Spd_Pickaxes } }, { WeaponKind.Bows, new[] { Stat.Dmg_Bows } }, { WeaponKind.Crossbows, new[] { Stat.Dmg_Crossbows } }, { WeaponKind.ElementalMagic, new[] { Stat.Dmg_ElementalMagic } }, { WeaponKind.BloodMagic, new[] { Stat.Dmg_BloodMagic } }, { WeaponKind.Scepters, new[] { Stat.Dmg_Scepters, Stat.Spd_Scepters } }, { WeaponKind.Traps, new[] { Stat.Dmg_Traps, Stat.Spd_Traps } }};
    /// <summary>
    /// One cost stat per kind; Unarmed, BareHands, Pickaxes and Bombs have none.
    /// </summary>
    static readonly Dictionary<WeaponKind, Stat> kindCost = new Dictionary<WeaponKind, Stat> {{ WeaponKind.Swords, Stat.Cost_Swords }, { WeaponKind.Knives, Stat.Cost_Knives }, { WeaponKind.Clubs, Stat.Cost_Clubs }, { WeaponKind.Polearms, Stat.Cost_Polearms }, { WeaponKind.Spears, Stat.Cost_Spears }, { WeaponKind.Axes, Stat.Cost_Axes }, { WeaponKind.Bows, Stat.Cost_Bows }, { WeaponKind.Crossbows, Stat.Cost_Crossbows }, { WeaponKind.ElementalMagic, Stat.Cost_ElementalMagic }, { WeaponKind.BloodMagic, Stat.Cost_BloodMagic }, { WeaponKind.Scepters, Stat.Cost_Scepters }, { WeaponKind.Traps, Stat.Cost_Traps }};

    /// <summary>A throwing profile with no weapon kind.</summary>
    public static readonly WeaponProfile ThrownItem = new WeaponProfile(WeaponKind.None, WeaponGroup.Throwing, CombatCategory.Ranged);

    /// <summary>An item that stands in for the local player's weapon while set.</summary>
    [ThreadStatic] public static ItemDrop.ItemData Override;
    /// <summary>While set, weapon reads for the local player answer this profile.</summary>
    [ThreadStatic] public static WeaponProfile? ProfileOverride;

    /// <summary>
    /// Clears both caches each time ObjectDB wakes, so instance IDs cached from earlier prefab
    /// objects are dropped.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ForgetOnDb { static void Postfix() => ForgetCache(); }

    /// <summary>GetCurrentWeapon answers Override for the local player while it is set and no profile override is active.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon))]
    static class CurrentIsTheBlows {
      /// <summary>
      /// Only the local player's result is replaced, and only while no profile override is active;
      /// other humanoids and unset overrides keep the game's own answer.
      /// </summary>
      static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result) { var over = WeaponAffixes.Override; if (over != null && !WeaponAffixes.ProfileOverride.HasValue && __instance == Player.m_localPlayer) { __result = over; } }
    }
  }
}
