/*
 * Runs in-game test steps as coroutines that wait between actions so the game can update and draw,
 * and report through Line. Most steps pair ErrStart with ErrStop and, where they count problems,
 * print one summary line at the end. One step captures equipment-screen screenshots and one checks
 * role name plates. The others check a tooltip's Corrupted label, save the anvil icon and test the
 * tree search. The rest are helpers: fresh items and seeded crafting, bag snapshots and their
 * difference, and text extraction for search queries. The shared Out field supplies output paths.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.RunicCraft;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = System.Random;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator FocusShow(Player p)
        {
            string bas = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-focus") : Out;
            // A failure to enable god mode is swallowed so the capture run still goes on.
            try { p.SetGodMode(true); } catch { }
            // Pins the debug time of day to 0.5 so every run's screenshots show the same time of
            // day.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            Clear(p);
            string[] gear = { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide", "SwordBronze", "ShieldWood" };
            // Items that Give returns as null are skipped, and each wield finishes before the next
            // item is given.
            foreach (string id in gear) { var item = Give(p, id); if (item != null) yield return Wield(p, item, 4f); }
            foreach (string id in new[] { "PT_Ring_Fire", "PT_Ring_Frost" })
            {
                var ring = Give(p, id);
                // Rings go through UtilitySlots.PutRing rather than Wield.
                if (ring != null) UtilitySlots.PutRing(p, ring);
            }
            yield return new WaitForSecondsRealtime(1f);
            InventoryGui.instance?.Show(null, 1);
            yield return new WaitForSecondsRealtime(2f);
            var doll = Gear.Module.CurrentSheet?.Doll;
            var sb = new System.Text.StringBuilder();
            // This is the only text in the report, and it records whether the sheet and its doll
            // were found.
            sb.AppendLine($"sheet {Gear.Module.CurrentSheet != null}, doll {doll != null}");
            ScreenCapture.CaptureScreenshot($"{bas}-0-whole.png");
            yield return new WaitForSecondsRealtime(.6f);
            int n = 1;
            // The final null entry is passed to Focus like the rest and is named "back" in the
            // file names.
            Slot?[] spots = { Slot.Helmet, Slot.Chest, Slot.Cape, Slot.Belt, Slot.RightHand, Slot.Ring0, Slot.Ring2, Slot.Legs, null };
            foreach (var slot in spots)
            {
                doll?.Focus(slot);
                yield return new WaitForSecondsRealtime(.15f);
                // Each slot gets two shots: one 0.15 s after Focus, named "-moving", and one after
                // a further 1.1 s.
                ScreenCapture.CaptureScreenshot($"{bas}-{n}-{slot?.ToString() ?? "back"}-moving.png");
                yield return new WaitForSecondsRealtime(1.1f);
                ScreenCapture.CaptureScreenshot($"{bas}-{n}-{slot?.ToString() ?? "back"}.png");
                yield return new WaitForSecondsRealtime(.4f);
                n++;
            }
            foreach (string id in new[] { "PT_Ring_Spirit", "HelmetLeather" })
            {
                BackpackHoverFocus.TestItem = Give(p, id);
                yield return new WaitForSecondsRealtime(1.2f);
                ScreenCapture.CaptureScreenshot($"{bas}-{n}-bag-{id}.png");
                yield return new WaitForSecondsRealtime(.4f);
                n++;
            }
            // Clearing TestItem gives a final shot with no bag item set.
            BackpackHoverFocus.TestItem = null;
            yield return new WaitForSecondsRealtime(1.2f);
            ScreenCapture.CaptureScreenshot($"{bas}-{n}-bag-none.png");
            yield return new WaitForSecondsRealtime(.4f);
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            // Quitting ends the game, so no step can run after this one.
            Application.Quit();
        }

        private static IEnumerator RoleLook1107Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            p.SetGodMode(true);

            string[] keys = { "architect", "elder", "legendary", "warden", "allfather", "branchwarden", "runebearer", "hearthbound", "modder", "buildmaker", "scout" };
            // SequenceEqual also fails when a role is added, missing or moved, and the message
            // prints the actual order.
            Ac(Badges.Catalog.Select(r => r.Key).SequenceEqual(keys),
                "catalog order: " + string.Join(" > ", Badges.Catalog.Select(r => r.Key)));
            // The message lists only the roles whose icon is null, so it is empty when the check
            // passes.
            Ac(keys.All(k => Badges.Icon(k) != null), "every role has its icon: " + string.Join(", ", keys.Where(k => Badges.Icon(k) == null)));
            // The third case expects legendary over branchwarden when both are owned, which
            // matches their order in the catalog checked above.
            Ac(jkp("elder", new[] { "elder", "allfather" }) == "allfather"
               && jkp("elder", new[] { "elder", "branchwarden" }) == "branchwarden"
               && jkp("elder", new[] { "elder", "legendary", "branchwarden" }) == "legendary",
               $"Elder gives the name to the next coloured role: {jkp("elder", new[] { "elder", "allfather" })}, "
               + $"{jkp("elder", new[] { "elder", "branchwarden" })}, {jkp("elder", new[] { "elder", "legendary", "branchwarden" })}");
            // These are the edge cases: elder alone, an empty first argument, and a first argument
            // that is not in the owned list all give an empty string.
            Ac(jkp("elder", new[] { "elder" }) == ""
               && jkp("allfather", new[] { "allfather" }) == "allfather"
               && jkp("", new[] { "elder", "allfather" }) == ""
               && jkp("allfather", new[] { "branchwarden" }) == "",
               "Elder alone: the plain colour; Allfather's Chosen its own; «no colour» stays; a role no longer owned gives nothing");
            // An unknown key such as "nobody" must also report false.
            Ac(!Badges.Tinted("elder") && Badges.Tinted("allfather") && !Badges.Tinted("nobody"),
               "Elder is not on the list of name colours");
            var be = Badges.Find("allfather");
            var bf = Badges.Find("branchwarden");
            // ToHtmlStringRGB drops alpha, so only the RGB of each gradient pair is compared.
            Ac(ColorUtility.ToHtmlStringRGB(be.Colour) == "DFA529" && ColorUtility.ToHtmlStringRGB(be.Second) == "FFF0B8"
               && ColorUtility.ToHtmlStringRGB(bf.Colour) == "438DE0" && ColorUtility.ToHtmlStringRGB(bf.Second) == "A5EFFF",
               $"gradients: {ColorUtility.ToHtmlStringRGB(be.Colour)}-{ColorUtility.ToHtmlStringRGB(be.Second)}, " +
               $"{ColorUtility.ToHtmlStringRGB(bf.Colour)}-{ColorUtility.ToHtmlStringRGB(bf.Second)}");

            // An overlay canvas with sorting order 30000 puts the test plates over the game's own
            // screen-space canvases.
            var root = new GameObject("PoV_RoleLookTest", typeof(Canvas), typeof(RectTransform));
            var cv = root.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 30000;
            var back = new GameObject("Back", typeof(RectTransform), typeof(Image));
            back.transform.SetParent(root.transform, false);
            back.GetComponent<Image>().color = new Color(.16f, .19f, .17f);
            var br = back.transform as RectTransform;
            // Anchors from 0 to 1 with zero offsets stretch the backdrop over the whole canvas.
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one; br.offsetMin = br.offsetMax = Vector2.zero;

            // Each tuple holds a label, the owned roles (one icon each), the role whose colour the
            // name uses, and the expected material name prefix, where null means a material not
            // starting with "PoV NameFX".
            var plates = new[]
            {
                ("Allfather", new[] { "allfather" }, "allfather", (string)"PoV NameFX allfather"),
                ("Elder Allfather", new[] { "elder" }, jkp("elder", new[] { "elder", "allfather" }), (string)"PoV NameFX allfather"),
                ("Elder Branchwarden", new[] { "elder" }, jkp("elder", new[] { "elder", "branchwarden" }), (string)"PoV NameFX branchwarden"),
                ("Branchwarden", new[] { "branchwarden" }, "branchwarden", (string)"PoV NameFX branchwarden"),
                ("Elder alone", new[] { "elder" }, jkp("elder", new[] { "elder" }), (string)null),
                ("Two icons", new[] { "elder", "allfather" }, "allfather", (string)"PoV NameFX allfather"),
                ("Branch Allfather", new[] { "branchwarden" }, "allfather", (string)"PoV NameFX allfather"),
                ("Branch no colour", new[] { "branchwarden" }, "", (string)null),
            };
            for (int i = 0; i < plates.Length; i++)
            {
                var pl = plates[i];
                var gui = Badges.HudPreview(root.transform, pl.Item1, pl.Item2, pl.Item3);
                // A null plate counts as a failed check, and the loop moves on to the next plate.
                if (gui == null) { Ac(false, "no plate outside the world"); continue; }
                var g = gui.transform as RectTransform;
                g.anchorMax = g.anchorMin = new Vector2(.5f, 1f);
                // Plates hang from the top centre, 120 px apart, starting 110 px down, so plate i
                // = 3 sits at -470.
                g.anchoredPosition = new Vector2(0f, -110f - i * 120f);
                g.localScale = Vector3.one * 2.4f;
                // Waiting one frame before the plate's material and icons are read.
                yield return null;
                var tx = gui.transform.Find("Name")?.GetComponent<TMPro.TextMeshProUGUI>();
                string mat = tx != null ? tx.fontSharedMaterial.name : "?";
                // Inactive children are searched, but only badges that are themselves active are
                // counted, so a hidden icon does not count.
                int icons = gui.GetComponentsInChildren<Image>(true)
                    .Count(x => x.name.StartsWith("PoV_RoleBadge") && x.gameObject.activeSelf);
                // A plate passes when its material matches the expectation and its active icon
                // count equals the number of owned roles.
                Ac((pl.Item4 == null ? !mat.StartsWith("PoV NameFX") : mat.StartsWith(pl.Item4)) && icons == pl.Item2.Length,
                    $"plate «{pl.Item1}»: material {mat}, icons {icons}");
            }
            yield return Shot("rolelook-a", .4f);
            yield return Shot("rolelook-b", .9f);
            yield return Shot("rolelook-c", .9f);
            // The same plates are shot once on a light backdrop, and then the dark one is
            // restored.
            back.GetComponent<Image>().color = new Color(.78f, .74f, .66f);
            yield return Shot("rolelook-light", .3f);
            back.GetComponent<Image>().color = new Color(.16f, .19f, .17f);
            int m = 0;
            // Every child except the backdrop is reset to scale 1 and stacked 54 px apart from
            // -60, so the eighth plate (m = 7) lands at -438.
            foreach (Transform child in root.transform)
                if (child.gameObject != back)
                {
                    var rt = child as RectTransform;
                    rt.localScale = Vector3.one;
                    rt.anchoredPosition = new Vector2(0f, -60f - (m++) * 54f);
                }
            yield return Shot("rolelook-real", .4f);
            // The canvas is destroyed and the player cleared before the summary line is printed.
            UnityEngine.Object.Destroy(root);
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line($"  rolelook1107: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        }

        // Only the tooltip that is not the current one goes on.
        private static bool Runes1480Hold(UITooltip __instance)
        {
            return UITooltip.m_current != __instance;
        }

        // The open tip's Corrupted mark.
        private static TMPro.TextMeshProUGUI Runes1480Label()
        {
            var tip = UITooltip.m_tooltip;
            // Inactive children are searched as well, and a missing tooltip or label gives null.
            var corrupt = tip != null ? tip.GetComponentInChildren<PassiveTree.UI.CorruptedLabel>(true) : null;
            return corrupt == null ? null : corrupt.GetComponent<TMPro.TextMeshProUGUI>();
        }

        // The font and the texture the material carries: the right texture is "one of this font's atlases",
        // not only "the font's first"; with alt, every letter must also be visible.
        private static bool Runes1480Describe(string when, bool alt)
        {
            var label = Runes1480Label();
            if (label == null) { Line($"    {when}: no Corrupted label in the open tooltip"); return false; }
            TMPro.TMP_FontAsset font = label.font;
            Material material = label.fontSharedMaterial;
            // The texture is read from the material itself, so the check tests what will actually
            // be drawn rather than what the font says.
            Texture grabbed = material != null && material.HasProperty(TMPro.ShaderUtilities.ID_MainTex)
                ? material.GetTexture(TMPro.ShaderUtilities.ID_MainTex) : null;
            Texture2D owned = font != null ? font.atlasTexture : null;
            bool anAtlas = false;
            // A font can own several atlases, so the material's texture is accepted if it equals
            // any of them.
            if (font != null && font.atlasTextures != null)
                foreach (Texture2D sheet in font.atlasTextures)
                    if (sheet != null && sheet == grabbed) anAtlas = true;
            int shown = label.maxVisibleCharacters;
            // A missing textInfo counts as zero letters.
            int letters = label.textInfo != null ? label.textInfo.characterCount : 0;
            Line($"    {when}: font {font?.name}, material {material?.name}, material texture {grabbed?.name}#{(grabbed != null ? grabbed.GetInstanceID() : 0)}, font atlas {owned?.name}#{(owned != null ? owned.GetInstanceID() : 0)}, visible letters {Mathf.Min(shown, letters)}/{letters}, active {label.isActiveAndEnabled}");
            // With alt set, zero letters fail, and so does a maxVisibleCharacters limit that hides
            // any letter.
            return label.isActiveAndEnabled && font != null && grabbed != null && (grabbed == owned || anAtlas)
                && (!alt || (Mathf.Min(shown, letters) == letters && letters > 0));
        }

        private static bool RuneVaultUnsupported(ref bool __result)
        {
            // The __result and return-false pair is Harmony's prefix form, so the original method
            // is skipped and its caller sees false.
            __result = false;
            return false;
        }

        private static ItemDrop.ItemData RcFresh(string prefab)
        {
            var src = ObjectDB.instance.GetItemPrefab(prefab);
            // The prefab's item data is cloned and then reset to one item of quality 1, with empty
            // custom data and full durability.
            var item = src.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = src;
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_customData = new Dictionary<string, string>();
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        /// <summary>
        /// A new crafter with Crit set to 0 is built on every access.
        /// </summary>
        private static Craft.Crafter RcPlain => new Craft.Crafter { Crit = 0f };

        private static Craft.Outcome RcDo(ItemDrop.ItemData it, int seed, Craft.Crafter me, params string[] mods)
        {
            var plan = Craft.Prepare(it, mods, 5, me);
            // A plan that fails comes back as an Outcome carrying only its Why.
            if (!plan.Ok) return new Craft.Outcome { Why = plan.Why };
            // The Random is seeded, so the same item, mods and seed give the same outcome.
            return Craft.Apply(plan, it, me, new Random(seed));
        }

        private static IEnumerator RunicIconStep(Player p)
        {
            ErrStart();
            int bad = 0;
            var icon = Anvil.Prefab?.GetComponent<Piece>()?.m_icon;
            // Out is checked only for null here, so a null Out gives "runic-anvil-icon.png" and an
            // empty one gives "-anvil-icon.png".
            string file = (Out ?? "runic") + "-anvil-icon.png";
            try
            {
                // A missing prefab or icon throws here, and the catch counts it as a problem.
                var r = icon.textureRect;
                var tex = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                // Only the sprite's own rectangle is copied out of its texture.
                tex.SetPixels(icon.texture.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height));
                tex.Apply();
                File.WriteAllBytes(file, tex.EncodeToPNG());
                Line($"  icon saved {file} {r.width}x{r.height}");
            }
            catch (Exception e) { bad++; Line($"  icon not saved: {e.Message} ! FAIL"); }
            yield return W(.1f);
            Line($"  runicicon: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }

        // What the player's bag holds, counted by prefab.
        private static Dictionary<string, int> SvBag(Player p)
        {
            var counts = new Dictionary<string, int>();
            foreach (var it in p.GetInventory().GetAllItems())
            {
                // Items without a drop prefab are keyed by their shared name.
                string key = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                // Stacks of the same key add up, so stacks of 20 and 5 give 25.
                counts[key] = (counts.TryGetValue(key, out var c) ? c : 0) + it.m_stack;
            }
            return counts;
        }

        private static string SvDiff(Dictionary<string, int> before, Dictionary<string, int> after)
        {
            var parts = new List<string>();
            // Keys from both snapshots are compared in sorted order, and a key missing from one
            // side counts as 0 there.
            foreach (var k in before.Keys.Union(after.Keys).OrderBy(x => x))
            {
                int d = (after.TryGetValue(k, out var a) ? a : 0) - (before.TryGetValue(k, out var b) ? b : 0);
                // For example, before {Wood 10} and after {Wood 7, Stone 2} gives "Stone +2, Wood
                // -3", and no change at all gives "none".
                if (d != 0) parts.Add($"{k} {(d > 0 ? "+" : "")}{d}");
            }
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "none";
        }

        private static Mod SvChance(Subject chip, float v)
            => new Mod(Stat.SalvageReturnChance, v, false) { Overs = new[] { chip } };

        private static IEnumerator Search1018(Player p)
        {
            ErrStart();
            // Ensure is called first so that Instance is set when it is read.
            TreeWindow.Ensure();
            var w = TreeWindow.Instance;
            if (w == null) { Line("  ! no tree window"); yield break; }
            int bad = 0;
            // The same checks run on the main tree and then on the craft tree.
            foreach (bool craft in new[] { false, true })
            {
                // Null and Broken nodes are left out of every check.
                var nodes = (craft ? CraftTree.SearchNodes.Values : Tree.Nodes.Values).Where(n => n != null && !n.Broken).ToList();
                string tree = craft ? "craft tree" : "main tree";
                // A tree with no usable nodes counts as a problem.
                if (nodes.Count == 0) { Line($"  ! {tree}: no nodes"); bad++; continue; }
                // The category alone must not find a node: in the largest category, every hit has to carry the
                // searched word in its own text.
                var bucket = nodes.Where(n => !string.IsNullOrEmpty(n.DisplayCategory) && n.DisplayCategory.Trim().Length >= 4
                    && n.DisplayCategory.IndexOf(',') < 0)
                    .GroupBy(n => n.DisplayCategory).OrderByDescending(g => g.Count()).FirstOrDefault();
                if (bucket != null)
                {
                    string probe = bucket.Key;
                    var hits = w.SearchProbe(craft, probe);
                    string folded = SearchText.FoldForSearch(probe);
                    // A hit counts against the search only when the node's own folded text lacks
                    // the folded category.
                    var revived = bucket.Where(n => hits.Contains(n.Id) && !OwnText(n).Contains(folded)).Select(n => n.Name).ToList();
                    bool alone = revived.Count == 0;
                    if (!alone) bad++;
                    Line($"  t1103 {tree}: category '{probe}' ({bucket.Count()} nodes in it): hits {hits.Count}, found by the category alone {revived.Count}{(revived.Count > 0 ? " [" + string.Join(", ", revived.Take(4).ToArray()) + "]" : "")} (expected 0){(alone ? "" : "  ! FAIL")}");
                }
                else Line($"  t1103 {tree}: SKIP category - no node has a category");
                // The probe is the first node name of at least 5 characters without a comma.
                var onName = nodes.FirstOrDefault(n => !string.IsNullOrEmpty(n.Name) && n.Name.Length >= 5 && n.Name.IndexOf(',') < 0);
                bad += Expect(w, craft, tree, "node name", onName, onName?.Name);
                Node onText = null;
                string quotable = null;
                // The probe is the first node with a stat line from which Words can take a query.
                foreach (var nd in nodes)
                {
                    foreach (var m in NodeMetadata.Rows(nd))
                    {
                        string line = Words(StatText.DescribeMod(m));
                        if (line != null) { onText = nd; quotable = line; break; }
                    }
                    if (onText != null) break;
                }
                bad += Expect(w, craft, tree, "affix text", onText, quotable);
                Node onOption = null;
                NodeOption optionPick = null;
                foreach (var nd in nodes)
                {
                    if (nd.Options == null) continue;
                    // The first option that is not Broken, has a usable name and has text that
                    // Words can use is chosen.
                    optionPick = nd.Options.FirstOrDefault(o => o != null && !o.Broken
                        && !string.IsNullOrEmpty(o.Name) && o.Name.Length >= 5 && o.Name.IndexOf(',') < 0 && Words(o.Text) != null);
                    if (optionPick != null) { onOption = nd; break; }
                }
                bad += Expect(w, craft, tree, "mastery option name", onOption, optionPick?.Name);
                bad += Expect(w, craft, tree, "mastery option description", onOption, optionPick == null ? null : Words(optionPick.Text));
                // Yields one frame between the two trees.
                yield return null;
            }
            Line(bad == 0 ? "  search: OK" : $"  search: {bad} problem(s)");
            Line($"  errors: {ErrStop()}");
        }

        private static int Expect(TreeWindow w, bool craft, string tree, string what, Node n, string query)
        {
            // Missing data is reported as SKIP and returns 0, so it never counts as a failure.
            if (n == null || string.IsNullOrEmpty(query)) { Line($"  t1103 {tree}: SKIP {what} - nothing to search for"); return 0; }
            var hits = w.SearchProbe(craft, query);
            bool found = hits.Contains(n.Id);
            Line($"  t1103 {tree}: {what} '{query}' -> hits {hits.Count}, the node '{n.Name}' found {B(found)} (expected True){(found ? "" : "  ! FAIL")}");
            // The 0 or 1 returned here is added to the caller's problem count.
            return found ? 0 : 1;
        }

        // A line worth searching for: plain words, past any colour tags, free of digits and range signs.
        private static string Words(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var sb = new System.Text.StringBuilder();
            bool inTag = false;
            foreach (char c in text)
                if (c == '<') inTag = true; else if (c == '>') inTag = false; else if (!inTag) sb.Append(c);
            // The text is cut at punctuation and brackets, and each piece is tried in turn for a
            // run of at least 2 clean words and 8 characters.
            foreach (string piece in sb.ToString().Split(new[] { ',', '.', ';', ':', '(', ')', '\n', '{', '}', '"', '«', '»' }))
            {
                var take = new List<string>();
                foreach (string w in piece.Split(' '))
                {
                    // A word is clean without digits, '%', '+', '×' or the '−' sign, and ordinary
                    // hyphens are allowed.
                    if (w.Length > 0 && !w.Any(char.IsDigit) && w.IndexOf('%') < 0 && w.IndexOf('+') < 0 && w.IndexOf('×') < 0 && w.IndexOf('−') < 0)
                    {
                        take.Add(w);
                        // A run stops at 4 words: "+10% fire damage to burning foes" drops "+10%"
                        // and returns "fire damage to burning".
                        if (take.Count == 4) break;
                    }
                    else if (w.Length > 0) { if (take.Count >= 2) break; take.Clear(); }
                }
                string line = string.Join(" ", take.ToArray());
                if (take.Count >= 2 && line.Length >= 8) return line;
            }
            return null;
        }

        // What the node says about itself, folded the way the search is folded before it is compared.
        private static string OwnText(Node n)
        {
            var sb = new System.Text.StringBuilder();
            // Name, title, description, stat lines and each option's name, title and text are
            // joined by newlines and folded once at the end.
            sb.Append(n.Name).Append('\n').Append(n.Title).Append('\n').Append(n.Description).Append('\n');
            foreach (var m in NodeMetadata.Rows(n)) sb.Append(StatText.DescribeMod(m)).Append('\n');
            if (n.Options != null)
                foreach (var o in n.Options)
                    if (o != null) sb.Append(o.Name).Append('\n').Append(o.Title).Append('\n').Append(o.Text).Append('\n');
            return SearchText.FoldForSearch(sb.ToString());
        }
    }
}
