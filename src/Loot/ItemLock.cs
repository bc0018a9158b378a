/*
 * Decides which items refuse changes: corrupted items take no rune, legendaries take only
 * whetstones, socket work and, while uncorrupted, the corruption rune, and reflected items count
 * as locked for property changes; Why supplies the matching message.
 */
using HarmonyLib;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace PassiveTree.Loot;

/// <summary>Locked properties: corrupted and legendary items cannot be modified,
/// and reflected items keep their properties.</summary>
public static class ItemLock
{
    /// <summary>
    /// Legendary status comes from Rarity.Of; a null item is never legendary.
    /// </summary>
    public static bool Legendary(ItemDrop.ItemData? it) => it != null && Rarity.Of(it) == ItemRarity.Legendary;

    /// <summary>
    /// This rune-free check locks every legendary, while the overload with a rune lets through what
    /// LegendaryTakes allows.
    /// </summary>
    public static bool Is(ItemDrop.ItemData? it) => ItemCorruption.Is(it) || Legendary(it);

    /// <summary>Socket work: runes that punch a socket or carry a sigil.</summary>
    public static bool SocketWork(string rune) =>
        rune != null && (ItemSockets.KindOfPunch(rune) != 0 || ItemSockets.SigilOf(rune) != null);

    /// <summary>A legendary still takes whetstones, socket work and the corruption
    /// rune, the latter only while it is not corrupted.</summary>
    public static bool LegendaryTakes(string? rune, ItemDrop.ItemData? it) =>
        CraftItems.IsWhet(rune) || SocketWork(rune) ||
        (rune == "PT_RuneOfCorruption" && !ItemCorruption.Is(it));

    /// <summary>Lock for applying a given rune: corrupted items take nothing,
    /// legendaries only what <see cref="LegendaryTakes"/> allows.</summary>
    public static bool Is(ItemDrop.ItemData? it, string? rune) =>
        ItemCorruption.Is(it) || (Legendary(it) && !LegendaryTakes(rune, it));

    /// <summary>
    /// Why checks corruption first, then legendary, and otherwise returns the reflected text even
    /// for an unlocked item, so it fits only after Properties is true.
    /// </summary>
    public static bool Properties(ItemDrop.ItemData? it) => Is(it) || ItemReflected.Is(it);

    /// <summary>Explanation shown for a locked item: corrupted, legendary or reflected.</summary>
    public static string Why(ItemDrop.ItemData? it) =>
        !ItemCorruption.Is(it) ? (Legendary(it)
            ? L.Id("loot.why.legendary", "Legendary items cannot be modified")
            : L.Id("loot.why.reflected", "A reflected item keeps its properties: they cannot be changed"))
        : L.Id("loot.why.corrupted", "Corrupted items cannot be modified");
}
