using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Значка статуса берём у узла, который ему поставил.
///
/// Узел умеет много статусов, но значок только одному. Поэтому знак ставят
/// не узлы, а взятые - по одному на каждый статус.
///
/// Здесь обратное направление: просим у дерева - кто из взятых его дал -
/// и берём значок у него. Что именно "его", решает не мы, а тот, кто зовёт.
/// </summary>
public static class StatusIcons
{
    static readonly Dictionary<string, KeyValuePair<int, Sprite>> cache = new();

    /// <summary>
    /// Что на самом деле выбрали для такого статуса: узел и, если был, его
    /// выбор, или "-", когда не нашлось ничего.
    /// </summary>
    internal static readonly Dictionary<string, string> Picked = new();

    /// <summary>
    /// Тот же спрайт, что мы нашли и записали:
    /// <code>StatusIcons.PickedSprite.TryGetValue(status, out var s)</code>
    /// </summary>
    internal static readonly Dictionary<string, Sprite> PickedSprite = new();

    /// <summary>
    /// Источник статуса: мод, который даёт один из этих статов.
    /// </summary>
    public static Func<Mod, bool> Stats(params Stat[] stats) => m => Array.IndexOf(stats, m.Key) >= 0;

    /// <summary>
    /// Matches a mod that has at least one gate with this exact condition. A mod with no gates
    /// never matches.
    /// </summary>
    public static Func<Mod, bool> When(Condition cond) => m =>
    {
        if (m.Gates == null) return false;
        foreach (var g in m.Gates)
            if (g.When == cond) return true;
        return false;
    };

    /// <summary>
    /// Значок для статуса. Ответ кэшируется по ключу статуса - без кэша каждая
    /// перерисовка статуса стоила бы прохода по дереву.
    ///
    /// Первое число в кэше - версия статов и размер дерева: сменился выбор -
    /// ответ пересчитывается.
    /// </summary>
    public static Sprite For(string statusKey, Func<Mod, bool> source)
    {
        if (source == null || statusKey == null) return null;

        var p = Progress.Current;
        // Cache stamp. For example, stats version 3 with 120 nodes gives 3*31+120 = 213. A change
        // to either value usually changes the stamp and forces a fresh pick.
        var version = (p?.Stats?.Version ?? 0) * 31 + Tree.Nodes.Count;
        if (cache.TryGetValue(statusKey, out var hit) && hit.Key == version)
            return hit.Value;

        Node bestNode = null;
        NodeOption bestOption = null;
        var bestRank = -1;

        foreach (var node in Tree.Nodes.Values)
        {
            if (node == null) continue;

            // Without a current progress, no node counts as taken, so only node size ranks the
            // candidates.
            var got = p != null && p.IsAllocated(node.Id);

            // Дают ли вообще. Свой выбор и взятый узел - лучший источник,
            // потому что именно его и выбирали под этот статус.
            NodeOption opt = null;
            var offered = false;
            if (node.Mods != null)
                foreach (var m in node.Mods)
                    if (source(m)) { offered = true; break; }

            if (node.Options != null)
                for (var i = 0; i < node.Options.Count; i++)
                {
                    var o = node.Options[i];
                    if (o?.Mods == null) continue;
                    var given = false;
                    foreach (var m in o.Mods)
                        if (source(m)) { given = true; break; }
                    if (!given) continue;

                    // The first option that gives the status is kept as a fallback. If the
                    // player's own chosen option also gives it, that option replaces the fallback
                    // and the scan stops.
                    var ours = got && p.ChoiceOf(node.Id) == i;
                    if (opt == null || ours) { opt = o; if (ours) break; }
                }

            if (!offered && opt == null) continue;

            // Свой выбор значком берут перед моделью узла: она общая, и по
            // ней под разные статусы выбирается одинаково.
            var own = opt != null && got && p.ChoiceOf(node.Id) == node.Options.IndexOf(opt);

            // Size breaks ties inside a tier: keystone 4, notable 3, diamond 2, other 1.
            var size = node.Size == NodeSize.Keystone ? 4
                     : node.Size == NodeSize.Notable ? 3
                     : node.IsDiamond ? 2 : 1;
            // Tiers: own chosen option 20, taken node whose base mods give it 10, anything else 0.
            // A taken small node's own option (21) always beats a taken keystone (14) or an
            // untaken one (4).
            var rank = (own ? 20 : got && offered ? 10 : 0) + size;

            // Strict comparison, so on equal rank the node met first in Tree.Nodes keeps the win.
            if (rank > bestRank)
            {
                bestRank = rank;
                bestNode = node;
                // Option icons are used only when the option is the player's own choice, or when
                // it is the node's only link to the status. Otherwise the node's own icon is used.
                bestOption = opt != null && (!offered || own) ? opt : null;
            }
        }

        Sprite sprite = null;
        if (bestNode != null)
        {
            if (bestOption != null && !string.IsNullOrEmpty(bestOption.Icon))
                sprite = PassiveTree.UI.UiKit.IconByKey(bestOption.Icon);

            // Нет своего значка у выбора - берём значок самого узла.
            if (sprite == null)
                sprite = bestNode.IsDiamond
                    ? PassiveTree.UI.UiKit.MasteryIcon(bestNode)
                    : PassiveTree.UI.UiKit.NodeIcon(bestNode);

            // Diagnostic record of the pick: "nodeId / optionName", or "-" when nothing gave the
            // status.
            Picked[statusKey] = bestNode.Id + (bestOption != null ? " / " + bestOption.Name : "");
        }
        else
            Picked[statusKey] = "-";

        // A null sprite is cached too, so a status with no source is not searched again until the
        // stamp changes.
        cache[statusKey] = new KeyValuePair<int, Sprite>(version, sprite);
        PickedSprite[statusKey] = sprite;
        return sprite;
    }
}
