/*
 * Gives wild creatures a rarity stored as an integer on their network object, turns that rarity
 * into a star level, and exposes settings and console commands for testing. Settings are bound
 * once through Bind, and changes to the look settings repaint every marked creature. Reads go
 * through Of, which falls back to Common whenever the system is off or the stored value is
 * unusable. Writes claim network ownership first and then refresh difficulty, modifiers and
 * visuals in that order. A Harmony postfix on Character.Awake attaches the per-creature helpers to
 * every non-player character. A second postfix registers the diagnostic commands the first time
 * the terminal initialises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Static entry point that stores rarity on a creature, picks which creatures may have it, and
    /// registers the rarity console commands.
    /// </summary>
    public static class CreatureRarity
    {
        /// <summary>
        /// ZDO key holding the rarity as an int; 0 means Common, and the other values are
        /// ItemRarity casts checked against Rarity.All.
        /// </summary>
        public const string Key = "pt.crar";

        /// <summary>
        /// Config section for the purely visual settings; the gameplay settings go under Section
        /// instead.
        /// </summary>
        public const string Look = "5. Controls";
        public static ConfigEntry<bool> ShowOverlay;
        public static ConfigEntry<bool> TintBody;
        public static ConfigEntry<float> OverlayStrength;
        public static ConfigEntry<float> ModStrength;
        public static ConfigEntry<string> ModsOff;

        /// <summary>
        /// Set after the first terminal initialisation so the console commands are created only
        /// once, however often InitTerminal runs.
        /// </summary>
        static bool listed;

        /// <summary>
        /// Shared section name for the difficulty settings, handed to the other binders below so
        /// their entries sit under one heading.
        /// </summary>
        public static string Section {
            get { return "7. Enemy difficulty"; }
        }

        /// <summary>
        /// Must run before anything reads the entries, because the static ConfigEntry fields stay
        /// null until it does. Visual entries are bound directly on the config file, and gameplay
        /// entries go through RuntimeSettings.Bind.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            ShowOverlay = config.Bind(Look, "Show rarity overlay", true,
                new ConfigDescription("Draw the glowing outline around magic, rare and unique creatures.\n" +
                    "Рисовать светящийся контур вокруг волшебных, редких и уникальных существ."));
            OverlayStrength = config.Bind(Look, "Overlay strength", 1f,
                new ConfigDescription("How bright that outline is. 0.5 is a hint, 2 is unmistakable across a field.\n" +
                    "Насколько ярок контур. 0,5 - намёк, 2 - видно через всё поле.",
                    new AcceptableValueRange<float>(0.1f, 3f)));
            TintBody = config.Bind(Look, "Tint the creature", false,
                new ConfigDescription("Also wash the creature's own skin with its rarity colour. Off by default: some creatures wear it badly.\n" +
                    "Заодно подкрашивать саму шкуру существа цветом редкости. По умолчанию выключено: не всякому идёт."));

            // The value lands on CreatureStars.TameToStars, not on a field of this class. Eligible
            // reads CreatureStars.StarsWhenTamed to decide whether tamed creatures may hold
            // rarity.
            CreatureStars.TameToStars = RuntimeSettings.Bind(config, Section, "Stars instead of modifiers when tamed", true,
                new ConfigDescription(
                    "On: taming removes the creature's modifiers and keeps its stars, so tame animals never carry modifiers. Off: a tamed creature keeps its modifiers, one per star, and so do its young." + "\n"
                    + "Включено: приручение снимает модификаторы и оставляет звёзды - на ручных модификаторов не бывает. Выключено: приручённое сохраняет модификаторы, по одному на звезду, как и его потомство."));
            // Uses the Say helper with a 0..3 range in place of its default 0..20, so a strength
            // above three times normal is rejected by the config.
            ModStrength = RuntimeSettings.Bind(config, Section, "Modifier strength", 1f, Say(
                "Pulls every modifier at once. It multiplies not the value but how far it differs from nothing, so half strength on Armored means weaker, not 'takes 35% instead of 70%'.",
                "Тянет все модификаторы разом. Множит не значение, а то, чем оно отличается от «ничего»: половинная сила у бронированного значит «слабее», а не «получает 35% вместо 70%».", 0f, 3f));
            // Stored as one comma-separated string; an empty value leaves every modifier enabled.
            ModsOff = RuntimeSettings.Bind(config, Section, "Modifiers turned off", "",
                new ConfigDescription(
                "Modifiers that never appear, by name, separated by commas: blink, splitting. Run pt_mod with no arguments to see every name. Empty means all of them are in play."
                + "\n" +
                    "Какие модификаторы не выпадают - именами через запятую: blink, splitting. Команда pt_mod без аргументов печатает все имена. Пусто - в игре все."));
            // The other systems add their entries to the same file and section, so their order
            // here is the order they are bound.
            BossStars.Bind(config, Section);
            RaidLevels.Bind(config, Section);
            Permadeath.Bind(config, Section);
            StarterStaves.BindSummons(config, Section);
            ModifierTuning.Bind(config);

            // Binds RarityRoll's settings, including the Enabled entry that Working checks.
            RarityRoll.Bind(config);

            // These three handlers redraw all existing creatures at once, so a settings change
            // shows up without waiting for creatures to respawn.
            ShowOverlay.SettingChanged += (s, e) => RarityLook.RefreshAll();
            OverlayStrength.SettingChanged += (s, e) => RarityLook.RefreshAll();
            TintBody.SettingChanged += (s, e) => RarityLook.RefreshAll();
        }

        /// <summary>
        /// Joins the English and Russian texts with a newline and attaches a float range; low and
        /// high default to 0 and 20 when a caller omits them.
        /// </summary>
        static ConfigDescription Say(string english, string russian, float low = 0f, float high = 20f)
        {
            return new ConfigDescription(english + "\n" + russian,
                new AcceptableValueRange<float>(low, high));
        }

        /// <summary>
        /// True only when the difficulty system is on and RarityRoll is either not yet bound
        /// (Enabled is null) or enabled.
        /// </summary>
        public static bool Working
        {
            get { return EnemyDifficulty.SystemOn && (RarityRoll.Enabled == null || RarityRoll.Enabled.Value); }
        }

        /// <summary>
        /// Reads the stored rarity and returns Common in every failure case: system off, null
        /// character, missing or invalid network view, or a number outside Rarity.All. For example,
        /// a stored 7 with four rarities in Rarity.All gives Common.
        /// </summary>
        public static ItemRarity Of(Character c)
        {
            if (!Working) return ItemRarity.Common;
            ZNetView view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid()) return ItemRarity.Common;
            int v = view.GetZDO().GetInt(Key, 0);
            if (v < 0 || v >= Rarity.All.Length) return ItemRarity.Common;
            return (ItemRarity)v;
        }

        /// <summary>
        /// Writes a rarity directly, without changing stars. Returns false when the view is invalid
        /// or ownership could not be taken, because only the owner may change the ZDO.
        /// </summary>
        public static bool Set(Character c, ItemRarity r)
        {
            ZNetView view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid()) return false;
            // Tries to take ownership once, then checks again, since another client may still hold
            // the object.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            // Common is written as 0 so that it matches the default GetInt returns for creatures
            // that were never marked.
            if (r == ItemRarity.Common) view.GetZDO().Set(Key, 0);
            else view.GetZDO().Set(Key, (int)r);
            // Order matters here: difficulty is brought up to date first, then the modifiers are
            // rolled for the new rarity, and finally the look is refreshed to show both.
            EnemyDifficulty.Ensure(c);
            RarityMods.Born(c);
            RarityLook.Ensure(c)?.Refresh();
            return true;
        }

        /// <summary>
        /// Returns null for Common so callers can supply their own word, as Told does with
        /// "normal".
        /// </summary>
        public static string Word(ItemRarity r)
        {
            return r == ItemRarity.Common ? null : Rarity.Of(r).Shown;
        }

        /// <summary>
        /// Returns the member named Name from the rarity's entry as the rarity colour.
        /// </summary>
        public static Color Hue(ItemRarity r)
        {
            return Rarity.Of(r).Name;
        }

        /// <summary>
        /// Matches one prefab by name. Eligible uses it to keep that creature out of the rarity
        /// system.
        /// </summary>
        public static bool Atmospheric(Character c)
        {
            return c != null && Utils.GetPrefabName(c.gameObject) == "ShadowPerson";
        }

        /// <summary>
        /// Decides whether a creature may carry rarity. It rejects the excluded prefab, creatures
        /// the API leaves alone, creatures with no tags at all, and players, bosses, summons and
        /// the dead. Tamed creatures pass only when StarsWhenTamed is off.
        /// </summary>
        public static bool Eligible(Character c)
        {
            if (Atmospheric(c)) return false;
            if (Selnotix.Api.Creatures.IsLeftAlone(c)) return false;
            CreatureTags.Mark m = CreatureTags.Of(c);
            if (m == CreatureTags.Mark.None) return false;
            if ((m & (CreatureTags.Mark.Player | CreatureTags.Mark.Boss | CreatureTags.Mark.Summoned | CreatureTags.Mark.Dead)) != 0) return false;
            // A creature without the Tamed bit always passes this last check; one with it passes
            // only if tame creatures keep modifiers instead of stars.
            return (m & CreatureTags.Mark.Tamed) == 0 || !CreatureStars.StarsWhenTamed;
        }

        /// <summary>
        /// Applies Give to every eligible creature within radius of the local player and returns
        /// how many writes succeeded. It returns 0 when there is no local player.
        /// </summary>
        public static int Mark(ItemRarity r, float radius)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return 0;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !Eligible(c)) continue;
                if (Vector3.Distance(c.transform.position, me.transform.position) > radius) continue;
                if (Give(c, r)) n++;
            }
            return n;
        }

        /// <summary>
        /// Finds the creature the camera points at. A raycast comes first; if no eligible creature
        /// is hit, it falls back to the eligible creature whose centre lies closest to the aim line
        /// within 20 degrees.
        /// </summary>
        public static Character Aimed(float reach = 60f)
        {
            Camera cam = Utils.GetMainCamera();
            Player me = Player.m_localPlayer;
            if (cam == null || me == null) return null;

            Vector3 origin = cam.transform.position;
            Vector3 aim = cam.transform.forward;
            // RaycastAll returns hits in no guaranteed order, so the loop keeps the smallest
            // distance instead of taking the first hit.
            RaycastHit[] hits = Physics.RaycastAll(origin, aim, reach);
            float near = float.MaxValue;
            Character got = null;
            foreach (RaycastHit h in hits)
            {
                // Colliders often sit on child objects, so the Character is looked up in the
                // parents; the local player is skipped so the camera does not pick the user.
                Character c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
                if (c == null || c == me || !Eligible(c)) continue;
                if (h.distance < near) { near = h.distance; got = c; }
            }
            if (got != null) return got;

            Character best = null;
            // Starts at 20 so that only creatures less than 20 degrees off the aim line can win.
            // Each closer angle then tightens the bound.
            float bestAngle = 20f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == me || !Eligible(c)) continue;
                Vector3 to = c.GetCenterPoint() - origin;
                // Distance is measured from the camera to the creature's centre point, not from
                // the player, which matches the ray's origin.
                if (to.magnitude > reach) continue;
                float angle = Vector3.Angle(aim, to);
                if (angle < bestAngle) { bestAngle = angle; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Sets rarity by stars instead of by key: it sets the stars flag, gives the level for the
        /// rarity, and lets RarityRoll.Sync derive the rest. Level is stars plus one, so a rarity
        /// worth 2 stars yields level 3. No eligibility check is made here.
        /// </summary>
        public static bool Give(Character c, ItemRarity r)
        {
            ZNetView view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            // Written before SetLevel so that whatever reacts to the new level already sees the
            // flag.
            view.GetZDO().Set("pt.crar.stars", true);
            c.SetLevel(CreatureStars.StarsOf(r) + 1);
            RarityRoll.Sync(c);
            return true;
        }

        /// <summary>
        /// The checked form of Give for single creatures; Eligible runs first, so ineligible
        /// creatures are never written.
        /// </summary>
        public static bool MarkOne(Character c, ItemRarity r)
        {
            return c != null && Eligible(c) && Give(c, r);
        }

        /// <summary>
        /// Builds the one-line status the commands print: localised name, tags, rarity word or
        /// "normal", fused modifier names or "none", and health rounded to whole numbers.
        /// </summary>
        public static string Told(Character c)
        {
            if (c == null) return "nobody under the cursor";
            string nm = c.m_name;
            if (Localization.instance != null) nm = Localization.instance.Localize(nm);
            ItemRarity r = Of(c);
            string fused = RarityFusion.Names(c);
            if (string.IsNullOrEmpty(fused)) fused = "none";
            return nm + " [" + CreatureTags.Say(c) + "]: " + (Word(r) ?? "normal")
                + ", modifiers: " + fused
                + ", health " + Mathf.RoundToInt(c.GetHealth()) + "/" + Mathf.RoundToInt(c.GetMaxHealth());
        }

        /// <summary>
        /// Spawns four copies of a prefab, one per rarity, side by side six units ahead, each
        /// turned to face the player. An empty name falls back to Greydwarf. Returns false only
        /// when there is no player or scene, or the prefab is unknown.
        /// </summary>
        public static bool Row(string prefabName)
        {
            Player me = Player.m_localPlayer;
            ZNetScene scene = ZNetScene.instance;
            if (me == null || scene == null) return false;
            GameObject prefab = scene.GetPrefab(string.IsNullOrEmpty(prefabName) ? "Greydwarf" : prefabName);
            if (prefab == null) return false;

            ItemRarity[] order = { ItemRarity.Common, ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Unique };
            Vector3 side = me.transform.right;
            Vector3 at = me.transform.position + me.transform.forward * 6f;
            for (int i = 0; i < order.Length; i++)
            {
                // Centres the row on the point ahead. With four entries the centre index is 1.5,
                // so the offsets are -3.9, -1.3, 1.3 and 3.9 units along the player's right.
                Vector3 p = at + side * ((i - (order.Length - 1) / 2f) * 2.6f);
                GameObject g = UnityEngine.Object.Instantiate(prefab, p, Quaternion.LookRotation(-me.transform.forward));
                Character c = g != null ? g.GetComponent<Character>() : null;
                if (c == null) continue;
                BaseAI ai = c.GetComponent<BaseAI>();
                // AI is switched off so the spawned creatures stay in place to be compared.
                if (ai != null) ai.enabled = false;
                // Give is called without Eligible, so the row is marked even if the prefab would
                // not normally be eligible.
                Give(c, order[i]);
            }
            return true;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        static class Character_Awake_Rarity
        {
            /// <summary>
            /// Runs for every non-player Character once Awake has finished, so the visual,
            /// worn-modifier and habit helpers are attached before any rarity is written or read.
            /// </summary>
            static void Postfix(Character __instance)
            {
                if (__instance is Player) return;
                RarityLook.Ensure(__instance);
                RarityMods.Worn.Ensure(__instance);
                RarityMods2.Habits.Ensure(__instance);
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Terminal_InitTerminal_Rarity
        {
            /// <summary>
            /// The listed flag makes every call after the first return at once, so commands are not
            /// registered twice when the terminal is recreated.
            /// </summary>
            static void Postfix()
            {
                if (listed) return;
                listed = true;

                new Terminal.ConsoleCommand("pt_rarity", "[rarity] [radius] - mark creatures around: common, magic, rare, unique",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (Player.m_localPlayer == null) { args.Context?.AddString("no character"); return; }
                        // With no argument the rarity defaults to Rare. If a word is given and
                        // Parse rejects it, the command reports the valid words and stops.
                        ItemRarity r = ItemRarity.Rare;
                        if (args.Args != null && args.Args.Length > 1 && !Rarity.Parse(args.Args[1], out r))
                        {
                            args.Context?.AddString("unknown rarity: " + Rarity.Words());
                            return;
                        }
                        float typed;
                        // Radius defaults to 20 and a typed value is clamped to 2..200, so typing
                        // 500 marks within 200.
                        float radius = args.Args != null && args.Args.Length > 2 && float.TryParse(args.Args[2], out typed)
                            ? Mathf.Clamp(typed, 2f, 200f) : 20f;
                        args.Context?.AddString("marked: " + Mark(r, radius));
                    });

                new Terminal.ConsoleCommand("pt_rarity_row", "[prefab] - place a row in front of you: common, magic, rare, unique",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        if (Player.m_localPlayer == null) { args.Context?.AddString("no character"); return; }
                        if (ZNetScene.instance == null) { args.Context?.AddString("scene not ready"); return; }
                        // Defaults to Greydwarf when no prefab is typed. A false from Row is
                        // reported as an unknown prefab.
                        string name = args.Args != null && args.Args.Length > 1 ? args.Args[1] : "Greydwarf";
                        if (!Row(name)) { args.Context?.AddString("no prefab " + name); return; }
                        args.Context?.AddString("row placed: " + name + " - common, magic, rare, unique");
                    });

                new Terminal.ConsoleCommand("pt_rarity_at", "[rarity] - change the rarity of the creature under the cursor; no word - what it has now: " + Rarity.Words(),
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Character c = Aimed(60f);
                        if (c == null) { args.Context?.AddString("nobody under the cursor - missed or too far"); return; }
                        // With no rarity word the command only reports the creature's current
                        // state, without writing anything.
                        if (args.Args == null || args.Args.Length < 2) { args.Context?.AddString(Told(c)); return; }
                        ItemRarity r;
                        if (!Rarity.Parse(args.Args[1], out r)) { args.Context?.AddString("unknown rarity: " + Rarity.Words()); return; }
                        // Eligibility is checked separately from MarkOne so the message can say
                        // whether the creature is tame or simply excluded.
                        if (!Eligible(c))
                        {
                            args.Context?.AddString(c.IsTamed() ? "this is a tame animal - rarity does not live on tame ones" : "this creature does not get rarity");
                            return;
                        }
                        // Eligibility has already passed, so a false here comes from the ownership
                        // or view checks inside Give.
                        if (!MarkOne(c, r)) { args.Context?.AddString("could not write - the creature belongs to another player"); return; }
                        args.Context?.AddString(Told(c));
                    });

                new Terminal.ConsoleCommand("pt_rarity_look", "- what draws the shell and why it may be invisible",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // The report is a single string with newlines; each line is sent
                        // separately so the console shows it line by line.
                        foreach (string line in RarityLook.Report().Split('\n'))
                            args.Context?.AddString(line);
                    });

                new Terminal.ConsoleCommand("pt_rarity_tune", "[what] [number] - core, rim, halo, outline, rimpow, pulse, far, reach",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        float v;
                        // Needs both a property name and a number; otherwise it prints an example
                        // call instead of changing anything.
                        if (args.Args == null || args.Args.Length < 3 || !float.TryParse(args.Args[2], out v))
                        {
                            args.Context?.AddString("pt_rarity_tune core 0.8   (core, rim, halo, outline, rimpow, pulse, far, reach)");
                            return;
                        }
                        // The property name is lower-cased before the lookup, so "Core" and "core"
                        // set the same value.
                        args.Context?.AddString(RarityLook.Tune(args.Args[1].ToLowerInvariant(), v) ? args.Args[1] + " = " + v : "unknown property");
                    });

                new Terminal.ConsoleCommand("pt_mod", "[modifier] [radius] - put on creatures around: " + RarityMods.Words(),
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Player me = Player.m_localPlayer;
                        if (me == null) { args.Context?.AddString("no character"); return; }
                        RarityMods.Mod mod = RarityMods.Mod.None;
                        RarityFusion.Fuse fuse = RarityFusion.Fuse.None;
                        // A plain modifier name is tried first; only if that fails is the word
                        // parsed as a fusion recipe. A word accepted as a modifier therefore
                        // leaves fuse at None.
                        if (args.Args == null || args.Args.Length < 2
                            || (!RarityMods.Parse(args.Args[1], out mod) && !RarityFusion.Parse(args.Args[1], out fuse)))
                        {
                            args.Context?.AddString("not understood: " + RarityMods.Words() + "; recipes: "
                                + string.Join(", ", RarityFusion.All().Select(x => x.Name)));
                            return;
                        }
                        float typed;
                        // Same radius rule as pt_rarity: 20 by default, clamped to 2..200.
                        float radius = args.Args.Length > 2 && float.TryParse(args.Args[2], out typed) ? Mathf.Clamp(typed, 2f, 200f) : 20f;
                        int n = 0;
                        foreach (Character c in Character.GetAllCharacters())
                        {
                            if (c == null || !Eligible(c)) continue;
                            if (Vector3.Distance(c.transform.position, me.transform.position) > radius) continue;
                            // A recipe replaces the fused set through RarityFusion.Give. A single
                            // modifier is OR'd into the modifiers the creature already has, so it
                            // adds to them and replaces nothing.
                            if (fuse != RarityFusion.Fuse.None) RarityFusion.Give(c, fuse);
                            else RarityMods.Set(c, RarityMods.On(c) | mod);
                            // Born runs after every change so the creature picks up the effects of
                            // its new modifiers at once.
                            RarityMods.Born(c);
                            n++;
                        }
                        args.Context?.AddString("put on " + n);
                    });

                // Prints each condition that must hold for the night to be skipped: whether this
                // machine hosts the world, whether it is evening or night, whether time is already
                // skipping, and the local bed state. It then lists every character ZDO that is not
                // in bed.
                new Terminal.ConsoleCommand("pt_sleep", "- why the night does not pass",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        ZNet net = ZNet.instance;
                        EnvMan env = EnvMan.instance;
                        if (net == null || env == null) { args.Context?.AddString("world not ready"); return; }
                        args.Context?.AddString("world host: " + (net.IsServer() ? "yes" : "NO - the host decides the night, not you"));
                        args.Context?.AddString("sleep time (evening or night): " + (EnvMan.IsAfternoon() || EnvMan.IsNight() ? "yes" : "NO")
                            + ", time is already skipping: " + (env.IsTimeSkipping() ? "YES - already sleeping" : "no"));
                        Player me = Player.m_localPlayer;
                        args.Context?.AddString("you are in bed: " + (me != null && me.InBed() ? "yes" : "NO")
                            + ", attached to a spot: " + (me != null && me.IsAttached() ? "yes" : "no"));
                        List<ZDO> all = net.GetAllCharacterZDOS();
                        // An empty character list is reported and the command stops, since there
                        // is no one to count.
                        if (all == null || all.Count == 0)
                        {
                            args.Context?.AddString("no characters seen in the world - vanilla does not sleep in that case");
                            return;
                        }
                        int inBed = 0;
                        foreach (ZDO zdo in all)
                        {
                            // Bed state is read from each character's ZDO, not from live Player
                            // objects, so players outside the local area are counted too.
                            if (zdo.GetBool(ZDOVars.s_inBed, false)) inBed++;
                            else args.Context?.AddString(string.Format("  NOT in bed: {0} (owner {1})", zdo.GetString(ZDOVars.s_playerName, "no name"), zdo.GetOwner()));
                        }
                        args.Context?.AddString(string.Format("characters in the world {0}, in bed {1}", all.Count, inBed)
                            + (inBed == all.Count ? " - all" : " - the others are why the night stays"));
                    });

                new Terminal.ConsoleCommand("pt_xp_by", "- how much xp each activity brought",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // Adds up XP per source. Nothing is printed as a share until the total is
                        // positive, which also prevents dividing by zero.
                        Progress p = Progress.Current;
                        if (p == null) { args.Context?.AddString("no character"); return; }
                        float total = 0f;
                        foreach (float v in p.XpBy.Values) total += v;
                        if (total <= 0f) { args.Context?.AddString("no xp yet"); return; }
                        List<KeyValuePair<string, float>> rows = new List<KeyValuePair<string, float>>(p.XpBy);
                        // Sorted in descending order by XP, so the largest source comes first. For
                        // example, 300 of 1200 total prints as 25%.
                        rows.Sort((x, y) => y.Value.CompareTo(x.Value));
                        foreach (KeyValuePair<string, float> row in rows)
                            args.Context?.AddString(string.Format("{0}: {1:0} xp, {2:0.#}%", row.Key, row.Value, row.Value / total * 100f));
                        args.Context?.AddString(string.Format("total {0:0} | level {1}, to next {2:0}", total, p.Level, p.XpToNext));
                    });

                new Terminal.ConsoleCommand("pt_hp", "- where nearby creatures get so much health",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // For each creature within 30 units, splits its max health into base
                        // health times level times the recorded factor, then shows what is left
                        // over. With base 40, level 3 and a factor of 1.5 the expected value is
                        // 180; 270 in the world shows remainder x1.5.
                        Player me = Player.m_localPlayer;
                        if (me == null) { args.Context?.AddString("no character"); return; }
                        args.Context?.AddString("world level " + Game.m_worldLevel);
                        int n = 0;
                        foreach (Character c in Character.GetAllCharacters())
                        {
                            if (c == null || c is Player) continue;
                            if (Vector3.Distance(c.transform.position, me.transform.position) > 30f) continue;
                            ZNetView view = c.m_nview;
                            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                            // The factor defaults to 1 when the creature has no ZDO or no stored
                            // value, and a factor of zero or below is also treated as 1 in the
                            // product.
                            float recorded = zdo != null ? zdo.GetFloat("PT_EnemyHealthFactor", 1f) : 1f;
                            float baseHp = c.GetMaxHealthBase();
                            // Holds the level, at least 1, used as the multiplier; the printed
                            // star count subtracts one, so level 1 shows 0 stars.
                            float stars = Mathf.Max(1, c.GetLevel());
                            float inWorld = c.GetMaxHealth();
                            float expected = baseHp * stars * (recorded > 0f ? recorded : 1f);
                            // A non-positive expected value prints a remainder of 0 instead of
                            // dividing by it.
                            float rest = expected > 0f ? inWorld / expected : 0f;
                            RarityMods.Mod mods = RarityMods.On(c);
                            args.Context?.AddString(Utils.GetPrefabName(c.gameObject) + ": " + Rarity.Of(Of(c)).Shown
                                + ", stars " + (stars - 1f)
                                + (mods != RarityMods.Mod.None ? ", " + RarityMods.Names(mods) : "")
                                + " | base " + baseHp.ToString("0.#") + " x stars " + stars.ToString("0.#")
                                + " x recorded " + recorded.ToString("0.###") + " = " + expected.ToString("0.#")
                                + ", in world " + inWorld.ToString("0.#") + " -> remainder x" + rest.ToString("0.##"));
                            n++;
                        }
                        if (n == 0) args.Context?.AddString("nobody nearby");
                    });

                // Lists creatures within 30 units that have a non-Common rarity or at least one
                // modifier, then prints the current roll chance and the modifier count for one
                // star.
                new Terminal.ConsoleCommand("pt_rarity_near", "- what nearby creatures have on",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Player me = Player.m_localPlayer;
                        if (me == null) { args.Context?.AddString("no character"); return; }
                        int n = 0;
                        foreach (Character c in Character.GetAllCharacters())
                        {
                            if (c == null || c is Player) continue;
                            if (Vector3.Distance(c.transform.position, me.transform.position) > 30f) continue;
                            ItemRarity r = Of(c);
                            RarityMods.Mod mods = RarityMods.On(c);
                            // Common creatures without modifiers are skipped, so an empty list
                            // means nothing unusual is nearby, not that nothing is nearby.
                            if (r == ItemRarity.Common && mods == RarityMods.Mod.None) continue;
                            args.Context?.AddString(Utils.GetPrefabName(c.gameObject) + ": " + Rarity.Of(r).Shown
                                + ", health " + Mathf.RoundToInt(c.GetHealth()) + "/" + Mathf.RoundToInt(c.GetMaxHealth())
                                + (mods != RarityMods.Mod.None ? " - " + RarityMods.Names(mods) : ""));
                            n++;
                        }
                        if (n == 0) args.Context?.AddString("no unusual ones nearby");
                        args.Context?.AddString("star step chance " + Mathf.RoundToInt(RarityRoll.Chance() * 100f) + "%, modifiers per star " + RarityRoll.ModsFor(1));
                    });

                // Sets a raw star count on the aimed creature, clamped to 0..50, and flags it as
                // manual. Without a number it only prints the current stars and modifiers.
                new Terminal.ConsoleCommand("pt_stars", "[n] - give the creature under the cursor n stars (0..50); no number - its stars and modifiers",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        Character c = Aimed(60f);
                        if (c == null) { args.Context?.AddString("nobody under the cursor"); return; }
                        int stars;
                        if (args.Args == null || args.Args.Length < 2 || !int.TryParse(args.Args[1], out stars))
                        {
                            args.Context?.AddString(c.m_name + ": stars " + CreatureStars.Of(c) + ", modifiers: " + RarityFusion.Names(c));
                            return;
                        }
                        stars = Mathf.Clamp(stars, 0, 50);
                        ZNetView view = c.m_nview;
                        if (view == null || !view.IsValid()) return;
                        if (!view.IsOwner()) view.ClaimOwnership();
                        if (!view.IsOwner()) { args.Context?.AddString("could not write - another player owns the creature"); return; }
                        // Sets both flags on the ZDO before the level changes; the manual flag is
                        // what tells this creature apart from those marked through Give.
                        view.GetZDO().Set("pt.crar.stars", true);
                        view.GetZDO().Set("pt.crar.manual", true);
                        // Level is stars plus one, so 0 stars gives level 1.
                        c.SetLevel(stars + 1);
                        args.Context?.AddString(c.m_name + ": stars " + CreatureStars.Of(c) + ", modifiers: " + RarityFusion.Names(c));
                    }, true);

                new Terminal.ConsoleCommand("pt_difficulty", "[0-5] - 0 vanilla, 1 easy, 2 normal, 3 hard, 4 merciless, 5 absolute evil",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        int level;
                        // Without a number it prints the current preset, treating an unbound
                        // Chosen entry as 0.
                        if (args.Args == null || args.Args.Length < 2 || !int.TryParse(args.Args[1], out level))
                        {
                            args.Context?.AddString("now: " + DifficultyPreset.Name(DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : 0));
                            return;
                        }
                        // Clamped to 0..5, so typing 9 selects 5. Select returning false means the
                        // caller may not change the world difficulty, and the denial text is
                        // looked up by id with an English fallback.
                        level = Mathf.Clamp(level, 0, 5);
                        if (!DifficultyAdmin.Select(level))
                        {
                            args.Context?.AddString(L.Id("difficulty.admin.denied", "Only the host or a server administrator can change world difficulty."));
                            return;
                        }
                        args.Context?.AddString("preset: " + DifficultyPreset.Name(level));
                    });

                // The registration is logged once, after all commands have been created.
                Plugin.Log?.LogInfo("[Rarity] console commands: pt_rarity, pt_rarity_row, pt_rarity_look, pt_rarity_tune");
            }
        }
    }
}
