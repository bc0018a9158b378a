/*
 * Builds the treasure chests of a boss room and opens them during a run. Slots derives each
 * chest's place, tier and theme from the run id and node, so Props (when the room is built) and
 * Use (when a chest is opened) both get the same list. Which chests are open is kept in the run's
 * store as a comma-separated "idx:pid" string: Ask appends to it after its checks, and Opened
 * reads it back. Use checks for a key of the chest's tier, then sends the request through run.Ask.
 * On success it takes the key, rolls the loot with Roll from a per-chest seed and drops it in
 * front of the chest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

// Сокровищница тронного зала: сундуки трёх видов — дубовые (тир I), железные (тир II), кованые (тир III);
// у каждого своя тема добычи (оружие, доспехи, самоцветы, руны, золото, карты, ресурсы, провизия, сигилы;
// у кованых ещё и уники).
public static class HallsVault
{
    /// <summary>
    /// Slots only gives Uniques to tier III chests; the default branches of LidOf, ThemeName and
    /// Roll handle it.
    /// </summary>
    public enum Theme { Weapons, Armour, Jewels, Runes, Gold, Maps, Resources, Consumables, Sigils, Uniques }

    /// <summary>
    /// Tier is 1..3 and picks Looks, PerTier, key tints and loot counts by Tier - 1. A negative Yaw
    /// means the slot has no rotation, and Props then derives one from Idx.
    /// </summary>
    public sealed class Slot
    {
        public int Idx, Tier;
        public Vector3 Pos;
        public Theme Theme;
        public float Yaw = -1f;
    }

    /// <summary>
    /// Equals the sum of PerTier (8 + 8 + 4), so the ring layout in Slots spreads exactly Count
    /// chests over a full circle.
    /// </summary>
    public const int Count = 20;
    public static readonly int[] PerTier = { 8, 8, 4 };
    /// <summary>
    /// Indexed by tier - 1: wood for tier I, plain chest for tier II, blackmetal for tier III.
    /// </summary>
    private static readonly string[] Looks = { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" };

    // Предмет-метка темы над крышкой сундука.
    private static string LidOf(Theme t) => t switch
    {
        Theme.Weapons     => "SwordIron",
        Theme.Armour      => "HelmetIron",
        Theme.Jewels      => "Amber",
        Theme.Runes       => "PT_RuneOfInsight",
        Theme.Gold        => "Coins",
        Theme.Maps        => "LeatherScraps",
        Theme.Resources   => "SurtlingCore",
        Theme.Consumables => "MeadHealthMinor",
        Theme.Sigils      => "PT_SigilOfPoison",
        _                 => "Thunderstone",
    };

    public static string ThemeName(Theme t) => t switch
    {
        Theme.Weapons     => L.Id("enc.halls.vt.weapons", "Weapons"),
        Theme.Armour      => L.Id("enc.halls.vt.armour", "Armour"),
        Theme.Jewels      => L.Id("enc.halls.vt.jewels", "Jewels"),
        Theme.Runes       => L.Id("enc.halls.vt.runes", "Runes"),
        Theme.Gold        => L.Id("enc.halls.vt.gold", "Gold"),
        Theme.Maps        => L.Id("enc.halls.vt.maps", "Maps"),
        Theme.Resources   => L.Id("enc.halls.vt.resources", "Resources"),
        Theme.Consumables => L.Id("enc.halls.vt.consumables", "Provisions"),
        Theme.Sigils      => L.Id("enc.halls.vt.sigils", "Sigils"),
        _                 => L.Id("enc.halls.vt.uniques", "Uniques"),
    };

    // Места сундуков: по якорям "vault-chest" из раскладки (тир из тега 't'), а если их меньше Count — кольцами у босса.
    public static List<Slot> Slots(HallsRun run, Layout l, int node)
    {
        var res = new List<Slot>();
        var anchors = l.AnchorsOf("vault-chest");
        // Layout anchors are used only when there are at least Count of them; any beyond the first
        // Count are ignored.
        if (anchors.Count >= Count)
        {
            for (int i = 0; i < anchors.Count && res.Count < Count; i++)
            {
                int tier = Mathf.Clamp(l.TagNum("vault-chest", i, 't'), 1, 3);
                res.Add(new Slot { Idx = res.Count, Tier = tier, Pos = anchors[i], Yaw = l.RotOf("vault-chest", i).y });
            }
        }
        else
        {
            var sz = HallsRooms.Size(HallsRooms.Kind.Boss, l);
            // Centre falls back from the "chest" anchor to the "boss" anchor, and then to 0.6 of
            // the room depth along z.
            var center = l.Anchor("chest", l.Anchor("boss", new Vector3(0f, 0f, sz.z * 0.6f))) + new Vector3(0, 0, 0);
            // Base radius is 30% of the smaller room side, clamped to 6..12; a 30 x 40 room gives
            // 9.
            float curve = Mathf.Clamp(Mathf.Min(sz.x, sz.z) * 0.3f, 6f, 12f);
            int idx = 0;
            for (int tier = 1; tier <= 3; tier++)
                for (int k = 0; k < PerTier[tier - 1]; k++, idx++)
                {
                    float ang = (idx + 0.5f) / Count * Mathf.PI * 2f;
                    // Each higher tier sits 1.6 further out; with a base of 9 the rings are 9,
                    // 10.6 and 12.2.
                    float rr = curve + (tier - 1) * 1.6f;
                    res.Add(new Slot { Idx = idx, Tier = tier, Pos = center + new Vector3(Mathf.Sin(ang) * rr, 0, Mathf.Cos(ang) * rr - 2f) });
                }
        }
        // The seed depends only on run id and node, so repeated calls give the same themes. Draws
        // are taken in slot order, and only tier III slots draw the unique chance before the theme
        // index.
        var rnd = new System.Random(LootDrops.SeedOf(run.Id + ":vault:" + node));
        foreach (var sl in res)
            sl.Theme = sl.Tier == 3 && rnd.NextDouble() < Tunables.Of("halls.vault.unique-theme")
                ? Theme.Uniques
                : new[] { Theme.Weapons, Theme.Armour, Theme.Jewels, Theme.Runes, Theme.Gold, Theme.Maps, Theme.Resources, Theme.Consumables, Theme.Sigils }
                    .Where(x => x != Theme.Uniques).ToList()[rnd.Next(9)];
        return res;
    }

    internal static void Props(HallsRun run, Transform root, int node, Layout l, Func<HallsProp, HallsProp> add)
    {
        foreach (var sl in Slots(run, l, node))
        {
            // Without a layout yaw, the yaw is Idx * 37 mod 360; idx 5 gives 185°.
            var chest = HallsProp.Make(run, root, PropKind.Vault, node, sl.Idx, sl.Pos, sl.Yaw >= 0 ? sl.Yaw : (float)(sl.Idx * 37 % 360),
                new[] { Looks[sl.Tier - 1], "piece_chest_wood" }, new Vector3(1.4f, 1f, 1f), 1f);
            // A chest that could not be made gets no lid marker, glow or registration.
            if (chest == null) continue;
            // Ref carries the tier; Use reads it back to find a matching key.
            chest.Ref = sl.Tier;
            chest.VaultTheme = sl.Theme;
            // The theme's marker item is placed on its side above the lid.
            var lid = Decor.Local(LidOf(sl.Theme), chest.transform, new Vector3(0f, 1.05f, 0f),
                Quaternion.Euler(0f, 30f, 90f), Vector3.one * 1.1f);
            if (lid != null)
            {
                HallsProp.Gut(lid);
                // Colliders are removed from all children, inactive ones included.
                foreach (var c in lid.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                lid.name = "theme";
            }
            add(chest);
            chest.AddGlow(HallsKeys.Tints[sl.Tier - 1], 2.2f, 0.6f, 1.3f);
        }
    }

    // Избранный сундук чертога: ему достаётся бонус редкости.
    public static int Chosen(HallsRun run, int node) =>
        new System.Random(LootDrops.SeedOf(run.Id + ":chosen:" + node)).Next(Count);

    /// <summary>
    /// Set in Use's callback to the number of items dropped; stays -1 until a chest is opened.
    /// </summary>
    public static int LastOpened = -1;

    /// <summary>
    /// Only the idx part of each "idx:pid" entry is compared, so once any player opens a chest it
    /// counts as opened for everyone. With "3:12,7:45", idx 7 is opened and idx 4 is not.
    /// </summary>
    public static bool Opened(HallsRun run, int node, int idx, long pid = 0) =>
        run.Z.GetString(run.R("vault", node), "").Split(',').Any(x =>
            x.Split(':')[0] == idx.ToString(CultureInfo.InvariantCulture));

    internal static bool Ask(HallsRun run, int node, int idx, long pid)
    {
        // Accepts only a valid index on a boss node of the route.
        if (idx < 0 || idx >= Count || run.Route?[node] == null || !run.Route[node].IsBoss) return false;
        // The run must be at that node and in phase 2 or 3.
        if (run.Node != node || (run.Phase != 2 && run.Phase != 3)) return false;
        if (!run.Party.Contains(pid) || Opened(run, node, idx, pid)) return false;
        string cur = run.Z.GetString(run.R("vault", node), "");
        // Appends "idx:pid", with a comma before it unless the list is empty.
        run.Z.Set(run.R("vault", node), cur + (cur.Length > 0 ? "," : "")
            + idx.ToString(CultureInfo.InvariantCulture) + ":" + pid.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    public static List<ItemDrop.ItemData> Roll(HallsRun run, int node, Slot sl, Player p)
    {
        // Seeded per run, node and chest, so the same chest always gives the same counts and
        // draws.
        var rnd = new System.Random(LootDrops.SeedOf(run.Id + ":vault:" + node + ":" + sl.Idx));
        int lvl = run.Level;
        int count = sl.Tier == 1 ? rnd.Next(2, 4) : sl.Tier == 2 ? rnd.Next(3, 5) : rnd.Next(4, 7);
        // The VaultMore boon scales the count; 4 with a 0.25 boon gives 5.
        count = Mathf.RoundToInt(count * (1f + HallsBoons.Get(run, Bonus.VaultMore)));
        float rare = sl.Tier == 1 ? 0f : sl.Tier == 2 ? Tunables.Of("halls.vault.rarity2") : Tunables.Of("halls.vault.rarity3");
        // Only the single chest picked by Chosen gets +0.5 rarity, and only while the VaultRarity
        // boon is active.
        if (HallsBoons.Get(run, Bonus.VaultRarity) > 0 && sl.Idx == Chosen(run, node)) rare += 0.5f;
        var ctx = EncounterLoot.Context(p, "halls-vault:" + run.Id + ":" + node + ":" + sl.Idx, p.transform.position, lvl, 0f, rare, "dungeon-chest");
        var res = new List<ItemDrop.ItemData>();
        switch (sl.Theme)
        {
            case Theme.Weapons:
                res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Weapons, ctx, count, rnd)); break;
            case Theme.Armour:
                res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Armour, ctx, count, rnd)); break;
            case Theme.Jewels:
                res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Accessories, ctx, count, rnd)); break;
            case Theme.Runes:
            case Theme.Sigils:
                res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, ctx, count, rnd)); break;   // руны и сигилы — валюта
            case Theme.Gold:
                // Each coin roll uses a multiplier of 1 + 0.5 * tier, e.g. 2.5 for tier III.
                for (int i = 0; i < count; i++) { var c = EncounterLoot.Coins(lvl, 1f + 0.5f * sl.Tier, rnd); if (c != null) res.Add(c); }
                break;
            case Theme.Maps:
                for (int i = 0; i < count && EncounterLoot.MapMaker != null; i++) { var m = EncounterLoot.MapMaker(lvl, run.Gate, rnd); if (m != null) res.Add(m); }
                // If there is no map maker or every map came back null, the chest rolls mixed loot
                // instead.
                if (res.Count == 0) res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Mixed, ctx, count, rnd));
                break;
            case Theme.Resources:
                res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Materials, ctx, count, rnd)); break;
            case Theme.Consumables:
                res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Mixed, ctx, count, rnd)); break;
            default:
                res.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Any, ctx, count, rnd)); break;
        }
        // Бонус: шанс на дополнительную карту
        if (rnd.NextDouble() < HallsBoons.Get(run, Bonus.VaultMap) && EncounterLoot.MapMaker != null
            && EncounterLoot.MapMaker(lvl, run.Gate, rnd) is { } map) res.Add(map);
        // Tier III always gets a unique when themed Uniques. Otherwise it is a chance of the
        // unique3 tunable plus the VaultUnique boon.
        if (sl.Tier == 3 && (sl.Theme == Theme.Uniques ||
            rnd.NextDouble() < Tunables.Of("halls.vault.unique3") + HallsBoons.Get(run, Bonus.VaultUnique)))
        {
            var u = LootDrops.UniqueOf(LootDrops.UniquesFor(ctx, null), rnd);
            if (u != null) res.AddRange(LootDrops.Materialize(ctx, new List<LootDrops.Reward> { u }, rnd));
        }
        LootDrops.Unfiltered(res);
        return res;
    }

    public static void Use(HallsRun run, HallsProp prop, Player p)
    {
        int tier = prop.Ref;
        long pid = p.GetPlayerID();
        // Checked locally before any request so a known-open chest gives feedback at once.
        if (Opened(run, prop.Node, prop.Idx, pid)) { HallsUI.Say(run, "vault-opened", true); return; }
        // The player needs any inventory item whose key tier equals the chest's tier.
        if (p.GetInventory().GetAllItems().FirstOrDefault(i => HallsKeys.TierOf(i) == tier) == null)
        { HallsUI.Say(run, "vault-key:" + HallsKeys.TierName(tier), true); return; }
        run.Ask(HallsRun.Act.Vault, prop.Node, prop.Idx, (ok, _) =>
        {
            if (!ok) { HallsUI.Say(run, "vault-opened", true); return; }
            // Бонус может сохранить ключ.
            bool save = new System.Random(LootDrops.SeedOf(run.Id + ":keysave:" + prop.Node + ":" + prop.Idx + ":" + pid))
                .NextDouble() < HallsBoons.Get(run, Bonus.KeySaver);
            // The key is looked up again inside the callback. If none is found, nothing is removed
            // but the loot is still rolled.
            var key = p.GetInventory().GetAllItems().FirstOrDefault(i => HallsKeys.TierOf(i) == tier);
            if (key != null && !save) p.GetInventory().RemoveItem(key, 1);
            // The slot is rebuilt from the boss layout so its theme and tier match what Props
            // placed.
            var s = Slots(run, run.LayoutOf(HallsRooms.Kind.Boss, Trial.Boss), prop.Node).FirstOrDefault(x => x.Idx == prop.Idx); if (s == null) return;
            var items = Roll(run, prop.Node, s, p);
            // Добыча выпадает перед сундуком.
            if (items.Count > 0) LootDrops.SpawnFresh(prop.transform.position + prop.transform.forward * 1.2f + Vector3.up * 0.6f, items);
            HallsRun.Fx("sfx_chest_open", prop.transform.position);
            HallsRun.Fx("vfx_coins_pile_destroyed", prop.transform.position);
            HallsDelver.ChestOpened(run, prop.transform.position);
            LastOpened = items.Count;
        });
    }
}
