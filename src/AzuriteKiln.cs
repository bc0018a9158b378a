/*
 * Builds a custom smelting station by cloning the game's smelter prefab, tagging it with Mark,
 * renaming it, repainting its materials with embedded rune art, and adding it to the hammer's
 * build table. Ensure runs from the ObjectDB Awake and CopyOtherDB postfixes and the ZNetScene
 * Awake postfix. It builds the clone once, parked under an inactive persistent parent, then on
 * each call resets the ore-to-dust conversions, passes the prefab to Content.Prefab and adds it to
 * the hammer's pieces if missing. A prefix on Smelter.Spawn multiplies this kiln's output stack by
 * the ore's yield from Conversions and by one plus a rolled bonus.
 */
using System;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Печь на основе обычной, где азурит живёт как руда: бросил, нажал на огонь, забрал</summary>
    public static class AzuriteKiln
    {
        public const string Id = "PT_AzuriteKiln";
        private const string Source = "smelter";
        /// <summary>
        /// Each entry holds the ore prefab, the dust prefab and the dust per ore; N is read only by
        /// YieldOf.
        /// </summary>
        private static readonly (string Ore, string Made, int N)[] Conversions =
        {
            ("PT_Azurite", "PT_AzuriteDust", 10),
            ("PT_CorruptedAzurite", "PT_CorruptedAzuriteDust", 10),
            ("PT_DivineAzurite", "PT_DivineAzuriteDust", 10),
        };

        private static GameObject kiln;
        /// <summary>
        /// Inactive parent that holds the clone, so the template does not run as a live object in
        /// the scene.
        /// </summary>
        private static Transform shelf;
        private static Texture2D runes;

        /// Наша печь: по метке или по имени префаба
        public static bool Is(Smelter s)
        { return s != null && (s.GetComponent<Mark>() != null || Utils.GetPrefabName(s.gameObject) == Id); }

        // ------ сборка ------
        /// Вызывается многократно: печь собирается один раз, затем подключается переработка и пункт в меню молота
        private static void Ensure()
        {
            // Errors are logged rather than thrown, so the load hooks carry on.
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null || ObjectDB.instance == null) return;
                if (kiln == null) kiln = Make(scene);
                // When the smelter prefab is absent no kiln is built, and the next call tries
                // again.
                if (kiln == null) return;
                // Each call looks up the ore and dust prefabs afresh in the current ObjectDB.
                Wire(kiln.GetComponent<Smelter>());
                Content.Prefab(kiln);
                PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                // The Contains check keeps repeat calls from adding duplicate entries.
                if (table != null && !table.m_pieces.Contains(kiln)) table.m_pieces.Add(kiln);
            }
            catch (Exception e) { Plugin.Log?.LogError("[Азуритовая печь] " + e); }
        }
        private static GameObject Make(ZNetScene scene)
        {
            GameObject nat = scene.GetPrefab(Source);
            if (nat == null) return null;
            if (shelf == null)
            {
                GameObject go = new GameObject(Id + "_shelf");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                shelf = go.transform;
            }
            GameObject p = UnityEngine.Object.Instantiate(nat, shelf);
            p.name = Id;                            // имя «(Clone)» срежется, PrefabName = Id
            p.AddComponent<Mark>();
            Piece piece = p.GetComponent<Piece>();
            piece.m_name = L.Id("piece.PT_AzuriteKiln.name", "Azurite Kiln");
            piece.m_description = L.Id("piece.PT_AzuriteKiln.desc", "Grinds azurite into dust");
            // Keeps the cloned smelter icon if the embedded sprite is missing.
            piece.m_icon = UI.UiKit.EmbeddedSprite("PassiveTree.model.azurite-kiln-icon.png") ?? piece.m_icon;
            Smelter s = p.GetComponent<Smelter>();
            s.m_name = piece.m_name;
            s.m_spawnStack = false;
            Carve(p);
            Plugin.Log?.LogInfo("[Азуритовая печь] собрана из " + Source);
            return p;
        }
        private static void Wire(Smelter s)
        {
            if (s == null) return;
            System.Collections.Generic.List<Smelter.ItemConversion> list = new System.Collections.Generic.List<Smelter.ItemConversion>();
            // Pairs with either prefab missing are dropped; if none resolve, the clone keeps the
            // smelter's own conversions.
            foreach ((string ore, string made, int _) in Conversions)
            {
                ItemDrop from = ObjectDB.instance.GetItemPrefab(ore)?.GetComponent<ItemDrop>();
                ItemDrop to = ObjectDB.instance.GetItemPrefab(made)?.GetComponent<ItemDrop>();
                if (from != null && to != null) list.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            }
            if (list.Count > 0) s.m_conversion = list;
        }
        /// порция пыли за одну руду
        private static int YieldOf(string ore)
        {
            // Strips "(Clone)" and spaces and compares without case; unknown ore yields 1, so
            // "PT_Azurite(Clone)" gives 10.
            string o = ore == null ? "" : ore.Replace("(Clone)", "").Trim();
            foreach ((string k, string _, int n) in Conversions)
                if (string.Equals(k, o, StringComparison.OrdinalIgnoreCase)) return n;
            return 1;
        }
        private static readonly Color Azure = new Color(0.32f, 0.97f, 1f);
        private static Texture2D Runes()
        {
            // Cached after the first success; a missing resource or failed decode leaves it null,
            // so a later call tries again.
            if (runes != null) return runes;
            using (Stream s = typeof(AzuriteKiln).Assembly.GetManifestResourceStream("PassiveTree.model.azurite-kiln-runes.png"))
            {
                if (s == null) return null;
                byte[] png = new byte[s.Length];
                s.Read(png, 0, png.Length);
                runes = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PT_AzuriteKiln_runes" };
                if (!UI.UiKit.LoadPng(runes, png, false)) { runes = null; return null; }
                // Repeat wrapping lets the rune mask tile on the model's UVs.
                runes.wrapMode = TextureWrapMode.Repeat;
                UnityEngine.Object.DontDestroyOnLoad(runes);
            }
            return runes;
        }
        /// Копии материалов печи с вписанными рунами и азурным свечением по маске рун
        private static void Carve(GameObject go)
        {
            // Headless builds get no material changes.
            if (Env.Headless) return;
            Texture2D runes = Runes();
            if (runes == null) return;

            // Shared across renderers so each original material is copied once.
            System.Collections.Generic.Dictionary<Material, Material> copy = new System.Collections.Generic.Dictionary<Material, Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    // Only materials whose names start with "smeltermat" are replaced.
                    if (m == null || !m.name.StartsWith("smeltermat")) continue;
                    if (!copy.TryGetValue(m, out Material own))
                    {
                        own = new Material(m) { name = m.name + "_azurite" };
                        Texture main = own.HasProperty("_MainTex") ? own.GetTexture("_MainTex") : null;
                        if (main != null) own.SetTexture("_MainTex", Inscribe(main, runes));
                        // Glow only on shaders with an emission map; the rune mask becomes that
                        // map, tinted Azure × 1.6.
                        if (own.HasProperty("_EmissionMap"))
                        {
                            own.SetTexture("_EmissionMap", runes);
                            own.SetColor("_EmissionColor", Azure * 1.6f);
                            own.EnableKeyword("_EMISSION");
                            own.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        }
                        UnityEngine.Object.DontDestroyOnLoad(own);
                        copy[m] = own;
                        Plugin.Log?.LogInfo("[Азуритовая печь] материал " + m.name + ": шейдер " + m.shader.name
                            + ", свечение " + own.HasProperty("_EmissionMap"));
                    }
                    mats[i] = own;
                    changed = true;
                }
                // sharedMaterials returns an array copy, so the edited array must be assigned
                // back.
                if (changed) r.sharedMaterials = mats;
            }
        }
        /// Вписать руны в основную текстуру: под маской темнее и с уклоном в азур
        private static Texture2D Inscribe(Texture src, Texture2D mask)
        {
            int w = mask.width, h = mask.height;
            // The output takes the mask's size: the source is blitted, and so scaled, into a
            // temporary target and read back.
            RenderTexture tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, tmp);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = tmp;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + "_azurite" };
            t.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            // Restores the previous active render target before the temporary one is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            Color32[] px = t.GetPixels32();
            Color32[] mk = mask.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                // The mask's red channel is the weight k; for example k = 1 darkens to 55% and
                // then blends 75% toward azure, and k = 0.5 gives 77.5% and 37.5%, keeping alpha.
                float k = mk[i].r / 255f;
                if (k <= 0f) continue;
                Color c = px[i];
                Color dark = c * (1f - 0.45f * k);
                dark.a = c.a;
                px[i] = Color.Lerp(dark, new Color(Azure.r, Azure.g, Azure.b, c.a), 0.75f * k);
            }
            t.SetPixels32(px);
            // Apply(true) rebuilds the mipmaps after the pixel edit.
            t.Apply(true);
            t.wrapMode = src.wrapMode;
            t.filterMode = FilterMode.Trilinear;
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }
        /// Метка нашей печи, по ней её узнаёт Is
        public sealed class Mark : MonoBehaviour { }

        // ------ крючки ------
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake { private static void Postfix() { AzuriteKiln.Ensure(); } }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy { private static void Postfix() { AzuriteKiln.Ensure(); } }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake { private static void Postfix() { AzuriteKiln.Ensure(); } }

        /// За каждую руду печь выдаёт порцию пыли, умноженную на бонус к количеству
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        private static class SpawnYield
        {
            private static void Prefix(Smelter __instance, string ore, ref int stack)
            {
                // Other smelters keep the game's normal output.
                if (!Is(__instance)) return;
                int bonus = 0;
                // On an exception the message is logged once and the bonus stays 0.
                try { bonus = ChainRolls.Roll(Credit.Bonus(__instance.m_nview, "bar")); }
                catch (Exception e) { LogOnce.Say("[Азуритовая печь]", "лишняя пыль: " + e.Message, true); }
                // For example PT_Azurite with stack 1 and bonus 1 gives 1 × 10 × 2 = 20; a
                // negative bonus counts as 0.
                stack *= YieldOf(ore) * (1 + Mathf.Max(0, bonus));
            }
        }
    }
}
