/*
 * Self-test helpers that measure reach from a point, draw a ring marker along the ground, hold a
 * game button down through the keyboard, record pass or fail results, and find locations by prefab
 * name near a position. FixUiKeyDown and FixUiKeyUp share the fixUiForced flag, so each key-down
 * must be followed by its key-up to release any press that was forced. FCheck counts failures in
 * fbad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{

    private static float FcPeak(GameObject go, Vector3 centre, List<float> samples)
    {
        // Adds the reach to samples only when a list is given, and returns it either way.
        var reach = AreaLook.Reach(go, centre);
        samples?.Add(reach);
        return reach;
    }

    private static GameObject FcRing(Vector3 at, float radius, Color c)
    {
        var ring = new GameObject("PT_TestRing");
        var line = ring.AddComponent<LineRenderer>();
        var shader = GameShaders.Find(new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended" });
        if (shader != null)
        {
            line.sharedMaterial = new Material(shader);
        }

        line.loop = true;
        line.useWorldSpace = true;
        line.positionCount = 72;
        line.widthMultiplier = 0.12f;
        line.startColor = c;
        line.endColor = c;
        for (var i = 0; i < 72; i++)
        {
            var angle = i * Mathf.PI * 2f / 72f;
            // The 72 points are five degrees apart and each is placed with Floor.Under, so the
            // ring follows uneven ground instead of staying flat. The 0.25 lift keeps the line
            // above the terrain.
            var point = Floor.Under(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, 3f, 8f);
            line.SetPosition(i, point + Vector3.up * 0.25f);
        }

        return ring;
    }

    private static IEnumerator FixUiKeyDown(string button, Key key)
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.enabled)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key), -1);
        }

        // Gives the input system four frames to process the queued keyboard state before the
        // button is read.
        for (var i = 0; i < 4; i++)
        {
            yield return null;
        }

        // If the button still reads as up, the keyboard event did not reach the game, so the
        // button is pressed directly and the flag records this.
        fixUiForced = !ZInput.GetButton(button);
        if (fixUiForced)
        {
            ZInput.instance.GetButtonDef(button).Press();
            yield return null;
            yield return null;
        }

        Line("  key " + key + " for " + button + ": " +
             (fixUiForced
                 ? "pressed on the game's button (window drops keyboard events)"
                 : "through the real keyboard device"));
    }

    private static IEnumerator FixUiKeyUp(string button)
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.enabled)
        {
            // A default KeyboardState has no keys down, so this releases every key.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
        }

        if (fixUiForced)
        {
            // Only a press that FixUiKeyDown forced is released here.
            ZInput.instance.GetButtonDef(button).Release();
        }

        for (var i = 0; i < 4; i++)
        {
            yield return null;
        }
    }

    private static void FCheck(bool ok, string t)
    {
        if (!ok)
        {
            fbad++;
        }

        Line("  " + t + (ok ? " PASS" : " ! FAIL"));
    }

    private static ZoneSystem.LocationInstance? NearestPlace(Player p, string name)
    {
        ZoneSystem.LocationInstance? best = null;
        var bestDist = float.MaxValue;
        foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
        {
            // A location with no prefab data never matches the name.
            if (li.m_location?.m_prefabName != name)
            {
                continue;
            }

            var dist = Utils.DistanceXZ(li.m_position, p.transform.position);
            // The strict comparison means the first instance found wins a tie.
            if (dist < bestDist)
            {
                bestDist = dist;
                best = li;
            }
        }

        return best;
    }

    private static LocationProxy ProxyAt(string name, Vector3 at)
    {
        // Returns null when no loaded location with this name lies within SweepRadius on the XZ
        // plane or none has a LocationProxy parent.
        return Location.s_allLocations
            .Where(l => l != null && Utils.GetPrefabName(l.gameObject) == name &&
                        Utils.DistanceXZ(l.transform.position, at) < SweepRadius)
            .Select(l => l.GetComponentInParent<LocationProxy>())
            .FirstOrDefault(x => x != null);
    }

    private static int LocationsAt(string name, Vector3 at)
    {
        // Counts every loaded match in range, so a result above one means several copies of that
        // location are near the point.
        return Location.s_allLocations.Count(l =>
            l != null && Utils.GetPrefabName(l.gameObject) == name &&
            Utils.DistanceXZ(l.transform.position, at) < SweepRadius);
    }
}
