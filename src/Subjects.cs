/*
 * A value-type set of Subject members packed as bits into nine 64-bit words, for enum values 0 to
 * 575, together with modifiers: a slotted-only flag, up to two required subjects, a trigger and a
 * filter. Builders (Of, Add, AddAll, TypesOn, WeaponOnly, Fighting, Weapon, KindOnly) set bits
 * from lists, hit damage or a WeaponProfile. The modifier methods copy the struct and change one
 * field, so the original is never altered. Fits tests one subject, with special cases for Ailment
 * and TwoHandedMelee. FitsAll matches a whole array group by group through SubjectGroups.
 */
using System;
using PassiveTree.Gems;

namespace PassiveTree
{
    /// <summary>
    /// A set of subjects: what a rune can be placed on, and therefore what it is allowed
    /// to apply to. Besides the bits it can carry a required pair, a slotted-only flag,
    /// a trigger and a filter.
    /// </summary>
    public struct Subjects
    {
        /// <summary>
        /// Word n holds enum values 64n to 64n+63: low holds 0–63, high 64–127, and so on up to
        /// ninth, which holds 512–575.
        /// </summary>
        ulong low, high, upper, top, fifth, sixth, seventh, eighth, ninth;
        bool onlySlotted;
        /// <summary>
        /// Subject.None, the default, means no requirement.
        /// </summary>
        Subject requiredOne, requiredTwo;
        Trigger onEvent;
        Func<Subject[], bool> filter;

        /// <summary>
        /// The default value: no bits, not slotted-only, no requirement, no trigger and a null
        /// filter.
        /// </summary>
        public static readonly Subjects None;

        public static Subjects Of(params Subject[] list)
        {
            Subjects s = default(Subjects);
            // A null list gives the empty set, and Subject.None entries are dropped by Add.
            if (list != null) foreach (Subject x in list) s.Add(x);
            return s;
        }

        public void Add(Subject x)
        {
            // None is never stored, so asking Fits about None is answered without looking at any
            // bits.
            if (x == Subject.None) return;

            // The enum value is the bit index; for example, value 130 lands in upper at bit 2.
            int bit = (int)x;

            if (bit < 64) { low |= (1UL << bit); return; }

            if (bit < 128) { high |= (1UL << (bit - 64)); return; }

            if (bit < 192) { upper |= (1UL << (bit - 128)); return; }

            if (bit < 256) { top |= (1UL << (bit - 192)); return; }

            if (bit < 320) { fifth |= (1UL << (bit - 256)); return; }

            if (bit < 384) { sixth |= (1UL << (bit - 320)); return; }

            if (bit < 448) { seventh |= (1UL << (bit - 384)); return; }

            if (bit < 512) { eighth |= (1UL << (bit - 448)); return; }

            if (bit < 576) { ninth |= (1UL << (bit - 512)); return; }

            // Values of 576 or more have no word and throw.
            throw new ArgumentOutOfRangeException("x");
        }
        /// <summary>
        /// Combines only the bits. The slotted flag, requirements, trigger and filter are kept from
        /// this set, not taken from other.
        /// </summary>
        public void AddAll(Subjects other)
        {
            low |= other.low; high |= other.high; upper |= other.upper; top |= other.top;
            fifth |= other.fifth; sixth |= other.sixth; seventh |= other.seventh; eighth |= other.eighth;
            ninth |= other.ninth;
        }

        /// <summary>
        /// A slotted copy that also needs one or two given subjects to be among those it
        /// is matched against.
        /// </summary>
        public Subjects Require(Subject one, Subject two = Subject.None)
        {
            // Require also makes the copy slotted-only.
            Subjects s = Slotted(); s.requiredOne = one; s.requiredTwo = two; return s;
        }

        public Subjects Slotted()
        {
            Subjects s = this; s.onlySlotted = true; return s;
        }

