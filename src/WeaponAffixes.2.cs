using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ItemDataSpace = ItemDrop.ItemData;

namespace PassiveTree
{
    // The weapon an attack actually used becomes the subject of its own weapon
    // stats. Classifies one attack at its resolution seam: kind from the skill
    // the item used, groups from its mechanics. One definition per bonus and
    // one place that applies it, so a weapon's stats are the union of its own
    // sources with no duplication.
    public static class WeaponAffixes
    {
        /// <summary>
        /// Prefab name to explicit kind. It is consulted in For before the skill-derived kind, and
        /// a later Register for the same prefab replaces the earlier kind.
        /// </summary>
        static readonly Dictionary<string, WeaponKind> registered =
            new Dictionary<string, WeaponKind>(StringComparer.Ordinal);

        /// <summary>
        /// Custom-data key whose value must parse case-sensitively as a WeaponKind name. A parsed
        /// kind other than None wins over the registries and the skill mapping in For.
        /// </summary>
        public const string KindKey = "PathOfSelnotix.WeaponKind";

        /// <summary>
        /// Prefabs that For always classifies as no weapon at all. The check runs before the
        /// registered-kind lookup, so a prefab in both sets still reads as nothing.
        /// </summary>
        static readonly HashSet<string> notWeapons = new HashSet<string>(StringComparer.Ordinal);

        // Consulted where categories resolve for the local player: when set,
        // it stands in for the weapon of the current attack.
        [ThreadStatic] public static ItemDrop.ItemData Override;

        // A weapon's stats can be supplied where no item exists to classify:
        // an equipment add-on's canonical build names a weapon and a profile,
        // and resolution consults it when the actor equips it. The player's
        // own weapons resolve from their items exactly as before.
        [ThreadStatic] public static WeaponProfile? ProfileOverride;

        // A thrown item as it flies, before any classification: ranged
        // vocabulary with no kind, so every weapon's per-kind damage column
        // stands aside and the item's own bonuses apply.
        public static readonly WeaponProfile ThrownItem =
            new WeaponProfile(WeaponKind.None, WeaponGroup.Throwing, CombatCategory.Ranged);

        /// <summary>
        /// Explicit kinds only: None would just reproduce the default, so it is rejected together
        /// with an empty prefab.
        /// </summary>
        public static void Register(string prefab, WeaponKind kind)
        {
            // Both checks throw at registration time rather than leaving an entry that could never
            // match.
            if (string.IsNullOrEmpty(prefab) || kind == WeaponKind.None)
                throw new ArgumentException("Explicit prefab and weapon kind required");
            registered[prefab] = kind;
        }

        // Their damage is food or upkeep, never a weapon to classify.
        public static void RegisterNotWeapon(string prefab)
        {
            // An empty name could never match a drop prefab, so it is rejected. Adding a prefab
            // twice is harmless because the set ignores duplicates.
            if (string.IsNullOrEmpty(prefab))
                throw new ArgumentException("Explicit prefab required");
            notWeapons.Add(prefab);
        }
        /// <summary>
        /// A null prefab reads as a weapon rather than throwing, since HashSet.Contains rejects
        /// null.
        /// </summary>
        public static bool IsNotWeapon(string prefab) => prefab != null && notWeapons.Contains(prefab);

        /// <summary>
        /// Unregistered or null prefabs read as None, the same value KindForSkill uses for "no
        /// kind".
        /// </summary>
        public static WeaponKind RegisteredKind(string prefab) =>
            prefab != null && registered.TryGetValue(prefab, out var kind) ? kind : WeaponKind.None;

        // The skill a weapon trades under maps to its kind one to one.
        public static WeaponKind KindForSkill(Skills.SkillType skill)
        {
            // Any skill not listed here, including None, yields WeaponKind.None, which For treats
            // as unclassified unless custom data, a registry entry or a consumed attack supplies a
            // kind.
            switch (skill)
            {
                case Skills.SkillType.Swords:             return WeaponKind.Swords;
                case Skills.SkillType.Knives:             return WeaponKind.Knives;
                case Skills.SkillType.Clubs:              return WeaponKind.Clubs;
                case Skills.SkillType.Polearms:           return WeaponKind.Polearms;
                case Skills.SkillType.Spears:             return WeaponKind.Spears;
                case Skills.SkillType.Axes:               return WeaponKind.Axes;
                case Skills.SkillType.Unarmed:            return WeaponKind.Unarmed;
                case Skills.SkillType.Bows:               return WeaponKind.Bows;
                case Skills.SkillType.Crossbows:          return WeaponKind.Crossbows;
                case Skills.SkillType.ElementalMagic:     return WeaponKind.ElementalMagic;
                case Skills.SkillType.BloodMagic:         return WeaponKind.BloodMagic;
                case Skills.SkillType.Pickaxes:           return WeaponKind.Pickaxes;
                default:                                  return WeaponKind.None;
            }
        }

