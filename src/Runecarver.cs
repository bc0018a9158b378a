/*
 * Adds rune-carving perks and a custom crafting station, with values read from the current
 * progress's passive-tree stats. Runecarver turns those stats into weight modifiers for azurite,
 * dust and rune items, a discount on RuneRequirement amounts, extra azurite drops when the local
 * player damages a vein it owns, and a chance to turn a plain vein divine. RuneCarverTable clones
 * a build piece under a hidden holder, gives the clone its own crafting station copied from a
 * template, recolors it toward azure and adds it to the hammer's build pieces. Ensure runs after
 * ObjectDB and ZNetScene wake or copy, keeps the built table in a static field and reuses it on
 * later calls. Recipes made at this station report a required station level of 1.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
public static class Runecarver
{
    /// <summary>
    /// Null while no progress is loaded, which makes every Get return 0.
    /// </summary>
    static StatSet S { get { return Progress.Current?.Stats; } }
    /// <summary>
    /// Reads the stat for the given subject in its slotted form, so every perk below is 0 when no
    /// stat set exists.
    /// </summary>
    static float Get(Stat s, Subject chip) { var set = S; return set != null ? set.Get(s, Subjects.Of(chip).Slotted()) : 0f; }
    /// <summary>
    /// Uses the drop prefab's name when there is one. Otherwise it uses the shared name with
    /// "$item_" removed, and an empty string for a null item.
    /// </summary>
    static string NameOf(ItemDrop.ItemData it)
    {
        return it?.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab)
             : it?.m_shared?.m_name?.Replace("$item_", "") ?? "";
    }

    public static bool IsAzurite(string n) { return n == "PT_Azurite" || n == "PT_CorruptedAzurite" || n == "PT_DivineAzurite"; }
    public static bool IsDust(string n) { return n == "PT_AzuriteDust" || n == "PT_CorruptedAzuriteDust" || n == "PT_DivineAzuriteDust"; }
    /// <summary>
    /// A kind counts as a rune only if it has a non-empty recipe and a nonzero category.
    /// </summary>
    public static bool IsRune(Runes.Kind k) { return k != null && !string.IsNullOrEmpty(k.Recipe) && k.Cat != 0; }
    public static bool IsRune(ItemDrop.ItemData it) { return IsRune(Runes.Of(it)); }

    /// <summary>
    /// Checks azurite first, then dust, then runes, each against its own WeightPct subject. Any
    /// other item gets 0.
    /// </summary>
    public static float WeightOf(ItemDrop.ItemData it)
    {
        var n = NameOf(it);
        if (IsAzurite(n)) return Get(Stat.WeightPct, Subject.Azurite);
        if (IsDust(n)) return Get(Stat.WeightPct, Subject.AzuriteDust);
        return IsRune(it) ? Get(Stat.WeightPct, Subject.Rune) : 0f;
    }

    /// <summary>
    /// Reads the recipe-materials stat for runes and passes it through StatText.Clamp.
    /// </summary>
    public static float CostCut() { return StatText.Clamp(Stat.RecipeMaterialsPct, Get(Stat.RecipeMaterialsPct, Subject.Rune)); }
    /// <summary>
    /// Only a positive amount with a negative cut changes, and the result never drops below 1. For
    /// example, 10 with -0.3 gives RoundToInt(7) = 7, and 1 with -0.9 gives RoundToInt(0.1) = 0,
    /// which Max raises to 1.
    /// </summary>
    public static int Cheaper(int amount, float cut) { return amount > 0 && !(cut >= 0f) ? Mathf.Max(1, Mathf.RoundToInt(amount * (1f + cut))) : amount; }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
    static class AzuriteExtra
    {
        /// <summary>
        /// Decides before the damage is applied, because a hit can empty the area. Bonus drops need
        /// an azurite vein, the local player as attacker, ownership of the vein's network view, an
        /// area that still has health, and a tool that meets the rock's tier.
        /// </summary>
        static void Prefix(MineRock5 __instance, HitData hit, int hitAreaIndex, out bool __state)
        {
            __state = false;
            if (!RuneVein.IsAzurite(__instance) || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            var nv = __instance.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var area = __instance.GetHitArea(hitAreaIndex);
            __state = area != null && area.m_health > 0f && hit.CheckToolTier(__instance.m_minToolTier);
        }
        static void Postfix(MineRock5 __instance, HitData hit, bool __state)
        {
            // Nothing happens unless the prefix approved the hit and the hit actually dealt
            // damage.
            if (!__state || hit.GetTotalDamage() <= 0f) return;
            var player = Player.m_localPlayer;
            var extra = Runecarver.Get(Stat.ExtraChance, Subject.Azurite);
            if (player == null || extra <= 0f) return;
            // Turns the ExtraChance stat into a number of extra drops; zero means no bonus.
            var count = ChainRolls.Roll(extra);
            if (count <= 0) return;
            var drops = __instance.m_dropItems?.m_drops;
            // The bonus item is the first entry of the rock's drop table.
            var prefab = drops != null && drops.Count > 0 ? drops[0].m_item : null;
            if (prefab == null) return;
            // A hit point within 0.1 units of the world origin is treated as unset, and the rock's
            // own position is used instead.
            var at = hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : __instance.transform.position;
            Gathering.BonusDrop(player, prefab, null, count, at, true);
        }
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    static class DivineTouch
    {
        /// <summary>
        /// Runs on the attacking client before the damage goes out. It needs a positive
        /// DivineChance, a chisel in hand, a vein whose kind is still 0, and a spot outside every
        /// corrupt area. With a chance of 0.05, about one qualifying hit in twenty sets kind 2 and
        /// strikes the vein's top.
        /// </summary>
        static void Prefix(MineRock5 __instance, HitData hit)
        {
            if (!RuneVein.IsAzurite(__instance) || hit == null) return;
            var player = Player.m_localPlayer;
            if (player == null || hit.GetAttacker() != player) return;
            var chance = Runecarver.Get(Stat.DivineChance, Subject.Azurite);
            if (chance <= 0f) return;
            if (RuneVein.ChiselOf(player.GetCurrentWeapon()) == null) return;
            var go = __instance.gameObject;
            if (AzuriteState.KindOf(go) != 0 || CorruptMap.InsideAny(go.transform.position)) return;
            if (UnityEngine.Random.value >= chance) return;
            AzuriteState.SetKind(go, 2);
            Smite.Strike(AzuriteState.TopOf(go));
            Plugin.Log?.LogInfo("[Руногран] Divine Touch: жила стала божественной у " + go.transform.position);
        }
    }

    /// <summary>
    /// Marker type: only requirements built as this subclass get the rune discount in RuneCost.
    /// </summary>
    public sealed class RuneRequirement : Piece.Requirement { }

    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    static class RuneCost
    {
        static void Postfix(Piece.Requirement __instance, ref int __result)
        {
            // Changes the amount the game reads, not the stored m_amount, so each read takes the
            // current stat into account.
            if (__instance is Runecarver.RuneRequirement) __result = Runecarver.Cheaper(__result, Runecarver.CostCut());
        }
    }
}

public static class RuneCarverTable
{
    public const string Id = "PT_RuneCarverTable";
    public const string Station = "$piece_runecarver";
    const string Source = "piece_magetable_ext";
    const string Template = "piece_magetable"; // название/иконка/станция — из него
    static GameObject table;
    /// <summary>
    /// The holder is inactive and survives scene loads, so the clone's components stay dormant
    /// while it serves as a prefab.
    /// </summary>
    static Transform shelf; // скрытая полка — чтобы не ставить своё в мир

    /// <summary>
    /// Null until Make has succeeded.
    /// </summary>
    public static CraftingStation StationComponent { get { return table != null ? table.GetComponent<CraftingStation>() : null; } }
    /// <summary>
    /// Matches a station either by its station name or by the prefab name of its object.
    /// </summary>
    public static bool Is(CraftingStation st) { return st != null && (st.m_name == Station || Utils.GetPrefabName(st.gameObject) == Id); }

    /// <summary>
    /// Safe to call repeatedly: the table is built only while missing, and the hammer list is
    /// checked with Contains before adding. Rune recipes are re-registered on every call.
    /// Exceptions are logged, not rethrown.
    /// </summary>
    static void Ensure()
    {
        try
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            if (table == null) table = Make(scene);
            if (table == null) return;
            Content.Prefab(table);
            var hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            var pieces = hammer?.m_buildPieces;
            if (pieces != null && !pieces.m_pieces.Contains(table)) pieces.m_pieces.Add(table);
            if (ObjectDB.instance != null) Runes.Recipes(ObjectDB.instance);
        }
        catch (Exception e) { Plugin.Log?.LogError("[Стол рунограна] " + e); }
    }

    /// <summary>
    /// Returns null when the source prefab is not in the scene yet, so a later Ensure can try
    /// again. Stone (10) and wood (5) are each added as a recoverable cost only if their item
    /// prefab is found.
    /// </summary>
    static GameObject Make(ZNetScene scene)
    {
        var src = scene.GetPrefab(Source);
        if (src == null) return null;
        if (shelf == null)
        {
            var holder = new GameObject("PT_RuneCarver_shelf"); holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            shelf = holder.transform;
        }
        var go = Object.Instantiate(src, shelf);
        go.name = Id;
        var piece = go.GetComponent<Piece>();
        piece.m_name = L.Id("piece.PT_RuneCarverTable.name", "Rune Carver Table");
        piece.m_description = "";
        piece.m_icon = UiKit.EmbeddedSprite("PassiveTree.model.runecarver-table-icon.png") ?? piece.m_icon;
        piece.m_category = Piece.PieceCategory.Crafting;
        piece.m_isUpgrade = false;
        piece.m_craftingStation = null; // у постройки у самой не должно быть станции
        var stone = ObjectDB.instance?.GetItemPrefab("Stone")?.GetComponent<ItemDrop>();
        var wood = ObjectDB.instance?.GetItemPrefab("Wood")?.GetComponent<ItemDrop>();
        var reqs = new List<Piece.Requirement>();
        if (stone != null) reqs.Add(new Piece.Requirement { m_resItem = stone, m_amount = 10, m_recover = true });
        if (wood != null) reqs.Add(new Piece.Requirement { m_resItem = wood, m_amount = 5, m_recover = true });
        piece.m_resources = reqs.ToArray();
        foreach (var ext in go.GetComponentsInChildren<StationExtension>(true)) Object.DestroyImmediate(ext); // независимая от очага станция
        // Reuses the clone's station if it has one, otherwise adds a new one.
        var station = go.GetComponent<CraftingStation>() ?? go.AddComponent<CraftingStation>();
        var template = scene.GetPrefab(Template)?.GetComponent<CraftingStation>();
        // With no template, the station keeps its own defaults except for the fields set after
        // this block.
        if (template != null)
        {
            station.m_icon = piece.m_icon != null ? piece.m_icon : template.m_icon;
            station.m_discoverRange = template.m_discoverRange;
            station.m_rangeBuild = template.m_rangeBuild;
            station.m_craftRequireRoof = template.m_craftRequireRoof;
            station.m_craftRequireFire = false;
            station.m_useDistance = template.m_useDistance;
            station.m_useAnimation = template.m_useAnimation;
            station.m_craftingSkill = template.m_craftingSkill;
            station.m_hasCraftTab = true;
            station.m_canRepair = template.m_canRepair;
            station.m_showBasicRecipies = false;
            station.m_craftItemEffects = template.m_craftItemEffects;
            station.m_craftItemDoneEffects = template.m_craftItemDoneEffects;
            station.m_repairItemDoneEffects = template.m_repairItemDoneEffects;
            station.m_craftItemDoneFailEffects = template.m_craftItemDoneFailEffects;
        }
        // Set again outside the block so the station needs no fire even when no template exists.
        station.m_craftRequireFire = false;
        station.m_roofCheckPoint = RoofPoint(go, template);
        station.m_connectionPoint = go.transform;
        // The station takes the piece's localized name, and OneLevel compares recipes by this
        // name.
        station.m_name = piece.m_name;
        Recolor(go);
        Plugin.Log?.LogInfo("[Стол рунограна] собран из " + Source);
        return go;
    }

    /// <summary>
    /// Defaults to 1.5 units above the table. If the template has its own roof point, that point's
    /// offset in the template's local space is reproduced under a new child of the table.
    /// </summary>
    static Transform RoofPoint(GameObject go, CraftingStation tpl)
    {
        var rel = new Vector3(0f, 1.5f, 0f);
        if (tpl != null && tpl.m_roofCheckPoint != null && tpl.m_roofCheckPoint != tpl.transform)
            rel = tpl.transform.InverseTransformPoint(tpl.m_roofCheckPoint.position);
        var point = new GameObject("roof_check_point").transform;
        point.SetParent(go.transform, false);
        point.localPosition = rel;
        return point;
    }

    static readonly Color Azure = new Color(0.32f, 0.97f, 1f);
    /// <summary>
    /// Skipped on headless servers. Each distinct shared material is cloned once through the paint
    /// map, so renderers that shared a material share the clone. A colored emission becomes white
    /// at its peak channel: (0.8, 0.4, 0.2) becomes (0.8, 0.8, 0.8).
    /// </summary>
    static void Recolor(GameObject go)
    {
        if (Env.Headless) return;
        var paint = new Dictionary<Material, Material>();
        foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are left for the dedicated loop below.
            if (rend is ParticleSystemRenderer) continue;
            var mats = rend.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var src = mats[i];
                if (src == null) continue;
                Material m;
                if (!paint.TryGetValue(src, out m))
                {
                    m = new Material(src) { name = src.name + "_runecarver" };
                    if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null)
                        m.SetTexture("_MainTex", Edit(m.GetTexture("_MainTex"), false));
                    if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null)
                        m.SetTexture("_EmissionMap", Edit(m.GetTexture("_EmissionMap"), true));
                    if (m.HasProperty("_EmissionColor"))
                    {
                        var e = m.GetColor("_EmissionColor");
                        var peak = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                        m.SetColor("_EmissionColor", peak > 0.001f ? Color.white * peak : e);
                    }
                    Object.DontDestroyOnLoad(m);
                    paint[src] = m;
                }
                mats[i] = m;
            }
            rend.sharedMaterials = mats;
        }
        foreach (var light in go.GetComponentsInChildren<Light>(true)) light.color = Azure;
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        { var main = ps.main; main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(Azure, Color.white, 0.3f), Azure); }
        foreach (var pr in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            var src = pr.sharedMaterial;
            if (src == null) continue;
            var m = new Material(src) { name = src.name + "_runecarver" };
            if (m.HasProperty("_Color")) m.SetColor("_Color", Azure);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Azure * 0.6f);
            Object.DontDestroyOnLoad(m);
            pr.sharedMaterial = m;
        }
    }

    /// <summary>
    /// Edited textures by source, so a texture used by several materials is processed once.
    /// </summary>
    static readonly Dictionary<Texture, Texture2D> done = new Dictionary<Texture, Texture2D>();
    /// <summary>
    /// Blits the source into a temporary render texture and reads it back, so the source itself
    /// need not be readable. The previously active render texture is then restored.
    /// </summary>
    static Texture2D Edit(Texture src, bool emission)
    {
        Texture2D cached;
        if (done.TryGetValue(src, out cached) && cached != null) return cached;
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(src, rt);
        var prev = RenderTexture.active; RenderTexture.active = rt;
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { name = src.name + "_runecarver" };
        tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
        var px = tex.GetPixels32();
        for (int i = 0; i < px.Length; i++)
        {
            Color c = px[i];
            float h, s2, v; Color.RGBToHSV(c, out h, out s2, out v);
            // Hue is on Unity's 0 to 1 scale. Pixels whose saturation is above 0.25 and whose hue
            // lies between 0.66 and 0.95 become azure scaled by their brightness, but only when
            // that brightness is above 0.35.
            bool tealRim = s2 > 0.25f && h > 0.66f && h < 0.95f;
            // Emission pixels keep their peak channel as the brightness of azure.
            if (emission) { var peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b)); c = new Color(Azure.r * peak, Azure.g * peak, Azure.b * peak, c.a); }
            else if (tealRim && v > 0.35f) { c = new Color(Azure.r * v, Azure.g * v, Azure.b * v, c.a); }
            else
            {
                // Other pixels move 45% toward light grey, then get brightened and capped at 1.
                // Black becomes (0.351, 0.3555, 0.36), then (0.379, 0.384, 0.396).
                var graded = Color.Lerp(c, new Color(0.78f, 0.79f, 0.8f, c.a), 0.45f);
                c = new Color(Mathf.Min(1f, graded.r * 1.08f), Mathf.Min(1f, graded.g * 1.08f), Mathf.Min(1f, graded.b * 1.1f), c.a);
            }
            px[i] = c;
        }
        // Apply(true) also rebuilds the mipmaps requested when the texture was created.
        tex.SetPixels32(px); tex.Apply(true);
        Object.DontDestroyOnLoad(tex);
        done[src] = tex;
        return tex;
    }

    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
    static class OneLevel
    {
        /// <summary>
        /// Any recipe whose station name matches the table needs only level 1, so the table never
        /// needs upgrades.
        /// </summary>
        static void Postfix(Recipe __instance, ref int __result)
        {
            if (__instance != null && __instance.m_craftingStation != null && RuneCarverTable.StationComponent != null
                && __instance.m_craftingStation.m_name == RuneCarverTable.StationComponent.m_name) __result = 1;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    static class DB_Awake { static void Postfix() { RuneCarverTable.Ensure(); } }
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    static class DB_Copy { static void Postfix() { RuneCarverTable.Ensure(); } }
    /// <summary>
    /// Priority 800 runs this postfix ahead of lower-priority postfixes on ZNetScene.Awake.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    static class Scene_Awake { [HarmonyPriority(800)] static void Postfix() { RuneCarverTable.Ensure(); } }
}
}
