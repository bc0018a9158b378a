using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;

// The automatic checks of the mod.
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Time 1104: the ballista kit as the release line registers it: the
        // registry, what lands in the bag, the tree nodes it opens and the
        // greydwarves it places.
        static IEnumerator Kits1104Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            yield return ToArena(p);

            // The registry: what the release names. The hall of the entrance
            // kit is among them.
            List<string> names = DevKits.KitKeys.ToList();
            Ex(names.Contains("ballista") && names.Contains("halls-entrance"),
                "registered kits: [" + string.Join(", ", names.ToArray()) + "] (ballista and halls-entrance expected)");

            // The bag, and the progress set with its own list and the bonus
            // pool, which the kit changes while it runs.
            Inventory inv = p.GetInventory();
            inv.RemoveAll();
            yield return W(0.2f);
            Progress prog = Progress.Current;
            // The nodes already taken and the bonus points are kept here, so the kit's own changes
            // can be told apart and undone at the end.
            HashSet<string> kept = new HashSet<string>(prog.Allocated);
            int bonus0 = prog.BonusPoints;

            string reply = DevKits.RunKit(p, "ballista", new string[0]);
            // The greydwarves are gathered right after the kit runs, before any wait, and only
            // those 18–22 m from the player count.
            List<Character> near = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && c.m_name == "$enemy_greydwarf" &&
                    Mathf.Abs(Vector3.Distance(c.transform.position, p.transform.position) - 20f) < 2f)
                .ToList();
            foreach (string l in (reply ?? "null").Split('\n')) Line("    " + l);
            yield return W(1f);

            // The siege hammer and the arbalest in the bag, the hammer rows,
            // and the nodes: what the kit should open, and what came.
            ItemDrop.ItemData hammer = inv.GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_SiegeHammer");
            GearEnvelope g = hammer != null ? GearEnvelope.Of(hammer) : null;
            string[] rows = g != null
                ? g.Affixes.Select(a => a.Def).OrderBy(x => x).ToArray()
                : new string[0];
            Ex(hammer != null && Rarity.Of(hammer) == ItemRarity.Rare &&
                rows.SequenceEqual(BallistaKit.HammerRows.OrderBy(x => x)),
                "siege hammer: " + (hammer != null ? Rarity.Of(hammer).ToString() : "none") +
                    ", rows [" + string.Join(", ", rows) + "]");
            if (g != null) foreach (GearEnvelope.Affix a in g.Affixes)
            {
                for (int i = 0; i < a.Mods.Count; i++) Line("      " + a.Def + "@" + a.Tier + ": " +
                    StatText.DescribeMod(a.ModAt(i)));
            }
            Ex(inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CrossbowArbalest"),
                "arbalest in the bag");
            int bolts = inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "BoltIron")
                .Sum(i => i.m_stack);
            Ex(bolts == 100, "iron bolts: " + bolts + " (100 expected)");
            List<string> opened = prog.Allocated.Where(id => !kept.Contains(id)).ToList();
            // Expected nodes are the non-empty ones not already taken that either belong to a
            // ballista cluster or carry a mod aimed at ballista or construct.
            int wanted = Tree.Nodes.Values.Count(n => !n.Empty && !kept.Contains(n.Id) &&
                (BallistaKit.Clusters.Contains(n.Category) ||
                 (n.Mods != null && n.Mods.Any(m => m.Overs != null &&
                    m.Overs.Any(o => o == Subject.Ballista || o == Subject.Construct)))));
            // Each node the kit opens must be paid for by exactly one bonus point it grants.
            Ex(opened.Count == wanted && prog.BonusPoints - bonus0 == opened.Count,
                "tree nodes taken: " + opened.Count + " (expected " + wanted + "), bonus points +" +
                (prog.BonusPoints - bonus0));

            // The greydwarves the kit placed, counted and then removed.
            Ex(near.Count == 3, "greydwarfs about 20 m away: " + near.Count + " (3 expected)");
            foreach (Character c in near)
            {
                if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            }

            // The set is restored in place, then AfterChange runs, so the stats built from it
            // follow the restored nodes.
            prog.Allocated.Clear();
            prog.Allocated.UnionWith(kept);
            prog.BonusPoints = bonus0;
            prog.AfterChange();
            inv.RemoveAll();
            Clear(p);
            Rows(new Mod[0]);
            Line("  kits1104: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Time 1106: the hall's kits and commands, the merchants, the release
        // strip, the boss fragments and the Head Hunter's first area.
        static IEnumerator Kits1106Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            yield return ToArena(p);
            Inventory inv = p.GetInventory();
            inv.RemoveAll();
            yield return W(0.2f);

            // The test build's bench, next to the spot, and the entrance kit
            // beside it, run with the word the player types.
            string bench = KitTools.Station(p, "PT_RuneCarverTable", 3f);
            Line("    " + bench);
            yield return W(0.5f);
            string reply = HallsEntranceKit.Run(p, new string[] { "forest" });
            Line("    " + reply);
            yield return W(1.5f);
            List<HallsGate> gates = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None)
                .Where(g => Vector3.Distance(g.transform.position, p.transform.position) < 60f).ToList();
            Ex(reply.Contains("entrance at") && gates.Count > 0,
                "halls entrance next to a station: " + gates.Count + " gate(s) near");
            Ex(inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_HallRoom_")),
                "the biome's rooms in the bag");

            // The verb with no biome named.
            reply = HallsEntranceKit.Run(p, new string[0]);
            Line("    " + reply);
            yield return W(1f);
            Ex(reply.Contains("entrance at"), "no biome: the entrance of the place");

            // The rooms block: every kind of hall room in the bag, from an
            // empty one; what was in it before stays.
            inv.RemoveAll();
            KitTools.Item(p, "Wood", 5, ItemRarity.Common, new string[0]);
            reply = HallRoomsCommand.Run(p, new string[0]);
            Line("    " + reply);
            yield return W(0.3f);
            int rooms = inv.GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_HallRoom"));
            // The 5 wood put in first must still be there, which shows the rooms command adds to
            // the bag and does not replace it.
            Ex(rooms >= 7 && inv.CountItems("$item_wood") == 5,
                "pt_rooms: " + rooms + " kinds in the bag, the wood kept");

            // The burial ship, next to the spot, and Ragn's stall, built.
            HashSet<BurialShip> shipsBefore = new HashSet<BurialShip>(
                UnityEngine.Object.FindObjectsByType<BurialShip>(FindObjectsSortMode.None));
            reply = BurialShipCommand.Run(p, new string[] { "jarl", "4" });
            Line("    " + reply);
            yield return W(1.5f);
            List<BurialShip> ships = UnityEngine.Object.FindObjectsByType<BurialShip>(FindObjectsSortMode.None)
                .Where(s => !shipsBefore.Contains(s) && Vector3.Distance(s.transform.position, p.transform.position) < 60f).ToList();
            Ex(reply.Contains("burial ship:") && ships.Count > 0,
                "burial ship next to a station: " + ships.Count + " near");
            reply = MerchantCommands.Ragn(p);
            Line("    " + reply);
            yield return W(1.5f);
            List<RagnStall> stalls = RagnStall.All.Where(r => r != null && Vector3.Distance(r.transform.position, p.transform.position) < 60f).ToList();
            Ex(reply.Contains("Ragn's stall") && stalls.Count > 0, "pt_ragn: " + stalls.Count + " near");

            // Sigrid: she stands near, and her visit is in the world keys.
            reply = MerchantCommands.Sigrid(p);
            Line("    " + reply);
            yield return W(2f);
            List<Sigrid> sigrids = UnityEngine.Object.FindObjectsByType<Sigrid>(FindObjectsSortMode.None)
                .Where(s => Vector3.Distance(s.transform.position, p.transform.position) < 60f).ToList();
            Ex(reply.Contains("Sigrid is here") && sigrids.Count > 0 && SigridDirector.Read() != null,
                "pt_sigrid: " + sigrids.Count + " near, the visit is in the world keys");
            foreach (RagnStall r in stalls) { if (r != null) ZNetScene.instance.Destroy(r.gameObject); }

            // The wanderer: the command says so and the world knows him.
            reply = MerchantCommands.Wanderer(p);
            Line("    " + reply);
            yield return W(2f);
            Ex(reply.Contains("six gifts") && WandererDirector.Read() != null,
                "pt_wanderer: he stands, the world knows him");

            // The ballista piece: no materials, no workbench.
            Piece create = ZNetScene.instance.GetPrefab("PT_Ballista")?.GetComponent<Piece>();
            Ex(create != null && create.m_resources.Length == 0 && create.m_craftingStation == null,
                "ballista: no materials, no workbench");
            inv.RemoveAll();
            Ex(create != null && p.HaveRequirements(create, Player.RequirementMode.CanBuild),
                "ballista can be built with an empty bag");

            // The release strip: what ReleaseCommands names is gone from the
            // release, and what stays is what stays.
            List<string> stripped = ReleaseCommands.Removed();
            Ex(new[] { "pt_kit", "pt_alloys", "pt_rooms", "pt_ship", "pt_ragn", "pt_sigrid", "pt_hboss",
                    "pt_enchanttest", "pt_hmapdemo", "pt_points" }.All(stripped.Contains) &&
                !stripped.Contains("pt_loc"),
                "a release strips " + stripped.Count + " test commands, the test ones among them, keeps [" +
                string.Join(", ", ReleaseCommands.Kept.ToArray()) + "]");

            foreach (HallsGate g in gates) { if (g != null) ZNetScene.instance.Destroy(g.gameObject); }
            foreach (BurialShip s in ships) { if (s != null) ZNetScene.instance.Destroy(s.gameObject); }

            // The boss fragments are items, the spared offering is capped,
            // and fragments in a chest grow.
            List<string> sealless = BossFragments.All
                .Where(id => ObjectDB.instance.GetItemPrefab(id) == null).ToList();
            Ex(sealless.Count == 0, "every boss fragment is an item: missing [" + string.Join(", ", sealless.ToArray()) + "]");
            // A 0.9 refund chance is far above the limit, so the saved chance must come out at the
            // 0.3 cap. The extra-chance row is set at the same time.
            Rows(new[] { new Mod(Stat.RefundChance, 0.9f) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } },
                new Mod(Stat.ExtraChance, 1f) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } } });
            yield return W(0.4f);
            float capped = BossFragments.SaveChance(Progress.Current.Stats);
            Ex(Mathf.Abs(capped - 0.3f) < 0.001f, "the spared offering is capped: " + capped);

            // This is a 2×1 chest holding 2 bones, checked to hold 4 after InChest.
            Inventory two = new Inventory("t", null, 2, 1);
            two.AddItem(ObjectDB.instance.GetItemPrefab("WitheredBone"), 2);
            BossFragments.InChest(two);
            Ex(two.CountItems("$item_witheredbone") == 4, "fragments in a chest grow: " + two.CountItems("$item_witheredbone"));

            // The Head Hunter's first area is not reserved.
            Ex(CraftProgressionModel.TryArea("road.road3.1", out CraftProgressionModel.Area area) && !area.Reserved,
                "the Head Hunter's first area is not reserved");

            Clear(p);
            Rows(new Mod[0]);
            Line("  kits1106: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Time 1105: standing logs in the halls layouts. Each room with pole
        // logs is built high above the world, and the pointed tip of every
        // upright log is measured against the floor below it.
        static IEnumerator LogEnds1105Step(Player p)
        {
            ErrStart();
            int bad = 0;
            int logs = 0;
            int rooms = 0;
            float worst = float.NegativeInfinity;
            string worstAt = "";
            const string prefix = "PassiveTree.encounter.layout.";
            List<string> names = typeof(Layout).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(prefix + "halls-") && n.EndsWith(".txt"))
                .Select(n => n.Substring(prefix.Length, n.Length - prefix.Length - 4))
                .OrderBy(n => n)
                .ToList();
            foreach (string name in names)
            {
                Layout layout = Layout.Get(name);
                // Layouts without any pole log are never built and are not counted as rooms.
                if (layout == null || !layout.Parts.Any(x => x.Prefab.StartsWith("wood_pole_log"))) continue;
                GameObject go = new GameObject("PT_LogEndsTest");
                // Each room is built 4000 m up, so the downward rays can only hit this room's own
                // pieces and not terrain.
                go.transform.position = new Vector3(0f, 4000f, 0f);
                Transform root = go.transform;
                HallMapBuilder.BuildNow(layout, root, default(CellCtx), Theme.Forest);
                // The colliders of the new build must have their transforms synced before the
                // raycasts, or the rays would hit stale positions.
                Physics.SyncTransforms();
                yield return null;
                rooms++;
                List<Transform> upright = root.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name.StartsWith("wood_pole_log") && Mathf.Abs((t.rotation * Vector3.up).y) > 0.97f)
                    .ToList();
                int measured = 0;
                float roomWorst = float.NegativeInfinity;
                foreach (Transform log in upright)
                {
                    List<MeshRenderer> parts = log.GetComponentsInChildren<MeshRenderer>(true)
                        .Where(r => !r.name.ToLowerInvariant().Contains("low") &&
                            r.GetComponent<MeshFilter>()?.sharedMesh != null && !r.name.Contains("snow"))
                        .ToList();
                    if (parts.Count == 0) continue;
                    float low = parts.Min(r => r.bounds.min.y);
                    float high = parts.Max(r => r.bounds.max.y);
                    // The tip is taken as the point 4.95% of the log's measured height up from its
                    // lowest mesh point. For a log spanning y 10.0 to 14.0 that is 10.0 + 0.0495 ×
                    // 4.0 = 10.198.
                    float tip = low + 0.0495f * (high - low);
                    Vector3 mid = parts[0].bounds.center;
                    float floor = float.NegativeInfinity;
                    // The ray starts 0.4 m above the tip and reaches 3 m down, so only a floor
                    // within about 2.6 m below the tip can count. A log with nothing under it in
                    // that range is skipped, not failed.
                    foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(mid.x, tip + 0.4f, mid.z), Vector3.down, 3f))
                    {
                        // Triggers, anything outside this room's root and the log's own colliders
                        // are ignored, so the log cannot be measured against itself.
                        if (hit.collider.isTrigger || !hit.collider.transform.IsChildOf(root) ||
                            hit.collider.transform.IsChildOf(log)) continue;
                        bool onLog = false;
                        // This walks up to the room root, so a hit on any part of another pole log
                        // does not count as floor. Logs stacked on logs are only measured against
                        // real floor.
                        for (Transform up = hit.collider.transform; up != null && up != root; up = up.parent)
                            onLog |= up.name.StartsWith("wood_pole_log");
                        // Where several surfaces are hit, the highest one is kept, so the gap is
                        // measured against the nearest floor below the ray start.
                        if (!onLog) floor = Mathf.Max(floor, hit.point.y);
                    }
                    if (float.IsNegativeInfinity(floor)) continue;
                    // A positive gap means the tip sits above the floor. A room passes when its
                    // worst gap is at most +0.03 m.
                    float gap = tip - floor;
                    measured++;
                    logs++;
                    roomWorst = Mathf.Max(roomWorst, gap);
                    if (name == "halls-hall-meadows")
                    {
                        Line(string.Format("    hall log at ({0:0.0}, {1:0.0}): low end {2:+0.00;-0.00} m, pointed tip ends {3:+0.00;-0.00} m against the floor",
                            mid.x, mid.z, low - floor, gap));
                    }
                    if (gap > worst)
                    {
                        worst = gap;
                        worstAt = name;
                    }
                }
                if (measured > 0)
                {
                    bool ok = roomWorst <= 0.03f;
                    if (!ok) bad++;
                    Line(string.Format("  {0}: {1} standing logs, worst tip end {2:+0.00;-0.00} m against the floor{3}",
                        name, measured, roomWorst, ok ? "" : " ! FAIL"));
                }
                // The test root is destroyed before the next layout, so rooms never overlap at the
                // shared build spot.
                UnityEngine.Object.Destroy(go);
                yield return null;
            }
            Line(string.Format("  {0} rooms with logs, {1} logs measured, worst {2:+0.00;-0.00} m in {3} (want at most +0.03)",
                rooms, logs, worst, worstAt));
            // A run that measures no log at all counts as a failure, so an empty or mismatched
            // resource list cannot pass quietly.
            if (logs == 0)
            {
                bad++;
                Line("  nothing measured ! FAIL");
            }
            Line("  logends1105: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The loot checks: star loot, recipes, currency rate and the enemy
        // rune ward, with their notes written beside the output.
        static IEnumerator Loot1020(Player p)
        {
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
            {
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-newtry") : Out;
            }
            p.SetGodMode(true);
            ErrStart();
            try
            {
                yield return Safe("t1119 star loot amounts", L20Stars(p));
                yield return Safe("t1128 equipment only with the full recipe", L20Recipes(p));
                yield return Safe("t1112 currency rate", L20Currency(p));
                // The ward check starts from no rows and a cleared player, so the earlier loot
                // checks cannot feed into it. God mode is turned on again after the clear.
                Rows(new Mod[0]);
                Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1113 enemy rune ward and ailments", L20Ward(p));
            }
            finally
            {
                Rows(new Mod[0]);
            }
            Line("  errors: " + ErrStop());
            try
            {
                // Failing to write the notes file does not end the run.
                File.WriteAllText(ntBase + "-loot1020.txt", nt.ToString());
            }
            catch { }
        }

        // The star loot bonus: creature drops by stars, monolith bonus by
        // rarity, and that modifiers add none.
        static IEnumerator L20Stars(Player p)
        {
            Character g = RaMob("Greydwarf", p.transform.position + Fw(p) * 8f, 100000f);
            List<Character> quiet = new List<Character> { g };
            yield return W(1f);
            Calm(quiet);
            if (g == null || g.GetComponent<CharacterDrop>() == null)
            {
                Line("  t1119 SKIP: no greydwarf drop table");
                Gone(quiet);
                yield break;
            }
            List<string> seen = new List<string>();
            foreach (int s in new[] { 1, 2, 3, 4, 5, 6 })
            {
                g.SetLevel(s);
                // Every level above 1 gets the Sealed modifier set, so the drop factors are read
                // with modifiers on.
                RarityMods.Set(g, s > 1 ? RarityMods.Mod.Sealed : RarityMods.Mod.None);
                yield return null;
                // The star count is one below the level, so level 1 is 0★.
                seen.Add((s - 1) + "★ vanilla x" + CreatureStars.VanillaLevelMultiplier(g) + ", monolith bonus x" + F(CreatureStars.BonusLootFactor(g), "0.##") + " (" + RarityRoll.ModCount(g) + " mods)");
            }
            RarityMods.Set(g, RarityMods.Mod.None);
            Line("  t1975 creature drops by stars with modifiers on: " + string.Join(", ", seen.ToArray()) +
                "; Star loot bonus " + F(RarityRoll.LootBonus, "0.##") + " (expected vanilla x1, x2, x4, x8, x16, x32 - the game's own rule; monolith bonus 1 + 0.5 x stars x star scale, modifiers add nothing)");
            Gone(quiet);
        }
    }
}
