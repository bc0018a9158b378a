/*
 * Builds the gem items as tinted clones of a base-game ruby prefab and keeps saved gem items on
 * the current rank scale. Harmony postfixes on ObjectDB and ZNetScene startup call Make, which
 * adds each missing prefab once through One and Paint. Postfixes on Inventory.Load call RemapAll,
 * so items saved under old merged prefabs are rebuilt as their target gem. InstanceOf is the read
 * path for a gem item: it remaps the item, gives it an iid, migrates its quality once to the
 * current revision and wraps it in a GemInstance, while ItemOf turns an instance back into an
 * item. The rank math reads and writes ItemData.m_quality, and the tooltip postfix appends gem
 * text below the game's own.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // The gem items: three raw stones, the chisel and one item per gem. An
    // item's quality is its gem's rank.
    public static class GemItems
    {
        /// <summary>
        /// Prefab ids of the three raw stones; IsUncut, Opens and RoleOfUncut compare against
        /// exactly these strings.
        /// </summary>
        public const string UncutTrigger = "PT_GemUncutTrigger";
        public const string UncutEffect = "PT_GemUncutEffect";
        public const string UncutSupport = "PT_GemUncutSupport";
        public const string Chisel = "PT_GemPatternChisel";
        /// <summary>
        /// customData key holding the instance id; InstanceOf writes it when it is missing or
        /// empty, and Remap leaves it alone.
        /// </summary>
        public const string IidKey = "pt.gem.iid";
        /// <summary>
        /// customData key holding the revision an item's quality was stamped under; a missing or
        /// unparseable value reads as 1.
        /// </summary>
        public const string RevKey = "pt.gem.rev";
        /// <summary>
        /// Current revision: InstanceOf migrates anything below 3 and stamps 3, and Remap stamps
        /// this value directly, so both paths leave an item that is not migrated again.
        /// </summary>
        public const int RecipeRev = 3;
        /// <summary>
        /// Prefab name every gem, stone and merged prefab is cloned from; the chisel uses it only
        /// when Flint is missing.
        /// </summary>
        const string Model = "Ruby";
        /// <summary>
        /// Error keys already logged; HashSet.Add returns false for a key seen before, so each kind
        /// of failure is logged once per session.
        /// </summary>
        static readonly HashSet<string> told = new HashSet<string>();

        // Items saved under the old merged prefabs become the gems they went
        // into. Runs on every inventory load.
        [HarmonyPatch(typeof(Inventory), "Load", new System.Type[] { typeof(ZPackage) })]
        static class LoadRemap { static void Postfix(Inventory __instance) { RemapAll(__instance); } }
        /// <summary>
        /// Both Load overloads are patched, so the remap runs whichever one the game calls.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "Load", new System.Type[] { typeof(ZPackage), typeof(bool) })]
        static class LoadRemapNotify { static void Postfix(Inventory __instance) { RemapAll(__instance); } }

        // How many (for the build report).
        public static int Remapped;
        /// <summary>
        /// Inactive parent for the cloned prefabs, kept across scene loads and created by the first
        /// One call.
        /// </summary>
        static GameObject shelf;

        /// <summary>
        /// Exact, case-sensitive match on the three stone ids; null is never a stone.
        /// </summary>
        public static bool IsUncut(string prefab)
        { return prefab == UncutTrigger || prefab == UncutEffect || prefab == UncutSupport; }
        public static bool IsUncut(ItemDrop.ItemData it)
        { return IsUncut(it?.m_dropPrefab?.name); }
        public static bool IsChisel(ItemDrop.ItemData it)
        { return (it?.m_dropPrefab?.name) == Chisel; }
        public static GemDef DefOf(ItemDrop.ItemData it)
        { return GemCatalog.OfPrefab(it?.m_dropPrefab?.name); }
        public static bool IsGem(ItemDrop.ItemData it) { return DefOf(it) != null; }
        public static bool Any(ItemDrop.ItemData it)
        { return IsGem(it) || IsUncut(it) || IsChisel(it); }
        public static bool Any(string prefab)
        { return prefab != null && (IsUncut(prefab) || prefab == Chisel || GemCatalog.OfPrefab(prefab) != null); }

        // Rides the same switch: with the system off, the sources stay dry.
        public static bool Drops(string prefab)
        { return GemSystem.On || !Any(prefab); }

        // Which gems a raw stone can be cut into, and the role it stands for.
        public static bool Opens(string uncut, GemDef g)
        {
            // Each stone opens one role family, and the effect stone covers effect, aura and
            // technique gems; any other string, the chisel included, opens nothing.
            if (uncut == UncutTrigger) return g.Role == Role.Trigger;
            if (uncut == UncutSupport) return g.Role == Role.Support;
            return uncut == UncutEffect && (g.Role == Role.Effect || g.Role == Role.Aura || g.Role == Role.Technique);
        }
        public static Role RoleOfUncut(string uncut)
        {
            // Anything that is not the trigger or support stone, a non-stone prefab included,
            // reads as Effect.
            if (uncut == UncutTrigger) return Role.Trigger;
            if (uncut == UncutSupport) return Role.Support;
            return Role.Effect;
        }

        // The level of an instance, from the item's quality.
        // Rankless gems read as 1.
        public static int RankOf(ItemDrop.ItemData it)
        {
            if (it == null) return 1;
            var d = DefOf(it);
            // Stones and the chisel have no def, so their quality is read within 1..5, the stones'
            // highest rank.
            if (d == null) return Mathf.Clamp(it.m_quality, 1, 5);
            // For example, a gem with TopRank 20 saved at quality 25 reads as 20, and quality 0
            // reads as 1.
            return d.Rankless ? 1 : Mathf.Clamp(it.m_quality, 1, d.TopRank);
        }
        // The level that blank tier `tier` grants: skill gems spread the five
        // tiers over their whole range, other gems take the tier as it is.
        public static int LevelOfTier(GemDef d, int tier)
        {
            // The tier is clamped before the rankless check, so tier 0 acts as 1 and tier 9 acts
            // as 5.
            tier = Mathf.Clamp(tier, 1, 5);
            if (d == null || d.Rankless) return 1;
            // Skill gems map the tier linearly onto 1..TopRank. With TopRank 20, tier 3 gives 1 +
            // 2*19/4 = 10.5; the .001 lifts exact halves past Mathf.RoundToInt's round-to-even,
            // giving 11, and tier 5 gives 20. Non-skill gems return the tier without clamping it
            // to TopRank.
            return !d.IsSkill ? tier
                : Mathf.Clamp(Mathf.RoundToInt(1f + (tier - 1) * (d.TopRank - 1f) / 4f + .001f), 1, d.TopRank);
        }
        // The rank of an item stamped under an older revision, on the current
        // scale: revision 1 rescales every skill gem, revision 2 only aura
        // skills; revision 3 and later, and non-skill gems, keep their rank.
        public static int Migrate(GemDef d, int rank, int rev)
        {
            // Left unchanged: no def, non-skill or rankless gems, revision 3 or higher, and
            // revision 2 unless the gem is an aura skill. Any revision below 2 rescales every
            // skill gem.
            if (d == null || !d.IsSkill || d.Rankless
                || (rev >= 2 && (rev >= 3 || !d.IsAuraSkill))) return rank;
            // The old rank is read as a tier: rank 3 on a TopRank 20 skill gem becomes 11, and old
            // ranks above 5 clamp to tier 5, which is the gem's top rank.
            return LevelOfTier(d, rank);
        }
        // First tier level above `level` when the board's cells hold
        // `blankTier`. 0 = nothing held back by the cells.
        public static int RaiseTo(GemDef d, int level, int blankTier)
        {
            // Tiers are walked upward and the first tier level past `level` wins. With TopRank 20,
            // level 10 and blankTier 4, the tiers give 1, 6 and 11, so 11 is returned. With
            // blankTier 2 no tier passes 10, so the result is 0. A blankTier below 1 still checks
            // tier 1.
            for (int t = 1; t <= Mathf.Clamp(blankTier, 1, 5); t++)
            {
                int l = LevelOfTier(d, t);
                if (l > level) return l;
            }
            return 0;
        }

        // Every instance is identified by a customData iid, given on first
        // read; an item under an old merged prefab is remapped first.
        public static GemInstance InstanceOf(ItemDrop.ItemData it)
        {
            Remap(it); // a gem that arrived under the old prefab becomes the new one
            var def = DefOf(it);
            // Non-gem items, stones and the chisel included, get no instance.
            if (def == null) return null;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            string iid;
            // A missing or empty iid is replaced and written back, so every later read of the same
            // item finds the same iid.
            if (!it.m_customData.TryGetValue(IidKey, out iid) || string.IsNullOrEmpty(iid))
            {
                iid = GemInstance.NewIid();
                it.m_customData[IidKey] = iid;
            }
            int rev;
            string s; int r;
            // No stamp, or one that does not parse, counts as revision 1, the oldest scale.
            rev = it.m_customData.TryGetValue(RevKey, out s) && int.TryParse(s, out r) ? r : 1;
            if (rev < 3)
            {
                // Rank from the revision this item was stamped under, moved
                // to the current scale once.
                it.m_quality = Migrate(def, it.m_quality, rev);
                // Stamping 3 right after migrating makes the move happen once; without it, every
                // read would rescale the quality again.
                rev = 3;
                it.m_customData[RevKey] = rev.ToString();
            }
            // The rank is read after migration and clamped by RankOf, so the instance never
            // carries an out-of-range quality.
            return new GemInstance { Def = def, Iid = iid, Rank = RankOf(it), Rev = rev };
        }

        // ---- Old merged items become real ones ----
        // An item that arrived under a merged prefab is rebuilt as the gem
        // it went into, its rank carried over by the catalog. Old iids stay.

        // One item (saved, dragged or placed), one pass; false when nothing
        // was owed.
        public static bool Remap(ItemDrop.ItemData it)
        {
            // Only prefabs with the gem prefix can be merged ones; any other item, and a null
            // item, is left untouched.
            var prefab = it?.m_dropPrefab?.name;
            if (prefab == null || !prefab.StartsWith("PT_Gem_", System.StringComparison.Ordinal)) return false;
            var id = GemCatalog.MergedOfPrefab(prefab);
            // Any missing link returns false before the item is changed: no merge entry, no target
            // def, no ObjectDB, or no prefab. A later pass can try again.
            if (id == null) return false;
            var d = GemCatalog.Find(id);
            var go = d != null ? ObjectDB.instance?.GetItemPrefab(d.PrefabId) : null;
            var id2 = go != null ? go.GetComponent<ItemDrop>() : null;
            if (id2 == null) return false;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            int ver;
            string s; int r;
            // The revision is read before the stamp below overwrites it, because MergedRank
            // converts the old quality from the scale it was saved on.
            ver = it.m_customData.TryGetValue(RevKey, out s) && int.TryParse(s, out r) ? r : 1;
            it.m_quality = GemCatalog.MergedRank(id, d, it.m_quality, ver);
            // Stamping RecipeRev marks the new quality as current, so InstanceOf does not migrate
            // it a second time.
            it.m_customData[RevKey] = RecipeRev.ToString();
            // Shared data and drop prefab are swapped together, so the item names, stacks and
            // shows itself as the target gem. customData, and with it the iid, stays.
            it.m_shared = id2.m_itemData.m_shared;
            it.m_dropPrefab = go;
            Remapped++;
            return true;
        }

        static void RemapAll(Inventory inv)
        {
            try
            {
                bool any = false;
                // A null inventory walks an empty list. `|=` rather than `||` keeps every item
                // remapped after the first hit.
                foreach (var it in inv?.GetAllItems() ?? new List<ItemDrop.ItemData>()) any |= Remap(it);
                if (any) Plugin.Log?.LogInfo("Gems: merged gems in an inventory became the gems they went into");
            }
            catch (System.Exception e) { if (told.Add("remap")) Plugin.Log?.LogError("Gems: remap " + e); }
        }

        // The item for a gem instance. Quality is the instance's rank,
        // rankless gems stay 1, stack 1, its iid and rev. None for an id
        // without a prefab behind it.
        public static ItemDrop.ItemData ItemOf(GemInstance g)
        {
            // A null instance, or a def whose prefab is not in ObjectDB, yields null.
            var go = g != null ? ObjectDB.instance?.GetItemPrefab(g.Def.PrefabId) : null;
            var ip = go != null ? go.GetComponent<ItemDrop>() : null;
            if (ip == null) return null;
            // The item is a clone of the prefab's item data. Stack, quality and customData are
            // then set for this one instance, the customData a fresh dictionary holding only the
            // iid and rev.
            var it = ip.m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_stack = 1;
            it.m_quality = g.Def.Rankless ? 1 : Mathf.Clamp(g.Rank, 1, g.Def.TopRank);
            it.m_customData = new Dictionary<string, string> { [IidKey] = g.Iid, [RevKey] = g.Rev.ToString() };
            return it;
        }

        public static int RankForLevel(int level)
        {
            // With gem.rank.drop-step 10, level 25 gives 1 + floor(2.5) = 3, and level 60 gives 7,
            // which is clamped to 5. A step below 1 counts as 1, and a negative level counts as 0.
            return Mathf.Clamp(1 + Mathf.FloorToInt(Mathf.Max(0, level) / Mathf.Max(1f, Tunables.Of("gem.rank.drop-step"))), 1, 5);
        }

        // Monster sources: every uncut stone a creature drops is ranked by
        // the level where it fell: rank 1 at the start, up a step per
        // gem.rank.drop-step levels.
        public static void OnDropped(ItemDrop.ItemData it, int level)
        {
            // Only raw stones are ranked; gems and the chisel keep their quality.
            if (IsUncut(it)) it.m_quality = RankForLevel(level);
        }

        // ---- Build: the prefabs as clones of the Ruby asset ----
        internal static void MakeLate()
        {
            // Make runs only once ObjectDB holds items, because the clones need the ruby prefab to
            // exist.
            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null
                && ObjectDB.instance.m_items.Count > 0) Safely(Make);
        }

        // A failure here is logged once and does not break the world's load.
        static void Safely(System.Action run)
        {
            // Only the first failure is logged, under the key "gems"; later ones go unlogged, so
            // repeated startup calls do not flood the log.
            try { run(); }
            catch (System.Exception e) { if (told.Add("gems")) Plugin.Log?.LogError("Gems: " + e); }
        }

        /// <summary>
        /// Make is hooked at three startup points and can run several times. One skips ids already
        /// in ObjectDB, so repeat runs add nothing.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class OdbAwake { static void Postfix() { Safely(Make); } }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class OdbCopy { static void Postfix() { Safely(Make); } }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class SceneAwake { static void Postfix() { Safely(Make); } }

        static void Make()
        {
            var odb = ObjectDB.instance;
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0) return;
            var model = odb.GetItemPrefab(Model);
            if (model == null) return; // the asset lives in the base game, not here
            // This is the sum of One's results, so only newly added prefabs are counted and
            // logged.
            int made = 0;
            // The raw stones: 20 a stack, up to rank 5, a little smaller than
            // the ruby; as loot they are ranked by level (OnDropped).
            made += One(odb, model, UncutTrigger, "Uncut Trigger Gem", "A raw stone that remembers a deed. Cut it into a trigger.", GemCatalog.RoleColour(Role.Trigger) * .7f, 20, 5, () => GemArt.Uncut(Role.Trigger), .85f);
            made += One(odb, model, UncutEffect, "Uncut Skill Gem", "A raw stone with a spark inside. Cut it into a skill gem: a spell, a curse, an aura or a technique.", GemCatalog.RoleColour(Role.Effect) * .7f, 20, 5, () => GemArt.Uncut(Role.Effect), .85f);
            made += One(odb, model, UncutSupport, "Uncut Support Gem", "A raw stone that bends what stands beside it. Cut it into a support.", GemCatalog.RoleColour(Role.Support) * .7f, 20, 5, () => GemArt.Uncut(Role.Support), .85f);
            // The chisel: 20 a stack, one quality level - it opens locked cells.
            made += One(odb, odb.GetItemPrefab("Flint") ?? model, Chisel, "Awakening Chisel", "Opens one locked cell of the skill board. The pattern does not grow wider - only deeper.", new Color(1f, .8f, .35f), 20, 1, GemArt.Chisel, 1f);
            // Each catalog gem stacks to 1 and its quality tops out at its TopRank, the same cap
            // RankOf and ItemOf clamp to.
            foreach (var d in GemCatalog.All)
            {
                var gg = d;
                // A gem's description is its flavour text, when it has one.
                made += One(odb, model, d.PrefabId, d.Name, !string.IsNullOrEmpty(d.Flavor) ? d.Flavor : null,
                    GemCatalog.Colour(d), 1, d.TopRank, () => GemArt.Cut(gg));
            }
            // The old merged prefabs are still built, so items saved under
            // them load; Remap turns those items into the gem they went into.
            foreach (var h in GemCatalog.Merged)
            {
                // A merged prefab is built only when its target still exists in the catalog. It
                // takes the target's name and colour, no description and a fixed quality cap of
                // 15.
                var to = GemCatalog.Find(h.Value.Item1);
                if (to != null)
                    made += One(odb, model, GemCatalog.MergedPrefab(h.Key), to.Name, null, GemCatalog.Colour(to), 1, 15, () => GemArt.Cut(to));
            }
            if (made > 0) Plugin.Log?.LogInfo("Gems: items " + made);
        }

        // One item: a clone of the model asset, tinted, with its own
        // materials so the tint belongs to this prefab alone.
        static int One(ObjectDB odb, GameObject model, string id, string name, string flavor,
            Color tint, int stack, int maxQuality, System.Func<Sprite> icon, float scale = 1f)
        {
            // Returning 0 for an existing id is what makes repeated Make calls add nothing.
            if (odb.GetItemPrefab(id) != null) return 0;
            // Clones are parented under an inactive object, so they are inactive in the hierarchy.
            // DontDestroyOnLoad keeps them across scene loads as templates.
            if (shelf == null)
            {
                shelf = new GameObject("PT_GemShelf");
                shelf.SetActive(false);
                Object.DontDestroyOnLoad(shelf);
            }
            var go = Object.Instantiate(model, shelf.transform);
            go.name = id;
            var ip = go.GetComponent<ItemDrop>();
            // A model without item data cannot be set up, so the clone is destroyed and counts as
            // nothing made.
            if (ip?.m_itemData?.m_shared == null) { Object.Destroy(go); return 0; }
            var s = ip.m_itemData.m_shared;
            // Gems name themselves from the catalog; the other items through
            // the language string, with the given name as fallback.
            var gem = GemCatalog.OfPrefab(id);
            s.m_name = gem != null ? GemCatalog.Name(gem) : L.Id("item." + id + ".name", name);
            // Items without flavour text get an empty description.
            s.m_description = flavor != null ? L.Id("item." + id + ".flavor", flavor) : "";
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxStackSize = stack;
            s.m_maxQuality = maxQuality;
            s.m_value = 0;
            s.m_teleportable = true;
            // Gems the catalog knows weigh .2; stones and the chisel weigh .3.
            s.m_weight = gem != null ? .2f : .3f;
            var sp = icon();
            // Without a sprite, the clone keeps the model's icons.
            if (sp != null) s.m_icons = new[] { sp };
            // The scale multiplies the model's own, so .85 makes the stones 15% smaller than the
            // ruby.
            if (scale != 1f) go.transform.localScale *= scale;
            Paint(go, tint);
            // The item data points at the clone rather than the ruby, so items made from it carry
            // this prefab's name, which DefOf and IsUncut read.
            ip.m_itemData.m_dropPrefab = go;
            Content.Item(go);
            return 1;
        }

        // Recolour every renderer, on its own material instance so the tint
        // does not leak into the ruby or other gems.
        static void Paint(GameObject go, Color tint)
        {
            // The `true` argument includes renderers on inactive children, and every clone sits
            // under the inactive shelf.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue; // particles are coloured below
                // sharedMaterials returns an array; the new materials are written into it, and the
                // whole array is assigned back at the end.
                var ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    // Each material is copied before tinting; editing the shared one would
                    // recolour the ruby and every other clone that uses it.
                    var m = new Material(ms[i]) { name = ms[i].name + "_" + go.name };
                    if (m.HasProperty("_Color"))
                    {
                        var c0 = m.GetColor("_Color");
                        // Only the colour changes; the original alpha is kept.
                        m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, c0.a));
                    }
                    // Emission glows at 35% of the tint.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", tint * .35f);
                    Object.DontDestroyOnLoad(m);
                    ms[i] = m;
                }
                r.sharedMaterials = ms;
            }
            // The ruby's sparkles take its colour too.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // ps.main is a struct handle whose setters write through to the particle system,
                // so setting it on a local still changes the particles.
                var m = ps.main;
                // Particles start at a colour between the tint lightened 45% toward white and the
                // tint itself.
                m.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(tint, Color.white, .45f), tint);
            }
        }

        // The tooltip text of a gem item: its properties first, then its
        // rows, then the use hint, below the game's own text.
        public static string Describe(ItemDrop.ItemData item, string vanilla)
        {
            var rows = GemText.Rows(item);
            // Each property pair becomes a line with the key in grey and the value after it,
            // inserted ahead of the rows, which keep their order.
            rows.InsertRange(0, GemText.Properties(item).Select(kv => "<color=#9A9A9A>" + kv.Key + ":</color> " + kv.Value));
            var hint = GemText.UseHint(item);
            if (!string.IsNullOrEmpty(hint)) rows.Add("<color=#c9dca8>" + hint + "</color>");
            // The game's text is trimmed and followed by a blank line; when the game's text is
            // empty, only the gem lines remain.
            return (string.IsNullOrEmpty(vanilla) ? "" : vanilla.TrimEnd() + "\n\n") + string.Join("\n", rows);
        }

        // Every gem item's tooltip, wherever it is shown. Skipped while the
        // plain tooltip is on.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class Tooltip
        {
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    // Non-gem items, and any item while the plain tooltip is on, keep the game's
                    // tooltip. An exception is reported and leaves the game's text as it was.
                    if (item == null || !Any(item) || UI.ItemTooltip.Plain) return;
                    __result = Describe(item, __result);
                }
                catch (System.Exception e) { Guard.Report("gems: tooltip", e); }
            }
        }

    }
}
