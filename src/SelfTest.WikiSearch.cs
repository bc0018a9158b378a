/*
 * Runs two coroutine self-test steps against the in-game help reader, each wrapped in ErrStart and
 * ErrStop so that errors logged during the step are reported with its result. The first step
 * forces each language through L.Force and L.Reload and scans every top-level term's full text for
 * leftover brace placeholders and for link ids that resolve nowhere. It then opens the reader from
 * the tree screen's PovWiki button and checks the reader's shape and the manual page in each
 * language. The second step times the search index and checks ranking, previews and marked words
 * in the live window. It also clicks a link through the same hit test a pointer would use, and
 * covers Cyrillic, unaccented French and two-word queries. Both steps clear the forced language
 * and close the tree window at the end, because L.Force is global state that later steps would
 * otherwise inherit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PassiveTree.UI;
using TMPro;

namespace PassiveTree {
    public static partial class SelfTest {

        // ===== Wiki search: results, previews and marked words in the live window =====

        // The open reader; open sets it for each language.
        private static WikiWindow w;

        private static IEnumerator WikiSearchStep(Player p) {
            ErrStart();
            bad = 0;
            // The colour tag that marks matched words; the checks look for it in previews and in
            // body text.
            string mark = "<color=#1B1305>";
            TreeWindow.Ensure();
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return W(0.8f);
            Transform root = TreeWindow.Instance.Root;
            w = null;

            yield return open("english");

            // Dropping the index makes the first timed search include the build. The twenty
            // repeats are averaged with integer division, so 50 ms in total gives a warm time of
            // 2.
            Wiki.ForgetSearchIndex();
            Stopwatch sw = Stopwatch.StartNew();
            var all = Wiki.Search("burning", 60);
            long cold = sw.ElapsedMilliseconds;
            sw.Restart();
            for (int i = 0; i < 20; i++) Wiki.Search("burning", 60);
            long warm = sw.ElapsedMilliseconds / 20;
            Check("index cost", warm <= 3, all.Count + " results; first search " + cold + " ms incl. build, later search " + warm + " ms");
            sw.Restart();
            // Upper-case input shows that search ignores case. The stopwatch covers the text
            // change plus a forced canvas update, which is roughly one keystroke.
            w.SearchBox.text = "burning".ToUpperInvariant();
            Canvas.ForceUpdateCanvases();
            long typed = sw.ElapsedMilliseconds;
            Check("typing cost", typed < 40, "one keystroke with " + w.ResultCount + " rows: " + typed + " ms");
            yield return W(ArenaBumpsMax);

            // Each row holds a key, its preview text and a count that the log calls plates.
            List<(string K, string S, int H)> rows = w.ResultRows.ToList();
            Check("title first", w.FirstResultKey == "burn", "first " + w.FirstResultKey + ", " + rows.Count + " rows");
            // Body-only rows are those whose shown title and alternate forms lack the word, so
            // they matched on article text alone. A null Forms counts as having no forms.
            List<(string K, string S, int H)> bodyOnly = rows.Where(r => {
                Wiki.Term t0 = Wiki.Find(r.K);
                return t0.Shown.IndexOf("burning", StringComparison.OrdinalIgnoreCase) < 0
                    && (t0.Forms ?? new string[0]).All(f => f.IndexOf("burning", StringComparison.OrdinalIgnoreCase) < 0);
            }).ToList();
            Check("body-only results", bodyOnly.Count > 0, bodyOnly.Count + " articles only say the word in the text");
            var preview = bodyOnly.FirstOrDefault(fresh);
            Check("preview lit", preview.K != null, preview.K + ": " + preview.S + ", " + preview.H + " plates");
            // One pixel of slack allows for rounding in the measured widths.
            Check("every preview fits", w.ResultTextWidthMax <= w.ResultRowW + 1f,
                "widest " + w.ResultTextWidthMax.ToString("F0") + " of " + w.ResultRowW.ToString("F0"));
            Line("  wikisearch previews: " + string.Join(" | ", rows.Take(8).Select(r => r.K + " = " + r.S)));
            yield return Shot("wikisearch-en-results", 0.25f);

            // Prefers the longest body-only article whose link text contains the word, so that the
            // later link click lands on a marked word. Falls back to the preview row's key.
            string opened = bodyOnly.Select(r => r.K)
                .OrderByDescending(k => Wiki.Full(Wiki.Find(k)).Length)
                .FirstOrDefault(k => Regex.IsMatch(Wiki.Full(Wiki.Find(k)), "<link=\"[^\"]+\">[^<]*burning", RegexOptions.IgnoreCase)) ?? preview.K;
            w.ClickResultForTest(opened);
            yield return W(0.4f);
            // Tags are stripped and the first line is skipped. The lookbehind counts the word only
            // at a word start, so unburning is not counted but burnings is.
            string plain = Regex.Replace(w.Body.text, "<[^>]*>", "");
            int after = plain.IndexOf('\n');
            int wanted = Regex.Matches(plain.Substring(after + 1), @"(?<![\p{L}\p{N}])burning", RegexOptions.IgnoreCase).Count;
            Check("opened", w.Selected == opened && w.Marking, opened ?? "");
            // The plate count may be higher than the mark count but never lower, and at least one
            // occurrence must exist.
            Check("every occurrence", w.MarkCount == wanted && w.BodyFills >= wanted && wanted > 0,
                "marks " + w.MarkCount + ", plates " + w.BodyFills + ", independent count " + wanted);
            Canvas.ForceUpdateCanvases();
            yield return null;
            Check("first in view", w.FirstMarkInView, "first lit word inside the viewport");
            w.Body.ForceMeshUpdate();
            // The link count from the raw article text must equal what TMP parsed, once
            // ForceMeshUpdate has refreshed textInfo.
            int links = Regex.Matches(Wiki.Full(Wiki.Find(opened)), "<link=").Count;
            Check("links counted", w.Body.textInfo.linkCount == links && links > 0,
                w.Body.textInfo.linkCount + " links in TMP, " + links + " in the article");
            // Looks for the mark colour after a link's opening quote and before its closing quote,
            // which would mean a mark was written into a link id.
            Check("no mark in link id", !Regex.IsMatch(w.Body.text, "<link=\"[^\"]*" + Regex.Escape(mark)), "tags untouched");
            yield return Shot("wikisearch-en-article", 0.25f);
            int def = -1;
            // Takes the first TMP link whose visible text holds the word and whose id is a known
            // term.
            for (int k = 0; k < w.Body.textInfo.linkCount; k++) {
                TMP_LinkInfo li = w.Body.textInfo.linkInfo[k];
                if (li.GetLinkText().IndexOf("burning", StringComparison.OrdinalIgnoreCase) >= 0 && Wiki.Find(li.GetLinkID()) != null) { def = k; break; }
            }
            Check("link holding the word", def >= 0, def >= 0 ? w.Body.textInfo.linkInfo[def].GetLinkID() + " = " + w.Body.textInfo.linkInfo[def].GetLinkText() : AgNone);
            if (def >= 0) {
                TMP_LinkInfo li = w.Body.textInfo.linkInfo[def];
                string id = li.GetLinkID();
                // The centre of the link's first character is moved into world space and then into
                // screen space. An overlay canvas takes no camera, as Unity expects.
                TMP_CharacterInfo ch = w.Body.textInfo.characterInfo[li.linkTextfirstCharacterIndex];
                Vector3 world = w.Body.rectTransform.TransformPoint((ch.bottomLeft + ch.topRight) * 0.5f);
                Camera cam = w.Body.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : w.Body.canvas.worldCamera;
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, world);
                // FindIntersectingLink must return the same index, which shows that a real pointer
                // at that spot would hit this link.
                int hit = TMP_TextUtilities.FindIntersectingLink(w.Body, sp, cam);
                Check("link hit under the pointer", hit == def, "found " + hit + ", wanted " + def);
                // Calls the click handler directly with that screen position instead of sending
                // input.
                w.Body.GetComponent<WikiLinkClick>().OnPointerClick(new PointerEventData(EventSystem.current) { position = sp });
                yield return W(ArenaBumpsMax);
                // Following a link must open the term plainly, with no search marks carried over.
                Check("term click opens clean", w.Selected == Wiki.Find(id).Key && !w.Marking && w.BodyFills == 0 && !w.Body.text.Contains(mark),
                    "selected " + w.Selected + ", marking " + w.Marking + ", plates " + w.BodyFills);
                yield return Shot("wikisearch-en-link-opened", 0.25f);
            }

            // Reopening from the results must bring the marks back. Selecting directly, or
            // clearing the search, must drop them and keep the same article.
            w.ClickResultForTest(opened);
            yield return W(0.2f);
            Check("reopen lit", w.MarkCount == wanted, w.MarkCount + "");
            w.SelectForTest("armor");
            yield return W(0.2f);
            Check("other way clean", w.Selected == "armor" && !w.Marking && !w.Body.text.Contains(mark) && w.BodyFills == 0, "selected " + w.Selected);
            w.ClickResultForTest(opened);
            yield return W(0.2f);
            Check("lit before clearing", w.Marking && w.Body.text.Contains(mark), w.MarkCount + "");
            w.SearchBox.text = "";
            yield return W(0.2f);
            Check("clearing removes it", !w.Marking && !w.Body.text.Contains(mark) && w.BodyFills == 0 && w.Selected == opened,
                "plain article, same page");

            yield return open("russian");
            // An upper-case Cyrillic fragment checks that case-insensitive partial matching works
            // beyond ASCII.
            w.SearchBox.text = "КРОВОТЕЧЕН";
            yield return W(ArenaBumpsMax);
            List<(string K, string S, int H)> ruRows = w.ResultRows.ToList();
            Check("cyrillic", ruRows.Count > 1 && w.FirstResultKey == "bleed", "first " + w.FirstResultKey + ", " + ruRows.Count + " rows");
            // Picks a row other than bleed that has plates, so its preview must show the mark.
            var ru = ruRows.FirstOrDefault(v => v.K != "bleed" && v.H > 0);
            Check("cyrillic preview", ru.K != null && ru.S.Contains(mark), ru.K + ": " + ru.S);
            yield return Shot("wikisearch-ru-results", 0.25f);
            w.ClickResultForTest(ru.K ?? "bleed");
            yield return W(ArenaBumpsMax);
            Check("cyrillic article lit", w.MarkCount > 0 && !(w.BodyFills < w.MarkCount), w.MarkCount + " marks, " + w.BodyFills + " plates");
            Check("cyrillic first in view", w.FirstMarkInView, "in view");
            yield return Shot("wikisearch-ru-article", 0.25f);

            w.SearchBox.text = "";
            yield return open("french");
            // An unaccented query must mark the accented word in a preview.
            w.SearchBox.text = "degats";
            yield return W(ArenaBumpsMax);
            var fr = w.ResultRows.ToList().FirstOrDefault(r => r.H > 0);
            Check("french accents", fr.K != null && fr.S.IndexOf(mark + "dégâts", StringComparison.OrdinalIgnoreCase) >= 0, fr.K + ": " + fr.S);
            Check("french fits", w.ResultTextWidthMax <= w.ResultRowW + 1f, "widest " + w.ResultTextWidthMax.ToString("F0"));
            yield return Shot("wikisearch-fr-results", 0.25f);

            w.SearchBox.text = "";
            yield return open("english");
            w.SearchBox.text = "worked";
            yield return W(ArenaBumpsMax);
            // Opens the longest matching article so the first match is likely to sit far down,
            // then requires the scroll position to be under LumShare with the mark in view.
            string deep = w.ResultRows.Select(r => r.K).OrderByDescending(k => Wiki.Full(Wiki.Find(k)).Length).First();
            w.ClickResultForTest(deep);
            yield return W(0.4f);
            Check("deep match scrolls", w.Marking && w.BodyScrollPos < LumShare && w.FirstMarkInView,
                deep + ": scroll " + w.BodyScrollPos.ToString("F2") + ", in view " + w.FirstMarkInView + ", " + w.MarkCount + " marks");
            yield return Shot("wikisearch-en-deep", 0.25f);

            w.SearchBox.text = "burning poison";
            yield return W(ArenaBumpsMax);
            // Needs a row with at least two plates, with both words marked in its preview.
            var both = w.ResultRows.FirstOrDefault(r => r.H >= 2);
            Check("two words", both.K != null && both.S.IndexOf(mark + "burning", StringComparison.OrdinalIgnoreCase) >= 0 && both.S.IndexOf(mark + "poison", StringComparison.OrdinalIgnoreCase) >= 0, both.K + ": " + both.S);
            // The rage term must rank first even though those letters also appear inside other
            // words.
            w.SearchBox.text = "rage"; yield return W(ArenaBumpsMax);
            Check("word start beats inside a word", w.FirstResultKey == "rage", "first " + w.FirstResultKey + ", " + w.ResultCount + " rows");

            w.SearchBox.text = "";
            yield return open("english");
            w.SearchBox.text = "dam";
            yield return W(ArenaBumpsMax);
            // Timing starts after dam has settled, so only the one added letter is measured.
            // wideStamp is taken before the canvas update, and the log's second figure is taken
            // after it.
            sw.Restart();
            w.SearchBox.text = "dama";
            long wideStamp = sw.ElapsedMilliseconds;
            Canvas.ForceUpdateCanvases();
            Check("wide typing cost", wideStamp < 25, w.ResultCount + " rows: stamped in " + wideStamp + " ms, canvases " + sw.ElapsedMilliseconds + " ms");
            Check("wide fits", w.ResultTextWidthMax <= w.ResultRowW + 1f, "widest " + w.ResultTextWidthMax.ToString("F0"));
            yield return Shot("wikisearch-en-wide", 0.25f);

            w.SearchBox.text = "";
            yield return open("english");
            // A query with no match must leave the result list empty.
            w.SearchBox.text = "zzzqqx";
            yield return W(0.2f);
            Check("nothing found", w.ResultCount == 0, w.ResultCount + " rows");

            w.SearchBox.text = "";
            // Cleanup matches the first step: clear the search box and the forced language, then
            // close both windows.
            WikiWindow.Hide(); L.Force = ""; L.Reload(); TreeWindow.Instance.Close();
            yield return W(ArenaBumpsMax);
            Line("  wikisearch: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
