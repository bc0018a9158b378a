/*
 * Builds two summonable golem bosses and the world altars that call them. Prefab clones the game's
 * StoneGolem into an inactive template with scaled weapons, reskinned materials and an added Boss
 * component; Summon places a copy beside an altar and writes the altar's position into its ZDO as
 * its home. On the owning client, each Boss runs a once-per-boss stone phase (wind-up, stone,
 * servant waves), spike casts and the leave-when-abandoned checks, all through ZDO keys that every
 * client reads to show stone, the dome and the exit countdown. Altar has the server scatter
 * persistent altar ZDOs once per world from the seed, record them as world keys and merge
 * duplicates; its Stand component takes shards and blood runes and summons. Harmony patches
 * register the prefabs, freeze stone AI, turn pickaxe hits into flat damage, drop servant loot and
 * reset per-world flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PassiveTree;

namespace PassiveTree
{
    // Two summoned world bosses built on the stone golem. Below a share of their
    // health they turn to stone, where only a pickaxe bites, and call servants
    // out of their biome; every so often they cast spikes across their arena.
    public static class MonolithBoss
    {
        public const int Offering = 5;

        /// <summary>
        /// Fixed data for one boss: prefab name, ZDO and key stem, texture prefix, item prefab
        /// names, tunable prefix, native level, roster entry and glow colour.
        /// </summary>
        public sealed class Def
        {
            public string Name, Key, Skin, Essence, Visage, Knob;
            public int Native;
            public BossRoster.Boss Roster;
            public Color Glow;
            /// <summary>
            /// If the "&lt;Knob&gt;-level" tunable rounds to a positive value it replaces the altar
            /// level. For example, a setting of 0 with altar level 4 gives Max(1, 4) = 4, and a
            /// setting of 12 gives 12; CreatureLevels.WorldShift is added after the floor of 1, so
            /// the result can still fall below 1 when the shift is negative.
            /// </summary>
            public int LevelAt(int altar)
            {
                int set = Mathf.RoundToInt(Tunables.Of(Knob + "-level"));
                return Mathf.Max(1, set > 0 ? set : altar) + CreatureLevels.WorldShift;
            }

            /// <summary>
            /// Looks the name up under "monolith-boss.&lt;Key&gt;.name" and passes the roster name
            /// as the second argument, the same pattern used for default texts elsewhere here.
            /// </summary>
            public string Title { get { return L.Id("monolith-boss." + Key + ".name", Roster.Name); } }
            /// <summary>The global key its death sets: "defeated_" + Key.</summary>
            public string DefeatKey { get { return "defeated_" + Key; } }
            /// <summary>Shards of this boss an altar needs to call it (Altar.Stand.MaxBlood).</summary>
            public int Need { get { return Altar.Stand.MaxBlood; } }
        }

        /// <summary>
        /// The cyan boss; its servants come from the biome of its home and use the plain wake-up
        /// effect.
        /// </summary>
        public static readonly Def Rungard = new Def
        {
            Name = "PT_Rungard", Key = "rungard", Skin = "rungard",
            Essence = "PT_EssenceOfRungard", Visage = "PT_FirstWardenVisage",
            Knob = "monolith-boss.rungard", Native = 77, Roster = BossRoster.Rungard,
            Glow = new Color(0.080f, 0.850f, 1.000f),
        };

        /// <summary>
        /// The red boss; Call and Spikes compare against this instance to pick Mistlands servants,
        /// reddened effects and the other spike variant.
        /// </summary>
        public static readonly Def Morgrim = new Def
        {
            Name = "PT_Morgrim", Key = "morgrim", Skin = "morgrim",
            Essence = "PT_EssenceOfMorgrim", Visage = "PT_CorruptedWardenVisage",
            Knob = "monolith-boss.morgrim", Native = 97, Roster = BossRoster.Morgrim,
            Glow = new Color(1.000f, 0.035f, 0.018f),
        };

        /// <summary>The Looking-Glass's boss (Encounters.Mirror.MirrorBoss); it is not a golem, so it stays out of All.</summary>
        public static readonly Def Reflection = new Def
        {
            Name = "PoV_MirrorBoss", Key = "reflection",
            Essence = "PT_EssenceOfTheReflection", Visage = "PT_ReflectionVisage",
            Roster = BossRoster.Reflection,
        };

        /// <summary>
        /// Only these two defs are matched by Of, registered on ZNetScene.Awake, accepted as shards
        /// by altars and listed by ShardDef, so Reflection never goes through any of those paths.
        /// </summary>
        public static readonly Def[] All = { Rungard, Morgrim };

        /// <summary>
        /// Matches on the prefab name of the instance. Only clones built by Prefab carry these
        /// names, so any other character, or a null one, gives null.
        /// </summary>
        public static Def Of(Character c)
        {
            if (c == null) return null;
            string n = Utils.GetPrefabName(c.gameObject);
            foreach (Def d in All) if (d.Name == n) return d;
            return null;
        }

        private static Transform shelf;
        /// <summary>
        /// A single inactive parent kept across scene loads. Objects instantiated under it are
        /// inactive in the hierarchy, so template bosses, weapons and altar models keep their
        /// component Awake calls from running until a live copy is made.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf == null)
            {
                GameObject o = new GameObject("PT_MonolithBoss_Template");
                o.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(o);
                shelf = o.transform;
            }
            return shelf;
        }

        /// <summary>
        /// The boss's size factor. It also scales weapon reach and attack height, and the stone
        /// dust effect.
        /// </summary>
        private const float Size = 1.30f;
        /// <summary>
        /// Per-def cache of the built template, so each ZNetScene.Awake re-registers the same
        /// object and does not clone the golem again.
        /// </summary>
        private static readonly Dictionary<Def, GameObject> made = new Dictionary<Def, GameObject>();
        /// <summary>
        /// Set once Retro has run for the loaded world; the ZoneSystem.Start patch clears it.
        /// </summary>
        private static bool retro;
        private static Sprite altarPin;
        /// <summary>
        /// Lets AltarPin try to load the sprite only once, even when both loads fail and the cached
        /// value stays null.
        /// </summary>
        private static bool altarPinTried;

        /// <summary>
        /// Returns null until ZNetScene exists or when StoneGolem is missing or has no Character.
        /// In those cases nothing is cached, so a later call tries again. A cached template is
        /// passed to Content.Prefab again on every call.
        /// </summary>
        public static GameObject Prefab(Def d)
        {
            if (made.TryGetValue(d, out GameObject have) && have != null) { Content.Prefab(have); return have; }
            ZNetScene zns = ZNetScene.instance;
            if (zns == null) return null;
            GameObject template = zns.GetPrefab("StoneGolem");
            if (template == null || template.GetComponent<Character>() == null) return null;

            // Cloned under the shelf so the template stays inactive and never acts as a creature
            // itself.
            GameObject go = UnityEngine.Object.Instantiate(template, Shelf());
            go.name = d.Name;
            go.transform.localScale *= Size;
            Character c = go.GetComponent<Character>();
            c.m_name = d.Title;
            c.m_boss = true;
            // Empty strings leave out the boss event and dream cinematic the golem would otherwise
            // trigger.
            c.m_bossEvent = "";
            // The same string DefeatKey builds, set as the character's defeat global key.
            c.m_defeatSetGlobalKey = "defeated_" + d.Key;
            c.m_dreamCinematic = "";
            // Base health comes straight from the "<Knob>-health" tunable; levels and
            // EnemyDifficulty change it later in Summon.
            c.m_health = Tunables.Of(d.Knob + "-health");
            // Starts in the flesh state. Turn swaps between Flesh and Ward as the stone comes and
            // goes.
            c.m_damageModifiers = Flesh;
            MonsterAI ai = go.GetComponent<MonsterAI>();
            // A summoned boss is awake at once and does not despawn when day comes.
            if (ai != null) { ai.m_sleeping = false; ai.m_despawnInDay = false; }
            // Its own copies of the golem's weapons, scaled by the boss's damage knob.
            Humanoid hu = go.GetComponent<Humanoid>();
            // Each weapon with damage in the golem's random sets is cloned so scaling stays on the
            // boss's own copies. Items without an ItemDrop or without damage are left as they are.
            if (hu != null && hu.m_randomSets != null)
            {
                float scale = Tunables.Of(d.Knob + "-damage");
                foreach (Humanoid.ItemSet set in hu.m_randomSets)
                {
                    if (set?.m_items == null) continue;
                    for (int i = 0; i < set.m_items.Length; i++)
                    {
                        GameObject it = set.m_items[i];
                        ItemDrop id = it != null ? it.GetComponent<ItemDrop>() : null;
                        if (id == null || id.m_itemData.m_shared.m_damages.GetTotalDamage() <= 0f) continue;
                        GameObject wpn = UnityEngine.Object.Instantiate(it, Shelf());
                        wpn.name = d.Name + "_" + it.name;
                        ItemDrop.ItemData.SharedData s = wpn.GetComponent<ItemDrop>().m_itemData.m_shared;
                        // Multiplies every damage type by the "<Knob>-damage" tunable; at 1.5, a
                        // weapon with 40 blunt ends with 60.
                        s.m_damages.Modify(scale);
                        // The model is bigger, the reach has to be too.
                        s.m_aiAttackRange *= Size;
                        s.m_aiAttackRangeMin *= Size;
                        if (s.m_attack != null) { s.m_attack.m_attackRange *= Size; s.m_attack.m_attackHeight *= Size; }
                        // The clone names itself as its drop prefab, so item data made from it
                        // points at the scaled weapon.
                        wpn.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = wpn;
                        Content.Item(wpn);
                        // The slot in the clone's set now holds the scaled weapon, so a live boss
                        // equips that one.
                        set.m_items[i] = wpn;
                    }
                }
            }
            CharacterDrop drop = go.GetComponent<CharacterDrop>();
            // An empty drop list, so a killed boss drops nothing through CharacterDrop.
            if (drop != null) drop.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
            // Added to the template so every summoned copy carries its own Boss component.
            go.AddComponent<Boss>();
            Skin(go, d);
            Content.Prefab(go);
            made[d] = go;
            return go;
        }

        // The stone golem's two textures swapped for each boss's own albedo and emission.
        private static void Skin(GameObject go, Def d)
        {
            // A headless server never draws, so it keeps the golem's materials. The replacement is
            // one new material per source material, cached in copies, so renderers that share a
            // source material also share its replacement.
            if (Env.Headless) return;
            (string from, string to)[] files = { ("Golem_d", "golem"), ("GolemExtraparts_d", "golem-parts") };
            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    // A slot is only considered when its material has a _MainTex texture; slots
                    // with no material or texture stay as they are.
                    Texture t = src != null && src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
                    if (t == null) continue;
                    foreach (var f in files)
                    {
                        // Matching goes by the texture's name, so a slot whose texture has any
                        // other name keeps its material.
                        if (t.name != f.from) continue;
                        if (!copies.TryGetValue(src, out Material m))
                        {
                            Texture2D a = BlightLook.Load("PassiveTree.monolith-boss." + d.Skin + "-" + f.to + "-albedo.png", false, t as Texture2D);
                            Texture2D e = BlightLook.Load("PassiveTree.monolith-boss." + d.Skin + "-" + f.to + "-emission-color.png", true, t as Texture2D);
                            // Without an albedo the swap for this slot is abandoned and the slot
                            // keeps the golem's material. Nothing is cached, so the next slot with
                            // the same source loads again.
                            if (a == null) break;
                            m = new Material(src) { name = d.Name + "_" + src.name };
                            m.SetTexture("_MainTex", a);
                            // The emission texture is set on whichever of the two emission map
                            // names the shader has; without an emission file the copy keeps its
                            // source's maps.
                            if (e != null)
                                foreach (string p in new[] { "_EmissionMap", "_EmissiveTex" })
                                    if (m.HasProperty(p)) m.SetTexture(p, e);
                            // The emission is forced on at 2.2 times white, so the boss glows
                            // whatever the source material had.
                            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white * 2.2f);
                            m.EnableKeyword("_EMISSION");
                            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                            copies[src] = m;
                        }
                        mats[i] = m; changed = true;
                    }
                }
                // The changed array is assigned back, since sharedMaterials hands out a copy of
                // the renderer's array.
                if (changed) r.sharedMaterials = mats;
            }
            // Logs how many replacement materials were made; 0 means no texture matched or no
            // albedo loaded.
            Plugin.Log?.LogInfo($"[MonolithBoss] {d.Name} skin: {copies.Count} materials");
        }

        /// <summary>
        /// A new modifier set on every read, so no caller can change a shared instance. Everything
        /// takes normal damage except chop, which is ignored.
        /// </summary>
        private static HitData.DamageModifiers Flesh
        {
            get
            {
                HitData.DamageModifiers m = new HitData.DamageModifiers();
                m.m_blunt = m.m_slash = m.m_pierce = HitData.DamageModifier.Normal;
                m.m_chop = HitData.DamageModifier.Ignore;
                m.m_pickaxe = HitData.DamageModifier.Normal;
                m.m_fire = m.m_frost = m.m_lightning = m.m_poison = m.m_spirit = HitData.DamageModifier.Normal;
                return m;
            }
        }

        /// <summary>
        /// The stone state: every listed type is immune except pickaxe. PickaxeOnStone rewrites
        /// pickaxe hits before any of these apply.
        /// </summary>
        private static HitData.DamageModifiers Ward
        {
            get
            {
                HitData.DamageModifiers m = new HitData.DamageModifiers();
                m.m_blunt = m.m_slash = m.m_pierce = m.m_chop = HitData.DamageModifier.Immune;
                m.m_pickaxe = HitData.DamageModifier.VeryWeak;   // only a pickaxe bites stone
                m.m_fire = m.m_frost = m.m_lightning = m.m_poison = m.m_spirit = HitData.DamageModifier.Immune;
                return m;
            }
        }

        /// <summary>
        /// ZDO keys the boss and its servants share between clients. HomeKey holds the altar
        /// position, StoneUntilKey a BlightMist.Now time when the stone ends, and MinionKey marks a
        /// servant.
        /// </summary>
        private static readonly int HomeKey = "pt_boss_home".GetStableHashCode();
        private static readonly int StoneUntilKey = "pt_boss_stone_until".GetStableHashCode();
        private static readonly int MinionKey = "pt_boss_minion".GetStableHashCode();

        /// <summary>
        /// True when any living character built from a Def stands within 120 m of the point; Offer
        /// uses it so one altar cannot call a second boss.
        /// </summary>
        private static bool Alive(Vector3 at)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || Of(c) == null) continue;
                if ((c.transform.position - at).sqrMagnitude < 120f * 120f) return true;
            }
            return false;
        }

        /// <summary>
        /// A level of 0 means the level is taken from the home's biome through Def.LevelAt. Returns
        /// null when the template cannot be built or the instance has no Character, destroying that
        /// instance.
        /// </summary>
        public static Character Summon(Def d, Vector3 at, Quaternion rot, Vector3 home, int level = 0)
        {
            GameObject prefab = Prefab(d);
            if (prefab == null) return null;
            // Sets the spawn height 0.3 m above the solid ground when the zone system reports it,
            // so the boss does not appear inside the terrain.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h)) at.y = h + 0.3f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, rot);
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null) { if (go != null) UnityEngine.Object.Destroy(go); return null; }
            // The Boss component reads this position in Update; a home of exactly Vector3.zero
            // counts there as no home at all.
            if (c.m_nview != null && c.m_nview.IsValid()) c.m_nview.GetZDO().Set(HomeKey, home);
            // Without a world generator the home is taken to be Mountain. With a biome of level 5
            // and no level tunable, the boss gets level 5 plus the world shift.
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(home) : Heightmap.Biome.Mountain;
            CreatureLevels.Set(c, level > 0 ? level : d.LevelAt(BiomeLevels.Of(biome)), d.Native, true);
            EnemyDifficulty.Ensure(c);
            // Filled to the maximum after leveling and difficulty, since both change the maximum
            // health.
            c.SetHealth(c.GetMaxHealth());
            BaseAI ai = go.GetComponent<BaseAI>();
            if (ai != null) ai.SetAlerted(true);
            Fx("vfx_stonegolem_wakeup", at, 1.6f);
            Fx("sfx_stonegolem_wakeup", at, 1f);
            Fx("vfx_offering", at + Vector3.up, 1f);
            Plugin.Log?.LogInfo($"[MonolithBoss] {d.Name} summoned, level {CreatureLevels.Of(c)}, health {c.GetMaxHealth():0}");
            return c;
        }

        /// <summary>
        /// Effects are looked up by name through WaveFx; an unknown name does nothing. The instance
        /// is left to handle its own lifetime.
        /// </summary>
        internal static void Fx(string name, Vector3 at, float scale)
        {
            GameObject fx = WaveFx.Resolve(name);
            if (fx == null) return;
            GameObject o = UnityEngine.Object.Instantiate(fx, at, Quaternion.identity);
            if (scale != 1f) o.transform.localScale *= scale;
        }

        /// <summary>
        /// Runs after every ZNetScene.Awake, so each world load registers both boss templates and
        /// the altar prefab again. A failure is logged as a warning and does not stop the scene
        /// from starting.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register
        {
            private static void Postfix()
            {
                try
                {
                    foreach (Def d in MonolithBoss.All) MonolithBoss.Prefab(d);
                    MonolithBoss.Altar.Register();
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[MonolithBoss] " + e.Message); }
            }
        }

        // A pickaxe against the stone counts twice, as one flat hit.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class PickaxeOnStone
        {
            /// <summary>
            /// High priority so this rewrite comes before lower-priority prefixes on the same
            /// damage call. Only pickaxe-skill hits on a boss in stone are touched. Pickaxe,
            /// pierce, blunt and slash are summed and doubled into the generic m_damage field,
            /// which Ward does not list, and the other types are dropped. Thirty pickaxe and ten
            /// blunt become a flat 80.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || hit.m_skill != Skills.SkillType.Pickaxes || !Casting(__instance)) return;
                HitData.DamageTypes d = hit.m_damage;
                float p = (d.m_pickaxe + d.m_pierce + d.m_blunt + d.m_slash) * 2f;
                if (p <= 0f) return;
                hit.m_damage = new HitData.DamageTypes { m_damage = p };
            }
        }

        /// <summary>
        /// While its boss is in stone the monster's AI update is skipped, the character is stopped,
        /// and true is reported as the result.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Still
        {
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (!MonolithBoss.Casting(__instance.m_character)) return true;
                __instance.StopMoving();
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// The drop routine is skipped for characters marked as servants, so servants drop no loot.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static class NoMinionDrop
        {
            private static bool Prefix(CharacterDrop __instance)
            {
                return !MonolithBoss.IsMinion(__instance != null ? __instance.m_character : null);
            }
        }

        /// <summary>
        /// Only the local player's death is passed on. Each boss gets the call on every client, and
        /// PlayerFell itself acts only on the owner. The list is copied first because a call can
        /// lead to Leave, and errors are logged once under one key.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class LocalDeath
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    foreach (Boss b in Boss.All.ToArray()) if (b != null) b.PlayerFell();
                }
                catch (Exception e) { LogOnce.Say("boss-fell", "[MonolithBoss] death check: " + e.Message, true); }
            }
        }

        /// <summary>
        /// Clears the Retro flag on each world start, so earlier monolith victories are checked
        /// again in a newly loaded world.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class NewWorld
        {
            private static void Postfix() { MonolithBoss.retro = false; }
        }

        /// <summary>
        /// False for null, for a character without a valid view, and for any character whose ZDO
        /// lacks the servant flag.
        /// </summary>
        public static bool IsMinion(Character c)
        {
            ZNetView n = c != null ? c.m_nview : null;
            return n != null && n.IsValid() && n.GetZDO().GetBool(MinionKey, false);
        }

        /// <summary>
        /// Returns the local stone flag of the Boss whose character is c. Any other character, or
        /// an empty registry, gives false, so the patches above pass ordinary creatures through.
        /// </summary>
        private static bool Casting(Character c)
        {
            if (Boss.All.Count == 0 || c == null) return false;
            foreach (Boss b in Boss.All) if (b != null && b.Me == c) return b.Stone;
            return false;
        }

        /// <summary>
        /// Picks the first living boss with a Boss component within 80 m. The boss takes ownership
        /// here so it can write its state, and then casts spikes at once through SpikesAt. False
        /// when no boss qualifies.
        /// </summary>
        public static bool SpikesNow(Vector3 at)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || Of(c) == null) continue;
                if ((c.transform.position - at).sqrMagnitude > 80f * 80f) continue;
                Boss b = c.GetComponent<Boss>();
                if (b == null) continue;
                ZNetView z = c.m_nview;
                if (z != null && z.IsValid() && !z.IsOwner()) z.ClaimOwnership();
                b.SpikesAt(BlightMist.Now);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the stone on the first living boss within 80 m with a valid view, writing only
        /// the end time. The wind-up is skipped and StoneDoneKey is not set, so the health-driven
        /// stone can still follow later.
        /// </summary>
        public static bool StoneNow(Vector3 at)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || Of(c) == null) continue;
                if ((c.transform.position - at).sqrMagnitude > 80f * 80f) continue;
                ZNetView z = c.m_nview;
                if (z == null || !z.IsValid()) continue;
                if (!z.IsOwner()) z.ClaimOwnership();
                z.GetZDO().Set(StoneUntilKey, (float)(BlightMist.Now + StoneSeconds));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Map pin text for an altar: its biome level as given by Altar.LevelOf.
        /// </summary>
        internal static string AltarLabel(Vector3 at)
        {
            return string.Format(L.Id("monolith-boss.altar.pin", "Level {0}"), Altar.LevelOf(at));
        }

        /// <summary>
        /// Reports the reveal with a notification. Retro uses the silent form for victories from
        /// before.
        /// </summary>
        public static void MonolithClosed(Vector3 at)
        {
            Reveal(at, true);
        }

        // A closed monolith shows the nearest altar of its biome on the map.
        private static bool Reveal(Vector3 at, bool loud)
        {
            // False when there is no local player, no altar in the biome of the point, or when
            // KnownPlaces.SummonAltars.Reveal returns false. Only a loud call shows the reward
            // notification. A failure is logged once and counts as false.
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return false;
                if (!Altar.NearestOfBiome(at, out Vector3 altar)) return false;
                if (!KnownPlaces.SummonAltars.Reveal(p, altar)) return false;
                if (loud)
                    PassiveTree.UI.RewardNotification.Show(p, string.Format(L.Id("summon-altar.revealed", "The monolith falls silent, and its runes point the way: an altar of summoning wakes in these lands. Level {0} - its place is carved upon your map."), Altar.LevelOf(altar)), PassiveTree.UI.RewardKind.Rune, 0, true);
                return true;
            }
            catch (Exception e)
            {
                LogOnce.Say("warden-reveal", "[MonolithBoss] reveal: " + e.Message, true);
                return false;
            }
        }

        // Altars for monoliths that were closed before this was known.
        internal static void Retro()
        {
            // Runs at most once per loaded world. It waits until altars are known and both the
            // zone system and the local player exist, and the flag is set before the loop, so it
            // does not repeat even if nothing was shown. Each key "pov_mono_won_<x>_<z>" is read,
            // with anything after a space dropped; "pov_mono_won_120_-340" reveals silently from
            // (120, 0, -340).
            if (retro || Altar.Placed().Count == 0 || ZoneSystem.instance == null || Player.m_localPlayer == null) return;
            retro = true;
            int shown = 0;
            foreach (string line in WorldKeys.Lines())
            {
                if (line == null || !line.StartsWith("pov_mono_won_", StringComparison.Ordinal)) continue;
                string[] parts = line.Substring("pov_mono_won_".Length).Split(' ')[0].Split('_');
                if (parts.Length == 2 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int z) && Reveal(new Vector3(x, 0f, z), false)) shown++;
            }
            if (shown > 0) Plugin.Log?.LogInfo($"[MonolithBoss] altars revealed by monoliths closed earlier: {shown}");
        }

        /// <summary>
        /// Tried once: the summon-altar pin first, then the warden-altar pin. The result, null
        /// included, is kept for later calls.
        /// </summary>
        internal static Sprite AltarPin()
        {
            if (!altarPinTried)
            {
                altarPinTried = true;
                altarPin = PassiveTree.UI.UiKit.LoadSprite("PassiveTree.map.summon-altar-pin.png", 100f)
                           ?? PassiveTree.UI.UiKit.LoadSprite("PassiveTree.map.warden-altar-pin.png", 100f);
            }
            return altarPin;
        }

        /// <summary>
        /// Twenty-four metres times the dome scale tunable, never below half of it: scale 1 gives
        /// 24 m, scale 0.2 is raised to 0.5 and gives 12 m.
        /// </summary>
        public static float DomeRadius { get { return 24f * Mathf.Max(0.5f, Tunables.Of("monolith-boss.dome-scale")); } }
        /// <summary>
        /// Stone length in seconds, never under 1.
        /// </summary>
        private static float StoneSeconds { get { return Mathf.Max(1f, Tunables.Of("monolith-boss.stone-seconds")); } }
        /// <summary>
        /// At least five seconds longer than the stone itself, so a tunable of 20 with a 20 s stone
        /// becomes 25.
        /// </summary>
        private static float StoneEvery { get { return Mathf.Max(StoneSeconds + 5f, Tunables.Of("monolith-boss.stone-every")); } }

        /// <summary>
        /// Seconds between servant waves, taken from MonolithGuards and never under 2.
        /// </summary>
        private static float CallEvery { get { return Mathf.Max(2f, MonolithGuards.WaveEvery); } }

        // The highest biome whose level the given level reaches.
        private static Heightmap.Biome BiomeOfLevel(int level)
        {
            // None, Ocean and All are skipped. A biome wins when its positive level is at or below
            // the given level and higher than any found so far, and the first biome with a level
            // keeps it on a tie. With biome levels 1, 2, 3 and 4, level 3 picks the third; when no
            // biome qualifies, Meadows is returned.
            Heightmap.Biome best = Heightmap.Biome.Meadows;
            int bestLevel = -1;
            foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                if (b == Heightmap.Biome.None || b == Heightmap.Biome.Ocean || b == Heightmap.Biome.All) continue;
                int l = BiomeLevels.Of(b);
                if (l > 0 && l <= level && l > bestLevel) { best = b; bestLevel = l; }
            }
            return best;
        }

        /// <summary>
        /// Runs on each live boss. Owner-only methods decide the phases and write them to the ZDO.
        /// Every client reads those values to show stone, glow, the dome and the countdown.
        /// </summary>
        public sealed class Boss : MonoBehaviour
        {
            /// <summary>
            /// Every live Boss, added in Awake and removed in OnDestroy; the static helpers and
            /// patches search this list.
            /// </summary>
            public static readonly List<Boss> All = new List<Boss>();

            private Character me;
            private ZNetView nview;
            private Def def;
            /// <summary>
            /// Local times on the BlightMist.Now clock; nextCall is only meaningful while the stone
            /// holds.
            /// </summary>
            private double nextStone;
            private double nextCall;
            /// <summary>
            /// This client's copy of whether the ZDO stone time is still running; Update changes it
            /// and calls Turn on each change.
            /// </summary>
            private bool stone;
            private bool fought;
            private int calls; // waves called since the stone took hold
            private Renderer[] skins;
            /// <summary>
            /// One entry per material instance from Looks, holding its original _Color and
            /// _EmissionColor so Turn and Update can scale from them and put them back.
            /// </summary>
            private readonly List<(Material m, Color look, Color glow)> looks = new List<(Material, Color, Color)>();
            /// <summary>
            /// A point light that pulses in the boss's glow colour while in stone and stays at zero
            /// otherwise.
            /// </summary>
            private Light shell;
            /// <summary>
            /// Time.time when no living participant remained, or -1 while someone still stands.
            /// </summary>
            private float emptySince = -1f;
            private float nextDust;

            /// <summary>
            /// ZDO keys: when someone was last seen inside, the participant list, the wall-clock
            /// deadline for one who left, the fresh-spawn flag, whether the stone phase was used,
            /// and when the wind-up ends.
            /// </summary>
            private static readonly int SeenKey = "pt_boss_seen".GetStableHashCode();
            private static readonly int WhoKey = "pt_boss_who".GetStableHashCode();
            private static readonly int OutKey = "pt_boss_out".GetStableHashCode();
            private static readonly int FreshKey = "pt_boss_fresh".GetStableHashCode();
            private static readonly int StoneDoneKey = "pt_boss_stone_done".GetStableHashCode();
            private static readonly int WindupKey = "pt_boss_windup_until".GetStableHashCode();
            private GameObject dome;
            private Vector3 home;
            private bool hasHome;
            /// <summary>
            /// Handle returned by CreatureLevels.AddArea, kept so the same area can be removed.
            /// </summary>
            private object area;
            private bool engaged;
            /// <summary>
            /// Player ids that entered the dome, and ids DomeExit treats as fallen; both feed
            /// DomeExit.Look.
            /// </summary>
            private readonly HashSet<long> who = new HashSet<long>();
            private readonly HashSet<long> fell = new HashSet<long>();
            /// <summary>
            /// Time.time when a participant was first found outside, or -1 when everyone is in.
            /// </summary>
            private float outSince = -1f;
            /// <summary>
            /// Lets Wipe run the abandoned-fight check once, on the first owner pass after this
            /// instance loads.
            /// </summary>
            private bool checkedReload;
            private float bornAt = -1f;
            /// <summary>
            /// Due time of the next spike cast; -1 means nothing is scheduled.
            /// </summary>
            private double nextSpikes = -1;
            public bool Stone => stone;
            public Character Me => me;
            /// <summary>
            /// Health share at or below which the wind-up starts; 30 % of 10 000 is 3 000.
            /// </summary>
            private const float StoneAtHealth = 0.30f;
            /// <summary>
            /// Spikes come every 16 s, the first 8 s after a target is found, each dealing 60
            /// before the difficulty factor.
            /// </summary>
            private const float SpikeEvery = 16f;
            private const float SpikeFirst = 8f;
            private const float SpikeDamage = 60f;
            private const float WindupSeconds = 2.5f;
            /// <summary>
            /// Whether the wind-up flicker ran last frame, so the glow is set back once when it
            /// stops.
            /// </summary>
            private bool wound;

            /// <summary>
            /// Read from the ZDO, so every client sees the same wind-up as the owner.
            /// </summary>
            internal bool Winding { get { return nview != null && nview.IsValid() && nview.GetZDO().GetFloat(WindupKey, 0f) > BlightMist.Now; } }

            /// <summary>
            /// Registers the instance and subscribes Died to the character's death event; def stays
            /// null for any character not built from a Def.
            /// </summary>
            private void Awake()
            {
                All.Add(this);
                me = GetComponent<Character>();
                nview = GetComponent<ZNetView>();
                def = MonolithBoss.Of(me);
                GetComponent<CharacterDrop>();
                if (def != null && ObjectDB.instance != null) ObjectDB.instance.GetItemPrefab(def.Essence);
                if (me != null) me.m_onDeath += Died;
            }

            /// <summary>
            /// The dome and level area go away on every client. Only the owner reports the defeat
            /// and kills servants within 100 m, and only those whose views this session already
            /// owns.
            /// </summary>
            private void Died()
            {
                Arena(false);
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                BlightSpawner.BossDefeated();
                // The servants fall with the boss.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || !MonolithBoss.IsMinion(c)) continue;
                    if ((c.transform.position - transform.position).sqrMagnitude > 100f * 100f) continue;
                    if (c.m_nview != null && c.m_nview.IsOwner())
                    {
                        MonolithBoss.Fx("vfx_stonegolem_hurt", c.transform.position, 1f);
                        c.SetHealth(0f);
                    }
                }
            }

            /// <summary>
            /// Leaves the registry and drops the arena. Destroying the boss without killing it
            /// still goes through here, though not through Died.
            /// </summary>
            private void OnDestroy()
            {
                All.Remove(this);
                Arena(false);
                // The per-renderer material instances made in Looks go with the boss.
                foreach (var l in looks) if (l.m != null) Destroy(l.m);
            }

            // Whether any living player stands inside the dome.
            private bool SomeoneInside()
            {
                // Compares only horizontal distance to the home, so a player high above or below
                // the dome still counts as inside.
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead()) continue;
                    Vector3 d = p.transform.position - home; d.y = 0f;
                    if (d.sqrMagnitude <= DomeRadius * DomeRadius) return true;
                }
                return false;
            }

            private void Wipe()
            {
                // Runs only on the owner, from Update. The participant list is loaded from the ZDO
                // when the local set is empty, and written back whenever DomeExit.Enlist reports a
                // change.
                if (!hasHome || me.IsDead()) return;
                ZDO z = nview.GetZDO();
                double now = BlightMist.Now;
                if (who.Count == 0) DomeExit.Parse(z.GetString(WhoKey, ""), who);
                if (DomeExit.Enlist(who, home, DomeRadius)) z.Set(WhoKey, DomeExit.Join(who));

                // Reloaded long after it was last seen with nobody inside: the fight was left.
                if (!checkedReload)
                {
                    checkedReload = true;
                    double saved = z.GetFloat(SeenKey, 0f);
                    // Only a boss seen before with someone inside (saved > 0) can be judged
                    // abandoned; one seen more than 20 s ago with nobody inside now leaves at
                    // once.
                    if (saved > 0 && now - saved > 20 && !SomeoneInside()) { Leave("the fight was abandoned"); return; }
                }

                DomeExit.Roll roll = DomeExit.Look(who, fell, home, DomeRadius);
                // While any participant lives the fight counts as engaged, and the empty timer is
                // cleared. A participant outside gets five seconds, and the owner publishes that
                // deadline so the other client can show it.
                if (roll.AnyAlive)
                {
                    engaged = true;
                    emptySince = -1f;
                    if (SomeoneInside()) z.Set(SeenKey, (float)now);
                    if (!roll.AnyOut) { if (outSince >= 0f) { outSince = -1f; z.Set(OutKey, 0L); } return; }
                    if (outSince < 0f)
                    {
                        outSince = Time.time;
                        // Wall clock, so the countdown the outside player reads
                        // matches the one the owner holds.
                        z.Set(OutKey, DomeExit.NowMs + 5000L);
                        return;
                    }
                    if (Time.time - outSince >= 5f) Leave("a participant did not return under the dome");
                    return;
                }
                // With no participant alive the exit deadline is cleared. A boss never engaged
                // stays, and one that was engaged waits 8 s before leaving, so a revive or late
                // arrival can still keep it.
                if (outSince >= 0f) { outSince = -1f; z.Set(OutKey, 0L); }
                if (!engaged) return;
                if (emptySince < 0f) { emptySince = Time.time; return; }
                if (Time.time - emptySince < 8f) return;
                Leave("everyone under the dome fell");
            }

            /// <summary>
            /// Called on every client when the local player dies; only the owner of an engaged boss
            /// with a home acts. It leaves at once when nobody is left alive, without the 8 s wait
            /// in Wipe.
            /// </summary>
            internal void PlayerFell()
            {
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || me == null || me.IsDead() || !hasHome || !engaged) return;
                if (!DomeExit.Look(who, fell, home, DomeRadius).AnyAlive) Leave("the last one under the dome fell");
            }

            /// <summary>
            /// Servants within DomeRadius + 30 m of the home are removed, taking ownership first so
            /// the destroy is allowed. The boss is then destroyed through ZNetScene rather than
            /// killed, so no defeat key is set and Died does not run.
            /// </summary>
            private void Leave(string why)
            {
                Plugin.Log?.LogInfo($"[MonolithBoss] {name}: {why} - the boss leaves");
                // Its servants go with it.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || !MonolithBoss.IsMinion(c)) continue;
                    if ((c.transform.position - home).sqrMagnitude > (DomeRadius + 30f) * (DomeRadius + 30f)) continue;
                    if (c.m_nview != null && c.m_nview.IsValid())
                    {
                        if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                        MonolithBoss.Fx("vfx_stonegolem_hurt", c.transform.position, 1f);
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
                MonolithBoss.Fx("vfx_stonegolem_death", transform.position, 1.4f);
                MonolithBoss.Fx("sfx_stonegolem_death", transform.position, 1.0f);
                ZNetScene.instance.Destroy(gameObject);
            }

            // For its first seconds a fresh spawn is kept at full health.
            private void Fresh()
            {
                // For 3 s after the first owner pass, any lost health is refilled each frame.
                // After that FreshKey is set so later owners skip this. bornAt is local, so a new
                // owner before the flag starts its own 3 s.
                if (!nview.IsOwner() || me.IsDead()) return;
                ZDO z = nview.GetZDO();
                if (z.GetBool(FreshKey, false)) return;
                if (bornAt < 0f) bornAt = Time.time;
                if (Time.time - bornAt > 3f) { z.Set(FreshKey, true); return; }
                if (me.GetHealth() < me.GetMaxHealth()) me.SetHealth(me.GetMaxHealth());
            }

            private void Update()
            {
                if (me == null || nview == null || !nview.IsValid()) return;
                Fresh();
                // Order matters here. The home is read before Decide and Wipe use it. Wipe can
                // call Leave and destroy the object, so the view is checked again before the
                // shared display code below runs.
                double now = BlightMist.Now;
                if (!hasHome)
                {
                    home = nview.GetZDO().GetVec3(MonolithBoss.HomeKey, Vector3.zero);
                    hasHome = home != Vector3.zero;
                }
                if (nview.IsOwner() && !me.IsDead())
                {
                    Decide(now);
                    Wipe();
                }
                if (!nview.IsValid()) return;

                // A dead boss never shows stone, even if the stone time is still running.
                bool showStone = nview.GetZDO().GetFloat(StoneUntilKey, 0f) > now && !me.IsDead();
                if (showStone != stone)
                {
                    stone = showStone;
                    Turn(stone);
                }

                // Only the owner calls waves while in stone, one every CallEvery seconds. calls
                // counts them for the wave-size ramp in Call.
                if (stone && nview.IsOwner() && now >= nextCall)
                {
                    nextCall = now + CallEvery;
                    Call();
                    calls++;
                }
                if (!stone && nview.IsOwner() && !me.IsDead())
                    Spikes(now);
                // Dust every 1.2 s at the boss's size while in stone; the wind-up below uses the
                // same timer at 0.4 s and a smaller scale.
                if (stone && Time.time >= nextDust)
                { nextDust = Time.time + 1.2f; MonolithBoss.Fx("vfx_stonegolem_footstep", transform.position, Size); }

                // The wind-up before the stone: dust and a fast flicker.
                bool showWindup = !stone && Winding;
                if (showWindup && Time.time >= nextDust)
                { nextDust = Time.time + 0.4f; MonolithBoss.Fx("vfx_stonegolem_footstep", transform.position, 0.9f); }
                if (showWindup && !Env.Headless)
                {
                    Looks();
                    // The multiplier swings from 0.2 to 3.0 about 2.2 times a second, a fast
                    // flicker on each material's original emission.
                    float w = 1.6f + 1.4f * Mathf.Sin(Time.time * 14f);
                    for (int j = 0; j < looks.Count; j++)
                    {
                        Material m = looks[j].m;
                        if (m != null && m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", looks[j].glow * w);
                    }
                }
                else if (wound && !stone)
                {
                    for (int j = 0; j < looks.Count; j++)
                    {
                        Material m = looks[j].m;
                        if (m != null && m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", looks[j].glow);
                    }
                }
                wound = showWindup;

                if (stone && !Env.Headless)
                {
                    // Stone pulse between 0.9 and 3.5 times the original emission, at a slower 4
                    // rad/s.
                    float pulse = 2.2f + 1.3f * Mathf.Sin(Time.time * 4f);
                    for (int j = 0; j < looks.Count; j++)
                    {
                        Material m = looks[j].m;
                        if (m != null && m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", looks[j].glow * pulse);
                    }
                }

                if (shell != null) shell.intensity = stone ? (3f + 1.2f * Mathf.Sin(Time.time * 4f)) : 0f;

                // Asked for every frame; Arena itself decides by the local player's distance
                // whether the dome stands.
                if (!me.IsDead()) Arena(true);
                // The countdown a player who has left the dome reads.
                if (dome != null && !me.IsDead())
                {
                    // The deadline the owner wrote is turned into seconds left, and the bar shows
                    // it only while that is above zero.
                    float left = DomeExit.LeftOf(nview.GetZDO().GetLong(OutKey, 0L));
                    if (left > 0f) PassiveTree.UI.MonolithGuardBar.Countdown(left);
                }
            }

            /// <summary>
            /// Sets the schedule to now and forces the cast, so spikes fall at once and the next
            /// ones come 16 s later.
            /// </summary>
            internal void SpikesAt(double now)
            {
                nextSpikes = now;
                Spikes(now, true);
            }

            private void Spikes(double now) { Spikes(now, false); }
            private void Spikes(double now, bool forced)
            {
                // An unforced cast needs a target and a home; losing either clears the schedule.
                // With a target found at t = 100, spikes fall at 108, 124, 140. The cast centres
                // on the home, or on the boss when there is none, and Morgrim passes true and 12
                // where Rungard passes false and 10.
                if (!forced)
                {
                    MonsterAI ai = GetComponent<MonsterAI>();
                    if (ai == null || ai.GetTargetCreature() == null || !hasHome) { nextSpikes = -1; return; }
                }
                if (nextSpikes < 0) { nextSpikes = now + SpikeFirst; return; }
                if (now < nextSpikes) return;
                nextSpikes = now + SpikeEvery;
                if (me.m_zanim != null) me.m_zanim.SetTrigger("attack2");
                bool golem = def == MonolithBoss.Morgrim;
                BossSpikes.Cast(me, hasHome ? home : transform.position, DomeRadius,
                                golem, SpikeDamage * EnemyDifficulty.DamageFactor(me),
                                golem ? 12 : 10);
            }

            private void Looks()
            {
                // Built once per instance and never on a headless server. Reading r.materials
                // gives each renderer its own material instances, which are recorded and destroyed
                // in OnDestroy.
                if (skins != null || Env.Headless) return;
                skins = GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in skins)
                {
                    if (r is ParticleSystemRenderer) continue;
                    foreach (Material m in r.materials)
                        if (m != null) looks.Add((m, m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white,
                                                     m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black));
                }
                GameObject go = new GameObject("PT_StoneShell");
                go.transform.SetParent(transform, false);
                // The light hangs WindupSeconds units above the boss.
                go.transform.localPosition = Vector3.up * WindupSeconds;
                shell = go.AddComponent<Light>();
                shell.type = LightType.Point;
                shell.range = 14;
                shell.intensity = 0f;
                shell.shadows = LightShadows.None;
            }

            private void Decide(double now)
            {
                // Owner-only phase logic. Stone can come from the health-driven wind-up at most
                // once per boss, since StoneDoneKey is set when it finishes or is broken off.
                ZDO z = nview.GetZDO();
                if (stone)
                {
                    // The check uses the local flag, which Update sets after this call, so the
                    // stone time may already be written while this returns through the check
                    // below.
                    if (me.IsStaggering())
                    {
                        // A stagger breaks the stone.
                        z.Set(StoneUntilKey, 0f);
                        MonolithBoss.Fx("vfx_stonegolem_death", transform.position, 1.2f);
                        Plugin.Log?.LogInfo("[MonolithBoss] stone broken by a stagger");
                    }
                    return;
                }
                if (z.GetFloat(StoneUntilKey, 0f) > now) return;

                // A wind-up in progress.
                float windup = z.GetFloat(WindupKey, 0f);
                // A wind-up cut by death or stagger is lost for good. One that runs out starts the
                // stone: the first wave comes 0.8 s later, the ramp restarts at zero, and the
                // stone lasts StoneSeconds.
                if (windup > 0f)
                {
                    if (me.IsDead() || me.IsStaggering())
                    {
                        z.Set(WindupKey, 0f);
                        z.Set(StoneDoneKey, true); // a staggered one does not get a second try
                        MonolithBoss.Fx("vfx_stonegolem_death", transform.position, 1f);
                        MonolithBoss.Fx("sfx_stonegolem_death", transform.position, 1f);
                        Plugin.Log?.LogInfo("[MonolithBoss] stone summoning stopped by a stagger");
                        return;
                    }
                    if (now < windup) return;
                    z.Set(WindupKey, 0f);
                    z.Set(StoneDoneKey, true);
                    nextCall = now + 0.8; calls = 0;
                    z.Set(StoneUntilKey, (float)(now + StoneSeconds));
                    return;
                }
                // No second wind-up, and none above 30 % health; at or below it the wind-up is
                // given 2.5 s.
                if (z.GetBool(StoneDoneKey, false)) return;
                if (me.GetHealthPercentage() > StoneAtHealth) return;
                z.Set(WindupKey, (float)(now + 2.5));
                MonolithBoss.Fx("sfx_stonegolem_wakeup", transform.position, 1f);
                MonolithBoss.Fx("vfx_stonegolem_wakeup", transform.position, 1.2f);
            }

            // The dome and its level area stand while the local player is near.
            private void Arena(bool want)
            {
                // Nothing on a headless server. The dome stands only while the local player is
                // within DomeRadius + 60 m of the home, so each client builds its own dome.
                if (Env.Headless) return;
                if (want)
                {
                    if (!hasHome) return;
                    Player lp = Player.m_localPlayer;
                    want = lp != null && (lp.transform.position - home).sqrMagnitude < (DomeRadius + 60f) * (DomeRadius + 60f);
                }
                if (want && dome == null)
                {
                    // Morgrim asks RunicDome for its other variant. On failure only a warning is
                    // logged and the level area is not made, so the next frame tries again.
                    dome = RunicDome.SpawnAt(home, DomeRadius, out string note, def == MonolithBoss.Morgrim);
                    if (dome == null) Plugin.Log?.LogWarning("[MonolithBoss] no arena dome: " + note);
                    else
                    {
                        // Members of the fight pass the wall.
                        var z = nview;
                        // The gate reads the participant list from the ZDO each time it asks, so a
                        // player the owner enlists can pass without the dome being rebuilt.
                        dome.AddComponent<DomeExit.Gate>().Allowed =
                            () => z != null && z.IsValid() && DomeExit.Has(z.GetZDO().GetString(WhoKey, ""), DomeExit.Me);
                    }
                    if (dome != null && area == null)
                    {
                        Character bossAlive = me;
                        // The area reports the boss's current level, or 0 once the character
                        // object is gone.
                        area = CreatureLevels.AddArea(home, DomeRadius, () => bossAlive != null ? CreatureLevels.Of(bossAlive) : 0);
                    }
                }
                else if (!want && dome != null) { RunicDome.Retire(dome); dome = null; }
                // The area also goes whenever the dome is not wanted, including from Died and
                // OnDestroy.
                if (!want && area != null) { CreatureLevels.RemoveArea(area); area = null; }
            }

            // One wave of servants around the boss, fewer as the stone goes on.
            private void Call()
            {
                if (me.m_zanim != null) me.m_zanim.SetTrigger("attack2");
                Vector3 at = transform.position;
                MonolithBoss.Fx("vfx_stonegolem_attack_hit", at, 1.8f);
                MonolithBoss.Fx("sfx_stonegolem_attack_hit", at, 1.0f);

                // Servants already standing within 100 m, and living players inside the dome, feed
                // MonolithGuards.WavePeak together with the highest biome this boss's level
                // reaches.
                int have = 0;
                foreach (Character o in Character.GetAllCharacters())
                    if (o != null && !o.IsDead() && MonolithBoss.IsMinion(o) && (o.transform.position - at).sqrMagnitude < 100f * 100f) have++;

                int lvl = CreatureLevels.Of(me);
                int overlevel = 0;
                foreach (Player op in Player.GetAllPlayers())
                    if (op != null && !op.IsDead() && (op.transform.position - (hasHome ? home : at)).sqrMagnitude <= DomeRadius * DomeRadius) overlevel++;
                int peak = MonolithGuards.WavePeak(overlevel, BiomeOfLevel(lvl));

                // The wave size ramps from half the peak to the full peak over the waves one stone
                // lasts. With StoneSeconds 20 and CallEvery 4 there are 5 waves; with peak 6, wave
                // 0 asks for 3, wave 1 for 4 and wave 4 for 6. Standing servants are capped at
                // ceil(1.5 × peak) = 9, so with 7 standing only 2 more come, and none when the cap
                // is reached.
                int calls_ = Mathf.Max(1, Mathf.CeilToInt(StoneSeconds / CallEvery));
                int wanted = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(peak * 0.5f, peak, calls_ > 1 ? Mathf.Clamp01((float)calls / (calls_ - 1)) : 1f)));
                int count = Mathf.Min(Mathf.CeilToInt(peak * 1.5f) - have, wanted);
                Heightmap.Biome biome = hasHome && WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(home) : Heightmap.Biome.Mountain;

                for (int j = 0; j < count; j++)
                {
                    // Each servant appears 4.5 to 11 m from the boss, dropped to 0.2 m above the
                    // ground when its height is known.
                    float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float dist = UnityEngine.Random.Range(4.5f, 11f);
                    Vector3 p = at + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * dist;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float gh)) p.y = gh + 0.2f;
                    // In a wave of ten, j = 3 and 7 take the Meadows slot, j = 4 and 9 the
                    // PortalKin slot, and the rest Melee.
                    RunicBiomeKin.Slot slot = j % 4 == 3 ? RunicBiomeKin.Slot.Meadows : j % 5 == 4 ? RunicBiomeKin.Slot.PortalKin : RunicBiomeKin.Slot.Melee;
                    // Faces the boss; the small forward offset keeps the look vector from being
                    // zero when the spot lands on the boss.
                    Quaternion rot = Quaternion.LookRotation(new Vector3(at.x - p.x, 0f, at.z - p.z).normalized + Vector3.forward * 0.001f);
                    GameObject spawned;
                    // Morgrim always draws Mistlands kin and spawns them through BlightMist;
                    // Rungard draws kin of its home biome, instantiates them and rerolls them.
                    if (def == MonolithBoss.Morgrim)
                    {
                        GameObject w = RunicBiomeKin.For(Heightmap.Biome.Mistlands, slot, (uint)UnityEngine.Random.Range(0, 997));
                        spawned = w != null ? BlightMist.Spawn(w, p, rot, "", false) : null;
                    }
                    else
                    {
                        GameObject prefab = RunicBiomeKin.For(biome, slot, (uint)UnityEngine.Random.Range(0, 997));
                        spawned = prefab != null ? UnityEngine.Object.Instantiate(prefab, p, rot) : null;
                        if (spawned != null) RunicBiomeKin.Reroll(spawned);
                    }
                    Character c = spawned != null ? spawned.GetComponent<Character>() : null;
                    // A spawn without a Character is removed and does not count toward the wave.
                    if (c == null) { if (spawned != null) UnityEngine.Object.Destroy(spawned); continue; }
                    if (c.m_nview != null && c.m_nview.IsValid()) c.m_nview.GetZDO().Set(MonolithBoss.MinionKey, true);
                    // The servants fight on the boss's side.
                    c.m_faction = me.m_faction;
                    // The servant takes the boss's level, with the biome at its own spot for
                    // Morgrim, or the home biome for Rungard, passed as its native level (at least
                    // 1).
                    Heightmap.Biome there = def == MonolithBoss.Morgrim && WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : biome;
                    int minion = Mathf.Max(1, BiomeLevels.Of(there));
                    CreatureLevels.Set(c, lvl, minion, false);
                    EnemyDifficulty.Ensure(c); // after Set: the floor needs the final level
                    c.SetHealth(c.GetMaxHealth());
                    // Servants start alerted, hunt players, ignore fire and stay through the day.
                    MonsterAI ai = spawned.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        ai.SetAlerted(true);
                        ai.m_despawnInDay = false;
                        ai.m_huntPlayer = true;
                        ai.SetHuntPlayer(true);
                        ai.m_avoidFire = false;
                        ai.m_afraidOfFire = false;
                    }
                    if (def == MonolithBoss.Morgrim)
                    {
                        BlightBlood.Redden(Fx2("vfx_stonegolem_wakeup", p));
                    }
                    else MonolithBoss.Fx("vfx_stonegolem_wakeup", p, 0.8f);
                }
            }

            /// <summary>
            /// Like Fx, but returns the instance so Call can pass it to BlightBlood.Redden; unknown
            /// names give null.
            /// </summary>
            private static GameObject Fx2(string name, Vector3 at)
            {
                GameObject fx = WaveFx.Resolve(name);
                return fx != null ? UnityEngine.Object.Instantiate(fx, at, Quaternion.identity) : null;
            }

            /// <summary>
            /// Runs on every client whenever its stone flag changes, so each client swaps the
            /// modifiers itself. The cracking effect plays only when the stone ends.
            /// </summary>
            private void Turn(bool on)
            {
                me.m_damageModifiers = on ? Ward : Flesh;
                Vector3 at = transform.position;
                MonolithBoss.Fx("vfx_stonegolem_wakeup", at, 1.6f);
                MonolithBoss.Fx("sfx_stonegolem_wakeup", at, 1.0f);
                if (!on) MonolithBoss.Fx("vfx_stonegolem_death", at, 1f); // it cracks and gives way
                if (Env.Headless) return;

                Looks();
                if (shell != null) shell.color = (def != null ? def.Glow : Color.white);
                foreach (var (m, look, glow) in looks)
                {
                    if (m == null) continue;
                    // In stone every material turns grey with its own alpha; out of it the
                    // recorded colour returns. The emission goes back to its original here, and
                    // Update's pulse takes over while the stone lasts.
                    if (m.HasProperty("_Color")) m.SetColor("_Color", on ? new Color(0.55f, 0.55f, 0.58f, look.a) : look);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", glow);
                }
                if (on)
                {
                    // Only a local player within 70 m is told.
                    Player lp = Player.m_localPlayer;
                    if (lp != null && (lp.transform.position - at).sqrMagnitude < 70f * 70f)
                        lp.Message(MessageHud.MessageType.Center, string.Format(L.Id("monolith-boss.stone", "{0} turns to stone and calls its servants - only pickaxes bite"), me.m_name));
                }
            }
        }

        /// <summary>
        /// Places summoning altars across the world on the server, finds them again from world
        /// keys, reveals them, and holds the Stand that takes offerings.
        /// </summary>
        public static class Altar
        {
            /// <summary>
            /// Prefab name; its stable hash is the prefab id of every altar ZDO and the key
            /// ZdoRegistry looks them up by.
            /// </summary>
            public const string Name = "PT_WardenAltar";
            // The old key is still read, so altars placed under it are kept.
            private const string OldKey = "pov_warden_altar_1_";
            /// <summary>
            /// An altar's world key is this prefix plus its rounded x and z joined with "_";
            /// DoneKey marks the placement as finished for the world.
            /// </summary>
            private const string PlacedKey = "pov_warden_altars_2_";
            private const string DoneKey = "pov_warden_altars_done_2";
            /// <summary>
            /// Ground below 32 m (this plus 2) is taken as under water, and no altar is placed
            /// there.
            /// </summary>
            private const float Water = 30f;

            private static GameObject prefab;
            private static float nextTry;
            private static bool deduped;
            private static GameObject look;
            private static bool looked;
            private const float Twin = 3f;

            /// <summary>
            /// Altars per biome from the tunable, rounded and held between 1 and 10.
            /// </summary>
            private static int PerBiome { get { return Mathf.Clamp(Mathf.RoundToInt(Tunables.Of("monolith-boss.altars-per-biome")), 1, 10); } }

            /// <summary>
            /// The prefab is built once under the inactive shelf: a persistent net view, a 1.2 m by
            /// 2.4 m capsule so it can be hovered and used, and the Stand. It is registered again
            /// on each call.
            /// </summary>
            internal static void Register()
            {
                if (prefab == null)
                {
                    GameObject go = new GameObject(Name);
                    go.transform.SetParent(MonolithBoss.Shelf(), false);
                    go.AddComponent<ZNetView>().m_persistent = true;
                    CapsuleCollider c = go.AddComponent<CapsuleCollider>();
                    c.radius = 1.2f; c.height = 2.4f; c.center = new Vector3(0f, 1.2f, 0f);
                    go.AddComponent<Stand>();
                    prefab = go;
                }
                Content.Prefab(prefab);
            }

            /// <summary>
            /// Biome level at the point, never below 1, and 1 when there is no world generator.
            /// </summary>
            public static int LevelOf(Vector3 at)
            {
                if (WorldGenerator.instance == null) return 1;
                return Mathf.Max(1, BiomeLevels.Of(WorldGenerator.instance.GetBiome(at)));
            }

            /// <summary>
            /// Hover text, interaction and offerings for one altar. The shard kind, shard count and
            /// blood count live in the ZDO, so every client sees the same offering.
            /// </summary>
            public sealed class Stand : MonoBehaviour, Hoverable, Interactable
            {
                private Light glow;
                private float phase;
                private bool dressed;
                /// <summary>
                /// The cap for both shards and blood runes: five shards call a boss, and up to five
                /// runes go with it.
                /// </summary>
                public const int MaxBlood = 5;
                /// <summary>
                /// Stands that built their look; TwinNear checks it so two stands loaded on one
                /// spot do not both draw a model.
                /// </summary>
                private static readonly List<Stand> dressedAll = new List<Stand>();
                internal static readonly int ShardKindKey = "pt_altar_shard_kind".GetStableHashCode();
                internal static readonly int ShardCountKey = "pt_altar_shard_n".GetStableHashCode();
                internal static readonly int BloodKey = "pt_altar_blood".GetStableHashCode();
                private ZNetView view;
                // Two stands can be loaded at the same spot at once; only one dresses.
                private bool TwinNear()
                {
                    // A dressed stand other than this one within 3 m counts as a twin.
                    foreach (Stand s in dressedAll)
                        if (s != null && s != this && (s.transform.position - transform.position).sqrMagnitude < 9f) return true;
                    return false;
                }
                private void Start()
                {
                    view = GetComponent<ZNetView>();
                    // A random phase so nearby altars do not glow in step.
                    phase = UnityEngine.Random.value * 6f;
                    if (Env.Headless) return;
                    if (TwinNear()) return;
                    Dress();
                }

                private void OnDestroy() { dressedAll.Remove(this); }

                // The copied altar model, else a runed table, plus a glow.
                private void Dress()
                {
                    // Prefers the copied altar model. When that cannot be had, a stripped clone of
                    // the runed table is used once and destroyed after this stand's copy is made.
                    dressed = true; dressedAll.Add(this);
                    GameObject look = MonolithBoss.Altar.Look();
                    bool spare = false;
                    if (look == null)
                    {
                        GameObject table = ZNetScene.instance?.GetPrefab("piece_table_runed");
                        if (table != null)
                        {
                            look = UnityEngine.Object.Instantiate(table, MonolithBoss.Shelf());
                            spare = true;
                            MonolithBoss.Altar.Strip(look);
                        }
                    }
                    // The look is added only when no child of that name exists yet, and it is
                    // placed at the stand's origin.
                    if (look != null && transform.Find("PT_WardenAltar_Look") == null)
                    {
                        GameObject copy = UnityEngine.Object.Instantiate(look, transform, false);
                        copy.name = "PT_WardenAltar_Look"; copy.SetActive(true);
                        copy.transform.localPosition = Vector3.zero; copy.transform.localRotation = Quaternion.identity;
                    }
                    // The stripped table was only the source of this stand's copy.
                    if (spare) UnityEngine.Object.Destroy(look);
                    GameObject glowGo = new GameObject("Glow");
                    glowGo.transform.SetParent(transform, false);
                    glowGo.transform.localPosition = Vector3.up * 2f;
                    glow = glowGo.AddComponent<Light>();
                    glow.type = LightType.Point;
                    // The stand always uses Rungard's glow colour.
                    glow.color = MonolithBoss.Rungard.Glow;
                    glow.range = 7;
                    glow.shadows = LightShadows.None;
                }

                private void Update()
                {
                    if (glow != null)
                    {
                        // Intensity swings between 0.5 and 0.9.
                        glow.intensity = 0.70f + 0.20f * Mathf.Sin(Time.time * 1.3f + phase);
                        return;
                    }
                    // A stand that is not dressed is tried again now and then,
                    // never beside a twin that already is.
                    if (!dressed && !Env.Headless && Time.frameCount % 60 == 0 && !TwinNear()) Dress();
                }

                public string GetHoverName() { return L.Id("summon-altar.name", "Altar of Summoning"); }
                public float GetHoverOffset() { return 0f; }

                /// <summary>
                /// Null while the view is invalid, and the getters below then report nothing held.
                /// </summary>
                private ZDO Z { get { return view != null && view.IsValid() ? view.GetZDO() : null; } }
                internal MonolithBoss.Def ShardDef
                {
                    get
                    {
                        // The stored key is matched against All; an empty or unknown key gives
                        // null.
                        string k = Z?.GetString(ShardKindKey, "") ?? "";
                        foreach (MonolithBoss.Def d in MonolithBoss.All) if (d.Key == k) return d;
                        return null;
                    }
                }
                /// <summary>
                /// Zero whenever the kind is unknown, whatever count is stored.
                /// </summary>
                internal int Shards { get { return ShardDef == null ? 0 : Z.GetInt(ShardCountKey, 0); } }
                internal int Blood { get { return Z?.GetInt(BloodKey, 0) ?? 0; } }
                /// <summary>
                /// Ownership is taken before each write, so a ZDO change is made by its owner.
                /// </summary>
                private void Own() { if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership(); }
                private void SetShards(MonolithBoss.Def d, int n)
                {
                    ZDO z = Z; if (z == null) return; Own();
                    // A count of zero, or no def, clears the kind as well.
                    z.Set(ShardKindKey, n > 0 && d != null ? d.Key : "");
                    z.Set(ShardCountKey, n > 0 ? n : 0);
                }
                private void SetBlood(int n)
                {
                    ZDO z = Z; if (z == null) return; Own();
                    z.Set(BloodKey, Mathf.Clamp(n, 0, MaxBlood));
                }

                private static ItemDrop Item(string id)
                {
                    return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>() : null;
                }
                internal static Sprite IconOf(string id)
                {
                    ItemDrop d = Item(id);
                    Sprite[] s = d != null ? d.m_itemData.m_shared.m_icons : null;
                    return s != null && s.Length > 0 ? s[0] : null;
                }
                private static string NameOf(string id)
                {
                    ItemDrop d = Item(id);
                    // Returns the item's name token, which the final Localize call in GetHoverText
                    // turns into text; an unknown id is shown as it is.
                    return d != null ? d.m_itemData.m_shared.m_name : id;
                }

                public string GetHoverText()
                {
                    // Gold while shards are missing, green once the set is whole.
                    StringBuilder sb = new StringBuilder(GetHoverName());
                    // Tokens such as $KEY_Use and the item name tokens are turned into text by the
                    // Localize call at the end. Each blood rune shows as one more star.
                    sb.Append($"\n<color=#C8C8C8>{string.Format(L.Id("monolith-boss.altar.level", "Level {0}"), MonolithBoss.Altar.LevelOf(transform.position))}</color>");
                    MonolithBoss.Def d = ShardDef;
                    int n = Shards, b = Blood;
                    if (d != null)
                        sb.Append($"\n{NameOf(d.Visage)}  <color={(n >= MonolithBoss.Altar.Stand.MaxBlood ? "#8BE28B" : "#FFD27A")}>{n}</color>/{MonolithBoss.Altar.Stand.MaxBlood}");
                    if (b > 0) sb.Append($"\n<color=#FF6B6B>{NameOf("PT_RuneOfBloodChallenge")}</color>  {b}/{MonolithBoss.Altar.Stand.MaxBlood} <color=#FF6B6B>+{b}★</color>");
                    sb.Append("\n");
                    if (d != null && n >= MonolithBoss.Altar.Stand.MaxBlood)
                        sb.Append($"\n[<color=yellow><b>$KEY_Use</b></color>] {string.Format(L.Id("summon-altar.call", "Call {0}"), d.Title)}");
                    else
                        sb.Append($"\n<color=#9A9A9A>{string.Format(L.Id("summon-altar.need-shards", "{0} summoning shards of one guardian wake it"), MonolithBoss.Altar.Stand.MaxBlood)}</color>");
                    sb.Append($"\n[<color=yellow><b>1-8</b></color>] {L.Id("summon-altar.put", "Put one shard or blood rune from the hotbar")}");
                    if (n > 0) sb.Append($"\n[<color=yellow><b>$KEY_Block</b></color>] {L.Id("summon-altar.take-shards", "Take the shards back")}");
                    else if (b > 0) sb.Append($"\n[<color=yellow><b>$KEY_Block</b></color>] {L.Id("summon-altar.blood-take", "Take the blood runes back")}");
                    return Localization.instance.Localize(sb.ToString());
                }

                private bool PutShard(Player p, MonolithBoss.Def d, ItemDrop.ItemData item)
                {
                    // Shards of another boss must be taken back first, and a full set takes no
                    // more. Both refusals still return true, so the use counts as handled and the
                    // item stays. Otherwise one item leaves the inventory per use.
                    MonolithBoss.Def held = ShardDef;
                    int have = Shards;
                    if (held != null && held != d && have > 0) { p.Message(MessageHud.MessageType.Center, L.Id("summon-altar.other", "Other shards lie in the altar - take them back first")); return true; }
                    if (have >= MonolithBoss.Altar.Stand.MaxBlood) { p.Message(MessageHud.MessageType.Center, string.Format(L.Id("summon-altar.full", "{0} shards are enough - press E to call"), MonolithBoss.Altar.Stand.MaxBlood)); return true; }
                    // One at a time off the hotbar.
                    p.GetInventory().RemoveOneItem(item);
                    SetShards(d, have + 1);
                    MonolithBoss.Fx("vfx_offering", transform.position + Vector3.up * 1.2f, 0.5f);
                    return true;
                }

                private bool PutBlood(Player p, ItemDrop.ItemData item)
                {
                    // Up to MaxBlood runes, one per use; a full altar refuses with a message and
                    // keeps the item in the inventory.
                    int have = Blood;
                    if (have >= MonolithBoss.Altar.Stand.MaxBlood) { p.Message(MessageHud.MessageType.Center, string.Format(L.Id("summon-altar.blood-full", "The altar holds {0} blood runes - no more"), MonolithBoss.Altar.Stand.MaxBlood)); return true; }
                    p.GetInventory().RemoveOneItem(item);
                    SetBlood(have + 1);
                    MonolithBoss.Fx("vfx_offering", transform.position + Vector3.up * 1.2f, 0.5f);
                    return true;
                }

                private void Give(Player p, string id, int n)
                {
                    // Nothing happens for an unknown item or a count of zero. What does not fit in
                    // the inventory is dropped as one stack just above the player.
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
                    if (prefab == null || n <= 0) return;
                    if (p.GetInventory().AddItem(prefab, n)) return;
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    ItemDrop.DropItem(item, n, p.transform.position + Vector3.up, Quaternion.identity);
                }

                // Block, aimed at the altar, takes back what it holds - shards before runes.
                private void LateUpdate()
                {
                    // Each stand polls Block every frame, but acts only for the one the local
                    // player hovers. GetComponentInParent lets a hover on the model child count.
                    // Shards come back before runes, so a second press is needed to take the
                    // runes.
                    Player p = Player.m_localPlayer;
                    if (p == null || (Shards <= 0 && Blood <= 0)) return;
                    if (!ZInput.GetButtonDown("Block") && !ZInput.GetButtonDown("JoyBlock")) return;
                    GameObject h = p.GetHoverObject();
                    if (h == null || h.GetComponentInParent<Stand>() != this) return;
                    if (Shards > 0)
                    {
                        MonolithBoss.Def d = ShardDef; int back = Shards;
                        SetShards(null, 0);
                        Give(p, d.Visage, back);
                        return;
                    }
                    int back2 = Blood;
                    SetBlood(0);
                    Give(p, "PT_RuneOfBloodChallenge", back2);
                }

                public bool Interact(Humanoid user, bool hold, bool alt)
                {
                    // Only the local player's single press counts. Five shards of one boss call
                    // it; anything less only shows the prompt.
                    if (hold || user != Player.m_localPlayer) return false;
                    Player p = (Player)user;
                    MonolithBoss.Def d = ShardDef;
                    if (d != null && Shards >= MonolithBoss.Altar.Stand.MaxBlood) return Offer(user, d);
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("summon-altar.empty", "The altar is silent. Put {0} summoning shards in it from your hotbar."), MonolithBoss.Altar.Stand.MaxBlood));
                    return true;
                }

                public bool UseItem(Humanoid user, ItemDrop.ItemData item)
                {
                    // Only the two offering kinds are taken. Any other item gets false, so the
                    // game handles the use.
                    Player p = user as Player; if (p == null || p != Player.m_localPlayer) return false;
                    string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                    if (prefab == "PT_RuneOfBloodChallenge") return PutBlood(p, item);
                    foreach (MonolithBoss.Def d in MonolithBoss.All) if (prefab == d.Visage) return PutShard(p, d, item);
                    return false;
                }

                private bool Offer(Humanoid user, MonolithBoss.Def d)
                {
                    // A living boss within 120 m blocks a second summon, and the shards stay in
                    // the altar.
                    if (MonolithBoss.Alive(transform.position))
                    {
                        user.Message(MessageHud.MessageType.Center, L.Id("summon-altar.busy", "A guardian is already awake here"));
                        return true;
                    }
                    SetShards(null, 0);
                    // The boss rises in front of the altar, facing it.
                    Vector3 spot = transform.position + transform.forward * 9f;
                    Character boss = MonolithBoss.Summon(d, spot, Quaternion.LookRotation(-transform.forward), transform.position);
                    if (boss == null) { Plugin.Log?.LogWarning("[MonolithBoss] summon failed"); return true; }
                    // The runes are spent on the boss just called: each one goes to
                    // BossStars.Give, then the count is cleared.
                    int blood = Blood;
                    if (blood > 0)
                    {
                        BossStars.Give(boss, blood);
                        SetBlood(0);
                    }
                    user.Message(MessageHud.MessageType.Center, string.Format(L.Id("monolith-boss.altar.woken", "{0} answers the call"), d.Title));
                    return true;
                }
            }

            /// <summary>
            /// A new world starts with no throttle, an empty altar cache and deduplication pending.
            /// </summary>
            [HarmonyPatch(typeof(ZoneSystem), "Start")]
            private static class WorldStart
            {
                private static void Postfix()
                {
                    nextTry = 0f; knownAt = -999f; deduped = false;
                }
            }

            /// <summary>
            /// Runs after every Game.Update; ServerTick throttles itself, and its failures are
            /// logged once.
            /// </summary>
            [HarmonyPatch(typeof(Game), "Update")]
            private static class Poll
            {
                private static void Postfix()
                {
                    try { ServerTick(); }
                    catch (Exception e) { LogOnce.Say("warden-altar", "[MonolithBoss] altar: " + e.Message, true); }
                }
            }

            // Where this world's altars stand, read off the world keys and
            // refreshed every few seconds.
            private static readonly List<Vector3> known = new List<Vector3>();
            /// <summary>
            /// Time of the last read; -999 forces the next Placed call to read the world keys
            /// again.
            /// </summary>
            private static float knownAt = -999f;
            public static List<Vector3> Placed()
            {
                // Reads again at most every 5 s of unscaled time. Both key prefixes are accepted,
                // with any case. "pov_warden_altars_2_1500_-820" gives (1500, ground height,
                // -820), and entries within 2 m of one already read are merged.
                if (Time.unscaledTime - knownAt < 5f) return known;
                knownAt = Time.unscaledTime;
                known.Clear();
                if (ZoneSystem.instance == null) return known;
                foreach (string line in WorldKeys.Lines())
                {
                    if (line == null) continue;
                    string tail = line.StartsWith(PlacedKey, StringComparison.OrdinalIgnoreCase)
                        ? line.Substring(PlacedKey.Length)
                        : line.StartsWith(OldKey, StringComparison.OrdinalIgnoreCase) ? line.Substring(OldKey.Length) : null;
                    if (tail == null) continue;
                    string[] parts = tail.Split('_');
                    if (parts.Length != 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int z)) continue;
                    Vector3 at = new Vector3(x, WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f, z);
                    bool dup = false;
                    foreach (Vector3 k in known) if ((k - at).sqrMagnitude < 4f) { dup = true; break; }
                    if (!dup) known.Add(at);
                }
                return known;
            }

            // The nearest altar of the given spot's biome.
            public static bool NearestOfBiome(Vector3 from, out Vector3 best)
            {
                // Returns the closest placed altar whose biome matches the point's; false when
                // there is no world generator or no altar in that biome.
                best = Vector3.zero;
                WorldGenerator gen = WorldGenerator.instance;
                if (gen == null) return false;
                Heightmap.Biome b = gen.GetBiome(from);
                float d = float.MaxValue;
                foreach (Vector3 p in Placed())
                {
                    if (gen.GetBiome(p) != b) continue;
                    float dd = (p - from).sqrMagnitude;
                    if (dd < d) { d = dd; best = p; }
                }
                return d < float.MaxValue;
            }
            public static bool Where(out Vector3 at)
            {
                // Closest placed altar to the local player. With no local player every distance is
                // 0, so the first placed altar is returned. False only when none are placed.
                at = Vector3.zero;
                Player lp = Player.m_localPlayer;
                float best = float.MaxValue;
                foreach (Vector3 p in Placed())
                {
                    float d = lp != null ? (p - lp.transform.position).sqrMagnitude : 0f;
                    if (d < best) { best = d; at = p; }
                }
                return best < float.MaxValue;
            }

            private static void ServerTick()
            {
                // Runs every 15 s, only on the server, once the world and the altar prefab exist.
                // Duplicates are merged before anything else.
                if (Time.unscaledTime < nextTry) return;
                nextTry = Time.unscaledTime + 15f;
                ZNet net = ZNet.instance;
                ZoneSystem zs = ZoneSystem.instance;
                if (net == null || !net.IsServer() || zs == null || ZDOMan.instance == null || WorldGenerator.instance == null || prefab == null) return;
                Dedupe();
                // Once placement is done, checks stop for good when deduplication has finished,
                // and otherwise come every 60 s until it has.
                if (WorldKeys.Has(DoneKey))
                {
                    nextTry = deduped ? float.MaxValue : Time.unscaledTime + 60f;
                    return;
                }
                // The first tick can run before the locations exist.
                if (zs.m_locationInstances == null || zs.m_locationInstances.Count == 0) return;

                // Spots stay at least 300 m from the start temple, taken as the origin when it is
                // missing. The cache is cleared so the placed list is fresh.
                Vector3 start = Vector3.zero;
                foreach (ZoneSystem.LocationInstance l in zs.m_locationInstances.Values)
                    if (l.m_location != null && l.m_location.m_prefabName == "StartTemple") { start = l.m_position; break; }
                knownAt = -999f;
                List<Vector3> occupied = new List<Vector3>(Placed());
                int done = 0;
                List<Vector3> have = Standing();
                foreach (Vector3 p in Spots(start, occupied))
                {
                    // A spot within 30 m of an altar ZDO that already exists is skipped, even if
                    // the world keys do not list it.
                    if (Near(have, p, 30f)) continue;
                    have.Add(p);
                    int hash = Name.GetStableHashCode();
                    // The altar is written straight into the ZDO store, so it exists even where no
                    // player has loaded the zone. Its yaw comes from the position: (100, 200)
                    // gives 517 + 462 = 979, and 979 mod 360 is 259 degrees.
                    ZDO z = ZDOMan.instance.CreateNewZDO(p, hash);
                    if (z == null) continue;
                    z.Persistent = true;
                    z.Type = prefab.GetComponent<ZNetView>().m_type;
                    z.Distant = false;
                    z.SetPrefab(hash);
                    z.SetRotation(Quaternion.Euler(0f, Mathf.Abs(p.x * 5.17f + p.z * 2.31f) % 360f, 0f));
                    WorldKeys.Set(PlacedKey + Mathf.RoundToInt(p.x) + "_" + Mathf.RoundToInt(p.z));
                    done++;
                }
                // Done is recorded even when no spot was found, so placement does not run again in
                // this world.
                WorldKeys.Set(DoneKey);
                knownAt = -999f;
                Plugin.Log?.LogInfo($"[MonolithBoss] altars of the First Warden placed: {done}, {PerBiome} per biome");
            }

            /// <summary>
            /// Every altar ZDO known to ZdoRegistry under the altar prefab name.
            /// </summary>
            private static List<ZDO> AllZdos() { return PassiveTree.Encounters.ZdoRegistry.Of(Name); }

            private static List<Vector3> Standing()
            {
                List<Vector3> at = new List<Vector3>();
                foreach (ZDO z in AllZdos()) at.Add(z.GetPosition());
                return at;
            }

            /// <summary>
            /// Horizontal distance only; height is ignored.
            /// </summary>
            private static bool Near(List<Vector3> list, Vector3 at, float r)
            {
                foreach (Vector3 p in list)
                {
                    float dx = p.x - at.x, dz = p.z - at.z;
                    if (dx * dx + dz * dz < r * r) return true;
                }
                return false;
            }

            // One record per altar: of twins on one spot the one holding more
            // is kept, the other destroyed where this session owns it.
            private static void Dedupe()
            {
                // Runs until a pass holds nothing back. Two records within 3 m are twins, and the
                // one holding more shards and runes stays. An empty loser is claimed when unowned
                // and destroyed when this session owns it; any other loser is held back and tried
                // on a later tick.
                if (deduped) return;
                List<ZDO> all = AllZdos();
                int died = 0, hold = 0;
                List<ZDO> keep = new List<ZDO>();
                foreach (ZDO z in all)
                {
                    ZDO win = null;
                    foreach (ZDO k in keep) if ((k.GetPosition() - z.GetPosition()).sqrMagnitude < 9f) { win = k; break; }
                    if (win == null) { keep.Add(z); continue; }
                    ZDO lose = z;
                    if (Stored(z) > Stored(win)) { keep[keep.IndexOf(win)] = z; lose = win; }
                    if (Stored(lose) > 0) { hold++; continue; } // an altar holding anything is never destroyed
                    if (!lose.HasOwner()) lose.SetOwner(ZDOMan.GetSessionID());
                    if (lose.IsOwner()) { ZDOMan.instance.DestroyZDO(lose); died++; }
                    else hold++;
                }
                if (died > 0) Plugin.Log?.LogInfo($"[MonolithBoss] summon altars: {died} duplicate records removed, {keep.Count} altars stand");
                if (hold == 0) deduped = true;
            }

            private static int Stored(ZDO z)
            {
                // Shards plus blood runes; zero means the altar holds nothing.
                return z.GetInt(MonolithBoss.Altar.Stand.ShardCountKey, 0) + z.GetInt(MonolithBoss.Altar.Stand.BloodKey, 0);
            }

            private static float Rnd(ref uint state)
            {
                // A 32-bit linear congruential step that wraps on overflow. The top 24 bits over
                // 2^24 give a value in [0, 1): state 1 becomes 1015568748, and 1015568748 >> 8 =
                // 3967065, about 0.236.
                state = state * 1664525u + 1013904223u;
                return (state >> 8) / 16777216f;
            }

            // Scattered deterministically from the world seed: away from the
            // start, water, steep ground, other altars and every location.
            private static List<Vector3> Spots(Vector3 start, List<Vector3> have)
            {
                // The same seed and the same existing altars give the same spots. The seed is made
                // odd, so the state is never zero. A location keeps clear its exterior radius, at
                // least 8 m (16 m when the location is unknown), plus 12 m; an exterior radius of
                // 20 clears 32 m.
                WorldGenerator gen = WorldGenerator.instance;
                ZoneSystem zs = ZoneSystem.instance;
                uint state = (uint)(((ZNet.World != null ? ZNet.World.m_seed : 0) * 214013 + 625341585) | 1);
                List<KeyValuePair<Vector3, float>> clear = new List<KeyValuePair<Vector3, float>>();
                foreach (ZoneSystem.LocationInstance l in zs.m_locationInstances.Values)
                    clear.Add(new KeyValuePair<Vector3, float>(l.m_position, (l.m_location != null ? Mathf.Max(l.m_location.m_exteriorRadius, 8f) : 16f) + 12f));

                Dictionary<Heightmap.Biome, int> perBiome = new Dictionary<Heightmap.Biome, int>();
                foreach (Vector3 p in have)
                {
                    Heightmap.Biome b = gen.GetBiome(p);
                    perBiome.TryGetValue(b, out int n);
                    perBiome[b] = n + 1;
                }

                List<Vector3> all = new List<Vector3>(have);
                List<Vector3> found = new List<Vector3>();
                int want = PerBiome;
                // Up to 60000 draws. The square root spreads points evenly over a 10200 m disc. A
                // draw is rejected for ocean, unleveled or full biomes, for being near the start,
                // under water or on ground varying more than 3 over 8 m, for being within 600 m of
                // any altar, or for being inside a location's clearance.
                for (int i = 0; i < 60000; i++)
                {
                    float ang = Rnd(ref state) * Mathf.PI * 2f;
                    float dist = Mathf.Sqrt(Rnd(ref state)) * 10200f;
                    Vector3 p = new Vector3(Mathf.Sin(ang) * dist, 0f, Mathf.Cos(ang) * dist);
                    Heightmap.Biome b = gen.GetBiome(p.x, p.z, 0.02f, false);
                    if (b == Heightmap.Biome.Ocean || b == Heightmap.Biome.None || BiomeLevels.Of(b) <= 0) continue;
                    if (perBiome.TryGetValue(b, out int n) && n >= want) continue;
                    if (Vector3.Distance(new Vector3(start.x, 0, start.z), p) < 300f) continue;
                    float gh = gen.GetHeight(p.x, p.z);
                    if (gh - Water < 2f) continue; // no altar under water
                    p.y = gh;
                    gen.GetTerrainDelta(p, 8f, out float amp, out Vector3 slope);
                    if (amp > 3f) continue;
                    bool taken = false;
                    foreach (Vector3 o in all)
                    {
                        float dx = o.x - p.x, dz = o.z - p.z;
                        if (dx * dx + dz * dz < 600f * 600f) { taken = true; break; }
                    }
                    if (!taken)
                    {
                        foreach (KeyValuePair<Vector3, float> c in clear)
                        {
                            float dx = c.Key.x - p.x, dz = c.Key.z - p.z;
                            if (dx * dx + dz * dz < c.Value * c.Value) { taken = true; break; }
                        }
                    }
                    if (taken) continue;
                    found.Add(p);
                    all.Add(p);
                    // n is 0 when the biome had no altar yet, since TryGetValue above leaves it at
                    // its default.
                    perBiome[b] = n + 1;
                }
                return found;
            }

            // A copy of the Moder altar out of its location prefab, recoloured
            // to the rune glow; null when it cannot be had.
            private static GameObject Look()
            {
                // The search happens once, and only after the zone system has its locations. The
                // flag is set before the copy is tried, so after a failure the fallback table is
                // used from then on.
                if (looked) return look;
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null || zs.m_locations == null) return null;
                looked = true;
                try
                {
                    foreach (ZoneSystem.ZoneLocation loc in zs.m_locations)
                    {
                        if (loc == null || loc.m_prefabName != "Dragonqueen" || !loc.m_prefab.IsValid) continue;
                        loc.m_prefab.Load();
                        GameObject src = loc.m_prefab.Asset;
                        if (src == null) break;
                        Transform anchor = Find(src.transform, "offeraltar_dragon");
                        GameObject copy = new GameObject("PT_WardenAltar_Look");
                        copy.transform.SetParent(MonolithBoss.Shelf(), false);
                        foreach (string part in new[] { "Dragonlocation", "Altar" })
                        {
                            Transform t = Find(src.transform, part);
                            if (t == null) continue;
                            GameObject piece = UnityEngine.Object.Instantiate(t.gameObject, copy.transform, false);
                            // Each piece sits where it did relative to the altar anchor in the
                            // location, so the altar lands on the stand's origin. Without the
                            // anchor each piece lands at the origin.
                            piece.transform.localPosition = src.transform.InverseTransformPoint(t.position) - src.transform.InverseTransformPoint(anchor != null ? anchor.position : t.position);
                            piece.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * t.rotation;
                        }
                        // When neither part was found, the empty copy is destroyed and the
                        // fallback table is used.
                        if (copy.transform.childCount == 0)
                        {
                            UnityEngine.Object.Destroy(copy);
                            break;
                        }
                        Transform rune = Find(copy.transform, "RuneStone_DragonQueen");
                        if (rune != null) UnityEngine.Object.DestroyImmediate(rune.gameObject);
                        Strip(copy);
                        Runic(copy);
                        look = copy;
                        break;
                    }
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[MonolithBoss] altar model: " + e.Message); }
                Plugin.Log?.LogInfo("[MonolithBoss] altar model: " + (look != null ? "Moder altar copy" : "runed table"));
                return look;
            }

            private static Transform Find(Transform t, string name)
            {
                // Depth-first search by exact name, starting with the transform itself; null when
                // nothing matches.
                if (t.name == name) return t;
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform hit = Find(t.GetChild(i), name);
                    if (hit != null) return hit;
                }
                return null;
            }

            // Everything that would make the copy do something besides being seen.
            private static void Strip(GameObject go)
            {
                // Removes every component that would take offerings, read runes, take damage,
                // count as a building piece or join the network. DestroyImmediate is used because
                // Dress copies the object in the same frame, and a deferred destroy would leave
                // these parts in the copy.
                foreach (OfferingBowl o in go.GetComponentsInChildren<OfferingBowl>(true)) UnityEngine.Object.DestroyImmediate(o);
                foreach (ItemStand s in go.GetComponentsInChildren<ItemStand>(true)) UnityEngine.Object.DestroyImmediate(s);
                foreach (RuneStone r in go.GetComponentsInChildren<RuneStone>(true)) UnityEngine.Object.DestroyImmediate(r);
                foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(w);
                foreach (Piece p in go.GetComponentsInChildren<Piece>(true)) UnityEngine.Object.DestroyImmediate(p);
                foreach (ZSyncTransform z in go.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(z);
                foreach (ZNetView v in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(v);
            }

            private static float Lum(Color c)
            {
                // Relative luminance of a colour, weighting green most and blue least.
                return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            }

            // Lights, particles and emission turned to the rune glow, keeping
            // each material's brightness.
            private static void Runic(GameObject go)
            {
                // Lights and particle start colours take the glow colour, with particles ranging
                // between it and a pale blue.
                Color glow = MonolithBoss.Rungard.Glow;
                foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = glow;
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(glow, new Color(0.5f, 0.95f, 1f));
                }
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        // Emissions whose brightest channel is under 0.05 stay dark. Each other
                        // emissive slot gets a new material whose emission is the glow scaled to
                        // 1.5 times the old luminance. An old luminance of 0.4 with Rungard's glow
                        // at about 0.697 gives a scale of about 0.86.
                        if (m == null || !m.HasProperty("_EmissionColor")) continue;
                        Color e = m.GetColor("_EmissionColor");
                        float peak = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                        if (peak < 0.05f) continue;
                        float want = Lum(e) * 1.5f;
                        float own = Lum(glow);
                        mats[i] = new Material(m) { name = "PT_WardenAltar_" + m.name };
                        mats[i].SetColor("_EmissionColor", own > 0.001f ? glow * (want / own) : glow * peak);
                    }
                    r.sharedMaterials = mats;
                }
            }
        }
    }
}
