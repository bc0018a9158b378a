/*
 * Runs as a coroutine against a player and checks the looking-glass influence in four stages: the
 * influence lookup and which item ids carry it, the influence lists on given items, the glass
 * atlas with its frame geometry and clock, and finally the inventory cells with the GUI open.
 * Every check feeds the shared `bad` counter by reference, and the closing lines report it. The
 * player is cleared at both ends, and the reduced-motion setting is saved and restored, so the
 * step leaves the game as it found it. The cell stage needs the inventory grid and the given
 * items; without them it is skipped and counted as one problem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    // ----------------------------------------------------------------- 1205

    // GlassSlot1205: an item carrying the looking-glass influence shows an
    // animated glass atlas in its inventory cell. The influence is reported
    // by name; the show-off obeys `Reduced motion` (on - still). Items that
    // cannot be given skip the cell part, the catalog part runs everywhere.
    private static IEnumerator GlassSlot1205Step(Player p)
    {
        // ErrStart opens a span that ErrStop closes at the very end, and ErrStop's result is
        // printed as the errors line, so every wait in between falls inside it.
        ErrStart();
        // Counts failed checks; it is passed by ref to every Check, and the summary says OK only
        // while it stays zero.
        int bad = 0;
        Clear(p);

        yield return W(ArenaBumpsMax);

        // I. The influence and the mapping.
        var f = Influences.Find("looking-glass");
        // The lookup may return null, so later messages use `f?.` and the shown-name check tests
        // `f` again.
        bool foundOk = f != null && f.Style == "glass" && f.Background == null;
        Check(foundOk, $"influence looking-glass: {f?.Style}, background {f?.Background ?? AgNone} (expected glass, none)", ref bad);

        foreach (string i in new[] { "PT_Unique_MirrorTrinket", "PT_Jewel_ReflectionLight", "PT_Jewel_ReflectionShadow" })
        {
            Check(LootCatalog.LookingGlassItem(i) && Influences.Fixed(i, "looking-glass"),
                $"{i}: of the glass {LootCatalog.LookingGlassItem(i)}, fixed {Influences.Fixed(i, "looking-glass")} (expected True, True)", ref bad);
        }
        // The tear and the visage are listed alongside ordinary items; the catalog and the fixed
        // mapping must both say no for each of them.
        foreach (string i in new[] { "PT_TearOfTheNameless", "PT_ReflectionVisage", "PT_Unique_Sword", "ArmorIronChest" })
        {
            Check(!LootCatalog.LookingGlassItem(i) && !Influences.Fixed(i, "looking-glass"),
                $"{i}: of the glass {LootCatalog.LookingGlassItem(i)}, fixed {Influences.Fixed(i, "looking-glass")} (expected False, False)", ref bad);
        }

        // II. Items: the trinket and a jewel carry the influence, the tear,
        // an ordinary unique and an iron chest do not.
        ItemDrop.ItemData? trinket = Give(p, "PT_Unique_MirrorTrinket");
        ItemDrop.ItemData? jewel = Give(p, "PT_Jewel_ReflectionLight");
        ItemDrop.ItemData? tear = Give(p, "PT_TearOfTheNameless");
        ItemDrop.ItemData? sword = Give(p, "PT_Unique_Sword");
        ItemDrop.ItemData? chest = Give(p, "ArmorIronChest");
        // A failed Give counts as one problem here, and the per-item blocks below then skip that
        // item rather than failing a second time.
        Check(trinket != null && jewel != null && tear != null && sword != null && chest != null,
            $"items given: trinket {trinket != null}, jewel {jewel != null}, tear {tear != null}, sword {sword != null}, chest {chest != null}", ref bad);

        if (trinket is not null)
        {
            Check(Influences.Of(trinket).Count == 1 && Influences.Of(trinket)[0].Id == "looking-glass",
                $"Measure of the Nameless: influences {InfluenceIds(trinket)} (expected [looking-glass])", ref bad);
        }
        if (jewel is { } j1)
        {
            Check(Influences.Of(j1).Count == 1 && Influences.Of(j1)[0].Id == "looking-glass",
                $"Name in Silence: influences {InfluenceIds(j1)} (expected [looking-glass])", ref bad);
            // Adding the influence must not change the jewel's rarity or its jewel status.
            Check(Rarity.Of(j1) == ItemRarity.Unique && Jewels.Is(j1),
                $"Name in Silence stays a unique jewel: rarity {Rarity.Of(j1)}, jewel {Jewels.Is(j1)}", ref bad);
            // A different influence must be refused and the count must stay at one.
            bool twice = Influences.Add(j1, "mistlands");
            Check(!twice && Influences.Of(j1).Count == 1,
                $"a second influence on the jewel refused: added {twice}, influences {InfluenceIds(j1)} (expected False, 1)", ref bad);
            // Re-adding the jewel's own influence is expected to report true without adding a
            // duplicate entry.
            bool again = Influences.Add(j1, "looking-glass");
            Check(again && Influences.Of(j1).Count == 1,
                $"its own influence again: added {again}, influences {InfluenceIds(j1)} (expected True, still 1)", ref bad);
            // The shown name must be non-empty and must not begin with "@".
            Check(f != null && !string.IsNullOrEmpty(f.Shown) && !f.Shown.StartsWith("@"), $"shown as «{f?.Shown}»", ref bad);
        }
        if (tear is not null)
        {
            Check(Influences.Of(tear).Count == 0, $"Tear of the Nameless: influences {InfluenceIds(tear)} (expected none)", ref bad);
        }
        if (sword is not null)
        {
            Check(Influences.Of(sword).Count == 0, $"an ordinary unique: influences {InfluenceIds(sword)} (expected none)", ref bad);
        }
        if (chest is not null)
        {
            Check(Influences.Of(chest).Count == 0, $"iron chest: influences {InfluenceIds(chest)} (expected none)", ref bad);
        }

        // III. The atlas and the frames: 16 columns by 10 rows at 2048x1280,
        // mipmapless, clamped, frame 0 top left, frame 159 lower right.
        Texture2D? atlas = InfluenceSlotFx.GlassAtlas();
        // 2048 by 1280 split into 16 by 10 gives 128 by 128 pixel frames, and a mipmap count of 1
        // means the texture has no mipmaps.
        bool atlasOk = atlas != null && atlas.width == 2048 && atlas.height == 1280 && atlas.mipmapCount == 1 && atlas.wrapMode == TextureWrapMode.Clamp;
        Check(atlasOk, $"atlas: {(atlas != null ? atlas.width + "x" + atlas.height : "missing")}, mipmaps {atlas?.mipmapCount}, wrap {atlas?.wrapMode} (expected 2048x1280, 1, Clamp)", ref bad);
        // The cast to object makes this a reference comparison, so it passes only if the second
        // call returns the very same texture instance.
        Check((object)atlas == InfluenceSlotFx.GlassAtlas(), "the atlas is loaded once (the same texture on a second ask)", ref bad);
        // Frames run left to right and then downwards, so frame = row * 16 + col; for example 16
        // gives column 0, row 1, and 159 gives column 15, row 9.
        foreach ((int frame, int col, int row) in new[] { (0, 0, 0), (15, 15, 0), (16, 0, 1), (159, 15, 9) })
        {
            Rect uv = InfluenceSlotFx.GlassUv(frame);
            Check(UvIs(uv, Tile(col, row)), $"frame {frame}: uv {uv} (expected column {col}, row {row} from the top: {Tile(col, row)})", ref bad);
        }
        // 160 frames over 8 seconds is 0.05 s per frame: 0.05 s gives frame 1, 7.999 s gives 159,
        // and 8.01 s wraps to 0.01 s, which is frame 0.
        Check(
            InfluenceSlotFx.GlassFrame(0f) == 0 && InfluenceSlotFx.GlassFrame(7.999f) == 159 && InfluenceSlotFx.GlassFrame(8.01f) == 0 && InfluenceSlotFx.GlassFrame(0.05f) == 1,
            $"frame by the clock: 0 s -> {InfluenceSlotFx.GlassFrame(0f)}, 7.999 s -> {InfluenceSlotFx.GlassFrame(7.999f)}, 8.01 s -> {InfluenceSlotFx.GlassFrame(8.01f)}, 0.05 s -> {InfluenceSlotFx.GlassFrame(0.05f)} (expected 0, 159, 0, 1)", ref bad);

        // IV. Into the inventory: the trinket's cell shows a frame of the
        // atlas under the icon, the iron chest's cell shows nothing.
        InventoryGui gui = InventoryGui.instance;
        // If the GUI or its grid is absent, the whole cell stage falls to the else branch.
        InventoryGrid? grid = gui != null ? gui.m_playerGrid : null;
        if (grid != null && trinket != null && chest != null)
        {
            gui.Show(null);
            // Gives the opened inventory time to lay out its cells before they are looked up.
            yield return W(0.6f);
            var inv = p.GetInventory();
            int width = inv.GetWidth();
            var slot = GridCellOf(grid, width, trinket, ref bad);
            // Despite its name, this holds the iron chest's cell, which is the negative case.
            var jewelSlot = GridCellOf(grid, width, chest, ref bad);
            string? style = InfluenceSlotFx.Showing(slot);
            Rect? slotRect = InfluenceSlotFx.GlassRect(slot);
            // The animation phase is unknown at this moment, so any one of the 160 frame rects is
            // accepted.
            bool atlasRect = slotRect.HasValue && Enumerable.Range(0, 160).Any(f2 => UvIs(InfluenceSlotFx.GlassUv(f2), slotRect.Value));
            Check(style == "looking-glass" & atlasRect,
                $"the trinket's cell: style {style ?? AgNone}, rect {(slotRect.HasValue ? slotRect.Value.ToString() : AgNone)} is a frame of the atlas {atlasRect} (expected looking-glass, True)", ref bad);
            // Searches inactive children too, matching by the object names "Glass" and "Back".
            var fx = slot != null ? ((Component)slot).GetComponentsInChildren<RawImage>(true).FirstOrDefault(r => r.name is "Glass") : null;
            var back = slot != null ? ((Component)slot).GetComponentsInChildren<Image>(true).FirstOrDefault(r => r.name is "Back") : null;
            // Expected layers: the glass is enabled, is not a raycast target so clicks still reach
            // the cell, and has a white tint so the atlas colours pass unchanged. The Back image
            // must be off.
            bool layer = fx != null && fx.enabled && !fx.raycastTarget && fx.color == Color.white && back != null && !back.enabled;
            Check(layer, $"layers: Glass on {fx?.enabled}, raycast {fx?.raycastTarget}, colour {fx?.color}; Back off {back != null && !back.enabled} (expected True, False, white, True)", ref bad);
            if (fx != null)
            {
                var icon = slot.m_icon != null ? ((Component)slot.m_icon).transform : null;
                var glassT = ((Component)fx).transform.parent;
                // The glass transform is the RawImage's parent. When it shares a parent with the
                // icon, a lower sibling index means it is drawn first, so it sits under the icon.
                // Otherwise it passes if it lies anywhere beneath the icon's parent.
                bool under = icon != null && glassT.parent == icon.parent ? glassT.GetSiblingIndex() < icon.GetSiblingIndex() : icon != null && glassT.IsChildOf(icon.parent);
                Check(under, $"the atlas lies under the icon: fx at {glassT.GetSiblingIndex()} in {glassT.parent?.name}, icon at {icon?.GetSiblingIndex()} in {icon?.parent?.name}", ref bad);
            }
            string? chestStyle = InfluenceSlotFx.Showing(jewelSlot);
            Check(chestStyle == null, $"the iron chest's cell: style {chestStyle ?? AgNone} (expected none)", ref bad);
            // Under reduced motion the clock stands still; back after.
            bool was = Plugin.ReducedMotion.Value;
            Plugin.ReducedMotion.Value = true;
            // Two frames pass so the effect can pick up the changed setting before the rect is
            // read.
            yield return null;
            yield return null;
            Rect? still = InfluenceSlotFx.GlassRect(slot);
            // With motion reduced, the cell must hold frame 0.
            Check(still.HasValue && UvIs(still.Value, InfluenceSlotFx.GlassUv(0)), $"reduced motion: rect {(still.HasValue ? still.Value.ToString() : AgNone)} (expected frame 0 {InfluenceSlotFx.GlassUv(0)})", ref bad);
            Plugin.ReducedMotion.Value = was;
            yield return null;
            yield return null;
            // The glass item leaves; the cell must go quiet with it.
            inv.RemoveItem(trinket);
            yield return null;
            yield return null;
            Check(InfluenceSlotFx.Showing(slot) == null, $"the emptied cell: style {InfluenceSlotFx.Showing(slot) ?? AgNone} (expected none)", ref bad);
            gui.Hide();
            yield return W(ArenaBumpsMax);
        }
        else
        {
            // Always adds exactly one problem, so the skipped cell stage is still reported.
            Check(false, $"inventory grid {grid != null}, trinket {trinket != null}, chest {chest != null} - the cell part skipped", ref bad);
        }

        Clear(p);
        // For example, three failed checks print "3 problem(s)".
        Line("  glassslot1205: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line($"  errors: {ErrStop()}");
    }

    // The item's influence ids as "[a,b]".
    private static string InfluenceIds(ItemDrop.ItemData it) => "[" + string.Join(",", Influences.Of(it).Select(d => d.Id)) + "]";

    // Two uv rects match when every edge agrees to within 0.00001.
    private static bool UvIs(Rect a, Rect b) =>
        Mathf.Abs(a.x - b.x) < 0.00001f && Mathf.Abs(a.y - b.y) < 0.00001f
        && Mathf.Abs(a.width - b.width) < 0.00001f && Mathf.Abs(a.height - b.height) < 0.00001f;

    // The uv rect of the glass atlas cell at that column and row counted from the top: 128 px
    // cells, each drawn 123 px wide inside a 2.5 px inset, on a 2048 x 1280 texture whose uv y
    // runs up from the bottom.
    private static Rect Tile(int col, int row) =>
        new Rect((col * 128f + 2.5f) / 2048f, ((9 - row) * 128f + 2.5f) / 1280f, 123f / 2048f, 123f / 1280f);

    // The grid element showing the item, found by its slot (row-major, width wide); null, counted
    // as a problem, when the grid has no such element.
    private static InventoryElement GridCellOf(InventoryGrid grid, int width, ItemDrop.ItemData item, ref int bad)
    {
        int index = item.m_gridPos.y * width + item.m_gridPos.x;
        InventoryElement element = index >= 0 && index < grid.m_elements.Count ? grid.m_elements[index] : null;
        if (element == null)
        {
            bad++;
            Line("  ! no cell for " + item.m_shared.m_name + "  ! FAIL");
        }
        return element;
    }
}
