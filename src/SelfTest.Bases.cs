/*
 * Runs the add-on's in-game checks as coroutines, plus the helpers they share. BasesStep walks the
 * item database for implicit coverage and slot multipliers, rolls implicits on given items, wears
 * a chest, and checks each quiver kind's recipe, capacity and quality scaling, the silver quiver's
 * models and a rune on a quiver. CurseCastStep checks that a curse row turns a staff's alternative
 * attack into a cast that needs an enemy under the aim. The bell helpers pick spots, move the
 * player, swing and take screenshots, and the Bk helpers clear, count and buff bee goods. Each
 * step clears acBad at its start and reads it, with ErrStop, in its closing summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// A coroutine, so it must be driven by a runner: it sets up and moves to the arena, runs
        /// the checks in order, then clears rows and items before reporting.
        /// </summary>
        static System.Collections.IEnumerator BasesStep(Player p)
        {
            ErrStart();
            // Reset here so the closing summary counts only this step's results.
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // Every gear base in the running game takes an implicit. The roll list
            // IS the game's item database, so a base that fails here is a base
            // with no implicit.
            int withI = 0;
            // Every base without an implicit is counted, but only the first 40 names are kept so
            // the log line stays bounded.
            int without = 0;
            var missing = new List<string>();
            foreach (GameObject go0 in ObjectDB.instance.m_items)
            {
                ItemDrop d = go0 != null ? go0.GetComponent<ItemDrop>() : null;
                if (d == null) continue;
                var t = d.m_itemData.m_shared.m_itemType;
                // Weapons, bows, shields and the four armour slots count as gear; tools, ammo and
                // other types are left out.
                bool gear = t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
                // Prefabs whose names start with the four prefixes are skipped, so only the game's
                // own bases are counted.
                if (!(gear && !go0.name.StartsWith("PT_") && !go0.name.StartsWith("PoV_") && !go0.name.StartsWith("FW_") && !go0.name.StartsWith("SP_"))) continue;
                // The fresh, empty custom data means the rows read below come from the base alone,
                // not from values already stored on it.
                ItemDrop.ItemData copy = d.m_itemData.Clone();
                copy.m_dropPrefab = go0;
                copy.m_customData = new Dictionary<string, string>();
                Implicits.MarkPreview(copy);
                if (Implicits.Rows(copy).Count > 0) { withI++; }
                else { without++; if (missing.Count < 40) missing.Add(go0.name); }
            }
            Line($"  coverage: {withI} game gear bases with an implicit, {without} without: {string.Join(AgComma, missing)}");
            // The check passes only with at least 280 bases carrying an implicit; the count of
            // bases without one is logged but not tested.
            Ac(withI >= 280, $"coverage: {withI} bases carry an implicit");

            // Bases with a base implicit whose slot multiplier is not 1.
            var premiums = new List<string>();
            // Unlike the coverage pass, this one takes every item type and keeps prefixed names.
            foreach (GameObject go1 in ObjectDB.instance.m_items)
            {
                ItemDrop d = go1 != null ? go1.GetComponent<ItemDrop>() : null;
                if (d == null) continue;
                ItemDrop.ItemData copy = d.m_itemData.Clone();
                copy.m_dropPrefab = go1;
                copy.m_customData = new Dictionary<string, string>();
                Implicits.MarkPreview(copy);
                // Only items with at least one implicit row whose id starts with "base-" are
                // considered.
                if (!Implicits.Rows(copy).Any(r => r.Item1.Id.StartsWith("base-"))) continue;

                float m = Loot.LootRoller.SlotMult(Loot.ItemTags.Of(copy));
                // Formatted with the invariant culture and at most two decimals, so a multiplier
                // of 1.5 logs as "Name=1.5" on any locale.
                if (!Mathf.Approximately(m, 1f)) premiums.Add(go1.name + "=" + m.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
            Line("  base slots: " + string.Join(" ", premiums));

            // Each rolled implicit sits inside its range, and reading it twice
            // gives the same values.
            foreach (string it in new[] { "Club", "SwordIron", "ArmorIronChest", "BowFineWood", "CapeLinen" })
            {
                // A base that cannot be given is skipped without a check.
                ItemDrop.ItemData item = Give(p, it);
                if (item == null) continue;
                var first = Implicits.Rows(item);
                var defs = Implicits.Of(item);
                var kept = Implicits.Of(item);
                // Item2 and Item3 are the bounds and Item4 the rolled value, e.g. range 5 to 10
                // with 7 passes. An item with no rows fails.
                bool inRange = first.Count > 0 && first.All(r => r.Item4 >= r.Item2 && r.Item4 <= r.Item3);
                // Of is read twice and compared value by value; the count check comes first
                // because Zip would stop at the shorter list.
                bool same = defs.Count == kept.Count && defs.Zip(kept, (a, b) => a.Item2 == b.Item2).All((bool x) => x);
                Ac(inRange && same, $"{it}: {string.Join("; ", first.Select(r => Implicits.Line(r.Item1, r.Item4) + " " + Implicits.Range(r.Item2, r.Item3)))}, kept {same}");
            }

            // Worn, the iron breastplate's implicit shows in the stats.
            {
                // Finds the breastplate given in the loop above by prefab name; if it was never
                // given, the check fails.
                ItemDrop.ItemData chest = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault((ItemDrop.ItemData i) => (UnityEngine.Object)i.m_dropPrefab != (UnityEngine.Object)null && i.m_dropPrefab.name == "ArmorIronChest");
                float before = Progress.Current.Stats.Get(Stat.SteadfastReductionPct);
                // Waits before recomputing so the equip has settled when the stats are read.
                if (chest != null) { ((Humanoid)p).EquipItem(chest); yield return W(0.6f); Progress.Current.RecomputeStats(); }
                float after = Progress.Current.Stats.Get(Stat.SteadfastReductionPct);
                int v = chest != null ? Implicits.Of(chest).Select(x => x.Item2).FirstOrDefault() : 0;
                // The implicit is a whole percent and the stat a fraction: an implicit of 4
                // expects the stat to rise by 0.04, within 0.001. Only the first implicit value is
                // used.
                Ac(chest != null && Mathf.Abs((after - before) - v / 100f) < 0.001f, $"worn Iron Breastplate: steadfast {before:0.###} -> {after:0.###} (implicit {v}%)");
                // Taken off so later checks start with nothing worn.
                if (chest != null) ((Humanoid)p).UnequipItem(chest);
            }

            // Each quiver kind: prefab and recipe exist, the cells, station
            // levels and costs are its own, and the implicit's rung moves with
            // the quality while the roll stays.
            foreach (Quivers.Kind k in Quivers.Kinds)
            {
                GameObject pre = ObjectDB.instance.GetItemPrefab(k.Id);
                Recipe rec = ObjectDB.instance.m_recipes.FirstOrDefault((Recipe r) => r.m_item != null && r.m_item.name == k.Id);
                // A missing prefab or recipe fails this kind and skips its remaining checks.
                if (pre == null || rec == null) { Ac(false, $"{k.Id}: prefab {pre != null}, recipe {rec != null}"); continue; }
                ItemDrop.ItemData q = Give(p, k.Id);
                int cells = Gear.EquipmentApi.Capacity(q, false);
                // Station levels for qualities 1 to 4, compared with k.Levels in order.
                int[] levels = Enumerable.Range(1, 4).Select((int x) => rec.GetRequiredStationLevel(x)).ToArray();
                bool cost = true;
                var costs = new List<string>();
                foreach (Piece.Requirement r in rec.m_resources)
                {
                    for (int i = 1; i <= 4; i++)
                    {
                        // Every recipe resource must be listed in k.Cost by name, as First has no
                        // fallback; the amount for quality i is entry i-1, e.g. quality 3 reads
                        // Item2[2].
                        int want = k.Cost.First((System.ValueTuple<string, int[]> c) => c.Item1 == r.m_resItem.name).Item2[i - 1];
                        // A single mismatch at any quality or resource leaves cost false.
                        cost &= r.GetAmount(i) == want;
                    }
                }
                foreach ((string res, int[] want) in k.Cost) costs.Add(res + " " + string.Join("/", want));

                // The roll is read before the quality changes and again after, to show stepping
                // the quality does not reroll it.
                float roll = Quivers.RollOf(q);
                var values = new List<int>();
                // Quality is set on the live item from 1 to 4, and the implicit value is read at
                // each rung.
                for (int tier = 1; tier <= 4; tier++) { q.m_quality = tier; values.Add(Quivers.ImplicitValue(q)); }
                bool kept = Mathf.Approximately(roll, Quivers.RollOf(q));
                // The value at quality i+1 must lie within k.Range[i], bounds included, e.g. the
                // Q2 value within Range[1].
                bool rung = values.Select((int v, int i) => v >= k.Range[i].Item1 && v <= k.Range[i].Item2).All((bool x) => x);
                // Put back to quality 1 so the given quiver is not left at 4.
                q.m_quality = 1;
                Ac(cells == k.Cells && levels.SequenceEqual(k.Levels) && cost && kept && rung, $"{k.Id}: cells {cells}, station {rec.m_craftingStation?.name} levels {string.Join(",", levels)}, costs {string.Join("; ", costs)} ok {cost}, implicit Q1-Q4 {string.Join("/", values)} (u {roll:0.###} kept {kept})");
            }

            // The silver quiver carries the hunter's quiver model, on the ground and worn.
            GameObject silver = ObjectDB.instance.GetItemPrefab("PoV_QuiverSilver");
            // Inactive children are searched too, but the named renderer must also be enabled.
            bool model = silver != null && silver.GetComponentsInChildren<MeshRenderer>(true).Any((MeshRenderer r) => r.name == "PT_Model_quiverhunt" && r.enabled);
            // The worn model is looked for under the prefab's "attach" child.
            Transform look = silver != null ? silver.transform.Find("attach") : null;
            bool worn = look != null && look.Find("PT_Worn_quiverhunt") != null;
            Ac(model && worn, $"quiver model: ground {model}, worn {worn}");

            // Worn on its back (screenshots), empty and filled.
            string bas = string.IsNullOrEmpty(Out) ? System.IO.Path.Combine(Paths.ConfigPath, "pov-shot") : Out;
            // Without an attach child or a game camera, the screenshots and the ammo checks are
            // skipped.
            if (look != null && GameCamera.instance != null)
            {
                Transform cam = GameCamera.instance.transform;
                foreach ((string names, string name) in new[] { ("", "empty"), ("ArrowWood,ArrowFire", "filled") })
                {
                    // A copy of the attach model is placed ArenaFlat ahead of the camera, facing
                    // along the camera's right, so it is seen side-on.
                    GameObject show = UnityEngine.Object.Instantiate(look.gameObject, cam.position + cam.forward * ArenaFlat, Quaternion.LookRotation(cam.right, cam.up));
                    show.SetActive(true);
                    // names is a comma-separated list of ammo prefabs; the empty string fills
                    // nothing.
                    QuiverSlot.Fill(show.transform, names);
                    int filled0 = show.GetComponentsInChildren<Transform>(true).Count((Transform t) => t.name.StartsWith("ammo "));
                    // Empty must show no ammo children and filled, with two arrow kinds, exactly
                    // 6.
                    Ac(names == "" ? filled0 == 0 : filled0 == 6, $"worn quiver {name}: {filled0} ammo models");
                    // Unity captures at the end of a frame, so the copy stays alive for a wait
                    // after the capture call and is only then destroyed.
                    yield return W(0.6f);
                    ScreenCapture.CaptureScreenshot(bas + "-quiver-" + name + ".png");
                    yield return W(ArenaBumpsMax);
                    UnityEngine.Object.Destroy(show);
                }
            }

            // A Rune of Spark makes a quiver magic.
            ItemDrop.ItemData _p = Give(p, "PoV_QuiverSilver"); string _e = null, _s = null; bool _a = _p != null && Loot.RuneActions.CanTarget("PT_RuneOfSpark", _p) && Loot.RuneActions.Apply("PT_RuneOfSpark", _p, out _e, out _s, null); var _g = Loot.GearEnvelope.Of(_p); Ac(_a && Rarity.Of(_p) == ItemRarity.Magic && _g != null && _g.Affixes.Count > 0, $"Rune of Spark on a quiver: {Rarity.Of(_p)}, affixes {_g?.Affixes.Count ?? 0} ({_e ?? _s})");

            // No private quiver pool rolls on it.
            Ac(Quivers.Rows(_p).Count == 0, "no private quiver pool rolled on a new quiver");

            // Clear and Rows run again so later steps do not inherit this step's items or rows.
            Clear(p);
            Rows();
            Line("  bases: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Bee goods left over from an earlier check, in the bag and on the
        // ground near the spot, are cleared.
        static void BkClean(Player p, Vector3 at)
        {
            // Collected with ToList first so items can be removed while looping.
            foreach (ItemDrop.ItemData it in ((Humanoid)p).GetInventory().GetAllItems().Where((ItemDrop.ItemData i) => (UnityEngine.Object)i.m_dropPrefab != (UnityEngine.Object)null && BeeGoods.Is(i.m_dropPrefab.name)).ToList())
            {
                ((Humanoid)p).GetInventory().RemoveItem(it);
            }
            // Bee goods lying on the ground are removed only when they are within GbClear of the
            // spot.
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d != null && BeeGoods.Is(Utils.GetPrefabName(d.gameObject)) && Vector3.Distance(d.transform.position, at) < GbClear)
                {
                    ZNetView z = d.GetComponent<ZNetView>();
                    // Drops without a valid network view are left alone; otherwise ownership is
                    // taken if needed before the object is destroyed.
                    if (z != null && z.IsValid())
                    {
                        if (!z.IsOwner()) z.ClaimOwnership();
                        ZNetScene.instance.Destroy(d.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Turns body and look toward the target, waits 0.15 s, and starts the attack. It then
        /// watches for at least 1.4 s, and up to 3 s while the attack lasts.
        /// </summary>
        static System.Collections.IEnumerator SwingAt(Player p, Vector3 at, bool alt)
        {
            Vector3 d = at - p.transform.position;
            d.y = 0f;
            // The attack picks its direction off the camera's look, not the body.
            p.transform.rotation = Quaternion.LookRotation(d);
            p.m_lookDir = d.normalized;
            p.SetLookDir(d.normalized);
            yield return W(0.15f);
            bool started = p.StartAttack(null, alt);
            float t0 = Time.realtimeSinceStartup;
            Line($"  swing started {started}");
            int rings = Bells.Rings;
            bool shot = false;
            float shotAt = -1f;
            // Reset so the peak stagger read afterwards belongs to this swing only.
            bellStaggerPeak = 0f;
            while (Time.realtimeSinceStartup - t0 < 3f && (Time.realtimeSinceStartup - t0 < 1.4f || p.InAttack()))
            {
                if (bellWatch != null) bellStaggerPeak = Mathf.Max(bellStaggerPeak, bellWatch.GetStaggerPercentage());
                // The screenshot time is set once, 0.16 s after the first new ring, e.g. a ring at
                // 0.9 s shoots at about 1.06 s.
                if (shotAt < 0f && Bells.Rings > rings) shotAt = Time.realtimeSinceStartup + 0.16f;
                if (!shot && shotAt > 0f && Time.realtimeSinceStartup >= shotAt)
                {
                    shot = true;
                    BellShot("wave");
                }
                yield return null;
            }
        }

        /// <summary>
        /// Adds stacks in the bag to stacks of drops within 8 m of the spot, e.g. 3 in the bag and
        /// a dropped stack of 2 give 5. Only exact prefab names count.
        /// </summary>
        static int BkCount(Player p, string item, Vector3 at)
        {
            int n = p.GetInventory().GetAllItems().Where((ItemDrop.ItemData i) => (UnityEngine.Object)i.m_dropPrefab != (UnityEngine.Object)null && i.m_dropPrefab.name == item).Sum((ItemDrop.ItemData i) => i.m_stack);
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d != null && Utils.GetPrefabName(d.gameObject) == item && Vector3.Distance(d.transform.position, at) < 8f) n += d.m_itemData.m_stack;
            }
            return n;
        }
    }
}
