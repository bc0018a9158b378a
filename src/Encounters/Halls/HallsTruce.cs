using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

// Runs are instanced at high altitude, where the stock faction AI would wake
// the run's hostile mobs on each other. Hostility toward the players stays.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
static class HallsTruce
{
    // Players and tamed creatures stay outside the truce, so the run's mobs still attack them.
    static bool Hostile(Character c) => c.GetFaction() != Character.Faction.Players && !c.IsTamed();

    static bool Marked(Character c)
    {
        // Both the altitude check and a run id are needed, so mobs below 3000 or untagged keep the
        // stock hostility.
        return c.transform.position.y > 3000f
            && c.m_nview != null && c.m_nview.IsValid()
            && c.m_nview.GetZDO().GetString("pt.halls.run", "").Length > 0;
    }

    static void Postfix(Character a, Character b, ref bool __result)
    {
        if (__result && a != null && b != null && Hostile(a) && Hostile(b) && Marked(a) && Marked(b))
            __result = false;
    }
}
