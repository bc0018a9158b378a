/*
 * Turns the local player's ordinary gameplay events into milestone credit through Harmony patches
 * on game methods, most of which call Deeds.Add or Deeds.Take directly. Some credits need state
 * carried from one patch to another. The DoCrafting prefix snapshots the recipe, ConsumeResources
 * marks it paid, and the postfix credits only paid crafts. CheckCanRemovePiece records a piece,
 * which RemovePiece and WearNTear.Destroy then consult so a hammer removal is subtracted only
 * once. The Procreate prefix and finalizer bracket SetTamed so that newborn tames are credited,
 * and a Player.Update postfix runs Tick once per real second for biomes, distance from home, owned
 * hives, nights away, and meters walked or sailed.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Зачёт вех из обычной игры: сбор, готовка, варка, ковка, постройка, пасека, рыбалка, приручение,
    /// чтение рунных камней, пешие и морские переходы, ночи вдали от дома.
    /// </summary>
    public static class DeedHooks
    {
        // ---- Путник: прочитанные рунные камни ----

        private const string StoneSet = "pt.prof.pathfinder.stoneset"; // координаты прочитанных камней, хранятся в сейве персонажа
        /// <summary>
        /// Set once BackfillStones has run for a character, so migrating previously read stones
        /// happens at most once per save.
        /// </summary>
        private const string StoneBackfilled = "pt.prof.pathfinder.stonesback";

        // ---- ковка: рецепт, собранный в DoCrafting ----

        private static Recipe craftRecipe;
        /// <summary>
        /// Items to credit for the pending craft: the multi-craft amount (at least 1) when
        /// multi-crafting, otherwise 1.
        /// </summary>
        private static int craftAmount;
        /// <summary>
        /// True when the craft upgrades an existing item; Crafted then credits the smith a single
        /// item regardless of craftAmount.
        /// </summary>
        private static bool craftUpgrade;
        private static bool craftPaid;      // списание уже прошло: без него рецепт не засчитывается
        private static Piece removing;      // постройка, чьё снятие разрешил CheckCanRemovePiece

        // ---- пастух ----

        public const float TameRange = 96f;
        /// <summary>
        /// True only between the Procreate prefix and its finalizer, so SetTamed calls inside that
        /// window count as newborn tames at procreateAt.
        /// </summary>
        private static bool procreating;
        private static Vector3 procreateAt;

        // ---- переходы пешком и под парусом ----

        private static Vector3 lastFoot;
        private static Vector3 lastShip;
        private static bool haveFoot;
        private static bool haveShip;
        /// <summary>
        /// Meters not yet converted into credit. Each full 100 m becomes one credit, and the
        /// remainder carries over to later ticks.
        /// </summary>
        private static float footMeters;
        private static float sailMeters;
        private static float oceanMeters;
        private static float longMeters;
        /// <summary>
        /// Time.time at which the Player.Update postfix may run Tick again.
        /// </summary>
        private static float nextTick;

        // ---- Путник: ночь вдали от дома ----

        private const float AwayNight = 500f; // меньше 500 = двор дома, а не вылазка
        /// <summary>
        /// Night seconds spent away from home that have not yet made up a whole game hour.
        /// </summary>
        private static float nightLeft;
        /// <summary>
        /// Time.time of the previous Tick, used to measure the time added to nightLeft; it is 0
        /// before the first tick.
        /// </summary>
        private static float nightAt;
        /// <summary>
        /// Time.time before which CountHives returns at once.
        /// </summary>
        private static float nextHives;

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// True only for the local player; a null character never matches.
        /// </summary>
        private static bool Mine(Character c)
        {
            return c != null && c == Me;
        }

        /// <summary>
        /// Compares squared distances, so range 8 accepts the local player up to exactly 8 m away;
        /// false when there is no local player.
        /// </summary>
        private static bool Near(Vector3 at, float range)
        {
            return Me != null && (Me.transform.position - at).sqrMagnitude <= range * range;
        }

        /// <summary>Сбор растения; посеянное (sown) не засчитывается.</summary>
        public static void Picked(GameObject item, bool sown)
        {
            if (sown || item == null) return;
            // Blueberries and Thistle both feed the same counter. Any prefab name outside these
            // cases credits nothing.
            switch (Utils.GetPrefabName(item))
            {
                case "Raspberry": Deeds.Add("forager", "rasp", 1); break;
                case "Blueberries": case "Thistle": Deeds.Add("forager", "blue", 1); break;
                case "Mushroom": case "MushroomYellow": case "MushroomBlue": Deeds.Add("forager", "mush", 1); break;
                case "Cloudberry": Deeds.Add("forager", "cloud", 1); break;
            }
        }

        public static void Explored()
        {
            Deeds.Add("pathfinder", "map", 1);
        }

        /// <summary>
        /// Разовый перенос рунных камней, прочитанных до появления вехи: ключи из m_uniques переходят
        /// в набор вехи, а её счётчик добирается до размера набора.
        /// </summary>
        public static void BackfillStones(Player p)
        {
            // The flag is written before any work, so an early return or an exception below still
            // marks the migration as done and it is never retried.
            if (p?.m_customData == null || p.m_customData.ContainsKey(StoneBackfilled)) return;
            p.m_customData[StoneBackfilled] = "1";

            // m_uniques is a non-public Player field read through reflection. If the field was not
            // found or holds another type, the backfill stops here.
            System.Collections.Generic.HashSet<string> uniques = uniquesField?.GetValue(p) as System.Collections.Generic.HashSet<string>;
            if (uniques == null) return;

            // The stored set is one semicolon-joined string; a missing entry parses as an empty
            // set.
            p.m_customData.TryGetValue(StoneSet, out string raw);
            HashSet<string> have = new HashSet<string>(
                (raw ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
            int before = have.Count;
            int added = 0;

            foreach (string key in uniques)
            {
                // Only keys with the pov_rune_ prefix pass, except those starting with
                // pov_rune_total, and only for stones whose position Runestones resolves and which
                // count as a discovery.
                if (!key.StartsWith("pov_rune_", System.StringComparison.Ordinal)) continue;
                if (key.StartsWith("pov_rune_total")) continue;
                if (!Runestones.TryStonePosition(key, out Vector3 at)) continue;
                if (!Runestones.CountsAsDiscovery(at)) continue;
                // The key tail is split at its last underscore and stored as "left:right", so a
                // tail "12_-340" becomes "12:-340". A tail with no underscore, or with one only at
                // its start, is skipped.
                string bare = key.Substring("pov_rune_".Length);
                int cut = bare.LastIndexOf('_');
                if (cut <= 0) continue;
                // The set is capped at 400 entries; once it is full the loop stops and the
                // remaining keys are ignored.
                if (have.Count >= 400) break;
                if (have.Add(bare.Substring(0, cut) + ":" + bare.Substring(cut + 1))) added++;
            }

            if (added <= 0) return;
            // The set is written back only when something new was added.
            p.m_customData[StoneSet] = string.Join(";", have);
            // Счётчик вехи только растёт: добирается до числа камней в наборе, не выше 400.
            int now = Deeds.Count(p, "pathfinder", "stones");
            int target = Mathf.Min(have.Count, 400);
            // With 12 stones in the set and a counter at 9, this adds 3; a counter already at 15
            // gets nothing.
            if (target > now) Deeds.Add("pathfinder", "stones", target - now);
            Plugin.Log?.LogInfo("[Путник] зачтено прочитанных ранее рунных камней: " + added + " (было в вехе " + before + ")");
        }

        /// <summary>
        /// Resolved once. AccessTools.Field yields null when Player has no such field, and
        /// BackfillStones handles that through the null-conditional read.
        /// </summary>
        private static readonly System.Reflection.FieldInfo uniquesField = AccessTools.Field(typeof(Player), "m_uniques");
        /// <summary>
        /// Ordered by tier. The index is the tier Crafted compares, so reordering the array changes
        /// which smith counter a recipe credits.
        /// </summary>
        private static readonly string[] Metals = { "Bronze", "Iron", "Silver", "BlackMetal", "Flametal" };

        private static void Crafted(Recipe r, int amount, bool upgrade)
        {
            // Checks run in a fixed order: mead base, oil, cauldron food, then gear. The first
            // match credits and returns, so a recipe credits at most one trade.
            ItemDrop item = r.m_item;
            if (item == null) return;
            string piece = Utils.GetPrefabName(item.gameObject);
            ItemDrop.ItemData.SharedData shared = item.m_itemData?.m_shared;
            if (shared == null) return;
            // An empty name means the recipe has no station, which never matches the cauldron
            // check.
            string station = r.m_craftingStation != null ? r.m_craftingStation.m_name : "";

            // Основы медовухи и масла — вехи пивовара
            if (piece.StartsWith("MeadBase")) { Deeds.Add("brewer", "base", amount); return; }
            if (piece.StartsWith("PT_Oil")) { Deeds.Add("brewer", "oil", amount); return; }
            // Еда из котла — веха кулинара, сытная (от 60) — ещё и «пир»
            if (station == "$piece_cauldron" && shared.m_food > 0f)
            {
                Deeds.Add("cook", "pot", amount);
                // Food value 60 credits both pot and feast; 59 credits pot only.
                if (shared.m_food >= 60f) Deeds.Add("cook", "feast", amount);
                return;
            }

            // Броня и оружие засчитываются кузнецу по самому старшему металлу в рецепте
            if (!IsGear(shared.m_itemType)) return;
            // Each requirement's prefab is looked up in Metals. Unknown resources give -1, and the
            // highest index wins, so a recipe with Iron and Silver gets index 2 and credits
            // "silver".
            int metal = -1;
            foreach (Piece.Requirement req in r.m_resources)
            {
                string resName = req?.m_resItem != null ? Utils.GetPrefabName(req.m_resItem.gameObject) : null;
                int m = resName != null ? System.Array.IndexOf(Metals, resName) : -1;
                if (m > metal) metal = m;
            }
            if (metal < 0) return;

            // Indexes 3 and 4 (BlackMetal and Flametal) both map to "black".
            string counter = metal >= 3 ? "black" : metal == 2 ? "silver" : metal == 1 ? "iron" : "bronze";
            Deeds.Add("smith", counter, upgrade ? 1 : amount); // улучшение — одна вещь
        }

        /// <summary>Доспехи, оружие, щиты и инструменты.</summary>
        private static bool IsGear(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Utility:
                    return true;
                default:
                    return false;
            }
        }

        // ---- Мастеровой: постройка и её снятие ----

        private static void Built(Piece piece, int sign)
        {
            // Улей — веха пасечника, а не строителя
            if (Utils.GetPrefabName(piece.gameObject) == "piece_beehive") { Step("beekeeper", "hives", sign); return; }
            // A piece with no requirements credits nothing. Otherwise each requirement is ranked
            // and the highest rank picks the builder counter: Wood plus Stone ranks 2 and credits
            // "stone". If none of the ranked materials is present, nothing is credited.
            if (piece.m_resources == null || piece.m_resources.Length == 0) return;
            int m = -1;
            foreach (Piece.Requirement req in piece.m_resources)
            {
                // Ступень — по самому ценному материалу постройки
                string res = req?.m_resItem != null ? Utils.GetPrefabName(req.m_resItem.gameObject) : "";
                int v = res == "BlackMarble" ? 3 : res == "Stone" ? 2 : (res == "FineWood" || res == "RoundLog") ? 1 : res == "Wood" ? 0 : -1;
                if (v > m) m = v;
            }
            if (m < 0) return;
            Step("builder", m == 3 ? "marble" : m == 2 ? "stone" : m == 1 ? "fine" : "wood", sign);
        }

        private static void Step(string trade, string counter, int sign)
        {
            // Any positive sign adds exactly one; zero or a negative sign takes one, whatever its
            // size.
            if (sign > 0) Deeds.Add(trade, counter, 1);
            else Deeds.Take(trade, counter, 1);
        }

        // ---- Путник: дом, даль и ночи ----

        private static bool Home(out Vector3 home)
        {
            home = Vector3.zero;
            // Prefers the profile's custom spawn point and falls back to the StartTemple location
            // icon. When neither is available it returns false, Away returns 0, and both far and
            // night credits pause.
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint()) { home = profile.GetCustomSpawnPoint(); return true; }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 temple)) { home = temple; return true; }
            return false;
        }

        /// <summary>Расстояние от дома по горизонтали; 0, если дом неизвестен.</summary>
        private static float Away(Player p)
        {
            if (!Home(out Vector3 home)) return 0f;
            Vector3 pos = p.transform.position;
            // Only x and z are compared, so height differences do not count.
            return Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(home.x, home.z));
        }

        /// <summary>
        /// A single list reused across CountHives calls and handed to Registry.Live.
        /// </summary>
        private static readonly List<Beehive> hiveBuf = new List<Beehive>();

        /// <summary>Свои ульи в мире; счётчик вехи только подтягивается вверх, не чаще раза в 5 секунд.</summary>
        private static void CountHives(Player p)
        {
            if (Time.time < nextHives) return;
            nextHives = Time.time + 5f;
            long me = p.GetPlayerID();
            int mine = 0;
            foreach (Beehive hive in Registry.Live<Beehive>(Registry.Hives, hiveBuf))
            {
                Piece piece = hive != null ? hive.GetComponent<Piece>() : null;
                // A hive counts when its Piece creator id equals this player's id.
                if (piece != null && piece.GetCreator() == me) mine++;
            }
            int had = Deeds.Count(p, "beekeeper", "hives");
            // This only raises the counter; fewer live hives never lower it here. Removals lower
            // it through Built with sign -1.
            if (mine > had) Deeds.Add("beekeeper", "hives", mine - had);
        }

        /// <summary>Игровой час в секундах реального времени.</summary>
        private static float GameHour()
        {
            EnvMan env = EnvMan.instance;
            // Falls back to 1200 s per day when EnvMan is absent. The result is at least 1 s, so
            // nightLeft / hour never divides by zero; an 1800 s day gives a 75 s hour.
            float day = env != null ? env.m_dayLengthSec : 1200f;
            return Mathf.Max(1f, day / 24f);
        }

        private static void Tick(Player p)
        {
            int biomes = p.m_knownBiome?.Count ?? 0;
            int biomesHad = Deeds.Count(p, "pathfinder", "biomes");
            // Only the increase over the stored counter is credited, so ticking every second adds
            // nothing while the count is unchanged.
            if (biomes > biomesHad) Deeds.Add("pathfinder", "biomes", biomes - biomesHad);

            float away = Away(p);
            if (away > 0f)
            {
                // One far step per full 100 m from home, so being 250 m away gives 2.
                int far = Mathf.FloorToInt(away / 100f);
                int farHad = Deeds.Count(p, "pathfinder", "far");
                if (far > farHad) Deeds.Add("pathfinder", "far", far - farHad);
            }

            CountHives(p);

            // dt is capped at 5 s, so a long gap between ticks cannot add a burst of night time,
            // and the first tick adds 0. nightAt advances on every tick, night or not.
            float dt = nightAt > 0f ? Mathf.Clamp(Time.time - nightAt, 0f, 5f) : 0f;
            nightAt = Time.time;
            if (EnvMan.IsNight() && away >= AwayNight && !p.IsDead())
            {
                // Night seconds accumulate only while at least AwayNight from home and alive.
                // Whole game hours are credited and the remainder is kept: with a 50 s hour and
                // 120 s accumulated, 2 nights are credited and 20 s carries over.
                nightLeft += dt;
                float hour = GameHour();
                if (nightLeft >= hour)
                {
                    int hours = Mathf.FloorToInt(nightLeft / hour);
                    nightLeft -= hours * hour;
                    Deeds.Add("pathfinder", "nights", hours);
                }
            }

            Ship ship = p.GetControlledShip();
            if (ship != null)
            {
                // While steering a ship, foot tracking is reset so that walking resumes from a
                // fresh sample after leaving the helm.
                haveFoot = false;
                Vector3 at = ship.transform.position;
                if (haveShip)
                {
                    float step = Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(lastShip.x, 0f, lastShip.z));
                    if (step < 30f) // скачок больше 30 м — телепорт, не плавание
                    {
                        sailMeters += step;
                        if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) == Heightmap.Biome.Ocean) oceanMeters += step;
                        // Prefabs whose names start with VikingShip also feed the longship tally;
                        // ocean-biome positions feed the ocean tally. Both are summed alongside
                        // sailMeters from the same step.
                        if (Utils.GetPrefabName(ship.gameObject).StartsWith("VikingShip")) longMeters += step;
                    }
                }
                lastShip = at;
                haveShip = true;
                // Each full 100 m sailed credits both sail and voyage; the remainder below 100 m
                // stays for later ticks.
                while (sailMeters >= 100f)
                {
                    sailMeters -= 100f;
                    Deeds.Add("sailor", "sail", 1);
                    Deeds.Add("sailor", "voyage", 1);
                }
                while (oceanMeters >= 100f)
                {
                    oceanMeters -= 100f;
                    Deeds.Add("sailor", "ocean", 1);
                }
                while (longMeters >= 100f)
                {
                    longMeters -= 100f;
                    Deeds.Add("sailor", "longship", 1);
                }
                return;
            }

            haveShip = false;
            // Being attached, dead, in debug fly mode or off the ground drops the last foot
            // sample, so the distance covered in that state is not added on landing.
            if (p.IsAttached() || p.IsDead() || p.InDebugFlyMode() || !p.IsOnGround())
            {
                haveFoot = false;
                return;
            }
            Vector3 pos = p.transform.position;
            if (haveFoot)
            {
                float step = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(lastFoot.x, 0f, lastFoot.z));
                // A step of 30 m or more within one tick is dropped as a jump, but lastFoot still
                // moves to the new position.
                if (step < 30f) footMeters += step;
            }
            lastFoot = pos;
            haveFoot = true;
            while (footMeters >= 100f)
            {
                footMeters -= 100f;
                Deeds.Add("pathfinder", "walk", 1);
            }
        }

        [HarmonyPatch(typeof(RuneStone), "Interact")]
        private static class RuneStone_Interact
        {
            private static void Postfix(RuneStone __instance, Humanoid character, bool hold)
            {
                // A held interact is ignored; only a tap by the local player with custom data
                // counts.
                if (hold || __instance == null || !Mine(character) || Me.m_customData == null) return;
                Vector3 at = __instance.transform.position;
                if (!Runestones.CountsAsDiscovery(at)) return;
                // A stone is identified by x and z rounded to whole meters. Reading the same stone
                // again fails the set add and credits nothing, and at most 400 entries are ever
                // stored.
                string key = Mathf.RoundToInt(at.x) + ":" + Mathf.RoundToInt(at.z);
                Me.m_customData.TryGetValue(StoneSet, out string raw);
                HashSet<string> have = new HashSet<string>(
                    (raw ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
                if (!have.Add(key) || have.Count > 400) return;
                Me.m_customData[StoneSet] = string.Join(";", have);
                Deeds.Add("pathfinder", "stones", 1);
            }
        }

        /// <summary>Переносы прежних зачётов при появлении локального игрока.</summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_Stones
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player is migrated. Each step runs in its own try, so one failure
                // is logged and the next step still runs; Deeds.Reconcile runs after the others.
                if (__instance != Player.m_localPlayer) return;
                try { DeedHooks.BackfillStones(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Путник] перенос камней не вышел: " + e.Message); }
                try { Deeds.KeepEarnedSeconds(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Вехи] прежние половины не перенеслись: " + e.Message); }
                try { Progress.Get(__instance)?.SettleLegacy(); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Очки] прежний контент не перенёсся: " + e.Message); }
                try { Monoliths.ResetMine(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Монолит] прежний зачёт не снялся: " + e.Message); }
                try { Deeds.KeepEarnedRaised(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Вехи] прежние пороги не перенеслись: " + e.Message); }
                try { Deeds.Reconcile(__instance); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Вехи] заполненные ступени не восстановились: " + e.Message); }
            }
        }

        // ---- Кулинар: снятое с огня ----

        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        private static class CookingStation_OnInteract
        {
            private static void Prefix(CookingStation __instance, Humanoid user)
            {
                // As a prefix, this sees the station before the item is taken, so HaveDoneItem and
                // NextItemStatus still describe the item about to come off.
                if (!Mine(user) || !__instance.HaveDoneItem() || __instance.NextItemStatus() != CookingStation.Status.Done) return;
                // Станция на дровах или печь по имени — «печёное», иначе — «жареное»
                bool bake = __instance.m_useFuel || Utils.GetPrefabName(__instance.gameObject).IndexOf("oven", System.StringComparison.OrdinalIgnoreCase) >= 0;
                Deeds.Add("cook", bake ? "bake" : "roast", 1);
                // Diagnostic line naming which counter this station feeds, along with its fuel and
                // fire flags.
                LogOnce.Say("[Кулинар/" + Utils.GetPrefabName(__instance.gameObject) + "]",
                    (bake ? "печь" : "очаг") + ": снятое идёт в веху «" + (bake ? "bake" : "roast") + "» (дрова=" + __instance.m_useFuel + ", огонь=" + __instance.m_requireFire + ")", false);
            }
        }

        // ---- ковка и готовка по рецепту: зачёт только после списания ресурсов ----

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class InventoryGui_DoCrafting
        {
            private static void Prefix(InventoryGui __instance)
            {
                // Snapshot taken before DoCrafting runs; craftPaid restarts at false on every
                // attempt.
                craftRecipe = __instance.m_craftRecipe;
                craftPaid = false;
                craftAmount = __instance.m_multiCrafting ? Mathf.Max(1, __instance.m_multiCraftAmount) : 1;
                craftUpgrade = __instance.m_craftUpgradeItem != null;
            }

            private static void Postfix()
            {
                Recipe r = craftRecipe;
                // The recipe is cleared after every attempt, so a later ConsumeResources outside
                // crafting cannot mark it paid. A craft that ends before resources are consumed
                // credits nothing.
                craftRecipe = null;
                if (r != null && craftPaid) Crafted(r, craftAmount, craftUpgrade);
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class Player_ConsumeResources_Deeds
        {
            private static void Postfix(Player __instance)
            {
                // Marks payment only while a DoCrafting call is in progress (craftRecipe set) and
                // only for the local player.
                if (craftRecipe != null && __instance == DeedHooks.Me) craftPaid = true;
            }
        }

        /// <summary>Готовая бочка, снятая в месте, где игроку разрешён доступ.</summary>
        [HarmonyPatch(typeof(Fermenter), "Interact")]
        private static class Fermenter_Interact
        {
            private static void Prefix(Fermenter __instance, Humanoid user, bool hold)
            {
                if (hold || !Mine(user) || __instance.GetStatus() != Fermenter.Status.Ready) return;
                // A ready fermenter tapped by the local player where PrivateArea grants access;
                // both tap and keg gain one.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                Deeds.Add("brewer", "tap", 1);
                Deeds.Add("brewer", "keg", 1);
            }
        }

        [HarmonyPatch(typeof(Beehive), "Extract")]
        private static class Beehive_Extract
        {
            private static void Prefix(Beehive __instance)
            {
                if (__instance == null || DeedHooks.Me == null) return;
                // The local player must be within 8 m and have access. As a prefix, this reads the
                // honey level before extraction, and that level is added to honey, comb and queen,
                // so level 3 adds 3 to each.
                if (!Near(__instance.transform.position, 8f)) return;
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                int lit = __instance.GetHoneyLevel();
                if (lit <= 0) return;
                Deeds.Add("beekeeper", "honey", lit);
                Deeds.Add("beekeeper", "comb", lit);
                Deeds.Add("beekeeper", "queen", lit);
            }
        }

        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        private static class FishingFloat_Catch
        {
            private static void Prefix(Fish fish, Character owner)
            {
                if (fish == null || !Mine(owner)) return;
                // Fish prefab names fall into four counters; any other fish credits nothing.
                switch (Utils.GetPrefabName(fish.gameObject))
                {
                    case "Fish1": case "Fish2": Deeds.Add("fisher", "perch", 1); break;
                    case "Fish3": case "Fish8": case "Fish12": Deeds.Add("fisher", "sea", 1); break;
                    case "Fish5": case "Fish6": case "Fish7": case "Fish4_cave": Deeds.Add("fisher", "deep", 1); break;
                    case "Fish9": case "Fish10": case "Fish11": Deeds.Add("fisher", "far", 1); break;
                }
            }
        }

        // ---- Мастеровой: поставленное и снятое ----

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class Player_PlacePiece_Deeds
        {
            private static void Postfix(Player __instance, Piece piece)
            {
                if (__instance != DeedHooks.Me || piece == null) return;
                if (piece.GetComponent<Plant>() != null) return; // посадки не засчитываются
                Built(piece, 1);
            }
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static class Player_CheckCanRemovePiece_Deeds
        {
            private static void Postfix(Piece piece, bool __result)
            {
                // Holds the last piece the removal check allowed; RemovePiece and
                // WearNTear.Destroy read it.
                if (__result) DeedHooks.removing = piece;
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Player_RemovePiece_Deeds
        {
            private static void Postfix(Player __instance, bool __result)
            {
                // The stored piece is taken and cleared on every RemovePiece call. Credit is taken
                // back only for a successful removal by the local player of a piece that player
                // created.
                Piece piece = DeedHooks.removing;
                DeedHooks.removing = null;
                if (!__result || __instance != DeedHooks.Me || piece == null || piece.GetCreator() != __instance.GetPlayerID()) return;
                Built(piece, -1);
            }
        }

        /// <summary>Разрушенная своя постройка снимает зачёт, если её не снимали молотом.</summary>
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        private static class WearNTear_Destroy_Deeds
        {
            private static void Prefix(WearNTear __instance)
            {
                Player player = DeedHooks.Me;
                Piece piece = __instance != null ? __instance.m_piece : null;
                if (player == null || piece == null || piece == DeedHooks.removing) return; // снятое молотом уже учтено в RemovePiece
                if (piece.GetCreator() != player.GetPlayerID()) return;                     // чужие постройки не считаются
                Built(piece, -1);
            }
        }

        // ---- Пастух: приручение и потомство ----

        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static class Tameable_Tame
        {
            private static void Postfix(Tameable __instance)
            {
                // Only Boar, Wolf and Lox prefabs count. Credit goes to the nearest living player
                // within TameRange, who may be on another client.
                string deed = Utils.GetPrefabName(__instance.gameObject) == "Boar" ? "boar"
                    : Utils.GetPrefabName(__instance.gameObject) == "Wolf" ? "wolf"
                    : Utils.GetPrefabName(__instance.gameObject) == "Lox" ? "lox" : null;
                if (deed != null) DeedCredit.GiveNearest(__instance.transform.position, TameRange, "herder", deed, 1);
            }
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static class Procreation_Procreate
        {
            private static void Prefix(Procreation __instance)
            {
                DeedHooks.procreating = true;
                DeedHooks.procreateAt = __instance.transform.position;
            }

            /// <summary>
            /// A Harmony finalizer runs even when Procreate throws, so the flag cannot stay set.
            /// </summary>
            private static void Finalizer()
            {
                DeedHooks.procreating = false;
            }
        }

        /// <summary>Детёныш, приручённый прямо при рождении, засчитывается ближайшему игроку.</summary>
        [HarmonyPatch(typeof(Character), "SetTamed")]
        private static class Character_SetTamed_Young
        {
            private static void Postfix(bool tamed)
            {
                // Any SetTamed(true) during procreation credits young to the player nearest the
                // parent's position.
                if (DeedHooks.procreating && tamed) DeedCredit.GiveNearest(DeedHooks.procreateAt, TameRange, "herder", "young", 1);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Deeds
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != DeedHooks.Me || Time.time < DeedHooks.nextTick) return;
                DeedHooks.nextTick = Time.time + 1f; // раз в секунду реального времени
                // A failing tick is logged through LogOnce and swallowed, so its exception does
                // not propagate out of Player.Update.
                try { DeedHooks.Tick(__instance); }
                catch (System.Exception e) { LogOnce.Say("[Вехи]", e.Message, true); }
            }
        }
    }
}