        // A torch attacks through the club animation.
        public static bool IsTorch(ItemDataSpace item) =>
            item?.m_shared != null && item.m_shared.m_itemType == ItemDataSpace.ItemType.Torch;

        // A torch swings with the club animation, and with the club skill too
        // while the permanent upgrade keeps that seam, so both its skill and
        // animation classify as a club.
        public static bool TorchIsClub => Progress.Current?.Stats?.Has(Stat.TorchAsClub) ?? false;

        // The skill that classifies an item's own weapon stats: the one it
        // trades under, except a torch with the club seam keeps classifying
        // as one while it swings as one.
        public static Skills.SkillType TreeSkill(ItemDataSpace item)
        {
            // An item without shared data trades under no skill.
            if (item?.m_shared == null) return Skills.SkillType.None;
            // A torch never reports its own skill: it reports Clubs while TorchIsClub holds and
            // None otherwise, so none of its skill's bonuses leak in.
            if (IsTorch(item)) return TorchIsClub ? Skills.SkillType.Clubs : Skills.SkillType.None;
            // Every other item classifies by the skill it is authored under.
            return item.m_shared.m_skillType;
        }

        // The skill that classifies an attack's own weapon stats at its
        // source. An override supplies the kind where the item alone cannot:
        // use-based skills do not advance through item use, and a weapon whose
        // animation trades on another skill -- the unarmed spell key casting
        // an occult implant, a torch swung as a club -- classifies as the
        // kind it resolves to. Stat levers with no source skill resolve
        // through the same seam from whatever the actor wields or touches.
        public static Skills.SkillType TreeSkill(Character actor, Skills.SkillType skill)
        {
            // A broadcast passive's preview keeps the weapon shown when it
            // opened: the player's stance may change while it rests.
            if (ProfileOverride.HasValue && actor != null && actor == Player.m_localPlayer) return skill;
            // The attack in flight takes precedence, so a weapon switched mid-swing still
            // classifies as the one that struck. Non-players fall back to whatever they currently
            // hold.
            var item = (actor as Player)?.m_currentAttack?.m_weapon ?? (actor as Humanoid)?.GetCurrentWeapon();
            // With no item to read, the caller's skill stands unchanged.
            if (item?.m_shared == null) return skill;
            // Same torch rule as TreeSkill(item).
            if (IsTorch(item)) return TorchIsClub ? Skills.SkillType.Clubs : Skills.SkillType.None;
            // The item's skill wins only when it maps to a kind; otherwise the caller's skill is
            // kept, so an item trading under a non-weapon skill cannot erase a use-based one.
            return KindForSkill(item.m_shared.m_skillType) != WeaponKind.None ? item.m_shared.m_skillType : skill;
        }

        // Fist weapons trade under the unarmed skill and are held as a
        // two-handed weapon.
        public static bool IsFistWeapon(ItemDataSpace it) =>
            it?.m_shared != null && it.m_shared.m_skillType == Skills.SkillType.Unarmed &&
            it.m_shared.m_itemType == ItemDataSpace.ItemType.TwoHandedWeapon;

        // Bare fists carry an off-hand item outside the main grip: having come
        // to unarmed already, that duality is the paired state.
        // Barefist by world-knowledge of which hand an item occupies:
        // a shield steads the one-handed grip, anything else the paired state. Mid-classification an
        // attack can be emptyhanded (the off hand is consumed by the block), so the hands alone are
        // read, and the world-computed equipping state is what the reenter compares when an attack's
        // changes close.
        public static WeaponGroup BareGrip(bool shield) =>
            shield ? WeaponGroup.OneHanded : WeaponGroup.Paired;

        /// <summary>
        /// With no humanoid given, the local player's hands are read.
        /// </summary>
        static bool ShieldInHand(Humanoid h)
        {
            // A null owner falls back to the local player, which is itself null outside a game,
            // hence the second null test.
            h = h ?? Player.m_localPlayer;
            // Either hand counts, so a shield in either slot yields OneHanded.
            return h != null && (IsShield(h.m_leftItem) || IsShield(h.m_rightItem));
        }

