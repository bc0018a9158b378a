/*
 * Keeps the item data of this mod's containers intact on their ZDO. Postfixes on Save and
 * OnContainerChanged call Ensure. Ensure serialises the live inventory and writes it back only on
 * the owning peer, only when the stored bytes differ, and only when no other save happened in
 * between. A third postfix on IsInUse reports our containers as in use while the local inventory
 * panel shows them. Ours tells these containers apart by an IOwnStorage component.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Our containers keep their own slots on disk.
    ///
    /// Container.Save writes the items into one ZDO variable, so another mod's patch that runs
    /// after it can overwrite what was just written. This guard checks after each save and
    /// change and writes the slots directly when they were lost.</summary>
    public static class StorageGuard
    {
        /// <summary>Switches the guard off, for tests.</summary>
        internal static bool TestOff;
        private static int fixedSaves;

        /// <summary>A container that carries our own storage component.</summary>
        public static bool Ours(Container c)
        {
            return c != null && c.GetComponent<IOwnStorage>() != null;
        }

        internal static int FixedSaves => fixedSaves;

        /// <summary>Rewrites anything that was just saved over us. Returns whether it had to.
        ///
        /// Only acts when the ZDO's revision still equals the container's last saved revision,
        /// so a save by anyone else in the meantime is left alone.</summary>
        internal static bool Ensure(Container c)
        {
            // Nothing is done while the container is loading or while its last revision is
            // uint.MaxValue.
            if (TestOff || c == null || c.m_loading || c.m_lastRevision == uint.MaxValue) { return false; }
            var nv = c.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || !Ours(c)) { return false; }

            var inv = c.GetInventory();
            if (inv == null) { return false; }
            var expect = new ZPackage();
            // Serialising the live inventory gives the bytes that should be stored.
            inv.Save(expect);
            var want = expect.GetArray();

            var z = nv.GetZDO();
            // A differing revision means another write came after this container's last save, and
            // that newer data is kept.
            if (z.DataRevision != c.m_lastRevision) { return false; }

            var have = z.GetByteArray(ZDOVars.s_items, null);
            // Identical bytes mean nothing was lost, so there is no write and the revision stays
            // unchanged.
            if (Same(have, want)) { return false; }

            z.Set(ZDOVars.s_items, want);
            // Recording the revision this write produced keeps the next revision check passing for
            // this container.
            c.m_lastRevision = z.DataRevision;
            fixedSaves++;
            LogOnce.Say("[Storage]", Utils.GetPrefabName(c.gameObject) + ": slot save was skipped by another mod's patch - written directly", true);
            return true;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Null on either side counts as different, so a missing item array is always
            // rewritten.
            if (a == null || b == null || a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Save))]
        private static class Persist
        {
            /// <summary>
            /// Priority.Last runs this postfix after other patches, so it sees what they wrote.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Container __instance) { Ensure(__instance); }
        }

        /// <summary>After an inventory change; this only undoes an overwrite and triggers
        /// no new write of its own when nothing was lost.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.OnContainerChanged))]
        private static class Changed
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Container __instance) { Ensure(__instance); }
        }

        /// <summary>A container of ours that is open in the local inventory panel counts as
        /// in use.</summary>
        [HarmonyPatch(typeof(Container), nameof(Container.IsInUse))]
        private static class OpenHere
        {
            private static void Postfix(Container __instance, ref bool __result)
            {
                // A true result is left as it is; this patch can only turn false into true.
                if (__result || TestOff) { return; }
                var ui = InventoryGui.instance;
                if (ui == null || ui.m_currentContainer != __instance || !InventoryGui.IsVisible()) { return; }
                if (!Ours(__instance)) { return; }
                __result = true;
            }
        }

    }

    /// <summary>Marks a container component as one of this mod's own storages.</summary>
    public interface IOwnStorage { }
}
