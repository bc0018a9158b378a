/*
 * Tests one subclass node as a coroutine, yielding waits so the game can equip weapons and refresh
 * stats between steps. It saves the test flags and the two save-data entries it changes, chooses
 * the Soulkeeper, then checks that the node's spirit share and three reference mods are read back
 * at their written values. It finds and prints the node's path from a start node. For each weapon
 * it measures tooltip, dry blow and Preview with the node off and then on. The finally block
 * restores every flag and save entry and recomputes stats, even when the step ends early or
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// The Soulkeeper's «gain as extra spirit» node: its share rows are read as
    /// written, and with the node taken each weapon's blow gains spirit, the
    /// Preview agrees with the blow and the tooltip stays unchanged.
    /// </summary>
    private static IEnumerator SoulTip1204Step(Player p)
    {
        ErrStart();
        // acBad is zeroed so the summary at the end counts only this step's failed checks.
        acBad = 0;
        Clear(p);
        Rows();
        Dictionary<string, string> cd = p.m_customData;
        bool savedTest = ClassTrees.TestFree;
        bool savedAny = Subclasses.AnyPath;
        // TryGetValue leaves these null when a key is missing, and the finally block then removes
        // the key instead of writing it back.
        cd.TryGetValue("pt.sub.active", out string saveSub);
        cd.TryGetValue(ClassTrees.SaveKey("asc-soulkeeper"), out string saveRot);
        try
        {
            // These three switches stay on for the whole step and are reset in the finally block.
            ClassTrees.TestFree = true;
            Subclasses.AnyPath = true;
            Subclasses.Bypass.Add("asc-soulkeeper");
            var def = ClassTrees.Of("asc-soulkeeper");
            var rot = def?.Nodes.Find(n => n.Local == "soulmind-rot");
            Ac(def != null && rot != null && ClassTrees.Choose(p, "asc-soulkeeper"),
                $"Soulkeeper chosen, its «gain as extra spirit» node {rot?.Local} ({rot?.Node.Name})");
            // A yield break inside try still runs the finally block, so the flags are restored.
            if (def == null || rot == null) yield break;
            // manaAs is the expected share. First throws if the node has no flat spirit
            // GainAsExtra mod, which also ends the step through the finally block.
            float manaAs = rot.Node.Mods.First(m => m.Stat == Stat.GainAsExtra && m.Subject == Subject.Spirit && m.Form == Form.Flat).Value;

            // the node's way from the tree's start, printed
            var come = new List<string>();
            // qu maps each reached node to the node it was reached from, with start nodes mapped
            // to null. Breadth-first order makes that path the shortest by hops.
            var qu = new Dictionary<string, string>();
            var bq = new Queue<ClassTrees.ClassNode>();
            foreach (ClassTrees.ClassNode s in def.Nodes.Where(n => n.Start))
            {
                bq.Enqueue(s);
                qu[s.Local] = null;
            }
            while (bq.Count > 0)
            {
                ClassTrees.ClassNode c = bq.Dequeue();
                foreach (ClassTrees.ClassNode n in def.Neighbours(c))
                    if (!qu.ContainsKey(n.Local)) { qu[n.Local] = c.Local; bq.Enqueue(n); }
            }
            // Walks the parents back from the node's parent and stops at a start node. For start
            // S, then A, B and the node, come is [B, A], printed reversed as "A -> B -> node".
            // come is also passed to TakeNode.
            for (string at = qu[rot.Local]; at != null && !def.Nodes.First(n => n.Local == at).Start; at = qu[at]) come.Add(at);
            Line("  way to the node: " + string.Join(" -> ", come.AsEnumerable().Reverse()) + " -> " + rot.Local);

            Mod mana = rot.Node.Mods.First(m => m.Stat == Stat.GainAsExtra);
            // Reference rows built outside the class tree. The flat and increased forms are both
            // expected to read 0.1, and the conversion is expected to read 1 under Stat.Elemental.
            var gainSpirit = new Mod(Stat.GainAsExtra, 0.1f) { Form = Form.Flat, Overs = [Subject.Spirit] };
            var gainInc = new Mod(Stat.GainAsExtra, 0.1f) { Form = Form.Inc, Overs = [Subject.Spirit] };
            var elem = new Mod(Stat.Conversion, 1f) { Form = Form.Flat, Overs = [Subject.Burning, Subject.Spirit] };
            const Stat St = Stat.DamagePart;
            float viaVillagerSlot = StatsWith(mana).Get(St, Subjects.Of(Subject.FromAllDamage, Subject.Spirit).Slotted().Require(Subject.FromAllDamage, Subject.None));
            float viaMainTree = StatsWith(gainSpirit).Get(St, Subjects.Of(Subject.Physical, Subject.Spirit).Slotted());
            float incForm = StatsWith(gainInc).Get(St, Subjects.Of(Subject.Physical, Subject.Spirit).Slotted());
            float byElem = StatsWith(elem).Get(Stat.Elemental, Subjects.Of(Subject.Burning, Subject.Spirit).Slotted());
            // Each read must match within 1e-4 to allow for float rounding.
            Ac(Mathf.Abs(viaVillagerSlot - manaAs) < 1e-4f && Mathf.Abs(viaMainTree - 0.1f) < 1e-4f
                && Mathf.Abs(incForm - 0.1f) < 1e-4f && Mathf.Abs(byElem - 1f) < 1e-4f,
                $"share rows read as written: Rot into Spirit {viaVillagerSlot:0.###} (want {manaAs:0.###}), flat 10% physical as spirit {viaMainTree:0.###}, increased form {incForm:0.###}, flat 100% burning to spirit {byElem:0.###}");
            // ClassContext is on only while the class-tree texts are described, and it is reset in
            // finally so the main-tree texts below are described without it.
            StatText.ClassContext = true;
            try
            {
                Line($"  texts: «{StatText.DescribeMod(mana)}»; «{StatText.DescribeMod(elem)}»");
            }
            finally
            {
                StatText.ClassContext = false;
            }
            Line($"  main-tree text: «{StatText.DescribeMod(gainSpirit)}», increased form «{StatText.DescribeMod(gainInc)}»");

            string[] way = ["SwordIron", "StaffFireball", "PT_StaffKindling", "PT_SceptrePious"];
            for (int i = 0; i < way.Length; i++)
            {
                string prefab = way[i];
                var it = Kit(GiveRaw(p, prefab));
                yield return Wield(p, it, 4f);
                yield return W(ArenaBumpsMax);
                // A weapon that is not in hand fails its check and is skipped before the node is
                // touched.
                if (it == null || !p.IsItemEquiped(it))
                {
                    Ac(false, $"{prefab}: in hand");
                    continue;
                }
                // The node is set, then a short wait follows, and Progress.Current.Stats is
                // fetched again after each change, because the stats object from before may be
                // stale.
                TakeNode(false, cd, rot, come);
                yield return W(0.2f);
                StatSet stats = Progress.Current.Stats;
                float tipWithout = TooltipSpirit(it);
                // A missing blow reads as -1.
                float blowWithout = Effects.DryBlow(p, it, null, stats, 1f, false)?.m_damage.m_spirit ?? -1f;
                float previewWithout = Preview.Typed(it, stats, null).m_spirit;
                TakeNode(true, cd, rot, come);
                yield return W(0.2f);
                stats = Progress.Current.Stats;
                HitData withHit = Effects.DryBlow(p, it, null, stats, 1f, false);
                float tipWith = TooltipSpirit(it);
                float blowWith = withHit?.m_damage.m_spirit ?? -1f;
                float previewWith = Preview.Typed(it, stats, null).m_spirit;
                // the sceptre's spirit is split between the swing and Smite's
                // help blow, so both are built and summed
                if (prefab == "PT_SceptrePious")
                {
                    Skills.SkillType skill = it.m_shared.m_skillType;
                    var strike = new HitData { m_damage = Sceptres.PhysicalOf(it.GetDamage()), m_hitType = HitData.HitType.PlayerHit, m_skill = skill };
                    strike.SetAttacker(p);
                    ItemDrop.ItemData saved = WeaponAffixes.Override;
                    // Push returns the previous tags and Pop puts them back. Override is restored
                    // in finally, so a throwing BuildBlow leaves neither changed.
                    HitTag savedTags = HitContext.Push(Preview.BlowTags(WeaponAffixes.For(it, false, false, null), it.m_shared.m_attack));
                    WeaponAffixes.Override = it;
                    try { Effects.BuildBlow(p, skill, ref strike, stats, true); }
                    finally { WeaponAffixes.Override = saved; HitContext.Pop(savedTags); }
                    var help = new HitData { m_damage = Sceptres.ElementalOf(it.GetDamage()), m_hitType = HitData.HitType.PlayerHit, m_skill = skill };
                    help.SetAttacker(p);
                    // Smite's help blow is built with its own tags, covering the area, spell-gem
                    // and Smite parts.
                    savedTags = HitContext.Push(HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite);
                    WeaponAffixes.Override = it;
                    try { Effects.BuildBlow(p, skill, ref help, stats, true); }
                    finally { WeaponAffixes.Override = saved; HitContext.Pop(savedTags); }
                    Line($"  {prefab}: the swing's spirit {strike.m_damage.m_spirit:0.##} + Smite's {help.m_damage.m_spirit:0.##} = {strike.m_damage.m_spirit + help.m_damage.m_spirit:0.##} (one dry blow of the whole sceptre {blowWith:0.##})");
                    blowWith = strike.m_damage.m_spirit + help.m_damage.m_spirit;
                }
                Line($"  {prefab}: tooltip «{PassiveTree.UI.ItemTooltip.DamageProbe(it)}»");
                // The check passes when the blow rises by more than 0.5, Preview is within 1 of
                // the blow both without and with the node, and the tooltip moves by at most 0.5.
                Ac(blowWith > blowWithout + .5f && Mathf.Abs(previewWith - blowWith) <= 1f && Mathf.Abs(previewWithout - blowWithout) <= 1f && Mathf.Abs(tipWith - tipWithout) <= .5f,
                    $"{prefab}: spirit without the node - tooltip {tipWithout:0}, blow {blowWithout:0.##} (Preview {previewWithout:0.##}); with {manaAs:P0} as extra spirit - tooltip {tipWith:0}, blow {blowWith:0.##} (Preview {previewWith:0.##}); want Preview = the blow, the blow up, the tooltip unchanged");
                // Removes the weapon so the next one starts from an empty hand.
                Clear(p);
                yield return W(0.2f);
            }
        }
        finally
        {
            ClassTrees.TestFree = savedTest;
            Subclasses.AnyPath = savedAny;
            Subclasses.Bypass.Remove("asc-soulkeeper");
            // The keys are removed first and only the saved values are written back, so keys that
            // were absent before stay absent.
            cd.Remove("pt.sub.active"); cd.Remove(ClassTrees.SaveKey("asc-soulkeeper"));
            if (saveSub != null) cd["pt.sub.active"] = saveSub;
            if (saveRot != null) cd[ClassTrees.SaveKey("asc-soulkeeper")] = saveRot;
            // Stats are recomputed after the save data is restored, so the node's effect is gone.
            Progress.Current?.RecomputeStats();
            Clear(p); Rows();
        }
        // Prints OK, or the number of failed checks, along with the errors gathered since
        // ErrStart.
        Line($"  soultip1204: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
    }
}
