/*
 * Works out an item's tag set from what its game data says it does, so that modifiers can test a
 * tag with Has. Of is the entry point: it returns an empty set for an item with no shared data.
 * Otherwise it reuses a set cached on the item's SharedData, rebuilding when the custom-kind
 * generation has moved on. Build then classifies the item in a fixed order: the mirror
 * short-circuit, then work role, item type, the various accessory checks, weapon-only tags, shield
 * tags and finally defence tags. WithDefence derives an uncached copy with different defence tags,
 * and Known checks the tag names that clauses may use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Gems;

namespace PassiveTree.Loot
{
    /// <summary>
    /// The tags an item carries — what a mod "applies to". A clause says what it needs with tags, and
    /// tags come from what the item *is*, never from how it was named.
    /// </summary>
    public sealed class ItemTags
    {
        /// <summary>
        /// Filled only while Build or WithDefence is making a new instance; a set handed out by Of
        /// may be cached and shared, and none of the shown code adds to it afterwards.
        /// </summary>
        private readonly HashSet<string> set = new HashSet<string>();

        /// <summary>
        /// The tag set for an item, cached against its SharedData and rebuilt when the custom kinds change.
        /// </summary>
        public static ItemTags Of(ItemDrop.ItemData item)
        {
            // A null item or null shared data gets a fresh empty set that is never cached, so Has
            // is false for every tag.
            if (item?.m_shared == null)
            {
                return new ItemTags();
            }

            // A piece with its own defence base does not share the tags cached on its SharedData.
            bool keyed = !(item.m_customData != null && item.m_customData.ContainsKey("pov.defence.base"));
            if (keyed && bySharedData.TryGetValue(item.m_shared, out ItemTags cached))
            {
                // Kind tags depend on which custom kinds are loaded, so a set built under an older
                // CustomKinds.Generation is stale even though the shared data is unchanged.
                if (cached.gen == CustomKinds.Generation)
                {
                    return cached;
                }

                // The stale entry must be removed first, because ConditionalWeakTable.Add throws
                // on a key that is already present.
                bySharedData.Remove(item.m_shared);
            }

            ItemTags tags = Build(item);
            // Stamp the generation before caching, so the check at the top can tell fresh from
            // stale next time.
            tags.gen = CustomKinds.Generation;
            if (keyed)
            {
                try
                {
                    bySharedData.Add(item.m_shared, tags);
                }
                catch (ArgumentException)
                {
                    // Another thread built these tags first; its entry is as good as ours.
                }
            }

            return tags;
        }

        // The custom kind generation these tags were built against.
        private int gen;

        /// <summary>The name of the drop prefab these tags were built for.</summary>
        internal string BaseId;

        /// <summary>Whether this item carries a tag.</summary>
        public bool Has(string tag) => set.Contains(tag);

        /// <summary>The whole set.</summary>
        public IEnumerable<string> All => set;

        /// <summary>The whole set, sorted and joined.</summary>
        public override string ToString()
        {
            // Sorting with ordinal comparison makes the text independent of hash-set order;
            // {"weapon","melee","damage.fire"} prints as "damage.fire melee weapon".
            List<string> sorted = new List<string>(set);
            sorted.Sort(StringComparer.Ordinal);
            return string.Join(" ", sorted.ToArray());
        }

        /// <summary>The fixed tags a clause may name; a "kind." tag is known when it names a weapon kind
        /// or a loaded custom kind.</summary>
        private static readonly HashSet<string> known = new HashSet<string>
        {
            "weapon", "armour", "shield", "tool", "torch", "trinket", "utility", "quiver",
            "slot.helmet", "slot.chest", "slot.legs", "slot.cape",
            "one_handed", "two_handed", "paired", "shooting", "magical", "throwing",
            "melee", "ranged", "spell",
            "can_parry", "can_block", "can_reload", "can_cast", "can_alt_attack",
            "uses.stamina", "uses.eitr", "uses.health",
            "damage.blunt", "damage.slash", "damage.pierce", "damage.physical",
            "damage.fire", "damage.frost", "damage.lightning", "damage.elemental",
            "damage.poison", "damage.spirit",
            "def.armour", "def.evasion", "def.rune_shield",
            "builds", "fishing", "profession", "work.builder", "work.soil", "work.plant",
            "work.reap", "work.chisel",
            "shield.tower", "shield.buckler", "shield.round", "shield.magic",
            "ward.amber", "ward.elder-eye", "ward.mire", "ward.crystal",
            "ward.briar", "ward.seeker", "ward.ember", "ward.norn",
            "caster.profile", "caster.fire", "caster.frost", "caster.lightning",
            "caster.physical", "caster.poison", "caster.spirit", "caster.area", "caster.projectile",
            "jewel", "jewel.str", "jewel.dex", "jewel.int",
            "jewel.str-dex", "jewel.dex-int", "jewel.str-int",
            "belt", "ring", "jewellery", "ring.fire", "ring.frost", "ring.lightning",
            "ring.poison", "ring.physical", "ring.spirit",
            "trinket.fire", "trinket.frost", "trinket.lightning", "trinket.poison",
            "trinket.physical", "trinket.spirit", "trinket.ranged",
            "durable", "summon", "ballista", "ward", "finder", "demister", "light", "mirror",
        };

        /// <summary>
        /// Substring(5) strips "kind.". The rest must parse case-sensitively as a WeaponKind other
        /// than None, or match a loaded custom kind. So "kind.None" is rejected unless a custom
        /// kind carries that id.
        /// </summary>
        public static bool Known(string tag) =>
            known.Contains(tag)
            || (tag.StartsWith("kind.", StringComparison.Ordinal)
                && ((Enum.TryParse(tag.Substring(5), false, out WeaponKind kind) && kind != WeaponKind.None)
                    || CustomKinds.Find(tag.Substring(5)) != null));

        /// <summary>
        /// The weak table keys on the SharedData object, so an entry lives only as long as that
        /// shared data does, and the cache never keeps it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemTags> bySharedData =
            new ConditionalWeakTable<ItemDrop.ItemData.SharedData, ItemTags>();

        // The damage tags, each added when the weapon's damage fits its subject.
        private static readonly (Subject Subject, string Tag)[] DamageTags =
        {
            (Subject.Blunt, "damage.blunt"),
            (Subject.Slashing, "damage.slash"),
            (Subject.Piercing, "damage.pierce"),
            (Subject.Physical, "damage.physical"),
            (Subject.Fire, "damage.fire"),
            (Subject.Frost, "damage.frost"),
            (Subject.Lightning, "damage.lightning"),
            (Subject.Elemental, "damage.elemental"),
            (Subject.Poison, "damage.poison"),
            (Subject.Spirit, "damage.spirit"),
        };

        /// <summary>
        /// Whether an item is a utility: a wisp, a torch carried for its light, or a utility-slot piece
        /// that is not a belt, a ring or a quiver.
        /// </summary>
        public static bool IsUtility(ItemDrop.ItemData item)
        {
            // Checked in order: a wisp is a utility whatever its item type. A torch is decided by
            // CarriedLight alone. Any other item is a utility only if it is in the utility slot
            // and is not a belt, ring or quiver.
            ItemDrop.ItemData.SharedData s = item?.m_shared;
            if (s == null)
            {
                return false;
            }

            if (IsWisplight(item))
            {
                return true;
            }

            if (s.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            {
                // A torch that deals damage returns false here and never reaches the utility-slot
                // test.
                return CarriedLight(s);
            }

            return s.m_itemType == ItemDrop.ItemData.ItemType.Utility
                && !Belts.Is(item) && !Rings.Is(item) && !Quivers.Is(item);
        }

        /// <summary>A wisp light, recognised by its demister effect or its dropped prefab.</summary>
        internal static bool IsWisplight(ItemDrop.ItemData item) =>
            item?.m_shared?.m_equipStatusEffect is SE_Demister || item?.m_dropPrefab?.name == "Demister";

        /// <summary>A torch that deals no damage is carried for its light.</summary>
        private static bool CarriedLight(ItemDrop.ItemData.SharedData s) =>
            s.m_damages.GetTotalDamage() <= 0f;

        /// <summary>What a tool is FOR, by what it DOES: fishing, carving, reaping, building, soil work or
        /// planting. Null for anything that is not a tool, and for the ballista hammer.</summary>
        internal static string WorkRole(ItemDrop.ItemData item)
        {
            // Reads m_shared without a null check, so callers pass an item whose shared data is
            // set; Build is only reached from Of after that check.
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // Fishing, chisel and reaping are tested before the Tool type check. An item of
            // another type that fishes, chisels or harvests still gets a work role, and Build then
            // never treats it as a weapon.
            if (ProjectileMods.IsFishingRod(s))
            {
                return "fishing";
            }
            if (s.m_skillType == Skills.SkillType.None && RuneVein.ChiselOf(item) != null)
            {
                return "work.chisel";
            }
            if (s.m_attack?.m_harvest == true
                && (s.m_skillType == Skills.SkillType.Farming
                    || s.m_skillType == Skills.SkillType.None
                    || s.m_itemType == ItemDrop.ItemData.ItemType.Tool))
            {
                return "work.reap";
            }
            // From here only Tool-typed items go on. The ballista hammer returns null, so it gets
            // no "profession" tag, though Build's type switch still gives it "tool".
            if (s.m_itemType != ItemDrop.ItemData.ItemType.Tool || Ballista.IsHammer(item))
            {
                return null;
            }
            PieceTable table = s.m_buildPieces;
            if (table == null)
            {
                // A Tool with no build table has no further clue and is just "tool".
                return "tool";
            }
            // The stock build, soil and planting tools are recognised by their names before any
            // piece scan.
            if (s.m_name == "$item_hammer")
            {
                return "work.builder";
            }
            if (s.m_name == "$item_hoe")
            {
                return "work.soil";
            }
            if (s.m_name == "$item_cultivator")
            {
                return "work.plant";
            }

            // Any other table: by what its pieces do.
            bool dig = false, build = false;
            // The first plant piece decides at once. Otherwise a buildable piece outranks a
            // terrain one. A table with one TerrainOp piece and one WearNTear piece gives
            // "work.builder", only TerrainOp pieces give "work.soil", and neither gives "tool".
            if (table.m_pieces != null)
            {
                foreach (UnityEngine.GameObject p in table.m_pieces)
                {
                    if (p == null)
                    {
                        continue;
                    }
                    if (p.GetComponent<Plant>() != null)
                    {
                        return "work.plant";
                    }
                    dig |= p.GetComponent<TerrainOp>() != null;
                    build |= p.GetComponent<WearNTear>() != null;
                }
            }
            if (build)
            {
                return "work.builder";
            }
            return dig ? "work.soil" : "tool";
        }

        /// <summary>
        /// Expects non-null shared data, as Of guarantees. BaseId is the drop prefab's name, or
        /// null when there is none, which later leaves a magic shield with no profile lookup by
        /// base.
        /// </summary>
        private static ItemTags Build(ItemDrop.ItemData item)
        {
            ItemTags t = new ItemTags { BaseId = item.m_dropPrefab != null ? item.m_dropPrefab.name : null };

            ItemDrop.ItemData.SharedData s = item.m_shared;
            ItemDrop.ItemData.ItemType type = s.m_itemType;

            void Add(string tag) => t.set.Add(tag);

            // A full mirror totem carries only "mirror": no type, weapon, shield or defence tags.
            if (MirrorTotem.IsFull(item))
            {
                Add("mirror");
                return t;
            }

            // Work before weaponhood: a tool with a work role is never a weapon.
            string work = WorkRole(item);
            // "tool" may be added again by the type switch below; the set simply ignores the
            // duplicate.
            if (work != null)
            {
                Add("tool");
                Add("profession");
                Add(work);
            }

            // What a sword IS — asked of the game by the skills it uses — never of its name.
            bool weapon = work == null && CraftAttributes.IsWeapon(s)
                && type != ItemDrop.ItemData.ItemType.Shield
                && type != ItemDrop.ItemData.ItemType.Torch
                && type != ItemDrop.ItemData.ItemType.Tool;

            // Item types not listed here, the weapon types among them, add nothing at this step;
            // weapon tags come later from the weapon flag.
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Shield: Add("shield"); break;
                // Uses the same no-damage test as IsUtility, so a damage-free torch carries both
                // "light" and "utility".
                case ItemDrop.ItemData.ItemType.Torch: Add(CarriedLight(s) ? "light" : "torch"); break;
                case ItemDrop.ItemData.ItemType.Tool: Add("tool"); break;
                case ItemDrop.ItemData.ItemType.Trinket:
                    // A trinket carries its own profile tag, if it has one.
                    Add("trinket");
                    string profile = TrinketBase.Profile(item);
                    if (profile != null)
                    {
                        Add(profile);
                    }
                    break;
                case ItemDrop.ItemData.ItemType.Helmet: Add("armour"); Add("slot.helmet"); break;
                case ItemDrop.ItemData.ItemType.Chest: Add("armour"); Add("slot.chest"); break;
                case ItemDrop.ItemData.ItemType.Legs: Add("armour"); Add("slot.legs"); break;
                case ItemDrop.ItemData.ItemType.Shoulder: Add("armour"); Add("slot.cape"); break;
            }

            // "finder" is only ever added alongside "utility".
            if (IsUtility(item))
            {
                Add("utility");
                if (s.m_equipStatusEffect is SE_Finder)
                {
                    Add("finder");
                }
            }
            // Independent of the utility check, though every wisp also passed it and so is already
            // a utility.
            if (IsWisplight(item))
            {
                Add("demister");
            }

            if (Quivers.Is(item))
            {
                Add("quiver");
            }
            if (Belts.Is(item))
            {
                Add("belt");
            }

            if (StarterStaves.IsSummonStaff(item) || Rings.IsSummonRing(item))
            {
                Add("summon");
            }
            if (Ballista.IsHammer(item))
            {
                Add("ballista");
            }

            // The ring's profile is looked up by its drop prefab name; a ring without a profile
            // gets only "ring".
            if (Rings.Is(item))
            {
                Add("ring");
                string ringProfile = Rings.Find(item.m_dropPrefab.name)?.AffixProfile;
                if (ringProfile != null)
                {
                    Add(ringProfile);
                }
            }

            if (Jewellery.Is(item))
            {
                Add("jewellery");
            }

            // Durability-using items are "durable" unless Resurrection.Is claims them.
            if (s.m_useDurability && !Resurrection.Is(item))
            {
                Add("durable");
            }

            // A jewel adds two tags: a jewel whose base is "str-dex" gets "jewel" and
            // "jewel.str-dex".
            string jewel = Jewels.BaseOf(item);
            if (jewel != null)
            {
                Add("jewel");
                Add("jewel." + jewel);
            }

            // Anything with a build table.
            if (s.m_buildPieces != null)
            {
                // Any build table counts, so tools and the ballista hammer get "builds" alongside
                // their other tags.
                Add("builds");
            }

            // Reached only when the item had no work role and is not a shield, torch or tool.
            if (weapon)
            {
                Add("weapon");

                if (!string.IsNullOrEmpty(AltAttacks.Own(s)?.m_attackAnimation))
                {
                    Add("can_alt_attack");
                }

                // Bows, crossbow-skill items and projectile attacks count as ranged. The flag
                // steers the weapon profile and also stops block and parry tags below.
                bool ranged = type == ItemDrop.ItemData.ItemType.Bow || s.m_skillType == Skills.SkillType.Crossbows
                    || ProjectileMods.IsProjectileAttack(s.m_attack);
                // The weapon's kind and grip, judged from how it attacks.
                WeaponProfile profile = WeaponAffixes.For(item, ranged, false);
                // A custom kind adds "kind." plus its id and, when it borrows another kind's
                // bonuses, that kind's enum name too. Such a weapon therefore answers to both, and
                // the enum name matches what Known parses.
                if (profile.Custom != null)
                {
                    Add("kind." + profile.Custom.Id);
                    if (profile.Custom.BonusesFrom != WeaponKind.None)
                    {
                        Add("kind." + profile.Custom.BonusesFrom);
                    }
                }
                else if (profile.Kind != WeaponKind.None)
                {
                    Add("kind." + profile.Kind);
                }
                // The group flags are independent, so one weapon can carry several grip and style
                // tags at once.
                if ((profile.Groups & WeaponGroup.OneHanded) != 0)
                {
                    Add("one_handed");
                }
                if ((profile.Groups & WeaponGroup.TwoHanded) != 0)
                {
                    Add("two_handed");
                }
                if ((profile.Groups & WeaponGroup.Paired) != 0)
                {
                    Add("paired");
                }
                if ((profile.Groups & WeaponGroup.Shooting) != 0)
                {
                    Add("shooting");
                }
                if ((profile.Groups & WeaponGroup.Magical) != 0)
                {
                    Add("magical");
                }
                if ((profile.Groups & WeaponGroup.Throwing) != 0)
                {
                    Add("throwing");
                }
                // Exactly one of the three is added; any combat category other than Ranged or
                // Spell counts as melee.
                Add(profile.Combat == CombatCategory.Ranged ? "ranged"
                    : profile.Combat == CombatCategory.Spell ? "spell" : "melee");

                // A weapon may collect several damage tags; each table entry is kept when
                // Subjects.Fits accepts its subject for the damage the weapon deals.
                Subjects dealt = Subjects.TypesOn(s.m_damages);
                foreach ((Subject subject, string tag) in DamageTags)
                {
                    if (dealt.Fits(subject))
                    {
                        Add(tag);
                    }
                }
                Attack a = s.m_attack;
                if (a != null)
                {
                    if (a.m_requiresReload)
                    {
                        Add("can_reload");
                    }
                    if (a.m_attackStamina > 0)
                    {
                        Add("uses.stamina");
                    }
                    // An eitr cost marks both spending eitr and being able to cast.
                    if (a.m_attackEitr > 0)
                    {
                        Add("uses.eitr");
                        Add("can_cast");
                    }
                    // Either a flat health cost or a percentage cost is enough.
                    if (a.m_attackHealth > 0 || a.m_attackHealthPercentage > 0)
                    {
                        Add("uses.health");
                    }
                }

                // Only a melee weapon blocks or parries.
                if (s.m_blockPower > 0 && !ranged)
                {
                    Add("can_block");
                }
                // The timed-block bonus must be strictly above 1; a bonus of exactly 1 gives no
                // parry tag.
                if (s.m_timedBlockBonus > 1f && !ranged)
                {
                    Add("can_parry");
                }

                // A ward: a staff spell shaped as one, or a weapon recognised by what its attack does.
                if ((StaffSpells.Of(item)?.Shape == StaffSpells.Shape.Ward) || Ward(s))
                {
                    Add("ward");
                }

                // Caster tags for the magic weapon kinds.
                if (profile.Kind == WeaponKind.ElementalMagic || profile.Kind == WeaponKind.BloodMagic
                    || profile.Kind == WeaponKind.Scepters)
                {
                    // The local Add is handed over, so CasterProfiles writes its tags straight
                    // into this set.
                    CasterProfiles.Apply(item, profile.Kind, Add);
                }
            }

            // Shields never reach the weapon block above, so their block and parry tags come only
            // from here and ignore the ranged test.
            if (type == ItemDrop.ItemData.ItemType.Shield)
            {
                // A shield is where block lives — defence equipment, not a weapon kind.
                if (s.m_blockPower > 0f)
                {
                    Add("can_block");
                }
                if (s.m_timedBlockBonus > 1f)
                {
                    Add("can_parry");
                }

                ShieldKind kind = EquipmentDefences.ShieldKindOf(item);
                // Exactly one shield.* tag is added; any kind other than Magic, Tower or Buckler
                // falls to "shield.round".
                Add(kind == ShieldKind.Magic ? "shield.magic"
                    : kind == ShieldKind.Tower ? "shield.tower"
                    : kind == ShieldKind.Buckler ? "shield.buckler" : "shield.round");

                // A magic shield's profile, from its base or, for a unique, from its donor.
                if (kind == ShieldKind.Magic)
                {
                    // The base id is tried first. If that gives nothing and the id starts with
                    // "PT_Unique", the unique's donor base is tried instead; a null BaseId yields
                    // no profile.
                    string profile = MagicShield.ProfileOf(t.BaseId)
                        ?? (t.BaseId != null && t.BaseId.StartsWith("PT_Unique", StringComparison.Ordinal)
                            ? MagicShield.ProfileOf(UniqueGear.Find(t.BaseId)?.Donor) : null);
                    if (profile != null)
                    {
                        Add(profile);
                    }
                }
            }

            // What the piece's defence stat is, for pieces that have a defence base.
            if (EquipmentDefences.HasBase(item))
            {
                // Defence tags come last; a DefenceBase value not listed in AddDefence adds
                // nothing.
                t.AddDefence(EquipmentDefences.Kind(item));
            }

            return t;
        }

        /// <summary>
        /// The ward disposition, by what an attack DOES: no damage of its own, and either no projectile
        /// with an attack type of None, or a projectile that deals no damage and bursts into an
        /// area that applies a shield status effect without damage.
        /// </summary>
        private static bool Ward(ItemDrop.ItemData.SharedData s)
        {
            // Any damage of the weapon's own rules a ward out at once.
            if (s.m_damages.GetTotalDamage() > 0f)
            {
                return false;
            }
            Attack a = s.m_attack;
            UnityEngine.GameObject bolt = a?.m_attackProjectile;
            if (bolt == null)
            {
                // With no projectile, the attack must exist and have type None; a null attack
                // gives null, which does not equal None, so the result is false.
                return a?.m_attackType == Attack.AttackType.None;
            }
            Projectile shot = bolt.GetComponent<Projectile>();
            // A projectile object without a Projectile component is not ruled out here; only its
            // Aoe decides.
            if (shot != null && shot.m_damage.GetTotalDamage() > 0f)
            {
                return false;
            }
            Aoe burst = bolt.GetComponent<Aoe>();
            // The burst must exist, deal no damage and name a status effect.
            if (burst == null || burst.m_damage.GetTotalDamage() > 0f || string.IsNullOrEmpty(burst.m_statusEffect))
            {
                return false;
            }
            // The effect is found by the stable hash of its name; if ObjectDB is not ready, the
            // result is false.
            return ObjectDB.instance?.GetStatusEffect(burst.m_statusEffect.GetStableHashCode()) is SE_Shield;
        }

        /// <summary>Adds the tags of the piece's defence classes.</summary>
        private void AddDefence(DefenceBase kind)
        {
            // The combined bases add both of their tags, so ArmourEvasion gives "def.armour" and
            // "def.evasion".
            switch (kind)
            {
                case DefenceBase.Armour: set.Add("def.armour"); break;
                case DefenceBase.Evasion: set.Add("def.evasion"); break;
                case DefenceBase.RuneShield: set.Add("def.rune_shield"); break;
                case DefenceBase.ArmourEvasion:
                    set.Add("def.armour");
                    set.Add("def.evasion");
                    break;
                case DefenceBase.ArmourRuneShield:
                    set.Add("def.armour");
                    set.Add("def.rune_shield");
                    break;
                case DefenceBase.EvasionRuneShield:
                    set.Add("def.evasion");
                    set.Add("def.rune_shield");
                    break;
            }
        }

        /// <summary>
        /// This tag set with its defence tags replaced by those of <paramref name="kind"/>.
        /// </summary>
        public ItemTags WithDefence(DefenceBase kind)
        {
            // Builds a new, uncached instance and leaves this one untouched.
            // {"armour","slot.chest","def.armour"} with Evasion becomes
            // {"armour","slot.chest","def.evasion"}.
            ItemTags t = new ItemTags { BaseId = BaseId };
            foreach (string tag in set)
            {
                if (!tag.StartsWith("def.", StringComparison.Ordinal))
                {
                    t.set.Add(tag);
                }
            }
            t.AddDefence(kind);
            return t;
        }
    }
}
