/*
 * Works out how a gem reshapes a cast: tag checks pick which reshapings apply, and each number is
 * read from a stat set and a scope. With picks the wearer's whole stats when the bearer holds the
 * skill, and otherwise the cast's own. Every read runs between a GemScope.Enter and GemScope.Leave
 * pair. Count joins a flat stat with a chance stat. Read(Node) gathers every figure into a Sheet
 * without rolling. NodeOf links a game attack to its node.
 */
using UnityEngine;

namespace PassiveTree.Gems {
    /// <summary>
    /// What a gem means when it reshapes a game cast, read wherever that cast is made.
    /// </summary>
    public static class SkillReach {
        /// <summary>
        /// One shared empty set, returned by Own when the bearer holds the skill, so callers never
        /// null-check.
        /// </summary>
        static readonly StatSet none = new StatSet();

        /// <summary>
        /// True when any bit of t is set, so a combined mask means any of these; an Ethereal-only
        /// gem therefore counts as shooting and leaping.
        /// </summary>
        public static bool Has(GemDef d, Tag t) => d != null && (d.Tags & t) != 0;

        public static bool Shoots(GemDef d) => Has(d, Tag.Projectile | Tag.Ethereal);
        public static bool Leaps(GemDef d) => Has(d, Tag.Projectile | Tag.Chain | Tag.Ethereal | Tag.Link);
        public static bool Spreads(GemDef d) => Has(d, Tag.Area);
        public static bool Lasts(GemDef d) => Has(d, Tag.Duration);
        public static bool Ghostly(GemDef d) => Has(d, Tag.Ethereal);

        /// <summary>Nouns a skill tag adds that its role did not: projectile, area and ethereal.</summary>
        public static void AddChips(ref Subjects s, GemDef d) {
            // An ethereal gem also passes Shoots, so it gains both Projectile and Ethereal.
            if (Shoots(d)) s.Add(Subject.Projectile);
            if (Spreads(d)) s.Add(Subject.Area);
            if (Ghostly(d)) s.Add(Subject.Ethereal);
        }

        /// <summary>A skill's subjects as it is worn: what it is, then what its tags add.</summary>
        public static void AddSkill(ref Subjects s, GemDef d) {
            if (d == null) return;
            foreach (var c in d.Chips) s.Add(c);
            AddChips(ref s, d);
        }

        /// <summary>
        /// A working skill with chips, not displaced, that is a Technique or Gift, or a by-rows gem
        /// used by hand, reads its rows from the wearer's stats rather than a cast.
        /// </summary>
        internal static bool BearerHolds(Node e)
            => e?.Def != null && e.Works && e.Def.Chips.Length != 0 && !SkillButtons.Displaced(e)
               && (e.Def.Role == Role.Technique
                || e.Def.Role == Role.Gift
                || (e.Def.ByRows && GemTechniques.ByHand(e)));

        static StatSet With(Node e) {
            if (BearerHolds(e)) return Progress.Current?.Stats;
            return GemCast.With(e);
        }

        static StatSet Own(Node e) {
            if (BearerHolds(e)) return none;
            return GemCast.Own(e);
        }

        public static StatSet Rows(Node e) => With(e);

        /// <summary>
        /// The nouns a skill sits among when the game reads it: the cast's scope, then what
        /// the skill is.
        /// </summary>
        public static Subjects Scope(Node e) {
            var s = GemCast.Scope(e);
            if (e?.Def != null) foreach (var c in e.Def.Chips) s.Add(c);
            return s;
        }

        static float Read(Node e, Stat stat, out float more) {
            // more starts at 1 and the result at 0, so a missing stat set leaves neutral values.
            more = 1f;
            var s = With(e);
            if (s == null) return 0f;
            var scope = Scope(e);
            int seq = GemScope.Enter(e);
            // Leave sits in finally so the scope entered above is always left, even if a read
            // throws.
            try { more = s.MulOf(stat, scope); return s.Get(stat, scope); }
            finally { GemScope.Leave(seq); }
        }

