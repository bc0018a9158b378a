/*
 * Coroutine self-test for the utility items, run against a live Player in the test arena. It first
 * checks items built offline: tags, rarity caps and affix pools, with a Torch, a quiver and an
 * iron sword as controls. It then rolls seeded drops, and has the Jarl rune, the anvil, socketing
 * and quality marks refuse utility items. Last, it wears a Wishbone and a Wisplight and measures
 * their effects while Rows swaps the active modifier rows between waits. Every check goes through
 * Ac, which feeds the acBad count reported in the closing Line, so ErrStart must come first and
 * ErrStop last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Utility items (Wishbone, Wisplight, Lantern): tags, affix pools, the Magic cap,
        // no sockets, no quality, and detection / mist-clearing range rows that reach only their own item.
        public static IEnumerator Utility1113(Player p)
        {
            ErrStart();
            // acBad is reset here because the closing Line reports it as this test's own failure
            // count.
            acBad = 0;
            // Clearing the player and setting empty rows keeps modifiers from earlier tests out of
            // every measurement below.
            Clear(p);
            Rows(Array.Empty<Mod>());
            // The arena is entered before any item is spawned or worn; the later waits and equips
            // rely on being there.
            yield return ToArena(p);

            // God mode keeps the character alive through the many timed waits.
            p.SetGodMode(true);
            // The catalog must be loaded before ForgePool, Generate or any affix definition is
            // read.
            LootCatalog.Ensure();
            Inventory inv = p.GetInventory();

            // Each key is an item prefab name, and each value is the tag that item must carry and
            // that marks its own rows in an affix's AllowAll list.
            var kinds = new Dictionary<string, string>
            {
                { "Wishbone", "finder" },
                { "Demister", "demister" },
                { "Lantern", "light" }
            };

            foreach (KeyValuePair<string, string> kv in kinds)
            {
                ItemDrop.ItemData it = RcFresh(kv.Key);
                ItemTags tags = ItemTags.Of(it);
                // One Ac covers all five conditions, and the message prints the tags and the
                // rarity cap so the failing part can be read from the log.
                Ac(ItemTags.IsUtility(it) && tags.Has("utility") && tags.Has(kv.Value) && !tags.Has("torch")
                   && Rarity.MaxFor(it) == ItemRarity.Magic,
                    $"{kv.Key}: a utility item, tags [{tags}], highest rarity {Rarity.MaxFor(it)}");
            }

            // The control Torch must keep the torch tag, stay outside the utility set and still
            // reach Rare.
            ItemDrop.ItemData torch = RcFresh("Torch");
            ItemTags torchTags = ItemTags.Of(torch);
            Ac(!ItemTags.IsUtility(torch) && torchTags.Has("torch") && Rarity.MaxFor(torch) == ItemRarity.Rare,
                $"a burning torch stays a torch: tags [{torchTags}], highest rarity {Rarity.MaxFor(torch)}");

            // A quiver is no utility item and keeps the generic rows.
            ItemDrop quiverDrop = ObjectDB.instance.m_items
                .Select(go => go != null ? go.GetComponent<ItemDrop>() : null)
                .FirstOrDefault(d => d != null && Quivers.Is(d.m_itemData) && !LootAffixes.HasUnique(d.name));
            // The first non-unique quiver prefab is cloned, and it is given its drop prefab and a
            // new, empty custom-data dictionary so the checks start from a bare item.
            ItemDrop.ItemData quiver = null;
            if (quiverDrop != null)
            {
                quiver = quiverDrop.m_itemData.Clone();
                quiver.m_dropPrefab = quiverDrop.gameObject;
                quiver.m_customData = new Dictionary<string, string>();
            }
            if (quiver == null)
            {
                // A missing quiver prefab is counted as a failure rather than silently skipped.
                Ac(false, "no quiver prefab");
            }
            else
            {
                ItemTags qTags = ItemTags.Of(quiver);
                List<string> qpool = LootRoller.ForgePool(quiver).Select(d => d.Id).ToList();
                // SixPack is the list of generic row ids, and the check passes only when every one
                // of them is in the quiver's pool.
                List<string> missing = SixPack.Where(x => !qpool.Contains(x)).ToList();
                Ac(!ItemTags.IsUtility(quiver) && !qTags.Has("utility") && Rarity.MaxFor(quiver) == ItemRarity.Rare && missing.Count == 0,
                    $"{quiverDrop.name}: not a utility item (tags [{qTags}]), still Rare, keeps the generic rows (missing: {string.Join(AgComma, missing)})");
            }

            // Each utility pool holds its own rows and the open ones, nothing else.
            foreach (KeyValuePair<string, string> kv in kinds)
            {
                List<LootCatalog.AffixDef> pool = LootRoller.ForgePool(RcFresh(kv.Key));
                // A stray row is restricted by AllowAll or AllowAny but lacks "utility" in
                // AllowAll. For example, a row with AllowAny ["weapon"] is stray, while AllowAll
                // ["utility","finder"] is not.
                List<string> stray = pool
                    .Where(d => !d.AllowAll.Contains("utility") && (d.AllowAll.Length != 0 || d.AllowAny.Length != 0))
                    .Select(d => d.Id).ToList();
                List<string> generic = pool.Where(d => SixPack.Contains(d.Id)).Select(d => d.Id).ToList();
                List<string> ownRows = pool.Where(d => d.AllowAll.Contains(kv.Value)).Select(d => d.Id).ToList();
                // Rows with no restriction at all are allowed in any pool; they are only listed in
                // the message, not checked.
                List<string> open = pool.Where(d => d.AllowAll.Length == 0 && d.AllowAny.Length == 0).Select(d => d.Id).ToList();
                // Each item needs at least two rows carrying its own tag, no stray rows and no
                // generic rows.
                Ac(stray.Count == 0 && generic.Count == 0 && ownRows.Count >= 2,
                    kv.Key + " pool: own rows [" + string.Join(AgComma, ownRows) + "], stray [" + string.Join(AgComma, stray)
                    + "], generic [" + string.Join(AgComma, generic) + "]; rows for every item [" + string.Join(AgComma, open) + "]");
            }

            // Drops asked Rare come out Magic, one prefix and one suffix at most, no sockets.
            foreach (KeyValuePair<string, string> kv in kinds)
            {
                // A fixed seed, remade for each kind, replays the same random sequence, so a
                // failure here reproduces exactly.
                var rng = new System.Random(2283);
                int rolled = 0, magic = 0, over = 0, offPool = 0, ownCount = 0, sockets = 0;
                var seen = new HashSet<string>();
                string firstBad = null;
                for (int i = 0; i < 60; i++)
                {
                    ItemDrop.ItemData it = RcFresh(kv.Key);
                    // Rare is requested on purpose, since the cap must bring it down. A failed
                    // roll records only its first reason and is skipped, which leaves rolled below
                    // 60 and fails the Ac.
                    if (!LootRoller.Generate(it, 200, ItemRarity.Rare, 0f, rng, "selftest", out string why))
                    {
                        firstBad = firstBad ?? why;
                        continue;
                    }
                    // Sockets are rolled as for a normal drop, so a sockets total of 0 shows that
                    // Roll adds none to these items.
                    ItemSockets.Roll(it, rng);
                    rolled++;
                    // An item without an envelope counts as having no affixes.
                    List<GearEnvelope.Affix> affixes = GearEnvelope.Of(it)?.Affixes ?? new List<GearEnvelope.Affix>();
                    // The check uses <= Magic, so a roll that comes out below Magic also passes
                    // the cap.
                    if (Rarity.Of(it) <= ItemRarity.Magic) magic++;
                    // A drop counts as over if it has more than two affixes, or two affixes in the
                    // same place. Two prefixes with no suffix therefore count as over even though
                    // the total is 2.
                    if (affixes.Count > 2
                        || affixes.Count(a => a.Place == LootCatalog.Place.Prefix) > 1
                        || affixes.Count(a => a.Place == LootCatalog.Place.Suffix) > 1)
                        over++;
                    foreach (GearEnvelope.Affix affix in affixes)
                    {
                        seen.Add(affix.Def);
                        LootCatalog.AffixDef def = affix.Definition;
                        // This repeats the stray test and also rejects generic rows and affixes
                        // whose definition cannot be found. firstBad then holds either the first
                        // failed roll's reason or the first off-pool affix id.
                        if (def == null || SixPack.Contains(affix.Def)
                            || !def.AllowAll.Contains("utility") && (def.AllowAll.Length != 0 || def.AllowAny.Length != 0))
                        {
                            offPool++;
                            firstBad = firstBad ?? affix.Def;
                        }
                        // ownCount is summed over all 60 drops and only has to be above zero.
                        if (def != null && def.AllowAll.Contains(kv.Value)) ownCount++;
                    }
                    sockets += ItemSockets.Count(it);
                }
                Ac(rolled == 60 && magic == rolled && over == 0 && offPool == 0 && ownCount > 0 && sockets == 0,
                    $"{kv.Key}: 60 drops asked Rare -> {magic}/{rolled} Magic, {over} over one prefix + one suffix, {offPool} rows off its pool ({firstBad ?? "-"}), {ownCount} own rows, {sockets} sockets; rolled [{string.Join(AgComma, seen.OrderBy(x => x))}]");
            }

            // The Jarl rune and the anvil refuse to make a utility item Rare.
            string noRare = L.Id("runic.why.no-rare", "This item cannot become rare");
            ItemDrop.ItemData bone = RcFresh("Wishbone");
            // The Generate result is ignored here, so the Ac below also checks that the Wishbone
            // really came out Magic.
            LootRoller.Generate(bone, 200, ItemRarity.Magic, 0f, new System.Random(7), "selftest", out string unused);
            bool jarl = RuneActions.CanTarget("PT_RuneOfJarl", bone);
            string jarlWhy = RuneActions.WhyNot("PT_RuneOfJarl", bone);
            // The refusal text must equal the localized noRare string exactly, not just be
            // non-empty.
            Ac(Rarity.Of(bone) == ItemRarity.Magic && !jarl && jarlWhy == noRare,
                $"Jarl rune on a magic Wishbone: usable {jarl}, «{jarlWhy}»");
            // This asks for a forge with no glyphs, and it must be refused with the same no-rare
            // reason.
            Craft.Plan forge = Craft.Prepare(bone, new string[0], 5, RcPlain);
            Ac(!forge.Ok && forge.Why == noRare, "anvil forging of a Wishbone: «" + forge.Why + "»");
            ItemDrop.ItemData sword = RcFresh("SwordIron");
            LootRoller.Generate(sword, 80, ItemRarity.Magic, 0f, new System.Random(8), "selftest", out unused);
            // The control also passes when the sword did not roll Magic, so it fails only when a
            // magic sword is refused.
            Ac(RuneActions.CanTarget("PT_RuneOfJarl", sword) || Rarity.Of(sword) != ItemRarity.Magic,
                $"control: Jarl still takes a magic sword ({Rarity.Of(sword)})");

            // No sockets on utility items.
            string noSockets = L.Id("runic.why.sockets", "This item cannot have sockets");
            foreach (string name in kinds.Keys)
            {
                ItemDrop.ItemData it = RcFresh(name);
                var rng = new System.Random(11);
                int rolledSockets = 0;
                for (int i = 0; i < 300; i++)
                {
                    // Each of the 300 rounds clears the stored sockets and forces Magic, so every
                    // Roll starts from a socketless Magic item and the sum must stay 0.
                    it.m_customData.Remove("pt.sockets");
                    Rarity.Set(it, ItemRarity.Magic);
                    ItemSockets.Roll(it, rng);
                    rolledSockets += ItemSockets.Count(it);
                }
                bool added = ItemSockets.Add(it, 'r');
                // The sockets are written straight into custom data to imitate stored sockets.
                // Kinds must then read "" and Count 0, so stored data is ignored on a utility
                // item.
                it.m_customData["pt.sockets"] = "rdp";
                string read = ItemSockets.Kinds(it);
                bool punch = RuneActions.CanTarget("PT_RunicPunch", it);
                string punchWhy = RuneActions.WhyNot("PT_RunicPunch", it);
                // Punching and the Void glyph must both give the noSockets reason, the same one
                // the rune's WhyNot gives.
                Craft.Plan voidPlan = Craft.Prepare(it, new[] { "PT_GlyphVoid" }, 5, RcPlain);
                Ac(!ItemSockets.CanHave(it) && rolledSockets == 0 && !added && read == "" && ItemSockets.Count(it) == 0
                   && !punch && punchWhy == noSockets && voidPlan.Why == noSockets,
                    $"{name}: no sockets - rolled {rolledSockets} in 300, add {added}, old «rdp» reads «{read}», punch {punch} «{punchWhy}», Void glyph «{voidPlan.Why}»");
                // The fake sockets are removed so the item is left without them.
                it.m_customData.Remove("pt.sockets");
            }
            ItemDrop.ItemData socketSword = RcFresh("SwordIron");
            Ac(ItemSockets.CanHave(socketSword) && ItemSockets.Add(socketSword, 'r') && ItemSockets.Kinds(socketSword) == "r",
                "control: a sword still takes a socket («" + ItemSockets.Kinds(socketSword) + "»)");

            // No quality on utility items.
            string noQuality = L.Id("runic.why.utility-quality", "Quality does nothing on utility items");
            foreach (string name in kinds.Keys)
            {
                ItemDrop.ItemData it = RcFresh(name);
                // Ten marks are added, yet the quality bonus must stay 0, the name plus empty, and
                // Brokkr must be refused with the utility-quality reason.
                for (int i = 0; i < 10; i++) ItemMarks.AddQuality(it);
                Craft.Plan brokkr = Craft.Prepare(it, new[] { "PT_GlyphBrokkr" }, 5, RcPlain);
                string plus = ItemTooltip.PlusProbe(it);
                Ac(ItemQuality.Bonus(it) == 0 && plus == "" && brokkr.Why == noQuality,
                    $"{name} with ten Brokkr marks: quality bonus {ItemQuality.Bonus(it)}, name plus «{plus}», Brokkr «{brokkr.Why}»");
            }
            ItemDrop.ItemData markedSword = RcFresh("SwordIron");
            ItemMarks.AddQuality(markedSword);
            Craft.Plan swordBrokkr = Craft.Prepare(markedSword, new[] { "PT_GlyphBrokkr" }, 5, RcPlain);
            // The control check expects one mark on a sword to give a bonus of 1, a name plus of
            // "+2", and an accepted Brokkr plan.
            Ac(ItemQuality.Bonus(markedSword) == 1 && ItemTooltip.PlusProbe(markedSword).Trim() == "+2" && swordBrokkr.Ok,
                $"control: a sword keeps its mark: bonus {ItemQuality.Bonus(markedSword)}, plus «{ItemTooltip.PlusProbe(markedSword)}», Brokkr ok {swordBrokkr.Ok} {swordBrokkr.Why}");

            // Wishbone: a beacon of range 20 at 26 m is heard only with the finder's own range row.
            ItemDrop.ItemData worn = GiveRaw(p, "Wishbone");
            p.EquipItem(worn, true);
            yield return W(ArenaFlat);

            // The finder effect is found by type on the status-effect manager and wrapped in a
            // scope that BeaconTick takes by ref.
            SE_Finder se = p.GetSEMan().GetStatusEffects().OfType<SE_Finder>().FirstOrDefault();
            Utility1113Scope finder = new Utility1113Scope { se = se };
            if (se == null)
            {
                Ac(false, "Wishbone: no finder effect on the character after wearing it");
            }
            else
            {
                Vector3 fw = Fw(p);
                // The beacon sits 26 m straight ahead with range 20. At factor 1 it falls short,
                // and at the expected factor 1.5 it reaches 30 m, which covers 26.
                Vector3 at = p.transform.position + fw * 26f;
                var beaconGo = new GameObject("PT_TestBeacon");
                beaconGo.transform.position = at;
                Beacon beacon = beaconGo.AddComponent<Beacon>();
                beacon.m_range = 20f;
                Rows(Array.Empty<Mod>());
                // Each Rows change is followed by a 0.7 s wait, so the effect has updated before
                // BeaconTick samples it.
                yield return W(0.7f);

                Beacon bare = BeaconTick(ref finder);
                float bareFactor = UtilityItems.FinderRange(p);
                // This row is limited to the finder through Overs and is expected to raise the
                // factor to 1.5.
                Rows(new[] { new Mod(Stat.RangePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Finder } } });
                yield return W(0.7f);

                Beacon boosted = BeaconTick(ref finder);
                float boostedFactor = UtilityItems.FinderRange(p);
                // The same +50% without Overs is a general range row, and it must leave the
                // Wishbone's factor at 1.
                Rows(new[] { new Mod(Stat.RangePct, 0.5f, false) { Form = Form.Inc } });
                yield return W(0.7f);

                Beacon general = BeaconTick(ref finder);
                float generalFactor = UtilityItems.FinderRange(p);
                Ac(bare != beacon && Mathf.Approximately(bareFactor, 1f),
                    $"Wishbone without the row: a beacon of range 20 at 26 m is not heard (factor {bareFactor:0.##})");
                Ac(boosted == beacon && Mathf.Abs(boostedFactor - 1.5f) < 0.01f,
                    $"Wishbone with +50% detection range: the beacon at 26 m is heard ({(boosted == beacon ? "yes" : "no")}, factor {boostedFactor:0.##})");
                Ac(general != beacon && Mathf.Approximately(generalFactor, 1f),
                    $"a general +50% range row does not reach the Wishbone (factor {generalFactor:0.##})");
                // The beacon is destroyed and the rows are emptied before unequipping, so nothing
                // leaks into the Wisplight part.
                UnityEngine.Object.Destroy(beaconGo);
                Rows(Array.Empty<Mod>());
            }
            p.UnequipItem(worn, false);
            inv.RemoveItem(worn);
            yield return W(0.3f);

            // Wisplight: the mist-clearing radius grows only with its own row and is written to the wisp's ZDO.
            ItemDrop.ItemData wisp = GiveRaw(p, "Demister");
            Rows(Array.Empty<Mod>());
            p.EquipItem(wisp, true);
            SE_Demister demister = null;
            float waited = 0f;
            // The effect and its wisp ball are polled every 0.25 s for up to 4 s, because the ball
            // appears some time after equipping.
            while (waited < 4f && (demister == null || demister.m_ballInstance == null))
            {
                yield return W(0.25f);
                demister = p.GetSEMan().GetStatusEffects().OfType<SE_Demister>().FirstOrDefault();
                waited += 0.25f;
            }

            if (demister == null || demister.m_ballInstance == null)
            {
                Ac(false, $"Wisplight: no wisp after wearing it (effect {demister != null})");
            }
            else
            {
                ParticleSystemForceField field = demister.m_ballInstance.GetComponentInChildren<ParticleSystemForceField>(true);
                Demister mist = demister.m_ballInstance.GetComponentInChildren<Demister>(true);
                // The prefab's force field gives the unmodified radius used as the reference for
                // all three checks.
                float gameRadius = demister.m_ballPrefab.GetComponentInChildren<ParticleSystemForceField>(true).endRange;
                yield return W(0.7f);

                float bareRadius = mist.m_forceField.endRange;
                Rows(new[] { new Mod(Stat.RangePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Demister } } });
                yield return W(1f);

                float boostedRadius = mist.m_forceField.endRange;
                ZNetView nview = demister.m_ballInstance.GetComponent<ZNetView>();
                // A missing or invalid ZNetView yields -1, which cannot match the measured radius,
                // so the ZDO check fails.
                float zdoRadius = nview != null && nview.IsValid() ? nview.GetZDO().GetFloat("pt.wisp.radius", 0f) : -1f;
                Rows(Array.Empty<Mod>());
                yield return W(1f);

                float backRadius = mist.m_forceField.endRange;
                Ac(Mathf.Abs(bareRadius - gameRadius) < 0.05f,
                    $"Wisplight without the row: radius {bareRadius:0.##} m (the game's {gameRadius:0.##} m)");
                // The field found on the instance must be the same one the Demister reads, and the
                // ZDO value must match it within 0.05.
                Ac(Mathf.Abs(boostedRadius - gameRadius * 1.5f) < 0.05f && field == mist.m_forceField && Mathf.Abs(zdoRadius - boostedRadius) < 0.05f,
                    $"Wisplight with +50% mist-clearing radius: the field the mist reads {boostedRadius:0.##} m (want {gameRadius * 1.5f:0.##}), on the wisp's ZDO {zdoRadius:0.##}");
                Ac(Mathf.Abs(backRadius - gameRadius) < 0.05f,
                    $"the row taken off: radius back to {backRadius:0.##} m");
            }
            p.UnequipItem(wisp, false);
            inv.RemoveItem(wisp);
            yield return W(0.3f);

            // The final cleanup empties the rows and clears the player, and the summary line
            // reports the failures and the collected errors.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  utility1113: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
