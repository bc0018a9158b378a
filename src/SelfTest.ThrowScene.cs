/*
 * Coroutines and small helper objects for the in-game self test. The coroutines stage scenes:
 * throwing a held item at a point, drinking, spawning and killing creatures, and putting creatures
 * back in place. The check objects hold values a test stores in their fields and answer yes/no
 * questions, mostly used as LINQ predicates. Several Check methods follow one pattern: a false
 * result increments bad and adds a FAIL marker to the line printed through SelfTest.Line. The
 * IEnumerator methods must be run as Unity coroutines, and each loop that yields null polls its
 * condition once per frame until a time limit, summed from Time.deltaTime, runs out.
 */
using HarmonyLib;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using MinionReserve = PassiveTree.MinionReserve;
using RaidLevels = PassiveTree.RaidLevels;
using StarterStaves = PassiveTree.StarterStaves;
using Tree = PassiveTree.Tree;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class ThrowScene
        {
            /// <summary>
            /// Throws one item of the given prefab at the point at. It puts the item in hand, puts
            /// any creature in placed back at its recorded spot, aims through MeadJarl.AimAt and
            /// swings. It then waits for the throw to end and for MeadJarl.Flying to reach zero,
            /// taking the optional snap with pne at a time chosen by when. With when &gt;= 0 the
            /// snap comes when seconds after Throwing clears, before the Flying wait; with when
            /// &lt; 0 it comes after that wait. With the default 0.12, the snap comes 0.12 s after
            /// Throwing clears.
            /// </summary>
            internal IEnumerator Throw(string prefab, Vector3 at, string snap = null, float when = 0.12f, bool turnAway = false)
            {
                // An inventory item whose prefab matches is reused; pna(prefab, 3) is only called
                // when none matches.
                ItemDrop.ItemData it = p.GetInventory().GetAllItems().FirstOrDefault((ItemDrop.ItemData x) => MeadJarl.PrefabOf(x) == prefab) ?? pna(prefab, 3);
                // The take step is skipped when the held item already has this prefab, so
                // back-to-back throws of one kind do not re-equip.
                if (MeadJarl.Held == null || MeadJarl.PrefabOf(MeadJarl.Held) != prefab)
                {
                    bool took = false;
                    // Take is retried every frame for up to 3 s. The assignment inside the
                    // condition keeps the last result, so the check below knows whether any
                    // attempt succeeded.
                    for (float t = 0f; t < 3f && !(took = MeadJarl.Take(p, it)); t += Time.deltaTime)
                    {
                        yield return null;
                    }
                    // A failed take is only logged, with the held prefab, attack state and
                    // Throwing flag at timeout, and the throw still goes ahead.
                    if (!took)
                    {
                        SelfTest.Line(string.Format("  ! could not take {0} in hand (held {1}, in attack {2}, throwing {3})", new object[]
                        {
                            prefab,
                            MeadJarl.PrefabOf(MeadJarl.Held),
                            p.InAttack(),
                            MeadJarl.Throwing
                        }));
                    }
                }
                yield return SelfTest.W(0.35f);
                // The loop walks a ToList copy so that entries can be removed from placed inside
                // it.
                foreach (KeyValuePair<Character, Vector3> keyValuePair in placed.ToList<KeyValuePair<Character, Vector3>>())
                {
                    Character key = keyValuePair.Key;
                    // Unity's == null also catches destroyed objects; creatures that are gone,
                    // have no valid network view or are dead leave placed for good.
                    if (key == null || key.m_nview == null || !key.m_nview.IsValid() || key.IsDead())
                    {
                        placed.Remove(key);
                    }
                    else
                    {
                        float num = (key.transform.position - keyValuePair.Value).magnitude;
                        // Only drift above 0.5 m is corrected. For example, a creature 1.26 m from
                        // its spot is moved back and logged as "had moved 1.3 m" by the {1:0.#}
                        // format.
                        if (num > 0.5f)
                        {
                            SelfTest.Line(string.Format("  (put back before the throw: {0} had moved {1:0.#} m)", key.m_name, num));
                            SelfTest.PutAt(key, keyValuePair.Value);
                            // SyncTransforms pushes the moved transform into the physics scene at
                            // once, so physics queries made before the next simulation step see
                            // the restored position.
                            Physics.SyncTransforms();
                        }
                    }
                }
                // Set here and cleared only at the end of this coroutine, so the aim holds through
                // the swing, the flight and any snap.
                MeadJarl.AimAt = new Vector3?(at);
                p.AddStamina(999f);
                if (turnAway)
                {
                    // The vector runs from the target to p and is flattened to the horizontal.
                    // With turnAway, p faces away from at while AimAt still points at it.
                    Vector3 vector = p.transform.position - at;
                    vector.y = 0f;
                    // 0.01 is a squared length, so a target less than 0.1 m away horizontally has
                    // no usable direction, and the rotation is left unchanged.
                    if (vector.sqrMagnitude > 0.01f)
                    {
                        p.transform.rotation = Quaternion.LookRotation(vector.normalized);
                        Physics.SyncTransforms();
                    }
                }
                bool swung = false;
                // Same retry pattern as the take: Swing is tried every frame for up to 2 s, and
                // swung keeps the last result.
                for (float t = 0f; t < 2f && !(swung = MeadJarl.Swing(p)); t += Time.deltaTime)
                {
                    yield return null;
                }
                if (!swung)
                {
                    SelfTest.Line(string.Concat(new string[]
                    {
                        "  ! the swing did not start (held ",
                        (MeadJarl.Held != null).ToString(),
                        ", in attack ",
                        p.InAttack().ToString(),
                        ")"
                    }));
                }
                // Waits for MeadJarl.Throwing to clear, for at most 2 s; an unfinished throw does
                // not block the test.
                for (float t = 0f; t < 2f && MeadJarl.Throwing; t += Time.deltaTime)
                {
                    yield return null;
                }
                if (snap != null && when >= 0f)
                {
                    yield return new WaitForSeconds(when);
                    yield return SelfTest.pne(snap);
                }
                // Waits up to 4 s for MeadJarl.Flying to drop to zero before a late snap and
                // before the aim is cleared.
                for (float t = 0f; t < 4f && MeadJarl.Flying > 0; t += Time.deltaTime)
                {
                    yield return null;
                }
                if (snap != null && when < 0f)
                {
                    yield return SelfTest.pne(snap);
                }
                MeadJarl.AimAt = null;
                yield break;
            }

            /// <summary>
            /// Consumes the item from pna(prefab, 1) from p's inventory when that call returns one.
            /// A null result skips the consume, but W(0.3f) is still yielded.
            /// </summary>
            internal IEnumerator Drink(string prefab)
            {
                ItemDrop.ItemData itemData = SelfTest.pna(prefab, 1);
                if (itemData != null)
                {
                    p.ConsumeItem(p.GetInventory(), itemData, false);
                }
                yield return SelfTest.W(0.3f);
                yield break;
            }

            internal Vector3 Ahead(float d, float side = 0f)
            {
                // Cross(up, fwd) is the right-hand side of fwd in Unity's left-handed axes: with
                // fwd = (0,0,1) it is (1,0,0). So from (10,0,10), Ahead(5, 2) gives x 12, z 15
                // before y is replaced. Both terms scale with fwd's length.
                Vector3 result = this.p.transform.position + fwd * d + Vector3.Cross(Vector3.up, fwd) * side;
                // The height is replaced with CreatureGround at that spot, so the point sits on
                // the ground and not at p's height.
                result.y = SelfTest.CreatureGround(result);
                return result;
            }
        }

        private sealed class SceptreCheck
        {
            public int bad;

            public Character grey;

            public ItemDrop.ItemData sceptre;

            public Player p;

            public Character troll;

            internal void Check(bool ok, string text)
            {
                if (!ok)
                {
                    bad++;
                }
                // Prints every result; only failures get the FAIL marker and raise bad, so bad ==
                // 0 means every check passed.
                SelfTest.Line("  " + text + (ok ? "" : " ! FAIL"));
            }

            internal bool NearGrey(Vector3 v)
            {
                // Compares on the XZ plane only, so height differences are ignored; 0.6 m or more
                // counts as not near.
                return Utils.DistanceXZ(v, this.grey.transform.position) < 0.6f;
            }

            /// <summary>
            /// Builds a 10-lightning hit tagged with the sceptre's skill and attributed to p, then
            /// lets p's status effects change it. It then calls the static Prepare of the nested
            /// type Character_Damage inside XpSources by reflection, passing troll and the hit, and
            /// returns the total damage afterwards. Prepare receives the same HitData object, so
            /// whatever it changes shows in GetTotalDamage.
            /// </summary>
            internal float StrikeDamage()
            {
                HitData data = new HitData
                {
                    m_skill = this.sceptre.m_shared.m_skillType
                };
                data.m_damage.m_lightning = 10f;
                data.SetAttacker(this.p);
                // The value Push returns is handed back to Pop in finally, so the Strike|Area
                // context is unwound even when ModifyAttack or the reflected call throws.
                HitTag want = HitContext.Push(HitTag.Strike | HitTag.Area);
                float totalDamage;
                try
                {
                    this.p.GetSEMan().ModifyAttack(this.sceptre.m_shared.m_skillType, ref data);
                    // MethodInfo.Invoke wraps an exception thrown inside Prepare in a
                    // TargetInvocationException.
                    AccessTools.Method(AccessTools.Inner(typeof(XpSources), "Character_Damage"), "Prepare", null, null).Invoke(null, new object[]
                    {
                        this.troll,
                        data
                    });
                    totalDamage = data.GetTotalDamage();
                }
                finally
                {
                    HitContext.Pop(want);
                }
                return totalDamage;
            }
        }

        private sealed class SwapCheck
        {
            public ItemDrop.ItemData old;

            internal bool IsNewCopy(ItemDrop.ItemData i)
            {
                // Needs both the same shared name and a different object reference: the old item
                // itself never counts as its own new copy.
                return i.m_shared.m_name == this.old.m_shared.m_name && i != this.old;
            }
        }

        private sealed class BrewCheck
        {
            public GameObject go;

            internal bool IsStrongMead(ItemDrop d)
            {
                // All three conditions must hold: within 8 m of go, of kind Mead, and power
                // strictly above 0.46, so a power of exactly 0.46 fails.
                return Vector3.Distance(d.transform.position, this.go.transform.position) < 8f && Brewing.Kind(d.m_itemData) == BrewKind.Mead && Brewing.Power(d.m_itemData) > 0.46f;
            }
        }

        private sealed class KillScene
        {
            public Player p;

            public Vector3 fwd;

            public List<ZDOID> ids;

            /// <summary>
            /// Spawns prefab 6 m ahead of p along fwd and records it in both made and ids. After
            /// calming it and yielding W(0.4f), it hits it with 1,000,000 blunt damage attributed
            /// to by, so the kill is credited to by. If RcSpawn returns null, nothing is recorded
            /// and nothing is yielded.
            /// </summary>
            internal IEnumerator SpawnAndKill(Character by, string prefab, List<Character> made)
            {
                Character c = SelfTest.RcSpawn(prefab, this.p.transform.position + this.fwd * 6f, this.fwd);
                if (c != null)
                {
                    made.Add(c);
                    ids.Add(c.GetZDOID());
                    SelfTest.Calm(new List<Character>
                    {
                        c
                    });
                    yield return SelfTest.W(0.4f);
                    HitData hit = new HitData
                    {
                        m_point = c.transform.position,
                        m_dir = this.fwd
                    };
                    hit.m_damage.m_blunt = 1000000f;
                    hit.SetAttacker(by);
                    c.Damage(hit);
                    yield return SelfTest.W(SelfTest.ArenaFlat);
                }
                yield break;
            }
        }

        private sealed class MasteryOptions
        {
            public Node n;

            public SelfTest.MasteryCheck outer;

            internal bool IsOpenOption(int i)
            {
                // Option i must be in range of n.Options; it counts as open only when not Closed
                // and not already selected for this node in outer.pr.
                return !this.n.Options[i].Closed && !this.outer.pr.MasteryOptionSelected(this.n.Id, i);
            }
        }

        private sealed class BossScene
        {
            public StringBuilder sb;

            public List<Character> mobs;

            public Character elder;

            public Character yag;

            internal void Say(string s)
            {
                // The line goes both into sb and out through SelfTest.Say, so the built text
                // matches what was said.
                this.sb.AppendLine(s);
                SelfTest.Say(s);
            }

            internal Character FirstAlive()
            {
                // Returns the first mob that still exists and is not dead, or null when the list
                // holds none.
                return this.mobs.FirstOrDefault((Character c) => c != null && !c.IsDead());
            }

            internal Character ElderFirst()
            {
                return this.elder;
            }

            internal Character ElderSecond()
            {
                return this.elder;
            }

            internal Character ElderThird()
            {
                return this.elder;
            }

            internal Character Yagluth()
            {
                return this.yag;
            }
        }

        private sealed class EarnCheck
        {
            public int bad;

            public Player p;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Builds two parts joined by " ; personal ". The first lists each point-paying
            /// monolith entry as "here" or its world name, then "|", then the name with
            /// "pt.earn.monolith." cut off. The second lists p's uniques that start with "pt.mono."
            /// under ordinal comparison. For example, an entry named "pt.earn.monolith.a" earned in
            /// this world prints "here|a".
            /// </summary>
            internal string MonolithList()
            {
                // Substring strips the prefix by length alone, so it relies on every name that
                // Monoliths.PaysPoints accepts starting with that prefix.
                return string.Join(" ", (from e in WorldKeys.EarnedAll(this.p)
                                         where Monoliths.PaysPoints(e.Name)
                                         select (e.Here ? "here" : e.World) + "|" + e.Name.Substring("pt.earn.monolith.".Length)).ToArray<string>()) + " ; personal " + string.Join(" ", (from k in this.p.m_uniques
                                                                                                                                                                                               where k != null && k.StartsWith("pt.mono.", StringComparison.Ordinal)
                                                                                                                                                                                               select k).ToArray<string>());
            }

            internal string DungeonList()
            {
                // Same shape as MonolithList, filtered by Dungeons.PaysPoints and trimmed of the
                // shorter "pt.earn." prefix, with no personal part.
                return string.Join(" ", (from e in WorldKeys.EarnedAll(this.p)
                                         where Dungeons.PaysPoints(e.Name)
                                         select (e.Here ? "here" : e.World) + "|" + e.Name.Substring("pt.earn.".Length)).ToArray<string>());
            }

            internal bool BossAlive(string k)
            {
                // Simply the negation of Dungeons.BossSlain for key k.
                return !Dungeons.BossSlain(this.p, k);
            }
        }

        private sealed class NamePrefix
        {
            public string id;

            internal bool Matches(GameObject i)
            {
                // Prefix matching lets instantiated objects, whose names Unity suffixes with
                // "(Clone)", still match the bare prefab name. StartsWith without a
                // StringComparison compares using the current culture.
                return i != null && i.name.StartsWith(this.id);
            }
        }

        private sealed class WalletCheck
        {
            public ItemDrop.ItemData data;

            public GameObject proto;

            public Player p;

            public Inventory inv;

            public string name;

            public int rows;

            internal ItemDrop.ItemData Stack(int n)
            {
                // Each call builds a new item from data via Clone, with its drop prefab set to
                // proto and its stack set to n.
                ItemDrop.ItemData itemData = this.data.Clone();
                itemData.m_dropPrefab = this.proto;
                itemData.m_stack = n;
                return itemData;
            }

            internal int FilledSlots()
            {
                int num = 0;
                // Counts occupied slots from Wallet0 through Relic3 inclusive, which relies on the
                // numeric order of Gear.Slot members between those two.
                for (Gear.Slot slot = Gear.Slot.Wallet0; slot <= Gear.Slot.Relic3; slot++)
                {
                    if (Gear.Cells.At(this.p, slot) != null)
                    {
                        num++;
                    }
                }
                return num;
            }

            internal int CountInRows()
            {
                // Sums stacks, not items: with rows = 2, only grid rows 0 and 1 count, so two
                // stacks of 10 named name in those rows give 20.
                return (from i in this.inv.GetAllItems()
                        where i.m_shared.m_name == this.name && i.m_gridPos.y < this.rows
                        select i).Sum((ItemDrop.ItemData i) => i.m_stack);
            }

            internal bool InRows(ItemDrop.ItemData i)
            {
                // The per-item form of the filter in CountInRows.
                return i.m_shared.m_name == this.name && i.m_gridPos.y < this.rows;
            }
        }

        private sealed class FillCheck
        {
            public string[] fill;

            public int i;

            public Func<ItemDrop.ItemData, bool> matches;

            internal bool IsFill(ItemDrop.ItemData x)
            {
                // Picks the expected prefab name cyclically. With i = 5 and three names, fill[2]
                // is used. An empty fill array makes the modulo throw DivideByZeroException, and
                // an item without a drop prefab never matches.
                return x.m_dropPrefab != null && x.m_dropPrefab.name == this.fill[this.i % this.fill.Length];
            }
        }

        private sealed class JewelCheck
        {
            public int bad;

            public Progress pr;

            public Player p;

            public string own;

            public string socket;

            public Node notable;

            public List<Character> made;

            public Func<Node, List<string>> paths;

            public Func<Node, bool> freeNotable;

            public Func<Node, bool> takenNotable;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal bool GateAllowed(string g)
            {
                return this.pr.GateAllowedOwn(g);
            }

            /// <summary>
            /// Returns null when Give yields no item. Otherwise the "pt.unid" entry is removed from
            /// an unidentified item's custom data before it is wrapped, so Gem.Of works on the
            /// identified form.
            /// </summary>
            internal Jewels.Gem GiveGem(string id)
            {
                ItemDrop.ItemData itemData = SelfTest.Give(this.p, id);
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

            internal List<string> PathTo(Node s)
            {
                return SelfTest.gce(this.own, s.Id);
            }

            internal bool IsFreeNotable(Node n)
            {
                // Notable and not yet allocated in pr; IsTakenNotable below is the same size test
                // with allocation required.
                return n.Size == NodeSize.Notable && !this.pr.IsAllocated(n.Id);
            }

            internal bool IsTakenNotable(Node n)
            {
                return n.Size == NodeSize.Notable && this.pr.IsAllocated(n.Id);
            }

            /// <summary>
            /// Any gem already in the socket is taken out first, so the new gem is placed in an
            /// empty socket. AfterChange runs after the edit, and W(0.5f) is yielded before the
            /// caller reads results.
            /// </summary>
            internal IEnumerator Socket(string id)
            {
                if (Jewels.GemIn(this.p, this.socket) != null)
                {
                    Jewels.TakeOut(this.p, this.socket);
                }
                Jewels.Place(this.p, this.socket, this.GiveGem(id), false);
                this.pr.AfterChange();
                yield return SelfTest.W(0.5f);
                yield break;
            }

            /// <summary>
            /// Edits pr.Allocated directly, without the CanAllocate or CanDeallocate rules, then
            /// calls AfterChange like Socket does.
            /// </summary>
            internal IEnumerator SetNotable(bool on)
            {
                if (on)
                {
                    this.pr.Allocated.Add(this.notable.Id);
                }
                else
                {
                    this.pr.Allocated.Remove(this.notable.Id);
                }
                this.pr.AfterChange();
                yield return SelfTest.W(0.5f);
                yield break;
            }

            internal Character Boar()
            {
                // Each new boar stands one metre further ahead than the last: with two characters
                // already in made, it spawns 8 m ahead. Only non-null results are added to made.
                Character item = SelfTest.RaMob("Boar", this.p.transform.position + SelfTest.Fw(this.p) * (6f + this.made.Count), 100000f);
                if (item != null)
                {
                    this.made.Add(item);
                }
                return item;
            }

            /// <summary>
            /// Applies Burning to c with a sword-skill player hit and collects the resulting
            /// packets. It stores a summary in the static flame fields for later checks: flameLeft
            /// and flameSpirit come from the first packet, or 0 and false when there is none.
            /// </summary>
            internal IEnumerator Burn(Character c)
            {
                HitData hit = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_hitType = HitData.HitType.PlayerHit,
                    m_skill = Skills.SkillType.Swords
                };
                hit.SetAttacker(this.p);
                bool applied = DamagingAilments.Apply(Subject.Burning, c, this.p, SelfTest.SweepRadius, hit, -1);
                List<DamagingAilments.Packet> pk = new List<DamagingAilments.Packet>();
                DamagingAilments.Collect(c, Subject.Burning, pk);
                SelfTest.flameLine = string.Format("applied {0}, packets {1}, left {2:0.00} s", applied, pk.Count, (pk.Count > 0) ? pk[0].Left : 0f);
                SelfTest.flameLeft = ((pk.Count > 0) ? pk[0].Left : 0f);
                SelfTest.flameSpirit = (pk.Count > 0 && pk[0].Spirit);
                yield return SelfTest.W(1.5f);
                yield break;
            }

            /// <summary>
            /// Applies an undodgeable, unblockable hit of plain damage to p through ApplyDamage and
            /// returns the health lost, measured as before minus after.
            /// </summary>
            internal float HitPlayer(float amount)
            {
                float health = this.p.GetHealth();
                HitData hit = new HitData
                {
                    m_point = this.p.GetCenterPoint(),
                    m_hitType = HitData.HitType.EnemyHit,
                    m_dodgeable = false,
                    m_blockable = false
                };
                hit.m_damage.m_damage = amount;
                this.p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
                return health - this.p.GetHealth();
            }

            /// <summary>
            /// Eitr is topped up first, then one minion from a.call is summoned 4 m ahead of p; the
            /// summoned character comes back through the out parameter.
            /// </summary>
            internal Character Summon(ref SelfTest.kf a)
            {
                this.p.AddEitr(99999f);
                Character summoned;
                StarterStaves.Summon(this.p, a.call, 1, this.p.transform.position + SelfTest.Fw(this.p) * 4f, out summoned, true, 1, null, -1f);
                return summoned;
            }

            internal void DismissAll()
            {
                foreach (Character character in SelfTest.Mine(this.p))
                {
                    // The null-conditional skips characters without MinionLife;
                    // MinionReserve.Refresh runs once after the whole loop.
                    character.GetComponent<MinionLife>()?.Dismiss();
                }
                MinionReserve.Refresh();
            }

            /// <summary>
            /// Gives a one-line state for logs, for example "alive hp 0/120 dead, life 3.5/30,
            /// keeper True". Missing MinionLife values show as -1. The keeper test compares
            /// KeeperId, or 0 without the component, with p's player ID. A null or destroyed
            /// character gives "gone".
            /// </summary>
            internal string Describe(Character c)
            {
                if (!(c == null))
                {
                    return string.Format("alive hp {0:0}/{1:0}{2}, life {3:0.0}/{4:0}, keeper {5}", new object[]
                    {
                        c.GetHealth(),
                        c.GetMaxHealth(),
                        c.IsDead() ? " dead" : "",
                        (c.GetComponent<MinionLife>()?.Elapsed) ?? -1f,
                        (c.GetComponent<MinionLife>()?.Life) ?? -1f,
                        ((c.GetComponent<MinionLife>()?.KeeperId) ?? 0L) == (long)this.p.GetPlayerID()
                    });
                }
                return "gone";
            }

            /// <summary>
            /// Sets the chest to half its maximum durability so there is room to lose some, applies
            /// a 100-blunt hit to armor durability, and returns the loss. For example, with a
            /// maximum of 200 it starts at 100, and a drop to 97 returns 3.
            /// </summary>
            internal float ArmorWear(ref SelfTest.kf a)
            {
                a.chest.m_durability = a.chest.GetMaxDurability() * 0.5f;
                float durability = a.chest.m_durability;
                HitData hitData = new HitData();
                hitData.m_damage.m_blunt = 100f;
                this.p.DamageArmorDurability(hitData);
                return durability - a.chest.m_durability;
            }
        }

        private sealed class RouteCheck
        {
            public List<string> route;

            internal bool EndsRoute(TreeAreas.Area a)
            {
                // Enumerable.Last throws InvalidOperationException on an empty route, so route
                // must hold at least one entry.
                return a.Source == Enumerable.Last<string>(this.route);
            }
        }

        private sealed class RespecCheck
        {
            public int bad;

            public Progress pr;

            public Func<Node, bool> canTake;

            internal void Check(bool ok, string text)
            {
                if (!ok)
                {
                    bad++;
                }
                SelfTest.Line("  " + text + (ok ? "" : " ! FAIL"));
            }

            internal bool CanTake(Node n)
            {
                // The root node and mastery nodes are never offered, whatever pr.CanAllocate says.
                return n.Id != "root" && !n.IsMastery && this.pr.CanAllocate(n.Id);
            }

            internal bool CanDrop(string id)
            {
                // Requires the node to be allocated as well as removable, so an unallocated id is
                // never reported as droppable.
                return this.pr.Allocated.Contains(id) && this.pr.CanDeallocate(id);
            }
        }

        private sealed class ResistCheck
        {
            public int bad;

            public Player p;

            public float took;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Clears status effects, yields W(4f), clears them again and refills health, then
            /// skips a frame so the hit starts from full health. The hit carries only the named
            /// damage type, and any other type string leaves it with no damage. took is the health
            /// lost after W(7f), so it includes whatever happens to health during that wait.
            /// </summary>
            internal IEnumerator Hit(Character from, string type, float amount)
            {
                this.p.GetSEMan().RemoveAllStatusEffects(false);
                yield return SelfTest.W(4f);
                this.p.GetSEMan().RemoveAllStatusEffects(false);
                this.p.SetHealth(this.p.GetMaxHealth());
                yield return null;
                float before = this.p.GetHealth();
                HitData hit = new HitData
                {
                    m_point = this.p.transform.position + Vector3.up,
                    m_dir = Vector3.forward
                };
                switch (type)
                {
                    case "fire":
                        hit.m_damage.m_fire = amount;
                        break;
                    case "frost":
                        hit.m_damage.m_frost = amount;
                        break;
                    case "lightning":
                        hit.m_damage.m_lightning = amount;
                        break;
                    case "spirit":
                        hit.m_damage.m_spirit = amount;
                        break;
                    case "poison":
                        hit.m_damage.m_poison = amount;
                        break;
                }
                if (from != null)
                {
                    hit.SetAttacker(from);
                }
                this.p.Damage(hit);
                yield return SelfTest.W(7f);
                this.took = before - this.p.GetHealth();
                yield break;
            }
        }

        private sealed class SwimCheck
        {
            public int bad;

            public MethodInfo isSwimming;

            public Func<CodeInstruction, bool> callsSwimming;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal bool CallsSwimming(CodeInstruction i)
            {
                // Harmony's Calls is true when the instruction is a call or callvirt whose operand
                // is isSwimming, which lets IL instruction lists be searched for that call.
                return CodeInstructionExtensions.Calls(i, this.isSwimming);
            }
        }

        private sealed class VolleyCheck
        {
            public int bad;

            public Player p;

            public Func<(Projectile arrow, Vector3 dir), bool> mine;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal bool IsMine((Projectile arrow, Vector3 dir) b)
            {
                // True only for a live arrow whose owner is p.
                return b.arrow != null && b.arrow.m_owner == this.p;
            }

            internal bool IsMineLater((Projectile arrow, Vector3 dir) b)
            {
                return b.arrow != null && b.arrow.m_owner == this.p;
            }
        }

        private sealed class ChainCheck
        {
            public Vector3 hitAt;

            public int solid;

            public Projectile proj;

            internal bool InSight(ref SelfTest.ku a)
            {
                // The ray starts 0.25 m above the hit point and stops 0.25 m short of the foe's
                // center; a foe 5 m away is tested with a 4.75 m ray. Trigger colliders are
                // ignored, and only layers in the mask solid can block. True means nothing blocked
                // the line.
                Vector3 origin = this.hitAt + Vector3.up * 0.25f;
                Vector3 vector = a.foe.GetCenterPoint() - origin;
                return !Physics.Raycast(origin, vector.normalized, vector.magnitude - 0.25f, this.solid, QueryTriggerInteraction.Ignore);
            }

            internal bool IsOther(Projectile c)
            {
                // Any projectile other than proj counts as other.
                return c != this.proj;
            }
        }

        private sealed class GateTotals
        {
            public StatSet s0;

            /// <summary>
            /// Only the gate stat of the tuple is read; type and amount are ignored. A null s0
            /// gives 0.
            /// </summary>
            internal float GateTotal((Stat type, Stat gate, float amount) g)
            {
                StatSet statSet = this.s0;
                if (statSet == null)
                {
                    return 0f;
                }
                return statSet.Total(g.gate);
            }
        }

        private sealed class AffixCheck
        {
            public int[] levels;

            /// <summary>
            /// Keeps every catalog affix that fits the item's tags at any of the levels; an empty
            /// levels array fits nothing.
            /// </summary>
            internal List<PassiveTree.Loot.LootCatalog.AffixDef> Fitting(ItemDrop.ItemData it)
            {
                PassiveTree.Loot.ItemTags tags = PassiveTree.Loot.ItemTags.Of(it);
                return (from a in PassiveTree.Loot.LootCatalog.Affixes
                        where this.levels.Any((int l) => a.Fits(tags, l))
                        select a).ToList<PassiveTree.Loot.LootCatalog.AffixDef>();
            }
        }

        private sealed class DomeCheck
        {
            public string list;

            internal bool IsListed()
            {
                // Asks DomeExit whether DomeExit.Me is in list.
                return DomeExit.Has(this.list, DomeExit.Me);
            }
        }

        private sealed class CopyCheck
        {
            public List<Character> orig;

            public Character troll;

            internal bool IsNew(Character c)
            {
                // Uses List.Contains, so a character present in orig never counts as new.
                return !this.orig.Contains(c);
            }

            internal bool IsCopyOnTroll(SelfTest.RaHit x)
            {
                // A hit tagged StrikeCopy on troll counts here even when Strike is also set;
                // IsStrikeOnTroll excludes such hits, so one hit never matches both.
                return x.C == this.troll && (x.Tags & HitTag.StrikeCopy) != 0;
            }

            internal bool IsStrikeOnTroll(SelfTest.RaHit x)
            {
                return x.C == this.troll && (x.Tags & HitTag.Strike) != 0 && (x.Tags & HitTag.StrikeCopy) == 0;
            }

            internal bool IsCopyElsewhere(SelfTest.RaHit x)
            {
                // Copies that landed on any character other than troll.
                return x.C != this.troll && (x.Tags & HitTag.StrikeCopy) != 0;
            }
        }

        private sealed class PairScene
        {
            public Player p;

            public Vector3 home;

            public Vector3 fwd;

            public List<Character> pair;

            public List<Vector3> pairAt;

            /// <summary>
            /// RaAim is called first, then each surviving pair member is put back at pairAt with
            /// the same index, so pairAt must be at least as long as pair. Physics is synced before
            /// a 0.2 s wait in real time, which Time.timeScale does not stretch.
            /// </summary>
            internal IEnumerator Reset()
            {
                SelfTest.RaAim(this.p, this.home, this.fwd);
                for (int j = 0; j < this.pair.Count; j++)
                {
                    if (this.pair[j] != null)
                    {
                        SelfTest.PutAt(this.pair[j], this.pairAt[j]);
                    }
                }
                Physics.SyncTransforms();
                yield return new WaitForSecondsRealtime(0.2f);
                yield break;
            }
        }

        private sealed partial class PoisonCheck
        {
            public Character g;

            internal bool IsCreatedPoison(SelfTest.RaHit x)
            {
                // Requires poison above zero and the Created tag. IsPoisoned drops the tag test,
                // so every hit that matches here also matches there.
                return x.C == this.g && x.Poison > 0f && (x.Tags & HitTag.Created) != 0;
            }

            internal bool IsPoisoned(SelfTest.RaHit x)
            {
                return x.C == this.g && x.Poison > 0f;
            }
        }
    }
}
