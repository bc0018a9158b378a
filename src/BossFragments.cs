/*
 * Recognises a fixed set of item prefabs by name and raises their counts in two places. In
 * creature drop lists it uses the credited killer's extra-chance bonus, and in chest inventories
 * passed to InChest it uses the local progress stats. A prefix on the offering bowl's item-removal
 * RPC can, at a chance capped by a tunable, skip consuming the local player's offering. BossPhases
 * maps each boss prefab whose death effects spawn a different boss to that successor, rebuilding
 * the map once per ZNetScene. It carries the dying phase's stars and rarity mods onto the boss
 * that wakes during its death, using thread-static state. The OnDeath prefix sets that state, an
 * Awake postfix fills it in, and the OnDeath postfix consumes it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class BossFragments
    {
        /// <summary>
        /// Matched with the default case-sensitive comparer against Utils.GetPrefabName, so each id
        /// must equal the prefab name exactly as spelled.
        /// </summary>
        static readonly HashSet<string> Ids = new HashSet<string>
        {"TrophyDeer", "AncientSeed", "WitheredBone", "DragonEgg", "GoblinTotem", "DvergrKeyFragment", "BellFragment"};

        public static IEnumerable<string> All { get { return Ids; } }

        public static bool Is(GameObject go)
        {
            // A null object counts as not a fragment, which also covers inventory items with no
            // drop prefab in InChest.
            return go != null && Ids.Contains(Utils.GetPrefabName(go));
        }

        static float Extra
        {
            // Falls back to 0 when there is no current progress or stat set, which makes InChest
            // return without touching the inventory.
            get { return Progress.Current?.Stats?.Get(Stat.ExtraChance, Subjects.Of(Subject.BossFragment).Slotted()) ?? 0f; }
        }

        public static float SaveChance(StatSet s)
        {
            if (s == null) return 0f;
            // The cap is floored at 0 and the result is the smaller of cap and stat: a cap of 0.5
            // with a stat of 0.8 gives 0.5. A negative stat passes through and then never beats
            // Random.value in Spared.
            return Mathf.Min(Mathf.Max(0f, Tunables.Of("headhunter.save-cap")), s.Get(Stat.RefundChance, Subjects.Of(Subject.BossFragment).Slotted()));
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        static class FromKills
        {
            static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                // The killer lookup needs the dying character, so drops without one are left as
                // generated.
                if (__result == null || __result.Count == 0 || __instance.m_character == null) return;
                Player killer = KillCredit.OfKill(__instance.m_character);
                if (killer == null) return;
                // Reads the bonus of the credited killer through ElementalBonuses, not the local
                // progress stats used by Extra.
                float chance = ElementalBonuses.Read(killer, Stat.ExtraChance, Subject.BossFragment);
                if (chance <= 0f) return;
                // KeyValuePair is immutable, so matching entries are replaced in place with the
                // same prefab and a larger amount. Each entry gets its own random roll passed to
                // ItemQuantity.Extra.
                for (int i = 0; i < __result.Count; i++)
                    if (Is(__result[i].Key))
                        __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, __result[i].Value + ItemQuantity.Extra(__result[i].Value, chance, UnityEngine.Random.value));
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), "RPC_RemoveBossSpawnInventoryItems")]
        static class Spared
        {
            static bool Prefix(OfferingBowl __instance)
            {
                // Offerings made by anyone other than the local player fall through to the
                // original method.
                Player p = __instance.m_interactUser as Player;
                // Returning true runs the original removal. With a save chance of 0.25, only rolls
                // below 0.25 reach the sparing branch.
                if (p == null || p != Player.m_localPlayer || UnityEngine.Random.value >= SaveChance(Progress.Current?.Stats)) return true;
                p.Message(MessageHud.MessageType.Center, L.Id("ui.craft.offering-spared", "The altar wakes the boss and leaves your offering"));
                // The effect plays only when a spawn point is set; the removal is skipped either
                // way.
                if (__instance.m_itemSpawnPoint != null)
                    __instance.m_fuelAddedEffects.Create(__instance.m_itemSpawnPoint.position, __instance.transform.rotation);
                // Skipping the original RPC leaves the offering items in the inventory.
                return false;
            }
        }

        internal static void InChest(Inventory inv)
        {
            // Used as the chance argument to ItemQuantity.Extra.
            float cap = Extra;
            if (inv == null || cap <= 0f) return;
            // Full stacks are skipped and growth is clamped to the max stack: stack 3 of max 5
            // with 4 extra ends at 5.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (Is(it?.m_dropPrefab) && it.m_stack < it.m_shared.m_maxStackSize)
                    it.m_stack = Mathf.Min(it.m_shared.m_maxStackSize, it.m_stack + ItemQuantity.Extra(it.m_stack, cap, UnityEngine.Random.value));
            // Raised whenever the cap is positive, even if no stack changed.
            inv.Changed(false, false);
        }
    }

    public static class BossPhases
    {
        /// <summary>
        /// Prefab name of a boss mapped to the prefab name of the boss its death effects spawn.
        /// </summary>
        static readonly Dictionary<string, string> next = new Dictionary<string, string>();
        const string StarsKey = "pt.boss.phase-stars";
        const string ModsKey = "pt.boss.phase-mods";

        struct Carry
        {
            public int Stars;
            public RarityMods.Mod Mods;
        }

        /// <summary>
        /// Set by the OnDeath prefix and read by the Awake postfix and the OnDeath postfix on the
        /// same thread.
        /// </summary>
        [ThreadStatic] static Carry? dying;
        [ThreadStatic] static Character born;
        /// <summary>
        /// Lowercased defeat key of an intermediate phase mapped to the lowercased defeat key of
        /// the last phase in its chain.
        /// </summary>
        static readonly Dictionary<string, string> finalKey = new Dictionary<string, string>();
        /// <summary>
        /// The scene the maps were built from; a different ZNetScene instance triggers a rebuild.
        /// </summary>
        static ZNetScene builtFor;

        /// <summary>
        /// In the first pass, each boss prefab whose death effects include a different boss prefab
        /// gets the first such prefab as its successor. The second pass follows each chain to its
        /// end and records the end's defeat key when it differs from the phase's own key.
        /// </summary>
        static void Build()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene == builtFor) return;
            builtFor = scene;
            next.Clear();
            finalKey.Clear();
            foreach (GameObject go in scene.m_prefabs)
            {
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null || !c.m_boss || c.m_deathEffects?.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData fx in c.m_deathEffects.m_effectPrefabs)
                {
                    Character s = fx != null && fx.m_prefab != null ? fx.m_prefab.GetComponent<Character>() : null;
                    // A boss listing itself in its death effects is not treated as a phase.
                    if (s == null || !s.m_boss || fx.m_prefab == go) continue;
                    next[go.name] = fx.m_prefab.name;
                    break;
                }
            }
            foreach (KeyValuePair<string, string> p in next)
            {
                Character mine = scene.GetPrefab(p.Key)?.GetComponent<Character>();
                string mineKey = mine != null ? mine.m_defeatSetGlobalKey : null;
                // Phases without a defeat key get no finalKey entry.
                if (string.IsNullOrEmpty(mineKey)) continue;
                string last = Last(p.Key);
                Character tail = last != null ? scene.GetPrefab(last)?.GetComponent<Character>() : null;
                if (tail != null && !string.IsNullOrEmpty(tail.m_defeatSetGlobalKey) && tail.m_defeatSetGlobalKey != mineKey)
                    finalKey[mineKey.ToLowerInvariant()] = tail.m_defeatSetGlobalKey.ToLowerInvariant();
            }
        }

        static string Last(string name)
        {
            // Follows at most 8 links, so a cycle in the map stops instead of looping. For A→B→C
            // it returns C; a name with no successor is returned unchanged.
            for (int i = 0; i < 8 && next.TryGetValue(name, out string n); i++) name = n;
            return name;
        }

        public static bool Intermediate(Character c)
        {
            if (c == null || !c.IsBoss()) return false;
            Build();
            // True only for bosses that have a successor, so the last phase of a chain returns
            // false.
            return next.ContainsKey(Utils.GetPrefabName(c.gameObject));
        }

        public static string FinalKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            Build();
            // Lookup ignores case, but a mapped result comes back lowercased while an unmapped key
            // is returned as given.
            return finalKey.TryGetValue(key.ToLowerInvariant(), out string f) ? f : key;
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        static class Character_OnDeath
        {
            static void Prefix(Character __instance)
            {
                // Cleared first so values from an earlier death on this thread cannot leak into
                // this one.
                dying = null;
                born = null;
                // On non-owners and final phases dying stays null, so the Awake postfix ignores
                // any boss spawned during this death.
                if (!Intermediate(__instance) || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                ZDO old = __instance.m_nview.GetZDO();
                // Stars are the higher of the stored and current star counts. Mods prefer a
                // nonzero value already stored on the ZDO, so a carried set survives further
                // phases.
                dying = new Carry
                {
                    Stars = StarsOf(__instance),
                    Mods = old.GetLong(ModsKey, 0L) != 0L ? (RarityMods.Mod)old.GetLong(ModsKey, 0L) : RarityMods.On(__instance)
                };
            }

            static void Postfix()
            {
                // Set by Character_Awake_Phase when a boss woke during the original OnDeath.
                Character next = born;
                Carry? carry = dying;
                dying = null;
                born = null;
                // A zero-star phase passes nothing on and leaves the new boss untouched.
                if (next == null || carry == null || carry.Value.Stars <= 0) return;
                try { Give(next, carry.Value); }
                catch (Exception ex) { Guard.Report("фазы босса: звёзды", ex); }
            }

            /// <summary>
            /// Runs even when OnDeath or a patch throws, clearing the state and returning the same
            /// exception so it is still rethrown.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                dying = null;
                born = null;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        static class Character_Awake_Phase
        {
            /// <summary>
            /// 800 is HarmonyLib's Priority.First value.
            /// </summary>
            [HarmonyPriority(800)]
            static void Postfix(Character __instance)
            {
                // Only the first boss to wake while a carry is pending receives it.
                if (dying != null && born == null && __instance != null && __instance.IsBoss())
                    born = __instance;
            }
        }

        static int StarsOf(Character c)
        {
            ZDO z = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return Mathf.Max(z != null ? z.GetInt(StarsKey, 0) : 0, BossStars.Of(c));
        }

        static void Give(Character c, Carry carry)
        {
            ZNetView v = c.m_nview;
            // Only the owner writes the ZDO; otherwise the carry is dropped.
            if (v == null || !v.IsValid() || !v.IsOwner()) return;
            ZDO z = v.GetZDO();
            z.Set(StarsKey, carry.Stars);
            z.Set(ModsKey, (long)carry.Mods);
            z.Set("pt.boss.rolled", true);
            // For fixed-health phases only the phase keys are stored, so a later phase can still
            // read them through StarsOf and ModsKey. Level, stars and health stay as they are.
            if (EnemyDifficulty.FixedHealth(c))
            {
                Plugin.Log?.LogInfo(string.Format("[Звёзды боссов] {0}: фаза с постоянным здоровьем, звёзды {1} переходят дальше", c.m_name, carry.Stars));
                return;
            }
            z.Set("pt.boss.stars", carry.Stars);
            // Level is stars plus one: 2 carried stars give level 3.
            c.SetLevel(carry.Stars + 1);
            if ((long)carry.Mods != 0L && CreatureRarity.Working)
                RarityMods.Set(c, carry.Mods);
            EnemyDifficulty.Ensure(c);
            // Refilled after level, mods and difficulty are applied, so the phase starts at its
            // new maximum.
            c.SetHealth(c.GetMaxHealth());
            Plugin.Log?.LogInfo(string.Format("[Звёзды боссов] {0}: следующая фаза, звёзд {1}, модификаторы {2}", c.m_name, carry.Stars, RarityMods.Names(carry.Mods)));
        }
    }
}
