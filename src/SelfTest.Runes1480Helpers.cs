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
    }
}
