/*
 * Three self-test coroutines, each advanced by MoveNext from a state field that records where to
 * resume; each MoveNext call returns the object the runner should wait on through Current. bza
 * teleports to a Queen's citadel and forces the boss-star settings so a roll always gives one
 * star. It then rebuilds the citadel through DungeonReawaken.RebuildSteps, checks the Queen it
 * spawns and restores the saved settings before returning home. bzc runs QuickStack twice, once
 * against a chest the player built and once against a chest with no creator, logging GoblinTotem
 * counts in the bag, the live chest and the chest as saved in its ZDO. bzf holds the state for a
 * further coroutine over quiver kinds and prefab parts, and clears it on Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class bza : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Returns the last value handed to the runner: a wait, an Arrive enumerator, or null for
        /// the next frame.
        /// </summary>
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return acqq;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return acqq;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            // The walk runs once, so it cannot be rewound.
            throw new NotSupportedException();
        }

        bool IEnumerator.MoveNext()
        {
            // Any exception disposes the coroutine and is rethrown to the runner.
            try
            {
                // The search and rebuild loops yield from inside, so these flags tell the code
                // after the switch which loop a resumed state re-enters.
                bool searching = false;
                bool stepping = false;
                switch (acqp)
                {
                default:
                    return false;
                case 0:
                    {
                        // Running is marked as -1 before any work, so a call that throws midway
                        // does not repeat this step.
                        acqp = -1;
                        // acqr carries the shared data for the walk: the found location li, the
                        // rebuild bounds box, a cached generator predicate rel, and reo, whose
                        // list is read as the Queens inside the citadel.
                        acqr = new akj();
                        Clear(p);
                        Rows();
                        // God mode keeps the player alive while standing by the boss area.
                        p.SetGodMode(true);
                        // Without the difficulty system, or when another mod sets levels, the
                        // forced star roll below would not apply, so the test stops here.
                        if (!EnemyDifficulty.SystemOn || CreatureStars.ForeignLevels || BossStars.Chance == null)
                        {
                            Line("  SKIP: enemy difficulty off or another level mod");
                            return false;
                        }
                        acqr.li = NearestPlaceLike(p, (string n) => n == "Mistlands_DvergrBossEntrance1");
                        if (!acqr.li.HasValue)
                        {
                            ECheck(false, "a Queen's citadel in this world");
                            return false;
                        }
                        acqs = ((Component)p).transform.position;
                        // The target is 18 units east of the entrance, 3 units above the generated
                        // ground. For an entrance at (100, 40, 200) it is (118, ground+3, 200);
                        // with no WorldGenerator the entrance's own y of 40 is used.
                        Vector3 value = acqr.li.Value.m_position + new Vector3(18f, 0f, 0f);
                        value.y = ((WorldGenerator.instance?.GetHeight(value.x, value.z)) ?? acqr.li.Value.m_position.y) + 3f;
                        // Yielding Arrive's enumerator makes the runner wait until the player has
                        // arrived before the search starts.
                        acqq = Arrive(p, value);
                        acqp = 1;
                        return true;
                    }
                case 1:
                    acqp = -1;
                    acqt = null;
                    // acqy counts the generator polls here and is reused later to count rebuild
                    // attempts.
                    acqy = 0;
                    searching = true;
                    break;
                case 2:
                    acqp = -1;
                    acqy++;
                    searching = true;
                    break;
                case 3:
                    // State 3 resumes the rebuild enumerator that yielded one frame ago, without
                    // making a new one.
                    acqp = -3;
                    stepping = true;
                    break;
                case 4:
                    acqp = -3;
                    // After a "loading" failure the old rebuild enumerator is dropped and the
                    // attempt is counted, so the loop starts a fresh RebuildSteps.
                    acrb = null;
                    acqy++;
                    break;
                case 5:
                    {
                        acqp = -3;
                        List<Character> list = acqr.reo();
                        ECheck(list.Count == 1, $"one Queen in the rebuilt citadel: {list.Count}");
                        foreach (Character item in list)
                        {
                            // With the forced settings, a Queen that rolled as at an altar has
                            // exactly one star and the "pt.boss.rolled" flag set on her ZDO.
                            ECheck(BossStars.Of(item) == 1 && item.m_nview.GetZDO().GetBool("pt.boss.rolled"), $"the reawakened Queen rolled her stars as at an altar (chance 100%/0%): stars {BossStars.Of(item)}, rolled {item.m_nview.GetZDO().GetBool("pt.boss.rolled")} (expected 1, True)");
                            // Ownership is claimed first so this client can destroy her through
                            // ZNetScene.
                            item.m_nview.ClaimOwnership();
                            ZNetScene.instance.Destroy(((Component)item).gameObject);
                        }
                        acra = null;
                        // The settings are restored before leaving, even when a check above
                        // failed.
                        acrd();
                        acqq = Arrive(p, acqs + Vector3.up);
                        acqp = 6;
                        return true;
                    }
                case 6:
                    acqp = -1;
                    return false;
                }
                if (searching)
                {
                    // At most 60 polls with 0.5 s between them, about 30 s for the citadel's
                    // generator to load.
                    while (acqy < 60 && acqt == null)
                    {
                        // The predicate is cached in acqr.rel on first use and reused on every
                        // poll.
                        acqt = UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None).FirstOrDefault(acqr.rel ?? (acqr.rel = acqr.ren));
                        if (acqt == null)
                        {
                            acqq = W(0.5f);
                            acqp = 2;
                            return true;
                        }
                        acqy++;
                    }
                    ECheck(acqt != null, $"the citadel's generator loaded ({acqr.li.Value.m_position.x:0},{acqr.li.Value.m_position.z:0})");
                    if (acqt == null)
                    {
                        return false;
                    }
                    // Ownership is claimed so the rebuild's changes to the generator's object are
                    // made by this client.
                    if (!acqt.m_nview.IsOwner())
                    {
                        acqt.m_nview.ClaimOwnership();
                    }
                    // The box is the zone holding the generator, centred at the generator's height
                    // and sized by its m_zoneSize.
                    Vector3 zonePos = ZoneSystem.GetZonePos(ZoneSystem.GetZone(((Component)acqt).transform.position));
                    zonePos.y = ((Component)acqt).transform.position.y;
                    acqr.box = new Bounds(zonePos, acqt.m_zoneSize);
                    Line($"  queens in the citadel before: {acqr.reo().Count}");
                    // The four settings are saved before forcing. With stars enabled without a
                    // first kill, a first chance of 1 and a second chance of 0, a roll yields
                    // exactly one star.
                    acqu = BossStars.Enabled.Value;
                    acqv = BossStars.AfterFirstKill.Value;
                    acqw = BossStars.Chance.Value;
                    acqx = BossStars.SecondChance.Value;
                    // -3 marks the span in which the settings are overridden; acrd ends it.
                    acqp = -3;
                    BossStars.Enabled.Value = true;
                    BossStars.AfterFirstKill.Value = false;
                    BossStars.Chance.Value = 1f;
                    BossStars.SecondChance.Value = 0f;
                    acqz = false;
                    acra = null;
                    acqy = 0;
                }
                // At most 30 rebuild attempts, stopping early on completion or on an error other
                // than loading.
                while (stepping || (acqy < 30 && !acqz && acra == null))
                {
                    if (!stepping)
                    {
                        // Each attempt starts a new rebuild enumerator and clears the loading
                        // flag.
                        acrb = DungeonReawaken.RebuildSteps(acqt, acqr.box).GetEnumerator();
                        acrc = false;
                    }
                    stepping = false;
                    bool flag = false;
                    bool failed = false;
                    try
                    {
                        flag = acrb.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        // A message containing "loading" is treated as retryable after 1 s; any
                        // other message is kept in acra and ends the loop.
                        if (ex.Message.Contains("loading"))
                        {
                            acrc = true;
                        }
                        else
                        {
                            acra = ex.Message;
                        }
                        failed = true;
                    }
                    if (!failed)
                    {
                        if (!flag)
                        {
                            acqz = true;
                        }
                        else
                        {
                            // Null is yielded after each step, so the rebuild runs one step per
                            // frame.
                            acqq = null;
                            acqp = 3;
                            return true;
                        }
                    }
                    if (acrc)
                    {
                        acqq = W(1f);
                        acqp = 4;
                        return true;
                    }
                    // Reached when the rebuild finished or failed with a non-loading error; either
                    // one ends the loop.
                    acrb = null;
                    acqy++;
                }
                // This passes only if the enumerator ran to its end with no error recorded.
                ECheck(acqz && acra == null, "the citadel rebuilt by the rune's own steps" + ((acra != null) ? (": " + acra) : ""));
                // The 1 s wait gives the rebuilt citadel time to spawn its Queen before she is
                // counted.
                acqq = W(1f);
                acqp = 5;
                return true;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        /// <summary>
        /// Puts back the four boss-star settings saved when the citadel was found and leaves the -3
        /// span.
        /// </summary>
        private void acrd()
        {
            acqp = -1;
            BossStars.Enabled.Value = acqu;
            BossStars.AfterFirstKill.Value = acqv;
            BossStars.Chance.Value = acqw;
            BossStars.SecondChance.Value = acqx;
        }
    }

    /// <summary>
    /// Runs QuickStack in two rounds, first with a chest the player built and then with one that
    /// has no creator, and logs where the GoblinTotems end up.
    /// </summary>
    private sealed class bzc : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Values: 0 start, 1 after clearing old chests, 2 after a chest spawns, 3 after the first
        /// stack, 4 after the second; -1 running, -2 disposed.
        /// </summary>
        private int state;
        private object current;

        public Player p;

        private hg bag;

        private hj totem;

        private MethodInfo quickStackRun;

        private GameObject chestPrefab;

        /// <summary>
        /// One entry per round; true means the round's chest gets the player as its creator.
        /// </summary>
        private bool[] owners;

        private int round;

        private bool own;

        private GameObject chest;

        private Container container;

        /// <summary>
        /// Totems in bag plus chest just before the first quick stack; 2 when both single totems
        /// are in place.
        /// </summary>
        private int totalBefore;

        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        public bzc(int initialState)
        {
            state = initialState;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            // References are dropped and state -2 makes any later MoveNext return false.
            bag = default(hg);
            totem = default(hj);
            quickStackRun = null;
            chestPrefab = null;
            owners = null;
            chest = null;
            container = null;
            state = -2;
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        bool IEnumerator.MoveNext()
        {
            switch (state)
            {
            default:
                return false;
            case 0:
                state = -1;
                bag.p = p;
                // QuickStack.Run is looked up by reflection and called as a static method with the
                // player as its only argument.
                quickStackRun = AccessTools.Method(typeof(QuickStack), "Run");
                chestPrefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                // Wooden chests within 15 units are removed first, so chests left near the player
                // cannot take the totems.
                foreach (Container item in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                {
                    if (item != null && Utils.GetPrefabName(((Component)item).gameObject) == "piece_chest_wood" && Vector3.Distance(((Component)item).transform.position, ((Component)bag.p).transform.position) < 15f)
                    {
                        ZNetScene.instance.Destroy(((Component)item).gameObject);
                    }
                }
                current = new WaitForSeconds(0.5f);
                state = 1;
                return true;
            case 1:
                {
                    state = -1;
                    // Round 0 uses the player's own chest and round 1 a world chest.
                    owners = new bool[2] { true, false };
                    round = 0;
                    break;
                }
            case 2:
                {
                    state = -1;
                    container = chest.GetComponent<Container>();
                    // One totem goes into the chest and is saved to the chest's ZDO; another goes
                    // into the bag at column 0, row 2.
                    totem.one = ObjectDB.instance.GetItemPrefab("GoblinTotem").GetComponent<ItemDrop>().m_itemData.Clone();
                    totem.one.m_stack = 1;
                    totem.one.m_dropPrefab = ObjectDB.instance.GetItemPrefab("GoblinTotem");
                    container.GetInventory().AddItem(totem.one);
                    container.Save();
                    ((Humanoid)bag.p).GetInventory().AddItem(gat(1, ref totem), 1, 0, 2);
                    totalBefore = gar("GoblinTotem", ref bag) + gas(container, "GoblinTotem");
                    quickStackRun.Invoke(null, new object[1] { bag.p });
                    current = new WaitForSeconds(1.5f);
                    state = 3;
                    return true;
                }
            case 3:
                {
                    state = -1;
                    // Logs counts after the 1+1 stack, then every container within 15 units with
                    // each item's stack, world level, quality, custom data count and grid
                    // position.
                    Line("  " + (own ? "own" : "world") + " chest, 1+1: bag " + gar("GoblinTotem", ref bag) + ", chest " + gas(container, "GoblinTotem") + " (total before " + totalBefore + ")");
                    Container[] array = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
                    foreach (Container other in array)
                    {
                        if (other != null && Vector3.Distance(((Component)other).transform.position, ((Component)bag.p).transform.position) < 15f)
                        {
                            Line("    container " + Utils.GetPrefabName(((Component)other).gameObject) + ((other == container) ? " (test)" : "") + ": " + string.Join(AgComma, other.GetInventory().GetAllItems().Select((ItemDrop.ItemData i) => i.m_shared.m_name + " x" + i.m_stack + " wl" + i.m_worldLevel + " q" + i.m_quality + " data" + (i.m_customData?.Count ?? 0) + " @" + i.m_gridPos)
                                .ToArray()));
                        }
                    }
                    // Shows whether the chest still holds the same ItemData object that was added,
                    // and its stack now.
                    Line("    chest item same object as added: " + container.GetInventory().GetAllItems().Contains(totem.one) + ", one.stack " + totem.one.m_stack);
                    ((Humanoid)bag.p).GetInventory().AddItem(gat(3, ref totem), 3, 1, 2);
                    quickStackRun.Invoke(null, new object[1] { bag.p });
                    current = new WaitForSeconds(1.5f);
                    state = 4;
                    return true;
                }
            case 4:
                {
                    state = -1;
                    // Own chest: 1 in the chest plus 1 and then 3 from the bag gives bag 0, chest
                    // 5. World chest: the bag keeps 1+3 = 4 and the chest keeps its 1.
                    Line("  " + (own ? "own" : "world") + " chest, +3: bag " + gar("GoblinTotem", ref bag) + ", chest " + gas(container, "GoblinTotem") + (own ? " (expected 0 / 5)" : " (expected 4 / 1: chests of the world are left alone)") + "; max stack " + totem.one.m_shared.m_maxStackSize);
                    // The chest's saved item bytes are loaded into a scratch 8×4 inventory and
                    // totem stacks of the same name are summed, so the saved count can be compared
                    // with the live one.
                    byte[] byteArray = container.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
                    int num = 0;
                    if (byteArray != null)
                    {
                        Inventory inventory = new Inventory("t", null, 8, 4);
                        inventory.Load(new ZPackage(byteArray));
                        foreach (ItemDrop.ItemData allItem in inventory.GetAllItems())
                        {
                            if (allItem.m_shared.m_name == totem.one.m_shared.m_name)
                            {
                                num += allItem.m_stack;
                            }
                        }
                    }
                    Line("  " + (own ? "own" : "world") + " chest as saved in the world: " + num);
                    // The chest is destroyed and per-round fields are reset before the next round.
                    ZNetScene.instance.Destroy(chest);
                    totem = default(hj);
                    chest = null;
                    container = null;
                    round++;
                    break;
                }
            }
            if (round < owners.Length)
            {
                bool flag = owners[round];
                own = flag;
                List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>(((Humanoid)bag.p).GetInventory().GetAllItems());
                foreach (ItemDrop.ItemData item2 in list)
                {
                    // Bag items below the first row are removed, so each round counts only the
                    // totems it adds.
                    if (item2.m_gridPos.y > 0)
                    {
                        ((Humanoid)bag.p).GetInventory().RemoveItem(item2);
                    }
                }
                // The chest is spawned 2.5 units in front of the player.
                chest = UnityEngine.Object.Instantiate(chestPrefab, ((Component)bag.p).transform.position + ((Component)bag.p).transform.forward * 2.5f, Quaternion.identity);
                Piece component = chest.GetComponent<Piece>();
                // A creator is set only in the own round; the world chest has none.
                if (flag && component != null)
                {
                    component.SetCreator(bag.p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                }
                // The 0.5 s wait comes before state 2 reads the chest's Container.
                current = new WaitForSeconds(0.5f);
                state = 2;
                return true;
            }
            // Both rounds are done, so the walk ends.
            owners = null;
            return false;
        }
    }

    private sealed partial class bzf : IEnumerator<object>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Resume state of this coroutine; set to -2 on Dispose.
        /// </summary>
        private int acsd;
        private object acse;

        public Player p;

        private kc acsf;

        private GameCamera acsg;

        private Quivers.Kind[] acsh;

        private int acsi;

        private Quivers.Kind acsj;

        private Vector3 acsk;

        private int[] acsl;

        private int acsm;

        private string acsn;

        private PlayerController acso;

        /// <summary>
        /// Pairs of a prefab name with the part names listed for it.
        /// </summary>
        private (string prefab, string[] parts)[] acsp;

        private int acsq;

        private string acsr;

        private Vector3 acss;

        private float acst;

        /// <summary>
        /// The constructor sets the state the first MoveNext starts from.
        /// </summary>
        [DebuggerHidden]
        public bzf(int A_1)
        {
            acsd = A_1;
        }

        /// <summary>
        /// Drops the held references and sets the state to -2.
        /// </summary>
        [DebuggerHidden]
        void IDisposable.Dispose()
        {
            acsf = null;
            acsg = null;
            acsh = null;
            acsj = null;
            acsl = null;
            acsn = null;
            acso = null;
            acsp = null;
            acsr = null;
            acsd = -2;
        }
    }
}
