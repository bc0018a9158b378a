/*
 * Tracks a search zone around each rune monolith and draws it on the large and small minimap. A
 * Harmony postfix on Minimap.Update calls Tick every frame. Tick binds to the local player and
 * world seed and loads saved zones from the player's custom data. On throttled timers it then
 * rescans stone positions, shrinks zones the player walks into, syncs pins for found or drained
 * stones, and eases each zone's shown circle toward its target before filling the field layers.
 * All state lives in static fields shared by these methods; ZNetScene.OnDestroy wipes it. Zones
 * persist as one semicolon-separated string, written on discovery and every 10 s, and that same
 * format is used by Export and Import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Каждый рунный монолит окружён полем на карте. Пока камень не найден, поле широкое и
    /// сдвинуто от него; когда игрок заходит внутрь, поле сужается к камню. Когда до монолита
    /// остаётся ≤ <see cref="FoundDistance"/> м, он считается найденным: поле больше не рисуется,
    /// на карте ставится пин с уровнем и таймером перезарядки.
    /// </summary>
    public static class MonolithZones
    {
        /// <summary>
        /// Radius of a zone that has been seen but not yet narrowed. Scan also uses it, scaled by
        /// the rune-sight multiplier, as the reveal distance around the initial centre, and
        /// ClearsStart uses it too.
        /// </summary>
        public const float Wide = 640f;
        /// <summary>
        /// Floor that Narrow never shrinks below, and the radius a found zone snaps to. Take treats
        /// a saved radius up to Tight + 0.5 as found when an entry has no found flag.
        /// </summary>
        const float Tight = 40f;

        /// <summary>
        /// Per-stone state keyed by the monolith id. Centre and Radius are the logical circle that
        /// Scan and Narrow move. Shown and ShownRadius are what is actually drawn.
        /// </summary>
        sealed class Zone
        {
            public string Id;
            /// <summary>
            /// Vector3.zero is the "position unknown" value: Hold skips clamping for it and Fill
            /// skips drawing it.
            /// </summary>
            public Vector3 Stone;     // пустой пока карта не нашла элемент сама
            public Vector3 Centre;
            public float Radius = Wide;
            /// <summary>
            /// Set once in Make from the id's hash, so a given stone always gets the same direction
            /// for its initial offset, blight offset and Narrow anchor.
            /// </summary>
            public float Angle;       // угол точки на окружности вокруг монолита
            /// <summary>
            /// Value in 0..1 from hash bits 16–23; it is only handed to the drawn spot.
            /// </summary>
            public float Phase;
            /// <summary>
            /// Refreshed from Monoliths.Drained on each scan and copied into the drawn spot.
            /// </summary>
            public bool Drained;
            /// <summary>
            /// Seen means Centre holds a real position; until then Scan measures against
            /// InitialCentre instead.
            /// </summary>
            public bool Seen;
            public bool Found;
            public bool Crimson;
            public bool Temp;         // ставленная башней рун, не деталь карты, в списке стоянок не держится

            /// <summary>
            /// Snapshot that Narrow takes when the player crosses into the circle. Inside is
            /// cleared when the player leaves, so the next entry takes a fresh snapshot.
            /// </summary>
            public bool Inside;
            public Vector3 EnterCentre, Anchor; public float EnterRadius, EnterDist;

            // Показываемый круг плавно догоняет Centre и Radius; его центр не отходит от камня
            // дальше 90 % радиуса.
            public Vector3 Shown; public float ShownRadius;
            /// <summary>
            /// Exponential smoothing that does not depend on frame rate: k = 1 - e^(-2.2·dt). At 60
            /// fps k ≈ 0.036 per frame, and about 89 % of the gap closes per second. Returns true
            /// while the circle still moves noticeably, and Tick uses that to force a redraw.
            /// </summary>
            public bool Settle(float dt)
            {
                var wasR = ShownRadius; var wasAt = Shown;
                float k = 1f - Mathf.Exp(-dt * 2.2f);
                ShownRadius = Mathf.Lerp(ShownRadius, Radius, k);
                Shown = Vector3.Lerp(Shown, Centre, k);
                // The constraint is reapplied after every lerp, because the centre can drift away
                // from the stone while the radius shrinks.
                Hold();
                return Mathf.Abs(ShownRadius - wasR) > 0.01f || (Shown - wasAt).sqrMagnitude > 0.0001f;
            }

            /// <summary>
            /// Keeps the shown centre within 90 % of the shown radius from the stone on the XZ
            /// plane, so the stone always lies inside the drawn circle. Example: stone at
            /// (100,·,0), radius 100, shown centre (300,0,0) gives d = 200 &gt; 90, so the centre
            /// moves to (190,0,0).
            /// </summary>
            public void Hold()
            {
                if (Stone == Vector3.zero)
                    return;
                var flat = new Vector3(Stone.x, 0f, Stone.z);
                float rr = ShownRadius * 0.9f;
                var d = Shown - flat;
                float m = d.magnitude;
                // The m > 0.001 check avoids dividing by a near-zero length.
                if (m > rr && m > 0.001f)
                    Shown = flat + d * (rr / m);
            }

            /// <summary>
            /// Jumps the display straight to the target. Used whenever a zone's state changes
            /// abruptly (first seen, found, loaded or imported), so no slow animation follows.
            /// </summary>
            public void Snap() { ShownRadius = Radius; Shown = Centre; Hold(); }
        }
        /// <summary>
        /// Keyed by Monoliths.KeyAt(position). Temporary zones share the dictionary but are
        /// excluded from saves.
        /// </summary>
        static readonly Dictionary<string, Zone> zones = new();
        /// <summary>
        /// Cached map spot positions. It is set to null to force MapSpots to run again after a
        /// world change, a layout change, a discovery or Forget.
        /// </summary>
        static Vector3[] spots;
        /// <summary>
        /// Last value of MonolithPrefab.LayoutStamp; when it changes, Census drops cached positions
        /// and pins.
        /// </summary>
        static string layoutStamp;
        /// <summary>
        /// Whether custom data has been read for the bound player. Forget resets it so the next
        /// caller loads again.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Time.time deadlines for the throttled work; nextDraw uses unscaled time.
        /// </summary>
        static float nextScan, nextPins, nextSave, nextDraw;

        /// <summary>
        /// Pin bookkeeping for one stone. Stone can be null when AddMarker could not create a pin.
        /// </summary>
        sealed class Marker
        {
            public Minimap.PinData Stone;
            public bool Drained;
        }

        static readonly Dictionary<string, Marker> markers = new();
        /// <summary>
        /// Minimap instance that owns the pins in markers; they are removed from it before another
        /// map takes over.
        /// </summary>
        static Minimap markerMap;
        static Sprite monolithPin, monolithPinDim;
        static Sprite corruptPin, corruptPinDim;
        /// <summary>
        /// Sprites load lazily. A missing corrupted sprite falls back to the normal pin, and the
        /// dim variants are made once through Desaturate.
        /// </summary>
        public static Sprite MonolithPin => monolithPin ??= UiKit.LoadSprite("PassiveTree.map.monolith-pin.png");
        static Sprite MonolithPinDim => monolithPinDim ?? (monolithPinDim = Desaturate(MonolithPin));
        static Sprite CorruptPin => (corruptPin ??= UiKit.LoadSprite("PassiveTree.map.monolith-corrupted-pin.png")) ?? MonolithPin;
        static Sprite CorruptPinDim => corruptPinDim ?? (corruptPinDim = Desaturate(CorruptPin));

        // Серая приглушённая копия пина — для камня на перезарядке.
        static Sprite Desaturate(Sprite source)
        {
            // Without a texture the original sprite is returned, so callers always get something
            // to show.
            if (source == null || source.texture == null) return source;
            try
            {
                var texture = source.texture;
                var pixels = texture.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    // Weighted luma, then darkened to 78 %. Example: pure red (255,0,0) gives 76,
                    // then 59 after scaling; alpha is kept.
                    byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(p.r * 0.299f + p.g * 0.587f + p.b * 0.114f), 0, 255);
                    v = (byte)(v * 0.78f);
                    pixels[i] = new Color32(v, v, v, p.a);
                }
                // A separate texture is built so the source sprite stays coloured; it has no
                // mipmaps and uses clamp wrapping.
                var dim = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false)
                {
                    name = texture.name + " (dim)",
                    filterMode = texture.filterMode,
                    wrapMode = TextureWrapMode.Clamp
                };
                dim.SetPixels32(pixels);
                dim.Apply(false, false);
                return Sprite.Create(dim, source.rect, new Vector2(0.5f, 0.5f), source.pixelsPerUnit, 0, SpriteMeshType.FullRect, source.border);
            }
            catch
            {
                // Any failure, such as pixels that cannot be read, falls back to the undimmed
                // sprite.
                return source;
            }
        }

        /// <summary>
        /// Also feeds the timer's vertical offset, so the text clears the enlarged icon.
        /// </summary>
        const float MarkerScale = 1.30f;

        static void ScaleMarker(Minimap.PinData pin)
        {
            if (pin?.m_iconElement == null)
                return;
            // Reapplied on every sync, since the scale of the pin's icon element is set again here
            // each time.
            pin.m_iconElement.rectTransform.localScale = Vector3.one * MarkerScale;
        }

        /// <summary>
        /// The child name lets later calls find and reuse the existing label, so each pin gets at
        /// most one.
        /// </summary>
        const string CooldownTimerName = "PT_MonolithCooldown";

        const float CooldownFontSize = 14.3f;

        /// <summary>
        /// Writes "Level N" under the pin and adds an mm:ss countdown while the stone is on
        /// cooldown.
        /// </summary>
        static void CooldownTimer(Minimap.PinData pin, int level, bool show, double seconds)
        {
            if (pin?.m_uiElement == null)
                return;
            var old = pin.m_uiElement.Find(CooldownTimerName);
            var timer = old != null ? old.GetComponent<TextMeshProUGUI>() : null;
            if (timer == null)
            {
                // Built only on first use: a centred, non-wrapping label with a dark drop shadow.
                timer = UiKit.Text(pin.m_uiElement, CooldownTimerName, "", CooldownFontSize, new Color(0.83f, 0.90f, 0.94f), TextAlignmentOptions.Center);
                var rt = timer.rectTransform;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(117f, 46f);
                timer.textWrappingMode = TextWrappingModes.NoWrap;
                var shadow = timer.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
                shadow.effectDistance = new Vector2(1f, -1f);
            }
            timer.gameObject.SetActive(true);
            timer.fontSize = CooldownFontSize;
            timer.rectTransform.sizeDelta = new Vector2(117f, 46f);
            // Offset scales with pin height. Example: a 32-unit pin gives 32·0.72·1.3 ≈ 29.95
            // down, and 41.65 down when the timer line is shown, to make room for two lines.
            timer.rectTransform.anchoredPosition = new Vector2(0f, -pin.m_uiElement.rect.height * 0.72f * MarkerScale - (show ? 11.7f : 0f));
            // Rounded up so 0.2 s left still shows 00:01, and clamped so negative values show
            // 00:00.
            int secondsLeft = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            var levelText = string.Format(L.Id("monolith-boss.altar.pin", "Level {0}"), level);
            // Example: level 3 with 125 s left becomes "Level 3" then "02:05" on the next line.
            timer.text = show ? $"{levelText}\n{secondsLeft / 60:00}:{secondsLeft % 60:00}" : levelText;
        }

        /// <summary>
        /// Adds a plain unsaved pin of type None. Visibility for that type is switched on first so
        /// the pin is not filtered out. Returns null if the map, its pin list or the icon is
        /// missing.
        /// </summary>
        static Minimap.PinData AddMarker(Minimap map, Vector3 at, Sprite icon)
        {
            if (map == null || map.m_pins == null || icon == null)
                return null;
            const Minimap.PinType type = Minimap.PinType.None;
            int n = (int)type;
            if (map.m_visibleIconTypes != null && n < map.m_visibleIconTypes.Length)
                map.m_visibleIconTypes[n] = true;
            var pin = new Minimap.PinData
            {
                m_name = "",
                m_type = type,
                m_icon = icon,
                m_pos = at,
                m_save = false, m_checked = false, m_doubleSize = false,
                m_animate = false
            };
            map.m_pins.Add(pin);
            // Flags the minimap to rebuild its pin UI so the new pin appears.
            map.m_pinUpdateRequired = true;
            return pin;
        }

        /// <summary>
        /// Reused between calls to avoid allocating a set on every sync.
        /// </summary>
        static readonly HashSet<string> presentIds = new();

        /// <summary>
        /// Runs every 0.35 s from Tick. It creates a pin for each present stone that is drained or
        /// found, keeps the icon, checked state and timer current, and removes pins for stones no
        /// longer in the present list.
        /// </summary>
        static void SyncMarkers(Minimap map, Player p)
        {
            if (markerMap != map)
            {
                // Pins belong to one map instance, so a new map first clears the old one's pins.
                ClearMarkers(markerMap);
                markerMap = map;
            }
            if (spots == null)
                spots = MonolithPrefab.MapSpots(Monoliths.InWorld);
            if (MonolithPin == null)
                return;
            // Prefers the combined list built by Stones() during Scan, which includes temporary
            // stones. Before the first scan it falls back to map spots.
            IList<Vector3> present = stones.Count > 0 ? stones : spots;
            presentIds.Clear();
            foreach (var pos in present)
            {
                var id = Monoliths.KeyAt(pos);
                // The id is recorded before the drained/found filter, so a stone that is still
                // present keeps its existing pin even if it stops qualifying.
                presentIds.Add(id);
                bool corrupt = CorruptMap.InsideAny(pos);
                var sprite = corrupt ? CorruptPin : MonolithPin;
                var dim = corrupt ? CorruptPinDim : MonolithPinDim;
                bool drained = Monoliths.Drained(p, id);
                // Only drained stones, or stones whose zone is found, get a pin.
                if (!drained && !(zones.TryGetValue(id, out var z) && z.Found))
                    continue;
                bool cd = MonolithGuards.Cooldown(pos, out var left);
                if (!markers.TryGetValue(id, out var marker))
                {
                    // The icon is chosen at creation and then checked again below, so a changing
                    // cooldown swaps between dim and full icons.
                    marker = new Marker { Stone = AddMarker(map, pos, cd && dim != null ? dim : sprite), Drained = drained };
                    markers[id] = marker;
                }
                var icon = cd && dim != null ? dim : sprite;
                if (marker.Stone != null && marker.Stone.m_icon != icon)
                {
                    marker.Stone.m_icon = icon;
                    if (marker.Stone.m_iconElement != null)
                        marker.Stone.m_iconElement.sprite = icon;
                    map.m_pinUpdateRequired = true;
                }
                // The pin's checked state follows drained.
                if (marker.Stone != null && marker.Stone.m_checked != drained)
                {
                    marker.Stone.m_checked = drained;
                    map.m_pinUpdateRequired = true;
                }
                ScaleMarker(marker.Stone);
                CooldownTimer(marker.Stone, MonolithBoss.Altar.LevelOf(pos), cd, left);
                marker.Drained = drained;
            }
            // Stale ids are collected first, because the dictionary cannot be changed while it is
            // being iterated.
            List<string> drop = null;
            foreach (var kv in markers)
                if (!presentIds.Contains(kv.Key))
                    (drop ??= new List<string>()).Add(kv.Key);
            if (drop != null)
                foreach (var id in drop)
                {
                    if (markers[id].Stone != null)
                        map.RemovePin(markers[id].Stone);
                    markers.Remove(id);
                }
        }

        /// <summary>
        /// Removes every tracked pin from the given map (if any) and forgets the owning map.
        /// </summary>
        static void ClearMarkers(Minimap map)
        {
            if (map != null)
                foreach (var m in markers.Values)
                    if (m.Stone != null)
                        map.RemovePin(m.Stone);
            markers.Clear();
            markerMap = null;
        }

        /// <summary>
        /// Setting nextCensus to 0 makes the next Tick run Census right away; spots and stamp are
        /// rebuilt lazily.
        /// </summary>
        public static void WorldChanged()
        {
            nextCensus = 0;
            spots = null;
            layoutStamp = null;
        }

        /// <summary>
        /// Reveals every map spot as a wide zone at its initial centre. Zones already seen are left
        /// alone. Returns how many were newly revealed; if any, it saves and makes the next Tick
        /// resync pins.
        /// </summary>
        public static int SeeAll()
        {
            var p = Player.m_localPlayer;
            if (p == null) return 0;
            Bind(p);
            if (!loaded) Load(p);
            if (spots == null)
                spots = MonolithPrefab.MapSpots(Monoliths.InWorld);
            int added = 0;
            foreach (var s in spots)
            {
                var z = Make(Monoliths.KeyAt(s), s);
                if (z.Seen)
                    continue;
                z.Seen = true;
                z.Centre = InitialCentre(s);
                z.Radius = Wide;
                z.Snap();
                added++;
            }
            if (added > 0)
            {
                Save(p);
                nextPins = 0f;
            }
            return added;
        }

        /// <summary>
        /// Marks the stone at the given position as found at once, as a tight circle on the stone.
        /// It saves, and clearing spots makes the next scan re-query map positions.
        /// </summary>
        public static void Discover(Vector3 at)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            Bind(p);
            if (!loaded) Load(p);
            var z = Make(Monoliths.KeyAt(at), at);
            z.Found = z.Seen = true;
            z.Centre = Flat(at);
            z.Radius = Tight;
            z.Snap();
            Save(p);
            spots = null;
            nextPins = 0f;
        }

        /// <summary>
        /// Runs at most every 5 s. A new layout stamp clears stone positions (Make fills them back
        /// in on the next scan) and all pins. empty becomes true only when the scene is up and the
        /// prefab reports not filled; Tick then hides everything.
        /// </summary>
        static void Census()
        {
            if (Time.time < nextCensus)
                return;
            nextCensus = Time.time + 5f;
            bool ready = ZNetScene.instance != null && ZoneSystem.instance != null;
            var stamp = MonolithPrefab.LayoutStamp();
            if (layoutStamp != stamp)
            {
                layoutStamp = stamp;
                spots = null;
                foreach (var z in zones.Values)
                    z.Stone = Vector3.zero;
                ClearMarkers(markerMap);
            }
            empty = ready && !MonolithPrefab.Filled();
        }

        /// <summary>
        /// Within this distance in metres a stone counts as found.
        /// </summary>
        const float FoundDistance = 55f;
        /// <summary>
        /// Reveal distances: rune sight applies only with the RuneSight stat, blight reveal only to
        /// corrupted stones. BlightRadius is the small circle corrupted stones start with.
        /// </summary>
        const float RuneSightReveal = 2000f;
        const float BlightReveal = 250f;
        const float BlightRadius = 60f;

        /// <summary>
        /// Runs every 0.1 s. For each known stone it decides whether the zone is revealed, applies
        /// the corruption override, reports when the player is inside an unfound field, and either
        /// marks the stone found or shrinks its zone.
        /// </summary>
        static void Scan(Player p)
        {
            if (spots == null)
                spots = MonolithPrefab.MapSpots(Monoliths.InWorld);
            var me = Flat(p.transform.position);
            bool sighted = Sighted;
            // The range bonus is never negative. Example: 0.25 gives ×1.25, so the wide reveal
            // reaches 800 m and rune sight 2500 m.
            float zoneMul = 1f + Mathf.Max(0f, Progress.Current?.Stats?.Get(Stat.RuneSightRangePct) ?? 0f);
            foreach (var s in Stones())
            {
                float dist = Vector3.Distance(me, Flat(s));
                var id = Monoliths.KeyAt(s);
                bool corrupt = CorruptMap.InsideAny(s);
                var fresh = InitialCentre(s);
                // Unseen stones are skipped unless one reveal condition holds. Stones already seen
                // are always processed.
                if ((!zones.TryGetValue(id, out var known) || !known.Seen))
                {
                    // Measured to the initial wide centre, not the stone, so walking into the
                    // drawn circle is what reveals it.
                    bool Seen = Vector3.Distance(me, fresh) <= Wide * zoneMul;
                    bool inSight = sighted && dist <= RuneSightReveal * zoneMul;
                    if (dist > FoundDistance && !Seen && !inSight && !(corrupt && dist <= BlightReveal))
                        continue;
                }
                var z = Make(id, s);
                z.Crimson = corrupt;
                z.Temp = temps.Contains(s);
                // Corrupted stones get a 60 m circle 24 m off the stone, replacing any wider one.
                // Once Narrow takes it below 60 m this no longer resets it.
                if (corrupt && !z.Found && (!z.Seen || z.Radius > BlightRadius))
                {
                    z.Seen = true;
                    z.Inside = false;
                    z.Centre = Flat(s) + Dir(z.Angle) * 24f;
                    z.Radius = BlightRadius;
                    z.Snap();
                }
                z.Drained = Monoliths.Drained(p, z.Id);
                var field = z.Seen ? z.Centre : fresh;
                // Before a zone is seen its field is the initial centre. The area callback fires
                // on every scan while the player stays inside an unfound field.
                if (!z.Found && Vector3.Distance(me, field) <= z.Radius)
                    Hugin.OnMonolithArea(p);
                // Saving happens only on the first find, so standing next to a stone does not
                // rewrite custom data every scan.
                if (dist <= FoundDistance)
                {
                    bool first = !z.Found;
                    z.Found = z.Seen = true;
                    z.Centre = Flat(s);
                    z.Radius = Tight;
                    z.Snap();
                    if (first)
                        Save(p);
                }
                else
                {
                    // First sighting: the centre is the initial offset position. Radius is still
                    // the Wide value set at construction unless a load or import changed it.
                    if (!z.Seen)
                    {
                        z.Seen = true;
                        z.Centre = fresh;
                        z.Snap();
                        Save(p);
                    }
                    if (!z.Found)
                        Narrow(z, me);
                }
            }
        }

        // Кроме спотов карты — монолиты с рунами, стоящие вне них (ищутся только пока есть
        // живые порченые зоны, не чаще раза в 2 с).
        static List<Vector3> Stones()
        {
            // Rebuilt at most every 2 s. While any corrupted zone is live, each rune object more
            // than 5 m (squared 25) from every map spot becomes a temporary stone. Temporary zones
            // whose stone vanished are removed. The returned list is shared and rebuilt on every
            // call.
            if (Time.time >= nextTemps)
            {
                nextTemps = Time.time + 2f;
                temps.Clear();
                if (CorruptZones.Live.Count > 0)
                    foreach (var r in UnityEngine.Object.FindObjectsByType<MonolithRunes>(FindObjectsSortMode.None))
                    {
                        if (r == null) continue;
                        var pos = r.transform.position;
                        bool spot = false;
                        foreach (var s in spots)
                            if ((Flat(s) - Flat(pos)).sqrMagnitude < 25f) { spot = true; break; }
                        if (!spot) temps.Add(pos);
                    }
                List<string> drop = null;
                foreach (var kv in zones)
                    if (kv.Value.Temp && !temps.Contains(kv.Value.Stone))
                        (drop ??= new List<string>()).Add(kv.Key);
                if (drop != null)
                    foreach (var id in drop)
                        zones.Remove(id);
            }
            stones.Clear();
            stones.AddRange(spots);
            stones.AddRange(temps);
            return stones;
        }
        static readonly List<Vector3> stones = new();
        static readonly HashSet<Vector3> temps = new();
        static float nextTemps;

        /// <summary>
        /// 288 m from the stone in the id's fixed direction. That is well inside the 0.9 × 640 =
        /// 576 m clamp, so the stone sits inside the first wide circle.
        /// </summary>
        public static Vector3 InitialCentre(Vector3 stone)
            => Flat(stone) + Dir(AngleOf(Monoliths.KeyAt(stone))) * 288f;
        /// <summary>
        /// True when the start point is at least Wide + buffer from the initial centre; with the
        /// default buffer that is 840 m.
        /// </summary>
        public static bool ClearsStart(Vector3 stone, Vector3 start, float buffer = 200f)
            => Vector3.Distance(InitialCentre(stone), Flat(start)) >= Wide + buffer;

        /// <summary>
        /// Low 16 bits of the stable hash mapped onto 0..2π; for example 0x8000 gives about π.
        /// </summary>
        static float AngleOf(string id)
            => (id.GetStableHashCode() & 0xFFFF) / 65535f * Mathf.PI * 2f;
        static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
        /// <summary>
        /// Angle 0 points along +z and π/2 along +x.
        /// </summary>
        static Vector3 Dir(float angle) => new(Mathf.Sin(angle), 0f, Mathf.Cos(angle));

        /// <summary>
        /// Shrinks an unfound zone as the player approaches its stone. On entry it stores the
        /// circle, the distance to the stone and an anchor near the stone. Later, f =
        /// smoothstep(dist / entry distance) scales the radius and slides the centre from the
        /// anchor (f = 0) to the entry centre (f = 1). Example: entered a 640 m circle at 400 m,
        /// now 200 m away: k = 0.5, f = 0.5, radius 320. At 40 m, f ≈ 0.028, so 17.9 is raised to
        /// the 40 m floor.
        /// </summary>
        static void Narrow(Zone z, Vector3 me)
        {
            if (Vector3.Distance(me, z.Centre) > z.Radius)
            {
                z.Inside = false;   // вернулся во внешнее — следующий заход возьмёт новый ориентир
                return;
            }
            var flat = Flat(z.Stone);
            float dist = Vector3.Distance(me, flat);
            if (!z.Inside)
            {
                z.Inside = true;
                z.EnterCentre = z.Centre;
                z.EnterRadius = z.Radius;
                // Floored at 1 m to avoid dividing by zero when entry happens on the stone itself.
                z.EnterDist = Mathf.Max(dist, 1f);
                // The anchor sits 30 % of the entry radius from the stone, at the zone's angle
                // plus a fixed offset.
                z.Anchor = flat + Dir(z.Angle + 1.1623893f) * (z.EnterRadius * 0.3f);
            }
            float k = Mathf.Clamp01(dist / z.EnterDist);
            float f = k * k * (3 - 2 * k);
            float r = Mathf.Max(z.EnterRadius * f, Tight);
            // The radius only ever shrinks. Backing away keeps the smaller circle rather than
            // growing it back.
            if (r >= z.Radius)
                return;
            var bas = z.Anchor + (z.EnterCentre - z.Anchor) * f;
            var t = bas - flat;
            float cap = r * 0.9f;
            // The same 90 % rule as Hold, applied to the logical centre.
            if (t.magnitude > cap)
                bas = flat + t.normalized * cap;
            z.Radius = r;
            z.Centre = bas;
        }

        /// <summary>
        /// Distance from the stone to the edge of the circle (centre, radius), measured along the
        /// line from the stone toward the player.
        /// </summary>
        public static float EdgeFrom(Vector3 stone, Vector3 player, Vector3 centre, float radius)
        {
            var s = Flat(stone);
            var d = (Flat(player) - s).normalized;
            var o = s - Flat(centre);
            float b = Vector3.Dot(d, o);
            float c = o.sqrMagnitude - radius * radius;
            return -b + Mathf.Sqrt(Mathf.Max(0f, b * b - c));
        }

        /// <summary>
        /// Runs <see cref="Narrow"/> on a throwaway zone (stone, centre, radius) for each point of
        /// a walk and returns the radius after every step.
        /// </summary>
        public static float[] TestWalk(Vector3 stone, Vector3 centre, float radius, Vector3[] walk)
        {
            // The zone starts with Inside false, so the first walk point inside the circle takes
            // the entry snapshot. Narrow flattens the stone itself.
            var z = new Zone { Id = "test", Stone = stone, Centre = Flat(centre), Radius = radius };
            var radii = new float[walk.Length];
            for (int i = 0; i < walk.Length; i++)
            {
                Narrow(z, Flat(walk[i]));
                radii[i] = z.Radius;
            }
            return radii;
        }

        // Переключатель «Show rune monoliths» над ванильным «Show public position»: копия его
        // строки и подложки, поднятая на две строки.
        static Toggle flag;
        static GameObject plateCopy;
        static float rowRise;

        /// <summary>
        /// Builds, once, a copy of the public-position toggle and its backing plate two rows above
        /// the original. On every call it re-aligns both to the source, keeps them active and
        /// clickable, and syncs isOn with the ShowMonolithZones config.
        /// </summary>
        static void Flag(Minimap map)
        {
            if (flag != null && rowRise > 0f)
            {
                var rt = (RectTransform)flag.transform;
                var src = map.m_publicPosition != null ? (RectTransform)map.m_publicPosition.transform : null;
                if (src != null)
                {
                    var want = src.anchoredPosition + new Vector2(0f, rowRise);
                    if (rt.anchoredPosition != want)
                        rt.anchoredPosition = want;
                    if (plateCopy != null)
                    {
                        var copyRt = (RectTransform)plateCopy.transform;
                        var plate = PlateOf(map.m_publicPosition);
                        if (plate != null)
                        {
                            var plateAt = plate.rectTransform.anchoredPosition + new Vector2(0f, rowRise);
                            if (copyRt.anchoredPosition != plateAt)
                                copyRt.anchoredPosition = plateAt;
                        }
                    }
                }
            }
            if (flag == null)
            {
                var source = map.m_publicPosition;
                if (source == null || source.transform.parent == null)
                    return;
                // The clone carries every component of the source; its label, localisation and
                // events are replaced below.
                var go = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent);
                go.name = "PT_ShowMonoliths";
                var rt = (RectTransform)go.transform;
                var srcRt = (RectTransform)source.transform;
                rt.anchorMin = srcRt.anchorMin;
                rt.anchorMax = srcRt.anchorMax;
                rt.pivot = srcRt.pivot;
                rt.sizeDelta = srcRt.sizeDelta;
                var plate = PlateOf(source);
                // The rise is two row heights, each including the 6-unit gap from RowHeight.
                float rise = RowHeight(srcRt, plate) * 2f;
                rowRise = rise;
                rt.anchoredPosition = srcRt.anchoredPosition + new Vector2(0f, rise);
                if (plate != null)
                {
                    var copy = UnityEngine.Object.Instantiate(plate.gameObject, plate.transform.parent);
                    copy.name = "PT_ShowMonoliths_Plate";
                    var copyRt = (RectTransform)copy.transform;
                    var plateRt = plate.rectTransform;
                    copyRt.anchorMin = plateRt.anchorMin;
                    copyRt.anchorMax = plateRt.anchorMax;
                    copyRt.pivot = plateRt.pivot;
                    copyRt.sizeDelta = plateRt.sizeDelta;
                    copyRt.offsetMin = plateRt.offsetMin;
                    copyRt.offsetMax = plateRt.offsetMax;
                    copyRt.anchoredPosition = plateRt.anchoredPosition + new Vector2(0f, rise);
                    copyRt.localScale = plateRt.localScale;
                    // The plate copy loses its text children so only the toggle's own label shows
                    // over it.
                    foreach (var text in copy.GetComponentsInChildren<TMP_Text>(true))
                        UnityEngine.Object.Destroy(text.gameObject);
                    // Removed by type name with DestroyImmediate so they are gone at once rather
                    // than at end of frame.
                    foreach (var part in copy.GetComponentsInChildren<Component>(true))
                        if (part != null && part.GetType().Name == "Localize")
                            UnityEngine.Object.DestroyImmediate(part);
                    // The plate copy does not catch clicks meant for the toggle.
                    foreach (var graphic in copy.GetComponentsInChildren<Graphic>(true))
                        graphic.raycastTarget = false;
                    // Takes the toggle's sibling index, so the plate is drawn before the toggle
                    // when they share a parent.
                    copyRt.SetSiblingIndex(rt.GetSiblingIndex());
                    plateCopy = copy;
                }
                // The clone's localisation components are removed immediately, before its label
                // text is set.
                foreach (var part in go.GetComponentsInChildren<Component>(true))
                    if (part != null && part.GetType().Name == "Localize")
                        UnityEngine.Object.DestroyImmediate(part);
                foreach (var text in go.GetComponentsInChildren<TMP_Text>(true))
                {
                    text.text = Localization.instance.Localize(L.Id("ui.monolith-zones.show-rune-monoliths", "Show rune monoliths"));
                    text.enableWordWrapping = false;
                    text.enableAutoSizing = true;
                    text.fontSizeMin = 10f;
                    // Auto-sizing may only shrink the label, down to 10, never enlarge it.
                    text.fontSizeMax = text.fontSize;
                }
                flag = go.GetComponent<Toggle>();
                if (flag == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return;
                }
                // A fresh event replaces the cloned one, so only the config listener added below
                // is attached.
                flag.onValueChanged = new Toggle.ToggleEvent();
                flag.isOn = Plugin.ShowMonolithZones?.Value ?? true;
                flag.onValueChanged.AddListener(on =>
                {
                    if (Plugin.ShowMonolithZones != null)
                        Plugin.ShowMonolithZones.Value = on;
                });
                var group = go.GetComponent<CanvasGroup>();
                if (group != null)
                {
                    group.interactable = true;
                    group.blocksRaycasts = true;
                    group.alpha = 1f;
                }
            }
            if (!flag.gameObject.activeSelf)
                flag.gameObject.SetActive(true);
            if (plateCopy != null && !plateCopy.activeSelf)
                plateCopy.SetActive(true);
            if (!flag.enabled)
                flag.enabled = true;
            if (!flag.interactable)
                flag.interactable = true;
            var canvasGroup = flag.GetComponent<CanvasGroup>();
            if (canvasGroup != null && (!canvasGroup.interactable || !canvasGroup.blocksRaycasts || canvasGroup.alpha < 1f))
            {
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                canvasGroup.alpha = 1f;
            }
            if (flag.targetGraphic != null && !flag.targetGraphic.raycastTarget)
                flag.targetGraphic.raycastTarget = true;
            bool shown = Plugin.ShowMonolithZones?.Value ?? true;
            if (flag.isOn != shown)
                flag.isOn = shown;
        }

        /// <summary>
        /// Row height is the larger of toggle and plate height. A height under 1 falls back to the
        /// toggle's size delta, then to 28; 6 is added for spacing. Example: all zero gives 34, so
        /// the rise is 68.
        /// </summary>
        static float RowHeight(RectTransform toggle, Image plate)
        {
            float h = toggle != null ? toggle.rect.height : 0f;
            if (plate != null)
                h = Mathf.Max(h, plate.rectTransform.rect.height);
            if (h < 1f && toggle != null)
                h = Mathf.Abs(toggle.sizeDelta.y);
            if (h < 1f)
                h = 28f;
            return h + 6f;
        }

        /// <summary>
        /// Picks the first sibling image with a sprite that is at least 80 % as wide as the toggle
        /// and vertically within one scaled toggle height. Otherwise it uses the parent's own
        /// image, or returns null.
        /// </summary>
        static Image PlateOf(Toggle src)
        {
            var parent = src.transform.parent;
            var rt = (RectTransform)src.transform;
            foreach (Transform child in parent)
            {
                if (child == src.transform)
                    continue;
                var image = child.GetComponent<Image>();
                if (image == null || image.sprite == null)
                    continue;
                var imageRt = image.rectTransform;
                if (imageRt.rect.width < rt.rect.width * 0.8f)
                    continue;
                if (Mathf.Abs(imageRt.position.y - rt.position.y) > rt.rect.height * rt.lossyScale.y)
                    continue;
                return image;
            }
            var own = parent.GetComponent<Image>();
            return own != null && own.sprite != null ? own : null;
        }

        /// <summary>
        /// One set of layers for the large map and one for the small map; the blight sets draw
        /// crimson zones.
        /// </summary>
        static MonolithZoneField bigField, smallField, bigBlight, smallBlight;
        static MonolithZoneRim bigRim, smallRim, bigBlightRim, smallBlightRim;
        static MonolithZoneRunes bigRunes, smallRunes, bigBlightRunes, smallBlightRunes;

        /// <summary>
        /// Reuses the existing field while it is still parented to this root. Otherwise it destroys
        /// the old field, rim and runes and builds a new trio wired to each other.
        /// </summary>
        static MonolithZoneField Field(ref MonolithZoneField kept, ref MonolithZoneRim rim,
            ref MonolithZoneRunes runes, RectTransform parent, bool crimson = false)
        {
            if (kept != null && kept.transform.parent == parent)
                return kept;
            if (kept != null) UnityEngine.Object.Destroy(kept.gameObject);
            if (rim != null) UnityEngine.Object.Destroy(rim.gameObject);
            if (runes != null) UnityEngine.Object.Destroy(runes.gameObject);
            kept = Layer<MonolithZoneField>(parent, "MonolithZones");
            rim = Layer<MonolithZoneRim>(parent, "MonolithZoneRim");
            runes = Layer<MonolithZoneRunes>(parent, "MonolithZoneRunes");
            rim.Field = kept;
            runes.Field = kept;
            kept.Crimson = crimson;
            kept.Rim = rim;
            kept.Runes = runes;
            return kept;
        }

        /// <summary>
        /// A full-stretch child moved to the front of the sibling list so it draws beneath existing
        /// pins. Each new layer goes first, so within one trio the runes end up lowest.
        /// </summary>
        static T Layer<T>(RectTransform parent, string name) where T : MaskableGraphic
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.SetAsFirstSibling();
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Zones fade with distance outside their edge: 1 inside, falling linearly to 0.16 at 1200
        /// m out. Example: 600 m outside gives 0.58.
        /// </summary>
        const float FadeSpan = 1200f;
        const float FarInk = 0.16f;

        static float Nearness(Vector3 me, Zone z)
        {
            float outside = Vector3.Distance(Flat(me), Flat(z.Shown)) - z.ShownRadius;
            return outside <= 0 ? 1f : Mathf.Lerp(1f, FarInk, Mathf.Clamp01(outside / FadeSpan));
        }

        static float bigScale = -1f, smallScale = -1f;
        static Vector2 bigAt, smallAt;

        /// <summary>
        /// Detects pan or zoom by mapping the world origin and a point 1000 m along x to GUI space.
        /// The first call always reports movement because lastScale starts at −1.
        /// </summary>
        static bool ViewMoved(Minimap map, RawImage image, ref Vector2 lastAt, ref float lastScale)
        {
            map.WorldToMapPoint(Vector3.zero, out float x, out float y);
            var at = map.MapPointToLocalGuiPos(x, y, image);
            map.WorldToMapPoint(new Vector3(1000f, 0f, 0f), out float x2, out float y2);
            float scale = Vector2.Distance(at, map.MapPointToLocalGuiPos(x2, y2, image));
            bool moved = lastScale < 0 || (at - lastAt).sqrMagnitude > 0.01f || Mathf.Abs(scale - lastScale) > 0.01f;
            lastAt = at; lastScale = scale;
            return moved;
        }

        /// <summary>
        /// Rebuilds the field's spot list in GUI coordinates relative to the image centre. Each
        /// radius is measured by mapping a point ShownRadius to the east.
        /// </summary>
        static void Fill(Minimap map, MonolithZoneField field, RawImage image)
        {
            var me = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            var rect = image.rectTransform.rect;
            var center = new Vector2(rect.width, rect.height) * 0.5f;
            if (!field.gameObject.activeSelf)
                field.gameObject.SetActive(true);
            field.Spots.Clear();
            foreach (var e in zones.Values)
            {
                // Found zones, zones with no known stone, and zones of the other colour class are
                // left to the other field.
                if (e.Found || e.Stone == Vector3.zero || e.Crimson != field.Crimson)
                    continue;
                var pos = e.Shown;
                map.WorldToMapPoint(pos, out float mx, out float my);
                var at = map.MapPointToLocalGuiPos(mx, my, image) - center;
                map.WorldToMapPoint(pos + (Vector3.right * e.ShownRadius), out float ex, out float ey);
                float radius = Vector2.Distance(at, map.MapPointToLocalGuiPos(ex, ey, image) - center);
                // Zones under 2 pixels across, or entirely outside the image, are culled.
                if (radius < 2f || Mathf.Abs(at.x) > center.x + radius || Mathf.Abs(at.y) > center.y + radius)
                    continue;
                field.Spots.Add(new MonolithZoneField.Spot { At = at, R = radius, Phase = e.Phase, Drained = e.Drained, Near = Nearness(me, e) });
            }
            // Marks the mesh dirty so the graphic rebuilds from the new spot list.
            field.SetVerticesDirty();
            field.Echo(true);
        }

        static void Hide(MonolithZoneField field)
        {
            if (field == null)
                return;
            if (field.gameObject.activeSelf)
                field.gameObject.SetActive(false);
            field.Echo(false);
        }

        /// <summary>
        /// When the scene is torn down, all zone state and the player/world binding are dropped, so
        /// the next world starts by loading.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class WorldGone
        {
            static void Prefix()
            {
                Forget();
                bound = null;
                boundWorld = 0;
                empty = false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        static class Minimap_Update
        {
            static void Postfix(Minimap __instance) => Tick(__instance);
        }

        static bool empty;

        /// <summary>
        /// Clears only in-memory state and pins. Saved custom data is untouched, and resetting
        /// loaded makes the next caller read it back.
        /// </summary>
        public static void Forget()
        {
            ClearMarkers(markerMap);
            zones.Clear(); spots = null; layoutStamp = null; loaded = false;
            if (bigField != null) bigField.Spots.Clear();
            if (smallField != null) smallField.Spots.Clear();
        }

        static float nextCensus;

        /// <summary>
        /// Binding is keyed on both the player object and the world seed. A change in either
        /// forgets everything so zones never leak between characters or worlds.
        /// </summary>
        static void Bind(Player p)
        {
            int world = ZNet.World != null ? ZNet.World.m_seed : 0;
            if (bound == p && boundWorld == world)
                return;
            Forget();
            bound = p; boundWorld = world;
        }

        /// <summary>
        /// loaded is set first, so a player with no saved data is not re-checked every frame.
        /// </summary>
        static void Load(Player p)
        {
            loaded = true;
            if (p?.m_customData == null || !p.m_customData.TryGetValue(SaveKey, out var raw) || string.IsNullOrEmpty(raw))
                return;
            Take(raw);
        }

        const string SaveKey = "pt.mono.zone";
        static Player bound;
        static int boundWorld;

        /// <summary>
        /// Returns the same string that Save writes, loading first if needed.
        /// </summary>
        public static string Export()
        {
            var p = Player.m_localPlayer;
            if (p == null) return "";
            if (!loaded) Load(p);
            return Line();
        }

        /// <summary>
        /// Merges zones from an external string. Only ids on this world's map are kept, and the
        /// result is saved only if something changed.
        /// </summary>
        public static int Import(string raw)
        {
            var p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(raw)) return 0;
            if (!loaded) Load(p);
            int taken = Take(raw, false);
            if (taken > 0)
            {
                Save(p);
                if (markerMap != null) markerMap.m_pinUpdateRequired = true;
            }
            return taken;
        }

        /// <summary>
        /// Parses "id:radius:x:z:found" entries separated by ';'. A radius may only shrink a zone,
        /// and the centre is replaced only when shrinking or when none is set. Without coordinates
        /// and without a centre the zone stays unseen. Example: "abc:120:10:20:0" on a new zone
        /// sets radius 120 and centre (10,0,20) and counts 1. Processing stops after 4096 entries.
        /// </summary>
        static int Take(string raw, bool mine = true)
        {
            int taken = 0, safety = 0;
            HashSet<string> known = null;
            // For imports, ids are checked against the current world's map spots. If no spots are
            // known, every id is accepted.
            if (!mine)
            {
                if (spots == null) spots = MonolithPrefab.MapSpots(Monoliths.InWorld);
                if (spots != null && spots.Length > 0)
                {
                    known = new HashSet<string>();
                    foreach (var pos in spots)
                        known.Add(Monoliths.KeyAt(pos));
                }
            }
            foreach (var entry in (raw ?? "").Split(';'))
            {
                if (++safety > 4096) break;
                var bits = entry.Split(':');
                if (bits.Length < 2 || !Num(bits[1], out float radius))
                    continue;
                if (known != null && !known.Contains(bits[0]))
                    continue;
                // Entries carry no stone position; Scan's call to Make fills it in later.
                var z = Make(bits[0], Vector3.zero);
                bool tight = radius < z.Radius - 0.01f;
                if (tight)
                    z.Radius = radius;
                z.Seen = true;
                if (bits.Length >= 4 && Num(bits[2], out float x) && Num(bits[3], out float y))
                {
                    if (tight || z.Centre == Vector3.zero)
                        z.Centre = new Vector3(x, 0f, y);
                }
                else if (z.Centre == Vector3.zero)
                    z.Seen = false;
                // A fifth field is the explicit found flag. Older short entries count as found
                // when their radius is within 0.5 of Tight.
                bool found = bits.Length >= 5 ? bits[4] == "1" : radius <= Tight + 0.5f;
                bool promotes = false;
                if (found && !z.Found)
                {
                    z.Found = true;
                    promotes = true;
                }
                if (tight)
                    promotes = true;
                // Only entries that tightened or newly found a zone are counted and snapped.
                if (promotes)
                {
                    z.Snap();
                    taken++;
                }
            }
            return taken;
        }

        /// <summary>
        /// Always parses with invariant culture, matching N, so saves read back the same under any
        /// locale.
        /// </summary>
        static bool Num(string s, out float v)
            => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        static void Save(Player p)
        {
            if (p?.m_customData == null) return;
            p.m_customData[SaveKey] = Line();
        }

        /// <summary>
        /// Serialises every non-temporary zone; temporary zones come from live scene objects and
        /// are rebuilt by scanning.
        /// </summary>
        static string Line()
        {
            var sb = new StringBuilder();
            foreach (var z in zones.Values)
            {
                if (z.Temp) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(z.Id).Append(':')
                  .Append(N(z.Radius)).Append(':')
                  .Append(N(z.Centre.x)).Append(':')
                  .Append(N(z.Centre.z)).Append(':')
                  .Append(z.Found ? '1' : '0');
            }
            return sb.ToString();
        }

        /// <summary>
        /// At most one decimal, invariant culture; for example 320 becomes "320" and 17.92 becomes
        /// "17.9".
        /// </summary>
        static string N(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the zone for an id, creating it on first use. A real stone position overwrites
        /// the stored one, and the first known position snaps the display so it does not slide in
        /// from the origin.
        /// </summary>
        static Zone Make(string id, Vector3 stone)
        {
            if (zones.TryGetValue(id, out var z))
            {
                if (stone != Vector3.zero && z.Stone == Vector3.zero) { z.Stone = stone; z.Snap(); }
                else if (stone != Vector3.zero) z.Stone = stone;
                return z;
            }
            int h = id.GetStableHashCode();
            return zones[id] = new Zone
            {
                Id = id, Stone = stone, Angle = AngleOf(id),
                Phase = ((h >> 16) & 0xFF) / 255f,
            };
        }

        static bool Sighted => (Progress.Current?.Stats?.Get(Stat.RuneSight) ?? 0f) > 0f;
        /// <summary>
        /// With no config entry, zones are shown by default.
        /// </summary>
        static bool Visible => Plugin.ShowMonolithZones?.Value ?? true;
        static bool Trusted => ConfigSync.ServerModPresent;
        static bool warnedServerMissing;

        /// <summary>
        /// Per-frame driver. It binds and loads, runs Census and returns early if there are no
        /// stones. Then come the throttled scan and pin sync, easing of every zone, and a redraw of
        /// each open map when due, moved or newly shown. A save follows every 10 s.
        /// </summary>
        static void Tick(Minimap map)
        {
            var p = Player.m_localPlayer;
            if (map == null || p == null)
                return;
            Bind(p);
            if (!Visible)
            {
                Hide(bigField); Hide(smallField);
                Hide(bigBlight); Hide(smallBlight);
                // Turning zones off also removes pins, and they return on the next sync once
                // enabled.
                ClearMarkers(map);
                return;
            }
            if (!Trusted && !warnedServerMissing && Time.timeSinceLevelLoad >= 15f)
            {
                // 15 с: успевают догрузиться и сервер, и его конфиг.
                warnedServerMissing = true;
                Plugin.Log?.LogWarning("[Монолит] сервер не ответил Path of Selnotix: предполагаемые области не рисуются, "
                                       + "потому что без серверной DLL их камни не существуют. Найденные камни остаются. Установите ту же версию мода на хост/сервер.");
            }
            if (!loaded) Load(p);
            Census();
            if (empty) { Hide(bigField); Hide(smallField); Hide(bigBlight); Hide(smallBlight); ClearMarkers(map); return; }

            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.1f;
                Scan(p);
            }
            if (Time.time >= nextPins)
            {
                nextPins = Time.time + 0.35f;
                SyncMarkers(map, p);
            }

            // Unscaled delta keeps the easing running regardless of time scale.
            float dt = Time.unscaledDeltaTime;
            bool moving = false;
            foreach (var z in zones.Values)
                if (z.Settle(dt)) moving = true;
            bool big = map.m_largeRoot != null && map.m_largeRoot.activeSelf;
            bool small = map.m_smallRoot != null && map.m_smallRoot.activeSelf;
            // Redraws are capped near 12 per second unless some zone is still animating.
            bool due = Time.unscaledTime >= nextDraw || moving;
            if (due) nextDraw = Time.unscaledTime + 1f / 12f;

            if (big && map.m_pinRootLarge != null && map.m_mapImageLarge != null)
            {
                var field = Field(ref bigField, ref bigRim, ref bigRunes, map.m_pinRootLarge);
                var blight = Field(ref bigBlight, ref bigBlightRim, ref bigBlightRunes, map.m_pinRootLarge, true);
                // Panning or zooming forces a refill, because spot positions are in GUI
                // coordinates.
                bool grown = ViewMoved(map, map.m_mapImageLarge, ref bigAt, ref bigScale);
                if (due || grown || !field.gameObject.activeSelf) { Fill(map, field, map.m_mapImageLarge); Fill(map, blight, map.m_mapImageLarge); }
            }
            else { Hide(bigField); Hide(bigBlight); }

            if (small && map.m_pinRootSmall != null && map.m_mapImageSmall != null)
            {
                var field = Field(ref smallField, ref smallRim, ref smallRunes, map.m_pinRootSmall);
                var blight = Field(ref smallBlight, ref smallBlightRim, ref smallBlightRunes, map.m_pinRootSmall, true);
                bool grown = ViewMoved(map, map.m_mapImageSmall, ref smallAt, ref smallScale);
                if (due || grown || !field.gameObject.activeSelf) { Fill(map, field, map.m_mapImageSmall); Fill(map, blight, map.m_mapImageSmall); }
            }
            else { Hide(smallField); Hide(smallBlight); }

            // A periodic save catches changes made by Narrow, which does not save on its own.
            if (Time.time >= nextSave)
            {
                nextSave = Time.time + 10f;
                Save(p);
            }
        }
    }
}
