/*
 * Gives the self-test its small tools: builders for flat and increased stat rows and for crafted
 * hits, writers of chosen tree nodes into the player's custom data, pass/fail line loggers,
 * coroutine waits polled every 0.1 s, readers of shield, gauge, poison and turret state, despawn
 * helpers, and a dump of visual effects near a creature. Most readers go through
 * Progress.Current.Stats, so a test must change nodes or mods and recompute before it reads. The
 * Check overloads differ only in which struct's bad counter they bump. Several helpers share an
 * identical body under different names.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct bgq { public int bad; public Character mob; public Character p; }
        private struct biq { public int bad; }
        private struct bjb { public int bad; }
        private struct bjz { public int bad; public Character p; }
        private struct bkn { public int bad; }
        private struct bkz { public int bad; }
        private struct byo { public int bad; public Player p; public Progress pr; }
        private struct cci { public StatSet sheet; }
        private struct cck { public Character b; public List<ItemDrop.ItemData> arms; public ForgeHost.Slot sl; }
        private struct ccl { public Character foe; public float max0, smax; }
        private struct vr { public int bad; public Player p; }
        private struct GaugeScope { public AilmentGauges.Kind kind; }
        private struct aue { public float f; }
        private struct bka { public Vector3 fwd; }
        internal static float StatOf(Stat st)
        {
            // Null-safe at both steps. With no current progress or no stat set the result is 0, so
            // a missing profile reads the same as an unset stat.
            return Progress.Current?.Stats?.Get(st) ?? 0f;
        }

        internal static string SeenOf(BerserkerFx.Cue c)
        {
            // Repeated entries are dropped by Distinct before joining, so a cue recorded three
            // times with the same value reads once. A cue absent from Seen, or with an empty list,
            // gives the empty string.
            return BerserkerFx.Seen.TryGetValue(c, out var l) && l.Count > 0 ? string.Join(",", l.Distinct()) : "";
        }
        internal static Character FindCharacter(ZDOID id)
        {
            // ZDOID.None short-circuits the lookup, so an unset id never reaches FindInstance.
            var go = id != ZDOID.None ? ZNetScene.instance.FindInstance(id) : null;
            // An object without a Character component also yields null, the same as a missing
            // object.
            return go != null ? go.GetComponent<Character>() : null;
        }
        /// <summary>
        /// A passing check still logs its line, just without the suffix. Only failures raise a.bad.
        /// </summary>
        static void Check(bool ok, string s, ref byo a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        // A notable phrased with the engine's mod vocabulary, exactly as a build file spells one.
        internal static string NotableJson(string id, string mods) =>
            "{\"id\":\"" + id + "\",\"name\":\"" + id + "\",\"type\":\"Notable\",\"role\":\"notable\",\"x\":" + (int.Parse(id.Substring(3)) * 30) +
            ",\"y\":" + (int.Parse(id.Substring(3)) % 2 == 0 ? 50 : -50) + ",\"mods\":[" + mods + "]}";
        // Sets the player's chosen nodes by writing them where a build file would have.
        static void SetNodes(string[] nodes, ref byo a)
        {
            // Every pt.class. key is removed first. ToList snapshots the keys, because removing
            // entries while enumerating the dictionary's Keys would throw.
            foreach (var k in a.p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList()) a.p.m_customData.Remove(k);
            // An empty array drops the active subclass altogether. Otherwise asc-seeress is made
            // active and its save key holds the nodes comma-joined, e.g. {"n1","n2"} is stored as
            // "n1,n2".
            if (nodes.Length == 0) a.p.m_customData.Remove("pt.sub.active");
            else { a.p.m_customData["pt.sub.active"] = "asc-seeress"; a.p.m_customData[ClassTrees.SaveKey("asc-seeress")] = string.Join(",", nodes); }
            // Stats are recomputed at once, so the next read of the live set already reflects the
            // new nodes.
            a.pr.RecomputeStats();
        }
        // Each provider's line for one stat as the sheet lists it.
        static string SourcesOf(Stat st, Subjects on, ref cci a)
        {
            // Each row is built as group, then "/item name" when an item supplied it, then the
            // form and the value to three decimals.
            var had = new List<string>();
            a.sheet?.SourceRows(st, on, (g, it, f, v) => had.Add(g + (it != null ? "/" + it.m_shared.m_name : "") + " " + f + " " + v.ToString("0.###")));
            // Rows are joined with AgComma. No rows, including the case where a.sheet is null,
            // gives AgNone.
            return had.Count > 0 ? string.Join(AgComma, had) : AgNone;
        }
        // Clears recorded sightings, but only the cues named: other tests still read theirs.
        internal static void ClearForgeCues(params ForgeMasterFx.Cue[] cues)
        {
            // A cue never recorded is skipped. Lists are emptied in place rather than removed from
            // Seen.
            foreach (var c in cues) if (ForgeMasterFx.Seen.TryGetValue(c, out var l)) l.Clear();
        }
        // Waits until n blades are registered, or until patience runs out.
        internal static IEnumerator WaitForBlades(int n, float patience = 6f)
        {
            // Polls every 0.1 s, so the default patience allows about 60 polls. On timeout the
            // loop simply ends, so the caller must read AliveCount itself to tell success from
            // giving up.
            for (float t = 0; t < patience && ForgeHost.AliveCount < n; t += 0.1f) yield return W(0.1f);
        }
        internal static void DespawnCreature(Character c) { if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject); }
        // Extra durability `it` carries from its affixes and its maker.
        internal static float DurabilityBonus(ItemDrop.ItemData it) => DurabilityAffixes.Increased(it) + Crafting.MakersDurability(it);

        // A hit from `b`'s foe at `a`'s body.
        static HitData MeleeHit(float blunt, float chop, [Optional, DefaultParameterValue(0f)] float spirit, ref cck a, ref ccl b)
        {
            // Only blunt, chop, pickaxe and spirit damage are set. The chop figure is written to
            // both chop and pickaxe.
            var h = new HitData();
            h.m_damage.m_blunt = blunt;
            h.m_damage.m_chop = chop;
            h.m_damage.m_pickaxe = chop;
            h.m_damage.m_spirit = spirit;
            h.m_pushForce = 50f;
            h.m_staggerMultiplier = 100f;
            h.m_point = a.b.GetCenterPoint();
            // The attacker is b.foe and the type is EnemyHit, so the target takes the hit as
            // coming from that foe rather than from the player.
            h.SetAttacker(b.foe);
            h.m_hitType = HitData.HitType.EnemyHit;
            return h;
        }
        // A hit from `b` at `a`, and how much `a`'s first arm came off.
        static float ArmWear(HitData hit, ref cck a, ref ccl b)
        {
            // The first arm is reset to b.max0 before the hit, so the result is the wear of this
            // hit alone. For example, max0 100 with 97.5 left afterward returns 2.5.
            a.arms[0].m_durability = b.max0;
            a.b.Damage(hit);
            return b.max0 - a.arms[0].m_durability;
        }
        // The wear on one weapon taking `through` of a hit, at the world's durability rate.
        internal static float ExpectedWear(float through) => through * Tunables.Of("forge.hit-wear") * Game.m_durabilityRate;
        // Strips `a`'s barrier and stops it refilling, so what it has left is what the clamp lands on.
        static void DrainGuard(ref cck a) { a.sl.Guard.Pool = 0f; a.sl.Guard.PoolAt = a.sl.Guard.HitAt = Time.time; }
        // Resets the hover timer of `a`'s HUD entry.
        static void ResetHud(ref cck a)
        {
            // A missing HUD, or no entry for a.b, leaves nothing to reset.
            var hud = EnemyHud.instance;
            if (hud != null && hud.m_huds.TryGetValue(a.b, out var h)) h.m_hoverTimer = 0f;
        }
        // Whether `a`'s ZDO shows a shield of `pct` out of `smax`: the same floats `Constructs.Shown` reads for the HUD.
        static bool ShowsShield(float pct, ref cck a, ref ccl b)
        {
            // All three conditions must hold: Shown returns true, max is within 0.5 of b.smax, and
            // dur/max is within 0.05 of pct. For example, smax 200, dur 98 and max 200 give a
            // ratio of 0.49, which passes for pct 0.5.
            float dur, max;
            return Constructs.Shown(a.b.m_nview.GetZDO(), out dur, out max) && Mathf.Abs(max - b.smax) < 0.5f && Mathf.Abs(dur / max - pct) < 0.05f;
        }
        // The smallest positive entry: -1 when there is none.
        internal static float SmallestPositive(float[] v) { var p = v.Where(x => x > 0).ToArray(); return p.Length == 0 ? -1f : p.Min(); }
        /// <summary>
        /// Same logging as the other Check overloads, but it bumps this struct's bad counter.
        /// </summary>
        static void Check(bool ok, string s, ref vr a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        // True when no other living creature is within 8 m of `at` or of the player.
        static bool AreaClear(Vector3 at, ref vr a)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                // Dead creatures, players and registered blades are skipped, so only other live
                // creatures can block the area.
                if (c == null || c == a.p || c.IsDead() || c.IsPlayer() || ForgeHost.IsBlade(c)) continue;
                // Squared distances are compared with 64 (8 squared) to avoid square roots. Either
                // nearness returns false at once.
                if ((c.transform.position - at).sqrMagnitude < 64f || (c.transform.position - a.p.transform.position).sqrMagnitude < 64f) return false;
            }
            return true;
        }
        // What the player may throw, and how far each thing they throw goes.
        internal static string ThrowSummary()
        {
            // Reads Progress.Current directly, so a loaded profile is a precondition.
            var s = Progress.Current.Stats;
            float mead = Meads.Effect(s);
            // Counts print to two decimals, while chances and percentages use P0, so 0.25 prints
            // as 25 percent.
            return $"extra projectiles {ProjectileMods.OfThrown(s, Stat.ExtraProjectiles):0.##} (chance {ProjectileMods.OfThrown(s, Stat.AdditionalProjectileChance):P0}), " +
                $"pierce {ProjectileMods.OfThrown(s, Stat.ProjectilePierce):0.##}, chain {ProjectileMods.OfThrown(s, Stat.ProjectileChain):0.##}, bounce {ProjectileMods.OfThrown(s, Stat.ProjectileBounce):0.##}, " +
                $"projectile speed {ProjectileMods.OfThrown(s, Stat.ProjectileSpeedPct):P0}, throw speed x{MeadJarl.ThrowSpeed(s):0.##}, area {s.Get(Stat.AreaPct):P0}, brew damage {MeadJarl.BrewIncrease(s):P0}, mead effect {mead:P0}, buff duration x{Effects.LocalBuffFactor():0.##}";
        }
        /// <summary>
        /// A flat row of 1 with no subjects, a bare base that increased rows can scale.
        /// </summary>
        internal static Mod DubBase(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };
        /// <summary>
        /// An empty subject list is stored as null Overs rather than as an empty array.
        /// </summary>
        internal static Mod DubInc(Stat st, float v, params Subject[] on) => new Mod(st, v, false) { Form = Form.Inc, Overs = on.Length != 0 ? on : null };
        // A Flat -1 row aimed at the cape slot.
        internal static Mod CapeSlotRow() => new Mod(Stat.EquipmentSlots, -1f, false) { Form = Form.Flat, Overs = new[] { Subject.ItemCape } };
        // A Flat Restore row on fortification, gated on a consumed mead.
        internal static Mod MeadRestore() => new Mod(Stat.Restore, 5f, false) { Form = Form.Flat, Overs = new[] { Subject.OfFortification }, Gates = new[] { Gate.On(Trigger.MeadConsumed, 0f, Subject.None) } };
        /// <summary>
        /// Same set that StatOf reads, but without StatOf's null guards.
        /// </summary>
        internal static StatSet Live() => Progress.Current.Stats;
        internal static float Tune(string id) => Tunables.Of(id);
        // Clears the drunk-mead and mead aura or barrel status effects from `c`.
        internal static void ClearMeads(Character c)
        {
            // A character without a status manager is left untouched.
            var m = c.GetSEMan();
            if (m == null) return;
            // Effects are copied with ToList before any removal, so the manager's list is not
            // changed mid-loop. An effect matches on the drunk-mead test or on either name prefix.
            foreach (var e in m.GetStatusEffects().ToList())
                if (e != null && (MeadJarl.IsDrunkMead(e) || e.name.StartsWith("PT_MeadAura.") || e.name.StartsWith("PT_MeadBarrel.")))
                    m.RemoveStatusEffect(e.NameHash(), true);
        }
        /// <summary>
        /// Same validity guard as Despawn before destroying.
        /// </summary>
        internal static void DespawnDead(Character c) { if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject); }
        internal static ItemDrop.ItemData ItemOf(string prefab)
        {
            // Returns null when ObjectDB is not ready, the prefab is unknown, or it has no
            // ItemDrop.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d == null) return null;
            // Fills m_dropPrefab from the prefab only when it is unset, so later calls find it
            // already filled.
            d.m_itemData.m_dropPrefab = d.m_itemData.m_dropPrefab ?? go;
            return d.m_itemData;
        }
        internal static Mod FlatOne(Stat st) { return new Mod(st, 1f, false) { Form = Form.Flat }; }
        /// <summary>
        /// Value defaults to 1, so Flat(st) builds the same row as FlatOne(st).
        /// </summary>
        internal static Mod Flat(Stat st, float v = 1f) => new Mod(st, v, false) { Form = Form.Flat };
        // The player's live set.
        internal static StatSet LiveSet() => Progress.Current.Stats;
        // What the last published figure was worth, for telling a held-off top-up from one that went out.
        static float LastFeed(ref GaugeScope a) { return AilmentGauges.LastFeed[(int)a.kind]; }
        /// <summary>
        /// Same row as Flat, written as a block body.
        /// </summary>
        internal static Mod FlatRow(Stat st, float v = 1f) { return new Mod(st, v, false) { Form = Form.Flat }; }
        // Marks trigger `t` and checks the shield gained against `k` times `a.f`.
        static void CheckGain(Trigger t, float k, string what, ref aue a)
        {
            // Reads the shield before and after, so only what Events.Mark adds is counted. A gain
            // within 0.05 of k times a.f passes, e.g. k 2 and f 1.5 want 3.00. The result is only
            // logged, and no counter is raised.
            float before = EnergyShield.Current;
            Events.Mark(t);
            float gained = EnergyShield.Current - before;
            Line($"  {what}: +{gained:0.00} (want {k * a.f:0.00})" + (Mathf.Abs(gained - k * a.f) < 0.05f ? "" : "  ! FAIL"));
        }
        // Fires one hit of `blow` and checks the shield gained against `want`.
        internal static void CheckHitGain(int blow, float want, string what)
        {
            // Same before-and-after delta as CheckGain, but it fires a single Hit of blow through
            // EventGains instead of marking a trigger. Failure is likewise only logged.
            float before = EnergyShield.Current;
            EventGains.FireOnce(Trigger.Hit, blow, null);
            float gained = EnergyShield.Current - before;
            Line($"  {what}: +{gained:0.00} (want {want:0.00})" + (Mathf.Abs(gained - want) < 0.05f ? "" : "  ! FAIL"));
        }
        // The elemental re-key, asserted where the players will see it and where the set uses the key.
        internal static void CheckRekey(Mod m, Stat want, float wantV)
        {
            // before keeps the unrewritten mod, since m is passed by ref and RewriteStat may
            // replace it. The described text is therefore taken from the original row.
            var before = m;
            bool moved = TreeElemental.RewriteStat(ref m);
            string shown = StatText.DescribeMod(before);
            // Passes only if the rewrite reports a move, the new key equals want, the value is
            // within 0.001 of wantV, and the described text contains the checked marker string.
            Line($"  {before.Key}/{before.Form} {before.Value:0.##} -> {m.Key} {m.Value:0.###}: \"{shown}\"" +
                (moved && m.Key == want && Mathf.Abs(m.Value - wantV) < 0.001f && shown.Contains("8FD3FF") ? "" : "  ! FAIL"));
        }
        internal static Mod UnitMod(Stat st) { return new Mod(st, 1f, false) { Form = Form.Flat }; }

        /// <summary>
        /// Same shape as Inc and DubInc: a null Overs when no subjects are given.
        /// </summary>
        internal static Mod IncMod(Stat st, float v, params Subject[] on) => new Mod(st, v, false) { Form = Form.Inc, Overs = on.Length != 0 ? on : null };
        internal static StatSet PlayerStats() { return Progress.Current.Stats; }
        /// <summary>
        /// Same logging as the other overloads, counting into this struct's bad.
        /// </summary>
        static void Check(bool ok, string s, ref bgq a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        internal static Mod SourceBase(Stat st) { return new Mod(st, 1f, false) { Form = Form.Flat }; }
        // A hit from the player on `mob` carrying the given elements.
        static HitData ElementHit(float fire, float frost, float lightning, ref bgq a)
        {
            // The direction comes from the two positions rather than from a facing, so it stays
            // valid wherever a.p stands relative to a.mob.
            var h = new HitData { m_point = a.mob.GetCenterPoint(), m_dir = (a.mob.transform.position - a.p.transform.position).normalized, m_hitType = HitData.HitType.PlayerHit };
            h.m_damage.m_fire = fire;
            h.m_damage.m_frost = frost;
            h.m_damage.m_lightning = lightning;
            h.SetAttacker(a.p);
            return h;
        }
        // Whether the client asset has taken `hash` on `mob`.
        static bool ClientHas(int hash, ref bgq a) { return DamageNet.Has(a.mob, hash); }
        /// <summary>
        /// Each gauge prints as a P0 percent. The last figure reads a float from a.p's ZDO under
        /// the stable hash of the built key and shows 0 when that key was never set.
        /// </summary>
        static string GaugeReport(ref bgq a) => $"gauges at B: shock {AilmentGauges.Shown(a.mob, AilmentGauges.Kind.Shock):P0}, chill {AilmentGauges.Shown(a.mob, AilmentGauges.Kind.Chill):P0}, ignite {AilmentGauges.Shown(a.mob, AilmentGauges.Kind.Ignite):P0}, build-up on this ZDO {a.p.m_nview.GetZDO().GetFloat(StringExtensionMethods.GetStableHashCode("PT_ElementalBonus_" + 564), 0f):P0}";
        // The poison packets `c` still carries.
        internal static float PoisonLeft(Character c) { return DamagingAilments.PacketsLeft(c, Subject.Poisoning); }
        /// <summary>
        /// A fresh list is filled on every call, so the caller may keep or change it.
        /// </summary>
        internal static List<DamagingAilments.Packet> PoisonPackets(Character c) { var l = new List<DamagingAilments.Packet>(); DamagingAilments.Collect(c, Subject.Poisoning, l); return l; }
        internal static void DumpFx(string notable, Character c)
        {
            // A null creature logs nothing.
            if (c == null) return;
            var at = c.GetCenterPoint();
            int logged = 0;
            foreach (var p in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                // Only active systems with live particles within 3 m of the centre are listed; the
                // comparison is squared against 9.
                if (p == null || !p.gameObject.activeInHierarchy || p.particleCount == 0 || (p.transform.position - at).sqrMagnitude > 3f * 3f) continue;
                var r = p.GetComponent<ParticleSystemRenderer>();
                var mat = r != null ? r.sharedMaterial : null;
                Line($"    [{notable}] particles {FxPath(p.transform)}: {p.particleCount}/{p.main.maxParticles}, size {p.main.startSizeMultiplier:0.##}, scale {p.transform.lossyScale.x:0.##}, " +
                    $"mode {p.main.scalingMode}, space {p.main.simulationSpace}, mat {(mat != null ? mat.name + " (" + mat.shader.name + ")" : "-")}");
                // logged is shared with the renderer loop below. Particles stop at 30, and
                // renderers stop once the running total reaches 45, so at least 15 renderer lines
                // are always left.
                if (++logged >= 30) break;
            }
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Lights are filtered by the same 3 m radius but do not count toward the cap.
                if (l == null || !l.isActiveAndEnabled || (l.transform.position - at).sqrMagnitude > 3f * 3f) continue;
                Line($"    [{notable}] light {FxPath(l.transform)}: {l.type}, range {l.range:0.#}, intensity {l.intensity:0.##}, colour {l.color}");
            }
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Particle renderers are skipped because the first loop already listed them.
                // Distance here uses the bounds centre rather than the transform position.
                if (r == null || !r.enabled || !r.isVisible || r is ParticleSystemRenderer || (r.bounds.center - at).sqrMagnitude > 3f * 3f) continue;
                // Renderers under the creature itself are dropped here. Its own particles are
                // listed by the last loop, which has no distance filter and no cap.
                if (r.transform.IsChildOf(c.transform)) continue;
                var mat = r.sharedMaterial;
                Line($"    [{notable}] renderer {FxPath(r.transform)}: {r.GetType().Name}, mat {(mat != null ? mat.name + " (" + mat.shader.name + ")" : "-")}, bounds {r.bounds.size.magnitude:0.##}");
                if (++logged >= 45) break;
            }
            foreach (var p in c.GetComponentsInChildren<ParticleSystem>())
                if (p.particleCount > 0)
                    Line($"    [{notable}] on creature {FxPath(p.transform)}: {p.particleCount} particles, size {p.main.startSizeMultiplier:0.##}");
        }
        internal static string FxPath(Transform t)
        {
            string path = t.name;
            // Climbs at most two parents, so a deep object prints as grandparent/parent/name and a
            // root prints only its own name.
            for (int hops = 0; hops < 2 && t.parent != null; hops++) { t = t.parent; path = t.name + "/" + path; }
            return path;
        }
        // Clears what the named cues are counted against.
        internal static void ClearSerpentCues(params SerpentKeeper.Cue[] cues) { foreach (var c in cues) SerpentKeeper.Spawned[(int)c].Clear(); }
        // The character with `id`, while its object still exists.
        internal static Character FindSpawned(ZDOID id) { var go = id != ZDOID.None ? ZNetScene.instance.FindInstance(id) : null; return go != null ? go.GetComponent<Character>() : null; }
        // Equal, allowing for float rounding at the magnitude of the number.
        internal static bool Close(float v, float want, float tol = 0.03f) { return Mathf.Abs(v - want) <= Mathf.Max(0.002f, Mathf.Abs(want) * tol); }
        // Destroys the ballista piece while its turret is still valid.
        internal static void DestroyTurret(BallistaPiece b) { if (b != null && b.Turret != null && b.Turret.m_nview.IsValid()) ZNetScene.instance.Destroy(b.gameObject); }
        // The turret's ZDO.
        internal static ZDO TurretZdo(BallistaPiece b) { return b.Turret.m_nview.GetZDO(); }
        // Lifts `c` in quarter-metre steps, at most 12, until every piece in `list` can reach it, and logs the result.
        internal static void LiftIntoReach(Character c, params BallistaPiece[] list)
        {
            // Without a SiegeHold, nothing is lifted and nothing is logged.
            var hold = c != null ? c.GetComponent<SiegeHold>() : null;
            if (hold == null) return;
            // Null pieces are ignored. The loop ends as soon as every piece can reach, or after 12
            // steps, which is at most 3 m.
            for (int i = 0; i < 12 && list.Any(x => x != null && !SiegeMaster.Reach(x, c)); i++)
            {
                hold.At += Vector3.up * 0.25f;
                // hold.At, the transform and the rigidbody are all moved together. SyncTransforms
                // then pushes the change to physics, so the next Reach test sees the new height.
                c.transform.position = hold.At;
                if (c.m_body != null) c.m_body.position = hold.At;
                Physics.SyncTransforms();
            }
            // The height is measured over solid ground when ZoneSystem finds it. Otherwise
            // hold.At.y is subtracted from itself and the line prints 0.00.
            Line($"    target lifted to {hold.At.y - (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(hold.At, out float ground) ? ground : hold.At.y):0.00} m over the ground, clear from all: {list.All(x => x == null || SiegeMaster.Reach(x, c))}");
        }
        /// <summary>
        /// Same validity guard as Despawn before destroying.
        /// </summary>
        internal static void DespawnTarget(Character c) { if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject); }
        // Waits for the piece's next shot, or until `max` runs out.
        internal static IEnumerator WaitForShot(int before, float max = 8f)
        {
            // Ends once Shots moves off before or max seconds have passed, polling every 0.1 s.
            // The caller compares Shots again to tell a shot from a timeout.
            for (float t = 0f; t < max && SiegeMaster.Shots == before; t += 0.1f) yield return W(0.1f);
        }
        // Damages `b`'s turret down to `to` of its health and repairs it, with the last repair set far enough back that the repair is allowed.
        internal static bool DamageAndRepair(BallistaPiece b, float to = 0.5f)
        {
            var w = b.GetComponent<WearNTear>();
            // Health is written to the turret's ZDO as a fraction of w.m_health, e.g. 0.5 of 400
            // stores 200. The repair then reads the lowered value.
            TurretZdo(b).Set(ZDOVars.s_health, w.m_health * to);
            w.m_lastRepair = -10f;
            // The result is whatever Repair reports, so false means the repair was refused.
            return w.Repair();
        }
        // Build-file shapes: a bare base, and a row narrowed to the ballista.
        internal static Mod BallistaBase(Stat st) { return new Mod(st, 1f, false) { Form = Form.Flat }; }
        /// <summary>
        /// Overs is always narrowed to Subject.Ballista, and the form defaults to Inc unless given.
        /// </summary>
        internal static Mod BallistaMod(Stat st, float v, Form f = Form.Inc) { return new Mod(st, v, false) { Form = f, Overs = new[] { Subject.Ballista } }; }
        /// <summary>
        /// This overload's FAIL suffix has one leading space where the others have two.
        /// </summary>
        static void Check(bool ok, string s, ref biq a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : " ! FAIL")); }
        static void Check(bool ok, string s, ref bjb a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        static void Check(bool ok, string s, ref bjz a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        /// <summary>
        /// Builds a standalone set from only ms, separate from the player's live set.
        /// </summary>
        internal static StatSet SetOf(params Mod[] ms) { var s = new StatSet(); s.AddAll(ms); return s; }
        // A hit on `f`, from the player, with only fire and spirit set.
        static HitData FireHit(Character f, float fire, float spirit, ref bjz a, ref bka b)
        {
            // The direction comes from b.fwd rather than from positions, and only fire and spirit
            // damage are carried.
            var h = new HitData { m_point = f.GetCenterPoint(), m_dir = b.fwd, m_hitType = HitData.HitType.PlayerHit };
            h.m_damage.m_fire = fire;
            h.m_damage.m_spirit = spirit;
            h.SetAttacker(a.p);
            return h;
        }
        static void Check(bool ok, string s, ref bkn a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        internal static Mod BaseMod(Stat st) { return new Mod(st, 1f, false) { Form = Form.Flat }; }
        /// <summary>
        /// Same as Inc: an empty subject list gives null Overs.
        /// </summary>
        internal static Mod IncRow(Stat st, float v, params Subject[] on) => new Mod(st, v, false) { Form = Form.Inc, Overs = on.Length != 0 ? on : null };
        internal static float TuneOf(string id) => Tunables.Of(id);
        static void Check(bool ok, string s, ref bkz a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        internal static Mod FlatMod(Stat st) { return new Mod(st, 1f, false) { Form = Form.Flat }; }
        // The character with `id`, or null once its object is gone.
        internal static Character FindLinked(ZDOID id) { var go = id != ZDOID.None ? ZNetScene.instance.FindInstance(id) : null; return go != null ? go.GetComponent<Character>() : null; }
    }
}
