/*
 * Runs in-game test coroutines for treasure maps and a hook pull. Each map step clears the player,
 * moves to the arena and makes map records through TreasureMaps.ServerMakeAt with seeded randoms.
 * It puts their items in the bag, then drives the world map, the paper pins and the shared world
 * keys, checking the state after each action. Finish is the shared teardown: it removes each
 * record's cache object and record key and empties the bag of maps, while the steps remove view
 * keys and the character's open list themselves. CrossCheck measures a record's drawn cross and
 * its paper transform, and T1029Flat gives the level distance the pull test compares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator TmapUse1210Step(Player p)
        {
            ErrStart();
            // acBad is zeroed here because the closing report reads it as this step's problem
            // count.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // Map items left from earlier runs are removed and the open-paper list is dropped, so
            // the strip and the reopen checks start empty. ToArray takes a copy, so removing items
            // does not disturb the loop.
            foreach (var it in p.GetInventory().GetAllItems().ToArray())
                if (TreasureMaps.IsMap(it)) p.GetInventory().RemoveItem(it);
            p.m_customData.Remove("pt.tmap.open");

            var map = Minimap.instance;
            Ac(map != null, "the world map is here");
            // No records exist yet, so leaving here needs no teardown.
            if (map == null) yield break;
            map.SetMapMode(Minimap.MapMode.Small);
            yield return W(0.3f);

            // The id prefix is the tick count as unsigned hex, so repeated runs make fresh ids.
            // unchecked keeps a negative tick count from throwing on the cast; a tick count of 255
            // gives the prefix tu plus ff.
            var tag = "tu" + unchecked((uint)Environment.TickCount).ToString("x");
            var pos = p.transform.position;
            var forward = Fw(p);
            // The treasures lie 40 m ahead and 50 m behind. The fixed seeds 31 and 32 make the
            // randoms passed in repeat between runs.
            var recA = TreasureMaps.ServerMakeAt(tag + "a", pos + forward * 40f, new System.Random(31), null);
            var recB = TreasureMaps.ServerMakeAt(tag + "b", pos - forward * 50f, new System.Random(32), null);
            // made holds every id this step creates and is handed to Finish at the end.
            var made = new List<string> { recA.Id, recB.Id };
            var itemA = TreasureMaps.ItemFor(recA);
            var itemB = TreasureMaps.ItemFor(recB);
            p.GetInventory().AddItem(itemA);
            p.GetInventory().AddItem(itemB);
            yield return W(0.4f);
            // The bag is opened first so the first use comes from it, and the check after the use
            // expects it to have closed.
            InventoryGui.instance.Show(null, 1);
            yield return W(0.8f);
            Ac(InventoryGui.IsVisible(), "the bag is open");

            // Read in the bag: the world map opens on it, paper and all.
            p.UseItem(p.GetInventory(), itemA, true);
            yield return W(0.8f);
            // WindowOf gives the paper window for a record id, or null when none is laid. A's
            // window is kept so the stacking check can compare sibling indices.
            var wa = TreasureMapPins.WindowOf(recA.Id);
            Ac(map.m_mode == Minimap.MapMode.Large, $"the use opened the big world map (mode {map.m_mode})");
            Ac(!InventoryGui.IsVisible(), "the bag closed");
            Ac(TreasureMapPins.IsOpen(recA.Id) && wa != null && wa.Paper != null, "map A's paper lies over the world map");
            Ac(!TreasureMapWindow.IsOpen, "no reading window over the screen");
            // ByUse holds the id of the paper laid by a use, as against papers laid by hand. The
            // close-press checks below depend on it.
            Ac(TreasureMapPins.ByUse == recA.Id, "the paper is the one the use laid");

            // A second map laid from the strip lies over the first: the paper pins raise to the top.
            TreasureMapPins.Toggle(recB.Id);
            yield return W(0.6f);
            var wb = TreasureMapPins.WindowOf(recB.Id);
            // Under a Unity canvas a later sibling draws over earlier ones, so B's higher index
            // means B covers A.
            Ac(wb != null && wa != null && wb.transform.GetSiblingIndex() > wa.transform.GetSiblingIndex(),
                "map B laid by the strip lies over A");

            // Closing the world map forgets which paper the use laid.
            map.SetMapMode(Minimap.MapMode.Small);
            yield return W(0.5f);
            // ByUse must be cleared when the map closes, or the next press would still treat A as
            // the use's paper.
            Ac(TreasureMapPins.ByUse == null, "the world map closed: nothing is held as laid by the use");

            // Read it again off the hotbar: the world map returns, both papers, the new one on top.
            p.UseItem(p.GetInventory(), itemA, false);
            yield return W(0.8f);
            // Both windows are looked up afresh after the reopen. A, the one just used, must now
            // sit above B, the reverse of the order before.
            wa = TreasureMapPins.WindowOf(recA.Id);
            wb = TreasureMapPins.WindowOf(recB.Id);
            Ac(map.m_mode == Minimap.MapMode.Large && wa != null && wb != null
                && wa.transform.GetSiblingIndex() > wb.transform.GetSiblingIndex(),
                $"used again from the hotbar: the world map opens, A on top of B (A {wa?.transform.GetSiblingIndex()}, B {wb?.transform.GetSiblingIndex()})");

            // The first M keeps the world map and takes this use's paper off.
            TreasureMapPins.PutAway(map);
            yield return W(0.5f);
            // PutAway stands for the first press. It must remove only the paper laid by the use,
            // leaving the large map and the hand-laid B. ByUse being null afterwards means a
            // second press falls to the world map itself.
            Ac(map.m_mode == Minimap.MapMode.Large, $"the first press: the world map stays open (mode {map.m_mode})");
            Ac(!TreasureMapPins.IsOpen(recA.Id) && TreasureMapPins.WindowOf(recA.Id) == null,
                "the first press took map A's paper off");
            Ac(TreasureMapPins.IsOpen(recB.Id) && TreasureMapPins.ByUse == null,
                "map B, laid by hand, stays; the next press is the world map's own");

            // The close mark of a paper behaves the same: the paper goes, the world map stays.
            p.UseItem(p.GetInventory(), itemA, false);
            yield return W(0.6f);
            // A is first reopened by the use, so it is the use's paper when Toggle closes it.
            TreasureMapPins.Toggle(recA.Id);
            yield return W(0.5f);
            Ac(map.m_mode == Minimap.MapMode.Large && !TreasureMapPins.IsOpen(recA.Id) && TreasureMapPins.ByUse == null,
                "the paper's close mark: the paper goes, the world map stays");

            // The map returns to small so the no-map case starts from a closed world map.
            map.SetMapMode(Minimap.MapMode.Small);
            yield return W(0.4f);

            // No world map to lay a paper on: the window of the reading takes it.
            var noMap = Game.m_noMap;
            // The no-map flag is saved and set so the use cannot open the large map, and it is put
            // back right after the check.
            Game.m_noMap = true;
            map.SetMapMode(Minimap.MapMode.None);
            yield return W(0.3f);
            p.UseItem(p.GetInventory(), itemA, false);
            yield return W(0.6f);
            Ac(map.m_mode != Minimap.MapMode.Large && TreasureMapWindow.IsOpen
                && TreasureMapWindow.Shown == TreasureMaps.Reading.Ready,
                $"no world map (nomap): the reading window shows the paper instead (mode {map.m_mode})");
            // The reading window is hidden before the flag is restored, so it does not stay over
            // the next part.
            TreasureMapWindow.Hide();
            Game.m_noMap = noMap;
            map.SetMapMode(Minimap.MapMode.Small);
            yield return W(0.4f);

            // Leave nothing behind: both papers closed and forgotten, the bag emptied.
            foreach (var id in made)
                WorldKeys.Remove("pov_tmapview_" + id);
            // Each record's view key was removed just above and the open list here. Finish then
            // removes the caches, the record keys and the bag's maps.
            p.m_customData.Remove("pt.tmap.open");
            Finish(p, made);
            yield return W(0.5f);

            // The report reads OK only when acBad stayed zero through every check of the step.
            Line("  tmapuse1210: " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // A friend's paper, his move of it, his map in the strip, the level's open list of them: what a strip was only ever told.
        static IEnumerator TreasureMap1205Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // Same clean start as the use step, so the strip lists only this step's maps.
            foreach (var it in p.GetInventory().GetAllItems().ToArray())
                if (TreasureMaps.IsMap(it)) p.GetInventory().RemoveItem(it);
            p.m_customData.Remove("pt.tmap.open");

            var tag = "pv" + unchecked((uint)Environment.TickCount).ToString("x");
            var pos = p.transform.position;
            var forward = Fw(p);
            // A lies 40 m ahead, B 40 m behind and C 50 m to the side. Only A and B go into the
            // bag, so C can reach the strip only through the peer's held list.
            var recA = TreasureMaps.ServerMakeAt(tag + "a", pos + forward * 40f, new System.Random(11), null);
            var recB = TreasureMaps.ServerMakeAt(tag + "b", pos - forward * 40f, new System.Random(12), null);
            var recC = TreasureMaps.ServerMakeAt(tag + "c", pos + Vector3.Cross(forward, Vector3.up) * 50f, new System.Random(13), null);
            var made = new List<string> { recA.Id, recB.Id, recC.Id };

            var itemA = TreasureMaps.ItemFor(recA);
            var itemB = TreasureMaps.ItemFor(recB);
            p.GetInventory().AddItem(itemA);
            p.GetInventory().AddItem(itemB);

            var map = Minimap.instance;
            Ac(map != null, "the world map is here");
            // From here on the records exist, so every early exit goes through Finish.
            if (map == null) { Finish(p, made); yield break; }
            map.SetMapMode(Minimap.MapMode.Large);
            yield return W(1.2f);

            // The strip: the bag's own maps, both of them mine.
            var ids = TreasureMapPins.Entries.Select(e => e.Id).ToList();
            // SlotCount 2 with both ids present means the strip lists exactly the bag's maps.
            Ac(TreasureMapPins.Strip != null && TreasureMapPins.Strip.gameObject.activeInHierarchy
                && TreasureMapPins.SlotCount == 2 && ids.Contains(recA.Id) && ids.Contains(recB.Id),
                $"the strip shows the bag's two maps ({TreasureMapPins.SlotCount} slots: {string.Join(", ", ids)})");
            Ac(TreasureMapPins.Entries.All(e => e.Mine && e.Holders.Count == 1),
                "both are the player's own: «" + string.Join(" / ", TreasureMapPins.Entries.Select(e => string.Join(",", e.Holders))) + "»");

            // A paper over the world map, its own move of itself, and what comes back with the next reading.
            TreasureMapPins.Toggle(recA.Id);
            yield return W(0.6f);
            var wa = TreasureMapPins.WindowOf(recA.Id);
            Ac(wa != null && wa.gameObject.activeInHierarchy && wa.Paper != null,
                $"the paper of map A lies over the world map ({(wa != null ? wa.Rt.sizeDelta.x.ToString("0") : "-")} px)");
            if (wa == null) { map.SetMapMode(Minimap.MapMode.Small); Finish(p, made); yield break; }
            var bounds = TreasureMapPins.Root.rect;
            // The target is 30% across and 60% up the pin root's rect, which the view check
            // expects back as X 0.3 and Y 0.6.
            wa.MoveTo(new Vector2(bounds.xMin + bounds.width * 0.3f, bounds.yMin + bounds.height * 0.6f), true);
            // Three wheel steps, each divided by 3.8 on macOS. The check asks only that Size end
            // above 0.546, which is 0.7 times 0.78.
            for (var i = 0; i < 3; i++) wa.Wheel(1f / (Application.platform == RuntimePlatform.OSXPlayer ? 3.8f : 1f));
            wa.SetAlpha(0.55f);
            yield return W(0.8f);
            var my = wa.View;
            var myPos = wa.Rt.localPosition;
            var mySize = wa.Rt.sizeDelta;
            Ac(Mathf.Abs(my.X - 0.3f) < 0.01f && Mathf.Abs(my.Y - 0.6f) < 0.01f && my.Size > 0.7f * 0.78f
                && Mathf.Abs(wa.ShownAlpha - 0.55f) < 0.01f,
                $"moved, scaled by the wheel, faded by the slider: x {my.X:0.00} y {my.Y:0.00} size {my.Size:0.00} opacity {wa.ShownAlpha:0.00}");
            // The view is the map's own world key, and it is what named its place over the minimap.
            Ac(TreasureMapShare.ViewOf(recA.Id, out var stored) && Mathf.Abs(stored.X - my.X) < 0.001f
                && Mathf.Abs(stored.Size - my.Size) < 0.001f && Mathf.Abs(stored.Alpha - my.Alpha) < 0.001f,
                "the view is the map's shared world key: " + (TreasureMapShare.ViewOf(recA.Id, out var v) ? v.Write() : "none"));
            yield return Shot("tmap1205-pinned", 0.2f);
            // And its own wheel does not zoom the world map: the map's zoom chain is patched where it re-reads it.
            var over = RectTransformUtility.WorldToScreenPoint(TreasureMapPins.Cam(wa.Rt), wa.Rt.position);
            var away = new Vector2(4, 4);
            var worldWas = map.LargeZoom;
            Ac(TreasureMapPins.NoZoomOverPaper.Patched
                && TreasureMapPins.WheelFor(1f, over) == 0f
                && TreasureMapPins.WheelFor(1f, away) == 1f
                && map.LargeZoom == worldWas,
                $"the world map's wheel is swallowed over the paper ({TreasureMapPins.WheelFor(1f, over)}) and passes elsewhere ({TreasureMapPins.WheelFor(1f, away)}); the map's zoom reads it through us: {TreasureMapPins.NoZoomOverPaper.Patched}");

            // Away and back: the paper reopens exactly where it was left, its own size and fade, and the open list is the character's.
            map.SetMapMode(Minimap.MapMode.Small);
            yield return W(0.5f);
            Ac(!wa.gameObject.activeInHierarchy, "the paper hides with the world map");
            map.SetMapMode(Minimap.MapMode.Large);
            yield return W(0.7f);
            var wb = TreasureMapPins.WindowOf(recA.Id);
            // The reopened window must be within 1 px of its old position and size, since the
            // squared distance is under 1, and must keep opacity 0.55.
            Ac(wb != null && wb.gameObject.activeInHierarchy
                && (wb.Rt.localPosition - myPos).sqrMagnitude < 1f && (wb.Rt.sizeDelta - mySize).sqrMagnitude < 1f
                && Mathf.Abs(wb.ShownAlpha - 0.55f) < 0.01f,
                $"opened again: the paper is where it was, as big and as faded");
            // The character's open list must hold A, opened by hand here, and not B, which was
            // never opened.
            Ac(p.m_customData.TryGetValue("pt.tmap.open", out var list)
                && list.Contains(recA.Id) && !list.Contains(recB.Id),
                "the open papers are kept with the character: «" + list + "»");

            // A crew: the strip lists a friend's maps, frees a slot of his, and his view of one is what is shown here.
            TreasureMapShare.TestPeers.Add(2119635461L);
            // The test peer is reported holding C and A. C then enters the strip as not the
            // player's own and A gains a second holder, so the slot count goes from 2 to 3.
            TreasureMapShare.ServerHeld(2119635461L, new List<TreasureMapShare.Held>{ HeldAs(recC), HeldAs(recA) });
            yield return W(0.8f);
            var friend = TreasureMapPins.Entries.FirstOrDefault(e => e.Id == recC.Id);
            var shared = TreasureMapPins.Entries.FirstOrDefault(e => e.Id == recA.Id);
            Ac(friend != null && !friend.Mine && friend.Holders.SequenceEqual(new[] { "Bjorn" }) && TreasureMapPins.SlotCount == 3,
                $"the friend's map C is in the strip, held by «{(friend != null ? string.Join(", ", friend.Holders) : "-")}» ({TreasureMapPins.SlotCount} slots)");
            Ac(shared != null && shared.Holders.Count == 2 && shared.Holders.Contains("Bjorn"),
                "map A held by both: «" + (shared != null ? string.Join(", ", shared.Holders) : "-") + "»");
            TreasureMapPins.Toggle(recC.Id);
            yield return W(0.6f);
            var wc = TreasureMapPins.WindowOf(recC.Id);
            Ac(wc != null && wc.Paper != null, "the friend's map opens over the world map here");
            // A view with new X, Y, Size and opacity is written straight into C's view world key.
            // The open window must then take those values.
            var theirs = TreasureMapShare.View.Default(0);
            theirs.X = 0.72f; theirs.Y = 0.35f; theirs.Size = 0.3f; theirs.Alpha = 0.8f;
            WorldKeys.Set("pov_tmapview_" + recC.Id + " " + theirs.Write());
            yield return W(0.6f);
            Ac(wc != null && Mathf.Abs(wc.View.X - 0.72f) < 0.01f && Mathf.Abs(wc.View.Size - 0.3f) < 0.01f
                && Mathf.Abs(wc.ShownAlpha - 0.8f) < 0.01f,
                $"the friend's move shows here: x {(wc != null ? wc.View.X : -1f):0.00}, size {(wc != null ? wc.View.Size : -1f):0.00}, opacity {(wc != null ? wc.ShownAlpha : -1f):0.00}");
            yield return Shot("tmap1205-shared", 0.2f);

            // The friend leaves the region: his map leaves the strip, and its paper closes.
            TreasureMapShare.TestPeers.Remove(2119635461L);
            yield return W(2.8f);
            // With the peer gone, C must leave the strip and its window must close, and A is back
            // to one holder.
            Ac(!TreasureMapPins.Entries.Any(e => e.Id == recC.Id) && TreasureMapPins.WindowOf(recC.Id) == null
                && TreasureMapPins.Entries.First(e => e.Id == recA.Id).Holders.Count == 1,
                $"the friend left: his map is gone, his paper closed ({TreasureMapPins.SlotCount} slots)");

            // The chest is opened: the map is spent everywhere, and its paper with its shared place go with it.
            var rec = TreasureMaps.Get(recA.Id);
            // Setting State to 2 and By, then writing A's record key, is how this step marks A's
            // chest opened. A's item, paper and view key must then go, leaving B's single slot.
            rec.State = 2;
            rec.By = 2119633305L;
            WorldKeys.Set("pov_tmap_" + recA.Id + " " + rec.Write());
            yield return W(1.6f);
            Ac(!p.GetInventory().GetAllItems().Any(i => TreasureMaps.IdOf(i) == recA.Id), "the map of the opened chest is gone from the bag");
            Ac(TreasureMapPins.WindowOf(recA.Id) == null && !TreasureMapPins.IsOpen(recA.Id)
                && !TreasureMapShare.ViewOf(recA.Id, out _) && TreasureMapPins.SlotCount == 1,
                $"its paper is gone, its shared place forgotten ({TreasureMapPins.SlotCount} slot left)");
            yield return Shot("tmap1205-spent", 0.2f);

            // Back to the small map, and gone clean.
            if (TreasureMapPins.IsOpen(recC.Id)) TreasureMapPins.Toggle(recC.Id);
            map.SetMapMode(Minimap.MapMode.Small);
            foreach (var id in made) WorldKeys.Remove("pov_tmapview_" + id);
            TreasureMapShare.ServerHeld(2119635461L, new List<TreasureMapShare.Held>());
            p.m_customData.Remove("pt.tmap.open");
            Finish(p, made);
            yield return W(0.3f);

            // As in the use step, OK means no check failed since acBad was zeroed.
            Line("  treasuremap1205: " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
