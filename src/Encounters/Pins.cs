/*
 * Keeps the local player's record of encounter sites for each world and turns it into minimap
 * pins, keeping those pins current and pruned. Load reads the record from the player's custom data
 * once per world key. Save writes the whole set back after every change, and Refresh then rebuilds
 * every pin from the seen dictionary. The minimap's Update hook drives timed work: a check for
 * absent records near the player each second, countdown relabelling every half second and a host
 * query each minute. Records tied to a ZDO prefix are dropped when their object is destroyed,
 * reported over, or absent near the player, and Halls marks ride as a tagged tail appended to
 * shared map data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using Splatform;
using TMPro;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Map marks for the encounters a player has come across, kept per world
    // in the player's custom data, drawn with a state overlay and an
    // optional countdown, and taken off once the record behind them is over.
    public static class Pins
    {
        /// <summary>
        /// Stored by its integer value in the saved record and in the icon cache keys, so
        /// reordering or inserting members changes how existing saves are read.
        /// </summary>
        public enum Kind { Ship, Halls, Gambler, Wanderer, Pedlar, Mirror, BossMirror }

        // What the icon wears while it is still true.
        public enum Overlay { None, SealClosed, Combat, SealOpen, Check, Bookmark, Tent, Hourglass }

        // A mark as it travels with the shared map data.
        public struct Shared
        {
            /// <summary>
            /// ReadTail keeps only ids that are not empty and are at most 64 characters long.
            /// </summary>
            public string Id;
            /// <summary>
            /// Only x and z are written to the tail, so y always reads back as 0.
            /// </summary>
            public Vector3 Pos;
            /// <summary>
            /// A null label is written as an empty string.
            /// </summary>
            public string Label;
        }

        /// <summary>
        /// One remembered site, keyed in seen by its Id; Save writes it as nine pipe-separated
        /// fields: kind, id, x, z, spent, label, overlay, end time and held seconds.
        /// </summary>
        private sealed class Seen
        {
            public Kind Kind;
            public string Id;
            public Vector3 Pos;
            /// <summary>
            /// Makes Icon ask for a greyed sprite; saved as "1" or "0".
            /// </summary>
            public bool Spent;
            /// <summary>
            /// Save turns '|' into '/' and ';' into ',' so a label can't break the split on reload.
            /// </summary>
            public string Label;
            /// <summary>
            /// Saved as its integer; entries with fewer than seven fields load as None.
            /// </summary>
            public Overlay Over;      // which state the icon is drawn with
            // World milliseconds at which a running clock runs out; Held is
            // the seconds left while the clock stands still, -1 while it runs.
            public long Ends;
            /// <summary>
            /// Example: Clock(id, 12.3f, true) stores Held 13 and Ends 0, while Clock(id, 12.3f,
            /// false) at world time 100 s stores Ends 112300 and Held -1.
            /// </summary>
            public float Held = -1f;
        }

        /// <summary>
        /// WorldKey appends the world UID, so one character keeps a separate record for each world.
        /// </summary>
        private const string Key = "pt.enc.seen.";
        /// <summary>
        /// Written first in the shared-map tail; ReadTail stops unless the string it reads matches
        /// exactly, so data without the tail yields no marks.
        /// </summary>
        private const string TailMark = "PoVEncPins1";

        /// <summary>
        /// Holds only the set for the world key in loadedFor; every public entry calls Load first
        /// so it never works on another world's set.
        /// </summary>
        private static readonly Dictionary<string, Seen> seen = new Dictionary<string, Seen>();   // pin id -> record
        /// <summary>
        /// Clear removes these pins from the map before Refresh re-adds them, so the map never
        /// holds two pins for one id.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> shown = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// Keyed by kind, overlay and dimming; each combination is built once and reused.
        /// </summary>
        private static readonly Dictionary<string, Sprite> composed = new Dictionary<string, Sprite>();

        /// <summary>
        /// Ties a mark id prefix to a kind and to a test that says whether a live ZDO's encounter
        /// is finished; only marks whose id parses as prefix plus ZDOID take part in pruning.
        /// </summary>
        private sealed class Bound
        {
            public Kind Kind;
            public string Prefix;
            /// <summary>
            /// Over treats an exception from this test as not over.
            /// </summary>
            public Func<ZDO, bool> Ended;
        }
        /// <summary>
        /// While this is empty, Watch does no timed work and RecordGone returns at once.
        /// </summary>
        private static readonly List<Bound> bound = new List<Bound>();

        /// <summary>
        /// A client sends AskRpc to the server with marks whose ZDO isn't loaded locally, and the
        /// server answers on GoneRpc with those it finds missing or over.
        /// </summary>
        private const string AskRpc = "PoV_PinRecordsAsk";
        private const string GoneRpc = "PoV_PinRecordsGone";

        /// <summary>
        /// Null forces the next Load to reread the saved data, which OnMap relies on.
        /// </summary>
        private static string loadedFor;
        private static float clockAt;
        /// <summary>
        /// Time.time of the last query caused by an expired clock, which keeps those queries at
        /// least 15 s apart.
        /// </summary>
        private static float runOutAsked;
        /// <summary>
        /// -1 means not scheduled; Watch then sets it so the first query comes 5 s later instead of
        /// a full minute.
        /// </summary>
        private static float askedAt = -1f;
        /// <summary>
        /// Stays 0 until the first check, which then counts as a 1 s step.
        /// </summary>
        private static float checkedAt;
        /// <summary>
        /// Seconds of absence gathered per mark id; an entry is dropped whenever the mark leaves
        /// range, its zone isn't loaded or its record is seen alive and not over.
        /// </summary>
        private static readonly Dictionary<string, float> missingFor = new Dictionary<string, float>();
        /// <summary>
        /// The RPC instance the handlers were registered on, so Register runs once per instance and
        /// again when a new session brings a new one.
        /// </summary>
        private static ZRoutedRpc registered;

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Watch
        {
            private static void Postfix()
            {
                try
                {
                    // Nothing runs until some caller has bound a prefix, and nothing runs without
                    // a local player.
                    if (bound.Count == 0 || Player.m_localPlayer == null) return;
                    float now = Time.time;
                    if (now - checkedAt >= 1f)
                    {
                        // The step given to CheckNear is the real gap capped at 2 s, so a 10 s
                        // stall adds only 2 s of absence; the first check counts 1 s.
                        float dt = checkedAt > 0f ? Mathf.Min(now - checkedAt, 2f) : 1f;
                        checkedAt = now;
                        // Load comes before CheckNear so that a world change swaps the set before
                        // it is checked.
                        Load();
                        CheckNear(dt);
                    }
                    if (now - clockAt >= 0.5f) { clockAt = now; Clocks(); }
                    // With AskEvery at 60 this sets askedAt to now - 55, so the query fires five
                    // seconds later.
                    if (askedAt < 0f) askedAt = now - AskEvery + 5f;   // ask soon after arriving
                    if (now - askedAt >= AskEvery) { askedAt = now; AskHost(); }
                }
                catch (Exception e) { LogOnce.Say("[Encounters]", "record marks: " + e.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class OnMap
        {
            private static void Postfix()
            {
                // Clearing loadedFor makes Load rebuild from the saved data even for the same
                // world; shown is emptied directly, so RemovePin is never called on this map for
                // pins it never held.
                loadedFor = null;
                shown.Clear();
                askedAt = -1f;
                // Refresh still runs when Load returns early for lack of a player, drawing
                // whatever seen already holds.
                Load();
                Refresh();
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class OnDestroyed
        {
            /// <summary>
            /// Runs before the game handles the destroyed ZDO, so any marks tied to it are
            /// forgotten at once.
            /// </summary>
            private static void Prefix(ZDOID uid)
            {
                try { RecordGone(uid); }
                catch (Exception e) { LogOnce.Say("[Encounters]", "marks of a destroyed record: " + e.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame
        {
            private static void Postfix()
            {
                // Register skips an RPC instance it already registered on, so repeated starts
                // don't add handlers twice.
                Register();
            }
        }

        [HarmonyPatch(typeof(Minimap), "GetSharedMapData")]
        private static class ShareOut
        {
            /// <summary>
            /// Marks already in the tail of oldMapData are merged with this player's travelling
            /// marks, with the old entry winning for each id.
            /// </summary>
            private static void Postfix(byte[] oldMapData, ref byte[] __result)
            {
                try
                {
                    if (__result == null || Player.m_localPlayer == null) return;
                    List<Shared> marks = Merge(TailOf(oldMapData), Mine());
                    // With no marks the game's bytes are returned untouched.
                    if (marks.Count == 0) return;
                    var pkg = new ZPackage();
                    WriteTail(pkg, marks);
                    byte[] tail = pkg.GetArray();
                    // The tail goes after the game's own bytes, and TailOf finds it by reading
                    // past exactly those bytes.
                    var joined = new byte[__result.Length + tail.Length];
                    Buffer.BlockCopy(__result, 0, joined, 0, __result.Length);
                    Buffer.BlockCopy(tail, 0, joined, __result.Length, tail.Length);
                    __result = joined;
                }
                catch (Exception e) { LogOnce.Say("[Encounters]", "shared map (write): " + e.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
        private static class ShareIn
        {
            /// <summary>
            /// Runs before the game reads the data; Import takes only ids that aren't known yet.
            /// </summary>
            private static void Prefix(byte[] dataArray)
            {
                try
                {
                    List<Shared> marks = TailOf(dataArray);
                    if (marks.Count > 0) Import(marks);
                }
                catch (Exception e) { LogOnce.Say("[Encounters]", "shared map (read): " + e.Message, true); }
            }
        }

        /// <summary>
        /// Seconds between timed host queries.
        /// </summary>
        private const float AskEvery = 60f;
        /// <summary>
        /// Radius in world units on the XZ plane within which CheckNear looks for absent records.
        /// </summary>
        private const float NearCheck = 40f;
        /// <summary>
        /// Seconds of absence gathered before CheckNear forgets a mark whose ZDO isn't found.
        /// </summary>
        private const float MissingFor = 10f;

        private static string WorldKey()
        {
            // Without a network instance the key falls back to a fixed suffix, so marks noted then
            // all share one record.
            return Key + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "0");
        }

        private static void Load()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string key = WorldKey();
            // Returns early when the key is unchanged, so calling Load from every entry point
            // costs little.
            if (loadedFor == key) return;
            loadedFor = key;
            seen.Clear();
            // The old world's pins come off first; Refresh at the end draws the new set.
            Clear();
            string data;
            if (player.m_customData != null && player.m_customData.TryGetValue(key, out data) && !string.IsNullOrEmpty(data))
            {
                // Entries are split on ';' and their fields on '|', matching the format Save
                // writes.
                foreach (string entry in data.Split(';'))
                {
                    string[] f = entry.Split('|');
                    int kind;
                    // Entries with fewer than six fields or a non-numeric kind are skipped.
                    // Example: "2|abc|10.5|-3|0|Name" loads as kind 2 at (10.5, 0, -3), not spent,
                    // overlay None and without a clock.
                    if (f.Length < 6 || !int.TryParse(f[0], out kind)) continue;
                    int over;
                    if (f.Length < 7 || !int.TryParse(f[6], out over)) over = 0;
                    long ends;
                    // The clock fields count only when all nine are present; otherwise Ends 0 and
                    // Held -1 mean there is no clock.
                    if (f.Length < 9 || !long.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out ends)) ends = 0L;
                    float held;
                    if (f.Length < 9 || !float.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out held)) held = -1f;
                    // A later entry with the same id replaces an earlier one.
                    seen[f[1]] = new Seen
                    {
                        Kind = (Kind)kind,
                        Id = f[1],
                        Pos = new Vector3(F(f[2]), 0f, F(f[3])),
                        Spent = f[4] == "1",
                        Label = f[5],
                        Over = (Overlay)over,
                        Ends = ends,
                        Held = held
                    };
                }
            }
            Refresh();
        }

        private static float F(string s)
        {
            // Parsed culture-invariant to match the invariant formatting used by Save.
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        private static void Save()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Rewrites the whole world entry from seen on every call; nothing is appended.
            var sb = new StringBuilder();
            foreach (Seen s in seen.Values)
            {
                if (sb.Length > 0) sb.Append(';');
                // Positions are rounded to one decimal, so 12.34 saves as 12.3; Held shares that
                // format, and Clock only ever stores whole seconds or -1 there.
                sb.Append((int)s.Kind).Append('|')
                  .Append(s.Id).Append('|')
                  .Append(s.Pos.x.ToString("0.#", CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Pos.z.ToString("0.#", CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Spent ? "1" : "0").Append('|')
                  .Append((s.Label ?? "").Replace("|", "/").Replace(";", ",")).Append('|')
                  .Append((int)s.Over).Append('|')
                  .Append(s.Ends.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Held.ToString("0.#", CultureInfo.InvariantCulture));
            }
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            // The record lives in the player's custom data, so it is stored with the character.
            player.m_customData[WorldKey()] = sb.ToString();
        }

        private static void Clear()
        {
            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach (Minimap.PinData pin in shown.Values) map.RemovePin(pin);
            }
            shown.Clear();
        }

        /// <summary>
        /// Records, updates or removes one mark. A new mark is taken only near the player, while an
        /// existing one is updated at any distance. Its position changes only when move is set and
        /// it shifted more than 0.5.
        /// </summary>
        public static void Note(Kind kind, string id, Vector3 pos, float distance, string label, bool spent, bool remove = false, Overlay over = Overlay.None, bool move = false)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(id)) return;
            Load();
            Vector3 here = player.transform.position;
            Seen s;
            bool known = seen.TryGetValue(id, out s);
            // Removing an unknown id does nothing and saves nothing.
            if (remove)
            {
                if (known)
                {
                    seen.Remove(id);
                    Save();
                    Refresh();
                }
                return;
            }
            if (!known)
            {
                // New marks need the player at or below height 3000 and within distance on the XZ
                // plane. Example: with distance 50, a player at x 0, z 0 records a site at x 30, z
                // 40 (exactly 50) but not one at x 31, z 40.
                if (here.y > 3000f || Utils.DistanceXZ(here, pos) > distance) return;
                // A new mark keeps the y it was given; loaded and moved marks get y 0.
                seen[id] = new Seen { Kind = kind, Id = id, Pos = pos, Spent = spent, Label = label, Over = over };
                Save();
                Refresh();
                return;
            }
            bool moved = move && Utils.DistanceXZ(s.Pos, pos) > 0.5f;
            // The clock fields are left untouched here; only Clock sets them.
            if (s.Kind != kind || s.Spent != spent || s.Label != label || s.Over != over || moved)
            {
                s.Kind = kind;
                s.Spent = spent;
                s.Label = label;
                s.Over = over;
                if (moved) s.Pos = new Vector3(pos.x, 0f, pos.z);
                Save();
                Refresh();
            }
        }

        /// <summary>
        /// Drops every mark of kind except the one whose id is keep; a keep matching no id drops
        /// them all.
        /// </summary>
        public static void Drop(Kind kind, string keep)
        {
            if (Player.m_localPlayer == null) return;
            Load();
            var gone = new List<string>();
            foreach (Seen s in seen.Values)
            {
                // Ids are gathered first because seen can't be changed while it is being
                // enumerated.
                if (s.Kind == kind && s.Id != keep) gone.Add(s.Id);
            }
            if (gone.Count == 0) return;
            foreach (string id in gone) seen.Remove(id);
            Save();
            Refresh();
        }

        public static List<string> Ids(Kind kind)
        {
            var ids = new List<string>();
            if (Player.m_localPlayer == null) return ids;
            Load();
            foreach (Seen s in seen.Values)
            {
                if (s.Kind == kind) ids.Add(s.Id);
            }
            return ids;
        }

        public static bool Has(string id, out bool spent)
        {
            spent = false;
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(id)) return false;
            Load();
            Seen s;
            if (!seen.TryGetValue(id, out s)) return false;
            spent = s.Spent;
            return true;
        }

        /// <summary>
        /// The position returned may have y 0, since stored and moved marks keep only x and z.
        /// </summary>
        public static bool Where(string id, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(id)) return false;
            Load();
            Seen s;
            if (!seen.TryGetValue(id, out s)) return false;
            pos = s.Pos;
            return true;
        }

        private static long WorldMs
        {
            // World time in milliseconds, or 0 without a network instance.
            get { return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000d) : 0L; }
        }

        /// <summary>
        /// A running clock stores an absolute end in world milliseconds, so it counts down without
        /// further calls; a held clock stores whole seconds left.
        /// </summary>
        public static void Clock(string id, float left, bool held)
        {
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(id)) return;
            Load();
            Seen s;
            if (!seen.TryGetValue(id, out s)) return;
            // Example: at world time 100 s, left 12.3 running gives Ends 112300, while held it
            // gives Held 13 with Ends 0.
            long ends = held ? 0L : WorldMs + (long)(Mathf.Max(0f, left) * 1000f);
            float still = held ? Mathf.Ceil(Mathf.Max(0f, left)) : -1f;
            // A running update whose end lies within 1.5 s of the stored one is ignored, so a
            // caller reporting every frame doesn't save every frame.
            bool same = held
                ? s.Held == still && s.Ends == 0L
                : s.Held < 0f && Math.Abs(s.Ends - ends) < 1500L;
            if (same) return;
            s.Ends = ends;
            s.Held = still;
            Save();
            // Only the label changes, so Retell is used instead of a full Refresh.
            Retell(s);
        }

        public static bool ClockOf(string id, out float left, out bool held)
        {
            left = 0f;
            held = false;
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(id)) return false;
            Load();
            Seen s;
            return seen.TryGetValue(id, out s) && Left(s, out left, out held);
        }

        /// <summary>
        /// Returns the pin's current text, clock line included; a null id is looked up as the empty
        /// string.
        /// </summary>
        public static string Shown(string id)
        {
            Minimap.PinData pin;
            if (!shown.TryGetValue(id ?? "", out pin) || pin == null) return null;
            return pin.m_name;
        }

        private static bool Left(Seen s, out float left, out bool held)
        {
            // There is a clock when it is held or Ends is positive. Running example: Ends 112300
            // at world time 110000 ms gives 2.3 s, and it never goes below 0.
            held = s.Held >= 0f;
            left = held ? s.Held : Mathf.Max(0f, (s.Ends - WorldMs) / 1000f);
            return held || s.Ends > 0L;
        }

        private static string ClockText(Kind k)
        {
            // Only mirror kinds wrap the time in a phrase; other kinds use "{0}", so the time
            // stands alone.
            if (k != Kind.Mirror && k != Kind.BossMirror) return "{0}";
            return L.Id("enc.mirror.closes", "Closes in {0}");
        }

        private static string Text(Seen s)
        {
            float left;
            bool held;
            if (!Left(s, out left, out held)) return s.Label ?? "";
            // Example: 125.2 s left rounds up to 126 and shows as "02:06"; 0 s shows "00:00".
            int secs = Mathf.CeilToInt(left);
            string clock = (secs / 60).ToString("00") + ":" + (secs % 60).ToString("00");
            // The clock goes on a second line under the label.
            return s.Label + "\n" + string.Format(ClockText(s.Kind), clock);
        }

        private static void Retell(Seen s)
        {
            Minimap.PinData pin;
            if (!shown.TryGetValue(s.Id, out pin) || pin == null) return;
            string text = Text(s);
            // Unchanged text returns early, so the half-second ticks don't touch the label object
            // needlessly.
            if (pin.m_name == text) return;
            pin.m_name = text;
            // When the pin has no name label object, only m_name is updated.
            TMP_Text label = pin.m_NamePinData?.PinNameText;
            if (label != null)
                label.text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>
        /// Relabels running clocks every half second; held clocks and marks without a clock are
        /// skipped, since their text doesn't change over time.
        /// </summary>
        private static void Clocks()
        {
            bool runOut = false;
            long now = WorldMs;
            foreach (Seen s in seen.Values)
            {
                if (s.Held >= 0f || s.Ends <= 0L) continue;
                Retell(s);
                // A clock more than 8 s past its end triggers a host query, at most once every 15
                // s, so finished encounters get pruned without waiting for the minute timer.
                if (now - s.Ends > 8000L) runOut = true;
            }
            if (runOut && Time.time - runOutAsked > 15f)
            {
                runOutAsked = Time.time;
                AskHost();
            }
        }

        public static void Ship(BurialShip ship)
        {
            if (ship == null) return;
            int state = ship.StateNow;
            // StateNow 1 gives Combat, 2 and above give SealOpen and anything lower gives
            // SealClosed.
            Overlay over = state == 1 ? Overlay.Combat : state >= 2 ? Overlay.SealOpen : Overlay.SealClosed;
            // State 4 removes the mark instead, and ship marks are never marked spent.
            Note(Kind.Ship, ship.Id, ship.transform.position, Tunables.Of("ship.discover"), BurialShip.CargoName(ship.Kind), false, state == 4, over, false);
        }

        public static void Refresh()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            // Every pin is removed and re-added, so structural changes go through here and
            // text-only changes through Retell.
            Clear();
            foreach (Seen s in seen.Values)
            {
                Minimap.PinData pin = map.AddPin(s.Pos, Minimap.PinType.Icon3, Text(s), false, false, 0L, default(PlatformUserID));
                Sprite icon = Icon(s.Kind, s.Over, s.Spent);
                // When no icon is found, the pin keeps the default icon of its pin type.
                if (icon != null) pin.m_icon = icon;
                shown[s.Id] = pin;
            }
        }

        private static string BaseKey(Kind k)
        {
            switch (k)
            {
                case Kind.BossMirror: return BossRoster.Reflection.Icon;
                case Kind.Mirror: return "map:enc-mirror";
                case Kind.Pedlar: return "map:enc-sigrid";
                case Kind.Wanderer: return "map:enc-wanderer";
                case Kind.Halls: return "map:enc-halls";
                case Kind.Ship: return "map:enc-ship";
                // Gambler and any unlisted kind fall here.
                default: return "map:enc-ragn";
            }
        }

        private static string OverKey(Overlay o)
        {
            switch (o)
            {
                case Overlay.SealClosed: return "map:enc-state-seal-closed";
                case Overlay.Combat: return "map:enc-state-combat";
                case Overlay.SealOpen: return "map:enc-state-seal-open";
                case Overlay.Check: return "map:enc-state-check";
                case Overlay.Bookmark: return "map:enc-state-bookmark";
                case Overlay.Tent: return "map:enc-state-tent";
                case Overlay.Hourglass: return "map:enc-state-hourglass";
                // None maps to null, so Icon draws no overlay.
                default: return null;
            }
        }

        private static Sprite Icon(Kind k, Overlay o, bool dim)
        {
            // Example key: a spent Ship with SealOpen gives "0/3/True".
            string key = ((int)k).ToString() + "/" + ((int)o).ToString() + "/" + dim.ToString();
            Sprite cached;
            // The null test also fails for a destroyed sprite, which then gets rebuilt.
            if (composed.TryGetValue(key, out cached) && cached != null) return cached;
            Sprite baseIcon = IconRegistry.Maybe(BaseKey(k));
            if (baseIcon == null) return null;
            string overKey = OverKey(o);
            Sprite overIcon = overKey != null ? IconRegistry.Maybe(overKey) : null;
            // Without an overlay or dimming, the registry sprite is used as it is and no texture
            // is made.
            if (overIcon == null && !dim)
            {
                composed[key] = baseIcon;
                return baseIcon;
            }
            Sprite made = Compose(baseIcon, overIcon, dim);
            // When composing fails the base sprite is cached, so the failure isn't retried on
            // every refresh.
            composed[key] = made ?? baseIcon;
            return composed[key];
        }

        // Greys the base icon when dim and lays the overlay into its top right quarter.
        private static Sprite Compose(Sprite baseIcon, Sprite overIcon, bool dim)
        {
            try
            {
                // Pixels must be readable for GetPixels, so a non-readable texture is copied
                // first.
                Texture2D src = Readable(baseIcon.texture);
                Rect br = baseIcon.textureRect;
                int w = Mathf.RoundToInt(br.width);
                int h = Mathf.RoundToInt(br.height);
                // Pixels come row by row from the bottom row, so index y * w + x addresses column
                // x of row y.
                Color[] px = src.GetPixels(Mathf.RoundToInt(br.x), Mathf.RoundToInt(br.y), w, h);
                if (dim)
                {
                    for (int i = 0; i < px.Length; i++)
                    {
                        Color p = px[i];
                        float grey = (p.r + p.g + p.b) / 3f;
                        // Each channel moves 60% toward the grey average and is then scaled to
                        // 70%. Example: pure red (1, 0, 0) has grey 0.333 and becomes (0.42, 0.14,
                        // 0.14), with alpha kept.
                        px[i] = new Color(Mathf.Lerp(p.r, grey, 0.6f) * 0.7f, Mathf.Lerp(p.g, grey, 0.6f) * 0.7f, Mathf.Lerp(p.b, grey, 0.6f) * 0.7f, p.a);
                    }
                }
                if (overIcon != null)
                {
                    Texture2D ov = Readable(overIcon.texture);
                    Rect orr = overIcon.textureRect;
                    // The overlay is half the base width in both directions. For a 64-pixel-wide
                    // base that is 32, so it covers columns 32 to 63 and the top 32 rows, since
                    // rows count upward.
                    int size = Mathf.RoundToInt(w * 0.5f);
                    int left = w - size;
                    int bottom = h - size;
                    for (int y = 0; y < size; y++)
                    {
                        for (int x = 0; x < size; x++)
                        {
                            // Sampling at pixel centres with bilinear filtering scales an overlay
                            // of any size to the square.
                            Color o = ov.GetPixelBilinear((orr.x + (x + 0.5f) / size * orr.width) / ov.width,
                                (orr.y + (y + 0.5f) / size * orr.height) / ov.height);
                            // Nearly transparent overlay pixels leave the base pixel as it is.
                            if (o.a <= 0.01f) continue;
                            int at = (bottom + y) * w + left + x;
                            Color p = px[at];
                            // Colour is blended by the overlay's alpha, and the result takes the
                            // larger of the two alphas, so the overlay stays visible over
                            // transparent parts of the base.
                            px[at] = new Color(o.r * o.a + p.r * (1f - o.a), o.g * o.a + p.g * (1f - o.a), o.b * o.a + p.b * (1f - o.a), Mathf.Max(p.a, o.a));
                        }
                    }
                }
                // A fresh texture is built, so the registry's base texture is never altered.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                tex.SetPixels(px);
                tex.Apply();
                // The sprite has a centred pivot and 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                LogOnce.Say("[Encounters]", "pin icon: " + e.Message, true);
                return null;
            }
        }

        private static Texture2D Readable(Texture2D t)
        {
            if (t.isReadable) return t;
            // Blits into a temporary render target and reads it back, since ReadPixels reads from
            // the active render target.
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(t, rt);
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0f, 0f, t.width, t.height), 0, 0);
            copy.Apply();
            // The previous active target is restored before the temporary one is released, so
            // later rendering isn't redirected.
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        /// <summary>
        /// Binding the same prefix again replaces its kind and test instead of adding a second
        /// entry.
        /// </summary>
        public static void Bind(Kind kind, string prefix, Func<ZDO, bool> ended)
        {
            foreach (Bound b in bound)
            {
                if (b.Prefix == prefix)
                {
                    b.Kind = kind;
                    b.Ended = ended;
                    return;
                }
            }
            bound.Add(new Bound { Kind = kind, Prefix = prefix, Ended = ended });
        }

        public static string RecordMark(string prefix, ZDOID id)
        {
            // RecordOf reads the text after the prefix back as a long and a uint split at its last
            // colon.
            return prefix + id.ToString();
        }

        private static bool RecordOf(string mark, out ZDOID id, out Bound how)
        {
            id = ZDOID.None;
            how = null;
            if (string.IsNullOrEmpty(mark)) return false;
            foreach (Bound b in bound)
            {
                // Only the first bound prefix that matches is tried, so overlapping prefixes
                // resolve by bind order.
                if (!mark.StartsWith(b.Prefix, StringComparison.Ordinal)) continue;
                string rest = mark.Substring(b.Prefix.Length);
                int colon = rest.LastIndexOf(':');
                // A malformed remainder fails the whole lookup instead of trying later prefixes.
                // Example: with prefix "halls:", the mark "halls:123:45" gives user 123 and id 45.
                if (colon <= 0) return false;
                long user;
                uint num;
                if (!long.TryParse(rest.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                    || !uint.TryParse(rest.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                    return false;
                id = new ZDOID(user, num);
                how = b;
                return true;
            }
            return false;
        }

        private static bool Over(ZDO z, Bound how)
        {
            // A missing ZDO counts as over; a test that throws counts as not over, so an exception
            // never removes marks.
            if (z == null) return true;
            try { return how.Ended != null && how.Ended(z); }
            catch { return false; }
        }

        private static int Forget(IEnumerable<string> ids, string why)
        {
            if (Player.m_localPlayer == null) return 0;
            Load();
            int n = 0;
            foreach (string id in ids)
            {
                if (id != null && seen.Remove(id))
                {
                    n++;
                    // Any absence count for a forgotten id goes too, so a later mark with that id
                    // starts from zero.
                    missingFor.Remove(id);
                }
            }
            if (n > 0)
            {
                Save();
                Refresh();
                Plugin.Log?.LogInfo(string.Format("[Encounters] {0} mark(s) of records that are over taken off the map ({1})", n, why));
            }
            return n;
        }

        private static void RecordGone(ZDOID uid)
        {
            if (bound.Count == 0 || Player.m_localPlayer == null || uid.IsNone()) return;
            var marks = new List<string>();
            // The destroyed id is tried under every bound prefix, since its kind isn't known;
            // Forget ignores marks that aren't in seen.
            foreach (Bound b in bound) marks.Add(RecordMark(b.Prefix, uid));
            Forget(marks, "destroyed");
        }

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            // The first query of the new session then comes a few seconds after the next Watch
            // tick.
            askedAt = -1f;
            ZRoutedRpc.instance.Register<ZPackage>(AskRpc, (sender, pkg) =>
            {
                try
                {
                    ZDOMan zman = ZDOMan.instance;
                    // Only the server answers; a ZDO it doesn't hold returns null and so counts as
                    // over.
                    if (zman == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    int n = pkg.ReadInt();
                    var gone = new List<string>();
                    // At most 4000 entries are read, whatever count the package claims.
                    for (int i = 0; i < n && i < 4000; i++)
                    {
                        string mark = pkg.ReadString();
                        ZDOID id;
                        Bound how;
                        if (RecordOf(mark, out id, out how) && Over(zman.GetZDO(id), how)) gone.Add(mark);
                    }
                    // Nothing is sent back when no asked mark is gone.
                    if (gone.Count == 0) return;
                    var answer = new ZPackage();
                    answer.Write(gone.Count);
                    foreach (string m in gone) answer.Write(m);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoneRpc, answer);
                }
                catch (Exception e) { LogOnce.Say("[Encounters]", "marks asked of the host: " + e.Message, true); }
            });
            ZRoutedRpc.instance.Register<ZPackage>(GoneRpc, (sender, pkg) =>
            {
                try
                {
                    int n = pkg.ReadInt();
                    var gone = new List<string>();
                    for (int i = 0; i < n && i < 4000; i++) gone.Add(pkg.ReadString());
                    // Marks the host reports are forgotten even if they have changed here since.
                    Forget(gone, "the host knows them no more");
                }
                catch (Exception e) { LogOnce.Say("[Encounters]", "marks the host gave back: " + e.Message, true); }
            });
        }

        // Forgets the marks whose record is known here and over; asks the
        // host about those not loaded here. Returns how many were asked about.
        internal static int AskHost()
        {
            ZDOMan zman = ZDOMan.instance;
            if (Player.m_localPlayer == null || zman == null || ZRoutedRpc.instance == null || bound.Count == 0) return 0;
            Load();
            var unknown = new List<string>();
            var over = new List<string>();
            foreach (Seen s in seen.Values)
            {
                ZDOID id;
                Bound how;
                // Marks without a bound prefix are never pruned or asked about.
                if (!RecordOf(s.Id, out id, out how)) continue;
                ZDO z = zman.GetZDO(id);
                // A ZDO not loaded here is unknown rather than over; only the host can tell.
                if (z == null) unknown.Add(s.Id);
                else if (Over(z, how)) over.Add(s.Id);
            }
            // Marks whose record is loaded and over are forgotten here without asking.
            Forget(over, "over");
            if (unknown.Count == 0) return 0;
            var pkg = new ZPackage();
            pkg.Write(unknown.Count);
            foreach (string m in unknown) pkg.Write(m);
            // Unknown marks go to the server peer, and any it finds gone come back through
            // GoneRpc.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc, pkg);
            return unknown.Count;
        }

        /// <summary>
        /// Prunes marks within NearCheck of the player whose zone is loaded and whose record is
        /// absent or over. An absent record must stay missing for MissingFor seconds of checks,
        /// while a record that is present and over is dropped on the first check.
        /// </summary>
        private static void CheckNear(float dt)
        {
            Player player = Player.m_localPlayer;
            ZDOMan zman = ZDOMan.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (player == null || zman == null || zones == null) return;
            Vector3 here = player.transform.position;
            // While the player is above height 3000, all absence counts reset and nothing is
            // pruned.
            if (here.y > 3000f)
            {
                missingFor.Clear();
                return;
            }
            List<string> gone = null;
            foreach (Seen s in seen.Values)
            {
                ZDOID id;
                Bound how;
                if (Utils.DistanceXZ(here, s.Pos) > NearCheck || !RecordOf(s.Id, out id, out how))
                {
                    missingFor.Remove(s.Id);
                    continue;
                }
                // A zone that isn't loaded says nothing about the record, so the count resets.
                if (!zones.IsZoneLoaded(new Vector3(s.Pos.x, 0f, s.Pos.z)))
                {
                    missingFor.Remove(s.Id);
                    continue;
                }
                ZDO z = zman.GetZDO(id);
                if (z != null && !Over(z, how))
                {
                    missingFor.Remove(s.Id);
                    continue;
                }
                float was;
                // Example: with checks 1 s apart, an absent record reaches 10 on the tenth check
                // and is dropped; a stalled gap adds at most 2.
                float missing = (missingFor.TryGetValue(s.Id, out was) ? was : 0f) + dt;
                missingFor[s.Id] = missing;
                // A record that is present and over is dropped at once, while an absent one waits
                // out MissingFor.
                if (z != null || missing >= MissingFor)
                {
                    if (gone == null) gone = new List<string>();
                    gone.Add(s.Id);
                }
            }
            if (gone != null) Forget(gone, "not there");
        }

        private static bool Travels(Kind k)
        {
            // Only Halls marks are written to the shared map tail.
            return k == Kind.Halls;
        }

        // Reads past the game's own shared map data so the tail can follow.
        private static bool SkipVanilla(ZPackage pkg)
        {
            int version = pkg.ReadInt();
            // Only versions 2 and 3 are read; anything else returns false, and TailOf then yields
            // nothing.
            if (version < 2 || version > 3) return false;
            int explored = pkg.ReadInt();
            // Counts outside these bounds are rejected before the loops run.
            if (explored < 0 || explored > 8388608) return false;
            for (int i = 0; i < explored; i++) pkg.ReadBool();
            int pins = pkg.ReadInt();
            if (pins < 0 || pins > 20000) return false;
            for (int i = 0; i < pins; i++)
            {
                pkg.ReadLong();
                pkg.ReadString();
                pkg.ReadVector3();
                pkg.ReadInt();
                pkg.ReadBool();
                // Version 3 pins carry one more string than version 2 pins.
                if (version >= 3) pkg.ReadString();
            }
            // The package now stands at the first byte after the game's data, where any tail
            // begins.
            return true;
        }

        public static List<Shared> ReadTail(ZPackage pkg)
        {
            var marks = new List<Shared>();
            // Any read failure is swallowed, and the marks read before it are returned.
            try
            {
                // No bytes left means the data has no tail.
                if (pkg == null || pkg.GetPos() >= pkg.Size()) return marks;
                if (pkg.ReadString() != TailMark) return marks;
                int n = pkg.ReadInt();
                if (n < 0 || n > 4000) return marks;
                for (int i = 0; i < n; i++)
                {
                    string id = pkg.ReadString();
                    float x = pkg.ReadSingle();
                    float z = pkg.ReadSingle();
                    var mark = new Shared { Id = id, Pos = new Vector3(x, 0f, z), Label = pkg.ReadString() };
                    // Ids that are empty or longer than 64 characters are still read past but not
                    // kept.
                    if (!string.IsNullOrEmpty(mark.Id) && mark.Id.Length <= 64) marks.Add(mark);
                }
            }
            catch { }
            return marks;
        }

        public static List<Shared> TailOf(byte[] data)
        {
            if (data == null || data.Length == 0) return new List<Shared>();
            try
            {
                var pkg = new ZPackage(data);
                return SkipVanilla(pkg) ? ReadTail(pkg) : new List<Shared>();
            }
            catch
            {
                return new List<Shared>();
            }
        }

        public static void WriteTail(ZPackage pkg, IEnumerable<Shared> marks)
        {
            // The marks are copied into a list so the count is known before the entries are
            // written.
            var list = new List<Shared>(marks);
            pkg.Write(TailMark);
            pkg.Write(list.Count);
            foreach (Shared m in list)
            {
                pkg.Write(m.Id);
                // Only x and z are written, matching what ReadTail reads.
                pkg.Write(m.Pos.x);
                pkg.Write(m.Pos.z);
                pkg.Write(m.Label ?? "");
            }
        }

        /// <summary>
        /// For each id the entry from a wins; b only adds new ids or fills an empty label while
        /// keeping a's position. Example: a holds id h1 at (5, 0, 5) with no label and b holds h1
        /// at (9, 0, 9) labelled "Hall", giving h1 at (5, 0, 5) labelled "Hall".
        /// </summary>
        public static List<Shared> Merge(IEnumerable<Shared> a, IEnumerable<Shared> b)
        {
            var byId = new Dictionary<string, Shared>();
            foreach (Shared m in a)
            {
                if (!string.IsNullOrEmpty(m.Id)) byId[m.Id] = m;
            }
            foreach (Shared m in b)
            {
                if (string.IsNullOrEmpty(m.Id)) continue;
                Shared had;
                if (!byId.TryGetValue(m.Id, out had))
                    byId[m.Id] = m;
                else if (string.IsNullOrEmpty(had.Label) && !string.IsNullOrEmpty(m.Label))
                    byId[m.Id] = new Shared { Id = m.Id, Pos = had.Pos, Label = m.Label };
            }
            // The result has no particular order.
            return new List<Shared>(byId.Values);
        }

        public static List<Shared> Mine()
        {
            var marks = new List<Shared>();
            if (Player.m_localPlayer == null) return marks;
            Load();
            foreach (Seen s in seen.Values)
            {
                if (Travels(s.Kind)) marks.Add(new Shared { Id = s.Id, Pos = s.Pos, Label = s.Label ?? "" });
            }
            return marks;
        }

        public static int Import(IEnumerable<Shared> marks)
        {
            if (Player.m_localPlayer == null) return 0;
            Load();
            int n = 0;
            foreach (Shared m in marks)
            {
                // Known ids are left untouched, whatever kind they hold locally.
                if (string.IsNullOrEmpty(m.Id) || seen.ContainsKey(m.Id)) continue;
                // Imported marks always become unspent Halls marks with no overlay and no clock.
                seen[m.Id] = new Seen
                {
                    Kind = Kind.Halls,
                    Id = m.Id,
                    Pos = new Vector3(m.Pos.x, 0f, m.Pos.z),
                    Spent = false,
                    Label = m.Label ?? "",
                    Over = Overlay.None
                };
                n++;
            }
            if (n > 0)
            {
                Save();
                Refresh();
                Plugin.Log?.LogInfo(string.Format("[Encounters] Halls pins arrived from the shared map: {0}", n));
            }
            return n;
        }
    }
}
