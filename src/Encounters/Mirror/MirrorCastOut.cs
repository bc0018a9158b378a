/*
 * When the local player's health reaches zero inside an active mirror room, a Harmony prefix on
 * Character.CheckDeath skips the death and calls Cast, which moves the player out beside the glass
 * and restores some health. Cast also sets safeUntil four seconds ahead, and during that window
 * the prefix holds health at 1 instead of casting out again.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

// The Looking-Glass casting you out rather than letting you die. Reaching zero in the glass puts the
// walker back on their feet beside the glass, worse off, and some encounters will not take them again.
public static class MirrorCastOut
{
    // Until this time, reaching zero leaves the character at a sliver of health instead of dying.
    private static float safeUntil;

    private static void Cast(Player pl, MirrorRoom room, MirrorEncounter record)
    {
        var glass = room.Glass;
        // Three units out along the glass normal; when ground height is found the spot sits 0.2
        // above it, otherwise it keeps the glass's height.
        var spot = glass.transform.position + glass.Normal * 3f;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(spot, out var ground))
        {
            spot.y = ground + 0.2f;
        }

        safeUntil = Time.time + 4f;
        // At least 25: with 60 max health this gives 25, with 200 it gives 50.
        pl.SetHealth(Mathf.Max(25f, pl.GetMaxHealth() * 0.25f));

        // Only totem encounters, or great ones still running, bar re-entry; the same test picks
        // the message below.
        if (record.OfTotem || (record.Great && record.Running))
        {
            record.Bar(pl);
        }

        var left = MirrorRoom.Leave();
        Plugin.Log?.LogInfo($"[Mirror] cast out: {left}");

        // The body is placed at both ends: the transform and the rigidbody.
        pl.transform.position = spot;
        var rb = pl.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.position = spot;
            rb.velocity = Vector3.zero;
        }
        // Pushes the new position into the physics scene before the next simulation step.
        Physics.SyncTransforms();
        MirrorSound.Play(MirrorSound.CastOut, spot, 1f, 1f);
        MirrorSound.Play(MirrorSound.StepOut, spot, 1f, 0.8f, 0.2f);
        MirrorSound.Play(MirrorSound.StepGlass, spot, 1.2f, 0.7f);
        pl.Message(MessageHud.MessageType.Center,
            record.OfTotem || (record.Great && record.Running)
                ? L.Id("enc.mirror.event.cast-out", "The Looking-Glass casts you out. It will not take you again")
                : L.Id("enc.mirror.cast-out", "The Looking-Glass casts you out. Step through again when you are ready"));
    }

    [HarmonyPatch(typeof(Character), "CheckDeath")]
    private static class NoDeath
    {
        /// <summary>
        /// Returning true lets CheckDeath run as usual; false skips it.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            // Skip the common case outright: nobody is in a mirror instance and nobody's case is recent.
            if (MirrorRoom.Active == null && Time.time >= safeUntil)
            {
                return true;
            }

            var pl = Player.m_localPlayer;
            if (pl == null || __instance != pl || pl.IsDead() || pl.GetHealth() > 0f)
            {
                return true;
            }

            if (Time.time < safeUntil)
            {
                // Shortly after a cast-out: leave health just above zero instead of casting out again.
                pl.SetHealth(1f);
                return false;
            }

            // Out of a mirror instance the character dies the usual way.
            var room = MirrorRoom.Active;
            // A room already leaving yields no record, so that death proceeds normally.
            var record = room != null && !room.Leaving ? MirrorEncounter.Of(room.Glass) : null;
            if (record == null)
            {
                return true;
            }
            try
            {
                Cast(pl, room, record);
                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning($"[Mirror] cast out: {ex.Message}");
                // If the cast-out throws, the player dies as usual.
                return true;
            }
        }
    }
}
