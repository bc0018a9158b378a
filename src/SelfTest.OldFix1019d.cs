/*
 * Runs a scripted in-game self-test as a hand-written iterator: each MoveNext call does one step,
 * stores a value in wwy for the caller to read through Current, and sets wwx to the step that runs
 * next. It checks that the energy shield lets poison through while it absorbs slash, that Soul
 * Vessel clears poison and spirit damage, and that throwing a knife with a shield worn never takes
 * the shield off. Results pile up in wwz through fru, and Finish prints the tally and ends the
 * run. Rows and Clear set or reset the player's stat mods between steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;
using System.Linq;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bmr : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// Each case first sets wwx to -1, so a step that returns false leaves no step to
            /// resume.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                switch (wwx)
                {
                    case 0:
                    {
                        wwx = -1;
                        // Starts error capture and resets the problem count, so Finish reports
                        // only this run.
                        ErrStart();
                        wwz.bad = 0;
                        Clear(p);
                        Mod[] mods = new Mod[1]
                        {
                            new Mod(Stat.ShieldFlat, 200f)
                            {
                                Form = Form.Flat
                            }
                        };
                        // Applies 200 flat shield and returns, so the next step runs after the
                        // W(0.4f) value is handed to the caller.
                        Rows(mods);
                        wwy = W(0.4f);
                        wwx = 1;
                        return true;
                    }
                    case 1:
                    {
                        wwx = -1;
                        // Fills the shield first so it holds enough to soak the whole 20 slash.
                        EnergyShield.Current = EnergyShield.Max;
                        HitData hit2 = new HitData();
                        hit2.m_damage.m_poison = 30f;
                        hit2.m_damage.m_slash = 20f;
                        float num2 = EnergyShield.Current;
                        EnergyShield.Absorb(hit2);
                        float num3 = EnergyShield.Current;
                        // Expected: poison stays 30, slash drops to 0, and the shield falls by 20.
                        // For example, a 200 shield should read 180 afterwards, within 0.5.
                        fru(Mathf.Abs(hit2.m_damage.m_poison - 30f) < 0.01f && hit2.m_damage.m_slash < 0.01f && Mathf.Abs(num2 - num3 - 20f) < 0.5f, $"t1394 30 poison + 20 slash on a {num2:0} shield: poison through {hit2.m_damage.m_poison:0.#}, slash through {hit2.m_damage.m_slash:0.#}, shield spent {num2 - num3:0.#} (expected 30, 0, 20)", ref wwz);
                        // Keeps the shield and adds Soul Vessel for the next step's damage check.
                        Rows(new Mod(Stat.ShieldFlat, 200f)
                        {
                            Form = Form.Flat
                        }, new Mod(Stat.SoulVessel, 1f));
                        wwy = W(0.4f);
                        wwx = 2;
                        return true;
                    }
                    case 2:
                    {
                        wwx = -1;
                        HitData hit = new HitData();
                        hit.m_damage.m_poison = 30f;
                        hit.m_damage.m_spirit = 10f;
                        // Calls Character's ApplyDamage through reflection with the player as
                        // target, so the hit takes the full damage path. The test then reads the
                        // same HitData to see what is left.
                        AccessTools.Method(typeof(Character), "ApplyDamage", (Type[])null, (Type[])null).Invoke(p, new object[4] { hit, true, false, HitData.DamageModifier.Normal });
                        fru(hit.m_damage.m_poison < 0.01f && hit.m_damage.m_spirit < 0.01f, $"t1394 Soul Vessel: poison left {hit.m_damage.m_poison:0.#}, spirit left {hit.m_damage.m_spirit:0.#} (expected 0, 0)", ref wwz);
                        // Drops all mods and empties the shield, so the knife test starts with no
                        // shield left over from these checks.
                        Rows();
                        EnergyShield.Current = 0f;
                        Clear(p);
                        Rows(new Mod(Stat.ThrownReturnOnImpact, 1f), new Mod(Stat.KnifeAltThrow, 1f));
                        wwy = W(0.4f);
                        wwx = 3;
                        return true;
                    }
                    case 3:
                        wwx = -1;
                        wxa = GiveRaw(p, "KnifeFlint");
                        wxb = GiveRaw(p, "ShieldWood");
                        // If either item can't be given, the run is skipped. Finish still prints
                        // the summary, and returning false ends the iteration.
                        if (wxa == null || wxb == null)
                        {
                            Line("  t1388: SKIP, no knife or shield");
                            Finish();
                            return false;
                        }
                        // Wields the knife first and equips the shield one step later, so both are
                        // worn before the throw.
                        wwy = Wield(p, wxa, 4f);
                        wwx = 4;
                        return true;
                    case 4:
                        wwx = -1;
                        p.EquipItem(wxb);
                        wwy = W(0.6f);
                        wwx = 5;
                        return true;
                    case 5:
                    {
                        wwx = -1;
                        // Records whether the shield was on before the throw; case 8 compares it
                        // with the state after.
                        wxc = p.IsItemEquiped(wxb);
                        Vector3 dir = RcOpen(p, 12f);
                        // Spawns the target 6 m away in the open direction, facing back toward the
                        // player.
                        wxd = RcSpawn("Greyling", p.transform.position + dir * 6f, -dir);
                        if (wxd != null)
                        {
                            // High health and a disabled AI keep the target alive and still for
                            // the whole throw window.
                            wxd.SetMaxHealth(5000f);
                            wxd.SetHealth(5000f);
                            MonsterAI component = wxd.GetComponent<MonsterAI>();
                            if (component != null)
                            {
                                component.enabled = false;
                            }
                        }
                        wwy = W(0.4f);
                        wwx = 6;
                        return true;
                    }
                    case 6:
                        wwx = -1;
                        // Stamina is topped up so the attack isn't refused for lack of it. wxe
                        // keeps whether StartAttack began the attack.
                        p.AddStamina(999f);
                        wxe = p.StartAttack(null, true);
                        wxf = false;
                        wxg = 0f;
                        return WatchFlight();
                    case 7:
                        wwx = -1;
                        // The flag latches: one poll with the shield off fails the test, even if
                        // it comes back on later.
                        if (!p.IsItemEquiped(wxb))
                        {
                            wxf = true;
                        }
                        // The time adds 0.1 per poll, so with the 4 s limit the flight is sampled
                        // about 40 times.
                        wxg += 0.1f;
                        return WatchFlight();
                    case 8:
                        wwx = -1;
                        // Passes only if the shield was worn before, the throw started, the shield
                        // never came off, and it is still worn. The knife's state is printed for
                        // reference only.
                        fru(wxc && wxe && !wxf && p.IsItemEquiped(wxb), $"t1388 knife thrown with a shield: shield worn before {wxc}, throw started {wxe}, ever off during the flight {wxf}, worn after {p.IsItemEquiped(wxb)}, knife back {p.IsItemEquiped(wxa)} (expected True, True, False, True)", ref wwz);
                        if (wxd != null)
                        {
                            // Destroys the target through ZNetScene, then clears the field so
                            // nothing points at it.
                            ZNetScene.instance.Destroy(wxd.gameObject);
                        }
                        wxd = null;
                        Finish();
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Picks the next step from the time so far: under 4 s it polls again in 0.1 s (step
            /// 7), otherwise it waits 1 s and then checks (step 8).
            /// </summary>
            private bool WatchFlight()
            {
                if (wxg < 4f)
                {
                    wwy = W(0.1f);
                    wwx = 7;
                    return true;
                }
                wwy = W(1f);
                wwx = 8;
                return true;
            }

            /// <summary>
            /// Shared end for both the normal path and the skip path, so mods, items, and the
            /// summary are always handled the same way.
            /// </summary>
            private void Finish()
            {
                Rows();
                Clear(p);
                wxa = null;
                wxb = null;
                List<Vector2> recent = BlightSpawner.Recent();
                // Turns each remembered mist spot into "x,y" rounded to whole numbers, joined with
                // "; ".
                string spots = string.Join("; ", recent.Select(v => v.x.ToString("0") + "," + v.y.ToString("0")).ToArray());
                Line($"  t1387 mists remembered: {recent.Count} [{spots}]");
                float spawnMin = Tunables.Of("blight.spawn-min");
                float spawnStep = Tunables.Of("blight.spawn-step");
                // Only checks that the step and the gap are positive. The printed ring radius for
                // week 5 is spawn-min + 5 × spawn-step; for example, 100 and 20 give 200 m.
                fru(spawnStep > 0f && Tunables.Of("blight.spawn-gap") > 0f, $"t1387 ring: week 0 from {spawnMin:0} m, week 5 from {spawnMin + 5f * spawnStep:0} m, gap to recent mists {Tunables.Of("blight.spawn-gap"):0} m (expected growing ring, gap > 0)", ref wwz);
                // Prints OK when fru logged no problems, otherwise the count of problems.
                Line("  fix1019d: " + (wwz.bad == 0 ? "OK" : wwz.bad.ToString() + " problem(s)"));
                Line("  errors: " + ErrStop());
            }

            /// <summary>
            /// Hands back whatever the last step stored in wwy.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return wwy;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // The steps can't be rewound, because state lives in fields that earlier steps
                // changed.
                throw new NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return wwy;
                }
            }
        }

        private sealed partial class bmt : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
        {
            /// <summary>
            /// Step counter for this enumerator; the constructor sets it from its argument.
            /// </summary>
            private int wxk;
            private object wxl;

            /// <summary>
            /// The player the steps act on; it is public so it can be set after construction.
            /// </summary>
            public Player p;

            private akt wxm;

            private aks wxn;

            private aku wxo;

            private int wxp;

            private float wxq;

            private MethodInfo wxr;

            private GameObject wxs;

            private Inventory wxt;

            private int wxu;

            private PlayerController wxv;

            private bool wxw;

            private Gate wxx;

            private float[] wxy;

            private float[] wxz;

            private Harmony wya;

            private Vector3 wyb;

            private string wyc;

            private Mod wyd;

            private Mod wye;

            private ItemDrop.ItemData wyf;

            private ItemDrop.ItemData wyg;

            private float wyh;

            private float wyi;

            private float wyj;

            /// <summary>
            /// Only stores the starting step; no other fields are set here.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public bmt(int a)
            {
                wxk = a;
            }

            /// <summary>
            /// Clears every reference field so the enumerator no longer holds on to players,
            /// objects, items, or patches, and sets the step to -2.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                wxm = default(akt);
                wxn = null;
                wxo = null;
                wxr = null;
                wxs = null;
                wxt = null;
                wxv = null;
                wxy = null;
                wxz = null;
                wya = null;
                wyc = null;
                wyd = default(Mod);
                wye = default(Mod);
                wyf = null;
                wyg = null;
                wxk = -2;
            }
        }
    }
}
