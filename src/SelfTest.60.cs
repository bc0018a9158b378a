/*
 * Runs self-test coroutines and logs each result. JarlShots spawns three great runes near the
 * player, photographs them, and then photographs the Jarl rune's inventory tooltip, which is held
 * still by a temporary Harmony prefix driven by the shared sgFreeze flag. The grid helpers find
 * inventory cells by their grid position and use EventSystem raycasts to report what lies on top
 * of a cell or to press it. The jewel, keystone and kit steps check catalog pools, rolls, icon
 * resources and kit contents. The steps that call ErrStart end with ErrStop, and they report acBad
 * or exBad as their failure counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;
using EventSystems = UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Three great runes on the ground side by side, photographed up close.
        /// Then the Jarl rune's tooltip in the inventory, photographed too.</summary>
        private static System.Collections.IEnumerator JarlShots(Player p)
        {
            // Holds every spawned rune, so the finally block can destroy them even if the
            // coroutine is stopped early.
            var made = new List<GameObject>();
            try
            {
                // Close in: the runes belong in the photo, half a metre apart.
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 2.5f;
                // The row's centre is 1.4 m in front of the player, raised by ArenaBumpsMax; the
                // offsets of -0.5, 0 and 0.5 along the player's right spread the runes over one
                // metre.
                var fwd = Fw(p);
                var right = p.transform.right;
                var center = p.transform.position + fwd * 1.4f + Vector3.up * ArenaBumpsMax;
                // The order matters: the middle entry is the Jarl rune, which is later read back
                // as made[1].
                foreach (var kit in new[] { ("PT_GreatRuneOfFate", -0.5f), ("PT_RuneOfJarl", 0f), ("PT_RuneOfAscent", 0.5f) })
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(kit.Item1);
                    // A skipped prefab shifts the later runes down one place in made, so made[1]
                    // then holds the next rune that was found.
                    if (prefab == null) { Line($"  ! no prefab {kit.Item1}"); continue; }
                    // Each rune gets a random yaw, so the ground models do not all face the same
                    // way.
                    made.Add(UnityEngine.Object.Instantiate(prefab,
                        center + right * kit.Item2,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)));
                }
                yield return W(1.5f);
                // Proof for the log: the model the middle rune shows on the ground.
                var laid = made.Count > 1 ? made[1] : null;
                if (laid != null)
                {
                    // Inactive children are searched too, and the first renderer whose name starts
                    // with PT_Model_ is taken.
                    var model = laid.GetComponentsInChildren<MeshRenderer>(true)
                        .FirstOrDefault(r => r.name.StartsWith("PT_Model_"));
                    Line("  on the ground: model " + (model != null
                        ? model.name + " mesh " + model.GetComponent<MeshFilter>()?.sharedMesh?.name +
                          ", material " + model.sharedMaterial?.name
                        : "NONE") + " (expected PT_Model_blankrune - the same stone as other great runes)");
                }
                yield return Shot("jarl-ground", ArenaBumpsMax);
            }
            finally
            {
                // The finally block also runs when the coroutine is disposed, so the runes are
                // removed and the camera distance goes back to 4.
                foreach (var g in made) { if (g != null) ZNetScene.instance.Destroy(g); }
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            }

            // Only the Jarl rune is kept for the tooltip; the other two are added so they are in
            // the bag as well.
            var rune = Give(p, "PT_RuneOfJarl");
            Give(p, "PT_RuneOfAscent");
            Give(p, "PT_GreatRuneOfFate");
            InventoryGui.instance?.Show(null);
            // Polls in 0.2 s steps for up to 4 s, at most 20 tries, until the inventory is visible
            // and its grid has elements; after that it goes on either way.
            for (float t = 0; t < 4f && (!InventoryGui.IsVisible()
                 || InventoryGui.instance.m_playerGrid == null
                 || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); t += 0.2f)
                yield return W(0.2f);
            yield return W(1f);
            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;

            // `UITooltip.LateUpdate` redraws text and size every frame while one is open,
            // so the freeze is a Harmony prefix on the real function.
            var hold = new Harmony("pov.selftest.jarl");
            try
            {
                // If patching throws, sgFreeze stays false, and the tooltip is still shown and
                // photographed without being frozen.
                hold.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
            }
            catch (Exception e) { Line("  ! patch: " + e.Message); }
            // The finally block clears sgFreeze, hides the tooltip and removes the patch, so the
            // prefix never outlives this step.
            try
            {
            // Makes at most three attempts, and stops as soon as the tooltip object is active.
            for (int show = 0; show < 3 && (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy); show++)
                yield return SgShow(grid, rune);
            Line("  tooltip on screen: " + B(UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeInHierarchy));
            // The probe's tooltip lines are passed through Plain and joined with " | ", so the log
            // can be compared with the expected sentence.
            Line("  tooltip lines: " + string.Join(" | ", ItemTooltip.AffixProbe(rune).Select(Plain))
                 + " (expected 'Adds a modifier to a magic item and upgrades it to rare')");
            yield return Shot("jarl-tooltip", ArenaBumpsMax);
            }
            finally { sgFreeze = false; UITooltip.HideTooltip(); hold.UnpatchSelf(); }

            // Closes the inventory that was opened for the tooltip shot.
            InventoryGui.instance?.Hide();
            yield return W(0.5f);
        }

        // ------------------------------------------------------------------------
        // Grid cells, found through the grid rather than by hard-coding where they sit.

        private static InventoryElement GridCell(InventoryGrid grid, Vector2i pos)
        {
            // A cell is matched by the position the grid reports for it, not by its index in
            // m_elements; inactive elements are ignored, and the first match wins.
            return grid == null ? null : grid.m_elements.FirstOrDefault(e =>
                e != null && e.gameObject.activeInHierarchy && grid.GetElementPos(e) == pos);
        }

        /// <summary>
        /// Gives the screen point at the centre of the cell's rect; when the cell is missing it
        /// returns false with a zero point and a null element.
        /// </summary>
        private static bool CellPoint(InventoryGrid grid, Vector2i pos, out Vector2 at, out InventoryElement el)
        {
            at = Vector2.zero;
            el = GridCell(grid, pos);
            if (el == null) return false;
            var rt = (RectTransform)el.transform;
            var canvas = el.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for WorldToScreenPoint; any other render mode
            // uses the canvas's world camera.
            var cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            at = RectTransformUtility.WorldToScreenPoint(cam, rt.TransformPoint(rt.rect.center));
            return true;
        }

        /// <summary>
        /// A diagnostic: it lists the top three raycast hits with their raycaster sort and render
        /// priorities, and sets onCell only when the topmost hit is the cell or one of its
        /// children.
        /// </summary>
        private static string CellHits(InventoryGrid grid, Vector2i pos, out bool onCell)
        {
            onCell = false;
            var es = EventSystems.EventSystem.current;
            if (es == null) return "no event system";
            if (!CellPoint(grid, pos, out var at, out var el)) return "no cell " + pos;
            var hits = new List<EventSystems.RaycastResult>();
            es.RaycastAll(new EventSystems.PointerEventData(es) { position = at }, hits);
            if (hits.Count == 0) return "nothing at " + at;
            var first = hits[0].gameObject;
            onCell = first == el.gameObject || first.transform.IsChildOf(el.transform);
            return string.Join(" > ", hits.Take(3).Select(h => GridUnblock.PathOf(h.gameObject.transform)
                + " [" + (h.module != null ? h.module.name + " " + h.module.sortOrderPriority
                + "/" + h.module.renderOrderPriority : "?") + "]"));
        }

        /// <summary>
        /// Imitates a left click by sending pointer-down and then pointer-up to the topmost hit;
        /// ExecuteHierarchy walks up the parents until an object handles the event. Nothing is sent
        /// when there is no event system, no cell or no hit.
        /// </summary>
        private static void Press(InventoryGrid grid, Vector2i pos)
        {
            var es = EventSystems.EventSystem.current;
            if (es == null || !CellPoint(grid, pos, out var at, out _)) return;
            var hits = new List<EventSystems.RaycastResult>();
            es.RaycastAll(new EventSystems.PointerEventData(es) { position = at }, hits);
            if (hits.Count == 0) return;
            // The same hit is used as both the current raycast and the press raycast, so the up
            // handler sees the press on the same object.
            var data = new EventSystems.PointerEventData(es) { position = at,
                button = EventSystems.PointerEventData.InputButton.Left,
                pointerCurrentRaycast = hits[0], pointerPressRaycast = hits[0] };
            EventSystems.ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, EventSystems.ExecuteEvents.pointerDownHandler);
            EventSystems.ExecuteEvents.ExecuteHierarchy(hits[0].gameObject, data, EventSystems.ExecuteEvents.pointerUpHandler);
        }

        /// <summary>The base jewel rows per stone and subject: companions on the green
        /// stone and never on the purple one, ballistae on the yellow one.</summary>
        private static System.Collections.IEnumerator JewelPool1104Step(Player p)
        {
            ErrStart();
            // The closing line reports acBad as this step's failure count, so it is reset first.
            acBad = 0;
            LootCatalog.Ensure();
            var bases = LootCatalog.Affixes
                .Where(a => a.Id.StartsWith("jewel.base.", StringComparison.Ordinal)).ToList();
            // Counts base rows whose CompanionItem equals the given stone string. The subject
            // filter only applies when the Subject value carries a Subject tag; otherwise every
            // row for that stone counts.
            int Pool(string which, Subject on) => bases.Count(a =>
                (a.CompanionItem == which) && (!on.Has(ItemTagKey.Subject) || a.FitsSubjects(on)));
            int companions = Pool("dex", Subject.Companion);
            // The purple stone must have no companion rows, so this count has to be exactly zero.
            int xyBall = Pool("str-int", Subject.Companion); // must be 0
            int ballista = Pool("str-dex", Subject.Ballista);
            Ac(companions > 0 && xyBall == 0,
                $"companion rows: green stone {companions} (>0), purple stone {xyBall} (0 expected)");
            Ac(ballista > 0,
                $"ballista rows on the yellow stone: {ballista} (>0)");
            // Rows with Generation off are counted on their own: they stay in the catalog but
            // never roll.
            Line($"  info base jewel rows: {bases.Count}, kept for old jewels (no generation, AffixDef.Fits skips them) {bases.Count(a => !a.Generation)}");
            yield return W(0.1f);
            Line("  jewelpool1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>All six jewels: their full drop and forge pools, then a legacy roll.</summary>
        private static System.Collections.IEnumerator JewelReworkStep(bool captureVows = false)
        {
            LootCatalog.Ensure();
            // All catalog problems go into one message, joined by semicolons.
            jaa(LootCatalog.Problems.Count == 0, string.Join("; ", LootCatalog.Problems));
            var jewels = new[] {
                ("PT_Jewel_BloodSeal", 30), ("PT_Jewel_RootSeed", 30), ("PT_Jewel_StormKnot", 27),
                ("PT_Jewel_SunSplinter", 30), ("PT_Jewel_TideShell", 29), ("PT_Jewel_DuskEye", 30) };
            // No affix in any jewel pool may touch one of these stats.
            var removed = new[] { Stat.Limit, Stat.GemLevel, Stat.ExtraProjectiles, Stat.ExtraArrows,
                Stat.ExtraBolts, Stat.AdditionalProjectileChance, Stat.ProjectileChain,
                Stat.ProjectileChainChance };
            // The fixed seed makes every run roll the same values; one generator is shared by all
            // jewels, so reordering them changes the rolls.
            var random = new System.Random(7);
            foreach (var (prefabName, poolSize) in jewels)
            {
                // Tags are read from a fresh copy of the jewel.
                var tags = ItemTags.Of(RcFresh(prefabName));
                // The pool holds generating rows with a positive weight whose tags fit the jewel;
                // its size must match the expected count in the table.
                var pool = LootCatalog.Affixes
                    .Where(a => a.Generation && a.Weight > 0 && a.FitsRandomTags(tags)).ToArray();
                jaa(pool.Length == poolSize, prefabName + " affix count " + pool.Length);
                jaa(pool.All(a => a.Mods.All(m => !removed.Contains(m.Stat))), prefabName + " restricted affix");
                // Four levels times 20 repeats gives 80 rare rolls per jewel, and 480 over the six
                // jewels.
                foreach (var level in new[] { 1, 97, 246, 320 })
                    for (int seed = 0; seed < 20; seed++)
                    {
                        // A fresh item is made for every roll, so affixes from an earlier roll are
                        // never carried over.
                        var probe = RcFresh(prefabName);
                        jaa(LootRoller.Generate(probe, level, ItemRarity.Rare, 0f, random, "selftest", out _), prefabName + " generated");
                        var env = GearEnvelope.Of(probe);
                        // A rare must have three or four affixes, with at most two prefixes and at
                        // most two suffixes.
                        jaa(env.Affixes.Count >= 3 && env.Affixes.Count <= 4
                            && env.Count(LootCatalog.Place.Prefix) <= 2
                            && env.Count(LootCatalog.Place.Suffix) <= 2, prefabName + " rare limit");
                        // Each rolled affix must come from this jewel's pool, and its tier must
                        // allow the item level used.
                        jaa(env.Affixes.All(a => pool.Contains(a.Definition) && a.Definition.Tier(a.Tier).Allows(level)),
                            prefabName + " rolled outside the allowed pool");
                    }
                // Forge is called with 2, 2 and an empty affix list, and the result must hold four
                // affixes; the forged value is added to the message.
                jaa(LootRoller.Forge(RcFresh(prefabName), 2, 2, new List<GearEnvelope.Affix>(), 0f, random,
                    out var forged)?.Affixes.Count == 4, prefabName + " forge " + forged);
            }

            // Legacy jewel: an older revision of a row keeps its exact roll through a refresh.
            var probe2 = RcFresh("PT_Jewel_BloodSeal");
            // Looking up the id alone gives the current revision; passing Rev - 1 gives the
            // revision just before it.
            var now = LootCatalog.Find("jewel.base.str.245bacd7cc");
            var old = LootCatalog.Find(now.Id, now.Rev - 1);
            // Builds an envelope with one affix, rolled from the older revision at tier T8, and
            // writes it onto the item.
            var env2 = new GearEnvelope { Guid = "legacy-jewel", ItemLevel = 246, Origin = "test",
                Affixes = { LootRoller.Rematerialize(old, old.Tier("T8"), ItemTags.Of(probe2), random) } };
            env2.Write(probe2);
            // The first mod value is saved before the refresh, so it can be compared exactly
            // afterwards.
            var v1 = env2.Affixes[0].Mods[0].Value;
            AffixRefresh.Refresh(probe2);
            var refreshed = GearEnvelope.Of(probe2).Affixes[0];
            // Passes only if the revision, the tier and the value all survive the refresh and the
            // affix is not marked stale.
            jaa(refreshed.Rev == old.Rev && refreshed.Tier == "T8" && refreshed.Mods[0].Value == v1
                && !LootRoller.Stale(refreshed), "Legacy jewel keeps its exact roll");
            // The mirror facet step always runs; the vow cards step runs only when captureVows is
            // set.
            yield return MirrorFacetStep(Player.m_localPlayer);
            if (captureVows) yield return MirrorVowCardsStep(Player.m_localPlayer);
            Line("jewelRework: OK, six pools, 480 drops, six forges and legacy rolls");
        }

        /// <summary>
        /// True only in the "newtry" phase, and only while LetDie is off.
        /// </summary>
        private static bool KeepingAlive => Phase == "newtry" && !LetDie;

        /// <summary>Full health and wounds closed for a living character,
        /// unless it is allowed to die.</summary>
        private static void Revive()
        {
            var p = Player.m_localPlayer;
            // Does nothing when there is no player, when the player is dead, or when dying is
            // allowed.
            if (p == null || p.IsDead() || LetDie) return;
            try
            {
                // First closes the wound and clears stagger damage, then restores full health; any
                // exception is reported through Say and not thrown again.
                Combat.CloseWound(p);
                p.m_staggerDamage = 0f;
                p.SetHealth(p.GetMaxHealth());
            }
            catch (Exception e) { Say("revive: " + e.Message); }
        }

        /// <summary>
        /// Always false while LetDie is set, even if the player is dead or missing.
        /// </summary>
        private static bool CharacterGone => !LetDie && (Player.m_localPlayer == null
            || Player.m_localPlayer.IsDead());

        /// <summary>Every keystone drawing, each loaded through its own icon name. A keystone
        /// without drawing yet has <c>Icon</c> unset; then it counts as pending instead of
        /// as a failed resource.</summary>
        private static System.Collections.IEnumerator KeyArt1024Step(Player p)
        {
            int bad = 0, active = 0, pending = 0;
            // Only keystones that carry at least one mod count as active.
            foreach (var n in Tree.Nodes.Values.Where(n =>
                n.Size == NodeSize.Keystone && n.Mods != null && n.Mods.Count > 0))
            {
                active++;
                // A missing icon name counts as pending, and continue skips both the resource
                // check and the frame yield.
                if (string.IsNullOrEmpty(n.Icon))
                {
                    pending++;
                    Line("  ART NEEDED " + n.Id + " " + n.Name);
                    continue;
                }
                var sp = IconRegistry.Maybe(n.Icon);
                // An icon counts as loaded only when there is a sprite with a texture and a rect
                // of nonzero width.
                var ok = sp != null && sp.texture != null && sp.rect.width > 0;
                if (!ok) bad++;
                Line("  " + n.Id + " " + n.Icon + ": " + (ok ? "loaded" : "! FAIL missing resource"));
                // Waits one frame for each keystone that was checked.
                yield return null;
            }
            Line("  active keystones " + active + ", without icon " + pending + ", failed registered resources " + bad);
            // Pending keystones do not change the verdict; only failed resources do.
            Line("  keyart1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        }

        /// <summary>The ballista kit: every piece in the bag, the tree taken, the enemies
        /// named in the report. The tree, the bonus points and the bag are put back afterwards.</summary>
        private static System.Collections.IEnumerator Kits1104Step(Player p)
        {
            ErrStart();
            // The closing line reports exBad as this step's failure count, so it is reset first.
            exBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            var names = DevKits.KitKeys.ToList();
            // Both the "ballista" and the "halls-entrance" kits must be registered.
            Ex(names.Contains("ballista") && names.Contains("halls-entrance"), "registered kits: [" + string.Join(AgComma, names) + "] (ballista and halls-entrance expected)");

            var bag = p.GetInventory();
            // Empties the bag, so every item counted afterwards comes from the kit.
            bag.RemoveAll();
            yield return W(0.2f);
            var prog = Progress.Current;
            // A copy of the allocated node ids and the bonus points taken before the kit, used
            // later for the diff and the restore.
            var held = new HashSet<string>(prog.Allocated);
            int bonusBefore = prog.BonusPoints;
            // A null log is replaced with "null", so the Split below still works.
            var log = DevKits.RunKit(p, "ballista", new string[0]) ?? "null";
            // Greydwarfs are counted right after the kit runs, and only those between 18 and 22 m
            // from the player.
            var near = Character.GetAllCharacters().Where(c =>
                c != null && !c.IsDead() && c.m_name == "$enemy_greydwarf"
                && Mathf.Abs(Vector3.Distance(c.transform.position, p.transform.position) - 20f) < 2f).ToList();
            foreach (var l in log.Split('\n')) Line("    " + l);
            yield return W(1f);
            var hammer = bag.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_SiegeHammer");
            var hEnv = hammer != null ? GearEnvelope.Of(hammer) : null;
            // Rows are sorted so the comparison ignores their order; a missing hammer gives an
            // empty list.
            var hRows = hEnv != null
                ? hEnv.Affixes.Select(a => a.Def).OrderBy(x => x).ToArray() : new string[0];
            Ex(hammer != null && Rarity.Of(hammer) == ItemRarity.Rare
               && hRows.SequenceEqual(BallistaKit.HammerRows.OrderBy(x => x)),
               "siege hammer: " + (hammer != null ? Rarity.Of(hammer).ToString() : AgNone) + ", rows ["
               + string.Join(AgComma, hRows) + "]");
            if (hEnv != null)
                foreach (var a in hEnv.Affixes)
                    for (int m = 0; m < a.Mods.Count; m++)
                        Line("      " + a.Def + "@" + a.Tier + ": " + StatText.DescribeMod(a.ModAt(m)));
            Ex(bag.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CrossbowArbalest"), "arbalest in the bag");
            // Adds up the stacks in every slot, so bolts spread over several slots still total
            // 100.
            int iron = bag.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "BoltIron").Sum(i => i.m_stack);
            Ex(iron == 100, $"iron bolts: {iron} (100 expected)");
            var gained = prog.Allocated.Where(id => !held.Contains(id)).ToList();
            // Expected nodes are non-empty nodes not held before that sit in a ballista cluster
            // category or have a mod aimed at Ballista or Construct.
            int expectedNodes = Tree.Nodes.Values.Count(n => !n.Empty && !held.Contains(n.Id)
                && (BallistaKit.Clusters.Contains(n.Category) || (n.Mods != null && n.Mods.Any(m => m.Overs != null && m.Overs.Any(o => o == Subject.Ballista || o == Subject.Construct)))));
            // Each node taken must add one bonus point: for example, 12 nodes gained need a bonus
            // rise of exactly 12.
            Ex(gained.Count == expectedNodes && prog.BonusPoints - bonusBefore == gained.Count,
               $"tree nodes taken: {gained.Count} (expected {expectedNodes}), bonus points +{prog.BonusPoints - bonusBefore}");
            Ex(near.Count == 3, $"greydwarfs about 20 m away: {near.Count} (3 expected)");
            // Removes the counted greydwarfs, so later steps start without them.
            foreach (var c in near) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            // The tree goes back to the saved ids and bonus points, and then AfterChange is
            // called.
            prog.Allocated.Clear();
            prog.Allocated.UnionWith(held);
            prog.BonusPoints = bonusBefore;
            prog.AfterChange();
            // Empties the bag again, so no kit items reach later steps.
            bag.RemoveAll();
            Clear(p);
            Rows();
            Line("  kits1104: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
