/*
 * Recolours tin rocks and tin veins while they stand in the mist. A Destructible Awake postfix
 * attaches the component to those prefabs. Each instance checks the mist every two seconds and
 * swaps its renderers between the original shared materials and scarlet-painted copies, which it
 * builds on first need and destroys with itself. A second patch gives a vein in the mist a drop
 * table paying scarlet tin for the length of its destroy call.
 */
namespace PassiveTree.RunicCraft;

using Loot;
using HarmonyLib;
using UnityEngine;

// A tin deposit in the encroaching mist is shown as scarlet tin.
public sealed class TinMist : MonoBehaviour
{
    /// <summary>
    /// own holds the original materials and scarlet the painted copies, both by renderer and slot
    /// index; red is the colour now shown.
    /// </summary>
    private Renderer[] rs; private Material[][] own, scarlet; private bool red; private float next;
    private static Texture2D albedo, glow;

    private void Start()
    {
        if (Env.Headless) { enabled = false; return; }
        rs = GetComponentsInChildren<Renderer>(true);
        own = new Material[rs.Length][];
        for (var i = 0; i < rs.Length; i++) own[i] = rs[i].sharedMaterials;
        // A random offset of up to two seconds spreads the first checks of many deposits apart.
        next = Time.time + Random.value * 2f;
    }

    private void Update()
    {
        if (Time.time < next) return;
        next = Time.time + 2f;
        var inside = CorruptMap.InsideAny(transform.position);
        // Materials change only when the mist state flips, and the copies are built on the first
        // switch to red, never for deposits that stay outside.
        if (inside == red) return;
        red = inside;
        if (red && scarlet == null) Build();
        for (var i = 0; i < rs.Length; i++)
            if (rs[i] != null) rs[i].sharedMaterials = red ? scarlet[i] : own[i];
    }

    private void Build()
    {
        // The textures are static and loaded once for all deposits; slots with no material stay
        // null in the copies.
        albedo = albedo ?? Veins.Texture("scarlet-tin_albedo", false);
        glow = glow ?? Veins.Texture("scarlet-tin_emission", false);
        scarlet = new Material[rs.Length][];
        for (var i = 0; i < rs.Length; i++)
        {
            scarlet[i] = new Material[own[i].Length];
            for (var j = 0; j < own[i].Length; j++)
            {
                var m = own[i][j];
                if (m == null) continue;
                scarlet[i][j] = Veins.Painted(m, m.name + "_scarlet", albedo, glow, .8f, null);
            }
        }
    }

    internal Material[] Worn => rs == null || rs.Length == 0 || rs[0] == null ? null : rs[0].sharedMaterials;

    internal bool Red => red;

    private void OnDestroy()
    {
        // Only the painted copies are destroyed; the originals are shared and the textures static.
        if (scarlet == null) return;
        foreach (var set in scarlet)
            foreach (var m in set)
                if (m != null) Destroy(m);
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Awake))]
    private static class Attach
    {
        private static void Postfix(Destructible __instance)
        {
            var n = Utils.GetPrefabName(__instance.gameObject);
            // The component check stops a second TinMist on the same object.
            if ((n != "MineRock_Tin" && n != "PT_VeinHeavyTin" && n != "PT_VeinWindTin") || __instance.GetComponent<TinMist>() != null) return;
            __instance.gameObject.AddComponent<TinMist>();
        }
    }

    // A heavy or wind tin vein in the mist drops scarlet tin in place of its ore: the table
    // is swapped for a copy for the call and put back afterwards.
    [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
    private static class MistDrop
    {
        private static void Prefix(DropOnDestroyed __instance, out DropTable __state)
        {
            __state = null;
            var n = Utils.GetPrefabName(__instance.gameObject);
            if ((n != "PT_VeinHeavyTin" && n != "PT_VeinWindTin") || !CorruptMap.InsideAny(__instance.transform.position)) return;
            var prefab = ObjectDB.instance?.GetItemPrefab(OreBonus.Scarlet);
            // Without the scarlet prefab, __state stays null and the vein drops its normal table;
            // the postfix restores only a table the prefix replaced.
            if (prefab == null) return;
            __state = __instance.m_dropWhenDestroyed;
            var swapped = __state.Clone();
            var retyped = new System.Collections.Generic.List<DropTable.DropData>();
            foreach (var row in __state.m_drops) { var r = row; r.m_item = prefab; retyped.Add(r); }
            swapped.m_drops = retyped;
            __instance.m_dropWhenDestroyed = swapped;
        }
        private static void Postfix(DropOnDestroyed __instance, DropTable __state)
        {
            if (__state != null) __instance.m_dropWhenDestroyed = __state;
        }
    }
}
