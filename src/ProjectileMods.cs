/*
 * Extends ranged attacks with stat-driven extra projectiles, projectile speed, scatter, ammo and
 * resource costs, and pierce, chain and bounce copies, by hooking the game's attack and projectile
 * calls through Harmony. Attack.Start rolls the added shots and records nativeShots, addedShots
 * and lastAttack. FireProjectileBurst then marks the attack being fired in creatingProjectile.
 * GetProjectileSpawnPoint trims the extras to what stamina and eitr can pay and charges their
 * ammo. Projectile.Setup scatters shots past the native count and attaches a ProjMods component,
 * and Projectile.OnHit turns that component's counts into new copies. All of these share static
 * fields, so within one attack the hooks must run in that order.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class ProjectileMods
    {
        /// <summary>
        /// Chain copies multiply damage by ChainStep times the node's ChainMore, so two links at
        /// ChainMore 1 leave 0.75 x 0.75 = 0.5625 of the first shot.
        /// </summary>
        public const float ChainStep = 0.75f; // damage per chained split (x0.75)
        /// <summary>
        /// Only non-bomb ricochets use this step. Bombs take BombCopyPower, and each copy's
        /// DamageMult compounds the step again.
        /// </summary>
        public const float RicochetStep = 0.9f; // damage per off-wall copy (x0.9)
        /// <summary>
        /// The same radius limits characters, created targets and chain spheres in NextChainTarget,
        /// NextLink and Spark.
        /// </summary>
        public const float ChainRange = 14f; // metres to the next split target
        // Copies from a target-less hit: struck geometry.
        public const float CopyRestitution = 0.55f; // velocity kept after a bounce
        public const float CopyMinBounceSpeed = 7f; // below this the copy just ends

        /// <summary>
        /// Cache of the chance roll for one attack. Attack.Start, ApplyShotBonuses and the burst
        /// prefix all call AdditionalShots for the same Attack, and the cache makes them agree on
        /// the count.
        /// </summary>
        static Attack chanceFor;
        static int chanceShots;
        /// <summary>
        /// Volley id handed to Volleys.Join in the Setup postfix. Zero means the shot joins no
        /// volley, and Attack.Start resets it before deciding.
        /// </summary>
        static int volleyNow;
        /// <summary>
        /// Cone set by OpenBurst. When it is positive it replaces the bomb cone and the draw-scaled
        /// cone in the Setup prefix.
        /// </summary>
        static float ownSpread;
        [ThreadStatic]
        static Attack creatingProjectile;
        /// <summary>
        /// While set, every Setup call past the native count scatters its shot.
        /// </summary>
        static bool inBurst;
        /// <summary>
        /// Counts Setup calls within one burst and is reset each time a burst opens.
        /// </summary>
        static int shotIndex;
        /// <summary>
        /// Nonzero only while a non-player attacker fires with trinket extra shots added. It holds
        /// that attacker's own shot count.
        /// </summary>
        static int creatureNativeShots;
        /// <summary>
        /// Set by Attack.Start to the attack that rolled added shots, so later hooks can tell the
        /// same attack by reference.
        /// </summary>
        static Attack lastAttack;
        /// <summary>
        /// Projectile count before bonuses were applied. Shots at or past this index are treated as
        /// added.
        /// </summary>
        static int nativeShots;
        static int addedShots;
        /// <summary>
        /// True only for a burst of lastAttack with added shots. Those added shots drop no item,
        /// while OpenBurst bursts leave item drops alone.
        /// </summary>
        static bool countingBurst;
        /// <summary>
        /// Layer mask cache. Zero means it has not been built yet.
        /// </summary>
        static int solids;
        /// <summary>
        /// Running total of the stamina charged for shots beyond the native count. It is added to
        /// in the spawn-point postfix.
        /// </summary>
        public static float ExtraStaminaPaid;
        /// <summary>
        /// These three fields open a window during Attack.UseAmmo in which Inventory.RemoveItem may
        /// skip the removal.
        /// </summary>
        static bool usingAmmo;
        static bool ammoSaved;
        static ItemDrop.ItemData ammoWeapon;
        /// <summary>
        /// Number of paid rounds that can still come back. Each projectile set up with ammo takes
        /// one from it.
        /// </summary>
        static int recoverable;

        /// <summary>
        /// Scatter draws a point inside a circle of this radius in degrees, then applies it as yaw
        /// and pitch. AccuracyFactor and DrawWiden scale it first.
        /// </summary>
        public const float Spread = 4f;      // degrees of cone, each axis
        /// <summary>
        /// Each scattered shot's speed is multiplied by a random factor between 0.94 and 1.06.
        /// </summary>
        public const float SpeedJitter = 0.06f;
        public const float SnapWiden = 3f; // a snap's shot goes x3 as wide as a full pull's
        public const float BombSpread = 12f;
        public const float BombFallSpread = 50f;
        /// <summary>
        /// Damage factor of a bomb's bounce copy when the BombBounceBurst stat is absent.
        /// </summary>
        public const float BombTouchStep = 0.85f;

        /// <summary>
        /// Null when no progress is loaded, and most members below then return a neutral value.
        /// </summary>
        static StatSet S { get { return Progress.Current?.Stats; } }

        static bool IsLocal(Character c)
        {
            return c != null && c == Player.m_localPlayer;
        }

        public static bool IsProjectileAttack(Attack a)
        {
            // Trigger-projectile attacks count as projectile attacks, but attacks that place their
            // projectile without velocity do not.
            return a != null && (a.m_attackType == Attack.AttackType.Projectile
                || a.m_attackType == Attack.AttackType.TriggerProjectile) && !PutsInPlace(a);
        }

        public static bool PutsInPlace(Attack a)
        {
            // A projectile whose maximum and minimum launch velocities are both at most 0.01 is
            // spawned in place rather than fired.
            return a != null && a.m_attackProjectile != null
                && a.m_projectileVel <= 0.01f && a.m_projectileVelMin <= 0.01f;
        }

        // True when this attack should roll the added shots.
        public static bool FiresProjectile(Attack a, ItemDrop.ItemData weapon)
        {
            // An attack without its own projectile prefab still qualifies when the weapon names an
            // ammo type, since the shot then comes from the ammo.
            return IsProjectileAttack(a) && !IsUtilityProjectile(a, weapon)
                && (a.m_attackProjectile != null
                || !string.IsNullOrEmpty(weapon?.m_shared?.m_ammoType));
        }

        // fishing and harpoon shots ride inside projectile attacks, but are tools, never projectiles
        internal static bool IsUtilityProjectile(Attack a, ItemDrop.ItemData weapon)
        {
            // Fishing rods and anything Gear.State reports as a harpoon or hook are excluded from
            // every bonus that checks this.
            return IsFishingRod(a, weapon) || PassiveTree.Gear.State.IsHarpoonOrHook(weapon);
        }

        public static bool IsFishingRod(Attack a, ItemDrop.ItemData weapon)
        {
            ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
            if (shared == null)
                return false;
            // Bait ammo is enough to identify a rod without looking at the projectile.
            if (shared.m_ammoType == "$item_fishingbait")
                return true;
            // Without an attack, the weapon's primary attack supplies the projectile, and a
            // FishingFloat component on it marks a rod.
            GameObject proj = a?.m_attackProjectile ?? shared.m_attack?.m_attackProjectile;
            return proj != null && proj.GetComponent<FishingFloat>() != null;
        }

        public static bool IsFishingRod(ItemDrop.ItemData.SharedData shared)
        {
            // Same rule as the overload above, read from shared item data alone.
            if (shared == null)
                return false;
            if (shared.m_ammoType == "$item_fishingbait")
                return true;
            GameObject proj = shared.m_attack?.m_attackProjectile;
            return proj != null && proj.GetComponent<FishingFloat>() != null;
        }

        public static Subject KindOf(WeaponKind kind)
        {
            // Maps a weapon kind to its ammo subject. Kinds without one give None and add no row
            // in Of.
            switch (kind)
            {
                case WeaponKind.Bows: return Subject.Arrow;
                case WeaponKind.Crossbows: return Subject.Bolt;
                case WeaponKind.Bombs: return Subject.Bombs;
                default: return Subject.None;
            }
        }

        static bool InChargeSafe()
        {
            // Any exception from ChargedAttacks.InCharge is treated as not charging, so stat sums
            // never throw here.
            try { return ChargedAttacks.InCharge; }
            catch (Exception) { return false; }
        }

        public static float Of(StatSet s, Stat stat, WeaponKind kind)
        {
            return Of(s, stat, kind, false);
        }

        // bucket => the rows sum as the card groups them.
        public static float Of(StatSet s, Stat stat, WeaponKind kind, bool bucket)
        {
            // Sums a stat over every row that applies to a projectile of this kind. The bucket
            // flag chooses StatSet.Total instead of StatSet.Get for each row.
            if (s == null)
                return 0f;
            Func<Subjects, float> of = delegate (Subjects d)
                {
                    return bucket ? s.Total(stat, d) : s.Get(stat, d);
                };
            // The untagged row plus the Projectile row apply to every kind.
            float v = of(Subjects.None)
                + of(Subjects.Of(Subject.Projectile).Slotted());
            Subject ag = KindOf(kind);
            if (ag != Subject.None)
                v += of(Subjects.Of(ag).Slotted());
            // The kind's own subject is skipped when it equals the ammo subject, so the same row
            // is not added twice.
            Subject ck = Subjects.OfKind(kind);
            if (ck != Subject.None && ck != ag)
                v += of(Subjects.Of(ck).Slotted());
            // Magic kinds also take the Projectile, Spell and Cast row, which counts only where
            // Spell is required.
            if (kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic)
                v += of(Subjects.Of(Subject.Projectile, Subject.Spell, Subject.Cast)
                    .Require(Subject.Spell));
            // While a staff spell is casting, the slotted SpellGem rows join the sum.
            if (StaffSpells.Casting != null)
                v += of(Subjects.Of(Subject.SpellGem).Slotted()
                    .Require(Subject.SpellGem));

            // In charge the command's own bonuses flow into its projectiles.
            if (InChargeSafe())
            {
                // The charged set gathers the kind's subjects, plus Spell and Cast for magic.
                // Requiring ChargedAttack keeps untagged rows from being counted a second time.
                Subjects cs = Subjects.Of(Subject.Projectile, Subject.ChargedAttack, Subject.Attack);
                if (ag != Subject.None)
                    cs.Add(ag);
                if (ck != Subject.None)
                    cs.Add(ck);
                if (kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic)
                {
                    cs.Add(Subject.Spell);
                    cs.Add(Subject.Cast);
                }
                v += of(cs.Require(Subject.ChargedAttack));
            }
            return v;
        }

        // Whole part plus a chance of the next.
        public static int Overflow(float chance)
        {
            return Overflow(chance, UnityEngine.Random.value);
        }

        public static int Overflow(float chance, float roll)
        {
            // The negated test also returns 0 for NaN as well as for zero and negative chances.
            if (!(chance > 0f))
                return 0;
            // Example: chance 1.3 gives one whole shot plus one more when the roll is below 0.3,
            // so a roll of 0.2 gives 2 and a roll of 0.5 gives 1. A chance of 2.0 always gives
            // exactly 2.
            int whole = Mathf.FloorToInt(chance);
            return whole + (roll < chance - whole ? 1 : 0);
        }

        // Additional projectiles: whole rows plus the overflow chance, for any kind.
        public static int Rolled(StatSet s, Stat flat, Stat chance, WeaponKind kind)
        {
            // The flat rows are counted by Discrete.Count and the chance rows are rolled once. The
            // sum is clamped at zero, so negative rows never take shots away.
            return Mathf.Max(0, Discrete.Count(Of(s, flat, kind))
                + Overflow(Of(s, chance, kind)));
        }

        public static int Rolled(StatSet s, Stat flat, Stat chance, WeaponKind kind, Subjects? extra)
        {
            if (s == null)
                return 0;
            float f = Of(s, flat, kind), c = Of(s, chance, kind);
            // When given, the extra subjects add the skill gem's own flat and chance rows on top
            // of the weapon-wide sum.
            if (extra != null)
            {
                f += s.Get(flat, extra.Value);
                c += s.Get(chance, extra.Value);
            }
            return Mathf.Max(0, Discrete.Count(f) + Overflow(c));
        }

        static int GemRolled(Gems.Node n, Stat flat, Stat chance)
        {
            // A gem node's rows alone set the count, with no weapon-wide rows.
            return Mathf.Max(0, Discrete.Count(SkillReach.ShotRows(n, flat))
                + Overflow(SkillReach.ShotRows(n, chance)));
        }

        internal static Subjects? SkillRows(Attack a, WeaponKind kind)
        {
            return SkillRows(a, kind, SkillReach.Of(a));
        }

        // the skill gem's own subject replaces "this weapon's kind"
        static Subjects? SkillRows(Attack a, WeaponKind kind, GemDef gem)
        {
            // With no attack there is no scope, so null tells callers to use the generic rows.
            if (a == null)
                return null;
            Subject ag = KindOf(kind);
            Subject ck = Subjects.OfKind(kind);
            // The list repeats the rows Of sums for this kind, plus Throwing and the
            // charged-attack set. HitContext.Except receives them together with the gem's attack
            // scope.
            var rows = new List<Subjects>
                {
                    Subjects.Of(Subject.Projectile).Slotted(),
                };
            if (ag != Subject.None)
                rows.Add(Subjects.Of(ag).Slotted());
            if (ck != Subject.None)
                rows.Add(Subjects.Of(ck).Slotted());
            rows.Add(Subjects.Of(Subject.Projectile, Subject.Spell, Subject.Cast));
            rows.Add(Subjects.Of(Subject.SpellGem).Slotted());
            rows.Add(Subjects.Of(Subject.Throwing).Slotted());
            Subjects v = Subjects.Of(Subject.Projectile, Subject.ChargedAttack, Subject.Attack);
            if (ag != Subject.None)
                v.Add(ag);
            if (ck != Subject.None)
                v.Add(ck);
            if (kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic)
            {
                v.Add(Subject.Spell);
                v.Add(Subject.Cast);
            }
            rows.Add(v);
            return HitContext.Except(SkillReach.AttackScope(a, kind, gem), rows.ToArray());
        }

        // the skill gem's own rows. A bow's weapon-wide "+1 arrow" must not follow it.
        static float SkillShots(StatSet s, Stat stat, WeaponKind kind, Attack a)
        {
            // Returns zero unless the attack's gem shoots and a scope can be built. The rows read
            // are those from SkillRows.
            if (s == null || a == null)
                return 0f;
            GemDef gem = SkillReach.Of(a);
            if (!SkillReach.Shoots(gem))
                return 0f;
            Subjects? rows = SkillRows(a, kind, gem);
            if (rows == null)
                return 0f;
            return s.Get(stat, rows.Value);
        }

        // Percents multiply: skill "More" compounds onto the speed
        static float SkillShotsMore(StatSet s, Stat stat, WeaponKind kind, Attack a)
        {
            // One is the neutral factor, so attacks without a shooting gem leave the speed
            // unchanged.
            if (s == null || a == null)
                return 1f;
            GemDef gem = SkillReach.Of(a);
            if (!SkillReach.Shoots(gem))
                return 1f;
            Subjects? rows = SkillRows(a, kind, gem);
            if (rows == null)
                return 1f;
            return s.MulOf(stat, rows.Value);
        }

        public static float ShotSpeed(Attack a, StatSet s, WeaponKind kind)
        {
            if (s == null)
                return 1f;
            // Increases add up and the gem's More multiplies the sum. Example: Of 0.3 and skill
            // 0.2 with More 1.1 give (1 + 0.5) x 1.1 = 1.65.
            float bonus = Of(s, Stat.ProjectileSpeedPct, kind)
                + SkillShots(s, Stat.ProjectileSpeedPct, kind, a);
            // The 0.01 floor keeps velocity positive even when the bonuses sum below -1.
            return Mathf.Max(0.01f, (1f + bonus) * SkillShotsMore(s, Stat.ProjectileSpeedPct, kind, a));
        }

        // Thrown weapons (axes, spears): the item row plus the shot-wide Throwing rows.
        public static float OfThrown(StatSet s, Stat stat)
        {
            // Thrown weapons use the kind-less sum plus the slotted Throwing rows.
            return Of(s, stat, WeaponKind.None)
                + (s == null ? 0f : s.Get(stat, Subjects.Of(Subject.Throwing).Slotted()));
        }

        public static int RolledThrown(StatSet s, Stat flat, Stat chance)
        {
            return Mathf.Max(0, Discrete.Count(OfThrown(s, flat))
                + Overflow(OfThrown(s, chance)));
        }

        public static int ThrownShots(StatSet s)
        {
            // The flat and chance rows for extra thrown shots follow the same rule as Rolled.
            return s == null ? 0 : RolledThrown(s, Stat.ExtraProjectiles, Stat.AdditionalProjectileChance);
        }

        public static float ThrownSpeed(StatSet s)
        {
            // A speed bonus of -0.5 halves the speed, and anything at -0.99 or below is held at
            // the 0.01 floor.
            return Mathf.Max(0.01f, 1f + OfThrown(s, Stat.ProjectileSpeedPct));
        }

        internal static Vector3 AimAt(Vector3 from, Character t, float speed, float gravity, Vector3 fallback)
        {
            // Exposes the target-leading aim to other classes without exposing AimDir itself.
            return AimDir(from, t, speed, gravity, fallback);
        }

        public static Character NextChainTarget(Vector3 from, Character owner, ICollection<Character> hit)
        {
            // The result is the nearest hostile within ChainRange that is not in the hit set and
            // has no solid between. The shared Splits list is cleared before returning.
            NearestTargets(from, owner, ChainRange, Splits);
            Splits.RemoveAll(c => (hit != null && hit.Contains(c)) || !Reachable(from, c));
            Character next = Splits.Count > 0 ? Splits[0] : null;
            Splits.Clear();
            return next;
        }

        // The chance roll is made once per attack and reused for it.
        static int ChanceShots(WeaponKind kind, StatSet s, Attack a)
        {
            // The cache holds only the latest attack, so a new attack rerolls. With a null attack
            // the roll is made on every call and is never stored.
            if (a != null && a == chanceFor)
                return chanceShots;
            // The roll uses the summed chance, for example 0.4 gives one extra 40% of the time.
            int shots = Overflow(AdditionalChance(kind, s, a));
            if (a != null)
            {
                chanceFor = a;
                chanceShots = shots;
            }
            return shots;
        }

        // "Additional" adds whole projectiles: 1.5 is one extra now and a 50% chance of another.
        public static int AdditionalShots(WeaponKind kind, StatSet s, Attack a = null)
        {
            // Crossbows never gain additional projectiles here. The Setup postfix rolls pierce for
            // them instead.
            if (s == null || kind == WeaponKind.Crossbows)
                return 0;
            return Discrete.Count(AdditionalFlat(kind, s, a)) + ChanceShots(kind, s, a);
        }

        public static float AdditionalFlat(WeaponKind kind, StatSet s, Attack a = null)
        {
            if (s == null || kind == WeaponKind.Crossbows)
                return 0f;
            // ExtraArrows and the keystone apply to bows only. The keystone is clamped to 0..3, so
            // a keystone sum of 5 adds 3.
            float arrows = kind == WeaponKind.Bows ? s.Get(Stat.ExtraArrows) : 0f;
            float keystone = kind == WeaponKind.Bows
                ? Mathf.Clamp(s.Get(Stat.ExtraArrowsKeystone), 0f, 3f) : 0f;
            // When the attack's node shoots, its gem rows replace the weapon-wide, Throwing and
            // skill sums, but bow arrows and the keystone still add.
            Gems.Node node = a != null ? SkillReach.NodeOf(a) : null;
            if (node != null && SkillReach.Shoots(node.Def))
                return SkillReach.ShotRows(node, Stat.ExtraProjectiles) + arrows + keystone;
            return Of(s, Stat.ExtraProjectiles, kind) + Throw(s, Stat.ExtraProjectiles, a)
                + SkillShots(s, Stat.ExtraProjectiles, kind, a) + arrows + keystone;
        }

        public static float AdditionalChance(WeaponKind kind, StatSet s, Attack a = null)
        {
            if (s == null || kind == WeaponKind.Crossbows)
                return 0f;
            // As in AdditionalFlat, a shooting gem node supplies the whole chance with no weapon
            // rows added. There is no arrow bonus on the chance.
            Gems.Node node = a != null ? SkillReach.NodeOf(a) : null;
            if (node != null && SkillReach.Shoots(node.Def))
                return SkillReach.ShotRows(node, Stat.AdditionalProjectileChance);
            return Of(s, Stat.AdditionalProjectileChance, kind) + Throw(s, Stat.AdditionalProjectileChance, a)
                + SkillShots(s, Stat.AdditionalProjectileChance, kind, a);
        }

        // Throwing weapons also take the Throwing rows.
        static float Throw(StatSet s, Stat stat, Attack a)
        {
            // Throwing rows count only when the attack's weapon groups include Throwing.
            if (s == null || a == null || (WeaponAffixes.For(a).Groups & WeaponGroup.Throwing) == 0)
                return 0f;
            return s.Get(stat, Subjects.Of(Subject.Throwing).Slotted());
        }

        public static float VolleySpread(StatSet s, Attack attack = null)
        {
            // The 4-degree base cone is scaled by TamingHunting's accuracy factor for this attack.
            return Spread * TamingHunting.AccuracyFactor(s, attack);
        }

        public static float DrawBonus(WeaponKind kind, StatSet s)
        {
            return DrawBonus(kind, s, 0f);
        }

        static float DrawBonus(WeaponKind kind, StatSet s, float skillSpeed)
        {
            if (s == null)
                return 0f;
            // Returns a bonus where 0 means unchanged. Crossbows add reload and draw increases
            // inside one product. Example: 0.2 reload and 0.1 draw with Mores of 1.1 and 1.0 give
            // 1.3 x 1.1 - 1 = 0.43.
            Subjects crossbows = Subjects.Of(Subject.Crossbows);
            if (kind == WeaponKind.Crossbows)
                return (1f + skillSpeed + s.Get(Stat.ReloadSpeedPct, crossbows) + s.Get(Stat.DrawSpeedPct, crossbows))
                    * s.MulOf(Stat.ReloadSpeedPct, crossbows) * s.MulOf(Stat.DrawSpeedPct, crossbows) - 1f;
            // Other kinds use the generic draw rows, and bows also take the bow draw rows as both
            // increase and More.
            float inc = skillSpeed + s.Get(Stat.DrawSpeedPct)
                + (kind == WeaponKind.Bows ? s.Get(Stat.BowDrawSpeedPct) : 0f);
            float more = s.MulOf(Stat.DrawSpeedPct)
                * (kind == WeaponKind.Bows ? s.MulOf(Stat.BowDrawSpeedPct) : 1f);
            return (1f + inc) * more - 1f;
        }

        public static bool BlastNeedsScaling(bool projectile, bool copiedScaled, bool inheritedScaled)
        {
            // Only a first-hand projectile whose blast has not already been scaled by a copy or by
            // inheritance needs scaling.
            return projectile && !copiedScaled && !inheritedScaled;
        }

        public static float DamageInc(bool projectile, StatSet s, WeaponKind kind = WeaponKind.None)
        {
            if (!projectile || s == null)
                return 0f;
            // Sums the projectile damage increase and any speed bonus converted by SpeedToDamage.
            return s.Get(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted()) + SpeedToDamage(s, kind);
        }

        // Projectile speed bonuses converted into damage bonuses.
        public static float SpeedToDamage(StatSet s, WeaponKind kind)
        {
            if (s == null)
                return 0f;
            // The transfer rate is read only from rows that require both the speed and damage
            // bonus subjects.
            float transfer = s.Get(Stat.ModifierTransferPct,
                Subjects.Of(Subject.Self, Subject.ProjectileSpeedBonuses, Subject.DamageBonuses, Subject.Projectile)
                    .Require(Subject.ProjectileSpeedBonuses, Subject.DamageBonuses));
            // With no transfer, the bucket sum of speed rows is never computed.
            if (transfer == 0f)
                return 0f;
            // Example: a 50% transfer of a 0.4 speed bonus adds 0.2 to projectile damage increase.
            return transfer * Of(s, Stat.ProjectileSpeedPct, kind, true);
        }

        public static float DamageFactor(bool projectile, StatSet s)
        {
            if (!projectile || s == null)
                return 1f;
            // The multiplicative counterpart of DamageInc, and 1 for non-projectiles.
            return s.MulOf(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted());
        }

        internal static WeaponKind AmmoKind(ItemDrop.ItemData item)
        {
            // Only items typed as ammo map to a kind, and only arrow and bolt ammo types. Anything
            // else gives None.
            if (item == null || item.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
                return WeaponKind.None;
            switch (item.m_shared.m_ammoType)
            {
                case "$ammo_arrows": return WeaponKind.Bows;
                case "$ammo_bolts": return WeaponKind.Crossbows;
                default: return WeaponKind.None;
            }
        }

        public static bool SplitsAmmo(WeaponProfile p)
        {
            // Bows and crossbows are the kinds whose damage is split between weapon and ammo.
            return p.Kind == WeaponKind.Bows || p.Kind == WeaponKind.Crossbows;
        }

        public static float AmmoInc(WeaponProfile p, StatSet s)
        {
            if (s == null)
                return 0f;
            // Crossbows read bolt rows and every other kind reads arrow rows. The Projectile
            // subject must be present on the row.
            Subject ammo = p.Kind == WeaponKind.Crossbows ? Subject.Bolt : Subject.Arrow;
            return s.Get(Stat.DamagePct, Subjects.Of(Subject.Projectile, ammo).Require(Subject.Projectile))
                + SpeedToDamage(s, p.Kind);
        }

        static float ShotDamage(HitData.DamageTypes d)
        {
            // Chop and pickaxe damage are left out, and the result is floored at zero.
            return Mathf.Max(0f, d.GetTotalDamage() - d.m_chop - d.m_pickaxe);
        }

        // Share of the ammo's hit in the whole shot's damage.
        public static float AmmoShare()
        {
            // Reads the attack inside FireProjectileBurst, so the result is 0 outside a burst or
            // without an ammo item. Example: weapon 60 and ammo 40 give 40 / 100 = 0.4.
            Attack a = creatingProjectile;
            ItemDrop.ItemData ammo = a?.m_ammoItem;
            if (ammo == null || a.m_weapon == null)
                return 0f;
            float weapon = ShotDamage(a.m_weapon.GetDamage());
            float own = ShotDamage(ammo.GetDamage());
            // Returns zero when the combined damage is zero or negative, rather than dividing by
            // it.
            if (!(weapon + own > 0f))
                return 0f;
            return own / (weapon + own);
        }

        public static void ApplyShotBonuses(Attack a, StatSet s)
        {
            // Fishing and harpoon attacks keep their native count and speed.
            if (s == null || a == null || IsUtilityProjectile(a, a.m_weapon))
                return;
            WeaponKind kind = WeaponAffixes.For(a).Kind;
            // The count matches the one Attack.Start recorded, because ChanceShots caches the roll
            // for this attack.
            int extra = AdditionalShots(kind, s, a);
            if (extra > 0)
                a.m_projectiles += extra;
            // Both the maximum and minimum launch velocities are scaled, so a partial draw keeps
            // its share of the full speed.
            float scale = ShotSpeed(a, s, kind);
            a.m_projectileVel *= scale;
            a.m_projectileVelMin *= scale;
        }

        // Opens a burst whose shots past the native count are scattered.
        public static void OpenBurst(int native = 1, float spread = 0f)
        {
            // Starts a burst driven from outside Attack, for example shots fired by other code.
            // Every shot past the native count scatters. countingBurst stays false, so item drops
            // are kept. CloseBurst must follow.
            inBurst = true;
            countingBurst = false;
            shotIndex = 0;
            // A native count below one is raised to one, so the first shot never scatters.
            nativeShots = Mathf.Max(1, native);
            ownSpread = spread;
            volleyNow = NextVolley();
        }

        public static void CloseBurst()
        {
            // Clears every field OpenBurst set, so later Setup calls scatter nothing.
            inBurst = false;
            shotIndex = 0;
            ownSpread = 0f;
            volleyNow = 0;
        }

        public static int NextVolley() { return Volleys.Next(); }

        public static void SparkHit(Projectile p, Character target)
        {
            Projectile_OnHit.Spark(p, target);
        }

        // Tests drive the real ricochet without a struck wall
        internal static void TestRicochet(Projectile p, Vector3 hitPoint, Vector3 normal)
        {
            // Runs the same ricochet a wall hit would, using the projectile's current ttl as its
            // remaining life.
            Projectile_OnHit.TestRicochet(p, hitPoint, normal);
        }

        // A spark copy keeps the source's remaining life, at most two seconds.
        public static float SparkRemainingLife(float remaining)
        {
            // Example: 5 s remaining gives 2 s, and zero or negative gives 0.001 s, so the copy
            // never starts with zero life.
            return Mathf.Max(0.001f, Mathf.Min(2f, remaining));
        }

        static bool Hostile(Character c, Character owner)
        {
            // The owner, players, the dead and the tamed are excluded. With a known owner, BaseAI
            // must also judge the character an enemy.
            return c != null && c != owner && !c.IsPlayer() && !c.IsDead()
                && !c.IsTamed()
                && (owner == null || BaseAI.IsEnemy(owner, c));
        }

        // Hostile, in range and inside the minDot cone around `aim`, nearest first.
        private static void CollectTargets(Vector3 from, Vector3 aim, Character owner,
            float range, float minDot, List<Character> into)
        {
            // Fills the caller's list in place, so the shared Splits list is reused without
            // allocation.
            into.Clear();
            float rangeSq = range * range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Hostile(c, owner))
                    continue;
                Vector3 to = c.GetCenterPoint() - from;
                float distSq = to.sqrMagnitude;
                // Characters whose centre is within 0.1 m of the origin are skipped, which also
                // keeps the division below away from zero.
                if (distSq > rangeSq || distSq < 0.01f)
                    continue;
                // Compares the unit direction to the aim with a dot product. A minDot of 0.5, for
                // example, keeps targets within 60 degrees.
                if (Vector3.Dot(to / Mathf.Sqrt(distSq), aim) < minDot)
                    continue;
                into.Add(c);
            }
            // Sorts nearest first by recomputing the centre distances.
            into.Sort((a, b) =>
            {
                Vector3 da = a.GetCenterPoint() - from, db = b.GetCenterPoint() - from;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
        }

        private static void NearestTargets(Vector3 from, Character owner, float range, List<Character> into)
        {
            // A zero aim makes every dot product 0, which is always above -1.1, so no target is
            // rejected by direction.
            CollectTargets(from, Vector3.zero, owner, range, -1.1f, into);
        }

        static int Solids
        {
            get
            {
                // Built on first use from the named layers. A mask of 0 would be rebuilt on every
                // call.
                return solids != 0 ? solids : (solids = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"));
            }
        }

        // Nothing walled off - a split or chain does not pass through a hill.
        static bool Reachable(Vector3 from, Character target)
        {
            if (target == null)
                return false;
            Vector3 to = target.GetCenterPoint() - from;
            float dist = to.magnitude;
            // Targets nearer than 0.5 m count as reachable without a raycast. Otherwise the ray
            // stops 0.25 m before the target's centre.
            return dist < 0.5f
                || !Physics.Raycast(from, to / dist, dist - 0.25f, Solids, QueryTriggerInteraction.Ignore);
        }

        // Aim through `t` with given ballistics - shot speed, and a projectile's own gravity.
        private static Vector3 AimDir(Vector3 from, Character t, float speed,
            float gravity, Vector3 fallback)
        {
            // Speeds below 1 m/s and missing targets keep the fallback direction.
            if (t == null || speed < 1f)
                return fallback;
            Vector3 point = t.GetCenterPoint();
            float dist = (point - from).magnitude;
            Vector3 vel = t.GetVelocity();
            vel.y = 0f;
            // Leads the target by its horizontal velocity times the flight time, capped at 1.5 s.
            // Example: 30 m at 20 m/s gives the full 1.5 s, and 60 m gives no more.
            point += vel * Mathf.Clamp(dist / speed, 0f, 1.5f);
            return AimPoint(from, point, speed, gravity, fallback);
        }

        // Aim through a point in space; the low ballistic arc when gravity applies.
        private static Vector3 AimPoint(Vector3 from, Vector3 aimPoint, float speed,
            float gravity, Vector3 fallback)
        {
            // Aims from the start point through aimPoint, taking the projectile's gravity into
            // account.
            if (speed < 1f)
                return fallback;
            Vector3 d = aimPoint - from;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            float r = flat.magnitude;
            // A point almost straight above or below is aimed at directly. A point at the origin
            // keeps the fallback.
            if (r < 0.1f)
                return d.sqrMagnitude > 0.01f ? d.normalized : fallback;
            // Without gravity, a straight line is correct.
            if (gravity <= 0.01f)
                return d.normalized;
            float s2 = speed * speed;
            // Uses the launch-angle formula tan = (v^2 - sqrt(v^4 - g(g r^2 + 2 y v^2))) / (g r),
            // where the minus root gives the low arc. Example: v 20, g 10, r 20, y 0 gives disc
            // 120000 and tan about 0.268, roughly 15 degrees.
            float disc = s2 * s2 - gravity * (gravity * r * r + 2f * d.y * s2);
            // A negative discriminant means the point is out of reach at this speed, so the shot
            // is aimed straight at it.
            if (disc < 0f)
                return d.normalized;
            float tan = (s2 - Mathf.Sqrt(disc)) / (gravity * r);
            // The horizontal unit vector plus tan upward gives the launch direction after
            // normalising.
            return (flat / r + Vector3.up * tan).normalized;
        }

        public static float ShotSpeed(ItemDrop.ItemData weapon, StatSet s)
        {
            // Without weapon data or stats the speed is neutral.
            if (weapon?.m_shared == null || s == null)
                return 1f;
            // The local player's action slows multiply the unslowed speed, and the result is
            // floored at 0.1.
            return Mathf.Max(0.1f, ShotSpeedUnslowed(weapon, s) * ActionSlows.Of(Player.m_localPlayer));
        }

        // Draw/reload speed bonuses, no slows.
        private static float ShotSpeedUnslowed(ItemDrop.ItemData weapon, StatSet s)
        {
            // The weapon is profiled in charging mode, and its own speed bonuses and its combat
            // category bonus apply to every kind.
            WeaponProfile p = WeaponAffixes.For(weapon, ranged: true);
            float bonuses = WeaponAffixes.SpeedBonus(p, s);
            float cat = CombatCategories.SpeedBonus(p.Combat, s);
            // Non-bow, non-crossbow weapons add the plain draw bonus, the category bonus and the
            // weapon bonuses.
            if (p.Kind != WeaponKind.Bows && p.Kind != WeaponKind.Crossbows)
                return Mathf.Max(0.1f, 1f + DrawBonus(p.Kind, s) + cat + bonuses);
            // For bows and crossbows, the weapon's slotted skill-speed total is taken out of the
            // bonuses. The skill-speed total over skillsOf goes into DrawBonus instead, where
            // crossbows multiply it with reload and draw, and its More scales the whole speed.
            Subjects self = Subjects.WeaponOnly(p);
            Subjects skillsOf = self;
            if (p.Kind == WeaponKind.Bows)
                skillsOf.Add(Subject.Draw);
            bonuses -= s.Total(Stat.SkillSpeedPct, self.Slotted());
            float skills = s.Total(Stat.SkillSpeedPct, skillsOf);
            float speed = 1f + DrawBonus(p.Kind, s, skills) + cat + bonuses;
            return Mathf.Max(0.1f, speed * s.MulOf(Stat.SkillSpeedPct, skillsOf));
        }

        public static float DrawTime(ItemDrop.ItemData weapon, StatSet s, float skillFactor)
        {
            // Zero for weapons without a bow draw or with no minimum draw time.
            Attack a = weapon?.m_shared?.m_attack;
            if (a == null || !a.m_bowDraw || a.m_drawDurationMin <= 0f)
                return 0f;
            // Skill shortens the draw to as little as 20% of its base, then speed divides it.
            // Example: 2 s at skill 0.5 gives 1.2 s, and at speed 1.5 gives 0.8 s.
            return Mathf.Lerp(a.m_drawDurationMin, a.m_drawDurationMin * 0.2f, skillFactor) / ShotSpeed(weapon, s);
        }

        public static float ReloadTime(ItemDrop.ItemData weapon, StatSet s, float skillFactor)
        {
            Attack a = weapon?.m_shared?.m_attack;
            if (a == null || !a.m_requiresReload)
                return 0f;
            // Skill shortens reload to as little as half. Example: 3 s at full skill gives 1.5 s,
            // and at speed 1.25 gives 1.2 s.
            return Mathf.Lerp(a.m_reloadTime, a.m_reloadTime * 0.5f, skillFactor) / ShotSpeed(weapon, s);
        }

        public static float DrawStaminaPerSecond(Player p, ItemDrop.ItemData bow)
        {
            if (p == null || bow == null)
                return 0f;
            // GetDrawStaminaDrain is patched below, so the cost bonuses are already in this base
            // drain.
            float drain = bow.GetDrawStaminaDrain();
            if (drain <= 0f)
                return 0f;
            // Equipment then scales the drain by its attack stamina modifier, and status effects
            // adjust it last.
            drain += drain * p.GetEquipmentAttackStaminaModifier();
            p.GetSEMan().ModifyAttackStaminaUsage(drain, ref drain, true);
            return drain;
        }

        internal static bool LastAmmoSaved
        {
            get { return ammoSaved; }
        }

        internal static float AmmoSaveChance(ItemDrop.ItemData weapon)
        {
            if (S == null)
                return 0f;
            // The refund chance is read from Shooting rows plus the weapon's bonus-chip subject
            // when it has one.
            Subjects subjects = Subjects.Of(Subject.Shooting);
            if (weapon?.m_shared != null)
            {
                Subject chip = Subjects.BonusChip(WeaponAffixes.For(weapon, ranged: true));
                if (chip != Subject.None)
                    subjects.Add(chip);
            }
            // StatText.Clamp bounds the chance for the RefundChance stat.
            return StatText.Clamp(Stat.RefundChance, S.Get(Stat.RefundChance, subjects));
        }

        public static float BombCopyPower(bool impactDetonation)
        {
            // Impact detonation keeps full copy damage. Otherwise a bounce copy deals 0.85 of the
            // source.
            return impactDetonation ? 1f : BombTouchStep;
        }

        internal static bool BombBouncesOff(GameObject go)
        {
            // Bombs bounce off anything that is not a character, including a hit with no object
            // found.
            return go == null || go.GetComponent<Character>() == null;
        }

        static bool IsBomb(Projectile p)
        {
            // Decided from the weapon's charging-mode profile, not from the projectile prefab.
            return p != null && p.m_weapon != null
                && WeaponAffixes.For(p.m_weapon, ranged: true).Kind == WeaponKind.Bombs;
        }

        static bool BombAttack(Attack a)
        {
            return a != null && WeaponAffixes.For(a).Kind == WeaponKind.Bombs;
        }

        // A partial pull scatters wider, up to SnapWiden at the slowest release.
        public static float DrawWiden(Attack a, float speed)
        {
            // A null attack or a weapon with no speed range scatters at the normal width.
            if (a == null)
                return 1f;
            float min = a.m_projectileVelMin;
            float max = a.m_projectileVel;
            if (max - min < 0.01f)
                return 1f;
            // Example: minimum 10, maximum 50 and a release at 30 give t 0.5 and a cone widened by
            // lerp(3, 1, 0.5) = 2.
            return Mathf.Lerp(SnapWiden, 1f, Mathf.Clamp01((speed - min) / (max - min)));
        }

        /// <summary>
        /// Shared scratch list for target searches. Every user clears it before returning.
        /// </summary>
        static readonly List<Character> Splits = new List<Character>();

        /// <summary>
        /// Runs only after a successful start by the local player. It records the native count,
        /// rolls added shots and then applies all shot bonuses to the attack.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "Start")]
        static class Attack_Start
        {
            private static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                if (!__result || !IsLocal(character) || weapon == null)
                    return;
                // Reset first, so an attack that fires no projectile never joins the previous
                // volley.
                volleyNow = 0;
                if (!FiresProjectile(__instance, weapon))
                    return;
                StatSet s = S;
                if (s == null)
                    return;
                volleyNow = NextVolley();
                // Read before ApplyShotBonuses raises m_projectiles, so it holds the native count.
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
                // Adds the extra shots and scales velocity on the attack itself, so the game's own
                // burst loop fires them.
                ApplyShotBonuses(__instance, s);
            }
        }

        /// <summary>
        /// Prefix and Finalizer bracket one burst, and the state tuple carries the outer burst's
        /// values across it.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        static partial class Attack_FireProjectileBurst
        {
            private static void Prefix(Attack __instance, out (Attack creating, int creatureShots, int extra) __state)
            {
                // The outer creatingProjectile and creature count are saved so the finalizer can
                // restore them after nested bursts.
                __state = (creatingProjectile, creatureNativeShots, 0);
                creatureNativeShots = 0;
                creatingProjectile = IsProjectileAttack(__instance) ? __instance : null;
                inBurst = false;
                shotIndex = 0;
                countingBurst = false;
                // Non-player attackers only get trinket extra shots. They are added to
                // m_projectiles here and removed again by the finalizer.
                if (__instance.m_character != null && !__instance.m_character.IsPlayer())
                {
                    __state.extra = TrinketCreatureEffects.ExtraShots(__instance);
                    if (__state.extra > 0)
                    {
                        creatureNativeShots = __instance.m_projectiles;
                        __instance.m_projectiles += __state.extra;
                    }
                    return;
                }
                // Below this point only the local player's own non-utility projectile attacks
                // continue.
                if (Player.m_localPlayer == null || !IsLocal(__instance.m_character) || __instance.m_weapon == null)
                    return;
                if (!IsProjectileAttack(__instance) || IsUtilityProjectile(__instance, __instance.m_weapon))
                    return;
                volleyNow = NextVolley();
                StatSet s = S;
                if (s == null || AdditionalShots(WeaponAffixes.For(__instance).Kind, s, __instance) <= 0)
                    return;
                // Counting and scattering start only when this burst belongs to the attack
                // Attack.Start gave added shots.
                countingBurst = __instance == lastAttack && addedShots > 0;
                inBurst = countingBurst;
            }

            private static void Finalizer(Attack __instance, (Attack creating, int creatureShots, int extra) __state)
            {
                // Runs even when the burst throws, so a creature's projectile count and the shared
                // fields are always put back.
                __instance.m_projectiles -= __state.extra;
                creatureNativeShots = __state.creatureShots;
                creatingProjectile = __state.creating;
                inBurst = false;
                countingBurst = false;
            }

            // Pays the ammo of the added shots; false when the pack could not cover them all.
            internal static bool Charge(Player p, Attack attack, int shots)
            {
                // Returns true when nothing needs paying, because the weapon uses no ammo or there
                // is no inventory.
                ItemDrop.ItemData weapon = attack.m_weapon;
                string ammoType = weapon?.m_shared?.m_ammoType;
                if (string.IsNullOrEmpty(ammoType))
                    return true;

                Inventory inv = p.GetInventory();
                if (inv == null)
                    return true;

                ItemDrop.ItemData ammo = attack.m_ammoItem;
                if (ammo?.m_shared == null)
                {
                    ItemDrop.ItemData equipped = p.GetAmmoItem();
                    if (equipped?.m_shared != null && equipped.m_shared.m_ammoType == ammoType)
                        ammo = equipped;
                }
                // With no usable ammo item, all of the added shots are cut.
                if (ammo?.m_shared == null)
                {
                    Short(attack, shots);
                    return false;
                }

                float rotSave = AmmoSaveChance(weapon);
                // When AmmoRotation handles payment, its paid rounds become recoverable and any
                // shots neither paid nor saved are cut.
                if (AmmoRotation.PayPlanned(p, attack, shots,
                    () => rotSave > 0f && UnityEngine.Random.value < rotSave, out int paid, out int saved))
                {
                    recoverable += paid;
                    if (paid + saved >= shots)
                        return true;
                    Short(attack, shots - paid - saved);
                    return false;
                }

                int have = inv.CountItems(ammo.m_shared.m_name, -1, true);
                float save = AmmoSaveChance(weapon);
                int owed = 0;
                // Each added shot is rolled on its own. A shot is owed unless the refund roll
                // saves it.
                for (int i = 0; i < shots; i++)
                {
                    if (save <= 0f || UnityEngine.Random.value >= save)
                        owed++;
                }
                int free = shots - owed;
                // Example: 3 shots with 2 owed and only 1 round in the pack take 1 and leave 1
                // free, so 2 of 3 are covered and 1 shot is cut.
                int take = Mathf.Clamp(owed, 0, Mathf.Max(0, have));
                // The attack's own stack is drawn from first while it is still in the inventory.
                // Any remainder is removed by name from other stacks.
                int fromStack = inv.ContainsItem(ammo) ? Mathf.Min(take, ammo.m_stack) : 0;
                if (fromStack > 0)
                    inv.RemoveItem(ammo, fromStack);
                if (take > fromStack)
                    inv.RemoveItem(ammo.m_shared.m_name, take - fromStack, -1, true);
                // Only rounds actually taken can be recovered later in the Setup postfix.
                recoverable += take;
                if (take + free >= shots)
                    return true;
                Short(attack, shots - take - free);
                return false;
            }

            static void Short(Attack attack, int missing)
            {
                if (missing <= 0)
                    return;
                // Never cuts below the native count. Example: native 1 with 4 projectiles and 2
                // missing leaves 2, and 5 missing leaves 1.
                attack.m_projectiles = Mathf.Max(Mathf.Min(nativeShots, attack.m_projectiles),
                    attack.m_projectiles - missing);
                // When no added shots remain, lastAttack is cleared, so later bursts of this
                // attack stop counting shots.
                addedShots = Mathf.Max(0, addedShots - missing);
                if (addedShots == 0)
                    lastAttack = null;
            }
        }

        [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
        static class VolleyResources
        {
            // Extra shots past the native count pay their stamina and eitr here; whichever runs
            // short keeps its count out.
            private static void Postfix(Attack __instance)
            {
                // Acts only inside the burst of this attack, for the local player, and not while
                // SpellEcho is echoing.
                if (creatingProjectile != __instance || !IsLocal(__instance.m_character)
                    || SpellEcho.Echoing || IsUtilityProjectile(__instance, __instance.m_weapon))
                    return;
                Player p = Player.m_localPlayer;
                float stamina = Mathf.Max(0f, __instance.GetAttackStamina());
                float eitr = Mathf.Max(0f, __instance.GetAttackEitr(p, __instance.m_weapon));
                float staminaRate = stamina * Mathf.Max(0f, Game.m_staminaRate);
                float eitrRate = eitr * Mathf.Max(0f, Game.m_eitrRate);
                // The native count is the one Attack.Start recorded, at least 1, except for a
                // weapon whose drop prefab is PT_StaffStorm, where every current projectile counts
                // as native.
                int native = __instance.m_weapon?.m_dropPrefab?.name == "PT_StaffStorm"
                    ? Mathf.Max(1, __instance.m_projectiles) : Mathf.Max(1, nativeShots);
                // Only the shots above the native count are extras.
                int extra = Mathf.Max(0, __instance.m_projectiles - native);
                // When Ethereal makes extras free, every cost below is zeroed, so no extra is
                // dropped for lack of resources.
                if (Ethereal.ExtrasFree(__instance))
                    stamina = eitr = staminaRate = eitrRate = 0f;
                // Keeps only as many extras as the current stamina covers at the rated cost.
                // Example: cost 5 at rate 1 with 12 stamina keeps 2. The 1e-5 keeps an exact
                // multiple from being lost to rounding.
                if (staminaRate > 0f)
                    extra = Mathf.Min(extra, Mathf.Max(0, Mathf.FloorToInt((p.GetStamina() + 1e-5f) / staminaRate)));
                if (eitrRate > 0f)
                    extra = Mathf.Min(extra, Mathf.Max(0, Mathf.FloorToInt((p.GetEitr() + 1e-5f) / eitrRate)));

                // Writes back the trimmed count, so the game fires only affordable shots.
                __instance.m_projectiles = native + extra;
                if (__instance == lastAttack)
                {
                    addedShots = Mathf.Max(0, __instance.m_projectiles - nativeShots);
                    // Ammo is charged only before the first burst fires. Charge may cut shots
                    // itself through Short.
                    if (addedShots > 0 && __instance.m_projectileBurstsFired == 0)
                        Attack_FireProjectileBurst.Charge(p, __instance, addedShots);
                    countingBurst = addedShots > 0;
                    inBurst = countingBurst;
                }
                // Counted after the ammo charge, so stamina and eitr are paid only for shots that
                // ammo also covered. This runs on every burst, unlike the ammo charge.
                int paidExtra = Mathf.Max(0, __instance.m_projectiles - native);
                ExtraStaminaPaid += stamina * paidExtra;
                if (stamina > 0f && paidExtra > 0)
                    p.UseStamina(stamina * paidExtra);
                if (eitr > 0f && paidExtra > 0)
                    p.UseEitr(eitr * paidExtra);
            }
        }

        /// <summary>
        /// While a burst is being fired, hits prepared by its attacker are marked ranged.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        static class ClassifyBeforeDamage
        {
            /// <summary>
            /// Runs after the other prefixes on ModifyAttack, so the ranged flag and any oil are
            /// added last.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(SEMan __instance, Skills.SkillType __0, ref HitData __1)
            {
                if (creatingProjectile == null || __1 == null || __instance.m_character != creatingProjectile.m_character)
                    return;
                // Oils are added only while the hit is not yet ranged. Setting the flag right
                // after keeps a second pass from adding them again.
                if (!__1.m_ranged)
                    Oils.AddTo(__1, creatingProjectile.m_weapon);
                // A projectile hit is ranged for every consumer that reads the flag.
                __1.m_ranged = true;
            }
        }

        /// <summary>
        /// Reload time is divided by the weapon's shot speed. Example: 2 s at speed 1.25 gives 1.6
        /// s.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
        static class ItemData_GetWeaponLoadingTime
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Non-positive times and weapons that need no reload are left unchanged.
                if (__result <= 0f || __instance?.m_shared == null || !__instance.m_shared.m_attack.m_requiresReload)
                    return;
                __result = __result / ShotSpeed(__instance, S);
            }
        }

        /// <summary>
        /// A mid-draw percentage is multiplied by shot speed, so the draw fills sooner.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
        static class Humanoid_GetAttackDrawPercentage
        {
            // Only a mid-draw value is scaled.
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                // 0 and 1 are passed through, so the start and the full draw stay exact.
                if (__result <= 0f || __result >= 1f || !IsLocal(__instance))
                    return;
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (IsUtilityProjectile(weapon?.m_shared?.m_attack, weapon))
                    return;
                // Example: 0.4 at speed 1.5 gives 0.6. The clamp stops it at a full draw.
                __result = Mathf.Clamp01(__result * ShotSpeed(weapon, S));
            }
        }

        /// <summary>
        /// A bow's draw stamina drain takes draw cost rows, the combat category stamina bonus and
        /// the weapon's cost bonus.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        static class ItemData_GetDrawStaminaDrain
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__result > 0f && S != null)
                {
                    WeaponProfile p = WeaponAffixes.For(__instance, ranged: true);
                    float cost = S.Get(Stat.CostPct, Subjects.Of(Subject.Draw).Slotted())
                        + CombatCategories.StaminaBonus(p.Combat, S) + WeaponAffixes.CostBonus(p, S);
                    // The combined cost is applied through AdditionalCostFactor together with the
                    // attack cost row. A zero sum leaves the drain unchanged.
                    if (cost != 0f)
                        __result = __result * CombatCategories.AdditionalCostFactor(S.Get(Stat.CostPct, Subjects.Of(Subject.Attack)), cost);
                }
            }
        }

        /// <summary>
        /// Draw eitr drain is scaled only for weapons whose combat category is Spell.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawEitrDrain")]
        static class ItemData_GetDrawEitrDrain_Cast
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__result <= 0f || S == null || __instance?.m_shared == null)
                    return;
                WeaponProfile p = WeaponAffixes.For(__instance, ranged: true);
                // casts only
                if (p.Combat != CombatCategory.Spell)
                    return;
                // Multiplied by the same eitr factor casts use.
                __result = __result * CombatCategories.EitrFactor(S, p, cast: true);
            }
        }

        /// <summary>
        /// Prefix opens the refund window, Postfix records one recoverable round, and Finalizer
        /// closes the window when the call throws.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "UseAmmo")]
        static class Attack_UseAmmo
        {
            private static void Prefix(Attack __instance)
            {
                // Fishing and harpoon ammo never gets the refund roll.
                usingAmmo = IsLocal(__instance.m_character) && !IsUtilityProjectile(__instance, __instance.m_weapon);
                ammoSaved = false;
                ammoWeapon = __instance.m_weapon;
                // A new attack's ammo payment resets the count of recoverable rounds.
                if (usingAmmo)
                    recoverable = 0;
            }

            private static void Postfix(Attack __instance, bool __result)
            {
                // A round was really removed only when the call succeeded and no refund fired, so
                // exactly one round can come back.
                if (usingAmmo && __result && !ammoSaved && __instance.m_ammoItem != null)
                    recoverable = 1;
                usingAmmo = false;
            }

            /// <summary>
            /// Returns the same exception after closing the window, so a failure still propagates.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                usingAmmo = false;
                return __exception;
            }
        }

        // While the attack pays its ammo, the refund chance may skip the removal.
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        static class Inventory_RemoveItem
        {
            // Every RemoveItem(item, count) call inside the window rolls separately. Only this
            // overload is patched.
            private static bool Prefix(ref bool __result)
            {
                if (!usingAmmo)
                    return true;
                float chance = AmmoSaveChance(ammoWeapon);
                if (chance <= 0f || UnityEngine.Random.value >= chance)
                    return true;
                // A saved round reports success without touching the inventory, and the saved flag
                // tells the UseAmmo postfix not to count it as recoverable.
                __result = true;
                ammoSaved = true;
                return false;
            }
        }

        /// <summary>
        /// Prefix scatters added shots, and Postfix tags them and attaches ProjMods. __state
        /// carries -1 for untouched shots, -2 for a creature's added shot, or the shot's index in a
        /// player burst.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class Projectile_Setup
        {
            private static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item, out int __state)
            {
                __state = -1;
                // Inside a creature burst with trinket extras, shots at index creatureNativeShots
                // and above scatter at the base Spread.
                if (creatureNativeShots > 0)
                {
                    if (creatingProjectile?.m_character == owner)
                    {
                        int index = shotIndex++;
                        if (index >= creatureNativeShots)
                        {
                            Scatter(__instance, ref velocity, Spread);
                            __state = -2;
                        }
                        return;
                    }
                }
                // Player shots are counted only inside a burst, and utility shots are left as they
                // are.
                if (IsLocal(owner) && (inBurst || countingBurst) && !IsUtilityProjectile(creatingProjectile, item ?? creatingProjectile?.m_weapon))
                {
                    int index = shotIndex++;
                    __state = index;
                    // Example: with 3 native shots, index 2 gives 0 and stays on aim, while index
                    // 3 gives 1 and scatters. With 1 native shot, only index 0 stays on aim.
                    int internalShot = index - Mathf.Max(1, nativeShots) + 1;
                    if (inBurst && internalShot > 0)
                    {
                        Attack source = creatingProjectile ?? lastAttack;
                        // OpenBurst's own cone wins over the bomb cone. Otherwise the volley
                        // spread is widened by how partial the draw was, measured from this shot's
                        // speed.
                        float cone = ownSpread > 0f ? ownSpread
                            : BombAttack(source) ? BombSpread
                            : VolleySpread(S, source) * DrawWiden(source, velocity.magnitude);
                        Scatter(__instance, ref velocity, cone);
                    }
                }
            }

            private static void Scatter(Projectile __instance, ref Vector3 velocity, float cone)
            {
                // A shot with almost no velocity has no direction to turn and is left alone.
                if (velocity.sqrMagnitude < 0.0001f)
                    return;
                Vector3 dir = velocity.normalized;
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                // When the shot points straight up or down, the cross product with up vanishes, so
                // world right is used instead.
                right = right.sqrMagnitude < 0.0001f ? Vector3.right : right.normalized;
                Vector3 up = Vector3.Cross(dir, right);
                // The random point gives a yaw around the local up axis and a pitch around the
                // right axis, each within plus or minus cone degrees.
                Vector2 o = UnityEngine.Random.insideUnitCircle * cone;
                Vector3 sway = Quaternion.AngleAxis(o.x, up) * Quaternion.AngleAxis(o.y, right) * dir;
                // The speed gets its own random jitter, and the transform is turned to match the
                // new heading.
                velocity = sway * (velocity.magnitude * (1f + UnityEngine.Random.Range(-SpeedJitter, SpeedJitter)));
                __instance.transform.rotation = Quaternion.LookRotation(sway);
            }

            private static void Postfix(Projectile __instance, Character owner, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo, int __state)
            {
                // A creature's added shots drop no item and give no adrenaline.
                if (owner != null && !owner.IsPlayer() && creatingProjectile?.m_character == owner)
                {
                    // A creature's added shots lose their item drops and adrenaline. Every shot of
                    // the creature then gets the trinket effects.
                    if (__state == -2)
                    {
                        __instance.m_spawnItem = null;
                        __instance.m_respawnItemOnHit = false;
                        ThrownWeapons.DropNoItem(__instance);
                        ProjectileAdrenaline.Suppress(__instance);
                    }
                    TrinketCreatureEffects.ModifyProjectile(owner, __instance, creatingProjectile);
                    return;
                }
                if (!IsLocal(owner) || hitData == null || IsUtilityProjectile(creatingProjectile, item ?? creatingProjectile?.m_weapon))
                    return;
                // Every local non-utility shot is marked ranged.
                hitData.m_ranged = true;
                // Adrenaline is suppressed for every shot past the first native one. -1 never
                // reaches the threshold.
                if (__state >= Mathf.Max(1, nativeShots))
                    ProjectileAdrenaline.Suppress(__instance);
                // Only counted bursts strip item drops, so OpenBurst shots still drop what they
                // carry.
                if (countingBurst && __state >= nativeShots)
                {
                    __instance.m_spawnItem = null;
                    __instance.m_respawnItemOnHit = false;
                    ThrownWeapons.DropNoItem(__instance);
                }
                // Copies made by Spawn are marked as continuations and skip gem carry and volley
                // joining.
                if (creatingProjectile != null && !ProjMods.IsContinuation(__instance))
                    PassiveTree.Gems.GemHits.Carry(__instance, SkillReach.NodeOf(creatingProjectile));
                // A volley id must be set, and the shot must come from a burst or an open burst.
                if (volleyNow != 0 && (creatingProjectile != null || inBurst) && !ProjMods.IsContinuation(__instance))
                {
                    WeaponKind vk = item != null ? WeaponAffixes.For(item, ranged: true).Kind : WeaponKind.None;
                    bool magic = vk == WeaponKind.ElementalMagic || vk == WeaponKind.BloodMagic
                        || StaffSpells.Casting != null
                        || (creatingProjectile != null && CombatCategories.For(creatingProjectile) == CombatCategory.Spell);
                    Volleys.Join(__instance, volleyNow, magic);
                }
                // Spawn adds ProjMods before calling Setup, so a copy returns here and neither
                // rolls its own counts nor recovers ammo.
                if (__instance.GetComponent<ProjMods>() != null)
                    return;
                StatSet s = S;
                if (s == null)
                    return;

                // Round recovery: a paid round may come back from where the shot lands.
                if (ammo?.m_shared != null && recoverable > 0)
                {
                    // Each projectile with ammo consumes one recoverable round, whether or not the
                    // recovery roll succeeds.
                    recoverable--;
                    float chance = StatText.Clamp(Stat.ArrowRecoverChance, s.Get(Stat.ArrowRecoverChance));
                    if (chance > 0f && UnityEngine.Random.value < chance)
                    {
                        // The clone with a stack of 1 spawns where the shot lands.
                        ItemDrop.ItemData recover = ammo.Clone();
                        recover.m_stack = 1;
                        __instance.m_spawnItem = recover;
                        __instance.m_respawnItemOnHit = true;
                    }
                }

                WeaponKind kind = item != null ? WeaponAffixes.For(item, ranged: true).Kind : WeaponKind.None;
                // a gem's shot owes its own rows, not the generic bucket
                GemDef src = SkillReach.Of(creatingProjectile);
                // A shooting gem's scope rows are used. Without one, skillRows stays null and the
                // generic rows apply.
                Subjects? skillRows = SkillReach.Shoots(src) ? SkillRows(creatingProjectile, kind, src) : null;
                Gems.Node gemNode = skillRows != null ? SkillReach.NodeOf(creatingProjectile) : null;
                // A gem node rolls only its own pierce rows. Otherwise only crossbows and
                // gem-scoped shots roll pierce, so bows and other weapons without a gem get none.
                int pierce = gemNode != null ? GemRolled(gemNode, Stat.ProjectilePierce, Stat.ProjectilePierceChance)
                    : (kind == WeaponKind.Crossbows || skillRows != null)
                    ? Rolled(s, Stat.ProjectilePierce, Stat.ProjectilePierceChance, kind, skillRows) : 0;
                int chain;
                // Chain is rolled for every kind. Without a gem it still passes whatever scope
                // SkillRows can build, which is null when no attack is being fired.
                if (gemNode != null)
                    chain = GemRolled(gemNode, Stat.ProjectileChain, Stat.ProjectileChainChance);
                else
                    chain = Rolled(s, Stat.ProjectileChain, Stat.ProjectileChainChance, kind,
                        skillRows != null ? skillRows : SkillRows(creatingProjectile, kind, src));
                // Bounce follows the pierce pattern, but without the crossbow-only restriction.
                int bounce = gemNode != null ? GemRolled(gemNode, Stat.ProjectileBounce, Stat.ProjectileBounceChance)
                    : Rolled(s, Stat.ProjectileBounce, Stat.ProjectileBounceChance, kind, skillRows);
                // No component is added when nothing applies and TargetPierce has no rows, so such
                // shots keep the plain OnHit path.
                if (pierce <= 0 && chain <= 0 && bounce <= 0 && !TargetPierce.Any(s))
                    return;

                // The component carries the counts to Projectile.OnHit, which spends them on
                // copies.
                ProjMods pm = __instance.gameObject.AddComponent<ProjMods>();
                pm.Pierce = pierce;
                pm.Chain = chain;
                pm.Bounce = bounce;
                pm.Kind = kind;
                // A node's ChainMore scales each chain step, and 1 leaves the 0.75 step as it is.
                pm.ChainMore = SkillReach.NodeOf(creatingProjectile)?.Mods?.ChainMore ?? 1f;
            }
        }

        /// <summary>
        /// Prefix may stop a bouncing bomb from sticking or skip a hit on the ignored object.
        /// Postfix spends pierce, chain and bounce counts by spawning copies.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class Projectile_OnHit
        {
            /// <summary>
            /// A plain ricochet keeps 55% of the reflected velocity and ends below 7 m/s.
            /// </summary>
            private const float Restitution = 0.55f;
            private const float MinBounceSpeed = 7f;
            /// <summary>
            /// A bomb keeps 78% and bounces down to 3.5 m/s, so bombs bounce more times than
            /// arrows.
            /// </summary>
            private const float BombRestitution = 0.78f;
            private const float BombMinBounceSpeed = 3.5f;
            /// <summary>
            /// A copy gets at least this much life, even when its source was almost spent.
            /// </summary>
            private const float MinCopyLife = 0.3f;

            // the chain sphere the next spawned copy heads for
            static GameObject sphereLink;

            /// <summary>
            /// The ttl before the original OnHit runs is saved in __state, so copies inherit the
            /// life the source had when it struck.
            /// </summary>
            private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, out float __state, bool __runOriginal)
            {
                __state = __instance.m_ttl;
                ProjMods pm = __instance.GetComponent<ProjMods>();
                // Projectiles without ProjMods, and calls another prefix already cancelled, are
                // returned unchanged.
                if (pm == null || collider == null || !__runOriginal)
                    return __runOriginal;
                GameObject hitObject = Projectile.FindHitObject(collider);
                // a bouncing bomb does not stick to the wall it bounces off
                if (!water && pm.Bounce > 0 && IsBomb(__instance) && BombBouncesOff(hitObject)
                    && Bounced(__instance, hitPoint, normal, out Vector3 refl, out Vector3 n))
                {
                    // Bounced is used here only as a test. If the bomb would bounce, every stick
                    // and attach flag is cleared so the original OnHit leaves it free.
                    pm.BounceTouch = true;
                    __instance.m_stayAfterHitStatic = false;
                    __instance.m_stayAfterHitDynamic = false;
                    __instance.m_attachToClosestBone = false;
                    __instance.m_attachToRigidBody = false;
                }
                // A copy skips its first hit on the object it spawned from, so it does not strike
                // the same target again.
                if (pm.Ignore != null && hitObject == pm.Ignore)
                    return false;
                return true;
            }

            /// <summary>
            /// Runs first among postfixes, and only on a hit the original registered. Spark
            /// projectiles are left to Spark.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, float __state, bool __runOriginal)
            {
                if (!__runOriginal || __instance.GetComponent<SparkHits>() != null)
                    return;
                ProjMods pm = __instance.GetComponent<ProjMods>();
                // Handled is set before any copy is spawned, so one projectile yields its copies
                // only once.
                if (pm == null || pm.Handled || water || collider == null)
                    return;
                if (!__instance.m_didHit)
                    return;
                float ttlLeft = __state;
                GameObject hitObject = Projectile.FindHitObject(collider);
                Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
                if (target == null || target == __instance.m_owner || target.IsPlayer())
                {
                    CreatedTarget created = hitObject != null ? hitObject.GetComponent<CreatedTarget>() : null;
                    // A created target is chained to only when the ChainProjectileCreated stat is
                    // present. It is added to the skip set so the next link looks past it.
                    if (target == null && created != null && pm.Chain > 0 && ChainCreated)
                    {
                        pm.Handled = true;
                        // The skip set is copied, so the source's set is not changed.
                        HashSet<GameObject> skip = pm.Created != null
                            ? new HashSet<GameObject>(pm.Created) : new HashSet<GameObject>();
                        skip.Add(created.gameObject);
                        Vector3 fwd = __instance.m_vel.sqrMagnitude > 0.01f ? __instance.m_vel.normalized : __instance.transform.forward;
                        // Copies fly at least 20 m/s, so a slow shot's links still reach their
                        // targets.
                        float spd = Mathf.Max(__instance.m_vel.magnitude, 20f);
                        if (NextLink(hitPoint, __instance.m_owner, pm.Hit, skip, spd, __instance.m_gravity, fwd, out Vector3 link))
                            Spawn(__instance, pm, hitPoint + link * 0.7f, link * spd, created.gameObject, 0, pm.Chain - 1,
                                pm.Bounce, ChainStep * pm.ChainMore, ttlLeft, pm.Hit, skip);
                        return;
                    }
                    if (target == null && pm.Bounce > 0 && !pm.Returning)
                        Ricochet(__instance, pm, hitPoint, normal, ttlLeft);
                    // A non-character hit with bounces left ricochets, unless the projectile is
                    // already a returning copy. Hits on the owner or players stop here.
                    return;
                }
                pm.Handled = true;
                Vector3 dir = __instance.m_vel.sqrMagnitude > 0.01f ? __instance.m_vel.normalized : __instance.transform.forward;
                float speed = Mathf.Max(__instance.m_vel.magnitude, 20f);
                // One new set, including this target, is shared by the pierce and chain copies
                // made from this hit. The source's set is left unchanged.
                HashSet<Character> hit = pm.Hit != null ? new HashSet<Character>(pm.Hit) : new HashSet<Character>();
                hit.Add(target);
                int chain = pm.Chain;
                // Creatures' shots never get targeted pierce. A targeted pierce keeps the full
                // pierce count, while a plain pierce spends one.
                int targeted = __instance.m_owner != null && !__instance.m_owner.IsPlayer()
                    ? 0 : TargetPierce.At(S, pm.Kind, target);
                // The pierce copy never chains. With chain above zero it gets 0, and otherwise
                // pm.Chain is itself 0 or less.
                if (targeted > 0)
                    Spawn(__instance, pm, hitPoint + dir * 0.7f, dir * speed, target.gameObject, pm.Pierce,
                        chain > 0 ? 0 : pm.Chain, pm.Bounce, 1f, ttlLeft, hit, null);
                else if (pm.Pierce > 0)
                    Spawn(__instance, pm, hitPoint + dir * 0.7f, dir * speed, target.gameObject, pm.Pierce - 1,
                        chain > 0 ? 0 : pm.Chain, pm.Bounce, 1f, ttlLeft, hit, null);
                // The chain copy has no pierce, one fewer chain and damage stepped by ChainStep x
                // ChainMore. Example: chain 2 makes a copy with 1, which makes one with 0.
                if (chain > 0 && NextLink(hitPoint, __instance.m_owner, hit, pm.Created, speed, __instance.m_gravity, dir, out Vector3 next))
                    Spawn(__instance, pm, hitPoint + next * 0.7f, next * speed, target.gameObject, 0, chain - 1,
                        pm.Bounce, ChainStep * pm.ChainMore, ttlLeft, hit, pm.Created);
            }

            static bool Bounced(Projectile p, Vector3 hitPoint, Vector3 normal, out Vector3 refl, out Vector3 n)
            {
                refl = Vector3.zero;
                n = normal;
                Vector3 vel = p.m_vel;
                // Projectiles slower than 1 m/s do not bounce.
                if (vel.sqrMagnitude < 1f)
                    return false;
                Vector3 dir = vel.normalized;
                // A missing normal is found by a 1.4 m raycast starting 0.6 m back along the path.
                // If the raycast misses, the reverse of the heading is used.
                if (n.sqrMagnitude < 0.01f)
                {
                    n = -dir;
                    if (Physics.Raycast(hitPoint - dir * 0.6f, dir, out RaycastHit rh, 1.4f,
                        LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle")))
                        n = rh.normal;
                }
                n = n.normalized;
                // The normal is flipped to face against the motion, so Reflect always sends the
                // shot away from the surface.
                if (Vector3.Dot(n, dir) > 0f)
                    n = -n;
                bool bomb = IsBomb(p);
                refl = Vector3.Reflect(vel, n) * (bomb ? BombRestitution : Restitution);
                if (bomb && refl.y < 2.5f)
                    refl.y = 2.5f;
                // Example: an arrow hitting a wall head-on at 40 m/s reflects at 22 m/s and
                // bounces, while one at 12 m/s reflects at 6.6 m/s and does not. Bombs get at
                // least 2.5 m/s upward first.
                return refl.magnitude >= (bomb ? BombMinBounceSpeed : MinBounceSpeed);
            }

            internal static void TestRicochet(Projectile p, Vector3 hitPoint, Vector3 normal)
            {
                ProjMods pm = p?.GetComponent<ProjMods>();
                if (pm != null)
                    Ricochet(p, pm, hitPoint, normal, p.m_ttl);
            }

            /// <summary>
            /// Handled is set only after Bounced succeeds, so a failed bounce leaves the projectile
            /// to its normal end.
            /// </summary>
            static void Ricochet(Projectile p, ProjMods pm, Vector3 hitPoint, Vector3 normal, float ttlLeft)
            {
                if (!Bounced(p, hitPoint, normal, out Vector3 refl, out Vector3 n))
                    return;
                bool bomb = IsBomb(p);
                StatSet s = S;
                // Non-bombs lose 10% per ricochet. A bomb keeps full damage with BombBounceBurst
                // and 85% without it.
                float step = !bomb ? RicochetStep : BombCopyPower(s?.Has(Stat.BombBounceBurst) ?? false);
                // Bombs get at least 3 s of life after a bounce.
                float life = bomb ? Mathf.Max(ttlLeft, 3f) : ttlLeft;
                pm.Handled = true;
                Vector3 from = hitPoint + n * 0.25f;
                // Return and wall-chain copies fly at the larger of the reflected speed and 80% of
                // the incoming speed. The plain ricochet uses the reflected velocity as it is.
                float speed = Mathf.Max(refl.magnitude, p.m_vel.magnitude * 0.8f);
                // the last bounce may turn back to the shooter
                if (pm.Bounce == 1 && !pm.NoReturn && s?.Has(Stat.ProjectileReturn) == true
                    && p.m_owner != null && !p.m_owner.IsDead())
                {
                    // On the last bounce, when ProjectileReturn is present and the owner lives,
                    // the copy is aimed back at the owner with no bounces left and at least 2 s of
                    // life.
                    Vector3 back = AimPoint(from, p.m_owner.GetCenterPoint(), speed, p.m_gravity, refl.normalized);
                    ProjMods copy = Spawn(p, pm, from, back * speed, null, pm.Pierce, pm.Chain, 0, step,
                        Mathf.Max(life, 2f), pm.Hit, pm.Created);
                    if (copy != null)
                        copy.Returning = true;
                    WaveFx.Play(WaveFx.Cue.Redirect, hitPoint, n, 0.6f);
                    return;
                }
                // With ProjectileWallChain, a rolled chance redirects the ricochet to the nearest
                // reachable link. It still spends a bounce but keeps the chain count.
                if (s?.Has(Stat.ProjectileWallChain) == true
                    && UnityEngine.Random.value < Tunables.Of("projectile.wall-chain-chance")
                    && NextLink(from, p.m_owner, pm.Hit, pm.Created, speed, p.m_gravity, refl.normalized, out Vector3 link))
                {
                    Spawn(p, pm, from, link * speed, null, pm.Pierce, pm.Chain, pm.Bounce - 1, step, life, pm.Hit, pm.Created);
                    WaveFx.Play(WaveFx.Cue.Redirect, hitPoint, link, 0.6f);
                    return;
                }
                // Otherwise the plain reflected copy spends one bounce and carries pierce and
                // chain unchanged.
                Spawn(p, pm, from, refl, null, pm.Pierce, pm.Chain, pm.Bounce - 1, step, life, pm.Hit, pm.Created);
            }

            static bool ChainCreated
            {
                // Created targets can be chained to only with this stat.
                get { return S?.Has(Stat.ProjectileChainCreated) ?? false; }
            }

            // The nearest reachable link: a hostile character, a created target or a chain sphere.
            static bool NextLink(Vector3 from, Character owner, HashSet<Character> hit, HashSet<GameObject> created,
                float speed, float gravity, Vector3 fallback, out Vector3 dir)
            {
                dir = fallback;
                // sphereLink is set only when a chain sphere wins, and the next Spawn consumes it.
                // NextLink and Spawn must therefore be called back to back.
                sphereLink = null;
                NearestTargets(from, owner, ChainRange, Splits);
                // Characters already hit, and those behind solids, are dropped before the nearest
                // is taken.
                Splits.RemoveAll(c => (hit != null && hit.Contains(c)) || !Reachable(from, c));
                Character next = Splits.Count > 0 ? Splits[0] : null;
                Splits.Clear();

                CreatedTarget mark = null;
                if (ChainCreated)
                {
                    // Marks in the created set are excluded. A mark is dropped when solids block a
                    // ray aimed 0.3 m above it, stopping 0.4 m short.
                    mark = CreatedTargets.NearestFor(from, ChainRange, created);
                    if (mark != null)
                    {
                        Vector3 to = mark.transform.position + Vector3.up * 0.3f - from;
                        float dist = to.magnitude;
                        if (dist > 0.5f && Physics.Raycast(from, to / dist, dist - 0.4f, Solids, QueryTriggerInteraction.Ignore))
                            mark = null;
                    }
                }

                GameObject sphere = NewSpells.ChainSphere(from, ChainRange, owner, created, out Vector3 spherePoint);
                if (sphere != null)
                {
                    Vector3 to = spherePoint - from;
                    float dist = to.magnitude;
                    if (dist > 0.5f && Physics.Raycast(from, to / dist, dist - 0.4f, Solids, QueryTriggerInteraction.Ignore))
                        sphere = null;
                }

                // Returns false with the fallback direction when no link of any kind is in range.
                if (next == null && mark == null && sphere == null)
                    return false;

                // A sphere wins only when it is strictly nearer than both the character and the
                // mark.
                if (sphere != null)
                {
                    float sphereSq = (spherePoint - from).sqrMagnitude;
                    if ((next == null || sphereSq < (next.GetCenterPoint() - from).sqrMagnitude)
                        && (mark == null || sphereSq < (mark.transform.position - from).sqrMagnitude))
                    {
                        dir = AimPoint(from, spherePoint, speed, gravity, fallback);
                        sphereLink = sphere;
                        return true;
                    }
                }

                // A mark wins only when strictly nearer than the character, so a tie goes to the
                // character, which is aimed at with lead.
                if (mark != null && (next == null
                    || (mark.transform.position - from).sqrMagnitude < (next.GetCenterPoint() - from).sqrMagnitude))
                    dir = AimPoint(from, mark.transform.position + Vector3.up * 0.3f, speed, gravity, fallback);
                else
                    dir = AimDir(from, next, speed, gravity, fallback);
                return true;
            }

            // A spark redirects itself to the next target instead of spawning a copy.
            internal static void Spark(Projectile src, Character target)
            {
                // Only local sparks with a ProjMods component redirect. A spark without chain left
                // keeps its course.
                ProjMods pm = src.GetComponent<ProjMods>();
                if (pm == null || !IsLocal(src.m_owner) || target == null)
                    return;
                Vector3 fwd = src.m_vel.sqrMagnitude > 0.01f ? src.m_vel.normalized : src.transform.forward;
                float speed = src.m_vel.magnitude;
                Vector3 point = src.transform.position;
                // Skips the struck target, anything behind solids and every target already in
                // SparkHits. The flight is aimed without gravity.
                if (pm.Chain > 0)
                {
                    NearestTargets(point, src.m_owner, ChainRange, Splits);
                    SparkHits hits = src.GetComponent<SparkHits>();
                    Splits.RemoveAll(c => c == target || !Reachable(point, c)
                        || (hits != null && hits.Targets.Contains(c)));
                    if (Splits.Count > 0)
                    {
                        // The spark's own damage is reduced in place and one chain is spent, and
                        // no new projectile is made.
                        src.m_vel = AimDir(point, Splits[0], speed, 0f, fwd) * speed;
                        src.m_damage.Modify(ChainStep * pm.ChainMore);
                        pm.Chain--;
                    }
                    Splits.Clear();
                }
            }

            /// <summary>
            /// Returns null with nothing spawned when there is no scene, no prefab with the
            /// source's name, or no Projectile on the new object.
            /// </summary>
            static ProjMods Spawn(Projectile src, ProjMods pm, Vector3 pos, Vector3 vel, GameObject ignore,
                int pierce, int chain, int bounce, float step, float ttlLeft, HashSet<Character> hit,
                HashSet<GameObject> created = null)
            {
                // The sphere chosen by the preceding NextLink is taken and cleared, so it is
                // applied to this copy only.
                GameObject sphere = sphereLink;
                sphereLink = null;
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                    return null;
                string name = src.gameObject.name;
                // The clone suffix is cut from the instance name to find the registered prefab.
                int clone = name.IndexOf("(Clone)");
                if (clone >= 0)
                    name = name.Substring(0, clone);
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                    return null;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(vel.normalized));
                Projectile copy = go.GetComponent<Projectile>();
                if (copy == null)
                {
                    scene.Destroy(go);
                    return null;
                }
                // Copies never drop items or spawn on ttl, so one shot cannot multiply ammo or
                // thrown weapons.
                copy.m_respawnItemOnHit = false;
                copy.m_spawnItem = null;
                copy.m_spawnOnTtl = false;
                ThrownWeapons.DropNoItem(copy);

                // The hit is rebuilt from the source's current damage times step, plus its push,
                // backstab, status effect and hit flags.
                HitData original = src.m_originalHitData;
                HitData hitData = new HitData();
                hitData.m_damage = src.m_damage.Clone();
                hitData.m_damage.Modify(step);
                hitData.m_pushForce = src.m_attackForce;
                hitData.m_backstabBonus = src.m_backstabBonus;
                hitData.m_statusEffectHash = src.m_statusEffectHash;
                hitData.m_skill = src.m_skill;
                // Copies raise no skill.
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

                // ProjMods is added before Setup, so the Setup postfix sees it and returns early
                // for the copy.
                ProjMods mods = go.AddComponent<ProjMods>();
                mods.Continuation = true;
                mods.Pierce = pierce;
                mods.Chain = chain;
                mods.Bounce = bounce;
                mods.Ignore = ignore;
                // DamageMult compounds along the line, so a ricochet after a chain link gives 0.75
                // x 0.9 = 0.675.
                mods.DamageMult = pm.DamageMult * step;
                mods.ChainMore = pm.ChainMore;
                mods.Hit = hit;
                mods.Created = created;
                mods.NoReturn = pm.NoReturn;
                // A copy heading for a sphere gets its own set with the sphere added, so later
                // links skip that sphere.
                if (sphere != null)
                {
                    mods.Created = created != null ? new HashSet<GameObject>(created) : new HashSet<GameObject>();
                    mods.Created.Add(sphere);
                    mods.Sphere = sphere;
                }
                // The life is the shorter of the prefab's ttl and the source's remaining life, but
                // at least MinCopyLife.
                if (ttlLeft > 0f && copy.m_ttl > 0f)
                    copy.m_ttl = Mathf.Min(copy.m_ttl, Mathf.Max(ttlLeft, MinCopyLife));

                // A spark copy's life comes from SparkRemainingLife, and it inherits every target
                // the source spark already struck.
                if (src.GetComponent<SparkHits>() is SparkHits sparks)
                {
                    copy.m_ttl = SparkRemainingLife(src.m_ttl);
                    SparkHits copySparks = go.GetComponent<SparkHits>();
                    if (copySparks != null)
                    {
                        foreach (Character c in sparks.Targets)
                            copySparks.Targets.Add(c);
                    }
                }

                // Critical data is inherited before Setup, so the copy's hit carries it from the
                // start.
                CriticalHits.Inherit(src, hitData);
                copy.Setup(src.m_owner, vel, src.m_hitNoise, hitData, src.m_weapon, src.m_ammo);
                if (ProjectileAdrenaline.Suppressed(src))
                    ProjectileAdrenaline.Suppress(copy);
                // A ballista copy may hit friendly targets and carries the source shot's origin
                // and damage.
                if (src.GetComponent<Ballista.BallistaShot>() is Ballista.BallistaShot shot)
                {
                    copy.m_noDamageFriendly = false;
                    Ballista.BallistaShot copyShot = go.AddComponent<Ballista.BallistaShot>();
                    copyShot.From = shot.From;
                    copyShot.Damage = shot.Damage;
                }
                // The start point is reset to the spawn position, so range checks start where the
                // copy appeared.
                copy.m_haveStartPoint = false;
                copy.m_startPoint = pos;
                ThrownWeapons.CopyVisual(src, copy);
                ThrownFlight.HandOff(src, copy);
                return mods;
            }
        }
    }
}
