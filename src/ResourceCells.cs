/*
 * Raises item stack limits for resource groups that player stats unlock, and puts them back when a
 * group closes or the feature is switched off. Tick runs for the local player and fills the
 * dynamic groups. It then builds a key from every group's unlock, stack and capacity values, and
 * only when that key changes does it write new max stack sizes into each group's prefab shared
 * data through Set, or revert them through Restore. The vanilla and ours maps hold each item's
 * first seen limit and the last value written, so a limit set elsewhere is left alone. Canonize
 * repoints inventory items at the prefab's shared data, and the AddItem patches lift a prefab's
 * limit to the requested count only for the length of that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class ResourceCells
    {
        /// <summary>
        /// Scene whose bars and stone groups were last filled, so that refill runs once per
        /// ZNetScene instance.
        /// </summary>
        private static ZNetScene smeltersFrom;

        /// <summary>
        /// Adds items from the external item lists to groups found by Id and skips ones already
        /// present. It then builds the contents of the brew and ammo groups from ObjectDB while
        /// those groups are still empty. Does nothing until ObjectDB exists. Because brew and ammo
        /// groups are filled only while empty, the scan runs again on a later tick only if it found
        /// nothing.
        /// </summary>
        private static void FillBrewBoxes()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }

            Box brewed = All.Find((Box b) => b.Id == "wood");
            if (brewed != null)
            {
                foreach (string item in WoodItems.All)
                {
                    if (System.Array.IndexOf(brewed.Items, item) < 0)
                    {
                        brewed.Items = brewed.Items.Concat(new[] { item }).ToArray();
                    }
                }
            }

            Box wild = All.Find((Box b) => b.Id == "forage");
            if (wild != null)
            {
                foreach (string item in ForageItems.WildFood)
                {
                    if (System.Array.IndexOf(wild.Items, item) < 0)
                    {
                        wild.Items = wild.Items.Concat(new[] { item }).ToArray();
                    }
                }
            }

            Box crops = All.Find((Box b) => b.Id == "crops");
            if (crops != null)
            {
                foreach (string item in CropItems.All)
                {
                    // A crop is added only if no other group already lists it, so one item never
                    // gets competing limits from crops and another group.
                    if (System.Array.IndexOf(crops.Items, item) < 0 && !All.Any(b => b != crops && System.Array.IndexOf(b.Items, item) >= 0))
                    {
                        crops.Items = crops.Items.Concat(new[] { item }).ToArray();
                    }
                }
            }

            Box game = All.Find((Box b) => b.Id == "game");
            if (game != null)
            {
                foreach (string item in GameItems.All)
                {
                    if (System.Array.IndexOf(game.Items, item) < 0)
                    {
                        game.Items = game.Items.Concat(new[] { item }).ToArray();
                    }
                }
            }

            Box bars = All.Find((Box b) => b.Id == "bars");
            Box stone = All.Find((Box b) => b.Id == "stone");
            ZNetScene scene = ZNetScene.instance;
            // The smeltersFrom check confines this block to once per scene instance, and a new
            // ZNetScene triggers another pass.
            if (bars != null && stone != null && scene != null && smeltersFrom != scene)
            {
                smeltersFrom = scene;
                foreach (string bar in MineItems.Bars)
                {
                    if (System.Array.IndexOf(bars.Items, bar) < 0)
                    {
                        bars.Items = bars.Items.Concat(new[] { bar }).ToArray();
                    }
                }

                // Ores and stones already listed in bars stay out of stone, keeping each item in a
                // single group.
                foreach (string ore in MineItems.Ores.Concat(MineItems.Stones))
                {
                    if (System.Array.IndexOf(stone.Items, ore) < 0 && System.Array.IndexOf(bars.Items, ore) < 0)
                    {
                        stone.Items = stone.Items.Concat(new[] { ore }).ToArray();
                    }
                }
            }

            foreach (Box box in All)
            {
                // Only brew groups and the ammo group have computed contents; every other group
                // keeps its fixed list.
                if (box.Brew == BrewKind.None && !box.Ammo)
                {
                    continue;
                }
                if (box.Items.Length > 0)
                {
                    continue;
                }

                List<string> items = new List<string>();
                if (box.Ammo)
                {
                    // Items listed by any other group are excluded, so arrows already in the
                    // arrows group do not also land in the ammo group.
                    HashSet<string> claimed = new HashSet<string>(All.Where(b => b != box).SelectMany(b => b.Items));
                    foreach (GameObject item in db.m_items)
                    {
                        if (item == null)
                        {
                            continue;
                        }
                        string name = Utils.GetPrefabName(item);
                        ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                        // Only stackable items, with a limit above one, qualify. An item counts as
                        // a bomb by its prefab name prefix or by its weapon kind.
                        if (shared != null && shared.m_maxStackSize > 1 && !claimed.Contains(name))
                        {
                            ItemDrop.ItemData data = item.GetComponent<ItemDrop>()?.m_itemData;
                            bool bomb = name.StartsWith("Bomb", StringComparison.Ordinal)
                                || (data != null && WeaponAffixes.For(data).Kind == WeaponKind.Bombs);
                            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || bomb)
                            {
                                items.Add(name);
                            }
                        }
                    }
                    box.Items = items.ToArray();
                    continue;
                }

                foreach (GameObject item in db.m_items)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    string name = Utils.GetPrefabName(item);
                    ItemDrop drop = item.GetComponent<ItemDrop>();
                    if (drop?.m_itemData?.m_shared == null)
                    {
                        continue;
                    }
                    if (drop.m_itemData.m_shared.m_maxStackSize <= 1 && box.Brew == BrewKind.None)
                    {
                        continue;
                    }
                    // Keeps consumables whose Brewing.Kind matches this group's Brew, e.g. items
                    // rated Mead go to the meads group.
                    if (Brewing.Kind(name) == box.Brew && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    {
                        items.Add(name);
                    }
                }
                box.Items = items.ToArray();
            }
        }

        /// <summary>
        /// Groups in the order Tick processes and keys them. An Unlock of -1 means no stat can open
        /// the group, so it acts only through capacity, cask or unlimited bonuses. Size overrides
        /// the configured base stack, and the Ammo and Brew groups start empty until FillBrewBoxes
        /// fills them.
        /// </summary>
        public static readonly List<Box> All = new List<Box>
        {
            new Box("wood", "Wood", Stat.CellsWood, new[] { "Wood", "RoundLog", "FineWood", "ElderBark", "YggdrasilWood" }) { Cap = Stat.WoodCapacityFlat },
            new Box("stone", "Stone and ore", Stat.CellsStone, new[] { "Stone", "Flint", "Obsidian", "BlackMarble", "Grausten", "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOreNew" }) { Cap = Stat.OreCapacityFlat },
            new Box("bars", "Bars", Stat.CellsBars, new[] { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal" }) { Cap = Stat.BarCapacityFlat },
            new Box("crops", "Harvest", Stat.CellsHarvest, new[] { "Carrot", "Turnip", "Onion", "Barley", "Flax", "CarrotSeeds", "TurnipSeeds", "OnionSeeds" }) { Cap = Stat.HarvestCapacityFlat },
            new Box("forage", "Herbs and berries", Stat.CellsForage, new[] { "Raspberry", "Blueberries", "Cloudberry", "Dandelion", "Thistle", "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomMagecap", "MushroomJotunPuffs" }) { Size = (int)Tunables.Of("cells.forage"), Cap = Stat.ForageCapacityFlat },
            new Box("arrows", "Arrows", Stat.CellsArrows, new[] { "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowSilver", "ArrowObsidian", "ArrowPoison", "ArrowFire", "ArrowFrost", "ArrowNeedle", "ArrowCarapace", "ArrowCharred" }) { Size = (int)Tunables.Of("cells.arrows"), Cap = Stat.AmmoCapacityFlat },
            new Box("ammo", "Bolts and bombs", (Stat)(-1), Array.Empty<string>()) { Cap = Stat.AmmoCapacityFlat, Ammo = true },
            new Box("game", "Game", Stat.CellsGame, new[] { "DeerHide", "LeatherScraps", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide", "Feathers", "RawMeat", "DeerMeat", "NeckTail" }) { Cap = Stat.GameCapacityFlat },
            new Box("meads", "Meads", (Stat)(-1), Array.Empty<string>()) { Cap = Stat.MeadCapacityFlat, Brew = BrewKind.Mead },
            new Box("oils", "Oils", (Stat)(-1), Array.Empty<string>()) { Cap = Stat.OilCapacityFlat, Brew = BrewKind.Oil }
        };
        /// <summary>
        /// Prefab cache by item name, cleared whenever ObjectDB wakes.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> protos = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Limit each item had when Set first touched it. Restore returns to this value, and
        /// Canonize uses its keys to pick inventory items to rebind.
        /// </summary>
        private static readonly Dictionary<string, int> vanilla = new Dictionary<string, int>();
        /// <summary>
        /// Limit Set last wrote per item. An entry means the current value may still be ours to
        /// change or revert.
        /// </summary>
        private static readonly Dictionary<string, int> ours = new Dictionary<string, int>();

        public class Box
        {
            public readonly string Id;
            public readonly string Title;
            public readonly Stat Unlock;
            /// <summary>
            /// -1 means no capacity stat, and Cap, CapacityInc and Capacity then give the group no
            /// bonus.
            /// </summary>
            public Stat Cap = (Stat)(-1);
            public string[] Items;
            public BrewKind Brew;
            public int Size;
            public bool Ammo;

            public Box(string id, string title, Stat unlock, params string[] items)
            {
                Id = id;
                Title = title;
                Unlock = unlock;
                Items = items;
            }
        }

        /// <summary>
        /// Returned for unlimited ammo groups, ahead of and above the 9999 clamp in Capacity.
        /// </summary>
        private const int UnlimitedStack = 999_999;

        /// <summary>
        /// Only non-null cached prefabs are reused, and Unity's null check also treats destroyed
        /// objects as missing, so those are looked up again. Returns null when there is no ObjectDB
        /// or no matching ItemDrop, and such misses are not cached.
        /// </summary>
        public static ItemDrop Proto(string name)
        {
            if (protos.TryGetValue(name, out ItemDrop found) && found != null)
            {
                return found;
            }
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return null;
            }
            GameObject go = db.GetItemPrefab(name);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                protos[name] = drop;
            }
            return drop;
        }

        /// <summary>
        /// Localized display name. Falls back to the raw shared name when Localization is absent,
        /// or to the prefab name when the item is unknown.
        /// </summary>
        public static string Title(string item)
        {
            ItemDrop drop = Proto(item);
            if (drop?.m_itemData?.m_shared == null)
            {
                return item;
            }
            Localization loc = Localization.instance;
            return loc != null ? loc.Localize(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
        }

        private static StatSet Stats(Player p)
        {
            Progress progress = p != null ? Progress.Peek(p) : null;
            return progress != null ? progress.Stats : null;
        }

        public static bool IsOpen(Player p, Box box)
        {
            StatSet stats = Stats(p);
            // A negative Unlock never opens; otherwise any positive stat value opens the group.
            return stats != null && (int)box.Unlock >= 0 && stats.Get(box.Unlock) > 0f;
        }

        private static int Cap(Player p, Box box)
        {
            if ((int)box.Cap < 0)
            {
                return 0;
            }
            StatSet stats = Stats(p);
            // Flat capacity bonus, rounded to a whole count and floored at zero.
            return stats != null ? Mathf.Max(0, Mathf.RoundToInt(stats.Get(box.Cap))) : 0;
        }

        private static float CapacityInc(Player p, Box box) => (int)box.Cap < 0 ? 0f : Mathf.Max(0f, Stats(p)?.Alt(box.Cap, Form.Inc) ?? 0f);

        private static bool Active(Player p, Box box)
        {
            // A group affects stack limits when any one of these holds; otherwise Tick restores
            // its items.
            return IsOpen(p, box) || Cap(p, box) > 0 || CapacityInc(p, box) > 0f || Cask(p, box) || Unlimited(p, box);
        }

        private static bool Unlimited(Player p, Box box)
        {
            // Only groups capped by AmmoCapacityFlat (arrows, and bolts and bombs) can become
            // unlimited, and only through the Ammo-subject form of CapacityUnlimited.
            return box.Cap == Stat.AmmoCapacityFlat && (Stats(p)?.Get(Stat.CapacityUnlimited, Subjects.Of(Subject.Ammo).Require(Subject.Ammo)) ?? 0f) > 0f;
        }

        private static bool Cask(Player p, Box box) => box.Brew == BrewKind.Mead && (Stats(p)?.Has(Stat.StrongCask) ?? false);

        /// <summary>
        /// Open groups use the cell stack from Stack as the basis. Closed but still active groups
        /// build on the item's recorded vanilla limit, or on its current limit if none is recorded
        /// yet. A zero basis yields zero, which makes Tick restore the item. The cask multiplier is
        /// the tunable, rounded and at least 1.
        /// </summary>
        private static int SizeFor(Player p, Box box, string item)
        {
            int cap = Cap(p, box);
            int cask = Cask(p, box) ? Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("cask.mult"))) : 1;
            if (IsOpen(p, box))
            {
                return Capacity(p, box, Stack(p, box), cap, cask);
            }
            ItemDrop drop = Proto(item);
            int basis = vanilla.TryGetValue(item, out int v) ? v : (drop?.m_itemData?.m_shared?.m_maxStackSize ?? 0);
            return basis > 0 ? Capacity(p, box, basis, cap, cask) : 0;
        }

        private static int Capacity(Player p, Box box, int basis, int cap, int times)
        {
            if (Unlimited(p, box))
            {
                return UnlimitedStack;
            }
            StatSet stats = Stats(p);
            // With a capacity stat and stats present, StatSet.Apply turns the basis into the final
            // size; otherwise the flat cap is added. E.g. basis 50 with no stats gives 50 + 0 =
            // 50, times 1, clamped to 1..9999.
            int each = Mathf.RoundToInt((int)box.Cap >= 0 && stats != null ? stats.Apply(box.Cap, basis) : basis + cap);
            return Mathf.Clamp(each * times, 1, 9999);
        }

        public static bool AnyOpen(Player p) => All.Any(b => IsOpen(p, b));
        /// <summary>
        /// Configured base stack, clamped to 2..9999.
        /// </summary>
        public static int Stack() => Mathf.Clamp(Plugin.ResourceCellStack.Value, 2, 9999);
        public static int Stack(Player p, Box box)
        {
            StatSet stats = Stats(p);
            int baseStack = box != null && box.Size > 0 ? box.Size : Stack();
            if (stats == null || box == null)
            {
                return baseStack;
            }
            // The first point of the unlock stat opens the group, so only the points beyond it add
            // extra base stacks.
            float bank = (int)box.Unlock >= 0 ? Mathf.Max(0f, stats.Get(box.Unlock) - 1f) : 0f;
            float cell = Mathf.Max(0f, stats.Get(Stat.CellStacks));
            float stacks = (int)box.Unlock >= 0 ? bank : 0f;
            // E.g. base 100, unlock value 3 and CellStacks 0.5 give bank = 2, so 100 × (1 + 2 +
            // 0.5) = 350, clamped to 2..9999.
            return Mathf.Clamp(Mathf.RoundToInt(baseStack * (1f + stacks + cell)), 2, 9999);
        }

        /// <summary>
        /// Records the vanilla limit on first touch. It then writes size only if the current limit
        /// is lower, or is still the value last written here. A higher limit from elsewhere is
        /// kept, while our own earlier value can still shrink.
        /// </summary>
        private static void Set(string item, int size)
        {
            ItemDrop drop = Proto(item);
            if (drop?.m_itemData?.m_shared == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (!vanilla.ContainsKey(item))
            {
                vanilla[item] = shared.m_maxStackSize;
            }
            // Drift means the current limit is over eight times the vanilla one and over four
            // times ours; it only triggers the log message.
            bool drift = vanilla.TryGetValue(item, out int read) && read > 0
                && shared.m_maxStackSize > read * 8 && shared.m_maxStackSize > size * 4;
            if (drift)
            {
                LogOnce.Say("[Ячейки]", $"предел стопки «{item}» поднят чужим модом до {shared.m_maxStackSize} " +
                    $"(в игре {read}, наш - {size}). Своего мы не ставим: больше значит больше. " +
                    "Если число растёт само, предел множат на каждом пробуждении предмета (например Item Stack Increase в мод стопок), а наша защёлка от этого выключена - смотри настройку «Keep shared item data».");
            }
            bool kept = ours.TryGetValue(item, out int last) && shared.m_maxStackSize == last;
            if (shared.m_maxStackSize < size || kept)
            {
                shared.m_maxStackSize = size;
                ours[item] = size;
            }
        }

        /// <summary>
        /// Forgets the written value, then reverts to the vanilla limit only if the current limit
        /// still equals what Set wrote. A value changed since by something else stays as it is.
        /// </summary>
        private static void Restore(string item)
        {
            ItemDrop drop = Proto(item);
            if (drop?.m_itemData?.m_shared == null || !vanilla.TryGetValue(item, out int original))
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (!ours.TryGetValue(item, out int written))
            {
                return;
            }
            ours.Remove(item);
            if (shared.m_maxStackSize == written && shared.m_maxStackSize != original)
            {
                shared.m_maxStackSize = original;
            }
        }

        /// <summary>
        /// Parameter lists that select the exact fourteen-parameter AddItem overloads, one taking
        /// the item by int hash and one by name.
        /// </summary>
        private static readonly Type[] LongAddByHash = { typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int), typeof(bool), typeof(bool), typeof(bool) };
        private static readonly Type[] LongAddByName = { typeof(string), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int), typeof(bool), typeof(bool), typeof(bool) };

        [HarmonyPatch]
        private static class Inventory_AddItem_KeepBigStack
        {
            /// <summary>
            /// When Prepare returns false, Harmony skips this patch because the overload was not
            /// found.
            /// </summary>
            private static MethodBase Door => GameMethods.Exact(typeof(Inventory), "AddItem", LongAddByHash, typeof(bool));
            private static bool Prepare() => Door != null;
            private static MethodBase TargetMethod() => Door;

            /// <summary>
            /// __0 is the item hash and __1 the requested count; the raised SharedData goes to the
            /// Finalizer as state.
            /// </summary>
            private static void Prefix(int __0, int __1, out ItemDrop.ItemData.SharedData __state) =>
                KeepBigStack(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(__0) : null, __1, out __state);

            /// <summary>
            /// Harmony runs finalizers even when the patched call throws, so the temporary limit is
            /// put back in that case too.
            /// </summary>
            private static void Finalizer(ItemDrop.ItemData.SharedData __state) => RestoreBigStack(__state);
        }

        [HarmonyPatch]
        private static class Inventory_AddItem_KeepBigStackByName
        {
            private static MethodBase Door => GameMethods.Exact(typeof(Inventory), "AddItem", LongAddByName, typeof(bool));
            private static bool Prepare() => Door != null;
            private static MethodBase TargetMethod() => Door;

            /// <summary>
            /// Same as the hash overload, with the prefab looked up by name.
            /// </summary>
            private static void Prefix(string __0, int __1, out ItemDrop.ItemData.SharedData __state) =>
                KeepBigStack(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(__0) : null, __1, out __state);

            private static void Finalizer(ItemDrop.ItemData.SharedData __state) => RestoreBigStack(__state);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_Cells
        {
            private static void Postfix()
            {
                // A new ObjectDB can bring new prefab objects, so the cache is dropped. Clearing
                // applied forces the next Tick to rewrite every limit.
                protos.Clear();
                applied = null;
            }
        }

        private static string applied;
        /// <summary>
        /// Time.time before which Tick does nothing, spacing its work half a second apart.
        /// </summary>
        private static float tick;

        internal static void CanonizeNow(Player p) => Canonize(p?.GetInventory());

        /// <summary>
        /// Acts only for the local player, at most every 0.5 s, and only once that player has a
        /// Progress record.
        /// </summary>
        public static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer)
            {
                return;
            }
            if (Time.time < tick)
            {
                return;
            }
            tick = Time.time + 0.5f;

            if (!Plugin.ResourceCells.Value)
            {
                // выключили так сразу вернуть стопку прямо на месте
                if (applied != null)
                {
                    Reset();
                }
                return;
            }
            if (Progress.Peek(p) == null)
            {
                return;
            }

            FillBrewBoxes();

            // Key of every value that feeds the computed sizes. When it equals the last applied
            // key, the limits are current and only Canonize runs.
            System.Text.StringBuilder key = new System.Text.StringBuilder();
            foreach (Box box in All)
            {
                key.Append(Unlimited(p, box) ? 'u' : '-')
                   .Append(Cask(p, box) ? 'c' : '-')
                   .Append(IsOpen(p, box) ? '1' : '0').Append(Stack(p, box)).Append('+')
                   .Append(Cap(p, box)).Append('%').Append(CapacityInc(p, box)).Append(',');
            }
            string next = key.ToString();
            // Rebinds inventory items on every pass, even when no limit changes.
            Canonize(p.GetInventory());
            if (next == applied)
            {
                return;
            }
            applied = next;

            foreach (Box box in All)
            {
                bool ours = Active(p, box);
                foreach (string item in box.Items)
                {
                    // Inactive groups get size 0, so their items fall to Restore; a size of 1 or
                    // less also restores rather than writing a limit.
                    int size = ours ? SizeFor(p, box, item) : 0;
                    if (ours && size > 1)
                    {
                        Set(item, size);
                    }
                    else
                    {
                        Restore(item);
                    }
                }
            }
            // Rebinds again after the writes, then signals the inventory to refresh.
            Canonize(p.GetInventory());
            p.GetInventory()?.Changed();
        }

        /// <summary>
        /// An inventory item can hold a SharedData object other than its prefab's, and that object
        /// would not see the limits written here. Each item matched by prefab name and display name
        /// is pointed at the prefab's object. Does nothing until Set has recorded at least one
        /// vanilla limit.
        /// </summary>
        private static void Canonize(Inventory inv)
        {
            if (inv == null || vanilla.Count == 0)
            {
                return;
            }
            foreach (ItemDrop.ItemData data in inv.GetAllItems())
            {
                if (data?.m_shared == null || data.m_dropPrefab == null || !vanilla.ContainsKey(data.m_dropPrefab.name))
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = Proto(data.m_dropPrefab.name)?.m_itemData?.m_shared;
                if (shared != null && shared != data.m_shared && shared.m_name == data.m_shared.m_name)
                {
                    data.m_shared = shared;
                }
            }
        }

        /// <summary>
        /// Reverts every group item and clears applied, so the next enabled Tick writes all limits
        /// again.
        /// </summary>
        public static void Reset()
        {
            foreach (Box box in All)
            {
                foreach (string item in box.Items)
                {
                    Restore(item);
                }
            }
            applied = null;
        }

        /// <summary>
        /// Localized "name stack - up to N" text, using the local player's current cell stack.
        /// </summary>
        public static string Describe(Box box) => string.Format(L.Id("ui.resource-cells.stack-up-to", "{0} stack - up to {1}"), L.Id("cells." + box.Id + ".name", box.Title).ToLowerInvariant(), Stack(Player.m_localPlayer, box));

        /// <summary>
        /// For a count above one that exceeds the prefab's limit, raises the limit to that count
        /// and stores the old value in raised, keyed by the SharedData. Otherwise state stays null
        /// and the Finalizer does nothing.
        /// </summary>
        private static void KeepBigStack(GameObject prefab, int stack, out ItemDrop.ItemData.SharedData state)
        {
            state = null;
            if (stack <= 1)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared == null || shared.m_maxStackSize >= stack)
            {
                return;
            }
            raised[shared] = shared.m_maxStackSize;
            shared.m_maxStackSize = stack;
            state = shared;
        }

        /// <summary>
        /// Puts back the stored limit and drops the entry; a missing entry means nothing was
        /// raised.
        /// </summary>
        private static void RestoreBigStack(ItemDrop.ItemData.SharedData state)
        {
            if (state == null || !raised.TryGetValue(state, out int original))
            {
                return;
            }
            state.m_maxStackSize = original;
            raised.Remove(state);
        }

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> raised = new Dictionary<ItemDrop.ItemData.SharedData, int>();
    }
}
