/*
 * Loads, builds and caches the graphics and widgets of the passive-tree UI. It decodes PNGs
 * embedded in the assembly into textures and sprites, paints simple shapes in code (circles,
 * rings, diamonds, glows, a padlock, an ornament), looks up game sprites, fonts and icons, and
 * assembles Unity UI objects such as images, text, panels and buttons. Nearly every loader keeps
 * its result in a static field or dictionary keyed by resource name plus size options, and most
 * dictionary loaders also store a null for a missing asset so the lookup is not repeated. Decoding
 * goes through LoadPng, which finds ImageConversion.LoadImage by reflection and may add mipmaps
 * through Smooth. Node icons resolve through a chain: icon registry, v2 or theme art, semantic
 * group in the atlas, node name, mod stat, then the prefix addressing of Icon. The painted and
 * diamondPainted sets record which returned sprites are full artwork, so callers can query them
 * with IsPainted and IsDiamondPainted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;

namespace PassiveTree.UI
{
    public static class UiKit
    {
        /// <summary>Множитель шага колеса прокрутки на macOS.</summary>
        public const float MacWheel = 3.8f;

        /// <summary>
        /// Lazily built procedural sprites, each backing the property of the same name further
        /// down; the property fills it on first get and returns it afterwards.
        /// </summary>
        static UnityEngine.Sprite circle, ring, white, softGlow, thinRing, diamond, diamondRing, knot;
        /// <summary>
        /// Icon atlas decoded once by Tile, laid out as 128-px cells with 16 cells per row, and
        /// made unreadable after upload.
        /// </summary>
        static UnityEngine.Texture2D atlas;
        static UnityEngine.Sprite classArt, frame, startMark, arrow;
        static UnityEngine.Texture2D rope, flow;
        static UnityEngine.Texture2D bgTile;
        static UnityEngine.Texture2D linkGlow;
        /// <summary>
        /// Pixel height of the one-pixel-wide gradient textures LinkGlow and TipPanel, and the
        /// height handed to MakeKnot, which makes the knot sprite 512×64.
        /// </summary>
        const int LinkTex = 64;
        static UnityEngine.Texture2D linkBodyAtlas;
        static UnityEngine.Sprite treeVignette;
        static UnityEngine.Sprite nodeContactShadow;
        static UnityEngine.Sprite nodeHalo;
        static UnityEngine.Sprite diamondContactShadow;
        static UnityEngine.Sprite availabilityMarker;
        public const string ClassStartKey = "class:start-knot";
        static UnityEngine.Sprite classStart;
        /// <summary>
        /// The portal sheet is cut into 5 columns × 6 rows, giving 30 frames in PortalFrames.
        /// </summary>
        public const int PortalColumns = 5, PortalRows = 6, PortalFps = 20;
        static UnityEngine.Sprite gear, runeAtlas, portalIdle;
        static UnityEngine.Sprite[] portalFrames;
        /// <summary>
        /// Atlas index → painted icon name, filled once by NewIconName from IconMap.ByGroup and
        /// consulted by Tile.
        /// </summary>
        static System.Collections.Generic.Dictionary<int, string> newIconTiles;
        public const float TipScale = 0.63f;
        static UnityEngine.Sprite tooltipSoftGlow;
        public const float WinCanvas = 1452f;
        public const float WinW = 560f;
        public const float BarScaleDefault = 0.55f;
        static UnityEngine.Sprite profGroove;
        static UnityEngine.Sprite padlock;
        static UnityEngine.Sprite disc;
        static UnityEngine.Texture2D tipPanel;
        static UnityEngine.Texture2D tipGrain;
        static UnityEngine.Sprite placeholder;
        /// <summary>
        /// Reflection handle for ImageConversion.LoadImage(Texture2D, byte[]); it stays null until
        /// LoadPng finds the method, and stays null if no loaded assembly defines it.
        /// </summary>
        static System.Reflection.MethodInfo loadImage;
        /// <summary>
        /// Filled by FindFonts from the TMP fonts the game has already loaded; null until that
        /// search has run.
        /// </summary>
        public static TMP_FontAsset TitleFont, BodyFont, BrandFont;
        static UnityEngine.Sprite edgeGlow, outline, rays;
        static UnityEngine.Sprite surfaceShadow;
        static UnityEngine.Sprite softBox;

        /// <summary>Интерфейс игры скрыт: пользователем, самим HUD или катсценой игрока.</summary>
        public static bool HudHidden()
        {
            // The checks run in order: with no Hud instance nothing can hide the HUD, so the
            // answer is false; the user's hide toggle counts next, then the HUD's own visibility
            // (only when its root object exists), then whether the local player is in a cutscene.
            // The game type is written global::Hud because the static method Hud in this class
            // would otherwise capture the simple name.
            if (global::Hud.instance == null) return false;
            if (global::Hud.IsUserHidden()) return true;
            if (global::Hud.instance.m_rootObject != null && !global::Hud.instance.IsVisible()) return true;
            return Player.m_localPlayer != null && Player.m_localPlayer.InCutscene();
        }

        /// <summary>Колесо для всех скроллов панели: единый шаг и без инерции.</summary>
        public static void Wheel(UnityEngine.UI.ScrollRect sr, float px)
        {
            if (sr == null) return;
            // On the macOS player the step is multiplied by MacWheel, so px 20 becomes a
            // sensitivity of 76; other platforms use px unchanged. Switching inertia off stops the
            // content from gliding after the wheel stops.
            sr.scrollSensitivity = UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer
                ? px * MacWheel : px;
            sr.inertia = false;
        }

        public static void RegisterCraftArt(UnityEngine.Sprite sp)
        {
            // Registers externally supplied craft art in both painted sets, so IsPainted and
            // IsDiamondPainted both report true for it; a null sprite is ignored.
            if (sp == null) return;
            painted.Add(sp);
            diamondPainted.Add(sp);
        }

        public static bool IsPainted(UnityEngine.Sprite sp) => sp != null && painted.Contains(sp);

        public static UnityEngine.Texture2D PaintedBackground
        {
            get
            {
                // The decoded background is kept in bgTile. A missing or undecodable resource
                // returns null without storing anything, so the next get tries the load again.
                if (bgTile != null) return bgTile;
                using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream("PassiveTree.polish.tree-background-painted.png"))
                {
                    if (stream == null) return null;
                    var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                    var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                    // smooth=true lets LoadPng rebuild the texture with mipmaps when it is at
                    // least 128 px on both sides; Clamp wrap keeps it from repeating past its UV
                    // range.
                    if (!LoadPng(tex, data, true)) return null;
                    tex.wrapMode = UnityEngine.TextureWrapMode.Clamp; tex.filterMode = UnityEngine.FilterMode.Bilinear;
                    bgTile = tex;
                }
                return bgTile;
            }
        }

        /// <summary>
        /// Shared class portrait and fallback for ClassArtOf; a null result is not kept, so later
        /// gets retry the load.
        /// </summary>
        public static UnityEngine.Sprite ClassArt => classArt ?? (classArt = LoadSprite("PassiveTree.class.png"));

        public static UnityEngine.Sprite ClassArtOf(string key, string art = null)
        {
            // An art value of the form "class:<name>" takes precedence over the class key and is
            // cached under "art:<name>"; otherwise the key itself is the cache key. Example: art
            // "class:path-x" gives named "path-x" and cache key "art:path-x".
            string named = art != null && art.StartsWith("class:", System.StringComparison.Ordinal) ? art.Substring(6) : null;
            string cacheKey = named != null ? "art:" + named : key;
            // With neither named art nor a key the shared portrait is returned and nothing is
            // cached.
            if (string.IsNullOrEmpty(cacheKey)) return ClassArt;
            if (classArts.TryGetValue(cacheKey, out var cached)) return cached;
            UnityEngine.Sprite sp = null;
            if (named != null)
            {
                // Named art is tried in order: an entry of classFiles (only "base", which maps to
                // the shared portrait file), then for "path-" names PassiveTree.<name>-512.png,
                // else class.<name>.png followed by classart.<name>-512.png.
                if (classFiles.TryGetValue(named, out var file)) sp = LoadSprite(file);
                else if (named.StartsWith("path-", System.StringComparison.Ordinal)) sp = LoadSprite("PassiveTree." + named + "-512.png");
                else sp = LoadSprite("PassiveTree.class." + named + ".png") ?? LoadSprite("PassiveTree.classart." + named + "-512.png");
            }
            // When named art is absent or could not be loaded, the key's own class.<key>.png is
            // tried.
            if (sp == null && !string.IsNullOrEmpty(key)) sp = LoadSprite("PassiveTree.class." + key + ".png");
            // The last fallback is the shared portrait. Whatever comes out, null included, is
            // stored, so a later call with the same cache key returns it without touching the
            // resources.
            return classArts[cacheKey] = sp ?? ClassArt;
        }

        public static UnityEngine.Sprite Frame => frame ?? (frame = LoadSprite("PassiveTree.polish3.portrait-ring.png"));
        public static UnityEngine.Sprite Arrow => arrow ?? (arrow = LoadSprite("PassiveTree.arrow.png"));

        /// <summary>Поперечный профиль свечения связи: ярко в центре, гаснет к краям.</summary>
        public static UnityEngine.Texture2D LinkGlow
        {
            get
            {
                if (linkGlow != null) return linkGlow;
                linkGlow = new UnityEngine.Texture2D(1, LinkTex, UnityEngine.TextureFormat.RGBA32, false)
                    { wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear };
                for (int y = 0; y < LinkTex; y++)
                {
                    // y/63 maps the 64 rows to 0..1, and the absolute value of twice that minus
                    // one gives an edge distance of 1 at both ends and 0 in the middle. Alpha is
                    // (1 − edge)^2.8: the centre rows are about 1, y = 16 gives edge ≈ 0.49 and
                    // alpha ≈ 0.15, and the end rows give 0.
                    float edge = UnityEngine.Mathf.Abs(y / 63f * 2f - 1f);
                    linkGlow.SetPixel(0, y, new UnityEngine.Color(1f, 1f, 1f, UnityEngine.Mathf.Pow(1f - edge, 2.8f)));
                }
                linkGlow.Apply();
                return linkGlow;
            }
        }

        public static UnityEngine.Texture2D LinkBodyAtlas =>
            linkBodyAtlas ?? (linkBodyAtlas = LoadStrip("PassiveTree.polish.link-state-atlas.png"));
        public static UnityEngine.Sprite TreeVignette =>
            treeVignette ?? (treeVignette = LoadSprite("PassiveTree.polish.viewport-vignette.png"));
        public static UnityEngine.Sprite NodeContactShadow =>
            nodeContactShadow ?? (nodeContactShadow = LoadSprite("PassiveTree.polish.node-contact-shadow.png"));
        public static UnityEngine.Sprite DiamondContactShadow =>
            diamondContactShadow ?? (diamondContactShadow = LoadSprite("PassiveTree.polish.node-diamond-shadow.png"));
        public static UnityEngine.Sprite AvailabilityMarker =>
            availabilityMarker ?? (availabilityMarker = LoadSprite("PassiveTree.polish.availability-marker.png"));

        /// <summary>Атрибут выбранного варианта узла: 0 — ловкость, 1 — сила, 2 — дух, -1 — нет.</summary>
        public static int AttributeOf(Node n, int choice)
        {
            var options = n != null ? n.Options : null;
            // A null node, null options, a choice outside 0..Count−1, or an option without mods
            // gives -1 before any mod is read.
            if (options == null || choice < 0 || choice >= options.Count || options[choice]?.Mods == null) return -1;
            // Only the chosen option's mods are scanned, in list order, and the first attribute
            // mod found decides the result; an option with two attribute mods reports the earlier
            // one.
            foreach (Mod m in options[choice].Mods)
            {
                if (m.Key == Stat.AttrFinesse) return 0;
                if (m.Key == Stat.AttrMight) return 1;
                if (m.Key == Stat.AttrSpirit) return 2;
            }
            return -1;
        }

        public static UnityEngine.Sprite AttributeIcon(Node n, int choice) => AttributeIcon(AttributeOf(n, choice));

        public static UnityEngine.Sprite AttributeIcon(int choice)
        {
            // Slot 0 holds the neutral icon and attributes 0..2 shift to slots 1..3 to line up
            // with attributeArt, so -1 or any out-of-range value lands on attribute-neutral.
            // Example: choice 1 → slot 2 → PassiveTree.polish3.attribute-strength.png.
            int slot = choice >= 0 && choice <= 2 ? choice + 1 : 0;
            // A failed load leaves the slot null and is retried on the next call; a loaded icon
            // joins the painted set.
            if (attributeIcons[slot] == null)
            {
                attributeIcons[slot] = LoadSprite("PassiveTree.polish3." + attributeArt[slot] + ".png");
                if (attributeIcons[slot] != null) painted.Add(attributeIcons[slot]);
            }
            return attributeIcons[slot];
        }

        public static UnityEngine.Sprite AvailabilityCrown(NodeSize size)
        {
            // Crowns are cached per frame kind, so sizes that share a kind (Small and Travel, for
            // example) share one sprite; a null from a missing file is stored as well.
            string kind = FrameKind(size);
            if (!availabilityCrowns.TryGetValue(kind, out var sp))
                availabilityCrowns[kind] = sp = LoadSprite("PassiveTree.polish3.availability-" + kind + ".png");
            return sp;
        }

        public static UnityEngine.Sprite NodeHalo => nodeHalo ?? (nodeHalo = LoadSprite("PassiveTree.polish.node-halo-mask.png"));
        public static UnityEngine.Texture2D Rope => rope ?? (rope = LoadStrip("PassiveTree.rope.png"));
        public static UnityEngine.Texture2D Flow => flow ?? (flow = LoadStrip("PassiveTree.flow.png"));

        /// <summary>Полоса, повторяемая вдоль U и зажатая поперёк.</summary>
        static UnityEngine.Texture2D LoadStrip(string resource)
        {
            using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                if (!LoadPng(tex, data, true)) return null;
                // Repeat along U lets UVs beyond 1 tile the strip along a link's length, while
                // Clamp along V keeps the cross-section from wrapping at its edges.
                tex.wrapModeU = UnityEngine.TextureWrapMode.Repeat;
                tex.wrapModeV = UnityEngine.TextureWrapMode.Clamp;
                tex.filterMode = UnityEngine.FilterMode.Bilinear;
                return tex;
            }
        }

        public static UnityEngine.Sprite StartMark => startMark ?? (startMark = LoadSprite("PassiveTree.polish3.start-medallion.png"));
        public static UnityEngine.Sprite ClassStartArt => classStart ?? (classStart = LoadSprite("PassiveTree.classart.start-knot-512.png"));

        /// <summary>Стартовый узел класса: прозрачная круглая зона попадания и арт узла поверх.</summary>
        public static (UnityEngine.UI.Image, UnityEngine.UI.Image) ClassStart(UnityEngine.Transform node, string set = null)
        {
            // The hit area is the procedural Circle drawn in a clear colour, so it is invisible
            // but still has a shape; Image() creates it with raycasts off, and the caller receives
            // it as the first item.
            var hit = Image(node, "Hit", Circle, UnityEngine.Color.clear);
            // A class's frame set may carry its own start knot; the shared knot otherwise.
            UnityEngine.Sprite own = null;
            if (!string.IsNullOrEmpty(set) && !frames.TryGetValue(set + ".start-knot", out own))
                frames[set + ".start-knot"] = own = LoadSprite("PassiveTree." + set + ".start-knot.png");
            var art = Image(node, "Knot", own ?? ClassStartArt, UnityEngine.Color.white);
            // The knot art fills the node with its aspect kept and raycasts off, so it never
            // blocks pointer events meant for the hit image.
            Stretch(art.gameObject);
            art.raycastTarget = false;
            art.preserveAspect = true;
            return (hit, art);
        }

        public static string FrameKind(NodeSize s)
        {
            // Maps node sizes onto the five frame families whose names appear in the frame
            // resource names; any size not listed here falls through to "keystone".
            switch (s)
            {
                case NodeSize.Small:
                case NodeSize.Travel:
                    return "normal";
                case NodeSize.Notable:
                case NodeSize.Starter:
                    return "notable";
                case NodeSize.Socket:
                    return "socket";
                case NodeSize.Mastery:
                case NodeSize.Cross:
                    return "mastery";
                default:
                    return "keystone";
            }
        }

        /// <summary>
        /// The ring scale does not depend on s: it is 0.82 for every size.
        /// </summary>
        public static float FrameRing(NodeSize s) => 0.82f;

        /// <summary>A nest socket's own frame art (locked or allocated); null when the art is missing.</summary>
        public static UnityEngine.Sprite NestSocketFrame(int state)
        {
            // Only state 2 selects the allocated art; 0, 1 and any other value use the locked art.
            string key = "nest-socket-" + (state == 2 ? "allocated" : "locked");
            if (!frames.TryGetValue(key, out var sp))
                frames[key] = sp = LoadSprite("PassiveTree.paintedframe." + key + ".png");
            return sp;
        }

        /// <summary>A node frame from a class's frame set, else the plain frame for the size and state.</summary>
        public static UnityEngine.Sprite NodeFrameOf(string set, NodeSize size, int state)
        {
            if (string.IsNullOrEmpty(set)) return NodeFrame(size, state);
            // Key example: set "x", size Notable, state 2 → "x.notable-allocated", loaded from
            // PassiveTree.x.notable-allocated.png. A missing set frame is stored as null, and each
            // call then falls back to NodeFrame for the plain painted frame.
            string key = set + "." + FrameKind(size) + "-" + (state == 2 ? "allocated" : "locked");
            if (!frames.TryGetValue(key, out var sp))
                frames[key] = sp = LoadSprite("PassiveTree." + key + ".png");
            return sp ?? NodeFrame(size, state);
        }

        /// <summary>The portrait ring of a class's frame set, else the shared ring.</summary>
        public static UnityEngine.Sprite FrameOf(string set)
        {
            if (string.IsNullOrEmpty(set)) return Frame;
            // The set's ring is cached under "<set>.portrait-ring" in the same frames dictionary
            // as node frames; a miss is stored as null, so the fallback to the shared ring costs
            // only a dictionary lookup.
            string key = set + ".portrait-ring";
            if (!frames.TryGetValue(key, out var sp))
                frames[key] = sp = LoadSprite("PassiveTree." + key + ".png");
            return sp ?? Frame;
        }

        /// <summary>The start mark of a class's frame set, else the shared start mark.</summary>
        public static UnityEngine.Sprite StartMarkOf(string set)
        {
            if (string.IsNullOrEmpty(set)) return StartMark;
            // Same pattern as FrameOf, with the key "<set>.start-mark" and the shared StartMark as
            // fallback.
            string key = set + ".start-mark";
            if (!frames.TryGetValue(key, out var sp))
                frames[key] = sp = LoadSprite("PassiveTree." + key + ".png");
            return sp ?? StartMark;
        }

        /// <summary>A strip texture whose pixels stay readable (LoadImage keeps them), for callers that repaint it.</summary>
        public static UnityEngine.Texture2D LoadStripReadable(string resource) => LoadStrip(resource);

        public static UnityEngine.Sprite MasteryNotableFrame(int state)
        {
            // Only elements 0 and 2 of the three-element arrays are used: state 2 means allocated
            // and every other state means locked. mnTried records the attempt, so a missing file
            // is not loaded again.
            int slot = state == 2 ? 2 : 0;
            if (!mnTried[slot])
            {
                mnTried[slot] = true;
                mnFrame[slot] = LoadSprite("PassiveTree.paintedframe.mastery-notable-" + (slot == 2 ? "allocated" : "locked") + ".png");
            }
            return mnFrame[slot];
        }

        public static UnityEngine.Sprite NodeFrame(NodeSize size, int state = 0)
        {
            // Masking with 15 keeps the row index inside the 16 rows of frameByKind; sizes whose
            // values differ only above the low four bits share a row.
            int kind = (int)size & 15;
            // State 1 gets its own cache slot, but the resource name treats it as locked, so slots
            // 0 and 1 end up holding the same sprite.
            int slot = state == 2 ? 2 : state == 1 ? 1 : 0;
            // frameTried makes the first result final, null included, so later calls return the
            // array entry without building a key or touching the dictionary.
            if (frameTried[kind, slot]) return frameByKind[kind, slot];
            frameTried[kind, slot] = true;
            string key = FrameKind(size) + "-" + (slot == 2 ? "allocated" : "locked");
            // frames is keyed by kind and state, so different sizes that map to the same kind
            // share one loaded sprite even though they occupy different array rows.
            if (!frames.TryGetValue(key, out var sp))
                frames[key] = sp = LoadSprite("PassiveTree.paintedframe." + key + ".png");
            return frameByKind[kind, slot] = sp;
        }

        /// <summary>Спрайт из встроенного PNG; null, если ресурса нет или он не декодировался.</summary>
        public static UnityEngine.Sprite LoadSprite(string resource, float ppu = 100f, UnityEngine.Vector4? border = null)
        {
            using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return null;
                var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                // smooth=true lets LoadPng add a mip chain when the texture is at least 128 px on
                // both sides, which keeps art drawn at reduced size steady.
                if (!LoadPng(tex, data, true)) return null;
                tex.filterMode = UnityEngine.FilterMode.Bilinear;
                tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                tex.name = resource;
                // The sprite covers the whole texture with a centred pivot. Its native UI size is
                // pixels × 100 / ppu on a canvas with the usual reference of 100, so 200 px at ppu
                // 200 is drawn 100 units wide. border sets the 9-slice insets in pixels and is
                // zero when omitted.
                var sp = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height),
                    new UnityEngine.Vector2(.5f, .5f), ppu, 0, UnityEngine.SpriteMeshType.FullRect,
                    border ?? UnityEngine.Vector4.zero);
                sp.name = resource;
                return sp;
            }
        }

        public static UnityEngine.Texture2D Zone(string name, bool repeat = false)
        {
            // The cache is keyed by name only, so a name requested first without repeat and later
            // with repeat keeps the first form.
            if (zoneTex.TryGetValue(name, out var cached)) return cached;
            // repeat=true goes through LoadStrip for a texture that tiles along U; otherwise the
            // texture behind a clamped sprite is returned.
            var tex = repeat ? LoadStrip("PassiveTree.zone." + name + ".png")
                : LoadSprite("PassiveTree.zone." + name + ".png")?.texture;
            return zoneTex[name] = tex;
        }

        public static UnityEngine.Sprite AbyssSprite(string name)
        {
            if (abyssSprites.TryGetValue(name, out var sp)) return sp;
            // Abyss sprites are cached per name, misses included; Abyss returns the texture behind
            // the same cached sprite.
            return abyssSprites[name] = LoadSprite("PassiveTree.abyss." + name + ".png");
        }

        public static UnityEngine.Texture2D Abyss(string name) => AbyssSprite(name)?.texture;

        public static UnityEngine.Texture2D ZoneFog => Zone("portal-zone-fog");
        /// <summary>
        /// Only the flow texture is loaded repeating, because it scrolls along links; the other
        /// zone textures are clamped.
        /// </summary>
        public static UnityEngine.Texture2D ZoneFlow => Zone("portal-link-flow", true);
        public static UnityEngine.Texture2D ZoneRunes => Zone("rune-atlas-4x4");
        public static UnityEngine.Texture2D ZoneFrame => Zone("empowered-node-frame");
        public static UnityEngine.Texture2D ZonePulse => Zone("portal-pulse-ring");

        public static UnityEngine.Sprite SettingsGear => gear ?? (gear = LoadSprite("PassiveTree.settings-gear.png"));
        public static UnityEngine.Sprite RuneAtlas => runeAtlas ?? (runeAtlas = LoadSprite("PassiveTree.runes.png"));
        public static UnityEngine.Sprite PortalIdle => portalIdle ?? (portalIdle = LoadSprite("PassiveTree.portal-idle.png"));

        /// <summary>Кадры анимации портала: лист PortalColumns × PortalRows, сверху вниз.</summary>
        public static UnityEngine.Sprite[] PortalFrames
        {
            get
            {
                if (portalFrames != null) return portalFrames;
                using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream("PassiveTree.portal.png"))
                {
                    // A missing or undecodable sheet gives an empty array that is stored, so the
                    // load is not retried and callers must cope with zero frames.
                    if (stream == null) return portalFrames = new UnityEngine.Sprite[0];
                    var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                    var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                    // Decoded without smoothing, so no mipmaps are added to the sheet.
                    if (!LoadPng(tex, data)) return portalFrames = new UnityEngine.Sprite[0];
                    tex.filterMode = UnityEngine.FilterMode.Bilinear; tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    // Frame size comes from integer division: a 1280×1536 sheet gives 256×256
                    // frames, and any leftover pixels at the right or bottom fall outside every
                    // frame.
                    int fw = tex.width / PortalColumns, fh = tex.height / PortalRows;
                    var result = new UnityEngine.Sprite[PortalColumns * PortalRows];
                    for (int i = 0; i < result.Length; i++)
                    {
                        int col = i % PortalColumns, row = i / PortalColumns;
                        // Frames run left to right, then top to bottom, while Unity rects start at
                        // the bottom, so row r begins at height − (r + 1)·fh. Example with 256-px
                        // frames in a 1536-high sheet: frame 7 is column 2, row 1, rect (512,
                        // 1024, 256, 256).
                        result[i] = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(col * fw, tex.height - (row + 1) * fh, fw, fh),
                            new UnityEngine.Vector2(.5f, .5f), 100f, 0, UnityEngine.SpriteMeshType.FullRect);
                    }
                    return portalFrames = result;
                }
            }
        }

        static UnityEngine.Sprite[] Sheet(string resource, int columns, int rows)
        {
            // Same grid cut as PortalFrames for any column and row count, but without a cache:
            // every call decodes the resource again and returns new sprites, or an empty array on
            // failure.
            using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) return new UnityEngine.Sprite[0];
                var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                if (!LoadPng(tex, data)) return new UnityEngine.Sprite[0];
                tex.filterMode = UnityEngine.FilterMode.Bilinear; tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                int fw = tex.width / columns, fh = tex.height / rows;
                var result = new UnityEngine.Sprite[columns * rows];
                for (int i = 0; i < result.Length; i++)
                {
                    int col = i % columns, row = i / columns;
                    result[i] = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(col * fw, tex.height - (row + 1) * fh, fw, fh),
                        new UnityEngine.Vector2(.5f, .5f), 100f, 0, UnityEngine.SpriteMeshType.FullRect);
                }
                return result;
            }
        }

        public static UnityEngine.Sprite Art(string name, UnityEngine.Vector4? border = null, float ppu = 200f)
        {
            // Painted art is cached per name, ppu and border, so the same PNG asked for with
            // different slicing or density gives separate sprites. With the default ppu 200, a
            // 200-px image is drawn 100 units wide.
            string key = name + "#" + ppu + "#" + (border ?? UnityEngine.Vector4.zero);
            if (!art5.TryGetValue(key, out var sp))
                art5[key] = sp = LoadSprite("PassiveTree.art5." + name + ".png", ppu, border);
            return sp;
        }
        public static UnityEngine.Sprite ArtButton(string state)
        {
            return RefinedUI.Button(state);
        }
        public static UnityEngine.Sprite ArtPanel => RefinedUI.Panel;

        static string NewIconName(int index)
        {
            // Built on the first call: each group that IconMap.ByGroup maps to an atlas index is
            // tied to a painted art name, so Tile can show painted art in place of that atlas
            // cell. Groups missing from IconMap are skipped, and if two groups share an index the
            // later one in the list wins.
            if (newIconTiles == null)
            {
                newIconTiles = new System.Collections.Generic.Dictionary<int, string>();
                foreach (var m in new[] {
                    ("sword", "sword"), ("bow", "bow"), ("block", "shield"),
                    ("poison", "poison"), ("lightning", "lightning"), ("move", "boot") })
                {
                    if (IconMap.ByGroup.TryGetValue(m.Item1, out var t)) newIconTiles[t] = m.Item2;
                }
            }
            // An index without a mapped group returns null, which tells Tile to cut the cell from
            // the atlas.
            return newIconTiles.TryGetValue(index, out var name) ? name : null;
        }

        public static UnityEngine.Sprite Tip(string name, UnityEngine.Vector4? border = null)
        {
            // "border-tile" is served by the shared panel art. Other tips are cached by name
            // alone, so the border given on the first call for a name stays in effect for later
            // calls.
            if (name == "border-tile") return ArtPanel;
            if (tipSprites.TryGetValue(name, out var sp)) return sp;
            // ppu 200/0.63 ≈ 317.5 makes the native size 63% of half the pixel size: a 200-px-wide
            // tip image is drawn 63 units wide.
            float ppu = 200f / 0.63f;
            return tipSprites[name] = LoadSprite("PassiveTree.tip." + name + ".png", ppu, border);
        }
        public static UnityEngine.Sprite Rarity(string name, UnityEngine.Vector4? border = null)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The key holds only border.x and border.y, e.g. "frame#12:8" for a border of (12, 8,
            // …); two borders that differ only in z or w share one sprite.
            string key = name + "#" + (border?.x ?? 0f) + ":" + (border?.y ?? 0f);
            if (raritySprites.TryGetValue(key, out var sp)) return sp;
            return raritySprites[key] = LoadSprite("PassiveTree.rarity." + name + ".png", 100f, border);
        }
        public static UnityEngine.Sprite InventorySlot(string rarity, bool selected)
        {
            // When the rarity kit supplies a frame it is returned and the selected flag plays no
            // part; otherwise a sprite per rarity and state is loaded at ppu 384, e.g.
            // "magic-selected" from inventoryslot.magic-selected.png.
            var kit = RarityKitFrame(rarity);
            if (kit != null) return kit;
            string key = rarity + "-" + (selected ? "selected" : "normal");
            if (inventorySlotSprites.TryGetValue(key, out var sp)) return sp;
            return inventorySlotSprites[key] = LoadSprite("PassiveTree.inventoryslot." + key + ".png", 384f);
        }

        public static UnityEngine.Sprite RarityKitFrame(string rarity)
        {
            // Null when the kit is off or the rarity is empty, which sends InventorySlot to its
            // own slot art. The "unique" rarity is drawn with the legendary frame.
            if (string.IsNullOrEmpty(rarity) || !RarityKit.On) return null;
            string frame = rarity == "unique" ? "legendary" : rarity;
            // The "kit:" prefix keeps kit frames apart from the plain "<rarity>-<state>" slot keys
            // in the same dictionary.
            string key = "kit:" + frame;
            if (inventorySlotSprites.TryGetValue(key, out var sp)) return sp;
            return inventorySlotSprites[key] = LoadSprite(
                "PassiveTree.raritykit.rarity-" + frame + "-frame.png", 200f, RarityKitBorder);
        }

        public static UnityEngine.Sprite RarityKitPiece(string name)
        {
            // Any kit part by name, with the same 28-px 9-slice border and ppu 200 as the kit
            // frames, cached under "kit:" + name.
            string key = "kit:" + name;
            if (inventorySlotSprites.TryGetValue(key, out var sp)) return sp;
            return inventorySlotSprites[key] = LoadSprite(
                "PassiveTree.raritykit.rarity-" + name + ".png", 200f, RarityKitBorder);
        }

        public static UnityEngine.Sprite InventorySlotEffect(string name)
        {
            // The "fx:" prefix keeps slot effects apart from slot frames and kit pieces in
            // inventorySlotSprites; they share ppu 384 with the slot frames.
            string key = "fx:" + name;
            if (inventorySlotSprites.TryGetValue(key, out var sp)) return sp;
            return inventorySlotSprites[key] = LoadSprite(
                "PassiveTree.inventoryslot." + name + ".png", 384f);
        }

        /// <summary>Вырезает кусок рамки редкости из общего эталонного листа; прозрачность берётся
        /// из яркости пикселя.</summary>
        public static UnityEngine.Sprite RarityPiece(string id, UnityEngine.Rect source, UnityEngine.Vector4 border)
        {
            // Pieces are cached by id only, so the first source rect and border used for an id are
            // kept for all later calls.
            if (rarityPieces.TryGetValue(id, out var cached)) return cached;
            var sheet = Rarity("rarity-reference-atlas", null);
            if (sheet == null) return null;
            // source is given in top-down sheet coordinates; height − yMax converts it to Unity's
            // bottom-up origin. Example: a 1024-high sheet and source y 100, height 50 give yMax
            // 150, so pixels are read from y 874.
            int x = UnityEngine.Mathf.RoundToInt(source.x),
                y = UnityEngine.Mathf.RoundToInt(sheet.texture.height - source.yMax),
                width = UnityEngine.Mathf.RoundToInt(source.width),
                height = UnityEngine.Mathf.RoundToInt(source.height);
            // A rect that reaches outside the sheet returns null and is not cached, so the check
            // runs again on every call for that id.
            if (x < 0 || y < 0 || x + width > sheet.texture.width || y + height > sheet.texture.height)
                return null;
            var pixels = sheet.texture.GetPixels(x, y, width, height);
            for (int i = 0; i < pixels.Length; i++)
            {
                var color = pixels[i];
                float glow = UnityEngine.Mathf.Max(color.r, UnityEngine.Mathf.Max(color.g, color.b));
                // Alpha comes from the brightest channel: 0.12 or darker is fully clear, 0.32 or
                // brighter is fully opaque, smoothed in between; a pixel whose brightest channel
                // is 0.22 gets t 0.5 and alpha 0.5.
                color.a = UnityEngine.Mathf.SmoothStep(0f, 1f, (glow - 0.12f) / 0.20f);
                // GetPixels returns rows bottom-up, so sourceY rebuilds the pixel's top-down row
                // on the sheet, letting the test below compare against top-down coordinates.
                int sourceX = x + i % width, sourceY = UnityEngine.Mathf.RoundToInt(source.y) + height - 1 - i / width;
                // For two specific source rows, pixels inside a fixed column band and above a
                // fixed top-down row are made fully transparent; rects starting at any other row
                // are left as they are.
                int protectedBottom = source.y == 658f ? 670 : source.y == 1216f ? 1225 : 0;
                if (protectedBottom > 0 && sourceX > 110 && sourceX < 996 && sourceY < protectedBottom) color.a = 0f;
                // Короне легендарной редкости гасится прозрачность у краёв куска.
                if (id == "legend-crown")
                {
                    // The fade is complete 12 px in from the left and right and 4 px in from the
                    // top and bottom; a pixel 6 px from a side and well inside vertically keeps
                    // SmoothStep(0.5) = 0.5 of its alpha.
                    var ex = UnityEngine.Mathf.Min(i % width, width - 1 - i % width) / 12.0f;
                    var ey = UnityEngine.Mathf.Min(i / width, height - 1 - i / width) / 4.0f;
                    color.a *= UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Min(ex, ey));
                }
                pixels[i] = color;
            }
            var result = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.RGBA32, false)
                { name = "Rarity_" + id, filterMode = UnityEngine.FilterMode.Bilinear, wrapMode = UnityEngine.TextureWrapMode.Clamp };
            // Apply(false, false) keeps the piece readable, which RarityShapeGlow requires of any
            // sprite it blurs.
            result.SetPixels(pixels); result.Apply(false, false);
            return rarityPieces[id] = UnityEngine.Sprite.Create(result,
                new UnityEngine.Rect(0, 0, width, height), new UnityEngine.Vector2(.5f, .5f), 100f, 0,
                UnityEngine.SpriteMeshType.FullRect, border);
        }

        /// <summary>Мягкое свечение по альфа-маске спрайта (двойное размытие рамкой).</summary>
        public static UnityEngine.Sprite RarityShapeGlow(UnityEngine.Sprite source)
        {
            // The source texture must be readable; pieces from RarityPiece qualify, while a
            // texture made unreadable gives null. Results are cached by sprite instance id.
            if (source == null || source.texture == null || !source.texture.isReadable) return null;
            int id = source.GetInstanceID(); if (rarityShapeGlows.TryGetValue(id, out var cached)) return cached;
            int sourceW = UnityEngine.Mathf.RoundToInt(source.rect.width), sourceH = UnityEngine.Mathf.RoundToInt(source.rect.height);
            // The canvas is padded by 7 px on each side so the blur can spread past the shape; a
            // 100×40 source becomes a 114×54 glow.
            const int pad = 7, radius = 4; int w = sourceW + pad * 2, h = sourceH + pad * 2;
            // Rows are indexed with the sprite rect width as stride, so the sprite is expected to
            // span its whole texture, as RarityPiece sprites do.
            var sourcePixels = source.texture.GetPixels32(); var alpha = new float[w * h];
            for (int y = 0; y < sourceH; y++) for (int x = 0; x < sourceW; x++)
                alpha[(y + pad) * w + x + pad] = sourcePixels[y * sourceW + x].a / 255f;
            var temporary = new float[alpha.Length];
            // Two rounds of a separable 9-tap box blur, horizontal into temporary and then
            // vertical back into alpha; two box passes give a smooth, tent-like falloff. At the
            // borders the sum is divided by the taps actually inside the image, so edges are not
            // darkened by missing samples.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    float sum = 0f; int count = 0;
                    for (int i = -radius; i <= radius; i++)
                    {
                        int nx = x + i; if (nx >= 0 && nx < w) { sum += alpha[y * w + nx]; count++; }
                    }
                    temporary[y * w + x] = sum / count;
                }
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    float sum = 0f; int count = 0;
                    for (int i = -radius; i <= radius; i++)
                    {
                        int ny = y + i; if (ny >= 0 && ny < h) { sum += temporary[ny * w + x]; count++; }
                    }
                    alpha[y * w + x] = sum / count;
                }
            }
            var pixels = new UnityEngine.Color[w * h];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new UnityEngine.Color(1f, 1f, 1f, UnityEngine.Mathf.Clamp01(alpha[i] * 1.75f));
            var texture = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false)
                { name = "RarityShapeGlow", filterMode = UnityEngine.FilterMode.Bilinear, wrapMode = UnityEngine.TextureWrapMode.Clamp };
            // Apply(false, true) frees the CPU copy of the glow texture, so the glow itself is not
            // readable afterwards.
            texture.SetPixels(pixels); texture.Apply(false, true);
            return rarityShapeGlows[id] = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0, 0, w, h),
                new UnityEngine.Vector2(.5f, .5f), source.pixelsPerUnit);
        }

        public static UnityEngine.Sprite TooltipSoftGlow
        {
            get
            {
                // The bool conversion is Unity's object test, so a destroyed sprite counts as
                // missing and is rebuilt.
                if (tooltipSoftGlow) return tooltipSoftGlow;
                const int size = 128; var px = new UnityEngine.Color[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // nx and ny run from −1 to 1 across the 128 px and r is the squared
                        // radius. Alpha = e^(−5r)·(1 − r)², reaching 0 at the circle's edge;
                        // halfway out, r = 0.25 gives 0.287 × 0.5625 ≈ 0.16.
                        float nx = (x - 63.5f) / 63.5f, ny = (y - 63.5f) / 63.5f;
                        float r = nx * nx + ny * ny; float a = r >= 1f ? 0f : UnityEngine.Mathf.Exp(-5.0f * r) * UnityEngine.Mathf.Pow(1f - r, 2f);
                        px[y * size + x] = new UnityEngine.Color(1f, 1f, 1f, a);
                    }
                var t = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false) { name = "TooltipSoftGlow" };
                t.filterMode = UnityEngine.FilterMode.Bilinear; t.wrapMode = UnityEngine.TextureWrapMode.Clamp; t.SetPixels(px); t.Apply(false, true);
                return tooltipSoftGlow = UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f));
            }
        }

        public static UnityEngine.Sprite TipIcon(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Tooltip icons are cached per name, misses included; an empty name returns null
            // before the cache.
            if (tipIcons.TryGetValue(name, out var sp)) return sp;
            return tipIcons[name] = LoadSprite("PassiveTree.ticon." + name + ".png");
        }

        /// <summary>
        /// Win derives its ppu from this value, 100 / 0.38567492 ≈ 259.3, so a 1000-px window piece
        /// is drawn about 385.7 units wide.
        /// </summary>
        public static float WinScale => 0.38567492f;

        public static UnityEngine.Sprite Win(string name, UnityEngine.Vector4? border = null)
        {
            // Three ornament names are served by shared art pieces before the cache; other pieces
            // are keyed by name and border.x only.
            if (name == "03-bird-left") return Art("cap-left");
            if (name == "04-bird-right") return Art("cap-right");
            if (name == "05-top-diamond") return Art("clasp");
            string key = name + "#" + (border?.x ?? 0f);
            if (winSprites.TryGetValue(key, out var sp)) return sp;
            float ppu = 100f / WinScale;
            return winSprites[key] = LoadSprite("PassiveTree.pts." + name + ".png", ppu, border);
        }

        /// <summary>
        /// Read from the plugin setting on every call, with 0.55 when the setting is absent. Bar
        /// bakes this value into each sprite's ppu, which is why ForgetBar exists.
        /// </summary>
        public static float BarScale => Plugin.TopBarScale?.Value ?? BarScaleDefault;

        /// <summary>
        /// Clearing the cache makes the next Bar call rebuild each sprite with the current
        /// BarScale, so a changed scale takes effect.
        /// </summary>
        public static void ForgetBar() => barSprites.Clear();

        public static UnityEngine.Sprite Bar(string name, UnityEngine.Vector4? border = null)
        {
            // Backgrounds, caps, clasp and rails map to shared art pieces and do not depend on
            // BarScale or the bar cache.
            if (name == "01-main-background" || name == "02-tools-background") return Art("surface");
            if (name == "08-bird-left") return Art("cap-left");
            if (name == "09-bird-right") return Art("cap-right");
            if (name == "10-top-diamond") return Art("clasp");
            if (name == "03-top-rail" || name == "04-mid-rail" || name == "05-bottom-rail") return Art("rail");
            string key = name + "#" + (border?.x ?? 0f);
            if (barSprites.TryGetValue(key, out var sp)) return sp;
            // ppu = 100/BarScale: at the default 0.55 this is about 181.8, so a 400-px bar image
            // is drawn 220 units wide.
            float ppu = 100f / BarScale;
            return barSprites[key] = LoadSprite("PassiveTree.bar." + name + ".png", ppu, border);
        }
        public static UnityEngine.Sprite Ctl(string name, UnityEngine.Vector4? border = null)
        {
            // The three option-row states come from RefinedUI; other controls load at ppu 100/0.63
            // ≈ 158.7, which draws them at 63% of their pixel size.
            if (name == "option-normal") return RefinedUI.Row("normal");
            if (name == "option-hover") return RefinedUI.Row("hover");
            if (name == "option-selected") return RefinedUI.Row("selected");
            string key = name + "#" + (border?.x ?? 0f);
            if (ctlSprites.TryGetValue(key, out var sp)) return sp;
            float ppu = 100f / 0.63f;
            return ctlSprites[key] = LoadSprite("PassiveTree.ctl." + name + ".png", ppu, border);
        }
        /// <summary>Спрайт элемента управления, масштабированный под заданную ширину в интерфейсе.</summary>
        public static UnityEngine.Sprite CtlFit(string name, float designWidth)
        {
            // Keys use "@" where Ctl uses "#", which keeps fitted and fixed-density controls apart
            // in ctlSprites.
            string key = name + "@" + designWidth;
            if (ctlSprites.TryGetValue(key, out var sp)) return sp;
            using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream("PassiveTree.ctl." + name + ".png"))
            {
                // A missing or undecodable control is stored as null, so it is not looked up again
                // for this width.
                if (stream == null) return ctlSprites[key] = null;
                var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                if (!LoadPng(tex, data, true)) return ctlSprites[key] = null;
                tex.filterMode = UnityEngine.FilterMode.Bilinear; tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                // ppu is chosen so the native width equals designWidth: 512 px at design width 256
                // gives ppu 200, and 512 × 100 / 200 = 256. Max(1, …) keeps a zero or negative
                // width from producing a zero or negative ppu.
                float ppu = tex.width * 100f / UnityEngine.Mathf.Max(1f, designWidth);
                return ctlSprites[key] = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new UnityEngine.Vector2(.5f, .5f), ppu, 0, UnityEngine.SpriteMeshType.FullRect);
            }
        }
        public static UnityEngine.Sprite TipFit(string name, float designWidth)
        {
            // The two header pieces are served by shared art; other tips are fitted to width like
            // CtlFit, with "#" + width keys that share tipSprites with Tip's plain-name keys.
            if (name == "head-frame") return Art("header");
            if (name == "head-bg") return Art("surface");
            string key = name + "#" + designWidth;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream("PassiveTree.tip." + name + ".png"))
            {
                if (stream == null) return tipSprites[key] = null;
                var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                if (!LoadPng(tex, data, true)) return tipSprites[key] = null;
                tex.filterMode = UnityEngine.FilterMode.Bilinear; tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                // Same fitting rule as CtlFit: the native width of the sprite equals designWidth.
                float ppu = tex.width * 100f / UnityEngine.Mathf.Max(1f, designWidth);
                return tipSprites[key] = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new UnityEngine.Vector2(.5f, .5f), ppu, 0, UnityEngine.SpriteMeshType.FullRect);
            }
        }

        public static UnityEngine.Sprite Pts(string name, float scale, UnityEngine.Vector4? border = null)
        {
            // ppu = 200/scale, so the native size is pixels × scale / 2; a 300-px image at scale 1
            // is drawn 150 units wide. The border is not part of the cache key.
            string key = name + "@" + scale;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.pts." + name + ".png", 200f / scale, border);
        }

        public static UnityEngine.Sprite Attr(string name, float scale, UnityEngine.Vector4? border = null, float raster = 2f)
        {
            // ppu = raster × 100 / scale, so the native size is pixels × scale / raster; raster 2
            // and scale 0.5 give ppu 400, drawing a 400-px image 100 units wide. The "attr:"
            // prefix keeps these apart from Pts keys in tipSprites.
            string key = "attr:" + name + "@" + scale;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.attr." + name + ".png", raster * 100f / scale, border);
        }

        public static UnityEngine.Sprite ProfGroove
        {
            get
            {
                if (profGroove != null) return profGroove;
                // A missing groove art is stored and returned as null, and because the early check
                // sees null the next get runs again, getting the cached null from ProfKit.
                var src = ProfKit("groove-glow");
                var tex = src != null ? src.texture : null;
                if (tex == null) return profGroove = src;
                // GetPixels32 needs a readable texture; ProfKit loads through LoadSprite, whose
                // textures keep their pixels readable.
                int w = tex.width, h = tex.height; var px = tex.GetPixels32();
                float c = (w - 1) / 2f;
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    // Clear pixels are skipped; the others keep their colour and only have their
                    // alpha scaled.
                    int i = y * w + x; if (px[i].a == 0) continue;
                    // rn is the distance, in half-widths, from a ring of radius 0.655 around the
                    // centre; in a 256-px texture that ring lies about 83.8 px out.
                    float rn = UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (w / 2f) - 0.655f);
                    // Лента канала светится целиком и гаснет к краям
                    float edge = rn <= 0.03f ? 1f : UnityEngine.Mathf.Max(0f, 1f - ((rn - 0.03f) / 0.028f));
                    // Full alpha within 0.03 of the ring, then a linear fade to 0 over the next
                    // 0.028, squared for a softer edge: rn 0.044 gives 0.5 before squaring and
                    // 0.25 after.
                    edge *= edge;
                    px[i].a = (byte)(px[i].a * edge);
                }
                // The result goes into a new texture, so the texture behind the cached ProfKit
                // sprite is left unchanged for its other users.
                var t = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false) { wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear };
                t.SetPixels32(px); t.Apply();
                return profGroove = UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0, 0, w, h), new UnityEngine.Vector2(.5f, .5f), 100f, 0, UnityEngine.SpriteMeshType.FullRect);
            }
        }

        /// <summary>Рисованный замок: золотое тело с тёмной каймой, скважина и дужка.</summary>
        public static UnityEngine.Sprite Padlock
        {
            get
            {
                if (padlock != null) return padlock;
                const int size = 128; var px = new UnityEngine.Color32[size * size];
                var gold = new UnityEngine.Color32(236, 196, 110, 255);
                var dark = new UnityEngine.Color32(46, 34, 18, 255);
                float c = 63.5f;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Texture rows start at the bottom, so v = (c − y)/64 grows toward the
                        // bottom of the drawn image; the body therefore fills v −0.06..0.62, the
                        // lower part, and the shackle arcs above it at v < 0.02.
                        float u = (x - c) / 64f, v = (c - y) / 64f;
                        byte a = 0; bool edge = false;
                        if (v > -0.06f && v < 0.62f && UnityEngine.Mathf.Abs(u) < 0.52f)
                        {
                            a = 255;
                            // The outer 0.08 at each side and thin strips at the top and bottom of
                            // the body use the dark colour, which forms the border.
                            edge = UnityEngine.Mathf.Abs(u) > 0.44f || v > 0.55f || v < 0.01f;
                            float kx = u, ky = v - 0.22f;
                            // Keyhole: a small circle of radius about 0.134 at v 0.22 plus a slot
                            // below it that narrows as it goes down, both cut fully transparent.
                            if (kx * kx + ky * ky < 0.018f || UnityEngine.Mathf.Abs(kx) < 0.055f - ky * 0.1f && ky > 0f && ky < 0.24f) a = 0;
                        }
                        // Shackle: a half ring around (0, −0.12) between radii 0.26 and 0.4, kept
                        // above v 0.02, with its inner and outer 0.03 drawn dark.
                        float r = UnityEngine.Mathf.Sqrt(u * u + (v + 0.12f) * (v + 0.12f));
                        if (v < 0.02f && r > 0.26f && r < 0.4f) { a = 255; edge = r < 0.29f || r > 0.37f; }
                        px[y * size + x] = a == 0 ? new UnityEngine.Color32(0, 0, 0, 0) : edge ? dark : gold;
                    }
                var t = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false) { wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear };
                t.SetPixels32(px); t.Apply();
                return padlock = UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f, 0, UnityEngine.SpriteMeshType.FullRect);
            }
        }

        public static UnityEngine.Sprite Disc
        {
            get
            {
                if (disc != null) return disc;
                const int size = 128;
                var t = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false) { wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear };
                var px = new UnityEngine.Color32[size * size];
                float c = 63.5f, r = 63f;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float d = UnityEngine.Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                        // Alpha = clamp(63 − d): solid inside radius 62, a one-pixel antialiased
                        // rim out to 63, and clear beyond; d 62.5 gives 0.5, stored as byte 127.
                        px[y * size + x] = new UnityEngine.Color32(255, 255, 255, (byte)(255f * UnityEngine.Mathf.Clamp01(r - d)));
                    }
                t.SetPixels32(px); t.Apply();
                return disc = UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f, 0, UnityEngine.SpriteMeshType.FullRect);
            }
        }

        public static UnityEngine.Sprite ProfKit(string name)
        {
            // These loaders share tipSprites under distinct prefixes ("profkit:", "proftoggle:",
            // "prof:", "ladder:", "compass:", "carousel:", "profbadge:", "badge:", "hud:"), so
            // equal names do not clash; missing files are stored as null.
            string key = "profkit:" + name;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.profkit." + name + ".png");
        }

        public static UnityEngine.Sprite ProfToggle(string state)
        {
            string key = "proftoggle:" + state;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.proftoggle." + state + ".png");
        }

        public static UnityEngine.Sprite Profession(string name)
        {
            // The cache is checked before the empty-name test, and an empty name returns null
            // either way. name.png is tried before name-512.png, and the outcome, null included,
            // is cached.
            string key = "prof:" + name;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            if (string.IsNullOrEmpty(name)) return null;
            return tipSprites[key] = LoadSprite("PassiveTree.profession." + name + ".png")
                ?? LoadSprite("PassiveTree.profession." + name + "-512.png");
        }

        public static UnityEngine.Sprite Ladder(string name)
        {
            string key = "ladder:" + name;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            // Names listed in LadderBorders get that 9-slice border; other ladder pieces load
            // without slicing at ppu 200.
            UnityEngine.Vector4? border = LadderBorders.TryGetValue(name, out var b) ? b : (UnityEngine.Vector4?)null;
            return tipSprites[key] = LoadSprite("PassiveTree.ladder." + name + ".png", 200f, border);
        }

        public static UnityEngine.Sprite Compass(string name)
        {
            string key = "compass:" + name;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            string resource = "PassiveTree.compass." + name + ".png";
            // The manifest's name list is checked first, so a missing compass piece stores null
            // without opening a stream; the list is fetched on each call that misses the cache.
            if (System.Array.IndexOf(typeof(UiKit).Assembly.GetManifestResourceNames(), resource) < 0)
                return tipSprites[key] = null;
            return tipSprites[key] = LoadSprite(resource);
        }

        public static UnityEngine.Sprite Carousel(string name)
        {
            string key = "carousel:" + name;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.carousel." + name + ".png");
        }

        public static UnityEngine.Sprite ProfBadge(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string key = "profbadge:" + id;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.profbadge." + id + ".png");
        }

        public static UnityEngine.Sprite Badge(string name)
        {
            string key = "badge:" + name;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.badge." + name + ".png");
        }

        /// <summary>
        /// This method shares its name with the game's Hud type, which is why code in this class
        /// writes global::Hud for the game type.
        /// </summary>
        public static UnityEngine.Sprite Hud(string name)
        {
            string key = "hud:" + name;
            if (tipSprites.TryGetValue(key, out var sp)) return sp;
            return tipSprites[key] = LoadSprite("PassiveTree.hud." + name + ".png");
        }

        public static UnityEngine.Sprite TipPanel
        {
            get
            {
                // The 1×64 gradient is built once, running from RGB (8, 13, 16) at the bottom row
                // to (15, 23, 26) at the top.
                if (tipPanel == null)
                {
                    tipPanel = new UnityEngine.Texture2D(1, LinkTex, UnityEngine.TextureFormat.RGBA32, false);
                    var dark = new UnityEngine.Color32(15, 23, 26, 255);
                    var light = new UnityEngine.Color32(8, 13, 16, 255);
                    for (int y = 0; y < LinkTex; y++)
                        tipPanel.SetPixel(0, y, UnityEngine.Color.Lerp(light, dark, y / (float)(LinkTex - 1)));
                    tipPanel.Apply();
                    tipPanel.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                }
                // A new Sprite is created over the cached texture on every get, so callers receive
                // distinct sprite objects that share one texture.
                return UnityEngine.Sprite.Create(tipPanel, new UnityEngine.Rect(0, 0, 1, LinkTex),
                    new UnityEngine.Vector2(0.5f, 0.5f), 100f);
            }
        }

        public static UnityEngine.Texture2D TipGrain
        {
            get
            {
                // Repeat wrap lets the grain tile across a panel. A failed load is not stored, so
                // each get retries it.
                if (tipGrain != null) return tipGrain;
                using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream("PassiveTree.tip.grain-tile.png"))
                {
                    if (stream == null) return null;
                    var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                    var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                    if (!LoadPng(tex, data, true)) return null;
                    tex.wrapMode = UnityEngine.TextureWrapMode.Repeat; tex.filterMode = UnityEngine.FilterMode.Bilinear;
                    return tipGrain = tex;
                }
            }
        }

        /// <summary>Нейтральный спрайт 4×4 вместо текстур там, где графики нет (headless).</summary>
        public static UnityEngine.Sprite Placeholder
        {
            get
            {
                if (placeholder != null) return placeholder;
                // The texture's pixels are not written; the sprite exists so headless runs get a
                // non-null sprite with a fixed size.
                var tex = new UnityEngine.Texture2D(4, 4, UnityEngine.TextureFormat.RGBA32, false) { name = "PT_headless" };
                placeholder = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, 4, 4), new UnityEngine.Vector2(.5f, .5f), 100f);
                UnityEngine.Object.DontDestroyOnLoad(tex);
                UnityEngine.Object.DontDestroyOnLoad(placeholder);
                return placeholder;
            }
        }

        public static UnityEngine.Sprite Tile(int index)
        {
            // Cached per index; headless runs get the placeholder without touching the atlas or
            // painted art.
            if (tiles.TryGetValue(index, out var cached)) return cached;
            if (Env.Headless) return tiles[index] = Placeholder;
            var name = NewIconName(index);
            // Indices mapped by NewIconName are served by painted art icons, which are marked
            // painted; if that art is missing the atlas cell is used instead.
            if (name != null)
            {
                var art = Art("icon-" + name);
                if (art != null) { tiles[index] = art; painted.Add(art); return art; }
            }
            // The atlas is decoded on the first call; a missing resource logs a warning and
            // returns null without caching, so the next call tries again.
            if (atlas == null)
            {
                using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream("PassiveTree.icons.png"))
                {
                    if (stream == null) { Plugin.Log.LogWarning("icon atlas resource missing"); return null; }
                    var data = new byte[stream.Length]; stream.Read(data, 0, data.Length);
                    atlas = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                    if (!LoadPng(atlas, data)) { Plugin.Log.LogWarning("icon atlas failed to decode"); return null; }
                    atlas.filterMode = UnityEngine.FilterMode.Bilinear; atlas.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                    // Decoded without smoothing and then made unreadable to free the CPU copy, so
                    // pixels of atlas tiles cannot be read back; ShapeOutline returns null for
                    // them.
                    atlas.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                }
            }
            // Cells are 128 px, 16 per row, counted from the top-left: index 18 is column 2, row
            // 1, i.e. rect (256, height − 256). A cell below the bottom of the atlas gives y < 0
            // and returns null without caching.
            int cell = 128, columns = 16;
            int x = (index % columns) * cell;
            int y = (atlas.height - (index / columns + 1) * cell);
            if (y < 0 || x + cell > atlas.width) return null;
            var sp = UnityEngine.Sprite.Create(atlas, new UnityEngine.Rect(x, y, cell, cell), new UnityEngine.Vector2(.5f, .5f), 100f);
            tiles[index] = sp;
            // Only the cells listed in IconMap.Colour join the painted set; other atlas cells are
            // left out of it.
            if (IconMap.Colour.Contains(index)) painted.Add(sp);
            return sp;
        }

        internal static UnityEngine.Sprite EmbeddedSprite(string resource)
        {
            // Headless runs get null here, unlike Tile and V2Art, which hand out Placeholder.
            if (Env.Headless) return null;
            using (var stream = typeof(UiKit).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) { Plugin.Log?.LogWarning("[UiKit] нет ресурса " + resource); return null; }
                var data = new byte[stream.Length];
                // Reads in a loop until the buffer is full or the stream ends, since one Read call
                // may return fewer bytes than asked for.
                int offset = 0, n;
                while (offset < data.Length && (n = stream.Read(data, offset, data.Length - offset)) > 0) offset += n;
                // Created without mipmaps and with linear = false, so the texture is treated as
                // sRGB colour.
                var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false, false) { name = resource };
                if (!LoadPng(tex, data, true))
                {
                    // Неудачную текстуру сразу уничтожаем, чтобы она не висела в памяти.
                    UnityEngine.Object.Destroy(tex);
                    // Because the texture was never handed out, destroying it here leaves no
                    // dangling references.
                    return null;
                }
                // Текстура переживает смену сцен.
                UnityEngine.Object.DontDestroyOnLoad(tex);
                // Nothing is cached: each call decodes the resource again and returns a new
                // texture and sprite.
                return UnityEngine.Sprite.Create(tex,
                    new UnityEngine.Rect(0, 0, tex.width, tex.height),
                    new UnityEngine.Vector2(0.5f, 0.5f), 100f);
            }
        }

        /// <summary>Загрузка PNG через UnityEngine.ImageConversion.LoadImage, найденный отражением.</summary>
        internal static bool LoadPng(UnityEngine.Texture2D tex, byte[] data, bool smooth = false)
        {
            // Loaded assemblies are searched only until the method is found, by type name and the
            // exact (Texture2D, byte[]) signature, which avoids a compile-time reference to the
            // module that defines ImageConversion.
            if (loadImage == null)
            {
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType("UnityEngine.ImageConversion");
                    if (t == null) continue;
                    var m = t.GetMethod("LoadImage", new System.Type[] { typeof(UnityEngine.Texture2D), typeof(byte[]) });
                    if (m != null) { loadImage = m; break; }
                }
            }
            // Without the method every decode reports failure, and the callers return null or
            // empty results.
            if (loadImage == null) return false;
            // Textures without a name get a fallback name, which Smooth's warning then shows.
            if (string.IsNullOrEmpty(tex.name)) tex.name = "PT_png";
            bool ok = (bool)loadImage.Invoke(null, new object[] { tex, data });
            // Smoothing runs only after a successful decode and only when the caller asked for it;
            // its own failures do not change the result.
            if (ok && smooth) Smooth(tex);
            return ok;
        }

        /// <summary>Добавляет mip-уровни уже декодированной текстуре (Reinitialize + SetPixels32),
        /// чтобы уменьшенные спрайты не мерцали.</summary>
        static void Smooth(UnityEngine.Texture2D tex)
        {
            // When the setting exists and is off, textures keep a single level; when no setting is
            // bound, smoothing goes ahead.
            if (Plugin.SmoothIcons != null && !Plugin.SmoothIcons.Value)
                return;
            // Textures that already have mipmaps or are under 128 px on either side are left
            // alone.
            if (tex.mipmapCount > 1 || tex.width < 128 || tex.height < 128) return;
            try
            {
                // Pixels are read before Reinitialize, which discards the contents while
                // allocating a mip chain; they are written back into level 0, and Apply then
                // builds the smaller levels.
                var pixels = tex.GetPixels32();
                int w = tex.width, h = tex.height;
                tex.Reinitialize(w, h, UnityEngine.TextureFormat.RGBA32, true);
                tex.SetPixels32(pixels);
                tex.filterMode = UnityEngine.FilterMode.Trilinear;
                // Trilinear filtering blends between mip levels, and the −0.3 bias picks slightly
                // sharper levels than the default would.
                tex.mipMapBias = -0.3f;
                // Keeping the texture readable lets code such as ProfGroove and RarityPiece read
                // its pixels later.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            }
            catch (System.Exception e)
            {
                // The error is logged and swallowed, so LoadPng still reports the decode itself as
                // successful.
                Plugin.Log?.LogWarning("[UiKit] mipmaps for " + tex.name + ": " + e.Message);
            }
        }

        public static bool IsDiamondPainted(UnityEngine.Sprite sp)
            => sp != null && diamondPainted.Contains(sp);

        /// <summary>PNG артворка мотива по имени (theme/&lt;id&gt;.png); null — арта нет.</summary>
        public static UnityEngine.Sprite ThemeIcon(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Cached by id, misses included; found art joins the painted set but not
            // diamondPainted.
            if (!themeArt.TryGetValue(id, out var sp))
            {
                sp = LoadSprite("PassiveTree.theme." + id + ".png");
                themeArt[id] = sp;
                if (sp != null) painted.Add(sp);
            }
            return sp;
        }

        /// <summary>v2 ассет по виду и id; отсутствующий ассет = null, на headless — Placeholder.</summary>
        public static UnityEngine.Sprite V2Art(string kind, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (Env.Headless) return Placeholder;
            // The cache key is the full resource name, e.g. kind "icon" and id "oak" give
            // PassiveTree.v2.icon.oak.png.
            var key = "PassiveTree.v2." + kind + "." + id + ".png";
            if (!v2Art.TryGetValue(key, out var sp))
            {
                // GetManifestResourceInfo confirms the resource exists before any stream is
                // opened; a miss is stored as null, and found art is marked painted.
                sp = typeof(UiKit).Assembly.GetManifestResourceInfo(key) != null ? LoadSprite(key) : null;
                v2Art[key] = sp;
                if (sp != null) painted.Add(sp);
            }
            return sp;
        }

        /// <summary>Спрайт артворки мотива узла: v2 (v2:&lt;id&gt;) → PNG мотива (theme:&lt;id&gt;) → null.</summary>
        public static UnityEngine.Sprite ThemeArt(Node n)
            => n == null || n.Icon == null
                ? null
                : n.Icon.StartsWith("v2:")
                    ? V2Art("icon", n.Icon.Substring(3))
                    : n.Icon.StartsWith("theme:") ? ThemeIcon(n.Icon.Substring(6)) : null;

        /// <summary>Иконка по одному ключу без полного Node: "v2:", "v2m:", "theme:", ключ реестра
        /// с двоеточием или имя группы в атласе.</summary>
        public static UnityEngine.Sprite IconByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (key.StartsWith("v2:")) return V2Art("icon", key.Substring(3));
            if (key.StartsWith("v2m:")) return V2Art("mastery", key.Substring(4));
            if (key.StartsWith("theme:")) return ThemeIcon(key.Substring(6));
            // The v2:, v2m: and theme: prefixes are tested before the generic colon test because
            // each of them contains a colon too; any other key with a colon after its first
            // character goes to IconRegistry.
            if (key.IndexOf(':') > 0) return IconRegistry.Maybe(key);
            // A key without a colon is treated as an atlas group name; an unknown group gives
            // null.
            return IconMap.ByGroup.TryGetValue(key, out int i) ? Tile(i) : null;
        }
        public static string ThemeOf(Node n)
            => n == null || n.Icon == null ? null
            : n.Icon.StartsWith("v2:") ? n.Icon.Substring(3)
            : n.Icon.StartsWith("theme:") ? n.Icon.Substring(6) : null;

        public static bool IsV2(Node n) => n != null && n.Icon != null && n.Icon.StartsWith("v2:");

        public static UnityEngine.Sprite MasteryIcon(Node n)
        {
            // Registry icons win, then v2 or theme art; nodes that are not diamonds continue
            // through the ordinary NodeIcon chain.
            if (n != null && IconRegistry.Has(n.Icon)) return IconRegistry.Get(n.Icon);
            var themed = ThemeArt(n);
            if (themed != null) return themed;
            if (!n.IsDiamond) return NodeIcon(n);
            // Diamond nodes use their semantic id to pick mastery art, cached per id including
            // misses; found art is marked both painted and diamond-painted.
            string id = IconSemantics.Resolve(n);
            if (string.IsNullOrEmpty(id)) return NodeIcon(n);
            if (!masteryArt.TryGetValue(id, out var sp))
            {
                sp = LoadSprite("PassiveTree.mastery." + id + ".png");
                masteryArt[id] = sp;
                if (sp != null) { painted.Add(sp); diamondPainted.Add(sp); }
            }
            // Missing mastery art falls back to the ordinary node icon.
            return sp ?? NodeIcon(n);
        }
        public static UnityEngine.Sprite NodeIcon(Node n)
        {
            if (n != null && IconRegistry.Has(n.Icon)) return IconRegistry.Get(n.Icon);
            var themed = ThemeArt(n);
            if (themed != null) return themed;
            // After registry and theme art, the semantic key is used only when it differs from the
            // raw icon, then the raw icon as a colon-free atlas group, then the node's name, then
            // its mods, and finally the prefix addressing of Icon.
            string key = IconSemantics.Resolve(n);
            if (key != n.Icon && IconMap.ByGroup.TryGetValue(key, out int s)) return Tile(s);
            if (!string.IsNullOrEmpty(n.Icon) && n.Icon.IndexOf(':') < 0 && IconMap.ByGroup.TryGetValue(n.Icon, out int gi))
                return Tile(gi);
            if (IconMap.ByName.TryGetValue(n.Name, out int i)) return Tile(i);
            // Mods are scanned in list order, and the first stat that has an atlas icon decides
            // the tile.
            foreach (Mod m in n.Mods)
                if (IconMap.ByStat.TryGetValue(m.Key, out int j)) return Tile(j);
            return Icon(n.Icon);
        }

        /// <summary>Направляет материал подписи на текущий атлас её шрифта.</summary>
        public static void SyncAtlas(TMP_Text label)
        {
            var font = label != null ? label.font : null;
            var material = label != null ? label.fontSharedMaterial : null;
            // Nothing is done without a label, font, shared material or font atlas texture.
            if (font == null || material == null || font.atlasTexture == null) return;
            try
            {
                // The texture is replaced only when the material points at something other than
                // the font's current atlas. As this is the shared material, the change reaches
                // every label that uses it; exceptions are swallowed.
                if (material.HasProperty(ShaderUtilities.ID_MainTex) && material.GetTexture(ShaderUtilities.ID_MainTex) != font.atlasTexture)
                    material.SetTexture(ShaderUtilities.ID_MainTex, font.atlasTexture);
            }
            catch { }
        }

        public static void RuneGlow(TMP_Text label)
        {
            // fontMaterial, unlike fontSharedMaterial, gives the label its own material instance,
            // so the glow settings stay on this label.
            var m = label != null ? label.fontMaterial : null;
            if (m == null) return;
            try
            {
                // The glow keyword is enabled first, then each glow property is set only when the
                // shader declares it; any exception is ignored.
                m.EnableKeyword(ShaderUtilities.Keyword_Glow);
                if (m.HasProperty(ShaderUtilities.ID_GlowColor)) m.SetColor(ShaderUtilities.ID_GlowColor, new UnityEngine.Color32(42, 216, 255, 255));
                if (m.HasProperty(ShaderUtilities.ID_GlowPower)) m.SetFloat(ShaderUtilities.ID_GlowPower, 0.75f);
                if (m.HasProperty(ShaderUtilities.ID_GlowOuter)) m.SetFloat(ShaderUtilities.ID_GlowOuter, 0.42f);
                if (m.HasProperty(ShaderUtilities.ID_GlowInner)) m.SetFloat(ShaderUtilities.ID_GlowInner, 0.08f);
                if (m.HasProperty(ShaderUtilities.ID_GlowOffset)) m.SetFloat(ShaderUtilities.ID_GlowOffset, 0f);
            }
            catch { }
        }

        /// <summary>Спрайт игры по имени; неудачный поиск повторяется не чаще раза в 10 секунд.</summary>
        public static UnityEngine.Sprite S(string name)
        {
            // Found sprites are cached for good, so only misses ever repeat the search.
            if (sprites.TryGetValue(name, out var sp)) return sp;
            if (name == null || (missedAt.TryGetValue(name, out var when)
                && UnityEngine.Time.realtimeSinceStartup - when < 10f)) return null;
            // FindObjectsOfTypeAll walks every loaded sprite, including inactive and asset ones,
            // which is why misses are throttled.
            sp = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>().FirstOrDefault(x => x.name == name);
            // A later hit clears the recorded miss time for that name.
            if (sp == null) missedAt[name] = UnityEngine.Time.realtimeSinceStartup; else missedAt.Remove(name);
            if (sp != null) sprites[name] = sp;
            else if (missing.Add(name)) Plugin.Log.LogWarning("UI sprite not found: " + name);
            return sp;
        }

        /// <summary>Единая адресация спрайтов: "sprite:", "skill:", "item:" или имя без префикса.</summary>
        public static UnityEngine.Sprite Icon(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            int colon = spec.IndexOf(':');
            if (colon < 0)
            {
                // Colon-free specs try, in order: custom travel art for craft-path- names, the
                // atlas food icon for "cook", craft art by name, then a game sprite by name.
                if (spec.StartsWith("craft-path-", System.StringComparison.Ordinal))
                {
                    var custom = CraftNodeArt.TravelOf(spec.Substring(11));
                    if (custom != null) return custom;
                }
                if (spec == "cook" && IconMap.ByGroup.TryGetValue("food", out var ci)) return Tile(ci);
                return CraftNodeArt.Get(spec) ?? S(spec);
            }
            // The first colon splits kind from id, e.g. "item:X" gives kind "item" and id "X"; an
            // unknown kind returns null.
            string kind = spec.Substring(0, colon), id = spec.Substring(colon + 1);
            switch (kind)
            {
                case "sprite":
                    return S(id);
                case "skill":
                    var player = Player.m_localPlayer;
                    var skills = player?.m_skills;
                    // Skill icons need a local player with skills, and the id must parse as a
                    // SkillType name; a failed parse returns null without a warning.
                    if (skills == null || !System.Enum.TryParse(id, out Skills.SkillType t)) return null;
                    var def = skills.m_skills.FirstOrDefault(d => d.m_skill == t);
                    // A skill type absent from the player's skill list logs one warning per spec
                    // and returns null.
                    if (def == null && missing.Add(spec)) Plugin.Log.LogWarning("Skill icon not found: " + spec);
                    return def?.m_icon;
                case "item":
                    var db = ObjectDB.instance;
                    // Null propagation lets this run before ObjectDB exists; a missing prefab or
                    // ItemDrop logs once per spec and returns null.
                    var prefab = db?.GetItemPrefab(id);
                    var item = prefab?.GetComponent<ItemDrop>();
                    if (item == null)
                    {
                        if (missing.Add(spec)) Plugin.Log.LogWarning("Item icon not found: " + spec);
                        return null;
                    }
                    var icons = item.m_itemData.m_shared.m_icons;
                    // The first of the item's shared icons is used; an empty or missing icon array
                    // gives null.
                    return icons != null && icons.Length > 0 ? icons[0] : null;
            }
            return null;
        }

        /// <summary>
        /// Procedural shapes are built once on first use: 96 px for circle, ring and diamonds,
        /// 512×64 for the knot, 128 px for the soft glow and 1024 px for the thin ring.
        /// </summary>
        public static UnityEngine.Sprite Circle => circle ?? (circle = MakeCircle(96, false));
        public static UnityEngine.Sprite Ring => ring ?? (ring = MakeCircle(96, true));
        public static UnityEngine.Sprite Diamond => diamond ?? (diamond = MakeDiamond(96, false));
        public static UnityEngine.Sprite DiamondRing => diamondRing ?? (diamondRing = MakeDiamond(96, true));
        public static UnityEngine.Sprite Knot => knot ?? (knot = MakeKnot(512, LinkTex));
        public static UnityEngine.Sprite SoftGlow => softGlow ?? (softGlow = MakeGlow(128));
        public static UnityEngine.Sprite ThinRing => thinRing ?? (thinRing = MakeThinRing(1024));

        static UnityEngine.Sprite MakeThinRing(int size)
        {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            // The ring's radius lies 3 px inside the half size: size 1024 gives centre 512 and
            // radius 509.
            float c = size / 2f; float r = c - 3f;
            var px = new UnityEngine.Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = UnityEngine.Mathf.Sqrt((x + .5f - c) * (x + .5f - c) + (y + .5f - c) * (y + .5f - c));
                    // Alpha is 1 within 0.8 px of the radius and falls linearly to 0 by 1.8 px, so
                    // the stroke is about 1.6 px solid with a one-pixel soft edge on each side.
                    px[y * size + x] = new UnityEngine.Color(1, 1, 1, 1f - UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Abs(d - r) - 0.8f));
                }
            tex.SetPixels(px); tex.Apply(); tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f);
        }

        /// <summary>Тёмная панель с однотонной рамкой заданной толщины.</summary>
        public static UnityEngine.UI.Image DarkPanel(UnityEngine.Transform parent, string name, UnityEngine.Color bg, UnityEngine.Color border, float borderWidth = 1.5f)
        {
            var panel = Image(parent, name, White, bg);
            panel.preserveAspect = false;
            // The border is a full-size White child in the border colour; an inner child in bg,
            // inset by borderWidth, covers all but a rim of the border. A 200×100 panel with width
            // 1.5 gives a 197×97 inner area.
            var edge = Image(panel.transform, "Border", White, border);
            edge.preserveAspect = false;
            var ert = edge.rectTransform;
            ert.anchorMin = UnityEngine.Vector2.zero; ert.anchorMax = UnityEngine.Vector2.one;
            ert.offsetMin = UnityEngine.Vector2.zero; ert.offsetMax = UnityEngine.Vector2.zero;
            var inner = Image(edge.transform, "Inner", White, bg);
            inner.preserveAspect = false;
            var irt = inner.rectTransform;
            irt.anchorMin = UnityEngine.Vector2.zero; irt.anchorMax = UnityEngine.Vector2.one;
            irt.offsetMin = new UnityEngine.Vector2(borderWidth, borderWidth);
            irt.offsetMax = new UnityEngine.Vector2(-borderWidth, -borderWidth);
            return panel;
        }

        public static UnityEngine.UI.Image Ornament(UnityEngine.Transform parent, string name, UnityEngine.Color c, float y, float width, float height = 22f, UnityEngine.Vector2? anchorY = null)
        {
            // The 512×64 Knot sprite keeps its 8:1 aspect, so at the default height 22 the drawn
            // knot is about 176 units wide unless width is smaller.
            var img = Image(parent, name, Knot, c);
            img.preserveAspect = true;
            img.raycastTarget = false;
            var rt = img.rectTransform;
            // Only anchorY's y is used (default 1, the top edge); x is fixed at the centre, and y
            // offsets the ornament from that anchor.
            var anchor = new UnityEngine.Vector2(.5f, anchorY?.y ?? 1f);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new UnityEngine.Vector2(.5f, .5f);
            rt.anchoredPosition = new UnityEngine.Vector2(0, y);
            rt.sizeDelta = new UnityEngine.Vector2(width, height);
            return img;
        }

        public static UnityEngine.UI.Image HLine(UnityEngine.Transform parent, string name, UnityEngine.Color c, float y, float height = 1.5f, float inset = 0f, UnityEngine.Vector2? anchorY = null)
        {
            var img = Image(parent, name, White, c);
            img.preserveAspect = false;
            var rt = img.rectTransform;
            float ay = anchorY?.y ?? 1f;
            rt.anchorMin = new UnityEngine.Vector2(0, ay);
            rt.anchorMax = new UnityEngine.Vector2(1, ay);
            rt.pivot = new UnityEngine.Vector2(.5f, .5f);
            rt.anchoredPosition = new UnityEngine.Vector2(0, y);
            // The line stretches across the parent between its anchors; sizeDelta x = −2·inset
            // shortens it by inset at each end, so inset 10 on a 300-wide parent gives a 280-unit
            // line.
            rt.sizeDelta = new UnityEngine.Vector2(-inset * 2f, height);
            return img;
        }

        public static UnityEngine.Sprite White
        {
            get
            {
                // A 4×4 opaque white sprite, the base for tinted flat fills; Image() turns
                // preserveAspect off for it so it can fill any rect.
                if (white != null) return white;
                var tex = new UnityEngine.Texture2D(4, 4, UnityEngine.TextureFormat.RGBA32, false);
                tex.SetPixels(System.Linq.Enumerable.Repeat(UnityEngine.Color.white, 16).ToArray());
                tex.Apply();
                return white = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, 4, 4), new UnityEngine.Vector2(.5f, .5f), 100f);
            }
        }

        /// <summary>Сглаженный отрезок толщиной thick в альфа-канал буфера.</summary>
        static void Stroke(UnityEngine.Color[] px, int w, int h, float x0, float y0, float x1, float y1, float thick)
        {
            // Only the segment's bounding box, grown by thick + 1 and clamped to the buffer, is
            // visited.
            float minX = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Min(x0, x1) - thick - 1f);
            float maxX = UnityEngine.Mathf.Min(w - 1, UnityEngine.Mathf.Max(x0, x1) + thick + 1f);
            float minY = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Min(y0, y1) - thick - 1f);
            float maxY = UnityEngine.Mathf.Min(h - 1, UnityEngine.Mathf.Max(y0, y1) + thick + 1f);
            float dx = x1 - x0, dy = y1 - y0, len2 = dx * dx + dy * dy;
            for (int y = (int)minY; y <= (int)maxY; y++)
                for (int x = (int)minX; x <= (int)maxX; x++)
                {
                    // t is the projection of the pixel onto the segment, clamped to its ends, so
                    // distance is measured to the nearest point and the ends come out round; a
                    // zero-length segment becomes a dot.
                    float t = len2 <= 0f ? 0f : UnityEngine.Mathf.Clamp01(((x - x0) * dx + (y - y0) * dy) / len2);
                    float ex = x - (x0 + t * dx), ey = y - (y0 + t * dy);
                    // Coverage is thick minus distance, clamped to 0..1: fully on within thick − 1
                    // and fading over the last pixel. Thick 1.5 at distance 1.0 gives 0.5.
                    float a = UnityEngine.Mathf.Clamp01(thick - UnityEngine.Mathf.Sqrt(ex * ex + ey * ey));
                    if (a <= 0f) continue;
                    int i = y * w + x;
                    // Max keeps overlapping strokes from adding up, so joints do not brighten; the
                    // colour is set to white.
                    px[i] = new UnityEngine.Color(1, 1, 1, UnityEngine.Mathf.Max(px[i].a, a));
                }
        }

        static void Poly(UnityEngine.Color[] px, int w, int h, float[] pts, float th)
        {
            // pts is a flat list of x, y pairs joined in sequence, so n points draw n − 1 segments
            // and a trailing odd value is ignored.
            for (int i = 0; i + 3 < pts.Length; i += 2)
                Stroke(px, w, h, pts[i], pts[i + 1], pts[i + 2], pts[i + 3], th);
        }

        static void Arc(UnityEngine.Color[] px, int w, int h, float cx, float cy, float r, float a0, float a1, float th)
        {
            // The arc is drawn as 40 straight strokes from angle a0 to a1 in radians,
            // counter-clockwise when a1 > a0, since texture y points up.
            float px0 = cx + r * UnityEngine.Mathf.Cos(a0), py0 = cy + r * UnityEngine.Mathf.Sin(a0);
            for (int i = 1; i <= 40; i++)
            {
                float a = a0 + (a1 - a0) * i / 40f;
                float px1 = cx + r * UnityEngine.Mathf.Cos(a), py1 = cy + r * UnityEngine.Mathf.Sin(a);
                Stroke(px, w, h, px0, py0, px1, py1, th);
                px0 = px1; py0 = py1;
            }
        }

        static void DiamondOutline(UnityEngine.Color[] px, int w, int h, float cx, float cy, float hw, float hh, float th)
        {
            // A closed path through the left, top, right and bottom points and back to the left;
            // hw and hh are the half-width and half-height.
            Poly(px, w, h, new[] { cx - hw, cy, cx, cy + hh, cx + hw, cy, cx, cy - hh, cx - hw, cy }, th);
        }

        static void FillDiamond(UnityEngine.Color[] px, int w, int h, float cx, float cy, float hw, float hh)
        {
            for (int y = UnityEngine.Mathf.Max(0, (int)(cy - hh - 1f)); y <= UnityEngine.Mathf.Min(h - 1, (int)(cy + hh + 1f)); y++)
                for (int x = UnityEngine.Mathf.Max(0, (int)(cx - hw - 1f)); x <= UnityEngine.Mathf.Min(w - 1, (int)(cx + hw + 1f)); x++)
                {
                    // Coverage comes from the diamond's normalised L1 distance: 1 − (|dx|/hw +
                    // |dy|/hh), times 3 and clamped, so only the outer third fades. The centre and
                    // halfway points are fully on, and a point 5/6 of the way out gives 0.5.
                    float a = UnityEngine.Mathf.Clamp01((1f - (UnityEngine.Mathf.Abs(x - cx) / hw + UnityEngine.Mathf.Abs(y - cy) / hh)) * 3f);
                    int i = y * w + x;
                    px[i] = new UnityEngine.Color(1, 1, 1, UnityEngine.Mathf.Max(px[i].a, a));
                }
        }

        /// <summary>Орнамент-разделитель: линия, гаснущая к краям, ромбы в центре и по бокам, завитки и стрелки.</summary>
        static UnityEngine.Sprite MakeKnot(int w, int h)
        {
            var px = new UnityEngine.Color[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new UnityEngine.Color(1, 1, 1, 0);
            float cy = h * 0.5f, cx = w * 0.5f;
            for (int x = 0; x < w; x++)
            {
                // The horizontal line fades with distance from the centre, alpha = 1.25 − 1.55·t
                // for t in 0..1. In a 512-wide knot a point 128 px out has t 0.5 and alpha 0.475,
                // and the line ends where alpha reaches 0, about 206 px out.
                float t = UnityEngine.Mathf.Abs(x - cx) / (w * 0.5f);
                float a = UnityEngine.Mathf.Clamp01(1.25f - t * 1.55f);
                // The line is left empty within 54 px of the centre, where the diamonds are drawn.
                if (UnityEngine.Mathf.Abs(x - cx) < 54f || a <= 0f) continue;
                int i = (int)cy * w + x;
                px[i] = new UnityEngine.Color(1, 1, 1, a);
                // The row below is drawn at 55% alpha, thickening the line to two pixels.
                px[i - w] = new UnityEngine.Color(1, 1, 1, a * 0.55f);
            }
            // Centre motif: two nested diamond outlines around a small filled diamond.
            DiamondOutline(px, w, h, cx, cy, 30f, 17f, 1.5f);
            DiamondOutline(px, w, h, cx, cy, 17f, 9.5f, 1.2f);
            FillDiamond(px, w, h, cx, cy, 5f, 3f);
            // Mirrored for side −1 (left) and +1 (right): a side diamond 76 px out, two curls 46
            // px out above and below the line, and an arrowhead at 150 px pointing outward.
            for (int side = -1; side <= 1; side += 2)
            {
                DiamondOutline(px, w, h, cx + side * 76f, cy, 18f, 10f, 1.3f);
                FillDiamond(px, w, h, cx + side * 76f, cy, 4.5f, 2.6f);
                // The curl runs from π/2 to 7π/4 on the right and to −3π/4 on the left, which is
                // its mirror image; the lower curl mirrors the upper one across the line.
                Arc(px, w, h, cx + side * 46f, cy - 11f, 15f, 1.5707964f, side > 0 ? 5.4977875f : -2.3561945f, 1.3f);
                Arc(px, w, h, cx + side * 46f, cy + 11f, 15f, -1.5707964f, side > 0 ? -5.4977875f : 2.3561945f, 1.3f);
                float tip = cx + side * 150f;
                Poly(px, w, h, new[] { tip, cy - 6f, tip + side * 12f, cy, tip, cy + 6f }, 1.3f);
            }
            var tex = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false);
            tex.SetPixels(px); tex.Apply(); tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, w, h), new UnityEngine.Vector2(.5f, .5f), 100f);
        }

        static UnityEngine.Sprite MakeDiamond(int size, bool isRing)
        {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            float c = size / 2f; float r = c - 2f;
            var px = new UnityEngine.Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // d is the L1 distance from the centre, so d = r traces a diamond 2 px inside
                    // each edge. Filled: solid inside r − 0.5 with a one-pixel fade. Ring: solid
                    // within 2 px of r − 2, fading over the next pixel, a band about 4 px wide.
                    float d = UnityEngine.Mathf.Abs(x + .5f - c) + UnityEngine.Mathf.Abs(y + .5f - c);
                    float a = isRing ? 1f - UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Abs(d - (r - 2f)) - 2f)
                                     : 1f - UnityEngine.Mathf.Clamp01(d - r + .5f);
                    px[y * size + x] = new UnityEngine.Color(1, 1, 1, a);
                }
            tex.SetPixels(px); tex.Apply(); tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f);
        }

        static UnityEngine.Sprite MakeCircle(int size, bool isRing)
        {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            float c = size / 2f; float r = c - 2f;
            var px = new UnityEngine.Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = UnityEngine.Mathf.Sqrt((x + .5f - c) * (x + .5f - c) + (y + .5f - c) * (y + .5f - c));
                    // Euclidean distance; the ring is centred 3 px inside r and solid within 2.5
                    // px of that. For size 96: r 46, ring centre 43, solid from 40.5 to 45.5.
                    float a = isRing ? 1f - UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Abs(d - (r - 3f)) - 2.5f)
                                     : 1f - UnityEngine.Mathf.Clamp01(d - r + .5f);
                    px[y * size + x] = new UnityEngine.Color(1, 1, 1, a);
                }
            tex.SetPixels(px); tex.Apply(); tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f);
        }

        /// <summary>
        /// Built once on first use: a 96-px edge glow with a 32-px fade, a 24-px outline with 2-px
        /// lines, and 256-px rays with 12 spokes.
        /// </summary>
        public static UnityEngine.Sprite EdgeGlow => edgeGlow ?? (edgeGlow = MakeEdgeGlow(96, 32));
        public static UnityEngine.Sprite Outline => outline ?? (outline = MakeOutline(24, 2));
        public static UnityEngine.Sprite Rays => rays ?? (rays = MakeRays(256, 12));

        /// <summary>Лучистое сияние: радиальный спад, модулированный spokes лучами, и яркое ядро.</summary>
        static UnityEngine.Sprite MakeRays(int size, int spokes)
        {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            float c = size / 2f;
            var px = new UnityEngine.Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + .5f - c, dy = y + .5f - c;
                    // r is the distance from the centre divided by the half size: 0 at the centre
                    // and 1 at the middle of each edge.
                    float r = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy) / c;
                    float fall = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(1f - r), 2f);
                    // cos(angle × spokes) peaks spokes times around the circle; the 8th power
                    // narrows the peaks into rays, and negative values are clipped to 0. With 12
                    // spokes the rays are 30° apart.
                    float ray = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Cos(UnityEngine.Mathf.Atan2(dy, dx) * spokes)), 8f);
                    float core = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(1f - r), 7f);
                    // Alpha mixes 30% plain falloff, 70% ray-weighted falloff and a sharp core. At
                    // r 0.5 on a ray: 0.25 + 0.0078 × 0.7 ≈ 0.255; between rays 0.075 + 0.005 ≈
                    // 0.08.
                    px[y * size + x] = new UnityEngine.Color(1, 1, 1, UnityEngine.Mathf.Clamp01(fall * (0.3f + 0.7f * ray) + core * 0.7f));
                }
            tex.SetPixels(px); tex.Apply();
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp; tex.filterMode = UnityEngine.FilterMode.Bilinear;
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f);
        }

        /// <summary>Белая обводка фигуры спрайта снаружи непрозрачной области, толщиной thick пикселей.</summary>
        public static UnityEngine.Sprite ShapeOutline(UnityEngine.Sprite src, int thick = 4)
        {
            if (src == null) return null;
            // Cached per source sprite. A null is stored before the work starts, so a source that
            // fails (no texture, unreadable pixels) returns that null on later calls without
            // trying again.
            if (outlines.TryGetValue(src, out var cached)) return cached;
            outlines[src] = null;
            UnityEngine.Texture2D tex;
            try
            {
                tex = src.texture;
                if (tex == null) return null;
            }
            catch { return null; }
            UnityEngine.Color32[] source;
            // GetPixels32 throws for textures made unreadable, such as the icon atlas; that case
            // returns null.
            try { source = tex.GetPixels32(); }
            catch { return null; }
            // The whole texture is processed, not just the sprite rect, and the result has the
            // full texture size.
            int w = tex.width, h = tex.height;
            var solid = new bool[w * h];
            // A pixel counts as solid when its alpha is over 128.
            for (int i = 0; i < solid.Length; i++) solid[i] = source[i].a > 128;
            // Dilation by a square of radius thick, done in two passes: horizontal into wide, then
            // vertical; the outline is the dilated area minus the solid shape.
            var wide = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool hit = false;
                    for (int k = -thick; k <= thick && !hit; k++)
                    {
                        int nx = x + k;
                        if (nx >= 0 && nx < w) hit = solid[y * w + nx];
                    }
                    wide[y * w + x] = hit;
                }
            var px = new UnityEngine.Color32[w * h];
            var clear = new UnityEngine.Color32(255, 255, 255, 0);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool hit = false;
                    for (int k = -thick; k <= thick && !hit; k++)
                    {
                        int ny = y + k;
                        if (ny >= 0 && ny < h) hit = wide[ny * w + x];
                    }
                    int i = y * w + x;
                    // With thick 4 a clear pixel lights up when any solid pixel lies within a 9×9
                    // square around it, so the band reaches diagonally around corners too.
                    px[i] = hit && !solid[i] ? new UnityEngine.Color32(255, 255, 255, 255) : clear;
                }
            var result = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false);
            result.SetPixels32(px); result.Apply();
            result.wrapMode = UnityEngine.TextureWrapMode.Clamp; result.filterMode = UnityEngine.FilterMode.Bilinear;
            var sp = UnityEngine.Sprite.Create(result, new UnityEngine.Rect(0, 0, w, h), new UnityEngine.Vector2(.5f, .5f), src.pixelsPerUnit);
            outlines[src] = sp;
            return sp;
        }

        /// <summary>9-срез свечения вокруг прямоугольника: внутри пусто, наружу гаснет на pad пикселей.</summary>
        static UnityEngine.Sprite MakeEdgeGlow(int size, int pad)
        {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            var px = new UnityEngine.Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far a pixel lies outside the inner square from pad to
                    // size − pad; inside, both are 0 and alpha is 0, so the centre of the slice
                    // stays empty.
                    float dx = UnityEngine.Mathf.Max(new float[] { pad - x - .5f, x + .5f - (size - pad), 0f });
                    float dy = UnityEngine.Mathf.Max(new float[] { pad - y - .5f, y + .5f - (size - pad), 0f });
                    float d = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy);
                    // Falloff is (1 − d/pad)^2.4: with pad 32, a point 8 px out gives 0.75^2.4 ≈
                    // 0.50, and alpha reaches 0 at pad.
                    float a = d <= 0.001f ? 0f : UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(1f - d / pad), 2.4f);
                    px[y * size + x] = new UnityEngine.Color(1, 1, 1, a);
                }
            tex.SetPixels(px); tex.Apply();
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp; tex.filterMode = UnityEngine.FilterMode.Bilinear;
            // Borders equal pad, so 9-slicing keeps the glow band at a fixed width while the empty
            // centre stretches.
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f, 0,
                UnityEngine.SpriteMeshType.FullRect, new UnityEngine.Vector4(pad, pad, pad, pad));
        }

        static UnityEngine.Sprite MakeOutline(int size, int line)
        {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            var px = new UnityEngine.Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // An opaque frame line pixels wide around a clear centre; Point filtering
                    // keeps its edges crisp.
                    bool edge = x < line || y < line || x >= size - line || y >= size - line;
                    px[y * size + x] = new UnityEngine.Color(1, 1, 1, edge ? 1f : 0f);
                }
            tex.SetPixels(px); tex.Apply();
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp; tex.filterMode = UnityEngine.FilterMode.Point;
            // Borders of line + 1 put the slice edge just inside the clear centre, so the
            // stretched middle carries no frame pixels.
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f, 0,
                UnityEngine.SpriteMeshType.FullRect, new UnityEngine.Vector4(line + 1, line + 1, line + 1, line + 1));
        }

        /// <summary>Отметка закреплённого окна: свечение и контур, включаемые возвращённым действием.</summary>
        public static System.Action<bool> PinMark(UnityEngine.RectTransform win, float spread = 20f, float top = 0f)
        {
            // The glow reaches spread units past the window on each side, with its top edge pulled
            // in by top; the line hugs the window and is lowered by top as well.
            var glow = Image(win, "PinGlow", EdgeGlow, PinGlow, UnityEngine.UI.Image.Type.Sliced);
            glow.preserveAspect = false; glow.raycastTarget = false;
            var grt = glow.rectTransform;
            grt.anchorMin = UnityEngine.Vector2.zero; grt.anchorMax = UnityEngine.Vector2.one;
            grt.offsetMin = new UnityEngine.Vector2(-spread, -spread);
            grt.offsetMax = new UnityEngine.Vector2(spread, spread - top);
            var edge = Image(win, "PinLine", Outline, PinLine, UnityEngine.UI.Image.Type.Sliced);
            edge.preserveAspect = false; edge.raycastTarget = false;
            var ert = edge.rectTransform;
            ert.anchorMin = UnityEngine.Vector2.zero; ert.anchorMax = UnityEngine.Vector2.one;
            ert.offsetMin = UnityEngine.Vector2.zero;
            ert.offsetMax = new UnityEngine.Vector2(0, -top);
            // Both start hidden; the returned action switches them on and off together.
            glow.gameObject.SetActive(false);
            edge.gameObject.SetActive(false);
            return on =>
            {
                // Unity's null test guards against the images having been destroyed along with the
                // window.
                if (glow == null || edge == null) return;
                glow.gameObject.SetActive(on);
                edge.gameObject.SetActive(on);
                if (!on) return;
                // Each time the mark is switched on, the glow moves behind all of the window's
                // other children and the line in front of them.
                glow.transform.SetAsFirstSibling();
                edge.transform.SetAsLastSibling();
            };
        }

        static UnityEngine.Sprite MakeGlow(int size)
        {
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
            float c = size / 2f; var px = new UnityEngine.Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float d = UnityEngine.Mathf.Sqrt((x + .5f - c) * (x + .5f - c) + (y + .5f - c) * (y + .5f - c)) / c;
                // Radial falloff (1 − d)^2.2 with d scaled to the half size; halfway out gives
                // 0.5^2.2 ≈ 0.22.
                float t = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Clamp01(1f - d), 2.2f);
                px[y * size + x] = new UnityEngine.Color(1, 1, 1, t);
            }
            tex.SetPixels(px); tex.Apply(); tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f);
        }

        /// <summary>Шрифт HUD игры, иначе первый найденный TMP-шрифт.</summary>
        public static TMP_FontAsset HudFont()
        {
            var hud = global::Hud.instance;
            var probe = hud != null ? hud.m_healthText : null;
            if (probe != null && probe.font != null) return probe.font;
            return UnityEngine.Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f != null);
        }

        /// <summary>Подбирает шрифты игры для фирменных надписей, заголовков и основного текста.</summary>
        public static void FindFonts()
        {
            // A non-null BodyFont marks the search as done; if it is still null, Font() runs the
            // search again on its next call.
            if (BodyFont != null) return;
            var all = UnityEngine.Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f => f != null).ToArray();
            // The brand font is matched by exact name first, then by the first font whose
            // lowercase name contains one of the keys, tried in key order.
            BrandFont = all.FirstOrDefault(f => f.name == "Valheim-Norsebold")
                ?? FindFont(new[] { "norsebold", "norse-bold", "norse bold", "norse" }, all);
            // Title and body use the same key list, so they normally resolve to the same font; the
            // title also falls back to the first loaded font and then TMP's default.
            TitleFont = FindFont(new[] { "averiaserif", "averia", "norse" }, all)
                     ?? all.FirstOrDefault() ?? TMP_Settings.defaultFontAsset;
            BodyFont = FindFont(new[] { "averiaserif", "averia", "norse" }, all) ?? TitleFont;
            // Logs the chosen fonts together with every available font name.
            Plugin.Log.LogInfo("UI fonts: title=" + TitleFont?.name + " body=" + BodyFont?.name
                + "; available: " + string.Join(", ", all.Select(f => f.name)));
        }

        public static UnityEngine.GameObject Go(string name, UnityEngine.Transform parent)
        {
            var go = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform));
            // worldPositionStays false makes the new RectTransform take its local values relative
            // to the parent instead of keeping a world placement.
            go.transform.SetParent(parent, false);
            return go;
        }
        public static UnityEngine.RectTransform Rect(this UnityEngine.GameObject go, UnityEngine.Vector2 anchor, UnityEngine.Vector2 pos, UnityEngine.Vector2 size, UnityEngine.Vector2? pivot = null)
        {
            var rt = go.GetComponent<UnityEngine.RectTransform>();
            // A point anchor: with anchorMin equal to anchorMax, pos is measured from that point
            // and size is the absolute size. The pivot defaults to the centre.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot ?? new UnityEngine.Vector2(.5f, .5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }
        public static UnityEngine.RectTransform Stretch(UnityEngine.GameObject go, float l = 0, float r = 0, float t = 0, float b = 0)
        {
            var rt = go.GetComponent<UnityEngine.RectTransform>();
            // Fills the parent with insets l, r, t and b from the left, right, top and bottom;
            // negative values reach outside the parent, as SurfaceShadow uses.
            rt.anchorMin = UnityEngine.Vector2.zero; rt.anchorMax = UnityEngine.Vector2.one;
            rt.offsetMin = new UnityEngine.Vector2(l, b); rt.offsetMax = new UnityEngine.Vector2(-r, -t);
            return rt;
        }
        public static UnityEngine.UI.Image Image(UnityEngine.Transform parent, string name, UnityEngine.Sprite sp = null, UnityEngine.Color? color = null, UnityEngine.UI.Image.Type type = UnityEngine.UI.Image.Type.Simple)
        {
            var img = Go(name, parent).AddComponent<UnityEngine.UI.Image>();
            // New images ignore raycasts; callers that need clicks turn them back on, as Button
            // does for its background.
            img.sprite = sp; img.color = color ?? UnityEngine.Color.white; img.raycastTarget = false; img.type = type;
            // Simple images keep their aspect except for White, which has to stretch to fill its
            // rect; sliced and tiled images keep Unity's default of false.
            if (type == UnityEngine.UI.Image.Type.Simple) img.preserveAspect = sp != White;
            return img;
        }

        public static UnityEngine.UI.Image Panel(UnityEngine.Transform parent, string name, string spriteName, UnityEngine.Color c, bool tiled = false)
        {
            // A game sprite found by name is drawn sliced, or tiled on request; when it is
            // missing, a flat dark White fill with the requested alpha stands in, drawn Simple.
            var sp = S(spriteName);
            var img = Image(parent, name, sp ?? White, sp != null ? c : new UnityEngine.Color(.12f, .1f, .08f, c.a),
                sp == null ? UnityEngine.UI.Image.Type.Simple : tiled ? UnityEngine.UI.Image.Type.Tiled : UnityEngine.UI.Image.Type.Sliced);
            img.preserveAspect = false;
            return img;
        }

        /// <summary>Добавляет TextMeshProUGUI; при заданном шрифте объект на время выключается,
        /// чтобы компонент не инициализировался шрифтом по умолчанию.</summary>
        public static TMPro.TextMeshProUGUI TextOn(UnityEngine.GameObject go, TMP_FontAsset font)
        {
            if (go == null) return null;
            bool active = go.activeSelf;
            // Switching the object off first keeps the new component from initialising with the
            // default font; afterwards the object returns to its earlier activeSelf, so an
            // inactive object stays inactive.
            if (font != null) go.SetActive(false);
            var t = go.AddComponent<TMPro.TextMeshProUGUI>();
            if (font != null)
            {
                t.font = font;
                go.SetActive(active);
            }
            return t;
        }

        public static void TextOutline(TMPro.TMP_Text t, float width, UnityEngine.Color32 color)
        {
            if (t == null) return;
            var text = t as TMPro.TextMeshProUGUI;
            if (text != null && text.canvasRenderer == null) return;
            t.outlineWidth = width; t.outlineColor = color;
        }

        public static TMP_FontAsset Font(bool title = false)
        {
            // Font discovery runs lazily, and the fallback chain ends with HudFont, which tries
            // the HUD's health text font and then any loaded TMP font.
            if (BodyFont == null || TitleFont == null) FindFonts();
            var desired = title ? TitleFont : BodyFont;
            return desired ?? TitleFont ?? BodyFont ?? HudFont();
        }

        public static TMPro.TextMeshProUGUI Text(UnityEngine.Transform parent, string name, string text, float size, UnityEngine.Color color, TMPro.TextAlignmentOptions align = TMPro.TextAlignmentOptions.Center, bool title = false)
        {
            var t = TextOn(Go(name, parent), Font(title));
            t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
            // Text defaults: no raycasts, normal word wrapping and rich text on; Button overrides
            // the wrapping for its label.
            t.raycastTarget = false; t.textWrappingMode = TMPro.TextWrappingModes.Normal; t.richText = true;
            return t;
        }

        /// <summary>Мягкая тень под поверхностью: 9-срез, растянутый за края родителя.</summary>
        public static void SurfaceShadow(UnityEngine.Transform parent, float inset = 0f)
        {
            // The 64×64 shadow sprite is built once and shared by every call.
            if (surfaceShadow == null)
            {
                var tex = new UnityEngine.Texture2D(64, 64, UnityEngine.TextureFormat.RGBA32, false);
                for (int py = 0; py < 64; py++)
                    for (int px = 0; px < 64; px++)
                    {
                        // dx and dy measure distance outside the inner square 16..47, and distance
                        // is their squared sum. Inside, alpha is 0.44; outside, 0.44·e^(−d²/45),
                        // so 6 px out gives about 0.20 and 16 px out about 0.0015.
                        float dx = UnityEngine.Mathf.Max(new float[] { 16 - px, px - 47, 0 });
                        float dy = UnityEngine.Mathf.Max(new float[] { 16 - py, py - 47, 0 });
                        float distance = dx * dx + dy * dy;
                        float a = 0.44f * UnityEngine.Mathf.Exp(-distance / 45f);
                        tex.SetPixel(px, py, new UnityEngine.Color(0, 0, 0, a));
                    }
                tex.Apply();
                tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                tex.filterMode = UnityEngine.FilterMode.Bilinear;
                // A 20-px border on every side leaves a 24-px centre that stretches, while the
                // soft rim keeps its size.
                surfaceShadow = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, 64, 64),
                    new UnityEngine.Vector2(.5f, .5f), 100f, 0,
                    UnityEngine.SpriteMeshType.FullRect, new UnityEngine.Vector4(20, 20, 20, 20));
            }
            var glow = Image(parent, "SurfaceShadow", surfaceShadow, UnityEngine.Color.white, UnityEngine.UI.Image.Type.Sliced);
            glow.preserveAspect = false;
            // The shadow reaches 14 units past the parent on each side (the top by 14 − inset),
            // then shifts 2 right and 5 down so it reads as a drop shadow.
            Stretch(glow.gameObject, -14, -14, inset - 14, -14).anchoredPosition += new UnityEngine.Vector2(2, -5);
            // As first sibling it draws behind the parent's other children.
            glow.transform.SetAsFirstSibling();
        }

        /// <summary>Мягкий белый прямоугольник-9-срез для свечения кнопок.</summary>
        public static UnityEngine.Sprite SoftBox
        {
            get
            {
                if (softBox != null) return softBox;
                const int size = 160, slice = 56;
                var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, false);
                for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    // d and e measure distance outside the central square 56..103, and dist
                    // divides their length by slice. Alpha (1 − dist)^2.4 leaves the inside opaque
                    // and fades the 56-px rim to 0 at the outer edge.
                    float d = UnityEngine.Mathf.Max(new float[] { slice - x, x - (size - slice - 1), 0 });
                    float e = UnityEngine.Mathf.Max(new float[] { slice - y, y - (size - slice - 1), 0 });
                    float dist = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Sqrt(d * d + e * e) / slice);
                    tex.SetPixel(x, y, new UnityEngine.Color(1f, 1f, 1f, UnityEngine.Mathf.Pow(1f - dist, 2.4f)));
                }
                tex.Apply(); tex.wrapMode = UnityEngine.TextureWrapMode.Clamp; tex.filterMode = UnityEngine.FilterMode.Bilinear;
                softBox = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, size, size), new UnityEngine.Vector2(.5f, .5f), 100f, 0,
                    UnityEngine.SpriteMeshType.FullRect, new UnityEngine.Vector4(slice, slice, slice, slice));
                return softBox;
            }
        }
        public static UnityEngine.UI.Image ButtonGlow(UnityEngine.Transform parent, UnityEngine.Vector2 anchor,
            UnityEngine.Vector2 pos, UnityEngine.Vector2 size, UnityEngine.Color color, float spread = 56f)
        {
            var glow = Image(parent, "Glow", SoftBox, color, UnityEngine.UI.Image.Type.Sliced);
            glow.preserveAspect = false; glow.raycastTarget = false;
            // The glow rect is the button size plus spread on each side; the default spread 56
            // matches SoftBox's 56-px slice, so on a canvas with 100 reference pixels per unit the
            // opaque centre lines up with the button.
            Rect(glow.gameObject, anchor, pos, size + new UnityEngine.Vector2(spread * 2, spread * 2), null);
            return glow;
        }
        public static UnityEngine.UI.Button Button(UnityEngine.Transform parent, string label, UnityEngine.Vector2 anchor, UnityEngine.Vector2 pos,
            UnityEngine.Vector2 size, UnityEngine.Events.UnityAction onClick, float fontSize = 18, bool primary = false, UnityEngine.Color? tint = null)
        {
            var go = Go("Btn_" + label, parent);
            Rect(go, anchor, pos, size, null);
            // Children are added in draw order: the shadow (moved to first sibling), the
            // background, then the label.
            SurfaceShadow(go.transform);
            var bg = Image(go.transform, "Background", ArtButton("normal"), UnityEngine.Color.white, UnityEngine.UI.Image.Type.Sliced);
            // Only the background receives raycasts, and it becomes the button's target graphic.
            bg.preserveAspect = false; bg.raycastTarget = true;
            Stretch(bg.gameObject);
            UnityEngine.UI.Image glow = null;
            var txt = Text(go.transform, "Label", label, fontSize, Body, TMPro.TextAlignmentOptions.Center);
            Stretch(txt.gameObject, 16, 16, 3, 3);
            // The label auto-sizes between fontSize − 2 and fontSize on a single line, inset 16 at
            // the sides and 3 at the top and bottom.
            txt.enableAutoSizing = true; txt.fontSizeMin = fontSize - 2f; txt.fontSizeMax = fontSize;
            txt.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            var btn = go.AddComponent<UnityEngine.UI.Button>();
            // Unity's built-in transition is off; visual feedback is left to the
            // PaintedButtonFeedback component bound below.
            btn.targetGraphic = bg;  btn.transition = UnityEngine.UI.Selectable.Transition.None;
            btn.onClick.AddListener(onClick);
            var feedback = go.AddComponent<PaintedButtonFeedback>();
            feedback.Bind(btn, bg, glow, txt, primary);
            if (tint.HasValue) feedback.Tint = tint.Value;
            return btn;
        }

        /// <summary>
        /// Palette aliases copied from TreeStyle when this class is first initialised.
        /// </summary>
        public static readonly UnityEngine.Color Gold = TreeStyle.Gold;
        public static readonly UnityEngine.Color Body = TreeStyle.Body;
        public static readonly UnityEngine.Color Dim = TreeStyle.Dim;
        public static readonly UnityEngine.Color Danger = TreeStyle.Danger;

        /// <summary>
        /// Game sprites found by S, keyed by sprite name.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> sprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// Names and specs already warned about, so each one logs its warning once.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> missing = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Sprites marked as painted artwork by RegisterCraftArt, AttributeIcon, Tile, ThemeIcon,
        /// V2Art and MasteryIcon, and queried by IsPainted.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<UnityEngine.Sprite> painted = new System.Collections.Generic.HashSet<UnityEngine.Sprite>();
        /// <summary>
        /// One sprite per icon index: an atlas cell, painted art, or Placeholder when headless.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, UnityEngine.Sprite> tiles = new System.Collections.Generic.Dictionary<int, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> classArts = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// Named class art with a fixed resource; "base" maps to the shared portrait file.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> classFiles = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "base", "PassiveTree.class.png" },
        };
        /// <summary>
        /// Slot 0 is neutral, and slots 1–3 hold the attributes that AttributeOf returns as 0–2.
        /// </summary>
        static readonly UnityEngine.Sprite[] attributeIcons = new UnityEngine.Sprite[4];
        static readonly string[] attributeArt = { "attribute-neutral", "attribute-dexterity", "attribute-strength", "attribute-intelligence" };
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> availabilityCrowns = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// Shared cache for painted frames, set frames, start knots, portrait rings and start
        /// marks; keys are resource name parts, and misses are stored as null.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> frames = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// NodeFrame's cache indexed by [size &amp; 15, state slot]; frameTried tells a stored null
        /// apart from a slot not yet tried.
        /// </summary>
        static readonly UnityEngine.Sprite[,] frameByKind = new UnityEngine.Sprite[16, 3];
        static readonly bool[,] frameTried = new bool[16, 3];
        static readonly UnityEngine.Sprite[] mnFrame = new UnityEngine.Sprite[3];
        static readonly bool[] mnTried = new bool[3];
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D> zoneTex = new System.Collections.Generic.Dictionary<string, UnityEngine.Texture2D>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> abyssSprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> art5 = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// tipSprites holds many kinds of art under distinct prefixes or suffixes; raritySprites
        /// serves Rarity, and inventorySlotSprites serves slot frames, kit pieces and slot effects.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> tipSprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>(), raritySprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>(), inventorySlotSprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// 9-slice inset shared by every rarity-kit piece loaded at ppu 200.
        /// </summary>
        static readonly UnityEngine.Vector4 RarityKitBorder = new UnityEngine.Vector4(28, 28, 28, 28);
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> rarityPieces = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<int, UnityEngine.Sprite> rarityShapeGlows = new System.Collections.Generic.Dictionary<int, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> tipIcons = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> winSprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> barSprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> ctlSprites = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();

        /// <summary>Границы 9-среза для спрайтов лестницы и рамки подсказки.</summary>
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Vector4> LadderBorders
            = new System.Collections.Generic.Dictionary<string, UnityEngine.Vector4>
            {
                { "card-base", new UnityEngine.Vector4(32f, 24f, 32f, 24f) },
                { "card-selected-fill", new UnityEngine.Vector4(32f, 24f, 32f, 24f) },
                { "card-selected-edge", new UnityEngine.Vector4(32f, 24f, 32f, 24f) },
                { "card-available-edge", new UnityEngine.Vector4(32f, 24f, 32f, 24f) },
                { "card-hover-edge", new UnityEngine.Vector4(32f, 24f, 32f, 24f) },
                { "card-locked-scrim", new UnityEngine.Vector4(32f, 24f, 32f, 24f) },
                { "tooltip-frame", new UnityEngine.Vector4(36f, 28f, 36f, 28f) },
            };

        /// <summary>
        /// Mastery art per semantic id, misses included.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> masteryArt = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.HashSet<UnityEngine.Sprite> diamondPainted = new System.Collections.Generic.HashSet<UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> themeArt = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> v2Art = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// Real time of the last failed search per name, read by S's 10-second throttle.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, float> missedAt = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// ShapeOutline results per source sprite; a null value marks a source that failed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<UnityEngine.Sprite, UnityEngine.Sprite> outlines = new System.Collections.Generic.Dictionary<UnityEngine.Sprite, UnityEngine.Sprite>();

        /// <summary>
        /// Line and glow tints used by PinMark; the glow carries 55% alpha.
        /// </summary>
        public static readonly UnityEngine.Color PinLine = new UnityEngine.Color(0.96f, 0.82f, 0.47f, 1f);
        public static readonly UnityEngine.Color PinGlow = new UnityEngine.Color(1.00f, 0.78f, 0.36f, 0.55f);

        /// <summary>
        /// Keys are tried in order, each scanning all fonts by lowercase substring, so an earlier
        /// key wins even when a later key would match a font earlier in the list.
        /// </summary>
        static TMP_FontAsset FindFont(string[] keys, TMP_FontAsset[] all)
        { foreach (var k in keys) { var f = all.FirstOrDefault(x => x.name.ToLowerInvariant().Contains(k)); if (f != null) return f; } return null; }
    }
}
