/*
 * Replaces the game's direct fire, poison, frost, lightning and spirit damage calls with a
 * build-up model. Harmony prefixes catch the calls that belong to the hit being processed
 * (Ailments.Source/Target/Hit), land the damage at once through ApplyDamage, and then either fill
 * a melting chill bar, stack timed fire or lightning layers whose sum is rolled as a chance, or
 * roll poison stacks and bleeding; a postfix on ApplyDamage handles bleeding from physical parts.
 * State per character sits in a weak table, and characters with live state sit in a list that Step
 * advances from the local player's FixedUpdate or from HostTick on a server without one. Only the
 * network owner changes a target: others forward through an RPC, and the owner publishes fill
 * levels to the ZDO, where Shown reads and ages them. While a call is handed back to the vanilla
 * methods, the Passing flag makes every prefix let it through.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // ailments build up on the target instead of landing at once. Chill fills a bar
    // that melts away after a short hold and freezes once it is full. Fire and
    // lightning stack timed layers whose sum is the chance to ignite or shock.
    // Poison and bleeding roll a chance on every hit.
    public static class AilmentGauges
    {
        public enum Kind { Ignite, Poison, Bleed, Chill, Shock }
        /// <summary>
        /// Size of every per-kind array, indexed by (int)Kind, so it must equal the enum's member
        /// count; the sent cache takes one extra slot for the time of the last publish.
        /// </summary>
        const int Kinds = 5;

        // how long a filling bar holds what came in before it starts to empty
        public const float HoldSeconds = 3f;

        // empty bar per second once the holding time is spent
        public const float MeltPerSecond = 0.25f;

        /// <summary>
        /// Each kind is stored under this prefix plus its index, so Chill, index 3, is written as
        /// "pt_gauge3".
        /// </summary>
        const string ZKey = "pt_gauge";
        /// <summary>
        /// Registered on every character in PutListen and invoked by Put when the caller is not the
        /// target's owner.
        /// </summary>
        const string PutRpc = "PT_AilmentPut";

        /// <summary>
        /// State of one character, one slot per Kind. Bar kinds keep Fill as the bar itself, while
        /// Ignite and Shock rebuild Fill from Layers in Prune every time it is read.
        /// </summary>
        sealed class Gauges
        {
            /// <summary>
            /// Normally 0..1; inside Feed it may briefly go above 1 before the break pins it back
            /// to 1, and the excess is what the Overflow hooks receive.
            /// </summary>
            public readonly float[] Fill = new float[Kinds];
            public readonly float[] Stored = new float[Kinds];   // incoming damage this fill has banked
            /// <summary>
            /// Melt moves this forward so that hold time already counted is not counted again;
            /// Prolong may set it ahead of now to lengthen the hold.
            /// </summary>
            public readonly float[] Fed = new float[Kinds];      // time of the last contribution
            public readonly float[] Gain = new float[Kinds];     // bar already given for what is banked
            /// <summary>
            /// Set when a bar breaks (Feed reaching 1, or Hold) and cleared by Step once the bar
            /// empties or by Thaw; LifeLeft and Prolong only act on held bars.
            /// </summary>
            public readonly bool[] Held = new bool[Kinds];
            public readonly float[] Peak = new float[Kinds];     // the strongest hit banked while filling
            /// <summary>
            /// Each Vector2 is one layer: x is what it adds to the chance, y is the Time.time at
            /// which it expires. The list is created on the first layer.
            /// </summary>
            public readonly List<Vector2>[] Layers = new List<Vector2>[Kinds];
        }

        /// <summary>
        /// Counts ailment puts applied on this machine, one for each PutHere, whether it came
        /// locally or by RPC.
        /// </summary>
        internal static int Puts;
        /// <summary>
        /// Keys are held weakly, so a destroyed character's gauges can be collected; GetValue
        /// creates them the first time something builds.
        /// </summary>
        static readonly ConditionalWeakTable<Character, Gauges> table = new ConditionalWeakTable<Character, Gauges>();
        /// <summary>
        /// Characters that Step must keep advancing. This is a strong list, so Step drops dead,
        /// null or idle entries and SceneEnd clears it.
        /// </summary>
        static readonly List<Character> watched = new List<Character>();
        /// <summary>
        /// Last fills written to the ZDO per character, with slot Kinds holding the local time of
        /// that write, used by Publish to skip small or too frequent writes.
        /// </summary>
        static readonly ConditionalWeakTable<Character, float[]> sent =
            new ConditionalWeakTable<Character, float[]>();

        /// <summary>
        /// These delegates reach the patched methods, so a call through them runs the prefixes
        /// below again; they are only called through Pass, which sets Passing so the prefixes let
        /// the call through.
        /// </summary>
        static readonly Action<Character, float, short> fireVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(
                AccessTools.Method(typeof(Character), "AddFireDamage"));
        static readonly Action<Character, float, short> poisonVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(
                AccessTools.Method(typeof(Character), "AddPoisonDamage"));
        static readonly Action<Character, float, short> frostVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(
                AccessTools.Method(typeof(Character), "AddFrostDamage"));
        static readonly Action<Character, float, short> shockVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(
                AccessTools.Method(typeof(Character), "AddLightningDamage"));

        /// <summary>
        /// Ignite and Shock build timed layers that are rolled as a chance; the other kinds use the
        /// melting bar or a roll on each hit.
        /// </summary>
        public static bool Layered(Kind k) { return k == Kind.Ignite || k == Kind.Shock; }

        /// <summary>
        /// True when the call belongs to the current hit and should be taken over. A player target
        /// is only affected by someone else and only when PvP allows it; otherwise the prefix
        /// returns true and the vanilla method runs.
        /// </summary>
        static bool Ours(Character target)
        {
            return !Passing && target != null && Ailments.Source != null && Ailments.Target == target &&
                   (!target.IsPlayer() || (target != Ailments.Source && Combat.PvpOk(target, Ailments.Source)));
        }

        // a copy of a hit builds nothing but still damages
        static bool Phantom(Character target, int kind)
        {
            // Claim comes last in the chain, so a kind's claim is only used up once every other
            // condition has held.
            return !Passing && target != null && Ailments.Target == target && Phantoms.Is(Ailments.Hit) &&
                   !Phantoms.Builds(Ailments.Hit) && Ailments.Claim(kind);
        }

        /// <summary>
        /// When the crit rules block ailments for this hit, the prefixes still land the damage but
        /// build and roll nothing.
        /// </summary>
        static bool NoAilments { get { return CritAilments.Blocked(Ailments.Hit); } }

        // set while a call is handed on to vanilla, so the patches let it through
        public static bool Passing { get; private set; }

        /// <summary>
        /// Melts before reading so the value is current. It returns 0 for a character with no
        /// gauges and does not create any.
        /// </summary>
        public static float Level(Character c, Kind k)
        {
            Gauges g;
            if (c == null || !table.TryGetValue(c, out g)) return 0f;
            Melt(g, (int)k);
            return g.Fill[(int)k];
        }

        /// <summary>
        /// Empties a bar after its hold. Example: fed at t=10, now t=15: dry = 15-10-3 = 2, so a
        /// fill of 0.8 loses 2×0.25 = 0.5 and becomes 0.3.
        /// </summary>
        static void Melt(Gauges g, int k)
        {
            // Layered kinds do not melt; layers run out by their own expiry, and Prune rebuilds
            // Fill from what is left.
            if (Layered((Kind)k)) { Prune(g, k); return; }
            float dry = Time.time - g.Fed[k] - HoldSeconds;
            if (dry <= 0f || g.Fill[k] <= 0f) return;
            float was = g.Fill[k];
            g.Fill[k] = Mathf.Max(0f, was - dry * MeltPerSecond);
            // Banked damage and given bar shrink in proportion to the bar (×0.3/0.8 in the
            // example), so they stay matched to the fill left.
            g.Stored[k] = g.Fill[k] > 0f ? g.Stored[k] * (g.Fill[k] / was) : 0f;
            g.Gain[k] = g.Fill[k] > 0f ? g.Gain[k] * (g.Fill[k] / was) : 0f;
            if (g.Fill[k] <= 0f) g.Peak[k] = 0f;
            // Pushes Fed back so the next call counts dryness only from now; calling Melt often
            // therefore removes the same total as calling it once, with no double counting.
            g.Fed[k] = Time.time - HoldSeconds;
        }

        // hooks adding ailment build-up for a target, kind and source
        public static readonly List<Func<Character, Kind, Player, float>> ExtraBuild = new List<Func<Character, Kind, Player, float>>();

        // hooks adding straight to the rolled poison chance
        public static readonly List<Func<Character, Kind, Player, float>> ExtraChance = new List<Func<Character, Kind, Player, float>>();

        // chance rolled by the last hit of each kind
        public static readonly float[] LastChance = new float[Kinds];

        // what the last hit of each kind put on its target
        public static readonly float[] LastFeed = new float[Kinds];

        // flat additions to the bar, given the fill it already has
        public static readonly List<Func<Character, Kind, Player, float, float>> ExtraFill = new List<Func<Character, Kind, Player, float, float>>();

        // what still does not fit once the bar is full, for the mods that spend overflow
        // instead of discarding it - the hit is no longer at hand, so only the amount
        public static readonly List<Action<Character, Kind, Player, float>> Overflow = new List<Action<Character, Kind, Player, float>>();

        /// <summary>
        /// Sum of the ExtraBuild hooks for the current source. The fire, shock and bleed paths add
        /// it before rolling, while Feed runs the same hooks itself with its own source.
        /// </summary>
        static float Hooked(Character target, Kind kind)
        {
            float add = 0f;
            foreach (Func<Character, Kind, Player, float> hook in ExtraBuild)
                add += hook(target, kind, Ailments.Source);
            return add;
        }

        // fills a bar; once it is full, returns the strongest hit banked on the way
        static float Feed(Character target, Kind kind, float dealt, float build, float reference = -1f,
                          Player from = null)
        {
            // A hit that deals nothing leaves the bar alone and creates no state.
            if (dealt <= 0f) return 0f;
            // Without an explicit reference the hit's own amount is banked, so a Frost break lands
            // the strongest incoming amount seen while the bar filled.
            if (reference < 0f) reference = dealt;
            if (from == null) from = Ailments.Source;
            Gauges g = table.GetValue(target, delegate { return new Gauges(); });
            int k = (int)kind;
            // Melting first lets the new amount land on the current level; setting Fed to now
            // below then restarts the hold.
            Melt(g, k);
            foreach (Func<Character, Kind, Player, float> hook in ExtraBuild) build += hook(target, kind, from);
            // The raw bar gain comes from Ailments.Grip on the amount and build, passes through
            // AilmentOps.Incoming, and is then scaled by the creature's build-up trait.
            float add = AilmentOps.Incoming(target, kind, Ailments.Grip(dealt, target, build), dealt);
            add *= CreatureAilmentTraits.BuildUp(target, kind);
            // Recorded before the ExtraFill flats are added, so LastFeed shows only what the hit
            // itself built.
            LastFeed[k] = add;
            // Flat hooks see the fill as it was before this hit's gain, and any negative result
            // counts as 0.
            foreach (Func<Character, Kind, Player, float, float> flat in ExtraFill)
                add += Mathf.Max(0f, flat(target, kind, from, g.Fill[k]));
            g.Fill[k] += add;
            g.Stored[k] += dealt;
            g.Gain[k] += add;
            g.Fed[k] = Time.time;
            // Copied into locals because the debug lambdas may run later, after the break below
            // has reset the bar; they must show the values of this moment.
            float baked = g.Fill[k], stored = g.Stored[k];
            DebugBus.Emit(DebugBus.Channel.Ailments, () => string.Format(
                "{0}: {1} +{2:0.#}% → {3:0}% (урон {4:0.#}, накопление +{5:0}%)",
                Localization.instance.Localize(target.m_name), Name(kind), add * 100f,
                Mathf.Min(baked, 1f) * 100f, dealt, build * 100f)
                + (baked >= 1f ? string.Format(" — НЕДУГ, запас {0:0.#}", stored) : ""));
            DebugBus.Set(DebugBus.Channel.Ailments, "Шкала " + Name(kind),
                () => string.Format("{0:0}% ({1})", Mathf.Min(baked, 1f) * 100f,
                                    Localization.instance.Localize(target.m_name)));
            Publish(target, g);
            // Below full, nothing lands yet: the strongest reference is banked and 0 tells the
            // caller to do nothing.
            if (g.Fill[k] < 1f) {
                g.Peak[k] = Mathf.Max(g.Peak[k], reference);
                return 0f;
            }
            // Overflow hooks get the excess above 1 (a fill of 1.3 hands over 0.3); an exact fill
            // of 1 still calls them, with 0.
            foreach (Action<Character, Kind, Player, float> over in Overflow) over(target, kind, from, g.Fill[k] - 1f);
            // What lands is the strongest hit of the whole fill. Example: banked hits 40 and 70,
            // and the breaking hit of 30, give 70.
            float arrival = Mathf.Max(g.Peak[k], reference);
            // The bar is pinned full and marked held, and the banked totals are cleared. Fed stays
            // at now, so the hold begins from the break.
            g.Fill[k] = 1f; g.Stored[k] = 0f; g.Gain[k] = 0f; g.Held[k] = true; g.Peak[k] = 0f;
            // Keeps the character in Step, which melts the held bar, keeps the frost effect alive
            // and calls Ended when the bar empties.
            if (!watched.Contains(target)) watched.Add(target);
            Publish(target, g);
            return arrival;
        }

        /// <summary>
        /// Stretches the vanilla frost effect to last as long as the chill bar. Its wanted
        /// remaining time is the hold left plus fill / melt rate: just after a break that is 3 +
        /// 1/0.25 = 7 s. Kinds other than Chill have no effect to stretch and return at once.
        /// </summary>
        static void Live(Character c, Gauges g, int k)
        {
            SEMan m = c.GetSEMan(); if (m == null) return;
            StatusEffect se = k == (int)Kind.Chill ? m.GetStatusEffect(SEMan.s_statusEffectFrost) : null;
            if (se == null) return;
            float want = Mathf.Max(0f, g.Fed[k] + HoldSeconds - Time.time) + g.Fill[k] / MeltPerSecond;
            float effDur = se.GetDuration();
            // m_ttl minus GetDuration() is taken as the time the effect has left. The effect is
            // only rewritten when it falls short by more than 0.05 s, so a steady bar does not
            // rewrite it on every step.
            if (se.m_ttl - effDur >= want - 0.05f) return;
            se.m_ttl = effDur + want;
            Ailments.Respread(se);
        }

        /// <summary>
        /// Runs once when a held bar has emptied: for Chill it removes the frost effect that Live
        /// had been stretching.
        /// </summary>
        static void Ended(Character c, int k)
        {
            if (c == null) return;
            SEMan m = c.GetSEMan();
            if (k == (int)Kind.Chill) m?.RemoveStatusEffect(SEMan.s_statusEffectFrost, false);
            DebugBus.Emit(DebugBus.Channel.Ailments, () => Localization.instance.Localize(c.m_name) + ": " + Name((Kind)k) + " кончился - шкала стекла");
        }

        /// <summary>
        /// Only runs with no local player. On clients the Drain patch on the local player's
        /// FixedUpdate does the same stepping, in the same order.
        /// </summary>
        public static void HostTick()
        {
            if (Player.m_localPlayer != null) return;
            Step();
            ShockAilment.Step();      // dedicated server: the players there run no FixedUpdate here either,
            DamagingAilments.Step();  // so the ailments that deal damage over time would never tick
            AilmentMirror.Step();
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the next entry. Layered kinds stay busy
        /// while any layer is left, and bar kinds while their fill is above 0. A held bar that has
        /// reached 0 is unmarked and ended exactly once. A character with nothing busy is dropped
        /// after a final publish.
        /// </summary>
        static void Step()
        {
            if (watched.Count == 0) return;
            for (int i = watched.Count - 1; i >= 0; i--) {
                Character c = watched[i];
                Gauges g;
                if (c == null || c.IsDead() || !table.TryGetValue(c, out g)) { watched.RemoveAt(i); continue; }
                bool busy = false;
                for (int k = 0; k < Kinds; k++) {
                    Melt(g, k);
                    if (Layered((Kind)k)) {
                        if (g.Layers[k] != null && g.Layers[k].Count > 0) busy = true;
                        continue;
                    }
                    if (g.Fill[k] > 0f) { busy = true; Live(c, g, k); }
                    else if (g.Held[k]) { g.Held[k] = false; Ended(c, k); }
                }
                Publish(c, g);
                if (!busy) watched.RemoveAt(i);
            }
        }

        // increased build-up of one ailment for the hit at hand
        internal static float Build(Subject ail)
        {
            // Sums every "increased" source: per-ailment and general bonuses, the target-state
            // bonus (false selects the increased reading), charged and cross-ailment bonuses.
            // Everything is read from Ailments.Source and Ailments.Hit, so it is only meaningful
            // inside a hit or between Show and Forget.
            return ElementalBonuses.ReadInc(Ailments.Source, Stat.AilmentBuildPct, ail) +
                   ElementalBonuses.ReadInc(Ailments.Source, Stat.AilmentBuildPct, Subject.None) +
                   AilmentTargets.Read(Ailments.Source, Stat.AilmentBuildPct, ail, Ailments.TargetState, false) +
                   ChargedAilments.Bonus(Ailments.Hit) + CrossAilments.Read(Ailments.Hit, Stat.AilmentBuildPct, ail);
        }

        // flat chance added to one ailment's roll
        static float FlatChance(Subject ail)
        {
            // The flat counterparts of the sources Build reads, with the target-state reading
            // switched to flat (true).
            return ElementalBonuses.ReadFlat(Ailments.Source, Stat.AilmentBuildPct, ail) +
                   ElementalBonuses.ReadFlat(Ailments.Source, Stat.AilmentBuildPct) +
                   AilmentTargets.Read(Ailments.Source, Stat.AilmentBuildPct, ail, Ailments.TargetState, true) +
                   CrossAilments.ReadFlat(Ailments.Hit, ail);
        }

        // the "more" multipliers of build-up, general and for the ailment itself
        internal static float MoreBuild(Subject ail)
        {
            // Product of the general and per-ailment "more", each floored at 0 so a large negative
            // cannot flip the sign, times the cross-ailment factor. Example: +0.2 and +0.5 with a
            // cross factor of 1 give 1.2 × 1.5 = 1.8.
            return Mathf.Max(0f, 1f + ElementalBonuses.ReadMore(Ailments.Source, Stat.AilmentBuildPct, Subject.None)) *
                   Mathf.Max(0f, 1f + ElementalBonuses.ReadMore(Ailments.Source, Stat.AilmentBuildPct, ail)) *
                   CrossAilments.ReadMore(Ailments.Hit, ail);
        }

        // the flat, the "increased" and the "more" a poison or bleeding roll is built from
        static void Parts(Kind kind, HitData hit, out float flat, out float build, out float more)
        {
            // The poison increase passes through the thorn rules. Knife hits that are not thorn
            // poison also read the knife-only poison bonuses; bleeding passes through the thorn
            // bleed rule instead.
            if (kind == Kind.Poison) {
                bool thorned = Combat.Thorns.IsPoison(hit);
                build = Combat.Thorns.PoisonBuild(Build(Subject.Poisoning), 0f, 0f);
                // knives add their own poison build-up and chance
                flat = FlatChance(Subject.Poisoning);
                if (!thorned && hit != null && hit.m_skill == Skills.SkillType.Knives) {
                    build += ElementalBonuses.ReadInc(Ailments.Source, Stat.AilmentBuildPct,
                                                      Subject.Poisoning, Subject.Knives);
                    flat += ElementalBonuses.ReadFlat(Ailments.Source, Stat.AilmentBuildPct,
                                                      Subject.Poisoning, Subject.Knives);
                }
                more = MoreBuild(Subject.Poisoning);
            } else {
                build = Combat.Thorns.BleedBuild(Build(Subject.Bleeding), 0f);
                flat = FlatChance(Subject.Bleeding);
                more = MoreBuild(Subject.Bleeding);
            }
        }

        // the chance roll is: (base + flat) × (1 + increased) × more, given back in its
        // parts so it can be shown the way the hit takes it
        public static float ShownChance(Kind kind, HitData hit, Player from,
                                        out float baseChance, out float flat, out float inc, out float more)
        {
            // The base is read before the early return, so a display gets it even when the chance
            // itself is 0.
            baseChance = Tunables.Of(kind == Kind.Poison ? "ailment.poison.base-chance" : "ailment.bleeding.base-chance");
            flat = inc = 0f;
            more = 1f;
            if (hit == null || from == null || (kind != Kind.Poison && kind != Kind.Bleed)) return 0f;
            // Show sets a temporary hit context for Parts, and finally clears it even if a read
            // throws. ExtraBuild and ExtraChance hooks and creature traits are not part of this
            // figure.
            Ailments.Show(hit, from);
            try { Parts(kind, hit, out flat, out inc, out more); }
            finally { Ailments.Forget(); }
            return RolledChance(baseChance, flat, inc, more);
        }

        // the build-up multiplier an ailment would take from this hit, for display
        public static float ShownBuild(Subject ail, HitData hit, Player from,
                                       out float inc, out float more)
        {
            inc = 0f; more = 1f;
            if (hit == null || from == null) return 1f;
            Ailments.Show(hit, from);
            try { inc = Build(ail); more = MoreBuild(ail); }
            finally { Ailments.Forget(); }
            // Example: inc 0.5 and more 1.2 give 1.5 × 1.2 = 1.8.
            return Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);
        }

        public static float RolledChance(float baseChance, float flat, float inc, float more)
        {
            // Example: base 0.1, flat 0.05, inc 1.0, more 1.5 give 0.15 × 2 × 1.5 = 0.45. Each
            // factor is floored at 0, and a NaN or infinite product counts as 0.
            float roll = Mathf.Max(0f, baseChance + flat) * Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);
            return float.IsNaN(roll) || float.IsInfinity(roll) ? 0f : roll;
        }

        // whole stacks and the fractional chance of one more
        public static int Stacks(float chance, float roll)
        {
            // Expects a roll in [0,1). Example: chance 2.3 gives 2 whole stacks plus a third when
            // roll < 0.3, so a roll of 0.2 gives 3 and a roll of 0.5 gives 2.
            if (chance <= 0f) return 0;
            int whole = Mathf.FloorToInt(chance);
            return whole + (roll < chance - whole ? 1 : 0);
        }

        // what one flammability/conductivity layer is worth at the target's threshold now
        public static float LayerOf(float dealt, float threshold, float perThreshold, float inc, float more)
        {
            // Example: per-threshold 0.1, dealt 50, threshold 100, inc 0.5, more 1 give 0.1 × 0.5
            // × 1.5 = 0.075. Any non-positive or non-finite result counts as 0.
            if (dealt <= 0f || threshold <= 0f) return 0f;
            float layer = perThreshold * dealt / threshold * Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);
            return float.IsNaN(layer) || float.IsInfinity(layer) ? 0f : Mathf.Max(0f, layer);
        }

        /// <summary>
        /// Only layers whose expiry is strictly after now count, and the sum is capped at 1, so
        /// layers of 0.6 and 0.7 give 1.
        /// </summary>
        public static float LevelOf(List<Vector2> layers, float now)
        {
            if (layers == null) return 0f;
            float total = 0f;
            foreach (Vector2 l in layers) if (l.y > now) total += l.x;
            return Mathf.Min(1f, total);
        }

        /// <summary>
        /// Expired layers are removed for good, and Fill becomes the capped sum of what is left;
        /// with no list Fill is 0.
        /// </summary>
        static void Prune(Gauges g, int k)
        {
            List<Vector2> layers = g.Layers[k];
            if (layers == null) { g.Fill[k] = 0f; return; }
            float now = Time.time;
            layers.RemoveAll(l => l.y <= now);
            g.Fill[k] = LevelOf(layers, now);
        }

        // a tarred target burns easier
        static bool Tared(Character c)
        {
            return DamageNet.Has(c, SEMan.s_statusEffectTared);
        }

        /// <summary>
        /// Prunes and then adds the tar bonus for Ignite, capped at 1. The bonus is not stored in
        /// Fill, so published and shown values leave it out.
        /// </summary>
        static float Level(Character target, Gauges g, Kind kind)
        {
            Prune(g, (int)kind);
            float level = g.Fill[(int)kind];
            if (kind == Kind.Ignite && Tared(target)) level += Tunables.Of("ailment.flammability.tared");
            return Mathf.Min(1f, level);
        }

        // the layered chance of fire or lightning on a target
        public static float RollChance(Character c, Kind kind)
        {
            Gauges g;
            if (c == null || !Layered(kind) || !table.TryGetValue(c, out g)) return 0f;
            return Level(c, g, kind);
        }

        // appends one layer - damage taken against THIS target's present threshold,
        // scaled by the build-up and the "more" of the hit
        static float AddLayer(Character target, Kind kind, float dealt, float inc, float more)
        {
            // Both fire and lightning measure against ShockAilment.Threshold of the target at this
            // moment. A wet target scales ignite layers by a tunable factor. The layer lasts at
            // least 0.1 s. The level returned includes this layer and, for fire, the tar bonus,
            // and the callers use it as their chance.
            Gauges g = table.GetValue(target, delegate { return new Gauges(); });
            int k = (int)kind;
            float per = Tunables.Of(kind == Kind.Ignite
                ? "ailment.flammability.per-threshold" : "ailment.conductivity.per-threshold");
            float layer = LayerOf(dealt, ShockAilment.Threshold(target), per, inc, more);
            layer = AilmentOps.Incoming(target, kind, layer, dealt) * CreatureAilmentTraits.BuildUp(target, kind);
            if (kind == Kind.Ignite && DamageNet.Has(target, SEMan.s_statusEffectWet)) layer *= Tunables.Of("ailment.flammability.wet");
            // Written even when the layer comes out at 0 or below, so LastFeed always reflects the
            // latest hit.
            LastFeed[k] = layer;
            if (layer > 0f) {
                if (g.Layers[k] == null) g.Layers[k] = new List<Vector2>();
                g.Layers[k].Add(new Vector2(layer, Time.time + Mathf.Max(0.1f, Tunables.Of("ailment.layer.duration"))));
                if (!watched.Contains(target)) watched.Add(target);
            }
            float level = Level(target, g, kind);
            Publish(target, g);
            DebugBus.Emit(DebugBus.Channel.Ailments, () => string.Format(
                "{0}: {1} слой +{2:0.#}% → шанс {3:0}% (урон {4:0.#}, накопление +{5:0}%)",
                Localization.instance.Localize(target.m_name), Name(kind), layer * 100f,
                level * 100f, dealt, inc * 100f));
            return level;
        }

        /// <summary>
        /// A chance of 1 or more succeeds without drawing a random number, and 0 or less never
        /// succeeds.
        /// </summary>
        static bool Roll(float chance) { return chance > 0f && (chance >= 1f || UnityEngine.Random.value < chance); }

        static float HitChance(Character target, Kind kind, float baseChance, float flat, float inc, float more,
                               float dealt)
        {
            // The rolled chance goes through the same Incoming and creature-trait scaling that
            // bars and layers take.
            float chance = RolledChance(baseChance, flat, inc, more);
            chance = AilmentOps.Incoming(target, kind, chance, dealt) * CreatureAilmentTraits.BuildUp(target, kind);
            DebugBus.Emit(DebugBus.Channel.Ailments, () => string.Format(
                "{0}: {1} шанс {2:0.#}% (урон {3:0.#})", Localization.instance.Localize(target.m_name),
                Name(kind), chance * 100f, dealt));
            return chance;
        }

        public static string Name(Kind k)
        {
            // Display name per kind for the debug lines; any kind the switch does not match, which
            // is only Shock, falls through to the last return.
            switch (k) { case Kind.Chill: return "обморожение"; case Kind.Bleed: return "кровотечение"; case Kind.Poison: return "отравление"; case Kind.Ignite: return "поджог"; }
            return "шок";
        }

        static void Publish(Character c, Gauges g)
        {
            // Only the owner writes the ZDO.
            if (c?.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            float[] was = sent.GetValue(c, delegate { return new float[Kinds + 1]; });
            // Writes are limited to one every 0.1 s, except when a bar has just emptied. A change
            // smaller than 0.02 on every bar is not sent at all.
            bool emptied = false;
            // Example: last write at 5.00 s and now 5.05 s: skipped unless a bar went from above 0
            // to empty. At 5.12 s, a change of 0.02 or more on any bar writes all five.
            for (int k = 0; k < Kinds; k++) if (was[k] > 0f && g.Fill[k] <= 0f) { emptied = true; break; }
            if (!emptied && Time.time - was[Kinds] < 0.1f) return;
            bool moved = false;
            for (int k = 0; k < Kinds; k++) if (Mathf.Abs(was[k] - g.Fill[k]) >= 0.02f) { moved = true; break; }
            if (!moved) return;
            ZDO z = c.m_nview.GetZDO();
            // Values are clamped to 0..1 in the ZDO but cached unclamped. The stamp uses network
            // time so other machines can age the values, while the throttle uses local time.
            for (int k = 0; k < Kinds; k++) { was[k] = g.Fill[k]; z.Set(ZKey + k, Mathf.Clamp01(g.Fill[k])); }
            z.Set("pt_gauget", (float)ZNet.instance.GetTimeSeconds());
            was[Kinds] = Time.time;
        }

        /// <summary>
        /// Owners read the live gauges; other machines estimate from the last published values and
        /// the network-time stamp.
        /// </summary>
        public static float Shown(Character c, Kind k)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0f;
            if (c.m_nview.IsOwner()) return Level(c, k);
            ZDO z = c.m_nview.GetZDO();
            float level = z.GetFloat(ZKey + (int)k, 0f);
            if (level <= 0f) return 0f;
            if (Layered(k)) {
                float age = (float)(ZNet.instance.GetTimeSeconds() - z.GetFloat("pt_gauget", 0f));
                // A layer value is shown as it was published until one layer duration has passed
                // since the stamp, then as 0.
                return age < Tunables.Of("ailment.layer.duration") ? level : 0f;
            }
            float dry = (float)(ZNet.instance.GetTimeSeconds() - z.GetFloat("pt_gauget", 0f)) - HoldSeconds;
            // Bars melt after the hold from the stamp. Example: 0.6 published 5 s ago: dry 2,
            // shown 0.6 - 0.5 = 0.1.
            return dry <= 0f ? level : Mathf.Max(0f, level - dry * MeltPerSecond);
        }

        // lands the damage at once, dividing out the local damage-taken rate on players
        static void Direct(Character target, float fire, float poison, float spirit)
        {
            // A dead target takes nothing.
            if (target.IsDead()) return;
            // Example: with a local rate of 0.5, every amount is doubled before being applied.
            if (target.IsPlayer() && Game.m_localDamgeTakenRate > 0f && !Mathf.Approximately(Game.m_localDamgeTakenRate, 1f)) {
                float s = 1f / Game.m_localDamgeTakenRate;
                fire *= s; poison *= s; spirit *= s;
            }
            // This is a fresh HitData, so the Physical postfix that ApplyDamage triggers sees it
            // is not Ailments.Hit and rolls no bleeding from it.
            HitData hit = new HitData();
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_poison = poison;
            hit.m_damage.m_spirit = spirit;
            hit.m_point = target.GetCenterPoint();
            // Credited to the ailment source, or else to the attacker of the current hit.
            hit.SetAttacker(Ailments.Source != null ? Ailments.Source : Ailments.Hit?.GetAttacker());
            DamageNumbers.Note(hit, target);
            target.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }

        static short Look(Action<Character, float, short> vanilla, short variant)
        {
            // A non-negative variant passes through; otherwise Oils picks one for the element of
            // the delegate, matched by identity against the cached ones, with fire for anything
            // else.
            if (variant >= 0) return variant;
            return Oils.VariantFor(vanilla == frostVanilla ? HitData.DamageType.Frost
                : vanilla == poisonVanilla ? HitData.DamageType.Poison
                : vanilla == shockVanilla ? HitData.DamageType.Lightning : HitData.DamageType.Fire);
        }

        static void Pass(Action<Character, float, short> vanilla, Character c, float amount, short variant)
        {
            // Passing makes Ours and Phantom false, so the prefix that this call re-enters returns
            // true and the vanilla body runs; finally resets the flag even if vanilla throws.
            Passing = true;
            try { vanilla(c, amount, Look(vanilla, variant)); }
            finally { Passing = false; }
        }

        // empties a share of a bar
        public static void DrainShare(Character c, Kind kind, float share)
        {
            Gauges g;
            if (c == null || share <= 0f || !table.TryGetValue(c, out g)) return;
            int k = (int)kind;
            Melt(g, k);
            // Example: a share of 0.25 keeps 0.75 of fill, banked damage and given bar; a share of
            // 1 or more empties them. Held is untouched, so Step still ends the bar afterwards.
            float keep = Mathf.Clamp01(1f - share);
            g.Fill[k] *= keep; g.Stored[k] *= keep; g.Gain[k] *= keep;
            Publish(c, g);
        }

        // clears the chill bar and the frost effect it holds
        public static void Thaw(Character c)
        {
            if (c == null) return;
            DrainShare(c, Kind.Chill, 1f);
            Gauges g;
            // Clearing Held here means Step will not call Ended for this bar later, so the frost
            // effect is removed right below instead.
            if (table.TryGetValue(c, out g)) { g.Held[(int)Kind.Chill] = false; Publish(c, g); }
            c.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectFrost, false);
        }

        // seconds left before a HELD bar runs empty
        public static float LifeLeft(Character c, Kind k)
        {
            Gauges g;
            if (c == null || !table.TryGetValue(c, out g) || !g.Held[(int)k]) return 0f;
            int i = (int)k;
            Melt(g, i);
            // Example: fed 2 s ago with a fill of 0.5: 1 s of hold left plus 0.5/0.25 = 2 s of
            // melting, 3 s in all.
            return Mathf.Max(0f, g.Fed[i] + HoldSeconds - Time.time) + g.Fill[i] / MeltPerSecond;
        }

        // holds a held bar longer by up to the given seconds, never past maxHold unless
        // it already holds that long; returns the time added
        public static float Prolong(Character c, Kind k, float seconds, float maxHold)
        {
            Gauges g;
            if (c == null || seconds <= 0f || !table.TryGetValue(c, out g)) return 0f;
            int i = (int)k;
            if (!g.Held[i]) return 0f;
            Melt(g, i);
            if (g.Fill[i] <= 0f) return 0f;
            // Example: 1 s of hold left, seconds 4, maxHold 3: goal = min(max(1,3), 5) = 3, so 2 s
            // are added. With 5 s left and maxHold 3, goal = min(5, 9) = 5 and nothing is added.
            float now = Mathf.Max(0f, g.Fed[i] + HoldSeconds - Time.time);
            float goal = Mathf.Min(Mathf.Max(now, maxHold), now + seconds);
            if (goal <= now + 0.001f) return 0f;
            // Fed is set so that the hold ends goal seconds from now; the watch and Live then
            // stretch the frost effect to match.
            g.Fed[i] = Time.time + goal - HoldSeconds;
            if (!watched.Contains(c)) watched.Add(c);
            Live(c, g, i);
            return goal - now;
        }

        // marks a bar full and held, as if it had just broken
        public static void Hold(Character c, Kind kind)
        {
            // Layered kinds have no bar to hold. Fed is set to now, so a full hold starts at once.
            if (c == null || Layered(kind)) return;
            Gauges g = table.GetValue(c, delegate { return new Gauges(); });
            int k = (int)kind;
            g.Fill[k] = 1f; g.Stored[k] = 0f; g.Gain[k] = 0f; g.Held[k] = true;
            g.Fed[k] = Time.time;
            if (!watched.Contains(c)) watched.Add(c);
            Publish(c, g);
        }

        // feeds one ailment on the target's owner and lands its effect once the bar
        // breaks or the layers reach the threshold
        public static void Channel(Character target, Kind kind, float fill, float power, float build, Player from)
        {
            // Only the owner proceeds; Put is the entry point that forwards to the owner by RPC.
            if (target == null || target.IsDead() || fill <= 0f) return;
            if (target.m_nview == null || !target.m_nview.IsValid()) return;
            if (!target.m_nview.IsOwner()) return;
            float dealt;
            if (Layered(kind)) {
                // fuelled by the layers: nothing happens below the threshold
                float now = AddLayer(target, kind, fill, build, 1f);
                // Layers receive the fill as dealt and the build as "increased", with more at 1.
                // Unlike the hit prefixes there is no roll: the power lands only once the layered
                // level reaches the ground threshold.
                dealt = now < Tunables.Of("ailment.layer.ground-threshold") ? 0f : Mathf.Max(0f, power);
            } else {
                // The power is banked as the reference, so a break lands the strongest power seen
                // while the bar filled; below full nothing lands.
                dealt = Feed(target, kind, fill, build, Mathf.Max(0f, power), from);
            }
            if (dealt <= 0f || target.IsDead()) return;
            switch (kind) {
                case Kind.Ignite: DamagingAilments.Apply(Subject.Burning, target, from, dealt); break;
                case Kind.Poison: DamagingAilments.Apply(Subject.Poisoning, target, from, dealt); break;
                // Frost lands through the vanilla method under Pass, which lets the prefix hand it
                // straight on.
                case Kind.Chill: Pass(frostVanilla, target, dealt, -1); break;
                case Kind.Shock: ShockAilment.FromPower(target, from, dealt); break;
                case Kind.Bleed: Combat.OpenWound(target, dealt, from); break;
            }
        }

        // A normal hit put things on the target the ailment way: damage dealt now, build-up
        // for the bar. Only the target's owner may touch its SEManager, so the rest travels as a
        // plain number.
        public static void Put(Character target, Kind kind, float damage, float build, Player from)
        {
            if (target == null || target.IsDead() || damage <= 0f) return;
            if (target.m_nview == null || !target.m_nview.IsValid()) return;
            // The owner applies at once; others send kind, amount, build and the source's player
            // id (0 without a source).
            if (target.m_nview.IsOwner()) { PutHere(target, kind, damage, build, from); return; }
            target.m_nview.InvokeRPC(PutRpc, (int)kind, damage, build, from != null ? from.GetPlayerID() : 0L);
        }

        static void PutHere(Character target, Kind kind, float damage, float build, Player from)
        {
            // The damage is used both as what fills the bar and as the power that lands once it
            // breaks.
            Channel(target, kind, damage, damage, build, from);
            Puts++;
        }

        public static void PassFire(Character c, float amount) { Pass(fireVanilla, c, amount, -1); }
        public static void PassShock(Character c, short variant) { Pass(shockVanilla, c, 1f, variant); }

        // adds a status effect while the patches let it through untouched
        public static StatusEffect Carrier(Character c, int hash, short variant)
        {
            // Passing is held only around the add; it returns the effect, or null when the
            // character has no status manager.
            SEMan m = c?.GetSEMan(); if (m == null) return null;
            Passing = true;
            try { return m.AddStatusEffect(hash, false, 0, 0f, variant); }
            finally { Passing = false; }
        }
        public static void PassPoison(Character c, float amount) { Pass(poisonVanilla, c, amount, -1); }

        // the part of the damage no ward takes
        static float Whole(Character target, Subject ailment, float dealt)
        {
            // Reads the current hit, so it is only meaningful inside a prefix or postfix for
            // Ailments.Hit.
            return RuneWard.Unwarded(Ailments.Hit, target, ailment, dealt);
        }

        // puts burning on, marks the trigger and restores eitr where a bonus grants it
        static void Ignite(Character c, float charge, short variant)
        {
            // Burning is applied with the unwarded amount and the hit's variant, the ignite
            // trigger is marked, and eitr is restored only for a positive bonus.
            DamagingAilments.Apply(Subject.Burning, c, Ailments.Source, charge, Ailments.Hit, variant);
            EventNet.Mark(Ailments.Source, Trigger.Ignite);
            float restore = ElementalBonuses.Read(Ailments.Source, Stat.Restore, Subject.OfEitr);
            if (restore > 0f) DamageNet.GrantEitr(Ailments.Source, restore);
        }

        // steps the bars and ailments along with the local player
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Drain
        {
            /// <summary>
            /// Only the local player's FixedUpdate drives the step, so it runs once per physics
            /// step on each client however many players are present.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                Step();
                ShockAilment.Step();
                DamagingAilments.Step();
                AilmentMirror.Step();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneEnd
        {
            /// <summary>
            /// Drops the strong references when the scene ends; the weak table releases its entries
            /// on its own.
            /// </summary>
            static void Postfix() { watched.Clear(); }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        static class PutListen
        {
            /// <summary>
            /// Each valid character registers the handler on Awake. The handler acts only on the
            /// owner, rejects out-of-range kinds, non-finite or non-positive damage and non-finite
            /// build, and resolves the id against the loaded players. An unknown id or 0 leaves the
            /// source null, in which case Feed falls back to Ailments.Source.
            /// </summary>
            static void Postfix(Character __instance)
            {
                ZNetView view = __instance?.m_nview;
                if (view == null || !view.IsValid()) return;
                view.Register<int, float, float, long>(PutRpc, (sender, kind, damage, build, pid) => {
                    if (!view.IsOwner()) return;
                    if (kind < 0 || kind >= Kinds) return;
                    if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f) return;
                    if (float.IsNaN(build) || float.IsInfinity(build)) return;
                    Player from = null;
                    foreach (Player p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == pid) { from = p; break; }
                    PutHere(__instance, (Kind)kind, damage, build, from);
                });
            }
        }

        [HarmonyPatch(typeof(Character), "AddFireDamage")]
        static class Fire
        {
            static bool Prefix(Character __instance, float damage, short variant)
            {
                // A phantom copy lands its fire damage and builds nothing.
                if (Phantom(__instance, (int)Kind.Ignite)) { if (damage > 0f) Direct(__instance, damage, 0f, 0f); return false; }
                if (!Ours(__instance) || !Ailments.Claim((int)Kind.Ignite)) return true;
                // The unwarded part is measured before landing, but the full damage lands; only
                // the unwarded part builds layers.
                float whole = Whole(__instance, Subject.Burning, damage);
                if (damage > 0f) Direct(__instance, damage, 0f, 0f);
                if (whole <= 0f || NoAilments) return false;
                float build = Build(Subject.Burning),
                      more = MoreBuild(Subject.Burning);
                build += Hooked(__instance, Kind.Ignite);
                // The layered level plus the flat chance scaled by inc and more. Example: level
                // 0.3 and flat 0.05 with inc 1 and more 1 give 0.3 + 0.1 = 0.4.
                float chance = AddLayer(__instance, Kind.Ignite, whole, build, more)
                             + RolledChance(0f, FlatChance(Subject.Burning), build, more);
                LastChance[(int)Kind.Ignite] = chance;
                if (Roll(chance) && !__instance.IsDead())
                    Ignite(__instance, whole, variant);
                // Returning false keeps vanilla fire from running on a hit that has been taken
                // over.
                return false;
            }
        }

        // spirit builds no ailment of its own - its damage lands directly
        [HarmonyPatch(typeof(Character), "AddSpiritDamage")]
        static class Spirit
        {
            static bool Prefix(Character __instance, float damage)
            {
                // Spirit lands its damage directly and builds nothing.
                if (Phantom(__instance, 1)) { if (damage > 0f) Direct(__instance, 0f, 0f, damage); return false; }
                if (!Ours(__instance) || !Ailments.Claim(1)) return true;
                if (damage > 0f) Direct(__instance, 0f, 0f, damage);
                return false;
            }
        }

        // poison lands its damage directly and rolls whole stacks of poisoning, up to the
        // source's cap
        [HarmonyPatch(typeof(Character), "AddPoisonDamage")]
        static class Poison
        {
            static bool Prefix(Character __instance, float damage, short variant)
            {
                if (Phantom(__instance, 2)) { if (damage > 0f) Direct(__instance, 0f, damage, 0f); return false; }
                if (!Ours(__instance) || !Ailments.Claim(2)) return true;
                float whole = Whole(__instance, Subject.Poisoning, damage);
                if (damage > 0f) Direct(__instance, 0f, damage, 0f);
                if (whole <= 0f || NoAilments) return false;
                HitData hit = Ailments.Hit;
                bool thorn = Combat.Thorns.IsPoison(hit);
                // Returns the thorn-adjusted increase, the flat chance with the knife extras, and
                // the more factor.
                Parts(Kind.Poison, hit, out float flat, out float build, out float more);
                Player from = Ailments.Source;
                foreach (Func<Character, Kind, Player, float> hook in ExtraBuild) build += hook(__instance, Kind.Poison, from);
                float chance = HitChance(__instance, Kind.Poison, Tunables.Of("ailment.poison.base-chance"), flat, build, more, whole);
                // ExtraChance is added after HitChance, so creature traits do not scale it;
                // negative hook results count as 0.
                foreach (Func<Character, Kind, Player, float> hook in ExtraChance) chance += Mathf.Max(0f, hook(__instance, Kind.Poison, from));
                LastChance[(int)Kind.Poison] = chance;
                float fraction = UnityEngine.Random.value;
                int stacks = Stacks(chance, fraction);
                // Without a source the room equals the stacks, so nothing overflows. Example: a
                // cap of 5 with 4 present and 3 rolled gives room 1, and the hooks receive 2.
                int room = from == null ? stacks : DamagingAilments.PoisonLimit(from) -
                           DamagingAilments.Count(__instance, Subject.Poisoning, from.GetPlayerID());
                bool bit = false;
                // Stops early if the target dies mid-loop; the trigger is marked if any Apply
                // reported success.
                for (int i = 0; i < stacks && !__instance.IsDead(); i++)
                    bit |= DamagingAilments.Apply(Subject.Poisoning, __instance, from, whole, hit, variant);
                // stacks the cap would not take go to the overflow hooks
                if (stacks > room && room >= 0)
                    foreach (Action<Character, Kind, Player, float> over in Overflow)
                        over(__instance, Kind.Poison, from, stacks - room);
                if (bit) EventNet.Mark(Ailments.Source, Trigger.Poison);
                return false;
            }
        }

        // frost only fills the chill bar; vanilla's frost lands once the bar breaks,
        // with the strongest hit banked while it filled
        [HarmonyPatch(typeof(Character), "AddFrostDamage")]
        static class Frost
        {
            static bool Prefix(Character __instance, float damage, short variant)
            {
                // A phantom frost hit builds nothing, and no damage lands here.
                if (Phantom(__instance, (int)Kind.Chill)) return false;
                if (!Ours(__instance) || !Ailments.Claim((int)Kind.Chill)) return true;
                if (NoAilments) return false;
                // The damage is divided by ShockAilment.RaisedBy for the hit before the ward is
                // taken. Feed returns 0 until the bar breaks.
                float arrival = Feed(__instance, Kind.Chill, Whole(__instance, Subject.Chill, damage / ShockAilment.RaisedBy(Ailments.Hit)), Build(Subject.Chill));
                if (arrival > 0f && !__instance.IsDead()) {
                    // On a break, vanilla frost lands with the strongest banked hit, and the
                    // freeze may grow crystals for the source.
                    Pass(frostVanilla, __instance, arrival, variant);
                    Crystals.Grow(Ailments.Source, __instance, Stat.CrystalOnFreeze);
                }
                return false;
            }
        }

        // lightning stacks conductivity layers; a roll against them shocks the target,
        // and a backlash share may build shock on the local player who dealt it
        [HarmonyPatch(typeof(Character), "AddLightningDamage")]
        static class Shock
        {
            static bool Prefix(Character __instance, float damage, short variant)
            {
                if (Phantom(__instance, (int)Kind.Shock)) return false;
                if (!Ours(__instance) || !Ailments.Claim((int)Kind.Shock)) return true;
                // A grounded target takes no lightning build-up at all.
                if (NoAilments || EnchantZero.Grounded(__instance)) return false;
                float whole = Whole(__instance, Subject.Shock, damage / ShockAilment.RaisedBy(Ailments.Hit));
                if (whole <= 0f) return false;
                float build = Build(Subject.Shock),
                      more = MoreBuild(Subject.Shock);
                build += Hooked(__instance, Kind.Shock);
                // Built the same way as the fire chance: the layered level plus the scaled flat
                // chance.
                float chance = AddLayer(__instance, Kind.Shock, whole, build, more)
                             + RolledChance(0f, FlatChance(Subject.Shock), build, more);
                LastChance[(int)Kind.Shock] = chance;
                if (!Roll(chance) || __instance.IsDead()) return false;
                float charge = whole;
                ShockAilment.FromHit(__instance, Ailments.Source, charge, Ailments.Hit, variant);
                // backlash: part of the shock also builds on the local player who dealt it
                Player lp = Player.m_localPlayer;
                StatSet st = Progress.Current?.Stats;
                // Backlash applies only when the local player dealt the hit and is not its target.
                // Its share is clamped to 0..1, builds layers on the player and is rolled against
                // that player's own level.
                if (lp != null && st != null && Ailments.Source == lp && __instance != lp) {
                    float cut = Mathf.Clamp01(st.Get(Stat.Backlash, Subjects.Of(Subject.Shock).Slotted()));
                    if (cut > 0f && Roll(AddLayer(lp, Kind.Shock, whole * cut, build, more)))
                        ShockAilment.FromHit(lp, lp, whole * cut, Ailments.Hit, variant);
                }
                return false;
            }
        }

        // physical hits roll bleeding from their bleeding part and a share of their pierce
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class Physical
        {
            static void Postfix(Character __instance, HitData hit)
            {
                // Runs after vanilla ApplyDamage, only for the hit being processed.
                if (!Ours(__instance) || hit == null || hit != Ailments.Hit) return;
                // Skips bleed ticks, thorn poison, echoes and hits with ailments blocked.
                if (Combat.BleedTick || Combat.Thorns.IsPoison(hit) || Combat.Echo.Is(hit) || NoAilments) return;
                HitData.DamageTypes dt = hit.m_damage;
                // The pierce share is the larger of the tunable share (when any pierce-to-bleed
                // source stat is positive) and an explicit share stat. Example: pierce 40 at a
                // share of 0.25 adds 10.
                float share = Mathf.Max(ElementalBonuses.Read(Ailments.Source, Stat.AilmentSource, Subject.Piercing, Subject.Bleeding) > 0f
                    ? Tunables.Of("ailment.bleeding.pierce-share") : 0f,
                    Mathf.Max(0f, ElementalBonuses.Read(Ailments.Source, Stat.SourceShare, Subject.Piercing, Subject.Bleeding)));
                float pierce = share > 0f ? Mathf.Max(0f, dt.m_pierce) * share : 0f;
                pierce += Ailments.BeforeTotal * HitVerdicts.BleedAllOf(hit);
                float whole = Whole(__instance, Subject.Bleeding, (AilmentDamage.Component(dt, Subject.Bleeding) + pierce) / ShockAilment.RaisedBy(hit));
                // The fraction of the hit already spent is taken out of the bleed amount.
                whole *= 1f - HitVerdicts.SpentOf(hit);
                if (whole <= 0f) return;
                // Parts is called twice: the first call keeps only the build, to which the hooks
                // are added, and the second keeps only flat and more.
                Parts(Kind.Bleed, hit, out _, out float build, out _);
                build += Hooked(__instance, Kind.Bleed);
                Parts(Kind.Bleed, hit, out float flat, out _, out float more);
                float chance = HitChance(__instance, Kind.Bleed, Tunables.Of("ailment.bleeding.base-chance"),
                                         flat, build, more, whole);
                LastChance[(int)Kind.Bleed] = chance;
                if (Roll(chance) && !__instance.IsDead())
                    Combat.OpenWound(__instance, whole, Ailments.Source);
            }
        }
    }
}
