/*
 * Two coroutine self-tests drive the in-game wiki through the tree screen. Wiki1109 renders every
 * wiki term in three languages and checks for leftover placeholders and unresolved links, then
 * opens the wiki from the tree window's PovWiki button and probes one word per language. Wiki1125
 * covers search: index and typing cost, ranking, marks in result rows and opened pages, link
 * clicks, clearing, Cyrillic, unaccented French, two-word and missed queries. Both follow the same
 * order: ErrStart, reset run.bad, record results with Check, wait with W so the UI settles, then
 * reset L.Force, reload, close the tree window and report ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // the wiki: every article in all three languages, the button on the
        // tree screen, and a word found in every language.
        static IEnumerator Wiki1109()
        {
            // WikiRun carries the state that Probe shares with this coroutine: the tree root, the
            // wiki window and the count of failed checks.
            var run = new WikiRun();
            ErrStart();
            run.bad = 0;
            // Each language is forced and reloaded before its terms are walked, so Wiki.Full
            // renders the text in that language.
            foreach (string lang in new[] { "english", "russian", "turkish" })
            {
            L.Force = lang;
            L.Reload();
            int raw = 0, dead = 0, longs = 0;
            string rawSample = "", linkText = "";
            foreach (Wiki.Term t in Wiki.Terms)
            {
                // Terms whose key contains a colon are left out of both checks.
                if (t.Key.IndexOf(':') >= 0) { continue; }
                string f = Wiki.Full(t);
                // Long parts are only counted for the report; they never fail the check.
                if (!string.IsNullOrEmpty(t.Long)) { longs += 1; }

                // raw placeholders that survived substitution
                Match m = Regex.Match(f, @"\{=?[a-zA-Z][^}]*\}");
                // The pattern needs a letter right after the brace or after "{=", so "{=x}" and
                // "{name}" count as raw but "{0}" does not; only the first hit is kept as a
                // sample.
                if (m.Success) { raw += 1; if (rawSample.Length == 0) { rawSample = t.Key + " " + m.Value; } }

                // every link lands somewhere
                foreach (Match lm in Regex.Matches(f, "<link=\"([^\"]+)\""))
                {
                    string target = lm.Groups[1].Value;
                    // "defences" is accepted as a target without any lookup.
                    if (target == "defences") { continue; }
                    // A target is dead only when the wiki has no term for it,
                    // StatText.Scale(target, null) returns null, and it has no colon.
                    if (Wiki.Find(target) == null && StatText.Scale(target, null) == null && !target.Contains(":"))
                    { dead += 1; if (linkText.Length == 0) { linkText = t.Key + " -> " + target; } }
                }
            }
            // A language passes only when both raw placeholders and dead links are zero.
            run.Check(lang + " records", raw == 0 && dead == 0,
                string.Format("long parts {0}, raw placeholders {1} ({2}), dead links {3} ({4})", longs, raw, rawSample, dead, linkText));
            }
            // English is restored before the window part, so the probes below start from English.
            L.Force = "english"; L.Reload();

            // Toggle is called only when the window is closed, because toggling an open window
            // would shut it; the 0.8 s wait lets the layout build.
            UI.TreeWindow.Ensure();
            if (!UI.TreeWindow.IsOpen) { UI.TreeWindow.Instance.Toggle(); }
            yield return W(0.8f);
            run.root = UI.TreeWindow.Instance.Root;
            // The search includes inactive children, so a hidden button is still found by its
            // name.
            Button book = run.root.GetComponentsInChildren<Button>(true)
                .FirstOrDefault(b => b.name == "PovWiki");
            run.Check("button on the tree screen", book != null, book != null
                ? book.GetComponentInChildren<TextMeshProUGUI>(true)?.text : "no PovWiki button");
            // The null-conditional call means a missing button does not throw; the open-window
            // check below then fails and ends the run.
            book?.onClick.Invoke();
            yield return W(0.6f);
            run.w = UI.WikiWindow.Instance;
            // The early exit still clears the forced language, closes the tree window and ends
            // error capture, so the next test starts clean.
            if (run.w == null || !UI.WikiWindow.IsOpen)
            {
                Line("  ! wiki1109: window did not open  ! FAIL");
                L.Force = ""; L.Reload();
                UI.TreeWindow.Instance.Close();
                Line("  errors: " + ErrStop());
                yield break;
            }
            // The window's first child is treated as its frame, and its rect decides the
            // portrait-shape check.
            RectTransform shape = run.w.transform.GetChild(0) as RectTransform;
            run.Check("taller than wide", shape.rect.height > shape.rect.width,
                shape.rect.width + "x" + shape.rect.height);

            // each language: a word from that file brings up its page at full size
            (string, string, string, string)[] probes =
            {
                ("english", "incoming-damage", "armour",  "armor"),
                ("russian", "outgoing-damage", "броня",   "armor"),
                ("turkish", "incoming-damage", "zırh",    "armor"),
            };
            foreach ((string lang, string word, string expect, string term) in probes)
            {
                // Yielding the Probe coroutine runs its waits inside this one; each tuple gives
                // language, typed word, expected text and term key.
                yield return run.Probe(lang, word, expect, term);
            }
            UI.WikiWindow.Hide();
            // One frame passes before IsOpen is read, so the hide has taken effect.
            yield return null;

            run.Check("close", !UI.WikiWindow.IsOpen, "window closed");

            // An empty Force clears the override before the tree window closes.
            L.Force = ""; L.Reload();
            UI.TreeWindow.Instance.Close(); yield return W(0.3f);
            // run.bad counts failed checks, so any nonzero value is reported as that many
            // problems.
            Line("  wiki1109: " + (run.bad == 0 ? "OK" : (run.bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }

        // Search finds the words inside a page, in any language, marks them in
        // the result rows and in the opened page; a miss shows no rows.
        const string Ink = "<color=#1B1305>";

        static IEnumerator Wiki1125()
        {
            var run = new SearchRun();
            ErrStart();
            run.bad = 0;
            // The run keeps the marking colour tag; later checks look for it in text to tell
            // marked output from plain.
            run.Ink = Ink;
            UI.TreeWindow.Ensure();
            if (!UI.TreeWindow.IsOpen) { UI.TreeWindow.Instance.Toggle(); }
            yield return W(0.8f);
            run.root = UI.TreeWindow.Instance.Root;

            // english: "burning" in titles and in bodies
            run.w = null;
            // run.w is cleared first, and the code after OpenIn relies on that call setting it.
            yield return run.OpenIn("english");
            // Forgetting the index makes the first timed search include the index build; only the
            // average of the next 20 must stay at or under 3 ms, e.g. 60 ms in total gives 3 and
            // passes.
            Wiki.ForgetSearchIndex();
            var we = Stopwatch.StartNew();
            var hits = Wiki.Search("burning", 60);
            long first = we.ElapsedMilliseconds;
            we.Restart();
            for (int i = 0; i < 20; i++) { Wiki.Search("burning", 60); }
            long next = we.ElapsedMilliseconds / 20;
            run.Check("index cost", next <= 3, hits.Count + " results; first search " + first + " ms incl. build, later search " + next + " ms");

            we.Restart();
            // The query is typed in capitals to test case folding; the timer spans the assignment
            // and a forced canvas update and must stay under 40 ms.
            run.w.SearchBox.text = "burning".ToUpperInvariant();
            Canvas.ForceUpdateCanvases();
            long typed = we.ElapsedMilliseconds;
            run.Check("typing cost", typed < 40, "one keystroke with " + run.w.ResultCount + " rows: " + typed + " ms");
            yield return W(0.3f);

            var res = run.w.ResultRows.ToList();
            // The title match "burn" must outrank every row that only has the word in its body.
            run.Check("title first", run.w.FirstResultKey == "burn", "first " + run.w.FirstResultKey + ", " + res.Count + " rows");
            // A row counts as body-only when neither the shown title nor any form contains
            // "burning"; null Forms are treated as an empty list.
            var bodyOnly = res.Where(r => { Wiki.Term t = Wiki.Find(r.Key);
                return t.Shown.IndexOf("burning", StringComparison.OrdinalIgnoreCase) < 0 &&
                    (t.Forms ?? new string[0]).All(f => f.IndexOf("burning", StringComparison.OrdinalIgnoreCase) < 0); }).ToList();
            run.Check("body-only results", bodyOnly.Count > 0, bodyOnly.Count + " articles only say the word in the text");
            // With no lit row the default tuple has a null Key, which fails the next check.
            var clicked = bodyOnly.FirstOrDefault(run.Lit);
            run.Check("preview lit", clicked.Key != null, clicked.Key + ": " + clicked.Text + ", " + clicked.Marks + " plates");
            // One pixel of slack allows for rounding in measured widths.
            run.Check("every preview fits", run.w.ResultTextWidthMax <= run.w.ResultRowW + 1f,
                "widest " + run.w.ResultTextWidthMax.ToString("F0") + " of " + run.w.ResultRowW.ToString("F0"));
            Line("  wikisearch previews: " + String.Join(" | ", res.Take(8).Select(r => r.Key + " = " + r.Text).ToArray()));
            yield return Shot("wikisearch-en-results", 0.25f);

            // the longest body-only page with the word inside a link, opened
            // from its row: the marks follow the query into the page
            string deep = bodyOnly.Select(r => r.Key).OrderByDescending(k => Wiki.Full(Wiki.Find(k)).Length)
                .FirstOrDefault(k => Regex.IsMatch(Wiki.Full(Wiki.Find(k)), "<link=\"[^\"]+\">[^<]*burning", RegexOptions.IgnoreCase)) ?? clicked.Key;
            run.w.ClickResultForTest(deep);
            yield return W(0.4f);
            // what the player reads: drop the tags, skip the art line on top
            string said = Regex.Replace(run.w.Body.text, @"<[^>]*>", "");
            // With no newline IndexOf gives -1, so the substring starts at 0 and the whole text is
            // counted.
            int first_line = said.IndexOf('\n');
            // The lookbehind refuses a letter or digit before the match, so "unburning" is not
            // counted but "burnings" is; this count must equal MarkCount.
            int burnWords = Regex.Matches(said.Substring(first_line + 1), @"(?<![\p{L}\p{N}])burning", RegexOptions.IgnoreCase).Count;
            run.Check("opened", run.w.Selected == deep && run.w.Marking, deep ?? "");
            run.Check("every occurrence", run.w.MarkCount == burnWords && run.w.BodyFills >= burnWords && burnWords > 0,
                "marks " + run.w.MarkCount + ", plates " + run.w.BodyFills + ", independent count " + burnWords);
            // one frame for the scroll to settle
            Canvas.ForceUpdateCanvases();
            // The frame lets the scroll settle before FirstMarkInView is read.
            yield return null;
            run.Check("first in view", run.w.FirstMarkInView, "first lit word inside the viewport");

            // article links: every one counted, and a click on one opens its
            // term with no marking left over
            run.w.Body.ForceMeshUpdate();
            // The expected count comes from the article source, independent of TMP's parsing.
            int want = Regex.Matches(Wiki.Full(Wiki.Find(deep)), "<link=").Count;
            run.Check("links counted", run.w.Body.textInfo.linkCount == want && want > 0,
                run.w.Body.textInfo.linkCount + " links in TMP, " + want + " in the article");
            // The colour tag must never appear inside a link attribute, or the link ID would no
            // longer resolve.
            run.Check("no mark in link id", !Regex.IsMatch(run.w.Body.text, "<link=\"[^\"]*" + Regex.Escape(run.Ink)), "tags untouched");
            yield return Shot("wikisearch-en-article", 0.25f);

            int burnLink = -1;
            // The first link whose visible text holds the word and whose ID names a wiki term is
            // picked.
            for (int i = 0; i < run.w.Body.textInfo.linkCount; i++)
            {
                TMP_LinkInfo li = run.w.Body.textInfo.linkInfo[i];
                if (li.GetLinkText().IndexOf("burning", StringComparison.OrdinalIgnoreCase) >= 0 && Wiki.Find(li.GetLinkID()) != null) { burnLink = i; break; }
            }
            run.Check("link holding the word", burnLink >= 0, burnLink >= 0 ? run.w.Body.textInfo.linkInfo[burnLink].GetLinkID() + " = " + run.w.Body.textInfo.linkInfo[burnLink].GetLinkText() : AgNone);
            if (burnLink >= 0)
            {
                TMP_LinkInfo li = run.w.Body.textInfo.linkInfo[burnLink];
                string target = li.GetLinkID();
                // the center of its first visible letter, the way a pointer
                // event reports it: what is under the cursor names the link
                TMP_CharacterInfo firstChar = run.w.Body.textInfo.characterInfo[li.linkTextfirstCharacterIndex];
                // The character's local corners are averaged into its center and moved to world
                // space.
                Vector3 world = run.w.Body.rectTransform.TransformPoint((firstChar.bottomLeft + firstChar.topRight) * 0.5f);
                // In overlay mode the camera is null, as pointer events report it there.
                Camera cam = run.w.Body.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : run.w.Body.canvas.worldCamera;
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, world);
                // The hit test must return the same link index picked above.
                int hit = TMP_TextUtilities.FindIntersectingLink(run.w.Body, screen, cam);
                run.Check("link hit under the pointer", hit == burnLink, "found " + hit + ", wanted " + burnLink);
                // The click handler is invoked directly with the computed screen position, as a
                // real click would deliver it.
                run.w.Body.GetComponent<UI.WikiLinkClick>().OnPointerClick(new PointerEventData(EventSystem.current) { position = screen });
                yield return W(0.3f);
                // Following a link must select the target term with no marking, no fill plates and
                // no colour tag left over.
                run.Check("term click opens clean", run.w.Selected == Wiki.Find(target).Key && !run.w.Marking && run.w.BodyFills == 0 && !run.w.Body.text.Contains(run.Ink),
                    "selected " + run.w.Selected + ", marking " + run.w.Marking + ", plates " + run.w.BodyFills);
                yield return Shot("wikisearch-en-link-opened", 0.25f);
            }

            // same query, same row, same page again: marks return
            run.w.ClickResultForTest(deep);
            yield return W(0.2f);
            // Reopening the same row must bring back exactly the independently counted marks.
            run.Check("reopen lit", run.w.MarkCount == burnWords, run.w.MarkCount.ToString());
            // a page with nothing of the query keeps no highlight
            run.w.SelectForTest("armor");
            yield return W(0.2f);
            // A page picked directly, not from a result row, shows no highlight.
            run.Check("other way clean", run.w.Selected == "armor" && !run.w.Marking && !run.w.Body.text.Contains(run.Ink) && run.w.BodyFills == 0,
                "selected " + run.w.Selected);
            // and going back to the found page restores its marks
            run.w.ClickResultForTest(deep);
            yield return W(0.2f);
            run.Check("lit before clearing", run.w.Marking && run.w.Body.text.Contains(run.Ink), run.w.MarkCount.ToString());
            run.w.SearchBox.text = "";
            yield return W(0.2f);
            // Clearing the box removes the marks but keeps the same page open.
            run.Check("clearing removes it", !run.w.Marking && !run.w.Body.text.Contains(run.Ink) && run.w.BodyFills == 0 && run.w.Selected == deep,
                "plain article, same page");

            // russian: a Cyrillic prefix in capitals
            yield return run.OpenIn("russian");
            // A capitalised Cyrillic prefix tests case folding outside ASCII; "bleed" must rank
            // first among more than one row.
            run.w.SearchBox.text = "КРОВОТЕЧЕН";
            yield return W(0.3f);
            List<(string Key, string Text, int Marks)> rr = run.w.ResultRows.ToList();
            run.Check("cyrillic", rr.Count > 1 && run.w.FirstResultKey == "bleed", "first " + run.w.FirstResultKey + ", " + rr.Count + " rows");
            (string Key, string Text, int Marks) rkl = rr.FirstOrDefault(r => r.Key != "bleed" && r.Marks > 0);
            run.Check("cyrillic preview", rkl.Key != null && rkl.Text.Contains(run.Ink), rkl.Key + ": " + rkl.Text);
            yield return Shot("wikisearch-ru-results", 0.25f);
            // With no lit row other than "bleed", that page is opened instead.
            run.w.ClickResultForTest(rkl.Key ?? "bleed");
            yield return W(0.3f);
            // The article needs marks and at least as many fill plates as marks.
            run.Check("cyrillic article lit", run.w.MarkCount > 0 && !(run.w.BodyFills < run.w.MarkCount), run.w.MarkCount + " marks, " + run.w.BodyFills + " plates");
            run.Check("cyrillic first in view", run.w.FirstMarkInView, "in view");
            yield return Shot("wikisearch-ru-article", 0.25f);

            // french: accents typed as plain letters still find them
            run.w.SearchBox.text = "";
            yield return run.OpenIn("french");
            // The query is typed without accents; a lit row must show the colour tag right before
            // "dégâts".
            run.w.SearchBox.text = "degats";
            yield return W(0.3f);
            (string Key, string Text, int Marks) fr = run.w.ResultRows.ToList().FirstOrDefault(r => r.Marks > 0);
            run.Check("french accents", fr.Key != null && fr.Text.IndexOf(run.Ink + "dégâts", StringComparison.OrdinalIgnoreCase) >= 0, fr.Key + ": " + fr.Text);
            run.Check("french fits", run.w.ResultTextWidthMax <= run.w.ResultRowW + 1f, "widest " + run.w.ResultTextWidthMax.ToString("F0"));
            yield return Shot("wikisearch-fr-results", 0.25f);

            run.w.SearchBox.text = "";
            yield return run.OpenIn("english");
            run.w.SearchBox.text = "worked";
            yield return W(0.3f);
            // The longest article among the results is opened, to test scrolling to a mark deep in
            // the page; First throws if there are no rows.
            string wordClick = run.w.ResultRows.Select(r => r.Key).OrderByDescending(k => Wiki.Full(Wiki.Find(k)).Length).First();
            run.w.ClickResultForTest(wordClick);
            yield return W(0.4f);
            // Marking must be on, the scroll position below LumShare, and the first mark in view.
            run.Check("deep match scrolls", run.w.Marking && run.w.BodyScrollPos < LumShare && run.w.FirstMarkInView,
                wordClick + ": scroll " + run.w.BodyScrollPos.ToString("F2") + ", in view " + run.w.FirstMarkInView + ", " + run.w.MarkCount + " marks");
            yield return Shot("wikisearch-en-deep", 0.25f);

            // two words: a row marks both
            run.w.SearchBox.text = "burning poison";
            yield return W(0.3f);
            (string Key, string Text, int Marks) ab = run.w.ResultRows.FirstOrDefault(r => r.Marks >= 2);
            run.Check("two words", ab.Key != null && ab.Text.IndexOf(run.Ink + "burning", StringComparison.OrdinalIgnoreCase) >= 0 &&
                ab.Text.IndexOf(run.Ink + "poison", StringComparison.OrdinalIgnoreCase) >= 0, ab.Key + ": " + ab.Text);

            // a word's start weighs more than its middle: "rage" outranks words
            // that only contain it
            run.w.SearchBox.text = "rage";
            yield return W(0.3f);
            run.Check("word start beats inside a word", run.w.FirstResultKey == "rage", "first " + run.w.FirstResultKey + ", " + run.w.ResultCount + " rows");
            run.w.SearchBox.text = "";
            yield return run.OpenIn("english");

            // a short prefix matches many rows, and one more letter typed
            // over them stays quick
            run.w.SearchBox.text = "dam";
            yield return W(0.3f);
            we.Restart();
            run.w.SearchBox.text = "dama";
            // Only the assignment itself must stay under 25 ms; the later canvas time is just
            // reported.
            long stamped = we.ElapsedMilliseconds;
            Canvas.ForceUpdateCanvases();
            run.Check("wide typing cost", stamped < 25, run.w.ResultCount + " rows: stamped in " + stamped + " ms, canvases " + we.ElapsedMilliseconds + " ms");
            run.Check("wide fits", run.w.ResultTextWidthMax <= run.w.ResultRowW + 1f, "widest " + run.w.ResultTextWidthMax.ToString("F0"));
            yield return Shot("wikisearch-en-wide", 0.25f);

            run.w.SearchBox.text = ""; yield return run.OpenIn("english");
            // A query matching nothing must leave zero rows.
            run.w.SearchBox.text = "zzzqqx"; yield return W(0.2f);
            run.Check("nothing found", run.w.ResultCount == 0, run.w.ResultCount + " rows");

            // The box is cleared before hiding, so the next opening starts with no query.
            run.w.SearchBox.text = "";
            UI.WikiWindow.Hide();
            L.Force = ""; L.Reload();
            UI.TreeWindow.Instance.Close(); yield return W(0.3f);
            Line("  wikisearch: " + (run.bad == 0 ? "OK" : (run.bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
