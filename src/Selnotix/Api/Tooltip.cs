/*
 * Wraps the internal tooltip builder for other mods: it fills a fresh row list and swallows any
 * exception, so callers get empty text or an empty list instead.
 */
using System.Collections.Generic;
using UnityEngine;
using Selnotix.Api;
using PassiveTree;
using PassiveTree.UI;
using static PassiveTree.Plugin;

namespace Selnotix.Api
{
    /// <summary>Tooltip text. Every method tolerates a null item and returns an empty
    /// result rather than throwing -- a hover handler may never break the tooltip area.</summary>
    public static class Tooltip
    {
        /// <summary>The item's full tooltip text, plus its affix rows. "" on a null item or
        /// when the text cannot be built.</summary>
        public static string Describe(ItemDrop.ItemData item, out IReadOnlyList<AffixRow> affixes)
        {
            var rows = new List<AffixRow>();
            // affixes gets the list before any return or exception, so callers always receive a
            // non-null list, which ApiDescribe fills in place.
            affixes = rows;
            if (item == null) return "";
            try { return ItemTooltip.ApiDescribe(item, rows); }
            catch { return ""; }
        }

        /// <summary>The item's implicit lines. Empty on a null or implicit-less item.</summary>
        public static IReadOnlyList<AffixRow> Implicits(ItemDrop.ItemData item)
        {
            var rows = new List<AffixRow>();
            if (item == null) return rows;
            // Any exception is discarded and the list is returned as it stands.
            try { ItemTooltip.ApiImplicits(item, rows); } catch { }
            return rows;
        }
    }
}
