/*
 * Assigns each dropped item's prefab to a group, and derives from that group a map pin, a landing
 * sound with a gain, hover colouring and whether auto-pickup stays on. LootFilter holds the rules,
 * the per-group volumes, a master volume and two switches. It reads them lazily from one
 * tab-separated file on first access and rewrites the whole file after every change, raising
 * Changed when a rule or switch changes. LootMarks asks LootFilter.Of for every drop. A
 * once-a-second minimap scan keeps pins in step with live drops, and a short queue of newly
 * spawned drops attaches a Landing component that plays the group's sound on first contact with
 * static ground.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Per-prefab loot groups: how a drop is pinned on the map and heard when it lands, saved to the
    /// player's config folder.</summary>
    public static class LootFilter
    {
        /// <summary>
        /// The numbers are what the file stores, and Editable relies on this order, so the values
        /// must not be renumbered.
        /// </summary>
        public enum Group { Ignore = 1, Normal = 2, Rare = 3, UberRare = 4, Unique = 5, Legendary = 6 }

        /// <summary>
        /// True for Ignore through UberRare, the groups a prefab rule may hold; Unique and
        /// Legendary only ever come from item rarity in Of.
        /// </summary>
        public static bool Editable(Group g) => g >= Group.Ignore && g <= Group.UberRare;

        // The drop sound's gain is 3 x VolumeOf x Master.
        public const float MaxVolume = 3f, BaseGain = 3f;
        /// <summary>
        /// Example: a group volume of 1.5 and a master of 2 give 3 x 1.5 x 2 = 9, which Play later
        /// spreads across several audio sources.
        /// </summary>
        public static float GainOf(Group g) => BaseGain * VolumeOf(g) * Master;

        /// <summary>The whole filter's volume, over each group's own.</summary>
        public static float Master
        {
            // Every accessor calls Load first, so the file is read on whichever access comes
            // first.
            get { Load(); return master; }
            // Clamped to 0..3 and saved at once. Unlike On, NoDrop and Set, it raises no Changed,
            // because pins do not depend on volume.
            set { Load(); master = Mathf.Clamp(value, 0f, MaxVolume); Save(); }
        }

        public static float VolumeOf(Group g)
        {
            Load();
            // A group with no stored volume plays at 1.
            return volume.TryGetValue(g, out float v) ? v : 1f;
        }

        public static void SetVolume(Group g, float v)
        {
            Load();
            // Example: 5 is stored as 3 and -1 as 0.
            volume[g] = Mathf.Clamp(v, 0f, MaxVolume);
            Save();
        }

        /// <summary>Raised when the filter changes, so loot already marked in the world is relooked at at once.</summary>
        public static event Action Changed;

        /// <summary>Each default is applied once per prefab and recorded, so a rule the user changed is never put
        /// back: the rare runes from Runes, then the loot-only drops. True if anything was added.</summary>
        private static bool Defaults()
        {
            // Set true whenever a prefab is newly recorded, even if it got no rule, because the
            // new @default line itself has to be saved.
            bool added = false;
            foreach (Runes.Kind k in Runes.All)
            {
                // HashSet.Add is false for a prefab already recorded, so a rule the user removed
                // later is never put back.
                if (!defaulted.Add(k.Id)) continue;
                added = true;
                // A rule the user already set wins over the default; the prefab is still recorded.
                if (!byPrefab.ContainsKey(k.Id))
                {
                    // RareResource is checked first, so a kind that is both becomes UberRare; a
                    // kind that is neither is recorded with no rule, leaving it Normal.
                    if (k.RareResource) byPrefab[k.Id] = Group.UberRare;
                    else if (k.Rare) byPrefab[k.Id] = Group.Rare;
                }
            }
            // Loot-only drops, each rare by default: both faces of the mirror totem and the uncut gems.
            foreach (string p in new[] { "PT_MirrorTotem", "PT_MirrorTotemFull", "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport" })
            {
                if (!defaulted.Add(p)) continue;
                added = true;
                if (!byPrefab.ContainsKey(p)) byPrefab[p] = Group.Rare;
            }
            return added;
        }

        /// <summary>
        /// Holds only non-Normal rules, because Set and Load never store Normal; a missing key
        /// means Normal.
        /// </summary>
        private static readonly Dictionary<string, Group> byPrefab = new Dictionary<string, Group>();
        /// <summary>
        /// Only groups whose volume was set or read appear here; the rest default to 1 in VolumeOf.
        /// </summary>
        private static readonly Dictionary<Group, float> volume = new Dictionary<Group, float>();
        private static float master = 1f;
        private static readonly HashSet<string> defaulted = new HashSet<string>();

        public static Group Of(ItemDrop.ItemData it)
        {
            // An item with no drop prefab cannot be looked up and counts as Normal.
            if (it == null || it.m_dropPrefab == null) return Group.Normal;
            var r = Rarity.Of(it);
            // Rarity is checked before the filter and before On, so Legendary and Unique items
            // keep their group even with the filter off.
            if (r >= ItemRarity.Legendary) return Group.Legendary;       // rarity wins over what is set
            if (r >= ItemRarity.Unique) return Group.Unique;
            return OfPrefab(it.m_dropPrefab.name);
        }

        /// <summary>The rule for a drop by its prefab name, as Of asks for an item.</summary>
        public static Group OfPrefab(string prefab)
        {
            Load();
            // With the filter off every prefab rule is ignored; only the rarity cases in Of still
            // apply.
            if (!on) return Group.Normal;
            // A null prefab name counts as Normal rather than throwing.
            return prefab != null && byPrefab.TryGetValue(prefab, out var g) ? g : Group.Normal;
        }

        public static bool Ignored(ItemDrop.ItemData it) => Of(it) == Group.Ignore;

        /// <summary>The whole filter in one switch: off, every prefab counts as Normal.</summary>
        public static bool On { get { Load(); return on; } set { Load(); on = value; Save(); Changed?.Invoke(); } }

        /// <summary>
        /// loaded is never reset, so the file is read once per process; later edits to the file on
        /// disk are not picked up.
        /// </summary>
        private static bool loaded, noDrop, readFailed;
        private static bool on = true;

        /// <summary>With it on, drops the filter ignores are blocked (see Blocked).</summary>
        public static bool NoDrop { get { Load(); return noDrop; } set { Load(); noDrop = value; Save(); Changed?.Invoke(); } }

        /// <summary>True for a prefab the filter ignores while NoDrop is on.</summary>
        public static bool Blocked(string prefab) =>
            NoDrop && !string.IsNullOrEmpty(prefab) && OfPrefab(prefab) == Group.Ignore;

        public static void Set(string prefab, Group g)
        {
            // Unique and Legendary, empty names and null are ignored silently, with no save and no
            // event.
            if (string.IsNullOrEmpty(prefab) || !Editable(g)) return;
            Load();
            // Normal is stored as the absence of a rule. A prefab that had a default stays in
            // defaulted, so Defaults will not restore it.
            if (g == Group.Normal) byPrefab.Remove(prefab); else byPrefab[prefab] = g;
            Save();
            Changed?.Invoke();
        }

        /// <summary>Every prefab in one group, sorted ordinally.</summary>
        public static List<string> In(Group g)
        {
            Load();
            var r = new List<string>();
            // In(Group.Normal) is always empty, since Normal is never stored.
            foreach (var p in byPrefab) if (p.Value == g) r.Add(p.Key);
            r.Sort(StringComparer.Ordinal);
            return r;
        }

        /// <summary>The map pin for a group, null for the groups without one.</summary>
        public static Sprite MapIcon(Group g)
        {
            // Ignore and Normal have no pin; Scan skips any drop whose icon comes back null.
            switch (g)
            {
                case Group.Legendary: return MapSight.Icon("loot-legendary", null);
                case Group.Unique: return MapSight.Icon("loot-unique", null);
                case Group.UberRare: return MapSight.Icon("loot-rare-material", null);
                case Group.Rare: return MapSight.Icon("loot-rare", null);
                default: return null;
            }
        }

        /// <summary>The landing sound for a group, null for the groups without one.</summary>
        public static string SoundOf(Group g)
        {
            // Legendary and Unique share one sound; Ignore and Normal are silent, so Runner gives
            // them no Landing.
            switch (g)
            {
                case Group.Legendary:
                case Group.Unique: return "drop-unique";
                case Group.UberRare: return "drop-uber";
                case Group.Rare: return "drop-rare";
                default: return null;
            }
        }

        // Lines are tab-separated: "prefab group", "@default prefab" (a default applied once), "@scale 3" (stored
        // volumes are out of 3), "@volume group v", "@master v", "@nodrop 1" and "@off 1". A file that cannot be
        // read falls back to the defaults.
        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "prirazo.pathofselnotix.lootfilter.txt");

        private static void Load()
        {
            // loaded is set before any reading, so the Save and Defaults calls made inside Load do
            // not load again.
            if (loaded) return;
            loaded = true;
            // Everything returns to its built-in state first, so a file that sets only some lines
            // leaves the rest at their defaults.
            byPrefab.Clear(); volume.Clear(); defaulted.Clear(); master = 1f; noDrop = false; on = true;
            try
            {
                // With no file, the defaults are applied in memory only; the file is first written
                // by the next setter.
                if (!File.Exists(FilePath)) { Defaults(); return; }
                // fresh stays true until an @default line is seen; scaled records whether volumes
                // are already out of 3.
                bool fresh = true, scaled = false;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    // Matched on the whole trimmed line before splitting, and only for exactly
                    // "@scale", a tab and "3".
                    if (line.Trim() == "@scale\t3") { scaled = true; continue; }
                    var f = line.Split('\t');
                    // Invariant culture keeps "1.5" readable where the system's decimal mark is a
                    // comma.
                    var inv = CultureInfo.InvariantCulture;
                    // Each keyword needs enough fields; a short or unparsable line matches nothing
                    // and is skipped.
                    if (f[0] == "@default" && f.Length >= 2) { defaulted.Add(f[1].Trim()); fresh = false; }
                    else if (f[0] == "@nodrop" && f.Length >= 2) noDrop = f[1].Trim() == "1";
                    else if (f[0] == "@off" && f.Length >= 2) on = f[1].Trim() != "1";
                    else if (f[0] == "@master" && f.Length >= 2 && float.TryParse(f[1], NumberStyles.Float, inv, out float mv)) master = Mathf.Clamp(mv, 0f, MaxVolume);
                    else if (f[0] == "@volume" && f.Length >= 3 && int.TryParse(f[1], out int vg)
                        && float.TryParse(f[2], NumberStyles.Float, inv, out float vv)) volume[(Group)vg] = Mathf.Clamp(vv, 0f, MaxVolume);
                    else if (f.Length >= 2 && !f[0].StartsWith("#") && !f[0].StartsWith("@") && int.TryParse(f[1], out int gi))
                    {
                        var g = (Group)gi;
                        // Normal, Unique, Legendary and out-of-range numbers are dropped, keeping
                        // byPrefab to Ignore, Rare and UberRare.
                        if (Editable(g) && g != Group.Normal) byPrefab[f[0].Trim()] = g;
                    }
                }
                // a file from before "@default" recorded nothing: these three count as defaults, so none of them
                // is put back after a Remove.
                if (fresh) foreach (var p in new[] { "PT_RuneOfCorruption", "PT_RuneOfInsight", "PT_SpentRuneFragment" }) defaulted.Add(p);
                // files without the "@scale" line are brought to the current scale.
                if (!scaled)
                {
                    // Example: an older file that stored a gain of 3 for a group now holds 3 / 3 =
                    // 1. The keys are copied first, because changing a dictionary while
                    // enumerating it throws.
                    foreach (var g in new List<Group>(volume.Keys)) volume[g] = Mathf.Clamp(volume[g] / BaseGain, 0f, MaxVolume);
                    // The rewritten file carries the @scale line, so the division happens only
                    // once.
                    Save();
                }
                if (Defaults()) Save(); // prefabs added since the file was written
            }
            catch (Exception e) { readFailed = true; Plugin.Log?.LogWarning($"[Loot filter] file not read: {e.Message}"); Defaults(); }
        }

        /// <summary>
        /// The file always holds the header, scale, master, optional flags, defaults, volumes and
        /// rules, in that order. Load does not depend on the order, because the scale fix runs
        /// after the loop.
        /// </summary>
        private static void Save()
        {
            // A file that could not be read is never overwritten with the partial data.
            if (readFailed) return;
            try
            {
                var lines = new List<string> { "# Path of Selnotix loot filter: prefab<TAB>group (1 ignore, 3 rare, 4 uber rare)" };
                var inv = CultureInfo.InvariantCulture;
                // BaseGain formats as "3", which yields exactly the line Load checks for.
                lines.Add("@scale\t" + BaseGain.ToString("0.##", inv));
                lines.Add("@master\t" + master.ToString("0.##", inv));
                if (noDrop) lines.Add("@nodrop\t1");
                if (!on) lines.Add("@off\t1");
                foreach (var d in defaulted) lines.Add("@default\t" + d);
                // Groups are written as their enum numbers, matching the int parse in Load.
                foreach (var v in volume) lines.Add("@volume\t" + (int)v.Key + "\t" + v.Value.ToString("0.##", inv));
                foreach (var p in byPrefab) lines.Add(p.Key + "\t" + (int)p.Value);
                // If writing throws, only a warning is logged; the in-memory state stays as
                // changed.
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"[Loot filter] file not written: {e.Message}"); }
        }
    }

    /// <summary>Map pins for loot of the marked groups, rebuilt by a scan once a second while the map updates and
    /// never saved; also the landing sounds, the coloured hover names and no auto-pickup for ignored loot.</summary>
    public static class LootMarks
    {
        public const float Smaller = 0.7f;

        /// <summary>
        /// Seconds between scans of all drops in Minimap_Update_Loot.
        /// </summary>
        private const float ScanEvery = 1f;
        /// <summary>
        /// A drop whose spawn time is more than this many seconds old when it wakes gets no landing
        /// sound.
        /// </summary>
        private const float FreshSeconds = 3f;
        /// <summary>
        /// Maps each live drop to its pin, so every drop is pinned at most once.
        /// </summary>
        private static readonly Dictionary<ItemDrop, Minimap.PinData> pins = new Dictionary<ItemDrop, Minimap.PinData>();
        // held by reference, so a pin is known as ours whatever its name.
        private static readonly HashSet<Minimap.PinData> mine = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Reused on every scan to collect pins to remove after the enumeration of pins ends.
        /// </summary>
        private static readonly List<ItemDrop> gone = new List<ItemDrop>();
        /// <summary>
        /// The minimap that holds the current pins; when a different instance appears, the old pins
        /// are cleared from the old one first.
        /// </summary>
        private static Minimap pinsMap;
        private static float nextScan;
        /// <summary>
        /// Set by Changed and consumed by the next Scan, so changes in a burst cost one rebuild.
        /// </summary>
        private static bool filterChanged;

        /// <summary>True for a pin of this module, whichever the name.</summary>
        public static bool IsLoot(Minimap.PinData pin) => pin != null && mine.Contains(pin);

        /// <summary>
        /// The static constructor runs on first use of LootMarks, which subscribes to Changed
        /// exactly once.
        /// </summary>
        static LootMarks() =>
            // the next scan drops every pin and builds them anew.
            LootFilter.Changed += () => filterChanged = true;

        /// <summary>
        /// Removes the markers only from the given map, but always empties both collections, even
        /// when map is null.
        /// </summary>
        private static void Clear(Minimap map)
        {
            if (map != null && map.m_pins != null)
                foreach (var pin in pins.Values) { map.DestroyPinMarker(pin); map.m_pins.Remove(pin); }
            pins.Clear();
            mine.Clear();
            // Makes the minimap redraw its pins without the removed ones.
            if (map != null) map.m_pinUpdateRequired = true;
        }

        // Once a second while the map updates and the local player lives: loot pins are made visible, then scanned.
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Minimap_Update_Loot
        {
            /// <summary>
            /// The time gate comes first; nextScan advances only after the player checks pass, so
            /// scans resume on the first frame the player is alive again.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                if (__instance == null || __instance.m_pins == null || Time.time < nextScan) return;
                var player = Player.m_localPlayer;
                if (player == null || player.IsDead()) return;
                if (pinsMap != __instance) { Clear(pinsMap); pinsMap = __instance; }
                nextScan = Time.time + ScanEvery;
                // The loot pins use PinType.None, so that type's visibility flag is forced on;
                // otherwise the pins would not be drawn.
                int i = (int)Minimap.PinType.None;
                if (__instance.m_visibleIconTypes != null && i < __instance.m_visibleIconTypes.Length) __instance.m_visibleIconTypes[i] = true;
                Scan(__instance);
            }
        }

        /// <summary>Loot pins are drawn last, on a sorting canvas of their own, so no other pin hides them.</summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class Minimap_UpdatePins_Loot
        {
            private static void Postfix(Minimap __instance)
            {
                if (__instance == null || __instance.m_pins == null) return;
                if (pinsMap != __instance) { Clear(pinsMap); pinsMap = __instance; }
                foreach (var pin in pins.Values)
                {
                    var el = pin.m_uiElement;
                    if (el == null) continue;
                    // Runs after every UpdatePins, because the minimap can reorder markers; each
                    // run moves our markers to the end again.
                    el.SetAsLastSibling();
                    // A marker that already has its own Canvas is left alone, so each marker gets
                    // one at most.
                    if (el.GetComponent<Canvas>() != null) continue;
                    var outer = el.parent != null ? el.parent.GetComponentInParent<Canvas>() : null;
                    var c = el.gameObject.AddComponent<Canvas>();
                    c.overrideSorting = true;
                    // Example: if the enclosing canvas sorts at 10, the marker sorts at 60 and
                    // draws over pins on that canvas.
                    c.sortingOrder = (outer != null ? outer.sortingOrder : 0) + 50;
                }
            }
        }

        private static void Scan(Minimap map)
        {
            // After a filter change every pin is dropped, and the loop below rebuilds them under
            // the new rules.
            if (filterChanged) { filterChanged = false; Clear(map); }
            var player = Player.m_localPlayer;
            // Drops are pinned only when they are on the same level as the player, either both in
            // the halls or both outside.
            bool underground = player != null && Encounters.Halls.HallsFloor.In(player.transform.position);

            foreach (var item in ItemDrop.s_instances)
            {
                if (item == null) continue;
                // loot the filter ignores is not picked up on contact.
                AutoPickup(item);
                if (pins.ContainsKey(item)) continue;
                if (Encounters.Halls.HallsFloor.In(item.transform.position) != underground) continue;
                var icon = LootFilter.MapIcon(LootFilter.Of(item.m_itemData));
                // A null icon means Ignore or Normal, and no pin is made.
                if (icon == null) continue;
                // m_save false keeps these pins out of the saved map; the empty name and type None
                // mark nothing by themselves, which is why mine tracks them.
                var pin = new Minimap.PinData
                {
                    m_name = "", m_type = Minimap.PinType.None,
                    m_icon = icon, m_pos = item.transform.position, m_save = false,
                };
                map.m_pins.Add(pin);
                pins[item] = pin;
                mine.Add(pin);
                map.m_pinUpdateRequired = true;
            }

            gone.Clear();
            foreach (var pair in pins)
            {
                if (pair.Key == null || !pair.Key.isActiveAndEnabled || Encounters.Halls.HallsFloor.In(pair.Key.transform.position) != underground)
                {
                    // taken, gone, or on the other level
                    gone.Add(pair.Key); continue;
                }
                Vector3 now = pair.Key.transform.position;
                // Only a move of more than 1 m (squared distance above 1) updates the pin, which
                // avoids a redraw for small jitter.
                if ((pair.Value.m_pos - now).sqrMagnitude > 1f)
                {
                    pair.Value.m_pos = now;
                    map.m_pinUpdateRequired = true;
                }
            }
            // Destroyed drops compare equal to null in Unity and are pruned here, so muted does
            // not keep dead references.
            muted.RemoveWhere(i => i == null);
            // Removal waits until here, because pins cannot change while it is being enumerated.
            foreach (var item in gone)
            {
                var pin = pins[item];
                mine.Remove(pin);
                map.DestroyPinMarker(pin);
                map.m_pins.Remove(pin);
                pins.Remove(item);
                map.m_pinUpdateRequired = true;
            }
        }

        // -- Auto-pickup --
        // Drops the filter ignores get m_autoPickup off; those turned off here get it back once no longer ignored.
        private static readonly HashSet<ItemDrop> muted = new HashSet<ItemDrop>();
        /// <summary>
        /// EndFlying is unscaled time, so the wait is not stretched when game time slows.
        /// </summary>
        private struct FreshDrop { public ItemDrop Drop; public float EndFlying; }
        private static readonly List<FreshDrop> fresh = new List<FreshDrop>();

        internal static IEnumerable<Minimap.PinData> Pins => pins.Values;

        /// <summary>
        /// Auto-pickup is turned off only while it is on, and turned back on only for drops this
        /// code turned off; drops that never had auto-pickup are never touched.
        /// </summary>
        private static void AutoPickup(ItemDrop d)
        {
            var it = d.m_itemData;
            if (it == null || it.m_dropPrefab == null) return;
            bool ignored = LootFilter.Of(it) == LootFilter.Group.Ignore;
            if (ignored && d.m_autoPickup)
            {
                d.m_autoPickup = false;
                muted.Add(d);
                return;
            }
            // muted.Remove is true only for a drop muted here, which then gets auto-pickup back.
            if (!ignored && muted.Remove(d)) d.m_autoPickup = true;
        }

        /// <summary>Drop names on hover are coloured by their rarity, above common.</summary>
        [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        private static class HoverName
        {
            private static void Postfix(ItemDrop __instance, ref string __result)
            {
                var it = __instance != null ? __instance.m_itemData : null;
                // Each branch is skipped when the item or text is missing, and Common or lower
                // rarity keeps its plain name.
                if (it == null || string.IsNullOrEmpty(__result)) return;
                var r = Rarity.Of(it);
                if (r <= ItemRarity.Common) return;
                int nl = __result.IndexOf('\n');
                string name = nl < 0 ? __result : __result.Substring(0, nl);
                // Only the first line is wrapped. Example: "Sword\n[E] Pick up" becomes the colour
                // tag, "Sword", the closing tag, then "\n[E] Pick up" unchanged.
                __result = "<color=#" + ColorUtility.ToHtmlStringRGB(Rarity.Of(r).Name) + ">" + name + "</color>" + (nl < 0 ? "" : __result.Substring(nl));
            }
        }

        public static void Warm()
        {
            // Loads every group's clip ahead of use; silent groups give a null id, which Clip
            // skips, and a headless build loads no audio.
            if (!Env.Headless) foreach (LootFilter.Group g in Enum.GetValues(typeof(LootFilter.Group))) Clip(LootFilter.SoundOf(g));
        }

        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        private static AudioClip Clip(string id)
        {
            if (id == null) return null;
            // A failed read is cached as null too, so a missing resource is not retried on every
            // drop.
            if (!clips.TryGetValue(id, out var c)) clips[id] = c = Read("PassiveTree." + id + ".pcm", "Path of Selnotix " + id);
            return c;
        }

        // Playable for any group, whether the filter is on or not.
        public static void Preview(LootFilter.Group g)
        {
            // The group's gain is used as is, and Preview does not consult On or Ignored.
            var clip = Clip(LootFilter.SoundOf(g));
            var player = Player.m_localPlayer;
            if (clip == null || player == null) return;
            Play(clip, player.transform.position + Vector3.up, LootFilter.GainOf(g));
        }

        // A clip from the embedded PCM resources, kept over scene loads.
        private static AudioClip Read(string resource, string name)
        {
            try
            {
                var clip = Pcm.Clip(resource, name, 1f);
                if (clip == null) return null;
                // Marked DontDestroyOnLoad so the cached clip in clips survives scene loads.
                UnityEngine.Object.DontDestroyOnLoad(clip);
                return clip;
            }
            catch (Exception e)
            {
                // Read failures are logged and return null, which Clip caches, so the group is
                // silent from then on.
                Plugin.Log?.LogWarning($"Drop sound not read: {e.Message}");
                return null;
            }
        }

        private static UnityEngine.Audio.AudioMixerGroup sfxGroup;
        /// <summary>
        /// Set only once the pickup prefab is found, so the lookup retries until the scene has
        /// loaded it.
        /// </summary>
        private static bool sfxLooked;

        // the game's pickup sound's mixer group, looked up once its prefab exists.
        private static UnityEngine.Audio.AudioMixerGroup SfxGroup()
        {
            if (sfxLooked) return sfxGroup;
            var prefab = ZNetScene.instance?.GetPrefab("sfx_pickup");
            if (prefab == null) return null;
            sfxLooked = true;
            // A prefab with no AudioSource caches a null group, and Play then scales the sound by
            // the SFX volume instead.
            sfxGroup = prefab.GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup;
            return sfxGroup;
        }

        private static void Play(AudioClip c, Vector3 at, float gain)
        {
            if (c == null || Player.m_localPlayer == null || gain <= 0.001f) return;
            var go = new GameObject("PT_LootDropSound");
            go.transform.position = at;
            var group = SfxGroup();
            // a gain above 1 is spread over several sources
            float total = (group != null ? 0.9f : AudioMan.GetSFXVolume() * 0.9f) * gain;
            while (total > 0.001f)
            {
                var src = go.AddComponent<AudioSource>();
                src.clip = c;
                // Each source is fully 3D, with linear falloff from 8 m to silence at 70 m and no
                // pitch shift from motion.
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 8f;
                src.maxDistance = 70f;
                src.dopplerLevel = 0f;
                src.priority = 60;
                if (group != null) src.outputAudioMixerGroup = group;
                src.volume = Mathf.Min(1f, total);
                total -= src.volume;
                src.Play();
            }
            Plugin.Log?.LogInfo($"[Loot] drop sound: {c.name}, volume \u00d7{gain:0.##}");
            // The holder object is removed after the clip ends, with a 0.2 s margin.
            UnityEngine.Object.Destroy(go, c.length + 0.2f);
        }


        // A new drop is queued for its landing sound; one spawned more than a few seconds ago (loaded with the
        // world) is not.
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class ItemDrop_Awake
        {
            private static void Postfix(ItemDrop __instance)
            {
                var zn = __instance.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid() || ZNet.instance == null) return;
                // A spawn time of 0 means none is recorded, and such a drop is treated as fresh.
                long ticks = zn.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
                // Example: a drop spawned 5 s ago is over FreshSeconds and is skipped, as loot
                // loaded with the world would be.
                if (ticks != 0 && (ZNet.instance.GetTime().Ticks - ticks) / (double)TimeSpan.TicksPerSecond > FreshSeconds) return;
                // The Runner is created only when the first drop is queued.
                if (fresh.Count == 0) Runner.Ensure();
                // The drop's group is read after 0.15 s, not inside Awake, when Runner takes it
                // up.
                fresh.Add(new FreshDrop { Drop = __instance, EndFlying = Time.unscaledTime + 0.15f });
            }
        }

        /// <summary>Plays where the drop lands, or after four seconds.</summary>
        private sealed class Landing : MonoBehaviour
        {
            public AudioClip Clip;
            public LootFilter.Group Group;
            private float until;
            private bool done;

            /// <summary>
            /// Sets the four-second fallback, so a drop that never hits static ground still plays.
            /// </summary>
            private void Start() => until = Time.time + 4f;

            private void OnCollisionEnter(Collision c)
            {
                // Only a collider with no rigidbody counts as ground, so bumping into other drops
                // or moving bodies does not trigger the sound.
                if (c.collider != null && c.collider.attachedRigidbody == null) Land();
            }

            private void Update()
            {
                if (Time.time >= until) Land();
            }

            private void Land()
            {
                // done keeps a collision and the timeout in the same frame from playing twice.
                if (done) return;
                done = true;
                Play(Clip, transform.position, LootFilter.GainOf(Group));
                // Only the component is destroyed; the drop itself stays.
                Destroy(this);
            }
        }

        private static void ResetLoot()
        {
            // Only the collections are emptied, and no map is touched while the scene is being
            // destroyed; muted is not cleared here.
            pins.Clear();
            mine.Clear();
            pinsMap = null;
            fresh.Clear();
        }

        /// <summary>
        /// Runs when the world's ZNetScene is destroyed, so pins and queued drops do not carry into
        /// the next world.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit { private static void Prefix() => ResetLoot(); }


        /// <summary>One instance, created when the first fresh drop appears: once a drop's first moments are over,
        /// ignored loot is muted and a drop with a sound gets its Landing.</summary>
        private sealed class Runner : MonoBehaviour
        {
            private static Runner one;

            public static void Ensure()
            {
                // The Runner survives scene loads, so Ensure creates only one for the whole
                // session.
                if (one != null) return;
                var go = new GameObject("PT_LootDropSfx");
                UnityEngine.Object.DontDestroyOnLoad(go);
                one = go.AddComponent<Runner>();
            }

            private void Update()
            {
                // Iterating backwards lets RemoveAt run without skipping an entry.
                for (int i = fresh.Count - 1; i >= 0; i--)
                {
                    var f = fresh[i];
                    var d = f.Drop;
                    // A live drop waits out its 0.15 s; a destroyed one is dropped from the queue
                    // at once.
                    if (d != null && Time.unscaledTime < f.EndFlying) continue;
                    fresh.RemoveAt(i);
                    if (d == null || d.m_itemData == null) continue;
                    // Applying the pickup rule here catches a new drop before the next
                    // once-a-second Scan reaches it.
                    AutoPickup(d);
                    var g = LootFilter.Of(d.m_itemData);
                    var drop = Clip(LootFilter.SoundOf(g));
                    // no sound for the group: no landing.
                    if (drop != null && d.GetComponent<Landing>() == null)
                    {
                        // The drop is given a Landing only if it has none yet, so each drop plays
                        // its sound at most once.
                        var l = d.gameObject.AddComponent<Landing>();
                        l.Clip = drop;
                        l.Group = g;
                    }
                }
            }
        }
    }
}
