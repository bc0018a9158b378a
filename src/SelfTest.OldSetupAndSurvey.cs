/*
 * Runs an in-game self-test that is driven by a task file in the config folder. Read parses that
 * file once, deletes it, and fills the shared Phase, Arg and Out values, which the World,
 * ProfileName and On properties then depend on. The helpers clear the spawn area, lay out
 * non-vanilla items, and write reports into a StringBuilder: loaded world records, scene prefabs,
 * ObjectDB items, recipes and the bag. One helper round-trips ship holds through ShipCrate. The
 * coroutines run zoom, lightning-chain and wait-for-file scenarios, then write the report to Out
 * and quit the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Data;
using PassiveTree.Progression;
using PassiveTree.Systems;
using PassiveTree.UI;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using static PassiveTree.Plugin;
using F = System.Reflection.BindingFlags;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Uses "PoVLoginRep" only for phase newtry with an Arg starting "hmaplogin", and
        /// "PoVSelfTest" otherwise. Read is called first, and it does nothing after the first call.
        /// </summary>
        static string World { get { Read(); return Phase == "newtry" && Arg != null && Arg.StartsWith("hmaplogin") ? "PoVLoginRep" : "PoVSelfTest"; } }
        /// <summary>
        /// Phase newtry with Arg nethelper or nethmapb gives "povselftestb", and newtry with an
        /// hmaplogin prefix gives "povloginrepro". Anything else falls back to Name; for example, a
        /// task of "newtry:nethmapb" gives povselftestb.
        /// </summary>
        static string ProfileName { get { Read(); return Phase == "newtry" && (Arg == "nethelper" || Arg == "nethmapb")
                ? "povselftestb" : Phase == "newtry" && Arg != null && Arg.StartsWith("hmaplogin") ? "povloginrepro" : Name; } }

        static void Read()
        {
            // The flag is set before the try, so a missing file or a failed read is not retried on
            // later property accesses.
            if (read) return;
            read = true;
            try
            {
                string task = Path.Combine(Paths.ConfigPath, "pov-selftest.txt");
                if (!File.Exists(task)) return;
                // Trim removes a trailing newline, and the split happens at the first space only,
                // so "newtry:nethelper report.txt" gives the phase token and an output path that
                // may itself contain spaces.
                string[] parts = File.ReadAllText(task).Trim().Split(new[] {' '}, 2);
                // The task is deleted as soon as it is read, so it runs on one launch only, and
                // the next start sees no task.
                File.Delete(task);
                Phase = parts[0];
                Out = parts.Length > 1 ? parts[1].Trim() : null;
                // The phase token is split at its first colon, so "newtry:hmaplogin2" gives Phase
                // "newtry" and Arg "hmaplogin2". A token with no colon, or one starting with a
                // colon, stays whole and Arg stays null.
                int colon0 = Phase.IndexOf(':');
                if (colon0 > 0) { Arg = Phase.Substring(colon0 + 1); Phase = Phase.Substring(0, colon0); }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Самопроверка] задание не прочитано: " + e.Message); }
        }

        /// <summary>
        /// An empty task file leaves Phase empty, so On is false even though the file existed and
        /// was deleted.
        /// </summary>
        static bool On { get { Read(); return !string.IsNullOrEmpty(Phase); } }

        static void ClearSpawn(Player p)
        {
            int rocks = 0;
            // Looks for colliders within 12 m of a point 1 m above the player, and removes the
            // rock, vein, destructible or altar they belong to.
            foreach (Collider col in Physics.OverlapSphere(p.transform.position + Vector3.up, 12f))
            {
                if (col == null) continue;
                // The first match in this order wins: MineRock5, MineRock, Destructible, then
                // PowerAltar.Altar.
                Component target = (Component)col.GetComponentInParent<MineRock5>()
                                ?? (Component)col.GetComponentInParent<MineRock>()
                                ?? (Component)col.GetComponentInParent<Destructible>()
                                ?? col.GetComponentInParent<PowerAltar.Altar>();
                // Skips anything that sits under a Player, so the player's own hierarchy is never
                // removed.
                if (target == null || target.GetComponentInParent<Player>() != null) continue;
                ZNetView nview = target.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                // Ownership is claimed before the network destroy, the same order used for
                // creatures below.
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(target.gameObject);
                rocks++;
            }
            int creatures = 0;
            // Walks a copy of the character list so that destroying characters does not change the
            // collection being looped over.
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                // Players and tamed creatures are skipped, as is anything farther than SweepRadius
                // from the player.
                if (Vector3.Distance(c.transform.position, p.transform.position) > SweepRadius) continue;
                ZNetView nview = c.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                creatures++;
            }
            if (rocks > 0 || creatures > 0)
                Say("у точки появления убрано камней и жил: " + rocks + ", существ: " + creatures);
        }

        static List<GameObject> Ours()
        {
            // Keeps every ObjectDB item whose name is not in the vanilla set, sorted by ordinal
            // name so the layout and the report order repeat across runs.
            return ObjectDB.instance.m_items
                .Where(go => go != null && !vanilla.Contains(go.name))
                .OrderBy(go => go.name, StringComparer.Ordinal)
                .ToList();
        }

        static void Seed(Player p, StringBuilder sb)
        {
            List<GameObject> ours = Ours();
            Vector3 origin = p.transform.position + p.transform.forward * 4f;
            int count = 0;
            foreach (GameObject prefab in ours)
            {
                // Lays the items out in rows of ten, ArenaFlat apart, starting 4 m ahead of the
                // player. For example, item 23 lands in column 3, row 2, at offset (3·ArenaFlat,
                // 0, 2·ArenaFlat).
                Vector3 at = origin + new Vector3(count % 10 * ArenaFlat, 0f, count / 10 * ArenaFlat);
                // Raises the spawn point to at least the ground height, plus 0.5 m, so items do
                // not start below the terrain.
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) + 0.5f;
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // Tags the drop as "ground" and saves it so the tag reaches the drop's network
                    // data.
                    drop.m_itemData.m_customData["pt.selftest"] = "ground";
                    drop.Save();
                }
                count++;
            }
            var bag = p.GetInventory();
            // Adds one of each item to the bag. The loop after it then tags every bag item as
            // "bag", including items that were already there.
            foreach (GameObject prefab in ours)
                bag.AddItem(prefab, 1);
            foreach (ItemDrop.ItemData it in bag.GetAllItems())
                it.m_customData["pt.selftest"] = "bag";
            sb.AppendLine("# seed: выложено " + count + " у " + origin.ToString("F0") + ", в сумке " + bag.GetAllItems().Count);
        }

        static void Survey(Player p, StringBuilder sb)
        {
            ZNetScene scene = ZNetScene.instance;
            // Reads ZDOMan's private record table through Harmony's Traverse, so only records
            // currently loaded are counted.
            Dictionary<ZDOID, ZDO> zdos = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
            var missing = new SortedDictionary<int, int>();
            var ground = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (ZDO zdo in zdos.Values)
            {
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                // Records whose prefab hash does not resolve to a scene prefab are counted per
                // hash. Records that resolve to item drops are counted per prefab name.
                if (prefab == null)
                {
                    missing.TryGetValue(zdo.GetPrefab(), out int m);
                    missing[zdo.GetPrefab()] = m + 1;
                }
                else if (prefab.GetComponent<ItemDrop>() != null)
                {
                    ground.TryGetValue(prefab.name, out int g);
                    ground[prefab.name] = g + 1;
                }
            }
            sb.AppendLine("# игрок у " + p.transform.position.ToString("F0") + ", записей мира загружено " + zdos.Count);
            sb.AppendLine("# записи мира без префаба: " + missing.Count);
            foreach (KeyValuePair<int, int> kv in missing)
                sb.AppendLine("missing " + kv.Key + " x" + kv.Value);
            sb.AppendLine("# предметы на земле (во всём загруженном мире)");
            foreach (KeyValuePair<string, int> kv in ground)
                sb.AppendLine("ground " + kv.Key + " x" + kv.Value);

            sb.AppendLine("# префабы сцены");
            foreach (GameObject go in scene.m_prefabs.Where(x => x != null).OrderBy(x => x.name, StringComparer.Ordinal))
            {
                int hash = go.name.GetStableHashCode();
                // "ok" means the hash lookup returns this same object. "OTHER:name" means a
                // different prefab owns the hash, and "UNNAMED" means the hash is absent.
                string state = scene.m_namedPrefabs.TryGetValue(hash, out GameObject named)
                    ? named == go ? "ok" : "OTHER:" + (named != null ? named.name : "null")
                    : "UNNAMED";
                sb.AppendLine("prefab " + go.name + " " + state + " ["
                    + string.Join(",", go.GetComponents<Component>().Select(c => c?.GetType().Name ?? "?")) + "]");
            }

            sb.AppendLine("# предметы ObjectDB");
            foreach (GameObject go in ObjectDB.instance.m_items.Where(x => x != null).OrderBy(x => x.name, StringComparer.Ordinal))
            {
                ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // A trailing " *" marks non-vanilla items. The scene column shows whether the
                // scene's prefab of that name is the same object as the ObjectDB entry, another
                // object, or missing.
                sb.AppendLine("item " + go.name + (vanilla.Contains(go.name) ? "" : " *")
                    + " | " + shared?.m_name
                    + " | icons " + (shared?.m_icons?.Length ?? 0)
                    + " | table " + (shared?.m_buildPieces != null
                        ? shared.m_buildPieces.name + ":" + string.Join(",", shared.m_buildPieces.m_pieces.Select(x => x != null ? x.name : "null"))
                        : "-")
                    + " | scene " + (scene.GetPrefab(go.name) == go ? "same" : scene.GetPrefab(go.name) == null ? "NONE" : "OTHER"));
            }

            sb.AppendLine("# рецепты");
            foreach (Recipe r in ObjectDB.instance.m_recipes.Where(x => x != null).OrderBy(x => x.name, StringComparer.Ordinal))
            {
                sb.AppendLine("recipe " + r.name + " -> " + (r.m_item != null ? r.m_item.name : "null") + " x" + r.m_amount
                    + " @" + (r.m_craftingStation != null ? r.m_craftingStation.name : "-") + "/" + r.m_minStationLevel
                    + " " + (r.m_enabled ? "on" : "off")
                    + " [" + string.Join(",", (r.m_resources ?? new Piece.Requirement[0]).Select(q =>
                        (q?.m_resItem != null ? q.m_resItem.name : "null") + ":" + q?.m_amount + "+" + q?.m_amountPerLevel)) + "]");
            }
        }

        static void Inventory(StringBuilder sb)
        {
            sb.AppendLine("# сумка");
            // Sorts by drop prefab name, with items that have no prefab sorted as "". Custom data
            // is printed in key order so tags such as pt.selftest compare stably between runs.
            foreach (ItemDrop.ItemData it in Player.m_localPlayer.GetInventory().GetAllItems()
                         .OrderBy(x => x.m_dropPrefab != null ? x.m_dropPrefab.name : "", StringComparer.Ordinal))
            {
                sb.AppendLine("bag " + (it.m_dropPrefab != null ? it.m_dropPrefab.name : "NO-PREFAB:" + it.m_shared.m_name)
                    + " x" + it.m_stack
                    + " {" + string.Join(",", it.m_customData.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)) + "}");
            }
        }

        static void Crate(Player p, StringBuilder sb)
        {
            ZNetScene scene = ZNetScene.instance;
            // Does a full round trip for each ship: spawn it 12 m ahead, fill the hold, pack it
            // into a crate, place a new ship from the crate, and compare the holds.
            foreach (string shipName in new[] {"VikingShip", "Karve"})
            {
                Vector3 at = p.transform.position + p.transform.forward * 12f;
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f;
                GameObject ship = UnityEngine.Object.Instantiate(scene.GetPrefab(shipName), at, Quaternion.identity);
                Piece piece = ship.GetComponent<Piece>();
                Ship hull = ship.GetComponentInChildren<Ship>();
                Container hold = ship.GetComponentInChildren<Container>();
                piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);

                List<string> want = new List<string>();
                // Adds the materials at quality 1 and the bronze sword at quality 3, so both stack
                // counts and quality must survive packing.
                foreach (var (item, amount) in new[] {("Wood", 37), ("Stone", 12), ("Resin", 5), ("Coins", 250), ("TrophyDeer", 1)})
                    hold.GetInventory().AddItem(item, amount, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                hold.GetInventory().AddItem("SwordBronze", 1, 3, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                // Calls the container's private Save so the filled hold is stored before Pack
                // reads it.
                Traverse.Create(hold).Method("Save").GetValue();
                foreach (ItemDrop.ItemData it in hold.GetInventory().GetAllItems())
                    want.Add(Line(it));
                // The item lines are sorted so the comparison does not depend on slot order.
                want.Sort(StringComparer.Ordinal);

                // Calls ShipCrate's private Pack by reflection. The resulting crate is looked up
                // in the player's bag by the prefab name "PT_PackedShip_" plus the ship name.
                bool packed = Traverse.Create(typeof(ShipCrate)).Method("Pack", new object[] {p, piece, hull}).GetValue<bool>();
                ItemDrop.ItemData crate = p.GetInventory().GetAllItems()
                    .FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_PackedShip_" + shipName);
                sb.AppendLine("crate " + shipName + ": packed=" + packed + ", crate=" + (crate != null)
                    + ", hold saved=" + (crate != null && crate.m_customData.ContainsKey("pt.pack.hold")));
                // Without a crate, only the first line is reported and the placement step is
                // skipped.
                if (crate == null) continue;

                Vector3 there = at + p.transform.right * 15f;
                there.y = ZoneSystem.instance.GetGroundHeight(there) + 1f;
                // The second ship is instantiated while ShipCrate.placing holds the crate. It is
                // reset to null right after, so later spawns are not treated as unpacking.
                Traverse.Create(typeof(ShipCrate)).Field("placing").SetValue(crate);
                GameObject placed = UnityEngine.Object.Instantiate(scene.GetPrefab(shipName), there, Quaternion.identity);
                placed.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                Traverse.Create(typeof(ShipCrate)).Field("placing").SetValue(null);

                List<string> got = placed.GetComponentInChildren<Container>().GetInventory().GetAllItems().Select(Line).ToList();
                got.Sort(StringComparer.Ordinal);
                // Reports SAME only when the sorted lines match one for one, along with the counts
                // as "want -> got". On a difference, both lists are dumped.
                bool same = want.SequenceEqual(got);
                sb.AppendLine("crate " + shipName + ": hold " + (same ? "SAME" : "DIFFERENT") + " (" + want.Count + " -> " + got.Count + ")");
                if (!same)
                {
                    foreach (string s in want) sb.AppendLine("  want " + s);
                    foreach (string s in got) sb.AppendLine("  got  " + s);
                }
                // Removes the crate so the next ship's FirstOrDefault cannot find this one.
                p.GetInventory().RemoveItem(crate);
            }
        }

        static IEnumerator ZoomThenQuit(StringBuilder sb)
        {
            TreeWindow.Ensure();
            TreeWindow w = TreeWindow.Instance;
            // Runs the zoom sequence on the main tree first, then on the craft tree.
            foreach (bool craft in new[] {false, true})
            {
                w.ToggleTree(craft);
                yield return new WaitForSecondsRealtime(3f);
                // Makes 40 steps of 0.15 s: steps 0–9 and 20–29 zoom by −3, and steps 10–19 and
                // 30–39 zoom by +3, giving two full in-and-out cycles per tree.
                for (int i = 0; i < 40; i++)
                {
                    w.Zoom(i % 20 < 10 ? -3f : 3f);
                    yield return new WaitForSecondsRealtime(0.15f);
                }
                sb.AppendLine("zoom " + (craft ? "craft" : "main") + " done");
                yield return new WaitForSecondsRealtime(2f);
            }
            if (TreeWindow.IsOpen) w.Toggle();
            yield return new WaitForSecondsRealtime(3f);
            // The report is written only when the task named an output path. Quit follows in
            // either case.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            Say("зум отработан, выходим");
            Application.Quit();
        }

        static IEnumerator Chains(Player p)
        {
            StringBuilder sb = new StringBuilder();
            List<Character> boars = new List<Character>();
            GameObject boarPrefab = ZNetScene.instance.GetPrefab("Boar");
            for (int i = 0; i < 4; i++)
            {
                // Places four boars in a staggered row. For example, i=0 is 4 m ahead and 2.7 m
                // left, i=1 is 6 m ahead and 0.9 m left, i=2 is 4 m ahead and 0.9 m right, and i=3
                // is 6 m ahead and 2.7 m right.
                Vector3 at = p.transform.position + p.transform.forward * (4f + i % 2 * 2f) + p.transform.right * (i - 1.5f) * 1.8f;
                boars.Add(UnityEngine.Object.Instantiate(boarPrefab, at, Quaternion.identity).GetComponent<Character>());
            }
            yield return new WaitForSecondsRealtime(1.5f);
            // Makes only the first three boars wet, so boar3 stays dry as a comparison.
            for (int i = 0; i < 3; i++)
                boars[i].GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            foreach (Character boar in boars)
            {
                // Sets every boar to 500 health so chain damage is unlikely to kill them and can
                // be read from what remains.
                boar.SetMaxHealth(500f);
                boar.SetHealth(500f);
            }
            yield return new WaitForSecondsRealtime(0.5f);

            // A TestChance of 1 forces the chain on this single lightning hit. It is reset to 0
            // after 2.5 s so later hits are unaffected.
            LightningChain.TestChance = 1f;
            HitData hit = new HitData();
            hit.m_damage.m_lightning = 20f;
            hit.m_point = boars[0].GetCenterPoint();
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(p);
            boars[0].Damage(hit);
            yield return new WaitForSecondsRealtime(2.5f);
            LightningChain.TestChance = 0f;

            sb.AppendLine("radius " + LightningChain.Radius(Progress.Current?.Stats) + " m");
            for (int i = 0; i < boars.Count; i++)
                sb.AppendLine("boar" + i + (i < 3 ? " wet" : " dry") + ": "
                    + (boars[i] != null ? boars[i].GetHealth().ToString("0") : "dead") + "/500");
            foreach (Character boar in boars)
                if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            Say("опись записана: " + Out);
            Application.Quit();
        }

        static IEnumerator Hold()
        {
            // Waits on the config file named by Arg, or on "veq-selftest.txt" when no Arg is
            // given.
            string file = string.IsNullOrEmpty(Arg) ? "veq-selftest.txt" : Arg;
            string path = Path.Combine(Paths.ConfigPath, file);
            float end = Time.realtimeSinceStartup + 900f;
            // Checks once a second until the file disappears or 900 s of real time pass.
            while (File.Exists(path) && Time.realtimeSinceStartup < end)
                yield return new WaitForSecondsRealtime(1f);
            // Writes "timeout" if the file still exists and "done" otherwise, then quits.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, File.Exists(path) ? "timeout\n" : "done\n");
            Say("опись записана: " + Out);
            Application.Quit();
        }
    }
}
