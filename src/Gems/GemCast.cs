/*
 * Turns a gem node into what a hit needs: a weapon profile, where a spell borrows the weapon it
 * was cast through (remembered per node by CastWith, or read from SkillLens while that is on); a
 * subject scope built from the gem's tags; and a repertoire of its own rows, cached per node
 * against the character's stat set and its version. Build and Copy set the WeaponAffixes
 * overrides, the HitContext tags and GemScope around the game's hit building, and restore them in
 * finally blocks. Build then folds the gem's own increased and typed more damage into the finished
 * hit. Live builds tooltip figures from the same helpers, and Periodic scales damage over time
 * through the wearer's and the gem's bonuses.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Everything a gem means when it hits: its body, its scope, its repertoire, its reach and the hits it builds.
    public static class GemCast
    {
        /// <summary>
        /// Counts only hits Build finished outside a dry run.
        /// </summary>
        public static int Built;
        /// <summary>
        /// Total damage of the last hit Build finished outside a dry run; each such hit overwrites
        /// it.
        /// </summary>
        public static float LastDamage;
        /// <summary>
        /// Null when there is no current progress, so readers below fall back to zero, one or an
        /// empty set.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        public static bool Spell(GemDef d) => d != null && (d.Tags & Tag.Spell) != 0;

        // A body with no weapon behind it: a spell, or melee for everything else.
        public static WeaponProfile Profile(GemDef d) => new WeaponProfile(WeaponKind.None, WeaponGroup.None, Spell(d) ? CombatCategory.Spell : CombatCategory.Melee);

        // A spell inherits the weapon it is cast through, so the weapon's affixes answer to the cast.
        public static WeaponProfile Profile(Node e)
        {
            // Starts from the bare body; the branches below only swap in weapon fields, and only
            // for spells.
            var p = Profile(e?.Def);
            // A weapon shown through SkillLens takes priority over the one CastWith remembered for
            // this node.
            if (e != null && Spell(e.Def) && SkillLens.On)
                return Inherit(p, Lends(SkillLens.Weapon, Player.m_localPlayer));
            if (e != null && Spell(e.Def) && lent.TryGetValue(e, out var l))
                return Inherit(p, l.Item);
            return p;
        }
        public static WeaponProfile Inherit(WeaponProfile spell, ItemDrop.ItemData weapon)
        {
            // With no shared weapon data, including a null from Lends, the spell keeps its bare
            // body and has no crit source.
            if (weapon?.m_shared == null)
            {
                spell.CritFrom = null;
                return spell;
            }
            // Only the kind, groups, custom, pair and crit source are copied, so the combat
            // category the bare body set is kept.
            var h = WeaponAffixes.For(weapon, false, false);
            spell.Kind = h.Kind;
            spell.Groups = h.Groups;
            spell.Custom = h.Custom;
            spell.InPair = h.InPair;
            spell.CritFrom = weapon;
            return spell;
        }

        // A spell inherits the weapon it is cast through; an attack keeps the bare body.
        public static WeaponProfile Profile(GemDef d, ItemDrop.ItemData weapon, Player me) => Spell(d) ? Inherit(Profile(d), Lends(weapon, me)) : Profile(d);

        /// <summary>
        /// Replaces any earlier record for this node. A null from Lends is stored as well, so later
        /// profiles of the node go weaponless.
        /// </summary>
        public static void CastWith(Node e, ItemDrop.ItemData weapon, Player me)
        {
            if (e == null) return;
            lent.GetValue(e, _ => new Lent()).Item = Lends(weapon, me);
        }
        /// <summary>
        /// Keyed weakly, so a record goes away along with its node.
        /// </summary>
        readonly static ConditionalWeakTable<Node, Lent> lent = new ConditionalWeakTable<Node, Lent>();
        sealed class Lent { public ItemDrop.ItemData Item; }

        // The weapon a cast inherits: none for a tamed-only item or for bare hands.
        public static ItemDrop.ItemData Lends(ItemDrop.ItemData w, Player me)
        {
            var s = w?.m_shared;
            // A missing item or one with no shared data lends nothing, just like a tamed-only
            // item.
            if (s == null || s.m_tamedOnly) return null;
            // Bare hands are a fist carrying no body; lending it would hand the cast one.
            if (me != null && me.m_unarmedWeapon != null && w == me.m_unarmedWeapon.m_itemData) return null;
            return w;
        }
        /// <summary>
        /// Needs both the Lightning and the Link tag; either one alone gives false.
        /// </summary>
        public static bool ChainLightningGem(GemDef d) => d != null && (d.Tags & (Tag.Lightning | Tag.Link)) == (Tag.Lightning | Tag.Link);

        public static HitTag Tags(bool area) => HitTag.SpellGem | (area ? HitTag.Area : 0);
        // Ethereal Blades is always a projectile spell, so it has to be named.
        internal static bool EtherealBlades(GemDef d) => d?.Id == "spell-blade-vortex";
        public static HitTag Tags(Node e, bool area)
        {
            // The spell and area bits from Tags(area), plus BladeVortex for that one gem id,
            // Triggered when the node's input is a trigger, and Raven from the gem's tags.
            return Tags(area) | (EtherealBlades(e?.Def) ? HitTag.Ethereal : 0) | (Triggered(e) ? HitTag.Triggered : 0) | (e?.Def != null && (e.Def.Tags & Tag.Raven) != 0 ? HitTag.Raven : 0);
        }

        /// <summary>
        /// A node counts as triggered only when its input's def has the Trigger role.
        /// </summary>
        public static bool Triggered(Node e) => e != null && e.Input != null && e.Input.Def.Role == Role.Trigger;
        public static Subjects Scope(Node e)
        {
            // The def scope is built on the bare body, so a borrowed weapon never widens it.
            var c = Scope(e?.Def);
            if (Triggered(e)) c.Add(Subject.TriggeredSkill);
            return c;
        }
        public static Subjects Scope(GemDef d)
        {
            // Starts from the fighting scope of the bare body; a null def stops here with only
            // that.
            var c = Subjects.Fighting(Profile(d));
            if (d == null) return c;
            if (Spell(d)) c.Add(Subject.Cast);
            SkillReach.AddChips(ref c, d);
            if ((d.Tags & Tag.Minion) != 0) c.Add(Subject.Minion);
            if ((d.Tags & Tag.Raven) != 0) c.Add(Subject.Raven);
            if ((d.Tags & Tag.Curse) != 0) c.Add(Subject.Curse);
            if ((d.Tags & Tag.Aura) != 0) c.Add(Subject.Aura);
            if ((d.Tags & Tag.Periodic) != 0) c.Add(Subject.Periodic);
            if (ChainLightningGem(d)) c.Add(Subject.ChainLightning);
            return c;
        }

        // A gem's own repertoire: its links' rows, their summed fields as increased rows, its projected aura rows
        // negated and, for a spell, its own mods.
        public static List<Mod> OwnRows(Node e)
        {
            var own = new List<Mod>();
            if (e == null) return own;
            var m = e.Mods;
            // For a chain lightning gem, chain-count rows that name no subjects are pinned to the
            // ChainLightning subject; rows that already name subjects keep them.
            bool chainToo = ChainLightningGem(e.Def);
            foreach (var x in m.Rows)
            {
                var row = x;
                if (chainToo && row.Overs == null && ChainCount(row.Key))
                    row.Overs = new[] { Subject.ChainLightning };
                own.Add(row);
            }
            // The links' summed fields become increased rows, and only non-zero ones are added.
            if (m.AreaInc != 0) own.Add(new Mod(Stat.AreaPct, m.AreaInc) { Form = Form.Inc });
            // A curse never gets the duration row here.
            if (m.DurationInc != 0 && e.Def.IsCurse != true) own.Add(new Mod(Stat.EffectDurationPct, m.DurationInc) { Form = Form.Inc });
            if (m.KnockbackInc != 0) own.Add(new Mod(Stat.KnockbackPct, m.KnockbackInc) { Form = Form.Inc });
            if (m.MinionLifeInc != 0) own.Add(new Mod(Stat.MaxHealthPct, m.MinionLifeInc) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
            // Aura rows this gem projects are added negated, so Negate inverts each one.
            foreach (var x in GemAuras.OwnProjected(e)) own.Add(Negate(x));
            // A spell def's own mods go last, after the links' rows.
            if ((e.Def as GemDef)?.IsSpell == true) own.AddRange(((GemDef)e.Def).Own);
            return own;
        }
        static bool ChainCount(Stat st) => st == Stat.ProjectileChainChance || st == Stat.ProjectileChain || st == Stat.Limit;
        /// <summary>
        /// Increased and flat values just flip sign. A More of 0.5 becomes 1/1.5 − 1 ≈ −0.333, so
        /// applying both gives a factor of exactly 1.
        /// </summary>
        public static Mod Negate(Mod m)
        {
            var r = m;
            if (m.Form == Form.More)
            {
                if (1 + m.Value > 0.0001f) r.Value = 1f / (1 + m.Value) - 1f;
                // A 100% less has no inverse, so it is left out.
                else r.Value = 0f;
            }
            else r.Value = -m.Value;
            return r;
        }
        // This gem's repertoire, remembered until the character's stat set or its version changes.
        readonly static ConditionalWeakTable<Node, Cache> cache = new ConditionalWeakTable<Node, Cache>();
        sealed class Cache { public StatSet From; public int Version = -1; public StatSet Own, With; }
        /// <summary>
        /// Rebuilds only when no set has been built yet, the character's stat set is another
        /// instance, or its version moved. With no stat set the version is taken as −1.
        /// </summary>
        static Cache Of(Node e)
        {
            var bag = S;
            var c = cache.GetValue(e, _ => new Cache());
            if (c.Own != null && ReferenceEquals(c.From, bag) && c.Version == (bag?.Version ?? -1)) return c;
            var rows = OwnRows(e);
            c.Own = new StatSet();
            c.Own.AddAll(rows);
            // With merges the gem's rows into the character's set; with no character set, the
            // gem's own set stands in.
            c.With = bag != null ? bag.With(rows) : c.Own;
            c.From = bag;
            c.Version = bag?.Version ?? -1;
            return c;
        }
        public static StatSet Own(Node e) => e != null ? Of(e).Own : new StatSet();
        /// <summary>
        /// For a null node this is the character's set, which may itself be null.
        /// </summary>
        public static StatSet With(Node e) => e != null ? Of(e).With : S;

        /// <summary>
        /// Scales the base radius by the factor SkillReach.Area gives for the node.
        /// </summary>
        public static float Radius(Node e, float baseRadius)
        {
            return baseRadius * SkillReach.Area(e);
        }
        /// <summary>
        /// Own rounds to the nearest integer, and the flat Limit from the gem's merged set is
        /// floored after adding 0.0001 against float error: own 2.4 and flat 1.9999 give 2 + 2 = 4.
        /// The result is never below 1.
        /// </summary>
        public static int Limit(Node e, float own) => Mathf.Max(1, Mathf.RoundToInt(own) + Mathf.FloorToInt((With(e)?.Flat(Stat.Limit, GemLevels.LimitScope(e?.Def, Scope(e))) ?? 0f) + 0.0001f));
        /// <summary>
        /// Same as above but from the character's set alone, without any node's rows.
        /// </summary>
        public static int Limit(GemDef d, float own) => Mathf.Max(1, Mathf.RoundToInt(own) + Mathf.FloorToInt((S?.Flat(Stat.Limit, GemLevels.LimitScope(d, Scope(d))) ?? 0f) + 0.0001f));
        public static float Duration(Node e, float seconds, Subjects chips) => SkillReach.Duration(e, seconds, chips);
        public static int Projectiles(Node e) => SkillReach.Projectiles(e, true);
        public static int Pierces(Node e) => SkillReach.Pierces(e, true);
        public static int Chains(Node e) => SkillReach.Chains(e, true);
        public static int Ricochets(Node e) => SkillReach.Ricochets(e, true);
        public static int Pieces(Node e) => SkillReach.Pieces(e);
        public static float ShotSpeed(Node e) => SkillReach.Speed(e);

        // What a chain lightning strike actually reaches, read from the gem's repertoire.
        // Roll=true turns a fractional row into the chance of one more.
        public static int ChainTargets(Node e, int own, bool roll) => ChainLightning.Targets(With(e), own, roll);

        /// <summary>
        /// A negative chain chance counts as zero. With roll set, Overflow turns a fractional share
        /// into a chance of one more; otherwise Discrete.Count gives the count.
        /// </summary>
        public static int LinkChains(Node e, bool roll)
        {
            var m = With(e);
            var share = Mathf.Max(0f, m?.Get(Stat.ProjectileChainChance, Scope(e)) ?? 0f);
            return roll ? ProjectileMods.Overflow(share) : Discrete.Count(share);
        }

        /// <summary>
        /// Knockback is scoped on the bare body, not on any borrowed weapon.
        /// </summary>
        static Subjects KnockScope(GemDef d, bool projectile, bool area) => HitContext.Of(Profile(d), HitContext.SourceOf(Profile(d), Tags(area)), false, projectile, false, Tags(area));

        public static HitData Build(Node e, Player me, Character victim, HitData.DamageTypes damage,
            Vector3 point, Vector3 dir, float push, bool projectile, bool area) => Build(e, me, victim, damage, point, dir, push, projectile, area, false);
        public static HitData Build(Node e, Player me, Character victim, HitData.DamageTypes damage,
            Vector3 point, Vector3 dir, float push, bool projectile, bool area, bool dry)
        {
            // The node must not be null, because its def is read at once.
            var def = e.Def;
            var tags = Tags(e, area);
            // That gem id always builds as a projectile, whatever the caller passed.
            if (EtherealBlades(def)) projectile = true;
            // A near-zero direction falls back to up. Only projectile hits can be dodged or
            // blocked.
            var hit = new HitData { m_damage = damage, m_point = point, m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up, m_hitType = HitData.HitType.PlayerHit, m_ranged = projectile, m_skill = Skills.SkillType.None, m_skillRaiseAmount = 0, m_dodgeable = projectile, m_blockable = projectile };
            var own = Own(e);
            // The body the cast is cast on: a spell inherits the weapon it was cast through.
            var body = Profile(e);
            var frame = HitContext.Of(body, HitContext.SourceOf(body, tags), false, projectile, false, tags);
            // frame stays untyped for JoinIncreases and TypedMore, which add each damage type
            // themselves; kinds gains the types this hit carries.
            var kinds = frame;
            // The damage types the hit carries join the scope its untyped More answers to.
            for (int i = 0; i < 8; i++)
                if (DamageModel.Get(ref hit.m_damage, DamageModel.All[i]) > 0f)
                    HitContext.AddType(ref kinds, DamageModel.All[i]);
            // The gem's own untyped More scales every type evenly, before the game's building adds
            // its own layers.
            var dmgScale = own.MulOf(Stat.DamagePct, Untyped(kinds));
            if (!Mathf.Approximately(dmgScale, 1f)) hit.m_damage.Modify(dmgScale);
            if (push > 0)
            {
                var knock = KnockScope(def, projectile, area);
                // Zero or negative push leaves the push force at its default.
                hit.m_pushForce = push * Effects.LayerOn(S?.Get(Stat.KnockbackPct, knock) ?? 0f, own.Get(Stat.KnockbackPct, knock));
            }
            hit.SetAttacker(me);
            // The weapon affixes answer to the cast's body for as long as the hit is built.
            var saveP = WeaponAffixes.ProfileOverride;
            var saveW = WeaponAffixes.Override;
            WeaponAffixes.ProfileOverride = body;
            WeaponAffixes.Override = null;
            // Outer hit tags are cleared while the hit builds; the dry branch pushes this gem's
            // tags itself.
            var tag = HitContext.Replace(HitTag.None);
            var gSave = GemScope.Enter(e);
            try
            {
                // A dry build runs only the blow builder with no victim and pushes the tags just
                // for that call.
                if (dry)
                {
                    var pushed = HitContext.Push(tags);
                    try { Effects.BuildBlow(me, Skills.SkillType.None, ref hit, S, true); }
                    finally { HitContext.Pop(pushed); }
                }
                else HitBuilder.Outgoing(me, victim, hit, null, tags);
            }
            finally { GemScope.Leave(gSave); HitContext.Pop(tag); WeaponAffixes.ProfileOverride = saveP; WeaponAffixes.Override = saveW; }

            // The increases are joined after building, because they need the layers CriticalHits
            // recorded during it.
            JoinIncreases(hit, own, frame);
            TypedMore(ref hit.m_damage, own, frame);
            // A dry build skips the counters and the spell mark.
            if (dry) return hit;
            Built++;
            LastDamage = hit.m_damage.GetTotalDamage();
            if (Spell(def)) DamageNet.MarkSpell(hit);
            return hit;
        }
        // A copy of a hit for the gem, with its attacker, and its critical roll taken under the gem's body and tags.
        public static HitData Copy(Node e, Player me, HitData.DamageTypes damage, Vector3 point, Vector3 dir, bool projectile)
        {
            // A copy is never tagged as an area hit.
            var tags = Tags(e, false);
            var h = new HitData { m_damage = damage, m_point = point, m_dir = dir, m_hitType = HitData.HitType.PlayerHit, m_ranged = projectile, m_skill = Skills.SkillType.None, m_skillRaiseAmount = 0, m_dodgeable = projectile, m_blockable = projectile };
            h.SetAttacker(me);
            var saveP = WeaponAffixes.ProfileOverride;
            var saveW = WeaponAffixes.Override;
            WeaponAffixes.ProfileOverride = Profile(e);
            WeaponAffixes.Override = null;
            var tag = HitContext.Replace(tags);
            var gSave = GemScope.Enter(e);
            // The critical roll is taken under the gem's body, tags and scope; the globals are
            // restored right after.
            try { CriticalHits.Remember(h, 1f, false); }
            finally { GemScope.Leave(gSave); HitContext.Pop(tag); WeaponAffixes.ProfileOverride = saveP; WeaponAffixes.Override = saveW; }
            if (Spell(e?.Def)) DamageNet.MarkSpell(h);
            return h;
        }

        // The gem's own increased damage, per damage type, joined into the layers the hit was built with.
        static void JoinIncreases(HitData hit, StatSet own, Subjects ctx)
        {
            // Does nothing without own damage rows or without layers recorded for this hit.
            if (own == null || !own.Mentions(Stat.DamagePct) || !CriticalHits.Layers(hit, out var layers))
                return;
            var scaled = (float[])layers.Clone();
            var damage = hit.m_damage;
            bool changed = false;
            for (int i = 0; i < 8; i++)
            {
                var t = DamageModel.All[i];
                float before = DamageModel.Get(ref damage, t);
                if (before <= 0f) continue;
                // Each type is read in its own scope: the untyped frame plus that one type.
                var tagctx = ctx;
                HitContext.AddType(ref tagctx, t);
                var inc = own.Total(Stat.DamagePct, tagctx) + own.Alt(Stat.DamagePct, Form.Inc, tagctx);
                if (inc == 0f) continue;
                // The type's damage is rescaled from its recorded layer to that layer plus the
                // gem's increase.
                DamageModel.Set(ref damage, t, before * Effects.LayerOn(layers[i], inc));
                // The new layers are stored, so later reads of the hit see the joined increase.
                scaled[i] = layers[i] + inc;
                changed = true;
            }
            if (!changed)
                return;
            hit.m_damage = damage;
            CriticalHits.NoteLayers(hit, scaled);
        }
        // A scope without its damage type words.
        public static Subjects Untyped(Subjects c) => c.Where(o => o == null || !Array.Exists(o, x => SubjectGroups.Of(x) == SubjectGroup.DamageType));
        // The typed More, folded per damage type the hit carries.
        public static void TypedMore(ref HitData.DamageTypes d, StatSet set, Subjects bare)
        {
            if (set == null || !set.Mentions(Stat.DamagePct)) return;
            for (int i = 0; i < 8; i++)
            {
                var t = DamageModel.All[i];
                float before = DamageModel.Get(ref d, t);
                if (before <= 0f) continue;
                var tagctx = bare;
                HitContext.AddType(ref tagctx, t);
                // Typed subjects are excluded again before the More is read, and a negative
                // product clamps the damage to zero.
                var mul = set.MulOf(Stat.DamagePct, HitContext.ExceptTyped(tagctx, true));
                if (!Mathf.Approximately(mul, 1f)) DamageModel.Set(ref d, t, before * Mathf.Max(0f, mul));
            }
        }

        // The one place a tooltip turns a gem's own mods into "in your hands" figures. Empty for gems that are neither effects nor auras.
        public static string Live(Node e)
        {
            // Whole values print with no decimals, others with one: 3.0 prints "3" and 2.4 prints
            // "2.4".
            string N(float v) => v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.#", CultureInfo.InvariantCulture);
            string Gold(string x) => "<color=#e8c06a>" + x + "</color>";
            string Count(int sure, float chance, string fmt)
            {
                var s = string.Format(fmt, Gold("" + sure));
                // Only the fraction is shown as a chance: 2.3 gives "(+30% chance of one more)". A
                // fraction up to 0.005 is left out.
                var f = chance - Mathf.Floor(chance);
                return f <= 0.005f ? s : s + " " + string.Format(L.Id("gem.live.more", "(+{0} chance of one more)"), Gold(Mathf.RoundToInt(f * 100) + "%"));
            }

            // A null node also returns an empty string.
            if (e == null || (e.Def.Role != Role.Effect && e.Def.Role != Role.Aura)) return "";
            var def = e.Def;
            bool has(string p) { foreach (var kv in def.Params) if (kv.Key == p) return true; return false; }
            var m = With(e);
            var parts = new List<string>();
            // An aura's radius comes from GemAuras; any other gem scales its radius param.
            if (has("radius")) parts.Add(string.Format(L.Id("gem.live.radius", "radius {0} m"), Gold(N(def.IsAura ? GemAuras.Radius(e) : Radius(e, def.P("radius"))))));
            if (SkillReach.Shoots(def) && def.Role == Role.Effect)
            {
                // The base count is at least 1 whatever the param says.
                int proj = Mathf.Max(1, Mathf.RoundToInt(def.P("count")));
                parts.Add(Count(proj + SkillReach.Projectiles(e, false), SkillReach.Chance(e, Stat.AdditionalProjectileChance), L.Id("gem.live.projectiles", "{0} projectiles")));
                int pierce = SkillReach.Pierces(e, false);
                float chance = SkillReach.Chance(e, Stat.ProjectilePierceChance);
                if (chance > 0 || pierce > 0)
                    parts.Add(Count(pierce, Mathf.Max(0f, chance), L.Id("gem.live.pierce", "pierces {0}")));
            }
            if (ChainLightningGem(def)) parts.Add(string.Format(L.Id("gem.live.chain", "strikes up to {0} enemies"), Gold(ChainTargets(e, Mathf.RoundToInt(def.P("targets")), false).ToString())));
            // Curses are left out here because they get their own line below; the retort effect
            // shows no duration.
            if (has("duration") && def.IsCurse != true && def.Id != "effect-retort")
                parts.Add(string.Format(L.Id("gem.live.duration", "lasts {0} s"), Gold(N(Duration(e, def.P("duration"), Scope(def))))));
            if (def.IsCurse == true)
            {
                var bag = S;
                // The curse value is shown as an absolute percentage, whatever its sign.
                parts.Add(string.Format(L.Id("gem.live.curse", "curse {0} for {1} s"), Gold(N(Mathf.Abs(Curses.Value(def, e.Rank, e.Mods, bag, false, Own(e))) * 100) + "%"), Gold(N(Curses.Seconds(def, e.Mods, bag, Own(e))))));
            }

            // Critical chance with the weapon in hand, read under the cast's own tags.
            if ((def.Tags & Tag.Hit) != 0 || (def.Role == Role.Effect && (def.Tags & Tag.Damage) != 0) || ChainLightningGem(def))
            {
                bool area = (def.Tags & Tag.Area) != 0;
                bool proj = (def.Tags & Tag.Projectile) != 0;
                var liveTags = Tags(area);
                var liveCtx = HitContext.Replace(liveTags);
                try
                {
                    // The weapon in hand now is used, not the one CastWith remembered.
                    var liveWeapon = Profile(def, ((Humanoid)Player.m_localPlayer)?.GetCurrentWeapon(), Player.m_localPlayer);
                    var liveScope = HitContext.Of(liveWeapon, HitContext.SourceOf(liveWeapon, liveTags), false, proj, false, liveTags);
                    float crit = CriticalHits.Weapon(liveWeapon, S, Subjects.None, false, null, liveScope);
                    parts.Add(string.Format(L.Id("gem.live.crit", "critical chance {0}"), Gold(N(crit * 100) + "%")));
                }
                finally { HitContext.Pop(liveCtx); }
            }

            // No figures gives an empty string, with no heading.
            return parts.Count > 0 ? L.Id("gem.live.head", "With your attributes:") + " " + string.Join(", ", parts.ToArray()) : "";
        }

        // The periodic damage in the shape its ticks land at: the wearer's and the gem's increased and more damage,
        // a burn's spirit share, the typed More and the damage over time multiplier.
        public static void Periodic(ref HitData.DamageTypes d, Node e) => Periodic(ref d, e.Def, Own(e), HitData.HitType.Undefined, Profile(e));
        public static void Periodic(ref HitData.DamageTypes d, Node e, HitData.HitType kind) => Periodic(ref d, e.Def, Own(e), kind, Profile(e));
        public static void Periodic(ref HitData.DamageTypes d, GemDef def, StatSet own) => Periodic(ref d, def, own, HitData.HitType.Undefined);
        public static void Periodic(ref HitData.DamageTypes d, GemDef def, StatSet own, HitData.HitType kind) => Periodic(ref d, def, own, kind, Profile(def));
        /// <summary>
        /// Returns with the damage untouched when there is no character stat set.
        /// </summary>
        static void Periodic(ref HitData.DamageTypes d, GemDef def, StatSet own, HitData.HitType kind, WeaponProfile prof)
        {
            var set = S;
            if (set == null) return;
            var scope = Scope(def);
            scope.Add(Subject.Periodic);
            var mods = Subjects.None;
            // Only these four subjects, when the scope fits them, pick up the wearer's slotted
            // bonuses.
            foreach (var k in new[] { Subject.Area, Subject.Periodic, Subject.Aura, Subject.Projectile })
                if (scope.Fits(k)) mods.Add(k);
            // Increases are summed before any scaling: the wearer's base, category and slotted
            // rows, the gem's own rows, and weapon affixes only when the profile has a kind or
            // groups.
            float scale = set.Get(Stat.DamagePct) + CombatCategories.DamageBonus(Profile(def).Combat, set) + (mods.Empty ? 0f : set.Total(Stat.DamagePct, mods.Slotted()) + set.Alt(Stat.DamagePct, Form.Inc, mods.Slotted())) + (own != null ? own.Total(Stat.DamagePct, scope) + own.Alt(Stat.DamagePct, Form.Inc, scope) : 0) + (prof.Kind != WeaponKind.None || prof.Groups != WeaponGroup.None ? WeaponAffixes.DamageBonus(prof, set) : 0);
            Conversion.Converted spirit = null;
            // A burn hands a share of its fire over to spirit.
            if (kind == HitData.HitType.Burning && d.m_fire > 0f)
            {
                // The share comes out of fire before scaling, so it scales as spirit.
                float share = d.m_fire * DamagingAilments.IgniteSpiritShare(Player.m_localPlayer);
                if (share > 0f)
                {
                    spirit = new Conversion.Converted();
                    spirit.Add(3, 7, share);
                    d.m_fire -= share;
                    d.m_spirit += share;
                }
            }
            // The increases apply first, then the untyped More, then the typed More, and last the
            // damage over time multiplier.
            DamageModel.Scale(ref d, set, scale, spirit, Subject.None);
            float more = MoreDamage.Of(Skills.SkillType.None, set) * (mods.Empty ? 1f : set.MulOf(Stat.DamagePct, mods.Slotted())) * (own?.MulOf(Stat.DamagePct, Untyped(scope)) ?? 1f);
            if (!Mathf.Approximately(more, 1f)) d.Modify(more);
            if (own != null) TypedMore(ref d, own, scope);
            PeriodicMultiplier(ref d, set, own, scope);
        }
        /// <summary>
        /// Each type present is multiplied by the DotMultiplier factor for that type within the
        /// given scope; types at zero or below are skipped.
        /// </summary>
        internal static void PeriodicMultiplier(ref HitData.DamageTypes damage, StatSet wearer, StatSet skill, Subjects scope)
        {
            foreach (var t in DamageModel.All)
            {
                float before = DamageModel.Get(ref damage, t);
                if (before <= 0f) continue;
                var ctx = DotMultiplier.Context(t, Subject.None);
                ctx.AddAll(scope);
                DamageModel.Set(ref damage, t, before * DotMultiplier.Of(wearer, ctx, skill));
            }
        }
    }
}
