/*
 * Keeps a per-element store of absorbed ground and spends it on the local player's next qualifying
 * cast. A Player.Update postfix calls Step on a fixed tick. Step eats area from the player's own
 * patches underfoot, shrinking or removing them, and turns it into units and a damage bonus per
 * type, capped by Limit. The store expires after Lifetime passes with no gain. For a projectile
 * burst, Freeze moves the store into a Release, and the Projectile.Setup postfix adds one share to
 * each projectile; if a burst assigns nothing, the finalizer refunds the store. An area cast
 * instead opens a window in which each of the player's hits gets the whole bonus.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Элементальное насыщение. Колдун, стоящий в своём поле, впитывает его; следующее заклинание, сотворённое
    /// вручную, отдаёт собранное как добавочный урон, поровну между снарядами, повторами и отзвуками.
    /// Заклинание без снарядов отдаёт всё своей области.
    /// </summary>
    public static class Infusion
    {
        /// <summary>
        /// Every per-type array is indexed by (int)GroundType, so a type value outside 0..4 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private const int Types = 5;

        /// <summary>
        /// When set, the Update driver does nothing, so tests can call Step directly.
        /// </summary>
        internal static bool PausedForTest;

        /// <summary>
        /// A patch that would shrink below this radius is removed outright; this is also the lower
        /// clamp when a radius is written.
        /// </summary>
        private const float MinRadius = 0.3f;
        /// <summary>
        /// Covered tests this many rim points, so its result is always a multiple of 1/16.
        /// </summary>
        private const int RimSamples = 16;
        /// <summary>
        /// Seconds accumulated since the driver's last absorption tick.
        /// </summary>
        private static float since;
        private const string StatusKey = "Infusion";
        /// <summary>
        /// Time.time of the last status refresh; Show redraws only when the shown count changes or
        /// a second has passed.
        /// </summary>
        private static float shownAt;

        /// <summary>
        /// Units per type; their sum is what Limit caps.
        /// </summary>
        private static readonly float[] units = new float[Types];
        /// <summary>
        /// Added damage per type, handed out on the next eligible cast.
        /// </summary>
        private static readonly float[] bonus = new float[Types];

        /// <summary>
        /// Time of the last gain on the GroundEffects.Now clock; negative infinity makes any stored
        /// amount count as expired.
        /// </summary>
        private static double lastGain = double.NegativeInfinity;
        /// <summary>Последнее решение, для отладки: почему впитывания нет или что оно дало.</summary>
        public static string Last = "";

        /// <summary>
        /// Null when no progress is loaded.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static double Now => GroundEffects.Now;

        public static float Units
        {
            get { float a = 0; for (int i = 0; i < Types; i++) a += units[i]; return a; }
        }

        public static float UnitsOf(GroundType t) => units[(int)t];

        public static float BonusOf(GroundType t) => bonus[(int)t];

        /// <summary>Бонус урона, сколько приплюсует всё вместе.</summary>
        public static float TotalBonus
        {
            get { float a = 0; for (int i = 0; i < Types; i++) a += bonus[i]; return a; }
        }

        /// <summary>
        /// Capacity is the base-limit tunable floored at 0, plus the flat Limit stat and the flat
        /// Limit for the slotted Infusion subject, floored at 0 again; for example 10 + 3 + 2 = 15.
        /// With null stats only the base counts.
        /// </summary>
        public static float Limit(StatSet s)
        {
            float b = Mathf.Max(0f, Tunables.Of("infusion.base-limit"));
            if (s == null) return b;
            return Mathf.Max(0, b + s.Flat(Stat.Limit)
                                  + s.Flat(Stat.Limit, Subjects.Of(Subject.Infusion).Slotted()));
        }

        /// <summary>Сколько живёт набранное с последней прибыли.</summary>
        public static float Lifetime => Mathf.Max(0.1f, Tunables.Of("infusion.duration"));

        /// <summary>Сколько осталось до истечения, секунд.</summary>
        public static float Left => Units <= 0f ? 0f : Mathf.Max(0, (float)(lastGain + Lifetime - Now));

        /// <summary>Пуст: на смерти, на возрождении, на выходе в меню.</summary>
        public static void Clear()
        {
            // Clear also resets shownUnits, so the next Show always redraws.
            for (int i = 0; i < Types; i++) { units[i] = 0f; bonus[i] = 0f; }
            lastGain = double.NegativeInfinity; shownUnits = -1;
            shownAt = 0f;
            AbsorbingMask = 0;
            Full = false;
            TimedStatus.Hide(StatusKey);
        }

        /// <summary>Истекло — молча.</summary>
        private static void Expire()
        {
            // Clears only when something is stored and strictly more than Lifetime has passed
            // since the last gain.
            if (Units <= 0f || Now - lastGain <= Lifetime) return;
            Clear(); Last = "expired";
        }

        /// <summary>
        /// Stamps the gain time as now, so the value set here does not expire at once.
        /// </summary>
        internal static void SetForTest(GroundType t, float u, float b)
        {
            units[(int)t] = u;
            bonus[(int)t] = b;
            lastGain = Now;
        }

        /// <summary>
        /// Moves the last gain into the past to simulate elapsed time.
        /// </summary>
        internal static void AgeForTest(float seconds) { lastGain -= seconds; }

        internal static double LastGainForTest => lastGain;

        /// <summary>
        /// Whole-unit count last put on the status; -1 forces the next Show to redraw.
        /// </summary>
        private static int shownUnits = -1;

        /// <summary>Область открытого заклинания, по роду.</summary>
        private static readonly float[] area = new float[Types];

        /// <summary>
        /// Scratch list filled by GroundEffects.Near and cleared right after filtering.
        /// </summary>
        private static readonly List<GroundPatch> near = new List<GroundPatch>();
        /// <summary>
        /// The player's own absorbable patches for the current Step; cleared when Step finishes.
        /// </summary>
        private static readonly List<GroundPatch> mine = new List<GroundPatch>();

        /// <summary>
        /// Per projectile, the fraction of each type's damage that came from infusion; the weak
        /// keys drop an entry together with its projectile.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, float[]> fractions
            = new ConditionalWeakTable<Projectile, float[]>();

        /// <summary>
        /// Fractions carried on HitData created from an infused projectile, so a projectile set up
        /// from that hit reuses them.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, float[]> inherited
            = new ConditionalWeakTable<HitData, float[]>();

        /// <summary>
        /// Bit i is set when type i gained units in the current Step; Step resets it first.
        /// </summary>
        public static int AbsorbingMask { get; private set; }

        /// <summary>
        /// True when the store is non-empty and within 0.001 of Limit.
        /// </summary>
        public static bool Full { get; private set; }

        public static float[] FractionOf(Projectile p)
            => p != null && fractions.TryGetValue(p, out var f) ? f : null;

        /// <summary>
        /// Needs a living player and stats. With requireStaff, the weapon profile must be elemental
        /// or blood magic. AbsorbGround is read for the weapon's fighting subjects, or for staves
        /// plus spell otherwise; a missing weapon gives a default profile.
        /// </summary>
        public static bool Active(Player p, StatSet s, bool requireStaff = true)
        {
            if (p == null || s == null || p.IsDead()) return false;
            var w = p.GetCurrentWeapon();
            WeaponProfile prof = w == null ? default : WeaponAffixes.For(w, false, false, p);
            bool fighting = prof.Kind == WeaponKind.ElementalMagic || prof.Kind == WeaponKind.BloodMagic;
            if (requireStaff && !fighting) return false;
            var subj = fighting ? Subjects.Fighting(prof)
                                : Subjects.Of(Subject.Staves, Subject.Spell);
            return s.Get(Stat.AbsorbGround, subj) > 0f;
        }

        /// <summary>Сжать круг на dA м²: площадь минус dA.</summary>
        public static float Shrink(float r, float dA)
            => Mathf.Sqrt(Mathf.Max(0f, r * r - Mathf.Max(0f, dA) / Mathf.PI));

        /// <summary>Доля окружности круга, накрытая соседями того же рода.</summary>
        public static float Covered(GroundPatch g, List<GroundPatch> others, double now)
        {
            // Samples lie at 98% of the radius, just inside the patch's own edge; positions are
            // compared on the XZ plane only.
            if (g == null) return 0f;
            Vector3 c = g.transform.position;
            float rr = g.Radius * 0.98f;
            int inside = 0;
            for (int i = 0; i < RimSamples; i++)
            {
                float a = i * (2f * Mathf.PI / RimSamples);
                float sx = c.x + Mathf.Cos(a) * rr, sz = c.z + Mathf.Sin(a) * rr;
                for (int k = 0; k < others.Count; k++)
                {
                    var o = others[k];
                    // A neighbour counts only if it is another live patch that shares at least one
                    // type bit.
                    if (o == g || o == null || !o.Live(now) || (o.TypeMask & g.TypeMask) == 0) continue;
                    var p = o.transform.position;
                    float dx = sx - p.x, dz = sz - p.z;
                    if (dx * dx + dz * dz <= o.Radius * o.Radius) { inside++; break; }
                }
            }
            // For example, 8 of 16 rim points inside neighbours gives 0.5.
            return inside / (float)RimSamples;
        }

        /// <summary>
        /// A patch qualifies only if Refresh succeeds, it is live, it belongs to this owner and it
        /// is flagged Absorbable.
        /// </summary>
        private static bool Absorbable(GroundPatch g, long owner, double now)
            => g != null && g.Refresh() && g.Live(now) && g.Owner == owner && g.Absorbable;

        public static float Step(Player p, StatSet s, float dt, bool requireStaff = true)
        {
            // Expiry runs before anything else, so a stale store is emptied before new gain is
            // added.
            Expire();
            AbsorbingMask = 0;
            if (dt <= 0f || !Active(p, s, requireStaff)) return 0f;

            // Room left in the store.
            float deficit = Limit(s) - Units;
            // Full is set before the early return, so it stays right even when nothing is
            // absorbed.
            Full = Units > 0f && deficit <= 0.001f;
            if (deficit <= 0.0001f) { Last = "full"; return 0f; }
            double now = Now;
            long me = p.GetPlayerID();
            GroundEffects.Near(p.transform.position, near);
            mine.Clear();
            foreach (var g in near) if (Absorbable(g, me, now)) mine.Add(g);
            // Only mine is used after this point.
            near.Clear();
            if (mine.Count == 0) { Last = "no own ground here"; return 0f; }

            // Square metres that may be eaten this tick: absorption-area × (1 + rate) × dt; for
            // example 2 × 1.5 × 0.25 = 0.75.
            float budget = Mathf.Max(0f, Tunables.Of("infusion.absorption-area"))
                         * Mathf.Max(0f, 1f + s.Get(Stat.AbsorptionRatePct, Subjects.Of(Subject.Infusion))) * dt;
            // The floor keeps every division by perUnit finite.
            float perUnit = Mathf.Max(0.01f, Tunables.Of("infusion.area-per-unit"));
            float dmgPer = Mathf.Max(0f, Tunables.Of("infusion.damage-per-unit"));
            // Multiplier 1 + PotencyPct for the Infusion subject, never below 0.
            float potency = UnityEngine.Mathf.Max(0f,
                1f + s.Get(Stat.PotencyPct, Subjects.Of(Subject.Infusion).Require(Subject.Infusion)));
            float taken = 0f, ate = 0f;
            // Oldest patches are eaten first, with Seq breaking ties, so the order is
            // deterministic.
            mine.Sort((a, b) => a.Born != b.Born ? a.Born.CompareTo(b.Born) : a.Seq.CompareTo(b.Seq));
            foreach (var g in mine)
            {
                if (budget <= 1e-5f || deficit <= 1e-5f) break;
                // Patches the player is not touching keep their size.
                if (!GroundEffects.Touches(p, g)) continue;

                float r = g.Radius, area = Mathf.PI * r * r;
                // Eaten area yields units only in proportion to the patch's uncovered rim.
                float cov = 1f - Covered(g, mine, now);
                float use = Mathf.Min(area, budget);
                // Eating is reduced so the yield does not exceed the deficit. Deficit 1, perUnit 2
                // and cov 0.5 with 5 m² available gives 1.25 > 1, so use becomes 1 × 2 / 0.5 = 4.
                if (cov > 0.001f && use * cov / perUnit > deficit) use = deficit * perUnit / cov;
                float nr = Shrink(r, use);
                // The remaining radius is sqrt(r² − use/π); r = 2 with use = π leaves about 1.73.
                // A leftover below MinRadius consumes the whole patch, even past the budget.
                if (nr < MinRadius) { use = area; nr = 0f; }
                budget -= use; ate += use;

                // Gain is also clamped to the deficit.
                float gain = Mathf.Min(deficit, use * cov / perUnit);
                // Gain is split evenly over layers that are not Control and have a positive Ref;
                // with no such layer the patch still shrinks.
                int n = 0;
                for (int k = 0; k < g.LayerCount; k++)
                    if (!g.Layers[k].Control && g.Layers[k].Ref > 0f) n++;
                if (gain > 0f && n > 0)
                {
                    for (int k = 0; k < g.LayerCount; k++)
                    {
                        var L = g.Layers[k];
                        if (L.Control || L.Ref <= 0f) continue;
                        float part = gain / n;
                        int i = (int)L.Type;
                        units[i] += part;
                        AbsorbingMask |= 1 << i;
                        // Bonus = part × damage-per-unit × Ref × (1 − clamped Infused) × potency;
                        // for example 0.3 × 10 × 1 × 0.5 × 1.2 = 1.8.
                        bonus[i] += part * dmgPer * L.Ref * (1f - Mathf.Clamp01(L.Infused)) * potency;
                    }
                    deficit -= gain; taken += gain;
                }
                // The patch is resized even when it yielded nothing.
                Resize(g, nr);
            }
            mine.Clear();
            // Only a real gain restarts the lifetime and refreshes the status.
            if (taken > 0f) { lastGain = now; Show(); }
            Full = Units > 0f && deficit <= 0.001f;
            Last = string.Format("took {0:0.###} m², gained {1:0.###} unit(s), store {2:0.###}/{3:0.##}",
                                  ate, taken, Units, Limit(s));
            return taken;
        }

        /// <summary>Задать полю радиус: меньше минимума — погасить.</summary>
        private static void Resize(GroundPatch g, float r)
        {
            // Invalid patches are ignored, and patches below the minimum are removed.
            if (!g.Valid) return;
            if (r < MinRadius) { GroundEffects.Remove(g); return; }
            // Ownership of the networked object is claimed before writing, and the radius is
            // clamped to [MinRadius, 12].
            if (!g.View.IsOwner()) g.View.ClaimOwnership();
            g.View.GetZDO().Set(GroundEffects.KRadius, UnityEngine.Mathf.Clamp(r, MinRadius, 12f));
            g.Refresh();
        }

        private static void Show()
        {
            // The small epsilon makes 2.9999 show as 3.
            int u = Mathf.FloorToInt(Units + 0.001f);
            if (u == shownUnits && Time.time - shownAt < 1f) return;
            shownUnits = u; shownAt = Time.time;
            TimedStatus.Show(StatusKey, StatusKey, "Absorbed ground. The next manually cast offensive spell releases it as added damage, shared between its projectiles and repeats; a spell without projectiles adds all of it to its area.",
                             "v2:charged", Left, false, u.ToString(), false, false,
                             StatusIcons.Stats(Stat.AbsorbGround));
        }

        /// <summary>
        /// The checks run in order, and why names the first one that failed. Echo copies, attacks
        /// that are not the player's current attack, non-spells other than sceptres, and harmless
        /// damage are all rejected.
        /// </summary>
        public static bool Eligible(Attack a, bool echo, out string why)
        {
            why = "";
            var p = Player.m_localPlayer;
            if (a == null || p == null || a.m_character != p) { why = "not the local player's attack"; return false; }
            if (echo) { why = "an echo copy"; return false; }
            if (p.m_currentAttack != a) { why = "not a manual cast (fired by something else)"; return false; }
            var prof = WeaponAffixes.For(a);
            if (prof.Combat != CombatCategory.Spell && !Sceptres.Is(a.m_weapon))
            { why = "not a spell (" + prof.Combat + ")"; return false; }
            if (a.m_weapon == null || Effects.Harmless(a.m_weapon.GetDamage()))
            { why = "a cast without damage (healing, shield)"; return false; }
            return true;
        }

        /// <summary>
        /// True for a projectile attack that has a projectile prefab and does not destroy its
        /// previous projectile.
        /// </summary>
        private static bool Shoots(Attack a)
            => a.m_attackType == Attack.AttackType.Projectile
               && a.m_attackProjectile != null && !a.m_destroyPreviousProjectile;

        /// <summary>Доля снаряда из кучи: снаряды, повторы и отзвуки дробят поровну.</summary>
        public static float Split(float total, int projectiles, int bursts, int echoes)
            => total / Mathf.Max(1, Mathf.Max(1, projectiles) * Mathf.Max(1, bursts) * (1 + Mathf.Max(0, echoes)));

        /// <summary>
        /// The whole store is copied into a Release for a possible refund, then emptied. Each
        /// type's share = bonus / (projectiles × remaining bursts × (1 + echoes)); a looping attack
        /// counts one burst. Fire 12 with 3 projectiles, 2 bursts and 1 echo gives 1 each. Returns
        /// the sum of the shares.
        /// </summary>
        internal static float Freeze(Attack a, StatSet s)
        {
            var rel = new Release { Attack = a, KeptGain = lastGain };
            int echoes = SpellEcho.Infused(a, s);
            int cadence = a.m_loopingAttack ? 1 : Mathf.Max(1, a.m_projectileBursts - a.m_projectileBurstsFired);
            int batch   = Mathf.Max(1, a.m_projectiles);
            // Number of projectiles still to receive a share; Total keeps the starting count.
            rel.Left = batch * cadence * (1 + echoes);
            rel.Total = rel.Left;

            float pooled = 0f;
            for (int i = 0; i < Types; i++)
            {
                rel.KeptUnits[i] = units[i];
                rel.KeptBonus[i] = bonus[i];
                rel.Per[i] = Split(bonus[i], batch, cadence, echoes);
                pooled += rel.Per[i];
                units[i] = 0f; bonus[i] = 0f;
            }
            // Later bursts of the same attack find it through release.Attack.
            release = rel;
            shownUnits = -1;
            TimedStatus.Hide(StatusKey);
            Last = string.Format("released {0:0.##} over {1} projectile(s) × {2} burst(s) × {3} cast(s) = {4:0.##} each",
                                  rel.KeptBonus[0] + rel.KeptBonus[1] + rel.KeptBonus[2] + rel.KeptBonus[3] + rel.KeptBonus[4],
                                  batch, cadence, 1 + echoes, pooled);
            return pooled;
        }

        /// <summary>
        /// Restores the store and its original gain time, and drops the release so later bursts
        /// assign nothing.
        /// </summary>
        private static void Refund(Release r)
        {
            for (int i = 0; i < Types; i++)
            {
                units[i] += r.KeptUnits[i];
                bonus[i] += r.KeptBonus[i];
            }
            lastGain = r.KeptGain;
            release = null;
            Last = "refunded: the cast fired nothing";
            if (Units > 0f) Show();
        }

        internal static bool OpenArea(Attack a)
        {
            // Any earlier window is closed first, so a failed open leaves none active.
            CloseArea();
            if (a == null || SpellEcho.Echoing || Units <= 0f) return false;
            if (Left <= 0f) { Expire(); return false; }
            if (!Eligible(a, false, out string why)) { Last = "kept: " + why; return false; }

            float total = 0f;
            var rel = new Release();
            for (int i = 0; i < Types; i++)
            {
                // The entire bonus goes to the area, with no splitting; the store is emptied.
                area[i] = bonus[i];
                total += bonus[i];
                rel.Per[i] = bonus[i];
                rel.KeptUnits[i] = units[i];
                units[i] = 0f; bonus[i] = 0f;
            }
            shownUnits = -1;
            TimedStatus.Hide(StatusKey);
            areaOpen = true;
            // Total stays 1 here, so the flash shows all the kept units.
            Flash(Player.m_localPlayer, rel, 1);
            Last = string.Format("released {0:0.##} into the area of one cast (no projectiles)", total);
            return true;
        }

        internal static void CloseArea()
        {
            // Zeroing area stops both AreaBonus and AreaHit from adding anything.
            areaOpen = false;
            for (int i = 0; i < Types; i++) area[i] = 0f;
        }

        /// <summary>
        /// Adds to the damage field of the matching element and returns that field's new total; any
        /// other type goes to slash.
        /// </summary>
        private static float AddTo(ref HitData.DamageTypes d, GroundType t, float add)
        {
            switch (t)
            {
                case GroundType.Fire: d.m_fire += add; return d.m_fire;
                case GroundType.Frost: d.m_frost += add; return d.m_frost;
                case GroundType.Lightning: d.m_lightning += add; return d.m_lightning;
                case GroundType.Poison: d.m_poison += add; return d.m_poison;
                default: d.m_slash += add; return d.m_slash;
            }
        }

        private static void Flash(Player p, Release r, int projectiles)
        {
            if (p == null || r == null) return;
            float sum = 0f;
            for (int i = 0; i < Types; i++)
            {
                // This burst's share of the kept units; 6 units, Total 12 and 3 projectiles give
                // 1.5.
                burstUnits[i] = r.KeptUnits[i] * projectiles / Mathf.Max(1, r.Total);
                sum += burstUnits[i];
            }
            LastFlashUnits = sum;
            LastFlashCount = projectiles;
            InfusionLook.Release(p, p.GetLookDir(), projectiles, burstUnits);
        }

        /// <summary>Начатый одним выпуском: что ушло, сколько снарядов осталось, сколько записано на каждый.</summary>
        private sealed class Release
        {
            /// <summary>
            /// The attack whose bursts draw from this release.
            /// </summary>
            public Attack Attack;
            /// <summary>
            /// Assigned counts projectiles that got a share; the burst finalizer refunds when it is
            /// still 0.
            /// </summary>
            public int Left, Assigned;
            /// <summary>
            /// Gain time at freeze, restored on refund.
            /// </summary>
            public double KeptGain;
            /// <summary>
            /// Per-type damage added to each projectile.
            /// </summary>
            public readonly float[] Per = new float[Types];
            /// <summary>
            /// Starting projectile count; it stays 1 for area releases.
            /// </summary>
            public int Total = 1;
            /// <summary>
            /// Snapshot of units, used for the flash and for a refund.
            /// </summary>
            public readonly float[] KeptUnits = new float[Types];
            public readonly float[] KeptBonus = new float[Types];
        }

        /// <summary>
        /// The active projectile release, or null.
        /// </summary>
        private static Release release;
        /// <summary>
        /// Set only inside FireProjectileBurst, so the Setup postfix credits only projectiles
        /// spawned by that call.
        /// </summary>
        private static Release assigning;
        private static bool areaOpen;
        /// <summary>
        /// Last flash values, kept for inspection.
        /// </summary>
        internal static float LastFlashUnits;
        internal static int LastFlashCount;
        /// <summary>
        /// Scratch array passed to InfusionLook.Release.
        /// </summary>
        private static readonly float[] burstUnits = new float[Types];

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Driver
        {
            private static void Postfix(Player __instance)
            {
                // Runs only for the local player and not while tests pause it.
                if (__instance != Player.m_localPlayer || PausedForTest) return;
                try
                {
                    // Expiry is checked every frame, but absorption only on the tick.
                    if (Units > 0f) Expire();
                    since += Time.deltaTime;
                    // The tick is clamped to 0.05–1 s and dt is capped at 1 s; with a 0.25 s tick
                    // at 60 fps, Step runs about every 15 frames.
                    float tick = Mathf.Clamp(Tunables.Of("groundfield.tick"), 0.05f, 1f);
                    if (since < tick) return;
                    float dt = Mathf.Min(since, 1f);
                    since = 0f;
                    var s = S;
                    // Step runs only when some ground exists and the stats mention AbsorbGround;
                    // otherwise the mask is reset.
                    if (GroundEffects.All.Count > 0 && s != null && s.Mentions(Stat.AbsorbGround))
                        Step(__instance, s, dt, true);
                    else
                        AbsorbingMask = 0;
                    if (Units <= 0f) Full = false;
                    InfusionLook.Publish(__instance);
                }
                catch (Exception e) { Guard.Report("насыщение", e); }
            }
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class Burst
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Attack __instance, out Release __state)
            {
                __state = null;
                if (__instance == null || __instance.m_character != Player.m_localPlayer || Player.m_localPlayer == null) return;
                try
                {
                    // A later burst of an already frozen attack flashes min(Left, projectiles), at
                    // least 1, and creates no new release.
                    if (release != null && release.Attack == __instance)
                    {
                        if (release.Left > 0)
                        {
                            assigning = release; __state = release;
                            Flash(Player.m_localPlayer, release, UnityEngine.Mathf.Max(1,
                                UnityEngine.Mathf.Min(release.Left, __instance.m_projectiles)));
                        }
                        return;
                    }
                    // A new release starts only on the first burst of a non-echo cast while units
                    // are stored.
                    if (SpellEcho.Echoing || __instance.m_projectileBurstsFired > 0 || Units <= 0f) return;
                    if (Left <= 0f) { Expire(); return; }
                    if (!Shoots(__instance)) return;

                    if (!Eligible(__instance, false, out string why)) { Last = "kept: " + why; return; }

                    var s = S;
                    if (s == null) return;
                    // Freeze sets release, so assigning picks up the new one.
                    Freeze(__instance, s);
                    assigning = release; __state = release;
                    Flash(Player.m_localPlayer, release, UnityEngine.Mathf.Max(1, __instance.m_projectiles));
                }
                catch (Exception e) { Guard.Report("насыщение", e); }
            }

            /// <summary>
            /// Finalizers run even when the method throws. A refund happens only if the current
            /// release assigned no projectile, still has shares left, and no echo is running.
            /// </summary>
            private static void Finalizer(Release __state)
            {
                assigning = null;
                if (__state == null || __state.Assigned > 0 || __state.Left <= 0 || __state != release || SpellEcho.Echoing) return;
                Refund(__state);
            }
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static class AreaCast
        {
            /// <summary>
            /// 600 is Harmony's High priority, so this prefix runs ahead of normal-priority ones.
            /// </summary>
            [HarmonyPriority(600)]
            private static void Prefix(Attack __instance, out bool __state)
            {
                __state = false;
                if (__instance == null || __instance.m_character != Player.m_localPlayer || Player.m_localPlayer == null)
                    return;
                // The state is true only when a window opened, so only then does the finalizer
                // close it.
                try { __state = OpenArea(__instance); }
                catch (Exception e) { Guard.Report("насыщение", e); }
            }

            private static void Finalizer(bool __state)
            {
                if (__state) CloseArea();
            }
        }

        [HarmonyPatch(typeof(Smite), "Cast", new[] { typeof(Player), typeof(ItemDrop.ItemData), typeof(HitData.DamageTypes), typeof(List<Character>) })]
        private static class SmiteCast
        {
            private static void Prefix(Player p, ItemDrop.ItemData weapon)
            {
                // Opens a window only when the current attack uses this weapon; the finalizer
                // always closes it.
                CloseArea();
                if (p == null || p != Player.m_localPlayer || p.m_currentAttack == null || p.m_currentAttack.m_weapon != weapon)
                    return;
                try { OpenArea(p.m_currentAttack); }
                catch (Exception e) { Guard.Report("насыщение", e); }
            }

            private static void Finalizer() { CloseArea(); }
        }

        [HarmonyPatch(typeof(Smite), "Burst")]
        private static class SmiteBurst
        {
            /// <summary>
            /// Closes any window left open after the burst.
            /// </summary>
            private static void Finalizer() { CloseArea(); }
        }

        /// <summary>
        /// Sum of the area bonus while a window is open, otherwise 0.
        /// </summary>
        internal static float AreaBonus
        {
            get { float a = 0; if (areaOpen) for (int i = 0; i < Types; i++) a += area[i]; return a; }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class AreaHit
        {
            /// <summary>
            /// Runs after other prefixes. Every hit from the local player while the window is open
            /// gets the whole area bonus, so each of several targets receives it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(HitData hit)
            {
                if (!areaOpen || hit == null || Player.m_localPlayer == null
                    || hit.GetAttacker() != Player.m_localPlayer) return;
                for (int i = 0; i < Types; i++)
                    if (area[i] > 0f) AddTo(ref hit.m_damage, (GroundType)i, area[i]);
            }
        }

        [HarmonyPatch(typeof(CriticalHits), "Inherit")]
        private static class Continue
        {
            private static void Postfix(Projectile parent, HitData child)
            {
                // The child hit takes the parent's fraction array and replaces any earlier one.
                if (parent != null && child != null && fractions.TryGetValue(parent, out var f)) { inherited.Remove(child); inherited.Add(child, f); }
            }
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Shot
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                if (__instance == null || owner == null || owner != Player.m_localPlayer) return;
                try
                {
                    // A projectile set up from an inherited hit reuses those fractions and takes
                    // no new share.
                    if (hitData != null && inherited.TryGetValue(hitData, out var prior))
                    {
                        fractions.Remove(__instance); fractions.Add(__instance, prior); return;
                    }
                    Release r = assigning;
                    // Only projectiles spawned while a burst is assigning, with shares left, take
                    // a share; continuations are skipped.
                    if (r == null || r.Left <= 0 || ProjMods.IsContinuation(__instance)) return;
                    r.Left--;
                    r.Assigned++;

                    float[] sign = null;
                    for (int i = 0; i < Types; i++)
                    {
                        float part = r.Per[i];
                        if (part <= 0f) continue;
                        float inflight = AddTo(ref __instance.m_damage, (GroundType)i, part);
                        if (sign == null) sign = new float[Types];
                        // Fraction = share / that type's new total, clamped to [0, 1]; a share of
                        // 5 raising fire to 20 gives 0.25.
                        sign[i] = inflight > 0f ? UnityEngine.Mathf.Clamp01(part / inflight) : 0f;
                    }
                    // An entry is recorded only when at least one type had a share.
                    if (sign != null) { fractions.Remove(__instance); fractions.Add(__instance, sign); }
                }
                catch (Exception e) { Guard.Report("насыщение", e); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Death
        {
            /// <summary>
            /// Death empties the store and drops any pending release.
            /// </summary>
            private static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) { Clear(); release = null; } }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawned
        {
            /// <summary>
            /// Spawning starts with an empty store.
            /// </summary>
            private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) { Clear(); release = null; } }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            /// <summary>
            /// Leaving the world resets all release and window state too.
            /// </summary>
            private static void Prefix() { Clear(); CloseArea(); release = null; assigning = null; }
        }
    }
}
