/*
 * Runs an in-game self-test coroutine in three stages. The first checks that a jotun_heir class
 * node raises one plain small passive node's stat by about half, and leaves class nodes and path
 * nodes unchanged. The second allocates Fatebinder class nodes in groups and reads the link,
 * trinket and stat values each group sets. The third spawns a linked wolf and a Greyling to
 * exercise the spectral copy and the Last Thread in live combat. It touches shared state
 * (Progress.Current allocations, the player's custom data, a link gate and spawned characters),
 * and finally blocks put that state back before AscQualityStep runs and the summary lines print.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The jewel ones: Blood of the Ancients %-increases the
        /// small nodes' small mods — the weapon panel and the class nodes
        /// per the excludes — and Fatebinder’s remaining nodes: the longer
        /// memory, more trinket slots, the gentler circle and its spectral
        /// answer and last thread.</summary>
        public static IEnumerator AscJw(Player p)
        {
            // ErrStart pairs with ErrStop on the last line, whose result becomes the printed
            // errors line.
            ErrStart();
            int bad = 0;
            // The classes, the player and the rows are reset first so the stage's before and after
            // readings start from a known baseline.
            ClearClasses();
            Clear(p);
            Rows();

            Progress pr = Progress.Current;
            ClassTrees.Def def = ClassTrees.Of("jotun_heir");
            ClassTrees.ClassNode classNode =
                def?.Local("jotun-small-effect");
            // The stage needs the class node, at least one of its rows and a playable class. If
            // any is missing, one failure is counted and the rest of the stage is skipped.
            if (classNode == null || classNode.Node.Mods.Count == 0 ||
                !ClassTrees.Playable("jotun_heir"))
            {
                bad++;
                Line(string.Format(
                    "  Blood of the Ancients: node {0}, rows {1}, playable {2}  ! FAIL",
                    classNode != null, classNode?.Node.Mods.Count ?? 0,
                    ClassTrees.Playable("jotun_heir")));
            }
            else
            {
                Node picked = null;
                Mod row = default;
                // Takes the first node, in Tree.Nodes.Values order, that is small, not broken, not
                // already allocated and has exactly one mod.
                foreach (Node n in Tree.Nodes.Values)
                {
                    if (n.Size != NodeSize.Small || n.Broken ||
                        pr.Allocated.Contains(n.Id) || n.Mods.Count != 1) continue;
                    Mod mod = n.Mods[0];
                    // Skips conditional rows, rows with an over part, rows with a nonzero From,
                    // strong jewel mods, non-positive values and More rows, so the picked row
                    // passes every listed filter.
                    if (mod.AnyCond || mod.AnyOver || mod.From != 0 ||
                        JewelStrongMods.IsStrong(mod) || mod.Value <= 0f ||
                        mod.Form == Form.More) continue;
                    picked = n; row = mod; break;
                }
                if (picked == null)
                {
                    bad++;
                    Line("  Blood of the Ancients: no small node with a plain line in the tree  ! FAIL");
                }
                else
                {
                    // The picked node is allocated by hand before the baseline is read, and the
                    // outer finally removes it even if a check throws.
                    pr.Allocated.Add(picked.Id);
                    try
                    {
                        pr.RecomputeStats();
                        // The stat is read as Total plus its Flat and Inc alternates, and the same
                        // sum is read again after the class nodes are allocated.
                        float before = pr.Stats.Total(row.Key) +
                            pr.Stats.Alt(row.Key, Form.Flat) +
                            pr.Stats.Alt(row.Key, Form.Inc);
                        Allocate("jotun_heir",
                            "jotun-small-effect-small", "jotun-small-effect");
                        float after = pr.Stats.Total(row.Key) +
                            pr.Stats.Alt(row.Key, Form.Flat) +
                            pr.Stats.Alt(row.Key, Form.Inc);
                        float share = JotunHeir.SmallNodeBoost(p);
                        // The share must be within 0.01 of 0.5, and at least one small node must
                        // be counted as boosted.
                        Check(Mathf.Abs(share - 0.5f) < 0.01f &&
                            JotunHeir.LastSmallBoosted > 0,
                            string.Format("Blood of the Ancients: share {0:P0} on {1} small node(s) (expected 50%, 1+)",
                                share, JotunHeir.LastSmallBoosted));
                        // The 0.49 factor leaves room for float rounding. For a row value of 10, a
                        // rise of 4.9 or more passes, against an expected +5.
                        Check(after - before >= row.Value * 0.49f,
                            string.Format("Blood of the Ancients: {0} {1:0.###} -> {2:0.###} with {3} giving {4:0.###} (expected +{5:0.###} or more)",
                                row.Key, before, after, picked.Id, row.Value,
                                row.Value * 0.5f));
                        // The class tree's own small node must get a share of exactly zero.
                        Check(JotunHeir.SmallBoostOf(def.Local("jotun-small-effect-small").Node) == 0f,
                            "Blood of the Ancients: class nodes are not boosted");
                        // Subtracting Jewels.BoostOf from the panel's shown boost leaves only the
                        // class share, which must match the computed share within 0.01.
                        float shown = TreeWindow.BoostShown(pr, picked) -
                            Jewels.BoostOf(pr, picked);
                        Check(Mathf.Abs(shown - share) < 0.01f,
                            string.Format("Blood of the Ancients: the weapon panel counts {0} with share {1:P0} (expected {2:P0})",
                                picked.Id, shown, share));
                        // Finds the first small jotun_heir node whose X is nonzero. If there is
                        // none, this check is skipped without counting a failure.
                        Node path = Tree.Nodes.Values.FirstOrDefault(n =>
                            n.X != 0 && n.Size == NodeSize.Small &&
                            n.Id.StartsWith("jotun_heir-", StringComparison.Ordinal));
                        if (path != null)
                        {
                            // The boosted count is saved so the check below can show that
                            // allocating a path node leaves both its own share and the count
                            // unchanged.
                            int boosted = JotunHeir.LastSmallBoosted;
                            pr.Allocated.Add(path.Id);
                            try
                            {
                                pr.RecomputeStats();
                                Check(JotunHeir.SmallBoostOf(path) == 0f &&
                                    JotunHeir.LastSmallBoosted == boosted,
                                    string.Format("Blood of the Ancients: path node {0} not boosted (tooltip share {1:P0}, boosted nodes {2} -> {3})",
                                        path.Id, JotunHeir.SmallBoostOf(path), boosted,
                                        JotunHeir.LastSmallBoosted));
                            }
                            finally { pr.Allocated.Remove(path.Id); }
                        }
                    }
                    finally
                    {
                        // Classes are cleared and the picked node removed before RecomputeStats,
                        // so the recomputed stats no longer include either.
                        ClearClasses();
                        pr.Allocated.Remove(picked.Id);
                        pr.RecomputeStats();
                    }
                }
            }

            // Both Find results are used without a null check. The runemaster key builds the
            // custom-data key, and the warden class supplies the gate name.
            Subclasses.Def wardenClass = Subclasses.Find("asc-link-warden");
            Subclasses.Def runemaster = Subclasses.Find("runemaster");
            string link = "pt.sub." + runemaster.Key;
            string linkGate = Subclasses.GateOf(wardenClass);
            string savedLink;
            // TryGetValue leaves savedLink null when the key is absent. The outer finally uses
            // that to choose between restoring the old value and removing the key.
            p.m_customData.TryGetValue(link, out savedLink);
            bool savedAllowed;
            savedAllowed = Link.Allowed(linkGate);
            // The link key is set to runemaster.Need and the gate is opened. Both are put back
            // from savedLink and savedAllowed in the outer finally.
            p.m_customData[link] = runemaster.Need.ToString();
            Link.Allow(linkGate, true);
            Character wolf = null;
            Character mob = null;
            try
            {
                const string warden = "asc-link-warden";
                ClassTrees.Def wardenDef = ClassTrees.Of(warden);
                // The same three-part precondition as the first stage. The failure line also
                // reports the deed count, need, gate name and gate state to help find the cause.
                if (wardenDef == null || (wardenDef.Local(
                        "link-warden-many")?.Node.Mods.Count ?? 0) == 0 ||
                    !ClassTrees.Playable(warden))
                {
                    bad++;
                    Line(string.Format(
                        "  Fatebinder rows: tree {0}, rows {1}, playable {2} (deed {3}/{4}, gate {5} {6})  ! FAIL",
                        wardenDef != null,
                        wardenDef?.Local("link-warden-many")?.Node.Mods.Count ?? 0,
                        ClassTrees.Playable(warden), Subclasses.Count(wardenClass),
                        wardenClass.Need, linkGate, Link.Allowed(linkGate)));
                }
                else
                {
                    // This group is checked for link memory on, a link limit of 3, and at least
                    // 0.49 s of grace, against an expected 0.5 s.
                    Allocate(warden, "link-warden-memory", "link-warden-many",
                        "link-warden-third");
                    {
                        StatSet s = pr.Stats;
                        Check(AllyLinks.Memory && AllyLinks.Limit == 3,
                            string.Format("Fatebinder: memory {0}, link limit {1} (expected True, 3)",
                                AllyLinks.Memory, AllyLinks.Limit));
                        Check(s.Get(Stat.LinkGraceSeconds) >= 0.49f,
                            string.Format("Fatebinder: retention +{0:0.##} s (expected +0.5 s)",
                                s.Get(Stat.LinkGraceSeconds)));
                    }
                    // ClearClasses between groups means each group's checks see only that group's
                    // nodes.
                    ClearClasses();
                    Allocate(warden, "link-warden-trinket-slot");
                    {
                        StatSet s = pr.Stats;
                        // Expects two ordinary trinket slots and a strength of at least ×1.059,
                        // just under the expected ×1.06, to allow for float rounding.
                        Check(Trinkets.OrdinarySlots == 2 &&
                            TrinketEffects.Strength(s, false, false) >= 1.059f,
                            string.Format("Fatebinder: trinket slots {0}, trinket strength ×{1:0.##} (expected 2, ×1.06+)",
                                Trinkets.OrdinarySlots,
                                TrinketEffects.Strength(s, false, false)));
                    }
                    ClearClasses();
                    Allocate(warden, "link-warden-circle", "link-warden-weapon",
                        "link-warden-last-thread");
                    // Efficiency must be within 0.01 of 0.4, and both the spectral and unbroken
                    // stats must be present.
                    Check(AllyLinks.Circle &&
                        Mathf.Abs(AllyLinks.Efficiency - 0.4f) < 0.01f &&
                        pr.Stats.Has(Stat.LinkSpectralWeapon) &&
                        pr.Stats.Has(Stat.LinkUnbroken),
                        string.Format(
                            "Fatebinder: circle {0}, efficiency {1:0.##}, spectral {2}, last thread {3} (expected True, 0.4, True, True)",
                        AllyLinks.Circle, AllyLinks.Efficiency,
                            pr.Stats.Has(Stat.LinkSpectralWeapon),
                            pr.Stats.Has(Stat.LinkUnbroken)));
                    ClearClasses();
                }

                // From here the link stats come straight from carried rows instead of tree nodes.
                // The 120 s grace is far longer than any wait in this stage, and the flat health
                // and eitr give the bearer room to pay the Last Thread costs.
                Clear(p);
                // Own the bond (and the Last Thread’s pool) directly.
                Mod[] carry =
                {
                    new Mod(Stat.MasteryLink2, 1f, false),
                    new Mod(Stat.LinkPersistence, 1f, false),
                    new Mod(Stat.LinkGraceSeconds, 120f, false),
                    new Mod(Stat.LinkSpectralWeapon, 1f, false),
                    new Mod(Stat.LinkUnbroken, 1f, false),
                    new Mod(Stat.MaxHealthFlat, 1500f, false)
                        { Form = Form.Flat },
                    new Mod(Stat.MaxEitrFlat, 400f, false)
                        { Form = Form.Flat },
                };
                Rows(carry);
                Effects.RecomputeFood(p);
                // The wait lets game updates run after the rows and food recompute, before health
                // is topped up to the new maximum.
                yield return W(0.3f);

                p.SetHealth(p.GetMaxHealth());
                p.AddEitr(9999f);
                // The wolf is spawned two units to the bearer's right. It is kept in a variable
                // outside the try so the finally can destroy it.
                wolf = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("Wolf"),
                    p.transform.position + p.transform.right * 2f,
                    Quaternion.identity).GetComponent<Character>();
                yield return W(0.5f);

                Companions.MakeCompanion(wolf, "Link test");
                // The wolf's AI is turned off so it stays where it spawned during the test.
                wolf.GetComponent<BaseAI>().enabled = false;
                AllyLinks.Contact(p, wolf);
                yield return W(ArenaFlat);
                // A link counts only if the wolf is linked and the bearer lookup for it returns
                // this player.
                bool linked = AllyLinks.IsLinked(wolf) &&
                    LinkWardenNet.Bearer(wolf, 1) == p;
                Check(linked,
                    string.Format("link: wolf linked {0}, bonds {1}, bearer found {2}, flags {3}",
                        AllyLinks.IsLinked(wolf), AllyLinks.Count,
                        LinkWardenNet.Bearer(wolf, 1) == p,
                        LinkWardenNet.Own()));

                ItemDrop.ItemData companionBlade = GiveRaw(p, "SwordIron");
                p.EquipItem(companionBlade, true);
                yield return W(0.3f);
                mob = Mob(p, "Greyling", p.transform.position + p.transform.forward * 3f);
                yield return W(0.5f);

                // Without a link, the combat checks are reported as not checked and are not
                // counted as failures.
                if (!linked)
                {
                    Line("  Spectral Response / The Last Thread: not checked, the wolf is not linked");
                }
                else if (mob == null || wolf == null)
                {
                    bad++;
                    Line("  Spectral Response: no Greyling or the wolf is gone  ! FAIL");
                }
                else
                {
                    // The Greyling's AI is turned off, and 5000 health keeps it alive through both
                    // hits so the health lost can be measured.
                    MonsterAI ai = mob.GetComponent<MonsterAI>();
                    if (ai != null) { ai.enabled = false; }
                    mob.SetMaxHealth(5000f);
                    mob.SetHealth(5000f);

                    // Eitr is refilled and contact renewed just before the hits.
                    p.AddEitr(9999f);
                    AllyLinks.Contact(p, wolf);
                    int before = LinkWardenSpectral.Made;
                    float health = mob.GetHealth();

                    // Two wolf hits land back to back, inside one cooldown, so the Made counter
                    // should rise by exactly one.
                    mob.Damage(AscWarden.WolfHit(p, wolf));
                    mob.Damage(AscWarden.WolfHit(p, wolf));
                    yield return W(ArenaFlat);
                    int copies = LinkWardenSpectral.Made - before;
                    Check(copies == 1,
                        string.Format("Spectral Response: copies {0} for two wolf hits inside the cooldown (expected 1); last: {1}",
                            copies, LinkWardenSpectral.Last));
                    // mob is checked again after the yield, because the Greyling may have been
                    // destroyed during the wait.
                    if (mob != null)
                        Check(health - mob.GetHealth() > 20f,
                            string.Format("Spectral Response: greyling lost {0:0.#} (expected the wolf's 20 and the copy's share)",
                                health - mob.GetHealth()));
                    // After another 1.5 s, the count must still be one more than before, which
                    // shows the copy's own hit made no further copy.
                    yield return W(1.5f);
                    Check(LinkWardenSpectral.Made - before == 1,
                        string.Format("Spectral Response: no copy of a copy ({0} after waiting, expected 1)",
                            LinkWardenSpectral.Made - before));

                    if (wolf == null || wolf.IsDead())
                    {
                        bad++;
                        Line("  The Last Thread: the wolf is gone  ! FAIL");
                    }
                    else
                    {
                        p.AddEitr(9999f);
                        AllyLinks.Contact(p, wolf);
                        yield return W(0.2f);
                        // At 5 health out of 200, a 50-damage hit would kill the wolf. The wolf
                        // must stay at 0.99 health or more, and Saved must rise by one.
                        wolf.SetMaxHealth(200f);
                        wolf.SetHealth(5f);
                        float bearerBefore = p.GetHealth();
                        float paidBefore = LinkWardenLastThread.Paid;
                        int savesBefore = LinkWardenLastThread.Saved;
                        HitData last = new HitData
                        {
                            m_point = wolf.GetCenterPoint(),
                            m_hitType = HitData.HitType.EnemyHit,
                        };
                        // Only the generic m_damage field is set, so the hit is a plain amount of
                        // 50.
                        last.m_damage.m_damage = 50f;
                        wolf.ApplyDamage(last, true, false,
                            HitData.DamageModifier.Normal);
                        yield return W(0.3f);
                        float paid = LinkWardenLastThread.Paid - paidBefore;
                        // woken is read once, after the wait, and gates both the checks and the
                        // second hit.
                        bool woken = wolf != null && !wolf.IsDead();
                        Check(woken && wolf.GetHealth() >= 0.99f &&
                            LinkWardenLastThread.Saved - savesBefore == 1,
                            string.Format("The Last Thread: wolf at {0:0.##} after 50 damage at 5 health, held {1} (expected 1+, 1)",
                                wolf != null ? wolf.GetHealth() : -1f,
                                LinkWardenLastThread.Saved - savesBefore));
                        // The lower bound of 8 matches 200% of 4, the health between 5 and the 1
                        // the wolf is held at. The bearer's health must also have dropped.
                        Check(paid >= 8f && bearerBefore - p.GetHealth() > 0f,
                            string.Format("The Last Thread: bearer paid {0:0.#} (expected 200% of the damage, at least 8), lost {1:0.#} health",
                                paid, bearerBefore - p.GetHealth()));

                        if (woken)
                        {
                            // A second, 20-damage hit while the wolf is near 1 health must again
                            // be held, and Paid must grow.
                            float paidSecond = LinkWardenLastThread.Paid;
                            HitData lethal = new HitData
                            {
                                m_point = wolf.GetCenterPoint(),
                                m_hitType = HitData.HitType.EnemyHit,
                            };
                            lethal.m_damage.m_damage = 20f;
                            wolf.ApplyDamage(lethal, true, false,
                                HitData.DamageModifier.Normal);
                            yield return W(0.3f);
                            Check(wolf != null && !wolf.IsDead() &&
                                LinkWardenLastThread.Paid - paidSecond > 0f,
                                string.Format("The Last Thread: at 1 health the wolf still lives and the bearer pays {0:0.#} (expected > 0)",
                                    LinkWardenLastThread.Paid - paidSecond));
                        }
                    }
                }
            }
            finally
            {
                // Spawned characters are destroyed through ZNetScene. Then links, player state,
                // rows and classes are reset, and the custom-data key and gate flag are restored.
                if (wolf != null)
                    ZNetScene.instance.Destroy(wolf.gameObject);
                if (mob != null)
                    ZNetScene.instance.Destroy(mob.gameObject);
                AllyLinks.Clear();
                Clear(p);
                Rows();
                ClearClasses();
                if (savedLink != null)
                    p.m_customData[link] = savedLink;
                else
                    p.m_customData.Remove(link);
                Link.Allow(linkGate, savedAllowed);
            }

            // qbad is reset before AscQualityStep runs as a nested coroutine, and its failures are
            // added to this test's total.
            qbad = 0;
            yield return AscQualityStep(p);
            bad += qbad;
            Line("  ascjw: " + (bad != 0 ? bad + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }
    }
}
