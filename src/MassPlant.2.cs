using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree;

public static partial class MassPlant
{

    private static float Sq(float x) => x * x;

    /// <summary>
    /// This always returns true. With no stored tag, the angle and step are guessed from the
    /// nearest other plant. If there is none, or it is closer than 0.2 m, the own angle and step
    /// are kept.
    /// </summary>
    private static bool Bed(Plant p, float own, out float angle, out float step)
    {
        angle = bedAngle;
        step = own;
        ZDO zdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;

        if (zdo != null)
        {
            float a = zdo.GetFloat(KAngle, -1f);
            float s = zdo.GetFloat(KStep, 0);

            // A stored angle of -1 or a step of 0.1 or less means the plant has no bed tag.
            if (a >= 0 && s > 0.1f)
            {
                angle = a;
                step = s;
                return true;
            }
        }

        Plant nearest = Nearest(p.transform.position, Mathf.Max(own, 1f) * 2.5f, p);

        if (nearest == null)
        {
            return true;
        }

        Vector3 d = nearest.transform.position - p.transform.position;
        d.y = 0;

        if (d.magnitude < 0.2f)
        {
            return true;
        }

        // The angle is taken modulo 90 because a square grid looks the same every quarter turn.
        // Example: a neighbour 1 m right and 1 m ahead gives 45° and a step of about 1.414.
        angle = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 90f);
        step = d.magnitude;
        return true;
    }

    private static Plant Nearest(Vector3 at, float radius, Plant except)
    {
        if (mask == 0)
        {
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }

        int n = Physics.OverlapSphereNonAlloc(at, radius, Plant.s_colliders, mask);
        Plant best = null;
        float bestD = float.MaxValue;

        for (int i = 0; i < n; i++)
        {
            Collider c = Plant.s_colliders[i];
            Plant p = c != null ? c.GetComponentInParent<Plant>() : null;

            if (p == null || p == except)
            {
                continue;
            }

            Vector3 d = p.transform.position - at;
            d.y = 0;

            if (d.sqrMagnitude < bestD)
            {
                bestD = d.sqrMagnitude;
                best = p;
            }
        }

        return best;
    }
}
