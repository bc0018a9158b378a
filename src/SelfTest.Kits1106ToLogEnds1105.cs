/*
 * Runs in-game checks as coroutine steps of the partial SelfTest class, each bracketed by ErrStart
 * and a closing summary line that reports ErrStop. Each step resets its own failure count (exBad
 * for Ex checks, acBad for Ac checks, or a local counter), drives the game through commands,
 * settings or built layouts, yields short waits through W so the world can settle, and then
 * compares what it finds. Rows and Clear reset the modifier rows and the player between and after
 * steps, so later checks do not inherit stat mods. Loot1020 also collects notes in nt and writes
 * them to a file derived from ntBase.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
    /// <summary>
    /// #ptkit: the kit commands - a station, the halls entrance and rooms, the burial
    /// ship, the merchants and the ballista - checked by what they leave in the world
    /// and in the bag, and by the command's own reply.
    /// </summary>
    static IEnumerator Kits1106Step(Player p)
    {
        // ErrStart here pairs with ErrStop in the summary line at the end of the step, so the
        // reported errors belong to this step only.
        ErrStart();
        // The summary reports exBad as this step's failure count, so it is zeroed before the first
        // Ex check.
        exBad = 0;
        Clear(p);
        Rows(new Mod[0]);
        p.SetGodMode(true);
        yield return ToArena(p);
        Inventory inv = p.GetInventory();
        // The bag is emptied so that the bag checks below see only what the kit commands put in.
        inv.RemoveAll();
        yield return W(0.2f);
        // A station next to the player.
        string stationReply = KitTools.Station(p, "PT_RuneCarverTable", 3f);
        Line("    " + stationReply);
        yield return W(0.5f);

        // #ptkit biome: the entrance next to a station, and the biome's own rooms.
        var biomeReply = PassiveTree.Encounters.Halls.HallsEntranceKit.Run(p, new string[] { "forest" });
        Line("    " + biomeReply);
        yield return W(1.5f);
        // Only gates within 60 m of the player count, so halls gates elsewhere in the world do not
        // satisfy the check.
        var gates = UnityEngine.Object.FindObjectsByType<PassiveTree.Encounters.Halls.HallsGate>(
            FindObjectsSortMode.None)
            .Where(g => UnityEngine.Vector3.Distance(g.transform.position, p.transform.position) < 60f).ToList();
        Ex(biomeReply.Contains("entrance at") && gates.Count > 0, "halls entrance next to a station: "
            + gates.Count + " gate(s) near");
        Ex(inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_HallRoom_")),
            "the biome's rooms in the bag");

        // Without a biome it is the entrance of the place.
        biomeReply = PassiveTree.Encounters.Halls.HallsEntranceKit.Run(p, new string[0]);
        Line("    " + biomeReply);
        yield return W(1f);
        Ex(biomeReply.Contains("entrance at"), "no biome: the entrance of the place");

        // #ptkit rooms: the hall rooms in the bag, the wood in it left alone.
        inv.RemoveAll();
        KitTools.Item(p, "Wood", 5, ItemRarity.Common);
        var roomsReply = PassiveTree.Encounters.HallMaps.HallRoomsCommand.Run(p, new string[0]);
        Line("    " + roomsReply);
        yield return W(ArenaBumpsMax);
        // This counts bag entries whose drop prefab starts with "PT_HallRoom", and each entry is
        // taken as one kind; at least 7 are needed while the wood must still be exactly 5.
        int roomKinds = inv.GetAllItems().Count(i => i.m_dropPrefab != null
            && i.m_dropPrefab.name.StartsWith("PT_HallRoom"));
        Ex(roomKinds >= 7 && inv.CountItems("$item_wood", -1, true) == 5,
            "pt_rooms: " + roomKinds + " kinds in the bag, the wood kept");

        // #ptkit boats: the ship of a boss, next to the player, reply names it.
        var shipsBefore = new HashSet<PassiveTree.Encounters.BurialShip>(
            UnityEngine.Object.FindObjectsByType<PassiveTree.Encounters.BurialShip>(FindObjectsSortMode.None));
        var shipReply = PassiveTree.Encounters.BurialShipCommand.Run(p, new[] { "jarl", "4" });
        Line("    " + shipReply);
        yield return W(1.5f);
        var ships = UnityEngine.Object.FindObjectsByType<PassiveTree.Encounters.BurialShip>(FindObjectsSortMode.None)
            .Where(s => !shipsBefore.Contains(s)
                && UnityEngine.Vector3.Distance(s.transform.position, p.transform.position) < 60f).ToList();
        Ex(shipReply.Contains("burial ship:") && ships.Count > 0, "burial ship next to a station: "
            + ships.Count + " near");

        // #ptkit ragn: the stall next to the player, and the command's reply names it.
        var ragnReply = PassiveTree.Encounters.MerchantCommands.Ragn(p);
        Line("    " + ragnReply);
        yield return W(1.5f);
        // RagnStall.All may hold destroyed entries, so nulls are filtered before the 60 m distance
        // test.
        var ragn = PassiveTree.Encounters.RagnStall.All
            .Where(r => r != null && UnityEngine.Vector3.Distance(r.transform.position, p.transform.position) < 60f).ToList();
        Ex(ragnReply.Contains("Ragn's stall") && ragn.Count > 0, "pt_ragn: " + ragn.Count + " near");

        // #ptkit sigrid: the visit the player sees, and the world remembers it.
        var sigridReply = PassiveTree.Encounters.MerchantCommands.Sigrid(p);
        Line("    " + sigridReply);
        yield return W(2f);
        var sigrid = UnityEngine.Object.FindObjectsByType<PassiveTree.Encounters.Sigrid>(FindObjectsSortMode.None)
            .Where(s => UnityEngine.Vector3.Distance(s.transform.position, p.transform.position) < 60f).ToList();
        // The check passes only when the reply text, a Sigrid within 60 m and a non-null
        // SigridDirector.Read() all agree.
        Ex(sigridReply.Contains("Sigrid is here") && sigrid.Count > 0
            && PassiveTree.Encounters.SigridDirector.Read() != null,
            "pt_sigrid: " + sigrid.Count + " near, the visit is in the world keys");

        // The wanderer's command; Ragn's stall is put away first.
        foreach (var r in ragn)
        {
            // The Unity null check skips stalls that were already destroyed, and removal goes
            // through ZNetScene.
            if (r != null) ZNetScene.instance.Destroy(r.gameObject);
        }
        var wandReply = PassiveTree.Encounters.MerchantCommands.Wanderer(p);
        Line("    " + wandReply);
        yield return W(2f);
        Ex(wandReply.Contains("six gifts") && PassiveTree.Encounters.WandererDirector.Read() != null,
            "pt_wanderer: he stands, the world knows him");

        // #ptballista: no materials, no workbench - an empty bag builds it.
        var balPiece = ZNetScene.instance.GetPrefab("PT_Ballista")?.GetComponent<Piece>();
        Ex(balPiece != null && balPiece.m_resources.Length == 0 && balPiece.m_craftingStation == null,
            "ballista: no materials, no workbench");
        // The bag is emptied first, so HaveRequirements can pass only if the piece really needs no
        // materials.
        inv.RemoveAll();
        Ex(balPiece != null && p.HaveRequirements(balPiece, Player.RequirementMode.CanBuild),
            "ballista can be built with an empty bag");

        // #ptcommands: a release strips the test commands and keeps the gameplay ones.
        var removed = ReleaseCommands.Removed();
        // All ten test command names must be in the removed set, and "pt_loc" must not be; one
        // absent name fails the whole check.
        Ex(new[] { "pt_kit", "pt_alloys", "pt_rooms", "pt_ship", "pt_ragn", "pt_sigrid",
            "pt_hboss", "pt_enchanttest", "pt_hmapdemo", "pt_points" }.All(removed.Contains)
            && !removed.Contains("pt_loc"),
            "a release strips " + removed.Count + " test commands, the test ones among them, keeps ["
            + string.Join(", ", ReleaseCommands.Kept.ToArray()) + "]");

        // Clear the gates and ships around the arena.
        foreach (var g in gates)
        {
            // These are the gates and ships collected earlier; the null checks skip objects that
            // are already gone.
            if (g != null) ZNetScene.instance.Destroy(g.gameObject);
        }
        foreach (var s in ships)
        {
            if (s != null) ZNetScene.instance.Destroy(s.gameObject);
        }
        // #pt1143: every boss fragment is an item prefab.
        List<string> missingBossItems = BossFragments.All
            .Where(id => ObjectDB.instance.GetItemPrefab(id) == null).ToList();
        // The message lists every fragment id that has no item prefab, so a failure names them all
        // at once.
        Ex(missingBossItems.Count == 0,
            "every boss fragment is an item: missing [" + string.Join(AgComma, missingBossItems.ToArray()) + "]");

        // #pt1145: the chance to spare an offering is capped, and fragments in a chest grow.
        Rows(new[]
        {
            new Mod(Stat.RefundChance, LumShare) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } },
            new Mod(Stat.ExtraChance, 1f) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } },
        });
        yield return W(0.4f);
        // Whatever flat RefundChance the LumShare row gives, the computed save chance must land on
        // the cap of 0.3, within 0.001.
        float saveChance = BossFragments.SaveChance(Progress.Current.Stats);
        Ex(Mathf.Abs(saveChance - 0.3f) < 0.001f, "the spared offering is capped: " + saveChance);
        // With ExtraChance at 1 for boss fragments, the check expects a stack of 2 withered bones
        // in this 2x1 inventory to become 4.
        Inventory bossChest = new Inventory("t", null, 2, 1);
        bossChest.AddItem(ObjectDB.instance.GetItemPrefab("WitheredBone"), 2);
        BossFragments.InChest(bossChest);
        Ex(bossChest.CountItems("$item_witheredbone", -1, true) == 4,
            "fragments in a chest grow: " + bossChest.CountItems("$item_witheredbone", -1, true));

        // #pt1155: the Head Hunter's first area.
        Ex(CraftProgressionModel.TryArea("road.road3.1", out CraftProgressionModel.Area headArea) && !headArea.Reserved,
            "the Head Hunter's first area is not reserved");

        // Player state and modifier rows are reset so that the steps after this one start clean.
        Clear(p);
        Rows(new Mod[0]);

        Line("  kits1106: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // Strips rich-text tags.
    static string LeechPlain(string s) { return System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", ""); }
    /// <summary>
    /// This is true only when Overs is non-null and contains the subject; a null Overs counts as no
    /// subjects.
    /// </summary>
    static bool HasChip(Mod m, Subject s) => m.Overs != null && Array.IndexOf(m.Overs, s) >= 0;

    /// <summary>
    /// #pt1205: a config file stamped before the level change that still carries the
    /// old defaults (level 200, base xp 20.7, the old recommended levels) moves to the
    /// new defaults; whatever was chosen by hand stays. The settings are put back after.
    /// </summary>
    static IEnumerator LevelCap1205Step(Player p)
    {
        ErrStart();
        acBad = 0;
        // The four settings are saved here and restored in the finally block, so the real config
        // is put back even if a check throws.
        int maxLevel = Plugin.MaxLevel.Value;
        int version = Plugin.ConfigVersion.Value;
        float baseXp = Plugin.LevelBaseXp.Value;
        string recommended = Plugin.RecommendedLevels.Value;
        try
        {
            // This Ac call always passes; it only records the version ordering in the results.
            Ac(true, "the level step has a number of its own above the points step (37 > 36)");

            // This sets up a file stamped 36 with every old default, which is the case that must
            // move to 170, 29.15, the new recommended levels and stamp 37.
            Plugin.ConfigVersion.Value = 36;
            Plugin.MaxLevel.Value = 200;
            Plugin.LevelBaseXp.Value = 20.7f;
            Plugin.RecommendedLevels.Value = "Meadows:1,BlackForest:19,Swamp:43,Mountain:77,Plains:97,Mistlands:130,AshLands:181,DeepNorth:246,Ocean:130";
            Plugin.MoveTopLevelDefaults();
            Ac(Plugin.MaxLevel.Value == 170 && Mathf.Approximately(Plugin.LevelBaseXp.Value, 29.15f)
                && Plugin.RecommendedLevels.Value == "Meadows:1,BlackForest:16,Swamp:36,Mountain:65,Plains:82,Mistlands:110,AshLands:153,DeepNorth:209,Ocean:110"
                && Plugin.ConfigVersion.Value == 37,
                "a file stamped 36 with the old defaults moves: level " + Plugin.MaxLevel.Value
                + ", xp " + Plugin.LevelBaseXp.Value + ", version " + Plugin.ConfigVersion.Value);

            // Values chosen by hand stay.
            Plugin.ConfigVersion.Value = 36;
            // Only the level and the xp are set by hand here; the stamp goes back to 36, and the
            // recommended levels keep the values moved in the previous case.
            Plugin.MaxLevel.Value = 185;
            Plugin.LevelBaseXp.Value = 25f;
            Plugin.MoveTopLevelDefaults();
            Ac(Plugin.MaxLevel.Value == 185 && Mathf.Approximately(Plugin.LevelBaseXp.Value, 25f)
                && Plugin.ConfigVersion.Value == 37,
                "a chosen 185 / 25 stays: " + Plugin.MaxLevel.Value + " / " + Plugin.LevelBaseXp.Value);

            // Once moved, the move does not happen again.
            Plugin.MaxLevel.Value = 200;
            Plugin.MoveTopLevelDefaults();
            Ac(Plugin.MaxLevel.Value == 200, "once moved, a 200 set by hand later is kept");
        }
        finally
        {
            Plugin.MaxLevel.Value = maxLevel;
            Plugin.LevelBaseXp.Value = baseXp;
            Plugin.RecommendedLevels.Value = recommended;
            Plugin.ConfigVersion.Value = version;
        }
        yield return W(0.2f);
        Line("  levelcap1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // A plain defence affix: one mod of the given stats, no subjects and no conditions in its shape.
    static bool PlainDefence(LootCatalog.AffixDef d, params Stat[] stats)
    {
        // The affix must have exactly one mod, and that mod's stat must be one of the given stats.
        if (d.Mods.Count != 1 || Array.IndexOf(stats, d.Mods[0].Stat) < 0) return false;
        LootCatalog.ModTemplate m = d.Mods[0];
        // Any subject in Overs disqualifies the affix; a null or empty array passes.
        if (m.Overs != null && m.Overs.Length > 0) return false;
        // A null ShapeKey is treated as empty, so a template without a shape passes all the text
        // checks below.
        string shape = m.ShapeKey ?? "";
        // These are plain substring tests, so "cond=", "after=", "source=", "subject" or "over="
        // anywhere in the key rejects the affix.
        return shape.IndexOf("cond=") < 0 && shape.IndexOf("after=") < 0 && shape.IndexOf("source=") < 0
            && shape.IndexOf("subject") < 0 && shape.IndexOf("over=") < 0;
    }

    /// <summary>
    /// #ptlog1105: the lower ends of the standing logs in every halls layout reach the
    /// floor they stand on, measured on the built meshes: a tip may stand at most
    /// 3 cm above the floor.
    /// </summary>
    static IEnumerator LogEnds1105Step(Player p)
    {
        ErrStart();
        int bad = 0, logs = 0, rooms = 0;
        float worst = float.NegativeInfinity;
        string worstAt = "";
        // Embedded resource names are cut to the layout name, for example
        // "PassiveTree.encounter.layout.halls-hall-meadows.txt" becomes "halls-hall-meadows"; the
        // 4 removed characters are ".txt", and the sort keeps the report order stable.
        var names = typeof(PassiveTree.Encounters.Layout).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("PassiveTree.encounter.layout.halls-") && n.EndsWith(".txt"))
            .Select(n => n.Substring("PassiveTree.encounter.layout.".Length,
                n.Length - "PassiveTree.encounter.layout.".Length - 4))
            .OrderBy(n => n).ToList();
        foreach (string name in names)
        {
            PassiveTree.Encounters.Layout tlay = PassiveTree.Encounters.Layout.Get(name);
            // Layouts that cannot be loaded, or that have no log part, are skipped and do not
            // count as rooms.
            if (tlay == null || !tlay.Parts.Any(x => x.Prefab.StartsWith("wood_pole_log"))) continue;
            GameObject go = new GameObject("PT_LogEndsTest");
            // Each room is built under a fresh root at height 4000; the raycast filter below still
            // ignores any hit outside this root.
            go.transform.position = new Vector3(0f, 4000f, 0f);
            Transform root = go.transform;
            PassiveTree.Encounters.HallMaps.HallMapBuilder.BuildNow(tlay, root,
                default(PassiveTree.Encounters.HallMaps.CellCtx), PassiveTree.Encounters.Halls.Theme.Forest);
            // SyncTransforms moves the colliders to their built positions before the raycasts, and
            // the following yield lets the room spend a frame in the world.
            Physics.SyncTransforms();
            yield return null;
            rooms++;
            // A standing log is a log part whose axis is vertical.
            var standing = root.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("wood_pole_log")
                    && Mathf.Abs((t.rotation * Vector3.up).y) > 0.97f).ToList();
            int roomLogs = 0;
            float roomBad = float.NegativeInfinity;
            foreach (var t in standing)
            {
                // The log's own meshes: no low-detail copies, no snow caps.
                var meshes = t.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(r => !r.name.ToLowerInvariant().Contains("low")
                        && r.GetComponent<MeshFilter>()?.sharedMesh != null
                        && !r.name.Contains("snow")).ToList();
                if (meshes.Count == 0) continue;
                float lowY = meshes.Min(r => r.bounds.min.y);
                float topY = meshes.Max(r => r.bounds.max.y);
                // The contact point is 4.95% of the log's height above its lowest bound: a log
                // spanning y 10.0 to 12.0 is measured at 10.099.
                float contactY = lowY + 0.0495f * (topY - lowY);
                // The ray starts 0.4 m above the contact point at the first mesh's centre and runs
                // 3 m down, so floors from 0.4 m above to 2.6 m below the contact can be found.
                Vector3 c = meshes[0].bounds.center;
                float floorY = float.NegativeInfinity;
                foreach (RaycastHit hit in Physics.RaycastAll(
                    new Vector3(c.x, contactY + 0.4f, c.z), Vector3.down, 3f))
                {
                    // Trigger colliders, colliders outside the built room and the log's own
                    // colliders are ignored.
                    if (hit.collider.isTrigger) continue;
                    var tx = hit.collider.transform;
                    if (!tx.IsChildOf(root) || tx.IsChildOf(t)) continue;
                    // Other logs are no floor.
                    bool log = false;
                    // This walks up to the room root, so a collider anywhere under another log is
                    // rejected as well.
                    for (var u = tx; u != null && u != root; u = u.parent) log |= u.name.StartsWith("wood_pole_log");
                    if (log) continue;
                    // The highest remaining hit is taken as the floor.
                    floorY = Mathf.Max(floorY, hit.point.y);
                }
                // A log with no floor under it is left out of the count rather than failed.
                if (float.IsNegativeInfinity(floorY)) continue;
                // A positive gap means the tip ends above the floor: a contact at 1.05 over a
                // floor at 1.00 gives +0.05, which is over the limit.
                float gap = contactY - floorY;
                roomLogs++;
                logs++;
                roomBad = Mathf.Max(roomBad, gap);
                // Per-log details are printed only for the meadows hall; other rooms report just
                // their worst log.
                if (name == "halls-hall-meadows")
                    Line("    hall log at (" + c.x.ToString("0.0") + ", " + c.z.ToString("0.0") + "): low end "
                        + ((lowY - floorY).ToString("+0.00;-0.00") + " m, ")
                        + "pointed tip ends " + gap.ToString("+0.00;-0.00") + " m against the floor");
                if (gap > worst) { worst = gap; worstAt = name; }
            }
            if (roomLogs > 0)
            {
                // One log over 0.03 m fails the whole room, and each failing room adds one to bad.
                bool ok = roomBad <= 0.03f;
                if (!ok) bad++;
                Line("  " + name + ": " + roomLogs + " standing logs, worst tip end "
                    + roomBad.ToString("+0.00;-0.00") + " m against the floor"
                    + (ok ? "" : " ! FAIL"));
            }
            // Remove the built room.
            UnityEngine.Object.Destroy(go);
            yield return null;
        }
        Line("  " + rooms + " rooms with logs, " + logs + " logs measured, worst "
            + worst.ToString("+0.00;-0.00") + " m in " + worstAt + " (want at most +0.03)");
        // A run that measured no log at all is counted as a failure, not as a pass.
        if (logs == 0) { bad++; Line("  nothing measured ! FAIL"); }
        Line("  logends1105: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
    }
}
