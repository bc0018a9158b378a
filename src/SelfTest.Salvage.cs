/*
 * Two in-game coroutine checks for the gem and salvage systems; both yield Unity waits and must be
 * driven as coroutines. SaRest runs a meta gem and its trigger twice, the second time with the
 * tested gem linked under the trigger. It compares the rest left after the meta gem fires against
 * one plus that gem's "slower" value, then writes one table row and reports 0 on pass, 1 on fail
 * and 2 on skip through count. SalvageStep spawns crafting stations, salvages items under
 * different mastery rows and compares the change in the bag with amounts it predicts from each
 * recipe. It logs every case through Line and tallies problems for a closing summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator SaRest(Player p, GemDef s, List<string> table,
        Func<List<Mod>, IEnumerator> fresh, SaPlaceFn place, Func<string, Node> nodeAt,
        Action press, Action release, Func<Vector3, Character> dummy, Vector3 home, Vector3 fwd,
        Action<int> count)
    {
        GemDef meta = GemCatalog.Find("activate-hit");
        // Takes a one-slot trigger gem whose slot accepts the meta gem and whose member has
        // exactly one tag; ordering by Id with an ordinal comparer makes the choice the same on
        // every run.
        GemDef trigger = GemCatalog.All.Where(e => e.Class == GemClass.Trigger
            && e.Slots.Length == 1 && e.Slots[0].Compatible(meta)
            && Tags.Of(e.Member).Count == 1).OrderBy(e => e.Id, StringComparer.Ordinal).FirstOrDefault();
        if (meta == null || trigger == null)
        {
            table.Add("| " + s.Id + " (rest) | - | - | SKIP | no spell a meta gem feeds that it links |");
            count(2);
            yield break;
        }

        // Index 0 holds the baseline pass and index 1 the pass with s linked; a pass that bails
        // sets fail[i] and leaves its timings at zero.
        float[] after = new float[2], rest = new float[2];
        string[] fail = new string[2];
        for (int i = 0; i < 2; i++)
        {
            // Each pass starts from fresh with an empty mod list, so the two passes differ only by
            // s.
            yield return fresh(new List<Mod>());
            ItemDrop.ItemData rod = Give(p, "SwordIron");
            if (rod != null)
            {
                rod.m_gridPos = new Vector2i(0, 0);
                yield return Wield(p, rod, 4f);
            }
            // place returns the new node id or null with a reason in its out value; the meta gem
            // goes in unparented, the trigger under it, and s under the trigger.
            string meNode = place(meta, null, out string why);
            if (meNode == null) { fail[i] = why; continue; }
            string trigNode = place(trigger, meNode, out string why2);
            if (trigNode == null) { fail[i] = why2; continue; }
            // s is placed only on the second pass.
            if (i == 1 && place(s, trigNode, out string why3) == null) { fail[i] = why3; continue; }
            GemPlayer.Invalidate();
            yield return W(0.4f);
            Node mn = nodeAt(meNode);
            if (mn == null || !mn.Works) { fail[i] = "the meta gem does not work"; continue; }

            Character dy = dummy(home + fwd * 1.8f);
            yield return W(0.4f);
            MetaEnergy.Clear();
            // Energy is set 0.01 short of full so one hit should be enough to make the meta gem
            // fire.
            MetaEnergy.Set(mn, MetaEnergy.Full(mn) - 0.01f);
            int f0 = MetaEnergy.Fires;
            float t0 = Time.time;
            // Attack is held for at most 0.4 s and stops early once the fire counter moves.
            while (Time.time - t0 < 0.4f && MetaEnergy.Fires == f0)
            {
                SpAim(p, dy);
                press();
                yield return null;
            }
            release();
            yield return null;
            float t1 = Time.time;
            // After release it keeps aiming for up to 2.5 s, since the firing may come from a hit
            // that lands after the press ends.
            while (Time.time - t1 < 2.5f && MetaEnergy.Fires == f0)
            {
                SpAim(p, dy);
                yield return null;
            }
            yield return null;
            // The node is looked up again by id instead of reusing mn, so the readings come from
            // whatever node the id maps to now.
            mn = nodeAt(meNode);
            after[i] = MetaEnergy.CooldownLeft(mn);
            rest[i] = MetaEnergy.Cooldown(mn);
            if (MetaEnergy.Fires == f0) fail[i] = "the meta gem never fired";
            // Waits up to 3 s for GemRanked to empty before removing the dummy, so the next pass
            // starts quiet.
            yield return SpWait(() => GemRanked.Count == 0, 3f);
            if (dy != null) ZNetScene.instance.Destroy(dy.gameObject);
        }

        string pair = s.Id + " (rest) | " + meta.Id + " + " + trigger.Id + " | SwordIron";
        if (fail[0] != null || fail[1] != null)
        {
            // When both passes failed, only the first pass's reason is shown.
            table.Add("| " + pair + " | FAIL | " + (fail[0] ?? fail[1]) + " |");
            count(1);
            yield break;
        }
        // A baseline rest of 0.01 s or less has nothing to scale, so the ratio would mean nothing.
        if (rest[0] <= 0.01f)
        {
            table.Add("| " + pair + " | SKIP | " + meta.Id + " rests 0 s after it fires: nothing to lengthen |");
            count(2);
            yield break;
        }
        // Example: a "slower" value of 0.3 gives want 1.3; a baseline of 4 s that becomes 5.2 s
        // with s linked gives a ratio near 1.3, which passes within SaNear's 0.1 tolerance.
        float want = 1f + GemCatalog.Value(s, "slower", 1);
        float got = SaRatio(after[1], after[0]);
        bool ok = SaNear(got, want, 0.1f);
        string note = string.Format("the meta gem's rest {0} s; after it fired {1} -> {2} s ×{3}, want ×{4} (the card: «their triggers rest longer»)",
            SaN(rest[0]), SaN(after[0]), SaN(after[1]), SaN(got), SaN(want));
        table.Add("| " + pair + " | " + (ok ? "PASS" : "FAIL") + " | " + note + " |");
        if (!ok) Line("  FAIL " + pair + ": " + note);
        count(ok ? 0 : 1);
    }

    private static IEnumerator SalvageStep(Player p)
    {
        ErrStart();
        int problems = 0;
        List<GameObject> stations = new List<GameObject>();
        // A share other than 0.2 counts as one problem but does not stop the run; the predictions
        // below use the share actually read.
        float share = Tunables.Of("salvage.share");
        Line(string.Format("  salvage share {0:0.##} (expected 0.2)", share));
        if (Mathf.Abs(share - 0.2f) > 0.001f) problems++;

        (string Item, string Station, Subject Subject, string Label)[] cases =
        {
            ("SwordIron", "forge", Subject.None, "no masteries: 20% of each material, floor"),
            ("SwordIron", "forge", Subject.Metal, "Metal 100%: all metal back, the rest only 20%"),
            ("ArmorLeatherChest", "piece_workbench", Subject.Leather, "Leather 100%: all leather and hide back"),
            ("Club", "piece_workbench", Subject.Wood, "Wood 100%: all wood back"),
            ("StaffFireball", "piece_magetable", Subject.MagicMaterial, "Magic 100%: all magic materials back"),
        };

        foreach (var c in cases)
        {
            Clear(p);
            // Every mastery case sets its subject to a full 1f chance; the no-mastery case sets no
            // rows at all.
            Rows(c.Subject == Subject.None ? new Mod[0] : new Mod[] { SvChance(c.Subject, 1f) });
            yield return W(ArenaBumpsMax);

            GameObject prefab = ZNetScene.instance.GetPrefab(c.Station);
            if (prefab == null)
            {
                Line("  ! salvage: no station prefab " + c.Station);
                problems++;
                continue;
            }
            // Each spawned station is kept in stations so it can be destroyed after all cases.
            GameObject station = UnityEngine.Object.Instantiate(prefab, p.transform.position + Fw(p) * 2f, Quaternion.identity);
            stations.Add(station);
            yield return W(0.8f);

            CraftingStation craft = station.GetComponentInChildren<CraftingStation>();
            if (craft != null) Traverse.Create(p).Method("SetCraftingStation", craft).GetValue();

            ItemDrop.ItemData item = GiveRaw(p, c.Item);
            if (item == null)
            {
                Line("  ! salvage: no item " + c.Item);
                problems++;
                continue;
            }
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            Dictionary<string, int> expected = new Dictionary<string, int>();
            // Prediction per requirement at quality 1: 20 iron at share 0.2 gives 4, or all 20
            // when the material's class maps to the case's subject; 2 units give floor(0.4) = 0
            // and are left out of the expected set.
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null) continue;
                int amount = req.GetAmount(1);
                int floor = Mathf.FloorToInt(amount * share);
                string name = req.m_resItem.name;
                // Requirements naming the same material are summed under one key.
                int back = c.Subject != Subject.None && CraftSalvage.ChipOf(CraftSalvage.ClassOf(name)) == c.Subject ? amount : floor;
                if (back > 0)
                    expected[name] = (expected.TryGetValue(name, out int had) ? had : 0) + back;
            }

            bool wasEquipped = false;
            // Only the no-mastery case equips the item, to check that salvage also unequips it.
            if (c.Subject == Subject.None)
            {
                p.EquipItem(item, true);
                yield return W(0.2f);
                wasEquipped = p.IsItemEquiped(item);
            }

            Dictionary<string, int> before = SvBag(p);
            // The item's own prefab is dropped from the before count so that its removal does not
            // show up in the diff.
            before.Remove(item.m_dropPrefab.name);
            // The station is set again right before salvaging, after the equip and the waits, so
            // it is current when CraftSalvage runs.
            if (craft != null) Traverse.Create(p).Method("SetCraftingStation", craft).GetValue();
            bool allowed = CraftSalvage.Allowed(item);
            bool salvaged = CraftSalvage.Salvage(p, p.GetInventory(), item);
            yield return W(ArenaBumpsMax);

            Dictionary<string, int> afterBag = SvBag(p);
            string got = SvDiff(before, afterBag);
            // The expected text is sorted by name and joined with AgComma, so it can be compared
            // to SvDiff's output as an exact string.
            string want = expected.Count > 0
                ? string.Join(AgComma, expected.OrderBy(k => k.Key).Select(k => k.Key + " +" + k.Value).ToArray())
                : AgNone;
            bool gone = !p.GetInventory().ContainsItem(item);
            bool unequipped = !p.IsItemEquiped(item);
            string recipeText = string.Join(AgComma, recipe.m_resources
                .Where(r => r?.m_resItem != null)
                .Select(r => r.m_resItem.name + " " + r.GetAmount(1) + " [" + CraftSalvage.ClassOf(r.m_resItem.name) + "]")
                .ToArray());
            // A case passes only if salvage was allowed and reported success, the item left the
            // bag, the returned materials match exactly, and an item that had been equipped is no
            // longer equipped.
            bool ok = allowed && salvaged && gone && got == want && (!wasEquipped || unequipped);
            if (!ok) problems++;
            Line(string.Format("  salvage {0} at {1}, {2}: recipe [{3}], allowed {4}, salvaged {5}, item gone {6}",
                    c.Item, c.Station, c.Label, recipeText, allowed, salvaged, gone)
                + (c.Subject == Subject.None ? string.Format(", was equipped {0} -> unequipped {1}", wasEquipped, unequipped) : "")
                + ", returned [" + got + "] (expected [" + want + "])" + (ok ? "" : "  ! FAIL"));

            // The inventory is copied with ToList first, so items can be removed while looping
            // over it.
            foreach (ItemDrop.ItemData x in p.GetInventory().GetAllItems().ToList())
                p.GetInventory().RemoveItem(x);
        }

        Clear(p);
        Rows(Array.Empty<Mod>());
        // These items must be refused; a missing item is logged and skipped without counting as a
        // problem.
        foreach (string id in new[] { "BeltStrength", "ArrowWood" })
        {
            ItemDrop.ItemData item = GiveRaw(p, id);
            if (item == null)
            {
                Line("  salvage " + id + ": no such item, skipped");
                continue;
            }
            bool allowed = CraftSalvage.Allowed(item);
            if (allowed) problems++;
            Line(string.Format("  salvage {0} (recipe {1}, stack max {2}): allowed {3} (expected False){4}",
                id, ObjectDB.instance.GetRecipe(item) != null, item.m_shared.m_maxStackSize, allowed, allowed ? "  ! FAIL" : ""));
            p.GetInventory().RemoveItem(item);
        }

        // A 0.03 metal chance is expected to appear as "3%" in a line that also mentions metal.
        string nodeLine = StatText.DescribeMod(SvChance(Subject.Metal, 0.03f));
        bool lineOk = nodeLine != null && nodeLine.Contains("3%") && nodeLine.Contains("metal");
        if (!lineOk) problems++;
        Line("  node line: '" + nodeLine + "' (expected '+3% chance to recover each lost unit of metal on salvage')" + (lineOk ? "" : "  ! FAIL"));

        // Stations that are already gone are null here and get skipped.
        foreach (GameObject station in stations)
            if (station != null) ZNetScene.instance.Destroy(station);

        Line("  salvage: " + (problems == 0 ? "OK" : problems + " problem(s)"));
        // ErrStop closes the error capture opened by ErrStart at the start.
        Line("  errors: " + ErrStop());
    }
}
