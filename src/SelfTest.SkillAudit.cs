/*
 * Coroutine that runs a combat-skill audit: it resets the player, passes two flat eitr and stamina
 * mods to Rows, turns on god mode, then yields to ToArena, GbOpenGround and AuditSpot in that
 * order before pinning the time of day and weather. It then narrows ShowList by the range argument
 * and runs audit.aayg once or twice per remaining item. Per-run state lives on the bgc object and
 * in the static acBad counter. A finally block undoes every override, and the last line reports
 * the failure count and the error text collected since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// range takes group or id words joined by '+' or ',', a comma list of 1-based numbers, or
        /// a dash span such as "5-9"; null or empty runs every item, and live shows each item by
        /// name with a wait instead of the plain pass.
        /// </summary>
        private static IEnumerator SkillAuditStep(Player p, string range, bool live = false) {
            bgc audit = new bgc();
            audit.p = p;
            audit.live = live;
            ErrStart();
            // Reset here so the closing summary counts only this run's failures.
            acBad = 0;
            Clear(audit.p);
            Rows(new Mod[]
            {
                new Mod(Stat.MaxEitrFlat, 600f, false),
                new Mod(Stat.MaxStaminaFlat, 500f, false)
            });
            audit.p.SetGodMode(true);
            yield return ToArena(audit.p);
            yield return GbOpenGround(audit.p);
            yield return AuditSpot(audit.p);
            ShowSweep(audit.p, true);
            EnvMan env = EnvMan.instance;
            // Saved before the overrides below so the finally block can put them back.
            bool oldDebugTimeOfDay = (env != null && env.m_debugTimeOfDay);
            float oldDebugTime = ((env != null) ? env.m_debugTime : 0.5f);
            if (env != null) {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.45f;
                env.SetForceEnvironment("Clear");
            }
            CameraEffects effects = CameraEffects.instance;
            if (effects != null) {
                effects.SetMotionBlur(false);
                effects.SetDof(false);
            }
            // Disabled for the whole run and re-enabled in the finally block.
            PlayerController controller = audit.p.GetComponent<PlayerController>();
            if (controller != null) {
                controller.enabled = false;
            }
            PassiveTree.Gems.GemPlayer.CombatLockOff = true;
            // Captured after the arena yields, so these hold the audit position, not the starting
            // one.
            audit.spot = audit.p.transform.position;
            audit.facing = audit.p.transform.rotation;
            List<ShowItem> items = ShowList();
            int first = 0;
            int last = items.Count - 1;
            // A first character that is not a digit selects word mode; ids gather in a HashSet, so
            // overlapping groups add each item once, and the filter keeps ShowList order.
            if (!string.IsNullOrEmpty(range) && !char.IsDigit(range[0])) {
                HashSet<string> ids = new HashSet<string>();
                string[] words = range.Split(new char[]
                {
                    '+',
                    ','
                });
                for (int k = 0; k < words.Length; k++) {
                    string w = words[k];
                    if (w == "hands") {
                        ids.UnionWith(PassiveTree.Gems.HandSkills.All);
                    }
                    else if (w == "ranged") {
                        ids.UnionWith(PassiveTree.RangedGroup.RangedSkills.All);
                    }
                    else if (w == "ravens") {
                        ids.UnionWith(PassiveTree.Ravens.RavenGems.All);
                    }
                    else if (items.Any((ShowItem x) => x.Def.Id == w)) {
                        ids.Add(w);
                    }
                    else {
                        foreach (ShowItem showItem in items) {
                            if (showItem.Def.Id.Contains(w)) {
                                ids.Add(showItem.Def.Id);
                            }
                        }
                    }
                }
                items = (from x in items
                         where ids.Contains(x.Def.Id)
                         select x).ToList<ShowItem>();
                // Nulling range makes the number branches below skip.
                range = null;
            }
            // A comma list picks 1-based positions: "3,7" keeps indices 2 and 6, and an unparsable
            // entry maps to -1, which matches no item; a lone number has no comma and falls
            // through to the span branch.
            if (!string.IsNullOrEmpty(range) && range.Contains(",")) {
                HashSet<int> keep = new HashSet<int>(range.Split(new char[]
                {
                    ','
                }).Select(delegate (string x) {
                    int number;
                    return int.TryParse(x, out number) ? (number - 1) : -1;
                }));
                items = items.Where((ShowItem x, int i) => keep.Contains(i)).ToList<ShowItem>();
                range = null;
            }
            // Recomputed because the filters above may have shrunk the list.
            last = items.Count - 1;
            // "5-9" gives first 4 and last 8; "5" leaves last at the end of the list. A failed
            // parse writes 0, so a bad start clamps to 0, while a bad end gives last -1 and the
            // loop runs nothing.
            if (!string.IsNullOrEmpty(range)) {
                string[] bounds = range.Split(new char[]
                {
                    '-'
                });
                int.TryParse(bounds[0], out first);
                if (bounds.Length > 1) {
                    int.TryParse(bounds[1], out last);
                    last = last - 1;
                }
                first = Mathf.Max(0, first - 1);
                last = Mathf.Min(items.Count - 1, last);
            }
            audit.foes = new List<Character>();
            audit.extras = new List<Character>();
            audit.burst = new HashSet<string>
            {
                "tech-axe-throw",
                "tech-club-throw",
                "tech-dagger-throw",
                "tech-shield-throw",
                "tech-steel-splinters",
                "tech-fan-of-knives",
                "tech-javelin-burst"
            };
            audit.far = new HashSet<string>
            {
                "tech-axe-throw",
                "tech-club-throw",
                "tech-dagger-throw",
                "tech-shield-throw",
                "tech-steel-splinters",
                "tech-fan-of-knives",
                "tech-javelin-burst",
                "tech-haul",
                "tech-shield-charge"
            };
            try {
                for (int index = first; index <= last; index++) {
                    ShowItem item = items[index];
                    // Index 0 with id "tech-quake" gives "01-tech-quake", with a two-digit,
                    // 1-based prefix.
                    string tag = (index + 1).ToString("00") + "-" + item.Def.Id;
                    Line(string.Format("== {0} {1} ({2}): {3}, {4}", new object[]
                    {
                        index + 1,
                        item.Def.Id,
                        PassiveTree.Gems.GemCatalog.Name(item.Def),
                        item.Staff ? ("staff " + item.StaffWord) : string.Join("+", item.Gear),
                        (item.Block ? "block+alt" : (item.Alt ? "alt" : (item.Hold ? "hold" : "attack")))
                    }));
                    // Live mode shows "3/12 name" and waits ArenaFlat in place of the plain pass;
                    // outside live mode staff items skip the plain pass.
                    if (audit.live) {
                        audit.p.Message(MessageHud.MessageType.Center, string.Format("{0}/{1}  {2}", index + 1, items.Count, PassiveTree.Gems.GemCatalog.Name(item.Def)), 0, null);
                        yield return W(ArenaFlat);
                    }
                    else if (!item.Staff) {
                        yield return audit.aayg(item, false, 1.6f, new float[]
                        {
                            0.7f
                        }, tag + "-plain");
                    }
                    // Burst ids get a list built from ArenaBumpsMax and LumShare, quake gets its
                    // own eight steps, and every other skill gets a list rising from 0.35 to 4.
                    float[] bumps = audit.burst.Contains(item.Def.Id) ? (new float[]
                    {
                        ArenaBumpsMax,
                        0.4f,
                        0.5f,
                        0.6f,
                        0.7f,
                        0.8f,
                        LumShare,
                        1f
                    }) : ((item.Def.Id == "tech-quake") ? new float[]
                    {
                        0.2f,
                        0.35f,
                        0.5f,
                        0.65f,
                        0.8f,
                        1.3f,
                        1.8f,
                        2.6f
                    } : new float[]
                    {
                        0.35f,
                        0.7f,
                        1.05f,
                        1.4f,
                        1.9f,
                        2.5f,
                        3.2f,
                        4f
                    });
                    // Every selected item gets this pass, in live mode too.
                    yield return audit.aayg(item, true, 5f, bumps, tag);
                }
            }
            finally {
                // Foes are removed first, before the player and board state are reset.
                GbKill(audit.foes.ToArray());
                Clear(audit.p);
                // The board is set to a fresh state first, then Invalidate and SchemeChanged run
                // in that order.
                PassiveTree.Gems.GemPlayer.TestSet(PassiveTree.Gems.BoardState.Fresh());
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                PassiveTree.Gems.GemPlayer.CombatLockOff = false;
                if (controller != null) {
                    controller.enabled = true;
                }
                // The test hooks that passes may have set are cleared one by one.
                PassiveTree.Gems.SpellGems.TestAim = null;
                RecallThrow.TestHold = false;
                Rows(Array.Empty<Mod>());
                GbKill(audit.extras.ToArray());
                Cyclone.TestHold = false;
                FlurryOfSteel.TestHold = false;
                ShieldOps.TestHold = false;
                PassiveTree.Gems.TorchBreath.TestHold = false;
                PassiveTree.Gems.ResonatingShield.TestHold = false;
                audit.p.m_secondaryAttack = false;
                PassiveTree.Ravens.RavenGems.ShowEnd();
                // The saved debug time flag and value are written back, and the forced environment
                // is set again.
                if (env != null) {
                    env.m_debugTimeOfDay = oldDebugTimeOfDay;
                    env.m_debugTime = oldDebugTime;
                    env.SetForceEnvironment("");
                }
                if (effects != null) {
                    // Camera settings are reapplied as a whole rather than switching blur and
                    // depth of field back one at a time.
                    effects.ApplySettings();
                }
                if (audit.live) {
                    audit.p.Message(MessageHud.MessageType.Center, "Showcase done", 0, null);
                }
            }
            // Reached only when the iterator runs to the end; zero failures prints "OK", three
            // prints "3 FAIL(s)", and ErrStop closes the ErrStart call made at the top.
            Line("  skillaudit: " + ((acBad == 0) ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }
    }
}