        /// <summary>
        /// The flat part goes through Discrete.Count. When rolling, the chance part goes through
        /// ProjectileMods.Overflow; otherwise its floor at zero or more is used, so a chance of 1.7
        /// adds 1. The sum is clamped at zero.
        /// </summary>
        static int Count(Node e, Stat flat, Stat? chance, bool roll) {
            float c, x, more;
            c = Read(e, flat, out more);
            x = chance != null ? Read(e, (Stat)chance, out more) : 0f;
            return Mathf.Max(0, Discrete.Count(c) + (roll
                ? ProjectileMods.Overflow(x)
                : Mathf.FloorToInt(Mathf.Max(0f, x))));
        }

        public static float Chance(Node e, Stat chance) {
            // Chain chance is gated by Leaps, and every other chance by Shoots.
            if (e == null || !(chance == Stat.ProjectileChainChance ? Leaps(e.Def) : Shoots(e.Def))) return 0f;
            return Read(e, chance, out float more);
        }

        /// <summary>One row of a shooting skill's sheet, read in its scope.</summary>
        public static float ShotRows(Node e, Stat stat) {
            if (e == null || !Shoots(e.Def)) return 0f;
            return Read(e, stat, out float more);
        }

        /// <summary>
        /// Rolls by default; Read(Node) passes false to get steady figures for display.
        /// </summary>
        public static int Projectiles(Node e, bool roll = true) {
            if (e == null || !Shoots(e.Def)) return 0;
            return Count(e, Stat.ExtraProjectiles, Stat.AdditionalProjectileChance, roll);
        }

        public static int Pierces(Node e, bool roll = true) {
            if (e == null || !Shoots(e.Def)) return 0;
            return Count(e, Stat.ProjectilePierce, Stat.ProjectilePierceChance, roll);
        }

        public static int Chains(Node e, bool roll = true) {
            if (e == null || !Leaps(e.Def)) return 0;
            return Count(e, Stat.ProjectileChain, Stat.ProjectileChainChance, roll);
        }

        public static int Ricochets(Node e, bool roll = true) {
            if (e == null || !Shoots(e.Def)) return 0;
            return Count(e, Stat.ProjectileBounce, Stat.ProjectileBounceChance, roll);
        }

        /// <summary>
        /// Needs no tag and never rolls a chance.
        /// </summary>
        public static int Pieces(Node e) {
            if (e == null) return 0;
            return Count(e, Stat.ExtraPieces, null, false);
        }

        public static bool Links(GemDef d) => Has(d, Tag.Link);

        /// <summary>How many more folk one blow reaches past the first.</summary>
        public static int LinkTargets(Node e, bool roll = true) {
            if (e == null || !Links(e.Def)) return 0;
            // ForkChance is read as the extra target count and clamped at zero.
            float flat = Mathf.Max(0f, Read(e, Stat.ForkChance, out float x));
            // The small epsilon keeps float error from losing a whole target: 1.99995 becomes
            // 2.00005 and floors to 2.
            if (!roll) return Mathf.FloorToInt(flat + 1e-4f);
            return ProjectileMods.Overflow(flat);
        }

        /// <summary>Outgoing speed as a factor of the undertaken shot's own.</summary>
        public static float Speed(Node e) {
            if (e == null || !Shoots(e.Def)) return 1f;
            float inc = Read(e, Stat.ProjectileSpeedPct, out float more);
            // The increase adds to 1 and then multiplies by more: inc 0.5 with more 1.2 gives 1.8.
            // The result is floored at 0.01.
            return Mathf.Max(0.01f, (1f + inc) * more);
        }

        public static float Area(Node e) {
            if (e == null || !Spreads(e.Def)) return 1f;
            var s = With(e);
            int seq = GemScope.Enter(e);
            try { return Blasts.AreaFactor(s, Scope(e)); }
            finally { GemScope.Leave(seq); }
        }

