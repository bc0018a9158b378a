/*
 * Coroutine self-checks drive a live player through equipment, gem and sigil scenarios and print a
 * result line for each check. Each step starts error capture, resets the shared failure count and
 * clears the player before acting. Steps yield waits so that equipping and stat recalculation can
 * settle, then clear again and print a summary with the captured errors. The shroud step checks
 * low-health switching at 50% and 51% health and that moving a summoning gem off the board
 * dismisses its swarm. The siege-hammer step checks which catalogue affix rows fit which items'
 * tags and which tiers can roll, and the sigil step runs its sub-checks in sequence and writes the
 * collected text to a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Tools;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator ShroudStep(Player p)
    {
        ErrStart();
        // acBad is reset here so that the summary line at the end of the step reports only this
        // step's failures.
        acBad = 0;
        Clear(p);
        Rows();

        // Maximum health is captured before equipping, so the shroud's contribution is measured as
        // a difference rather than as an absolute value.
        float before = Progress.Current.Stats.Get(Stat.MaxHealthPct);
        // At 40% health the default threshold must not count as low; the unequip check at the end
        // of the shroud part returns to this same baseline.
        p.SetHealth(p.GetMaxHealth() * 0.40f);
        Ac(!Levels.IsLow(p), "default threshold leaves 40% above low health");
        ItemDrop.ItemData shroud = Give(p, "PT_Unique_ShroudHalfLiving");
        if (shroud != null) p.EquipItem(shroud);
        // Equipping does not take effect at once, so the stats are read only after this wait.
        yield return W(0.4f);
        StatSet equipped = Progress.Current.Stats;
        float addMax = equipped.Get(Stat.MaxHealthPct) - before;
        // The added maximum health is accepted between about 15% and 25% to absorb float rounding,
        // while the flat low-health threshold must be 0.50 within 0.001.
        Ac(shroud != null && p.IsItemEquiped(shroud) && addMax >= 0.149f && addMax <= 0.251f && Mathf.Abs(equipped.Flat(Stat.LowHealthThreshold) - 0.50f) < 0.001f, $"Shroud adds {addMax:P0} maximum health and sets its threshold to 50%");
        p.SetHealth(p.GetMaxHealth() * 0.50f);
        // Conditions are invalidated after every health change so that the next condition query
        // sees the new health.
        Conditions.Invalidate();
        // The boundary is inclusive: at exactly half health the player must count as low for its
        // own conditions and also for the low-life subject used on incoming hits.
        Ac(Levels.IsLow(p) && Conditions.Active(Condition.LowHealth, 0f) && TargetSubjects.Of(p).Fits(Subject.VsLowLife), "exactly 50% counts as low health for conditions and incoming target checks");
        // Regeneration is read while health is low, so the drop seen at 51% can be computed as a
        // difference.
        float lowRegen = equipped.Get(Stat.HealthRegenPct);
        // The same 100-damage hit is mitigated once at 50% health and once at 51%, so their ratio
        // isolates the damage-taken switch.
        var low = new HitData();
        low.m_damage.m_damage = 100f;
        Effects.MitigateIncoming(p, low, equipped, null, 0f);
        p.SetHealth(p.GetMaxHealth() * 0.51f);
        Conditions.Invalidate();
        var high = new HitData();
        high.m_damage.m_damage = 100f;
        Effects.MitigateIncoming(p, high, equipped, null, 0f);
        // Example: if the low hit comes out at 100 and the high one at 115, mult is 1.15, which
        // the check requires within 0.001.
        float mult = high.GetTotalDamage() / low.GetTotalDamage();
        // This is positive when leaving low health removes regeneration, and the check accepts
        // between about 20% and 30%.
        float switchedRegen = lowRegen - equipped.Get(Stat.HealthRegenPct);
        Ac(!Levels.IsLow(p) && switchedRegen >= 0.199f && switchedRegen <= 0.301f && Mathf.Abs(mult - 1.15f) < 0.001f, $"51% switches off {switchedRegen:P0} regeneration and switches damage taken to ×{mult:0.00}");

        if (shroud != null) p.UnequipItem(shroud);
        yield return W(0.4f);
        p.SetHealth(p.GetMaxHealth() * 0.40f);
        Conditions.Invalidate();
        // Once the shroud is off the threshold falls back, so 40% health is above low health
        // again.
        Ac(!Levels.IsLow(p), "unequipping restores the default threshold");

        // The swarm gem definition, the ring and a knife to wield are needed as fixtures; if any
        // of them is missing, a single failing check is recorded instead of the removal test.
        var def = Gems.GemGrants.Of(Stat.FirstSwarm);
        var ring = Give(p, "PT_Unique_RingFirstSwarm");
        var knife = Give(p, "KnifeFlint");
        if (def != null && ring != null && knife != null)
        {
            // A fresh board with every cell unlocked is installed so that an open cell exists; the
            // gem player cache and the runtime scheme are refreshed after it.
            var next = Gems.BoardState.Fresh();
            foreach (var cell in Gems.GemBoard.Cells) next.Unlocked.Add(cell.Id);
            Gems.GemPlayer.TestSet(next);
            Gems.GemPlayer.Invalidate();
            Gems.GemRuntime.SchemeChanged();
            Gear.UtilitySlots.PutRing(p, ring);
            yield return Wield(p, knife);
            yield return W(0.5f);
            // home is the cell that already holds the swarm gem and slot is the first open, empty
            // board cell; Move returning null is treated as success here and again below.
            string home = Gems.GemPlayer.State.Cells.FirstOrDefault(kv => kv.Value.Def == def).Key;
            string slot = Gems.GemBoard.Cells.FirstOrDefault(c => Gems.GemPlayer.State.IsOpen(c.Id) && Gems.GemPlayer.State.At(c.Id) == null)?.Id;
            if (home != null && slot != null && Gems.GemPlayer.Move(home, slot) == null)
            {
                // The cast is attempted only after the wielded knife's hand picks up the swarm
                // gem, with a wait of up to 3 seconds.
                yield return SpWait(() => Gems.SpellGems.HandFor(knife)?.Def == def, 3f);
                bool cast = Gems.SpellGems.TestCast(p);
                yield return W(0.3f);
                Ac(cast && FirstSwarm.Active(p).Count > 0, "live swarm with the gem on the board");
                // Moving the gem back to its starting cell takes it off the board.
                Ac(Gems.GemPlayer.Move(slot, home) == null, "move summoning gem out of the board");
                yield return W(0.8f);
                // Held stamina below 0.01 is treated as fully released, allowing for float
                // leftovers.
                Ac(FirstSwarm.Active(p).Count == 0 && MinionReserve.StaminaHeld < 0.01f, "gem removal dismisses summons and releases stamina");
            }
            else Ac(false, "place the summoning gem for the removal check");
        }
        else Ac(false, "summoning test fixtures available");
        Clear(p);
        Rows();
        Line("  shroud: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// Scans the object database for the first prefab that Quivers recognises and returns its name,
    /// or null when there is none; empty entries and prefabs without an ItemDrop are skipped.
    /// </summary>
    private static string QuiverId()
    {
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop.ItemData it = go != null ? go.GetComponent<ItemDrop>()?.m_itemData : null;
            if (it != null && Quivers.Is(it)) return go.name;
        }

        return null;
    }

    /// <summary>
    /// Only tiers that can roll are kept: special tiers and reserved tier ids are filtered out.
    /// </summary>
    private static List<LootCatalog.TierDef> Drops(LootCatalog.AffixDef d)
    {
        return d.Tiers.Where(t => !t.Special && !TierNames.Reserved(t.Id)).ToList();
    }

    /// <summary>
    /// True when the row has a special T0 tier fixed at exactly 3, meaning both its min and max are
    /// approximately 3.
    /// </summary>
    private static bool Plus3(LootCatalog.AffixDef d)
    {
        return d.Tiers.Any(t => t.Special && t.Id == "T0" && Mathf.Approximately(t.Min, 3f) && Mathf.Approximately(t.Max, 3f));
    }

    private static IEnumerator SiegeHammer1104Step(Player p)
    {
        ErrStart();
        acBad = 0;
        Clear(p);
        // The catalogue is built before its rows and problems are read.
        LootCatalog.Ensure();
        // tonewt is the tier id that both limit-row checks below require as the only rollable
        // tier.
        string tonewt = TierNames.FromScheme("T1", 5);
        var rows = LootCatalog.Affixes.Where(a => a.Id.StartsWith("siegehammer.", StringComparison.Ordinal)).ToList();
        // Any catalogue problem that mentions the siege hammer fails the same check as a wrong row
        // count.
        var probs = LootCatalog.Problems.Where(x => x.Contains("siegehammer")).ToList();
        Ac(rows.Count == 7 && probs.Count == 0, $"siege hammer rows in the catalogue: {rows.Count} (7 expected), problems [{string.Join("; ", probs.ToArray())}]");
        ItemDrop.ItemData sh = Give(p, "PT_SiegeHammer");
        // Every later check needs the hammer, so without it the step ends here.
        if (sh == null) { Ac(false, "no siege hammer"); Clear(p); Line("  siegehammer1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
        ItemTags tags = ItemTags.Of(sh);
        Ac(tags.Has("ballista"), "the siege hammer carries the ballista tag");
        var notFit = rows.Where(r => !r.FitsTags(tags)).Select(r => r.Id).ToList();
        Ac(notFit.Count == 0, "every row fits the siege hammer; not fitting: [" + string.Join(AgComma, notFit.ToArray()) + "]");
        // None of these other items may fit any siege hammer row, so the rows match only the siege
        // hammer's tags.
        foreach (string other in new [] { "Hammer", "Hoe", "CrossbowArbalest", "SwordIron" })
        {
            ItemDrop.ItemData it = Give(p, other);
            if (it == null) { Line("  ? no " + other); continue; }
            var take = rows.Where(r => r.FitsTags(ItemTags.Of(it))).Select(r => r.Id).ToList();
            Ac(take.Count == 0, other + " takes none of them; takes: [" + string.Join(AgComma, take.ToArray()) + "]");
        }

        // Ballista rows are keyed by id; a duplicate id would make ToDictionary throw.
        Dictionary<string, LootCatalog.AffixDef> ballista = LootCatalog.Affixes
            .Where(a => a.Id.StartsWith("ballista.", StringComparison.Ordinal))
            .ToDictionary(a => a.Id);
        Ac(ballista.Count == 6, $"ballista rows for gear: {ballista.Count} (6 expected)");
        // Each prefab lists the exact set of ballista rows it must accept, and an empty array
        // means no row may fit, including on the siege hammer itself; QUIVER is resolved through
        // QuiverId.
        foreach ((string prefab, string[] expect) in new (string, string[])[]
        {
            ("PT_Ring_Fire", new[] { "ballista.damage", "ballista.firerate", "ballista.reload", "ballista.range" }),
            ("TrinketIronHealth", new[] { "ballista.damage", "ballista.firerate", "ballista.reload", "ballista.range", AgLimKey }),
            ("BeltStrength", new[] { "ballista.boltsave" }),
            ("QUIVER", new[] { "ballista.boltsave" }),
            ("PT_SiegeHammer", Array.Empty<string>()),
            ("SwordIron", Array.Empty<string>()),
        })
        {
            string prefab2 = prefab == "QUIVER" ? QuiverId() : prefab;
            ItemDrop.ItemData it = prefab2 != null ? Give(p, prefab2) : null;
            if (it == null) { Line("  ? no " + prefab); continue; }
            // Both sides are sorted before SequenceEqual, so the order of the catalogue does not
            // matter.
            string[] got = ballista.Values.Where(r => r.FitsTags(ItemTags.Of(it))).Select(r => r.Id).OrderBy(x => x).ToArray();
            Ac(got.SequenceEqual(expect.OrderBy(x => x)), $"{prefab2}: ballista rows [{string.Join(AgComma, got)}] (expected [{string.Join(AgComma, expect.OrderBy(x => x))}])");
        }

        // When present, the trinket limit row must roll only as tonewt, from level 130 upward, and
        // must also carry the fixed +3 special tier.
        if (ballista.TryGetValue(AgLimKey, out LootCatalog.AffixDef limL))
        {
            Ac(Drops(limL).Count == 1 && Drops(limL)[0].Id == tonewt && Drops(limL)[0].MinLevel >= 130 && Plus3(limL),
                "trinket limit row: only " + tonewt + " (old T1) from 130: [" + string.Join(",", limL.Tiers.Select(t => t.Id + "@" + t.MinLevel)) + "]");
        }
        // The same tier rule applies to the siege hammer's limit row, and a missing row fails the
        // check.
        LootCatalog.AffixDef lim = rows.FirstOrDefault(r => r.Id == "siegehammer.limit");
        Ac(lim != null && Drops(lim).Count == 1 && Drops(lim)[0].Id == tonewt && Drops(lim)[0].MinLevel >= 130 && Plus3(lim),
            "limit row: tiers [" + (lim == null ? "-" : string.Join(",", lim.Tiers.Select(t => t.Id + "@" + t.MinLevel))) + "] (only " + tonewt + ", the old T1, from 130 expected)");
        yield return W(0.2f);
        Clear(p);
        Line("  siegehammer1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    private static IEnumerator SigilsStep(Player p)
    {
        nt ??= new StringBuilder();
        // When Out is empty, output defaults to pov-newtry under the config folder; the file name
        // is completed at the end of the step.
        if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
        p.SetGodMode(true);
        ErrStart();
        try
        {
            // Sub-checks run one after another through Safe, with the player cleared and rows
            // reset between each of them.
            yield return Safe("sigil tooltips", SgTooltips());
            Clear(p);
            Rows();
            yield return Safe("sigils in items", SgItems(p));
            Clear(p);
            Rows();
            yield return Safe("sigil mechanics", SgMechanics(p));
            Clear(p);
            Rows();
            yield return Safe("elemental sigils (t1134)", SgElemental(p));
            Clear(p);
            Rows();
            yield return Safe("sigil tooltips: format, Alt values, socket hover", ByName("SgTips", p));
            Clear(p);
            Rows();
            yield return Safe("Ashen Crown: fire sources and burning ground", SgRetort(p));
        }
        finally
        {
            // The finally block resets the player even when iteration ends early.
            Clear(p);
            Rows();
        }

        Line("  errors: " + ErrStop());
        // Write failures are swallowed, so a file error cannot break the step.
        try { File.WriteAllText(ntBase + "-sigils.txt", nt.ToString()); } catch { }
    }

    private static IEnumerator SgItems(Player p)
    {
        // Each boss sigil in items of different slots: the tooltip line and the stats it moves.
        var cases = new (string prefab, string sigil, string expect)[]
        {
            ("SwordIron", "PT_SigilFirstStorm", "Weapon: 16% chance to cast Chain Lightning on hit"),
            ("CapeDeerHide", "PT_SigilFirstStorm", "Cape: While airborne, every 1.2 s: 30% chance ... within 80 m"),
            ("ShieldWoodTower", "PT_SigilAncientRoots", "TowerShield: 25% increased thorns on block"),
            ("ShieldBronzeBuckler", "PT_SigilAncientRoots", "Buckler: 50% increased thorns on parry"),
            ("ArmorLeatherChest", "PT_SigilAncientRoots", "Chest: 25% increased thorns"),
            ("HelmetLeather", "PT_SigilAncientRoots", "Helmet: No effect in this item"),
        };
        foreach (var (prefab, sigil, expect) in cases)
        {
            Clear(p); Rows();
            var it = SgSocketed(p, prefab, sigil);
            if (it == null) continue;
            yield return Wield(p, it, 4f);
            yield return W(0.3f);
            var st = Progress.Current.Stats;
            var stats = "chain on hit " + F(st.Get(Stat.EikthyrChainChance))
                + ", airborne chain " + F(BossSigilPowers.AirChance(st)) + " (grounded), thorns inc idle "
                + F(st.Alt(Stat.Thorns, Form.Inc));
            // The thorns value is read three times, idle, blocking and parrying. The block and
            // parry condition flags are then reset before the next case, so a case never
            // starts with them set.
            Conditions.NowBlocking = true; stats += ", blocking " + F(st.Alt(Stat.Thorns, Form.Inc));
            Conditions.NowParrying = true; stats += ", parrying " + F(st.Alt(Stat.Thorns, Form.Inc));
            Conditions.NowBlocking = false; Conditions.NowParrying = false;
            Line("  " + prefab + " + " + sigil + ": tooltip line '" + SgItemLine(it) + "' (expected '" + expect + "'); stats: " + stats);
        }

        // A divine socket, inserting into an equipped sword and unequipping it, and one
        // boss sigil per item.
        Clear(p); Rows();
        var div = SgSocketed(p, "SwordIron", "PT_SigilFirstStorm", 'd');
        if (div != null)
        {
            yield return Wield(p, div, 4f);
            yield return W(0.3f);
            Line("  divine socket: '" + SgItemLine(div) + "', chain on hit "
                + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 24% and 0.24)");
        }
        Clear(p); Rows();
        var sw = Give(p, "SwordIron"); ItemSockets.Add(sw, 'r');
        yield return Wield(p, sw, 4f);
        yield return W(0.3f);
        // The chain chance is read before and after inserting into the sword already wielded,
        // to show stats change without a new wield.
        float before = Progress.Current.Stats.Get(Stat.EikthyrChainChance);
        ItemSockets.InsertAt(sw, "PT_SigilFirstStorm", 0);
        Line("  insert into an equipped sword: chain on hit " + F(before) + " -> "
            + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 0 -> 0.16)");
        // Unequipping should drop the chance back to 0.
        p.UnequipItem(sw, true);
        yield return W(0.2f);
        Line("  unequipped: chain on hit " + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 0)");
        Clear(p); Rows();
        var two = Give(p, "SwordIron");
        // Three runic sockets leave room to spare, so a refused insert is down to the
        // one-boss-per-item rule rather than a lack of free sockets.
        for (int i = 0; i < 3; i++) ItemSockets.Add(two, 'r');
        bool took = ItemSockets.InsertAt(two, "PT_SigilFirstStorm", 0);
        bool second = ItemSockets.InsertAt(two, "PT_SigilAncientRoots", 1);
        bool back = ItemSockets.Insert(two, "PT_SigilAncientRoots");
        bool onScreen = RuneActions.CanTarget("PT_SigilAncientRoots", two);
        bool fire = ItemSockets.Insert(two, "PT_SigilFirstStorm");
        bool more = ItemSockets.Insert(two, "PT_SigilOfFire");
        var msg = ItemSockets.BossTaken(two, "PT_SigilAncientRoots") ? ItemSockets.OneBossText : "-";
        var socks = string.Join(", ", ItemSockets.Contents(two).Select(x => x ?? "empty"));
        // The expected outcome holds only one boss sigil per item. A second boss sigil is
        // refused whether set into a chosen socket, into the first free one, or picked by a
        // rune. The same boss again is refused too, while an elemental sigil still goes in.
        bool ok = took && !second && !back && !onScreen && !fire && more;
        Line($"  one boss sigil per item: first {took}, second boss into socket 2 {second}, into first free {back}, rune targets it {onScreen}, same boss again {fire}, elemental {more}; " +
            $"sockets [{socks}], message '{msg}' " + "(expected True, False, False, False, False, True; 'Only one boss sigil per item')" + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>
    /// For each planned prefab, this compares the number of slots covered by sigil lines with the
    /// expected count and prints each described line with its plain-text length. It also requires
    /// the icon to carry the expected resource name and a 64x64 rect; the texture size is only
    /// printed. All of this runs before the first iteration step finishes.
    /// </summary>
    private static IEnumerator SgTooltips()
    {
        foreach ((string prefab, int support) in SgPlan)
        {
            int got = BossSigils.LinesOf(prefab).Sum(l => l.Slots.Length);
            Line("  " + prefab + " (" + ItemSockets.NameOf(prefab) + "): slots with a line " + got + " (expected " + support + ")" + (got == support ? "" : "  ! FAIL"));
            foreach (KeyValuePair<string, string> kv in BossSigils.Describe(prefab))
                Line("    " + Plain(BossSigils.Row(kv)) + "  [" + Plain(kv.Value).Length + " chars]");
            var icon = ItemSockets.IconOf(prefab);
            string want = "PassiveTree.item." + prefab + ".png";
            bool okIcon = icon != null && icon.name == want && icon.rect.width == 64f && icon.rect.height == 64f;
            Line("    icon: " + (icon != null ? "'" + icon.name + "' " + icon.rect.width + "x" + icon.rect.height + " (texture " + icon.texture.width + "x" + icon.texture.height + ")" : "NONE") + " (expected '" + want + "' 64x64)" + (okIcon ? "" : "  ! FAIL"));
        }

        yield break;
    }

    /// <summary>
    /// Each elemental sigil is socketed into six item kinds, and the resulting resistance, cap and
    /// damage are printed next to the expected line text for comparison.
    /// </summary>
    private static IEnumerator SgElemental(Player p)
    {
        (string Prefab, Subject Resistance, string Word)[] sigils =
        {
            ("PT_SigilOfFire", Subject.Fire, "fire"),
            ("PT_SigilOfFrost", Subject.Frost, "frost"),
            ("PT_SigilOfLightning", Subject.Lightning, "lightning"),
            ("PT_SigilOfPoison", Subject.Poison, "poison"),
        };
        foreach ((string id, Subject el, string word) in sigils)
        {
            int groups = BossSigils.LinesOf(id).Sum(l => l.Slots.Length);
            Line("  " + id + ": slots with a line " + groups + " (expected 8)");
            foreach (KeyValuePair<string, string> kv in BossSigils.Describe(id))
                Line("    " + Plain(BossSigils.Row(kv)));
            (string Prefab, string Expect)[] homes =
            {
                ("ArmorLeatherChest", "Chest: +2% to maximum " + word + " resistance"),
                ("HelmetLeather", "Helmet: +6% " + word + " resistance"),
                ("ArmorLeatherLegs", "Legs: +6% " + word + " resistance"),
                ("CapeDeerHide", "Cape: +6% " + word + " resistance"),
                ("ShieldBronzeBuckler", "Buckler: +6% " + word + " resistance"),
                ("SwordIron", "Weapon: 15% increased " + word + " damage"),
            };
            foreach ((string prefab, string expect) in homes)
            {
                // Each home starts from a cleared player, so stats from the previous item do not
                // carry over.
                Clear(p);
                Rows();
                ItemDrop.ItemData it = SgSocketed(p, prefab, id);
                if (it == null) continue;
                yield return Wield(p, it);
                yield return W(0.25f);
                StatSet s = Progress.Current.Stats;
                Line("  " + prefab + " + " + id + ": '" + SgItemLine(it) + "' (expected '" + expect + "'); resistance " + F(s.Get(Stat.ResistancePct, Subjects.Of(el))) + ", cap " + F(Resistances.Cap(s, el)) + ", " + word + " damage " + F(s.Get(Stat.DamagePct, Subjects.Of(el).Slotted())));
            }
        }

        Clear(p);
        // With a 1.0 raw fire resistance row underneath, the same fire sigil is placed in a chest
        // with socket kind 'r' and then 'd', so the two readings differ only by socket kind.
        Rows(new Mod(Stat.ResistancePct, 1f) { Overs = new[] { Subject.Fire } });
        ItemDrop.ItemData cr = SgSocketed(p, "ArmorLeatherChest", "PT_SigilOfFire", 'r');
        yield return Wield(p, cr);
        yield return W(0.25f);
        float rr = Resistances.Of(Progress.Current.Stats, Subject.Fire, 0f);
        Clear(p);
        Rows(new Mod(Stat.ResistancePct, 1f) { Overs = new[] { Subject.Fire } });
        ItemDrop.ItemData cd = SgSocketed(p, "ArmorLeatherChest", "PT_SigilOfFire", 'd');
        yield return Wield(p, cd);
        yield return W(0.25f);
        float rd = Resistances.Of(Progress.Current.Stats, Subject.Fire, 0f);
        Line("  fire resistance with 100% raw: runic chest " + F(rr) + ", divine chest " + F(rd) + " (expected 0.77, 0.78)");
    }

    private static bool SgFreezeTip() => !sgFreeze;

    /// <summary>
    /// Locates the grid element holding the item by mapping each element index to inventory
    /// coordinates. Example: with width 8, index 10 is column 2, row 1. The tooltip is built
    /// through the grid's private CreateItemTooltip by reflection and pinned beside the slot, and
    /// only the first match is shown.
    /// </summary>
    private static IEnumerator SgShow(InventoryGrid grid, ItemDrop.ItemData it)
    {
        UITooltip.HideTooltip();
        // A frame passes after hiding so that the old tooltip is gone before a new one is built.
        yield return null;
        if (grid == null || it == null) yield break;
        Inventory inv = grid.GetInventory();
        int width = inv.GetWidth();
        for (int index = 0; index < grid.m_elements.Count; index++)
        {
            if (inv.GetItemAt(index % width, index / width) != it) continue;
            UITooltip element = grid.m_elements[index].m_tooltip;
            if (element == null) break;
            AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(grid, new object[] { it, element });
            element.OnHoverStart(element.gameObject);
            if (UITooltip.m_tooltip == null)
            {
                Line("  ! no tooltip for " + it.m_shared.m_name);
                break;
            }
            UITooltip.m_tooltip.SetActive(true);
            var slot = element.transform as RectTransform;
            var corners = new Vector3[4];
            slot.GetWorldCorners(corners);
            // corners[2] is the top-right corner in GetWorldCorners order; the tooltip is shifted
            // right by GbClear and then clamped onto the screen.
            UITooltip.m_tooltip.transform.position = corners[2] + new Vector3(GbClear, 0f, 0f);
            Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0).transform as RectTransform);
            ItemTooltip.RefreshCurrent();
            yield return W(0.6f);
            break;
        }
    }

    /// <summary>
    /// Returns the right edge of the tooltip's first child at its vertical middle, or the fallback
    /// when no tooltip is showing; corners 0 and 1 are bottom-left and top-left, so their mean y is
    /// the centre.
    /// </summary>
    private static Vector2 SgTipPoint(Vector2 fallback)
    {
        RectTransform rt = UITooltip.m_tooltip != null ? UITooltip.m_tooltip.transform.GetChild(0) as RectTransform : null;
        if (rt == null) return fallback;
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        return new Vector2(corners[2].x, (corners[1].y + corners[0].y) * 0.5f);
    }

    /// <summary>
    /// Strips anything shaped like a rich-text tag, and null becomes an empty string.
    /// </summary>
    private static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", "");

    /// <summary>
    /// Adds one socket of the given kind and inserts the sigil at the last socket index; a failed
    /// insert is printed, but the item is still returned.
    /// </summary>
    private static ItemDrop.ItemData SgSocketed(Player p, string prefab, string sigil, char socket = 'r')
    {
        ItemDrop.ItemData it = Give(p, prefab);
        if (it == null) return null;
        ItemSockets.Add(it, socket);
        if (!ItemSockets.InsertAt(it, sigil, ItemSockets.Count(it) - 1)) Line("  ! could not set " + sigil + " into " + prefab + " (socket " + socket + ")");
        return it;
    }

    // The line a Sigil in the item's own socket currently lists, in the form the check file uses.
    private static string SgItemLine(ItemDrop.ItemData it)
    {
        string kinds = ItemSockets.Kinds(it);
        string[] got = ItemSockets.Contents(it);
        BossSigils.Slot? slot = BossSigils.SlotOf(it);
        // Only the first filled socket is reported, and the kind letter at the same index picks
        // the multiplier. With no slot for the item, the slot prints as '-' and the line reads no
        // effect; with nothing socketed the result is "(empty)".
        for (int i = 0; i < got.Length; i++)
            if (got[i] != null)
            {
                BossSigils.Line test = slot.HasValue ? BossSigils.LineFor(got[i], slot.Value) : null;
                return (slot.HasValue ? slot.Value.ToString() : "-") + ": " + (test != null ? Plain(BossSigils.Text(test, BossSigils.Mult(kinds[i]), true)) : "No effect in this item");
            }

        return "(empty)";
    }
}
