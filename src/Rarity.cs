/*
 * Gives wild creatures a rarity tier from their star count, replaces their attack level-damage
 * factor, and scales the amounts of their stackable, non-trophy drops. All of this stands down
 * when another creature-level mod is detected. Taming reaches Tamed two ways: through the
 * set-tamed RPC, and through a two-second poll of tamed creatures; Tamed claims ownership and
 * writes Common rarity and no modifiers into the ZDO. CreatureTags works out a character's kind
 * flags fresh on every call. Credit writes a maker's name, player ID and bonuses into a networked
 * object's ZDO, directly when it is the owner and otherwise through an RPC that Listen must
 * already have registered on that view.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Wild creatures roll rarity by their stars. The tier follows the star count (Of),
    /// and stars scale the creature's damage and drops.
    /// </summary>
    public static class CreatureStars
    {
        /// <summary>Whether a creature that becomes tamed loses its modifiers and rarity. Server config.</summary>
        public static ConfigEntry<bool> TameToStars;
        /// <summary>Whether taming strips a creature's rarity.</summary>
        public static bool StarsWhenTamed => TameToStars == null || TameToStars.Value;

        /// <summary>Whether a creature is an animal: something that can be tamed, or that the game treats as one.</summary>
        public static bool Animal(Character c) => CreatureTags.Has(c, CreatureTags.Mark.Animal);

        /// <summary>Whether a mod that levels creatures is loaded - it owns star level/loot then.</summary>
        public static bool ForeignLevels
        {
            get
            {
                // The plugin scan runs only on the first read; every later read returns the cached
                // result, including a false left behind by an exception thrown during the scan.
                if (foreign != null) return foreign.Value;
                var found = false;
                try
                {
                    foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    {
                        // GUID and display name are joined and lowercased so that one Contains
                        // test matches either; missing metadata leaves just a space, which matches
                        // nothing.
                        var meta = (info?.Metadata?.GUID + " " + info?.Metadata?.Name).ToLowerInvariant();
                        // Any of these names alone makes the level mod the owner of stars.
                        if (meta.Contains("starlevelsystem") || meta.Contains("creaturelevelcontrol") || meta.Contains("creature level and loot")) { found = true; break; }
                        // This mod counts as the owner only when its own config shows its level
                        // system switched on.
                        if (meta.Contains("sighsorry.creaturemanager") && CreatureManagerOwnsLevels(info)) { found = true; break; }
                    }
                }
                catch { }
                // Because of the cache, this line is logged at most once per session.
                if (found) Plugin.Log?.LogInfo("[Stars] a creature level mod is installed - it handles stars, ours step aside");
                // The assignment stores the answer in the cache and returns it in the same step.
                return (bool)(foreign = found);
            }
        }

        /// <summary>A generic creature-tuning mod counts as level owner only when its level switch is actually on.</summary>
        private static bool CreatureManagerOwnsLevels(BepInEx.PluginInfo info)
        {
            try
            {
                var config = info?.Instance?.Config;
                // A missing config counts as owning levels. So does a missing switch or any
                // exception, through the fall-through return below.
                if (config == null) return true;
                foreach (var key in config.Keys)
                    if (key.Key == "Enable Level System")
                    {
                        // The setting is read as text, so the check works whatever type holds it.
                        // Off and ExceptLevel mean the mod leaves levels alone; any other value
                        // means it owns them.
                        var level = config[key].BoxedValue?.ToString() ?? "";
                        return !level.Equals("Off", System.StringComparison.OrdinalIgnoreCase)
                            && !level.Equals("ExceptLevel", System.StringComparison.OrdinalIgnoreCase);
                    }
            }
            catch { }
            // Reached when no config key is named Enable Level System, or when reading one threw.
            return true;
        }

        /// <summary>Stars a creature carries. Zero at level 1.</summary>
        public static int Of(Character c) => c == null ? 0 : Mathf.Max(0, c.GetLevel() - 1);

        /// <summary>A creature's rarity tier, in stars.</summary>
        public static ItemRarity Tier(int stars) =>
            stars <= 0 ? ItemRarity.Common
            : stars <= 2 ? ItemRarity.Magic
            : stars <= 4 ? ItemRarity.Rare
            : ItemRarity.Unique;

        /// <summary>
        /// A real boss must carry the boss flag, set a global key when defeated, and not be judged
        /// intermediate by BossPhases.
        /// </summary>
        public static bool RealBoss(Character c) => c != null && c.IsBoss() && !string.IsNullOrEmpty(c.m_defeatSetGlobalKey)
            && !BossPhases.Intermediate(c);

        /// <summary>Canonical stars for a given creature rarity tier.</summary>
        public static int StarsOf(ItemRarity tier)
        {
            // Each tier maps to the lowest star count that Tier gives it back, so for Common
            // through Unique Tier(StarsOf(t)) == t: Magic 1, Rare 3, Unique 5.
            switch (tier)
            {
                case ItemRarity.Magic: return 1;
                case ItemRarity.Rare: return 3;
            }
            // Common, and any tier ordered below Unique, gives 0; Unique and anything ordered
            // above it gives 5.
            return tier < ItemRarity.Unique ? 0 : 5;
        }

        public const int LootStarCap = 8; // one pip of extra drops per star, so nine and ten give the same as eight

        /// <summary>The damage factor a creature's level gives its attacks.</summary>
        public static float LevelDamage(Character c)
        {
            // A missing attacker leaves damage unscaled.
            if (c == null) return 1f;
            // With a level mod present, the factor is half a level per star: level 3 gives 1 + 2 ×
            // 0.5 = 2.
            if (ForeignLevels) return 1f + Mathf.Max(0, c.GetLevel() - 1) * 0.5f;
            // Bosses and ordinary creatures use separate factor sources, both keyed by the raw
            // level rather than by stars.
            return c.IsBoss() ? BossStars.DamageFactor(c.GetLevel()) : RarityRoll.DamageFactor(c.GetLevel());
        }

        /// <summary>The star count drops actually scale with, capped at LootStarCap.</summary>
        public static int LootStars(int stars) => Mathf.Clamp(stars, 0, LootStarCap);

        /// <summary>Whether a prefab is a lone, unstackable item - key, tool, figurine - which stars do not multiply.</summary>
        internal static bool Single(GameObject prefab)
        {
            // Any missing link in the chain yields null, so the prefab counts as not single.
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // A prefab without ItemDrop data is treated as stackable, so its amount can be scaled.
            return shared != null && shared.m_maxStackSize <= 1;
        }

        /// <summary>Trophies - beasts' and a boss's alike - drop as they died: stars carry no trophies.</summary>
        internal static bool Trophy(GameObject prefab)
        {
            // The name test comes first, so a prefab named Trophy counts as one whatever its item
            // type, even without an ItemDrop.
            if (prefab.name.StartsWith("Trophy")) return true;
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>Our own spread, and a real creature: level stats and loot without somebody else's level system writing both.</summary>
        private static bool OwnStars(Character c) => c != null && !c.IsPlayer() && CreatureRarity.Working && !ForeignLevels;

        /// <summary>The loot factor for a creature's drops: LootStars times LootBonus, at this creature's star share.</summary>
        internal static float BonusLootFactor(Character c)
        {
            // Players, creatures while another level mod is present, and anything while
            // CreatureRarity is not working get no bonus.
            if (!OwnStars(c)) return 1f;
            // Example: if LootBonus were 0.25 and the star share 1, seven stars give 1 + 0.25 × 7
            // × 1 = 2.75, and ten stars clamp to 8 for 3.0.
            return 1f + RarityRoll.LootBonus * LootStars(Of(c)) * StarShare(c);
        }

        /// <summary>The share a creature's star bonus applies at: full for a boss, the star scale otherwise.</summary>
        private static float StarShare(Character c) => c != null && c.IsBoss() ? 1f : PassiveTree.Loot.LootDifficulty.StarScale;

        /// <summary>Valheim's own loot-level multiplier: doubling with each level above the first.</summary>
        internal static int VanillaLevelMultiplier(Character c)
        {
            // A null creature gets the neutral multiplier.
            if (c == null) return 1;
            // Level 1 gives 1 and level 3 gives 2² = 4. Below level 1 the power is a fraction that
            // truncates to 0, and the Max lifts it back to 1.
            return Mathf.Max(1, (int)Mathf.Pow(2f, c.GetLevel() - 1));
        }

        /// <summary>Extra loot for a creature's drops: LootBonus times its loot stars, at its star share.</summary>
        internal static float ExtraLoot(CharacterDrop drops)
        {
            // A drop component with no character behaves like a missing creature.
            var c = drops != null ? drops.m_character : null;
            if (!OwnStars(c)) return 0f;
            // This is the bonus part alone, so it equals VanillaLootFactor minus one, and 0 where
            // that factor is 1.
            return RarityRoll.LootBonus * LootStars(Of(c)) * StarShare(c);
        }

        /// <summary>The factor a starred creature's drop amounts are scaled by.</summary>
        internal static float VanillaLootFactor(Character c)
        {
            // This is the factor the drop-list prefix stores, and the postfix scales amounts by
            // it.
            if (!OwnStars(c)) return 1f;
            // Example: two stars at star share 0.5 give 1 + LootBonus × 2 × 0.5, exactly as a
            // one-star boss does at full share.
            return 1f + RarityRoll.LootBonus * LootStars(Of(c)) * StarShare(c);
        }

        /// <summary>A tamed creature stops being a star: its modifiers and rarity come off. Its level stays.</summary>
        public static void Tamed(Character c)
        {
            // With the config off, a tamed creature keeps its modifiers and rarity.
            if (!StarsWhenTamed) return;
            // Players and bosses never lose rarity through taming.
            if (c == null || c.IsPlayer() || c.IsBoss()) return;
            var view = c.m_nview;
            if (view == null || !view.IsValid()) return;
            var halted = RarityMods.On(c);
            var tiered = CreatureRarity.Of(c) != ItemRarity.Common;
            // With nothing to strip, the method returns before claiming ownership, so the
            // two-second poll does not pull ownership of already-clean tames.
            if (halted == 0 && !tiered) return;
            if (!view.IsOwner()) view.ClaimOwnership(); // only the owner can write its ZDO
            // If ownership is still not ours, nothing is written here; the poll calls this again
            // two seconds later.
            if (!view.IsOwner()) return;

            // Modifiers are cleared before the tier is set Common, and only after both writes is
            // EnemyDifficulty.Ensure called.
            RarityMods.Set(c, RarityMods.Mod.None);
            CreatureRarity.Set(c, ItemRarity.Common);
            EnemyDifficulty.Ensure(c);
            // The level itself is not touched, so the log still reports the creature's stars.
            Plugin.Log?.LogInfo($"[Rarity] tamed creature {c.m_name}: modifiers removed, stars {Of(c)}");
        }

        // when each tamed creature is next looked at
        readonly static Dictionary<Tameable, float> looked = new();

        /// <summary>Star levels deal damage through Attack.GetLevelDamageFactor - the multiplier MeleeAttack and the like call whatever the weapon.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetLevelDamageFactor))]
        static class Attack_GetLevelDamageFactor
        {
            // a leveling mod owns the level damage: step aside
            static void Postfix(Attack __instance, ref float __result)
            {
                var h = __instance?.m_character;
                // Only non-player attackers are overridden; a player's weapon keeps the game's own
                // factor.
                if (h != null && !h.IsPlayer() && !ForeignLevels) __result = CreatureStars.LevelDamage(h);
            }
        }

        /// <summary>Stars buy drops by scaling the amounts of a creature's drop rows. Trophies and lone items are left as they are,
        /// and the rows' own level multiplier is switched off while the list is built.</summary>
        sealed class LootState
        {
            public float Factor;                                // the loot factor the amounts are scaled by
            public readonly HashSet<GameObject> Rows = new();   // the prefabs that were in the list
            public readonly List<CharacterDrop.Drop> Unscaled = new(); // rows whose own Level multiply we took away
        }

        /// <summary>
        /// Prefix records which prefabs may be scaled and switches off their per-level multiplier.
        /// Postfix scales the generated amounts, and Finalizer restores the multipliers. Harmony
        /// passes the same LootState object to all three.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        static class CharacterDrop_GenerateDropList_Stars
        {
            static void Prefix(CharacterDrop __instance, out LootState __state)
            {
                // A null state makes both Postfix and Finalizer do nothing, which leaves the
                // game's own drop logic untouched.
                __state = null;
                var c = __instance != null ? __instance.m_character : null;
                // Level 1 creatures have zero stars and keep vanilla drops.
                if (__instance == null || __instance.m_drops == null || !OwnStars(c) || Of(c) <= 0) return;
                var s = new LootState { Factor = VanillaLootFactor(c) };
                foreach (var d in __instance.m_drops)
                    if (d != null && d.m_prefab != null)
                    {
                        // a trophy is what the creature was, a lone item - key, tool, mount, figurine - what it carried: neither crosses over
                        if (!Trophy(d.m_prefab) && !Single(d.m_prefab)) s.Rows.Add(d.m_prefab);
                        // This happens for every row, trophies and lone items included, so those
                        // drop at their base count at any level.
                        if (d.m_levelMultiplier) { d.m_levelMultiplier = false; s.Unscaled.Add(d); } // our factor replaces the per-level multiplier
                    }
                __state = s;
            }

            static void Postfix(LootState __state, ref List<KeyValuePair<GameObject, int>> __result)
            {
                // A factor of 1 or less changes nothing, so the list is returned as generated.
                if (__state == null || __result == null || __state.Factor <= 1f) return;
                for (var i = 0; i < __result.Count; i++)
                {
                    var e = __result[i];
                    // Matching is by prefab, so every stack of a listed prefab is scaled, and
                    // stacks of trophies and lone items are passed over.
                    if (e.Key != null && __state.Rows.Contains(e.Key))
                    {
                        // Each scaled stack is capped at 100 items.
                        var n = Mathf.Min(100, RarityLoot.ScaleAmount(e.Value, __state.Factor));
                        // KeyValuePair is immutable, so a changed amount needs a new pair written
                        // back at the same index.
                        if (n != e.Value) __result[i] = new(e.Key, n);
                    }
                }
            }

            // the rows get their own level multiplier back, even when the list threw
            static System.Exception Finalizer(System.Exception __exception, LootState __state)
            {
                // Finalizer runs whether or not generation threw; returning __exception unchanged
                // lets an error propagate after the flags are restored.
                if (__state != null) foreach (var d in __state.Unscaled) d.m_levelMultiplier = true;
                return __exception;
            }
        }

        /// <summary>
        /// Only a set-to-tamed call strips rarity; untaming leaves the creature as it is.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_SetTamed))]
        static class Character_RPC_SetTamed
        { static void Postfix(Character __instance, bool tamed) { if (tamed) Tamed(__instance); } }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Update))]
        static class Tameable_Update
        {
            // each tamed creature is checked every two seconds, not every frame
            static void Postfix(Tameable __instance)
            {
                if (__instance == null) return;
                var c = __instance.m_character;
                if (c == null || !c.IsTamed()) return;
                var now = Time.time;
                // A tame checked within the last two seconds is skipped.
                if (looked.TryGetValue(__instance, out var next) && now < next) return;
                looked[__instance] = now + 2f;
                // The table is swept only once it holds more than 256 entries, and at most once
                // every 30 seconds.
                if (looked.Count > 256 && now >= nextSweep)
                {
                    // destroyed creatures are cut from the table, otherwise it only grows
                    nextSweep = now + 30f;
                    var gone = new List<Tameable>();
                    // Unity's overloaded == makes a destroyed Tameable compare equal to null,
                    // which is how the stale entries are found.
                    foreach (var kv in looked) if (kv.Key == null) gone.Add(kv.Key);
                    foreach (var k in gone) looked.Remove(k);
                }
                // A creature whose earlier strip could not get ownership is retried on each check.
                Tamed(c);
            }
        }

        /// <summary>
        /// Starts at 0, so the first sweep can run as soon as the table passes 256 entries.
        /// </summary>
        static float nextSweep;
        /// <summary>
        /// Null means the plugin scan has not run yet.
        /// </summary>
        static bool? foreign;
    }

    /// <summary>
    /// Stamps something the player made onto it and reads the stamp back: whatever
    /// they have built, tamed, summoned or planted carries their name and their gear's
    /// bonuses. The owner writes the ZDO; anyone else asks the owner over an RPC.
    /// </summary>
    public static class Credit
    {
        /// <summary>
        /// Caches the full ZDO key for each bonus name, so the string is built once per name.
        /// </summary>
        readonly static Dictionary<string, string> keys = new();
        public const string Name = "#efd18b";  // the player's name
        public const string Good = "#a5c783";  // a bonus from building it
        public const string Bad = "#C4614F";   // a penalty
        public const string Label = "#a6a18a";
        /// <summary>
        /// Example: "fire" becomes "pt.cr.fire" on the first call; later calls return the cached
        /// string.
        /// </summary>
        static string Key(string what) => keys.TryGetValue(what, out var k) ? k : keys[what] = "pt.cr." + what;
        const string ByKey = "pt.by", IdKey = "pt.by.id";
        const string Rpc = "PT_Credit";

        /// <summary>Registers the RPC through which a non-owner stamps the view.</summary>
        public static void Listen(ZNetView view)
        {
            if (view == null || !view.IsValid()) return;
            // The bonuses arrive as one string of name=value pairs joined by ';'. Listen must have
            // run on the owner's view before a non-owner's Stamp can land.
            view.Register<string, long, string>(Rpc, (sender, by, id, packed) =>
            {
                // Only the owner writes the ZDO; a call handled anywhere else is dropped.
                if (!view.IsOwner()) return;
                var zdo = view.GetZDO();
                if (zdo == null) return;
                zdo.Set(ByKey, by ?? "");
                zdo.Set(IdKey, id);
                // Example: "fire=0.25;speed=1" sets pt.cr.fire to 0.25 and pt.cr.speed to 1. A
                // pair with no name before '=', or with a value that will not parse, is skipped;
                // an empty string writes name and ID only.
                foreach (var kv in (packed ?? "").Split(';'))
                {
                    var i = kv.IndexOf('=');
                    // Parsing uses the invariant culture to match the writer, so locales that use
                    // a comma decimal point do not change the value.
                    if (i > 0 && float.TryParse(kv.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        zdo.Set(Key(kv.Substring(0, i)), v);
                }
            });
        }

        /// <summary>Stamps the player's name, ID and bonuses onto the view - directly as owner, otherwise through the RPC.</summary>
        public static void Stamp(ZNetView view, Player by, params (string what, float value)[] bonuses)
        {
            if (view == null || !view.IsValid() || by == null) return;
            var packed = new StringBuilder();
            foreach (var (what, value) in bonuses)
            {
                if (packed.Length > 0) packed.Append(';');
                // "R" round-trip formatting lets the float come back bit-for-bit after travelling
                // as text.
                packed.Append(what).Append('=').Append(value.ToString("R", CultureInfo.InvariantCulture));
            }
            // The owner writes straight to the ZDO and never uses the packed string.
            if (view.IsOwner())
            {
                var zdo = view.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ByKey, by.GetPlayerName() ?? "");
                    zdo.Set(IdKey, by.GetPlayerID());
                    foreach (var (what, value) in bonuses) zdo.Set(Key(what), value);
                }
                return;
            }
            view.InvokeRPC(Rpc, by.GetPlayerName() ?? "", by.GetPlayerID(), packed.ToString());
        }

        /// <summary>Whether the stamp is the local player's - by ID where the stamp knows it, by name where it was written before it existed.</summary>
        public static bool Mine(ZNetView view)
        {
            var me = Player.m_localPlayer;
            if (me == null || view == null || !view.IsValid()) return false;
            var zdo = view.GetZDO();
            if (zdo == null) return false;
            // An ID of 0 means the stamp carries only a name.
            var id = zdo.GetLong(IdKey, 0L);
            // This is the name fallback; an empty stored name never counts as the local player's.
            if (id == 0) return !string.IsNullOrEmpty(zdo.GetString(ByKey, "")) && zdo.GetString(ByKey, "") == me.GetPlayerName();
            return id == me.GetPlayerID();
        }

        /// <summary>Keeps the credit true to the current gear: re-stamps when any tracked bonus has moved - <b>including to zero</b>, which
        /// is a real change. Cheap to call on a timer.</summary>
        public static void Refresh(ZNetView view, params (string what, float value)[] bonuses)
        {
            // Only the owner re-stamps, and only a stamp that is the local player's.
            if (!Mine(view) || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo == null) return;
            var changed = zdo.GetLong(IdKey, 0L) == 0; // a stamp without an ID is rewritten with one
            foreach (var (what, value) in bonuses)
                if (Mathf.Abs(zdo.GetFloat(Key(what), 0f) - value) > 0.0005f) changed = true;
            if (!changed) return;
            // a tracked bonus fell to zero: the zero is kept, but said once in the log
            foreach (var (what, value) in bonuses)
                if (value == 0f && zdo.GetFloat(Key(what), 0f) > 0.0005f)
                { LogOnce.Say("[Credit] " + what, $"{(global::Utils.GetPrefabName(view.gameObject))}: the owner's '{what}' fell from {zdo.GetFloat(Key(what), 0f):0.###} to 0 (character loaded: {Progress.Current != null}, craft nodes taken: {Progress.Current?.Craft?.Taken?.Count ?? -1}); the stamp follows", true); break; }
            // As owner, Stamp rewrites the name, the ID and every tracked bonus in one pass.
            Stamp(view, Player.m_localPlayer, bonuses);
        }

        /// <summary>Hands a stamp to a copy of what was built: the name, the ID and the named bonuses.</summary>
        public static void Copy(ZNetView from, ZNetView to, params string[] what)
        {
            // The target's ZDO is written directly, so the copy must be owned here.
            if (from == null || !from.IsValid() || to == null || !to.IsValid() || !to.IsOwner()) return;
            var src = from.GetZDO();
            var dst = to.GetZDO();
            if (src == null || dst == null) return;
            var by = src.GetString(ByKey, "");
            // Nothing is copied from an object nobody has claimed.
            if (string.IsNullOrEmpty(by)) return;
            dst.Set(ByKey, by);
            // A source with ID 0 passes 0 on, so the copy also falls back to name matching.
            dst.Set(IdKey, src.GetLong(IdKey, 0L));
            // A bonus the source never had is copied as 0.
            foreach (var w in what) dst.Set(Key(w), src.GetFloat(Key(w), 0f));
        }

        /// <summary>Takes a credit away.</summary>
        public static void Forget(ZNetView view, params string[] what)
        {
            // Clearing the name is what By, Known and Describe treat as no credit. The ID is left
            // as it was.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo == null) return;
            zdo.Set(ByKey, "");
            // Each named bonus is zeroed rather than removed.
            foreach (var w in what) zdo.Set(Key(w), 0f);
        }

        /// <summary>A tracked bonus read back from the ZDO - works everywhere, since the ZDO replicates.</summary>
        public static float Bonus(ZNetView view, string what)
            => view != null && view.IsValid() && view.GetZDO() is { } zdo ? zdo.GetFloat(Key(what), 0f) : 0f;

        /// <summary>Who built it. Empty when nobody has made a claim yet.</summary>
        public static string By(ZNetView view)
            => view != null && view.IsValid() && view.GetZDO() is { } zdo ? zdo.GetString(ByKey, "") : "";

        /// <summary>Who built it, by Player ID - 0 when the stamp predates IDs (or nobody has claimed yet, where the name is absent too).</summary>
        public static long Id(ZDO zdo) => zdo != null ? zdo.GetLong(IdKey, 0L) : 0L;
        /// <summary>
        /// The same lookup as the ZDO overload, reached through a view; an invalid view gives 0.
        /// </summary>
        public static long Id(ZNetView view)
            => view != null && view.IsValid() && view.GetZDO() is { } zdo ? zdo.GetLong(IdKey, 0L) : 0L;

        /// <summary>Whether a credit is actually there.</summary>
        public static bool Known(ZNetView view) => !string.IsNullOrEmpty(By(view));

        /// <summary>
        /// The credit as tooltip lines: the role with the name, then each
        /// tracked bonus that is not zero.
        /// </summary>
        public static string Describe(ZNetView view, string roleKey, string role, params (string key, string el, string what, bool percent)[] lines)
        {
            var by = By(view);
            // Without a name there is no tooltip at all, even when bonuses are stored.
            if (string.IsNullOrEmpty(by)) return "";
            var sb = new StringBuilder();
            // The role line puts the label in Label colour and the maker's name in Name colour.
            sb.Append("\n<color=").Append(Label).Append('>').Append(L.Id(roleKey, role)).Append(":</color> ")
              .Append("<color=").Append(Name).Append('>').Append(by).Append("</color>");
            foreach (var (key, el, what, percent) in lines)
            {
                var v = Bonus(view, what);
                // Near-zero bonuses are skipped, so a bonus that Refresh set to zero shows
                // nothing.
                if (Mathf.Abs(v) < 0.0005f) continue;
                // Example: 0.125 as a percent reads "+12.5%", and -3 as a flat value reads "−3".
                // The sign is written separately from the absolute value.
                var text = percent ? (v >= 0 ? "+" : "−") + Mathf.Abs(v * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%"
                                 : (v >= 0 ? "+" : "−") + Mathf.Abs(v).ToString("0.#", CultureInfo.InvariantCulture);
                // The bonus text is shown in Good colour when zero or above and in Bad colour when
                // below zero.
                sb.Append("\n<color=").Append(Label).Append('>').Append(L.Id(key, el)).Append(":</color> ")
                  .Append("<color=").Append(v >= 0 ? Good : Bad).Append('>').Append(text).Append("</color>");
            }
            return sb.ToString();
        }
    }
}
