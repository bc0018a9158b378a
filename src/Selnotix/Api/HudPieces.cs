/*
 * Collects the current HUD elements as HudPiece entries and records claims on them through Pov
 * under "hud." plus the piece id. Pieces looks each element up fresh: the level panel comes from
 * the HudWidget instance and the rest by child name under the game Hud's root object. An element
 * that does not exist yet is simply left out of the list.
 */
using System.Collections.Generic;
using UnityEngine;
using static PassiveTree.Plugin;
using PassiveTree.UI;

namespace Selnotix.Api
{
    /// <summary>
    /// Path of Selnotix's own HUD cluster as named RectTransforms a companion mod may re-anchor.
    /// </summary>
    public static class HudPieces
    {
        /// <summary>The pieces, rebuilt on every call -- their containers are created on demand
        /// and absent at launch.</summary>
        public static IReadOnlyList<HudPiece> Pieces()
        {
            var r = new List<HudPiece>();
            var widget = HudWidget.Instance;
            // Unity objects are tested through their bool conversion, which is false for destroyed
            // objects as well as null ones.
            if (widget && widget.PanelRect) r.Add(new HudPiece
                { Id = "level", Title = Texts.Get("api.hud.level", "Level"), Rect = widget.PanelRect });
            var root = Hud.instance ? Hud.instance.m_rootObject : null;
            if (root)
                foreach (var (id, name, titleKey, fallback) in known)
                {
                    // Transform.Find with a plain name searches only direct children, so each name
                    // must sit right under the Hud root.
                    var rt = root.transform.Find(name) as RectTransform;
                    if (rt) r.Add(new HudPiece { Id = id, Title = Texts.Get(titleKey, fallback), Rect = rt });
                }
            return r;
        }

        /// <summary>Park a piece: record <paramref name="owner"/> as its claimant.</summary>
        public static void Claim(string id, string owner) => Pov.SetHost("hud." + id, owner);

        /// <summary>Is this piece taken this session?</summary>
        internal static bool Claimed(string id) => Pov.HostOf("hud." + id) != null;

        /// <summary>
        /// Maps each public id to its child object's name and to the text key whose fallback is the
        /// English title.
        /// </summary>
        private static readonly (string id, string name, string titleKey, string fallback)[] known =
        {
            ("buffs",       "PT_BuffStrip",       "api.hud.buffs",       "Path of Selnotix effects"),
            ("monolith",    "PT_MonolithGuardBar","api.hud.monolith",    "Rune monolith"),
            ("shield",      "PT_RuneShieldBar",   "api.hud.shield",      "Energy shield"),
            ("gauges",      "PT_Gauges",          "api.hud.gauges",      "Gauges"),
            ("craft-queue", "PT_CraftQueueBar",   "api.hud.craft-queue", "Crafting queue"),
            ("tasks",       "FollowedProfessions","api.hud.tasks",       "Followed tasks"),
        };
    }
}
