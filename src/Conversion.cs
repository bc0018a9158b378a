/*
 * Moves damage from one kind into another and adds extra damage gained as other kinds, for normal
 * hits, thorns and an owned weapon's reported damage. Each conversion step collects what it moves
 * in an adds array indexed by position in Targets and lands it only at the end, so damage moved in
 * a step is not converted again by a later kind. Each source's shares are scaled down when they
 * pass 100%. Hit reads gains off the base first, then converts by the all-damage rows, then
 * converts each physical kind, and finally lands the adds and the gains. An optional Converted
 * records every move so that DamageModel.Grown can apply source-kind increases later, and the
 * Harmony postfix runs the weapon path on GetDamage results.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>How damage gets from one kind into another. The shares out of one kind are scaled down
    /// to 100% in total.</summary>
    public static class Conversion
    {
        /// <summary>The kinds damage can be converted into: every damage kind.</summary>
        static readonly DmgType[] Targets =
        {
            DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison, DmgType.Spirit,
            DmgType.Blunt, DmgType.Slash, DmgType.Pierce,
        };

        /// <summary>The physical kinds with the subjects their conversion rows name.</summary>
        static readonly (DmgType, Subject)[] Physical =
        {
            (DmgType.Blunt, Subject.Blunt), (DmgType.Slash, Subject.Slashing), (DmgType.Pierce, Subject.Piercing),
        };

        /// <summary>The order a slam converts the physical kinds in: slash first, blunt last.</summary>
        static readonly (DmgType, Subject)[] SlamOrder =
        {
            (DmgType.Slash, Subject.Slashing), (DmgType.Pierce, Subject.Piercing), (DmgType.Blunt, Subject.Blunt),
        };

        /// <summary>Each converted chunk moved from one kind into another, per source and target kind.</summary>
        public sealed class Converted
        {
            /// <summary>
            /// A Count × Count matrix flattened by source row: the entry at from × Count + to holds
            /// what moved from one kind into another.
            /// </summary>
            readonly float[] moved = new float[DamageModel.Count * DamageModel.Count];
            /// <summary>
            /// Per target kind, the sum of its column in moved; Add, Scale and ScaleInto keep the
            /// two in step.
            /// </summary>
            readonly float[] into = new float[DamageModel.Count];

            /// <summary>
            /// Becomes true on the first positive Add and is never reset, not even when Scale takes
            /// every entry to zero.
            /// </summary>
            public bool Any { get; private set; }

            public float From(int from, int to) { return moved[from * DamageModel.Count + to]; }
            public float Into(int to) { return into[to]; }

            public void Add(int from, int to, float v)
            {
                // Zero and negative moves are dropped, so they neither touch the matrix nor set
                // Any.
                if (v <= 0f) return;
                moved[from * DamageModel.Count + to] += v;
                into[to] += v;
                Any = true;
            }

            /// <summary>Scales every move and what it received together.</summary>
            public void Scale(float k)
            {
                for (int i = 0; i < moved.Length; i++) moved[i] *= k;
                for (int i = 0; i < into.Length; i++) into[i] *= k;
            }

            /// <summary>Scales only what lands in one kind.</summary>
            public void ScaleInto(int to, float k)
            {
                // Only column to and its total change; for example k = 0.5 halves every source's
                // share in that kind and leaves the records of other kinds as they were.
                for (int from = 0; from < DamageModel.Count; from++) moved[from * DamageModel.Count + to] *= k;
                into[to] *= k;
            }
        }

        /// <summary>What converted out of `from` into `to` going into attacks.</summary>
        public static float Share(StatSet s, Subject from, DmgType to)
        {
            return Share(s, from, to, null);
        }

        /// <summary>Looked up with the subjects the attack being resolved already carries, so rows that
        /// name them take part and the ones that name others do not.</summary>
        public static float Share(StatSet s, Subject from, DmgType to, Subjects? action)
        {
            if (s == null) return 0f;
            Subject target = DamageModel.SubjectOf(to);
            Subjects ctx = action.GetValueOrDefault();
            ctx.Add(from);
            ctx.Add(target);
            // A declared damage kind as source only takes rows that convert out of that very kind.
            bool typed = SubjectGroups.Of(from) == SubjectGroup.DamageType;
            // A row counts only if it names both kinds, is not an all-damage row, and has the
            // target as its second damage kind; a row naming Slashing then Fire counts for
            // Share(s, Slashing, Fire) but not for Share(s, Fire, Slashing).
            return s.Get(Stat.Conversion, ctx.Slotted().Where(o =>
                o != null && Array.IndexOf(o, from) >= 0 && Array.IndexOf(o, target) >= 0
                          && Array.IndexOf(o, Subject.FromAllDamage) < 0 && DamagePair(o, out Subject o1, out Subject o2)
                          && o2 == target
                          && (!typed || o1 == from)));
        }

        /// <summary>`% of All Damage converted to ...` for one kind. On the item hit only rows that say
        /// <see cref="Subject.Item"/> count, elsewhere only rows that don't; thorns rows never count.</summary>
        public static float AllShare(StatSet s, DmgType to, Subjects? action, bool onItem = false)
        {
            // Stats that never mention Conversion skip the lookup and give zero, and negative sums
            // are clamped to zero.
            if (s == null || !s.Mentions(Stat.Conversion)) return 0f;
            Subject target = DamageModel.SubjectOf(to);
            Subjects ctx = action.GetValueOrDefault();
            ctx.Add(Subject.FromAllDamage);
            ctx.Add(target);
            if (onItem) ctx.Add(Subject.Item);
            // The same stat set gives different shares on and off the item hit, because Item must
            // be present exactly when onItem is true.
            return Mathf.Max(0f, s.Get(Stat.Conversion, ctx.Slotted().Require(Subject.FromAllDamage).Where(o =>
                o != null && Array.IndexOf(o, target) >= 0 && Array.IndexOf(o, Subject.Thorns) < 0
                          && (Array.IndexOf(o, Subject.Item) >= 0) == onItem)));
        }

        /// <summary>Moves damage of every kind into the kinds converted from All Damage; the shares out of
        /// one kind are scaled down to 100% in total.</summary>
        static void ConvertAll(ref HitData.DamageTypes d, StatSet s, Subjects? action, float[] adds,
            Converted conv, bool onItem = false)
        {
            float[] want = new float[Targets.Length];
            bool any = false;
            // Shares are read once per target, by position in Targets, and reused for every source
            // kind.
            for (int t = 0; t < Targets.Length; t++) { want[t] = AllShare(s, Targets[t], action, onItem); any |= want[t] > 0f; }
            if (!any) return;
            for (int i = 0; i < DamageModel.Count; i++)
            {
                DmgType from = DamageModel.All[i];
                float v = DamageModel.Get(ref d, from);
                if (v <= 0f) continue;
                float share = 0f;
                // A kind's own share is left out, so converting All Damage into fire takes nothing
                // from fire itself.
                for (int t = 0; t < Targets.Length; t++) if (Targets[t] != from) share += want[t];
                if (share <= 0f) continue;
                // Shares over 100% are scaled down: 60% fire plus 60% frost gives k = 1/1.2, so
                // 100 slash becomes 50 fire and 50 frost with no slash left.
                float k = share > 1f ? 1f / share : 1f;
                float moved = 0f;
                for (int t = 0; t < Targets.Length; t++)
                {
                    if (Targets[t] == from || want[t] <= 0f) continue;
                    float v2 = v * want[t] * k;
                    // Moved damage waits in adds instead of landing, so a later source kind in
                    // this loop does not convert it again; the caller lands it.
                    adds[t] += v2;
                    moved += v2;
                    // conv is indexed by the kind's integer value, while adds is indexed by
                    // position in Targets.
                    conv?.Add((int)from, (int)Targets[t], v2);
                }

                // The clamp stops rounding from leaving a small negative pool when everything
                // moves.
                DamageModel.Set(ref d, from, Mathf.Max(0f, v - moved));
            }
        }

        /// <summary>Converts and gains a weapon's own damage as the game computed it.</summary>
        public static void Weapon(ref HitData.DamageTypes d, StatSet s)
        {
            if (s == null) return;
            // Conversion runs before gains, so the physical gain in WeaponGain splits by the
            // physical pools left after conversion; the gain's base total stays the same, because
            // conversion only moves damage between pools.
            if (s.Mentions(Stat.Conversion)) WeaponConvert(ref d, s);
            if (s.Mentions(Stat.GainAsExtra)) WeaponGain(ref d, s);
        }

        /// <summary>`% of All Damage gained as extra ...` for one subject, from rows on the weapon's own damage.</summary>
        public static float WeaponGainShare(StatSet s, Subject target)
        {
            if (s == null) return 0f;
            // Only rows that name All Damage and the weapon itself count here, whereas Gains
            // leaves ItemWeapon rows out.
            return Mathf.Max(0f, s.Get(Stat.GainAsExtra,
                Subjects.Of(Subject.FromAllDamage, Subject.ItemWeapon, target).Slotted().Require(Subject.FromAllDamage).Where(o =>
                    o != null && Array.IndexOf(o, Subject.ItemWeapon) >= 0 && Array.IndexOf(o, target) >= 0)));
        }

        /// <summary>Adds the weapon's gains, all counted off its whole damage before any of them lands.</summary>
        private static void WeaponGain(ref HitData.DamageTypes d, StatSet s)
        {
            // The base includes m_damage as well as every kind, with negative values counted as
            // zero.
            float total = Mathf.Max(0f, d.m_damage);
            for (int i = 0; i < DamageModel.Count; i++) total += Mathf.Max(0f, DamageModel.Get(ref d, DamageModel.All[i]));
            if (total <= 0f) return;
            float[] gains = new float[DamageModel.Count];
            for (int i = 0; i < DamageModel.Count; i++)
                gains[i] = total * WeaponGainShare(s, DamageModel.SubjectOf(DamageModel.All[i]));
            float physical = total * WeaponGainShare(s, Subject.Physical);
            if (physical > 0f)
            {
                float blunt = d.m_blunt;
                float slash = d.m_slash;
                float pierce = d.m_pierce;
                float sum = blunt + slash + pierce;
                // Without physical damage the physical gain lands as blunt.
                if (sum <= 0f) { blunt = 1f; sum = 1f; }
                // The gain splits in proportion to the physical pools: 20 gained with blunt 30 and
                // slash 10 gives 15 blunt and 5 slash.
                d.m_blunt += physical * blunt / sum;
                d.m_slash += physical * slash / sum;
                d.m_pierce += physical * pierce / sum;
            }

            for (int i = 0; i < DamageModel.Count; i++) AddExtra(ref d, DamageModel.All[i], gains[i]);
        }

        /// <summary>Converts the weapon's kinds and its total damage by the item's all-damage rows.</summary>
        private static void WeaponConvert(ref HitData.DamageTypes d, StatSet s)
        {
            Subjects item = Subjects.Of(Subject.Item);
            float[] adds = new float[Targets.Length];
            // The item rows move each kind's damage first, and no Converted record is kept for
            // weapon damage.
            ConvertAll(ref d, s, item, adds, null, true);
            if (d.m_damage > 0f)
            {
                float pct = 0f;
                float[] want = new float[Targets.Length];
                // m_damage has no kind of its own, so every target's share counts here and none is
                // left out as in ConvertAll.
                for (int t = 0; t < Targets.Length; t++) { want[t] = AllShare(s, Targets[t], item, true); pct += want[t]; }
                if (pct > 0f)
                {
                    // For example 50% fire and 70% frost on 10 total damage gives k = 1/1.2: about
                    // 4.2 fire, 5.8 frost and no total damage left.
                    float k = pct > 1f ? 1f / pct : 1f;
                    float moved = 0f;
                    for (int t = 0; t < Targets.Length; t++)
                    {
                        float v = d.m_damage * want[t] * k;
                        adds[t] += v;
                        moved += v;
                    }

                    d.m_damage = Mathf.Max(0f, d.m_damage - moved);
                }
            }

            // The adds land only after both steps, so damage moved out of m_damage is not
            // converted again as a kind.
            for (int t = 0; t < Targets.Length; t++)
                if (adds[t] > 0f) DamageModel.Set(ref d, Targets[t], DamageModel.Get(ref d, Targets[t]) + adds[t]);
        }

        /// <summary>What the item's all-damage rows convert into one kind.</summary>
        public static float WeaponShare(StatSet s, DmgType to)
        {
            return AllShare(s, to, Subjects.Of(Subject.Item), true);
        }

        /// <summary>What the thorns convert into one kind.</summary>
        public static float ThornsShare(StatSet s, DmgType to)
        {
            return s == null ? 0 : Share(s, Subject.Thorns, to);
        }

        /// <summary>What the thorns gain as extra of one kind: the thorns' gain rows, plus the fixed
        /// elemental or poison share the thorns' own stats grant.</summary>
        public static float ThornsGain(StatSet s, DmgType to)
        {
            if (s == null) return 0f;
            // ThornsPoison takes precedence: with it the elemental bonus is off even when
            // ThornsElemental is held.
            bool twice = s.Has(Stat.ThornsPoison);
            bool onElemental = !twice && s.Has(Stat.ThornsElemental);
            float gain = s.Get(Stat.GainAsExtra, Subjects.Of(Subject.Thorns, DamageModel.SubjectOf(to)).Slotted());
            // Fire, frost and lightning each get the 0.15 fixed share, and only poison gets the
            // 0.4.
            if (to == DmgType.Fire || to == DmgType.Frost || to == DmgType.Lightning) return gain + (onElemental ? 0.15f : 0f);
            if (to == DmgType.Poison) return gain + (twice ? 0.4f : 0f);
            return gain;
        }

        /// <summary>Splits a thorns amount of pierce damage by the thorns' conversion rows, scaled down to
        /// 100% in total, pierce keeping the rest; then adds the gains, counted off the whole amount.</summary>
        public static HitData.DamageTypes Thorns(float amount, StatSet s)
        {
            // The split is a new value built from zero, and an amount at or below zero returns it
            // with every pool empty.
            HitData.DamageTypes split = default;
            if (amount <= 0f) return split;
            float total = 0f;
            float[] want = new float[Targets.Length];
            // Pierce is the source here, so its own share is kept at zero and it receives the
            // remainder instead.
            for (int t = 0; t < Targets.Length; t++) { want[t] = Targets[t] == DmgType.Pierce ? 0 : Mathf.Max(0f, ThornsShare(s, Targets[t])); total += want[t]; }
            // For example an amount of 10 with fire 50% and frost 70% gives k = 1/1.2: about 4.17
            // fire, 5.83 frost and no pierce.
            float k = total > 1f ? 1f / total : 1f;
            float moved = 0f;
            for (int t = 0; t < Targets.Length; t++)
            {
                float v = amount * want[t] * k;
                if (v <= 0f) continue;
                DamageModel.Set(ref split, Targets[t], v);
                moved += v;
            }

            split.m_pierce = Mathf.Max(0f, amount - moved);
            // Gains use the full amount, not the pierce left over, and land after the split so
            // they are not converted.
            for (int t = 0; t < Targets.Length; t++) AddExtra(ref split, Targets[t], amount * Mathf.Max(0f, ThornsGain(s, Targets[t])));
            return split;
        }

        /// <summary>
        /// Moves damage into the kinds it converts into, then grants the gains counted off the base the
        /// hit brought in.
        /// </summary>
        /// <param name="slam">The hit is a slam: the physical kinds convert in slam order, and every kind
        /// but blunt converts on its own rows alone and is folded right after.</param>
        public static void Hit(ref HitData.DamageTypes d, StatSet s)
        {
            Hit(ref d, s, null);
        }

        public static void Hit(ref HitData.DamageTypes d, StatSet s, Subjects? action)
        {
            Hit(ref d, s, action, null);
        }

        public static void Hit(ref HitData.DamageTypes d, StatSet s, Subjects? action, Converted conv,
            bool slam = false)
        {
            // Without stats the hit is left exactly as the game computed it.
            if (s == null) return;

            // Gains come off the base as the game computed it, before anything else moves.
            float[] gains = Gains(ref d, s, action);

            // Conversions from Physical into the non-physical kinds, read before any kind converts.
            float[] whole = new float[Targets.Length];
            // The shares from Physical into the non-physical kinds are read once here and given to
            // every physical kind; targets that are themselves physical kinds get nothing from
            // this path.
            for (int t = 0; t < Targets.Length; t++)
                whole[t] = DamageModel.IsPhysical(Targets[t]) ? 0f : Mathf.Max(0f, Share(s, Subject.Physical, Targets[t], action));

            // `% of All Damage converted to ...` moves first, out of every kind.
            float[] adds = new float[Targets.Length];
            // Runs before the per-kind loop, so each physical kind then converts only what the
            // all-damage step left it, while adds still holds the moved damage, unlanded.
            ConvertAll(ref d, s, action, adds, conv);

            // A slam's non-blunt kinds take no share from the Physical rows.
            float[] late = slam ? new float[Targets.Length] : null;

            foreach ((var from, var chip) in slam ? SlamOrder : Physical)
            {
                // The pool is read after ConvertAll and the earlier kinds of this loop have
                // already changed the hit.
                float v = DamageModel.Get(ref d, from);
                if (slam && from != DmgType.Blunt)
                {
                    // In a slam, slash and pierce pass the zeroed late array, so only their own
                    // rows move them.
                    Convert(ref d, from, chip, v, s, action, late, adds, conv);
                    // The fold runs right after each non-blunt kind converts, before the next
                    // kind's pool is read.
                    Slams.FoldOne(ref d, from, conv);
                    continue;
                }

                // Blunt in a slam, and every physical kind otherwise, takes the shared Physical
                // shares plus its own rows.
                Convert(ref d, from, chip, v, s, action, whole, adds, conv);
            }

            // Converted damage lands only now, so none of it is converted a second time.
            for (int t = 0; t < Targets.Length; t++)
                if (adds[t] > 0f) DamageModel.Set(ref d, Targets[t], DamageModel.Get(ref d, Targets[t]) + adds[t]);
            // Gains read off the base are added after conversion, so they keep the kind they were
            // gained as.
            for (int i = 0; i < DamageModel.Count; i++) AddExtra(ref d, DamageModel.All[i], gains[i]);
            // The final slam fold runs after both the adds and the gains have landed.
            if (slam) Slams.Fold(ref d, conv);
        }

        /// <summary>
        /// Moves one kind's damage into the other kinds: the given Physical shares plus the kind's own
        /// rows, scaled down to 100% in total. What moves is collected in `adds`.
        /// </summary>
        static void Convert(ref HitData.DamageTypes d, DmgType type, Subject chip, float v, StatSet s, Subjects? action,
            float[] whole, float[] adds, Converted conv)
        {
            if (v <= 0f) return;
            float pct = 0f;
            float[] want = new float[Targets.Length];
            for (int t = 0; t < Targets.Length; t++)
                if (Targets[t] != type) { want[t] = whole[t] + Mathf.Max(0f, Share(s, chip, Targets[t], action)); pct += want[t]; }

            if (pct <= 0f) return;
            // For example slash 100 with 30% shared Physical to fire, 20% slash to fire and 70%
            // slash to frost gives pct 1.2 and k = 1/1.2, so about 41.7 fire and 58.3 frost leave
            // slash at zero.
            float k = pct > 1f ? 1f / pct : 1f;
            float moved = 0f;
            for (int t = 0; t < Targets.Length; t++)
            {
                float v2 = v * want[t] * k;
                adds[t] += v2;
                moved += v2;
                conv?.Add((int)type, (int)Targets[t], v2);
            }

            DamageModel.Set(ref d, type, Mathf.Max(0f, v - moved));
        }

        /// <summary>The pools gains are counted off: all physical damage, or one physical kind.</summary>
        private static readonly Subject[] GainSources =
        {
            Subject.Physical, Subject.Blunt, Subject.Slashing, Subject.Piercing,
        };

        /// <summary>Flat damage added to one kind.</summary>
        public static void AddExtra(ref HitData.DamageTypes d, DmgType to, float amount)
        {
            // Zero and negative amounts change nothing, so a negative gain cannot take damage
            // away.
            if (amount > 0f) DamageModel.Set(ref d, to, DamageModel.Get(ref d, to) + amount);
        }

        /// <summary>The source and target kind a row names: the first two damage kinds in it. A lone kind
        /// other than Physical is the target, with Physical as source. Subjects that are not damage kinds
        /// take no part.</summary>
        public static bool DamagePair(Subject[] overs, out Subject from, out Subject to)
        {
            from = Subject.None;
            to = Subject.None;
            if (overs == null) return false;
            foreach (Subject o in overs)
                if (SubjectGroups.Of(o) == SubjectGroup.DamageType)
                {
                    // Order in the row decides the direction: the first damage kind is the source,
                    // the second is the target, and any later ones are ignored.
                    if (from == Subject.None) from = o;
                    else if (to == Subject.None) to = o;
                }

            // A row naming only Fire reads as Physical to Fire, while a row naming only Physical
            // has no target and gives false.
            if (to == Subject.None && from != Subject.None && from != Subject.Physical) { to = from; from = Subject.Physical; }
            return to != Subject.None;
        }

        /// <summary>What each kind gains as extra, read off the base pools.</summary>
        public static float[] Gains(ref HitData.DamageTypes d, StatSet s, Subjects? action)
        {
            float[] gains = new float[DamageModel.Count];
            if (s == null) return gains;
            // Gains off physical pools count only when the base holds physical damage.
            float physical = d.m_blunt + d.m_slash + d.m_pierce;
            for (int i = 0; i < DamageModel.Count; i++)
            {
                Subject target = DamageModel.SubjectOf(DamageModel.All[i]);
                if (physical > 0f)
                    foreach (Subject src in GainSources)
                    {
                        // A kind never gains off its own pool: blunt skips the Blunt source, but
                        // it still gains off Physical and the other two kinds.
                        if (src == target) continue;
                        float v = src == Subject.Physical ? physical : DamageModel.Get(ref d,
                            src == Subject.Blunt ? DmgType.Blunt : src == Subject.Slashing ? DmgType.Slash : DmgType.Pierce);
                        if (v <= 0f) continue;
                        Subjects ctx = action.GetValueOrDefault();
                        ctx.Add(src);
                        ctx.Add(target);

                        // Thorns rows and all-damage rows are not counted here.
                        Subject gsrc = src;
                // Only rows that pair exactly this source with this target count: slash 40 and
                // blunt 60 with 10% of Physical gained as fire add 10 fire, and 25% of Slashing
                // gained as fire adds 10 more.
                float gain = s.Get(Stat.GainAsExtra, ctx.Slotted().Where(o => o != null && Array.IndexOf(o, Subject.Thorns) < 0
                                                                              && Array.IndexOf(o, Subject.FromAllDamage) < 0
                                                                              && DamagePair(o, out Subject f, out Subject t)
                                                                              && f == gsrc && t == target));
                        if (gain > 0f) gains[i] += v * gain;
                    }
            }

            float total = 0f;
            // The all-damage base here is the eight kinds only, without m_damage, unlike
            // WeaponGain.
            for (int i = 0; i < DamageModel.Count; i++) total += Mathf.Max(0f, DamageModel.Get(ref d, DamageModel.All[i]));
            if (total > 0f)
                for (int i = 0; i < DamageModel.Count; i++)
                {
                    Subject target = DamageModel.SubjectOf(DamageModel.All[i]);
                    Subjects ctx = action.GetValueOrDefault();
                    ctx.Add(Subject.FromAllDamage);
                    ctx.Add(target);
                    // Weapon-only rows are left to WeaponGain and thorns rows to ThornsGain.
                    float gain = s.Get(Stat.GainAsExtra, ctx.Slotted().Require(Subject.FromAllDamage).Where(o =>
                        o != null && Array.IndexOf(o, target) >= 0 && Array.IndexOf(o, Subject.Thorns) < 0
                                  && Array.IndexOf(o, Subject.ItemWeapon) < 0));
                    if (gain > 0f) gains[i] += total * gain;
                }

            return gains;
        }

        /// <summary>Converts and gains the damage an owned weapon reports.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
            new Type[] { typeof(int), typeof(float) })]
        private static class WeaponDamage
        {
            // Priority.Last makes this postfix run after the other postfixes on GetDamage, so it
            // works on their result.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                StatSet s = Progress.Current?.Stats;
                // Returns at once when there is no current stat set, or when it has neither
                // conversion nor gain rows.
                if (s == null || !s.Mentions(Stat.Conversion) && !s.Mentions(Stat.GainAsExtra)) return;
                // Only items that ForgeMaster reports as both a weapon and owned are changed.
                if (!ForgeMaster.IsWeapon(__instance) || !ForgeMaster.Owned(__instance)) return;
                Weapon(ref __result, s);
            }
        }
    }
}
