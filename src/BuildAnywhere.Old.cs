using HarmonyLib;

namespace PassiveTree
{
    // Build-anywhere node: while the local player who holds it places or removes a
    // piece, the game's no-build checks are answered in the player's favour.
    //
    //     Location.IsInsideNoBuildLocation      -> false
    //     EnvMan.CheckInteriorBuildingOverride  -> true
    //
    // Neither check is told what it is asked about, so the window is marked by the
    // calls that ask: Player.UpdatePlacementGhost and Player.RemovePiece. A counter
    // rather than a flag, so nested calls do not close the window early.
    public static class BuildAnywhere
    {
        /// <summary>
        /// Each thread keeps its own depth, so a no-build check on another thread is never answered
        /// from this window.
        /// </summary>
        [System.ThreadStatic]
        private static int placing;

        private static bool On(Player p)
        {
            // Only the local player can open the window. Other players' placement calls pass
            // through untouched, even when this client holds the node.
            if (p != null && p == Player.m_localPlayer)
                return Progress.Current?.Stats?.Has(Stat.BuildForbidden) ?? false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class Player_UpdatePlacementGhost
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                // The decision is kept in __state, so the finalizer undoes exactly what this
                // prefix did even if the node changes mid-call.
                __state = On(__instance);
                if (__state)
                    placing++;
            }

            // Each finalizer undoes only the depth its own prefix raised.
            private static void Finalizer(bool __state)
            {
                if (__state)
                    placing--;
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Player_RemovePiece
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                __state = On(__instance);
                if (__state)
                    placing++;
            }

            /// <summary>
            /// A finalizer runs even when RemovePiece throws, so the depth cannot stay raised and
            /// leave every later no-build check answered.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                if (__state)
                    placing--;
            }
        }

        [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
        private static class Location_IsInsideNoBuildLocation
        {
            private static void Postfix(ref bool __result)
            {
                // Outside a marked call the game's own answer stands.
                if (placing > 0)
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(EnvMan), "CheckInteriorBuildingOverride")]
        private static class EnvMan_CheckInteriorBuildingOverride
        {
            private static void Postfix(ref bool __result)
            {
                if (placing > 0)
                    __result = true;
            }
        }
    }
}
