/*
 * Holds helpers for an in-game self-test. The partial class uy runs chest-transfer cases: RunCase
 * empties bag, spawns a chest, fills it with a setup action, saves it, runs an action, then saves
 * and reloads the chest and checks totals and the chest record. The setup and action methods below
 * are passed to it in pairs. The other nested classes are small holders whose public fields the
 * caller fills before using their methods as predicates, formatters or coroutines. Several keep a
 * bad counter that their Check method raises on each failure while logging a line through Line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class uy
        {
            /// <summary>
            /// Records one result for the chest cases: a failure adds one to bad, and every call
            /// logs a line tagged t1157b, with "  ! FAIL" appended only when ok is false.
            /// </summary>
            internal void Check(string what, bool ok, string got)
            {
                if (!ok)
                {
                    int a2 = bad;
                    bad = a2 + 1;
                }
                Line("  t1157b " + what + ": " + got + ((ok) ? "" : "  ! FAIL"));
            }
            /// <summary>
            /// Coroutine for one chest case: setup fills bag and chest, act moves items, and the
            /// case passes only if act throws nothing, ghg reports the before/after pair as
            /// "conserved", and the reloaded chest's stack total equals ghh(chest).
            /// </summary>
            internal IEnumerator RunCase(string chestPrefab, string name, Action<Container, Inventory> setup, Action<Container, Inventory> act)
            {
                Clear(p);
                // Removes from a ToList copy, because removing items while enumerating the live
                // item list would change the list being read.
                foreach (ItemDrop.ItemData i in bag.GetAllItems().ToList())
                {
                    bag.RemoveItem(i);
                }
                // The spawned chest is placed 2.5 times Fw(p) away from the player's position and
                // recorded in made.
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(chestPrefab), p.transform.position + Fw(p) * 2.5f, Quaternion.identity);
                made.Add(go);
                yield return W(0.4f);
                Container chest = go.GetComponent<Container>();
                Inventory inv = chest.GetInventory();
                // Any contents the chest starts with are removed, so only what setup adds counts.
                foreach (ItemDrop.ItemData i2 in inv.GetAllItems().ToList())
                {
                    inv.RemoveItem(i2);
                }
                setup(chest, inv);
                // Saving before the baseline means b0 reflects the contents as stored, not only as
                // held in memory.
                save.Invoke(chest, null);
                Dictionary<string, int> b0 = ghf(bag, inv);
                // exc stays AgNone unless act throws; catching here lets a throwing case still be
                // saved, reloaded and reported instead of ending the coroutine.
                string exc = AgNone;
                try
                {
                    act(chest, inv);
                }
                catch (Exception e)
                {
                    exc = e.GetType().Name + " " + e.Message;
                }
                save.Invoke(chest, null);
                // A random value is written to the chest's ZDO so its stored data differs from the
                // last save before load runs.
                chest.m_nview.GetZDO().Set("pt.t1157b.bump", UnityEngine.Random.Range(1, 1000000));
                // Harmony's Traverse clears the private m_inUse field before the reload.
                Traverse.Create(chest).Field("m_inUse").SetValue(false);
                load.Invoke(chest, null);
                Dictionary<string, int> b2 = ghf(bag, inv);
                int rec = ghh(chest);
                // live is the sum of stack sizes in the reloaded chest, e.g. stacks of 40 and 10
                // give 50, which must equal rec.
                int live = inv.GetAllItems().Sum(a2 => a2.m_stack);
                bool ok = exc == AgNone && ghg(b0, b2) == "conserved" && rec == live;
                Check(name + " (" + chestPrefab + ")", ok, string.Format("bag+chest {0}, chest {1} = record {2}, exception {3} (expected conserved, equal, none)", ghg(b0, b2), live, rec, exc));
                yield return W(0.1f);
            }
            internal void SetupStaleInBag(Container c, Inventory inv)
            {
                // The sword gets the affix data held by stale under the same custom-data key, then
                // the chest gets 20 Wood for the paired action to take.
                bag.AddItem(ghe("SwordIron", 1, 0));
                bag.GetAllItems().Last().m_customData["PathOfSelnotix.ItemAffixes.v1"] = stale.m_customData["PathOfSelnotix.ItemAffixes.v1"];
                inv.AddItem(ghe("Wood", 20, 0));
            }
            internal void TakeFirst(Container c, Inventory inv)
            {
                // Moves whatever item the chest lists first into bag, with no amount or cell
                // given.
                bag.MoveItemToThis(inv, inv.GetAllItems().First());
            }
            internal void SetupStaleInChest(Container c, Inventory inv)
            {
                // The stale affix data is placed in the chest this time, so the paired action
                // takes that sword out of the chest.
                ItemDrop.ItemData i = ghe("SwordIron", 1, 0);
                i.m_customData["PathOfSelnotix.ItemAffixes.v1"] = stale.m_customData["PathOfSelnotix.ItemAffixes.v1"];
                inv.AddItem(i);
            }
            internal void TakeStale(Container c, Inventory inv)
            {
                bag.MoveItemToThis(inv, inv.GetAllItems().First());
            }
            internal void SetupResin(Container c, Inventory inv)
            {
                // Bag holds 30 Resin and the chest 40, so taking the chest's stack has to merge or
                // place alongside existing Resin.
                bag.AddItem(ghe("Resin", 30, 1));
                inv.AddItem(ghe("Resin", 40, 0));
            }
            internal void TakeResin(Container c, Inventory inv)
            {
                bag.MoveItemToThis(inv, inv.GetAllItems().First());
            }
            internal void SetupResinCell(Container c, Inventory inv)
            {
                bag.AddItem(ghe("Resin", 30, 1));
                inv.AddItem(ghe("Resin", 40, 0));
            }
            internal void TakeResinToCell(Container c, Inventory inv)
            {
                // Targets the grid cell of bag's first item, which after SetupResinCell is the 30
                // Resin stack, and moves all 40 chest Resin onto it.
                Vector2i pos = bag.GetAllItems().First().m_gridPos;
                bag.MoveItemToThis(inv, inv.GetAllItems().First(), 40, pos.x, pos.y);
            }
            internal void SetupMixedResin(Container c, Inventory inv)
            {
                // Same item in both inventories with different stacks, 50 in bag and 20 in the
                // chest, both built through ghe with different last arguments.
                bag.AddItem(ghe("Resin", 50, 1));
                inv.AddItem(ghe("Resin", 20, 0));
            }
            internal void TakeMixedResinToCell(Container c, Inventory inv)
            {
                Vector2i pos = bag.GetAllItems().First().m_gridPos;
                // Moves the chest's 20 Resin onto the cell of bag's first item, the 50 Resin
                // stack.
                bag.MoveItemToThis(inv, inv.GetAllItems().First(), 20, pos.x, pos.y);
            }
            internal void TakeFirstToFixedCell(Container c, Inventory inv)
            {
                // Moves 7 of the chest's first item to cell (5, 1) of bag regardless of what is
                // already there.
                bag.MoveItemToThis(inv, inv.GetAllItems().First(), 7, 5, 1);
            }
            internal void SetupMixedChest(Container c, Inventory inv)
            {
                bag.AddItem(ghe("Resin", 30, 1));
                bag.AddItem(ghe("Coins", 100, 1));
                // Six entries mixing stackables, a tool and armour; null results from ghe are
                // skipped below, so the chest may hold fewer.
                ItemDrop.ItemData[] first = new ItemDrop.ItemData[]
                {
                    ghe("Resin", 45, 0)
                  , ghe("Coins", 250, 0)
                  , ghe("AxeBronze", 1, 0)
                  , ghe("ArmorLeatherChest", 1, 0)
                  , ghe("ArrowWood", 60, 0)
                  , ghe("Wood", 30, 0)
                };
                ItemDrop.ItemData[] array = first;
                foreach (ItemDrop.ItemData i in array)
                {
                    if (i != null)
                    {
                        inv.AddItem(i);
                    }
                }
                // The armour is found by drop prefab name after adding; if none matches, its
                // quality is left unchanged.
                ItemDrop.ItemData armor = inv.GetAllItems().FirstOrDefault((ItemDrop.ItemData a) => ((UnityEngine.Object)a.m_dropPrefab)?.name == "ArmorLeatherChest");
                if (armor != null)
                {
                    armor.m_quality = 2;
                }
            }
            internal void MoveAllToBag(Container c, Inventory inv)
            {
                // Moves the whole chest into bag in one call.
                bag.MoveAll(inv);
            }
            internal void SetupStack(Container c, Inventory inv)
            {
                bag.AddItem(ghe("Resin", 30, 1));
                // Two chest stacks, 45 Resin that can join bag's 30 Resin and 10 Wood that has no
                // match in bag, before StackAllToBag.
                inv.AddItem(ghe("Resin", 45, 0));
                inv.AddItem(ghe("Wood", 10, 0));
            }
            internal void StackAllToBag(Container c, Inventory inv)
            {
                bag.StackAll(inv, false);
            }
            internal void SetupNearlyFullBag(Container c, Inventory inv)
            {
                // Fills every cell but one with 50 Stone, then adds 45 Resin; with an 8 by 4 bag
                // that is 31 Stone stacks and the Resin stack.
                int cells = bag.GetWidth() * bag.GetHeight();
                for (int k = 0; k < cells - 1; k++)
                {
                    bag.AddItem(ghe("Stone", 50, 1));
                }
                bag.AddItem(ghe("Resin", 45, 1));
                // 120 Resin in the chest forces the move to split between the existing Resin stack
                // and whatever room is left.
                inv.AddItem(ghe("Resin", 120, 0));
            }
            internal void TakeFirstThenMoveAll(Container c, Inventory inv)
            {
                bag.MoveItemToThis(inv, inv.GetAllItems().First());
                bag.MoveAll(inv);
            }
            /// <summary>
            /// One Stone stack for each cell of bag, followed by 20 Resin and an axe in the chest.
            /// </summary>
            internal void SetupFullBag(Container c, Inventory inv)
            {
                int cells = bag.GetWidth() * bag.GetHeight();
                for (int k = 0; k < cells; k++)
                {
                    bag.AddItem(ghe("Stone", 50, 1));
                }
                inv.AddItem(ghe("Resin", 20, 0));
                inv.AddItem(ghe("AxeBronze", 1, 0));
            }
            internal void TakeEachThenMoveAll(Container c, Inventory inv)
            {
                // Iterates a ToList copy because each move can take the item out of the chest's
                // live list.
                foreach (ItemDrop.ItemData i in inv.GetAllItems().ToList())
                {
                    bag.MoveItemToThis(inv, i);
                }
                bag.MoveAll(inv);
            }
        }

        /// <summary>
        /// Drives one melee swing at mob and counts phantom strikes produced by it into swingMade.
        /// </summary>
        private sealed class SwingProbe
        {
            public int bad;

            public Player p;
            public Character mob;
            public int swingMade;
            /// <summary>
            /// Failures add one to bad; each call logs the text with "  ! FAIL" appended on
            /// failure.
            /// </summary>
            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    int a2 = bad;
                    bad = a2 + 1;
                }
                Line("  " + s + ((ok) ? "" : "  ! FAIL"));
            }
            internal IEnumerator Swing()
            {
                // Stamina is topped up so the attack is not refused for lack of it.
                p.AddStamina(999f);
                float c0 = 0f;
                // Waits out an attack still in progress, counting 0.1 per W(0.1f) step, so at most
                // 20 steps.
                while (c0 < 2f && p.InAttack())
                {
                    yield return W(0.1f);
                    c0 += 0.1f;
                }
                // Only the horizontal offset matters; y is zeroed so height differences do not
                // count toward reach.
                Vector3 to = mob.transform.position - p.transform.position;
                to.y = 0f;
                // When mob is more than 1.8 m away, the player is placed 1.5 m short of it on the
                // same line, with height from GetSolidHeight when ZoneSystem is present.
                if (to.sqrMagnitude > 0.01f && to.magnitude > 1.8f)
                {
                    Vector3 spot = mob.transform.position - to.normalized * 1.5f;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out var gh, 1000))
                    {
                        spot.y = gh;
                    }
                    p.transform.position = spot;
                    // The rigidbody is moved too and its velocity cleared, so the physics body
                    // agrees with the new transform position.
                    if (p.m_body != null)
                    {
                        p.m_body.position = spot;
                        p.m_body.linearVelocity = Vector3.zero;
                    }
                    yield return W(0.2f);
                    to = mob.transform.position - p.transform.position;
                    to.y = 0f;
                }
                // The 0.01 guard avoids normalising a near-zero vector when the player stands on
                // the mob's position.
                if (to.sqrMagnitude > 0.01f)
                {
                    RcLook(p, to.normalized);
                }
                // The count is taken before the attack starts, so swingMade only counts strikes
                // that appear after it.
                int m0 = Phantoms.Made;
                p.StartAttack(null, secondaryAttack: false);
                float c2 = 0f;
                // Polls each frame for up to 1.6 s of frame time and stops as soon as
                // Phantoms.Made changes; swingMade is 0 if nothing appears in that window.
                while (c2 < 1.6f && Phantoms.Made == m0)
                {
                    yield return null;
                    c2 += Time.deltaTime;
                }
                swingMade = Phantoms.Made - m0;
                yield return W(0.6f);
            }
        }

        /// <summary>
        /// Removes and describes the player's items whose shared name is listed in ingredients.
        /// </summary>
        private sealed class IngredientProbe
        {
            public Player p;

            public string[] ingredients;
            public Func<ItemDrop.ItemData, bool> ingredientFilter;
            internal void RemoveIngredients()
            {
                // If no filter was set, IsIngredient is stored as the filter on first use; the
                // item list is copied because items are removed during the loop.
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().Where(ingredientFilter ?? (ingredientFilter = IsIngredient)).ToList())
                {
                    // Equipped items are unequipped first, with equip effects suppressed, before
                    // they are removed.
                    if (p.IsItemEquiped(i))
                    {
                        p.UnequipItem(i, triggerEquipEffects: false);
                    }
                    p.GetInventory().RemoveItem(i);
                }
            }
            internal bool IsIngredient(ItemDrop.ItemData i)
            {
                // Matches on the shared display name token, not the prefab name.
                return ingredients.Contains(i.m_shared.m_name);
            }
            internal string Describe()
            {
                // Pairs each listed name with its inventory count and keeps only those above zero,
                // e.g. "Resin 3"; with none left the result is AgNone.
                string[] have = ingredients.Select((string n) => (Name: n, c: p.GetInventory().CountItems(n, -1, false))).Where(x => x.c > 0).Select(x => x.Name + " " + x.c).ToArray();
                return (have.Length != 0) ? string.Join(AgComma, have) : AgNone;
            }
        }

        /// <summary>
        /// Wraps ShieldOps.TestRamBlow for player p against g and compares the resulting stagger
        /// with the stored baseline stagger0.
        /// </summary>
        private sealed class RamProbe
        {
            public Player p;

            public Character g;
            public float stagger0;
            internal HitData RamBlow(out float raw)
            {
                return ShieldOps.TestRamBlow(p, g, out raw);
            }
            internal bool Staggered(HitData h, float raw)
            {
                // Counts as staggered only when the multiplier exceeds stagger0 by more than 0.01,
                // which absorbs float noise.
                return h.m_staggerMultiplier > stagger0 + 0.01f;
            }
        }

        /// <summary>
        /// Checks a recipe's resources against StarterStaves.KindlingAmounts and blast radii
        /// against a sixth of vanillaR.
        /// </summary>
        private sealed class KindlingProbe
        {
            public int bad;

            public Recipe rec;
            public float vanillaR;
            /// <summary>
            /// Failures add one to bad; each call logs a line tagged t1223 with "  ! FAIL" appended
            /// on failure.
            /// </summary>
            internal void Check(string what, bool ok, string detail)
            {
                if (!ok)
                {
                    int a2 = bad;
                    bad = a2 + 1;
                }
                Line("  t1223 " + what + ": " + detail + ((ok) ? "" : "  ! FAIL"));
            }
            /// <summary>
            /// Resource i passes only when its item's game object is named id and its amount equals
            /// KindlingAmounts[i]; i must be in range for both arrays.
            /// </summary>
            internal bool ResourceMatches(string id, int i)
            {
                if (((UnityEngine.Object)rec.m_resources[i].m_resItem.gameObject).name == id)
                {
                    return rec.m_resources[i].m_amount == StarterStaves.KindlingAmounts[i];
                }
                return false;
            }
            internal bool WithinSixth((Vector3, float) b)
            {
                // With vanillaR 6 the limit is 1.01, since 0.01 is allowed above 6/6.
                return b.Item2 <= vanillaR / 6f + 0.01f;
            }
        }

        private sealed class BlastDescriber
        {
            public Vector3 center;
            internal string Describe((Vector3, float) b)
            {
                // Formats a (position, radius) pair: radius with at most two decimals, then the
                // position's distance from center with one decimal.
                return "r " + b.Item2.ToString("0.##") + " at " + Vector3.Distance(b.Item1, center).ToString("0.0") + " m from target";
            }
        }

        /// <summary>
        /// Throws bomb from the player's eye with the flight prefab and judges recorded hits on g
        /// against boom.T.
        /// </summary>
        private sealed class BombProbe
        {
            public int bad;

            public Player p;
            public ItemDrop.ItemData bomb;
            public GameObject flight;
            public Character g;
            public T27Boom boom;
            /// <summary>
            /// Failures add one to bad; each call logs a line tagged t1227 with "  ! FAIL" appended
            /// on failure.
            /// </summary>
            internal void Check(string what, bool ok, string detail)
            {
                if (!ok)
                {
                    int a2 = bad;
                    bad = a2 + 1;
                }
                Line("  t1227 " + what + ": " + detail + ((ok) ? "" : "  ! FAIL"));
            }
            internal Vector3 Eye()
            {
                // Without an eye transform the throw starts 1.6 m above the player's root
                // position.
                if (!(p.m_eye != null))
                {
                    return p.transform.position + Vector3.up * 1.6f;
                }
                return p.m_eye.position;
            }
            internal Projectile Throw(Vector3 point, float speed)
            {
                // The projectile starts 0.8 m along the aim line from the eye and flies toward
                // point at the given speed; no ammo item is passed.
                Vector3 eye = Eye();
                Vector3 d = point - eye;
                return Shoot(p, bomb, null, flight, eye + d.normalized * 0.8f, d.normalized * speed);
            }
            internal bool HitAfterFuse((Character, float, float) x)
            {
                // True only for entries whose character is g while boom is set, with the second
                // value at least boom.T minus a 0.05 tolerance.
                if (((UnityEngine.Object)x.Item1 == (UnityEngine.Object)g && boom != null))
                {
                    return x.Item2 >= boom.T - 0.05f;
                }
                return false;
            }
            internal bool HitAfterFuseAgain((Character, float, float) x)
            {
                // Same test as HitAfterFuse.
                if (((UnityEngine.Object)x.Item1 == (UnityEngine.Object)g && boom != null))
                {
                    return x.Item2 >= boom.T - 0.05f;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads skills through the getSkill MethodInfo by reflection, invoked on skills with the
        /// skill type as its only argument.
        /// </summary>
        private sealed class SkillProbe
        {
            public MethodInfo getSkill;

            public Skills skills;
            internal Skills.Skill GetSkill(Skills.SkillType t)
            {
                return (Skills.Skill)getSkill.Invoke(skills, new object[1] { t });
            }
            internal (float, float) Snapshot(Skills.SkillType t)
            {
                // GetSkill is invoked twice, once for the level and once for the accumulator.
                return (GetSkill(t).m_level, GetSkill(t).m_accumulator);
            }
        }

        /// <summary>
        /// Holds a radius and up to three Progress objects; pr is read without a null check, re and
        /// npr are allowed to be null.
        /// </summary>
        private sealed class TreeProbe
        {
            public int bad;

            public float radius;

            public Progress pr;

            public Progress re;

            public Progress npr;
            /// <summary>
            /// Failures add one to bad; each call logs the text with "  ! FAIL" appended on
            /// failure.
            /// </summary>
            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    int a2 = bad;
                    bad = a2 + 1;
                }
                Line("  " + s + ((ok) ? "" : "  ! FAIL"));
            }
            internal bool IsOpenNonMastery(Node n)
            {
                // A node counts only when it is not allocated in pr and is not a mastery node.
                if (!pr.Allocated.Contains(n.Id))
                {
                    return n.Size != NodeSize.Mastery;
                }
                return false;
            }
            internal bool AllocatedInRe(string id)
            {
                // A missing re is treated as nothing allocated.
                if (re != null)
                {
                    return re.Allocated.Contains(id);
                }
                return false;
            }
            internal bool AllocatedInNpr(string id)
            {
                // A missing npr is treated as nothing allocated.
                if (npr != null)
                {
                    return npr.Allocated.Contains(id);
                }
                return false;
            }
        }

        private sealed class NearbyProbe
        {
            public Node k;
            public TreeProbe outer;
            /// <summary>
            /// Finds empty nodes other than k within outer.radius of it; squared lengths are
            /// compared, so radius 3 allows a squared distance up to 9.
            /// </summary>
            internal bool IsNearbyEmpty(Node n)
            {
                if (n.Empty && (object)n != (object)k)
                {
                    return (n.Pos - k.Pos).sqrMagnitude <= outer.radius * outer.radius;
                }
                return false;
            }
        }

        private sealed class GateProbe
        {
            public string gate;
            public TreeProbe outer;
            /// <summary>
            /// A node qualifies when pr can allocate it and either no gate is set, the node is the
            /// gate, or it links to the gate.
            /// </summary>
            internal bool CanTake(Node n)
            {
                if (outer.pr.CanAllocate(n.Id))
                {
                    if (gate != null && !(n.Id == gate))
                    {
                        return n.Links.Contains(gate);
                    }
                    return true;
                }
                return false;
            }
            internal bool CanTakeAgain(Node n)
            {
                // Same test as CanTake.
                if (outer.pr.CanAllocate(n.Id))
                {
                    if (gate != null && !(n.Id == gate))
                    {
                        return n.Links.Contains(gate);
                    }
                    return true;
                }
                return false;
            }
        }

        private sealed class ShieldProbe
        {
            public Player p;

            public Character mob;
            /// <summary>
            /// Runs one shield contact against mob and writes results into into, which needs at
            /// least four slots: stamina spent, player stagger, stagger added to mob, and
            /// ShieldOps.LastRamCost.
            /// </summary>
            internal IEnumerator Ram(float[] into)
            {
                // Blocking state, block timer, full stamina and zero stagger are set first so each
                // run starts from the same baseline.
                p.m_blocking = true;
                Traverse.Create(p).Field("m_blockTimer").SetValue(1f);
                p.AddStamina(999f);
                p.m_staggerDamage = 0f;
                float st0 = p.GetStamina();
                float sg0 = mob.m_staggerDamage;
                ShieldOps.TestContact(p, mob);
                // The mob's stagger gain is read right after the contact, while stamina spent and
                // player stagger are read one frame later.
                into[2] = mob.m_staggerDamage - sg0;
                yield return null;
                into[0] = st0 - p.GetStamina();
                into[1] = p.m_staggerDamage;
                into[3] = ShieldOps.LastRamCost;
                p.m_blocking = false;
                yield return W(0.25f);
            }
            /// <summary>
            /// Returns the stamina drop from one blocked hit, measured within the same call.
            /// </summary>
            internal float BlockCost()
            {
                p.m_blocking = true;
                Traverse.Create(p).Field("m_blockTimer").SetValue(1f);
                p.AddStamina(999f);
                p.m_staggerDamage = 0f;
                // A blockable, non-dodgeable enemy hit at the player's centre, directed against
                // the player's facing, with SweepRadius as blunt damage.
                HitData baseHit = new HitData
                {
                    m_point = p.GetCenterPoint(),
                    m_dir = -p.transform.forward,
                    m_hitType = HitData.HitType.EnemyHit,
                    m_blockable = true,
                    m_dodgeable = false
                };
                baseHit.m_damage.m_blunt = SweepRadius;
                baseHit.SetAttacker(mob);
                float sp0 = p.GetStamina();
                p.Damage(baseHit);
                return sp0 - p.GetStamina();
            }
        }

        /// <summary>
        /// Delivers one hit of each kind to boar and logs, per kind, the counters from T17R
        /// together with the phantom strike count.
        /// </summary>
        private sealed class PhantomProbe
        {
            public List<string> lines;

            public Player p;

            public Character boar;

            public Vector3 fwd;

            public CreatedTarget spore;

            public ItemDrop.ItemData bow;

            public ItemDrop.ItemData arrows;

            public ItemDrop.ItemData spear;

            public ItemDrop.ItemData staff;

            public ItemDrop.ItemData sc;
            internal void Report(string kind, int made, string expected)
            {
                // c must hold at least five counters, reported in order as hits, IsAttackHit,
                // offered to Phantoms.OnHit, attack hits and melee attack hits.
                int[] c = T17R(kind);
                lines.Add("  t1099 " + kind + ": hits " + c[0] + ", IsAttackHit " + c[1] + "/" + c[0] + ", offered to Phantoms.OnHit " + c[2] + " (attack hits " + c[3] + ", melee attack hits " + c[4] + "), phantom strikes +" + made + " (expected " + expected + ")");
            }
            internal Attack LastAttack()
            {
                Humanoid h = p;
                // Prefers the previous attack and falls back to the current one.
                return h.m_previousAttack ?? h.m_currentAttack;
            }
            internal Vector3 HitPoint()
            {
                // The hit point is 0.3 m from boar's centre back against fwd.
                return boar.GetCenterPoint() - fwd * 0.3f;
            }
            internal void Strike()
            {
                Attack a = LastAttack();
                // Strike, Aftershock and Blast do nothing unless an attack with a weapon is found,
                // since the hit is built from that attack.
                if (a != null && a.m_weapon != null)
                {
                    HitBuilder.Deliver(boar, HitBuilder.Make(a, boar, HitPoint(), fwd, 1f, HitTag.Strike), HitTag.Strike);
                }
            }
            internal void Bleed()
            {
                DamageNet.BleedTick(boar, 10f, p);
            }
            internal void Burn()
            {
                HitData hdA = new HitData();
                hdA.m_hitType = HitData.HitType.Burning;
                hdA.m_point = HitPoint();
                hdA.m_damage.m_fire = 5f;
                hdA.SetAttacker(p);
                boar.Damage(hdA);
            }
            internal void ThornsHit()
            {
                HitData hd2 = new HitData();
                // Uses the current Progress's stats, or null when there is no current Progress.
                Combat.Thorns.Fill(hd2, 10f, Progress.Current?.Stats);
                hd2.m_point = HitPoint();
                hd2.m_dir = fwd;
                hd2.SetAttacker(p);
                boar.Damage(hd2);
            }
            internal void Aftershock()
            {
                Attack a = LastAttack();
                if (a != null && a.m_weapon != null)
                {
                    HitBuilder.Deliver(boar, HitBuilder.Make(a, boar, HitPoint(), fwd, 1f, HitTag.Aftershock), HitTag.Aftershock);
                }
            }
            internal void Blast()
            {
                Attack a = LastAttack();
                if (a != null && a.m_weapon != null)
                {
                    // Blast tags the hit with both Area and Blast, at build time and on delivery.
                    HitBuilder.Deliver(boar, HitBuilder.Make(a, boar, HitPoint(), fwd, 1f, HitTag.Area | HitTag.Blast), HitTag.Area | HitTag.Blast);
                }
            }
            internal void HitSpore()
            {
                // Skipped when there is no spore target or it has no body.
                if (spore != null && spore.Body != null)
                {
                    RaHitAt(p, spore.Body, 50f, Skills.SkillType.None, 100);
                }
            }
            internal Vector3 Muzzle()
            {
                // Projectiles start 1.5 m up and 0.8 m ahead along fwd from the player's root.
                return p.transform.position + Vector3.up * 1.5f + fwd * 0.8f;
            }
            internal Vector3 Velocity(float speed)
            {
                // Aims from the muzzle at boar's centre, so the direction follows boar rather than
                // fwd.
                return (boar.GetCenterPoint() - Muzzle()).normalized * speed;
            }
            internal void ShootArrow()
            {
                Shoot(p, bow, arrows, (arrows?.m_shared.m_attack.m_attackProjectile), Muzzle(), Velocity(SweepRadius));
            }
            internal void ThrowSpear()
            {
                Player arg = p;
                ItemDrop.ItemData itemData = spear;
                GameObject secondaryAttackProjectile;
                // Uses the spear's secondary attack projectile and falls back to its primary one
                // when the secondary has none.
                if (!((secondaryAttackProjectile = spear?.m_shared.m_secondaryAttack.m_attackProjectile) != null))
                {
                    secondaryAttackProjectile = spear?.m_shared.m_attack.m_attackProjectile;
                }
                Shoot(arg, itemData, null, secondaryAttackProjectile, Muzzle(), Velocity(30f));
            }
            internal void CastStaff()
            {
                Shoot(p, staff, null, staff?.m_shared.m_attack.m_attackProjectile, Muzzle(), Velocity(25f));
            }
            internal void CastSmite()
            {
                // Casts only when sc is set, with boar as the sole target.
                if (sc != null)
                {
                    Smite.Cast(p, sc, new List<Character> { boar });
                }
            }
        }

        private sealed class EffectProbe
        {
            public Player p;

            public int reads;

            public int dead;

            public HashSet<string> seenP;

            public Character wolf;

            public HashSet<string> seenW;
            /// <summary>
            /// Samples status effects on the player and, while alive, on wolf once per frame for
            /// frames frames; 0 samples nothing.
            /// </summary>
            internal IEnumerator Watch(int frames)
            {
                int f = 0;
                while (f < frames)
                {
                    // Each list is copied before reading; every entry adds one to reads and each
                    // null entry adds one to dead instead of a name.
                    foreach (StatusEffect se in p.GetSEMan().GetStatusEffects().ToList())
                    {
                        reads++;
                        if (se == null)
                        {
                            dead++;
                            continue;
                        }
                        // Player entries are recorded as name/m_name when the two differ, e.g.
                        // "A/B", otherwise just the object name.
                        seenP.Add(se.name + ((se.m_name != se.name) ? ("/" + se.m_name) : ""));
                    }
                    if (wolf != null && !wolf.IsDead())
                    {
                        foreach (StatusEffect se2 in wolf.GetSEMan().GetStatusEffects().ToList())
                        {
                            reads++;
                            if (se2 == null)
                            {
                                dead++;
                                continue;
                            }
                            seenW.Add(se2.name);
                        }
                    }
                    yield return null;
                    int num = f + 1;
                    f = num;
                }
            }
        }

        /// <summary>
        /// Looks up a character's drop table and a trophy lookup invoked through reflection.
        /// </summary>
        private sealed class TrophyProbe
        {
            public CharacterDrop cd;
            public MethodInfo isTrophy;

            public Func<GameObject, bool> missingFilter;
            internal bool NotInDrops(GameObject k)
            {
                // True when no drop entry's prefab is k; null entries are skipped.
                return !cd.m_drops.Any((CharacterDrop.Drop d) => (UnityEngine.Object)((d != null) ? d.m_prefab : null) == (UnityEngine.Object)k);
            }
            internal string TrophyOf(string n)
            {
                try
                {
                    // Returns "-" without an isTrophy method, otherwise the invoke result's text;
                    // any exception, including the wrapper reflection uses for thrown errors,
                    // becomes its type name.
                    return (!(isTrophy != null)) ? "-" : isTrophy.Invoke(null, new object[2] { ZNetScene.instance, n }).ToString();
                }
                catch (Exception e)
                {
                    return e.GetType().Name;
                }
            }
        }

        private sealed class HitRateProbe
        {
            public Dictionary<GameObject, int> hits;
            internal string Describe(GameObject k)
            {
                // The count is divided by 2000 and passed to F, so 500 hits give 0.25; k must be a
                // key in hits.
                return k.name + " " + F((float)hits[k] / 2000f, "0.000");
            }
        }

        private sealed class PinProbe
        {
            public int bad;

            public Player p;
            /// <summary>
            /// Failures add one to bad; each call logs the text with " ! FAIL" appended on failure.
            /// </summary>
            internal void Check(bool ok, string text)
            {
                if (!ok)
                {
                    int a2 = bad;
                    bad = a2 + 1;
                }
                Line("  " + text + (ok ? "" : " ! FAIL"));
            }
            internal bool IsNear(Minimap.PinData pin)
            {
                // Horizontal distance only, so a pin counts as near within 12 m whatever its
                // height.
                return Utils.DistanceXZ(pin.m_pos, p.transform.position) < 12f;
            }
        }

        private sealed class DropProbe
        {
            public HashSet<ItemDrop> beforeDrops;

            public CraftProbe outer;
            public Recipe recipe;
            internal bool IsNewDrop(ItemDrop d)
            {
                // A drop counts when it was not in beforeDrops and its shared name equals the
                // recipe output's; drops without item data do not match.
                if (!beforeDrops.Contains(d))
                {
                    return d.m_itemData?.m_shared?.m_name == recipe.m_item.m_itemData.m_shared.m_name;
                }
                return false;
            }
        }

        private sealed class CookProbe
        {
            public HashSet<ItemDrop> before;

            public long maker;
            internal bool IsNewMeat(ItemDrop d)
            {
                // A new drop counts only if it was absent from before and its drop prefab is named
                // CookedMeat.
                if (!before.Contains(d))
                {
                    return d.m_itemData?.m_dropPrefab?.name == "CookedMeat";
                }
                return false;
            }
            internal bool IsStampedFood(ItemDrop.ItemData i)
            {
                // Needs pt.food within 0.001 of 0.66, pt.fooddur above 0.24, pt.foodfresh above 0
                // and the crafter id equal to maker.
                if (Mathf.Abs(Crafting.Stamped(i, "pt.food") - 0.66f) < 0.001f && Crafting.Stamped(i, "pt.fooddur") > 0.24f && Crafting.Stamped(i, "pt.foodfresh") > 0f)
                {
                    return i.m_crafterID == maker;
                }
                return false;
            }
        }

        private sealed class ProjectileProbe
        {
            public int bad;

            public Player p;
            /// <summary>
            /// Failures add one to bad; each call logs the text with " ! FAIL" appended on failure.
            /// </summary>
            internal void Check(bool ok, string text)
            {
                if (!ok)
                {
                    int a2 = bad;
                    bad = a2 + 1;
                }
                Line("  " + text + (ok ? "" : " ! FAIL"));
            }
        }

        private sealed class NewProjectiles
        {
            public HashSet<Projectile> before;

            public ProjectileProbe outer;
            internal bool IsNewOwn(Projectile x)
            {
                // True for projectiles absent from the before set whose owner is outer.p.
                if (!before.Contains(x))
                {
                    return x.m_owner == outer.p;
                }
                return false;
            }
        }
    }
}
