/*
 * Runs as a coroutine that checks the three utility items (Wishbone, Lantern, Demister) against
 * every way the mod upgrades gear, then checks their live effects in the arena. It starts error
 * capture, resets the acBad counter, clears the character and rows, and moves to the arena before
 * any check. Static checks run on fresh item copies, each against an ordinary control item. Live
 * checks equip one item at a time and then change the active rows: none, a row aimed at that item,
 * and a general row. After each change the coroutine waits before reading the effect. It ends by
 * unequipping, clearing and logging one summary line with the failure count and the captured
 * errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Utility items (finder, light, mist-clearer) stay outside loot, runes, sockets, enchantments and
        // quality; a range row aimed at the finder or the wisp widens only that item's reach.
        private static IEnumerator Utility1113Step(Player p)
        {
            // ErrStart must stay paired with the ErrStop in the final log line. acBad is zeroed so
            // that the count printed at the end covers only this step.
            ErrStart();
            acBad = 0;
            Clear(p);
            // Rows with no arguments leaves no test rows active, so later baselines are measured
            // without bonuses.
            Rows();
            yield return ToArena(p);

            p.SetGodMode(true);
            // The catalog must be ready before Find and Affixes are read below.
            LootCatalog.Ensure();
            var inv = p.GetInventory();
            // Keys are prefab names and values are the tag each item must carry. The same map
            // drives the rule, socket and quality loops.
            var utils = new Dictionary<string, string>
                { { "Wishbone", "finder" }, { "Lantern", "light" }, { "Demister", "demister" } };

            var bare = RcFresh("Demister");
            var bareTags = ItemTags.Of(bare);
            // The fixed seed makes Generate draws repeat from run to run. The utility loop below
            // keeps drawing from this same generator, so adding calls here shifts its draws.
            var bareRng = new System.Random(2283);
            // All clauses are joined with && under one message, so a failure does not say which
            // clause broke. Short-circuiting also means the calls after the first false one are
            // not made.
            Ac(bareTags.Has("utility") && bareTags.Has("demister")
               && !bareTags.Has("jewellery")
               && !Rarity.CanHave(bare)
               && Rarity.MaxFor(bare) == ItemRarity.Common
               && !LootRoller.Generate(bare, 320, ItemRarity.Rare, 0f, bareRng, "selftest", out _)
               && !GearEnvelope.Has(bare) && LootRoller.ForgePool(bare).Count == 0
               && !LootDrops.GearShared(320, go => go.name == "Demister").Any()
               && !RuneActions.CanTarget("PT_RuneOfSpark", bare)
               && !RuneActions.CanTarget("PT_RuneOfCorruption", bare)
               && !RunicCraft.Enchants.Rows.Any(row => RunicCraft.Enchants.Fits(row, bare)),
                "Wisplight remains a utility item with no new loot, runes, anvil properties or enchantments");

            // This builds a Wisplight that already carries Magic rarity and one saved T4
            // wisp-radius affix, written straight into its custom data.
            var legacy = RcFresh("Demister");
            // The null-forgiving operator only silences the warning. A missing id would throw at
            // Tier or Rematerialize below.
            var legacyDef = LootCatalog.Find("utility.wisp-radius")!;
            legacy.m_customData["pt.rarity"] = Rarity.Of(ItemRarity.Magic).Id;
            new GearEnvelope
            {
                Guid = "wisplight-legacy",
                ItemLevel = 80,
                Origin = "selftest",
                Affixes = { LootRoller.Rematerialize(legacyDef, legacyDef.Tier("T4")!, bareTags, bareRng) }
            }.Write(legacy);
            // The stored gear string is kept so the last clause can prove that none of the checks
            // in between rewrote it.
            var legacyGear = legacy.m_customData["pt.gear"];
            Ac(Rarity.Of(legacy) == ItemRarity.Magic
               && Rarity.ShowsRarity(legacy)
               && !RuneActions.CanTarget("PT_RuneOfChange", legacy)
               && !RuneActions.CanTarget("PT_RuneOfWeaving", legacy)
               && GearEvaluator.CharacterRows(legacy).Any(row => row.Key == Stat.RangePct)
               && legacy.m_customData["pt.gear"] == legacyGear,
                "legacy Wisplight keeps its rarity, saved affix and effect while rerolls and new properties are blocked");

            var belt = RcFresh("BeltStrength");
            var beltTags = ItemTags.Of(belt);
            // These are all affixes with any gem-level mod. The belt must fit none of them at
            // level 1, but the trinket at 130 and the caster shield at 181 must each fit at least
            // one, so the exclusion is tied to the belt and not to the stat being removed.
            var gemLevelDefs = LootCatalog.Affixes.Where(d => d.Mods.Exists(m => m.Stat == Stat.GemLevel)).ToArray();
            Ac(beltTags.Has("belt") && beltTags.Has("jewellery")
               && gemLevelDefs.All(def => !def.Fits(beltTags, 1))
               && !LootRoller.ForgePool(belt).Any(d => d.Mods.Exists(m => m.Stat == Stat.GemLevel))
               && LootCatalog.Find("jewellery.gem-level-all", 1) != null
               && gemLevelDefs.Any(def => def.Fits(ItemTags.Of(RcFresh("TrinketFlametalStaminaHealth")), 130))
               && gemLevelDefs.Any(def => def.Fits(ItemTags.Of(RcFresh("PT_CrystalWard")), 181)),
                "Megingjord cannot roll gem levels at any tier; the saved belt recipe and current trinket and caster shield pools remain");

            foreach (var row in utils)
            {
                var it = RcFresh(row.Key);
                var tags = ItemTags.Of(it);
                // Prepare is given an empty glyph list, so it must fail on the item itself and not
                // on a missing glyph.
                Ac(ItemTags.IsUtility(it)
                   && tags.Has(row.Value)
                   && !Rarity.CanHave(it) && !Rarity.ShowsRarity(it) && Rarity.MaxFor(it) == ItemRarity.Common
                   && LootRoller.ForgePool(it).Count == 0
                   && !LootRoller.Generate(it, 320, ItemRarity.Rare, 0f, bareRng, "selftest", out _)
                   && !GearEnvelope.Has(it)
                   && !RuneActions.CanTarget("PT_RuneOfCorruption", it)
                   && !RunicCraft.Craft.Prepare(it, new string[0], 5, RcPlain).Ok
                   && !RunicCraft.Enchants.Rows.Any(e => RunicCraft.Enchants.Fits(e, it)),
                    $"{row.Key}: no new rarity, drops, rune rolls, forge rolls or enchantments");
            }

            // An ordinary torch is not a utility item.
            var torch = RcFresh("Torch");
            var torchTags = ItemTags.Of(torch);
            // A torch is a light source but stays outside the utility rule. MaxFor Rare shows that
            // it still uses the normal rarity cap.
            Ac(!ItemTags.IsUtility(torch) && torchTags.Has("torch")
               && Rarity.MaxFor(torch) == ItemRarity.Rare,
                $"a burning torch stays a torch: tags [{torchTags}], highest rarity {Rarity.MaxFor(torch)}");

            // Quivers are not utility items either: they stay Rare and keep their own rows.
            var quivDrop = ObjectDB.instance.m_items.Select(go => go != null ? go.GetComponent<ItemDrop>() : null)
                .FirstOrDefault(d => d != null && Quivers.Is(d.m_itemData) && !LootAffixes.HasUnique(d.name));
            // The quiver is the first ObjectDB prefab that Quivers.Is accepts and that is not
            // unique. It stays null when no such prefab exists.
            ItemDrop.ItemData? quiv = null;
            if (quivDrop != null)
            {
                quiv = quivDrop.m_itemData.Clone();
                quiv.m_dropPrefab = quivDrop.gameObject;
                // The clone gets a new, empty custom data dictionary, so the pool is computed with
                // no rarity or affix data on the item.
                quiv.m_customData = new Dictionary<string, string>();
            }
            if (quiv == null) Ac(false, "no quiver prefab");
            else
            {
                var quivTags = ItemTags.Of(quiv);
                // miss collects the expected quiver rows absent from the forge pool, and stray
                // collects SixPack ids present in it. Both must be empty.
                var qpool = LootRoller.ForgePool(quiv).Select(d => d.Id).ToList();
                var miss = new[] { "quiver.max-health", "quiver.fire-resist", "quiver.frost-resist", "quiver.lightning-resist", "quiver.poison-resist" }
                    .Where(x => !qpool.Contains(x)).ToList();
                var stray = SixPack.Where(qpool.Contains).ToList();
                Ac(!ItemTags.IsUtility(quiv) && !quivTags.Has("utility") && Rarity.MaxFor(quiv) == ItemRarity.Rare
                   && miss.Count == 0 && stray.Count == 0,
                    $"{quivDrop!.name}: not a utility item (tags [{quivTags}]), still Rare, its own rows (missing: {string.Join(AgComma, miss)}; other kinds': {string.Join(AgComma, stray)})");
            }

            // A perfect ordinary item can roll empty sockets; a utility item cannot. Enough rolls make
            // a regression obvious without relying on one lucky weapon.
            foreach (var row in utils)
            {
                var it = RcFresh(row.Key);
                // Each utility item gets its own generator with the same seed, so all three face
                // the same 300-roll sequence.
                var rng = new System.Random(11);
                var rolled = 0;
                for (var tries = 0; tries < 300; tries++)
                {
                    // Sockets are removed and rarity is reset to Magic before every roll, so each
                    // try starts from the same state. The sum across tries must stay 0.
                    it.m_customData.Remove("pt.sockets");
                    Rarity.Set(it, ItemRarity.Magic);
                    ItemSockets.Roll(it, rng);
                    rolled += ItemSockets.Count(it);
                }
                // Add must refuse. Then a socket string is written directly into the custom data,
                // and Kinds must still read it as empty, so stored socket data on a utility item
                // is ignored.
                var added = ItemSockets.Add(it, 'r');
                it.m_customData["pt.sockets"] = "rdp";
                var sockets = ItemSockets.Kinds(it);
                var punch = RuneActions.CanTarget("PT_RunicPunch", it);
                var punchWhy = RuneActions.WhyNot("PT_RunicPunch", it);
                var voidGlyph = RunicCraft.Craft.Prepare(it, new[] { "PT_GlyphVoid" }, 5, RcPlain);
                Ac(!ItemSockets.CanHave(it)
                   && rolled == 0 && !added && sockets == "" && ItemSockets.Count(it) == 0
                   && !punch && !voidGlyph.Ok,
                    $"{row.Key}: no sockets - rolled {rolled} in 300, add {added}, old «rdp» reads «{sockets}», punch {punch} «{punchWhy}», Void glyph «{voidGlyph.Why}»");
                // The forced socket string is removed again so it does not carry into later
                // checks.
                it.m_customData.Remove("pt.sockets");
            }
            // This is the control: the same Add call on an iron sword must succeed and read back
            // as "r".
            var sword = RcFresh("SwordIron");
            Ac(ItemSockets.CanHave(sword) && ItemSockets.Add(sword, 'r') && ItemSockets.Kinds(sword) == "r",
                $"control: a sword still takes a socket («{ItemSockets.Kinds(sword)}»)");

            foreach (var row in utils)
            {
                var it = RcFresh(row.Key);
                // Ten quality marks are added. Bonus must stay 0 and the tooltip plus must stay
                // empty.
                for (var kept = 0; kept < 10; kept++) RunicCraft.ItemMarks.AddQuality(it);
                var brokkr = RunicCraft.Craft.Prepare(it, new[] { "PT_GlyphBrokkr" }, 5, RcPlain);
                var plus = UI.ItemTooltip.PlusProbe(it);
                Ac(ItemQuality.Bonus(it) == 0 && plus == "" && !brokkr.Ok,
                    $"{row.Key} with ten Brokkr marks: quality bonus {ItemQuality.Bonus(it)}, name plus «{plus}», Brokkr «{brokkr.Why}»");
            }
            // The control: an ordinary item keeps its mark
            var back = RcFresh("SwordIron");
            // One mark on the sword must give bonus 1 and a trimmed tooltip plus of "+2", and the
            // Brokkr glyph must prepare.
            RunicCraft.ItemMarks.AddQuality(back);
            var brokkrSword = RunicCraft.Craft.Prepare(back, new[] { "PT_GlyphBrokkr" }, 5, RcPlain);
            Ac(ItemQuality.Bonus(back) == 1 && UI.ItemTooltip.PlusProbe(back).Trim() == "+2" && brokkrSword.Ok,
                $"control: a sword keeps its mark: bonus {ItemQuality.Bonus(back)}, plus «{UI.ItemTooltip.PlusProbe(back)}», Brokkr ok {brokkrSword.Ok} {brokkrSword.Why}");

            var wish = GiveRaw(p, "Wishbone"); p.EquipItem(wish);
            // This wait gives the finder status effect time to appear before it is looked up.
            yield return W(ArenaFlat);
            var fs = p.GetSEMan().GetStatusEffects().OfType<SE_Finder>().FirstOrDefault();
            if (fs == null) Ac(false, "Wishbone: no finder effect on the character after wearing it");
            else
            {
                var look = Fw(p);
                // The beacon sits 26 m ahead with range 20. 26 is beyond 20 but within 20 × 1.5 =
                // 30, so only the widened reach can pick it up.
                var at = p.transform.position + look * 26f;
                var go = new GameObject("PT_TestBeacon");
                go.transform.position = at;
                var beacon = go.AddComponent<Beacon>();
                beacon.m_range = 20f;
                Rows();
                yield return W(0.7f);
                var heardBare = HeardBeacon(fs);
                var gainBare = UtilityItems.FinderRange(p);
                // This row is aimed at the Finder subject. Each Rows change is followed by a 0.7 s
                // wait so the effect refreshes before it is read.
                Rows(new Mod(Stat.RangePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Finder } });
                yield return W(0.7f);
                var hearsNow = HeardBeacon(fs);
                var gainNow = UtilityItems.FinderRange(p);
                // The same +50% row without Overs must leave the finder factor at 1 and the beacon
                // unheard.
                Rows(new Mod(Stat.RangePct, 0.5f, false) { Form = Form.Inc });
                yield return W(0.7f);
                var ownElsewhere = HeardBeacon(fs);
                var gainOther = UtilityItems.FinderRange(p);
                Ac(heardBare != beacon && Mathf.Approximately(gainBare, 1f),
                    $"Wishbone without the row: a beacon of range 20 at 26 m is not heard (factor {gainBare:0.##})");
                Ac(hearsNow == beacon && Mathf.Abs(gainNow - 1.5f) < 0.01f,
                    $"Wishbone with +50% detection range: the beacon at 26 m is heard ({(hearsNow == beacon ? "yes" : "no")}, factor {gainNow:0.##})");
                Ac(ownElsewhere != beacon && Mathf.Approximately(gainOther, 1f),
                    $"a general +50% range row does not reach the Wishbone (factor {gainOther:0.##})");
                // The beacon is destroyed and the rows are cleared before unequipping, so neither
                // leaks into the wisp checks.
                UnityEngine.Object.Destroy(go);
                Rows();
            }
            p.UnequipItem(wish, false);
            inv.RemoveItem(wish);
            // The Wishbone is removed first so that only the Demister effect is active while the
            // wisp is measured.
            yield return W(ArenaBumpsMax);

            // Wisplight: the bare wisp keeps the prefab's radius, a +50% radius row aimed at the wisp
            // widens the field the mist reads and the radius written to the wisp's ZDO, and taking the
            // row off brings the radius back.
            var dem = GiveRaw(p, "Demister");
            Rows();
            p.EquipItem(dem);
            SE_Demister? ds = null;
            var live = 0f;
            // This polls every 0.25 s for up to 4 s until both the effect and its ball instance
            // exist.
            while (live < 4f && (ds == null || ds.m_ballInstance == null)) { yield return W(0.25f); ds = p.GetSEMan().GetStatusEffects().OfType<SE_Demister>().FirstOrDefault(); live += 0.25f; }
            if (ds == null || ds.m_ballInstance == null)
            {
                Ac(false, $"Wisplight: no wisp after wearing it (effect {ds != null})");
            }
            else
            {
                // bareFields is the instance's force field, while baref comes from the prefab and
                // serves as the baseline. The later identity check proves that the scaled field is
                // the one the instance holds.
                var bareFields = ds.m_ballInstance.GetComponentInChildren<ParticleSystemForceField>(true);
                var demComp = ds.m_ballInstance.GetComponentInChildren<Demister>(true);
                var baref = ds.m_ballPrefab.GetComponentInChildren<ParticleSystemForceField>(true).endRange;
                yield return W(0.7f);
                var bareRadius = demComp.m_forceField!.endRange;
                Rows(new Mod(Stat.RangePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Demister } });
                yield return W(1f);
                var gained = demComp.m_forceField!.endRange;
                var written = ds.m_ballInstance.GetComponent<ZNetView>();
                // Without a valid ZNetView this reads −1, which fails the comparison with gained.
                var ballRadius = written != null && written.IsValid()
                    ? written.GetZDO().GetFloat("pt.wisp.radius", 0f)
                    : -1f;
                Rows();
                yield return W(1f);
                var cleared = demComp.m_forceField!.endRange;
                // All radius checks use a 0.05 m tolerance. For example, if the prefab radius were
                // 6 m, gained would have to fall within 0.05 of 9 m.
                Ac(Mathf.Abs(bareRadius - baref) < 0.05f,
                    $"Wisplight without the row: radius {bareRadius:0.##} m (the game's {baref:0.##} m)");
                Ac(Mathf.Abs(gained - baref * 1.5f) < 0.05f && bareFields == demComp.m_forceField
                   && Mathf.Abs(ballRadius - gained) < 0.05f,
                    $"Wisplight with +50% mist-clearing radius: the field the mist reads {gained:0.##} m (want {baref * 1.5f:0.##}), on the wisp's ZDO {ballRadius:0.##}");
                Ac(Mathf.Abs(cleared - baref) < 0.05f,
                    $"the row taken off: radius back to {cleared:0.##} m");
            }

            p.UnequipItem(dem, false);
            inv.RemoveItem(dem);
            yield return W(ArenaBumpsMax);
            // The character and rows are reset before the summary, so this step leaves nothing
            // active for later steps.
            Clear(p);
            Rows();
            // The summary reads acBad, so OK appears only when every check in this step passed.
            Line("  utility1113: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The beacon the finder hears now: its search is run at once instead of on its next
        // one-second tick.
        private static Beacon HeardBeacon(SE_Finder fs)
        {
            fs.m_updateBeaconTimer = 1.01f;
            fs.UpdateStatusEffect(0f);
            return fs.m_beacon;
        }
    }
}
