/*
 * Suspends the game camera, the HUD and ground clutter, then moves the main camera by hand to take
 * one torso shot and three close-ups of each hand. It waits in real time around each capture so
 * the new pose renders first. Afterwards it puts back the field of view, clutter distance, HUD
 * state and camera control.
 */
using UnityEngine;
namespace PassiveTree {
    public static partial class SelfTest {
        // One screenshot of the body, then each hand from three angles through a long lens;
        // camera, HUD and clutter are restored afterwards.
        private static System.Collections.IEnumerator HandShots(Player p, string bas) {
            var cam = GameCamera.instance; var camera = Camera.main;
            // Nothing has been changed before this check, so leaving here needs no restore.
            if (camera == null) yield break;
            if (cam != null) cam.enabled = false;
            var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            // The HUD's earlier visibility is remembered so that it is restored to that state
            // rather than forced on.
            bool hudOn = hud != null && hud.activeSelf; if (hud != null) hud.SetActive(false);
            var cs = ClutterSystem.instance; float csDist = cs != null ? cs.m_distance : 0f;
            // Setting the distance to zero stops new clutter, and ClearAll removes clutter already
            // spawned; only the distance is restored later.
            if (cs != null) { cs.m_distance = 0f; cs.ClearAll(); }
            float savedFov = camera.fieldOfView; camera.fieldOfView = 40f; // less perspective distortion
            var chest = Utils.FindChild(p.transform, "Spine2") ?? p.transform;
            camera.transform.position = chest.position + p.transform.forward * 1.9f;
            camera.transform.LookAt(chest.position + Vector3.down * 0.25f);
            yield return new WaitForSecondsRealtime(0.4f);
            ScreenCapture.CaptureScreenshot(bas + "-body.png");
            yield return new WaitForSecondsRealtime(0.4f);
            camera.fieldOfView = 4f; // long lens: near-orthographic zoom for close-up hand shots
            foreach (string hand in new[] { "LeftHand", "RightHand" }) {
                var attach = Utils.FindChild(p.transform, hand); if (attach == null) continue;
                var ring1 = Utils.FindChild(attach, hand.Replace("Hand", "HandRing1"));
                // Flipping the side vector makes the out view always face away from the body, for
                // either hand.
                var right = p.transform.right * (hand == "LeftHand" ? -1f : 1f);
                string[] desc = { "out", "front", "top" };
                // ArenaBumpsMax sets how far the out and front views tilt toward the other axis;
                // top looks down from above, slightly to the side.
                Vector3[] dirs = { (right + p.transform.forward * ArenaBumpsMax).normalized, (p.transform.forward + right * ArenaBumpsMax).normalized, (p.transform.forward + Vector3.up * 0.8f + right * 0.4f).normalized };
                for (int d = 0; d < 3; d++) {
                    // The camera aims at the HandRing1 child when the hand has one, otherwise at
                    // the hand bone itself.
                    Vector3 pn = ring1 != null ? ring1.position : attach.position;
                    camera.transform.position = pn + dirs[d] * 2.5f;
                    camera.transform.LookAt(pn);
                    yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                    ScreenCapture.CaptureScreenshot(bas + "-" + hand + "-" + desc[d] + ".png");
                    yield return new WaitForSecondsRealtime(0.4f);
                }
            }
            camera.fieldOfView = savedFov;
            if (cs != null) cs.m_distance = csDist;
            if (hud != null) hud.SetActive(hudOn);
            if (cam != null) cam.enabled = true;
        }
    }
}