        // A shield carries no attack of its own; its weight is the shield block, and a full one
        // strikes with a shield bash that is a melee fist blow regardless of its stat facade.
        static bool IsShield(ItemDataSpace it) =>
            it?.m_shared != null && it.m_shared.m_itemType == ItemDataSpace.ItemType.Shield;

        /// <summary>
        /// Builds kind, groups and combat category for one item. ranged marks a projectile use, and
        /// bare marks the humanoid's built-in unarmed item. The result is a default profile for a
        /// missing item or for any item that resolves to no kind (except a shield).
        /// </summary>
        public static WeaponProfile For(ItemDataSpace item, bool ranged, bool bare = false,
            Humanoid owner = null)
        {
            // No shared data means nothing to classify.
            if (item?.m_shared == null) return new WeaponProfile();
            // Torches take Clubs or BareHands depending on the upgrade. Every other item takes the
            // kind its skill maps to, before any override below.
            var shared = item.m_shared;
            var kind = IsTorch(item) ? (TorchIsClub ? WeaponKind.Clubs : WeaponKind.BareHands)
                                     : KindForSkill(shared.m_skillType);

            // An explicit custom-data kind outranks everything else. When it is present, the
            // not-weapon and registry lookups are skipped entirely.
            if (item.m_customData != null
                && item.m_customData.TryGetValue(KindKey, out var explicitKind)
                && Enum.TryParse(explicitKind, false, out WeaponKind parsedKind)
                && parsedKind != WeaponKind.None)
            {
                // With an explicit kind, no bare-hands or bomb fallback applies either.
                kind = parsedKind;
            }
            else
            {
                // An entity that fires the weapon's shots and is not a weapon itself classifies as
                // nothing, and projectile bonuses stand down where the owner's weapon supplies the
                // gear; authored with the native projectile's dependence on the weapon's bonuses.
                if (item.m_dropPrefab != null && notWeapons.Contains(item.m_dropPrefab.name))
                    return new WeaponProfile();
                // The registry replaces even a skill-derived kind. The bomb and bare fallbacks
                // below only run when no registry entry exists.
                if (item.m_dropPrefab != null && registered.TryGetValue(item.m_dropPrefab.name, out var registeredKind))
                    kind = registeredKind;
                else if (kind == WeaponKind.None && shared.m_attack != null && shared.m_attack.m_consumeItem)
                    kind = WeaponKind.Bombs; // spent by use: no durability to charge, no casting defaults
                else if (kind == WeaponKind.Unarmed && bare)
                    kind = WeaponKind.BareHands;
            }

            // A shield carries no attack of its own; a full one strikes with a shield bash, a melee fist
            // blow (kindless, the unarmed identity) whose arm weight is the block. A half shield's throw
            // is the thrown ranged item.
            if (kind == WeaponKind.None && IsShield(item))
                return new WeaponProfile(WeaponKind.None, WeaponGroup.None, ranged ? CombatCategory.Ranged : CombatCategory.Melee);

            // From here on the kind is known. Everything that reaches this point without a kind
            // has already returned, except shields.
            if (kind == WeaponKind.None) return new WeaponProfile();

            // Staves and scepters are the magical kinds; Scepters only arrive through custom data
            // or the registry, since no skill maps to them.
            bool magical = kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic || kind == WeaponKind.Scepters;
            // Bows and crossbows are the shooting kinds.
            bool shooting = kind == WeaponKind.Bows || kind == WeaponKind.Crossbows;
            // Knives and dual axes swing paired, as do fists outside bare hands.
            bool paired = shared.m_animationState == ItemDataSpace.AnimationState.Knives
                       || shared.m_animationState == ItemDataSpace.AnimationState.DualAxes
                       || (kind == WeaponKind.Unarmed && !bare);
            // Bombs always throw. Other melee kinds, and any item with a consumed attack in either
            // slot, throw only when this use is a projectile. Magic and shooting never throw.
            bool throwing = kind == WeaponKind.Bombs
                || (ranged && !magical && !shooting
                    && (kind == WeaponKind.Spears || kind == WeaponKind.Knives || kind == WeaponKind.Axes
                        || kind == WeaponKind.Clubs || kind == WeaponKind.Swords
                        || shared.m_attack?.m_consumeItem == true
                        || shared.m_secondaryAttack?.m_consumeItem == true));

            // Grip groups are exclusive: Paired, then TwoHanded, then OneHanded. An item type
            // outside these (such as a torch) gets no grip group.
            var groups = WeaponGroup.None;
            if (paired)
                groups |= WeaponGroup.Paired;
            else if (shared.m_itemType == ItemDataSpace.ItemType.TwoHandedWeapon
                  || shared.m_itemType == ItemDataSpace.ItemType.TwoHandedWeaponLeft
                  || shared.m_itemType == ItemDataSpace.ItemType.Attach_Atgeir
                  || shared.m_itemType == ItemDataSpace.ItemType.Bow)
                groups |= WeaponGroup.TwoHanded;
            else if (shared.m_itemType == ItemDataSpace.ItemType.OneHandedWeapon)
                groups |= WeaponGroup.OneHanded;

            // A fist holds no kind, so no kind's bonus counts for it and the grip decides its group instead;
            // the grip is the world truth, not what the current attack's equipping flag recorded.
            if (kind == WeaponKind.BareHands)
            {
                // Bare hands drop whatever grip the item type gave and take theirs from the hands
                // instead. For example, a shield in hand gives OneHanded and anything else gives
                // Paired.
                groups &= ~(WeaponGroup.Paired | WeaponGroup.OneHanded | WeaponGroup.TwoHanded);
                // A null owner reads the local player's hands.
                groups |= BareGrip(ShieldInHand(owner));
            }

            // The category groups are added independently of the grip, so one profile can be both
            // TwoHanded and Shooting.
            if (shooting) groups |= WeaponGroup.Shooting;
            if (magical) groups |= WeaponGroup.Magical;
            if (throwing) groups |= WeaponGroup.Throwing;

            // A scepter is a spell only on strike hits and melee otherwise, so its category
            // depends on the hit being resolved when this runs. Other magic is always a spell;
            // otherwise a ranged use, a shot or a throw is ranged.
            var combat = kind == WeaponKind.Scepters
                ? (SceptreSmite() ? CombatCategory.Spell : CombatCategory.Melee)
                : magical ? CombatCategory.Spell
                : (ranged || shooting || throwing) ? CombatCategory.Ranged
                : CombatCategory.Melee;

            return new WeaponProfile(kind, groups, combat);
        }

