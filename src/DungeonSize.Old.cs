using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// حجم الزنازين حسب درجة الصعوبة: عدد الغرف يُضرب بمعامل الدرجة.
/// </summary>
public static class DungeonSize
{
    /// <summary>معامل التكبير للدرجة المحددة (حسب المعايرة).</summary>
    public static float Factor(int preset)
    {
        float normal = Tunables.Of("dungeon.size-normal");
        float ruthless = Tunables.Of("dungeon.size-merciless");

        switch (preset)
        {
            case 0: return 1f;
            // Preset 1 sits halfway between no growth and the normal factor; for example a normal
            // factor of 1.4 gives 1.2.
            case 1: return 1f + (normal - 1f) * 0.5f;
            // Preset 3 is the mean of the normal and merciless factors; for example 1.4 and 2.0
            // give 1.7.
            case 3: return (normal + ruthless) * 0.5f;
            case 4: return ruthless;
            // Preset 2 and any value outside 0..4 fall back to the normal factor.
            default: return normal;
        }
    }

    /// <summary>معامل الدرجة الحالية.</summary>
    public static float Current
    {
        get
        {
            // With no chosen preset, the normal preset (2) is used.
            return Factor((DifficultyPreset.Chosen != null)
                ? DifficultyPreset.Chosen.Value
                : 2);
        }
    }

    /// <summary>حفظ عدد الغرف الأصلي بين Prefix و Postfix.</summary>
    private sealed class Rooms
    {
        public int Min;
        public int Max;
    }

    /// <summary>
    /// في مولّد الزنازين نكبر عدد الغرف بمعامل الدرجة.
    /// <para>
    /// نتخطى المولّدات التي بلغت 256 غرفة، ونرجع للقيم في Postfix كي لا نؤثر
    /// على زنازين أخرى بعد هذه.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate),
        new System.Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
    private static class Grow
    {
        private static void Prefix(DungeonGenerator __instance, ZoneSystem.SpawnMode mode, out Rooms __state)
        {
            __state = null;
            if (__instance == null || __instance.m_algorithm != DungeonGenerator.Algorithm.Dungeon)
            {
                return;
            }

            // الخادم وحده يولّد الزنزانة.
            if (mode == ZoneSystem.SpawnMode.Client || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            if (__instance.m_maxRooms >= 256)
            {
                return;
            }

            // The factor is clamped to 1..3, so tuning can never shrink a dungeon or grow it more
            // than threefold.
            float factor = UnityEngine.Mathf.Clamp(Current, 1f, 3f);
            // A factor within 0.001 of 1 leaves the generator untouched and state null, so Postfix
            // restores nothing.
            if (factor <= 1.001f)
            {
                return;
            }

            __state = new Rooms { Min = __instance.m_minRooms, Max = __instance.m_maxRooms };
            __instance.m_minRooms = UnityEngine.Mathf.RoundToInt(__state.Min * factor);
            // Max is kept at least one above min even after rounding; for example 3..4 rooms at
            // 1.2 gives min 4, max 5.
            __instance.m_maxRooms = UnityEngine.Mathf.Max(
                __instance.m_minRooms + 1, UnityEngine.Mathf.RoundToInt(__state.Max * factor));
        }

        private static void Postfix(DungeonGenerator __instance, Rooms __state)
        {
            // A null state means Prefix skipped this call, so the stored room counts must not be
            // overwritten.
            if (__state == null || __instance == null)
            {
                return;
            }
            __instance.m_minRooms = __state.Min;
            __instance.m_maxRooms = __state.Max;
        }
    }
}
