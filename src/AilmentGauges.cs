/*
 * Turns our hits on other characters into ailment build-up instead of letting the game's fire,
 * spirit, poison, frost and lightning calls run. Harmony prefixes on the Add*Damage methods deal
 * the damage through Direct. They then feed a chill gauge, add ignite or shock layers, or roll
 * poison stacks; ApplyDamage postfixes roll bleed and force whole-hit poison. Per-target Gauges
 * sit in a weak table, and Step melts watched ones once a physics frame. The owner publishes fills
 * to the ZDO for Shown, Put forwards builds to the owner by RPC, and Passing lets this file's own
 * calls through its hooks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    // Ailments are stacking gauges, not all-or-nothing rolls. Chill keeps a fill (0..1) that rises
    // per hit and crosses 100% to trigger the ailment; a gauge that stops growing melts back over
    // time. Ignite and shock build expiring layers whose sum is the chance to trigger. Poison and
    // bleed roll their chance per hit.
    //
    // OWNERSHIP. Each gauge lives on its target and is fed by the target's owner. A put on a target
    // owned elsewhere travels there through PutRpc. The owner mirrors the fill into the target's
    // ZDO so every peer can show it.
    public static class AilmentGauges
    {
        /// <summary>
        /// Cast to int, a Kind indexes every per-kind array here. The slot numbers the hooks pass
        /// to Ailments.Claim (fire 0, spirit 1, poison 2, frost 3, lightning 4) are a separate
        /// numbering, not Kind values.
        /// </summary>
        public enum Kind { Ignite, Poison, Bleed, Chill, Shock }
        /// <summary>
        /// Size of every Gauges array. The RPC handler rejects kinds outside 0..Kinds-1, and
        /// Publish keeps one extra slot past it for its send time, so this must match the number of
        /// Kind members.
        /// </summary>
        private const int Kinds = 5;

        /// <summary>
        /// A filling gauge not fed for HoldSeconds melts at MeltPerSecond of fill per second, so a
        /// full gauge left alone lasts 3 + 1 / 0.25 = 7 seconds. Shown repeats this arithmetic on
        /// other peers, so both must stay in step.
        /// </summary>
        public const float HoldSeconds = 3f;
        public const float MeltPerSecond = 0.25f;

        /// <summary>
        /// Per kind, the published key is this prefix plus the kind's index, e.g. pt_gauge3 for
        /// Chill; the send time goes under pt_gauget.
        /// </summary>
        private const string ZKey = "pt_gauge";
        /// <summary>
        /// Registered in PutListen and invoked in Put. Both sides must agree on the (int, float,
        /// float, long) argument list.
        /// </summary>
        private const string PutRpc = "PT_AilmentPut";

        /// <summary>
        /// Puts counts every put handled on this machine, local or arriving by RPC; PoisonWhole
        /// counts the zero-damage poison calls WholePoison makes.
        /// </summary>
        internal static int Puts;
        public static int PoisonWhole;

        // Layered ailments do not fill and melt. Each hit adds a layer sized by its damage against
        // the threshold; layers expire individually and their sum is the chance.
        public static bool Layered(Kind k) { return k == Kind.Ignite || k == Kind.Shock; }

        // Is this a hit of ours being fired at a target? Players only while PvP allows it, and
        // never the source itself.
        private static bool Ours(Character target)
        {
            // Passing must be false, so damage this file hands through with Pass or Carrier is
            // never taken again as a new hit. A non-player target only has to be the current
            // Ailments.Target; a player must also differ from the source and pass Combat.PvpOk.
            return !Passing && target != null && Ailments.Source != null && Ailments.Target == target
                && (!target.IsPlayer() || target != Ailments.Source && Combat.PvpOk(target, Ailments.Source));
        }

        // A phantom hit that does not build ailments: it claims the ailment slot, and its damage
        // still lands directly.
        private static bool Phantom(Character target, int kind)
        {
            // Claim is evaluated last, so a hit that is not a non-building phantom never uses up
            // its slot here; the hooks then claim it themselves on the normal path.
            return !Passing && target != null
                && Ailments.Target == target
                && Phantoms.Is(Ailments.Hit)
                && !Phantoms.Builds(Ailments.Hit)
                && Ailments.Claim(kind);
        }

        // A hit that is not direct, or one whose ailments are blocked, builds no ailment.
        private static bool NoAilments =>
            !HitKinds.IsDirect(Ailments.Hit) || CritAilments.Blocked(Ailments.Hit);

        // True while damage of ours is being handed to a target, so the hooks let it through.
        public static bool Passing { get; private set; }

        // A gauge's current fill on this machine.
        public static float Level(Character c, Kind k)
        {
            // A character never fed reads 0. Otherwise the gauge is melted before the read, so
            // reading also advances its stored state to now.
            Gauges g;
            if (c == null || !table.TryGetValue(c, out g)) return 0f;
            Melt(g, (int)k);
            return g.Fill[(int)k];
        }

        private static void Melt(Gauges g, int k)
        {
            // Layered kinds never melt: their fill is recomputed from the layers that have not yet
            // expired.
            if (Layered((Kind)k)) { Prune(g, k); return; }
            // quiet is the idle time past the hold window. Example: fed at t=10 and read at t=15
            // gives quiet = 15 - 10 - 3 = 2 seconds.
            float quiet = Time.time - g.Fed[k] - HoldSeconds;
            if (quiet <= 0f || g.Fill[k] <= 0f) return;
            // Melt the whole shortfall once, then charge the feed again: a gauge long idle is not
            // then owed its drain a second time at the next hit.
            float was = g.Fill[k];
            // Continuing the example, a fill of 0.8 loses 2 * 0.25 = 0.5 and drops to 0.3. Stored
            // and Gain shrink by the same 0.3 / 0.8 ratio, so they stay proportional to the fill.
            g.Fill[k] = Mathf.Max(0f, was - quiet * MeltPerSecond);
            g.Stored[k] = g.Fill[k] > 0f ? g.Stored[k] * g.Fill[k] / was : 0f;
            g.Gain[k] = g.Fill[k] > 0f ? g.Gain[k] * g.Fill[k] / was : 0f;
            // An emptied gauge forgets its peak, so the next cycle's trigger power starts fresh.
            if (g.Fill[k] <= 0f) g.Peak[k] = 0f;
            // The gauge stays past its hold. The next read keeps melting it from this moment
            // instead of granting it a fresh 3-second hold.
            g.Fed[k] = Time.time - HoldSeconds;
        }

        // Feed a filling gauge. Returns the power of the ailment it triggers, or 0 while it has not
        // yet filled.
        private static float Feed(Character target, Kind kind, float dealt, float build, float reference = -1f, Player from = null)
        {
            // Zero or negative damage feeds nothing and leaves the timers untouched.
            if (dealt <= 0f) return 0f;
            // Without an explicit reference, the dealt damage is also this hit's candidate power;
            // Channel passes its own power here instead.
            if (reference < 0f) reference = dealt;
            if (from == null) from = Ailments.Source;
            // The first feed creates the gauge. The weak table drops it once the Character itself
            // is collected.
            Gauges g = table.GetValue(target, _ => new Gauges());
            int k = (int)kind;
            // Melting first makes the new fill land on the decayed level, not on a stale one.
            Melt(g, k);
            foreach (Func<Character, Kind, Player, float> f in ExtraBuild) build += f(target, kind, from);
            // The added fill runs through three steps: Ailments.Grip on the damage and build-up,
            // then AilmentOps.Incoming for the target's side, then the creature's build-up
            // multiplier.
            float added = AilmentOps.Incoming(target, kind, Ailments.Grip(dealt, target, build), dealt);
            added *= CreatureAilmentTraits.BuildUp(target, kind);
            // LastFeed records the feed before the ExtraFill additions. Those additions are
            // clamped at zero, so they can only raise it.
            LastFeed[k] = added;
            foreach (Func<Character, Kind, Player, float, float> f in ExtraFill)
                added += Mathf.Max(0f, f(target, kind, from, g.Fill[k]));
            g.Fill[k] += added;
            g.Stored[k] += dealt;
            g.Gain[k] += added;
            // Every feed restarts the hold, so a gauge hit at least once every 3 seconds never
            // melts.
            g.Fed[k] = Time.time;
            float fill = g.Fill[k], stored = g.Stored[k];
            // Messages are built only while the Ailments debug channel is on. The fill shows
            // capped at 100% even though the stored gauge can overshoot.
            if (DebugBus.On(DebugBus.Channel.Ailments))
            {
                DebugBus.Emit(DebugBus.Channel.Ailments, (target, kind, added, fill, stored, dealt, build),
                    x => $"{Localization.instance.Localize(x.target.m_name)}: {Name(x.kind)} +{x.added * 100f:0.#}% → "
                        + $"{Mathf.Min(x.fill, 1f) * 100f:0}% (damage {x.dealt:0.#}, build-up +{x.build * 100f:0}%)"
                        + (x.fill >= 1f ? $" — AILMENT, stored {x.stored:0.#}" : ""));
                DebugBus.Set(DebugBus.Channel.Ailments, "Gauge " + Name(kind), (fill, target),
                    x => $"{Mathf.Min(x.fill, 1f) * 100f:0}% ({Localization.instance.Localize(x.target.m_name)})");
            }
            // Publish runs after every feed; its own throttle decides whether the ZDO is actually
            // written.
            Publish(target, g);
            // Below full, the gauge remembers the strongest reference of this cycle. The eventual
            // trigger then uses the largest hit, not only the last one.
            if (g.Fill[k] < 1f)
            {
                g.Peak[k] = Mathf.Max(g.Peak[k], reference);
                return 0f;
            }
            // Overflow handlers receive the excess past 100%; for example, a fill of 1.3 offers
            // 0.3.
            foreach (Action<Character, Kind, Player, float> o in Overflow) o(target, kind, from, g.Fill[k] - 1f);
            // Power is the larger of the cycle's peak and this hit's reference. Example: hits of
            // 40 and then 25 fill the gauge, so the second hit triggers with power 40.
            float power = Mathf.Max(g.Peak[k], reference);
            // After a trigger the gauge sits at exactly 100% and Held, with Stored, Gain and Peak
            // reset for the next cycle. It stays full through the hold, then melts, and Step ends
            // the ailment once it empties.
            g.Fill[k] = 1f; g.Stored[k] = 0f; g.Gain[k] = 0f; g.Held[k] = true; g.Peak[k] = 0f;
            // Step visits only watched targets, so a triggered gauge must be listed here or it
            // would never melt or release.
            if (!watched.Contains(target)) watched.Add(target);
            Publish(target, g);
            return power;
        }

        // Added build-up, read whenever a hit feeds a gauge or rolls a layered ailment.
        public static readonly List<Func<Character, Kind, Player, float>> ExtraBuild = new List<Func<Character, Kind, Player, float>>();

        // Added percent on the poison roll's chance.
        public static readonly List<Func<Character, Kind, Player, float>> ExtraChance = new List<Func<Character, Kind, Player, float>>();

        // The chance the last roll of each kind used, after every addition. Indexed by Kind.
        public static readonly float[] LastChance = new float[5];

        // The fill the last feed or layer of each kind added, after the target's resistance.
        public static readonly float[] LastFeed = new float[5];

        // Extra fill handed to a gauge on each feed, given its current fill.
        public static readonly List<Func<Character, Kind, Player, float, float>> ExtraFill = new List<Func<Character, Kind, Player, float, float>>();

        // Offered the charge left over once a gauge fills, or the poison stacks past the limit.
        public static readonly List<Action<Character, Kind, Player, float>> Overflow = new List<Action<Character, Kind, Player, float>>();

        /// <summary>
        /// Per-target state with one slot per Kind. Filling kinds use Fill, Stored, Fed, Gain, Held
        /// and Peak. Layered kinds use Layers and cache their summed level in Fill, which is what
        /// gets published.
        /// </summary>
        private sealed class Gauges
        {
            public readonly float[] Fill = new float[Kinds];
            public readonly float[] Stored = new float[Kinds]; // charge accumulated this cycle
            /// <summary>
            /// Time of the last feed. Prolong can set it into the future to lengthen the hold.
            /// </summary>
            public readonly float[] Fed = new float[Kinds];
            // own-layer share of Fill, this cycle
            public readonly float[] Gain = new float[Kinds];
            // set when a gauge crosses 100% and triggers its ailment; cleared once the hold ends
            public readonly bool[] Held = new bool[Kinds];
            public readonly float[] Peak = new float[Kinds]; // strongest charge that filled it; sets the cycle
            // Layered ailments store expiring portions rather than a melting scalar.
            public readonly List<Vector2>[] Layers = new List<Vector2>[Kinds];
        }
        /// <summary>
        /// Weak-keyed by Character, so gauges never keep a dead object alive. Strong references
        /// live only in watched, and only while something is live.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Gauges> table = new ConditionalWeakTable<Character, Gauges>();
        /// <summary>
        /// Targets Step must visit. They are added on a trigger, a new layer, Hold and Prolong, and
        /// removed when dead, destroyed, or when nothing live remains.
        /// </summary>
        private static readonly List<Character> watched = new List<Character>();
        /// <summary>
        /// Per target, the last published fill of each kind, plus the local time of that send in
        /// slot Kinds. Only Publish's throttle reads it.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, float[]> sent = new ConditionalWeakTable<Character, float[]>();

        // Refresh the gauges once a frame (Player.FixedUpdate is Harmony-safe).
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Drain
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's update drives the step, so it runs once per physics
                // frame however many players are loaded.
                if (__instance != Player.m_localPlayer) return;
                // Gauges melt first, before the other ailment steps of the same frame read them.
                Step();
                // every ailment steps here, so they tick in one order rather than the
                // order their classes happen to initialise in
                ShockAilment.Step();
                DamagingAilments.Step();
                AilmentMirror.Step();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        private static class SceneEnd
        {
            /// <summary>
            /// Scene teardown drops every watched target; the weak tables need no clearing.
            /// </summary>
            private static void Postfix() { watched.Clear(); }
        }

        // The variant a passed hit carries: the given one, or the oil variant of its element.
        private static short Look(Action<Character, float, short> vanilla, short variant) =>
            variant >= 0 ? variant : Oils.VariantFor(vanilla == frostVanilla ? HitData.DamageType.Frost
                : vanilla == poisonVanilla ? HitData.DamageType.Poison
                : vanilla == shockVanilla ? HitData.DamageType.Lightning : HitData.DamageType.Fire);

        // Host without a local player: the same step the Player.FixedUpdate postfix above runs,
        // which does not run there.
        public static void HostTick()
        {
            // With a local player present, the FixedUpdate postfix already steps, so returning
            // here keeps it to one step per frame.
            if (Player.m_localPlayer != null) return;
            Step();
            ShockAilment.Step();
            DamagingAilments.Step();
            AilmentMirror.Step();
        }

        private static void Step()
        {
            if (watched.Count == 0) return;
            // The walk runs backwards, so RemoveAt does not skip the entry after a removed one.
            for (int i = watched.Count - 1; i >= 0; i--)
            {
                Character c = watched[i];
                Gauges g;
                // Entries that are Unity-null, dead, or lack gauges are simply dropped; their held
                // gauges are not released or ended here.
                if (c == null || c.IsDead() || !table.TryGetValue(c, out g)) { watched.RemoveAt(i); continue; }
                bool live = false;
                for (int k = 0; k < Kinds; k++)
                {
                    // Every kind is melted, including layered ones, whose expired layers are
                    // pruned in the process.
                    Melt(g, k);
                    if (Layered((Kind)k))
                    {
                        // A layered gauge keeps its target watched while any layer remains, so the
                        // layers keep getting pruned and published.
                        if (g.Layers[k] != null && g.Layers[k].Count > 0) live = true;
                        continue;
                    }

                    // A gauge holding a fill: keep the target's status effect alive for as long
                    // as the gauge lasts.
                    if (g.Fill[k] > 0f) { live = true; Live(c, g, k); }
                    // An emptied gauge releases its hold, so it can build again.
                    else if (g.Held[k])
                    {
                        // Clearing Held here makes Ended run once per triggered cycle, at the
                        // moment the fill first reaches zero.
                        g.Held[k] = false;
                        Ended(c, k);
                    }
                }
                // One publish per target per step, after all kinds have moved, so remote views
                // also see melting and expiry.
                Publish(c, g);
                // A target with no fill and no layers stops being stepped until it is fed or
                // layered again.
                if (!live) watched.RemoveAt(i);
            }
        }

        // Increased build-up of the hit being handled: the sheet for this ailment and for all,
        // the target-specific bonus, charges, the hit's riders and crits.
        internal static float Build(Subject ail) =>
            ElementalBonuses.ReadInc(Ailments.Source, Stat.AilmentBuildPct, ail)
            + ElementalBonuses.ReadInc(Ailments.Source, Stat.AilmentBuildPct)
            + AilmentTargets.Read(Ailments.Source, Stat.AilmentBuildPct, ail, Ailments.TargetState, false)
            + ChargedAilments.Bonus(Ailments.Hit)
            + CrossAilments.Read(Ailments.Hit, Stat.AilmentBuildPct, ail)
            + CritAilments.BuildInc(Ailments.Hit, ail);

        // Flat chance straight onto the dealing hit's ailment chance.
        private static float FlatChance(Subject ail) =>
            ElementalBonuses.ReadFlat(Ailments.Source, Stat.AilmentBuildPct, ail)
            + ElementalBonuses.ReadFlat(Ailments.Source, Stat.AilmentBuildPct)
            + AilmentTargets.Read(Ailments.Source, Stat.AilmentBuildPct, ail, Ailments.TargetState, true)
            + CrossAilments.ReadFlat(Ailments.Hit, ail);

        // "More" build-up: the general read, the ailment's own read and the hit's riders, multiplied.
        internal static float MoreBuild(Subject ail) =>
            Mathf.Max(0f, 1f + ElementalBonuses.ReadMore(Ailments.Source, Stat.AilmentBuildPct))
            * Mathf.Max(0f, 1f + ElementalBonuses.ReadMore(Ailments.Source, Stat.AilmentBuildPct, ail))
            * CrossAilments.ReadMore(Ailments.Hit, ail);

        // The flat chance, increase and More of a poison or bleed hit.
        private static void Parts(Kind kind, HitData hit, out float flat, out float build, out float more)
        {
            // Poison and bleed share one recipe: summed increases, a flat chance and multiplied
            // More. Only poison can add the knives bonus.
            if (kind == Kind.Poison)
            {
                // the knife bonus fits attack hits only, not thorns poison
                bool thorns = Combat.Thorns.IsPoison(hit);
                // The summed increase passes through Combat.Thorns.PoisonBuild before use; bleed
                // does the same through BleedBuild below.
                build = Combat.Thorns.PoisonBuild(Build(Subject.Poisoning), 0f, 0f);
                flat = FlatChance(Subject.Poisoning);
                // Knife hits add the knives-specific increase and flat chance. Thorns poison never
                // gets them, even when it carries the knives skill.
                if (!thorns && hit != null && hit.m_skill == Skills.SkillType.Knives)
                {
                    build += ElementalBonuses.ReadInc(Ailments.Source, Stat.AilmentBuildPct, Subject.Poisoning, Subject.Knives);
                    flat += ElementalBonuses.ReadFlat(Ailments.Source, Stat.AilmentBuildPct, Subject.Poisoning, Subject.Knives);
                }
                more = MoreBuild(Subject.Poisoning);
                return;
            }

            // Anything that is not poison takes the bleed recipe, so callers pass only Poison or
            // Bleed.
            build = Combat.Thorns.BleedBuild(Build(Subject.Bleeding), 0f);
            flat = FlatChance(Subject.Bleeding);
            more = MoreBuild(Subject.Bleeding);
        }

        // The hit's shown chance: prediction only, nothing claims or builds. The three inputs come
        // back so the inspector can show the recipe.
        public static float ShownChance(Kind kind, HitData hit, Player from,
            out float baseChance, out float flat, out float inc, out float more)
        {
            // The base chance is filled in before the guard below, so the inspector can show it
            // even when the prediction is 0.
            baseChance = Tunables.Of(kind == Kind.Poison
                ? "ailment.poison.base-chance" : "ailment.bleeding.base-chance");
            flat = inc = 0f;
            more = 1f;
            // A missing hit or source, or any kind but poison and bleed, predicts 0 with flat 0,
            // inc 0 and more 1.
            if (hit == null || from == null || kind != Kind.Poison && kind != Kind.Bleed) return 0f;
            Ailments.Show(hit, from);
            // Forget sits in finally, so it runs even if one of the reads throws.
            try { Parts(kind, hit, out flat, out inc, out more); }
            finally { Ailments.Forget(); }
            return RolledChance(baseChance, flat, inc, more);
        }

        // A hit's shown build-up rate: the increase and More a landing hit would credit.
        public static float ShownBuild(Subject ail, HitData hit, Player from,
            out float inc, out float more)
        {
            inc = 0f;
            more = 1f;
            // With no hit or source the rate is the neutral 1, with inc 0 and more 1.
            if (hit == null || from == null) return 1f;
            Ailments.Show(hit, from);
            try { inc = Build(ail); more = MoreBuild(ail); }
            finally { Ailments.Forget(); }
            // Example: inc 0.5 and more 1.2 give (1 + 0.5) * 1.2 = 1.8 times the base build-up.
            return Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);
        }

        // The chance itself: flat added to the base, increase on that sum, then More multiplies the
        // result once.
        public static float RolledChance(float baseChance, float flat, float inc, float more)
        {
            // Each factor is clamped at zero, so negative bonuses cannot flip the sign. Example:
            // base 0.1, flat 0.05, inc 1.0 and more 1.5 give 0.15 * 2 * 1.5 = 0.45.
            float v = Mathf.Max(0f, baseChance + flat) * Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);
            // NaN or infinite input resolves to no chance at all, never to a certain trigger.
            return (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : v;
        }

        // The stacks a chance of this size delivers: the whole part of it guaranteed, then the
        // residue rolled once. Zero and negative chances are zero stacks.
        public static int Stacks(float chance, float roll)
        {
            if (chance <= 0f) return 0;
            int whole = Mathf.FloorToInt(chance);
            // Example: a chance of 2.3 gives 2 stacks, plus a third when roll is below 0.3. With
            // roll drawn from Random.value, a chance of exactly 1 gives one stack.
            return whole + ((roll < chance - whole) ? 1 : 0);
        }

        // A single hit's layer: its damage against the threshold, scaled by the increase and More.
        public static float LayerOf(float dealt, float threshold, float perThreshold,
            float inc, float more)
        {
            // No damage or a non-positive threshold adds nothing, which also keeps the division
            // below safe.
            if (dealt <= 0f || threshold <= 0f) return 0f;
            // Example: perThreshold 0.5, 30 damage against a threshold of 100, inc 0.2 and more 1
            // give 0.5 * 0.3 * 1.2 = 0.18.
            float v = perThreshold * dealt / threshold
                * Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);
            if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
            return Mathf.Max(0f, v);
        }

        // The summed level of the layers still running, capped at 1.
        public static float LevelOf(List<Vector2> layers, float now)
        {
            if (layers == null) return 0f;
            float sum = 0f;
            // Layers are (size, expiry time) pairs. Only those expiring after now count, and the
            // total is capped at 1 even if the layers sum past it.
            foreach (Vector2 l in layers) if (l.y > now) sum += l.x;
            return Mathf.Min(1f, sum);
        }

        private static void Prune(Gauges g, int k)
        {
            List<Vector2> layers = g.Layers[k];
            // With no layer list yet, the fill is simply zero.
            if (layers == null) { g.Fill[k] = 0f; return; }
            float now = Time.time;
            // Expired layers are removed for good, so the list cannot grow without bound while a
            // target keeps being hit.
            layers.RemoveAll(l => l.y <= now);
            // For layered kinds, Fill holds this cached chance; Publish sends it and Shown reads
            // it.
            g.Fill[k] = LevelOf(layers, now);
        }

        // Tarred targets burn more easily.
        private static bool Tared(Character c) => DamageNet.Has(c, SEMan.s_statusEffectTared);

        // The fill a gauge shows and rolls against: pruned, with tar's bonus read on ignite only.
        private static float Level(Character target, Gauges g, Kind kind)
        {
            Prune(g, (int)kind);
            float lvl = g.Fill[(int)kind];
            // Tar adds a flat amount only to the returned value, never to the stored fill, so the
            // published level leaves it out.
            if (kind == Kind.Ignite && Tared(target))
                lvl += Tunables.Of("ailment.flammability.tared");
            return Mathf.Min(1f, lvl);
        }

        // A layered gauge's current chance, as a pure read.
        public static float RollChance(Character c, Kind kind)
        {
            Gauges g;
            // Reads 0 for filling kinds, which keep no layers, and for any character never
            // layered.
            return c == null || !Layered(kind) || !table.TryGetValue(c, out g) ? 0f : Level(c, g, kind);
        }

        // Add a layer to a layered ailment that expires after its duration. Returns the gauge's
        // chance afterwards.
        private static float AddLayer(Character target, Kind kind, float dealt, float inc, float more)
        {
            Gauges g = table.GetValue(target, _ => new Gauges());
            int k = (int)kind;
            // Both kinds measure against ShockAilment.Threshold of the target; only the
            // per-threshold tunable differs between them.
            float per = Tunables.Of(kind == Kind.Ignite ? "ailment.flammability.per-threshold"
                : "ailment.conductivity.per-threshold");
            float layer = LayerOf(dealt, ShockAilment.Threshold(target), per, inc, more);
            // The target's side then scales the layer, just as Feed scales a filling gauge's fill.
            layer = AilmentOps.Incoming(target, kind, layer, dealt) * CreatureAilmentTraits.BuildUp(target, kind);
            // A wet target is easier to ignite. Folded as a multiplier on the new layer; Level below
            // takes the min(1) cap, so the ignite ceiling stays 100%.
            if (kind == Kind.Ignite && DamageNet.Has(target, SEMan.s_statusEffectWet))
                layer *= Tunables.Of("ailment.flammability.wet");
            // LastFeed holds the final layer with the wet bonus included.
            LastFeed[k] = layer;
            // A zero layer adds nothing, but the current level is still returned, so a hit too
            // weak to build can still roll on the existing layers. Each layer expires a tunable
            // duration after it lands, never less than 0.1 seconds.
            if (layer > 0f)
            {
                (g.Layers[k] ?? (g.Layers[k] = new List<Vector2>()))
                    .Add(new Vector2(layer, Time.time + Mathf.Max(0.1f,
                        Tunables.Of("ailment.layer.duration"))));
                if (!watched.Contains(target)) watched.Add(target);
            }
            // The returned chance is the capped sum of all live layers, including tar's bonus on
            // ignite.
            float lvl = Level(target, g, kind);
            Publish(target, g);
            DebugBus.Emit(DebugBus.Channel.Ailments, (target, kind, layer, lvl, dealt, inc),
                x => $"{Localization.instance.Localize(x.target.m_name)}: {Name(x.kind)} layer "
                    + $"+{x.layer * 100f:0.#}% → chance {x.lvl * 100f:0}% (damage {x.dealt:0.#}, "
                    + $"build-up +{x.inc * 100f:0}%)");
            return lvl;
        }

        // A single trigger roll: chance >= 1 always fires, chance <= 0 never, otherwise the stated chance.
        private static bool Roll(float chance) => chance > 0f && (chance >= 1f || UnityEngine.Random.value < chance);

        // The chance a poison or bleed hit resolves at: the rolled chance, then the target's
        // resistance and build-up traits.
        private static float HitChance(Character target, Kind kind, float baseChance, float flat,
            float inc, float more, float dealt)
        {
            // Poison and bleed keep no gauge: the chance is built fresh for each hit and then
            // scaled by the target's resistance and build-up traits.
            float fill = RolledChance(baseChance, flat, inc, more);
            fill = AilmentOps.Incoming(target, kind, fill, dealt) * CreatureAilmentTraits.BuildUp(target, kind);
            DebugBus.Emit(DebugBus.Channel.Ailments, (target, kind, fill, dealt),
                x => $"{Localization.instance.Localize(x.target.m_name)}: {Name(x.kind)} chance {x.fill * 100f:0.#}% (damage {x.dealt:0.#})");
            return fill;
        }

        /// <summary>
        /// Any value not matched earlier falls through to shock.
        /// </summary>
        public static string Name(Kind k) => k == Kind.Ignite ? "ignite" : k == Kind.Poison ? "poison"
            : k == Kind.Bleed ? "bleed" : k == Kind.Chill ? "chill" : "shock";

        // Share the levels and a timestamp with every player. Owner-only.
        // Resend only when a level moves by 2%, and at most ten times a second: ailment feeding
        // moves a gauge every hit.
        private static void Publish(Character c, Gauges g)
        {
            // Only the owner writes the ZDO; other peers read it in Shown.
            if (c?.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            // The array starts at zero on first use, so the first fill of at least 0.02 is sent at
            // once.
            float[] lvls = sent.GetValue(c, _ => new float[Kinds + 1]);
            // Throttled changes are dropped, not queued. A change inside the 0.1-second window
            // goes out only when a later Publish sees it, which Step supplies while the target is
            // watched; a bar that has just emptied goes out at once, since Step then unwatches it.
            bool emptied = false;
            for (int i = 0; i < Kinds; i++) if (lvls[i] > 0f && g.Fill[i] <= 0f) { emptied = true; break; }
            if (!emptied && Time.time - lvls[Kinds] < 0.1f) return;
            bool move = false;
            for (int i = 0; i < Kinds; i++)
                if (Mathf.Abs(lvls[i] - g.Fill[i]) >= 0.02f) { move = true; break; }
            if (!move) return;
            ZDO zdo = c.m_nview.GetZDO();
            for (int i = 0; i < Kinds; i++)
            {
                lvls[i] = g.Fill[i];
                // Values are clamped to 0..1 on the wire, so an overfilled gauge shows as 100%.
                zdo.Set(ZKey + i, Mathf.Clamp01(g.Fill[i]));
            }
            // The send is stamped with network time so other machines can age it; local Time.time
            // serves only the throttle.
            zdo.Set("pt_gauget", (float)ZNet.instance.GetTimeSeconds());
            lvls[Kinds] = Time.time;
        }

        // A target's shown ailment level, safe to call locally and remotely: the owner reads the live
        // gauge; any other holder reads the owner's broadcast and melts it locally between updates.
        public static float Shown(Character c, Kind k)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0f;
            // The owner answers from its live gauge, which melts it just as a normal read would.
            if (c.m_nview.IsOwner()) return Level(c, k);
            ZDO zdo = c.m_nview.GetZDO();
            float lvl = zdo.GetFloat(ZKey + (int)k, 0f);
            if (lvl <= 0f) return 0f;
            // Layered levels are not melted on other peers. They show unchanged until one layer
            // duration has passed since the last send, and then show 0.
            if (Layered(k))
                return (float)(ZNet.instance.GetTimeSeconds() - zdo.GetFloat("pt_gauget", 0f)) < Tunables.Of("ailment.layer.duration") ? lvl : 0f;
            // Filling levels replay Melt's arithmetic on the published value. Example: 0.9 sent 5
            // seconds ago gives quiet 2 and a shown level of 0.9 - 0.5 = 0.4.
            float quiet = (float)(ZNet.instance.GetTimeSeconds() - zdo.GetFloat("pt_gauget", 0f)) - HoldSeconds;
            return quiet > 0f ? Mathf.Max(0f, lvl - quiet * MeltPerSecond) : lvl;
        }

        // Deal a hit's elemental shares directly. These calls deliberately bypass the Add*Damage hooks.
        private static void Direct(Character target, float fire, float poison, float spirit)
        {
            if (target.IsDead()) return;
            // For a player target, a positive rate other than 1 scales each share by its inverse.
            // Example: a rate of 0.5 turns fire 10 into 20.
            if (target.IsPlayer() && Game.m_localDamgeTakenRate > 0f && !Mathf.Approximately(Game.m_localDamgeTakenRate, 1f))
            {
                float failsafe = 1f / Game.m_localDamgeTakenRate;
                fire *= failsafe; poison *= failsafe; spirit *= failsafe;
            }
            // A hit of damage only, naming the attacker.
            var d = new HitData(); d.m_damage.m_fire = fire; d.m_damage.m_poison = poison; d.m_damage.m_spirit = spirit;
            // The attacker is the current source, or the hit's own attacker when no source is set.
            d.m_point = target.GetCenterPoint(); d.SetAttacker(Ailments.Source != null ? Ailments.Source : Ailments.Hit?.GetAttacker());
            DamageNumbers.Note(d, target);
            // This fresh HitData is never Ailments.Hit, so the ApplyDamage postfixes below return
            // on it and it builds no bleed or whole-hit poison.
            target.ApplyDamage(d, showDamageText: true, triggerEffects: false);
        }

        // The Add*Damage methods as delegates, for handing an ailment's charge through with
        // Passing set. See Pass below.
        private static readonly Action<Character, float, short> fireVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(AccessTools.Method(typeof(Character), "AddFireDamage"));
        private static readonly Action<Character, float, short> poisonVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(AccessTools.Method(typeof(Character), "AddPoisonDamage"));
        /// <summary>
        /// Look names the oil element by comparing the passed delegate with these fields; any
        /// delegate not matched falls back to fire.
        /// </summary>
        private static readonly Action<Character, float, short> frostVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(AccessTools.Method(typeof(Character), "AddFrostDamage"));
        private static readonly Action<Character, float, short> shockVanilla =
            AccessTools.MethodDelegate<Action<Character, float, short>>(AccessTools.Method(typeof(Character), "AddLightningDamage"));

        // Put a filling gauge at 100% and hold it there, as if its ailment had just triggered.
        public static void Hold(Character c, Kind kind)
        {
            // Layered kinds have no hold, so they are ignored.
            if (c == null || Layered(kind)) return;
            Gauges g = table.GetValue(c, _ => new Gauges());
            int k = (int)kind;
            // Fed is set to now, so the full 3-second hold starts before any melting; Peak is left
            // as it was.
            g.Fill[k] = 1f; g.Stored[k] = 0f; g.Gain[k] = 0f; g.Held[k] = true; g.Fed[k] = Time.time;
            if (!watched.Contains(c)) watched.Add(c);
            Publish(c, g);
        }

        // Build an ailment from a source other than a hit, on the target's owner: a filling gauge
        // is fed, a layered one gets a layer and fires at the ground threshold. The ailment then
        // lands with the given power.
        public static void Channel(Character target, Kind kind, float fill, float power, float build, Player from)
        {
            // Channel runs only on the owner; Put is the entry point from other machines.
            if (target == null || target.IsDead() || fill <= 0f || target.m_nview == null
                || !target.m_nview.IsValid() || !target.m_nview.IsOwner()) return;
            Subject ailment = kind == Kind.Ignite ? Subject.Burning : kind == Kind.Poison ? Subject.Poisoning
                : kind == Kind.Bleed ? Subject.Bleeding : kind == Kind.Chill ? Subject.Chill : Subject.Shock;
            // A source for which Soulrotten.DealsAilment is false builds nothing at all.
            if (!Soulrotten.DealsAilment(from, ailment)) return;
            // Layered kinds make no random roll: they fire at the given power once the chance
            // after this layer reaches the ground threshold. Fill is passed as the dealt amount,
            // with More fixed at 1. Filling kinds pass power as Feed's reference, so their trigger
            // power is at least that.
            float charge;
            if (Layered(kind))
                charge = AddLayer(target, kind, fill, build, 1f) >= Tunables.Of("ailment.layer.ground-threshold")
                    ? Mathf.Max(0f, power) : 0f;
            else
                charge = Feed(target, kind, fill, build, Mathf.Max(0f, power), from);
            // Nothing fires while the gauge is still short, or when the target died while
            // building.
            if (charge <= 0f || target.IsDead()) return;
            // Each kind lands through its own route; chill goes through Pass, so the frost prefix
            // lets the game's method run.
            switch (kind)
            {
                case Kind.Ignite: DamagingAilments.Apply(Subject.Burning, target, from, charge, null, -1); return;
                case Kind.Poison: DamagingAilments.Apply(Subject.Poisoning, target, from, charge, null, -1); return;
                case Kind.Chill: Pass(frostVanilla, target, charge, -1); return;
                case Kind.Shock: ShockAilment.FromPower(target, from, charge, -1); return;
                case Kind.Bleed: Combat.OpenWound(target, charge, from); return;
            }
        }

        // Channel an ailment onto a target, here if we own it, otherwise through its owner.
        public static void Put(Character target, Kind kind, float damage, float build, Player from)
        {
            // Unlike Channel, Put accepts a target owned elsewhere and forwards the request.
            if (target == null || target.IsDead() || damage <= 0f || target.m_nview == null || !target.m_nview.IsValid()) return;
            if (target.m_nview.IsOwner())
            {
                PutHere(target, kind, damage, build, from);
                return;
            }
            // The source travels as a player ID, or 0 when there is none; the receiver looks it up
            // among the loaded players.
            target.m_nview.InvokeRPC(PutRpc, (int)kind, damage, build, from != null ? from.GetPlayerID() : 0L);
        }

        private static void PutHere(Character target, Kind kind, float damage, float build, Player from)
        {
            // A put uses its damage both as the fill and as the power.
            Channel(target, kind, damage, damage, build, from);
            Puts++;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class PutListen
        {
            private static void Postfix(Character __instance)
            {
                // Every character with a valid view registers the handler on Awake, so whichever
                // peer owns it can answer.
                ZNetView view = __instance != null ? __instance.m_nview : null;
                if (view == null || !view.IsValid()) return;
                view.Register<int, float, float, long>(PutRpc, (sender, kind, damage, build, pid) =>
                {
                    // A peer that is no longer the owner when the call arrives drops it.
                    if (!view.IsOwner()) return;
                    // Out-of-range kinds and non-finite amounts from the network are dropped
                    // before they reach a gauge.
                    if (kind < 0 || kind >= Kinds
                        || float.IsNaN(damage) || float.IsInfinity(damage)
                        || float.IsNaN(build) || float.IsInfinity(build)) return;
                    // An unknown or absent ID leaves from as null, and Feed then falls back to
                    // Ailments.Source.
                    Player from = null;
                    foreach (Player p in Player.GetAllPlayers())
                        if (p != null && p.GetPlayerID() == pid) { from = p; break; }
                    PutHere(__instance, (Kind)kind, damage, build, from);
                });
            }
        }

        // The part of a hit's damage that builds its ailment, after any rune ward.
        private static float Whole(Character target, Subject ailment, float dealt) =>
            RuneWard.Unwarded(Ailments.Hit, target, ailment, dealt);

        private static void TryIgnite(Character __instance, float whole, short variant, bool spiritSource = false)
        {
            // Ignite needs positive warded damage, a hit kind that can ignite, and no crit block.
            if (whole <= 0f || !HitKinds.CanIgnite(Ailments.Hit) || CritAilments.Blocked(Ailments.Hit)) return;
            // this player applies no burn, and none of the ignite's riders fire either
            if (!Soulrotten.DealsAilment(Ailments.Source, Subject.Burning)) return;
            // Ignite never goes through Feed, so Hooked is where ExtraBuild sources reach it.
            float build = Build(Subject.Burning), more = MoreBuild(Subject.Burning);
            build += Hooked(__instance, AilmentGauges.Kind.Ignite);
            // The chance is the layered gauge plus a flat term whose base is 0, so the flat term
            // is flat * (1 + build) * more. Example: gauge 0.4, flat 0.1, build 0.5 and more 1
            // give 0.4 + 0.15 = 0.55.
            float chance = AddLayer(__instance, AilmentGauges.Kind.Ignite, whole, build, more)
                + RolledChance(0f, FlatChance(Subject.Burning), build, more);
            // Recorded before the roll, so it shows the chance the hit rolled at whether or not it
            // fired.
            LastChance[(int)Kind.Ignite] = chance;
            // The burn's charge is the warded damage, not the gauge level.
            if (Roll(chance) && !__instance.IsDead()) Ignite(__instance, whole, variant, spiritSource);
        }

        private static void Ignite(Character c, float charge, short variant, bool spiritSource)
        {
            // Fire and spirit both build a burn, each one's charge starting it.
            DamagingAilments.Apply(Subject.Burning, c, Ailments.Source, charge, Ailments.Hit, variant, spiritSource);
            // The riders that follow are gem triggers, the ignite and damage-over-time events, and
            // eitr restored when the source has that bonus.
            Gems.GemRuntime.Afflicted(c, Ailments.Source, Gems.TriggerEvent.Ignite);
            EventNet.Mark(Ailments.Source, Trigger.Ignite, false);
            EventNet.Mark(Ailments.Source, Trigger.DotApplied, false);
            float restore = ElementalBonuses.Read(Ailments.Source, Stat.Restore, Subject.OfEitr);
            if (restore > 0f) DamageNet.GrantEitr(Ailments.Source, restore);
        }

        // One ailment's gauge, down by its share.
        public static void DrainShare(Character c, Kind kind, float share)
        {
            Gauges g;
            if (c == null || share <= 0f || !table.TryGetValue(c, out g)) return;
            int k = (int)kind;
            Melt(g, k);
            // share is a fraction: 0.25 keeps 75%, and 1 or more empties the gauge. Held is left
            // alone, so Step releases it once it sees zero.
            float after = UnityEngine.Mathf.Clamp01(1f - share);
            g.Fill[k] *= after; g.Stored[k] *= after; g.Gain[k] *= after;
            Publish(c, g);
        }

        // A filling ailment ending once its gauge has emptied.
        private static void Ended(Character c, int kind)
        {
            if (c == null) return;
            SEMan m = c.GetSEMan();
            // Only chill has a status to remove; the other filling kinds just log.
            if (kind == (int)Kind.Chill) m?.RemoveStatusEffect(SEMan.s_statusEffectFrost);
            DebugBus.Emit(DebugBus.Channel.Ailments, (c, kind), x => Localization.instance.Localize(x.c.m_name) + ": " + Name((Kind)x.kind) + " ended - gauge drained");
        }

        public static void PassFire(Character c, float amount) => Pass(fireVanilla, c, amount, -1);

        public static void PassShock(Character c, short variant) => Pass(shockVanilla, c, 1f, variant);

        public static void PassPoison(Character c, float amount) => Pass(poisonVanilla, c, amount, -1);

        // Put a status effect on with Passing set, so the hooks let it through.
        public static StatusEffect Carrier(Character c, int hash, short variant)
        {
            SEMan m = c?.GetSEMan();
            if (m == null) return null;
            // Passing is set only around AddStatusEffect, and finally resets it even if that call
            // throws.
            Passing = true;
            try { return m.AddStatusEffect(hash, false, 0, 0f, variant); }
            finally { Passing = false; }
        }

        private static void Pass(Action<Character, float, short> vanilla, Character c, float amount, short variant)
        {
            // With Passing set, Phantom and Ours are both false, so the matching prefix returns
            // true and the game's method runs. Look supplies the oil variant when none is given.
            Passing = true;
            try { vanilla(c, amount, Look(vanilla, variant)); }
            finally { Passing = false; }
        }

        // The build-up every ExtraBuild source adds for this target and kind.
        private static float Hooked(Character target, Kind kind)
        {
            float build = 0f;
            if (ExtraBuild.Count > 0)
            {
                foreach (Func<Character, Kind, Player, float> f in ExtraBuild) build += f(target, kind, Ailments.Source);
            }
            return build;
        }

        // End a chill at once: the gauge empties and the frost comes off.
        public static void Thaw(Character c)
        {
            if (c == null) return;
            // A share of 1 empties fill, Stored and Gain. Held is then cleared here, so Step will
            // not run Ended again for this thaw.
            DrainShare(c, Kind.Chill, 1f);
            Gauges g;
            if (table.TryGetValue(c, out g)) { g.Held[(int)Kind.Chill] = false; Publish(c, g); }
            c.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectFrost);
        }

        // How much of a gauge ailment's hold is left (0 if it isn't held). For Amplify Status.
        public static float LifeLeft(Character c, Kind k)
        {
            Gauges g;
            if (c == null || !table.TryGetValue(c, out g) || !g.Held[(int)k]) return 0f;
            int i = (int)k; Melt(g, i);
            // Hold time left plus the time the current fill takes to melt. Example: fed 1 second
            // ago at fill 0.6 gives 2 + 0.6 / 0.25 = 4.4 seconds.
            return Mathf.Max(0f, g.Fed[i] + HoldSeconds - Time.time) + g.Fill[i] / MeltPerSecond;
        }

        // Prolongs an ailment already ON the target. Returns the seconds actually extended; a non-held target gets nothing.
        public static float Prolong(Character c, Kind k, float seconds, float maxHold)
        {
            Gauges g;
            if (c == null || seconds <= 0f || !table.TryGetValue(c, out g)) return 0f;
            int i = (int)k;
            if (!g.Held[i]) return 0f;
            Melt(g, i);
            if (g.Fill[i] <= 0f) return 0f; // already wound down
            float remaining = Mathf.Max(0f, g.Fed[i] + HoldSeconds - Time.time);
            // The hold grows by seconds but stops at maxHold, and one already past maxHold stays
            // as it is. Example: 1 second left, +5, cap 4 gives a new hold of 4 and returns 3.
            float newHold = Mathf.Min(Mathf.Max(remaining, maxHold), remaining + seconds);
            if (newHold <= remaining + 0.001f) return 0f; // already at/over the cap
            // The hold ends at Fed + HoldSeconds, so shifting Fed this way ends it newHold seconds
            // from now.
            g.Fed[i] = Time.time + newHold - HoldSeconds;
            if (!watched.Contains(c)) watched.Add(c); // keep the hold running even if no ailment hit follows
            Live(c, g, i);
            return newHold - remaining;
        }

        // Keep a chill's frost status alive for as long as its gauge lasts.
        private static void Live(Character c, Gauges g, int k)
        {
            SEMan m = c.GetSEMan();
            if (m == null) return;
            StatusEffect live = k == (int)Kind.Chill ? m.GetStatusEffect(SEMan.s_statusEffectFrost) : null;
            if (live == null) return;
            float left = Mathf.Max(0f, g.Fed[k] + HoldSeconds - Time.time) + g.Fill[k] / MeltPerSecond;
            float mine = live.GetDuration();
            // This returns unless m_ttl less GetDuration falls more than 0.05 seconds short of
            // left; otherwise m_ttl becomes GetDuration plus left. Example: duration 2, ttl 5 and
            // left 4.4 give 3 < 4.35, so ttl becomes 6.4.
            if (live.m_ttl - mine >= left - 0.05f) return;
            live.m_ttl = mine + left;
            Ailments.Respread(live);
        }

        [HarmonyPatch(typeof(Character), "AddFireDamage")]
        private static class Fire
        {
            private static bool Prefix(Character __instance, float damage, short variant)
            {
                // A phantom fire hit skips the game's method, and its damage lands only through
                // Direct.
                if (Phantom(__instance, 0))
                {
                    if (damage > 0f) Direct(__instance, damage, 0f, 0f);
                    return false;
                }
                // Anything not ours, or a hit whose fire slot is already claimed, falls through to
                // the game's own AddFireDamage.
                if (!Ours(__instance) || !Ailments.Claim(0)) return true;
                // The warded share is taken from the full damage; the damage itself lands through
                // Direct, and returning false skips the game's method.
                float whole = Whole(__instance, Subject.Burning, damage);
                if (damage > 0f) Direct(__instance, damage, 0f, 0f);
                TryIgnite(__instance, whole, variant);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "AddSpiritDamage")]
        private static class Spirit
        {
            private static bool Prefix(Character __instance, float damage)
            {
                // A phantom spirit hit only lands its damage, with no ignite attempt.
                if (Phantom(__instance, 1))
                {
                    if (damage > 0f) Direct(__instance, 0f, 0f, damage);
                    return false;
                }
                // Spirit claims its own slot, separate from fire, so a hit carrying both can try
                // ignite twice.
                if (!Ours(__instance) || !Ailments.Claim(1)) return true;
                if (damage > 0f) Direct(__instance, 0f, 0f, damage);
                // spirit ignites only for a source that has the skill for it
                if (Ailments.Source != null && ElementalBonuses.Read(Ailments.Source, Stat.IgnitesWith, Subject.Spirit) > 0f)
                    TryIgnite(__instance, Whole(__instance, Subject.Burning, damage), -1, true);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "AddPoisonDamage")]
        private static class Poison
        {
            private static bool Prefix(Character __instance, float damage, short variant)
            {
                if (Phantom(__instance, 2))
                {
                    if (damage > 0f) Direct(__instance, 0f, damage, 0f);
                    return false;
                }
                if (!Ours(__instance) || !Ailments.Claim(2)) return true;
                // The build base adds the share of the pre-hit total that HitVerdicts marks as
                // all-poison, which is how WholePoison's zero-damage call builds anything.
                float whole = Whole(__instance, Subject.Poisoning,
                    damage + Ailments.BeforeTotal * HitVerdicts.PoisonAllOf(Ailments.Hit));
                if (damage > 0f) Direct(__instance, 0f, damage, 0f);
                // The damage has already landed; these checks skip only the ailment.
                if (whole <= 0f || !HitKinds.CanPoison(Ailments.Hit) || CritAilments.Blocked(Ailments.Hit)) return false;
                if (!Soulrotten.DealsAilment(Ailments.Source, Subject.Poisoning)) return false;
                HitData hit = Ailments.Hit;
                Parts(Kind.Poison, hit, out float flat, out float build, out float more);
                Player from = Ailments.Source;
                // ExtraBuild is folded in by hand here, as Hooked does for the other kinds.
                foreach (Func<Character, Kind, Player, float> f in ExtraBuild) build += f(__instance, Kind.Poison, from);
                float chance = HitChance(__instance, Kind.Poison, Tunables.Of("ailment.poison.base-chance"), flat, build, more, whole);
                // ExtraChance adds straight onto the finished chance, after the target's
                // resistance, and never lowers it.
                foreach (Func<Character, Kind, Player, float> f in ExtraChance) chance += Mathf.Max(0f, f(__instance, Kind.Poison, from));
                LastChance[(int)Kind.Poison] = chance;
                // Example: a chance of 1.4 with a roll of 0.3 gives 2 stacks.
                int stacks = Stacks(chance, UnityEngine.Random.value);
                // stacks the source may still add before reaching its poison limit
                int room = from == null ? stacks
                    : DamagingAilments.PoisonLimit(from) - DamagingAilments.Count(__instance, Subject.Poisoning, from.GetPlayerID());
                bool applied = false;
                // Every stack carries the whole warded damage, and the loop stops early if the
                // target dies.
                for (int i = 0; i < stacks && !__instance.IsDead(); i++)
                    applied |= DamagingAilments.Apply(Subject.Poisoning, __instance, from, whole, hit, variant);
                // Example: a limit of 5 with 4 stacks present and 3 rolled leaves room 1, so 2 is
                // offered as overflow.
                if (stacks > room && room >= 0)
                    foreach (Action<Character, Kind, Player, float> o in Overflow) o(__instance, Kind.Poison, from, stacks - room);
                if (applied)
                {
                    EventNet.Mark(Ailments.Source, Trigger.Poison, false);
                    EventNet.Mark(Ailments.Source, Trigger.DotApplied, false);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "AddFrostDamage")]
        private static class Frost
        {
            private static bool Prefix(Character __instance, float damage, short variant)
            {
                // Frost and lightning phantoms skip the game's method without dealing any damage
                // here.
                if (Phantom(__instance, 3)) return false;
                if (!Ours(__instance) || !Ailments.Claim(3)) return true;
                // An indirect or blocked hit drops the frost call entirely: no damage and no
                // chill.
                if (NoAilments) return false;
                // Damage is divided by ShockAilment.RaisedBy before warding. The returned power is
                // Feed's larger of peak and reference, or 0 until the gauge fills.
                float power = Feed(__instance, Kind.Chill,
                    Whole(__instance, Subject.Chill, damage / ShockAilment.RaisedBy(Ailments.Hit)), Build(Subject.Chill));
                if (power > 0f && !__instance.IsDead())
                {
                    // Once the gauge is full, the frost status goes on through Pass with that
                    // power as its amount.
                    Pass(frostVanilla, __instance, power, variant);
                    Crystals.Grow(Ailments.Source, __instance, Stat.CrystalOnFreeze);
                    Gems.GemRuntime.Afflicted(__instance, Ailments.Source, Gems.TriggerEvent.Freeze);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "AddLightningDamage")]
        private static class Shock
        {
            private static bool Prefix(Character __instance, float damage, short variant)
            {
                if (Phantom(__instance, 4)) return false;
                if (!Ours(__instance) || !Ailments.Claim(4)) return true;
                // A grounded target takes no shock build and no lightning from this call.
                if (NoAilments || EnchantZero.Grounded(__instance)) return false;
                // Damage is divided by RaisedBy before warding, as for frost.
                float whole = Whole(__instance, Subject.Shock, damage / ShockAilment.RaisedBy(Ailments.Hit));
                if (whole <= 0f) return false;
                float build = Build(Subject.Shock), more = MoreBuild(Subject.Shock);
                build += Hooked(__instance, Kind.Shock);
                // The chance is the layered gauge plus a flat term, exactly as for ignite.
                float chance = AddLayer(__instance, Kind.Shock, whole, build, more)
                    + RolledChance(0f, FlatChance(Subject.Shock), build, more);
                LastChance[(int)Kind.Shock] = chance;
                if (!Roll(chance) || __instance.IsDead()) return false;
                ShockAilment.FromHit(__instance, Ailments.Source, whole, Ailments.Hit, variant);
                Gems.GemRuntime.Afflicted(__instance, Ailments.Source, Gems.TriggerEvent.Shock);
                // backlash: a share of the local player's own shock comes back at them
                Player self = Player.m_localPlayer;
                StatSet stats = Progress.Current?.Stats;
                if (self != null && stats != null && Ailments.Source == self && __instance != self)
                {
                    // Backlash is clamped to 0..1. The self layer reuses the hit's build and More
                    // and rolls against the player's own shock gauge, only when the target is
                    // someone else.
                    float backlash = Mathf.Clamp01(stats.Get(Stat.Backlash, Subjects.Of(new[] { Subject.Shock }).Slotted()));
                    if (backlash > 0f && Roll(AddLayer(self, Kind.Shock, whole * backlash, build, more)))
                        ShockAilment.FromHit(self, self, whole * backlash, Ailments.Hit, variant);
                }
                return false;
            }
        }

        // A hit of ours that carries no poison but converts part of itself to poison: hand the
        // poison route a zero-damage call so it builds from that share.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class WholePoison
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, HitData hit)
            {
                // This only acts on our current hit when that hit carries no poison of its own.
                if (!Ours(__instance) || hit == null || hit != Ailments.Hit || hit.m_damage.m_poison > 0f) return;
                if (Combat.BleedTick || Combat.Echo.Is(hit) || NoAilments || HitVerdicts.PoisonAllOf(hit) <= 0f || __instance.IsDead()) return;
                PoisonWhole++;
                // Calls the game's AddPoisonDamage without Passing, so the Poison prefix above
                // takes it as our hit with zero damage and builds only from the PoisonAllOf share.
                poisonVanilla(__instance, 0f, -1);
            }
        }

        // Bleeding from a hit's physical damage, plus any pierce share the source converts.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Physical
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                if (!Ours(__instance) || hit == null || hit != Ailments.Hit) return;
                if (Combat.BleedTick || Combat.Thorns.IsPoison(hit) || Combat.Echo.Is(hit) || NoAilments) return;
                if (!Soulrotten.DealsAilment(Ailments.Source, Subject.Bleeding)) return;
                HitData.DamageTypes dmg = hit.m_damage;
                // share is the larger of two values: the fixed pierce share, when the source has
                // the pierce-to-bleed stat, and the source's own SourceShare stat.
                float share = Mathf.Max(
                    ElementalBonuses.Read(Ailments.Source, Stat.AilmentSource, Subject.Piercing, Subject.Bleeding) > 0f
                        ? Tunables.Of("ailment.bleeding.pierce-share") : 0f,
                    Mathf.Max(0f, ElementalBonuses.Read(Ailments.Source, Stat.SourceShare, Subject.Piercing, Subject.Bleeding)));
                // Example: a share of 0.5 on 40 pierce adds 20 to the bleed base.
                float extra = share > 0f ? Mathf.Max(0f, dmg.m_pierce) * share : 0f;
                extra += Ailments.BeforeTotal * HitVerdicts.BleedAllOf(hit);
                // The amount is divided by RaisedBy before warding, as for frost and shock.
                float whole = Whole(__instance, Subject.Bleeding,
                    (AilmentDamage.Component(dmg, Subject.Bleeding) + extra) / ShockAilment.RaisedBy(hit));
                // The spent fraction of the hit is removed, so a fully spent hit builds no bleed.
                whole *= 1f - HitVerdicts.SpentOf(hit);
                if (whole <= 0f) return;
                Parts(Kind.Bleed, hit, out float flat, out float build, out float more);
                build += Hooked(__instance, Kind.Bleed);
                // Bleed has no stacks: one roll, and a success opens a single wound carrying the
                // whole amount.
                float chance = HitChance(__instance, Kind.Bleed, Tunables.Of("ailment.bleeding.base-chance"), flat, build, more, whole);
                LastChance[(int)Kind.Bleed] = chance;
                if (Roll(chance) && !__instance.IsDead()) Combat.OpenWound(__instance, whole, Ailments.Source);
            }
        }
    }
}
