/*
 * Turns gem nodes into hits, derived numbers and a tooltip line by layering each gem's own support
 * rows on top of the player's current stat set. OwnRows converts a node's support mods into stat
 * rows. Of caches two sets per node: those rows alone, and the player set merged with them. It
 * rebuilds them when the player set reference or its Version changes. Build and Copy construct
 * HitData while temporarily overriding WeaponAffixes and HitContext tags, and restore both in
 * finally blocks. Live formats a summary line, and Periodic scales damage-over-time values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Globalization;
using UnityEngine;
using Jotunn.Managers;

namespace PassiveTree.Gems
{
    public static class GemCast
    {
        /// <summary>
        /// Null when Progress.Current is null; Duration, Periodic and the knockback step in Build
        /// then fall back to neutral values.
        /// </summary>
        private static StatSet S { get { return Progress.Current != null ? Progress.Current.Stats : null; } }

        /// <summary>
        /// Incremented by each Build and never reset here; LastDamage holds the total damage of the
        /// most recent Build.
        /// </summary>
        public static int Built;
        public static float LastDamage;

        public static bool Spell(GemDef d) { return d != null && (d.Tags & Tag.Spell) != 0; }

        public static WeaponProfile Profile(GemDef d)
        {
            // Gem hits carry no weapon kind or group; only the combat category varies, Spell for
            // Spell-tagged gems and Attack otherwise.
            return new WeaponProfile(WeaponKind.None, WeaponGroup.None, Spell(d) ? CombatCategory.Spell : CombatCategory.Attack);
        }

        public static bool ChainLightningGem(GemDef d)
        {
            // Requires both the Chain and Lightning tags.
            return d != null && (d.Tags & Tag.Chain) != 0 && (d.Tags & Tag.Lightning) != 0;
        }

        public static HitTag Tags(bool area)
        {
            return HitTag.Gem | (area ? HitTag.Area : HitTag.None);
        }
    
        // Every subject a gem names, including its own casting.
        public static Subjects Scope(GemDef d)
        {
            // Starts from the fighting subjects of the gem's profile; a null def gets only those.
            var ctx = Subjects.Fighting(Profile(d));
            if (d == null) return ctx;
            if (Spell(d)) ctx.Add(Subject.Cast);
            if ((d.Tags & Tag.Projectile) != 0) ctx.Add(Subject.Projectile);
            if ((d.Tags & Tag.Area) != 0) ctx.Add(Subject.Area);
            if ((d.Tags & Tag.Minion) != 0) ctx.Add(Subject.Minion);
            if ((d.Tags & Tag.Curse) != 0) ctx.Add(Subject.Curse);
            if ((d.Tags & Tag.Aura) != 0) ctx.Add(Subject.Aura);
            if ((d.Tags & Tag.Periodic) != 0) ctx.Add(Subject.Periodic);
            if (ChainLightningGem(d)) ctx.Add(Subject.ChainLightning);
            return ctx;
        }

        // The support rows that change this gem.
        public static List<Mod> OwnRows(Node e)
        {
            var list = new List<Mod>();
            if (e == null) return list;
            var m = e.Mods;
            bool chainLightning = ChainLightningGem(e.Def);
            foreach (var r in m.Rows)
            {
                var row = r;
                // For chain lightning gems, rows that name no subjects are narrowed to
                // ChainLightning; rows that already name subjects keep them.
                if (chainLightning && row.Overs == null) row.Overs = new[] { Subject.ChainLightning };
                list.Add(row);
            }
            if (m.AreaInc != 0f) list.Add(new Mod(Stat.AreaPct, m.AreaInc) { Form = Form.Inc });
            // Curse gems skip the plain duration increase; Live passes e.Mods to Curses.Seconds
            // separately for them.
            if (m.DurationInc != 0f && !e.Def.IsCurse) list.Add(new Mod(Stat.EffectDurationPct, m.DurationInc) { Form = Form.Inc });
            if (m.KnockbackInc != 0f) list.Add(new Mod(Stat.KnockbackPct, m.KnockbackInc) { Form = Form.Inc });
            // Minion life increase only applies under the Minion subject.
            if (m.MinionLifeInc != 0f) list.Add(new Mod(Stat.MaxHealthPct, m.MinionLifeInc) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            var proj = GemAuras.OwnProjected(e);
            // Each projected aura row is added through Negate, so the list holds its inverse.
            foreach (var q in proj) list.Add(Negate(q));
            return list;
        }

        public static Mod Negate(Mod m)
        {
            Mod n = m;
            // A More row scales by 1+Value, so its inverse is 1/(1+Value)-1; e.g. 0.5 gives
            // 1/1.5-1 = -0.333, and 1.5 × 0.667 = 1. When 1+Value is 0.0001 or less (e.g. -1)
            // there is no inverse and 0 is used. Other forms flip sign, e.g. 20 becomes -20.
            if (m.Form == Form.More) n.Value = 1f + m.Value > 0.0001f ? (1f / (1f + m.Value) - 1f) : 0f;
            else n.Value = -m.Value;
            return n;
        }

        /// <summary>
        /// From and Version record the player set the entries were built against; Own holds only
        /// the gem's rows, With the player set combined with them.
        /// </summary>
        private sealed class Cache { public StatSet From; public int Version; public StatSet Own; public StatSet With; }
        /// <summary>
        /// Keys are held weakly, so an entry lives only as long as its node.
        /// </summary>
        private static readonly ConditionalWeakTable<Node, Cache> cache = new ConditionalWeakTable<Node, Cache>();

        private static Cache Of(Node e)
        {
            var p = S;
            var c = cache.GetValue(e, _ => new Cache());
            // Reused only if built, against the same StatSet instance, at the same Version; -1
            // stands for "no player stats".
            if (c.Own != null && ReferenceEquals(c.From, p) && c.Version == (p != null ? p.Version : -1)) return c;
            var rows = OwnRows(e);
            c.Own = new StatSet();
            c.Own.AddAll(rows);
            // Without player stats, With is the same instance as Own.
            c.With = p != null ? p.With(rows) : c.Own;
            c.From = p;
            c.Version = p != null ? p.Version : -1;
            return c;
        }

        /// <summary>
        /// A null node yields a fresh empty set for Own, and the player set (possibly null) for
        /// With.
        /// </summary>
        public static StatSet Own(Node e) { return e != null ? Of(e).Own : new StatSet(); }
        public static StatSet With(Node e) { return e != null ? Of(e).With : S; }

        public static float Radius(Node e, float baseRadius)
        {
            // e is dereferenced for its Def, so it must be non-null.
            return baseRadius * Blasts.AreaFactor(With(e), Scope(e.Def));
        }

        public static float Duration(Node e, float seconds, Subjects chips)
        {
            var p = S;
            var w = Own(e);
            // Player increases are read only for the slotted form of the subjects, while the gem's
            // own rows use them as given; flat totals and Inc-form alternates are summed into one
            // increase.
            float inc = (p != null ? p.Total(Stat.EffectDurationPct, chips.Slotted()) + p.Alt(Stat.EffectDurationPct, Form.Inc, chips.Slotted()) : 0f)
                        + w.Total(Stat.EffectDurationPct, chips) + w.Alt(Stat.EffectDurationPct, Form.Inc, chips);
            // More multipliers from both sets are multiplied, e.g. player 1.2 and own 1.0 give
            // ×1.2.
            float mores = (p != null ? p.MulOf(Stat.EffectDurationPct, chips.Slotted()) : 1f) * w.MulOf(Stat.EffectDurationPct, chips);
            return seconds * EffectDuration.Local(inc) * mores;
        }

        public static int Projectiles(Node e)
        {
            return ProjectileMods.Rolled(With(e), Stat.ExtraProjectiles, Stat.AdditionalProjectileChance, WeaponKind.None);
        }

        public static int Pierces(Node e)
        {
            return ProjectileMods.Rolled(With(e), Stat.ProjectilePierce, Stat.ProjectilePierceChance, WeaponKind.None);
        }

        public static float ShotSpeed(Node e)
        {
            // Speed multiplier is 1 plus the percent, floored at 0.01 so projectiles never stop or
            // reverse: -0.3 gives 0.7, -1.5 gives 0.01.
            return Mathf.Max(0.01f, 1f + ProjectileMods.Of(With(e), Stat.ProjectileSpeedPct, WeaponKind.None));
        }

        public static int ChainTargets(Node e, int own, bool roll)
        {
            return ChainLightning.Targets(With(e), own, roll);
        }

        private static Subjects KnockScope(GemDef d, bool projectile, bool area)
        {
            // Same hit context as Build's scope, but without damage types added.
            return HitContext.Of(Profile(d), HitContext.SourceOf(Profile(d), Tags(area)), false, projectile, false, Tags(area));
        }

        public static HitData Build(Node e, Player me, Character victim, HitData.DamageTypes damage,
            Vector3 point, Vector3 dir, float push, bool projectile, bool area)
        {
            GemDef d = e.Def;
            HitTag kind = Tags(area);
            var h = new HitData();
            h.m_damage = damage;
            h.m_point = point;
            // Zero-length directions fall back to straight up.
            h.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
            h.m_hitType = HitData.HitType.PlayerHit;
            // Only projectile hits are ranged, dodgeable and blockable; no skill is credited or
            // raised.
            h.m_ranged = projectile;
            h.m_skill = Skills.SkillType.None;
            h.m_skillRaiseAmount = 0f;
            h.m_dodgeable = projectile;
            h.m_blockable = projectile;
            var incs = Own(e);
            var scope = HitContext.Of(Profile(d), HitContext.SourceOf(Profile(d), kind), false, projectile, false, kind);
            // Each damage type present in the hit joins the scope, so type-specific damage rows
            // match.
            for (int i = 0; i < DamageModel.All.Length; i++)
                if (DamageModel.Get(ref h.m_damage, DamageModel.All[i]) > 0f) HitContext.AddType(ref scope, DamageModel.All[i]);
            // The gem's own More damage is applied before HitBuilder; a factor near 1 is skipped.
            float g = incs.MulOf(Stat.DamagePct, scope);
            if (!Mathf.Approximately(g, 1f)) h.m_damage.Modify(g);
            if (push > 0f)
            {
                var sk = KnockScope(d, projectile, area);
                // Push is layered from the player's and the gem's knockback percent under the
                // knockback scope.
                h.m_pushForce = push * Effects.LayerOn(S != null ? S.Get(Stat.KnockbackPct, sk) : 0f, incs.Get(Stat.KnockbackPct, sk));
            }
            h.SetAttacker(me);
            // Saved so the finally block can restore them; during Outgoing, weapon affixes see the
            // gem profile with no own override, and HitContext tags are cleared. Restoring even on
            // exceptions keeps later weapon hits from seeing the gem profile.
            var prev = WeaponAffixes.ProfileOverride;
            var prevOwn = WeaponAffixes.Override;
            WeaponAffixes.ProfileOverride = Profile(d);
            WeaponAffixes.Override = null;
            var tags = HitContext.Replace(HitTag.None);
            try { HitBuilder.Outgoing(me, victim, h, null, kind); }
            finally { HitContext.Pop(tags); WeaponAffixes.ProfileOverride = prev; WeaponAffixes.Override = prevOwn; }
            // Own increased damage is merged after Outgoing has recorded its layers.
            JoinIncreases(h, incs, scope);
            Built++;
            LastDamage = h.m_damage.GetTotalDamage();
            return h;
        }

        public static HitData Copy(Node e, Player me, HitData.DamageTypes damage, Vector3 point, Vector3 dir, bool projectile)
        {
            HitTag kind = Tags(false);
            var h = new HitData();
            h.m_damage = damage;
            h.m_point = point;
            // Unlike Build, the direction is used as given, not normalized.
            h.m_dir = dir;
            h.m_hitType = HitData.HitType.PlayerHit;
            h.m_ranged = projectile;
            h.m_skill = Skills.SkillType.None;
            h.m_skillRaiseAmount = 0f;
            h.m_dodgeable = projectile;
            h.m_blockable = projectile;
            h.SetAttacker(me);
            var prev = WeaponAffixes.ProfileOverride;
            var prevOwn = WeaponAffixes.Override;
            WeaponAffixes.ProfileOverride = Profile(e.Def);
            WeaponAffixes.Override = null;
            // Tags are Gem only, with no Area flag; the overrides are restored in finally as in
            // Build.
            var tags = HitContext.Replace(kind);
            try { CriticalHits.Remember(h, 1f, false); }
            finally { HitContext.Pop(tags); WeaponAffixes.ProfileOverride = prev; WeaponAffixes.Override = prevOwn; }
            return h;
        }

        private static void JoinIncreases(HitData hit, StatSet own, Subjects ctx)
        {
            float[] slots;
            // Does nothing unless the gem's own rows mention DamagePct and the hit has recorded
            // layers.
            if (!own.Mentions(Stat.DamagePct) || !CriticalHits.Layers(hit, out slots))
                return;
            // Cloned so the recorded slots stay intact while the joined values are written.
            var joined = (float[])slots.Clone();
            var d = hit.m_damage;
            bool any = false;
            // slots[i] is read for DamageModel.All[i], so the recorded layers follow the same type
            // order.
            for (int i = 0; i < DamageModel.All.Length; i++)
            {
                var t = DamageModel.All[i];
                float v = DamageModel.Get(ref d, t);
                if (v <= 0f) continue;
                var q = ctx;
                HitContext.AddType(ref q, t);
                float features = own.Total(Stat.DamagePct, q) + own.Alt(Stat.DamagePct, Form.Inc, q);
                if (features == 0f) continue;
                // Each present type is rescaled by layering its own increase on its recorded slot,
                // and the slot grows by that increase.
                DamageModel.Set(ref d, t, v * Effects.LayerOn(slots[i], features));
                joined[i] = slots[i] + features;
                any = true;
            }
            // If no type had an own increase, the hit is left untouched.
            if (!any) return;
            hit.m_damage = d;
            CriticalHits.NoteLayers(hit, joined);
        }

        public static string Live(Node e)
        {
            // Whole numbers print without decimals, others with one, in invariant culture: 3.0
            // gives "3" and 2.46 gives "2.5".
            string N(float v) { return v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.#", CultureInfo.InvariantCulture); }
            // Only Effect and Aura gems get a line; others return an empty string.
            if (e == null || (e.Def.Role != Role.Effect && e.Def.Role != Role.Aura)) return "";
            var d = e.Def;
            Func<string, bool> has = q => { foreach (var kv in d.Params) if (kv.Key == q) return true; return false; };
            var prev = With(e);
            var bits = new List<string>();
            if (has("radius"))
                bits.Add(string.Format(L.Id("gem.live.radius", "radius {0} m"), W(N(d.IsAura ? GemAuras.Radius(e) : Radius(e, d.P("radius"))))));
            if ((d.Tags & Tag.Projectile) != 0 && d.Role == Role.Effect)
            {
                float extra = ProjectileMods.Of(prev, Stat.ExtraProjectiles, WeaponKind.None);
                float chance = ProjectileMods.Of(prev, Stat.AdditionalProjectileChance, WeaponKind.None);
                // "echo" always counts one base projectile; others use the rounded "count"
                // tunable, at least 1.
                int called = d.Id == "echo" ? 1 : Mathf.Max(1, Mathf.RoundToInt(d.P("count")));
                // The sure count adds the flat extras and the whole part of the chance, and Chance
                // appends the fraction: base 3, chance 1.4 and no extras show 4 plus "40%".
                bits.Add(Chance(called + Discrete.Count(extra) + Mathf.FloorToInt(Mathf.Max(0f, chance)), chance, L.Id("gem.live.projectiles", "{0} projectiles")));
                float pChance = ProjectileMods.Of(prev, Stat.ProjectilePierceChance, WeaponKind.None);
                float pierces = ProjectileMods.Of(prev, Stat.ProjectilePierce, WeaponKind.None);
                if (pChance > 0f || pierces > 0f)
                    bits.Add(Chance(Discrete.Count(pierces) + Mathf.FloorToInt(Mathf.Max(0f, pChance)), Mathf.Max(0f, pChance), L.Id("gem.live.pierce", "pierces {0}")));
            }
            if (ChainLightningGem(d))
                bits.Add(string.Format(L.Id("gem.live.chain", "strikes up to {0} enemies"), W(ChainTargets(e, Mathf.RoundToInt(d.P("targets")), false).ToString())));
            // Curses and "effect-retort" get no duration line.
            if (has("duration") && !d.IsCurse && d.Id != "effect-retort")
                bits.Add(string.Format(L.Id("gem.live.duration", "lasts {0} s"), W(N(Duration(e, d.P("duration"), Scope(d))))));
            if (d.IsCurse)
            {
                var q = S;
                bits.Add(string.Format(L.Id("gem.live.curse", "curse {0} for {1} s"),
                    W(N(Mathf.Abs(Curses.Value(d, e.Gem.Rank, e.Mods, q, false, Own(e))) * 100f) + "%"),
                    W(N(Curses.Seconds(d, e.Mods, q, Own(e))))));
            }
            // A crit line is shown for hit gems, damaging effects and chain lightning.
            if ((d.Tags & Tag.Hit) != 0 || (d.Role == Role.Effect && (d.Tags & Tag.Damage) != 0) || ChainLightningGem(d))
            {
                bool area2 = (d.Tags & Tag.Area) != 0;
                bool proj = (d.Tags & Tag.Projectile) != 0;
                HitTag kind2 = Tags(area2);
                // HitContext tags are switched to the gem kind only while the crit chance is
                // computed.
                var tags = HitContext.Replace(kind2);
                try
                {
                    var q = HitContext.Of(Profile(d), HitContext.SourceOf(Profile(d), kind2), false, proj, false, kind2);
                    float chance = CriticalHits.Weapon(Profile(d), S, Subjects.None, false, null, q);
                    bits.Add(string.Format(L.Id("gem.live.crit", "critical chance {0}"), W(N(chance * 100f) + "%")));
                }
                finally { HitContext.Pop(tags); }
            }
            // With no parts, no header is shown.
            if (bits.Count == 0) return "";
            return L.Id("gem.live.head", "With your attributes:") + " " + string.Join(", ", bits.ToArray());
        }

        /// <summary>
        /// Wraps a value in a rich-text color tag.
        /// </summary>
        internal static string W(string x) { return "<color=#e8c06a>" + x + "</color>"; }

        internal static string Chance(int sure, float chance, string fmt)
        {
            string a = string.Format(fmt, W(sure.ToString()));
            // Only the fractional part of the chance is shown, and fractions of 0.005 or less are
            // dropped; e.g. sure 2 and chance 1.35 give the base text plus "(+35% chance of one
            // more)".
            float frac = chance - Mathf.Floor(chance);
            if (frac <= 0.005f) return a;
            return a + " " + string.Format(L.Id("gem.live.more", "(+{0} chance of one more)"), W(Mathf.RoundToInt(frac * 100f) + "%"));
        }

        public static void Periodic(ref HitData.DamageTypes d, Node e)
        {
            Periodic(ref d, e.Def, Own(e));
        }

        public static void Periodic(ref HitData.DamageTypes d, GemDef def, StatSet own)
        {
            var p = S;
            // Without player stats the damage is left unchanged.
            if (p == null) return;
            var scope = Scope(def);
            // Periodic is always added, so the gem's own periodic rows match.
            scope.Add(Subject.Periodic);
            Subjects slots = Subjects.None;
            // Player rows are taken for whichever of Area, Periodic, Aura and Projectile the scope
            // fits, read in their slotted form.
            foreach (var k in new[] { Subject.Area, Subject.Periodic, Subject.Aura, Subject.Projectile })
                if (scope.Fits(k)) slots.Add(k);
            // Increases (global, combat category, slotted subjects, gem's own) are summed and
            // passed to DamageModel.Scale.
            float mult = p.Get(Stat.DamagePct)
                + CombatCategories.DamageBonus(Profile(def).Combat, p)
                + (slots.Empty ? 0f : p.Total(Stat.DamagePct, slots.Slotted()) + p.Alt(Stat.DamagePct, Form.Inc, slots.Slotted()))
                + (own != null ? own.Total(Stat.DamagePct, scope) + own.Alt(Stat.DamagePct, Form.Inc, scope) : 0f);
            DamageModel.Scale(ref d, p, mult);
            // More factors are multiplied and applied only when they differ from 1.
            float more = MoreDamage.Of(Skills.SkillType.None, p)
                * (slots.Empty ? 1f : p.MulOf(Stat.DamagePct, slots.Slotted()))
                * (own != null ? own.MulOf(Stat.DamagePct, scope) : 1f);
            if (!Mathf.Approximately(more, 1f)) d.Modify(more);
        }
    }
}
