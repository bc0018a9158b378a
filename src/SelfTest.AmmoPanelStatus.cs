using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Ammunition in the node panel: a projectile damage node, the per-stack tooltip numbers before and after the
        // node rows, a general damage node, a node without damage, and the notes shown when bolts or all ammunition
        // are missing.
        public static IEnumerator AmmoPanelStatus(Player p)
        {
            ErrStart();
            var fail = new Mark();
            // The panel setting is forced on so the preview renders; the previous value is put
            // back in the finally block, so the user's choice survives a failed or aborted run.
            bool was = Plugin.ShowDamagePanel.Value;
            Plugin.ShowDamagePanel.Value = true;
            try
            {
                Clear(p);
                // No node rows at all: what the node adds decides.
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);
                var weapon = GiveRaw(p, "BowFineWood");
                if (weapon != null) weapon.m_gridPos = new Vector2i(0, 0);
                var wood = GiveRaw(p, "ArrowWood");
                var fire = GiveRaw(p, "ArrowFire");
                var bolt = GiveRaw(p, "BoltBone");
                var inv = p.GetInventory();
                // A second stack of wood arrows in another cell, so the panel must merge two
                // stacks of one ammunition into a single line.
                var worn = wood?.Clone();
                if (worn != null) inv.AddItem(worn, new Vector2i(inv.GetWidth() - 1, 3));
                // Bail out before anything is equipped; the finally block still restores the
                // setting and clears the player.
                if (weapon == null || wood == null || fire == null || bolt == null) { Expect(false, "items given", ref fail); yield break; }
                // Raised after the raw adds so listeners see the new stacks before the bow is
                // wielded.
                inv.Changed(false, false);
                yield return Wield(p, weapon, 4f);
                // Fire arrows are equipped so they count as the worn ammunition, which must be the
                // first ammo line.
                p.EquipItem(fire, true);
                yield return W(0.6f);
                Progress.Current?.RecomputeStats();
                yield return W(0.3f);

                PassiveTree.UI.TreeWindow.Ensure();
                var win = PassiveTree.UI.TreeWindow.Instance;
                win.Open();
                yield return W(3f);
                // Waits up to 60 seconds, polling every 0.3 s, for the window to finish building;
                // if it never does, the checks below still run against whatever the panel holds.
                for (float t = 0; t < 60 && win.Building; t += 0.3f) yield return W(0.3f);
                // A projectile damage node: every ammunition individually, as its own tooltip shows it.
                var proj = new Mod(Stat.DamagePct, 0.4f) { Overs = new[] { Subject.Projectile } };
                var arows = new Node { Id = "selftest-ammo-proj", Name = "Projectile damage", Size = NodeSize.Small };
                arows.Mods.Add(proj);
                win.TestDmgPanel(arows);
                yield return null;
                var lines = Preview.Lines.Where(prv => prv.Name == ItemName(fire) || prv.Name == ItemName(wood) || prv.Name == ItemName(bolt)).ToList();
                Line("  panel: " + string.Join("; ", Preview.Lines.Select(ln => ln.Name + " " + ln.HitNow.ToString("0.#") + "->" + ln.HitNext.ToString("0.#"))));
                Expect(AmmoLine(wood) != null && AmmoLine(fire) != null && AmmoLine(bolt) != null, "projectile damage node: wood arrows, fire arrows and bone bolts in the panel", ref fail);
                Expect(lines.Count > 0 && lines[0].Name == ItemName(fire), "worn ammunition (fire arrows) is the first ammo line: " + (lines.Count > 0 ? lines[0].Name : "-"), ref fail);
                Expect(LineCount(wood) == 1, "two stacks of wood arrows - one line: " + LineCount(wood), ref fail);
                var bowLine = AmmoLine(weapon);
                // Projectile damage applies to ammunition only, so a bow line, if shown, must stay
                // within 0.05 of its own value.
                Expect(bowLine == null || Mathf.Abs(bowLine.HitNext - bowLine.HitNow) < 0.05f, "the bow itself does not grow from increased projectile damage: " + (bowLine != null ? string.Format("{0:0.#}->{1:0.#}", bowLine.HitNow, bowLine.HitNext) : "no bow line"), ref fail);
                // The stack tooltip numbers: 'now' = what the tooltip shows in game, 'after' = +40% projectile damage.
                var was0 = new Dictionary<ItemDrop.ItemData, Preview.Line>();
                // Copies of the numbers are taken now, because the later Rows call and recompute
                // rebuild the preview lines.
                foreach (var s in new[] { wood, fire, bolt })
                {
                    var lne = AmmoLine(s);
                    if (lne != null) was0[s] = new Preview.Line { HitNow = lne.HitNow, HitNext = lne.HitNext };
                }
                foreach (var s in new[] { wood, fire, bolt })
                {
                    if (!was0.TryGetValue(s, out var lne)) continue;
                    float tnow = TooltipHit(s);
                    // The 1.5 tolerance absorbs tooltip rounding; a negative value from TooltipHit
                    // means no tooltip number and fails the check.
                    Expect(tnow >= 0 && Mathf.Abs(lne.HitNow - tnow) <= 1.5f, string.Format("{0} 'now' {1:0.#} = its tooltip {2:0.#}", ItemName(s), lne.HitNow, tnow), ref fail);
                    // With +40%, a line must rise by more than 0.5 to count as growth.
                    Expect(lne.HitNext > lne.HitNow + 0.5f, string.Format("{0} grows: {1:0.#} -> {2:0.#}", ItemName(s), lne.HitNow, lne.HitNext), ref fail);
                }
                // +40% projectile damage among the node rows: each arrow stack of the panel rises on its own.
                Rows(new[] { proj });
                yield return W(0.4f);
                Progress.Current?.RecomputeStats();
                yield return W(0.3f);
                foreach (var s in new[] { wood, fire, bolt })
                {
                    if (!was0.TryGetValue(s, out var lne)) continue;
                    float tnow = TooltipHit(s);
                    // Compared with the copied 'after' from before the rows were applied; a 1.5
                    // tolerance again for tooltip rounding.
                    Expect(tnow >= 0 && Mathf.Abs(lne.HitNext - tnow) <= 1.5f, string.Format("{0} panel 'after' {1:0.#} = its tooltip with +40% projectile damage {2:0.#}", ItemName(s), lne.HitNext, tnow), ref fail);
                    // The panel and Preview.Total with the rows must agree.
                    float total = Preview.Total(s, Progress.Current?.Stats, null);
                    // The panel and Preview.Total use the same math, so only 0.05 of slack is
                    // allowed here.
                    Expect(Mathf.Abs(lne.HitNext - total) <= 0.05f, string.Format("{0} panel 'after' {1:0.##} = Preview.Total with the rows {2:0.##}", ItemName(s), lne.HitNext, total), ref fail);
                }
                // The rows are cleared again so the general damage node is measured from the
                // unmodified base.
                Rows(Array.Empty<Mod>());
                yield return W(0.4f);
                Progress.Current?.RecomputeStats();
                yield return W(0.3f);
                // A general damage node: every arrow stack rises on its own, the bow on its own numbers.
                var gen = new Node { Id = "selftest-ammo-all", Name = "Damage", Size = NodeSize.Small };
                gen.Mods.Add(new Mod(Stat.DamagePct, 0.4f));
                win.TestDmgPanel(gen);
                yield return null;
                var bowL = AmmoLine(weapon);
                var fireL = AmmoLine(fire);
                Expect(bowL != null && bowL.HitNext > bowL.HitNow + 0.5f && fireL != null && fireL.HitNext > fireL.HitNow + 0.5f, "general damage node: bow " + (bowL != null ? string.Format("{0:0.#}->{1:0.#}", bowL.HitNow, bowL.HitNext) : "-") + " and fire arrows " + (fireL != null ? string.Format("{0:0.#}->{1:0.#}", fireL.HitNow, fireL.HitNext) : "-") + " both shown", ref fail);
                // A node that changes nothing of ammunition shows no ammo line.
                var noammo = new Node { Id = "selftest-ammo-none", Name = "Health", Size = NodeSize.Small };
                noammo.Mods.Add(new Mod(Stat.MaxHealthFlat, 20f));
                win.TestDmgPanel(noammo);
                yield return null;
                // The bolt-note check makes sure a node with no damage does not fall into the
                // missing-ammunition branch.
                Expect(AmmoLine(wood) == null && AmmoLine(bolt) == null && !Preview.Lines.Any(prv => prv.Name == L.Id("ui.preview.no-bolts", "No bolts in the inventory")), "a node that leaves ammunition alone shows no ammo line", ref fail);
                // A node with projectile damage (generated): its panel must list the worn arrows and the bolt.
                var pr = Progress.Current;
                // Only unallocated nodes are used, since an allocated node already counts toward
                // 'now' and would show no rise.
                var node = Tree.Nodes.Values.FirstOrDefault(t2 => (pr == null || !pr.Allocated.Contains(t2.Id))
                    && t2.Mods.Any(o => o.Stat == Stat.ProjSurge && Array.IndexOf(o.Overs ?? Array.Empty<Subject>(), Subject.Projectile) >= 0));
                // A tree without such a node only logs a line; it does not count as a failure.
                if (node != null)
                {
                    win.TestDmgPanel(node);
                    yield return null;
                    Expect(AmmoLine(fire) != null && AmmoLine(bolt) != null, "tree node " + node.Id + " '" + node.Title + "': arrows and bolts in the panel", ref fail);
                }
                else
                    Line("  (no unallocated projectile damage node in the tree)");
                // Removing the bolts sets up the arrows-only case; fire arrows stay worn.
                inv.RemoveItem(bolt);
                inv.Changed(false, false);
                yield return W(0.2f);

                // Arrows only: the arrow lines and one note about the missing bolts.
                win.TestDmgPanel(arows);
                yield return null;
                var notes = Preview.Lines.Where(prv => prv.Name == L.Id("ui.preview.no-bolts", "No bolts in the inventory") || prv.Name == L.Id("ui.preview.no-ammo", "No arrows or bolts in the inventory")).ToList();
                // Exactly one note is allowed: the bolt note appears and the no-ammo note does
                // not.
                Expect(notes.Count == 1 && notes[0].Name == L.Id("ui.preview.no-bolts", "No bolts in the inventory") && AmmoLine(fire) != null, "arrows only: arrow lines and one note '" + string.Join("|", notes.Select(prv => prv.Name)) + "'", ref fail);

                // No ammunition at all: no lines, one clear note, and the panel stays shown.
                p.UnequipItem(fire, false);
                // Any item besides the wielded bow with a non-empty ammo type counts as ammunition;
                // ToList avoids changing the inventory while it is being enumerated.
                foreach (var it in inv.GetAllItems().Where(it => it != weapon && it.m_shared.m_ammoType != "").ToList()) inv.RemoveItem(it);
                inv.Changed(false, false);
                yield return W(0.2f);
                win.TestDmgPanel(arows);
                yield return null;
                var fprev = Preview.Lines.Where(prv => prv.Name == L.Id("ui.preview.no-ammo", "No arrows or bolts in the inventory")).ToList();
                // The panel must stay shown even when its only content is the note.
                Expect(fprev.Count == 1 && fprev[0].Name == L.Id("ui.preview.no-ammo", "No arrows or bolts in the inventory") && win.TestSidePanel.StartsWith("shown"), "no ammunition: the panel shows one note '" + string.Join("|", fprev.Select(prv => prv.Name)) + "', panel " + win.TestSidePanel, ref fail);

                win.Close();
            }
            finally
            {
                void restore()
                {
                    Plugin.ShowDamagePanel.Value = was;
                    // Clear and the empty rows run even after an early yield break, so the next
                    // self-test starts from a bare player.
                    Clear(p);
                    Rows(Array.Empty<Mod>());
                    Line("  ammopreview1108: " + (fail.bad == 0 ? "OK" : (fail.bad + " problem(s)")));
                    Line("  errors: " + ErrStop());
                }
                restore();
            }
        }
    }
}
