/*
 * Keeps a comma-separated list of convenience-mastery options to turn off. The list is parsed
 * lazily into a case-insensitive set, and it is parsed again only when the raw text differs from
 * the last parse. Editing the setting clears the cached text and rebuilds the tree; any
 * RuntimeSettings change also clears the cache.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace PassiveTree
{
	public static class DisabledTalents
	{
		public static ConfigEntry<string> Setting;

		public const string Section = "9. Profession talents";

		public static void Bind(ConfigFile config)
		{
			Setting = RuntimeSettings.Bind(config, Section, "Disabled talents",
				"", new ConfigDescription("Advanced: a comma separated list of options to turn off in the main tree's convenience mastery, e.g. \"conv:PortalMetal\". The craft tree's mastery options have their own switches below.", null));
			Setting.SettingChanged += delegate { Forget(); Plugin.RebuildTree(true); };
			RuntimeSettings.Changed += Forget;
		}
		/// <summary>
		/// Text of the last parse; null forces a fresh parse on the next call to Off.
		/// </summary>
		private static string parsed;
		private static void Forget() { parsed = null; }
		private static readonly HashSet<string> off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// For example, " conv:PortalMetal, ,conv:PortalMetal" yields one key: parts are trimmed,
		/// empty ones are dropped, and duplicates collapse.
		/// </summary>
		private static HashSet<string> Off()
		{
			string raw = Setting == null ? "" : (Setting.Value ?? "");
			if (parsed == raw) return off;
			parsed = raw;
			off.Clear();
			foreach (string part in raw.Split(','))
			{
				string key = part.Trim();
				if (key.Length > 0) off.Add(key);
			}
			return off;
		}
		private static readonly Dictionary<string, ConfigEntry<bool>> switches =
			new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
		/// <summary>
		/// The three attribute stats are never disabled; any other stat is matched as "conv:" plus
		/// its enum name.
		/// </summary>
		public static bool Convenience(Stat stat)
		{
			HashSet<string> off = Off();
			if (off.Count == 0) return false;
			if (stat == Stat.AttrMight || stat == Stat.AttrFinesse || stat == Stat.AttrSpirit) return false;
			return off.Contains("conv:" + stat.ToString());
		}

		/// <summary>
		/// True when the parsed list is non-empty or any entry in switches holds false.
		/// </summary>
		public static bool Any { get {
			if (Off().Count > 0) return true;
			foreach (KeyValuePair<string, ConfigEntry<bool>> entry in switches)
				if (!entry.Value.Value) return true;
			return false;
		} }
	}
}
