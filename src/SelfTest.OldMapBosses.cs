/*
 * Runs a scripted check of the map feature's boss and unique rooms as a coroutine: first static
 * checks on room definitions, shop offers, an offline board, encoding and affixes, then a live
 * session driven through the map window. Shared test switches steer the checked code along the
 * way: HallMapDefs.TestKeys fakes which defeat keys exist, a Tunables override flips the top-cell
 * rule, and HallMapServer.TestGates supplies a fake gate. Each switch is reset after use, because
 * the later live steps read the same state. Every live placement is followed by Settled so the
 * server's answer lands before the next check. The last part saves the player's shown-tutorial set
 * and restores it afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Abilities;
using PassiveTree.Assets;
using PassiveTree.Assets.Audio;
using PassiveTree.Crafting;
using PassiveTree.Death;
using PassiveTree.Employees;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Hud;
using PassiveTree.Ui;
using PassiveTree.Wt;
using PassiveTree.Wt.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// p is the player whose inventory and position are used; g is the gate key under which a
        /// fake gate is registered and which the opened session must match.
        /// </summary>
        private static IEnumerator MapBosses(Player p, string g)
        {
            Line("  -- bosses");
            // Each tuple holds a room id, the biome it must report and its minimum level; the ids
            // also build the room names in the message.
            var hildir = new[]
            {
                ("PT_HallRoom_BossRoom_Brenna", Encounters.Halls.Theme.Forest, 19),
                ("PT_HallRoom_BossRoom_Geirrhafa", Encounters.Halls.Theme.Mountain, 77),
                ("PT_HallRoom_BossRoom_ZilThungr", Encounters.Halls.Theme.Plains, 97),
                ("PT_HallRoom_BossRoom_Reto", Encounters.Halls.Theme.Ash, 181),
            };
            // All stops at the first room that fails, so one bad definition fails the whole check.
            Ac(hildir.All(h =>
            {
                var d = HallMapDefs.Get(h.Item1);
                return d != null && d.Type == RoomType.BossRoom && d.Biome == h.Item2
                    && d.MinLevel == h.Item3 && d.DefeatKey == null && ObjectDB.instance.GetItemPrefab(h.Item1) != null;
            }), "Hildir's four boss rooms: items, their biome sets and levels 19/77/97/181, no defeat key: "
                + string.Join(", ", hildir.Select(h => HallMapItems.Name(HallMapDefs.Get(h.Item1)))));

            // The two unique rooms must be single-stack, of Unique rarity, show their rule text on
            // the tooltip and weigh 0.02. The message uses null-conditionals so it still builds
            // when the item is missing.
            foreach (var id in new[] { "PT_HallRoomU_MonolithHall", "PT_HallRoomU_BlightHall" })
            {
                var it = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>();
                var d = HallMapDefs.Get(id);
                Ac(it != null && it.m_itemData.m_shared.m_maxStackSize == 1 && Rarity.Of(it.m_itemData) == ItemRarity.Unique
                    && it.m_itemData.GetTooltip(-1).Contains(HallMapItems.RuleText(d)) && d.Weight == 0.02f,
                    id + ": «" + it?.m_itemData.m_shared.m_name + "», stack 1, unique, rule «" + d?.Rule
                    + "» on the tooltip, weight .02");
            }

            // With only "defeated_gdking" known, Offerable treats that key as present. It must be
            // computed before the set is emptied for the keyless query.
            HallMapDefs.TestKeys = new HashSet<string> { "defeated_gdking" };
            var local = HallMapShop.Offerable(999);
            HallMapDefs.TestKeys = new HashSet<string>();
            var whole = HallMapShop.Offerable(999);
            // With an empty key set, no room that needs a defeat key may be offered. Exactly four
            // Hildir rooms must be offered, no Meadows room except the Cartographer, and no unique
            // room.
            Ac(!whole.Any(d => d.DefeatKey != null)
                && whole.Count(d => d.Hildir != null) == 4
                && !whole.Any(d => d.Biome == Encounters.Halls.Theme.Meadows && d.Type != RoomType.Cartographer)
                && !whole.Any(d => d.Unique),
                "the shop: no biome boss room without its key, Hildir's four, no Meadows room, no unique");
            Ac(local.Any(d => d.Id == "PT_HallRoom_BossRoom_Forest"),
                "the shop sells the Elder's room once its key is in the world");
            // The level boundary: at 19 only Brenna's room (minimum level 19) qualifies, and at 18
            // no Hildir room does.
            Ac(HallMapShop.Offerable(19).Count(d => d.Hildir != null) == 1
                && HallMapShop.Offerable(18).All(d => d.Hildir == null),
                "Hildir's rooms from their level in the shop (Brenna at 19)");

            // only a boss room goes in the top cell, and the row itself is required too
            var b = new HallMap { W = 6, H = 7, EntryC = 2, BossC = 3, Level = 200, Biome = Encounters.Halls.Theme.Ash };
            // The board is 6 wide and 7 tall, so the top row is R = 6 and the boss cell is (3, 6).
            b.Mask = HallMapBoard.MaskFallback(b);
            // Six armories run from the entry column up to (3, 5), directly below the boss cell.
            // This makes the top cell the only part still missing.
            foreach (var (c, r) in new[] { (2, 1), (2, 2), (2, 3), (3, 3), (3, 4), (3, 5) })
                b.Cells.Add(new MapCell { C = c, R = r, Room = "PT_HallRoom_Armory_Ash" });
            // WhyNotPlace returns null when a placement is allowed, otherwise the localized
            // reason, which is compared with the text for the same key.
            var why = HallMapBoard.WhyNotPlace(b, 3, 6, HallMapDefs.Get("PT_HallRoom_Armory_Ash"));
            Ac(why == L.Id("enc.hmap.why.boss-only", "Only a boss room goes here"),
                "the top cell refuses an ordinary room: «" + why + "»");
            Ac(HallMapBoard.WhyNotPlace(b, 3, 6, HallMapDefs.Get("PT_HallRoom_BossRoom_Forest")) == null
                && HallMapBoard.WhyNotPlace(b, 3, 6, HallMapDefs.Get("PT_HallRoom_BossRoom_Brenna")) == null,
                "it takes a boss room of any biome, Hildir's too");
            // With the top cell empty, validation must fail and report a problem at (BossC, H -
            // 1).
            var miss = HallMapBoard.Validate(b);
            Ac(!miss.Ok && miss.At(b.BossC, b.H - 1).Any(),
                "an empty top cell is refused for packing: «" + miss.Why + "» (knob halls.map.top-required 1)");
            // The override to 0 holds only for the next Validate; passing null clears it, so later
            // checks see the default again.
            Tunables.TestSet("halls.map.top-required", 0f);
            var allowed = HallMapBoard.Validate(b);
            Tunables.TestSet("halls.map.top-required", null);
            // With no top room the board has no boss, yet FinalBossName must still return text.
            Ac(allowed.Ok && !b.HasBoss && HallMapItems.FinalBossName(b).Length > 0,
                "with the knob at 0 an empty top cell is allowed: no final fight (" + HallMapItems.FinalBossName(b) + ")");
            // Brenna's Forest room on an Ash board: the check expects the boss biome to come from
            // the room, not from the board.
            b.Cells.Add(new MapCell { C = 3, R = b.H - 1, Room = "PT_HallRoom_BossRoom_Brenna" });
            var good = HallMapBoard.Validate(b);
            Ac(good.Ok && b.HasBoss && b.BossBiome == Encounters.Halls.Theme.Forest && HallMapDefs.Get(b.TopRoom).BossKey == "Brenna"
                && HallMapItems.MapTip(b).Contains(HallMapItems.HildirName("Brenna")),
                "Brenna's room on top: the final boss is Brenna, her biome's arena (" + good.PathRooms + " rooms on the way)");

            // an old encoded map keeps its entrance's boss; a new one keeps its top room
            var old = HallMap.Decode("v=1;id=x;gate=g;biome=6;lvl=200;seed=1;w=6;h=7;mask="
                + b.Mask.ToString("x") + ";entry=2;bossc=3;boss=Fader;state=0;cells="
                + "2,1,PT_HallRoom_Armory_Ash|2,2,PT_HallRoom_Armory_Ash;aff=");
            // The schema-1 string carries boss=Fader and no top cell, and its mask is written in
            // hex. Decode must still report a boss and a filled (3, 6).
            Ac(old != null && old.SchemaRead == 1 && old.HasBoss && old.Boss == "Fader" && old.Filled(3, b.H - 1)
                && HallMapItems.FinalBossName(old).Length > 0, "an old map keeps its entrance's boss");
            // The round trip through Encode must read back as schema 3 with the top room kept.
            var mid = HallMap.Decode(b.Encode());
            Ac(mid.SchemaRead == 3 && mid.TopRoom == "PT_HallRoom_BossRoom_Brenna", "the new map encodes its top room");

            // the mid pool: only a map with a boss gets the boss affixes, the rest always roll
            var plain = HallMap.Decode(b.Encode());
            // Removing the top row from a decoded copy leaves b untouched, so b still has its boss
            // for the other pool.
            plain.Cells.RemoveAll(x => x.R == plain.H - 1);
            var offerPlain = HallMapAffixes.Pool(plain).Select(d => d.Id).ToList();
            var offerBoss = HallMapAffixes.Pool(b).Select(d => d.Id).ToList();
            Ac(!offerPlain.Contains("boss-stars") && !offerPlain.Contains("extra-bosses")
                && offerBoss.Contains("boss-stars") && offerBoss.Contains("extra-bosses")
                && offerPlain.Contains("stars-all") && offerPlain.Contains("kill-loot") && offerPlain.Contains("unique-sure"),
                "boss-stars and extra-bosses roll only with a boss; stars-all, kill-loot, unique-sure always");

            // unique-sure exists at T5 only
            var allSure = true;
            // 300 seeds × 6 Add calls each. Seeding Random makes every run roll the same affixes.
            for (int seed = 0; seed < 300; seed++)
            {
                var c = HallMap.Decode(b.Encode());
                var rnd = new System.Random(seed);
                for (int i = 0; i < 6; i++) HallMapAffixes.Add(c, rnd);
                foreach (var a in c.Affixes)
                    if (a.Id == "unique-sure" && a.Tier != 5) allSure = false;
            }
            Ac(allSure, "unique-sure always rolls its single tier");

            // the affixes that read the whole map: their typed numbers
            var typed = HallMap.Decode(b.Encode());
            // Fixed tiers and rolls give known values. The check expects stars-all 1, boss-stars
            // 3, kill quantity 40 and rarity 50, extra-bosses 2, and unique-sure true, while plain
            // gives 0 and false.
            typed.Affixes.Add(new MapAffix { Id = "stars-all", Tier = 1, Roll = 0.5f });
            typed.Affixes.Add(new MapAffix { Id = "boss-stars", Tier = 5, Roll = 0.5f });
            typed.Affixes.Add(new MapAffix { Id = "kill-loot", Tier = 5, Roll = 1f });
            typed.Affixes.Add(new MapAffix { Id = "extra-bosses", Tier = 5, Roll = 0f });
            typed.Affixes.Add(new MapAffix { Id = "unique-sure", Tier = 5, Roll = 0f });
            Ac(HallMapAffixes.StarsAll(typed) == 1 && HallMapAffixes.BossStars(typed) == 3
                && Mathf.Approximately(HallMapAffixes.KillQty(typed), 40f)
                && Mathf.Approximately(HallMapAffixes.KillRarity(typed), 50f)
                && HallMapAffixes.ExtraBosses(typed) == 2 && HallMapAffixes.UniqueSure(typed)
                && HallMapAffixes.StarsAll(plain) == 0 && !HallMapAffixes.UniqueSure(plain),
                "typed numbers: stars-all T1 " + HallMapAffixes.StarsAll(typed) + ", boss-stars T5 " + HallMapAffixes.BossStars(typed)
                + ", kill-loot T5 " + HallMapAffixes.KillQty(typed) + "/" + HallMapAffixes.KillRarity(typed) + "%, extra-bosses T5 "
                + HallMapAffixes.ExtraBosses(typed) + ", unique-sure " + HallMapAffixes.UniqueSure(typed));
            // Prints each affix's display line for the log.
            Line("    " + string.Join(" / ", typed.Affixes.Select(a => HallMapAffixes.Line(a, false))));

            // the art layers: one per room kind, and every item has an icon even under fallback art
            var layers = HallMapItems.AllLayers().ToList();
            // The expected layer count is the distinct tablet and sign layers over all rooms, plus
            // one more layer.
            Ac(layers.Count == HallMapDefs.Rooms.Select(HallMapItems.TabletLayer)
                    .Concat(HallMapDefs.Rooms.Select(HallMapItems.SignLayer)).Distinct().Count() + 1
                && HallMapDefs.Rooms.All(d => ObjectDB.instance.GetItemPrefab(d.Id)
                    ?.GetComponent<ItemDrop>()?.m_itemData.GetIcon() != null),
                layers.Count + " art layers named; every room item has an icon (runtime fallback while the PNGs are missing)");

            // null hands key lookups back to the world's real state for the live session.
            HallMapDefs.TestKeys = null;
            // The fake gate sits at the player's position at level 200 in Ash, so the opened
            // window has a gate to read.
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 200, Biome = Encounters.Halls.Theme.Ash, Pos = p.transform.position };
            HallMapWindow.Open(g);
            // Until waits at most 6 s for a session on this gate; W then gives the window time to
            // settle.
            yield return Until(() => HallMapWindow.Session != null && HallMapWindow.Session.Gate == g, 6f);
            yield return W(0.6f);
            var s = HallMapWindow.Session;
            // Without a session the coroutine ends here and every later check is skipped.
            if (s == null) { Ac(false, "no book"); HallMapServer.TestGates.Remove(g); yield break; }

            // The route's first cell is dropped. One armory more than the remaining cells is
            // given, so the refused top attempt does not leave the route short.
            var route = HallMapBoard.OpenRoute(s.Board).Skip(1).ToList();
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_Armory_Ash"), route.Count + 1);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_HallRoom_BossRoom_Geirrhafa"), 1);
            // Baseline count, to prove that the refused room comes back.
            var arm0 = Have(p, "PT_HallRoom_Armory_Ash");

            // a plain room on top is refused and comes back
            HallMapWindow.PlaceFrom(s, p.GetInventory(), One(p, "PT_HallRoom_Armory_Ash"), s.Board.BossC, s.Board.H - 1);
            yield return Settled(p);
            Ac(HallMapWindow.Session.Board.TopRoom == null && Have(p, "PT_HallRoom_Armory_Ash") == arm0,
                "the server refuses an ordinary room on top, it comes back ("
                + arm0 + " -> " + Have(p, "PT_HallRoom_Armory_Ash") + ", «" + HallMapClient.LastWhy + "»)");

            // Placements go in route order and each waits for Settled. The current
            // HallMapWindow.Session is read each time instead of s.
            foreach (var (c, r) in route)
            {
                HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, "PT_HallRoom_Armory_Ash"), c, r);
                yield return Settled(p);
            }
            HallMapWindow.PlaceFrom(HallMapWindow.Session, p.GetInventory(), One(p, "PT_HallRoom_BossRoom_Geirrhafa"), s.Board.BossC, s.Board.H - 1);
            yield return Settled(p);
            HallMapWindow.TestRedraw();
            yield return W(0.5f);
            yield return Shot("hallmaps-bosses", 0.3f);

            // Pack succeeds only when the session reaches MapPhase.Map within 5 s.
            HallMapWindow.Pack();
            yield return Until(() => HallMapWindow.Session?.Phase == MapPhase.Map, 5f);
            yield return W(0.6f);
            var m = HallMapWindow.Session?.Map;
            // The packed map must take its boss and its Mountain arena from Geirrhafa's room, and
            // the room item must be used up.
            Ac(m != null && m.HasBoss && m.TopRoom == "PT_HallRoom_BossRoom_Geirrhafa"
                && m.Boss == "Geirrhafa" && m.BossBiome == Encounters.Halls.Theme.Mountain
                && Have(p, "PT_HallRoom_BossRoom_Geirrhafa") == 0,
                "packed with Geirrhafa's room on top: final boss " + m?.Boss + ", arena of " + m?.BossBiome + ", the room consumed");
            HallMapWindow.Close();
            HallMapServer.TestGates.Remove(g);

            // Hugin perches on the book: the first text on the first visit, the next one only on a later approach
            var shown = (HashSet<string>)AccessTools.Field(typeof(Player), "m_shownTutorials").GetValue(p);
            // Copy of the shown tutorials, so the finally block can restore them exactly.
            var before = new HashSet<string>(shown);
            // Removing Hugin's keys makes every text count as unseen.
            foreach (var key in HallMapHugin.Keys)
                shown.Remove(key);
            // The book prop is spawned 3 m in front of the player, where Step can find it.
            var book = HallMapProp.Make(null, null, HmKind.Book, 0, 0, p.transform.position + p.transform.forward * 3f, 0f, null, Vector3.one, 1f);
            try
            {
                // -1 means no perch. TestAway marks the player as having left, so the next Step
                // counts as an approach.
                HallMapHugin.LastPerched = -1;
                HallMapHugin.TestAway();
                HallMapHugin.Step(p);
                Ac(HallMapHugin.LastPerched == 0, "the first lobby visit: Hugin perches on the book with the first text");
                // Marking text 0 as seen and stepping without leaving must not perch again.
                p.SetSeenTutorial(HallMapHugin.Keys[0]);
                HallMapHugin.Step(p);
                HallMapHugin.LastPerched = -1;
                HallMapHugin.Step(p);
                Ac(HallMapHugin.LastPerched == -1, "after the first text, nothing more until the player comes back to the book");
                HallMapHugin.TestAway();
                HallMapHugin.Step(p);
                Ac(HallMapHugin.LastPerched == 1, "the next approach: the second text");
            }
            finally
            {
                // Runs even when a check throws: the book is removed and each key goes back to its
                // earlier seen state. A final Step lets Hugin react to the restored state.
                UnityEngine.Object.Destroy(book.gameObject);
                foreach (var key in HallMapHugin.Keys)
                {
                    if (!before.Contains(key)) shown.Remove(key);
                    else shown.Add(key);
                }
                HallMapHugin.Step(p);
            }
        }
    }
}
