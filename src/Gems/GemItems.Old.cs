/*
 * Builds the gem items by cloning a rock prefab into three uncut stones, a chisel and one item per
 * catalog gem. Each clone gets new shared data, an icon and its own tinted materials, and is kept
 * under one inactive shelf object. Make runs after ObjectDB.Awake, ObjectDB.CopyOtherDB and
 * ZNetScene.Awake, and skips any id the database already returns, so later runs add only what is
 * missing. InstanceOf and ItemOf convert between an item and a GemInstance through the iid and rev
 * entries of the item's custom data. A tooltip postfix appends the gem text to the game's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree.Gems
{
    // There is one item prefab per gem. The icon and the colour are the gem's,
    // drawn once per gem and painted over the rock the prefab is cloned from.
    public static class GemItems
    {
        public const string UncutTrigger = "PT_GemUncutTrigger";
        public const string UncutEffect = "PT_GemUncutEffect";
        public const string UncutSupport = "PT_GemUncutSupport";
        public const string Chisel = "PT_GemPatternChisel";

        public const string IidKey = "pt.gem.iid";
        public const string RevKey = "pt.gem.rev";
        public const int RecipeRev = 1;

        private const string Model = "Ruby";
        private static GameObject shelf;

        public static bool IsUncut(string prefab) => prefab == UncutTrigger || prefab == UncutEffect || prefab == UncutSupport;
        public static bool IsUncut(ItemDrop.ItemData it) => IsUncut(it?.m_dropPrefab?.name);
        public static bool IsChisel(ItemDrop.ItemData it) => it?.m_dropPrefab?.name == Chisel;
        public static GemDef DefOf(ItemDrop.ItemData it) => GemCatalog.OfPrefab(it?.m_dropPrefab?.name);
        public static bool IsGem(ItemDrop.ItemData it) => DefOf(it) != null;
        public static bool Any(ItemDrop.ItemData it) => IsGem(it) || IsUncut(it) || IsChisel(it);

        /// <summary>
        /// The effect stone opens both Effect and Aura gems, and any other string opens nothing.
        /// </summary>
        public static bool Opens(string uncut, GemDef g)
        {
            if (uncut == UncutTrigger) return g.Role == Role.Trigger;
            if (uncut == UncutSupport) return g.Role == Role.Support;
            return uncut == UncutEffect && (g.Role == Role.Effect || g.Role == Role.Aura);
        }

        /// <summary>
        /// Any string that is not the trigger or support id maps to Effect, including the chisel id
        /// and null.
        /// </summary>
        public static Role RoleOfUncut(string uncut)
            => uncut == UncutTrigger ? Role.Trigger : uncut == UncutSupport ? Role.Support : Role.Effect;

        /// <summary>
        /// Quality is clamped to 1..5, so quality 0 gives 1, quality 7 gives 5, and a null item
        /// gives 1.
        /// </summary>
        public static int RankOf(ItemDrop.ItemData it) => it != null ? Mathf.Clamp(it.m_quality, 1, 5) : 1;

        /// <summary>
        /// Writes to the item: it creates the custom data dictionary when it is missing, and a
        /// fresh iid when none is stored or it is empty. Later calls on the same item therefore
        /// return the same iid. A missing or unparsable rev counts as 1.
        /// </summary>
        public static GemInstance InstanceOf(ItemDrop.ItemData it)
        {
            GemDef def = DefOf(it);
            if (def == null) return null;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            string iid; int rev;
            if (!it.m_customData.TryGetValue(IidKey, out iid) || string.IsNullOrEmpty(iid))
            {
                iid = GemInstance.NewIid();
                it.m_customData[IidKey] = iid;
            }
            rev = it.m_customData.TryGetValue(RevKey, out string r) && int.TryParse(r, out int rv) ? rv : 1;
            return new GemInstance { Def = def, Iid = iid, Rank = RankOf(it), Rev = rev };
        }

        /// <summary>
        /// Gives null when the gem is null, there is no ObjectDB, or the prefab has no ItemDrop.
        /// The new custom data holds exactly the iid and rev that InstanceOf reads back.
        /// </summary>
        public static ItemDrop.ItemData ItemOf(GemInstance g)
        {
            GameObject prefab = g != null ? ObjectDB.instance?.GetItemPrefab(g.Def.PrefabId) : null;
            ItemDrop src = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (src == null) return null;
            ItemDrop.ItemData it = src.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = 1;
            it.m_quality = Mathf.Clamp(g.Rank, 1, 5);
            it.m_customData = new Dictionary<string, string> { [IidKey] = g.Iid, [RevKey] = g.Rev.ToString() };
            return it;
        }

        /// <summary>
        /// With a drop step of 10, level 25 gives floor(2.5) = 2 and rank 3, and level 100 gives
        /// 11, clamped to 5. A negative level counts as 0, and a step below 1 counts as 1.
        /// </summary>
        public static int RankForLevel(int level)
            => Mathf.Clamp(1 + Mathf.FloorToInt(Mathf.Max(0, level) / Mathf.Max(1f, Tunables.Of("gem.rank.drop-step"))), 1, 5);

        public static void OnDropped(ItemDrop.ItemData it, int level)
        {
            // Only uncut stones take a rank from the level. Cut gems and the chisel keep their
            // quality.
            if (IsUncut(it)) it.m_quality = RankForLevel(level);
        }

        // A failure while making the items is logged once and does not reach the game.
        private static void Safely(Action run)
        {
            try { run(); }
            catch (Exception e)
            {
                // Because the key is always "gems", only the first failure is logged and every
                // later one is dropped without a word.
                if (told.Add("gems")) Plugin.Log?.LogError("Gems: " + e);
            }
        }

        private static void Make()
        {
            ObjectDB odb = ObjectDB.instance;
            // This returns early while the database has no items yet, and a later hook builds the
            // items instead.
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0) return;
            GameObject model = odb.GetItemPrefab(Model);
            if (model == null) return;
            int made = 0;
            made += One(odb, model, UncutTrigger, "Uncut Trigger Gem", "A raw stone that remembers a deed. Cut it into a trigger.", GemCatalog.RoleColour(Role.Trigger) * 0.7f, 20, 5, () => GemArt.Uncut(Role.Trigger), 0.85f);
            made += One(odb, model, UncutEffect, "Uncut Effect Gem", "A raw stone with a spark inside. Cut it into an effect, a curse or an aura.", GemCatalog.RoleColour(Role.Effect) * 0.7f, 20, 5, () => GemArt.Uncut(Role.Effect), 0.85f);
            made += One(odb, model, UncutSupport, "Uncut Support Gem", "A raw stone that bends what stands beside it. Cut it into a support.", GemCatalog.RoleColour(Role.Support) * 0.7f, 20, 5, () => GemArt.Uncut(Role.Support), 0.85f);
            // The chisel is cloned from Flint when that exists, or from the ruby otherwise. It
            // stacks to 20 and has a single quality level.
            made += One(odb, odb.GetItemPrefab("Flint") ?? model, Chisel, "Awakening Chisel", "Opens one locked cell of the skill board. The pattern does not grow wider - only deeper.", new Color(1f, 0.8f, 0.35f), 20, 1, GemArt.Chisel);
            foreach (GemDef g in GemCatalog.All) { GemDef gg = g; // by value, one per gem
                // Cut gems do not stack, reach quality 5 and have no flavor text.
                made += One(odb, model, g.PrefabId, g.Name, null, GemCatalog.Colour(g), 1, 5, () => GemArt.Cut(gg)); }
            if (made > 0) Plugin.Log?.LogInfo($"Gems: items {made}");
        }

        private static int One(ObjectDB odb, GameObject model, string id, string name, string flavor, Color tint, int stack, int maxQuality, Func<Sprite> icon, float scale = 1f)
        {
            if (odb.GetItemPrefab(id) != null) return 0;
            // Clones parented to this inactive, persistent object stay inactive and survive scene
            // loads.
            if (shelf == null)
            {
                shelf = new GameObject("PT_GemShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            GameObject go2 = UnityEngine.Object.Instantiate(model, shelf.transform);
            go2.name = id;
            ItemDrop drop = go2.GetComponent<ItemDrop>();
            // A clone without item data is destroyed and counts as not made.
            if (drop?.m_itemData?.m_shared == null)
            {
                UnityEngine.Object.Destroy(go2);
                return 0;
            }
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            GemDef def = GemCatalog.OfPrefab(id);
            // Catalog gems take their name from the catalog. The other items use a localized key
            // with the given English name as its default.
            sh.m_name = def != null ? GemCatalog.Name(def) : L.Id("item." + id + ".name", name);
            sh.m_description = flavor != null ? L.Id("item." + id + ".flavor", flavor) : "";
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
            sh.m_maxStackSize = stack;
            sh.m_maxQuality = maxQuality;
            sh.m_value = 0;
            sh.m_teleportable = true;
            sh.m_weight = def != null ? 0.2f : 0.3f;
            Sprite ic = icon();
            if (ic != null) sh.m_icons = new[] { ic };
            if (scale != 1f) go2.transform.localScale *= scale;
            Paint(go2, tint);
            // The drop prefab must be the clone, so that drops spawn it and DefOf, IsUncut and
            // IsChisel see this id as the prefab name.
            drop.m_itemData.m_dropPrefab = go2;
            Content.Item(go2);
            return 1;
        }

        // Every renderer's own material is cloned before it is tinted: the prefab's
        // are the game's, and tinting them would change every ruby in the world.
        private static void Paint(GameObject go, Color tint)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here, because their colour is set through the
                // start colour below.
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    Material m = new Material(mats[i]) { name = mats[i].name + "_" + go.name };
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        // Only the hue is replaced, and the material's own alpha is kept.
                        m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, c.a));
                    }
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", tint * 0.35f);
                    UnityEngine.Object.DontDestroyOnLoad(m);
                    mats[i] = m;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                r.sharedMaterials = mats;
            }
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Particles start at a random colour between the tint lightened 45% toward white
                // and the tint itself.
                main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(tint, Color.white, 0.45f), tint);
            }
        }

        /// <summary>
        /// Property lines in grey come first, then the gem rows, then the use hint in green when
        /// there is one. Non-empty game text is trimmed and kept above the gem text, with a blank
        /// line between them.
        /// </summary>
        public static string Describe(ItemDrop.ItemData item, string vanilla)
        {
            List<string> rows = GemText.Rows(item);
            rows.InsertRange(0, GemText.Properties(item).Select(kv => "<color=#9A9A9A>" + kv.Key + ":</color> " + kv.Value));
            string hint = GemText.UseHint(item);
            if (!string.IsNullOrEmpty(hint)) rows.Add("<color=#c9dca8>" + hint + "</color>");
            return (string.IsNullOrEmpty(vanilla) ? "" : vanilla.TrimEnd() + "\n\n") + string.Join("\n", rows.ToArray());
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class OdbAwake { private static void Postfix() => Safely(Make); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class OdbCopy { private static void Postfix() => Safely(Make); }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneAwake { private static void Postfix() => Safely(Make); }

        // The gem text is appended to the game's tooltip of any gem item.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class Tooltip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    // Items that are not gems, uncut stones or chisels keep the game's text
                    // unchanged.
                    if (item == null || !Any(item) || ItemTooltip.Plain) return;
                    __result = Describe(item, __result);
                }
                catch (Exception e) { Guard.Report("gems: tooltip", e); }
            }
        }

        /// <summary>
        /// Holds the keys of failures already logged, so each key is logged only once for the life
        /// of the process.
        /// </summary>
        private static readonly HashSet<string> told = new HashSet<string>();
    }
}
