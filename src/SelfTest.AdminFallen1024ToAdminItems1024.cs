/*
 * Runs in-game test scenarios as Unity coroutines, each yielding waits between steps so the world
 * and UI can update before results are checked. Every scenario opens with ErrStart and ends by
 * printing a summary line and the ErrStop result, so those calls must stay paired. Scenarios that
 * change player progress, spawned objects or stat rows undo them afterwards, some in finally
 * blocks that run even if a step throws or the coroutine is stopped early. Screenshots are taken
 * at key states for visual inspection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Places the heart jewel on the node with the most mods, then checks that nearby nodes are
        /// converted, that a rebuild keeps the conversion, and that removing the jewel restores
        /// node data and icons.
        /// </summary>
        private static System.Collections.IEnumerator AdminFallen1024Step(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p); Rows();
            UI.TreeWindow.Ensure();
            UI.TreeWindow window = UI.TreeWindow.Instance;
            window.Open();
            // The loop waits while the window is still building, so the node views and their icons
            // exist before they are captured.
            yield return W(5f);
            while (window.Building) yield return W(0.5f);
            // These copies are taken before anything changes: the finally block restores the
            // player's allocation and choices from them, and the original node data is compared
            // after the jewel is removed.
            Progress progress = Progress.Current;
            HashSet<string> oldAllocated = new HashSet<string>(progress.Allocated);
            Dictionary<string, int> oldChoices = new Dictionary<string, int>(progress.Choices);
            Dictionary<string, (string, string, Mod[])> original = Tree.Nodes.ToDictionary(
                k => k.Key, k => (k.Value.Name, k.Value.Icon, k.Value.Mods.ToArray()));
            // Sprites are keyed by node id and later compared by reference, so the test needs the
            // very same sprite objects back. ToDictionary throws if two views share a node id.
            var icons = window.GetComponentsInChildren<UI.NodeView>(true)
                .Where(v => v.Node != null && v.Icon != null)
                .ToDictionary(v => v.Node.Id, v => v.Icon.sprite);
            ItemDrop.ItemData heart = GiveRaw(p, "PT_Jewel_HeartOfFallenRunes");
            LootAffixes.EnsureRolled(heart, false);
            heart.m_customData.Remove("pt.unid");
            Jewels.Gem gem = Jewels.Gem.Of(heart);
            float radius = Jewels.RadiusOf(gem);
            // Picking the node with the most mods gives the jewel a dense area to act on. First
            // throws if no node has any mods.
            Node origin = Tree.Nodes.Values.Where(n => n.Mods.Count > 0)
                .OrderByDescending(n => n.Mods.Count).First();
            string[] converted = null;
            try
            {
                // The origin is marked allocated before the gem is placed in it.
                progress.Allocated.Add(origin.Id);
                Jewels.Place(p, origin.Id, gem, true);
                yield return W(3f);
                // A node counts as converted exactly when FallenRunes reports a source for it.
                converted = Tree.Nodes.Values.Where(n => FallenRunes.SourceOf(n.Id) != null).Select(n => n.Id).ToArray();
                Check(converted.Length > 0, "t1753 heart transforms nodes: " + converted.Length);
                // Only two converted nodes are allocated, so the restore check covers both
                // allocated and unallocated nodes.
                foreach (string id in converted.Take(2)) progress.Allocated.Add(id);
                progress.AfterChange();
                window.TestFocus(origin.Pos, 0.5f);
                yield return Shot("t1753-heart-in", 1f);
                // The extra Build must not wipe the conversion history that SourceOf reads.
                Tree.Build();
                Check(converted.All(id => FallenRunes.SourceOf(id) != null), "t1753 redundant Build preserves conversion history");
                // Removal runs the lift, drop and take-out calls in that order.
                Jewels.LiftView(origin.Id);
                Jewels.Drop();
                Jewels.TakeOut(p, origin.Id);
                yield return W(4f);
                Check(converted.All(id => Same(Tree.Nodes[id], original[id])), "t1753 removing heart restores allocated and unallocated node data");
                var now = window.GetComponentsInChildren<UI.NodeView>(true)
                    .Where(v => v.Node != null && v.Icon != null)
                    .ToDictionary(v => v.Node.Id, v => v.Icon.sprite);
                // Only nodes that had an icon at the start are compared. A node with no view now
                // maps to null, which fails the reference check.
                Check(converted.Where(icons.ContainsKey).All(id => ReferenceEquals(now.TryGetValue(id, out Sprite sprite) ? sprite : null, icons[id])),
                    "t1753 visible node icons return to their original sprites");
                yield return Shot("t1753-heart-out", 0.5f);
            }
            finally
            {
                // If a step threw before TakeOut ran, the gem is still in place, so it is taken
                // out before the old progress is restored.
                if (Jewels.GemIn(p, origin.Id) != null) Jewels.TakeOut(p, origin.Id);
                // Clear followed by UnionWith refills the existing set instead of replacing it, so
                // other holders of that set see the restored state.
                progress.Allocated.Clear(); progress.Allocated.UnionWith(oldAllocated);
                progress.Choices.Clear();
                foreach (var choice in oldChoices) progress.Choices[choice.Key] = choice.Value;
                progress.AfterChange();
                window.Close();
                Clear(p); Rows();
            }
            Line("  adminfallen1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Links a gate to one portal, then re-links it to a second portal while feeding in a stale
        /// snapshot of the first. The newest destination must win and the pending entry must clear.
        /// </summary>
        private static System.Collections.IEnumerator AdminGate1024Step(Player p)
        {
            ErrStart();
            bad = 0;
            Rows(new Mod(Stat.GoldlightGate, 1f, false));
            List<GameObject> made = new List<GameObject>();
            Cw cw = new Cw { p = p, made = made };
            try
            {
                GameObject a = Spawn("portal_wood", 4f, ref cw);
                GameObject b = Spawn("portal_wood", 8f, ref cw);
                GameObject c = Spawn("PT_GoldlightGate", -4f, ref cw);
                yield return W(1f);
                ZDO za = a.GetComponent<ZNetView>().GetZDO();
                ZDO zb = b.GetComponent<ZNetView>().GetZDO();
                ZDO zc = c.GetComponent<ZNetView>().GetZDO();
                // Distinct tags give each portal a name for the link to carry.
                za.Set(ZDOVars.s_tag, "pov-test-old");
                zb.Set(ZDOVars.s_tag, "pov-test-new");
                GoldlightGate.Inscribe(zc.m_uid, za.m_uid);
                yield return W(0.4f);
                Check(GoldlightGate.LeadsBack(za), "t1747 initial return link activates promptly");
                GoldlightGate.Inscribe(zc.m_uid, zb.m_uid);
                // The private pending map is read by reflection and given an entry pointing at
                // portal b, keyed by the gate id and false.
                var pending = (Dictionary<(ZDOID, bool), GoldlightGate.Link>)AccessTools.Field(typeof(GoldlightGate), "pending").GetValue(null);
                pending[(zc.m_uid, false)] = new GoldlightGate.Link { Valid = true,
                    Pos = zb.GetPosition(), Rot = zb.GetRotation(), Name = zb.GetString(ZDOVars.s_tag, "") };
                // Restoring with portal a's position, rotation and tag simulates an old snapshot
                // arriving late.
                GoldlightGate.Restore(zc, za.GetPosition(), za.GetRotation(), za.GetString(ZDOVars.s_tag, ""));
                // Moving nextPending five seconds ahead holds back pending processing, so the
                // check sees the outcome of Restore alone.
                AccessTools.Field(typeof(GoldlightGate), "nextPending").SetValue(null, Time.time + 5f);
                GoldlightGate.CheckNow();
                yield return W(0.4f);
                Check(GoldlightGate.Same(GoldlightGate.LinkOf(zc).Pos, zb.GetPosition()) && !GoldlightGate.LeadsBack(za) && GoldlightGate.LeadsBack(zb),
                    "t1747 delayed old snapshot cannot restore previous destination or return link");
                // Setting nextPending to zero lets the pending entry be processed during the
                // following 2.2 second wait.
                AccessTools.Field(typeof(GoldlightGate), "nextPending").SetValue(null, 0f);
                yield return W(2.2f);
                Check(!pending.ContainsKey((zc.m_uid, false)) && GoldlightGate.Same(GoldlightGate.LinkOf(zc).Pos, zb.GetPosition()),
                    "t1747 owner snapshot converges and pending link clears");
                Check(b.GetComponent<TeleportWorld>().TargetFound(), "t1747 new destination is usable for return travel");
                Line("  t1747 network delay simulated in live world; no second client used");
            }
            finally
            {
                foreach (var o in made) if (o) ZNetScene.instance.Destroy(o);
                Rows();
                // After the stat rows are reset, CheckNow is called again so the gate state is
                // re-evaluated.
                GoldlightGate.CheckNow();
            }
            Line("  admingate1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Checks that an atmospheric ShadowPerson is kept out of the rarity system and loses any
        /// stars it already has, while a Frysling stays eligible.
        /// </summary>
        private static System.Collections.IEnumerator AdminGhost1024Step(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p); Rows();
            yield return ToArena(p);
            Vector3 d = RcOpen(p, 15f);
            // The creature is spawned five units along the open direction and faces back toward
            // the player.
            Character shadow = RcSpawn("ShadowPerson", p.transform.position + d * 5f, -d);
            Check(shadow != null && CreatureRarity.Atmospheric(shadow) && !CreatureRarity.Eligible(shadow),
                "t1730 native village ShadowPerson is excluded from combat rarity");
            RarityRoll.RollStars(shadow, 6);
            Check(shadow.GetLevel() == 1, "t1730 star roll cannot promote atmospheric apparition");
            // Writing pt.crmod 3 and level 4 imitates a creature that was already promoted, so
            // that Sync has stars and a modifier to strip.
            shadow.m_nview.GetZDO().Set("pt.crmod", 3);
            shadow.SetLevel(4);
            RarityRoll.Sync(shadow);
            Check(shadow.GetLevel() == 1 && RarityMods.On(shadow) == RarityMods.Mod.None,
                "t1730 existing stars and modifiers are removed");
            RcLook(p, RcFlat(shadow.transform.position - p.transform.position));
            yield return Shot("t1730-shadowperson-active", 3f);
            // The damage modifiers and health are only logged, not checked.
            Line("  t1730 native damage modifiers: " + shadow.m_damageModifiers.m_blunt + "/" +
                shadow.m_damageModifiers.m_slash + "/" + shadow.m_damageModifiers.m_pierce + ", health=" +
                shadow.GetMaxHealth());
            ZNetScene.instance.Destroy(shadow.gameObject);
            Character frysling = RcSpawn("Frysling", p.transform.position + d * 6f, -d);
            Check(frysling != null && !CreatureRarity.Atmospheric(frysling) && CreatureRarity.Eligible(frysling),
                "t1730 real northern combat creature remains eligible");
            ZNetScene.instance.Destroy(frysling.gameObject);
            Line("  adminghost1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Uses a bronze whetstone as a currency item on several gear pieces and checks the repair
        /// amount, the stack use, and that it is refused on iron armour and on items without
        /// durability.
        /// </summary>
        private static System.Collections.IEnumerator AdminItems1024Step(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p); Rows();
            InventoryGui inv = InventoryGui.instance;
            // The inventory must be shown for the right-click and select handlers to act on the
            // grid.
            inv.Show(null, 1);
            yield return W(ArenaBumpsMax);
            ItemDrop.ItemData stone = GiveRaw(p, "PT_WhetstoneBronze");
            // A stack of twenty covers the seven targets, each of which uses one stone at most.
            stone.m_stack = 20;
            // A description that no longer contains the placeholder means the repair amount was
            // filled in.
            Check(Runes.IsCurrency(stone) && !UI.ItemTooltip.DescProbe(stone).Contains("{whet.repair}"),
                "t1720 stone is currency and description resolves the current repair amount");
            string[] targets = { "SwordBronze", "ShieldBronzeBuckler", "HelmetBronze",
                "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "Hammer" };
            for (int i = 0; i < targets.Length; i++)
            {
                string prefab = targets[i];
                ItemDrop.ItemData target = GiveRaw(p, prefab);
                // Starting at half durability leaves room for the repair. With a max of 200 and a
                // whet.repair of 0.25, durability must go from 100 to 150 within 0.01.
                target.m_durability = target.GetMaxDurability() * 0.5f;
                float before = target.m_durability;
                int stack = stone.m_stack;
                // Right-clicking the stone and then selecting a target is the sequence that
                // applies the currency.
                inv.OnRightClickItem(inv.m_playerGrid, stone, stone.m_gridPos);
                inv.OnSelectedItem(inv.m_playerGrid, target, target.m_gridPos, InventoryGrid.Modifier.Select);
                yield return W(0.2f);
                Check(Mathf.Abs(target.m_durability - before - target.GetMaxDurability() *
                    Tunables.Of("whet.repair")) < 0.01f && stone.m_stack == stack - 1,
                    "t1720 currency click repairs and consumes exactly one: " + prefab);
                // The second pass starts at full durability, so no repair can happen and the stack
                // must stay the same.
                target.m_durability = target.GetMaxDurability();
                stack = stone.m_stack;
                inv.OnRightClickItem(inv.m_playerGrid, stone, stone.m_gridPos);
                inv.OnSelectedItem(inv.m_playerGrid, target, target.m_gridPos, InventoryGrid.Modifier.Select);
                Check(stone.m_stack == stack, "t1720 full durability consumes nothing: " + prefab);
            }
            ItemDrop.ItemData ironArmour = GiveRaw(p, "ArmorIronChest");
            // Durability of 1 means any repair at all would show up as a change.
            ironArmour.m_durability = 1f;
            int before2 = stone.m_stack;
            inv.OnRightClickItem(inv.m_playerGrid, stone, stone.m_gridPos);
            inv.OnSelectedItem(inv.m_playerGrid, ironArmour, ironArmour.m_gridPos, InventoryGrid.Modifier.Select);
            Check(ironArmour.m_durability == 1f && stone.m_stack == before2,
                "t1720 bronze stone cannot repair iron armour or consume itself");
            ItemDrop.ItemData jute = GiveRaw(p, "Wood");
            // The check runs the target test on the item directly rather than clicking through the
            // inventory.
            Check(!Loot.RuneActions.CanTarget("PT_WhetstoneBronze", jute), "t1720 materials without durability are not repair targets");
            yield return Shot("t1720-whetstones", ArenaBumpsMax);
            inv.Hide();
            Clear(p); Rows();
            Line("  adminitems1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

    }
}
