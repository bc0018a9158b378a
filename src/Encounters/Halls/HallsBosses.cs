/*
 * Builds boss templates for the halls and map rooms by cloning existing creature prefabs. It also
 * answers queries about which boss a room spawns and how that boss is sized, levelled, damaged and
 * rewarded. A ZNetScene.Awake postfix turns each definition into an inactive template under a
 * hidden shelf object, caches it by floor in `made` and registers it on every Awake; RoomBosses,
 * MapBoss and Ready return only ids whose template exists. Template creation strips the donor's
 * loot, boss stones, global key and messages, shrinks the body and its attack reach, tints it and
 * adds a light. On death the drop list is emptied, and in a room map the owning client instead
 * rolls the donor loot saved in `donorDrops`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// Чертоги/карты: собственные боссы-энкаунтеры. Босс этажа выбирается по биому карты через таблицу MapFloor.
    /// </summary>
    public static class HallsBosses
    {
        /// <summary>
        /// One boss definition. Floor is also the key in `made`: floors 1–8 are reached through
        /// MapFloor, while the Hildir entries use 101 and up and are reached only by room id
        /// suffix.
        /// </summary>
        private sealed class Def
        {
            public int Floor;
            public string Id;
            /// <summary>
            /// Key builds the localization ids "enc.halls.&lt;Key&gt;" for the name and
            /// "enc.halls.&lt;Key&gt;.title" for the title; Name and Title are the fallback texts.
            /// </summary>
            public string Key;
            public string Name;
            public string Title;
            /// <summary>
            /// Make tries these donor prefab names in order; DonorOf, SourceOf and NativeOf read
            /// only the first entry.
            /// </summary>
            public string[] From;
            /// <summary>
            /// Size at a boss-scale setting of 0; SizeOf moves it toward 1 as the setting rises.
            /// </summary>
            public float Scale;
            public Color Tint;
            /// <summary>
            /// Hildir entries keep their own colours, take Health and Native as given, keep up to
            /// six attacks instead of three and get no donor loot.
            /// </summary>
            public bool Hildir;
            public float Health;
            /// <summary>
            /// Read by DamageFactor; unknown ids get 1 there.
            /// </summary>
            public float Kd = 1f;
            public int Native;
            public Theme Biome;
        }

        /// <summary>
        /// Every id starts with "PoV_HallsBoss", which is the prefix Is matches on.
        /// </summary>
        private static readonly Def[] Defs =
        {
            new Def
            {
                Floor = 1, Id = "PoV_HallsBoss1", From = new[] { "gd_king" }, Scale = 0.4f,
                Tint = new Color(0.55f, 0.95f, 0.45f),
                Key = "boss1", Name = "The Rootbound Elder",
                Title = "warden of the timbered deep"
            },
            new Def
            {
                Floor = 2, Id = "PoV_HallsBoss2", From = new[] { "Bonemass" }, Scale = 0.55f,
                Tint = new Color(0.60f, 0.85f, 0.40f),
                Key = "boss2b", Name = "The Drowned Mire",
                Title = "rot under the sunken stones"
            },
            new Def
            {
                Floor = 3, Id = "PoV_HallsBoss3", From = new[] { "Dragon" }, Scale = 0.35f,
                Tint = new Color(0.60f, 0.90f, 1.00f),
                Key = "boss3b", Name = "The Rimewing",
                Title = "a mother's shadow under the ice"
            },
            new Def
            {
                Floor = 4, Id = "PoV_HallsBoss4", From = new[] { "GoblinKing" }, Scale = 0.5f,
                Tint = new Color(1.00f, 0.60f, 0.25f),
                Key = "boss4b", Name = "The Ashen Skull",
                Title = "a king's fury in a barrow"
            },
            new Def
            {
                Floor = 5, Id = "PoV_HallsBoss5", From = new[] { "SeekerQueen" }, Scale = 0.45f,
                Tint = new Color(0.75f, 0.50f, 1.00f),
                Key = "boss5b", Name = "The Hive Mother",
                Title = "the mist's own heart"
            },
            new Def
            {
                Floor = 6, Id = "PoV_HallsBoss6", From = new[] { "Fader" }, Scale = 0.4f,
                Tint = new Color(1.00f, 0.45f, 0.18f),
                Key = "boss6", Name = "The Ember Herald",
                Title = "the ash that walks"
            },
            new Def
            {
                Floor = 7, Id = "PoV_HallsBoss7", From = new[] { "Fader" }, Scale = 0.42f,
                Tint = new Color(0.65f, 0.90f, 1.00f),
                Key = "boss7", Name = "The Frostbound Herald",
                Title = "winter's oath unbroken"
            },
            new Def
            {
                Floor = 8, Id = "PoV_HallsBoss8", From = new[] { "Eikthyr" }, Scale = 0.55f,
                Tint = new Color(0.55f, 0.85f, 1.00f),
                Key = "boss8", Name = "The Antlered Echo",
                Title = "a stag's thunder under stone"
            },
            new Def
            {
                Floor = 101, Id = "PoV_HallsBoss_Brenna", From = new[] { "Skeleton_Hildir_nochest" }, Scale = 1f,
                Tint = Color.white, Key = "brenna", Name = "Brenna",
                Title = "the burning bones of the crypt",
                Hildir = true, Health = 2750f, Kd = 1f, Native = 19, Biome = Theme.Forest
            },
            new Def
            {
                Floor = 102, Id = "PoV_HallsBoss_Geirrhafa", From = new[] { "Fenring_Cultist_Hildir_nochest" }, Scale = 1f,
                Tint = Color.white, Key = "geirrhafa", Name = "Geirrhafa",
                Title = "the cultist of frost and fire",
                Hildir = true, Health = 8600f, Kd = 1f, Native = 77, Biome = Theme.Mountain
            },
            new Def
            {
                Floor = 103, Id = "PoV_HallsBoss_Thungr", From = new[] { "GoblinBruteBros_nochest" }, Scale = 1f,
                Tint = Color.white, Key = "thungr", Name = "Thungr",
                Title = "the elder of the brothers",
                Hildir = true, Health = 8000f, Kd = 0.85f, Native = 97, Biome = Theme.Plains
            },
            new Def
            {
                Floor = 104, Id = "PoV_HallsBoss_Zil", From = new[] { "GoblinShaman_Hildir_nochest" }, Scale = 1f,
                Tint = Color.white, Key = "zil", Name = "Zil",
                Title = "the younger of the brothers",
                Hildir = true, Health = 5000f, Kd = 0.85f, Native = 97, Biome = Theme.Plains
            },
            new Def
            {
                Floor = 105, Id = "PoV_HallsBoss_Reto", From = new[] { "Charred_Melee_Dyrnwyn" }, Scale = 1f,
                Tint = Color.white, Key = "reto", Name = "Lord Reto",
                Title = "the ashen lord",
                Hildir = true, Health = 35000f, Kd = 1.1f, Native = 181, Biome = Theme.Ash
            }
        };

        /// <summary>
        /// Donor drop lists copied per boss id before the template's own drops are replaced; Hildir
        /// bosses get an empty list, so nothing is re-rolled for them.
        /// </summary>
        private static readonly Dictionary<string, List<CharacterDrop.Drop>> donorDrops =
            new Dictionary<string, List<CharacterDrop.Drop>>();

        /// <summary>
        /// Map biome to floor number. Meadows maps to floor 8, the Antlered Echo, and a biome
        /// absent here has no map boss.
        /// </summary>
        private static readonly Dictionary<Theme, int> MapFloor = new Dictionary<Theme, int>
        {
            { Theme.Meadows, 8 }, { Theme.Forest, 1 }, { Theme.Swamp, 2 },
            { Theme.Mountain, 3 }, { Theme.Plains, 4 }, { Theme.Mist, 5 },
            { Theme.Ash, 6 }, { Theme.North, 7 }
        };

        /// <summary>
        /// Case-insensitive name fragments: a default item whose name contains any of them is
        /// dropped from the boss's attacks, unless it is a worn item.
        /// </summary>
        private static readonly string[] Unfit =
        {
            "root", "spawn", "summon", "call", "fly", "takeoff", "land", "phase", "taunt", "meteor", "teleport"
        };

        /// <summary>
        /// Built templates by floor. A missing key or a destroyed object means that boss counts as
        /// unavailable.
        /// </summary>
        private static readonly Dictionary<int, GameObject> made = new Dictionary<int, GameObject>();
        /// <summary>
        /// Inactive, scene-persistent parent for the templates and the scaled item copies; Make
        /// creates it on first use.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Scaled weapon copies keyed by their new name, looked up by the ItemDrop.Awake patch.
        /// </summary>
        private static readonly Dictionary<string, GameObject> copies = new Dictionary<string, GameObject>();
        /// <summary>
        /// Running count of loot entries rolled by NoDrops, not the number of items dropped.
        /// </summary>
        public static int DonorDropped;

        internal static IEnumerable<string> AllIds()
        {
            // Every defined id, whether or not its template was built.
            return Defs.Select(d => d.Id);
        }

        /// <summary>Готовые к бою боссы комнаты: по окончанию её id – Хильдировы, иначе босс этажа карты.</summary>
        public static string[] RoomBosses(string roomId, Theme biome)
        {
            // A room id suffix takes precedence over the biome. A matched Hildir room whose
            // template is missing yields an empty array, not the map boss.
            if (!string.IsNullOrEmpty(roomId))
            {
                if (roomId.EndsWith("_Brenna", StringComparison.Ordinal))
                {
                    return Ready("PoV_HallsBoss_Brenna");
                }
                if (roomId.EndsWith("_Geirrhafa", StringComparison.Ordinal))
                {
                    return Ready("PoV_HallsBoss_Geirrhafa");
                }
                if (roomId.EndsWith("_ZilThungr", StringComparison.Ordinal))
                {
                    // Both brothers, Thungr first, or only those whose templates exist.
                    return Ready("PoV_HallsBoss_Thungr", "PoV_HallsBoss_Zil");
                }
                if (roomId.EndsWith("_Reto", StringComparison.Ordinal))
                {
                    return Ready("PoV_HallsBoss_Reto");
                }
            }
            // No suffix matched: the map's floor boss, or an empty array when the biome has none.
            string map = MapBoss(biome);
            return map == null ? new string[0] : new[] { map };
        }

        private static string[] Ready(params string[] ids)
        {
            // Keeps the caller's order and drops ids whose template was never built or has been
            // destroyed; e.g. Ready("A", "B") with only B built returns ["B"].
            return ids.Where(id => Defs.Any(d => d.Id == id && made.ContainsKey(d.Floor) && made[d.Floor] != null)).ToArray();
        }

        /// <summary>Исходный вид босса; для Хильдировых и неизвестных – сам id.</summary>
        public static string DonorOf(string id)
        {
            Def d = Defs.FirstOrDefault(x => x.Id == id);
            // Hildir bosses are their own kind, so their id comes back unchanged; others give
            // their first donor, e.g. PoV_HallsBoss3 gives "Dragon".
            return d == null || d.Hildir ? id : d.From[0];
        }

        public static bool IsHildir(string id)
        {
            return Defs.Any(x => x.Id == id && x.Hildir);
        }

        public static string SourceOf(string id)
        {
            Def d = Defs.FirstOrDefault(x => x.Id == id);
            // Unlike DonorOf, this returns the first donor for Hildir bosses too, and null for
            // unknown ids.
            return d == null ? null : d.From[0];
        }

        /// <summary>Собственный уровень босса: у Хильдировых – заданный, у прочих – по биому этажа или исходного вида.</summary>
        public static int NativeOf(string id)
        {
            Def d = Defs.FirstOrDefault(x => x.Id == id);
            if (d == null)
            {
                return 0;
            }
            // Hildir bosses use their fixed level, e.g. Reto is 181.
            if (d.Hildir)
            {
                return d.Native;
            }
            // Floor bosses take the level of the biome their floor maps to, at least 1; e.g. floor
            // 2 maps to Swamp and uses BiomeLevels for that biome.
            foreach (KeyValuePair<Theme, int> f in MapFloor)
            {
                if (f.Value == d.Floor)
                {
                    return UnityEngine.Mathf.Max(1, BiomeLevels.Of(HallsDefs.BiomeOf(f.Key)));
                }
            }
            // For a floor not in MapFloor, the level comes from the biome listed for the first
            // donor in CreatureLevels.Bosses, at least 1.
            foreach (System.ValueTuple<string, string, Heightmap.Biome> q in CreatureLevels.Bosses)
            {
                if (q.Item1 == d.From[0])
                {
                    return UnityEngine.Mathf.Max(1, BiomeLevels.Of(q.Item3));
                }
            }
            return 0;
        }

        /// <summary>Множитель урона босса.</summary>
        public static float DamageFactor(string id)
        {
            Def d = Defs.FirstOrDefault(x => x.Id == id);
            return d == null ? 1f : d.Kd;
        }

        public static string MapBoss(Theme biome)
        {
            int floor;
            // A biome missing from MapFloor gives null, as does a floor whose template was not
            // built or was destroyed.
            if (!MapFloor.TryGetValue(biome, out floor))
            {
                return null;
            }
            Def d = Defs.FirstOrDefault(x => x.Floor == floor);
            return d == null || !made.ContainsKey(d.Floor) || made[d.Floor] == null ? null : d.Id;
        }

        /// <summary>Итоговый размер босса.</summary>
        public static float ScaleOf(string id)
        {
            Def d = Defs.FirstOrDefault(x => x.Id == id);
            return d == null ? 1f : SizeOf(d);
        }

        /// <summary>Размер босса: от <see cref="Def.Scale"/> до единицы по настройке «halls.boss-scale».</summary>
        private static float SizeOf(Def d)
        {
            // Example: Scale 0.4 with the setting at 0.5 gives 0.7. A setting of 0 gives 0.4, and
            // any setting of 1 or more gives 1, because the setting is clamped to 0–1.
            return UnityEngine.Mathf.Lerp(d.Scale, 1f, UnityEngine.Mathf.Clamp01(Tunables.Of("halls.boss-scale")));
        }

        /// <summary>Префаб босса этажа.</summary>
        public static string Prefab(int floor)
        {
            // The floor is clamped to 1–7, so 0 resolves to floor 1 and 8 or more to floor 7.
            Def d = Defs.FirstOrDefault(x => x.Floor == UnityEngine.Mathf.Clamp(floor, 1, 7));
            return d == null || !made.ContainsKey(d.Floor) ? null : d.Id;
        }

        public static bool Is(Character c)
        {
            // Matches every definition, Hildir ones included, since all ids share this prefix.
            return c != null && Utils.GetPrefabName(c.gameObject).StartsWith("PoV_HallsBoss", StringComparison.Ordinal);
        }

        public static string Title(Character c)
        {
            // A null character or a prefab that is not a halls boss gets an empty title.
            string name = c == null ? "" : Utils.GetPrefabName(c.gameObject);
            Def d = Defs.FirstOrDefault(x => x.Id == name);
            return d == null ? "" : L.Id("enc.halls." + d.Key + ".title", d.Title);
        }

        private static GameObject Make(ZNetScene scene, Def d)
        {
            GameObject src = null;
            // The first donor name found in the scene is used; if none is found the result is
            // null, and Register then skips this boss.
            foreach (string from in d.From)
            {
                src = scene.GetPrefab(from);
                if (src != null)
                {
                    break;
                }
            }
            if (src == null)
            {
                return null;
            }
            // The shelf is created once, inactive and kept across scene loads, so templates placed
            // under it stay inactive and survive reloads.
            if (shelf == null)
            {
                GameObject shelfGo = new GameObject("PoV_HallsBoss_Templates");
                shelfGo.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelfGo);
                shelf = shelfGo.transform;
            }
            // Cloned under the inactive shelf, so the template's components do not Awake here.
            GameObject go = UnityEngine.Object.Instantiate(src, shelf, false);
            go.name = d.Id;
            CharacterDrop cd = src.GetComponent<CharacterDrop>();
            // Donor loot is captured from the source before the clone's drop list is replaced
            // further down.
            donorDrops[d.Id] = d.Hildir || cd == null ? new List<CharacterDrop.Drop>() : new List<CharacterDrop.Drop>(cd.m_drops);
            EnemyDifficulty.Kin(d.Id, src.name);
            // Scaled relative to the donor's own scale; e.g. a donor scale of 1.2 at size 0.5
            // gives 0.6.
            go.transform.localScale = src.transform.localScale * SizeOf(d);

            Character c = go.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = L.Id("enc.halls." + d.Key, d.Name);
                // Both are emptied, so killing or fighting the copy sets no global key and raises
                // no boss event.
                c.m_defeatSetGlobalKey = "";
                c.m_bossEvent = "";
                // Only Hildir bosses are flagged as bosses; a Health of 0 would keep the donor's
                // health.
                if (d.Hildir)
                {
                    c.m_boss = true;
                    if (d.Health > 0f)
                    {
                        c.m_health = d.Health;
                    }
                }
                // Death effects that spawn a Character or a Ragdoll are removed. A
                // corpse-destruction burst, medium preferred over small, is appended in their
                // place, so no body or ragdoll is left behind.
                List<EffectList.EffectData> fx = new List<EffectList.EffectData>();
                foreach (EffectList.EffectData e in c.m_deathEffects.m_effectPrefabs)
                {
                    if (e?.m_prefab != null && e.m_prefab.GetComponent<Character>() == null && e.m_prefab.GetComponent<Ragdoll>() == null)
                    {
                        fx.Add(e);
                    }
                }
                GameObject boom = scene.GetPrefab("vfx_corpse_destruction_medium") ?? scene.GetPrefab("vfx_corpse_destruction_small");
                if (boom != null)
                {
                    fx.Add(new EffectList.EffectData { m_prefab = boom, m_enabled = true, m_scale = true, m_inheritParentScale = true });
                }
                c.m_deathEffects.m_effectPrefabs = fx.ToArray();
            }
            // Spawn, death and alert messages are blanked.
            BaseAI keepHome = go.GetComponent<BaseAI>();
            if (keepHome != null)
            {
                keepHome.m_spawnMessage = "";
                keepHome.m_deathMessage = "";
                keepHome.m_alertedMessage = "";
            }
            BaseAI ground = go.GetComponent<BaseAI>();
            if (ground != null)
            {
                // Flight is disabled: no random flying, no take-off and always landing, with the
                // Character also marked non-flying, so flying donors such as the Dragon stay on
                // the ground.
                ground.m_randomFly = false;
                ground.m_chanceToTakeoff = 0f;
                ground.m_chanceToLand = 1f;
            }
            if (c != null)
            {
                c.m_flying = false;
            }
            Humanoid humanoid = go.GetComponent<Humanoid>();
            if (humanoid != null && humanoid.m_defaultItems != null)
            {
                // Worn items are always kept, and other items only if free of Unfit fragments.
                // Then all worn items come first, followed by the first 3 attacks (6 for Hildir).
                // Example: helmet, bite, summon_adds, stomp, slam, swipe becomes helmet, bite,
                // stomp, slam.
                GameObject[] kept = humanoid.m_defaultItems
                    .Where(i => i != null && (Worn(i) || !Unfit.Any(u => i.name.IndexOf(u, StringComparison.OrdinalIgnoreCase) >= 0))).ToArray();
                kept = kept.Where(Worn).Concat(kept.Where(i => !Worn(i)).Take(d.Hildir ? 6 : 3)).ToArray();
                // If filtering leaves nothing, the donor's full list is kept.
                if (kept.Length > 0)
                {
                    humanoid.m_defaultItems = kept;
                }
                // Each item then passes through ScaledAttack, which may swap in a shrunken copy.
                humanoid.m_defaultItems = humanoid.m_defaultItems.Select(i => ScaledAttack(i, d)).ToArray();
            }
            // Bosses under 0.75 size that use one of the large agent types listed here, two of
            // them given only by number, switch to TrollSize pathfinding.
            if (ground != null && SizeOf(d) < 0.75f)
            {
                if (ground.m_pathAgentType == Pathfinding.AgentType.HugeSize || ground.m_pathAgentType == Pathfinding.AgentType.HorseSize
                    || ground.m_pathAgentType == (Pathfinding.AgentType)13 || ground.m_pathAgentType == (Pathfinding.AgentType)12
                    || ground.m_pathAgentType == Pathfinding.AgentType.GoblinBruteSize)
                {
                    ground.m_pathAgentType = Pathfinding.AgentType.TrollSize;
                }
            }
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                // The template's own loot is emptied; NoDrops rolls from donorDrops instead.
                drop.m_drops = new List<CharacterDrop.Drop>();
            }
            // Boss stones anywhere under the clone, inactive ones included, are removed at once.
            foreach (BossStone stone in go.GetComponentsInChildren<BossStone>(true))
            {
                UnityEngine.Object.DestroyImmediate(stone);
            }
            // Хильдировы боссы остаются в родных цветах.
            if (!d.Hildir)
            {
                Tint(go, d.Tint);
            }
            // The light sits 2 units above the pivot in the boss's scaled local space. Its range
            // grows as the boss shrinks: size 1 gives 11, size 0.4 gives 27.5, and anything under
            // 0.3 is treated as 0.3, giving about 36.7.
            GameObject glow = new GameObject("PoV_glow");
            glow.transform.SetParent(go.transform, false);
            glow.transform.localPosition = Vector3.up * 2f;
            Light l = glow.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = d.Tint;
            l.range = 11f / UnityEngine.Mathf.Max(0.3f, SizeOf(d));
            l.intensity = 1.17f;
            l.shadows = LightShadows.None;
            Plugin.Log?.LogInfo($"[Чертоги] босс этажа {d.Floor}: {d.Id} из {src.name}, атаки: {(humanoid != null ? string.Join(", ", humanoid.m_defaultItems.Select(i => i.name)) : "-")}");
            return go;
        }

        private static bool Worn(GameObject item)
        {
            // A null item or a missing ItemDrop or item data yields a null type, which counts as
            // not worn.
            ItemDrop.ItemData.ItemType? t = item == null ? null : item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Shoulder
                || t == ItemDrop.ItemData.ItemType.Customization || t == ItemDrop.ItemData.ItemType.Utility
                || t == ItemDrop.ItemData.ItemType.Trinket;
        }

        /// <summary>Копия предмета с радиусом атаки по размеру босса.</summary>
        private static GameObject ScaledAttack(GameObject item, Def d)
        {
            // Null objects, non-items and worn gear come back unchanged.
            if (item == null || item.GetComponent<ItemDrop>() == null || Worn(item))
            {
                return item;
            }
            // Example: size 0.4 gives f 0.5, so an AI range of 4 becomes 2.5 (its floor) and an
            // attack range of 3 becomes 1.8 (its floor). Sizes of 0.8 or more give f 1 and reuse
            // the original item.
            float f = UnityEngine.Mathf.Clamp(SizeOf(d) * 1.25f, 0.4f, 1f);
            if (f >= 0.999f)
            {
                return item;
            }
            // The copy goes under the inactive shelf and is named "<item>_<boss id>", which is the
            // prefab name the ItemDrop patch looks up.
            GameObject copy = UnityEngine.Object.Instantiate(item, shelf, false);
            copy.name = item.name + "_" + d.Id;
            copies[copy.name] = copy;
            ItemDrop.ItemData.SharedData s = copy.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_aiAttackRange = UnityEngine.Mathf.Max(2.5f, s.m_aiAttackRange * f);
            s.m_aiAttackRangeMin *= f;
            if (s.m_attack != null)
            {
                s.m_attack.m_attackRange = UnityEngine.Mathf.Max(1.8f, s.m_attack.m_attackRange * f);
                s.m_attack.m_attackHeight *= f;
                s.m_attack.m_attackOffset *= f;
                s.m_attack.m_attackRayWidth *= f;
            }
            if (s.m_secondaryAttack != null)
            {
                s.m_secondaryAttack.m_attackRange = UnityEngine.Mathf.Max(1.8f, s.m_secondaryAttack.m_attackRange * f);
                s.m_secondaryAttack.m_attackHeight *= f;
                s.m_secondaryAttack.m_attackOffset *= f;
            }
            return copy;
        }

        private static void Tint(GameObject go, Color tint)
        {
            // Particle, line and trail renderers keep their original materials.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
                {
                    continue;
                }
                // Every material is duplicated, so the donor's shared materials stay unchanged;
                // null slots stay null in the new array.
                Material[] sharedArr = r.sharedMaterials;
                Material[] mine = new Material[sharedArr.Length];
                for (int i = 0; i < sharedArr.Length; i++)
                {
                    if (sharedArr[i] == null)
                    {
                        continue;
                    }
                    Material m = new Material(sharedArr[i]) { name = sharedArr[i].name + " (halls)" };
                    // A material whose shader is unsupported on this platform falls back to
                    // Standard when that shader can be found.
                    if (m.shader != null && !m.shader.isSupported)
                    {
                        Shader std = Shader.Find("Standard");
                        if (std != null)
                        {
                            m.shader = std;
                        }
                    }
                    if (m.HasProperty("_Color"))
                    {
                        // The base colour moves 45% toward the tint; e.g. white with tint (1, 0.6,
                        // 0.25) becomes about (1, 0.82, 0.66).
                        m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), tint, 0.45f));
                    }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        // Emission is replaced by the tint at 90%, not blended, and the emission
                        // keyword is switched on.
                        m.SetColor("_EmissionColor", tint * 0.9f);
                        m.EnableKeyword("_EMISSION");
                    }
                    mine[i] = m;
                }
                r.sharedMaterials = mine;
            }
        }

        public static bool InRoomMap(Character c)
        {
            ZNetView nview = c == null ? null : c.m_nview;
            // A character counts as being in a room map when its ZDO carries a non-empty
            // "pt.hmap.run" string; a missing or invalid net view gives false.
            return nview != null && nview.IsValid() && nview.GetZDO().GetString("pt.hmap.run", "").Length > 0;
        }

        /// <summary>Создание и регистрация префабов боссов.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register
        {
            /// <summary>
            /// Priority 200 is Harmony's Low, so this postfix runs after normal-priority postfixes
            /// on ZNetScene.Awake.
            /// </summary>
            [HarmonyPriority(200)]
            private static void Postfix(ZNetScene __instance)
            {
                foreach (Def d in Defs)
                {
                    try
                    {
                        GameObject go;
                        // Templates persist on the shelf, so each is built once and only
                        // re-registered on later Awake calls; a destroyed one is rebuilt.
                        if (!made.TryGetValue(d.Floor, out go) || go == null)
                        {
                            go = Make(__instance, d);
                            if (go == null)
                            {
                                // With no donor found, the boss is skipped and its floor stays out
                                // of `made`.
                                continue;
                            }
                            made[d.Floor] = go;
                        }
                        Content.Prefab(go);
                    }
                    catch (Exception ex)
                    {
                        // Failures are caught per boss, so one failed template does not stop the
                        // others.
                        Plugin.Log?.LogWarning($"[Чертоги] босс этажа {d.Floor}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>Копиям оружия боссов – их же префаб в качестве m_dropPrefab.</summary>
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class CopyPrefab
        {
            private static void Postfix(ItemDrop __instance)
            {
                // Acts only once copies exist, and only on item instances that have no drop prefab
                // yet.
                if (copies.Count == 0 || __instance == null || __instance.m_itemData == null
                    || __instance.m_itemData.m_dropPrefab != null)
                {
                    return;
                }
                GameObject copy;
                // Instances of a scaled copy get that copy as their drop prefab, found by prefab
                // name.
                if (copies.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out copy))
                {
                    __instance.m_itemData.m_dropPrefab = copy;
                }
            }
        }

        /// <summary>Добыча исходного вида боссу, павшему на карте.</summary>
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static class NoDrops
        {
            private static void Prefix(CharacterDrop __instance)
            {
                // Empties the drop list of any halls boss before the game rolls its loot, wherever
                // the boss dies.
                if (Is(__instance != null ? __instance.GetComponent<Character>() : null))
                {
                    __instance.m_drops?.Clear();
                }
            }

            private static void Postfix(CharacterDrop __instance)
            {
                try
                {
                    Character c = __instance != null ? __instance.GetComponent<Character>() : null;
                    // Donor loot is rolled only in room maps and only by the owner of the
                    // character's net view.
                    if (!Is(c) || !InRoomMap(c) || !c.m_nview.IsOwner())
                    {
                        return;
                    }
                    List<CharacterDrop.Drop> drops;
                    // Hildir bosses and donors without loot have empty lists and stop here.
                    if (!donorDrops.TryGetValue(Utils.GetPrefabName(c.gameObject), out drops) || drops.Count == 0)
                    {
                        return;
                    }
                    List<KeyValuePair<GameObject, int>> rolled = new List<KeyValuePair<GameObject, int>>();
                    foreach (CharacterDrop.Drop d in drops)
                    {
                        // Each entry is rolled independently and skipped when Random.value exceeds
                        // its chance; e.g. chance 0.25 drops in about a quarter of kills.
                        if (d == null || d.m_prefab == null || UnityEngine.Random.value > d.m_chance)
                        {
                            continue;
                        }
                        // The integer Range excludes its upper bound, so the amount falls in
                        // min..max inclusive; e.g. 1 and 3 give 1–3, and a max below min gives
                        // exactly min.
                        int n = UnityEngine.Random.Range(d.m_amountMin, UnityEngine.Mathf.Max(d.m_amountMin, d.m_amountMax) + 1);
                        if (d.m_onePerPlayer)
                        {
                            // One-per-player entries ignore the range and drop one per connected
                            // player, at least 1.
                            n = UnityEngine.Mathf.Max(1, ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1);
                        }
                        if (n > 0)
                        {
                            rolled.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
                        }
                    }
                    if (rolled.Count > 0)
                    {
                        // All rolled items drop together 0.75 above the centre point, spread over
                        // 0.5.
                        CharacterDrop.DropItems(rolled, c.GetCenterPoint() + Vector3.up * 0.75f, 0.5f, false);
                    }
                    // Adds the number of rolled entries, not item counts, and only after a kill
                    // that reached this point.
                    DonorDropped += rolled.Count;
                }
                catch (Exception ex)
                {
                    // Errors are reported through LogOnce instead of escaping the patch.
                    LogOnce.Say("[Чертоги/карты]", "добыча донора: " + ex.Message, true);
                }
            }
        }
    }
}
