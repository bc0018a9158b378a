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
using PassiveTree.Crafting;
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
                    // An unreadable mesh cannot give its vertices, so the eight corners of its
                    // local box stand in for it; the sizes then come out as upper bounds.
                    var b = m.bounds;
                    // Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z, which covers
                    // all eight corners.
                    for (int i = 0; i < 8; i++)
                        pts.Add(t.TransformPoint(b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                }
            }
            foreach (var sk in inst.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!sk.enabled) continue;
                // The skinned renderer's bounds are already in world space, so unlike the mesh
                // corners above they are not passed through TransformPoint.
                var b = sk.bounds;       // world space box
                for (int i = 0; i < 8; i++)
                    pts.Add(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            }
            // No enabled renderer under the instance means nothing can be measured, and Min or Max
            // over an empty list would throw.
            if (pts.Count == 0) return "no visible mesh";
            Transform r2 = inst.transform;
            // Points are projected onto the instance's own axes, not the world axes, so a tilted
            // staff on the back or on the ground still measures its true length.
            var axes = new[] { r2.right, r2.up, r2.forward };
            var lo = new float[3]; var hi = new float[3];
            for (int a = 0; a < 3; a++)
            {
                lo[a] = pts.Min(p => Vector3.Dot(p, axes[a]));
                hi[a] = pts.Max(p => Vector3.Dot(p, axes[a]));
            }
            // The longest of the three local extents is taken as the shaft, so the same code works
            // whether the staff lies along right, up or forward.
            int ax = Enumerable.Range(0, 3).OrderByDescending(a => hi[a] - lo[a]).First();
            float len = hi[ax] - lo[ax];
            // Each end band covers the outer 20% of the length, so a 1.50 m staff counts points
            // within 0.30 m of either end.
            float band = len * 0.20f;
            // Width across the two axes other than the length axis, taken only from points inside
            // one end band; an end band with no points gives 0.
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
            // The basis reads "bounds" if any shown mesh is unreadable, even when other meshes
            // gave real vertices.
            string basis = inst.GetComponentsInChildren<MeshFilter>(false).All(f => f.sharedMesh == null || f.sharedMesh.isReadable) ? "vertices" : "bounds";
            // Which end is the top is not known, so the wider end is reported as the top and the
            // narrower as the other end.
            return $"length {len:0.00} m, top width {Mathf.Max(tip, butt):0.00} m, other end {Mathf.Min(tip, butt):0.00} m (by {basis}, {pts.Count} pts)";
        }

        static GameObject HandInstance(Player p)
        {
            var v = ((Humanoid)p).m_visEquipment;
            // The right-hand slot is tried first and the left one only when the right one is
            // empty.
            return v == null ? null : (v.m_rightItemInstance ?? v.m_leftItemInstance);
        }
        static GameObject BackInstance(Player p)
        {
            var v = ((Humanoid)p).m_visEquipment;
            return v == null ? null : (v.m_rightBackItemInstance ?? v.m_leftBackItemInstance);
        }

        static IEnumerator StaffSizeStep(Player p)
        {
            ErrStart();
            // The earlier debug time flag is kept so the finally block can restore it; noon
            // lighting keeps the screenshots comparable.
            bool dayWas = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            bool vanillaWas = StarterStaves.VanillaSummons;
            // Vanilla summoning is switched off for the run so the mod's staff sizing is the one
            // being measured; the old value is put back in finally.
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
            var drops = new List<GameObject>();
            try
            {
                Line($"  StaffWidthFit {StarterStaves.StaffWidthFit}, size x{0.8f}, grip shift {StarterStaves.StaffGripShift}");
                // Vanilla staves are measured only at scale 1, while the mod's staves are measured
                // at every test scale.
                var cases = staffSizeVanilla.Select(s => (id: s, scale: 1f))
                    .Concat(staffSizeOurs.SelectMany(s => staffSizeScales.Select(x => (id: s, scale: x))))
                    .ToList();
                foreach (var c in cases)
                {
                    string id = c.id;
                    float k = c.scale;
                    StarterStaves.SetTestStaffScale(k);
                    Clear(p);
                    yield return W(0.4f);
                    var item = Give(p, id);
                    // An id that cannot be given is skipped quietly, with no line and no shot.
                    if (item == null) continue;
                    yield return Wield(p, item, 4f);
                    yield return W(1.2f);
                    // The tag carries the scale suffix only when it differs from 1, so the scale 1
                    // shots keep plain names.
                    string tag = "staffsize-" + id + (Mathf.Approximately(k, 1f) ? "" : "-x" + k.ToString("0.0#", CultureInfo.InvariantCulture));
                    Vector3 fw = Fw(p), side = Rt(p), at = p.transform.position;
                    p.SetLookDir(fw, 0f);
                    // Both the look direction and the body rotation are set to the same forward
                    // vector so the camera offsets built from fw and side frame the player the
                    // same way on every case.
                    p.transform.rotation = Quaternion.LookRotation(fw);
                    yield return W(0.3f);
                    Line($"  {id} x{k}: in hand {StaffDims(HandInstance(p))}");
                    yield return Cam(at + side * 2.8f + fw * 0.4f + Vector3.up * 1.2f, at + Vector3.up * 1.05f, tag + "-hand", 45f);
                    // Hiding the hand items moves the staff to the back slot, which BackInstance
                    // then reads after the wait.
                    p.HideHandItems(false, false);
                    yield return W(1f);
                    var back = BackInstance(p);
                    Line($"  {id} x{k}: on the back {(back != null ? StaffDims(back) : "nothing on the back")}");
                    yield return Cam(at - fw * 2.4f + side * 1.4f + Vector3.up * 1.6f, at + Vector3.up * 1.15f, tag + "-back", 45f);
                    p.ShowHandItems(false, false);
                    yield return W(0.4f);
                }
                Clear(p);
                yield return W(0.3f);
                foreach (float scale in staffSizeScales)
                {
                    StarterStaves.SetTestStaffScale(scale);
                    // Drops from the previous scale are removed first so each ground shot shows
                    // only the current scale.
                    foreach (var old in drops)
                        if (old != null) ZNetScene.instance.Destroy(old);
                    drops.Clear();
                    yield return W(0.3f);
                    Vector3 fw = Fw(p), right = Rt(p);
                    Vector3 center = p.transform.position + fw * 2.5f;
                    var ids = staffSizeVanilla.Concat(staffSizeOurs).ToList();
                    for (int i = 0; i < ids.Count; i++)
                    {
                        var item = Give(p, ids[i]);
                        if (item == null) continue;
                        // Items are spread along the right vector, 0.9 m apart and centred on the
                        // middle one; with 5 ids, i = 0 sits 1.8 m to the left.
                        Vector3 pos = center + right * ((i - (ids.Count - 1) * 0.5f) * 0.9f) + Vector3.up * 0.4f;
                        // The extra 90 degree roll lays the staff on its side, and velocity is
                        // zeroed below so it does not roll out of frame before the 2 s settle.
                        var drop = ItemDrop.DropItem(item, 1, pos, Quaternion.LookRotation(fw) * Quaternion.Euler(0f, 0f, 90f));
                        // The given item is removed from the inventory once it has been dropped,
                        // so the inventory does not fill up over the scales.
                        p.GetInventory().RemoveItem(item);
                        if (drop != null)
                        {
                            var body = drop.GetComponent<Rigidbody>();
                            if (body != null) body.velocity = Vector3.zero;
                            drops.Add(drop.gameObject);
                        }
                    }
                    yield return W(2f);
                    foreach (var d in drops)
                        if (d != null) Line($"  ground x{scale}: {Utils.GetPrefabName(d)} {StaffDims(d)}");
                    string shot = "staffsize-ground" + (Mathf.Approximately(scale, 1f) ? "" : "-x" + scale.ToString("0.0#", CultureInfo.InvariantCulture));
                    yield return Cam(center - fw * 2.2f + Vector3.up * 2f, center, shot, 50f);
                    yield return Cam(center + Vector3.up * 3.6f - fw * 0.3f, center, shot + "-top", 55f);
                }
            }
            finally
            {
                // The finally block runs even when the coroutine is stopped early, so the scale,
                // drops, world switch, time of day and hands are always reset.
                StarterStaves.SetTestStaffScale(1f);
                foreach (var d in drops)
                    if (d != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(d);
                if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = vanillaWas;
                if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = dayWas;
                if (p != null)
                {
                    p.ShowHandItems(false, false);
                    Clear(p);
                }
            }
            Line("  staffsize: shots taken");
            Line("  errors: " + ErrStop());
        }

        /// <summary>Skips saving an empty chest that is not in use while the fake chest mod is on.</summary>
        static bool FakeSkipEmptySave(Container __instance) =>
            !fakeChestMod || __instance.GetInventory().NrOfItems() > 0 || __instance.IsInUse();

        static void FakeRefresh(Container c)
        {
            var bytes = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
            // Only a chest that looks empty while its stored item bytes hold more than 8 bytes
            // gets reloaded.
            if (c.GetInventory().NrOfItems() == 0 && bytes != null && bytes.Length > 8)
            {
                // Setting the last revision to the maximum makes the load see the stored data as
                // new, so it is read again.
                c.m_lastRevision = uint.MaxValue;
                containerLoad.Invoke(c, null);
            }
        }

        // ------------------------------------------------ 1027b-a: strikes and oils

        static void B1027a(bool ok, string text)
        {
            if (!ok) b1027aBad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        static IEnumerator T1027bAStep(Player p)
        {
            ErrStart();
            b1027aBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            // The patches are made only for this step and removed in finally, so later steps see
            // unpatched damage calls.
            var h = new Harmony("pov.selftest.t1027ba");
            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                postfix: new HarmonyMethod(typeof(SelfTest), "RaRecord"));
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), "B1027aSeen") { priority = 1000 });
            try
            {
                var strikes = new[]
                {
                    ("PickaxeIron", false, true), ("PickaxeAntler", false, true), ("AxeIron", true, true),
                    ("MaceIron", true, true), ("SwordIron", false, false), ("AxeIron", false, false),
                };
                foreach (var (prefab, secondary, vertical) in strikes)
                {
                    string what = prefab + (secondary ? " secondary" : " primary");
                    yield return Safe("t1801 " + what, B1027aStrike(p, prefab, secondary, vertical));
                    Clear(p);
                    Rows(Array.Empty<Mod>());
                    yield return W(0.5f);
                }
                yield return Safe("t1897 oil on a pickaxe", B1027aOil(p));
            }
            finally
            {
                h.UnpatchSelf();
                raHits.Clear();
                Clear(p);
                Rows(Array.Empty<Mod>());
            }
            Line("  t1027b-a: " + (b1027aBad == 0 ? "OK" : b1027aBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        static void B1027aSeen(Character __instance, HitData hit)
        {
            // Only hits on the creatures this test placed are recorded.
            if (hit == null || __instance == null || !b1027aMobs.Contains(__instance)) return;
            Character by = hit.GetAttacker();
            b1027aAny.Add(string.Format("{0} {1} by {2} {3:0}", __instance.GetHashCode() % 1000, hit.m_hitType,
                by == null ? AgNone : by == Player.m_localPlayer ? "player" : by.m_name, hit.GetTotalDamage()));
        }

        /// <summary>
        /// A strike is only started once the weapon is the current one and the player is free to
        /// act; otherwise the attack input could be dropped.
        /// </summary>
        static bool B1027aReady(Player p, ItemDrop.ItemData w) =>
            p.IsItemEquiped(w) && p.GetCurrentWeapon() == w && !p.InAttack() && !p.InDodge() && !p.InMinorAction()
            && !p.IsStaggering() && !p.IsKnockedBack() && p.CanMove();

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
                // Players and tamed creatures are kept; only wild creatures within SweepRadius are
                // removed.
                if (c == null || c.IsPlayer() || c.IsTamed() || Vector3.Distance(c.transform.position, at) > SweepRadius) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before the destroy so the removal goes through on this
                // client.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                removed++;
            }
            return removed;
        }

        /// <summary>Holds the creature in place: its own AI and body physics would otherwise carry it away
        ///   between the blow and the report.</summary>
        static void B1027aPin(Character c, Vector3 at, Vector3 look)
        {
            if (c == null) return;
            var ai = c.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            Quaternion rot = Quaternion.LookRotation(look);
            if (c.m_body != null)
            {
                // With the body kinematic and the AI off, neither physics nor the AI can move the
                // creature until the result is read.
                c.m_body.isKinematic = true;
                c.m_body.linearVelocity = Vector3.zero;
                c.m_body.position = at;
                c.m_body.rotation = rot;
            }
            c.transform.SetPositionAndRotation(at, rot);
            // The transforms are synced so physics queries in the same frame see the new position.
            Physics.SyncTransforms();
        }

        static IEnumerator B1027aOil(Player p)
        {
            Clear(p);
            Rows(new Mod[] { Off(Stat.OilOnClubs), Off(Stat.MasteryOils3), Off(Stat.TorchAsClub) });
            yield return W(0.3f);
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
            // Bottles are counted before and after the use so the check can confirm that exactly
            // one oil was spent.
            int before = p.GetInventory().CountItems(oil.m_shared.m_name, -1, true);
            p.UseItem(p.GetInventory(), oil, true);
            // The wait is the oil apply time plus 1.5 s of margin.
            yield return W(Oils.ApplyTime + 1.5f);
            var oiled = Oils.On(pick).Item1;
            int after = p.GetInventory().CountItems(oil.m_shared.m_name, -1, true);
            B1027a(oiled != null && oiled.Id == "PT_OilFire" && after == before - 1 && Oils.Left(pick) > 0f,
                string.Format("rubbing Searing Oil into a held pickaxe: oil on it {0}, {1:0} s left, bottles {2} -> {3} (expected PT_OilFire, >0 s, one bottle spent)",
                    oiled?.Id ?? AgNone, Oils.Left(pick), before, after));
            // A pure pierce hit of 10 is used so that any fire in it after AddTo can only have
            // come from the oil.
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 10f } };
            Oils.AddTo(hit, pick);
            B1027a(hit.m_damage.m_fire > 0f && Oils.Amount(pick) > 0f,
                string.Format("oiled pickaxe blow carries fire: +{0:0.##} fire (amount {1:0.##}, expected > 0)", hit.m_damage.m_fire, Oils.Amount(pick)));
        }

        // ------------------------------------------------ 1029 summoning staves

        static IEnumerator Summons1029Step(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string text)
            {
                if (!ok) bad++;
                Line("  " + (ok ? "PASS " : "FAIL ") + text);
            }
            LootCatalog.Ensure();
            foreach (string id in new[] { "StaffSkeleton", "StaffGreenRoots", "StaffRedTroll", "StaffSpiritCaller", "PT_StaffBoneCall" })
            {
                var staff = ggn(id, 1);
                if (staff == null)
                {
                    Line("  " + id + ": SKIP, no prefab");
                    continue;
                }
                var tags = ItemTags.Of(staff);
                var pool = LootCatalog.Affixes
                    .Where(d => d.AllowAll.All(t => tags.Has(t)) && (d.AllowAny.Length == 0 || d.AllowAny.Any(t => tags.Has(t))))
                    .ToList();
                // An affix counts as not for minions when it has tag rules and none of them names
                // "summon"; affixes with no rules at all fit any item and are left out.
                var notForMinions = pool
                    .Where(d => Array.IndexOf(d.AllowAll, "summon") < 0 && Array.IndexOf(d.AllowAny, "summon") < 0
                                && (d.AllowAll.Length != 0 || d.AllowAny.Length != 0))
                    .Select(d => d.Id)
                    .ToList();
                Check(StarterStaves.IsSummonStaff(staff) && tags.Has("summon") && pool.Count > 0 && notForMinions.Count == 0,
                    string.Format("t1954 {0}: summon staff {1}, pool {2}, not for minions: {3}", id, StarterStaves.IsSummonStaff(staff), pool.Count,
                        notForMinions.Count == 0 ? AgNone : string.Join(AgComma, notForMinions.Take(8))));
            }
            foreach (string id in new[] { "StaffFireball", "StaffIceShards", "StaffShield", "StaffLightning", "StaffClusterbomb", "SwordIron", "BowFineWood" })
            {
                var item = ggn(id, 1);
                if (item == null)
                {
                    Line("  " + id + ": SKIP, no prefab");
                    continue;
                }
                Check(!StarterStaves.IsSummonStaff(item) && !ItemTags.Of(item).Has("summon"),
                    $"t1954 {id}: not a summon staff ({ItemTags.Of(item)})");
            }
            if (StarterStaves.VanillaSummons)
                Line("  t1955: SKIP, world switch 'Vanilla summoning staves' is on");
            else
                foreach (string id in new[] { "StaffSkeleton", "StaffRedTroll", "PT_StaffBoneCall" })
                {
                    var q1 = StarterStaves.SheetOf(ggn(id, 1), null);
                    var q3 = StarterStaves.SheetOf(ggn(id, 3), null);
                    if (q1 == null || q3 == null)
                    {
                        Check(false, "t1955 " + id + ": no minion sheet");
                        continue;
                    }
                    // At quality 3 the thrall health is expected to be 1.5 times the quality 1
                    // value, within 0.5; for example 200 becomes 300.
                    float want = q1.Health * 1.5f;
                    Check(q1.Health > 0f && Mathf.Abs(q3.Health - want) < 0.5f && q3.Reserve > q1.Reserve,
                        string.Format("t1955 {0}: thrall health q1 {1:0} -> q3 {2:0} (expected {3:0}), eitr held {4:0.#} -> {5:0.#}",
                            id, q1.Health, q3.Health, want, q1.Reserve, q3.Reserve));
                }
            Line(bad == 0 ? "  summons1029: OK" : $"  summons1029: {bad} FAIL");
            yield return null;
        }

        // --- t1027b-d: the Monolith guardians -------------------------------------------------------

        /// <summary>Live creatures whose monolith tag matches the key of this spot.</summary>
        static List<Character> GuardsAt(Vector3 at)
        {
            string key = MonolithGuards.KeyAt(at);
            return Character.GetAllCharacters().Where(c => c != null && !c.IsDead()
                && c.m_nview != null && c.m_nview.IsValid()
                && c.m_nview.GetZDO().GetString("pt_mono_at", "") == key).ToList();
        }
    }
}
