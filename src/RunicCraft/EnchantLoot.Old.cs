/*
 * Rolls enchantment scrolls as loot, names and describes them, and applies them to a player, and
 * only the marked player may pick one up. A scroll's payload sits in item custom data under
 * DataKey in one of three forms: "theme:<theme id>:<level>", "boss:<boss name>" or "t0:<row id>".
 * Name, Effect, Learn, Known and PrefabFor each split it on ':' and branch on the first part.
 * Ordinary drops come from Roll as a reward. On a boss death the creature's network owner sends
 * one routed RPC to every client, and each client rolls and spawns its own scrolls tagged with its
 * player id under ForKey. Harmony patches then block foreign pickups, apply scrolls on use, and
 * replace hover texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.Humanoids;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    /// <summary>
    /// Свитки зачарований. Открывают перья зачарований темы до ступени свитка,
    /// все перья босса или особую ступень Т0 одного пера. Свиток применяется из
    /// инвентаря где угодно, как и прочая добыча.
    ///
    /// Свитки с боссов выпадают каждому игроку поблизости отдельно и метятся
    /// владельцем в <see cref="ForKey"/>: чужой свиток поднять нельзя.
    /// </summary>
    public static class EnchantLoot
    {
        /// <summary>
        /// The plain theme scroll, and the only prefab Roll hands out; Roll also refuses to drop
        /// anything while this prefab is missing from ObjectDB.
        /// </summary>
        public const string Prefab = "PT_EnchantScroll";
        /// <summary>Свиток особого зачарования (Т0).</summary>
        public const string Exalted = "PT_EnchantScrollExalted";

        /// <summary>Свиток зачарований БОССА: открывает все перья его пула.</summary>
        public const string Boss = "PT_EnchantScrollBoss";
        public const string DataKey = "pt.scroll";
        /// <summary>Чьё отмечено ПРЯМО на предмете: свиток предназначен одному игроку.</summary>
        public const string ForKey = "pt.scroll.for";

        public static readonly string[] Prefabs = { Prefab, Exalted, Boss };

        /// <summary>Любой свиток зачарований: обычный, особый и босса.</summary>
        public static bool IsScroll(string name)
            => name == Prefab || name == Exalted || name == Boss;

        /// <summary>Префаб по данным: свиток босса отличается от обычного.</summary>
        public static string PrefabFor(string data)
            => (data ?? "").StartsWith("boss:") ? Boss
             : (data ?? "").StartsWith("t0:")   ? Exalted
             : Prefab;

        /// <summary>
        /// Turns the loot source into a key: "elite" becomes "elite-2" at two or more stars,
        /// "elite-1" at one star, and null (no chance) at zero stars. For example, a three-star
        /// elite with no configured value gets 0.08.
        /// </summary>
        static float Chance(LootDrops.Context ctx)
        {
            string src = ctx.Source == "elite"
                ? ctx.Stars >= 2 ? "elite-2" : ctx.Stars >= 1 ? "elite-1" : null
                : ctx.Source;
            if (src == null) return 0f;
            var sources = MiniJson.Obj(LootCatalog.EnchantRaw, "sources");
            // A configured value under "sources" overrides the table below and is clamped to 0..1.
            // A value that fails to convert is swallowed and the hardcoded default is used
            // instead.
            if (sources != null && sources.TryGetValue(src, out var v) && v != null)
                try { return Mathf.Clamp01(Convert.ToSingle(v,
                    System.Globalization.CultureInfo.InvariantCulture)); } catch { }
            switch (src)
            {
                case "boss":         return 0.60f;
                case "elite-2":      return 0.08f;
                case "elite-1":      return 0.04f;
                case "dungeon-chest":return 0.12f;
                case "chest":        return 0.03f;
                default:             return 0f;
            }
        }

        /// <summary>Шанс свитка особого зачарования при смерти босса
        /// (<see cref="BossDrop"/>): настроечный ключ `perfect`, по умолчанию 0.08.</summary>
        static float PerfectChance
        {
            get
            {
                object v;
                // Reads the top-level "perfect" key and clamps it to 0..1. A missing, null or
                // unconvertible value falls back to 0.08.
                if (LootCatalog.EnchantRaw != null && LootCatalog.EnchantRaw.TryGetValue("perfect", out v) && v != null)
                    try { return Mathf.Clamp01(Convert.ToSingle(v,
                        System.Globalization.CultureInfo.InvariantCulture)); } catch { }
                return 0.08f;
            }
        }

        /// <summary>Ступень свитка = ступень добычи, в пределах 1..5.</summary>
        public static int LevelOf(int stage)
            => stage <= 1 ? 1 : stage >= 5 ? 5 : stage;

        /// <summary>
        /// Returns null when there is no gate player, the scroll prefab is unregistered, or the
        /// chance roll fails. The short-circuit means a zero-chance source never draws from rng.
        /// With chance 0.12, a draw of 0.5 drops nothing and a draw of 0.05 drops a scroll.
        /// </summary>
        public static LootDrops.Reward Roll(LootDrops.Context ctx, System.Random rng)
        {
            Player p = ctx.Gate;
            if (p == null || ObjectDB.instance?.GetItemPrefab(Prefab) == null) return null;
            float chance = Chance(ctx);
            if (chance <= 0f || rng.NextDouble() >= chance) return null;

            int level = LevelOf(GlyphLoot.Stage(ctx));
            // Только темы, где есть что дать И где игрок ниже ступени лута.
            var themes = Enchants.Themes.Where(t => Enchants.Level(p, t) < level
                && Enchants.Rows.Exists(r => r.Theme == t)).ToList();
            // Even after a successful roll nothing drops if the player is already at this level in
            // every theme that has rows.
            if (themes.Count == 0) return null;

            // Each eligible theme is equally likely, and the payload records the clamped level,
            // e.g. "theme:<id>:3".
            var t = themes[rng.Next(themes.Count)];
            return new LootDrops.Reward
            {
                Prefab = ObjectDB.instance.GetItemPrefab(Prefab), Stack = 1,
                Data = new Dictionary<string, string> { [DataKey] = "theme:" + t.Id + ":" + level },
            };
        }

        /// <summary>
        /// Index 0 is empty so a level maps straight to its numeral; Name clamps the level to 1..5
        /// before indexing.
        /// </summary>
        static readonly string[] Roman = { "", "I", "II", "III", "IV", "V" };

        /// <summary>
        /// Builds the display title from the payload. An unknown theme or row id is shown raw. An
        /// unparsable level parses as 0 and is clamped to 1, so "theme:x:abc" ends in "I". Empty or
        /// unrecognized data gets the generic scroll name.
        /// </summary>
        public static string Name(string data)
        {
            string[] p = (data ?? "").Split(':');
            if (p.Length >= 3 && p[0] == "theme")
            {
                Enchants.Theme t = Enchants.ThemeById(p[1]);
                int lv; int.TryParse(p[2], out lv); lv = Mathf.Clamp(lv, 1, 5);
                return string.Format(
                    L.Id("enchant.scroll.theme2", "Scroll of Enchantment: {0} {1}"),
                    t != null ? Enchants.ThemeName(t) : p[1], Roman[lv]);
            }
            if (p.Length >= 2 && p[0] == "boss")
                return string.Format(
                    L.Id("enchant.scroll.boss2", "Scroll of Ancient Will: {0}"),
                    BossName(p[1]));
            if (p.Length >= 2 && p[0] == "t0")
            {
                Enchants.Row r = Enchants.RowOf(p[1]);
                return string.Format(
                    L.Id("enchant.scroll.zero2", "Scroll of Exalted Enchantment: {0}"),
                    r != null ? RowName(r) : p[1]);
            }
            return L.Id("item.PT_EnchantScroll.name", "Enchantment scroll");
        }

        // Имя босса из каталога боссов в Enchants.
        public static string BossName(string boss)
        {
            // Each Bosses tuple's second item is matched against the key; the first item builds
            // the localization key and the third is the fallback text. An unmatched key is
            // returned as is.
            foreach (var b in Enchants.Bosses)
                if (b.Item2 == boss) return L.Id("enchant.boss." + b.Item1, b.Item3);
            return boss;
        }

        /// <summary>Название пера зачарования в одну строку.</summary>
        public static string RowName(Enchants.Row r)
            => Enchants.Line(r.Def, "#", r.Def.Tiers.Count > 0 && r.Def.Tiers[r.Def.Tiers.Count - 1].Max < 0f);

        /// <summary>
        /// Level is clamped to 1..5 so Labels[lv - 1] stays in range. Any payload that is not theme
        /// or boss, including empty or malformed data, gets the T0 text, unlike Name, which has a
        /// generic fallback.
        /// </summary>
        public static string Effect(string data)
        {
            string[] p = (data ?? "").Split(':');
            if (p.Length >= 3 && p[0] == "theme")
            {
                int lv; int.TryParse(p[2], out lv);
                lv = Mathf.Clamp(lv, 1, 5);
                return string.Format(
                    L.Id("enchant.scroll.theme-effect", "Opens these enchantments from T5 to {0}"),
                    Enchants.Labels[lv - 1]);
            }
            if (p.Length >= 2 && p[0] == "boss")
                return L.Id("enchant.scroll.boss-effect", "Opens every enchantment of this boss");
            return L.Id("enchant.scroll.zero-effect", "Opens the special T0 of this enchantment");
        }

        /// <summary>Применить свиток независимо от места вызова. Ложь, если
        /// открывать нечего: тогда предмет не тратится.</summary>
        public static bool Learn(Player p, string data, out string line)
        {
            // The title is computed first so the caller can show it both on success and in the
            // "already known" message.
            line = Name(data);
            string[] d = (data ?? "").Split(':');
            bool ok = false;
            if (d.Length >= 3 && d[0] == "theme"
                && int.TryParse(d[2], out int lv))
                ok = Enchants.LearnTheme(p, Enchants.ThemeById(d[1]), lv);
            else if (d.Length >= 2 && d[0] == "boss")
                ok = Enchants.LearnBoss(p, d[1]);
            else if (d.Length >= 2 && d[0] == "t0")
                ok = Enchants.LearnZero(p, Enchants.RowOf(d[1]));
            // Unlike Name and Effect, the theme level is passed to LearnTheme unclamped.
            // Unrecognized data leaves ok false, so the use patch reports the scroll as known and
            // keeps it.
            return ok;
        }

        /// <summary>Кому помечен свиток, 0 = всем. Поднять свиток может
        /// только он.</summary>
        static long Owner(ItemDrop.ItemData it)
        {
            // No custom data, no owner key, or a non-numeric value all yield 0, which lets anyone
            // pick the scroll up.
            if (it?.m_customData == null
                || !it.m_customData.TryGetValue(ForKey, out string k)
                || !long.TryParse(k, out long id)) return 0;
            return id;
        }

        /// <summary>Усвоено ли то, что даёт этот свиток.</summary>
        public static bool Known(Player p, string data)
        {
            // Theme scrolls count as known once the player's theme level reaches the scroll's
            // level.
            string[] d = (data ?? "").Split(':');
            if (d.Length >= 3 && d[0] == "theme" && int.TryParse(d[2], out int lv))
                return Enchants.Level(p, Enchants.ThemeById(d[1])) >= lv;
            if (d.Length >= 2 && d[0] == "boss") return Enchants.KnowsBoss(p, d[1]);
            if (d.Length >= 2 && d[0] == "t0") return Enchants.KnowsZero(p, Enchants.RowOf(d[1]));
            // Unrecognized payloads count as already known.
            return true;
        }

        // Регистрация один раз на экземпляр ZRoutedRpc: владелец босса шлёт
        // сообщение всем, каждый клиент бросает свитки себе сам.
        const string BossRpc = "PT_EnchantBoss";
        /// <summary>
        /// ZDO flag on the dead boss so its death is announced at most once, even if OnDeath runs
        /// again for the same object.
        /// </summary>
        const string DoneKey = "pt.enchant.boss";
        /// <summary>
        /// Distance from the death position within which a local player still receives boss
        /// scrolls.
        /// </summary>
        public const float BossRange = 60f;
        /// <summary>
        /// Remembers which ZRoutedRpc instance holds the handler. A new instance gets registered
        /// again, and the same instance is never registered twice.
        /// </summary>
        static ZRoutedRpc registered;

        static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<Vector3, string, int, int>(BossRpc,
                (sender, pos, boss, seed, level) =>
                {
                    // Errors in the handler are logged and go no further than this RPC call.
                    try { BossDrop(pos, boss, seed, level); }
                    catch (Exception e) { Plugin.Log?.LogWarning("[Зачарования] свиток босса: " + e.Message); }
                });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>Свиток особого зачарования с босса выпадает только при
        /// уровне выше уровня Туманных земель.</summary>
        public static bool PerfectFrom(int level)
            => level > BiomeLevels.Of(Heightmap.Biome.Mistlands);

        /// <summary>Свитки босса для локального игрока рядом с местом смерти.
        /// Возвращает число сброшенных свитков, 0..2.</summary>
        internal static int BossDrop(Vector3 pos, string boss, int seed, int level)
        {
            // Every client runs this for its own local player, so dead or distant players get
            // nothing and 0 is returned.
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, pos) > BossRange) return 0;

            // Mixing the shared seed with the non-negative player id gives each player a different
            // but repeatable roll for the same boss.
            var rng = new System.Random(seed ^ (int)(p.GetPlayerID() & 0x7fffffff));
            int n = 0;
            // The boss scroll drops only while the boss has rows the player does not fully know
            // yet.
            if (Enchants.HasBossRows(boss) && !Enchants.KnowsBoss(p, boss))
                { Spawn(p, pos, "boss:" + boss, rng); n++; }
            // Особое зачарование: случайное перо с ещё не открытой ступенью Т0.
            if (PerfectFrom(level) && rng.NextDouble() < PerfectChance)
            {
                // Candidates are rows whose Tiers[5] entry exists and that the player has not
                // opened at T0; with none left, no exalted scroll drops.
                var zero = Enchants.Rows.Where(r => r.Tiers[5] != null && !Enchants.KnowsZero(p, r)).ToList();
                if (zero.Count > 0) { Spawn(p, pos, "t0:" + zero[rng.Next(zero.Count)].Id, rng); n++; }
            }
            return n;
        }

        /// <summary>
        /// The prefab is chosen from the payload prefix. The prefab's item data is cloned so the
        /// custom data set here stays off the prefab itself.
        /// </summary>
        static void Spawn(Player p, Vector3 pos, string data, System.Random rng)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(PrefabFor(data));
            if (prefab == null) return;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return;
            // Предмет с владельцем в ДАННЫХ: другой напарник свиток не поднимет.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_customData = new Dictionary<string, string>
            {
                [DataKey] = data, [ForKey] = p.GetPlayerID().ToString(),
            };
            // Scatters the drop within one unit on x and z and 1.2 above the death point, using
            // the same seeded rng.
            var at = pos + new Vector3((float)rng.NextDouble() * 2f - 1f, 1.2f,
                (float)rng.NextDouble() * 2f - 1f);
            ItemDrop.DropItem(item, 1, at, Quaternion.identity);
        }

        /// <summary>Поднять свиток может только тот, кому он помечен.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        static class Pickup
        {
            /// <summary>
            /// Unscaled time before which the foreign-scroll message is suppressed, so it shows at
            /// most once every two seconds.
            /// </summary>
            static float told;
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
            {
                // Anything that is not a scroll goes through the original pickup untouched.
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d == null || d.m_itemData?.m_dropPrefab == null
                    || !IsScroll(Utils.GetPrefabName(d.gameObject))) return true;
                var p = __instance as Player;
                // Only the local player instance may pick scrolls up; other humanoids and remote
                // players are refused and the original method is skipped.
                if (p == null || p != Player.m_localPlayer) { __result = false; return false; }
                long owner = Owner(d.m_itemData);
                // An owner of 0 means unmarked, so any local player may take it.
                if (owner != 0 && owner != p.GetPlayerID())
                {
                    if (UnityEngine.Time.unscaledTime > told)
                    {
                        told = UnityEngine.Time.unscaledTime + 2f;
                        p.Message(MessageHud.MessageType.Center,
                            L.Id("enchant.scroll.foreign", "This scroll was left for another player"));
                    }
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>Применение свитка из инвентаря локальным игроком.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        static class Use
        {
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Items that are not scrolls fall through to the original use.
                if (item?.m_dropPrefab == null || !IsScroll(item.m_dropPrefab.name)) return true;
                var pl = __instance as Player;
                // The original use is skipped for scrolls on non-local humanoids too, so nothing
                // happens.
                if (pl == null || pl != Player.m_localPlayer) return false;
                string data = item.m_customData != null &&
                              item.m_customData.TryGetValue(DataKey, out string d) ? d : "";
                // On failure the scroll stays in the inventory and the player sees its title with
                // "already known".
                if (!Learn(pl, data, out string line))
                {
                    pl.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("enchant.scroll.known", "{0}: already known"), line));
                    return false;   // известное не расходуем
                }
                (inventory ?? pl.GetInventory()).RemoveItem(item, 1);
                pl.Message(MessageHud.MessageType.Center, line + "\n<size=80%>" + Effect(data) + "</size>");
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, line,
                    0, item.GetIcon(), false, true);
                JewelSfx.Ascend();
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
        static class Hover
        {
            static void Postfix(ItemDrop __instance, ref string __result)
            {
                // The whole hover text of a scroll lying on the ground is replaced by its title
                // plus the use prompt.
                if (__instance == null || !IsScroll(Utils.GetPrefabName(__instance.gameObject))) return;
                string d;
                string line = Name(__instance.m_itemData?.m_customData != null
                    && __instance.m_itemData.m_customData.TryGetValue(DataKey, out d) ? d : "");
                long owner = Owner(__instance.m_itemData);
                // Свиток напарника показываем с пометкой: поднять его всё равно
                // нельзя.
                if (owner != 0 && Player.m_localPlayer != null && owner != Player.m_localPlayer.GetPlayerID())
                    line += "\n<color=#a49c8c>"
                          + L.Id("enchant.scroll.foreign", "This scroll was left for another player")
                          + "</color>";
                // The $KEY_Use and $inventory_pickup tokens are resolved only when Localization
                // exists; otherwise they stay raw.
                __result = line + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
                __result = Localization.instance != null ? Localization.instance.Localize(__result) : __result;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
        static class HoverName
        {
            static void Postfix(ItemDrop __instance, ref string __result)
            {
                // The hover name shows the payload title, or the generic scroll name when there is
                // no payload.
                if (__instance == null || !IsScroll(Utils.GetPrefabName(__instance.gameObject))) return;
                __result = Name(__instance.m_itemData?.m_customData != null &&
                    __instance.m_itemData.m_customData.TryGetValue(DataKey, out string d) ? d : "");
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class GameStart
        {
            /// <summary>
            /// Registers the boss RPC at every game start; the instance check inside Register
            /// prevents double registration.
            /// </summary>
            static void Postfix() => EnchantLoot.Register();
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
        static class Death
        {
            static void Postfix(CharacterDrop __instance)
            {
                // Сбой в этом постфиксе не должен ломать смерть существа.
                try { DeathGuarded(__instance); }
                catch (Exception e)
                { Plugin.Log?.LogWarning("[Зачарования] смерть босса: " + e.Message); }
            }

            static void DeathGuarded(CharacterDrop __instance)
            {
                // Falls back to the Character component when m_character is not set.
                Character c = __instance != null
                    ? (__instance.m_character != null ? __instance.m_character : __instance.GetComponent<Character>()) : null;
                // Skips disabled loot, intermediate boss phases and any creature that is neither a
                // boss nor a halls boss.
                if (c == null || LootSystem.Disabled || BossPhases.Intermediate(c)
                    || !(c.IsBoss() || HallsBosses.Is(c))) return;

                var nv = c.m_nview;
                // Only the network owner of the creature goes on, so a single client announces the
                // death.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO zdo = nv.GetZDO();
                if (zdo == null || zdo.GetBool(DoneKey, false)) return;
                // The flag is set before sending, so a second OnDeath on the same ZDO stops at the
                // check above.
                zdo.Set(DoneKey, true);

                bool real = CreatureStars.RealBoss(c);
                // Registration is repeated here in case the RPC instance changed since game start.
                Register();
                // Target 0L broadcasts to every peer. A creature that CreatureStars.RealBoss
                // rejects sends an empty boss name. The seed is the ZDO id masked to be
                // non-negative, so every client derives the same base seed.
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, BossRpc,
                    c.transform.position, real ? Utils.GetPrefabName(c.gameObject) : "",
                    (int)(zdo.m_uid.ID & 0x7fffffff), CreatureLevels.Of(c));
            }
        }
    }
}
