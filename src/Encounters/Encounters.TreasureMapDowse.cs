/*
 * Turns a cross on the open world map into a distance to a treasure record's position, grades that
 * distance into five bands and plays a ping whose interval shortens as the band rises. Tick is the
 * per-frame entry: it reads the map's pan and zoom through WorldUnder, picks a band, schedules
 * pings and fills a charge that reports a lock once the cross stays within Exact for the hold
 * time. Mark then writes a world key, and the Minimap.Update postfix turns those keys into map
 * pins through Scan. Tell and Hear carry each seeker's band and charge to other clients over a
 * routed RPC, and Echo hands the latest remote read back out. Sound, pin and heard caches are
 * static and are cleared when the network scene is destroyed; the pin cache is also cleared when a
 * new minimap starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters
{
    // Holding the Wishbone over a world map: the nearer the map's cross lies to the treasure, the
    // faster the map pings; held on it for the hold time, the map marks the spot.
    //
    // The cross answers only when the map's scale fits the treasure's: world point from the map's
    // pan and zoom (m_mapImageLarge.uvRect) and the map's own pixel size. A map whose scale doesn't
    // fit still pings, but never above MisfitBand and never marks.
    //
    // Found is one-way and shared: a flat world key. Other players' reads arrive by a best-effort RPC.
    public static class TreasureMapDowse
    {
        public const int MisfitBand = 1; // best band a map whose scale doesn't fit can reach

        // map tunables: range over which the cross answers, how close counts as the find, how far the
        // map's scale may err before it doesn't fit, and how long on the treasure for the mark to land
        public static float Range { get { return Mathf.Max(1f, Tunables.Of("tmap.dowse.range")); } }
        /// <summary>
        /// Exact is clamped to at least 0.5 m and never beyond Range, so the find radius always
        /// lies inside the band range.
        /// </summary>
        public static float Exact { get { return Mathf.Clamp(Tunables.Of("tmap.dowse.exact"), 0.5f, Range); } }
        /// <summary>
        /// The 0.05 s floor keeps Tick's divisions by the hold time finite.
        /// </summary>
        public static float Hold { get { return Mathf.Max(0.05f, Tunables.Of("tmap.dowse.hold")); } }
        /// <summary>
        /// Starts and PingSfx each hold one entry per band, so a change to Bands needs both arrays
        /// resized to match.
        /// </summary>
        public const int Bands = 5;
        /// <summary>
        /// The slack is a factor either way: 0.2 accepts shown-to-true ratios from 1/1.2 to 1.2,
        /// and the upper clamp of 4 still accepts anything within a factor of 5.
        /// </summary>
        public static float ScaleSlack { get { return Mathf.Clamp(Tunables.Of("tmap.dowse.scale"), 0.02f, 4f); } }

        /// <summary>
        /// The comparison is done in log space so that too large and too small are judged alike:
        /// with slack 0.2, ratio 1.2 and ratio 0.833 both give |ln| ≈ 0.182 and fit, while 1.25
        /// gives 0.223 and fails; zero or negative ratios never fit, and the 0.0001 absorbs
        /// rounding exactly at the edge.
        /// </summary>
        public static bool Fits(float ratio)
        {
            return ratio > 0f && Mathf.Abs(Mathf.Log(ratio)) <= Mathf.Log(1f + ScaleSlack) + 0.0001f;
        }

        public const string FoundPrefix = "pov_tmapfound_"; // + map id → world found-at time

        internal static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("tmap.dowse.range", Stat.ChestQuantityPct, "Treasure maps over the world map: how far from the treasure the map's cross starts to answer", 250f, false, "m"),
            new Tunables.Knob("tmap.dowse.exact", Stat.ChestQuantityPct, "Treasure maps over the world map: how close to the treasure the cross must lie to mark it", 12f, false, "m"),
            new Tunables.Knob("tmap.dowse.scale", Stat.ChestQuantityPct, "Treasure maps over the world map: how far the map's size may be from the true size of the land it shows", 0.2f, true, ""),
            new Tunables.Knob("tmap.dowse.hold", Stat.ChestQuantityPct, "Treasure maps over the world map: how long the cross must stay on the treasure to mark it", 0.8f, false, "s"),
            new Tunables.Knob("tmap.dowse.slow", Stat.ChestQuantityPct, "Treasure maps over the world map: time between the map's pings at the edge of its range", 1.6f, false, "s"),
            new Tunables.Knob("tmap.dowse.fast", Stat.ChestQuantityPct, "Treasure maps over the world map: time between the map's pings right on the treasure", 0.22f, false, "s"),
        };

        // where each band starts, as a fraction of the range; the last band also covers 1.5 × Exact
        private static readonly float[] Starts = { 1f, 0.62f, 0.36f, 0.18f, 0.08f };

        /// <summary>
        /// Indexed by band, from the farthest-range sound at band 0 to the closest at the last
        /// band.
        /// </summary>
        private static readonly string[] PingSfx =
        {
            "sfx_WishbonePing_further", "sfx_WishbonePing_far", "sfx_WishbonePing_med", "sfx_WishbonePing_near", "sfx_WishbonePing_closer"
        };

        // the band for a distance in metres, or -1 outside the range
        public static int Band(float metres)
        {
            // Range is read once so every threshold in this call uses the same value even if the
            // tunable changes.
            float range = Range;
            // Written as a negated comparison so a NaN distance also falls outside the range.
            if (!(metres <= range))
            {
                return -1;
            }
            float u = metres / range;
            int band = 0;
            // Thresholds shrink as i grows, so the loop ends on the highest band whose start still
            // covers u; with range 250, 100 m gives u = 0.4, which passes 0.62 but not 0.36, so
            // band 1, and 250 m gives band 0.
            for (int i = 1; i < Bands; i++)
            {
                // Only the last band widens to 1.5 × Exact when that exceeds its start: with Exact
                // 12 and range 250 that is 0.072, below 0.08, so the start holds; with Exact 40 it
                // becomes 0.24.
                if (u <= Mathf.Max(Starts[i], i == Bands - 1 ? Exact / range * 1.5f : 0f))
                {
                    band = i;
                }
            }
            return band;
        }

        public static float Interval(int band)
        {
            // The slow interval is floored at 0.3 s and the fast one kept between 0.08 s and the
            // slow one, so pings never speed up as the band falls.
            float slow = Mathf.Max(0.3f, Tunables.Of("tmap.dowse.slow"));
            float fast = Mathf.Clamp(Tunables.Of("tmap.dowse.fast"), 0.08f, slow);
            // Intervals fall geometrically across the bands: with slow 1.6 and fast 0.22, band 0
            // waits 1.6 s, band 2 about 0.59 s and band 4 0.22 s.
            return slow * Mathf.Pow(fast / slow, Mathf.Clamp01(band / (float)(Bands - 1)));
        }

        // The map's metric at a UI point: the point's fraction inside the map image maps into the uv
        // sub-rect (pan/zoom aware), and the texture centre is world zero, m_pixelSize apart.
        public static Vector3 WorldUnder(Minimap map, Vector3 uiPoint)
        {
            RawImage img = map.m_mapImageLarge;
            RectTransform vp = img.rectTransform;
            Rect rect = vp.rect;
            Rect uv = img.uvRect;
            // The cursor is taken into the image's local space so rect and cursor share units
            // whatever the canvas scale.
            Vector2 cursor = vp.InverseTransformPoint(uiPoint);
            // The tiny floor keeps a collapsed image from dividing by zero; the local fraction is
            // then scaled into the visible uv window.
            float u = uv.xMin + ((cursor.x - rect.xMin) / Mathf.Max(0.00001f, rect.width)) * uv.width;
            float v = uv.yMin + ((cursor.y - rect.yMin) / Mathf.Max(0.00001f, rect.height)) * uv.height;
            int size = map.m_textureSize;
            int half = size / 2;
            float metres = map.m_pixelSize;
            // Texture centre is world zero: with a 2048 texture, u = 0.75 and an m_pixelSize of
            // 12, x is (1536 − 1024) × 12 = 6144 m.
            return new Vector3((u * size - half) * metres, 0f, (v * size - half) * metres);
        }

        // where a world point lies on the map's image, in world (UI) space; the inverse of WorldUnder
        public static Vector3 PointOf(Minimap map, Vector3 world)
        {
            RawImage img = map.m_mapImageLarge;
            RectTransform vp = img.rectTransform;
            Rect rect = vp.rect;
            Rect uv = img.uvRect;
            int size = map.m_textureSize;
            int half = size / 2;
            // Each step of WorldUnder is undone in reverse order, and the floors keep a zero pixel
            // size or a zero-width uv window from dividing by zero.
            float metres = Mathf.Max(0.00001f, map.m_pixelSize);
            float u = (world.x / metres + half) / size;
            float v = (world.z / metres + half) / size;
            Vector2 cursor = new Vector2(
                rect.xMin + ((u - uv.xMin) / Mathf.Max(0.0000001f, uv.width)) * rect.width,
                rect.yMin + ((v - uv.yMin) / Mathf.Max(0.0000001f, uv.height)) * rect.height);
            return vp.TransformPoint(cursor);
        }

        // the map's scale, read off the map itself: world metres per unit of the given space, by
        // mapping two world points onto it; 0 when they land on the same spot
        public static float MetresPerUnit(Minimap map, RectTransform space)
        {
            // Both points go through PointOf, so the result follows the current zoom: if 1000 m
            // east lands 50 units from the origin, the map shows 20 m per unit.
            Vector2 a = space.InverseTransformPoint(PointOf(map, Vector3.zero));
            Vector2 b = space.InverseTransformPoint(PointOf(map, new Vector3(1000f, 0f, 0f)));
            float d = Vector2.Distance(a, b);
            return d > 0.0001f ? 1000f / d : 0f;
        }

        public static bool Found(string id)
        {
            return !string.IsNullOrEmpty(id) && WorldKeys.Has(FoundPrefix + id);
        }

        // whether any of these maps was marked by this client in the last few seconds
        internal static bool JustMarked(IEnumerable<string> ids)
        {
            // Five seconds, measured in unscaled time so a paused or slowed game still lets the
            // window close.
            const float keep = 5f;
            foreach (string id in ids)
            {
                float at;
                if (markedHere.TryGetValue(id, out at) && Time.unscaledTime - at < keep)
                {
                    return true;
                }
            }
            return false;
        }

        public static void Mark(string id)
        {
            if (string.IsNullOrEmpty(id) || Found(id))
            {
                return;
            }
            // Stored before the world key is written, so JustMarked can report this client's own
            // mark from this call onward.
            markedHere[id] = Time.unscaledTime;
            Player p = Player.m_localPlayer;
            // The finder's player id rides in the key after a space, or 0 when there is no local
            // player.
            WorldKeys.Set(FoundPrefix + id + " " + (p != null ? p.GetPlayerID() : 0L).ToString(CultureInfo.InvariantCulture));
            dirty = true; // the pin appears on the next scan
        }

        internal static void Forget(string id)
        {
            if (!string.IsNullOrEmpty(id) && WorldKeys.Has(FoundPrefix + id))
            {
                WorldKeys.Remove(FoundPrefix + id);
            }
            // The rescan is requested even when no key was present, so a stale pin is still
            // dropped.
            dirty = true; // its pin goes on the next scan
        }

        // whether this map can be dowsed now: drawn, still unfound, and the world map is up
        public static bool Seeks(TreasureMaps.Record rec, bool drawn)
        {
            return drawn && rec != null && rec.State == 1 && !Found(rec.Id)
                && Minimap.instance != null && Minimap.instance.m_mapImageLarge != null;
        }

        // One seeker's state, held per map: the charge towards the mark, the current band and when
        // to ping next, and who last owned the read (this player or a remote one).
        public sealed class Seeker
        {
            /// <summary>
            /// Runs from 0 to 1; Tick reports a lock when it reaches 1.
            /// </summary>
            public float Charge;
            public bool Fit;
            public bool Under;
            internal float TellAt;
            internal float ToldCharge;
            internal bool ToldLive;
            public int Pings;
            internal float NextPing;
            internal float OwnAt; // this player's own gesture
            /// <summary>
            /// A fresh seeker has OwnAt 0 and RemoteAt −1, so it starts as this player's read.
            /// </summary>
            public bool Mine { get { return OwnAt >= RemoteAt; } }
            internal void Remote() { RemoteAt = Time.unscaledTime; }
            internal void Own() { OwnAt = Time.unscaledTime; }
            internal Rect Uv;
            internal bool Entered;
            public int Band = -1;
            public float Metres = float.MaxValue;
            public float Scale = 1f;
            internal float RemoteAt = -1f;
        }

        // Returns the band just pinged, or -1 between pings; `locked` reports the cross held on the
        // treasure for the hold time.
        public static int Tick(Seeker s, TreasureMaps.Record rec, Vector3 cross, float shownMetres, bool covers, float dt, out bool locked)
        {
            locked = false;
            Minimap mm = Minimap.instance;
            float now = Time.unscaledTime;
            // a pan or a zoom since the last read makes the read this player's own again
            Rect uvNow = mm.m_mapImageLarge.uvRect;
            // The uv rect changes on every pan or zoom, so a change is taken as the player moving
            // the map and reclaims the read from a remote seeker.
            if (uvNow != s.Uv)
            {
                s.Uv = uvNow;
                s.Own();
            }
            s.Metres = Utils.DistanceXZ(WorldUnder(mm, cross), rec.Pos);
            // A record with no size yields 1, which always fits.
            s.Scale = rec.Size > 0f ? shownMetres / rec.Size : 1f;
            s.Fit = Fits(s.Scale);
            // While a remote seeker owns the read this player's distance is ignored, so the local
            // map stays silent and its charge drains.
            int metresBand = s.Mine ? Band(s.Metres) : -1;
            if (!s.Fit && metresBand > MisfitBand)
            {
                metresBand = MisfitBand;
            }
            s.Under = covers;
            // A fitting map under the cross still pings at the slowest band when out of range; a
            // misfit is capped at MisfitBand before this, so 0 is within the cap.
            if (s.Mine && covers && metresBand < 0) { metresBand = 0; }
            float holdFor = Hold;
            if (metresBand < 0)
            {
                s.Band = -1;
                s.Entered = false;
                // Draining at twice the fill rate: with a 0.8 s hold, 0.1 s out of range removes
                // 0.25 of the charge.
                s.Charge = Mathf.Max(0f, s.Charge - dt * 2f / holdFor);
                return -1;
            }
            if (!s.Entered) // entering the range: the pings begin soon
            {
                s.Entered = true;
                // The first ping comes after 55 % of the band's interval rather than at once or
                // after the full wait.
                s.NextPing = now + Interval(metresBand) * 0.55f;
            }
            else if (metresBand > s.Band)
            {
                // Moving inwards pulls the next ping forward to half the new interval but never
                // postpones one already due sooner.
                s.NextPing = Mathf.Min(s.NextPing, now + Interval(metresBand) * 0.5f);
            }
            s.Band = metresBand;
            int pingBand = -1;
            if (now >= s.NextPing)
            {
                s.NextPing = now + Interval(metresBand);
                s.Pings++;
                pingBand = metresBand;
                Ping(metresBand);
            }
            // The charge fills only while the map fits and the cross lies within Exact; otherwise
            // it drains twice as fast, so with a 0.8 s hold it fills in 0.8 s and empties in 0.4
            // s.
            s.Charge = Mathf.Clamp01(s.Charge + (s.Fit && s.Metres <= Exact ? dt : -dt * 2f) / holdFor);
            if (s.Charge >= 1f)
            {
                locked = true;
                // Reset after a lock so a further lock needs another full hold.
                s.Charge = 0f;
            }
            return pingBand;
        }

        /// <summary>
        /// Sound prefabs by name, filled by Sound on each successful lookup.
        /// </summary>
        static readonly Dictionary<string, GameObject> sounds = new Dictionary<string, GameObject>();
        /// <summary>
        /// Set once the status effects have been searched, so the search runs at most once until
        /// Leave clears it.
        /// </summary>
        static bool looked;

        static GameObject Sound(string name)
        {
            GameObject g;
            // The g != null test uses Unity's null, so a prefab destroyed since caching is looked
            // up again.
            if (sounds.TryGetValue(name, out g) && g != null)
            {
                return g;
            }
            // The network scene's prefab table is tried first, on every call that misses the
            // cache.
            g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (g == null && !looked)
            {
                looked = true;
                try
                {
                    // Failing that, the ping effects of every SE_Finder status effect are
                    // searched, caching each prefab that carries a ZSFX under its own name.
                    foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
                    {
                        SE_Finder finder = se as SE_Finder;
                        if (finder == null)
                        {
                            continue;
                        }
                        foreach (EffectList list in new[] { finder.m_pingEffectFar, finder.m_pingEffectMed, finder.m_pingEffectNear })
                        {
                            if (list == null || list.m_effectPrefabs == null)
                            {
                                continue;
                            }
                            foreach (EffectList.EffectData data in list.m_effectPrefabs)
                            {
                                if (data != null && data.m_prefab != null && data.m_prefab.GetComponentInChildren<ZSFX>(true) != null)
                                {
                                    sounds[data.m_prefab.name] = data.m_prefab;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogOnce.Say("[Maps]", "the Wishbone's pings: " + e.Message, true);
                }
                // Hits only if one of the searched effect prefabs has the requested name.
                sounds.TryGetValue(name, out g);
            }
            if (g != null)
            {
                sounds[name] = g;
            }
            return g;
        }

        // silences the pings
        internal static bool Mute;

        internal static void Play(string name, float pitch = 1f, float volume = 1f)
        {
            if (Mute)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            GameObject prefab = Sound(name);
            if (p == null || prefab == null)
            {
                return;
            }
            // heard at the camera, else at the player
            Camera cam = Utils.GetMainCamera();
            Vector3 at = cam != null ? cam.transform.position : p.transform.position;
            // When Fx.Local returns null the prefab is instantiated directly; either way every
            // ZSFX beneath it is adjusted.
            foreach (ZSFX sfx in (Fx.Local(prefab, at, Quaternion.identity, null) ?? UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity)).GetComponentsInChildren<ZSFX>(true))
            {
                if (pitch != 1f)
                {
                    sfx.SetPitchModifier(pitch);
                }
                if (volume != 1f)
                {
                    // Volume multiplies the sound's existing modifier, while pitch replaces it.
                    sfx.SetVolumeModifier(sfx.GetVolumeModifier() * volume);
                }
            }
        }

        internal static void Ping(int band, float volume = 1f)
        {
            // Searches outwards from the wanted band, trying the lower neighbour before the higher
            // at each distance, and plays only the first sound found.
            for (int offset = 0; offset < PingSfx.Length; offset++)
            {
                foreach (int b in new[] { band - offset, band + offset })
                {
                    if (b >= 0 && b < PingSfx.Length && Sound(PingSfx[b]) != null)
                    {
                        // With band 4 missing and band 3 present, band 3 plays at pitch 1.12.
                        Play(PingSfx[b], 1f + (band - b) * 0.12f, volume); // a stand-in sound is pitched towards the missing one
                        return;
                    }
                }
            }
        }

        // how many reads this client has sent
        public static int Told { get; private set; }

        internal static void Tell(string id, TreasureMapDowse.Seeker s, bool ping)
        {
            bool live = s.Band >= 0 || s.Charge > 0f; // sent on a ping, on a changed charge at most every
            float now = Time.unscaledTime;            // 0.12 s, and once when the read goes quiet
            // Returns unless a ping is due, the charge changed while live and 0.12 s have passed,
            // or the read was live last time and has just gone quiet.
            if (!ping && (!live || s.Charge == s.ToldCharge || !(now >= s.TellAt + 0.12f)) && (!s.ToldLive || live))
            {
                return;
            }
            s.TellAt = now;
            s.ToldCharge = s.Charge;
            s.ToldLive = live;
            // Counted once the throttle lets the read through, even when no RPC instance exists to
            // carry it.
            Told++;
            TreasureMaps.Register();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(s.Band);
            pkg.Write(s.Charge);
            pkg.Write(ping);
            // Target 0 addresses every peer, so the sender also receives its own copy, which the
            // handler drops; the fields are written in the order the handler reads them.
            rpc.InvokeRoutedRPC(0L, TellRpc, pkg);
        }

        internal static void Hear(string id, int band, float charge, bool ping)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            Heard hold;
            if (!heard.TryGetValue(id, out hold))
            {
                heard[id] = hold = new Heard();
            }
            // Out-of-range values from a peer are clamped into the valid band and charge ranges.
            hold.Band = Mathf.Clamp(band, -1, Bands - 1);
            hold.Charge = Mathf.Clamp01(charge);
            hold.At = Time.unscaledTime;
            if (ping && hold.Band >= 0)
            {
                // Pings accumulate until Echo collects them, capped at Bands − 2, that is 3.
                hold.Pings = Mathf.Min(hold.Pings + 1, Bands - 2);
            }
        }

        // another seeker's latest read of this map and its pings since the last call - false when nobody's at it
        public static bool Echo(string id, out int band, out float charge, out int pings)
        {
            band = -1;
            charge = 0f;
            pings = 0;
            Heard hold;
            // A read not refreshed for 2.2 s counts as nobody seeking.
            if (id == null || !heard.TryGetValue(id, out hold) || Time.unscaledTime > hold.At + 2.2f)
            {
                return false;
            }
            band = hold.Band;
            // After 0.5 s without an update the charge shows as empty while the band still shows.
            charge = Time.unscaledTime > hold.At + 0.5f ? 0f : hold.Charge;
            pings = hold.Pings;
            // Pings are handed out once: a second call before another Hear returns zero.
            hold.Pings = 0;
            return true;
        }

        /// <summary>
        /// Latest remote read per map id, filled by Hear and drained by Echo.
        /// </summary>
        private static readonly Dictionary<string, Heard> heard = new Dictionary<string, Heard>();
        private sealed class Heard
        {
            public int Band = -1;
            public int Pings;
            public float Charge;
            public float At;
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(TellRpc, (long sender, ZPackage pkg) =>
            {
                try
                {
                    // Own broadcasts come back because Tell sends to everybody; they are skipped
                    // by comparing the sender with this client's id.
                    if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id)
                    {
                        return; // our own shout, echoed
                    }
                    // Read in the order Tell writes; a short or malformed package throws into the
                    // catch.
                    string id = pkg.ReadString();
                    int band = pkg.ReadInt();
                    float charge = pkg.ReadSingle();
                    bool ping = pkg.ReadBool();
                    Hear(id, band, charge, ping);
                }
                catch (Exception e)
                {
                    LogOnce.Say("[Maps]", "a seeking map heard: " + e.Message, true);
                }
            });
        }

        private const string TellRpc = "PoV_TMapDowse";
        /// <summary>
        /// Map id to the unscaled time this client marked it, read by JustMarked.
        /// </summary>
        private static readonly Dictionary<string, float> markedHere = new Dictionary<string, float>();

        internal static void LastPing()
        {
            // Plays the last band's sound, used as the closest-range ping.
            Ping(PingSfx.Length - 1);
        }

        public static int Marks { get { return pins.Count; } }
        public static bool Marked(string id) { return id != null && pins.ContainsKey(id); }
        public static IEnumerable<string> MarkIds { get { return pins.Keys; } }

        private static string Label(TreasureMaps.Record r)
        {
            ItemDrop.ItemData item = TreasureMaps.ItemFor(r);
            // Falls back to a localized generic name when the record has no item.
            return item != null ? TreasureMaps.NameOf(item) : L.Id("enc.tmap.mark", "Treasure");
        }

        internal static void Rescan() { dirty = true; } // the marks are redrawn on the map's next update

        private static void Scan(Minimap mm)
        {
            // Pins belong to one Minimap instance; when the instance changes, the old handles are
            // dropped without removing them.
            if (pinsOf != mm)
            {
                pins.Clear();
                pinsOf = mm;
            }
            Dictionary<string, TreasureMaps.Record> want = new Dictionary<string, TreasureMaps.Record>();
            // The wanted set is rebuilt from the world keys on every scan, so the keys, not the
            // pins, are the source of truth.
            foreach (string key in WorldKeys.Names(FoundPrefix))
            {
                string id = key.Substring(FoundPrefix.Length);
                TreasureMaps.Record r = TreasureMaps.Get(id);
                if (r == null || r.State != 1)
                {
                    // Only the server deletes keys whose record is missing or whose state is not
                    // 1; clients just skip them.
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        WorldKeys.Remove(key); // the archive forgot it: its marks go with it
                    }
                    continue;
                }
                if (TreasureMapDowseFx.Playing(id)) // its effect is still playing: no pin yet
                {
                    continue;
                }
                want[id] = r;
            }
            // Pins to drop are gathered first because the dictionary can't be changed while it is
            // being enumerated.
            List<string> gone = null;
            foreach (KeyValuePair<string, Minimap.PinData> p in pins)
            {
                TreasureMaps.Record r;
                // A pin more than 0.5 m from its record's position is dropped and re-added at the
                // new spot by the loop below.
                if (!want.TryGetValue(p.Key, out r) || Utils.DistanceXZ(p.Value.m_pos, r.Pos) >= 0.5f)
                {
                    (gone = gone ?? new List<string>()).Add(p.Key);
                }
            }
            if (gone != null)
            {
                foreach (string id in gone)
                {
                    mm.RemovePin(pins[id]);
                    pins.Remove(id);
                }
            }
            foreach (KeyValuePair<string, TreasureMaps.Record> m in want)
            {
                if (pins.ContainsKey(m.Key))
                {
                    continue;
                }
                // The two false arguments leave the pin unsaved and unchecked, so it exists only
                // while this scan logic keeps it.
                Minimap.PinData pin = mm.AddPin(m.Value.Pos, Minimap.PinType.Icon3, Label(m.Value), false, false, 0L, default(Splatform.PlatformUserID));
                Sprite icon = TreasureMapDowseFx.CrossMark;
                if (icon != null)
                {
                    pin.m_icon = icon;
                }
                pins[m.Key] = pin;
            }
        }

        /// <summary>
        /// WorldKeys.Version at the last scan; −1 forces a scan after Leave.
        /// </summary>
        private static int seenVersion = -1;

        [HarmonyPatch(typeof(Minimap), "Update")]
        static class Watch
        {
            static void Postfix(Minimap __instance)
            {
                try
                {
                    if (Player.m_localPlayer == null)
                    {
                        return;
                    }
                    float now = Time.unscaledTime;
                    // A scan runs when dirty, on a new map instance, or when the world keys
                    // changed and 0.5 s have passed since the last scan, so constant key changes
                    // trigger at most two scans a second.
                    if (!dirty && pinsOf == __instance && (seenVersion == WorldKeys.Version || now < scanAt))
                    {
                        return;
                    }
                    // Cleared before scanning, so a Rescan during the scan is not lost.
                    dirty = false;
                    seenVersion = WorldKeys.Version;
                    scanAt = now + 0.5f;
                    Scan(__instance);
                }
                catch (Exception e)
                {
                    LogOnce.Say("[Maps]", "treasure marks: " + e.Message, true);
                    // After a failure a changed version waits 3 s before trying again; dirty or a
                    // new map instance still rescans at once.
                    scanAt = Time.unscaledTime + 3f;
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "Start")]
        static class OnMap
        {
            static void Postfix()
            {
                // Pin handles from an earlier map are stale, so they are dropped and a scan is
                // forced.
                pins.Clear();
                pinsOf = null;
                dirty = true; // a fresh map instance: look again
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Leave
        {
            static void Prefix()
            {
                // Everything scene-bound is dropped on leaving a world: pins, sound prefabs, the
                // finder search flag and remote reads, so the next world starts clean.
                pins.Clear();
                pinsOf = null;
                seenVersion = -1;
                sounds.Clear();
                looked = false;
                heard.Clear();
            }
        }

        /// <summary>
        /// Unscaled time before which a version change alone does not rescan.
        /// </summary>
        private static float scanAt = 0f;
        /// <summary>
        /// Set by Mark, Forget, Rescan and OnMap; forces the next Update to scan.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// The Minimap instance that the handles in pins belong to.
        /// </summary>
        private static Minimap pinsOf = null;
        /// <summary>
        /// Map id to the pin this client placed for it.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
    }
}
