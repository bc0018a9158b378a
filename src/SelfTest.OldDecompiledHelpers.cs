/*
 * Static helpers for the self-test checks. They read stat totals from the current progress, build
 * Mod values in flat or increased form, and assemble HitData for forge, sage, stone and structure
 * checks. Some run coroutine loops that wait for a counter to change, some clear recorded effect
 * cues, and some print indented check lines. The ref struct parameters carry one test's state
 * between its helpers, so hits built from them and wear measured afterwards read the same fields.
 * The check helpers add to that state's bad counter whenever a check fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Returns 0 when there is no current progress or it has no stat set, because the
        /// null-conditional chain yields null there and GetValueOrDefault turns it into zero.
        /// </summary>
        internal static float fia(Stat st)
        {
            float? v = Progress.Current?.Stats?.Get(st);
            return v.GetValueOrDefault();
        }

        /// <summary>
        /// Destroys the character through ZNetScene only while its network view exists and is
        /// valid. A null character or a missing or invalid view is ignored.
        /// </summary>
        internal static void fib(Character c)
        {
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        internal static string fic(BerserkerFx.Cue c)
        {
            // Joins the distinct entries recorded for the cue with commas, so entries a, b, a give
            // "a,b". A cue with no record, or an empty one, gives an empty string.
            return BerserkerFx.Seen.TryGetValue(c, out var h) && h.Count > 0 ? string.Join(",", h.Distinct()) : "";
        }

        internal static Character fid(ZDOID id)
        {
            // ZDOID.None returns null without a scene lookup. Otherwise the result is null when no
            // instance is found or the instance has no Character component.
            GameObject g = id != ZDOID.None ? ZNetScene.instance.FindInstance(id) : null;
            return g == null ? null : g.GetComponent<Character>();
        }

        static string fie(Stat st, Subjects on, ref arh a)
        {
            List<string> parts = new List<string>();

            // When the sheet is null, SourceRows is skipped and parts stays empty, so AgNone is
            // returned. Each row prints the source, then "/item name" if an item is attached, then
            // the form and the value with at most three decimals (1.23456 prints 1.235).
            a.sheet?.SourceRows(st, on, delegate (StatSource g, ItemDrop.ItemData it, Form f, float v)
            {
                parts.Add(g + (it is not null ? "/" + it.m_shared.m_name : "") + " " + f + " "
                    + v.ToString("0.###"));
            });

            return parts.Count > 0 ? string.Join(AgComma, parts) : AgNone;
        }

        /// <summary>
        /// Empties each listed cue's recorded set in place. Cues without an entry are skipped, not
        /// added.
        /// </summary>
        internal static void fif(params ForgeMasterFx.Cue[] cues)
        {
            foreach (ForgeMasterFx.Cue c in cues)
            {
                if (ForgeMasterFx.Seen.TryGetValue(c, out var h)) { h.Clear(); }
            }
        }

        /// <summary>
        /// Polls in 0.1 s steps until ForgeHost.AliveCount reaches n or the patience is used up.
        /// With the default 6 that is at most about 60 yields. Time is counted from the step size,
        /// not read from a clock.
        /// </summary>
        internal static IEnumerator fig(int n, float patience = 6f)
        {
            for (float t = 0f; t < patience && ForgeHost.AliveCount < n; t += 0.1f)
            {
                yield return W(0.1f);
            }
        }

        internal static void fih(Character c)
        {
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        internal static float fii(ItemDrop.ItemData it)
        {
            return DurabilityAffixes.Increased(it) + Crafting.MakersDurability(it);
        }

        /// <summary>
        /// Chop damage is copied into pickaxe damage as well, and spirit defaults to 0. Push force
        /// 50 and stagger multiplier 100 are fixed. The point is the centre of L.b and the attacker
        /// is S.foe, so both states must be filled first.
        /// </summary>
        private static HitData Forge_body(float blunt, float chop, [Optional, DefaultParameterValue(0f)] float spirit, ref arj L, ref ark S)
        {
            HitData hit = new HitData();

            hit.m_damage.m_blunt = blunt;
            hit.m_damage.m_chop = chop;
            hit.m_damage.m_pickaxe = chop;
            hit.m_damage.m_spirit = spirit;
            hit.m_pushForce = 50f;
            hit.m_staggerMultiplier = 100f;
            hit.m_point = L.b.GetCenterPoint();
            hit.SetAttacker(S.foe);
            hit.m_hitType = HitData.HitType.EnemyHit;

            return hit;
        }

        /// <summary>
        /// Resets the first entry of L.arms to S.max0 before applying the hit, so the difference
        /// covers this hit only. For example, max0 200 dropping to 188 returns 12. Without the
        /// reset, wear from earlier hits would be included.
        /// </summary>
        private static float Forge_worn(HitData hit, ref arj L, ref ark S)
        {
            L.arms[0].m_durability = S.max0;
            L.b.Damage(hit);

            return S.max0 - L.arms[0].m_durability;
        }

        /// <summary>
        /// Expected wear is the damage passed through times the forge.hit-wear tunable times the
        /// game durability rate. For example, 20 through with a tunable of 0.5 and a rate of 1
        /// gives 10.
        /// </summary>
        internal static float fil(float through)
        {
            return through * Tunables.Of("forge.hit-wear") * Game.m_durabilityRate;
        }

        /// <summary>
        /// Zeroes the guard pool and stamps PoolAt and HitAt with the current time, so later
        /// readings start from an empty pool at this moment.
        /// </summary>
        static void Forge_arm(ref arj L)
        {
            L.sl.Guard.Pool = 0f;
            L.sl.Guard.PoolAt = L.sl.Guard.HitAt = UnityEngine.Time.time;
        }

        /// <summary>
        /// Restarts the hover timer of L.b's enemy HUD entry, if the HUD instance and the entry
        /// both exist.
        /// </summary>
        private static void Forge_cue(ref arj L)
        {
            EnemyHud h = EnemyHud.instance;
            EnemyHud.HudData eq;
            if (h != null && h.m_huds.TryGetValue(L.b, out eq))
            {
                eq.m_hoverTimer = 0f;
            }
        }

        /// <summary>
        /// True only when Constructs.Shown reports values for the ZDO, the reported maximum is
        /// within 0.5 of S.smax, and v/mx is within 0.05 of pct. For example, v 60 and mx 120 pass
        /// for pct 0.5 and fail for 0.6. Short-circuiting skips the division when Shown fails.
        /// </summary>
        private static bool Forge_within(float pct, ref arj L, ref ark S)
        {
            float v;
            float mx;
            return Constructs.Shown(L.b.m_nview.GetZDO(), out v, out mx) && Mathf.Abs(mx - S.smax) < 0.5f && Mathf.Abs(v / mx - pct) < 0.05f;
        }

        /// <summary>
        /// Smallest strictly positive entry, or -1 when none is positive. For example, {0, 3, 1.5,
        /// -2} gives 1.5 and {0, -1} gives -1.
        /// </summary>
        internal static float fip(float[] v)
        {
            float[] a = v.Where(x => x > 0f).ToArray();
            return a.Length > 0 ? a.Min() : -1f;
        }

        /// <summary>
        /// A false check increments a.bad. The text is printed indented by two spaces, with the
        /// FAIL marker appended only on failure.
        /// </summary>
        private static void fiq(bool ok, string s, ref bcy a)
        {
            if (!ok) { a.bad++; }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Returns false as soon as a living non-player character within 8 m of either the point or
        /// a.p is found (64 is the squared distance). Null and dead characters, a.p itself and
        /// ForgeHost blades are not counted.
        /// </summary>
        private static bool fir(UnityEngine.Vector3 at, ref bcy a)
        {
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch == a.p || ch.IsDead() || ch.IsPlayer() || ForgeHost.IsBlade(ch))
                    continue;
                if ((ch.transform.position - at).sqrMagnitude < 64f || (ch.transform.position - a.p.transform.position).sqrMagnitude < 64f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads Progress.Current.Stats without a null check, so a current progress must exist. P0
        /// fields print fractions as whole percentages, so 0.25 shows as 25 percent.
        /// </summary>
        internal static string fis()
        {
            var stats = Progress.Current.Stats;
            float meadPct = Meads.Effect(stats);
            return string.Format("extra projectiles {0:0.##} (chance {1:P0}), pierce {2:0.##}, chain {3:0.##}, " +
                "bounce {4:0.##}, projectile speed {5:P0}, throw speed x{6:0.##}, area {7:P0}, brew damage {8:P0}, " +
                "mead effect {9:P0}, buff duration x{10:0.##}",
                ProjectileMods.OfThrown(stats, Stat.ExtraProjectiles),
                ProjectileMods.OfThrown(stats, Stat.AdditionalProjectileChance),
                ProjectileMods.OfThrown(stats, Stat.ProjectilePierce),
                ProjectileMods.OfThrown(stats, Stat.ProjectileChain),
                ProjectileMods.OfThrown(stats, Stat.ProjectileBounce),
                ProjectileMods.OfThrown(stats, Stat.ProjectileSpeedPct),
                MeadJarl.ThrowSpeed(stats), stats.Get(Stat.AreaPct), MeadJarl.BrewIncrease(stats), meadPct, Effects.LocalBuffFactor());
        }

        /// <summary>
        /// Flat +1 on the stat. An empty subject list passed to the increased factories below
        /// leaves Overs null rather than an empty array.
        /// </summary>
        internal static Mod fiu(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };
        internal static Mod fiv(Stat st, float v, params Subject[] on) => new Mod(st, v, false) { Form = Form.Inc, Overs = on.Length > 0 ? on : null };
        /// <summary>
        /// Flat -1 equipment slot, scoped to the cape subject.
        /// </summary>
        internal static Mod fiw() => new Mod(Stat.EquipmentSlots, -1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.ItemCape } };
        /// <summary>
        /// Flat 5 Restore scoped to fortification, applied only under a MeadConsumed gate with 0
        /// and Subject.None.
        /// </summary>
        internal static Mod fiy() => new Mod(Stat.Restore, 5, false) { Form = Form.Flat, Overs = new Subject[] { Subject.OfFortification }, Gates = new[] { Gate.On(Trigger.MeadConsumed, 0f, Subject.None) } };
        internal static StatSet fiz() => Progress.Current.Stats;
        internal static float fja(string id) => Tunables.Of(id);

        /// <summary>
        /// Removes drunk-mead effects and effects named with the PT_MeadAura. or PT_MeadBarrel.
        /// prefix. ToList copies the effects first, so removing them does not change the collection
        /// being looped over. A character without an SEMan is left as is.
        /// </summary>
        internal static void fjb(Character c)
        {
            SEMan s = c.GetSEMan();
            if (s is null) { return; }
            foreach (StatusEffect e in s.GetStatusEffects().ToList())
            {
                if (e != null && (MeadJarl.IsDrunkMead(e) || e.name.StartsWith("PT_MeadAura.") || e.name.StartsWith("PT_MeadBarrel.")))
                {
                    s.RemoveStatusEffect(e.NameHash(), true);
                }
            }
        }

        internal static void fjc(Character c)
        {
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Returns the prefab's ItemDrop data, or null when ObjectDB is not ready, the prefab is
        /// unknown, or it has no ItemDrop. An empty drop prefab is set to the found object on that
        /// same data before it is returned.
        /// </summary>
        internal static ItemDrop.ItemData fjd(string prefab)
        {
            GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop it = g != null ? g.GetComponent<ItemDrop>() : null;

            if (it == null) { return null; }
            it.m_itemData.m_dropPrefab = it.m_itemData.m_dropPrefab ?? g;

            return it.m_itemData;
        }

        internal static Mod fje(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };

        /// <summary>
        /// The gap may be up to tol times |want|, but never less than 0.01. For example, want 200
        /// allows 10, and want 0.1 allows 0.01 instead of 0.005.
        /// </summary>
        internal static bool fjf(float v, float want, float tol = 0.05f)
        {
            return Mathf.Abs(v - want) <= Mathf.Max(0.01f, Mathf.Abs(want) * tol);
        }

        internal static Mod fjg(Stat st, float v = 1) => new Mod(st, v, false) { Form = Form.Flat };
        internal static Mod fjh(Stat st, float v, params Subject[] on) => new Mod(st, v, false) { Form = Form.Inc, Overs = on.Length > 0 ? on : null };

        internal static StatSet fji() => Progress.Current.Stats;

        /// <summary>
        /// Indexes LastFeed by L.kind's integer value, so the enum order must match the array
        /// layout.
        /// </summary>
        private static float fjj(ref rh L)
        {
            return AilmentGauges.LastFeed[(int)L.kind];
        }

        internal static Mod fjk(Stat st, float v = 1) => new Mod(st, v, false) { Form = Form.Flat };
        internal static Mod fjl(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };

        internal static Mod fjm(Stat st, float v, params Subject[] on) => new Mod(st, v, false) { Form = Form.Inc, Overs = on.Length > 0 ? on : null };

        internal static StatSet fjn() => Progress.Current.Stats;

        /// <summary>
        /// A false check increments L.bad, and the FAIL marker is printed only on failure.
        /// </summary>
        private static void fjo(bool ok, string s, ref aco L)
        {
            if (!ok) { L.bad++; }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal static Mod fjp(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };

        /// <summary>
        /// Player hit carrying only fire, frost and lightning, attributed to L.p. The direction is
        /// the normalized vector from L.p's position to L.mob's, and the point is L.mob's centre.
        /// </summary>
        private static HitData Sages_elemental(float fire, float frost, float lightning, ref aco L)
        {
            HitData hit = new HitData { m_point = L.mob.GetCenterPoint(), m_dir = (L.mob.transform.position - L.p.transform.position).normalized, m_hitType = HitData.HitType.PlayerHit };

            hit.m_damage.m_fire = fire;
            hit.m_damage.m_frost = frost;
            hit.m_damage.m_lightning = lightning;
            hit.SetAttacker(L.p);

            return hit;
        }

        /// <summary>
        /// Asks DamageNet whether L.mob holds an entry under the given hash.
        /// </summary>
        private static bool Sages_pkt(int hash, ref aco L)
        {
            return DamageNet.Has(L.mob, hash);
        }

        /// <summary>
        /// Shows the three gauges of L.mob as whole percentages. It also shows a float from L.p's
        /// ZDO, keyed by the stable hash of "PT_ElementalBonus_" followed by 564 and defaulting to
        /// 0.
        /// </summary>
        private static string Sages_gauge(ref aco L)
        {
            return string.Format("gauges at B: shock {0:P0}, chill {1:P0}, ignite {2:P0}, build-up on this ZDO {3:P0}",
                AilmentGauges.Shown(L.mob, AilmentGauges.Kind.Shock),
                AilmentGauges.Shown(L.mob, AilmentGauges.Kind.Chill),
                AilmentGauges.Shown(L.mob, AilmentGauges.Kind.Ignite),
                L.p.m_nview.GetZDO().GetFloat(("PT_ElementalBonus_" + 564).GetStableHashCode(), 0f));
        }

        internal static float fjt(Character c)
        {
            return DamagingAilments.PacketsLeft(c, Subject.Poisoning);
        }

        /// <summary>
        /// Fills a new list on every call, so the caller owns the result.
        /// </summary>
        internal static List<DamagingAilments.Packet> fju(Character c)
        {
            List<DamagingAilments.Packet> list = new List<DamagingAilments.Packet>();
            DamagingAilments.Collect(c, Subject.Poisoning, list);

            return list;
        }

        /// <summary>
        /// Prints the active particle systems, enabled lights and visible non-particle renderers
        /// within 3 m of c's centre (9 is the squared distance). It then prints the particle
        /// systems under c itself.
        /// </summary>
        internal static void fjv(string notable, Character c)
        {
            if (c == null) { return; }

            Vector3 at = c.GetCenterPoint();
            int n = 0;

            // Particle systems that are inactive or currently empty are skipped before the
            // distance test.
            foreach (ParticleSystem p in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (p == null || !p.gameObject.activeInHierarchy || p.particleCount == 0)
                {
                    continue;
                }
                if ((p.transform.position - at).sqrMagnitude > 9f)
                {
                    continue;
                }

                ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                Material m = r != null ? r.sharedMaterial : null;
                Line(string.Format("    [{0}] particles {1}: {2}/{3}, size {4:0.##}, scale {5:0.##}, ",
                    notable, Pos(p.transform), p.particleCount, p.main.maxParticles,
                    p.main.startSizeMultiplier, p.transform.lossyScale.x) + string.Format("mode {0}, space {1}, mat {2}",
                    p.main.scalingMode, p.main.simulationSpace,
                    m != null ? m.name + " (" + m.shader.name + ")" : "-"));
                // Stops after 30 particle lines. n carries over into the renderer pass, and lights
                // never increase it.
                if (++n >= 30) { break; }
            }

            foreach (Light l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l == null || !l.isActiveAndEnabled)
                {
                    continue;
                }
                if ((l.transform.position - at).sqrMagnitude > 9f)
                {
                    continue;
                }

                Line(string.Format("    [{0}] light {1}: {2}, range {3:0.#}, intensity {4:0.##}, colour {5}",
                    notable, Pos(l.transform), l.type, l.range, l.intensity, l.color));
            }

            // Particle renderers are excluded because the first loop already reports their
            // systems.
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.isVisible || r is ParticleSystemRenderer)
                {
                    continue;
                }
                if ((r.bounds.center - at).sqrMagnitude > 9f)
                {
                    continue;
                }

                // Renderers in c's own hierarchy are skipped. Only c's particle systems are
                // listed, in the last loop.
                if (r.transform.IsChildOf(c.transform))
                {
                    continue;
                }
                Material m = r.sharedMaterial;
                Line(string.Format("    [{0}] renderer {1}: {2}, mat {3}, bounds {4:0.##}",
                    notable, Pos(r.transform), r.GetType().Name, m != null ? m.name + " (" + m.shader.name + ")" : "-",
                    r.bounds.size.magnitude));
                // Breaks when the shared count reaches 45, so 30 particle lines leave room for 15
                // renderers.
                if (++n >= 45) { break; }
            }

            // No distance or count limit applies here. Every system under c that has live
            // particles is printed.
            foreach (ParticleSystem p in c.GetComponentsInChildren<ParticleSystem>())
            {
                if (p.particleCount > 0)
                {
                    Line(string.Format("    [{0}] on creature {1}: {2} particles, size {3:0.##}",
                        notable, Pos(p.transform), p.particleCount, p.main.startSizeMultiplier));
                }
            }
        }

        /// <summary>
        /// Prefixes at most two parent names, so a hand two levels below Root gives Root/Arm/Hand.
        /// An object with no parent gives just its name.
        /// </summary>
        internal static string Pos(Transform t)
        {
            string s = t.name;
            for (int i = 0; i < 2 && t.parent != null; i++) { t = t.parent; s = t.name + "/" + s; }

            return s;
        }

        /// <summary>
        /// Clears the Spawned list at each cue's integer index.
        /// </summary>
        internal static void fjx(params SerpentKeeper.Cue[] cues)
        {
            foreach (SerpentKeeper.Cue c in cues)
            {
                SerpentKeeper.Spawned[(int)c].Clear();
            }
        }

        internal static Character fjy(ZDOID id)
        {
            GameObject g = id != ZDOID.None ? ZNetScene.instance.FindInstance(id) : null;

            return g == null ? null : g.GetComponent<Character>();
        }

        /// <summary>
        /// The gap may be up to 3% of |want| by default, with a 0.002 floor. For example, want 1
        /// allows 0.03.
        /// </summary>
        internal static bool fjz(float v, float want, float tol = 0.03f)
        {
            return Mathf.Abs(v - want) <= Mathf.Max(0.002f, Mathf.Abs(want) * tol);
        }

        /// <summary>
        /// Destroys the piece only when it and its Turret exist and the turret's network view is
        /// valid.
        /// </summary>
        internal static void fka(BallistaPiece b)
        {
            if (b != null && b.Turret != null && b.Turret.m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(b.gameObject);
            }
        }

        /// <summary>
        /// Turret is dereferenced directly, so it must not be null.
        /// </summary>
        internal static ZDO fkb(BallistaPiece b)
        {
            return b.Turret.m_nview.GetZDO();
        }

        /// <summary>
        /// Does nothing when c is null or has no SiegeHold. While any listed non-null ballista
        /// cannot reach c, the hold point rises 0.25 m, for at most 12 steps (3 m). Both the
        /// transform and the rigidbody are moved, then physics is synced so the next Reach test
        /// sees the new position.
        /// </summary>
        internal static void fkc(Character c, params BallistaPiece[] list)
        {
            SiegeHold h = c != null ? c.GetComponent<SiegeHold>() : null;

            if (h == null) { return; }

            for (int g = 0; g < 12 && list.Any(x => x != null && !SiegeMaster.Reach(x, c)); g++)
            {
                h.At += Vector3.up * 0.25f;
                c.transform.position = h.At;
                if (c.m_body != null) { c.m_body.position = h.At; }
                Physics.SyncTransforms();
            }

            float over;
            // Falls back to the hold height itself when the zone system is missing or no solid
            // height is found, so the printed lift is then 0.
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(h.At, out over) ? over : h.At.y;
            Line(string.Format("    target lifted to {0:0.00} m over the ground, clear from all: {1}",
                h.At.y - ground, list.All(x => x == null || SiegeMaster.Reach(x, c))));
        }

        internal static void fkd(Character c)
        {
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Waits in 0.1 s steps until SiegeMaster.Shots differs from before. It gives up after max
        /// counted seconds, which is about 80 steps by default.
        /// </summary>
        internal static IEnumerator fke(int before, float max = 8f)
        {
            for (float t = 0f; t < max && SiegeMaster.Shots == before; t += 0.1f)
            {
                yield return W(0.1f);
            }
        }

        /// <summary>
        /// Stores health as the fraction `to` of WearNTear.m_health (half by default), sets
        /// m_lastRepair to -10, and returns whether Repair reported success.
        /// </summary>
        internal static bool fkf(BallistaPiece b, float to = 0.5f)
        {
            WearNTear w = b.GetComponent<WearNTear>();
            fkb(b).Set(ZDOVars.s_health, w.m_health * to);
            w.m_lastRepair = -10f;

            return w.Repair();
        }

        internal static Mod fkg(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };

        /// <summary>
        /// Increased by default, and always scoped to Ballista only.
        /// </summary>
        internal static Mod fkh(Stat st, float v, Form f = Form.Inc) => new Mod(st, v, false) { Form = f, Overs = new[] { Subject.Ballista } };

        /// <summary>
        /// Same counting check on aei state, with one space before the FAIL marker.
        /// </summary>
        private static void fki(bool ok, string s, ref aei L)
        {
            if (!ok) { L.bad++; }
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        internal static Mod fkj(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };
        internal static Mod fkk(Stat st, float v, params Subject[] on) => new Mod(st, v, false) { Form = Form.Inc, Overs = on.Length > 0 ? on : null };

        internal static StatSet fkl() => Progress.Current.Stats;

        internal static float fkm(string id) => Tunables.Of(id);

        private static void fkn(bool ok, string s, ref aex L)
        {
            if (!ok) { L.bad++; }
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal static Mod fko(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };

        internal static Character fkp(ZDOID id)
        {
            GameObject g = id != ZDOID.None ? ZNetScene.instance.FindInstance(id) : null;

            return g == null ? null : g.GetComponent<Character>();
        }

        /// <summary>
        /// Counts only colliders that are enabled and whose objects are active in the hierarchy
        /// under L.rock.
        /// </summary>
        private static int fkq(ref aol L)
        {
            return ((Component)L.rock).GetComponentsInChildren<Collider>().Count((Collider c) => c.enabled && ((Component)c).gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Pickaxe damage of 30 at tool tier 4, aimed at the collider's bounds centre and naming
        /// that collider as the hit collider, attributed to L.p.
        /// </summary>
        private static HitData fkr(Collider c, ref aol L)
        {
            HitData hitData = new HitData
            {
                m_point = c.bounds.center,
                m_hitCollider = c
            };
            hitData.m_damage.m_pickaxe = 30f;
            hitData.m_toolTier = 4;
            hitData.SetAttacker(L.p);
            return hitData;
        }

        /// <summary>
        /// Converts a world point into L.root's local space.
        /// </summary>
        private static Vector3 fks(Vector3 w, ref aqo L)
        {
            return L.root.InverseTransformPoint(w);
        }

        /// <summary>
        /// Same check pattern for are state, with one space before the FAIL marker.
        /// </summary>
        private static void fkt(bool ok, string text, ref are L)
        {
            if (!ok) { L.bad++; }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void fku(bool ok, string text, ref arv L)
        {
            if (!ok) { L.bad++; }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void fkv(bool ok, string text, ref asj L)
        {
            if (!ok) { L.bad++; }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Falls back to L.wear.m_health when L.zdo has no stored health.
        /// </summary>
        private static float fkw(ref asl L)
        {
            return L.zdo.GetFloat(ZDOVars.s_health, L.wear.m_health);
        }

        /// <summary>
        /// Generic damage of 10 at tool tier 100, placed at L.obj's position and attributed to who.
        /// </summary>
        private static HitData fkx(Character who, ref asj L)
        {
            HitData hitData = new HitData();
            hitData.m_point = L.obj.transform.position;
            hitData.m_toolTier = 100;
            hitData.m_damage.m_damage = 10f;
            hitData.SetAttacker(who);
            return hitData;
        }

        /// <summary>
        /// Same check pattern for asu state.
        /// </summary>
        private static void fky(bool ok, string s, ref asu L)
        {
            if (!ok) { L.bad++; }
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Sums $item_wood counts over the chests Registry.Live returns whose objects are active. A
        /// chest without an inventory adds 0.
        /// </summary>
        internal static int fkz()
        {
            return Registry.Live(Registry.Chests, new List<Container>()).Where(c => c != null && c.gameObject.activeInHierarchy).Sum(c => c.GetInventory()?.CountItems("$item_wood") ?? 0);
        }

        private static void fla(bool ok, string text, ref ato L)
        {
            if (!ok) { L.bad++; }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Each drop is written as prefab:min:max:chance:levelMultiplier, and drops are joined with
        /// semicolons.
        /// </summary>
        private static string flb(ref atp L)
        {
            return string.Join(";", L.cd.m_drops.Select(d => d.m_prefab.name + ":" + d.m_amountMin + ":" + d.m_amountMax + ":" + d.m_chance + ":" + d.m_levelMultiplier));
        }

        /// <summary>
        /// Same check pattern for atz state; the helpers for aud and aus below match it.
        /// </summary>
        private static void flc(bool ok, string text, ref atz L)
        {
            if (!ok) { L.bad++; }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void fld(bool ok, string text, ref aud L)
        {
            if (!ok) { L.bad++; }
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void fle(bool ok, string s, ref aus L)
        {
            if (!ok) { L.bad++; }
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }
    }
}
