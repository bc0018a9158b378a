/*
 * Tests whether positions lie in one of two height bands, each 120 either side of 4400 or 5450. It
 * also pins player tombstones inside those bands and gathers a player's fallen tombstones back to
 * a chosen point. Keep runs from Harmony postfixes on TombStone.Start and TombStone.UpdateDespawn,
 * so every tombstone in a band is checked on start and on each despawn update. BringFallen works
 * on network objects through ZdoRegistry and also moves the live instance when one exists.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    ///     Два пласта чертогов — 4400 и 5450 — и могилы игроков в них.
    /// </summary>
    public static class HallsFloor
    {
        /// <summary>Под точкой есть пол на заданной глубине.</summary>
        public static bool Under(Vector3 at, float depth) =>
            Physics.Raycast(at + Vector3.up * 2f, Vector3.down,
                depth + 2f, HallMaps.HallMapRun.SolidMask,
                QueryTriggerInteraction.Ignore);

    // высоты пластов чертогов
    public static bool Band(float y) =>
        Mathf.Abs(y - 4400f) < 120f
        || Mathf.Abs(y - 5450f) < 120f;

    // точка в пласте чертогов; Me - там ли свой игрок
    public static bool In(Vector3 at) => Band(at.y);
    /// <summary>
    /// Is false when there is no local player.
    /// </summary>
    public static bool Me => Player.m_localPlayer != null && In(Player.m_localPlayer.transform.position);

    // могила в пласте чертогов: физику гасим, она остаётся на месте
    internal static void Keep(TombStone t)
    {
        // Tombstones outside both bands are left free to move.
        if (t == null || !Band(t.transform.position.y)) return;
        var rb = t.GetComponent<Rigidbody>();
        // Returning early when the body is already kinematic makes the repeated calls from
        // GraveTick do nothing more.
        if (rb == null || rb.isKinematic) return;
        // Velocities are cleared before the body is switched to kinematic, so it stops where it
        // is.
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        rb.isKinematic = true;
    }

    // возвращает могилы игрока, выпавшие из чертогов, кучкой рядом с dest
    internal static int BringFallen(long pid, Vector3 dest)
    {
        // Counts the moved tombstones and also selects the next layout slot.
        int moved = 0;
        foreach (var z in ZdoRegistry.Of("Player_tombstone"))
        {
            // Matches only this player's tombstones whose spawn point is at height 3000 or above
            // while their current position is at 3000 or below.
            if (z.GetLong(ZDOVars.s_owner, 0L) != pid
                || z.GetPosition().y > 3000f
                || z.GetVec3(ZDOVars.s_spawnPoint, Vector3.zero).y < 3000f) continue;
            // The slot is pid % 9 + moved × 9, giving x = 1.5 + (slot % 3) × 1.4 and z = (slot /
            // 3) × 1.4. For pid 10, the first slot is 1, so x = 2.9 and z = 0. The second slot is
            // 10, so x = 2.9 and z = 4.2.
            var to = dest + new Vector3(1.5f + ((int)((ulong)pid % 9UL) + moved * 9) % 3 * 1.4f, 0.2f, ((int)((ulong)pid % 9UL) + moved * 9) / 3 * 1.4f);
            moved++;
            // Ownership is claimed before the object is written to.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            if (view != null)
            {
                // When the object is spawned, its transform and rigidbody are moved as well, and
                // the body is frozen.
                view.transform.position = to;
                var rb = view.GetComponent<Rigidbody>();
                if (rb != null) { rb.position = to; rb.isKinematic = true; }
            }
            // Spawn point and position are both set to the new spot. If dest is above 3000, a
            // later call skips this tombstone.
            z.Set(ZDOVars.s_spawnPoint, to);
            z.SetPosition(to);
            Plugin.Log?.LogInfo($"[Чертоги] упавшая могила игрока {pid} возвращена в зал {to:0}");
        }
        return moved;
    }

    [HarmonyPatch(typeof(TombStone), "Start")]
    static class GraveStart
    {
        static void Postfix(TombStone __instance) => Keep(__instance);
    }

    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    static class GraveTick
    {
        static void Postfix(TombStone __instance) => Keep(__instance);
    }
}
}
