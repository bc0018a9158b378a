/*
 * Defines three weapon techniques as gems and runs them. OwnGems builds each gem's text, tuning
 * numbers and stat mods under the same ids as the MeleeTech fields. Polevault.Press takes over the
 * vault's press, launches a leap and starts the weapon's secondary attack on landing. Two
 * postfixes on Attack.OnAttackTrigger add the thrust's ground burst on the last combo blow and the
 * gale's cone push and ally extinguishing, and a postfix on Attack.Start traces thrust starts. The
 * hooks act only for the local player, and the public counters and strings record recent uses.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PassiveTree
{
    public static class PolearmSkills
    {
        /// <summary>
        /// Null when no progress is loaded; Press then uses the unscaled range and the thrust gets
        /// no stun chance.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static bool Polearm(WeaponKind k) => k == WeaponKind.Polearms;
        private static bool PolearmOrFists(WeaponKind k) => k == WeaponKind.Polearms || MeleeSkillsB.Fists(k);

        internal static readonly MeleeTech Vault = MeleeTech.Make("tech-polevault", Stat.Polevault,
            true, Polearm, (_, own) => own.Clone(), true);
        internal static readonly MeleeTech Thunder = MeleeTech.Make("tech-thunder-thrust", Stat.ThunderThrust,
            false, Polearm, (_, own) => own.Clone(), false);
        /// <summary>
        /// Gale turns a clone of the weapon's attack into a plain area attack with no projectile,
        /// spawned object, combo, recoil, self-damage or item use, and a damage multiplier of 1;
        /// its effect is added in GaleBlow when the attack triggers.
        /// </summary>
        internal static readonly MeleeTech Gale = MeleeTech.Make("tech-gale", Stat.Gale,
            true, PolearmOrFists, (_, own) =>
            {
                var g = own.Clone();
                g.m_attackType = Attack.AttackType.Area;
                g.m_attackProjectile = null;
                g.m_spawnOnTrigger = null;
                g.m_attackChainLevels = 0;
                g.m_recoilPushback = 0f;
                g.m_selfDamage = 0;
                g.m_consumeItem = false;
                g.m_damageMultiplier = 1f;
                return g;
            }, true);

        /// <summary>
        /// Registers a speed hook: for a Thunder attack that is the last of its combo, speed f
        /// becomes f × last-speed, so 1 becomes 0.9 at the defined value; every other attack keeps
        /// f.
        /// </summary>
        static PolearmSkills()
        {
            // The last thrust of the combo is slower.
            MeleeSkillsB.Speeds.Add((p, a, f) => Thunder.Is(a) && Last(a) ? f * Thunder.P("last-speed") : f);
        }

        /// <summary>
        /// An iterator, so each enumeration builds new definitions, yielded as vault, thrust and
        /// gale in that order.
        /// </summary>
        internal static IEnumerable<GemDef> OwnGems()
        {
            var vault = Q("tech-polevault", "Polevault", ActionSlot.AltAttack, "Polearms",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Physical | Tag.Movement,
                new[] { Subject.Polearms }, "v2:weapon-polearms",
                "Vaults you on the shaft to the point you aim at, up to {range} m away, and you land " +
                "with the weapon's whole-circle sweep for {share} of its damage. A ring on the ground " +
                "shows where you land. Staggered enemies take more from the landing.",
                GemCatalog.Flag(Stat.Polevault, Subject.Polearms));
            vault.WeaponDamage = 1.1f;
            vault.Num("range", 8f).Num("apex", 2.5f).Num("share", 1.1f, true).Num("staggered", 0.3f, true);
            vault.Fixed.Add("share"); vault.Fixed.Add("staggered");
            vault.Own = new[] { More(Stat.DamagePct, 0.3f, Subject.VsStaggered), Inc(Stat.RangePct, 0.375f),
                                Inc(Stat.KnockbackPct, 0.4f) };
            // Lets the press through with a polearm in hand or with any weapon listed for this
            // gem; with no player or weapon the null-conditional calls pass null.
            vault.TechApplies = (p, item) =>
                MeleeSkillsB.KindOf(p?.GetCurrentWeapon()) == WeaponKind.Polearms ||
                GemWeapons.Listed(p?.GetCurrentWeapon(), vault.Id);
            // The vault's press goes straight to Polevault.Press, whose result tells whether it
            // took the press.
            vault.TechPress = (n, p, item) => Polevault.Press(p);
            vault.PaysWeapon(null, null, false);
            yield return vault;

            var thrust = Q("tech-thunder-thrust", "Thunder Thrust", ActionSlot.Attack, "Polearms",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Physical,
                new[] { Subject.Polearms, Subject.PrimaryAttack }, "v2:air",
                "The weapon thrusts as its own; the last thrust of the combo bursts forward from the tip: " +
                "everything in a cone {length} m long and {angle} degrees wide along the ground is struck at " +
                "once for {burst} of the weapon's damage. The burst is painted in the weapon's largest kind " +
                "of damage. The last thrust is slower (×{last-speed}).",
                GemCatalog.Flag(Stat.ThunderThrust, Subject.Polearms));
            thrust.WeaponDamage = 1f;
            // The burst cone is 10 m long and 30 degrees wide before range scaling; last-speed
            // feeds the speed hook registered in the static constructor.
            thrust.Num("burst", 0.7f, true).Num("length", 10f).Num("angle", 30f).Num("last-speed", 0.9f);
            thrust.Fixed.Add("burst"); thrust.Fixed.Add("last-speed"); thrust.Fixed.Add("angle");
            thrust.Own = new[] { Inc(Stat.RangePct, 0.3f), Flat(Stat.StunChance, 0.1f) };
            yield return thrust;

            var gale = Q("tech-gale", "Gale", ActionSlot.AltAttack, "Polearms and fists",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Knockback | Tag.Physical,
                new[] { Subject.Polearms, Subject.Fists }, "v2:knockback",
                "A gust: every enemy in a cone {length} m long and {angle} degrees wide is pushed " +
                "{push} times harder than the weapon pushes, takes {share} of its damage and builds up " +
                "{stagger} more stagger. Allies in the gust stop burning.",
                GemCatalog.Flag(Stat.Gale, Subject.Polearms), GemCatalog.Flag(Stat.Gale, Subject.Fists));
            gale.WeaponDamage = 0.4f;
            // push is declared with Benefit and read back in GaleBlow through GemCatalog.Value at
            // the gem's rank, not through P.
            gale.Num("share", 0.4f, true).Num("length", 6f).Num("angle", 60f)
                .Benefit("push", 5f).Num("stagger", 0.5f, true);
            gale.Fixed.Add("share"); gale.Fixed.Add("angle");
            gale.Own = new[] { Inc(Stat.KnockbackPct, 0.4f), Inc(Stat.AilmentBuildPct, 0.3f, Subject.Staggering) };
            yield return gale;
        }

        private static GemDef Q(string id, string name, ActionSlot slot, string weapons, Tag tags,
                                Subject[] chips, string glyph, string text, params Mod[] grants) =>
            new GemDef { Id = id, Name = name, Role = Role.Technique, Replaces = slot,
                         Weapons = weapons, Tags = tags, Chips = chips, Glyph = glyph, Text = text, Grants = grants };

        /// <summary>
        /// For all three helpers, an empty subject list is stored as null Overs.
        /// </summary>
        private static Mod Inc(Stat s, float v, params Subject[] over) =>
            new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
        private static Mod More(Stat s, float v, params Subject[] over) =>
            new Mod(s, v) { Form = Form.More, Overs = over.Length > 0 ? over : null };
        private static Mod Flat(Stat s, float v, params Subject[] over) =>
            new Mod(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };

        // The last attack of its combo, or an attack without a combo.
        private static bool Last(Attack a) =>
            a != null && (a.m_attackChainLevels <= 1 || a.m_currentAttackCainLevel >= a.m_attackChainLevels - 1);

        /// <summary>
        /// Diagnostic state written by the patches below; Trace stops growing once it holds more
        /// than 40 lines, so it never exceeds 41.
        /// </summary>
        public static string LastThrust = "";
        public static readonly List<string> Trace = new List<string>();
        public static int Bursts, LastBurstStruck;
        public static float LastBurstLength;
        public static int Gusts, LastGustStruck, Extinguished;

        public static class Polevault
        {
            public static int Vaults, Sweeps;
            public static string Last = "";
            /// <summary>
            /// True only while Land starts the landing attack, so any Press call made during that
            /// StartAttack returns false at once; ThreadStatic keeps the flag per thread.
            /// </summary>
            [ThreadStatic] private static bool landing;

            /// <summary>
            /// Returns true when the press ends here, whether the leap starts or is refused; false
            /// when the weapon's secondary attack is not the vault or the landing attack is being
            /// started.
            /// </summary>
            public static bool Press(Player p)
            {
                if (landing)
                    return false;
                // Mid-leap or staggered, the press is swallowed without a leap.
                if (SkillLeap.Flying || p.IsStaggering())
                    return true;
                ItemDrop.ItemData it = p.GetCurrentWeapon();
                Attack own = it?.m_shared?.m_secondaryAttack;
                if (own == null || !Vault.Is(own))
                    return false;
                // Only checks that enough stamina is there, scaled by the gem's cost factor, and
                // spends none; when short, the bar flashes and the press is swallowed.
                if (!p.HaveStamina(own.m_attackStamina * GemCost.OfAttack(own, it, false)))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    return true;
                }
                StatSet set = S;
                // The gem's range, 8 m as defined, times the range factor of the player's stats
                // for this weapon; without stats it stays unscaled.
                float range = Vault.P("range") * (set == null ? 1f : Blasts.RangeFactor(set,
                    MeleeSkillsB.Scope(it, true, HitTag.None)));
                Vector3 aim = MeleeSkillsB.Aim(p, range, out _);
                // Landing radius is the attack's reach but at least 1.5 m, times the area factor;
                // it is captured now and used by Land when the leap ends.
                float radius = Mathf.Max(1.5f, own.m_attackRange) * Blasts.AreaFactor(set,
                    MeleeSkillsB.Scope(it, true, HitTag.None));
                var from = p.transform.position;
                Vector3 dir = aim - from;
                dir.y = 0f;
                // When SkillLeap refuses to start, the press is still swallowed and nothing is
                // counted.
                if (!SkillLeap.Begin(p, aim, Vault.P("apex"), (pl, fall) => Land(pl, radius)))
                    return true;
                ++Vaults;
                Last = SkillLeap.Last;
                ZDOID win = p.GetZDOID();
                MeleeBFx.Play(MeleeBFx.Cue.VaultOff, from + Vector3.up * 0.1f, dir, 1f, 1f);
                MeleeBFx.Draw(MeleeBFx.Shape.TipTrail, win, from, dir, 1.2f, 0f, Color.white);
                return true;
            }

            // Enough to rise `apex` and come down to the destination, with the mod's gravity.
            private static float FlightSeconds(Vector3 from, Vector3 to)
            {
                float apex = Mathf.Max(Vault.P("apex"), to.y - from.y + 0.4f, 0.5f);
                return Mathf.Sqrt(2f * apex / 20f) + Mathf.Sqrt(2f * Mathf.Max(0.05f, apex - (to.y - from.y)) / 20f);
            }

            private static readonly List<Character> near = new List<Character>();

            /// <summary>
            /// Called by SkillLeap when the leap ends; a missing or dead player gets no sweep.
            /// </summary>
            private static void Land(Player p, float radius)
            {
                if (p == null || p.IsDead())
                    return;
                Vector3 at = p.transform.position;
                Vector3 dir = p.transform.forward;
                bool started;
                // StartAttack runs with landing set, so Press returns false for its duration; the
                // finally clears the flag even if the attack throws.
                landing = true;
                try { started = p.StartAttack(null, true); }
                finally { landing = false; }
                if (started)
                    ++Sweeps;
                Last += started ? ", sweep started" : ", no sweep (" + (p.InAttack() ? "in attack" : "refused") + ")";
                MeleeBFx.Play(MeleeBFx.Cue.VaultLand, at + Vector3.up * 0.05f, dir, radius, 1f);
                MeleeBFx.Draw(MeleeBFx.Shape.LandingRing, p.GetZDOID(), at, dir, radius, 0f, Color.white);
                // Only staggered enemies within the landing radius get the crit cue.
                SkillBlows.Gather(p, at, radius, near);
                foreach (Character c in near)
                    if (c.IsStaggering())
                        MeleeBFx.Play(MeleeBFx.Cue.VaultCrit, c.GetCenterPoint(), dir, 1f, 1f);
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        private static class ThunderStart
        {
            private static void Postfix(Attack __instance, Humanoid character, Attack previousAttack,
                                        float timeSinceLastAttack, bool __result)
            {
                // Only the local player's Thunder starts are traced, and only until the trace
                // passes 40 lines.
                if (character != Player.m_localPlayer || !Thunder.Is(__instance) || Trace.Count > 40)
                    return;
                Trace.Add($"start {(__result ? "ok" : "refused")}: level {__instance.m_currentAttackCainLevel}, " +
                          $"previous {(previousAttack != null ? previousAttack.m_attackAnimation + " next " + previousAttack.m_nextAttackChainLevel : "none")}, " +
                          $"{timeSinceLastAttack:0.00} s since");
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class ThunderBlow
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance)
            {
                if (__instance.m_character != Player.m_localPlayer || !Thunder.Is(__instance))
                    return;
                // Shown 1-based: the second blow of a three-blow combo reads 2/3.
                LastThrust = $"level {__instance.m_currentAttackCainLevel + 1}/{__instance.m_attackChainLevels}";
                // Earlier blows stay plain thrusts; only the last of the combo, or a thrust
                // without a combo, bursts.
                if (!Last(__instance))
                    return;
                Player p = (Player)__instance.m_character;
                StatSet set = S;
                try
                {
                    Vector3 dir = p.GetLookDir();
                    dir.y = 0f;
                    // Looking straight up or down leaves almost no flat direction, so the body's
                    // facing is used instead.
                    if (dir.sqrMagnitude < 1e-4f)
                        dir = p.transform.forward;
                    dir.Normalize();
                    Vector3 at = p.transform.position + dir * 0.8f + Vector3.up * 0.6f;
                    float length = Thunder.P("length") * MeleeSkillsB.RangeOf(set, __instance, HitTag.Area);
                    float angle = Thunder.P("angle");
                    // Stun chance from the player's stats for area hits of this attack, rolled
                    // once per struck enemy; 0 without stats.
                    float stun = set != null ? set.Get(Stat.StunChance, MeleeSkillsB.Scope(__instance, HitTag.Area)) : 0;
                    // Hits in the cone are tagged as area hits; the finally restores the previous
                    // tag even if the cone throws.
                    HitTag prev = HitContext.Push(HitTag.Area);
                    try
                    {
                        LastBurstStruck = SkillBlows.Cone(__instance, at, dir, length, angle,
                            Thunder.P("burst"), HitTag.Area, (c, hit) =>
                            {
                                // A successful roll raises the hit's stagger multiplier to at
                                // least 100.
                                if (stun > 0 && UnityEngine.Random.value < stun)
                                    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
                            });
                    }
                    finally { HitContext.Pop(prev); }
                    ++Bursts;
                    LastBurstLength = length;
                    var element = MeleeSkillsB.ElementOf(__instance.m_weapon);
                    // The cone hangs off the ground (SkillBlows lowers it to the terrain), so the
                    // burst is drawn where the blows land, along the terrain, not along the view.
                    Vector3 eye = MeleeSkillsB.TipOf(p);
                    Floor.Under(at, 3f, 8f);
                    MeleeBFx.Play(MeleeBFx.Cue.ThrustTip, eye, dir, 1f, 1f, element);
                    // Tip flashes at 35 % and 70 % of the cone length along the flat direction
                    // from the tip.
                    foreach (float t in new[] { 0.35f, 0.7f })
                        MeleeBFx.Play(MeleeBFx.Cue.ThrustTip, eye + dir * (length * t), dir, 1.3f, 1f, element);
                    MeleeBFx.Play(MeleeBFx.Cue.ThrustBurst, Floor.Under(at + dir * 1.5f, 3f, 8f), dir, length, 1f, element);
                    foreach (float t in new[] { 0.2f, 0.4f, 0.6f, 0.8f, 1f })
                        MeleeBFx.Play(MeleeBFx.Cue.ThrustDust, Floor.Under(at + dir * (length * t), 3f, 8f), dir, 1.5f, 1f);
                    MeleeBFx.Play(MeleeBFx.Cue.ThrustEnd, Floor.Under(at + dir * length, 3f, 8f), dir, 1f, 1f);
                    if (element == MeleeBFx.Element.Lightning)
                        MeleeBFx.Play(MeleeBFx.Cue.ThrustThunder, Floor.Under(at + dir * length, 3f, 8f), dir, 1f, 1f);
                }
                catch (Exception e) { Guard.Report("thunder thrust", e); }
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class GaleBlow
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance)
            {
                // Same hook as the thrust; this one acts only for the local player's Gale.
                if (__instance.m_character != Player.m_localPlayer || !Gale.Is(__instance))
                    return;
                Player p = (Player)__instance.m_character;
                StatSet set = S;
                try
                {
                    Vector3 dir = p.GetLookDir();
                    dir.y = 0f;
                    if (dir.sqrMagnitude < 1e-4f)
                        dir = p.transform.forward;
                    dir.Normalize();
                    Vector3 at = p.transform.position + Vector3.up * 0.8f;
                    float length = Gale.P("length") * MeleeSkillsB.RangeOf(set, __instance, HitTag.Area);
                    float angle = Gale.P("angle");
                    float push = GemCatalog.Value(Gale.Def, "push", Gale.Rank);
                    // The defined stagger of 0.5 gives a factor of 1.5.
                    float stagger = 1f + Gale.P("stagger");
                    HitTag prev = HitContext.Push(HitTag.Area);
                    try
                    {
                        // Each struck hit's push force is multiplied by push, but never by less
                        // than 1, so 5 makes it five times the weapon's push. A stagger multiplier
                        // already at 100 or more, as a thrust stun sets it, is left alone; smaller
                        // ones are scaled by the stagger factor.
                        LastGustStruck = SkillBlows.Cone(__instance, at, dir, length, angle, 1f, HitTag.Area, (c, hit) =>
                        {
                            hit.m_pushForce *= Mathf.Max(1f, push);
                            if (hit.m_staggerMultiplier < 100f)
                                hit.m_staggerMultiplier *= stagger;
                        });
                    }
                    finally { HitContext.Pop(prev); }
                    // The wind puts out fire on comrades.
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsDead())
                            continue;
                        // Only players and tamed creatures that are not hostile to the caster are
                        // considered.
                        if (HitBuilder.Hostile(p, c) || (!c.IsPlayer() && !c.IsTamed()))
                            continue;
                        Vector3 rel = c.GetCenterPoint() - at;
                        rel.y = 0f;
                        // Same flat cone with 10 degrees of slack on each side: a 60 degree gust
                        // reaches allies up to 40 degrees off the aim, within length meters.
                        if (rel.magnitude > length || Vector3.Angle(rel, dir) > angle * 0.5f + 10f)
                            continue;
                        if (c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning))
                        {
                            // Only the client that owns the ally removes burning and counts it;
                            // other clients still show the steam.
                            if (c.m_nview != null && c.m_nview.IsOwner())
                            {
                                c.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning);
                                ++Extinguished;
                            }
                            MeleeBFx.Play(MeleeBFx.Cue.GaleSteam, c.GetCenterPoint(), dir, 1f, 1f);
                        }
                    }
                    ++Gusts;
                    MeleeBFx.Play(MeleeBFx.Cue.GaleGust, at, dir, 1f, 1f);
                    MeleeBFx.Play(MeleeBFx.Cue.GaleWind, at + dir * 1.2f, dir, length, 1f);
                    MeleeBFx.Draw(MeleeBFx.Shape.Gust, p.GetZDOID(), at, dir, length, angle, Color.white);
                    foreach (float t in new[] { 0.3f, 0.6f, 0.9f })
                    {
                        // Debris at 30, 60 and 90 % of the length, turned at random up to 40 % of
                        // the cone angle either way, which is ±24 degrees for 60.
                        Vector3 debris = at + Quaternion.AngleAxis(UnityEngine.Random.Range(-angle * 0.4f, angle * 0.4f), Vector3.up) * dir * (length * t);
                        MeleeBFx.Play(MeleeBFx.Cue.GaleDebris, Floor.Under(debris, 3f, 8f) + Vector3.up * 0.3f, dir, 1f, 1f);
                    }
                }
                catch (Exception e) { Guard.Report("gale", e); }
            }
        }
    }
}
