/*
 * Self-test steps run as coroutines against a live player, each opened with ErrStart and closed
 * with ErrStop so its summary line can report the errors logged in between. RoleLook1107Step
 * checks the role badge catalog and name colours, then builds its own overlay canvas of preview
 * plates, verifies each plate's name material and icon count, and takes screenshots on dark and
 * light backgrounds and at list size. RunicIconStep writes the anvil piece's icon out as a PNG.
 * Search1018 asks the tree window's search probe about both trees. RcPlain, RcDo and SvChance
 * build crafters, craft outcomes and salvage mods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static System.Collections.IEnumerator RoleLook1107Step(Player p)
        {
            ErrStart();
            // The summary at the end reads acBad, so it is reset here to count only this step's
            // failed checks.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            p.SetGodMode(true);

            // one tenant of every role there is, so each name and each colour
            // is looked at against the one behind it
            string[] full = { "architect", "elder", "legendary", "warden", "allfather",
                              "branchwarden", "runebearer", "hearthbound", "modder",
                              "buildmaker", "scout" };
            // The catalog must list exactly these eleven keys in this order, not just contain
            // them.
            Ac(Badges.Catalog.Select(r => r.Key).SequenceEqual(full), "catalog order: " +
                string.Join(" > ", Badges.Catalog.Select(r => r.Key)));
            Ac(full.All(k => Badges.Icon(k) != null), "every role has its icon: " +
                string.Join(", ", full.Where(k => Badges.Icon(k) == null)));
            // Each case passes Elder's chosen line plus the owned roles. With allfather or
            // branchwarden owned, the result is that role. With both legendary and branchwarden
            // owned, the expected winner is legendary.
            Ac(geb("elder", new[] { "elder", "allfather" })    == "allfather"
            && geb("elder", new[] { "elder", "branchwarden" }) == "branchwarden"
            && geb("elder", new[] { "elder", "legendary", "branchwarden" }) == "legendary",
                "Elder gives the name to the next coloured role: " +
                geb("elder", new[] { "elder", "allfather" }) + ", " +
                geb("elder", new[] { "elder", "branchwarden" }) + ", " +
                geb("elder", new[] { "elder", "legendary", "branchwarden" }));
            // Expected edge cases: Elder alone gives an empty line, an empty choice stays empty,
            // and a chosen role missing from the owned list gives an empty result.
            Ac(geb("elder", new[] { "elder" }) == "" && geb("allfather", new[] { "allfather" }) == "allfather"
            && geb("", new[] { "elder", "allfather" }) == "" && geb("allfather", new[] { "branchwarden" }) == "",
                "Elder alone: the plain colour; Allfather's Chosen its own; «no colour» stays; "
                + "a role no longer owned gives nothing");
            Ac(!Badges.Tinted("elder") && Badges.Tinted("allfather") && !Badges.Tinted("nobody"),
                "Elder is not on the list of name colours");
            var A = Badges.Find("allfather");
            var B = Badges.Find("branchwarden");
            // Both gradient ends of the two coloured roles are compared as six-digit RGB hex, so
            // alpha is ignored.
            Ac(ColorUtility.ToHtmlStringRGB(A.Colour) == "DFA529"
            && ColorUtility.ToHtmlStringRGB(A.Second) == "FFF0B8"
            && ColorUtility.ToHtmlStringRGB(B.Colour) == "438DE0"
            && ColorUtility.ToHtmlStringRGB(B.Second) == "A5EFFF",
                "gradients: " + ColorUtility.ToHtmlStringRGB(A.Colour) + "-" + ColorUtility.ToHtmlStringRGB(A.Second)
                + ", " + ColorUtility.ToHtmlStringRGB(B.Colour) + "-" + ColorUtility.ToHtmlStringRGB(B.Second));

            // a screen of our own: the real plate, against two backgrounds.
            var root = new GameObject("PoV_RoleLookTest", typeof(Canvas), typeof(RectTransform));
            var rc = root.GetComponent<Canvas>();
            rc.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above the normal HUD canvases, so the
            // screenshots show only the test plates.
            rc.sortingOrder = 30000;
            var back = new GameObject("Back", typeof(RectTransform), typeof(Image));
            back.transform.SetParent(root.transform, false);
            back.GetComponent<Image>().color = new Color(0.16f, 0.19f, 0.17f, 1f);
            var bbRT = (RectTransform)back.transform;
            // Anchors spanning 0 to 1 with zero offsets stretch the backdrop over the whole
            // screen.
            bbRT.anchorMin = Vector2.zero; bbRT.anchorMax = Vector2.one;
            bbRT.offsetMin = bbRT.offsetMax = Vector2.zero;

            // Each row gives the plate's shown name, the roles whose icons it carries, the chosen
            // name line, and the material prefix its name must use. A null Styles means the name
            // must not use a NameFX material at all.
            var plates = new[]
            {
                (Name: "Allfather",        Roles: new[] {"allfather"},               Line: "allfather",
                 Styles: "PoV NameFX allfather"),
                (Name: "Elder Allfather",  Roles: new[] {"elder"},                   Line: geb("elder", new[] { "elder", "allfather" }),
                 Styles: "PoV NameFX allfather"),
                (Name: "Elder Branchwarden", Roles: new[] {"elder"},                  Line: geb("elder", new[] { "elder", "branchwarden" }) ,
                 Styles: "PoV NameFX branchwarden"),
                (Name: "Branchwarden",     Roles: new[] {"branchwarden"},             Line: "branchwarden",
                 Styles: "PoV NameFX branchwarden"),
                (Name: "Elder alone",      Roles: new[] {"elder"},                    Line: geb("elder", new[] { "elder" }),
                 Styles: (string)null),
                (Name: "Two icons",        Roles: new[] {"elder", "allfather"},       Line: "allfather",
                 Styles: "PoV NameFX allfather"),
                (Name: "Branch Allfather", Roles: new[] {"branchwarden"},             Line: "allfather",
                 Styles: "PoV NameFX allfather"),
                (Name: "Branch no colour", Roles: new[] {"branchwarden"},             Line: "", Styles: (string)null),
            };
            for (int n = 0; n < plates.Length; n++)
            {
                var pl = plates[n];
                var plate = Badges.HudPreview(root.transform, pl.Name, pl.Roles, pl.Line);
                // Without a plate there is nothing to measure, so the failure is recorded and the
                // row is skipped.
                if (plate == null) { Ac(false, "no plate outside the world"); continue; }
                var prt = (RectTransform)plate.transform;
                prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 1f);
                // Plates hang from the top centre, 120 units apart. Row 0 sits at -110 and row 3
                // at -470, at 2.4 times normal size.
                prt.anchoredPosition = new Vector2(0f, -110f - n * 120f);
                prt.localScale = Vector3.one * 2.4f;
                // One frame passes before the name material and icons are read back.
                yield return null;
                var nm = plate.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
                // "?" stands in when the plate has no Name text.
                string mat = nm != null ? nm.fontSharedMaterial.name : "?";
                bool styled = pl.Styles == null ? !mat.StartsWith("PoV NameFX")
                                                : mat.StartsWith(pl.Styles);
                // Inactive children are searched too, but only badge images that are themselves
                // active are counted. The count must equal the number of roles on the plate.
                int branches = plate.GetComponentsInChildren<Image>(true)
                    .Count(x => x.name.StartsWith("PoV_RoleBadge") && x.gameObject.activeSelf);
                Ac(styled && branches == pl.Roles.Length,
                    $"plate «{pl.Name}»: material {mat}, icons {branches}");
            }
            // Three screenshots are taken after different delays, so an animated name effect is
            // caught at more than one moment.
            yield return Shot("rolelook-a", 0.4f);
            yield return Shot("rolelook-b", 0.9f);
            yield return Shot("rolelook-c", 0.9f);
            // and on a light bed
            back.GetComponent<Image>().color = new Color(0.78f, 0.74f, 0.66f, 1f);
            yield return Shot("rolelook-light", 0.3f);
            // The dark backdrop is restored before the list-size pass.
            back.GetComponent<Image>().color = new Color(0.16f, 0.19f, 0.17f, 1f);
            // and at the size everyone else draws it, as a line in a list
            int r2 = 0;
            // The backdrop is also a child of root, so it is skipped. Each plate returns to scale
            // 1 and 54-unit spacing: the first at -60, the second at -114.
            foreach (Transform K in root.transform)
            {
                if (K.gameObject == back) continue;
                var rr = (RectTransform)K;
                rr.localScale = Vector3.one;
                rr.anchoredPosition = new Vector2(0f, -60f - (r2++) * 54f);
            }
            yield return Shot("rolelook-real", 0.4f);

            // Destroying the root also removes the backdrop and every plate under it.
            UnityEngine.Object.Destroy(root);
            Clear(p);
            Rows();
            Line("  rolelook1107: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
        /// <summary>
        /// Each read builds a fresh crafter with zero crit, so one test cannot change the crafter
        /// another uses.
        /// </summary>
        static RunicCraft.Craft.Crafter RcPlain
        { get { return new RunicCraft.Craft.Crafter { Crit = 0f }; } }
        static RunicCraft.Craft.Outcome RcDo(ItemDrop.ItemData it, int seed,
                                             RunicCraft.Craft.Crafter me, params string[] mods)
        {
            // Prepare has to succeed before Apply. A refusal comes back as an Outcome carrying
            // only its reason.
            var pl = RunicCraft.Craft.Prepare(it, mods, 5, me);
            if (!pl.Ok) return new RunicCraft.Craft.Outcome { Why = pl.Why };
            // A Random seeded with the caller's seed makes repeated runs with the same seed roll
            // the same sequence.
            return RunicCraft.Craft.Apply(pl, it, me, new System.Random(seed));
        }

        // The anvil's picture: its own rectangle of the texture is saved as a PNG
        // beside the output.
        static IEnumerator RunicIconStep(Player p)
        {
            ErrStart();
            int bad = 0;
            // With no prefab, Piece or icon this is null. The first use inside the try then
            // throws, and that is counted as a failure.
            var picture = RunicCraft.Anvil.Prefab?.GetComponent<Piece>()?.m_icon;
            // Without an output prefix the file falls back to the "runic" prefix in the working
            // directory.
            string path = (Out ?? "runic") + "-anvil-icon.png";
            try
            {
                // The sprite may sit in a larger atlas, so only its own textureRect is copied. An
                // unreadable texture throws in GetPixels and lands in the catch.
                var box = picture.textureRect;
                var copy = new Texture2D((int)box.width, (int)box.height, TextureFormat.RGBA32, false);
                copy.SetPixels(picture.texture.GetPixels((int)box.x, (int)box.y, (int)box.width, (int)box.height));
                // Apply commits the copied pixels to the new texture before it is encoded.
                copy.Apply();
                File.WriteAllBytes(path, ImageConversion.EncodeToPNG(copy));
                Line("  icon saved " + path + " " + box.width + "x" + box.height);
            }
            catch (Exception e) { bad++; Line("  icon not saved: " + e.Message + " ! FAIL"); }
            yield return W(0.1f);
            Line("  runicicon: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// The mod raises salvage return chance by v, and Overs limits it to the given subject.
        /// </summary>
        static Mod SvChance(Subject chip, float v)
        {
            var m = new Mod(Stat.SalvageReturnChance, v, false);
            m.Overs = new[] { chip };
            return m;
        }

        // The Node Search, asked of the main tree and of the craft tree: a category
        // word alone finds no node whose own words lack it, and a node's name, an
        // affix text and a mastery option's name and description each find the node
        // they belong to.
        static IEnumerator Search1018(Player p)
        {
            ErrStart();
            // Ensure has to run before Instance is read. Without a window the step stops here.
            PassiveTree.UI.TreeWindow.Ensure();
            var win = PassiveTree.UI.TreeWindow.Instance;
            if (win == null) { Line("  ! no tree window"); yield break; }
            int bad = 0;
            // The main tree is tested first, then the craft tree, with the same checks on both.
            foreach (bool craftTree in new[] { false, true })
            {
                // Null and broken nodes are left out, so they are never chosen as search targets.
                var nodes = (craftTree ? CraftTree.SearchNodes.Values : Tree.Nodes.Values)
                    .Where(n => n != null && !n.Broken).ToList();
                string tree = craftTree ? "craft tree" : "main tree";
                // An empty tree counts as one problem and the next tree is tried.
                if (nodes.Count == 0)
                { Line("  ! " + tree + ": no nodes"); bad++; continue; }
                // A category of four or more letters and no comma, the one most nodes
                // share; a node it finds has to carry the word in its own text.
                var category = nodes.Where(n => !string.IsNullOrEmpty(n.DisplayCategory)
                        && n.DisplayCategory.Trim().Length >= 4
                        && n.DisplayCategory.IndexOf(',') < 0)
                    .GroupBy(n => n.DisplayCategory)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault();
                // Null when no node has a usable category, and the category check is then skipped.
                if (category != null)
                {
                    string q = category.Key;
                    var hits = win.SearchProbe(craftTree, q);
                    // The query is folded the same way OwnText folds a node's text, so the
                    // Contains test compares like with like.
                    string key = PassiveTree.UI.SearchText.FoldForSearch(q);
                    // Only nodes inside the chosen category are examined. One that the search hit
                    // while its own text lacks the word was found through the category alone, and
                    // is listed by name.
                    var unaccounted = category.Where(n => hits.Contains(n.Id)
                        && !OwnText(n).Contains(key)).Select(n => n.Name).ToList();
                    bool okCat = unaccounted.Count == 0;
                    if (!okCat) bad++;
                    Line($"  t1103 {tree}: category '{q}' ({category.Count()} nodes in it): hits {hits.Count}, "
                        + $"found by the category alone {unaccounted.Count}"
                        + (unaccounted.Count > 0 ? " [" + string.Join(", ", unaccounted.Take(4)) + "]" : "")
                        + $" (expected 0){(okCat ? "" : "  ! FAIL")}");
                }
                else Line("  t1103 " + tree + ": SKIP category - no node has a category");

                // The first node whose name has at least five letters and no comma becomes the
                // name query.
                Node node = nodes.FirstOrDefault(n => !string.IsNullOrEmpty(n.Name) && n.Name.Length >= 5
                        && n.Name.IndexOf(',') < 0);
                bad += Expect(win, craftTree, tree, "node name", node, node != null ? node.Name : null);
                Node affixNode = null; string affixWords = null;
                // The first mod description for which Words gives a result supplies the affix
                // query. The inner break and the outer check together stop both loops at that
                // first match.
                foreach (var n in nodes)
                {
                    foreach (var m in NodeMetadata.Rows(n))
                    {
                        string w = Words(StatText.DescribeMod(m));
                        if (w != null) { affixNode = n; affixWords = w; break; }
                    }
                    if (affixNode != null) break;
                }
                bad += Expect(win, craftTree, tree, "affix text", affixNode, affixWords);
                Node optNode = null; NodeOption option = null;
                foreach (var n in nodes)
                {
                    if (n.Options == null) continue;
                    // The option needs a usable name and a description that Words accepts, so one
                    // node serves both option checks below.
                    option = n.Options.FirstOrDefault(o => o != null && !o.Broken
                        && !string.IsNullOrEmpty(o.Name) && o.Name.Length >= 5 && o.Name.IndexOf(',') < 0
                        && Words(o.Text) != null);
                    if (option != null) { optNode = n; break; }
                }
                bad += Expect(win, craftTree, tree, "mastery option name", optNode,
                    option != null ? option.Name : null);
                bad += Expect(win, craftTree, tree, "mastery option description", optNode,
                    option != null ? Words(option.Text) : null);
                // A frame passes between the two trees.
                yield return null;
            }
            Line(bad == 0 ? "  search: OK" : $"  search: {bad} problem(s)");
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// Returns 1 when the node is missing from the hits and 0 otherwise. A skip also returns 0,
        /// so an untestable case adds no problem.
        /// </summary>
        static int Expect(PassiveTree.UI.TreeWindow win, bool craftTree, string tree, string what,
            Node node, string query)
        {
            if (node == null || string.IsNullOrEmpty(query))
            { Line("  t1103 " + tree + ": SKIP " + what + " - nothing to search for"); return 0; }
            var hits = win.SearchProbe(craftTree, query);
            bool found = hits.Contains(node.Id);
            Line($"  t1103 {tree}: {what} '{query}' -> hits {hits.Count}, the node '{node.Name}' found "
                + $"{B(found)} (expected True){(found ? "" : "  ! FAIL")}");
            return found ? 0 : 1;
        }
        // Every word the window folds for one node: the name, the title, the
        // description, the affix text and each mastery option.  A category word
        // has to appear in none of them - if it appears in even one, that one
        // node's own row was the thing found, and the category is not what the
        // test is measuring.
        static string OwnText(Node n)
        {
            // A null part adds nothing to the StringBuilder, so missing titles or descriptions
            // only leave an empty line.
            var sb = new System.Text.StringBuilder();
            sb.Append(n.Name).Append('\n').Append(n.Title).Append('\n').Append(n.Description).Append('\n');
            foreach (var m in NodeMetadata.Rows(n)) sb.Append(StatText.DescribeMod(m)).Append('\n');
            if (n.Options != null)
                foreach (var o in n.Options)
                    if (o != null) sb.Append(o.Name).Append('\n').Append(o.Title).Append('\n')
                        .Append(o.Text).Append('\n');
            // The whole text is folded in one pass, matching the folded query from Search1018.
            return PassiveTree.UI.SearchText.FoldForSearch(sb.ToString());
        }
    }
}
