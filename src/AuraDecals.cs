using System.Collections.Generic;

namespace PassiveTree;

/// <summary>
/// The ground decals under auras: the board of aura decals a player publishes on its ZDO for
/// everyone to draw, and the rarity modifiers a creature wears that its own decal follows. The
/// first commit ships no decal art, so drawing keeps what each player shows and paints nothing.
/// </summary>
public static class AuraDecals
{
    const string BoardKey = "pt.aura.board";

    /// <summary>One bit of the board for an aura, the same on every machine.</summary>
    public static int BoardBit(string auraId) => string.IsNullOrEmpty(auraId) ? 0 : 1 << (int)((uint)auraId.GetStableHashCode() % 31u);

    /// <summary>Writes the local player's board to its ZDO when it changed.</summary>
    public static void PublishBoard(Player me, int bits)
    {
        var zdo = me != null && me.m_nview != null ? me.m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetInt(BoardKey, 0) != bits) zdo.Set(BoardKey, bits);
    }

    /// <summary>The board each player shows, as last drawn.</summary>
    public static readonly Dictionary<Player, int> Shown = new Dictionary<Player, int>();

    public static void DrawBoard(Player p, ZDO zdo, bool near)
    {
        if (p == null) return;
        int bits = near && zdo != null ? zdo.GetInt(BoardKey, 0) : 0;
        if (bits == 0) Shown.Remove(p); else Shown[p] = bits;
    }

    public static class Holder
    {
        /// <summary>The modifiers each creature wears, which its decal follows.</summary>
        public static readonly Dictionary<Character, RarityMods.Mod> Worn = new Dictionary<Character, RarityMods.Mod>();

        public static void Sync(Character owner, RarityMods.Mod worn)
        {
            if (owner == null) return;
            if (worn == 0) Worn.Remove(owner); else Worn[owner] = worn;
        }
    }
}
