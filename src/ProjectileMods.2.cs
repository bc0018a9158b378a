using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Projectile classes through Harmony: extra shots, spread, damage, pierce, chain, wall bounce and
    /// crossbow reload speed. Profile: <see cref="WeaponAffixes"/>.
    /// </summary>
    public static class ProjectileMods
    {
        /// <summary>Extra-shot roll.</summary>
        private static Attack chanceFor;
        private static int chanceShots;

        /// <summary>Damage kept by a chain copy, per link.</summary>
        public const float ChainStep = 0.75f;
        /// <summary>Damage kept by the impact copy that continues a bounce.</summary>
        public const float RicochetStep = 0.9f;
        /// <summary>How far a chain link is allowed to reach.</summary>
        public const float ChainRange = 14f;
        /// <summary>Share of the speed a bounce throws back off the surface.</summary>
        public const float CopyRestitution = 0.55f;
        /// <summary>Weakest bounce that still spawns a copy; below this the shot just stops.</summary>
        public const float CopyMinBounceSpeed = 7f;
        [ThreadStatic] private static Attack creatingProjectile;

        private static bool inBurst;
        private static int shotIndex;
        private static readonly Dictionary<int, HashSet<Character>> volleyHits = new Dictionary<int, HashSet<Character>>();
        private static readonly Queue<int> volleyOrder = new Queue<int>();
        private const int VolleysKept = 8;
        private static int volleyNow;
        private static Attack lastAttack;
        private static int nativeShots;
        /// <summary>Added shots for that attack.</summary>
        private static int addedShots;
        /// <summary>The native projectiles come through Setup too; only shots past the native ones carry the extras.</summary>
        private static bool countingBurst;

        /// <summary>Cone of the extra shots, in degrees.</summary>
        public const float Spread = 4f;
        /// <summary>Per-shot speed jitter on extra arrows.</summary>
        public const float SpeedJitter = 0.06f;
        /// <summary>Widest cone factor, for a shot released at the lowest draw speed.</summary>
        public const float SnapWiden = 3f;
        public const float BombSpread = 12f;
        public const float BombFallSpread = 50f;
        public const float BombTouchStep = 0.85f;

        private static StatSet S => Progress.Current?.Stats;

        private static bool IsLocal(Character c) =>
            c != null && c == Player.m_localPlayer;

        /// <summary>
        /// Projectile attacks: thrown and triggered projectiles, barring those that only put
        /// something in place.
        /// </summary>
        public static bool IsProjectileAttack(Attack a) =>
            a != null && (a.m_attackType == Attack.AttackType.Projectile || a.m_attackType == Attack.AttackType.TriggerProjectile) &&
            !PutsInPlace(a);

        /// <summary>
        /// "Projectile" attacks that throw nothing into the world: their projectile is a place-marker
        /// or teleport played at the caster.
        /// </summary>
        public static bool PutsInPlace(Attack a) =>
            a != null && a.m_attackProjectile != null && a.m_projectileVel <= 0.01f && a.m_projectileVelMin <= 0.01f;

        /// <summary>Real shot or cast only.</summary>
        public static bool FiresProjectile(Attack a, ItemDrop.ItemData weapon)
        {
            if (!IsProjectileAttack(a) || IsUtilityProjectile(a, weapon)) return false;
            return a.m_attackProjectile != null ||
                !string.IsNullOrEmpty(weapon?.m_shared?.m_ammoType);
        }

        /// <summary>
        /// A fishing float is a cast, and a harpoon / hook a toss - they only look like ranged hits.
        /// </summary>
        internal static bool IsUtilityProjectile(Attack a, ItemDrop.ItemData weapon) =>
            IsFishingRod(a, weapon) || Gear.State.IsHarpoonOrHook(weapon);

        /// <summary>A rod: the throw in its hand is a cast, never ammunition.</summary>
        public static bool IsFishingRod(Attack a, ItemDrop.ItemData weapon)
        {
            var shared = weapon?.m_shared;
            if (shared == null) return false;
            if (shared.m_ammoType == "$item_fishingbait") return true;

            var proj = a?.m_attackProjectile ?? shared.m_attack?.m_attackProjectile;
            // The live attack's projectile is checked first, then the weapon's default attack.
            return proj != null && proj.GetComponent<FishingFloat>() != null;
        }

        /// <summary>The same test from the prefab alone, for tooltips that have no live attack.</summary>
        public static bool IsFishingRod(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return false;
            if (shared.m_ammoType == "$item_fishingbait") return true;
            var proj = shared.m_attack?.m_attackProjectile;
            return proj != null && proj.GetComponent<FishingFloat>() != null;
        }

        /// <summary>ranged-attack subject for a tagged weapon; None otherwise.</summary>
        public static Subject KindOf(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Bows: return Subject.Arrow;
                case WeaponKind.Crossbows: return Subject.Bolt;
                case WeaponKind.Bombs: return Subject.Bombs;
                default: return Subject.None;
            }
        }

        private static bool InChargeSafe()
        {
            // ChargedAttacks may not be ready yet; an exception counts as not charging.
            try { return ChargedAttacks.InCharge; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// What hits a shot of this kind: the general and projectile rungs, the kind's own rungs,
        /// the spell rungs for magic, plus the charge ladder inside a charged shot.
        /// </summary>
        public static float Of(StatSet s, Stat stat, WeaponKind kind) => Of(s, stat, kind, false);

        /// <summary>
        /// The same reader, reading Total instead of Get when <paramref name="bucket"/> is set.
        /// </summary>
        public static float Of(StatSet s, Stat stat, WeaponKind kind, bool bucket)
        {
            if (s == null) return 0f;
            Func<Subjects, float> read = d => bucket ? s.Total(stat, d) : s.Get(stat, d);
            // The base reads always apply: no subject plus the slotted projectile subject. Then
            // come the ammo subject, the weapon subject when it differs, and the spell subject for
            // magic.
            float v = read(Subjects.None) + read(Subjects.Of(Subject.Projectile).Slotted());
            Subject kindSubject = KindOf(kind);
            if (kindSubject != Subject.None) v += read(Subjects.Of(kindSubject).Slotted());
            Subject weaponKind = Subjects.OfKind(kind);
            // This skips the weapon subject when it is the same as the ammo subject, so the line
            // is not counted twice.
            if (weaponKind != Subject.None && weaponKind != kindSubject)
                v += read(Subjects.Of(weaponKind).Slotted());
            if (kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic)
            {
                v += read(Subjects.Of(Subject.Projectile, Subject.Spell, Subject.Cast).Require(Subject.Spell, Subject.None));
            }
            if (InChargeSafe())
            {
                var charge = Subjects.Of(Subject.Projectile, Subject.ChargedAttack, Subject.Attack);
                if (kindSubject != Subject.None) charge.Add(kindSubject);
                if (weaponKind != Subject.None) charge.Add(weaponKind);
                if (kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic)
                {
                    charge.Add(Subject.Spell);
                    charge.Add(Subject.Cast);
                }
                // Inside a charged shot the charge ladder is read only through the ChargedAttack
                // requirement, so plain lines are not added a second time.
                v += read(charge.Require(Subject.ChargedAttack, Subject.None));
            }
            return v;
        }

        /// <summary>
        /// Stochastic rounding of a fractional extra: floor plus a roll on the remainder, so 1.5
        /// arrows is a true coin flip rather than always one and never two.
        /// </summary>
        public static int Overflow(float chance) => Overflow(chance, UnityEngine.Random.value);
        public static int Overflow(float chance, float roll)
        {
            // A zero or negative chance never adds a shot.
            if (chance <= 0f) return 0;
            int whole = Mathf.FloorToInt(chance);
            // For example, a chance of 2.3 gives 2 plus 1 when the roll is under 0.3.
            return whole + (roll < chance - whole ? 1 : 0);
        }

        /// <summary>Additional-shot roll: the guaranteed count plus stochastic overflow, one read.</summary>
        public static int Rolled(StatSet s, Stat flat, Stat chance, WeaponKind kind) =>
            Mathf.Max(0, Discrete.Count(Of(s, flat, kind)) + Overflow(Of(s, chance, kind)));

        /// <summary>The throwing subject layered on a read.</summary>
        public static float OfThrown(StatSet s, Stat stat) =>
            Of(s, stat, WeaponKind.None) + (s != null ? s.Get(stat, Subjects.Of(Subject.Throwing).Slotted()) : 0f);

        public static int RolledThrown(StatSet s, Stat flat, Stat chance) =>
            Mathf.Max(0, Discrete.Count(OfThrown(s, flat)) + Overflow(OfThrown(s, chance)));

        /// <summary>
        /// Thrown flight facts: extras by the Discrete-then-Overflow order and speed floored so a
        /// reduced line cannot throw backwards.
        /// </summary>
        public static int ThrownShots(StatSet s) => s == null
            ? 0 : RolledThrown(s, Stat.ExtraProjectiles, Stat.AdditionalProjectileChance);

        /// <summary>
        /// The floor keeps a heavily reduced speed above zero so a throw can't reverse.
        /// </summary>
        public static float ThrownSpeed(StatSet s) =>
            Mathf.Max(0.01f, 1f + OfThrown(s, Stat.ProjectileSpeedPct));

        /// <summary>
        /// Next chain target from a point: hostile, in reach, on the shooter's side.
        /// <paramref name="owner"/> is the actual attacker, not necessarily the local player -
        /// in a group, filtering against the wrong one would make allies chainable.
        /// </summary>
        public static Character NextChainTarget(Vector3 from, Character owner, ICollection<Character> hit)
        {
            NearestTargets(from, owner, ChainRange, Splits);
            Splits.RemoveAll(c => (hit != null && hit.Contains(c)) || !Reachable(from, c));
            Character chosen = Splits.Count > 0 ? Splits[0] : null;
            Splits.Clear();
            return chosen;
        }

        /// <summary>The chance part of the added shots, rolled once per attack.</summary>
        private static int ChanceShots(WeaponKind kind, StatSet s, Attack a)
        {
            // The spawn point is asked for several times per release; the roll holds for the whole attack.
            if (a != null)
            {
                // A roll already made for this attack is reused, so repeated spawn-point queries
                // don't re-roll the extras.
                if (a == chanceFor) return chanceShots;
                chanceFor = a;
                chanceShots = Overflow(AdditionalChance(kind, s, a));
                return chanceShots;
            }
            return Overflow(AdditionalChance(kind, s, a));
        }

        /// <summary>Added shots for an attack: the guaranteed flat count plus the rolled chance.</summary>
        public static int AdditionalShots(WeaponKind kind, StatSet s, Attack a = null)
        {
            // Crossbows never get added shots; their bonuses go to pierce and reload.
            if (s == null || kind == WeaponKind.Crossbows) return 0;
            return Discrete.Count(AdditionalFlat(kind, s, a)) + ChanceShots(kind, s, a);
        }

        /// <summary>
        /// The flat count of added shots: the projectile lines, the throwing line, and the
        /// arrow-only lines for bows.
        /// </summary>
        public static float AdditionalFlat(WeaponKind kind, StatSet s, Attack a = null)
        {
            if (s == null || kind == WeaponKind.Crossbows) return 0f;
            float arrowFlat = kind == WeaponKind.Bows ? s.Get(Stat.ExtraArrows) : 0f;
            float arrowKeystone = kind == WeaponKind.Bows
                ? Mathf.Clamp(s.Get(Stat.ExtraArrowsKeystone), 0f, 3f) : 0f;
            return Of(s, Stat.ExtraProjectiles, kind) + Throw(s, Stat.ExtraProjectiles, a) + arrowFlat + arrowKeystone;
        }

        public static float AdditionalChance(WeaponKind kind, StatSet s, Attack a = null) =>
            s == null || kind == WeaponKind.Crossbows ? 0f
            : Of(s, Stat.AdditionalProjectileChance, kind) + Throw(s, Stat.AdditionalProjectileChance, a);

        private static float Throw(StatSet s, Stat stat, Attack a) =>
            s == null || a == null || (WeaponAffixes.For(a).Groups & WeaponGroup.Throwing) == 0
                ? 0f : s.Get(stat, Subjects.Of(Subject.Throwing).Slotted());

        /// <summary>Cone half-angle over native arrows.</summary>
        public static float VolleySpread(StatSet s, Attack attack = null) =>
            Spread * TamingHunting.AccuracyFactor(s, attack);

        /// <summary>
        /// Net draw speed bonus for a weapon kind: the additive lines times their multipliers;
        /// crossbows read reload and draw under the crossbow subject.
        /// </summary>
        public static float DrawBonus(WeaponKind kind, StatSet s)
        {
            if (s == null) return 0f;
            var cb = Subjects.Of(Subject.Crossbows);
            if (kind == WeaponKind.Crossbows)
                return (1f + s.Get(Stat.ReloadSpeedPct, cb) + s.Get(Stat.DrawSpeedPct, cb))
                    * s.MulOf(Stat.ReloadSpeedPct, cb) * s.MulOf(Stat.DrawSpeedPct, cb) - 1f;
            float bonus = s.Get(Stat.DrawSpeedPct)
                + (kind == WeaponKind.Bows ? s.Get(Stat.BowDrawSpeedPct) : 0f);
            float mul = s.MulOf(Stat.DrawSpeedPct)
                * (kind == WeaponKind.Bows ? s.MulOf(Stat.BowDrawSpeedPct) : 1f);
            return (1f + bonus) * mul - 1f;
        }

        /// <summary>Whether a bomb's direct blast still needs the launch factors.</summary>
        public static bool BlastNeedsScaling(bool projectile, bool copiedScaled, bool inheritedScaled) =>
            projectile && !copiedScaled && !inheritedScaled;

        /// <summary>The outgoing-damage additive a projectile hit rides (bombs stand on it).</summary>
        public static float DamageInc(bool projectile, StatSet s, WeaponKind kind = WeaponKind.None) =>
            projectile && s != null ? s.Get(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted())
                + SpeedToDamage(s, kind) : 0f;

        /// <summary>Projectile speed converted into damage through the modifier-transfer line.</summary>
        public static float SpeedToDamage(StatSet s, WeaponKind kind)
        {
            if (s == null) return 0f;
            float transfer = s.Get(Stat.ModifierTransferPct, Subjects.Of(Subject.Self,
                Subject.ProjectileSpeedBonuses, Subject.DamageBonuses, Subject.Projectile)
                .Require(Subject.ProjectileSpeedBonuses, Subject.DamageBonuses));
            if (transfer == 0f) return 0f;
            return transfer * Of(s, Stat.ProjectileSpeedPct, kind, true);
        }

        /// <summary>Same subjects as the additive, multiplied in (bows, bomb thrower).</summary>
        public static float DamageFactor(bool projectile, StatSet s) =>
            projectile && s != null ? s.MulOf(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted()) : 1f;

        /// <summary>The kind an ammo item belongs to, read off its ammo type - not its name.</summary>
        internal static WeaponKind AmmoKind(ItemDrop.ItemData item)
        {
            if (item?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return WeaponKind.None;
            switch (item.m_shared.m_ammoType)
            {
                case "$ammo_arrows": return WeaponKind.Bows;
                case "$ammo_bolts": return WeaponKind.Crossbows;
                default: return WeaponKind.None;
            }
        }

        /// <summary>Arrows and bolts both: the share is decided per weapon, not per ammo class.</summary>
        public static bool SplitsAmmo(WeaponProfile p) =>
            p.Kind == WeaponKind.Bows || p.Kind == WeaponKind.Crossbows;

        /// <summary>Damage increase a shot takes from the projectile and ammo lines.</summary>
        public static float AmmoInc(WeaponProfile p, StatSet s)
        {
            if (s == null) return 0f;
            // Kind-typed arrows/bolts: the typed damage line fires only on the raised
            // kind's ammo, the kind-agnostic line on either.
            Subject kind = p.Kind == WeaponKind.Crossbows ? Subject.Bolt : Subject.Arrow;
            return s.Get(Stat.DamagePct, Subjects.Of(Subject.Projectile, kind).Require(Subject.Projectile, Subject.None))
                + SpeedToDamage(s, p.Kind);
        }

        private static float ShotDamage(HitData.DamageTypes d) =>
            Mathf.Max(0f, d.GetTotalDamage() - d.m_chop - d.m_pickaxe);

        /// <summary>Ammo's share of the pair's shot, from its damage line.</summary>
        public static float AmmoShare()
        {
            Attack attack = creatingProjectile;
            ItemDrop.ItemData ammo = attack?.m_ammoItem;
            if (ammo == null || attack.m_weapon == null) return 0f;
            float wpn = ShotDamage(attack.m_weapon.GetDamage());
            float amm = ShotDamage(ammo.GetDamage());
            // The share is ammo damage over weapon plus ammo, with tool damage left out. For
            // example, weapon 30 and ammo 10 give 0.25. It is 0 when both are 0.
            return wpn + amm > 0f ? amm / (wpn + amm) : 0f;
        }

        /// <summary>Added shots and projectile speed, written onto the attack itself.</summary>
        public static void ApplyShotBonuses(Attack a, StatSet s)
        {
            if (s == null || a == null || IsUtilityProjectile(a, a.m_weapon)) return;
            WeaponKind kind = WeaponAffixes.For(a).Kind;
            int extra = AdditionalShots(kind, s, a);
            if (extra > 0) a.m_projectiles += extra;
            // The 0.01 floor keeps velocity positive under large penalties; min and max speed
            // scale together so DrawWiden's range stays proportional.
            float mult = Mathf.Max(0.01f, 1f + Of(s, Stat.ProjectileSpeedPct, kind));
            a.m_projectileVel *= mult;
            a.m_projectileVelMin *= mult;
        }

        /// <summary>
        /// Arms a burst before the game starts firing it, so the shots past the native ones
        /// are spread as extras.
        /// </summary>
        public static void OpenBurst(int native = 1, float spread = 0f)
        {
            inBurst = true;
            countingBurst = false;
            shotIndex = 0;
            // At least one native shot is assumed, so index 0 is never treated as an extra.
            nativeShots = Mathf.Max(1, native);
            ownSpread = spread;
            volleyNow = NextVolley();
        }
        public static void CloseBurst()
        {
            inBurst = false;
            shotIndex = 0;
            ownSpread = 0f;
            volleyNow = 0;
        }
        public static int NextVolley()
        {
            int id = ++volleySerial;
            volleyHits[id] = new HashSet<Character>();
            volleyOrder.Enqueue(id);
            while (volleyOrder.Count > VolleysKept) volleyHits.Remove(volleyOrder.Dequeue());
            return id;
        }
        private static bool VolleyHas(int volley, Character c) =>
            volley != 0 && c != null && volleyHits.TryGetValue(volley, out var set) && set.Contains(c);
        private static void VolleyAdd(int volley, Character c)
        {
            if (volley != 0 && c != null && volleyHits.TryGetValue(volley, out var set)) set.Add(c);
        }
        private static bool Shotgun => S?.Has(Stat.VolleyShotgun) ?? false;
        private static int volleySerial;
        private static float ownSpread;

        public static void SparkHit(Projectile p, Character target) =>
            Projectile_OnHit.Spark(p, target);

        internal static void TestRicochet(Projectile p, Vector3 hitPoint, Vector3 normal) =>
            Projectile_OnHit.TestRicochet(p, hitPoint, normal);

        /// <summary>Life left to a spark copy: never zero, never above two seconds.</summary>
        public static float SparkRemainingLife(float remaining) =>
            Mathf.Max(0.001f, Mathf.Min(2f, remaining));

        /// <summary>
        /// Burst spread: widen only while drawing (see SnapWiden). A shot released at the lowest
        /// speed gets the widest cone, a full-speed shot the plain one.
        /// </summary>
        public static float DrawWiden(Attack a, float speed)
        {
            if (a == null) return 1f;
            float lo = a.m_projectileVelMin, hi = a.m_projectileVel;
            // Attacks with no speed range (no draw) keep the plain cone.
            if (hi - lo < 0.01f) return 1f;
            // For example, a speed halfway between min and max gives a cone factor of Lerp(3, 1,
            // 0.5) = 2.
            return Mathf.Lerp(SnapWiden, 1f, Mathf.Clamp01((speed - lo) / (hi - lo)));
        }

        // One shared list for target searches.
        private static readonly List<Character> Splits = new List<Character>();

        /// <summary>Hostile characters in range and inside the aim cone, nearest first.</summary>
        private static void CollectTargets(Vector3 from, Vector3 aim, Character owner, float range, float minDot, List<Character> into)
        {
            into.Clear();
            float r2 = range * range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Hostile(c, owner)) continue;
                Vector3 d = c.GetCenterPoint() - from;
                float dist2 = d.sqrMagnitude;
                // Targets within 0.1 m are skipped; they sit on the impact point and the direction
                // to them is undefined.
                if (dist2 > r2 || dist2 < 0.01f) continue;
                if (Vector3.Dot(d / Mathf.Sqrt(dist2), aim) < minDot) continue;
                into.Add(c);
            }
            into.Sort((a, b) =>
            {
                Vector3 da = a.GetCenterPoint() - from, db = b.GetCenterPoint() - from;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
        }

        /// <summary>Chain search: nearest hostile characters that are in reach, sorted, no bookkeeping.</summary>
        private static void NearestTargets(Vector3 from, Character owner, float range, List<Character> into)
        {
            // A minDot of −1.1 passes every direction, so the zero aim vector never filters
            // anything.
            CollectTargets(from, Vector3.zero, owner, range, -1.1f, into);
        }

        /// <summary>Not the player and not dead - the line a chain copy may set off.</summary>
        private static bool Hostile(Character c, Character owner) =>
            c != null && c != owner && !c.IsPlayer() && !c.IsDead() && !c.IsTamed() &&
            (owner == null || BaseAI.IsEnemy(owner, c));

        private static int solids;
        /// <summary>What blocks a chain: terrain and placed things.</summary>
        private static int Solids => solids != 0
            ? solids
            : solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        private static bool Reachable(Vector3 from, Character target)
        {
            if (target == null) return false;
            Vector3 to = target.GetCenterPoint() - from;
            float dist = to.magnitude;
            // Targets within half a metre count as reachable with no ray, since the ray would
            // start inside their collider.
            if (dist < 0.5f) return true;
            // The ray stops 0.25 m short so the target's own surface doesn't block it.
            return !Physics.Raycast(from, to / dist, dist - 0.25f, Solids, QueryTriggerInteraction.Ignore);
        }

        /// <summary>First-order lead against running targets; returns the throw unchanged outside the lead window.</summary>
        private static Vector3 AimDir(Vector3 from, Character t, float speed, float gravity, Vector3 fallback)
        {
            if (t == null || speed < 1f) return fallback;
            Vector3 point = t.GetCenterPoint();
            float range = (point - from).magnitude;
            Vector3 v = t.GetVelocity();
            v.y = 0f;
            // The lead uses horizontal velocity only and at most 1.5 s of flight time, so a far
            // target is not over-led.
            point += v * Mathf.Clamp(range / speed, 0f, 1.5f);
            return AimPoint(from, point, speed, gravity, fallback);
        }

        private static Vector3 AimPoint(Vector3 from, Vector3 aimPoint, float speed, float gravity, Vector3 fallback)
        {
            if (speed < 1f) return fallback;
            Vector3 to = aimPoint - from;
            Vector3 horiz = new Vector3(to.x, 0f, to.z);
            float dist = horiz.magnitude;
            // Point-blank has no horizontal bearing to solve against; use the real bearing when one exists.
            if (dist < 0.1f)
                return to.sqrMagnitude > 0.01f ? to.normalized : fallback;
            // Without gravity the shot flies straight.
            if (gravity <= 0.01f) return to.normalized;
            float v2 = speed * speed;
            // This is the ballistic discriminant for launch speed v under gravity g. Negative
            // means the point is out of range, and the shot aims straight.
            float disc = v2 * v2 - gravity * (gravity * dist * dist + 2f * to.y * v2);
            if (disc < 0f) return to.normalized;
            // Taking the minus root picks the flatter of the two firing angles.
            float tan = (v2 - Mathf.Sqrt(disc)) / (gravity * dist);
            return (horiz / dist + Vector3.up * tan).normalized;
        }

        /// <summary>The shot's own speed factor for this weapon.</summary>
        public static float ShotSpeed(ItemDrop.ItemData weapon, StatSet s)
        {
            if (weapon?.m_shared == null || s == null) return 1f;
            var p = WeaponAffixes.For(weapon, true);
            // The speed factor never drops below 0.1, so draw and reload times stay bounded.
            return Mathf.Max(0.1f, 1f + DrawBonus(p.Kind, s)
                + CombatCategories.SpeedBonus(p.Combat, s) + WeaponAffixes.SpeedBonus(p, s));
        }

        /// <summary>Seconds the draw takes at this speed - the same rule for the timer and the apply.</summary>
        public static float DrawTime(ItemDrop.ItemData weapon, StatSet s, float skillFactor)
        {
            Attack a = weapon?.m_shared?.m_attack;
            if (a == null || !a.m_bowDraw || a.m_drawDurationMin <= 0f) return 0f;
            // Skill cuts the draw down to at most 20% of its base; shot speed divides it on top.
            return Mathf.Lerp(a.m_drawDurationMin, a.m_drawDurationMin * 0.2f, skillFactor) / ShotSpeed(weapon, s);
        }

        /// <summary>Seconds the wind from release to the next bolt, with skill and ShotSpeed in one place.</summary>
        public static float ReloadTime(ItemDrop.ItemData weapon, StatSet s, float skillFactor)
        {
            Attack a = weapon?.m_shared?.m_attack;
            if (a == null || !a.m_requiresReload) return 0f;
            // Skill halves the reload at most; shot speed divides it on top.
            return Mathf.Lerp(a.m_reloadTime, a.m_reloadTime * 0.5f, skillFactor) / ShotSpeed(weapon, s);
        }

        /// <summary>
        /// Stamina the draw itself drains per second, the way the engine meters it (ShowBowDraw:
        /// amount * Time.deltaTime) - bow's cost times equipment + SE factors, the same way
        /// Character.StartAttack reads its drain.
        /// </summary>
        public static float DrawStaminaPerSecond(Player p, ItemDrop.ItemData bow)
        {
            if (p == null || bow == null) return 0f;
            float amount = bow.GetDrawStaminaDrain();
            if (amount <= 0f) return 0f;
            amount += amount * p.GetEquipmentAttackStaminaModifier();
            // ModifyAttackStaminaUsage reads and writes the same variable, giving the
            // status-effect drain after equipment.
            p.GetSEMan().ModifyAttackStaminaUsage(amount, ref amount, true);
            return amount;
        }

        /// <summary>Whether the last ammo use was saved.</summary>
        internal static bool LastAmmoSaved => ammoSaved;

        /// <summary>Chance that a shot from this weapon spends no ammo.</summary>
        internal static float AmmoSaveChance(ItemDrop.ItemData weapon)
        {
            if (S == null) return 0f;
            Subjects d = Subjects.Of(Subject.Shooting);
            if (weapon?.m_shared != null)
            {
                Subject kind = Subjects.OfKind(WeaponAffixes.For(weapon, true).Kind);
                if (kind != Subject.None) d.Add(kind);
            }
            return StatText.Clamp(Stat.RefundChance, S.Get(Stat.RefundChance, d));
        }

        private static bool usingAmmo;
        private static bool ammoSaved;
        private static ItemDrop.ItemData ammoWeapon;
        /// <summary>Shots paid with ammo that may still drop their ammo back.</summary>
        private static int recoverable;

        public static float BombCopyPower(bool impactDetonation)
        {
            // An impact detonation copies at full power; otherwise each touch keeps 85%.
            return impactDetonation ? 1f : BombTouchStep;
        }

        /// <summary>What a bomb bounces off: anything but a character.</summary>
        internal static bool BombBouncesOff(GameObject go) =>
            go == null || go.GetComponent<Character>() == null;

        private static bool IsBomb(Projectile p) =>
            p != null && p.m_weapon != null && WeaponAffixes.For(p.m_weapon, true).Kind == WeaponKind.Bombs;

        /// <summary>An attack thrown from a bomb weapon.</summary>
        private static bool BombAttack(Attack a) =>
            a != null && WeaponAffixes.For(a).Kind == WeaponKind.Bombs;

        /// <summary>Opens a volley and adds the extra shots and speed when the local player starts a shot.</summary>
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class Attack_Start
        {
            private static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                // volleyNow is cleared before the projectile check so a melee or utility attack
                // never inherits the last volley id.
                if (!__result || !IsLocal(character) || weapon == null) return;
                volleyNow = 0;
                if (!FiresProjectile(__instance, weapon)) return;
                StatSet s = S;
                if (s == null) return;
                volleyNow = NextVolley();
                // The native count is read before ApplyShotBonuses adds the extras; Short and the
                // burst index both rely on it.
                nativeShots = __instance.m_projectiles;
                int extra = AdditionalShots(WeaponAffixes.For(__instance).Kind, s, __instance);
                if (extra > 0)
                {
                    addedShots = extra;
                    lastAttack = __instance;
                }
                else
                {
                    lastAttack = null;
                    addedShots = 0;
                }
                ApplyShotBonuses(__instance, s);
            }
        }

        /// <summary>Marks the attack that is creating projectiles and arms the burst counting for its extras.</summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class Attack_FireProjectileBurst
        {
            /// <summary>
            /// __state keeps the outer creatingProjectile so a nested burst restores it in the
            /// finalizer. The field is ThreadStatic.
            /// </summary>
            private static void Prefix(Attack __instance, out Attack __state)
            {
                __state = creatingProjectile;
                creatingProjectile = IsProjectileAttack(__instance) ? __instance : null;
                inBurst = false;
                shotIndex = 0;
                countingBurst = false;
                if (Player.m_localPlayer == null || !IsLocal(__instance.m_character) || __instance.m_weapon == null) return;
                if (!IsProjectileAttack(__instance) || IsUtilityProjectile(__instance, __instance.m_weapon)) return;
                volleyNow = NextVolley();
                StatSet s = S;
                if (s == null || AdditionalShots(WeaponAffixes.For(__instance).Kind, s, __instance) <= 0) return;
                // Counting is armed only for the attack whose extras Attack.Start recorded; other
                // bursts fire as native.
                countingBurst = __instance == lastAttack && addedShots > 0;
                inBurst = countingBurst;
            }

            /// <summary>
            /// The finalizer runs even when the burst throws, so the burst flags can never be left
            /// armed for an unrelated Setup.
            /// </summary>
            private static void Finalizer(Attack __state)
            {
                creatingProjectile = __state;
                inBurst = false;
                countingBurst = false;
            }

            /// <summary>Pays ammo for the extra shots; cuts the shots it cannot pay for.</summary>
            internal static bool Charge(Player p, Attack attack, int shots)
            {
                ItemDrop.ItemData weapon = attack.m_weapon;
                string ammoType = weapon?.m_shared?.m_ammoType;
                if (string.IsNullOrEmpty(ammoType)) return true;
                Inventory inv = p.GetInventory();
                if (inv == null) return true;
                // The attack's own ammo is preferred; the equipped ammo is used only when its type
                // matches the weapon's.
                ItemDrop.ItemData ammo = attack.m_ammoItem;
                if (ammo?.m_shared == null)
                {
                    ItemDrop.ItemData equipped = p.GetAmmoItem();
                    if (equipped?.m_shared != null && equipped.m_shared.m_ammoType == ammoType) ammo = equipped;
                }
                if (ammo?.m_shared == null)
                {
                    Short(attack, shots);
                    return false;
                }
                float rotSave = AmmoSaveChance(weapon);
                // When AmmoRotation handles payment it reports both paid and saved shots. Shots
                // neither paid nor saved are cut from the attack.
                if (AmmoRotation.PayPlanned(p, attack, shots,
                    () => rotSave > 0f && UnityEngine.Random.value < rotSave, out int paid, out int saved))
                {
                    recoverable += paid;
                    if (paid + saved >= shots) return true;
                    Short(attack, shots - paid - saved);
                    return false;
                }
                int have = inv.CountItems(ammo.m_shared.m_name, -1, true);
                float save = AmmoSaveChance(weapon);
                int spend = 0;
                // Each extra shot rolls its save on its own, so with a 0.25 chance and 4 extras
                // about one is free on average.
                for (int i = 0; i < shots; i++)
                {
                    if (save <= 0f || UnityEngine.Random.value >= save) spend++;
                }
                int kept = shots - spend;
                int paidNow = Mathf.Clamp(spend, 0, Mathf.Max(0, have));
                // The attack's own stack pays first, then any other stack of the same name.
                // Payment is capped by how much ammo exists.
                int fromStack = inv.ContainsItem(ammo) ? Mathf.Min(paidNow, ammo.m_stack) : 0;
                if (fromStack > 0) inv.RemoveItem(ammo, fromStack);
                if (paidNow > fromStack) inv.RemoveItem(ammo.m_shared.m_name, paidNow - fromStack, -1, true);
                recoverable += paidNow;
                if (paidNow + kept >= shots) return true;
                Short(attack, shots - paidNow - kept);
                return false;
            }

            private static void Short(Attack attack, int missing)
            {
                if (missing <= 0) return;
                // Cutting shots never drops the count below the native shots (or below the current
                // count when that is already lower).
                attack.m_projectiles = Mathf.Max(Mathf.Min(nativeShots, attack.m_projectiles), attack.m_projectiles - missing);
                addedShots = Mathf.Max(0, addedShots - missing);
                if (addedShots == 0) lastAttack = null;
            }
        }

        /// <summary>Each shot past the first costs the attack's stamina and eitr again; what cannot be paid is not fired.</summary>
        [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
        private static class VolleyResources
        {
            private static void Postfix(Attack __instance)
            {
                // The spawn point is queried per shot while creating; this postfix runs only for
                // the local player's live, non-echo, non-utility attack.
                if (creatingProjectile != __instance || !IsLocal(__instance.m_character) || SpellEcho.Echoing ||
                    IsUtilityProjectile(__instance, __instance.m_weapon)) return;
                Player p = Player.m_localPlayer;
                float stamina = Mathf.Max(0f, __instance.GetAttackStamina());
                float eitr = Mathf.Max(0f, __instance.GetAttackEitr(p, __instance.m_weapon));
                float staminaCost = stamina * Mathf.Max(0f, Game.m_staminaRate);
                float eitrCost = eitr * Mathf.Max(0f, Game.m_eitrRate);
                // This staff pays for all its projectiles in the native cost; any other weapon's
                // first shot is native and each further one is charged here.
                int paidBy = __instance.m_weapon?.m_dropPrefab?.name == "PT_StaffStorm"
                    ? Mathf.Max(1, __instance.m_projectiles) : 1;
                int extra = Mathf.Max(0, __instance.m_projectiles - paidBy);
                // The 1e-05 tolerance lets a pool exactly equal to N costs afford N shots despite
                // float error. Shots beyond what stamina or eitr covers are dropped.
                if (staminaCost > 0f)
                    extra = Mathf.Min(extra, Mathf.Max(0, Mathf.FloorToInt((p.GetStamina() + 1e-05f) / staminaCost)));
                if (eitrCost > 0f)
                    extra = Mathf.Min(extra, Mathf.Max(0, Mathf.FloorToInt((p.GetEitr() + 1e-05f) / eitrCost)));
                __instance.m_projectiles = paidBy + extra;
                if (__instance == lastAttack)
                {
                    addedShots = Mathf.Max(0, __instance.m_projectiles - nativeShots);
                    // Ammo for the extras is paid once per attack, on its first burst only.
                    if (addedShots > 0 && __instance.m_projectileBurstsFired == 0)
                        Attack_FireProjectileBurst.Charge(p, __instance, addedShots);
                    countingBurst = addedShots > 0;
                    inBurst = countingBurst;
                }
                int charged = Mathf.Max(0, __instance.m_projectiles - paidBy);
                // Stamina and eitr are charged for the shots actually kept, after the cap.
                if (stamina > 0f && charged > 0) p.UseStamina(stamina * charged);
                if (eitr > 0f && charged > 0) p.UseEitr(eitr * charged);
            }
        }

        /// <summary>A hit built while a projectile is created counts as ranged, and takes the weapon's oils once.</summary>
        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        private static class ClassifyBeforeDamage
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(SEMan __instance, Skills.SkillType __0, ref HitData __1)
            {
                // Runs last so other ModifyAttack prefixes see the hit before it is marked ranged.
                // Oils are added only to a hit not already ranged, so they apply once.
                if (creatingProjectile == null || __1 == null || __instance.m_character != creatingProjectile.m_character) return;
                if (!__1.m_ranged) Oils.AddTo(__1, creatingProjectile.m_weapon);
                __1.m_ranged = true;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
        private static class ItemData_GetWeaponLoadingTime
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Reload time is divided by the shot speed, the same factor ReloadTime uses, so
                // the timer and the displayed time agree.
                if (__result <= 0f || __instance?.m_shared == null || !__instance.m_shared.m_attack.m_requiresReload) return;
                __result /= ShotSpeed(__instance, S);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
        private static class Humanoid_GetAttackDrawPercentage
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                // Only a partial draw is sped up; 0 and 1 pass through so start and full draw keep
                // their native meaning.
                if (__result <= 0f || __result >= 1f || !IsLocal(__instance)) return;
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (IsUtilityProjectile(weapon?.m_shared?.m_attack, weapon)) return;
                __result = Mathf.Clamp01(__result * ShotSpeed(weapon, S));
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        private static class ItemData_GetDrawStaminaDrain
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__result <= 0f || S == null) return;
                WeaponProfile p = WeaponAffixes.For(__instance, true);
                float bonus = S.Get(Stat.CostPct, Subjects.Of(Subject.Draw).Slotted())
                    + CombatCategories.StaminaBonus(p.Combat, S) + WeaponAffixes.CostBonus(p, S);
                // A zero bonus leaves the drain untouched.
                if (bonus != 0f)
                    __result *= CombatCategories.AdditionalCostFactor(S.Get(Stat.CostPct, Subjects.Of(Subject.Attack)), bonus);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawEitrDrain")]
        private static class ItemData_GetDrawEitrDrain_Cast
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__result <= 0f || S == null || __instance?.m_shared == null) return;
                WeaponProfile p = WeaponAffixes.For(__instance, true);
                if (p.Combat != CombatCategory.Spell) return;
                __result *= 1f + StatText.Clamp(Stat.EitrCostPct,
                    S.Get(Stat.EitrCostPct, Subjects.WeaponOnly(p))
                    + S.Get(Stat.CostPct, Subjects.Of(Subject.Cast).Slotted())
                    + WeaponAffixes.CostBonus(p, S)
                    + CombatCategories.BareCost(S));
            }
        }

        /// <summary>Brackets the native ammo use so the removal below can be saved.</summary>
        [HarmonyPatch(typeof(Attack), "UseAmmo")]
        private static class Attack_UseAmmo
        {
            private static void Prefix(Attack __instance)
            {
                // While usingAmmo is set, the RemoveItem patch may skip the removal; the flag is
                // cleared in both Postfix and Finalizer so it never leaks past this call.
                usingAmmo = IsLocal(__instance.m_character) && !IsUtilityProjectile(__instance, __instance.m_weapon);
                ammoSaved = false;
                ammoWeapon = __instance.m_weapon;
                // The recovery count resets per use: 1 when ammo was truly removed, 0 when it was
                // saved.
                if (usingAmmo) recoverable = 0;
            }

            private static void Postfix(Attack __instance, bool __result)
            {
                if (usingAmmo && __result && !ammoSaved && __instance.m_ammoItem != null) recoverable = 1;
                usingAmmo = false;
            }

            private static Exception Finalizer(Exception __exception)
            {
                usingAmmo = false;
                return __exception;
            }
        }

        /// <summary>Skips the ammo removal on a save roll.</summary>
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class Inventory_RemoveItem
        {
            private static bool Prefix(ref bool __result)
            {
                if (!usingAmmo) return true;
                float chance = AmmoSaveChance(ammoWeapon);
                // A save reports success without removing anything, so the native UseAmmo goes on
                // as if it had paid.
                if (chance <= 0f || UnityEngine.Random.value >= chance) return true;
                __result = true;
                ammoSaved = true;
                return false;
            }
        }

        /// <summary>Spreads the extra shots of a burst and gives each shot its pierce, chain and bounce.</summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Projectile_Setup
        {
            /// <summary>
            /// __state is the shot's index in the burst, or -1 when the burst is not counted; the
            /// postfix uses it to tell native shots from extras.
            /// </summary>
            private static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item, out int __state)
            {
                __state = -1;
                if (!IsLocal(owner)) return;
                if (IsUtilityProjectile(creatingProjectile, item ?? creatingProjectile?.m_weapon) || !(inBurst || countingBurst)) return;
                int index = shotIndex++;
                __state = index;
                // With 2 native shots, indices 0 and 1 are native (extra ≤ 0) and keep their aim;
                // index 2 is the first extra.
                int extra = index - Mathf.Max(1, nativeShots) + 1;
                if (!inBurst || extra <= 0) return;
                Vector3 dir = velocity.normalized;
                // A shot fired straight up has no horizontal right vector; world right stands in
                // so the cone axes stay defined.
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                right = right.sqrMagnitude < 0.0001f ? Vector3.right : right.normalized;
                Vector3 up = Vector3.Cross(dir, right);
                Attack attack = creatingProjectile ?? lastAttack;
                // The cone comes from an explicit burst spread first, then the bomb spread, then
                // the accuracy-scaled volley spread widened by how early the draw was released.
                float cone = ownSpread > 0f ? ownSpread
                    : BombAttack(attack) ? BombSpread
                    : VolleySpread(S, attack) * DrawWiden(attack, velocity.magnitude);
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * cone;
                Vector3 aim = Quaternion.AngleAxis(jitter.x, up) * Quaternion.AngleAxis(jitter.y, right) * dir;
                // Extras vary their speed by ±6% so they don't land as one stacked hit.
                velocity = aim * (velocity.magnitude * (1f + UnityEngine.Random.Range(-SpeedJitter, SpeedJitter)));
                __instance.transform.rotation = Quaternion.LookRotation(aim);
            }

            private static void Postfix(Projectile __instance, Character owner, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo, int __state)
            {
                if (!IsLocal(owner) || hitData == null) return;
                if (IsUtilityProjectile(creatingProjectile, item ?? creatingProjectile?.m_weapon)) return;
                hitData.m_ranged = true;
                // Extra shots were paid separately in Charge, and none of them drops its own ammo
                // back.
                if (countingBurst && __state >= nativeShots)
                {
                    __instance.m_spawnItem = null;
                    __instance.m_respawnItemOnHit = false;
                }
                // A copy from Spawn already carries ProjMods; stopping here keeps copies from
                // rolling recovery, pierce, chain or bounce again.
                if (__instance.GetComponent<ProjMods>() != null) return;
                StatSet s = S;
                if (s == null) return;
                // Each shot paid with ammo uses up one recovery slot, so recovered arrows never
                // outnumber the arrows spent.
                if (ammo?.m_shared != null && recoverable > 0)
                {
                    recoverable--;
                    float recover = StatText.Clamp(Stat.ArrowRecoverChance, s.Get(Stat.ArrowRecoverChance));
                    if (recover > 0f && UnityEngine.Random.value < recover)
                    {
                        ItemDrop.ItemData copy = ammo.Clone();
                        copy.m_stack = 1;
                        __instance.m_spawnItem = copy;
                        __instance.m_respawnItemOnHit = true;
                    }
                }
                WeaponKind kind = item != null ? WeaponAffixes.For(item, true).Kind : WeaponKind.None;
                // Pierce is rolled only for crossbows; every other kind starts with no pierce.
                int pierce = kind == WeaponKind.Crossbows
                    ? Rolled(s, Stat.ProjectilePierce, Stat.ProjectilePierceChance, kind) : 0;
                int chain = Rolled(s, Stat.ProjectileChain, Stat.ProjectileChainChance, kind);
                int bounce = Rolled(s, Stat.ProjectileBounce, Stat.ProjectileBounceChance, kind);
                // Only spell shots join a volley, so only they get the one-hit-per-target rule in
                // OnHit.
                int volley = kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic ? volleyNow : 0;
                // The component is added only when it does something, so plain shots keep native
                // behaviour.
                if (pierce <= 0 && chain <= 0 && bounce <= 0 && volley == 0 && !TargetPierce.Any(s)) return;
                ProjMods pm = __instance.gameObject.AddComponent<ProjMods>();
                pm.Pierce = pierce;
                pm.Chain = chain;
                pm.Bounce = bounce;
                pm.Volley = volley;
                pm.Kind = kind;
            }
        }

        /// <summary>On impact a modded shot pierces, chains, bounces or returns through fresh copies.</summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Projectile_OnHit
        {
            private const float Restitution = 0.55f;
            private const float MinBounceSpeed = 7f;
            private const float BombRestitution = 0.78f;
            private const float BombMinBounceSpeed = 3.5f;
            private const float MinCopyLife = 0.3f;

            /// <summary>
            /// __state captures ttl before the native OnHit, which may zero it; the postfix hands
            /// that remaining life to the copies.
            /// </summary>
            private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, out float __state, bool __runOriginal)
            {
                __state = __instance.m_ttl;
                ProjMods pm = __instance.GetComponent<ProjMods>();
                if (pm == null || collider == null || !__runOriginal) return __runOriginal;
                GameObject hitObject = Projectile.FindHitObject(collider);
                // A bomb that can still bounce is unstuck from the surface, so the native hit does
                // not pin it in place.
                if (!water && pm.Bounce > 0 && IsBomb(__instance) && BombBouncesOff(hitObject) &&
                    Bounced(__instance, hitPoint, normal, out _, out _))
                {
                    pm.BounceTouch = true;
                    __instance.m_stayAfterHitStatic = false;
                    __instance.m_stayAfterHitDynamic = false;
                    __instance.m_attachToClosestBone = false;
                    __instance.m_attachToRigidBody = false;
                }
                // A copy skips the object it was spawned out of; otherwise it would hit the same
                // target again at birth.
                if (pm.Ignore != null && hitObject == pm.Ignore) return false;
                // In a spell volley each target takes only one shot unless the shotgun stat is
                // held; later shots from the same volley pass through without hitting.
                if (pm.Volley != 0 && !Shotgun && hitObject != null)
                {
                    Character c = hitObject.GetComponentInParent<Character>();
                    if (c != null && VolleyHas(pm.Volley, c)) return false;
                }
                return true;
            }

            [HarmonyPriority(Priority.First)]
            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, float __state, bool __runOriginal)
            {
                // Spark projectiles are steered by Spark, not copied here.
                if (!__runOriginal || __instance.GetComponent<SparkHits>() != null) return;
                ProjMods pm = __instance.GetComponent<ProjMods>();
                // Handled guards against a second OnHit on the same projectile spawning a second
                // set of copies.
                if (pm == null || pm.Handled || water || collider == null) return;
                if (!__instance.m_didHit) return;
                float ttlLeft = __state;
                GameObject hitObject = Projectile.FindHitObject(collider);
                Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
                // Hits on nothing, on the owner or on a player do not chain through characters.
                // They may link to a created target or ricochet instead.
                if (target == null || target == __instance.m_owner || target.IsPlayer())
                {
                    CreatedTarget created = hitObject != null ? hitObject.GetComponent<CreatedTarget>() : null;
                    if (target == null && created != null && pm.Chain > 0 && ChainCreated)
                    {
                        pm.Handled = true;
                        var skip = pm.Created != null ? new HashSet<GameObject>(pm.Created) : new HashSet<GameObject>();
                        skip.Add(created.gameObject);
                        Vector3 fwd = __instance.m_vel.sqrMagnitude > 0.01f ? __instance.m_vel.normalized : __instance.transform.forward;
                        // Link speed is at least 20 so a slowed shot can still reach a target
                        // within ChainRange.
                        float linkSpeed = Mathf.Max(__instance.m_vel.magnitude, 20f);
                        if (NextLink(hitPoint, __instance.m_owner, pm.Hit, skip, linkSpeed, __instance.m_gravity, fwd, out Vector3 link))
                            Spawn(__instance, pm, hitPoint + link * 0.7f, link * linkSpeed, created.gameObject,
                                0, pm.Chain - 1, pm.Bounce, ChainStep, ttlLeft, pm.Hit, skip);
                        return;
                    }
                    if (target == null && pm.Bounce > 0 && !pm.Returning)
                        Ricochet(__instance, pm, hitPoint, normal, ttlLeft);
                    return;
                }
                VolleyAdd(pm.Volley, target);
                pm.Handled = true;
                Vector3 dir = __instance.m_vel.sqrMagnitude > 0.01f ? __instance.m_vel.normalized : __instance.transform.forward;
                float speed = Mathf.Max(__instance.m_vel.magnitude, 20f);
                // The hit set is copied per branch so a pierce copy and a chain copy don't share
                // each other's later targets.
                var hit = pm.Hit != null ? new HashSet<Character>(pm.Hit) : new HashSet<Character>();
                hit.Add(target);
                int chain = pm.Chain;
                // TargetPierce passes through without spending a pierce charge. An ordinary pierce
                // spends one. Either pierce copy drops its chain whenever a chain link is spawned
                // below, so the same hit never chains twice.
                if (TargetPierce.At(S, pm.Kind, target) > 0)
                    Spawn(__instance, pm, hitPoint + dir * 0.7f, dir * speed, target.gameObject,
                        pm.Pierce, chain > 0 ? 0 : pm.Chain, pm.Bounce, 1f, ttlLeft, hit, null);
                else if (pm.Pierce > 0)
                    Spawn(__instance, pm, hitPoint + dir * 0.7f, dir * speed, target.gameObject,
                        pm.Pierce - 1, chain > 0 ? 0 : pm.Chain, pm.Bounce, 1f, ttlLeft, hit, null);
                // A chain link carries no pierce and loses damage by ChainStep.
                if (chain > 0 && NextLink(hitPoint, __instance.m_owner, hit, pm.Created, speed, __instance.m_gravity, dir, out Vector3 next))
                    Spawn(__instance, pm, hitPoint + next * 0.7f, next * speed, target.gameObject,
                        0, chain - 1, pm.Bounce, ChainStep, ttlLeft, hit, pm.Created);
            }

            /// <summary>The reflected velocity off a surface, if it is still fast enough to fly on.</summary>
            private static bool Bounced(Projectile p, Vector3 hitPoint, Vector3 normal, out Vector3 refl, out Vector3 n)
            {
                // Returns false when the shot is too slow (under 1 m/s) or the reflection falls
                // under the minimum bounce speed.
                refl = Vector3.zero;
                n = normal;
                Vector3 vel = p.m_vel;
                if (vel.sqrMagnitude < 1f) return false;
                Vector3 dir = vel.normalized;
                // A degenerate normal is rebuilt by casting a short ray back along the flight,
                // falling back to facing straight against the shot.
                if (n.sqrMagnitude < 0.01f)
                {
                    n = -dir;
                    if (Physics.Raycast(hitPoint - dir * 0.6f, dir, out RaycastHit surface, 1.4f,
                        LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle")))
                        n = surface.normal;
                }
                n = n.normalized;
                // The normal is flipped to face the incoming shot so Reflect bounces it away from
                // the surface instead of through it.
                if (Vector3.Dot(n, dir) > 0f) n = -n;
                bool bomb = IsBomb(p);
                refl = Vector3.Reflect(vel, n) * (bomb ? BombRestitution : Restitution);
                // Bombs always leave with at least 2.5 m/s of lift so they hop rather than skid
                // along the ground.
                if (bomb && refl.y < 2.5f) refl.y = 2.5f;
                return refl.magnitude >= (bomb ? BombMinBounceSpeed : MinBounceSpeed);
            }

            internal static void TestRicochet(Projectile p, Vector3 hitPoint, Vector3 normal)
            {
                ProjMods pm = p?.GetComponent<ProjMods>();
                if (pm != null) Ricochet(p, pm, hitPoint, normal, p.m_ttl);
            }

            /// <summary>
            /// The bounce order is: a return on the last bounce when the player has it, then a wall
            /// chain on a tunable roll, then a plain reflection. Each path sets Handled and spawns
            /// exactly one copy.
            /// </summary>
            private static void Ricochet(Projectile p, ProjMods pm, Vector3 hitPoint, Vector3 normal, float ttlLeft)
            {
                if (!Bounced(p, hitPoint, normal, out Vector3 refl, out Vector3 n)) return;
                bool bomb = IsBomb(p);
                StatSet s = S;
                float step = !bomb ? RicochetStep : BombCopyPower(s?.Has(Stat.BombBounceBurst) ?? false);
                // Bombs keep at least three seconds after a bounce so the fuse still has time to
                // land.
                float life = bomb ? Mathf.Max(ttlLeft, 3f) : ttlLeft;
                pm.Handled = true;
                Vector3 from = hitPoint + n * 0.25f;
                // The copy keeps at least 80% of the incoming speed, so restitution alone cannot
                // slow a bounce to a crawl. For example, 40 m/s in gives at least 32 m/s out.
                float speed = Mathf.Max(refl.magnitude, p.m_vel.magnitude * 0.8f);
                // The return only fires on the final bounce (Bounce == 1) and carries no bounce of
                // its own, so a returning shot cannot bounce again.
                if (pm.Bounce == 1 && !pm.NoReturn && s?.Has(Stat.ProjectileReturn) == true &&
                    p.m_owner != null && !p.m_owner.IsDead())
                {
                    Vector3 back = AimPoint(from, p.m_owner.GetCenterPoint(), speed, p.m_gravity, refl.normalized);
                    ProjMods copy = Spawn(p, pm, from, back * speed, null, pm.Pierce, pm.Chain, 0, step,
                        Mathf.Max(life, 2f), pm.Hit, pm.Created);
                    if (copy != null) copy.Returning = true;
                    WaveFx.Play(WaveFx.Cue.Redirect, hitPoint, n, 0.6f);
                    return;
                }
                if (s?.Has(Stat.ProjectileWallChain) == true &&
                    UnityEngine.Random.value < Tunables.Of("projectile.wall-chain-chance") &&
                    NextLink(from, p.m_owner, pm.Hit, pm.Created, speed, p.m_gravity, refl.normalized, out Vector3 link))
                {
                    Spawn(p, pm, from, link * speed, null, pm.Pierce, pm.Chain, pm.Bounce - 1, step, life, pm.Hit, pm.Created);
                    WaveFx.Play(WaveFx.Cue.Redirect, hitPoint, link, 0.6f);
                    return;
                }
                Spawn(p, pm, from, refl, null, pm.Pierce, pm.Chain, pm.Bounce - 1, step, life, pm.Hit, pm.Created);
            }

            private static bool ChainCreated => S?.Has(Stat.ProjectileChainCreated) ?? false;

            /// <summary>Direction to the next chain link: the nearest hostile, or a created target when that is nearer.</summary>
            private static bool NextLink(Vector3 from, Character owner, HashSet<Character> hit, HashSet<GameObject> created,
                float speed, float gravity, Vector3 fallback, out Vector3 dir)
            {
                // When no link is found, the method returns false and dir keeps the fallback.
                dir = fallback;
                NearestTargets(from, owner, ChainRange, Splits);
                Splits.RemoveAll(c => (hit != null && hit.Contains(c)) || !Reachable(from, c));
                Character next = Splits.Count > 0 ? Splits[0] : null;
                Splits.Clear();
                CreatedTarget made = null;
                if (ChainCreated)
                {
                    made = CreatedTargets.NearestFor(from, ChainRange, created);
                    if (made != null)
                    {
                        Vector3 to = made.transform.position + Vector3.up * 0.3f - from;
                        float dist = to.magnitude;
                        // A created target behind terrain or placed pieces is dropped, just as
                        // Reachable drops characters.
                        if (dist > 0.5f && Physics.Raycast(from, to / dist, dist - 0.4f, Solids, QueryTriggerInteraction.Ignore))
                            made = null;
                    }
                }
                if (next == null && made == null) return false;
                // The nearer of the hostile and the created target wins, compared by squared
                // distance.
                if (made != null && (next == null ||
                    (made.transform.position - from).sqrMagnitude < (next.GetCenterPoint() - from).sqrMagnitude))
                    dir = AimPoint(from, made.transform.position + Vector3.up * 0.3f, speed, gravity, fallback);
                else
                    dir = AimDir(from, next, speed, gravity, fallback);
                return true;
            }

            /// <summary>A spark turns toward the next hostile it has not touched, losing a chain link.</summary>
            internal static void Spark(Projectile src, Character target)
            {
                ProjMods pm = src.GetComponent<ProjMods>();
                // Only the local player's sparks are steered, matching where ProjMods is added.
                if (pm == null || !IsLocal(src.m_owner) || target == null) return;
                Vector3 dir = src.m_vel.sqrMagnitude > 0.01f ? src.m_vel.normalized : src.transform.forward;
                float speed = src.m_vel.magnitude;
                Vector3 point = src.transform.position;
                if (pm.Chain > 0)
                {
                    NearestTargets(point, src.m_owner, ChainRange, Splits);
                    SparkHits hits = src.GetComponent<SparkHits>();
                    Splits.RemoveAll(c => c == target || !Reachable(point, c) || (hits != null && hits.Targets.Contains(c)));
                    if (Splits.Count > 0)
                    {
                        // Gravity 0: a spark is aimed straight at its next target.
                        src.m_vel = AimDir(point, Splits[0], speed, 0f, dir) * speed;
                        // The spark itself is redirected and weakened in place rather than copied;
                        // each redirect spends one link.
                        src.m_damage.Modify(ChainStep);
                        pm.Chain--;
                    }
                    Splits.Clear();
                }
            }

            /// <summary>A fresh copy of the shot from its prefab, carrying the hit data scaled by <paramref name="step"/>.</summary>
            private static ProjMods Spawn(Projectile src, ProjMods pm, Vector3 pos, Vector3 vel, GameObject ignore,
                int pierce, int chain, int bounce, float step, float ttlLeft, HashSet<Character> hit,
                HashSet<GameObject> created = null)
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return null;
                string name = src.gameObject.name;
                // Instantiated objects carry a "(Clone)" suffix; the prefab lookup needs the bare
                // name.
                int clone = name.IndexOf("(Clone)");
                if (clone >= 0) name = name.Substring(0, clone);
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null) return null;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(vel.normalized));
                Projectile proj = go.GetComponent<Projectile>();
                if (proj == null)
                {
                    scene.Destroy(go);
                    return null;
                }
                // A copy never drops or respawns ammo and never fires its ttl spawn, so one arrow
                // cannot turn into several recovered items.
                proj.m_respawnItemOnHit = false;
                proj.m_spawnItem = null;
                proj.m_spawnOnTtl = false;
                HitData original = src.m_originalHitData;
                var hitData = new HitData();
                hitData.m_damage = src.m_damage.Clone();
                hitData.m_damage.Modify(step);
                hitData.m_pushForce = src.m_attackForce;
                hitData.m_backstabBonus = src.m_backstabBonus;
                hitData.m_statusEffectHash = src.m_statusEffectHash;
                hitData.m_skill = src.m_skill;
                // Copies raise no skill; only the original hit trains the shooter.
                hitData.m_skillRaiseAmount = 0f;
                hitData.m_dodgeable = src.m_dodgeable;
                hitData.m_blockable = src.m_blockable;
                hitData.m_hitType = src.m_hitType;
                hitData.m_ranged = true;
                if (original != null)
                {
                    hitData.m_toolTier = original.m_toolTier;
                    hitData.m_itemLevel = original.m_itemLevel;
                    hitData.m_skillLevel = original.m_skillLevel;
                    hitData.m_variant = original.m_variant;
                }
                hitData.SetAttacker(src.m_owner);
                ProjMods copy = go.AddComponent<ProjMods>();
                copy.Continuation = true;
                copy.Pierce = pierce;
                copy.Chain = chain;
                copy.Bounce = bounce;
                copy.Ignore = ignore;
                // DamageMult compounds along the chain: two chain links give 0.75 × 0.75 = 0.5625
                // of the first shot.
                copy.DamageMult = pm.DamageMult * step;
                copy.Hit = hit;
                copy.Created = created;
                copy.NoReturn = pm.NoReturn;
                // A copy cannot outlive the shot it continues, but gets at least MinCopyLife so a
                // late bounce still flies. For example, a prefab ttl of 10 and 0.1 s left gives
                // 0.3 s.
                if (ttlLeft > 0f && proj.m_ttl > 0f)
                    proj.m_ttl = Mathf.Min(proj.m_ttl, Mathf.Max(ttlLeft, MinCopyLife));
                // A spark copy takes its life from the source's current ttl, overriding the clamp
                // above, and inherits the targets already touched so it never sparks back onto
                // them.
                if (src.GetComponent<SparkHits>() is SparkHits sparks)
                {
                    proj.m_ttl = SparkRemainingLife(src.m_ttl);
                    SparkHits copyHits = go.GetComponent<SparkHits>();
                    if (copyHits != null)
                    {
                        foreach (Character c in sparks.Targets) copyHits.Targets.Add(c);
                    }
                }
                CriticalHits.Inherit(src, hitData);
                // Setup runs the Setup patch on the copy; the copy already carries ProjMods, so
                // that patch returns before adding a second one or rolling pierce, chain and
                // bounce again.
                proj.Setup(src.m_owner, vel, src.m_hitNoise, hitData, src.m_weapon, src.m_ammo);
                if (src.GetComponent<Ballista.BallistaShot>() is Ballista.BallistaShot shot)
                {
                    proj.m_noDamageFriendly = false;
                    var copyShot = go.AddComponent<Ballista.BallistaShot>();
                    copyShot.From = shot.From;
                    copyShot.Damage = shot.Damage;
                }
                // Clearing the start point makes the copy measure its flight from the spawn
                // position, not from the original shooter.
                proj.m_haveStartPoint = false;
                proj.m_startPoint = pos;
                ThrownWeapons.CopyVisual(src, proj);
                ThrownFlight.HandOff(src, proj);
                return copy;
            }
        }
    }
}
