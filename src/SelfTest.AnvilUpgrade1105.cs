/*
 * Runs in-game checks on gameplay rules and prepares the ground they run on. Two checks read game
 * data directly: armour and shields go through the ascension preview and are compared with their
 * target and class step, and four craft-tree nodes are summed into one stat set. The anvil check
 * is a coroutine that calls Clear on the player, goes to the arena through ToArena, spawns a
 * station and takes it from an empty bag through a paid upgrade to the last stage. ToArena finds a
 * spot once with FindArena and ArenaSpread and keeps it in the shared arena, arenaKind and
 * arenaSwept fields. It levels that spot with two cached terrain ops, and only in the test world.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // The arena FindArena found (null: not searched yet, Vector3.zero: none found), its kind, and whether its ground was
    // swept; the test radius it must keep flat; the single levelling op of the older leveller, named as the first of ArenaOpNames.
    static Vector3? arena;
    static ArenaKind arenaKind;
    static bool arenaSwept;
    static GameObject arenaOp;
    static string ArenaOpName => ArenaOpNames[0];
    const float ArenaRadius = 22f;

    private static void Answers1116bAscend()
    {
        // t2322: every armour piece and shield branded one land below a target must rise
        // past its own value, the target's value and the class step
        var targets = Loot.ItemAscension.Targets
            .GroupBy(kv => kv.Value)
            .Select(g => (Biome: g.Key, Item: g.First().Key))
            .OrderBy(t => BiomeLevels.Of(t.Biome))
            .ToList();
        // n counts measured pieces, bad counts those that fall short, and station counts those
        // measured against a same-station target. worst keeps at most six failure details for the
        // summary.
        var n = 0; var bad = 0; var station = 0;
        var worst = new List<string>();
        // Only these prefabs get a line of their own; all other pieces only count toward the
        // totals.
        var shown = new HashSet<string>
        {
            "ArmorTrollLeatherChest", "ArmorBronzeChest", "ArmorWolfChest", "ArmorPaddedCuirass",
            "ArmorCarapaceChest", "ArmorMageChest", "ShieldIronTower", "ShieldCarapace",
        };
        foreach (var go in ObjectDB.instance.m_items)
        {
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || go.name.StartsWith("PT_")) continue;
            var s = drop.m_itemData.m_shared;
            if (s == null || s.m_maxQuality <= 1) continue;
            var armour = s.m_itemType == ItemDrop.ItemData.ItemType.Helmet || s.m_itemType == ItemDrop.ItemData.ItemType.Chest
                || s.m_itemType == ItemDrop.ItemData.ItemType.Legs || s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
            var shield = s.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            if (!armour && !shield) continue;
            // Armour is measured for worn pieces and block power for shields. A piece with none of
            // that value is skipped, as are prefabs starting "PT_" and items whose max quality is
            // 1 or less.
            if ((armour ? s.m_armor : s.m_blockPower) <= 0f) continue;
            // Works on a clone set to quality 1, with its drop prefab and a custom data dictionary
            // filled in before BiomeOf and Preview read it.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_quality = 1;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            var own = Loot.ItemAscension.BiomeOf(item);
            // When the item is already in the top land, the default tuple has a null Item and the
            // piece is skipped.
            var next = targets.FirstOrDefault(t => BiomeLevels.Of(t.Biome) > BiomeLevels.Of(own));
            if (next.Item == null) continue;
            // Pieces the preview rejects or reports as blocked are left out of n; they are not
            // counted as failures.
            if (!Loot.ItemAscension.Preview(next.Item, item, out _, out var after, out var blocked) || blocked) continue;
            if (!Loot.ItemAscension.BlockTarget(item, next.Biome, out var target, out var factor, out var sameLand)) continue;
            var before = armour ? s.m_armor : s.m_blockPower;
            n++;
            if (sameLand) station++;
            // All three tests must hold. The value must rise by more than 0.001, and it must reach
            // both the target and before × factor within 0.01. Example: before 20, factor 1.5,
            // target 28. After 30 passes; after 29 fails the step, which needs 30.
            if (!(after > before + 0.001f && after >= target - 0.01f && after >= before * factor - 0.01f))
            {
                bad++;
                if (worst.Count < 6)
                    worst.Add($"{go.name} {own}->{next.Biome}: {before:0.#} -> {after:0.#} (target {target:0.#}{(sameLand ? " same station" : " class")}, step x{factor:0.##})");
            }
            if (shown.Contains(go.name))
                Line($"  t2322 {go.name} {own}->{next.Biome}: {before:0.#} -> {after:0.#} (target {target:0.#}{(sameLand ? " same station" : " class median")}, step x{factor:0.##})");
        }
        // Requires more than 20 measured pieces, so a run whose filters drop nearly everything
        // still fails.
        Ac(n > 20 && bad == 0,
            $"t2322: {n} armour pieces and shields branded one land up rise past their own, the same-station target and the class step ({station} measured by their station), {bad} short"
            + (worst.Count > 0 ? ": " + string.Join("; ", worst) : ""));
    }

    private static IEnumerator AnvilUpgrade1105Step(Player p)
    {
        // Resets the error capture and acBad, so the closing line reports failures of this step
        // alone.
        ErrStart(); acBad = 0;
        Clear(p);
        yield return ToArena(p);
        // an anvil in front of the player
        var teleRef = Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2.5f,
            Quaternion.LookRotation(-p.transform.forward));
        yield return W(1f);
        // The station was spawned 2.5 m in front of the player and faces them. Its Container is
        // read after a one-second wait.
        var c = teleRef.GetComponent<global::Container>();
        var bill = RunicCraft.Anvil.UpgradeCost(c);
        // The expected bill is the cost of the stage after the current one. This relies on a fresh
        // anvil being below its last stage, since the +1 index must exist.
        var next = RunicCraft.Anvil.Stages[RunicCraft.Anvil.StageOf(c) + 1].Cost;
        // Compares only material and required amount (Item1, Item2), in order. Item3 is the amount
        // held and is shown as held/required.
        Ac(bill != null && bill.Select(x => (x.Item1, x.Item2)).SequenceEqual(next.Select(x => (x.Item1, x.Item2))),
            $"stage {RunicCraft.Anvil.StageOf(c)}: the bill is the next stage's cost " +
            $"[{(bill == null ? AgNone : string.Join(AgComma, bill.Select(x => $"{x.Item1} {x.Item3}/{x.Item2}")))}]");
        // With an empty bag the upgrade must be refused, and at least one bill line must hold less
        // than it needs.
        Ac(!RunicCraft.Anvil.CanUpgrade(c, out var why) && bill.Any(x => x.Item3 < x.Item2),
            "empty bag: no upgrade (" + why + ")");
        // Gives exactly the required amount of each material by setting the stack size. Inventory
        // Changed and a short wait then let the bill be recounted.
        foreach (var (mat, qty) in next)
        {
            var it = Give(p, mat);
            if (it != null) it.m_stack = qty;
        }
        p.GetInventory().Changed(false, false);
        yield return W(0.3f);
        bill = RunicCraft.Anvil.UpgradeCost(c);
        Ac(RunicCraft.Anvil.CanUpgrade(c, out var why2) && bill.All(x => x.Item3 >= x.Item2),
            $"with the resources: upgrade allowed ({why2 ?? "ok"}), " +
            $"[{string.Join(AgComma, bill.Select(x => $"{x.Item1} {x.Item3}/{x.Item2}"))}]");
        // the last stage: no bill, no upgrade - set the zdo directly
        c.m_nview.GetZDO().Set("pt.anvil.stage", RunicCraft.Anvil.Stages.Length - 1);
        yield return W(0.2f);
        Ac(RunicCraft.Anvil.UpgradeCost(c) == null && !RunicCraft.Anvil.CanUpgrade(c, out _),
            $"last stage {RunicCraft.Anvil.StageOf(c)}: no bill, no upgrade");
        Line("  info anvil window: the upgrade bill " + (UI.RunicAnvilWindow.UpgradeUnder
            ? "under the button" : "to the right of the button (no room under it)") + " - built when the window first opened");
        // Destroys the station through ZNetScene so the networked object goes, then calls Clear on
        // the player again.
        ZNetScene.instance.Destroy(teleRef);
        Clear(p);
        Line($"  anvilupgrade1105: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }

    private static bool NearMist(Vector3 p)
    {
        // A point counts as near when any live zone's shape reports a depth above -40 there.
        foreach (var z in CorruptZones.Live)
            if (z != null && z.Shape != null && z.Shape.Depth(p) > -40f) return true;
        return false;
    }

    private static float ArenaSpread(WorldGenerator wg, float x, float z, float water,
        Heightmap.Biome biomes, out float h)
    {
        // h returns the centre height even when the spot is rejected.
        h = wg.GetHeight(x, z);
        // float.MaxValue rejects a spot outright: centre within 3 m of water, outside the allowed
        // biomes, or near a zone.
        if (h < water + 3f || (wg.GetBiome(x, z, 0.02f) & biomes) == 0 || NearMist(new Vector3(x, h, z))) return float.MaxValue;
        var spread = 0f;
        // Samples rings every 11 m out to ArenaRadius, 16 points each, 22.5° apart. It keeps the
        // largest height difference from the centre. Any sample within 2 m of water, off-biome or
        // near a zone rejects the whole spot.
        for (var r = 11f; r <= ArenaRadius; r += 11f)
            for (var i = 0; i < 16; i++)
            {
                var ang = i * Mathf.PI / 8;
                var x2 = x + Mathf.Cos(ang) * r;
                var z2 = z + Mathf.Sin(ang) * r;
                var h2 = wg.GetHeight(x2, z2);
                if (h2 < water + 2f || (wg.GetBiome(x2, z2, 0.02f) & biomes) == 0 || NearMist(new Vector3(x2, h2, z2))) return float.MaxValue;
                spread = Mathf.Max(spread, Mathf.Abs(h2 - h));
            }
        return spread;
    }

    private static bool LevelArena(Vector3 at, bool smooth)
    {
        // only in the test world
        if (ZNet.instance == null || ZNet.instance.GetWorldName() != World) return false;
        var prefab = ArenaOp(smooth);
        if (prefab == null) return false;
        // Spawning an active copy of the op prefab at the spot is what changes the terrain.
        Object.Instantiate(prefab, at, Quaternion.identity).SetActive(true);
        return true;
    }

    private static GameObject ArenaOp(bool smooth)
    {
        var odb = ObjectDB.instance;
        if (odb == null) return null;
        // Index 0 holds the levelling op and 1 the smoothing op. Each is built once and cached in
        // arenaOps.
        var i = smooth ? 1 : 0;
        if (arenaOps[i] == null)
        {
            // The prefab sits under an inactive parent that survives scene loads, so it stays
            // active itself but does not act until it is copied.
            var shelf = new GameObject("PoV_SelftestShelf");
            shelf.SetActive(false);
            Object.DontDestroyOnLoad(shelf);
            arenaOps[i] = new GameObject(ArenaOpNames[i]);
            arenaOps[i].transform.SetParent(shelf.transform, false);
            var prefab = arenaOps[i];
            var op = prefab.AddComponent<TerrainOp>();
            // The level pass flattens a 24 m circle at the spawn height. The smooth pass blends
            // over 28 m with power 3. Neither pass paints the ground.
            op.m_settings.m_level = !smooth;
            op.m_settings.m_levelRadius = 24f;
            op.m_settings.m_square = false;
            op.m_settings.m_levelOffset = 0f;
            op.m_settings.m_smooth = smooth;
            op.m_settings.m_smoothRadius = 28f;
            op.m_settings.m_smoothPower = 3f;
            op.m_settings.m_paintCleared = false;
        }
        var ops = arenaOps[i].GetComponent<TerrainOp>();
        // The list entry is added once; the hash entry below is written on every call.
        if (!odb.m_terrainOps.Contains(ops)) odb.m_terrainOps.Add(ops);
        // the prefab stays active on its shelf like every vanilla one, and the hash map is the
        // other half of TerrainOp.Apply's gate - without it the smooth pass skips this
        // op and the arena signature (the hill gone, bare ground to the rim) never happens
        odb.m_terrainOpsByHash[odb.GetPrefabHash(arenaOps[i])] = ops;
        return arenaOps[i];
    }

    /// <summary>The Y a creature stands on at a spot.</summary>
    private static float CreatureGround(Vector3 at) => KitTools.CreatureGround(at);

    /// <summary>How far the ground around a spot, out to 16 m, strays from the spot's height.</summary>
    private static float ArenaBumps(Vector3 level)
    {
        var far = 0f;
        // Starts from the centre's own offset to the ground. Then it samples 8 directions, 45°
        // apart, every 2 m out to 16 m and keeps the largest difference. Points with no ground
        // reading are ignored.
        if (ZoneSystem.instance.GetGroundHeight(level, out var g)) far = Mathf.Abs(g - level.y);
        for (var r = 2f; r <= 16f; r += 2f)
            for (var i = 0; i < 8; i++)
            {
                var p = level + Quaternion.AngleAxis(45f * i, Vector3.up) * Vector3.forward * r;
                if (ZoneSystem.instance.GetGroundHeight(p, out var h)) far = Mathf.Max(far, Mathf.Abs(h - level.y));
            }
        return far;
    }

    /// <summary>Carries the player to the arena, waiting for the destination's ground;
    /// the first time, finds the spot (see FindArena), levels and clears it.</summary>
    private static IEnumerator ToArena(Player p)
    {
        if (p == null) yield break;
        // A null arena means no search has run yet. Vector3.zero marks a search that found
        // nothing, and from then on every call returns at once.
        var first = !arena.HasValue;
        if (first)
        {
            arena = FindArena(p.transform.position);
            if (!arena.HasValue) { Line("  ! test arena: no flat dry ground near the start temple, checks run where the character stands"); arena = Vector3.zero; yield break; }
        }
        if (arena.Value == Vector3.zero) yield break;
        var at = arena.Value;
        // Teleports only on the first call or when the player is more than 60 m away horizontally.
        // It waits up to 30 s, in 0.25 s steps, for the teleport and zone load, then 2 s more.
        if (first || RcFlat(p.transform.position - at).magnitude > 60f)
        {
            p.TeleportTo(at + Vector3.up, Quaternion.LookRotation(Vector3.forward), true);
            var t = 0f;
            while (t < 30f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at))) { yield return new WaitForSecondsRealtime(0.25f); t += 0.25f; }
            yield return new WaitForSecondsRealtime(2f);
        }
        if (ZoneSystem.instance.GetGroundHeight(at, out var g)) at.y = g; // the meadow's own height, before any levelling
        var leveled = false;
        // Meadow arenas are never levelled. Other arenas are always levelled on the first call;
        // later they are levelled again only while unswept and bumpier than ArenaBumpsMax.
        if ((first || !arenaSwept) && arenaKind != ArenaKind.Meadow)
        {
            var aim = at;
            aim.y = arena.Value.y; // the FindArena origin terrain height the one-shot levels at
            var bumps = ArenaBumps(aim);
            if (first || bumps > ArenaBumpsMax)
            {
                // The smooth pass follows only a successful level. Outside the test world neither
                // pass runs, and the ground height is read again either way.
                leveled = LevelArena(aim, false);
                yield return new WaitForSecondsRealtime(1.5f);
                if (leveled) { LevelArena(aim, true); yield return new WaitForSecondsRealtime(1.5f); }
                if (ZoneSystem.instance.GetGroundHeight(at, out g)) at.y = g;
                if (!leveled) Line("  ! test arena: the nearest dry ground is uneven and this is not the test world - not leveled");
                else if (!first || bumps > ArenaBumpsMax)
                    Line($"  test arena leveled again: ground off the level by up to {bumps:0.0} m -> {ArenaBumps(aim):0.0} m");
            }
        }
        // Sets the player 0.1 m above the ground just read, facing +Z.
        Move(p, at + Vector3.up * 0.1f);
        p.transform.rotation = Quaternion.LookRotation(Vector3.forward);
        p.SetLookDir(Vector3.forward, 0f);
        // arenaSwept is set before the sweep, so the sweep is started only once.
        if (!arenaSwept) { arenaSwept = true; yield return Sweep(at, 40f, true, "arena"); }
        if (first)
        {
            // Clearing and the arena report happen only on the first call.
            var n = ClearArena(at);
            var kind = arenaKind == ArenaKind.Meadow
                ? $"meadow, flat within {ArenaFlat:0.0} m"
                : arenaKind == ArenaKind.Flat
                    ? $"dry ground, flat within {3f:0.0} m" + (leveled ? ", leveled for the test" : "") +
                        " (no flat meadow - world generation mod?)"
                    : "dry ground leveled for the test (no flat ground - world generation mod?)";
            Line($"  test arena at {at:F0} ({kind} over {ArenaRadius:0} m), cleared {n} trees/rocks");
        }
        yield return new WaitForSecondsRealtime(ArenaBumpsMax); // let the levelling land
    }

    private static bool NewTryRunning => Phase == "newtry";

    private static bool Remove(GameObject go)
    {
        // Returns false when nothing is removed: a null object, or a networked object that this
        // client does not own. Otherwise it claims ownership and destroys the object through
        // ZNetScene, or with a plain Destroy when it is not networked.
        if (go == null) return false;
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            // a client may only remove what it owns
            if (!view.IsOwner() && ZNet.instance != null && !ZNet.instance.IsServer()) return false;
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
        else Object.Destroy(go);
        return true;
    }

    private static string Names(Dictionary<string, int> n) =>
        $"{(n.Count == 0 ? "" : " (" + string.Join(AgComma, n.OrderByDescending(k => k.Value).Select(k => k.Key + (k.Value > 1 ? " x" + k.Value : ""))) + ")")}";

    private static void Count(Dictionary<string, int> n, GameObject go)
    {
        var name = Utils.GetPrefabName(go);
        n[name] = n.TryGetValue(name, out var c) ? c + 1 : 1;
    }

    private static int CreaturesNear(Vector3 at, float radius) =>
        Character.GetAllCharacters().Count(c => c != null && !c.IsPlayer() && RcFlat(c.transform.position - at).sqrMagnitude <= radius * radius);

    /// <summary>Puts the character back in order between phases and reports what it
    /// changed: stops a running raid (on the server), removes timed and elemental status
    /// effects, takes off quivers and trinkets, sheds stacks while overloaded, closes
    /// wounds and refills health, stamina and eitr.</summary>
    private static void ResetCharacter(Player p)
    {
        // A null or dead player is left untouched.
        if (p == null || p.IsDead()) return;
        var parts = new List<string>();
        var ev = RandEventSystem.instance;
        // Only the server stops a running raid.
        if (ev != null && ZNet.instance != null && ZNet.instance.IsServer() && ev.GetCurrentRandomEvent() != null)
        {
            parts.Add($"raid '{ev.GetCurrentRandomEvent().m_name}' stopped");
            ev.ResetRandomEvent();
        }
        var health = p.GetHealth(); var maxHealth = p.GetMaxHealth();
        if (health < maxHealth - 0.5f) parts.Add($"health {health:0}/{maxHealth:0}");
        var se = p.GetSEMan();
        if (se != null)
        {
            var removed = new List<string>();
            // Iterates a copy because removing effects changes the live collection. Any effect
            // with a positive ttl goes, and so does each listed elemental effect.
            foreach (var s in se.GetStatusEffects().ToArray())
                if (s != null && (s.m_ttl > 0f || s.NameHash() == SEMan.s_statusEffectPoison
                    || s.NameHash() == SEMan.s_statusEffectBurning || s.NameHash() == SEMan.s_statusEffectFrost
                    || s.NameHash() == SEMan.s_statusEffectLightning || s.NameHash() == SEMan.s_statusEffectWet
                    || s.NameHash() == SEMan.s_statusEffectSmoked || s.NameHash() == SEMan.s_statusEffectTared))
                {
                    removed.Add(s.name.Replace("(Clone)", ""));
                    se.RemoveStatusEffect(s, true);
                }
            if (removed.Count > 0) parts.Add("status effects removed: " + string.Join(AgComma, removed));
        }
        var inv = p.GetInventory();
        foreach (var it in inv.GetAllItems().ToArray())
            if (it != null && (Quivers.Is(it) || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket) && p.IsItemEquiped(it))
            {
                parts.Add($"took off {(it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name)}");
                p.UnequipItem(it, false);
            }
        if (p.IsEncumbered())
        {
            var before = inv.GetTotalWeight();
            var dropped = 0;
            // Sheds unequipped stacks until the weight is within the carry limit. Coins go first,
            // then the heaviest stacks. Example: limit 300, total 340, stacks of 30 and 25. After
            // the first removal the total is 310, so it goes on; after the second it is 285 and it
            // stops.
            foreach (var it in inv.GetAllItems()
                         .Where(i => i != null && !i.m_equipped)
                         .OrderByDescending(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins" ? float.MaxValue : i.GetWeight())
                         .ToArray())
            {
                if (inv.GetTotalWeight() <= p.GetMaxCarryWeight()) break;
                inv.RemoveItem(it);
                dropped++;
            }
            parts.Add($"overloaded {before:0}/{p.GetMaxCarryWeight():0} - {dropped} stack(s) removed, now {inv.GetTotalWeight():0}");
        }
        // Any exception from closing the wound is ignored, so the refill below always runs.
        try { Combat.CloseWound(p); } catch { }
        ((Character)p).m_staggerDamage = 0f;
        p.m_adrenaline = 0f;
        // The health shown in the report was read before this refill.
        p.SetHealth(p.GetMaxHealth());
        p.AddStamina(p.GetMaxStamina());
        p.AddEitr(p.GetMaxEitr());
        if (parts.Count > 0) Line($"  scenario reset: {string.Join("; ", parts)}");
    }
}
