/*
 * Builds and drives the fire lanes of a Halls run. Start asks Run for each lane's z and width and
 * lays the lane out in 4 m segments. Each segment gets a child object with a cinder fire bed, a
 * point light and a short line, plus one or two kit pieces placed with the room's door-blocking
 * test. Update asks HallsRun.LaneState for each segment only while Run.Phase is 1 and applies any
 * change to the visuals; in any other phase every segment is off. Run must be set before Start,
 * which reads it directly.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.Halls;

public class HallsLanes : MonoBehaviour
{
    public HallsRun Run;
    /// Per lane: each segment's fire bed, light and wire.
    private List<(GameObject bed, Light light, LineRenderer wire)>[] lanes;
    /// <summary>
    /// Local x of each segment, in the same order as lanes, used to turn a segment into its 0 to 1
    /// position across the lane.
    /// </summary>
    private List<float>[] segX;
    private float[] widths;
    /// <summary>
    /// Last state applied to each segment; it starts at -1 so the first Update applies every
    /// segment's state.
    /// </summary>
    private int[][] shownSeg;
    /// <summary>
    /// Static, so the lane material is created once and shared by every instance.
    /// </summary>
    private static Material mat;

    private void Start()
    {
        if (mat == null) mat = HallsProp.Mat("PT halls lane",
            new Color(1f, 0.4f, 0.1f));
        List<float> zs = Run.Lanes();
        lanes = new List<(GameObject, Light, LineRenderer)>[zs.Count];
        segX = new List<float>[zs.Count];
        widths = new float[zs.Count];
        shownSeg = new int[zs.Count][];
        for (int i = 0; i < zs.Count; i++)
        {
            lanes[i] = [];
            segX[i] = [];
            float z = zs[i], w = widths[i] = Run.LaneWidth(z);
            // Segments start 2 m in from the left edge and stop before 1 m short of the right;
            // width 12 gives x = -4, 0 and 4.
            for (float x = -w / 2 + 2f; x < w / 2 - 1f; x += 4f)
            {
                GameObject go = new("lane");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new(x, 0.05f, z);
                GameObject bed = Decor.Local("fx_CinderFire_Burn",
                    go.transform, Vector3.zero, Quaternion.identity,
                    Vector3.one * 0.8f);
                Layout fl = Run.LayoutOf(HallsRooms.Kind.Room,
                    Trial.Embers);
                System.Func<Vector3, bool> free = wp => Run.DoorBlocked(wp,
                    HallsRooms.Kind.Room, fl, HallsRun.RoomAt);
                // Rotation is a multiple of 90 degrees taken from lane index and x: i=1, x=-4
                // gives (7-4)%4 = 3, so 270 degrees.
                HallsKits.Place("halls-kit-firelane", transform,
                    new Vector3(x, 0f, z), Quaternion.Euler(0f,
                    (i * 7 + (int)x) % 4 * 90f, 0f), blocked: free);
                // A second piece 2 m further goes in only while x+3 stays short of the far limit;
                // with width 12 and x=4, 7 < 5 fails, so the last segment gets one piece.
                if (x + 3f < w / 2 - 1f) HallsKits.Place(
                    "halls-kit-firelane", transform,
                    new Vector3(x + 2f, 0f, z), Quaternion.Euler(0f,
                    (i * 11 + (int)x) % 4 * 90f, 0f), blocked: free);
                Light li = go.AddComponent<Light>();
                li.type = LightType.Point;
                li.range = 4f;
                li.color = new(1f, 0.45f, 0.15f);
                LineRenderer wire = go.AddComponent<LineRenderer>();
                wire.useWorldSpace = false;
                wire.positionCount = 2;
                wire.SetPosition(0, new(-2f, 0f, -1.2f));
                wire.SetPosition(1, new(2f, 0f, -1.2f));
                wire.startWidth = wire.endWidth = 0.08f;
                wire.sharedMaterial = mat;
                wire.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                lanes[i].Add((bed, li, wire));
                segX[i].Add(x);
            }
            shownSeg[i] = [..Enumerable.Repeat(-1, lanes[i].Count)];
        }
    }

    private void Update()
    {
        if (Run == null || lanes == null) return;
        for (int i = 0; i < lanes.Length; i++)
        {
            for (int s = 0; s < lanes[i].Count; s++)
            {
                // Maps x to 0 to 1 across the lane: x=-4 in a 12 m lane gives -4/12 + 0.5, about
                // 0.17.
                int st = Run.Phase == 1
                    ? HallsRun.LaneState(i, HallsRun.Now,
                        Mathf.Clamp01(segX[i][s] / widths[i] + 0.5f))
                    : 0;
                // Components change only when the state changes, so steady lanes do no per-frame
                // work beyond the state query.
                if (st != shownSeg[i][s])
                {
                    shownSeg[i][s] = st;
                    (GameObject bed, Light li, LineRenderer wire) =
                        lanes[i][s];
                    // State 2 shows the fire bed and full light; any other positive state shows
                    // light and line at 0.7; 0 hides all three.
                    if (bed != null) bed.SetActive(st == 2);
                    li.enabled = st > 0;
                    li.intensity = st == 2 ? 1.3f : 0.7f;
                    wire.enabled = st > 0;
                    // Only segment 0 plays the sound, so a lane sounds at most once when its first
                    // segment reaches state 2.
                    if (st == 2 && s == 0) HallsRun.Fx("sfx_FireAddFuel",
                        bed != null ? bed.transform.position
                        : transform.position);
                }
            }
        }
    }
}
