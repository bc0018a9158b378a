/*
 * Self-tests that run as coroutines against the local player in an arena and report pass or fail
 * lines. StaffDims measures an object's length and end widths from its visible meshes. FakeRefresh
 * forces a container to reload its saved items. T1027bAStep patches Character.Damage and
 * Character.RPC_Damage with Harmony, runs each weapon swing case and then the oil case, and
 * removes the patches in its finally block. The steps share static state: the failure counter
 * b1027aBad, the tracked greydwarfs in b1027aMobs, the hit log b1027aAny and the recorded hits in
 * raHits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ------------------------------------------------------------------ staff sizing

        /// <summary>Length and end widths over everything visible under the instance: world space vertices
        /// when the mesh is readable, else the corners of each mesh's bounds. The length axis is the biggest extent.</summary>
        static string StaffDims(GameObject inst)
        {
            if (inst == null) return "no instance";
            var pts = new List<Vector3>();
            foreach (var mf in inst.GetComponentsInChildren<MeshFilter>(false))
            {
                var r = mf.GetComponent<Renderer>();
                if (r == null || !r.enabled || mf.sharedMesh == null) continue;
                var m = mf.sharedMesh; var t = mf.transform;
                if (m.isReadable)
                    foreach (var v in m.vertices) pts.Add(t.TransformPoint(v));
                else
                {
                    var b = m.bounds;
                    // Bit 0 of i picks the x sign, bit 1 the y sign and bit 2 the z sign, giving
                    // all eight corners of the local box. For example, i = 5 (binary 101) gives
                    // +x, -y, +z. TransformPoint then moves each corner into world space.
                    for (int i = 0; i < 8; i++)
                        pts.Add(t.TransformPoint(b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                }
            }
            foreach (var sk in inst.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!sk.enabled) continue;
                // Renderer.bounds is already a world axis-aligned box, so its corners are added
                // without a transform and may be looser than the mesh itself.
                var b = sk.bounds;       // world space box
                for (int i = 0; i < 8; i++)
                    pts.Add(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            }
            if (pts.Count == 0) return "no visible mesh";
            Transform r2 = inst.transform;
            // Points are projected onto the instance's own unit axes, so extents follow the
            // object's orientation rather than the world axes, and still come out in world metres.
            var axes = new[] { r2.right, r2.up, r2.forward };
            var lo = new float[3]; var hi = new float[3];
            for (int a = 0; a < 3; a++)
            {
                lo[a] = pts.Min(p => Vector3.Dot(p, axes[a]));
                hi[a] = pts.Max(p => Vector3.Dot(p, axes[a]));
            }
            // When extents tie, OrderByDescending keeps the original order, so the lowest axis
            // index wins.
            int ax = Enumerable.Range(0, 3).OrderByDescending(a => hi[a] - lo[a]).First();
            float len = hi[ax] - lo[ax];
            // Each end zone is the 20% of length nearest that end. For example, with a length of
            // 2.0 m the band is 0.4 m, and the tip set is every point whose projection is at least
            // hi - 0.4.
            float band = len * 0.20f;
            // Width filters the points in one end zone and returns the largest span across the two
            // non-length axes. It returns 0 when no point falls in the zone.
            float Width(Func<float, bool> end)
            {
                var sel = pts.Where(p => end(Vector3.Dot(p, axes[ax]))).ToList();
                if (sel.Count == 0) return 0f;
                float w = 0f;
                for (int k = 0; k < 3; k++)
                    if (k != ax)
                        w = Mathf.Max(w, sel.Max(p => Vector3.Dot(p, axes[k])) - sel.Min(p => Vector3.Dot(p, axes[k])));
                return w;
            }
            float tip = Width(t => t >= hi[ax] - band);
            float butt = Width(t => t <= lo[ax] + band);
            // The label reads "vertices" only when every active mesh is readable; any unreadable
            // mesh makes it "bounds".
            string basis = inst.GetComponentsInChildren<MeshFilter>(false).All(f => f.sharedMesh == null || f.sharedMesh.isReadable) ? "vertices" : "bounds";
            // Which end is the tip is not known, so the wider end is reported as the top and the
            // narrower one as the other end.
            return $"length {len:0.00} m, top width {Mathf.Max(tip, butt):0.00} m, other end {Mathf.Min(tip, butt):0.00} m (by {basis}, {pts.Count} pts)";
        }

        static void FakeRefresh(Container c)
        {
            // Fires only when the live inventory is empty while the ZDO still holds more than 8
            // bytes of saved items. It then sets the last seen revision to uint.MaxValue before
            // invoking the loader held in containerLoad.
            var bytes = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
            if (c.GetInventory().NrOfItems() == 0 && bytes != null && bytes.Length > 8)
            {
                c.m_lastRevision = uint.MaxValue;
                containerLoad.Invoke(c, null);
            }
        }

        static IEnumerator T1027bAStep(Player p)
        {
            // Resets error capture and the failure counter, then strips the player's mods and
            // enables god mode, so each case starts from the same state.
            ErrStart();
            b1027aBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            // The Harmony id is specific to this test, so UnpatchSelf in the finally block removes
            // only these two patches.
            var h = new Harmony("pov.selftest.t1027ba");
            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                postfix: new HarmonyMethod(typeof(SelfTest), "RaRecord"));
            // Priority 1000 makes this prefix run ahead of lower-priority prefixes, so every
            // incoming damage RPC is logged before anything else sees it.
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), "B1027aSeen") { priority = 1000 });
            try
            {
                // Each tuple is (prefab, use secondary attack, expect a vertical swing). AxeIron
                // appears twice: its secondary attack is expected to be vertical and its primary
                // is not.
                var strikes = new[]
                {
                    ("PickaxeIron", false, true), ("PickaxeAntler", false, true), ("AxeIron", true, true),
                    ("MaceIron", true, true), ("SwordIron", false, false), ("AxeIron", false, false),
                };
                foreach (var (prefab, secondary, vertical) in strikes)
                {
                    string what = prefab + (secondary ? " secondary" : " primary");
                    // Safe wraps each case under a label. The player and mods are then reset and a
                    // short pause is taken, so one case cannot carry state into the next.
                    yield return Safe("t1801 " + what, B1027aStrike(p, prefab, secondary, vertical));
                    Clear(p);
                    Rows(Array.Empty<Mod>());
                    yield return W(0.5f);
                }
                yield return Safe("t1897 oil on a pickaxe", B1027aOil(p));
            }
            finally
            {
                // This cleanup runs when the iterator finishes or is disposed, including when a
                // case exits early.
                h.UnpatchSelf();
                raHits.Clear();
                Clear(p);
                Rows(Array.Empty<Mod>());
            }
            Line("  t1027b-a: " + (b1027aBad == 0 ? "OK" : b1027aBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        static void B1027aSeen(Character __instance, HitData hit)
        {
            // Only hits on greydwarfs registered by B1027aStrike are logged. The entry uses the
            // hash code modulo 1000 as a short id, the hit type, the attacker and the total
            // damage. The method returns void, so the original RPC always runs.
            if (hit == null || __instance == null || !b1027aMobs.Contains(__instance)) return;
            Character by = hit.GetAttacker();
            b1027aAny.Add(string.Format("{0} {1} by {2} {3:0}", __instance.GetHashCode() % 1000, hit.m_hitType,
                by == null ? AgNone : by == Player.m_localPlayer ? "player" : by.m_name, hit.GetTotalDamage()));
        }

        /// <summary>
        /// One swing of the weapon at three pinned greydwarfs, one ahead and one to each side,
        /// with two extra strikes on the board: the swing's own hits carry the Strike tag only
        /// when it is a vertical swing, and only then do strike copies follow, on greydwarfs the
        /// swing left unhit.
        /// </summary>
        static IEnumerator B1027aStrike(Player p, string prefab, bool secondary, bool vertical)
        {
            string what = prefab + (secondary ? " secondary" : " primary");
            // Two flat extra strikes are on the board, so a vertical swing has copies to spread to
            // greydwarfs it did not hit.
            Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat });
            var w = Give(p, prefab);
            if (w == null)
            {
                B1027a(false, "could not give " + prefab);
                yield break;
            }
            yield return Wield(p, w, 4f);
            // Nearby wild creatures are removed first, so the only hits recorded belong to the
            // three spawned targets.
            B1027aClearWild(p.transform.position);
            yield return W(0.4f);
            Vector3 fwd = RaFwd(p), side = Vector3.Cross(Vector3.up, fwd);
            // The targets stand 1.6 m ahead: one straight in front and one 2.5 m to each side of
            // that point.
            var spots = new[] { fwd * 1.6f, fwd * 1.6f + side * 2.5f, fwd * 1.6f - side * 2.5f };
            var mobs = new List<Character>();
            foreach (var at in spots)
            {
                var mob = RaMob("Greydwarf", p.transform.position + at, 3000f);
                if (mob != null) { mobs.Add(mob); b1027aMobs.Add(mob); }
            }
            try
            {
                // If any spawn failed, the case fails. The finally block still despawns the
                // targets that did appear.
                if (mobs.Count < spots.Length)
                {
                    B1027a(false, what + ": no greydwarfs");
                    yield break;
                }
                yield return W(1f);
                for (int i = 0; i < mobs.Count; i++)
                    B1027aPin(mobs[i], RaGround(p.transform.position + spots[i]), -fwd);
                // Waits up to 4 seconds of unscaled time for the weapon to be ready, then swings
                // anyway.
                for (float t = 0f; t < 4f && !B1027aReady(p, w); t += Time.unscaledDeltaTime)
                    yield return null;
                Face(p, mobs[0]);
                yield return null;
                Face(p, mobs[0]);
                // Logs are cleared right before the swing, so only this swing's hits are counted.
                raHits.Clear();
                b1027aAny.Clear();
                bool started = RaSwing(p, secondary);
                if (!started) Line("  swing refused: " + B1027aState(p, w));
                yield return W(2.5f);
                var sw = new SwingFilter { vertical = vertical };
                // Hits are split by the StrikeCopy flag into the swing's own hits and the
                // extra-strike copies.
                var hf = new HitFilter { orig = raHits.Where(x => (x.Tags & HitTag.StrikeCopy) == 0).ToList() };
                var copies = raHits.Where(x => (x.Tags & HitTag.StrikeCopy) != 0).ToList();
                // Passes only if the swing started, hit at least once, and every original hit
                // passes SameSwing for the expected vertical setting.
                B1027a(started && hf.orig.Count > 0 && hf.orig.All(sw.SameSwing),
                    $"{what}: swing started {started}, hits {hf.orig.Count}, tagged strike {hf.orig.Count(x => (x.Tags & HitTag.Strike) != 0)} (expected hits, {(vertical ? "all" : "none")} tagged strike)");
                // For a vertical swing, there must be at least one copy and every copy must land
                // on a target the swing left unhit. For other swings, there must be no copies.
                B1027a(vertical ? copies.Count > 0 && copies.All(x => hf.Unhit(x.C)) : copies.Count == 0,
                    $"{what}: strike copies {copies.Count}, on greydwarfs the swing missed {copies.Count(x => hf.Unhit(x.C))} (expected {(vertical ? "some, all on missed ones" : "none")}); seen [{string.Join(AgComma, b1027aAny)}]");
            }
            finally
            {
                foreach (var m in mobs) { b1027aMobs.Remove(m); Gone(m); }
                p.GetInventory().RemoveItem(w);
            }
        }

        /// <summary>
        /// This is diagnostic text printed when RaSwing refuses to start the attack.
        /// </summary>
        static string B1027aState(Player p, ItemDrop.ItemData w) =>
            string.Format("equipped {0}, current weapon {1}, in attack {2}, dodge {3}, minor action {4}, ",
                p.IsItemEquiped(w), p.GetCurrentWeapon()?.m_shared?.m_name, p.InAttack(), p.InDodge(), p.InMinorAction())
            + string.Format("staggering {0}, knocked back {1}, can move {2}, stamina {3:0}",
                p.IsStaggering(), p.IsKnockedBack(), p.CanMove(), p.GetStamina());

        static int B1027aClearWild(Vector3 at)
        {
            int removed = 0;
            foreach (var c in Character.GetAllCharacters().ToArray())
            {
                // Players, tamed creatures and anything beyond SweepRadius are left alone.
                if (c == null || c.IsPlayer() || c.IsTamed() || Vector3.Distance(c.transform.position, at) > SweepRadius) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before ZNetScene destroys the object.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                removed++;
            }
            return removed;
        }

        static IEnumerator B1027aOil(Player p)
        {
            Clear(p);
            // The three listed stats are switched off, so only the base oil rules decide which
            // items take oil.
            Rows(new Mod[] { Off(Stat.OilOnClubs), Off(Stat.MasteryOils3), Off(Stat.TorchAsClub) });
            yield return W(0.3f);
            // Each pair is (prefab, expected to accept oil). Both pickaxes and the sword should
            // accept it and the club should not.
            var takers = new[] { ("PickaxeAntler", true), ("PickaxeIron", true), ("SwordIron", true), ("Club", false) };
            foreach (var (prefab, takes) in takers)
            {
                var item = Give(p, prefab);
                if (item == null)
                {
                    B1027a(false, "could not give " + prefab);
                    continue;
                }
                bool got = Oils.Takes(item, out string msg);
                B1027a(got == takes, $"{prefab} takes oil: {got} (expected {takes}){(msg != null ? ", message '" + msg + "'" : "")}");
                p.GetInventory().RemoveItem(item);
            }
            var pick = Give(p, "PickaxeIron");
            if (pick == null)
            {
                B1027a(false, "could not give PickaxeIron");
                yield break;
            }
            yield return Wield(p, pick, 4f);
            var oil = Give(p, "PT_OilFire");
            if (oil == null)
            {
                B1027a(false, "could not give PT_OilFire");
                yield break;
            }
            // Bottles are counted before and after use to confirm that exactly one was spent.
            int before = p.GetInventory().CountItems(oil.m_shared.m_name, -1, true);
            p.UseItem(p.GetInventory(), oil, true);
            // The wait is the oil's application time plus a 1.5 s margin.
            yield return W(Oils.ApplyTime + 1.5f);
            var oiled = Oils.On(pick).Item1;
            int after = p.GetInventory().CountItems(oil.m_shared.m_name, -1, true);
            B1027a(oiled != null && oiled.Id == "PT_OilFire" && after == before - 1 && Oils.Left(pick) > 0f,
                string.Format("rubbing Searing Oil into a held pickaxe: oil on it {0}, {1:0} s left, bottles {2} -> {3} (expected PT_OilFire, >0 s, one bottle spent)",
                    oiled?.Id ?? AgNone, Oils.Left(pick), before, after));
            // A synthetic blow of 10 pierce damage. AddTo must add fire damage, and the oil must
            // still report a positive amount.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 10f } };
            Oils.AddTo(hit, pick);
            B1027a(hit.m_damage.m_fire > 0f && Oils.Amount(pick) > 0f,
                string.Format("oiled pickaxe blow carries fire: +{0:0.##} fire (amount {1:0.##}, expected > 0)", hit.m_damage.m_fire, Oils.Amount(pick)));
        }
    }
}
