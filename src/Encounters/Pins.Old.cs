/*
 * Keeps map markers for encounters the local player has found, stored per world in the player's
 * custom data and drawn as minimap pins. Note, Drop and Import change the in-memory table. Save
 * then serializes the whole table, and Refresh rebuilds every pin from it. Each public entry calls
 * Load first, which rereads only when the world key changes. Pin icons are composed once per kind,
 * overlay and spent flag, then cached. Harmony patches redraw when the minimap starts, and carry
 * Halls markers in a tail appended after the vanilla shared-map bytes. That tail is read back only
 * when the vanilla part parses fully.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// Отметки находок на карте, сохраняются в персонаже по миру. Свежую находку показываем сразу
    /// и пишем в память; повторный заход отметку не дублирует.
    public static class Pins
    {
        /// <summary>
        /// Save and Load store these as integers, so member order is part of the saved format and
        /// reordering would relabel existing markers.
        /// </summary>
        public enum Kind { Ship, Halls, Gambler, Wanderer, Pedlar }

        /// Значок ставится поверх знака типа и показывает состояние находки. Внутриигровых иконок
        /// на состояния нет — это свои значки в бандле.
        public enum Overlay
        {
            /// <summary>
            /// None is 0, which is also what Load uses when a record has no seventh field or it
            /// does not parse; like Kind, the numeric values are persisted.
            /// </summary>
            None,
            SealClosed,
            Combat,
            SealOpen,
            Check,
            Bookmark,
            Tent,
            Hourglass,
        }

        /// <summary>
        /// One remembered find; Note mutates these objects in place, so the dictionary entry is the
        /// record itself.
        /// </summary>
        private sealed class Seen
        {
            public Kind Kind;
            public string Id;
            /// <summary>
            /// Only x and z are persisted, so after a reload or import y is 0; a first sighting in
            /// Note keeps the height it was given until then.
            /// </summary>
            public Vector3 Pos;            // только на этой машине
            /// <summary>
            /// A spent find is drawn with the dimmed icon variant.
            /// </summary>
            public bool Spent;
            public string Label;
            public Overlay Over;
        }

        /// То, что уходит с общей картой: id, точка без высоты и подпись. Id у находки один,
        /// поэтому дублей не будет.
        public struct Shared { public string Id; public Vector3 Pos; public string Label; }

        /// <summary>
        /// WorldKey appends the world UID, giving one custom-data entry per world.
        /// </summary>
        private const string Key = "pt.enc.seen.";   // наша запись на Customdata, к ванильным не мешается
        /// <summary>
        /// Keyed by find id; the single source Refresh draws from and Save writes out.
        /// </summary>
        private static readonly Dictionary<string, Seen> seen = new Dictionary<string, Seen>();
        /// <summary>
        /// Pins this class added, by id, so Clear can remove exactly these and no others.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> shown = new Dictionary<string, Minimap.PinData>();
        /// <summary>
        /// World key of the last load; setting it to null forces the next Load to reread even for
        /// the same world.
        /// </summary>
        private static string loadedFor;

        // на персонажа, по миру: в другом мире свои находки
        private static string WorldKey() => Key + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "0");

        // запись: «вид|id|x|z|добыт|подпись|значок;…». Подпись не содержит знаков ; |
        private static void Load()
        {
            // Without a local player there is no custom data to read, and the table is left as it
            // is.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            string wk = WorldKey();
            if (loadedFor == wk) return;                 // смена мира: первая же попытка после неё прогрузит
            loadedFor = wk;
            // Memory and pins are both cleared before reading, so markers from the previous world
            // disappear even when the new world has no entry.
            seen.Clear();
            Clear();
            string s;
            if (p.m_customData != null && p.m_customData.TryGetValue(wk, out s) && !string.IsNullOrEmpty(s))
            {
                // Records split on ';' and fields on '|'. For example "1|abc|120.5|-33|0|Gate|3"
                // becomes a Halls find "abc" at (120.5, 0, -33), not spent, labelled Gate, with
                // overlay SealOpen.
                foreach (string rec in s.Split(';'))
                {
                    string[] f = rec.Split('|');
                    int kindInt;
                    // Records with fewer than six fields or a non-numeric kind are skipped rather
                    // than failing the whole load.
                    if (f.Length < 6 || !int.TryParse(f[0], out kindInt)) continue;
                    int ov;
                    int ovVal = f.Length >= 7 && int.TryParse(f[6], out ov) ? ov : 0;
                    // A repeated id overwrites the earlier record, so the last one in the string
                    // wins.
                    seen[f[1]] = new Seen
                    {
                        Kind = (Kind)kindInt, Id = f[1],
                        Pos = new Vector3(F(f[2]), 0, F(f[3])),
                        Spent = f[4] == "1", Label = f[5],
                        Over = (Overlay)ovVal
                    };
                }
            }
            Refresh();
        }

        /// <summary>
        /// Invariant culture matches the format Save writes, so the decimal point parses the same
        /// under any system locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// The whole table is rewritten on every call, replacing this world's entry; nothing is
        /// appended.
        /// </summary>
        private static void Save()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (Seen s in seen.Values)
            {
                if (sb.Length > 0) sb.Append(';');
                // The "0.#" format keeps one decimal, so positions come back rounded to 0.1:
                // 120.46 is saved as "120.5" and 12.0 as "12".
                sb.Append((int)s.Kind).Append('|').Append(s.Id).Append('|')
                  .Append(s.Pos.x.ToString("0.#", CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Pos.z.ToString("0.#", CultureInfo.InvariantCulture)).Append('|')
                  .Append(s.Spent ? "1" : "0").Append('|')
                  .Append((s.Label ?? "").Replace("|", "/").Replace(";", ",")).Append('|')
                  .Append((int)s.Over);
            }
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            p.m_customData[WorldKey()] = sb.ToString();
        }

        /// <summary>
        /// With no minimap the tracked pins are just forgotten; Refresh will add fresh ones later.
        /// </summary>
        private static void Clear()
        {
            Minimap m = Minimap.instance;
            if (m != null)
                foreach (Minimap.PinData pd in shown.Values) m.RemovePin(pd);
            shown.Clear();
        }

        /// Отметить, обновить или снять отметку: remove — находку убрали, значок долой.
        public static void Note(Kind kind, string id, Vector3 pos, float distance, string label, bool spent,
                                bool remove = false, Overlay over = Overlay.None, bool move = false)
        {
            // An empty id or a missing player makes the call a no-op.
            Player p = Player.m_localPlayer;
            if (p == null || string.IsNullOrEmpty(id)) return;
            Load();
            Vector3 me = p.transform.position;
            // The height check comes before removal, so nothing is noted, changed or removed while
            // the player is up there.
            if (me.y > 3000) return;                      // в Чертогах свои встречи, наверх не манят
            bool had = seen.TryGetValue(id, out Seen prev);
            if (remove)
            {
                // Removing an unknown id does nothing and does not save.
                if (had) { seen.Remove(id); Save(); Refresh(); }
                return;
            }
            if (!had)
            {
                // Only a first sighting is gated by horizontal distance. With distance 50, a find
                // 60 m away is ignored and is recorded once a later call comes within 50; after
                // that, distance no longer matters.
                if (Utils.DistanceXZ(me, pos) > distance) return;   // далеко — в память ещё не пишем
                seen[id] = new Seen { Kind = kind, Id = id, Pos = pos, Spent = spent, Label = label, Over = over };
                Save();
                Refresh();
                return;
            }
            // move: отметка следует за находкой; сдвиг меньше полуметра её не двигает
            bool mv = move && Utils.DistanceXZ(prev.Pos, pos) > 0.5f;
            // Save and Refresh run only on a real change, so repeated identical calls neither
            // rewrite custom data nor rebuild pins; without move the marker stays where it was
            // first seen.
            if (prev.Spent != spent || prev.Label != label || prev.Over != over || mv)
            {
                prev.Spent = spent; prev.Label = label; prev.Over = over;
                if (mv) prev.Pos = new Vector3(pos.x, 0, pos.z);
                Save();
                Refresh();
            }
        }

        /// Снять все отметки этого вида, кроме keep.
        public static void Drop(Kind kind, string keep)
        {
            // Leaves at most one marker of the kind; a keep that matches no id removes every
            // marker of that kind.
            if (Player.m_localPlayer == null) return;
            Load();
            List<string> gone = new List<string>();
            foreach (Seen s in seen.Values) if (s.Kind == kind && s.Id != keep) gone.Add(s.Id);
            // If nothing matched, there is no save and no redraw.
            if (gone.Count == 0) return;
            foreach (string id in gone) seen.Remove(id);
            Save();
            Refresh();
        }

        /// Есть ли отметка и добыта ли находка.
        public static bool Has(string id, out bool spent)
        {
            // spent is false whenever the result is false.
            spent = false;
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(id)) return false;
            Load();
            if (!seen.TryGetValue(id, out Seen s)) return false;
            spent = s.Spent;
            return true;
        }

        /// Где стоит отметка находки.
        public static bool Where(string id, out Vector3 pos)
        {
            // pos stays zero for an unknown id; a known one may have y = 0.
            pos = Vector3.zero;
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(id)) return false;
            Load();
            if (!seen.TryGetValue(id, out Seen s)) return false;
            pos = s.Pos;
            return true;
        }

        /// Overlay по стадии корабля: 1 — бой, 2 и выше — открытая печать, иначе — закрытая;
        /// на стадии 4 отметка снимается.
        public static void Ship(BurialShip ship)
        {
            // State 0 or any negative value gives SealClosed, 1 gives Combat, and 2 or 3 gives
            // SealOpen. State 4 also computes SealOpen but passes remove, so the marker is
            // dropped. The discovery radius comes from the "ship.discover" tunable, and the marker
            // is never flagged spent here.
            if (ship == null) return;
            int st = ship.StateNow;
            Overlay ov = st == 1 ? Overlay.Combat : st >= 2 ? Overlay.SealOpen : Overlay.SealClosed;
            Note(Kind.Ship, ship.Id, ship.transform.position, Tunables.Of("ship.discover"),
                 BurialShip.CargoName(ship.Kind), false, st == 4, ov);
        }

        /// Перерисовать знаки и иконки по текущему состоянию — в том числе после
        /// готовности бандла с иконками (первая отрисовка карты может быть чуть раньше).
        public static void Refresh()
        {
            // Rebuilds every pin from scratch rather than patching; with no minimap it does
            // nothing, and the minimap Start patch redraws later.
            Minimap m = Minimap.instance;
            if (m == null) return;
            Clear();
            foreach (Seen s in seen.Values)
            {
                Minimap.PinData pd = m.AddPin(s.Pos, Minimap.PinType.Icon3, s.Label ?? "", false, false);
                Sprite icon = Icon(s.Kind, s.Over, s.Spent);
                if (icon != null) pd.m_icon = icon;        // иконки нет — остаётся стандартный значок
                // Keyed by id so the next Clear can remove this pin.
                shown[s.Id] = pd;
            }
        }

        /// <summary>
        /// Gambler, and any kind without its own case, falls through to the default key.
        /// </summary>
        private static string BaseKey(Kind k)
        {
            switch (k)
            {
                case Kind.Pedlar: return "map:enc-sigrid";
                case Kind.Wanderer: return "map:enc-wanderer";
                case Kind.Halls: return "map:enc-halls";
                case Kind.Ship: return "map:enc-ship";
                default: return "map:enc-ragn";
            }
        }

        /// <summary>
        /// None and any unlisted value map to null, meaning no overlay is drawn.
        /// </summary>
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
                default: return null;
            }
        }

        /// <summary>
        /// Never evicted; once an entry exists for a combination, the sprite is reused on every
        /// Refresh.
        /// </summary>
        private static readonly Dictionary<string, Sprite> composed = new Dictionary<string, Sprite>();

        /// Значок отметки = знак типа + маленький значок состояния в углу. Свой спрайт делаем сами:
        /// иконку знака не трогаем — ею же пользуются и другие значки.
        private static Sprite Icon(Kind k, Overlay o, bool dim)
        {
            // For example, a spent Halls find with SealOpen gives "1/3/True".
            string key = ((int)k) + "/" + ((int)o) + "/" + dim;
            // The s != null check also rejects a destroyed sprite, so it is rebuilt.
            if (composed.TryGetValue(key, out Sprite s) && s != null) return s;
            Sprite b = PassiveTree.UI.IconRegistry.Maybe(BaseKey(k));
            // A missing base icon is not cached, so a later Refresh tries again once the bundle is
            // ready.
            if (b == null) return null;
            string ok = OverKey(o);
            Sprite ov = ok == null ? null : PassiveTree.UI.IconRegistry.Maybe(ok);
            // With no overlay and no dimming, the base sprite is shared directly and no texture is
            // created.
            if (ov == null && !dim) { composed[key] = b; return b; }
            Sprite made = Compose(b, ov, dim);
            composed[key] = made != null ? made : b;          // не удалось — голый знак лучше пустоты
            return composed[key];
        }

        /// <summary>
        /// Copies the base sprite's pixels, optionally dims them, then paints the overlay into a
        /// square half the width at the top-right corner.
        /// </summary>
        private static Sprite Compose(Sprite b, Sprite ov, bool dim)
        {
            try
            {
                // Sprites can come from an atlas, so only the sprite's own rectangle is read
                // below.
                Texture2D bt = Readable(b.texture);
                Rect br = b.textureRect;
                int W = Mathf.RoundToInt(br.width), H = Mathf.RoundToInt(br.height);
                Color[] px = bt.GetPixels(Mathf.RoundToInt(br.x), Mathf.RoundToInt(br.y), W, H);
                if (dim)
                {
                    // добыт/разорён: та же картинка, серее и темнее
                    for (int i = 0; i < px.Length; i++)
                    {
                        Color c = px[i];
                        // Each channel moves 60% toward the average, then is scaled by 0.7 while
                        // alpha is kept. Pure red (1,0,0) has average 0.333, so r = 0.6 × 0.7 =
                        // 0.42, and g and b = 0.2 × 0.7 = 0.14.
                        float lum = (c.r + c.g + c.b) / 3f;
                        px[i] = new Color(Mathf.Lerp(c.r, lum, 0.6f) * 0.7f, Mathf.Lerp(c.g, lum, 0.6f) * 0.7f,
                            Mathf.Lerp(c.b, lum, 0.6f) * 0.7f, c.a);
                    }
                }
                if (ov != null)
                {
                    Texture2D ot = Readable(ov.texture);
                    Rect orr = ov.textureRect;
                    int sz = Mathf.RoundToInt(W * 0.5f);
                    // Texture y grows upward, so H − sz is the top edge. With a 64×64 base, sz is
                    // 32 and the overlay fills x and y 32..63.
                    int ox = W - sz, oy = H - sz;           // угол — верх
                    for (int y = 0; y < sz; y++)
                        for (int x = 0; x < sz; x++)
                        {
                            // Samples the overlay bilinearly at pixel centres of its own atlas
                            // rectangle, normalised by the texture size, so an overlay of any size
                            // scales to sz.
                            Color o = ot.GetPixelBilinear((orr.x + (x + 0.5f) / sz * orr.width) / ot.width,
                                (orr.y + (y + 0.5f) / sz * orr.height) / ot.height);
                            // Near-transparent overlay pixels are skipped so the base shows
                            // through unchanged.
                            if (o.a <= 0.01f) continue;
                            int i = (oy + y) * W + ox + x;
                            Color c = px[i];
                            // Colour is blended by overlay alpha over the base, and the result
                            // keeps the larger of the two alphas.
                            px[i] = new Color(o.r * o.a + c.r * (1 - o.a), o.g * o.a + c.g * (1 - o.a),
                                o.b * o.a + c.b * (1 - o.a), Mathf.Max(c.a, o.a));
                        }
                }
                // A new texture without mipmaps backs the sprite, which gets a centre pivot and
                // 100 pixels per unit.
                Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels(px);
                t.Apply();
                return Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception ex)
            {
                // Returns null, and Icon then caches the bare base sprite for this combination.
                LogOnce.Say("[Встречи]", "значок отметки: " + ex.Message, true);
                return null;
            }
        }

        // спрайт в атласе может лежать в текстуре, которая не readable — читаем через копию рендер-текстурой
        private static Texture2D Readable(Texture2D t)
        {
            // Readable textures are returned as they are. Otherwise the texture is blitted into a
            // temporary render texture and read back into a new texture. The previously active
            // render texture is restored before the temporary one is released.
            if (t.isReadable) return t;
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(t, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        // с общей картой уходят только отметки Чертогов
        private static bool Travels(Kind k) => k == Kind.Halls;

        // ---- общая карта между своими -------------------------------------------------------------
        // Ванильная общая карта несёт только исследованные клетки и пины. Наши отметки дописываем
        // хвостом после ванильного блока; при чтении хвост разбираем, только если ванильная часть
        // разобралась целиком.
        //
        // Формат хвоста: [ярлык][число][id, x, z, подпись]…
        private const string TailMark = "PoVEncPins1";

        /// Пройти по ванильной карте, не разбирая пинов. false — байты не карта / формат иной.
        private static bool SkipVanilla(ZPackage pkg)
        {
            // Reads and discards, in order: the format, the explored-cell count and that many
            // bools, then the pin count and each pin's fields. Format 3 adds one string per pin.
            // On success the package position sits where the tail starts.
            int format = pkg.ReadInt();
            if (format < 2 || format > 3) return false;
            int png = pkg.ReadInt();
            // The cell count is capped at 8 × 1024 × 1024 = 8,388,608 and the pin count at 20000;
            // any count outside these bounds is treated as foreign data.
            if (png < 0 || png > 8 * 1024 * 1024) return false;
            for (int i = 0; i < png; i++) pkg.ReadBool();      // исследованные клетки
            int count = pkg.ReadInt();
            if (count < 0 || count > 20000) return false;
            for (int n = 0; n < count; n++)
            {
                pkg.ReadLong(); pkg.ReadString(); pkg.ReadVector3(); pkg.ReadInt(); pkg.ReadBool();
                if (format >= 3) pkg.ReadString();
            }
            return true;
        }

        public static List<Shared> ReadTail(ZPackage pkg)
        {
            List<Shared> outList = new List<Shared>();
            try
            {
                // Nothing after the vanilla block means no tail.
                if (pkg == null || pkg.GetPos() >= pkg.Size()) return outList;
                if (pkg.ReadString() != TailMark) return outList;
                int n = pkg.ReadInt();
                // The count is capped at 4000 entries before anything is read.
                if (n < 0 || n > 4000) return outList;
                for (int i = 0; i < n; i++)
                {
                    Shared s = new Shared { Id = pkg.ReadString(),
                                            Pos = new Vector3(pkg.ReadSingle(), 0, pkg.ReadSingle()),
                                            Label = pkg.ReadString() };
                    // Entries with an empty id or an id over 64 characters are dropped, but their
                    // fields are still consumed, so the entries after them stay aligned.
                    if (!string.IsNullOrEmpty(s.Id) && s.Id.Length <= 64) outList.Add(s);
                }
            }
            catch
            {
                // старый хвост или чужой формат — на чтение не жалуемся
            }
            // After an exception, the entries read before it are still returned.
            return outList;
        }

        /// Хвост из байт общей карты; пусто, если ванильная часть не разобралась.
        public static List<Shared> TailOf(byte[] data)
        {
            if (data == null || data.Length == 0) return new List<Shared>();
            try
            {
                ZPackage pkg = new ZPackage(data);
                // Only after SkipVanilla succeeds is the position known to be at the tail.
                return SkipVanilla(pkg) ? ReadTail(pkg) : new List<Shared>();
            }
            catch { return new List<Shared>(); }
        }

        /// <summary>
        /// Mirrors ReadTail: marker, count, then id, x, z and label per entry, with y dropped. The
        /// input is materialised first so the count can be written ahead of the entries.
        /// </summary>
        public static void WriteTail(ZPackage pkg, IEnumerable<Shared> marks)
        {
            List<Shared> list = new List<Shared>(marks);
            pkg.Write(TailMark);
            pkg.Write(list.Count);
            foreach (Shared m in list)
            {
                pkg.Write(m.Id);
                pkg.Write(m.Pos.x);
                pkg.Write(m.Pos.z);
                pkg.Write(m.Label ?? "");
            }
        }

        /// Дедуп по id; при споре побеждает первый, пустую подпись дополняет второй.
        public static List<Shared> Merge(IEnumerable<Shared> a, IEnumerable<Shared> b)
        {
            // If a has X with an empty label and b has X labelled "Gate", the result keeps a's
            // position for X with label "Gate".
            Dictionary<string, Shared> by = new Dictionary<string, Shared>();
            foreach (Shared m in a)
                if (!string.IsNullOrEmpty(m.Id)) by[m.Id] = m;
            foreach (Shared m in b)
            {
                if (string.IsNullOrEmpty(m.Id)) continue;
                if (!by.TryGetValue(m.Id, out Shared ex)) by[m.Id] = m;
                else if (string.IsNullOrEmpty(ex.Label) && !string.IsNullOrEmpty(m.Label))
                    by[m.Id] = new Shared { Id = m.Id, Pos = ex.Pos, Label = m.Label };
            }
            return new List<Shared>(by.Values);
        }

        /// <summary>
        /// Only kinds for which Travels is true are shared, so Halls markers alone leave this
        /// machine.
        /// </summary>
        public static List<Shared> Mine()
        {
            List<Shared> outList = new List<Shared>();
            if (Player.m_localPlayer == null) return outList;
            Load();
            foreach (Seen s in seen.Values)
                if (Travels(s.Kind))
                    outList.Add(new Shared { Id = s.Id, Pos = s.Pos, Label = s.Label ?? "" });
            return outList;
        }

        /// Пришедшие отметки ложатся в память как отметки Чертогов; уже известные не трогаем.
        public static int Import(IEnumerable<Shared> marks)
        {
            // Imports skip the distance and height checks in Note, so they appear wherever they
            // were placed, unspent and without an overlay.
            if (Player.m_localPlayer == null) return 0;
            Load();
            int added = 0;
            foreach (Shared m in marks)
            {
                if (string.IsNullOrEmpty(m.Id) || seen.ContainsKey(m.Id)) continue;
                seen[m.Id] = new Seen { Kind = Kind.Halls, Id = m.Id,
                                        Pos = new Vector3(m.Pos.x, 0, m.Pos.z), Spent = false,
                                        Label = m.Label ?? "", Over = Overlay.None };
                added++;
            }
            // Save, redraw and log happen only when at least one id was new.
            if (added > 0) { Save(); Refresh(); Plugin.Log?.LogInfo($"[Встречи] с общей карты пришли отметки Чертогов: {added}"); }
            return added;
        }

        /// Ванильная карта запускается: перечитываем память и рисуем заново.
        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class OnMap
        {
            /// <summary>
            /// shown is cleared without removing pins, so Load's Clear calls RemovePin on none of
            /// the earlier pins. The explicit Refresh draws the table even when Load returned early
            /// for lack of a player.
            /// </summary>
            private static void Postfix()
            {
                loadedFor = null;
                shown.Clear();
                Load();
                Refresh();
            }
        }

        // общая карта: дописываем хвост (свои отметки вместе с теми, что уже были в старой карте)
        // после ванильного блока, а при чтении забираем чужие отметки из хвоста.
        [HarmonyPatch(typeof(Minimap), "GetSharedMapData")]
        private static class ShareOut
        {
            /// <summary>
            /// Tail markers already in the old map come first, so they win over local ones in
            /// Merge. If nothing needs sending, or on error, the vanilla bytes are left unchanged.
            /// </summary>
            private static void Postfix(byte[] oldMapData, ref byte[] __result)
            {
                try
                {
                    if (__result == null || Player.m_localPlayer == null) return;
                    List<Shared> send = Merge(TailOf(oldMapData), Mine());
                    if (send.Count == 0) return;
                    ZPackage tail = new ZPackage();
                    WriteTail(tail, send);
                    byte[] tb = tail.GetArray();
                    byte[] all = new byte[__result.Length + tb.Length];
                    Buffer.BlockCopy(__result, 0, all, 0, __result.Length);
                    Buffer.BlockCopy(tb, 0, all, __result.Length, tb.Length);
                    __result = all;
                }
                catch (Exception ex) { LogOnce.Say("[Встречи]", "общая карта (запись): " + ex.Message, true); }
            }
        }

        [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
        private static class ShareIn
        {
            /// <summary>
            /// Runs before the vanilla handler, pulling markers out of the tail and importing them;
            /// errors are logged and do not stop the vanilla read.
            /// </summary>
            private static void Prefix(byte[] dataArray)
            {
                try
                {
                    List<Shared> marks = TailOf(dataArray);
                    if (marks.Count > 0) Import(marks);
                }
                catch (Exception ex) { LogOnce.Say("[Встречи]", "общая карта (чтение): " + ex.Message, true); }
            }
        }
    }
}
