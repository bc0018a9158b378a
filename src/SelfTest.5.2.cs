using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator AnvilUpgrade1105Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return ToArena(p);
            // The anvil is placed 2.5 m in front of the character and turned to face them.
            var go = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2.5f,
                Quaternion.LookRotation(-p.transform.forward));
            yield return W(1f);
            var anv = go.GetComponent<Container>();

            // --- the nth upgrade costs Stages[n+1].Cost, each ingredient short shows, the last stage
            //     has nothing left --------------------------------------------------------------------
            var bill = RunicCraft.Anvil.UpgradeCost(anv);
            // This throws when the anvil is already at its last stage; the test expects a fresh
            // anvil at a lower stage.
            var next = RunicCraft.Anvil.Stages[RunicCraft.Anvil.StageOf(anv) + 1].Cost;
            Ac(bill != null && bill.Select(x => (x.Name, (int)x.Need)).SequenceEqual(next.Select(x => (x.Item1, x.Item2))),
               $"stage {RunicCraft.Anvil.StageOf(anv)}: the bill is the next stage's cost " +
               $"[{(bill == null ? "none" : string.Join(", ", bill.Select(x => $"{x.Name} {x.Have}/{x.Need}")))}]");
            // This check relies on the bag being empty after Clear, so every ingredient shows a
            // shortfall.
            Ac(!RunicCraft.Anvil.CanUpgrade(anv, out var noWhy) && bill.Any(x => x.Have < x.Need),
               $"empty bag: no upgrade ({noWhy})");
            foreach (var (nm, need) in next)
            {
                var it = Give(p, nm);
                // Give may fail for an unknown name; that ingredient then stays short and the
                // allowed-upgrade check below fails.
                if (it != null) it.m_stack = need;
            }
            // The inventory change is raised by hand because m_stack was set directly.
            p.GetInventory().Changed(false, false);
            yield return W(0.3f);
            bill = RunicCraft.Anvil.UpgradeCost(anv);
            Ac(RunicCraft.Anvil.CanUpgrade(anv, out var okWhy) && bill.All(x => x.Have >= x.Need),
               $"with the resources: upgrade allowed ({okWhy ?? "ok"}), [{string.Join(", ", bill.Select(x => $"{x.Name} {x.Have}/{x.Need}"))}]");
            // The stage is written straight to the ZDO to jump to the last stage without paying
            // for every upgrade in between.
            anv.m_nview.GetZDO().Set("pt.anvil.stage", RunicCraft.Anvil.Stages.Length - 1);
            yield return W(0.2f);
            Ac(RunicCraft.Anvil.UpgradeCost(anv) == null && !RunicCraft.Anvil.CanUpgrade(anv, out _),
               $"last stage {RunicCraft.Anvil.StageOf(anv)}: no bill, no upgrade");
            Line("  info anvil window: the upgrade bill " + (UI.RunicAnvilWindow.UpgradeUnder
               ? "under the button" : "to the right of the button (no room under it)")
               + " - built when the window first opened");
            ZNetScene.instance.Destroy(go);
            Clear(p);
            Line("  anvilupgrade1105: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // ---------------------------------------------------------------- the test arena
        // The arena is the nearest dry ground around the start location that stays within a
        // height spread over the test radius: meadow first, then any safe biome within 3 m.
        // Failing that, the flattest spot within 300 m is taken and leveled (test world only).
        enum ArenaKind { Meadow, Flat, Leveled }

        static Vector3? FindArena(Vector3 near)
        {
            var wg = WorldGenerator.instance;
            var zs = ZoneSystem.instance;
            if (wg == null || zs == null) return null;
            var start = zs.GetLocationIcon(Game.instance != null ? Game.instance.m_StartLocation : "StartTemple", out var icon)
                ? icon : near;
            float water = zs.m_waterLevel;
            Vector3? best = null;
            float bestSpread = float.MaxValue;
            foreach (var kind in new[] { ArenaKind.Meadow, ArenaKind.Flat })
            {
                for (float r = 45f; r < 900f; r += 15f)
                {
                    for (int i = 0; i < 24; i++)
                    {
                        float ang = i * Mathf.PI * 2f / 24f;
                        float x = start.x + Mathf.Cos(ang) * r;
                        float z = start.z + Mathf.Sin(ang) * r;
                        bool meadow = kind == ArenaKind.Meadow;
                        float spread = ArenaSpread(wg, x, z, water, meadow ? Heightmap.Biome.Meadows : SafeBiomes, out var h);
                        if (spread <= (meadow ? ArenaFlat : 3f))
                        {
                            arenaKind = kind;
                            // The first hit ends the whole search, so a flat meadow at any radius
                            // wins over a flatter non-meadow spot; the rings grow 15 m at a time
                            // from 45 m out to just under 900 m.
                            return new Vector3(x, h, z);
                        }
                        // the flattest safe spot close by is the fallback to level
                        if (!meadow && r <= 300f && spread < bestSpread)
                        {
                            bestSpread = spread;
                            best = new Vector3(x, h, z);
                        }
                    }
                }
            }
            // A leveling candidate is kept only from the non-meadow pass within 300 m, and it must
            // already be within 12 m of height spread; rougher ground is not leveled and no arena
            // is used.
            if (best.HasValue && bestSpread < 12f)
            {
                arenaKind = ArenaKind.Leveled;
                return best;
            }
            return null;
        }

        // The largest height difference from the centre over two rings inside the test radius;
        // float.MaxValue when any point is near the water or outside the allowed biomes.
        static float ArenaSpread(WorldGenerator wg, float x, float z, float water, Heightmap.Biome biomes, out float h)
        {
            h = wg.GetHeight(x, z);
            // The centre must be at least 3 m above the water, while the ring points need only 2
            // m, so the water's edge may come close to the rim but not to the middle.
            if (h < water + 3f || (wg.GetBiome(x, z, LumClipMax, false) & biomes) == 0) return float.MaxValue;
            float spread = 0f;
            // Rings are spaced 11 m apart, so with an ArenaRadius of 22 both the 11 m and the 22 m
            // ring are sampled, 16 points each, one every 22.5 degrees.
            for (float r = 11f; r <= ArenaRadius; r += 11f)
            {
                for (int i = 0; i < 16; i++)
                {
                    float ang = i * Mathf.PI / 8f;
                    float px = x + Mathf.Cos(ang) * r;
                    float pz = z + Mathf.Sin(ang) * r;
                    float ph = wg.GetHeight(px, pz);
                    if (ph < water + 2f || (wg.GetBiome(px, pz, LumClipMax, false) & biomes) == 0) return float.MaxValue;
                    // Only the difference from the centre height counts, so a spot that slopes 2 m
                    // up on one side and 2 m down on the other gives a spread of 2, not 4.
                    spread = Mathf.Max(spread, Mathf.Abs(ph - h));
                }
            }
            return spread;
        }

        // the ground is only changed in the test world
        static bool LevelArena(Vector3 at)
        {
            if (ZNet.instance == null || ZNet.instance.GetWorldName() != World) return false;
            var op = ArenaLevelOp();
            if (op == null) return false;
            UnityEngine.Object.Instantiate(op, at, Quaternion.identity).SetActive(true);
            return true;
        }

        // The level op is the self-test's own TerrainOp, kept on an inactive shelf object and
        // registered with ObjectDB so an instance of it is placed like any game terrain op.
        static GameObject ArenaLevelOp()
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            if (arenaOp == null)
            {
                var shelf = new GameObject("PoV_SelftestShelf");
                // The shelf is inactive, so the op under it never runs by itself; only the
                // instances made in LevelArena are switched on and change the ground.
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
                arenaOp = new GameObject(ArenaOpName);
                arenaOp.transform.SetParent(shelf.transform, false);
                var op = arenaOp.AddComponent<TerrainOp>();
                op.m_settings.m_level = true;
                op.m_settings.m_levelRadius = ArenaRadius + 2f;      // over the test radius and a beat
                op.m_settings.m_square = false;
                op.m_settings.m_levelOffset = 0f;                    // flatten to exactly the anchor
                op.m_settings.m_smooth = true;                       // the level edge blends in
                op.m_settings.m_smoothRadius = ArenaRadius + 6f;
                op.m_settings.m_smoothPower = 3f;
                op.m_settings.m_paintCleared = false;
            }
            var comp = arenaOp.GetComponent<TerrainOp>();
            if (!db.m_terrainOps.Contains(comp)) db.m_terrainOps.Add(comp);
            // re-pointed every time: it is one shared hash, and a mod's op of the same name would
            // otherwise keep deciding the level
            db.m_terrainOpsByHash[db.GetPrefabHash(arenaOp)] = comp;
            return arenaOp;
        }

        static float CreatureGround(Vector3 at) => KitTools.CreatureGround(at);

        static IEnumerator ToArena(Player p)
        {
            if (p == null) yield break;
            bool first = arena == null;
            if (first)
            {
                arena = FindArena(p.transform.position);
                if (arena == null)
                {
                    Line("  ! test arena: no flat dry ground near the start temple, checks run where the character stands");
                    // Vector3.zero marks a failed search, so later calls neither search again nor
                    // teleport; a real arena exactly at the world origin would be treated the same
                    // way.
                    arena = Vector3.zero;        // do not search again
                    yield break;
                }
            }
            var at = arena.Value;
            if (at == Vector3.zero) yield break;
            // The character is moved only on the first visit or once they have wandered more than
            // 60 m from the arena across the flat plane, which avoids reloading the zone on every
            // step.
            if (first || RcFlat(p.transform.position - at).magnitude > 60f)
            {
                p.TeleportTo(at + Vector3.up, Quaternion.LookRotation(Vector3.forward), true);
                // the place is almost always a fresh zone or a fresh generation: wait until the
                // zone is actually there (and any teleport has settled) before any object is
                // placed
                for (float w = 0f; w < 30f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)); w += 0.25f)
                    yield return new WaitForSecondsRealtime(0.25f);
                yield return new WaitForSecondsRealtime(2f);
            }
            // The height from the world generator can differ from the real ground once the zone
            // holds terrain edits, so the anchor is taken from the loaded ground.
            if (ZoneSystem.instance.GetGroundHeight(at, out var ground)) at.y = ground;
            bool leveled = false;
            // Meadow arenas are never leveled; a Flat or Leveled arena is leveled once, on the
            // first visit only.
            if (first && arenaKind != ArenaKind.Meadow)
            {
                leveled = LevelArena(at);
                yield return new WaitForSecondsRealtime(1.5f);       // the op needs the zone loaded
                if (ZoneSystem.instance.GetGroundHeight(at, out ground)) at.y = ground;
                if (!leveled) Line("  ! test arena: the nearest dry ground is uneven and this is not the " +
                    "test world - not leveled");
            }
            Move(p, at + Vector3.up * 0.1f);
            p.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            p.SetLookDir(Vector3.forward);
            // The wide sweep runs once per session, while ClearArena below runs only on the first
            // visit.
            if (!arenaSwept) { arenaSwept = true; yield return Sweep(at, 40f, true, "arena"); }
            if (first)
            {
                var cleared = ClearArena(at);
                var kind = arenaKind == ArenaKind.Meadow ? $"meadow, flat within {ArenaFlat:0.0} m"
                    : arenaKind == ArenaKind.Flat ? $"dry ground, flat within {3f:0.0} m" + (leveled ? ", leveled for the test" : "") + " (no flat meadow - world generation mod?)"
                    : "dry ground leveled for the test (no flat ground - world generation mod?)";
                Line("  test arena at " + at.ToString("F0") + " (" + kind + $" over {ArenaRadius:0} m), " +
                    "cleared " + cleared + " trees/rocks");
            }
            yield return new WaitForSecondsRealtime(0.3f);
        }

        static bool NewTryRunning => Phase == "newtry";

        static bool Remove(GameObject go)
        {
            if (go == null) return false;
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // A client may only remove objects it owns; as a non-server client it reports
                // false and leaves the object alone instead of taking ownership.
                if (!nv.IsOwner() && ZNet.instance != null && !ZNet.instance.IsServer()) return false;
                nv.ClaimOwnership();            // only the owner (or the server) may destroy
                ZNetScene.instance.Destroy(go);
            }
            else UnityEngine.Object.Destroy(go);
            return true;
        }

        // Prefab counts for a cleanup line, most frequent first.
        static string Names(Dictionary<string, int> n) =>
            n.Count == 0 ? "" : " (" + string.Join(", ", n.OrderByDescending(k => k.Value)
                .Select(k => k.Key + (k.Value > 1 ? " x" + k.Value : ""))) + ")";

        static void Count(Dictionary<string, int> n, GameObject go)
        {
            var name = Utils.GetPrefabName(go);
            n[name] = n.TryGetValue(name, out var c) ? c + 1 : 1;
        }

        static int CreaturesNear(Vector3 at, float radius) =>
            Character.GetAllCharacters().Count(c => c != null && !c.IsPlayer()
                && RcFlat(c.transform.position - at).sqrMagnitude <= radius * radius);

        // Puts the character back at a clean start: a running raid is stopped, lasting status
        // effects are removed, a worn quiver or trinket is taken off, stacks are dropped while
        // overloaded, and health, stamina and eitr are back at their pool.
        static void ResetCharacter(Player p)
        {
            if (p == null || p.IsDead()) return;
            var log = new List<string>();
            var rand = RandEventSystem.instance;
            if (rand != null && ZNet.instance != null && ZNet.instance.IsServer()
                && rand.GetCurrentRandomEvent() != null)
            {
                log.Add($"raid '{rand.GetCurrentRandomEvent().m_name}' stopped");
                rand.ResetRandomEvent();
            }
            float hp = p.GetHealth(), full = p.GetMaxHealth();
            if (hp < full - 0.5f) log.Add($"health {hp:0}/{full:0}");
            var se = p.GetSEMan();
            if (se != null)
            {
                var dropped = new List<string>();
                // The list is copied before the loop because removing an effect changes the live
                // list.
                foreach (var e in se.GetStatusEffects().ToArray())
                    if (e != null && (e.m_ttl > 0f || e.NameHash() == SEMan.s_statusEffectPoison
                        || e.NameHash() == SEMan.s_statusEffectBurning || e.NameHash() == SEMan.s_statusEffectFrost
                        || e.NameHash() == SEMan.s_statusEffectLightning || e.NameHash() == SEMan.s_statusEffectWet
                        || e.NameHash() == SEMan.s_statusEffectSmoked || e.NameHash() == SEMan.s_statusEffectTared))
                    {
                        dropped.Add(e.name.Replace("(Clone)", ""));
                        se.RemoveStatusEffect(e, true);
                    }
                if (dropped.Count > 0) log.Add("status effects removed: " + string.Join(", ", dropped));
            }
            var inv = p.GetInventory();
            // unequip only when it is really worn
            foreach (var it in inv.GetAllItems().ToArray())
                if (it != null && (Quivers.Is(it) || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
                    && p.IsItemEquiped(it))
                {
                    log.Add("took off " + (it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name));
                    p.UnequipItem(it, false);
                }
            if (p.IsEncumbered())
            {
                // loot heaps make every later run walk far too slowly: remove unequipped stacks,
                // coins first and then the heaviest, until the character is within the limit
                float had = inv.GetTotalWeight();
                int removed = 0;
                // Coins are sorted as the heaviest so they always go first; equipped items are
                // never removed. The loop stops as soon as the weight is within the limit.
                foreach (var it in inv.GetAllItems().ToArray()
                    .Where(i => i != null && !i.m_equipped)
                    .OrderByDescending(i => (i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins")
                        ? float.MaxValue : i.GetWeight(-1)))
                {
                    if (inv.GetTotalWeight() <= p.GetMaxCarryWeight()) break;
                    inv.RemoveItem(it);
                    removed++;
                }
                log.Add($"overloaded {had:0}/{p.GetMaxCarryWeight():0} - {removed} stack(s) removed, now {inv.GetTotalWeight():0}");
            }
            // The exception is swallowed so that a failure here does not stop the rest of the
            // reset.
            try { Combat.CloseWound(p); } catch { }       // a previous fight's open wound bleeds on
            p.m_staggerDamage = 0f;
            p.m_adrenaline = 0f;
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(p.GetMaxStamina());
            p.AddEitr(p.GetMaxEitr());
            if (log.Count > 0) Line("  scenario reset: " + string.Join("; ", log));
        }

        // World-generated trees, logs, rocks and destructibles inside the test radius are
        // destroyed, then every untamed creature nearby, then the arena's built litter.
        static int ClearArena(Vector3 at)
        {
            int n = 0;
            foreach (var c in Physics.OverlapSphere(at + Vector3.up, ArenaRadius + 6f))
            {
                if (c == null) continue;
                var t = c.GetComponentInParent<TreeBase>()
                    ?? (Component)c.GetComponentInParent<TreeLog>()
                    ?? c.GetComponentInParent<MineRock5>()
                    ?? (Component)c.GetComponentInParent<MineRock>()
                    ?? c.GetComponentInParent<Destructible>()
                    ?? (Component)c.GetComponentInParent<PowerAltar.Altar>();
                // Anything attached under a player is skipped, so nothing the character carries or
                // rides is destroyed.
                if (t == null || t.GetComponentInParent<Player>() != null) continue;
                var nv = t.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(t.gameObject);
                n++;
            }
            foreach (var c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c.IsPlayer() || c.IsTamed()) continue;
                // Creatures are cleared 20 m past the test radius, which is wider than the 6 m
                // margin used for trees and rocks, so none can wander in right away.
                if (Vector3.Distance(c.transform.position, at) > ArenaRadius + 20f) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                n++;
            }
            n += ClearArenaBuilt(at);
            return n;
        }

        // Ordinary build pieces and props, excluding characters, terrain, locations and
        // altars. A halls gate counts only when it is not bound to a site.
        static bool ArenaLitter(GameObject go)
        {
            // Characters and their children are never litter; creatures are handled in ClearArena.
            if (go == null || go.GetComponentInParent<Player>() != null || go.GetComponentInParent<Character>() != null) return false;
            if (go.name.StartsWith("_Zone") || go.GetComponentInChildren<Heightmap>() != null
                || go.GetComponentInParent<Heightmap>() != null || go.GetComponentInParent<TerrainComp>() != null
                || go.GetComponentInParent<LocationProxy>() != null || go.GetComponentInParent<Location>() != null
                || go.GetComponentInParent<ZoneSystem>() != null) return false;
            string name = Utils.GetPrefabName(go);
            if (name.StartsWith("PoV_HallsGate")) return !System.Text.RegularExpressions.Regex.IsMatch(
                go.GetComponent<ZNetView>()?.GetZDO()?.GetString("h.gsite", "") ?? "", @"^-?\d+_-?\d+$");
            // Checked after the gate rule, so an unbound gate is removed even if its name contains
            // "altar".
            if (name.IndexOf("altar", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return go.GetComponent<Piece>() != null || go.GetComponent<WearNTear>() != null
                || name == "SmokeBall" || name.StartsWith("Pickable_");
        }

        static int ClearArenaBuilt(Vector3 at)
        {
            // Player-built pieces are removed only in the test world; in any other world only
            // natural clutter and creatures are cleared.
            if (ZNet.instance == null || ZNet.instance.GetWorldName() != World) return 0;
            var found = new HashSet<GameObject>();
            var names = new Dictionary<string, int>();
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (nv == null || !nv.IsValid()) continue;
                var go = nv.gameObject;
                // 784 is 28 squared, so the built-piece scan covers 28 m on the flat plane
                // whatever the height.
                if (found.Contains(go) || RcFlat(go.transform.position - at).sqrMagnitude > 784f
                    || !ArenaLitter(go)) continue;
                found.Add(go);
                Count(names, go);
            }
            // Destroy after the scan, not while iterating the found objects' views.
            int cleared = found.Count(Remove);
            if (cleared > 0) Line($"  test arena: removed {cleared} built piece(s)/prop(s){Names(names)}");
            return cleared;
        }

        // self-check: each chest piece keeps its vanilla armour value
        static IEnumerator ArmourKeptStep(Player p)
        {
            ErrStart();
            int bad = 0;
            Line($"  armourkept knob equipment.armour.kept = {Tunables.Of("equipment.armour.kept"):0.##} (expected 1)");
            foreach (var pick in new[] { "ArmorLeatherChest", "ArmorTrollLeatherChest", "ArmorMageChest", "ArmorRootChest", "ArmorIronChest" })
            {
                var d = ObjectDB.instance.GetItemPrefab(pick)?.GetComponent<ItemDrop>()?.m_itemData;
                if (d == null) { Line($"  armourkept {pick}: no item"); continue; }
                var it = d.Clone(); it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(pick);
                var kept = EquipmentDefences.OriginalArmour(it, 1, -1f);
                var now = EquipmentDefences.Of(it, 1, -1f);
                // The comparison allows 0.01 of float slack so that rounding in the armour formula
                // does not count as a failure.
                bool ok = Math.Abs(now.Armour - kept) < 0.01f;
                if (!ok) bad++;
                Line($"  armourkept {pick} q1: base {EquipmentDefences.Kind(it)}, vanilla armour {kept:0.#}, " +
                       $"now armour {now.Armour:0.#}, evasion {now.Evasion:0.#}, rune shield {now.RuneShield:0.#} (expected armour = vanilla){(ok ? "" : "  ! FAIL")}");
            }
            Line("  armourkept: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

    }
}
