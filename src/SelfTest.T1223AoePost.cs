using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Harmony postfix on Aoe.Setup: while t1223On is set, records each explosion's centre and radius in t1223Blasts.
        static void T1223AoePost(Aoe __instance)
        {
            if (t1223On && __instance != null) t1223Blasts.Add((__instance.transform.position, __instance.m_radius));
        }
    }
}
