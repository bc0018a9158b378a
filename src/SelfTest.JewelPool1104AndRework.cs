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
    }
}