        public Subjects On(Trigger after)
        {
            Subjects s = this; s.onEvent = after; return s;
        }
        public Subjects Where(Func<Subject[], bool> f)
        {
            Subjects s = this; s.filter = f; return s;
        }
        /// <summary>Whatever the filter says, or true when there is none.</summary>
        public bool Accepts(Subject[] overs)
        {
            // Unrelated to the bits: a null filter accepts every array.
            return filter == null || filter(overs);
        }

        public Trigger Event { get { return onEvent; } }
        public bool OnlySlotted { get { return onlySlotted; } }

        /// <summary>
        /// Looks only at the bits, so a set carrying just a flag, trigger or filter still counts as
        /// Empty.
        /// </summary>
        public bool Empty
        {
            get
            {
                return low == 0 && high == 0 && upper == 0 && top == 0
                    && fifth == 0 && sixth == 0 && seventh == 0 && eighth == 0 && ninth == 0;
            }
        }

        public bool Fits(Subject x)
        {
            // A None subject fits any set, even an empty one.
            if (x == Subject.None) return true;
            // Ailment fits any single ailment.
            if (x == Subject.Ailment) return Has(Subject.Ailment) || Has(Subject.Bleeding) || Has(Subject.Burning)
                || Has(Subject.Poisoning) || Has(Subject.Chill) || Has(Subject.Shock)
                || Has(Subject.Corrosion) || Has(Subject.Impale);

            // A two-handed melee weapon is two-handed AND a melee weapon; otherwise its own bit decides.
            if (x == Subject.TwoHandedMelee && Fits(Subject.TwoHanded) && Fits(Subject.Melee)) return true;
            int bit = (int)x;
            if (bit < 64) return (low & (1UL << bit)) != 0;
            if (bit < 128) return (high & (1UL << (bit - 64))) != 0;
            if (bit < 192) return (upper & (1UL << (bit - 128))) != 0;
            if (bit < 256) return (top & (1UL << (bit - 192))) != 0;
            if (bit < 320) return (fifth & (1UL << (bit - 256))) != 0;
            if (bit < 384) return (sixth & (1UL << (bit - 320))) != 0;
            if (bit < 448) return (seventh & (1UL << (bit - 384))) != 0;
            if (bit < 512) return (eighth & (1UL << (bit - 448))) != 0;
            // In the last word, a cleared bit can still fit when GemScope.Fits accepts the
            // subject.
            if (bit < 576) return (ninth & (1UL << (bit - 512))) != 0 || GemScope.Fits(x);
            // Values past 575 simply don't fit here, where Add would throw.
            return false;
        }

        /// <summary>
        /// A raw bit test with no special cases. Fits uses it for the Ailment check, since calling
        /// Fits(Subject.Ailment) there would recurse forever.
        /// </summary>
        bool Has(Subject x)
        {
            int bit = (int)x;
            if (bit < 64) return (low & (1UL << bit)) != 0;
            if (bit < 128) return (high & (1UL << (bit - 64))) != 0;
            if (bit < 192) return (upper & (1UL << (bit - 128))) != 0;
            if (bit < 256) return (top & (1UL << (bit - 192))) != 0;
            if (bit < 320) return (fifth & (1UL << (bit - 256))) != 0;
            if (bit < 384) return (sixth & (1UL << (bit - 320))) != 0;
            if (bit < 448) return (seventh & (1UL << (bit - 384))) != 0;
            if (bit < 512) return (eighth & (1UL << (bit - 448))) != 0;
            if (bit < 576) return (ninth & (1UL << (bit - 512))) != 0;
            return false;
        }

        // Grip and Target subjects must each fit; any other group is satisfied by any one
        // of its subjects.
        static bool AllOf(SubjectGroup g)
        {
            return g == SubjectGroup.Grip || g == SubjectGroup.Target;
        }

