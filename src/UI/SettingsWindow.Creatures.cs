/*
 * Builds the creature, hotkey and loot pages of the settings window as rows of sliders, choices,
 * toggles and buttons, and handles recording a new hotkey. World settings are written through
 * DifficultyAdmin.Set, and their rows can be edited only while DifficultyAdmin.CanEdit holds,
 * often together with a condition for that page. A row that shows a live value adds an action to
 * building.Refresh to redraw its text, and many rows add an action to building.Reset that restores
 * their defaults. Hotkey recording keeps its state in static fields: a click arms it, PollCapture
 * reads the keyboard, and EndCapture disarms it and runs the row's callback.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Each row whose config entry is null is skipped, either by the checks here or inside
        /// AdminSlider and AdminMultiplier, so the page shows only the settings that were bound.
        /// </summary>
        void BuildCreatures()
        {
            Section("creatures", "Creatures", Scope.World);
            // The lambda is evaluated each time it is asked, so rows lock and unlock as the admin
            // right or the difficulty system changes, without rebuilding the page.
            Func<bool> creatureControls = () => DifficultyAdmin.CanEdit && EnemyDifficulty.SystemOn;

            GroupHeading("creature-power", "Creature power");
            AdminMultiplier("global-offense", "Enemy offense", "Damage and penetration", EnemyDifficulty.GlobalOffense, creatureControls);
            AdminMultiplier("global-defense", "Enemy defense", "Health and existing armour", EnemyDifficulty.GlobalDefense, creatureControls);
            AdminMultiplier("tamed-share", "Tamed creature strength", "Share of the wild creature's health and damage kept once tamed", EnemyDifficulty.TamedShare, creatureControls);

            GroupHeading("rarity-and-mods", "Rarity and modifiers");
            InvertedToggle("disable-creature-rarity", "Disable creature rarity and modifiers", "Keep difficulty scaling; stars drop as in vanilla, no modifiers or rarity visuals", RarityRoll.Enabled, creatureControls);
            // Adds a third condition on top of creatureControls: the rarity rows below stay locked
            // unless CreatureRarity.Working also holds.
            Func<bool> raritySettingsOpen = () => creatureControls() && CreatureRarity.Working;
            AdminSlider("star-chance", "Star chance", "Chance of each star step; vanilla is 10%", RarityRoll.StarChance, "0%", raritySettingsOpen);
            // The option index is the stored value itself: option i writes i, and the getter
            // returns the stored value as the index, so the labels must stay "0" to "3" in order.
            if (RarityRoll.ModsPerStar != null) Choice("mods-per-star", "Modifiers per star", "How many modifiers a creature wears for each star", new[] { "0", "1", "2", "3" }, () => RarityRoll.ModsPerStar.Value, i => DifficultyAdmin.Set(RarityRoll.ModsPerStar, i), raritySettingsOpen);
            AdminSlider("mod-chance", "Modifier chance per star", "Chance that each star brings its modifiers", RarityRoll.ModChance, "0%", raritySettingsOpen);
            if (RarityRoll.MaxStars != null)
            {
                // Max stars can be picked only from these values. The list must stay in ascending
                // order to match the labels built from it.
                int[] steps = { 2, 3, 4, 5, 7, 8, 10, 20, 30, 50 };
                Choice("max-stars", "Max stars", "How many stars a creature can reach; vanilla is 2", Array.ConvertAll(steps, v => v.ToString()), () =>
                {
                    int now = RarityRoll.MaxStars.Value;
                    int best = 0;
                    // Finds the step nearest the stored value, so a value set elsewhere still
                    // highlights an option. The strict comparison keeps the earlier step on a tie.
                    // Example: stored 6 is 4 from 2, 3 from 3, 2 from 4 and 1 from 5, and it is
                    // also 1 from 7, which does not replace 5, so index 3 ("5") is shown. A stored
                    // 100 shows "50".
                    for (int i = 1; i < steps.Length; i++) if (Math.Abs(steps[i] - now) < Math.Abs(steps[best] - now)) best = i;
                    return best;
                }, i => DifficultyAdmin.Set(RarityRoll.MaxStars, steps[i]), raritySettingsOpen);
            }
            AdminSlider("extra-star-chance", "Chance of each star above two", "Each further star past the second, up to the maximum", RarityRoll.ExtraStarChance, "0%", raritySettingsOpen);
            AdminMultiplier("star-health-more", "Health multiplier per star", "Each star multiplies health, stacking: x1.2 gives x1.44 at two stars, x2.49 at five", RarityRoll.StarHealth, raritySettingsOpen);
            AdminMultiplier("star-damage-more", "Damage multiplier per star", "Each star multiplies damage, stacking: x1.2 gives x1.44 at two stars, x2.49 at five", RarityRoll.StarDamage, raritySettingsOpen);
            AdminSlider("star-loot-monolith", "Monolith bonus per star", "Extra biome item from a monolith guard: increased amount per star, up to 8 stars. A creature's own drops follow vanilla", RarityRoll.StarLoot, "+0%", raritySettingsOpen);
            // Unlike its neighbours, experience per star is gated only by creatureControls, so it
            // stays editable while the rarity rows are locked.
            AdminSlider("star-xp", "Experience per star", "Extra experience per star", Plugin.StarXpBonus, "+0%", creatureControls);
            AdminSlider("mod-reward", "Reward per modifier", "Extra Path of Selnotix loot and experience for each modifier", RarityRoll.ModReward, "+0%", raritySettingsOpen);
            // No edit condition is passed here, unlike the admin rows around it.
            if (CreatureStars.TameToStars != null) WorldToggle("tame-to-stars", "Stars instead of modifiers when tamed", "Off: a tamed creature keeps its modifiers, one per star", CreatureStars.TameToStars);

            // The heading sits inside the null check, so an unbound setting leaves no empty group
            // behind.
            if (RaidLevels.Enabled != null)
            {
                GroupHeading("raids", "Raids");
                WorldToggle("raid-levels", "Raids at their biome's level", "A raid from a harder biome raises the place's level in its zone to that biome; raiders and their loot scale with it. Merciless turns it on", RaidLevels.Enabled);
            }
            if (StarterStaves.VanillaSummonsSetting != null)
            {
                GroupHeading("summoning", "Summoning");
                WorldToggle("vanilla-summons", "Vanilla summoning staves", "On: Dead Raiser, Trollstav, Spirit Caller and Staff of the Wild work as in vanilla - eitr and health per cast, a summon limit, summons that stay. Off: summons hold eitr while they live and wither away", StarterStaves.VanillaSummonsSetting);
            }

            if (BossStars.Enabled != null)
            {
                GroupHeading("boss-stars", "Boss stars");
                // Boss numbers need the creature conditions plus BossStars.On. The two toggles
                // below do not take this condition.
                Func<bool> bossStarControls = () => creatureControls() && BossStars.On;
                WorldToggle("boss-stars-on", "Stars on bosses", "Off: every boss comes without stars or modifiers", BossStars.Enabled);
                WorldToggle("boss-stars-first-kill", "Only after the first kill", "A boss gets no stars until it has been defeated once in this world", BossStars.AfterFirstKill);
                AdminSlider("boss-star-chance", "Boss star chance", "Chance a summoned boss has at least one star", BossStars.Chance, "0%", bossStarControls);
                // The tooltip marks this chance as a part of the one above, not an extra chance on
                // top of it.
                AdminSlider("boss-two-star-chance", "Two-star chance", "Chance of two stars (part of the chance above)", BossStars.SecondChance, "0%", bossStarControls);
                AdminMultiplier("boss-star-health-more", "Boss health multiplier per star", "Each boss star multiplies its health, stacking", BossStars.Health, bossStarControls);
                AdminMultiplier("boss-star-damage-more", "Boss damage multiplier per star", "Each boss star multiplies its damage, stacking", BossStars.Damage, bossStarControls);
                // As with mods-per-star above, the option index is the stored value.
                if (BossStars.ModsPerStar != null) Choice("boss-mods-per-star", "Boss modifiers per star", "How many modifiers each boss star brings", new[] { "0", "1", "2", "3" }, () => BossStars.ModsPerStar.Value, i => DifficultyAdmin.Set(BossStars.ModsPerStar, i), bossStarControls);
            }

            // The overview: every single modifier on its own, with its switch and its numbers.
            Act("monster-mods", "Monster modifiers", "Turn single modifiers off and tune each one's numbers", "Open", () => OpenMonsterMods());

            // The three integer picks shown through Choice are put back here by hand. Null entries
            // are skipped, and nothing changes for someone who cannot edit. The cast unboxes
            // DefaultValue, which is typed as object.
            building.Reset.Add(() =>
            {
                if (!DifficultyAdmin.CanEdit) return;
                foreach (var pick in new[] { RarityRoll.ModsPerStar, RarityRoll.MaxStars, BossStars.ModsPerStar })
                    if (pick != null) DifficultyAdmin.Set(pick, (int)pick.DefaultValue);
            });
            // PermissionNote comes last, so the host status line sits at the bottom of the page.
            ResetRow();
            PermissionNote();
        }

        // How the modifiers appear above a creature and in its name. The variants are the same
        // switches, put together so one choice says it all.
        void ModifierDisplayRow()
        {
            // The labels and tips must follow the order of RarityHud.Order, because the chosen
            // index is used directly to look up the mode.
            string[] names = { L.Id("settings.mod-display.icons", "Icon"), L.Id("settings.mod-display.icons-names", "Icon and name"),
                L.Id("settings.mod-display.names", "Name"), L.Id("settings.mod-display.coloured-stars", "Coloured stars"),
                L.Id("settings.mod-display.coloured-stars-names", "Coloured stars + name"), L.Id("settings.mod-display.vanilla-stars", "Vanilla stars"), L.Id("settings.mod-display.nothing", "Nothing") };
            string[] tips = { L.Id("settings.mod-display.icons.tip", "The modifier's own icon, where the game draws its level stars."),
                L.Id("settings.mod-display.icons-names.tip", "The icons, and the modifiers built into the creature's name."),
                L.Id("settings.mod-display.names.tip", "No icons: the modifiers are built into the creature's own name."),
                L.Id("settings.mod-display.coloured-stars.tip", "One star per modifier, in the colour of the creature's rarity."),
                L.Id("settings.mod-display.coloured-stars-names.tip", "Coloured stars, and the modifiers built into the creature's name."),
                L.Id("settings.mod-display.vanilla-stars.tip", "One plain star per modifier, exactly as the game draws them."),
                L.Id("settings.mod-display.nothing.tip", "Nothing above the creature: only its name carries the rarity colour.") };
            // The getter turns the current mode into an index through OrderOf. The setter writes
            // the entry directly rather than through DifficultyAdmin.Set, passes no edit
            // condition, and does nothing if the Mode entry is unbound.
            Choice("mod-display", "How modifiers are shown", "Icons, or names built into the creature's own name", names, () => RarityHud.OrderOf(RarityHud.Chosen), i => { if (RarityHud.Mode != null) RarityHud.Mode.Value = RarityHud.Order[i]; }, null, tips);
            // The casts of null pick the Toggle overload that takes an Action and a Func<bool>.
            if (RarityHud.StarCounter != null) Toggle("star-counter", "Creature level stars", "Stars of a creature's level above its health bar", RarityHud.StarCounter, (Action)null, (Func<bool>)null);
        }

        // Who a bonus is handed to: only the acting character, every nearby peer, or everyone online.
        void AwardRecipients(string key, string label, ConfigEntry<int> entry)
        {
            // An unbound entry adds no row and no reset action.
            if (entry == null) return;
            // The stored value is the option index: 0 for the acting character, 1 for within 50
            // metres, 2 for everyone online.
            Choice(key, label, L.Id("settings.awards.about", "Only new achievements are shared; records remain on each character"), new[] { L.Id("settings.awards.own", "Acting character"), L.Id("settings.awards.near", "Within 50 metres"), L.Id("settings.awards.online", "Everyone online") }, () => entry.Value, i => DifficultyAdmin.Set(entry, i), () => DifficultyAdmin.CanEdit);
            // The reset is checked against CanEdit when it runs, so pressing reset without rights
            // leaves the value as it is.
            building.Reset.Add(() => { if (DifficultyAdmin.CanEdit) DifficultyAdmin.Set(entry, (int)entry.DefaultValue); });
        }

        // Says whether the host's settings have arrived, and who may change them.
        void PermissionNote()
        {
            // The note starts empty. Its text is filled in only on each refresh, because the
            // client's readiness can change while the window is open.
            var note = Note("");
            // A client sees the loading text until the host's settings arrive. The host, and a
            // client that is ready, see who may make changes.
            building.Refresh.Add(() => note.text = DifficultyAdmin.IsClient && !DifficultyAdmin.Ready
                ? L.Id("difficulty.admin.loading", "Waiting for the host's difficulty settings…")
                : L.Id("difficulty.settings.request", "Changes are sent to the server and accepted only from the host or a server administrator."));
        }

        /// <summary>
        /// An integer setting offered as a fixed list of steps, with the same nearest-step lookup
        /// as max stars.
        /// </summary>
        void AdminSteps(string key, string label, string about, ConfigEntry<int> entry, int[] steps)
        {
            if (entry == null) return;
            Choice(key, label, about, Array.ConvertAll(steps, v => v.ToString()), () =>
            {
                int now = entry.Value;
                int best = 0;
                // On a tie the earlier step wins, because the comparison is strict.
                for (int i = 1; i < steps.Length; i++) if (Math.Abs(steps[i] - now) < Math.Abs(steps[best] - now)) best = i;
                return best;
            }, i => DifficultyAdmin.Set(entry, steps[i]), () => DifficultyAdmin.CanEdit);
        }

        /// <summary>
        /// The slider's limits come from the entry's AcceptableValueRange. A null entry, or one
        /// bound without a float range, logs a warning and adds no row.
        /// </summary>
        void AdminSlider(string key, string label, string about, ConfigEntry<float> entry, string fmt, Func<bool> extraCanEdit = null)
        {
            // The null-conditional makes a null entry yield null here, so the check below covers
            // both cases.
            var range = entry?.Description.AcceptableValues as AcceptableValueRange<float>;
            if (range == null) { Plugin.Log.LogWarning($"[Settings] row '{key}' skipped: setting is not bound"); return; }
            // The row is editable only with CanEdit and, if given, the extra condition. Each
            // change goes through DifficultyAdmin.Set rather than being assigned to the entry.
            Slider(key, label, about, range.MinValue, range.MaxValue, entry, null, fmt,
                () => DifficultyAdmin.CanEdit && (extraCanEdit == null || extraCanEdit()),
                v => DifficultyAdmin.Set(entry, v));
        }

        /// <summary>
        /// Same as AdminSlider, but with a fixed multiplier format: "0.00'×'" shows 1.2 as "1.20×",
        /// the quoted sign being literal text.
        /// </summary>
        void AdminMultiplier(string key, string label, string about, ConfigEntry<float> entry, Func<bool> extraCanEdit = null)
        {
            var range = entry?.Description.AcceptableValues as AcceptableValueRange<float>;
            if (range == null) { Plugin.Log.LogWarning($"[Settings] row '{key}' skipped: setting is not bound"); return; }
            Slider(key, label, about, range.MinValue, range.MaxValue, entry, null, "0.00'×'",
                () => DifficultyAdmin.CanEdit && (extraCanEdit == null || extraCanEdit()),
                v => DifficultyAdmin.Set(entry, v));
        }
        // What the world holds, counted by the host.
        string MonolithWorldStatus()
        {
            // If any of the three game singletons is missing, the world is still loading and
            // nothing can be counted.
            if (ZNet.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null) return L.Id("settings.monoliths.world-loading", "Rune monoliths · world data is still loading");
            // Only the server counts monoliths, so a client gets a fixed line instead of numbers.
            if (!ZNet.instance.IsServer()) return L.Id("settings.monoliths.host-count-only", "Rune monoliths · the exact world count is available to the host");
            int wanted = Monoliths.InWorld;
            int count = MonolithPrefab.CountInWorld();
            // The placement key depends on both the wanted count and the spacing, so changing
            // either makes placed false again.
            bool placed = WorldKeys.Has(MonolithPrefab.PlacementKey(wanted, Monoliths.Apart));
            // Three states. Count at or above wanted with the key set means complete. The key set
            // but too few monoliths means repair scheduled. No key means placement is still
            // running. Example: wanted 10, count 8, key set gives "8 of 10 … repair scheduled".
            string state = count >= wanted && placed
                ? L.Id("settings.monoliths.placement-complete", "automatic placement complete")
                : placed
                    ? L.Id("settings.monoliths.repair-pending", "repair scheduled")
                    : L.Id("settings.monoliths.placement-pending", "automatic placement in progress");
            return string.Format(L.Id("settings.monoliths.world-status", "Rune monoliths · {0} of {1} in the world · {2}"), count, wanted, state);
        }

        // ---------------------------------------------------------------- hotkeys page

        // True while a key button is listening; every hotkey in Plugin stands down then.
        public static bool Capturing => capture != null || Time.frameCount <= captureEnd + 1;

        /// <summary>
        /// Left and right versions of a modifier collapse to one name, so a shortcut reads the same
        /// whichever side was held.
        /// </summary>
        static string Pretty(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftCommand: case KeyCode.RightCommand: return "Cmd";
                case KeyCode.BackQuote: return "`";
            }
            // Other keys use their enum name, trimmed below for digit and keypad keys.
            string s = k.ToString();
            if (s.StartsWith("Alpha")) return s.Substring(5);          // Alpha1 -> 1
            if (s.StartsWith("Keypad")) return "Num " + s.Substring(6); // Keypad5 -> Num 5
            return s;
        }

        /// <summary>
        /// A shortcut with no main key reads as an empty string. Otherwise the modifiers come
        /// first, in their stored order, then the main key, e.g. "Ctrl + Shift + 1".
        /// </summary>
        public static string KeyName(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None) return "";
            var parts = new System.Collections.Generic.List<string>();
            foreach (KeyCode m in k.Modifiers) parts.Add(Pretty(m));
            parts.Add(Pretty(k.MainKey));
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Does nothing unless a row has armed capture. Esc and Backspace/Delete are checked before
        /// the key scan, so they act as commands and are never recorded.
        /// </summary>
        void PollCapture()
        {
            if (capture == null) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { EndCapture(); return; }                        // Esc: keep the old key
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete))
            { capture.Value = KeyboardShortcut.Empty; EndCapture(); return; }                     // Backspace: no key

            // The KeyCode list is read once and cached for later frames.
            if (allKeys == null) allKeys = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));
            foreach (KeyCode k in allKeys)
            {
                if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;    // the clicks on the button itself
                if (System.Array.IndexOf(modifiers, k) >= 0) continue;                            // the main key is never only a modifier
                if ((int)k >= 330) continue;                                                      // joysticks ...
                // The first key pressed this frame, in enum order, becomes the main key.
                if (!Input.GetKeyDown(k)) continue;
                var mods = new List<KeyCode>();
                // Only the modifiers held down at that moment join the shortcut.
                foreach (KeyCode m in modifiers) if (Input.GetKey(m)) mods.Add(m);
                // Hotkeys are written straight to their entry, not through DifficultyAdmin.Set.
                capture.Value = new KeyboardShortcut(k, mods.ToArray());
                EndCapture();
                return;
            }
        }

        /// <summary>
        /// The callback is taken before the fields are cleared, so it runs with capture already
        /// off. A callback that arms a new capture is therefore not wiped out.
        /// </summary>
        static void EndCapture()
        {
            Action done = captured;
            capture = null;
            captured = null;
            // Capturing stays true through the next frame, so the key that ended capture does not
            // also fire its hotkey in Plugin.
            captureEnd = Time.frameCount;
            done?.Invoke();
        }

        /// <summary>
        /// Builds one hotkey row. An unbound entry adds nothing.
        /// </summary>
        void KeyRow(string key, string label, string about, ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null) return;
            RectTransform row; Row(key, label, about, out row);
            // A per-row flag that stops the refresh action from overwriting the listening text
            // while this row waits for a key.
            bool capturing = false;
            // The button is created with a no-op action; its real click handler is added below.
            Button btn = RightButton(row, "", 212f, () => { }, false);
            TextMeshProUGUI text = btn.GetComponentInChildren<TextMeshProUGUI>();
            // Capture state is static, so clicking a second row takes over the capture. The first
            // row's capture is ended before that, which clears its flag and puts its key name back.
            btn.onClick.AddListener(() => { if (capture != null) EndCapture(); capturing = true; text.text = L.Id("ui.settings.hotkey-listening", "press a key…"); capture = entry; captured = () => { capturing = false; text.text = KeyName(entry.Value); }; });
            // Refresh redraws the key name only when this row is not listening.
            building.Refresh.Add(() => { if (!capturing) text.text = KeyName(entry.Value); });
            text.text = KeyName(entry.Value);
            // Reset writes the default directly, with no admin check, as hotkeys are not world
            // settings.
            building.Reset.Add(() => entry.Value = (KeyboardShortcut)entry.DefaultValue);
        }

        /// <summary>
        /// Unlike the creature and loot pages, this section passes no world scope.
        /// </summary>
        void BuildHotkeys()
        {
            Section("hotkeys", "Hotkeys");
            Note(L.Id("ui.settings.hotkeys-note", "Click a button and press the new key, holding Shift, Ctrl or Alt if you want them in it. Esc cancels, Backspace removes the key."));
            GroupHeading("hotkeys-windows", "Windows");
            KeyRow("key-tree-window", "Passive tree", "Opens and closes the tree", Plugin.ToggleKey);
            GroupHeading("hotkeys-masteries", "Masteries");
            KeyRow("key-hugin", "Hugin's flight", "Sends the sight aloft with a building tool", Plugin.HuginKey);
            KeyRow("key-quick-mark", "Quick mark", "Marks what you look at on the map", Plugin.QuickMarkKey);
            KeyRow("key-stack-nearby", "Stack nearby", "Puts the bag into nearby chests", Plugin.QuickStackKey);
            KeyRow("key-sort-bag", "Sort bag", "Merges stacks and orders the bag", Plugin.SortBagKey);
            GroupHeading("hotkeys-combat", "Combat");
            KeyRow("key-reload", "Reload weapon", "Reloads the crossbow even when its magazine is not empty", Plugin.ReloadKey);
            var foodKeys = Module.FoodKeys; var potKeys = Module.PotionKeys; var toolKeys = Module.ToolKeys;
            // The quick-slot group appears only when the module is on and at least one of its key
            // sets is bound.
            if (Module.On && (foodKeys != null || potKeys != null || toolKeys != null || Module.ArrowKey != null))
            {
                GroupHeading("hotkeys-quick-slots", "Quick slots");
                if (foodKeys != null) for (int i = 0; i < foodKeys.Length; i++) KeyRow("key-food-" + (i + 1), "Food slot " + (i + 1), "Eats the food in this slot", foodKeys[i]);
                if (potKeys != null) for (int i = 0; i < potKeys.Length; i++) KeyRow("key-potion-" + (i + 1), "Potion slot " + (i + 1), "Drinks the potion in this slot", potKeys[i]);
                // ArrowKey may be null here; KeyRow then adds nothing.
                KeyRow("key-arrows", "Next arrows", "Switches to the next arrows or bolts", Module.ArrowKey);
                // The loop stops at the shorter of the key list and ToolNames, so every row has a
                // label.
                if (toolKeys != null) for (int i = 0; i < toolKeys.Length && i < ToolNames.Length; i++) KeyRow("key-" + State.ToolKeys[i], ToolNames[i], "Takes in hand the tool from its slot in the equipment window, not from the bag", toolKeys[i]);
            }
            ResetRow();
        }

        // --------------------------------------------------------------- loot page

        void BuildLoot()
        {
            // The loot page follows the same pattern: most rows lock when the loot system is
            // switched off.
            Section("loot", "Loot and drops", Scope.World);
            // Evaluated each time, so the rows below lock the moment the system is disabled.
            Func<bool> editable = () => DifficultyAdmin.CanEdit && !LootSystem.Disabled;

            GroupHeading("loot-system", "Loot system");
            // The master switch needs only CanEdit, so it can be turned back on while the rows it
            // governs are locked.
            if (LootSystem.DisabledEntry != null)
                InvertedToggle("loot-system-on", "Loot system", "Extra equipment, currency and runes from kills and chests; item properties and rune crafting", LootSystem.DisabledEntry, () => DifficultyAdmin.CanEdit);
            DropRateChoice("loot-drop-preset");

            GroupHeading("loot-equipment", "Equipment");
            Sources("loot-equipment-from", "Equipment drop", "Where generated weapons, armour and rings can drop", LootSystem.Group.Equipment, editable);
            GateChoice("loot-equipment-gate", "Equipment drop gate", LootSystem.Group.Equipment, editable);
            // The rate entries are passed to AdminSlider unchecked; an unbound one is skipped
            // there with a warning.
            AdminSlider("loot-drop-rate", "Equipment drop rate", "Equipment only: currency and gems have their own rates, unique items never depend on a drop rate", LootSystem.DropRateEntry, "0%", editable);

            GroupHeading("loot-currency", "Currency");
            Sources("loot-currency-from", "Currency drop", "Where runes, dust and other currency can drop", LootSystem.Group.Currency, editable);
            GateChoice("loot-currency-gate", "Currency drop gate", LootSystem.Group.Currency, editable);
            AdminSlider("loot-currency-rate", "Currency drop rate", "How much currency drops, apart from equipment; boss tables are not affected", LootSystem.CurrencyRateEntry, "0%", editable);

            GroupHeading("loot-gems", "Gems");
            Sources("loot-gems-from", "Gem drop", "Ordinary gems cannot be crafted: loot is the only way to get them", LootSystem.Group.Gems, editable);
            AdminSlider("loot-gem-rate", "Gem drop rate", "How many ordinary (not unique) gems drop", LootSystem.GemRateEntry, "0%", editable);

            GroupHeading("loot-uniques", "Unique items");
            Sources("loot-uniques-from", "Unique drop", "Only allows sources: a unique bound to a boss or to chests still drops only there. Unique chances never depend on a drop rate", LootSystem.Group.Uniques, editable);

            GroupHeading("loot-other", "Other");
            if (LootSystem.SpecialItemsEntry != null) WorldToggle("loot-special-items", "Special items in loot", "Dyrnwyn, Deep North gold armour, seasonal and Odin outfits can drop", LootSystem.SpecialItemsEntry);
            PermissionNote();
        }

        // What has to happen before an item can drop at all: its recipe open, a first craft,
        // its biome reached, or nothing.
        void GateChoice(string key, string label, LootSystem.Group group, Func<bool> canEdit)
        {
            // Each group has its own gate entry. An unbound one adds no row and no reset.
            var entry = LootSystem.GateEntry(group);
            if (entry == null) return;
            string[] names = { L.Id("ui.settings.loot.gate-recipe", "After the recipe"), L.Id("ui.settings.loot.gate-craft", "After the first craft"), L.Id("ui.settings.loot.gate-biome", "After the biome"), L.Id("ui.settings.loot.gate-none", "No gate") };
            string[] tips = { L.Id("ui.settings.loot.gate-recipe.tip", "Drops once its recipe is open: the player knows every material it is made of. Items without a recipe are not held back."),
                L.Id("ui.settings.loot.gate-craft.tip", "Drops once the player has crafted it at least once. Items without a recipe are not held back."),
                L.Id("ui.settings.loot.gate-biome.tip", "Drops once the player has been to its biome - the biome of its latest material, or of its level for currency."),
                L.Id("ui.settings.loot.gate-none.tip", "No limit: anything can drop anywhere, from the very start.") };
            // The stored value is clamped to 0–3, so a value outside the range still highlights an
            // option: recipe, craft, biome or none, in that order.
            Choice(key, label, L.Id("ui.settings.loot.gate.about", "What has to happen before an item can drop for a player"), names,
                () => Mathf.Clamp(entry.Value, 0, 3),
                i => DifficultyAdmin.Set(entry, i), canEdit, tips);
            // With no canEdit condition the reset always runs; otherwise it runs only while
            // editing is allowed.
            building.Reset.Add(() => { if (canEdit == null || canEdit()) DifficultyAdmin.Set(entry, (int)entry.DefaultValue); });
        }
        /// <summary>
        /// Any source other than enemies or chests is labelled as bosses.
        /// </summary>
        static string FromName(LootSystem.From f)
        {
            switch (f)
            {
                case LootSystem.From.Enemies: return L.Id("ui.settings.loot.from-enemies", "From enemies");
                case LootSystem.From.Chests: return L.Id("ui.settings.loot.from-chests", "From chests");
                default: return L.Id("ui.settings.loot.from-bosses", "From bosses");
            }
        }
        /// <summary>
        /// A null allow entry counts as allowed. The all-sources text is used only when exactly
        /// three entries count, and "Nowhere" when none do.
        /// </summary>
        static string SourcesSummary(LootSystem.Group g)
        {
            int allowed = 0;
            foreach (var f in lootFroms)
            {
                var e = LootSystem.AllowEntry(g, f);
                if (e == null || e.Value) allowed++;
            }
            if (allowed == 3) return L.Id("ui.settings.loot.from-all", "Chests, enemies, bosses");
            if (allowed == 0) return L.Id("ui.settings.loot.from-none", "Nowhere");
            // Otherwise the allowed sources are listed in lootFroms order. Example: chests off,
            // enemies and bosses on, gives "From enemies, From bosses".
            var parts = new List<string>();
            foreach (var f in lootFroms)
            {
                var e = LootSystem.AllowEntry(g, f);
                if (e == null || e.Value) parts.Add(FromName(f));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// The chests entry stands in for the whole group: without it there is no row.
        /// </summary>
        void Sources(string key, string label, string about, LootSystem.Group group, Func<bool> canEdit)
        {
            if (LootSystem.AllowEntry(group, LootSystem.From.Chests) == null) return;
            RectTransform row; Row(key, label, about, out row);
            Button btn = RightButton(row, SourcesSummary(group), 212f, () => { }, false);
            TextMeshProUGUI text = btn.GetComponentInChildren<TextMeshProUGUI>();

            // two gold strokes at the right edge: a chevron
            for (int i = 0; i < 2; i++)
            {
                // The strokes are not raycast targets, so clicks on the chevron reach the button.
                Image stroke = UiKit.Image(btn.transform, "Chevron" + i, UiKit.White, RefinedUI.Gold, Image.Type.Simple);
                stroke.preserveAspect = false;
                stroke.raycastTarget = false;
                UiKit.Rect(stroke.gameObject, new Vector2(1f, 0.5f), new Vector2(-14f, i == 0 ? 3f : -3f), new Vector2(9f, 1.6f), new Vector2(1f, 0.5f));
                // Two short bars offset ±3 and turned −45° and +45° meet at the right edge as a
                // ">".
                stroke.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);
            }

            // Any open dropdown is closed first, so only one list is open at a time. The callback
            // redraws the summary after each change in the list.
            btn.onClick.AddListener(() => { CloseDrop(); dropList = SourcesList(btn.GetComponent<RectTransform>(), group, canEdit, () => text.text = SourcesSummary(group)); });
            // Refresh recomputes the summary, so changes made elsewhere show up in the button
            // text.
            building.Refresh.Add(() => text.text = SourcesSummary(group));
            building.Reset.Add(() =>
            {
                // Without edit rights, reset leaves the group's sources as they are; a null
                // canEdit lets it run.
                if (canEdit != null && !canEdit()) return;
                foreach (var f in lootFroms) { var e = LootSystem.AllowEntry(group, f); if (e != null) DifficultyAdmin.Set(e, (bool)e.DefaultValue); }
            });
        }
    }
}
