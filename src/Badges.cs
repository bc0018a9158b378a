/*
 * Shows Discord-role badges on other players' names: up to two icons beside the name, and a name
 * coloured or animated in a role's colours, on both the enemy HUD and the minimap pins. The local
 * player's signed payload and chosen looks are stored through Mine, and the EnemyHud postfix
 * writes them into the player's ZDO through Publish at most once a second. Readers go through Of:
 * Verify checks the RSA signature (results are cached), Of checks the embedded player id and
 * timestamp, and it keeps only the advertised icons and colour that the verified roles allow.
 * Dress applies the resulting Look to a TMP label, records the label's original material and
 * colour in worn so they can be restored, and Place positions the icons. The pt_badge console
 * command fills preview, which overrides real looks on the creature under the crosshair.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>Значок Discord-роли. Сервер подписывает выдачу, мод проверяет подпись и показывает значки.</summary>
    public static class Badges
    {
        /// <summary>
        /// One catalog entry. Colour and Second feed the name shader's gradient, and a Second with
        /// alpha 0 counts as unset. NoColour keeps the role from tinting names, NoIcon keeps it
        /// from showing an icon, and the float fields are passed straight to shader properties.
        /// </summary>
        public sealed class Role
        {
            public string Key;
            public string Title;
            public Color Colour;
            public Color Second;
            public bool NoColour;
            public bool NoIcon;
            public float Flicker;
            /// <summary>
            /// These defaults apply wherever a catalog entry does not override them; for example,
            /// "keeper" keeps Shine 0.7 and Every 3.5.
            /// </summary>
            public float Shine = 0.7f, Flow = 0.6f, Pulse = 0.3f, Glow = 0.16f, Every = 3.5f;
        }
        /// <summary>
        /// The resolved appearance for one label: at most MaxIcons role keys, and a colour role
        /// key, where "" means no tint.
        /// </summary>
        private sealed class Look { public string[] Icons; public string Colour; }

        /// <summary>
        /// The success flag of the parse is discarded; every catalog string is a literal.
        /// </summary>
        private static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out var c); return c; }

        /// <summary>
        /// Order matters, because "next" in Try cycles through this array by index. Entries without
        /// Second leave its alpha at 0, so MaterialFor derives the second colour instead.
        /// </summary>
        public static readonly Role[] Catalog = {
            new Role{Key = "architect",   Title = "Worldtree Architect",  Colour = Hex("#27d7c8"), Second = Hex("#94f4df"), Shine = 1.1f, Glow = 0.20f, Every = 2.8f, Flow = 0.5f},
            new Role{Key = "keeper",      Title = "Keeper of the Branches", Colour = Hex("#3498db"), NoIcon = true},
            new Role{Key = "elder",       Title = "Elder",                Colour = Hex("#c27c0e"), NoColour = true},
            new Role{Key = "legendary",   Title = "Legendary Buildmaker", Colour = Hex("#e67e22"), Second = Hex("#ffc777"), Shine = 1.0f, Glow = 0.18f, Every = 3f},
            new Role{Key = "warden",      Title = "Warden",               Colour = Hex("#8bafc9"), Second = Hex("#d0f2ff"), Shine = 0.6f},
            new Role{Key = "allfather",   Title = "Allfather’s Chosen",   Colour = Hex("#dfa529"), Second = Hex("#fff0b8"), Shine = 1.2f, Glow = 0.2f, Every = 2.6f, Flow = 0.5f},
            new Role{Key = "branchwarden",Title = "Branchwarden",         Colour = Hex("#438de0"), Second = Hex("#a5efff"), Shine = 0.6f, Flow = 0.4f},
            new Role{Key = "runebearer",  Title = "Runebearer",           Colour = Hex("#9b59b6"), Second = Hex("#d7b8ff"), Shine = 0.9f, Every = 3f},
            new Role{Key = "hearthbound", Title = "Hearthbound",          Colour = Hex("#d9b492"), Second = Hex("#c3af94"), Flicker = 0.7f, Pulse = 0.45f, Flow = 0.9f, Shine = 0.5f},
            new Role{Key = "booster",     Title = "Server Booster",       Colour = Hex("#f47fff"), Second = Hex("#b44cff"), Shine = 0.8f, Flow = 0.5f},
            new Role{Key = "modder",      Title = "Valheim Modder",       Colour = Hex("#4cd0bd"), Second = Hex("#d9d4ba"), Shine = 0.8f, Flow = 0.5f},
            new Role{Key = "buildmaker",  Title = "Buildmaker",           Colour = Hex("#4faaa3"), Second = Hex("#9de6cc"), Shine = 0.55f},
            new Role{Key = "scout",       Title = "Scout",                Colour = Hex("#78a879"), Second = Hex("#b7dea0"), Shine = 0.5f},
        };

        /// <summary>
        /// Linear, case-sensitive search. It returns null for unknown keys, so Try lowercases its
        /// input before looking up.
        /// </summary>
        public static Role Find(string key)
        {
            foreach (var r in Catalog) if (r.Key == key) return r;
            return null;
        }

        // --- свой значок: ZDO, подпись можно проверить и без сервера ---

        public static bool Tinted(string key) { var r = Find(key); return r != null && !r.NoColour; }

        /// <summary>Покрашенной бывает только одна роль: выбранная, если она покрашенная, иначе любая своя покрашенная.</summary>
        internal static string ColourOf(string[] owned, string chosen)
        {
            // Returns "" unless the chosen key is one of the owned roles. For example, with owned
            // {"elder","scout"} and chosen "elder", elder is NoColour, so the loop picks "scout";
            // with chosen "" the result is "".
            if (string.IsNullOrEmpty(chosen) || Array.IndexOf(owned, chosen) < 0) return "";
            if (Tinted(chosen)) return chosen;
            foreach (string key in owned) if (Tinted(key)) return key;
            return "";
        }

        /// <summary>
        /// ZDO field names shared by Publish, the writer, and Of, the reader.
        /// </summary>
        private const string KeyPayload = "pov_badge", KeySig = "pov_badge_sig", KeyIcons = "pov_badge_icons", KeyColour = "pov_badge_colour";
        private const long Grace = 21600; // шесть часов сверх отметки времени в строке
        public const int MaxIcons = 2;

        /// <summary>
        /// The local player's values, set by Mine and pushed into the ZDO by Publish.
        /// </summary>
        private static string myPayload = "", mySig = "", myIcons = "", myColour = "";
        private static float nextPublish;

        /// <summary>Id своего игрока, 0 - пока игрока нет.</summary>
        public static long PlayerId =>
            Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

        /// <summary>Свои значки (до двух ключей) и ключ покрашенной роли для публикации в ZDO.</summary>
        public static void Mine(string payload, string sig, IList<string> icons, string colour)
        {
            // Null becomes "", so Publish compares and writes plain strings.
            myPayload = payload ?? ""; mySig = sig ?? "";
            var keys = new List<string>();
            // Keeps known keys that have icons, without duplicates, up to MaxIcons. For example,
            // ["keeper","scout","scout","warden","modder"] gives "scout,warden", because keeper is
            // NoIcon.
            if (icons != null) foreach (var k in icons) if (Find(k) != null && !Find(k).NoIcon && !keys.Contains(k) && keys.Count < MaxIcons) keys.Add(k);
            myIcons = string.Join(",", keys);
            // Only checks that the key exists. Readers later check, through ColourOf, that the
            // role is owned and tinted.
            myColour = Find(colour) != null ? colour : "";
        }

        /// <summary>
        /// Sprite cache per role key. Each sprite is loaded once from the embedded resource
        /// "PassiveTree.rolebadge.&lt;key&gt;.png", and whatever LoadSprite returns is stored.
        /// </summary>
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        public static Sprite Icon(string key)
        {
            if (!icons.TryGetValue(key, out var s)) icons[key] = s = UiKit.LoadSprite("PassiveTree.rolebadge." + key + ".png");
            return s;
        }

        /// <summary>
        /// Called every EnemyHud update, so it is throttled by unscaled time to at most one pass
        /// per second.
        /// </summary>
        private static void Publish()
        {
            if (Time.unscaledTime < nextPublish) return;
            nextPublish = Time.unscaledTime + 1f;
            Player p = Player.m_localPlayer;
            ZNetView view = p != null ? p.m_nview : null;
            // Only the owner of the player's network view writes its ZDO. Each field below is set
            // only when it differs, which avoids needless ZDO updates.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo.GetString(KeyPayload, "") != myPayload) zdo.Set(KeyPayload, myPayload);
            if (zdo.GetString(KeySig, "") != mySig) zdo.Set(KeySig, mySig);
            if (zdo.GetString(KeyIcons, "") != myIcons) zdo.Set(KeyIcons, myIcons);
            if (zdo.GetString(KeyColour, "") != myColour) zdo.Set(KeyColour, myColour);
        }

        // Проверка подписи дорогая: результат запоминается по строке и подписи.
        private static readonly Dictionary<string, string[]> verified = new Dictionary<string, string[]>();
        private static readonly string[] None = new string[0];
        private const string Modulus = "pBdiCNWoHkagj6rOU0+p8o2ial+DGsI09cqSruCHFkrxHBz25q/zadeOVBfF9OnT786zEwskvOGAEsnIIzxzZ801VjreHACsvNYMHMcMPJP0KX5GpZJ8SkCJOGD9nNtTdx4whLXnTYBSvtZ2uQxyrCk3eJWMdP19+sZd1iZV5M5AiprtCmCDkL2Vk/G5wkSRDmizNHeCBjpOw8TgdRA+zI2m8qOpGdCmABHY1S35B0U/Uvxy/42JaZpBDQC0y4p25a3rq/4Nf0tedBwv0XzvtNJqxirZCs8+aQGxCSQ3CTA2O3pVsp5f6VUjYI+6iu15LDDm8J0tFvwCqV+CvdxKRQ==";
        private static System.Security.Cryptography.RSACryptoServiceProvider rsa;

        /// <summary>
        /// Verifies the signature of any payload, with no format checks. Any exception, such as bad
        /// base64, is logged and gives false.
        /// </summary>
        internal static bool SignedByServer(string payload, string sig)
        {
            try
            {
                // The RSA key is built from the embedded modulus on first use and then kept in the
                // static field that Verify also uses.
                if (rsa == null)
                {
                    rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                    rsa.ImportParameters(new System.Security.Cryptography.RSAParameters
                    {
                        Modulus = Convert.FromBase64String(Modulus),
                        Exponent = new byte[] { 1, 0, 1 },
                    });
                }
                byte[] text;
                // The payload's UTF-8 bytes are hashed with SHA-256, and that hash is checked
                // against the base64-decoded signature.
                using (var sha = System.Security.Cryptography.SHA256.Create()) text = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload));
                return rsa.VerifyHash(text, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("пропуск не проверился: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the catalog role keys named in a correctly signed payload, or the empty None
        /// array.
        /// </summary>
        private static string[] Verify(string payload, string sig)
        {
            // Cache key for the pair. Failures are also cached as None, so a bad pair is not
            // verified again every frame.
            string memo = payload + "#" + sig;
            if (verified.TryGetValue(memo, out string[] hit)) return hit;
            string[] result = None;
            try
            {
                string[] parts = payload.Split('|');
                // The expected payload is "pov2|<player id>|<role keys>|<unix seconds>"; Of reads
                // fields 1 and 3 later.
                if (parts.Length == 4 && parts[0] == "pov2")
                {
                    if (rsa == null)
                    {
                        rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
                        rsa.ImportParameters(new System.Security.Cryptography.RSAParameters
                        {
                            Modulus = Convert.FromBase64String(Modulus),
                            Exponent = new byte[] { 1, 0, 1 },
                        });
                    }
                    byte[] text;
                    using (var sha = System.Security.Cryptography.SHA256.Create()) text = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload));
                    if (rsa.VerifyHash(text, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(sig)))
                        result = Array.FindAll(parts[2].Split(','), key => Find(key) != null);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("значок роли не проверился: " + e.Message); }
            // When the cache grows past 512 entries it is emptied all at once, and then the
            // current result is stored.
            if (verified.Count > 512) verified.Clear();
            return verified[memo] = result;
        }

        private static Shader shader;
        private static readonly Dictionary<string, UnityEngine.Material> materials = new Dictionary<string, UnityEngine.Material>();

        /// <summary>Материал ника с шейдером PoV/NameFX в цветах роли; null, если шейдера нет.</summary>
        private static UnityEngine.Material MaterialFor(Role role, TMP_Text label, UnityEngine.Material baseMat)
        {
            if (!shaderTried)
            {
                shaderTried = true;
                shader = Bundles.Shader("Assets/PT/Shaders/NameFX.shader", "PoV/NameFX");
                if (shader != null && !shader.isSupported)
                {
                    Plugin.Log?.LogWarning("PoV/NameFX не поддержан видеокартой - ник просто цветом");
                    shader = null;
                }
            }
            if (shader == null || baseMat == null || baseMat.mainTexture == null) return null;
            // Materials are keyed by role and atlas texture, so labels using different font
            // atlases each get their own material.
            string memo = role.Key + "#" + baseMat.mainTexture.GetInstanceID();
            // The null check also catches Unity materials that have been destroyed but are still
            // in the dictionary.
            if (materials.TryGetValue(memo, out var m) && m != null) return m;
            m = new UnityEngine.Material(shader) { name = "PoV NameFX " + role.Key };
            m.mainTexture = baseMat.mainTexture;
            // Copies the SDF metrics of the base font material, so the new shader samples the same
            // glyph atlas correctly. Properties the base material lacks are skipped.
            foreach (string key in new[] { "_GradientScale", "_TextureWidth", "_TextureHeight", "_ScaleRatioA", "_WeightNormal", "_WeightBold" })
                if (baseMat.HasProperty(key)) m.SetFloat(key, baseMat.GetFloat(key));
            // If Second is unset, the colour is lerped 45% toward white. For example, (0.2, 0.6,
            // 0.8) becomes (0.56, 0.78, 0.89).
            Color second = role.Second.a > 0f ? role.Second : Color.Lerp(role.Colour, Color.white, 0.45f);
            m.SetColor("_ColorA", role.Colour);
            m.SetColor("_ColorB", second);
            m.SetColor("_GlowColor", new Color(role.Colour.r, role.Colour.g, role.Colour.b, 0.8f));
            m.SetColor("_ShineColor", Color.white);
            m.SetFloat("_Flow", role.Flow); m.SetFloat("_Shine", role.Shine);
            m.SetFloat("_Flicker", role.Flicker); m.SetFloat("_Glow", role.Glow);
            m.SetFloat("_Pulse", role.Pulse); m.SetFloat("_ShineEvery", role.Every);
            return materials[memo] = m;
        }

        /// <summary>Материал атласа текущего шрифта, если он есть; иначе запасной.</summary>
        private static UnityEngine.Material AtlasOf(TMP_Text label, UnityEngine.Material fallback)
        {
            // Prefers the label's current font material, so an atlas change can be detected;
            // otherwise uses the given fallback.
            if (label.font != null && label.font.material != null && label.font.material.mainTexture != null) return label.font.material;
            return fallback;
        }

        /// <remarks>Ставит подписи материал, цвет и значки роли; без вида возвращает исходные.</remarks>
        private static void Dress(TMP_Text label, Look look)
        {
            // The first time a label receives a non-null look, its original material and colour
            // are recorded. A null look on a label that was never dressed does nothing.
            worn.TryGetValue(label, out var w);
            if (w == null)
            {
                if (look == null) return;
                w = worn[label] = new Worn { Original = label.fontSharedMaterial, OriginalColor = label.color };
            }
            // Signature of the look. The heavy rebuild below runs only when it changes.
            string shown = look == null ? "" : string.Join(",", look.Icons) + "#" + look.Colour;
            if (w.Shown != shown)
            {
                w.Shown = shown;
                // Only a tinted colour role changes the name. A NoColour role such as "elder", or
                // "", restores the original material and colour.
                Role role = look != null && Tinted(look.Colour) ? Find(look.Colour) : null;
                w.Role = role;
                w.Ours = role != null ? MaterialFor(role, label, AtlasOf(label, w.Original)) : null;
                if (role == null) { label.fontSharedMaterial = w.Original; label.color = w.OriginalColor; }
                else label.color = w.Ours != null ? Color.white : role.Colour;
                w.Coloured = role != null;
                w.Colour = label.color;
                // Icon images are created lazily as children of the label, and later hidden rather
                // than destroyed when a look drops them.
                for (int i = 0; i < MaxIcons; i++)
                {
                    string key = look != null && i < look.Icons.Length ? look.Icons[i] : null;
                    // NoIcon roles never get a sprite, even when passed in by the preview paths.
                    Sprite sprite = key != null && Find(key)?.NoIcon != true ? Icon(key) : null;
                    if (sprite != null && w.Icons[i] == null)
                    {
                        var go = new GameObject("PoV_RoleBadge" + i, typeof(RectTransform), typeof(Image));
                        go.transform.SetParent(label.rectTransform, false);
                        w.Icons[i] = go.GetComponent<Image>();
                        w.Icons[i].raycastTarget = false;
                        w.Icons[i].preserveAspect = true;
                    }
                    if (w.Icons[i] != null)
                    {
                        w.Icons[i].gameObject.SetActive(sprite != null);
                        if (sprite != null) w.Icons[i].sprite = sprite;
                    }
                }
            }
            // Если у шрифта сменился атлас, собираем материал под новый.
            if (w.Ours != null && w.Role != null)
            {
                UnityEngine.Material atlas = AtlasOf(label, w.Original);
                if (atlas != null && atlas.mainTexture != w.Ours.mainTexture)
                {
                    UnityEngine.Material fresh = MaterialFor(w.Role, label, atlas);
                    if (fresh != null) w.Ours = fresh;
                }
            }
            // Material and colour are reapplied on every call, so any outside reset of the label
            // is undone on the next update.
            if (w.Ours != null && label.fontSharedMaterial != w.Ours) label.fontSharedMaterial = w.Ours;
            if (w.Coloured && label.color != w.Colour) label.color = w.Colour;
            Place(label, w);
        }

        /// <summary>
        /// Icon sides are 1.35 times the text height, with a gap of 12% of the side. The first
        /// active icon goes left of the text, right-aligned; the next goes right of it. For
        /// example, a height of 20 gives a side of 27 and a gap of 3.24.
        /// </summary>
        private static void Place(TMP_Text label, Worn w)
        {
            if (w.Icons[0] == null && w.Icons[1] == null) return;
            Bounds b = label.textBounds;
            // If the bounds are empty, the mesh is rebuilt once. If the height is still zero, the
            // icons are left where they are.
            if (b.size.x <= 0f || b.size.y <= 0f) { label.ForceMeshUpdate(); b = label.textBounds; }
            if (b.size.y <= 0f) return;
            float side = b.size.y * 1.35f, gap = side * 0.12f;
            Vector2 p = label.rectTransform.pivot;
            bool right = false;
            for (int i = 0; i < MaxIcons; i++)
            {
                Image image = w.Icons[i];
                if (image == null || !image.gameObject.activeSelf) continue;
                RectTransform r = image.rectTransform;
                // Anchoring at the label's pivot makes anchoredPosition share the local
                // coordinates of textBounds.
                r.anchorMin = r.anchorMax = p;
                r.sizeDelta = new Vector2(side, side);
                r.pivot = new Vector2(right ? 0f : 1f, 0.5f);
                r.anchoredPosition = new Vector2(right ? b.max.x + gap : b.min.x - gap, b.center.y);
                right = true;
            }
        }

        /// <summary>
        /// Dress(null) has to run while the label is still in worn, so it can restore the original
        /// material and colour; after that the icon objects are destroyed and the record is
        /// dropped.
        /// </summary>
        private static void Undress(TMP_Text label)
        {
            if (!worn.TryGetValue(label, out var w)) return;
            Dress(label, null);
            foreach (var image in w.Icons) if (image != null) UnityEngine.Object.Destroy(image.gameObject);
            worn.Remove(label);
        }

        // --- предпросмотр ---

        /// <summary>Копия панели ника игрока с заданными значками и цветом.</summary>
        public static GameObject HudPreview(Transform parent, string name, IList<string> icons, string colour)
        {
            // Returns null when there is no HUD template, and returns the clone undressed when it
            // has no "Name" child.
            EnemyHud hud = EnemyHud.instance;
            if (hud == null || hud.m_baseHudPlayer == null) return null;
            var go = UnityEngine.Object.Instantiate(hud.m_baseHudPlayer, parent, false);
            go.name = "PoV_BadgePreview";
            go.SetActive(true);
            // Hides the level, alert and fast-health parts of the cloned template, so only the
            // name and full bars remain.
            foreach (string path in new[] { "level_2", "level_3", "Alerted", "Aware", "Health/health_fast" }) { var o = go.transform.Find(path); if (o != null) o.gameObject.SetActive(false); }
            foreach (GuiBar g in go.GetComponentsInChildren<GuiBar>(true)) g.SetValue(1f);
            var blue = go.transform.Find("Health/health_fast_friendly");
            if (blue != null) blue.gameObject.SetActive(true);
            var label = go.transform.Find("Name")?.GetComponent<TMPro.TextMeshProUGUI>();
            if (label == null) return go;
            // The mesh is rebuilt first, so Place finds valid text bounds.
            label.text = name; label.ForceMeshUpdate();
            var keys = new List<string>();
            // Unlike Mine, NoIcon keys are not filtered here; Dress still gives them no sprite.
            if (icons != null) foreach (string key in icons) if (Find(key) != null && !keys.Contains(key) && keys.Count < MaxIcons) keys.Add(key);
            Dress(label, new Look { Icons = keys.ToArray(), Colour = Find(colour) != null ? colour : "" });
            return go;
        }

        /// <summary>Проверка без игры: красит подпись ролью, без значков.</summary>
        internal static void TestDress(TMP_Text label, string colour) { Dress(label, new Look { Icons = Array.Empty<string>(), Colour = colour }); }

        /// <summary>
        /// Per-creature overrides set by pt_badge. A null Name means the displayed name is left as
        /// the game set it.
        /// </summary>
        private sealed class Preview
        {
            public string Name;
            public readonly List<string> Icons = new List<string>();
            public string Colour = "";
        }
        private static readonly Dictionary<Character, Preview> preview = new Dictionary<Character, Preview>();

        /// <summary>Примерка значков и цвета ника на существо под прицелом.</summary>
        public static string Try(string[] args)
        {
            // Returns a usage hint when CreatureRarity.Aimed returns no creature.
            Character c = CreatureRarity.Aimed(60f);
            if (c == null) return "под прицелом никого - поставь манекен и посмотри на него";
            preview.TryGetValue(c, out Preview pv);
            // args[0] is the command name, and a bare command behaves like "next".
            string key = args.Length > 1 ? args[1].ToLowerInvariant() : "next";
            if (key == "off") { preview.Remove(c); return "значки и ник сняты"; }
            pv = preview[c] = pv ?? new Preview();
            if (key == "next")
            {
                // Cycles colour and icon together through Catalog. From "scout", the last entry
                // (index 12), (12+1)%13 gives "architect"; an empty or unknown colour gives index
                // -1, so the first entry is used.
                int i = pv.Colour.Length > 0 ? Array.FindIndex(Catalog, r => r.Key == pv.Colour) : -1;
                string next = Catalog[(i + 1) % Catalog.Length].Key;
                pv.Colour = next; pv.Icons.Clear(); pv.Icons.Add(next);
            }
            else if (key == "icons" || key == "icon")
            {
                pv.Icons.Clear();
                // Takes known keys from args[2] onward, up to MaxIcons. Duplicates are allowed
                // here.
                for (int i = 2; i < args.Length && pv.Icons.Count < MaxIcons; i++) if (Find(args[i].ToLowerInvariant()) != null) pv.Icons.Add(args[i].ToLowerInvariant());
            }
            else if (key == "color" || key == "colour")
            {
                string next = args.Length > 2 ? args[2].ToLowerInvariant() : "none";
                // "none", a missing argument or an unknown key clears the tint.
                pv.Colour = Find(next) != null ? next : "";
            }
            else if (key == "name") pv.Name = args.Length > 2 ? string.Join(" ", args, 2, args.Length - 2) : null;
            else if (Find(key) != null) { pv.Colour = key; pv.Icons.Clear(); pv.Icons.Add(key); for (int i = 2; i < args.Length && pv.Icons.Count < MaxIcons; i++) if (Find(args[i].ToLowerInvariant()) != null) pv.Icons.Add(args[i].ToLowerInvariant()); }
            else return "роли: " + string.Join(", ", Array.ConvertAll(Catalog, r => r.Key)) + "; ещё next, off, icons <a> <b>, color <роль|none>, name <ник>";
            return "значки: " + (pv.Icons.Count > 0 ? string.Join(" + ", pv.Icons) : "нет") + ", цвет ника: " + (pv.Colour.Length > 0 ? pv.Colour : "нет") + (pv.Name != null ? ", ник «" + pv.Name + "»" : "");
        }

        /// <summary>Последний проверенный вид ника по ZDO - на случай, когда ZDO игрока недоступен.</summary>
        private static readonly Dictionary<ZDOID, Look> seen = ZdoSession.Forget(new Dictionary<ZDOID, Look>());
        /// <summary>
        /// Makes sure the console command is created only once, even if the terminal postfix runs
        /// again.
        /// </summary>
        static bool listed;

        private static Look Of(Player p) { return p != null && p.m_nview != null && p.m_nview.IsValid() ? Of(p.m_nview.GetZDO()) : null; }
        /// <summary>
        /// Checks in order: signed roles, then that the embedded id equals the ZDO's player id,
        /// then freshness. The published icons and colour are then narrowed to the verified roles,
        /// and null is returned when there is nothing to show.
        /// </summary>
        private static Look Of(ZDO zdo)
        {
            if (zdo == null) return null;
            string payload = zdo.GetString(KeyPayload, "");
            string sig = zdo.GetString(KeySig, "");
            if (payload.Length == 0 || sig.Length == 0) return null;
            string[] roles = Verify(payload, sig);
            if (roles.Length == 0) return null;
            var body = payload.Split('|');
            // body has four parts here, because Verify returns roles only for four-part payloads.
            // Matching the id rejects a valid payload copied onto another player's ZDO.
            if (!long.TryParse(body[1], out long id) || id != zdo.GetLong(ZDOVars.s_playerID, 0)) return null;
            // With at = 1000 and Grace = 21600, the look stays valid until the current Unix time
            // passes 22600.
            if (!long.TryParse(body[3], out long at) || at + Grace < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            var keys = new List<string>();
            foreach (string k in zdo.GetString(KeyIcons, "").Split(','))
                if (Array.IndexOf(roles, k) >= 0 && !keys.Contains(k) && keys.Count < MaxIcons) keys.Add(k);
            string colour = ColourOf(roles, zdo.GetString(KeyColour, ""));
            return keys.Count == 0 && colour.Length == 0 ? null : new Look { Icons = keys.ToArray(), Colour = colour };
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Terminal_InitTerminal_Badges
        {
            static void Postfix()
            {
                if (listed) return;
                listed = true;
                var options = new List<string> { "next", "off", "icons", "color", "name" };
                foreach (var r in Catalog) options.Add(r.Key);
                new Terminal.ConsoleCommand("pt_badge", "[role|next|off|icons a b|color role|none|name <nick>] - try Discord role badges on the creature under the crosshair",
                    a => a.Context?.AddString(Try(a.Args ?? Array.Empty<string>())),
                    optionsFetcher: () => options);
            }
        }

        // --- отрисовка ---

        /// <summary>Исходный вид подписи и то, что на неё надето.</summary>
        private sealed class Worn
        {
            /// <summary>
            /// Shown is the last applied look signature. Original and OriginalColor are what gets
            /// restored. Ours is the shader material or null. Coloured says whether Colour is
            /// enforced on each update.
            /// </summary>
            public string Shown;
            public UnityEngine.Material Original, Ours;
            public Role Role;
            public Color OriginalColor, Colour;
            public bool Coloured;
            public readonly Image[] Icons = new Image[MaxIcons];
        }
        /// <summary>
        /// Labels that are currently or were recently dressed. Destroyed ones are pruned in the
        /// EnemyHud postfix.
        /// </summary>
        private static readonly Dictionary<TMP_Text, Worn> worn = new Dictionary<TMP_Text, Worn>();
        static bool shaderTried;

        /// <summary>
        /// Priority.Last lets this postfix dress the pins after other postfixes have written them.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePlayerPins))]
        [HarmonyPriority(Priority.Last)]
        private static class Minimap_UpdatePlayerPins_Badges
        {
            static void Postfix(Minimap __instance)
            {
                var pins = __instance.m_playerPins;
                var players = __instance.m_tempPlayerInfo;
                if (pins == null || players == null || ZDOMan.instance == null) return;
                // Pins and player infos are paired by index, up to the shorter list.
                for (int i = 0; i < pins.Count && i < players.Count; i++)
                {
                    var label = pins[i]?.m_NamePinData?.PinNameText;
                    if (label == null) continue;
                    ZDOID id = players[i].m_characterID;
                    ZDO zdo = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                    Look look;
                    if (zdo != null)
                    {
                        look = Of(zdo);
                        // When the ZDO is loaded, the cache is refreshed, or cleared if the look
                        // is gone; otherwise the last verified look is reused.
                        if (look != null) seen[id] = look; else seen.Remove(id);
                    }
                    else seen.TryGetValue(id, out look);
                    // Labels that never had a look are skipped. Labels that had one get
                    // Dress(null), which restores their originals.
                    if (look != null || worn.ContainsKey(label)) Dress(label, look);
                }
            }
        }

        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        [HarmonyPriority(Priority.Last)]
        private static class EnemyHud_UpdateHuds_Badges
        {
            static void Postfix(EnemyHud __instance)
            {
                // Publish is driven from here, so it runs with the HUD's regular updates,
                // throttled to once a second.
                Publish();
                if (__instance == null || __instance.m_huds == null) return;
                foreach (KeyValuePair<Character, EnemyHud.HudData> pair in __instance.m_huds)
                {
                    Character who = pair.Key;
                    if (who == null || who == Player.m_localPlayer) continue;
                    var name = pair.Value?.m_name;
                    if (name == null) continue;
                    // A preview replaces the real badges for that creature.
                    if (preview.TryGetValue(who, out Preview pv))
                    {
                        Dress(name, new Look { Icons = pv.Icons.ToArray(), Colour = pv.Colour });
                        if (pv.Name != null && name.text != pv.Name) name.text = pv.Name;
                    }
                    else if (who is Player p) Dress(name, Of(p));
                    else if (worn.ContainsKey(name)) { Undress(name); name.text = Localization.instance != null ? Localization.instance.Localize(who.GetHoverName()) : who.GetHoverName(); }
                }
                // Убираем записи уничтоженных подписей и существ.
                if (worn.Count > 64 || preview.Count > 16)
                {
                    // Pruning runs only when the dictionaries grow. Keys whose Unity objects have
                    // been destroyed compare equal to null.
                    var gone = new List<TMP_Text>();
                    foreach (TMP_Text t in worn.Keys) if (t == null) gone.Add(t);
                    foreach (TMP_Text t in gone) worn.Remove(t);
                    var people = new List<Character>();
                    foreach (Character c in preview.Keys) if (c == null) people.Add(c);
                    foreach (Character c in people) preview.Remove(c);
                }
            }
        }
    }
}
