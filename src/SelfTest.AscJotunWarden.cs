/*
 * Runs as a coroutine self-test over a live player and prints one line per check, counting
 * failures in a local tally. It first lends the player a plain unallocated small node and measures
 * how much the Blood of the Ancients class node adds to it, to class nodes and to path nodes. It
 * then fakes the deed and gate that unlock the Fatebinder subclass, reads its rows through the
 * shared Progress stats, and spawns a wolf and a Greyling to exercise links, copied hits and the
 * lethal-hit save. A finally block destroys the spawned creatures and restores rows, taken nodes,
 * the deed entry and the gate, before a follow-up quality step adds its own failure count.
 */
using PassiveTree.Gems;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Blood of the Ancients boosts every small node; the Fatebinder rows and their living behaviours follow.
        private static IEnumerator AscJotunWardenStep(Player p)
        {
            ErrStart();
            int bad = 0;
            PassiveTree.Gems.GemGrants.RowsAlone = true;
            Progress pr = null;
            Character wolf = null;
            Character mob = null;

            // Passes the shared bad counter by reference into ok, so each failed condition is
            // tallied there, and prints whatever text ok returns.
            void check(bool condition, string text) => Line(ok(condition, text, ref bad));
            void take(string tree, params string[] ids) => TakeClassNodes(p, tree, ids);
            void untake() => DropClassNodes(p);
            // Builds a fresh hit on every call, because the two Spectral Response hits must be
            // separate HitData objects; it reads mob and wolf, so it is only called after both
            // have been checked for null.
            HitData wolfHit()
            {
                HitData hit = new HitData { m_point = mob.GetCenterPoint() };
                hit.m_damage.m_pierce = 20f;
                hit.SetAttacker(wolf);
                return hit;
            }

            // Resets to a known baseline before anything is measured: taken class nodes dropped,
            // rows cleared, default rows rebuilt, and only then is Progress.Current captured for
            // the rest of the method.
            untake();
            Clear(p);
            Rows();
            pr = Progress.Current;

            // Blood of the Ancients: a plain small node gains half of its line.
            ClassTrees.Def heir = ClassTrees.Of("jotun_heir");
            ClassTrees.ClassNode boat = heir?.Local("jotun-small-effect");
            // Any one of a missing node, a node with no rows or an unplayable class fails the
            // whole Blood of the Ancients part and skips its checks.
            if (boat == null || boat.Node.Mods.Count == 0 || !ClassTrees.Playable("jotun_heir"))
            {
                bad++;
                Line("  Blood of the Ancients: node " + (boat != null) + ", rows " + (boat != null ? boat.Node.Mods.Count : 0)
                    + ", playable " + ClassTrees.Playable("jotun_heir") + "  ! FAIL");
            }
            else
            {
                Node small = null;
                Mod line = default(Mod);
                // Picks the first small node, in dictionary order, whose single row is
                // unconditional, sourced from the node itself, not strong, positive and not of the
                // More form, so that a half share shows up as a plain additive gain.
                foreach (Node n in Tree.Nodes.Values)
                {
                    if (n.Size != NodeSize.Small || n.Broken || pr.Allocated.Contains(n.Id) || n.Mods.Count != 1) continue;
                    Mod m = n.Mods[0];
                    if (m.AnyCond || m.AnyOver || m.From != Field.Own || JewelStrongMods.IsStrong(m) || m.Value <= 0f
                        || m.Form == Form.More) continue;
                    small = n;
                    line = m;
                    break;
                }
                if (small == null)
                {
                    bad++;
                    Line("  Blood of the Ancients: no small node with a plain line in the tree  ! FAIL");
                }
                else
                {
                    // The node is lent to the player only for this block; the finally below
                    // removes it and recomputes stats, so the saved progress is left as it was.
                    pr.Allocated.Add(small.Id);
                    try
                    {
                        pr.RecomputeStats();
                        // Sums the total with the Flat and Inc alternates of the key, so the gain
                        // is caught whichever form the chosen row adds in.
                        float before = pr.Stats.Total(line.Key) + pr.Stats.Alt(line.Key, Form.Flat) + pr.Stats.Alt(line.Key, Form.Inc);
                        // The after value is read straight from pr.Stats with no RecomputeStats
                        // call here, so it reflects whatever state take leaves behind.
                        take("jotun_heir", "jotun-small-effect-small", "jotun-small-effect");
                        float after = pr.Stats.Total(line.Key) + pr.Stats.Alt(line.Key, Form.Flat) + pr.Stats.Alt(line.Key, Form.Inc);
                        float share = JotunHeir.SmallNodeBoost(p);
                        // Share must fall between 0.49 and 0.51, and at least one small node must
                        // have been boosted.
                        check(Mathf.Abs(share - 0.5f) < 0.01f && JotunHeir.LastSmallBoosted > 0,
                            $"Blood of the Ancients: share {share:P0} on {JotunHeir.LastSmallBoosted} small node(s) (expected 50%, 1+)");
                        // With a row worth 10, the expected gain is 5 and the check accepts
                        // anything from 4.9 up, which leaves room for float rounding.
                        check(after - before >= line.Value * 0.49f,
                            $"Blood of the Ancients: {line.Key} {before:0.###} -> {after:0.###} with {small.Id} giving {line.Value:0.###} (expected +{line.Value * 0.5f:0.###} or more)");
                        // The class's own small node must report a zero share, so the boost
                        // applies only to tree nodes.
                        check(JotunHeir.SmallBoostOf(heir.Local("jotun-small-effect-small").Node) == 0f,
                            "Blood of the Ancients: class nodes are not boosted");

                        // Subtracts the jewel part from the share the window shows, so only the
                        // class share is left to compare with the one computed above.
                        float shown = PassiveTree.UI.TreeWindow.BoostShown(pr, small) - Jewels.BoostOf(pr, small);
                        check(Mathf.Abs(shown - share) < 0.01f,
                            $"Blood of the Ancients: the weapon panel counts {small.Id} with share {shown:P0} (expected {share:P0})");

                        // An allocated path node does not grant more of it.
                        Node onPath = System.Linq.Enumerable.FirstOrDefault(Tree.Nodes.Values,
                            (Node nn) => nn.Size == NodeSize.Small && !pr.Allocated.Contains(nn.Id) && nn.Group >= 0 && Bosses.TreeEndTable.ByGroup(nn.Group) != null);
                        // When no unallocated small node belongs to a group listed in
                        // TreeEndTable, this check is skipped without a line or a failure.
                        if (onPath != null)
                        {
                            // Stores the boosted count before the path node is added; after the
                            // recompute it must be unchanged and the node's own share must be
                            // zero.
                            int where = JotunHeir.LastSmallBoosted;
                            pr.Allocated.Add(onPath.Id);
                            try
                            {
                                pr.RecomputeStats();
                                check(JotunHeir.SmallBoostOf(onPath) == 0f && JotunHeir.LastSmallBoosted == where,
                                    $"Blood of the Ancients: path node {onPath.Id} not boosted (tooltip share {JotunHeir.SmallBoostOf(onPath):P0}, boosted nodes {where} -> {JotunHeir.LastSmallBoosted})");
                            }
                            finally { pr.Allocated.Remove(onPath.Id); }
                        }
                    }
                    finally { untake(); pr.Allocated.Remove(small.Id); pr.RecomputeStats(); }
                }
            }

            // The Fatebinder subclass is unlocked through a foreign deed for the duration of the test.
            Subclasses.Def own = Subclasses.Find("asc-link-warden");
            // The entry written under ownKey and the gate switch are both saved first, so the
            // finally can put back exactly what was there, including removing an entry that did
            // not exist.
            Subclasses.Def foreign = Subclasses.Find("runemaster");
            string ownKey = "pt.sub." + foreign.Key;
            string gate = Subclasses.GateOf(own);
            p.m_customData.TryGetValue(ownKey, out string keepDeed);
            bool keepAllow = Link.Allowed(gate);
            // Writes the foreign subclass's required count as the deed value and opens the gate,
            // which lets the class tree count as playable for the checks below.
            p.m_customData[ownKey] = foreign.Need.ToString();
            Link.Allow(gate, true);
            wolf = null;
            mob = null;
            try
            {
                string zh = "asc-link-warden";
                ClassTrees.Def bundle = ClassTrees.Of(zh);
                // Stays 0 when the tree or the node is missing, which then fails with a line that
                // also shows the deed count and gate state.
                int rows = bundle?.Local("link-warden-many")?.Node.Mods.Count ?? 0;
                if (rows == 0 || !ClassTrees.Playable(zh))
                {
                    bad++;
                    Line("  Fatebinder rows: tree " + (bundle != null) + ", rows " + (bundle?.Local("link-warden-many")?.Node.Mods.Count ?? 0)
                        + ", playable " + ClassTrees.Playable(zh) + " (deed " + Subclasses.Count(own) + "/" + own.Need + ", gate " + gate + " " + Link.Allowed(gate) + ")  ! FAIL");
                }
                else
                {
                    // These three nodes must give link memory, a limit of exactly 3 links and
                    // about half a second of retention, where 0.49 allows for rounding.
                    take(zh, "link-warden-memory", "link-warden-many", "link-warden-third");
                    StatSet st = pr.Stats;
                    check(AllyLinks.Memory && AllyLinks.Limit == 3,
                        $"Fatebinder: memory {AllyLinks.Memory}, link limit {AllyLinks.Limit} (expected True, 3)");
                    check(st.Get(Stat.LinkGraceSeconds) >= 0.49f,
                        $"Fatebinder: retention +{st.Get(Stat.LinkGraceSeconds):0.##} s (expected +0.5 s)");
                    untake();

                    // A threshold of 1.059 accepts a strength of ×1.06 with a small float margin.
                    take(zh, "link-warden-trinket-slot");
                    st = pr.Stats;
                    check(Trinkets.OrdinarySlots == 2 && TrinketEffects.Strength(st, false, false) >= 1.059f,
                        $"Fatebinder: trinket slots {Trinkets.OrdinarySlots}, trinket strength ×{TrinketEffects.Strength(st, false, false):0.##} (expected 2, ×1.06+)");
                    untake();

                    take(zh, "link-warden-circle", "link-warden-weapon", "link-warden-last-thread");
                    // Both grant routines are yielded in turn before the combined check reads the
                    // circle, efficiency and flags.
                    yield return GrantedOnBoard(Stat.LinkNearby);
                    yield return GrantedOnBoard(Stat.LinkSpectralWeapon);
                    // Efficiency must lie within 0.01 of 0.4.
                    check(AllyLinks.Circle && Mathf.Abs(AllyLinks.Efficiency - 0.4f) < 0.01f
                        && pr.Stats.Has(Stat.LinkSpectralWeapon) && pr.Stats.Has(Stat.LinkUnbroken),
                        $"Fatebinder: circle {AllyLinks.Circle}, efficiency {AllyLinks.Efficiency:0.##}, spectral {pr.Stats.Has(Stat.LinkSpectralWeapon)}, last thread {pr.Stats.Has(Stat.LinkUnbroken)} (expected True, 0.4, True, True)");
                    untake();
                }

                // The living behaviours run on test rows: the link talents and enough health and Eitr to take the hits.
                Clear(p);
                // Test rows with a 120 second grace keep the link from lapsing during the waits,
                // and the flat health and Eitr let the player absorb the bearer's cost.
                Rows(new Mod(Stat.MasteryLink2, 1f, false),
                    new Mod(Stat.LinkPersistence, 1f, false), new Mod(Stat.LinkGraceSeconds, 120f, false),
                    new Mod(Stat.LinkSpectralWeapon, 1f, false), new Mod(Stat.LinkUnbroken, 1f, false),
                    new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
                    new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat });
                // Food effects are recomputed and a wait follows so the new maximum health and
                // Eitr are in place before they are filled.
                Effects.RecomputeFood(p);
                yield return W(ArenaBumpsMax);

                ((Character)p).SetHealth(((Character)p).GetMaxHealth());
                ((Character)p).AddEitr(9999f);
                yield return GrantedOnBoard(Stat.LinkSpectralWeapon);
                // The wolf is spawned two units to the player's right, with no rotation.
                wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"),
                    ((Component)p).transform.position + (((Component)p).transform.right * 2f), Quaternion.identity).GetComponent<Character>();
                yield return W(0.5f);
                // Its AI component is switched off so it holds still during the link and hit
                // checks.
                Companions.MakeCompanion(wolf, "Link test");
                ((Behaviour)((Component)wolf).GetComponent<BaseAI>()).enabled = false;
                AllyLinks.Contact(p, wolf);
                yield return W(ArenaFlat);
                // The link counts as formed only when the wolf is linked and LinkWardenNet names
                // the player as its bearer.
                bool pairOK = AllyLinks.IsLinked(wolf) && LinkWardenNet.Bearer(wolf, 1) == p;
                check(pairOK, $"link: wolf linked {AllyLinks.IsLinked(wolf)}, bonds {AllyLinks.Count}, bearer found {LinkWardenNet.Bearer(wolf, 1) == p}, flags {LinkWardenNet.Own()}");

                ItemDrop.ItemData blade = GiveRaw(p, "SwordIron");
                ((Humanoid)p).EquipItem(blade, true);
                yield return W(ArenaBumpsMax);

                // Spectral Response: two wolf hits inside the cooldown make exactly one copy.
                mob = Mob(p, "Greyling", ((Component)p).transform.position + (((Component)p).transform.forward * 3f));
                // Waits half a second after the Greyling is spawned, before it is used.
                yield return W(0.5f);
                // An unlinked wolf only prints an informational line and adds nothing to bad,
                // since the earlier link check already counted it.
                if (!pairOK) Line("  Spectral Response / The Last Thread: not checked, the wolf is not linked");
                else if (mob == null || wolf == null) { bad++; Line("  Spectral Response: no Greyling or the wolf is gone  ! FAIL"); }
                else
                {
                    MonsterAI ai = ((Component)mob).GetComponent<MonsterAI>();
                    if (ai != null) ai.enabled = false;
                    // Raising the Greyling to 5000 health keeps it alive through the two wolf hits
                    // and the copy.
                    mob.SetMaxHealth(5000f);
                    mob.SetHealth(5000f);
                    ((Character)p).AddEitr(9999f);
                    // The link is renewed and the copy count and health are stored right before
                    // the hits, so only these hits are measured.
                    AllyLinks.Contact(p, wolf);
                    int made0 = LinkWardenSpectral.Made;
                    float h0 = mob.GetHealth();
                    // Two hits in a row, with no wait between, both land inside the copy cooldown,
                    // so exactly one copy is expected.
                    mob.Damage(wolfHit());
                    mob.Damage(wolfHit());
                    yield return W(ArenaFlat);
                    int copies = LinkWardenSpectral.Made - made0;
                    check(copies == 1, $"Spectral Response: copies {copies} for two wolf hits inside the cooldown (expected 1); last: {LinkWardenSpectral.Last}");
                    // The Greyling's health loss must exceed the wolf's 20 pierce damage.
                    if (mob != null) check(h0 - mob.GetHealth() > 20f,
                        $"Spectral Response: greyling lost {h0 - mob.GetHealth():0.#} (expected the wolf's 20 and the copy's share)");
                    // After a further 1.5 seconds the count must still rise by one, which shows
                    // the copy did not make a copy of itself.
                    yield return W(1.5f);
                    check(LinkWardenSpectral.Made - made0 == 1, $"Spectral Response: no copy of a copy ({LinkWardenSpectral.Made - made0} after waiting, expected 1)");

                    // The Last Thread: a lethal hit on the wolf is held and the bearer pays for it.
                    if (wolf == null || wolf.IsDead()) { bad++; Line("  The Last Thread: the wolf is gone  ! FAIL"); }
                    else
                    {
                        ((Character)p).AddEitr(9999f);
                        AllyLinks.Contact(p, wolf);
                        yield return W(0.2f);
                        // Five health out of 200 against a 50-damage hit makes the hit lethal
                        // unless The Last Thread holds it.
                        wolf.SetMaxHealth(200f);
                        wolf.SetHealth(5f);
                        float b0 = ((Character)p).GetHealth();
                        float pay0 = LinkWardenLastThread.Paid;
                        int saves0 = LinkWardenLastThread.Saved;
                        // A plain damage hit of EnemyHit type with no attacker is applied straight
                        // to the wolf.
                        HitData pierce = new HitData { m_point = wolf.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit };
                        pierce.m_damage.m_damage = 50f;
                        wolf.ApplyDamage(pierce, true, false, HitData.DamageModifier.Normal);
                        yield return W(ArenaBumpsMax);
                        float paid = LinkWardenLastThread.Paid - pay0;
                        bool alive = wolf != null && !wolf.IsDead();
                        // The wolf must be left with at least 0.99 health and exactly one save
                        // must be counted.
                        check(alive && wolf.GetHealth() >= 0.99f && LinkWardenLastThread.Saved - saves0 == 1,
                            $"The Last Thread: wolf at {(wolf != null ? wolf.GetHealth() : -1f):0.##} after 50 damage at 5 health, held {LinkWardenLastThread.Saved - saves0} (expected 1+, 1)");
                        // The bearer's paid amount must be at least 8 and the player's health must
                        // have fallen.
                        check(paid >= 8f && b0 - ((Character)p).GetHealth() > 0f,
                            $"The Last Thread: bearer paid {paid:0.#} (expected 200% of the damage, at least 8), lost {b0 - ((Character)p).GetHealth():0.#} health");
                        if (alive)
                        {
                            // A second 20-damage hit while the wolf sits at about 1 health must
                            // also be held, and the paid total must rise again.
                            float pay1 = LinkWardenLastThread.Paid;
                            HitData through = new HitData { m_point = wolf.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit };
                            through.m_damage.m_damage = 20f;
                            wolf.ApplyDamage(through, true, false, HitData.DamageModifier.Normal);
                            yield return W(ArenaBumpsMax);
                            check(wolf != null && !wolf.IsDead() && LinkWardenLastThread.Paid - pay1 > 0f,
                                $"The Last Thread: at 1 health the wolf still lives and the bearer pays {LinkWardenLastThread.Paid - pay1:0.#} (expected > 0)");
                        }
                    }
                }
            }
            finally
            {
                // Runs whatever happened above: spawned creatures are destroyed through ZNetScene,
                // links and rows are reset, and the deed entry and gate are put back to their
                // saved values.
                if (wolf != null) ZNetScene.instance.Destroy(((Component)wolf).gameObject);
                if (mob != null) ZNetScene.instance.Destroy(((Component)mob).gameObject);
                AllyLinks.Clear();
                Clear(p);
                Rows();
                untake();
                if (keepDeed != null) p.m_customData[ownKey] = keepDeed;
                else p.m_customData.Remove(ownKey);
                Link.Allow(gate, keepAllow);
            }

            // qbad is zeroed before the quality step runs, and its count is added to bad
            // afterwards, so one summary line covers both steps.
            qbad = 0;
            yield return AscQualityStep(p);

            bad += qbad;
            // Prints OK or the failure count, then the error summary from ErrStop, which pairs
            // with the ErrStart call at the top.
            Line("  ascjw: " + (bad != 0 ? bad + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }
    }
}
