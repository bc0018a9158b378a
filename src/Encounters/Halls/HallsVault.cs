/*
 * Gives the boss room its twenty treasure chests and handles opening them. Slots builds the chest
 * positions from the layout and rolls each chest's tier and theme from the run id and node, so
 * every client gets the same room. Props places the chest meshes from those slots. Use checks for
 * a key and asks the server; Ask records the opening on the run; once it is granted, Roll builds
 * that chest's loot from its own seed. Opened reads the same comma-separated record that Ask
 * appends to, so the record's format ties the two together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// The vaults of the boss room: eight chests of wood, eight of iron and four of black metal, each with
    /// a theme rolled once per run and node, deterministic in the run's seed.
    ///
    /// Opening a vault takes a key of its tier from the opener's inventory (a key-saver boon may spare it)
    /// and drops the vault's loot in front of the chest. Each vault opens once per run, for the first party
    /// member whose ask the server grants.
    /// </summary>
    public static class HallsVault
    {
        /// <summary>How many vaults the boss room holds.</summary>
        public const int Count = 20;

        /// <summary>How many of each tier, the order the roll takes them in picks the exact positions.</summary>
        public static readonly int[] PerTier = { 8, 8, 4 };

        /// <summary>
        /// Indexed by tier minus one, so it must keep the same order and length as PerTier.
        /// </summary>
        private static readonly string[] Looks = { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" };

        /// <summary>How many items the last opened vault dropped.</summary>
        public static int LastOpened = -1;

        /// <summary>One vault position of the boss room.</summary>
        public sealed class Slot
        {
            public int Idx;
            public int Tier;
            public Vector3 Pos;
            public Theme Theme;
            /// <summary>
            /// -1 means the layout gave no rotation, and Props then derives a yaw from Idx; anchor
            /// rotations are used only when they are zero or above.
            /// </summary>
            public float Yaw = -1f;
        }

        /// <summary>What a vault's loot is drawn from.</summary>
        public enum Theme
        {
            Weapons,
            Armour,
            Jewels,
            Runes,
            Gold,
            Maps,
            Resources,
            Consumables,
            Sigils,
            Uniques
        }

        /// <summary>
        /// What each theme's lid is, the same mesh for every vault of the theme so the player reads the tier
        /// off the chest and the theme off the item on its lid.
        /// </summary>
        private static string LidOf(Theme t)
        {
            switch (t)
            {
                case Theme.Weapons:     return "SwordIron";
                case Theme.Armour:      return "HelmetIron";
                case Theme.Jewels:      return "Amber";
                case Theme.Runes:       return "PT_RuneOfInsight";
                case Theme.Gold:        return "Coins";
                case Theme.Maps:        return "LeatherScraps";
                case Theme.Resources:   return "SurtlingCore";
                case Theme.Consumables: return "MeadHealthMinor";
                case Theme.Sigils:      return "PT_SigilOfPoison";
                default:                return "Thunderstone";
            }
        }

        /// <summary>What a theme is called.</summary>
        public static string ThemeName(Theme t)
        {
            switch (t)
            {
                case Theme.Weapons:     return L.Id("enc.halls.vt.weapons", "Weapons");
                case Theme.Armour:      return L.Id("enc.halls.vt.armour", "Armour");
                case Theme.Jewels:      return L.Id("enc.halls.vt.jewels", "Jewels");
                case Theme.Runes:       return L.Id("enc.halls.vt.runes", "Runes");
                case Theme.Gold:        return L.Id("enc.halls.vt.gold", "Gold");
                case Theme.Maps:        return L.Id("enc.halls.vt.maps", "Maps");
                case Theme.Resources:   return L.Id("enc.halls.vt.resources", "Resources");
                case Theme.Consumables: return L.Id("enc.halls.vt.consumables", "Provisions");
                case Theme.Sigils:      return L.Id("enc.halls.vt.sigils", "Sigils");
                default:                return L.Id("enc.halls.vt.uniques", "Uniques");
            }
        }

        /// <summary>
        /// The vaults of this node: the layout's "vault-chest" anchors when it names at least Count of them,
        /// otherwise a ring around the room's chest anchor, one tier after the other. Each slot's theme is
        /// rolled from the run and node; only a black-metal vault may take the unique theme.
        /// </summary>
        public static List<Slot> Slots(HallsRun run, Layout l, int node)
        {
            List<Slot> slots = new List<Slot>();
            System.Collections.Generic.List<Vector3> named = l.AnchorsOf("vault-chest");
            System.Random pick;
            // Named anchors are used only when there are at least Count of them. Extra anchors are
            // ignored, and their tiers come from their 't' tags, not from PerTier.
            if (named.Count >= Count)
            {
                for (int i = 0; i < named.Count && slots.Count < Count; i++)
                {
                    // A tag below 1 becomes tier 1 and one above 3 becomes tier 3, so Looks[Tier -
                    // 1] and the key tints are always indexed within range.
                    int t = Mathf.Clamp(l.TagNum("vault-chest", i, 't'), 1, 3);
                    slots.Add(new Slot { Idx = slots.Count, Tier = t, Pos = named[i], Yaw = l.RotOf("vault-chest", i).y });
                }
            }
            else
            {
                Vector3 bs = HallsRooms.Size(HallsRooms.Kind.Boss, l);
                Vector3 c = l.Anchor("chest", l.Anchor("boss", new Vector3(0f, 0f, bs.z * 0.6f))) + new Vector3(0f, 0f, 0f);
                // Two fifths of the smaller room side would give a larger radius; this uses three
                // tenths, clamped to 6..12. A 30 by 40 room gives 9, and a 10 by 10 room gives 3,
                // which is raised to 6.
                float baseR = Mathf.Clamp(Mathf.Min(bs.x, bs.z) * 0.3f, 6f, 12f);
                int idx = 0;
                for (int tier = 1; tier <= 3; tier++)
                {
                    for (int k = 0; k < PerTier[tier - 1]; k++)
                    {
                        // The angle runs over all twenty slots regardless of tier, with a
                        // half-step offset: idx 0 sits at 0.5/20 of a turn (about 0.157 rad) and
                        // idx 19 at 19.5/20.
                        float a = (idx + 0.5f) / Count * Mathf.PI * 2f;
                        // Each tier sits on its own ring, 1.6 further out than the one before:
                        // tier 1 at baseR, tier 2 at baseR + 1.6, tier 3 at baseR + 3.2.
                        float r = baseR + (tier - 1) * 1.6f;
                        slots.Add(new Slot
                        {
                            Idx = idx,
                            Tier = tier,
                            Pos = c + new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r - 2f)
                        });
                        idx++;
                    }
                }
            }
            // The ":vault:" plus node seed keeps the themes fixed for the whole run on every
            // client. Roll adds the slot index to this prefix, so loot draws never share this
            // sequence.
            pick = new System.Random(LootDrops.SeedOf(run.Id + ":vault:" + node));
            foreach (Slot s in slots)
            {
                List<Theme> list = Enumerable.ToList(Enumerable.Where(Enumerable.Cast<Theme>(Enum.GetValues(typeof(Theme))), (Theme x) => x != Theme.Uniques));
                // NextDouble is drawn only for tier-3 slots, so the random sequence depends on how
                // many tier-3 slots come before a slot. Changing the slot order or tier counts
                // reshuffles every later theme for the same seed. Tiers 1 and 2 pick evenly from
                // the nine themes other than Uniques.
                s.Theme = (s.Tier == 3 && pick.NextDouble() < Tunables.Of("halls.vault.unique-theme"))
                    ? Theme.Uniques : list[pick.Next(list.Count)];
            }
            return slots;
        }

        /// <summary>Places the vault chests of a boss room, each with its theme's item on the lid and its tier's glow.</summary>
        internal static void Props(HallsRun run, Transform root, int node, Layout l,
            Func<HallsProp, HallsProp> add)
        {
            foreach (Slot s in Slots(run, l, node))
            {
                // Without an anchor rotation, the yaw is (Idx * 37) % 360; for example, idx 5
                // faces 185 degrees. The tier's chest look comes first in the array, followed by
                // the wooden chest.
                HallsProp p = HallsProp.Make(run, root, PropKind.Vault, node, s.Idx, s.Pos,
                    s.Yaw >= 0f ? s.Yaw : (s.Idx * 37) % 360, new[] { Looks[s.Tier - 1], "piece_chest_wood" },
                    new Vector3(1.4f, 1f, 1f));
                // A chest that could not be made gets no lid, no glow and is never passed to add.
                if (p == null)
                {
                    continue;
                }
                // Use reads Ref back as the tier of key it must find.
                p.Ref = s.Tier;
                p.VaultTheme = s.Theme;
                GameObject lid = Decor.Local(LidOf(s.Theme), p.transform,
                    new Vector3(0f, 1.05f, 0f), Quaternion.Euler(0f, 30f, 90f), Vector3.one * 1.1f);
                if (lid != null)
                {
                    HallsProp.Gut(lid);
                    // The lid item's colliders are removed so it adds no collision to the chest it
                    // sits on.
                    foreach (Collider c in lid.GetComponentsInChildren<Collider>(true))
                    {
                        UnityEngine.Object.Destroy(c);
                    }
                    lid.name = "theme";
                }
                add(p);
                p.AddGlow(HallsKeys.Tints[s.Tier - 1], 2.2f, 0.6f, 1.3f);
            }
        }

        /// <summary>Which vault of this boss room is the chosen one, rolled once per run and node.</summary>
        public static int Chosen(HallsRun run, int node)
        {
            // The ":chosen:" seed prefix keeps this draw apart from the theme and loot sequences;
            // the result is an index from 0 to 19.
            return new System.Random(PassiveTree.Loot.LootDrops.SeedOf(run.Id + ":chosen:" + node)).Next(Count);
        }

        /// <summary>Whether the vault was already opened in this room, by anyone.</summary>
        public static bool Opened(HallsRun run, int node, int idx, long pid = 0L)
        {
            // The record looks like "3:1234,7:5678" (index:opener). Only the index before each
            // colon is compared, so pid plays no part. An empty record splits into one empty
            // string, which matches no index, so nothing counts as opened.
            return Enumerable.Any(run.Z.GetString(run.R("vault", node), "").Split(','),
                x => x.Split(':')[0] == idx.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The server's ASK: a vault of the current boss room opens once, for a party member, while the run
        /// is in phase 2 or 3; the opening is recorded with the opener's id.
        /// </summary>
        internal static bool Ask(HallsRun run, int node, int idx, long pid)
        {
            // Route being null makes this condition true, so a run without a route refuses every
            // ask.
            if (idx < 0 || idx >= Count || run.Route?[node] == null || !run.Route[node].IsBoss)
            {
                return false;
            }
            if (run.Node != node || (run.Phase != 2 && run.Phase != 3))
            {
                return false;
            }
            // Checking Opened before appending keeps each index in the record at most once.
            if (!run.Party.Contains(pid) || Opened(run, node, idx, pid))
            {
                return false;
            }
            string key = run.R("vault", node);
            string z = run.Z.GetString(key, "");
            // Appends "idx:pid" with the invariant culture, the same format that Opened parses.
            run.Z.Set(key, (z.Length > 0 ? z + "," : "") + idx.ToString(CultureInfo.InvariantCulture)
                + ":" + pid.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// The contents of one vault, deterministic in the run, node and slot: the count and rarity grow with
        /// the tier and the boons, the theme picks the pool, and a black-metal vault may add a unique.
        /// </summary>
        public static List<ItemDrop.ItemData> Roll(HallsRun run, int node, Slot sl, Player p)
        {
            // Seeded per slot, so the same chest yields the same loot no matter who opens it. The
            // order of every pick draw below is part of the result, and reordering the steps
            // changes the loot for the same seed.
            System.Random pick = new System.Random(LootDrops.SeedOf(run.Id + ":vault:" + node + ":" + sl.Idx));
            int level = run.Level;
            // Next's upper bound is exclusive: tier 1 gives 2 to 3 items, tier 2 gives 3 to 4, and
            // tier 3 gives 4 to 6.
            int count = sl.Tier == 1 ? pick.Next(2, 4) : sl.Tier == 2 ? pick.Next(3, 5) : pick.Next(4, 7);
            // The VaultMore boon scales the count; for example, 3 items with a 0.25 boon gives
            // 3.75, which rounds to 4.
            count = Mathf.RoundToInt(count * (1f + HallsBoons.Get(run, Bonus.VaultMore)));
            float rarity = sl.Tier == 1 ? 0f : sl.Tier == 2 ? Tunables.Of("halls.vault.rarity2") : Tunables.Of("halls.vault.rarity3");
            // Only the one vault picked by Chosen gets the extra rarity, and only while the
            // VaultRarity boon is above zero.
            if (HallsBoons.Get(run, Bonus.VaultRarity) > 0f && sl.Idx == Chosen(run, node))
            {
                rarity += 0.5f;
            }
            LootDrops.Context ctx = EncounterLoot.Context(p, "halls-vault:" + run.Id + ":" + node + ":" + sl.Idx,
                p.transform.position, level, 0f, rarity, "dungeon-chest");
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            switch (sl.Theme)
            {
                case Theme.Weapons:
                    list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Weapons, ctx, count, pick));
                    break;
                case Theme.Armour:
                    list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Armour, ctx, count, pick));
                    break;
                case Theme.Jewels:
                    list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Accessories, ctx, count, pick));
                    break;
                case Theme.Runes:
                case Theme.Sigils:
                    list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Currency, ctx, count, pick));
                    break;
                case Theme.Gold:
                    for (int i = 0; i < count; i++)
                    {
                        // The gold multiplier grows with the tier: 1.5 for tier 1, 2 for tier 2
                        // and 2.5 for tier 3.
                        ItemDrop.ItemData gold = EncounterLoot.Coins(level, 1f + 0.5f * sl.Tier, pick);
                        if (gold != null)
                        {
                            list.Add(gold);
                        }
                    }
                    break;
                case Theme.Maps:
                    // The loop never runs while MapMaker is null. If it makes no map at all, the
                    // Mixed pool below fills the chest instead, so a Maps vault is not left empty.
                    for (int i = 0; i < count && EncounterLoot.MapMaker != null; i++)
                    {
                        ItemDrop.ItemData map = EncounterLoot.MapMaker(level, run.Gate, pick);
                        if (map != null)
                        {
                            list.Add(map);
                        }
                    }
                    if (list.Count == 0)
                    {
                        list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Mixed, ctx, count, pick));
                    }
                    break;
                case Theme.Resources:
                    list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Materials, ctx, count, pick));
                    break;
                case Theme.Consumables:
                    list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Mixed, ctx, count, pick));
                    break;
                default:
                    list.AddRange(EncounterLoot.Roll(EncounterLoot.Kind.Any, ctx, count, pick));
                    break;
            }
            // A boon-driven extra map for any theme. Its draw happens even when MapMaker is null,
            // so the draw sequence stays the same either way.
            if (pick.NextDouble() < HallsBoons.Get(run, Bonus.VaultMap) && EncounterLoot.MapMaker != null)
            {
                ItemDrop.ItemData map = EncounterLoot.MapMaker(level, run.Gate, pick);
                if (map != null)
                {
                    list.Add(map);
                }
            }
            // A Uniques-themed vault always tries for a unique; other tier-3 vaults try with the
            // tunable chance plus the VaultUnique boon.
            if (sl.Tier == 3 && (sl.Theme == Theme.Uniques
                || pick.NextDouble() < Tunables.Of("halls.vault.unique3") + HallsBoons.Get(run, Bonus.VaultUnique)))
            {
                LootDrops.Reward r = LootDrops.UniqueOf(LootDrops.UniquesFor(ctx, null), pick);
                if (r != null)
                {
                    list.AddRange(LootDrops.Materialize(ctx, new List<LootDrops.Reward> { r }, pick));
                }
            }
            LootDrops.Unfiltered(list);
            return list;
        }

        /// <summary>
        /// Opening a vault: it needs a key of the vault's tier in the player's inventory, asks the server,
        /// and once granted takes the key (unless the key-saver boon spares it) and drops the vault's loot.
        /// </summary>
        public static void Use(HallsRun run, HallsProp prop, Player p)
        {
            int tier = prop.Ref;
            long pid = p.GetPlayerID();
            // This is only a local early check; the server's Ask is what actually grants the
            // opening.
            if (Opened(run, prop.Node, prop.Idx, pid))
            {
                HallsUI.Say(run, "vault-opened", true);
                return;
            }
            // The key is only checked for here and not taken yet, so a refused ask costs nothing.
            ItemDrop.ItemData key = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(i => HallsKeys.TierOf(i) == tier);
            if (key == null)
            {
                HallsUI.Say(run, "vault-key:" + HallsKeys.TierName(tier), true);
                return;
            }
            // Everything after the grant happens in this callback.
            run.Ask(HallsRun.Act.Vault, prop.Node, prop.Idx, (ok, _) =>
            {
                if (!ok)
                {
                    HallsUI.Say(run, "vault-opened", true);
                    return;
                }
                // Seeded by node, slot and opener, so the same player always gets the same outcome
                // at the same vault within a run.
                bool saved = new System.Random(LootDrops.SeedOf(run.Id + ":keysave:" + prop.Node + ":" + prop.Idx + ":" + pid)).NextDouble() < HallsBoons.Get(run, Bonus.KeySaver);
                // The inventory is read again because it may have changed while the ask was
                // pending.
                ItemDrop.ItemData eaten = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(i => HallsKeys.TierOf(i) == tier);
                if (eaten == null)
                {
                    HallsUI.Say(run, "vault-key:" + HallsKeys.TierName(tier), true);
                    return;
                }
                if (!saved)
                {
                    ((Humanoid)p).GetInventory().RemoveItem(eaten, 1);
                }
                // The slots are rebuilt from the boss layout to recover this chest's theme, which
                // the roll needs.
                Slot sl = Slots(run, run.LayoutOf(HallsRooms.Kind.Boss, Trial.Boss), prop.Node).FirstOrDefault(s => s.Idx == prop.Idx);
                if (sl == null)
                {
                    return;
                }
                List<ItemDrop.ItemData> loot = Roll(run, prop.Node, sl, p);
                if (loot.Count > 0)
                {
                    // Loot is dropped 1.2 in front of the chest and 0.6 above it.
                    LootDrops.SpawnFresh(prop.transform.position + prop.transform.forward * 1.2f + Vector3.up * 0.6f, loot);
                }
                HallsRun.Fx("sfx_chest_open", prop.transform.position);
                HallsRun.Fx("vfx_coins_pile_destroyed", prop.transform.position);
                HallsDelver.ChestOpened(run, prop.transform.position);
                LastOpened = loot.Count;
            });
        }
    }
}
