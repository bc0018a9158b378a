/*
 * Runs a series of in-game self-test coroutines, each taking the local Player, logging what it
 * finds through Line and yielding waits and Shot screenshots so the game can update between
 * actions. Most steps wrap their work in ErrStart and ErrStop to count log errors raised in
 * between, and ErrStop must come after its ErrStart. Temporary stat rows are applied with
 * Rows(...) and cleared with an empty Rows(). Items given with GiveRaw or Give are removed from
 * the inventory again. Private fields and methods are reached through Harmony's Traverse and
 * AccessTools. Path choice, custom data and the environment's debug time are changed and then put
 * back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs many unrelated checks one after another; each logs one line tagged with its task
        /// number so a failure in one doesn't hide the others.
        /// </summary>
        static IEnumerator Tasks1016bStep(Player p)
        {
            ErrStart();
            // Range(0, 7) yields stars 0 through 6, so the line reads "0=…, 1=…, … 6=…" and is
            // compared with the expected tier bands by eye.
            Line("  t1054 tiers: " + string.Join(", ", Enumerable.Range(0, 7).Select(i => i + "=" + CreatureStars.Tier(i))) + " (expected 1-2 Magic, 3-4 Rare, 5+ Unique)");
            var empties = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Keystone && n.Empty).ToList();
            // The shown count is the number of empty keystones that TreeWindow.HiddenEmpty does
            // not hide.
            Line("  t1051 empty keystones " + empties.Count + ", shown " + empties.Count(n => !TreeWindow.HiddenEmpty(n)) + " (expected 0)");
            // The uniques table is a private static field, so it is read by reflection; the null
            // check below covers the case where no dictionary comes back.
            var uq = Traverse.Create(typeof(LootAffixes)).Field("uniques").GetValue<Dictionary<string, LootAffixes.UniqueDef>>();
            int whisper = 0, empty = 0;
            // Rolls the jewel's Custom generator 300 times; a roll counts only when it returns at
            // least one entry, and it counts as empty when its first Ref names a tree node flagged
            // Empty.
            if (uq != null && uq.TryGetValue("PT_Jewel_WhisperOfNiflheim", out var wd) && wd.Custom != null)
                for (int i = 0; i < 300; i++)
                {
                    var rolls = wd.Custom();
                    if (rolls == null || rolls.Count == 0) continue;
                    whisper++;
                    // A null Ref is turned into an empty string because Dictionary.TryGetValue
                    // throws on a null key.
                    if (Tree.Nodes.TryGetValue(rolls[0].Ref ?? "", out var nd) && nd.Empty) empty++;
                }
            Line("  t1051 Whisper keystone rolls " + whisper + ", empty " + empty + " (expected 0)");
            var keys = new[] { "companion", "ally-link", "aura", "aftershock", "spore", "ice-crystal", "endurance", "strike", "slam" };
            // Each key is looked up in the glossary; a null result marks it MISSING.
            Line("  t1059 glossary: " + string.Join(", ", keys.Select(k => k + (Wiki.Find(k) != null ? " ok" : " MISSING"))));
            // Collects travel nodes with exactly three options, then takes one whose first option
            // is Dexterity and one whose first is Strength, so the two lists are ordered
            // differently.
            var twins = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Travel && n.Options != null && n.Options.Count == 3).ToList();
            var dex = twins.FirstOrDefault(n => n.Options[0].Name == "Dexterity");
            var str = twins.FirstOrDefault(n => n.Options[0].Name == "Strength");
            if (dex != null && str != null)
            {
                var same = AccessTools.Method(typeof(TreeWindow), "SameOption");
                int at = dex.Options.FindIndex(o => o.Name == "Strength");
                // SameOption is private and static, so it is invoked by reflection with a null
                // target; it returns an index into the second list, and a negative value is
                // printed as "-".
                int mapped = (int)same.Invoke(null, new object[] { dex.Options[at], str.Options });
                Line("  t1050 Strength on " + dex.Id + " (option " + at + ") -> on " + str.Id + " option " + mapped + " '" + (mapped >= 0 ? str.Options[mapped].Name : "-") + "' (expected Strength)");
            }
            else Line("  t1050 no pair of travel nodes with different orders");

            // t1058: cross the threshold and the endurance layer shows; after clearing it hides.
            Rows(new Mod(Stat.SteadfastThresholdFlat, 60, false));
            // WaitForSecondsRealtime ignores Time.timeScale, so the wait still passes if the game
            // is paused or slowed.
            yield return new WaitForSecondsRealtime(1f);
            var layer = GameObject.Find("PT_EnduranceLayer");
            var barFast = Hud.instance != null ? Hud.instance.m_healthBarFast : null;
            // Compares the layer's rect width with the fast health bar's private m_width and
            // prints the threshold from the current stats next to max health.
            Line("  t1058 endurance layer " + (layer != null && layer.activeInHierarchy ? "shown" : "MISSING")
                + ", width " + (layer != null ? ((RectTransform)layer.transform).rect.width.ToString("0") : "-")
                + " of bar " + (barFast != null ? Traverse.Create(barFast).Field<float>("m_width").Value.ToString("0") : "-")
                + ", threshold " + Endurance.Threshold(Progress.Current?.Stats).ToString("0")
                + " / max health " + p.GetMaxHealth().ToString("0"));
            yield return Shot("endurance-bar", 0.2f);
            // An empty Rows() removes the test modifier; the layer reference found before is
            // checked again, and a layer that was never found also reports hidden.
            Rows();
            yield return new WaitForSecondsRealtime(1f);
            Line("  t1058 after clearing: layer " + (layer != null && layer.activeInHierarchy ? "STILL SHOWN" : "hidden"));

            // Each prefab is given, measured and removed at once, so the inventory never holds
            // more than one sample.
            var sample = new List<string>();
            foreach (var pref in new[] { "AxeStone", "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal", "SwordMistwalker", "SwordNiedhogg", "ArmorBronzeChest", "ArmorWolfChest", "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorFlametalChest", "CapeLinen" })
            {
                var g = GiveRaw(p, pref);
                if (g != null) { sample.Add(pref + " " + CraftLevel.Of(g)); p.GetInventory().RemoveItem(g); }
            }
            Line("  t1060 craft levels: " + string.Join(", ", sample) + " (expected meadows 1, black forest 19, swamp 43, mountain 77, plains 97, mistlands 130, ashlands 181)");

            var chisel = GiveRaw(p, "PT_MagicChisel");
            if (chisel != null)
            {
                // The second argument selects ranged, as the printout labels the true case "ranged
                // groups".
                var w = WeaponAffixes.For(chisel, false, false, null);
                Line("  t1066 chisel: craft section '" + CraftCategories.SectionOf(chisel).Item2 + "', kind " + w.Kind + ", groups " + w.Groups + ", ranged groups " + WeaponAffixes.For(chisel, true, false, null).Groups + ", tags " + string.Join(",", ItemTags.Of(chisel).All) + ", type " + chisel.m_shared.m_itemType);
                p.GetInventory().RemoveItem(chisel);
            }

            // t1065 the sockets on drops, measured through the rarity roll itself.
            var rng = new System.Random(7);
            var parts = new List<string>();
            // One RNG shared across all tiers, created with a fixed seed, so repeated runs give
            // the same socket counts.
            foreach (var tier in new[] { ItemRarity.Common, ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Unique })
            {
                int hit = 0, two = 0;
                // 2000 trials per tier, so hit / 20f is the percentage: 40 hits gives 40 / 20 =
                // 2.0%. If giving fails, the loop stops early, but the divisor stays 2000.
                for (int i = 0; i < 2000; i++)
                {
                    var g = GiveRaw(p, "SwordIron");
                    if (g == null) break;
                    Rarity.Set(g, tier);
                    ItemSockets.Roll(g, rng);
                    int n = ItemSockets.Count(g);
                    if (n > 0) hit++;
                    if (n > 1) two++;
                    p.GetInventory().RemoveItem(g);
                }
                // The 2+ figure is a raw count of items out of 2000, not a percentage.
                parts.Add(tier + " " + (hit / 20f).ToString("0.0") + "% (2+ " + two + ")");
            }
            Line("  sockets on drops: " + string.Join(", ", parts) + " (expected ~1 / 2 / 4 / 6%)");

            // t1067 the offer/reset machinery, measured on the meadows without moving the player.
            var meadows = EnemyDifficulty.Stage.Meadows;
            // Takes the count, requests one offer and waits 1.5 s for it to apply, then resets and
            // waits again; the final count is expected to be zero.
            int before = MonsterPower.Offerings(meadows);
            MonsterPower.RequestOffer(meadows);
            yield return new WaitForSecondsRealtime(1.5f);
            int offered = MonsterPower.Offerings(meadows);
            MonsterPower.RequestReset(meadows);
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  t1067 meadows offerings " + before + " -> " + offered + " -> after reset " + MonsterPower.Offerings(meadows) + " (expected 0 after reset)");

            // t1064 the class plaque; t1069 the path choice on a legacy character; t1070 the journal
            // after a few kills.
            TreeWindow.Ensure();
            // Instance may still be null after Ensure, so the calls that follow are guarded.
            var tw = TreeWindow.Instance;
            tw?.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            // className is a private TextMeshPro field of the window; its text is the plaque
            // caption.
            var plaque = Traverse.Create(tw).Field<TMPro.TextMeshProUGUI>("className").Value;
            Line("  t1064 class plaque: " + (plaque != null ? "'" + plaque.text + "'" : "MISSING"));
            if (tw != null)
            {
                // Calls the private ShowClassInfo so the screenshot shows the class details.
                Traverse.Create(tw).Method("ShowClassInfo").GetValue();
                yield return Shot("class-plaque", 0.3f);
                tw.Close();
            }
            // Keeps the current path so it can be chosen again once the legacy test is done.
            var path = TreePaths.Chosen;
            var saved = new[] { "pt.path", "pt.path.adopted", "pt.path.free" }.ToDictionary(k => k, k => p.m_customData.TryGetValue(k, out var v) ? v : null);
            int allocBefore = Progress.Current.Allocated.Count;
            // Removing these three keys clears the stored path state, so AdoptLegacy sees a
            // character that never picked a path.
            p.m_customData.Remove("pt.path");
            p.m_customData.Remove("pt.path.adopted");
            p.m_customData.Remove("pt.path.free");
            // A character counts as legacy when it has spent points or opened any gate, and free
            // choice is expected to equal that.
            bool legacy = Progress.Current.SpentPoints > 0 || Progress.Current.OpenGates.Count > 0;
            TreePaths.AdoptLegacy(Progress.Current);
            // The allocated count before and after shows whether adopting a legacy path changed
            // the allocations.
            Line("  t1069 legacy character (spent " + Progress.Current.SpentPoints + "): free choice " + TreePaths.FreeChoice + " (expected " + legacy + "), path " + (TreePaths.Chosen?.Key ?? "none") + ", allocated " + allocBefore + " -> " + Progress.Current.Allocated.Count);
            if (TreePaths.FreeChoice)
            {
                // Takes the first path when free choice is offered, then logs whether the offer
                // was used up.
                TreePaths.Choose(TreePaths.All[0]);
                Line("  t1069 after choosing: path " + TreePaths.Chosen?.Key + ", free choice " + TreePaths.FreeChoice + ", allocated " + Progress.Current.Allocated.Count);
            }
            if (path != null) TreePaths.Choose(path);
            foreach (var kv in saved)
            {
                if (kv.Value != null) p.m_customData[kv.Key] = kv.Value;
                else p.m_customData.Remove(kv.Key);
            }
            // Only link events deserve to print, so open the analytics journal for the drain and close it again.
            var open = Traverse.Create(typeof(Link)).Field("open").GetValue<HashSet<string>>();
            // The open set of journal channels is private; adding analytics lets its events be
            // recorded, and the first Drain throws away anything queued before the kills.
            if (open != null)
            {
                open.Add("analytics");
                Link.Drain();
                // Four boars near the player; each gets a 99999 blunt hit with the player as
                // attacker, so the kills are credited to the player.
                var boars = Boars(p, 4, 2f, 1.2f);
                yield return new WaitForSecondsRealtime(1f);
                foreach (var b in boars) if (b != null)
                {
                    var h = new HitData(); h.m_damage.m_blunt = 99999f; h.m_point = b.GetCenterPoint(); h.SetAttacker(p);
                    b.Damage(h);
                }
                yield return new WaitForSecondsRealtime(2f);
                // The second Drain holds only what was queued since the first; the channel is
                // closed again right after.
                var drain = Link.Drain();
                open.Remove("analytics");
                // Only loot, power and path events are printed, as key=value pairs.
                Line("  t1070 journal: " + string.Join(", ", drain.Where(kv => kv.Key.StartsWith("loot.") || kv.Key.StartsWith("power.") || kv.Key.StartsWith("path.")).Select(kv => kv.Key + "=" + kv.Value)));
            }
            else Line("  t1070 Link journal not reachable");
            // ErrStop reports the errors logged since ErrStart at the top of the step.
            Line("  errors in log during the step: " + ErrStop());
        }

        // t1069 through the window itself: a character with an open start gets the path picker.
        static IEnumerator Review2Step(Player p)
        {
            // Builds a character with an open start by hand, then checks that the tree window
            // offers the path picker.
            ErrStart();
            var prog = Progress.Current;
            // gateOrder is private; when it is empty and the tree has gates, the first gate is
            // added and added is set, so the list can be emptied again afterwards.
            var gateOrder = Traverse.Create(prog).Field("gateOrder").GetValue<List<string>>();
            var pathWas = TreePaths.Chosen;
            var saved = new[] { "pt.path", "pt.path.adopted", "pt.path.free" }.ToDictionary(k => k, k => p.m_customData.TryGetValue(k, out var v) ? v : null);
            p.m_customData.Remove("pt.path");
            p.m_customData.Remove("pt.path.adopted");
            p.m_customData.Remove("pt.path.free");
            bool added = false;
            if (gateOrder != null && gateOrder.Count == 0 && Tree.Gates.Any()) { gateOrder.Add(Tree.Gates.First()); added = true; }
            TreePaths.AdoptLegacy(prog);
            Line("  t1069 character with an open start: free choice " + TreePaths.FreeChoice + " (expected True), path " + (TreePaths.Chosen?.Key ?? "none"));
            TreeWindow.Ensure();
            var tw = TreeWindow.Instance;
            // Waiting 1.5 s gives the window time to build before PT_PathPicker is searched for.
            tw.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  t1069 path picker in the tree window: " + (GameObject.Find("PT_PathPicker") != null ? "shown" : "MISSING"));
            yield return Shot("path-free-choice", 0.3f);
            if (TreePaths.FreeChoice) TreePaths.Choose(TreePaths.All[0]);
            Line("  t1069 after choosing: path " + TreePaths.Chosen?.Key + ", free choice " + TreePaths.FreeChoice);
            tw.Close();
            // The list was empty before the gate was added, so clearing it restores the earlier
            // state.
            if (added) gateOrder.Clear();
            p.m_customData.Remove("pt.path");
            if (pathWas != null) TreePaths.Choose(pathWas);
            foreach (var kv in saved)
            {
                if (kv.Value != null) p.m_customData[kv.Key] = kv.Value;
                else p.m_customData.Remove(kv.Key);
            }

            // t1017: the search cells still named own, and how many of them are empty placeholders.
            var own = CraftTree.SearchNodes.Values.Where(n => n.Name != null && System.Text.RegularExpressions.Regex.IsMatch(n.Name, @"^own\d+$")).ToList();
            // The pattern needs exactly "own" followed by digits: "own2294" matches, while "own"
            // and "own12a" do not. Broken entries are counted as empty placeholders.
            Line("  t1017 craft nodes still named own: " + own.Count + " (" + own.Count(n => n.Broken) + " empty placeholders, hidden as in development); own2294 '" + (CraftTree.SearchNodes.TryGetValue("own2294", out var a1) ? a1.Title : "-") + "', own2298 '" + (CraftTree.SearchNodes.TryGetValue("own2298", out var a2) ? a2.Title : "-") + "'");
            tw.Open();
            yield return new WaitForSecondsRealtime(1f);
            // SetCraftMode is private and is invoked with true to switch the window to the
            // crafting tree; 2.5 s lets it build.
            Traverse.Create(tw).Method("SetCraftMode", true).GetValue();
            yield return new WaitForSecondsRealtime(2.5f);
            // t888: the profession tooltip must keep the eureka line.
            string eureka = "-";
            // Takes the first chunk whose Id has a progression area, shows its tooltip at the
            // screen centre and reads the private tipBody text, then stops.
            foreach (var c in CraftTree.Chunks) if (CraftProgressionModel.TryArea(c.Id, out var ar)) { tw.CraftTipShow(null, c, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)); eureka = (Traverse.Create(tw).Field<TMPro.TextMeshProUGUI>("tipBody").Value)?.text ?? "-"; break; }
            // Mathf.Min keeps Substring in range for short text; when nothing was found, the "-"
            // text gives False.
            Line("  t888 profession tooltip has the eureka line: " + eureka.Contains("Eureka") + " | " + eureka.Replace("\n", " / ").Substring(0, Mathf.Min(160, eureka.Length)));
            yield return Shot("eureka-tip", 0.3f);
            tw.Close();
            // Taken after the window closes, so the level diamond shows on the plain HUD.
            yield return Shot("level-diamond", 0.3f);
            Line("  errors in log during the step: " + ErrStop());
        }

        // Rolls and counts the catalog entry of the jewel, then gives forty real items and counts
        // which path each one names.
        static IEnumerator MmJewelStep(Player p)
        {
            // Counts the first Ref of each catalog roll; a null Ref counts as "-" and an empty or
            // null roll as "none".
            var kinds = new Dictionary<string, int>();
            const string mm = "PT_Jewel_HeartOfTheMountainMother";
            var def = PassiveTree.Loot.UniqueItems.Find(mm);
            // The loop is skipped entirely when the catalog entry is not found.
            for (int i = 0; i < 600 && def != null; i++)
            {
                var r = PassiveTree.Loot.UniqueItems.Roll(def, 0);
                string k = r != null && r.Count > 0 ? (r[0].Ref ?? "-") : "none";
                // Adds one to the existing count, or starts it at 1 the first time a key appears.
                kinds[k] = kinds.TryGetValue(k, out var c) ? c + 1 : 1;
            }
            Line("  your path: " + (TreePaths.Chosen?.Key ?? "none") + "; catalog entry " + (def != null) + "; 600 catalog rolls: " + string.Join(", ", kinds.Select(kv => kv.Key + " " + kv.Value)));
            var path = new Dictionary<string, int>();
            for (int i = 0; i < 40; i++)
            {
                var jewel = GiveRaw(p, mm);
                if (jewel == null) break;
                LootAffixes.EnsureRolled(jewel, false);
                // Joins with ";" every custom data value mentioning dreng, seid or path, plus the
                // values of keys containing affix; an item without custom data gives an empty
                // string.
                var data = jewel.m_customData != null ? string.Join(";", jewel.m_customData.Where(kv => kv.Value.Contains("dreng") || kv.Value.Contains("seid") || kv.Value.Contains("path") || kv.Key.Contains("affix")).Select(kv => kv.Value)) : "";
                // Each item is credited to the first path in TreePaths.All whose key appears in
                // its data, and the break keeps it from being counted twice.
                foreach (var d in TreePaths.All) if (data.Contains(d.Key)) { path[d.Key] = (path.TryGetValue(d.Key, out var c) ? c : 0) + 1; break; }
                if (i == 0) Line("  first item data: " + data.Substring(0, Mathf.Min(200, data.Length)));
                p.GetInventory().RemoveItem(jewel);
            }
            Line("  40 real items: " + string.Join(", ", path.Select(kv => kv.Key + " " + kv.Value)));
            // No waits are needed; yield break only makes the method a coroutine like the other
            // steps.
            yield break;
        }

        // t1078: eating the porridge grants a charge, a staff cast that finds a charge spends it and
        // the spell echoes once per burst.
        static IEnumerator EchoStep(Player p)
        {
            ErrStart();
            // Starts from a cleared player, then eats the porridge, which should grant a charge.
            Clear(p);
            var porridge = Give(p, "YggdrasilPorridge");
            if (porridge != null) p.EatFood(porridge);
            // RepeatChance 1 applies to charged attacks and ChargeApplicability 1 to spells, so
            // every charged spell cast is set to echo.
            Rows(new Mod(Stat.RepeatChance, 1, false){Overs = new[]{Subject.ChargedAttack}}, new Mod(Stat.ChargeApplicability, 1, false){Overs = new[]{Subject.Spell}});
            var staff = Give(p, "StaffFireball");
            if (staff != null) p.EquipItem(staff);
            var boars = Boars(p, 1, 8f, 1.4f);
            yield return new WaitForSecondsRealtime(1f);
            Calm(boars);
            // The player is turned toward the single spawned boar before casting.
            Face(p, boars[0], true);
            for (int cast = 0; cast < 2; cast++)
            {
                // This wait uses scaled game time, because the charge cooldown is a game-time
                // tunable.
                yield return new WaitForSeconds(Tunables.Of("charge.cooldown"));
                // Grants a charge directly each cast, and tops up eitr and stamina so cost never
                // blocks the attack.
                ChargedAttacks.GrantFrom(Trigger.Hit);
                p.AddEitr(999f);
                p.AddStamina(999f);
                // Fired is a running total, so each cast is measured as the difference from this
                // snapshot.
                int f0 = SpellEcho.Fired;
                bool started = p.StartAttack(null, false);
                yield return new WaitForSecondsRealtime(3f);
                // Bursts come from the staff's attack and are at least 1; without a staff the
                // expected count is 1.
                int burst = Mathf.Max(1, staff?.m_shared.m_attack.m_projectileBursts ?? 1);
                Line("  t1078 cast " + (cast + 1) + " (started " + started + "): echoes +" + (SpellEcho.Fired - f0) + " (expected 1 per burst, " + burst + "); " + SpellEcho.Last + "; " + ChargedAttacks.Last);
            }
            yield return new WaitForSecondsRealtime(2f);
            // After a further 2 s the total should not have grown past the per-cast echoes.
            Line("  t1078 no late echoes: total fired " + SpellEcho.Fired);
            Gone(boars);
            Rows();
            Line("  errors in log during the step: " + ErrStop());
        }

        // Slam path: one slam among three boars should set off exactly one aftershock.
        static IEnumerator SlamStep(Player p)
        {
            Clear(p);
            // A chance of 1 means every slam should trigger, so any extra beyond one aftershock
            // would come from chaining.
            Rows(new Mod(Stat.AftershockChance, 1, false));
            var sledge = Give(p, "SledgeIron");
            p.EquipItem(sledge);
            var boars = Boars(p, 3, 1.8f, 1.2f);
            yield return new WaitForSecondsRealtime(1.2f);
            Calm(boars);
            // Erupted is a running total; the result is its change across one attack.
            int f0 = Aftershock.Erupted;
            p.StartAttack(null, false);
            yield return Shot("slam", 0.5f);
            yield return new WaitForSecondsRealtime(1.6f);
            Line("  one slam with three targets: aftershocks +" + (Aftershock.Erupted - f0) + " (expected 1, no chain)");
            Gone(boars);
        }
    }
}
