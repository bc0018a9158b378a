/*
 * Creates enchantment scrolls as loot and turns reading a scroll into learning enchantment tiers.
 * Theme scrolls come from Roll during normal loot rolls. Boss and T0 scrolls start in the Death
 * postfix: the ZDO owner of a dead boss marks it once, then sends a routed RPC to target 0L, and
 * each peer that registered the handler runs BossDrop for its own local player. Every scroll
 * carries a colon-separated data string under DataKey, and Name, Effect, Learn and Known all parse
 * it by its first field: "theme", "boss" or "t0". Register must run once per ZRoutedRpc instance
 * before the RPC can arrive, so both Game.Start and the death handler call it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree.RunicCraft
{
    /// <summary>
    /// Enchantment scrolls: theme scrolls rolled as loot, and boss scrolls
    /// dropped for each nearby player when an eligible boss dies. Reading a
    /// scroll unlocks enchantment tiers for the reader.
    /// </summary>
    public static class EnchantLoot
    {
        public const string Prefab = "PT_EnchantScroll";
        public const string Exalted = "PT_EnchantScrollExalted";
        public const string Boss = "PT_EnchantScrollBoss";
        /// <summary>
        /// Item custom-data key holding the scroll data string that every parser in this class
        /// reads.
        /// </summary>
        public const string DataKey = "pt.scroll";
        /// <summary>
        /// Custom-data key holding the intended receiver's player ID as decimal text; Owner reads
        /// it back, and 0 or a missing key means anyone may take the scroll.
        /// </summary>
        public const string ForKey = "pt.scroll.for";
        private const string BossRpc = "PT_EnchantBoss";
        /// <summary>
        /// ZDO flag set on a dead boss so a second OnDeath for the same ZDO sends no new drop RPC.
        /// </summary>
        private const string DoneKey = "pt.enchant.boss";
        /// <summary>
        /// Maximum world distance between the local player and the boss position for BossDrop to
        /// give that player anything.
        /// </summary>
        public const float BossRange = 60f;
        /// <summary>
        /// The RPC instance the handler was last registered on; comparing against it re-registers
        /// on a fresh instance and skips a repeat on the same one.
        /// </summary>
        private static ZRoutedRpc registered;

        public static readonly string[] Prefabs = {Prefab, Exalted, Boss};
        /// <summary>
        /// Indexed by level, which callers clamp to 1..5, so the empty entry at index 0 is never
        /// shown.
        /// </summary>
        private static readonly string[] Roman = {"", "I", "II", "III", "IV", "V"};

        /// <summary>
        /// Exact prefab-name match; callers pass Utils.GetPrefabName for world objects or
        /// m_dropPrefab.name for inventory items.
        /// </summary>
        public static bool IsScroll(string name) =>
            name == Prefab || name == Exalted || name == Boss;

        /// <summary>"boss:"/"t0:" here are scroll data prefixes.</summary>
        public static string PrefabFor(string data) =>
            (data ?? "").StartsWith("boss:") ? Boss
                : (data ?? "").StartsWith("t0:") ? Exalted
                : Prefab;

        /// <summary>
        /// Builds the lookup key, then takes the configured rate from the "sources" object and
        /// falls back to fixed defaults when the key is absent or unparsable.
        /// </summary>
        private static float Chance(LootDrops.Context ctx)
        {
            // Elite sources are split by stars: 2 or more stars use "elite-2", 1 star uses
            // "elite-1", and 0 stars gives a null key.
            string key = ctx.Source == "elite"
                ? (ctx.Stars >= 2 ? "elite-2" : ctx.Stars >= 1 ? "elite-1" : null)
                : ctx.Source;
            // A zero-star elite can never drop a theme scroll.
            if (key == null) return 0f;
            Dictionary<string, object> sources = MiniJson.Obj(LootCatalog.EnchantRaw, "sources");
            if (sources != null && sources.TryGetValue(key, out object raw) && raw != null)
            {
                try
                {
                    // A configured value is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
                    return Mathf.Clamp01(Convert.ToSingle(raw, CultureInfo.InvariantCulture));
                }
                catch
                {
                    // fall back to the defaults below
                }
            }
            // Unknown source names land in default and give 0, so they never drop scrolls unless
            // configured.
            switch (key)
            {
                case "boss": return 0.6f;
                case "elite-2": return 0.08f;
                case "elite-1": return 0.04f;
                case "dungeon-chest": return 0.12f;
                case "chest": return 0.03f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Chance that an eligible boss kill also drops a T0 scroll, read from "perfect" with the
        /// same clamping and fallback as Chance.
        /// </summary>
        private static float PerfectChance
        {
            get
            {
                if (LootCatalog.EnchantRaw != null &&
                    LootCatalog.EnchantRaw.TryGetValue("perfect", out object raw) && raw != null)
                {
                    try
                    {
                        return Mathf.Clamp01(Convert.ToSingle(raw, CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        // fall back to the default below
                    }
                }
                return 0.08f;
            }
        }

        /// <summary>
        /// Maps a loot stage onto scroll levels 1..5; a stage of 7 gives 5 and a stage of 0 gives
        /// 1.
        /// </summary>
        public static int LevelOf(int stage) => Mathf.Clamp(stage, 1, 5);

        /// <summary>
        /// Returns null, meaning no scroll, whenever any check fails; otherwise it returns one
        /// untagged theme scroll, so any player may pick it up.
        /// </summary>
        public static LootDrops.Reward Roll(LootDrops.Context ctx, System.Random rng)
        {
            Player p = ctx.Gate;
            if (p == null || ObjectDB.instance?.GetItemPrefab(Prefab) == null) return null;
            float chance = Chance(ctx);
            // NextDouble is in [0,1), so a chance of 1 always passes, and 0.12 passes on about 12%
            // of rolls.
            if (chance <= 0f || rng.NextDouble() >= chance) return null;
            int level = LevelOf(GlyphLoot.Stage(ctx));
            // Only themes the gate player has not yet reached at this level, and that have at
            // least one row, can be rolled; for example, at level 3 a theme already at 3 is
            // excluded.
            List<Enchants.Theme> open = Enchants.Themes
                .Where(t => Enchants.Level(p, t) < level && Enchants.Rows.Exists(r => r.Theme == t))
                .ToList();
            if (open.Count == 0) return null;
            Enchants.Theme theme = open[rng.Next(open.Count)];
            // The data string has the form "theme:<id>:<level>", which Name, Effect, Learn and
            // Known split on ':'.
            return new LootDrops.Reward
            {
                Prefab = ObjectDB.instance.GetItemPrefab(Prefab),
                Stack = 1,
                Data = new Dictionary<string, string> {{DataKey, "theme:" + theme.Id + ":" + level}}
            };
        }

        public static string Name(string data)
        {
            string[] parts = (data ?? "").Split(':');
            if (parts.Length >= 3 && parts[0] == "theme")
            {
                Enchants.Theme theme = Enchants.ThemeById(parts[1]);
                // A failed parse leaves level at 0, and the clamp below raises it to 1, so a bad
                // level shows as tier I.
                int.TryParse(parts[2], out int level);
                level = Mathf.Clamp(level, 1, 5);
                // An unknown theme id is shown raw instead of a localized theme name.
                return string.Format(L.Id("enchant.scroll.theme2", "Scroll of Enchantment: {0} {1}"),
                    theme != null ? Enchants.ThemeName(theme) : parts[1], Roman[level]);
            }
            if (parts.Length >= 2 && parts[0] == "boss")
            {
                string text = string.Format(L.Id("enchant.scroll.boss2", "Scroll of Ancient Will: {0}"),
                    BossName(parts[1]));
                // A boss scroll's name gets a stage suffix unless StageOf yields None.
                BossEssences.Stage stage = StageOf(parts);
                return stage != BossEssences.Stage.None ? text + " (" + StageName(stage) + ")" : text;
            }
            if (parts.Length >= 2 && parts[0] == "t0")
            {
                Enchants.Row row = Enchants.RowOf(parts[1]);
                return string.Format(L.Id("enchant.scroll.zero2", "Scroll of Exalted Enchantment: {0}"),
                    row != null ? RowName(row) : parts[1]);
            }
            return L.Id("item.PT_EnchantScroll.name", "Enchantment scroll");
        }

        /// <summary>
        /// Reads the stage in the third field, accepting only 1..4 and never less than the boss's
        /// lowest stage; for example, with a lowest stage of 2, data "boss:x:1" gives 2, and a
        /// missing or bad field also gives the lowest stage.
        /// </summary>
        private static BossEssences.Stage StageOf(string[] parts)
        {
            if (parts.Length < 2) return BossEssences.Stage.None;
            BossEssences.Stage lowest = Enchants.LowestStage(parts[1]);
            if (parts.Length >= 3 && int.TryParse(parts[2], out int stage) && stage >= 1 && stage <= 4)
                return stage >= (int)lowest ? (BossEssences.Stage)stage : lowest;
            return lowest;
        }

        public static string StageName(BossEssences.Stage s) =>
            L.Id("enchant.stage." + s.ToString().ToLowerInvariant(), s.ToString());

        /// <summary>
        /// Each Bosses entry pairs a localization key suffix (Item1), a prefab name (Item2) and
        /// fallback text (Item3); a name that matches no entry is returned unchanged.
        /// </summary>
        public static string BossName(string boss)
        {
            foreach (var entry in Enchants.Bosses)
            {
                if (entry.Item2 == boss)
                    return L.Id("enchant.boss." + entry.Item1, entry.Item3);
            }
            return boss;
        }

        /// <summary>
        /// The flag passed to Line is true only when the row's last tier has a negative Max.
        /// </summary>
        public static string RowName(Enchants.Row r) =>
            Enchants.Line(r.Def, "#", r.Def.Tiers.Count > 0 && r.Def.Tiers[r.Def.Tiers.Count - 1].Max < 0f);

        /// <summary>
        /// Text shown after a scroll is read; any data that is not "theme" or "boss" gets the T0
        /// text.
        /// </summary>
        public static string Effect(string data)
        {
            string[] parts = (data ?? "").Split(':');
            if (parts.Length >= 3 && parts[0] == "theme")
            {
                int.TryParse(parts[2], out int level);
                level = Mathf.Clamp(level, 1, 5);
                return string.Format(L.Id("enchant.scroll.theme-effect", "Opens these enchantments from {1} to {0}"),
                    Enchants.ThemeTierName(level), Enchants.LowestTierName);
            }
            if (parts.Length >= 2 && parts[0] == "boss")
            {
                int top = Enchants.BossTop(StageOf(parts));
                return string.Format(L.Id("enchant.scroll.boss-stage-effect", "Opens this boss's enchantments from {1} to {0}"),
                    Enchants.BossTierName(top), Enchants.LowestTierName);
            }
            return L.Id("enchant.scroll.zero-effect", "Opens the special T0 of this enchantment");
        }

        /// <summary>
        /// The line is always the scroll's name, even on failure; the return is false for unknown
        /// prefixes, an unparsable theme level, or when the Enchants learner reports nothing
        /// learned, and the Use patch then shows it as already known.
        /// </summary>
        public static bool Learn(Player p, string data, out string line)
        {
            line = Name(data);
            string[] parts = (data ?? "").Split(':');
            bool learned = false;
            if (parts.Length >= 3 && parts[0] == "theme" && int.TryParse(parts[2], out int level))
                learned = Enchants.LearnTheme(p, Enchants.ThemeById(parts[1]), level);
            else if (parts.Length >= 2 && parts[0] == "boss")
                learned = Enchants.LearnBoss(p, parts[1], StageOf(parts));
            else if (parts.Length >= 2 && parts[0] == "t0")
                learned = Enchants.LearnZero(p, Enchants.RowOf(parts[1]));
            return learned;
        }

        /// <summary>
        /// Returns 0 for items with no custom data, no ForKey entry or an unparsable value.
        /// </summary>
        private static long Owner(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(ForKey, out string raw) ||
                !long.TryParse(raw, out long owner))
                return 0L;
            return owner;
        }

        /// <summary>
        /// Answers with the same parsing as Learn; data that matches none of the three prefixes
        /// counts as known.
        /// </summary>
        public static bool Known(Player p, string data)
        {
            string[] parts = (data ?? "").Split(':');
            if (parts.Length >= 3 && parts[0] == "theme" && int.TryParse(parts[2], out int level))
                return Enchants.Level(p, Enchants.ThemeById(parts[1])) >= level;
            if (parts.Length >= 2 && parts[0] == "boss")
                return (int)Enchants.BossStage(p, parts[1]) >= (int)StageOf(parts);
            return parts.Length < 2 || parts[0] != "t0" || Enchants.KnowsZero(p, Enchants.RowOf(parts[1]));
        }

        /// <summary>
        /// The handler catches and logs its own exceptions so a failed drop does not escape the RPC
        /// callback.
        /// </summary>
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<Vector3, string, int, int>(BossRpc,
                (sender, pos, boss, seed, level) =>
                {
                    try
                    {
                        BossDrop(pos, boss, seed, level);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log?.LogWarning("[Enchants] boss scroll: " + e.Message);
                    }
                });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// True only when the boss level is above the level recorded for the Mistlands biome.
        /// </summary>
        public static bool PerfectFrom(int level) => level > BiomeLevels.Of(Heightmap.Biome.Mistlands);

        /// <summary>
        /// Runs on each receiving peer for that peer's local player and returns how many scrolls it
        /// spawned, from 0 to 2.
        /// </summary>
        internal static int BossDrop(Vector3 pos, string boss, int seed, int level)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, pos) > BossRange) return 0;
            // Mixing the shared seed with the low 31 bits of the player ID gives each player a
            // different but repeatable sequence for the same boss.
            var rng = new System.Random(seed ^ (int)(p.GetPlayerID() & int.MaxValue));
            int dropped = 0;
            if (Enchants.HasBossRows(boss))
            {
                BossEssences.Stage stage = Enchants.StageOf(boss, level);
                // A boss scroll drops only when the player's current stage for this boss is below
                // the stage this kill level grants.
                if ((int)Enchants.BossStage(p, boss) < (int)stage)
                {
                    Spawn(p, pos, "boss:" + boss + ":" + (int)stage, rng);
                    dropped++;
                }
            }
            // The T0 roll is separate from the boss scroll, so one kill can give both.
            if (PerfectFrom(level) && rng.NextDouble() < PerfectChance)
            {
                // Candidate rows are those with a sixth tier entry that the player has not yet
                // learned; none means no T0 scroll.
                List<Enchants.Row> rows = Enchants.Rows
                    .Where(r => r.Tiers[5] != null && !Enchants.KnowsZero(p, r))
                    .ToList();
                if (rows.Count > 0)
                {
                    Spawn(p, pos, "t0:" + rows[rng.Next(rows.Count)].Id, rng);
                    dropped++;
                }
            }
            return dropped;
        }

        /// <summary>
        /// Clones the prefab's item data and overwrites its custom data with the scroll data plus
        /// the receiver's ID, so only that player can pick it up.
        /// </summary>
        private static void Spawn(Player p, Vector3 pos, string data, System.Random rng)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(PrefabFor(data));
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_customData = new Dictionary<string, string>
            {
                {DataKey, data},
                {ForKey, p.GetPlayerID().ToString()}
            };
            // Scatters the drop within ±1 on x and z and 1.2 above the boss position, using the
            // same per-player rng.
            Vector3 at = pos + new Vector3((float)rng.NextDouble() * 2f - 1f, 1.2f, (float)rng.NextDouble() * 2f - 1f);
            ItemDrop.DropItem(item, 1, at, Quaternion.identity);
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class Pickup
        {
            private static float told;

            /// <summary>
            /// Runs ahead of other prefixes; returning false skips the game's pickup, and __result
            /// false reports that nothing was picked up.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData?.m_dropPrefab == null ||
                    !IsScroll(Utils.GetPrefabName(drop.gameObject)))
                    return true;
                // Only the local player may pick up a scroll; other humanoids are refused.
                if (!(__instance is Player learner) || learner != Player.m_localPlayer)
                {
                    __result = false;
                    return false;
                }
                long owner = Owner(drop.m_itemData);
                if (owner != 0L && owner != learner.GetPlayerID())
                {
                    // told holds the next time the warning may show, limiting it to once every 2
                    // seconds of unscaled time.
                    if (Time.unscaledTime > told)
                    {
                        told = Time.unscaledTime + 2f;
                        learner.Message(MessageHud.MessageType.Center,
                            L.Id("enchant.scroll.foreign", "This scroll was left for another player"));
                    }
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class Use
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Non-scroll items fall through to the normal use logic.
                if (item?.m_dropPrefab == null || !IsScroll(item.m_dropPrefab.name)) return true;
                if (!(__instance is Player learner) || learner != Player.m_localPlayer) return false;
                string data = item.m_customData != null &&
                              item.m_customData.TryGetValue(DataKey, out string v) ? v : "";
                // When learning fails the scroll stays in the inventory and only a message is
                // shown.
                if (!Learn(learner, data, out string line))
                {
                    learner.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("enchant.scroll.known", "{0}: already known"), line));
                    return false;
                }
                (inventory ?? learner.GetInventory()).RemoveItem(item, 1);
                learner.Message(MessageHud.MessageType.Center, line + "\n<size=80%>" + Effect(data) + "</size>");
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, line, 0, item.GetIcon(), false, true);
                PassiveTree.UI.JewelSfx.Ascend();
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
        private static class Hover
        {
            private static void Postfix(ItemDrop __instance, ref string __result)
            {
                // Replaces the whole hover text of scroll drops with the scroll name, an optional
                // foreign-owner note and a use prompt.
                if (__instance == null || !IsScroll(Utils.GetPrefabName(__instance.gameObject))) return;
                string data = __instance.m_itemData?.m_customData != null &&
                              __instance.m_itemData.m_customData.TryGetValue(DataKey, out string v) ? v : "";
                string text = Name(data);
                long owner = Owner(__instance.m_itemData);
                if (owner != 0L && Player.m_localPlayer != null && owner != Player.m_localPlayer.GetPlayerID())
                    text += "\n<color=#a49c8c>" +
                            L.Id("enchant.scroll.foreign",
                                "This scroll was left for another player") + "</color>";
                __result = text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
                // The $KEY_Use and $inventory_pickup tokens are resolved only when the
                // localization instance exists.
                __result = Localization.instance != null ? Localization.instance.Localize(__result) : __result;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
        private static class HoverName
        {
            private static void Postfix(ItemDrop __instance, ref string __result)
            {
                if (__instance == null || !IsScroll(Utils.GetPrefabName(__instance.gameObject))) return;
                string data = __instance.m_itemData?.m_customData != null &&
                              __instance.m_itemData.m_customData.TryGetValue(DataKey, out string v) ? v : "";
                // The hover name always comes from the scroll data, not from the item's own name.
                __result = Name(data);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStart
        {
            private static void Postfix() => Register();
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
        private static class Death
        {
            /// <summary>
            /// Only one peer should send the drop RPC for a boss, and only once, so each check
            /// below narrows that down.
            /// </summary>
            private static void Postfix(CharacterDrop __instance)
            {
                try
                {
                    var character = __instance != null
                        ? __instance.m_character ?? __instance.GetComponent<Character>() : null;
                    // Intermediate boss phases, characters that are neither bosses nor hall
                    // bosses, and a disabled loot system all send nothing.
                    if (character == null || LootSystem.Disabled || BossPhases.Intermediate(character) ||
                        (!character.IsBoss() && !HallsBosses.Is(character))) return;
                    var nview = character.m_nview;
                    // Only the ZDO owner sends, so peers that also see the death stay silent.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    var zdo = nview.GetZDO();
                    if (zdo == null || zdo.GetBool(DoneKey)) return;
                    // The flag is set before sending, so a repeat OnDeath on this ZDO returns
                    // early.
                    zdo.Set(DoneKey, true);
                    Register();
                    var prefab = Utils.GetPrefabName(character.gameObject);
                    // A boss name is sent only for a real boss or the one listed prefab; otherwise
                    // the name is empty, and BossDrop can still roll a T0 scroll from the level.
                    var boss = CreatureStars.RealBoss(character) || prefab == "PoV_MirrorBoss" ? prefab : "";
                    // The seed is the ZDO id with the sign bit cleared, and the level comes from
                    // CreatureLevels, so all receivers start from the same values.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(0L, BossRpc,
                        character.transform.position, boss,
                        (int)zdo.m_uid.ID & int.MaxValue, CreatureLevels.Of(character));
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[Enchants] boss death: " + e.Message);
                }
            }
        }
    }
}
