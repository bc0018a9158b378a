/*
 * Two coroutine self-tests run here, and both keep a failure count that Check increments by ref.
 * Both are bracketed by ErrStart/ErrStop and Clear/Rows, and both yield W pauses between game
 * actions. Run makes four bows that differ only in global or local damage affixes and reads their
 * tooltip numbers through DamageProbe and GetSum. It then compares those numbers with a
 * high-damage sword equipped and with the rare bow worn, and takes tooltip screenshots while a
 * Harmony prefix holds UITooltip.LateUpdate. RunTome checks the tome and earring cells, first
 * without MagicPlugin and then with MagicSlots predicates that treat the wishbone as the tome and
 * the demister as the earring.
 */
using System;
using System.Collections;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // --- damage display: global and local damage affixes on bows, and their tooltips ---
        public static IEnumerator Run(Player p)
        {
            // The ErrStart window stays open through every step below and is closed and reported
            // by ErrStop in the last line.
            ErrStart();
            int bad = 0;

            Clear(p);
            // The flat finesse row set here stays in force for every probe, and the empty Rows()
            // call at the end takes it away again.
            Rows(new Mod(Stat.AttrFinesse, 120f) { Form = Form.Flat });

            yield return W(0.3f);
            // The second and third Bow arguments are the global and local damage fractions, so
            // 0.08 means +8% all damage. Failures inside Bow are added to bad through the ref.
            var plain = Bow(p, 0f, 0f, ItemRarity.Common, ref bad);                 // no affix
            var m8 = Bow(p, 0.08f, 0f, ItemRarity.Magic, ref bad);                     // magic, +8% all damage
            var m30 = Bow(p, 0.30f, 0f, ItemRarity.Rare, ref bad);                     // rare, +30% all damage
            var m25loc = Bow(p, 0f, 0.25f, ItemRarity.Magic, ref bad);                  // magic, +25% bow damage
            yield return W(0.4f);
            // Every later step dereferences the bows, so if any of them is missing, one failure is
            // recorded and the whole damage and display part is skipped.
            if (plain == null || m8 == null || m30 == null || m25loc == null)
            {
                Check(false, "no bows", ref bad);
            }
            else
            {
                // Stats are recomputed before probing so the tooltip numbers reflect the current
                // rows. Without Progress.Current, the recompute is skipped.
                Progress.Current?.RecomputeStats(); yield return W(0.2f);
                string a = ItemTooltip.DamageProbe(plain), b = ItemTooltip.DamageProbe(m8),
                    c = ItemTooltip.DamageProbe(m30), d = ItemTooltip.DamageProbe(m25loc);
                Line("  plain: " + a); Line("  magic +8% global: " + b);
                Line("  rare +30% global: " + c); Line("  local +25% item damage: " + d);
                (int aS, int aE) = GetSum(a);
                (int bS, int bE) = GetSum(b);
                (int cS, int cE) = GetSum(c);
                int dS = GetSum(d).Item1;
                // Global affixes may only move the bonus part. If the plain bow shows 40, the
                // magic and rare bows must show exactly 40 as their own total as well.
                Check(aS > 0 && bS == aS && cS == aS, string.Format(
                    "global affixes leave the bow's own total as it is: {0} / {1} / {2} (expected equal)",
                    aS, bS, cS), ref bad);
                Check(aE == 0 && bE > aE && cE > bE, string.Format(
                    "global affixes grow the green bonus of an unworn bow: {0} -> {1} -> {2} (expected growing)",
                    aE, bE, cE), ref bad);
                // A local affix scales the base itself. For a plain total of 40, about 50 is
                // expected, and up to 2 off is tolerated for rounding.
                Check(Mathf.Abs(dS - aS * 1.25f) <= 2, string.Format(
                    "local +25% item damage changes the base: {0} -> {1} (expected ~{2})", aS, dS,
                    Mathf.RoundToInt(aS * 1.25f)), ref bad);
                // The sum of own total and bonus must rise strictly from plain to magic to rare,
                // for example 40 < 43 < 52.
                Check(aS + aE < bS + bE && bS + bE < cS + cE, string.Format(
                    "damage before attribute factor: {0} / {1} / {2} (expected growing)",
                    aS + aE, bS + bE, cS + cE), ref bad);

                // GiveRaw can return null, and in that case the sword comparison is skipped
                // without counting a failure.
                ItemDrop.ItemData raw = GiveRaw(p, "SwordIron");
                if (raw != null)
                {
                    // A hand-built envelope with one character-target prefix affix and one raw mod
                    // of value 0.5, the +50% named in the check message.
                    GearEnvelope env = new GearEnvelope {
                        Guid = Guid.NewGuid().ToString("N"), Origin = "selftest", ItemLevel = 60,
                        Affixes = { new GearEnvelope.Affix {
                            Def = "tree.damagepct.w", Tier = "T4", Place = LootCatalog.Place.Prefix,
                            Target = LootCatalog.Target.Character,
                            Mods = { new GearEnvelope.RawMod { Stat = 12, Form = 2,
                                Value = 0.5f, Rolled = 50f } } } } };
                    // Write, Rarity.Set and Invalidate all run before EquipItem, so the sword is
                    // in its final state when it is put in hand.
                    env.Write(raw);
                    Rarity.Set(raw, ItemRarity.Magic);
                    ItemAffixes.Invalidate(raw);
                    p.EquipItem(raw);
                    yield return W(0.6f);
                    Progress.Current?.RecomputeStats(); yield return W(0.3f);
                    (int s2, int e2) = GetSum(ItemTooltip.DamageProbe(plain));
                    // The plain bow is probed again while the sword is held. Its own total must
                    // match exactly and its bonus to within 1, so the sword's +50% must not show
                    // up on it.
                    Check(s2 == aS && Mathf.Abs(e2 - aE) <= 1, string.Format(
                        "with a +50% damage sword in hand, the plain bow: {0} +{1} (expected {2} +{3}: " +
                        "the bow takes the sword off)", s2, e2, aS, aE), ref bad);
                    p.UnequipItem(raw, false);
                    yield return W(0.4f);
                }

                // The worn rare bow must report the same numbers as when it was unworn: the own
                // total exactly and the bonus to within 1.
                p.EquipItem(m30); yield return W(0.6f);
                Progress.Current?.RecomputeStats(); yield return W(0.3f);
                (int s3, int e3) = GetSum(ItemTooltip.DamageProbe(m30));
                Check(s3 == cS && Mathf.Abs(e3 - cE) <= 1, string.Format(
                    "rare bow worn: {0} +{1}, unworn {2} +{3} (expected the same)", s3, e3, cS, cE), ref bad);
                p.UnequipItem(m30, false); yield return W(0.4f);

                // --- display ----------------------------------------------------------------------
                Progress.Current?.RecomputeStats();
                // After Show, visibility and a non-empty player grid are polled every 0.2 s for up
                // to 4 s. After that the steps go on whether or not the grid filled.
                InventoryGui.instance?.Show(null);
                float t = 0f;
                while (t < 4f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid != null
                                   && InventoryGui.instance.m_playerGrid.m_elements.Count > 0))
                {
                    yield return W(0.2f); t += 0.2f;
                }
                yield return W(0.6f);
                var grid = InventoryGui.instance.m_playerGrid;
                // hover-freeze: Valheim's UITooltip.LateUpdate rebuilds the tip text every frame
                // and (re)opens it AFTER our show, so a local-click screenshot is a coin flip
                var holder = new Harmony("pov.selftest.tips1023");
                try
                {
                    holder.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                        prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                    sgFreeze = true;
                }
                catch (Exception ex) { Line("  ! patch: " + ex.Message); }
                // The finally block clears the flag, hides the tip and unpatches when the loop
                // ends. It also runs when the enumerator is disposed early, so the prefix does not
                // stay installed.
                try
                {
                foreach (var sg in new[] {
                             (m: m8, tag: "magic"), (m: m30, tag: "rare"),
                             (m: m25loc, tag: "local") })
                {
                    UITooltip.HideTooltip();
                    yield return W(0.2f);
                    int tries = 0;
                    // SgShow is tried at most three times, until the tooltip object is active in
                    // the hierarchy. The shot is taken even if it never becomes active.
                    while (tries++ < 3 && !(UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeInHierarchy))
                        yield return SgShow(grid, sg.m);
                    // The screenshot names follow the tags, giving tips1023-magic, tips1023-rare
                    // and tips1023-local.
                    yield return Shot("tips1023-" + sg.tag, 0.4f);
                }
                }
                finally
                {
                    sgFreeze = false;
                    UITooltip.HideTooltip();
                    holder.UnpatchSelf();
                }
                InventoryGui.instance?.Hide(); yield return W(0.3f);
            }

            // The character and rows are reset before the summary line, which prints OK only when
            // no check failed.
            Clear(p);
            Rows();
            Line("  tips1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // --- tome and earring cells (MagicPlugin coexistence) ---
        public static IEnumerator RunTome(Player p)
        {
            int bad = 0;
            ErrStart();
            Clear(p);
            Rows();
            yield return W(0.3f);

            Inventory inv = p.GetInventory();
            // MagicPlugin's presence is read from BepInEx's loaded plugin table by its key, not
            // from MagicSlots.
            bool magic = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("blacks7ar.MagicPlugin");
            // Predicates left over from an earlier run are cleared, so the first half sees only a
            // real MagicPlugin.
            MagicSlots.FakeEarring = null;
            MagicSlots.FakeTome = null;

            if (magic)
            {
                Line("  MagicPlugin is installed here: the 'no mod' half is skipped");
            }
            else
            {
                // without MagicPlugin both cells stay shut and the wishbone goes to the game's utility slot
                ItemDrop.ItemData wish = GiveRaw(p, "Wishbone");
                // Without the plugin, both cells must be closed and the wishbone must route to the
                // game's UtilityWishbone slot.
                Check(!MagicSlots.HasTome && !MagicSlots.HasEarring
                    && !State.Enabled(p, Slot.Tome) && !State.Enabled(p, Slot.Earring)
                    && State.UtilitySlotFor(wish) == Slot.UtilityWishbone,
                    string.Format("without MagicPlugin: tome cell {0}, earring cell {1}, the wishbone " +
                                  "goes to {2} (expected False, False, UtilityWishbone)",
                        State.Enabled(p, Slot.Tome), State.Enabled(p, Slot.Earring),
                        State.UtilitySlotFor(wish)), ref bad);
                Clear(p);
            }

            Vector2i ring0 = EquipRows.Pos(inv, Slot.Ring0), ring9 = EquipRows.Pos(inv, Slot.Ring9),
                tome = EquipRows.Pos(inv, Slot.Tome), earring = EquipRows.Pos(inv, Slot.Earring);
            // The saved layout must keep the tome just right of Ring9 on the same row, with the
            // earring right after it. If Ring9 is at (5,3), the tome must be at (6,3) and the
            // earring at (7,3).
            Check(62 < 8 * inv.m_width && ring9.y == tome.y && tome.x == ring9.x + 1
               && earring.x == tome.x + 1, string.Format(
                "saved cells unchanged: Ring0 #{0} at {1}, Ring9 #{2} at {3}, tome #{4} at {5}, " +
                "earring #{6} at {7}, rows {8}x{9}",
                (int)Slot.Ring0, ring0, (int)Slot.Ring9, ring9, (int)Slot.Tome, tome,
                (int)Slot.Earring, earring, 8, inv.m_width), ref bad);

            // stand-ins for MagicPlugin's checks: the wishbone is the tome, the demister the earring
            MagicSlots.FakeTome = it => State.Prefab(it) == "Wishbone";
            MagicSlots.FakeEarring = it => State.Prefab(it) == "Demister";
            // The finally block clears both predicates even if the coroutine stops partway, so no
            // later test sees them.
            try
            {
                yield return W(0.3f);
                ItemDrop.ItemData wish2 = GiveRaw(p, "Wishbone"), demister = GiveRaw(p, "Demister");
                ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze"), belt = GiveRaw(p, "BeltStrength");
                // Each item is checked against each cell. Only the wishbone fits the tome cell and
                // only the demister fits the earring cell. The wishbone must also be refused by
                // UtilityWishbone and must not count as a belt.
                Check(State.Enabled(p, Slot.Tome) && State.Enabled(p, Slot.Earring)
                   && State.Accepts(Slot.Tome, wish2) && !State.Accepts(Slot.Tome, demister)
                   && !State.Accepts(Slot.Tome, sword) && !State.Accepts(Slot.Tome, belt)
                   && State.Accepts(Slot.Earring, demister) && !State.Accepts(Slot.Earring, wish2)
                   && !State.Accepts(Slot.UtilityWishbone, wish2) && !State.IsBelt(wish2),
                    string.Format(
                        "with MagicPlugin: cells open {0}/{1}; tome cell takes the tome {2}, the earring " +
                        "{3}, a sword {4}, a belt {5}; earring cell takes the earring {6} (expected " +
                        "True/True; True, False, False, False; True)",
                        State.Enabled(p, Slot.Tome), State.Enabled(p, Slot.Earring),
                        State.Accepts(Slot.Tome, wish2), State.Accepts(Slot.Tome, demister),
                        State.Accepts(Slot.Tome, sword), State.Accepts(Slot.Tome, belt),
                        State.Accepts(Slot.Earring, demister)), ref bad);

                // equipping: both land in their cells instead of the game's utility slot
                p.EquipItem(wish2);
                yield return W(0.4f);
                p.EquipItem(demister);
                yield return W(0.6f);
                // ReferenceEquals requires the exact given instances in the cells, and neither of
                // them may also occupy p.m_utilityItem.
                Check(ReferenceEquals(Cells.At(p, Slot.Tome), wish2) && ReferenceEquals(Cells.At(p, Slot.Earring), demister)
                   && !ReferenceEquals(p.m_utilityItem, wish2) && !ReferenceEquals(p.m_utilityItem, demister),
                    "equipped: tome cell " + State.Prefab(Cells.At(p, Slot.Tome)) + ", earring cell " +
                    State.Prefab(Cells.At(p, Slot.Earring)) + ", game's utility slot " +
                    State.Prefab(p.m_utilityItem) + " (expected Wishbone, Demister, not them)", ref bad);

                // the tome's equip effect and its eitr regeneration count from the cell
                StatusEffect ef = wish2.m_shared.m_equipStatusEffect;
                // An item without an equip effect passes. Otherwise, the effect must be active on
                // the character while the item sits in the tome cell.
                Check(ef == null || p.GetSEMan().HaveStatusEffect(ef.NameHash()),
                    "the tome's equip effect " + (ef != null ? ef.name : AgNone) + " is on the character: "
                    + (ef == null || p.GetSEMan().HaveStatusEffect(ef.NameHash())), ref bad);
                // The shared regen modifier is raised by 0.25 just long enough to read the
                // character's total and is then restored. A rise from 1.0 to 1.25 shows that the
                // cell item is counted.
                float eitr0 = p.GetEquipmentEitrRegenModifier(), rmod = wish2.m_shared.m_eitrRegenModifier;
                wish2.m_shared.m_eitrRegenModifier = rmod + 0.25f;
                float eitr1 = p.GetEquipmentEitrRegenModifier();
                wish2.m_shared.m_eitrRegenModifier = rmod;
                Check(Mathf.Abs((eitr1 - eitr0) - 0.25f) < 0.001f, string.Format(
                    "eitr regeneration from the tome cell: +{0:0.###} (expected +0.25)", eitr1 - eitr0), ref bad);

                // equipped again from its own cell: back in the backpack
                p.EquipItem(wish2);
                yield return W(0.4f);
                Check(Cells.At(p, Slot.Tome) == null && inv.ContainsItem(wish2) && !EquipRows.InRows(inv, wish2),
                    "equipped again from its cell: tome cell " + State.Prefab(Cells.At(p, Slot.Tome))
                    + ", in the backpack " + (inv.ContainsItem(wish2) && !EquipRows.InRows(inv, wish2)) +
                    " (expected none, True)", ref bad);

                // MagicPlugin gone: the earring leaves its cell for the backpack
                MagicSlots.FakeEarring = null;
                MagicSlots.FakeTome = null;
                if (!magic)
                {
                    EquipRows.Tick(p);
                    yield return W(0.5f);
                    Check(!State.Enabled(p, Slot.Earring) && Cells.At(p, Slot.Earring) == null
                       && inv.ContainsItem(demister), string.Format(
                        "MagicPlugin gone: earring cell open {0}, holds {1}, the earring kept {2} " +
                        "(expected False, none, True)",
                        State.Enabled(p, Slot.Earring), State.Prefab(Cells.At(p, Slot.Earring)),
                        inv.ContainsItem(demister)), ref bad);
                }
            }
            finally
            {
                MagicSlots.FakeEarring = null;
                MagicSlots.FakeTome = null;
            }
            // The predicates are already cleared by finally, and here the character and rows are
            // reset before the summary.
            Clear(p);
            Rows();
            Line("  tomes: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
