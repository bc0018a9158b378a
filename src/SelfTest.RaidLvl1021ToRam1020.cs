/*
 * Runs in-game self-tests as step-by-step enumerators and undoes what they changed. Each
 * enumerator keeps an int state: MoveNext does one step, stores the next yield value in the
 * current field, sets the state for the following step and returns true, then returns false once
 * the run is over. Dispose reads the state to decide which changes still need undoing. bzs starts
 * a raid next to the player and checks creature levels with the raid-level setting on, then off,
 * and then under two difficulty presets. bzu prints ram outcomes for a table of creatures under
 * two shields, then runs live ram contacts and checks each outcome. The bzk and bzt members shown
 * here put the player, the settings and any spawned objects back after their runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bzk : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Drops the state to -1, then disposes acxi; the null check covers a cleanup that is
            /// reached before acxi was assigned.
            /// </summary>
            private void acyq()
            {
                acwy = -1;
                if (acxi != null)
                {
                    acxi.Dispose();
                }
            }

            /// <summary>
            /// Undoes a test run. It resets rows, restores the shield and summons settings from
            /// acxf and acxg, dismisses the player's minions, takes a socketed gem out, deallocates
            /// the nodes, removes jewel items, refills health, resets WintersDebt and removes the
            /// creatures in made.
            /// </summary>
            private void acyr()
            {
                acwy = -1;
                SelfTest.Rows();
                Plugin.ShieldEnabled.Value = acxf;
                // The summons setting may not exist, so it is restored only when it is there.
                if ((StarterStaves.VanillaSummonsSetting != null))
                {
                    StarterStaves.VanillaSummonsSetting.Value = acxg;
                }

                // Minions that have no MinionLife component are skipped by the null-conditional
                // call, not dismissed.
                foreach (Character minion in SelfTest.Mine(acxa.p))
                {
                    minion.GetComponent<MinionLife>()?.Dismiss();
                }

                // TakeOut is called only when GemIn finds a gem in that socket.
                if ((Jewels.GemIn(acxa.p, acxa.socket) != null))
                {
                    Jewels.TakeOut(acxa.p, acxa.socket);
                }

                foreach (string node in acxd)
                {
                    acxa.pr.Allocated.Remove(node);
                }

                // The notable is removed on its own, apart from acxd. AfterChange runs once, after
                // every removal, so it sees the final allocation.
                acxa.pr.Allocated.Remove(acxa.notable.Id);
                acxa.pr.AfterChange();
                // ToArray copies the matching items before any removal, so RemoveItem does not
                // change the inventory list while the query is still walking it. Null items and
                // items without a drop prefab are skipped.
                foreach (ItemDrop.ItemData jewel in (from i in ((Humanoid)acxa.p).GetInventory().GetAllItems()
                    where (i?.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_Jewel_"))
                    select i).ToArray())
                {
                    ((Humanoid)acxa.p).GetInventory().RemoveItem(jewel);
                }

                ((Character)acxa.p).SetHealth(((Character)acxa.p).GetMaxHealth());
                WintersDebt.Reset();
                SelfTest.Gone(acxa.made);
            }

            /// <summary>
            /// Sets the state to -4, lifts sgFreeze, hides any open tooltip and calls UnpatchSelf
            /// on acyo.
            /// </summary>
            private void acys()
            {
                acwy = -4;
                SelfTest.sgFreeze = false;
                UITooltip.HideTooltip();
                acyo.UnpatchSelf();
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return acwz;
                }
            }

            /// <summary>
            /// Rewinding is not supported; a new run needs a new instance.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return acwz;
                }
            }
        }

        /// <summary>
        /// Raid-level test. Case 0 is the entry. Steps 1 to 7 run while a raid is active and are
        /// undone by Cleanup. Steps 8 to 11 switch difficulty presets and are undone by restoring
        /// the user's preset. Results are passed to ctx.pqi, and the final line reports ctx.bad.
        /// </summary>
        private sealed class bzs : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 is the start and 1 to 11 are resume points. -1 means running with nothing to undo,
            /// -2 means disposed, -3 means a raid is active and Cleanup is owed, and -4 means a
            /// preset has been changed and must be put back.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            private kh ctx;
            private RandEventSystem raidEvents;
            /// <summary>
            /// The user's raid-level setting as it was at the start. Cleanup, Dispose in the preset
            /// states and step 11 all write it back.
            /// </summary>
            private bool wasEnabled;
            private RandomEvent raid;
            private int raidLevel;
            /// <summary>
            /// Prefab name of the raid's highest-level spawn that has a MonsterAI, or "Draugr" when
            /// there is none.
            /// </summary>
            private string species;
            private Character native;
            private Character boar;
            private Character neck;
            private Character offSpawn;
            /// <summary>
            /// The user's chosen preset, captured in step 8 before it is overwritten.
            /// </summary>
            private int preset;
            private bool mercilessOn;
            private bool normalOn;

            [DebuggerHidden]
            public bzs(int initialState)
            {
                state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // States -3 and 1 to 7 fall within the raid phase, so Cleanup destroys what was
                // made, ends the event and restores the setting. The finally block makes Cleanup
                // run inside the empty try. States 0 and 8 owe nothing: at 0 nothing has changed
                // yet, and at 8 step 7 has already run Cleanup.
                switch (state)
                {
                case -3:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    try
                    {
                    }
                    finally
                    {
                        Cleanup();
                    }
                    break;
                case -4:
                case 9:
                case 10:
                case 11:
                    // While the preset steps run, the user's preset and setting are put back.
                    DifficultyPreset.Chosen.Value = preset;
                    DifficultyPreset.Lay();
                    RaidLevels.Enabled.Value = wasEnabled;
                    break;
                }
                // Clearing the references releases the event and the creatures. State -2 sends any
                // later MoveNext to the default branch, which returns false.
                ctx = null;
                raidEvents = null;
                raid = null;
                species = null;
                native = null;
                boar = null;
                neck = null;
                offSpawn = null;
                state = -2;
            }

            /// <summary>
            /// finished is set on every normal path. If a step throws, it stays false, and the
            /// finally block disposes the run so the raid or the preset is undone.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool result = false;
                bool finished = false;
                try
                {
                    bool report = false;
                    switch (state)
                    {
                    default:
                        result = false;
                        finished = true;
                        break;
                    case 0:
                        // The state stays -1 through setup, because nothing has been changed yet
                        // that would need undoing.
                        state = -1;
                        ctx = new SelfTest.kh();
                        ctx.p = p;
                        SelfTest.ErrStart();
                        ctx.bad = 0;
                        raidEvents = RandEventSystem.instance;
                        // Without the event system or the setting nothing can be tested, so one
                        // problem is reported and the run ends.
                        if ((Object)raidEvents == (Object)null || RaidLevels.Enabled == null)
                        {
                            SelfTest.Line("  ! no RandEventSystem or setting");
                            SelfTest.Line("  raidlvl1021: 1 problem(s)");
                            result = false;
                            finished = true;
                            break;
                        }

                        wasEnabled = RaidLevels.Enabled.Value;
                        ctx.at = ((Component)ctx.p).transform.position;
                        ctx.here = BiomeLevels.Of(Heightmap.FindBiome(ctx.at));
                        // Of the events that ctx.pqj accepts, the one with the lowest LevelOf is
                        // taken. For example, with accepted events at levels 25 and 30, the
                        // level-25 raid is used. When none is accepted, the run stops with one
                        // problem.
                        raid = raidEvents.m_events.Where(ctx.pqj).OrderBy((RandomEvent e) => RaidLevels.LevelOf(e)).FirstOrDefault();
                        if (raid == null)
                        {
                            SelfTest.Line($"  ! no raid above level {ctx.here} here");
                            SelfTest.Line("  raidlvl1021: 1 problem(s)");
                            result = false;
                            finished = true;
                            break;
                        }

                        raidLevel = RaidLevels.LevelOf(raid);
                        // Logs each spawn prefab of the raid with its SpeciesLevel; spawn entries
                        // with a null prefab are left out.
                        SelfTest.Line($"  spot level {ctx.here} ({Heightmap.FindBiome(ctx.at)}), raid '{raid.m_name}' level {raidLevel}: " + string.Join(AgComma, ((IEnumerable<SpawnSystem.SpawnData>)raid.m_spawn).Where((SpawnSystem.SpawnData s) => s?.m_prefab != null).Select((SpawnSystem.SpawnData s) => s.m_prefab.name + " " + RaidLevels.SpeciesLevel(s.m_prefab.name))));
                        ctx.made = new List<Character>();
                        // The state becomes -3 before the event is started, so a throw or a
                        // dispose from here on runs Cleanup, which resets the event.
                        state = -3;
                        raidEvents.SetRandomEventByName(raid.m_name, ctx.at);
                        current = SelfTest.W(2.5f);
                        state = 1;
                        result = true;
                        finished = true;
                        break;
                    case 1:
                    {
                        state = -3;
                        // The active event is only logged, not checked.
                        RandomEvent active = raidEvents.GetActiveEvent();
                        SelfTest.Line("  active event: " + (active != null ? active.m_name : AgNone));
                        // Spawns without a prefab or a MonsterAI are ignored, and the highest
                        // SpeciesLevel wins. For example, if the spawns are Skeleton at 10 and
                        // Draugr at 15, species becomes "Draugr". With no candidate at all, the
                        // fallback is also "Draugr".
                        species = ((IEnumerable<SpawnSystem.SpawnData>)raid.m_spawn).Where((SpawnSystem.SpawnData s) => s?.m_prefab != null && (Object)s.m_prefab.GetComponent<MonsterAI>() != (Object)null).OrderByDescending((SpawnSystem.SpawnData s) => RaidLevels.SpeciesLevel(s.m_prefab.name)).Select((SpawnSystem.SpawnData s) => s.m_prefab.name).FirstOrDefault() ?? "Draugr";
                        // The setting is forced on only once the event has been started. Cleanup
                        // later writes wasEnabled back.
                        RaidLevels.Enabled.Value = true;
                        current = SelfTest.W(1.5f);
                        state = 2;
                        result = true;
                        finished = true;
                        break;
                    }
                    case 2:
                        state = -3;
                        native = ctx.pqk(species, -3f);
                        boar = ctx.pqk("Boar", 3f);
                        current = SelfTest.W(0.5f);
                        state = 3;
                        result = true;
                        finished = true;
                        break;
                    case 3:
                    {
                        state = -3;
                        // Three checks follow. The raid's own species must carry raidLevel with a
                        // strength factor of exactly 1. A Boar must also carry raidLevel, but with
                        // a factor above 1.5. The zone level and the area level must both equal
                        // raidLevel. For example, with raidLevel 20, a Boar at level 20 with
                        // factor 1.2 fails.
                        int zoneLevel = RaidLevels.ZoneLevel;
                        int areaLevel = CreatureLevels.AreaLevel(ctx.at);
                        // A null creature is shown as 0 in the message, so building the message
                        // never dereferences it; the check itself already fails on the null.
                        ctx.pqi((Object)native != (Object)null && CreatureLevels.Of(native) == raidLevel && CreatureLevels.Factor(native, true) == 1f, string.Format("setting on: {0} level {1} (expected {2}), strength factor {3:0.##} (expected 1 - it is native there)", new object[4]
                        {
                            species,
                            ((Object)native != (Object)null) ? CreatureLevels.Of(native) : 0,
                            raidLevel,
                            ((Object)native != (Object)null) ? CreatureLevels.Factor(native, true) : 0f
                        }));
                        ctx.pqi((Object)boar != (Object)null && CreatureLevels.Of(boar) == raidLevel && CreatureLevels.Factor(boar, true) > 1.5f, string.Format("setting on: Boar in the raid level {0} (expected {1}), strength factor {2:0.##} (expected well above 1)", (object)(((Object)boar != (Object)null) ? CreatureLevels.Of(boar) : 0), (object)raidLevel, (object)(((Object)boar != (Object)null) ? CreatureLevels.Factor(boar, true) : 0f)));
                        ctx.pqi(zoneLevel == raidLevel && areaLevel == raidLevel, $"setting on: raid zone level {zoneLevel}, the place's level at the raid {areaLevel} (expected {raidLevel}, {raidLevel})");
                        // The Neck appears 10 units ahead of the player, facing back toward the
                        // player. Adding it to made lets the clearing below, or Cleanup, destroy
                        // it. Its MonsterAI is switched off before the next step reads its levels.
                        neck = SelfTest.RcSpawn("Neck", ctx.at + ((Component)ctx.p).transform.forward * 10f, -((Component)ctx.p).transform.forward);
                        if ((Object)neck != (Object)null)
                        {
                            ctx.made.Add(neck);
                            MonsterAI ai = ((Component)neck).GetComponent<MonsterAI>();
                            if ((Object)ai != (Object)null)
                            {
                                ((Behaviour)ai).enabled = false;
                            }
                        }

                        current = SelfTest.W(0.4f);
                        state = 4;
                        result = true;
                        finished = true;
                        break;
                    }
                    case 4:
                        state = -3;
                        // Unlike the creatures above, the Neck is expected to keep the spot's own
                        // level (ctx.here) for both its level and its combat level, with a factor
                        // of 1.
                        ctx.pqi((Object)neck != (Object)null && CreatureLevels.Of(neck) == ctx.here && CreatureLevels.Combat(neck) == ctx.here && CreatureLevels.Factor(neck, true) == 1f, string.Format("setting on: a wild Neck in the raid zone - level {0}, combat level {1}, factor {2:0.##} (expected {3}, {4}, 1)", new object[5]
                        {
                            (Object)neck != (Object)null ? CreatureLevels.Of(neck) : 0,
                            (Object)neck != (Object)null ? CreatureLevels.Combat(neck) : 0,
                            (Object)neck != (Object)null ? CreatureLevels.Factor(neck, true) : 0f,
                            ctx.here,
                            ctx.here
                        }));
                        // The creatures in made are destroyed, and the list is then cleared so
                        // that Cleanup does not destroy them a second time.
                        foreach (Character item in ctx.made)
                        {
                            if ((Object)item != (Object)null)
                            {
                                ZNetScene.instance.Destroy(((Component)item).gameObject);
                            }
                        }

                        ctx.made.Clear();
                        current = SelfTest.W(0.3f);
                        state = 5;
                        result = true;
                        finished = true;
                        break;
                    case 5:
                        state = -3;
                        // The setting is turned off while the raid is still running. Step 7 then
                        // expects a fresh spawn at ctx.here, a zone level of 0 and an area level
                        // of ctx.here.
                        RaidLevels.Enabled.Value = false;
                        current = SelfTest.W(1.5f);
                        state = 6;
                        result = true;
                        finished = true;
                        break;
                    case 6:
                        state = -3;
                        offSpawn = ctx.pqk(species, 0f);
                        current = SelfTest.W(0.5f);
                        state = 7;
                        result = true;
                        finished = true;
                        break;
                    case 7:
                        state = -3;
                        ctx.pqi((Object)offSpawn != (Object)null && CreatureLevels.Of(offSpawn) == ctx.here && RaidLevels.ZoneLevel == 0 && CreatureLevels.AreaLevel(ctx.at) == ctx.here, string.Format("setting off: {0} level {1}, zone {2}, place {3} (expected {4}, 0, {5})", new object[6]
                        {
                            species,
                            (Object)offSpawn != (Object)null ? CreatureLevels.Of(offSpawn) : 0,
                            RaidLevels.ZoneLevel,
                            CreatureLevels.AreaLevel(ctx.at),
                            ctx.here,
                            ctx.here
                        }));
                        // The creature references are dropped, and Cleanup ends the raid. Cleanup
                        // also leaves the state at -1, so a dispose after this step has no raid
                        // left to undo.
                        species = null;
                        native = null;
                        boar = null;
                        neck = null;
                        offSpawn = null;
                        Cleanup();
                        current = SelfTest.W(0.5f);
                        state = 8;
                        result = true;
                        finished = true;
                        break;
                    case 8:
                        state = -1;
                        // The preset checks run only when the preset setting exists; otherwise the
                        // summary is printed straight away.
                        if (DifficultyPreset.Chosen != null)
                        {
                            preset = DifficultyPreset.Chosen.Value;
                            // The state becomes -4 before the first preset change, so a dispose
                            // from this point lays the user's preset back.
                            state = -4;
                            DifficultyPreset.Chosen.Value = 4;
                            DifficultyPreset.Lay();
                            current = SelfTest.W(0.5f);
                            state = 9;
                            result = true;
                            finished = true;
                            break;
                        }
                        report = true;
                        break;
                    case 9:
                        state = -4;
                        // RaidLevels.On is read after preset 4 has been laid, and it is read again
                        // under preset 2 in the next step.
                        mercilessOn = RaidLevels.On;
                        DifficultyPreset.Chosen.Value = 2;
                        DifficultyPreset.Lay();
                        current = SelfTest.W(0.5f);
                        state = 10;
                        result = true;
                        finished = true;
                        break;
                    case 10:
                        state = -4;
                        normalOn = RaidLevels.On;
                        // The user's preset is laid back here. That leaves only the raid setting
                        // for step 11, which is why that step runs with state -1.
                        DifficultyPreset.Chosen.Value = preset;
                        DifficultyPreset.Lay();
                        current = SelfTest.W(0.5f);
                        state = 11;
                        result = true;
                        finished = true;
                        break;
                    case 11:
                        state = -1;
                        RaidLevels.Enabled.Value = wasEnabled;
                        // Passes only if raid levels are on under preset 4 and off under preset 2.
                        ctx.pqi(mercilessOn && !normalOn, $"preset: Merciless -> {mercilessOn}, Normal -> {normalOn} (expected True, False)");
                        report = true;
                        break;
                    }

                    // The summary prints the problem count, or OK when ctx.bad is 0, followed by
                    // the error text that ErrStop returns.
                    if (report)
                    {
                        SelfTest.Line("  raidlvl1021: " + ((ctx.bad != 0) ? (ctx.bad + " problem(s)") : "OK"));
                        SelfTest.Line("  errors: " + SelfTest.ErrStop());
                        result = false;
                        finished = true;
                    }
                }
                finally
                {
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return result;
            }

            /// <summary>
            /// Sets the state to -1 first, so a later Dispose does not run Cleanup again. It then
            /// destroys every creature in made that still exists, ends the random event and
            /// restores the raid setting.
            /// </summary>
            private void Cleanup()
            {
                state = -1;
                foreach (Character item in ctx.made)
                {
                    if ((Object)item != (Object)null)
                    {
                        ZNetScene.instance.Destroy(((Component)item).gameObject);
                    }
                }

                raidEvents.ResetRandomEvent();
                RaidLevels.Enabled.Value = wasEnabled;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        private sealed partial class bzt : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Run state: -2 is disposed, and -3 or 1 to 14 make Dispose run adcc.
            /// </summary>
            private int adbn;
            private object adbo;
            public Player p;
            private alp adbp;
            private alr adbq;
            /// <summary>
            /// This Harmony instance is unpatched in adcc.
            /// </summary>
            private Harmony adbr;
            /// <summary>
            /// Props that adcc destroys; entries that are already null are skipped there.
            /// </summary>
            private List<GameObject> adbs;
            private Vector3 adbt;
            private ItemDrop.ItemData adbu;
            private Vector3 adbv;
            private GameObject adbw;
            private string adbx;
            private Vector3 adby;
            private Vector3 adbz;
            private float? adca;
            private int adcb;

            [DebuggerHidden]
            public bzt(int initialState)
            {
                adbn = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only states -3 and 1 to 14 owe a teardown, which the finally block runs through
                // adcc. In every state the references are then dropped.
                switch (adbn)
                {
                case -3:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                    try
                    {
                    }
                    finally
                    {
                        adcc();
                    }
                    break;
                }
                adbp = null;
                adbq = null;
                adbr = null;
                adbs = null;
                adbu = null;
                adbw = null;
                adbx = null;
                adbn = -2;
            }

            /// <summary>
            /// Teardown: it removes the Harmony patches, clears mkAlt, sends every crowd creature
            /// to Gone, destroys the props, moves the player back down if needed and then clears
            /// the player's test state.
            /// </summary>
            private void adcc()
            {
                adbn = -1;
                adbr.UnpatchSelf();
                mkAlt = false;
                foreach (Character item in adbp.crowd)
                {
                    SelfTest.Gone(item);
                }

                foreach (GameObject prop in adbs)
                {
                    if ((Object)prop != (Object)null)
                    {
                        Object.Destroy(prop);
                    }
                }

                Player localPlayer = Player.m_localPlayer;
                // The return teleport happens only when the local player is above a height of
                // 3000.
                if ((Object)localPlayer != (Object)null && ((Component)localPlayer).transform.position.y > 3000f)
                {
                    // An arena that is unset falls to Vector3.zero and is treated like a zero
                    // arena, so no teleport happens. Otherwise the player lands one unit above it.
                    Vector3 home = (SelfTest.arena.HasValue ? SelfTest.arena.GetValueOrDefault() : Vector3.zero);
                    if (home != Vector3.zero)
                    {
                        ((Character)localPlayer).TeleportTo(home + Vector3.up, Quaternion.identity, true);
                    }
                }

                // HmCleanup runs even without a local player, while Rows and Clear run only when
                // there is one.
                HmCleanup();
                if ((Object)localPlayer != (Object)null)
                {
                    SelfTest.Rows();
                    SelfTest.Clear(localPlayer);
                }
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return adbo;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return adbo;
                }
            }
        }

        /// <summary>
        /// Shield ram test in two phases. First, for each of two shields, it prints the ram weight,
        /// share and outcome of every creature in the table. Then, with a cape and a shield on, it
        /// runs five live contacts and checks each outcome and the stagger. Finally it checks that
        /// the cape's durability did not change.
        /// </summary>
        private sealed class bzu : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 is the start, 2 is the table printout for each shield, 3 sets up the live phase,
            /// and 4 to 9 are the steps of each live case. -1 means running and -2 means disposed.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            private ki tally;
            /// <summary>
            /// Each row holds a prefab, a level, a boss flag and a printed label. Judging by the
            /// labels, a creature's level is its star count plus one.
            /// </summary>
            private (string, int, bool, string)[] table;
            private ItemDrop.ItemData cape;
            private ItemDrop.ItemData shield;
            private float capeDurability;
            private float shieldPower;
            private Vector3 facing;
            private string[] shields;
            private int index;
            private string shieldName;
            /// <summary>
            /// Each case holds a prefab, a level, a stamina amount, the expected outcome and a
            /// label. A stamina amount below 1 makes step 5 empty the player's stamina.
            /// </summary>
            private (string, int, float, ShieldOps.RamOutcome, string)[] cases;
            private (string, int, float, ShieldOps.RamOutcome, string) ramCase;
            private Character target;
            private float staminaBefore;
            private ShieldOps.RamOutcome outcome;
            private float share;
            private bool staggered;

            [DebuggerHidden]
            public bzu(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Dispose only drops references; it does not despawn the current target or restore god
            /// mode.
            /// </summary>
            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                table = null;
                cape = null;
                shield = null;
                shields = null;
                shieldName = null;
                cases = null;
                ramCase = default((string, int, float, ShieldOps.RamOutcome, string));
                target = null;
                state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                default:
                    return false;
                case 0:
                    state = -1;
                    SelfTest.ErrStart();
                    // tally collects failures through gcg, which takes it by ref, and Finish
                    // prints its bad count.
                    tally.bad = 0;
                    SelfTest.Clear(p);
                    // Each phase starts from a cleared player with one MasteryBlock1 row applied
                    // at value 1.
                    SelfTest.Rows(new Mod(Stat.MasteryBlock1, 1f, false));
                    current = SelfTest.W(0.3f);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    SelfTest.Line($"  knobs: ram.weight-per-power {Tunables.Of("ram.weight-per-power")}, light {Tunables.Of("ram.light")}, heavy {Tunables.Of("ram.heavy")}, stamina light {Tunables.Of("ram.stamina-light")} / per x {Tunables.Of("ram.stamina-weight")}, boss x{Tunables.Of("ram.boss-weight")}");
                    table = new (string, int, bool, string)[15]
                    {
                        ("Greyling", 1, false, "Greyling"),
                        ("Greydwarf", 1, false, "Greydwarf"),
                        ("Greydwarf_Elite", 1, false, "Greydwarf brute"),
                        ("Draugr", 1, false, "Draugr"),
                        ("Goblin", 1, false, "Fuling 0*"),
                        ("Goblin", 2, false, "Fuling 1*"),
                        ("Goblin", 3, false, "Fuling 2*"),
                        ("Troll", 1, false, "Troll"),
                        ("SeekerBrute", 1, false, "Seeker soldier"),
                        ("Eikthyr", 1, true, "Eikthyr"),
                        ("gd_king", 1, true, "The Elder"),
                        ("Bonemass", 1, true, "Bonemass"),
                        ("Dragon", 1, true, "Moder"),
                        ("GoblinKing", 1, true, "Yagluth"),
                        ("SeekerQueen", 1, true, "The Queen")
                    };
                    shields = new string[2] { "ShieldBronzeBuckler", "ShieldBlackmetal" };
                    index = 0;
                    return NextShield();
                case 2:
                {
                    state = -1;
                    // The table phase computes outcomes without any contact. A weight of 0 or less
                    // marks a missing prefab, so that row is printed and skipped. Outcomes are
                    // judged with 999 stamina, and the stamina cost is shown only when the ram
                    // goes Through.
                    float power = ShieldOps.TestRamPower(p);
                    SelfTest.Line($"  {shieldName}: ram power {power:0}");
                    foreach (var (prefab, level, boss, label) in table)
                    {
                        float weight = ShieldOps.WeightOf(prefab, level, boss);
                        if (weight <= 0f)
                        {
                            SelfTest.Line($"    {label,-16} (no prefab {prefab})");
                            continue;
                        }
                        float value = ShieldOps.ShareOf(weight, power);
                        ShieldOps.RamOutcome ramOutcome = ShieldOps.OutcomeOf(value, 999f, out var coast);
                        SelfTest.Line($"    {label,-16} weight {weight,6:0} share {value,5:0.00}x -> {ramOutcome}{((ramOutcome == ShieldOps.RamOutcome.Through) ? $" ({coast:0} stamina)" : "")}");
                    }
                    // Moves on to the next shield; when there are none left, NextShield sets up
                    // the live phase.
                    shieldName = null;
                    index++;
                    return NextShield();
                }
                case 3:
                    state = -1;
                    // Without both a cape and a shield the live cases cannot run, so one failure
                    // is recorded and the test ends.
                    if (cape == null || shield == null)
                    {
                        SelfTest.gcg(false, "ram1020: no cape or shield", ref tally);
                        return Finish();
                    }
                    // God mode is off for the live cases, and Finish turns it back on.
                    p.SetGodMode(false);
                    // Baselines: cape durability for the final wear check, and the shield's ram
                    // power, which each contact's measured power must match within 0.5.
                    capeDurability = cape.m_durability;
                    shieldPower = ShieldOps.TestRamPower(p);
                    facing = ((Component)p).transform.forward;
                    // The third and fourth cases differ only in stamina. The same 2-star Fuling is
                    // expected to go Through at full stamina (999) and to be Stopped at 0.
                    cases = new (string, int, float, ShieldOps.RamOutcome, string)[5]
                    {
                        ("Greyling", 1, 999f, ShieldOps.RamOutcome.Rolled, "weak Greyling"),
                        ("Goblin", 2, 999f, ShieldOps.RamOutcome.Rolled, "1-star Fuling"),
                        ("Goblin", 3, 999f, ShieldOps.RamOutcome.Through, "2-star Fuling, full stamina"),
                        ("Goblin", 3, 0f, ShieldOps.RamOutcome.Stopped, "2-star Fuling, no stamina"),
                        ("Eikthyr", 1, 999f, ShieldOps.RamOutcome.Stopped, "boss (Eikthyr)")
                    };
                    index = 0;
                    return NextCase();
                case 4:
                    state = -1;
                    // The level is set one step after the spawn, and the health is refilled a step
                    // later, so it uses the new maximum health.
                    target.SetLevel(ramCase.Item2);
                    current = null;
                    state = 5;
                    return true;
                case 5:
                    state = -1;
                    target.SetHealth(target.GetMaxHealth());
                    // The player is made to block, with m_blockTimer set through Traverse, and
                    // stamina is topped up to 999 before each contact.
                    p.m_blocking = true;
                    Traverse.Create((object)p).Field("m_blockTimer").SetValue(1f);
                    ((Character)p).AddStamina(999f);
                    if (ramCase.Item3 < 1f)
                    {
                        ((Character)p).UseStamina(p.GetStamina());
                    }
                    current = null;
                    state = 6;
                    return true;
                case 6:
                    state = -1;
                    // Stamina is sampled just before the contact, and LastRamShare is read right
                    // after it, so both belong to this contact.
                    staminaBefore = p.GetStamina();
                    outcome = ShieldOps.TestContact(p, target);
                    share = ShieldOps.LastRamShare;
                    current = null;
                    state = 7;
                    return true;
                case 7:
                    state = -1;
                    // The stagger is read one step after the contact.
                    staggered = ((Character)p).IsStaggering();
                    current = SelfTest.W(0.4f);
                    state = 8;
                    return true;
                case 8:
                {
                    state = -1;
                    // The stamina spent covers the ram cost plus the shield's block drain.
                    float spent = staminaBefore - p.GetStamina();
                    bool stopped = outcome == ShieldOps.RamOutcome.Stopped;
                    ShieldOps.RamOutcome expected;
                    // When the live level differs from the case level, the expected outcome is
                    // worked out again from the live level, the measured ram power and the stamina
                    // before the contact. For example, if case level 3 comes out as level 2, the
                    // weight of Goblin at level 2 is used.
                    if (ShieldOps.LastRamLevel == ramCase.Item2)
                    {
                        expected = ramCase.Item4;
                    }
                    else
                    {
                        float coast;
                        expected = ShieldOps.OutcomeOf(ShieldOps.ShareOf(ShieldOps.WeightOf(ramCase.Item1, ShieldOps.LastRamLevel, target.IsBoss()), ShieldOps.LastRamPower), staminaBefore, out coast);
                    }
                    // Passes only if the outcome matches the expected one, the player staggered
                    // exactly when the ram was Stopped, and the ram power stayed within 0.5 of the
                    // shield power.
                    SelfTest.gcg(outcome == expected && staggered == stopped && Mathf.Abs(ShieldOps.LastRamPower - shieldPower) < 0.5f, $"t1461 {ramCase.Item5}: level {ShieldOps.LastRamLevel} (case {ramCase.Item2}), live max health {target.GetMaxHealth():0}, ram weight {ShieldOps.LastRamWeight:0}, ram power {ShieldOps.LastRamPower:0.#} (shield {shieldPower:0.#}), share {share:0.##}x -> {outcome}; stamina {staminaBefore:0}: ram cost {ShieldOps.LastRamCost:0.#}, all spent {spent:0.#} (the rest is the shield's block drain); player staggered {staggered} (expected {expected}, staggered {expected == ShieldOps.RamOutcome.Stopped})", ref tally);
                    if ((Object)target != (Object)null)
                    {
                        ZNetScene.instance.Destroy(((Component)target).gameObject);
                    }
                    p.m_blocking = false;
                    current = SelfTest.W(ArenaFlat);
                    state = 9;
                    return true;
                }
                case 9:
                    state = -1;
                    // Drops the finished case and moves on to the next one.
                    target = null;
                    ramCase = default((string, int, float, ShieldOps.RamOutcome, string));
                    index++;
                    return NextCase();
                }
            }

            /// <summary>
            /// Runs the next shield or, once the shields are used up, sets up the live phase. The
            /// live phase prefers ShieldBlackmetal and falls back to the bronze buckler. An item
            /// that fails to arrive is simply not equipped.
            /// </summary>
            private bool NextShield()
            {
                if (index < shields.Length)
                {
                    shieldName = shields[index];
                    SelfTest.Clear(p);
                    SelfTest.Rows(new Mod(Stat.MasteryBlock1, 1f, false));
                    ItemDrop.ItemData trial = SelfTest.GiveRaw(p, shieldName);
                    // Even without the shield item, step 2 still runs and prints the power
                    // measured without it.
                    if (trial != null)
                    {
                        ((Humanoid)p).EquipItem(trial, true);
                    }
                    current = SelfTest.W(0.8f);
                    state = 2;
                    return true;
                }
                shields = null;
                SelfTest.Clear(p);
                SelfTest.Rows(new Mod(Stat.MasteryBlock1, 1f, false));
                cape = SelfTest.GiveRaw(p, "CapeDeerHide");
                if (cape != null)
                {
                    ((Humanoid)p).EquipItem(cape, true);
                }
                shield = SelfTest.GiveRaw(p, "ShieldBlackmetal") ?? SelfTest.GiveRaw(p, "ShieldBronzeBuckler");
                if (shield != null)
                {
                    ((Humanoid)p).EquipItem(shield, true);
                }
                current = SelfTest.W(1.5f);
                state = 3;
                return true;
            }

            /// <summary>
            /// Spawns the next case's creature 2.2 units along the facing recorded in step 3,
            /// facing the player, with its AI switched off. A prefab that fails to spawn is
            /// recorded as a failure and skipped. After the last case, the cape wear check runs and
            /// the test ends.
            /// </summary>
            private bool NextCase()
            {
                while (index < cases.Length)
                {
                    ramCase = cases[index];
                    target = SelfTest.RcSpawn(ramCase.Item1, ((Component)p).transform.position + facing * 2.2f, -facing);
                    if ((Object)target == (Object)null)
                    {
                        SelfTest.gcg(false, "ram1020: no " + ramCase.Item1, ref tally);
                        index++;
                        continue;
                    }
                    BaseAI ai = ((Component)target).GetComponent<BaseAI>();
                    if ((Object)ai != (Object)null)
                    {
                        ((Behaviour)ai).enabled = false;
                    }
                    current = SelfTest.W(0.6f);
                    state = 4;
                    return true;
                }
                cases = null;
                // The ram passes this check only if the cape's durability is approximately
                // unchanged from the baseline taken in step 3.
                SelfTest.gcg(Mathf.Approximately(cape.m_durability, capeDurability), $"t1461 armour never worn by the ram: cape {capeDurability:0.#} -> {cape.m_durability:0.#}", ref tally);
                return Finish();
            }

            /// <summary>
            /// Turns god mode back on, clears the player and rows, prints the summary and error
            /// text, then returns false to end the enumeration.
            /// </summary>
            private bool Finish()
            {
                p.SetGodMode(true);
                SelfTest.Clear(p);
                SelfTest.Rows();
                SelfTest.Line("  ram1020: " + ((tally.bad != 0) ? (tally.bad + " problem(s)") : "OK"));
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }
    }
}
