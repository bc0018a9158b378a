/*
 * Adds a build piece cloned from the game's chest that pulls finished goods out of nearby smelters
 * into itself and feeds those smelters ore and fuel from its own inventory. Postfixes on ObjectDB
 * and ZNetScene startup build the prefab once, add its extra cost and put it in the hammer's piece
 * table, while a PieceTable patch hides it until the player has the skill. Smelters and vacuum
 * chests add themselves to static lists on Awake; a Smelter.Spawn prefix sends each output to the
 * nearest matching chest in range. A Pump component on every chest runs Work every two seconds on
 * the owner, sweeping dropped output and topping up ore and fuel. Radius and category live in the
 * chest's ZDO and are written by the owner directly or through the PT_VacSet RPC, with hover text,
 * Shift+use and Shift+wheel exposing them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
    // Вакуумный ящик: сундук, который сам тянет готовое из печей в радиусе,
    // кормит печи из своего содержимого и забирает то, что подходит под выбранный тип.
    public static class VacuumChest
    {
        /// <summary>
        /// Indexes both arrays by the enum value, so CatKeys and CatNames must keep the order of
        /// Category. For example, Category.Coal (2) passes the key "ui.vacuum.cat.coal" and the
        /// name "Coal" to L.Id.
        /// </summary>
        public static string CategoryName(Category c) { return L.Id("ui.vacuum.cat." + CatKeys[(int)c], CatNames[(int)c]); }

        /// <summary>
        /// Used as the prefab name and as the key given to MasteryPieces.Register.
        /// </summary>
        public const string Id = "PT_VacuumBox";
        /// <summary>
        /// Name of the game prefab that Make clones.
        /// </summary>
        const string Source = "piece_chest";
        /// <summary>
        /// Tint that Recolor blends into the cloned materials.
        /// </summary>
        static readonly Color Azure = new Color(0.32f, 0.97f, 1f);

        /// <summary>
        /// Built once by Make and kept for the whole session; every placed vacuum chest is an
        /// instance of it.
        /// </summary>
        static GameObject prefab;
        static Transform shelf;

        public static GameObject Prefab { get { return prefab; } }

        // диапазон всегда виден, пока наведён сундук, не только при переключении
        static ChestRadius.Ring ring;
        /// <summary>
        /// Colour of the radius ring drawn around the hovered chest.
        /// </summary>
        static readonly Color Area = new Color(0.32f, 0.97f, 1f, 1f);
        /// <summary>
        /// ZDO keys holding each chest's radius (float) and category (int).
        /// </summary>
        internal const string KRadius = "pt.vac.r";
        internal const string KCat = "pt.vac.cat";
        /// <summary>
        /// Radius bounds in metres. RadiusDefault is used whenever the ZDO holds no positive value.
        /// </summary>
        public const float RadiusMin = 2f;
        public const float RadiusMax = 20f;
        public const float RadiusDefault = 8f;
        /// <summary>
        /// Seconds between Pump scans.
        /// </summary>
        public const float Every = 2f;
        /// <summary>
        /// Distance from a smelter's output point within which Sweep collects dropped items.
        /// </summary>
        public const float OutputReach = 1.6f;
        /// <summary>
        /// Caps ore and fuel separately, per smelter, per Work call.
        /// </summary>
        const int FeedPerTick = 10;

        // Тип того, что сундук забирает.
        public enum Category
        {
            /// <summary>
            /// Values are stored as ints in the ZDO and used as array indices, so CategoryCount
            /// must equal the number of members.
            /// </summary>
            All, Bars, Coal, Thread, Food, Magic, Other
        }
        // ключ в json для перевода (ui.vacuum.cat.*); порядок как в Category
        static readonly string[] CatKeys = { "all", "bars", "coal", "thread", "food", "magic", "other" };
        static readonly string[] CatNames = { "All", "Bars and metals", "Coal", "Thread and cloth", "Flour and food", "Magic (eitr, azurite dust)", "Other" };
        public const int CategoryCount = 7;

        /// <summary>
        /// Filled by the Awake patches; entries of destroyed objects are pruned by Live before use.
        /// </summary>
        static readonly List<Container> chests = new List<Container>();
        static readonly List<Smelter> stations = new List<Smelter>();

        /// <summary>
        /// Exact prefab names that Classify always counts as Bars.
        /// </summary>
        static readonly HashSet<string> Metals = new HashSet<string> { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew", "Gold" };
        /// <summary>
        /// Items and amounts added on top of the cloned chest's own recipe.
        /// </summary>
        static readonly (string item, int amount)[] Extra =
        {
            ("PT_AzuriteDust", 20),
            ("GreydwarfEye", 5),
        };

        /// <summary>
        /// Ensure runs from three startup hooks because any of them may come first; it returns
        /// early until ZNetScene exists.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DB_Awake { static void Postfix() { Ensure(); } }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class DB_Copy { static void Postfix() { Ensure(); } }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Scene_Awake { static void Postfix() { Ensure(); } }

        // без открытого навыка ящик убирается из доступных построек
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        static class Hide
        {
            /// <summary>
            /// Runs after the game rebuilds the available list. It fills in the crafting station if
            /// it was still unset, then removes the piece for players without the skill.
            /// </summary>
            static void Postfix(PieceTable __instance)
            {
                if (__instance == null || prefab == null) return;
                var piece = prefab.GetComponent<Piece>();
                if (piece.m_craftingStation == null && RuneCarverTable.StationComponent != null)
                    piece.m_craftingStation = RuneCarverTable.StationComponent;
                // Tables whose name starts with PT_PackedShipTable_ keep the piece whatever the
                // skill state.
                if (Has || __instance.name.StartsWith("PT_PackedShipTable_")) return;
                __instance.m_availablePieces.Remove(piece);
                foreach (var category in __instance.m_availablePiecesByCategory) category.Remove(piece);
            }
        }

        /// <summary>
        /// False when there is no current progress or no stats, so the chest stays hidden until
        /// that data exists.
        /// </summary>
        public static bool Has => Progress.Current?.Stats?.Has(Stat.VacuumChest) == true;

        // уничтоженные объекты убираем из списков
        static void Live<T>(List<T> list) where T : Component
        {
            // Unity's == null is also true for destroyed components, so this drops stale entries
            // as well as real nulls.
            list.RemoveAll(x => x == null);
        }

        #region сам ящик

        /// <summary>
        /// Vacuum chests are recognised only by the Pump component that Make adds to the template.
        /// </summary>
        public static bool Is(Container c) { return c != null && c.GetComponent<Pump>() != null; }

        /// <summary>
        /// Returns null when the view is missing or invalid, and callers then fall back to their
        /// defaults.
        /// </summary>
        static ZDO Zdo(Container c)
        {
            var view = c != null ? c.m_nview : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        public static float Radius(Container c)
        {
            // An unset key reads 0 and becomes 8. A stored 30 is clamped to 20, and 1 becomes 2.
            float r = Zdo(c)?.GetFloat(KRadius) ?? 0f;
            return Mathf.Clamp(r > 0f ? r : RadiusDefault, RadiusMin, RadiusMax);
        }

        public static Category CategoryOf(Container c)
        {
            // Out-of-range stored ints fall back to All.
            int v = Zdo(c)?.GetInt(KCat) ?? 0;
            return v >= 0 && v < CategoryCount ? (Category)v : Category.All;
        }

        /// <summary>
        /// Rounds to whole metres, so 7.6 becomes 8. The owner writes at once; any other client
        /// sends PT_VacSet, which the handler in Container_Awake applies only on the owner.
        /// </summary>
        public static void Set(Container c, float radius, Category cat)
        {
            var view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid()) return;
            radius = Mathf.Clamp(Mathf.Round(radius), RadiusMin, RadiusMax);
            if (view.IsOwner()) Apply(c, radius, (int)cat);
            else view.InvokeRPC("PT_VacSet", radius, (int)cat);
        }

        /// <summary>
        /// Clamps again because RPC values come from other clients. An invalid category is stored
        /// as 0, which is All.
        /// </summary>
        static void Apply(Container c, float radius, int cat)
        {
            var zdo = Zdo(c);
            if (zdo == null) return;
            zdo.Set(KRadius, Mathf.Clamp(radius, RadiusMin, RadiusMax));
            zdo.Set(KCat, cat >= 0 && cat < CategoryCount ? cat : 0);
        }

        public static Category Next(Category c)
        {
            // Wraps around, so Other (6) goes back to All (0).
            return (Category)(((int)c + 1) % CategoryCount);
        }

        // что за деталь: по названию, чтобы не зависеть от того, кто её готовит
        public static Category Classify(string item, Smelter from)
        {
            // The checks run top to bottom and the first match wins. "Coal" is Coal whatever
            // produced it, and "PT_AzuriteDust" is Magic.
            if (string.IsNullOrEmpty(item)) return Category.Other;
            if (item == "Coal") return Category.Coal;
            if (Metals.Contains(item)) return Category.Bars;
            if (item.Contains("Thread") || item.Contains("Linen") || item.Contains("Cloth") || item.StartsWith("Jute")) return Category.Thread;
            if (item == "Eitr" || (item.StartsWith("PT_") && item.EndsWith("Dust"))) return Category.Magic;
            // мука и всё съедобное
            var prefab = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>();
            if (item.Contains("Flour") || (prefab?.m_itemData?.m_shared?.m_food ?? 0f) > 0f) return Category.Food;
            // если печь переплавляет руду или лом, её готовое считается металлом
            if (from != null && from.m_conversion != null)
                foreach (var conv in from.m_conversion)
                {
                    // If any conversion of the source smelter takes an input whose name ends in
                    // Scrap or contains Ore, every otherwise unmatched output of that smelter
                    // becomes Bars.
                    var ore = conv?.m_from != null ? conv.m_from.gameObject.name : "";
                    if (ore.EndsWith("Ore") || ore.EndsWith("Scrap") || ore.Contains("Ore")) return Category.Bars;
                }
            return Category.Other;
        }

        // All забирает всё; иначе только свой тип
        public static bool Takes(Category chest, Category item)
        {
            return chest == Category.All || chest == item;
        }

        /// <summary>
        /// Runs on each startup hook. Make runs only while prefab is null, and the hammer table
        /// gets the prefab only if it is not already there. Exceptions are logged instead of
        /// propagating into the game's Awake.
        /// </summary>
        static void Ensure()
        {
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null) return;
                if (prefab == null) prefab = Make(scene);
                if (prefab == null) return;
                Content.Prefab(prefab);
                MasteryPieces.Register(Id, () => Has);
                Requirements(prefab.GetComponent<Piece>());
                // The hammer's build table is where the game lists placeable pieces.
                PieceTable table = ObjectDB.instance?.GetItemPrefab("Hammer")
                    ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table != null && !table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            }
            catch (Exception ex) { Plugin.Log?.LogError("[Вакуумный ящик] " + ex); }
        }

        /// <summary>
        /// Returns null if the source chest is missing or has no Container, and Ensure then retries
        /// on a later hook.
        /// </summary>
        static GameObject Make(ZNetScene scene)
        {
            GameObject source = scene.GetPrefab(Source);
            if (source == null || source.GetComponent<Container>() == null) return null;
            if (shelf == null)
            {
                // SetActive(false) се наследява от копията; без него всеки Instantiate зареджда Container.Awake
                var host = new GameObject("PT_VacuumBox_shelf");
                host.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(host);
                shelf = host.transform;
            }
            // Parented under the inactive shelf, so the template itself never runs in the world.
            var go = UnityEngine.Object.Instantiate(source, shelf);
            go.name = Id;
            // Added to the template so every placed copy carries Pump, which is how Is recognises
            // it.
            go.AddComponent<Pump>();
            var piece = go.GetComponent<Piece>();
            piece.m_name = L.Id("piece.PT_VacuumBox.name", "Vacuum Chest");
            piece.m_description = L.Id("piece.PT_VacuumBox.desc",
                "Pulls finished goods from nearby smelters, kilns, spinning wheels and windmills, and feeds them from its contents. Shift + wheel: radius. Shift + use: what to collect.");
            // The container title uses the same name as the piece.
            go.GetComponent<Container>().m_name = piece.m_name;
            Recolor(go);
            Plugin.Log?.LogInfo("[Вакуумный ящик] собран из piece_chest");
            return go;
        }

        /// <summary>
        /// Keeps the chest's own costs and appends each Extra item only if it is not already
        /// listed, so repeated Ensure calls do not stack the price. Items with no prefab are
        /// skipped, and m_recover returns them on deconstruction.
        /// </summary>
        static void Requirements(Piece piece)
        {
            if (piece == null || ObjectDB.instance == null) return;
            // исходная коробка заплачена своими ценами; сверху ложится цена машины
            var list = new List<Piece.Requirement>(piece.m_resources ?? new Piece.Requirement[0]);
            foreach (var pair in Extra)
            {
                var item = ObjectDB.instance.GetItemPrefab(pair.item)?.GetComponent<ItemDrop>();
                if (item == null || list.Exists(r => r.m_resItem == item)) continue;
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = pair.amount, m_recover = true });
            }
            piece.m_resources = list.ToArray();
            var table = RuneCarverTable.StationComponent;
            if (table != null) piece.m_craftingStation = table;
        }

        // материалы клонируются, чтобы не перекрасить обычные сундуки
        static void Recolor(GameObject go)
        {
            // Headless servers render nothing, so the materials are left alone.
            if (Env.Headless) return;
            // Maps each original material to its clone, so a material shared by several renderers
            // is cloned only once.
            var map = new Dictionary<Material, Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (!map.TryGetValue(m, out var clone))
                    {
                        clone = new Material(m) { name = m.name + "_vacuum" };
                        // Blends 45% of the way from the original colour toward Azure.
                        if (clone.HasProperty("_Color")) clone.SetColor("_Color", Color.Lerp(clone.GetColor("_Color"), Azure, 0.45f));
                        if (clone.HasProperty("_EmissionColor"))
                        {
                            clone.SetColor("_EmissionColor", Azure * 0.25f);
                            clone.EnableKeyword("_EMISSION");
                        }
                        // Keeps the clones alive across scene loads together with the template.
                        UnityEngine.Object.DontDestroyOnLoad(clone);
                        map[m] = clone;
                    }
                    mats[i] = clone;
                    changed = true;
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                if (changed) r.sharedMaterials = mats;
            }
        }

        #endregion

        #region перекачка

        /// <summary>
        /// Prunes destroyed chests before handing out the list.
        /// </summary>
        internal static List<Container> Chests { get { Live(chests); return chests; } }

        // готовый предмет из префаба игрового предмета; само префабное не трогаем
        static ItemDrop.ItemData Stack(ItemDrop drop, int n, bool cheated)
        {
            // Works on a clone of the prefab's item data, stamping the stack size, world level and
            // cheated flag.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_stack = n;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_cheated = cheated;
            return item;
        }

        // кладёт в ящик готовое себе (владелец); для чужого работает PT_VacPut
        static readonly List<ItemDrop> dropBuf = new List<ItemDrop>();

        /// <summary>
        /// Looks up the item prefab by name. It is used by the PT_VacPut handler and returns how
        /// many units went into the inventory.
        /// </summary>
        internal static int PutLocal(Container c, string item, int n, bool cheated)
        {
            return PutLocal(c, ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>(), item, n, cheated);
        }

        /// <summary>
        /// Splits n into chunks of at most one max stack. With n=75 and a max of 50, it tries 50
        /// and then 25. Chunks that do not fit are dropped beside the chest, and only units
        /// actually added are counted.
        /// </summary>
        static int PutLocal(Container c, ItemDrop drop, string item, int n, bool cheated)
        {
            var inv = c != null ? c.GetInventory() : null;
            if (drop == null && n > 0) LogOnce.Say("[Вакуумный ящик]", "нет префаба для " + item + " - выдача оставлена печи", true);
            if (drop == null || inv == null || n <= 0) return 0;
            // Max(1) keeps a zero stack size from looping forever.
            int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int added = 0;
            while (n > 0)
            {
                int take = Mathf.Min(n, max);
                n -= take;
                var stack = Stack(drop, take, cheated);
                if (inv.CanAddItem(stack) && inv.AddItem(stack))
                {
                    added += take;
                    continue;
                }
                // без префаба предмет выпадает пустышкой у всех; не выкладываем
                if (stack.m_dropPrefab == null) { Plugin.Log?.LogWarning("[Вакуумный ящик] без префаба, не выложено: " + item + " x" + take); continue; }
                // Spills 1.2 m above the chest with a small random offset.
                var at = c.transform.position + Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 0.2f;
                ItemDrop.DropItem(stack, take, at, Quaternion.identity);
            }
            return added;
        }

        // что реально легло в ящик; остаток выкладывается у ящика, пишем в журнал
        static bool Deliver(Container c, ItemDrop product, int n, bool cheated)
        {
            var view = c.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            string name = product.m_itemData.m_shared.m_name;
            int before = c.GetInventory().CountItems(name, -1);
            PutLocal(c, product, product.gameObject.name, n, cheated);
            int done = c.GetInventory().CountItems(name, -1) - before;
            if (done < n) LogOnce.Say("[Вакуумный ящик]", string.Format("в ящик легло {0} из {1} {2}, остальное у ящика", done, n, product.gameObject.name));
            return true;
        }

        // ближайший ящик с местом и подходящим типом
        public static Container Pick(Smelter from, ItemDrop product, int n)
        {
            if (from == null || product == null) return null;
            var cat = Classify(product.gameObject.name, from);
            Container best = null;
            float bestDist = float.MaxValue;
            foreach (var c in Chests)
            {
                var view = c.m_nview;
                if (view == null || !view.IsValid()) continue;
                float d = Vector3.Distance(c.transform.position, from.transform.position);
                if (d > Radius(c) || d >= bestDist) continue;
                if (!Takes(CategoryOf(c), cat)) continue;
                var inv = c.GetInventory();
                if (inv == null || !inv.CanAddItem(Stack(product, Mathf.Min(n, Mathf.Max(1, product.m_itemData.m_shared.m_maxStackSize)), false))) continue;
                best = c;
                bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// A conversion with no source item matches any ore, and the first match in list order is
        /// returned.
        /// </summary>
        static Smelter.ItemConversion ConversionOf(Smelter s, string ore)
        {
            if (s?.m_conversion == null) return null;
            foreach (var c in s.m_conversion)
                if (c != null && (c.m_from == null || c.m_from.gameObject.name == ore)) return c;
            return null;
        }

        // забирает готовое и кормит печи рядом; возвращает (забрано, скормлено), чисто для лога
        public static (int spawned, int fed) Work(Container c)
        {
            var inv = c.GetInventory();
            if (inv == null) return (0, 0);
            float radius = Radius(c);
            var cat = CategoryOf(c);
            int spawned = 0, fed = 0;
            bool fuelled = false; // кормим одним Changed, а не на каждую печь и не на каждые 10 штук топлива
            Live(stations);
            foreach (var s in stations)
            {
                if (s == null || s.m_nview == null || !s.m_nview.IsValid()) continue;
                if (Vector3.Distance(s.transform.position, c.transform.position) > radius) continue;
                spawned += Sweep(c, inv, s, cat);
                int put = Feed(inv, s);
                fed += put;
                fuelled |= put > 0;
            }
            if (fuelled) inv.Changed();
            return (spawned, fed);
        }

        // выдачи печи, упавшие у выхода, забираются в ящик, если подходят его типу
        static int Sweep(Container c, Inventory inv, Smelter s, Category cat)
        {
            if (s.m_conversion == null || s.m_conversion.Count == 0) return 0;
            var products = new HashSet<string>();
            foreach (var conv in s.m_conversion) if (conv?.m_to != null) products.Add(conv.m_to.gameObject.name);
            var at = s.m_outputPoint != null ? s.m_outputPoint.position : s.transform.position;
            int took = 0;
            foreach (var drop in Registry.Near(Registry.Drops, dropBuf, at, OutputReach))
            {
                var view = drop != null ? drop.m_nview : null;
                if (drop == null || view == null || !view.IsValid()) continue;
                var prefab = drop.m_itemData?.m_dropPrefab;
                if (prefab == null) continue;
                string name = prefab.name;
                if (!products.Contains(name)) continue;
                if (!Takes(cat, Classify(name, s))) continue;
                // чужое не тащим насильно: забираем владение и подбираем при следующей проверке
                if (!view.IsOwner()) { view.ClaimOwnership(); continue; }
                // The drop's data is loaded before cloning, so the copy put into the chest matches
                // the drop.
                drop.Load();
                var item = drop.m_itemData.Clone();
                if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(name);
                if (item.m_dropPrefab == null || !inv.CanAddItem(item) || !inv.AddItem(item)) continue;
                took += item.m_stack;
                // The world drop is destroyed only after the inventory accepted the item, so a
                // failed add leaves it on the ground.
                view.Destroy();
            }
            return took;
        }

        // ore и fuel, сколько осталось до потолка печи
        static int Feed(Inventory inv, Smelter s)
        {
            var view = s.m_nview;
            int ore = s.m_maxOre > 0 ? Mathf.Min(FeedPerTick, s.m_maxOre - s.GetQueueSize()) : 0;
            int fuel = s.m_maxFuel > 0 && s.m_fuelItem != null ? Mathf.Min(FeedPerTick, Mathf.FloorToInt(s.m_maxFuel - 1 - s.GetFuel())) : 0;
            if (ore <= 0 && fuel <= 0) return 0;
            int put = 0;
            // Iterates a copy because RemoveOneItem changes the inventory during the loop.
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (it?.m_dropPrefab != null)
                {
                    string id = it.m_dropPrefab.name;
                    // Sends one RPC per unit, and one stack may supply both ore and fuel.
                    while (it.m_stack > 0 && ore > 0 && s.IsItemAllowed(id))
                    {
                        bool cheat = it.m_cheated;
                        if (!inv.RemoveOneItem(it)) break;
                        QuietLog.Run(() => view.InvokeRPC("RPC_AddOre", id, cheat));
                        ore--; put++;
                    }
                    // Fuel is matched by the shared item name of the smelter's fuel item.
                    while (it.m_stack > 0 && fuel > 0 && it.m_shared.m_name == s.m_fuelItem.m_itemData.m_shared.m_name)
                    {
                        if (!inv.RemoveOneItem(it)) break;
                        QuietLog.Run(() => view.InvokeRPC("RPC_AddFuel"));
                        fuel--; put++;
                    }
                }
                if (ore <= 0 && fuel <= 0) break;
            }
            if (put > 0) QuietLog.Summary("[Вакуумный ящик] кормит " + Utils.GetPrefabName(s.gameObject) + ": +" + put);
            return put;
        }

        #endregion

        #region управление

        /// <summary>
        /// Either Shift key counts.
        /// </summary>
        static bool Shift { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }

        // категории по кругу; для хоткея при наведении
        public static Category Cycle(Container c)
        {
            var next = Next(CategoryOf(c));
            Set(c, Radius(c), next);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.vacuum.collects", "Collects: {0}"), CategoryName(next)));
            return next;
        }

        // шаг диапазона
        public static float Step(Container c, float sign)
        {
            float r = Mathf.Clamp(Mathf.Round(Radius(c) + Mathf.Sign(sign)), RadiusMin, RadiusMax);
            Set(c, r, CategoryOf(c));
            return r;
        }

        #endregion

        #region хосты

        [HarmonyPatch(typeof(Smelter), "Awake")]
        static class Smelter_Awake
        {
            /// <summary>
            /// Every Smelter component registers here, and Work and the hover count filter by
            /// distance later.
            /// </summary>
            static void Postfix(Smelter __instance)
            {
                Live(stations);
                if (!stations.Contains(__instance)) stations.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        static class Container_Awake
        {
            /// <summary>
            /// Only vacuum chests with a valid view are tracked, and their RPC handlers are
            /// registered per instance.
            /// </summary>
            static void Postfix(Container __instance)
            {
                if (!Is(__instance)) return;
                var view = __instance.m_nview;
                if (view == null || !view.IsValid()) return;
                Live(chests);
                if (!chests.Contains(__instance)) chests.Add(__instance);
                view.Register<float, int>("PT_VacSet", delegate(long sender, float r, int cat)
                {
                    if (view.IsOwner()) Apply(__instance, r, cat);
                });
                // класть в ящик может только владелец
                view.Register<string, int, bool>("PT_VacPut", delegate(long sender, string item, int n, bool cheated)
                {
                    if (view.IsOwner()) PutLocal(__instance, item, n, cheated);
                });
            }
        }

        // готовое уходит в ящик, если подходит под его тип; иначе печь выдаёт как обычно.
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        static class Smelter_Spawn
        {
            /// <summary>
            /// Priority.Last lets other prefixes run first. Every early return of true leaves the
            /// normal spawn in place.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static bool Prefix(Smelter __instance, string ore, ref int stack)
            {
                try
                {
                    if (stack <= 0 || Chests.Count == 0) return true;
                    var view = __instance.m_nview;
                    if (view == null || !view.IsValid()) return true;
                    var conv = ConversionOf(__instance, ore);
                    if (conv?.m_to == null) return true;
                    var chest = Pick(__instance, conv.m_to, stack);
                    if (chest == null) return true;
                    // The output is marked cheated if the smelter's queue or ZDO is, unless cheat
                    // checks are bypassed.
                    bool cheated = (view.GetZDO().GetBool(ZDOVars.s_cheatedQueued, false) || CheatUtils.IsCheated(view.GetZDO())) && !PlayerProfile.s_bypassCheatChecks;
                    if (!Deliver(chest, conv.m_to, stack, cheated)) return true;
                    // Returning false skips the original Spawn, so the smelter's produce effects
                    // are created here.
                    __instance.m_produceEffects?.Create(__instance.transform.position, __instance.transform.rotation);
                    return false;
                }
                catch (Exception ex) { Guard.Report("вакуумный ящик", ex); return true; }
            }
        }

        // скан раз в Every: владелец ящика перекачивает сам, без участия игроков
        public sealed class Pump : MonoBehaviour
        {
            /// <summary>
            /// Time of the next scan. It starts at 0, so the first Update scans at once.
            /// </summary>
            float next;

            void Update()
            {
                // The timer advances even when this client is not the owner, so ownership is
                // rechecked once per interval.
                if (Time.time < next) return;
                next = Time.time + Every;
                var c = GetComponent<Container>();
                var view = c != null ? c.m_nview : null;
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                try { Work(c); }
                catch (Exception ex) { Guard.Report("вакуумный ящик", ex); }
            }
        }

        [HarmonyPatch(typeof(Container), "Interact")]
        static class Container_Interact
        {
            // Shift + взаимодействие по ящику циклит тип.
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Only alt interaction on a vacuum chest is taken over. __result true reports it
                // as handled, and a hold or another character is consumed without cycling.
                if (!alt || !Is(__instance)) return true;
                __result = true;
                if (hold || character != Player.m_localPlayer) return false;
                // PrivateArea.CheckAccess must pass before the category changes.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false)) return false;
                Cycle(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        static class Container_Hover
        {
            /// <summary>
            /// Adds radius, category and the number of smelters whose distance is within the
            /// current radius.
            /// </summary>
            static void Postfix(Container __instance, ref string __result)
            {
                if (!Is(__instance)) return;
                int count = 0;
                Live(stations);
                foreach (var s in stations)
                    if (s != null && Vector3.Distance(s.transform.position, __instance.transform.position) <= Radius(__instance)) count++;
                __result += "\n" + string.Format(L.Id("ui.vacuum.radius", "Radius: {0} m  [<color=yellow><b>Shift + wheel</b></color>]"), Radius(__instance).ToString("0")) + "\n"
                    + string.Format(L.Id("ui.vacuum.category", "Collects: {0}  [<color=yellow><b>Shift + E</b></color>]"), CategoryName(CategoryOf(__instance))) + "\n"
                    + string.Format(L.Id("ui.vacuum.stations", "Stations in range: {0}"), count);
            }
        }

        // кольцо радиуса у наведённого ящика
        [HarmonyPatch(typeof(Player), "Update")]
        static class Player_Aim
        {
            /// <summary>
            /// Runs each frame for the local player only. The ring is hidden when no valid vacuum
            /// chest is hovered and is created on first use.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                Container hover = null;
                var hovered = __instance.GetHoverObject();
                var box = hovered != null ? hovered.GetComponentInParent<Container>() : null;
                if (Is(box) && box.m_nview != null && box.m_nview.IsValid()) hover = box;
                if (hover == null) { ring?.Hide(); return; }
                if (ring == null) ring = new ChestRadius.Ring(Area, false);
                // колесо меняет радиус только при Shift, иначе его перехватывала бы прокрутка слота
                if (Shift)
                {
                    float wheel = ZInput.GetMouseScrollWheel();
                    // When ZInput reports no scroll, it falls back to Unity's scroll delta, using
                    // the horizontal axis if the vertical one is zero.
                    if (Mathf.Abs(wheel) < 0.0001f) { var d = Input.mouseScrollDelta; wheel = Mathf.Abs(d.y) > 0.0001f ? d.y : d.x; }
                    // Every frame with non-zero scroll steps the radius once, after a
                    // PrivateArea.CheckAccess check.
                    if (Mathf.Abs(wheel) > 0.0001f && PrivateArea.CheckAccess(hover.transform.position, 0f, false, false)) Step(hover, wheel);
                }
                // Redrawn each frame, so the ring follows radius changes at once.
                ring.Show(hover.transform.position, Radius(hover));
            }
        }

        #endregion
    }
}
