/*
 * Checks class access by comparing what Subclasses reports against the PublicSix and SubscriberSix
 * lists and ClassTrees, and collects every mismatch as a FAIL line. It reaches Link's private
 * static "open" gate set through reflection and edits that set in place to simulate gates being
 * closed, partly open and fully open. It also temporarily rewrites the player's "pt.path" custom
 * data. ErrStart opens an error capture at the start and ErrStop reports it at the end.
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
        static IEnumerator AscAccessStep(Player p)
        {
            ErrStart();
            int bad = 0;

            // Every failed check calls Bad, which adds to the local count that the closing summary
            // prints, so a run with one or more failures never reports OK.
            void Bad(string what)
            {
                bad++;
                Line("  FAIL: " + what);
            }

            Line("  build: release, classes on");

            // 1) the medallion ring shows the twelve classes
            var shown = Subclasses.Shown;
            var ids = shown.Select(d => d.Key).ToList();
            // The ring check passes only if exactly 12 classes are shown and every key from both
            // lists is among them.
            var six = Enumerable.ToList(PublicSix.Concat(SubscriberSix));
            if (shown.Count != 12 || !six.All(ids.Contains)) Bad($"medallion ring: {shown.Count} classes ({string.Join(AgComma, ids.ToArray())}) (expected the 12)");

            // 2) nothing enabled in the admin that has no code behind it
            var noCode = ClassTrees.All.Where(t => Subclasses.Find(t.Key) == null).Select(t => t.Key).ToArray();
            if (noCode.Length != 0) Bad($"classes enabled in the admin without code: {(noCode.Length == 0 ? AgNone : string.Join(AgComma, noCode))} (expected none)");

            // 3) the base class comes from the caption, not from the label
            if (Subclasses.PathOf(Subclasses.Find("asc-venom-keeper")) is not "trickster") Bad($"Serpent Keeper's base class from the admin caption: {Subclasses.PathOf(Subclasses.Find("asc-venom-keeper"))} (expected trickster)");

            // 4) a tree per class, with nodes
            var treed = six.Select(k => (k, n: ClassTrees.Of(k)?.Nodes.Count ?? 0)).ToList();
            if (!treed.All(t => t.n > 0)) Bad("class trees: " + string.Join(AgComma, treed.Select(t => $"{t.k} {t.n}").ToArray()) + " (expected nodes for all 12)");

            // the Link's gate set is changed for the checks and put back at the end
            var open = typeof(Link).GetField("open", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as HashSet<string>;
            // If the field is missing or is not a HashSet<string>, the as cast gives null and the
            // step reports once and ends here.
            if (open == null)
            {
                Bad("Link's open gate set not found");
                Line("  ascaccess: " + bad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            else
            {
                // The copy is taken before any change, so the finally block can restore Link's
                // gates even when a check throws.
                var kept = new HashSet<string>(open);
                // TryGetValue leaves before null when no path is stored, and the restore below
                // then removes the key instead of storing null.
                p.m_customData.TryGetValue("pt.path", out var before);
                try
                {
                    // 5) all gates closed: only the public six are usable, and the subscriber six show a lock line
                    open.Clear();
                    var usableNow = shown.Where(Subclasses.Allowed).Select(d => d.Key).ToList();
                    if (usableNow.Count != 6 || !PublicSix.All(usableNow.Contains)) Bad($"without PoV Link: usable {usableNow.Count} ({string.Join(AgComma, usableNow.ToArray())}) (expected the public six)");
                    // d?.Key keeps the listing alive for a key that Find cannot resolve; each
                    // locked class must still give a non-empty lock line.
                    var locked = SubscriberSix.Select(Subclasses.Find).Select(d => (d?.Key, Subclasses.Locked(d))).ToList();
                    if (!locked.All(l => !string.IsNullOrEmpty(l.Item2))) Bad("locked: " + string.Join("; ", locked.Select(l => l.Item1 + ": " + l.Item2).ToArray()) + " (expected a line for each of the six)");
                    if (!PublicSix.All(k => Subclasses.Allowed(Subclasses.Find(k)))) Bad("the public six are open without PoV Link");

                    // 6) the subscriber gates faked open: all twelve
                    foreach (var k in SubscriberSix) open.Add(Subclasses.GateOf(Subclasses.Find(k)));
                    var openNow = shown.Where(Subclasses.Allowed).Select(d => d.Key).ToList();
                    if (openNow.Count != 12 || !SubscriberSix.All(k => Subclasses.Allowed(Subclasses.Find(k)))) Bad($"gates open (faked): open {openNow.Count} (expected 12)");

                    // 7) only the Berserker's gate open: the public six and the Berserker
                    open.Clear();
                    open.Add(Subclasses.GateOf(Subclasses.Find("asc-berserker")));
                    var open2 = shown.Where(Subclasses.Allowed).Select(d => d.Key).ToList();
                    // For example, the public six plus the Berserker make 7, and asc-mead-reaver
                    // must stay out, which shows that one gate opens only its own class.
                    if (open2.Count != 7 || !open2.Contains("asc-berserker") || open2.Contains("asc-mead-reaver")) Bad($"only class.asc-berserker open: usable {open2.Count} (expected 7, Berserker in, Mead Jarl out)");

                    // 8) all gates open, the path decides: three classes for a Dreng, the Steelskaldr for a Warden; the previous path is put back afterwards
                    open.Clear();
                    foreach (var k in SubscriberSix) open.Add(Subclasses.GateOf(Subclasses.Find(k)));
                    p.m_customData["pt.path"] = "dreng";
                    // With every gate open, Usable differs from Allowed only by the path, so a
                    // Dreng must get exactly the three listed classes.
                    var dreng = shown.Where(Subclasses.Usable).Select(d => d.Key).ToList();
                    var draft = Subclasses.Find("asc-marksman-draft");
                    if (dreng.Count != 3 || !new[] { "jotun_heir", "asc-berserker", "asc-mead-reaver" }.All(dreng.Contains)) Bad("path Dreng, all gates open: usable " + string.Join(AgComma, dreng.ToArray()) + " (expected Jotun Heir, Berserker, Mead Jarl)");
                    p.m_customData["pt.path"] = "warden";
                    if (!Subclasses.Usable(Subclasses.Find("asc-forge-master"))) Bad("path Warden: the Steelskaldr is usable");
                    p.m_customData["pt.path"] = "dreng";
                    // Locked may return null, so ?? "" lets Contains run; the lock line must name
                    // the Wanderer path.
                    if (Subclasses.Usable(draft) || !(Subclasses.Locked(draft) ?? "").Contains("Wanderer")) Bad($"Dusk Marksman for a Dreng: usable {Subclasses.Usable(draft)}, lock line «{Subclasses.Locked(draft)}» (expected False, the Wanderer path)");

                    // 9) classes per path
                    var perPath = shown.GroupBy(d => Subclasses.PathOf(d) ?? "-").Select(g => $"{g.Key} {g.Count()}").ToArray();
                    Line("  classes per path: " + string.Join(AgComma, perPath));
                }
                finally
                {
                    if (before != null) p.m_customData["pt.path"] = before;
                    else p.m_customData.Remove("pt.path");
                    // The set is cleared and refilled instead of replaced, so Link keeps the same
                    // instance it reads from.
                    open.Clear();
                    foreach (var k in kept) open.Add(k);
                }
            }

            yield return null;
            Line("  ascaccess: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            // ErrStop closes the capture begun by ErrStart and prints its result after the step's
            // own summary.
            Line("  errors: " + ErrStop());
        }
    }
}