        // A sceptre's strike hits count as spells; its other hits as melee.
        public static bool SceptreSmite() =>
            (HitContext.Current & (HitTag.Strike | HitTag.StrikeCopy)) != 0;

        // Staves read as one group in the stat columns: their normal and smite
        // hits descend from the same casting, and the seam decides per hit.
        public static WeaponGroup StatGroups(WeaponProfile p)
        {
            // Shooting always counts as two-handed for stat reads, even for a one-handed crossbow
            // item type.
            if ((p.Groups & WeaponGroup.Shooting) != 0)
                return (p.Groups & ~WeaponGroup.OneHanded) | WeaponGroup.TwoHanded;
            // Staves shed their grip groups so that they answer through Magical and kind alone.
            // Scepters keep their grip.
            if ((p.Groups & WeaponGroup.Magical) != 0 && p.Kind != WeaponKind.Scepters)
                return p.Groups & ~(WeaponGroup.OneHanded | WeaponGroup.TwoHanded);
            // Everything else reads its groups as classified.
            return p.Groups;
        }

        // A projectile consumed on fire (spear, knife, bomb, flint axe) is itself the attack; its
        // seed weapon's damage rolls its own seam. That roll weights the seed's columns and group from
        // the ammo's on-fire charge, a melee seed thrown still carrying its own melee weighting.
        public static WeaponProfile For(Attack attack)
        {
            // Without an attack there is nothing to classify.
            if (attack == null) return new WeaponProfile();
            // The unarmed flag is true only when the attack's weapon is the character's own
            // built-in unarmed item.
            bool projectile = ProjectileMods.IsProjectileAttack(attack);
            var w = attack.m_weapon;
            var p = For(w, projectile,
                attack.m_character != null && attack.m_character.m_unarmedWeapon != null
                && attack.m_weapon == attack.m_character.m_unarmedWeapon.m_itemData, attack.m_character);
            // Ammo consumed on fire is promoted into Throwing. A kindless non-shield item stays
            // unclassified and skips the promotion.
            if (projectile && attack.m_consumeItem)
            {
                // The shield exemption lets a thrown shield pick up Throwing and Ranged.
                if (p.Kind == WeaponKind.None && !IsShield(attack.m_weapon)) return p;
                // A spell stays a spell even when thrown; any other category becomes Ranged.
                if ((p.Groups & WeaponGroup.Throwing) == 0)
                {
                    p = new WeaponProfile(p.Kind, p.Groups | WeaponGroup.Throwing,
                        p.Combat == CombatCategory.Spell ? p.Combat : CombatCategory.Ranged);
                }
            }
            // The promotion only ever adds the Throwing group; it removes nothing.
            return p;
        }