        /// <summary>
        /// With no subjects at all, only a set that isn't slotted-only fits. Otherwise every
        /// group asked for must be satisfied, and both required subjects must be among them.
        /// </summary>
        public bool FitsAll(Subject[] all)
        {
            // Only a set that isn't slotted-only fits a null or empty array, so a slotted set
            // never fits a bare hit.
            if (all == null || all.Length == 0) return !onlySlotted;
            // An unset requirement counts as already met.
            bool one = requiredOne == Subject.None;
            bool two = requiredTwo == Subject.None;
            int requested = 0, satisfied = 0;
            foreach (Subject g in all)
            {
                // Each group gets one bit in an int mask, so requested and satisfied can be
                // compared in one step at the end.
                int bit = 1 << (int)SubjectGroups.Of(g);
                bool fits = Fits(g);
                // In Grip and Target, one subject that doesn't fit rejects the whole array at
                // once.
                if (AllOf(SubjectGroups.Of(g)) && !fits) return false;
                requested |= bit;
                // In other groups a miss is only noted. For example, with two subjects of the same
                // group and only one fitting, requested and satisfied both get that group's bit
                // and still match.
                if (!fits) continue;
                satisfied |= bit;
                if (g == requiredOne) one = true;
                if (g == requiredTwo) two = true;
            }
            // Fits only when every group asked for had at least one fitting subject and both
            // requirements turned up among the fitting ones.
            return requested == satisfied && one && two;
        }

        /// <summary>
        /// The damage-type subjects a hit of this shape carries.
        /// </summary>
        public static Subjects TypesOn(HitData.DamageTypes d)
        {
            Subjects s = default(Subjects);
            // Only positive amounts count, so zero or negative parts add nothing. A hit of 10
            // blunt and 5 fire gives Blunt, Physical, Fire and Elemental.
            if (d.m_blunt > 0) s.Add(Subject.Blunt);
            if (d.m_slash > 0) s.Add(Subject.Slashing);
            if (d.m_pierce > 0) s.Add(Subject.Piercing);
            // Untyped m_damage also counts as Physical, even though it adds no specific physical
            // type.
            if (d.m_blunt > 0 || d.m_slash > 0 || d.m_pierce > 0 || d.m_damage > 0) s.Add(Subject.Physical);

            if (d.m_fire > 0) s.Add(Subject.Fire);
            if (d.m_frost > 0) s.Add(Subject.Frost);
            if (d.m_lightning > 0) s.Add(Subject.Lightning);
            if (d.m_fire > 0 || d.m_frost > 0 || d.m_lightning > 0) s.Add(Subject.Elemental);

            if (d.m_poison > 0) s.Add(Subject.Poison);
            if (d.m_spirit > 0) s.Add(Subject.Spirit);
            return s;
        }

