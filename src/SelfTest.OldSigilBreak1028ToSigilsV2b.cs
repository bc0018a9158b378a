/*
 * Runs scripted in-game checks, each written as an enumerator whose MoveNext carries out one
 * stage, stores the object to hand back in a current field and records which stage runs next. cec
 * sets a frost sigil over a fire sigil in a socketed iron sword, takes screenshots of the
 * shattering effect and checks which sigil came out. cef runs a chain of stat checks in the arena:
 * extra lightning, ailments on yourself, slow immunity, healing blocked by a critical hit,
 * modifier transfer, corrupted armour and companion nearness. ceb's aezg tears down spawned
 * objects and shared test state, and cei shows only its fields and disposal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class ceb : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Teardown: it destroys everything listed in aexx.made and every ballista piece built
            /// by aexx.p's player id, then clears siege packing, test rows, infusions, the pinned
            /// skill roll and the siege status icons.
            /// </summary>
            private void aezg()
            {
                this.aexv = -1;
                // Null entries are skipped, and so are objects whose ZNetView is missing or not
                // valid; those are left alone rather than destroyed.
                foreach (GameObject gameObject in this.aexx.made)
                {
                    bool flag = gameObject != null;
                    if (flag)
                    {
                        bool valid = gameObject.GetComponent<ZNetView>()?.IsValid() ?? false;
                        if (valid)
                        {
                            ZNetView component = gameObject.GetComponent<ZNetView>();
                            bool flag2 = !component.IsOwner();
                            // Ownership is claimed before ZNetScene.Destroy so the removal is
                            // carried out as the owner of the networked object.
                            if (flag2)
                            {
                                component.ClaimOwnership();
                            }
                            ZNetScene.instance.Destroy(gameObject);
                        }
                    }
                }
                // ToList takes a snapshot, so the loop does not walk BallistaPiece.All while
                // pieces are being destroyed.
                foreach (BallistaPiece piece in BallistaPiece.All.ToList<BallistaPiece>())
                {
                    // Only pieces whose Builder matches aexx.p's player id are removed; ballistas
                    // built by anyone else survive the teardown.
                    bool flag3 = piece != null && piece.Builder == this.aexx.p.GetPlayerID();
                    if (flag3)
                    {
                        ZNetView component2 = piece.GetComponent<ZNetView>();
                        bool flag4 = component2 != null && component2.IsValid();
                        if (flag4)
                        {
                            bool flag5 = !component2.IsOwner();
                            if (flag5)
                            {
                                component2.ClaimOwnership();
                            }
                            ZNetScene.instance.Destroy(piece.gameObject);
                        }
                    }
                }
                // The packed siege state is cleared both in memory and under the
                // "pov.siege.packed" key in the custom data, and Refresh(true) then redraws the
                // ballistas from the emptied state.
                SiegeMaster.Packed.Clear();
                this.aexx.p.m_customData.Remove("pov.siege.packed");
                Ballista.Refresh(true);
                // Rows with an empty array is the same reset cef uses between its stages to drop
                // every test modifier.
                SelfTest.Rows(new Mod[0]);
                Infusion.Clear();
                SelfTest.UnpinSkillRoll();
                Link.Allow(this.aeya, this.aeyb);
                SelfTest.Clear(this.aexx.p);
                // Every siege status code is hidden by name, so no timed icon is left on screen
                // after the run.
                string[] codes = new string[] { "SiegeOrder", "SiegeSalvo", "SiegeRatchet", "SiegeRunes", "SiegeCharge", "SiegePacked" };
                foreach (string code in codes)
                {
                    TimedStatus.Hide(code);
                }
                // aeyc may be null, in which case the debug time-of-day flag is simply left as it
                // is.
                bool flag6 = this.aeyc != null;
                if (flag6)
                {
                    this.aeyc.m_debugTimeOfDay = false;
                }
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.aexw;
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
                    return this.aexw;
                }
            }
        }

        /// <summary>
        /// Sigil-break check. It gives the player a one-socket iron sword holding a fire sigil,
        /// opens the inventory, sets a frost sigil over the fire one, plays the shatter effect on
        /// the sword's grid cell, takes four screenshots, then checks the outcome and reports
        /// through tally.
        /// </summary>
        private sealed class cec : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Stage number. 0 to 8 are the stages, -1 is set while a stage runs and -2 after
            /// Dispose; both negative values fall through to the end of the enumeration.
            /// </summary>
            private int state;
            private object current;

            public Player p;
            /// <summary>
            /// Result counter passed by ref to every gft check; its bad field is zeroed at the
            /// start and read for the final OK or problem count.
            /// </summary>
            private SelfTest.rl tally;
            private ItemDrop.ItemData sword;
            private bool fireSet;
            private InventoryGui gui;
            private InventoryElement element;
            private bool frostSet;
            /// <summary>
            /// Set by InsertAt to the id of the sigil pushed out of the socket; the check at the
            /// end expects "PT_SigilOfFire".
            /// </summary>
            private string broken;
            /// <summary>
            /// Bursts count taken just before Play, so the final check measures only the bursts
            /// that happen from that point on.
            /// </summary>
            private int burstsBefore;

            [DebuggerHidden]
            public cec(int initialState)
            {
                this.state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Dropping the references lets the sword, GUI and grid element be collected, and
                // state -2 ends any further MoveNext.
                this.sword = null;
                this.gui = null;
                this.element = null;
                this.broken = null;
                this.state = -2;
            }

            /// <summary>
            /// Each call runs one stage and returns true to hand back current, or false once the
            /// final checks have run. Stage 0 prepares the sword, 1 finds its grid element, 2
            /// through 7 set the frost sigil, play the burst and alternate shots and pauses, and 8
            /// checks and reports.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                int num = this.state;
                bool result;
                if (num != 0)
                {
                    if (num != 1)
                    {
                        if (num != 2)
                        {
                            if (num != 3)
                            {
                                if (num != 4)
                                {
                                    if (num != 5)
                                    {
                                        if (num != 6)
                                        {
                                            if (num != 7)
                                            {
                                                if (num != 8)
                                                {
                                                    result = false;
                                                }
                                                else
                                                {
                                                    // Final stage: it reads the socket, checks the swap,
                                                    // the burst count and the refusal of a repeat
                                                    // insert, closes the inventory and prints the
                                                    // summary.
                                                    this.state = -1;
                                                    string[] contents = ItemSockets.Contents(this.sword);
                                                    // All four parts must hold: the fire sigil went in
                                                    // at stage 0, the frost sigil went in over it, the
                                                    // displaced id is the fire sigil and socket 0 now
                                                    // reads frost.
                                                    SelfTest.gft(this.fireSet && this.frostSet && this.broken == "PT_SigilOfFire" && contents[0] == "PT_SigilOfFrost", string.Format("fire sigil set {0}, frost over it {1}, broken {2}, socket now {3}", new object[] { this.fireSet, this.frostSet, this.broken, contents[0] }), ref this.tally);
                                                    // The burst count must have risen by exactly one
                                                    // since burstsBefore; with 4 recorded before, Bursts
                                                    // must read 5 here.
                                                    SelfTest.gft(SigilShatterFx.Bursts == this.burstsBefore + 1, string.Format("the old sigil burst: {0} (expected 1)", SigilShatterFx.Bursts - this.burstsBefore), ref this.tally);
                                                    string text;
                                                    // Inserting the frost sigil into a socket already
                                                    // holding the frost sigil must return false, even
                                                    // with the same replace flag used at stage 3.
                                                    SelfTest.gft(!ItemSockets.InsertAt(this.sword, "PT_SigilOfFrost", 0, true, out text), "the same sigil over itself is refused", ref this.tally);
                                                    // This closes the inventory opened at stage 0, so
                                                    // the screen is back to normal for whatever runs
                                                    // next.
                                                    this.gui.Hide();
                                                    // With tally.bad at 0 the line reads
                                                    // "sigilbreak1028: OK"; otherwise it gives the
                                                    // number of failed checks.
                                                    SelfTest.Line("  sigilbreak1028: " + ((this.tally.bad == 0) ? "OK" : (this.tally.bad + " problem(s)")));
                                                    SelfTest.Line("  errors: " + SelfTest.ErrStop());
                                                    result = false;
                                                }
                                            }
                                            else
                                            {
                                                this.state = -1;
                                                this.current = SelfTest.Shot("sigilbreak-4-after", 0.1f);
                                                this.state = 8;
                                                result = true;
                                            }
                                        }
                                        else
                                        {
                                            this.state = -1;
                                            // A longer pause between the "fly" and "after" shots,
                                            // so the last screenshot comes later in the effect.
                                            this.current = SelfTest.W(0.6f);
                                            this.state = 7;
                                            result = true;
                                        }
                                    }
                                    else
                                    {
                                        this.state = -1;
                                        this.current = SelfTest.Shot("sigilbreak-3-fly", 0.1f);
                                        this.state = 6;
                                        result = true;
                                    }
                                }
                                else
                                {
                                    this.state = -1;
                                    // The shortest delay of the four shots, taken right after the
                                    // crack frame.
                                    this.current = SelfTest.Shot("sigilbreak-2-burst", 0.05f);
                                    this.state = 5;
                                    result = true;
                                }
                            }
                            else
                            {
                                this.state = -1;
                                // The true flag allows replacing an occupied socket; the displaced
                                // sigil's id comes back through broken, which feeds both the
                                // effect's icon and the final check.
                                this.frostSet = ItemSockets.InsertAt(this.sword, "PT_SigilOfFrost", 0, true, out this.broken);
                                // Taken after InsertAt and before Play, so the delta checked at
                                // stage 8 covers Play and everything during the screenshot stages
                                // that follow.
                                this.burstsBefore = SigilShatterFx.Bursts;
                                // The effect is drawn on the sword's grid element at socket 0 with
                                // the broken sigil's icon; element may be null if the index in
                                // stage 1 was out of range.
                                SigilShatterFx.Play(this.element, 0, ItemSockets.IconOf(this.broken), this.broken);
                                this.current = SelfTest.Shot("sigilbreak-1-crack", 0.18f);
                                this.state = 4;
                                result = true;
                            }
                        }
                        else
                        {
                            this.state = -1;
                            // Screenshot of the sword with the fire sigil still in place, before
                            // anything breaks.
                            this.current = SelfTest.Shot("sigilbreak-0-before", 0.1f);
                            this.state = 3;
                            result = true;
                        }
                    }
                    else
                    {
                        this.state = -1;
                        InventoryGrid playerGrid = this.gui.m_playerGrid;
                        Inventory inventory = ((Humanoid)this.p).GetInventory();
                        // Grid elements are stored row by row. In an inventory 8 wide, a sword at
                        // x 3, y 2 maps to 2·8+3 = 19.
                        int num2 = this.sword.m_gridPos.y * inventory.GetWidth() + this.sword.m_gridPos.x;
                        // An index outside the element list leaves element null instead of
                        // throwing; Play then receives null.
                        this.element = ((num2 >= 0 && num2 < playerGrid.m_elements.Count) ? playerGrid.m_elements[num2] : null);
                        this.current = SelfTest.W(0.3f);
                        this.state = 2;
                        result = true;
                    }
                }
                else
                {
                    this.state = -1;
                    // Error capture starts here and is stopped by ErrStop in the final line, so
                    // the reported error count covers the whole run.
                    SelfTest.ErrStart();
                    this.tally.bad = 0;
                    SelfTest.Clear(this.p);
                    this.sword = SelfTest.Give(this.p, "SwordIron");
                    // One socket is added (with the 'r' argument) so InsertAt at index 0 has a
                    // slot to fill.
                    ItemSockets.Add(this.sword, 'r');
                    // fireSet records whether the first insert into the empty socket succeeded;
                    // the final check requires it.
                    this.fireSet = ItemSockets.InsertAt(this.sword, "PT_SigilOfFire", 0);
                    this.gui = InventoryGui.instance;
                    // The inventory must be open so that stage 1 can find the sword's element in
                    // m_playerGrid.
                    this.gui.Show(null, 1);
                    this.current = SelfTest.W(SelfTest.ArenaFlat);
                    this.state = 1;
                    result = true;
                }
                return result;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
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
                    return this.current;
                }
            }
        }

        /// <summary>
        /// Second batch of checks. Each stage sets up modifiers with Rows or spawns a creature,
        /// hands back a pause value, and checks the results in a later stage through Ex, which
        /// counts failures in SelfTest.exBad. TransferChecks, CompanionSpawn and Finish are shared
        /// exits: they run inline and either set the next stage themselves or end the run.
        /// </summary>
        private sealed class cef : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;

            public Player p;
            /// <summary>
            /// Its sem field is set to the player's status-effect manager at stage 2 and reused for
            /// the frost and speed checks; the struct is also passed by ref to gfu.
            /// </summary>
            private SelfTest.rn effects;
            /// <summary>
            /// Burning damage factor read while a -30% burning-on-self modifier is active; 0.7 is
            /// expected.
            /// </summary>
            private float burnFactor;
            private float chillFactor;
            /// <summary>
            /// gfu's result with a -40% poison duration modifier active; stage 3 compares it with
            /// the same call after the modifiers are gone.
            /// </summary>
            private float poisonShortened;
            /// <summary>
            /// Speed after status-effect modifiers, starting from 5 while slow immunity and frost
            /// are both active; it must stay at 5.
            /// </summary>
            private float immuneSpeed;
            /// <summary>
            /// The player's facing, captured at stage 9; both the dummy and the wolf are placed 3 m
            /// along it, facing back toward the player.
            /// </summary>
            private Vector3 forward;
            private Character dummy;
            /// <summary>
            /// Spirit damage multiplier before the corrupted armour is worn; 1 is expected.
            /// </summary>
            private float spiritBefore;
            private ItemDrop.ItemData helmet;
            private ItemDrop.ItemData chest;
            private bool companionBefore;
            private Character wolf;
            /// <summary>
            /// healthAfterHit and healthAfterHeal must match while the block holds, so a blocked
            /// heal shows a 0 difference.
            /// </summary>
            private float healthAfterHit;
            private float healthAfterHeal;
            private bool healBlocked;

            [DebuggerHidden]
            public cef(int initialState)
            {
                this.state = initialState;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Dispose clears the references and sets state -2; like -1, that value falls to
                // the default case and ends the enumeration.
                this.effects = default(SelfTest.rn);
                this.dummy = null;
                this.helmet = null;
                this.chest = null;
                this.wolf = null;
                this.state = -2;
            }

            /// <summary>
            /// States 0–19 run in order, with these exceptions: 9 skips to TransferChecks when no
            /// dummy spawns, 14 ends in TransferChecks, which resumes at 15, 15 jumps to
            /// CompanionSpawn when the armour is missing, and 17 calls CompanionSpawn, which
            /// resumes at 18 or ends.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (this.state)
                {
                    case 0:
                        this.state = -1;
                        SelfTest.ErrStart();
                        // exBad is shared static state; zeroing it here makes the Finish summary
                        // count only this run's failures.
                        SelfTest.exBad = 0;
                        SelfTest.Clear(this.p);
                        SelfTest.Rows(new Mod[0]);
                        // God mode is switched off so the burning tick at stage 4 really lowers
                        // health; Finish switches it back on.
                        this.p.SetGodMode(false);
                        this.current = SelfTest.ToArena(this.p);
                        this.state = 1;
                        return true;
                    case 1:
                    {
                        this.state = -1;
                        StatSet extra = new StatSet();
                        // A 15% gain-as-extra lightning modifier restricted by the Spell subject.
                        // A hit with Spell gets 15% of its damage added as lightning, and a hit
                        // without it gets none.
                        extra.AddAll(new Mod[]
                        {
                            new Mod(Stat.GainAsExtra, 0.15f, false)
                            {
                                Overs = new Subject[]
                                {
                                    Subject.Spell,
                                    Subject.FromAllDamage,
                                    Subject.Lightning
                                }
                            }
                        });
                        HitData.DamageTypes spellFire = new HitData.DamageTypes { m_fire = 100f };
                        // 100 fire with Spell gains 15 lightning; the melee copy below gains 0,
                        // and 100 slash with Spell again gains 15, so the gain does not depend on
                        // the source damage type.
                        Conversion.Hit(ref spellFire, extra, Subjects.Of(new Subject[] { Subject.Spell }));
                        HitData.DamageTypes meleeFire = new HitData.DamageTypes { m_fire = 100f };
                        Conversion.Hit(ref meleeFire, extra, Subjects.Of(new Subject[] { Subject.Melee }));
                        HitData.DamageTypes spellSlash = new HitData.DamageTypes { m_slash = 100f };
                        Conversion.Hit(ref spellSlash, extra, Subjects.Of(new Subject[] { Subject.Spell }));
                        SelfTest.Ex(Mathf.Abs(spellFire.m_lightning - 15f) < 0.01f && meleeFire.m_lightning == 0f && Mathf.Abs(spellSlash.m_lightning - 15f) < 0.01f, string.Format("spells gain 15% of damage as extra lightning: a 100-fire spell +{0:0.#} lightning, a 100-fire melee hit +{1:0.#}, a 100-slash spell +{2:0.#} (15, 0, 15 expected)", spellFire.m_lightning, meleeFire.m_lightning, spellSlash.m_lightning));
                        // Three self ailment modifiers applied together: poison 40% shorter,
                        // burning 30% less damage, chill 30% weaker. The pause lets them take
                        // effect before stage 2 reads them.
                        SelfTest.Rows(new Mod[]
                        {
                            SelfTest.Sx(Stat.AilmentDurationPct, -0.4f, Form.Inc, new Subject[]
                            {
                                Subject.Poisoning,
                                Subject.Self
                            }),
                            new Mod(Stat.AilmentDamagePct, -0.3f, true)
                            {
                                Overs = new Subject[]
                                {
                                    Subject.Burning,
                                    Subject.Self
                                }
                            },
                            SelfTest.Sx(Stat.AilmentEffectPct, -0.3f, Form.Inc, new Subject[]
                            {
                                Subject.Chill,
                                Subject.Self
                            })
                        });
                        this.current = SelfTest.W(0.4f);
                        this.state = 2;
                        return true;
                    }
                    case 2:
                        this.state = -1;
                        this.burnFactor = AilmentDamage.OnYou(Subject.Burning);
                        this.chillFactor = MoveSlows.ChillOnYou();
                        this.effects.sem = ((Character)this.p).GetSEMan();
                        // poisonShortened is read while the -40% poison modifier is active; Rows
                        // is cleared right after so stage 3 can read the unmodified value.
                        this.poisonShortened = SelfTest.gfu(ref this.effects);
                        SelfTest.Rows(new Mod[0]);
                        this.current = SelfTest.W(0.3f);
                        this.state = 3;
                        return true;
                    case 3:
                    {
                        this.state = -1;
                        float num4 = SelfTest.gfu(ref this.effects);
                        SelfTest.Ex(Mathf.Abs(this.burnFactor - 0.7f) < 0.001f, string.Format("burning on you deals 30% less: factor {0:0.###} (0.7 expected)", this.burnFactor));
                        SelfTest.Ex(Mathf.Abs(this.chillFactor - 0.7f) < 0.001f, string.Format("chill on you 30% weaker: slow factor {0:0.###} (0.7 expected)", this.chillFactor));
                        // The ratio must be 0.6 within SelfTest.LumClipMax: 6 s against 10 s gives
                        // 0.6. num4 must be above 0 to avoid dividing by zero.
                        SelfTest.Ex(num4 > 0f && Mathf.Abs(this.poisonShortened / num4 - 0.6f) < SelfTest.LumClipMax, string.Format("poison on you 40% shorter: {0:0.#} s against {1:0.#} s (x0.6 expected)", this.poisonShortened, num4));
                        // Only the burning modifier is put back, so the real burning tick at stage
                        // 4 is reduced and nothing else interferes.
                        SelfTest.Rows(new Mod[]
                        {
                            new Mod(Stat.AilmentDamagePct, -0.3f, true)
                            {
                                Overs = new Subject[]
                                {
                                    Subject.Burning,
                                    Subject.Self
                                }
                            }
                        });
                        this.current = SelfTest.W(0.3f);
                        this.state = 4;
                        return true;
                    }
                    case 4:
                    {
                        this.state = -1;
                        // Health is topped up first, so the 10-fire tick cannot be capped by low
                        // health.
                        this.p.SetHealth(this.p.GetMaxHealth());
                        float before = this.p.GetHealth();
                        HitData tick = new HitData
                        {
                            m_hitType = HitData.HitType.Burning,
                            m_point = this.p.GetCenterPoint()
                        };
                        tick.m_damage.m_fire = 10f;
                        this.p.ApplyDamage(tick, false, false, HitData.DamageModifier.Normal);
                        float taken = before - this.p.GetHealth();
                        // With the 0.7 factor a 10-fire tick costs 7; the check allows any amount
                        // above 0 and below 7.5 to leave room for the world's damage rate.
                        SelfTest.Ex(taken > 0f && taken < 7.5f, string.Format("a 10-fire burning tick on you took {0:0.##} health (about 7 expected, world rate aside)", taken));
                        SelfTest.Rows(new Mod[0]);
                        this.current = SelfTest.W(0.2f);
                        this.state = 5;
                        return true;
                    }
                    case 5:
                        this.state = -1;
                        SelfTest.Rows(new Mod[]
                        {
                            new Mod(Stat.SlowImmunity, 1f, false)
                        });
                        this.current = SelfTest.W(0.3f);
                        this.state = 6;
                        return true;
                    case 6:
                    {
                        this.state = -1;
                        // Frost is applied after the slow immunity modifier from stage 5 is in
                        // place. Its timer is set to 20 s from 0 so it outlasts stages 7 and 8.
                        StatusEffect frost = this.effects.sem.AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
                        if (frost != null)
                        {
                            frost.m_ttl = 20f;
                            frost.m_time = 0f;
                        }
                        this.current = SelfTest.W(0.2f);
                        this.state = 7;
                        return true;
                    }
                    case 7:
                        this.state = -1;
                        this.immuneSpeed = 5f;
                        // The speed is measured with immunity still active; Rows is cleared right
                        // after so stage 8 measures the same frost without immunity.
                        this.effects.sem.ApplyStatusEffectSpeedMods(ref this.immuneSpeed, Vector3.forward);
                        SelfTest.Rows(new Mod[0]);
                        this.current = SelfTest.W(0.3f);
                        this.state = 8;
                        return true;
                    case 8:
                    {
                        this.state = -1;
                        float speed = 5f;
                        // Frost is still on at this point, so speed should fall below 5; the
                        // effect is removed right after so it does not carry into later stages.
                        this.effects.sem.ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                        this.effects.sem.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
                        SelfTest.Ex(Mathf.Abs(this.immuneSpeed - 5f) < 0.001f && speed < 5f, string.Format("slow immunity: chilled speed {0:0.##} with it, {1:0.##} without (5 and less expected)", this.immuneSpeed, speed));
                        // These modifiers, Unhealable and CritNoBonus, are what the dummy stages
                        // test: the player's critical hit should stop the dummy from healing for 2
                        // s.
                        SelfTest.Rows(new Mod[]
                        {
                            SelfTest.Sx(Stat.Unhealable, 2f, Form.Flat, new Subject[0]),
                            new Mod(Stat.CritNoBonus, 1f, false)
                        });
                        this.current = SelfTest.W(0.4f);
                        this.state = 9;
                        return true;
                    }
                    case 9:
                        this.state = -1;
                        this.forward = ((Component)this.p).transform.forward;
                        this.dummy = SelfTest.RcSpawn("Greydwarf", ((Component)this.p).transform.position + this.forward * 3f, -this.forward);
                        // With no dummy, the heal-block check is recorded as failed and the stages
                        // from 10 to 14 are skipped, going straight to TransferChecks.
                        if (this.dummy != null)
                        {
                            this.current = SelfTest.W(0.3f);
                            this.state = 10;
                            return true;
                        }
                        SelfTest.Ex(false, "no dummy for heal block");
                        return this.TransferChecks();
                    case 10:
                    {
                        this.state = -1;
                        SelfTest.Calm(new List<Character>
                        {
                            this.dummy
                        });
                        // The dummy is set to 500 of 1000 health, so a 100 heal has room to show
                        // up.
                        this.dummy.SetMaxHealth(1000f);
                        this.dummy.SetHealth(500f);
                        HitData hitData = new HitData
                        {
                            m_skill = Skills.SkillType.Unarmed,
                            m_point = this.dummy.GetCenterPoint(),
                            m_dir = this.forward
                        };
                        hitData.m_damage.m_blunt = 1f;
                        hitData.SetAttacker(this.p);
                        // The 1-blunt unarmed hit is forced to count as a critical hit from the
                        // player; this is what should start the heal block.
                        CriticalHits.TestMarkCrit(hitData);
                        this.dummy.Damage(hitData);
                        this.current = SelfTest.W(0.3f);
                        this.state = 11;
                        return true;
                    }
                    case 11:
                        this.state = -1;
                        this.healthAfterHit = this.dummy.GetHealth();
                        // healthAfterHit is taken before this heal, so any health the heal adds
                        // shows up as a difference at stage 12.
                        this.dummy.Heal(100f, false);
                        this.current = SelfTest.W(0.2f);
                        this.state = 12;
                        return true;
                    case 12:
                        this.state = -1;
                        this.healthAfterHeal = this.dummy.GetHealth();
                        this.healBlocked = HitVerdicts.HealBlocked(this.dummy);
                        // The 2.2 s pause runs past the 2 s block named in the check message, so
                        // the second heal at stage 13 should go through.
                        this.current = SelfTest.W(2.2f);
                        this.state = 13;
                        return true;
                    case 13:
                        this.state = -1;
                        this.dummy.Heal(100f, false);
                        this.current = SelfTest.W(0.2f);
                        this.state = 14;
                        return true;
                    case 14:
                    {
                        this.state = -1;
                        float health = this.dummy.GetHealth();
                        // All three must hold: the block was reported, the first heal changed
                        // health by less than 0.01, and the later heal added more than 50 (100
                        // expected).
                        SelfTest.Ex(this.healBlocked && Mathf.Abs(this.healthAfterHeal - this.healthAfterHit) < 0.01f && health > this.healthAfterHeal + 50f, string.Format("a critical hit blocks healing 2 s: blocked {0}, heal 100 -> {1:0.#}, after 2 s -> {2:0.#} (True, 0, 100 expected)", this.healBlocked, this.healthAfterHeal - this.healthAfterHit, health - this.healthAfterHeal));
                        ZNetScene.instance.Destroy(this.dummy.gameObject);
                        // The heal-block stages end here; TransferChecks continues in the same
                        // call and sets state 15.
                        return this.TransferChecks();
                    }
                    case 15:
                        this.state = -1;
                        this.spiritBefore = Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(new Subject[] { Subject.Spirit }));
                        this.helmet = SelfTest.Give(this.p, "HelmetBronze");
                        this.chest = SelfTest.Give(this.p, "ArmorBronzeChest");
                        if (this.helmet == null || this.chest == null)
                        {
                            SelfTest.Ex(false, "no bronze armour");
                            return this.CompanionSpawn();
                        }
                        // Both pieces are marked corrupted through their custom data before being
                        // equipped; stage 17 expects AffixSources to count exactly these two.
                        this.helmet.m_customData["pt.corrupt"] = "1";
                        this.chest.m_customData["pt.corrupt"] = "1";
                        ((Humanoid)this.p).EquipItem(this.helmet, true);
                        ((Humanoid)this.p).EquipItem(this.chest, true);
                        this.current = SelfTest.W(0.5f);
                        this.state = 16;
                        return true;
                    case 16:
                        this.state = -1;
                        // Stats are recomputed after the equip pause, so the spirit multiplier
                        // read at stage 17 includes the per-item row set in TransferChecks.
                        Progress.Current.RecomputeStats();
                        this.current = SelfTest.W(0.2f);
                        this.state = 17;
                        return true;
                    case 17:
                    {
                        this.state = -1;
                        int num2 = AffixSources.CorruptedWorn(this.p);
                        float num3 = Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(new Subject[] { Subject.Spirit }));
                        // The message gives the expected multiplier as 1 + 0.1·2 = 1.2 from two
                        // corrupted items; the code compares it with SelfTest.ArenaFlat within
                        // 0.002.
                        SelfTest.Ex(num2 == 2 && Mathf.Abs(this.spiritBefore - 1f) < 0.001f && Mathf.Abs(num3 - SelfTest.ArenaFlat) < 0.002f, string.Format("corrupted items equipped: {0}, spirit multiplier ×{1:0.##} -> ×{2:0.##} (2, ×1 -> ×1.2 expected: one multiplier 1 + 0.1·2)", num2, this.spiritBefore, num3));
                        ((Humanoid)this.p).UnequipItem(this.helmet, true);
                        ((Humanoid)this.p).UnequipItem(this.chest, true);
                        return this.CompanionSpawn();
                    }
                    case 18:
                        this.state = -1;
                        // companionBefore was taken before the wolf spawned, so the check compares
                        // no companion with the wolf turned into one 3 m away.
                        Companions.MakeCompanion(this.wolf, "Kit");
                        this.current = SelfTest.W(0.6f);
                        this.state = 19;
                        return true;
                    case 19:
                    {
                        this.state = -1;
                        // Both CompanionNear and the Near condition on Subject.Companion must
                        // report true once the wolf is a companion.
                        bool flag = Conditions.CompanionNear() && Conditions.Active(Condition.Near, 0f, Subject.Companion);
                        SelfTest.Ex(!this.companionBefore && flag, string.Format("companion near: without {0}, with the companion beside you {1} (False, True expected)", this.companionBefore, flag));
                        ZNetScene.instance.Destroy(this.wolf.gameObject);
                        return this.Finish();
                    }
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Runs without pausing: it checks the modifier-transfer rules on a standalone StatSet,
            /// then applies the corrupted-item spirit row, sets state 15 and returns true so the
            /// caller pauses before the armour stage.
            /// </summary>
            private bool TransferChecks()
            {
                SelfTest.Rows(new Mod[0]);
                StatSet stats = new StatSet();
                // Each transfer percentage multiplies a matching bonus: 0.4 × 50% spell damage
                // gives 20% attack damage, 0.4 × 20% cast speed gives 8% attack speed, 0.3 × 30%
                // max health gives 9% max eitr, and 1 × 50% block power gives 50% parry.
                stats.AddAll(new Mod[]
                {
                    SelfTest.Sx(Stat.ModifierTransferPct, 0.4f, Form.Native, new Subject[] { Subject.DamageBonuses, Subject.Attack }),
                    SelfTest.Sx(Stat.ModifierTransferPct, 0.4f, Form.Native, new Subject[] { Subject.CastSpeedBonuses, Subject.Attack }),
                    SelfTest.Sx(Stat.ModifierTransferPct, 0.3f, Form.Native, new Subject[] { Subject.HealthBonuses, Subject.OfEitr }),
                    SelfTest.Sx(Stat.ModifierTransferPct, 1f, Form.Native, new Subject[] { Subject.BlockPowerBonuses }),
                    SelfTest.Sx(Stat.DamagePct, 0.5f, Form.Inc, new Subject[] { Subject.Spell }),
                    SelfTest.Sx(Stat.CastSpeedPct, 0.2f, Form.Inc, new Subject[0]),
                    SelfTest.Sx(Stat.MaxHealthPct, 0.3f, Form.Inc, new Subject[0]),
                    SelfTest.Sx(Stat.BlockPowerPct, 0.5f, Form.Inc, new Subject[0])
                });
                float attackDamage = BossSigilPowers.AttackDamageGift(stats);
                float attackSpeed = BossSigilPowers.AttackSpeedGift(stats);
                float maxEitr = BossSigilPowers.MaxEitrGift(stats);
                float parry = BossSigilPowers.ParryGift(stats);
                SelfTest.Ex(Mathf.Abs(attackDamage - 0.2f) < 0.001f && Mathf.Abs(attackSpeed - 0.08f) < 0.001f && Mathf.Abs(maxEitr - 0.09f) < 0.001f && Mathf.Abs(parry - 0.5f) < 0.001f, string.Format("Kall: attack damage +{0:P0} (20%), attack speed +{1:P0} (8%), maximum eitr +{2:P0} (9%), parry bonus +{3:P0} (50%)", new object[] { attackDamage, attackSpeed, maxEitr, parry }));
                // The melee damage bonus must read the same 20% as the attack damage value above.
                float melee = CombatCategories.DamageBonus(CombatCategory.Melee, stats);
                SelfTest.Ex(Mathf.Abs(melee - 0.2f) < 0.001f, string.Format("the melee damage layer reads it: +{0:P0} (20% expected)", melee));
                // A +10% spirit damage row for each corrupted item equipped (Per 1). It stays
                // active until CompanionSpawn clears the rows after stage 17.
                SelfTest.Rows(new Mod[]
                {
                    new Mod(Stat.DamagePct, 0.1f, true)
                    {
                        From = AffixSource.CorruptedEquipped,
                        Per = 1f,
                        Overs = new Subject[] { Subject.Spirit }
                    }
                });
                this.current = SelfTest.W(0.3f);
                this.state = 15;
                return true;
            }

            /// <summary>
            /// Clears all rows, records whether a companion counted as near before any wolf exists,
            /// and spawns a wolf 3 m ahead. On success it pauses and resumes at 18; otherwise it
            /// records a failure and finishes.
            /// </summary>
            private bool CompanionSpawn()
            {
                SelfTest.Rows(new Mod[0]);
                this.companionBefore = Conditions.CompanionNear();
                this.wolf = SelfTest.RcSpawn("Wolf", ((Component)this.p).transform.position + this.forward * 3f, -this.forward);
                if (this.wolf != null)
                {
                    this.current = SelfTest.W(0.4f);
                    this.state = 18;
                    return true;
                }
                SelfTest.Ex(false, "no wolf");
                return this.Finish();
            }

            /// <summary>
            /// Final exit: it clears the player, drops all rows, restores god mode and prints the
            /// failure count from exBad with the captured errors, then returns false to end the
            /// enumeration.
            /// </summary>
            private bool Finish()
            {
                SelfTest.Clear(this.p);
                SelfTest.Rows(new Mod[0]);
                this.p.SetGodMode(true);
                SelfTest.Line("  sigilsv2b: " + ((SelfTest.exBad == 0) ? "OK" : (SelfTest.exBad + " FAIL(s)")) + "; errors: " + SelfTest.ErrStop());
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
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
                    return this.current;
                }
            }
        }

        private sealed partial class cei : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// afba holds the stage number; the constructor sets it and Dispose sets it to -2.
            /// </summary>
            private int afba;
            private object afbb;

            public Player p;
            private SelfTest.ro afbc;
            private int afbd;
            private Vector3 afbe;
            private PassiveTree.Encounters.Bases.Base afbf;
            private int afbg;
            private ZDO afbh;
            private Vector3 afbi;
            private PassiveTree.Encounters.Sigrid afbj;
            private string afbk;
            private string[] afbl;
            private string afbm;
            private Inventory afbn;
            private int afbo;
            private int afbp;
            private int afbq;
            private ZDOID afbr;
            private float afbs;

            [DebuggerHidden]
            public cei(int a)
            {
                this.afba = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                this.afbc = null;
                this.afbf = null;
                this.afbh = null;
                this.afbj = null;
                this.afbk = null;
                this.afbl = null;
                this.afbm = null;
                this.afbn = null;
                // Dispose drops every reference field and sets afba to -2.
                this.afba = -2;
            }
        }
    }
}