        // A foreign weapon's stats are a weaponless hit -- the player uses the weapon directly
        // -- and a hit of its purpose when one of its kind is carried.
        public static bool Foreign(Character actor) =>
            ProfileOverride.HasValue && actor != null && actor == Player.m_localPlayer;

        // The weapon a combat skill's stats classify by, where an item of its own may sit apart from
        // it: the kind's, under the category the resolver brought. A use-based attack carries no
        // item; a flung knife carries its own, read at its source.
        public static WeaponProfile Creation(Character actor, Skills.SkillType skill, bool ranged)
        {
            // A profile override answers for the local player only, before any item is read.
            if (ProfileOverride.HasValue && actor != null && actor == Player.m_localPlayer)
                return ProfileOverride.Value;
            // Resolves the skill through the attack's item first, so the item test below compares
            // against the resolved skill.
            skill = TreeSkill(actor, skill);
            // Override stands in for the local player's current-attack weapon. Other players use
            // their attack weapon, and everyone else falls back to the held weapon.
            var item = (actor is Player pl
                ? (Override != null && pl == Player.m_localPlayer ? Override : pl.m_currentAttack?.m_weapon)
                : null) ?? (actor as Humanoid)?.GetCurrentWeapon();
            // The item's own profile is used only when the item trades under this skill or carries
            // an explicit kind. Otherwise the profile is built from the skill alone.
            if (item?.m_shared != null
                && (item.m_shared.m_skillType == skill || (item.m_customData != null && item.m_customData.ContainsKey(KindKey))))
            {
                // The bare flag is set when the item is the humanoid's own unarmed item.
                return For(item, ranged, actor is Humanoid hu && hu.m_unarmedWeapon != null && item == hu.m_unarmedWeapon.m_itemData, actor as Humanoid);
            }
            // Skill-only profile: it carries no grip groups, only Magical or Shooting.
            var kind = KindForSkill(skill);
            // Spell wins over Shooting. For example, a bow skill that resolves to Spell yields
            // Magical.
            var combat = CombatCategories.For(skill, ranged);
            var groups = combat == CombatCategory.Spell ? WeaponGroup.Magical
                : kind == WeaponKind.Bows || kind == WeaponKind.Crossbows ? WeaponGroup.Shooting
                : WeaponGroup.None;
            // Kind may be None here for a non-weapon skill; the profile still carries its combat
            // category.
            return new WeaponProfile(kind, groups, combat);
        }

        // Staves read through the specific columns: their stats live only
        // there, in the range their casting is tuned to, and a kind without
        // them reads zero there too. Other kinds answer through their group's
        // columns and the flat-vocabulary group bonuses.
        static Stat? StaffColumn(WeaponProfile p, int column)
        {
            // Only staves have specific columns, and only for columns 0 and 1. Every other case
            // returns null.
            if (!IsStaff(p.Kind)) return null;
            switch (column)
            {
                case 0: return Stat.CritChance_Staves;
                case 1: return Stat.CritDamage_Staves;
                default: return null;
            }
        }

        // Column to stat: critical chance, critical damage, stun chance.
        static Stat ColumnStat(int column)
        {
            // Any column above 1 reads as stun chance, so column 3 also maps to StunChance.
            switch (column)
            {
                case 0: return Stat.CritChance;
                case 1: return Stat.CritDamagePct;
                default: return Stat.StunChance;
            }
        }

        // A weapon's own stock at a column, weapon-specific and generic merged against its tag
        // subjects; the subject-glance read path, the merged stock the planner and treeview reach.
        public static float Specific(WeaponProfile p, StatSet s, int column)
        {
            // A null StatSet reads as zero instead of throwing.
            return s == null ? 0f : s.Get(ColumnStat(column), Subjects.Fighting(p).Slotted());
        }

        // The subject-glance read a writer uses: the damage type a strike deals, counting only toward
        // authorings that target it. The skill's typed stock is the element school's stock.
        public static float Specific(WeaponProfile p, StatSet s, int column, HitData.DamageTypes d)
        {
            // The subjects are the weapon's fighting subjects widened by the damage types the hit
            // carries.
            if (s == null) return 0f;
            var subjects = Subjects.Fighting(p);
            subjects.AddAll(Subjects.TypesOn(d));
            return s.Get(ColumnStat(column), subjects.Slotted());
        }

