using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// <summary>The six paths a character can swear to, and how a chosen path gates the tree.</summary>
public static class TreePaths
{
    // The chosen path's key, saved in the character's custom data.
    private const string SaveKey = "pt.path";

    /// <summary>Set once the check for characters made before the paths existed has run.</summary>
    private const string AdoptedKey = "pt.path.adopted";

    /// <summary>Set for such an older character: they may choose a path freely.</summary>
    private const string FreeKey = "pt.path.free";

    /// <summary>True while the oath is being sworn.</summary>
    public static bool Swearing;

    /// <summary>The path being considered before the oath is sworn. Null outside that moment.</summary>
    public static Def Preview;

    /// <summary>The player the free-choice reminder was last shown to.</summary>
    private static Player told;

    public static readonly List<Def> All = new()
    {
        new Def { Key = "dreng", Name = "Dreng", Attr = "Strength", Sector = Branch.War },
        new Def { Key = "skitalets", Name = "Wanderer", Attr = "Dexterity", Sector = Branch.Wind },
        new Def { Key = "koldun", Name = "Seidman", Attr = "Intelligence", Sector = Branch.Eitr },
        new Def { Key = "ratnik", Name = "Armsman", Attr = "Strength and Dexterity", Sector = Branch.Flesh },
        new Def { Key = "trickster", Name = "Trickster", Attr = "Dexterity and Intelligence", Sector = Branch.Toil },
        new Def { Key = "warden", Name = "Warden", Attr = "Strength and Intelligence", Sector = Branch.Steel },
    };

    /// <summary>
    /// A null key yields null instead of searching.
    /// </summary>
    public static Def Find(string key) => key == null ? null : All.Find(d => d.Key == key);

    /// <summary>The paths ordered by the angle of their gate on the wheel, starting at the first path's gate.
    /// Use this instead of indexing All wherever the ORDER on screen matters; All stays in code order.</summary>
    public static List<Def> Clockwise()
    {
        float start = GateAngle(All[0]);
        var order = new List<Def>(All);
        // Sorts by how far each gate lies clockwise from the first path's gate, wrapped into
        // 0–360, so All[0] comes first at distance 0.
        order.Sort((a, b) => Mathf.Repeat(start - GateAngle(a), 360f).CompareTo(Mathf.Repeat(start - GateAngle(b), 360f)));
        return order;
    }

    /// <summary>The angle in degrees of a path's gate around the tree's centre; 0 when it has none.</summary>
    internal static float GateAngle(Def d)
    {
        string gate = GateOf(d);
        if (gate == null || !Tree.Nodes.TryGetValue(gate, out var n)) return 0f;
        // Atan2 gives degrees in −180..180, measured counter-clockwise from +x in tree space.
        return Mathf.Atan2(n.Pos.y, n.Pos.x) * Mathf.Rad2Deg;
    }