        /// <summary>A lingering body's own life, scaled as the undertaken cast's effect is.</summary>
        public static float Duration(Node e, float seconds, Subjects chips) {
            // Seconds pass through unchanged for gems without Duration.
            if (e == null || !Lasts(e.Def)) return seconds;
            var chars = Progress.Current?.Stats;
            var own = Own(e);
            // The skill's chips join the scope first; the wearer's stats are read against
            // chips.Slotted(), the gem's own rows against the full set.
            foreach (var c in e.Def.Chips) chips.Add(c);
            int seq = GemScope.Enter(e);
            try {
                // With no current Progress, the wearer's side adds 0 to the increase and 1 to the
                // multiplier.
                float inc = (chars?.Total(Stat.EffectDurationPct, chips.Slotted()) ?? 0f)
                          + (chars?.Alt(Stat.EffectDurationPct, Form.Inc, chips.Slotted()) ?? 0f)
                          + own.Total(Stat.EffectDurationPct, chips)
                          + own.Alt(Stat.EffectDurationPct, Form.Inc, chips);
                float more = (chars?.MulOf(Stat.EffectDurationPct, chips.Slotted()) ?? 1f)
                           * own.MulOf(Stat.EffectDurationPct, chips);
                // E.g. seconds 4 and more 1.1 give 4 × EffectDuration.Local(inc) × 1.1.
                return seconds * EffectDuration.Local(inc) * more;
            } finally { GemScope.Leave(seq); }
        }

        public struct Sheet {
            /// <summary>
            /// Counts hold the unrolled whole parts and chances hold the raw chance values.
            /// </summary>
            public bool HasProjectiles, HasArea, HasDuration, HasChains, Ethereal;
            public int Projectiles, Pierces, Chains, Ricochets, Pieces;
            public float ProjectileChance, PierceChance, ChainChance, RicochetChance;
            public float Speed, Area, Duration;
        }

        public static Sheet Read(Node e) {
            var d = e?.Def;
            // The factors start at 1 so a node without a def reports a neutral sheet.
            var z = new Sheet { Speed = 1f, Area = 1f, Duration = 1f };
            if (d == null) return z;
            z.HasProjectiles = Shoots(d);
            z.HasArea = Spreads(d);
            z.HasDuration = Lasts(d);
            z.HasChains = Leaps(d);
            z.Ethereal = Ghostly(d);
            z.Projectiles = Projectiles(e, false);
            z.ProjectileChance = Chance(e, Stat.AdditionalProjectileChance);
            z.Pierces = Pierces(e, false);
            z.PierceChance = Chance(e, Stat.ProjectilePierceChance);
            z.Chains = Chains(e, false);
            z.ChainChance = Chance(e, Stat.ProjectileChainChance);
            z.Ricochets = Ricochets(e, false);
            z.RicochetChance = Chance(e, Stat.ProjectileBounceChance);
            z.Pieces = Pieces(e);
            z.Speed = Speed(e);
            z.Area = Area(e);
            // Passing one second turns Duration into a plain factor.
            z.Duration = Duration(e, 1f, Scope(e));
            return z;
        }

        /// <summary>A gem's duration factor for the wearer, when the gem lasts.</summary>
        public static float DurationFactor(GemDef d, Player who, float specialised)
            => Lasts(d) ? EffectDuration.Factor(who, specialised) : 1f;

        public static float AreaFactor(GemDef d, StatSet s, Subjects scope)
            => Spreads(d) && s != null ? Blasts.AreaFactor(s, scope) : 1f;

        public static GemDef Of(Attack a) => NodeOf(a)?.Def;

        public static Node NodeOf(Attack a) {
            // Only the local player's attacks map to a node.
            if (a == null || a.m_character == null || a.m_character != Player.m_localPlayer) return null;
            // Any exception is reported and null returned, so a failed lookup does not break the
            // attack.
            try { return GemTechniques.NodeOfAttack(a, AltAttacks.MadeBy(a), a.m_weapon); }
            catch (System.Exception x) { Guard.Report("skill reach: attack", x); return null; }
        }

        public static Subjects AttackScope(Attack a, WeaponKind kind, GemDef d) {
            // Scope order: melee scope, then the weapon kind's subject if it has one, then the
            // skill's chips and tag nouns.
            var s = MeleeSkillsB.Scope(a, HitTag.None);
            var k = ProjectileMods.KindOf(kind);
            if (k != Subject.None) s.Add(k);
            AddSkill(ref s, d);
            return s;
        }
    }
}
