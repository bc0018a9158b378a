/*
 * Keeps a rarity tier for each creature (common, magic, rare, unique) as an integer in its ZDO,
 * binds the related config entries and registers console commands for handing out and inspecting
 * tiers. Bind creates the entries, hands the same section to other subsystems' Bind methods and
 * hooks the overlay settings so any change repaints every rarity look. Of reads the tier back. Set
 * writes it directly and then reapplies difficulty, modifiers and look, while Give sets the
 * creature's level from the tier's star count and leaves the rest to RarityRoll.Sync. Every write
 * first claims ZDO ownership and gives up if the local peer still isn't the owner. Harmony
 * postfixes attach look and modifier components in Character.Awake and register the commands in
 * Terminal.InitTerminal.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using H = HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Монстры бывают обычные, волшебные, редкие и уникальные. Редкость записана
    /// в ZDO и держится вместе со звёздами.
    /// </summary>
    public static class CreatureRarity
    {
        /// <summary>
        /// ZDO integer key for the tier. Set writes 0 for common, and 0 is also what Of reads when
        /// the key was never written.
        /// </summary>
        public const string Key = "pt.crar";

        /// <summary>
        /// Read and changed at runtime; Bind hooks its SettingChanged so toggling it repaints
        /// creatures already in the world.
        /// </summary>
        public static ConfigEntry<bool> ShowOverlay;
        public static ConfigEntry<bool> TintBody;
        /// <summary>
        /// Config section shared by the three look entries (overlay, strength, tint).
        /// </summary>
        public const string Look = "5. Controls";

        /// <summary>
        /// Kept within 0.1..3 by the AcceptableValueRange given in Bind.
        /// </summary>
        public static ConfigEntry<float> OverlayStrength;

        /// <summary>
        /// Section for the difficulty entries; Bind also passes it to BossStars, RaidLevels,
        /// Permadeath and StarterStaves so their entries land under the same heading.
        /// </summary>
        public static string Section { get { return "7. Enemy difficulty"; } }
        /// <summary>
        /// Bound through RuntimeSettings rather than config.Bind directly, with its range kept to
        /// 0..3 by Say.
        /// </summary>
        public static ConfigEntry<float> ModStrength;
        /// <summary>
        /// Raw comma-separated text; an empty string is the default.
        /// </summary>
        public static ConfigEntry<string> ModsOff;

        /// <summary>
        /// Must run before any entry is read, since every ConfigEntry field stays null until here.
        /// The SettingChanged hooks are attached last, after the entries they hang on exist.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            ShowOverlay = config.Bind(Look, "Show rarity overlay", true,
                new ConfigDescription(
                    "Draw the glowing outline around magic, rare and unique creatures.\n"
                    + "Рисовать светящийся контур вокруг волшебных, редких и уникальных существ."));
            OverlayStrength = config.Bind(Look, "Overlay strength", 1f,
                new ConfigDescription(
                    "How bright that outline is. 0.5 is a hint, 2 is unmistakable across a field.\n"
                    + "Насколько ярок контур. 0,5 - намёк, 2 - видно через всё поле.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            TintBody = config.Bind(Look, "Tint the creature", false,
                new ConfigDescription(
                    "Also wash the creature's own skin with its rarity colour. Off by default: some creatures wear it badly.\n"
                    + "Заодно подкрашивать саму шкуру существа цветом редкости. По умолчанию выключено: не всякому идёт."));
            // The result is stored on CreatureStars, not in this class, so this class only ever
            // sees it through CreatureStars.
            CreatureStars.TameToStars = RuntimeSettings.Bind(config, Section, "Stars instead of modifiers when tamed", true,
                new ConfigDescription(
                    "On: taming removes the creature's modifiers and keeps its stars, so tame animals never carry modifiers. Off: a tamed creature keeps its modifiers, one per star, and so do its young.\n"
                    + "Включено: приручение снимает модификаторы и оставляет звёзды - на ручных модификаторов не бывает. Выключено: приручённое сохраняет модификаторы, по одному на звезду, как и его потомство."));

            // Say puts the English and Russian text on two lines and caps the value to 0..3.
            ModStrength = RuntimeSettings.Bind(config, Section, "Modifier strength", 1f,
                Say("Pulls every modifier at once. It multiplies not the value but how far it differs from nothing, so half strength on Armored means weaker, not 'takes 35% instead of 70%'.",
                    "Тянет все модификаторы разом. Множит не значение, а то, чем оно отличается от «ничего»: половинная сила у бронированного значит «слабее», а не «получает 35% вместо 70%».",
                    0f, 3f));
            ModsOff = RuntimeSettings.Bind(config, Section, "Modifiers turned off", "",
                new ConfigDescription(
                    "Modifiers that never appear, by name, separated by commas: blink, splitting. Run pt_mod with no arguments to see every name. Empty means all of them are in play.\n"
                    + "Какие модификаторы не выпадают - именами через запятую: blink, splitting. Команда pt_mod без аргументов печатает все имена. Пусто - в игре все."));

            // These four bind into the same difficulty section, so their entries sit beside the
            // ones above.
            BossStars.Bind(config, Section);
            RaidLevels.Bind(config, Section);
            Permadeath.Bind(config, Section);
            StarterStaves.BindSummons(config, Section);

            // Связка модификаторов не зависит от редкости.
            ModifierTuning.Bind(config);

            // Until this runs, RarityRoll.Enabled is null and Working treats the roll as switched
            // on.
            RarityRoll.Bind(config);

            // Each of the three look settings triggers a full RefreshAll, so a change shows on
            // every existing creature, not only on ones created afterwards.
            ShowOverlay.SettingChanged += (s, e) => { RarityLook.RefreshAll(); };
            OverlayStrength.SettingChanged += (s, e) => { RarityLook.RefreshAll(); };
            TintBody.SettingChanged += (s, e) => { RarityLook.RefreshAll(); };
        }

        /// <summary>
        /// Builds a bilingual description joined by a newline plus a float range. The 0..20
        /// defaults apply only when a caller omits the bounds.
        /// </summary>
        static ConfigDescription Say(string english, string russian, float low = 0f, float high = 20f)
        {
            return new ConfigDescription(english + "\n" + russian, new AcceptableValueRange<float>(low, high));
        }

        /// <summary>
        /// False when the difficulty system is off or the roll toggle is false. A null Enabled
        /// counts as on. While this is false, Of reports common even though the ZDO still holds the
        /// stored tier.
        /// </summary>
        public static bool Working
        {
            get { return EnemyDifficulty.SystemOn && (RarityRoll.Enabled == null || RarityRoll.Enabled.Value); }
        }

        /// <summary>Редкость создания. Её значение лежит в ZDO, поэтому
        /// доступно при любом создании, и первом, и загруженном.</summary>
        public static ItemRarity Of(Character c)
        {
            // Returns common without touching the ZDO when rarity is switched off or there is no
            // creature.
            if (!Working || c == null)
            {
                return ItemRarity.Common;
            }
            // A missing or invalid view has no ZDO to read, so the creature counts as common.
            ZNetView view = c.m_nview;
            if (view == null || !view.IsValid())
            {
                return ItemRarity.Common;
            }
            // Values outside 0..Rarity.All.Length-1 fall back to common. For example, if
            // Rarity.All held four entries, a stored 5 or -1 would read as common.
            int v = view.GetZDO().GetInt(Key, 0);
            return v >= 0 && v < Rarity.All.Length ? (ItemRarity)v : ItemRarity.Common;
        }

        /// <summary>Записать редкость и сразу применить её: сложность, модификаторы
        /// и оболочку. False, если существо чужое.</summary>
        public static bool Set(Character c, ItemRarity r)
        {
            // A null creature is folded into the null-view check, so both cases return false.
            ZNetView view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            // Claims ownership when another peer holds the ZDO, then checks again. Only the second
            // check decides whether the write happens.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            if (!view.IsOwner())
            {
                return false;
            }
            // Common - нулевое значение ключа.
            if (r == ItemRarity.Common)
            {
                view.GetZDO().Set(Key, 0);
            }
            else
            {
                view.GetZDO().Set(Key, (int)r);
            }
            // The ZDO is written first so that difficulty, modifiers and look all read the new
            // tier. Ensure may return null, in which case the refresh is skipped.
            EnemyDifficulty.Ensure(c);
            RarityMods.Born(c);
            RarityLook.Ensure(c)?.Refresh();
            return true;
        }

        /// <summary>Название редкости для сообщения
        /// или null для обычной.</summary>
        public static string Word(ItemRarity r)
        {
            // Null for common lets callers supply their own word with ??, as Told does.
            return r == ItemRarity.Common ? null : Rarity.Of(r).Shown;
        }

        /// <summary>Цвет редкости.</summary>
        public static Color Hue(ItemRarity r)
        {
            // Returns the rarity entry's Name member, which here is typed as a Color.
            return Rarity.Of(r).Name;
        }

        // --- Раздача самим игроком ---------------------------------------------

        /// <summary>Тень - чисто атмосферное существо. Под редкость она не попадает
        /// никогда, даже при ручной записи.</summary>
        public static bool Atmospheric(Character c)
        {
            // Matches the exact prefab name. Eligible checks this first, so Mark, MarkOne, Aimed
            // and the commands that filter on Eligible never pick such a creature.
            return c != null && Utils.GetPrefabName(c.gameObject) == "ShadowPerson";
        }

        /// <summary>Кого можно пометить. Игроков, боссов, призванных и мёртвых - нет;
        /// ручных - только если приручение не меняет модификаторы на звёзды.</summary>
        public static bool Eligible(Character c)
        {
            // Checks run from the specific exclusions to the tag rules, and the first failing one
            // returns false.
            if (Atmospheric(c))
            {
                return false;
            }
            if (Selnotix.Api.Creatures.IsLeftAlone(c))
            {
                return false;
            }
            CreatureTags.Mark m = CreatureTags.Of(c);
            // A creature with no tags at all is rejected as well.
            if (m == CreatureTags.Mark.None)
            {
                return false;
            }
            // Any one of these bits is enough to reject. For example, a creature tagged both Tamed
            // and Summoned fails here before the tamed rule is reached.
            if ((m & (CreatureTags.Mark.Player | CreatureTags.Mark.Boss | CreatureTags.Mark.Summoned | CreatureTags.Mark.Dead)) != CreatureTags.Mark.None)
            {
                return false;
            }
            // Untamed creatures pass. A tamed one passes only when StarsWhenTamed is false.
            return (m & CreatureTags.Mark.Tamed) == CreatureTags.Mark.None || !CreatureStars.StarsWhenTamed;
        }

        /// <summary>Выставить редкость существам рядом. Возвращает, скольким
        /// она досталась.</summary>
        public static int Mark(ItemRarity r, float radius)
        {
            // The local player is the centre of the radius. Without one, nothing is marked and 0
            // is returned.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }
            int n = 0;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // The distance is measured in 3D between transform positions, so height counts. A
                // creature exactly at the radius is still included.
                if (c == null || !Eligible(c) || Vector3.Distance(c.transform.position, player.transform.position) > radius)
                {
                    continue;
                }
                // Only successful writes are counted. Creatures owned by another peer that can't
                // be claimed are left out of n.
                if (Give(c, r))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>Существо, на которое смотрит камера.</summary>
        public static Character Aimed(float reach = 60f)
        {
            // Works in two passes: the nearest eligible creature hit by the camera ray, or failing
            // that, the eligible creature closest in angle to the view direction.
            Camera cam = Utils.GetMainCamera();
            Player player = Player.m_localPlayer;
            if (cam == null || player == null)
            {
                return null;
            }
            Vector3 from = cam.transform.position;
            Vector3 dir = cam.transform.forward;
            // RaycastAll returns every hit along the ray in no guaranteed order, so the nearest
            // eligible one is tracked by distance. Ineligible colliders in front of it don't block
            // the choice.
            RaycastHit[] hits = Physics.RaycastAll(from, dir, reach);
            float best = float.MaxValue;
            Character result = null;
            foreach (RaycastHit h in hits)
            {
                // The hit collider may sit on a child object, so the Character is looked up
                // through the parents.
                var c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
                if (c == null || c == player || !Eligible(c))
                {
                    continue;
                }
                if (h.distance < best)
                {
                    best = h.distance;
                    result = c;
                }
            }
            if (result != null)
            {
                return result;
            }
            // Промах наводкой: берём того, к кому ближе всего на линии взгляда.
            Character nearest = null;
            // Starts at 20 degrees, so only creatures within 20° of the view line can win. For
            // example, a creature at 15° beats one at 18°, and one at 25° is never chosen.
            float bestAngle = 20f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || !Eligible(c))
                {
                    continue;
                }
                // Measured from the camera, not the player, both for the reach limit and for the
                // angle.
                Vector3 to = c.GetCenterPoint() - from;
                if (to.magnitude > reach)
                {
                    continue;
                }
                float angle = Vector3.Angle(dir, to);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    nearest = c;
                }
            }
            return nearest;
        }

        /// <summary>Выставить редкость настоящим выпадением: звёзды по редкости,
        /// остальное подхватывает RarityRoll.Sync.</summary>
        public static bool Give(Character c, ItemRarity r)
        {
            // Unlike Set, this never writes Key itself. The tier is meant to follow from the star
            // level once RarityRoll.Sync runs.
            ZNetView view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            if (!view.IsOwner())
            {
                return false;
            }
            // This flag is set before the level changes; pt_stars sets the same flag.
            view.GetZDO().Set("pt.crar.stars", true);
            // Уровень на единицу больше числа звёзд.
            c.SetLevel(CreatureStars.StarsOf(r) + 1);
            // Runs after SetLevel so Sync sees the new level.
            RarityRoll.Sync(c);
            return true;
        }

        /// <summary>Выставить редкость этому существу. False, если выставлять некуда:
        /// существа нет, оно не подходит или чужое.</summary>
        public static bool MarkOne(Character c, ItemRarity r)
        {
            // The checks short-circuit in order: null, then Eligible, then Give's ownership check.
            // So false can mean any of the three.
            return c != null && Eligible(c) && Give(c, r);
        }

        /// <summary>Строка о существе для разговора с ним.</summary>
        public static string Told(Character c)
        {
            // This message is used when the aim found no creature.
            if (c == null)
            {
                return "под курсором никого";
            }
            string name = c.m_name;
            // Without a Localization instance, the raw name token is shown unchanged.
            if (Localization.instance != null)
            {
                name = Localization.instance.Localize(name);
            }
            ItemRarity r = Of(c);
            // An empty modifier list is shown as "нет".
            string mods = RarityMods.Names(RarityMods.On(c));
            if (string.IsNullOrEmpty(mods))
            {
                mods = "нет";
            }
            // Produces a single line such as "name [tags]: rare, модификаторы: ..., здоровье
            // 45/60", with both health values rounded to whole numbers.
            return name + " [" + CreatureTags.Say(c) + "]: " + (Word(r) ?? "обычное")
                + ", модификаторы: " + mods
                + ", здоровье " + Mathf.RoundToInt(c.GetHealth()) + "/" + Mathf.RoundToInt(c.GetMaxHealth());
        }

        /// <summary>Выставить перед игроком ряд из одного существа во всех четырёх
        /// редкостях. ИИ у них выключен, так что ряд стоит на месте.</summary>
        public static bool Row(string prefabName)
        {
            Player player = Player.m_localPlayer;
            ZNetScene scene = ZNetScene.instance;
            if (player == null || scene == null)
            {
                return false;
            }
            // A null or empty name falls back to Greydwarf. An unknown prefab returns false before
            // anything is spawned.
            GameObject prefab = scene.GetPrefab(string.IsNullOrEmpty(prefabName) ? "Greydwarf" : prefabName);
            if (prefab == null)
            {
                return false;
            }
            ItemRarity[] steps = { ItemRarity.Common, ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Unique };
            Vector3 side = player.transform.right;
            // The centre of the row is 6 m in front of the player.
            Vector3 centre = player.transform.position + player.transform.forward * 6f;
            for (int i = 0; i < steps.Length; i++)
            {
                // Offsets are centred on the middle of the row. With four steps, (i - 1.5) * 2.6
                // gives -3.9, -1.3, 1.3 and 3.9 m along the player's right.
                Vector3 at = centre + side * ((i - (steps.Length - 1) / 2f) * 2.6f);
                // Each spawn is rotated to face back towards the player.
                GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));
                var c = go != null ? go.GetComponent<Character>() : null;
                if (c == null)
                {
                    continue;
                }
                // Ряд стоит, а не делает всё, что обычно делают монстры.
                var ai = c.GetComponent<global::BaseAI>();
                if (ai != null)
                {
                    // Only the AI component is disabled; the creature itself still runs and still
                    // receives its tier below.
                    ai.enabled = false;
                }
                // Give is called without Eligible, so any prefab with a Character gets the tier.
                // Its result is ignored, and Row returns true even if some spawns had no
                // Character.
                Give(c, steps[i]);
            }
            return true;
        }

        // --- Оболочка и модификаторы цепляются к каждому созданию ---

        [H.HarmonyPatch(typeof(Character), "Awake")]
        static class Character_Awake_Rarity
        {
            /// <summary>
            /// Runs after every Character.Awake, including creatures loaded from an existing ZDO.
            /// Players are skipped.
            /// </summary>
            static void Postfix(Character __instance)
            {
                if (__instance is Player)
                {
                    return;
                }
                // Оболочка пробует примениться при любом создании: после перезахода
                // редкость берётся из ZDO через Awake, а не только при первой раздаче.
                RarityLook.Ensure(__instance);
                // Modifier components are attached to every non-player creature whatever its tier.
                RarityMods.Worn.Ensure(__instance);
                RarityMods2.Habits.Ensure(__instance);
            }
        }

        /// <summary>
        /// Static guard: if InitTerminal runs again, the commands are not registered a second time.
        /// </summary>
        static bool listed = false;

        [H.HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Terminal_InitTerminal_Rarity
        {
            static void Postfix()
            {
                if (listed) return;
                listed = true;
                // pt_rarity [tier] [radius]: marks eligible creatures around the player through
                // Mark, which goes through Give.
                new Terminal.ConsoleCommand("pt_rarity", "[редкость] [радиус] - пометить существ вокруг: common, magic, rare, unique",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (Player.m_localPlayer == null)
                        {
                            args.Context?.AddString("нет персонажа");
                            return;
                        }
                        // Без слова - редкая.
                        ItemRarity r = ItemRarity.Rare;
                        // With no word given, the tier stays Rare. A word that fails to parse
                        // aborts the command and lists the valid words.
                        if (args.Args != null && args.Args.Length > 1 && !Rarity.Parse(args.Args[1], out r))
                        {
                            args.Context?.AddString("не понял редкость: " + Rarity.Words());
                            return;
                        }
                        float radius = 20f;
                        // Non-numbers keep the 20 m default; numbers are clamped, so 500 becomes
                        // 200 and 1 becomes 2.
                        if (args.Args != null && args.Args.Length > 2 && float.TryParse(args.Args[2], out float rr))
                        {
                            radius = Mathf.Clamp(rr, 2f, 200f);
                        }
                        args.Context?.AddString("помечено: " + Mark(r, radius));
                    });

                // pt_rarity_row [prefab]: spawns the four-tier row through Row.
                new Terminal.ConsoleCommand("pt_rarity_row", "[префаб] - выставить перед собой ряд: обычный, волшебный, редкий, уникальный",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (Player.m_localPlayer == null)
                        {
                            args.Context?.AddString("нет персонажа");
                            return;
                        }
                        if (ZNetScene.instance == null)
                        {
                            args.Context?.AddString("сцена не готова");
                            return;
                        }
                        // The failure message assumes a missing prefab, since the player and scene
                        // were checked just above.
                        string prefabName = args.Args != null && args.Args.Length > 1 ? args.Args[1] : "Greydwarf";
                        if (!Row(prefabName))
                        {
                            args.Context?.AddString("нет префаба " + prefabName);
                            return;
                        }
                        args.Context?.AddString("ряд выставлен: " + prefabName + " - обычный, волшебный, редкий, уникальный");
                    });

                // pt_rarity_at [tier]: the aim is resolved before the arguments, so with no target
                // every other input is ignored.
                new Terminal.ConsoleCommand("pt_rarity_at", "[редкость] - сменить редкость существу под курсором; без слова - что на нём сейчас: " + Rarity.Words(),
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Character c = Aimed();
                        if (c == null)
                        {
                            args.Context?.AddString("под курсором никого - навёл мимо или слишком далеко");
                            return;
                        }
                        if (args.Args == null || args.Args.Length < 2)
                        {
                            args.Context?.AddString(Told(c));
                            return;
                        }
                        if (!Rarity.Parse(args.Args[1], out ItemRarity r))
                        {
                            args.Context?.AddString("не понял редкость: " + Rarity.Words());
                            return;
                        }
                        // Checked here only to give a specific message. MarkOne checks again, so a
                        // false from it below means Give could not write.
                        if (!Eligible(c))
                        {
                            args.Context?.AddString(c.IsTamed()
                                ? "это ручное животное - редкость на ручных не живёт"
                                : "этому существу редкость не достаётся");
                            return;
                        }
                        if (!MarkOne(c, r))
                        {
                            args.Context?.AddString("не вышло записать - существо принадлежит другому игроку");
                            return;
                        }
                        args.Context?.AddString(Told(c));
                    });

                new Terminal.ConsoleCommand("pt_rarity_look", "- чем рисуется оболочка и почему её может быть не видно",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // Report returns one multi-line string, which is split so each line goes
                        // to the console separately.
                        foreach (string line in RarityLook.Report().Split('\n'))
                        {
                            args.Context?.AddString(line);
                        }
                    });

                new Terminal.ConsoleCommand("pt_rarity_tune", "[что] [число] - core, rim, halo, outline, rimpow, pulse, far, reach",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // Needs both a property name and a number; otherwise a usage example is
                        // printed. The name is lowercased before Tune matches it.
                        if (args.Args == null || args.Args.Length < 3 || !float.TryParse(args.Args[2], out float v))
                        {
                            args.Context?.AddString("pt_rarity_tune core 0.8   (core, rim, halo, outline, rimpow, pulse, far, reach)");
                            return;
                        }
                        args.Context?.AddString(RarityLook.Tune(args.Args[1].ToLowerInvariant(), v) ? args.Args[1] + " = " + v : "не знаю такого свойства");
                    });

                // pt_mod [modifier] [radius]: the list of names in the description is built once,
                // at registration.
                new Terminal.ConsoleCommand("pt_mod", "[модификатор] [радиус] - надеть на существ вокруг: " + RarityMods.Words(),
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Player player = Player.m_localPlayer;
                        if (player == null)
                        {
                            args.Context?.AddString("нет персонажа");
                            return;
                        }
                        if (args.Args == null || args.Args.Length < 2 || !RarityMods.Parse(args.Args[1], out RarityMods.Mod mod))
                        {
                            args.Context?.AddString("не понял: " + RarityMods.Words());
                            return;
                        }
                        // Same radius rule as pt_rarity: 20 m by default, clamped to 2..200.
                        float radius = args.Args.Length > 2 && float.TryParse(args.Args[2], out float rr)
                            ? Mathf.Clamp(rr, 2f, 200f) : 20f;
                        int n = 0;
                        List<Character> all = Character.GetAllCharacters();
                        for (int i = 0; i < all.Count; i++)
                        {
                            Character c = all[i];
                            if (c == null || !Eligible(c) || Vector3.Distance(c.transform.position, player.transform.position) > radius)
                            {
                                continue;
                            }
                            // Combined with OR, so existing modifiers are kept and the new one is
                            // added on top.
                            RarityMods.Set(c, RarityMods.On(c) | mod);
                            // Записать мало: надетое ещё надо применить к уже стоящему существу.
                            RarityMods.Born(c);
                            // Counts every creature that passed the filter.
                            n++;
                        }
                        args.Context?.AddString("надето на " + n);
                    });

                // pt_sleep: prints why night isn't skipping, from the host flag, the time of day,
                // the local bed state and each character ZDO's in-bed flag.
                new Terminal.ConsoleCommand("pt_sleep", "- почему не уходит ночь", (Terminal.ConsoleEventArgs args) =>
                {
                    ZNet net = ZNet.instance;
                    EnvMan env = EnvMan.instance;
                    if (net == null || env == null)
                    {
                        args.Context?.AddString("мир не готов");
                        return;
                    }
                    args.Context?.AddString("хозяин мира: " + (net.IsServer() ? "да" : "НЕТ - ночь решает хост, не ты"));
                    args.Context?.AddString("время сна (вечер или ночь): " + (EnvMan.IsAfternoon() || EnvMan.IsNight() ? "да" : "НЕТ")
                        + ", время уже идёт скачком: " + (env.IsTimeSkipping() ? "ДА - уже спим" : "нет"));
                    Player player = Player.m_localPlayer;
                    args.Context?.AddString("ты в постели: " + (player != null && player.InBed() ? "да" : "НЕТ")
                        + ", привязан к месту: " + (player != null && player.IsAttached() ? "да" : "нет"));
                    // With no character ZDOs, the command stops after reporting that.
                    var zdos = net.GetAllCharacterZDOS();
                    if (zdos == null || zdos.Count == 0)
                    {
                        args.Context?.AddString("персонажей в мире не видно - ваниль в таком случае не спит");
                        return;
                    }
                    int inBed = 0;
                    foreach (var z in zdos)
                    {
                        // Players in bed are only counted. Those not in bed are listed by name and
                        // owner id.
                        if (z.GetBool(ZDOVars.s_inBed, false))
                        {
                            inBed++;
                            continue;
                        }
                        args.Context?.AddString($"  НЕ в постели: {z.GetString(ZDOVars.s_playerName, "без имени")} (владелец {z.GetOwner()})");
                    }
                    // Compares the count in bed with the total; any shortfall is reported as what
                    // holds the night.
                    args.Context?.AddString($"персонажей в мире {zdos.Count}, в постели {inBed}" + (inBed == zdos.Count ? " - все" : " - из-за остальных ночь и стоит"));
                });

                // pt_xp_by: sums XpBy and lists the entries from largest to smallest with their
                // shares. For example, 300 and 100 print as 75% and 25%.
                new Terminal.ConsoleCommand("pt_xp_by", "- сколько опыта принёс каждый род занятий", (Terminal.ConsoleEventArgs args) =>
                {
                    Progress p = Progress.Current;
                    if (p == null) { args.Context?.AddString("нет персонажа"); return; }
                    float total = 0f;
                    foreach (float v in p.XpBy.Values) total += v;
                    // A zero total returns before the division, so no percentage is ever computed
                    // against zero.
                    if (total <= 0f) { args.Context?.AddString("опыта пока нет"); return; }
                    var list = new List<KeyValuePair<string, float>>(p.XpBy);
                    list.Sort((x, y) => y.Value.CompareTo(x.Value));
                    foreach (var kv in list)
                    {
                        args.Context?.AddString($"{kv.Key}: {kv.Value:0} опыта, {kv.Value / total * 100f:0.#}%");
                    }
                    args.Context?.AddString($"всего {total:0} | уровень {p.Level}, до следующего {p.XpToNext:0}");
                });

                // pt_hp: for non-player creatures within 30 m, compares max health with base ×
                // level × the stored PT_EnemyHealthFactor.
                new Terminal.ConsoleCommand("pt_hp", "- откуда у ближайших существ столько здоровья", (Terminal.ConsoleEventArgs args) =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null) { args.Context?.AddString("нет персонажа"); return; }
                    args.Context?.AddString("уровень мира " + Game.m_worldLevel);
                    int shown = 0;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c is Player || Vector3.Distance(c.transform.position, player.transform.position) > 30f)
                        {
                            continue;
                        }
                        ZNetView view = c.m_nview;
                        ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
                        // Creatures with no ZDO, or no stored factor, use 1.
                        float factor = z != null ? z.GetFloat("PT_EnemyHealthFactor", 1f) : 1f;
                        float baseHealth = c.GetMaxHealthBase();
                        // The level is floored at 1, so the printed star count (level - 1) is
                        // never negative.
                        float levelCount = Mathf.Max(1, c.GetLevel());
                        float worldHealth = c.GetMaxHealth();
                        // A non-positive stored factor counts as 1 in this product, but the stored
                        // value is still printed. For example, base 100, level 3 and factor 1.5
                        // give 450.
                        float expected = baseHealth * levelCount * (factor > 0f ? factor : 1f);
                        // Ratio of actual to expected max health. With 540 in the world against an
                        // expected 450, it prints x1.2. A zero expectation prints 0.
                        float rest = expected > 0f ? worldHealth / expected : 0f;
                        RarityMods.Mod mods = RarityMods.On(c);
                        args.Context?.AddString(Utils.GetPrefabName(c.gameObject)
                            + ": " + Rarity.Of(Of(c)).Shown + ", звёзд " + (levelCount - 1f)
                            + (mods != RarityMods.Mod.None ? ", " + RarityMods.Names(mods) : "")
                            + " | основа " + baseHealth.ToString("0.#")
                            + " x звёзды " + levelCount.ToString("0.#")
                            + " x записано " + factor.ToString("0.###") + " = " + expected.ToString("0.#")
                            + ", в мире " + worldHealth.ToString("0.#")
                            + " -> остаток x" + rest.ToString("0.##"));
                        shown++;
                    }
                    if (shown == 0) args.Context?.AddString("рядом никого");
                });

                // pt_rarity_near: lists creatures within 30 m that have a non-common tier or any
                // modifier, then the roll settings.
                new Terminal.ConsoleCommand("pt_rarity_near", "- что надето на ближайших существах", (Terminal.ConsoleEventArgs args) =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context?.AddString("нет персонажа");
                        return;
                    }
                    int shown = 0;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c is Player || Vector3.Distance(c.transform.position, player.transform.position) > 30f)
                        {
                            continue;
                        }
                        ItemRarity r = Of(c);
                        RarityMods.Mod m = RarityMods.On(c);
                        // Common creatures with no modifiers are skipped; only unusual ones are
                        // listed.
                        if (r == ItemRarity.Common && m == RarityMods.Mod.None)
                        {
                            continue;
                        }
                        args.Context?.AddString(Utils.GetPrefabName(c.gameObject) + ": " + Rarity.Of(r).Shown
                            + ", здоровье " + Mathf.RoundToInt(c.GetHealth()) + "/" + Mathf.RoundToInt(c.GetMaxHealth())
                            + (m != RarityMods.Mod.None ? " - " + RarityMods.Names(m) : ""));
                        shown++;
                    }
                    if (shown == 0)
                    {
                        args.Context?.AddString("необычных рядом нет");
                    }
                    // Chance is printed as a rounded percentage of a 0..1 value, followed by
                    // ModsFor(1).
                    args.Context?.AddString("шанс шага звезды " + Mathf.RoundToInt(RarityRoll.Chance() * 100f) + "%, модификаторов на звезду " + RarityRoll.ModsFor(1));
                });

                // pt_stars [n]: a cheat command. It sets the level directly, with the same flag
                // Give writes plus a manual flag.
                new Terminal.ConsoleCommand("pt_stars", "[n] - give the creature under the cursor n stars (0..50); no number - its stars and modifiers",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Character c = Aimed();
                        if (c == null)
                        {
                            args.Context?.AddString("под курсором никого");
                            return;
                        }
                        if (args.Args == null || args.Args.Length < 2 || !int.TryParse(args.Args[1], out int n))
                        {
                            args.Context?.AddString(c.m_name + ": звёзд " + CreatureStars.Of(c) + ", модификаторы: " + RarityMods.Names(RarityMods.On(c)));
                            return;
                        }
                        // For example, 80 becomes 50 and -3 becomes 0, and the level is set to n +
                        // 1.
                        n = Mathf.Clamp(n, 0, 50);
                        ZNetView view = c.m_nview;
                        if (view == null || !view.IsValid())
                        {
                            return;
                        }
                        if (!view.IsOwner())
                        {
                            view.ClaimOwnership();
                        }
                        if (!view.IsOwner())
                        {
                            args.Context?.AddString("не вышло записать - существо принадлежит другому игроку");
                            return;
                        }
                        view.GetZDO().Set("pt.crar.stars", true);
                        // Only this command writes the manual flag; Give does not.
                        view.GetZDO().Set("pt.crar.manual", true);
                        c.SetLevel(n + 1);
                        args.Context?.AddString(c.m_name + ": звёзд " + CreatureStars.Of(c) + ", модификаторы: " + RarityMods.Names(RarityMods.On(c)));
                    }, isCheat: true);

                // pt_difficulty [0-4]: with no valid number it shows the current preset, reading a
                // null Chosen as 0.
                new Terminal.ConsoleCommand("pt_difficulty", "[0-4] - 0 ванильный, 1 лёгкий, 2 нормальный, 3 сложный, 4 жесточайший", (Terminal.ConsoleEventArgs args) =>
                {
                    if (args.Args == null || args.Args.Length < 2 || !int.TryParse(args.Args[1], out int p))
                    {
                        args.Context?.AddString("сейчас: " + DifficultyPreset.Name(DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : 0));
                        return;
                    }
                    // Out-of-range numbers are clamped, so 9 selects 4.
                    p = Mathf.Clamp(p, 0, 4);
                    // When Select returns false, nothing changes and the denial message is printed
                    // through L.Id with its English fallback.
                    if (!DifficultyAdmin.Select(p))
                    {
                        args.Context?.AddString(L.Id("difficulty.admin.denied", "Only the host or a server administrator can change world difficulty."));
                        return;
                    }
                    args.Context?.AddString("пресет: " + DifficultyPreset.Name(p));
                });

                // Logged each time the guarded registration above completes.
                Plugin.Log?.LogInfo("[Редкость] команды консоли: pt_rarity, pt_rarity_row, pt_rarity_look, pt_rarity_tune");
            }
        }
    }
}
