/*
 * Runs a scripted end-to-end check of the great mirror. It first removes leftover mirrors, draws a
 * seeded rare and unique pair, and checks which offerings ReflectionRecipe.Read refuses. It then
 * samples the carried-property lot against the odds the window shows and forges one item directly
 * to check its rows, rarity and rune locks. Next it spawns a mirror, makes it great, crosses into
 * the room, lays copies of the pair on the anvil, drives the window, strikes, waits out the waves
 * and checks the delivered item and its tooltip. acBad and the error capture are reset first and
 * read back in the closing summary line. The finally block cleans up every exit taken after the
 * mirror is spawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// With shots false every screenshot yield is skipped, so the waits between checks are
        /// shorter than in a shot run. The order of checks is the same either way.
        /// </summary>
        private static IEnumerator GreatMirror1205Step(Player p, bool shots = false)
        {
            // ErrStart opens the error capture that ErrStop closes and reports in the summary, so
            // the two must stay paired around the whole step.
            ErrStart();
            // The summary treats acBad as the failure count, so it is zeroed here to count only
            // this step's checks.
            acBad = 0;
            // Guards the wave screenshot so it is taken at most once during the sampling loop.
            var fightShot = false;
            yield return ToArena(p);
            Clear(p);

            var swept = 0;
            // Iterating a copy means destroying mirrors inside the loop cannot change the sequence
            // being enumerated.
            foreach (var mir in MirrorEncounter.All.ToArray())
            {
                // Horizontal distance ignores height, so any mirror within 120 units on the ground
                // plane counts as an arena leftover, whatever its elevation.
                if (mir == null || Utils.DistanceXZ(mir.transform.position, p.transform.position) > 120f) continue;
                var nv = mir.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Ownership is claimed before the networked object is destroyed, so this client is
                // the one removing it.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(mir.gameObject);
                swept++;
            }
            // The one-second wait only happens when something was removed, giving the removals
            // time before a new mirror is placed.
            if (swept > 0) { Line("  " + swept + " mirror(s) left by earlier runs removed from the arena"); yield return W(1f); }

            var scene = ZNetScene.instance;
            var zones = ZoneSystem.instance;

            // The random pair: a rare ring and its ring of comfort.
            var rng = new System.Random(1205);
            // This context is used only to materialize the iron sword for the wrong-kind check
            // below.
            var pairCtx = new LootDrops.Context {
                Source = "creature", EventId = "greatmirror1205", Pos = p.transform.position,
                Level = 60, Gate = p, Biome = "Meadows"
            };
            // pairTried is only printed. It describes what was attempted when no pair came back.
            var pair = ReflectionRecipe.DevPair(p, 60, rng, out var pairTried);
            var rare = pair?.Base;
            var unique = pair?.Donor;
            Line("  pair: " + (rare == null ? "none; tried " + pairTried
                : rare.m_dropPrefab.name + " rare + " + unique.m_dropPrefab.name + " unique, "
                  + pair.Choices.Count + " properties offered"));
            Ac(pair != null, "a rare item and a unique of one kind are taken, with properties to reflect");
            // This exit comes before the try block, so the finally cleanup does not run. The
            // summary line is written here instead.
            if (pair == null) { Line("  greatmirror1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }

            // Gives the index of the comfort property among the offered choices, or -1 when the
            // unique does not offer it.
            var robe = pair.Choices.FindIndex(c => c.Gear != null && c.Gear.Def == "unique.comfort");
            // Reads the first mod's rolled value of that choice. It stays 0 when the choice is
            // absent or has no mods, which fails the check against 5.
            var robeIron = robe < 0 ? 0f : pair.Choices[robe].Gear.Mods.FirstOrDefault()?.Rolled ?? 0f;
            var ringIn = GearEnvelope.Of(rare);
            var ringRows = ringIn?.Affixes.Select(a => a.Def).ToList() ?? new List<string>();
            Line("  rare ring rows: " + string.Join(AgComma, ringRows) + "; the unique offers: "
                + string.Join(AgComma, pair.Choices.Select(c => c.Gear != null ? c.Gear.Def : c.Legacy.Id)));
            Ac(unique.m_dropPrefab.name == "PT_Unique_RingComfort" && robe >= 0 && Mathf.Approximately(robeIron, 5f),
                $"the pair is a Rare ring and the Unique ring of comfort, its comfort at the most ({robeIron:0.##})");
            Ac(ringRows.Contains("ring.max-health") && ringRows.Count(r => r.EndsWith("-resist")) >= 3,
                "the Rare ring holds maximum health and three resistances");
            // When comfort is absent, the last offered choice is used so forging can still go on.
            // The check above has already counted the failure.
            if (robe < 0) robe = pair.Choices.Count - 1;

            // A 2x1 inventory holding only the rare must be refused with the two-items message.
            var alone = new Inventory("great-one", null, 2, 1);
            alone.AddItem(rare.Clone());
            Ac(ReflectionRecipe.Read(alone).Error == GreatText.Pair, "a rare alone is refused: two items, one of each");
            var poor = rare.Clone();
            // The clone gets its own dictionary, so the Potential.Set below writes to the copy
            // only and the rare keeps its potential.
            poor.m_customData = new Dictionary<string, string>(rare.m_customData);
            // Sets potential to one below the minimum. The expected error formats the minimum
            // first and the actual value second.
            Potential.Set(poor, ReflectionRecipe.MinPotential - 1, 65);
            var pooropen = new Inventory("great-low", null, 2, 1);
            pooropen.AddItem(poor);
            pooropen.AddItem(unique.Clone());
            Ac(ReflectionRecipe.Read(pooropen).Error
                == string.Format(GreatText.Potential, ReflectionRecipe.MinPotential, ReflectionRecipe.MinPotential - 1),
                $"a rare under {ReflectionRecipe.MinPotential} potential is refused");
            // An iron sword made as Rare gear is a rare of a different kind from the ring. The
            // check is skipped when the prefab or the materialized item is not there.
            var hone = scene.GetPrefab("SwordIron");
            var blade = hone != null
                ? LootDrops.Materialize(pairCtx,
                    new List<LootDrops.Reward> {
                        new LootDrops.Reward { Prefab = hone, Gear = true, Rarity = ItemRarity.Rare } }, rng).FirstOrDefault()
                : null;
            if (blade != null)
            {
                // Potential is set here so that the kind check, not low potential, is what refuses
                // this pair.
                Potential.Set(blade, 65, 65);
                var other = new Inventory("great-kind", null, 2, 1);
                other.AddItem(blade);
                other.AddItem(unique.Clone());
                Ac(ReflectionRecipe.Read(other).Error == GreatText.Kind, "a unique of another kind is refused");
            }
            // Each side is corrupted on its own copy, and the other side stays clean, so each
            // refusal can only come from the corrupted item. This call form passes a plain list
            // instead of an inventory.
            var rust = rare.Clone();
            rust.m_customData = new Dictionary<string, string>(rare.m_customData);
            ItemCorruption.Set(rust);
            var rust2 = unique.Clone();
            rust2.m_customData = new Dictionary<string, string>(unique.m_customData);
            ItemCorruption.Set(rust2);
            Ac(ReflectionRecipe.Read(new List<ItemDrop.ItemData> { rust, unique.Clone() }).Error == GreatText.Corrupted,
                "a corrupted Rare item is refused");
            Ac(ReflectionRecipe.Read(new List<ItemDrop.ItemData> { rare.Clone(), rust2 }).Error == GreatText.Corrupted,
                "a corrupted Unique item is refused");

            // None of the offered properties shares a group with what the rare item already has.
            var have = new HashSet<string>();
            var baseIn = GearEnvelope.Of(rare);
            // An affix with no definition falls back to its Def id, so it still blocks choices
            // that name the same string as a group.
            if (baseIn != null) foreach (var a in baseIn.Affixes) have.Add(a.Definition?.Group ?? a.Def);
            Ac(!pair.Choices.Any(c => c.Groups().Any(have.Contains)),
                "no offered property shares a group with one the rare item already has");

            // These counts are taken before forging and are used as the baseline for the forged
            // item's rows.
            var offered = pair.Choices.Count;
            var rareRows = baseIn != null ? baseIn.Affixes.Count : 0;
            var rareExtras = LootAffixes.Of(rare).Count;
            var chosen = pair.Choices[robe];
            var lotrng = new System.Random(77);
            var throws = new int[8];
            // Each draw's carried count indexes the array. 40000 draws of Carried(6) gives the
            // observed spread of 1 to 6 properties.
            for (var i = 0; i < 40000; i++) throws[ReflectionRecipe.Carried(6, lotrng)]++;
            // These are tail shares, not exact counts. For example, 30000 single draws would give
            // twoPlus = 10000/40000 = 0.25. threePlus also removes the pair draws, and fourPlus
            // sums buckets 4 to 6 only.
            var twoPlus = (40000 - throws[1]) / 40000f;
            var threePlus = (40000 - throws[1] - throws[2]) / 40000f;
            var fourPlus = (throws[4] + throws[5] + throws[6]) / 40000f;
            Line($"  the lot, up to 6 asked, {40000} throws: 1 - {throws[1]}, 2 - {throws[2]}, 3 - {throws[3]}, 4 - {throws[4]}, 5 - {throws[5]}, 6 - {throws[6]}; the window says: {ReflectionRecipe.OddsLine(6)}");
            // throws[0] must stay empty, so every draw carries at least one property. The strict
            // falling order is checked only up to four.
            Ac(throws[0] == 0 && throws[1] > throws[2] && throws[2] > throws[3] && throws[3] > throws[4],
                "one property always comes over, and every further one is rarer than the one before");
            // The tolerance narrows as the tail gets thinner: LumClipMax for two or more, 0.01 for
            // three or more, 0.004 for four or more. A change to the odds must move Odds and
            // Carried together to keep passing.
            Ac(Mathf.Abs(twoPlus - ReflectionRecipe.Odds(2)) < LumClipMax && Mathf.Abs(threePlus - ReflectionRecipe.Odds(3)) < 0.01f
                && Mathf.Abs(fourPlus - ReflectionRecipe.Odds(4)) < 0.004f,
                $"the lot keeps the chances the window shows ({twoPlus:P1}, {threePlus:P1}, {fourPlus:P2})");
            Ac(fourPlus < 0.015f,
                $"four and more come over hardly ever ({fourPlus:P2})");
            var onebutton = true;
            var readrng = new System.Random(5);
            // The &= keeps the flag false after any single draw that does not return exactly one.
            for (var i = 0; i < 200; i++) onebutton &= ReflectionRecipe.Carried(1, readrng) == 1;
            Ac(onebutton, "asked for one, the item takes one");

            // The forging itself.
            var forged = pair.Forge(robe, offered, rng);
            Ac(forged != null, "the anvil forges the item");
            if (forged == null) { Line("  greatmirror1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
            var outIn = GearEnvelope.Of(forged);
            // Reflected properties land in two places: gear affixes marked Reflected, and legacy
            // unique rows stored under the pt.loot.reflection key. Every count below adds both.
            var reflected = outIn != null
                ? outIn.Affixes.Count(a => a.Place == LootCatalog.Place.Reflected) : 0;
            var namedExtras = forged.m_customData.TryGetValue("pt.loot.reflection", out var reflectedRaw)
                ? LootAffixes.Decode(reflectedRaw).Count : 0;
            Ac(reflected + namedExtras >= 1 && reflected + namedExtras <= offered,
                $"up to {offered} asked: {reflected + namedExtras} reflected into their own slots (gear {reflected}, unique rows {namedExtras})");
            Ac(outIn != null && outIn.Affixes.Count(a => a.Place != LootCatalog.Place.Reflected) == rareRows,
                "the rare item's own properties are all still there");
            // The item's active rows must equal the rare's own legacy rows plus the reflected
            // legacy rows, with nothing dropped or doubled.
            Ac(LootAffixes.Of(forged).Count == rareExtras + namedExtras,
                "the item works with its own rows and the reflected unique rows together");
            // The chosen property is looked up in whichever store matches its kind, gear affix or
            // legacy row.
            Ac(chosen.Gear != null
                ? outIn != null && outIn.Affixes.Any(a => a.Place == LootCatalog.Place.Reflected && a.Def == chosen.Gear.Def)
                : namedExtras > 0 && LootAffixes.Decode(reflectedRaw).Any(r => r.Id == chosen.Legacy.Id),
                "the property chosen for sure is on the item");
            Ac(Rarity.Of(forged) == ItemRarity.Legendary && !ItemReflected.Is(forged), "the item is Legendary, and bears no reflected mark");
            Ac(!Potential.Has(forged) && !Potential.Eligible(forged),
                "its potential is gone with the forging and is not shown");
            // Takes the first ascension target, or null. With no targets the brand part of the
            // next check passes on its own.
            var ttf = ItemAscension.Targets.Keys.FirstOrDefault();
            Ac(ItemLock.Is(forged)
                && !RuneActions.CanTarget("PT_GreatRuneOfFate", forged) && !RuneActions.CanTarget("PT_GreatRuneOfOblivion", forged)
                && !RuneActions.CanTarget("PT_TearOfTheNameless", forged)
                && !ItemSockets.CanPunch(forged, 'r') && (ttf == null || !ItemAscension.CanApply(ttf, forged, out _)),
                "no rune, punch or brand takes a Legendary item");
            // Comparing against the corrupted rare's reason makes sure the refusal names the
            // legendary lock and not a generic reason.
            Ac(RuneActions.WhyNot("PT_GreatRuneOfFate", forged) == ItemLock.Why(forged)
                && ItemLock.Why(forged) != ItemLock.Why(rust),
                "a refused rune says the item is Legendary");
            Ac(RuneActions.CanTarget("PT_RuneOfCorruption", forged), "the Rune of Corruption takes a Legendary item");
            var keep = forged.Clone();
            keep.m_customData = new Dictionary<string, string>(forged.m_customData);
            // Forced fixes the outcome Corrupt gives, so each call yields the outcome under test
            // instead of a rolled one.
            ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
            // Corruption is applied to a copy with its own dictionary, so forged stays uncorrupted
            // for the re-offer check below.
            var event1 = ItemCorruption.Corrupt(keep, rng, true, false) == ItemCorruption.Outcome.Implicit;
            Ac(event1 && ItemCorruption.Is(keep) && Rarity.Of(keep) == ItemRarity.Legendary
                && !RuneActions.CanTarget("PT_RuneOfCorruption", keep),
                "corrupted, it stays Legendary and takes no second Rune of Corruption (" + ItemCorruption.LastDetail + ")");
            // A second copy is used so the transform outcome starts from the same uncorrupted
            // legendary item.
            var conv = forged.Clone();
            conv.m_customData = new Dictionary<string, string>(forged.m_customData);
            ItemCorruption.Forced = ItemCorruption.Outcome.Transform;
            var event2 = ItemCorruption.Corrupt(conv, rng, true, false);
            Line("  the corruption's «another item» on a Legendary one: " + event2 + AgComma + ItemCorruption.LastDetail);
            Ac(event2 == ItemCorruption.Outcome.Transform && Rarity.Of(conv) == ItemRarity.Unique
                && conv.m_dropPrefab != forged.m_dropPrefab && ItemCorruption.Is(conv) && UniqueLevel.Of(conv) > 0,
                "the «another item» outcome turns a Legendary item into another unique, corrupted, of the item's level");
            // The forged item itself is offered with a fresh unique. Any error counts as a
            // refusal.
            var again = new Inventory("great-again", null, 2, 1);
            again.AddItem(forged);
            again.AddItem(unique.Clone());
            Ac(ReflectionRecipe.Read(again).Error != null, "a legendary item is not taken again");

            // The trial's level.
            Ac(ReflectionRecipe.TrialLevel(100, 60, 70) == 100, "the unscaled item-level sum wins");
            Ac(ReflectionRecipe.TrialLevel(100, 90, 20) == 113, "the player multiplier is applied before comparing with the offering");
            Ac(ReflectionRecipe.TrialLevel(60, 40, 51) == 64, "the biome multiplier wins, rounded up");
            Ac(ReflectionRecipe.TrialLevel(65, 52, 52) == 65, "equal candidates do not stack");
            Ac(ReflectionRecipe.TrialLevel(2, 1, 1) == 2, "the biome candidate has no flat Looking-Glass level bonus");

            MirrorEncounter rec = null;
            try
            {
                // The forward vector is flattened and renormalized, so the mirror goes 8 units
                // ahead on the ground plane whatever the player's view pitch.
                var fwd = p.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                var at = p.transform.position + fwd * 8f;
                // The spot drops to ground height only when the zone system answers. Otherwise it
                // keeps the player's height.
                if (zones != null && zones.GetGroundHeight(at, out var g)) at.y = g;
                // The rotation from the reversed forward vector turns the mirror to face the
                // player.
                rec = MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-fwd).eulerAngles.y);
                Ac(rec != null, "a Looking-Glass stands");
                // Exits here and below run the finally block, which leaves the room and removes
                // the mirror.
                if (rec == null) { Line("  greatmirror1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
                yield return W(1f);
                rec.MakeGreat();
                var focus = at + Vector3.up * 2.4f;
                if (shots) yield return AscShot("great-1-turning", p, focus, 2.3f);
                if (shots) yield return AscShot("great-2-stones", p, focus, 1.1f);
                if (shots) yield return AscShot("great-3-gate", p, focus, 3.4f);
                // The gate is looked up once. The wait then only follows that object's state, with
                // GbClear as its time limit.
                var gate = UnityEngine.Object.FindObjectOfType<GreatPortal>();
                yield return Until(() => gate != null && gate.Stood && gate.Round
                    && rec.OwnGlass != null && rec.OwnGlass.GetComponent<MirrorFloat>().Whole, GbClear);
                Ac(gate != null && gate.Stood && gate.Seated > 0, $"the game's gate of stone stands where the mirror hung ({(gate != null ? gate.Seated : 0)} outer stones came in)");
                Ac(gate != null && gate.Round && rec.OwnGlass != null && rec.OwnGlass.GetComponent<MirrorFloat>().Whole,
                    "the mirror's glass is cut round to the gate's ring and open");
                Ac(rec.Great, "the mirror is the Great one");
                var biome = Heightmap.FindBiome(at);
                // The arguments after the biome are the reflected count and the player count.
                // Raising either one alone must enlarge the pack.
                Ac(MirrorEncounter.PackFor(biome, 2, 1) > MirrorEncounter.PackFor(biome, 1, 1)
                    && MirrorEncounter.PackFor(biome, 1, 2) > MirrorEncounter.PackFor(biome, 1, 1),
                    $"the waves widen with every reflected property and every player ({MirrorEncounter.PackFor(biome, 1, 1)} / {MirrorEncounter.PackFor(biome, 2, 1)} / {MirrorEncounter.PackFor(biome, 1, 2)})");
                Ac(MirrorEncounter.Interval(3) < MirrorEncounter.Interval(1), "the waves come faster with more reflected");
                var glass = rec.OwnGlass;
                var pass = glass != null ? glass.GetComponent<MirrorPassage>() : null;
                if (pass != null)
                {
                    // The player is placed 2 units short of the mirror on their own side.
                    // Transforms are synced so physics sees the new position before Cross.
                    p.transform.position = at + fwd * -2f;
                    Physics.SyncTransforms();
                    yield return W(0.5f);
                    pass.Cross(p);
                }
                // Waits up to 8 seconds for the room. The result is then checked, and the step
                // ends if there is no room.
                yield return Until(() => MirrorRoom.Active != null, 8f);
                Ac(MirrorRoom.Active != null, "stepped through to the far side");
                if (MirrorRoom.Active == null) { Line("  greatmirror1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
                yield return W(2.5f);
                var anvil = UnityEngine.Object.FindObjectOfType<GreatAnvil>();
                Ac(anvil != null, "the Anvil Beyond the Glass stands on the far side");
                Ac(rec.ForgeChest != null, "the anvil has its two places for the offering");
                Ac(!rec.Closed, "the way out is open before the anvil is struck");
                Ac(Tunables.Of("mirror.great.returns") < 0.5f, "a lost trial takes both laid items with it (owner 05.12.2026: mirror.great.returns 0)");
                if (shots) yield return AscShot("great-4-anvil", p, rec.ForgePosition, 0.4f);
                // The player steps close so the anvil opens.
                p.transform.position = rec.ForgePosition
                    + (p.transform.position - rec.ForgePosition).normalized * 2.2f;
                Physics.SyncTransforms();
                yield return W(ArenaBumpsMax);
                Ac(anvil != null && anvil.Interact(p, false, false), "the anvil opens to a player's hand");
                yield return Until(() => InventoryGui.IsVisible()
                    && InventoryGui.instance.m_currentContainer == rec.ForgeChest, 5f);
                Ac(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == rec.ForgeChest,
                    "its two places are shown");
                var cells = rec.ForgeChest.GetInventory();
                // The chest is emptied first, then filled with fresh copies. Adding the rare
                // before the unique is what the left-cell and right-cell check depends on.
                cells.RemoveAll();
                var offeringRare = rare.Clone();
                offeringRare.m_customData = new Dictionary<string, string>(rare.m_customData);
                var offeringUnique = unique.Clone();
                offeringUnique.m_customData = new Dictionary<string, string>(unique.m_customData);
                cells.AddItem(offeringRare);
                cells.AddItem(offeringUnique);
                yield return W(0.6f);
                // The window is refreshed after the items are placed. The following wait lets it
                // show them before its state is read.
                if (anvil != null) anvil.ShowOffering();
                yield return W(0.8f);
                // The live read of the cells supplies the choices and levels that the window's
                // counts and the level preview are compared with.
                var live = ReflectionRecipe.Read(cells);
                Ac(GreatAnvilWindow.Visible && GreatAnvilWindow.Centred, "the anvil's window stands in the middle of the screen");
                Ac(cells.GetItemAt(0, 0) != null
                    && Rarity.Of(cells.GetItemAt(0, 0)) != ItemRarity.Unique
                    && cells.GetItemAt(1, 0) is { } cellRight && Rarity.Of(cellRight) == ItemRarity.Unique,
                    "the Rare item lies in the left cell, the Unique in the right one");
                Ac(GreatAnvilWindow.RareShown && GreatAnvilWindow.UniqueShown,
                    "the Rare item's description stands on the window's left, the Unique's on its right");
                Ac(GreatAnvilWindow.Framed == live.Choices.Count && live.Choices.Count > 0,
                    $"every property the Rare may take wears a frame on the Unique's description ({GreatAnvilWindow.Framed} of {live.Choices.Count})");
                Ac(!GreatAnvilWindow.CanStrike && GreatAnvilWindow.StrikeHint == GreatText.Pick,
                    "the blow is dead until a property is chosen, and its hint says to choose one");
                Ac(GreatAnvilWindow.Count == 1, "one property is taken at the least");
                Ac(GreatAnvilWindow.NoteShown && GreatAnvilWindow.CountShown && GreatAnvilWindow.LevelShown,
                    "the window says what to do, how many are taken and the level of the trial");
                if (shots) yield return Shot("great-5-window", ArenaBumpsMax);
                // Asks for three properties, or fewer when fewer are offered.
                var want = Mathf.Min(3, live.Choices.Count);
                // Falls back to the first choice when comfort is not offered, so there is always a
                // pick.
                var pick = Mathf.Max(0, live.Choices.FindIndex(c =>
                    c.Gear != null && c.Gear.Def == "unique.comfort"));
                GreatAnvilWindow.PickAt(pick);
                GreatAnvilWindow.SetCount(want);
                yield return W(0.4f);
                Ac(GreatAnvilWindow.CanStrike && GreatAnvilWindow.Count == want,
                    "a property clicked: the blow is alive, and the count goes up to what was asked");
                Ac(want < 2 || GreatAnvilWindow.OddsShown, "asked for more than one, the window shows the chance of each further property");
                if (shots) yield return Shot("great-5-chosen", ArenaBumpsMax);
                // The level is previewed before the strike and compared with the running trial's
                // level afterwards.
                var previewed = rec.PreviewLevel(live.Levels);
                var struck = anvil != null && anvil.TestStrike(pick, want);
                Ac(struck && rec.Running, "the anvil is struck: the trial runs");
                if (struck)
                {
                    Ac(rec.Level == previewed, $"the running trial uses the previewed level {previewed}");
                    var marked = rec.GetComponent<ZNetView>().GetZDO();
                    // Writing 2 into the saved level shows that both Level and PlayerLevel read
                    // the stored value. It is restored before the waves need it.
                    marked.Set("pt.enc.lvl", 2);
                    Ac(rec.Level == 2 && MirrorEncounter.PlayerLevel(p) == 2,
                        "waves and the participant read a saved trial below the ordinary mirror floor");
                    marked.Set("pt.enc.lvl", previewed);
                    // Shortens the trial so it can end within the sampling and the 30-second wait
                    // below.
                    rec.TestShorten(24f);
                    yield return W(ArenaFlat);
                    Ac(rec.Closed, "the way out is sealed while the anvil forges");
                    if (shots) yield return AscShot("great-6-struck", p, rec.ForgePosition, 0.2f);
                    var most = 0;
                    var since = Time.time;
                    // Samples for 9 seconds and keeps the largest attacker count. The wave
                    // screenshot waits until 5 seconds have passed and creatures have been seen.
                    while (Time.time - since < 9f)
                    {
                        most = Mathf.Max(most, rec.AttackersNow);
                        yield return W(0.5f);
                        if (shots && Time.time - since > 5f && most > 0 && !fightShot)
                        {
                            fightShot = true;
                            yield return AscShot("great-7-waves", p, rec.ForgePosition, 0.1f);
                        }
                    }
                    Ac(most > 0, $"the anvil gives its waves ({most} creatures at most, level {rec.Level})");
                    yield return Until(() => rec.Cleared, 30f);
                    Ac(rec.Cleared, "held out: the trial is over");
                    yield return W(0.7f);
                    if (shots) yield return AscShot("great-8-gone", p, rec.ForgePosition, 0.1f);
                    yield return W(2.4f);
                    ItemDrop lying = null;
                    // The last Legendary drop found within 4 units of the forge is kept. When none
                    // lies there, the player's inventory is searched, since the item may already
                    // have been picked up.
                    foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    {
                        if (drop != null && Rarity.Of(drop.m_itemData) == ItemRarity.Legendary
                            && Utils.DistanceXZ(drop.transform.position, rec.ForgePosition) < 4f)
                            lying = drop;
                    }
                    var forgedOut = lying != null ? lying.m_itemData
                        : p.GetInventory().GetAllItems().FirstOrDefault(i => Rarity.Of(i) == ItemRarity.Legendary);
                    // Counts the properties the delivered item took, which must lie between one
                    // and the number asked.
                    var took = forgedOut != null ? ReflectionRecipe.Reflected(forgedOut) : 0;
                    Ac(forgedOut != null && Rarity.Of(forgedOut) == ItemRarity.Legendary
                        && !ItemReflected.Is(forgedOut) && !Potential.Has(forgedOut)
                        && took >= 1 && took <= want,
                        $"the Legendary item is given where the anvil stood ({(lying != null ? "lying" : "picked up")}), with {took} taken propert{(took == 1 ? "y" : "ies")} of up to {want}");
                    var pa = forgedOut != null ? GearEnvelope.Of(forgedOut) : null;
                    // A missing reflected comfort affix reads as 0, which fails the check against
                    // 5.
                    Ac(pa != null && Mathf.Approximately(pa.Affixes.FirstOrDefault(a =>
                            a.Place == LootCatalog.Place.Reflected && a.Def == "unique.comfort")
                        ?.Mods.FirstOrDefault()?.Rolled ?? 0f, 5f),
                        "the Legendary ring bears the chosen property: +5 comfort");
                    Ac(rec.AttackersNow == 0, "the trial's creatures are gone with it");
                    Ac(!rec.Closed, "the way out is open again");
                    if (shots) yield return AscShot("great-9-item", p, rec.ForgePosition, ArenaBumpsMax);
                    // The item's description is built detached, checked and removed behind the shot.
                    if (forgedOut != null)
                    {
                        // Panel fills rows with what it drew, and each row's Source tells which
                        // affix it shows.
                        var rows = new List<ItemTooltip.RowBox>();
                        var layer = Hud.instance != null ? Hud.instance.m_rootObject.transform : null;
                        Vector2 sheetSize = default, sheetPad = default;
                        RectTransform sheet = null;
                        if (layer != null) sheet = ItemTooltip.Panel(layer, forgedOut, 16f, rows, out sheetSize, out sheetPad);
                        if (sheet != null)
                        {
                            // The anchored position is derived from the panel's size and padding.
                            // The panel is scaled by 1.25 for the shot.
                            sheet.anchoredPosition = new Vector2(-sheetSize.x * 0.5f + sheetPad.x, sheetSize.y * 0.5f - sheetPad.y);
                            sheet.localScale = Vector3.one * 1.25f;
                            // The tooltip's reflected gear rows plus the stored legacy rows must
                            // add up to the taken count found above.
                            Ac(rows.Count(r => r.Source is GearEnvelope.Affix a && a.Place == LootCatalog.Place.Reflected)
                                + (forgedOut.m_customData.TryGetValue("pt.loot.reflection", out var kept) ? LootAffixes.Decode(kept).Count : 0)
                                == took,
                                "the item's description shows every taken property");
                            Ac(LegendaryFrameGlow.Alive > 0,
                                "a Legendary item's description wears the rarity's light along its frame");
                            if (shots) yield return Shot("great-9-legendary-tooltip", 0.4f);
                            if (shots)
                            {
                                yield return W(1.6f);
                                yield return Shot("great-9-legendary-tooltip-later", 0.1f);
                            }
                            // The detached panel is destroyed once its checks and shots are done.
                            UnityEngine.Object.Destroy(sheet.gameObject);
                        }
                    }
                    // Only one of these two removals applies: the picked-up copy leaves the
                    // inventory, or the lying drop is destroyed after claiming it.
                    if (forgedOut != null && lying == null)
                        p.GetInventory().RemoveItem(forgedOut);
                    if (lying != null)
                    {
                        var zdo = lying.GetComponent<ZNetView>();
                        if (zdo != null && zdo.IsValid()) { zdo.ClaimOwnership(); scene.Destroy(lying.gameObject); }
                    }
                }
                // Leave returns a value that is only printed.
                Line("  leaving: " + MirrorRoom.Leave());
                yield return W(1f);
            }
            finally
            {
                // Runs on every exit from the try block. It leaves the room if still inside,
                // destroys the spawned mirror and resets the player.
                if (MirrorRoom.Active != null) MirrorRoom.Leave();
                if (rec != null)
                {
                    var zdo = rec.GetComponent<ZNetView>();
                    if (zdo != null && zdo.IsValid()) { zdo.ClaimOwnership(); scene.Destroy(rec.gameObject); }
                }
                Clear(p);
            }

            // Reports OK only when no check failed, along with what the error capture gathered
            // since ErrStart.
            Line("  greatmirror1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
