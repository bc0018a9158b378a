/*
 * Four coroutine self-test steps run inside the live game, each driving one part of the mod and
 * printing a pass or fail line per check. Every step uses the same frame: ErrStart begins error
 * capture, a local bad counter collects failed checks, Line prints each result with "! FAIL" added
 * on a mismatch, and a closing line prints OK or the problem count followed by what ErrStop
 * returns. Steps yield between heavy loops and UI changes. Steps that change shared state (craft
 * progress, admin switches, tuning edits, charge state) put it back in finally blocks, so later
 * steps start from the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // t1160. The projectile-count affixes roll at most 1 and never in tier T0, have no special tier above T4,
        // and a value already rolled on an item reads the same whatever its tier.
        static IEnumerator T1160Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // The three dictionaries are keyed by these four affix ids and track the largest
            // normalized value, how often each affix rolled, and how often it rolled in tier T0;
            // affixes outside this set are ignored in the loop.
            string[] ids = new string[] { "tree.extraprojectiles.w", "tree.projectilepierce.w", "tree.projectilechain.w", "tree.projectilebounce.w" };
            Dictionary<string, float> max = ids.ToDictionary(i => i, i => 0f);
            Dictionary<string, int> seen = ids.ToDictionary(i => i, i => 0);
            Dictionary<string, int> t0 = ids.ToDictionary(i => i, i => 0);
            // A fixed seed makes the 9000 roll attempts (6 prefabs by 1500) repeat identically
            // from run to run, so a failure can be reproduced.
            System.Random rng = new System.Random(1160);
            foreach (string prefab in new string[] { "BowDraugrFang", "BowHuntsman", "CrossbowArbalest", "SpearBronze", "MaceIron", "PickaxeIron" })
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                // A prefab missing from ObjectDB is reported and skipped rather than counted as a
                // failure.
                if (go == null) { Line("  t1160 no prefab " + prefab); continue; }
                for (int n = 0; n < 1500; n++)
                {
                    ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = go;
                    // Each attempt gets a new, empty custom-data dictionary before
                    // LootRoller.Generate writes into it.
                    item.m_customData = new Dictionary<string, string>();
                    // Attempts where generation reports false are skipped and add nothing to the
                    // counts.
                    if (!LootRoller.Generate(item, 160, ItemRarity.Rare, 1f, rng, "t1160", out _)) continue;
                    GearEnvelope env = GearEnvelope.Of(item);
                    if (env == null) continue;
                    foreach (GearEnvelope.Affix a in env.Affixes)
                    {
                        if (!max.ContainsKey(a.Def)) continue;
                        LootCatalog.AffixDef def = a.Definition;
                        // Dividing the stored value by the mod's Scale turns it back into a
                        // projectile count; for example, a stored 3 × Scale reads as 3.
                        float v = a.ModAt(0).Value / def.Mods[0].Scale;
                        seen[a.Def]++;
                        max[a.Def] = Mathf.Max(max[a.Def], v);
                        if (a.Tier == "T0") t0[a.Def]++;
                    }
                }
                // Yielding once per prefab spreads the work over frames, one batch of 1500 rolls
                // per frame.
                yield return null;
            }
            foreach (string id in ids)
            {
                // An affix passes when its largest count is at most 1 and it never rolled T0; an
                // affix that never rolled also passes with 0 and 0, which is why the roll count is
                // printed.
                bool ok = max[id] <= 1f && t0[id] == 0;
                if (!ok) bad++;
                Line(string.Format("  t1160 {0}: rolled {1} times, max value {2:0.#}, tier T0 rolled {3} (expected max 1, T0 0){4}",
                    id, seen[id], max[id], t0[id], ok ? "" : "  ! FAIL"));
            }
            foreach (string id in ids)
            {
                // Better is asked for the tier above T4 with false as its third argument; the
                // check passes when there is none or when the tier returned is not Special.
                LootCatalog.TierDef above = LootRoller.Better(LootCatalog.Find(id), "T4", false);
                bool ok = above == null || !above.Special;
                if (!ok) bad++;
                Line("  t1160 " + id + ": tier above T1 for the Ascendant Rune: " + (above == null ? "none" : above.Id) + " (expected none)" + (ok ? "" : "  ! FAIL"));
            }
            LootCatalog.AffixDef chain = LootCatalog.Find("tree.projectilechain.w");
            // Two affixes are built by hand with the same stored value, 3 × Scale, but tiers T4
            // and T0; both must read back as 3, so the value read depends on what is stored and
            // not on the tier.
            GearEnvelope.Affix old = new GearEnvelope.Affix { Def = chain.Id, Tier = "T4", Place = chain.Place, Target = chain.Target };
            old.Mods.Add(new GearEnvelope.RawMod { Stat = (int)chain.Mods[0].Stat, Form = (int)chain.Mods[0].Form, Rolled = 3f, Value = 3f * chain.Mods[0].Scale });
            GearEnvelope.Affix crafted = new GearEnvelope.Affix { Def = chain.Id, Tier = "T0", Place = chain.Place, Target = chain.Target };
            crafted.Mods.Add(new GearEnvelope.RawMod { Stat = (int)chain.Mods[0].Stat, Form = (int)chain.Mods[0].Form, Rolled = 3f, Value = 3f * chain.Mods[0].Scale });
            float oldReads = old.ModAt(0).Value / chain.Mods[0].Scale;
            float craftedReads = crafted.ModAt(0).Value / chain.Mods[0].Scale;
            // Approximately absorbs float rounding from multiplying by Scale and dividing again.
            bool same = Mathf.Approximately(oldReads, 3f) && Mathf.Approximately(craftedReads, 3f);
            if (!same) bad++;
            Line(string.Format("  t1160 old item, chain +3 in tier T1 reads as +{0:0.#}; craft tier T0 +3 reads as +{1:0.#} (expected 3, 3: a rolled value belongs to the item since the 25.10 legacy audit b857d7c0b){2}",
                oldReads, craftedReads, same ? "" : "  ! FAIL"));
            Line("  t1160 projectile counts: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1162. Every craft mastery option has a switch in the settings window; turning one off takes its grant away, turning it on gives it back.
        static IEnumerator T1162Step(Player p)
        {
            ErrStart();
            int bad = 0;
            IReadOnlyList<CraftMasterySwitches.Entry> all = CraftMasterySwitches.All;
            // Entries are grouped by profession into "name count" strings for the report line.
            string[] profs = all.GroupBy(e => e.Prof).Select(g => g.Key + " " + g.Count()).ToArray();
            Line(string.Format("  t1162 switches: {0} options in {1} professions [{2}] (expected well over 0 - before t1162 the game made none)",
                all.Count, profs.Length, String.Join(", ", profs)));
            // With no switches the step prints its errors and ends at once, without the summary
            // line.
            if (all.Count == 0)
            {
                bad++;
                Line("  ! t1162: no switches");
                Line("  errors: " + ErrStop());
                yield break;
            }
            // The settings window is toggled under TreeWindow's Root, so the tree window is
            // created and opened first.
            TreeWindow.Ensure();
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.6f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return W(0.4f);
            SettingsWindow sw = SettingsWindow.Instance;
            bool opened = sw != null;
            if (sw != null)
            {
                // Opening the craft-mastery section and expanding the "delver" profession puts the
                // switches on screen for the screenshot that follows.
                sw.OpenCraftMasteries();
                sw.ExpandCraftProfession("delver");
            }
            yield return W(0.5f);
            Line(string.Format("  t1162 window opened {0}, admin can edit {1} (expected True, True)", opened, DifficultyAdmin.CanEdit));
            // A window that did not open or missing edit rights counts as one failure, but the
            // step continues.
            if (!opened || !DifficultyAdmin.CanEdit) bad++;
            yield return Shot("t1162-window", 0.25f);
            // The option named "Tidy Pack" is preferred because the grant checks below look at
            // Stat.TidyPack; if it is absent, the first entry is used.
            CraftMasterySwitches.Entry entry = all.FirstOrDefault(e => e.Option.Name == "Tidy Pack") ?? all[0];
            CraftProgress craft = Progress.Current.Craft;
            string nodeId = null;
            int optIndex = -1;
            // The craft tree is searched for the first node whose options include this option by
            // name; its key and option index are kept, and nodeId stays null when none matches.
            foreach (KeyValuePair<string, Node> kv in CraftTree.SearchNodes)
            {
                List<NodeOption> opts = kv.Value.Options;
                if (opts == null) continue;
                int i = opts.FindIndex(o => o != null && o.Name == entry.Option.Name);
                if (i >= 0) { nodeId = kv.Key; optIndex = i; break; }
            }
            // Taken and Choice are snapshotted so the finally block can restore the player's craft
            // progress exactly.
            HashSet<string> takenWas = new HashSet<string>(craft.Taken);
            Dictionary<string, string> choiceWas = new Dictionary<string, string>(craft.Choice);
            try
            {
                if (nodeId != null)
                {
                    craft.Taken.Add(nodeId);
                    // The node's choice is stored as the option's Id, or "#" plus its index when
                    // the Id is null.
                    craft.Choice[nodeId] = CraftTree.SearchNodes[nodeId].Options[optIndex].Id ?? "#" + optIndex;
                }
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                bool hadOn = Progress.Current.Stats.Has(Stat.TidyPack);
                bool worksOn = CraftMasteries.Works(entry.Option);
                // Set reports whether the change went out; the 0.6 s wait lets it apply before
                // stats are recomputed and read again.
                bool sent = DifficultyAdmin.Set<bool>(entry.Config, false);
                yield return W(0.6f);
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                bool valueOff = entry.Config.Value;
                bool hadOff = Progress.Current.Stats.Has(Stat.TidyPack);
                bool worksOff = CraftMasteries.Works(entry.Option);
                bool offSwitch = CraftMasterySwitches.Off(entry.Option);
                yield return Shot("t1162-off", 0.25f);
                DifficultyAdmin.Set<bool>(entry.Config, true);
                yield return W(0.6f);
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
                bool valueBack = entry.Config.Value;
                bool hadBack = Progress.Current.Stats.Has(Stat.TidyPack);
                // The check passes only if the node was found and all ten observations match the
                // on, off and back-on expectations.
                bool ok = nodeId != null && hadOn && worksOn && sent && !valueOff && !hadOff && !worksOff && offSwitch && valueBack && hadBack;
                if (!ok) bad++;
                Line(string.Format("  t1162 '{0}' ({1}) on node {2}: on - granted {3}, can be chosen {4}; turned off (sent {5}) - setting {6}, switch off {7}, granted {8}, can be chosen {9}; back on - setting {10}, granted {11} ",
                    entry.Option.Name, entry.Prof, nodeId, hadOn, worksOn, sent, valueOff, offSwitch, hadOff, worksOff, valueBack, hadBack)
                    + "(expected True, True; True - False, True, False, False; True, True)" + (ok ? "" : "  ! FAIL"));
            }
            finally
            {
                // The finally block runs even when the coroutine is stopped early: it turns the
                // switch back on if it was left off, restores Taken and Choice from the snapshots,
                // recomputes stats and closes both windows.
                if (!entry.Config.Value) DifficultyAdmin.Set<bool>(entry.Config, true);
                craft.Taken.Clear();
                foreach (string n in takenWas) craft.Taken.Add(n);
                craft.Choice.Clear();
                foreach (KeyValuePair<string, string> c in choiceWas) craft.Choice[c.Key] = c.Value;
                Progress.Current.RecomputeStats();
                sw?.CloseCraftMasteries();
                SettingsWindow.Hide();
            }
            Line("  t1162 craft mastery switches: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1164. The status strip is drawn right after the bars, under the build window and the inventory, and each status shows its node's icon.
        static IEnumerator T1164Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows(new Mod[] { new Mod(Stat.OnslaughtChance, 1f, false), new Mod(Stat.RageGain, 1f, false) });
            yield return W(0.4f);
            TimedStatus.Onslaught(30f);
            // Rage is shown with the text "5" and an icon chosen from the rage stats, while the
            // parry status takes its icon from a condition instead.
            TimedStatus.Show("Rage", "Rage", "test", "tree:berserk", 30f, false, "5", false, false, StatusIcons.Stats(new Stat[] { Stat.RageGain, Stat.RagePct, Stat.RageEffectPct }));
            TimedStatus.Show("NextHitAfterParry", "Parry opening", "test", "v2:parry", 30f, false, null, false, false, StatusIcons.When(Condition.NextHitAfterParry));
            yield return W(0.8f);
            Hud hud = Hud.instance;
            Transform root = hud.m_rootObject.transform;
            // The strip is found by name under the HUD root; if it is absent its index is -1,
            // which fails the order check.
            Transform stripGo = root.Find("PT_BuffStrip");
            int stripIdx = stripGo != null ? stripGo.GetSiblingIndex() : -1;
            // TopOf returns the ancestor that sits directly under the given root, so sibling
            // indices of different HUD blocks can be compared; the eitr bar root is used when
            // present, otherwise the stamina bar root.
            Transform bars = BuffStrip.TopOf(hud.m_eitrBarRoot != null ? hud.m_eitrBarRoot : hud.m_staminaBar2Root, root);
            Transform build = BuffStrip.TopOf(hud.m_pieceSelectionWindow.transform, root);
            Transform buildHud = BuffStrip.TopOf(hud.m_buildHud.transform, root);
            // A hammer is given and equipped so that TogglePieceSelection can open the build
            // window.
            ItemDrop.ItemData hammer = Give(p, "Hammer");
            if (hammer != null) p.EquipItem(hammer, true);
            yield return W(0.4f);
            hud.TogglePieceSelection();
            yield return W(0.6f);
            bool buildOpen = Hud.IsPieceSelectionVisible();
            int buildIdx = build != null ? build.GetSiblingIndex() : -1;
            int buildHudIdx = buildHud != null ? buildHud.GetSiblingIndex() : -1;
            // A lower sibling index is drawn earlier, so a strip before the build window block
            // lies underneath it.
            bool order = stripIdx >= 0 && build != null && stripIdx < buildIdx;
            if (!order) bad++;
            Line(string.Format("  t1164 HUD order: status strip {0} (bars block {1}), build window block {2} {3}, build HUD {4}, build window open {5} (expected strip right after the bars and before the build window){6}",
                stripIdx, bars != null ? bars.name + " " + bars.GetSiblingIndex() : "-", build != null ? build.name : "-", buildIdx, buildHudIdx, buildOpen, order ? "" : "  ! FAIL"));
            yield return Shot("t1164-build-menu", 0.25f);
            if (buildOpen) hud.TogglePieceSelection();
            yield return W(0.3f);
            InventoryGui.instance.Show(null, 1);
            yield return W(0.6f);
            Canvas stripCanvas = stripGo != null ? stripGo.GetComponentInParent<Canvas>()?.rootCanvas : null;
            Canvas invCanvas = InventoryGui.instance.GetComponentInParent<Canvas>()?.rootCanvas;
            string how = "-";
            // under starts true, so if either root canvas is missing the check passes and the
            // report shows "-".
            bool under = true;
            if (stripCanvas != null && invCanvas != null)
            {
                // On separate canvases, sortingOrder decides and a tie passes; on a shared canvas,
                // the sibling indices of the HUD's and the inventory's top-level ancestors are
                // compared.
                if (stripCanvas != invCanvas)
                {
                    under = stripCanvas.sortingOrder <= invCanvas.sortingOrder;
                    how = string.Format("canvas {0} {1} vs {2} {3}", stripCanvas.name, stripCanvas.sortingOrder, invCanvas.name, invCanvas.sortingOrder);
                }
                else
                {
                    Transform hudTop = BuffStrip.TopOf(root, stripCanvas.transform);
                    Transform invTop = BuffStrip.TopOf(InventoryGui.instance.transform, stripCanvas.transform);
                    under = hudTop != null && invTop != null && hudTop.GetSiblingIndex() < invTop.GetSiblingIndex();
                    how = string.Format("same canvas, HUD {0} vs inventory {1}", hudTop?.GetSiblingIndex(), invTop?.GetSiblingIndex());
                }
            }
            if (!under) bad++;
            Line("  t1164 inventory over the strip: " + how + " (expected the strip's HUD drawn before the inventory)" + (under ? "" : "  ! FAIL"));
            yield return Shot("t1164-inventory", 0.25f);
            InventoryGui.instance.Hide();
            yield return W(0.3f);
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects().ToList())
            {
                TimedStatus.SE_TreeTimed timed = se as TimedStatus.SE_TreeTimed;
                if (timed == null || timed.Key == null) continue;
                // Status keys carry the "PassiveTree_" prefix, which is stripped before looking
                // them up in Picked and PickedSprite.
                string key = timed.Key.Substring("PassiveTree_".Length);
                StatusIcons.Picked.TryGetValue(key, out string node);
                StatusIcons.PickedSprite.TryGetValue(key, out Sprite sprite);
                // When a sprite was picked, the status icon must be that exact sprite; when none
                // was, the recorded node must be "-".
                bool ok = sprite == null ? node == "-" : se.m_icon == sprite;
                if (!ok) bad++;
                Line("  t1164 status " + key + ": node " + (node ?? "(no source)") + ", icon " + (se.m_icon != null ? se.m_icon.name : "none")
                    + " vs node icon " + (sprite != null ? sprite.name : "none - old key kept") + (ok ? "" : "  ! FAIL"));
            }
            Line("  t1164 status bar: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // t1171. Each charge source has its own 2 s cooldown: the same source can't charge again at once, another source can.
        private static IEnumerator T1171Step(Player p)
        {
            ErrStart();
            // The tuning edits are swapped for a copy with the charge cooldown at 0 and put back afterwards.
            Traverse bag = Traverse.Create(typeof(Tunables)).Field("edits");
            // The current edits dictionary, which may be null, is kept so the finally block can
            // put it back.
            Dictionary<string, float> keep = bag.GetValue<Dictionary<string, float>>();
            // The copy sets "charge.cooldown" to 0 so only the per-source cooldown can block a
            // charge; SourceCooldown is still expected to be 2 s.
            Dictionary<string, float> mix = new Dictionary<string, float>(keep ?? new Dictionary<string, float>()) { ["charge.cooldown"] = 0f }; bag.SetValue(mix);
            int bad = 0;
            try
            {
                float cd = ChargedAttacks.SourceCooldown;
                Line("  t1171 source cooldown " + cd.ToString("0.##") + " s (expected 2)");
                if (Mathf.Abs(cd - 2f) > 0.01f) bad++;
                foreach (Trigger src in new[] { Trigger.Cast, Trigger.Jump, Trigger.Parry, Trigger.Sprint })
                {
                    // Each one is measured on its own, from nothing.
                    ChargedAttacks.ResetForTest(); TimedStatus.Hide("ChargedAttack");
                    // For each source: grant, spend, then grant again from the same source, which
                    // must not give a charge and must leave more than 1.5 s of cooldown; another
                    // source must then charge at once.
                    ChargedAttacks.GrantFrom(src);
                    bool first = ChargedAttacks.Ready;
                    ChargedAttacks.SpendForTest();
                    ChargedAttacks.GrantFrom(src);
                    bool again = ChargedAttacks.Ready;
                    float left = ChargedAttacks.SourceLeft(src);
                    Trigger other = src == Trigger.Cast ? Trigger.Jump : Trigger.Cast;
                    ChargedAttacks.GrantFrom(other);
                    bool otherOk = ChargedAttacks.Ready;
                    ChargedAttacks.SpendForTest();
                    // Waiting 2.1 s is just past the 2 s source cooldown, so the same source must
                    // charge again; over four sources the loop takes at least 8.4 s.
                    yield return new WaitForSeconds(2.1f);
                    ChargedAttacks.GrantFrom(src);
                    bool many = ChargedAttacks.Ready;
                    ChargedAttacks.SpendForTest();
                    bool ok = first && !again && left > 1.5f && otherOk && many;
                    if (!ok) bad++;
                    Line("  t1171 " + src + ": first charge " + first + ", again at once " + again
                        + " (left " + left.ToString("0.0") + " s), another source (" + other + ") " + otherOk
                        + ", after 2.1 s " + many + " (expected True, False ~2 s, True, True)" + (ok ? "" : "  ! FAIL"));
                }
            }
            finally { bag.SetValue(keep); ChargedAttacks.ResetForTest(); TimedStatus.Hide("ChargedAttack"); }
            // The tuning edits and charge state have already been restored by the finally block at
            // this point, whether or not the loop finished.
            Line("  t1171 charge source cooldown: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