        /// <summary>
        /// The flat-only part of the same merged read, with the same null rule.
        /// </summary>
        public static float SpecificFlat(WeaponProfile p, StatSet s, int column)
        {
            return s == null ? 0f : s.Flat(ColumnStat(column), Subjects.Fighting(p).Slotted());
        }

        /// <summary>
        /// Only columns 0 and 1 exist in groupCrit. A higher column reads zero rather than indexing
        /// past the end.
        /// </summary>
        static float GroupCrit(WeaponProfile p, StatSet s, int column, bool flat)
        {
            // Groups go through StatGroups, so a staff never collects grip crit.
            if (s == null || column > 1) return 0f;
            // Every matching group adds to the total, so a weapon in two groups sums both rows.
            var groups = StatGroups(p);
            var total = 0f;
            foreach (var entry in groupCrit)
                if ((groups & entry.Key) != 0) total += flat ? s.Flat(entry.Value[column]) : s.Get(entry.Value[column]);
            return total;
        }

        // Flat-vocabulary group bonuses (damage, attack speed, cost) for the
        // weapon's groups; one or-mask set shared morphs it, so changing grip
        // contributes nothing. Magical staves answer through kind, shooting
        // through the same two-handed set bows classify under.
        public static float GroupBonus(WeaponProfile p, StatSet s, int column)
        {
            // A null entry means the group authors no stat for that column. For example, Shooting
            // at column 1 reads zero.
            if (s == null) return 0f;
            // Each group present in the mask adds once.
            var groups = StatGroups(p);
            var total = 0f;
            // Column must be 0 to 2, since every row here has three entries.
            foreach (var entry in groupStats)
            {
                var stat = entry.Value[column];
                if ((groups & entry.Key) != 0 && stat.HasValue) total += s.Get(stat.Value);
            }
            return total;
        }

        // The kind's own flat-vocabulary power: the weapon's single distinct
        // damage and attack-speed stats, orthogonal to Physical and Elemental.
        // Magical weapons' power answers through their group sets: staves and
        // scepters are elementally orthogonal and authored as a group, spells
        // a coarser group still. Shooting bows likewise.
        static float Kind(WeaponProfile p, StatSet s, int column)
        {
            // Kinds without a power row, or a column past the row's length (such as a bow at
            // column 1), read zero.
            if (s == null || !kindPower.TryGetValue(p.Kind, out var stats) || column >= stats.Length) return 0f;
            return s.Get(stats[column]);
        }

        public static bool IsStaff(WeaponKind k) =>
            k == WeaponKind.ElementalMagic || k == WeaponKind.BloodMagic;

        /// <summary>
        /// Percent damage read against the weapon-only subjects, not the fighting ones.
        /// </summary>
        public static float DamageBonus(WeaponProfile p, StatSet s)
        {
            return s == null ? 0f : s.Get(Stat.DamagePct, Subjects.WeaponOnly(p).Slotted());
        }

        // The flat-damage atoms a weapon carries, mirroring DamageBonus: the primary-damage stats its groups and kind answer through.
        public static IEnumerable<Stat> DamageStats(WeaponProfile p)
        {
            // StatGroups is recomputed on every pass of the loop. Only column 0 (damage) is
            // yielded per group, then the kind's own damage stat if it has one.
            foreach (var entry in groupStats)
                if ((StatGroups(p) & entry.Key) != 0 && entry.Value[0].HasValue) yield return entry.Value[0].Value;
            // BareHands and Unarmed both yield Dmg_Unarmed.
            if (kindPower.TryGetValue(p.Kind, out var stats) && stats.Length > 0) yield return stats[0];
        }

        public static float DamageFlat(WeaponProfile p, StatSet s)
        {
            return s == null ? 0f : s.Flat(Stat.DamagePct, Subjects.WeaponOnly(p).Slotted());
        }

        /// <summary>
        /// Spells read cast speed; every other category reads attack speed.
        /// </summary>
        public static float SpeedBonus(WeaponProfile p, StatSet s)
        {
            if (s == null) return 0f;
            return p.Combat == CombatCategory.Spell
                ? s.Get(Stat.CastSpeedPct, Subjects.WeaponOnly(p).Slotted())
                : s.Get(Stat.AttackSpeedPct, Subjects.WeaponOnly(p).Slotted());
        }

        public static float CostBonus(WeaponProfile p, StatSet s)
        {
            return s == null ? 0f : s.Get(Stat.CostPct, Subjects.WeaponOnly(p).Slotted());
        }


