/*
 * Runs in-game self-test steps and their helpers, reporting each check through Ac and Line. The
 * hook test spawns and pins a greydwarf, retries the alternate swing, then compares its health and
 * horizontal distance before and after. The treasure-map checks find the drawn cross on the paper
 * pixels and test the world/paper transform both ways. The loot step rolls seeded drops and
 * treasure chests against the catalog, and the shield test toggles a water-melee stat while
 * swimming. The steps share acBad and the tcOn/tcPointer fields, and they pause with W so equips
 * and stat changes can take effect between checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using PassiveTree.Encounters;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Uses Harmony's __result convention: while tcOn is set the result is replaced by the
        /// stored tcPointer, otherwise the original value passes through untouched.
        /// </summary>
        private static void TcPointer(ref Vector3 __result)
        {
            if (tcOn)
            {
                __result = tcPointer;
            }
        }

        /// <summary>
        /// Walks up from t toward stop, excluding stop itself, and keeps at most the seven nearest
        /// names. For example, a Button under a Panel directly below stop gives "Panel/Button".
        /// </summary>
        private static string TcPath(Transform t, Transform stop)
        {
            var parts = new List<string>();
            while (t != null && t != stop && parts.Count < 7)
            {
                parts.Add(t.name);
                t = t.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Returns false only for the tooltip that is currently shown and true for any other.
        /// </summary>
        private static bool HoldCutTip(UITooltip __instance)
        {
            return UITooltip.m_current != __instance;
        }

        /// <summary>
        /// Null becomes an empty string, and anything longer than 40 characters is cut to its first
        /// 40 plus an ellipsis, so a 50-character string comes back as 41 characters.
        /// </summary>
        private static string Trim(string s)
        {
            if (s == null)
            {
                return "";
            }
            return s.Length <= 40 ? s : s.Substring(0, 40) + "…";
        }

        /// <summary>
        /// The finally block removes the greydwarf whether the test passes, fails or throws, and
        /// done receives the single pass/fail result.
        /// </summary>
        private static IEnumerator Tools1029Pull(Player p, ItemDrop.ItemData pick, Action<bool> done)
        {
            int cleared = B1027aClearWild(p.transform.position);
            if (cleared > 0)
            {
                Line("  removed " + cleared + " wild creatures near the arena");
            }
            yield return W(0.4f);
            var fwd = RaFwd(p);
            var mob = RaMob("Greydwarf", p.transform.position + fwd * 3.3f, 3000f);
            if (mob == null)
            {
                Line("  FAIL t1909 pull: no greydwarf");
                done(false);
                yield break;
            }
            try
            {
                yield return W(1f);
                if (p.m_body != null)
                {
                    // Clears any leftover player motion so it cannot change the distance measured
                    // around the swing.
                    p.m_body.linearVelocity = Vector3.zero;
                }
                B1027aPin(mob, RaGround(p.transform.position + fwd * 3.3f), -fwd);
                float hp0 = mob.GetHealth();
                bool started = false;
                int tries = 0;
                float before = 0f;
                while (!started && tries < 3)
                {
                    tries++;
                    // Each try waits up to 4 unscaled seconds for the player to be ready before
                    // swinging.
                    for (float t = 0f; t < 4f && !B1027aReady(p, pick); t += Time.unscaledDeltaTime)
                    {
                        yield return null;
                    }
                    yield return W(0.2f);
                    Face(p, mob);
                    yield return null;
                    // Facing is set again after one frame so the player still points at the
                    // greydwarf when the swing begins.
                    Face(p, mob);
                    // The baseline is taken right before the swing, so only movement caused by the
                    // swing counts.
                    before = T1029Flat(p.transform.position, mob.transform.position);
                    started = RaSwing(p, true);
                    if (!started)
                    {
                        Line("  alt swing " + tries + " refused: " + B1027aState(p, pick));
                        yield return W(0.5f);
                    }
                }
                yield return W(2f);
                float after = T1029Flat(p.transform.position, mob.transform.position);
                // All three must hold: the swing started, health dropped, and the gap closed by at
                // least 1 m. For example, 3.30 -> 2.10 m (1.2 closer) passes, but 3.30 -> 2.50 m
                // fails.
                bool pulled = started && mob.GetHealth() < hp0 && before - after >= 1f;
                Line("  " + (pulled ? "OK   " : "FAIL ") + string.Format("t1909 Hook pull: started {0} (tries {1}), greydwarf hit {2} (hp {3:0} -> {4:0}), distance {5:0.00} -> {6:0.00} m (expected at least 1 m closer)", started, tries, mob.GetHealth() < hp0, hp0, mob.GetHealth(), before, after));
                done(pulled);
            }
            finally
            {
                Gone(mob);
            }
        }

        /// <summary>
        /// Horizontal distance with height ignored; for example, (0,5,0) and (3,0,4) are 5 m apart.
        /// </summary>
        private static float T1029Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Scans the 384x384 paper for opaque cross-ink texels and averages their centres into a
        /// paper point. That point is mapped back to the world and must land within one texel's
        /// width of the treasure. Then 64 seeded random points must round-trip under 1 cm, the
        /// area's corners must map to (0,0) and (1,1), and world north must point straight up the
        /// paper.
        /// </summary>
        private static void CrossCheck(TreasureMaps.Record r, string what)
        {
            var pixels = TreasureMapPaper.Pixels(r, false);
            int count = 0;
            double sumX = 0d;
            double sumY = 0d;
            var ink = TreasureMapPaper.CrossInk;
            for (int y = 0; y < 384; y++)
            {
                for (int x = 0; x < 384; x++)
                {
                    // Pixels are row-major, so texel (x, y) sits at index y*384 + x.
                    var c = pixels[y * 384 + x];
                    if (c.r == ink.r && c.g == ink.g && c.b == ink.b && c.a == 255)
                    {
                        count++;
                        sumX += x + 0.5;
                        sumY += y + 0.5;
                    }
                }
            }
            float texel = TreasureMapPaper.MetresPerTexel(r);
            if (count == 0)
            {
                Ac(false, what + ": no cross on the paper");
                return;
            }
            // Centres are converted to 0..1 paper coordinates; a cross centred on texel 192 gives
            // 192.5/384 ≈ 0.501.
            var centre = new Vector2((float)(sumX / count) / 384f, (float)(sumY / count) / 384f);
            float off = Utils.DistanceXZ(TreasureMapPaper.PaperToWorld(r, centre), r.Pos);
            Ac(off <= texel, string.Format("{0}: the drawn cross ({1} texels) is {2:0.00} m from the treasure (1 texel = {3:0.00} m)", what, count, off, texel));
            float worst = 0f;
            // The fixed seed keeps the sampled points identical on every run.
            var rng = new System.Random(5);
            for (int i = 0; i < 64; i++)
            {
                var world = new Vector3(r.Min.x + (float)rng.NextDouble() * r.Size, 0f, r.Min.y + (float)rng.NextDouble() * r.Size);
                worst = Mathf.Max(worst, Utils.DistanceXZ(TreasureMapPaper.PaperToWorld(r, TreasureMapPaper.WorldToPaper(r, world)), world));
            }
            var low = TreasureMapPaper.WorldToPaper(r, new Vector3(r.Min.x, 0f, r.Min.y));
            var high = TreasureMapPaper.WorldToPaper(r, new Vector3(r.Min.x + r.Size, 0f, r.Min.y + r.Size));
            var north = TreasureMapPaper.WorldToPaper(r, r.Pos + Vector3.forward * 10f) - TreasureMapPaper.WorldToPaper(r, r.Pos);
            // north.y > 0 with near-zero x means +z in the world runs straight up the paper with
            // no sideways lean.
            bool sound = worst < 0.01f && low.sqrMagnitude < 1e-06f && (high - Vector2.one).sqrMagnitude < 1e-06f && north.y > 0f && Mathf.Abs(north.x) < 1e-06f;
            Ac(sound, string.Format("{0}: transform round trip {1:0.0000} m, corners at (0,0)/(1,1), north is up", what, worst));
        }

        /// <summary>
        /// Closes the map window, then, for each listed map id with a record, removes its cache
        /// object and its world key. Map items are then taken out of the player's inventory.
        /// </summary>
        private static void Finish(Player p, List<string> ids)
        {
            if (TreasureMapWindow.IsOpen)
            {
                TreasureMapWindow.Hide();
            }
            foreach (var id in ids)
            {
                var record = TreasureMaps.Get(id);
                if (record == null)
                {
                    continue;
                }
                var zdo = ZDOMan.instance.GetZDO(record.Cache);
                if (zdo != null)
                {
                    // A loaded cache is destroyed through its scene instance; an unloaded one has
                    // only its ZDO, which is claimed for this session and destroyed directly.
                    var view = ZNetScene.instance.FindInstance(zdo);
                    if (view != null)
                    {
                        ZNetScene.instance.Destroy(view.gameObject);
                    }
                    else
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
                WorldKeys.Remove("pov_tmap_" + id);
            }
            // ToArray takes a snapshot, so removing items does not alter the collection being
            // iterated.
            foreach (var item in p.GetInventory().GetAllItems().ToArray())
            {
                if (TreasureMaps.IsMap(item))
                {
                    p.GetInventory().RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// Checks the loot catalog: no source may carry an extra maps chance, and the map currency
        /// row must weigh 240. A seeded boss-roll simulation must match ExtraBonus, every treasure
        /// kind must roll and yield only its own items, the unique chest must give exactly one
        /// unique, and there must be seven cartographer room rows.
        /// </summary>
        private static IEnumerator TreasureMapsV2Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            LootCatalog.Ensure();
            var sources = new (string, float)[] { ("creature", 0f), ("elite", 0f), ("boss", 0f), ("chest", 0f), ("dungeon-chest", 0f) };
            foreach (var (source, want) in sources)
            {
                LootCatalog.Sources.TryGetValue(source, out var def);
                // A missing source yields -1, so that check fails instead of throwing.
                float extra = def != null ? def.Extra.Where(x => x.Family == "maps").Sum(x => x.Chance) : -1f;
                Ac(def != null && Mathf.Abs(extra - want) < 0.0001f, string.Format("{0}: extra maps {1} (want {2})", source, extra, want));
            }
            var mapRow = LootCatalog.Currency.Find(c => c.Id == "PoV_TreasureMap");
            Ac(mapRow != null && mapRow.Weight == 240f, string.Format("currency row {0}: weight {1}", "PoV_TreasureMap", mapRow?.Weight));
            var boss = new LootDrops.Context { Source = "boss", Level = 60, Biome = "Mountain", Pos = p.transform.position, Gate = p };
            var rng = new System.Random(1105);
            int rolls = 2000;
            LootDrops.ExtraHits = 0;
            // Simulating is cleared in finally, so an exception inside Roll cannot leave it
            // switched on.
            LootDrops.Simulating = true;
            try
            {
                for (int i = 0; i < rolls; i++)
                {
                    LootDrops.Roll(boss, rng);
                }
            }
            finally
            {
                LootDrops.Simulating = false;
            }
            // For example, 120 hits over 2000 rolls is a 6% rate, which passes for any bonus
            // strictly between 2% and 10%.
            float rate = (float)LootDrops.ExtraHits / rolls;
            float bonus = LootDrops.ExtraBonus(boss, "maps");
            Ac(Mathf.Abs(rate - bonus) < 0.04f, string.Format("boss extra layer: {0:P1} over {1} rolls (want {2:P0}, player bonus {3:P0})", rate, rolls, bonus, bonus));
            Ac(LootDrops.ExtraBonus(Progress.Current?.Stats, "maps", true) >= 0f, "ExtraChance reads with TreasureMaps + FromChests");
            var rolled = LootDrops.TreasureKinds.ToDictionary(k => k, k => 0);
            for (int i = 0; i < 3000; i++)
            {
                var kind = LootDrops.RollTreasureKind(rng, int.MaxValue);
                if (kind != null)
                {
                    rolled[kind]++;
                }
            }
            foreach (var kind in LootDrops.TreasureKinds)
            {
                var table = LootDrops.TreasureTable(kind);
                Ac(table != null && table.KindWeight > 0f && rolled[kind] > 0, string.Format("kind {0}: table {1}, weight {2}, x{3}, rolled {4}/3000, name «{5}»", kind, table?.Id, table?.KindWeight, table?.BossMultiplier, rolled[kind], LootDrops.TreasureMapName(kind)));
            }
            foreach (var kind in LootDrops.TreasureKinds)
            {
                var chest = new LootDrops.Context { Source = "chest", Level = 60, Biome = "Mountain", Pos = p.transform.position, Gate = p };
                int items = 0;
                int offKind = 0;
                int maps = 0;
                int chests = 5;
                for (int c = 0; c < chests; c++)
                {
                    // Seeds 500..504 make each of the five chests reproducible.
                    var rewards = LootDrops.TreasureRewards(kind, chest, new System.Random(500 + c));
                    items += rewards.Count;
                    foreach (var x in rewards)
                    {
                        if (x.Prefab != null && x.Prefab.name.StartsWith("PoV_TreasureMap_"))
                        {
                            maps++;
                        }
                        // Counts rewards that are neither kept for the kind nor in its table; the
                        // unique kind is skipped here because it is checked separately below.
                        if (kind != "unique" && !LootDrops.Kept(kind, x) && !LootDrops.TreasureTable(kind).Entries.Exists(e => e.Id == x.Prefab?.name))
                        {
                            offKind++;
                        }
                    }
                    if (kind == "unique")
                    {
                        Ac(rewards.Count == 1 && rewards[0].Unique, string.Format("unique chest {0}: {1} item(s) {2}", c, rewards.Count, rewards.FirstOrDefault()?.Prefab?.name));
                    }
                }
                Ac(maps == 0 && offKind == 0 && items > 0, string.Format("{0}: {1:0.0} items per chest at level 60, off-kind {2}, maps {3}", kind, (float)items / chests, offKind, maps));
            }
            var unique = LootDrops.EventRewards("treasure-unique", new LootDrops.Context { Source = "chest", Level = 60, Biome = "Mountain", Pos = p.transform.position, Gate = p }, new System.Random(7));
            Ac(unique.Count == 1 && unique[0].Unique, string.Format("EventRewards(treasure-unique) - the halls chest's call: {0} item(s)", unique.Count));
            int rooms = LootCatalog.Currency.Count(c => c.Id.StartsWith("PT_HallRoom_Cartographer_"));
            Ac(rooms == 7, string.Format("cartographer room rows: {0}", rooms));
            Clear(p);
            yield return W(0.1f);
            Line("  tmapv2: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// First probes for a solid surface from 1.5 m above; if none is found it falls back to the
        /// zone ground height, and if that fails too the point is returned unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            if (Levitate.SolidBelow(at + Vector3.up * 1.5f, out float solid, null))
            {
                at.y = solid;
            }
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float height))
            {
                at.y = height;
            }
            return at;
        }

        /// <summary>
        /// Returns null after a message when the prefab is unknown. Spawns 0.2 m above the ground,
        /// facing the flattened direction, and uses world forward when that direction is near zero.
        /// The result is null if the prefab has no Character.
        /// </summary>
        private static Character TrSpawn(string prefab, Vector3 at, Vector3 face)
        {
            var source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null)
            {
                Line("  ! no prefab " + prefab);
                return null;
            }
            at = Ground(at) + Vector3.up * 0.2f;
            var look = face;
            look.y = 0f;
            if (look.sqrMagnitude < 0.001f)
            {
                look = Vector3.forward;
            }
            return Object.Instantiate(source, at, Quaternion.LookRotation(look)).GetComponent<Character>();
        }

        private static string Above(Player p, Component c)
        {
            if (c == null)
            {
                return AgNone;
            }
            // Signed to one decimal: 1.25 gives "+1.3", -0.4 gives "-0.4", and exactly zero gives
            // "0".
            return string.Format("{0:+0.0;-0.0;0} m above the player", c.transform.position.y - p.transform.position.y);
        }

        /// <summary>
        /// Equips only a wood shield, then checks the swimming hide state three ways: before the
        /// water-melee stat, with a flat WaterMelee stat row, and with empty hands. It expects
        /// hidden, then kept, then hidden again, and removes the shield at the end.
        /// </summary>
        private static IEnumerator T2003Shields(Player p)
        {
            var inv = p.GetInventory();
            var shield = inv.AddItem("ShieldWood", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            p.UnequipAllItems();
            yield return W(0.3f);
            p.EquipItem(shield, false);
            yield return W(0.3f);
            bool before = WaterCombat.ShouldHideForSwimming(true, p);
            Rows(new[] { new Mod(Stat.WaterMelee, 1f, false) { Form = Form.Flat } });
            yield return W(0.3f);
            bool withNode = WaterCombat.ShouldHideForSwimming(true, p);
            // A shield with no attack at all also counts as allowed.
            bool attack = WaterCombat.AllowsAttack(shield.m_shared.m_attack, shield) || shield.m_shared.m_attack == null;
            p.UnequipAllItems();
            yield return W(0.2f);
            bool empty = WaterCombat.ShouldHideForSwimming(true, p);
            Ac(before && !withNode && empty, string.Format("t2003 shield only, swimming: hidden without the node {0}, kept with Fray Amid Waves {1}, empty hands still 'hide' {2}", before, !withNode, empty));
            Ac(attack, "t2003 a shield's melee attack is allowed in water");
            inv.RemoveItem(shield);
        }
    }
}
