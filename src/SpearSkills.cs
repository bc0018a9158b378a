/*
 * Builds three spear technique gems and runs them by patching the game's attack, projectile and
 * network code through Harmony. For Javelin Burst, the local player's attack is marked in a
 * thread-static field during FireProjectileBurst, so Projectile.Setup can attach a JavelinFlight;
 * that component then handles pierce, sticking and the delayed sphere blast. Rapid Thrusts numbers
 * each successful StartAttack into a series stored per Attack in a weak table, and the
 * OnAttackTrigger patch scales the last thrust and adds its burst and impale. Disengage swaps a
 * reshaped clone into the weapon's secondary attack for one StartAttack call and tags the
 * resulting Attack, and its trigger patch deals the cone blow and starts the hop. The static
 * constructor registers one speed hook that covers both thrusts and shoves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The Spears tree set: Javelin Burst, Rapid Thrusts and Disengage.
    /// </summary>
    public static class SpearSkills
    {
        // ---- javelin burst -------------------------------------------------------

        internal static readonly MeleeTech Javelin = MeleeTech.Make(
            "tech-javelin-burst", Stat.JavelinBurst, true, Spear,
            (it, own) =>
            {
                // Only a weapon attack that already fires a projectile can become the thrown copy;
                // any other weapon gets no attack built.
                if (own == null || own.m_attackProjectile == null) return null;
                var a = own.Clone();
                // The throw must not use up the spear item it copies.
                a.m_consumeItem = false;
                // Setting the minimum and the maximum velocity to the same value gives every throw
                // one fixed speed, and zero accuracy on both bounds gives it no spread.
                a.m_projectileVel = Javelin.P("speed");
                a.m_projectileVelMin = Javelin.P("speed");
                a.m_projectileAccuracy = 0f;
                a.m_projectileAccuracyMin = 0f;
                // The whole-weapon blow is kept back: what sticks is the stick
                // share, what bursts is the burst share.
                a.m_damageMultiplier = Share("tech-javelin-burst", "stick", "burst");
                return a;
            },
            true);

        // ---- rapid thrusts -------------------------------------------------------

        internal static readonly MeleeTech Rapid = MeleeTech.Make(
            "tech-rapid-thrusts", Stat.RapidThrusts, false, Spear,
            (it, own) =>
            {
                // Starts from the weapon's own attack; only the chain, the stamina and the
                // multiplier are changed below.
                var a = own.Clone();
                a.m_attackChainLevels = 0;     // the thrusts are ours
                // Each thrust costs the weapon's stamina times 'cost' (0.5 by default), so a swing
                // that costs 10 stamina costs 5 per thrust.
                a.m_attackStamina = own.m_attackStamina * Rapid.P("cost");
                a.m_damageMultiplier = 1f;     // scaled by the tree
                return a;
            },
            false);

        /// <summary>
        /// Disengage builds no attack here; its press goes to Shoves.Press through the TechPress
        /// set in OwnGems.
        /// </summary>
        internal static readonly MeleeTech Disengage = MeleeTech.Press(
            "tech-disengage", Stat.Disengage, Spear);

        static SpearSkills()
        {
            // The hook scales the speed factor f. A thrust uses 'speed' (2.2), the series' last
            // thrust uses 'last-speed' (0.8) and a shove uses Disengage's 'speed' (1.3). Any other
            // attack returns f unchanged.
            MeleeSkillsB.Speeds.Add((p, a, f) =>
            {
                if (Rapid.Is(a)) return f * (IsLast(a) ? Rapid.P("last-speed") : Rapid.P("speed"));
                if (Shoves.Is(a)) return f * Disengage.P("speed");
                return f;
            });
        }

        // ---- its gems ------------------------------------------------------------

        internal static IEnumerable<GemDef> OwnGems()
        {
            // The {name} placeholders in the text match the keys given to Num, Benefit and
            // Drawback below. The lambdas and JavelinFlight also read these same keys by string,
            // so renaming a key breaks every reader of it.
            var javelin = Q("tech-javelin-burst", "Javelin Burst", ActionSlot.AltAttack, "Spears",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Projectile | Tag.Ailment | Tag.Physical | Tag.Ethereal,
                new[] { Subject.Spears, Subject.Projectile }, "v2:weapon-spears",
                "Throws an ethereal copy of your weapon; the weapon stays in your hand. The copy flies straight "
                + "up to {range} m and sticks into the first enemy or surface for {stick} of the weapon's damage; "
                + "{fuse} s later it bursts for {burst} within {radius} m, in the weapon's largest kind of damage. "
                + "Projectile pierce rows let the copy pass through that many enemies before it sticks.",
                new[] { GemCatalog.Flag(Stat.JavelinBurst, Subject.Spears) });
            javelin.WeaponDamage = 1f;
            javelin.Num("stick", 0.60f, true).Num("burst", 1.00f, true)
                .Num("radius", 3f, false).Num("fuse", 1f, false)
                .Num("speed", 30f, false).Num("range", 25f, false);
            javelin.Fixed.Add("stick"); javelin.Fixed.Add("burst");
            // Own holds the gem's own modifier rows: area and one flat projectile pierce.
            // JavelinFlight later takes its pierce count from the projectile's ProjMods.
            javelin.Own = new[] { Inc(Stat.AreaPct, 0.30f), Flat(Stat.ProjectilePierce, 1f) };
            yield return javelin;

            var rapid = Q("tech-rapid-thrusts", "Rapid Thrusts", ActionSlot.Attack, "Spears",
                Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Physical | Tag.Channeling,
                new[] { Subject.Spears, Subject.PrimaryAttack }, "v2:impale",
                "While held, a series of {count} quick thrusts (×{speed} speed), each for {share} of the weapon's "
                + "damage and {cost} of its stamina. The last thrust is slower (×{last-speed}), deals {final}, "
                + "bursts within {burst} m of the target and impales him for sure. Combo limit rows over this "
                + "skill add thrusts; its blows are channelled.",
                new[] { GemCatalog.Flag(Stat.RapidThrusts, Subject.Spears) });
            // The 'final' and 'share' rows below set the last thrust's boost in Thrust.Prefix as
            // final/share, which is about 2.57 with these defaults.
            rapid.WeaponDamage = 0.35f;
            rapid.Num("share", 0.35f, true).Num("final", 0.9f, true)
                .Num("count", 5, false).Num("speed", 2.2f, false)
                .Num("last-speed", 0.8f, false).Num("cost", 0.5f, true)
                .Num("burst", 1.5f, false).Num("gap", 0.9f, false);
            foreach (var p in new[] { "share", "final", "speed", "last-speed", "cost", "gap", "burst" })
                rapid.Fixed.Add(p);
            // SeriesLimit is the stat that Begin adds to 'count', so this row can lengthen the
            // series.
            rapid.Own = new[] { Flat(Stat.SeriesLimit, 1f), Inc(Stat.AilmentBuildPct, 0.30f, Subject.Impale) };
            rapid.PaysWeapon("cost");
            yield return rapid;

            var dis = Q("tech-disengage", "Disengage", ActionSlot.BlockAlt, "Spears",
                Tag.Damage | Tag.Hit | Tag.Area | Tag.Knockback | Tag.Physical | Tag.Movement,
                new[] { Subject.Spears, Subject.BlockAlt }, "v2:dodge",
                "A shove: every enemy in a cone {length} m long and {angle} degrees wide in front of you takes "
                + "{share} of the weapon's damage and is pushed {push} times harder, and you hop {hop} m back. "
                + "It rests {rest} s between hops.",
                new[] { GemCatalog.Flag(Stat.Disengage, Subject.Spears) });
            dis.WeaponDamage = 0.6f;
            // 'push' is read with GemCatalog.Value at the gem's rank inside Blow; the other keys
            // are read through P.
            dis.Num("share", 0.6f, true).Num("length", 3f, false)
                .Num("angle", 90f, false)
                .Benefit("push", 2f, false)
                .Num("hop", 4f, false)
                .Num("apex", 0.8f, false)
                .Drawback("rest", 1f, false)
                .Num("speed", 1.3f, false).Num("cost", 1.5f, false);
            foreach (var p in new[] { "share", "angle", "speed", "cost" }) dis.Fixed.Add(p);
            dis.Own = new[] { Inc(Stat.RangePct, 0.50f), Inc(Stat.AilmentBuildPct, 0.30f, Subject.Staggering) };
            // The technique applies to a spear, or to any weapon that GemWeapons lists for this
            // gem. A null player passes a null weapon to both checks.
            dis.TechApplies = (p, item) => MeleeSkillsB.KindOf(p?.GetCurrentWeapon()) == WeaponKind.Spears
                || GemWeapons.Listed(p?.GetCurrentWeapon(), dis.Id);
            // The bool from Shoves.Press is passed back unchanged as the press result.
            dis.TechPress = (n, p, item) => Shoves.Press(p);
            dis.PaysWeapon("cost");
            yield return dis;
        }

        // ---- the bank and the shares ---------------------------------------------

        private static StatSet S => Progress.Current?.Stats;
        private static bool Spear(WeaponKind k) => k == WeaponKind.Spears;

        /// <summary>
        /// Returns small/big for one gem, or 1 when the gem is missing or big is not positive.
        /// Because the test is written as !(b &gt; 0f), a NaN big also gives 1.
        /// </summary>
        private static float Share(string id, string small, string big)
        {
            var g = GemCatalog.Find(id); if (g == null) return 1f;
            var b = g.P(big); return !(b > 0f) ? 1f : g.P(small) / b;
        }

        /// <summary>
        /// Overs stays null rather than an empty array when no subjects are given; Flat below
        /// follows the same rule.
        /// </summary>
        private static Mod Inc(Stat s, float v, params Subject[] over)
        { var m = new Mod(s, v, false); m.Form = Form.Inc; m.Overs = over.Length > 0 ? over : null; return m; }
        private static Mod Flat(Stat s, float v, params Subject[] over)
        { var m = new Mod(s, v, false); m.Form = Form.Flat; m.Overs = over.Length > 0 ? over : null; return m; }

        /// <summary>
        /// Every gem made here is a Technique; Replaces names the action slot that the gem takes
        /// over.
        /// </summary>
        private static GemDef Q(string id, string name, ActionSlot slot, string weapons, Tag tags,
            Subject[] chips, string glyph, string text, params Mod[] grants)
        {
            return new GemDef { Id = id, Name = name, Role = Role.Technique, Replaces = slot, Weapons = weapons,
                Tags = tags, Chips = chips, Glyph = glyph, Text = text, Grants = grants };
        }

        // ---- the javelin: two objects flying --------------------------------------

        public static int Javelins, Sticks, JavelinBursts, LastJavelinStruck, Pierced;

        /// <summary>The attack whose copy is being fired.</summary>
        [ThreadStatic] private static Attack firing;

        /// <summary>The javelin thrown last.</summary>
        public static JavelinFlight LastJavelin;

        /// <summary>
        /// Prefix saves the previous value of firing in __state, and the Finalizer restores it even
        /// if FireProjectileBurst throws, so a failed burst never leaves firing set.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class Firing
        {
            private static void Prefix(Attack __instance, out Attack __state)
            {
                __state = firing;
                // Only the local player's Javelin attacks are marked; every other burst sets
                // firing to null.
                firing = __instance.m_character == Player.m_localPlayer && Javelin.Is(__instance) ? __instance : null;
            }
            private static void Finalizer(Attack __state) => firing = __state;
        }

        /// <summary>
        /// Only projectiles set up while firing is non-null, that is during a patched
        /// FireProjectileBurst, become javelins.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Born
        {
            /// <summary>
            /// Low priority makes this postfix run after the higher-priority Setup postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Projectile __instance, Character owner)
            {
                var a = firing;
                if (a == null || owner != Player.m_localPlayer) return;
                // Skips a projectile that already carries a JavelinFlight, so a repeated Setup
                // never attaches a second one.
                if (__instance.GetComponent<JavelinFlight>() != null) return;
                try
                {
                    var j = __instance.gameObject.AddComponent<JavelinFlight>();
                    j.Begin(__instance, a);
                    LastJavelin = j; Javelins++;
                }
                catch (Exception e) { Guard.Report("javelin burst", e); }
            }
        }

        /// <summary>
        /// Acts only on projectiles whose JavelinFlight has not stuck yet; after sticking, further
        /// OnHit calls do nothing here.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Stuck
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
            {
                var j = __instance.GetComponent<JavelinFlight>();
                if (j == null || j.IsStuck) return;
                try { j.Hit(collider, hitPoint); }
                catch (Exception e) { Guard.Report("javelin burst", e); }
            }
        }

        /// <summary>
        /// Holds the state of one thrown copy. Born calls Begin once at setup, Stuck calls Hit on
        /// each OnHit until the copy sticks, and Update then bursts once the fuse has run and
        /// destroys the object.
        /// </summary>
        public sealed class JavelinFlight : MonoBehaviour
        {
            private Projectile p;
            private Attack attack;
            /// <summary>
            /// stuckAt is -1 while flying, Time.time once stuck, and float.MaxValue after the
            /// burst, so Update bursts at most once.
            /// </summary>
            private float stuckAt = -1f, ttl, factor, radius, fuse;
            private int pierce;
            private Vector3 at;
            private MeleeBFx.Element element;

            public bool IsStuck => stuckAt >= 0f;
            public int PierceLeft => pierce;
            public float Radius => radius;

            public void Begin(Projectile proj, Attack a)
            {
                p = proj; attack = a;
                var s = SpearSkills.S; var w = a.m_weapon;
                // The extra 0.2 s is tail room so the stick lands inside ttl.
                ttl = SkillFlight.Arc(p, SpearSkills.Javelin.P("range"), SpearSkills.Javelin.P("speed")) + 0.2f;
                p.m_ttl = ttl;
                p.m_spawnItem = null;
                p.m_respawnItemOnHit = false;
                // NO ITEM DROP: a copy of a javelin does not recover into a javelin.
                ThrownWeapons.DropNoItem(p);
                // Staying after both static and dynamic hits keeps the copy in place during the
                // fuse. stayTTL is the fuse plus 0.6 s, so with a 1 s fuse the object survives 1.6
                // s after the hit, which outlasts the burst.
                p.m_stayAfterHitStatic = true;
                p.m_stayAfterHitDynamic = true;
                p.m_stayTTL = SpearSkills.Javelin.P("fuse") + 0.6f; // never far from our own Update

                // factor is burst/stick with stick floored at 0.01: 1.00/0.60 ≈ 1.67. Applied on
                // top of the throw's stick/burst multiplier, this gives back the burst share: 0.6
                // × 1.67 = 1.0.
                factor = SpearSkills.Javelin.P("burst") / Mathf.Max(0.01f, SpearSkills.Javelin.P("stick"));
                var area = MeleeSkillsB.Scope(a, HitTag.Area);
                // The base radius is widened by the same area factor as other area hits, using the
                // attack's Area scope.
                radius = SpearSkills.Javelin.P("radius") * Blasts.AreaFactor(s, area);
                fuse = SpearSkills.Javelin.P("fuse");

                // Pierce moves from ProjMods into this component and ProjMods is zeroed, so pierce
                // is counted only in Hit.
                var pm = p.GetComponent<ProjMods>();
                pierce = pm != null ? pm.Pierce : 0;
                if (pm != null) pm.Pierce = 0; // the copy owns its own pierce now

                element = MeleeSkillsB.ElementOf(w);

                // The ethereal flag is written to the ZDO only when this client owns a valid
                // network view. The ethereal look is applied in every case, to m_visual or else to
                // the whole object.
                if (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner())
                    p.m_nview.GetZDO().Set("pt.ethereal", true);
                Ethereal.Apply(p.m_visual != null ? p.m_visual : p.gameObject);
            }

            public void Hit(Collider collider, Vector3 hitPoint)
            {
                // FindHitObject maps the collider to its hit object. For terrain and other
                // non-characters c stays null, and the copy falls through to sticking.
                var obj = collider != null ? Projectile.FindHitObject(collider) : null;
                var c = obj != null ? obj.GetComponent<Character>() : null;
                // Pierce may be spent on a hostile — and never on the shooter —
                // pushing the copy through before it can be rested inside a body.
                if (c != null && pierce > 0 && HitBuilder.Hostile(attack.m_character, c))
                {
                    // Clearing m_didHit and renewing ttl (at least 0.3 s) keeps the projectile
                    // flying. Moving it two body radii plus 0.5 m ahead along its velocity places
                    // it past the body; a radius of 0.5 moves it 1.5 m.
                    pierce--; Pierced++;
                    p.m_didHit = false;
                    p.m_ttl = Mathf.Max(0.3f, ttl);
                    var v = p.m_vel;
                    // When the velocity is near zero, the move uses the object's facing instead.
                    var dir = v.sqrMagnitude > 0.0001f ? v.normalized : transform.forward;
                    transform.position = hitPoint + dir * (c.GetRadius() * 2f + 0.5f);
                    return;
                }

                // The stick time starts the fuse. Parenting to the character keeps the world
                // position and makes the copy ride along with a moving target.
                stuckAt = Time.time; at = hitPoint; Sticks++;
                if (c != null && c.transform != null) transform.SetParent(c.transform, true);
                MeleeBFx.Play(MeleeBFx.Cue.JavelinStick, hitPoint, transform.forward, 1f, 1f, MeleeBFx.Element.Physical);
                MeleeBFx.Play(MeleeBFx.Cue.JavelinFuse, hitPoint, transform.forward, 1f, 1f, MeleeBFx.Element.Physical);
                // ncid is ZDOID.None when there is no valid network view. The ring is drawn at the
                // burst radius for the fuse's length.
                var ncid = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO().m_uid : ZDOID.None;
                MeleeBFx.Draw(MeleeBFx.Shape.JavelinFuse, ncid, hitPoint, transform.forward, radius, fuse, MeleeBFx.ColourOf(element));
            }

            private void Update()
            {
                // The burst fires on the first frame at or after stuckAt + fuse.
                if (!IsStuck || Time.time < stuckAt + fuse) return;
                stuckAt = float.MaxValue; // once
                try { Burst(); }
                catch (Exception e) { Guard.Report("javelin burst", e); }
                // A networked object owned here is destroyed through ZNetScene; in every other
                // case it is destroyed locally.
                if (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner())
                {
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
                Destroy(gameObject);
            }

            private void Burst()
            {
                // Nothing bursts if the thrower is gone or dead, but the object is still destroyed
                // by Update.
                var a = attack.m_character;
                if (a == null || a.IsDead()) return;
                float r = radius, f = factor;
                // The centre is the current position, which follows the target if the copy stuck
                // in a character.
                Vector3 at = transform.position;

                // & binds tighter than |, so the pushed tags are Area plus only the Raven bit of
                // the shot's tags. Both the tag and Assume are restored in finally even if Sphere
                // throws.
                var assumed = SecondaryAttacks.Assume;
                SecondaryAttacks.Assume = true;
                var was = HitContext.Push(HitTag.Area | CriticalHits.ShotTags(p) & HitTag.Raven);
                try { SpearSkills.LastJavelinStruck = SkillBlows.Sphere(attack, at, r, f, HitTag.Area); }
                finally
                {
                    HitContext.Pop(was);
                    SecondaryAttacks.Assume = assumed;
                }
                JavelinBursts++;
                MeleeBFx.Play(MeleeBFx.Cue.JavelinBurst, at, Vector3.up, r, 1f, element);
            }
        }

        // ---- rapid thrusts: the series --------------------------------------------

        private sealed class Series { public int Index, Count; }
        /// <summary>
        /// A weak table keyed by the Attack object, so each series entry disappears with its Attack
        /// and needs no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Series> series = new ConditionalWeakTable<Attack, Series>();

        /// <summary>
        /// The -10 start and the -1 index mean the first thrust can never count as a continuation.
        /// </summary>
        private static float lastStart = -10f;
        private static int lastIndex = -1;
        private static ItemDrop.ItemData lastWeapon;
        public static int Thrusts, Finals, LastCount, Impaled, LastFinalStruck;
        public static string LastSeries = "";

        private static bool IsLast(Attack a)
        {
            // True for the thrust whose index reaches count-1; an attack with no entry is never
            // the last.
            return a != null && series.TryGetValue(a, out var s) && s.Index >= s.Count - 1;
        }

        public static int IndexOf(Attack a) => a != null && series.TryGetValue(a, out var s) ? s.Index : -1;

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Begin
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // Only successful starts by the local player are numbered.
                if (!__result || __instance != Player.m_localPlayer) return;
                var a = __instance.m_currentAttack;
                if (!Rapid.Is(a)) return;

                var weapon = __instance.GetCurrentWeapon();
                // A start continues the series only within 'gap' seconds (0.9) of the last start,
                // with the same weapon object, and after a recorded thrust.
                bool goes = Time.time - lastStart < Rapid.P("gap")
                    && ReferenceEquals(lastWeapon, weapon) && lastIndex >= 0;
                // The count is the base 'count' plus the SeriesLimit bonus, never below 2; for
                // example, 5 plus a bonus counted as 1 gives 6.
                int count = Mathf.Max(2,
                    Mathf.RoundToInt(Rapid.P("count")) + Discrete.Count(S != null ? S.Flat(Stat.SeriesLimit, MeleeSkillsB.Scope(weapon, false, HitTag.None)) : 0f));
                int index = goes ? lastIndex + 1 : 0;
                // Going past the end starts a new series: with a count of 5, the start after index
                // 4 is back at 0.
                if (index >= count) index = 0;

                // A start right on top of the last one is the same thrust.
                if (goes && Time.time - lastStart < 0.05f)
                    index = lastIndex;

                // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed
                // first.
                series.Remove(a);
                series.Add(a, new Series { Index = index, Count = count });

                LastSeries = "thrust " + (index + 1) + "/" + count + " (goes " + goes + ", "
                    + (Time.time - lastStart).ToString("0.00") + " s since the last start)";
                lastStart = Time.time; lastIndex = index; lastWeapon = weapon; LastCount = count;
            }
        }

        /// <summary>
        /// Per-thrust: the last one deals more, bursts around the target and
        /// impales it.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Thrust
        {
            /// <summary>
            /// High priority captures the multiplier before other prefixes change it. __state stays
            /// null for every other attack, which tells Postfix and Finalizer to skip it.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Attack __instance, out Saved __state)
            {
                __state = null;
                if (__instance.m_character != Player.m_localPlayer || !Rapid.Is(__instance)) return;
                __state = new Saved
                {
                    Was = HitContext.Push(HitTag.Channelled),
                    Mult = __instance.m_damageMultiplier,
                    Last = IsLast(__instance),
                };
                // The last thrust is raised by final/share, with share floored at 0.01: 0.9/0.35 ≈
                // 2.57, so a 0.35 hit becomes 0.9.
                if (__state.Last)
                    __instance.m_damageMultiplier *= Rapid.P("final") / Mathf.Max(0.01f, Rapid.P("share"));
            }

            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Attack __instance, Saved __state)
            {
                if (__state == null) return;
                // The cast holds because Prefix builds __state only for the local player.
                var a = (Player)__instance.m_character;
                var s = SpearSkills.S;
                try
                {
                    Thrusts++;
                    // i is -1 when the attack has no series entry; Max(0, i) then keeps the poke
                    // pitch at 1.
                    int i = IndexOf(__instance);
                    var tip = MeleeSkillsB.TipOf(a);
                    var dir = a.transform.forward;

                    // The side axis, so the streaks lie beside the thrust
                    // whatever way the player is facing.
                    var fwd = dir;
                    var side = Vector3.Cross(Vector3.up, fwd).normalized;
                    // One long centre streak, plus two shorter ones 0.18 m to each side and 0.1 m
                    // above or below it.
                    MeleeBFx.Draw(MeleeBFx.Shape.ThrustStreak, a.GetZDOID(), tip - fwd * 0.3f, fwd, 2.2f, 0.3f, Color.white);
                    MeleeBFx.Draw(MeleeBFx.Shape.ThrustStreak, a.GetZDOID(), tip - fwd * 0.1f + side * 0.18f + Vector3.up * 0.1f, fwd, 1.4f, 0.25f, Color.white);
                    MeleeBFx.Draw(MeleeBFx.Shape.ThrustStreak, a.GetZDOID(), tip - fwd * 0.1f - side * 0.18f - Vector3.up * 0.1f, fwd, 1.4f, 0.25f, Color.white);

                    Character first = null;
                    // The first non-null entry of Blasts.Struck is used as the target for the
                    // poke, the burst and the impale.
                    foreach (var c in Blasts.Struck) { if (c != null) { first = c; break; } }

                    if (!__state.Last)
                    {
                        // The pitch rises 0.075 per thrust, so index 4 plays at 1.3.
                        MeleeBFx.Play(MeleeBFx.Cue.ThrustPoke, first != null ? first.GetCenterPoint() : tip + dir * 0.5f, dir, 1f, 1f + 0.075f * Mathf.Max(0, i), MeleeBFx.Element.Physical);
                        return;
                    }
                    Finals++;
                    // A final thrust that struck nothing is still counted, but gets no burst or
                    // impale.
                    if (first == null) return;

                    // The final thrust hits everything around the target out to the
                    // burst radius and impales it for sure.
                    float r = SpearSkills.Rapid.P("burst") * MeleeSkillsB.AreaOf(s, __instance, HitTag.Area);
                    var was = HitContext.Push(HitTag.Area);
                    try { SpearSkills.LastFinalStruck = SkillBlows.Sphere(__instance, first.GetCenterPoint(), r, 1f, HitTag.Area, first); }
                    finally { HitContext.Pop(was); }

                    Impale.Stack(first);
                    Impaled++;
                    MeleeBFx.Play(MeleeBFx.Cue.ThrustFinal, first.transform.position + Vector3.up * 0.1f, dir, 1f, 1f, MeleeBFx.Element.Physical);
                }
                catch (Exception e) { Guard.Report("rapid thrusts", e); }
            }

            /// <summary>
            /// Runs even when the trigger throws. It pops the Channelled tag and restores the
            /// multiplier, so the final boost never leaks into a later trigger of the same Attack.
            /// </summary>
            private static void Finalizer(Attack __instance, Saved __state)
            {
                if (__state == null) return;
                HitContext.Pop(__state.Was);
                __instance.m_damageMultiplier = __state.Mult;
            }

            private sealed class Saved
            {
                public HitTag Was;
                public float Mult;
                public bool Last;
            }
        }

        // ---- disengage: the shield's remembered shove behind an active gem ---------

        /// <summary>
        /// Disengage's shove: the weapon's attack reshaped into a cone blow,
        /// followed by a hop back.
        /// </summary>
        public static class Shoves
        {
            [ThreadStatic] private static bool starting;     // our own StartAttack
            /// <summary>
            /// Marks which Attack objects are shoves; Blow and the speed hook both check this
            /// table.
            /// </summary>
            private static readonly ConditionalWeakTable<Attack, object> shoves = new ConditionalWeakTable<Attack, object>();

            public static bool Is(Attack a) => a != null && shoves.TryGetValue(a, out _);

            /// <summary>
            /// One rest timer shared by every press; ExitWorld clears it.
            /// </summary>
            private static float restUntil;
            public static int Presses, Hops, LastShoveStruck;
            public static string Last = "";

            public static bool Press(Player p)
            {
                if (starting) return false;              // our own row passing this very patch — not a press
                // While resting, mid-leap or staggering, the press returns true and does nothing.
                if (Time.time < restUntil || SkillLeap.Flying || p.IsStaggering()) return true;
                var shared = p.GetCurrentWeapon()?.m_shared;
                if (shared?.m_attack == null) { return false; }

                // The weapon's attack, with the blow reshaped into the shove.
                var a = shared.m_attack.Clone();
                // The clone has no attack type, chain, projectile or spawn; its hits come from the
                // cone in Blow.
                a.m_attackType = Attack.AttackType.None;
                a.m_attackChainLevels = 0;
                a.m_attackProjectile = null;
                a.m_spawnOnTrigger = null;
                // Stamina example: weapon 10 × cost 1.5 × a gem cost of 1 gives 15.
                a.m_attackStamina = shared.m_attack.m_attackStamina
                    * SpearSkills.Disengage.P("cost") * GemCost.OfGem(SpearSkills.Disengage.Def?.Id);
                // The gem's own share of the weapon's damage (GemDef.WeaponDamage).
                a.m_damageMultiplier = shared.m_attack.m_damageMultiplier
                    * Mathf.Max(0f, SpearSkills.Disengage.Def?.WeaponDamage ?? 1f);
                // With too little stamina the bar flashes and nothing starts.
                if (!p.HaveStamina(a.m_attackStamina)) { Hud.instance?.StaminaBarEmptyFlash(); return true; }

                // The clone stands in as the secondary attack for this single StartAttack call
                // only. The finally block restores the real one and clears starting even if the
                // call throws.
                var keep = shared.m_secondaryAttack;
                shared.m_secondaryAttack = a;
                starting = true;
                bool ok;
                try { ok = p.StartAttack(null, true); }
                finally { starting = false; shared.m_secondaryAttack = keep; }
                // Tagging the started attack is what lets Blow and the speed hook see it as a
                // shove; the rest timer starts only on success.
                if (ok && p.m_currentAttack != null)
                {
                    shoves.Remove(p.m_currentAttack); shoves.Add(p.m_currentAttack, null);
                    restUntil = Time.time + SpearSkills.Disengage.P("rest");
                    Presses++; Last = "shove started";
                }
                else Last = "shove refused";
                return true;
            }

            [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
            private static class Blow
            {
                [HarmonyPriority(Priority.Low)]
                private static void Postfix(Attack __instance)
                {
                    // Only shoves started by the local player's Press are handled here.
                    if (__instance.m_character != Player.m_localPlayer || !Is(__instance)) return;
                    var s = SpearSkills.S; var p = (Player)__instance.m_character;
                    // The action chip is set to BlockAlt for the cone's hits, and both it and the
                    // tag are restored in finally.
                    var was = HitContext.ActionChip; HitContext.ActionChip = Subject.BlockAlt;
                    var tag = HitContext.Push(HitTag.Area);
                    try
                    {
                        // The flattened look direction is used, falling back to the facing when
                        // the player looks straight up or down.
                        var dir = p.GetLookDir(); dir.y = 0f;
                        if (dir.sqrMagnitude < 0.0001f) dir = p.transform.forward;
                        dir.Normalize();
                        Vector3 origin = p.transform.position + Vector3.up * 0.8f;
                        float len = SpearSkills.Disengage.P("length"), CONE = SpearSkills.Disengage.P("angle");
                        // 'push' is read at the gem's current rank, unlike the other keys.
                        float push = GemCatalog.Value(SpearSkills.Disengage.Def, "push", SpearSkills.Disengage.Rank);
                        LastShoveStruck = SkillBlows.Cone(__instance, origin, dir, len, CONE, 1f, HitTag.Area,
                            (c, hit) =>
                            {
                                // Max(1, push) means the shove never weakens the push: 2 doubles
                                // it, and 0.5 leaves it unchanged.
                                hit.m_pushForce *= Mathf.Max(1f, push);
                                MeleeBFx.Play(MeleeBFx.Cue.DisengageShove, c.GetCenterPoint(), dir, 1f, 1f, MeleeBFx.Element.Physical);
                            });
                        // A miss still plays the shove effect 1.5 m ahead.
                        if (LastShoveStruck == 0)
                            MeleeBFx.Play(MeleeBFx.Cue.DisengageShove, origin + dir * 1.5f, dir, 1f, 1f, MeleeBFx.Element.Physical);
                        MeleeBFx.Draw(MeleeBFx.Shape.Streaks, p.GetZDOID(), origin, dir, len, CONE, Color.white);

                        // The hop: back along the line, to the ground it finds.
                        float hop = SpearSkills.Disengage.P("hop") * (s == null ? 1f : Blasts.RangeFactor(s, MeleeSkillsB.Scope(__instance, HitTag.Area)));
                        // The hop goes back, opposite the flattened look direction.
                        var to = p.transform.position - dir * hop;
                        // The landing spot comes from Floor.Under at the point behind; Hops counts
                        // only leaps that SkillLeap.Begin accepts.
                        if (SkillLeap.Begin(p, Floor.Under(to, 2f, 6f), SpearSkills.Disengage.P("apex"),
                            (pl, fall) => MeleeBFx.Play(MeleeBFx.Cue.DisengageLand, pl.transform.position + Vector3.up * 0.05f, -dir, 1f, 1f, MeleeBFx.Element.Physical)))
                            Hops++;
                        // Appends to the text that Press set for this shove.
                        Last += ", hop " + hop.ToString("0.#") + " m";
                    }
                    catch (Exception e) { Guard.Report("disengage", e); }
                    finally { HitContext.Pop(tag); HitContext.ActionChip = was; }
                }
            }

            [HarmonyPatch(typeof(ZNet), "Shutdown")]
            private static class ExitWorld
            {
                private static void Prefix()
                {
                    // Clears the rest so a timer set in one world cannot block presses in the
                    // next.
                    restUntil = 0f;
                }
            }
        }
    }
}
