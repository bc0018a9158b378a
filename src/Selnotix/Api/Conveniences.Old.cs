using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree;
using PassiveTree.Gems;
using PassiveTree.UI;

namespace Selnotix.Api
{
    /// <summary>The workbench radius: whether crafting reaches into nearby chests,
    /// how far it reaches, and whether the circle is shown.</summary>
    public static class Conveniences
    {
        /// <summary>Whether crafting looks inside chests within the workbench's reach.</summary>
        public static bool CraftFromChests
        {
            // Read-only here: the chest reach follows from the passive, not from the API.
            get => ChestRadius.Taken;
        }
        /// <summary>The reach a station currently has, or 0 when crafting from chests is off.</summary>
        public static float ChestReach(CraftingStation station) =>
            ChestRadius.Taken ? ChestRadius.Reach(station) : 0f;

        /// <summary>Whether the circle is drawn around the station.</summary>
        public static bool ChestCircleShown { get => ChestRadius.Showing; set => ChestRadius.Showing = value; }
    }

    /// <summary>The quick-stack buttons. Answers what is already known, and claims the
    /// tooltip strip only through the <see cref="Pov.SetHost"/> convention.</summary>
    public static class QuickStack
    {
        /// <summary>Whether the "Tidy Pack" passive has been taken, and so whether the
        /// quick-stack buttons are being drawn on the player's HUD right now.</summary>
        public static bool Available => Progress.Current?.Stats?.Has(Stat.TidyPack) == true;

        /// <summary>The key that stacks what the bag already holds, as the settings show it.</summary>
        public static string StackKey => Plugin.QuickStackKey == null ? "" :
            PassiveTree.Gear.Keys.Short(Plugin.QuickStackKey.Value);

        /// <summary>The key that tidies the bag, as the settings show it.</summary>
        public static string SortKey => Plugin.SortBagKey == null ? "" :
            PassiveTree.Gear.Keys.Short(Plugin.SortBagKey.Value);

        /// <summary>Claim the HUD's tooltip strip, so a host can show the keys itself
        /// somewhere friendlier. Can be undone at any time.</summary>
        public static void HostButtons(string owner) => Pov.SetHost("quickstack", owner);

        /// <summary>Who has claimed the strip, or null when nobody has.</summary>
        public static string ButtonsHostedBy => Pov.HostOf("quickstack");

        // ── The lock provider ──

        /// <summary>Registered locks, in no particular order: any one member holding is
        /// enough to refuse a transfer/stack/sort. A dictionary, not a list, so a re-init
        /// of the same mod simply replaces its own entry.</summary>
        private static readonly Dictionary<string, Func<Player, Vector2i, bool>> locks =
            new Dictionary<string, Func<Player, Vector2i, bool>>();

        /// <summary>Add a lock predicate: "don't move the item at this cell". Pass null to
        /// remove. Any throw from the predicate counts as "not locked" — a sloppy lock never
        /// becomes a wedged inventory button.</summary>
        public static void Lock(string owner, Func<Player, Vector2i, bool> isLocked)
        {
            // A null or empty owner is ignored, so no anonymous lock can be added.
            if (string.IsNullOrEmpty(owner)) return;
            // Registering again under the same owner replaces the earlier predicate.
            if (isLocked == null) locks.Remove(owner);
            else locks[owner] = isLocked;
        }

        /// <summary>Remove this mod's lock entry. Equivalent to Lock(owner, null) —
        /// for callers who read better as Unlock than Lock(owner, null).</summary>
        public static void Unlock(string owner)
        {
            if (owner != null) locks.Remove(owner);
        }

        /// <summary>True when any registered lock says the cell must not move.</summary>
        public static bool IsLocked(Player player, Vector2i position)
        {
            // With no locks registered nothing is locked, and the predicates are never called.
            if (player == null || locks.Count == 0) return false;
            foreach (var fn in locks.Values)
            {
                // The first predicate to say true ends the search, so later ones may not run.
                try { if (fn(player, position)) return true; }
                catch { /* a sloppy lock must not break the inventory */ }
            }
            return false;
        }
    }

    /// <summary>One of the small HUD islands PoV draws for itself — a stable id, a
    /// human title, and the RectTransform a host needs to dock a bar to it.</summary>
    public sealed class HudPiece
    {
        /// <summary>A stable, short key (lower-case words): buffs, monolith, shield...</summary>
        public string Id { get; internal set; }

        /// <summary>What the player reads — already translated.</summary>
        public string Title { get; internal set; }

        /// <summary>The piece's root. Dock under it, measure it or borrow its font — never
        /// disable it or push its size.</summary>
        public RectTransform Rect { get; internal set; }

        /// <summary>Who has claimed this piece's centre, if anyone has.</summary>
        public string ClaimedBy => Pov.HostOf("hud." + Id);
    }

    /// <summary>Path of Selnotix's own HUD islands, for a mod that wants to sit beside
    /// the buffs or the rune shield instead of fighting them for screen space.
    ///
    /// <para>The claim follows the general Pov.SetHost convention.</para></summary>
    public static class HudPieces
    {
        /// <summary>Every piece PoV currently has open on screen. A piece not shown yet
        /// is simply absent, so host by watching, not by caching the first list you get.</summary>
        public static IReadOnlyList<HudPiece> Pieces()
        {
            var list = new List<HudPiece>();
            // The level panel is looked up apart from the Hud root, so it can appear even when the
            // root is missing.
            var level = HudWidget.Instance != null ? HudWidget.Instance.PanelRect : null;
            // Unity's overloaded truthiness also drops a destroyed object that is not yet null in
            // C#.
            if (level) list.Add(new HudPiece { Id = "level", Title = Texts.Get("api.hud.level", "Level"), Rect = level });

            var root = Hud.instance != null ? Hud.instance.m_rootObject : null;
            if (root)
                foreach (var (id, node, key, fallback) in known)
                {
                    // Find looks only at the path under the root; a node that is absent or not a
                    // RectTransform is skipped.
                    var rect = root.transform.Find(node) as RectTransform;
                    if (rect) list.Add(new HudPiece { Id = id, Title = Texts.Get(key, fallback), Rect = rect });
                }
            return list;
        }

        /// <summary>Ask (or give back) one piece's centre.</summary>
        public static void Claim(string id, string owner) => Pov.SetHost("hud." + id, owner);

        // id · the node's own name under Hud's root · its key · its fallback.
        // A moved piece stops appearing here and says nothing.
        private static readonly (string id, string node, string key, string fallback)[] known = {
            ("buffs",    "PT_BuffStrip",       "api.hud.buffs",    "Path of Selnotix effects"),
            ("monolith", "PT_MonolithGuardBar","api.hud.monolith",  "Rune monolith"),
            ("shield",   "PT_RuneShieldBar",   "api.hud.shield",    "Energy shield"),
            ("gauges",   "PT_Gauges",          "api.hud.gauges",   "Gauges"),
            ("craft-queue", "PT_CraftQueueBar","api.hud.craft-queue","Crafting queue"),
            ("tasks",    "FollowedProfessions","api.hud.tasks",    "Followed tasks"),
        };

        /// <summary>
        /// A piece counts as claimed whenever any owner is recorded for its key.
        /// </summary>
        internal static bool Claimed(string id) => Pov.HostOf("hud." + id) != null;
    }
}
