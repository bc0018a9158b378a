/*
 * Checks each frame whether the local player's upper body has passed through the glass from its
 * front to its back. If so, it reflects the player through the glass plane and enters or leaves
 * the mirrored room. The reflection is written to every place the game keeps movement state: the
 * transform, the rigidbody, private movement fields, the look direction and the camera's cached
 * copies. The next tick therefore carries on from the mirrored pose. The previous side, the
 * in-door flag and a cooldown keep one crossing from firing twice. Two prefixes negate horizontal
 * mouse and move input for the local player while the room is flipped.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

/// The door is always an exit, from either side: cross the plane of the
/// glass and you are on the other side of it, in whichever world that is.
/// The body crosses, but the body is not where control is — control moves
/// the transform, the velocity body and the view — so crossing writes all
/// of those too, in the mirrored frame, and the game carries on: attacks,
/// spells, animation and the held item all read where the look and the body
/// point. While we are in, the mouse and the move keys are read mirrored.
public sealed class MirrorPassage : MonoBehaviour
{
    /// <summary>
    /// Half the door's width along the glass's local x. The body only counts as in the doorway
    /// within ±1.9 of the centre line.
    /// </summary>
    public static float HalfWide = 1.9f;
    /// <summary>
    /// A crossing needs the previous local z below Reach * 3 = 1.8. A frame that starts further in
    /// front than that does not count.
    /// </summary>
    public static float Reach    = 0.6f;

    private MirrorGlass glass;
    /// <summary>
    /// Local z of the body point on the previous frame: positive in front of the glass, zero or
    /// negative behind it.
    /// </summary>
    private float was;
    private bool wasIn;
    /// <summary>
    /// Cooldown in seconds. Update lowers it every frame and blocks crossings until it reaches
    /// zero.
    /// </summary>
    private float rest;

    /// <summary>
    /// The glass component must sit on the same GameObject. Without it Update returns at once and
    /// no crossing ever happens.
    /// </summary>
    void Start() { glass = GetComponent<MirrorGlass>(); }

    void Update()
    {
        var pl = Player.m_localPlayer;
        if (pl == null || glass == null) return;

        // Tests a point one unit above the feet, so the torso has to pass the plane, not just a
        // foot.
        Vector3 body = pl.transform.position + Vector3.up * 1f;
        Vector3 local = transform.InverseTransformPoint(body);

        // Example: MirrorBuild.Top = 3 allows local y from -1.5 up to 3.5, and x strictly between
        // -1.9 and 1.9.
        bool inside = Mathf.Abs(local.x) < HalfWide &&
                      local.y > -1.5f && local.y < MirrorBuild.Top + 0.5f;

        rest -= Time.deltaTime;
        // A glass that is not whole yet is no door: only where we stand is kept.
        var mf = GetComponent<MirrorFloat>();
        // Keeping the side up to date here means the first frame after the glass turns whole
        // compares against where the player really was.
        if (mf != null && !mf.Whole) { was = local.z; wasIn = inside; return; }
        // Fires only front to back, and only when the player was in the doorway on both frames.
        // Example: was 0.3 and now -0.05 crosses. Was 2.0 does not, being past 1.8.
        if (rest <= 0f && wasIn && inside && was > 0f && local.z <= 0f && was < Reach * 3f)
        {
            var encB = MirrorEncounter.Of(glass);
            // The bar is only tested when entering, with no room active, so leaving is never
            // refused.
            if (MirrorRoom.Active == null && encB != null && encB.Barred(pl))
            {
                // The 2.5 s wait keeps the refusal sound and message from repeating every frame
                // while the player stands in the plane.
                rest = 2.5f;
                was = local.z;
                wasIn = inside;
                MirrorSound.Play(MirrorSound.Refused, glass.Centre, 1.0f);
                pl.Message(MessageHud.MessageType.Center,
                    L.Id("enc.mirror.event.barred", "The Looking-Glass will not take you again"), 0, null);
                return;
            }
            was = local.z;
            wasIn = inside;
            Cross(pl);
        }
        else
        {
            was = local.z;
            wasIn = inside;
        }
    }

    /// <summary>
    /// Reflects v across the plane with normal n, assuming n has unit length. Example: n = (0,0,1)
    /// and v = (1,0,2) give (1,0,-2).
    /// </summary>
    private static Vector3 Turn(Vector3 v, Vector3 n) => v - 2f * Vector3.Dot(v, n) * n;

    public void Cross(Player pl)
    {
        var rec = MirrorEncounter.Of(glass);
        // With no record the crossing always goes ahead. A record stops it while its variant is
        // unready, while closed, or when over and the player is outside.
        if (rec != null && (!rec.VariantReady || rec.Closed || (rec.Over && MirrorRoom.Active == null))) return;

        Vector3 n = glass.Normal;
        Vector3 centre = glass.Centre;

        Vector3 to = pl.transform.position;
        // Flips the signed distance to the plane through the centre. Example: with the centre at
        // the origin and n = (0,0,1), z = -0.2 becomes z = 0.2.
        to -= 2f * Vector3.Dot(to - centre, n) * n;

        // Control derives from what the character faces: attacks, spells,
        // animation and the held item all follow from the look direction
        // and the facing axes, so the whole rule — position, frames and
        // attacks — is: read the picture back the other way round. The
        // facing axes cross the glass with the body; and where the controls
        // held back — velocities, held turn, push and move requests — those
        // cross as well, in the new frame, so going through feels the same
        // as turning round where you stood.
        Vector3 toward = pl.GetLookDir();
        Vector3 fwd = pl.transform.forward;
        toward -= 2f * Vector3.Dot(toward, n) * n;
        fwd -= 2f * Vector3.Dot(fwd, n) * n;
        // Flattening to the ground plane keeps the body upright.
        fwd.y = 0f;

        pl.transform.position = to;
        // A facing that was nearly vertical leaves almost nothing after flattening, so the old
        // rotation is kept rather than building one from a near-zero vector.
        if (fwd.sqrMagnitude > 0.01f) pl.transform.rotation = Quaternion.LookRotation(fwd);

        // The body (and its velocity) carries the same way round under it.
        var rb = pl.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // The physics body is moved too, so it does not keep the old position.
            rb.position = pl.transform.position;
            rb.velocity = Turn(rb.velocity, n);
            if (fwd.sqrMagnitude > 0.01f) rb.rotation = Quaternion.LookRotation(fwd);
            // Spin is dropped rather than reflected.
            rb.angularVelocity = Vector3.zero;
        }

        // And the controls that read the rest of next tick, before it runs.
        var trav = Traverse.Create(pl);
        // Fields that do not exist on this game build are skipped. Each one that does exist is
        // reflected with the same plane as the body.
        foreach (var name in new[] { "m_moveDir", "m_currentVel", "m_pushForce", "m_bodyVelocityCached" })
        {
            var t = trav.Field(name);
            if (t.FieldExists())
                t.SetValue(Turn(t.GetValue<Vector3>(), n));
        }
        // And the turn he was holding goes straight if he was holding it.
        foreach (var name in new[] { "m_currentTurnVel", "m_currentTurnVelChange" })
        {
            // Turn speeds are zeroed, not mirrored, so no held turn continues after the crossing.
            var t = trav.Field(name);
            if (t.FieldExists())
                t.SetValue(0f);
        }
        pl.SetLookDir(toward);

        // Pushes the transform changes into physics now, so physics queries later this frame see
        // the new place.
        Physics.SyncTransforms();

        var cam = GameCamera.instance;
        if (cam != null)
        {
            var tc = Traverse.Create(cam);
            // The camera's own copies of the player position and velocity are replaced with the
            // new ones, in the mirrored frame.
            tc.Field("m_playerPos").SetValue(pl.transform.position);
            tc.Field("m_playerVel").SetValue(Turn(tc.Field("m_playerVel").GetValue<Vector3>(), n));
        }

        // The sound is picked before the room state changes: a flipped active room means stepping
        // out, anything else means stepping in.
        MirrorSound.Play(MirrorRoom.Active != null && MirrorRoom.Flipped ? MirrorSound.StepOut : MirrorSound.StepIn, pl.transform.position);
        MirrorSound.Play(MirrorSound.StepGlass, pl.transform.position);
        // Leave or Enter is picked by the same flipped-room test as the sound, and the text it
        // returns is what gets logged.
        string went = MirrorRoom.Active != null && MirrorRoom.Flipped
            ? MirrorRoom.Leave()
            : MirrorRoom.Enter(glass);
        Plugin.Log?.LogInfo("[Mirror] passage: " + went);

        // After a crossing the body stands on the front side again. Was is set to 1 and wasIn to
        // false, so another crossing needs at least one frame back in the doorway and 0.8 s to
        // pass.
        rest = 0.8f;
        was = 1f;
        wasIn = false;
    }

    /// The picture, the mouse and the controls are read from the other end
    /// of the glass. Flipping mouse x while you are in the country makes
    /// moving the mouse right swing the view right again, and the move keys
    /// are flipped the same way. Attacks aim where the look points, so they
    /// follow on their own.
    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    private static class MouseLook
    {
        static void Prefix(Player __instance, ref Vector2 mouseLook)
        {
            // Only the local player's input is negated, and only while the room is flipped, so
            // other players' controls are never touched.
            if (MirrorRoom.Flipped && __instance == Player.m_localPlayer)
                mouseLook.x = -mouseLook.x;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class Controls
    {
        static void Prefix(Player __instance, ref Vector3 movedir)
        {
            // Negating x swaps strafing left and right, matching the negated mouse x above.
            if (MirrorRoom.Flipped && __instance == Player.m_localPlayer)
                movedir.x = -movedir.x;
        }
    }
}
