/*
 * Applies difficulty presets. Bind reads the earlier preset number straight from the config file
 * text, binds the hidden preset entries, and runs numbered migration steps once each, in order. It
 * then binds three balance multipliers, hooks preset changes and decides whether to lay the preset
 * now. Lay resets every entry that Owns accepts to its default and then writes the chosen Deal's
 * numbers over them. A string dropdown mirrors the integer choice in both directions. A syncing
 * flag stops the two from feeding back into each other, and the laying flag stops Lay from
 * re-entering itself.
 */
using System;
using System.IO;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
	// Difficulty presets. One switch on the server picks a preset, and the preset writes the
	// individual settings it owns: enemy scale, rarity odds, biome level ladder, enemy armor
	// penetration, boss stars, difficulty levels, creature density. Picking the world mode lays the
	// numbers down; after that every value is the host's own, and switching presets lays the next one
	// on top. Settings the preset does not own stay put.
	public static class DifficultyPreset
	{
		/// <summary>
		/// These numbers index the dropdown names array in BindDropdown and pick a Deal in DealOf,
		/// so they must stay 0..4 in this order. Vanilla and Merciless also bound the accepted
		/// range of Chosen.
		/// </summary>
		public const int Vanilla = 0, Easy = 1, Normal = 2, Hard = 3, Merciless = 4;

		/// <summary>
		/// The authoritative preset number, hidden from the config manager; a change to it resets
		/// the balance multipliers on the host and calls Lay.
		/// </summary>
		public static ConfigEntry<int> Chosen;

		/// <summary>
		/// Visible string mirror of Chosen, shown as the Difficulty dropdown and kept in step by
		/// the sync action in BindDropdown.
		/// </summary>
		public static ConfigEntry<string> DisplayChoice;

		/// <summary>
		/// Set while Lay writes entries, so change handlers that call Lay again return at once.
		/// </summary>
		private static bool laying;

		/// <summary>
		/// Starts at -1, meaning nothing has been laid yet; at startup, comparing it with Chosen
		/// decides whether Lay runs.
		/// </summary>
		private static ConfigEntry<int> laid;                 // which preset the individual settings currently hold
		public static string MainCategory => "0. " + L.Id("config.main", "Main settings");

		public static void Bind(ConfigFile config)
		{
			// Stays Normal when there is no file or no matching line; a value that fails to parse
			// leaves it at 0.
			int previousChoice = Normal;
			// Checked before anything is bound, and used again at the end to tell an existing
			// config from a fresh one.
			bool hadConfigFile = File.Exists(config.ConfigFilePath);
			if (hadConfigFile)
			{
				string currentSection = "";
				// The raw text is read so that a stored 5 can still be seen, which the 0..4 range
				// on Chosen would not keep. If several lines match, the last one wins.
				foreach (string rawLine in File.ReadLines(config.ConfigFilePath))
				{
					string line = rawLine.Trim();
					if (line.StartsWith("["))
						currentSection = line;
					if (currentSection != "[" + CreatureRarity.Section + "]" ||
						!line.StartsWith("Difficulty preset =")) continue;
					int.TryParse(line.Substring(line.IndexOf('=') + 1).Trim(), out previousChoice);
				}
			}
			Chosen = RuntimeSettings.Bind(config, CreatureRarity.Section, "Difficulty preset", Normal,
				new ConfigDescription(
					"One switch for the whole server: 0 vanilla, 1 easy, 2 normal, 3 hard, 4 merciless. The existing Use my own difficulty checkbox enables custom settings. " +
					"Picking one lays out every knob under difficulty and rarity; after that you are free to change any of them.\n" +
					"Один переключатель на весь сервер: 0 - ванильный, 1 - лёгкий, 2 - нормальный, 3 - сложный, 4 - жесточайший. " +
					"Собственные настройки включаются галочкой Use my own difficulty. Выбор раскладывает все ручки сложности и редкости; дальше правь любую.",
					new AcceptableValueRange<int>(Vanilla, Merciless),
					new ConfigurationManagerAttributes { Browsable = false }));
			// A preset value of -1 marks a config on which no preset has been recorded as laid.
			laid = config.Bind(CreatureRarity.Section, "Difficulty preset applied", -1,
				new ConfigDescription("Which preset was last laid out over the individual settings.", null,
					new ConfigurationManagerAttributes { Browsable = false }));
			// Schema counter. Each block below runs once, in ascending order, and raises the
			// counter, so a file at schema 7 runs only steps 8 to 12 on its next load. New steps
			// have to be appended with the next number.
			var numbering = config.Bind(CreatureRarity.Section, "Difficulty preset schema", 0,
				new ConfigDescription("Internal preset numbering migration version.", null,
					new ConfigurationManagerAttributes { Browsable = false }));
			if (numbering.Value < 1)
			{
				// A stored preset of 5 is moved to Vanilla.
				if (previousChoice == 5)
					Chosen.Value = Vanilla;
				numbering.Value = 1;
			}
			if (numbering.Value < 2)
			{
				// Star holds a percent, so Normal's 18 becomes a chance of 0.18.
				Put(RarityRoll.StarChance, DealOf(Chosen.Value).Star / 100f);
				numbering.Value = 2;
			}
			if (numbering.Value < 3)
			{
				// Vanilla is skipped because its penetration is 0.
				if (Chosen.Value != Vanilla)
					EnemyDifficulty.LayArmorPen(DealOf(Chosen.Value).Penetration);
				numbering.Value = 3;
			}
			if (numbering.Value < 4)
			{
				Lay();
				numbering.Value = 4;
			}
			if (numbering.Value < 5)
			{
				// Steps 5, 6 and 8 chain together: a MaxStars of 2 becomes 5, then 8, and is then
				// replaced with the preset's own value, for example 5 on Normal.
				if (RarityRoll.MaxStars != null && RarityRoll.MaxStars.Value == 2)
					RarityRoll.MaxStars.Value = 5;
				numbering.Value = 5;
			}
			if (numbering.Value < 6)
			{
				if (RarityRoll.MaxStars != null && RarityRoll.MaxStars.Value == 5)
					RarityRoll.MaxStars.Value = 8;
				numbering.Value = 6;
			}
			if (numbering.Value < 7)
			{
				BossStars.Lay(Chosen.Value);
				numbering.Value = 7;
			}
			if (numbering.Value < 8)
			{
				// Only a value still at 8 is replaced; any other value is kept as the host's edit.
				if (RarityRoll.MaxStars != null && RarityRoll.MaxStars.Value == 8)
					Put(RarityRoll.MaxStars, DealOf(Chosen.Value).MaxStars);
				numbering.Value = 8;
			}
			if (numbering.Value < 9)
			{
				EnemyDifficulty.MoveDefault(true, EnemyDifficulty.PreT1698Health);
				EnemyDifficulty.MoveDefault(false, EnemyDifficulty.PreT1698Damage);
				numbering.Value = 9;
			}
			if (numbering.Value < 10)
			{
				Deal displaced = DealOf(Chosen.Value);
				// A density equal to the preset density divided by 1.15, within 0.02, is raised to
				// the preset value. For Normal, 1.38 / 1.15 = 1.2, so a stored 1.2 becomes 1.38;
				// other values are kept.
				if (SpawnDensity.Density != null && Mathf.Abs(SpawnDensity.Density.Value * 1.15f - displaced.Density) < 0.02f)
					Put(SpawnDensity.Density, displaced.Density);
				numbering.Value = 10;
			}
			if (numbering.Value < 11)
			{
				if (Chosen.Value != Vanilla)
					EnemyDifficulty.MoveLadder(DealOf(Chosen.Value).Penetration);
				numbering.Value = 11;
			}
			if (numbering.Value < 12)
			{
				ConfigEntry<float> old = ModifierTuning.HeadsmanBlow.Entry;
				// Only a value of exactly 1.3 is reset to the current default.
				if (old != null && Mathf.Approximately(old.Value, 1.3f))
					old.Value = ModifierTuning.HeadsmanBlow.Default;
				numbering.Value = 12;
			}
			// These defaults depend on Chosen, so they are bound after step 1, which can change
			// it.
			Plugin.FoodBaseMultiplier = RuntimeSettings.Bind(config, "1. Balance", "Global food multiplier",
				Chosen.Value == Vanilla ? 1f : 0.65f, new ConfigDescription(
					"Base health, stamina and eitr from all food, before nourishment and other tree bonuses. Does not change food duration, " +
					"regeneration or innate player stats. Preset selection resets this to 1 for Vanilla and 0.65 otherwise; " +
					"the host can then adjust it independently.",
					new AcceptableValueRange<float>(0.1f, 1f)));
			Plugin.RestedBaseMultiplier = RuntimeSettings.Bind(config, "1. Balance", "Global rested multiplier",
				Chosen.Value == Vanilla ? 1f : 0.5f, new ConfigDescription(
					"Strength of the vanilla Rested buff: its health, stamina and eitr regeneration bonus, before Rested power and other tree bonuses. " +
					"Its duration has its own setting; Rested charges are not changed. Preset selection resets this to 1 for Vanilla and 0.5 otherwise; " +
					"the host can then adjust it independently.",
					new AcceptableValueRange<float>(0.1f, 1f)));
			Plugin.RestedDurationMultiplier = RuntimeSettings.Bind(config, "1. Balance", "Global rested duration multiplier",
				Chosen.Value == Vanilla ? 1f : 0.85f, new ConfigDescription(
					"Duration of the vanilla Rested buff (5 minutes plus a minute per comfort level above 1), before tree duration bonuses. " +
					"Rested charges are not changed. Preset selection resets this to 1 for Vanilla and 0.85 otherwise; " +
					"the host can then adjust it independently.",
					new AcceptableValueRange<float>(0.1f, 1f)));
			// The multipliers are reset only on the host and outside a RuntimeSettings batch. Lay
			// is called either way and applies those same guards itself.
			Chosen.SettingChanged += delegate
			{
				if (!RuntimeSettings.ApplyingBatch && !DifficultyAdmin.IsClient)
				{
					Plugin.FoodBaseMultiplier.Value = Chosen.Value == Vanilla ? 1f : 0.65f;
					Plugin.RestedBaseMultiplier.Value = Chosen.Value == Vanilla ? 1f : 0.5f;
					Plugin.RestedDurationMultiplier.Value = Chosen.Value == Vanilla ? 1f : 0.85f;
				}
				Lay();
			};
			// This runs after the Chosen handler is hooked, because BindDropdown can set Chosen
			// from the file, and that change must lay the new preset.
			BindDropdown(config);
			SetupWizard.Bind(config);
			// Three cases. If a file exists but has no record of a laid preset, the current preset
			// is adopted as laid so hand edits survive. If the record differs from Chosen, the
			// preset is laid. Otherwise the knobs are left alone.
			if (laid.Value < 0 && hadConfigFile)
			{
				laid.Value = Chosen.Value;
				Plugin.Log?.LogInfo("[Сложность] пресет " + Name(Chosen.Value) + " считаем уже разложенным - правки в файле остаются");
			}
			else if (laid.Value != Chosen.Value)
				Lay();
			else
				Plugin.Log?.LogInfo("[Сложность] пресет " + Name(Chosen.Value) + " уже разложен, ручки не трогаем");
		}

		// Picking a preset lays its numbers out once; after that every setting is the host's own.
		// The dropdown shows the result.

		private static void BindDropdown(ConfigFile config)
		{
			// One name per preset number; index n holds ConfigName(n).
			string[] names = new string[5];
			for (int n = 0; n < names.Length; n++)
				names[n] = ConfigName(n);
			ConfigEntry<string> choice = DisplayChoice = config.Bind("0. Main settings", "Difficulty", names[Normal],
				new ConfigDescription(
					"Difficulty preset for the world. Choosing one lays its numbers out once; " +
					"after that every setting is yours.\n" +
					"Пресет сложности мира. Выбор раскладывает его числа один раз; дальше настройки остаются за тобой.",
					new AcceptableValueList<string>(names), new ConfigurationManagerAttributes
					{
						Category = MainCategory, DispName = L.Id("config.difficulty", "Difficulty"), Order = 1000, IsAdvanced = false
					}));
			// Guards the dropdown's own change handler while sync writes to it.
			bool syncing = false;
			Action sync = () =>
			{
				// Clients never write the dropdown; it waits for the host's values.
				if (DifficultyAdmin.IsClient) return;
				syncing = true;
				try { choice.Value = names[Chosen.Value]; }
				finally { syncing = false; }
			};
			// If the dropdown text in the file names a different preset while Chosen still equals
			// the laid one, the file's pick wins. For example, a file saying Hard with Chosen and
			// laid both Normal sets Chosen to 3, and Chosen's handler then lays Hard.
			int fromFile = FileChoice(config.ConfigFilePath);
			if (fromFile >= 0 && fromFile != Chosen.Value && laid != null && laid.Value == Chosen.Value)
			{
				Plugin.Log?.LogInfo("[Сложность] в файле выбран пресет " + names[fromFile] + " - раскладываем его");
				Chosen.Value = fromFile;
			}
			sync();
			choice.SettingChanged += delegate
			{
				if (syncing) return;
				// An unknown name gives -1 and is ignored; the sync that follows puts the dropdown
				// back to Chosen's name.
				int pick = Array.IndexOf(names, choice.Value);
				if (pick >= 0)
				{
					// With no running session or no local player the choice is set directly;
					// otherwise it goes through DifficultyAdmin.Select.
					if (ZNet.instance == null || Player.m_localPlayer == null)
						Chosen.Value = pick;
					else
						DifficultyAdmin.Select(pick);
				}
				sync();
			};
			Chosen.SettingChanged += delegate { sync(); };
			RuntimeSettings.Changed += sync;
		}

		/// <summary>
		/// Returns the preset named on the Difficulty line of the [0. Main settings] section,
		/// matched case-insensitively against either the config name or the localized name. It
		/// stops at the first such line. It returns -1 when the file is missing, the line is
		/// absent, the value matches no name, or reading fails.
		/// </summary>
		private static int FileChoice(string path)
		{
			try
			{
				if (!File.Exists(path)) return -1;
				string section = "";
				foreach (string rawLine in File.ReadLines(path))
				{
					string line = rawLine.Trim();
					if (line.StartsWith("["))
						section = line;
					if (section != "[0. Main settings]" || !line.StartsWith("Difficulty =")) continue;
					string value = line.Substring(line.IndexOf('=') + 1).Trim();
					for (int n = Vanilla; n <= Merciless; n++)
						if (string.Equals(value, ConfigName(n), StringComparison.OrdinalIgnoreCase) ||
							string.Equals(value, Name(n), StringComparison.OrdinalIgnoreCase)) return n;
					return -1;
				}
			}
			catch (Exception ex) { Plugin.Log?.LogWarning("[Сложность] файл настроек не прочитан: " + ex.Message); }
			return -1;
		}
		/// <summary>
		/// Fixed English names stored in the file; any number outside 1..4 yields Normal, matching
		/// DealOf.
		/// </summary>
		public static string ConfigName(int what)
		{
			switch (what)
			{
				case Merciless: return "Merciless";
				case Hard: return "Hard";
				case Easy: return "Easy";
				case Vanilla: return "Vanilla creatures";
			}
			return "Normal";
		}

		/// <summary>
		/// Returns at once when re-entered, during a RuntimeSettings batch, before Bind has set
		/// Chosen, or on a client. Otherwise every owned entry is reset to its default, so knobs
		/// the Deal does not set fall back to their defaults, and then the Deal's values are
		/// written over them.
		/// </summary>
		public static void Lay()
		{
			if (laying || RuntimeSettings.ApplyingBatch || Chosen == null) return;
			if (DifficultyAdmin.IsClient) return; // the host's values are waiting to be mirrored
			int what = Chosen.Value;
			Deal d = DealOf(what);
			laying = true;
			try
			{
				// Entries are matched by the key "Section/Key", the form Owns expects.
				foreach (ConfigEntryBase entry in RuntimeSettings.EffectiveEntries())
				{
					if (!Owns(entry.Definition.Section + "/" + entry.Definition.Key)) continue;
					
					entry.BoxedValue = entry.DefaultValue;
				}
				// Runs after the reset so the preset defaults are not wiped by it.
				EnemyDifficulty.ApplyPresetDefaults(what == Vanilla, d.Penetration);
				if (RarityRoll.Enabled != null)
					RarityRoll.Enabled.Value = what != Vanilla;
				Put(EnemyDifficulty.HealthScale, d.Health);
				Put(EnemyDifficulty.DamageScale, d.Damage);
				Put(SpawnDensity.Density, d.Density);
				Put(Plugin.BiomeXpGrace, 0);
				Put(Plugin.BiomeXpFullGap, 10);
				Put(Plugin.BiomeXpFloor, 0.05f);
				Put(EnemyDifficulty.LadderScale, d.Ladder);
				Put(RarityRoll.StarChance, d.Star / 100f);
				Put(RarityRoll.MaxStars, d.MaxStars);
				BossStars.Lay(what);
				// Raid levels are on only for Merciless, and the value is written only when it
				// differs.
				if (RaidLevels.Enabled != null && RaidLevels.Enabled.Value != (what == Merciless))
					RaidLevels.Enabled.Value = what == Merciless;
				ModifierTuning.ResetAll();
				if (laid != null)
					laid.Value = what;
				Plugin.Log?.LogInfo("[Сложность] пресет: " + Name(what));
			}
			finally
			{
				// Cleared in finally, so a throwing write does not leave Lay blocked for good.
				laying = false;
			}
		}

		// What a preset is allowed to set. New knobs not listed here are untouched.
		public static bool Owns(string key)
		{
			// Four exact keys plus everything under 7. Enemy difficulty, except the listed keys,
			// which the reset in Lay never touches.
			if (key == "8. World creatures/Creature density" ||
				key == "2. Experience and levels/Biome levels forgiven" ||
				key == "2. Experience and levels/Biome gap at the floor" ||
				key == "2. Experience and levels/Biome experience floor")
				return true;
			return key.StartsWith("7. Enemy difficulty/", StringComparison.Ordinal) &&
				key != "7. Enemy difficulty/Difficulty preset" &&
				key != "7. Enemy difficulty/Difficulty preset applied" &&
				key != "7. Enemy difficulty/Use my own difficulty" &&
				key != "7. Enemy difficulty/Vanilla combat difficulty" &&
				key != "7. Enemy difficulty/Global enemy offense" &&
				key != "7. Enemy difficulty/Global enemy defense" &&
				key != "7. Enemy difficulty/Stars instead of modifiers when tamed";
		}

		// Writes only when the value actually differs, so a reload does not flood the log.

		private static void Put(ConfigEntry<float> entry, float value)
		{
			// Approximately treats tiny float differences as equal, so those do not cause a
			// rewrite.
			if (entry != null && !Mathf.Approximately(entry.Value, value))
				entry.Value = value;
		}

		private static void Put(ConfigEntry<int> entry, int value)
		{
			if (entry != null && entry.Value != value)
				entry.Value = value;
		}

		/// <summary>
		/// Localized display name; unlike ConfigName, any number outside 0..4 gives the
		/// own-settings label.
		/// </summary>
		public static string Name(int what)
		{
			switch (what)
			{
				case Merciless: return L.Id("difficulty.merciless", "Merciless");
				case Hard: return L.Id("difficulty.hard", "Hard");
				case Normal: return L.Id("difficulty.normal", "Normal");
				case Easy: return L.Id("difficulty.easy", "Easy");
				case Vanilla: return L.Id("difficulty.vanilla", "Vanilla creatures");
			}
			return L.Id("difficulty.own", "Own settings");
		}

		/// <summary>
		/// Returns an empty string for any number outside 0..4.
		/// </summary>
		public static string Tip(int what)
		{
			switch (what)
			{
				case Merciless: return L.Id("difficulty.merciless.tip", "Maximum pressure: severe scaling, dense fights and the most unusual enemies.");
				case Hard: return L.Id("difficulty.hard.tip", "Stronger and denser enemies for experienced players and well-built groups.");
				case Normal: return L.Id("difficulty.normal.tip", "The intended Path of Selnotix balance, recommended for a first playthrough.");
				case Easy: return L.Id("difficulty.easy.tip", "Gentler scaling and fewer dangerous enemies for a calmer journey.");
				case Vanilla: return L.Id("difficulty.vanilla.tip", "Vanilla creature difficulty: no biome scaling, rarity, modifiers or extra loot.");
			}
			return "";
		}

		/// <summary>
		/// One preset's numbers. Star is a percent that Lay divides by 100, and MaxStars is written
		/// as an integer.
		/// </summary>
		private sealed class Deal
		{
			public float Ladder;
			public float Health = 1f;
			public float Damage = 1f;
			public float Density = 1.38f;
			public float Penetration = 1f;
			public int Star;
			public int MaxStars;
		}

		/// <summary>
		/// Any number outside 0, 1, 3 and 4 falls back to the normal Deal.
		/// </summary>
		private static Deal DealOf(int what)
		{
			switch (what)
			{
				case Merciless: return merciless;
				case Hard: return hard;
				case Easy: return easy;
				case Vanilla: return vanilla;
			}
			return normal;
		}
		/// <summary>
		/// Vanilla zeroes the ladder, the scaling and the penetration, and keeps a density of 1.15.
		/// </summary>
		private static readonly Deal vanilla = new Deal { Ladder = 0f, Health = 0f, Damage = 0f, Density = 1.15f, Penetration = 0f, Star = 10, MaxStars = 2 };
		private static readonly Deal easy = new Deal { Ladder = 1f, Health = 0.2f, Damage = 0.25f, Density = 0.75f, Penetration = 0.2f, Star = 12, MaxStars = 4 };
		private static readonly Deal normal = new Deal { Ladder = 1f, Health = 1f, Damage = 1f, Density = 1.38f, Penetration = 1f, Star = 18, MaxStars = 5 };
		private static readonly Deal hard = new Deal { Ladder = 1f, Health = 1.2f, Damage = 1.5f, Density = 1.73f, Penetration = 1.15f, Star = 24, MaxStars = 7 };
		private static readonly Deal merciless = new Deal { Ladder = 1f, Health = 1.5f, Damage = 2f, Density = 2.13f, Penetration = 1.3f, Star = 30, MaxStars = 8 };
	}
}