        /// <summary>
        /// Per-kind columns in the order crit chance, crit damage, stun chance, stagger.
        /// </summary>
        static readonly Dictionary<WeaponKind, Stat[]> weaponStats = new Dictionary<WeaponKind, Stat[]>
        {
            { WeaponKind.Swords,          new[] { Stat.CritChance_Swords,          Stat.CritDamage_Swords,          Stat.StunChance_Swords,          Stat.Stagger_Swords } },
            { WeaponKind.Knives,          new[] { Stat.CritChance_Knives,          Stat.CritDamage_Knives,          Stat.StunChance_Knives,          Stat.Stagger_Knives } },
            { WeaponKind.Clubs,           new[] { Stat.CritChance_Clubs,           Stat.CritDamage_Clubs,           Stat.StunChance_Clubs,           Stat.Stagger_Clubs } },
            { WeaponKind.Polearms,        new[] { Stat.CritChance_Polearms,        Stat.CritDamage_Polearms,        Stat.StunChance_Polearms,        Stat.Stagger_Polearms } },
            { WeaponKind.Spears,          new[] { Stat.CritChance_Spears,          Stat.CritDamage_Spears,          Stat.StunChance_Spears,          Stat.Stagger_Spears } },
            { WeaponKind.Axes,            new[] { Stat.CritChance_Axes,            Stat.CritDamage_Axes,            Stat.StunChance_Axes,            Stat.Stagger_Axes } },
            { WeaponKind.Unarmed,         new[] { Stat.CritChance_Unarmed,         Stat.CritDamage_Unarmed,         Stat.StunChance_Unarmed,         Stat.Stagger_Unarmed } },
            { WeaponKind.Bows,            new[] { Stat.CritChance_Bows,            Stat.CritDamage_Bows,            Stat.StunChance_Bows,            Stat.Stagger_Bows } },
            { WeaponKind.Crossbows,       new[] { Stat.CritChance_Crossbows,       Stat.CritDamage_Crossbows,       Stat.StunChance_Crossbows,       Stat.Stagger_Crossbows } },
            { WeaponKind.ElementalMagic,  new[] { Stat.CritChance_ElementalMagic,  Stat.CritDamage_ElementalMagic,  Stat.StunChance_ElementalMagic,  Stat.Stagger_ElementalMagic } },
            { WeaponKind.BloodMagic,      new[] { Stat.CritChance_BloodMagic,      Stat.CritDamage_BloodMagic,      Stat.StunChance_BloodMagic,      Stat.Stagger_BloodMagic } },
            { WeaponKind.Pickaxes,        new[] { Stat.CritChance_Pickaxes,        Stat.CritDamage_Pickaxes,        Stat.StunChance_Pickaxes,        Stat.Stagger_Pickaxes } },
            { WeaponKind.BareHands,       new[] { Stat.CritChance_BareHands,       Stat.CritDamage_BareHands,       Stat.StunChance_BareHands,       Stat.Stagger_BareHands } },
            { WeaponKind.Bombs,           new[] { Stat.CritChance_Bombs,           Stat.CritDamage_Bombs,           Stat.StunChance_Bombs,           Stat.Stagger_Bombs } },
            { WeaponKind.Scepters,        new[] { Stat.CritChance_Scepters,        Stat.CritDamage_Scepters,        Stat.StunChance_Scepters,        Stat.Stagger_Scepters } },
            { WeaponKind.Traps,           new[] { Stat.CritChance_Traps,           Stat.CritDamage_Traps,           Stat.StunChance_Traps,           Stat.Stagger_Traps } },
        };

        // Flat-vocabulary group bonuses (damage, attack speed, cost) keyed by group; a group absent from
        // a kind carries no stat there and reads zero.
        static readonly Dictionary<WeaponGroup, Stat?[]> groupStats = new Dictionary<WeaponGroup, Stat?[]>
        {
            { WeaponGroup.OneHanded,  new Stat?[] { Stat.Dmg_OneHanded,  Stat.Spd_OneHanded,  Stat.Cost_OneHanded } },
            { WeaponGroup.TwoHanded,  new Stat?[] { Stat.Dmg_TwoHanded,  Stat.Spd_TwoHanded,  Stat.Cost_TwoHanded } },
            { WeaponGroup.Paired,     new Stat?[] { Stat.Dmg_Paired,     Stat.Spd_Paired,     Stat.Cost_Paired } },
            { WeaponGroup.Shooting,   new Stat?[] { Stat.Dmg_Shooting,   null,               Stat.Cost_Shooting } },
            { WeaponGroup.Magical,    new Stat?[] { Stat.Dmg_Magical,    Stat.Spd_Magical,    Stat.Cost_Magical } },
            { WeaponGroup.Throwing,   new Stat?[] { Stat.Dmg_Throwing,   Stat.Spd_Throwing,   Stat.Cost_Throwing } },
        };

