using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;
public static class MapTint
{
    // Map areas explored by other players but not by you get the red channel of
    // their fog pixel cleared, so they stand apart from your own explored areas.
    private static readonly FieldInfo ExploredF   = AccessTools.Field(typeof(Minimap), "m_explored");
    private static readonly FieldInfo OthersF     = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
    private static readonly FieldInfo FogF        = AccessTools.Field(typeof(Minimap), "m_fogTexture");

    public static void Even(Minimap mm)
    {
        if (mm == null || !Plugin.EvenMapFog.Value) return;
        var mine   = ExploredF?.GetValue(mm) as System.Collections.BitArray;
        var others = OthersF?.GetValue(mm) as System.Collections.BitArray;
        var tex    = FogF?.GetValue(mm) as Texture2D;
        if (mine == null || others == null || tex == null) return;
        int n = mine.Count;
        // Every pixel index below is read as a bit index in both arrays, so the loop is only valid
        // when the texture holds exactly one pixel per bit.
        if (others.Count != n || tex.width * tex.height != n) return;   // paranoia: size mismatch

        int w = tex.width;
        int changed = 0;
        for (int i = 0; i < n; i++)
        {
            if (others[i] && !mine[i])                       // another player's discovery, not yours
            {
                // The bit index is row-major across the texture: with w = 256, i = 513 gives x =
                // 1, y = 2.
                int x = i % w, y = i / w;
                var c = tex.GetPixel(x, y);
                // Pixels whose red is already zero are left alone and not counted, so a second run
                // over the same map changes nothing.
                if (c.r != 0f) { c.r = 0f; tex.SetPixel(x, y, c); changed++; }
            }
        }
        // SetPixel edits only the CPU copy; Apply uploads it, and is skipped when nothing changed.
        if (changed > 0) tex.Apply();
    }

    [HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
    private static class Minimap_AddSharedMapData { private static void Postfix(Minimap __instance) => MapTint.Even(__instance); }

    [HarmonyPatch(typeof(Minimap), "LoadMapData")]
    private static class Minimap_LoadMapData { private static void Postfix(Minimap __instance) => MapTint.Even(__instance); }

}
