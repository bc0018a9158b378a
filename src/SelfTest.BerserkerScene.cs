/*
 * Test helpers for the passive-tree self-test. The two scene classes stage showcase screenshots:
 * Capture picks a target, pins the lighting, hides the HUD, raises the BerserkerShowcase flags for
 * a few frames around ScreenCapture, then puts the HUD back. The Mead-Jarl scene dresses the
 * player, stocks items and places still creatures. The remaining classes hold a few fields that
 * the caller fills in first, then expose predicates or checks over them. Many of these are passed
 * as method groups to Any, FindIndex or a Func. The tally classes count failures in bad and log
 * one line per check.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Data;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;
using static Logs.Ag.CustomArmour;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The Berserker showcase: the player, who is in front of them and the light the shot is taken in.</summary>
        private sealed partial class BerserkerScene
        {
            /// <summary>Frames the nearest creature (or the one given) in clear midday light and saves one screenshot per notable.</summary>
            internal IEnumerator Capture(string notable, Character focus = null)
            {
                // With no focus given, front is used, but only if it exists and is still alive.
                if (focus == null)
                {
                    focus = front != null && !front.IsDead() ? front : null;
                }
                // Nearest-creature fallback. It runs when neither the argument nor front produced
                // a focus.
                if (focus == null)
                {
                    // The bound is a squared distance, so it means 7 units. A creature at 5 units
                    // (d = 25) can be picked; one at exactly 7 units (d = 49) cannot, because the
                    // test is strict. If nothing is closer, focus stays null.
                    float best = 49f;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        // Skips null entries, p itself, the dead and every player, so only living
                        // non-player creatures compete.
                        if (c == null || c == p || c.IsDead() || c.IsPlayer()) continue;
                        float d = (c.transform.position - p.transform.position).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            focus = c;
                        }
                    }
                }
                // The time is pinned at 0.5 and the weather forced to "Clear", so every shot is
                // taken in the same light. When em is null, the shot keeps the current light.
                if (em != null)
                {
                    em.m_debugTimeOfDay = true;
                    em.m_debugTime = 0.5f;
                    em.SetForceEnvironment("Clear");
                }
                // Remembers whether the HUD was already hidden by the user, so the restore below
                // puts back that state rather than always showing it. It is false when there is no
                // Hud.
                bool hud = Hud.instance != null && Hud.instance.m_userHidden;
                if (Hud.instance != null)
                {
                    Hud.instance.m_userHidden = true;
                }
                // All three showcase fields are set before On becomes true, so anything reacting
                // to On sees them filled. Focus may be null here.
                BerserkerShowcase.Player = p;
                BerserkerShowcase.Focus = focus;
                BerserkerShowcase.Forward = fwd;
                BerserkerShowcase.On = true;
                // Two frames pass so the hidden HUD and the showcase are in effect in the frame
                // that gets captured.
                yield return null;
                yield return null;
                // Unity writes the screenshot at the end of the frame, which is why one more frame
                // is yielded before the showcase is switched off. For notable "Rage" the file is
                // ntBase + "-berserker-Rage.png".
                ScreenCapture.CaptureScreenshot(ntBase + "-berserker-" + notable + ".png");
                yield return null;
                BerserkerShowcase.On = false;
                if (Hud.instance != null)
                {
                    Hud.instance.m_userHidden = hud;
                }
                yield return W(0.05f);
            }

            /// <summary>
            /// Sets health to a fraction of max, floored at 1. With max 200, share 0.25 gives 50;
            /// share 0 gives 1 rather than 0.
            /// </summary>
            internal void SetHealthShare(float share)
            {
                p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * share));
            }
        }

        /// <summary>One rend on a fresh Greyling, with crits kept out; the result is left in lastShare, lastMob and lastBase.</summary>
        private sealed class RendTrial
        {
            /// <summary>
            /// Appended to every row set in Swing, so each trial runs with crits kept out.
            /// </summary>
            public Mod noCrit;
            public BerserkerScene scene;

            internal IEnumerator Swing(float hp, float share, params Mod[] rows)
            {
                // The trial's rows plus noCrit are applied together as one array.
                Rows(rows.Concat(new[] { noCrit }).ToArray());
                yield return W(0.3f);
                Character mob = scene.SpawnNear(1.4f, hp, "Greyling");
                yield return W(0.4f);
                yield return scene.Strike();
                // -1 marks a failed spawn, so callers can tell it apart from a real zero share.
                // lastMob is null in that case.
                lastShare = mob != null ? Corrosion.On(mob) : -1f;
                lastMob = mob;
                lastBase = Berserker.LastRendBase;
            }
        }

        /// <summary>
        /// Each method returns the matching NetAsc…Step coroutine for the stored p, so a step can
        /// be used without passing the player.
        /// </summary>
        private sealed class AscensionSteps
        {
            public Player p;

            internal IEnumerator JotunHeirStep() { return NetAscJotunHeirStep(p); }
            internal IEnumerator LinkWardenStep() { return NetAscLinkWardenStep(p); }
            internal IEnumerator SerpentKeeperStep() { return NetAscSerpentKeeperStep(p); }
            internal IEnumerator ArenaSpearmanStep() { return NetAscArenaSpearmanStep(p); }
            internal IEnumerator WeaverStep() { return NetAscWeaverStep(p); }
            internal IEnumerator MarksmanStep() { return NetAscMarksmanStep(p); }
            internal IEnumerator BerserkerStep() { return NetAscBerserkerStep(p); }
            internal IEnumerator MeadJarlStep() { return NetAscMeadJarlStep(p); }
            internal IEnumerator ForgeMasterStep() { return NetAscForgeMasterStep(p); }
            internal IEnumerator PhantomStep() { return NetAscPhantomStep(p); }
            internal IEnumerator StormLordStep() { return NetAscStormLordStep(p); }
            internal IEnumerator SiegeMasterStep() { return NetAscSiegeMasterStep(p); }
        }

        private sealed class ChiselRecipe
        {
            public RuneVein.ChiselKind k;

            internal bool Makes(Recipe r)
            {
                // Matches a recipe by the name of its output item against k.Id. A null recipe or a
                // recipe without an item is rejected instead of throwing.
                return r != null && r.m_item != null && r.m_item.name == k.Id;
            }
        }

        private sealed class LoneNode
        {
            public Progress pr;

            internal bool IsLone(Node n)
            {
                // A node is lone when it is untaken, is not a mastery by size or by flag, and has
                // no taken neighbour.
                return !pr.Allocated.Contains(n.Id) && n.Size != NodeSize.Mastery && !n.IsMastery
                    && !Tree.Around(n).Any(pr.Allocated.Contains);
            }
        }

        private sealed class DustDrop
        {
            public string dust;

            internal bool Is(ItemDrop d)
            {
                // Null-conditionals make an item without data or drop prefab compare as null, so
                // it never matches a non-null dust name.
                return d.m_itemData?.m_dropPrefab?.name == dust;
            }
        }

        private sealed class StationRecipe
        {
            public CraftingStation st;

            internal bool At(Recipe r)
            {
                // Compares stations by reference, not by name.
                return r != null && r.m_craftingStation == st;
            }
        }

        private sealed class NearStart
        {
            public Progress pr;
            public Node s0;

            internal bool Take(string id)
            {
                // Returns what Allocated.Add reports, so the caller learns whether the id was
                // actually added.
                return pr.Allocated.Add(id);
            }

            internal float DistanceSq(Node x)
            {
                // Squared distance from s0. It orders nodes the same way as the real distance
                // without taking a square root.
                return (x.Pos - s0.Pos).sqrMagnitude;
            }

            internal float DistanceSqFromStart(Node x)
            {
                // Same squared distance from s0 as DistanceSq.
                return (x.Pos - s0.Pos).sqrMagnitude;
            }
        }

        private sealed class StartReach
        {
            public bool native;
            public bool notable;
            /// <summary>
            /// Supplied by the caller. The reach tests treat a result of 0 or more as "has a usable
            /// mod", matching PlainIndex, which gives -1 when none is found.
            /// </summary>
            public Func<Node, int> plain;
            public float rad;
            public NearStart start;

            internal int PlainIndex(Node x)
            {
                // Index of the node's first plain mod, or -1.
                return x.Mods.FindIndex(IsPlain);
            }

            /// <summary>A mod with no gates, no "any over" clause and a value, in native form when that is asked for.</summary>
            internal bool IsPlain(Mod md)
            {
                // A null Gates array and an empty one count the same. A zero Value is never plain.
                if ((md.Gates == null || md.Gates.Length == 0) && !md.AnyOver && md.Value != 0f)
                {
                    // With native off, any form passes.
                    return !native || md.Form == Form.Native;
                }
                return false;
            }

            internal bool InReach(Node x)
            {
                // The notable flag picks notable versus small nodes. A node must also be untaken,
                // have a plain mod, and lie strictly inside rad of s0, using the true distance.
                // With rad 100, a node exactly 100 away is out.
                return (notable ? x.Size == NodeSize.Notable : x.IsSmall) && !start.pr.Allocated.Contains(x.Id) && plain(x) >= 0
                    && (x.Pos - start.s0.Pos).magnitude < rad;
            }

            internal bool InReachFromStart(Node x)
            {
                // Same test as InReach.
                return (notable ? x.Size == NodeSize.Notable : x.IsSmall) && !start.pr.Allocated.Contains(x.Id) && plain(x) >= 0
                    && (x.Pos - start.s0.Pos).magnitude < rad;
            }

            internal bool NotableInRadius(Node x)
            {
                // A pure radius test; allocation and mods are ignored.
                return x.Size == NodeSize.Notable && (x.Pos - start.s0.Pos).magnitude < rad;
            }

            internal bool SmallInRadius(Node x)
            {
                // Same radius test for small nodes.
                return x.IsSmall && (x.Pos - start.s0.Pos).magnitude < rad;
            }
        }

        private sealed class ProjectileCheckRound
        {
            public List<Projectile> old;
            public ProjectileCheck check;

            internal bool IsNew(Projectile x)
            {
                // A projectile is new when it is absent from the snapshot taken before the shot
                // and is owned by check.p. Contains on a List is a linear scan per projectile.
                return !old.Contains(x) && x.m_owner == check.p;
            }
        }

        private sealed class ProjectileTally
        {
            public int bad;
            public Player p;

            internal void Check(bool ok, string s)
            {
                // Only failures are counted. Every check is logged, with " ! FAIL" appended when
                // it failed.
                if (!ok) bad++;
                Line("  " + s + (ok ? "" : " ! FAIL"));
            }
        }

        private sealed class ProjectileTallyRound
        {
            public List<Projectile> before;
            public ProjectileTally tally;

            internal bool IsNew(Projectile x)
            {
                // Same new-projectile rule, measured against before and tally.p.
                return !before.Contains(x) && x.m_owner == tally.p;
            }
        }

        private sealed class SocketCheck
        {
            public int bad;
            public Player p;

            internal void Check(bool ok, string s)
            {
                if (!ok) bad++;
                Line("  " + s + (ok ? "" : " ! FAIL"));
            }

            internal bool EmptySocket(Node n)
            {
                // A socket node with no gem for p at that id.
                return n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) == null;
            }
        }

        private sealed class WombRoll
        {
            public PassiveTree.Loot.LootDrops.Context ctx;
            public System.Random rng;

            internal bool Roll(int attempt)
            {
                // Every call draws from the shared rng, so successive calls continue one random
                // sequence. The attempt number does not affect the roll.
                return WombOfCorruption.Drops(ctx, rng);
            }

            internal bool RollAgain(int attempt)
            {
                // Same roll as Roll.
                return WombOfCorruption.Drops(ctx, rng);
            }
        }

        private sealed class MoreShare
        {
            public StatSet @set;

            internal bool IsFifth(Stat s)
            {
                // Compares against 0.2 with a 0.0001 tolerance to absorb float error. A share of
                // 0.19995 passes; 0.1998 fails. The stat is canonicalised first.
                return Mathf.Abs(@set.MoreShare(Attrs.Canon(s)) - 0.2f) < 0.0001f;
            }
        }

        private sealed class KnifeMatch
        {
            public ItemDrop.ItemData knife;

            internal bool SameAsKnife(ItemDrop.ItemData i)
            {
                // Matches by the shared name, so separate instances of the same item type count as
                // the same knife.
                return i.m_shared.m_name == knife.m_shared.m_name;
            }
        }

        private sealed class Payout
        {
            public Player p;

            /// <summary>
            /// Adds one stack of k copies of res. A null res or a k of 0 or below adds nothing.
            /// </summary>
            internal void Grant(ItemDrop res, int k)
            {
                if (res != null && k > 0)
                {
                    // Works on a clone, so the prefab's own item data is left unchanged. The drop
                    // prefab is set so the item is tied back to res.
                    ItemDrop.ItemData item = res.m_itemData.Clone();
                    item.m_dropPrefab = res.gameObject;
                    item.m_stack = k;
                    p.GetInventory().AddItem(item);
                }
            }
        }

        private sealed class AreaProbe
        {
            public Progress pr;
            public string own;
            public string s0;
            public string s1;
            public TreeAreas.Area ra;

            internal bool GateOk(string g)
            {
                // Asks whether gate g is allowed through GateAllowedOwn.
                return pr.GateAllowedOwn(g);
            }

            internal bool GateOkAgain(string g)
            {
                return pr.GateAllowedOwn(g);
            }

            internal List<string> Path(Node s)
            {
                // Path from own to the given node, as computed by PathTo.
                return PathTo(own, s.Id);
            }

            internal float Read(Stat st, params Subject[] subs)
            {
                // Reads st for the given subjects, combined through Subjects.Of.
                return pr.Stats.Get(st, Subjects.Of(subs));
            }

            internal bool IsFirst(TreeAreas.Area a)
            {
                // True for the area whose source is s0.
                return a.Source == s0;
            }

            internal bool FreeSmall(Node n)
            {
                // A small node that is not yet taken.
                return n.Size == NodeSize.Small && !pr.Allocated.Contains(n.Id);
            }

            internal bool FreeNotable(Node n)
            {
                // A notable that is not a mastery and not yet taken.
                return n.Size == NodeSize.Notable && !n.IsMastery && !pr.Allocated.Contains(n.Id);
            }

            internal float Value(Mod m)
            {
                // Current total for the mod's key.
                return pr.Stats.Get(m.Key);
            }

            internal float ValueAgain(Mod m)
            {
                return pr.Stats.Get(m.Key);
            }

            internal float ValueOnceMore(Mod m)
            {
                return pr.Stats.Get(m.Key);
            }

            internal bool IsFirstAgain(TreeAreas.Area a)
            {
                return a.Source == s0;
            }

            internal bool IsSecond(TreeAreas.Area a)
            {
                // Counterpart of IsFirst for s1.
                return a.Source == s1;
            }

            internal bool FreeSmallAgain(Node n)
            {
                return n.Size == NodeSize.Small && !pr.Allocated.Contains(n.Id);
            }

            /// <summary>A free small node well inside the area, with nothing taken next to it.</summary>
            internal bool LoneInnerSmall(Node n)
            {
                // Needs the node more than 20 units inside the area's inner radius. With Inner 150
                // the node must lie under 130 from the centre. It must also be untaken with no
                // taken neighbour.
                return n.Size == NodeSize.Small && (n.Pos - ra.Center).magnitude < ra.Inner - 20f && !pr.Allocated.Contains(n.Id)
                    && !Tree.Around(n).Any(pr.Allocated.Contains);
            }

            internal bool LoneMastery(Node n)
            {
                // An untaken mastery with no taken neighbour.
                return n.Size == NodeSize.Notable && n.IsMastery && !pr.Allocated.Contains(n.Id)
                    && !Tree.Around(n).Any(pr.Allocated.Contains);
            }

            internal bool Takeable(string l)
            {
                // Excludes "root", taken ids, ids missing from Tree.Nodes, and gates.
                return l != "root" && !pr.Allocated.Contains(l) && Tree.Nodes.ContainsKey(l) && !Tree.IsGate(l);
            }
        }

        private sealed class AreaFree
        {
            /// <summary>
            /// Read by AreaNode.Loose to exclude ids already in this set.
            /// </summary>
            public HashSet<string> free;
            public AreaProbe probe;
        }

        private sealed class AreaNode
        {
            public Node n;
            public AreaFree area;

            /// <summary>A node outside the free set whose neighbours, other than this node, are all untaken.</summary>
            internal bool Loose(string l)
            {
                // ContainsKey is checked first, so the Tree.Nodes[l] lookup below cannot miss. Ids
                // already in free, taken ids, gates and "root" are excluded.
                if (Tree.Nodes.ContainsKey(l) && !area.free.Contains(l) && !area.probe.pr.Allocated.Contains(l) && !Tree.IsGate(l) && l != "root")
                {
                    // Neighbours are judged through OtherTaken, so a taken n next to l does not
                    // stop l from counting as loose.
                    return !Tree.Around(Tree.Nodes[l]).Any(OtherTaken);
                }
                return false;
            }

            internal bool OtherTaken(string x)
            {
                // Ignores n itself, then reports whether x is taken.
                return x != n.Id && area.probe.pr.Allocated.Contains(x);
            }
        }

        private sealed class NearPlayer
        {
            public Player p;

            internal float DistanceSq(ZNetView v)
            {
                // Squared distance from p, used for ordering.
                return (v.transform.position - p.transform.position).sqrMagnitude;
            }

            internal string Generation()
            {
                string generation;
                // Reads the "pt.treeGeneration" entry from the player's custom data. It returns
                // "-" when the key is absent.
                if (!p.m_customData.TryGetValue("pt.treeGeneration", out generation))
                {
                    return "-";
                }
                return generation;
            }
        }

        /// <summary>Which of our ground affixes an item can roll at any of the given levels.</summary>
        private sealed class GroundAffixes
        {
            public int bad;
            public int[] levels;

            internal void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Our ground affix ids whose catalogue entry exists and fits the item's tags at any of
            /// the levels. Ids that Find cannot resolve are dropped.
            /// </summary>
            internal HashSet<string> Pool(ItemDrop.ItemData it)
            {
                PassiveTree.Loot.ItemTags tags = PassiveTree.Loot.ItemTags.Of(it);
                return new HashSet<string>(GroundAffixIds.Where(id =>
                {
                    PassiveTree.Loot.LootCatalog.AffixDef d = PassiveTree.Loot.LootCatalog.Find(id);
                    return d != null && levels.Any(l => d.Fits(tags, l));
                }));
            }

            internal void Expect(string prefab, string[] must, Func<string, bool> never)
            {
                ItemDrop.ItemData item = BaseItem(prefab);
                // A missing prefab is logged as SKIP and not counted in bad.
                if (item == null)
                {
                    Line("  " + prefab + ": SKIP, no prefab");
                    return;
                }
                HashSet<string> pool = Pool(item);
                // Required ids absent from the pool, and pool ids the never predicate flags. The
                // check passes only when both lists are empty.
                string missing = string.Join(AgComma, must.Where(m => !pool.Contains(m)));
                string wrong = string.Join(AgComma, pool.Where(never));
                Check(missing.Length == 0 && wrong.Length == 0,
                    string.Format("{0} [{1}]: {2} of ours", prefab, PassiveTree.Loot.ItemTags.Of(item), pool.Count)
                    + (missing.Length > 0 ? "; missing " + missing : "")
                    + (wrong.Length > 0 ? "; must not roll " + wrong : ""));
            }
        }

        /// <summary>Which catalogue affixes with weight fit an item, and which carry a blocked stat.</summary>
        private sealed class CatalogAffixes
        {
            public int bad;
            public int[] levels;
            public HashSet<Stat> block;

            internal void Check(bool ok, string s)
            {
                if (!ok) bad++;
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal List<PassiveTree.Loot.LootCatalog.AffixDef> Fitting(ItemDrop.ItemData it)
            {
                PassiveTree.Loot.ItemTags tags = PassiveTree.Loot.ItemTags.Of(it);
                // Keeps only affixes with positive weight that fit the item at some level. An
                // affix with zero weight is left out even if it fits.
                return PassiveTree.Loot.LootCatalog.Affixes
                    .Where(d => d.Weight > 0f && levels.Any(l => d.Fits(tags, l)))
                    .ToList();
            }

            internal bool Blocked(PassiveTree.Loot.LootCatalog.AffixDef d)
            {
                // An affix is blocked when any of its mod templates carries a stat in block.
                return d.Mods.Any(Hits);
            }

            internal bool Hits(PassiveTree.Loot.LootCatalog.ModTemplate m)
            {
                return block.Contains(m.Stat);
            }
        }

        /// <summary>The Mead-Jarl showcase: the dressed player, the camera and HUD as they were, and the creatures placed for it.</summary>
        private sealed partial class MeadJarlScene
        {

            internal void Expect(string notable, params MeadJarlFx.Cue[] cues)
            {
                foreach (MeadJarlFx.Cue c in cues)
                {
                    // Seen and Shown are indexed by the cue's numeric value. mark holds the Shown
                    // counts taken before the action.
                    HashSet<string> seen = MeadJarlFx.Seen[(int)c];
                    // Each cue must have been shown at least once since mark and must have
                    // recorded at least one piece.
                    Check(MeadJarlFx.Shown[(int)c] > mark[(int)c] && seen.Count > 0,
                        string.Format("{0} look/sound {1}: shown {2}, pieces [{3}] (expected 1+: drawn piece and a vanilla prefab)",
                            notable, c, MeadJarlFx.Shown[(int)c] - mark[(int)c], string.Join(AgComma, seen)));
                }
            }

            /// <summary>Iron armour on, an iron axe in hand, looking ahead.</summary>
            internal IEnumerator Dress()
            {
                // Clears the player first, so only the iron set is worn. Prefabs that fail to give
                // are skipped.
                Clear(p);
                foreach (string prefab in new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" })
                {
                    ItemDrop.ItemData item = GiveRaw(p, prefab);
                    if (item != null)
                    {
                        p.EquipItem(item, true);
                    }
                }
                axe = GiveRaw(p, "AxeIron");
                if (axe != null)
                {
                    // Waits for the wield step only when the axe was actually given.
                    yield return Wield(p, axe, 4f);
                }
                RcLook(p, fwd);
            }

            internal ItemDrop.ItemData Stock(string prefab, int n)
            {
                ItemDrop.ItemData last = null;
                for (int i = 0; i < n; i++)
                {
                    // Keeps the last successful give, so one failed give does not discard an
                    // earlier item.
                    last = GiveRaw(p, prefab) ?? last;
                }
                // Prefers the first matching item already in the inventory, since the copies may
                // have stacked onto it. With n = 0 it returns any existing match, or null.
                return p.GetInventory().GetAllItems().FirstOrDefault(x => MeadJarl.PrefabOf(x) == prefab) ?? last;
            }

            internal int Stacked(string prefab)
            {
                // Total count across all stacks of that prefab.
                return p.GetInventory().GetAllItems().Where(x => MeadJarl.PrefabOf(x) == prefab).Sum(x => x.m_stack);
            }

            /// <summary>A creature that stands still and takes 5000 damage.</summary>
            internal Character Dummy(Vector3 at, string prefab = "Boar")
            {
                Character mob = Mob(p, prefab, at);
                if (mob == null)
                {
                    return null;
                }
                // The spawn point is recorded in placed for each creature this scene creates.
                placed[mob] = at;
                MonsterAI ai = mob.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    // Turning the AI off keeps the creature from moving or attacking.
                    ai.enabled = false;
                }
                // Max health is set first, then current health, so the creature starts full at
                // 5000.
                mob.SetMaxHealth(5000f);
                mob.SetHealth(5000f);
                return mob;
            }

            internal Character Pet(Vector3 at)
            {
                Character wolf = Mob(p, "Wolf", at);
                if (wolf == null)
                {
                    return null;
                }
                placed[wolf] = at;
                // The wolf is tamed and its AI turned off. Its health is left as spawned.
                wolf.SetTamed(true);
                MonsterAI ai = wolf.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.enabled = false;
                }
                return wolf;
            }
        }
    }
}