        /// <summary>
        /// A weapon's kind, hands and groups, without the way it is fought with.
        /// </summary>
        public static Subjects WeaponOnly(WeaponProfile p)
        {
            Subjects s = default(Subjects);

            AddKind(ref s, p);

            // Hand counts come from WeaponAffixes.StatGroups, while Shooting, Magical and Throwing
            // are read straight from p.Groups.
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.OneHanded) != 0) s.Add(Subject.OneHanded);
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.TwoHanded) != 0) s.Add(Subject.TwoHanded);
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.Paired) != 0) s.Add(Subject.Paired);
            if ((p.Groups & WeaponGroup.Shooting) != 0) s.Add(Subject.Shooting);
            if ((p.Groups & WeaponGroup.Magical) != 0) s.Add(Subject.Magical);
            if ((p.Groups & WeaponGroup.Throwing) != 0) s.Add(Subject.Throwing);
            // Elemental and blood magic weapons, by bonus kind, also count as Staves.
            if (WeaponAffixes.BonusKind(p) == WeaponKind.ElementalMagic
                || WeaponAffixes.BonusKind(p) == WeaponKind.BloodMagic) s.Add(Subject.Staves);
            return s;
        }

        /// <summary>
        /// WeaponOnly plus the combat category the weapon is fought with.
        /// </summary>
        public static Subjects Fighting(WeaponProfile p)
        {
            Subjects s = WeaponOnly(p);
            // Categories other than these three add no combat subject.
            switch (p.Combat)
            {
                case CombatCategory.Melee: s.Add(Subject.Melee); break;
                case CombatCategory.Ranged: s.Add(Subject.Ranged); break;
                case CombatCategory.Spell: s.Add(Subject.Spell); break;
            }
            return s;
        }

        public static Subjects Weapon(WeaponProfile p, bool alternate = false)
        {
            // Every set built here contains Attack, and is otherwise the same as Fighting except
            // for the extra Cast below.
            Subjects s = Of(Subject.Attack);
            AddKind(ref s, p);

            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.OneHanded) != 0) s.Add(Subject.OneHanded);
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.TwoHanded) != 0) s.Add(Subject.TwoHanded);
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.Paired) != 0) s.Add(Subject.Paired);
            if ((p.Groups & WeaponGroup.Shooting) != 0) s.Add(Subject.Shooting);
            if ((p.Groups & WeaponGroup.Magical) != 0) s.Add(Subject.Magical);
            if ((p.Groups & WeaponGroup.Throwing) != 0) s.Add(Subject.Throwing);
            if (WeaponAffixes.BonusKind(p) == WeaponKind.ElementalMagic
                || WeaponAffixes.BonusKind(p) == WeaponKind.BloodMagic) s.Add(Subject.Staves);

            switch (p.Combat)
            {
                case CombatCategory.Melee: s.Add(Subject.Melee); break;
                case CombatCategory.Ranged: s.Add(Subject.Ranged); break;
                // Here Spell also adds Cast, which Fighting does not.
                case CombatCategory.Spell: s.Add(Subject.Spell); s.Add(Subject.Cast); break;
            }
            return s;
        }

        static void AddKind(ref Subjects s, WeaponProfile p)
        {
            // A plain weapon adds its kind's subject. A custom one adds its own subject, plus the
            // subject of the kind it borrows bonuses from; for example, a custom weapon borrowing
            // Swords gets both.
            if (p.Custom == null) { s.Add(OfKind(p.Kind)); return; }
            s.Add(p.Custom.Subject);
            if (p.Custom.BonusesFrom != WeaponKind.None) s.Add(OfKind(p.Custom.BonusesFrom));
        }

        public static Subjects KindOnly(WeaponProfile p)
        {
            Subjects s = default(Subjects);
            AddKind(ref s, p);
            return s;
        }

        /// <summary>
        /// The subject a weapon's chip highlights by: a custom weapon borrowing a real kind's
        /// bonuses reads as that kind, not as its own.
        /// </summary>
        public static Subject BonusChip(WeaponProfile p)
        {
            // A custom weapon with no borrowed kind highlights by its own subject.
            if (p.Custom != null)
                return p.Custom.BonusesFrom == WeaponKind.None ? p.Custom.Subject : OfKind(p.Custom.BonusesFrom);
            return OfKind(p.Kind);
        }
        public static Subject OfKind(WeaponKind kind)
        {
            // A custom kind that CustomKinds can't resolve maps to None, which Add then ignores.
            if (CustomKinds.IsCustom(kind)) return CustomKinds.Of(kind)?.Subject ?? Subject.None;
            switch (kind)
            {
                case WeaponKind.Swords: return Subject.Swords;
                case WeaponKind.Knives: return Subject.Knives;
                case WeaponKind.Clubs: return Subject.Clubs;
                case WeaponKind.Polearms: return Subject.Polearms;
                case WeaponKind.Spears: return Subject.Spears;
                case WeaponKind.Axes: return Subject.Axes;
                case WeaponKind.Bows: return Subject.Bows;
                case WeaponKind.Crossbows: return Subject.Crossbows;
                case WeaponKind.ElementalMagic: return Subject.ElementalMagic;
                case WeaponKind.BloodMagic: return Subject.BloodMagic;
                case WeaponKind.Scepters: return Subject.Scepters;
                case WeaponKind.Traps: return Subject.Traps;
                case WeaponKind.Pickaxes: return Subject.Pickaxes;
                case WeaponKind.Bombs: return Subject.Bombs;
                case WeaponKind.Torch: return Subject.Torch;
                // Unarmed and BareHands both map to Fists. Kinds not listed give None.
                case WeaponKind.Unarmed:
                case WeaponKind.BareHands: return Subject.Fists;
                default: return Subject.None;
            }
        }
    }
}
