/*
 * Runs two in-game checks and a tooltip display helper as coroutines, each yielding to let game
 * frames pass between setup and measurement. Tear1201Step gives items to the player, rolls them
 * with fixed seeds, and checks the duplicating currency in order: its catalogue entry, its drop
 * rate, an exact copy of a rare sword, the copy's locks, the items it refuses, and a full bag.
 * TearHold forces the tooltip of one bag item open for a set time. TearDamage1208Step checks
 * freshly rolled jewel values, then places jewels in three tree sockets and compares the
 * damage-taken multiplier after each placement. Both checks reset acBad, report through Ac, and
 * print a summary line with the failure count and ErrStop's result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The steps run in a fixed order because some depend on earlier ones: the full-bag test
        /// reuses the rare sword `source`, and later checks on `copy` build on the punch and sigil
        /// steps before them.
        /// </summary>
        static IEnumerator Tear1201Step(Player p)
        {
            ErrStart(); acBad = 0;
            Clear(p); Rows();
            // The arena wait comes before the try block because C# forbids `yield return` inside a
            // try that has a catch clause.
            yield return ToArena(p);
            Inventory inv = p.GetInventory();
            try
            {
                ItemDrop.ItemData tearItem = GiveRaw(p, "PT_TearOfTheNameless");
                bool asItem = tearItem != null && Runes.IsCurrency(tearItem) && RuneActions.Targets("PT_TearOfTheNameless");
                Ac(asItem, "the Tear is an item, a currency, used on an item");
                bool inKeepers = !LootFilter.On || LootFilter.Of(tearItem) == LootFilter.Group.UberRare;
                Ac(inKeepers, "the loot filter puts it into its dearest group of things: " + LootFilter.Of(tearItem));
                LootCatalog.CurrencyDef tear = LootCatalog.Currency.Find(c => c.Id == "PT_TearOfTheNameless");
                List<LootCatalog.CurrencyDef> otherRunes = LootCatalog.Currency.FindAll(c =>
                    c.Family == "runes" && c.Id != "PT_TearOfTheNameless" && c.Weight > 0f);
                // A global drop needs no sources and a minimum level of 0. The Tear's weight must
                // also be below every other weighted rune's weight, and its tier must equal their
                // highest tier. If no other rune has weight, `Min` throws and the catch below
                // counts one failure.
                bool alone = tear != null && tear.Family == "runes" && tear.Sources.Length == 0 &&
                    tear.MinLevel == 0 && tear.Weight > 0f && tear.Weight < otherRunes.Min(c => c.Weight) &&
                    tear.Tier == otherRunes.Max(c => c.Tier);
                Ac(alone, string.Format(
                    "catalogue: a global drop, the lowest weight of the runes ({0} against {1}), on their top tier {2}",
                    tear?.Weight, otherRunes.Min(c => c.Weight), tear?.Tier));

                // Counts Tears among the rewards of 20000 simulated boss events at level 60. The
                // seeded generator makes the draws repeat from run to run.
                LootDrops.Context bg = new LootDrops.Context { Level = 60, Source = "boss" };
                int behind = 0;
                System.Random bgr = new System.Random(7);
                for (int i = 0; i < 20000; i++)
                    behind += LootDrops.EventRewards("mirror-reflection", bg, bgr).Count(r =>
                        r.Prefab != null && r.Prefab.name == "PT_TearOfTheNameless");
                float bgChance = LootCatalog.Tables.Find(t => t.Id == "mirror-tear")?.Chance ?? 0f;
                // The count must be above zero and below three times the expected number. For
                // example, at a 0.5% chance the expected count is 100, so up to 299 passes. A
                // missing "mirror-tear" table gives a chance of 0, which fails the check.
                Ac(bgChance > 0f && behind > 0 && behind < 20000 * bgChance * 3,
                    string.Format("behind the glass: one more roll at {0:0.##}% when the Reflection falls ({1} in 20000)",
                        bgChance * 100f, behind));

                ItemDrop.ItemData source = GiveRaw(p, "SwordIron");
                // Clears the `pt.unid` key, which `plain2` below sets to be refused as
                // unidentified, so that this sword can be a valid target.
                source.m_customData.Remove("pt.unid");
                string line;
                Ac(LootRoller.Generate(source, 60, ItemRarity.Rare, 0f, new System.Random(3), "selftest", out line),
                    "a rare iron sword of level 60: " + (line ?? jrp(source)));
                // Quality 3, half durability and two sockets are values an item would not have by
                // default, so the comparisons at 76 and 80 show that each one was carried over.
                source.m_quality = 3;
                source.m_durability = source.GetMaxDurability() * 0.5f;
                source.m_customData["pt.sockets"] = "rr";
                // Takes the first non-Blight sigil. `First` throws if there is none, and the catch
                // counts that as a failure.
                string sHold = ItemSockets.Sigils.First(s => !s.Blight).Id;
                Ac(ItemSockets.Insert(source, sHold) && ItemSockets.HasSigils(source),
                    "it has two sockets and a sigil in one: " + sHold);

                Ac(RuneActions.CanTarget("PT_TearOfTheNameless", source), "the Tear is offered on it");
                // The bag count is taken just before Apply so that it shows exactly one new item,
                // with nothing consumed or merged.
                int before = inv.GetAllItems().Count;
                string why, has;
                bool ok = RuneActions.Apply("PT_TearOfTheNameless", source, out why, out has, inv);
                // `LastResult` is read at once, because every later Apply call replaces it.
                ItemDrop.ItemData copy = RuneActions.LastResult;
                Ac(ok && copy != null && copy != source && inv.GetAllItems().Contains(copy)
                    && inv.GetAllItems().Count == before + 1, "the Tear leaves a second item in the bag: " + (has ?? why));
                if (copy != null)
                {
                    Ac(copy.m_dropPrefab == source.m_dropPrefab && Rarity.Of(copy) == ItemRarity.Rare &&
                        RolledLine(copy) == RolledLine(source) && copy.m_quality == source.m_quality &&
                        copy.m_durability == source.m_durability,
                        "the same base, rarity, level, properties with their numbers, quality and wear: " + jrp(copy));
                    // Socket kinds must match, but only the original keeps a sigil. The copy's
                    // sockets start empty.
                    Ac(ItemSockets.Kinds(copy) == ItemSockets.Kinds(source) && !ItemSockets.HasSigils(copy) && ItemSockets.HasSigils(source),
                        "the same sockets, empty: the sigil stays in the original");
                    Ac(GearEnvelope.Of(copy).Guid != GearEnvelope.Of(source).Guid && !String.IsNullOrEmpty(GearEnvelope.Of(copy).Guid),
                        "the copy has an identity of its own");
                    Ac(ItemReflected.Is(copy) && !ItemReflected.Is(source) && !ItemCorruption.Is(copy) &&
                        ItemTooltip.ReflectedProbe(copy) && !ItemTooltip.ReflectedProbe(source),
                        "the copy is «Reflected» in its tooltip, the original is not, neither is corrupted");

                    // None of these runes, including a second Tear, may be offered on the copy.
                    // Any rune that is offered gets named in the message.
                    List<string> offers = new[] { "PT_TearOfTheNameless", "PT_GreatRuneOfFate", "PT_GreatRuneOfOblivion", "PT_RuneOfAscent", "PT_RuneOfCorruption", "PT_RuneOfCrimsonSeal", "PT_GreatRuneOfFirstEssence", "PT_EssenceOfFire" }
                        .Where(r => RuneActions.CanTarget(r, copy)).ToList();
                    // The copy's properties are saved before both Apply calls so that any change
                    // they make shows up in the equality check.
                    string kopieBefore = RolledLine(copy);
                    bool kopieTear = RuneActions.Apply("PT_TearOfTheNameless", copy, out why, out string kopieHas, inv);
                    bool kopieRune = RuneActions.Apply("PT_GreatRuneOfFate", copy, out string kopieRuneWhy, out kopieHas, inv);
                    Ac(offers.Count == 0 && !kopieTear && !kopieRune && RolledLine(copy) == kopieBefore,
                        "no rune touches its properties, a second Tear either: «" + why + "», «" + kopieRuneWhy + "»" +
                        (offers.Count > 0 ? " offered: " + string.Join(",", offers.ToArray()) : ""));

                    // The generator, the anvil and the enchanter must all give the same refusal
                    // text, `ItemLock.Why(copy)`, so that one lock rule covers all three.
                    Ac(!LootRoller.AddAffix(copy, null, null, 0f, new System.Random(1), out string why4) &&
                        why4 == ItemLock.Why(copy),
                        "the generator refuses a property too: " + why4);
                    // An empty glyph list and a suffix-removal glyph must both be refused at
                    // quality level 5.
                    Craft.Plan removeCopy = Craft.Prepare(copy, new string[0], 5, RcPlain);
                    Craft.Plan removeTn = Craft.Prepare(copy, new[] { "PT_GlyphUnbindSuffix" }, 5, RcPlain);
                    Ac(!removeCopy.Ok && !removeTn.Ok && removeCopy.Why == ItemLock.Why(copy),
                        "the anvil refuses to forge it or to remove a property: " + removeCopy.Why);
                    string why5 = Enchants.Why(p, copy, null, 0);
                    Ac(why5 == ItemLock.Why(copy), "it cannot be enchanted: " + why5);

                    // The socket punch is meant to be allowed on the copy, even though its
                    // properties are locked.
                    bool copyPunchable = RuneActions.CanTarget("PT_RunicPunch", copy);
                    string kinds = ItemSockets.Kinds(copy);
                    bool punched = RuneActions.Apply("PT_RunicPunch", copy, out string key, out string done, inv);
                    Ac(copyPunchable && punched, "a punch works on its sockets: «" + kinds + "» -> «" +
                        ItemSockets.Kinds(copy) + "» " + (done ?? key));
                    // Whatever the punch left, it gets one socket for the sigil below if it has none.
                    if (ItemSockets.Count(copy) == 0) copy.m_customData["pt.sockets"] = "r";
                    // Picks a second sigil that differs from `sHold` and fits the copy, so the
                    // swap below can be seen. If no sigil qualifies, `First` throws.
                    string sHeld = ItemSockets.Sigils.First(s => !s.Blight && s.Id != sHold
                        && ItemSockets.CanInsert(copy, s.Id)).Id;
                    // A sigil takes its socket, and a second one replaces it in place.
                    Ac(RuneActions.CanTarget(sHold, copy) && ItemSockets.Insert(copy, sHold) &&
                        ItemSockets.InsertAt(copy, sHeld, 0, true, out string turned) && turned == sHold &&
                        ItemSockets.Contents(copy)[0] == sHeld,
                        "a sigil goes into its socket and another replaces it: " + sHold + " -> " + sHeld);
                    // Raising quality and opening a phantom socket are expected to stay allowed,
                    // unlike adding or removing properties.
                    Craft.Plan editCopy = Craft.Prepare(copy, new[] { "PT_GlyphBrokkr" }, 5, RcPlain);
                    Craft.Plan phantomCopy = Craft.Prepare(copy, new[] { "PT_GlyphVoid" }, 5, RcPlain);
                    Ac(editCopy.Ok && phantomCopy.Ok, "the anvil raises its quality (Glyph of Brokkr) and opens a phantom socket (Glyph of the Void): " +
                        (editCopy.Why ?? phantomCopy.Why ?? "both offered"));
                    // The same Lord's Brands are offered on the copy as on the original.
                    List<string> brandsCopy = ItemAscension.Targets.Keys.Where(b => RuneActions.CanTarget(b, source)).ToList();
                    List<string> brandsOld = ItemAscension.Targets.Keys.Where(b => RuneActions.CanTarget(b, copy)).ToList();
                    // The same brands must be offered in the same order, and at least one must be
                    // offered.
                    Ac(brandsCopy.Count > 0 && brandsCopy.SequenceEqual(brandsOld),
                        "a Lord's Brand ascends it as it does the original: " + brandsCopy.Count + " brands offered on both");
                    if (brandsOld.Count > 0)
                    {
                        string kopieBig = RolledLine(copy);
                        // Applying a brand must keep the Reflected mark.
                        Ac(RuneActions.Apply(brandsOld[0], copy, out string brandWhy, out string brandHas, inv) &&
                            ItemReflected.Is(copy),
                            brandsOld[0] + " applies, the item stays reflected: " + (brandHas ?? brandWhy));
                    }
                    Ac(Disenchant.Can(copy), "it can be turned to dust");
                    // The original must still accept runes and a second Tear, which shows it was
                    // not locked along with the copy.
                    Ac(RuneActions.CanTarget("PT_TearOfTheNameless", source) && RuneActions.CanTarget("PT_GreatRuneOfFate", source),
                        "the original is as it was: runes and another Tear still take it");
                }

                // A magic sword and an unrolled chest piece check that the Tear copies lower
                // rarities too. The chest is never passed to the generator, so it is expected to
                // count as Common.
                ItemDrop.ItemData magic = GiveRaw(p, "SwordIron");
                magic.m_customData.Remove("pt.unid");
                LootRoller.Generate(magic, 60, ItemRarity.Magic, 0f, new System.Random(4), "selftest", out line);
                ItemDrop.ItemData armour = GiveRaw(p, "ArmorIronChest");
                armour.m_customData.Remove("pt.unid");
                bool okMagic = RuneActions.Apply("PT_TearOfTheNameless", magic, out why, out line, inv);
                ItemDrop.ItemData magicCopy = RuneActions.LastResult;
                bool okArmour = RuneActions.Apply("PT_TearOfTheNameless", armour, out string whyArmour, out line, inv);
                ItemDrop.ItemData armourCopy = RuneActions.LastResult;
                Ac(okMagic && magicCopy != null && Rarity.Of(magicCopy) == ItemRarity.Magic &&
                    RolledLine(magicCopy) == RolledLine(magic) && ItemReflected.Is(magicCopy),
                    "a magic item is reflected as it is: " + (why ?? jrp(magicCopy)));
                Ac(okArmour && armourCopy != null && armourCopy.m_dropPrefab == armour.m_dropPrefab &&
                    Rarity.Of(armourCopy) == ItemRarity.Common && ItemReflected.Is(armourCopy),
                    "a common piece of armour is reflected too: " + (whyArmour ?? "Iron chest"));
                // Both copies are taken out of the bag right away, so they do not add to the
                // counts or take up slots in the checks that follow.
                if (magicCopy != null) inv.RemoveItem(magicCopy);
                if (armourCopy != null) inv.RemoveItem(armourCopy);
                // What is not to be reflected is refused, each with its reason.
                ItemDrop.ItemData unique = GiveRaw(p, "PT_Unique_Sword");
                // The unique may be null. The loop below counts a null as a failure instead of
                // skipping it.
                if (unique != null) { LootAffixes.EnsureRolled(unique); unique.m_customData.Remove("pt.unid"); }
                ItemDrop.ItemData corrupted = GiveRaw(p, "SwordIron");
                corrupted.m_customData.Remove("pt.unid");
                LootRoller.Generate(corrupted, 60, ItemRarity.Rare, 0f, new System.Random(5), "selftest", out line);
                ItemCorruption.Set(corrupted);
                ItemDrop.ItemData plain2 = GiveRaw(p, "SwordIron");
                LootRoller.Generate(plain2, 60, ItemRarity.Rare, 0f, new System.Random(6), "selftest", out line);
                // This sword is rolled first and then marked unidentified, so the only reason to
                // refuse it is the mark.
                plain2.m_customData["pt.unid"] = "1";
                ItemDrop.ItemData jewel = GiveRaw(p, Jewels.Bases[0].Id);
                ItemDrop.ItemData junk = GiveRaw(p, "Wood");
                ItemDrop.ItemData rune = GiveRaw(p, "PT_GreatRuneOfFate");
                int before2 = inv.GetAllItems().Count;
                List<string> whys = new List<string>();
                bool any = false;
                // Every item in this list must be refused. The bag count before and after shows
                // that no refused attempt left a copy.
                foreach (ItemDrop.ItemData it in new[] { unique, corrupted, plain2, jewel, junk, rune })
                {
                    if (it == null) { any = true; whys.Add("no item"); continue; }
                    // Because of `||`, Apply runs only when CanTarget already said no. This checks
                    // that Apply refuses the item by itself, not only that the Tear is left out of
                    // the offers.
                    any |= RuneActions.CanTarget("PT_TearOfTheNameless", it) || RuneActions.Apply("PT_TearOfTheNameless", it, out line, out string h, inv);
                    whys.Add(RuneActions.WhyNot("PT_TearOfTheNameless", it));
                }
                // `Distinct` keeps one copy of each reason, since several items can be refused for
                // the same cause.
                Ac(!any && inv.GetAllItems().Count == before2, "unique, corrupted and unidentified items, a jewel, wood and a rune cast no reflection: " +
                    string.Join(" | ", whys.Distinct().ToArray()));
                // A full bag: refused, and nothing was made.
                List<ItemDrop.ItemData> filler = new List<ItemDrop.ItemData>();
                int fillGuard = 0;
                // Fills the bag with swords until no slot is empty. The loop stops after 200
                // gifts, or sooner if a gift returns null.
                while (inv.HaveEmptySlot() && fillGuard++ < 200)
                {
                    ItemDrop.ItemData f = GiveRaw(p, "SwordIron");
                    if (f == null) break;
                    filler.Add(f);
                }
                int before3 = inv.GetAllItems().Count;
                // `source` is still a valid target, as the check at 138 showed, so here a refusal
                // can only come from the full bag.
                bool filled = RuneActions.Apply("PT_TearOfTheNameless", source, out string whyFull, out line, inv);
                Ac(!inv.HaveEmptySlot() && !filled && inv.GetAllItems().Count == before3,
                    "a full bag: refused, nothing made: " + whyFull);
            }
            catch (Exception e) { acBad++; Line("  FAIL exception: " + e); }
            Clear(p); Rows();
            Line("  tear1201: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Must be started while the inventory screen is open, because it reads the player grid
        /// from `InventoryGui.instance`.
        /// </summary>
        static IEnumerator TearHold(ItemDrop.ItemData it, float seconds)
        {
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            Inventory inv = grid.GetInventory();
            int width = inv.GetWidth();
            UITooltip tip = null;
            UITooltip.HideTooltip();
            // Waits one frame after hiding any open tooltip, so the old one is gone before a new
            // one is built.
            yield return null;
            // The grid elements are laid out row by row. Index i maps to column `i % width` and
            // row `i / width`; for example, with width 8, index 10 is cell (2, 1).
            for (int i = 0; i < grid.m_elements.Count; i++)
                if (inv.GetItemAt(i % width, i / width) == it) { tip = grid.m_elements[i].m_tooltip; break; }
            if (tip == null) { Line("  ! no cell for " + it.m_shared.m_name); yield break; }
            // `step` records how far the setup got. If something throws, the error message names
            // the last stage reached, and the final log line shows the whole trail.
            string step = "create";
            try
            {
                // `CreateItemTooltip` is called through Harmony's `AccessTools` reflection. An
                // exception thrown inside it arrives wrapped, which is why the catch reports
                // `InnerException`.
                AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip", null, null).Invoke(grid, new object[] { it, tip });
                step = "hover";
                // From here on, the component is turned back on at every exit: at 239 when no
                // tooltip was made, and at 247 after the hold.
                tip.enabled = false;
                tip.OnHoverStart(tip.gameObject);
                step = "tip " + (UITooltip.m_tooltip != null) + " prefab " + (tip.m_tooltipPrefab != null) + " text " + (tip.m_text ?? "").Length + " topic " + tip.m_topic;
                if (UITooltip.m_tooltip != null)
                {
                    UITooltip.m_tooltip.SetActive(true);
                    step += " place";
                    // Lay it beside the cell's top right corner.
                    Vector3[] corners = new Vector3[4];
                    ((RectTransform)tip.transform).GetWorldCorners(corners);
                    // `GetWorldCorners` fills corners in the order bottom-left, top-left,
                    // top-right, bottom-right, so `corners[2]` is the cell's top right. The
                    // tooltip is moved right from there by `GbClear`.
                    UITooltip.m_tooltip.transform.position = corners[2] + new Vector3(GbClear, 0f, 0f);
                    step += " clamp children " + UITooltip.m_tooltip.transform.childCount;
                    // Only the first child is clamped to the screen, and only if one exists.
                    if (UITooltip.m_tooltip.transform.childCount > 0)
                        global::Utils.ClampUIToScreen((RectTransform)UITooltip.m_tooltip.transform.GetChild(0).transform);
                    step += " refresh";
                    ItemTooltip.RefreshCurrent();
                    step += " done at " + UITooltip.m_tooltip.transform.position + " canvas " + (UITooltip.m_tooltip.GetComponentInParent<Canvas>() != null);
                }
            }
            catch (Exception ex) { Line("  ! tooltip hold failed at [" + step + "]: " + ex.GetType().Name + " " + (ex.InnerException ?? ex).Message + " @ " + ((ex.InnerException ?? ex).StackTrace ?? "").Split('\n').FirstOrDefault()); }
            Line("  tooltip of " + it.m_shared.m_name + ": " + step);
            if (UITooltip.m_tooltip == null) { tip.enabled = true; yield break; }
            // `unscaledTime` keeps the hold running for the full number of seconds, even if the
            // game's time scale is slowed or paused.
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until)
            {
                // The tooltip is turned back on every frame, so anything that hides it during the
                // hold is undone at once.
                if (UITooltip.m_tooltip != null && !UITooltip.m_tooltip.activeSelf) UITooltip.m_tooltip.SetActive(true);
                yield return null;
            }
            UITooltip.HideTooltip();
            tip.enabled = true;
        }

        static IEnumerator TearDamage1208Step(Player p)
        {
            ErrStart(); acBad = 0;
            Clear(p);
            yield return W(ArenaBumpsMax);
            Progress pr = Progress.Current;
            bool span = true;
            int count = 0;
            // Rolls 40 Tear jewels. Each one has its stored `pt.loot` data cleared before
            // `EnsureRolled`, so all the checks see newly rolled rows.
            for (int k = 0; k < 40; k++)
            {
                ItemDrop.ItemData e = Give(p, "PT_Jewel_TearOfTheMistMother");
                if (e == null) break;
                e.m_customData.Remove("pt.loot");
                LootAffixes.EnsureRolled(e);
                var rows = LootAffixes.Raw(e);
                LootAffixes.Rolled main = rows.FirstOrDefault(r => r.Id == LootAffixes.UniqueStat.Id);
                LootAffixes.Rolled corrupt = rows.FirstOrDefault(r => r.Id == LootAffixes.CorruptMagicEffect.Id);
                // A jewel counts only if it has exactly two rows: the unique stat and the
                // corrupted-magic effect.
                if (rows.Count == 2 && main != null && corrupt != null) count++;
                // The unique stat must fall between 0.0099 and 0.0301, which is 1% to 3% with a
                // small margin for float rounding. The effect row must be between 0 and 100. A
                // missing row clears `span`.
                if (main == null || main.Value < 0.0099f || main.Value > 0.0301f ||
                    corrupt == null || corrupt.Value < 0f || corrupt.Value > 100f)
                    span = false;
                if (k == 0)
                {
                    Mod m = LootAffixes.ModOf(main);
                    // Only the first jewel's row is checked for stat, form and source, and its
                    // tooltip rows are logged for reading.
                    Ac(m.Key == Stat.DamageTakenPct && m.Form == Form.More && m.From == AffixSource.CorruptedMagicJewels,
                        string.Format("the row: {0} {1} per {2} ({3})", m.Key, m.Form, m.From, main?.Ref));
                    Line("  tooltip rows: " + string.Join(" | ", ItemTooltip.AffixProbe(e)));
                }
                p.GetInventory().RemoveItem(e);
            }
            Ac(count == 40 && span, string.Format("40 fresh Tears: {0} with both rows, values in 1-3% and 0-100%: {1}",
                count, span));
            // Taking the three socket nodes with the lowest Ids, in Id order, means every run uses
            // the same sockets.
            List<Node> sockets = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket)
                .OrderBy(n => n.Id).Take(3).ToList();
            // Prefers the "str" jewel base. If none exists, it uses the first base.
            Jewels.Kind kind = Jewels.Bases.FirstOrDefault(k => k.Base == "str") ?? Jewels.Bases.FirstOrDefault();
            ItemDrop.ItemData tear2 = Give(p, "PT_Jewel_TearOfTheMistMother");
            List<ItemDrop.ItemData> mags = new List<ItemDrop.ItemData> { Give(p, kind.Id), Give(p, kind.Id) };
            Ac(sockets.Count == 3 && tear2 != null && mags.All(x => x != null), "setup: three sockets, a Tear, two base jewels");
            if (sockets.Count == 3 && tear2 != null && mags.All(x => x != null))
            {
                // Saves which sockets were already allocated, so the finally block deallocates
                // only the ones this test added.
                List<bool> had = sockets.Select(s => pr.Allocated.Contains(s.Id)).ToList();
                try
                {
                    // Allocates each socket and empties it, so the multiplier starts with nothing
                    // placed.
                    foreach (Node s in sockets) { pr.Allocated.Add(s.Id); Jewels.TakeOut(p, s.Id); }
                    // Seeds 21 and 22 give each magic jewel its own fixed roll. Both jewels are
                    // then corrupted, which is the state the Tear counts.
                    int seed = 21;
                    foreach (ItemDrop.ItemData e in mags)
                    {
                        e.m_customData.Remove("pt.unid");
                        e.m_customData.Remove("pt.gear");
                        LootRoller.Generate(e, 60, ItemRarity.Magic, 0f, new System.Random(seed++), "selftest", out string line2);
                        ItemCorruption.Set(e);
                    }
                    tear2.m_customData.Remove("pt.unid");
                    // Writes the Tear's rows directly, with the effect set to 0 and the stat's
                    // value set to `LumClipMax`, so the result depends only on the number of
                    // corrupted magic jewels placed.
                    tear2.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
                    {
                        new LootAffixes.Rolled { Id = LootAffixes.CorruptMagicEffect.Id, Value = 0f },
                        new LootAffixes.Rolled { Id = LootAffixes.UniqueStat.Id,
                            Ref = "DamageTakenPct|More||@CorruptedMagicJewels:1", Value = LumClipMax }
                    });
                    pr.RecomputeStats();
                    yield return W(ArenaBumpsMax);
                    // `m0` is the baseline before any jewel is placed. Dividing each later value
                    // by it removes every other source of damage taken.
                    float m0 = pr.Stats.MulOf(Stat.DamageTakenPct);
                    Jewels.Place(p, sockets[0].Id, Jewels.Gem.Of(tear2));
                    pr.RecomputeStats();
                    yield return W(ArenaBumpsMax);
                    float mT = pr.Stats.MulOf(Stat.DamageTakenPct);
                    Jewels.Place(p, sockets[1].Id, Jewels.Gem.Of(mags[0]));
                    pr.RecomputeStats();
                    yield return W(ArenaBumpsMax);
                    float m1 = pr.Stats.MulOf(Stat.DamageTakenPct);
                    Jewels.Place(p, sockets[2].Id, Jewels.Gem.Of(mags[1]));
                    pr.RecomputeStats();
                    yield return W(ArenaBumpsMax);
                    float m2 = pr.Stats.MulOf(Stat.DamageTakenPct);
                    int counted = GemEffects.CorruptMagicCount(pr);
                    // Each ratio must be within 0.001 of its target. The Tear alone should give 1,
                    // since no corrupted magic jewel is placed yet. One jewel should give 1.02,
                    // meaning 2% more damage taken, and two should give 1.04. `CorruptMagicCount`
                    // must also see exactly 2.
                    Ac(Mathf.Abs(mT / m0 - 1f) < .001f && Mathf.Abs(m1 / m0 - 1.02f) < .001f &&
                        Mathf.Abs(m2 / m0 - 1.04f) < .001f && counted == 2,
                        string.Format("damage taken ×: Tear alone {0:0.###}, one corrupted magic jewel {1:0.###}, two {2:0.###} (expected 1, 1.02, 1.04; counted {3})",
                            mT / m0, m1 / m0, m2 / m0, counted));
                }
                finally
                {
                    // The finally block also runs if the coroutine is stopped during one of the
                    // waits above, because disposing a C# iterator runs its pending finally
                    // blocks.
                    foreach (Node s in sockets) Jewels.TakeOut(p, s.Id);
                    // Sockets that were allocated before the test stay allocated. `AfterChange`
                    // then runs on the restored set.
                    for (int k = 0; k < sockets.Count; k++) if (!had[k]) pr.Allocated.Remove(sockets[k].Id);
                    pr.AfterChange();
                }
            }
            Clear(p);
            Line("  teardamage1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
