/*
 * Drives the analytics counters through four scripted activities and logs what each one counted.
 * AnalyticsStep reaches Link's private open set by reflection, adds the analytics channel, drains
 * anything pending and clears anSeen. In a finally it drains again and removes the channel only if
 * it was not open before. AnDump drains Link, prints that batch under a label and adds it into
 * anSeen, which the step checks for key count and key shape.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        static void AnDump(string what)
        {
            // what has been counted since the last drain, added to the step's tally
            var now = Link.Drain();
            // Counts add to what anSeen already holds for the key, so 2 then 3 gives 5.
            foreach (var kv in now) anSeen[kv.Key] = (anSeen.TryGetValue(kv.Key, out var y) ? y : 0) + kv.Value;
            Line("  [" + what + "] " + (now.Count == 0 ? "(nothing counted)"
                : string.Join(", ", now.OrderBy(kv => kv.Key, System.StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value))));
        }

        static IEnumerator AnalyticsStep(Player p)
        {
            if (nt == null) nt = new StringBuilder();
            // The output base is set only once, falling back to pov-newtry under the config path
            // when Out is empty.
            if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? System.IO.Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            p.SetGodMode(true);
            ErrStart();
            var open = Traverse.Create(typeof(Link)).Field("open").GetValue<HashSet<string>>();
            if (open == null) { Line("  ! Link journal not reachable"); }
            else
            {
                // had remembers whether analytics was already open, so the finally removes only
                // what the step added.
                bool had = open.Contains("analytics");
                open.Add("analytics");
                Link.Drain();
                anSeen.Clear();
                try
                {
                    Line("  play minutes so far " + RuneStats.PlayMinutes.ToString("0.0") + ", kills counted " + RuneStats.Kills);
                    Clear(p);
                    yield return Safe("vein mining", AnMine(p));
                    Clear(p);
                    yield return Safe("rune craft at the runecarver", AnCraft(p));
                    Clear(p);
                    yield return Safe("crafting with runes, sigil, disenchant", AnApply(p));
                    Clear(p);
                    yield return Safe("kills per rune drop", AnKills(p));
                    Line("  play minutes now " + RuneStats.PlayMinutes.ToString("0.0"));
                    // Each key must be 1 to 48 letters, digits, underscores, dots or hyphens; any
                    // other key prints SOME DO NOT FIT.
                    Line("  keys seen in the step: " + anSeen.Count + " (server takes up to 64 per beat; each key <= 48 chars: "
                        + (anSeen.Keys.All(k => k.Length <= 48 && Regex.IsMatch(k, "\\A[A-Za-z0-9_.\\-]{1,48}\\z")) ? "all fit" : "SOME DO NOT FIT") + ")");
                    var d = p.m_customData;
                    Line("  state: " + string.Join(", ", new[] { "pt.an.play", "pt.an.kills", "pt.an.drop", "pt.an.craft", "pt.an.held" }
                        .Select(k => k + "=" + (d.TryGetValue(k, out var x) ? x : "-"))));
                }
                finally
                {
                    Link.Drain();
                    if (!had) open.Remove("analytics");
                    Clear(p);
                }
                Line("  errors: " + ErrStop());
                // A failed write of the collected text is swallowed, so it cannot end the step.
                try { System.IO.File.WriteAllText(ntBase + "-analytics.txt", nt.ToString()); } catch {}
            }
        }
    }
}
