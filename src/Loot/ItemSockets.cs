using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Loot
{
    // Item sockets. Every socket has a kind: runic takes any sigil, divine the same,
    // corrupted takes only a Sigil of Blight, and phantom sockets sit past the normal
    // limit. The kinds are stored one character each under Key (a bare number reads as
    // that many runic); the sigils held are stored pipe-separated under SigilKey.
    public static class ItemSockets
    {
        public const string Key = "pt.sockets";
        public const int Max = 3;

        private const int Most = 4;
        public const char Runic = 'r';
        public const char Corrupted = 'c';
        public const char Divine = 'd';

        public const string RunicPunch = "PT_RunicPunch";
        public const string CorruptedPunch = "PT_CorruptedPunch";

        public const string DivinePunch = "PT_DivinePunch";
        public const string SigilKey = "pt.sigils";
        static readonly string[] Gear = { "weapon", "armour", "shield" };

        // Every sigil there is, with the item tags it can go into
        public static readonly Sigil[] Sigils = {
            new Sigil { Id = "PT_SigilFirstStorm", Tags = Gear },
            new Sigil { Id = "PT_SigilOfFire", Tags = Gear },
            new Sigil { Id = "PT_SigilOfFrost", Tags = Gear },
            new Sigil { Id = "PT_SigilOfLightning", Tags = Gear },
            new Sigil { Id = "PT_SigilOfPoison", Tags = Gear },
            new Sigil { Id = "PT_SigilAncientRoots", Tags = Gear },
            new Sigil { Id = "PT_SigilGraveMire", Tags = Gear },
            new Sigil { Id = "PT_SigilFrostWing", Tags = Gear },
            new Sigil { Id = "PT_SigilAshenCrown", Tags = Gear },
            new Sigil { Id = "PT_SigilMistHive", Tags = Gear },
            new Sigil { Id = "PT_SigilLastFlame", Tags = Gear },
            new Sigil { Id = "PT_SigilBrokenChains", Tags = Gear },
            new Sigil { Id = "PT_SigilFirstOath", Tags = Gear },
            new Sigil { Id = "PT_SigilOathDevourer", Tags = Gear, Blight = true },
            new Sigil { Id = "PT_SigilCrimsonBrood", Tags = Gear, Blight = true },
        };

        // The elemental sigils are never boss sigils
        static readonly string[] Elemental = {
            "PT_SigilOfFire", "PT_SigilOfFrost", "PT_SigilOfLightning", "PT_SigilOfPoison",
        };

        // Odds of one, two or three sockets once a roll gives any
        static readonly float[] HowMany = { 0.85f, 0.13f, 0.02f };
        // Horizontal offsets of up to three sockets
        static readonly float[] AtX = { -0.30f, 0f, 0.30f };
        // Horizontal offsets of four sockets
        static readonly float[] AtX4 = { -0.36f, -0.12f, 0.12f, 0.36f };

        // Vertical offset of an empty socket from the icon's centre
        const float AtY = -0.24f;
        // An empty socket's size, as a share of the icon's smaller side
        const float Size = 0.21f;
        // A socket that can take the armed sigil, as a share of the icon's smaller side
        const float Big = 0.30f;

        static Sprite runic;
        static Sprite corrupted;
        static Sprite divine;
        static Sprite phantom;

        // The normal sockets an item may have: three plus what corruption adds
        public static int MaxOf(ItemDrop.ItemData it)
        {
            return Max + ItemCorruption.ExtraSockets(it);
        }

        // The socket kind a punch item makes, or '\0' for anything else
        public static char KindOfPunch(string id)
        {
            switch (id)
            {
                case CorruptedPunch:
                    return Corrupted;
                case DivinePunch:
                    return Divine;
                case RunicPunch:
                    return Runic;
                default:
                    return '\0';
            }
        }

        // Sockets in a strip over the item's icon. An empty socket is drawn as a ring in
        // its kind's colors, a filled one carries the sigil's icon on top of it.
        public static void Sync(InventoryElement element, ItemDrop.ItemData item)
        {
            if (element == null || element.m_icon == null)
            {
                return;
            }
            Sync(element.m_icon.transform, item, element);
        }

        // The strip, drawn into whatever host owns the item's icon
        public static void Sync(Transform host, ItemDrop.ItemData item, InventoryElement element)
        {
            if (host == null)
            {
                return;
            }
            // Sync runs every time the slot is drawn, so the strip is created once under this name
            // and looked up again on later calls.
            Transform strip = host.Find("PT_Sockets");
            // An item that cannot carry sockets draws no strip even if a socket key is stored on
            // it.
            string kinds = CanHave(item) ? Kinds(item) : "";
            string[] contents = CanHave(item) ? Contents(item) : new string[0];
            // With no sockets the strip is hidden, not destroyed, so it can be shown again without
            // being rebuilt.
            if (kinds.Length == 0)
            {
                if (strip != null && strip.gameObject.activeSelf)
                {
                    strip.gameObject.SetActive(false);
                }
                return;
            }
            // The sigil the player has armed, so the strip shows where it could go
            string armed = element != null ? Identify.ArmedSigil : null;
            if (strip == null)
            {
                GameObject strip_obj = new GameObject("PT_Sockets",
                    typeof(RectTransform));
                strip_obj.transform.SetParent(host, false);
                ((RectTransform)strip_obj.transform).anchorMin = Vector2.zero;
                ((RectTransform)strip_obj.transform).anchorMax = Vector2.one;
                ((RectTransform)strip_obj.transform).offsetMax = Vector2.zero;
                ((RectTransform)strip_obj.transform).offsetMin = Vector2.zero;
                strip = strip_obj.transform;
            }
            // Only missing children are made. When the count drops, the extra children stay and
            // are hidden in the loop below.
            for (int i = strip.childCount; i < kinds.Length; i++)
            {
                GameObject child = new GameObject("Socket" + i,
                    typeof(RectTransform));
                child.transform.SetParent(strip, false);
                Image image = child.AddComponent<Image>();
                image.raycastTarget = false;
                image.preserveAspect = true;
                RectTransform rect = image.rectTransform;
                rect.anchorMin = new Vector2(0.5f, 0.26f);
                rect.anchorMax = new Vector2(0.5f, 0.26f);
                rect.sizeDelta = Vector2.zero;
                rect.pivot = new Vector2(0.5f, 0.5f);
            }
            if (!strip.gameObject.activeSelf)
            {
                strip.gameObject.SetActive(true);
            }
            CanvasGroup group = strip.GetComponent<CanvasGroup>()
                ?? strip.gameObject.AddComponent<CanvasGroup>();
            // With a sigil armed the strip ignores parent canvas groups, so the sockets stay fully
            // visible even when the slot itself is faded.
            group.ignoreParentGroups = armed != null;
            group.alpha = 1;
            // The strip never takes clicks, so drops still reach the slot underneath.
            group.blocksRaycasts = false;
            // With a sigil armed, sockets that cannot take it are dimmed
            int over = armed != null ? SocketUnderMouse(element) : -1;
            // Sizes follow the icon's smaller side, so a 64 by 48 icon gives 48; an empty socket
            // is then about 10 wide and a lit one about 14.4.
            Vector2 face = ((RectTransform)host).rect.size;
            float diameter = Mathf.Min(face.x, face.y);
            float empty = diameter * Size;
            // Up to three sockets use AtX, four use AtX4, and five or more are spread evenly,
            // because the fixed tables run out of entries.
            float[] ledge = kinds.Length > 4 ? Spread(kinds.Length)
                : kinds.Length > 3 ? AtX4 : AtX;
            // More than four sockets get smaller the more there are
            float scale = kinds.Length > 4
                ? Mathf.Clamp(4f / kinds.Length, 0.55f, 1f) : 1f;
            for (int i = 0; i < strip.childCount; i++)
            {
                Transform socket = strip.GetChild(i);
                bool take = i < kinds.Length;
                if (socket.gameObject.activeSelf != take)
                {
                    socket.gameObject.SetActive(take);
                }
                if (!take)
                {
                    continue;
                }
                bool lit = armed != null && Fits(item, armed, i);
                // The socket under the mouse grows by 12%, but only when it is lit.
                float wide = (lit ? diameter * Big * (i == over ? 1.12f : 1f)
                    : empty) * scale;
                RectTransform rect = (RectTransform)socket;
                rect.sizeDelta = new Vector2(wide, wide);
                // Lit sockets are raised: Big - 0.5 puts their centre at -0.2 from the middle,
                // while empty ones sit at AtY, -0.24.
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f + ledge[i],
                    0.5f + (lit ? Big - 0.5f : AtY));
                Image image = socket.GetComponent<Image>();
                Sprite sprite = Sprite(kinds[i]);
                if (image.sprite != sprite)
                {
                    image.sprite = sprite;
                }
                // While a sigil is armed, sockets that cannot take it are drawn at 45% alpha; the
                // lit socket under the mouse gets a warm tint.
                image.color = armed != null && !lit ? new Color(1, 1, 1, 0.45f)
                    : i == over && lit ? new Color(1f, 1f, 0.85f, 1)
                    : Color.white;
                Transform sigil = socket.Find("Sigil");
                // Contents is as long as Kinds, so this check only matters for children created
                // for a longer list.
                string held = i < contents.Length ? contents[i] : null;
                // Drawn over the socket's own face
                if (held != null && sigil == null)
                {
                    GameObject child = new GameObject("Sigil",
                        typeof(RectTransform));
                    child.transform.SetParent(socket, false);
                    Image image2 = child.AddComponent<Image>();
                    image2.raycastTarget = false;
                    image2.preserveAspect = true;
                    RectTransform rect2 = image2.rectTransform;
                    rect2.anchorMin = new Vector2(0.1f, 0.1f);
                    rect2.anchorMax = new Vector2(0.9f, 0.9f);
                    rect2.offsetMax = rect2.offsetMin = Vector2.zero;
                    sigil = child.transform;
                }
                if (sigil != null)
                {
                    // Emptied sockets keep their Sigil child and just hide it, so it can be used
                    // again when they are filled.
                    sigil.gameObject.SetActive(held != null);
                    if (held != null)
                    {
                        sigil.GetComponent<Image>().sprite = IconOf(held);
                    }
                }
            }
        }

        // Spaces `n` sockets evenly across most of the band
        static float[] Spread(int n)
        {
            float[] x = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Runs from -0.4 to 0.4. With n = 5 the offsets are -0.4, -0.2, 0, 0.2 and 0.4. It
                // is only called with n greater than 4, so n - 1 is never zero.
                x[i] = -0.4f + 0.8f * i / (n - 1);
            }
            return x;
        }

        // The ring drawn for an empty socket of this kind
        public static Sprite Sprite(char kind)
        {
            if (kind == Phantom)
            {
                // Each kind's texture is built once, on first use, and cached in its static field.
                return phantom ?? (phantom = Make(new Color(0.55f, 0.52f, 0.62f),
                    new Color(0.95f, 0.93f, 1f), new Color(0.78f, 0.62f, 1f)));
            }
            if (kind == Corrupted)
            {
                return corrupted ?? (corrupted = Make(new Color(0.16f, 0.12f, 0.12f),
                    new Color(0.55f, 0.12f, 0.1f), new Color(1f, 0.2f, 0.15f)));
            }
            if (kind == Divine)
            {
                return divine ?? (divine = Make(new Color(0.42f, 0.3f, 0.08f),
                    new Color(1f, 0.86f, 0.42f), new Color(1f, 0.85f, 0.3f)));
            }
            // Any kind that is not phantom, corrupted or divine is drawn as runic.
            return runic ?? (runic = Make(new Color(0.22f, 0.21f, 0.2f),
                new Color(0.62f, 0.62f, 0.6f), new Color(0.35f, 0.8f, 1f)));
        }

        // A round socket: a dark edge, a shaded rim between dark and light, and a hollow
        // centre that glows towards the rim
        static Sprite Make(Color dark, Color light, Color glow)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.name = "PT_ItemSocket";
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // The pixel centre is mapped into -1 to 1, so the distance from the middle is
                    // 1 at the edge of the disc.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    Color color;
                    if (distance > 1f)
                    {
                        color = Color.clear;
                    }
                    else if (distance > 0.93f)
                    {
                        color = new Color(0.03f, 0.03f, 0.03f,
                            Mathf.Clamp01((1f - distance) / 0.07f) * 0.95f);
                    }
                    else if (distance > 0.66f)
                    {
                        // Shading is based on direction, from the lower left towards the upper
                        // right, so the rim looks lit from one side.
                        float shade = Mathf.Clamp01(0.55f + 0.45f * (-dx * 0.6f + dy * 0.8f));
                        color = Color.Lerp(dark, light, shade);
                        color.a = 1f;
                    }
                    else
                    {
                        float inner = distance / 0.66f;
                        color = Color.Lerp(new Color(0.02f, 0.02f, 0.03f),
                            new Color(0.1f, 0.1f, 0.12f), inner * inner);
                        color.a = 0.97f;
                        // The glow only starts past 70% of the hollow's radius and reaches 55%
                        // strength at the rim.
                        float rim = Mathf.Clamp01((inner - 0.7f) / 0.3f);
                        color = Color.Lerp(color, glow, rim * 0.55f);
                    }
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();
            // The cached sprites outlive scene loads, so their texture must not be unloaded along
            // with a scene.
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f),
                new Vector2(0.5f, 0.5f), 100f);
        }

        // The socket under the mouse, or -1
        public static int SocketUnderMouse(InventoryElement e)
        {
            Transform strip = e != null && e.m_icon != null
                ? e.m_icon.transform.Find("PT_Sockets") : null;
            if (strip == null || !strip.gameObject.activeInHierarchy)
            {
                return -1;
            }
            Canvas canvas = strip.GetComponentInParent<Canvas>();
            // An overlay canvas needs a null camera for the hit test; other render modes need the
            // root canvas's camera.
            Camera cam = canvas != null
                && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            for (int i = 0; i < strip.childCount; i++)
            {
                RectTransform socket = strip.GetChild(i) as RectTransform;
                // The test uses each socket's drawn rect, so it follows the enlarged, raised lit
                // sockets.
                if (socket != null && socket.gameObject.activeSelf
                    && RectTransformUtility.RectangleContainsScreenPoint(socket,
                        new Vector2(Input.mousePosition.x, Input.mousePosition.y),
                        cam))
                {
                    return i;
                }
            }
            return -1;
        }

        // The socket kinds, one character each: empty for no sockets, a bare count
        // reads as that many runic. Phantom sockets always come last.
        public static string Kinds(ItemDrop.ItemData it)
        {
            string value;
            if (it?.m_customData == null
                || !it.m_customData.TryGetValue(Key, out value)
                || string.IsNullOrEmpty(value))
            {
                return "";
            }
            if (!CanHave(it))
            {
                return "";
            }
            int bare;
            if (int.TryParse(value, out bare))
            {
                // A bare number is clamped to the item's limit, and a negative number gives no
                // sockets.
                return new string(Runic, Mathf.Clamp(bare, 0, MaxOf(it)));
            }
            int most = MaxOf(it);
            // Everything from the first phantom onward is phantom
            int firstPhantom = value.IndexOf(Phantom);
            string normal = firstPhantom < 0 ? value : value.Substring(0, firstPhantom);
            // No more than 32 phantoms are read, whatever is stored.
            int phantoms = firstPhantom < 0 ? 0
                : Mathf.Min(MostPhantom, value.Length - firstPhantom);
            // Normal kinds over the limit are cut off when read, and the stored value is left as
            // it is. The limit can shrink if corruption changes.
            if (normal.Length > most)
            {
                normal = normal.Substring(0, most);
            }
            return phantoms <= 0 ? normal : normal + new string(Phantom, phantoms);
        }

        // The kinds without the phantom sockets
        public static string NormalKinds(ItemDrop.ItemData it)
        {
            string value = Kinds(it);
            int phantom = value.IndexOf(Phantom);
            return phantom < 0 ? value : value.Substring(0, phantom);
        }

        public static int Phantoms(ItemDrop.ItemData it)
        {
            string value = Kinds(it);
            int phantom = value.IndexOf(Phantom);
            return phantom < 0 ? 0 : value.Length - phantom;
        }

        private const int MostPhantom = 32;
        public static bool AddPhantom(ItemDrop.ItemData it)
        {
            if (!CanHave(it) || Phantoms(it) >= MostPhantom)
            {
                return false;
            }
            // The phantom goes after the stored kinds, normal ones the limit hides included,
            // which keeps phantoms last and the stored sigils at their positions.
            string value;
            string kinds = Kinds(it);
            if (it.m_customData != null && it.m_customData.TryGetValue(Key, out value)
                && !int.TryParse(value, out _))
            {
                kinds = value;
            }
            Write(it, kinds + Phantom);
            return true;
        }

        // Whether any socket of the item holds a sigil
        public static bool HasSigils(ItemDrop.ItemData it)
        {
            string value;
            if (it?.m_customData == null
                || !it.m_customData.TryGetValue(SigilKey, out value))
            {
                return false;
            }
            // The entry can consist only of pipes, such as "||", which counts as holding no
            // sigils.
            foreach (string bit in value.Split(Pipe))
            {
                if (!string.IsNullOrEmpty(bit))
                {
                    return true;
                }
            }
            return false;
        }

        // A punch needs an item without sigils in its normal sockets; a corrupted or
        // divine punch also needs a runic socket to turn
        public static bool CanPunch(ItemDrop.ItemData it, char kind)
        {
            // Only normal sockets are checked, so sigils held in phantom sockets never block a
            // punch.
            if (!CanHave(it) || NormalHasSigils(it))
            {
                return false;
            }
            if (kind == Runic)
            {
                return true;
            }
            return (kind == Divine || kind == Corrupted)
                && NormalKinds(it).IndexOf(Runic) >= 0;
        }

        public static bool NormalHasSigils(ItemDrop.ItemData it)
        {
            string[] contents = Contents(it);
            int normal = NormalKinds(it).Length;
            for (int i = 0; i < normal && i < contents.Length; i++)
            {
                if (contents[i] != null)
                {
                    return true;
                }
            }
            return false;
        }

        // Replaces the normal kinds, keeping each socket's sigil by position and the
        // phantom sockets with what they held. Without any sigil left the sigil entry
        // is removed.
        static void Resize(ItemDrop.ItemData it, string normal)
        {
            string[] contents = Contents(it);
            int old = NormalKinds(it).Length;
            int phantoms = Phantoms(it);
            string[] fitted = new string[normal.Length + phantoms];
            // Sockets past the new normal length lose their sigil. CanPunch makes sure none are
            // held there before a punch.
            for (int i = 0; i < normal.Length && i < old; i++)
            {
                fitted[i] = contents[i];
            }
            for (int i = 0; i < phantoms; i++)
            {
                // Phantom contents are read from their old place, after the old normal sockets,
                // and moved to follow the new normal ones.
                fitted[normal.Length + i] = old + i < contents.Length
                    ? contents[old + i] : null;
            }
            Write(it, normal + new string(Phantom, phantoms));
            bool any = fitted.Any(x => x != null);
            if (any)
            {
                // Empty sockets are stored as empty strings between pipes, so positions stay
                // aligned with Kinds.
                it.m_customData[SigilKey] = string.Join("|", Array.ConvertAll(
                    fitted, x => x ?? ""));
            }
            else
            {
                it.m_customData?.Remove(SigilKey);
            }
        }

        public static int Count(ItemDrop.ItemData it)
        {
            return Kinds(it).Length;
        }

        public static Sigil SigilOf(string id)
        {
            foreach (Sigil sg in Sigils)
            {
                if (sg.Id == id)
                {
                    return sg;
                }
            }
            return null;
        }

        // What each socket holds, parallel to Kinds, null for empty
        public static string[] Contents(ItemDrop.ItemData it)
        {
            int slots = Count(it);
            string[] ids = new string[slots];
            string value;
            if (it?.m_customData != null && it.m_customData.TryGetValue(SigilKey, out value)
                && !string.IsNullOrEmpty(value))
            {
                string[] bits = value.Split(Pipe);
                // Extra stored entries past the socket count are ignored, and missing ones read as
                // empty.
                for (int i = 0; i < slots; i++)
                {
                    int at = Stored(it, i);
                    ids[i] = at < bits.Length && bits[at].Length > 0 ? bits[at] : null;
                }
            }
            return ids;
        }

        // Stored position of socket i as Kinds reads it: phantoms sit after any normal
        // kinds that the limit hides on read
        static int Stored(ItemDrop.ItemData it, int i)
        {
            string value;
            int normal = NormalKinds(it).Length;
            if (i < normal || it?.m_customData == null
                || !it.m_customData.TryGetValue(Key, out value) || value == null)
            {
                return i;
            }
            int firstPhantom = value.IndexOf(Phantom);
            return firstPhantom < 0 ? i : i + Mathf.Max(0, firstPhantom - normal);
        }

        // Writes what each socket holds back at its stored position, keeping the entries
        // of normal sockets the limit hides
        static void Store(ItemDrop.ItemData it, string[] ids)
        {
            string value;
            List<string> bits = it.m_customData.TryGetValue(SigilKey, out value)
                && !string.IsNullOrEmpty(value)
                ? new List<string>(value.Split(Pipe)) : new List<string>();
            for (int i = 0; i < ids.Length; i++)
            {
                int at = Stored(it, i);
                while (bits.Count <= at)
                {
                    bits.Add("");
                }
                bits[at] = ids[i] ?? "";
            }
            it.m_customData[SigilKey] = string.Join("|", bits);
        }

        // The first free socket this sigil may go in: a corrupted one takes nothing but
        // a Sigil of Blight, and a Sigil of Blight goes nowhere else
        static int FreeFor(ItemDrop.ItemData it, Sigil sg)
        {
            string kinds = Kinds(it);
            string[] ids = Contents(it);
            for (int i = 0; i < kinds.Length; i++)
            {
                if (ids[i] != null)
                {
                    continue;
                }
                // A Blight sigil skips every socket that is not corrupted; any other sigil skips
                // corrupted ones.
                if (sg.Blight ? kinds[i] != Corrupted : kinds[i] == Corrupted)
                {
                    continue;
                }
                return i;
            }
            return -1;
        }

        public static bool IsBoss(string sigil)
        {
            // Elemental sigils are never counted as boss sigils, even if a boss line names them.
            if (Array.IndexOf(Elemental, sigil) >= 0)
            {
                return false;
            }
            foreach (BossSigils.Line boss in BossSigils.Lines)
            {
                if (boss.Sigil == sigil)
                {
                    return true;
                }
            }
            return false;
        }

        public static string OneBossText
            => L.Id("ui.sigil.one-boss", "Only one boss sigil per item");

        // Whether adding this sigil would be the second boss sigil on the item
        public static bool BossTaken(ItemDrop.ItemData it, string sigil)
        {
            if (it == null || !IsBoss(sigil))
            {
                return false;
            }
            foreach (string held in Contents(it))
            {
                if (held != null && IsBoss(held))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsBlight(string sigil)
        {
            Sigil sg = SigilOf(sigil);
            return sg != null && sg.Blight;
        }

        public static string BlightLine
            => L.Id("ui.sigil.blight-only", "Sigil of Blight: goes only into a corrupted socket");

        // Why the item cannot take the sigil, given the socket it was dropped on
        // (negative for none)
        public static string Refusal(ItemDrop.ItemData it, string sigil, int socket)
        {
            // Checks run in this order, so the one-boss rule is reported before any socket-kind
            // reason.
            if (BossTaken(it, sigil))
            {
                return OneBossText;
            }
            Sigil sg = SigilOf(sigil);
            if (sg != null && CanHave(it))
            {
                string kinds = Kinds(it);
                string[] ids = Contents(it);
                if (socket >= 0 && socket < kinds.Length)
                {
                    if (sg.Blight && kinds[socket] != Corrupted)
                    {
                        return L.Id("ui.sigil.needs-corrupted", "A Sigil of Blight goes only into a corrupted socket");
                    }
                    if (!sg.Blight && kinds[socket] == Corrupted)
                    {
                        return L.Id("ui.sigil.corrupted-takes-blight", "A corrupted socket takes only a Sigil of Blight");
                    }
                }
                else
                {
                    // Not aimed at one socket: judged by the free ones
                    bool corrupted = false, other = false;
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        if (ids[i] != null)
                        {
                            continue;
                        }
                        if (kinds[i] == Corrupted)
                        {
                            corrupted = true;
                        }
                        else
                        {
                            other = true;
                        }
                    }
                    if (sg.Blight && !corrupted)
                    {
                        return L.Id("ui.sigil.no-corrupted", "A Sigil of Blight goes only into a corrupted socket - this item has no free one");
                    }
                    // A normal sigil is refused over corruption only when every free socket is
                    // corrupted.
                    if (!sg.Blight && corrupted && !other)
                    {
                        return L.Id("ui.sigil.corrupted-takes-blight", "A corrupted socket takes only a Sigil of Blight");
                    }
                }
            }
            // This is the fallback, also used when the sigil is unknown or the item cannot have
            // sockets.
            return L.Id("ui.sigil.no-socket", "No free socket that fits this sigil");
        }

        // Everything about an insert but the insert
        public static bool CanInsert(ItemDrop.ItemData it, string sigil)
        {
            Sigil sg = SigilOf(sigil);
            if (sg == null || !CanHave(it) || BossTaken(it, sigil))
            {
                return false;
            }
            // A sigil without tags fits any item; otherwise the item needs one of them
            ItemTags tags = ItemTags.Of(it);
            bool wears = sg.Tags == null || sg.Tags.Length == 0;
            if (!wears)
            {
                foreach (string tag in sg.Tags)
                {
                    if (tags.Has(tag))
                    {
                        wears = true;
                        break;
                    }
                }
            }
            if (!wears)
            {
                return false;
            }
            return FreeFor(it, sg) >= 0;
        }

        // Whether the sigil may go in socket i
        public static bool Fits(ItemDrop.ItemData it, string sigil, int i)
        {
            return Fits(it, sigil, i, false);
        }

        // As above, and with replace a filled socket counts too, unless it already
        // holds the same sigil
        public static bool Fits(ItemDrop.ItemData it, string sigil, int i, bool replace)
        {
            Sigil sg = SigilOf(sigil);
            if (sg == null || !CanHave(it))
            {
                return false;
            }
            string kinds = Kinds(it);
            string[] ids = Contents(it);
            if (i < 0 || i >= kinds.Length)
            {
                return false;
            }
            // Without replace, a filled socket is refused. With replace, putting the same sigil
            // back in is still refused.
            if (ids[i] != null && (!replace || ids[i] == sigil))
            {
                return false;
            }
            if (IsBoss(sigil))
            {
                // One boss sigil per item, not counting the one being replaced
                for (int x = 0; x < ids.Length; x++)
                {
                    if (x != i && ids[x] != null && IsBoss(ids[x]))
                    {
                        return false;
                    }
                }
            }
            // This fails when the Blight flag and the corrupted socket do not match: Blight into
            // non-corrupted, or normal into corrupted.
            if (sg.Blight == (kinds[i] != Corrupted))
            {
                return false;
            }
            ItemTags tags = ItemTags.Of(it);
            bool wears = sg.Tags == null || sg.Tags.Length == 0;
            if (!wears)
            {
                foreach (string tag in sg.Tags)
                {
                    if (tags.Has(tag))
                    {
                        wears = true;
                        break;
                    }
                }
            }
            if (!wears)
            {
                return false;
            }
            return true;
        }

        // Inserts into socket i if Fits; whether it went in
        public static bool InsertAt(ItemDrop.ItemData it, string sigil, int i)
        {
            string taken;
            return InsertAt(it, sigil, i, false, out taken);
        }

        // The insert, possibly replacing: replaced is the sigil that came off, or null;
        // the caller returns it to the inventory
        public static bool InsertAt(ItemDrop.ItemData it, string sigil, int i, bool replace,
            out string replaced)
        {
            replaced = null;
            if (!Fits(it, sigil, i, replace))
            {
                return false;
            }
            string[] ids = Contents(it);
            replaced = ids[i];
            ids[i] = sigil;
            // Every socket's entry is written back at its stored position, so positions stay
            // aligned with the stored kinds.
            Store(it, ids);
            // The boss and rune-stat hooks run only after the stored string is updated.
            BossSigils.Changed(it);
            RuneStats.Sigil(it, sigil, i);
            return true;
        }

        // Puts a sigil into the first free socket its kind allows. Whether it took.
        public static bool Insert(ItemDrop.ItemData it, string sigil)
        {
            Sigil sg = SigilOf(sigil);
            if (sg == null || !CanInsert(it, sigil))
            {
                return false;
            }
            // CanInsert has already checked that FreeFor finds a socket, so free is not -1 here.
            int free = FreeFor(it, sg);
            string[] ids = Contents(it);
            ids[free] = sigil;
            Store(it, ids);
            BossSigils.Changed(it);
            RuneStats.Sigil(it, sigil, free);
            return true;
        }

        // The sigil item's icon
        public static Sprite IconOf(string sigil)
        {
            GameObject prefab = ObjectDB.instance != null && sigil != null
                ? ObjectDB.instance.GetItemPrefab(sigil) : null;
            Sprite[] icons = prefab != null
                ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
            return icons == null || icons.Length == 0 ? null : icons[0];
        }

        // Localized like items' own names
        public static string NameOf(string sigil)
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(sigil) : null;
            string name = prefab != null
                ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : sigil;
            return Localization.instance == null || name == null
                ? name : Localization.instance.Localize(name);
        }

        static void Write(ItemDrop.ItemData it, string kinds)
        {
            if (it == null)
            {
                return;
            }
            if (it.m_customData == null)
            {
                it.m_customData = new Dictionary<string, string>();
            }
            // No sockets is stored as no key at all
            if (string.IsNullOrEmpty(kinds))
            {
                // Removing the key keeps an item with no sockets the same as one that never had
                // them.
                it.m_customData.Remove(Key);
                return;
            }
            it.m_customData[Key] = kinds;
        }

        // A runic punch adds or removes one normal socket (at most three), a new one
        // turning divine at the given chance; a corrupted or divine punch turns some of
        // the runic sockets into its kind. Phantom sockets are kept as they are.
        public static bool Punch(ItemDrop.ItemData it, char kind, System.Random rng, float extra,
            float divine)
        {
            if (!CanPunch(it, kind))
            {
                return false;
            }
            string normal = NormalKinds(it);
            if (kind == Runic)
            {
                int want = Mathf.Clamp(normal.Length
                    + (rng.NextDouble() < Mathf.Clamp01(0.35f + extra) ? 1 : -1), 0, 3);
                while (normal.Length > want)
                {
                    // Shrinking drops sockets from the end.
                    normal = normal.Substring(0, want);
                }
                while (normal.Length < want)
                {
                    normal += (rng.NextDouble() < Mathf.Clamp01(divine)
                        ? Divine : Runic).ToString();
                }
            }
            else
            {
                List<int> non = new List<int>();
                for (int i = 0; i < normal.Length; i++)
                {
                    if (normal[i] == Runic)
                    {
                        non.Add(i);
                    }
                }
                // CanPunch makes sure there is at least one runic socket, so between 1 and all of
                // them are turned.
                int times = rng.Next(1, non.Count + 1);
                char[] chars = normal.ToCharArray();
                for (int j = 0; j < times; j++)
                {
                    // Each pick is removed from the list, so no socket is turned twice.
                    int slot = rng.Next(non.Count);
                    chars[non[slot]] = kind;
                    non.RemoveAt(slot);
                }
                normal = new string(chars);
            }
            Resize(it, normal);
            return true;
        }

        // Adds one normal socket of this kind, below the item's limit; never a phantom.
        // Whether anything was added.
        public static bool Add(ItemDrop.ItemData it, char kind)
        {
            if (!CanHave(it))
            {
                return false;
            }
            string normal = NormalKinds(it);
            // Phantom and empty kinds are refused here, so phantoms can only come from AddPhantom.
            if (normal.Length >= MaxOf(it) || kind == '\0' || kind == Phantom)
            {
                return false;
            }
            Resize(it, normal + kind);
            return true;
        }

        // Sets the normal sockets to n runic ones, up to the item's limit, keeping the
        // phantoms; false when the item cannot carry sockets.
        public static bool SetRunic(ItemDrop.ItemData it, int n)
        {
            if (!CanHave(it))
            {
                return false;
            }
            Resize(it, new string(Runic, Mathf.Clamp(n, 0, MaxOf(it))));
            return true;
        }

        // Whether it can carry sockets at all
        public static bool CanHave(ItemDrop.ItemData it)
        {
            return it != null && Rarity.CanHave(it) && !Jewels.Is(it) && !Runes.IsCurrency(it)
                && !Trinkets.Is(it) && !Belts.Is(it) && !Rings.Is(it) && !ItemTags.IsUtility(it);
        }

        // Chance that a fresh item gets any sockets
        public static float DropChance(ItemRarity r)
        {
            switch (r)
            {
                case ItemRarity.Common:
                    return 0.01f;
                case ItemRarity.Magic:
                    return 0.02f;
                case ItemRarity.Rare:
                    return 0.04f;
                default:
                    return 0.06f;
            }
        }

        // Rolls sockets for a fresh item, once: all runic, their count by HowMany
        public static void Roll(ItemDrop.ItemData it, System.Random rng)
        {
            // An item that already has sockets is never rolled again.
            if (!CanHave(it) || Count(it) > 0)
            {
                return;
            }
            if (rng.NextDouble() >= DropChance(Rarity.Of(it)))
            {
                return;
            }
            double roll = rng.NextDouble();
            // If the roll falls past the summed odds because of rounding, it counts as the last
            // entry, three sockets.
            int normal = HowMany.Length;
            float total = 0f;
            for (int i = 0; i < HowMany.Length; i++)
            {
                total += HowMany[i];
                if (roll < total)
                {
                    normal = i + 1;
                    break;
                }
            }
            // The roll is capped at three even if HowMany grows.
            Write(it, new string(Runic, Mathf.Min(normal, 3)));
        }

        // Phantom socket marker: sockets past the normal limit
        public const char Phantom = 'p';

        public static string Describe(char kind)
        {
            switch (kind)
            {
                case Divine:
                    return L.Id("socket.divine",
                        "Empty divine socket - a sigil set in it is 50% stronger");
                case Corrupted:
                    return L.Id("socket.corrupted",
                        "Empty corrupted socket - takes a Sigil of Blight");
                case Phantom:
                    return L.Id("socket.phantom",
                        "Empty phantom socket - beyond the socket limit, takes what an ordinary socket takes");
                default:
                    return L.Id("socket.runic", "Empty socket");
            }
        }

        static readonly char[] Pipe = { '|' };

        public sealed class Sigil
        {
            public string Id;
            public bool Blight;
            public string[] Tags;
        }
    }
}
