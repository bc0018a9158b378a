/*
 * Runs in-game checks on hall-map runs and logs their results. HmDeathStep is a coroutine that
 * launches a demo run and kills the lone player inside it. It then asserts where the player and
 * the grave ended up, the run status, the door value and that the RunEnded hook fired once. HmShot
 * aims a camera, captures and downscales a frame, logs its mean brightness and colour and saves it
 * as a JPEG. HmScan tallies visible renderers around one cell by where they came from. The steps
 * share acBad, the LetDie flag and the HallMapApi.RunEnded hook, and each finally block restores
 * them.
 */
#pragma warning disable CS0618

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    static void HmScan(HallMapRun run, PlacedCell c, string name)
    {
        var cellGo = run.CellObject(c.Index);
        // Labels a transform by origin. Inside the cell it climbs to the cell's direct child and
        // labels it by name prefix. Otherwise it tries creature, ragdoll, item drop and networked
        // object in that order.
        string Maker(Transform t)
        {
            if (cellGo != null && t.IsChildOf(cellGo.transform))
            { var top = t; while (top.parent != null && top.parent != cellGo.transform) top = top.parent;
              return (top.name.StartsWith("PT_HMapProps") ? "runtime props: " : top.name.StartsWith("PT_HMap") ? "runtime " : "layout part ") + top.name; }
            var ch = t.GetComponentInParent<Character>();
            if (ch != null) return "creature " + Utils.GetPrefabName(ch.gameObject);
            var ragdoll = t.GetComponentInParent<Ragdoll>();
            if (ragdoll != null) return "ragdoll " + t.root.name;
            var drop = t.GetComponentInParent<ItemDrop>();
            if (drop != null) return "item drop " + Utils.GetPrefabName(drop.gameObject);
            var nv = t.GetComponentInParent<ZNetView>();
            if (nv != null) return "networked " + Utils.GetPrefabName(nv.gameObject) + (nv.GetZDO() != null && nv.GetZDO().GetString("pt.hmap.live", "").Length > 0 ? " (live part)" : "");
            return "other " + t.root.name;
        }
        Vector3 w = run.World(c.At);
        var outside = new Dictionary<string, int>();
        var medium = new Dictionary<string, int>();
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            // Disabled, inactive and particle renderers are skipped.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) continue;
            var bc = r.bounds.center - w;
            // Keeps bounds centres within 19.5 of the cell anchor on x and z and from -3 to 25 on
            // y.
            if (Mathf.Abs(bc.x) > 19.5f || Mathf.Abs(bc.z) > 19.5f || bc.y < -3f || bc.y > 25f) continue;
            // !cellGo uses Unity's null test, so a missing or destroyed cell object sends every
            // renderer into the outside tally.
            if (!cellGo || !r.transform.IsChildOf(cellGo.transform))
            {
                string k = Maker(r.transform);
                outside[k] = outside.TryGetValue(k, out int v) ? v + 1 : 1;
            }
            else
            {
                // A renderer is listed only if its centre is above 6, its bounds diagonal exceeds
                // 6, and its x or z centre lies within ArenaFlat of ±7.5.
                if (bc.y <= 6f || ((Mathf.Abs(Mathf.Abs(bc.x) - 7.5f) >= ArenaFlat && Mathf.Abs(Mathf.Abs(bc.z) - 7.5f) >= ArenaFlat) || r.bounds.size.magnitude <= 6f)) { }
                else
                { string k = Maker(r.transform) + " / " + r.name + " (" + r.sharedMaterial?.name + ")";
                  medium[k] = medium.TryGetValue(k, out int v) ? v + 1 : 1; }
                // Runtime props inside the cell also enter the outside tally, keyed with an
                // "in-cell" prefix and their parent's name.
                if (Maker(r.transform).StartsWith("runtime props"))
                { string k = Maker(r.transform) + " / " + r.transform.parent?.name + "/" + r.name;
                  outside["in-cell " + k] = outside.TryGetValue("in-cell " + k, out int v) ? v + 1 : 1; }
            }
        }
        // The outside list shows the 12 most frequent keys; the medium list takes 10 in dictionary
        // order, unsorted.
        Line("    scan " + name + ": not of the layout: " + (outside.Count == 0 ? "nothing" : string.Join("; ", outside.OrderByDescending(kv => kv.Value).Take(12).Select(kv => kv.Key + " x" + kv.Value))));
        if (medium.Count > 0) Line("    scan " + name + ": high long parts near +-7.5: " + string.Join("; ", medium.Take(10).Select(kv => kv.Key + " x" + kv.Value)));
    }
}