        // Group critical chance and critical damage, keyed by group.
        static readonly Dictionary<WeaponGroup, Stat[]> groupCrit = new Dictionary<WeaponGroup, Stat[]>
        {
            { WeaponGroup.OneHanded,  new[] { Stat.CritChance_OneHanded,  Stat.CritDamage_OneHanded } },
            { WeaponGroup.TwoHanded,  new[] { Stat.CritChance_TwoHanded,  Stat.CritDamage_TwoHanded } },
            { WeaponGroup.Paired,     new[] { Stat.CritChance_Paired,     Stat.CritDamage_Paired } },
            { WeaponGroup.Shooting,   new[] { Stat.CritChance_Shooting,   Stat.CritDamage_Shooting } },
            { WeaponGroup.Magical,    new[] { Stat.CritChance_Magical,    Stat.CritDamage_Magical } },
            { WeaponGroup.Throwing,   new[] { Stat.CritChance_Throwing,   Stat.CritDamage_Throwing } },
        };

        // The same three-writing model per kind's flat power: a kind's one distinct damage and
        // speed stat, orthogonal to the group sets, present for every weapon of the kind and absent
        // where the kind defines none.
        // Bows, crossbows and staves author no flat attack-speed stat and read zero there.
        static readonly Dictionary<WeaponKind, Stat[]> kindPower = new Dictionary<WeaponKind, Stat[]>
        {
            { WeaponKind.Swords,          new[] { Stat.Dmg_Swords,          Stat.Spd_Swords } },
            { WeaponKind.Knives,          new[] { Stat.Dmg_Knives,          Stat.Spd_Knives } },
            { WeaponKind.Clubs,           new[] { Stat.Dmg_Clubs,           Stat.Spd_Clubs } },
            { WeaponKind.Polearms,        new[] { Stat.Dmg_Polearms,        Stat.Spd_Polearms } },
            { WeaponKind.Spears,          new[] { Stat.Dmg_Spears,          Stat.Spd_Spears } },
            { WeaponKind.Axes,            new[] { Stat.Dmg_Axes,            Stat.Spd_Axes } },
            { WeaponKind.Unarmed,         new[] { Stat.Dmg_Unarmed,         Stat.Spd_Unarmed } },
            { WeaponKind.BareHands,       new[] { Stat.Dmg_Unarmed,         Stat.Spd_Unarmed } },
            { WeaponKind.Pickaxes,        new[] { Stat.Dmg_Pickaxes,        Stat.Spd_Pickaxes } },
            { WeaponKind.Bows,            new[] { Stat.Dmg_Bows } },
            { WeaponKind.Crossbows,       new[] { Stat.Dmg_Crossbows } },
            { WeaponKind.ElementalMagic,  new[] { Stat.Dmg_ElementalMagic } },
            { WeaponKind.BloodMagic,      new[] { Stat.Dmg_BloodMagic } },
            { WeaponKind.Scepters,        new[] { Stat.Dmg_Scepters, Stat.Spd_Scepters } },
            { WeaponKind.Traps,           new[] { Stat.Dmg_Traps,    Stat.Spd_Traps } },
        };

        /// <summary>
        /// Per-kind cost stats. BareHands, Unarmed, Pickaxes and Bombs have no entry here.
        /// </summary>
        static readonly Dictionary<WeaponKind, Stat> kindCost = new Dictionary<WeaponKind, Stat>
        {
            { WeaponKind.Swords,          Stat.Cost_Swords },
            { WeaponKind.Knives,          Stat.Cost_Knives },
            { WeaponKind.Clubs,           Stat.Cost_Clubs },
            { WeaponKind.Polearms,        Stat.Cost_Polearms },
            { WeaponKind.Spears,          Stat.Cost_Spears },
            { WeaponKind.Axes,            Stat.Cost_Axes },
            { WeaponKind.Bows,            Stat.Cost_Bows },
            { WeaponKind.Crossbows,       Stat.Cost_Crossbows },
            { WeaponKind.ElementalMagic,  Stat.Cost_ElementalMagic },
            { WeaponKind.BloodMagic,      Stat.Cost_BloodMagic },
            { WeaponKind.Scepters,        Stat.Cost_Scepters },
            { WeaponKind.Traps,           Stat.Cost_Traps },
        };
    }
}
