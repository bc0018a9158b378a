/*
 * Stages effects beside the player, drives them directly and logs each measured result next to
 * what is expected. The spore and ice-crystal checks, the Smite ground trace and the runecarver
 * disenchant each spawn what they need, wait for it to settle, act, then remove it. The visage
 * check refills the siege's private collections through reflection, calls VisagesEarned on staged
 * waves and always puts the saved state back. The wording check reads the craft tree and the
 * shipped English and Russian line files without spawning anything. The shared t17Met, t17Nearest,
 * t17Point and t17Msg are reset before each drive and read only after it.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // In-game checks: each one drops what it needs a few metres from the player, drives the effect directly and logs the result
    // next to what is expected.
    public static partial class SelfTest
    {
        private static IEnumerator T1092(Player p)
        {
            Clear(p);
            RaClearCreated();
            // Rows starts empty and later gets a one-mod array per phase, so each phase runs with
            // only the mod it checks.
            Rows(System.Array.Empty<Mod>());
            yield return T17Ground(p);
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            if (sword != null) p.EquipItem(sword);
            Rows(new[] { new Mod(Stat.SporeOnImpact, 1, false) });
            yield return W(0.4f);
            var fwd = Fw(p);
            var right = Rt(p);
            p.transform.rotation = Quaternion.LookRotation(fwd);
            // Aims below the horizon: a forward of (0,0,1) becomes (0,-0.8,1), normalised to about
            // (0,-0.62,0.78), roughly 39 degrees down, so the swing meets the floor within reach.
            p.SetLookDir((fwd - Vector3.up * 0.8f).normalized);

            // On the floor, well in front of the player.
            t17Met = false;
            // MaxValue guarantees that any distance measured during the swing replaces it.
            t17Nearest = float.MaxValue;
            // Snapshot of the running spore count, so the logged "+n" counts only this swing's
            // spores.
            int made0 = CreatedTargets.Made;
            yield return Go(p, null, false, 4);
            p.SetLookDir((fwd - Vector3.up * 0.8f).normalized);
            yield return Done(p, 4);
            yield return W(0.3f);
            var ground = T17Newest(CreatedKind.Spore);
            var feet = p.transform.position;
            // Distances to the hit point are reported only when t17Met was set during the swing;
            // otherwise the hit point reads as an air swing and only the distance from the feet is
            // given.
            Line("  t1092 spore from a ground swing (started " + Started() + "): swing hit point " + (t17Met ? T17V(t17Point) : "none (air swing - floor under the reach)") + ", spores +" + (CreatedTargets.Made - made0) + (ground != null ? ", spore at " + T17V(ground.transform.position) + ", " + F(T17Flat(ground.transform.position, feet), "0.00") + " m from you" + (t17Met ? ", " + F(T17Flat(ground.transform.position, t17Point), "0.00") + " m from the hit point (height diff " + F(ground.transform.position.y - t17Point.y, "0.00") + ")" : "") : ", no spore") + " (expected 1 spore, more than 0.8 m from you, within ~0.5 m of the hit point)");
            yield return Shot("tasks1017-spore-ground", 0.1f);
            RaClearCreated();
            yield return W(0.3f);

            // Into a wall in front of the player: the spore should land at the foot of the wall.
            p.transform.rotation = Quaternion.LookRotation(fwd);
            // Level aim this time, so the swing meets the wall rather than the floor.
            p.SetLookDir(fwd);
            var wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_1x1");
            // The wall stands 1.4 m ahead, facing along the player's forward; it stays null when
            // the prefab is missing, and the later destroy checks for that.
            var wall = wallPrefab != null ? UnityEngine.Object.Instantiate(wallPrefab, p.transform.position + fwd * 1.4f, Quaternion.LookRotation(fwd)) : null;
            yield return W(0.5f);
            t17Met = false;
            t17Nearest = float.MaxValue;
            // made0 is reused, so the wall's spore count starts fresh from the current total.
            made0 = CreatedTargets.Made;
            yield return Go(p, null, false, 4);
            p.SetLookDir(fwd);
            yield return Done(p, 4);
            yield return W(0.3f);
            var hitOnWall = T17Newest(CreatedKind.Spore);
            feet = p.transform.position;
            Line("  t1092 spore from a swing into a wall (started " + Started() + "): hit point " + (t17Met ? T17V(t17Point) + " (" + F(T17Flat(t17Point, feet), "0.00") + " m from you)" : "none") + ", spores +" + (CreatedTargets.Made - made0) + (hitOnWall != null ? ", spore " + F(T17Flat(hitOnWall.transform.position, feet), "0.00") + " m from you" + (t17Met ? ", " + F(T17Flat(hitOnWall.transform.position, t17Point), "0.00") + " m from the hit point" : "") : ", no spore") + " (expected 1 spore at the foot of the wall, more than 0.8 m from you)");
            if (wall != null) ZNetScene.instance.Destroy(wall);
            if (sword != null) p.UnequipItem(sword);
            RaClearCreated();
            yield return W(0.3f);

            // On the struck enemy's side facing the player, three metres off, not at the player.
            Rows(new[] { new Mod(Stat.CrystalOnFreeze, 1, false) });
            yield return W(0.3f);
            var g = RaMob("Greydwarf", p.transform.position + fwd * 3, 0);
            var gl = new List<Character> { g };
            yield return W(1.2f);
            Calm(gl);
            var ai = g != null ? g.GetComponent<MonsterAI>() : null;
            // With its AI off the enemy stays where it spawned, so the hit point computed next is
            // still on its surface when the hit lands.
            if (ai != null) ai.enabled = false;
            // The player-to-enemy direction is flattened to the horizontal plane and normalised,
            // so the hit point below differs from the centre only sideways.
            var done = g.GetCenterPoint() - p.GetCenterPoint();
            done.y = 0;
            done.Normalize();
            // The enemy's centre pulled back by its radius toward the player gives the point on
            // the near side. For example, with the enemy 3 m ahead and a radius of 0.5, the hit
            // point is 2.5 m ahead at centre height.
            var hitPt = g.GetCenterPoint() - done * g.GetRadius();
            int c0 = RaCount(CreatedKind.IceCrystal);
            // The frost amount comes from RaFreezing for this enemy and is logged beside its base
            // max health, so the log shows how hard the freeze hit was.
            float frost = RaFreezing(g);
            T17Hurt(p, g, new HitData.DamageTypes { m_frost = frost }, hitPt);
            yield return W(0.6f);
            var crystal = T17Newest(CreatedKind.IceCrystal);
            feet = p.transform.position;
            Line("  t1092 crystal on freeze: frost " + F(frost, "0") + " on base health " + F(EnemyDifficulty.BaseMaxHealth(g), "0") + " (" + RaHp(g) + "), crystals " + c0 + " -> " + RaCount(CreatedKind.IceCrystal) + ", hit point " + T17V(hitPt) + (crystal != null ? ", crystal " + F(T17Flat(crystal.transform.position, hitPt), "0.00") + " m from the hit point, " + F(T17Flat(crystal.transform.position, g.transform.position), "0.00") + " m from the enemy, " + F(T17Flat(crystal.transform.position, feet), "0.00") + " m from you (enemy " + F(T17Flat(g.transform.position, feet), "0.00") + " m)" : ", no crystal") + " (expected +1 within ~0.3 m of the hit point, on the enemy's side facing you, not at you)");
            yield return Shot("tasks1017-crystal-freeze", 0.1f);
            RaClearCreated();
            Gone(gl);
            yield return W(0.4f);

            // Killed outright with frost damage: crystal near where it was hit.
            Rows(new[] { new Mod(Stat.CrystalOnColdKill, 1, false) });
            yield return W(0.3f);
            var gk = RaMob("Greydwarf", p.transform.position + fwd * 3, 20f);
            var gkl = new List<Character> { gk };
            yield return W(1.2f);
            Calm(gkl);
            // This hit point is on the enemy's right flank (centre plus right times radius), not
            // on the near side, so the crystal should follow the hit and not the line to the
            // player.
            var side = gk.GetCenterPoint() + right * gk.GetRadius();
            c0 = RaCount(CreatedKind.IceCrystal);
            // The frost amount is far above any health, so the hit kills outright and the
            // cold-kill path runs rather than the freeze path.
            T17Hurt(p, gk, new HitData.DamageTypes { m_frost = 99999f }, side);
            yield return W(0.8f);
            var killed = T17Newest(CreatedKind.IceCrystal);
            feet = p.transform.position;
            Line("  t1092 crystal on cold kill: enemy " + RaHp(gk) + ", crystals " + c0 + " -> " + RaCount(CreatedKind.IceCrystal) + ", hit point on its right flank " + T17V(side) + (killed != null ? ", crystal " + F(T17Flat(killed.transform.position, side), "0.00") + " m from the hit point, " + F(T17Flat(killed.transform.position, feet), "0.00") + " m from you" : ", no crystal") + " (expected +1 within ~0.3 m of the hit point, ~3 m from you)");
            RaClearCreated();
            Gone(gkl);
            // The rows are emptied again so that later checks start with no mods in effect.
            Rows(System.Array.Empty<Mod>());
            yield return W(0.3f);
        }

        // -- t1097 (tasks1017 task 2): the `smite` ground trace.
        private static IEnumerator T1097(Player p)
        {
            // The target spawns with 100000 as its third argument and is held by Still instead of
            // having its AI turned off.
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            yield return T17Ground(p);
            var sc = Give(p, "PT_SceptrePious");
            // Without the sceptre there is nothing to cast Smite with, so the whole check is
            // skipped and only the skip is logged.
            if (sc == null) { Line("  t1097 SKIP: no sceptre PT_SceptrePious"); yield break; }
            p.EquipItem(sc);
            yield return W(0.4f);
            var fwd = Fw(p);
            var right = Rt(p);
            var at = p.transform.position;
            // Once outdoors, once with a ceiling above the target.
            foreach (var roof in new[] { false, true })
            {
                // The outdoor target goes 3 m to the left and the roofed one 3 m to the right,
                // both 5 m ahead, so the second run does not land on the first.
                var g = RaMob("Greydwarf", at + fwd * 5 + right * (roof ? 3f : -3f), 100000f);
                var gl = new List<Character> { g };
                yield return W(1.2f);
                Still(gl);
                GameObject ceil = null;
                string what = "none";
                if (roof)
                {
                    var cc = g.transform.position + Vector3.up * 4;
                    // wood_floor is tried first, then stone_floor_2x2; if neither exists, a plain
                    // cube is built instead.
                    var floor = ZNetScene.instance.GetPrefab("wood_floor") ?? ZNetScene.instance.GetPrefab("stone_floor_2x2");
                    if (floor != null)
                    {
                        ceil = UnityEngine.Object.Instantiate(floor, cc, Quaternion.identity);
                        what = floor.name;
                        var nt = ceil.GetComponent<WearNTear>();
                        // The copy's WearNTear component is removed before the copy gets a frame,
                        // so only the floor's colliders are left to act as a ceiling.
                        if (nt != null) UnityEngine.Object.Destroy(nt);
                    }
                    else
                    {
                        ceil = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        ceil.transform.position = cc;
                        // A 4 x 0.2 x 4 slab on the "piece" layer, so traces that look for
                        // building pieces treat the cube like a built floor.
                        ceil.transform.localScale = new Vector3(4, 0.2f, 4);
                        ceil.layer = LayerMask.NameToLayer("piece");
                        what = "box collider";
                    }
                    // SyncTransforms and two frames let the new colliders take their place before
                    // the traces below run; without them a trace could miss the ceiling.
                    Physics.SyncTransforms();
                    yield return null;
                    yield return null;
                }
                var feet = g.transform.position;
                // Roof searches 8 m upward, which is enough to reach the ceiling placed 4 m above
                // the feet.
                var roofY = Floor.Roof(feet, 8f);
                var ground = Floor.Under(feet, 6f, 6f);
                float oldY;
                // GetSolidHeight is read as the comparison value; it is NaN when ZoneSystem is
                // missing or the call returns false.
                oldY = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(feet, out float oy) ? oy : float.NaN;
                // The old reading counts only when it lies within 6 m of the feet; otherwise the
                // log marks it as ignored.
                bool oldTook = !float.IsNaN(oldY) && Mathf.Abs(oldY - feet.y) < 6;
                // Health is read before the cast, so the log can show whether Smite did damage.
                float h0 = g.GetHealth();
                Smite.Cast(p, sc, new List<Character> { g });
                yield return W(0.5f);
                Line("  t1097 " + (roof ? "under a ceiling (" + what + ", 4 m up)" : "outdoors") + ": target feet y " + F(feet.y) + ", ceiling y " + (roofY.HasValue ? F(roofY.Value) : "none") + ", Smite ground y " + F(ground.y) + " (" + F(ground.y - feet.y, "0.00") + " from the feet), old GetSolidHeight y " + (float.IsNaN(oldY) ? "-" : F(oldY)) + (oldTook ? "" : " (old rule ignored it)") + ", target health " + F(h0, "0") + " -> " + F(g.GetHealth(), "0") + " (expected ground at the feet (|diff| < 0.3), not the ceiling; target took damage)");
                if (roof) yield return Shot("tasks1017-smite-roof", 0.05f);
                // Objects that carry a ZNetView are removed through ZNetScene; the fallback cube
                // has none, so it is destroyed directly.
                if (ceil != null) { if (ceil.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(ceil); else UnityEngine.Object.Destroy(ceil); }
                Gone(gl);
                yield return W(0.3f);
            }
            p.UnequipItem(sc);
        }

        // -- t1089 (tasks1017 task 12): the visage count, driven through VisagesEarned on staged run state that is put back
        // afterwards.
        private static IEnumerator T1089()
        {
            var t = typeof(MonolithGuards);
            // While a siege is live, staging would overwrite its real state, so the check is
            // skipped.
            if ((bool)AccessTools.Field(t, "live").GetValue(null)) { Line("  t1089 SKIP: a siege is running"); yield break; }
            var pack = (List<Character>)AccessTools.Field(t, "pack").GetValue(null);
            var ids = (List<ZDOID>)AccessTools.Field(t, "packIds").GetValue(null);
            var down = (HashSet<ZDOID>)AccessTools.Field(t, "reportedDown").GetValue(null);
            var dead = (HashSet<Character>)AccessTools.Field(t, "dead").GetValue(null);
            var from = (List<int>)AccessTools.Field(t, "waveFrom").GetValue(null);
            var planned = AccessTools.Field(t, "plannedWaves");
            var earned = AccessTools.Method(t, "VisagesEarned");
            // Copies of every collection and of plannedWaves are taken before anything is staged;
            // the finally block restores them from these.
            var packs = pack.ToList();
            var idsB = ids.ToList();
            var downB = down.ToList();
            var deadB = dead.ToList();
            var fromB = from.ToList();
            int plans = (int)planned.GetValue(null);
            // Meadows waves: the run's length there, computed, not hard-coded.
            int meadows = Mathf.Max(1, Mathf.CeilToInt(((int)AccessTools.Method(t, "DurationIn").Invoke(null, new object[] { Heightmap.Biome.Meadows })) / Mathf.Max(1f, MonolithGuards.WaveEvery)));
            var rows = new List<string>();
            try
            {
                // Each call empties all five collections, so rows do not leak into one another.
                // down and dead stay empty, and every staged guard is a null Character with a
                // unique ZDOID.
                int Earn(int all, Func<int, int> alive, Func<int, int, bool> inWave)
                {
                    pack.Clear();
                    ids.Clear();
                    down.Clear();
                    dead.Clear();
                    from.Clear();
                    foreach (var wave in Enumerable.Range(1, all))
                        for (int i = 0; i < alive(wave); i++)
                        {
                            pack.Add(null);
                            // The ids are unique while a wave has fewer than 10 guards: wave 9,
                            // guard 1 gets 900091.
                            ids.Add(new ZDOID(((long)(900000 + wave * 10 + i)), 1u));
                            // Guards the predicate picks get waveFrom 2 and the rest get 1; each
                            // row's label reads those picked guards as still alive.
                            from.Add(inWave(wave, i) ? 2 : 1);
                        }
                    // plannedWaves is set to the staged wave count before VisagesEarned reads it.
                    planned.SetValue(null, all);
                    return (int)earned.Invoke(null, null);
                }

                rows.Add("10 waves all cleared " + Earn(10, w => 3, (w, k) => false) + " (expected 3)");
                rows.Add("one wave-9 guard alive " + Earn(10, w => 3, (w, k) => w == 9 && k == 1) + " (expected 2)");
                rows.Add("only a wave-1 guard alive " + Earn(10, w => 3, (w, k) => w == 1) + " (expected 3)");
                rows.Add("a survivor in each of 8, 9, 10 " + Earn(10, w => 3, (w, k) => w >= 8 && k == 0) + " (expected 0)");
                // Wave 10 is staged with no guards at all, standing for a wave that found no room
                // to spawn.
                rows.Add("wave 10 had no room, all before it down " + Earn(10, w => w == 10 ? 0 : 3, (w, k) => false) + " (expected 3)");
                // This row stages a literal 8 waves; meadows appears only in the label and the
                // summary line.
                rows.Add("Meadows " + meadows + " waves all cleared " + Earn(8, w => 3, (w, k) => false) + " (expected 3)");
                rows.Add("Meadows 8 waves, wave-6 guard alive " + Earn(8, w => 3, (w, k) => w == 6 && k == 2) + " (expected 2)");
                rows.Add("Meadows 8 waves, wave-5 guard alive " + Earn(8, w => 3, (w, k) => w == 5) + " (expected 3)");
            }
            finally
            {
                // This runs even when an Invoke throws, so the siege state is never left with
                // staged guards.
                pack.Clear(); pack.AddRange(packs);
                ids.Clear(); ids.AddRange(idsB);
                down.Clear(); foreach (var x in downB) down.Add(x);
                dead.Clear(); foreach (var x in deadB) dead.Add(x);
                from.Clear(); from.AddRange(fromB);
                planned.SetValue(null, plans);
            }
            Line("  t1089 visages (VisageWaves " + 3 + ", Meadows plans " + meadows + " waves - expected 8): " + string.Join("; ", rows.ToArray()));
            yield break;
        }

        // -- t1090 (tasks1017 task 1): Alt+RMB on the window's bag list disenchants a Magic or rarer item at a runecarver table
        // and leaves a Common one alone. The Alt check is patched for the drive only and unpatched afterwards.
        private static IEnumerator T1090(Player p)
        {
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            var gui = InventoryGui.instance;
            var tablePrefab = ZNetScene.instance.GetPrefab("PT_RuneCarverTable");
            if (tablePrefab == null || gui == null) { Line("  t1090 SKIP: no runecarver table prefab or inventory window"); yield break; }
            // The table stands 1.2 m ahead; the wait that follows gives its station time to come
            // up before it is looked up.
            var table = UnityEngine.Object.Instantiate(tablePrefab, p.transform.position + Fw(p) * 1.2f, Quaternion.identity);
            yield return W(1.0f);
            var magic = GiveRaw(p, "SwordIron");
            // Both swords are the same item, so rarity is the only difference between the two
            // drives.
            if (magic != null) Rarity.Set(magic, ItemRarity.Magic);
            var common = GiveRaw(p, "SwordIron");
            if (common != null) Rarity.Set(common, ItemRarity.Common);
            var st = table.GetComponentInChildren<CraftingStation>();
            if (st != null) p.SetCraftingStation(st);
            gui.Show(null, 1);
            yield return W(0.8f);
            // The station is applied again if showing the window changed it, because the
            // disenchant path depends on being at the runecarver table.
            if (st != null && p.GetCurrentCraftingStation() != st) p.SetCraftingStation(st);
            var atTable = RuneCarverTable.Is(p.GetCurrentCraftingStation());
            var prefix = AccessTools.Method(AccessTools.Inner(typeof(CraftSalvage), "Gui_RightClick"), "Prefix");
            // A Harmony instance with its own id, so UnpatchSelf in the finally block removes only
            // this transpiler.
            var h1 = new Harmony("pov.selftest.tasks1017.alt");
            try
            {
                h1.Patch(prefix, transpiler: new HarmonyMethod(typeof(SelfTest), "T17AltT"));
                // A snapshot of the bag; T17Diff compares snapshots taken before and after each
                // drive to show what was removed or added.
                var bag0 = T17Bag(p);
                // t17Msg is cleared before each drive, so the message read afterwards belongs to
                // that drive.
                t17Msg = null;
                // The prefix returns false when it handles the click itself, which in Harmony
                // skips the original; "handled" is therefore logged as the inverse of this result.
                bool vanilla1 = magic != null && (bool)prefix.Invoke(null, new object[] { gui.m_playerGrid, magic });
                yield return W(0.3f);
                var bag1 = T17Bag(p);
                var msg1 = t17Msg;
                t17Msg = null;
                bool vanilla2 = common != null && (bool)prefix.Invoke(null, new object[] { gui.m_playerGrid, common });
                yield return W(0.3f);
                var bag2 = T17Bag(p);
                var msg2 = t17Msg;
                Line("  t1090 at the runecarver table " + atTable + "; Alt+RMB on the Magic sword: handled " + (!vanilla1) + ", sword left in bag " + (magic != null && p.GetInventory().ContainsItem(magic)) + ", bag change " + T17Diff(bag0, bag1) + ", message '" + (msg1 ?? "none") + "' (expected handled, sword gone, dust added, 'Disenchanted: ...')");
                Line("  t1090 Alt+RMB on the Common sword: handled " + (!vanilla2) + ", sword left in bag " + (common != null && p.GetInventory().ContainsItem(common)) + ", bag change " + T17Diff(bag1, bag2) + ", message '" + (msg2 ?? "none") + "' (expected handled, sword kept, no change, 'Only Magic or higher items can be disenchanted')");
            }
            finally
            {
                h1.UnpatchSelf();
            }
            gui.Hide();
            // Whatever sword is still in the bag is removed, so later checks do not find it.
            if (magic != null && p.GetInventory().ContainsItem(magic)) p.GetInventory().RemoveItem(magic);
            if (common != null && p.GetInventory().ContainsItem(common)) p.GetInventory().RemoveItem(common);
            ZNetScene.instance.Destroy(table);
        }
    }
}
