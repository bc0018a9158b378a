/*
 * Holds the gem instance bound to each hotbar column in Bound and answers queries about it. Set
 * and Clear change Bound and then run Unbind, Ups, resync and Changed. The other helpers map an
 * inventory item to its column, among the first eight cells of row 0, and find the board cell
 * whose gem fits that item.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Gems;

public static partial class HotbarBinds
{
    public const string SaveKey = "pt.hb";

    public static int Revision => _rev;

    public static bool Bindable(GemDef d)
    {
        return d != null && GemBoard.Plain(d) && d.Cat != GemCat.Region;
    }

    public static Bind? At(int col)
    {
        // At and Count treat an entry as bound only while Gem resolves its Def to a GemDef.
        if (col < 0 || col >= Bound.Length || Bound[col].Gem == null)
            return null;
        return Bound[col];
    }

    public static int Count
    {
        get
        {
            var n = 0;
            foreach (var b in Bound)
                if (b.Gem != null)
                    n++;
            return n;
        }
    }

    public static List<int> ColumnsOf(string iid)
    {
        var o = new List<int>();
        for (int c = 0, n = Bound.Length; c < n; c++)
            if (Bound[c].Iid == iid)
                o.Add(c);
        return o;
    }

    /// <summary>
    /// Set unbinds col first, and a null gem or one without a def leaves it that way. Duplicates
    /// are removed through Clear, which fires its own Changed before Set's.
    /// </summary>
    public static void Set(int col, GemInstance g)
    {
        if (col < 0 || col >= Bound.Length)
            return;
        Unbind(col);
        if (g != null && g.Def != null)
        {
            // Keep at most one column per gem.
            foreach (var k in ColumnsOf(g.Instance))
                Clear(k);
            Bound[col] = new Bind { Iid = g.Instance, Def = g.Def.Id };
        }

        Ups();
        resync = true;
        Changed();
    }

    public static void Clear(int col)
    {
        if (col < 0 || col >= Bound.Length)
            return;
        Unbind(col);
        Bound[col] = new Bind { Iid = "", Def = "" };
        Ups();
        resync = true;
        Changed();
    }

    public static int ColumnOf(Player p, ItemDrop.ItemData it)
    {
        if (p == null || it == null)
            return -1;
        // Items are matched by reference; -1 means the item isn't in those eight cells.
        for (var i = 0; i < 8; i++)
            if (p.GetInventory().GetItemAt(i, 0) == it)
                return i;
        return -1;
    }

    public static bool Fits(GemDef d, Player p, ItemDrop.ItemData it)
    {
        if (!Bindable(d) || p == null || it == null)
            return false;
        return ColumnOf(p, it) >= 0 && Hit(d, it.m_shared);
    }

    internal static bool Floors(int r, int c, bool left)
    {
        var squad = left && PassiveTreePlugin.GemBindLeft != null && PassiveTreePlugin.GemBindLeft.Value;
        // E.g. r 8, c 0 is true by the first test; r 2, c 3 is false, since 3 minus 2 isn't 8. The
        // squad flag needs both left and GemBindLeft.
        return r >= c || c - r == 8 && GemSim.Skilled(squad);
    }

    public static string CellOf(BoardState b, string iid)
    {
        // Returns iid when it names a non-inert node, in Nodes or else in Initial, that ColumnOf
        // places in a column; otherwise returns an empty string.
        if (b != null && iid != "" && b.Nodes != null)
        {
            if (b.Nodes.TryGetValue(iid, out var n) && !n.Inert && ColumnOf(b, n) >= 0)
                return iid;
            if (b.Initial != null && b.Initial.TryGetValue(iid, out n) && !n.Inert && ColumnOf(b, n) >= 0)
                return iid;
        }

        return "";
    }

    public static string CellFor(BoardState b, Player p, ItemDrop.ItemData it)
    {
        if (b == null || p == null || it == null)
            return "";
        var c = ColumnOf(p, it);
        if (c < 0)
            return "";
        // The first non-stale slot whose node lies in the item's column decides the result. Its
        // BoardState.Slot key, built with the node column minus one, is returned only when
        // GemSim.Fits accepts the socketed image item together with this item; otherwise the
        // result is an empty string.
        for (int i = 0, n = b.Slot.Count; i < n; i++)
        {
            if (Stale(b, b.Slot[i]))
                continue;
            if (b.Nodes == null || !b.Nodes.TryGetValue(b.Slot[i], out var k) || ColumnOf(b, k) != c)
                continue;
            if (it == null || !b.Images.TryGetValue(k.Instance, out var img) || img == null || img.Item == null)
                return "";
            return GemSim.Fits(k, p.GetPlayerID(), img.Item, it)
                ? BoardState.Slot(b.Row, b.Column, k.Row, k.Column - 1, k.Instance)
                : "";
        }

        return "";
    }

    public struct Bind
    {
        public string Iid;
        public string Def;

        public GemDef Gem => GemCore.Def(Def);
    }

    public enum Look
    {
        Empty,
        Live,
        NoFit,
        Gone
    }

    public enum Why
    {
        None,
        Bound,
        Own,
        First
    }
}
