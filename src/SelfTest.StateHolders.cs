/*
 * Small holder classes for the self-test: each keeps state the test routines fill in (player,
 * inventory, progress, spawned characters, counter snapshots) and offers predicates, measurements
 * and coroutines over it. The constructors set nothing, so every public field a method reads must
 * be assigned before that method is called. Predicates such as Matches, IsOpen or InRows take one
 * item and return a bool, so they can be passed to LINQ queries or Find calls. Checker classes
 * count failures in `bad` and write an indented pass or fail line through Line. Coroutines
 * alternate game actions with W or realtime waits so the game can react before the next step reads
 * its state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class aha
        {
            /// <summary>
            /// True only for a different ItemData instance that has the same shared name as `old`;
            /// `old` itself is excluded by reference inequality, and `old` must be set before the
            /// call.
            /// </summary>
            internal bool IsOtherCopy(ItemDrop.ItemData i)
            {
                if (i.m_shared.m_name == old.m_shared.m_name)
                {
                    return i != old;
                }
                return false;
            }
        }

        private sealed class MeadNearby
        {
            public GameObject go;

            public MeadNearby()
            {
            }

            internal bool IsStrongMeadNear(ItemDrop d)
            {
                // Both limits are strict: a drop exactly 8 units away, or a mead of power exactly
                // 0.46, does not count.
                if(Vector3.Distance(d.transform.position, go.transform.position) < 8f && Brewing.Kind(d.m_itemData) == BrewKind.Mead)
                {
                    return Brewing.Power(d.m_itemData) > 0.46f;
                }
                return false;
            }
        }

        private sealed class WandererById
        {
            public ZDOID id;

            public Func<PassiveTree.Encounters.Wanderer, bool> matcher;

            public WandererById()
            {
            }

            /// <summary>
            /// Null-safe match on ZDO uid, so a wanderer found again by any lookup is recognised by
            /// the id recorded earlier; a missing or invalid view never matches.
            /// </summary>
            internal bool Matches(PassiveTree.Encounters.Wanderer x)
            {
                if (x != null && x.View != null && x.View.IsValid())
                {
                    return x.View.GetZDO().m_uid == id;
                }
                return false;
            }
        }

        private sealed class SigridById
        {
            public ZDOID id;

            public Func<PassiveTree.Encounters.Sigrid, bool> matcher;

            public SigridById()
            {
            }

            /// <summary>
            /// Same uid match as WandererById, for Sigrid instances; an invalid view returns false
            /// instead of throwing.
            /// </summary>
            internal bool Matches(PassiveTree.Encounters.Sigrid x)
            {
                if (x != null && x.View != null && x.View.IsValid())
                {
                    return x.View.GetZDO().m_uid == id;
                }
                return false;
            }
        }

        private sealed class UniqueGearCheck
        {
            public UniqueGear.Def def;

            public GearEnvelope env;

            public string gN;

            public Player p;

            public UniqueGearCheck()
            {
            }

            /// <summary>
            /// Requires `def` to be assigned; only an affix whose Tier equals the definition's
            /// TierId passes.
            /// </summary>
            internal bool HasDefTier(GearEnvelope.Affix a)
            {
                return a.Tier == def.TierId;
            }

            /// <summary>
            /// Exactly one affix with this Def is required, so both a missing affix and a
            /// duplicated one fail.
            /// </summary>
            internal bool HasSingleAffix(string r)
            {
                return env.Affixes.Count((GearEnvelope.Affix a) => a.Def == r) == 1;
            }

            /// <summary>
            /// Branch trace: with gN non-null, or with g differing from gN, the player's items are
            /// searched by envelope Guid; only when gN is null and g is also null does it fall back
            /// to the first item whose drop prefab is named "PT_Ring_Fire". Returns null when
            /// nothing matches.
            /// </summary>
            internal ItemDrop.ItemData FindItem(string g)
            {
                if (!(g == gN) || gN != null)
                {
                    // The g null test keeps a null Guid from matching items that have no envelope,
                    // since GearEnvelope.Of returns null for those and `?.Guid` then yields null.
                    return (from i in p.GetInventory().GetAllItems()
                            where g != (null) && GearEnvelope.Of(i)?.Guid == g
                            select i).FirstOrDefault();
                }
                return (from i in p.GetInventory().GetAllItems()
                        where i.m_dropPrefab != (null) && i.m_dropPrefab.name == "PT_Ring_Fire"
                        select i).FirstOrDefault();
            }

            /// <summary>
            /// False when the item is not in the inventory; otherwise true only if
            /// GearEvaluator.AllWorn lists that same item.
            /// </summary>
            internal bool IsWorn(string g)
            {
                ItemDrop.ItemData itemData = FindItem(g);
                if (itemData != null)
                {
                    return GearEvaluator.AllWorn(p).Contains(itemData);
                }
                return false;
            }

            /// <summary>
            /// Builds a new StatSet on every call, so results of earlier calls are never added into
            /// it.
            /// </summary>
            internal StatSet GearStats()
            {
                StatSet statSet = new StatSet();
                GearEvaluator.AddStats(statSet, p);
                return statSet;
            }

            /// <summary>
            /// A slot counts as empty when Gear.Cells.At returns null for it.
            /// </summary>
            internal bool IsSlotEmpty(Gear.Slot sl)
            {
                return Gear.Cells.At(p, sl) == null;
            }
        }

        private sealed class KillProbe
        {
            public Player p;

            public Vector3 fwd;

            /// <summary>
            /// Receives the ZDOID of every character SpawnAndKill spawns, so callers can find those
            /// characters later.
            /// </summary>
            public List<ZDOID> ids;

            public KillProbe()
            {
            }

            /// <summary>
            /// Spawns six units ahead of the player, facing `fwd`. A failed spawn ends the
            /// coroutine without recording anything or hitting anything.
            /// </summary>
            internal System.Collections.IEnumerator SpawnAndKill(Character by, string prefab, List<Character> made)
            {
                Character t = RcSpawn(prefab, p.transform.position + fwd * 6f, fwd);
                if (t == null)
                {
                    yield break;
                }
                made.Add(t);
                // The id is taken while the target is still alive, before the killing hit.
                ids.Add(t.GetZDOID());
                Calm(new List<Character> { t });
                // Waits after Calm and before the hit.
                yield return W(0.4f);
                HitData hd = new HitData
                {
                    m_point = t.transform.position,
                    m_dir = fwd
                };
                // One blunt hit of 1,000,000 is far beyond the health of the creatures spawned
                // here. SetAttacker makes `by` the attacker on the hit, and the ArenaFlat wait
                // afterwards lets the death play out before the caller reads results.
                hd.m_damage.m_blunt = 1000000f;
                hd.SetAttacker(by);
                t.Damage(hd);
                yield return W(ArenaFlat);
            }
        }

        private sealed class ReadoutCapture
        {
            /// <summary>
            /// Holds the latest string passed to any of the Capture methods; Value reads from it.
            /// </summary>
            public string sB;

            public Action<string> capture1;

            public Action<string> capture2;

            public Action<string> capture3;

            public Action<string> capture4;

            public Action<string> capture5;

            public ReadoutCapture()
            {
            }

            /// <summary>
            /// `key` is put into the regex pattern unescaped, so it is read as pattern text. For sB
            /// "crit=12.5 dmg=3", Value("dmg") returns 3. A missing key returns -1, which no match
            /// can produce. InvariantCulture means "." is always the decimal separator. sB must be
            /// set by a Capture call first.
            /// </summary>
            internal float Value(string key)
            {
                Match match = Regex.Match(sB, key + "=([0-9.]+)");
                if (!match.Success)
                {
                    return -1f;
                }
                return float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// All five Capture methods do the same thing: they overwrite sB with the newest
            /// string, so only the last capture survives.
            /// </summary>
            internal void Capture1(string s)
            {
                sB = s;
            }

            internal void Capture2(string s)
            {
                sB = s;
            }

            internal void Capture3(string s)
            {
                sB = s;
            }

            internal void Capture4(string s)
            {
                sB = s;
            }

            internal void Capture5(string s)
            {
                sB = s;
            }
        }

        private sealed class MasteryCheck
        {
            public Progress pr;

            public int bad;

            public MasteryCheck()
            {
            }

            /// <summary>
            /// Returns `ok` unchanged, so the caller can use the result in a condition while the
            /// line is logged. Failures add to `bad` and get a "! FAIL" suffix. The four-space
            /// indent nests these lines under the two-space lines of the other checkers.
            /// </summary>
            internal bool Check(string what, bool ok, string got)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("    " + what + ": " + got + (ok ? "" : "  ! FAIL"));
                return ok;
            }

            /// <summary>
            /// Reads option `a.a` of `a.t`. With no mods, or an empty mod list, it returns 0.
            /// Otherwise it returns the progress stat sum for the first mod's key only; later mods
            /// are ignored.
            /// </summary>
            internal float FirstModSum(ref ahz a)
            {
                if (a.t.Options[a.a].Mods == null || a.t.Options[a.a].Mods.Count <= 0)
                {
                    return 0f;
                }
                return pr.Stats.Sum(a.t.Options[a.a].Mods[0].Key);
            }
        }

        private sealed class OpenOptions
        {
            public Node n;

            public MasteryCheck outer;

            public OpenOptions()
            {
            }

            /// <summary>
            /// An option is open only when it is not Closed and has not already been selected on
            /// node n in outer.pr, so `outer` and its `pr` must be set.
            /// </summary>
            internal bool IsOpen(int i)
            {
                if (!n.Options[i].Closed)
                {
                    return !outer.pr.MasteryOptionSelected(n.Id, i);
                }
                return false;
            }
        }

        private sealed class WindowCheck
        {
            public int bad;

            public TreeWindow w;

            public WindowCheck()
            {
            }

            /// <summary>
            /// Same failure counting as the other Check methods, but it returns nothing and indents
            /// by two spaces.
            /// </summary>
            internal void Check(string what, bool ok, string got)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + what + ": " + got + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Closes the window if it is open and waits ArenaBumpsMax in real time, so a paused or
            /// slowed timeScale does not stretch the wait. It then reopens the window and starts
            /// TestCraft(false). It polls Building every 0.5 s for at most 120 polls, about 60 s,
            /// and goes on even if building has not finished. The last half second gives the window
            /// a moment after building stops.
            /// </summary>
            internal System.Collections.IEnumerator Reopen()
            {
                if (TreeWindow.IsOpen)
                {
                    w.Toggle();
                }
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                w.Open();
                w.TestCraft(false);
                for (int k = 0; k < 120 && w.Building; k++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        private sealed class ZdoFlags
        {
            public ZDO z;

            public ZdoFlags()
            {
            }

            /// <summary>
            /// The flag name is hashed with GetStableHashCode to get the ZDO key, and a key that
            /// was never written reads as false.
            /// </summary>
            internal bool IsSet(string k)
            {
                return z.GetBool(k.GetStableHashCode(), false);
            }
        }

        private sealed class BossLog
        {
            public StringBuilder sb;

            public List<Character> mobs;

            public Character elder;

            public Character yag;

            public BossLog()
            {
            }

            /// <summary>
            /// Each line goes both into the StringBuilder and out through Say.
            /// </summary>
            internal void Log(string s)
            {
                sb.AppendLine(s);
                Say(s);
            }

            /// <summary>
            /// Returns the first entry that is neither null nor dead, or null when every mob is
            /// gone or dead.
            /// </summary>
            internal Character FirstAlive()
            {
                return mobs.FirstOrDefault((Character c) => c != null && !c.IsDead());
            }

            /// <summary>
            /// GetElder, GetElder2 and GetElder3 all return the same `elder` field.
            /// </summary>
            internal Character GetElder()
            {
                return elder;
            }

            internal Character GetElder2()
            {
                return elder;
            }

            internal Character GetElder3()
            {
                return elder;
            }

            internal Character GetYag()
            {
                return yag;
            }
        }

        private sealed class AllocCheck
        {
            public int bad;

            public Progress pr;

            public Func<string, bool> canTakePlain;

            public AllocCheck()
            {
            }

            /// <summary>
            /// Increments `bad` on failure and logs the text with a two-space indent plus "! FAIL"
            /// when it failed.
            /// </summary>
            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// A node passes only if it can be allocated, is not a two-step node and is not a
            /// mastery. CanAllocate runs first, so the Tree.Nodes lookups are reached only for
            /// nodes it accepts.
            /// </summary>
            internal bool CanTakePlain(string n)
            {
                if (pr.CanAllocate(n) && !Progress.TwoStep(Tree.Nodes[n]))
                {
                    return !Tree.Nodes[n].IsMastery;
                }
                return false;
            }
        }

        private sealed class KeysCheck
        {
            public int bad;

            public Player p;

            public KeysCheck()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Lists earned world keys that pay monolith points, each as "here|suffix" or
            /// "worldname|suffix", where the suffix is the key name without its first 17
            /// characters. After " ; personal " it lists the player's unique strings that start
            /// with "pt.mono.", using ordinal comparison. The separator is always present, even
            /// when both lists are empty.
            /// </summary>
            internal string MonolithKeys()
            {
                return string.Join(" ",
                    WorldKeys.EarnedAll(p).Where((WorldKeys.Earned e) => Monoliths.PaysPoints(e.Name))
                                          .Select((WorldKeys.Earned e) => (e.Here ? "here" : e.World) + "|" + e.Name.Substring(17))
                                          .ToArray()) + " ; personal " +
                    string.Join(" ",
                    p.m_uniques.Where((string k) => k != null && k.StartsWith("pt.mono.", StringComparison.Ordinal))
                              .ToArray());
            }

            /// <summary>
            /// Same format as MonolithKeys, but only for keys that pay dungeon points, with the
            /// first 8 characters of each name dropped and no personal section.
            /// </summary>
            internal string DungeonKeys()
            {
                return string.Join(" ",
                    WorldKeys.EarnedAll(p).Where((WorldKeys.Earned e) => Dungeons.PaysPoints(e.Name))
                                          .Select((WorldKeys.Earned e) => (e.Here ? "here" : e.World) + "|" + e.Name.Substring(8))
                                          .ToArray());
            }

            /// <summary>
            /// Simply the negation of Dungeons.BossSlain for this player and key.
            /// </summary>
            internal bool BossAlive(string k)
            {
                return !Dungeons.BossSlain(p, k);
            }
        }

        private sealed class PrefixMatch
        {
            public string id;

            public PrefixMatch()
            {
            }

            /// <summary>
            /// A null object never matches. StartsWith is called without a StringComparison, so the
            /// default culture-sensitive comparison applies.
            /// </summary>
            internal bool Matches(GameObject i)
            {
                if (i != null)
                {
                    return i.name.StartsWith(id);
                }
                return false;
            }
        }

        private sealed class StackCheck
        {
            public ItemDrop.ItemData data;

            public GameObject proto;

            public Player p;

            public Inventory inv;

            public string name;

            /// <summary>
            /// Number of inventory rows, counted from y = 0, that CountInRows and InRows look at.
            /// </summary>
            public int rows;

            public StackCheck()
            {
            }

            /// <summary>
            /// Each call clones `data` afresh and sets the drop prefab to `proto` and the stack to
            /// n, so CloneStack(50) yields a separate 50-item stack with no link to earlier copies.
            /// </summary>
            internal ItemDrop.ItemData CloneStack(int n)
            {
                ItemDrop.ItemData itemData = data.Clone();
                itemData.m_dropPrefab = proto;
                itemData.m_stack = n;
                return itemData;
            }

            /// <summary>
            /// Counts occupied gear cells from Wallet0 up to the slot whose numeric value is 31,
            /// inclusive.
            /// </summary>
            internal int FilledSlots()
            {
                int num = 0;
                for (Gear.Slot slot = Gear.Slot.Wallet0; (int)slot <= 31; slot++)
                {
                    if (Gear.Cells.At(p, slot) != null)
                    {
                        num++;
                    }
                }
                return num;
            }

            /// <summary>
            /// Sums stack sizes, not item entries: two stacks of 20 and 5 in rows below `rows` give
            /// 25. With rows = 2 only grid rows 0 and 1 count.
            /// </summary>
            internal int CountInRows()
            {
                return (from i in inv.GetAllItems()
                        where i.m_shared.m_name == name && i.m_gridPos.y < rows
                        select i).Sum((ItemDrop.ItemData i) => i.m_stack);
            }

            /// <summary>
            /// Per-item form of the CountInRows filter: same name and a grid row below `rows`.
            /// </summary>
            internal bool InRows(ItemDrop.ItemData i)
            {
                if (i.m_shared.m_name == name)
                {
                    return i.m_gridPos.y < rows;
                }
                return false;
            }
        }

        private sealed class QuiverCheck
        {
            public Player p;

            public System.Random rng;

            public ItemTags tags;

            public List<LootCatalog.AffixDef> pool;

            public HashSet<string> defence;

            public QuiverCheck()
            {
            }

            /// <summary>
            /// Returns null if GiveRaw gives nothing. Otherwise it removes the "pt.unid"
            /// custom-data key, writes an envelope with a random "q75…" Guid, origin "selftest" and
            /// item level 200, and then marks the item Rare.
            /// </summary>
            internal ItemDrop.ItemData MakeQuiver()
            {
                ItemDrop.ItemData i = GiveRaw(p, "PoV_QuiverLeather");
                if (i == null)
                {
                    return null;
                }
                i.m_customData.Remove("pt.unid");
                new GearEnvelope
                {
                    Guid = "q75" + rng.Next().ToString(),
                    Origin = "selftest",
                    ItemLevel = 200
                }.Write(i);
                Rarity.Set(i, ItemRarity.Rare);
                return i;
            }

            /// <summary>
            /// Every affix is tested against the same tags at level 400.
            /// </summary>
            internal bool Fits(LootCatalog.AffixDef d)
            {
                return d.Fits(tags, 400);
            }

            /// <summary>
            /// Adds up the Weight of the pool entries that pass `f`; when none pass, the sum is 0.
            /// </summary>
            internal float WeightOf(Func<LootCatalog.AffixDef, bool> f)
            {
                return (from d in pool.Where(f)
                        select d.Weight).Sum();
            }

            /// <summary>
            /// Membership in `defence` is checked by affix Id.
            /// </summary>
            internal bool IsDefence(LootCatalog.AffixDef d)
            {
                return defence.Contains(d.Id);
            }

            /// <summary>
            /// Builds the weapon's affixes for this player with the arguments true and false, keeps
            /// the fighting subjects, and narrows them to the ReloadStart trigger.
            /// </summary>
            internal Subjects ReloadSubjects(ItemDrop.ItemData it)
            {
                return Subjects.Fighting(WeaponAffixes.For(it, true, false, p)).On(Trigger.ReloadStart);
            }
        }

        private sealed class StatDelta
        {
            public StatSet s;

            public StatSet bare;

            public Stat[] only;

            public Func<LootCatalog.ModTemplate, bool> onlyFilter;

            public StatDelta()
            {
            }

            /// <summary>
            /// Subtracts the bare stats from the full stats for the same stat and subjects. For
            /// example, 35 with gear against 20 bare gives 15. A negative result means the stat is
            /// lower with gear.
            /// </summary>
            internal float Delta(Stat st, Subjects on)
            {
                return s.Get(st, on) - bare.Get(st, on);
            }

            /// <summary>
            /// Same subtraction as Delta, but through ProjectileMods for the given weapon kind.
            /// </summary>
            internal float ProjectileDelta(Stat st, WeaponKind k)
            {
                return ProjectileMods.Of(s, st, k) - ProjectileMods.Of(bare, st, k);
            }

            /// <summary>
            /// True if at least one mod of the affix targets a stat in `only`. Array.IndexOf
            /// returns -1 when the stat is absent, and an empty `only` array never matches.
            /// </summary>
            internal bool TouchesOnly(LootCatalog.AffixDef d)
            {
                return d.Mods.Any(delegate (LootCatalog.ModTemplate m)
                {
                    return Array.IndexOf(only, m.Stat) >= 0;
                });
            }

            /// <summary>
            /// Single-mod form of the TouchesOnly test.
            /// </summary>
            internal bool IsOnly(LootCatalog.ModTemplate m)
            {
                return Array.IndexOf(only, m.Stat) >= 0;
            }
        }

        private sealed class FillMatch
        {
            public string[] fill;

            public int i;

            public Func<ItemDrop.ItemData, bool> matcher;

            public FillMatch()
            {
            }

            /// <summary>
            /// Cycles through `fill` with i modulo its length: with three names and i = 5 it
            /// compares against fill[2]. An empty `fill` makes the modulo throw
            /// DivideByZeroException.
            /// </summary>
            internal bool Matches(ItemDrop.ItemData x)
            {
                return x.m_dropPrefab != null && x.m_dropPrefab.name == fill[i % fill.Length];
            }
        }

        private sealed class GemCheck
        {
            public int bad;

            public Progress pr;

            public Player p;

            public string own;

            public string socket;

            public Node notable;

            public List<Character> made;

            public Func<Node, List<string>> pathTo;

            public Func<Node, bool> isFreeNotable;

            public Func<Node, bool> isTakenNotable;

            public GemCheck()
            {
            }

            /// <summary>
            /// Increments `bad` on failure and logs the text with a two-space indent plus "! FAIL"
            /// when it failed.
            /// </summary>
            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal bool GateOpen(string g)
            {
                return pr.GateAllowedOwn(g);
            }

            /// <summary>
            /// Returns null when Give produces nothing. An unidentified result has its "pt.unid"
            /// key removed before Jewels.Gem.Of wraps it.
            /// </summary>
            internal Jewels.Gem MakeGem(string id)
            {
                ItemDrop.ItemData itemData = SelfTest.Give(p, id);
                if (itemData == null)
                {
                    return null;
                }
                if (Identify.Unidentified(itemData))
                {
                    itemData.m_customData.Remove("pt.unid");
                }
                return Jewels.Gem.Of(itemData);
            }

            /// <summary>
            /// Passes `own` and the target node's Id to jib; `own` must be set first.
            /// </summary>
            internal List<string> PathTo(Node s)
            {
                return jib(own, s.Id);
            }

            /// <summary>
            /// Only notable-size nodes that are not yet allocated pass; IsTakenNotable below is the
            /// allocated counterpart.
            /// </summary>
            internal bool IsFreeNotable(Node n)
            {
                if (n.Size == NodeSize.Notable)
                {
                    return !pr.IsAllocated(n.Id);
                }
                return false;
            }

            internal bool IsTakenNotable(Node n)
            {
                if (n.Size == NodeSize.Notable)
                {
                    return pr.IsAllocated(n.Id);
                }
                return false;
            }

            /// <summary>
            /// Takes out whatever gem is already in `socket` before placing the new one, then calls
            /// AfterChange so progress sees the new socket contents. It waits half a second before
            /// the caller reads the results.
            /// </summary>
            internal System.Collections.IEnumerator Socket(string id)
            {
                if (Jewels.GemIn(p, socket) != null)
                {
                    Jewels.TakeOut(p, socket);
                }
                Jewels.Place(p, socket, MakeGem(id), false);
                pr.AfterChange();
                yield return W(0.5f);
            }

            /// <summary>
            /// Adds or removes the notable directly in the Allocated set, without CanAllocate.
            /// AfterChange must follow so the change takes effect before the half-second wait.
            /// </summary>
            internal System.Collections.IEnumerator SetNotable(bool on)
            {
                if (on)
                {
                    pr.Allocated.Add(notable.Id);
                }
                else
                {
                    pr.Allocated.Remove(notable.Id);
                }
                pr.AfterChange();
                yield return W(0.5f);
            }

            /// <summary>
            /// The spawn distance grows with `made.Count`: with two characters already made, the
            /// boar appears 8 units ahead. Only a successful spawn is added to `made`.
            /// </summary>
            internal Character SpawnBoar()
            {
                Character c = RaMob("Boar", p.transform.position + Fw(p) * (float)(6 + made.Count), 100000f);
                if (c != null)
                {
                    made.Add(c);
                }
                return c;
            }

            /// <summary>
            /// Applies Burning with 40 through a sword hit by the player. It then collects the
            /// remaining burning packets on the target and stores a summary, the first packet's
            /// remaining time and its Spirit flag in flameLine, flameLeft and flameSpirit. With no
            /// packet, the time is 0 and the flag is false.
            /// </summary>
            internal System.Collections.IEnumerator Ignite(Character c)
            {
                HitData hd = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_hitType = HitData.HitType.PlayerHit,
                    m_skill = Skills.SkillType.Swords
                };
                hd.SetAttacker(p);
                bool applied = DamagingAilments.Apply(Subject.Burning, c, p, 40f, hd);
                List<DamagingAilments.Packet> left = new List<DamagingAilments.Packet>();
                DamagingAilments.Collect(c, Subject.Burning, left);
                flameLine = $"applied {applied}, packets {left.Count}, left {((left.Count > 0) ? left[0].Left : 0f):0.00} s";
                flameLeft = ((left.Count > 0) ? left[0].Left : 0f);
                flameSpirit = left.Count > 0 && left[0].Spirit;
                yield return W(1.5f);
            }

            /// <summary>
            /// The hit cannot be dodged or blocked, and it goes through ApplyDamage with the Normal
            /// modifier. The result is health lost, measured as before minus after: 100 health
            /// falling to 70 returns 30.
            /// </summary>
            internal float TakeDamage(float amount)
            {
                float health = p.GetHealth();
                HitData hitData = new HitData();
                hitData.m_damage.m_damage = amount;
                hitData.m_point = p.GetCenterPoint();
                hitData.m_hitType = HitData.HitType.EnemyHit;
                hitData.m_dodgeable = false;
                hitData.m_blockable = false;
                p.ApplyDamage(hitData, false, false, HitData.DamageModifier.Normal);
                return health - p.GetHealth();
            }

            /// <summary>
            /// Eitr is topped up first so the cost check cannot stop the call. It summons one
            /// minion 4 units ahead and returns whatever StarterStaves.Summon puts in its out
            /// parameter.
            /// </summary>
            internal Character Summon(ref ajl a)
            {
                ((Character)p).AddEitr(99999f);
                Character summoned;
                StarterStaves.Summon(p, a.call, 1, ((Character)p).transform.position + Fw(p) * 4f, out summoned, true);
                return summoned;
            }

            /// <summary>
            /// Characters without a MinionLife component are skipped. MinionReserve.Refresh runs
            /// once, after all dismissals.
            /// </summary>
            internal void DismissAll()
            {
                foreach (Character item in Mine(p))
                {
                    item.GetComponent<MinionLife>()?.Dismiss();
                }
                MinionReserve.Refresh();
            }

            /// <summary>
            /// A null or destroyed character gives "gone". Missing MinionLife values show as -1,
            /// and the keeper flag compares KeeperId, or 0 without the component, with this
            /// player's id.
            /// </summary>
            internal string Describe(Character c)
            {
                if (!(c == null))
                {
                    return $"alive hp {c.GetHealth():0}/{c.GetMaxHealth():0}{(c.IsDead() ? " dead" : "")}, life {c.GetComponent<MinionLife>()?.Elapsed ?? (-1f):0.0}/{c.GetComponent<MinionLife>()?.Life ?? (-1f):0}, keeper {(c.GetComponent<MinionLife>()?.KeeperId ?? 0) == p.GetPlayerID()}";
                }
                return "gone";
            }

            /// <summary>
            /// Sets the chest to half its maximum durability, applies one 100-blunt
            /// armor-durability hit, and returns the loss. For example, with maximum 1000 it starts
            /// at 500, and ending at 497 returns 3.
            /// </summary>
            internal float ArmorWear(ref ajl a)
            {
                a.chest.m_durability = a.chest.GetMaxDurability() * 0.5f;
                float m_durability = a.chest.m_durability;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 100f;
                p.DamageArmorDurability(hit);
                return m_durability - a.chest.m_durability;
            }
        }

        private sealed class RouteEnd
        {
            public List<string> route;

            public RouteEnd()
            {
            }

            /// <summary>
            /// Matches an area whose Source is the last node of the route. An empty route makes
            /// Last throw InvalidOperationException.
            /// </summary>
            internal bool EndsRoute(TreeAreas.Area a)
            {
                return a.Source == route.Last();
            }
        }

        private sealed class RaidCheck
        {
            public int bad;

            public int here;

            public Vector3 at;

            public Player p;

            public List<Character> made;

            public RaidCheck()
            {
            }

            /// <summary>
            /// Increments `bad` on failure and logs the text with a two-space indent plus "! FAIL"
            /// when it failed.
            /// </summary>
            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Null events never count. The comparison is strict, so an event at exactly level
            /// `here` is not above it.
            /// </summary>
            internal bool IsAbove(RandomEvent e)
            {
                if (e != null)
                {
                    return RaidLevels.LevelOf(e) > here;
                }
                return false;
            }

            /// <summary>
            /// Places the raider 14 units in front of the player, shifted `side` units to the right
            /// (a negative value shifts left), facing back toward the player. Its MonsterAI is
            /// flagged as an event creature and then disabled, so as a disabled Unity Behaviour it
            /// gets no Update calls and stays where it was placed.
            /// </summary>
            internal Character SpawnRaider(string prefab, float side)
            {
                Character c = RcSpawn(prefab, at + ((Component)p).transform.forward * 14f + ((Component)p).transform.right * side, -((Component)p).transform.forward);
                if (c == null)
                {
                    return null;
                }
                made.Add(c);
                MonsterAI component = c.GetComponent<MonsterAI>();
                if (component != null)
                {
                    component.SetEventCreature(true);
                    ((Behaviour)component).enabled = false;
                }
                return c;
            }
        }

        private sealed class GemBoardCheck
        {
            public Cell c0;

            public Cell c1;

            public List<Character> foes;

            public Player p;

            public GemBoardCheck()
            {
            }

            /// <summary>
            /// Without a support, only cell c0 holds the gem. With one, the support goes in c1. The
            /// rank, 1 by default, is set only on c0.
            /// </summary>
            internal BoardState Board(string id, int rank = 1, string support = null)
            {
                BoardState result = (support == null) ? GbBoard((c0.Id, id)) : GbBoard((c0.Id, id), (c1.Id, support));
                result.Cells[c0.Id].Rank = rank;
                return result;
            }

            /// <summary>
            /// Only non-null spawns are kept in `foes`, so every entry there can be killed by later
            /// cleanup.
            /// </summary>
            internal Character AddFoe(Vector3 at, Vector3 face)
            {
                Character result = RsFoe(at, face);
                if (result != null)
                {
                    foes.Add(result);
                }
                return result;
            }

            /// <summary>
            /// Waits in 0.1 s steps while the weapon is unloaded or the player is in a minor action
            /// or attack, and refills stamina each step. The limit counts loop steps, 80 at most,
            /// rather than measured time. A final 0.2 s wait follows.
            /// </summary>
            internal System.Collections.IEnumerator WaitReload()
            {
                for (float t = 0f; t < 8f && (!((Humanoid)p).IsWeaponLoaded() || ((Character)p).InMinorAction() || ((Character)p).InAttack()); t += 0.1f)
                {
                    ((Character)p).AddStamina(999f);
                    yield return W(0.1f);
                }
                yield return W(0.2f);
            }

            /// <summary>
            /// Idle means not attacking, not dodging and not blocking, all at once.
            /// </summary>
            internal bool IsIdle()
            {
                if (!((Character)p).InAttack() && !((Character)p).InDodge())
                {
                    return !((Character)p).IsBlocking();
                }
                return false;
            }
        }

        private sealed class RangedCounters
        {
            public Character foe;

            /// <summary>
            /// The fields ending in 0 are counter values recorded before an action; each predicate
            /// below compares the live static counter with its snapshot, so it passes only if the
            /// counter rose.
            /// </summary>
            public int pods0;

            public int bursts0;

            public int ch0;

            public int fr0;

            public int br0;

            public int pt0;

            public int tar0;

            public int sp0;

            public int bb0;

            public int flash0;

            public int ct0;

            public int hb0;

            public int hl0;

            public int hh0;

            public int he0;

            public int bf0;

            public RangedCounters()
            {
            }

            internal bool HitOnce()
            {
                // jii(foe) must reach at least 1; HitFourTimes below needs 4.
                return jii(foe) >= 1;
            }

            internal bool IsFoeA((Character, float, HitTag) x)
            {
                return x.Item1 == foe;
            }

            internal bool HitFourTimes()
            {
                return jii(foe) >= 4;
            }

            internal bool IsFoeB((Character, float, HitTag) x)
            {
                return x.Item1 == foe;
            }

            internal bool HitOnceAgain()
            {
                return jii(foe) >= 1;
            }

            internal bool IsFoeC((Character, float, HitTag) x)
            {
                return x.Item1 == foe;
            }

            internal bool PodPlanted()
            {
                return RangedGroup.BowSkills.PodsPlanted > pods0;
            }

            internal bool PodBurst()
            {
                return RangedGroup.BowSkills.PodBursts > bursts0;
            }

            internal bool EscapeChilled()
            {
                return RangedGroup.BowSkills.EscapeChills > ch0;
            }

            internal bool Fragmented()
            {
                return RangedGroup.CrossbowSkills.Fragments > fr0;
            }

            internal bool ApBroken()
            {
                return RangedGroup.CrossbowSkills.ApBreaks > br0;
            }

            /// <summary>
            /// Unlike the others, this reads the current corrosion on `foe` directly, with no
            /// snapshot: any amount above 0 passes.
            /// </summary>
            internal bool Corroded()
            {
                return Corrosion.On(foe) > 0f;
            }

            internal bool Patched()
            {
                return RangedGroup.CrossbowSkills.Patches > pt0;
            }

            internal bool TarredNew()
            {
                return RangedGroup.CrossbowSkills.Tarred > tar0;
            }

            internal bool Split()
            {
                return RangedGroup.BombSkills.Splits > sp0;
            }

            /// <summary>
            /// Needs at least four new blasts, not just one: with bb0 = 10 the counter must reach
            /// 14.
            /// </summary>
            internal bool BombletsBlasted()
            {
                return RangedGroup.BombSkills.BombletBlasts >= bb0 + 4;
            }

            internal bool Flashed()
            {
                return RangedGroup.BombSkills.Flashes > flash0;
            }

            internal bool CookedThrown()
            {
                return RangedGroup.BombSkills.CookedThrows > ct0;
            }

            internal bool HandBlasted()
            {
                return RangedGroup.BombSkills.HandBlasts > hb0;
            }

            internal bool Hallowed()
            {
                return RangedGroup.SceptreSkills.Hallows > hl0;
            }

            /// <summary>
            /// Both counters must have risen; a hallow hit without a heal fails.
            /// </summary>
            internal bool HallowHitAndHealed()
            {
                if (RangedGroup.SceptreSkills.HallowHits > hh0)
                {
                    return RangedGroup.SceptreSkills.HallowHeals > he0;
                }
                return false;
            }

            internal bool BannerBuffed()
            {
                return RangedGroup.SceptreSkills.BannerBuffs > bf0;
            }
        }

        private sealed partial class aju
        {
            public HashSet<string> want;

            public List<Character> foes;

            public Player p;

            public Vector3 spot;

            public Quaternion facing;

            public aju()
            {
            }

            /// <summary>
            /// A null `want` set means every name is wanted.
            /// </summary>
            internal bool Wanted(string w)
            {
                if (want != null)
                {
                    return want.Contains(w);
                }
                return true;
            }

            internal System.Collections.IEnumerator Reset(string weapon)
            {
                // Kills the foes from the previous case and clears the test overrides for aim,
                // hold and release.
                GbKill(foes.ToArray());
                foes.Clear();
                SpellGems.TestAim = null;
                GemTechniques.TestHold = false;
                PassiveTree.Ravens.MovementSkills.TestRelease = false;
                // Waits one frame at a time, with no limit, until the Carry effect ends, so the
                // teleport below is not overridden by it.
                while (PassiveTree.Ravens.Carry.Active)
                {
                    yield return null;
                }
                // Puts the player at `spot` with body and look direction set from `facing` and the
                // pitch level.
                Move(p, spot);
                ((Component)p).transform.rotation = facing;
                ((Character)p).SetLookDir(facing * Vector3.forward);
                p.m_lookPitch = 0f;
                // Hides the "Rest." timer of every raven gem, so state shown from earlier cases
                // does not carry over.
                foreach (string c in PassiveTree.Ravens.RavenGems.All)
                {
                    TimedStatus.Hide("Rest." + c);
                }
                ((Character)p).AddEitr(9999f);
                ((Character)p).AddStamina(9999f);
                ((Character)p).SetHealth(((Character)p).GetMaxHealth());
                // With a weapon, the player wields it, using 4 as the Wield argument. Without one,
                // everything is unequipped and an extra ArenaBumpsMax wait follows. Both paths end
                // with one more ArenaBumpsMax wait.
                if (weapon != null)
                {
                    ItemDrop.ItemData itemData = Give(p, weapon);
                    if (itemData != null)
                    {
                        yield return Wield(p, itemData, 4f);
                    }
                }
                else
                {
                    ((Humanoid)p).UnequipAllItems();
                    yield return W(ArenaBumpsMax);
                }
                yield return W(ArenaBumpsMax);
            }

            internal Character AddFoe(float ahead, float side)
            {
                // Only non-null spawns are kept in `foes`, so Reset can kill them later.
                Character result = GbFoe(p, ahead, side);
                if (result != null)
                {
                    foes.Add(result);
                }
                return result;
            }

            /// <summary>
            /// Measures the direction from the eye point. When the target is within 0.1 units
            /// horizontally, straight above or below, the method changes nothing.
            /// </summary>
            internal void LookAt(Vector3 at)
            {
                Vector3 vector = at - ((Character)p).GetEyePoint();
                Vector3 vector2 = vector;
                vector2.y = 0f;
                if (!(vector2.sqrMagnitude < 0.01f))
                {
                    ((Component)p).transform.rotation = Quaternion.LookRotation(vector2.normalized);
                    ((Character)p).m_lookYaw = Quaternion.LookRotation(vector2.normalized);
                    // Radians are converted to degrees. A target above the eye gives a negative
                    // pitch: a normalized y of 0.5 is asin 30°, so the pitch is -30.
                    p.m_lookPitch = 0f - Mathf.Asin(Mathf.Clamp(vector.normalized.y, -1f, 1f)) * 57.29578f;
                    ((Character)p).SetLookDir(vector.normalized);
                }
            }

            /// <summary>
            /// Deals a fixed 30 blunt as an enemy hit from `from`. The direction runs from the
            /// attacker to the player, and `ranged` marks it as a ranged or melee hit.
            /// </summary>
            internal void HitPlayer(Character from, bool ranged)
            {
                HitData hitData = new HitData
                {
                    m_hitType = HitData.HitType.EnemyHit,
                    m_ranged = ranged,
                    m_point = ((Character)p).GetCenterPoint(),
                    m_dir = (((Component)p).transform.position - ((Component)from).transform.position).normalized
                };
                hitData.m_damage.m_blunt = 30f;
                hitData.SetAttacker(from);
                ((Character)p).Damage(hitData);
            }
        }
    }
}