    /// <summary>Unchoose. The tree window has no button for this — it waits for a console command.</summary>
    public static void Reset()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        // Free-choice state is left as it is; only the chosen path is removed.
        player.m_customData.Remove(SaveKey);
        player.m_customData[AdoptedKey] = "1"; // don't re-run the older-character check
        Preview = null;
    }

    /// <summary>The head the tree colours itself with, or null while no path is chosen.</summary>
    public static Def Chosen
    {
        get
        {
            var p = Player.m_localPlayer;
            return p != null && p.m_customData.TryGetValue(SaveKey, out var key) ? Find(key) : null;
        }
    }

    /// <summary>What the tree should look at right now: the chosen path, or else the one being considered.</summary>
    public static Def Shown => Chosen ?? Preview;

    public static void Choose(Def d)
    {
        var player = Player.m_localPlayer;
        if (player == null || d == null) return;
        // Tally the choice, noting how it was made.
        Link.Count(
            "path." + d.Key + (Swearing ? ".oath" : FreeChoice ? ".free" : ".tree"), 1L);
        player.m_customData[SaveKey] = d.Key;
        // The free-choice offer is used up by any choice.
        player.m_customData.Remove(FreeKey);
        Preview = null;
        Plugin.Log?.LogInfo("[Path] chosen: " + d.Key);
    }

    /// <summary>The tree gate in this path's sector. Null when there is none.</summary>
    public static string GateOf(Def d)
    {
        if (d == null) return null;
        foreach (var g in Tree.Gates)
            if (Tree.Nodes.TryGetValue(g, out var n) && n.Branch == d.Sector) return g;
        return null;
    }

    /// <summary>Characters made before the paths existed: no path recorded, but they have spent points or
    /// started gates. They are offered a free path choice. Checked once per character.</summary>
    public static void AdoptLegacy(Progress pr)
    {
        var player = Player.m_localPlayer;
        // Runs at most once per character: the adopted marker is written before the check,
        // whatever the result.
        if (player == null || pr == null || Chosen != null || player.m_customData.ContainsKey(AdoptedKey)) return;
        player.m_customData[AdoptedKey] = "1";
        // Characters with no spending, no open gates and no started or allocated gate are treated
        // as new and get no free choice.
        bool grown = pr.SpentPoints > 0 || pr.OpenGates.Count > 0;
        if (!grown)
            foreach (var g in Tree.Gates) if (pr.GateStarted(g) || pr.Allocated.Contains(g)) { grown = true; break; }
        if (!grown) return;
        player.m_customData[FreeKey] = "1";
        Plugin.Log?.LogInfo("[Path] character from before the paths: path choice offered in the tree window");
    }

    /// <summary>An older character who has not chosen a path yet and may choose one freely.</summary>
    public static bool FreeChoice { get { var p = Player.m_localPlayer; return p != null && Chosen == null && p.m_customData.ContainsKey(FreeKey); } }

    /// <summary>May this CLICK allocate a node? Only with a chosen path. Before any gate is taken, only the
    /// chosen path's gate (or, in test mode, a node next to it) may be taken.</summary>
    public static bool Allows(Progress pr, Node n)
    {
        Def d = Chosen;
        if (d == null) return false;
        // Once any gate is taken, path gating no longer restricts clicks.
        if (pr.GatesTaken > 0) return true;
        string gate = GateOf(d);
        if (gate == null) return true;                             // path with no gate — nothing to restrict
        if (n.Id == gate) return true;                             // the path's own gate
        return Tree.FreeGates && n.Links.Contains(gate);           // test mode: a neighbour of the gate
    }

    /// <summary>The arrow sits under the gate of the SHOWN path, or everywhere once a gate is taken.</summary>
    public static bool ArrowAt(Progress pr, string gate)
    {
        // Once a gate is taken the arrow shows under every gate.
        if (pr != null && pr.GatesTaken > 0) return true;
        Def sworn = Shown;
        return sworn != null && GateOf(sworn) == gate;
    }

    public sealed class Def
    {
        public string Key;
        public string Name;
        public string Attr;
        public Branch Sector;

        private Sprite face;
        /// <summary>
        /// A separate flag lets a failed (null) load be cached, so the load is not retried each
        /// frame.
        /// </summary>
        private bool faceLooked;
        private readonly Dictionary<string, Sprite> art = new();

        public string Shown => L.Id("path." + Key + ".name", Name);
        public string AttrShown => L.Id("path." + Key + ".attr", Attr);
        public string Of => L.Id("path." + Key + ".of", Name);
        public Color Colour => Tree.BranchColor(Sector);
        public string Hex => ColorUtility.ToHtmlStringRGB(Colour);

        /// <summary>The path's medal in the given state, loaded once.</summary>
        public Sprite Medal(string state)
        {
            if (!art.TryGetValue(state, out var sprite))
                art[state] = sprite = UiKit.LoadSprite("PassiveTree.path." + Key + "-" + state + ".png", 100f, null);
            return sprite;
        }

        public Sprite Portrait => Medal("normal");

        public Sprite Face
        {
            get
            {
                if (!faceLooked)
                {
                    faceLooked = true;
                    face = UiKit.LoadSprite("PassiveTree.path-" + Key + "-512.png", 100f, null);
                }
                return face;
            }
        }
    }

    /// <summary>Once per local player: offer older characters their free path choice.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    private static class Remind
    {
        private static void Postfix(Player __instance)
        {
            // Runs once per player object; a new local player object triggers it again. Characters
            // with a path are skipped without being marked.
            if (__instance != Player.m_localPlayer || told == __instance || Progress.Current == null || Chosen != null) return;
            told = __instance;
            // Adoption runs before FreeChoice is read, so the reminder appears on the first
            // eligible frame.
            AdoptLegacy(Progress.Current);
            if (FreeChoice)
                __instance.Message(MessageHud.MessageType.Center, L.Id("ui.path.free-choice", "The passive tree has changed: open it and choose your path. Your allocated passives stay."));
        }
    }
}
