using System.Text;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// Renders mods in plain English: condition and gate phrases, slot and source
    /// clauses, and the weapon skills' attribute pillars.
    /// </summary>
    public static partial class StatText {
        /// <summary>Every mod's line, one per row.</summary>
        public static string DescribeAll(System.Collections.Generic.IEnumerable<Mod> mods) {
            var result = new StringBuilder();
            foreach (var m in mods) {
                if (result.Length > 0) result.Append('\n');
                result.Append(DescribeMod(m));
            }
            return result.ToString();
        }

        // --- full gate text ------------------------------------------------------------
        /// <summary>A gate read in full: the standing condition, or the event with its
        /// subject and "recently". <paramref name="instant"/>: drop the freshness window.</summary>
        public static string GateText(Gate g) => GateText(g, false);
        public static string GateText(Gate g, bool instant) {
            if (!g.IsEvent) return ConditionText(g.When, g.Threshold, g.Over);
            // This gate reads from its trigger alone. It ignores the subject and threshold.
            if (g.When == Condition.NextAttackAfter)
                return string.Format(
                    L.Id("ui.stats.next-attack-after", "on your next attack after {0}"),
                    TriggerText.After(g.After));
            string when = TriggerText.Say(g.After);
            if (g.Over != Subject.None) when += " " + SubjectText.Aim(g.Over);
            // Instant gates stop here, before "recently" and any window is added.
            if (instant) return when;
            when += " " + L.Id("ui.stats.recently", "recently");
            // A threshold of zero or less falls back to a 3 s window. A window of exactly 3 s is
            // left unprinted, so only other windows show their length. For example, a threshold of
            // 5 reads "... recently (5 s)", while 0 and 3 both read plain "... recently".
            float s = g.Threshold > 0f ? g.Threshold : 3f;   // 3s is the uses' default window
            return Mathf.Approximately(s, 3f)
                ? when : when + " " + string.Format(L.Id("ui.stats.s", "({0} s)"), Num(s, false));
        }

        public static string ConditionText(Condition c, float threshold)
            => ConditionText(c, threshold, Subject.None);

        /// <summary>A condition phrase with its window made explicit ("on low life (4 s)")
        /// and, for an event, the event named ("taking a critical hit recently").</summary>
        public static string ConditionText(Condition c, float threshold, Subject over) {
            if (c == Condition.Near)
                return over != Subject.None
                    ? string.Format(L.Id("ui.stats.near", "near {0}"), SubjectText.Aim(over))
                    : L.Id("ui.stats.nearby", "nearby");
            // A condition with no phrase in condText renders as an empty string, not as its enum
            // name.
            if (!condText.TryGetValue(c, out string text)) return "";
            string label = string.Format(L.Id("cond." + c, text),
                Mathf.RoundToInt(Mathf.Max(1f, threshold)));
            // This applies to conditions that stand for a past trigger. With a subject, the phrase
            // is rebuilt as the event on that subject, so the condText wording is dropped.
            if (Conditions.After(c, out Trigger t, out float sec)) {
                if (over != Subject.None)
                    label = TriggerText.Say(t) + " " + SubjectText.Aim(over) + " "
                          + L.Id("ui.stats.recently", "recently");
                // A threshold of zero or less uses the condition's own window. As in GateText, a 3
                // s window is left implicit.
                float s = threshold > 0f ? threshold : sec;
                return Mathf.Approximately(s, 3f) ? label
                    : label + " " + string.Format(L.Id("ui.stats.s", "({0} s)"), Num(s, false));
            }
            return label;
        }

        // A subject the statistic's own name already says, so it is not repeated as a slot.
        static bool SubjectInStatName(Stat key, Subject subject) {
            if (subject == Subject.Jump && key == Stat.JumpPct) return true;
            if (subject == Subject.Jump && key == Stat.JumpRangePct) return true;
            if (subject == Subject.Swim && key == Stat.SwimSpeedPct) return true;
            if (subject == Subject.Run && key == Stat.RunStaminaPct) return true;
            return false;
        }

        // A mod's clauses after its one-liner: slots, source, gates and cooldown.
        public static string AffixSuffix(Mod m) => AffixSuffix(m, Subject.None, Subject.None);

        public static string AffixSuffix(Mod m, Subject skip)
            => AffixSuffix(m, skip, Subject.None);

        /// <summary>
        /// <paramref name="skip"/>, <paramref name="skip2"/>: subjects the caller already
        /// named elsewhere and must not repeat as a slot.
        /// </summary>
        public static string AffixSuffix(Mod m, Subject skip, Subject skip2) {
            string s = "";
            // This is true when the mod names FromEquipped or any item type. Both are then folded
            // into one combined clause, not listed as separate slots.
            bool hasEquip = m.Overs != null && (System.Array.IndexOf(m.Overs, Subject.FromEquipped) >= 0
                || System.Array.Exists(m.Overs, o => SubjectGroups.Of(o) == SubjectGroup.ItemType));
            // With FromEquipped the item types read "from equipped ...", otherwise "on ...".
            bool chosen = hasEquip && System.Array.IndexOf(m.Overs, Subject.FromEquipped) >= 0;
            if (m.Overs != null)
                foreach (Subject o in m.Overs) {
                    // ItemType slots and FromEquipped render as the single clause below.
                    if (hasEquip && (o == Subject.FromEquipped || SubjectGroups.Of(o) == SubjectGroup.ItemType)) continue;
                    // Subjects the caller already printed, and subjects the stat's name already
                    // says, are skipped so they are not said twice.
                    if (o == skip || o == skip2 || SubjectInStatName(m.Key, o)) continue;
                    s += " " + SlotTail(o);
                }
            if (hasEquip) {
                var names = new System.Collections.Generic.List<string>();
                foreach (Subject o in m.Overs)
                    if (SubjectGroups.Of(o) == SubjectGroup.ItemType) names.Add(SlotTail(o));
                // FromEquipped with no item types falls back to its own tail. Several names are
                // joined with commas and a final "or". For example, three types read "on A, B or
                // C".
                s += " " + (names.Count == 0 ? SlotTail(Subject.FromEquipped)
                    : string.Format(chosen
                            ? L.Id("ui.stats.from-equipped", "from equipped {0}")
                            : L.Id("ui.stats.on-item-types", "on {0}"),
                        names.Count == 1 ? names[0]
                            : string.Join(", ", names.GetRange(0, names.Count - 1)) + " "
                              + L.Id("ui.stats.or", "or") + " " + names[names.Count - 1]));
            }
            // A constant source has no scaling clause. Every other source adds a "per ..." phrase
            // below.
            if (m.From != AffixSource.Constant) {
                string src = m.From == AffixSource.Stat
                    ? "\"" + Wiki.Bind(ShortName(m.Source), FormatInfo(m.Source).Item1) + "\""
                    : AffixSources.Name(m.From);
                // The two focus sources add nothing here, but a positive Cap still applies below.
                if (m.From == AffixSource.CriticalChanceFocus
                    || m.From == AffixSource.CriticalMultiplierFocus) {
                    // The rider names its own point ("+10% Critical hit chance").
                } else if (m.From == AffixSource.AdditionalProjectilesFromNode
                    || m.From == AffixSource.DistinctAmmunitionFiredRecently
                    || ((m.From == AffixSource.BlocksRecently || m.From == AffixSource.ActiveMeads)
                        && Mathf.Approximately(m.Per, 1f)))
                    s += " " + string.Format(L.Id("ui.stats.per-each", "per {0}"), src);
                else if (m.From == AffixSource.TargetElementalAilments
                    && Mathf.Approximately(m.Per, 1f))
                    s += " " + L.Id("ui.stats.per-elemental-ailment-on-target", "per elemental ailment on the target");
                else if (m.From == AffixSource.TargetImpaleStacks && Mathf.Approximately(m.Per, 1f))
                    s += " " + L.Id("ui.stats.per-impale-on-target", "per impale on the target");
                else if (m.From == AffixSource.StreakLinks)
                    s += " " + (Mathf.Approximately(m.Per, 1f)
                        ? L.Id("ui.stats.per-combo-hit", "per Combo hit")
                        : string.Format(L.Id("ui.stats.per-combo-hits", "per {0} Combo hits"),
                            m.Per.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
                else if (src.StartsWith("%", System.StringComparison.Ordinal))
                    s += " " + string.Format(L.Id("ui.stats.per-percent-of", "per {0}{1}"),
                        m.Per.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), src);
                else
                    s += Mathf.Approximately(m.Per, 1f)
                        ? " " + string.Format(L.Id("ui.stats.per-point-of", "per point of {0}"), src)
                        : " " + string.Format(L.Id("ui.stats.per-points-of", "per {0} points of {1}"),
                            m.Per.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), src);
                // A Cap of zero or less means uncapped and adds no clause.
                if (m.Cap > 0f) s += " " + string.Format(L.Id("ui.stats.up-to", "(up to {0})"),
                    m.Cap.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (m.Gates != null)
                foreach (Gate g in m.Gates)
                    s += " " + (StartedFull(m, g) ?? GateText(g, Instant(m.Key)));
            // A cooldown of zero or less is not shown.
            if (m.Cooldown > 0f)
                s += " " + string.Format(L.Id("ui.stats.cooldown", "(cooldown {0} s)"), Num(m.Cooldown, false));
            return s;
        }

        // A full-start gate on an action stat reads "if started at full <attribute>",
        // never the subject-less "when full <attribute>".
        static string StartedFull(Mod m, Gate g) {
            // This only applies to standing conditions on stats whose canonical key is in
            // ActionStats. Any other case returns null, so the caller falls back to GateText.
            if (g.IsEvent || !ActionStats.Contains(Attrs.Canon(m.Key))) return null;
            switch (g.When) {
                case Condition.FullStamina: return L.Id("cond.started-full-stamina", "if started at full stamina");
                case Condition.FullEitr: return L.Id("cond.started-full-eitr", "if started at full eitr");
                case Condition.FullHealth: return L.Id("cond.started-full-health", "if started at full life");
            }
            return null;
        }

        // Slot wording: damage types read "with <adjective> damage", ailments, staggers
        // and immobilizes "for <adjective>", everything else the subject's own tail.
        static string SlotTail(Subject over) {
            SubjectGroup g = SubjectGroups.Of(over);
            // A damage-type subject without an adjective falls through to its plain tail.
            if (g == SubjectGroup.DamageType && SubjectText.Adjective(over).Length > 0)
                return string.Format(L.Id("ui.stats.with-damage", "with {0} damage"),
                    Wiki.Wrap(over, SubjectText.Adjective(over)));
            if (g == SubjectGroup.Ailment || g == SubjectGroup.Stagger || g == SubjectGroup.Immobilize) {
                if (SubjectText.Adjective(over).Length > 0)
                    return string.Format(L.Id("ui.stats.for-ailment", "for {0}"),
                        Wiki.Wrap(over, SubjectText.Adjective(over)));
            }
            return Wiki.Wrap(over, SubjectText.Tail(over));
        }

        // The moreness sentence: "Condition ×1.25".
        public static string DescribeMore(Stat s, float value) {
            // A stat with no Info entry is described as an ordinary value, not as a multiplier.
            if (!I.TryGetValue(s, out Info d)) return Describe(s, value);
            string path = Standard(s, value, Form.More, null);
            // A non-null standard sentence for the More form takes precedence over the "×"
            // wording.
            if (path != null) return path;
            // The value is the added fraction. For example, 0.25 reads "×1.25" and −0.2 reads
            // "×0.8".
            string r = "×" + (1f + value).ToString("0.##", L.Numbers);
            return string.Format(Say(s, d), r);
        }

        // The damage stat of each weapon skill type.
        public static System.Nullable<Stat> DamageFor(Skills.SkillType t) {
            switch (t) {
                case Skills.SkillType.Swords: return Stat.Dmg_Swords;
                case Skills.SkillType.Knives: return Stat.Dmg_Knives;
                case Skills.SkillType.Clubs: return Stat.Dmg_Clubs;
                case Skills.SkillType.Polearms: return Stat.Dmg_Polearms;
                case Skills.SkillType.Spears: return Stat.Dmg_Spears;
                case Skills.SkillType.Axes: return Stat.Dmg_Axes;
                case Skills.SkillType.Unarmed: return Stat.Dmg_Unarmed;
                case Skills.SkillType.Pickaxes: return Stat.Dmg_Pickaxes;
                case Skills.SkillType.Bows: return Stat.Dmg_Bows;
                case Skills.SkillType.Crossbows: return Stat.Dmg_Crossbows;
                case Skills.SkillType.ElementalMagic: return Stat.Dmg_ElementalMagic;
                case Skills.SkillType.BloodMagic: return Stat.Dmg_BloodMagic;
            }
            // Any skill type not listed here has no damage stat, and the caller gets null.
            return null;
        }

        // The type's attribute pillars: a primary and, for some types, a secondary.
        public static void AttrsFor(Skills.SkillType t, out System.Nullable<Stat> a, out System.Nullable<Stat> b) {
            // Both pillars start out null. Unlisted types therefore have no attribute, and
            // single-pillar types have no secondary.
            a = null; b = null;
            switch (t) {
                case Skills.SkillType.Clubs: a = Stat.AttrMight; break;
                case Skills.SkillType.Pickaxes: a = Stat.AttrMight; break;
                case Skills.SkillType.Bows: a = Stat.AttrFinesse; break;
                case Skills.SkillType.Unarmed: a = Stat.AttrFinesse; break;
                case Skills.SkillType.ElementalMagic: a = Stat.AttrSpirit; break;
                case Skills.SkillType.BloodMagic: a = Stat.AttrSpirit; break;
                case Skills.SkillType.Swords: a = Stat.AttrMight; b = Stat.AttrSpirit; break;
                case Skills.SkillType.Polearms: a = Stat.AttrMight; b = Stat.AttrSpirit; break;
                case Skills.SkillType.Spears: a = Stat.AttrFinesse; b = Stat.AttrMight; break;
                case Skills.SkillType.Axes: a = Stat.AttrFinesse; b = Stat.AttrMight; break;
                case Skills.SkillType.Crossbows: a = Stat.AttrFinesse; b = Stat.AttrMight; break;
                case Skills.SkillType.Knives: a = Stat.AttrSpirit; b = Stat.AttrFinesse; break;
            }
        }

        // A grant's number with its sign, percent-shaped where the stat's sentence is.
        public static string GrantNumber(Stat s, float v)
            => (v >= 0 ? "+" : "−") + Num(Mathf.Abs(v), I.TryGetValue(s, out Info d) && d.Pct);

        /// <summary>
        /// The attribute's per-point grants, as its own tooltip line: "Per point: +X <stat>, ...".
        /// Empty when the attribute grants nothing.
        /// </summary>
        public static string AttributeSummary(Stat stat) {
            var parts = new System.Collections.Generic.List<string>();
            // Grants appear in AttrGrants order, and every grant matching the attribute is listed.
            foreach (var g in AttrGrants)
                if (g.Item1 == stat)
                    parts.Add(Describe(g.Item2, g.Item3));
            if (parts.Count == 0) return "";
            return string.Format(
                L.Id("ui.stats.attr-per-point", "Per point: {0}."),
                string.Join(", ", parts));
        }

        // A scepter rides Might and Spirit whatever its skill type; anything else
        // takes its skill type's pillars.
        public static void AttrsFor(ItemDrop.ItemData item, Skills.SkillType t, out System.Nullable<Stat> a, out System.Nullable<Stat> b) {
            // The scepter check comes before the skill type. It therefore overrides the type's
            // pillars for any item recognised as a scepter.
            if (item?.m_shared != null
                && WeaponAffixes.For(item, false, false).Kind == WeaponKind.Scepters) {
                a = Stat.AttrMight; b = Stat.AttrSpirit; return;
            }
            AttrsFor(t, out a, out b);
        }

        // A skill's points: the primary attribute alone, or the mean of both pillars.
        public static float AttrPoints(Skills.SkillType t, StatSet s, ItemDrop.ItemData item = null) {
            if (s == null) return 0f;
            AttrsFor(item, t, out Stat? pa, out Stat? pb);
            // An unarmed skill that rides Might reads Might alone.
            if (t == Skills.SkillType.Unarmed && s.Has(Stat.UnarmedMightSkill)) {
                pa = Stat.AttrMight; pb = null;
            }
            // A skill type with no primary pillar scores zero points.
            if (!pa.HasValue) return 0f;
            float Pts(Stat st) {
                // With the mastery, Finesse also counts a share of Might while a
                // two-handed weapon or a bow is held.
                float v = s.Get(st);
                if (st == Stat.AttrFinesse && s.Has(Stat.MasteryAttrs1)) {
                    // The bonus depends on the local player's current weapon, not on the item
                    // passed in. Fist weapons, one-handed weapons, or no player all leave Finesse
                    // unchanged.
                    var cur = Player.m_localPlayer?.GetCurrentWeapon();
                    if (cur?.m_shared != null && !WeaponAffixes.IsFistWeapon(cur)
                        && (cur.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                            || cur.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                            || cur.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow))
                        v += s.Get(Stat.AttrMight) * Tunables.Of("attrs.might-covers");
                }
                return v;
            }
            // With two pillars the score is their mean. For example, Might 40 and Spirit 20 give
            // 30, before any Finesse share is added.
            return pb.HasValue
                ? (Pts(pa.Value) + Pts(pb.Value)) * 0.5f
                : Pts(pa.Value);
        }

        /// <summary>
        /// Negative points are treated as 0. At 0 points the result is SkillBase, and at 100 points
        /// it is SkillBase × (1 + AttrCoef). In between, the curve follows AttrCurve.
        /// </summary>
        public static float SkillCenter(Skills.SkillType t, StatSet s, ItemDrop.ItemData item = null)
            => SkillBase * (1f + AttrCoef * Mathf.Pow(
                Mathf.Max(0f, AttrPoints(t, s, item)) / 100f, AttrCurve));

        /// <summary>
        /// This looks at the skill type only, so the scepter rule in the item overload does not
        /// apply.
        /// </summary>
        public static bool HasAttribute(Skills.SkillType t) {
            AttrsFor(t, out Stat? a, out Stat? _); return a.HasValue;
        }

        // The attack-speed stat of each melee skill type.
        public static System.Nullable<Stat> SpeedFor(Skills.SkillType t) {
            switch (t) {
                case Skills.SkillType.Swords: return Stat.Spd_Swords;
                case Skills.SkillType.Knives: return Stat.Spd_Knives;
                case Skills.SkillType.Clubs: return Stat.Spd_Clubs;
                case Skills.SkillType.Polearms: return Stat.Spd_Polearms;
                case Skills.SkillType.Spears: return Stat.Spd_Spears;
                case Skills.SkillType.Axes: return Stat.Spd_Axes;
                case Skills.SkillType.Unarmed: return Stat.Spd_Unarmed;
                case Skills.SkillType.Pickaxes: return Stat.Spd_Pickaxes;
            }
            // Types without a listed speed stat return null.
            return null;
        }

        // A projectile-speed-to-damage transfer read as its own lead sentence; the
        // rest of the mod keeps its other slots.
        static bool CrossbowRecipeSplit(Mod m, System.Func<string, string> paint,
            out string head, out Mod rest) {
            head = null;
            rest = m;
            // Null slots are treated as empty, so the Has checks are simply false.
            Subject[] slots = m.Overs ?? new Subject[0];
            bool Has(Subject s) => System.Array.IndexOf(slots, s) >= 0;
            // The split applies only when all four subjects are present on a transfer stat.
            if (m.Key == Stat.ModifierTransferPct
                && Has(Subject.Self) && Has(Subject.ProjectileSpeedBonuses)
                && Has(Subject.DamageBonuses) && Has(Subject.Projectile)) {
                // Other forms return false with head still null.
                if (m.Form != Form.Flat && m.Form != Form.More) return false;
                rest.Overs = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(slots, s => s != Subject.Self
                        && s != Subject.ProjectileSpeedBonuses && s != Subject.DamageBonuses
                        && s != Subject.Projectile));
                // The sign is dropped, and the amount always reads as a percent.
                string amt = Num(System.Math.Abs(m.Value), true);
                head = string.Format(
                    L.Id("affix.transfer.projectile-speed-to-damage",
                        "{0} of increased projectile speed is added to projectile damage"),
                    paint == null ? amt : paint(amt));
                return true;
            }
            return false;
        }

        static string V(float value, bool pct, System.Func<string, string> paint) {
            string n = Num(System.Math.Abs(value), pct);
            return paint != null ? paint(n) : n;
        }

        static bool HasChip(Mod m, Subject s) => m.Overs != null && System.Array.IndexOf(m.Overs, s) >= 0;
        // A mod's subject of a group, whichever chip names it (None if the mod is not
        // in that group's clauses).
        static Subject ChipOf(Mod m, SubjectGroup g) {
            if (m.Overs != null) foreach (Subject s in m.Overs)
                if (SubjectGroups.Of(s) == g) return s;
            return Subject.None;
        }
        // The mod's slots less the given ones; null when none remain.
        static Subject[] Without(Mod m, params Subject[] used) {
            var kept = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                m.Overs ?? new Subject[0], o => System.Array.IndexOf(used, o) < 0));
            // Returns null rather than an empty array when no slots remain.
            return kept.Length == 0 ? null : kept;
        }
        // The mod's gates less the subject-less event gate for the given trigger;
        // null when none remain.
        static Gate[] WithoutEvent(Mod m, Trigger t) {
            if (m.Gates == null) return null;
            // A gate is dropped only if it is a subject-less SelfTakesDamage event for this
            // trigger. All other gates are kept.
            var kept = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(m.Gates,
                g => !g.IsEvent || g.When != Condition.SelfTakesDamage || g.After != t
                     || g.Over != Subject.None));
            // Returns null rather than an empty array when no gates remain.
            return kept.Length == 0 ? null : kept;
        }

        static bool OnEventGate(Mod m, Trigger t) {
            if (m.Gates == null) return false;
            foreach (Gate g in m.Gates)
                if (g.IsEvent && g.When == Condition.SelfTakesDamage && g.After == t
                    && g.Over == Subject.None) return true;
            return false;
        }

        static bool OfMaximum(AffixSource s) => s == AffixSource.MaxHealth
            || s == AffixSource.MaxStamina || s == AffixSource.MaxEitr
            || s == AffixSource.MaxShield;

        // The bare subject word, wiki-wrapped.
        static string Adj(Subject s) => Wiki.Wrap(s, SubjectText.Adjective(s));

    }
}
